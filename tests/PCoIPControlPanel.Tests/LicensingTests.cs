/*
 * UI tests for the Licensing tab, run against the single tray window shared by the "Tray"
 * collection. Controls are reached by private field name, and every read or click goes through
 * tray.OnUi so it runs on the window's thread. Agent messages go through tray.Send, which returns
 * once the tray has logged handling them. Since the window is shared, each test first drives the
 * tab into the state it needs.
 */
using System;
using System.Windows.Forms;
using Valrolio.Licensing;
using Valrolio.Properties;
using Xunit;

namespace Valrolio.Tests
{
    [Collection("Tray")]
    public class LicensingTests
    {
        private readonly Tray tray;
        private readonly TextBox code;
        private readonly Label error;

        public LicensingTests(Tray tray)
        {
            this.tray = tray;
            // xUnit builds a new instance per test, but the tray and these controls are the same
            // objects each time.
            code = tray.Control<TextBox>(tray.Licensing, "registrationCodeTextBox");
            error = tray.Control<Label>(tray.Licensing, "licenseRegistrationErrorLabel");
        }

        private bool RegistrationShown()
        {
            return tray.OnUi(() => tray.Control<GroupBox>(tray.Licensing, "licenseRegistrationGroupBox").Visible);
        }

        /// <summary>
        /// Shows the Licensing tab with its registration form, as after a check that found no
        /// licence.
        /// </summary>
        private void ShowRegistration()
        {
            tray.OnUi(() => { tray.Form.Visible = true; tray.Get<TabControl>("tabControl").SelectTab("licensingTab"); });
            tray.Send("Notification", "SessionUpdate", "SessionCount", "0");
            Assert.True(TestHost.WaitFor(() => tray.Licensing.LicenseStatus.State == LicenseStatus.LicenseState.NoLicense && RegistrationShown()));
        }

        private string Register(string registrationCode, string proxyAddress = null, string proxyPort = null)
        {
            return tray.OnUi(() =>
            {
                // The Enter handler is private, so it is invoked by reflection before the code is
                // typed, as focus would do.
                TestHost.Call(tray.Licensing, "registrationCodeTextBox_Enter", code, EventArgs.Empty);
                code.Text = registrationCode;
                tray.Control<CheckBox>(tray.Licensing, "useProxyCheckBox").Checked = proxyAddress != null;
                tray.Control<TextBox>(tray.Licensing, "proxyAddressTextBox").Text = proxyAddress ?? "";
                tray.Control<TextBox>(tray.Licensing, "proxyPortTextBox").Text = proxyPort ?? "";
                tray.Control<Button>(tray.Licensing, "registerButton").PerformClick();
                // Null means no error label is shown, so the form accepted the input for
                // submission.
                return error.Visible ? error.Text : null;
            });
        }

        [Fact]
        public void OpeningLicensingFromTheTrayMenuChecksTheLicence()
        {
            var label = tray.Control<Label>(tray.Licensing, "licenseStatusLabel");
            tray.OnUi(() => tray.Get<TabControl>("tabControl").SelectTab("supportTab"));
            // The valid-licence message first hides the registration form, so the menu click below
            // has a visible change to wait for.
            tray.Send("Notification", "LicenseUpdate", "ValidLicense", "0");
            Assert.True(TestHost.WaitFor(() => !RegistrationShown()));

            tray.OnUi(() => Tray.Icon.ContextMenu.MenuItems[0].PerformClick());

            Assert.True(TestHost.WaitFor(() => tray.Licensing.LicenseStatus.State == LicenseStatus.LicenseState.NoLicense));
            Assert.True(TestHost.WaitFor(() => tray.OnUi(() => label.Text) == Resources.BalloonLicensingMessageNotFound && RegistrationShown()));
            Assert.True(tray.OnUi(() => tray.Form.Visible));
        }

        [Fact]
        public void RegistrationRefusesIncompleteInput()
        {
            ShowRegistration();

            tray.OnUi(() => { code.Text = ""; TestHost.Call(tray.Licensing, "registrationCodeTextBox_Leave", code, EventArgs.Empty); });
            Assert.Equal(Resources.LicensingRegistrationCodeError, tray.OnUi(() =>
            {
                tray.Control<Button>(tray.Licensing, "registerButton").PerformClick();
                return error.Text;
            }));
            Assert.Equal(Resources.LicensingRegistrationCodeError, Register(""));
            // The address carries its own port suffix and is refused; the next case has a
            // non-numeric port instead.
            Assert.Equal(Resources.LicensingProxyAddressError, Register("ABC123", "proxy.example:8080", "8080"));
            Assert.Equal(Resources.LicensingProxyPortError, Register("ABC123", "proxy.example", "80a"));
        }

        [Fact]
        public void WellFormedCodeIsRejectedByTheRegisterScript()
        {
            ShowRegistration();

            // The form's own checks pass. Rejection arrives later from the register script, hence
            // the wait, and the code box stays enabled for another try.
            Assert.Null(Register("ABC123", "http://proxy.example", "8080"));
            Assert.True(TestHost.WaitFor(() => tray.OnUi(() => error.Visible && error.Text == Resources.LicensingRegistrationErrorBadLicenseCode)));
            Assert.True(tray.OnUi(() => code.Enabled));
        }

        [Fact]
        public void PurchaseNowOpensTheStore()
        {
            tray.OnUi(() => TestHost.Call(tray.Licensing, "buyNowLinkLabel_LinkClicked", null, null));
            // The Explorer on PATH is a script that appends its arguments to OpenedFile, so the
            // wait reads that file for the store address.
            Assert.True(TestHost.WaitFor(() => TestHost.Opened().Contains("https://store.example/workforce-computing/digital-workspaces.html")));
        }
    }
}
