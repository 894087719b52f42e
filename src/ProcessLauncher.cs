using System;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Text;

namespace Valrolio
{
    /// <summary>
    /// Runs one program hidden, with stdout and stderr captured. ExeReturnCode stays 1 unless the
    /// process runs to exit. ErrorMessage is set only when starting or waiting throws.
    /// </summary>
    class ProcessLauncher
    {
        string ExeName;
        string ExeArguments;
        public int ExeReturnCode = 1;
        public string ExeStdOut;
        public string ExeStdErr;
        public string ErrorMessage;

        public ProcessLauncher(string exePath, string args)
        {
            ExeName = exePath;
            ExeArguments = args;
        }

        public void InvokeExe()
        {
            // invoke the .exe file

            Process p = new Process();

            p.StartInfo.FileName = ExeName;
            // Only the arguments get environment variables expanded; the file name is used as
            // given, and the logged command shows the unexpanded arguments.
            p.StartInfo.Arguments = Environment.ExpandEnvironmentVariables(ExeArguments);

            p.StartInfo.UseShellExecute = false;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;

            StringBuilder stdOutput = new StringBuilder();
            p.OutputDataReceived += (sender, args) =>
            {
                // Data is null for the end-of-stream event, so that event still appends a bare
                // newline.
                stdOutput.Append(args.Data + Environment.NewLine);
            };

            String stdError = null;
            var fullCommand = ExeName + " " + ExeArguments;
            Log.Debug("Running: " + fullCommand);
            try
            {
                p.Start();
                p.BeginOutputReadLine();
                // Stdout is drained by the async handler while stderr is read here. Reading both
                // pipes synchronously could block once the child fills the other pipe.
                stdError = p.StandardError.ReadToEnd();
                p.WaitForExit();
            }
            catch (ThreadAbortException)
            {
                // ResetAbort is required to eliminate the "problem" that the ThreadAbortException
                // gets rethrown at the end of the catch-block.
                Thread.ResetAbort();

                Log.Error("Thread terminated, likely due to a timeout running " + fullCommand);
                try
                {
                    // The program itself is still running; it is ended with its thread.
                    p.Kill();
                }
                catch (System.Exception)
                {
                    // Not started, or already exited.
                }
                p.Dispose();
                return;
            }
            catch (System.Exception)
            {
                ErrorMessage = "OS error while executing " + fullCommand;
                p.Dispose();
                return;
            }
            ExeReturnCode = p.ExitCode;
            ExeStdOut = stdOutput.ToString();
            ExeStdErr = stdError;
            p.Dispose();
        }

        /// <summary>
        /// Returns true only if InvokeExe finished within timeout_ms. On timeout the worker thread
        /// is aborted, which also ends the program, and the output fields keep whatever had been
        /// set.
        /// </summary>
        public bool AsyncInvokeAndWait(int timeout_ms=10000)
        {
            var waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
            var newThread = new Thread(() =>
            {
                InvokeExe();
                waitHandle.Set();
            });

            newThread.Start();

            if (waitHandle.WaitOne(timeout_ms) == false)
            {
                newThread.Abort();
                return false;
            }

            // On a timeout the aborted thread still sets the handle, so only here is it closed.
            waitHandle.Close();
            return true;
        }

        private static string POWERSHELL_EXE = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
        public static int RunPowershellScript(string scriptPath, string scriptArgs, out string stdout, out string stderr, int timeout_ms = 0)
        {
            // Single quotes are doubled to fit inside a PowerShell single-quoted string, e.g.
            // C:\it's.ps1 becomes 'C:\it''s.ps1'.
            string quotedPath = (scriptPath ?? "").Replace("'", "''");
            return RunPowershellCommand("&'" + quotedPath + "' " + scriptArgs, out stdout, out stderr, timeout_ms);
        }

        public static int RunPowershellCommand(string command, out string stdout, out string stderr, int timeout_ms)
        {
            stdout = null;
            stderr = null;
            // Exit $LastExitCode makes powershell.exe return the last native exit code. AllSigned
            // lets only signed scripts run.
            string args = "-InputFormat None -ExecutionPolicy AllSigned -NonInteractive -WindowStyle Hidden" +
                                    " -Command \"& { " + command + "; Exit $LastExitCode; }\"";
            ProcessLauncher powershellProcess = new ProcessLauncher(POWERSHELL_EXE, args);
            // A timeout of 0 runs synchronously with no time limit.
            if (timeout_ms == 0)
            {
                powershellProcess.InvokeExe();
            }
            else
            {
                if (powershellProcess.AsyncInvokeAndWait(timeout_ms) == false)
                {
                    powershellProcess.ExeReturnCode = Constants.ERROR_WAIT_TIMEOUT;
                }
            }
            stdout = powershellProcess.ExeStdOut;
            stderr = powershellProcess.ExeStdErr;

            if ((powershellProcess.ExeReturnCode != 0) && !String.IsNullOrEmpty(stderr))
            {
                // Calling script/cmdlet errors out and writes to stderr only if it encounters an unknown indentifier.
                Log.Error("Powershell command stderr: " + stderr);
            }
            if (!String.IsNullOrEmpty(stdout))
            {
                Log.Info(stdout);
            }

            return powershellProcess.ExeReturnCode;
        }
    }
}
