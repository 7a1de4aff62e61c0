/*
 * Tracks one WindowSession per window and fans document changes out to the sessions showing that
 * document. On every Register or Unregister, the session array is rebuilt and swapped in under a
 * lock, so readers enumerate the current array without locking and never see a half-built list.
 * The Push and Note methods record changes into each session's Pending tracker and mark its Plan
 * pending. UpdatePlan and ScheduleDue drive each Plan's busy and stale handling. Documents are
 * matched through IsSame.
 */
using System;
using System.Collections.Generic;
using Batching;

namespace App.Store
{
    public sealed class WindowRegistry<TDocument> where TDocument : class
    {
        private readonly Func<TDocument, TDocument, bool> _same;
        private static readonly WindowSession<TDocument>[] Empty = new WindowSession<TDocument>[0];

        public WindowRegistry(Func<TDocument, TDocument, bool> same)
        {
            // Without a comparer, documents match only when they are the same instance.
            _same = same ?? delegate(TDocument x, TDocument y) { return (object)x == (object)y; };
        }

        private readonly object _lock = new object();
        /// <summary>
        /// volatile so readers see the latest array. This class never writes into an array once it
        /// has been published.
        /// </summary>
        private volatile WindowSession<TDocument>[] _all = Empty;

        public bool Any
        {
            get { return _all.Length > 0; }
        }

        public IReadOnlyList<WindowSession<TDocument>> All
        {
            get { return _all; }
        }

        public WindowSession<TDocument> Register(object window, TDocument document, PlanOptions options, bool ownEdits)
        {
            if (window == null)
            {
                throw new ArgumentNullException(la.Messages.gL());
            }
            var session = new WindowSession<TDocument>(window, document, options, ownEdits);
            lock (_lock)
            {
                // A window gets at most one session. Registering it again replaces the old
                // session, and the new session goes to the end.
                var sessions = new List<WindowSession<TDocument>>(_all.Length + 1);
                foreach (WindowSession<TDocument> existing in _all)
                {
                    if (existing.Window != window)
                    {
                        sessions.Add(existing);
                    }
                }
                sessions.Add(session);
                _all = sessions.ToArray();
            }
            return session;
        }

        public WindowSession<TDocument> Unregister(object window)
        {
            if (window == null)
            {
                return null;
            }
            lock (_lock)
            {
                WindowSession<TDocument> removed = null;
                var remaining = new List<WindowSession<TDocument>>(_all.Length);
                foreach (WindowSession<TDocument> session in _all)
                {
                    if (session.Window == window)
                    {
                        removed = session;
                        continue;
                    }
                    remaining.Add(session);
                }
                if (removed != null)
                {
                    // The shared Empty array is reused when the last session leaves. Nothing
                    // changes when the window wasn't registered.
                    _all = remaining.Count == 0 ? Empty : remaining.ToArray();
                }
                return removed;
            }
        }

        public WindowSession<TDocument> Find(object window)
        {
            if (window == null)
            {
                return null;
            }
            // Reads one snapshot of the array and compares windows by reference.
            foreach (WindowSession<TDocument> session in _all)
            {
                if (session.Window == window)
                {
                    return session;
                }
            }
            return null;
        }

        public List<WindowSession<TDocument>> FindByDocument(TDocument document)
        {
            if (document == null)
            {
                return null;
            }
            // Returns null rather than an empty list when no session matches, and also for a null
            // document.
            List<WindowSession<TDocument>> found = null;
            foreach (WindowSession<TDocument> session in _all)
            {
                if (IsSame(session.Document, document))
                {
                    if (found == null)
                    {
                        found = new List<WindowSession<TDocument>>(1);
                    }
                    found.Add(session);
                }
            }
            return found;
        }

        /// <summary>
        /// Records an edit into each given session and marks its Plan pending at now. Returns how
        /// many sessions received the edit.
        /// </summary>
        public int PushEdits(IList<WindowSession<TDocument>> sessions, object source, ChangeFlags flags, IEnumerable<string> names, int count, IList<long> added, IList<long> modified, IList<long> deleted, System.DateTime now)
        {
            if (sessions == null)
            {
                return 0;
            }
            int pushed = 0;
            foreach (WindowSession<TDocument> session in sessions)
            {
                // A change raised by a session's own window is only counted as skipped. If that
                // session has OwnEdits set, the change is delivered like any other.
                if (source != null && source == session.Window && !session.OwnEdits)
                {
                    session.CountEvent(true);
                }
                else
                {
                    session.CountEvent(false);
                    session.Pending.Record(flags, names, count, added, modified, deleted);
                    session.Plan.MarkPending(now);
                    pushed++;
                }
            }
            return pushed;
        }

        public int NoteDocumentChange(TDocument document, string reason, System.DateTime now)
        {
            int marked = 0;
            foreach (WindowSession<TDocument> session in _all)
            {
                // A null document marks every session for a whole refresh.
                if (document == null || IsSame(session.Document, document))
                {
                    session.Pending.MarkWhole(reason);
                    session.Plan.MarkPending(now);
                    marked++;
                }
            }
            return marked;
        }

        public int PushChange(TDocument document, object source, string first, string second, System.DateTime now)
        {
            IEnumerable<WindowSession<TDocument>> matching = FindByDocument(document);
            // When no session shows the document, or the document is null, the link change goes to
            // every session.
            IEnumerable<WindowSession<TDocument>> sessions = matching ?? _all;
            int pushed = 0;
            foreach (WindowSession<TDocument> session in sessions)
            {
                if (source != null && source == session.Window && !session.OwnEdits)
                {
                    session.CountEvent(true);
                }
                else
                {
                    session.Pending.MarkLink(first, second);
                    session.Plan.MarkPending(now);
                    pushed++;
                }
            }
            return pushed;
        }

        public void UpdatePlan(TDocument document, bool busy, System.DateTime now)
        {
            foreach (WindowSession<TDocument> session in _all)
            {
                // A null document applies the busy state to every session.
                if (document == null || IsSame(session.Document, document))
                {
                    if (busy)
                    {
                        session.Plan.MarkBusy(now);
                    }
                    else
                    {
                        session.Plan.ClearBusy();
                    }
                }
            }
        }

        public bool AnyBusy
        {
            get
            {
                // Scans one snapshot of the array and stops at the first busy session.
                foreach (WindowSession<TDocument> session in _all)
                {
                    if (session.Plan.Busy)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public int ScheduleDue(string reason, System.DateTime now)
        {
            int scheduled = 0;
            foreach (WindowSession<TDocument> session in _all)
            {
                // Only sessions whose Plan.ReleaseIfStale(now) returns true get a whole refresh
                // queued.
                if (session.Plan.ReleaseIfStale(now))
                {
                    session.Pending.MarkWhole(reason);
                    session.Plan.MarkPending(now);
                    scheduled++;
                }
            }
            return scheduled;
        }

        private bool IsSame(TDocument left, TDocument right)
        {
            // Null never matches, even against null. An exception from the comparer counts as no
            // match.
            if (left == null || right == null)
            {
                return false;
            }
            if ((object)left == (object)right)
            {
                return true;
            }
            try
            {
                return _same(left, right);
            }
            catch
            {
                return false;
            }
        }
    }
}
