/*
 * Builds lookups over the document's plan views, visited in ascending element id order: by trimmed
 * name with culture-aware case-insensitive matching, by stored mark per view id, and by a
 * composite key of mark parameter, mark value and the view's generating level id. Marks come from
 * ApartmentViewStorage.ReadMark, so views without a usable mark appear only in the name lookup and
 * Ids. Each lookup returns the stored list itself, or a new empty list when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Apartments.Core;

namespace ApartmentNumbering
{
    /// <summary>
    /// Индекс планов: по имени вида (без учёта регистра) и по отметке
    /// вида — имени параметра-идентификатора группы, значению ключа и уровню.
    /// </summary>
    internal sealed partial class ViewPlanIndex
    {
        /// <summary>
        /// The ordinal comparer means mark keys match only with exact case, unlike the name lookup
        /// below.
        /// </summary>
        private readonly Dictionary<string, List<ViewPlan>> _linked =
            new Dictionary<string, List<ViewPlan>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<ViewPlan>> _named =
            new Dictionary<string, List<ViewPlan>>(StringComparer.CurrentCultureIgnoreCase);
        private readonly Dictionary<ElementId, ApartmentViewStorage.ViewMark> _marks = new Dictionary<ElementId, ApartmentViewStorage.ViewMark>();
        private readonly List<ElementId> _ids = new List<ElementId>();

        public IList<ElementId> Ids { get { return _ids; } }

        public static ViewPlanIndex Build(Document doc)
        {
            ViewPlanIndex map = new ViewPlanIndex();
            // Sorting by id fixes the order of views inside every list, so callers that take the
            // first match get the same view on each build.
            foreach (ViewPlan view in Views.EachPlanViews(doc).OrderBy(v => v.Id.LongIdValue()))
            {
                map._ids.Add(view.Id);

                string name = (view.Name ?? string.Empty).Trim();
                List<ViewPlan> bag;
                // For example, names " Plan 1 " and "plan 1" fall into one list after trimming and
                // case-insensitive comparison.
                if (!map._named.TryGetValue(name, out bag)) map._named[name] = bag = new List<ViewPlan>();
                bag.Add(view);

                ApartmentViewStorage.ViewMark tie = ApartmentViewStorage.ReadMark(view);
                if (tie != null)
                {
                    map._marks[view.Id] = tie;

                    ElementId level = null;
                    // The link key uses the view's own level id, not the level name stored in the
                    // mark; a marked view whose level can't be read stays findable through GetMark
                    // but not through GetLinked.
                    try { level = view.GenLevel != null ? view.GenLevel.Id : null; } catch { }
                    if (level != null)
                    {
                        string key = Key(tie.IdParameter, tie.Value, level);
                        if (!map._linked.TryGetValue(key, out bag))
                            map._linked[key] = bag = new List<ViewPlan>();
                        bag.Add(view);
                    }
                }
            }
            return map;
        }

        public List<ViewPlan> GetLinked(string idParameter, string value, ElementId levelId)
        {
            List<ViewPlan> bag;
            // The returned list is the one held by the index, so adding to it changes later
            // results; the fallback is a new list on each call.
            return _linked.TryGetValue(Key(idParameter, value, levelId), out bag) ? bag : new List<ViewPlan>();
        }

        public List<ViewPlan> GetNamed(string name)
        {
            List<ViewPlan> bag;
            // The name is trimmed the same way as in Build, so lookups ignore surrounding spaces.
            return _named.TryGetValue((name ?? string.Empty).Trim(), out bag) ? bag : new List<ViewPlan>();
        }

        public ApartmentViewStorage.ViewMark GetMark(ViewPlan view)
        {
            ApartmentViewStorage.ViewMark tie;
            return view != null && _marks.TryGetValue(view.Id, out tie) ? tie : null;
        }
    }
}
