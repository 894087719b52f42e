/*
 * Gathers the program's shared names. ConfigKey lists the settings that IConfig reads and writes.
 * Constants holds fixed product, folder and file names, registry subkey paths built by joining
 * those names, process names, agent types, message names and a Windows error code. Renaming
 * VALROLIO or PCOIP_AGENT_LOGDIR changes each path built from them, both here and in Utility.
 */
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Valrolio
{
    /// <summary>
    /// Members take implicit values from zero in declaration order, so inserting or reordering one
    /// shifts the numeric value of every member after it.
    /// </summary>
    public enum ConfigKey
    {
        LockWorkstationOnSessionDisconnect,
        EnableAutoUpdateCheck,
        EnableAutoInstall,
        EnableSilentInstall,
        UpdateCheckPeriodMinutes,
        LastUpdateTime,
        AgentManifest,
        AgentReleaseNotes,
        AgentUpdateServerLocation,
        AgentUpdateServerType,
        AgentUpdateAccessKeyId,
        AgentUpdateSecretAccessKey,
        AgentUpdateS3Region,
        AgentUpdateState,
        AgentUpdateNotificationAcknowledged,
        AgentUpdateInstallerLocation,
        AgentUpdateBucketName,
        PCoIPServerPath,
        SupportLink,
        ProductName,
        ExecutablePath,
        /// <summary>
        /// Only HostPlatform carries a DescriptionAttribute, whose text can be read through
        /// reflection.
        /// </summary>
        [Description("pcoip.host_platform")]
        HostPlatform,
    }

    /// <summary>
    /// Every member is const, so its value is copied into each calling assembly when it compiles,
    /// and changing one means rebuilding those callers as well.
    /// </summary>
    public static class Constants
    {
        public const string VALROLIO = "Valrolio";
        public const string PCOIP_AGENT = "PCoIP Agent";
        /// <summary>
        /// Also the last folder of Utility's common data, temp and roaming data paths, and the last
        /// part of VALROLIO_PCOIP_AGENT_REGISTRY_KEY.
        /// </summary>
        public const string PCOIP_AGENT_LOGDIR = "PCoIPAgent";
        public const string PCOIP_CLIENT_LOGDIR = "PCoIPClient";

        public const string PCOIP_CREDENTIAL_PROVIDER_DLL_NAME = "pcoip_credential_provider.dll";
        public const string PCOIP_MANIFEST_NAME = "pcoip_agent_release_manifest.txt";
        /// <summary>
        /// UpdateVersionIsSuperseded in Utility parses build numbers as long integers. A value that
        /// does not parse makes an update count as not superseded.
        /// </summary>
        public const string PCOIP_MANIFEST_BUILD_NUMBER = "BUILD_NUMBER";

        // Registry key for software
        public const string VALROLIO_REGISTRY_KEY = "Software" + @"\" + VALROLIO;
        // Registry key for PCoIP GPO configuration
        public const string VALROLIO_PCOIP_ADMIN_REGISTRY_KEY = "Software" + @"\" + "Policies" + @"\" + VALROLIO + @"\" + "PCoIP";
        // Registry key for PCoIP Wow node
        public const string VALROLIO_WOW_64_32_NODE_REGISTRY_KEY = "Software" + @"\" + "Wow6432Node" + @"\" + VALROLIO;
        // Registry key for PCoIP Agent
        public const string VALROLIO_PCOIP_AGENT_REGISTRY_KEY = "Software" + @"\" + VALROLIO + @"\" + PCOIP_AGENT_LOGDIR;

        /// <summary>
        /// These paths name no hive, so they resolve against whichever root key opens them, such as
        /// Registry.LocalMachine.
        /// </summary>
        public const string SYSTEM_CURRENT_CONTROL_SET_CLASS_REGISTRY_KEY = @"SYSTEM\CurrentControlSet\Control\Class";
        public const string SYSTEM_CURRENT_CONTROL_SET_SERVICES_REGISTRY_KEY = @"SYSTEM\CurrentControlSet\Services";
        public const string SOFTWARE_CURRENT_VERSION_IMAGE_FILE_EXECUTION_OPTIONS = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";
        public const string SOFTWARE_CURRENT_VERSION_CREDENTIAL_PROVIDERS = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers";
        public const string SOFTWARE_CURRENT_VERSION_POLICIES_SYSTEM = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";

        public const string PCOIP_AGENT_BIN_FOLDER = @"bin";

        public const string SUPPORT_URL_DEFAULT = @"https://support.example/support";

        public const string NO_CONFIG_PATH_AVAILABLE = "NoConfig";

        /// <summary>
        /// It has no scheme and ends in a slash, so a file name such as SYSTEM_CONFIG_FILE_NAME
        /// appends directly without a separator.
        /// </summary>
        public const string SYSTEM_CONFIG_ROOT_URL = @"pcoip-access-software.example/";
        public const string SYSTEM_CONFIG_FILE_NAME = @"config.json";
        public const string SYSTEM_UPDATE_PATH_KEY = @"updatePath";
        public const string SYSTEM_SUPPORT_LINK_PATH_KEY = @"supportLink";
        public const uint MAX_UPDATE_BUCKET_NAME_LENGTH = 25;
        // Generally constant values provided from PCoIP core server process
        public const string PCOIP_SERVER_PROCESS_NAME = "pcoip_server";
        /// <summary>
        /// Utility.IsPCoIPServerRunning checks only PCOIP_SERVER_PROCESS_NAME, not this name. Both
        /// names omit the .exe suffix, as Process.GetProcessesByName expects.
        /// </summary>
        public const string PCOIP_SERVER_RWC_PROCESS_NAME = "pcoip_server_rwc";

        public const string AGENT_TYPE_STANDARD = "standard";
        public const string AGENT_TYPE_GRAPHICS = "graphics";
        public const string AGENT_TYPE_HOSTCARD = "hostcard";

        /// <summary>
        /// LicenseState has no member for the expiring, invalid, stale or unavailable-status
        /// messages, so these names do not map one-to-one onto it.
        /// </summary>
        public const string AGENT_MESSAGE_EXPIRING_LICENSE = "ExpiringLicense";
        public const string AGENT_MESSAGE_VALID_LICENSE = "ValidLicense";
        public const string AGENT_MESSAGE_UNAVAILABLE_STATUS_LICENSE = "UnavailableStatusLicense";
        public const string AGENT_MESSAGE_INVALID_LICENSE = "InvalidLicense";
        public const string AGENT_MESSAGE_GRACE_LICENSE = "GraceLicense";
        public const string AGENT_MESSAGE_NO_LICENSE = "NoLicense";
        public const string AGENT_MESSAGE_LICENSE_PENDING = "LicensePending";
        public const string AGENT_MESSAGE_STALE_LICENSE = "StaleLicense";
        public const string AGENT_MESSAGE_SESSION_COUNT = "SessionCount";
        public const string AGENT_MESSAGE_SESSION_STARTED = "SessionStarted";
        public const string AGENT_MESSAGE_SESSION_ENDED = "SessionEnded";

        public const string DEFAULT_UPDATE_LOCATION = @"";

        // Taken directly from winerror.h
        //
        // MessageId: ERROR_WAIT_TIMEOUT
        //
        // MessageText:
        //
        // The wait operation timed out.
        //
        public const int ERROR_WAIT_TIMEOUT = 0x00000102;
    }
}
