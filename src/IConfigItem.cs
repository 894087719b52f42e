/*
 * Describes one setting: its key, type and flags, plus a typed default and conversion between a
 * registry string and a typed value.
 */
using System;
using System.ComponentModel;

namespace Valrolio
{
    public interface IConfigItem
    {
        ConfigKey Key { get;  } 
        Type Type { get; }
        bool IsSensitive { get; set; }
        bool IsVolatile { get; set; }
        bool NotSetFromRegistry { get; set; }
    }

    public interface IConfigItem<T> : IConfigItem
    {
        T DefaultValue { get; }

        T Convert(string registryValue);
        String ToString(T value);
    }
}
