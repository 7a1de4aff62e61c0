/*
 * Generic helpers that group items by a trimmed text key plus a numeric level and rank them by a
 * numeric order value. GroupByKeyAndOrder builds groups from allowed keys. AssignToBestGroup
 * attaches further items to existing groups. ExtractSingletons strips lone unmatched entries.
 * ComputeGroupFlags registers probes built from already existing items with an IGroupFlagResolver,
 * then asks it for one flag per group. Keys are read through NormalizedKey, so a null selector or
 * null key acts as empty, and the two grouping methods never place an empty-keyed item in a group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using App.Localization;

namespace ApartmentNumbering {
    public static class LineGrouper {
        /// <summary>
        /// True only for a one-member group whose member is not matched; ExtractSingletons uses
        /// this to decide what to remove.
        /// </summary>
        public static bool IsSingleUnmatched(int count, bool matched) {
            return count == 1 && !matched;

        }
        public static List<T> AssignToBestGroup<T>(List<List<T>> groups, IEnumerable<T> items,
                                                    Func<T, string> keySelector, Func<T, long> levelSelector,
                                                    Func<T, long> orderSelector, Func<List<T>, string> groupKeySelector,
                                                    ICollection<T> assigned) {
            long minOrder;
            List<T> bestGroup;
            bool keyMatches;
            bool bestKeyMatches;
            long bestOrder;
            string key;
            long lv;
            var level = levelSelector;
            var keyBefore = keySelector;
            List<int> counts;
            List<T> unassigned;
            unassigned = new List<T>();
            if (items == null) { return unassigned; }
            // Group sizes are captured before any item is placed. Items appended during this call
            // are therefore never used to match later items; only each group's original head
            // counts.
            counts = groups != null ? groups.Select(group => group == null ? 0 : group.Count).ToList() : new List<int>();

            foreach (var item in items) {
                key = LineGrouper.NormalizedKey(keyBefore, item);
                bestGroup = null;
                bestKeyMatches = false;
                bestOrder = long.MaxValue;
                // Items with an empty key, or a call with no groups, fall through to the
                // unassigned list.
                if (key.Length > 0 && groups != null) {
                    lv = level(item);
                    for (int index = 0; index < groups.Count; index++) {
                        var group = groups[index];
                        if (group == null || counts[index] == 0) { continue; }
                        var head = group.Take(counts[index]).ToList();
                        // A group qualifies only when its head has a member at the item's level
                        // and a member with the item's key, which need not be the same member.
                        if (!head.Any(member => level(member) == lv)) { continue; }
                        if (!head.Any(member => string.Equals(LineGrouper.NormalizedKey(keyBefore, member), key, StringComparison.CurrentCulture))) { continue; }
                        keyMatches = string.Equals((groupKeySelector(group) ?? string.Empty).Trim(), key, StringComparison.CurrentCulture);
                        minOrder = head.Min(orderSelector);
                        // A group whose own key equals the item key beats any group that merely
                        // contains it. Among equals the lower minimum order wins, and on a full
                        // tie the earlier group stays. Example: for an item keyed 12, group A
                        // keyed 12 with minimum order 40 beats group B keyed 7 with minimum order
                        // 10.
                        if (bestGroup == null || !bestKeyMatches && keyMatches || bestKeyMatches == keyMatches && minOrder < bestOrder) {
                            bestGroup = group; bestKeyMatches = keyMatches; bestOrder = minOrder;
                        }
                    }
                }
                if (bestGroup == null) { unassigned.Add(item); continue; }
                bestGroup.Add(item);
                if (assigned != null) { assigned.Add(item); }
            }
            return unassigned;
        }
        public static List<List<T>> GroupByKeyAndOrder<T>(IEnumerable<T> items, Func<T, string> keySelector,
                                                            Func<T, long> levelSelector, Func<T, long> orderSelector,
                                                            ISet<string> allowedKeys, List<T> skipped) {
            string key;
            string compositeKey;
            List<T> group;
            var order = orderSelector;
            List<List<T>> result;
            Dictionary<string, List<T>> groupsByKey;
            result = new List<List<T>>();
            groupsByKey = new Dictionary<string, List<T>>(StringComparer.Ordinal);
            if (items == null) { return result; }
            foreach (T item in items) {
                key = LineGrouper.NormalizedKey(keySelector, item);
                // A null allowedKeys skips every item; skipped items are collected only when a
                // list is given.
                if (key.Length == 0 || allowedKeys == null || !allowedKeys.Contains(key)) { skipped?.Add(item); continue; }
                // Level and key are joined with a separator from StringTable, so the same key at
                // different levels forms separate groups.
                compositeKey = levelSelector(item).ToString(CultureInfo.InvariantCulture) + StringTable.GetString278() + key;
                if (!groupsByKey.TryGetValue(compositeKey, out group)) { group = new List<T>(); groupsByKey[compositeKey] = group; result.Add(group); }
                group.Add(item);
            }
            // Groups are created in first-appearance order, then sorted by their smallest order
            // value; OrderBy is stable, so ties keep first-appearance order.
            return result.OrderBy(entry => entry.Min(order)).ToList();
        }

        public static HashSet<string> CollectDistinctKeys<T>(IEnumerable<List<T>> groups, Func<List<T>, string> groupKeySelector, IEnumerable<string> extraKeys) {
            HashSet<string> keys;
            keys = new HashSet<string>(StringComparer.CurrentCulture);
            // Null or empty group keys are dropped, but extra keys are added as given; duplicates
            // collapse under current-culture comparison.
            if (groups != null && groupKeySelector != null) { keys.UnionWith(groups.Select(groupKeySelector).Where(value => value != null && value.Length > 0)); }
            if (extraKeys != null) { keys.UnionWith(extraKeys); }
            return keys;
        }
        /// <summary>
        /// Every group must have at least one member, because its key is read from group[0].
        /// </summary>
        public static List<bool> ComputeGroupFlags<T>(IList<List<T>> groups, Func<T, string> keySelector,
                                                         Func<T, long> levelSelector, Func<T, long> orderSelector,
                                                         Func<string, IEnumerable<T>> existingLookup, IGroupFlagResolver resolver,
                                                         ISet<string> seenKeys) {
            var keyBefore = keySelector;
            List<bool> flags;
            List<GroupProbe> probes;
            flags = new List<bool>();
            if (groups == null || groups.Count == 0) { return flags; }
            if (resolver == null) { return groups.Select(group => false).ToList(); }
            probes = new List<GroupProbe>();
            foreach (string key in groups.Select(group => LineGrouper.NormalizedKey(keyBefore, group[0])).Distinct(StringComparer.CurrentCulture)) {
                // seenKeys is owned by the caller: a key already in it adds no probes, so existing
                // items for a key are registered at most once across calls sharing the set.
                if (seenKeys != null && !seenKeys.Add(key)) { continue; }
                IEnumerable<T> existing;
                existing = existingLookup != null ? existingLookup(key) : null;
                // Adds one probe per level among the existing items, carrying that level's
                // smallest order value and a true flag.
                foreach (var byLevel in (existing ?? Enumerable.Empty<T>()).GroupBy(levelSelector)) { probes.Add(new GroupProbe(key, byLevel.Min(orderSelector), new[] { byLevel.Key }, true)); }
            }
            // Register is called once, with every probe built above, before any Resolve.
            resolver.Register(probes);
            foreach (List<T> group in groups) {
                // Each group is probed with its first member's key, its smallest order and all its
                // members' levels, with a false flag; flags line up with groups by index.
                flags.Add(resolver.Resolve(new GroupProbe(LineGrouper.NormalizedKey(keyBefore, group[0]), group.Min(orderSelector), group.Select(levelSelector), false)));
            }
            return flags;
        }
        private static string NormalizedKey<T>(Func<T, string> keySelector, T item) {
            // Trimming lets keys that differ only by surrounding whitespace compare equal.
            return ((keySelector == null ? string.Empty : keySelector(item)) ?? string.Empty).Trim();
        }

        public static List<int> ExtractSingletons<T>(List<List<T>> groups, Func<T, bool> isMatched, List<T> singletons) {
            List<int> keptIndices;
            List<List<T>> kept;
            kept = new List<List<T>>();
            keptIndices = new List<int>();
            if (groups == null) { return keptIndices; }

            for (int index = 0; index < groups.Count; index++) {
                List<T> group;
                group = groups[index];
                if (group == null || group.Count == 0) { continue; }
                // A null isMatched treats every member as unmatched, so every one-member group
                // becomes a singleton.
                if (group.Count == 1 && IsSingleUnmatched(1, isMatched != null && isMatched(group[0]))) {
                    if (singletons != null) {
                        singletons.Add(group[0]);
                    }
                    continue;
                }
                kept.Add(group);
                keptIndices.Add(index);
            }

            // groups is rewritten in place, and the returned indices give each kept group's
            // position before the call. Example: [a], [], [b,c], [d] with d matched leaves [b,c],
            // [d], returns 2 and 3, and adds a to singletons.
            groups.Clear();
            groups.AddRange(kept);
            return keptIndices;
        }
    }



}
