using System;

namespace AlraDex.Core.Watch
{
    // One open window watching a document: the changes waiting for it, its delivery plan, and counters of what was delivered and how long it took.
    public sealed class Watcher<TDocument> where TDocument : class
    {
        /// <summary>
        /// Watchers are built by Watchers.Add only.
        /// </summary>
        internal Watcher(object window, TDocument document, WatchMode mode, bool ownEdits)
        {
            Window = window;
            Document = document;
            OwnEdits = ownEdits;
            Plan = new DeliveryPlan(mode);
        }

        public object Window { get; }
        public TDocument Document { get; }
        public bool OwnEdits { get; }

        // What is delivered and when.
        public DeliveryPlan Plan { get; }

        // Counters of events, deliveries and checks.
        public int Events { get; private set; }   // what arrived, own edits excluded
        public int OwnSkipped { get; private set; }   // the window's own, not counted among the events
        public int Deliveries { get; private set; }   // deliveries applied
        public int Wholes { get; private set; }       // which were whole
        public TimeSpan Longest { get; private set; }         // the longest delivery
        public TimeSpan Total { get; private set; }   // all of them together
        public TimeSpan LongestEvent { get; private set; }    // the longest event
        public int Failures { get; private set; }     // deliveries that failed
        public int Checks { get; private set; }       // checks made
        public TimeSpan LongestCheck { get; private set; }    // the longest check
        public int Irrelevant { get; private set; }           // checks that found nothing relevant

        // Takes out what is waiting, leaving an empty set in its place.
        public ChangeSet Take()
        {
            // The pending set is swapped for a new one, so changes recorded after this go into the
            // next delivery.
            var set = Pending;
            Pending = new ChangeSet();
            Plan.Taken();
            return set;
        }

        // Counts a delivery and how long it took.
        public void Delivered(TimeSpan took, ChangeSet set)
        {
            Deliveries++;
            if (set != null && set.Whole) Wholes++;
            Total += took;
            if (took > Longest) Longest = took;
        }

        // The window has reloaded: what was waiting is dropped.
        public void Reloaded()
        {
            // Waiting changes are dropped without being delivered, because the reload already
            // shows them.
            Pending = new ChangeSet();
            Plan.Reloaded();
        }

        // Keeps the longest time an event took.
        public void EventTook(TimeSpan took) { if (took > LongestEvent) LongestEvent = took; }

        // A delivery that could not be applied: counted, not retried.
        public void Failed() { Failures++; }

        // Counts one check, whether it was relevant, and keeps the longest.
        public void CheckTook(TimeSpan took, bool relevant)
        {
            Checks++;
            if (!relevant) Irrelevant++;
            if (took > LongestCheck) LongestCheck = took;
        }

        // The changes waiting for this watcher.
        public ChangeSet Pending { get; private set; } = new ChangeSet();

        /// <summary>
        /// An own edit that is skipped counts in OwnSkipped, never in Events.
        /// </summary>
        internal void Counted(bool own) { if (own) OwnSkipped++; else Events++; }
    }
}
