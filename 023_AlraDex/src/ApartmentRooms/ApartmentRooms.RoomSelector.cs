using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using ApartmentImport;
using AlraDex.Apartments.Models;

namespace ApartmentRooms
{
    /// <summary>
    /// Builds an apartment book from a Revit view or its selection.
    /// </summary>
    public static partial class RoomSelector
    {
        public sealed partial class RoomSelection
        {
            public ParameterLookup Book { get; internal set; }
            public List<Room> Scope { get; } = new List<Room>();
            internal List<Room> Placed { get; } = new List<Room>();
            public SelectionInfo Info { get; } = new SelectionInfo();
            public RoomFilter Area { get; internal set; }
            public string IdParameter { get; internal set; }
            public ElementId ActiveOption { get; internal set; }

            /// <summary>
            /// Placed rooms whose key matches a nonempty key of a room in Scope.
            /// </summary>
            public List<Room> GetMatchingRooms()
            {
                // Keys compare with the current culture and are case-sensitive.
                var keys = new HashSet<string>(StringComparer.CurrentCulture);
                foreach (var r in Scope)
                {
                    var k = A(r);
                    // Empty results of A are skipped, so rooms without a key never match each
                    // other through the empty string.
                    if (k.Length > 0) keys.Add(k);
                }
                // With no keys collected, the result is empty and Placed is never scanned.
                return keys.Count == 0
                    ? new List<Room>()
                    : Placed.Where(r => keys.Contains(A(r))).ToList();
            }
        }

        public static RoomSelection SelectRooms(UIDocument uidoc, X scope, ApartmentsSettings settings)
        {
            return A(uidoc, RoomSelector2.BuildQuery(uidoc, scope, settings), settings);
        }

        /// <summary>
        /// One building-book entry for a single room.
        /// Invalid, empty or uncomputable rooms come back null without halting the book build.
        /// </summary>
        public static ParameterLookup.ParameterEntry GetRoomBoundary(
            Document doc, ElementId roomId, string idParameter, RoomFilter area,
            Func<Element, bool> extra)
        {
            Room r;
            // A failed lookup and an id that is not a room both give null, so one bad id does not
            // stop the book build.
            try { r = doc != null && roomId != null ? doc.GetElement(roomId) as Room : null; }
            catch { return null; }
            if (r == null) return null;
            try
            {
                // IsValidObject is tested first, so Location and Area are read only on a live
                // element.
                if (!r.IsValidObject || r.Location == null || r.Area <= 0) return null;
                // A null extra applies no further test. If extra throws, the catch below drops the
                // room.
                if (extra != null && !extra(r)) return null;
            }
            catch { return null; }
            return A(r, idParameter, area);
        }
    }
}
