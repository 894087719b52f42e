/*
 * End-to-end tests that start the built program as a separate process through stubs/start. They
 * judge it by its standard output, its log file, the windows on the display and the zip it writes.
 * WithTray starts it with no config path as the standard agent type and waits for the tray-icon
 * line. After the check, it ends the program with an agent Exit message and kills it if that fails
 * within twenty seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace Valrolio.Tests
{
    /// <summary>
    /// The built program, started by stubs/start.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Starts the tray program, waits for its tray icon, runs check with its output, and ends
        /// it.
        /// </summary>
        private static void WithTray(Action<Process, string> check)
        {
            var output = new StringBuilder();
            using (Process program = TestHost.Start(output, "NoConfig", "standard"))
            {
                try
                {
                    // The full output becomes the failure message, so a failed start shows what
                    // the program printed.
                    Assert.True(TestHost.WaitFor(() => TestHost.Text(output).Contains("Tray icon created and displayed.")), TestHost.Text(output));
                    check(program, TestHost.Text(output));
                }
                finally
                {
                    // A check such as the exit test may already have ended the program.
                    if (!program.HasExited)
                    {
                        TestHost.Agent("Exit");
                        if (!program.WaitForExit(20000))
                        {
                            program.Kill();
                        }
                    }
                }
            }
        }

        [Fact]
        public void StartLogsAndWaitsForTheAgentWithTheTrayIcon()
        {
            WithTray((program, output) =>
            {
                Assert.Contains("Waiting for pipe connection...", output);
                Assert.DoesNotContain("Licensing is not supported.", output);
                // Exactly one visible window must match, so a leftover second copy of the main
                // window also fails.
                Assert.Single(TestHost.ShownWindows("^PCoIP Control Panel$"));
                // The log file is found by the process id written in hex in its name.
                string log = TestHost.LogOf(program.Id);
                Assert.Contains("PCoIP Control Panel", log);
                Assert.Contains("Process ID: " + program.Id, log);
            });
        }

        [Fact]
        public void MarketplaceHostStartsWithoutTheLicensingTab()
        {
            // Set before the start, because the startup output is expected to reflect it.
            TestHost.SetAgentValue("pcoip.host_platform", "AWS marketplace");
            try
            {
                WithTray((program, output) =>
                {
                    Assert.Contains("Licensing is not supported.", output);
                    Assert.DoesNotContain("Checking license...", output);
                    // The Support page takes the removed page's place; its button is shown.
                    Assert.Single(TestHost.ShownWindows("^&Create...$"));
                });
            }
            finally
            {
                TestHost.SetAgentValue("pcoip.host_platform", null);
            }
        }

        [Fact]
        public void ExitMessageEndsTheProgram()
        {
            // The exit runs on the window's thread, so the agent sends it once the tray is up.
            WithTray((program, output) =>
            {
                Assert.Equal(0, TestHost.Agent("Exit"));
                Assert.True(program.WaitForExit(20000), "the program did not end");
                Assert.Contains("PCoIP Control Panel exited normally.", TestHost.LogOf(program.Id));
            });
        }

        [Fact]
        public void SupportBundleFromTheCommandLine()
        {
            var output = new StringBuilder();
            using (Process program = TestHost.Start(output, "-supportbundle"))
            {
                // The bundle gets up to three minutes. The untimed WaitForExit then lets the
                // redirected output finish draining before it is read.
                Assert.True(program.WaitForExit(180000), "the bundle was not finished");
                program.WaitForExit();
                // Single fails if no line, or more than one line, names a zip in the Support data
                // folder.
                string bundle = TestHost.Text(output).Split('\n').Select(l => l.Trim())
                    .Single(l => l.StartsWith(Utility.GetValrolioDataFolder("Support")) && l.EndsWith(".zip"));
                Assert.StartsWith("supportbundle-agent-", Path.GetFileName(bundle));
                using (ZipArchive zip = ZipFile.OpenRead(bundle))
                {
                    Assert.Contains(zip.Entries, e => e.Name == "PCoIPSupport_Log.txt");
                    Assert.Contains(zip.Entries, e => e.Name == Path.GetFileName(TestHost.LogFileOf(program.Id)));
                }
                Assert.DoesNotContain("explorer:", TestHost.Text(output));
            }
        }
    }
}
