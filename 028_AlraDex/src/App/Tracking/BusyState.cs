using System;

namespace App.Tracking
{
    // Tracks the "waiting on user" state. Subscribers to WaitingChanged are notified
    // whenever the flag actually changes; exceptions from handlers are swallowed.
    public static class BusyState
    {
        private static bool _waiting;

        public static bool Waiting => _waiting;

        public static event Action WaitingChanged;

        internal static void SetWaiting(bool value)
        {
            if (_waiting == value)
                return;
            _waiting = value;
            // The flag is stored before notifying, so handlers reading Waiting already see the new
            // value.
            try { WaitingChanged?.Invoke(); } catch { }
        }
    }
}
