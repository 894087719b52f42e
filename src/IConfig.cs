/*
 * Loads configuration values, then gets or sets each one by ConfigKey and type.
 */
using Microsoft.Win32;

namespace Valrolio
{
    public interface IConfig
    {
        void ReadValues();

        T GetValue<T>(ConfigKey key);

        void SetValue<T>(ConfigKey key, T value);
    }
}
