/*
 * Gathers rooms from a Revit model and supplies the checks and measurements used when building
 * their finishes. Rooms come from the current selection or, when nothing selected is a room, from
 * every placed room in the model. A checker then splits them into buildable rooms and failure
 * lines stored in a RunResult. Heights and bottom offsets come from a probe of the space above and
 * below the room, with model levels as the fallback. Most Revit calls here swallow exceptions and
 * return an empty or null result instead.
 */
using System.Collections.Generic;
using System.Linq;
using Checks;
using App.WallCutting;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Lookup;

namespace Planning
{
    public static class RoomHelpers
    {
        /// <summary>
        /// Revit stores lengths in feet, and one foot is 304.8 mm, so multiplying millimetres by
        /// this value gives feet.
        /// </summary>
        private const double MmToFeet = 1.0 / 304.8;

        /// <summary>Неразмещённая комната: без положения и с нулевой площадью.</summary>
        public static bool IsUnplacedRoom(Room room)
        {
            if (room == null) return false;
            // Both conditions must hold, so a room with a location but zero area still counts as
            // placed; any exception while reading the room is also treated as placed.
            try { return room.Location == null && room.Area <= 0; }
            catch { return false; }
        }

        /// <summary>Все комнаты проекта — без неразмещённых.</summary>
        public static List<Room> GetAllRooms(Document doc)
        {
            var rooms = new List<Room>();
            if (doc == null) return rooms;
            // The result is assigned only when the whole query succeeds, so an exception leaves
            // the list empty rather than partly filled.
            try { rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().OfType<Room>().Where(room => !IsUnplacedRoom(room)).ToList(); }
            catch { }
            return rooms;
        }

        /// <summary>Номер и имя комнаты.</summary>
        public static string GetRoomLabel(Room room)
        {
            if (room == null) return string.Empty;
            var numberParam = room.get_Parameter(BuiltInParameter.ROOM_NUMBER);
            var nameParam = room.get_Parameter(BuiltInParameter.ROOM_NAME);
            var number = numberParam != null ? numberParam.AsString() : null;
            var name = nameParam != null ? nameParam.AsString() : null;
            // A missing number is replaced by a placeholder text; the separator and the name are
            // appended only when a name is present.
            return (string.IsNullOrEmpty(number) ? StringTable.GetString408() : number) + (string.IsNullOrEmpty(name) ? string.Empty : StringTable.GetLabelSeparator() + name);
        }

        /// <summary>Что вышло из работы. Отказы — по имени комнаты и причине.</summary>
        public class RunResult
        {
            public int Done { get; set; }
            public int Skipped { get; set; }
            public int TopByLevel { get; set; }
            public int FromLinks { get; set; }
            public List<string> Failures { get; } = new List<string>();
        }

        /// <summary>
        /// Оставляет комнаты, для которых проверка не нашла причины отказа; остальные
        /// уходят в отказы с причиной.
        /// </summary>
        private static List<Room> FilterBuildable(Document doc, IList<Room> rooms, RunResult result)
        {
            var checker = new RoomChecker(doc);
            var buildable = new List<Room>();
            foreach (var room in rooms)
            {
                // Null or deleted rooms are dropped without producing a failure line.
                if (room == null || !room.IsValidObject) continue;
                string problem = checker.GetProblem(room.Id);
                if (problem == null) { buildable.Add(room); continue; }
                result.Failures.Add(StringTable.GetString409() + GetRoomLabel(room) + StringTable.GetReasonSeparator() + problem + StringTable.GetString565());
            }
            return buildable;
        }

        /// <summary>
        /// Высота от отметки этажа комнаты: до найденного верха, иначе до следующего
        /// этажа выше, иначе высота самой комнаты; плюс смещение в миллиметрах.
        /// </summary>
        private static double GetHeight(Room room, Level level, IList<Level> levels, CeilingHeightProbe.CeilingProbeResult probe, double offsetMm)
        {
            if (probe.Top.HasValue)
            {
                // Example: a top found at 12 ft, a level at 2 ft and an offset of 300 mm give 10 +
                // 0.984, or about 10.98 ft.
                double height = probe.Top.Value - level.Elevation + offsetMm * MmToFeet;
                // A height of 0.01 ft (about 3 mm) or less is treated as unusable, and the level
                // fallback is tried instead.
                if (height > 0.01) return height;
            }
            // Takes the first level in list order that is more than 1 mm higher, so the list must
            // be sorted by rising elevation for this to be the nearest level above.
            var next = levels.FirstOrDefault(other => other.Elevation > level.Elevation + MmToFeet);
            // When no level lies above, the room's own height is used.
            if (next == null) return WallBuilder.GetRoomHeight(room) + offsetMm * MmToFeet;
            return next.Elevation - level.Elevation + offsetMm * MmToFeet;
        }

        /// <summary>
        /// Смещение низа от отметки этажа: по найденному низу, если он ближе двух метров,
        /// иначе только заданное смещение.
        /// </summary>
        private static double GetBottomOffset(Level level, CeilingHeightProbe.CeilingProbeResult probe, double offsetMm)
        {
            double offset = offsetMm * MmToFeet;
            if (probe.Bottom.HasValue)
            {
                double bottom = probe.Bottom.Value - level.Elevation + offset;
                // The limit is 2000 mm expressed in feet (about 6.56 ft), and it is checked after
                // the offset is added; a bottom found 3 m away falls back to the bare offset.
                if (System.Math.Abs(bottom) < 2000.0 / 304.8) return bottom;
            }
            return offset;
        }

        /// <summary>Футы в целые миллиметры строкой.</summary>
        private static string FormatMm(double feet)
        {
            // Example: 1 ft divides back to 304.8 mm and rounds to 305, which is then formatted in
            // the current culture.
            return System.Math.Round(feet / MmToFeet).ToString(StringTable.GetIntegerFormat(), System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>Новый изометрический 3D-вид без шаблона.</summary>
        private static View3D CreateView3D(Document doc)
        {
            try
            {
                var viewType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(type => type.ViewFamily == ViewFamily.ThreeDimensional);
                if (viewType == null) return null;
                // Uses the first 3D view family type found. Creating the view changes the model,
                // so the caller needs an open transaction.
                View3D view = View3D.CreateIsometric(doc, viewType.Id);
                if (view == null) return null;
                // An 8-character piece of a new GUID keeps repeated calls from producing the same
                // view name.
                view.Name = StringTable.GetString571() + System.Guid.NewGuid().ToString(StringTable.GetString572()).Substring(0, 8);
                try { if (view.ViewTemplateId != ElementId.InvalidElementId) view.ViewTemplateId = ElementId.InvalidElementId; }
                catch { }
                return view;
            }
            catch { return null; }
        }

        /// <summary>
        /// Выбранные комнаты, а если выбора нет — все размещённые комнаты проекта. Второе —
        /// отдельным флагом.
        /// </summary>
        public static List<Room> GetTargetRooms(UIDocument uidoc, out bool wholeModel)
        {
            wholeModel = false;
            var rooms = new List<Room>();
            if (uidoc == null || uidoc.Document == null) return rooms;
            Document doc = uidoc.Document;
            try
            {
                foreach (ElementId id in uidoc.Selection.GetElementIds())
                {
                    // Selected elements that are not rooms are skipped. Selected rooms are kept
                    // even when unplaced, while the whole-model path filters unplaced rooms out.
                    if (doc.GetElement(id) is Room room) rooms.Add(room);
                }
            }
            catch { }
            // wholeModel becomes true only when the selection yields no rooms, which lets callers
            // tell the two sources apart.
            if (rooms.Count > 0) return rooms;
            wholeModel = true;
            try { rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().OfType<Room>().Where(room => !IsUnplacedRoom(room)).ToList(); }
            catch { }
            return rooms;
        }
    }
}
