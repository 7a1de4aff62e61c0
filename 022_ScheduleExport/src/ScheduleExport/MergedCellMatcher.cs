/*
 * A header row counts as the schedule title when its trimmed text equals the trimmed schedule
 * name, ignoring case. With a single column it must also be the first row; otherwise its merge
 * must span exactly the first to last column.
 */
namespace ScheduleExport
{
    public static class MergedCellMatcher
    {
        public static bool MatchesMergedCell(bool isHeader, int row, int firstRow, int firstColumn, int lastColumn,
            int? mergedLeft, int? mergedRight, string text, string scheduleName)
        {
            if (!isHeader)
                return false;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            if (!string.Equals(text.Trim(), (scheduleName ?? string.Empty).Trim(), System.StringComparison.CurrentCultureIgnoreCase))
                return false;
            if (lastColumn <= firstColumn)
                return row == firstRow;
            return mergedLeft == firstColumn && mergedRight == lastColumn;
        }
    }
}
