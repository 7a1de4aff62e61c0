using System;
using System.Collections.Generic;
using System.Linq;
using AlraDex.ViewTools.Services;

namespace App.FieldEditor
{
    // Sheet-number order, search and the numbering check, as the sheet lists of this folder use them.
    public static class NameHelpers
    {
        // Sheets are listed by number as the numbering service lists them.
        public static readonly IComparer<string> Order = StringComparer.CurrentCulture;

        // A blank search matches every row.
        public static bool ContainsText(string text, string search)
        {
            return string.IsNullOrWhiteSpace(search)
                || (text ?? string.Empty).IndexOf(search.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Rows that pass the test and are not visible, e.g. checked sheets that the search hides.
        public static int CountMatching<T>(IEnumerable<T> rows, Func<T, bool> test, Func<T, bool> visible)
        {
            return rows.Count(row => test(row) && !visible(row));
        }

        // New numbers that repeat or are taken by other sheets, as SheetNumberService.Validate words it; null when none.
        public static string DescribeNameConflicts(IList<string> numbers, IEnumerable<(string number, string name)> others)
        {
            return SheetNumberService.Validate(numbers.Select(n => new AlraDex.ViewTools.Services.SheetRow { NewNumber = n }).ToList(),
                (others ?? Enumerable.Empty<(string number, string name)>()).Select(o => o.number));
        }
    }

    // A group's key, its first member and how many it holds.
    public sealed class Triple<TKey, TFirst, TCount>
    {
        public Triple(TKey key, TFirst first, TCount count) { Key = key; First = first; Count = count; }

        public TKey Key { get; }
        public TFirst First { get; }
        public TCount Count { get; }
    }
}
