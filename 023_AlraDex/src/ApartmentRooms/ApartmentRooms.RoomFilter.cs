/*
 * Holds the room scope and an optional predicate, and answers three membership questions.
 * MatchesScope tests a room against Scope alone, PassesFilter applies the predicate, and
 * HasMatchingParameter reports whether any given parameter name is one listed in FilterParameters.
 * Ids arrive through AddSeed, which fills both the public Seeds list and the private set that
 * MatchesScope checks for the Selection scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace ApartmentRooms
{
    public sealed class RoomFilter
    {
        /// <summary>
        /// When this holds, MatchesScope rejects every room.
        /// </summary>
        public bool NoLevel => Scope == X.ActiveView && Level == null;

        private readonly HashSet<ElementId> _seeds = new HashSet<ElementId>();
        public IList<ElementId> Seeds { get; } = new List<ElementId>();
        public X Scope { get; internal set; }
        public ElementId Level { get; internal set; }
        public Func<Room, bool> Filter { get; internal set; }
        public IList<string> FilterParameters { get; internal set; } = new List<string>();

        internal void AddSeed(ElementId id)
        {
            // The same element may be added more than once; Seeds keeps each id only once.
            if (id != null && _seeds.Add(id)) Seeds.Add(id);
        }

        /// <summary>Membership from Scope and level/selection only. No Location/Area filtering and no user predicate here.</summary>
        public bool MatchesScope(Room r)
        {
            if (r == null) return false;
            switch (Scope)
            {
                case X.ActiveView:
                    return Level != null && RoomSelector2.GetRoomLevelId(r) == Level;
                case X.Selection:
                    return _seeds.Contains(r.Id);
                default:
                    // Any other scope accepts every room.
                    return true;
            }
        }

        public bool PassesFilter(Room r) => Filter == null || Filter(r);

        public bool HasMatchingParameter(IEnumerable<string> parameters)
        {
            // Returns false when there is no predicate or no listed names. Names are trimmed and
            // compared case-insensitively under the current culture.
            if (Filter == null || parameters == null || FilterParameters.Count == 0) return false;
            foreach (var raw in parameters)
            {
                var parameter = (raw ?? string.Empty).Trim();
                if (parameter.Length > 0 && FilterParameters.Any(name =>
                        string.Equals(name, parameter, StringComparison.CurrentCultureIgnoreCase)))
                    return true;
            }
            return false;
        }
    }
}
