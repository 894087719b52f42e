/*
 * UI tests for the Support tab on the shared tray window, plus one test of ProcessLauncher alone.
 * The constructor shows the Support tab and deletes the record of Explorer calls, so each test
 * sees only the calls it causes. Bundles lets a test find the zip its click added. Idle reports
 * that a run has ended and the button is back to its create text and enabled.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Valrolio.Properties;
using Xunit;

namespace Valrolio.Tests
{
    [Collection("Tray")]
    public class SupportTests
    {
        private readonly Tray tray;
        private readonly Button create;
        private readonly string supportFolder = Utility.GetValrolioDataFolder("Support");

        public SupportTests(Tray tray)
        {
            this.tray = tray;
            create = tray.Control<Button>(tray.Support, "createSupportFileButton");
            tray.OnUi(() => { tray.Form.Visible = true; tray.Get<TabControl>("tabControl").SelectTab("supportTab"); });
            File.Delete(TestHost.OpenedFile);
        }

        private string[] Bundles()
        {
            // A missing folder counts as no bundles.
            return Directory.Exists(supportFolder) ? Directory.GetFiles(supportFolder, "supportbundle-agent-*.zip") : new string[0];
        }

        private bool Idle()
        {
            return tray.OnUi(() => create.Text == Resources.SupportCreateSupportFileButtonCreate && create.Enabled);
        }

        [Fact]
        public void CreateSupportFileShowsProgressAndSelectsTheBundle()
        {
            string[] before = Bundles();
            var progress = tray.Control<ProgressBar>(tray.Support, "progressBar");
            bool progressShown = false;

            tray.OnUi(() => create.PerformClick());
            Assert.True(TestHost.WaitFor(() =>
            {
                // Progress is sampled on every poll and kept with |=, since the bar may be hidden
                // again once the run ends.
                progressShown |= tray.OnUi(() => progress.Visible && progress.Value > 0);
                return TestHost.Opened().Contains("/Select, ");
            }, 120000), "Explorer was not asked to select the bundle");

            string bundle = Bundles().Except(before).Single();
            Assert.Contains("/Select, " + bundle, TestHost.Opened());
            Assert.True(progressShown);
            using (ZipArchive zip = ZipFile.OpenRead(bundle))
            {
                Assert.Contains(zip.Entries, e => e.Name == "PCoIPSupport_Log.txt");
            }
            Assert.True(TestHost.WaitFor(Idle));
        }

        [Fact]
        public void CancelDuringARunDeletesThePartialBundle()
        {
            // A large log file keeps the run zipping long enough to be cancelled.
            string large = Path.Combine(Utility.ApplicationLogFolder, "large-" + Guid.NewGuid() + ".log");
            // 64 << 20 is 67,108,864 seeded random bytes. Random data barely compresses, which
            // keeps the zip step busy.
            var data = new byte[64 << 20];
            new Random(1).NextBytes(data);
            File.WriteAllBytes(large, data);
            try
            {
                string[] before = Bundles();
                tray.OnUi(() => create.PerformClick());
                Assert.True(TestHost.WaitFor(() => Bundles().Except(before).Any(), 120000), "no bundle was started");
                string bundle = Bundles().Except(before).Single();

                // BeginInvoke, not OnUi: this click opens a modal confirmation, and a blocking
                // Invoke would not return until it closed.
                tray.Form.BeginInvoke((MethodInvoker)(() => create.PerformClick()));
                Assert.True(TestHost.WaitFor(() => tray.OpenForm(Resources.SupportExitWarningTitle) != null), "no confirmation");
                Form confirmation = tray.OpenForm(Resources.SupportExitWarningTitle);
                tray.OnUi(() => confirmation.DialogResult = DialogResult.Yes);

                Assert.True(TestHost.WaitFor(() => !File.Exists(bundle)), "the partial bundle stayed");
                Assert.True(TestHost.WaitFor(Idle));
                Assert.DoesNotContain("/Select, ", TestHost.Opened());
            }
            finally
            {
                File.Delete(large);
            }
        }

        [Fact]
        public void ToolThatOutrunsItsTimeoutIsEnded()
        {
            string pidFile = Path.GetTempFileName();
            // The shell writes its own pid to the file, then exec turns that same process into
            // sleep.
            var launcher = new ProcessLauncher("/bin/sh", "-c \"echo $$ > '" + pidFile + "'; exec sleep 60\"");
            // False because sleep 60 outlasts the 2000 ms wait.
            Assert.False(launcher.AsyncInvokeAndWait(2000));
            string stat = "/proc/" + File.ReadAllText(pidFile).Trim() + "/stat";
            File.Delete(pidFile);
            // Ended means the /proc entry is gone or its state field shows Z, a process that
            // exited but is not yet reaped.
            Assert.True(TestHost.WaitFor(() => !File.Exists(stat) || File.ReadAllText(stat).Contains(") Z "), 5000), "the tool still runs");
        }

        [Fact]
        public void SupportLinkOpensTheConfiguredLink()
        {
            tray.OnUi(() => TestHost.Call(tray.Support, "supportLinkLabel_LinkClicked", null, null));
            string link = Config.Instance.GetValue<string>(ConfigKey.SupportLink);
            Assert.True(TestHost.WaitFor(() => TestHost.Opened().Contains(link)));
        }
    }
}
