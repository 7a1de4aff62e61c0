/*
 * Helpers that sort items into groups by a trimmed key and a level, then decide which groups
 * survive. BucketByKey splits items into per-level, per-key buckets, and AssignToGroups attaches
 * further items to existing groups that share a key and level. BuildCandidates checks each group
 * against a CandidateSelector seeded from existing items, and RemoveSingletons drops lone unmarked
 * items. Every key passes through NormalizeKey, and AssignToGroups and BucketByKey set items with
 * empty keys aside. Placement copies an index and its levels alongside a bounding box.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ApartmentCalc
{
    public sealed class Placement
    {
        public Placement(int index, IEnumerable<int> levels, ApartmentCalculation.Geometry.BoundingBox box)
        {
            Index = index;
            // Levels are copied into a new set; null gives an empty set.
            Levels = new System.Collections.Generic.HashSet<int>(levels ?? System.Linq.Enumerable.Empty<int>());
            Box = box;
        }

        public int Index { get; }

        public System.Collections.Generic.HashSet<int> Levels { get; }

        public ApartmentCalculation.Geometry.BoundingBox Box { get; }
    }

    public static class Grouper
    {
        /// <summary>
        /// True only for a count of exactly one with no mark.
        /// </summary>
        public static bool IsSingleUnmarked(int count, bool marked)
        {
            return count == 1 && !marked;
        }

        public static System.Collections.Generic.List<T> AssignToGroups<T>(
            System.Collections.Generic.List<System.Collections.Generic.List<T>> groups,
            System.Collections.Generic.IEnumerable<T> items,
            System.Func<T, string> keySelector,
            System.Func<T, long> levelSelector,
            System.Func<T, long> orderSelector,
            System.Func<System.Collections.Generic.List<T>, string> groupKeySelector,
            System.Collections.Generic.ICollection<T> assigned)
        {
            if (items == null)
            {
                return new System.Collections.Generic.List<T>();
            }

            // Group sizes are captured before any item is added, so items attached during this
            // call never serve as matches for later items.
            System.Collections.Generic.List<int> counts = groups != null
                ? groups.Select(group => group != null ? group.Count : 0).ToList()
                : new System.Collections.Generic.List<int>();
            System.Collections.Generic.List<T> rest = new System.Collections.Generic.List<T>();
            foreach (T item in items)
            {
                string key = NormalizeKey(keySelector, item);

                System.Collections.Generic.List<T> best = null;
                bool bestNamed = false;
                long bestOrder = long.MaxValue;
                // An item with an empty key, or a call with no groups, goes straight to the
                // returned rest.
                if (key.Length > 0 && groups != null)
                {
                    long level = levelSelector(item);
                    for (int index = 0; index < groups.Count; index++)
                    {
                        System.Collections.Generic.List<T> group = groups[index];
                        if (group == null || counts[index] == 0) { continue; }
                        System.Collections.Generic.List<T> original = group.Take(counts[index]).ToList();
                        // A group matches when one of its original members has the same level and
                        // the same trimmed key under current-culture comparison.
                        if (!original.Any(member => levelSelector(member) == level && string.Equals(NormalizeKey(keySelector, member), key, System.StringComparison.CurrentCulture))) { continue; }
                        bool named = string.Equals((groupKeySelector(group) ?? string.Empty).Trim(), key, System.StringComparison.CurrentCulture);
                        // Original is non-empty here because groups with a count of zero were
                        // skipped, so Min always has elements.
                        long order = original.Min(orderSelector);

                        // Groups whose own key equals the item's key beat unnamed ones. Between
                        // groups equal in that respect, the lower minimum order wins, and on a tie
                        // the earlier group stays. E.g. an unnamed group with order 2 loses to a
                        // named one with order 9.
                        if (best == null || ((!bestNamed || named) && (bestNamed != named || order < bestOrder)))
                        {
                            best = group;
                            bestNamed = named;
                            bestOrder = order;
                        }
                    }
                }

                if (best == null)
                {
                    rest.Add(item);
                }
                else
                {
                    best.Add(item);
                    assigned?.Add(item);
                }
            }

            // Returns the items that matched no group, in input order; matched items were appended
            // to their group and to assigned when it is given.
            return rest;
        }

        public static System.Collections.Generic.List<System.Collections.Generic.List<T>> BucketByKey<T>(
            System.Collections.Generic.IEnumerable<T> items,
            System.Func<T, string> keySelector,
            System.Func<T, long> levelSelector,
            System.Func<T, long> orderSelector,
            System.Collections.Generic.ISet<string> keys,
            System.Collections.Generic.List<T> skipped)
        {
            System.Collections.Generic.List<System.Collections.Generic.List<T>> buckets = new System.Collections.Generic.List<System.Collections.Generic.List<T>>();
            System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<T>> byKey = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<T>>(System.StringComparer.Ordinal);
            if (items == null)
            {
                return buckets;
            }

            foreach (T item in items)
            {
                string key = NormalizeKey(keySelector, item);
                // Items are skipped when keys is null or lacks their key; the lookup uses whatever
                // comparer keys was built with.
                if (key.Length == 0 || keys == null || !keys.Contains(key))
                {
                    skipped?.Add(item);
                    continue;
                }

                // Bucket identity combines the invariant level text, the string from
                // LocalizedText.Messages.cJ and the key, compared ordinally.
                string bucketKey = levelSelector(item).ToString(System.Globalization.CultureInfo.InvariantCulture) + LocalizedText.Messages.cJ() + key;
                if (!byKey.TryGetValue(bucketKey, out System.Collections.Generic.List<T> bucket))
                {
                    bucket = new System.Collections.Generic.List<T>();
                    byKey[bucketKey] = bucket;
                    buckets.Add(bucket);
                }

                bucket.Add(item);
            }

            // Buckets are ordered by their smallest order value, and OrderBy is stable, so ties
            // keep first-seen order. E.g. items (level 2, order 5), (level 1, order 3), (level 2,
            // order 1) with one key put the level 2 bucket first, holding orders 5 and 1.
            return buckets.OrderBy(bucket => bucket.Min(orderSelector)).ToList();
        }

        public static System.Collections.Generic.HashSet<string> CollectKeys<T>(
            System.Collections.Generic.IEnumerable<System.Collections.Generic.List<T>> groups,
            System.Func<System.Collections.Generic.List<T>, string> groupKeySelector,
            System.Collections.Generic.IEnumerable<string> extraKeys)
        {
            System.Collections.Generic.HashSet<string> keys = new System.Collections.Generic.HashSet<string>(System.StringComparer.CurrentCulture);
            if (groups != null && groupKeySelector != null)
            {
                // Group keys that are null or empty are left out; extra keys are added as given,
                // without trimming or filtering.
                keys.UnionWith(groups.Select(groupKeySelector).Where(key => key != null && key.Length > 0));
            }

            if (extraKeys != null)
            {
                keys.UnionWith(extraKeys);
            }

            return keys;
        }

        public static System.Collections.Generic.List<bool> BuildCandidates<T>(
            System.Collections.Generic.IList<System.Collections.Generic.List<T>> groups,
            System.Func<T, string> keySelector,
            System.Func<T, long> levelSelector,
            System.Func<T, long> orderSelector,
            System.Func<string, System.Collections.Generic.IEnumerable<T>> existingSelector,
            CandidateSelector selector,
            System.Collections.Generic.ISet<string> seenKeys)
        {
            System.Collections.Generic.List<bool> result = new System.Collections.Generic.List<bool>();
            // Returns one flag per group in group order; a null or empty list yields none, and a
            // missing selector yields all false.
            if (groups == null || groups.Count == 0)
            {
                return result;
            }

            if (selector == null)
            {
                return groups.Select(group => false).ToList();
            }

            System.Collections.Generic.List<Candidate> candidates = new System.Collections.Generic.List<Candidate>();
            // Each group's key comes from its first member, so every group must hold at least one
            // item or the indexer throws.
            foreach (string key in groups.Select(group => NormalizeKey(keySelector, group[0])).Distinct(System.StringComparer.CurrentCulture))
            {
                // seenKeys is mutated: a key already present, from this call or an earlier one,
                // contributes no existing candidates again.
                if (seenKeys != null && !seenKeys.Add(key)) { continue; }
                IEnumerable<T> existing = existingSelector?.Invoke(key);
                foreach (System.Linq.IGrouping<long, T> levelGroup in (existing ?? System.Linq.Enumerable.Empty<T>()).GroupBy(levelSelector))
                {
                    // Existing items for a key become one Outside candidate per level, ordered by
                    // the smallest order at that level.
                    candidates.Add(new Candidate(key, levelGroup.Min(orderSelector), new[] { levelGroup.Key }, true));
                }
            }

            // Registers the existing levels in the selector first, so the groups below can only
            // extend keys that got a slot.
            selector.MarkKept(candidates);

            foreach (System.Collections.Generic.List<T> group in groups)
            {
                // TryExtend reports false for a key that has no slot yet, and true without change
                // when the group adds no new levels.
                result.Add(selector.TryExtend(new Candidate(NormalizeKey(keySelector, group[0]),
                    System.Linq.Enumerable.Min(group, orderSelector),
                    System.Linq.Enumerable.Select(group, levelSelector), false)));
            }

            return result;
        }

        public static System.Collections.Generic.List<int> RemoveSingletons<T>(
            System.Collections.Generic.List<System.Collections.Generic.List<T>> groups,
            System.Func<T, bool> isMarked,
            System.Collections.Generic.List<T> removed)
        {
            System.Collections.Generic.List<System.Collections.Generic.List<T>> kept = new System.Collections.Generic.List<System.Collections.Generic.List<T>>();
            System.Collections.Generic.List<int> indices = new System.Collections.Generic.List<int>();
            if (groups == null)
            {
                return indices;
            }

            for (int index = 0; index < groups.Count; index++)
            {
                System.Collections.Generic.List<T> group = groups[index];
                // Null and empty groups vanish without appearing in either indices or removed.
                if (group == null || group.Count == 0) { continue; }

                // A group of one whose item isn't marked goes to removed; a null isMarked treats
                // every item as unmarked.
                if (group.Count == 1 && IsSingleUnmarked(1, isMarked != null && isMarked(group[0])))
                {
                    removed?.Add(group[0]);
                    continue;
                }

                kept.Add(group);
                indices.Add(index);
            }

            // The caller's list is rewritten in place; e.g. [[a], [], [b, c], [d marked]] becomes
            // [[b, c], [d]], with indices [2, 3] and a in removed.
            groups.Clear();
            groups.AddRange(kept);
            // The returned indices are positions in the list as it was before the rewrite.
            return indices;
        }

        private static string NormalizeKey<T>(System.Func<T, string> keySelector, T item)
        {
            // A missing selector and a null key both become empty; the result is trimmed so that
            // padded keys compare equal.
            string key = keySelector == null ? string.Empty : keySelector(item) ?? string.Empty;
            return key.Trim();
        }
    }
}
