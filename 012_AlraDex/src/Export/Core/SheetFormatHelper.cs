using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using StringResources;
using PaperSize2 = AlraDex.SheetExport.Models.PaperFormat;

namespace Export.Core
{
    /// <summary>
    /// Determination of the paper format of the sheets.
    ///
    /// The size is read from the title block placed on the sheet; if there is
    /// none, the orientation is taken from the outline of the sheet itself.
    /// </summary>
    public static class SheetFormatHelper
    {
        /// <summary>
        /// Revit stores lengths in feet and one foot is exactly 304.8 mm, so a width stored as 2 ft
        /// reads as 609.6 mm.
        /// </summary>
        private const double FeetToMm = 304.8;

        /// <summary>Title block instances grouped by the view that owns them.</summary>
        public static Dictionary<ElementId, List<Element>> GroupByOwnerView(Document doc)
        {
            var result = new Dictionary<ElementId, List<Element>>();

            // Only placed instances are collected; family types have no owner view.
            var all = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType()
                .ToElements();

            foreach (var fi in all)
            {
                var owner = fi.OwnerViewId;
                // A title block with no owning view cannot belong to a sheet, so it is dropped.
                if (owner == null || owner == ElementId.InvalidElementId) continue;

                List<Element> list;
                // Each list keeps collection order, and the first valid non-stop element in it is
                // the one that decides the format.
                if (!result.TryGetValue(owner, out list))
                    result[owner] = list = new List<Element>();
                list.Add(fi);
            }
            return result;
        }

        /// <summary>Splits a keyword list on commas and semicolons.</summary>
        public static List<string> SplitKeywords(string names)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(names)) return result;

            // Empty pieces from ",," or a trailing separator are dropped, and whitespace-only
            // pieces are dropped after Trim. Duplicates are kept, so "A3; ,draft" gives ["A3",
            // "draft"].
            foreach (var part in names.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var name = part.Trim();
                if (name.Length > 0) result.Add(name);
            }
            return result;
        }

        /// <summary>
        /// The family or type name contains one of the stop words.
        /// </summary>
        private static bool IsExcludedType(Element e, IList<string> names)
        {
            // With no stop list, nothing is excluded.
            if (names == null || names.Count == 0) return false;
            if (!IsValid(e)) return false;

            string family = null;
            string typeName = null;
            // If reading the type throws, the names read so far are kept and matching runs on
            // them.
            try
            {
                var inst = e as FamilyInstance;
                var symbol = inst != null ? inst.Symbol : null;
                family = symbol?.FamilyName;
                typeName = symbol?.Name;
                // Elements that are not family instances, or symbols without a name, fall back to
                // the element's own name. The family name then stays null.
                if (string.IsNullOrEmpty(typeName)) typeName = e.Name;
            }
            catch { /* no type */ }

            // Matching is by substring and ignores case, so the stop word "logo" excludes a type
            // named "Sheet_LOGO_A1".
            foreach (var n in names)
            {
                if (!string.IsNullOrEmpty(family) &&
                    family.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (!string.IsNullOrEmpty(typeName) &&
                    typeName.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// The element that determines the paper format of the sheet.
        /// Elements of the stop types are skipped; if all of them are stop types,
        /// the first valid one is returned.
        /// </summary>
        public static Element FindMatchingElement(ElementId sheetId,
            IDictionary<ElementId, List<Element>> groupsByOwner, IList<string> excludedTypes)
        {
            List<Element> evs = null;
            if (sheetId != null && groupsByOwner != null)
                groupsByOwner.TryGetValue(sheetId, out evs);
            // A null sheet id, a null map or a sheet without title blocks gives null.
            if (evs == null) return null;

            Element fallback = null;
            foreach (var e in evs)
            {
                if (!IsValid(e)) continue;
                // This keeps the first valid element, so a sheet whose title blocks are all stop
                // types still yields one.
                if (fallback == null) fallback = e; // at least a stop element, if any
                if (!IsExcludedType(e, excludedTypes)) return e;
            }
            return fallback;
        }

        /// <summary>
        /// Fills in the format, dimensions and orientation of the sheet.
        /// </summary>
        public static void DetectSheetFormat(SheetItem info,
            IDictionary<ElementId, List<Element>> groupsByOwner,
            IList<string> excludedTypes = null, double toleranceMm = 5.0)
        {
            // Unlike FindMatchingElement there is no fallback here. When every valid title block
            // is a stop type, the sheet is flagged for manual choice instead of being measured.
            List<Element> evs;
            if (info.Id != null && groupsByOwner != null)
                groupsByOwner.TryGetValue(info.Id, out evs);
            else
                evs = null;

            Element mark = null;
            bool covered = false;
            int fitting = 0;

            if (evs != null)
            {
                foreach (var e in evs)
                {
                    if (!IsValid(e)) continue;
                    fitting++;
                    if (!IsExcludedType(e, excludedTypes)) { mark = e; break; }
                }
                // This is true only if at least one valid title block existed and all of them were
                // excluded. An empty or all-invalid list leaves mark null, which leads to the
                // no-size branch.
                covered = fitting > 0 && mark == null;
            }

            // Everything is reset first, so values from an earlier detection never survive an
            // early return.
            info.Orientation = PageOrientation.Portrait;
            info.OrientationText = string.Empty;
            info.WidthMm = 0;
            info.HeightMm = 0;
            info.IsoFormat = null;

            // Every title block on the sheet matched the stop list.
            if (covered)
            {
                info.DetectedFormat = StringPool.GetString289();
                info.NeedsManual = true;
                // The format stays manual, but the orientation can still come from the sheet
                // outline.
                StampSheetOrientation(info);
                return;
            }

            var size = GetSize(mark);
            if (!size.HasValue)  // no title block or no dimensions - nothing to determine
            {
                info.DetectedFormat = StringPool.GetString290();
                info.NeedsManual = true;
                StampSheetOrientation(info);
                return;
            }

            // Width, height and toleranceMm are all in millimetres here.
            var iso = PaperSize2.Match(size.Value.Width, size.Value.Height, out var orientation, toleranceMm);

            info.Orientation = orientation;
            // Values are rounded to whole millimetres for display only; the unrounded ones were
            // used above.
            info.WidthMm = Math.Round(size.Value.Width);
            info.HeightMm = Math.Round(size.Value.Height);
            info.OrientationText = SheetFormats.OrientationLabel(orientation);

            if (iso != null)
            {
                info.DetectedFormat = SheetFormats.PaperLabel(iso, orientation);
                info.IsoFormat = iso.Name;
                info.NeedsManual = false;
                return;
            }

            // For a size with no matching paper, the label shows the raw dimensions and the sheet
            // still needs a manual format.
            info.DetectedFormat = SheetFormats.DimensionsLabel(size.Value.Width, size.Value.Height);
            info.NeedsManual = true;
        }

        /// <summary>
        /// Orientation taken from the outline of the sheet when no title block size is available.
        /// </summary>
        private static void StampSheetOrientation(SheetItem info)
        {
            try
            {
                var sheet = info.Sheet;
                if (sheet == null || !sheet.IsValidObject) return;

                var outline = sheet.Outline;
                if (outline == null) return;

                // The outline is in sheet UV coordinates: width is the U extent and height is the
                // V extent. A null result keeps the portrait default.
                var oriented = SheetFormats.OrientationOf(
                    outline.Max.U - outline.Min.U,
                    outline.Max.V - outline.Min.V);
                if (oriented == null) return;

                info.Orientation = oriented.Value;
                info.OrientationText = SheetFormats.OrientationLabel(oriented.Value);
            }
            catch { /* sheet without Outline: keep the values as is */ }
        }

        private static bool IsValid(Element element)
        {
            // Any exception from the check counts as invalid.
            try { return element != null && element.IsValidObject; }
            catch { return false; }
        }

        /// <summary>
        /// Sheet dimensions in millimetres from the SHEET_WIDTH/SHEET_HEIGHT parameters of the element.
        /// </summary>
        private static (double Width, double Height)? GetSize(Element element)
        {
            if (element == null) return null;

            var w = ParameterMm(element, BuiltInParameter.SHEET_WIDTH);
            var h = ParameterMm(element, BuiltInParameter.SHEET_HEIGHT);

            // Both dimensions must be present; if one is missing, there is no size at all.
            if (w.HasValue && h.HasValue) return (w.Value, h.Value);
            return null;
        }

        private static double? ParameterMm(Element element, BuiltInParameter bip)
        {
            Parameter p;
            try { p = element.get_Parameter(bip); }
            catch { return null; }

            // Only double-stored parameters are read as lengths; any other storage type counts as
            // missing.
            if (p == null || p.StorageType != StorageType.Double) return null;

            var feet = p.AsDouble();
            // A zero or negative length counts as missing, so such a title block ends in the
            // manual branch.
            if (feet <= 0) return null;

            return feet * FeetToMm;
        }
    }
}
