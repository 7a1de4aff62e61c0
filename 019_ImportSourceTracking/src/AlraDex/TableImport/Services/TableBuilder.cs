/*
 * Builds a Revit drafting view or legend that reproduces a region of an Excel sheet. Visible
 * column widths and row heights become cumulative paper-millimetre boundaries, and each merged
 * range is mapped onto those cells. Solid fills, text notes and detail lines are then created, in
 * that order. Every drawing helper shares the colX/rowY boundary arrays, the merge index grid and
 * a function that turns paper millimetres into model feet; Y is negated so rows run downward from
 * the view origin. Fill and text types are found by generated names and cached per build.
 * Per-element failures are counted and joined into one warning string instead of stopping the
 * build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core;
using AlraDex.Core.Xlsx;
using AlraDex.TableImport.Models;
using XColor = AlraDex.Core.Xlsx.XlsxColor;
using Line = Autodesk.Revit.DB.Line;

namespace AlraDex.TableImport.Services
{
    /// <summary>
    /// Строит чертёжный вид (или легенду) по области листа Excel.
    ///
    /// Всё рассчитывается в миллиметрах бумаги и переводится в футы с учётом масштаба вида:
    /// заливки, текст, границы и сетка рисуются видовыми элементами.
    /// </summary>
    public static partial class TableBuilder
    {
        // расстояния в mm

        /// <summary>Отступ текста от края ячейки, mm.</summary>
        private const double TextInsetMm = 1.0;

        /// <summary>Типографский пункт в миллиметрах.</summary>
        private const double MmPerPt = 0.35277777777777775;

        /// <summary>
        /// Переносит область листа на новый или существующий вид и возвращает сведения о построенной таблице.
        /// </summary>
        public static TableBuildResult Build(Document doc, XlsxSheet sheet, TableArea area,
            ImportSettings s, View existing)
        {
            // The argument checks run before any document change, so a rejected call leaves the
            // model as it was.
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (sheet == null) throw new ArgumentNullException(nameof(sheet));
            if (s == null) throw new ArgumentNullException(nameof(s));
            if (area == null || area.IsEmpty)
                throw new InvalidOperationException("область для переноса пуста");

            // Hidden rows and columns are dropped here. From now on r and c are positions in these
            // visible lists, not sheet numbers, and the sheet is only read through visibleRows[r]
            // and visibleCols[c].
            var visibleRows = area.VisibleRows(sheet);
            var visibleCols = area.VisibleCols(sheet);
            if (visibleRows.Count == 0 || visibleCols.Count == 0)
                throw new InvalidOperationException(
                    "в области видны только скрытые строки и колонки, переносить нечего");

            // Every step appends its problems here, and they are joined with "; " into the single
            // result warning at the end.
            var warnings = new List<string>();
            var result = new TableBuildResult();

            // масштаб задаётся только свежесозданному виду; у существующего он не меняется
            bool freshView = existing == null;

            View view;
            // There are three ways to get a view: an existing view is cleared and rebuilt in
            // place, a legend is made by duplicating one, or a drafting view is created fresh. Any
            // other view kind throws before the document is touched.
            if (existing != null)
            {
                // существующий вид меняем на месте
                view = existing;

                // A positive Total becomes a warning that lists only the categories that were
                // removed. For example, 3 notes and 12 lines give a message that names those two
                // counts and omits lines, detail items and fills with zero.
                var cleared = ClearOwnedContent(doc, view, warnings);
                if (cleared.Total > 0) warnings.Add(BuildClearedMessage(cleared));
            }
            else if (s.ViewKind == ImportViewKind.Legend)
            {
                view = CreateLegendView(doc, s);
                // The duplicated legend goes through the same clearing, but its counts are
                // discarded, so nothing removed from the copy is reported.
                ClearOwnedContent(doc, view, warnings);
            }
            else if (s.ViewKind == ImportViewKind.Drafting)
            {
                view = CreateDraftingView(doc, s);
            }
            else
            {
                // The message points schedule imports to a different builder, since this one only
                // draws detail elements.
                throw new InvalidOperationException(
                    "TableBuilder строит чертёжный вид или легенду; для спецификации используется ScheduleTableBuilder");
            }

            // Only a newly created view takes the scale from the settings. An existing view keeps
            // its own scale, which still drives the unit conversion below.
            if (freshView) SetViewScale(view, s.ViewScale, warnings);

            // видовые элементы задаются в координатах модели, поэтому миллиметры бумаги
            // умножаются на масштаб вида
            int scale = s.UseViewScale ? Math.Max(1, view.Scale) : 1;
            // For example, with UseViewScale set and a view scale of 50, 10 mm of paper becomes
            // MmToFeet(10) × 50 model feet, so it prints as 10 mm at 1:50. With UseViewScale off
            // the factor is 1, and Math.Max keeps a scale below 1 from shrinking or flipping the
            // geometry.
            Func<double, double> scaleMm = mm => XlsxUnits.MmToFeet(mm) * scale;

            // rows and cols count visible cells only and size every array below.
            int rows = visibleRows.Count, cols = visibleCols.Count;
            // SizeFactor scales every width and height alike, so 0.5 halves the whole table and
            // keeps its proportions.
            var colMm = new double[cols];
            for (int c = 0; c < cols; c++)
                colMm[c] = XlsxUnits.ColumnWidthMm(sheet.ColumnWidth(visibleCols[c])) * s.SizeFactor;
            var rowMm = new double[rows];
            for (int r = 0; r < rows; r++)
                rowMm[r] = XlsxUnits.RowHeightMm(sheet.RowHeight(visibleRows[r])) * s.SizeFactor;

            // координаты границ в локальных координатах вида, mm
            var colX = new double[cols + 1];
            // These are prefix sums with colX[0] = 0 and cols + 1 entries. Widths of 20 and 30 mm
            // give 0, 20, 50, and cell c spans colX[c] to colX[c + 1].
            for (int c = 0; c < cols; c++) colX[c + 1] = colX[c] + colMm[c];
            // rowY grows downward in paper mm. The drawing code negates it so the table extends
            // below the view origin.
            var rowY = new double[rows + 1]; // вниз от начала вида
            for (int r = 0; r < rows; r++) rowY[r + 1] = rowY[r] + rowMm[r];

            // The result records the visible grid size, not the size of the sheet region.
            result.Rows = rows;
            result.Columns = cols;
            // The totals are the last prefix-sum entries, in paper mm after SizeFactor but before
            // the view scale is applied.
            result.TotalWidthMm = colX[cols];
            result.TotalHeightMm = rowY[rows];

            // все объединения целиком внутри области
            var merges = area.MergesInside(sheet);
            // Both counters get the full count of merges found inside the area.
            result.MergesTotal = merges.Count;
            result.MergesMade = merges.Count;

            // индекс объединения для каждой видимой ячейки (-1 — не объединена)
            var mergeIndex = new int[rows, cols];
            // -1 marks a cell outside any merge. TryGetMergeAnchor and the IsInternal checks rely
            // on this value.
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    mergeIndex[r, c] = -1;
            // Each merge writes its list index into every cell it covers. Its bounds are used
            // directly as visible-grid indices, so they must lie within 0..rows-1 and 0..cols-1 or
            // the array access throws. Where merges overlap, the later one overwrites the earlier.
            for (int i = 0; i < merges.Count; i++)
            {
                var m = merges[i];
                for (int r = m.RowFrom; r <= m.RowTo; r++)
                    for (int c = m.ColFrom; c <= m.ColTo; c++)
                        mergeIndex[r, c] = i;
            }

            // базовый тип текста: из него клонируются все остальные
            ElementId baseTextId = FindBaseTextTypeId(doc);
            // A text type is needed even without formatting, because unformatted cells use this
            // base type directly. Without one the build stops before anything is drawn.
            if (baseTextId == null)
                throw new InvalidOperationException("в проекте нет ни одного типа текста");

            // типы текста по ключу шрифта
            var textTypes = new Dictionary<string, ElementId>();

            // заливки — только при сохранении форматирования
            ElementId baseFillTypeId = null;
            // These stay null unless formatting is kept and every lookup succeeds. DrawFills runs
            // only when the base type and the pattern are both present.
            ElementId solidPatternId = null;
            ElementId fillOutlineStyleId = null;
            var fillTypes = new Dictionary<XColor, ElementId>();
            // The lookups form a chain: the solid pattern first, then the base filled-region type
            // only if a pattern exists, then the outline style only if both exist. Each missing
            // link adds a warning and skips the fills, while text and borders are still drawn.
            if (s.KeepFormatting)
            {
                solidPatternId = FindSolidFillPatternId(doc);
                if (solidPatternId == null)
                {
                    warnings.Add(
                        "в проекте не найден сплошной образец штриховки, заливка ячеек не выполнена");
                }
                else
                {
                    baseFillTypeId = FindBaseFilledRegionTypeId(doc);
                    if (baseFillTypeId == null)
                        warnings.Add(
                            "в проекте нет ни одного типа заливки, заливка ячеек не выполнена");
                }
                if (baseFillTypeId != null && solidPatternId != null)
                    fillOutlineStyleId = FindFillOutlineStyleId(doc, warnings);
            }

            // толщины границ
            Dictionary<int, GraphicsStyle> lineStyles = BuildLineWeightBuckets(doc, warnings);

            // This repeats the conditions above, so fills are skipped whenever the pattern or the
            // base type is missing.
            if (s.KeepFormatting && baseFillTypeId != null && solidPatternId != null)
                DrawFills(doc, view, sheet, visibleRows, visibleCols, mergeIndex, merges,
                    colX, rowY, scaleMm, baseFillTypeId, solidPatternId, fillOutlineStyleId, fillTypes, warnings);

            // Text is always drawn. Without KeepFormatting every note uses the base type with
            // fixed alignment.
            DrawTexts(doc, view, sheet, visibleRows, visibleCols, s, mergeIndex, merges,
                colX, rowY, scaleMm, baseTextId, textTypes, warnings);

            // Borders run last. lineStyles may be empty, in which case DrawLine keeps the default
            // line style.
            DrawBorders(doc, view, sheet, visibleRows, visibleCols, s, mergeIndex,
                colX, rowY, scaleMm, lineStyles, warnings);

            result.View = view;
            // The warning stays null when nothing went wrong, so callers can test it directly.
            result.Warning = warnings.Count > 0 ? string.Join("; ", warnings) : null;
            return result;
        }

        private static View CreateDraftingView(Document doc, ImportSettings s)
        {
            // The first drafting ViewFamilyType the collector returns is used.
            ViewFamilyType type = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting);
            if (type == null) throw new InvalidOperationException("в проекте нет типа чертёжного вида");

            // ViewDrafting.Create needs an open transaction, as do all the other document edits
            // here.
            ViewDrafting view = ViewDrafting.Create(doc, type.Id);
            view.Name = UniqueViewName(doc, s);

            return view;
        }

        /// <summary>
        /// Легенду через API создать нельзя, поэтому дублируется первая легенда проекта
        /// (без узлов) и переименовывается.
        /// </summary>
        private static View CreateLegendView(Document doc, ImportSettings s)
        {
            // The first non-template legend found serves as the source to copy.
            View template = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .FirstOrDefault(v => v.ViewType == ViewType.Legend && !v.IsTemplate);
            if (template == null)
                throw new InvalidOperationException(
                    "Revit не умеет создавать легенды программно, нужно создать одну легенду вручную " +
                    "(вкладка «Вид», группа «Создание» → «Легенда»), после чего повторить импорт.");

            // Duplicate returns an id. It is resolved back to a View, and a failed cast is
            // reported as a duplication failure.
            ElementId dupId = template.Duplicate(ViewDuplicateOption.Duplicate);
            var view = doc.GetElement(dupId) as View;
            if (view == null) throw new InvalidOperationException("не удалось продублировать легенду");
            view.Name = UniqueViewName(doc, s);
            return view;
        }

        /// <summary>
        /// Задаёт масштаб вида; если Revit его не принимает, остаётся прежний масштаб и предупреждение.
        /// </summary>
        private static void SetViewScale(View view, int scale, List<string> warnings)
        {
            try
            {
                // Values below 1 are clamped to 1. If Revit rejects the assignment, the catch
                // turns it into a warning and the view keeps its previous scale.
                view.Scale = Math.Max(1, scale);
            }
            catch (Exception ex)
            {
                warnings.Add(RevitErrors.Line("масштаб вида", ex));
            }
        }

        private static string UniqueViewName(Document doc, ImportSettings s)
        {
            // The base name is the trimmed ViewName if set. Otherwise it is the settings file name
            // without its extension, and a fixed default covers the case where both are blank,
            // including a null LastFile.
            string baseName = string.IsNullOrWhiteSpace(s.ViewName) ? System.IO.Path.GetFileNameWithoutExtension(s.LastFile) : s.ViewName.Trim();
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "Таблица из Excel";

            // The current-culture, case-insensitive comparison makes names that differ only in
            // letter case count as taken.
            var existing = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name),
                StringComparer.CurrentCultureIgnoreCase);

            string name = baseName;
            int n = 2;
            // For example, if "Report" and "Report (2)" exist, the loop tries "Report", then
            // "Report (2)", and returns "Report (3)".
            while (existing.Contains(name))
                name = baseName + " (" + (n++) + ")";
            return name;
        }

        /// <summary>
        /// Holds per-category tallies from clearing a view. Total decides whether a message is
        /// built.
        /// </summary>
        private sealed class ClearedCounts
        {
            public int Notes, Lines, DetailItems, Fills;
            public int Total => Notes + Lines + DetailItems + Fills;
        }

        private static string BuildClearedMessage(ClearedCounts c)
        {
            var parts = new List<string>();
            // Only non-zero categories enter the message, so Total > 0 guarantees at least one
            // part.
            if (c.Notes > 0) parts.Add("надписей " + c.Notes);
            if (c.Lines > 0) parts.Add("линий " + c.Lines);
            if (c.DetailItems > 0) parts.Add("элементов узлов " + c.DetailItems);
            if (c.Fills > 0) parts.Add("заливок " + c.Fills);
            return "с вида удалено: " + string.Join(", ", parts) + "; содержимое построено заново";
        }

        /// <summary>
        /// Возвращает true для необъединённой ячейки и для левой верхней ячейки объединения;
        /// остальные ячейки объединения пропускаются.
        /// </summary>
        private static bool TryGetMergeAnchor(int[,] mergeIndex, List<XlsxMerge> merges,
            int r, int c, out XlsxMerge merge)
        {
            // Example: for a merge covering rows 2–3 and columns 1–2, cell (2,1) returns true with
            // the merge, while (2,2), (3,1) and (3,2) return false. Each merged block is therefore
            // drawn once. An unmerged cell returns true with a null merge, which GetRect treats as
            // a single cell.
            int i = mergeIndex[r, c];
            if (i < 0) { merge = null; return true; }

            merge = merges[i];
            return r == merge.RowFrom && c == merge.ColFrom;
        }

        /// <summary>
        /// Прямоугольник ячейки или объединения в локальных координатах вида, mm.
        /// </summary>
        private static void GetRect(int r, int c, XlsxMerge merge,
            double[] colX, double[] rowY,
            out double left, out double right, out double top, out double bottom)
        {
            // With a merge, r and c are ignored and the whole block is used. ColTo + 1 and RowTo +
            // 1 reach the far boundary. For example, with colX 0, 20, 50, 80, a merge of columns
            // 1..2 spans 20 to 80.
            if (merge != null)
            {
                left = colX[merge.ColFrom];
                right = colX[merge.ColTo + 1];
                top = rowY[merge.RowFrom];  // mm
                bottom = rowY[merge.RowTo + 1];
            }
            else
            {
                left = colX[c]; right = colX[c + 1];
                top = rowY[r]; bottom = rowY[r + 1];
            }
        }

        // -------------------------------------------------------------------
        // ЗАЛИВКИ
        // -------------------------------------------------------------------

        private static void DrawFills(Document doc, View view,
            XlsxSheet sheet, List<int> visibleRows, List<int> visibleCols, int[,] mergeIndex,
            List<XlsxMerge> merges, double[] colX, double[] rowY, Func<double, double> scaleMm,
            ElementId baseFillTypeId, ElementId solidPatternId, ElementId fillOutlineStyleId,
            Dictionary<XColor, ElementId> fillTypes, List<string> warnings)
        {
            // Only anchor cells are visited. The anchor's fill colours the whole merged block.
            int rows = visibleRows.Count, cols = visibleCols.Count;

            int drawn = 0, failed = 0;
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    XlsxMerge merge;
                    if (!TryGetMergeAnchor(mergeIndex, merges, r, c, out merge)) continue;

                    var style = sheet.StyleAt(visibleRows[r], visibleCols[c]);
                    if (!style.Fill.HasValue) continue;

                    // Top and bottom are negated because rowY grows downward while view Y grows
                    // upward, so topFt is greater than bottomFt.
                    GetRect(r, c, merge, colX, rowY, out double l, out double rt, out double tp, out double bt);
                    if (CreateFill(doc, view, style.Fill, baseFillTypeId, solidPatternId,
                        fillOutlineStyleId, fillTypes,
                        scaleMm(l), scaleMm(rt), -scaleMm(tp), -scaleMm(bt), warnings))
                        drawn++;
                    else
                        failed++;
                }
            // The count covers only cells that had a fill and were attempted, not every cell in
            // the grid.
            if (failed > 0) warnings.Add("не удалось залить ячеек: " + failed + " из " + (drawn + failed));
        }

        private static bool CreateFill(Document doc, View view, XColor color,
            ElementId baseFillTypeId, ElementId solidPatternId, ElementId fillOutlineStyleId,
            Dictionary<XColor, ElementId> cache,
            double leftFt, double rightFt, double topFt, double bottomFt,
            List<string> warnings)
        {
            // A null here means type creation already failed for this colour. That null is cached,
            // so every cell of the colour fails at once without retrying.
            ElementId typeId = GetOrCreateFillType(doc, color, baseFillTypeId, solidPatternId, cache, warnings);
            if (typeId == null) return false;

            try
            {
                // The corners run top-left, top-right, bottom-right, bottom-left, and the fourth
                // line returns to p1 so CurveLoop.Create gets a closed loop.
                var p1 = new XYZ(leftFt, topFt, 0);
                var p2 = new XYZ(rightFt, topFt, 0);
                var p3 = new XYZ(rightFt, bottomFt, 0);
                var p4 = new XYZ(leftFt, bottomFt, 0);

                var loop = CurveLoop.Create(new List<Curve>
                {
                    Line.CreateBound(p1, p2), Line.CreateBound(p2, p3),
                    Line.CreateBound(p3, p4), Line.CreateBound(p4, p1),
                });

                FilledRegion region = FilledRegion.Create(doc, typeId, view.Id,
                    new List<CurveLoop> { loop });
                if (region == null) return false;

                // If the outline style cannot be set, the region keeps its type's outline and
                // still counts as drawn.
                if (fillOutlineStyleId != null)
                {
                    try { region.SetLineStyleId(fillOutlineStyleId); }
                    catch { }
                }
                return true;
            }
            catch
            {
                // Any exception from geometry or region creation counts this cell as failed, and
                // the other cells continue.
                return false;
            }
        }

        private static ElementId GetOrCreateFillType(Document doc, XColor color,
            ElementId baseFillTypeId, ElementId solidPatternId,
            Dictionary<XColor, ElementId> cache, List<string> warnings)
        {
            ElementId cached;
            // The cache is keyed by colour and also holds null results, so a failed colour is not
            // tried again in this build.
            if (cache.TryGetValue(color, out cached)) return cached;

            // The name encodes the RGB values, so the same colour reuses an existing type across
            // imports. For example, 255,255,0 gives "AlraDex Excel 255-255-0".
            string wantName = "AlraDex Excel " + color.R + "-" + color.G + "-" + color.B;

            FilledRegionType existing = new FilteredElementCollector(doc)
                .OfClass(typeof(FilledRegionType))
                .Cast<FilledRegionType>()
                .FirstOrDefault(t => string.Equals(t.Name, wantName, StringComparison.Ordinal));
            if (existing != null)
            {
                cache[color] = existing.Id;
                return existing.Id;
            }

            ElementId result;
            try
            {
                // The base type is duplicated under the new name, then given the solid foreground
                // pattern and the cell colour. Its other properties carry over from the base type.
                var type = (FilledRegionType)((FilledRegionType)doc.GetElement(baseFillTypeId)).Duplicate(wantName);
                type.ForegroundPatternId = solidPatternId;
                type.ForegroundPatternColor = new Autodesk.Revit.DB.Color(color.R, color.G, color.B);
                result = type.Id;
            }
            catch (Exception ex)
            {
                warnings.Add(RevitErrors.Line("тип заливки «" + wantName + "»", ex));
                result = null;
            }

            // The result, including a null after failure, is cached for the remaining cells of
            // this colour.
            cache[color] = result;
            return result;
        }

        private static ElementId FindBaseFilledRegionTypeId(Document doc)
        {
            // This takes whichever FilledRegionType the collector returns first. Its pattern does
            // not matter, because duplicates get the solid pattern assigned.
            return new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).FirstOrDefault()?.Id;
        }

        private static ElementId FindSolidFillPatternId(Document doc)
        {
            // Only a solid pattern with a Drafting target qualifies. Patterns that throw when read
            // are skipped instead of aborting the search.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(p =>
                {
                    try
                    {
                        FillPattern fp = p.GetFillPattern();
                        return fp != null && fp.IsSolidFill && fp.Target == FillPatternTarget.Drafting;
                    }
                    catch { return false; }
                })?.Id;
        }

        /// <summary>
        /// Стиль обводки заливки: «Невидимые линии», если они допустимы, иначе самый тонкий из
        /// допустимых стилей. null — заливка остаётся с обводкой своего типа.
        /// </summary>
        private static ElementId FindFillOutlineStyleId(Document doc, List<string> warnings)
        {
            try
            {
                // An "invisible lines" category, checked under both its Russian and English names,
                // is returned at once. Otherwise the loop keeps the valid style with the smallest
                // positive projection weight; for weights 3, 1 and 5 it picks 1. Any failure warns
                // and returns null.
                var candidates = FilledRegion.GetValidLineStyleIdsForFilledRegion(doc);
                if (candidates == null || candidates.Count == 0) { warnings.Add("заливки нарисованы с собственной обводкой"); return null; }

                ElementId best = null;
                int bestWeight = int.MaxValue;
                foreach (ElementId id in candidates)
                {
                    var style = doc.GetElement(id) as GraphicsStyle;
                    var category = style == null ? null : style.GraphicsStyleCategory;
                    if (category == null) continue;

                    if (string.Equals(category.Name, "Невидимые линии", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(category.Name, "Invisible lines", StringComparison.OrdinalIgnoreCase))
                        return id;

                    int? w;
                    try
                    {
                        w = category.GetLineWeight(GraphicsStyleType.Projection);
                    }
                    catch { w = null; }
                    // Weights that are missing, zero or throw are ignored, so a style of unknown
                    // thickness is never chosen.
                    if (w.HasValue && w.Value > 0 && w.Value < bestWeight)
                    {
                        bestWeight = w.Value;
                        best = id;
                    }
                }

                if (best != null) return best;

                warnings.Add("заливки нарисованы с собственной обводкой");
                return null;
            }
            catch
            {
                warnings.Add("заливки нарисованы с собственной обводкой");
                return null;
            }
        }

        // -------------------------------------------------------------------
        // ТЕКСТ
        // -------------------------------------------------------------------

        private static void DrawTexts(Document doc, View view,
            XlsxSheet sheet, List<int> visibleRows, List<int> visibleCols,
            ImportSettings s, int[,] mergeIndex, List<XlsxMerge> merges,
            double[] colX, double[] rowY, Func<double, double> scaleMm,
            ElementId baseTextId, Dictionary<string, ElementId> textTypes,
            List<string> warnings)
        {
            // widthLimits caches the allowed note widths per text type for every cell. failed
            // collects cell addresses for the summary warning.
            int rows = visibleRows.Count, cols = visibleCols.Count;

            int drawn = 0;
            var failed = new List<string>();
            var widthLimits = new Dictionary<ElementId, double[]>();
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    XlsxMerge merge;
                    if (!TryGetMergeAnchor(mergeIndex, merges, r, c, out merge)) continue;

                    // The cell is read in sheet coordinates. A null or empty cell is skipped and
                    // counts neither as drawn nor as failed.
                    XlsxCell cell = sheet.GetCell(visibleRows[r], visibleCols[c]);
                    if (cell == null || string.IsNullOrEmpty(cell.Text)) continue;

                    GetRect(r, c, merge, colX, rowY, out double l, out double rt, out double tp, out double bt);
                    if (CreateCellText(doc, view, cell, s, scaleMm, baseTextId, textTypes, widthLimits,
                        scaleMm(l), scaleMm(rt), -scaleMm(tp), -scaleMm(bt), warnings))
                        drawn++;
                    else
                        failed.Add(CellText.Address(visibleRows[r], visibleCols[c]));
                }

            if (failed.Count > 0)
                warnings.Add(CellText.FailedNote(failed, drawn + failed.Count));
        }

        private static bool CreateCellText(Document doc, View view, XlsxCell cell,
            ImportSettings s, Func<double, double> scaleMm, ElementId baseTextId,
            Dictionary<string, ElementId> textTypes, Dictionary<ElementId, double[]> widthLimits,
            double leftFt, double rightFt, double topFt, double bottomFt,
            List<string> warnings)
        {
            // The whole body is guarded, so an error on one cell returns false and the rest of the
            // table is still drawn.
            try
            {
                ElementId typeId;
                HorizontalTextAlignment hAlign;
                VerticalTextAlignment vAlign;
                bool wrap;
                double rotationDeg = 0;

                // With formatting, rotation, type, alignment and wrapping come from the cell
                // style, or from the default style when the cell has none. Without formatting, the
                // base type is used, aligned left and middle, and text always wraps.
                if (s.KeepFormatting)
                {
                    XlsxCellStyle style = cell.Style ?? XlsxCellStyle.Default;
                    rotationDeg = RotationDegrees(style.TextRotation, warnings);
                    typeId = GetOrCreateTextType(doc, style, s.SizeFactor, baseTextId, textTypes, warnings);
                    hAlign = ResolveHAlign(style.HAlign, cell.IsNumber);
                    vAlign = ResolveVAlign(style.VAlign);
                    wrap = style.WrapText;
                }
                else
                {
                    typeId = baseTextId;
                    hAlign = HorizontalTextAlignment.Left;
                    vAlign = VerticalTextAlignment.Middle;
                    wrap = true;
                }

                var opts = new TextNoteOptions(typeId) { HorizontalAlignment = hAlign, VerticalAlignment = vAlign };
                // A rotation within ±0.5° counts as none.
                bool rotated = Math.Abs(rotationDeg) > 0.5;
                if (rotated)
                {
                    // повёрнутый текст ставится по центру ячейки
                    opts.Rotation = rotationDeg * Math.PI / 180.0;
                    // The forced alignments are written back to hAlign and vAlign as well, so the
                    // anchor point below falls at the cell centre.
                    opts.HorizontalAlignment = hAlign = HorizontalTextAlignment.Center;
                    opts.VerticalAlignment = vAlign = VerticalTextAlignment.Middle;
                }

                // Despite the mm suffix, this holds model feet because it passes through scaleMm.
                // It is the 1 mm paper inset at the current scale.
                double insetMm = scaleMm(TextInsetMm);
                double xFt;
                // For a cell from 0 to 0.2 ft with an inset of 0.01 ft, Center anchors at 0.1,
                // Right at 0.19, and Left or any other value at 0.01.
                switch (hAlign)
                {
                    case HorizontalTextAlignment.Center: xFt = (leftFt + rightFt) / 2.0; break;
                    case HorizontalTextAlignment.Right: xFt = rightFt - insetMm; break;
                    default: xFt = leftFt + insetMm; break;
                }
                double yFt;
                // Top moves down from the top edge and Bottom moves up from the bottom edge,
                // because view Y increases upward.
                switch (vAlign)
                {
                    case VerticalTextAlignment.Middle: yFt = (topFt + bottomFt) / 2.0; break;
                    case VerticalTextAlignment.Top: yFt = topFt - insetMm; break;
                    default: yFt = bottomFt + insetMm; break;
                }
                double locYFt = yFt;
                var origin = new XYZ(xFt, locYFt, 0);

                // Text that is rotated but not close to ±90° is created without a width, so Revit
                // applies no wrapping.
                if (rotated && Math.Abs(Math.Abs(rotationDeg) - 90.0) > 0.5)
                {
                    // наклонный текст ставится без ширины
                    TextNote.Create(doc, view.Id, origin, cell.Text, opts);
                    return true;
                }

                // Cells without wrapping also get a note with no width, so long text can run past
                // the cell edge.
                if (!wrap)
                {
                    TextNote.Create(doc, view.Id, origin, cell.Text, opts); return true;
                }

                {
                    // перенос по ширине ячейки (для вертикального текста — по её высоте)
                    double availableFt = Math.Max(Math.Abs(rotated ? topFt - bottomFt : rightFt - leftFt) - 2.0 * insetMm, scaleMm(3.0));
                    // availableFt, computed above, uses the cell height for vertical text because
                    // the note's width then runs along the column. It subtracts both insets but
                    // never goes below 3 mm of paper. The type's minimum and maximum allowed
                    // widths are cached per type id.
                    var limits = WidthLimits(doc, typeId, widthLimits);
                    // PaperWidth is given the available model width, the view scale and the type's
                    // width limits, and returns the width passed to TextNote.Create.
                    double widthFt = CellText.PaperWidth(availableFt, view.Scale, limits[0], limits[1]);
                    // If Revit rejects the width with an ArgumentException, the note is created
                    // again without a width. Any other exception reaches the outer catch and marks
                    // the cell as failed.
                    try { TextNote.Create(doc, view.Id, origin, widthFt, cell.Text, opts); }
                    catch (Autodesk.Revit.Exceptions.ArgumentException) { TextNote.Create(doc, view.Id, origin, cell.Text, opts); } // ширина не принята — без переноса
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        private static double[] WidthLimits(Document doc, ElementId typeId, Dictionary<ElementId, double[]> known)
        {
            double[] cached;
            // Each width query is guarded separately. A query that throws leaves 0 in its slot,
            // and the pair is still cached.
            if (!known.TryGetValue(typeId, out cached))
            {
                cached = new double[2];
                try { cached[0] = TextElement.GetMinimumAllowedWidth(doc, typeId); } catch { }
                try { cached[1] = TextElement.GetMaximumAllowedWidth(doc, typeId); } catch { }
                known[typeId] = cached;
            }
            return cached;
        }

        /// <summary>
        /// Поворот текста Excel в градусах Revit: 1–90 — против часовой стрелки, 91–180 — по часовой.
        /// Остальные значения (текст «столбиком») ставятся горизонтально с предупреждением.
        /// </summary>
        private static double RotationDegrees(int excel, List<string> warnings)
        {
            // Example: Excel 45 becomes 45 (counterclockwise), and 135 becomes -45 (clockwise).
            // Any other value, such as 255, is placed horizontally, and the warning is added only
            // once per list.
            if (excel == 0) return 0;
            if (excel >= 1 && excel <= 90) return excel;
            if (excel >= 91 && excel <= 180) return -(excel - 90);
            if (warnings != null && !warnings.Contains("текст «столбиком» из Excel поставлен горизонтально"))
                warnings.Add("текст «столбиком» из Excel поставлен горизонтально");
            return 0;
        }

        private static HorizontalTextAlignment ResolveHAlign(XlsxHAlign a, bool isNumber)
        {
            // Several Excel modes that have no Revit counterpart map to Center. The General
            // default right-aligns numbers and left-aligns everything else.
            switch (a)
            {
                case XlsxHAlign.Left: return HorizontalTextAlignment.Left;
                case XlsxHAlign.Right: return HorizontalTextAlignment.Right;
                case XlsxHAlign.Center:
                case XlsxHAlign.CenterContinuous:
                case XlsxHAlign.Fill:
                case XlsxHAlign.Justify:
                case XlsxHAlign.Distributed:
                    return HorizontalTextAlignment.Center;
                default: // HAlign.General
                    return isNumber ? HorizontalTextAlignment.Right : HorizontalTextAlignment.Left;
            }
        }

        private static VerticalTextAlignment ResolveVAlign(XlsxVAlign a)
        {
            // Every value other than Top or Bottom, including an unset one, maps to Middle.
            switch (a)
            {
                case XlsxVAlign.Top: return VerticalTextAlignment.Top;
                case XlsxVAlign.Bottom: return VerticalTextAlignment.Bottom;
                default: return VerticalTextAlignment.Middle;
            }
        }

        private static ElementId GetOrCreateTextType(Document doc, XlsxCellStyle style,
            double sizeFactor, ElementId baseTypeId, Dictionary<string, ElementId> cache, List<string> warnings)
        {
            // The cache is keyed by FontKey, while the type name is built from the style and
            // sizeFactor. A type already in the project with the wanted name is reused as it is,
            // without ApplyTextStyle.
            string key = style.FontKey;
            ElementId cached;
            if (cache.TryGetValue(key, out cached)) return cached;

            string wantName = BuildTextTypeName(style, sizeFactor);
            TextNoteType existing = new FilteredElementCollector(doc)
                .OfClass(typeof(TextNoteType))
                .Cast<TextNoteType>()
                .FirstOrDefault(t => string.Equals(t.Name, wantName, StringComparison.Ordinal));
            if (existing != null)
            {
                cache[key] = existing.Id;
                return existing.Id;
            }

            ElementId result;
            try
            {
                var type = (TextNoteType)((TextNoteType)doc.GetElement(baseTypeId)).Duplicate(wantName);
                ApplyTextStyle(type, style, sizeFactor, warnings);
                result = type.Id;
            }
            catch (Exception ex)
            {
                warnings.Add(RevitErrors.Line("тип текста «" + wantName + "»", ex));
                // On failure the base type is used for every cell with this key, because the
                // fallback is cached below.
                result = baseTypeId; // остаётся базовый тип текста
            }

            cache[key] = result;
            return result;
        }

        private static string BuildTextTypeName(XlsxCellStyle style, double sizeFactor)
        {
            // Example: Arial at 10 pt with sizeFactor 1.5 and bold gives "AlraDex Excel Arial 15
            // Ж". The invariant culture keeps the decimal separator stable, and a non-black text
            // colour is appended as R-G-B.
            string bios = "AlraDex Excel " + style.FontName + ' ' + (style.FontSizePt * sizeFactor).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            string marks = (style.Bold ? "Ж" : string.Empty) + (style.Italic ? "К" : string.Empty)
                + (style.Underline ? "П" : string.Empty);
            if (marks.Length > 0) bios += ' ' + marks;
            if (style.TextColor.HasValue && !style.TextColor.IsBlack)
                bios += " " + style.TextColor.R + "-" + style.TextColor.G + "-" + style.TextColor.B;
            return bios;
        }

        /// <summary>
        /// Переносит шрифт, кегль, начертание и цвет текста в тип текста; параметры, которые
        /// не удалось задать, перечисляются в предупреждении.
        /// </summary>
        private static void ApplyTextStyle(TextNoteType type, XlsxCellStyle style,
            double sizeFactor, List<string> warnings)
        {
            var failed = new List<string>();
            // Each parameter is set separately so one failure does not block the others. A missing
            // parameter makes the ?. call a no-op, which is not recorded as a failure.
            TrySet(() => type.get_Parameter(BuiltInParameter.TEXT_FONT)?.Set(style.FontName), "гарнитура", failed);
            // The point size times sizeFactor is converted to mm and then to feet, for example 10
            // pt to about 3.53 mm. The view scale is not applied here.
            TrySet(() => type.get_Parameter(BuiltInParameter.TEXT_SIZE)?.Set(XlsxUnits.MmToFeet(PtToMm(style.FontSizePt * sizeFactor))), "кегль", failed);
            TrySet(() => type.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD)?.Set(style.Bold ? 1 : 0), "жирный", failed);
            TrySet(() => type.get_Parameter(BuiltInParameter.TEXT_STYLE_ITALIC)?.Set(style.Italic ? 1 : 0), "курсив", failed);
            TrySet(() => type.get_Parameter(BuiltInParameter.TEXT_STYLE_UNDERLINE)?.Set(style.Underline ? 1 : 0), "подчёркивание", failed);
            // Colour is written only when the style has one, packed into an integer by ColorToBgr.
            if (style.TextColor.HasValue)
                TrySet(() => type.get_Parameter(BuiltInParameter.LINE_COLOR)?.Set(ColorToBgr(style.TextColor)), "цвет текста", failed);

            if (failed.Count > 0)
                warnings.Add("тип текста «" + type.Name + "»: не применились параметры (" + string.Join(", ", failed) + ")");
        }

        private static void TrySet(Action action, string label, List<string> failed)
        {
            // Exceptions are swallowed and only the label is recorded, so ApplyTextStyle can
            // report all failed parameters in one warning.
            try { action(); }
            catch { failed.Add(label); }
        }

        private static ElementId FindBaseTextTypeId(Document doc)
        {
            // This is the first TextNoteType the collector returns. Created types are duplicates
            // of it, so every property ApplyTextStyle does not set comes from it.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(TextNoteType))
                .FirstOrDefault()?.Id;
        }

        /// <summary>
        /// For example, 12 pt × 0.3528 ≈ 4.23 mm.
        /// </summary>
        private static double PtToMm(double pt) { return pt * MmPerPt; }

        private static int ColorToBgr(XColor c)
        {
            // Red goes in the low byte, green in the middle and blue in the high byte; shifts bind
            // tighter than |. So R=255 gives 255, and B=255 gives 16711680.
            return c.R | c.G << 8 | c.B << 16;
        }

        // -------------------------------------------------------------------
        // ГРАНИЦЫ И СЕТКА
        // -------------------------------------------------------------------

        private static void DrawBorders(Document doc, View view,
            XlsxSheet sheet, List<int> visibleRows, List<int> visibleCols, ImportSettings s,
            int[,] mergeIndex, double[] colX, double[] rowY, Func<double, double> scaleMm,
            Dictionary<int, GraphicsStyle> lineStyles, List<string> warnings)
        {
            // Vertical segments are made per row and column boundary, and horizontal ones per
            // column and row boundary, so each line is one cell long. A 3×4 grid yields up to 3·5
            // + 4·4 = 31 segments, each decided on its own.
            int rows = visibleRows.Count, cols = visibleCols.Count;

            // без форматирования рисуется однородная сетка тонкой линией
            bool uniformGrid = !s.KeepFormatting;

            int drawn = 0, failed = 0;

            // ВЕРТИКАЛЬНЫЕ ЛИНИИ
            for (int r = 0; r < rows; r++)
                for (int cb = 0; cb <= cols; cb++) // границы колонок: 0..cols включительно
                {
                    // This skips boundaries that lie inside a merged block. Outer edges and
                    // boundaries between different merges still qualify.
                    if (IsInternalVertical(mergeIndex, r, cb, cols)) continue; // внутри объединения границы нет

                    int bucket;
                    // The uniform grid ignores Excel borders, so None is passed without reading
                    // the sheet.
                    if (!TryResolveBucket(
                        uniformGrid ? XlsxBorderStyle.None : BorderAtVertical(sheet, visibleRows, visibleCols, r, cb, cols),
                        uniformGrid, s.DrawGrid, out bucket)) continue;

                    // Despite its name, xMm is in model feet. The segment's top and bottom Y are
                    // the negated row boundaries.
                    double xMm = scaleMm(colX[cb]);
                    double topFt0 = -scaleMm(rowY[r]), botFt0 = -scaleMm(rowY[r + 1]);
                    if (DrawLine(doc, view, new XYZ(xMm, topFt0, 0), new XYZ(xMm, botFt0, 0),
                        bucket, lineStyles)) drawn++; else failed++;
                }

            // ГОРИЗОНТАЛЬНЫЕ ЛИНИИ
            for (int c = 0; c < cols; c++)
                for (int rb = 0; rb <= rows; rb++) // границы строк: 0..rows включительно
                {
                    // This skips boundaries inside a merge, just as for vertical lines.
                    if (IsInternalHorizontal(mergeIndex, rb, c, rows)) continue;

                    int bucket;
                    if (!TryResolveBucket(
                        uniformGrid ? XlsxBorderStyle.None : BorderAtHorizontal(sheet, visibleRows, visibleCols, rb, c, rows),
                        uniformGrid, s.DrawGrid, out bucket)) continue;

                    double yFt = -scaleMm(rowY[rb]);
                    double leftFt0 = scaleMm(colX[c]), rightFt0 = scaleMm(colX[c + 1]);
                    if (DrawLine(doc, view, new XYZ(leftFt0, yFt, 0), new XYZ(rightFt0, yFt, 0),
                        bucket, lineStyles)) drawn++; else failed++;
                }

            // The warning reports failed segments against those attempted. Boundaries that were
            // skipped or had no line are not counted.
            if (failed > 0)
                warnings.Add("не удалось нарисовать линий: " + failed + " из " + (drawn + failed));
        }

        /// <summary>
        /// true, если граница колонок в строке r проходит внутри одного объединения.
        /// </summary>
        private static bool IsInternalVertical(int[,] mergeIndex, int r, int colBoundary, int cols)
        {
            // Boundaries 0 and cols are the outer edges and are never internal. An inner boundary
            // is internal only when both neighbours carry the same non-negative merge index.
            if (colBoundary <= 0 || colBoundary >= cols) return false; // край области
            int left = mergeIndex[r, colBoundary - 1];
            int right = mergeIndex[r, colBoundary];
            return left >= 0 && left == right;
        }

        private static bool IsInternalHorizontal(int[,] mergeIndex, int rowBoundary, int c, int rows)
        {
            // Row boundaries 0 and rows are the outer edges; elsewhere the cells above and below
            // must share one merge index.
            if (rowBoundary <= 0 || rowBoundary >= rows) return false;
            int top = mergeIndex[rowBoundary - 1, c];
            int bot = mergeIndex[rowBoundary, c];
            return top >= 0 && top == bot;
        }

        /// <summary>
        /// Граница на вертикали: правая граница ячейки слева против левой границы ячейки справа,
        /// побеждает более толстая.
        /// </summary>
        private static XlsxBorderStyle BorderAtVertical(XlsxSheet sheet, List<int> vis,
            List<int> excelCols, int r, int colBoundary, int cols)
        {
            // At the outer edges the missing neighbour counts as None, so the single existing side
            // decides. For example, Thin against Thick gives Thick.
            XlsxBorderStyle left = colBoundary > 0
                ? sheet.StyleAt(vis[r], excelCols[colBoundary - 1]).BorderRight : XlsxBorderStyle.None;
            XlsxBorderStyle right = colBoundary < cols
                ? sheet.StyleAt(vis[r], excelCols[colBoundary]).BorderLeft : XlsxBorderStyle.None;
            return StrongerBorder(left, right);
        }

        /// <summary>Граница на горизонтали: нижняя граница верхней ячейки против верхней границы нижней.</summary>
        private static XlsxBorderStyle BorderAtHorizontal(XlsxSheet sheet, List<int> vis,
            List<int> excelCols, int rowBoundary, int c, int rows)
        {
            // As for verticals, the absent neighbour at the top or bottom edge counts as None.
            XlsxBorderStyle top = rowBoundary > 0
                ? sheet.StyleAt(vis[rowBoundary - 1], excelCols[c]).BorderBottom : XlsxBorderStyle.None;
            XlsxBorderStyle bottom = rowBoundary < rows
                ? sheet.StyleAt(vis[rowBoundary], excelCols[c]).BorderTop : XlsxBorderStyle.None;
            return StrongerBorder(top, bottom);
        }

        /// <summary>
        /// Более толстая из двух границ; при равной толщине — первая.
        /// </summary>
        private static XlsxBorderStyle StrongerBorder(XlsxBorderStyle a, XlsxBorderStyle b)
        {
            // Borders are compared only by bucket, so two styles in the same bucket keep a, the
            // left or top cell's side.
            return WeightBucket(b) > WeightBucket(a) ? b : a;
        }

        /// <summary>
        /// Выбирает группу толщины для линии:
        ///   — однородная сетка: всегда тонкая;
        ///   — граница задана в Excel: по её толщине;
        ///   — границы нет, но сетка включена: тонкая;
        ///   — иначе линия не рисуется.
        /// </summary>
        private static bool TryResolveBucket(XlsxBorderStyle excelStyle,
            bool uniformGrid, bool drawGrid, out int bucket)
        {
            // Uniform grid: bucket 1 regardless. Then an Excel border uses its own weight, an
            // empty boundary gets a thin line only when DrawGrid is set, and otherwise nothing is
            // drawn.
            if (uniformGrid) { bucket = 1; return true; }

            if (excelStyle != XlsxBorderStyle.None)
            {
                bucket = WeightBucket(excelStyle);
                return true;
            }
            if (drawGrid) { bucket = 1; return true; }

            bucket = 0;
            return false;
        }

        /// <summary>
        /// Группа толщины границы: 0 — нет, 1 — тонкая, 2 — средняя, 3 — толстая.
        /// </summary>
        private static int WeightBucket(XlsxBorderStyle style)
        {
            // Medium variants map to 2, Thick and Double to 3, None to 0, and every other style to
            // 1.
            switch (style)
            {
                case XlsxBorderStyle.Medium:
                case XlsxBorderStyle.MediumDashed:
                case XlsxBorderStyle.MediumDashDot:
                case XlsxBorderStyle.MediumDashDotDot:
                    return 2;
                case XlsxBorderStyle.Thick:
                case XlsxBorderStyle.Double:
                    return 3;
                default:
                    return style == XlsxBorderStyle.None ? 0 : 1;
            }
        }

        private static bool DrawLine(Document doc, View view, XYZ a, XYZ b,
            int bucket, Dictionary<int, GraphicsStyle> lineStyles)
        {
            // A zero-length segment creates nothing but still counts as drawn, so it never shows
            // up among failures.
            if (a.DistanceTo(b) < 1e-6) return true; // нулевая длина — рисовать нечего

            try
            {
                DetailCurve curve = doc.Create.NewDetailCurve(view, Line.CreateBound(a, b));
                if (curve == null) return false;

                GraphicsStyle style;
                // When no style exists for the bucket, for example because the dictionary is
                // empty, the curve keeps the default line style.
                if (lineStyles.TryGetValue(bucket, out style) && style != null)
                    curve.LineStyle = style;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Три группы толщины из подкатегорий «Линии» с заданной толщиной проекции:
        /// самая тонкая, средняя по списку и самая толстая.
        /// </summary>
        private static Dictionary<int, GraphicsStyle> BuildLineWeightBuckets(Document doc, List<string> warnings)
        {
            // This fills at most buckets 1–3. On any early exit the dictionary stays empty and
            // lines keep the default style.
            var buckets = new Dictionary<int, GraphicsStyle>();
            try
            {
                Category lines = Category.GetCategory(doc, BuiltInCategory.OST_Lines);
                if (lines == null)
                {
                    warnings.Add("в проекте нет категории «Линии», границы и сетка нарисованы линией по умолчанию");
                    return buckets;
                }

                var candidates = new List<KeyValuePair<int, GraphicsStyle>>();
                foreach (Category sub in lines.SubCategories)
                {
                    // The subcategory named like the parent category and the invisible-lines
                    // subcategory are left out of the choice.
                    if (string.Equals(sub.Name, lines.Name, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(sub.Name, "Невидимые линии", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(sub.Name, "Invisible lines", StringComparison.OrdinalIgnoreCase))
                        continue;

                    int? w;
                    GraphicsStyle style;
                    try
                    {
                        w = sub.GetLineWeight(GraphicsStyleType.Projection);
                        style = sub.GetGraphicsStyle(GraphicsStyleType.Projection);
                    }
                    catch { continue; }

                    // Only subcategories with a positive projection weight and a projection style
                    // become candidates.
                    if (w.HasValue && w.Value > 0 && style != null)
                        candidates.Add(new KeyValuePair<int, GraphicsStyle>(w.Value, style));
                }

                if (candidates.Count == 0)
                {
                    warnings.Add("в проекте не нашлось подкатегорий линий с толщиной, границы и сетка нарисованы линией по умолчанию");
                    return buckets;
                }

                // Sorted ascending: weights 1, 2, 3, 5, 8 give thin 1, thick 8, and medium index
                // 2, which is weight 3. With one candidate all three buckets share it; with two,
                // medium equals thick.
                candidates.Sort((x, y) => x.Key.CompareTo(y.Key));
                buckets[1] = candidates[0].Value;                                  // тонкая
                buckets[3] = candidates[candidates.Count - 1].Value;               // толстая
                buckets[2] = candidates[candidates.Count / 2].Value;               // средняя
            }
            catch (Exception ex)
            {
                // An error is reported as a warning. Any buckets already assigned are kept, and
                // missing buckets fall back to the default line style in DrawLine.
                warnings.Add(RevitErrors.Line("подбор стилей линий", ex));
            }
            return buckets;
        }
    }
}
