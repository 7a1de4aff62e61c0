/*
 * Tracks one pending delivery through waiting, posting and acknowledgement, and decides step by
 * step what should happen next. A caller marks work pending with a timestamp, then polls
 * NextAction. NextAction weighs the pause since the last change, a busy period, the caller's
 * allowed and focused flags, and the current mode. A post is started by BeginPost or SetPosted and
 * cleared by ClearPosted, AcknowledgePost or CompletePost. SwitchToOnReturn moves the mode to
 * OnReturn when enough time has elapsed. All state is kept in plain properties with no locking.
 */
namespace App.Pending
{
    using System;
    using DeliveryAction = AlraDex.Core.Watch.DeliveryStep;
    using DeliveryMode = AlraDex.Core.Watch.WatchMode;

    /// <summary>
    /// <c>App.Pending.ReturnDeliveryState</c>
    /// </summary>
    public sealed class ReturnDeliveryState
    {
        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState</c>
        /// </summary>
        public static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(300);

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState</c>
        /// </summary>
        public static readonly TimeSpan SlowLimit = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState</c>
        /// </summary>
        public static readonly TimeSpan BusyLimit = TimeSpan.FromMinutes(10);

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState</c>
        /// </summary>
        public ReturnDeliveryState(DeliveryMode mode)
        {
            Mode = mode;

            // Chosen keeps the mode given at construction, while Mode can later change through
            // SwitchToOnReturn.
            Chosen = mode;
        }

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState.Mode</c>
        /// </summary>
        public DeliveryMode Mode { get; private set; }

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState.Chosen</c>
        /// </summary>
        public DeliveryMode Chosen { get; }

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState.Slowed</c>
        /// </summary>
        public bool Slowed { get; private set; }

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState.Pending</c>
        /// </summary>
        public bool Pending { get; private set; }

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState.Posted</c>
        /// </summary>
        public bool Posted { get; private set; }

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState.Busy</c>
        /// </summary>
        public bool Busy
        {
            get
            {
                // Busy is derived from BusySince, so SetBusy, ClearBusy and TryExpireBusy are the
                // only ways to change it.
                return BusySince != null;
            }
        }

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState.BusySince</c>
        /// </summary>
        public DateTime? BusySince { get; private set; }

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState.SetBusy</c>
        /// </summary>
        public void SetBusy(DateTime now)
        {
            BusySince = now;
        }

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState.ClearBusy</c>
        /// </summary>
        public void ClearBusy()
        {
            BusySince = null;
        }

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState.TryExpireBusy</c>
        /// </summary>
        public bool TryExpireBusy(DateTime now)
        {
            // Returns false when not busy or when less than BusyLimit has passed. Busy for 9
            // minutes gives false; 10 minutes or more clears the busy state and gives true.
            if (BusySince == null || now - BusySince.Value < BusyLimit)
            {
                return false;
            }

            BusySince = null;

            return true;
        }

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState.LastChange</c>
        /// </summary>
        public DateTime LastChange { get; private set; }

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState.Checks</c>
        /// </summary>
        public bool Checks { get; set; }

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState.Relevant</c>
        /// </summary>
        public bool Relevant { get; private set; }

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState.ReturnedTo</c>
        /// </summary>
        public bool ReturnedTo { get; private set; }

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState.MarkPending</c>
        /// </summary>
        public void MarkPending(DateTime now)
        {
            Pending = true;

            // Each call restarts the pause, so repeated changes keep pushing delivery back.
            LastChange = now;
        }

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState.NoteReturned</c>
        /// </summary>
        public void NoteReturned()
        {
            // A return is only noted while work is pending; one that arrives with nothing pending
            // is not remembered.
            if (Pending)
            {
                ReturnedTo = true;
            }
        }

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState.IsReadyToDeliver</c>
        /// </summary>
        public bool IsReadyToDeliver(DateTime now)
        {
            // Unlike NextAction, this ignores Posted, the allowed flag and the mode.
            return Pending && Busy == false && now - LastChange >= Pause;
        }

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState.NextAction</c>
        /// </summary>
        public DeliveryAction NextAction(DateTime now, bool allowed, bool focused)
        {
            // The checks run in a fixed order: idle or posted wins over busy, and busy wins over
            // the pause. For example, pending marked at 0 ms with now at 200 ms gives Wait; at 300
            // ms it moves on to the allowed check.
            if (Pending == false || Posted)
            {
                return DeliveryAction.Idle;
            }

            if (Busy)
            {
                return DeliveryAction.Blocked;
            }

            if (now - LastChange < Pause)
            {
                return DeliveryAction.Wait;
            }

            if (allowed == false)
            {
                return DeliveryAction.Blocked;
            }

            // In OnReturn mode, an unfocused caller with no noted return gets Return when checks
            // are off or the post was found relevant, and Check otherwise. If the caller is
            // focused or a return was noted, it falls through to Deliver.
            if (Mode == DeliveryMode.OnReturn && focused == false && ReturnedTo == false)
            {
                if (Checks == false || Relevant)
                {
                    return DeliveryAction.Return;
                }

                return DeliveryAction.Check;
            }

            return DeliveryAction.Deliver;
        }

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState.BeginPost</c>
        /// </summary>
        public void BeginPost()
        {
            Posted = true;

            // Starting a post clears any earlier return note, so only a NoteReturned call made
            // after this point sets it again.
            ReturnedTo = false;
        }

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState.ClearPosted</c>
        /// </summary>
        public void ClearPosted()
        {
            Posted = false;
        }

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState.AcknowledgePost</c>
        /// </summary>
        public bool AcknowledgePost()
        {
            Posted = false;

            // Returns Pending, so the same call both clears the post and tells the caller whether
            // work remains.
            return Pending;
        }

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState.SetPosted</c>
        /// </summary>
        public void SetPosted()
        {
            Posted = true;
        }

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState.CompletePost</c>
        /// </summary>
        public void CompletePost(bool relevant)
        {
            Posted = false;

            // Relevant is only raised here. A false argument leaves an earlier true in place until
            // ResetPending or ClearPendingState lowers it.
            if (relevant)
            {
                Relevant = true;
            }
        }

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState.ResetPending</c>
        /// </summary>
        public void ResetPending()
        {
            Pending = false;

            ReturnedTo = false;

            Relevant = false;
        }

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState.SwitchToOnReturn</c>
        /// </summary>
        public bool SwitchToOnReturn(TimeSpan elapsed)
        {
            // Posted is cleared on every path, even when the mode stays unchanged.
            Posted = false;

            if (elapsed < SlowLimit || Mode == DeliveryMode.OnReturn)
            {
                return false;
            }

            Mode = DeliveryMode.OnReturn;

            // Slowed records that the switch happened, and nothing in this class lowers it again.
            Slowed = true;

            return true;
        }

        /// <summary>
        /// <c>App.Pending.ReturnDeliveryState.ClearPendingState</c>
        /// </summary>
        public void ClearPendingState()
        {
            Pending = false;

            ReturnedTo = false;

            Relevant = false;
        }
    }
}
