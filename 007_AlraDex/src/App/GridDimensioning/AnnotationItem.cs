/*
 * Pairs annotation entries from two lists and builds text about them. Each item derives an
 * order-independent pair key from its two keys. MatchByPairAndTolerance first pairs right entries
 * with left entries that share that key, then pairs the rest by comparing At and Value within a
 * limit, using each left entry at most once. Its index map feeds SelectUnmatched, which returns
 * labelled left entries that no right entry claimed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resources;

namespace App.GridDimensioning
{
    public sealed class AnnotationItem
    {
        public string KeyA { get; set; }
        public string KeyB { get; set; }
        public double At { get; set; }
        /// <summary>
        /// Value defaults to NaN, and a NaN in Value or At keeps an item out of the tolerance pass,
        /// so only a key-pair match can pair it.
        /// </summary>
        public double Value { get; set; } = double.NaN;
        public DimensionLabel Label { get; set; }

        public string Owner { get; set; }

        /// <summary>
        /// Number is appended in DescribeAnnotations only when it is greater than zero.
        /// </summary>
        public int Number { get; set; }

        /// <summary>
        /// Computed on each read, so swapping KeyA and KeyB yields the same Pair string.
        /// </summary>
        public string Pair { get { return AnnotationMatcher.MakePairKey(KeyA, KeyB); } }
    }

    public static class AnnotationMatcher
    {
        /// <summary>
        /// Nulls become empty strings and the ordinally smaller string goes first, so ("B","A") and
        /// ("A","B") both give "A", the separator, then "B".
        /// </summary>
        public static string MakePairKey(string s, string t)
        {
            s = s ?? string.Empty;
            t = t ?? string.Empty;
            return string.CompareOrdinal(s, t) > 0
                ? t + StringTable.GetString280() + s
                : s + StringTable.GetString280() + t;
        }

        /// <summary>Greedy one-to-one assignment: first by key pair, then by
        /// position and value within the tolerance. Unmatched entries map to -1.</summary>
        public static int[] MatchByPairAndTolerance(IList<AnnotationItem> left, IList<AnnotationItem> right, double limit)
        {
            // One slot per right entry, preset to -1 so unmatched entries need no later marking; a
            // null right list yields an empty array, and a null left list yields all -1.
            int[] map = Enumerable.Repeat(-1, right == null ? 0 : right.Count).ToArray();
            if (left == null || right == null)
            {
                return map;
            }

            // taken is indexed by left position and shared by both passes, which keeps the
            // assignment one-to-one.
            bool[] taken = new bool[left.Count];
            // First pass: each right entry, in order, takes the lowest-index free left entry with
            // an equal pair key, so earlier right entries win ties.
            for (int i = 0; i < right.Count; i++)
            {
                string pair = right[i].Pair;
                for (int j = 0; j < left.Count; j++)
                {
                    if (!taken[j] && left[j].Pair == pair)
                    {
                        taken[j] = true;
                        map[i] = j;
                        break;
                    }
                }
            }

            // The second pass revisits only right entries still at -1, so a key match is never
            // displaced by a tolerance match.
            for (int i = 0; i < right.Count; i++)
            {
                if (map[i] >= 0)
                {
                    continue;
                }

                for (int j = 0; j < left.Count; j++)
                {
                    if (!taken[j] && WithinTolerance(left[j], right[i], limit))
                    {
                        taken[j] = true;
                        map[i] = j;
                        break;
                    }
                }
            }

            return map;
        }

        /// <summary>Left entries that were not matched and carry a non-empty label.</summary>
        public static List<AnnotationItem> SelectUnmatched(IList<AnnotationItem> left, int[] map)
        {
            // Negative slots are dropped; a null map counts as no matches, so every labelled left
            // entry is returned.
            HashSet<int> paired = new HashSet<int>((map ?? new int[0]).Where(x => x >= 0));
            List<AnnotationItem> scan = new List<AnnotationItem>();
            if (left == null)
            {
                return scan;
            }

            for (int i = 0; i < left.Count; i++)
            {
                // Entries with a null label, or one whose fields are all empty, are left out even
                // when unmatched.
                if (!paired.Contains(i) && left[i].Label != null && !left[i].Label.IsEmpty)
                {
                    scan.Add(left[i]);
                }
            }

            return scan;
        }

        public static string DescribeAnnotations(IList<AnnotationItem> items)
        {
            // Null or empty input gives null rather than an empty string.
            if (items == null || items.Count == 0)
            {
                return null;
            }

            var seen = items.Select(x => (x.Owner ?? StringTable.GetString255()) +
                (x.Number > 0 ? StringTable.GetString383() + x.Number + StringTable.GetString60() : string.Empty));
            return StringTable.GetString281() + string.Join(StringTable.GetString110(), seen) + StringTable.GetString69();
        }

        private static bool WithinTolerance(AnnotationItem a, AnnotationItem b, double limit)
        {
            if (double.IsNaN(a.At) || double.IsNaN(b.At)
                || double.IsNaN(a.Value) || double.IsNaN(b.Value))
            {
                return false;
            }

            // Both differences must be at most limit, inclusive: with limit 0.5, At 10 against
            // 10.4 with Value 3 against 3.5 matches, but Value 3 against 3.6 does not.
            if (Math.Abs(a.At - b.At) > limit)
            {
                return false;
            }

            return Math.Abs(a.Value - b.Value) <= limit;
        }
    }
}
