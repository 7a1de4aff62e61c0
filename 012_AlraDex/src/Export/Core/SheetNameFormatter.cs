/*
 * Groups sheets by paper name and orientation to produce summary labels. BuildSheetKeys does the
 * grouping, and both the group check and the summary build on its distinct keys with their counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using StringResources;

namespace Export.Core
{
    public static class SheetNameFormatter
    {
        public static List<string> BuildSheetKeys(IEnumerable<SheetItem> sheets)
        {
            // Keys are compared ignoring case, so "A3" and "a3" share one count; the first
            // spelling seen is the one shown.
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var keys = new List<string>();
            foreach (var sheet in sheets ?? Enumerable.Empty<SheetItem>())
            {
                if (sheet == null) continue;
                // A blank paper name falls back to the pooled placeholder, so sheets without a
                // paper name still form one group.
                string key = (string.IsNullOrWhiteSpace(sheet.SelectedPaperName) ? StringPool.GetString358() : sheet.SelectedPaperName.Trim()) + StringPool.GetString205() + SheetFormats.OrientationLabel(sheet.Orientation);
                // A key joins the output only the first time it is seen, which keeps
                // first-occurrence order; count is 0 when the key is new.
                if (!counts.TryGetValue(key, out int count)) keys.Add(key);
                counts[key] = count + 1;
            }
            // Each distinct key gets its count appended; for example, three sheets with the same
            // paper and orientation give one entry ending in 3.
            return keys.Select(item => item + StringPool.GetString71() + counts[item].ToString()).ToList();
        }

        public static bool HasDuplicates(IEnumerable<SheetItem> sheets)
        {
            // True when the sheets span more than one paper and orientation group; a single group,
            // even with many sheets, gives false.
            return BuildSheetKeys(sheets).Count > 1;
        }

        public static string BuildSummary(IEnumerable<SheetItem> sheets)
        {
            var keys = BuildSheetKeys(sheets);
            return StringPool.GetString359()
                + string.Join(StringPool.GetString34(), keys.Take(6)) + (keys.Count > 6 ? StringPool.GetString36() + (keys.Count - 6) : string.Empty) + StringPool.GetString360();
        }

        public static string DescribeSheet(SheetItem sheet)
        {
            // A null sheet is accepted: it falls back to the placeholder paper name and portrait
            // orientation.
            return StringPool.GetString361() + (sheet == null || string.IsNullOrWhiteSpace(sheet.SelectedPaperName) ? StringPool.GetString358() : sheet.SelectedPaperName.Trim()) + StringPool.GetString205() + SheetFormats.OrientationLabel(sheet?.Orientation ?? PageOrientation.Portrait) + StringPool.GetString362();
        }
    }
}
