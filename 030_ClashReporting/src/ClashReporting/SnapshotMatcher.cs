using System;
using System.Collections.Generic;
using System.Linq;

namespace ClashReporting
{
    /// <summary>
    /// One concrete occurrence of a clash participant, tied to the side it sits on.
    /// </summary>
    public sealed class ElementEntry
    {
        /// <summary>
        /// Internal so only the matcher creates occurrences; a null key becomes empty, which later
        /// means "no link key of its own".
        /// </summary>
        internal ElementEntry(IssueItem row, bool first, long number, string? key)
        {
            Row = row;
            First = first;
            Number = number;
            Key = key ?? string.Empty;
        }

        /// <summary>The clash the part belongs to.</summary>
        public IssueItem Row { get; }

        /// <summary>Whether this occurrence is the first participant of that clash.</summary>
        public bool First { get; }

        /// <summary>The participant's element id.</summary>
        public long Number { get; }

        /// <summary>The participant's normalised link key, or empty.</summary>
        public string Key { get; }

        /// <summary>
        /// Which model this participant was found in: <see cref="ReferenceKind.Host"/> for the
        /// current model, <see cref="ReferenceKind.Link"/> for a linked model, or
        /// <see cref="ReferenceKind.Other"/> for a model that is neither. Set by the matcher.
        /// </summary>
        public ReferenceKind Place { get; internal set; }

        /// <summary>The <see cref="ClashElement"/> for this occurrence's side of the clash.</summary>
        public ClashElement Participant => First ? Row.Item.FirstParticipant : Row.Item.SecondParticipant;

        /// <summary>This occurrence's side's current presence state.</summary>
        public LinkStatus Presence => Row.GetPresence(First);
    }

    /// <summary>
    /// Everything one refresh worked out. <see cref="Gone"/> and <see cref="Back"/> are the
    /// occurrences whose side crossed the deleted/exists line: disappeared or reappeared.
    /// </summary>
    public sealed class ChangeSet
    {
        /// <summary>Occurrences whose side has reappeared.</summary>
        public bool Any => Gone.Count > 0 || Back.Count > 0;
        /// <summary>Whether any row's recorded deleted state has changed.</summary>
        public bool Flipped { get; internal set; }
        /// <summary>Occurrences whose side has disappeared.</summary>
        public List<ElementEntry> Gone { get; } = new List<ElementEntry>();
        /// <summary>Occurrences whose side has reappeared.</summary>
        public List<ElementEntry> Back { get; } = new List<ElementEntry>();
    }

    /// <summary>
    /// The baseline of one row set, so a refresh can be diffed against it. The host part is
    /// indexed by element id; the link part and the rest are pooled and matched by key.
    /// </summary>
    public sealed class ElementMatcher
    {
        /// <summary>
        /// Both sides of a clash, first participant then second, so each row yields up to two
        /// occurrences.
        /// </summary>
        private static readonly bool[] Both = { true, false };

        // The host part, by element id (several occurrences can share one).
        private Dictionary<long, List<ElementEntry>>? _host;
        /// <summary>
        /// Host element ids with at least one occurrence counted as gone; lets RefreshHosts skip
        /// ids that cannot come back.
        /// </summary>
        private readonly HashSet<long> _hostGone = new();

        // The rest, pooled.
        private List<ElementEntry> _links = new();
        private List<ElementEntry> _others = new();
        /// <summary>
        /// Link keys compare case-insensitively, the same as every other key set in this class.
        /// </summary>
        private Dictionary<string, string> _loaded = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Whether a baseline has been taken.</summary>
        public bool Checked => _host != null;

        /// <summary>The number of distinct element ids in the current model.</summary>
        public int HostNumbers => _host?.Count ?? 0;

        /// <summary>The number of host element ids currently counted as gone.</summary>
        public int HostGone => _hostGone.Count;

        /// <summary>Whether the pooled part has anything to match against.</summary>
        public bool HasLinkCandidates => _links.Count > 0 || _others.Count > 0;

        /// <summary>Whether an element id is in the current model.</summary>
        public bool ContainsHost(long number)
        {
            return _host != null && _host.ContainsKey(number);
        }

        /// <summary>Whether a host element id is counted as gone.</summary>
        public bool IsHostGone(long number)
        {
            return _hostGone.Contains(number);
        }

        /// <summary>Drops the baseline. Safe to call more than once.</summary>
        public void Reset()
        {
            _host = null;
            _hostGone.Clear();
            _links = new List<ElementEntry>();
            _others = new List<ElementEntry>();
            _loaded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Takes the baseline from the rows and the linked models that are loaded at that moment.
        /// </summary>
        /// <param name="rows">The project's rows.</param>
        /// <param name="normaliser">Maps a participant's source file to its link key.</param>
        /// <param name="loaded">The keys that count as the host model.</param>
        /// <param name="loadedModelSources">The keys of the loaded linked models.</param>
        /// <param name="present">Whether an element id is in the current model.</param>
        /// <param name="matches">Whether an element id of a loaded link is still there.</param>
        /// <param name="tookEffect">Whether a missing host element counts as deleted or closed rather than deleted.</param>
        public ChangeSet Match(
            IEnumerable<IssueItem> rows,
            Func<string?, string?> normaliser,
            IEnumerable<string?> loaded,
            IEnumerable<string?> loadedModelSources,
            Func<long, bool> present,
            Func<string, long, bool> matches,
            bool tookEffect)
        {
            // Every call rebuilds the baseline from scratch, so a second Match replaces rather
            // than merges.
            var report = new ChangeSet();
            _host = new Dictionary<long, List<ElementEntry>>();
            _hostGone.Clear();
            _links = new List<ElementEntry>();
            _others = new List<ElementEntry>();
            _loaded = Sources(loadedModelSources);
            // Empty or null keys are dropped so an occurrence with an empty key can never be taken
            // for the host model.
            var keys = new HashSet<string>(
                (loaded ?? Enumerable.Empty<string?>()).Where(key => !string.IsNullOrEmpty(key))!,
                StringComparer.OrdinalIgnoreCase);

            // (link key, element id) -> whether it is still there, so repeats do not look up again
            var hostCheck = new Dictionary<long, bool>();
            var linkCheck = new Dictionary<string, Dictionary<long, bool>>(StringComparer.OrdinalIgnoreCase);
            // Computed once: a host occurrence that fails the presence check gets Deleted, or
            // DeletedOrClosed when tookEffect is set.
            var initial = HostPresence(tookEffect);

            foreach (var row in rows ?? Enumerable.Empty<IssueItem>())
            {
                if (row == null)
                    continue;

                foreach (var first in Both)
                {
                    var participant = first ? row.Item.FirstParticipant : row.Item.SecondParticipant;
                    // A side with no element id cannot be looked up; it is marked Unknown and kept
                    // out of every pool, so later refreshes never see it.
                    if (participant == null || participant.ElementId == null)
                    { row.SetPresence(first, LinkStatus.Unknown, null); continue; }

                    var number = participant.ElementId.Value;
                    string? key;
                    // A throwing or missing normaliser is treated as "no key", which routes the
                    // occurrence to the host check or the pool of others.
                    try { key = normaliser?.Invoke(participant.SourceFile); }
                    catch { key = null; }
                    var occurrence = new ElementEntry(row, first, number, key);

                    // Host keys win over loaded link keys when a key is in both sets.
                    if (occurrence.Key.Length > 0 && keys.Contains(occurrence.Key))
                    {
                        // in the host model
                        Track(occurrence);
                        ApplyTo(occurrence, Still(hostCheck, number, present) ? LinkStatus.Present : initial, null, report);
                    }
                    else if (occurrence.Key.Length > 0 && _loaded.TryGetValue(occurrence.Key, out var loadedSource))
                    {
                        // in a linked model that is loaded
                        occurrence.Place = ReferenceKind.Link;
                        _links.Add(occurrence);
                        ApplyTo(occurrence, Still(linkCheck, loadedSource!, number, matches) ? LinkStatus.Present : LinkStatus.GoneFromLink, loadedSource, report);
                    }
                    else if (occurrence.Key.Length == 0 && Still(hostCheck, number, present))
                    {
                        // no key of its own: resolves against the host model
                        Track(occurrence);
                        ApplyTo(occurrence, LinkStatus.Present, null, report);
                    }
                    else
                    {
                        // in a model that is neither the host nor a loaded link
                        occurrence.Place = ReferenceKind.Other;
                        _others.Add(occurrence);
                        ApplyTo(occurrence, LinkStatus.Unknown, null, report);
                    }
                }
            }

            // an element id with any occurrence counted as gone
            foreach (var group in _host)
                if (group.Value.Any(o => o.Row.IsGoneSide(o.First)))
                    _hostGone.Add(group.Key);

            return report;
        }

        /// <summary>
        /// Re-evaluates the host part by element id: deleted ids are marked deleted, and added ids
        /// that were counted as gone are marked present again if they still match.
        /// </summary>
        public void RefreshHosts(
            IEnumerable<long>? deletedNumbers,
            IEnumerable<long>? addedNumbers,
            Func<long, bool> matches,
            ChangeSet report)
        {
            // A null or empty baseline means nothing to refresh; callers must call Match first.
            if (_host == null || _host.Count == 0 || report == null)
                return;

            if (deletedNumbers != null)
            {
                foreach (var number in deletedNumbers)
                {
                    if (_host.TryGetValue(number, out var occurrences))
                        ApplyHostNumber(number, occurrences, LinkStatus.Deleted, report);
                }
            }

            // Only ids already counted gone can reappear, so an empty gone set ends the pass
            // early.
            if (addedNumbers == null || _hostGone.Count == 0)
                return;
            foreach (var number in addedNumbers)
            {
                if (_hostGone.Contains(number) && Evaluate(matches, number))
                    ApplyHostNumber(number, _host[number], LinkStatus.Present, report);
            }
        }

        /// <summary>
        /// Re-evaluates every host element id against the current model. Returns the number of
        /// element ids checked.
        /// </summary>
        public int ApplyPresence(Func<long, bool> matches, bool tookEffect, ChangeSet report)
        {
            if (_host == null || report == null)
                return 0;

            var presence = HostPresence(tookEffect);
            foreach (var group in _host)
                ApplyHostNumber(group.Key, group.Value, Evaluate(matches, group.Key) ? LinkStatus.Present : presence, report);

            return _host.Count;
        }

        /// <summary>
        /// Re-evaluates the pooled occurrences against the linked models that are loaded now.
        /// Returns how many occurrences were re-evaluated.
        /// </summary>
        /// <param name="loadedModelSources">The keys of the linked models loaded now.</param>
        /// <param name="addedKeys">The keys that changed, or null to re-evaluate everything.</param>
        public int RelinkLoaded(
            IEnumerable<string?> loadedModelSources,
            ICollection<string?>? addedKeys,
            Func<string, long, bool> matches,
            ChangeSet report)
        {
            if (_host == null || report == null)
                return 0;

            var now = Sources(loadedModelSources);
            // A key that is empty, or neither loaded now nor loaded before, cannot be placed, so
            // the whole pool is re-evaluated instead.
            if (addedKeys != null && addedKeys.Any(key => string.IsNullOrEmpty(key) || (!now.ContainsKey(key) && !_loaded.ContainsKey(key))))
                addedKeys = null;

            // the keys to re-evaluate: the given ones and every link loaded or unloaded since
            HashSet<string>? wanted = null;
            if (addedKeys != null)
            {
                wanted = new HashSet<string>(addedKeys.Where(key => !string.IsNullOrEmpty(key))!, StringComparer.OrdinalIgnoreCase);
                foreach (var key in now.Keys)
                    if (!_loaded.ContainsKey(key))
                        wanted.Add(key);
                foreach (var key in _loaded.Keys)
                    if (!now.ContainsKey(key))
                        wanted.Add(key);
            }

            _loaded = now;
            // The new link set is stored before this early return, so the next call diffs against
            // now even when nothing needed work.
            if (wanted != null && wanted.Count == 0)
                return 0;

            var linkCheck = new Dictionary<string, Dictionary<long, bool>>(StringComparer.OrdinalIgnoreCase);
            var links = new List<ElementEntry>(_links.Count);
            var others = new List<ElementEntry>(_others.Count);
            var count = 0;

            // Occurrences move between the Link and Other pools as links load or unload; both are
            // rebuilt into fresh lists.
            foreach (var occurrence in _links.Concat(_others))
            {
                if (wanted != null && !wanted.Contains(occurrence.Key))
                {
                    (occurrence.Place == ReferenceKind.Link ? links : others).Add(occurrence);
                    continue;
                }

                count++;

                if (occurrence.Key.Length > 0 && now.TryGetValue(occurrence.Key, out var source))
                {
                    occurrence.Place = ReferenceKind.Link;
                    links.Add(occurrence);
                    ApplyTo(occurrence, Still(linkCheck, source!, occurrence.Number, matches) ? LinkStatus.Present : LinkStatus.GoneFromLink, source, report);
                }
                else
                {
                    occurrence.Place = ReferenceKind.Other;
                    others.Add(occurrence);
                    ApplyTo(occurrence, LinkStatus.Unknown, null, report);
                }
            }

            _links = links;
            _others = others;
            return count;
        }

        private void Track(ElementEntry o)
        {
            o.Place = ReferenceKind.Host;
            if (!_host!.TryGetValue(o.Number, out var list))
                _host[o.Number] = list = new List<ElementEntry>();
            list.Add(o);
        }

        /// <summary>
        /// The gone set follows the status just applied, so an id stays in it only while its
        /// occurrences are deleted.
        /// </summary>
        private void ApplyHostNumber(long number, List<ElementEntry> occurrences, LinkStatus presence, ChangeSet report)
        {
            foreach (var o in occurrences)
                ApplyTo(o, presence, null, report);

            if (IsDeleted(presence))
                _hostGone.Add(number);
            else
                _hostGone.Remove(number);
        }

        /// <summary>
        /// Nothing is reported when SetPresence returns false. Back only takes occurrences that
        /// became Present; a gone side turning Unknown only sets Flipped.
        /// </summary>
        private static void ApplyTo(ElementEntry o, LinkStatus presence, string? sourceFile, ChangeSet report)
        {
            var was = o.Row.IsGoneSide(o.First);
            if (!o.Row.SetPresence(o.First, presence, sourceFile))
                return;

            var now = o.Row.IsGoneSide(o.First);
            if (now != was)
                report.Flipped = true;
            if (now && !was)
                report.Gone.Add(o);
            else if (was && !now && presence == LinkStatus.Present)
                report.Back.Add(o);
        }

        private static LinkStatus HostPresence(bool tookEffect)
        {
            return tookEffect ? LinkStatus.DeletedOrClosed : LinkStatus.Deleted;
        }

        private static bool IsDeleted(LinkStatus presence)
        {
            // GoneFromLink counts as deleted here too, though only host ids reach this through
            // ApplyHostNumber.
            return presence == LinkStatus.Deleted || presence == LinkStatus.DeletedOrClosed || presence == LinkStatus.GoneFromLink;
        }

        /// <summary>Collects the non-empty keys, each mapped to itself.</summary>
        private static Dictionary<string, string> Sources(IEnumerable<string?> sources)
        {
            // Each key maps to itself; the first spelling seen wins among case variants.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in sources ?? Enumerable.Empty<string?>())
                if (!string.IsNullOrEmpty(source) && !result.ContainsKey(source!))
                    result[source!] = source!;
            return result;
        }

        /// <summary>
        /// Per-call cache so an id shared by many rows is looked up once.
        /// </summary>
        private static bool Still(Dictionary<long, bool> cache, long number, Func<long, bool> matches)
        {
            if (cache.TryGetValue(number, out var known))
                return known;
            known = Evaluate(matches, number);
            cache[number] = known;
            return known;
        }

        private static bool Still(Dictionary<string, Dictionary<long, bool>> cache, string linkKey, long number, Func<string, long, bool> matches)
        {
            if (!cache.TryGetValue(linkKey, out var byNumber))
                cache[linkKey] = byNumber = new Dictionary<long, bool>();
            if (byNumber.TryGetValue(number, out var known))
                return known;
            // A throwing lookup counts as "not there" and is cached, so it is not retried this
            // pass.
            try { known = matches != null && matches(linkKey, number); }
            catch { known = false; }
            byNumber[number] = known;
            return known;
        }

        private static bool Evaluate(Func<long, bool> matches, long number)
        {
            try { return matches != null && matches(number); }
            catch { return false; }
        }
    }
}
