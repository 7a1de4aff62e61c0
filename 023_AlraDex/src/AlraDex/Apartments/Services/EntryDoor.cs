using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Apartments.Models;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Links apartments to their entry doors by matching each door's FromRoom/ToRoom
    /// in the rooms' phases against the apartment's room ids. A door that joins a room
    /// of one apartment to a room outside it is claimed once per apartment, in UniqueId order.
    /// </summary>
    public static class EntryDoor
    {
        /// <summary>Result per apartment key. <see cref="Found"/> is false when nothing linked.</summary>
        public class Result
        {
            public XYZ? Point { get; set; }
            public bool Found { get; set; }
        }

        /// <summary>
        /// Build the apartment-key → entry map in one pass over the door instances.
        /// Every apartment with a key gets an entry; unlinked ones have <see cref="Result.Found"/> false.
        /// </summary>
        public static Dictionary<string, Result> Find(Document doc, IList<ApartmentEntry> apartments)
        {
            var result = new Dictionary<string, Result>(System.StringComparer.CurrentCulture);
            if (doc is null || apartments is null) return result;

            var roomApartment = new Dictionary<ElementId, ApartmentEntry>();
            var phases = new List<Phase>();
            var seenPhases = new HashSet<ElementId>();

            foreach (var apartment in apartments)
            {
                // Keyless apartments get no result entry and none of their rooms are mapped.
                if (apartment is null || string.IsNullOrEmpty(apartment.Key)) continue;
                result[apartment.Key] = new Result();
                foreach (var r in apartment.Rooms)
                {
                    if (r is null || r.Id is null || r.Id == ElementId.InvalidElementId) continue;
                    // A room listed under two apartments belongs to whichever came last.
                    roomApartment[r.Id] = apartment;
                    if (doc.GetElement(r.Id) is Autodesk.Revit.DB.Architecture.Room room)
                    {
                        var phase = RoomGeometry.RoomPhase(doc, room);
                        if (phase is not null && seenPhases.Add(phase.Id))
                        {
                            phases.Add(phase);
                        }
                    }
                }
            }

            // With no phase or no room ids, no door could link, so every apartment keeps Found
            // false.
            if (phases.Count == 0 || roomApartment.Count == 0) return result;

            var doors = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Doors)
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>()
                .OrderBy(d => d.UniqueId, System.StringComparer.Ordinal)
                .ToList();

            // Keys of apartments that already hold an entry door; a key is only ever claimed once,
            // so later doors never overwrite it.
            var claimed = new HashSet<string>(System.StringComparer.CurrentCulture);

            foreach (var door in doors)
            {
                // Every keyed apartment is claimed, so no remaining door can change the result;
                // stops the scan early.
                if (claimed.Count >= result.Count) break;

                // Only the first phase that yields both rooms is used for this door; the other
                // phases are not consulted once it links.
                foreach (var phase in phases)
                {
                    Autodesk.Revit.DB.Architecture.Room? fromRoom = null;
                    Autodesk.Revit.DB.Architecture.Room? toRoom = null;
                    try
                    {
                        fromRoom = door.get_FromRoom(phase);
                        toRoom = door.get_ToRoom(phase);
                    }
                    catch
                    {
                        // Rooms not available in this phase — try the next phase.
                    }

                    if (fromRoom is not null && toRoom is not null)
                    {
                        // A room not in any apartment leaves apFrom or apTo null, so a door to a
                        // corridor still claims for the apartment side.
                        roomApartment.TryGetValue(fromRoom.Id, out var apFrom);
                        roomApartment.TryGetValue(toRoom.Id, out var apTo);
                        // Claim first-come, by this door's FromRoom/ToRoom order — deterministic
                        // on UniqueId and stable under any iteration seed.
                        Claim(apFrom, apTo, door, claimed, result);
                        // Called both ways so each side of a door between two different apartments
                        // can take it as its entry.
                        Claim(apTo, apFrom, door, claimed, result);
                        break;
                    }
                }
            }

            return result;
        }

        private static void Claim(ApartmentEntry? own, ApartmentEntry? other,
            FamilyInstance door, HashSet<string> claimed, Dictionary<string, Result> result)
        {
            // Both rooms in the same apartment means an interior door, never an entry.
            if (own is null || ReferenceEquals(own, other) || string.IsNullOrEmpty(own.Key)) return;
            if (!claimed.Add(own.Key)) return;
            // Doors without a point location are released again, leaving the key free for a later
            // door in UniqueId order.
            if (door.Location is not LocationPoint lp || lp.Point is null)
            {
                claimed.Remove(own.Key);
                return;
            }
            result[own.Key] = new Result { Point = lp.Point, Found = true };
        }
    }
}
