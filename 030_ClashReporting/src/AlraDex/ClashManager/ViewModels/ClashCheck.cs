/*
 * Works out, for each side of each clash row, where its element lives (the host model, a loaded
 * link or neither) and whether it is still there, and records each change to a row's presence in a
 * PresenceChange. ParticipantBook.Check builds the full picture and must run first; until then
 * RecheckHost, RecheckLinks and Apply do nothing. They later refresh only part of it: host
 * elements again, only the links that changed, or host element numbers from deletion and change
 * lists. Forget drops everything, so Checked is false until the next Check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlraDex.ClashManager.Models;
using ClashParticipant = ClashReporting.ClashElement;
using Presence = ClashReporting.LinkStatus;

namespace AlraDex.ClashManager.ViewModels
{
    /// <summary>
    /// Одна сторона коллизии, привязанная к строке окна.
    /// </summary>
    public sealed class ParticipantSlot
    {
        /// <summary>
        /// Key is the source-file key as keyOf returned it; a null key becomes empty, and an empty
        /// key is what lets Check fall back to testing the host model.
        /// </summary>
        internal ParticipantSlot(ClashItemViewModel row, bool first, long number, string key)
        {
            Row = row;
            First = first;
            Number = number;
            Key = key ?? string.Empty;
        }

        public ClashItemViewModel Row { get; }
        public bool First { get; }
        public long Number { get; }

        public string Key { get; }

        /// <summary>Где сторона лежит: в основном файле, в связи или нигде.</summary>
        public ParticipantPlace Place { get; internal set; }

        /// <summary>Сторона как она записана: для первого файла - A, для второго - B.</summary>
        public ClashParticipant Participant { get { return First ? Row.Item.FirstParticipant : Row.Item.SecondParticipant; } }

        /// <summary>
        /// Read from the row each time, so it reflects the latest SetPresence made through Mark.
        /// </summary>
        public Presence Presence { get { return Row.PresenceOf(First); } }
    }

    /// <summary>
    /// Collects the slots whose presence crossed between gone and not gone during one Check or
    /// recheck; the caller passes the same instance to several rechecks to gather them together.
    /// </summary>
    public sealed class PresenceChange
    {
        /// <summary>
        /// Flipped can be true while Any is false: a slot that leaves a gone state for Unknown sets
        /// Flipped but joins neither list.
        /// </summary>
        public bool Any { get { return Gone.Count > 0 || Back.Count > 0; } }

        /// <summary>
        /// Хоть одна из сторон сменила вид между "видно" и "пропало".
        /// </summary>
        public bool Flipped { get; internal set; }

        /// <summary>Стороны, которые пропали.</summary>
        public List<ParticipantSlot> Gone { get; } = new List<ParticipantSlot>();

        /// <summary>Стороны, которые вернулись.</summary>
        public List<ParticipantSlot> Back { get; } = new List<ParticipantSlot>();
    }

    /// <summary>
    /// Где лежит сторона коллизии: в основном файле, в одной из его связей, или нигде.
    /// </summary>
    public enum ParticipantPlace
    {
        Host,
        Link,
        Other,
    }

    public sealed class ParticipantBook
    {
        /// <summary>
        /// Host slots grouped by element number, so one element that appears in several rows, or on
        /// both sides of a row, is asked about and marked once; null means Check has not run.
        /// </summary>
        private Dictionary<long, List<ParticipantSlot>> _host;
        /// <summary>
        /// Host element numbers whose latest mark was a gone state; Apply uses it to find elements
        /// that may have come back.
        /// </summary>
        private readonly HashSet<long> _hostGone = new HashSet<long>();
        private List<ParticipantSlot> _links = new List<ParticipantSlot>();
        private List<ParticipantSlot> _others = new List<ParticipantSlot>();
        /// <summary>
        /// Loaded link names keyed case-insensitively; RecheckLinks compares it with the new list
        /// to find links that were added or removed.
        /// </summary>
        private Dictionary<string, string> _loaded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Order matters: the first side (A) is handled before the second (B) in every row.
        /// </summary>
        private static readonly bool[] Both = { true, false };

        public bool Checked { get { return _host != null; } }

        public int HostNumbers { get { return _host != null ? _host.Count : 0; } }

        public int HostGone { get { return _hostGone.Count; } }

        public bool HasLinkCandidates { get { return _links.Count > 0 || _others.Count > 0; } }

        public bool IsHost(long number) { return _host != null && _host.ContainsKey(number); }

        public bool IsGoneHost(long number) { return _hostGone.Contains(number); }

        public void Forget()
        {
            _host = null;
            _hostGone.Clear();
            _links = new List<ParticipantSlot>();
            _others = new List<ParticipantSlot>();
            _loaded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resets all state, then classifies each side in this order: a key listed among hostNames
        /// makes it Host, a key among the loaded links makes it Link, and an empty key whose number
        /// the host confirms makes it Host. Anything else is Other with Unknown presence. A key
        /// that is both a host name and a link name therefore counts as host. Missing host elements
        /// get Deleted, or DeletedOrClosed when closedWorksets is set.
        /// </summary>
        public PresenceChange Check(IEnumerable<ClashItemViewModel> rows, Func<string, string> keyOf, IEnumerable<string> hostNames, IEnumerable<string> loadedLinks, Func<long, bool> inHost, Func<string, long, bool> inLink, bool closedWorksets)
        {
            PresenceChange change = new PresenceChange();
            _host = new Dictionary<long, List<ParticipantSlot>>();
            _hostGone.Clear();
            _links = new List<ParticipantSlot>();
            _others = new List<ParticipantSlot>();
            _loaded = Titles(loadedLinks);
            HashSet<string> hosts = new HashSet<string>((hostNames ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrEmpty(n)), StringComparer.OrdinalIgnoreCase);
            // Per-call caches, so each host number and each link-and-number pair is asked once,
            // however many rows share it.
            Dictionary<long, bool> seen = new Dictionary<long, bool>();
            Dictionary<string, Dictionary<long, bool>> links = new Dictionary<string, Dictionary<long, bool>>(StringComparer.OrdinalIgnoreCase);
            Presence missing = Missing(closedWorksets);
            foreach (ClashItemViewModel row in rows ?? Enumerable.Empty<ClashItemViewModel>())
            {
                if (row == null) continue;
                foreach (bool first in Both)
                {
                    ClashParticipant side = first ? row.Item.FirstParticipant : row.Item.SecondParticipant;
                    // Sides without an element id are marked Unknown but kept in no list, so later
                    // rechecks never touch them.
                    if (side == null || !side.ElementId.HasValue) { row.SetPresence(first, Presence.Unknown, null); continue; }
                    long number = side.ElementId.Value;
                    string key;
                    // A failing keyOf counts like a missing key rather than aborting the whole
                    // check.
                    try { key = keyOf != null ? keyOf(side.SourceFile) : null; } catch { key = null; }
                    ParticipantSlot slot = new ParticipantSlot(row, first, number, key);
                    if (slot.Key.Length > 0 && hosts.Contains(slot.Key)) { AddHost(slot); Mark(slot, Seen(seen, number, inHost) ? Presence.Present : missing, null, change); continue; }
                    string link;
                    if (slot.Key.Length > 0 && _loaded.TryGetValue(slot.Key, out link)) { slot.Place = ParticipantPlace.Link; _links.Add(slot); Mark(slot, InLink(links, link, number, inLink) ? Presence.Present : Presence.GoneFromLink, link, change); continue; }
                    // An empty key that the host does not confirm is not marked missing; it falls
                    // through to Other with Unknown.
                    if (slot.Key.Length == 0 && Seen(seen, number, inHost)) { AddHost(slot); Mark(slot, Presence.Present, null, change); continue; }
                    slot.Place = ParticipantPlace.Other;
                    _others.Add(slot);
                    Mark(slot, Presence.Unknown, null, change);
                }
            }
            // Built after the loop, from the rows' own state, because one number may have slots
            // added from several rows.
            foreach (KeyValuePair<long, List<ParticipantSlot>> entry in _host)
            {
                if (entry.Value.Any(slot => slot.Row.IsGone(slot.First))) _hostGone.Add(entry.Key);
            }
            return change;
        }

        /// <summary>
        /// Asks the host again for every tracked number, with no cache, and remarks all of its
        /// slots; returns how many numbers were asked.
        /// </summary>
        public int RecheckHost(Func<long, bool> inHost, bool closedWorksets, PresenceChange result)
        {
            if (_host == null || result == null) return 0;
            Presence missing = Missing(closedWorksets);
            foreach (KeyValuePair<long, List<ParticipantSlot>> entry in _host) MarkHost(entry.Key, entry.Value, Ask(inHost, entry.Key) ? Presence.Present : missing, result);
            return _host.Count;
        }

        public int RecheckLinks(IEnumerable<string> loadedLinks, ICollection<string> reloaded, Func<string, long, bool> inLink, PresenceChange result)
        {
            if (_host == null || result == null) return 0;
            Dictionary<string, string> now = Titles(loadedLinks);
            // Any empty key, or a key in neither the old nor the new link list, makes reloaded
            // unusable, and a null reloaded means every link and Other slot is rechecked.
            if (reloaded != null && reloaded.Any(key => string.IsNullOrEmpty(key) || (!now.ContainsKey(key) && !_loaded.ContainsKey(key)))) reloaded = null;
            HashSet<string> changed = null;
            if (reloaded != null)
            {
                changed = new HashSet<string>(reloaded.Where(key => !string.IsNullOrEmpty(key)), StringComparer.OrdinalIgnoreCase);
                // Links that were added or removed count as changed even if the caller did not
                // list them. Example: old {L1,L2}, new {L1,L3}, reloaded {L1} gives changed
                // {L1,L2,L3}.
                foreach (string key in now.Keys) if (!_loaded.ContainsKey(key)) changed.Add(key);
                foreach (string key in _loaded.Keys) if (!now.ContainsKey(key)) changed.Add(key);
            }
            // Stored before the early return, so a call that changes nothing still updates the
            // baseline for the next call.
            _loaded = now;
            if (changed != null && changed.Count == 0) return 0;
            Dictionary<string, Dictionary<long, bool>> links = new Dictionary<string, Dictionary<long, bool>>(StringComparer.OrdinalIgnoreCase);
            List<ParticipantSlot> kept = new List<ParticipantSlot>(_links.Count), others = new List<ParticipantSlot>(_others.Count);
            int count = 0;
            foreach (ParticipantSlot slot in _links.Concat(_others))
            {
                // Untouched slots keep their list, chosen by their current Place; host slots are
                // never visited here.
                if (changed != null && !changed.Contains(slot.Key)) { (slot.Place == ParticipantPlace.Link ? kept : others).Add(slot); continue; }
                count++;
                string link;
                // A slot from the Other list whose key now names a loaded link moves into the link
                // list, and a link slot whose link has gone drops to Other with Unknown. Returns
                // the number of slots rechecked.
                if (slot.Key.Length > 0 && now.TryGetValue(slot.Key, out link)) { slot.Place = ParticipantPlace.Link; kept.Add(slot); Mark(slot, InLink(links, link, slot.Number, inLink) ? Presence.Present : Presence.GoneFromLink, link, result); continue; }
                slot.Place = ParticipantPlace.Other;
                others.Add(slot);
                Mark(slot, Presence.Unknown, null, result);
            }
            _links = kept;
            _others = others;
            return count;
        }

        public void Apply(IEnumerable<long> deleted, IEnumerable<long> addedOrModified, Func<long, bool> inHost, PresenceChange result)
        {
            // Only host elements are affected, so nothing is done without host slots.
            if (_host == null || _host.Count == 0 || result == null) return;
            if (deleted != null)
            {
                foreach (long number in deleted)
                {
                    List<ParticipantSlot> slots;
                    // Numbers reported as deleted are marked Deleted, never DeletedOrClosed,
                    // because deletion is known here.
                    if (_host.TryGetValue(number, out slots)) MarkHost(number, slots, Presence.Deleted, result);
                }
            }
            if (addedOrModified == null || _hostGone.Count == 0) return;
            foreach (long number in addedOrModified)
            {
                // Only numbers that are gone now and that the host confirms are restored, and
                // deletions run first. Example: a number in both lists is marked Deleted, then
                // Present again if inHost returns true.
                if (!_hostGone.Contains(number) || !Ask(inHost, number)) continue;
                // Safe indexing: _hostGone only ever holds keys of _host.
                MarkHost(number, _host[number], Presence.Present, result);
            }
        }

        private void AddHost(ParticipantSlot slot)
        {
            slot.Place = ParticipantPlace.Host;
            List<ParticipantSlot> list;
            if (!_host.TryGetValue(slot.Number, out list)) _host[slot.Number] = list = new List<ParticipantSlot>();
            list.Add(slot);
        }

        private void MarkHost(long number, List<ParticipantSlot> slots, Presence presence, PresenceChange result)
        {
            foreach (ParticipantSlot slot in slots) Mark(slot, presence, null, result);
            // _hostGone follows the presence just set, not the row's answer, so it mirrors the
            // latest MarkHost call.
            if (IsGone(presence)) _hostGone.Add(number);
            else _hostGone.Remove(number);
        }

        private static void Mark(ParticipantSlot slot, Presence presence, string link, PresenceChange result)
        {
            bool wasGone = slot.Row.IsGone(slot.First);
            // When SetPresence returns false, nothing is recorded.
            if (!slot.Row.SetPresence(slot.First, presence, link)) return;
            bool isGone = slot.Row.IsGone(slot.First);
            if (isGone != wasGone) result.Flipped = true;
            // Back takes only slots that became Present; leaving a gone state for another status
            // only sets Flipped.
            if (isGone && !wasGone) result.Gone.Add(slot);
            else if (wasGone && !isGone && presence == Presence.Present) result.Back.Add(slot);
        }

        /// <summary>Закрытый рабочий набор не то же самое, что удаленный элемент.</summary>
        private static Presence Missing(bool closedWorksets) { return closedWorksets ? Presence.DeletedOrClosed : Presence.Deleted; }

        private static bool IsGone(Presence presence)
        {
            return presence == Presence.Deleted || presence == Presence.DeletedOrClosed || presence == Presence.GoneFromLink;
        }

        private static Dictionary<string, string> Titles(IEnumerable<string> names)
        {
            Dictionary<string, string> titles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Empty names are skipped, and names that differ only in case collapse to the first
            // spelling.
            foreach (string name in names ?? Enumerable.Empty<string>()) if (!string.IsNullOrEmpty(name) && !titles.ContainsKey(name)) titles[name] = name;
            return titles;
        }

        private static bool Seen(Dictionary<long, bool> seen, long number, Func<long, bool> test)
        {
            bool value;
            if (seen.TryGetValue(number, out value)) return value;
            value = Ask(test, number);
            seen[number] = value;
            return value;
        }

        private static bool InLink(Dictionary<string, Dictionary<long, bool>> seen, string link, long number, Func<string, long, bool> test)
        {
            Dictionary<long, bool> cache;
            if (!seen.TryGetValue(link, out cache)) seen[link] = cache = new Dictionary<long, bool>();
            bool value;
            if (cache.TryGetValue(number, out value)) return value;
            // A null or throwing test counts as absent, so that link side is marked GoneFromLink.
            try { value = test != null && test(link, number); } catch { value = false; }
            cache[number] = value;
            return value;
        }

        private static bool Ask(Func<long, bool> test, long number)
        {
            // A null or throwing test means not found, so the caller marks the element missing.
            try { return test != null && test(number); } catch { return false; }
        }
    }
}
