/*
 * Reads the schedule views of a Revit document into a plain table model for export. Collect
 * gathers the schedules that pass IsListed and sorts them by name. Read then walks the header,
 * body and footer sections in that order and turns each cell into a ScheduleCell carrying its
 * text, its merge span and, optionally, its style. Each merged region becomes one anchor cell with
 * ColSpan and RowSpan, and every other cell it covers is flagged Skip, so each row keeps one entry
 * per column. A header row that spans every column and repeats the schedule name counts as the
 * title. At most one such row is kept, and only when a title is requested; if a title is requested
 * but none was found, a generated title row is inserted at the top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace AlraDex.ScheduleExport.Services
{
    public static class ScheduleReader
    {
        /// <summary>
        /// Read emits sections in this order, so header rows always come before body and footer
        /// rows in the result.
        /// </summary>
        private static readonly SectionType[] Sections =
            { SectionType.Header, SectionType.Body, SectionType.Footer };

        public static List<ViewSchedule> Collect(Document doc)
        {
            // A null document gives an empty list instead of an exception.
            if (doc == null) return new List<ViewSchedule>();
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(IsListed)
                .OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Rejects null, invalidated and template views and system schedules; an exception while
        /// checking counts as not listed.
        /// </summary>
        public static bool IsListed(ViewSchedule v)
        {
            if (v == null) return false;
            try { if (!v.IsValidObject || v.IsTemplate) return false; }
            catch { return false; }
            return !IsSystem(v);
        }

        /// <summary>
        /// Each check has its own guard, so a property that throws for one kind of schedule does
        /// not skip the remaining checks. A check that throws counts as not system.
        /// </summary>
        private static bool IsSystem(ViewSchedule v)
        {
            try { if (v.IsTitleblockRevisionSchedule) return true; } catch { }
            try { if (v.IsInternalKeynoteSchedule) return true; } catch { }
            try { if (v.Definition != null && v.Definition.IsEmbedded) return true; } catch { }
            return false;
        }

        /// <summary>
        /// Material takeoff is tested before key schedule. Anything else, including a failure to
        /// read the definition, falls back to the generic label.
        /// </summary>
        public static string KindLabel(ViewSchedule v)
        {
            try
            {
                var def = v.Definition;
                if (def != null)
                {
                    if (def.IsMaterialTakeoff) return "Ведомость материалов";
                    if (def.IsKeySchedule) return "Ключевая";
                }
            }
            catch { }
            return "Спецификация";
        }

        /// <summary>
        /// schedule must not be null, because its Name is read before any guard.
        /// </summary>
        public static ScheduleTable Read(ViewSchedule schedule, bool exportTitle, bool keepFormatting)
        {
            var result = new ScheduleTable { Name = schedule.Name };
            var td = schedule.GetTableData();
            if (td == null) return result;

            // Makes sure that only the first matching title row is kept when exportTitle is true.
            bool titleEmitted = false;

            foreach (var section in Sections)
            {
                TableSectionData sd = null;
                try { sd = td.GetSectionData(section); } catch { }
                // A section that cannot be read or has no rows or columns adds nothing.
                if (sd == null || sd.NumberOfRows <= 0 || sd.NumberOfColumns <= 0) continue;

                int firstRow = sd.FirstRowNumber;
                int lastRow = sd.LastRowNumber;
                int firstCol = sd.FirstColumnNumber;
                int lastCol = sd.LastColumnNumber;

                for (int r = firstRow; r <= lastRow; r++)
                {
                    var cells = new List<ScheduleCell>();
                    // Worked out before the row is built, because the decision to drop the row is
                    // taken only after all its cells exist.
                    bool titleRow = IsTitleRow(schedule, sd, section, r, firstCol, lastCol);

                    for (int c = firstCol; c <= lastCol; c++)
                    {
                        var cell = new ScheduleCell();
                        try { cell.Text = schedule.GetCellText(section, r, c) ?? string.Empty; }
                        catch { cell.Text = string.Empty; }

                        try
                        {
                            var merged = sd.GetMergedCell(r, c);
                            if (merged != null)
                            {
                                // A range that covers only this one cell is not treated as a
                                // merge.
                                bool merges = merged.Right > merged.Left || merged.Bottom > merged.Top;
                                if (merges)
                                {
                                    // The top-left cell anchors the merge. For example, a range
                                    // with Left 0, Right 2 and Top 3, Bottom 3 gives the anchor
                                    // ColSpan 3 and RowSpan 1, and the cells in columns 1 and 2 of
                                    // row 3 become Skip.
                                    if (merged.Top == r && merged.Left == c)
                                    {
                                        cell.ColSpan = merged.Right - merged.Left + 1;
                                        cell.RowSpan = merged.Bottom - merged.Top + 1;
                                    }
                                    else
                                    {
                                        cell.Skip = true;
                                    }
                                }
                            }
                        }
                        catch { }

                        // Skipped cells get no style, since the anchor cell stands for their
                        // content.
                        if (keepFormatting && !cell.Skip)
                            ApplyStyle(sd, r, c, cell);

                        cells.Add(cell);
                    }

                    if (titleRow)
                    {
                        // Title rows are dropped when no title is requested; when one is
                        // requested, every title row after the first is dropped.
                        if (!exportTitle) continue;
                        if (titleEmitted) continue;
                        titleEmitted = true;
                    }

                    result.Rows.Add(cells);
                }
            }

            if (exportTitle && !titleEmitted)
            {
                // The width is the widest row collected so far, and at least 1, so an empty table
                // still gets a one-cell title. For example, width 4 gives an anchor with ColSpan 4
                // followed by 3 Skip placeholders, which keeps this row as long as the widest one.
                int width = Math.Max(1, result.ColumnCount);
                var cells = new List<ScheduleCell>();
                cells.Add(new ScheduleCell { Text = schedule.Name, Bold = true, ColSpan = width, Align = "center" });
                for (int i = 1; i < width; i++)
                    cells.Add(new ScheduleCell { Skip = true });
                result.Rows.Insert(0, cells);
            }

            return result;
        }

        private static bool IsTitleRow(ViewSchedule schedule, TableSectionData sd,
            SectionType section, int row, int firstCol, int lastCol)
        {
            if (section != SectionType.Header) return false;
            // A header with a single column cannot be told apart as a spanning title, so it is
            // never treated as one.
            if (lastCol <= firstCol) return false;
            try
            {
                var merged = sd.GetMergedCell(row, firstCol);
                if (merged == null) return false;
                if (merged.Left != firstCol || merged.Right != lastCol) return false;
                string text = schedule.GetCellText(section, row, firstCol);
                // Both sides are trimmed and compared ignoring case in the current culture. A null
                // schedule name compares as empty, but blank cell text never matches.
                return !string.IsNullOrWhiteSpace(text)
                       && string.Equals(text.Trim(), (schedule.Name ?? "").Trim(), StringComparison.CurrentCultureIgnoreCase);
            }
            catch { return false; }
        }

        private static void ApplyStyle(TableSectionData sd, int row, int col, ScheduleCell cell)
        {
            try
            {
                var style = sd.GetTableCellStyle(row, col);
                if (style == null) return;

                cell.Bold = style.IsFontBold;
                cell.Italic = style.IsFontItalic;
                cell.Underline = style.IsFontUnderline;

                var bg = style.BackgroundColor;
                if (bg != null && bg.IsValid)
                {
                    // Pure white is left unset as the default. Any other colour becomes RRGGBB
                    // hex, for example red 200, green 16, blue 0 gives "C81000".
                    if (bg.Red != 255 || bg.Green != 255 || bg.Blue != 255)
                        cell.BackgroundHex = $"{bg.Red:X2}{bg.Green:X2}{bg.Blue:X2}";
                }

                // Any alignment other than these three leaves Align null.
                switch (style.FontHorizontalAlignment)
                {
                    case HorizontalAlignmentStyle.Center:
                        cell.Align = "center";
                        break;
                    case HorizontalAlignmentStyle.Right:
                        cell.Align = "right";
                        break;
                    case HorizontalAlignmentStyle.Left:
                        cell.Align = "left";
                        break;
                }
            }
            catch { }
        }
    }

    public class ScheduleTable
    {
        public string Name = string.Empty;
        public List<List<ScheduleCell>> Rows = new List<List<ScheduleCell>>();
        /// <summary>
        /// Recomputed from the longest row on every access, because rows may differ in length.
        /// </summary>
        public int ColumnCount => Rows.Count == 0 ? 0 : Rows.Max(r => r.Count);
    }

    public class ScheduleCell
    {
        public string Text = string.Empty;
        public bool Bold;
        public bool Italic;
        public bool Underline;
        /// <summary>
        /// Null means the cell has no fill.
        /// </summary>
        public string BackgroundHex;
        public string Align;
        public int ColSpan = 1;
        public int RowSpan = 1;
        /// <summary>
        /// Marks a cell that another cell's span covers. Its own text and style are only
        /// placeholders.
        /// </summary>
        public bool Skip;
    }
}
