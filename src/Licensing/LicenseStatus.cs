/*
 * Tracks a license state, days until expiry and last-change time behind one lock, raising a
 * changed or reset event on updates. A setter given the value it already holds raises nothing.
 * Setting State to Unknown, Pending or NoLicense also sets the expiry to InvalidExpiry, while
 * Valid and Grace replace only the state. Set copies another status unless that status is older.
 */
using System;

using Valrolio.Licensing;

namespace Valrolio.Licensing
{
    public class LicenseStatus
    {
        public enum LicenseState
        {
            Unknown,
            NoLicense,
            Valid,
            Grace,
            Pending
        }

        /// <summary>
        /// Written by Reset, Pending and RemoveLicense. The constructor that takes values, and Set,
        /// may store any value here.
        /// </summary>
        public const int InvalidExpiry = -1;

        public delegate void OnChangedEventHandler(object sender, EventArgs e);
        public event OnChangedEventHandler OnChangedHandler;
        public delegate void OnResetEventHandler(object sender, EventArgs e);
        public event OnResetEventHandler OnResetHandler;

        private object statusLock = new object();
        private LicenseState state;
        private int daysUntilExpiry;
        private DateTime lastUpdate;

        public LicenseStatus()
        {
            Reset();
        }

        public LicenseStatus(LicenseState state, int daysUntilExpiry, DateTime lastUpdate)
        {
            this.state = state;
            this.daysUntilExpiry = daysUntilExpiry;
            this.lastUpdate = lastUpdate;
        }

        public LicenseState State
        {
            get { return state; }
            set
            {
                // Assigning the current state returns here, so no event fires and lastUpdate stays
                // unchanged.
                if (state == value)
                    return;
                // For example, changing Valid to Pending sets DaysUntilExpiry to -1, while
                // changing Valid to Grace keeps the days.
                switch (value)
                {
                    case LicenseState.Unknown:
                        Reset();
                        break;
                    case LicenseState.Pending:
                        Pending();
                        break;
                    case LicenseState.NoLicense:
                        RemoveLicense();
                        break;
                    default:
                        lock (statusLock)
                        {
                            state = value;
                            OnChanged(EventArgs.Empty);
                        }
                        break;
                }
            }
        }

        public int DaysUntilExpiry
        {
            get { return daysUntilExpiry; }
            set
            {
                if (daysUntilExpiry != value)
                    lock (statusLock)
                    {
                        daysUntilExpiry = value;
                        OnChanged(EventArgs.Empty);
                    }
            }
        }

        public DateTime LastUpdate
        {
            get { return lastUpdate; }
        }

        protected virtual void OnChanged(EventArgs e)
        {
            lastUpdate = DateTime.Now;
            OnChangedHandler?.Invoke(this, e);
        }

        protected virtual void OnReset(EventArgs e)
        {
            lastUpdate = DateTime.Now;
            OnResetHandler?.Invoke(this, e);
        }

        public void Set(LicenseStatus other)
        {
            if (other == null) return;
            // Only a strictly older status is dropped. If other was stamped 10:00:05 and this one
            // 10:00:03, the copy happens, and lastUpdate becomes the current time rather than
            // other's.
            if (other.LastUpdate < lastUpdate)
            {
                Log.Debug("Ignoring stale license check result.");
                return;
            }

            lock (statusLock)
            {
                // The fields are copied directly, bypassing the State setter's helpers. OnChanged
                // therefore fires even when nothing differs, and other's days are kept whatever
                // its state.
                state = other.State;
                daysUntilExpiry = other.DaysUntilExpiry;
                OnChanged(EventArgs.Empty);
            }
        }

        // Private Functions

        private void Reset()
        {
            // When Reset runs from the constructor, no handler can be attached yet, so only
            // lastUpdate is set.
            lock (statusLock)
            {
                state = LicenseState.Unknown;
                daysUntilExpiry = InvalidExpiry;
                OnReset(EventArgs.Empty);
            }
        }

        private void Pending()
        {
            lock (statusLock)
            {
                state = LicenseState.Pending;
                daysUntilExpiry = InvalidExpiry;
                OnChanged(EventArgs.Empty);
            }
        }

        private void RemoveLicense()
        {
            lock (statusLock)
            {
                state = LicenseState.NoLicense;
                daysUntilExpiry = InvalidExpiry;
                OnChanged(EventArgs.Empty);
            }
        }
    }
}
