/*
 * Turns elements on the exported sheets, and on the views placed on them, to black projection and
 * cut lines for the length of an export, while excepted elements stay in colour. Apply opens a
 * transaction group, applies and commits one override transaction inside it, then hands the
 * still-open group to the scope. Dispose rolls the group back, so the overrides exist only between
 * Apply returning and Dispose. Problems with single sheets, views or elements become Warnings
 * rather than exceptions; a failed commit rolls the group back and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core;
using AlraDex.SheetExport.Models;
using SheetItem = Export.Core.SheetItem;

namespace AlraDex.SheetExport.Services
{
    /// <summary>
    /// Черно-белая печать с исключениями: на видах всех выгружаемых листов элементы
    /// перекрашиваются в черный (линии проекций и разрезов), а исключенные остаются ЦВЕТНЫМИ.
    ///
    /// Перекраска НЕ коммитится в модель: она идет в группе транзакций, которая
    /// откатывается при закрытии scope (это лишь режим вывода).
    /// </summary>
    public sealed class BwColorExceptionScope : IDisposable
    {
        public List<string> Warnings { get; } = new List<string>();

        /// <summary>
        /// Open from Apply until Dispose; rolling it back undoes the committed override
        /// transaction.
        /// </summary>
        private readonly TransactionGroup _group;
        private bool _disposed;

        private BwColorExceptionScope(TransactionGroup group)
        {
            _group = group;
        }

        public static BwColorExceptionScope Apply(Document doc, IEnumerable<SheetItem> sheets, ExportSettings s)
        {
            var warnings = new List<string>();
            // The group is opened before the try block so that any failure inside it can be undone
            // by rolling the group back.
            TransactionGroup group = ApiContext.BeginGroup(doc, "AlraDex: ЧБ с исключениями");
            try
            {
                // 1) Перекрасить все черные элементы на выгружаемых листах.
                using (Transaction tx = ApiContext.Begin(doc, "ЧБ override"))
                {
                    // One settings object serves every element; only projection and cut line
                    // colours are set, and the other fields keep their new-object defaults.
                    var ogs = new OverrideGraphicSettings();
                    var black = new Color(0, 0, 0);
                    ogs.SetProjectionLineColor(black);
                    ogs.SetCutLineColor(black);

                    List<string> names = ParseNames(s.BwColorExceptionNames);
                    // Null when the raster category is not found; IsException then never keeps
                    // rasters in colour.
                    ElementId rasterCatId = Category.GetCategory(doc, BuiltInCategory.OST_RasterImages)?.Id;

                    // Shared by all sheets, so a view placed on two sheets is recoloured once and
                    // its warnings appear only under the first sheet.
                    var overridden = new HashSet<ElementId>();
                    foreach (SheetItem ds in sheets)
                    {
                        Autodesk.Revit.DB.ViewSheet rs = ds.Sheet;
                        // The sheet itself is listed so elements drawn directly on it are
                        // recoloured too; if reading placed views fails, only the sheet is
                        // processed.
                        var viewIds = new List<ElementId> { rs.Id };
                        try { viewIds.AddRange(rs.GetAllPlacedViews()); }
                        catch (Exception x)
                        {
                            warnings.Add($"{ds.SheetNumber}: виды листа не прочитаны, они останутся цветными. {RevitErrors.Explain(x)}");
                        }

                        foreach (ElementId vid in viewIds.Distinct())
                        {
                            if (!overridden.Add(vid)) continue;
                            var view = doc.GetElement(vid) as View;
                            if (view == null) continue;

                            // Вид, запрещающий переопределение графики, пропускается и
                            // попадает в предупреждения.
                            if (!view.AreGraphicsOverridesAllowed())
                            {
                                warnings.Add($"{ds.SheetNumber}: вид «{view.Name}» запрещает переопределение графики, он останется цветным.");
                                continue;
                            }
                            // Per view: refused counts elements whose override threw, and sample
                            // keeps the first error text for the warning.
                            int refused = 0;
                            string sample = null;
                            foreach (Element el in new FilteredElementCollector(doc, vid).WhereElementIsNotElementType())
                            {
                                // Elements without a category and annotation elements are never
                                // recoloured.
                                if (el.Category == null || el.Category.CategoryType == CategoryType.Annotation) continue;
                                if (IsException(doc, el, s, names, rasterCatId)) continue;
                                // Сбой одного элемента не срывает выгрузку; первая причина
                                // попадает в предупреждение.
                                try { view.SetElementOverrides(el.Id, ogs); }
                                catch (Exception x) { refused++; if (sample == null) sample = RevitErrors.Explain(x); }
                            }
                            if (refused > 0)
                                warnings.Add($"{ds.SheetNumber}: на виде «{view.Name}» не перекрашено элементов: {refused}, они останутся цветными. {sample}");
                        }
                    }
                    string why;
                    // A commit failure throws into the outer catch, which rolls the group back and
                    // rethrows the exception.
                    if (!ApiContext.Commit(tx, out why))
                        throw new InvalidOperationException(ApiContext.RolledBack("Revit отменил перекраску.", why));
                }
            }
            catch
            {
                try { group.RollBack(); } catch { }
                throw;
            }

            // The group reaches the scope only on success; from here on, Dispose owns it.
            var scope = new BwColorExceptionScope(group);
            scope.Warnings.AddRange(warnings);
            return scope;
        }

        /// <summary>
        /// Keeps an element in colour if it is a raster and BwKeepRasterColor is on, or if any
        /// listed name occurs, ignoring case, in its own name, its type name or its family name.
        /// Example: names ["Red"] match a type named "Wall-red 200". An exception while reading
        /// counts as no match, so the element is recoloured.
        /// </summary>
        private static bool IsException(Document doc, Element el, ExportSettings s, List<string> names, ElementId rasterCatId)
        {
            try
            {
                // Растровые объекты остаются цветными, если это включено в настройках.
                Category cat = el.Category;
                if (s.BwKeepRasterColor && cat != null && rasterCatId != null && cat.Id == rasterCatId)
                    return true;

                if (names.Count == 0) return false;
                string name = el.Name ?? string.Empty;
                if (names.Any(n => name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0))
                    return true;
                // Elements without a type skip the type and family checks; the family check
                // applies only to FamilySymbol types.
                ElementId typeId = el.GetTypeId();
                if (typeId != ElementId.InvalidElementId)
                {
                    Element type = doc.GetElement(typeId);
                    string typeName = type?.Name ?? string.Empty;
                    if (names.Any(n => typeName.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0))
                        return true;
                    string famName = (type as FamilySymbol)?.Family?.Name ?? string.Empty;
                    if (names.Any(n => famName.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0))
                        return true;
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Splits on commas, trims, and drops empty parts: " Red, ,Blue " gives ["Red", "Blue"],
        /// and null gives an empty list.
        /// </summary>
        private static List<string> ParseNames(string csv)
        {
            return (csv ?? string.Empty)
                .Split(',')
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .ToList();
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Перекраска — только вывод: группа откатывается, сбои отката и освобождения
            // не мешают Dispose.
            try { _group.RollBack(); } catch { }
            try { _group.Dispose(); } catch { }
        }
    }
}
