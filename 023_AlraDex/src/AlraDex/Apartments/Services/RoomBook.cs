using System.Collections.Generic;
using System.Linq;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Discipline-agnostic store of tracked rooms — the single shared room
    /// model both products stand on.
    ///
    /// A consumer supplies a room-keying strategy <c>R → string</c>: the
    /// Apartments flow keys by apartment code, the Boxes flow by apartment
    /// CODE or USER GROUP. The book owns the shared concern — which rooms
    /// are tracked, their area/placed/parameter flags, the reverse
    /// room→group map, and the per-group set of rooms. It never interprets
    /// the key.
    ///
    /// Invariants:
    ///
    ///   1. <b>Insertion order decides ties.</b> A room's map SLOT keeps
    ///      its original position when it is updated; only removing the
    ///      room and adding it again frees the slot. Reads that sort by
    ///      the map's enumeration order rely on this.
    ///   2. <b>Last-wins.</b> Re-adding an existing room replaces its data.
    ///   3. <b>A group's rooms are read ASCENDING by room element id</b>
    ///      (the per-group set is sorted on every read).
    /// </summary>
    public sealed class RoomBook
    {
        /// <summary>One tracked room's shared data — the part of a room
        /// entry that does not depend on which key it groups under.</summary>
        public sealed class Entry
        {
            public long Level { get; set; }
            public bool InArea { get; set; }
            public bool InScope { get; set; }
            public string Key { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public bool Placed { get; set; } = true;
            public bool HasParameter { get; set; } = true;
        }

        private static readonly long[] NoRooms = new long[0];

        private readonly System.Func<Entry, string> _group;
        private readonly System.Collections.Generic.IEqualityComparer<string> _comparer;

        // Insertion-ordered room → data map. See invariant 1.
        private readonly Dictionary<long, Entry> _rooms = new Dictionary<long, Entry>();

        // Reverse index, maintained on every Put/Remove. A group name with
        // no rooms left in it disappears.
        private readonly Dictionary<string, HashSet<long>> _groups;

        // Room → the group it is linked under, recorded by Link and cleared by Unlink.
        private readonly Dictionary<long, string> _roomGroups = new Dictionary<long, string>();

        // group(entry) → group name; null ⇒ the room groups under nothing.
        public RoomBook(System.Func<Entry, string> group,
                        System.Collections.Generic.IEqualityComparer<string> comparer)
        {
            // Without a strategy the book groups by the entry's key, the same as ByApartment.
            _group = group ?? (entry => entry.Key);
            _comparer = comparer ?? System.StringComparer.Ordinal;
            // The reverse index uses the same comparer as every group lookup, so Rooms, AnyInScope
            // and Unlink find a group under any spelling that the comparer counts as equal.
            _groups = new Dictionary<string, HashSet<long>>(_comparer);
        }

        /// <summary>A book keyed by the entry's key, compared with the
        /// current culture.</summary>
        public static RoomBook ByApartment()
        {
            return new RoomBook(entry => entry.Key,
                                System.StringComparer.CurrentCulture);
        }

        public System.Collections.Generic.IEqualityComparer<string> Comparer { get { return _comparer; } }

        /// <summary>A group SET with this book's comparer, so the sets a
        /// caller keeps over several books compare and intersect alike.</summary>
        public HashSet<string> NewGroupSet()
        {
            return new HashSet<string>(_comparer);
        }

        /// <summary>How many rooms are tracked, scope or area or neither.</summary>
        public int Count { get { return _rooms.Count; } }

        public bool Contains(long room)
        {
            return _rooms.ContainsKey(room);
        }

        public Entry Of(long room)
        {
            Entry entry;
            return _rooms.TryGetValue(room, out entry) ? entry : null;
        }

        /// <summary>The room's group key, or null when it groups under
        /// nothing (a blank key) or is not tracked.</summary>
        public string GroupOf(long room)
        {
            Entry entry = Of(room);
            return entry == null ? null : GroupOf(entry);
        }

        /// <summary>Every tracked room (insertion order).</summary>
        public System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<long, Entry>> All
        {
            // This is the live map, not a copy, so calling Put or Remove while enumerating it
            // throws.
            get { return _rooms; }
        }

        /// <summary>The group's room ids ascending by element id (invariant
        /// 3) — empty when the group has none. The caller must not mutate
        /// the returned list.</summary>
        public System.Collections.Generic.IList<long> Rooms(string group)
        {
            HashSet<long> ids;
            if (string.IsNullOrEmpty(group) ||
                !_groups.TryGetValue(group, out ids) || ids.Count == 0)
                return NoRooms;

            // The set is copied and sorted on each call, so a group with n rooms costs O(n log n)
            // per read and the caller gets a list it cannot use to change the index.
            List<long> list = ids.ToList();
            list.Sort();
            return list;
        }

        /// <summary>True when the group has at least one in-scope room.</summary>
        public bool AnyInScope(string group)
        {
            HashSet<long> ids;
            if (string.IsNullOrEmpty(group) || !_groups.TryGetValue(group, out ids))
                return false;

            foreach (long id in ids)
            {
                // Of can return null only if the index and the map disagree; the check keeps a
                // stale id from throwing.
                Entry entry = Of(id);
                if (entry != null && entry.InScope) return true;
            }
            return false;
        }

        /// <summary>
        /// Track / update / (entry == null) untrack one room. Last-wins:
        /// an existing room keeps its map position (invariant 1) and swaps
        /// to the new group. Returns true when the room's area flag
        /// changed, it entered or left the SCOPE set, or its in-scope name
        /// changed.
        /// </summary>
        /// <param name="touched">Gains the old group (when the room left
        /// one) and the new group (when it landed in one) — groups whose
        /// aggregates this call may have moved. May be null.</param>
        public bool Put(long room, Entry entry, ISet<string> touched = null)
        {
            Entry prev;
            // The previous entry must be read before the map changes, because both the old group
            // and the scope comparison depend on it.
            _rooms.TryGetValue(room, out prev);

            // The old group is the one recorded when the room was last linked, so editing the
            // stored entry before calling Put again still unlinks the room from the right set.
            string oldGroup;
            if (!_roomGroups.TryGetValue(room, out oldGroup)) oldGroup = null;
            if (oldGroup != null)
            {
                // The old link is removed before the new one is added, so re-adding a room under
                // the same group ends with it linked once and that group in touched.
                Unlink(oldGroup, room);
                if (touched != null) touched.Add(oldGroup);
            }

            if (entry == null)
            {
                // Removing a room that is not tracked does nothing and returns false, because
                // ScopeChanged(null, null) is false.
                _rooms.Remove(room);
            }
            else
            {
                // The entry object is stored by reference, so editing its Key afterwards without
                // calling Put again leaves the reverse index pointing at the old group.
                _rooms[room] = entry;    // replacing keeps the slot (invariant 1)
                string newGroup = GroupOf(entry);
                if (newGroup != null)
                {
                    Link(newGroup, room);
                    if (touched != null) touched.Add(newGroup);
                }
            }

            return ScopeChanged(prev, entry);
        }

        /// <summary>Forget a room (deleted, or dropped from the walk);
        /// same untrack path as <see cref="Put(long,Entry,ISet{string})"/> with a
        /// null entry.</summary>
        public bool Remove(long room, ISet<string> touched)
        {
            return Put(room, null, touched);
        }

        /// <summary>
        /// The union of the groups of every tracked room on any of
        /// <paramref name="levels"/>. No ordering guarantee.
        /// </summary>
        public HashSet<string> GroupsOnLevels(ICollection<long> levels)
        {
            HashSet<string> groups = NewGroupSet();
            // With no levels the result is empty rather than every group.
            if (levels == null || levels.Count == 0) return groups;

            foreach (var pair in _rooms)
            {
                // Level lookup is Contains on the caller's collection, so a HashSet keeps this
                // O(rooms) where a list would be O(rooms × levels).
                if (!levels.Contains(pair.Value.Level)) continue;
                string group = GroupOf(pair.Value);
                if (group != null) groups.Add(group);
            }
            return groups;
        }

        /// <summary>Every tracked room on any of <paramref name="levels"/>,
        /// ASCENDING by room element id. In-scope or not, placed or not
        /// (the consumer filters).</summary>
        public List<long> RoomsOnLevels(ICollection<long> levels)
        {
            List<long> rooms = new List<long>();
            if (levels == null || levels.Count == 0) return rooms;

            foreach (var pair in _rooms)
            {
                if (levels.Contains(pair.Value.Level)) rooms.Add(pair.Key);
            }
            rooms.Sort();
            return rooms;
        }

        /// <summary>
        /// These counts scan every entry on each read, so each one is O(n).
        /// </summary>
        public int InArea { get { return _rooms.Values.Count(e => e.InArea); } }
        public int InScope { get { return _rooms.Values.Count(e => e.InScope); } }
        public int WithParameter { get { return _rooms.Values.Count(e => e.HasParameter); } }

        /// <summary>Distinct names of the tracked SCOPE rooms,
        /// case-insensitively distinct, sorted by name in the current
        /// culture.</summary>
        public List<string> ScopeNames()
        {
            return _rooms.Where(p => p.Value.InScope && !string.IsNullOrEmpty(p.Value.Name))
                         .OrderBy(p => p.Key)
                         .Select(p => p.Value.Name)
                         .Distinct(System.StringComparer.CurrentCultureIgnoreCase)
                         .OrderBy(n => n, System.StringComparer.CurrentCulture)
                         .ToList();
        }

        // The group key, blank ⇒ null (the room groups under nothing).
        private string GroupOf(Entry entry)
        {
            string key = _group(entry);
            return string.IsNullOrEmpty(key) ? null : key;
        }

        private void Link(string group, long room)
        {
            HashSet<long> ids;
            if (!_groups.TryGetValue(group, out ids))
                _groups[group] = ids = new HashSet<long>();
            ids.Add(room);
            _roomGroups[room] = group;
        }

        private void Unlink(string group, long room)
        {
            HashSet<long> ids;
            _roomGroups.Remove(room);
            if (!_groups.TryGetValue(group, out ids)) return;
            ids.Remove(room);
            // An emptied set is dropped, so Rooms and AnyInScope give the same answer for a group
            // that emptied and one that never existed.
            if (ids.Count == 0) _groups.Remove(group);
        }

        // old ≠ fresh on the SCOPE dimensions only: area, scope, and the
        // scope's NAME. A brand-new room has old == null.
        private static bool ScopeChanged(Entry old, Entry fresh)
        {
            // The area flag counts as changed even for rooms outside scope; a missing entry reads
            // as false.
            if ((old != null && old.InArea) != (fresh != null && fresh.InArea)) return true;

            bool oldScope = old != null && old.InScope;
            bool freshScope = fresh != null && fresh.InScope;
            if (oldScope != freshScope) return true;
            // Neither side is in scope, so a name change on an out-of-scope room is not reported.
            if (!oldScope) return false;

            // The name is compared ordinally here, although ScopeNames folds case, so renaming
            // "kitchen" to "Kitchen" still reports a change.
            return !string.Equals(old.Name, fresh.Name, System.StringComparison.Ordinal);
        }
    }
}
