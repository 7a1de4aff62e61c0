/*
 * Reads schedule views of a Revit document into ScheduleTable objects. GetSchedules keeps the
 * views IsUserSchedule accepts, sorted by name. ReadSchedule walks the header, body and footer
 * sections row by row, building a TableCell per cell with text, merge spans and optionally style.
 * Title rows found through MergedCellMatcher are kept at most once, and one is synthesised when
 * none exists. Many Revit calls sit in try blocks so a failing property leaves a default instead
 * of stopping the read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ScheduleExport
{
    /// <summary>Выбрать видимые спецификации модели и разложить их содержимое в прямоугольную таблицу.</summary>
    public static class ScheduleReader
    {
        /// <summary>
        /// This order fixes the table's row order: header rows, then body, then footer.
        /// </summary>
        private static readonly SectionType[] Sections = { SectionType.Header, SectionType.Body, SectionType.Footer };

        /// <summary>
        /// A null document gives an empty list; names sort by current culture, ignoring case.
        /// </summary>
        public static List<ViewSchedule> GetSchedules(Document document)
        {
            if (document == null)
            {
                return new List<ViewSchedule>();
            }

            return new FilteredElementCollector(document).OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(IsUserSchedule)
                .OrderBy(schedule => schedule.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// An exception while checking validity or template status counts as rejection.
        /// </summary>
        public static bool IsUserSchedule(ViewSchedule schedule)
        {
            if (schedule == null)
            {
                return false;
            }

            try
            {
                if (!schedule.IsValidObject || schedule.IsTemplate)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            return !IsSpecialSchedule(schedule);
        }

        /// <summary>
        /// Each property is read in its own try block so one that throws does not stop the
        /// remaining checks.
        /// </summary>
        private static bool IsSpecialSchedule(ViewSchedule schedule)
        {
            try
            {
                if (schedule.IsTitleblockRevisionSchedule)
                    return true;
            }
            catch
            {
            }

            try
            {
                if (schedule.IsInternalKeynoteSchedule)
                    return true;
            }
            catch
            {
            }

            try
            {
                if (schedule.Definition != null && schedule.Definition.IsEmbedded)
                    return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Material takeoff is tested before key schedule. Anything else, including a failure to
        /// read the definition, returns Bu.
        /// </summary>
        public static string GetScheduleType(ViewSchedule schedule)
        {
            try
            {
                ScheduleDefinition definition = schedule.Definition;
                if (definition != null)
                {
                    if (definition.IsMaterialTakeoff)
                    {
                        return Resources.Strings.bI();
                    }

                    if (definition.IsKeySchedule)
                    {
                        return Resources.Strings.bi();
                    }
                }
            }
            catch
            {
            }

            return Resources.Strings.Bu();
        }

        /// <summary>
        /// Rows and columns follow each section's own inclusive numbering. A null TableData gives a
        /// table with only a name.
        /// </summary>
        public static ScheduleTable ReadSchedule(ViewSchedule schedule, bool includeTitle, bool readStyles)
        {
            ScheduleTable table = new ScheduleTable {Name = schedule.Name};
            TableData tableData = schedule.GetTableData();
            if (tableData == null)
            {
                return table;
            }

            bool titleAdded = false;
            SectionType[] sections = Sections;
            for (int index = 0; index < sections.Length; index++)
            {
                SectionType section = sections[index];
                TableSectionData sectionData = null;
                try
                {
                    // A section that cannot be read stays null and is skipped like an empty one.
                    sectionData = tableData.GetSectionData(section);
                }
                catch
                {
                }

                if (sectionData != null && sectionData.NumberOfRows > 0 && sectionData.NumberOfColumns > 0)
                {
                    int firstRow = sectionData.FirstRowNumber;
                    int lastRow = sectionData.LastRowNumber;
                    int firstColumn = sectionData.FirstColumnNumber;
                    int lastColumn = sectionData.LastColumnNumber;
                    for (int row = firstRow; row <= lastRow; row++)
                    {
                        List<TableCell> cells = new List<TableCell>();
                        // The title test runs before the cells are read, but a dropped title row
                        // is discarded only after all its cells are built.
                        bool isTitle = IsTitleRow(schedule, sectionData, section, row, firstRow, firstColumn, lastColumn);
                        for (int column = firstColumn; column <= lastColumn; column++)
                        {
                            TableCell cell = new TableCell();
                            try
                            {
                                cell.Text = schedule.GetCellText(section, row, column) ?? string.Empty;
                            }
                            catch
                            {
                                cell.Text = string.Empty;
                            }

                            try
                            {
                                TableMergedCell merged = sectionData.GetMergedCell(row, column);
                                // Only merges covering more than one cell count. The top-left cell
                                // gets the spans and every other covered cell is skipped. For
                                // example, a merge over columns 2 to 4 gives ColSpan 3 at column 2
                                // and Skip at columns 3 and 4.
                                if (merged != null && (merged.Right > merged.Left || merged.Bottom > merged.Top))
                                {
                                    if (merged.Top == row && merged.Left == column)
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
                            catch
                            {
                            }

                            if (readStyles && !cell.Skip)
                            {
                                ApplyStyle(sectionData, row, column, cell);
                            }

                            cells.Add(cell);
                        }

                        if (isTitle)
                        {
                            // With includeTitle false every title row is dropped; with it true
                            // only the first is kept.
                            if (!includeTitle || titleAdded)
                            {
                                continue;
                            }

                            titleAdded = true;
                        }

                        table.Rows.Add(cells);
                    }
                }
            }

            // The synthetic title spans the widest row: for 5-cell rows it gets ColSpan 5 plus
            // four Skip cells, and an empty table still gets one cell. Its Align is the value
            // ApplyStyle uses for left alignment.
            if (includeTitle && !titleAdded)
            {
                int columnCount = System.Math.Max(1, table.ColumnCount);
                List<TableCell> titleRow = new List<TableCell>();
                titleRow.Add(new TableCell {Text = schedule.Name, Bold = true, ColSpan = columnCount, Align = Resources.Strings.bJ()});
                for (int column = 1; column < columnCount; column++)
                {
                    titleRow.Add(new TableCell {Skip = true});
                }

                table.Rows.Insert(0, titleRow);
            }

            return table;
        }

        /// <summary>
        /// The merge at the first column gives the span bounds, which stay null when there is none
        /// or the lookup throws. Any other failure means the row is not a title.
        /// </summary>
        private static bool IsTitleRow(ViewSchedule schedule, TableSectionData sectionData, SectionType section, int row,
            int firstRow, int firstColumn, int lastColumn)
        {
            if (section != SectionType.Header)
            {
                return false;
            }

            try
            {
                int? left = null;
                int? right = null;
                try
                {
                    TableMergedCell merged = sectionData.GetMergedCell(row, firstColumn);
                    if (merged != null)
                    {
                        left = merged.Left;
                        right = merged.Right;
                    }
                }
                catch
                {
                }

                string text = schedule.GetCellText(section, row, firstColumn);
                return MergedCellMatcher.MatchesMergedCell(true, row, firstRow, firstColumn, lastColumn, left, right, text, schedule.Name);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A null style leaves the cell unchanged, and an exception partway keeps whatever was
        /// already copied.
        /// </summary>
        private static void ApplyStyle(TableSectionData sectionData, int row, int column, TableCell cell)
        {
            try
            {
                TableCellStyle style = sectionData.GetTableCellStyle(row, column);
                if (style == null)
                {
                    return;
                }

                cell.Bold = style.IsFontBold;
                cell.Italic = style.IsFontItalic;
                cell.Underline = style.IsFontUnderline;
                Color background = style.BackgroundColor;
                // Invalid or pure white backgrounds stay unset. For example, red 255, green 200,
                // blue 0 gives "FFC800".
                if (background != null && background.IsValid && (background.Red != 255 || background.Green != 255 || background.Blue != 255))
                {
                    cell.BackgroundHex = $"{background.Red:X2}{background.Green:X2}{background.Blue:X2}";
                }

                // Alignments other than left, right and center keep the cell's current Align.
                switch (style.FontHorizontalAlignment)
                {
                    case HorizontalAlignmentStyle.Left:
                        cell.Align = Resources.Strings.bJ();
                        break;
                    case HorizontalAlignmentStyle.Right:
                        cell.Align = Resources.Strings.bK();
                        break;
                    case HorizontalAlignmentStyle.Center:
                        cell.Align = Resources.Strings.bk();
                        break;
                }
            }
            catch
            {
            }
        }
    }
}
