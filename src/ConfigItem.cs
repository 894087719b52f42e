/*
 * Defines configuration items that are read from and written to the registry. Two string items add
 * path or file-name character checks on top of StringConfigItem, with a 255-character cap. A
 * generic item keeps a comparable value within an inclusive range. When a value fails, the string
 * items log the reason through overridden hooks, while the range item logs and falls back to its
 * default itself. This happens both when converting registry text in and when formatting a value
 * out, and IsSensitive keeps values out of the log text.
 */
using System;
using System.IO;

namespace Valrolio
{
    public class PathConfigItem : StringConfigItem
    {
        private static readonly uint MAX_PATH_LEN = 255;

        public PathConfigItem(ConfigKey key, string defaultValue, uint minLength) : base(key, defaultValue, minLength, MAX_PATH_LEN) { }

        /// <summary>
        /// A value is valid only when the base string check passes and no character from
        /// Path.GetInvalidPathChars appears in it.
        /// </summary>
        public override bool IsValid(string value)
        {
            return base.IsValid(value) && value.IndexOfAny(Path.GetInvalidPathChars()) == -1;
        }

        protected override void logErrorWhenWriting(string value)
        {
            // When the base check fails, only the base reports it and the method returns, so each
            // rejected value gets a single message.
            if (!base.IsValid(value))
            {
                base.logErrorWhenWriting(value);
                return;
            }

            if (value.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                // For sensitive items, the message leaves out the default value.
                Log.Error("Invalid characters found for registry item " + Key + " ; writing default value " + (IsSensitive ? "" : DefaultValue + " ") + "to registry.");
            }
        }

        protected override void logErrorWhenReading(string value)
        {
            if (!base.IsValid(value))
            {
                base.logErrorWhenReading(value);
                return;
            }

            if (value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                Log.Error("Invalid characters found in registry item " + Key + "; using default value " + (IsSensitive ? "" : DefaultValue + " "));
            }
        }
    }

    public class FileConfigItem : StringConfigItem
    {
        private static readonly uint MAX_FILE_LEN = 255;

        public FileConfigItem(ConfigKey key, string defaultValue, uint minLength) : base(key, defaultValue, minLength, MAX_FILE_LEN) { }

        public override bool IsValid(string value)
        {
            // This check is stricter than the path variant, because GetInvalidFileNameChars also
            // contains the directory separator, so a value holding a folder path is rejected.
            return base.IsValid(value) && value.IndexOfAny(Path.GetInvalidFileNameChars()) == -1;
        }

        protected override void logErrorWhenWriting(string value)
        {
            // As with paths, a base failure is reported only by the base before the character
            // check runs.
            if (!base.IsValid(value))
            {
                base.logErrorWhenWriting(value);
                return;
            }

            if (value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                Log.Error("Invalid characters found for registry item " + Key + " ; writing default value " + (IsSensitive ? "" : DefaultValue + " ") + "to registry.");
            }
        }

        protected override void logErrorWhenReading(string value)
        {
            if (!base.IsValid(value))
            {
                base.logErrorWhenReading(value);
                return;
            }

            if (value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                Log.Error("Invalid characters found in registry item " + Key + "; using default value " + (IsSensitive ? "" : DefaultValue + " "));
            }
        }
    }

    /// <summary>
    /// Holds a comparable value within bounds. Unlike the string items, it logs its own errors
    /// inside Convert and ToString.
    /// </summary>
    public class RangeConfigItem<T> : IConfigItem<T>, IConfigItem where T : System.IComparable<T>
    {
        public ConfigKey Key { get; private set; }

        public T DefaultValue { get; private set; }
        public Type Type { get { return typeof(T); } }

        public bool IsSensitive { get; set; }

        public bool IsVolatile { get; set; }

        public bool NotSetFromRegistry { get; set; }

        public T MinValue { get; private set; }
        public T MaxValue { get; private set; }

        public RangeConfigItem(ConfigKey key, T defaultValue, T minValue, T maxValue)
        {
            Key = key;

            DefaultValue = defaultValue;
            MinValue = minValue;
            MaxValue = maxValue;
        }

        /// <summary>
        /// Both bounds are inclusive: with MinValue 1 and MaxValue 10, the values 1 and 10 pass,
        /// while 0 and 11 fail.
        /// </summary>
        public bool IsValid(T value)
        {
            return (value.CompareTo(MinValue) >= 0) && (value.CompareTo(MaxValue) <= 0);
        }

        public T Convert(string registryValue)
        {
            T value;

            try
            {
                // A null or empty string means the key is absent. The default is returned at once,
                // skipping the range check, and this is logged only at debug level.
                if (string.IsNullOrEmpty(registryValue))
                {
                    Log.Debug("Registry item " + Key + " is not present in the registry" + (IsSensitive ? "; using default value." : "; using default value " + DefaultValue));
                    return DefaultValue;
                }

                // Convert.ChangeType parses the text into T, so "42" becomes 42 for int. Text that
                // cannot be parsed, such as "abc", throws and is caught below.
                value = (T)System.Convert.ChangeType(registryValue, typeof(T));
            }
            catch (Exception e)
            {
                Log.Error("Unable to convert registry item " + Key + (IsSensitive ? "" : " with value " + registryValue) + " to " + typeof(T) + (IsSensitive ? "; using default value." : "; using default value " + DefaultValue));
                Log.Debug("Exception: " + e.Message);
                // After a failed conversion, the default still goes through the range check below.
                value = DefaultValue;
            }

            if (IsValid(value))
            {
                return value;
            }
            else
            {
                // Sensitive items leave both the read value and the default out of the message.
                Log.Error("Registry item " + Key + (IsSensitive ? "" : " with value " + value) + " is out of range [" + MinValue + ".." + MaxValue + "]" + (IsSensitive ? "; using default value." : "; using default value " + DefaultValue));
                return DefaultValue;
            }
        }

        /// <summary>
        /// Formats a value for writing to the registry. An out-of-range value is logged and
        /// replaced by the default's text, so that value itself is never written.
        /// </summary>
        public string ToString(T value)
        {
            if (IsValid(value))
            {
                return value.ToString();
            }
            else
            {
                Log.Error("Value " + (IsSensitive ? "" : value + " ") + "is out of range [" + MinValue + ".." + MaxValue + "] for registry item " + Key + "; writing default value " + (IsSensitive ? "" : DefaultValue + " ") + "to registry.");
                return DefaultValue.ToString();
            }
        }
    }
}
