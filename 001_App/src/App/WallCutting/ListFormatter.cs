using System;
using System.Collections.Generic;
using System.Linq;

namespace App.WallCutting
{
    /// <summary>
    /// Pure naming logic - no Revit types, no UI.
    /// </summary>
    public static class ListFormatter
    {
        /// <summary>
        /// The name, falling back to the number, then to a default.
        /// </summary>
        public static string FirstNonBlank(string name, string number)
        {
            // Both values are trimmed. Whitespace-only counts as blank.
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name.Trim();
            }
            if (!string.IsNullOrWhiteSpace(number))
            {
                return number.Trim();
            }
            return Lookup.StringTable.GetString408();
        }

        /// <summary>
        /// Distinct non-empty names, at most <paramref name="max"/> of them,
        /// followed by how many were left out.
        /// </summary>
        public static string JoinNames(IEnumerable<string> names, int max = 3)
        {
            // Only null and empty names are dropped; whitespace names stay. Distinct is
            // case-sensitive. Example: A, B, A, C, D, E with max 3 shows A, B, C and then the
            // count 2.
            List<string> distinct = (names ?? Enumerable.Empty<string>())
                .Where(name => !string.IsNullOrEmpty(name)).Distinct().ToList();
            if (distinct.Count == 0)
            {
                return string.Empty;
            }
            // A max below 1 still shows one name, so the list is never only a count.
            if (max < 1)
            {
                max = 1;
            }
            List<string> shown = distinct.Take(max).ToList();
            string text = string.Join(Lookup.StringTable.GetString362(), shown);
            if (distinct.Count > shown.Count)
            {
                text += Lookup.StringTable.GetString447() + (distinct.Count - shown.Count);
            }
            return text;
        }

        /// <summary>
        /// The count first, then the names when there are any.
        /// </summary>
        public static string CountAndJoin(IList<string> names, int max = 3)
        {
            // The count is taken from the raw list, duplicates and blanks included. So ["A", "A",
            // ""] gives a count of 3 with only "A" named.
            int count = (names == null) ? 0 : names.Count;
            string joined = JoinNames(names, max);
            return (joined.Length == 0)
                ? count.ToString()
                : count + Lookup.StringTable.GetString390() + joined + Lookup.StringTable.GetString394();
        }
    }
}
