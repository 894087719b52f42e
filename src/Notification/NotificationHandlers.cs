/*
 * Lets code subscribe to session count, session started and session ended events. Each event is
 * raised through a virtual On method, which invokes every handler on the caller's thread and does
 * nothing when none is attached.
 */
using System;

namespace Valrolio.Notification
{
    public class NotificationHandlers
    {
        public class SessionCountEventArgs : EventArgs
        {
            public SessionCountEventArgs(int count)
            {
                Count = count;
            }
            /// <summary>
            /// The constructor sets Count once, and the private setter keeps subscribers from
            /// changing it.
            /// </summary>
            public int Count { get; private set; }
        }
        public delegate void OnSessionCountEventHandler(object sender, SessionCountEventArgs e);
        public event OnSessionCountEventHandler SessionCountHandler;
        public virtual void OnSessionCountChanged(SessionCountEventArgs e)
        {
            SessionCountHandler?.Invoke(this, e);
        }

        public delegate void OnSessionStartedEventHandler(object sender, EventArgs e);
        public event OnSessionStartedEventHandler SessionStartedHandler;
        public virtual void OnSessionStarted(EventArgs e)
        {
            SessionStartedHandler?.Invoke(this, e);
        }

        public delegate void OnSessionEndedEventHandler(object sender, EventArgs e);
        public event OnSessionEndedEventHandler SessionEndedHandler;
        public virtual void OnSessionEnded(EventArgs e)
        {
            SessionEndedHandler?.Invoke(this, e);
        }
    }
}
