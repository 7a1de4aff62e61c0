/*
 * Helpers that compare, label and de-duplicate names, each trimming and comparing
 * case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleExport
{
    public static class NameRules
    {
        /// <summary>
        /// An empty target, or one equal to ownName, returns false, so an item never matches its
        /// own name.
        /// </summary>
        public static bool ContainsName(IEnumerable<string> names, string ownName, string target)
        {
            string wanted = (target ?? string.Empty).Trim();
            if (wanted.Length == 0)
            {
                return false;
            }

            if (ownName != null && string.Equals(ownName.Trim(), wanted, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return (names ?? Enumerable.Empty<string>()).Any(
                name => string.Equals((name ?? string.Empty).Trim(), wanted, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A null marker gives an empty marker between bH and bh.
        /// </summary>
        public static string WrapWithMarker(string text, string marker) =>
            text + Resources.Strings.bH() + (marker ?? string.Empty).Trim() + Resources.Strings.bh();

        /// <summary>
        /// Keeps input order. For "A", "a", "A" the results are "A", then "a" with counter 2, then
        /// "A" with counter 3, because "A" with counter 2 already matches case-insensitively.
        /// </summary>
        public static List<string> MakeUniqueNames(IEnumerable<string> names)
        {
            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> result = new List<string>();
            foreach (string name in names ?? Enumerable.Empty<string>())
            {
                string baseName = (name ?? string.Empty).Trim();
                string candidate = baseName;
                int number = 2;
                while (!used.Add(candidate))
                {
                    candidate = baseName + Resources.Strings.Bv() + number + Resources.Strings.ar();
                    number++;
                }

                result.Add(candidate);
            }

            return result;
        }
    }
}
