/*
 * Works out each sheet's paper format and orientation from the title block placed on it.
 * CollectTitleBlocks gathers all title block instances once per document, keyed by the id of the
 * sheet that owns them. Detect looks up a sheet, takes the first live block whose family and type
 * names avoid the substrings from ParseExclusions, reads SHEET_WIDTH and SHEET_HEIGHT in
 * millimetres, and asks PaperFormat.Match for a standard size within tolerance. Detect writes the
 * outcome into the SheetItem and sets NeedsManual when every block is excluded, no size can be
 * read, or no standard size fits.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using AlraDex.SheetExport.Models;
using SheetItem = Export.Core.SheetItem;
using PageOrientation = Export.Core.PageOrientation;
using SheetLabels = Export.Core.SheetFormats;

namespace AlraDex.SheetExport.Services
{
    /// <summary>
    /// Определение формата и ориентации листа по фактическому размеру
    /// штампа (основной надписи) на листе: ширина и высота экземпляра штампа.
    /// </summary>
    public static class FormatDetector
    {
        /// <summary>
        /// Revit stores lengths in feet, and a foot is 304.8 mm, so a block width of 1.378 ft gives
        /// about 420 mm.
        /// </summary>
        private const double FeetToMm = 304.8;

        /// <summary>
        /// Все экземпляры штампов, сгруппированные по OwnerViewId.
        /// Ключи — Id листов (ViewSheet), те же, что у SheetItem.
        /// </summary>
        public static Dictionary<ElementId, List<Element>> CollectTitleBlocks(Document doc)
        {
            var result = new Dictionary<ElementId, List<Element>>();
            var all = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType()
                .ToElements();
            foreach (var e in all)
            {
                ElementId owner = e.OwnerViewId;
                // A title block with no owning view has no sheet to key it by, so it is skipped.
                if (owner == null || owner == ElementId.InvalidElementId) continue;
                // A sheet can hold several title blocks, so each key maps to a list that is
                // created the first time that sheet is seen.
                if (!result.TryGetValue(owner, out var list)) result[owner] = list = new List<Element>();
                list.Add(e);
            }
            return result;
        }

        /// <summary>Подстроки через запятую или точку с запятой — штампы, семейство или тип которых их содержат, считаются посторонними.</summary>
        public static List<string> ParseExclusions(string text)
        {
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(text)) return list;
            // Example: "old; Stamp_B ,," gives ["old", "Stamp_B"]; empty and blank parts are
            // dropped.
            foreach (var part in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = part.Trim();
                if (t.Length > 0) list.Add(t);
            }
            return list;
        }

        private static bool IsExcluded(Element titleBlock, IList<string> exclusions)
        {
            if (exclusions == null || exclusions.Count == 0) return false;
            if (!Alive(titleBlock)) return false;
            // Проверяются имя семейства и имя типоразмера (при его отсутствии — имя элемента).
            string family = null, type = null;
            try
            {
                var sym = (titleBlock as FamilyInstance)?.Symbol;
                family = sym?.FamilyName;
                type = sym?.Name;
                if (string.IsNullOrEmpty(type)) type = titleBlock.Name;
            }
            catch { }
            foreach (string ex in exclusions)
            {
                // The match is a case-insensitive substring test: the exclusion "info" hits the
                // family "Title_INFO".
                if (!string.IsNullOrEmpty(family) && family.IndexOf(ex, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (!string.IsNullOrEmpty(type) && type.IndexOf(ex, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        public static void Detect(SheetItem item, IDictionary<ElementId, List<Element>> titleBlocks,
            IList<string> exclusions = null, double tolMm = 5.0)
        {
            List<Element> onSheet = null;
            // A null Id, a null dictionary or a sheet missing from it leaves onSheet null, which
            // ends in the "нет штампа" branch.
            if (item.Id != null && titleBlocks != null) titleBlocks.TryGetValue(item.Id, out onSheet);

            Element tb = null;
            bool hadBlocks = false;
            int onSheetCount = 0;
            if (onSheet != null)
            {
                foreach (var e in onSheet)
                {
                    // Deleted elements are neither counted nor chosen; the first live,
                    // non-excluded block in list order wins.
                    if (!Alive(e)) continue;
                    onSheetCount++;
                    if (IsExcluded(e, exclusions)) continue;
                    tb = e;
                    break;
                }
                // This is true only when live blocks were present and every one was excluded; a
                // sheet with no live block falls through to the missing-size branch instead.
                hadBlocks = onSheetCount > 0 && tb == null;
            }

            // The fields are reset first so that no value from an earlier Detect on the same item
            // survives an early return.
            item.Orientation = PageOrientation.Portrait;
            item.OrientationText = "";
            item.WidthMm = 0;
            item.HeightMm = 0;
            item.IsoFormat = null;

            if (hadBlocks)
            {
                // На листе есть штампы, но все исключены — формат обязан задать человек.
                item.DetectedFormat = "штамп исключён";
                item.NeedsManual = true;
                return;
            }

            var size = GetTitleBlockSizeMm(tb);
            if (size == null)
            {
                item.DetectedFormat = "нет штампа";
                item.NeedsManual = true;
                return;
            }

            double w = size.Value.w, h = size.Value.h;
            // Orientation is taken from Match even when no standard size fits, so the dimensions
            // branch still reports it; tolMm defaults to 5 mm.
            PaperFormat match = PaperFormat.Match(w, h, out PageOrientation orient, tolMm);
            item.Orientation = orient;
            // Only the stored sizes are rounded; the matching above used the unrounded
            // millimetres.
            item.WidthMm = Math.Round(w);
            item.HeightMm = Math.Round(h);
            item.OrientationText = SheetLabels.OrientationLabel(orient);

            if (match != null)
            {
                item.DetectedFormat = SheetLabels.PaperLabel(match, orient);
                item.IsoFormat = match.Name;
                item.NeedsManual = false;
            }
            else
            {
                item.DetectedFormat = SheetLabels.DimensionsLabel(w, h);
                item.NeedsManual = true;
            }
        }

        private static bool Alive(Element element)
        {
            try { return element != null && element.IsValidObject; }
            catch { return false; }
        }

        /// <summary>Габарит штампа, мм, по SHEET_WIDTH/SHEET_HEIGHT.</summary>
        private static (double w, double h)? GetTitleBlockSizeMm(Element titleBlock)
        {
            if (titleBlock == null) return null;
            double? w = GetLengthMm(titleBlock, BuiltInParameter.SHEET_WIDTH);
            double? h = GetLengthMm(titleBlock, BuiltInParameter.SHEET_HEIGHT);
            if (w.HasValue && h.HasValue) return (w.Value, h.Value);
            return null;
        }

        private static double? GetLengthMm(Element e, BuiltInParameter bip)
        {
            try
            {
                var p = e.get_Parameter(bip);
                // A missing parameter, or one not stored as a double, counts as no size; a zero or
                // negative length below is treated the same way.
                if (p == null || p.StorageType != StorageType.Double) return null;
                double feet = p.AsDouble();
                if (feet <= 0) return null;
                return feet * FeetToMm;
            }
            catch { return null; }
        }
    }
}
