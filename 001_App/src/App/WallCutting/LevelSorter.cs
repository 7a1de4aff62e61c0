/*
 * Sorts room finish rows by level elevation, then by level name in current-culture order, then by
 * room number using its leading digits so that 2 comes before 10. A null input gives an empty
 * list.
 */
namespace App.WallCutting;

using System;
using System.Collections.Generic;
using System.Linq;
using Planning;

/// <summary>
/// Orders room rows by level elevation, level name and room number.
/// </summary>
public static class LevelSorter
{
    public static List<RoomFinishInfo> SortLevelRows(
        IEnumerable<RoomFinishInfo> rows)
    {
        return (rows ?? Enumerable.Empty<RoomFinishInfo>())
            .OrderBy(row => row.LevelElevation)
            .ThenBy(row => row.Level ?? string.Empty,
                StringComparer.CurrentCulture)
            .ThenBy(row => row.Number, NumericPrefixComparer.Instance)
            .ToList();
    }

    public sealed class NumericPrefixComparer : IComparer<string>
    {
        public static readonly NumericPrefixComparer Instance = new NumericPrefixComparer();

        /// <summary>
        /// Leading numbers decide first, and culture-aware text comparison breaks ties. For
        /// example, 10A vs 9B puts 9B first, while 5A vs 5B is decided by text.
        /// </summary>
        public int Compare(string left, string right)
        {
            long leftNumber = LeadingNumber(left);
            long rightNumber = LeadingNumber(right);
            if (leftNumber != rightNumber)
            {
                return leftNumber.CompareTo(rightNumber);
            }

            return string.Compare(
                left ?? string.Empty,
                right ?? string.Empty,
                StringComparison.CurrentCulture);
        }

        private static long LeadingNumber(string text)
        {
            // Null or empty numbers, numbers not starting with a digit, and digit runs too long
            // for a long all get long.MaxValue, so they sort after every numbered room.
            if (string.IsNullOrEmpty(text))
            {
                return long.MaxValue;
            }

            int digits = 0;
            while (digits < text.Length && char.IsDigit(text[digits]))
            {
                digits++;
            }

            return digits > 0
                && long.TryParse(text.Substring(0, digits), out long number)
                    ? number
                    : long.MaxValue;
        }
    }
}
