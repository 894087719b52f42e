/*
 * Owns the update worker for the Updates page and ties its periodic event to an update check.
 * AgentProductName must be set and EnableUpdate called before StartCheckingForUpdates,
 * RefreshSettings or Dispose rely on UpdateWorker. Until then it is null. The provider picked from
 * config decides how updates are fetched. Failed checks of the update-check kind are logged, not
 * raised.
 */
using System;
using System.Windows.Forms;

namespace Valrolio
{
    /// <summary>
    /// Updates page: owns the update worker and its periodic check.
    /// </summary>
    public class SoftwareUpdateFrame : UserControl
    {
        public string AgentProductName { get; set; }

        public SoftwareUpdateWorker UpdateWorker { get; private set; }

        /// <summary>
        /// Creates the worker with the provider that ConfigKey.AgentUpdateServerType names; an AWS
        /// server gets HTTPS requests signed with the secret access key.
        /// </summary>
        public void EnableUpdate()
        {
            Config config = Config.Instance;
            ISoftwareUpdateProvider provider;
            // Only HTTP passes false to the provider. AWS and every other value, including HTTPS,
            // pass true, and only AWS adds a signer built from the stored secret key.
            switch (config.GetValue<SoftwareUpdateWorker.UpdateServerType>(ConfigKey.AgentUpdateServerType))
            {
                case SoftwareUpdateWorker.UpdateServerType.AWS:
                    provider = new HttpsSoftwareUpdateProvider(config,
                        new AWSSignature(config.GetValue<string>(ConfigKey.AgentUpdateSecretAccessKey)), true);
                    break;
                case SoftwareUpdateWorker.UpdateServerType.HTTP:
                    provider = new HttpsSoftwareUpdateProvider(config, false);
                    break;
                default:
                    provider = new HttpsSoftwareUpdateProvider(config, true);
                    break;
            }

            UpdateWorker = new SoftwareUpdateWorker(AgentProductName, config, provider, new Utility(),
                new SignatureVerifier(), new AuthenticodePolicyVerifier());
        }

        public void StartCheckingForUpdates()
        {
            UpdateWorker.UpdateCheckPeriodElapsed += HandleUpdateCheckPeriodElapsed;
        }

        /// <summary>
        /// Re-arms the periodic check so that changed settings take effect.
        /// </summary>
        public void RefreshSettings()
        {
            // Removing first keeps a single subscription. With += alone, a second handler would
            // stack up and each period would run two checks. If StartCheckingForUpdates never ran,
            // the removal does nothing and this subscribes.
            UpdateWorker.UpdateCheckPeriodElapsed -= HandleUpdateCheckPeriodElapsed;
            UpdateWorker.UpdateCheckPeriodElapsed += HandleUpdateCheckPeriodElapsed;
        }

        private void HandleUpdateCheckPeriodElapsed(object sender, SoftwareUpdateEventArgs e)
        {
            try
            {
                // Only SoftwareUpdateCheckException is caught here; any other exception leaves the
                // handler.
                UpdateWorker.CheckForUpdate(e.Trigger);
            }
            catch (SoftwareUpdateCheckException ex)
            {
                Log.Error("Software update check failed: " + ex.Message);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // UpdateWorker is still null when EnableUpdate never ran.
            if (disposing && UpdateWorker != null)
            {
                UpdateWorker.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
