using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;
using AlraDex.Core;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Нумерация квартир: порядок по корпусу, секции, этажу и углу начала (или вдоль линии обхода),
    /// номера по NumberSequence и их запись в параметр номера квартиры.
    /// </summary>
    public static class NumberingService
    {
        /// <summary>Полоса по Y, в которой квартиры считаются одним рядом (около метра).</summary>
        private const double BandFt = 3.28;

        /// <summary>Номер, который получит одна квартира.</summary>
        public class NumberPlan
        {
            public ApartmentEntry Apartment { get; set; }
            public string Was { get; set; } = string.Empty;
            public string Now { get; set; } = string.Empty;
            /// <summary>Почему префикс из параметра не взят (значения у помещений разные).</summary>
            public string PrefixRemark { get; set; }
            /// <summary>Входная дверь не найдена: место квартиры взято по её самому большому помещению.</summary>
            public bool DoorMissing { get; set; }
            /// <summary>Заблокированная квартира: номер не меняется.</summary>
            public bool Held { get; set; }
            public bool Changed => !Held && !string.Equals(Was, Now, StringComparison.Ordinal);
            public string Key => Apartment != null ? Apartment.Key ?? string.Empty : string.Empty;
        }

        /// <summary>Номера квартир по порядку обхода; квартиры в ответе идут в этом порядке.</summary>
        public static List<NumberPlan> Plan(Document doc, IList<ApartmentEntry> apartments, ApartmentsSettings settings, Curve path)
        {
            var plans = new List<NumberPlan>();
            if (apartments == null || apartments.Count == 0 || settings == null) return plans;
            Dictionary<string, EntryDoor.Result> doors = doc == null ? new Dictionary<string, EntryDoor.Result>() : EntryDoor.Find(doc, apartments);
            var slots = new List<NumberSlot>();
            foreach (IGrouping<string, ApartmentEntry> group in Groups(Sort(doc, apartments, settings, path, doors), settings, path != null))
            {
                foreach (ApartmentEntry apartment in group)
                {
                    bool held = apartment.Locked && !settings.CalcLocked;
                    string remark = null;
                    string prefix = held ? string.Empty : Prefix(doc, apartment, settings, out remark);
                    string was = apartment.Number ?? string.Empty;
                    slots.Add(new NumberSlot(group.Key, LowestLevel(apartment), prefix, was, held));
                    EntryDoor.Result door;
                    bool doorFound = apartment.Key != null && doors.TryGetValue(apartment.Key, out door) && door.Found;
                    plans.Add(new NumberPlan { Apartment = apartment, Was = was, PrefixRemark = remark, Held = held, DoorMissing = !doorFound });
                }
            }
            NumberSequence.Assign(slots, settings);
            for (int i = 0; i < plans.Count; i++) plans[i].Now = slots[i].Now;
            return plans;
        }

        /// <summary>Записывает номера незаблокированных квартир в параметр номера квартиры их помещений.</summary>
        public static OperationResult Apply(Document doc, IList<NumberPlan> plans, ApartmentsSettings settings)
        {
            var result = new OperationResult();
            if (doc == null || plans == null || plans.Count == 0 || settings == null) return result;
            string parameter = settings.ParamName(ApartmentParams.ApartmentNumber);
            using (Transaction tx = ApiContext.Begin(doc, "AlraDex: нумерация квартир"))
            {
                foreach (NumberPlan plan in plans)
                {
                    if (plan == null || plan.Apartment == null) continue;
                    if (plan.Held) { result.Skipped++; continue; }
                    bool landed = false;
                    foreach (RoomEntry entry in plan.Apartment.Rooms)
                    {
                        Room room = entry == null ? null : doc.GetElement(entry.Id) as Room;
                        if (room != null && ParamService.Set(room, parameter, plan.Now, result))
                        {
                            result.Rooms++;
                            landed = true;
                        }
                    }
                    if (landed) result.Apartments++;
                }
                string reason;
                if (!ApiContext.Commit(tx, out reason))
                    return new OperationResult { RolledBack = true, Failures = { ApiContext.RolledBack("Revit отменил запись номеров, модель не изменена.", reason) } };
            }
            foreach (NumberPlan plan in plans.Where(p => p != null && p.Apartment != null && !p.Held))
                plan.Apartment.Number = plan.Now;
            return result;
        }

        /// <summary>Кривая линии модели или детализации; для другого элемента — ничего.</summary>
        public static Curve PathFrom(Document doc, ElementId id)
        {
            if (doc == null || id == null || id == ElementId.InvalidElementId) return null;
            try { return (doc.GetElement(id) as CurveElement)?.GeometryCurve; }
            catch { return null; }
        }

        /// <summary>Корпус и секция квартиры: одна группа для начала нумерации.</summary>
        public static string SpatialKey(ApartmentEntry apartment)
        {
            return (apartment?.Building ?? string.Empty).Trim() + " / " + (apartment?.Section ?? string.Empty).Trim();
        }

        /// <summary>Первый номер: целое больше нуля, иначе 1.</summary>
        public static int Start(string text)
        {
            int value;
            return int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value > 0 ? value : 1;
        }

        /// <summary>Ширина номера по первому номеру: «001» даёт 3 знака (не больше 9), не цифры — 1.</summary>
        public static int Width(string text)
        {
            string trimmed = (text ?? string.Empty).Trim();
            if (trimmed.Length == 0 || !trimmed.All(ch => ch >= '0' && ch <= '9')) return 1;
            return Math.Min(trimmed.Length, 9);
        }

        private static IEnumerable<IGrouping<string, ApartmentEntry>> Groups(List<ApartmentEntry> sorted, ApartmentsSettings settings, bool alongPath)
        {
            // Вдоль линии обхода все квартиры — одна группа. Порядок групп — естественный по имени,
            // а внутри группы остаётся порядок обхода.
            var groups = sorted.GroupBy(a => alongPath ? string.Empty : GroupKey(a, settings)).ToList();
            return settings.NumberingDescending
                ? groups.OrderByDescending(g => g.Key, new NaturalOrder())
                : groups.OrderBy(g => g.Key, new NaturalOrder());
        }

        private static string GroupKey(ApartmentEntry apartment, ApartmentsSettings settings)
        {
            var parts = new List<string>();
            if (settings.GroupByBuilding) parts.Add((apartment.Building ?? string.Empty).Trim());
            if (settings.GroupBySection) parts.Add((apartment.Section ?? string.Empty).Trim());
            return string.Join(" / ", parts);
        }

        private static string Prefix(Document doc, ApartmentEntry apartment, ApartmentsSettings settings, out string remark)
        {
            remark = null;
            var parts = new List<string>();
            if (settings.AddBuildingToNumber && !string.IsNullOrWhiteSpace(apartment.Building)) parts.Add(apartment.Building.Trim());
            if (settings.AddSectionToNumber && !string.IsNullOrWhiteSpace(apartment.Section)) parts.Add(apartment.Section.Trim());
            if (settings.AddParameterToNumber)
            {
                string value;
                string parameter = (settings.NumberPrefixParameter ?? string.Empty).Trim();
                if (parameter.Length == 0)
                {
                    value = apartment.Rooms.Select(r => r.Purpose).FirstOrDefault(p => !string.IsNullOrWhiteSpace(p));
                }
                else
                {
                    value = Common(apartment.Rooms.Select(r => doc == null ? null : ParamService.GetText(doc.GetElement(r.Id), parameter)));
                    if (value == null) remark = "у помещений квартиры разные значения «" + parameter + "»";
                }
                if (!string.IsNullOrWhiteSpace(value)) parts.Add(value.Trim());
            }
            if (parts.Count == 0) return string.Empty;
            string separator = settings.Separator ?? string.Empty;
            return string.Join(separator, parts) + separator;
        }

        /// <summary>Общее значение (после обрезки пробелов); разные значения — null, ни одного — пусто.</summary>
        private static string Common(IEnumerable<string> values)
        {
            string common = null;
            foreach (string value in values)
            {
                string trimmed = (value ?? string.Empty).Trim();
                if (common == null) common = trimmed;
                else if (!string.Equals(common, trimmed, StringComparison.CurrentCulture)) return null;
            }
            return common ?? string.Empty;
        }

        private static List<ApartmentEntry> Sort(Document doc, IList<ApartmentEntry> apartments, ApartmentsSettings settings,
            Curve path, IDictionary<string, EntryDoor.Result> doors)
        {
            bool descending = settings.NumberingDescending;
            IOrderedEnumerable<ApartmentEntry> byLevel = descending
                ? apartments.OrderByDescending(LowestLevel)
                : apartments.OrderBy(LowestLevel);
            if (path != null)
                return byLevel.ThenBy(a => Along(path, PointOf(a, doors))).ThenBy(a => a.Key ?? string.Empty, StringComparer.CurrentCulture).ToList();
            if (settings.NumberingOrder == NumberingOrderKind.Rows)
                return byLevel.ThenByDescending(a => Band(PointOf(a, doors))).ThenBy(a => PointOf(a, doors)?.X ?? 0)
                    .ThenBy(a => a.Key ?? string.Empty, StringComparer.CurrentCulture).ToList();

            bool clockwise = settings.NumberingOrder == NumberingOrderKind.Clockwise;
            var sorted = new List<ApartmentEntry>();
            var blocks = apartments.GroupBy(SpatialKey);
            foreach (IGrouping<string, ApartmentEntry> block in descending ? blocks.OrderByDescending(b => b.Key, new NaturalOrder()) : blocks.OrderBy(b => b.Key, new NaturalOrder()))
            {
                ApartmentEntry first = null;
                XYZ start = settings.NumberingCorner == StartCorner.Picked ? StartPoint(doc, block.Key, settings, block, doors, out first) : null;
                var floors = block.GroupBy(LowestLevel);
                foreach (IGrouping<double, ApartmentEntry> floor in descending ? floors.OrderByDescending(f => f.Key) : floors.OrderBy(f => f.Key))
                    sorted.AddRange(AroundCenter(floor.ToList(), doors, settings.NumberingCorner, start, clockwise, first));
            }
            return sorted;
        }

        /// <summary>
        /// Квартиры этажа по углу вокруг центра их точек, начиная с угла начала (или выбранного
        /// помещения); квартиры без точки — в конце по ключу.
        /// </summary>
        private static List<ApartmentEntry> AroundCenter(List<ApartmentEntry> apartments, IDictionary<string, EntryDoor.Result> doors,
            StartCorner corner, XYZ start, bool clockwise, ApartmentEntry first)
        {
            var placed = apartments.Where(a => PointOf(a, doors) != null).ToList();
            var unplaced = apartments.Where(a => PointOf(a, doors) == null).OrderBy(a => a.Key ?? string.Empty, StringComparer.CurrentCulture).ToList();
            if (placed.Count == 0) return unplaced;
            double minX = placed.Min(a => PointOf(a, doors).X), maxX = placed.Max(a => PointOf(a, doors).X);
            double minY = placed.Min(a => PointOf(a, doors).Y), maxY = placed.Max(a => PointOf(a, doors).Y);
            double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
            double ox, oy;
            if (start != null) { ox = start.X; oy = start.Y; }
            else
            {
                ox = corner == StartCorner.TopRight || corner == StartCorner.BottomRight ? maxX : minX;
                oy = corner == StartCorner.BottomRight || corner == StartCorner.BottomLeft ? minY : maxY;
            }
            double origin = Math.Atan2(oy - cy, ox - cx);
            List<ApartmentEntry> result = placed.OrderBy(a =>
            {
                XYZ p = PointOf(a, doors);
                double turn = Math.Atan2(p.Y - cy, p.X - cx) - origin;
                if (clockwise) turn = -turn;
                turn %= 2 * Math.PI;
                return turn < -1e-9 ? turn + 2 * Math.PI : turn;
            }).ThenBy(a => a.Key ?? string.Empty, StringComparer.CurrentCulture).ToList();
            result.AddRange(unplaced);
            if (first != null && result.Remove(first)) result.Insert(0, first);
            return result;
        }

        private static XYZ StartPoint(Document doc, string groupKey, ApartmentsSettings settings, IEnumerable<ApartmentEntry> apartments,
            IDictionary<string, EntryDoor.Result> doors, out ApartmentEntry first)
        {
            first = null;
            NumberingStartRoom start = doc == null ? null : settings.NumberingStartRooms.FirstOrDefault(r => r.GroupKey == groupKey);
            Room room = start == null || string.IsNullOrWhiteSpace(start.RoomUniqueId) ? null : doc.GetElement(start.RoomUniqueId) as Room;
            if (room == null) return null;
            first = apartments.FirstOrDefault(a => a.Rooms.Any(r => r != null && r.Id == room.Id));
            return (first != null ? PointOf(first, doors) : null) ?? RoomGeometry.Point(room);
        }

        private static double LowestLevel(ApartmentEntry apartment)
        {
            return apartment.Rooms.Count == 0 ? 0 : apartment.Rooms.Min(r => r.LevelElevation);
        }

        /// <summary>Точка квартиры: её входная дверь, иначе точка самого большого помещения.</summary>
        private static XYZ PointOf(ApartmentEntry apartment, IDictionary<string, EntryDoor.Result> doors)
        {
            EntryDoor.Result door;
            if (apartment.Key != null && doors.TryGetValue(apartment.Key, out door) && door.Found && door.Point != null) return door.Point;
            return apartment.Rooms.Where(r => r.Point != null).OrderByDescending(r => r.Area).FirstOrDefault()?.Point;
        }

        private static double Band(XYZ point) => point == null ? 0 : Math.Floor(point.Y / BandFt);

        /// <summary>Место точки вдоль линии: длина ломаной линии до ближайшей к точке позиции.</summary>
        private static double Along(Curve path, XYZ point)
        {
            if (point == null) return 0;
            IList<XYZ> pts = path.Tessellate();
            double best = double.MaxValue, at = 0, walked = 0;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                double dx = pts[i + 1].X - pts[i].X, dy = pts[i + 1].Y - pts[i].Y, len = Math.Sqrt(dx * dx + dy * dy);
                double t = len < 1e-9 ? 0 : Math.Max(0, Math.Min(1, ((point.X - pts[i].X) * dx + (point.Y - pts[i].Y) * dy) / (len * len)));
                double px = pts[i].X + t * dx - point.X, py = pts[i].Y + t * dy - point.Y, d = px * px + py * py;
                if (d < best) { best = d; at = walked + t * len; }
                walked += len;
            }
            return at;
        }
    }
}
