/*
 * Exercises a running tray application through a shared Tray fixture: tests send named commands
 * and notifications with tray.Send, read UI state by running lambdas on the UI thread with
 * tray.OnUi, and inspect private form fields through TestHost. Where an effect shows up later,
 * checks poll with TestHost.WaitFor instead of asserting at once. The marketplace test restores
 * the host platform and rebuilds the icon, so later tests in the collection see the two-entry menu
 * again.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Valrolio.Licensing;
using Valrolio.Properties;
using Xunit;

namespace Valrolio.Tests
{
    /// <summary>
    /// xUnit runs tests in one collection one after another, so these tests share the injected tray
    /// without overlapping.
    /// </summary>
    [Collection("Tray")]
    public class TrayTests
    {
        private readonly Tray tray;

        public TrayTests(Tray tray)
        {
            this.tray = tray;
        }

        private string[] MenuEntries()
        {
            // Tray.Icon is read again on each call because CreateIcon swaps in a new icon, and
            // menu items must be read on the UI thread.
            return tray.OnUi(() => Tray.Icon.ContextMenu.MenuItems.Cast<MenuItem>().Select(m => m.Text).ToArray());
        }

        private object Current()
        {
            // The balloon being shown right now; null means no balloon is up.
            return TestHost.Field<object>(tray.Form, "mCurrNotification");
        }

        [Fact]
        public void StartShowsTheTrayIconWithLicensingAndSupport()
        {
            // The default menu holds exactly these two entries, in this order.
            Assert.Equal(new[] { Resources.LicensingTab, Resources.SupportTab }, MenuEntries());
            Assert.True(tray.OnUi(() => Tray.Icon.Visible));
            Assert.Contains(tray.Get<TabPage>("licensingTab"), tray.OnUi(() => tray.Get<TabControl>("tabControl").TabPages.Cast<TabPage>().ToArray()));
        }

        [Fact]
        public void MarketplaceHostLeavesLicensingOutOfTheMenu()
        {
            // The config picks the agent value up later, so the test waits for it before
            // rebuilding the icon.
            TestHost.SetAgentValue("pcoip.host_platform", "AWS marketplace");
            try
            {
                Assert.True(TestHost.WaitFor(() => Config.Instance.GetValue<string>(ConfigKey.HostPlatform) == "AWS marketplace"));
                // The menu is built when the icon is created, so the new platform only shows after
                // CreateIcon.
                tray.Send("CreateIcon");
                Assert.True(TestHost.WaitFor(() => MenuEntries().SequenceEqual(new[] { Resources.SupportTab })));
            }
            finally
            {
                // Clearing the value makes the config read back an empty string; the icon is then
                // rebuilt so both entries return for later tests.
                TestHost.SetAgentValue("pcoip.host_platform", null);
                Assert.True(TestHost.WaitFor(() => Config.Instance.GetValue<string>(ConfigKey.HostPlatform) == ""));
                tray.Send("CreateIcon");
                Assert.True(TestHost.WaitFor(() => MenuEntries().Length == 2));
            }
        }

        [Fact]
        public void LogMessageIsWrittenToTheLogFile()
        {
            // A fresh Guid makes the text unique, so the match cannot hit an entry written by an
            // earlier run or test.
            string text = "some text " + Guid.NewGuid();
            tray.Send("Log.Info", text);
            string log = TestHost.LogOf(Process.GetCurrentProcess().Id);
            // Escaping the text keeps the Guid and spaces literal, and \s+ lets the markers sit on
            // separate lines from the message.
            Assert.Matches("MESSAGE START:\\s+" + Regex.Escape(text) + "\\s+MESSAGE END", log);
        }

        [Fact]
        public void CreateIconReplacesTheTrayIcon()
        {
            // The old icon is kept so the test can check it was both replaced and hidden.
            NotifyIcon old = Tray.Icon;
            tray.Send("CreateIcon");
            Assert.True(TestHost.WaitFor(() => Tray.Icon != old));
            Assert.False(tray.OnUi(() => old.Visible));
            Assert.True(tray.OnUi(() => Tray.Icon.Visible));
        }

        [Fact]
        public void NoLicenseShowsABalloonThatOpensTheLicensingTab()
        {
            var tabs = tray.Get<TabControl>("tabControl");
            // Hiding the form and selecting another tab makes the click's effect visible: the form
            // must reappear on the licensing tab.
            tray.OnUi(() => { tray.Form.Visible = false; tabs.SelectTab("supportTab"); });

            // The arguments are category, update type and day count; NoLicense is the case that
            // queues a balloon.
            tray.Send("Notification", "LicenseUpdate", "NoLicense", "0");
            Assert.True(TestHost.WaitFor(() => Current() != null), "no balloon");
            Assert.Equal(string.Format(Resources.BalloonLicensingMessageNotFound, "Anyware Standard Agent"), TestHost.Field<string>(Current(), "caption"));

            // Raises the balloon click directly, which must show the form, select licensing and
            // clear the current balloon.
            tray.OnUi(() => TestHost.Call(Tray.Icon, "OnBalloonTipClicked", EventArgs.Empty));
            Assert.True(tray.OnUi(() => tray.Form.Visible && tabs.SelectedTab == tray.Get<TabPage>("licensingTab")));
            Assert.Null(Current());
        }

        [Fact]
        public void StatusNoticesSetTheLicensingStatusWithoutBalloon()
        {
            // The same LicenseStatus instance is changed in place, so State can be checked right
            // after each Send.
            LicenseStatus status = tray.Licensing.LicenseStatus;
            var label = tray.Control<Label>(tray.Licensing, "licenseStatusLabel");

            tray.Send("Notification", "LicenseUpdate", "ValidLicense", "0");
            Assert.Equal(LicenseStatus.LicenseState.Valid, status.State);
            Assert.True(TestHost.WaitFor(() => tray.OnUi(() => label.Text) == string.Format(Resources.LicensingValidLicense, "Anyware Standard Agent")));

            tray.Send("Notification", "LicenseUpdate", "ExpiringLicense", "30");
            Assert.Equal(LicenseStatus.LicenseState.Valid, status.State);
            Assert.Equal(30, status.DaysUntilExpiry);
            // The expiring text shows the date now plus the day count, e.g. 30 days from today.
            string expiry = string.Format(Resources.BalloonLicensingMessageExpiring, DateTime.Now.AddDays(30).ToLongDateString());
            Assert.True(TestHost.WaitFor(() => tray.OnUi(() => label.Text) == expiry));

            tray.Send("Notification", "LicenseUpdate", "GraceLicense", "5");
            Assert.Equal(LicenseStatus.LicenseState.Grace, status.State);
            Assert.Equal(5, status.DaysUntilExpiry);

            tray.Send("Notification", "LicenseUpdate", "LicensePending", "0");
            Assert.Equal(LicenseStatus.LicenseState.Pending, status.State);
            Assert.True(TestHost.WaitFor(() => tray.OnUi(() => label.Text) == Resources.LicensingUpdatingStatus));

            // Stale information with no session: the status is reset and checked again.
            tray.Send("Notification", "LicenseUpdate", "StaleLicense", "0");
            // The reset and the new check finish after Send returns, so the test polls.
            Assert.True(TestHost.WaitFor(() => status.State == LicenseStatus.LicenseState.NoLicense));

            Assert.Null(Current());
            // None of these status notices leaves a balloon shown or queued.
            Assert.Empty(TestHost.Field<System.Collections.IList>(tray.Form, "mNotificationQueue"));
        }

        [Fact]
        public void UnknownOrIncompleteNoticesChangeNothing()
        {
            LicenseStatus status = tray.Licensing.LicenseStatus;
            tray.Send("Notification", "LicenseUpdate", "ValidLicense", "0");
            // LastUpdate is kept to prove the ignored notices below do not touch the status.
            DateTime changed = status.LastUpdate;

            // An unknown type, an empty day count and an empty session count should each only
            // write a log line.
            tray.Send("Notification", "LicenseUpdate", "SurplusLicense", "1");
            tray.Send("Notification", "LicenseUpdate", "GraceLicense", "");
            tray.Send("Notification", "SessionUpdate", "SessionCount", "");

            Assert.Equal(LicenseStatus.LicenseState.Valid, status.State);
            Assert.Equal(changed, status.LastUpdate);
            string log = TestHost.LogOf(Process.GetCurrentProcess().Id);
            Assert.Contains("Unrecognized license status update type: SurplusLicense", log);
            Assert.Contains("Missing expiring license day count in update message.", log);
            Assert.Contains("Missing active session count in update message.", log);
            Assert.Null(Current());
        }

        [Fact]
        public void SessionNoticesResetAndCheckTheLicensingStatus()
        {
            LicenseStatus status = tray.Licensing.LicenseStatus;
            tray.Send("Notification", "LicenseUpdate", "ValidLicense", "0");

            // A session count above zero keeps the status; a count of zero resets it.
            tray.Send("Notification", "SessionUpdate", "SessionCount", "1");
            Assert.Equal(LicenseStatus.LicenseState.Valid, status.State);
            tray.Send("Notification", "SessionUpdate", "SessionCount", "0");
            Assert.True(TestHost.WaitFor(() => status.State == LicenseStatus.LicenseState.NoLicense));

            // During a session stale information keeps the status; its end resets it.
            tray.Send("Notification", "LicenseUpdate", "ValidLicense", "0");
            tray.Send("Notification", "SessionUpdate", "SessionStarted", "0");
            tray.Send("Notification", "LicenseUpdate", "StaleLicense", "0");
            Assert.Equal(LicenseStatus.LicenseState.Valid, status.State);
            tray.Send("Notification", "SessionUpdate", "SessionEnded", "0");
            Assert.True(TestHost.WaitFor(() => status.State == LicenseStatus.LicenseState.NoLicense));
        }

        [Fact]
        public void OnlyAeroDisabledShowsAMessageBox()
        {
            tray.Send("Notification", "MessageBox", "agent", "DevTapFlipError", "x");
            // Proving that no box opens needs a fixed wait, since polling can only detect
            // something appearing.
            System.Threading.Thread.Sleep(500);
            Assert.Null(tray.OpenForm(Resources.AeroMessageBoxTitle));

            tray.Send("Notification", "MessageBox", "agent", "AeroDisabled", "x");
            Assert.True(TestHost.WaitFor(() => tray.OpenForm(Resources.AeroMessageBoxTitle) != null), "no message box");
            Form box = tray.OpenForm(Resources.AeroMessageBoxTitle);
            // The box is closed on the UI thread, then the test waits until it is gone.
            tray.OnUi(() => box.Close());
            Assert.True(TestHost.WaitFor(() => tray.OpenForm(Resources.AeroMessageBoxTitle) == null));
        }
    }
}
