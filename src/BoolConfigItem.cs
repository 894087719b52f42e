/*
 * Converts a boolean configuration value to and from its registry text, where only "1" and "0" are
 * accepted. An empty or absent value falls back to the default with a debug message, and any other
 * text falls back to it with an error. For sensitive items, the messages leave out both the stored
 * value and the default value.
 */
using System;

namespace Valrolio
{
    public class BoolConfigItem : IConfigItem<bool>
    {
        public ConfigKey Key { get; private set; }

        public bool DefaultValue { get; private set; }

        public Type Type { get { return typeof(bool); } }

        public bool IsSensitive { get; set; }

        public bool IsVolatile { get; set; }

        public bool NotSetFromRegistry { get; set; }

        // The potential values in a boolean registry configuration item are "0" and "1".
        private static string registryTrue = "1";
        /// <summary>
        /// Matching is exact, so "true", " 1" or "01" all fall back to the default.
        /// </summary>
        private static string registryFalse = "0";

        public BoolConfigItem(ConfigKey key, bool defaultValue)
        {
            Key = key;
            DefaultValue = defaultValue;
        }

        public bool Convert(string registryValue)
        {
            if (String.IsNullOrEmpty(registryValue))
            {
                Log.Debug("Registry item " + Key.ToString() + " is not present in the registry" +
                          (IsSensitive ? "; using default value." : "; using default value " + DefaultValue.ToString()));
                return DefaultValue;
            }
            if ((registryValue == registryTrue) || (registryValue == registryFalse))
            {
                return (registryValue == registryTrue);
            }
            else
            {
                Log.Error("Registry item " + Key.ToString() + (IsSensitive ? "" : " with value " + registryValue) + " is not " + registryTrue + " or " + registryFalse +
                          (IsSensitive ? "; using default value." : "; using default value " + DefaultValue.ToString()));
                return DefaultValue;
            }
        }

        /// <summary>
        /// Produces exactly the strings Convert accepts, so ToString followed by Convert returns
        /// the same value.
        /// </summary>
        public string ToString(bool value)
        {
            return value ? registryTrue : registryFalse;
        }
    }
}
