/*
 * Gathers Revit rooms and summarizes them for the room-finish workflow. Collect returns rooms from
 * the current selection, from one level, or from the whole document. LevelsWithRooms lists the
 * levels that host rooms, sorted by elevation, and can also fill a map from room id to level id.
 * Describe turns one room into a RoomItem with its number, name, level, area in square metres and
 * height in millimetres, and records the first problem it finds. KeyParameters and KeyValues list
 * candidate parameter names and their distinct values for grouping rooms by a key. Revit
 * exceptions are swallowed and give empty or partial results instead of errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core.Elements;
using AlraDex.RoomFinish.Models;
using RoomSource = Planning.SourceScope;
using RoomItem = Planning.RoomItem;

namespace AlraDex.RoomFinish.Services
{
    public static class RoomCollector
    {
        /// <summary>
        /// One square foot is 0.09290304 m²; this converts Revit's internal square-foot areas.
        /// </summary>
        private const double SqFeetToSqM = 0.09290304;
        /// <summary>
        /// Revit's internal length unit is the foot, so a 9.0 ft room height becomes 9.0 × 304.8 =
        /// 2743.2 mm.
        /// </summary>
        private const double FeetToMm = 304.8;

        public static List<Autodesk.Revit.DB.Architecture.Room> Collect(
            Autodesk.Revit.UI.UIDocument uidoc, RoomSource source, ElementId levelId)
        {
            var result = new List<Autodesk.Revit.DB.Architecture.Room>();
            // A missing document gives an empty list instead of an exception.
            if (uidoc == null || uidoc.Document == null) { return result; }

            var doc = uidoc.Document;

            if (source == RoomSource.Selection)
            {
                ICollection<ElementId> selected;
                // If reading the selection throws, the method returns an empty list.
                try
                {
                    selected = uidoc.Selection.GetElementIds();
                }
                catch { return result; }

                foreach (var id in selected)
                {
                    var r = doc.GetElement(id) as Autodesk.Revit.DB.Architecture.Room;
                    // Selected elements that are not rooms are skipped, so a selection of only
                    // walls gives an empty list.
                    if (r != null) { result.Add(r); }
                }
                return result;
            }

            IEnumerable<Autodesk.Revit.DB.Architecture.Room> all;
            try
            {
                // OfType is deferred, so the rooms are actually enumerated at AddRange below.
                all = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .OfType<Autodesk.Revit.DB.Architecture.Room>();
            }
            catch { return result; }

            // With Level and no valid level id, or with any source other than Selection and Level,
            // every room element in the document is returned.
            if (source == RoomSource.Level && levelId != null && levelId != ElementId.InvalidElementId)
            {
                all = all.Where(r => r.LevelId == levelId);
            }

            result.AddRange(all);
            return result;
        }

        public static List<Level> LevelsWithRooms(Autodesk.Revit.DB.Document doc,
            IDictionary<long, long> rooms = null)
        {
            var levels = new List<Level>();
            // The map is cleared first, even when doc is null, so the caller's dictionary holds
            // only this call's results.
            if (rooms != null) { rooms.Clear(); }
            if (doc == null) { return levels; }

            // If anything throws, levels stays the empty list and any levels already found are
            // discarded, while the room map may be left partly filled.
            try
            {
                // The set drops repeated level ids, so each level is listed once however many
                // rooms it hosts.
                var byId = new HashSet<ElementId>();
                foreach (var r in new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .OfType<Autodesk.Revit.DB.Architecture.Room>())
                {
                    var lvlId = r.LevelId;
                    if (rooms != null)
                    {
                        // Every room is recorded, including rooms whose level id is invalid.
                        rooms[ElementIds.Number(r.Id)] = ElementIds.Number(lvlId);
                    }
                    if (lvlId != null && lvlId != ElementId.InvalidElementId)
                    {
                        byId.Add(lvlId);
                    }
                }

                levels = byId
                    .Select(id => doc.GetElement(id) as Level)
                    .Where(l => l != null)
                    .OrderBy(l => l.Elevation)
                    .ToList();
            }
            catch { }

            return levels;
        }

        public static RoomItem Describe(Autodesk.Revit.DB.Document doc,
            Autodesk.Revit.DB.Architecture.Room room, string keyParameter,
            IDictionary<string, List<ElementId>> existing)
        {
            // The Id is set before the null check, so even a rejected input carries an identifier:
            // InvalidElementId for null.
            var item = new RoomItem { Id = room != null ? room.Id : ElementId.InvalidElementId };
            if (room == null)
            {
                item.Problem = "это не помещение";
                return item;
            }

            item.UniqueId = room.UniqueId;

            var numPar = room.get_Parameter(BuiltInParameter.ROOM_NUMBER);
            var namePar = room.get_Parameter(BuiltInParameter.ROOM_NAME);

            item.Number = numPar != null ? numPar.AsString() : null;
            item.Name = namePar != null ? namePar.AsString() : null;
            item.LevelId = room.LevelId;

            var level = doc != null ? doc.GetElement(room.LevelId) as Level : null;
            item.LevelName = level != null ? level.Name : "без уровня";
            item.KeyValue = FinishBuilder.RoomKey(room, keyParameter);

            double areaFt2 = 0;
            // If reading Area throws, the room is treated as having zero area, which the check
            // below reports as a problem.
            try { areaFt2 = room.Area; } catch { }
            item.AreaM2 = areaFt2 * SqFeetToSqM;
            item.HeightMm = FinishBuilder.RoomHeight(room) * FeetToMm;

            List<ElementId> have;
            // existing maps a room UniqueId to the element ids already present for that room; only
            // their count is kept.
            if (existing != null && room.UniqueId != null && existing.TryGetValue(room.UniqueId, out have))
            {
                item.ExistingCount = have.Count;
            }

            // The checks run in a fixed order and stop at the first failure, so a room with zero
            // area and no level reports only the area problem. A null Location separates an
            // unplaced room from one whose boundary does not close.
            if (areaFt2 <= 0)
            {
                item.Problem = room.Location == null ? "не размещено в модели" : "границы не замкнуты, площадь 0";
                return item;
            }

            if (level == null)
            {
                item.Problem = "не привязано к уровню";
                return item;
            }

            // The boundary loops are read only to check them and are not stored on the item.
            var loops = RoomBoundary.Loops(room);
            if (loops.Count == 0)
            {
                item.Problem = "не удалось прочитать контур";
                return item;
            }

            // Problem is not assigned on this path.
            return item;
        }

        public static List<string> KeyParameters(IList<Autodesk.Revit.DB.Architecture.Room> rooms)
        {
            // The comparison is culture-sensitive and case-sensitive, so two names that differ
            // only in case both appear.
            var names = new HashSet<string>(StringComparer.CurrentCulture);
            if (rooms == null) { return new List<string>(); }

            // параметров много; просматриваем первые помещения
            foreach (var room in rooms.Take(50))
            {
                IList<Autodesk.Revit.DB.Parameter> all;
                try { all = room.GetOrderedParameters(); }
                catch { continue; }

                foreach (Autodesk.Revit.DB.Parameter p in all)
                {
                    if (p == null || p.Definition == null) { continue; }
                    // Parameters stored as ElementId are excluded from the key candidates.
                    if (p.StorageType == StorageType.ElementId) { continue; }
                    if (string.IsNullOrEmpty(p.Definition.Name)) { continue; }
                    names.Add(p.Definition.Name);
                }
            }

            return names.OrderBy(n => n, StringComparer.CurrentCulture).ToList();
        }

        public static List<string> KeyValues(IList<Autodesk.Revit.DB.Architecture.Room> rooms, string parameterName)
        {
            // Values are merged ignoring case, so "A1" and "a1" count once, keeping the spelling
            // seen first; blank keys are dropped.
            var values = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            if (rooms == null || string.IsNullOrWhiteSpace(parameterName)) { return new List<string>(); }

            foreach (var room in rooms)
            {
                var key = FinishBuilder.RoomKey(room, parameterName);
                if (!string.IsNullOrWhiteSpace(key))
                {
                    values.Add(key);
                }
            }

            // The sort is case-sensitive, unlike the case-insensitive set used to merge the
            // values.
            return values.OrderBy(v => v, StringComparer.CurrentCulture).ToList();
        }
    }
}
