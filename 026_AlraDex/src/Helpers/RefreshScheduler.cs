/*
 * Tracks when the last load started and the earliest time a refresh is wanted. Want only moves
 * WantAt earlier and MarkLoadStarted clears it.
 */
using System;

namespace Helpers
{
    /// <summary>
    /// Decides when a refresh is due after a load has started. Plain
    /// arithmetic over DateTimes, so it is testable without Revit.
    /// </summary>
    public sealed class RefreshScheduler
    {
        public DateTime LoadStarted { get; private set; } = DateTime.MinValue;

        public RefreshScheduler(TimeSpan every)
        {
            Every = every;
        }

        public TimeSpan Every { get; }
        public DateTime? WantAt { get; private set; }
        public bool AfterWrite { get; private set; }

        public void MarkLoadStarted(DateTime now)
        {
            LoadStarted = now;
            WantAt = null;
        }

        public bool IsDue(DateTime now)
        {
            // MinValue means no load has started, so nothing is due yet. With Every = 5 s and a
            // start at 10:00:00, it is due from 10:00:05.
            return LoadStarted != DateTime.MinValue && now - LoadStarted >= Every;
        }

        public void Update(DateTime now, bool loading, bool wireUp, bool securing, DateTime startedOn)
        {
            if (wireUp)
            {
                // While securing, a wire-up only sets AfterWrite; FlushPendingWrite later turns it
                // into a want at its own time.
                if (securing) { AfterWrite = true; }
                else if (startedOn > LoadStarted)
                {
                    // Only wire-ups that began after the current load started ask for a refresh
                    // right away.
                    Want(now);
                }
            }
            if (loading)
            {
                // Start 10:00, Every 5 min: now 10:02 wants 10:05, and now 10:07 wants 10:07.
                Want(Max(now, AddCapped(LoadStarted, Every)));
            }
        }

        public void FlushPendingWrite(DateTime now)
        {
            if (!AfterWrite) { return; }
            AfterWrite = false;
            Want(now);
        }

        private void Want(DateTime t)
        {
            if (WantAt == null || t < WantAt)
                WantAt = t;
        }

        private static DateTime Max(DateTime a, DateTime b) { return a > b ? a : b; }

        private static DateTime AddCapped(DateTime a, TimeSpan b)
        {
            // Caps at MaxValue instead of overflowing.
            return DateTime.MaxValue - a < b ? DateTime.MaxValue : a + b;
        }
    }
}
