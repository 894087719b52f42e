/*
 * Shows license status and a license registration form as a WinForms user control, and does the
 * slow work by running PowerShell scripts on two background workers. A status check starts when
 * the control loads, when LicenseStatus is reset, and after a successful registration. Its worker
 * runs the validation script and, when needed, the listing script to find the days until expiry,
 * then returns a new LicenseStatus that the UI thread merges into the shared LicenseStatus
 * property. That property's change handler rewrites the status text and shows the registration
 * group only in the NoLicense state. Registration checks the code and proxy fields on the UI
 * thread, then hands them to a second worker that runs the register script; its exit code becomes
 * either an error message or a new status check.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Security;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows.Forms;
using Valrolio.Licensing;
using Valrolio.Properties;

namespace Valrolio
{
    /// <summary>
    /// The status check and registration each run on their own BackgroundWorker, so the UI thread
    /// never waits on a script; results come back through the RunWorkerCompleted handlers.
    /// </summary>
    public class LicensingFrame : UserControl
    {
        /// <summary>
        /// Created once in the constructor and never replaced; later results are merged into it
        /// with Set, so the event handlers wired in the constructor stay attached.
        /// </summary>
        public LicenseStatus LicenseStatus { get; private set; }

        // "standard" or "graphics"
        public string AgentType { private get; set; }

        // e.g. "PCoIP Standard Agent"
        public string AgentProductName { private get; set; }

        /// <summary>
        /// When false, the validation script is skipped and the exit code stays at -1, which maps
        /// to Unknown without an error log.
        /// </summary>
        public bool SupportLicensing { private get; set; }

        private readonly Color PLACEHOLDER_TEXT_COLOR = System.Drawing.Color.Gray;
        private const int FULL_ENTITLEMENT_ID_LENGTH = 32;
        /// <summary>
        /// Shown in gray while hasPlaceholderRegistrationCode is true; the click handler rejects it
        /// through that flag rather than through its content.
        /// </summary>
        private const string REGISTRATION_CODE_PLACEHOLDER_TEXT = "A1BC3D6Y2FVM@A123-4567-890B-CDEF";

        private object licenseStatusLock = new object();

        /// <summary>
        /// Each worker is started only after an IsBusy check, so at most one status check and one
        /// registration run at a time; extra requests are dropped, not queued.
        /// </summary>
        private BackgroundWorker mCheckLicenseWorker;
        private BackgroundWorker mRegisterLicenseWorker;

        private IContainer components = null;
        private GroupBox licenseStatusGroupBox;
        private Label licenseStatusLabel;
        private TextBox registrationCodeTextBox;
        private Button registerButton;
        private GroupBox licenseRegistrationGroupBox;
        private Label registrationCodeLabel;
        private LinkLabel buyNowLinkLabel;
        private Label licenseRegistrationDescriptionLabel;
        private CheckBox useProxyCheckBox;
        private TextBox proxyPortTextBox;
        private Label proxyPortLabel;
        private TextBox proxyAddressTextBox;
        private Label proxyAddressLabel;
        private ProgressBar licenseRegistrationProgressBar;
        private LinkLabel licenseRegistrationErrorLabel;

        /// <summary>
        /// Designer defaults are built first, and the resource strings below overwrite the
        /// designer's fixed texts.
        /// </summary>
        internal LicensingFrame()
        {
            InitializeComponent();

            LicenseStatus = new LicenseStatus();
            // Both handlers are attached before any check can start, so the first result from the
            // Load-triggered check already updates the view.
            LicenseStatus.OnChangedHandler += new LicenseStatus.OnChangedEventHandler(LicenseStatus_OnChangedHandler);
            LicenseStatus.OnResetHandler += new LicenseStatus.OnResetEventHandler(LicenseStatus_OnResetHandler);

            mCheckLicenseWorker = new BackgroundWorker();
            mCheckLicenseWorker.WorkerReportsProgress = false;
            mCheckLicenseWorker.WorkerSupportsCancellation = false;
            mCheckLicenseWorker.DoWork += new DoWorkEventHandler(mCheckLicenseWorker_DoWork);
            mCheckLicenseWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(mCheckLicenseWorker_RunWorkerCompleted);

            mRegisterLicenseWorker = new BackgroundWorker();
            mRegisterLicenseWorker.WorkerReportsProgress = false;
            mRegisterLicenseWorker.WorkerSupportsCancellation = false;
            mRegisterLicenseWorker.DoWork += new DoWorkEventHandler(mRegisterLicenseWorker_DoWork);
            mRegisterLicenseWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(mRegisterLicenseWorker_RunWorkerCompleted);

            // Set resource texts
            licenseStatusGroupBox.Text = Resources.LicensingStatusGroupBox;
            licenseStatusLabel.Text = Resources.LicensingStatusUnknown;
            buyNowLinkLabel.Text = Resources.BuyNowLabelText;
            licenseRegistrationGroupBox.Text = Resources.LicensingRegistrationGroupBox;
            licenseRegistrationDescriptionLabel.Text = Resources.LicensingRegistrationDescription;
            registrationCodeLabel.Text = Resources.LicensingRegistrationCodeLabel;
            useProxyCheckBox.Text = Resources.LicensingUseProxyServer;
            proxyAddressLabel.Text = Resources.LicensingProxyAddress;
            proxyPortLabel.Text = Resources.LicensingProxyPort;
            registerButton.Text = Resources.LicensingRegisterButton;

            // A fixed maximum width with height 0 and AutoSize lets long error messages wrap
            // downward. Clearing Links removes the LinkLabel's default link over the whole text,
            // so plain errors are not clickable until the code 15 branch adds its own ranges.
            licenseRegistrationErrorLabel.MaximumSize = new Size(licenseRegistrationErrorLabel.Width, 0);
            licenseRegistrationErrorLabel.AutoSize = true;
            licenseRegistrationErrorLabel.Links.Clear();
            buyNowLinkLabel.Visible = true;

            // The registration code box starts in placeholder mode; registrationCodeTextBox_Enter
            // clears it when the user first focuses the box.
            DisplayPlaceholderText();
        }

        public void OnSessionCountChanged(int numActiveSessions)
        {
            // Only a drop to zero sessions resets the state; any other count leaves the current
            // state as it is.
            if (numActiveSessions == 0)
            {
                // Set to unknown to force view update when next check is done.
                LicenseStatus.State = LicenseStatus.LicenseState.Unknown;
            }
        }

        public void OnSessionEnded()
        {
            // Set to unknown to force view update when next check is done.
            LicenseStatus.State = LicenseStatus.LicenseState.Unknown;
        }

        private void LicenseStatus_OnChangedHandler(object sender, EventArgs e)
        {
            // Have to call through main thread as event handler is on a separate thread
            GUIUtility.CallDelegateOnMainThread(this, delegate ()
            {
                UpdateLicenseStatusInfo();
            });
        }

        private void LicenseStatus_OnResetHandler(object sender, EventArgs e)
        {
            // A reset always leads to a fresh check, unless a check is already running, in which
            // case RefreshLicenseStatus ignores the call.
            RefreshLicenseStatus();
        }

        /// <summary>
        /// Runs on the thread that called RunWorkerAsync, here the UI thread, so it may touch
        /// controls directly.
        /// </summary>
        private void mCheckLicenseWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Log.Debug("License check completed.");
            bool isError = false;

            if (e.Error != null)
            {
                isError = true;
                LicenseStatus.State = LicenseStatus.LicenseState.Unknown;
                Log.Debug("Error while checking for license: " + e.Error.Message);
            }
            else if (e.Result != null)
            {
                LicenseStatus newStatus = e.Result as LicenseStatus;
                // The worker builds a separate object and this merges it into the existing one, so
                // the handlers wired in the constructor stay attached.
                LicenseStatus.Set(newStatus);
            }
            else
            {
                LicenseStatus.State = LicenseStatus.LicenseState.Unknown;
            }

            // The error text is written after the state is set to Unknown, so it is the last text
            // shown for a failed check.
            if (isError)
            {
                SetLicenseStatusText(Resources.LicensingUnableToGetStatus);
            }
        }

        private void mCheckLicenseWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = GetLicenseStatus();
        }

        /// <summary>
        /// Controls are restored before the result is examined, so every outcome, including a
        /// thrown exception, leaves the form usable again.
        /// </summary>
        private void mRegisterLicenseWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Log.Debug("License registration completed.");

            // Re-enable license registration controls
            EnableLicenseRegistration(true);
            licenseRegistrationProgressBar.Hide();
            licenseRegistrationDescriptionLabel.Text = Resources.LicensingRegistrationDescription;

            if (e.Error != null)
            {
                Log.Debug("Error while registering license: " + e.Error.Message);
                // An exception from the worker is only logged; the error label stays hidden
                // because the click handler hid it before starting.
                return;
            }
            else if (e.Result != null)
            {
                int regCodeResult = (int)e.Result;
                if (regCodeResult != 0)
                {
                    Log.Error("Registration error, return code = " + regCodeResult);
                    // Old link ranges are dropped so that ranges set for a longer earlier message
                    // cannot point past the end of a new one.
                    licenseRegistrationErrorLabel.Links.Clear();
                    string errorMessage;
                    // The exit codes are mapped here, and focus moves to the field the message
                    // asks the user to fix.
                    if (regCodeResult == 10 || regCodeResult == 11 || regCodeResult == 12 || regCodeResult == 14)
                    {
                        errorMessage = Resources.LicensingRegistrationErrorBadLicenseCode;
                        registrationCodeTextBox.Focus();
                    }
                    else if (regCodeResult == 13)
                    {
                        errorMessage = Resources.LicensingRegistrationErrorUnreachableLicenseServer;
                        proxyAddressTextBox.Focus();
                    }
                    else if (regCodeResult == 15)
                    {
                        errorMessage = Resources.LicensingRegistrationErrorActivationCodeProvided;
                        var linkText = Resources.LicensingRegistrationErrorLinkText;
                        var linkLen = linkText.Length;
                        var linkStart = errorMessage.IndexOf(linkText);
                        var linkStart2 = errorMessage.IndexOf(linkText, linkStart + linkLen);
                        licenseRegistrationErrorLabel.Links.Add(linkStart, linkLen, "https://licensing.example/find/product/current/license-server-for-linux");
                        string cloudLicensePage = "anyware-standard";
                        if (AgentType == "graphics")
                        {
                            cloudLicensePage = "anyware-professional";
                        }
                        licenseRegistrationErrorLabel.Links.Add(linkStart2, linkLen, $"https://licensing.example/find/product/current?subscriptionName={cloudLicensePage}");
                        registrationCodeTextBox.Focus();
                    }
                    else if (regCodeResult < 0)
                    {
                        errorMessage = Resources.LicenseRegistrationUtilityLaunchError;
                    }
                    else
                    {
                        errorMessage = Resources.LicensingRegistrationErrorGeneral;
                    }
                    licenseRegistrationErrorLabel.Text = errorMessage;
                    licenseRegistrationErrorLabel.Show();
                }
                else
                {
                    // Hiding the group first means it reappears only if the new check still
                    // reports NoLicense, because UpdateLicenseStatusInfo sets its visibility.
                    licenseRegistrationGroupBox.Hide();  // force re-process of licensing view
                    RefreshLicenseStatus();
                }
            }
        }

        private void mRegisterLicenseWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The argument is the LicenseRegistrationParam built by registerLicenseButton_Click;
            // RegisterLicense takes over and disposes its secure copy of the code.
            e.Result = RegisterLicense(e.Argument as LicenseRegistrationParam);
        }

        private void SetLicenseStatusText(string text)
        {
            Log.Debug("License status text: " + text);
            // Marshals to the main thread, so both worker handlers and the LicenseStatus change
            // handler can call this.
            GUIUtility.CallDelegateOnMainThread(this, delegate ()
            {
                licenseStatusLabel.Text = text;
            });
        }

        private void EnableLicenseRegistration(bool enable)
        {
            registrationCodeTextBox.Enabled = enable;
            useProxyCheckBox.Enabled = enable;
            // Proxy fields become active only when the whole form is enabled and the proxy box is
            // checked; disabling the form always disables them.
            EnableProxyControls(enable && useProxyCheckBox.Checked);
            registerButton.Enabled = enable;
        }

        private void EnableProxyControls(bool enable)
        {
            proxyAddressLabel.Enabled = enable;
            proxyAddressTextBox.Enabled = enable;
            proxyPortLabel.Enabled = enable;
            proxyPortTextBox.Enabled = enable;
        }

        /// <summary>
        /// Carries the inputs into the registration worker. It keeps its own copy of the
        /// SecureString, so the caller can dispose its copy right after construction.
        /// </summary>
        private class LicenseRegistrationParam
        {
            public SecureString registrationCode;
            public string proxyAddress;
            public int proxyPort;
            public LicenseRegistrationParam(SecureString registrationCode, string proxyAddress, int proxyPort)
            {
                this.registrationCode = registrationCode.Copy();
                this.proxyAddress = proxyAddress;
                this.proxyPort = proxyPort;
            }
            /// <summary>
            /// Builds a parameter without a proxy; RegisterLicense treats a null or empty address
            /// as no proxy and adds no proxy arguments.
            /// </summary>
            public LicenseRegistrationParam(SecureString registrationCode) : this(registrationCode, null, 0) { }
            /// <summary>
            /// Not IDisposable; it must be called explicitly, and RegisterLicense disposes
            /// registrationCode itself and sets it to null.
            /// </summary>
            public void Dispose()
            {
                this.registrationCode.Dispose();
            }
        }
        /// <summary>
        /// Validates on the UI thread and shows errors in licenseRegistrationErrorLabel; the worker
        /// starts only if every check passes. A click during a running registration does nothing.
        /// </summary>
        private void registerLicenseButton_Click(object sender, EventArgs e)
        {
            licenseRegistrationErrorLabel.Hide();
            if (!mRegisterLicenseWorker.IsBusy)
            {
                var secureRegistrationCode = new SecureString();
                LicenseRegistrationParam param = null;
                try
                {
                    {
                        // The text is trimmed first, so the whitespace check below only catches
                        // spaces inside the code. For example, "AB CD" is rejected and " ABCD " is
                        // accepted as "ABCD".
                        foreach (char c in registrationCodeTextBox.Text.Trim())
                            secureRegistrationCode.AppendChar(c);
                        // The SecureString is copied to an unmanaged buffer only so the regex can
                        // read it as a string. The finally below zeroes and frees that buffer,
                        // even on the early return.
                        var p = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(secureRegistrationCode);
                        try
                        {
                            // The placeholder flag is needed because the sample text contains no
                            // whitespace and would otherwise pass the regex.
                            if (hasPlaceholderRegistrationCode || secureRegistrationCode.Length == 0 || !Regex.IsMatch(System.Runtime.InteropServices.Marshal.PtrToStringUni(p), "^\\S+$"))
                            {
                                licenseRegistrationErrorLabel.Text = Resources.LicensingRegistrationCodeError;
                                licenseRegistrationErrorLabel.Show();
                                registrationCodeTextBox.Focus();
                                return;
                            }
                        }
                        finally
                        {
                            System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(p);
                        }
                        param = new LicenseRegistrationParam(secureRegistrationCode);
                    }
                }
                finally
                {
                    // This runs after param has made its own copy, or after an early return, so
                    // the local SecureString is disposed in every case.
                    secureRegistrationCode.Dispose();
                    secureRegistrationCode = null;
                }
                if (useProxyCheckBox.Checked)
                {
                    string proxyAddress = proxyAddressTextBox.Text.Trim();
                    string proxyPort = proxyPortTextBox.Text.Trim();
                    // Both the emptiness check and IsValidProxyUrl must pass; an address that
                    // includes a port is rejected, so the port has to go in its own box.
                    if (proxyAddress.Length == 0 || !IsValidProxyUrl(proxyAddress))
                    {
                        licenseRegistrationErrorLabel.Text = Resources.LicensingProxyAddressError;
                        licenseRegistrationErrorLabel.Show();
                        proxyAddressTextBox.Focus();
                        return;
                    }
                    else if (!Regex.IsMatch(proxyPort, "^[0-9]+$"))
                    {
                        licenseRegistrationErrorLabel.Text = Resources.LicensingProxyPortError;
                        licenseRegistrationErrorLabel.Show();
                        proxyPortTextBox.Focus();
                        return;
                    }
                    else
                    {
                        param.proxyAddress = proxyAddress;
                        // The regex allows only digits and the box's MaxLength is 5, so int.Parse
                        // gets at most 99999 and cannot overflow; "0" is accepted.
                        param.proxyPort = int.Parse(proxyPort);
                    }
                }
                // The form is disabled and the progress bar shown before the worker starts;
                // mRegisterLicenseWorker_RunWorkerCompleted undoes both.
                EnableLicenseRegistration(false);
                licenseRegistrationProgressBar.Show();
                licenseRegistrationDescriptionLabel.Text = Resources.LicensingRegistrationWaiting;
                mRegisterLicenseWorker.RunWorkerAsync(param);
            }
        }

        /// <summary>
        /// Runs on the worker thread. It returns the script's exit code, which
        /// mRegisterLicenseWorker_RunWorkerCompleted turns into a message.
        /// </summary>
        private int RegisterLicense(LicenseRegistrationParam param)
        {
            Log.Debug("Registrating license...");
            string environmentVariable = "PCOIP_REG_CODE";
            var p = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(param.registrationCode);
            try
            {
                // The code goes into an environment variable of this process, and the script
                // argument below carries only a %name% reference to it, so the code itself never
                // appears in the argument string.
                System.Environment.SetEnvironmentVariable(environmentVariable, System.Runtime.InteropServices.Marshal.PtrToStringUni(p));
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(p);
                // The secure copy is disposed as soon as the variable is set; param cannot be used
                // for a second call after this.
                param.registrationCode.Dispose();
                param.registrationCode = null;
            }
            try
            {
                // With no proxy, extraArgs stays empty and the argument string ends in a trailing
                // space.
                string args = "-RegistrationCode %" + environmentVariable + "%";
                string extraArgs = "";
                if (param.proxyAddress != null && param.proxyAddress.Length > 0)
                {
                    // The C# literal produces backslash-quote pairs around the address. The
                    // address is escaped first so that quotes, dollar signs and backticks in it
                    // are read literally.
                    extraArgs += "-ProxyServer \\\"" + NormalizePowershellParam(param.proxyAddress) + "\\\" -ProxyPort " + param.proxyPort;
                }
                string standardOutput;
                string standardError;
                int regCodeResult = ProcessLauncher.RunPowershellScript(Path.Combine(Utility.AgentInstallFolder, "pcoip-register-host.ps1"), args + " " + extraArgs, out standardOutput, out standardError);
                if (regCodeResult == 0)
                {
                    Log.Debug("License is registered.");
                }
                else
                {
                    Log.Error("License registration utility encountered a problem, exit code = " + regCodeResult);
                }
                return regCodeResult;
            }
            finally
            {
                // Clearing the variable in finally removes the code from the process environment
                // whether the script returns normally or throws.
                System.Environment.SetEnvironmentVariable(environmentVariable, null);
            }
        }

        /// <summary>
        /// Public entry point for a status check. A call made while a check is running is ignored,
        /// and that running check's result is used.
        /// </summary>
        public void RefreshLicenseStatus()
        {
            if (!mCheckLicenseWorker.IsBusy)
            {
                SetLicenseStatusText(Resources.LicensingUpdatingStatus);
                mCheckLicenseWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Chooses one resource message per state, and uses DaysUntilExpiry = -1 as a signal that
        /// the expiry date is unknown.
        /// </summary>
        private void UpdateLicenseStatusInfo()
        {
            if (LicenseStatus == null)
                return;

            Log.Debug("Updating license info...");

            string newLicenseStatus = Resources.LicensingStatusUnknown;
            if (LicenseStatus.State == LicenseStatus.LicenseState.Valid)
            {
                int daysUntilExpiry = LicenseStatus.DaysUntilExpiry;
                if (daysUntilExpiry >= 0)
                {
                    // For example, DaysUntilExpiry 5 shows the long-format date five days from
                    // now; -1 falls back to the plain valid-license text.
                    DateTime expiry = DateTime.Now.AddDays(daysUntilExpiry);
                    newLicenseStatus = string.Format(Resources.BalloonLicensingMessageExpiring, expiry.ToLongDateString());
                }
                else
                {
                    newLicenseStatus = string.Format(Resources.LicensingValidLicense, AgentProductName);
                }
            }
            else if (LicenseStatus.State == LicenseStatus.LicenseState.Grace)
            {
                int daysUntilExpiry = LicenseStatus.DaysUntilExpiry;
                if (daysUntilExpiry >= 0)
                {
                    DateTime expiry = DateTime.Now.AddDays(daysUntilExpiry);
                    newLicenseStatus = string.Format(Resources.LicensingGracePeriodExpiring, expiry.ToLongDateString());
                }
                else
                {
                    // A grace state with unknown days shows the same not-found text as NoLicense,
                    // but the registration group stays hidden because only NoLicense shows it.
                    newLicenseStatus = string.Format(Resources.BalloonLicensingMessageNotFound, AgentProductName);
                }
            }
            else if (LicenseStatus.State == LicenseStatus.LicenseState.NoLicense)
            {
                newLicenseStatus = string.Format(Resources.BalloonLicensingMessageNotFound, AgentProductName);
            }
            else if (LicenseStatus.State == LicenseStatus.LicenseState.Pending)
            {
                newLicenseStatus = Resources.LicensingUpdatingStatus;
            }

            SetLicenseStatusText(newLicenseStatus);

            // This is the only place that shows the registration group after a check. Unknown,
            // Valid, Grace and Pending all hide it.
            licenseRegistrationGroupBox.Visible = (LicenseStatus.State == LicenseStatus.LicenseState.NoLicense);
        }

        /// <summary>
        /// Get the license state by running 'pcoip-validate-license.ps1'. If the
        /// number of days until the license expires is not known from the grace
        /// period message, it is found out by running 'pcoip-list-licenses.ps1'.
        /// </summary>
        private LicenseStatus GetLicenseStatus()
        {
            // Starting at -1 sends the unsupported case to the final else branch, which gives
            // Unknown and logs nothing.
            int exitCode = -1;
            string outputText = "";
            string errorText = "";

            DateTime timeStamp = DateTime.Now;

            if (!SupportLicensing)
            {
                Log.Debug("Licensing is not supported");
            }
            else
            {
                Log.Debug("Checking license...");

                exitCode = ProcessLauncher.RunPowershellScript(Path.Combine(Utility.AgentInstallFolder, "pcoip-validate-license.ps1"), "", out outputText, out errorText);
            }

            LicenseStatus.LicenseState state = LicenseStatus.LicenseState.Unknown;
            int daysUntilExpiry = -1;
            // Exit code 0 gives Valid, 3 gives Grace, any other positive code gives NoLicense, and
            // zero-or-below results other than 0 give Unknown.
            if (exitCode == 0)
            {
                state = LicenseStatus.LicenseState.Valid;
                Log.Debug("License is valid.");
            }
            else if (exitCode == 3)
            {
                state = LicenseStatus.LicenseState.Grace;
                Log.Debug("Grace license granted.");
            }
            else if (exitCode > 0)
            {
                state = LicenseStatus.LicenseState.NoLicense;
                Log.Error("No valid license found, exit code = " + exitCode);
            }
            else
            {
                state = LicenseStatus.LicenseState.Unknown;
                if (SupportLicensing)
                {
                    Log.Error("Failed to get license status, exit code = " + exitCode);
                }
            }

            // Parse the grace period length (in days) from the error text, i.e.
            // "You are running on a demo/trial license grace period which expires in 20 days."
            if (!String.IsNullOrEmpty(errorText) && state == LicenseStatus.LicenseState.Grace)
            {
                Regex graceDaysRegex = new Regex(" grace period which expires in (\\d+) days", RegexOptions.IgnoreCase);
                Match match = graceDaysRegex.Match(errorText);
                if (match.Success && match.Groups.Count > 1)
                {
                    daysUntilExpiry = int.Parse(match.Groups[1].Value);
                    Log.Info("Grace period expires in " + daysUntilExpiry + " day(s).");
                }
            }

            // Find out number of days until license expires.
            outputText = "";
            errorText = "";
            // The listing runs whenever the days are still unknown, including in the NoLicense,
            // Unknown and unsupported cases.
            if (daysUntilExpiry == -1)
            {
                Log.Debug("Listing licenses...");
                exitCode = ProcessLauncher.RunPowershellScript(Path.Combine(Utility.AgentInstallFolder, "pcoip-list-licenses.ps1"), "-d", out outputText, out errorText);
                if (exitCode != 0)
                {
                    Log.Error("License listing exit code = " + exitCode);
                }
            }
            if (!String.IsNullOrEmpty(outputText))
            {
                // Parse the number of days out of a line such as the ones below:
                // Agent-Session (1003/Agent-Session) 2021.0 EXPIRES=16-Apr-2022 02:49:21 AVAILABLE=1
                // Session_Agent_V1 (1004/Session_Agent_V1) 2021.0 EXPIRES=16-Apr-2022 02:49:13 AVAILABLE=2
                Regex regex = new Regex(@"(?:Agent-Session|Session_Agent)[^ ]* (?:\d+\.\d+) EXPIRES=(\d{2}-\w{3}-\d{4} \d{2}:\d{2}:\d{2}) AVAILABLE=0*[1-9]");
                foreach (Match match in regex.Matches(outputText))
                {
                    daysUntilExpiry = Math.Max(daysUntilExpiry, (DateTime.Parse(match.Groups[1].Value) - DateTime.Now).Days);
                }
                if (AgentType == "graphics")
                {
                    int daysUntilGraphicsLicenseExpiry = -1;
                    regex = new Regex(@"(?:Agent-Graphics|Session_Agent\w*_Graphics)[^ ]* (?:\d+\.\d+) EXPIRES=(\d{2}-\w{3}-\d{4} \d{2}:\d{2}:\d{2}) AVAILABLE=0*[1-9]");
                    foreach (Match match in regex.Matches(outputText))
                    {
                        daysUntilGraphicsLicenseExpiry = Math.Max(daysUntilGraphicsLicenseExpiry, (DateTime.Parse(match.Groups[1].Value) - DateTime.Now).Days);
                    }
                    // The combined figure is the sooner of the two expiries. For example, session
                    // 10 and graphics 4 give 4; no graphics line leaves -1, which marks the expiry
                    // as unknown.
                    daysUntilExpiry = Math.Min(daysUntilExpiry, daysUntilGraphicsLicenseExpiry);
                }
                Log.Info("License expires in " + daysUntilExpiry + " day(s).");
            }

            // The timestamp is taken before any script runs, so it records when the check started.
            return new LicenseStatus(state, daysUntilExpiry, timeStamp);
        }

        /// <summary>
        /// Escapes a value that will sit inside a double-quoted PowerShell string.
        /// </summary>
        private string NormalizePowershellParam(string param)
        {
            // Rules to escape special characters:
            //  String literals in double quotes - escape double quotes using `"`
            //  Escape PowerShell escape character (`) with another escape character (``)
            //  Escape dollar sign ($) due to interpretation as variable - add escape character backtick (`)
            param = param.Replace("`", "``");
            param = param.Replace("$", "`$");
            param = param.Replace("\"", "`\"");
            return param;
        }

        private bool IsValidProxyUrl(string url)
        {
            if (Regex.IsMatch(url, @"^\S+:[0-9]+$"))
            {
                return false;
            }
            if (!url.Contains("://"))
            {
                url = "http://" + url;
            }
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// True while the box shows the placeholder; the Enter and Leave handlers and
        /// DisplayPlaceholderText keep it in step with the box's text.
        /// </summary>
        private bool hasPlaceholderRegistrationCode = false;
        private void DisplayPlaceholderText()
        {
            registrationCodeTextBox.Text = REGISTRATION_CODE_PLACEHOLDER_TEXT;
            registrationCodeTextBox.ForeColor = PLACEHOLDER_TEXT_COLOR;
            hasPlaceholderRegistrationCode = true;
        }

        /// <summary>
        /// Only links whose data is a string starting with "http" are opened; a click on any other
        /// link does nothing.
        /// </summary>
        private void licenseRegistrationErrorLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // if this link has an associated URL, open it in the browser
            if (e.Link.LinkData is string url && url.StartsWith("http"))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{url}\""));
            }
        }

        private void buyNowLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"https://store.example/workforce-computing/digital-workspaces.html\""));
        }

        /// <summary>
        /// The first status check starts here, once the control is loaded.
        /// </summary>
        private void LicensingFrame_Load(object sender, EventArgs e)
        {
            RefreshLicenseStatus();
        }

        private void useProxyCheckBox_checkedChanged(object sender, EventArgs e)
        {
            EnableProxyControls(useProxyCheckBox.Checked);
        }

        /// <summary>
        /// The first focus clears the placeholder; later focuses select the existing text so it can
        /// be typed over. Either way the text color goes back to normal.
        /// </summary>
        private void registrationCodeTextBox_Enter(object sender, EventArgs e)
        {
            TextBox tb = (TextBox)sender;
            if (hasPlaceholderRegistrationCode)
            {
                tb.Clear();
                hasPlaceholderRegistrationCode = false;
            }
            else
            {
                tb.SelectAll();
            }
            tb.ForeColor = System.Windows.Forms.Control.DefaultForeColor;
        }

        /// <summary>
        /// Only a completely empty box gets the placeholder back; whitespace-only text stays and is
        /// rejected on click after trimming.
        /// </summary>
        private void registrationCodeTextBox_Leave(object sender, EventArgs e)
        {
            TextBox tb = (TextBox)sender;
            if (String.IsNullOrEmpty(tb.Text))
            {
                tb.ForeColor = PLACEHOLDER_TEXT_COLOR;
                tb.Text = REGISTRATION_CODE_PLACEHOLDER_TEXT;
                hasPlaceholderRegistrationCode = true;
            }
        }

        private void proxyAddressTextBox_Enter(object sender, EventArgs e)
        {
            ((TextBox)sender).SelectAll();
        }

        private void proxyPortTextBox_Enter(object sender, EventArgs e)
        {
            ((TextBox)sender).SelectAll();
        }

        /// <summary>
        /// Hides any stale error message whenever the control is shown or hidden.
        /// </summary>
        private void LicensingFrame_VisibleChanged(object sender, EventArgs e)
        {
            licenseRegistrationErrorLabel.Hide();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The registration code box is set to upper case with a MaxLength of
        /// FULL_ENTITLEMENT_ID_LENGTH, and the port box allows 5 characters. The registration group
        /// starts hidden, and the error label and progress bar occupy nearly the same spot, with
        /// only one of them shown at a time.
        /// </summary>
        private void InitializeComponent()
        {
            this.licenseStatusGroupBox = new GroupBox();
            this.buyNowLinkLabel = new LinkLabel();
            this.licenseStatusLabel = new Label();
            this.registrationCodeTextBox = new TextBox();
            this.registerButton = new Button();
            this.licenseRegistrationGroupBox = new GroupBox();
            this.licenseRegistrationErrorLabel = new LinkLabel();
            this.licenseRegistrationProgressBar = new ProgressBar();
            this.proxyPortTextBox = new TextBox();
            this.proxyPortLabel = new Label();
            this.proxyAddressTextBox = new TextBox();
            this.useProxyCheckBox = new CheckBox();
            this.proxyAddressLabel = new Label();
            this.licenseRegistrationDescriptionLabel = new Label();
            this.registrationCodeLabel = new Label();
            this.licenseStatusGroupBox.SuspendLayout();
            this.licenseRegistrationGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // licenseStatusGroupBox
            // 
            this.licenseStatusGroupBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.licenseStatusGroupBox.Controls.Add(this.buyNowLinkLabel);
            this.licenseStatusGroupBox.Controls.Add(this.licenseStatusLabel);
            this.licenseStatusGroupBox.Font = new Font("Tahoma", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.licenseStatusGroupBox.Location = new Point(3, 3);
            this.licenseStatusGroupBox.Name = "licenseStatusGroupBox";
            this.licenseStatusGroupBox.Size = new Size(523, 71);
            this.licenseStatusGroupBox.TabIndex = 0;
            this.licenseStatusGroupBox.TabStop = false;
            this.licenseStatusGroupBox.Text = "License Status";
            // 
            // buyNowLinkLabel
            // 
            this.buyNowLinkLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.buyNowLinkLabel.Font = new Font("Tahoma", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.buyNowLinkLabel.Location = new Point(194, 42);
            this.buyNowLinkLabel.Name = "buyNowLinkLabel";
            this.buyNowLinkLabel.Size = new Size(133, 17);
            this.buyNowLinkLabel.TabIndex = 1;
            this.buyNowLinkLabel.TabStop = true;
            this.buyNowLinkLabel.Text = "Purchase Now";
            this.buyNowLinkLabel.TextAlign = ContentAlignment.TopCenter;
            this.buyNowLinkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(this.buyNowLinkLabel_LinkClicked);
            // 
            // licenseStatusLabel
            // 
            this.licenseStatusLabel.AutoSize = true;
            this.licenseStatusLabel.Font = new Font("Tahoma", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.licenseStatusLabel.Location = new Point(7, 19);
            this.licenseStatusLabel.MaximumSize = new Size(511, 0);
            this.licenseStatusLabel.Name = "licenseStatusLabel";
            this.licenseStatusLabel.Size = new Size(136, 14);
            this.licenseStatusLabel.TabIndex = 0;
            this.licenseStatusLabel.Text = "Unknown license status";
            // 
            // registrationCodeTextBox
            // 
            this.registrationCodeTextBox.CharacterCasing = CharacterCasing.Upper;
            this.registrationCodeTextBox.Font = new Font("Tahoma", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.registrationCodeTextBox.Location = new Point(118, 52);
            this.registrationCodeTextBox.MaxLength = FULL_ENTITLEMENT_ID_LENGTH;
            this.registrationCodeTextBox.Name = "registrationCodeTextBox";
            this.registrationCodeTextBox.Size = new Size(248, 22);
            this.registrationCodeTextBox.TabIndex = 2;
            this.registrationCodeTextBox.Enter += new EventHandler(this.registrationCodeTextBox_Enter);
            this.registrationCodeTextBox.Leave += new EventHandler(this.registrationCodeTextBox_Leave);
            // 
            // registerButton
            // 
            this.registerButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.registerButton.Font = new Font("Tahoma", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.registerButton.ImageAlign = ContentAlignment.MiddleRight;
            this.registerButton.Location = new Point(206, 271);
            this.registerButton.Name = "registerButton";
            this.registerButton.Size = new Size(110, 25);
            this.registerButton.TabIndex = 10;
            this.registerButton.Text = "Activate";
            this.registerButton.UseVisualStyleBackColor = true;
            this.registerButton.Click += new EventHandler(this.registerLicenseButton_Click);
            // 
            // licenseRegistrationGroupBox
            // 
            this.licenseRegistrationGroupBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.licenseRegistrationGroupBox.Controls.Add(this.licenseRegistrationErrorLabel);
            this.licenseRegistrationGroupBox.Controls.Add(this.licenseRegistrationProgressBar);
            this.licenseRegistrationGroupBox.Controls.Add(this.proxyPortTextBox);
            this.licenseRegistrationGroupBox.Controls.Add(this.proxyPortLabel);
            this.licenseRegistrationGroupBox.Controls.Add(this.proxyAddressTextBox);
            this.licenseRegistrationGroupBox.Controls.Add(this.useProxyCheckBox);
            this.licenseRegistrationGroupBox.Controls.Add(this.proxyAddressLabel);
            this.licenseRegistrationGroupBox.Controls.Add(this.licenseRegistrationDescriptionLabel);
            this.licenseRegistrationGroupBox.Controls.Add(this.registrationCodeLabel);
            this.licenseRegistrationGroupBox.Controls.Add(this.registrationCodeTextBox);
            this.licenseRegistrationGroupBox.Controls.Add(this.registerButton);
            this.licenseRegistrationGroupBox.Font = new Font("Tahoma", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.licenseRegistrationGroupBox.Location = new Point(3, 80);
            this.licenseRegistrationGroupBox.Name = "licenseRegistrationGroupBox";
            this.licenseRegistrationGroupBox.Size = new Size(523, 312);
            this.licenseRegistrationGroupBox.TabIndex = 1;
            this.licenseRegistrationGroupBox.TabStop = false;
            this.licenseRegistrationGroupBox.Text = "License Registration";
            this.licenseRegistrationGroupBox.Visible = false;
            // 
            // licenseRegistrationErrorLabel
            // 
            this.licenseRegistrationErrorLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.licenseRegistrationErrorLabel.ForeColor = Color.Red;
            this.licenseRegistrationErrorLabel.Location = new Point(10, 141);
            this.licenseRegistrationErrorLabel.Name = "licenseRegistrationErrorLabel";
            this.licenseRegistrationErrorLabel.Size = new Size(502, 16);
            this.licenseRegistrationErrorLabel.TabIndex = 8;
            this.licenseRegistrationErrorLabel.TabStop = true;
            this.licenseRegistrationErrorLabel.Text = "Error activating license";
            this.licenseRegistrationErrorLabel.UseCompatibleTextRendering = true;
            this.licenseRegistrationErrorLabel.Visible = false;
            this.licenseRegistrationErrorLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(this.licenseRegistrationErrorLabel_LinkClicked);
            // 
            // licenseRegistrationProgressBar
            // 
            this.licenseRegistrationProgressBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.licenseRegistrationProgressBar.Location = new Point(10, 145);
            this.licenseRegistrationProgressBar.MarqueeAnimationSpeed = 20;
            this.licenseRegistrationProgressBar.Name = "licenseRegistrationProgressBar";
            this.licenseRegistrationProgressBar.Size = new Size(502, 23);
            this.licenseRegistrationProgressBar.Style = ProgressBarStyle.Marquee;
            this.licenseRegistrationProgressBar.TabIndex = 9;
            this.licenseRegistrationProgressBar.Visible = false;
            // 
            // proxyPortTextBox
            // 
            this.proxyPortTextBox.Enabled = false;
            this.proxyPortTextBox.Location = new Point(353, 101);
            this.proxyPortTextBox.MaxLength = 5;
            this.proxyPortTextBox.Name = "proxyPortTextBox";
            this.proxyPortTextBox.Size = new Size(64, 22);
            this.proxyPortTextBox.TabIndex = 7;
            this.proxyPortTextBox.Enter += new EventHandler(this.proxyPortTextBox_Enter);
            // 
            // proxyPortLabel
            // 
            this.proxyPortLabel.AutoSize = true;
            this.proxyPortLabel.Enabled = false;
            this.proxyPortLabel.ForeColor = SystemColors.ControlText;
            this.proxyPortLabel.Location = new Point(313, 104);
            this.proxyPortLabel.Name = "proxyPortLabel";
            this.proxyPortLabel.Size = new Size(34, 14);
            this.proxyPortLabel.TabIndex = 6;
            this.proxyPortLabel.Text = "Port:";
            // 
            // proxyAddressTextBox
            // 
            this.proxyAddressTextBox.Enabled = false;
            this.proxyAddressTextBox.Location = new Point(87, 101);
            this.proxyAddressTextBox.Name = "proxyAddressTextBox";
            this.proxyAddressTextBox.Size = new Size(214, 22);
            this.proxyAddressTextBox.TabIndex = 5;
            this.proxyAddressTextBox.Enter += new EventHandler(this.proxyAddressTextBox_Enter);
            // 
            // useProxyCheckBox
            // 
            this.useProxyCheckBox.AutoSize = true;
            this.useProxyCheckBox.Location = new Point(10, 80);
            this.useProxyCheckBox.Name = "useProxyCheckBox";
            this.useProxyCheckBox.Size = new Size(261, 18);
            this.useProxyCheckBox.TabIndex = 3;
            this.useProxyCheckBox.Text = "Use a proxy server for Internet connection";
            this.useProxyCheckBox.UseVisualStyleBackColor = true;
            this.useProxyCheckBox.CheckedChanged += new EventHandler(this.useProxyCheckBox_checkedChanged);
            // 
            // proxyAddressLabel
            // 
            this.proxyAddressLabel.AutoSize = true;
            this.proxyAddressLabel.Enabled = false;
            this.proxyAddressLabel.ForeColor = SystemColors.ControlText;
            this.proxyAddressLabel.Location = new Point(27, 104);
            this.proxyAddressLabel.Name = "proxyAddressLabel";
            this.proxyAddressLabel.Size = new Size(54, 14);
            this.proxyAddressLabel.TabIndex = 4;
            this.proxyAddressLabel.Text = "Address:";
            // 
            // licenseRegistrationDescriptionLabel
            // 
            this.licenseRegistrationDescriptionLabel.AutoSize = true;
            this.licenseRegistrationDescriptionLabel.Location = new Point(7, 21);
            this.licenseRegistrationDescriptionLabel.Name = "licenseRegistrationDescriptionLabel";
            this.licenseRegistrationDescriptionLabel.Size = new Size(400, 14);
            this.licenseRegistrationDescriptionLabel.TabIndex = 0;
            this.licenseRegistrationDescriptionLabel.Text = "Please enter your registration code you received by email from Valrolio.";
            // 
            // registrationCodeLabel
            // 
            this.registrationCodeLabel.AutoSize = true;
            this.registrationCodeLabel.Font = new Font("Tahoma", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.registrationCodeLabel.Location = new Point(7, 55);
            this.registrationCodeLabel.Name = "registrationCodeLabel";
            this.registrationCodeLabel.Size = new Size(106, 14);
            this.registrationCodeLabel.TabIndex = 1;
            this.registrationCodeLabel.Text = "Registration code:";
            // 
            // LicensingFrame
            // 
            this.AutoScaleDimensions = new SizeF(7F, 14F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.licenseRegistrationGroupBox);
            this.Controls.Add(this.licenseStatusGroupBox);
            this.Font = new Font("Tahoma", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.Name = "LicensingFrame";
            this.Size = new Size(530, 424);
            this.Load += new EventHandler(this.LicensingFrame_Load);
            this.VisibleChanged += new EventHandler(this.LicensingFrame_VisibleChanged);
            this.licenseStatusGroupBox.ResumeLayout(false);
            this.licenseStatusGroupBox.PerformLayout();
            this.licenseRegistrationGroupBox.ResumeLayout(false);
            this.licenseRegistrationGroupBox.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
