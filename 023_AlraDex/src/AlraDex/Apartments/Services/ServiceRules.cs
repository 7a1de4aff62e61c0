/*
 * Decides which newly added rooms reuse existing keys and how they split into separate copies, and
 * keeps a cache of the key on each row. CopiesToRename keeps the added rooms whose keys already
 * exist, groups them by key, and passes each group to SplitCopies with that key's level span.
 * SplitCopies groups the rooms on each level into clusters using RoomClusters.Spots and sorts the
 * clusters from the lowest level up. It then stacks clusters that overlap on successive levels
 * into one copy. Affected updates a shared row-to-key cache from deletions and changes and returns
 * the keys involved; Members reads the same cache to list the rows under given keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlraDex.Apartments.Services
{
    // A room's index, key, level and plan box, as plain data.
    public sealed class PlanSpot
    {
        public int Index { get; set; }
        public string Key { get; set; }
        public string Level { get; set; }
        public double Elevation { get; set; }
        /// <summary>
        /// When HasBox is false the four bounds are never read, because BoxOf and Cluster check
        /// this flag first.
        /// </summary>
        public bool HasBox { get; set; }
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
    }

    // The rules behind the copy tool, kept free of Revit types.
    public static class ServiceRules
    {
        // The rooms whose keys already exist, grouped by key in the order they first
        // appear and split into copies by the number of levels each key spans.
        public static List<List<int>> CopiesToRename(
            IList<PlanSpot> added,
            ICollection<string> existingKeys,
            IDictionary<string, int> levelsPerCopy)
        {
            List<List<int>> copies = new List<List<int>>();
            // With no existing keys there is nothing to rename, so an empty list is returned
            // without reading added.
            if (added == null || existingKeys == null || existingKeys.Count == 0)
                return copies;
            // Null rooms and empty keys are dropped. Groups are ordered by their smallest Index,
            // so keys come out in the order they were first added. For example, key B at index 2
            // comes before key A at index 5.
            IEnumerable<IGrouping<string, PlanSpot>> existing = added
                .Where(a => a != null
                    && !string.IsNullOrEmpty(a.Key)
                    && existingKeys.Contains(a.Key))
                .GroupBy(a => a.Key, StringComparer.CurrentCulture)
                .OrderBy(g => g.Min(a => a.Index));
            foreach (IGrouping<string, PlanSpot> g in existing)
            {
                int span;
                // A missing span, or a span below 1, falls back to 1, which makes each cluster its
                // own copy.
                if (levelsPerCopy == null || !levelsPerCopy.TryGetValue(g.Key, out span) || span < 1)
                    span = 1;
                copies.AddRange(SplitCopies(g.ToList(), span));
            }
            return copies;
        }

        // Splits rooms into copies. On each level, rooms whose boxes touch form a
        // cluster; with more than one level per copy, a cluster on each following
        // level that overlaps the copy is added to it.
        public static List<List<int>> SplitCopies(IList<PlanSpot> rooms, int levelsPerCopy)
        {
            List<List<int>> copies = new List<List<int>>();
            if (rooms == null || rooms.Count == 0) return copies;
            List<Cluster> clusters = new List<Cluster>();
            // Levels are compared ordinally, and a null level is treated as empty, matching how
            // Cluster reads Level.
            foreach (IGrouping<string, PlanSpot> byLevel in rooms.GroupBy(r => r.Level ?? string.Empty, StringComparer.Ordinal))
            {
                List<PlanSpot> located = byLevel.Where(r => r.HasBox).ToList();
                // The returned array is read index by index against located. Rooms with the same
                // value share a cluster.
                int[] roots = RoomClusters.Spots(located.Select(BoxOf).ToList());
                foreach (var cluster in located
                    .Select((s, i) => new { Spot = s, Root = roots[i] })
                    .GroupBy(x => x.Root))
                {
                    List<PlanSpot> members = cluster.Select(x => x.Spot).ToList();
                    clusters.Add(new Cluster(members));
                }
                List<PlanSpot> nowhere = byLevel.Where(r => !r.HasBox).ToList();
                // The boxless rooms of a level form one cluster. Overlaps is always false for it,
                // so it never joins another copy and never gathers one.
                if (nowhere.Count > 0) clusters.Add(new Cluster(nowhere));
            }
            // Sorting by elevation, then level name, then lowest index means copies are started
            // from the lowest level upward.
            clusters = clusters
                .OrderBy(c => c.Elevation)
                .ThenBy(c => c.Level, StringComparer.Ordinal)
                .ThenBy(c => c.First)
                .ToList();
            if (levelsPerCopy <= 1)
            {
                foreach (Cluster c in clusters) copies.Add(c.Indices());
                return copies;
            }
            // These are the distinct level and elevation pairs in the same order, so the next
            // levels up are the entries after a cluster's own.
            List<string> levels = clusters
                .Select(c => new { c.Level, c.Elevation })
                .Distinct()
                .OrderBy(l => l.Elevation)
                .ThenBy(l => l.Level, StringComparer.Ordinal)
                .Select(l => l.Level)
                .ToList();
            bool[] used = new bool[clusters.Count];
            for (int a = 0; a < clusters.Count; a++)
            {
                if (used[a]) continue;
                used[a] = true;
                List<Cluster> copy = new List<Cluster> { clusters[a] };
                // Within one copy, the levels at at+1 up to at+levelsPerCopy-1 are tried in turn.
                int at = levels.IndexOf(clusters[a].Level);
                for (int n = 1; n < levelsPerCopy && at + n < levels.Count; n++)
                {
                    string level = levels[at + n];
                    int by = -1;
                    for (int b = 0; b < clusters.Count; b++)
                    {
                        if (used[b] || clusters[b].Level != level) continue;
                        // A candidate may overlap any cluster already in the copy, not only the
                        // one on the level just below. The first unused match on that level is
                        // taken.
                        if (!copy.Any(c => c.Overlaps(clusters[b]))) continue;
                        by = b;
                        break;
                    }
                    // A level with no overlapping cluster ends the copy, so a copy never skips a
                    // level. With span 2, cluster A on L1 that overlaps B on L2 gives one copy
                    // {A,B}. A cluster C on L2 that matches nothing becomes its own copy later.
                    if (by < 0) break;
                    used[by] = true;
                    copy.Add(clusters[by]);
                }
                // The copy's room indices are merged and sorted ascending.
                copies.Add(copy.SelectMany(c => c.Indices()).OrderBy(x => x).ToList());
            }
            return copies;
        }

        // The keys touched by a change: the old values of deleted rows, and the old and
        // new values of changed rows. The cache is brought up to date on the way.
        public static HashSet<string> Affected<TId>(
            IDictionary<TId, string> cache,
            IEnumerable<KeyValuePair<TId, string>> changed,
            IEnumerable<TId> deleted)
        {
            HashSet<string> keys = new HashSet<string>(StringComparer.CurrentCulture);
            // Deletions are handled first: each known id gives its old key and leaves the cache.
            // Unknown ids are ignored.
            if (deleted != null)
            {
                foreach (TId id in deleted)
                {
                    string old;
                    if (cache != null && cache.TryGetValue(id, out old))
                    {
                        if (!string.IsNullOrEmpty(old)) keys.Add(old);
                        cache.Remove(id);
                    }
                }
            }
            if (changed != null)
            {
                foreach (KeyValuePair<TId, string> now in changed)
                {
                    // New values are trimmed, and null is treated as empty.
                    string value = (now.Value ?? string.Empty).Trim();
                    string old;
                    // The old key is only reported if it differs from the new value. For example,
                    // cache {7:"A"} with 7 changed to " B " returns {A,B} and leaves {7:"B"}.
                    if (cache != null && cache.TryGetValue(now.Key, out old)
                        && !string.IsNullOrEmpty(old)
                        && !string.Equals(old, value, StringComparison.CurrentCulture))
                        keys.Add(old);
                    // An empty value removes the row from the cache, so it no longer belongs to
                    // any key.
                    if (value.Length > 0)
                    {
                        keys.Add(value);
                        if (cache != null) cache[now.Key] = value;
                    }
                    else if (cache != null) cache.Remove(now.Key);
                }
            }
            return keys;
        }

        // The cached rows under each of the given keys.
        public static Dictionary<string, List<TId>> Members<TId>(
            IDictionary<TId, string> cache,
            ICollection<string> keys)
        {
            Dictionary<string, List<TId>> rows = new Dictionary<string, List<TId>>(StringComparer.CurrentCulture);
            // Only keys with at least one cached row appear in the result. Requested keys with no
            // rows are absent, not empty.
            if (cache == null || keys == null || keys.Count == 0) return rows;
            HashSet<string> wanted = new HashSet<string>(keys, StringComparer.CurrentCulture);
            foreach (KeyValuePair<TId, string> row in cache)
            {
                if (string.IsNullOrEmpty(row.Value)) continue;
                if (!wanted.Contains(row.Value)) continue;
                List<TId> members;
                // The list for a key is created on its first matching row.
                if (!rows.TryGetValue(row.Value, out members)) rows[row.Value] = members = new List<TId>();
                members.Add(row.Key);
            }
            return rows;
        }
        // Rooms of one level kept together, with the footprint the rest are tested against.
        private sealed class Cluster
        {
            private readonly List<PlanSpot> _members;
            public Cluster(List<PlanSpot> members)
            {
                _members = members;
                // Level and elevation come from the first member, which relies on SplitCopies
                // passing a non-empty list from a single level.
                Level = members[0].Level ?? string.Empty;
                Elevation = members[0].Elevation;
                First = members.Min(m => m.Index);
                List<PlanSpot> located = members.Where(m => m.HasBox).ToList();
                HasBox = located.Count > 0;
                // The box is the bounding rectangle around every member that has a box. Members
                // without a box do not widen it.
                Box = HasBox
                    ? new RoomClusters.Box(
                        located.Min(m => m.MinX), located.Min(m => m.MinY),
                        located.Max(m => m.MaxX), located.Max(m => m.MaxY))
                    : RoomClusters.Box.Nowhere;
            }

            public string Level { get; }
            public double Elevation { get; }
            public int First { get; }
            public bool HasBox { get; }
            public RoomClusters.Box Box { get; }

            public List<int> Indices()
            {
                return _members.Select(m => m.Index).OrderBy(x => x).ToList();
            }
            public bool Overlaps(Cluster other)
            {
                // The check is false whenever either side has no box, whatever Near would return.
                return HasBox && other.HasBox && RoomClusters.Near(Box, other.Box);
            }
        }

        private static RoomClusters.Box BoxOf(PlanSpot spot)
        {
            // Rooms without a box get Nowhere, so their position in the list still lines up with
            // located.
            if (!spot.HasBox) return RoomClusters.Box.Nowhere;
            return new RoomClusters.Box(
                spot.MinX, spot.MinY, spot.MaxX, spot.MaxY);
        }
    }
}
