/*
 * Turns room records into lists of room indices, one list per apartment. BuildClusterGroups keeps
 * only rooms whose key is in the given key set, groups them by key, and passes each group to
 * ClusterRooms. ClusterRooms splits a group by level into clusters of linked boxed rooms, plus one
 * cluster for the boxless rooms of that level. It can then stack clusters on consecutive levels
 * into one result. CollectChangedKeys and GroupKeysByValue keep an id-to-key map up to date and
 * find the ids behind the keys that changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoomGrouping;
using RoomBounds = RoomGrouping.RoomClustering.RoomBounds;

namespace ApartmentNumbering
{
    public static class RoomClustering
    {
        public const int MaxApartments = 100;

        public const long BudgetMs = 3000;

        public const int Chunk = 10;

        /// <summary>
        /// The limit is exclusive: 100 passes and 101 exceeds.
        /// </summary>
        public static bool ExceedsApartmentLimit(int count)
        {
            return count > MaxApartments;
        }

        /// <summary>
        /// The budget is inclusive, so exactly 3000 ms already counts as exceeded.
        /// </summary>
        public static bool ExceedsTimeBudget(long elapsedMs)
        {
            return elapsedMs >= BudgetMs;
        }

        public static List<List<int>> BuildClusterGroups(IList<RoomRecord> rooms, ICollection<string> existingKeys, IDictionary<string, int> levelsPerKey)
        {
            return BuildClusterGroups(rooms, existingKeys, levelsPerKey, null);
        }

        public static List<List<int>> BuildClusterGroups(IList<RoomRecord> rooms, ICollection<string> existingKeys, IDictionary<string, int> levelsPerKey, IEnumerable<KeyValuePair<int, int>> links)
        {
            var result = new List<List<int>>();
            // An empty key set returns no groups at all, rather than every room.
            if (rooms == null || existingKeys == null || existingKeys.Count == 0)
                return result;

            // The links are read into a list once because ToLocalLinks enumerates them again for
            // every level of every group.
            List<KeyValuePair<int, int>> linkList = links != null ? links.ToList() : null;

            // Membership uses existingKeys' own comparer, while grouping uses the current culture.
            // Groups are ordered by their smallest room Index, so the output follows the input
            // order.
            var groups = rooms
                .Where(r => r != null && !string.IsNullOrEmpty(r.Key) && existingKeys.Contains(r.Key))
                .GroupBy(r => r.Key, StringComparer.CurrentCulture)
                .OrderBy(g => g.Min(r => r.Index));

            foreach (var group in groups)
            {
                int levelsPerGroup;
                // A missing key, a missing map or a count below 1 falls back to 1, so each cluster
                // stays its own group.
                if (levelsPerKey == null || !levelsPerKey.TryGetValue(group.Key, out levelsPerGroup) || levelsPerGroup < 1)
                    levelsPerGroup = 1;
                result.AddRange(ClusterRooms(group.ToList(), levelsPerGroup, linkList));
            }
            return result;
        }

        public static List<List<int>> ClusterRooms(IList<RoomRecord> rooms, int levelsPerGroup)
        {
            return ClusterRooms(rooms, levelsPerGroup, null);
        }

        public static List<List<int>> ClusterRooms(IList<RoomRecord> rooms, int levelsPerGroup, IEnumerable<KeyValuePair<int, int>> links)
        {
            var result = new List<List<int>>();
            if (rooms == null || rooms.Count == 0)
                return result;

            var clusters = new List<RoomCluster>();
            // A null level is treated as the empty string, so null and "" fall into the same
            // ordinal level group.
            foreach (var level in rooms.GroupBy(r => r.Level ?? string.Empty, StringComparer.Ordinal))
            {
                List<RoomRecord> boxed = level.Where(r => r.HasBox).ToList();
                // roots[i] belongs to boxed[i], and rooms that share a root form one cluster. For
                // example, roots [0,0,2] give the clusters {boxed[0], boxed[1]} and {boxed[2]}.
                int[] roots = global::RoomGrouping.RoomClustering.ComputeLinkedComponents(
                    boxed.Select(ToBounds).ToList(), ToLocalLinks(boxed, links));

                var components = boxed
                    .Select((r, i) => new SpotRoot<RoomRecord, int>(r, roots[i]))
                    .GroupBy(s => s.Root);
                foreach (var component in components)
                    clusters.Add(new RoomCluster(component.Select(s => s.Spot).ToList()));

                // Boxless rooms on a level are lumped into a single cluster, whatever their
                // position.
                List<RoomRecord> unboxed = level.Where(r => !r.HasBox).ToList();
                if (unboxed.Count > 0)
                    clusters.Add(new RoomCluster(unboxed));
            }

            // The sort by elevation, then level name, then smallest index gives a repeatable
            // order, and the stacking loop below depends on it.
            clusters = clusters
                .OrderBy(c => c.Elevation)
                .ThenBy(c => c.Level, StringComparer.Ordinal)
                .ThenBy(c => c.First)
                .ToList();

            if (levelsPerGroup <= 1)
            {
                foreach (var cluster in clusters)
                    result.Add(cluster.GetMemberIndices());
                return result;
            }

            // These are the level names in elevation order, used to find the level that comes next
            // above a cluster.
            List<string> levels = clusters
                .Select(c => new LevelElevation<string, double>(c.Level, c.Elevation))
                .Distinct()
                .OrderBy(p => p.Elevation)
                .ThenBy(p => p.Level, StringComparer.Ordinal)
                .Select(p => p.Level)
                .ToList();

            // This is a greedy pass. Each unused cluster starts a group and, for each next level,
            // takes the first unused cluster that Overlaps any cluster already merged. It stops at
            // the first level with no match. With levelsPerGroup 3 and levels L1, L2, L3, cluster
            // A on L1 takes B on L2 if B overlaps A, then C on L3 if C overlaps A or B. If nothing
            // matches on L2, L3 is never tried.
            var used = new bool[clusters.Count];
            for (int i = 0; i < clusters.Count; i++)
            {
                if (used[i])
                    continue;
                used[i] = true;

                var merged = new List<RoomCluster> { clusters[i] };
                int levelIndex = levels.IndexOf(clusters[i].Level);
                for (int step = 1; step < levelsPerGroup && levelIndex + step < levels.Count; step++)
                {
                    string nextLevel = levels[levelIndex + step];
                    int found = -1;
                    for (int j = 0; j < clusters.Count; j++)
                    {
                        RoomCluster candidate = clusters[j];
                        if (!used[j] && candidate.Level == nextLevel && merged.Any(m => m.Overlaps(candidate)))
                        {
                            found = j;
                            break;
                        }
                    }
                    if (found < 0)
                        break;
                    used[found] = true;
                    merged.Add(clusters[found]);
                }

                // The indices of all merged clusters are flattened and sorted ascending.
                result.Add(merged.SelectMany(m => m.GetMemberIndices()).OrderBy(x => x).ToList());
            }
            return result;
        }

        public static HashSet<string> CollectChangedKeys<TKey>(IDictionary<TKey, string> current, IEnumerable<KeyValuePair<TKey, string>> changed, IEnumerable<TKey> removed)
        {
            return CollectChangedKeys(current, changed, removed, true);
        }

        /// <summary>
        /// Returns every key touched by the change: the old keys of removed ids, old keys replaced
        /// by a different value, and every new non-empty value. When apply is set, current is
        /// updated as well. For example, current {5:"A"} with changed {5:" B "} returns {A, B} and
        /// sets current[5] to "B".
        /// </summary>
        public static HashSet<string> CollectChangedKeys<TKey>(IDictionary<TKey, string> current, IEnumerable<KeyValuePair<TKey, string>> changed, IEnumerable<TKey> removed, bool apply)
        {
            var keys = new HashSet<string>(StringComparer.CurrentCulture);

            if (removed != null)
            {
                foreach (TKey id in removed)
                {
                    string old;
                    if (current != null && current.TryGetValue(id, out old))
                    {
                        if (!string.IsNullOrEmpty(old))
                            keys.Add(old);
                        if (apply)
                            current.Remove(id);
                    }
                }
            }

            if (changed != null)
            {
                foreach (var pair in changed)
                {
                    // Null becomes empty and values are trimmed, so " A " counts as equal to a
                    // stored "A".
                    string value = (pair.Value ?? string.Empty).Trim();
                    string old;
                    if (current != null && current.TryGetValue(pair.Key, out old) && !string.IsNullOrEmpty(old)
                        && !string.Equals(old, value, StringComparison.CurrentCulture))
                    {
                        keys.Add(old);
                    }

                    // A new value is reported even when it equals the old one, so re-sending
                    // {5:"A"} still returns {A}. An empty value removes the id instead of storing
                    // it.
                    if (value.Length > 0)
                    {
                        keys.Add(value);
                        if (apply && current != null)
                            current[pair.Key] = value;
                    }
                    else if (apply && current != null)
                    {
                        current.Remove(pair.Key);
                    }
                }
            }
            return keys;
        }

        /// <summary>
        /// Inverts the map for the requested values only, listing ids in the map's enumeration
        /// order. Empty values are skipped, and an empty request returns an empty dictionary.
        /// </summary>
        public static Dictionary<string, List<TKey>> GroupKeysByValue<TKey>(IDictionary<TKey, string> map, ICollection<string> values)
        {
            var result = new Dictionary<string, List<TKey>>(StringComparer.CurrentCulture);
            if (map == null || values == null || values.Count == 0)
                return result;

            var wanted = new HashSet<string>(values, StringComparer.CurrentCulture);
            foreach (var pair in map)
            {
                if (string.IsNullOrEmpty(pair.Value) || !wanted.Contains(pair.Value))
                    continue;
                List<TKey> list;
                if (!result.TryGetValue(pair.Value, out list))
                    result[pair.Value] = list = new List<TKey>();
                list.Add(pair.Key);
            }
            return result;
        }

        /// <summary>
        /// Rewrites links given as room Index values into positions within this level's boxed list.
        /// When Index values repeat, the first position wins. Links to rooms outside the list and
        /// links from a room to itself are dropped. For example, indices [7, 9] and the link (9,7)
        /// give (1,0).
        /// </summary>
        private static List<KeyValuePair<int, int>> ToLocalLinks(IList<RoomRecord> rooms, IEnumerable<KeyValuePair<int, int>> links)
        {
            var result = new List<KeyValuePair<int, int>>();
            // Fewer than two rooms cannot form a link.
            if (links == null || rooms.Count < 2)
                return result;

            var positions = new Dictionary<int, int>();
            for (int i = 0; i < rooms.Count; i++)
            {
                if (!positions.ContainsKey(rooms[i].Index))
                    positions[rooms[i].Index] = i;
            }

            foreach (var link in links)
            {
                int from, to;
                if (positions.TryGetValue(link.Key, out from) && positions.TryGetValue(link.Value, out to) && from != to)
                    result.Add(new KeyValuePair<int, int>(from, to));
            }
            return result;
        }

        private static RoomBounds ToBounds(RoomRecord room)
        {
            if (!room.HasBox)
                return RoomBounds.Nowhere;
            return new RoomBounds(room.MinX, room.MinY, room.MaxX, room.MaxY);
        }

        /// <summary>
        /// The level and elevation come from the first member, so members must not be empty. First
        /// is the smallest Index, and Box is the combined bounds of all boxed members.
        /// </summary>
        private sealed class RoomCluster
        {
            private readonly List<RoomRecord> _members;

            public RoomCluster(List<RoomRecord> members)
            {
                _members = members;
                Level = members[0].Level ?? string.Empty;
                Elevation = members[0].Elevation;
                First = members.Min(r => r.Index);

                List<RoomRecord> boxed = members.Where(r => r.HasBox).ToList();
                HasBox = boxed.Count > 0;
                Box = HasBox
                    ? new RoomBounds(boxed.Min(r => r.MinX), boxed.Min(r => r.MinY), boxed.Max(r => r.MaxX), boxed.Max(r => r.MaxY))
                    : RoomBounds.Nowhere;
            }

            public string Level { get; }
            public double Elevation { get; }
            public int First { get; }
            public bool HasBox { get; }
            public RoomBounds Box { get; }

            public List<int> GetMemberIndices()
            {
                return _members.Select(r => r.Index).OrderBy(i => i).ToList();
            }

            /// <summary>
            /// Both clusters need a box, so a boxless cluster is never stacked onto another level.
            /// </summary>
            public bool Overlaps(RoomCluster other)
            {
                return HasBox && other.HasBox && global::RoomGrouping.RoomClustering.AreWithinGap(Box, other.Box);
            }
        }
    }
}
