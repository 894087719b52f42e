/*
 * Tests the configuration items, Config's registry reads and writes, the network time reader and
 * licence-status events. Registry tests first run TestHost's static setup, which creates the agent
 * key and sets the working directory. They write values with SetAgentValue and poll with WaitFor
 * until Config.Instance sees them. Each test restores the registry in finally. The item tests call
 * per-key converters directly to pin their fallback rules. The time test points private static
 * server fields at a local listener.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Valrolio.Licensing;
using Xunit;

namespace Valrolio.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void SettingsWrittenWhileRunningReachTheConfig()
        {
            // Must run before Config.Instance is first touched, so the registry key and working
            // directory exist when the config is built.
            RuntimeHelpers.RunClassConstructor(typeof(TestHost).TypeHandle);
            Config config = Config.Instance;
            string link = "https://support.example/" + Guid.NewGuid();
            try
            {
                TestHost.SetAgentValue("SupportLink", link);
                // Config notices the change by itself, so the test polls for up to five seconds.
                // The unique link keeps a value left by an earlier run from matching.
                Assert.True(TestHost.WaitFor(() => config.GetValue<string>(ConfigKey.SupportLink) == link, 5000));
            }
            finally
            {
                // Null deletes the value rather than writing an empty string.
                TestHost.SetAgentValue("SupportLink", null);
            }
        }

        [Fact]
        public void SettingsAreWrittenUnderTheNameTheyAreReadBy()
        {
            RuntimeHelpers.RunClassConstructor(typeof(TestHost).TypeHandle);
            try
            {
                Config.Instance.SetValue(ConfigKey.HostPlatform, "on-premises");
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(TestHost.AgentKey))
                {
                    Assert.Equal("on-premises", key.GetValue("pcoip.host_platform"));
                }
            }
            finally
            {
                TestHost.SetAgentValue("pcoip.host_platform", null);
                // Waits until Config has seen the deletion, so a later test does not read a stale
                // platform. An absent value reads back as empty.
                TestHost.WaitFor(() => Config.Instance.GetValue<string>(ConfigKey.HostPlatform) == "", 5000);
            }
        }

        [Fact]
        public void TimeIsReadFromAServerThatAnswersAfterTheConnection()
        {
            // Port 0 lets the OS choose a free port, which is then copied into SERVER_PORT.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var server = new Thread(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    // The delay separates the accepted connection from the reply, so a single
                    // immediate read would find no data.
                    Thread.Sleep(300);
                    byte[] reply = Encoding.ASCII.GetBytes("\n59000 20-07-09 16:01:59 50 0 0 733.1 UTC(NIST) * \n");
                    client.GetStream().Write(reply, 0, reply.Length);
                }
            }) { IsBackground = true };
            server.Start();
            string[] servers = TestHost.Field<string[]>(typeof(InternetDateTime), "NIST_SERVERS");
            // The loop below changes NIST_SERVERS in place, so this clone keeps the originals for
            // finally.
            string[] saved = (string[])servers.Clone();
            FieldInfo port = typeof(InternetDateTime).GetField("SERVER_PORT", BindingFlags.Static | BindingFlags.NonPublic);
            int savedPort = (int)port.GetValue(null);
            try
            {
                port.SetValue(null, ((IPEndPoint)listener.LocalEndpoint).Port);
                for (int i = 0; i < servers.Length; i++)
                {
                    servers[i] = IPAddress.Loopback.ToString();
                }
                Assert.Equal(new DateTime(2020, 7, 9, 16, 1, 59), InternetDateTime.GetNISTDateTime());
            }
            finally
            {
                // Restores process-wide static state that other tests share.
                saved.CopyTo(servers, 0);
                port.SetValue(null, savedPort);
                listener.Stop();
            }
        }

        [Fact]
        public void BoolItemsTakeOnlyOneOrZero()
        {
            var item = (BoolConfigItem)ConfigItems.GetItem(ConfigKey.EnableAutoInstall);
            Assert.True(item.Convert("1"));
            Assert.False(item.Convert("0"));
            // Only the exact text "1" is true. "true" and empty text are both false.
            Assert.False(item.Convert("true"));
            Assert.False(item.Convert(""));
            Assert.Equal("1", item.ToString(true));
        }

        [Fact]
        public void RangeItemsFallBackToTheDefaultOutsideTheirBounds()
        {
            var item = (RangeConfigItem<int>)ConfigItems.GetItem(ConfigKey.UpdateCheckPeriodMinutes);
            Assert.Equal(1, item.Convert("1"));
            Assert.Equal(43200, item.Convert("43200"));
            // 43201 is one past the largest accepted value and 0 below the smallest, so both fall
            // to the default 10080. Unparsable text and null do too, and writing 0 gives "10080".
            Assert.Equal(10080, item.Convert("43201"));
            Assert.Equal(10080, item.Convert("0"));
            Assert.Equal(10080, item.Convert("weekly"));
            Assert.Equal(10080, item.Convert(null));
            Assert.Equal("10080", item.ToString(0));
            Assert.Equal("60", item.ToString(60));
        }

        [Fact]
        public void StringItemsCheckLengthAndCharacters()
        {
            var bucket = (StringConfigItem)ConfigItems.GetItem(ConfigKey.AgentUpdateBucketName);
            Assert.Equal("bucket", bucket.Convert("bucket"));
            // 26 characters is over the limit, so the name becomes empty on read and on write.
            Assert.Equal("", bucket.Convert(new string('b', 26)));
            Assert.Equal("", bucket.ToString(new string('b', 26)));
            Assert.Equal("", bucket.Convert(null));

            var manifest = (StringConfigItem)ConfigItems.GetItem(ConfigKey.AgentManifest);
            Assert.Equal("other_manifest.txt", manifest.Convert("other_manifest.txt"));
            // A slash brings back the default manifest name, while the bucket name above is
            // emptied instead.
            Assert.Equal("pcoip_agent_release_manifest.txt", manifest.Convert("dir/manifest.txt"));

            var serverPath = (StringConfigItem)ConfigItems.GetItem(ConfigKey.PCoIPServerPath);
            Assert.Equal("dir/pcoip_server", serverPath.Convert("dir/pcoip_server"));
            // Slashes are allowed in this path, but an embedded NUL empties it.
            Assert.Equal("", serverPath.Convert("dir/\0pcoip_server"));
        }

        [Fact]
        public void EnumItemsParseNamesAndFallBackOnOthers()
        {
            var item = (EnumConfigItem<SoftwareUpdateWorker.UpdateServerType>)ConfigItems.GetItem(ConfigKey.AgentUpdateServerType);
            Assert.Equal(SoftwareUpdateWorker.UpdateServerType.AWS, item.Convert("AWS"));
            Assert.Equal(SoftwareUpdateWorker.UpdateServerType.HTTPS, item.Convert("FTP"));
            Assert.Equal(SoftwareUpdateWorker.UpdateServerType.HTTPS, item.Convert(""));
            Assert.Equal("HTTP", item.ToString(SoftwareUpdateWorker.UpdateServerType.HTTP));
        }

        [Fact]
        public void ConfigAnswersTheDefaultForAMismatchedType()
        {
            RuntimeHelpers.RunClassConstructor(typeof(TestHost).TypeHandle);
            // A type that does not match the key's item yields default(T), here 0, rather than
            // throwing.
            Assert.Equal(0, Config.Instance.GetValue<int>(ConfigKey.SupportLink));
            Assert.Equal("", Config.Instance.GetValue<string>(ConfigKey.HostPlatform));
        }

        [Fact]
        public void LicenseStatusRaisesChangesAndResets()
        {
            var status = new LicenseStatus();
            var events = new List<string>();
            status.OnChangedHandler += (s, e) => events.Add("changed");
            status.OnResetHandler += (s, e) => events.Add("reset");

            status.State = LicenseStatus.LicenseState.Valid;
            status.DaysUntilExpiry = 30;
            // Setting the same state again raises nothing. The two events come from the first
            // State and the DaysUntilExpiry assignments.
            status.State = LicenseStatus.LicenseState.Valid;
            Assert.Equal(new[] { "changed", "changed" }, events);

            status.State = LicenseStatus.LicenseState.NoLicense;
            Assert.Equal(LicenseStatus.InvalidExpiry, status.DaysUntilExpiry);
            status.State = LicenseStatus.LicenseState.Unknown;
            Assert.Equal("reset", events[events.Count - 1]);

            // A result older than the last change is ignored; a newer one is taken.
            status.Set(new LicenseStatus(LicenseStatus.LicenseState.Grace, 5, status.LastUpdate.AddSeconds(-1)));
            Assert.Equal(LicenseStatus.LicenseState.Unknown, status.State);
            status.Set(new LicenseStatus(LicenseStatus.LicenseState.Grace, 5, status.LastUpdate.AddSeconds(1)));
            Assert.Equal(LicenseStatus.LicenseState.Grace, status.State);
            Assert.Equal(5, status.DaysUntilExpiry);
        }
    }
}
