using System;
using System.Collections.Generic;

namespace AlraDex.Core.Watch
{
    // The open windows and what each has coming. One document may be shown by several windows at once, and a change has to reach every one of them.
    public sealed class Watchers<TDocument> where TDocument : class
    {
        private readonly Func<TDocument, TDocument, bool> _same;
        private readonly object _lock = new object();
        /// <summary>
        /// The array is replaced, never changed in place. Readers iterate a snapshot without the
        /// lock, and only writers lock.
        /// </summary>
        private volatile Watcher<TDocument>[] _all = Empty;

        /// <summary>
        /// Without a comparer, documents match only by reference.
        /// </summary>
        public Watchers(Func<TDocument, TDocument, bool> same) { _same = same ?? ((first, second) => ReferenceEquals(first, second)); }

        public bool Any { get { return _all.Length > 0; } }
        public IReadOnlyList<Watcher<TDocument>> All { get { return _all; } }

        // Starts watching for a window. A window already watched is replaced by a fresh watcher.
        public Watcher<TDocument> Add(object window, TDocument document, WatchMode mode, bool ownEdits)
        {
            if (window == null) throw new ArgumentNullException("window");
            var added = new Watcher<TDocument>(window, document, mode, ownEdits);
            lock (_lock)
            {
                var next = new List<Watcher<TDocument>>(_all.Length + 1);
                // Windows are compared by reference, so the replaced watcher's counters and
                // pending changes are lost.
                foreach (var existing in _all) if (existing.Window != window) next.Add(existing);
                next.Add(added);
                _all = next.ToArray();
            }
            return added;
        }

        public Watcher<TDocument> Remove(object window)
        {
            if (window == null) return null;
            lock (_lock)
            {
                Watcher<TDocument> removed = null;
                var next = new List<Watcher<TDocument>>(_all.Length);
                foreach (var existing in _all)
                {
                    if (existing.Window == window) removed = existing;
                    else next.Add(existing);
                }
                // When the last watcher goes, the shared empty array is used again.
                if (removed != null) _all = next.Count == 0 ? Empty : next.ToArray();
                return removed;
            }
        }

        // The watcher of a window, or null.
        public Watcher<TDocument> Of(object window)
        {
            if (window == null) return null;
            foreach (var watcher in _all) if (watcher.Window == window) return watcher;
            return null;
        }

        // The watchers showing a document. Null when there are none.
        public List<Watcher<TDocument>> For(TDocument document)
        {
            if (document == null) return null;
            List<Watcher<TDocument>> targets = null;
            foreach (var watcher in _all)
            {
                if (!Same(watcher.Document, document)) continue;
                if (targets == null) targets = new List<Watcher<TDocument>>(1);
                targets.Add(watcher);
            }
            return targets;
        }

        // Records a change against the given watchers (null targets records nothing). The window that made the change itself is only counted, unless it asked for its own edits. Returns how many watchers it was recorded against.
        public int Record(IList<Watcher<TDocument>> targets, object own, ChangeOps op, IEnumerable<string> names, int total, IList<long> added, IList<long> modified, IList<long> deleted, DateTime now)
        {
            if (targets == null) return 0;
            var recorded = 0;
            foreach (var watcher in targets)
            {
                // The change is still counted for the window, but it is neither queued nor
                // scheduled.
                if (own != null && own == watcher.Window && !watcher.OwnEdits)
                {
                    watcher.Counted(true);
                    continue;
                }
                watcher.Counted(false);
                watcher.Pending.Record(op, names, total, added, modified, deleted);
                watcher.Plan.Changed(now);
                recorded++;
            }
            return recorded;
        }

        // Marks everything waiting against a document to be read whole, for the given reason. A document that is not given reaches every watcher.
        public int MarkWhole(TDocument document, string reason, DateTime now)
        {
            var recorded = 0;
            foreach (var watcher in _all)
            {
                if (document != null && !Same(watcher.Document, document)) continue;
                watcher.Pending.MarkWhole(reason);
                watcher.Plan.Changed(now);
                recorded++;
            }
            return recorded;
        }

        // Marks an exchange with the model as started or ended for the watchers of a document; a document that is not given reaches every watcher.
        public void SetBusy(TDocument document, bool busy, DateTime now)
        {
            foreach (var watcher in _all)
            {
                if (document != null && !Same(watcher.Document, document)) continue;
                if (busy) watcher.Plan.ExchangeStarted(now);
                else watcher.Plan.ExchangeEnded();
            }
        }

        // Whether any watcher has an exchange running.
        public bool AnyBusy
        {
            get
            {
                foreach (var watcher in _all) if (watcher.Plan.Busy) return true;
                return false;
            }
        }

        // Gives up exchanges that never ended: each such watcher gets everything marked whole for the given reason. Returns how many were given up this way.
        public int ExpireBusy(string reason, DateTime now)
        {
            var given = 0;
            foreach (var watcher in _all)
            {
                if (!watcher.Plan.ExchangeLost(now)) continue;
                watcher.Pending.MarkWhole(reason);
                watcher.Plan.Changed(now);
                given++;
            }
            return given;
        }

        // Records a change of linked content against the watchers of a document, or against every watcher when none shows it. The window that made the change itself is only counted, unless it asked for its own edits.
        public int MarkLinks(TDocument document, object own, string reason, string path, DateTime now)
        {
            // A document nobody shows reaches every watcher.
            var targets = For(document) ?? (IEnumerable<Watcher<TDocument>>)_all;
            var recorded = 0;
            foreach (var watcher in targets)
            {
                if (own != null && own == watcher.Window && !watcher.OwnEdits) { watcher.Counted(true); continue; }
                watcher.Pending.MarkLinks(reason, path);
                watcher.Plan.Changed(now);
                recorded++;
            }
            return recorded;
        }

        private bool Same(TDocument first, TDocument second)
        {
            // A null document never matches, so a watcher without one is reached only by calls
            // given no document.
            if (first == null || second == null) return false;
            if (ReferenceEquals(first, second)) return true;
            // A comparer that throws is read as no match.
            try { return _same(first, second); }
            catch { return false; }
        }

        private static readonly Watcher<TDocument>[] Empty = new Watcher<TDocument>[0];
    }
}
