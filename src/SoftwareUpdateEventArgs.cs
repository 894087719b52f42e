/*
 * Carries a SoftwareUpdateWorker.EventTrigger value to event handlers; the constructor sets it,
 * and nothing outside can change it afterwards.
 */
using System;

namespace Valrolio
{
    public class SoftwareUpdateEventArgs : EventArgs
    {
        public SoftwareUpdateWorker.EventTrigger Trigger { get; private set; }

        public SoftwareUpdateEventArgs(SoftwareUpdateWorker.EventTrigger trigger)
        {
            Trigger = trigger;
        }
    }
}
