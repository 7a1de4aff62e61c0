/*
 * Collects the counts and message lines from applying parameters to a project and renders them as
 * a one-line summary or a longer detail text. Summarize always shows Added, and shows the other
 * counts only when they are non-zero. Details builds on Summarize, then adds one capped section
 * for each non-empty list and the FileLeft text last. NeedsDetails tells a caller whether Details
 * would say more than the summary's counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Strings;

namespace App.Markers
{
    /// <summary>
    /// The outcome of applying parameters to a project. Counts, plus the lines worth
    /// listing — conflicts, refused items and notes.
    /// </summary>
    public sealed class ApplyReport
    {
        public int Added { get; set; }
        public int Updated { get; set; }
        public int AlreadyBound { get; set; }
        /// <summary>
        /// Shown after the joined parts with its own prefix, not as one of the separator-joined
        /// parts.
        /// </summary>
        public int KeptKind { get; set; }
        public List<string> Conflicts { get; } = new List<string>();
        public List<string> Failures { get; } = new List<string>();
        public List<string> Notes { get; } = new List<string>();
        public string FileLeft { get; set; }

        public string Summarize()
        {
            // Added is always the first part, even when it is zero, so the summary is never empty.
            List<string> parts = new List<string> { StringTable.GetText122() + Added };
            if (Updated > 0)
            {
                parts.Add(StringTable.GetText123() + Updated);
            }
            if (AlreadyBound > 0)
            {
                parts.Add(StringTable.GetText124() + AlreadyBound);
            }
            if (Conflicts.Count > 0)
            {
                parts.Add(StringTable.GetText125() + Conflicts.Count);
            }
            if (Failures.Count > 0)
            {
                parts.Add(StringTable.GetText126() + Failures.Count);
            }

            string text = string.Join(StringTable.GetText107(), parts);
            if (KeptKind > 0)
            {
                text += StringTable.GetText127() + KeptKind;
            }
            return text;
        }

        /// <summary>
        /// Counts alone never make this true: Updated = 5 with all three lists empty and FileLeft
        /// null gives false.
        /// </summary>
        public bool NeedsDetails => Conflicts.Count > 0 || Failures.Count > 0 || Notes.Count > 0 || FileLeft != null;

        public string Details(int limit = 10)
        {
            string newLine = Environment.NewLine;
            string text = this.Summarize() + StringTable.GetText118();
            text += Section(StringTable.GetText128(), Conflicts, limit);
            text += Section(StringTable.GetText129(), Failures, limit);
            text += Section(StringTable.GetText130(), Notes, limit);
            // Only null is skipped, so an empty FileLeft still adds two line breaks.
            if (FileLeft != null)
            {
                text = text + newLine + newLine + FileLeft;
            }
            return text;
        }

        private static string Section(string title, List<string> lines, int limit)
        {
            // An empty list yields an empty string, so Details can append every section
            // unconditionally.
            if (lines.Count == 0)
            {
                return string.Empty;
            }
            string newLine = Environment.NewLine;
            // The header shows the full count, but only the first limit lines are listed.
            string text = newLine + newLine + title + StringTable.GetText131() + lines.Count + newLine + string.Join(newLine, lines.Take(limit));
            // With 13 lines and limit 10, the header says 13, ten lines follow, and a trailer
            // reports the 3 not shown.
            if (lines.Count > limit)
            {
                text = text + newLine + StringTable.GetText120() + (lines.Count - limit).ToString(System.Globalization.CultureInfo.CurrentCulture) + StringTable.GetText118();
            }
            return text;
        }
    }
}
