using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace AlraDex.Apartments.Services
{
    /// <summary>One door found by the connectivity pass, with the room it belongs to.</summary>
    public class VoidDoor
    {
        public Room Room { get; set; }
        public ElementId DoorId { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// What the connectivity pass found in one run.
    /// </summary>
    public class Connectivity
    {
        // Pairs of linked rooms.
        public List<System.Tuple<ElementId, ElementId>> Links { get; } = new List<System.Tuple<ElementId, ElementId>>();

        /// <summary>
        /// Doors the pass marks to be voided, each with the room it belongs to.
        /// </summary>
        public List<VoidDoor> DoorsToVoid { get; } = new List<VoidDoor>();

        /// <summary>
        /// A count kept across the run rather than a list of the rooms concerned.
        /// </summary>
        public int DifferentPurpose { get; set; }

        public int LevelGap { get; set; }

        /// <summary>
        /// A set, so an element met more than once in a run is recorded only once.
        /// </summary>
        public HashSet<ElementId> Touched { get; } = new HashSet<ElementId>();
    }
}
