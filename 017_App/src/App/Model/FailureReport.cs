/*
 * Turns a SyncReport into a single summary line. The failed and busy lists each appear with their
 * count and at most ten names, notes are appended after them, and the sections are joined with a
 * separator.
 */
using Imaging;
using Strings;
using System.Linq;

namespace App.Model
{
    public static class FailureReport
    {
        /// <summary>
        /// This is the cap on names listed per section; any names past it are reported only as a
        /// remaining count.
        /// </summary>
        public const int Shown = 10;

        public static bool HasIssues(SyncReport report)
        {
            // Notes alone do not count as issues, and a null report has none.
            return report != null && (report.Failures.Count > 0 || report.Busy.Count > 0);
        }

        public static string BuildSummary(SyncReport report)
        {
            if (report == null) return string.Empty;

            var parts = new System.Collections.Generic.List<string>();
            if (report.Failures.Count > 0) parts.Add(FormatList(StringTable.GetString737(), report.Failures));
            if (report.Busy.Count > 0) parts.Add(FormatList(StringTable.GetString738(), report.Busy));
            if (report.Notes.Count > 0) parts.Add(string.Join(StringTable.GetString592(), report.Notes));
            return string.Join(StringTable.GetString201(), parts);
        }

        private static string FormatList(string label, System.Collections.Generic.List<string> names)
        {
            string text = label + names.Count.ToString() + StringTable.GetString592() + string.Join(StringTable.GetString592(), names.Take(Shown));
            // For example, 13 names gives the label, 13, the first 10 names, then the overflow
            // text followed by 3.
            if (names.Count > Shown) text += StringTable.GetString739() + (names.Count - Shown).ToString();
            return text;
        }
    }
}
