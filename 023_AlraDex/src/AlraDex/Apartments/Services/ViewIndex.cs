using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Read model of the apartment views: floor plans by name and by the
    /// apartment link stored on them.
    /// </summary>
    internal sealed class ViewIndex
    {
        /// <summary>
        /// Link keys compare ordinally, so apartment values that differ only in case stay separate
        /// apartments.
        /// </summary>
        private readonly Dictionary<string, List<ViewPlan>> _linked = new Dictionary<string, List<ViewPlan>>(StringComparer.Ordinal);
        /// <summary>
        /// Name lookup ignores case by the current culture, so "Plan 1" and "PLAN 1" fall into one
        /// list.
        /// </summary>
        private readonly Dictionary<string, List<ViewPlan>> _named = new Dictionary<string, List<ViewPlan>>(StringComparer.CurrentCultureIgnoreCase);
        private readonly Dictionary<ElementId, ViewMark.Data> _marks = new Dictionary<ElementId, ViewMark.Data>();
        private readonly List<ElementId> _ids = new List<ElementId>();

        public IList<ElementId> Ids { get { return _ids; } }

        /// <summary>
        /// Reads every floor plan of the document, ordered by id, and indexes it
        /// by its name and, when it carries a link, by the link and its level.
        /// </summary>
        public static ViewIndex Read(Document doc)
        {
            var index = new ViewIndex();
            // Ordering by id keeps each list in a stable order from run to run, whatever order the
            // document returns.
            foreach (var view in ApartmentViewService.FloorPlans(doc).OrderBy(v => Core.Elements.ElementIds.Number(v.Id)))
            {
                index._ids.Add(view.Id);
                var name = (view.Name ?? string.Empty).Trim();
                List<ViewPlan> others;
                // Several plans can share a name, so each name maps to a list rather than to one
                // plan.
                if (!index._named.TryGetValue(name, out others)) index._named[name] = others = new List<ViewPlan>();
                others.Add(view);
                ViewMark.Data mark = ViewMark.Get(view);
                if (mark != null)
                {
                    index._marks[view.Id] = mark;
                    ElementId levelId = null;
                    // A plan without a generated level gives no link key; any failure reading the
                    // level is swallowed so one view cannot stop the whole read.
                    try { levelId = view.GenLevel != null ? view.GenLevel.Id : null; }
                    catch { }
                    if (levelId != null)
                    {
                        // The level comes from the plan itself, not the level name stored in the
                        // mark, so renaming a level keeps the link.
                        string key = Key(mark.IdParameter, mark.Value, levelId);
                        if (!index._linked.TryGetValue(key, out others)) index._linked[key] = others = new List<ViewPlan>();
                        others.Add(view);
                    }
                }
            }
            return index;
        }

        private static string Key(string parameter, string value, ElementId levelId)
        {
            // Example: parameter "Apt", value "12" and a level id give "Apt|12|" followed by that
            // id's text. A value holding "|" could collide with another key.
            return (parameter ?? string.Empty) + "|" + (value ?? string.Empty) + "|" + Core.Elements.ElementIds.Text(levelId);
        }

        /// <summary>
        /// Plans linked to the apartment on the given level.
        /// </summary>
        public List<ViewPlan> Linked(string parameter, string value, ElementId levelId)
        {
            List<ViewPlan> plans;
            // A miss returns a new empty list, never null; a hit returns the indexed list itself,
            // so changes to it alter the index.
            return _linked.TryGetValue(Key(parameter, value, levelId), out plans)
                ? plans
                : new List<ViewPlan>();
        }

        /// <summary>
        /// Plans whose trimmed name matches the given name, ignoring case.
        /// </summary>
        public List<ViewPlan> Named(string name)
        {
            List<ViewPlan> plans;
            // The name is trimmed as in Read, so surrounding spaces never prevent a match.
            return _named.TryGetValue((name ?? string.Empty).Trim(), out plans)
                ? plans
                : new List<ViewPlan>();
        }

        /// <summary>
        /// The link stored on a plan, or null.
        /// </summary>
        public ViewMark.Data MarkOf(ViewPlan view)
        {
            ViewMark.Data mark;
            return view != null && _marks.TryGetValue(view.Id, out mark) ? mark : null;
        }
    }
}
