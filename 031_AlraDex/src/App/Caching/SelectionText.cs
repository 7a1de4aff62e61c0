/*
 * Produces short summaries of selected names: a singular or plural prefix followed by the names
 * joined with the limit Shown, or null when the list is null or empty. CreateJoiner and JoinParts
 * both delegate the actual combining to TextHelpers.Combine.
 */
using System.Collections.Generic;
using App.Resources;

namespace App.Caching
{
    /// <summary>
    /// Provides short texts describing selected items.
    /// </summary>
    public static class SelectionText
    {
        /// <summary>
        /// This limit is passed to JoinWithLimit and is smaller than ReportFormatter.NamesShown.
        /// </summary>
        private const int Shown = 5;

        public static TextJoiner<long> CreateJoiner()
        {
            return new TextJoiner<long>(null, TextHelpers.Combine, null);
        }

        public static string DescribeItems(IList<string> items)
        {
            if (items == null || items.Count == 0)
            {
                return null;
            }

            return (items.Count == 1 ? StringTable.GetString159() : StringTable.GetString158()) + TextHelpers.JoinWithLimit(items, Shown, null);
        }

        public static string DescribeSelected(IList<string> items)
        {
            if (items == null || items.Count == 0)
            {
                return null;
            }

            return (items.Count == 1 ? StringTable.GetString161() : StringTable.GetString160()) + TextHelpers.JoinWithLimit(items, Shown, null);
        }

        public static string JoinParts(params string[] parts)
        {
            return TextHelpers.Combine(parts);
        }
    }
}
