/*
 * Partitions the indexes of a string list into sets and returns, for each index, the
 * representative that DisjointSet.Find reports for it. Non-null entries with ordinally equal text
 * are joined first. Caller-supplied index pairs are then joined only when one side's recorded text
 * is null or both texts are equal, and the merged set records the non-null text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ApartmentNumbering {
    public static class DuplicateMerger {
        public static int[] MergeEquivalentStrings(IList<string> values, IEnumerable<KeyValuePair<int, int>> links) {
            int firstRoot;
            int secondRoot;
            string firstValue;
            string secondValue;
            string merged;
            DisjointSet sets;
            int[] roots;
            int count = values != null ? values.Count : 0;
            sets = new DisjointSet(count);
            string[] rootValues = new string[count];
            Dictionary<string, int> firstIndex = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int index = 0; index < count; index++) {
                string value = values[index];
                rootValues[index] = value;
                if (value == null) { continue; }
                // The text is written again at the index Union returns, so a later Find on any
                // member of the set can read it from rootValues.
                if (firstIndex.TryGetValue(value, out int existing)) { rootValues[sets.Union(existing, index)] = value; } else { firstIndex[value] = index; }
            }
            if (links != null) {
                foreach (KeyValuePair<int, int> link in links) {
                    // Pairs with either index outside 0..count-1 are skipped instead of throwing.
                    if (link.Key < 0 || link.Key >= count || link.Value < 0 || link.Value >= count) {
                        continue;
                    }
                    firstRoot = sets.Find(link.Key);
                    secondRoot = sets.Find(link.Value);
                    if (firstRoot == secondRoot) { continue; }
                    firstValue = rootValues[firstRoot];
                    secondValue = rootValues[secondRoot];
                    // Example: values A, null, A, B with links (1,3) then (0,1). Indexes 0 and 2
                    // already share a set. (1,3) joins null with B and records B. (0,1) then
                    // compares A with B and is skipped.
                    if (firstValue == null || secondValue == null || string.Equals(firstValue, secondValue, StringComparison.Ordinal)) {
                        merged = firstValue ?? secondValue;
                        rootValues[sets.Union(firstRoot, secondRoot)] = merged;
                    }
                }
            }
            roots = new int[count];
            for (int index = 0; index < count; index++) {
                roots[index] = sets.Find(index);
            }
            return roots;
        }
    }
}
