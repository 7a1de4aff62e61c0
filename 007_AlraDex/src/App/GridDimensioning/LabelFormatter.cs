/*
 * Builds short count texts from a prefix and numbers using StringTable fragments, and passes
 * FormatCount as the heading delegate to a ChangeTracker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resources;

namespace App.GridDimensioning
{
    public static class LabelFormatter
    {
        /// <summary>The Revit Type Selector category label.</summary>
        public const string TypeList = "тип размера";

        public static string FormatCounts(string prefix, int chains, int grids,
            int dupes, string fallback)
        {
            // With chains but no grids and no duplicates, fallback replaces the composed text;
            // dupes affects nothing else here.
            if (chains > 0 && dupes == 0 && grids == 0)
            {
                return fallback;
            }

            List<string> parts = new List<string>();
            if (chains > 0)
            {
                parts.Add(FormatCount(prefix, chains));
            }

            if (grids > 0)
            {
                parts.Add(prefix + StringTable.GetString278() + grids + StringTable.GetString69());
            }

            // When chains and grids are both zero, the join of an empty list gives an empty
            // string.
            return string.Join(StringTable.GetString53(), parts);
        }

        public static string FormatCount(string what, int number)
        {
            return what + StringTable.GetString279() + number + StringTable.GetString69();
        }

        public static ChangeTracker<long> CreateLabelFactory(string what)
        {
            // The lambda ignores its string argument and uses the what captured here.
            Func<string, int, string> heading = (p, n) => FormatCount(what, n);
            return new ChangeTracker<long>(heading, TextJoiner.A, null);
        }

        public static string JoinParts(params string[] parts)
        {
            return TextJoiner.A(parts);
        }
    }
}
