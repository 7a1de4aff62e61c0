/*
 * Gives each room group the location of a door that links one of its rooms to a room outside the
 * group. Rooms are first mapped to their groups, and the distinct phases of those rooms are
 * gathered. Then all doors, sorted by UniqueId, are checked phase by phase for their from and to
 * rooms. The first qualifying door claims a group, and groups left unclaimed keep an entry with
 * Found false.
 */
#region Namespaces
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Apartments.Core;
#endregion

namespace ApartmentNumbering
{
    /// <summary>
    /// Для каждой группы помещений находит точку двери, ведущей из неё в другую группу.
    /// </summary>
    public static class RoomConnections
    {
        public static Dictionary<string, RoomPoint> MapRoomPoints(Document doc, IList<RoomGroup> groups)
        {
            // Each valid key gets a not-found entry before any door is examined, so callers can
            // look up every key.
            Dictionary<string, RoomPoint> points = new Dictionary<string, RoomPoint>(StringComparer.CurrentCulture);
            if (doc == null || groups == null)
            {
                return points;
            }

            Dictionary<ElementId, RoomGroup> groupByRoom = new Dictionary<ElementId, RoomGroup>();
            List<Phase> phases = new List<Phase>();
            HashSet<ElementId> phaseIds = new HashSet<ElementId>();

            foreach (RoomGroup group in groups)
            {
                if (group == null || string.IsNullOrEmpty(group.Key))
                {
                    continue;
                }

                // A repeated key replaces the earlier entry, and a room listed in several groups
                // maps to the last group seen.
                points[group.Key] = new RoomPoint();
                foreach (GroupRoom room in group.Rooms)
                {
                    if (room == null || room.Id == null || room.Id == ElementId.InvalidElementId)
                    {
                        continue;
                    }

                    groupByRoom[room.Id] = group;
                    Room revitRoom = doc.GetElement(room.Id) as Room;
                    Phase phase = revitRoom != null ? RoomGeometry.GetRoomPhase(doc, revitRoom) : null;
                    if (phase != null && phaseIds.Add(phase.Id))
                    {
                        phases.Add(phase);
                    }
                }
            }

            if (phases.Count == 0 || groupByRoom.Count == 0)
            {
                return points;
            }

            // Sorting by UniqueId makes the chosen door the same on every run, whatever order the
            // collector returns.
            List<FamilyInstance> doors = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Doors)
                .OfClass(typeof(FamilyInstance))
                .OfType<FamilyInstance>()
                .OrderBy(door => door.UniqueId, StringComparer.Ordinal)
                .ToList();

            HashSet<string> assigned = new HashSet<string>(StringComparer.CurrentCulture);
            foreach (FamilyInstance door in doors)
            {
                // Stops scanning once the number of claims equals the number of keys. Groups that
                // never touch another room keep the loop running through every door.
                if (assigned.Count >= points.Count)
                {
                    break;
                }

                foreach (Phase phase in phases)
                {
                    Room fromRoom = null;
                    Room toRoom = null;
                    try
                    {
                        fromRoom = door.get_FromRoom(phase);
                        toRoom = door.get_ToRoom(phase);
                    }
                    catch
                    {
                    }

                    // A door facing outside has only one room in a given phase, so the next phase
                    // is tried; the first phase with both rooms ends the check for this door.
                    if (fromRoom != null && toRoom != null)
                    {
                        RoomGroup fromGroup;
                        groupByRoom.TryGetValue(fromRoom.Id, out fromGroup);
                        RoomGroup toGroup;
                        groupByRoom.TryGetValue(toRoom.Id, out toGroup);
                        AssignDoorPoint(fromGroup, toGroup, door, assigned, points);
                        AssignDoorPoint(toGroup, fromGroup, door, assigned, points);
                        break;
                    }
                }
            }

            return points;
        }

        private static void AssignDoorPoint(
            RoomGroup group,
            RoomGroup otherGroup,
            FamilyInstance door,
            HashSet<string> assigned,
            Dictionary<string, RoomPoint> points)
        {
            // otherGroup may be null when the neighbouring room belongs to no group, and that
            // still counts as an exit; a door between two rooms of the same group does not.
            if (group == null || ReferenceEquals(group, otherGroup) || string.IsNullOrEmpty(group.Key))
            {
                return;
            }

            if (!assigned.Add(group.Key))
            {
                return;
            }

            LocationPoint location = door.Location as LocationPoint;
            XYZ point = location != null ? location.Point : null;
            if (point == null)
            {
                // Releases the claim so that a later door with a point location can still serve
                // this group.
                assigned.Remove(group.Key);
                return;
            }

            points[group.Key] = new RoomPoint { Point = point, Found = true };
        }

        public class RoomPoint
        {
            public XYZ Point { get; set; }

            public bool Found { get; set; }
        }
    }
}
