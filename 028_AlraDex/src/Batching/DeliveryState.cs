/*
 * Holds the per-window state that decides when pending changes get delivered. MarkPending stamps
 * each change and restarts the Pause wait. NextAction reads the flags and picks idle, blocked,
 * wait, return, check or deliver. The post methods set and clear Posted around an in-flight
 * delivery. A busy mark older than BusyLimit can be dropped through ReleaseIfStale.
 * SwitchToOnReturnIfSlow moves Mode to OnReturn for good, while Chosen keeps the starting mode.
 */
using System;
using Step = AlraDex.Core.Watch.DeliveryStep;
using SyncMode = AlraDex.Core.Watch.WatchMode;

namespace Batching
{
    public sealed class DeliveryState
    {
        public DeliveryState(SyncMode initial) { Mode = initial; Chosen = initial; }
        public SyncMode Mode { get; private set; }
        public SyncMode Chosen { get; }
        public bool Slowed { get; private set; }

        public bool Pending { get; private set; }
        public bool Posted { get; private set; }
        public bool   Busy                    { get { return BusySince.HasValue; } }
        public System.DateTime? BusySince { get; private set; }
        public void MarkBusy(System.DateTime now) { BusySince = now; }
        public void ClearBusy() { BusySince = null; }

        /// False while the busy mark is younger than BusyLimit; otherwise the mark is dropped.
        public bool ReleaseIfStale(System.DateTime now)
        {
            // Example: marked at 12:00, a call at 12:05 returns false; a call at 12:10 clears the
            // mark and returns true. With no mark it returns true.
            if (BusySince.HasValue && now - BusySince.Value < BusyLimit) return false;
            BusySince = null;
            return true;
        }

        public DateTime LastChange { get; private set; }

        public bool   Checks    { get; set; }
        public bool   Relevant  { get; private set; }

        public bool   ReturnedTo { get; private set; }

        public void MarkPending(System.DateTime now) { Pending = true; LastChange = now; }
        /// <summary>
        /// Ignored unless a delivery is pending; ClearDeliveryFlags resets it.
        /// </summary>
        public void MarkReturned() { if (Pending) ReturnedTo = true; }
        public bool IsReadyToDeliver(System.DateTime now) { return Pending && !Busy && now - LastChange >= Pause; }

        public Step NextAction(System.DateTime now, bool writable, bool server)
        {
            // The order matters: nothing pending or a post already running beats busy, busy beats
            // the pause, and the pause beats a read-only model.
            if (!Pending || Posted) return Step.Idle;
            if (Busy)               return Step.Blocked;
            if (now - LastChange < Pause) return Step.Wait;
            if (!writable)          return Step.Blocked;

            // In OnReturn mode, outside server mode and before a return, delivery is held back. It
            // returns directly when checks are off or the window was already found relevant, and
            // asks for a check otherwise.
            if (Mode == SyncMode.OnReturn && !server && !ReturnedTo)
            {
                if (!Checks || Relevant) return Step.Return;
                return Step.Check;
            }
            return Step.Deliver;
        }

        /// <summary>
        /// Clears ReturnedTo, so a later OnReturn cycle needs a new return.
        /// </summary>
        public void BeginPost() { Posted = true; ReturnedTo = false; }
        public void EndPost() { Posted = false; }

        public bool FinishPost() { Posted = false; return Pending; }

        public void MarkPosted() { Posted = true; }

        /// <summary>
        /// An overlap marks the window Relevant, so the next OnReturn decision skips the check.
        /// </summary>
        public void CompletePost(bool overlap) { Posted = false; if (overlap) Relevant = true; }

        public void ClearDeliveryFlags() { Pending = false; ReturnedTo = false; Relevant = false; }

        public bool SwitchToOnReturnIfSlow(System.TimeSpan elapsed)
        {
            Posted = false;
            // Posted is cleared in every case. Example: 300 ms elapsed is at least SlowLimit (250
            // ms) and switches the mode; 200 ms does not.
            if (elapsed < SlowLimit || Mode == SyncMode.OnReturn) return false;
            Mode = SyncMode.OnReturn;
            Slowed = true;
            return true;
        }
        public void ClearDeliveryState() { Pending = false; ReturnedTo = false; Relevant = false; }

        /// <summary>
        /// Quiet time required after the latest MarkPending before delivery.
        /// </summary>
        public static readonly System.TimeSpan Pause = System.TimeSpan.FromMilliseconds(300);

        public static readonly System.TimeSpan SlowLimit = System.TimeSpan.FromMilliseconds(250);

        public static readonly System.TimeSpan BusyLimit = System.TimeSpan.FromMinutes(10);
    }
}
