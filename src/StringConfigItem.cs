using System;

namespace Valrolio
{
    /// <summary>
    /// A length-bounded string setting; both reading and writing fall back to DefaultValue when a
    /// value is invalid.
    /// </summary>
    public class StringConfigItem : IConfigItem<string>
    {
        // IConfigItem
        public ConfigKey Key { get; private set; }

        public string DefaultValue { get; private set; }

        public Type Type { get { return typeof(string); } }

        /// <summary>
        /// Whether the string can contain any sensitive data that should not end up in the log
        /// </summary>
        public bool IsSensitive { get; set; }

        public bool IsVolatile { get; set; }

        public bool NotSetFromRegistry { get; set; }

        // General StringConfigItem Properties

        /// <summary>
        /// Minimum length in the range [0, int.MaxValue]
        /// </summary>
        public uint MinLength { get; private set; }

        /// <summary>
        /// Maximum length in the range [0, int.MaxValue]
        /// </summary>
        public uint MaxLength { get; private set; }

        /// <summary>
        /// If minLength exceeds maxLength, no value is valid, so Convert and ToString always return
        /// DefaultValue.
        /// </summary>
        public StringConfigItem(ConfigKey key, string defaultValue, uint minLength, uint maxLength)
        {
            Key = key;
            DefaultValue = defaultValue;
            MinLength = minLength;
            MaxLength = maxLength;
        }

        /// <summary>
        /// Check whether value meets the callback requirements
        /// </summary>
        public virtual bool IsValid(string value)
        {
            // Length and the uint bounds are compared as long; an empty string passes only when
            // MinLength is 0.
            return value != null && value.Length >= MinLength && value.Length <= MaxLength;
        }

        public string Convert(string registryValue)
        {
            // Only null means absent here; an empty string goes through IsValid and is logged as
            // an error if too short.
            if (registryValue == null)
            {
                Log.Debug("Registry item " + Key.ToString() + " is not present in the registry"
                    + (IsSensitive ? "; using default value." : "; using default value " + DefaultValue));
                return DefaultValue;
            }

            // IsValid is virtual, so a subclass's extra checks apply to both reading and writing.
            if (IsValid(registryValue))
            {
                return registryValue;
            }
            else
            {
                logErrorWhenReading(registryValue);
                return DefaultValue;
            }
        }

        /// <summary>
        /// Convert from a given string value. Returns DefaultValue if value is <code>null</code> or
        /// inconsistent with MinLength and MaxLength; return value otherwise.
        /// </summary>
        public string ToString(string value)
        {
            // A null value fails IsValid, so DefaultValue is written instead.
            if (IsValid(value))
            {
                return value;
            }
            else
            {
                logErrorWhenWriting(value);
                return DefaultValue;
            }
        }

        protected virtual void logErrorWhenWriting(string value)
        {
            Log.Error("Length of string "
                + (IsSensitive ? String.Empty : "'" + value + "' ")
                + "is out of range [" + MinLength + ".." + MaxLength + "] for registry item " + Key.ToString()
                + "; writing default value " + (IsSensitive ? String.Empty : DefaultValue + " ") + "to registry.");
        }

        protected virtual void logErrorWhenReading(string value)
        {
            // Logs only the length of the value, never its content, so the default is the only
            // part hidden for sensitive items.
            Log.Error("Length of registry item " + Key.ToString() + " is " + value.Length
                + "  and is out of range [" + MinLength + ".." + MaxLength
                + (IsSensitive ? "]; using default value." : "]; using default value " + DefaultValue));
        }
    }
}
