using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Valrolio
{
    /// <summary>
    /// This is the implementation of the Configuration Repository (Registry Cache) that has the responsibility of
    /// keeping a copy of all the registry keys and their current values. It will monitors the registry for changes
    /// and updates its copy to match when changes are made.
    /// </summary>
    internal sealed class Config : IConfig, IDisposable
    {
        #region Monitoring

        //Needed for monitoring registry changes
        private static readonly UInt32 WAIT_INFINITE = 0xFFFFFFFF;
        /// <summary>
        /// Same bit pattern as WAIT_INFINITE; here it is compared against the return of
        /// WaitForMultipleObjects, not passed as a timeout.
        /// </summary>
        private static readonly UInt32 WAIT_FAILED = 0xFFFFFFFF;
        /// <summary>
        /// Zero, so a successful wait result is directly the index into the handles array: 0 is the
        /// exit event, 1 is the registry-change event.
        /// </summary>
        private static readonly UInt32 WAIT_OBJECT_0 = 0x00000000;

        /// <summary>
        /// HKEY_LOCAL_MACHINE is a pre-defined integer value used in Windows registry APIs.
        /// </summary>
        private static readonly UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
        /// <summary>
        /// RegNotifyChangeKeyValue needs a key opened with this access right.
        /// </summary>
        private static readonly int KEY_NOTIFY = 0x0010;

        #endregion

        #region Singleton

        // Singleton class    
        private static volatile Config instance;
        /// <summary>
        /// syncInstance guards only singleton creation; mRegistryData is its own lock for the
        /// cache.
        /// </summary>
        private static object syncInstance = new object();
        /// <summary>
        /// Serializes SetValue so one caller's cache update and registry write are not interleaved
        /// with another's.
        /// </summary>
        private static object syncWrite = new object();

        // Adapter to just expose the delegate without the implementation to tightly couple the classes
        public delegate void ConfigChangedDelegate();

        //Event to signal when the config is changed
        public ConfigChangedDelegate ConfigChanged;
        #endregion

        #region Dispose Implementation

        private bool mDisposed = false;

        ~Config()
        {
            Dispose(false);
        }


        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            //The below was really just to avoid a FXCOP violation about implementing IDisposable. It's probably not
            //necessary w/ our finalizer. But, Hey, seems like good form to have a pattern like this.

            if (mDisposed)
                return;  //Already disposed! Let's just get out of here!!
            // Only sets the flag; stopping the monitor thread and closing the exit event happen in
            // Cleanup.
            mDisposed = true;  //Signal we are here b/c another thread might be working w/ us in dispose and we
            // don't want to wait for a whole method call to get back here.
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Event that will notify the monitoring thread to exit.
        /// </summary>
        private IntPtr mExitRegistryMonitorEvent;

        /// <summary>
        /// We need a thread to monitor for registry changes. Changes will be reported here and loaded into the
        /// hash set
        /// </summary>
        private Thread mRegistryMonitorThread;

        /// <summary>
        /// Keep a copy of all the data we load from the registry
        /// </summary>
        private Dictionary<ConfigKey, string> mRegistryData = new Dictionary<ConfigKey, string>();

        //Have to have the root keys in a collection for the
        //parsing of config values to work.
        private string[] agentRegistryRootKeys =
        {
            @"Software\Valrolio\PCoIPAgent",
            @"Software\Policies\Valrolio\PCoIP\pcoip_admin"
        };

        #endregion

        #region Construction and Destruction

        private Config()
        {
            lock (mRegistryData)
            {
                // Every ConfigKey gets an entry up front so the indexer in GetValue never throws;
                // null means use the item's default.
                foreach (ConfigKey key in Enum.GetValues(typeof(ConfigKey)))
                {
                    mRegistryData.Add(key, null);
                }
            }

            mRegistryMonitorThread = new Thread(MonitorRegistry);
            // The event must exist before the thread starts, because MonitorRegistry copies this
            // handle into its wait array. Manual-reset, so once Cleanup sets it, it stays
            // signaled.
            mExitRegistryMonitorEvent = NativeMethods.CreateEvent(IntPtr.Zero, true, false, null);

            ReadValues();

            mRegistryMonitorThread.Start();
        }

        public static Config Instance
        {
            get
            {
                // Double-checked locking; the field is volatile so other threads see the fully
                // built instance.
                if (instance == null)
                {
                    lock (syncInstance)
                    {
                        if (instance == null)
                            instance = new Config();
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Calls NativeMethods.SetEvent to signal the monitor thread to exit so we can clean it up.
        /// </summary>
        public void Cleanup()
        {
            if (mExitRegistryMonitorEvent != IntPtr.Zero)
            {
                // Signaling first makes the wait return index 0, so the loop ends and Join can
                // succeed.
                NativeMethods.SetEvent(mExitRegistryMonitorEvent);

                //Might get a thread abort here. Just ignore.
                try
                {
                    if (mRegistryMonitorThread != null)
                    {
                        mRegistryMonitorThread.Join(1000); //Give the thread a moment to finish.

                        if (mRegistryMonitorThread.IsAlive)
                        {
                            //If thread is still running, it's because it's waiting for the registry to change and the exit
                            // event is somehow not working... Let's Abort the thread. We don't care.
                            mRegistryMonitorThread.Abort();
                        }

                        mRegistryMonitorThread = null;
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Error cleaning up config: " + e.Message);
                }

                // Zeroing the handle makes a second Cleanup call do nothing.
                NativeMethods.CloseHandle(mExitRegistryMonitorEvent);
                mExitRegistryMonitorEvent = IntPtr.Zero;
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Get the description from the display attribute for this Setting, which is here used for legacy setting names used in the registry
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private string GetDescriptiveConfigKeyName(ConfigKey key)
        {
            // Falls back to the enum name when the key has no Description attribute.
            string result = key.ToString();

            System.Reflection.MemberInfo[] members = typeof(ConfigKey).GetMember(result);
            object[] attributes = members[0].GetCustomAttributes(typeof(DescriptionAttribute), false);

            if (attributes.Length == 1)
            {
                result = ((DescriptionAttribute)attributes[0]).Description;
            }

            return result;
        }

        public void ReadValues()
        {
            //Read default values from ConfigItems.
            try
            {
                lock (mRegistryData)
                {
                    // Need a dictionary of config key names as the agent expects it vs the ConfigKey names specified in ConfigKey.cs that are used by the controlpanel
                    Dictionary<string, ConfigKey> registryConfigKeyNames = new Dictionary<string, ConfigKey>();

                    //Reset data that should not persist in mRegistryData, ie not saved in registry
                    foreach (ConfigKey key in Enum.GetValues(typeof(ConfigKey)))
                    {
                        // When the item's NotSetFromRegistry is false, the entry is cleared so a
                        // value deleted from the registry falls back to the default. Keys with no
                        // item, or with the flag true, keep their cached value.
                        IConfigItem item = ConfigItems.GetItem(key);

                        //Specific settings like VirtualMAC configurations, should not persist and should be set = null when agent is not running
                        if (item != null && item.NotSetFromRegistry == false)
                        {
                            mRegistryData[key] = null;   //Not persistent, udpate is done below anyhow so since this is default value, keep as null
                        }

                        // Two keys resolving to the same name make Add throw; the outer catch then
                        // logs it and the whole reload is skipped.
                        registryConfigKeyNames.Add(GetDescriptiveConfigKeyName(key), key);
                    }

                    //Read values stored in registry
                    foreach (string configKeyRootPath in agentRegistryRootKeys)
                    {
                        // Roots are read in order, so a name present under both takes the policy
                        // value, which is read second.
                        using (RegistryKey configKey = Registry.LocalMachine.OpenSubKey(configKeyRootPath))
                        {
                            if (configKey != null)
                            {
                                foreach (string registryKeyName in configKey.GetValueNames())
                                {
                                    if (!string.IsNullOrEmpty(registryKeyName) && registryConfigKeyNames.ContainsKey(registryKeyName))
                                    {
                                        //Checks to make sure we read
                                        //the right item and we're not in an exception state.
                                        try
                                        {
                                            ConfigKey key = registryConfigKeyNames[registryKeyName];

                                            //Not all keys in registry are from the Config Key enumeration
                                            if (mRegistryData.Keys.Contains(key))
                                            {
                                                // A value that is not a string throws here and the
                                                // cached entry keeps its previous value.
                                                mRegistryData[key] = (string)configKey.GetValue(registryKeyName);
                                            }
                                        }
                                        catch
                                        {
                                            //Bury any exceptions arising from reading the registry in general but especially
                                            // from using the values array (which might have different types for the RegValues using
                                            // default values (0, []) to avoid crashing.
                                        }
                                    }
                                }
                                configKey.Close();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Exception while reading values from registry: " + e.Message);
            }
        }

        public T GetValue<T>(ConfigKey key)
        {
            IConfigItem<T> item = ConfigItems.GetItem(key) as IConfigItem<T>;

            if (item == null)
            {
                Log.Error("Attempt to cast " + ConfigItems.GetItem(key)?.Type + " registry item " + key + " as " + typeof(T) + " failed; using system default value.");
                return default(T);
            }

            string value;

            // Volatile items skip the cache and are read on each call from the agent root.
            if (item.IsVolatile)
            {
                value = GetRegistryValue(key);

            }
            else
            {
                lock (mRegistryData)
                {
                    value = mRegistryData[key];
                }
            }

            // Null means the value was absent or never read; it returns the item's default without
            // calling Convert.
            if (value == null)
            {
                return item.DefaultValue;
            }

            return item.Convert(value); 
        }

        public void SetValue<T>(ConfigKey key, T value)
        {
            SetValue(key, value, true);
        }

        public void SetValue<T>(ConfigKey key, T value, bool saveToReg)
        {
            IConfigItem<T> item = ConfigItems.GetItem(key) as IConfigItem<T>;

            if (item == null)
            {
                Log.Error("Attempt to cast " + ConfigItems.GetItem(key)?.Type + " registry item " + key + " as " + typeof(T) + " failed; registry not set.");
                return;
            }

            // Four types of variables: Registry, Data, Regvalue, and Value
            // Registry is the value read in from the registry, Data is what's in memory temporarily, RegValue is the value used to write to the registry, and Value is used for many things
            // Records are Keys, Items, and Values
            //we should always go from data to regvalue then to registry
            lock (syncWrite)
            {
                // Converted once, so the cache and the registry get the same string.
                string dataValue = item.ToString(value);

                lock (mRegistryData)
                {
                    // The cache is updated even if the registry write below fails. A successful
                    // write also triggers the monitor, which reloads the cache from the registry.
                    mRegistryData[key] = dataValue;
                }

                // only set the registry if specifically told to do so, this is for the non registry set key
                if (saveToReg)
                {
                    // register value type is always a string due to how the pcoip vchannel stores values;
                    // the name is the one ReadValues reads it back under
                    SetInRegistryValue(GetDescriptiveConfigKeyName(key), dataValue, RegistryValueKind.String);
                }
            }
        }

        // It is better to not leave the registry key open, and prevent issues with writing to the key from 
        // other threads. Better to destroy key after each access
        private void SetInRegistryValue(string keyName, object value, RegistryValueKind type)
        {
            try
            {
                // Writes only ever go under the agent root, never the policy path; if that key is
                // missing, the write is skipped without logging.
                RegistryKey configKey = Registry.LocalMachine.OpenSubKey(@"Software\Valrolio\PCoIPAgent", true);

                if (configKey != null)
                {
                    configKey.SetValue(keyName, value, type);
                    configKey.Close();
                }
            }
            catch (Exception e)
            {
                Log.Debug("exception: " + e + Environment.NewLine + "keyName: " + keyName + ", value: " + value);
                Log.Error("Exception while setting a value in the registry: " + e.Message);
            }
        }

        /// <summary>
        /// Gets value from registry for a specific key, this function only for volatile keys
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private string GetRegistryValue(ConfigKey key)
        {
            // Returned as is when the read throws, so an empty string reaches Convert instead of
            // the default.
            string value = "";

            try
            {
                //this function only used to get volatile reg keys
                RegistryKey configKey = Registry.LocalMachine.OpenSubKey(@"Software\Valrolio\PCoIPAgent");

                if (configKey != null)
                {
                    value = (string) configKey.GetValue(GetDescriptiveConfigKeyName(key));
                    configKey.Close();
                }
            }
            catch (Exception e)
            {
                Log.Info("Exception while reading single value from registry: " + e.Message);
            }

            return value;
        }

        /// <summary>
        /// The main monitoring thread we fire up to wait for registry changes to see if we need to load a new
        /// value into the cache.
        /// </summary>
        private void MonitorRegistry()
        {
            //Signals the wait for multiple objects monitor thread to exit
            IntPtr[] handles = new IntPtr[2];

            // Indices into handles match the wait result: WAIT_OBJECT_0 + index.
            UInt32 exitEvent = 0;

            IntPtr openKey;

            NativeMethods.RegOpenKeyEx(HKEY_LOCAL_MACHINE, @"Software\Valrolio\PCoIPAgent", 0, KEY_NOTIFY, out openKey);

            UInt32 pcoipRegistryChangedEvent = 1;

            handles[exitEvent] = mExitRegistryMonitorEvent;
            handles[pcoipRegistryChangedEvent] = NativeMethods.CreateEvent(IntPtr.Zero, true, false, null);

            // Starts at the change index so the loop runs at least once, arming the notification
            // and doing an initial load.
            UInt32 signaled = pcoipRegistryChangedEvent;

            while (signaled != exitEvent)
            {
                // Each registration reports a single change, so it is renewed on every pass. It is
                // renewed before ReadValues, so a change made during the read still signals. It
                // also covers subkeys and returns at once, signaling the event later.
                if (NativeMethods.RegNotifyChangeKeyValue(openKey,
                    true,
                    NativeMethods.REG_NOTIFY_CHANGE.NAME |
                    NativeMethods.REG_NOTIFY_CHANGE.ATTRIBUTES |
                    NativeMethods.REG_NOTIFY_CHANGE.LAST_SET |
                    NativeMethods.REG_NOTIFY_CHANGE.SECURITY,
                    handles[pcoipRegistryChangedEvent],
                    true) != 0)
                {
                    Log.Error("Could in RegNotifyChangeKeyValue.");
                }

                ReadValues();
                // Runs on the monitor thread, also once at startup with no change; handlers that
                // touch Windows Forms controls must marshal to the UI thread.
                if (ConfigChanged != null) ConfigChanged();

                // Returns when either handle is signaled; if both are, the lower index, the exit
                // event, is reported.
                signaled = NativeMethods.WaitForMultipleObjects(2, handles, false, WAIT_INFINITE);

                //Keep it as close to 0 for bounds checking. signaled 0 is our quit event.
                if (signaled == WAIT_FAILED)
                {
                    // On failure signaled stays 0xFFFFFFFF, which is not the exit index, so the
                    // loop continues.
                    Log.Error("Error waiting for registry change!");
                }
                else
                {
                    signaled = signaled - WAIT_OBJECT_0;
                }
            }

            NativeMethods.RegCloseKey(openKey);
            NativeMethods.CloseHandle(handles[pcoipRegistryChangedEvent]);
        }

        #region NativeMethods
        internal static class NativeMethods
        {
            [Flags]
            public enum REG_NOTIFY_CHANGE : uint
            {
                /// <summary>
                /// Flags are OR-ed together to watch names, attributes, value writes and security
                /// changes.
                /// </summary>
                NAME = (0x00000001),
                ATTRIBUTES = (0x00000002),
                LAST_SET = (0x00000004),
                SECURITY = (0x00000008)
            }

            //Imported for monitoring registry change notifications. Used in a while loop in another thread
            // so we can just block until an event happens.
            [DllImport("advapi32.dll", BestFitMapping = false, CharSet = CharSet.Auto)]
            public static extern int RegOpenKeyEx(UIntPtr hKey,
            string subKey,
              int ulOptions,
              int samDesired,
              out IntPtr hkResult);


            //Imported to create an looping bool we can use in the monitor thread to signal it to quit.
            [DllImport("kernel32.dll", SetLastError = false, BestFitMapping = false, CharSet = CharSet.Auto)]
            public static extern IntPtr CreateEvent(
                    IntPtr lpEventAttributes,
                    bool bManualReset,
                    bool bInitialState,
                    string lpName);

            [DllImport("kernel32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool CloseHandle(
                IntPtr hHandle);

            [DllImport("kernel32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool SetEvent(IntPtr hEvent);

            [DllImport("kernel32.dll")]
            public static extern UInt32 WaitForMultipleObjects(
                UInt32 nCount,
                IntPtr[] lpHandles,
                bool bWaitAll,
                UInt32 dwMilliseconds);

            [DllImport("advapi32.dll")]
            public static extern Int32 RegCloseKey(IntPtr hKey);

            [DllImport("Advapi32.dll")]
            public static extern Int32 RegNotifyChangeKeyValue(IntPtr hKey,
                bool watchSubtree,
                REG_NOTIFY_CHANGE notifyFilter,
                IntPtr hEvent,
                bool asynchronous);
        }

        #endregion

        #endregion
    }

}
