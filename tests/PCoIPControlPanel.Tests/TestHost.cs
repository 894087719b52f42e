using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valrolio.Tests
{
    /// <summary>
    /// Runs the built program and the agent's stand-in the way stubs/start does, in the
    /// environment that test.sh sets up (stubs/env.sh, an X display with a tray, a registry of
    /// the tests' own).
    /// </summary>
    static class TestHost
    {
        public static readonly string Root = FindRoot();
        public static readonly string System32 = Path.Combine(Root, "stubs", "system32");
        public static readonly string AgentKey = @"Software\Valrolio\PCoIPAgent";

        /// <summary>
        /// Explorer as the tests see it: it records what it was asked to open in OpenedFile.
        /// </summary>
        public static readonly string OpenedFile;

        static TestHost()
        {
            string explorerDir = Path.Combine(Path.GetTempPath(), "pcoip-tests-explorer-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(explorerDir);
            OpenedFile = Path.Combine(explorerDir, "opened.txt");
            foreach (string name in new[] { "explorer.exe", "Explorer.exe" })
            {
                string path = Path.Combine(explorerDir, name);
                File.WriteAllText(path, "#!/bin/sh\necho \"$*\" >> '" + OpenedFile + "'\n");
                Process.Start("chmod", "+x '" + path + "'").WaitForExit();
            }
            Environment.SetEnvironmentVariable("PATH", explorerDir + ":" + Environment.GetEnvironmentVariable("PATH"));
            // The licence scripts are found relative to the stand-in for the system directory.
            Environment.CurrentDirectory = System32;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(AgentKey))
            {
                key.Flush();
            }
        }

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "test.sh")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }

        public static string Opened()
        {
            return File.Exists(OpenedFile) ? File.ReadAllText(OpenedFile) : "";
        }

        public static void SetAgentValue(string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(AgentKey))
            {
                if (value == null)
                {
                    key.DeleteValue(name, false);
                }
                else
                {
                    key.SetValue(name, value);
                }
                key.Flush();
            }
        }

        public static bool WaitFor(Func<bool> condition, int timeoutMs = 20000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Sends one message through the agent's stand-in and answers its exit code.
        /// </summary>
        public static int Agent(params string[] fields)
        {
            string agent = Path.Combine(Root, "stubs", "agent", "bin", "Debug", "net48", "agent.exe");
            var info = new ProcessStartInfo("mono", "\"" + agent + "\" " + string.Join(" ", fields.Select(f => "\"" + f + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(info))
            {
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Starts stubs/start with these arguments; its standard output is gathered in output.
        /// </summary>
        public static Process Start(StringBuilder output, params string[] args)
        {
            var info = new ProcessStartInfo("bash", "\"" + Path.Combine(Root, "stubs", "start") + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            Process process = Process.Start(info);
            process.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>
        /// The windows shown on the display whose name matches pattern (xdotool's search).
        /// </summary>
        public static string[] ShownWindows(string pattern)
        {
            var info = new ProcessStartInfo("xdotool", "search --onlyvisible --name \"" + pattern + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        public static string Text(StringBuilder output)
        {
            lock (output)
            {
                return output.ToString();
            }
        }

        /// <summary>
        /// The log file of the process with this id, read while it is still being written.
        /// </summary>
        public static string LogFileOf(int pid)
        {
            return Directory.GetFiles(Utility.ApplicationLogFolder, "*_" + pid.ToString("X") + "_*.txt").FirstOrDefault();
        }

        public static string LogOf(int pid)
        {
            string file = LogFileOf(pid);
            if (file == null)
            {
                return "";
            }
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        public static T Field<T>(object owner, string name)
        {
            Type type = owner as Type ?? owner.GetType();
            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            return (T)field.GetValue(owner is Type ? null : owner);
        }

        public static void Call(object owner, string method, params object[] args)
        {
            owner.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(owner, args);
        }
    }

    /// <summary>
    /// The tray program in this process, started as Program.Main starts it, on a UI thread of its
    /// own, and shared by the tests of the "Tray" collection: under Mono, Windows Forms posts the
    /// completion of background work to the first thread that ran a message loop, and a form that
    /// has exited keeps receiving paint messages there. Disposing it sends the agent's Exit.
    /// </summary>
    public sealed class Tray : IDisposable
    {
        internal ValrolioSysTray Form { get; private set; }
        private readonly Thread mUiThread;

        public Tray()
        {
            // The registry key and the working directory must be there before the program starts.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(TestHost).TypeHandle);
            mUiThread = new Thread(() =>
            {
                Form = new ValrolioSysTray(true, Constants.NO_CONFIG_PATH_AVAILABLE, "standard");
                Form.ShowInTaskbar = false;  // as Program.Main starts it
                Application.Run(Form);
            });
            mUiThread.SetApartmentState(ApartmentState.STA);
            mUiThread.Start();
            Assert.True(TestHost.WaitFor(() => Icon != null), "no tray icon");
            Assert.True(TestHost.WaitFor(() => !TestHost.Field<System.ComponentModel.BackgroundWorker>(Licensing, "mCheckLicenseWorker").IsBusy));
        }

        public static NotifyIcon Icon
        {
            get { return TestHost.Field<NotifyIcon>(typeof(ValrolioSysTray), "mTrayIcon"); }
        }

        internal LicensingFrame Licensing
        {
            get { return Get<LicensingFrame>("licensingFrame"); }
        }

        internal SupportFrame Support
        {
            get { return Get<SupportFrame>("supportAppFrame"); }
        }

        public T Get<T>(string field)
        {
            return TestHost.Field<T>(Form, field);
        }

        public T Control<T>(object frame, string field)
        {
            return TestHost.Field<T>(frame, field);
        }

        public void OnUi(Action action)
        {
            Form.Invoke((MethodInvoker)(() => action()));
        }

        public T OnUi<T>(Func<T> function)
        {
            T result = default(T);
            Form.Invoke((MethodInvoker)(() => result = function()));
            return result;
        }

        /// <summary>
        /// Sends one message through the agent's stand-in and waits until the tray has handled it.
        /// </summary>
        public void Send(params string[] fields)
        {
            int handled = Handled();
            Assert.Equal(0, TestHost.Agent(fields));
            Assert.True(TestHost.WaitFor(() => Handled() > handled), "message not handled");
        }

        private static int Handled()
        {
            return Regex.Matches(TestHost.LogOf(Process.GetCurrentProcess().Id), "ProcessMessage finished").Count;
        }

        /// <summary>
        /// The open form with this title, such as a message box, or null.
        /// </summary>
        public Form OpenForm(string title)
        {
            return OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title));
        }

        public void Dispose()
        {
            Assert.Equal(0, TestHost.Agent("Exit"));
            Assert.True(mUiThread.Join(20000), "the tray did not exit");
        }
    }

    [CollectionDefinition("Tray")]
    public class TrayCollection : ICollectionFixture<Tray>
    {
    }
}
