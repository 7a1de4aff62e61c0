/*
 * Copies a rectangular range of an Excel sheet into the header section of a Revit schedule, using
 * the schedule's header grid as the table while the body is emptied by a filter. Build validates
 * the range, creates and names a new schedule or reuses an existing one, then hands off to
 * BuildContent. BuildContent first sizes the header grid, then applies merges, column widths, body
 * width, row heights, and finally text and per-cell style, in that order. Every step counts its
 * own failures instead of stopping, and the counts become a single warning string in the returned
 * TableBuildResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core.Xlsx;
using AlraDex.TableImport.Models;

namespace AlraDex.TableImport.Services
{
    /// <summary>
    /// Строит в модели спецификацию (ViewSchedule), копирующую выбранный диапазон таблицы:
    /// текст ячеек, размеры, шрифт, цвета, фон, выравнивание, рамки, объединения,
    /// видимость строк и колонок.
    /// </summary>
    public static class ScheduleTableBuilder
    {
        public static TableBuildResult Build(Document doc, XlsxSheet sheet, TableArea area,
            ImportSettings s, ViewSchedule existing)
        {
            // A null area is treated the same as an empty one, so callers may pass the result of
            // TableArea.Resolve without checking it.
            if (area == null || area.IsEmpty)
                // в выбранном диапазоне нет данных, спецификацию создавать не нужно
                throw new InvalidOperationException("в выбранном диапазоне нет данных");

            // Hidden Excel rows and columns are dropped here, and from now on every grid index
            // means a position in these lists, not a sheet index.
            var visibleRows = area.VisibleRows(sheet);
            var visibleCols = area.VisibleCols(sheet);
            if (visibleRows.Count == 0 || visibleCols.Count == 0)
                // в Excel всё скрыто, переносить нечего
                throw new InvalidOperationException("в области видны только скрытые строки и колонки, переносить нечего");

            ViewSchedule schedule = existing;
            try
            {
                if (existing == null)
                {
                    // Generic Model is only the category the schedule is tied to; its elements
                    // never show because SetupCommentsFilter filters them all out.
                    schedule = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                    // The name is chosen before the filter is set up, so a failed filter setup
                    // removes an already named view.
                    schedule.Name = UniqueName(doc, s, sheet);

                    // тело гасится фильтром, строка с именами полей скрывается
                    SetupCommentsFilter(doc, schedule);
                    // Hiding the field-name row is best effort; if it fails, the import goes on
                    // with that row visible.
                    try { schedule.Definition.ShowHeaders = false; } catch { }
                }

                return BuildContent(doc, schedule, sheet, area, visibleRows, visibleCols, s,
                    isExisting: existing != null);
            }
            catch
            {
                // если спецификация создавалась нами, а наполнение не удалось, убираем уже
                // созданный вид: в документе не должно остаться заготовок без данных
                if (existing == null)
                {
                    // The delete is wrapped because SetupCommentsFilter may already have removed
                    // this view before throwing. A schedule passed in by the caller is never
                    // deleted, only left partly updated.
                    try { doc.Delete(schedule.Id); } catch { }
                }
                throw;
            }
        }

        /// <summary>
        /// Value that the Comments filter compares against; only elements whose Comments parameter
        /// equals this exact text would reach the schedule body.
        /// </summary>
        private const string FilterValue = "AlraDex_(ExcelImport)";

        /// <summary>
        /// Гасит тело спецификации: добавляет в определение фильтр по параметру
        /// «Комментарии» со значением, которого у элементов модели нет, чтобы в таблицу
        /// не попали элементы модели выбранной категории.
        /// Если параметр для категории не нашёлся или фильтр не применился, спецификация
        /// удаляется и импорт прерывается исключением.
        /// </summary>
        private static void SetupCommentsFilter(Document doc, ViewSchedule schedule)
        {
            var definition = schedule.Definition;
            var commentsParameter = new ElementId(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);

            SchedulableField field = null;
            // The Comments field is searched for among the category's schedulable fields by
            // parameter id; if the category does not offer it, field stays null and the import is
            // aborted below.
            foreach (var candidate in definition.GetSchedulableFields())
                if (candidate.ParameterId == commentsParameter) { field = candidate; break; }

            Exception failure = null;
            if (field != null)
            {
                try
                {
                    var scheduleField = definition.AddField(field);
                    definition.AddFilter(new ScheduleFilter(scheduleField.FieldId,
                        ScheduleFilterType.Equal, FilterValue));
                }
                catch (Exception e) { failure = e; }
            }

            // Aborting here is stricter than elsewhere in the class: an unfiltered body would list
            // real model elements, so no partial result is returned.
            if (field == null || failure != null)
            {
                try { doc.Delete(schedule.Id); } catch { }
                throw new InvalidOperationException(
                    "не удалось погасить тело спецификации фильтром по «Комментариям»: в таблицу " +
                    "попали бы элементы модели, поэтому созданная спецификация удалена", failure);
            }
        }

        // ---------------------------------------------------------------- модель

        private static TableBuildResult BuildContent(Document doc, ViewSchedule schedule,
            XlsxSheet sheet, TableArea area, List<int> visibleRows, List<int> visibleCols,
            ImportSettings s, bool isExisting)
        {
            // Regenerating first makes the new field and filter part of the table data, so the
            // body section and its cell styles can be read below.
            doc.Regenerate();
            var data = schedule.GetTableData();
            var header = data.GetSectionData(SectionType.Header);
            var body = data.GetSectionData(SectionType.Body);

            // стиль линий сетки берём у нижней границы первой ячейки тела
            var gridLineStyleId = ElementId.InvalidElementId;
            try
            {
                // The body's default cell border serves as the line style for all drawn borders;
                // if it can't be read, borders are left out and a warning is added later.
                var bodyStyle = body.GetTableCellStyle(0, 0);
                if (bodyStyle != null && bodyStyle.BorderBottomLineStyle != null)
                    gridLineStyleId = bodyStyle.BorderBottomLineStyle;
            }
            catch { }

            // Collapsing before growing makes an updated table end up with exactly the new size
            // instead of keeping extra rows or columns from the previous import.
            if (isExisting) CollapseGrid(header); // обновляемая таблица начинается с чистого листа
            GrowGrid(header, visibleRows.Count, visibleCols.Count);

            // The grid may stay smaller than requested when an insert fails or the growth cap is
            // reached, so every later step works only on this fitted part. Example: 30 visible
            // rows but only 25 grid rows gives fitRows 25 and the warning "25 of 30".
            int fitRows = Math.Min(visibleRows.Count, header.NumberOfRows);
            int fitCols = Math.Min(visibleCols.Count, header.NumberOfColumns);
            var merges = area.MergesInside(sheet);

            // объединения строим до ширин и высот
            int merged = ApplyMerges(header, merges, fitRows, fitCols);
            int failedWidths = SetColumnWidths(header, sheet, visibleCols, s, fitCols);
            string bodyWidthWarning = SizeBodyToHeaderWidth(body, header, fitCols);
            int failedHeights = SetRowHeights(header, sheet, visibleRows, s, fitRows);

            int failedCells = FillCells(header, sheet, visibleRows, visibleCols, s,
                fitRows, fitCols, gridLineStyleId, out int failedStyle);

            // полосы, размер которых прочитать не удалось, в размер таблицы не входят
            // и считаются отдельно для предупреждения
            double totalW = 0, totalH = 0;
            int sentinelStrips = 0;
            for (int c = 0; c < fitCols; c++)
            {
                try { totalW += XlsxUnits.FeetToMm(header.GetColumnWidth(c)); }
                catch { sentinelStrips++; }
            }
            for (int r = 0; r < fitRows; r++)
            {
                try { totalH += XlsxUnits.FeetToMm(header.GetRowHeight(r)); }
                catch { sentinelStrips++; }
            }

            var warnings = new List<string>();
            if (fitRows < visibleRows.Count || fitCols < visibleCols.Count)
                warnings.Add($"уместилось {fitRows} строк и {fitCols} колонок из {visibleRows.Count}×{visibleCols.Count}");
            if (failedCells > 0)
                warnings.Add($"не удалось заполнить текстом ячеек: {failedCells}");
            if (failedWidths > 0)
                warnings.Add($"не удалось задать ширину колонкам: {failedWidths}");
            if (failedHeights > 0)
                warnings.Add($"не удалось задать высоту строкам: {failedHeights}");
            if (failedStyle > 0)
                warnings.Add($"не удалось применить оформление ячеек: {failedStyle}");
            if (merged < merges.Count)
                warnings.Add($"объединений применено {merged} из {merges.Count}");
            if (sentinelStrips > 0)
                warnings.Add($"размер таблицы занижен: не прочитано полос {sentinelStrips}");
            // This warning only matters with KeepFormatting, because borders are written only
            // through ApplyCellStyle.
            if (s.KeepFormatting && gridLineStyleId == ElementId.InvalidElementId)
                warnings.Add("не удалось определить стиль линий сетки, границы не нарисованы");
            if (bodyWidthWarning != null)
                warnings.Add(bodyWidthWarning);

            return new TableBuildResult
            {
                View = schedule,
                Rows = fitRows,
                Columns = fitCols,
                TotalWidthMm = totalW,
                TotalHeightMm = totalH,
                MergesMade = merged,
                MergesTotal = merges.Count,
                Warning = warnings.Count > 0 ? string.Join("; ", warnings) : null
            };
        }

        // ------------------------------------------------------------ служебное

        /// <summary>
        /// Опускает существующую таблицу до одной строки и одной колонки, чтобы
        /// обновление начиналось с чистого листа. Колонки и строки удаляются с конца.
        /// </summary>
        private static void CollapseGrid(TableSectionData header)
        {
            // The safety counter bounds the loop even if removing a column doesn't lower the
            // count; a refused removal ends the loop early and the grid stays wider than one
            // column.
            int safety = header.NumberOfColumns + 10;
            while (header.NumberOfColumns > 1 && safety-- > 0)
            {
                try { header.RemoveColumn(header.NumberOfColumns - 1); }
                catch { break; }
            }

            safety = header.NumberOfRows + 10;
            while (header.NumberOfRows > 1 && safety-- > 0)
            {
                try { header.RemoveRow(header.NumberOfRows - 1); }
                catch { break; }
            }
        }

        /// <summary>
        /// Добирает сетку до нужных размеров вставкой строк и колонок. Если вставка
        /// не проходит, сетка остаётся такой, какой вышла.
        /// </summary>
        private static void GrowGrid(TableSectionData header, int rows, int cols)
        {
            int guard = 0;
            // Columns and rows are appended at the end, up to 500 columns and 5000 rows; anything
            // beyond stays unbuilt and shows up as a smaller fit in BuildContent.
            while (header.NumberOfColumns < cols && guard++ < 500)
            {
                try { header.InsertColumn(header.NumberOfColumns); }
                catch { break; }
            }

            guard = 0;
            while (header.NumberOfRows < rows && guard++ < 5000)
            {
                try { header.InsertRow(header.NumberOfRows); }
                catch { break; }
            }
        }

        private static int ApplyMerges(TableSectionData header, List<XlsxMerge> merges, int fitRows, int fitCols)
        {
            int done = 0;
            foreach (var m in merges)
            {
                // левый верх — якорь; объединение может заходить за
                // обрезанный край, режем его до того, что осталось
                int fr = m.RowFrom, fc = m.ColFrom;
                // Merge indices are already in visible-row and visible-column positions. A merge
                // whose top-left anchor lies outside the fitted grid is dropped completely.
                if (fr >= fitRows || fc >= fitCols) continue;
                // A merge crossing the fitted edge is clipped. Example: rows 3–8 with fitRows 5
                // become rows 3–4. If clipping leaves a single cell, there is nothing to merge.
                int r2 = Math.Min(m.RowTo, fitRows - 1), c2 = Math.Min(m.ColTo, fitCols - 1);
                if (fr == r2 && fc == c2) continue;
                try
                {
                    header.MergeCells(new TableMergedCell(fr, fc, r2, c2));
                    done++;
                }
                catch { }
            }
            return done;
        }

        private static int SetColumnWidths(TableSectionData header, XlsxSheet sheet,
            List<int> visibleCols, ImportSettings s, int fitCols)
        {
            int failed = 0;
            for (int c = 0; c < fitCols; c++)
            {
                // The lookup uses the sheet's column index, while c is the grid position. Example:
                // 10 characters gives 70 px, which is about 18.5 mm, and a SizeFactor of 0.5 makes
                // it about 9.3 mm.
                double chars = sheet.ColumnWidth(visibleCols[c]);
                double mm = XlsxUnits.ColumnWidthMm(chars) * s.SizeFactor;
                try { header.SetColumnWidth(c, XlsxUnits.MmToFeet(mm)); }
                catch { failed++; }
            }
            return failed;
        }

        private static int SetRowHeights(TableSectionData header, XlsxSheet sheet,
            List<int> visibleRows, ImportSettings s, int fitRows)
        {
            int failed = 0;
            for (int r = 0; r < fitRows; r++)
            {
                // Row heights are in points. Example: 15 pt is 15 × 25.4 / 72 ≈ 5.3 mm before
                // SizeFactor is applied.
                double pt = sheet.RowHeight(visibleRows[r]);
                double mm = XlsxUnits.RowHeightMm(pt) * s.SizeFactor;
                try { header.SetRowHeight(r, XlsxUnits.MmToFeet(mm)); }
                catch { failed++; }
            }
            return failed;
        }

        /// <summary>
        /// Задаёт колонкам тела ширину, в сумме равную ширине заголовка: ширина
        /// заголовка делится между колонками тела поровну.
        /// </summary>
        /// <returns>null при успехе, иначе текст предупреждения</returns>
        private static string SizeBodyToHeaderWidth(TableSectionData body, TableSectionData header, int fitCols)
        {
            try
            {
                // Only the fitted header columns are summed, and they are read back after
                // SetColumnWidths, so a column whose width was refused keeps its default width in
                // the total. Example: 120 mm over a body of 3 columns gives 40 mm each.
                double headerMm = 0;
                for (int c = 0; c < fitCols; c++)
                    headerMm += XlsxUnits.FeetToMm(header.GetColumnWidth(c));

                double totalWidth = XlsxUnits.MmToFeet(headerMm);
                int n = body.NumberOfColumns;
                if (n <= 0) return "не удалось растянуть тело спецификации: в теле нет колонок";

                double each = totalWidth / n;
                for (int c = 0; c < n; c++)
                    body.SetColumnWidth(c, each);
                return null;
            }
            catch { return "не удалось растянуть тело спецификации на всю ширину таблицы"; }
        }

        /// <param name="failedStyle">число ячеек, оформление которых не применено</param>
        /// <returns>число сбоев записи текста</returns>
        private static int FillCells(TableSectionData header, XlsxSheet sheet, List<int> visibleRows, List<int> visibleCols,
            ImportSettings s, int fitRows, int fitCols, ElementId gridLineStyleId, out int failedStyle)
        {
            int failed = 0;
            failedStyle = 0;
            for (int r = 0; r < fitRows; r++)
            {
                for (int c = 0; c < fitCols; c++)
                {
                    // в объединённой области текст пишется один раз, в левый верхний угол
                    TableMergedCell merged = null;
                    // If the merge lookup throws, the cell is treated as an anchor and gets its
                    // own text.
                    try { merged = header.GetMergedCell(r, c); } catch { }
                    bool isAnchor = merged == null || (merged.Top == r && merged.Left == c);

                    int sheetRow = visibleRows[r], sheetCol = visibleCols[c];
                    // Covered cells of a merge are written as empty, so leftover text from an
                    // earlier import cannot show through. Empty sheet text becomes an empty
                    // string, not null.
                    string text = isAnchor ? (sheet.TextAt(sheetRow, sheetCol) ?? string.Empty) : string.Empty;
                    try { header.SetCellText(r, c, text); }
                    catch { failed++; }

                    // Style is applied to every fitted cell, including covered parts of a merge,
                    // so each failure is counted per cell.
                    if (s.KeepFormatting && !ApplyCellStyle(header, r, c, sheetRow, sheetCol, sheet, s, gridLineStyleId))
                        failedStyle++;
                }
            }
            return failed;
        }

        /// <summary>Переносит шрифт, цвета, фон, выравнивание и рамки Excel в стиль ячейки.</summary>
        /// <returns>true, если стиль записан; false, если оформление ячейки не применено</returns>
        private static bool ApplyCellStyle(TableSectionData header, int r, int c, int sheetRow, int sheetCol,
            XlsxSheet sheet, ImportSettings s, ElementId gridLineStyleId)
        {
            bool allowOverride;
            try { allowOverride = header.AllowOverrideCellStyle(r, c); }
            catch { allowOverride = false; }
            // Cells that Revit does not allow to be restyled are counted as style failures without
            // an exception.
            if (!allowOverride) return false;

            TableCellStyle revit;
            try { revit = header.GetTableCellStyle(r, c) ?? new TableCellStyle(); }
            catch { return false; } // базовый стиль не получен

            XlsxCellStyle st = sheet.StyleAt(sheetRow, sheetCol);
            var cell = sheet.GetCell(sheetRow, sheetCol);
            bool isNumeric = cell != null && cell.IsNumber;

            // Where Excel has no font or colour, Arial, black text and a white background fill in.
            // Font size is in points and is scaled by the same SizeFactor as widths and heights.
            revit.FontName = string.IsNullOrWhiteSpace(st.FontName) ? "Arial" : st.FontName;
            revit.TextSize = XlsxUnits.FontSizeForRevit(st.FontSizePt) * s.SizeFactor;
            revit.IsFontBold = st.Bold;
            revit.IsFontItalic = st.Italic;
            revit.IsFontUnderline = st.Underline;
            revit.TextColor = XlsxUnits.ToRevit(st.TextColor) ?? new Color(0, 0, 0);
            revit.BackgroundColor = XlsxUnits.ToRevit(st.Fill) ?? new Color(255, 255, 255);
            revit.FontHorizontalAlignment = ResolveHAlign(st.HAlign, isNumeric);
            revit.FontVerticalAlignment = ResolveVAlign(st.VAlign);

            revit.BorderTopLineStyle = ResolveBorderStyleId(st.BorderTop, s.DrawGrid, gridLineStyleId);
            revit.BorderBottomLineStyle = ResolveBorderStyleId(st.BorderBottom, s.DrawGrid, gridLineStyleId);
            revit.BorderLeftLineStyle = ResolveBorderStyleId(st.BorderLeft, s.DrawGrid, gridLineStyleId);
            revit.BorderRightLineStyle = ResolveBorderStyleId(st.BorderRight, s.DrawGrid, gridLineStyleId);

            var options = new TableCellStyleOverrideOptions();
            // Every override flag is turned on, so all properties set above take effect, even
            // those equal to the base style.
            options.SetAllOverrides(true);
            revit.SetCellStyleOverrideOptions(options);

            try { header.SetCellStyle(r, c, revit); return true; }
            catch { return false; }
        }

        private static ElementId ResolveBorderStyleId(XlsxBorderStyle style, bool drawGrid, ElementId gridLineStyleId)
        {
            // Any Excel border other than None is drawn with the one grid line style, since
            // Excel's line weights are not kept. A missing border gets the grid line only when
            // DrawGrid is on; otherwise it gets the invalid id.
            return style == XlsxBorderStyle.None
                ? drawGrid ? gridLineStyleId : ElementId.InvalidElementId
                : gridLineStyleId;
        }

        private static HorizontalAlignmentStyle ResolveHAlign(XlsxHAlign a, bool isNumber)
        {
            switch (a)
            {
                case XlsxHAlign.Left: return HorizontalAlignmentStyle.Left;
                case XlsxHAlign.Center: return HorizontalAlignmentStyle.Center;
                case XlsxHAlign.CenterContinuous: return HorizontalAlignmentStyle.Center;
                case XlsxHAlign.Right: return HorizontalAlignmentStyle.Right;
                // General and other alignments follow Excel's default: numbers are aligned right
                // and everything else left. CenterContinuous is shown as plain centering within
                // the cell.
                default: return isNumber ? HorizontalAlignmentStyle.Right : HorizontalAlignmentStyle.Left;
            }
        }

        private static VerticalAlignmentStyle ResolveVAlign(XlsxVAlign a)
        {
            switch (a)
            {
                case XlsxVAlign.Top: return VerticalAlignmentStyle.Top;
                case XlsxVAlign.Center: return VerticalAlignmentStyle.Middle;
                case XlsxVAlign.Bottom: return VerticalAlignmentStyle.Middle;
                case XlsxVAlign.Justify: return VerticalAlignmentStyle.Middle;
                // Alignment values not listed above fall back to Bottom.
                default: return VerticalAlignmentStyle.Bottom;
            }
        }

        private static string UniqueName(Document doc, ImportSettings s, XlsxSheet sheet)
        {
            // имя: то, что вводит пользователь, иначе имя листа, иначе имя файла
            string candidate;
            // Each source is trimmed, and a whitespace-only value falls through to the next one;
            // LastFile may yield an empty name, which is covered by the fixed fallback.
            if (!string.IsNullOrWhiteSpace(s.ViewName)) candidate = s.ViewName.Trim();
            else if (!string.IsNullOrWhiteSpace(sheet?.Name)) candidate = sheet.Name.Trim();
            else candidate = System.IO.Path.GetFileNameWithoutExtension(s.LastFile);
            if (string.IsNullOrWhiteSpace(candidate)) candidate = "Таблица из Excel";

            // имя должно быть уникальным среди всех видов: занятое имя дополняется номером
            var taken = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name),
                StringComparer.CurrentCultureIgnoreCase);
            string name = candidate;
            int n = 2;
            while (taken.Contains(name)) name = candidate + " (" + n++ + ")";
            return name;
        }
    }
}
