/*
 * Two room commands, each run in one transaction: DeleteUnplaced removes rooms that have no
 * location and no area, and Stretch rewrites each room's upper level, top offset and bottom offset
 * from the surfaces RoomStretchFinder finds above and below it. Stretch creates a temporary
 * isometric 3D view to cast rays in, falls back to any existing 3D view, and deletes the temporary
 * view before committing. Both report counts and per-room messages in a Result, and when the
 * commit fails the Result holds only the rollback message. SelectionOrAll supplies the rooms: the
 * selected ones, or every placed room when nothing usable is selected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using AlraDex.Core;

namespace AlraDex.RoomFinish.Services
{
    /// <summary>
    /// Removal of unplaced rooms and stretching of the others. Nothing is
    /// remembered between runs: the rooms to work on are always taken fresh.
    /// </summary>
    public static class RoomTools
    {
        private const double MmToFeet = 1.0 / 304.8;

        public static bool IsUnplaced(Room room)
        {
            if (room == null) return false;
            // Unplaced means no location and an area of zero or less; a room that throws while
            // being read counts as placed.
            try { return room.Location == null && room.Area <= 0; }
            catch { return false; }
        }

        public static List<Room> Unplaced(Document doc)
        {
            List<Room> found = new List<Room>();
            if (doc == null) return found;
            try
            {
                // A failing query leaves the list empty instead of throwing.
                found = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType().OfType<Room>().Where(IsUnplaced).ToList();
            }
            catch { }
            return found;
        }

        public static string Describe(Room room)
        {
            if (room == null) return string.Empty;
            Parameter number = room.get_Parameter(BuiltInParameter.ROOM_NUMBER);
            Parameter name = room.get_Parameter(BuiltInParameter.ROOM_NAME);
            string n = number != null ? number.AsString() : null;
            string m = name != null ? name.AsString() : null;
            // The number, or a fixed placeholder when it is blank, followed by the name after a
            // separator when a name exists.
            return (string.IsNullOrEmpty(n) ? "б/н" : n) + (string.IsNullOrEmpty(m) ? string.Empty : "  ·  " + m);
        }

        public class Result
        {
            /// <summary>
            /// Done counts successes, Skipped counts rooms without a level, TopByLevel counts rooms
            /// where no surface was found above, FromLinks counts rooms limited by a linked
            /// element.
            /// </summary>
            public int Done { get; set; }
            public int Skipped { get; set; }
            public int TopByLevel { get; set; }
            public int FromLinks { get; set; }
            public List<string> Failures { get; } = new List<string>();
        }

        public static Result DeleteUnplaced(Document doc, IList<Room> rooms)
        {
            Result result = new Result();
            if (doc == null || rooms == null || rooms.Count == 0) return result;
            using (Transaction t = ApiContext.Begin(doc, "AlraDex: удалить неразмещённые помещения"))
            {
                // Null and invalid rooms are dropped before the batch delete.
                List<ElementId> ids = rooms.Where(r => r != null && r.IsValidObject).Select(r => r.Id).ToList();
                try
                {
                    ICollection<ElementId> removed = doc.Delete(ids);
                    // Revit returns every deleted id, dependents included, so Done can exceed the
                    // number of rooms; the id count is used when null is returned.
                    result.Done = removed != null ? removed.Count : ids.Count;
                }
                catch (Exception ex)
                {
                    // When the batch delete throws, each room is deleted on its own, so one
                    // failing room does not stop the rest; Done then counts only those single
                    // deletes.
                    result.Failures.Add(RevitErrors.Explain(ex));
                    foreach (Room room in rooms)
                    {
                        if (room == null || !room.IsValidObject) continue;
                        try
                        {
                            doc.Delete(room.Id);
                            result.Done++;
                        }
                        catch (Exception single)
                        {
                            result.Failures.Add(RevitErrors.Line(Describe(room), single));
                        }
                    }
                }
                string reason;
                // A failed commit discards the counts and returns a Result holding only the
                // rollback message.
                if (!ApiContext.Commit(t, out reason))
                    return new Result { Failures = { ApiContext.RolledBack("Revit отменил удаление, модель не изменена.", reason) } };
            }
            return result;
        }

        /// <summary>
        /// <paramref name="topOffsetMm"/> is added to the top found above every
        /// room, in millimetres; <paramref name="bottomOffsetMm"/> is added to the
        /// bottom found under it, or used alone where nothing was found there.
        /// </summary>
        public static Result Stretch(Document doc, IList<Room> rooms, double topOffsetMm, double bottomOffsetMm)
        {
            Result result = new Result();
            if (doc == null || rooms == null || rooms.Count == 0) return result;

            // Levels sorted by elevation let TopOffset take the first one above with
            // FirstOrDefault.
            List<Level> levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).ToList();
            using (Transaction t = ApiContext.Begin(doc, "AlraDex: растянуть помещения"))
            {
                // The temporary view is created inside the same transaction, since it is a new
                // element.
                View3D scratch = CreateTemporaryView(doc);
                View3D looking = scratch ?? RoomStretchFinder.AnyThreeD(doc);
                foreach (Room room in rooms)
                {
                    if (room == null || !room.IsValidObject) continue;
                    Level level = doc.GetElement(room.LevelId) as Level;
                    // A room without a level cannot be measured and is counted as skipped.
                    if (level == null) { result.Skipped++; continue; }
                    // Without any 3D view an empty Found is used, so the top falls back to levels
                    // and the bottom to the manual offset.
                    RoomStretchFinder.Found found = looking != null
                        ? RoomStretchFinder.Find(doc, room, looking)
                        : new RoomStretchFinder.Found();
                    if (!found.Top.HasValue) result.TopByLevel++;
                    if (found.FromLink) result.FromLinks++;
                    List<string> problems = new List<string>();
                    try
                    {
                        double upper = TopOffset(room, level, levels, found, topOffsetMm);
                        double lower = BottomOffset(level, found, bottomOffsetMm);
                        // The upper level is set to the room's own level first, so the top offset
                        // written next is measured from that level, as TopOffset assumes.
                        WriteLevel(room, level, problems);
                        Write(room, BuiltInParameter.ROOM_UPPER_OFFSET, upper, "верх", problems);
                        Write(room, BuiltInParameter.ROOM_LOWER_OFFSET, lower, "низ", problems);
                        // A room counts as done only when all three writes succeeded; otherwise
                        // its problems are joined into one line.
                        if (problems.Count == 0) result.Done++;
                        else result.Failures.Add(Describe(room) + ": " + string.Join("; ", problems));
                    }
                    catch (Exception ex)
                    {
                        result.Failures.Add(RevitErrors.Line(Describe(room), ex));
                    }
                }
                // The temporary view is deleted before the commit; if that fails the view stays
                // and its name is reported.
                if (scratch != null)
                {
                    try { doc.Delete(scratch.Id); }
                    catch (Exception ex)
                    {
                        result.Failures.Add(RevitErrors.Line("Временный 3D-вид «" + scratch.Name +
                            "» остался в проекте, удалите его вручную", ex));
                    }
                }
                string reason;
                if (!ApiContext.Commit(t, out reason))
                    return new Result { Failures = { ApiContext.RolledBack("Revit отменил правку, модель не изменена.", reason) } };
            }
            return result;
        }

        /// <summary>
        /// What the top offset must be, in feet. The surface found above the room
        /// wins; with nothing found the next level above is used, and without a
        /// level above the room keeps its own height.
        /// </summary>
        private static double TopOffset(Room room, Level level, IList<Level> levels, RoomStretchFinder.Found found, double topOffsetMm)
        {
            if (found.Top.HasValue)
            {
                // Example: a top found at 32.8 ft over a level at 20 ft with topOffsetMm −100
                // gives 12.8 − 0.328 ≈ 12.47 ft. Results of 0.01 ft (about 3 mm) or less fall
                // through to the level rule.
                double offset = found.Top.Value - level.Elevation + topOffsetMm * MmToFeet;
                if (offset > 0.01) return offset;
            }
            // A level less than 1 mm above the room's level counts as the same level.
            Level above = levels.FirstOrDefault(l => l.Elevation > level.Elevation + 1.0 / 304.8);
            return above != null
                ? above.Elevation - level.Elevation + topOffsetMm * MmToFeet
                : FinishBuilder.RoomHeight(room) + topOffsetMm * MmToFeet;
        }

        /// <summary>
        /// What the bottom offset must be, in feet: the surface found under the
        /// room plus the manual offset, unless that lands 2 m or more away from
        /// the level, in which case the manual offset alone is used.
        /// </summary>
        private static double BottomOffset(Level level, RoomStretchFinder.Found found, double bottomOffsetMm)
        {
            double manual = bottomOffsetMm * MmToFeet;
            if (found.Bottom.HasValue)
            {
                // Example: a floor found at 19.5 ft under a level at 20 ft with no manual offset
                // gives −0.5 ft (about −152 mm), inside the ±2000 mm band, so it is used; a hit 3
                // m down falls back to the manual offset.
                double offset = found.Bottom.Value - level.Elevation + manual;
                if (Math.Abs(offset) < 2000.0 * MmToFeet) return offset;
            }
            return manual;
        }

        private static void Write(Room room, BuiltInParameter id, double feet, string what, IList<string> problems)
        {
            // NaN or infinity is reported as a problem and nothing is written.
            if (double.IsNaN(feet) || double.IsInfinity(feet))
            {
                problems.Add(what + ": не удалось посчитать отметку");
                return;
            }
            try
            {
                Parameter p = room.get_Parameter(id);
                // The built-in parameter is tried first; when it is missing, read-only or not a
                // double, the Room property is set instead.
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double)
                {
                    if (p.Set(feet)) return;
                    // Set returning false is reported with the value shown in millimetres.
                    problems.Add(what + " (" + Mm(feet) + " мм): Revit не принял значение");
                    return;
                }
                // ROOM_UPPER_OFFSET maps to LimitOffset, and any other id to BaseOffset.
                if ((long)id == (long)BuiltInParameter.ROOM_UPPER_OFFSET) room.LimitOffset = feet;
                else room.BaseOffset = feet;
            }
            catch (Exception ex) { problems.Add(what + " (" + Mm(feet) + " мм): " + RevitErrors.Explain(ex)); }
        }

        private static void WriteLevel(Room room, Level level, IList<string> problems)
        {
            try
            {
                Parameter p = room.get_Parameter(BuiltInParameter.ROOM_UPPER_LEVEL);
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.ElementId)
                {
                    // The same parameter-first order as Write: when the parameter cannot be set
                    // this way, UpperLimit is assigned directly.
                    if (p.Set(level.Id)) return;
                    problems.Add("верхняя граница: Revit не принял уровень «" + level.Name + "»");
                    return;
                }
                room.UpperLimit = level;
            }
            catch (Exception ex) { problems.Add("верхняя граница: " + RevitErrors.Explain(ex)); }
        }

        /// <summary>
        /// Converts feet back to whole millimetres in the current culture, for messages only.
        /// </summary>
        private static string Mm(double feet) { return Math.Round(feet / MmToFeet).ToString("0", CultureInfo.CurrentCulture); }

        private static View3D CreateTemporaryView(Document doc)
        {
            try
            {
                ViewFamilyType family = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
                if (family == null) return null;
                View3D view = View3D.CreateIsometric(doc, family.Id);
                if (view == null) return null;
                // A random eight-hex-digit suffix keeps the name distinct from other views.
                view.Name = "AlraDex временный " + Guid.NewGuid().ToString("N").Substring(0, 8);
                // A template on the new view is cleared so the view's own settings apply; a
                // failure here is ignored.
                try { if (view.ViewTemplateId != ElementId.InvalidElementId) view.ViewTemplateId = ElementId.InvalidElementId; } catch { }
                return view;
            }
            catch { return null; }
        }

        public static List<Room> SelectionOrAll(UIDocument uidoc, out bool wholeModel)
        {
            wholeModel = false;
            List<Room> rooms = new List<Room>();
            if (uidoc == null || uidoc.Document == null) return rooms;
            Document doc = uidoc.Document;
            try
            {
                // Selected elements that are not rooms are ignored.
                foreach (ElementId id in uidoc.Selection.GetElementIds())
                {
                    Room room = doc.GetElement(id) as Room;
                    if (room != null) rooms.Add(room);
                }
            }
            catch { }
            if (rooms.Count > 0) return rooms;
            // wholeModel tells the caller that no room was selected and every placed room is used;
            // unplaced rooms are left out.
            wholeModel = true;
            try
            {
                rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType().OfType<Room>().Where(r => !IsUnplaced(r)).ToList();
            }
            catch { }
            return rooms;
        }
    }
}
