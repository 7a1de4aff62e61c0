using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace AlraDex.ViewFilters.Services
{
    /// <summary>Элементы, скрытые на виде поштучно («Скрыть при просмотре → Элементы»).
    /// Скрытые категории, фильтры и временное скрытие сюда не относятся.</summary>
    public static class HiddenCatalog
    {
        public static List<HiddenRow> OnView(Document doc, View view)
        {
            return ForElements(view, ViewElements.Of(doc, view, null));
        }

        /// <summary>The same, only among the given ids (elements a model change touched).</summary>
        public static List<HiddenRow> ForIds(Document doc, View view, ICollection<ElementId> ids)
        {
            return ForElements(view, ViewElements.Of(doc, view, ids));
        }

        /// <summary>Shows the checked elements on the view again; one no longer hidden is skipped.</summary>
        public static HiddenOpResult Unhide(Document doc, View view, IList<ElementId> ids)
        {
            return ViewElements.Edit<HiddenOpResult>(doc, "AlraDex: показ скрытых элементов", "Revit отменил показ, вид не изменён.", ids, id =>
            {
                Element element = doc.GetElement(id);
                if (element == null || !element.IsHidden(view)) return false;
                view.UnhideElements(new List<ElementId> { id });
                return true;
            });
        }

        private static List<HiddenRow> ForElements(View view, IEnumerable<Element> elements)
        {
            List<HiddenRow> rows = new List<HiddenRow>();
            foreach (Element element in elements)
            {
                bool hidden;
                try { hidden = element.IsHidden(view); }
                catch { continue; }
                // An element owned by the view is one of its annotations.
                if (hidden) rows.Add(new HiddenRow { Id = element.Id, Category = element.Category.Name, Name = element.Name, Annotation = element.OwnerViewId == view.Id });
            }
            rows.Sort(HiddenRow.Order);
            return rows;
        }
    }
}
