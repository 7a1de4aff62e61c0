using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core;

namespace AlraDex.ViewFilters.Services
{
    /// <summary>Элементы с личными переопределениями графики на виде («Переопределить в
    /// виде → Элемент») и что у каждого переопределено.</summary>
    public static class OverrideCatalog
    {
        /// <summary>Every element of the view that has an override of its own.</summary>
        public static List<OverrideRow> OnView(Document doc, View view)
        {
            return ForElements(view, ViewElements.Of(doc, view, null));
        }

        /// <summary>The same, only among the given ids (elements a model change touched).</summary>
        public static List<OverrideRow> ForIds(Document doc, View view, ICollection<ElementId> ids)
        {
            return ForElements(view, ViewElements.Of(doc, view, ids));
        }

        /// <summary>Takes the overrides off the checked elements; an element that has none is
        /// skipped, one that fails is rolled back and counted.</summary>
        public static OverrideOpResult Reset(Document doc, View view, IList<ElementId> ids)
        {
            return ViewElements.Edit<OverrideOpResult>(doc, "AlraDex: сброс переопределений", "Revit отменил сброс, вид не изменён.", ids, id =>
            {
                if (doc.GetElement(id) == null || What(view.GetElementOverrides(id)).Length == 0) return false;
                view.SetElementOverrides(id, new OverrideGraphicSettings());
                return true;
            });
        }

        /// <summary>Что переопределено, словами через запятую; пусто, если ничего.</summary>
        public static string What(OverrideGraphicSettings o)
        {
            List<string> names = new List<string>();
            if (Set(o.ProjectionLineColor) || Set(o.CutLineColor)) names.Add("цвет линий");
            if (Set(o.ProjectionLinePatternId) || Set(o.CutLinePatternId)) names.Add("образец линий");
            if (o.ProjectionLineWeight != OverrideGraphicSettings.InvalidPenNumber || o.CutLineWeight != OverrideGraphicSettings.InvalidPenNumber) names.Add("вес линий");
            if (Set(o.SurfaceForegroundPatternId) || Set(o.SurfaceBackgroundPatternId) || Set(o.CutForegroundPatternId) || Set(o.CutBackgroundPatternId)
                || Set(o.SurfaceForegroundPatternColor) || Set(o.SurfaceBackgroundPatternColor) || Set(o.CutForegroundPatternColor) || Set(o.CutBackgroundPatternColor)
                || !o.IsSurfaceForegroundPatternVisible || !o.IsSurfaceBackgroundPatternVisible || !o.IsCutForegroundPatternVisible || !o.IsCutBackgroundPatternVisible)
                names.Add("штриховка");
            if (o.Halftone) names.Add("полутон");
            if (o.Transparency > 0) names.Add("прозрачность");
            if (o.DetailLevel != ViewDetailLevel.Undefined) names.Add("детализация");
            return string.Join(", ", names);
        }

        private static List<OverrideRow> ForElements(View view, IEnumerable<Element> elements)
        {
            List<OverrideRow> rows = new List<OverrideRow>();
            foreach (Element element in elements)
            {
                string what;
                // An element the view cannot answer for is left out rather than failing the list.
                try { what = What(view.GetElementOverrides(element.Id)); }
                catch { continue; }
                if (what.Length > 0) rows.Add(new OverrideRow { Id = element.Id, Category = element.Category.Name, Name = element.Name, What = what });
            }
            rows.Sort(OverrideRow.Order);
            return rows;
        }

        private static bool Set(Color color) { return color != null && color.IsValid; }
        private static bool Set(ElementId id) { return id != null && id != ElementId.InvalidElementId; }
    }

    public class OverrideRow
    {
        public ElementId Id { get; set; }
        public string Category { get; set; }
        public string Name { get; set; }
        /// <summary>Что переопределено: «цвет линий, полутон».</summary>
        public string What { get; set; }
        public string Display { get { return (string.IsNullOrEmpty(Category) ? string.Empty : Category + " · ") + Name; } }
        public override string ToString() { return Display; }
        public static int Order(OverrideRow first, OverrideRow second)
        {
            return ListOrder.Compare(first.Category, first.Name, second.Category, second.Name);
        }
    }

    /// <summary>The counts of a reset, as those of an unhide.</summary>
    public class OverrideOpResult : HiddenOpResult
    {
    }

    /// <summary>What the overrides and hidden-elements lists share: the elements a view can
    /// hold, and an edit of them element by element.</summary>
    internal static class ViewElements
    {
        /// <summary>Elements with a category that are not types and belong to no other view;
        /// all of the document's, or only those of <paramref name="ids"/>.</summary>
        internal static IEnumerable<Element> Of(Document doc, View view, ICollection<ElementId> ids)
        {
            if (doc == null || view == null) return Enumerable.Empty<Element>();
            FilteredElementCollector collector = ids == null ? new FilteredElementCollector(doc) : new FilteredElementCollector(doc, ids);
            return collector.WhereElementIsNotElementType().Where(e => e.Category != null
                && (e.OwnerViewId == null || e.OwnerViewId == ElementId.InvalidElementId || e.OwnerViewId == view.Id)).ToList();
        }

        /// <summary>
        /// Each id runs in its own subtransaction: <paramref name="edit"/> returns false for an
        /// element to skip, and one that throws is rolled back and counted as skipped.
        /// </summary>
        internal static T Edit<T>(Document doc, string title, string rolledBack, IList<ElementId> ids, Func<ElementId, bool> edit) where T : HiddenOpResult, new()
        {
            T result = new T();
            if (doc == null || ids == null || ids.Count == 0) return result;
            using (Transaction trans = ApiContext.Begin(doc, title))
            {
                foreach (ElementId id in ids)
                {
                    using (SubTransaction sub = new SubTransaction(doc))
                    {
                        sub.Start();
                        try
                        {
                            if (!edit(id)) { sub.RollBack(); result.Skipped++; continue; }
                            sub.Commit();
                            result.Done++;
                        }
                        catch (Exception ex)
                        {
                            try { sub.RollBack(); } catch { }
                            result.Skipped++;
                            // At most ten failure lines are kept so the message stays readable.
                            if (result.Failures.Count < 10) result.Failures.Add(RevitErrors.Line("Элемент " + id, ex));
                        }
                    }
                }
                string failed;
                if (!ApiContext.Commit(trans, out failed))
                {
                    T refused = new T();
                    refused.Failures.Add(ApiContext.RolledBack(rolledBack, failed));
                    return refused;
                }
            }
            return result;
        }
    }
}
