/*
 * Per-window state kept by WindowRegistry: the window, its document, a Pending change tracker, a
 * Plan holding delivery state, and counters for events, deliveries, failures and checks. Pending
 * collects changes until TakePending hands them out. The constructor is internal, so sessions are
 * built only inside the assembly.
 */
using Batching;

namespace App.Store
{
    public sealed class WindowSession<TDocument> where TDocument : class
    {
        public ChangeTracker Pending { get; private set; } = new ChangeTracker();

        internal WindowSession(object window, TDocument document, PlanOptions options, bool ownEdits)
        {
            Window = window;
            Document = document;
            OwnEdits = ownEdits;
            Plan = new DeliveryState(options);
        }

        public object Window { get; }
        public TDocument Document { get; }
        public bool OwnEdits { get; }
        public DeliveryState Plan { get; }

        internal void CountEvent(bool ownSkipped)
        {
            // Skipped events from the window itself are counted separately from events accepted
            // for delivery.
            if (ownSkipped)
            {
                OwnSkipped++;
                return;
            }
            Events++;
        }

        public int Events { get; private set; }
        public int OwnSkipped { get; private set; }
        public int Deliveries { get; private set; }
        public int Wholes { get; private set; }
        public System.TimeSpan Longest { get; private set; }
        public System.TimeSpan Total { get; private set; }
        public System.TimeSpan LongestEvent { get; private set; }
        public int Failures { get; private set; }

        public int Checks { get; private set; }
        public int Irrelevant { get; private set; }
        public System.TimeSpan LongestCheck { get; private set; }

        public ChangeTracker TakePending()
        {
            // The tracker is swapped for a fresh one, so changes recorded after this call go into
            // the next batch. The caller owns the returned tracker.
            ChangeTracker taken = Pending;
            Pending = new ChangeTracker();
            Plan.ClearDeliveryFlags();
            return taken;
        }

        public void RecordDelivery(System.TimeSpan duration, ChangeTracker delivered)
        {
            Deliveries++;
            // A delivery counts as whole only when the delivered tracker is non-null and has Whole
            // set.
            if (delivered != null && delivered.Whole)
            {
                Wholes++;
            }
            Total += duration;
            if (duration > Longest)
            {
                Longest = duration;
            }
        }

        public void ResetPending()
        {
            // Drops the pending changes without handing them out. It clears the Plan's delivery
            // state, where TakePending clears only the delivery flags.
            Pending = new ChangeTracker();
            Plan.ClearDeliveryState();
        }

        public void NoteEventDuration(System.TimeSpan duration)
        {
            if (duration > LongestEvent)
            {
                LongestEvent = duration;
            }
        }

        public void RecordFailure()
        {
            Failures++;
        }

        public void RecordCheck(System.TimeSpan duration, bool relevant)
        {
            Checks++;
            // Checks judged not relevant are also tallied in Irrelevant.
            if (!relevant)
            {
                Irrelevant++;
            }
            if (duration > LongestCheck)
            {
                LongestCheck = duration;
            }
        }
    }
}
