using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlraDex.Core.Watch;
using StringTables;
using ReportState = Cleanup.PurgeStatus;

namespace App.Reporting
{
    // One row of the unused-material report.
    public sealed class ElementInfo
    {
        public long Id { get; set; }
        public string Name { get; set; }

        // Places a material is assigned.
        public int Uses { get; set; }

        // Used by a loaded family.
        public bool InFamily { get; set; }

        // Revit's own flag; null when it could not be read.
        public bool? RevitUnused { get; set; }

        // Non-null when deleting fails.
        public string Busy { get; set; }
    }

    public static class UnusedElementReport
    {
        // How many names the report lists.
        public const int NamesShown = 8;

        // A material that is used, defined by a loaded family, kept by Revit's flag or blocked
        // is not deleted. When Revit's flag could not be read and some elements were unreadable,
        // the verdict is "can't tell".
        public static ReportState ClassifyElement(ElementInfo info, int unreadElements)
        {
            if (info == null)
            {
                return ReportState.Unknown;
            }
            // The checks run in priority order and the first match wins. For example, a material
            // with Uses 2 that also has a Busy message is reported as Used, not Busy.
            if (info.Uses > 0)
            {
                return ReportState.Used;
            }
            if (info.InFamily)
            {
                return ReportState.Family;
            }
            if (info.RevitUnused == false)
            {
                return ReportState.RevitKeeps;
            }
            // A null flag only holds a material back when some elements were unreadable. With
            // unreadElements 0 it falls through to Busy or Delete.
            if (info.RevitUnused == null && unreadElements > 0)
            {
                return ReportState.Unknown;
            }
            if (info.Busy != null)
            {
                return ReportState.Busy;
            }
            return ReportState.Delete;
        }

        public static List<KeyValuePair<ElementInfo, ReportState>> ClassifyAll(
            IEnumerable<ElementInfo> materials, int unreadElements)
        {
            // A null sequence gives an empty list. Null entries are dropped rather than judged
            // Unknown, so they never reach any count.
            IEnumerable<ElementInfo> source = materials ?? Enumerable.Empty<ElementInfo>();
            return source
                .Where(m => m != null)
                .Select(m => new KeyValuePair<ElementInfo, ReportState>(m, ClassifyElement(m, unreadElements)))
                .ToList();
        }

        // The counts of everything that is not to be deleted, or null when there is none.
        public static string BuildSummary(IEnumerable<KeyValuePair<ElementInfo, ReportState>> judged)
        {
            // Materialized once because each AddCount scans the whole list again.
            List<KeyValuePair<ElementInfo, ReportState>> items = (judged ?? Enumerable.Empty<KeyValuePair<ElementInfo, ReportState>>()).ToList();
            // Labels appear in this fixed order and zero counts are left out. For example, 3 Used
            // and 1 Busy gives " (3 used, 1 in use)".
            var parts = new List<string>();
            AddCount(parts, items, ReportState.Used, "used");
            AddCount(parts, items, ReportState.Family, "used by a family");
            AddCount(parts, items, ReportState.RevitKeeps, "kept by Revit");
            AddCount(parts, items, ReportState.Busy, "in use");
            AddCount(parts, items, ReportState.Unknown, "unchecked");

            if (parts.Count == 0)
            {
                return null;
            }
            return " (" + string.Join(", ", parts) + ")";
        }

        // The whole report: the names that can be deleted, the summary and a closing line
        // that depends on whether the user is asked.
        public static string BuildReport(IEnumerable<KeyValuePair<ElementInfo, ReportState>> judged, bool prompt)
        {
            List<KeyValuePair<ElementInfo, ReportState>> items = (judged ?? Enumerable.Empty<KeyValuePair<ElementInfo, ReportState>>()).ToList();
            // Only Delete rows are named, in input order. The first line shows the full count,
            // while NamesShown is what the formatter receives as its limit.
            List<string> names = items
                .Where(i => i.Value == ReportState.Delete)
                .Select(i => i.Key.Name)
                .ToList();
            var lines = new List<string>
            {
                StringTable.GetString114() + names.Count.ToString(CultureInfo.CurrentCulture) + StringTable.GetString115(),
                Glue.Names(names, NamesShown, null) + ")"
            };
            // Null when nothing is held back, so no empty summary line is added.
            string summary = BuildSummary(items);
            if (summary != null)
            {
                lines.Add(summary);
            }
            lines.Add(prompt ? StringTable.GetString117() : StringTable.GetString116());
            return string.Join(StringTable.GetString43(), lines);
        }

        // The summary sentence, plus the unread elements when any verdict could not be decided.
        public static string BuildDetail(IEnumerable<KeyValuePair<ElementInfo, ReportState>> judged, int unreadElements, IEnumerable<string> unreadNames)
        {
            List<KeyValuePair<ElementInfo, ReportState>> items = (judged ?? Enumerable.Empty<KeyValuePair<ElementInfo, ReportState>>()).ToList();
            string detail = "Not deleted:" + (BuildSummary(items) ?? string.Empty);
            bool anyUnknown = items.Any(i => i.Value == ReportState.Unknown);
            // Unread elements are described only when some verdict is Unknown and elements really
            // were unreadable.
            if (anyUnknown && unreadElements > 0)
            {
                List<string> names = (unreadNames ?? Enumerable.Empty<string>()).ToList();
                detail += ". Revit's flag couldn't be read for " + unreadElements.ToString(CultureInfo.CurrentCulture)
                    + (names.Count > 0 ? " (" + string.Join(", ", names) + (unreadElements > names.Count ? ", more" : string.Empty) + ")" : string.Empty)
                    + StringTable.GetString122();
            }
            return detail.TrimEnd();
        }

        // Each distinct name once, followed by how often it occurs; null when there are none.
        public static string FormatNames(IEnumerable<string> names)
        {
            List<string> source = (names ?? Enumerable.Empty<string>()).ToList();
            if (source.Count == 0)
            {
                return null;
            }
            // Null and blank names share the "(unnamed)" group. Groups keep first-occurrence order
            // and compare case-sensitively, so [A, B, A] gives "A 2, B 1".
            return string.Join(", ", source.GroupBy(name => string.IsNullOrWhiteSpace(name) ? "(unnamed)" : name)
                .Select(group => group.Key + " " + group.Count().ToString(CultureInfo.CurrentCulture)));
        }

        private static void AddCount(List<string> parts, List<KeyValuePair<ElementInfo, ReportState>> judged, ReportState state, string label)
        {
            int count = judged.Count(i => i.Value == state);
            if (count > 0)
            {
                parts.Add(count.ToString(CultureInfo.CurrentCulture) + " " + label);
            }
        }
    }
}
