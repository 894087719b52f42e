using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows.Forms;

using Microsoft.Win32;

using Valrolio.Licensing;
using Valrolio.Notification;
using Valrolio.Properties;

namespace Valrolio
{
    /// <summary>
    /// Form that also serves as the settings window; it stays hidden and is shown only through the
    /// tray menu or a balloon click.
    /// </summary>
    class ValrolioSysTray : Form
    {
        /// <summary>
        /// Base name of the per-session pipe; the constructor and SendExitMessage both append the
        /// session ID, so session 3 uses this name followed by 3, and both sides must build it the
        /// same way.
        /// </summary>
        public static readonly string VALROLIO_SYS_TRAY_PIPE_NAME = "ProtectedPrefix\\Administrators\\valrolio_sys_tray_pipe";
        /// <summary>
        /// Windows message sent to top-level windows when the session is ending; WndProc answers it
        /// by sending Exit through the pipe.
        /// </summary>
        private const int WM_QUERYENDSESSION = 0x0011;

        /// <summary>
        /// Poll period of mDesktopReadyCheckTimer while it waits for the taskbar notification area
        /// to exist.
        /// </summary>
        private static readonly double mDesktopReadyIntervalMS = 500.0;
        System.Timers.Timer mDesktopReadyCheckTimer = null;

        /// <summary>
        /// Period of mNotificationTimer; a balloon is shown on the first tick after its notifyTime,
        /// so it can appear up to about 250 ms late.
        /// </summary>
        private static readonly double mNotificationCheckDelayMS = 250.0;

        /// <summary>
        /// Static, so every instance of the form shares it; all reads and writes go through
        /// mTrayIconLock because it is replaced on the UI thread while timer threads check it.
        /// </summary>
        private static NotifyIcon mTrayIcon;
        private static object mTrayIconLock = new object();
        private ContextMenu mTrayMenu;

        /// <summary>
        /// Full pipe name for this session, set only in the GUI branch of the constructor.
        /// </summary>
        private string mPipeName;
        private Thread mPipeThread;
        /// <summary>
        /// Loop flag for PipeMessageHandler; the Exit command or OnExit clears it, and the loop
        /// checks it at the top of each pass and again right after a client connects.
        /// </summary>
        private bool mListeningPipe;
        private object mPipeLock = new object();
        /// <summary>
        /// Serializes ProcessMessage, so two messages are never parsed and dispatched at the same
        /// time.
        /// </summary>
        private object mProcessMessageLock = new object();

        /// <summary>
        /// Command names are compared case-sensitively against the first string of a pipe message.
        /// </summary>
        private static readonly string VALROLIO_SYS_TRAY_COMMAND_EXIT = "Exit";
        private static readonly string VALROLIO_SYS_TRAY_COMMAND_LOG = "Log.Info";
        private static readonly string VALROLIO_SYS_TRAY_COMMAND_NOTIFICATION = "Notification";
        public static readonly string VALROLIO_SYS_TRAY_COMMAND_OPEN_FILE_DIALOG_RESULT = "OpenFileDialogResult";
        private static readonly string VALROLIO_SYS_TRAY_COMMAND_CREATE_ICON = "CreateIcon";

        /// <summary>
        /// Chooses which tab a clicked balloon opens in HandleBalloonNotificationClicked; None
        /// opens nothing.
        /// </summary>
        private enum NotificationCategory
        {
            None = 0,
            Licensing = 1,
            SoftwareUpdate = 2
        }

        private enum SystemSettingsCommand
        {
            None = 0,
            SaveSettings = 1,
            RestoreSettings = 2
        }

        /// <summary>
        /// One queued balloon. Duplicate checks compare only category, title and caption, so two
        /// entries that differ only in code, timeout or timing count as the same notification.
        /// </summary>
        private class NotificationData
        {
            public string balloonCode = "Unknown";
            public NotificationCategory category;
            public string title = "Default Title";
            public string caption = "Default Caption";
            /// <summary>
            /// A value of 0 means the entry is dequeued but no balloon is shown;
            /// ProcessNotifications then completes it at once.
            /// </summary>
            public int balloonTimeoutMsec = DEFAULT_BALLOON_TIMEOUT_MSEC;
            public ToolTipIcon icon;
            /// <summary>
            /// Absolute due time in DateTime ticks (10,000 per millisecond); the queue is kept
            /// sorted on this value.
            /// </summary>
            public long notifyTime;
            /// <summary>
            /// Delay in milliseconds from the moment of queuing; it is kept so a requeue can work
            /// out a fresh notifyTime from its own time.
            /// </summary>
            public long delay = -1;
            /// <summary>
            /// When greater than 0, NotificationComplete queues the entry again after it finishes.
            /// </summary>
            public long requeueDelay = 0;
            public bool allowDuplicates = false;

            /// <summary>
            /// Two null references are equal, a null and a non-null are not, and two objects are
            /// equal when category, title and caption all match. The casts to object keep the null
            /// checks from calling this operator again.
            /// </summary>
            public static bool operator ==(NotificationData notif1, NotificationData notif2)
            {
                bool isEqual = true;

                if (((object)notif1 == null) && ((object)notif2 != null) || ((object)notif1 != null) && ((object)notif2 == null))
                {
                    isEqual = false;
                }
                else if (((object)notif1 != null) && ((object)notif2 != null))
                {
                    if ((notif1.category != notif2.category) ||
                        (notif1.title != notif2.title) ||
                        (notif1.caption != notif2.caption))
                    {
                        isEqual = false;
                    }
                }

                return isEqual;
            }

            public static bool operator !=(NotificationData notif1, NotificationData notif2)
            {
                return !(notif1 == notif2);
            }

            public override bool Equals(Object obj)
            {
                // Delegates to operator ==, so Equals follows the same three-field rule.
                return (this == (NotificationData)obj);
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }

        /// <summary>
        /// Pending notifications sorted by notifyTime, earliest first, guarded by
        /// mNotificationQueueLock; the head is the next one to show.
        /// </summary>
        List<NotificationData> mNotificationQueue = new List<NotificationData>();
        object mNotificationQueueLock = new object();
        /// <summary>
        /// The balloon now shown or about to be shown; while it is non-null ProcessNotifications
        /// shows nothing else, and NotificationComplete clears it.
        /// </summary>
        NotificationData mCurrNotification = null;
        object mCurrNotificationLock = new object();
        System.Timers.Timer mNotificationTimer;
        private static readonly int DEFAULT_BALLOON_TIMEOUT_MSEC = 10000;
        private static readonly int SOFTWARE_UPDATE_BALLOON_TIMEOUT_MSEC = 10000;
        /// <summary>
        /// How long SendExitMessage waits for the listener to accept a connection.
        /// </summary>
        private static readonly int EXIT_CONNECT_TIMEOUT_MSEC = 5000;

        /// <summary>
        /// Runs UpdateConfiguration off the UI thread; it is created only when software update is
        /// supported.
        /// </summary>
        BackgroundWorker mConfigUpdateWorker = null;
        /// <summary>
        /// Raises session count, start and end events, which the constructor routes to this form's
        /// handlers.
        /// </summary>
        Valrolio.Notification.NotificationHandlers mNotificationHandler = new Valrolio.Notification.NotificationHandlers();

        /// <summary>
        /// P/Invoke declarations for the desktop-switch event hook that WindowsEventMonitorHandler
        /// installs.
        /// </summary>
        internal static class NativeMethods
        {
            /// <summary>
            /// Event ID of the desktop-switch event; it is passed as both ends of the hook range,
            /// so only this one event is hooked.
            /// </summary>
            internal const uint EVENT_SYSTEM_DESKTOPSWITCH = 0x0020;

            [DllImport("user32.dll", EntryPoint = "SetWinEventHook")]
            static internal extern IntPtr SetWinEventHook(
               uint eventMin,
               uint eventMax,
               IntPtr hmodWinEventProc,
               WinEventDelegate lpfnWinEventProc,
               int idProcess,
               int idThread,
               uint dwFlags);

            [DllImport("user32.dll", EntryPoint = "UnhookWinEvent")]
            static internal extern bool UnhookWinEvent(IntPtr hWinEventHook);

            [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
            static internal extern int GetCurrentThreadId();
        }

        /// <summary>
        /// Callback signature the hook calls; the delegate instance must stay reachable while the
        /// hook is installed.
        /// </summary>
        internal delegate void WinEventDelegate(IntPtr hWinEventHook, uint event_id, IntPtr hwnd, int idObject, int idChild, uint dwEventThread, uint dwmsEventTime);

        Thread mWindowsEventMonitorThread = null;
        /// <summary>
        /// Signalled by OnExit to end WindowsEventMonitorHandler's wait loop; CleanUp closes it.
        /// </summary>
        ManualResetEvent mWindowsEventMonitorDone = new ManualResetEvent(false);

        /// <summary>
        /// Set by SessionStartedHandler and cleared by SessionEndedHandler; a stale license report
        /// changes the status to Unknown only while this is false.
        /// </summary>
        bool mPCoIPSessionActive;
        /// <summary>
        /// Windows session of this process; it becomes part of the pipe name.
        /// </summary>
        int mSessionID;
        string mConfigPath;
        string mAgentType;

        /// <summary>
        /// True when the process runs with its window and tray icon. When false, the constructor
        /// only logs, and OnExit, OnClosing and CleanUp skip their GUI branches.
        /// </summary>
        public bool HasGui
        {
            get { return mHasGui; }

            private set { mHasGui = value; }
        }

        bool mHasGui;

        /// <summary>
        /// Always logs the process header; only when showGUI is true does it build the form and
        /// start the background work. The pipe listener starts before any timer, so commands can
        /// arrive before the tray icon exists. Tray icon creation waits for
        /// DesktopReadyCheckTimerEvent to find the taskbar windows, and until then
        /// ProcessNotifications leaves due balloons in the queue.
        /// </summary>
        public ValrolioSysTray(bool showGUI, string configPath, string agentType)
        {
            mSessionID = Utility.GetSessionId();

            HasGui = showGUI;

            Log.Info("---------------------------------");
            Log.Info(Application.ProductName);
            Log.Info("---------------------------------");
            Log.Info("Path: " + Application.ExecutablePath);
            Log.Info("Version: " + Application.ProductVersion);
            Log.Info("Session ID: " + mSessionID);
            Log.Info("Process ID: " + Process.GetCurrentProcess().Id);

            if (HasGui)
            {
                Log.Info("Current language: " + Thread.CurrentThread.CurrentUICulture.Name);
                InitializeComponent();

                mConfigPath = configPath;
                mAgentType = agentType;
                licensingFrame.AgentType = agentType;
                licensingFrame.AgentProductName = GetAgentProductName();
                licensingFrame.SupportLicensing = IsLicensingSupported;
                softwareUpdateFrame.AgentProductName = GetAgentProductName();

                this.Text = Resources.ApplicationName;
                settingsTab.Text = Resources.SettingsTab;
                licensingTab.Text = Resources.LicensingTab;
                softwareUpdateTab.Text = Resources.UpdatesTab;
                supportTab.Text = Resources.SupportTab;
                supportAppFrame.HasGui = this.HasGui;

                mNotificationHandler.SessionCountHandler += new Valrolio.Notification.NotificationHandlers.OnSessionCountEventHandler(SessionCountChangedHandler);
                mNotificationHandler.SessionStartedHandler += new Valrolio.Notification.NotificationHandlers.OnSessionStartedEventHandler(SessionStartedHandler);
                mNotificationHandler.SessionEndedHandler += new Valrolio.Notification.NotificationHandlers.OnSessionEndedEventHandler(SessionEndedHandler);

                // Per-session name; for example, session 2 gives the base name followed by 2.
                // SendExitMessage rebuilds the same name from mSessionID.
                mPipeName = VALROLIO_SYS_TRAY_PIPE_NAME + mSessionID;
                mPipeThread = new Thread(new ThreadStart(PipeMessageHandler));
                mPipeThread.Start();

                // Session logon, unlock, disconnect and logoff arrive here; disconnect and logoff
                // end the process through SendExitMessage.
                SystemEvents.SessionSwitch += new SessionSwitchEventHandler(HandleSessionSwitch);

                mWindowsEventMonitorThread = new Thread(new ThreadStart(WindowsEventMonitorHandler));
                mWindowsEventMonitorThread.Start();

                // System.Timers.Timer raises Elapsed on a thread-pool thread, so
                // ProcessNotifications must marshal the balloon calls to the UI thread.
                mNotificationTimer = new System.Timers.Timer(mNotificationCheckDelayMS);
                mNotificationTimer.Elapsed += new ElapsedEventHandler(ProcessNotifications);
                mNotificationTimer.Start();

                // The handler is subscribed before the config download starts, so an update found
                // after UpdateConfiguration calls StartCheckingForUpdates reaches
                // HandleSoftwareUpdateAvailable.
                if (IsSoftwareUpdateSupported)
                {
                    softwareUpdateFrame.EnableUpdate();
                    softwareUpdateFrame.UpdateWorker.UpdateAvailable += HandleSoftwareUpdateAvailable;

                    mConfigUpdateWorker = new BackgroundWorker();
                    mConfigUpdateWorker.WorkerReportsProgress = false;
                    mConfigUpdateWorker.WorkerSupportsCancellation = false;
                    mConfigUpdateWorker.DoWork += new DoWorkEventHandler(mConfigUpdateWorker_DoWork);
                    mConfigUpdateWorker.RunWorkerCompleted +=
                        new RunWorkerCompletedEventHandler(mConfigUpdateWorker_RunWorkerCompleted);
                    mConfigUpdateWorker.RunWorkerAsync();
                }

                // Polls until the taskbar notification windows exist; the handler stops the timer
                // once the icon is created.
                mDesktopReadyCheckTimer = new System.Timers.Timer(mDesktopReadyIntervalMS);
                mDesktopReadyCheckTimer.Elapsed += DesktopReadyCheckTimerEvent;
                mDesktopReadyCheckTimer.Start();
            }
        }

        /// <summary>
        /// Matches one or more ASCII letters or digits across the string, so an empty string, or
        /// one containing a dot, slash or space, fails; for example abc123 passes and abc-1 does
        /// not.
        /// </summary>
        private bool IsAlphanumericString(string name)
        {
            Regex rgx = new Regex(@"\A\b[0-9a-zA-Z]+\b\Z");
            return rgx.IsMatch(name);
        }

        /// <summary>
        /// Runs on mConfigUpdateWorker. It picks a bucket name, downloads a JSON file for it, pulls
        /// quoted key-value pairs out with a simple text scan, and stores the update path and
        /// support link in Config. A failed download or parse leaves configDictionary holding
        /// whatever was read before the exception, and the steps after the try block still run on
        /// it.
        /// </summary>
        private void UpdateConfiguration()
        {
            Log.Debug("Updating configuation...");

            string bucketName = mConfigPath;

            // A non-empty override in Config replaces the bucket name passed in from the command
            // line.
            string overrideBucketName = Config.Instance.GetValue<string>(ConfigKey.AgentUpdateBucketName);
            if (overrideBucketName.Length > 0)
            {
                bucketName = overrideBucketName;
                Log.Debug("AgentUpdate bucket name override detected.");
            }

            // The name is checked before it goes into the URL; a name that is too long or not
            // alphanumeric stops the whole update, including StartCheckingForUpdates.
            if (bucketName.Length > Constants.MAX_UPDATE_BUCKET_NAME_LENGTH || !IsAlphanumericString(bucketName))
            {
                Log.Error("Bucket update name was not an alphanumeric string or was too long.");
                return;
            }

            Log.Debug("Update bucket: " + bucketName);

            // NoConfig is a reserved bucket name that skips both the download and the update
            // check.
            if (bucketName == "NoConfig")
            {
                return;
            }

            Dictionary<string, string> configDictionary = new Dictionary<string, string>();
            // Stored without a scheme: the download adds https in front, and the same base is
            // joined with updatePath for AgentUpdateServerLocation.
            string baseAddress = "agent-updates.example/" + bucketName + "/";
            using (WebClient client = new WebClient())
            {
                try
                {
                    // There's always a chance that the config.json won't be accessible or found.
                    string addr = "https://" + baseAddress + "config.json";
                    string config = client.DownloadString(addr);
                    // Splits the whole text on commas and treats each piece as one pair. For the
                    // piece {"updatePath":"v2/win" the key is the text between the first two
                    // quotes, updatePath, and the value is the text between the last two, v2/win.
                    string[] configitems = config.Split(',');
                    foreach (string configitem in configitems)
                    {
                        string key = null;
                        string value = null;
                        // If a piece has no quote at all, key stays null and the dictionary
                        // indexer below throws ArgumentNullException; the catch logs it and the
                        // scan ends, keeping the pairs already stored.
                        int firstQuoteIndex = configitem.IndexOf('"');
                        if (firstQuoteIndex >= 0)
                        {
                            key = configitem.Remove(0, firstQuoteIndex + 1);
                            firstQuoteIndex = key.IndexOf('"');
                            if (firstQuoteIndex >= 0)
                            {
                                key = key.Remove(firstQuoteIndex);
                            }
                        }

                        // Cuts the piece at its last quote, then drops everything up to and
                        // including the quote before that one, leaving the text between the last
                        // two quotes.
                        int lastQuoteIndex = configitem.LastIndexOf('"');
                        if (lastQuoteIndex >= 0)
                        {
                            value = configitem.Remove(lastQuoteIndex);
                            lastQuoteIndex = value.LastIndexOf('"');
                            if (lastQuoteIndex >= 0)
                            {
                                value = value.Remove(0, lastQuoteIndex + 1);
                            }
                        }
                        // A later pair with the same key overwrites an earlier one.
                        configDictionary[key] = value;
                    }

                }
                catch (Exception e)
                {
                    Log.Debug($"Exception: {e.Message}{Environment.NewLine}{e.StackTrace}");
                }
            }

            // An empty server location is filled from updatePath, and only then does checking
            // start. A location that is already set starts checking without looking at the
            // download, so a configured value wins over the file.
            if (Config.Instance.GetValue<string>(ConfigKey.AgentUpdateServerLocation) == "")
            {
                if (configDictionary.ContainsKey("updatePath"))
                {
                    Config.Instance.SetValue<string>(ConfigKey.AgentUpdateServerLocation,
                        baseAddress + configDictionary["updatePath"], false);
                    softwareUpdateFrame.StartCheckingForUpdates();
                }
            }
            else
            {
                softwareUpdateFrame.StartCheckingForUpdates();
            }


            // The support link from the file overwrites any stored value whenever the file
            // provides one.
            if(configDictionary.ContainsKey("supportLink"))
            {
                Config.Instance.SetValue<string>(ConfigKey.SupportLink, configDictionary["supportLink"], false);
            }
        }

        /// <summary>
        /// Walks the taskbar window tree with FindWindow and FindWindowEx: Shell_TrayWnd, then
        /// TrayNotifyWnd, and on builds before Windows 11 24H2 also SysPager and ToolbarWindow32. A
        /// missing window returns and leaves the timer running, so the check repeats every 500 ms
        /// until the whole chain is found; then it creates the icon once and stops the timer.
        /// </summary>
        private void DesktopReadyCheckTimerEvent(Object sender, ElapsedEventArgs e)
        {
            // A tick that was already queued when Enabled was cleared does no work.
            if (mDesktopReadyCheckTimer.Enabled)
            {
                IntPtr hTray = Utility.NativeMethods.FindWindow("Shell_TrayWnd", null);
                if (hTray == IntPtr.Zero)
                {
                    return;
                }
                Log.Debug("======>>> FOUND Shell_TrayWnd");
                hTray = Utility.NativeMethods.FindWindowEx(hTray, IntPtr.Zero, "TrayNotifyWnd", null);
                if (hTray == IntPtr.Zero)
                {
                    return;
                }
                Log.Debug("======>>> FOUND TrayNotifyWnd");

                if (!Utility.IsWindows11Version24H2OrHigher())
                {
                    hTray = Utility.NativeMethods.FindWindowEx(hTray, IntPtr.Zero, "SysPager", null);
                    if (hTray == IntPtr.Zero)
                    {
                        return;
                    }
                    Log.Debug("======>>> FOUND SysPager");
                    hTray = Utility.NativeMethods.FindWindowEx(hTray, IntPtr.Zero, "ToolbarWindow32", null);
                    if (hTray == IntPtr.Zero)
                    {
                        return;
                    }
                    Log.Debug("======>>> FOUND ToolbarWindow32");
                }

                CreateNotifyIcon();

                mDesktopReadyCheckTimer.Enabled = false;
                mDesktopReadyCheckTimer.Stop();
            }

        }

        /// <summary>
        /// Rebuilds the tray icon on the UI thread, so timer and pipe threads can call it. An
        /// existing icon is hidden and disposed first, so a repeated CreateIcon command still
        /// leaves one icon. The menu has a licensing item only when licensing is supported, an
        /// updates item only when software update is supported, and always a support item.
        /// </summary>
        private void CreateNotifyIcon()
        {
            GUIUtility.CallDelegateOnMainThread(this, () =>
            {
                lock (mTrayIconLock)
                {
                    if (mTrayIcon != null)
                    {
                        mTrayIcon.Visible = false;
                        mTrayIcon.Dispose();
                    }

                    mTrayIcon = new NotifyIcon();
                    mTrayIcon.Text = Resources.ApplicationName;
                    // Scales the form's icon from resources to 16 by 16 pixels for the
                    // notification area.
                    mTrayIcon.Icon = new System.Drawing.Icon(this.Icon, 16, 16);
                    mTrayIcon.MouseUp += HandleTrayIconMouseUp;

                    // These handlers drive the notification queue: a click and a close both call
                    // NotificationComplete, which frees the slot for the next balloon.
                    mTrayIcon.BalloonTipClicked += HandleBalloonNotificationClicked;
                    mTrayIcon.BalloonTipClosed += HandleBalloonNotificationClosed;
                    mTrayIcon.BalloonTipShown += HandleBalloonNotificationShown;

                    mTrayMenu = new ContextMenu();

                    if (this.IsLicensingSupported)
                    {
                        mTrayMenu.MenuItems.Add(Resources.LicensingTab, OpenLicensingTab);
                    }

                    if (this.IsSoftwareUpdateSupported)
                    {
                        mTrayMenu.MenuItems.Add(Resources.UpdatesTab, OpenUpdateTab);
                    }

                    mTrayMenu.MenuItems.Add(Resources.SupportTab, OpenSupportTab);
                    mTrayIcon.ContextMenu = mTrayMenu;

                    mTrayIcon.Visible = true;

                    Log.Debug("Tray icon created and displayed.");
                }
            });
        }

        /// <summary>
        /// Builds an entry due delayMsec from now and inserts it so the queue stays sorted by
        /// notifyTime. Unless duplicates are allowed, an entry equal to the one on screen is
        /// dropped, and equal entries still waiting are removed, so the newest copy replaces older
        /// ones. For example, a delay of 10000 ms adds 100,000,000 ticks to the current time.
        /// </summary>
        private void QueueNotification(NotificationCategory notificationCategory, string balloonCode, string title, string caption, int balloonTimeoutMsec,
                                       long delayMsec, long requeueDelay, bool allowDuplicates)
        {
            NotificationData notification = new NotificationData
            {
                balloonCode = balloonCode,
                category = notificationCategory,
                title = title,
                caption = caption,
                balloonTimeoutMsec = balloonTimeoutMsec,
                notifyTime = DateTime.Now.Ticks + (delayMsec * TimeSpan.TicksPerMillisecond),
                delay = delayMsec,
                requeueDelay = requeueDelay,
                allowDuplicates = allowDuplicates,
                icon = ToolTipIcon.Info
            };

            // Notification should not process the same notification twice if not required.
            if (!notification.allowDuplicates)
            {
                lock (mCurrNotificationLock)
                {
                    if (mCurrNotification == notification)
                    {
                        Log.Debug("current notification is the same as the one to be added, skipping...");
                        Log.Debug("mCurrNotification == null: " + (mCurrNotification == null) + ", notification == null: " + (notification == null));
                        return;
                    }
                }
            }

            Log.Debug("New notification to insert: " + notification.caption);

            lock (mNotificationQueueLock)
            {
                if (!notification.allowDuplicates)
                {
                    // Remove any duplicate notifications in the queue if not allowed.
                    for (int i = 0; i >= 0 && i < mNotificationQueue.Count; i++)
                    {
                        if (mNotificationQueue[i] == notification)
                        {
                            // RemoveAt(i--) followed by the loop's i++ leaves i on the same index,
                            // so the element that slid into the removed slot is checked too; the
                            // log prints i + 1 to show the index that was removed.
                            mNotificationQueue.RemoveAt(i--);
                            Log.Debug("removing duplicate previous notification at index: " + (i + 1));
                        }
                    }
                }

                // Scans from the tail for the last entry due at or before the new one and inserts
                // after it, so equal times keep arrival order. With due times 100, 200, 300 and a
                // new 200, the scan stops at index 1 and inserts at 2; if every entry is later, or
                // the queue is empty, index stays 0.
                int j = mNotificationQueue.Count - 1;
                int index = 0;
                for (; j >= 0; j--)
                {
                    if (mNotificationQueue[j].notifyTime <= notification.notifyTime)
                    {
                        index = j + 1;
                        break;
                    }
                }

                Log.Debug("QueueNotification: inserting new notification at index: " + index);
                mNotificationQueue.Insert(index, notification);
                Log.Debug("Notification Queue:");
                foreach (NotificationData notif in mNotificationQueue)
                {
                    // Logs the remaining time in ticks, not milliseconds.
                    Log.Debug(notif.category.ToString() + ", time from now: " + (notif.notifyTime - DateTime.Now.Ticks));
                }
            }
        }

        /// <summary>
        /// Timer handler that shows at most one balloon per tick. It returns early while a balloon
        /// is current, when the queue is empty, when the head is not yet due, or when no tray icon
        /// exists, leaving the queue untouched so the next tick tries again. Otherwise it moves the
        /// head into mCurrNotification before leaving the queue lock, so a later tick sees the slot
        /// as taken before the balloon is on screen.
        /// </summary>
        private void ProcessNotifications(object sender, ElapsedEventArgs e)
        {
            // Skips ticks that were already queued when OnExit stopped the timer.
            if (mNotificationTimer.Enabled)
            {
                lock (mCurrNotificationLock)
                {
                    if (mCurrNotification != null)
                    {
                        return;
                    }
                }

                lock (mNotificationQueueLock)
                {
                    if (mNotificationQueue.Count == 0)
                    {
                        return;
                    }

                    NotificationData currNotification = mNotificationQueue[0];
                    if (DateTime.Now.Ticks < currNotification.notifyTime)
                    {
                        return;
                    }

                    lock (mTrayIconLock)
                    {
                        if (mTrayIcon == null)
                        {
                            return;
                        }
                    }

                    lock (mCurrNotificationLock)
                    {
                        mCurrNotification = currNotification;
                    }

                    mNotificationQueue.RemoveAt(0);

                    // Balloon calls must run on the UI thread; the fields are read again under the
                    // lock because the delegate runs later, on another thread.
                    GUIUtility.CallDelegateOnMainThread(this, () =>
                    {
                        int timeout = 0;
                        string title = null;
                        string caption = null;
                        NotificationCategory notificationCategory = NotificationCategory.None;
                        string balloonCode = null;
                        ToolTipIcon icon = ToolTipIcon.None;

                        lock (mCurrNotificationLock)
                        {
                            if (mCurrNotification != null)
                            {
                                balloonCode = mCurrNotification.balloonCode;
                                caption = mCurrNotification.caption;
                                notificationCategory = mCurrNotification.category;
                                timeout = mCurrNotification.balloonTimeoutMsec;
                                title = mCurrNotification.title;
                                icon = mCurrNotification.icon;
                            }
                        }

                        Log.Debug("balloonCode: " + balloonCode);
                        Log.Debug("caption: " + caption);
                        Log.Debug("notificationCategory: " + notificationCategory);
                        Log.Debug("timeout: " + timeout);
                        Log.Debug("title: " + title);
                        Log.Debug("icon: " + icon);

                        // A zero timeout marks a status-only entry; it is completed at once so the
                        // next entry can be shown.
                        if (timeout != 0)
                        {
                            lock (mTrayIconLock)
                            {
                                Log.Debug("Showing notification, category: " + notificationCategory);
                                mTrayIcon.ShowBalloonTip(timeout, title, caption, icon);
                            }
                        }
                        else
                        {
                            NotificationComplete();
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Ends the current notification and clears the slot so ProcessNotifications can show the
        /// next one. An entry with requeueDelay greater than 0 is queued again with its own delay,
        /// so its new due time is counted from now.
        /// </summary>
        private void NotificationComplete()
        {
            lock (mCurrNotificationLock)
            {
                if (mCurrNotification != null)
                {
                    if (mCurrNotification.requeueDelay > 0)
                    {
                        QueueNotification(mCurrNotification.category, mCurrNotification.balloonCode, mCurrNotification.title,
                            mCurrNotification.caption, mCurrNotification.balloonTimeoutMsec, mCurrNotification.delay,
                            mCurrNotification.requeueDelay, mCurrNotification.allowDuplicates);
                    }
                    Log.Debug("Finished notification, category: " + mCurrNotification.category);
                }
                mCurrNotification = null;
            }
        }

        /// <summary>
        /// Reads the category under the lock, then opens the matching tab outside it. An update
        /// balloon is also marked acknowledged, so RedisplaySoftwareUpdateNotification does not
        /// show it again. The click ends the notification in every case.
        /// </summary>
        private void HandleBalloonNotificationClicked(object sender, EventArgs e)
        {
            NotificationCategory notificationCategory = NotificationCategory.None;

            lock (mCurrNotificationLock)
            {
                if (mCurrNotification != null)
                {
                    notificationCategory = mCurrNotification.category;
                }
            }

            switch (notificationCategory)
            {
                case NotificationCategory.Licensing:
                    OpenTab(licensingTab.Name, sender, e);
                    break;
                case NotificationCategory.SoftwareUpdate:
                    AcknowledgeSoftwareUpdateNotification();
                    OpenTab(softwareUpdateTab.Name, sender, e);
                    break;
                default:
                    break;
            }

            NotificationComplete();
        }

        private void HandleBalloonNotificationShown(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Closing the balloon frees the notification slot for the next entry.
        /// </summary>
        private void HandleBalloonNotificationClosed(object sender, EventArgs e)
        {
            NotificationComplete();
        }

        /// <summary>
        /// Only automatic checks raise a balloon; a manual check skips it. The acknowledged flag is
        /// cleared first, so the notification can come back at a later session start or unlock
        /// until the user clicks it or opens the Updates tab.
        /// </summary>
        void HandleSoftwareUpdateAvailable(object sender, SoftwareUpdateEventArgs arg)
        {
            Log.Debug("pcoip_control_center received notification that a software update is available.");

            if (this.HasGui && arg.Trigger != SoftwareUpdateWorker.EventTrigger.Manual)
            {
                AcknowledgeSoftwareUpdateNotification(false);
                ShowSoftwareUpdateNotification(0);
            }
        }

        /// <summary>
        /// Chooses the message by update state: UpdateAvailable gets the download-and-install text,
        /// and any other state gets the install-only text. With duplicates disallowed, a repeat
        /// with the same title and text replaces the queued one.
        /// </summary>
        private void ShowSoftwareUpdateNotification(int delayMsec)
        {
            string messageTemplate;
            if (softwareUpdateFrame.UpdateWorker.State == SoftwareUpdateWorker.UpdateState.UpdateAvailable)
            {
                messageTemplate = Resources.BalloonUpdateAvailableMessageDownloadAndInstall;
            }
            else
            {
                messageTemplate = Resources.BalloonUpdateAvailableMessageInstall;
            }
            QueueNotification(NotificationCategory.SoftwareUpdate, "SoftwareUpdate", Resources.BalloonUpdateAvailableTitle, messageTemplate, SOFTWARE_UPDATE_BALLOON_TIMEOUT_MSEC, delayMsec, 0, false);
        }

        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode)]
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);

            if (m.Msg == WM_QUERYENDSESSION)
            {
                Log.Debug("WndProc WM_QUERYENDSESSION, exiting.");
                SendExitMessage();
            }
        }

        /// <summary>
        /// Logon, unlock and connect reasons may queue the update balloon again; disconnect and
        /// logoff reasons send Exit through the pipe. Other reasons, such as a lock, only log.
        /// Exceptions while sending Exit are logged and not rethrown from this event handler.
        /// </summary>
        void HandleSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            Log.Debug("--> SESSION SWITCH: " + e.Reason + ", pcoip_server.exe running: " + Utility.IsProcessRunning("pcoip_server"));
            Log.Debug("--> SESSION SWITCH: " + e.Reason + ", pcoip_server_rwc.exe running: " + Utility.IsProcessRunning("pcoip_server_rwc"));
            if (e.Reason == SessionSwitchReason.ConsoleConnect ||
                e.Reason == SessionSwitchReason.RemoteConnect ||
                e.Reason == SessionSwitchReason.SessionLogon ||
                e.Reason == SessionSwitchReason.SessionUnlock)
            {
                Log.Debug(e.Reason + " detected.");
                RedisplaySoftwareUpdateNotification();
            }

            if (e.Reason == SessionSwitchReason.ConsoleDisconnect ||
                e.Reason == SessionSwitchReason.RemoteDisconnect ||
                e.Reason == SessionSwitchReason.SessionLogoff)
            {
                Log.Debug(e.Reason + " detected; exiting.");

                try
                {
                    Log.Debug("SendExitMessage called.");
                    SendExitMessage();
                    Log.Debug("SendExitMessage finished.");
                }
                catch (System.Exception exp)
                {
                    Log.Debug("Caught exception while trying to exit: " + exp.Message);
                }
            }
            Log.Debug("--> HandleSessionSwitch finished.");
        }

        /// <summary>
        /// Connects to this session's own pipe so that Exit goes through the same path as messages
        /// from the agent. This also wakes the listener thread, which is blocked in
        /// WaitForConnection. Connect waits for the listener for up to EXIT_CONNECT_TIMEOUT_MSEC;
        /// an earlier Exit has stopped it, and then nothing is sent.
        /// </summary>
        private void SendExitMessage()
        {
            // Builds the frame layout that ProcessMessage parses: an 8-byte message number, a
            // 4-byte length and the command bytes, all in the machine's byte order from
            // BitConverter. For Exit that is 8 + 4 + 4 = 16 bytes; the receiver only logs the
            // message number.
            UInt64 messageNum = UInt64.MaxValue;
            string command = VALROLIO_SYS_TRAY_COMMAND_EXIT;

            List<Byte> buffer = new List<Byte>();
            Byte[] winBuffer = new Byte[1024];
            buffer.AddRange(BitConverter.GetBytes(messageNum));
            buffer.AddRange(BitConverter.GetBytes(command.Length));
            // ASCII text decodes the same way as UTF-8, which is what ProcessMessage uses.
            buffer.AddRange(Encoding.ASCII.GetBytes(command));

            NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", VALROLIO_SYS_TRAY_PIPE_NAME + mSessionID,
                PipeDirection.InOut, PipeOptions.WriteThrough, TokenImpersonationLevel.Identification);

            try
            {
                pipeClient.Connect(EXIT_CONNECT_TIMEOUT_MSEC);
            }
            catch (TimeoutException)
            {
                Log.Debug("The pipe is no longer listening; Exit was already sent.");
                pipeClient.Close();
                return;
            }

            pipeClient.Write(buffer.ToArray(), 0, buffer.Count);
            // The listener writes its echo before it dispatches the command, so this read does not
            // wait for the Exit handling itself; the 1024-byte buffer holds the whole echo.
            pipeClient.Read(winBuffer, 0, winBuffer.Length);

            pipeClient.Close();
        }

        /// <summary>
        /// Left clicks open the same context menu as a right click by calling NotifyIcon's
        /// non-public ShowContextMenu through reflection; if that method is not found, the click
        /// does nothing.
        /// </summary>
        private void HandleTrayIconMouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                lock (mTrayIconLock)
                {
                    MethodInfo mi = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
                    if ((mi != null) && (mTrayIcon != null))
                    {
                        mi.Invoke(mTrayIcon, null);
                    }
                }
            }
        }

        /// <summary>
        /// Opening the Updates tab counts as having seen the update notification.
        /// </summary>
        private void OnSoftwareUpdateTabEnter(object sender, EventArgs e)
        {
            AcknowledgeSoftwareUpdateNotification();
        }

        /// <summary>
        /// Selects the page by its Name, then shows and activates the form through OnOpen; the tray
        /// menu items and balloon clicks both use it.
        /// </summary>
        private void OpenTab(string tabName, object sender, EventArgs e)
        {
            tabControl.SelectTab(tabName);
            OnOpen(sender, e);
        }

        private void OpenSettingsTab(object sender, EventArgs e)
        {
            OpenTab(settingsTab.Name, sender, e);
        }

        private void OpenLicensingTab(object sender, EventArgs e)
        {
            OpenTab(licensingTab.Name, sender, e);
        }

        private void OpenUpdateTab(object sender, EventArgs e)
        {
            OpenTab(softwareUpdateTab.Name, sender, e);
        }

        private void OpenSupportTab(object sender, EventArgs e)
        {
            OpenTab(supportTab.Name, sender, e);
        }

        /// <summary>
        /// Body of the listener thread. Each pass creates a fresh single-instance pipe, blocks
        /// until one client connects, reads one buffer of up to 1024 bytes, echoes exactly what was
        /// read, and then hands it to ProcessMessage, so each connection carries one message. The
        /// pipe is disposed at the end of every pass and created again for the next client.
        /// </summary>
        private void PipeMessageHandler()
        {
            // MAX_MSG_SIZE sets the pipe's in and out buffer sizes; READ_BUFFER_SIZE limits a
            // single read.
            const int MAX_MSG_SIZE = 512;
            const int READ_BUFFER_SIZE = 1024;

            mListeningPipe = true;
            bool pipeCreated = false;
            uint errorCount = 0;
            while (mListeningPipe)
            {
                lock (mPipeLock)
                {
                    // Checked again under the lock, so a flag cleared while the previous pass was
                    // finishing stops the loop before another pipe is created.
                    if (!mListeningPipe)
                        break;
                    if (!pipeCreated)
                    {
                        pipeCreated = true;
                        Log.Debug("Creating pipe, name: " + mPipeName);
                    }
                    // The pipe is only reachable under the rights set here and the name prefix.
                    SecurityIdentifier localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                    PipeAccessRights pipeRights = PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes |
                    PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
                    PipeAccessRights.CreateNewInstance | PipeAccessRights.Delete | PipeAccessRights.ReadPermissions;
                    PipeAccessRule accessRule = new PipeAccessRule(localSystem, pipeRights, AccessControlType.Allow);
                    PipeSecurity pipeSecurity = new PipeSecurity();
                    pipeSecurity.SetAccessRule(accessRule);
                    // On platforms other than Win32NT the security object is not passed, so the
                    // pipe is created with default access there.
                    using (
                        NamedPipeServerStream pipeServer = new NamedPipeServerStream(
                            mPipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.WriteThrough, MAX_MSG_SIZE, MAX_MSG_SIZE,
                            Environment.OSVersion.Platform == PlatformID.Win32NT ? pipeSecurity : null,
                            System.IO.HandleInheritability.None)
                    )
                    {
                        try
                        {
                            Log.Debug("Waiting for pipe connection...");
                            // Blocks with no timeout; during shutdown, the connection from
                            // SendExitMessage is one way this wait ends.
                            pipeServer.WaitForConnection();
                            Log.Debug("Pipe connection established.");

                            // A connection that arrives after the flag is cleared is accepted but
                            // not read; break leaves the using block and the lock, which disposes
                            // the pipe.
                            if (!mListeningPipe)
                                break;

                            if (pipeServer != null && pipeServer.CanRead)
                            {
                                byte[] winBuffer = new byte[READ_BUFFER_SIZE];
                                int bytesRead = pipeServer.Read(winBuffer, 0, READ_BUFFER_SIZE);
                                if (bytesRead > 0)
                                {
                                    Log.Debug("Read " + bytesRead + " byte(s) from pipe.");
                                    //Echo the message back to the client.
                                    pipeServer.Write(winBuffer, 0, bytesRead);
                                    // Dispatch runs on this listener thread, so the next
                                    // connection waits until the command's handling returns.
                                    ProcessMessage(winBuffer, bytesRead);
                                }
                            }
                            else
                            {
                                Log.Debug("Pipe server stream is null!");
                            }
                            if (pipeServer != null)
                            {
                                pipeServer.Flush();
                            }

                            // Any successful pass resets the count, so only a run of consecutive
                            // IO errors slows the loop.
                            errorCount = 0;
                        }
                        catch (System.IO.IOException e)
                        {
                            Log.Error("Error: " + e.Message.Trim());
                            errorCount++;
                        }
                    }
                }
                //if we've had too many errors, slow it down somewhat
                if (errorCount > 100)
                {
                    // After more than 100 errors in a row, each further pass waits 300 ms before
                    // creating the next pipe.
                    Thread.Sleep(300);
                }
            }
        }

        /// <summary>
        /// Maps a license update type to a LicenseStatus state on licensingFrame and queues a
        /// licensing balloon for the unavailable, invalid and missing-license types. Types that set
        /// balloonTimeoutMsec to 0 only change the state. Unknown types and InternalError return
        /// false without touching the state, and a missing day count for an expiring or grace
        /// license also returns false.
        /// </summary>
        private bool ProcessLicenseStatusUpdate(string licenseStatusUpdateType, string value)
        {
            // Keeps the default only for the types that show a balloon; 0 means no balloon.
            int balloonTimeoutMsec = DEFAULT_BALLOON_TIMEOUT_MSEC;
            string balloonMessage = "";
            string balloonTitle = string.Format(Resources.BalloonLicensingTitle, GetAgentProductName());
            NotificationCategory notificationCategory = NotificationCategory.Licensing;

            Log.Debug("Processing license status update message. Message type: " + licenseStatusUpdateType);
            switch (licenseStatusUpdateType)
            {
                case "ValidLicense":
                    Log.Debug("Valid license found.");
                    balloonTimeoutMsec = 0;
                    licensingFrame.LicenseStatus.State = LicenseStatus.LicenseState.Valid;
                    break;
                case "ExpiringLicense":
                case "GraceLicense":
                    bool isGraceLicense = (licenseStatusUpdateType == "GraceLicense");
                    Log.Debug((isGraceLicense ? "Grace" : "Expiring") + " license found.  Number of remaining days left: " + value);
                    if (string.IsNullOrEmpty(value))
                    {
                        Log.Error("Missing expiring license day count in update message.");
                        return false;
                    }
                    balloonTimeoutMsec = 0;
                    int numDaysLeft = 0;
                    // A value that does not parse leaves 0, and a negative count is shown as 0, so
                    // ExpiringLicense with -3 gives the Valid state with 0 days.
                    Int32.TryParse(value, out numDaysLeft);
                    licensingFrame.LicenseStatus.State = (isGraceLicense) ? LicenseStatus.LicenseState.Grace : LicenseStatus.LicenseState.Valid;
                    licensingFrame.LicenseStatus.DaysUntilExpiry = numDaysLeft >= 0 ? numDaysLeft : 0;
                    break;
                case "UnavailableStatusLicense":
                    Log.Debug("License status unavailable.");
                    balloonMessage = Resources.BalloonLicensingMessageStatusUnavailable;
                    licensingFrame.LicenseStatus.State = LicenseStatus.LicenseState.Unknown;
                    break;
                case "InvalidLicense":
                    Log.Debug("Invalid license found.");
                    balloonMessage = Resources.BalloonLicensingMessageInvalid;
                    licensingFrame.LicenseStatus.State = LicenseStatus.LicenseState.NoLicense;
                    break;
                case "NoLicense":
                    Log.Debug("No license found.");
                    balloonMessage = string.Format(Resources.BalloonLicensingMessageNotFound, GetAgentProductName());
                    licensingFrame.LicenseStatus.State = LicenseStatus.LicenseState.NoLicense;
                    break;
                case "LicensePending":
                    Log.Debug("License pending.");
                    balloonTimeoutMsec = 0;
                    licensingFrame.LicenseStatus.State = LicenseStatus.LicenseState.Pending;
                    break;
                case "StaleLicense":
                    Log.Debug("License information is stale.");
                    balloonTimeoutMsec = 0;
                    // A stale report sets Unknown only when no session is active; during a session
                    // the last known state is kept.
                    if (!mPCoIPSessionActive)
                    {
                        licensingFrame.LicenseStatus.State = LicenseStatus.LicenseState.Unknown;
                    }
                    break;
                case "InternalError":
                default:
                    Log.Error("Unrecognized license status update type: " + licenseStatusUpdateType);
                    return false;
            }

            if (balloonTimeoutMsec != 0)
            {
                Log.Info("Balloon message: " + balloonMessage + " Balloon code: " + licenseStatusUpdateType);
                // The update type doubles as the balloon code; with no delay and duplicates
                // disallowed, a repeated identical balloon replaces the one still waiting.
                QueueNotification(notificationCategory, licenseStatusUpdateType, balloonTitle, balloonMessage, balloonTimeoutMsec, 0, 0, false);
            }

            return true;
        }

        /// <summary>
        /// Turns session updates into events on mNotificationHandler, which the constructor wired
        /// to this form's session handlers. A SessionCount value that does not parse raises nothing
        /// but still returns true; an empty value returns false.
        /// </summary>
        private bool ProcessSessionStatusUpdate(string sessionStatusUpdateType, string value)
        {
            Log.Debug("Processing session status update message. Message type: " + sessionStatusUpdateType);
            switch (sessionStatusUpdateType)
            {
                case "SessionCount":
                    {
                        Log.Debug("Number of active sessions: " + value);
                        if (string.IsNullOrEmpty(value))
                        {
                            Log.Error("Missing active session count in update message.");
                            return false;
                        }
                        int sessionCount = 0;
                        if (Int32.TryParse(value, out sessionCount))
                        {
                            var args = new NotificationHandlers.SessionCountEventArgs(sessionCount);
                            mNotificationHandler.OnSessionCountChanged(args);
                        }
                    }
                    break;
                case "SessionStarted":
                    mNotificationHandler.OnSessionStarted(System.EventArgs.Empty);
                    break;
                case "SessionEnded":
                    mNotificationHandler.OnSessionEnded(System.EventArgs.Empty);
                    break;
                case "InternalError":
                default:
                    Log.Error("Unrecognized session status update type: " + sessionStatusUpdateType);
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Only AeroDisabled shows a box, on the UI thread. The other listed codes are accepted
        /// without showing anything, and any other code is logged as unrecognized. Returns whether
        /// a box was shown.
        /// </summary>
        private bool DisplayMessageBox(string messageBoxCode)
        {
            string boxMessage = "";
            string boxTitle = "";
            bool doDisplay = false;

            switch (messageBoxCode)
            {
                case "AeroDisabled":
                    {
                        doDisplay = true;
                        boxTitle = Resources.AeroMessageBoxTitle;
                        boxMessage = Resources.AeroMessageBoxMessage;
                        break;
                    }

                case "SetWorkAreaError":
                    break;
                case "DevTapFlipError":
                    break;
                case "ContinuousFlipError":
                    break;
                case "DevTapReadError":
                    break;
                case "VMwareSVGAConnectError":
                    break;
                default:
                    Log.Error("Unrecognized command " + messageBoxCode);
                    break;
            }

            if (doDisplay)
            {
                GUIUtility.CallDelegateOnMainThread(this, () =>
                {
                    MessageBox.Show(boxMessage, boxTitle, MessageBoxButtons.OK);
                });
            }

            return doDisplay;
        }

        /// <summary>
        /// Parses a frame into strings and dispatches on the first one while holding
        /// mProcessMessageLock. The frame starts with an 8-byte message number, which is only
        /// logged and is skipped when fewer than 8 bytes arrived. Then come repeated 4-byte
        /// lengths, each followed by that many UTF-8 bytes.
        /// </summary>
        private void ProcessMessage(byte[] buffer, int bytesRead)
        {
            Log.Debug("ProcessMessage started.");
            lock (mProcessMessageLock)
            {
                int bytesParsed = 0;
                List<string> messageList = new List<string>();

                //Parse the message number from from the message
                if ((bytesParsed + 8) <= bytesRead)
                {
                    UInt64 messageNum = BitConverter.ToUInt64(buffer, bytesParsed);
                    bytesParsed += 8;
                    System.Console.WriteLine("Message #" + messageNum + " received.");
                    Log.Info("Message #" + messageNum + " received.");
                }

                //Parse the message and build a collection of strings that have been concatenated together
                //Each string will be prefixed by an integer that represents the string length
                //So once we read the integer, we know exactly how long the next string will be
                try
                {
                    while (bytesParsed < bytesRead)
                    {
                        // A length whose string would run past bytesRead is skipped without
                        // reading the string, and the next 4 bytes are read as a new length; fewer
                        // than 4 remaining bytes end the scan.
                        if ((bytesParsed + 4) <= bytesRead)
                        {
                            int stringLength = BitConverter.ToInt32(buffer, bytesParsed);
                            bytesParsed += 4;
                            // A negative length passes this test, and GetString then throws; the
                            // catch below turns that into a dropped message.
                            if ((bytesParsed + stringLength) <= bytesRead)
                            {
                                messageList.Add(Encoding.UTF8.GetString(buffer, bytesParsed, stringLength));
                                bytesParsed += stringLength;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                catch (System.Exception e)
                {
                    Log.Error("Error parsing message: " + e.Message);
                    // Any parse failure drops the whole message, including strings already
                    // decoded.
                    messageList = null;
                }

                //Process the message, currently all messages have at least two components, a notification type and value,
                //so treat bytesParsed as being the notification type message component and bytesParsed+1 as the notification value
                if (messageList != null && messageList.Count > 0)
                {
                    int msgIndex = 0;
                    // For the frame SendExitMessage writes, the list holds only Exit, so
                    // commandType is Exit and no other element is needed.
                    string commandType = messageList[msgIndex++];

                    Log.Info("Received command: " + commandType);

                    //Shutdown
                    if (commandType == VALROLIO_SYS_TRAY_COMMAND_EXIT)
                    {
                        // Clearing the flag first ends the listener after this pass; OnExit then
                        // runs on the UI thread.
                        mListeningPipe = false;
                        GUIUtility.CallDelegateOnMainThread(this, () =>
                        {
                            OnExit(this, null);
                        });
                    }
                    //Print a message to the log
                    else if (commandType == VALROLIO_SYS_TRAY_COMMAND_LOG && msgIndex < messageList.Count)
                    {
                        // A Log.Info command needs a second string, which is logged between
                        // markers; a lone Log.Info falls through to the unsupported branch.
                        Log.Info(Environment.NewLine + Environment.NewLine + "MESSAGE START:" + Environment.NewLine + Environment.NewLine +
                            messageList[msgIndex] + Environment.NewLine + Environment.NewLine + "MESSAGE END" + Environment.NewLine + Environment.NewLine);
                    }
                    //Create tray icon
                    else if (commandType == VALROLIO_SYS_TRAY_COMMAND_CREATE_ICON)
                    {
                        CreateNotifyIcon();
                    }
                    //Update license status
                    else if (commandType == VALROLIO_SYS_TRAY_COMMAND_NOTIFICATION && messageList.Count == 4)
                    {
                        // A four-string Notification is command, update kind, status type and
                        // value; kinds other than LicenseUpdate and SessionUpdate are ignored
                        // without a log line.
                        string notificationType = messageList[msgIndex++];
                        string statusUpdateType = messageList[msgIndex++];
                        string value = messageList[msgIndex];

                        if (notificationType.Equals("LicenseUpdate"))
                        {
                            ProcessLicenseStatusUpdate(statusUpdateType, value);
                        }
                        else if (notificationType.Equals("SessionUpdate"))
                        {
                            ProcessSessionStatusUpdate(statusUpdateType, value);
                        }
                    }
                    else if (commandType == VALROLIO_SYS_TRAY_COMMAND_NOTIFICATION && messageList.Count >= 5)
                    {
                        // Five or more strings are command, kind, requestor and message-box code,
                        // and strings after the code are ignored; a Notification with two or three
                        // strings reaches the unsupported branch.
                        string notificationType = messageList[msgIndex++];
                        string requestor = messageList[msgIndex++];
                        string messageBoxCode = messageList[msgIndex];

                        if (notificationType.Equals("MessageBox"))
                        {
                            DisplayMessageBox(messageBoxCode);
                        }

                    }
                    else
                    {
                        Log.Debug("Received unsupported message type: " + commandType);
                    }
                }
            }
            Log.Debug("ProcessMessage finished.");
        }

        /// <summary>
        /// Queues the update balloon 10 seconds out when software update is supported, the
        /// notification is not acknowledged, and the worker state is anything but UpToDate. It is
        /// called on session start and on a session logon, unlock or connect.
        /// </summary>
        private void RedisplaySoftwareUpdateNotification()
        {
            if (IsSoftwareUpdateSupported)
            {
                Log.Debug("Received PCoIPServerStart message. Notification acknowledged: " +
                          IsSoftwareUpdateNotificationAcknowledged() + "; update state: " + softwareUpdateFrame.UpdateWorker.State);
                if (!IsSoftwareUpdateNotificationAcknowledged()
                    && softwareUpdateFrame.UpdateWorker.State != SoftwareUpdateWorker.UpdateState.UpToDate)
                {
                    Log.Debug("Redisplaying software update available notification.");
                    ShowSoftwareUpdateNotification(10000);
                }
            }
        }

        /**************************************************************************************************************************
         * It is required to set the "Visible" member of the main Form to false, in order for the OnLoad function to function
         * properly.  It is possible to do this if you define the form to be visible with the visible attribute.  However it requires 
         * that something tells it to be visible and that something is the OnLoad function.  Thus a chicken and egg issue.
        **************************************************************************************************************************/
        protected override void OnLoad(EventArgs e)
        {
            this.Visible = false;

            // Keeps the hidden form off the taskbar; it is reached only through the tray icon.
            ShowInTaskbar = false;

            base.OnLoad(e);

            // Tabs for unsupported features are removed on load; CreateNotifyIcon leaves out their
            // menu items using the same flags.
            if (!IsLicensingSupported)
            {
                Log.Debug("Licensing is not supported.");
                tabControl.TabPages.Remove(licensingTab);
            }

            if (!IsSoftwareUpdateSupported)
            {
                Log.Debug("Software update is not supported.");
                tabControl.TabPages.Remove(softwareUpdateTab);
            }

            // For Mono, which does not show the page that takes a removed page's place.
            tabControl.SelectedTab.Show();
        }

        private void OnOpen(object sender, EventArgs e)
        {
            ShowInFront();
        }

        /// <summary>
        /// Marshals to the UI thread, shows the form, restores it from a minimized state and brings
        /// it to the front.
        /// </summary>
        private void ShowInFront()
        {
            GUIUtility.CallDelegateOnMainThread(this, () =>
            {
                this.Visible = true;
                WindowState = FormWindowState.Normal;
                this.Activate();
            });
        }

        /// <summary>
        /// Shuts down in order: signal the event-monitor thread, stop the notification timer, drop
        /// the config and session subscriptions, then give each background thread up to 1000 ms to
        /// end before aborting it. Errors from joining or aborting are logged, and the exit goes on
        /// to Application.Exit.
        /// </summary>
        private void OnExit(object sender, EventArgs e)
        {
            if (this.HasGui)
            {
                mWindowsEventMonitorDone.Set();
                mNotificationTimer.Stop();
                mNotificationTimer.Close();
                Config.Instance.ConfigChanged -= softwareUpdateFrame.RefreshSettings;

                SystemEvents.SessionSwitch -= new SessionSwitchEventHandler(HandleSessionSwitch);

                mListeningPipe = false;
                try
                {
                    mPipeThread.Join(1000);
                    if (mPipeThread.IsAlive)
                    {
                        mPipeThread.Abort();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error: " + ex.Message.Trim());
                }
                try
                {
                    mWindowsEventMonitorThread.Join(1000);
                    if (mWindowsEventMonitorThread.IsAlive)
                    {
                        mWindowsEventMonitorThread.Abort();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error: " + ex.Message.Trim());
                }
            }

            softwareUpdateFrame.Dispose();
            softwareUpdateFrame = null;

            Log.Info(Application.ProductName + " exited normally.");

            Application.Exit();
        }

        /// <summary>
        /// Always cancels the close, so the window's close button never ends the process.
        /// Visibility becomes true only when supportAppFrame.Cancel() returns false, and without a
        /// GUI the form is hidden. OnFormClosing lifts the cancel for an application exit call.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            bool cleanClose = false;

            if (HasGui)
            {
                cleanClose = supportAppFrame.Cancel() == false;
            }

            this.Visible = cleanClose;

            e.Cancel = true;
            base.OnClosing(e);
        }

        /// <summary>
        /// Application.Exit goes ahead even though OnClosing cancelled it: Mono raises Closing on
        /// that call as well, .NET raises only FormClosing.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.ApplicationExitCall)
            {
                e.Cancel = false;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Called from Dispose. When disposing a GUI instance, it hides and disposes the static
        /// tray icon and closes the monitor event, setting both to null so a second call does
        /// nothing.
        /// </summary>
        protected void CleanUp(bool disposing)
        {
            if (HasGui && disposing)
            {
                Log.Debug("Disposing TrayIcon...");
                lock (mTrayIconLock)
                {
                    if (mTrayIcon != null)
                    {
                        mTrayIcon.Visible = false;
                        mTrayIcon.Dispose();
                        mTrayIcon = null;
                    }

                    if (mWindowsEventMonitorDone != null)
                    {
                        mWindowsEventMonitorDone.Close();
                        mWindowsEventMonitorDone = null;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the form's support frame when the GUI exists; otherwise it constructs a separate
        /// SupportFrame, because a non-GUI instance never ran InitializeComponent.
        /// </summary>
        internal void CreateSupportFileCommandLine()
        {
            SupportFrame thisSupportFrame = null;
            if (HasGui)
            {
                thisSupportFrame = supportAppFrame;
            }
            else
            {
                thisSupportFrame = new SupportFrame(false);
            }
            thisSupportFrame.CreateSupportFile();
        }

        private static void AcknowledgeSoftwareUpdateNotification()
        {
            AcknowledgeSoftwareUpdateNotification(true);
        }

        /// <summary>
        /// Stores the flag in Config; false lets RedisplaySoftwareUpdateNotification queue the
        /// balloon again.
        /// </summary>
        private static void AcknowledgeSoftwareUpdateNotification(bool ack)
        {
            Config.Instance.SetValue<bool>(ConfigKey.AgentUpdateNotificationAcknowledged, ack);
        }

        /// <summary>
        /// Counts as acknowledged whenever automatic update checks are off, so no redisplay happens
        /// in that case.
        /// </summary>
        private static bool IsSoftwareUpdateNotificationAcknowledged()
        {
            return !Config.Instance.GetValue<bool>(ConfigKey.EnableAutoUpdateCheck) || Config.Instance.GetValue<bool>(ConfigKey.AgentUpdateNotificationAcknowledged);
        }

        /// <summary>
        /// The hook is bound to this process and thread, using the system's thread ID. The loop
        /// wakes once a second until OnExit sets the event, and the hook is then removed on the
        /// same thread.
        /// </summary>
        private void WindowsEventMonitorHandler()
        {
            // Held until the hook is removed, so the collector does not free the callback.
            WinEventDelegate callback = HandleWindowsEvent;
            // Flags 0 requests an out-of-context hook, and the event range covers only the
            // desktop-switch event.
            IntPtr hWinEventHook = NativeMethods.SetWinEventHook(NativeMethods.EVENT_SYSTEM_DESKTOPSWITCH, NativeMethods.EVENT_SYSTEM_DESKTOPSWITCH, IntPtr.Zero,
                                                   callback, Process.GetCurrentProcess().Id, NativeMethods.GetCurrentThreadId(), 0);

            while (!mWindowsEventMonitorDone.WaitOne(1000))
            {
            };

            NativeMethods.UnhookWinEvent(hWinEventHook);
            GC.KeepAlive(callback);
        }

        /// <summary>
        /// Only logs the event ID; a desktop switch has no other effect.
        /// </summary>
        private void HandleWindowsEvent(IntPtr hWinEventHook, uint event_id, IntPtr hwnd, int idObject, int idChild, uint dwEventThread, uint dwmsEventTime)
        {
            Log.Debug("HandleWindowsEvent: event_id: " + event_id);
        }

        /// <summary>
        /// Passes the count from a SessionCount pipe message on to licensingFrame.
        /// </summary>
        private void SessionCountChangedHandler(object sender, NotificationHandlers.SessionCountEventArgs e)
        {
            Log.Debug("Session count changed: " + e.Count);
            licensingFrame.OnSessionCountChanged(e.Count);
        }

        /// <summary>
        /// A session start may redisplay the unacknowledged update balloon, and it marks a session
        /// as active for the stale-license rule in ProcessLicenseStatusUpdate.
        /// </summary>
        private void SessionStartedHandler(object sender, EventArgs e)
        {
            Log.Debug("Session started.");
            RedisplaySoftwareUpdateNotification();
            mPCoIPSessionActive = true;
        }

        /// <summary>
        /// Lets licensingFrame react to the end of the session and clears the active flag, so later
        /// stale reports can set Unknown again.
        /// </summary>
        private void SessionEndedHandler(object sender, EventArgs e)
        {
            Log.Debug("Session ended.");
            licensingFrame.OnSessionEnded();
            mPCoIPSessionActive = false;
        }

        /// <summary>
        /// Runs after UpdateConfiguration returns; the frame's RefreshSettings starts listening to
        /// Config changes only from then on, and OnExit removes the subscription.
        /// </summary>
        void mConfigUpdateWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Log.Debug("Configuration update completed.");
            Config.Instance.ConfigChanged += softwareUpdateFrame.RefreshSettings;
        }

        void mConfigUpdateWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            UpdateConfiguration();
        }

        /// <summary>
        /// Maps mAgentType to a fixed display name. Any other value gets the default name,
        /// including null when the constructor ran without a GUI and never set mAgentType.
        /// </summary>
        private string GetAgentProductName()
        {
            switch (mAgentType)
            {
                case "standard":
                    return "Anyware Standard Agent";
                case "graphics":
                    return "Anyware Graphics Agent";
                case "hostcard":
                    return "Northwind Host Software";
                default:
                    return "Northwind Anyware";
            }
        }

        /// <summary>
        /// Returns false as written, so the software update branches of the constructor, the tray
        /// menu, RedisplaySoftwareUpdateNotification and OnLoad take their not-supported paths.
        /// </summary>
        private bool IsSoftwareUpdateSupported
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// False when the configured host platform equals either of two marketplace names, compared
        /// without case; any other value counts as supported.
        /// </summary>
        private bool IsLicensingSupported
        {
            get
            {
                string hostPlatform = Config.Instance.GetValue<string>(ConfigKey.HostPlatform);
                return !hostPlatform.Equals("AWS marketplace", StringComparison.OrdinalIgnoreCase) &&
                       !hostPlatform.Equals("Google marketplace", StringComparison.OrdinalIgnoreCase);
            }
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Builds the tab control and its pages between SuspendLayout and ResumeLayout. The form
        /// Icon loaded from resources is what CreateNotifyIcon scales for the tray, and the
        /// licensing and update pages get Enter handlers that refresh status or acknowledge the
        /// update notification.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ValrolioSysTray));
            this.tabControl = new System.Windows.Forms.TabControl();
            this.settingsTab = new System.Windows.Forms.TabPage();
            this.settingsFrame = new Valrolio.SettingsFrame();
            this.licensingTab = new System.Windows.Forms.TabPage();
            this.licensingFrame = new Valrolio.LicensingFrame();
            this.softwareUpdateTab = new System.Windows.Forms.TabPage();
            this.softwareUpdateFrame = new Valrolio.SoftwareUpdateFrame();
            this.supportTab = new System.Windows.Forms.TabPage();
            this.supportAppFrame = new Valrolio.SupportFrame();
            this.tabControl.SuspendLayout();
            this.settingsTab.SuspendLayout();
            this.licensingTab.SuspendLayout();
            this.softwareUpdateTab.SuspendLayout();
            this.supportTab.SuspendLayout();
            this.SuspendLayout();
            this.tabControl.Controls.Add(this.licensingTab);
            this.tabControl.Controls.Add(this.softwareUpdateTab);
            this.tabControl.Controls.Add(this.supportTab);

            this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl.Location = new System.Drawing.Point(0, 0);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(554, 512);
            this.tabControl.TabIndex = 0;

            this.settingsTab.Controls.Add(this.settingsFrame);
            this.settingsTab.Location = new System.Drawing.Point(4, 23);
            this.settingsTab.Name = "settingsTab";
            this.settingsTab.Padding = new System.Windows.Forms.Padding(3);
            this.settingsTab.Size = new System.Drawing.Size(546, 485);
            this.settingsTab.TabIndex = 2;
            this.settingsTab.Text = "Settings";
            this.settingsTab.UseVisualStyleBackColor = true;

            this.settingsFrame.Dock = System.Windows.Forms.DockStyle.Fill;
            this.settingsFrame.Location = new System.Drawing.Point(3, 3);
            this.settingsFrame.Name = "settingsFrame";
            this.settingsFrame.Size = new System.Drawing.Size(540, 479);
            this.settingsFrame.TabIndex = 0;

            this.licensingTab.Controls.Add(this.licensingFrame);
            this.licensingTab.Location = new System.Drawing.Point(4, 23);
            this.licensingTab.Name = "licensingTab";
            this.licensingTab.Padding = new System.Windows.Forms.Padding(3);
            this.licensingTab.Size = new System.Drawing.Size(546, 485);
            this.licensingTab.TabIndex = 1;
            this.licensingTab.Text = "Licensing";
            this.licensingTab.UseVisualStyleBackColor = true;
            this.licensingTab.Enter += new EventHandler(this.OnLicensingTabEnter);

            this.licensingFrame.Dock = System.Windows.Forms.DockStyle.Fill;
            this.licensingFrame.Location = new System.Drawing.Point(3, 3);
            this.licensingFrame.Name = "licensingFrame";
            this.licensingFrame.Size = new System.Drawing.Size(540, 479);
            this.licensingFrame.TabIndex = 0;

            this.softwareUpdateTab.Controls.Add(this.softwareUpdateFrame);
            this.softwareUpdateTab.Location = new System.Drawing.Point(4, 23);
            this.softwareUpdateTab.Name = "softwareUpdateTab";
            this.softwareUpdateTab.Padding = new System.Windows.Forms.Padding(3);
            this.softwareUpdateTab.Size = new System.Drawing.Size(546, 485);
            this.softwareUpdateTab.TabIndex = 3;
            this.softwareUpdateTab.Text = "Updates";
            this.softwareUpdateTab.UseVisualStyleBackColor = true;
            this.softwareUpdateTab.Enter += new EventHandler(this.OnSoftwareUpdateTabEnter);

            this.softwareUpdateFrame.Location = new System.Drawing.Point(0, 0);
            this.softwareUpdateFrame.MinimumSize = new System.Drawing.Size(475, 150);
            this.softwareUpdateFrame.Name = "softwareUpdateFrame";
            this.softwareUpdateFrame.Size = new System.Drawing.Size(534, 424);
            this.softwareUpdateFrame.TabIndex = 0;

            this.supportTab.Controls.Add(this.supportAppFrame);
            this.supportTab.Location = new System.Drawing.Point(4, 23);
            this.supportTab.Name = "supportTab";
            this.supportTab.Padding = new System.Windows.Forms.Padding(3);
            this.supportTab.Size = new System.Drawing.Size(546, 485);
            this.supportTab.TabIndex = 0;
            this.supportTab.Text = "Support";
            this.supportTab.UseVisualStyleBackColor = true;

            this.supportAppFrame.Dock = System.Windows.Forms.DockStyle.Fill;
            this.supportAppFrame.HasGui = false;
            this.supportAppFrame.Location = new System.Drawing.Point(3, 3);
            this.supportAppFrame.Name = "supportAppFrame";
            this.supportAppFrame.Size = new System.Drawing.Size(540, 479);
            this.supportAppFrame.TabIndex = 0;

            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(554, 512);
            this.Controls.Add(this.tabControl);
            this.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(570, 550 );
            this.MinimumSize = new System.Drawing.Size(570, 550 );
            this.Name = "ValrolioSysTray";
            this.Text = "PCoIP Control Panel";

            this.tabControl.ResumeLayout(false);
            this.settingsTab.ResumeLayout(false);
            this.licensingTab.ResumeLayout(false);
            this.softwareUpdateTab.ResumeLayout(false);
            this.supportTab.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Releases the tray icon and the monitor event through CleanUp before the designer
        /// container and the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // User Resources
            this.CleanUp(disposing);

            // Windows Designer Resources
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Entering the Licensing tab asks licensingFrame to refresh the license status.
        /// </summary>
        private void OnLicensingTabEnter(object sender, EventArgs e)
        {
            licensingFrame.RefreshLicenseStatus();
        }

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TabControl tabControl;
        private System.Windows.Forms.TabPage supportTab;
        private System.Windows.Forms.TabPage licensingTab;
        private SupportFrame supportAppFrame;
        private System.Windows.Forms.TabPage settingsTab;
        private SettingsFrame settingsFrame;
        private LicensingFrame licensingFrame;
        private System.Windows.Forms.TabPage softwareUpdateTab;
        private SoftwareUpdateFrame softwareUpdateFrame;
    }
}
