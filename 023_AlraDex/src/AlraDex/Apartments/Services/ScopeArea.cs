using System;
using System.Collections.Generic;
using AlraDex.Apartments.Models;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace AlraDex.Apartments.Services
{
    // The area an apartment command works over.
    public sealed class ScopeArea
    {
        public WorkScope Scope { get; internal set; }
        public ElementId Level { get; internal set; }

        // Selected rooms.
        readonly HashSet<ElementId> _seeds = new HashSet<ElementId>();

        public IList<ElementId> Seeds { get; } = new List<ElementId>();

        // A filter and the names of the parameters it uses.
        public Func<Room, bool> Filter { get; internal set; }
        public IList<string> FilterParameters { get; internal set; } = new List<string>();

        /// <summary>
        /// The active view scope has no level.
        /// </summary>
        public bool NoLevel { get { return Scope == WorkScope.ActiveView && Level == null; } }

        internal void AddSeed(ElementId id)
        {
            if (id == null) return;
            if (_seeds.Add(id))
            {
                Seeds.Add(id);
            }
        }

        public bool Holds(Room room)
        {
            if (room == null) return false;

            switch (Scope)
            {
                case WorkScope.ActiveView:
                    // With no level in the active view, no room is held; NoLevel reports this.
                    return Level != null && ApartmentScope.LevelIdOf(room) == Level;

                case WorkScope.Selection:
                    // Rooms in scope are matched by element id.
                    return _seeds.Contains(room.Id);

                // Project scope and any other value hold every room.
                default:
                    return true;
            }
        }

        /// <summary>
        /// Whether the room passes the filter; without a filter every room does.
        /// </summary>
        public bool Passes(Room room)
        {
            return Filter == null || Filter(room);
        }

        public bool FilterUses(IEnumerable<string> parameters)
        {
            // Without recorded parameter names the filter counts as using none, even when one is
            // set.
            if (Filter == null || parameters == null || FilterParameters.Count == 0)
            {
                return false;
            }
            foreach (string raw in parameters)
            {
                string name = (raw ?? string.Empty).Trim();
                if (name.Length == 0) continue;
                // Names are trimmed and compared case-insensitively; blank names are skipped.
                if (FilterParameters.Any(p => string.Equals(p, name, StringComparison.CurrentCultureIgnoreCase)))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
