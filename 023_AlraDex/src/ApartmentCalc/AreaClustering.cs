/*
 * Splits apartment rooms into clusters and returns each cluster as an ascending list of room
 * indices. The keyed overload keeps only rooms whose key is in the wanted set and handles each key
 * separately. It looks up how many levels that key may span. Within a key, rooms on each level
 * form groups by overlapping bounding boxes or by explicit index links, and all box-less rooms on
 * a level form one cluster. Clusters are then sorted by elevation and, when the span is above one,
 * chained greedily with overlapping clusters on the following levels. Two helpers track which key
 * values changed and invert a room-to-key map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ApartmentRooms;

namespace ApartmentCalc
{
    public static class AreaClustering
    {
        public const int MaxApartments = 100;
        public const long BudgetMs = 3000;
        public const int Chunk = 10;
        /// <summary>
        /// Strict comparison: a count of exactly 100 passes and 101 exceeds.
        /// </summary>
        public static bool ExceedsMaxApartments(int count)
        {
            return count > MaxApartments;
        }

        /// <summary>
        /// Uses &gt;= unlike the count check, so exactly 3000 ms already counts as over budget.
        /// </summary>
        public static bool ExceedsBudget(long elapsedMs)
        {
            return elapsedMs >= BudgetMs;
        }

        public static List<List<int>> ClusterRooms(IList<ApartmentCalculation> rooms, ICollection<string> existingKeys, IDictionary<string, int> levelSpans)
        {
            return ClusterRooms(rooms, existingKeys, levelSpans, null);
        }

        /// <summary>
        /// Returns an empty list when there are no rooms or no wanted keys. Rooms with a null or
        /// empty key, or a key not in existingKeys, are dropped. Keys are grouped with
        /// culture-sensitive comparison, and key groups are emitted in order of their smallest room
        /// Index, so output follows the earliest room.
        /// </summary>
        public static List<List<int>> ClusterRooms(IList<ApartmentCalculation> rooms, ICollection<string> existingKeys, IDictionary<string, int> levelSpans, IEnumerable<KeyValuePair<int, int>> links)
        {
            var result = new List<List<int>>();
            if (rooms == null || existingKeys == null || existingKeys.Count == 0)
            {
                return result;
            }

            // Links are materialised once because every key group, and every level inside it,
            // enumerates them again.
            var linkList = links != null ? links.ToList() : null;
            foreach (var keyGroup in rooms.Where(room => room != null && !string.IsNullOrEmpty(room.Key)
                && existingKeys.Contains(room.Key)).GroupBy(room => room.Key, StringComparer.CurrentCulture)
                .OrderBy(group => group.Min(room => room.Index)))
            {
                int levelSpan;
                // A missing, zero or negative span becomes 1, so each cluster stays on its own
                // level.
                if (levelSpans == null || !levelSpans.TryGetValue(keyGroup.Key, out levelSpan) || levelSpan < 1)
                {
                    levelSpan = 1;
                }

                result.AddRange(ClusterRooms(keyGroup.ToList(), levelSpan, linkList));
            }
            return result;
        }

        public static List<List<int>> ClusterRooms(IList<ApartmentCalculation> rooms, int levelSpan)
        {
            return ClusterRooms(rooms, levelSpan, null);
        }

        public static List<List<int>> ClusterRooms(IList<ApartmentCalculation> rooms, int levelSpan, IEnumerable<KeyValuePair<int, int>> links)
        {
            var clusters = new List<Cluster>();
            var result = new List<List<int>>();
            if (rooms == null || rooms.Count == 0)
            {
                return result;
            }

            // A null Level joins the empty-string level, and level names are compared ordinally
            // here.
            foreach (var levelGroup in rooms.GroupBy(room => room.Level ?? string.Empty, StringComparer.Ordinal))
            {
                var boxed = levelGroup.Where(room => room.HasBox).ToList();
                // Only boxed rooms take part in overlap grouping, so links are translated to
                // positions in this boxed list, matching the boxes handed over.
                var roots = Geometry.GroupOverlapping(boxed.Select(ToBox).ToList(), MapLinks(boxed, links));
                // roots lines up with boxed by position, so rooms sharing a root become one
                // cluster.
                foreach (var rootGroup in boxed.Select((room, position) => new RootedItem<ApartmentCalculation, int>(room, roots[position])).GroupBy(item => item.Root))
                {
                    var members = rootGroup.Select(item => item.Spot).ToList();
                    clusters.Add(new Cluster(members));
                }

                // All box-less rooms of a level go into a single cluster, whatever their number.
                var unboxed = levelGroup.Where(room => !room.HasBox).ToList();
                if (unboxed.Count > 0)
                {
                    clusters.Add(new Cluster(unboxed));
                }
            }

            // Sorting gives a fixed order (elevation, then level name, then smallest index), which
            // also decides which cluster starts each chain below.
            clusters = clusters.OrderBy(cluster => cluster.Elevation).ThenBy(cluster => cluster.Level, StringComparer.Ordinal)
                .ThenBy(cluster => cluster.First).ToList();
            if (levelSpan <= 1)
            {
                foreach (var cluster in clusters)
                {
                    result.Add(cluster.SortedIndices());
                }

                return result;
            }

            // Distinct levels in the same elevation order, so levelIndex + step walks to the next
            // higher level.
            var levels = clusters.Select(cluster => new LogSink<string, double>(cluster.Level, cluster.Elevation)).Distinct()
                .OrderBy(pair => pair.Elevation).ThenBy(pair => pair.Level, StringComparer.Ordinal).Select(pair => pair.Level)
                .ToList();
            // Marks clusters already placed, so each cluster ends up in exactly one output group.
            var used = new bool[clusters.Count];
            for (var start = 0; start < clusters.Count; start++)
            {
                if (used[start])
                {
                    continue;
                }

                used[start] = true;
                var group = new List<Cluster>
                {
                    clusters[start]
                };
                var levelIndex = levels.IndexOf(clusters[start].Level);
                // Tries at most levelSpan - 1 further levels and stops at the top level.
                for (var step = 1; step < levelSpan && (levelIndex + step) < levels.Count; step++)
                {
                    var nextLevel = levels[levelIndex + step];
                    var found = -1;
                    for (var j = 0; j < clusters.Count; j++)
                    {
                        // Takes the first unused cluster on the next level that overlaps any
                        // cluster already in the group. Box-less clusters never overlap, so they
                        // never join a chain and always stand alone.
                        if (!used[j] && clusters[j].Level == nextLevel && group.Any(member => member.Overlaps(clusters[j])))
                        {
                            found = j;
                            break;
                        }
                    }

                    // The chain ends at the first level without a match, and gaps are not skipped.
                    // Example with span 3 and levels L1, L2, L3: if an L1 cluster overlaps one on
                    // L2, which overlaps one on L3, the result is a single group of three. If
                    // nothing on L2 overlaps, the L3 cluster later starts its own group.
                    if (found < 0)
                    {
                        break;
                    }

                    used[found] = true;
                    group.Add(clusters[found]);
                }

                result.Add(group.SelectMany(member => member.SortedIndices()).OrderBy(index => index).ToList());
            }

            return result;
        }

        public static HashSet<string> CollectChangedValues<TKey>(IDictionary<TKey, string> values, IEnumerable<KeyValuePair<TKey, string>> changes,
            IEnumerable<TKey> removed)
        {
            return CollectChangedValues(values, changes, removed, true);
        }

        /// <summary>
        /// Returns every non-empty value touched, old or new. Removals run first, then changes. For
        /// values {1:"A"}, a change (1," B ") gives result {A,B} and, with apply, sets
        /// values[1]="B". A change (1,"  ") gives {A} and removes key 1. A change (1,"A") gives
        /// just {A}. With apply false the dictionary is left unchanged.
        /// </summary>
        public static HashSet<string> CollectChangedValues<TKey>(IDictionary<TKey, string> values, IEnumerable<KeyValuePair<TKey, string>> changes,
            IEnumerable<TKey> removed, bool apply)
        {
            var result = new HashSet<string>(StringComparer.CurrentCulture);
            if (removed != null)
            {
                foreach (var key in removed)
                {
                    string oldValue;
                    if (values != null && values.TryGetValue(key, out oldValue))
                    {
                        if (!string.IsNullOrEmpty(oldValue))
                        {
                            result.Add(oldValue);
                        }

                        if (apply)
                        {
                            values.Remove(key);
                        }
                    }
                }
            }

            if (changes != null)
            {
                foreach (var change in changes)
                {
                    // Null becomes empty and the value is trimmed, so a whitespace-only change
                    // counts as clearing the key.
                    var newValue = (change.Value ?? string.Empty).Trim();
                    string oldValue;
                    if (values != null && values.TryGetValue(change.Key, out oldValue) && !string.IsNullOrEmpty(oldValue)
                        && !string.Equals(oldValue, newValue, StringComparison.CurrentCulture))
                    {
                        result.Add(oldValue);
                    }

                    if (newValue.Length > 0)
                    {
                        result.Add(newValue);
                        if (apply && values != null)
                        {
                            values[change.Key] = newValue;
                        }
                    }
                    else if (apply && values != null)
                    {
                        values.Remove(change.Key);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Inverts the map for the wanted keys only. Each wanted value gets the list of dictionary
        /// keys that hold it, in enumeration order. Wanted values that no entry holds are absent
        /// from the result.
        /// </summary>
        public static Dictionary<string, List<TKey>> GroupRoomsByKey<TKey>(IDictionary<TKey, string> values, ICollection<string> keys)
        {
            var result = new Dictionary<string, List<TKey>>(StringComparer.CurrentCulture);
            if (values == null || keys == null || keys.Count == 0)
            {
                return result;
            }

            var wanted = new HashSet<string>(keys, StringComparer.CurrentCulture);
            foreach (var entry in values)
            {
                if (!string.IsNullOrEmpty(entry.Value) && wanted.Contains(entry.Value))
                {
                    List<TKey> list;
                    if (!result.TryGetValue(entry.Value, out list))
                    {
                        result[entry.Value] = list = new List<TKey>();
                    }

                    list.Add(entry.Key);
                }
            }

            return result;
        }

        /// <summary>
        /// Turns links given as room Index pairs into pairs of positions within rooms. A duplicate
        /// Index keeps its first position. Links with an end outside this list, or that join a room
        /// to itself, are dropped. Fewer than two rooms yields no links.
        /// </summary>
        private static List<KeyValuePair<int, int>> MapLinks(IList<ApartmentCalculation> rooms, IEnumerable<KeyValuePair<int, int>> links)
        {
            var result = new List<KeyValuePair<int, int>>();
            if (links == null || rooms.Count < 2)
            {
                return result;
            }

            var positions = new Dictionary<int, int>();
            for (var position = 0; position < rooms.Count; position++)
            {
                if (!positions.ContainsKey(rooms[position].Index))
                {
                    positions[rooms[position].Index] = position;
                }
            }

            foreach (var link in links)
            {
                int first, second;
                if (positions.TryGetValue(link.Key, out first) && positions.TryGetValue(link.Value, out second) && first != second)
                {
                    result.Add(new KeyValuePair<int, int>(first, second));
                }
            }

            return result;
        }

        /// <summary>
        /// ClusterRooms passes only rooms with HasBox here, so the Nowhere branch is not reached
        /// from it.
        /// </summary>
        private static Geometry.BoundingBox ToBox(ApartmentCalculation room)
        {
            return room.HasBox ? new Geometry.BoundingBox(room.MinX, room.MinY, room.MaxX, room.MaxY) : Geometry.BoundingBox.Nowhere;
        }

        /// <summary>
        /// Level, Elevation and First come from the members, with Level and Elevation taken from
        /// the first member. Callers build clusters only from non-empty, single-level groups. Box
        /// is the union of all member boxes.
        /// </summary>
        private sealed class Cluster
        {
            private readonly List<ApartmentCalculation> _members;
            public Cluster(List<ApartmentCalculation> members)
            {
                _members = members;
                Level = members[0].Level ?? string.Empty;
                Elevation = members[0].Elevation;
                First = members.Min(room => room.Index);
                var boxed = members.Where(room => room.HasBox).ToList();
                HasBox = boxed.Count > 0;
                Box = HasBox
                    ? new Geometry.BoundingBox(boxed.Min(room => room.MinX), boxed.Min(room => room.MinY), boxed.Max(room => room.MaxX),
                        boxed.Max(room => room.MaxY))
                    : Geometry.BoundingBox.Nowhere;
            }

            public string Level { get; }

            public double Elevation { get; }

            public int First { get; }

            public bool HasBox { get; }

            public Geometry.BoundingBox Box { get; }

            public List<int> SortedIndices()
            {
                return _members.Select(room => room.Index).OrderBy(index => index).ToList();
            }

            /// <summary>
            /// False when either cluster has no box, so box-less clusters never overlap anything.
            /// </summary>
            public bool Overlaps(Cluster other)
            {
                return HasBox && other.HasBox && Geometry.Overlaps(Box, other.Box);
            }
        }
    }
}
