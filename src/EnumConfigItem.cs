/*
 * Turns registry strings into members of an enum type, falling back to a default whenever the text
 * is absent or does not name a member. Convert handles both missing and bad input by logging and
 * returning DefaultValue, so callers never see an exception from it. IsSensitive keeps the raw
 * value and the default out of those log lines. ToString goes the other way, writing a member back
 * as its name.
 */
using System;

namespace Valrolio
{
    class EnumConfigItem<TEnum> : IConfigItem<TEnum> where TEnum : struct, IConvertible
    {
        // IConfigItem
        public ConfigKey Key { get; private set; }

        public TEnum DefaultValue { get; private set; }

        public Type Type { get { return typeof(TEnum); } }

        public bool IsSensitive { get; set; }

        public bool IsVolatile { get; set; }

        public bool NotSetFromRegistry { get; set; }

        public EnumConfigItem(ConfigKey key, TEnum defaultValue)
        {
            // The generic constraint still admits any IConvertible struct, such as int, so
            // non-enum type arguments are rejected here, at construction, rather than later in
            // Convert.
            if (!typeof(TEnum).IsEnum)
            {
                throw new ArgumentException("Generic argument must be an enumerated type.");
            }

            Key = key;
            DefaultValue = defaultValue;
        }

        /// <summary>
        /// Convert a registry value to a value of type TEnum. Returns
        /// DefaultValue if registryValue is <code>null</code> or is not a valid
        /// enumeration value.
        /// </summary>
        public TEnum Convert(string registryValue)
        {
            TEnum result;
            try
            {
                // An empty string is treated the same as an absent value, and only this path logs
                // at debug level rather than as an error.
                if (string.IsNullOrEmpty(registryValue))
                {
                    Log.Debug("Registry item " + Key + " is not present in the registry"
                        + (IsSensitive ? "; using default value." : "; using default value " + DefaultValue.ToString()));
                    result = DefaultValue;
                }
                else
                {
                    result = (TEnum) Enum.Parse(typeof(TEnum), registryValue);
                    // Enum.Parse accepts numeric text and comma-joined names. For an enum whose
                    // members are 0 and 1, "7" parses to 7 but fails IsDefined, so the catch below
                    // returns the default.
                    if (!Enum.IsDefined(typeof(TEnum), result))
                    {
                        // A number that names no member is taken as invalid too.
                        throw new ArgumentException(registryValue + " is not a defined value.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any parse failure ends here. The message drops both the value and the default
                // when the item is sensitive.
                Log.Error("Unable to convert registry item " + Key + " with value "
                    + (IsSensitive ? String.Empty : registryValue + " ")
                    + "to " + typeof(TEnum).ToString()
                    + (IsSensitive ? "; using default value." : "; using default value " + DefaultValue.ToString()));
                Log.Debug("Exception: " + ex.Message);
                result = DefaultValue;
            }
            return result;
        }

        public string ToString(TEnum value)
        {
            return value.ToString();
        }
    }
}
