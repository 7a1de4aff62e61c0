/*
 * Collects rooms and levels from a Revit document and turns each room into a RoomItem row for the
 * generation plan. BuildRoomReport fills in identity, name, level, pattern key, area in m² and
 * height in mm. It then records existing results and the first blocking problem, checking in a
 * fixed order. Callers can supply their own closure, staleness and jog checks. GetParameterNames
 * and GetParameterValues supply choices for the name pattern. Failed Revit queries give empty or
 * partial results instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Lookup;
using Planning;
using RevitCompat;

namespace App.WallCutting
{
    /// <summary>Сбор помещений по области действия и анализ перед генерацией.</summary>
    public static class RoomCollector
    {
        private const double SqFeetToSqM = 0.09290304;      // 1 кв. фут = 0,09290304 м²
        private const double FeetToMm = 304.8;               // 1 фут = 304,8 мм

        /// <summary>Помещения выбранной области действия.</summary>
        public static List<Room> GetRoomsInScope(UIDocument uidoc, SourceScope kind, ElementId levelId)
        {
            var scanned = new List<Room>();
            if (uidoc == null || uidoc.Document == null) return scanned;
            var doc = uidoc.Document;
            // Selection scope keeps only the selected elements that are Rooms.
            if (kind == SourceScope.Selection)
            {
                ICollection<ElementId> ids; try { ids = uidoc.Selection.GetElementIds(); } catch { return scanned; }
                foreach (var id in ids) if (doc.GetElement(id) is Room room) scanned.Add(room);
                return scanned;
            }
            // A collector built with the view id returns only rooms visible in the active view;
            // any failure returns what was gathered so far.
            if (kind == SourceScope.View) { try
                {
                    var view = uidoc.ActiveView; if (view == null) return scanned;
                    scanned.AddRange(new FilteredElementCollector(doc, view.Id).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().OfType<Room>());
                }
                catch { } return scanned;
            }
            IEnumerable<Room> query;
            try { query = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().OfType<Room>(); }
            catch { return scanned; }
            // Any other scope takes every room in the document. The level filter applies only for
            // Level scope with a valid levelId, so Level with an invalid id also returns all
            // rooms. The query is lazy and runs at AddRange.
            if (kind == SourceScope.Level && levelId != null && levelId != ElementId.InvalidElementId)
                query = query.Where(room => room.LevelId == levelId);
            scanned.AddRange(query);
            return scanned;
        }

        /// <summary>Уровни, где есть помещения, по возрастанию отметки.</summary>
        public static List<Level> GetLevelsInUse(Document doc, IDictionary<long, long> roomLevels = null)
        {
            var levels = new List<Level>();
            // roomLevels is cleared even when doc is null, so it never holds entries from an
            // earlier call.
            if (roomLevels != null) roomLevels.Clear();
            if (doc == null) return levels;
            try
            {
                var levelIds = new HashSet<ElementId>();
                foreach (var room in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().OfType<Room>())
                {
                    ElementId levelId = room.LevelId;
                    // Every room is recorded as a pair of long ids, including rooms whose level id
                    // is invalid; those rooms add no level.
                    if (roomLevels != null) roomLevels[ElementIdExtensions.ToLong(room.Id)] = ElementIdExtensions.ToLong(levelId);
                    if (levelId != null && levelId != ElementId.InvalidElementId) levelIds.Add(levelId);
                }
                // Level ids that do not resolve to a Level are dropped. An exception in the loop
                // leaves levels empty, while roomLevels may already be partly filled.
                levels = levelIds.Select(id => doc.GetElement(id) as Level)
                    .Where(level => level != null)
                    .OrderBy(level => level.Elevation)
                    .ToList();
            }
            catch { /* модель может быть недоступна */ }
            return levels;
        }

        /// <summary>Строит строку плана для одного помещения.</summary>
        public static RoomItem BuildRoomReport(Document doc, Room room, string pattern, IDictionary<string, List<ElementId>> existingMap,
            Func<Room, bool> isClosed = null, Func<Room, bool> isStale = null, Func<Room, int> determineJog = null)
        {
            // A null room still returns a row, with an invalid Id and a problem text.
            var row = new RoomItem { Id = room != null ? room.Id : ElementId.InvalidElementId };
            if (room == null) { row.Problem = StringTable.GetString494(); return row; }
            row.UniqueId = room.UniqueId;
            Parameter numberParameter = room.get_Parameter(BuiltInParameter.ROOM_NUMBER);
            Parameter nameParameter = room.get_Parameter(BuiltInParameter.ROOM_NAME);
            row.Number = numberParameter != null ? numberParameter.AsString() : null;
            row.Name = nameParameter != null ? nameParameter.AsString() : null;
            row.LevelId = room.LevelId;
            var level = doc != null ? doc.GetElement(room.LevelId) as Level : null;
            row.LevelName = level != null ? level.Name : StringTable.GetString495();
            row.KeyValue = WallBuilder.GetParameterText(room, pattern);

            double areaSqFeet = 0;
            try { areaSqFeet = room.Area; } catch { /* площадь может быть недоступна */ }
            // For example, 150 sq ft × 0.09290304 gives 13.935456 m²; a failed Area read leaves 0
            // and is reported below.
            row.AreaM2 = areaSqFeet * SqFeetToSqM;
            row.HeightMm = WallBuilder.GetRoomHeight(room) * FeetToMm;

            List<ElementId> existing;
            // Existing results mark the row Done before any problem checks, so a row can be Done
            // and still carry a problem.
            if (existingMap != null && room.UniqueId != null && existingMap.TryGetValue(room.UniqueId, out existing))
            {
                row.ExistingCount = existing.Count;
                row.State = ProcessState.Done;
            }
            if (areaSqFeet <= 0)
            {
                // A zero area is reported one of two ways, depending on whether the room has a
                // location.
                row.Problem = room.Location == null ? StringTable.GetString497() : StringTable.GetString496();
                return row;
            }
            if (level == null) { row.Problem = StringTable.GetString498(); return row; }
            // Without an isClosed callback, the room counts as closed when GetRoomLoops returns at
            // least one loop.
            if (!(isClosed != null ? isClosed(room) : BoundaryGeometry.GetRoomLoops(room).Count > 0))
            { row.Problem = StringTable.GetString499(); return row; }
            // The jog is set only when every earlier check passed; without a callback it is 0.
            row.JogMm = determineJog != null ? determineJog(room) : 0;
            // Only a Done row can become Stale, and only when isStale returns true.
            if (row.State == ProcessState.Done && isStale != null && isStale(room)) row.State = ProcessState.Stale;
            return row;
        }

        /// <summary>Уникальные имена параметров экземпляра для шаблона имени.</summary>
        public static List<string> GetParameterNames(IList<Room> rooms)
        {
            var names = new HashSet<string>(StringComparer.CurrentCulture);
            if (rooms == null) return new List<string>();
            // Only the first 50 rooms are scanned. ElementId parameters are excluded, and the
            // comparer is case-sensitive, so names differing only in case are both kept.
            foreach (var room in rooms.Take(50))
            {
                IList<Parameter> parameters; try { parameters = room.GetOrderedParameters(); } catch { continue; }
                foreach (var parameter in parameters)
                    if (parameter != null && parameter.Definition != null && parameter.StorageType != StorageType.ElementId && !string.IsNullOrEmpty(parameter.Definition.Name))
                        names.Add(parameter.Definition.Name);
            }
            return names.OrderBy(name => name, StringComparer.CurrentCulture).ToList();
        }

        /// <summary>Уникальные непустые значения по шаблону.</summary>
        public static List<string> GetParameterValues(IList<Room> rooms, string pattern)
        {
            // Values are deduplicated ignoring case, so "Kitchen" and "kitchen" collapse to the
            // one seen first, then sorted with the case-sensitive culture order.
            var names = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            if (rooms == null || string.IsNullOrWhiteSpace(pattern)) return new List<string>();
            foreach (var room in rooms)
            {
                var value = WallBuilder.GetParameterText(room, pattern);
                if (!string.IsNullOrWhiteSpace(value)) names.Add(value);
            }
            return names.OrderBy(name => name, StringComparer.CurrentCulture).ToList();
        }
    }
}
