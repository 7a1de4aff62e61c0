using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Localization;

namespace Apartments.Core {
    /// <summary>
    /// Builds export rows from the apartment model.
    /// </summary>
    public static class RowBuilder {
        /// <summary>
        /// Creates export rows for one apartment.
        /// </summary>
        /// <param name="apartment">Apartment to export.</param>
        /// <returns>Row values.</returns>
        private static IList<string> BuildApartmentRow(n apartment) {
            return new List<string> {
                apartment.Number ?? string.Empty,
                apartment.Key ?? string.Empty,
                apartment.Building ?? string.Empty,
                apartment.Section ?? string.Empty,
                apartment.TypeName ?? string.Empty,
                apartment.LivingRooms.ToString(CultureInfo.CurrentCulture),
                string.Join(StringTable.GetString239(), apartment.Levels),
                FormatArea(apartment.Living),
                FormatArea(apartment.Inner),
                FormatArea(apartment.Unheated),
                FormatArea(apartment.Total),
                FormatArea(apartment.TotalNoFactor)
            };
        }

        /// <summary>
        /// Creates room rows for one apartment.
        /// </summary>
        /// <param name="apartment">Apartment to export.</param>
        /// <returns>Room row values.</returns>
        private static IEnumerable<IList<string>> BuildRoomRows(n apartment) {
            // Rooms of an apartment without a number are labelled with its key instead, so every
            // room row names its apartment.
            var name = string.IsNullOrWhiteSpace(apartment.Number)
                ? apartment.Key
                : apartment.Number;

            // Deferred query: rows are built each time the result is enumerated, reading the
            // apartment's current rooms then.
            return apartment.Rooms.Select(r => (IList<string>)new List<string> {
                name,
                r.IndexNumber ?? r.Number ?? string.Empty,
                r.Name ?? string.Empty,
                r.LevelName ?? string.Empty,
                m.A(r.Kind),
                r.Factor.ToString(StringTable.Rj(), CultureInfo.CurrentCulture),
                r.FinishMm > 0d ? r.FinishMm.ToString(StringTable.Rj(), CultureInfo.CurrentCulture) : string.Empty,
                FormatArea(r.RawArea),
                FormatArea(r.Area),
                FormatArea(r.FactoredArea),
                r.Mezzanine ? StringTable.TextAt402() : string.Empty,
                r.ApproxArea ? StringTable.TextAt402() : string.Empty
            });
        }

        /// <summary>
        /// Formats areas for export.
        /// </summary>
        /// <param name="value">Area value.</param>
        /// <returns>Area text.</returns>
        private static string FormatArea(double value) {
            // Current culture sets the decimal separator, so the same area gives different text
            // under different locales.
            return value.ToString(StringTable.kY(), CultureInfo.CurrentCulture);
        }
    }

    /// <summary>
    /// Tracks rooms and indexes them by group key.
    /// </summary>
    public sealed class RoomIndex {
        private static readonly long[] NoRooms = new long[0];

        private readonly Func<RoomInfo, string> _group;
        private readonly IEqualityComparer<string> _comparer;
        private readonly Dictionary<string, HashSet<long>> _groups;
        private readonly Dictionary<long, RoomInfo> _rooms = new Dictionary<long, RoomInfo>();

        public RoomIndex(Func<RoomInfo, string> group, IEqualityComparer<string> comparer) {
            // A null selector falls back to grouping by RoomInfo.Key.
            _group = @group ?? (r => r.Key);
            _comparer = comparer ?? StringComparer.Ordinal;
            // _groups shares the index comparer, so keys equal under it fall in one group;
            // NewGroupSet hands out sets with the same rule so affected keys collect with the same
            // equality.
            _groups = new Dictionary<string, HashSet<long>>(_comparer);
        }

        /// <summary>
        /// Creates an index that groups rooms by their key.
        /// </summary>
        /// <returns>The new <see cref="RoomIndex"/>.</returns>
        public static RoomIndex Create() {
            // Culture-sensitive comparison, so key equality depends on the current culture.
            return new RoomIndex(r => r.Key, StringComparer.CurrentCulture);
        }

        public IEqualityComparer<string> Comparer { get { return _comparer; } }

        /// <summary>
        /// Creates key sets that use the index comparer.
        /// </summary>
        /// <returns>The new string set.</returns>
        public HashSet<string> NewGroupSet() {
            return new HashSet<string>(_comparer);
        }

        public int Count { get { return _rooms.Count; } }

        /// <summary>
        /// Checks whether a room is tracked.
        /// </summary>
        /// <param name="elementId">Element id.</param>
        /// <returns>True when that room is tracked.</returns>
        public bool ContainsRoom(long elementId) {
            return _rooms.ContainsKey(elementId);
        }

        /// <summary>
        /// Gets one tracked room.
        /// </summary>
        /// <param name="elementId">Element id.</param>
        /// <returns>Tracked room, or null.</returns>
        public RoomInfo GetRoom(long elementId) {
            RoomInfo room;
            return _rooms.TryGetValue(elementId, out room) ? room : null;
        }

        /// <summary>
        /// Reads a room's grouping key.
        /// </summary>
        /// <param name="elementId">Element id.</param>
        /// <returns>Group key, or null.</returns>
        public string GetGroupKeyOfRoom(long elementId) {
            var room = GetRoom(elementId);
            return room == null ? null : KeyOf(room);
        }

        /// <summary>
        /// Returns all rooms in the index.
        /// </summary>
        public IEnumerable<KeyValuePair<long, RoomInfo>> All { get { return _rooms; } }

        /// <summary>
        /// Reads room ids for one group from the group index.
        /// </summary>
        /// <param name="key">Group key.</param>
        /// <returns>Sorted room ids for that group.</returns>
        public IList<long> RoomIdsInGroup(string key) {
            HashSet<long> ids;
            if (string.IsNullOrEmpty(key) || !_groups.TryGetValue(key, out ids) || ids.Count == 0)
            {
                // Shared empty array; callers must not add to it, since Add on a fixed-size array
                // throws.
                return NoRooms;
            }
            // The set is copied, so sorting and later changes to the index do not affect each
            // other.
            var result = ids.ToList();
            result.Sort();
            return result;
        }

        /// <summary>
        /// Checks whether a group has at least one in-scope room.
        /// </summary>
        /// <param name="key">Group key.</param>
        /// <returns>True when at least one member is in scope.</returns>
        public bool GroupHasInScopeRoom(string key) {
            HashSet<long> ids;
            // Unlike RoomIdsInGroup, an empty set needs no separate check because the loop simply
            // finds no room.
            if (string.IsNullOrEmpty(key) || !_groups.TryGetValue(key, out ids)) {
                return false;
            }
            foreach (var id in ids) {
                var room = GetRoom(id);
                if (room != null && room.InScope) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds a room to the index and updates group indexes.
        /// </summary>
        /// <param name="elementId">Element id.</param>
        /// <param name="newRoom">New tracked room, or null to remove.</param>
        /// <param name="affected">Optional set that receives the affected group keys.</param>
        /// <returns>True when display data changed.</returns>
        public bool SetRoom(long elementId, RoomInfo newRoom, ISet<string> affected) {
            RoomInfo oldRoom;
            // The old room's key is read before the entry is replaced, because the group key may
            // differ between old and new room; both keys land in affected so callers refresh the
            // group the room left and the group it joined.
            _rooms.TryGetValue(elementId, out oldRoom);
            if (oldRoom != null) {
                var key = KeyOf(oldRoom);
                if (key != null) {
                    RemoveFromGroup(key, elementId);
                    if (affected != null) {
                        affected.Add(key);
                    }
                }
            }

            if (newRoom == null) {
                _rooms.Remove(elementId);
            }
            else {
                // Set by indexer, so a repeated id replaces the earlier room rather than throwing.
                _rooms[elementId] = newRoom;
                var key = KeyOf(newRoom);
                if (key != null) {
                    AddToGroup(key, elementId);
                    if (affected != null) {
                        affected.Add(key);
                    }
                }
            }

            // The return value reflects only display fields, not the key, so a room that moves
            // between groups with unchanged display fields returns false while affected still
            // receives both keys.
            return DisplayChanged(oldRoom, newRoom);
        }

        /// <summary>
        /// Removes a room from the index.
        /// </summary>
        /// <param name="elementId">Element id.</param>
        /// <param name="affected">Optional set that receives the affected group keys.</param>
        /// <returns>True when display data changed.</returns>
        public bool RemoveRoom(long elementId, ISet<string> affected) {
            return SetRoom(elementId, null, affected);
        }

        /// <summary>
        /// Gets keys for rooms on the given level ids.
        /// </summary>
        /// <param name="levelIds">Level ids to match.</param>
        /// <returns>Matching keys.</returns>
        public HashSet<string> GroupKeysForLevels(ICollection<long> levelIds) {
            var result = NewGroupSet();
            // Null or empty level lists match nothing rather than everything.
            if (levelIds == null || levelIds.Count == 0) {
                return result;
            }

            // Full scan of all rooms, as there is no index by level; cost grows with room count
            // per call.
            foreach (var pair in _rooms) {
                if (!levelIds.Contains(pair.Value.Level)) {
                    continue;
                }

                var key = KeyOf(pair.Value);
                if (key != null) {
                    result.Add(key);
                }
            }

            return result;
        }

        /// <summary>
        /// Gets room ids on the given level ids.
        /// </summary>
        /// <param name="levelIds">Level ids to match.</param>
        /// <returns>Matching room ids.</returns>
        public List<long> RoomIdsForLevels(ICollection<long> levelIds) {
            var result = new List<long>();
            if (levelIds == null || levelIds.Count == 0) {
                return result;
            }

            foreach (var pair in _rooms) {
                if (levelIds.Contains(pair.Value.Level)) {
                    result.Add(pair.Key);
                }
            }

            result.Sort();
            return result;
        }

        public int InArea { get { return _rooms.Values.Count(r => r.InArea); } }
        public int InScope { get { return _rooms.Values.Count(r => r.InScope); } }
        public int WithParameter { get { return _rooms.Values.Count(r => r.HasParameter); } }

        /// <summary>
        /// Gets the distinct names of in-scope rooms.
        /// </summary>
        /// <returns>Room names, duplicates ignoring case removed, sorted.</returns>
        public List<string> SortedGroupKeys() {
            // Rooms are ordered by id first so that, among names equal ignoring case, Distinct
            // keeps the spelling from the lowest id; for example ids 7 "Hall" and 3 "hall" yield
            // "hall".
            return _rooms
                .Where(pair => pair.Value.InScope && !string.IsNullOrEmpty(pair.Value.Name))
                .OrderBy(pair => pair.Key)
                .Select(pair => pair.Value.Name)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(name => name, StringComparer.CurrentCulture)
                .ToList();
        }

        /// <summary>
        /// Empty and null keys both map to null, which every caller treats as "belongs to no
        /// group"; such rooms stay in _rooms but never appear in _groups.
        /// </summary>
        private string KeyOf(RoomInfo room) {
            var key = _group(room);
            return string.IsNullOrEmpty(key) ? null : key;
        }

        private void AddToGroup(string key, long elementId) {
            HashSet<long> ids;
            if (!_groups.TryGetValue(key, out ids)) {
                _groups[key] = ids = new HashSet<long>();
            }
            ids.Add(elementId);
        }

        private void RemoveFromGroup(string key, long elementId) {
            HashSet<long> ids;
            if (!_groups.TryGetValue(key, out ids)) {
                return;
            }

            ids.Remove(elementId);
            // Empty sets are dropped so _groups holds only groups with members, and a later lookup
            // of that key takes the same path as a key never seen.
            if (ids.Count == 0) {
                _groups.Remove(key);
            }
        }

        /// <summary>
        /// Checks whether display-relevant room fields changed.
        /// </summary>
        /// <param name="oldRoom">Tracked room.</param>
        /// <param name="newRoom">New tracked room.</param>
        /// <returns>True when display data changed.</returns>
        private static bool DisplayChanged(RoomInfo oldRoom, RoomInfo newRoom) {
            // A null room counts as out of area and out of scope, so adding or removing a room
            // reports a change only when that room was or becomes in area or in scope.
            if ((oldRoom != null && oldRoom.InArea) != (newRoom != null && newRoom.InArea)) {
                return true;
            }

            var oldInScope = oldRoom != null && oldRoom.InScope;
            var newInScope = newRoom != null && newRoom.InScope;
            if (oldInScope != newInScope) {
                return true;
            }

            // Reached only when both in-scope flags match, so when oldInScope is true newRoom is
            // also non-null and in scope; only a name change of an in-scope room counts, compared
            // ordinally, so a case-only rename still reports a change.
            return oldInScope && !string.Equals(oldRoom.Name, newRoom.Name, StringComparison.Ordinal);
        }

        /// <summary>
        /// Compact room record used by the index.
        /// </summary>
        public sealed class RoomInfo {
            public string Key { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public long Level { get; set; }
            public bool InArea { get; set; }
            public bool InScope { get; set; }
            public bool Placed { get; set; } = true;
            public bool HasParameter { get; set; } = true;
        }
    }
}
