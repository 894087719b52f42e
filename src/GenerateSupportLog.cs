/*
 * Builds a support bundle: CreateSupportFile holds a run lock and executes a fixed list of
 * gathering steps, each writing headed sections into a text log through SupportLog, while registry
 * dumps, event log exports and a group policy report are written into a per-process staging
 * folder. It then gathers candidate files from vendor and Windows folders into lists and a name
 * map that drops duplicates. It zips registry dumps, logs, event logs and the policy report,
 * closes the text log and adds it last. Finally it reveals the archive in Explorer or prints its
 * path, and deletes the staging folder. A shared mProcessing flag, checked between steps and
 * between files, lets HaltProcessing or ProcessCancelRequest stop a run. PerformCleanup removes
 * the archive after a cancel.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Valrolio
{
    /// <summary>
    /// A single instance holds per-run state: the open log writer, the file maps and the abort
    /// flag. A second CreateSupportFile call on the same instance waits on mSupportFileLock until
    /// the first finishes.
    /// </summary>
    public class GenerateSupportLog
    {
        /// <summary>
        /// Both separators are 50 characters long. Section headers put the large one above a title
        /// and the small one below it.
        /// </summary>
        static readonly string SEPARATOR_LARGE = new string('=', 50);
        static readonly string SEPARATOR_SMALL = new string('-', 50);
        /// <summary>
        /// Ends with a directory separator because CreateRegistryBackup concatenates file names
        /// straight onto the path built from this value instead of calling Path.Combine.
        /// </summary>
        static readonly string REGISTRIES_FOLDER = "RegistryKeys" + Path.DirectorySeparatorChar;
        static readonly string SYSTEM_DIRECTORY = Environment.SystemDirectory;
        /// <summary>
        /// Written directly in the staging folder, so its zip entry has no folder prefix, and it is
        /// the last file added to the archive.
        /// </summary>
        static readonly string LOG_FILE_NAME = "PCoIPSupport_Log.txt";
        static readonly string APP_EVENTLOG_FILE_NAME = "App_Filtered.evtx";
        static readonly string SYS_EVENTLOG_FILE_NAME = "System_Last30Days.evtx";
        static readonly string WINPNP_EVENTLOG_FILE_NAME = "WindowsPnP_Last30Days.evtx";
        /// <summary>
        /// The same name is used by GenerateGPResult to write the report and by CreateSupportFile
        /// to pick it up for zipping; the two must stay equal.
        /// </summary>
        static readonly string GPRESULTLOG_FILE_NAME = "gpresult.html";
        /// <summary>
        /// The archive name is this prefix, then '-', a UTC timestamp, an optional "_n" suffix and
        /// ".zip"; client mode uses the next prefix instead.
        /// </summary>
        static readonly string ZIP_FILE_NAME_AGENT = "supportbundle-agent";
        static readonly string ZIP_FILE_NAME_CLIENT = "supportbundle-client";
        /// <summary>
        /// 180000 ms is three minutes. It is shared by the license scripts, gpresult and every
        /// wevtutil export.
        /// </summary>
        static readonly int PROCESS_LAUNCH_TIMEOUT_MS = 180000;

        /// <summary>
        /// Compared with the return value of ProcessLauncher.RunPowershellScript to tell a timeout
        /// apart from an ordinary non-zero exit code.
        /// </summary>
        private const int WAIT_TIMEOUT = Constants.ERROR_WAIT_TIMEOUT;

        /// <summary>
        /// Returns the member count of SupportBundleCreationStep, currently 2, so callers can size
        /// progress displays to the two stages.
        /// </summary>
        public static int GetNumSteps()
        {
            return Enum.GetNames(typeof(SupportBundleCreationStep)).Length;
        }

        /// <summary>
        /// The values 1 and 2 match the stage numbers CreateSupportFile passes to the progress
        /// dialog's Configure: gathering first, then zipping.
        /// </summary>
        public enum SupportBundleCreationStep
        {
            GatherSystemInfo = 1,
            ArchiveFiles = 2
        }

        /// <summary>
        /// The numbers are the codes that WMI reports in Win32_PhysicalMemory.MemoryType.
        /// Enum.GetName returns null for a code with no member here, so such a code prints as an
        /// empty value after "MemoryType: ".
        /// </summary>
        private enum MemoryType
        {
            Unknown = 0,
            Other = 1,
            DRAM = 2,
            Synchronous_DRAM = 3,
            Cache_DRAM = 4,
            EDO = 5,
            EDRAM = 6,
            VRAM = 7,
            SRAM = 8,
            RAM = 9,
            ROM = 10,
            Flash = 11,
            EEPROM = 12,
            FEPROM = 13,
            EPROM = 14,
            CDRAM = 15,
            _3DRAM = 16,
            SDRAM = 17,
            SGRAM = 18,
            RDRAM = 19,
            DDR = 20,
            DDR_2 = 21,
        }

        /// <summary>
        /// Numbered like the Win32_PhysicalMemory.FormFactor codes. It is read only through
        /// Enum.GetName, so an unlisted code prints as an empty string.
        /// </summary>
        private enum FormFactor
        {
            Unknown = 0,
            Other = 1,
            SIP = 2,
            DIP = 3,
            ZIP = 4,
            SOJ = 5,
            Proprietary = 6,
            SIMM = 7,
            DIMM = 8,
            TSOP = 9,
            PGA = 10,
            RIMM = 11,
            SODIMM = 12,
            SRIMM = 13,
            SMD = 14,
            SSMP = 15,
            QFP = 16,
            TQFP = 17,
            SOIC = 18,
            LCC = 19,
            PLCC = 20,
            BGA = 21,
            FPBGA = 22,
            LGA = 23,
        }

        /// <summary>
        /// Write-only window in minutes for the timestamp filter in collectFiles. For example, 1440
        /// keeps only files written in the last 24 hours. Set it before CreateSupportFile, because
        /// the cutoff is fixed at the moment of assignment and does not slide.
        /// </summary>
        public int acceptableLogfileAge
        {
            set
            {
                // Zero or negative values are ignored and leave the earlier cutoff in place. The
                // default is DateTime.MinValue, which lets every file through.
                if (value > 0)
                {
                    try
                    {
                        // For very large values, AddMinutes throws once the result would fall
                        // before DateTime.MinValue. The catch then turns the filter off instead of
                        // failing.
                        mValidLogAge = DateTime.UtcNow.AddMinutes(-1 * value);
                    }
                    catch (Exception)
                    {
                        mValidLogAge = DateTime.MinValue;
                    }
                }
            }
        }

        /// <summary>
        /// Set only when an archive is created. It stays null when no archive was made, and
        /// File.Exists(null) then returns false in PerformCleanup.
        /// </summary>
        private string mZipFileName;

        /// <summary>
        /// Serializes whole CreateSupportFile runs on this instance. mProcessingLock, on the other
        /// hand, only guards reads and writes of mProcessing.
        /// </summary>
        private object mSupportFileLock = new object();
        private object mProcessingLock = new object();
        /// <summary>
        /// True while a run may continue. isAborted reads it before every gathering step and every
        /// file added to the zip. HaltProcessing, ProcessCancelRequest and the end of
        /// CreateSupportFile clear it.
        /// </summary>
        private bool mProcessing;

        /// <summary>
        /// Non-null only inside CreateSupportFile's using block and before the log is closed for
        /// zipping. SupportLog checks it, so writes outside that window go only to the debug log.
        /// </summary>
        private TextWriter mSupportLogFileStream;
        private IProgressDialog mProgressDialog;

        private Dictionary<FileInfo, long> mFileInfoToCompletedDict = new Dictionary<FileInfo, long>();
        /// <summary>
        /// Keyed by bare file name, not full path. A name that was registered first blocks later
        /// files with the same name elsewhere unless collectFiles is called with allowDuplicates.
        /// Both maps are cleared at the start of a run and again after zipping.
        /// </summary>
        private Dictionary<string, FileInfo> mFilenameToFileInfoDict = new Dictionary<string, FileInfo>();
        private DateTime mValidLogAge = DateTime.MinValue;

        /// <summary>
        /// When true, the finished archive is shown in Explorer and the dialog is reset at the end.
        /// When false, the archive path is written to the console instead.
        /// </summary>
        public bool HasGui { get; set; }
        private bool mDeleteSupportFile;

        /// <summary>
        /// The dialog receives stage configuration, progress ticks, completion, cancel confirmation
        /// and reset calls from this class.
        /// </summary>
        public GenerateSupportLog(IProgressDialog progressDialog)
        {
            mProgressDialog = progressDialog;
            mDeleteSupportFile = false;
        }

        /// <summary>
        /// Stops a run at its next isAborted check. Unlike ProcessCancelRequest, it neither asks
        /// the dialog nor marks the archive for deletion, so an archive already created remains.
        /// </summary>
        public void HaltProcessing()
        {
            lock (mProcessingLock)
            {
                mProcessing = false;
            }
        }

        /// <summary>
        /// Agent-only step: two license scripts from the install folder, then the trusted-storage
        /// dump, then the machine UUID, all under one section header.
        /// </summary>
        private void PrintLicenseInfo()
        {
            SupportLog(
                Environment.NewLine + SEPARATOR_LARGE +
                Environment.NewLine + "PCoIP License Information:" +
                Environment.NewLine + SEPARATOR_SMALL);

            RunLicenseScript(Path.Combine(Utility.AgentInstallFolder, "pcoip-validate-license.ps1"), "-t -v");
            RunLicenseScript(Path.Combine(Utility.AgentInstallFolder, "pcoip-list-licenses.ps1"), "-d");

            PrintFNETrustedStorage();

            PrintVmUuid();
        }

        /// <summary>
        /// Runs a PowerShell script with the shared three-minute timeout. Output is written even
        /// when the exit code is non-zero, so a failing script still leaves its stdout in the log
        /// after its stderr.
        /// </summary>
        private void RunLicenseScript(string script, string arguments)
        {
            int timeoutMs = PROCESS_LAUNCH_TIMEOUT_MS;

            string stdout, stderr;

            int ret = ProcessLauncher.RunPowershellScript(script, arguments, out stdout, out stderr, timeoutMs);

            // A timeout returns early, so no partial output is written for that script. The other
            // script still runs because the caller makes separate calls.
            if (ret == WAIT_TIMEOUT)
            {
                SupportLog(script + " took too long to run, skipping licensing information (" + timeoutMs + "ms)");
                return;
            }

            if (ret != 0)
            {
                Log.Error(script + " encountered a problem");
                if (!string.IsNullOrEmpty(stderr))
                {
                    SupportLog(script + " stderr:" + stderr.Trim());
                }
            }
            // Reached on both success and failure. On failure the order is stderr first, then
            // stdout.
            if (!string.IsNullOrEmpty(stdout))
            {
                SupportLog(stdout.Trim());
            }
        }

        private void PrintFNETrustedStorage()
        {
            // Looks for the tool in the "bin" subfolder of the agent install folder. Its absence
            // returns silently without even printing a section header.
            string utility = Path.Combine(Path.Combine(Utility.AgentInstallFolder, "bin"), "pcoip-license-tool.exe");
            if (!File.Exists(utility))
            {
                // Not an error condition.  Function won't work on PCoIP Transport EPs.
                return;
            }

            // Validate the authenticity of the pcoip-license-tool.exe application
            var verifier = new SignatureVerifier();
            // The tool is launched only after SignatureVerifier accepts its file. On rejection,
            // only an error line is logged.
            if (!verifier.IsValid(utility))
            {
                SupportLog(Environment.NewLine + "ERROR: Signature check failed for " + utility);
                return;
            }

            SupportLog(
                Environment.NewLine +
                SEPARATOR_SMALL +
                Environment.NewLine +
                "FNE" +
                Environment.NewLine +
                SEPARATOR_SMALL);

            string arguments = "dump -v";
            ProcessLauncher process = new ProcessLauncher(utility, arguments);

            int timeoutMs = 60000;
            // Waits up to 60 seconds. A false result means the process did not finish in time and
            // nothing from it is logged.
            bool success = process.AsyncInvokeAndWait(timeoutMs);
            if (!success)
            {
                SupportLog("PCoIP license tool took too long to run, skipping licensing information (" + timeoutMs + "ms)");
                return;
            }

            // ErrorMessage is checked before the exit code; when it is non-empty, only it is
            // logged and the exit code and output are not inspected.
            if (!string.IsNullOrEmpty(process.ErrorMessage))
            {
                SupportLog(process.ErrorMessage);
                return;
            }

            // A non-zero exit is reported to the debug log only as an error line, while its stderr
            // goes to the support log. Stdout is still logged below.
            if (process.ExeReturnCode != 0)
            {
                Log.Error("PCoIP license tool encountered a problem");
                if (!string.IsNullOrEmpty(process.ExeStdErr))
                {
                    SupportLog("Utility stderr:" + process.ExeStdErr.Trim());
                }
            }
            if (!string.IsNullOrEmpty(process.ExeStdOut))
            {
                SupportLog(process.ExeStdOut.Trim());
            }
        }

        /// <summary>
        /// Queries the machine's product UUID with wmic, run through a PowerShell command with a
        /// 10-second timeout.
        /// </summary>
        private void PrintVmUuid()
        {
            SupportLog(
                Environment.NewLine +
                SEPARATOR_SMALL +
                Environment.NewLine +
                "VM UUID" +
                Environment.NewLine +
                SEPARATOR_SMALL);

            string cmd = @"wmic csproduct get UUID";
            string uuid = null;
            string stderr = null;
            int timeoutMs = 10000;

            int ret = ProcessLauncher.RunPowershellCommand(cmd, out uuid, out stderr, timeoutMs);
            // The failure line needs both a non-zero return and some stderr text. A silent failure
            // logs nothing here, though any stdout is still written below.
            if (ret != 0 && !string.IsNullOrEmpty(stderr))
            {
                SupportLog("Failed to obtain VM UUID. Error code: " + ret + ", stderr: " + stderr);
            }

            if (!string.IsNullOrEmpty(uuid))
            {
                SupportLog(uuid.Trim());
            }
        }

        /// <summary>
        /// Queries each of three services separately with sc.exe. Every failure path uses continue,
        /// so one bad query does not stop the others.
        /// </summary>
        private void PrintPcoipServicesStatus()
        {
            string utility = Path.Combine(SYSTEM_DIRECTORY, "sc.exe");
            if (!File.Exists(utility))
            {
                SupportLog("sc.exe is unavailable.");
                return;
            }

            SupportLog(
                Environment.NewLine + SEPARATOR_LARGE +
                Environment.NewLine + "PCoIP service information:" +
                Environment.NewLine + SEPARATOR_SMALL);

            // Query PCoIP services
            var serviceArr = new string[3] { "PCoIPAgent", "PCoIPPrintingSvc", "CAMIdleShutdown" };

            foreach (string serviceName in serviceArr)
            {
                string arguments = "query " + serviceName;
                ProcessLauncher process = new ProcessLauncher(utility, arguments);

                int timeoutMs = 10000;
                bool success = process.AsyncInvokeAndWait(timeoutMs);
                if (!success)
                {
                    SupportLog("sc.exe took too long to run, skipping " + serviceName + " service information (" + timeoutMs + "ms)");
                    continue;
                }

                if (!string.IsNullOrEmpty(process.ErrorMessage))
                {
                    SupportLog(process.ErrorMessage);
                    continue;
                }

                // On a non-zero exit, both stderr and stdout are logged, untrimmed, before moving
                // on to the next service.
                if (process.ExeReturnCode != 0)
                {
                    Log.Error("sc utility encountered a problem");
                    if (!string.IsNullOrEmpty(process.ExeStdErr))
                    {
                        SupportLog("Utility stderr:" + process.ExeStdErr);
                    }
                    if (!string.IsNullOrEmpty(process.ExeStdOut))
                    {
                        SupportLog(process.ExeStdOut);
                    }
                    continue;
                }

                if (!string.IsNullOrEmpty(process.ExeStdOut))
                {
                    SupportLog(process.ExeStdOut);
                }
            }
        }

        /// <summary>
        /// Runs a helper from the agent "bin" folder with no arguments and a 60-second limit. The
        /// handling matches the license tool: launch error or timeout returns, a non-zero exit logs
        /// stderr, and stdout is logged either way.
        /// </summary>
        private void PrintUserRightGroups()
        {
            string utility = Path.Combine(Utility.AgentInstallFolder, "bin", "user_right_groups_util.exe");
            if (!File.Exists(utility))
            {
                SupportLog("Failed to find file \"user_right_groups_util.exe\".");
                return;
            }

            SupportLog(
                Environment.NewLine + SEPARATOR_LARGE +
                Environment.NewLine + "User-Right Group Information:" +
                Environment.NewLine + SEPARATOR_SMALL);

            ProcessLauncher process = new ProcessLauncher(utility, "");

            int timeoutMs = 60000;
            bool success = process.AsyncInvokeAndWait(timeoutMs);
            if (!success)
            {
                SupportLog("PCoIP user rights tool took too long to run, skipping account access information (" + timeoutMs + "ms)");
                return;
            }

            if (!string.IsNullOrEmpty(process.ErrorMessage))
            {
                SupportLog(process.ErrorMessage);
                return;
            }

            if (process.ExeReturnCode != 0)
            {
                Log.Error("PCoIP user-right logging tool encountered a problem");
                if (!string.IsNullOrEmpty(process.ExeStdErr))
                {
                    SupportLog("Utility stderr:" + process.ExeStdErr.Trim());
                }
            }
            if (!string.IsNullOrEmpty(process.ExeStdOut))
            {
                SupportLog(process.ExeStdOut.Trim());
            }
        }

        /// <summary>
        /// Looks for the GPU vendor's query tool under Program Files. It runs with "-q" for full
        /// query output and a 10-second limit.
        /// </summary>
        private void PrintNvidiaSmiDetails()
        {
            string vendor = "NVIDIA Corporation";
            string program = "NVSMI";
            string utility = Path.Combine(Path.Combine(Path.Combine(Utility.GetProgramFilesPath(), vendor), program), "nvidia-smi.exe");
            if (!File.Exists(utility))
            {
                SupportLog("nvidia-smi.exe is unavailable.");
                return;
            }

            SupportLog(
                Environment.NewLine + SEPARATOR_LARGE +
                Environment.NewLine + "nvidia-smi Information:" +
                Environment.NewLine + SEPARATOR_SMALL);

            string arguments = "-q";
            ProcessLauncher process = new ProcessLauncher(utility, arguments);

            int timeoutMs = 10000;
            bool success = process.AsyncInvokeAndWait(timeoutMs);
            if (!success)
            {
                SupportLog("nvidia-smi took too long to run, skipping nvidia-smi information (" + timeoutMs + "ms)");
                return;
            }

            if (!string.IsNullOrEmpty(process.ErrorMessage))
            {
                SupportLog(process.ErrorMessage);
                return;
            }

            // On success only stdout is written. A non-zero exit falls through to log stderr and
            // then stdout.
            if (process.ExeReturnCode == 0)
            {
                if (!string.IsNullOrEmpty(process.ExeStdOut))
                {
                    SupportLog(process.ExeStdOut);
                }
                return;
            }

            Log.Error("nvidia-smi encountered a problem");
            if (!string.IsNullOrEmpty(process.ExeStdErr))
            {
                SupportLog("nvidia-smi stderr:" + process.ExeStdErr);
            }
            if (!string.IsNullOrEmpty(process.ExeStdOut))
            {
                SupportLog(process.ExeStdOut);
            }
        }

        /// <summary>
        /// Lists all connections with owning process IDs. The first attempt also asks for the
        /// owning executable with -b.
        /// </summary>
        private void PrintNetworkConnectionUsage()
        {
            string utility = Path.Combine(SYSTEM_DIRECTORY, "netstat.exe");
            if (!File.Exists(utility))
            {
                SupportLog("Netstat is unavailable.");
                return;
            }

            SupportLog(
                Environment.NewLine + SEPARATOR_LARGE +
                Environment.NewLine + "Network Connection Information:" +
                Environment.NewLine + SEPARATOR_SMALL);

            // A plain string because the loop below both changes it and tests it to decide whether
            // a retry is still allowed.
            string arguments = "-a -o -b";
            ProcessLauncher process;

            // May need to retry call without -b flag
            while (true)
            {
                // Runs at most twice. An exit code of 1 with -b present triggers exactly one retry
                // without -b; the second pass no longer contains "-b", so it always breaks.
                process = new ProcessLauncher(utility, arguments);

                int timeoutMs = 10000;
                bool success = process.AsyncInvokeAndWait(timeoutMs);
                if (!success)
                {
                    SupportLog("Netstat took too long to run, skipping network connection information (" + timeoutMs + "ms)");
                    return;
                }
                // Any exit code other than 1, or any result of the retry, leaves the loop; the
                // result is then handled once below.
                if ((process.ExeReturnCode != 1) || !arguments.Contains("-b"))
                {
                    break;
                }
                arguments = "-a -o";
            }

            // The error checks after the loop apply only to the last attempt. The outcome of a
            // first -b attempt that was retried is never logged.
            if (!string.IsNullOrEmpty(process.ErrorMessage))
            {
                SupportLog(process.ErrorMessage);
                return;
            }

            if (process.ExeReturnCode == 0)
            {
                if (!string.IsNullOrEmpty(process.ExeStdOut))
                {
                    SupportLog(process.ExeStdOut);
                }
                return;
            }

            Log.Error("Netstat encountered a problem");
            if (!string.IsNullOrEmpty(process.ExeStdErr))
            {
                SupportLog("Netstat stderr:" + process.ExeStdErr);
            }
            if (!string.IsNullOrEmpty(process.ExeStdOut))
            {
                SupportLog(process.ExeStdOut);
            }
        }

        /// <summary>
        /// Runs pnputil with "-e" under a 10-second limit, with the same result handling as the
        /// other tool steps.
        /// </summary>
        private void PrintPnPUsage()
        {
            string utility = Path.Combine(SYSTEM_DIRECTORY, "pnputil.exe");
            if (!File.Exists(utility))
            {
                SupportLog("PnPUtil is unavailable.");
                return;
            }

            SupportLog(
                Environment.NewLine + SEPARATOR_LARGE +
                Environment.NewLine + "Plug And Play Information:" +
                Environment.NewLine + SEPARATOR_SMALL);

            ProcessLauncher process = new ProcessLauncher(utility, "-e");

            int timeoutMs = 10000;
            bool success = process.AsyncInvokeAndWait(timeoutMs);
            if (!success)
            {
                SupportLog("PnPUtil took too long to run, skipping Plug And Play information (" + timeoutMs + "ms)");
                return;
            }

            if (!string.IsNullOrEmpty(process.ErrorMessage))
            {
                SupportLog(process.ErrorMessage);
                return;
            }

            if (process.ExeReturnCode == 0)
            {
                if (!string.IsNullOrEmpty(process.ExeStdOut))
                {
                    SupportLog(process.ExeStdOut);
                }
                return;
            }

            Log.Error("PnP utility encountered a problem");
            if (!string.IsNullOrEmpty(process.ExeStdErr))
            {
                SupportLog("Utility stderr:" + process.ExeStdErr);
            }
            if (!string.IsNullOrEmpty(process.ExeStdOut))
            {
                SupportLog(process.ExeStdOut);
            }
        }

        /// <summary>
        /// Builds the list of log folders to scan. It returns folder paths only; collectFileInfo
        /// lists the files in them.
        /// </summary>
        private List<string> collectLogPaths(bool isClientMode)
        {
            var folders = new List<string>();

            // The debug log folder is added without an existence check. collectFileInfo tests
            // Exists before reading it.
            if (Log.LogFileSupported)
            {
                folders.Add(Log.LogFolder);
            }

            // Client mode looks at a single per-user folder under %localAppData%. Agent mode looks
            // at five machine-wide folders.
            if (isClientMode)
            {
                var path = PcoipClientLogFolder;
                if (Directory.Exists(path) && !folders.Contains(path))
                {
                    folders.Add(path);
                }
            }
            else
            {
                var pathArray = new[]{
                    PcoipControlPanelLogFolder,
                    PcoipLogRotateFolder,
                    PcoipLogTransmittedFolder,
                    PcoipHostSoftwareLogFolder,
                    NvidiaLicensingLogFolder
                };

                foreach (string path in pathArray)
                {
                    // Comparison is by exact string, so two spellings of the same folder would
                    // both be added. The file name map in collectFiles still stops their files
                    // from being zipped twice.
                    if (Directory.Exists(path) && !folders.Contains(path))
                    {
                        folders.Add(path);
                    }
                }
            }

            return folders;
        }

        private string PcoipClientLogFolder
        {
            get
            {
                // Expands %localAppData% for the user running the bundler, so the client log
                // folder belongs to that user's profile.
                return Path.Combine(Environment.ExpandEnvironmentVariables("%localAppData%"),
                    Path.Combine("Valrolio", Path.Combine("PCoIPClient", "logs")));
            }
        }

        private string PcoipControlPanelLogFolder
        {
            get { return Utility.ApplicationLogFolder; }
        }

        private string PcoipLogRotateFolder
        {
            get { return Path.Combine(Utility.ValrolioDataFolder, "logs", "ROTATE"); }
        }

        private string PcoipLogTransmittedFolder
        {
            get { return Path.Combine(Utility.ValrolioDataFolder, "logs", "TRANSMITTED"); }
        }

        private string PcoipHostSoftwareLogFolder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Valrolio Corporation", "PCoIP Host Software", "Logs");
            }
        }

        private string NvidiaLicensingLogFolder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "NvidiaLogging");
            }
        }

        /// <summary>
        /// Writes a line only when the DLL is missing from the system directory; when present it
        /// adds nothing to the log.
        /// </summary>
        private void checkPCoIPCredentialProviderDll()
        {
            var pathToDll = Path.Combine(SYSTEM_DIRECTORY, "pcoip_credential_provider.dll");
            if (!File.Exists(pathToDll))
            {
                // This is bad.
                SupportLog("PCoIP Credential Provider Dll is missing from " + SYSTEM_DIRECTORY);
            }
        }

        /// <summary>
        /// Logs only whether each logon notice value is set, not its text. Whitespace-only values
        /// count as not set.
        /// </summary>
        private void captureWindowsLogonBannerSettings()
        {
            SupportLog(
                Environment.NewLine + SEPARATOR_LARGE +
                Environment.NewLine + "Windows Logon Banner Settings" +
                Environment.NewLine + SEPARATOR_SMALL);

            try
            {
                // OpenSubKey returns null when the key is absent, which goes to the else branch.
                // Access errors throw and reach the catch.
                RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System");

                if (key != null)
                {
                    string caption = key.GetValue("legalnoticecaption") as string;
                    string noticeText = key.GetValue("legalnoticetext") as string;

                    // Text made only of NUL characters counts as disabled as well, so a value
                    // holding just terminators does not show as an enabled banner.
                    bool isTextDisabled = (string.IsNullOrWhiteSpace(noticeText) || noticeText.Trim('\0').Length == 0);

                    SupportLog("Logon Banner Caption enabled: " + !string.IsNullOrWhiteSpace(caption));
                    SupportLog("Logon Banner Text enabled: " + !isTextDisabled);
                    key.Close();
                }
                else
                {
                    SupportLog("Unable to access registry key for logon banner settings.");
                }
            }
            catch (Exception ex)
            {
                SupportLog("Unable to obtain registry key - " + ex.Message);
            }
        }

        /// <summary>
        /// Fills the three lists and the two totals that CreateSupportFile uses for zipping and
        /// progress. The order matters: registry dumps and event exports claim their file names
        /// first, then log folders, then install and system logs, crash reports and GPU driver
        /// logs. A later file whose name is already registered is skipped.
        /// </summary>
        private void collectFileInfo(
            bool isClientMode,
            ref DirectoryInfo registriesDirInfo,
            ref DirectoryInfo eventLogsDirInfo,
            out long fileCount,
            out long totalFileSize,
            out List<FileInfo> registryFileInfos,
            out List<FileInfo> logFileInfos,
            out List<FileInfo> eventLogFileInfos)
        {
            fileCount = 0;
            totalFileSize = 0;
            var logDirInfos = new List<DirectoryInfo>();

            SupportLog(
                Environment.NewLine + SEPARATOR_LARGE +
                Environment.NewLine + "Log.Info Folders Found:" +
                Environment.NewLine + SEPARATOR_SMALL);
            // Each folder is written to the support log even if it does not exist. Its files are
            // read only if it exists.
            foreach (string folderName in collectLogPaths(isClientMode))
            {
                SupportLog(folderName);
                logDirInfos.Add(new DirectoryInfo(folderName));
            }

            // REGISTRIES
            registryFileInfos = new List<FileInfo>(registriesDirInfo.GetFiles("*.txt"));
            // Registry dumps are added without the age filter because they were just written
            // during this run.
            foreach (var registryFileInfo in registryFileInfos)
            {
                if (!mFilenameToFileInfoDict.ContainsKey(registryFileInfo.Name))
                {
                    mFilenameToFileInfoDict[registryFileInfo.Name] = registryFileInfo;
                    mFileInfoToCompletedDict[registryFileInfo] = 0;
                    totalFileSize += registryFileInfo.Length;
                }
            }
            fileCount += registryFileInfos.Count;

            // Check if dir exists
            logFileInfos = new List<FileInfo>();
            foreach (DirectoryInfo logDirInfo in logDirInfos)
            {
                if (logDirInfo.Exists)
                {
                    // GetFiles with "*.*" reads only the top level; subfolders of a log folder are
                    // not scanned.
                    FileInfo[] filesArray = logDirInfo.GetFiles("*.*");
                    totalFileSize += collectFiles(filesArray, ref logFileInfos, false, true);
                }
            }
            fileCount += logFileInfos.Count;

            // EVENTS LOGS
            eventLogFileInfos = new List<FileInfo>(eventLogsDirInfo.GetFiles("*.*"));
            // Event exports are registered under their file names. A log file with a matching name
            // found later is then dropped in favor of the export.
            foreach (var eventLogFileInfo in eventLogFileInfos)
            {
                if (!mFilenameToFileInfoDict.ContainsKey(eventLogFileInfo.Name))
                {
                    mFilenameToFileInfoDict[eventLogFileInfo.Name] = eventLogFileInfo;
                    mFileInfoToCompletedDict[eventLogFileInfo] = 0;
                    totalFileSize += eventLogFileInfo.Length;
                }
            }
            fileCount += eventLogFileInfos.Count;


            // Collect agent manifest xmls.
            DirectoryInfo agentFolder = new DirectoryInfo(Utility.AgentInstallFolder);
            if (agentFolder.Exists)
            {
                // The search pattern comes from configuration. The manifests bypass the age
                // filter, so they are kept however old they are.
                FileInfo[] agentManifestFiles = agentFolder.GetFiles(Config.Instance.GetValue<string>(ConfigKey.AgentManifest));
                totalFileSize += collectFiles(agentManifestFiles, ref logFileInfos, false, false);
                fileCount += agentManifestFiles.Count();
            }

            // Collect DPInst.log file
            string systemRoot = Environment.ExpandEnvironmentVariables("%systemroot%");
            DirectoryInfo systemRootInfo = new DirectoryInfo(systemRoot);
            if (systemRootInfo.Exists)
            {
                // Matches DPINST.LOG and rotated variants directly under %systemroot%. Like other
                // log files, they must pass the age cutoff.
                FileInfo[] DpinstFiles = systemRootInfo.GetFiles("DPINST.LOG*", SearchOption.TopDirectoryOnly);
                totalFileSize += collectFiles(DpinstFiles, ref logFileInfos, false, true);
                fileCount += DpinstFiles.Count();
            }

            // Collect setupapi.log
            DirectoryInfo infDirInfo = new DirectoryInfo(Path.Combine(systemRoot, "INF"));
            if (infDirInfo.Exists)
            {
                FileInfo[] setupapiFiles = infDirInfo.GetFiles("setupapi.*", SearchOption.TopDirectoryOnly);
                totalFileSize += collectFiles(setupapiFiles, ref logFileInfos, false, true);
                fileCount += setupapiFiles.Count();
            }

            // Collect install.log
            FileInfo agentInstallLogDirInfo = new FileInfo(Path.Combine(Utility.AgentInstallFolder, "install.log"));
            // The install log is wrapped in a one-element array so it goes through the same name
            // and age checks as the other logs.
            if (agentInstallLogDirInfo.Exists)
            {
                FileInfo[] setupapiFiles = new FileInfo[] { agentInstallLogDirInfo };
                totalFileSize += collectFiles(setupapiFiles, ref logFileInfos, false, true);
                fileCount += setupapiFiles.Count();
            }


            // Collect PCoIP WER logs
            string pcoipWerDir = Path.Combine(
                Path.Combine(
                    Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.CommonApplicationData),
                        "Microsoft"),
                    "Windows"),
                "WER");
    
            DirectoryInfo pcoipWerDirInfo = new DirectoryInfo(pcoipWerDir);
            if (pcoipWerDirInfo.Exists)
            {
                SupportLog(
                    Environment.NewLine + SEPARATOR_LARGE +
                    Environment.NewLine + "Scanning for Windows Error Reports:" +
                    Environment.NewLine + SEPARATOR_SMALL);

                try
                {
                    // Recurses through the error report store looking for folder names that match
                    // the pattern. Access errors abort the whole scan and are reported by the
                    // catch below.
                    DirectoryInfo[] subDirArray = pcoipWerDirInfo.GetDirectories("*pcoip*", SearchOption.AllDirectories);

                    foreach (DirectoryInfo subDir in subDirArray)
                    {
                        SupportLog(subDir.Parent + Path.DirectorySeparatorChar.ToString() + subDir.Name);

                        FileInfo[] fileArray = subDir.GetFiles();
                        // Duplicates are allowed because report folders often share file names.
                        // Their zip entries stay distinct because addFileToZip keeps the full
                        // source path, minus the drive root.
                        totalFileSize += collectFiles(fileArray, ref logFileInfos, true, true);
                        fileCount += fileArray.Count();
                    }
                }
                catch (Exception e)
                {
                    SupportLog("Problems scanning " + pcoipWerDir + ": " + e.Message);
                    SupportLog("Try re-running as Administrator.");
                }
            }

            // Look for NvidiaSmi log files
            var nvidiaLogFolder = new DirectoryInfo(this.NvidiaLicensingLogFolder);
            if (nvidiaLogFolder.Exists)
            {
                // Picks up the container log and any rotated copies whose names start with the
                // same text. Each is checked on its own against the age cutoff.
                string[] logFilenames = Directory.GetFiles(this.NvidiaLicensingLogFolder, "Log.NVDisplay.Container.exe.log*");

                foreach (string filename in logFilenames)
                {
                    var fileInfo = new FileInfo(filename);
                    FileInfo[] filesArray = new FileInfo[]{ fileInfo };
                    totalFileSize += collectFiles(filesArray, ref logFileInfos, false, true);
                    fileCount += filesArray.Count();
                }
            }
        }

        /// <summary>
        /// Dumps fixed registry trees into the staging folder while holding the machine critical
        /// policy section. This blocks machine Group Policy from rewriting the registry during the
        /// read.
        /// </summary>
        private void createRegistryBackups(string registriesDirName)
        {
            // Left at zero until the section is entered successfully, so the finally block only
            // calls LeaveCriticalPolicySection for a section that this call actually holds.
            IntPtr cookie = IntPtr.Zero;
            try
            {
                // setup cookie
                cookie = Utility.NativeMethods.EnterCriticalPolicySection(true);

                // EnterCriticalPolicySection returns a null handle on failure. The Win32 error is
                // read right away at the else branch before any other call can overwrite it.
                if (cookie != IntPtr.Zero)
                {
                    SupportLog(Environment.NewLine + "Registries Found:" + Environment.NewLine);

                    CreateRegistryBackup(Registry.LocalMachine, @"Software\Valrolio", registriesDirName);
                    CreateRegistryBackup(Registry.LocalMachine, @"Software\Wow6432Node\Valrolio", registriesDirName);
                    CreateRegistryBackup(Registry.LocalMachine, @"Software\Policies\Valrolio\PCoIP", registriesDirName);
                    CreateRegistryBackup(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options", registriesDirName);
                    CreateRegistryBackup(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers", registriesDirName);
                    // The filter keeps only subkeys whose name or a value contains "Valrolio",
                    // matched without regard to case, so these large trees are not copied in full.
                    CreateRegistryBackup(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Class", registriesDirName, "Valrolio");
                    CreateRegistryBackup(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services", registriesDirName, "Valrolio");
                }
                else
                {
                    SupportLog("Failed to enter Machine Group Policy section, skip creating a registry copy, error: " + Marshal.GetLastWin32Error());
                }
            }
            catch (Exception e)
            {
                SupportLog("Problem detected when creating a registry backup. Error: " + e);
            }
            finally
            {
                // Leaving the section is required; a held machine section keeps policy processing
                // waiting. Failure to leave is only logged.
                if (cookie != IntPtr.Zero)
                {
                    if (!Utility.NativeMethods.LeaveCriticalPolicySection(cookie))
                    {
                        SupportLog("Failed to leave Machine Group Policy section, error: " + Marshal.GetLastWin32Error());
                    }
                }
            }
        }

        /// <summary>
        /// Writes an HTML Group Policy report into the staging folder. CreateSupportFile later adds
        /// it to the zip by name, and addFileToZip skips it if it was never written.
        /// </summary>
        private void GenerateGPResult(string bundlerDirectory)
        {
            try
            {
                string fileName = Path.Combine(SYSTEM_DIRECTORY, "gpresult.exe");
                string logFilePath = Path.Combine(bundlerDirectory, GPRESULTLOG_FILE_NAME);

                if (!File.Exists(fileName))
                {
                    SupportLog("Unable to find utility " + fileName);
                    return;
                }

                // /H writes the HTML report to the given path and /F overwrites an existing file.
                // The path is appended as is, without quotes.
                string arguments = " /F /H " + logFilePath;

                ProcessLauncher process = new ProcessLauncher(fileName, arguments);

                Log.Debug("Exporting group policy objects:" + fileName + " " + arguments);
                // Uses the shared three-minute limit; a timeout skips the report but the run
                // continues.
                bool success = process.AsyncInvokeAndWait(PROCESS_LAUNCH_TIMEOUT_MS);
                if (success == false)
                {
                    SupportLog("Exporting the group policies took too long, skipping export (" + PROCESS_LAUNCH_TIMEOUT_MS + "ms)");
                    return;
                }
                if (!string.IsNullOrEmpty(process.ErrorMessage))
                {
                    SupportLog("Error:" + process.ErrorMessage);
                    return;
                }

                // A non-zero exit logs the return code followed by stdout and stderr. The partial
                // report, if any, is still zipped later.
                if (process.ExeReturnCode != 0)
                {
                    SupportLog("Error running " + fileName + " rc=" + process.ExeReturnCode);
                    if (!string.IsNullOrEmpty(process.ExeStdOut))
                    {
                        SupportLog(process.ExeStdOut);
                    }
                    if (!string.IsNullOrEmpty(process.ExeStdErr))
                    {
                        SupportLog(process.ExeStdErr);
                    }
                    return;
                }
            }
            catch (Exception e)
            {
                SupportLog("Problem detected when running gpresult. Error: " + e);
            }
        }

        /// <summary>
        /// Adds the files that pass the name and age checks to logFileInfos and returns their total
        /// size in bytes. For example, with a 60-minute window, a file written two hours ago is
        /// skipped and adds nothing. Callers add the returned size to their running total.
        /// </summary>
        internal long collectFiles(FileInfo[] files,
                                   ref List<FileInfo> logFileInfos,
                                   bool allowDuplicates = false,
                                   bool applyTimestampFilter = true)
        {
            long length = 0;
            foreach (FileInfo file in files)
            {
                // Without allowDuplicates, the first file registered under a name wins. With it,
                // the map entry is overwritten and the new file is still added to the list.
                if (allowDuplicates || !mFilenameToFileInfoDict.ContainsKey(file.Name))
                {
                    // Refresh re-reads the file's attributes, so Length and LastWriteTimeUtc
                    // reflect the file at this moment rather than when it was first listed.
                    file.Refresh();
                    // Times are compared in UTC on both sides because the cutoff comes from
                    // DateTime.UtcNow.
                    if (!applyTimestampFilter || file.LastWriteTimeUtc >= mValidLogAge)
                    {
                        mFilenameToFileInfoDict[file.Name] = file;
                        mFileInfoToCompletedDict[file] = 0;
                        length += file.Length;
                        logFileInfos.Add(file);
                    }
                }
            }
            return length;
        }

        /// <summary>
        /// Reads the flag under mProcessingLock, so a clear from HaltProcessing or
        /// ProcessCancelRequest on another thread is seen at the next check.
        /// </summary>
        private bool isAborted()
        {
            lock (mProcessingLock)
            {
                if (mProcessing == false)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs the whole bundle process synchronously. It gathers into a staging folder, zips,
        /// presents the result and always deletes the staging folder. Exceptions inside are logged
        /// at info level and not rethrown, so callers get no error signal.
        /// </summary>
        internal void CreateSupportFile()
        {
            // mProcessing is set once mSupportFileLock is held, so an earlier run that ends
            // meanwhile cannot clear it for this one.
            lock (mSupportFileLock)
            {
                lock (mProcessingLock)
                {
                    mProcessing = true;
                }
                long fileCount = 0;
                long totalFileLength = 0;
                int filesZipped = 0;
                // Clears per-run state left by an earlier run, so dedup by name only applies to
                // files found in this run.
                mFileInfoToCompletedDict.Clear();
                mFilenameToFileInfoDict.Clear();

                //temporary folder to hold files that will go to zip
                string supportFolder = Utility.GetValrolioDataFolder("Support");
                // The process id in the staging folder name keeps two bundler processes that share
                // the Support folder from writing into the same staging folder.
                string pid = Process.GetCurrentProcess().Id.ToString();
                string tempHoldingDir = Path.Combine(supportFolder, "tmpbundle" + pid);
                string eventLogDirName = Path.Combine(tempHoldingDir, "WindowsEventLogs");
                string binDir = Utility.AgentInstallFolder;
                string logFilePath = Path.Combine(tempHoldingDir, LOG_FILE_NAME);
                string registriesDirName = Path.Combine(tempHoldingDir, REGISTRIES_FOLDER);

                try
                {
                    Directory.CreateDirectory(supportFolder);
                    DirectoryInfo supportFolderInfo = new DirectoryInfo(supportFolder);

                    Directory.CreateDirectory(tempHoldingDir);

                    Directory.CreateDirectory(eventLogDirName);
                    DirectoryInfo eventLogsDirInfo = new DirectoryInfo(eventLogDirName);

                    Directory.CreateDirectory(registriesDirName);
                    DirectoryInfo registriesDirInfo = new DirectoryInfo(registriesDirName);

                    var isClientMode = Utility.isClientSupportBundler;

                    // Assigns the field so every step's SupportLog call writes into this file. The
                    // field is closed and nulled before zipping, so the using block disposes an
                    // already closed writer.
                    using (mSupportLogFileStream = new StreamWriter(File.Create(logFilePath)))
                    {
                        List<FileInfo> registryFileInfos = null;
                        List<FileInfo> logFileInfos = null;
                        List<FileInfo> eventLogFileInfos = null;

                        // Order sets the layout of the text log: system info and versions come
                        // first, registry and policy exports next, then the tool steps, event
                        // logs, file collection and the final checks. The event log step must come
                        // before the collection step, which lists the exported files.
                        var actionList = new List<Action>(){
                            () => GetSystemInformation(),
                            () => PrintFileVersionInfo(binDir, !isClientMode),
                            () => createRegistryBackups(registriesDirName),
                            () => GenerateGPResult(tempHoldingDir),
                        };

                        // License information is gathered only in agent mode. That changes
                        // actionList.Count and so the number of steps shown in stage 1.
                        if (!isClientMode)
                        {
                            actionList.Add(() => PrintLicenseInfo());
                        }

                        actionList.Add(() => PrintPcoipServicesStatus());
                        actionList.Add(() => PrintUserRightGroups());
                        actionList.Add(() => PrintNvidiaSmiDetails());
                        actionList.Add(() => PrintNetworkConnectionUsage());
                        actionList.Add(() => PrintPnPUsage());
                        actionList.Add(() => CaptureWindowsEventLogs(eventLogDirName));
                        // The lambda writes its out results into the locals declared above. They
                        // keep their initial values (0 and null) if an abort stops the loop before
                        // this step runs.
                        actionList.Add(() =>
                        {
                            collectFileInfo(isClientMode, ref registriesDirInfo, ref eventLogsDirInfo,
                                out fileCount, out totalFileLength,
                                out registryFileInfos, out logFileInfos, out eventLogFileInfos);
                        });

                        actionList.Add(() => checkPCoIPCredentialProviderDll());
                        actionList.Add(() => captureWindowsLogonBannerSettings());

                        // Stage 1 is sized to the exact number of actions, and each finished
                        // action moves the progress forward by one tick.
                        mProgressDialog.Configure(1, actionList.Count);

                        foreach (var action in actionList)
                        {
                            // Checked before each step, so a cancel stops the run between steps.
                            // The step that is running finishes first.
                            if (isAborted())
                            {
                                break;
                            }

                            action.Invoke();
                            mProgressDialog.UpdateSystemInfoGatheringStatus();
                        }

                        mProgressDialog.Complete();

                        SupportLog(Environment.NewLine + SEPARATOR_LARGE);
                        SupportLog("Finished collecting system information.");

                        //Only create zip file if there is something to zip appart from the log file
                        if (!isAborted() && (fileCount > 0))
                        {
                            float max = Int32.MaxValue; //2.1474836 GB
                            // Clamps the byte total to Int32.MaxValue. For example, a total of
                            // 3,000,000,000 bytes is reported as 2147483647, which prints as 2047
                            // MB after integer division by 1048576.
                            if (totalFileLength > max)
                            {
                                totalFileLength = (long)max;
                            }

                            //add 1 tick for the log file...which is already on disk
                            fileCount++;

                            // The null check matters only for the registry list. Reaching this
                            // point requires fileCount above zero, which means collectFileInfo ran
                            // and set all three lists.
                            SupportLog("Found: " + (registryFileInfos == null ? 0 : registryFileInfos.Count) + " registry files.");
                            SupportLog("Found: " + logFileInfos.Count + " log files.");
                            SupportLog("Found: " + eventLogFileInfos.Count + " Windows event log files.");
                            SupportLog("Zipping " + fileCount + " file(s).  Total size: " + totalFileLength / (1024 * 1024) + "MB");

                            //re-configure progress dialog
                            mProgressDialog.Initialize();
                            // Stage 2 counts files, including the extra tick for the text log
                            // added above.
                            mProgressDialog.Configure(2, fileCount);

                            //Make sure we do not have a leftover zip file
                            string suffix = "";
                            // Starts at 1, so the first clash gives "_1" and later ones "_2", "_3"
                            // and so on. The first name has no suffix.
                            int incr = 1;
                            // The timestamp is rebuilt on every pass. A retry that crosses a
                            // second boundary can therefore pick a new time with a suffix, for
                            // example "...T120501Z_1.zip".
                            do
                            {
                                mZipFileName = supportFolder + Path.DirectorySeparatorChar + 
                                               (isClientMode ? ZIP_FILE_NAME_CLIENT : ZIP_FILE_NAME_AGENT) +
                                               '-' +
                                               DateTime.UtcNow.Year + "-" +
                                               DateTime.UtcNow.Month.ToString().PadLeft(2, '0') + '-' +
                                               DateTime.UtcNow.Day.ToString().PadLeft(2, '0') + "T" +
                                               DateTime.UtcNow.Hour.ToString().PadLeft(2, '0') +
                                               DateTime.UtcNow.Minute.ToString().PadLeft(2, '0') +
                                               DateTime.UtcNow.Second.ToString().PadLeft(2, '0') +
                                               "Z" +
                                               suffix +
                                               ".zip";
                                // Each loop pass forms a name with the current suffix, then
                                // prepares the next suffix. The loop ends with the first name that
                                // does not yet exist.
                                suffix = "_" + incr++;
                            }
                            while (File.Exists(mZipFileName));

                            using (FileStream fsOutput = File.Create(mZipFileName))
                            {
                                using (ZipArchive zipLog = new ZipArchive(fsOutput, ZipArchiveMode.Create))
                                {
                                    // Zip order is registry dumps, logs, event exports, then the
                                    // policy report. The text log is added separately at the end
                                    // so that it includes the zipping results.
                                    List<FileInfo> fileList = new List<FileInfo>();
                                    fileList.AddRange(registryFileInfos);
                                    fileList.AddRange(logFileInfos);
                                    fileList.AddRange(eventLogFileInfos);
                                    fileList.Add(new FileInfo(Path.Combine(tempHoldingDir, GPRESULTLOG_FILE_NAME)));

                                    foreach (FileInfo fi in fileList)
                                    {
                                        // An abort mid-zip stops adding files but keeps the
                                        // entries already written. The archive is still completed
                                        // when the ZipArchive is disposed.
                                        if (isAborted())
                                        {
                                            break;
                                        }
                                        if (addFileToZip(zipLog, fi, tempHoldingDir))
                                        {
                                            filesZipped++;
                                        }
                                        // Progress is reported after every attempt, including
                                        // skipped or failed files. Only successful adds increase
                                        // filesZipped.
                                        mProgressDialog.UpdateFileZippingStatus(filesZipped, fileCount);
                                    }
                                    SupportLog("Successfully zipped " + filesZipped + " file(s).");

                                    // Close the log file to flush its contents so they appear in the support bundle
                                    SupportLog("Closing support bundler log.  It will be added to the support bundle archive.");
                                    // Closing flushes everything written so far, so the copy in
                                    // the zip is complete. Setting the field to null makes later
                                    // SupportLog calls go only to the debug log.
                                    mSupportLogFileStream.Close();
                                    mSupportLogFileStream = null;
                                    mFileInfoToCompletedDict.Clear();
                                    mFilenameToFileInfoDict.Clear();
                                    
                                    // The log is zipped only if the run was not cancelled
                                    // meanwhile. A cancelled archive is left to PerformCleanup for
                                    // removal.
                                    if (!isAborted())
                                    {
                                        // At this stage log file has been flushed to file and closed.
                                        FileInfo fi = new FileInfo(logFilePath);

                                        // Attach the log file.
                                        if (addFileToZip(zipLog, fi, tempHoldingDir))
                                        {
                                            filesZipped++;
                                        }
                                        mProgressDialog.UpdateFileZippingStatus(filesZipped, fileCount);
                                    }
                                }

                                // At this point the ZipArchive has been disposed, so the archive
                                // on disk is complete before Explorer or a console caller opens
                                // it.
                                if (HasGui)
                                {
                                    // A cancel during zipping clears this flag, so no Explorer
                                    // window opens for an archive that is due for deletion.
                                    if (mProcessing)
                                    {
                                        var selectValue = fsOutput.Name;
                                        var argument = string.Format("/Select, {0}", selectValue);
                                        // "/select," opens the containing folder with the new
                                        // archive highlighted.
                                        Process.Start(new ProcessStartInfo("Explorer.exe", argument));
                                        mProgressDialog.Complete();
                                        // A one-second pause before the finally block resets the
                                        // dialog.
                                        System.Threading.Thread.Sleep(1000);
                                    }
                                }
                                else
                                {
                                    // The archive's full path goes to standard output, so a script
                                    // running without the GUI can find the bundle.
                                    Console.WriteLine(fsOutput.Name);
                                }

                                fsOutput.Close();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Info("Detected a problem with the support bundle. Error: " + e);
                }
                finally
                {
                    // Runs on success, abort and exception alike. It removes the staged registry
                    // dumps, event exports, policy report and log copy, since the zip now holds
                    // what was kept.
                    if (Directory.Exists(tempHoldingDir))
                    {
                        Directory.Delete(tempHoldingDir, true); //delete our temporary zip files
                    }
                    if (HasGui)
                    {
                        mProgressDialog.Reset();
                    }
                    // Cleared without mProcessingLock; the next CreateSupportFile sets it again
                    // under both locks.
                    mProcessing = false;
                }
            }
        }

        /// <summary>
        /// Returns true only when an entry was written. Missing files and files that cannot be read
        /// even through a copy return false, and only the second case is logged.
        /// </summary>
        private bool addFileToZip(ZipArchive zipArchive, FileInfo fi, string stagingDir)
        {
            if (!fi.Exists)
            {
                return false;
            }

            // Works out the entry name. Files inside the staging folder keep their path relative
            // to it, for example "WindowsEventLogs\System_Last30Days.evtx". Files outside keep
            // their full folder path minus the drive root, for example "C:\ProgramData\Logs\a.log"
            // becomes "ProgramData\Logs\a.log".
            string fullFileName = fi.Name;

            // Prefix file name with any subdirectories if any.
            // This will be the subdir if any, relative to stagingDir
            string relDirName = fi.DirectoryName.Replace(stagingDir, "");
            // A file directly in the staging folder leaves an empty string, so its entry is just
            // the file name; the text log and the policy report are such files.
            if (relDirName.Length > 0)
            {
                // remove leading "/" or "\" if any
                relDirName = relDirName.TrimStart(Path.DirectorySeparatorChar);
                // Combine subdir with file name
                fullFileName = Path.Combine(relDirName, fullFileName);
            }

            // Only a path that still starts with a root (one from outside the staging folder) has
            // a non-empty root here; relative entry names yield an empty string.
            string rootName = Path.GetPathRoot(fullFileName);

            // if drive name exists then drop it from the path
            if (!string.IsNullOrEmpty(rootName))
            {
                fullFileName = fullFileName.Replace(rootName, "");
            }
            try
            {
                // The fallback copy sits in the staging folder under a "TEMP_" prefix. The finally
                // block removes it, and the whole folder is deleted when the run ends.
                string tmpFileName = stagingDir + Path.DirectorySeparatorChar + "TEMP_" + fi.Name;

                try
                {
                    // CompressionLevel.Optimal trades speed for a smaller archive. It applies both
                    // to direct adds and to the fallback copy.
                    zipArchive.CreateEntryFromFile(fi.FullName, fullFileName, CompressionLevel.Optimal);
                }
                catch (IOException)
                {
                    // Used when opening the source throws an IOException, such as when another
                    // process holds the file open. File.Copy may still read it where a direct open
                    // fails; if the copy also fails, the outer catch logs it.
                    File.Copy(fi.FullName, tmpFileName);

                    // Now zip it
                    zipArchive.CreateEntryFromFile(tmpFileName, fullFileName, CompressionLevel.Optimal);
                }
                finally
                {
                    // Delete tmp file (if any).
                    if (File.Exists(tmpFileName))
                    {
                        File.Delete(tmpFileName);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                // Errors are logged and the method returns false, so one unreadable file does not
                // stop the zip loop.
                SupportLog("Error adding file " + fullFileName + " to archive: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Always writes to the debug log; writes to the support log file only while it is open.
        /// </summary>
        private void SupportLog(string message)
        {
            Log.Debug(message);
            if (mSupportLogFileStream != null)
            {
                mSupportLogFileStream.WriteLine(message);
            }
        }

        /// <summary>
        /// Exports one event log through wevtutil into outputFilename. It returns true only when
        /// the tool ran, finished within three minutes and exited with 0. Each failure path logs
        /// its reason before returning false.
        /// </summary>
        private bool CaptureEventLog(string outputFilename, string logType, string filterQuery)
        {
            string fileName = Path.Combine(SYSTEM_DIRECTORY, "wevtutil.exe");
            if (!File.Exists(fileName))
            {
                SupportLog("Unable to find utility " + fileName);
                return false;
            }
            // Removes a leftover export from an earlier attempt, so the export does not run
            // against an existing target file.
            if (File.Exists(outputFilename))
            {
                File.Delete(outputFilename);
            }
            // Arguments are joined with spaces and the output path is not quoted. filterQuery
            // carries its own /q: switch and quotes.
            string arguments = " export-log " + logType + " " + outputFilename + " " + filterQuery;

            ProcessLauncher process = new ProcessLauncher(fileName, arguments);

            Log.Debug("Exporting Windows Event Logs:" + fileName + " " + arguments);
            bool success = process.AsyncInvokeAndWait(PROCESS_LAUNCH_TIMEOUT_MS);
            if (success == false)
            {
                SupportLog("Exporting the " + logType + " event logs took too long, skipping export (" + PROCESS_LAUNCH_TIMEOUT_MS + "ms)");
                return false;
            }
            if (!string.IsNullOrEmpty(process.ErrorMessage))
            {
                SupportLog("Error:" + process.ErrorMessage);
                return false;
            }

            if (process.ExeReturnCode != 0)
            {
                SupportLog("Error running " + fileName + " rc=" + process.ExeReturnCode);
                if (!string.IsNullOrEmpty(process.ExeStdOut))
                {
                    SupportLog(process.ExeStdOut);
                }
                if (!string.IsNullOrEmpty(process.ExeStdErr))
                {
                    SupportLog(process.ExeStdErr);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs three exports into the event log folder that collectFileInfo later lists. A failed
        /// export is logged and the next one still runs.
        /// </summary>
        private void CaptureWindowsEventLogs(string eventLogDirName)
        {
            string appEventLogPath = Path.Combine(eventLogDirName, APP_EVENTLOG_FILE_NAME);
            string sysEventLogPath = Path.Combine(eventLogDirName, SYS_EVENTLOG_FILE_NAME);
            string wKLogPath = Path.Combine(eventLogDirName, WINPNP_EVENTLOG_FILE_NAME);

            // logType and filterQuery are case-sensitive
            string logType = "Application";

            // The Application log is filtered by provider name instead of by age, so matching
            // events are exported whatever their age.
            string filterQuery = @"/q:""*[System[Provider[@Name = 'Microsoft-Windows-LoadPerf' or @Name = 'PCoIP VChan Loader' or @Name = 'PCoIP_PrintingService' or @Name = 'PCoIPAgentService' or @Name = 'CAMIdleShutdown' or @Name = 'Windows Error Reporting' or @Name = 'Smart Card Logon' or @Name = 'Smart Card Service' or @Name = 'Smart Card Trigger' or @Name = 'SmartCard-Audit' or @Name = 'SmartCard-DeviceEnum' or @Name = 'SmartCard-TPM-VCard-Module']]]""";
            if (!CaptureEventLog(appEventLogPath, logType, filterQuery))
            {
                SupportLog("Could not capture " + logType + " support log");
            }

            // System event log
            logType = "System";
            // timediff works in milliseconds: 30 × 24 × 3600 × 1000 = 2592000000, so only events
            // from the last 30 days are exported, matching the output file names.
            string filter = @"/q:""*[System[TimeCreated[timediff(@SystemTime) <= 2592000000]]]""";

            if (!CaptureEventLog(sysEventLogPath, logType, filter))
            {
                SupportLog("Could not capture " + logType + " support log");
            }

            // Microsoft-Windows-Kernel-PnP/Configuration event log
            logType = "Microsoft-Windows-Kernel-PnP/Configuration";
            filter = @"/q:""*[System[TimeCreated[timediff(@SystemTime) <= 2592000000]]]""";

            if (!CaptureEventLog(wKLogPath, logType, filter))
            {
                SupportLog("Could not capture " + logType + " support log");
            }
        }

        /// <summary>
        /// Logs the product version of every .exe and .dll under targetDir, recursively. With
        /// scanAllFiles, it also logs the licensing service and the driver and credential provider
        /// files from the system folders.
        /// </summary>
        private void PrintFileVersionInfo(string targetDir, bool scanAllFiles)
        {
            SupportLog(Environment.NewLine + SEPARATOR_LARGE +
                Environment.NewLine + "Version Information:" +
                Environment.NewLine + SEPARATOR_SMALL);

            List<string> exeFileList = new List<string>();
            // Starts empty so that when the try block fails, the method still reaches the "could
            // not locate" branch.
            string[] driverFiles = new string[]{};

            try
            {
                // All of these lookups run before the scanAllFiles check, so in client mode a
                // missing drivers folder still throws and discards the exe and dll list too.
                string[] exeFiles = Directory.GetFiles(targetDir, "*.exe", SearchOption.AllDirectories);
                string[] dllFiles = Directory.GetFiles(targetDir, "*.dll", SearchOption.AllDirectories);
                string driversFolder = Path.Combine(SYSTEM_DIRECTORY, @"drivers");
                string[] teraAudioFiles = Directory.GetFiles(driversFolder, "TeraAudio.sys", SearchOption.TopDirectoryOnly);
                string[] tusbstubFiles = Directory.GetFiles(driversFolder, "tusbstub.sys", SearchOption.TopDirectoryOnly);
                string[] vuhubFiles = Directory.GetFiles(driversFolder, "vuhub.sys", SearchOption.TopDirectoryOnly);
                string[] pcoipCredentialProviderFiles = Directory.GetFiles(SYSTEM_DIRECTORY, "pcoip_credential_provider.dll", SearchOption.TopDirectoryOnly);
                string[] teraSysFiles = Directory.GetFiles(driversFolder, "tera_*.sys", SearchOption.TopDirectoryOnly);
                string[] teraSysFilesInSystemDir = Directory.GetFiles(SYSTEM_DIRECTORY, "tera_*.sys", SearchOption.TopDirectoryOnly);

                exeFileList.AddRange(exeFiles);
                exeFileList.AddRange(dllFiles);

                if (scanAllFiles)
                {
                    // Look in the FlexLM folder. If not found leave it!
                    try
                    {
                        // If the environment variable is not set, or the folder is missing, the
                        // exception is swallowed and the scan goes on without the licensing
                        // service.
                        string[] flexLmBinaries = Directory.GetFiles(Path.Combine(Environment.GetEnvironmentVariable("CommonProgramFiles(x86)"), Path.Combine(@"Macrovision Shared", "FlexNet Publisher")), "FNPLicensingService.exe", SearchOption.TopDirectoryOnly);
                        exeFileList.AddRange(flexLmBinaries);
                    }
                    catch (Exception)
                    {
                        // Do nothing.
                    }
                    exeFileList.AddRange(teraAudioFiles);
                    exeFileList.AddRange(tusbstubFiles);
                    exeFileList.AddRange(vuhubFiles);
                    exeFileList.AddRange(pcoipCredentialProviderFiles);
                    exeFileList.AddRange(teraSysFiles);
                    exeFileList.AddRange(teraSysFilesInSystemDir);
                }

                // Assigned only after every lookup succeeded. Any earlier exception leaves the
                // array empty, and both error lines are logged.
                driverFiles = exeFileList.ToArray();
            }
            catch (Exception)
            {
                SupportLog("Error: problem trying to inspect binaries in " + targetDir);
            }

            if (driverFiles.Length > 0)
            {

                // Pad the version to keep columns aligned in the listing.
                string versionFormat = @"{0,25} : ";
                // Each file has its own try, so an unreadable version resource prints "<unknown>"
                // for that file only.
                foreach (string driverFile in driverFiles)
                {
                    try
                    {
                        string version = FileVersionInfo.GetVersionInfo(driverFile).ProductVersion;
                        if (version == null || version.Length == 0)
                        {
                            version = "<none>";
                        }
                        string formattedVersion = string.Format(versionFormat, version);
                        SupportLog(formattedVersion + driverFile);
                    }
                    catch (Exception)
                    {
                        SupportLog(string.Format(versionFormat, "<unknown>") + driverFile);
                    }
                }
            }
            else
            {
                SupportLog("Error: could not locate any binaries in directory " + targetDir);
            }
        }

        /// <summary>
        /// Logs OS, processor, monitor, video controller and memory details from WMI. All sections
        /// share one try block, so any failure ends the remaining sections and logs a single
        /// "Unable to obtain" line.
        /// </summary>
        private void GetSystemInformation()
        {
            try
            {
                SupportLog("Support bundle created on: " + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"));

                SupportLog(Environment.NewLine + SEPARATOR_LARGE +
                    Environment.NewLine + "Operating System Information:" +
                    Environment.NewLine + SEPARATOR_SMALL);

                var results = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
                foreach (ManagementObject queryObj in results.Get())
                {
                    SupportLog("OS: " + queryObj["Caption"]);
                    SupportLog("Version: " + queryObj["Version"]);
                    SupportLog("OSArchitecture: " + queryObj["OSArchitecture"]);
                    // Only the first OS instance is logged. The processor section does the same,
                    // so on multi-socket machines only the first processor is shown.
                    break; // should only be one instance
                }

                SupportLog(Environment.NewLine + SEPARATOR_LARGE +
                    Environment.NewLine + "Processor Information:" +
                    Environment.NewLine + SEPARATOR_SMALL);

                results = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");
                foreach (ManagementObject queryObj in results.Get())
                {
                    SupportLog("Processor: " + queryObj["Name"]);
                    SupportLog("NumberOfCores: " + queryObj["NumberOfCores"]);
                    SupportLog("MaxClockSpeed (MHz): " + queryObj["MaxClockSpeed"]);
                    break; // should only be one instance
                }

                SupportLog(Environment.NewLine + SEPARATOR_LARGE +
                    Environment.NewLine + "Monitor Information:" +
                    Environment.NewLine + SEPARATOR_SMALL);

                // Every monitor and video controller instance is logged, each as its own block of
                // lines.
                results = new ManagementObjectSearcher("SELECT * FROM Win32_DesktopMonitor");
                foreach (ManagementObject queryObj in results.Get())
                {
                    SupportLog("Monitor: " + queryObj["Caption"]);
                    SupportLog("MonitorManufacturer: " + queryObj["MonitorManufacturer"]);
                    SupportLog("MonitorType: " + queryObj["MonitorType"]);
                    SupportLog("ScreenWidth: " + queryObj["ScreenWidth"]);
                    SupportLog("ScreenHeight: " + queryObj["ScreenHeight"]);
                }

                SupportLog(Environment.NewLine + SEPARATOR_LARGE +
                    Environment.NewLine + "Video Controller Information:" +
                    Environment.NewLine + SEPARATOR_SMALL);

                results = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController");
                foreach (ManagementObject queryObj in results.Get())
                {
                    SupportLog("Video Controller: " + queryObj["Caption"]);
                    SupportLog("CurrentHorizontalResolution: " + queryObj["CurrentHorizontalResolution"]);
                    SupportLog("CurrentVerticalResolution: " + queryObj["CurrentVerticalResolution"]);
                    SupportLog("InstalledDisplayDrivers: " + queryObj["InstalledDisplayDrivers"]);
                    SupportLog("DriverVersion: " + queryObj["DriverVersion"]);
                    SupportLog("VideoModeDescription: " + queryObj["VideoModeDescription"]);
                    SupportLog("VideoProcessor: " + queryObj["VideoProcessor"]);
                }

                SupportLog(Environment.NewLine + SEPARATOR_LARGE +
                    Environment.NewLine + "Physical Memory Information:" +
                    Environment.NewLine + SEPARATOR_SMALL);

                results = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem");

                ulong totalMemorySize = 0;
                foreach (ManagementObject queryObj in results.Get())
                {
                    // The property is read as an unsigned 64-bit value. Totals are summed over
                    // instances, although a machine normally reports one.
                    totalMemorySize += (ulong)queryObj["TotalPhysicalMemory"];
                }

                results = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMemory");

                object memoryType = null;
                object memoryFormFactor = null;
                string memName = "";

                // Caption, type and form factor are taken from the first module that supplies
                // each. Later modules are not described, but the capacity above covers the whole
                // machine.
                foreach (ManagementObject queryObj in results.Get())
                {
                    if (memName == "")
                    {
                        memName = queryObj["Caption"].ToString();
                    }
                    if (memoryType == null)
                    {
                        memoryType = queryObj["MemoryType"];
                    }
                    if (memoryFormFactor == null)
                    {
                        memoryFormFactor = queryObj["FormFactor"];
                    }
                }
                // Bytes are divided by 1024 three times. For example, 17179332608 bytes gives
                // about 15.9995.
                float memSizeInGB = (float)totalMemorySize / 1024 / 1024 / 1024;

                SupportLog("Memory: " + memName);
                SupportLog("MemoryType: " + Enum.GetName(typeof(MemoryType), memoryType));
                SupportLog("FormFactor: " + Enum.GetName(typeof(FormFactor), memoryFormFactor));
                // Adding 0.5 before the cast rounds to the nearest whole GB. For example, 15.9995
                // becomes 16 and 8.4 becomes 8.
                SupportLog("Capacity: " + (ulong)(memSizeInGB + 0.5) + " GB");
            }
            catch (Exception e)
            {
                Log.Error("Problem querying system information: " + e.Message);
                SupportLog("Unable to obtain system information.");
            }
        }

        private void CreateRegistryBackup(RegistryKey parentKey, string regKeyStr, string registriesDir)
        {
            CreateRegistryBackup(parentKey, regKeyStr, registriesDir, null);
        }

        /// <summary>
        /// Writes one key and its subkeys to a Unicode text file. The file name is the hive name
        /// plus the key path with '\' replaced by '.', for example
        /// "HKEY_LOCAL_MACHINE.Software.Valrolio.txt". A key that does not exist produces no file.
        /// </summary>
        private void CreateRegistryBackup(RegistryKey parentKey, string regKeyStr, string registriesDir, string filter)
        {
            // Opened read-only. Closed only on the success path, after the file has been written.
            RegistryKey valrolioKey = parentKey.OpenSubKey(regKeyStr);

            if (valrolioKey != null)
            {
                SupportLog(valrolioKey.Name);

                List<string> regStringList = new List<string>();

                // The header records the filter, so a reader can see that the dump holds only
                // matching subkeys.
                regStringList.Add("[" + valrolioKey.Name + "]" + (filter != null ? " (filter=" + filter + ")" : ""));
                GetRegistryEntries(valrolioKey, regStringList, filter);

                // UTF-16 keeps value names and data in any script readable. The file ends up under
                // RegistryKeys, where collectFileInfo picks up "*.txt" files.
                System.IO.File.WriteAllLines(registriesDir +
                    parentKey.ToString() + "." +
                    regKeyStr.Replace(Path.DirectorySeparatorChar, '.') +
                    ".txt",
                                      regStringList.ToArray(),
                                      Encoding.Unicode);
                valrolioKey.Close();
            }
        }

        private void GetRegistryEntries(RegistryKey valrolioKey, List<string> regStringList, string filter)
        {
            GetRegistryEntries(valrolioKey, regStringList, filter, 0);
        }

        /// <summary>
        /// Walks subkeys depth-first, buffering each subkey's header, values and descendants in its
        /// own list. A subkey's list is copied into the parent list only if the subkey matches the
        /// filter or a descendant added lines. As a result, a matching key deep in the tree keeps
        /// the headers of all its ancestors.
        /// </summary>
        private void GetRegistryEntries(RegistryKey regKey, List<string> regStringList, string filter, int depth)
        {
            // Indentation is four spaces per level, starting at four. Depth 0 gets 4 spaces, depth
            // 1 gets 8, and values sit four spaces deeper than their key header.
            string indent = "    ";
            for (int i = 0; i < depth; ++i)
            {
                indent += "    ";
            }

            foreach (string subKeyName in regKey.GetSubKeyNames())
            {
                // Matching is a case-insensitive substring test on the subkey's own name. Values
                // can also set keyMatches below.
                bool keyMatches = (filter == null) || subKeyName.ToLower().Contains(filter.ToLower());
                List<string> subStringList = new List<string>();

                subStringList.Add(indent + "[" + regKey.Name + Path.DirectorySeparatorChar + subKeyName + "]");

                RegistryKey subKey;
                try
                {
                    subKey = regKey.OpenSubKey(subKeyName);
                }
                catch (System.Security.SecurityException e)
                {
                    subStringList.Add(indent + "    Error: could not open registry subkey - " + e.Message);
                    continue;
                }

                // Values are listed in the order the registry returns them. A subkey with no
                // values skips to recursion without a trailing blank line.
                string[] valueNames = subKey.GetValueNames();
                if ((valueNames != null) && (valueNames.Length > 0))
                {
                    foreach (string valueName in valueNames)
                    {
                        string name = valueName;
                        StringBuilder valueStr = new StringBuilder();

                        // The unnamed default value is shown as "NO_NAME". The empty name is still
                        // what reads its kind and data.
                        if ((valueName == null) || (valueName == ""))
                        {
                            name = "NO_NAME";
                        }

                        RegistryValueKind valueKind = subKey.GetValueKind(valueName);

                        // Binary data is shown as space-separated decimal bytes. For example, {1,
                        // 2, 255} becomes "[1 2 255]", and an empty array prints nothing.
                        if (valueKind == RegistryValueKind.Binary)
                        {
                            byte[] binaryValue = (byte[])subKey.GetValue(valueName);

                            if ((binaryValue != null) && (binaryValue.Length > 0))
                            {
                                valueStr.Append("[");

                                for (int index = 0; index < binaryValue.Length; ++index)
                                {
                                    valueStr.Append(binaryValue[index]);

                                    if (index < binaryValue.Length - 1)
                                    {
                                        valueStr.Append(" ");
                                    }
                                }

                                valueStr.Append("]");
                            }
                        }
                        else if (valueKind == RegistryValueKind.MultiString)
                        {
                            // Multi-string values are joined with ", " inside brackets. For
                            // example, {"a", "b"} becomes "[a, b]".
                            string[] stringArrayValue = (string[])subKey.GetValue(valueName);

                            if (stringArrayValue != null)
                            {
                                valueStr.Append("[");

                                for (int index = 0; index < stringArrayValue.Length; ++index)
                                {
                                    valueStr.Append(stringArrayValue[index]);

                                    if (index < stringArrayValue.Length - 1)
                                    {
                                        valueStr.Append(", ");
                                    }
                                }

                                valueStr.Append("]");
                            }
                        }
                        else
                        {
                            // Other kinds rely on the value's ToString. For example, a DWORD
                            // prints in decimal and an expandable string prints unexpanded.
                            valueStr.Append(subKey.GetValue(valueName));
                        }

                        // Any value whose printed text contains the filter, case-insensitively,
                        // marks the whole subkey as matching.
                        keyMatches = keyMatches || 
                            (filter == null) || (valueStr.ToString().ToLower().Contains(filter.ToLower()));

                        subStringList.Add(indent + "    " + name + ": " + valueStr);
                    }

                    // The blank line separates a matching subkey's values from what follows. Its
                    // own addition to the list does not count as descendant output, because size
                    // is measured after it.
                    if (keyMatches)
                    {
                        subStringList.Add("");
                    }
                }

                // The line count before recursion. If it grows, a descendant was kept, and this
                // subkey must be kept too as its ancestor header.
                int size = subStringList.Count();

                GetRegistryEntries(subKey, subStringList, filter, depth + 1);
                subKey.Close();

                if (keyMatches || size != subStringList.Count())
                {
                    regStringList.AddRange(subStringList);
                }
            }
        }

        /// <summary>
        /// Called when the user asks to cancel. Returns true only when a run was active and the
        /// dialog allowed the cancel. Only then is the flag cleared and the archive marked for
        /// deletion by PerformCleanup.
        /// </summary>
        public bool ProcessCancelRequest()
        {
            bool wasProcessing = false;
            bool cancelAllowed = false;

            lock (mProcessingLock)
            {
                if (mProcessing)
                {
                    wasProcessing = mProcessing;
                    // The dialog is consulted while mProcessingLock is held, so the run cannot
                    // observe a half-made decision at its next isAborted check.
                    cancelAllowed = mProgressDialog.CancelProcessingDialog();
                }
                if (cancelAllowed)
                {
                    mDeleteSupportFile = true;
                    mProcessing = false;
                }
            }

            return (wasProcessing && cancelAllowed);
        }

        /// <summary>
        /// Call after CreateSupportFile returns. Deletes the archive only when a cancel was
        /// accepted; otherwise any archive stays in the Support folder.
        /// </summary>
        public void PerformCleanup()
        {
            if (mDeleteSupportFile && File.Exists(mZipFileName))
            {
                File.Delete(mZipFileName);
            }
        }
    }
}
