using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using CopyKindId = CopyBetween.Core.ElementCategory;

namespace AlraDex.CopyBetween.Models
{
    /// <summary>
    /// One kind of named item that can be copied between models, and how to find it in a model.
    /// </summary>
    public class CopyKind
    {
        /// <summary>The order here is the order shown to the user; the window starts on the first.</summary>
        public static readonly CopyKind[] All =
        {
            new CopyKind(CopyKindId.Legends, "Легенды", OfClass(typeof(View)), e => IsView(e, ViewType.Legend)),
            new CopyKind(CopyKindId.Schedules, "Спецификации", OfClass(typeof(ViewSchedule)), e => !((View)e).IsTemplate),
            new CopyKind(CopyKindId.DraftingViews, "Чертёжные виды", OfClass(typeof(View)), e => IsView(e, ViewType.DraftingView)),
            new CopyKind(CopyKindId.ViewTemplates, "Шаблоны видов", OfClass(typeof(View)), e => ((View)e).IsTemplate),
            new CopyKind(CopyKindId.ViewFilters, "Фильтры видов", OfClass(typeof(ParameterFilterElement)), null),
            // Scope boxes are the instances of the volume-of-interest category.
            new CopyKind(CopyKindId.ScopeBoxes, "Области видимости",
                () => new LogicalAndFilter(new ElementCategoryFilter(BuiltInCategory.OST_VolumeOfInterest), new ElementIsElementTypeFilter(true)), null),
            new CopyKind(CopyKindId.Materials, "Материалы", OfClass(typeof(Material)), null),
            // Title blocks are the types of the title block category; each row shows its family.
            new CopyKind(CopyKindId.TitleBlocks, "Основные надписи",
                () => new LogicalAndFilter(new ElementCategoryFilter(BuiltInCategory.OST_TitleBlocks), new ElementIsElementTypeFilter()), null),
            new CopyKind(CopyKindId.Sheets, "Листы", OfClass(typeof(ViewSheet)), null)
            {
                Caveat = "Переносится сам лист: виды и спецификации, размещённые на нём, не копируются."
            },
        };

        private readonly Func<ElementFilter> _filter;
        private readonly Func<Element, bool> _keep;

        private CopyKind(CopyKindId id, string title, Func<ElementFilter> filter, Func<Element, bool> keep)
        {
            Id = id;
            Title = title;
            _filter = filter;
            _keep = keep ?? (_ => true);
        }

        public CopyKindId Id { get; }
        public string Title { get; }

        /// <summary>A note shown under the kind list, or null when the kind needs none.</summary>
        public string Caveat { get; private set; }

        /// <summary>Rows of this kind show their family's name, so a family change can alter them.</summary>
        public bool ShowsFamily { get { return Id == CopyKindId.TitleBlocks; } }

        public IEnumerable<Element> Collect(Document doc)
        {
            return new FilteredElementCollector(doc).WherePasses(_filter()).Where(e => e != null && _keep(e));
        }

        /// <summary>
        /// The given ids that are of this kind in the document; deleted ids and ids of other kinds drop away.
        /// </summary>
        public List<Element> Matching(Document doc, List<ElementId> ids)
        {
            var result = new List<Element>();
            if (doc == null || ids == null) return result;
            var filter = _filter();
            foreach (var id in ids)
            {
                // A deleted or invalid id may throw; it is left out like any other mismatch.
                try
                {
                    var e = filter.PassesFilter(doc, id) ? doc.GetElement(id) : null;
                    if (e != null && _keep(e)) result.Add(e);
                }
                catch { }
            }
            return result;
        }

        public override string ToString() { return Title; }

        private static Func<ElementFilter> OfClass(Type type) { return () => new ElementClassFilter(type); }

        private static bool IsView(Element e, ViewType type)
        {
            var view = (View)e;
            return !view.IsTemplate && view.ViewType == type;
        }
    }
}
