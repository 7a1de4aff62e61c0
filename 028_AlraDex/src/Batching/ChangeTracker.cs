/*
 * Merges a batch of change events into one summary. Each Record call counts the event, merges its
 * operation flags, and collects distinct names plus a bounded list of steps. It also folds the
 * event's added, modified and deleted id lists into one latest state per id. When one event
 * reports more than EventLimit changes, or the merged ids exceed Limit, the tracker switches to
 * Whole mode: it drops per-id state and keeps a reason. After that, later events still count, add
 * names and add steps, but ids are no longer tracked. MarkLink tracks link changes separately.
 * NetUndoCount and IsFullyUndoable read the stored steps afterwards.
 */
using System;
using System.Collections.Generic;
using SyncOp = Common.UndoState;
using SyncTouch = Common.ChangeKind;

namespace Batching
{
    public sealed class ChangeTracker
    {
        /// <summary>
        /// An event reporting more changes than this is not itemised; Record marks the whole batch
        /// instead.
        /// </summary>
        public const int EventLimit   = 5000;
        /// <summary>
        /// Checked only after an event's lists are folded in, so _ids may hold a few more ids than
        /// this just before MarkWhole clears it.
        /// </summary>
        public const int Limit        = 10000;
        public const int NamesLimit   = 20;
        /// <summary>
        /// NoteReason ignores reasons past this count, as well as duplicates and empty strings.
        /// </summary>
        private const int ReasonsLimit = 8;
        public const int StepsLimit   = 20;

        /// Repeated ids collapse into one key, so the count can be below the number of events.
        private readonly Dictionary<long, SyncTouch> _ids = new Dictionary<long, SyncTouch>();

        /// Names in the order they arrived. The list is limited; NamesDropped says how many were cut off.
        private readonly List<string> _names = new List<string>();

        /// <summary>
        /// Distinct reasons from MarkWhole and MarkLink, kept in arrival order up to ReasonsLimit.
        /// </summary>
        private readonly List<string> _reasons = new List<string>();

        /// <summary>
        /// Distinct non-empty main paths passed to MarkLink.
        /// </summary>
        private readonly List<string> _linkPaths = new List<string>();

        /// Whatever does not fit goes into StepsDropped.
        private readonly List<OperationStep> _steps = new List<OperationStep>();

        /// Ids added here, so that an update after a delete is read as an addition rather than as a modification.
        private readonly HashSet<long> _born = new HashSet<long>();

        public int               Events          { get; private set; }
        public SyncOp            Ops             { get; private set; }
        public bool              Whole           { get; private set; }
        public bool              Links           { get; private set; }

        /// Empty when any link could not be named.
        public IReadOnlyList<string> LinkPaths => _linksUnknown ? System.Array.Empty<string>() : _linkPaths;

        /// <summary>
        /// Set by any MarkLink call without a path and never reset, so LinkPaths stays empty from
        /// then on even if later calls supply paths.
        /// </summary>
        private bool _linksUnknown;
        public IReadOnlyList<string> Names        => _names;
        public int               NamesDropped    { get; private set; }
        public IReadOnlyList<OperationStep> Steps => _steps;
        public int               StepsDropped    { get; private set; }
        public IReadOnlyList<string> Reasons     => _reasons;
        public int               Count           => _ids.Count;
        /// <summary>
        /// Record always increments Events, so a tracker is empty only when Record and MarkWhole
        /// were never called and MarkLink was never called.
        /// </summary>
        public bool              IsEmpty         => Events == 0 && !Whole && !Links;

        public void Record(SyncOp op, IEnumerable<string> names, int changes,
                           IList<long> added, IList<long> modified, IList<long> deleted)
        {
            // Counting, op merging, names and the step happen before the Whole check, so they keep
            // accumulating after per-id tracking stops.
            Events++;
            Ops |= op;
            AddNames(names);
            AddStep(op, names);

            if (Whole) return;

            if (changes > EventLimit)
            {
                MarkWhole("слишком много правок в одном событии: " + changes);
                return;
            }

            // Adds, then modifications, then deletions, so an id listed as both added and deleted
            // in one event ends as Deleted.
            if (added    != null) foreach (long i in added)    Add(i);
            if (modified != null) foreach (long i in modified) Modify(i);
            if (deleted  != null) foreach (long i in deleted)  Delete(i);

            // Example: with Limit 10000, an event that brings the distinct id count to 10001
            // clears all ids and switches to Whole mode.
            if (_ids.Count > Limit) MarkWhole("затронуто слишком много элементов: больше " + Limit);
        }

        public void MarkWhole(string reason)
        {
            Whole = true;
            _ids.Clear();
            _born.Clear();
            NoteReason(reason);
        }

        public void MarkLink(string reason, string mainPath = null)
        {
            Links = true;
            NoteReason(reason);
            if (string.IsNullOrEmpty(mainPath))
            {
                _linksUnknown = true;
                return;
            }
            if (!_linkPaths.Contains(mainPath)) _linkPaths.Add(mainPath);
        }

        public SyncTouch StateOf(long id) { SyncTouch t; return _ids.TryGetValue(id, out t) ? t : SyncTouch.None; }
        public List<long> IdsWithState(SyncTouch t)
        {
            var r = new List<long>();
            foreach (var kv in _ids) if (kv.Value == t) r.Add(kv.Key);
            return r;
        }

        public int CountWithState(SyncTouch t)
        {
            int n = 0;
            foreach (var kv in _ids) if (kv.Value == t) n++;
            return n;
        }

        private void Add(long id)
        {
            SyncTouch old;
            // A new id becomes Added and is remembered in _born. A Deleted id goes back to Added
            // if it was first seen as an addition, otherwise to Modified. Added and Modified ids
            // keep their state.
            if (!_ids.TryGetValue(id, out old)) { _ids[id] = SyncTouch.Added; _born.Add(id); return; }
            if (old == SyncTouch.Deleted) _ids[id] = _born.Contains(id) ? SyncTouch.Added : SyncTouch.Modified;
        }

        private void Modify(long id)
        {
            SyncTouch old;
            // An unseen id becomes Modified. An Added id stays Added, so adding then editing still
            // reads as an addition. A Deleted id follows the same _born rule as Add.
            if (!_ids.TryGetValue(id, out old)) { _ids[id] = SyncTouch.Modified; return; }
            if (old == SyncTouch.Deleted) _ids[id] = _born.Contains(id) ? SyncTouch.Added : SyncTouch.Modified;
        }

        /// <summary>
        /// Overwrites any earlier state, including Added. _born keeps the id, so a later re-add
        /// reads as Added again.
        /// </summary>
        private void Delete(long id) { _ids[id] = SyncTouch.Deleted; }

        /// Undone steps count up and redone steps count down for every name found in the collection.
        public int NetUndoCount(ICollection<string> preexisting, out bool full)
        {
            // full is false once any step was dropped, meaning the count covers only the first
            // StepsLimit events.
            full = StepsDropped == 0;
            if (preexisting == null || preexisting.Count == 0) return 0;
            int n = 0;
            foreach (OperationStep s in _steps)
            {
                int hits = 0;
                // Example: an Undone step with names [A, B] and a Redone step with [A], against
                // preexisting {A, B}, gives 2 - 1 = 1.
                foreach (string name in s.Names) if (preexisting.Contains(name)) hits++;
                if (hits == 0) continue;
                if      (s.Op == SyncOp.Undone) n += hits;
                else if (s.Op == SyncOp.Redone) n -= hits;
            }
            return n;
        }

        public bool IsFullyUndoable(ICollection<string> lost)
        {
            // Needs a non-empty lost set, at least one stored step and no dropped steps; otherwise
            // the answer is false.
            if (lost == null || lost.Count == 0 || _steps.Count == 0 || StepsDropped > 0) return false;
            foreach (OperationStep s in _steps)
            {
                // Every stored step must be an undo or redo whose names all appear in lost. A step
                // with no names fails.
                if (s.Op != SyncOp.Undone && s.Op != SyncOp.Redone) return false;
                if (s.Names.Count == 0) return false;
                foreach (string name in s.Names) if (!lost.Contains(name)) return false;
            }
            return true;
        }

        private void AddStep(SyncOp op, IEnumerable<string> names)
        {
            // Steps past the limit are only counted. Their names still reach AddNames, which runs
            // first.
            if (_steps.Count >= StepsLimit) { StepsDropped++; return; }
            var copy = new List<string>();
            // Empty names are filtered out but duplicates are kept, so a name repeated within one
            // event counts twice in NetUndoCount.
            if (names != null) foreach (string s in names) if (!string.IsNullOrEmpty(s)) copy.Add(s);
            _steps.Add(new OperationStep(op, copy));
        }

        private void AddNames(IEnumerable<string> names)
        {
            if (names == null) return;
            foreach (string s in names)
            {
                // A name that did not fit is not remembered, so NamesDropped grows again each time
                // that name reappears.
                if (string.IsNullOrEmpty(s) || _names.Contains(s)) continue;
                if (_names.Count >= NamesLimit) { NamesDropped++; continue; }
                _names.Add(s);
            }
        }

        private void NoteReason(string s)
        {
            if (string.IsNullOrEmpty(s) || _reasons.Contains(s) || _reasons.Count >= ReasonsLimit) return;
            _reasons.Add(s);
        }
    }
}
