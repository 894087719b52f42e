/*
 * Holds one configuration item per ConfigKey, each created once in the static constructor with its
 * default and limits. Each helper wraps the value in the matching item class (bool, string, path,
 * file, ranged or enum) and stores it in the shared dictionary. It returns the item as IConfigItem
 * so the caller can set flags such as IsSensitive or NotSetFromRegistry afterwards. Registering a
 * key twice makes Dictionary.Add throw inside the static constructor, which leaves the whole class
 * unusable. GetItem is the only lookup.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Valrolio
{
    public static class ConfigItems
    {
        static Dictionary<ConfigKey, IConfigItem> items = new Dictionary<ConfigKey, IConfigItem>();

        static ConfigItems()
        {
            // Regular configuration
            add(ConfigKey.LockWorkstationOnSessionDisconnect, true);
            add(ConfigKey.EnableAutoUpdateCheck, true);
            add(ConfigKey.EnableAutoInstall, false);
            add(ConfigKey.EnableSilentInstall, false);
            // Four int arguments fit neither the bool overload nor the string overload, so this
            // item becomes a RangeConfigItem<int>.
            add(ConfigKey.UpdateCheckPeriodMinutes, 60 * 24 * 7, 1, 43200); // default 7 days, min 1 minutes, max 30 days
            // The empty string and the int literals cannot share one T, so type inference fails
            // for the generic overload and the string overload with uint limits is chosen. A
            // minimum of 0 lets the default be "".
            add(ConfigKey.LastUpdateTime, "", 0, 255);
            add(ConfigKey.SupportLink, "https://vendor.example/support", 0, 255).NotSetFromRegistry = true;

            // Internally-used configuration
            addFile(ConfigKey.AgentManifest, "pcoip_agent_release_manifest.txt");
            addFile(ConfigKey.AgentReleaseNotes, "pcoip_agent_release_notes.txt");
            // Enum defaults reach the generic add<TEnum>, whose constraint also admits any struct
            // that implements IConvertible.
            add(ConfigKey.AgentUpdateState, SoftwareUpdateWorker.UpdateState.UpToDate);
            add(ConfigKey.AgentUpdateServerType, SoftwareUpdateWorker.UpdateServerType.HTTPS);
            add(ConfigKey.AgentUpdateNotificationAcknowledged, false);
            addPath(ConfigKey.PCoIPServerPath, "", 0); // may be "" if PCoIP is not set on this machne
            // Evaluated once, when the class is first used.
            addPath(ConfigKey.ExecutablePath, Application.ExecutablePath);
            add(ConfigKey.ProductName, Application.ProductName, 1, 255);
            add(ConfigKey.HostPlatform, "", 0, 255);

            // AWS S3 connection settings
            add(ConfigKey.AgentUpdateAccessKeyId, "THISISNOTREAL", 1, 255).IsSensitive = true;
            add(ConfigKey.AgentUpdateSecretAccessKey, "THISISNOTREAL", 1, 255).IsSensitive = true;
            // Kept in a local because two flags are set on it.
            IConfigItem serverLocation = add(ConfigKey.AgentUpdateServerLocation, "", 1, 255);
            serverLocation.NotSetFromRegistry = true;
            serverLocation.IsSensitive = true;
            add(ConfigKey.AgentUpdateS3Region, "", 0, 255).IsSensitive = true;
            add(ConfigKey.AgentUpdateInstallerLocation, "", 0, 1024);
            add(ConfigKey.AgentUpdateBucketName, "", 0, Constants.MAX_UPDATE_BUCKET_NAME_LENGTH);
        }

        private static IConfigItem add(IConfigItem item)
        {
            items.Add(item.Key, item);
            return item;
        }

        /// <summary>
        /// A bool also meets the add&lt;TEnum&gt; constraints, but this non-generic overload wins
        /// the tie, so true and false become BoolConfigItem.
        /// </summary>
        private static IConfigItem add(ConfigKey key, bool defaultValue)
        {
            BoolConfigItem item = new BoolConfigItem(key, defaultValue);
            items.Add(key, item);
            return item;
        }

        private static IConfigItem add(ConfigKey key, string defaultValue, uint minLength, uint maxLength)
        {
            StringConfigItem item = new StringConfigItem(key, defaultValue, minLength, maxLength);
            items.Add(key, item);
            return item;
        }

        private static IConfigItem addPath(ConfigKey key, string defaultValue)
        {
            PathConfigItem item = new PathConfigItem(key, defaultValue, 1);
            items.Add(key, item);
            return item;
        }

        private static IConfigItem addPath(ConfigKey key, string defaultValue, uint minLength)
        {
            PathConfigItem item = new PathConfigItem(key, defaultValue, minLength);
            items.Add(key, item);
            return item;
        }

        private static IConfigItem addFile(ConfigKey key, string defaultValue)
        {
            FileConfigItem item = new FileConfigItem(key, defaultValue, 1);
            items.Add(key, item);
            return item;
        }

        private static IConfigItem add<T>(ConfigKey key, T defaultValue, T minValue, T maxValue) where T : IComparable<T>
        {
            RangeConfigItem<T> item = new RangeConfigItem<T>(key, defaultValue, minValue, maxValue);
            items.Add(key, item);
            return item;
        }

        private static IConfigItem add<TEnum>(ConfigKey key, TEnum defaultValue) where TEnum : struct, IConvertible
        {
            EnumConfigItem<TEnum> item = new EnumConfigItem<TEnum>(key, defaultValue);
            items.Add(key, item);
            return item;
        }

        public static IConfigItem GetItem(ConfigKey key)
        {
            // Returns null for a key that was never registered.
            return items.ContainsKey(key) ? items[key] : null;
        }
    }
}
