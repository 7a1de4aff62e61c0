/*
 * Plain data holders: a record ties a room, a door element id and text together, and a plan
 * gathers element id pairs, a set of touched ids that ignores repeats, door records and two
 * integer counters.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace ApartmentNumbering
{
    public class DoorRecord
    {
        public Room Room { get; set; }
        public ElementId DoorId { get; set; }
        public string Text { get; set; }
    }

    public class DoorVoidPlan
    {
        public List<Tuple<ElementId, ElementId>> Links { get; } = new List<Tuple<ElementId, ElementId>>();

        public HashSet<ElementId> Touched { get; } = new HashSet<ElementId>();

        public List<DoorRecord> DoorsToVoid { get; } = new List<DoorRecord>();

        public int DifferentPurpose { get; set; }

        public int LevelGap { get; set; }
    }
}
