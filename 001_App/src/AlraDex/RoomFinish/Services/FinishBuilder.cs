/*
 * Builds room finishes in a Revit document: finish walls, a floor, skirting (low walls) and a
 * ceiling, all taken from each room's flattened boundary loops. Build matches each room to a rule
 * through a key parameter. If the caller lists earlier finish for the room, Build removes it
 * first. It then calls BuildRoom, which hands geometry to Walls and Slab, and those tag every new
 * element with the room's UniqueId and finish kind. All of this runs in one transaction, and a
 * failed commit discards the tallies. FinishIndex<T> separately tracks finish items per room, plus
 * an inverse item-number-to-room map, kept current by Reset or Apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Core;
using AlraDex.RoomFinish.Models;
using ExistingPolicy = Planning.ConflictAction;
using FinishKind = Planning.FinishKind;
using FinishResult = Planning.BuildStats;
namespace AlraDex.RoomFinish.Services
{
    /// <summary>Строит стены отделки, плинтус, пол и потолок по контурам помещений.</summary>
    public static class FinishBuilder
    {
        /// <summary>
        /// Revit stores lengths in feet (304.8 mm each), so every millimetre setting is multiplied
        /// by this; for example, 2700 mm becomes about 8.858 ft.
        /// </summary>
        private const double MmToFeet = 1.0 / 304.8;

        /// <summary>
        /// Candidate parameter names, tried in order; Write stops at the first one that exists on
        /// the element as a writable string, and NameNames is used the same way.
        /// </summary>
        private static readonly string[] NumberNames =
            { "TELRETIA_Номер помещения", "ADSK_Номер помещения", "Номер помещения" };
        private static readonly string[] NameNames =
            { "TELRETIA_Имя помещения", "ADSK_Наименование помещения", "Имя помещения" };

        /// <summary>
        /// Returns counts of created and removed elements plus per-room failure lines. `existing`
        /// maps a room UniqueId to element ids built for that room earlier and may be null.
        /// </summary>
        public static FinishResult Build(Document doc, IList<Room> rooms,
            FinishSettings settings, IDictionary<string, List<ElementId>> existing)
        {
            var result = new FinishResult();
            // Missing inputs return an empty result before any transaction is opened.
            if (doc == null || rooms == null || rooms.Count == 0 || settings == null) return result;

            // Справочник типов строится один раз на всё построение
            // и сразу отдаёт объект по имени.
            var types = new TypeCatalog(doc);

            using (var ta = ApiContext.Begin(doc, "AlraDex: отделка помещений"))
            {
                // Each room is isolated: an exception while clearing or building is written to
                // Failures and the loop moves on to the next room.
                foreach (var room in rooms)
                {
                    if (room == null) continue;
                    var rule = Match(settings, RoomKey(room, settings.KeyParameter));
                    // With no keyed match and no default rule the room is skipped and not counted
                    // in Rooms.
                    if (rule == null) continue;

                    // Перестройка заменяет отделку на месте, а не кладёт её второй раз
                    // поверх первой.
                    if (existing != null && existing.TryGetValue(room.UniqueId,
                            out var old) && old.Count > 0)
                    {
                        // Under the Skip policy a room that already has finish is left as is and
                        // is not counted.
                        if (settings.Existing == ExistingPolicy.Skip) continue; // уже сделано
                        try
                        {
                            // Ids whose element no longer exists are filtered out first, so only
                            // live elements are passed to Delete.
                            doc.Delete(old.Where(id => doc.GetElement(id) != null).ToList());
                            result.Removed += old.Count;
                        }
                        catch (Exception ex)
                        {
                            // A failed removal is only reported; building for this room still
                            // continues afterwards.
                            result.Failures.Add(RevitErrors.Line(
                                Describe(room) + ": не удалось убрать старую отделку", ex));
                        }
                    }

                    try { BuildRoom(doc, room, rule, settings, types, result); }
                    catch (Exception ex)
                    {
                        result.Failures.Add(RevitErrors.Line(Describe(room), ex));
                    }
                    // Counts every room that reached the build step, including those whose
                    // BuildRoom call threw.
                    result.Rooms++;
                }

                // If Revit refuses the commit, the tallies no longer describe the model, so a
                // fresh result holding a single rollback line replaces them.
                if (!ApiContext.Commit(ta, out var why))
                {
                    return new FinishResult
                    {
                        Failures = { ApiContext.RolledBack(
                            "Revit отменил построение целиком, модель не изменена.", why) }
                    };
                }
            }
            return result;
        }

        // ----------------------------------------------------------------- помещение

        private static void BuildRoom(Document doc, Room room, FinishRule rule,
            FinishSettings settings, TypeCatalog types, FinishResult result)
        {
            // The level hosts every created element, and its elevation is the datum for the
            // boundary loops.
            var level = doc.GetElement(room.LevelId) as Level;
            if (level == null) { result.Failures.Add(Describe(room) + ": нет уровня."); return; }

            var levelZ = level.Elevation;
            // The room's lower offset lifts everything above the level; a missing parameter counts
            // as zero.
            var p = room.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET);
            var baseOffset = p != null ? p.AsDouble() : 0.0;

            // Loops are flattened at the room's actual base height; without at least one loop
            // nothing can be built, so the room is reported and left.
            var loops = RoomBoundary.FlatLoops(room, levelZ + baseOffset);
            if (loops.Count == 0)
            {
                result.Failures.Add(Describe(room) + ": не удалось прочитать контур помещения.");
                return;
            }

            // A positive WallHeightMm overrides the room's own height; for example, 3000 mm gives
            // about 9.843 ft, while 0 falls back to RoomHeight.
            var height = settings.WallHeightMm > 0
                ? settings.WallHeightMm * MmToFeet
                : RoomHeight(room);

            // Set only when a floor was really created, because the skirting bottom depends on it.
            bool floorMade = false;

            // ---- стены отделки: вдоль контура помещения
            if (settings.MakeWalls)
            {
                // A blank or unknown type name yields null, and this element kind is then skipped
                // for the room without a failure line.
                var wall = types.Wall(rule.WallType);
                if (wall != null)
                    result.Walls += Walls(doc, room, loops, wall, level, baseOffset,
                        height - settings.WallTopOffsetMm * MmToFeet,
                        FinishKind.Walls, settings);
            }

            // ---- пол: контур помещения + смещение вверх
            if (settings.MakeFloor)
            {
                // The floor sits FloorOffsetMm above the room base; for example, an offset of 0
                // and 50 mm puts it at about 0.164 ft.
                var floorType = types.Floor(rule.FloorType);
                if (floorType != null &&
                    Slab(doc, room, loops, floorType.Id, level,
                        baseOffset + settings.FloorOffsetMm * MmToFeet,
                        FinishKind.Floor, settings, result))
                {
                    result.Floors++;
                    floorMade = true;
                }
            }

            // ---- плинтус: высота низа зависит от того, построен ли пол
            if (settings.MakeBase)
            {
                // Skirting is a wall type whose height is at least 10 mm: a rule value of 0 gives
                // 10 mm and 80 gives 80 mm.
                var basePlint = types.Wall(rule.BaseType);
                if (basePlint != null)
                    result.Bases += Walls(doc, room, loops, basePlint, level,
                        baseOffset + Planning.OffsetMath.IfEnabled(floorMade,
                            settings.FloorOffsetMm) * MmToFeet,
                        Math.Max(rule.BaseHeightMm, 10) * MmToFeet,
                        FinishKind.Base, settings);
            }

            // ---- потолок: контур помещения, верх помещения
            if (settings.MakeCeiling && CanMakeCeiling)
            {
                // The ceiling goes at the full height above the room base and is not reduced by
                // WallTopOffsetMm, so it can sit above the finish walls.
                var ceilType = types.Ceiling(rule.CeilingType);
                if (ceilType != null &&
                    Slab(doc, room, loops, ceilType.Id, level,
                        baseOffset + height, FinishKind.Ceiling, settings, result))
                    result.Ceilings++;
            }
        }

        /// <summary>Стены вдоль контура помещения. Контур сдвигается внутрь на половину
        /// толщины типа, чтобы грань стены легла на границу помещения.</summary>
        private static int Walls(Document doc, Room room, IList<CurveLoop> loops, WallType type,
            Level level, double baseOffset, double height, FinishKind kind, FinishSettings settings)
        {
            // A non-positive height, for example a top offset larger than the height, creates
            // nothing and returns 0.
            if (height <= 0) return 0;

            double half = 0;
            // If the type width cannot be read, half stays 0 and the walls are centred on the
            // boundary instead of having a face on it.
            try { half = type.Width / 2; } catch { }

            int made = 0;
            // The third Inset argument is true for every loop after the first.
            for (int i = 0; i < loops.Count; i++)
            {
                // Each curve of the inset profile becomes its own wall, and made counts only those
                // actually created.
                var profile = RoomBoundary.Inset(loops[i], half, i > 0);
                foreach (var curve in RoomBoundary.Curves(profile))
                {
                    Wall w;
                    try
                    {
                        // The wall is not flipped and not structural; a curve Revit rejects is
                        // skipped silently and adds nothing to the count.
                        w = Wall.Create(doc, curve, type.Id, level.Id, height, baseOffset, false, false);
                    }
                    catch { continue; }
                    if (w == null) continue;

                    // Turning off room bounding keeps finish walls from redefining the boundary of
                    // the room they line.
                    Set(w, BuiltInParameter.WALL_ATTR_ROOM_BOUNDING, 0);
                    FinishMark.Set(w, room.UniqueId, kind);
                    WriteRoomParams(w, room, settings);
                    made++;
                }
            }
            return made;
        }

        /// <summary>Можно ли создавать потолки.</summary>
        public static bool CanMakeCeiling { get { return true; } }

        /// <summary>
        /// Returns true only when the floor or ceiling was created and tagged. Any exception is
        /// logged with a floor or ceiling suffix and yields false, so the caller's counter is not
        /// raised.
        /// </summary>
        private static bool Slab(Document doc, Room room, IList<CurveLoop> loops,
            ElementId typeId, Level level, double offset,
            FinishKind kind, FinishSettings settings, FinishResult result)
        {
            try
            {
                Element made;
                if (kind == FinishKind.Ceiling)
                {
                    // The element is created at the level, and its height offset is applied
                    // afterwards through the height parameter.
                    var c = Ceiling.Create(doc, loops, typeId, level.Id);
                    if (c == null) return false;
                    // Set swallows errors, so if the parameter is missing or read-only the ceiling
                    // stays at level height.
                    Set(c, BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM, offset);
                    made = c;
                }
                else
                {
                    var f = Floor.Create(doc, loops, typeId, level.Id);
                    if (f == null) return false;
                    Set(f, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, offset);
                    made = f;
                }
                FinishMark.Set(made, room.UniqueId, kind);
                WriteRoomParams(made, room, settings);
                return true;
            }
            catch (Exception ex)
            {
                result.Failures.Add(RevitErrors.Line(Describe(room) +
                    (kind == FinishKind.Ceiling ? ": потолок" : ": пол"), ex));
                return false;
            }
        }

        /// <summary>Номер и имя помещения переносятся на элемент отделки — в первый
        /// найденный записываемый строковый параметр из списка.</summary>
        private static void WriteRoomParams(Element element, Room room, FinishSettings settings)
        {
            // Copying is optional; when it is off, elements carry only the FinishMark tag.
            if (!settings.WriteRoomParams || element == null || room == null) return;
            var number = room.get_Parameter(BuiltInParameter.ROOM_NUMBER);
            var name = room.get_Parameter(BuiltInParameter.ROOM_NAME);
            Write(element, NumberNames, number != null ? number.AsString() : null);
            Write(element, NameNames, name != null ? name.AsString() : null);
        }

        private static void Write(Element element, IEnumerable<string> names, string value)
        {
            // Empty room values are not written, so existing text on the element is not blanked.
            if (string.IsNullOrEmpty(value)) return;
            foreach (var name in names)
            {
                try
                {
                    // Only the first parameter with a given name is checked; if it is read-only or
                    // not a string, the next name in the list is tried.
                    var found = element.GetParameters(name);
                    if (found == null || found.Count == 0) continue;
                    var p = found[0];
                    if (p.IsReadOnly || p.StorageType != StorageType.String) continue;
                    p.Set(value);
                    return;
                }
                catch { }
            }
        }

        /// <summary>
        /// Used for lengths in feet; a missing, read-only or failing parameter is silently ignored.
        /// </summary>
        private static void Set(Element element, BuiltInParameter id, double value)
        {
            try { var p = element.get_Parameter(id); if (p != null && !p.IsReadOnly) p.Set(value); }
            catch { }
        }

        /// <summary>
        /// The integer overload handles yes/no parameters, with 0 meaning off.
        /// </summary>
        private static void Set(Element element, BuiltInParameter id, int value)
        {
            try { var p = element.get_Parameter(id); if (p != null && !p.IsReadOnly) p.Set(value); }
            catch { }
        }

        /// <summary>
        /// Tries ROOM_HEIGHT, then UnboundedHeight, then 2700 mm. Values of 0.01 ft (about 3 mm) or
        /// less are treated as unset.
        /// </summary>
        public static double RoomHeight(Room room)
        {
            try
            {
                var p = room.get_Parameter(BuiltInParameter.ROOM_HEIGHT);
                if (p != null)
                {
                    var h = p.AsDouble();
                    if (h > 0.01) return h;
                }
            }
            catch { }
            try { var h = room.UnboundedHeight; if (h > 0.01) return h; } catch { }
            return 2700 * MmToFeet;
        }

        // ----------------------------------------------------------------- ключ

        public static string RoomKey(Room room, string parameterName)
        {
            // Any miss returns an empty string, which Match treats as no key and answers with the
            // default rule.
            if (room == null || string.IsNullOrWhiteSpace(parameterName)) return string.Empty;
            try
            {
                var found = room.GetParameters(parameterName);
                if (found == null || found.Count == 0) return string.Empty;
                var p = found[0];
                // Strings come back raw and integers as decimal text. Doubles and other storage
                // types use the display string, which follows the document's unit formatting.
                switch (p.StorageType)
                {
                    case StorageType.String: return p.AsString() ?? string.Empty;
                    case StorageType.Integer: return p.AsInteger().ToString();
                    case StorageType.Double: return p.AsValueString() ?? string.Empty;
                    default: return p.AsValueString() ?? string.Empty;
                }
            }
            catch { return string.Empty; }
        }

        /// <summary>Правило для помещения: ключ, затем строка без ключа, затем «нет».</summary>
        public static FinishRule Match(FinishSettings settings, string key)
        {
            // Example: with rules [Key "Wet", Default], the key "wet" matches the first rule
            // because comparison ignores case. The key "Dry" falls to Default, and with no default
            // row the result is null.
            if (settings == null || settings.Rules == null) return null;
            if (!string.IsNullOrWhiteSpace(key))
            {
                // Default rows never take part in keyed matching, even when their Key is filled.
                var exact = settings.Rules.FirstOrDefault(r =>
                    !r.IsDefault && string.Equals(r.Key, key, StringComparison.CurrentCultureIgnoreCase));
                if (exact != null) return exact;
            }
            return settings.Rules.FirstOrDefault(r => r.IsDefault);
        }

        public static string Describe(Room room)
        {
            // Produces the room label used as the prefix of every failure line, with a placeholder
            // when the number is empty.
            if (room == null) return "помещение";
            var n = room.get_Parameter(BuiltInParameter.ROOM_NUMBER);
            var name = room.get_Parameter(BuiltInParameter.ROOM_NAME);
            var number = n != null ? n.AsString() : null;
            var text = name != null ? name.AsString() : null;
            if (string.IsNullOrEmpty(number)) number = "б/н";
            return "Помещение " + number + (string.IsNullOrEmpty(text) ? string.Empty : " «" + text + "»");
        }

        // ----------------------------------------------------------------- типы

        public static List<string> WallTypeNames(Document doc) { return Names<WallType>(doc); }
        public static List<string> FloorTypeNames(Document doc) { return Names<FloorType>(doc); }

        /// <summary>
        /// Ceiling types are gathered by category rather than by class. The result is distinct
        /// non-empty names sorted by current culture, or an empty list on a null document or any
        /// error.
        /// </summary>
        public static List<string> CeilingTypeNames(Document doc)
        {
            var names = new List<string>();
            if (doc == null) return names;
            try
            {
                names = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Ceilings)
                    .WhereElementIsElementType()
                    .Cast<ElementType>()
                    .Select(t => t.Name)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Distinct()
                    .OrderBy(n => n, StringComparer.CurrentCulture)
                    .ToList();
            }
            catch { }
            return names;
        }

        /// <summary>
        /// Shared by the wall and floor name lists; duplicates are removed case-sensitively.
        /// </summary>
        private static List<string> Names<T>(Document doc) where T : ElementType
        {
            var names = new List<string>();
            if (doc == null) return names;
            try
            {
                names = new FilteredElementCollector(doc)
                    .OfClass(typeof(T))
                    .Cast<T>()
                    .Select(t => t.Name)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Distinct()
                    .OrderBy(n => n, StringComparer.CurrentCulture)
                    .ToList();
            }
            catch { }
            return names;
        }

        /// <summary>Типы стен/полов/потолков по имени — обходить модель на каждое
        /// помещение незачем; справочник строится один раз.</summary>
        private class TypeCatalog
        {
            private readonly Dictionary<string, WallType> _walls;
            private readonly Dictionary<string, FloorType> _floors;
            private readonly Dictionary<string, ElementType> _ceilings;

            public TypeCatalog(Document doc)
            {
                _walls = Load<WallType>(doc);
                _floors = Load<FloorType>(doc);
                _ceilings = LoadCeilings(doc);
            }

            /// <summary>
            /// Keys ignore case by current culture; when two types share a name, the last one
            /// enumerated wins.
            /// </summary>
            private static Dictionary<string, T> Load<T>(Document doc) where T : ElementType
            {
                var d = new Dictionary<string, T>(StringComparer.CurrentCultureIgnoreCase);
                try
                {
                    foreach (var t in new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>())
                        if (!string.IsNullOrEmpty(t.Name)) d[t.Name] = t;
                }
                catch { }
                return d;
            }

            private static Dictionary<string, ElementType> LoadCeilings(Document doc)
            {
                var d = new Dictionary<string, ElementType>(StringComparer.CurrentCultureIgnoreCase);
                try
                {
                    foreach (var t in new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Ceilings)
                        .WhereElementIsElementType().Cast<ElementType>())
                        if (!string.IsNullOrEmpty(t.Name)) d[t.Name] = t;
                }
                catch { }
                return d;
            }

            /// <summary>
            /// Blank names return null without a lookup, just like names that are not found.
            /// </summary>
            public WallType Wall(string name) { WallType t; return string.IsNullOrWhiteSpace(name) || !_walls.TryGetValue(name, out t) ? null : t; }
            public FloorType Floor(string name) { FloorType t; return string.IsNullOrWhiteSpace(name) || !_floors.TryGetValue(name, out t) ? null : t; }
            public ElementType Ceiling(string name) { ElementType t; return string.IsNullOrWhiteSpace(name) || !_ceilings.TryGetValue(name, out t) ? null : t; }
        }
    }

    /// <summary>Свои ранее созданные элементы отделки по помещениям и обратный указатель
    /// «элемент → помещение» для инкрементального обновления.</summary>
    public sealed class FinishIndex<T>
    {
        /// <summary>
        /// Maps an item to the numeric id that keys _owner and identifies it in lists. Every item
        /// in a _byRoom list has an _owner entry naming that room, and empty lists are removed.
        /// </summary>
        private readonly Func<T, long> _number;
        private readonly Dictionary<string, List<T>> _byRoom =
            new Dictionary<string, List<T>>(StringComparer.Ordinal);
        private readonly Dictionary<long, string> _owner = new Dictionary<long, string>();

        public FinishIndex(Func<T, long> number)
        {
            if (number == null) throw new ArgumentNullException("number");
            _number = number;
        }

        /// <summary>Помещение → его отделка.</summary>
        public IDictionary<string, List<T>> ByRoom { get { return _byRoom; } }

        /// <summary>Сколько элементов отделки учтено.</summary>
        public int Count { get { return _owner.Count; } }

        /// <summary>
        /// Count and Holds work on unique numbers, because Add ignores a number that is already
        /// present.
        /// </summary>
        public bool Holds(long number) { return _owner.ContainsKey(number); }

        /// <summary>Помещение-владелец или null, если отделка чужая.</summary>
        public string OwnerOf(long number)
        {
            string room; return _owner.TryGetValue(number, out room) ? room : null;
        }

        public int CountOf(string room)
        {
            List<T> list; return room != null && _byRoom.TryGetValue(room, out list) ? list.Count : 0;
        }

        /// <summary>Полный пересчёт по результату сборки — путь для первого обращения.</summary>
        public void Reset(IDictionary<string, List<T>> map)
        {
            // Reset is a full rebuild: both maps are cleared first, then every non-null room entry
            // is re-added. No affected-room set is returned.
            _byRoom.Clear();
            _owner.Clear();
            if (map == null) return;
            foreach (var pair in map)
            {
                if (pair.Key == null || pair.Value == null) continue;
                foreach (var id in pair.Value) Add(id, pair.Key, null);
            }
        }

        /// <summary>Учитывает удалённые, добавленные и изменённые элементы и возвращает
        /// затронутые помещения.</summary>
        public HashSet<string> Apply(IEnumerable<long> deleted, IEnumerable<T> added,
            IEnumerable<T> modified, Func<T, string> ownerOf)
        {
            // Returns the rooms whose finish list changed: rooms that lost deleted items, plus the
            // old and new rooms of re-added items.
            var rooms = new HashSet<string>(StringComparer.Ordinal);
            if (deleted != null && _owner.Count > 0)
                foreach (var number in deleted) Drop(number, rooms);

            // Without an owner resolver only deletions can be applied.
            if (ownerOf == null) return rooms;

            if (added != null)
                foreach (var id in added)
                {
                    // Items whose owner is null, or whose resolver throws, are ignored.
                    var owner = Owner(ownerOf, id);
                    if (owner == null) continue;
                    // Dropping first lets an item moved to another room be re-filed; both rooms
                    // end up in the returned set.
                    Drop(_number(id), rooms);
                    Add(id, owner, rooms);
                }

            if (modified != null)
                foreach (var id in modified)
                {
                    // An item already held keeps its recorded room, so a modified item is added
                    // only when it is new to the index.
                    if (Holds(_number(id))) continue;
                    var owner = Owner(ownerOf, id);
                    if (owner != null) Add(id, owner, rooms);
                }
            return rooms;
        }

        private static string Owner(Func<T, string> ownerOf, T id)
        {
            try { return ownerOf(id); } catch { return null; }
        }

        private void Add(T id, string room, ISet<string> rooms)
        {
            var number = _number(id);
            // A number already owned is not filed a second time, which keeps a single owner per
            // item.
            if (_owner.ContainsKey(number)) return;
            List<T> list;
            if (!_byRoom.TryGetValue(room, out list)) _byRoom[room] = list = new List<T>();
            list.Add(id);
            _owner[number] = room;
            if (rooms != null) rooms.Add(room);
        }

        private void Drop(long number, ISet<string> rooms)
        {
            string room;
            if (!_owner.TryGetValue(number, out room)) return;
            _owner.Remove(number);
            List<T> list;
            if (_byRoom.TryGetValue(room, out list))
            {
                // Removes every list entry carrying this number, and drops the room key once its
                // list is empty.
                list.RemoveAll(id => _number(id) == number);
                if (list.Count == 0) _byRoom.Remove(room);
            }
            if (rooms != null) rooms.Add(room);
        }
    }
}
