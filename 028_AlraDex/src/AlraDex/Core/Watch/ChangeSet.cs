/*
 * Collects what happened to model elements over several edits. Each Record call merges one edit's
 * added, modified and deleted ids into a net ChangeKind per id, and also keeps edit names, a short
 * journal of steps and the reasons for falling back. When one edit or the running total grows too
 * large, the set switches to Whole, drops the per-id data and stops tracking ids, although names
 * and steps are still recorded. UndoDepth and OnlyUndoOf answer questions about the journal, and
 * MarkLinks flags changed links separately from elements.
 */
using System;
using System.Collections.Generic;

namespace AlraDex.Core.Watch
{
    /// <summary>Действие пользователя над журналом правок: отмена или возврат.</summary>
    [Flags]
    public enum ChangeOps
    {
        /// <summary>
        /// Ops collects the bitwise OR of every recorded op. The journal queries compare a step's
        /// op for equality with Undone or Redone, so a step that carries combined flags counts as
        /// neither.
        /// </summary>
        None = 0, Undone = 1, Redone = 2, Done = 4, RolledBack = 8,
    }

    /// <summary>Что стало с элементом за время накопления изменений.</summary>
    public enum ChangeKind : byte
    {
        None = 0, Added = 1, Modified = 2, Deleted = 3,
    }

    /// <summary>
    /// Один шаг журнала: действие и имена правок, которых оно коснулось.
    /// </summary>
    public sealed class ChangeStep
    {
        /// <summary>
        /// AddStep passes in a fresh list with null and empty names removed, so a step never shares
        /// the caller's collection.
        /// </summary>
        internal ChangeStep(ChangeOps op, System.Collections.Generic.IReadOnlyList<string> names)
        {
            Op = op; Names = names;
        }

        public ChangeOps Op { get; }
        public System.Collections.Generic.IReadOnlyList<string> Names { get; }
    }

    public sealed class ChangeSet
    {
        /// <summary>Больше этого числа элементов за одну правку — полный пересбор (Whole).</summary>
        public const int EventLimit = 5000;

        /// <summary>Выше — не копим: дальше только Whole.</summary>
        public const int Limit = 10000;

        /// <summary>Дальше имена не хранятся, а только считаются (NamesDropped).</summary>
        public const int NamesLimit = 20;
        /// <summary>
        /// Reasons past the eighth are silently ignored, and so are repeated ones.
        /// </summary>
        private const int ReasonsLimit = 8;

        /// <summary>Дальше шаги только считаются (StepsDropped); ответ о составе журнала — только при нуле.</summary>
        public const int StepsLimit = 20;
        /// <summary>
        /// Counts every Record call, including those made after Whole is set.
        /// </summary>
        public int Events { get; private set; }
        public ChangeOps Ops { get; private set; }
        public bool Whole { get; private set; }
        public bool Links { get; private set; }
        /// <summary>
        /// Once a MarkLinks call has no path, this stays true for the life of the set. LinkPaths
        /// then reports an empty list even though _linkPaths keeps collecting paths.
        /// </summary>
        private bool _linksUnknown;

        /// <summary>Файлы изменившихся ссылок. Пустой список при Links значит «каких именно — неизвестно».</summary>
        public System.Collections.Generic.IReadOnlyList<string> LinkPaths
        {
            get { return _linksUnknown ? (System.Collections.Generic.IReadOnlyList<string>)new string[0] : _linkPaths; }
        }
        /// <summary>
        /// Net kind per element id. An id that is missing here reads as None through KindOf.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<long, ChangeKind> _ids
            = new System.Collections.Generic.Dictionary<long, ChangeKind>();
        private readonly System.Collections.Generic.List<string> _names = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.IReadOnlyList<string> Names { get { return _names; } }
        public int NamesDropped { get; private set; }
        private readonly System.Collections.Generic.List<string> _reasons = new System.Collections.Generic.List<string>();
        private readonly System.Collections.Generic.List<string> _linkPaths = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Ids first seen as Added in this set. A Delete never removes an id from here, so an
        /// element created in this session and later re-added goes back to Added rather than to
        /// Modified.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<long> _born = new System.Collections.Generic.HashSet<long>();

        private readonly System.Collections.Generic.List<ChangeStep> _steps =
            new System.Collections.Generic.List<ChangeStep>();

        /// <summary>
        /// Шаги в порядке событий, не больше StepsLimit.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<ChangeStep> Steps { get { return _steps; } }

        /// <summary>Сколько шагов не вошло в журнал сверх StepsLimit.</summary>
        public int StepsDropped { get; private set; }

        public System.Collections.Generic.IReadOnlyList<string> Reasons { get { return _reasons; } }

        public int Count { get { return _ids.Count; } }
        /// <summary>
        /// Links alone makes the set non-empty. Ops and Names are not looked at.
        /// </summary>
        public bool IsEmpty { get { return Events == 0 && !Whole && !Links; } }

        /// <summary>
        /// Names and the step are recorded before the Whole check, so the journal stays complete
        /// even when id tracking has stopped.
        /// </summary>
        public void Record(ChangeOps op, System.Collections.Generic.IEnumerable<string> names, int total,
            System.Collections.Generic.IList<long> added, System.Collections.Generic.IList<long> modified,
            System.Collections.Generic.IList<long> deleted)
        {
            Events++;
            Ops |= op;
            AddNames(names);
            AddStep(op, names);
            if (Whole) return;
            // total is the element count the caller reports for this one edit. For example, 5001
            // switches to Whole without merging any of the lists.
            if (total > EventLimit)
            {
                MarkWhole("за одну правку изменилось элементов: " + total);
                return;
            }
            // The order is added, then modified, then deleted. An id that appears in both the
            // added and the deleted list of the same call therefore ends up Deleted.
            if (added != null) foreach (var id in added) Add(id);
            if (modified != null) foreach (var id in modified) Modify(id);
            if (deleted != null) foreach (var id in deleted) Delete(id);
            // This checks distinct ids after the merge. Once there are 10001, everything tracked
            // so far is discarded.
            if (_ids.Count > Limit) MarkWhole("накопилось изменённых элементов больше " + Limit);
        }

        /// <summary>
        /// Clearing _ids makes Count 0 and makes KindOf return None for every id, so callers must
        /// test Whole before trusting those answers.
        /// </summary>
        public void MarkWhole(string reason)
        {
            Whole = true;
            _ids.Clear();
            _born.Clear();
            AddReason(reason);
        }

        public void MarkLinks(string reason, string path = null)
        {
            Links = true;
            AddReason(reason);
            if (String.IsNullOrEmpty(path)) { _linksUnknown = true; return; }
            if (!_linkPaths.Contains(path)) _linkPaths.Add(path);
        }

        public ChangeKind KindOf(long id)
        {
            ChangeKind k;
            return _ids.TryGetValue(id, out k) ? k : ChangeKind.None;
        }

        /// <summary>
        /// Builds a new list on each call, in dictionary enumeration order.
        /// </summary>
        public System.Collections.Generic.List<long> Of(ChangeKind kind)
        {
            var result = new System.Collections.Generic.List<long>();
            foreach (var pair in _ids)
                if (pair.Value == kind) result.Add(pair.Key);
            return result;
        }

        public int CountOf(ChangeKind kind)
        {
            int n = 0;
            foreach (var pair in _ids)
                if (pair.Value == kind) n++;
            return n;
        }

        // Удалённое и снова появившееся: новое в этой сессии остаётся новым, прежнее считается изменённым.
        private void Add(long id)
        {
            ChangeKind k;
            // A Deleted id comes back as Added only if it was born here. For example, id 7 deleted
            // and then re-added ends Modified, while id 8 added, deleted and re-added ends Added.
            // Added and Modified ids are left as they are.
            if (!_ids.TryGetValue(id, out k)) { _ids[id] = ChangeKind.Added; _born.Add(id); return; }
            if (k == ChangeKind.Deleted) _ids[id] = _born.Contains(id) ? ChangeKind.Added : ChangeKind.Modified;
        }

        private void Modify(long id)
        {
            ChangeKind k;
            // An Added id stays Added when it is modified, because only an unseen or Deleted id is
            // rewritten.
            if (!_ids.TryGetValue(id, out k)) { _ids[id] = ChangeKind.Modified; return; }
            if (k == ChangeKind.Deleted) _ids[id] = _born.Contains(id) ? ChangeKind.Added : ChangeKind.Modified;
        }

        /// <summary>
        /// Overwrites any earlier kind. An element that was added and then deleted ends Deleted,
        /// not None.
        /// </summary>
        private void Delete(long id) { _ids[id] = ChangeKind.Deleted; }

        /// <summary>
        /// Сколько отмен приходится на эти имена: отменено минус возвращено.
        /// exact — false, если часть шагов не вошла в журнал.
        /// </summary>
        public int UndoDepth(System.Collections.Generic.ICollection<string> names, out bool exact)
        {
            // Steps beyond StepsLimit were only counted, so the depth can be partial. Steps marked
            // Done do not change the depth.
            exact = StepsDropped == 0;
            if (names == null || names.Count == 0) return 0;
            int depth = 0;
            foreach (var step in _steps)
            {
                int mine = 0;
                // Each matching name counts once. With names {A,B} and the steps Undone{A,B},
                // Undone{A}, Redone{B}, the depth is 2+1-1 = 2.
                foreach (var n in step.Names) if (names.Contains(n)) mine++;
                if (mine == 0) continue;
                if (step.Op == ChangeOps.Undone) depth += mine;
                else if (step.Op == ChangeOps.Redone) depth -= mine;
            }
            return depth;
        }

        /// <summary>
        /// Все шаги журнала — отмены или возвраты, и каждый касается только этих имён.
        /// </summary>
        public bool OnlyUndoOf(System.Collections.Generic.ICollection<string> names)
        {
            // Returns false for an empty name set, an empty journal or any dropped step, because
            // in each case the whole journal cannot be vouched for.
            if (names == null || names.Count == 0 || _steps.Count == 0 || StepsDropped > 0) return false;
            foreach (var step in _steps)
            {
                if (step.Op != ChangeOps.Undone && step.Op != ChangeOps.Redone) return false;
                if (step.Names.Count == 0) return false;
                foreach (var n in step.Names) if (!names.Contains(n)) return false;
            }
            return true;
        }

        private void AddStep(ChangeOps op, System.Collections.Generic.IEnumerable<string> names)
        {
            // After 20 steps, further steps are only counted.
            if (_steps.Count >= StepsLimit) { StepsDropped++; return; }
            var kept = new System.Collections.Generic.List<string>();
            if (names != null)
                foreach (var n in names) if (!String.IsNullOrEmpty(n)) kept.Add(n);
            _steps.Add(new ChangeStep(op, kept));
        }

        private void AddNames(System.Collections.Generic.IEnumerable<string> names)
        {
            if (names == null) return;
            foreach (var name in names)
            {
                if (String.IsNullOrEmpty(name) || _names.Contains(name)) continue;
                // Names that do not fit are never stored. A dropped name that appears again is
                // counted again, so NamesDropped counts occurrences rather than distinct names.
                if (_names.Count >= NamesLimit) { NamesDropped++; continue; }
                _names.Add(name);
            }
        }

        private void AddReason(string reason)
        {
            if (String.IsNullOrEmpty(reason) || _reasons.Contains(reason) || _reasons.Count >= ReasonsLimit) return;
            _reasons.Add(reason);
        }
    }
}
