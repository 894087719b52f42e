using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Management;
using System.Windows.Forms;

using Microsoft.Win32;

using Valrolio.Licensing;

namespace Valrolio
{
    public interface IUtility
    {
        string AgentInstallFolder { get; }
        string AgentTempFolder { get; }
        string ApplicationDataFolder { get; }
        string GetApplicationDataFolder(string subFolder);
        string GetProgramFilesPath();
        string GetValrolioDataFolder(string subFolder);
        bool IsPCoIPServerRunning();
        string ValrolioDataFolder { get; }
    }

    /// <summary>
    /// Progress UI for building a support file: configure step and maximum, report gathering and
    /// zipping, then complete or reset.
    /// </summary>
    public interface IProgressDialog
    {
        void Initialize();
        void Configure(int step, long maxProgressValue);
        void UpdateSystemInfoGatheringStatus();
        /// <summary>
        /// Counts are longs so large file sets do not overflow; successCount is at most
        /// totalFileCount.
        /// </summary>
        void UpdateFileZippingStatus(long successCount, long totalFileCount);
        void Complete();
        void Reset();
        /// <summary>
        /// Returns whether the user chose to cancel processing.
        /// </summary>
        bool CancelProcessingDialog();
    }

    /// <summary>
    /// Both verifiers return true only when the file passes the check.
    /// </summary>
    public interface ISignatureVerifier
    {
        bool IsValid(string filePath);
    }

    public interface IAuthenticodePolicyVerifier
    {
        bool IsValid(string fileName);
    }

    /// <summary>
    /// Folders, processes and native calls that the program shares. The IUtility members with a
    /// static twin forward to it.
    /// </summary>
    public class Utility : IUtility
    {
        /// <summary>
        /// This program is the agent's control panel: it always builds the agent bundle.
        /// </summary>
        public static readonly bool isClientSupportBundler = false;

        public static string ValrolioDataFolder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    Constants.VALROLIO, Constants.PCOIP_AGENT_LOGDIR);
            }
        }

        public static string ApplicationLogFolder
        {
            get { return GetValrolioDataFolder("logs"); }
        }

        public static string AgentInstallFolder
        {
            get { return Path.Combine(GetProgramFilesPath(), Constants.VALROLIO, Constants.PCOIP_AGENT); }
        }

        public static string GetValrolioDataFolder(string subFolder)
        {
            return Path.Combine(ValrolioDataFolder, subFolder);
        }

        public static string GetProgramFilesPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        }

        public static int GetSessionId()
        {
            return Process.GetCurrentProcess().SessionId;
        }

        public static bool IsProcessRunning(string name)
        {
            return Process.GetProcessesByName(name).Length > 0;
        }

        /// <summary>
        /// Windows 11 24H2 is build 26100. A missing or unreadable build number counts as older.
        /// </summary>
        public static bool IsWindows11Version24H2OrHigher()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                int build;
                return key != null && int.TryParse(key.GetValue("CurrentBuildNumber") as string, out build) && build >= 26100;
            }
        }

        string IUtility.AgentInstallFolder { get { return AgentInstallFolder; } }

        public string AgentTempFolder
        {
            get { return Path.Combine(Path.GetTempPath(), Constants.VALROLIO, Constants.PCOIP_AGENT_LOGDIR); }
        }

        public string ApplicationDataFolder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    Constants.VALROLIO, Constants.PCOIP_AGENT_LOGDIR);
            }
        }

        public string GetApplicationDataFolder(string subFolder)
        {
            return Path.Combine(ApplicationDataFolder, subFolder);
        }

        string IUtility.GetProgramFilesPath() { return GetProgramFilesPath(); }

        string IUtility.GetValrolioDataFolder(string subFolder) { return GetValrolioDataFolder(subFolder); }

        public bool IsPCoIPServerRunning()
        {
            return IsProcessRunning(Constants.PCOIP_SERVER_PROCESS_NAME);
        }

        string IUtility.ValrolioDataFolder { get { return ValrolioDataFolder; } }

        internal static class NativeMethods
        {
            [DllImport("user32.dll", CharSet = CharSet.Auto)]
            internal static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

            [DllImport("user32.dll", CharSet = CharSet.Auto)]
            internal static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

            [DllImport("userenv.dll", SetLastError = true)]
            internal static extern IntPtr EnterCriticalPolicySection([MarshalAs(UnmanagedType.Bool)] bool bMachine);

            [DllImport("userenv.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool LeaveCriticalPolicySection(IntPtr hSection);
        }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Runs method on the UI thread of the nearest control, up the Parent chain, whose handle
        /// exists: at once on that thread, queued with BeginInvoke from any other, so that callers
        /// holding locks never wait on the UI. Where no such handle exists nothing runs.
        /// </summary>
        public static void CallDelegateOnMainThread(Control control, MethodInvoker method)
        {
            for (Control c = control; c != null; c = c.Parent)
            {
                if (c.IsHandleCreated)
                {
                    if (c.InvokeRequired)
                    {
                        c.BeginInvoke(method);
                    }
                    else
                    {
                        method();
                    }
                    return;
                }
            }
        }
    }

    public static class SoftwareUpdateUtility
    {
        /// <summary>
        /// True when both build numbers parse and the update's is not newer than the installed
        /// one; otherwise false, so a differing manifest counts as an update.
        /// </summary>
        public static bool UpdateVersionIsSuperseded(string currentVersion, string updateVersion)
        {
            long current, update;
            return long.TryParse(currentVersion, out current) && long.TryParse(updateVersion, out update) && update <= current;
        }
    }
}
