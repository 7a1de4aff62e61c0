using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

using AlraDex.Apartments.Models;
using AlraDex.Core.Elements;

namespace AlraDex.Apartments.Services
{
    // A set of rooms with their keys, taken from one document.
    //
    // The set can be limited further by a filter.
    public static class ApartmentRooms
    {
        public sealed class Reading
        {
            internal List<Room> Placed { get; } = new List<Room>();

            public RoomBook Book { get; internal set; }
            public ScopeArea Area { get; internal set; }

            /// <summary>Rooms in scope that pass the filter.</summary>
            public List<Room> Scope { get; } = new List<Room>();

            public string IdParameter { get; internal set; }
            public ElementId ActiveOption { get; internal set; }
            public ScopeInfo Info { get; } = new ScopeInfo();

            /// <summary>Key of the room in scope, empty if it has none.</summary>
            public string KeyOf(Room room)
            {
                // Rooms not booked give an empty key, as does a missing room or book.
                RoomBook.Entry entry = room == null || Book == null ? null : Book.Of(room.Id.Number());
                return entry == null ? string.Empty : entry.Key;
            }

            /// <summary>
            /// All placed rooms of the document that carry the keys found in the scope,
            /// whatever level they are on.
            /// </summary>
            public List<Room> Expanded()
            {
                // Keys are compared case- and culture-sensitively under the current culture.
                var keys = new HashSet<string>(StringComparer.CurrentCulture);
                foreach (Room room in Scope)
                {
                    string key = KeyOf(room);
                    if (key.Length > 0) keys.Add(key);
                }
                if (keys.Count == 0) return new List<Room>();

                // Uses every placed visible room, including those outside the area or cut by the
                // filter, so apartments spread over levels come out whole.
                return Placed.Where(r => keys.Contains(KeyOf(r))).ToList();
            }
        }

        public static Reading Read(UIDocument uidoc, WorkScope scope, ApartmentsSettings settings)
        {
            return Read(uidoc, ApartmentScope.Capture(uidoc, scope, settings), settings);
        }

        public static Reading Read(UIDocument uidoc, ScopeArea area, ApartmentsSettings settings)
        {
            var reading = new Reading
            {
                Book = RoomBook.ByApartment(),
                Area = area ?? new ScopeArea { Scope = WorkScope.Project },
                IdParameter = settings != null ? settings.ParamName("id") : string.Empty,
            };
            Document doc = uidoc == null ? null : uidoc.Document;
            // Without a document or settings the reading has defaults and empty lists.
            if (doc == null || settings == null)
            {
                return reading;
            }

            reading.ActiveOption = ApartmentScope.ActiveOptionId(doc);

            System.Func<Element, bool> visible = ApartmentScope.CurrentOption(doc);
            foreach (Room room in RoomGeometry.Placed(doc))
            {
                // Rooms of other design options are never booked or counted.
                if (!visible(room)) continue;
                RoomBook.Entry entry = Entry(room, reading.IdParameter, reading.Area);
                reading.Book.Put(room.Id.Number(), entry);
                reading.Placed.Add(room);
                // Total counts rooms in the area before the filter; FilteredOut relies on it.
                if (entry.InArea) reading.Info.Total++;
                if (entry.InScope) reading.Scope.Add(room);
            }

            reading.Info.NoLevel = reading.Area.NoLevel;
            // With no level the filter is not reported, so the note about the missing level wins.
            reading.Info.Filtered = reading.Area.Filter != null && !reading.Area.NoLevel;
            reading.Info.Count = reading.Scope.Count;
            return reading;
        }

        /// <summary>
        /// The entry of the room under one id, if there is one.
        /// </summary>
        public static RoomBook.Entry Read(Document doc, ElementId id, string idParameter, ScopeArea area,
                                          System.Func<Element, bool> visible)
        {
            Room room;
            try
            {
                // Lookup or property errors give null rather than an exception.
                room = doc == null || id == null ? null : doc.GetElement(id) as Room;
            }
            catch
            {
                return null;
            }
            if (room == null) return null;
            try
            {
                // Unplaced or zero-area rooms have no entry.
                if (!room.IsValidObject || room.Location == null || room.Area <= 0) return null;
                if (visible != null && !visible(room)) return null;
            }
            catch
            {
                return null;
            }
            return Entry(room, idParameter, area);
        }

        /// <summary>
        /// The valid rooms under the given element numbers; the others are skipped.
        /// </summary>
        public static List<Room> Rooms(Document doc, IEnumerable<long> numbers)
        {
            var rooms = new List<Room>();
            if (doc == null || numbers == null) return rooms;
            foreach (long number in numbers)
            {
                Room room;
                try
                {
                    room = doc.GetElement(ElementIds.From(number)) as Room;
                }
                catch
                {
                    continue;
                }
                if (room != null && room.IsValidObject) rooms.Add(room);
            }
            return rooms;
        }

        private static RoomBook.Entry Entry(Room room, string idParameter, ScopeArea area)
        {
            bool inArea = area != null && area.Holds(room);
            return new RoomBook.Entry
            {
                Key = (ParamService.GetText(room, idParameter) ?? string.Empty).Trim(),
                Level = ApartmentScope.LevelIdOf(room).Number(),
                Name = RoomGeometry.NameOf(room),
                InArea = inArea,
                // A room cut by the filter is still booked with its key; only the scope leaves it out.
                InScope = inArea && area.Passes(room),
            };
        }
    }

    /// <summary>
    /// What to make of an empty scope.
    /// </summary>
    public sealed class ScopeInfo
    {
        public int Total { get; internal set; }
        public int Count { get; internal set; }

        /// <summary>The active view scope has no level.</summary>
        public bool NoLevel { get; internal set; }

        /// <summary>A filter is in use, whether or not it matched anything.</summary>
        public bool Filtered { get; internal set; }

        /// <summary>Rooms exist in the area, the filter just cut them all.</summary>
        public bool FilteredOut { get { return Filtered && Total > 0 && Count == 0; } }

        /// <summary>
        /// Empty when the empty scope needs no explanation. The level note takes priority over the
        /// filter note.
        /// </summary>
        public string Note
        {
            get
            {
                if (NoLevel) return "На текущем виде нет уровня. Откройте план или выберите «Во всём проекте».";
                if (FilteredOut) return "Фильтр не оставил ни одного помещения. Измените условия или выключите фильтр.";
                return string.Empty;
            }
        }
    }
}
