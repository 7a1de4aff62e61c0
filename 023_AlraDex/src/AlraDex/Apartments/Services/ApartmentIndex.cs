/*
 * Expands a selection of rooms into whole apartments by the text of their "id" parameter, finds ID
 * keys that more than one apartment shares, and builds apartment entries from the rooms that
 * remain. BuildApartments runs the full path: Expand, then the optional exclusion, then
 * FindConflicts (through Conflicts), then dropping every room whose key conflicts, and finally
 * CalcService.Build. Keys are the trimmed parameter text, compared with the current culture. A
 * room with an empty key is never part of a conflict and survives Expand only if it was itself a
 * seed. A key conflicts when one level holds two or more separate RoomClusters clusters, or when
 * its rooms span more levels than the "levelCount" parameter allows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Сборка квартир по ID: выбранные помещения дополняются всеми помещениями с тем же ID.
    /// </summary>
    public static class ApartmentIndex
    {
        /// <summary>
        /// Выбранные помещения плюс все размещённые помещения с теми же ID квартиры.
        /// Помещения без ID остаются как есть.
        /// </summary>
        public static List<Room> Expand(
            Document doc,
            IEnumerable<Room> seeds,
            ApartmentsSettings settings)
        {
            var result = new List<Room>();
            // Any null input gives an empty list instead of an exception.
            if (doc == null || seeds == null || settings == null) return result;

            string idParam = settings.ParamName("id");
            // keys collects the apartment IDs to pull in; ids keeps the result free of duplicates,
            // both repeated seeds and seeds that the document scan finds again.
            var keys = new HashSet<string>(StringComparer.CurrentCulture);
            var ids = new HashSet<ElementId>();
            foreach (var room in seeds)
            {
                if (room == null) continue;

                var key = KeyOf(room, idParam);
                // A seed that has a key is not added here; it enters the result only when the
                // document scan below returns it.
                if (key.Length > 0) keys.Add(key);
                else if (ids.Add(room.Id)) result.Add(room);
            }
            // When no seed carries an ID, the result is just the keyless seeds and the document is
            // not scanned.
            if (keys.Count == 0) return result;

            foreach (var room in ApartmentScope.PlacedInCurrentOption(doc))
            {
                var key = KeyOf(room, idParam);
                // Every placed room in the current option whose key matches a seed key is added
                // once, whatever part of the selection it came from.
                if (key.Length > 0 && keys.Contains(key) && ids.Add(room.Id))
                    result.Add(room);
            }
            return result;
        }

        /// <summary>
        /// ID, под которыми оказалось больше одной квартиры.
        /// </summary>
        public static ISet<string> FindConflicts(
            Document doc,
            IList<Room> rooms,
            ApartmentsSettings settings)
        {
            var set = new HashSet<string>(StringComparer.CurrentCulture);
            foreach (var conflict in Conflicts(doc, rooms, settings)) set.Add(conflict.Key);
            return set;
        }

        /// <summary>
        /// Подробный список конфликтов — то же, что FindConflicts, но с причиной и уровнями.
        /// Причины две: несколько отдельных групп помещений на одном уровне или уровней больше допустимого.
        /// </summary>
        public static List<IdConflict> Conflicts(
            Document doc,
            IList<Room> rooms,
            ApartmentsSettings settings)
        {
            var result = new List<IdConflict>();
            if (doc == null || rooms == null || rooms.Count == 0 || settings == null) return result;

            string idParam = settings.ParamName("id");
            string levelsParam = settings.ParamName("levelCount");

            var byKey = new Dictionary<string, List<Room>>(StringComparer.CurrentCulture);
            foreach (var room in rooms)
            {
                if (room == null)
                    continue;

                var key = KeyOf(room, idParam);
                if (key.Length == 0)
                    continue;

                if (!byKey.TryGetValue(key, out var list))
                    byKey[key] = list = new List<Room>();
                list.Add(room);
            }

            foreach (var pair in byKey)
            {
                var rs = pair.Value;
                // Rooms are grouped by level and sorted by that level's elevation, so
                // onLevels.Count is the number of distinct levels and the level names listed in a
                // conflict run from bottom to top.
                var onLevels = rs.GroupBy(ApartmentScope.LevelIdOf)
                    .OrderBy(g => ApartmentScope.LevelElevation(doc, g.First()))
                    .ToList();

                string reason = null;
                foreach (var box in onLevels)
                {
                    var rooms2 = box.ToList();
                    // A single room on a level can only form one cluster, so that level is
                    // skipped.
                    if (rooms2.Count < 2) continue;

                    // Each room becomes a plan box, and boxes within GapFeet of each other merge
                    // into one cluster. For example, two touching rooms plus a third 3 m away give
                    // 2 clusters, which means two apartments on one level share this ID.
                    var clusters = RoomClusters.Count(rooms2.Select(Box).ToList());
                    if (clusters >= 2)
                    {
                        reason = $"на уровне «{ApartmentScope.LevelName(doc, rooms2[0])}» квартир с этим ID: {clusters}";
                        // The search stops at the first split level, so the reason names the
                        // lowest such level.
                        break;
                    }
                }

                if (reason == null)
                {
                    // The level check runs only when no level is split. The limit is the largest
                    // one among the key's rooms, so a single room with levelCount 2 allows two
                    // levels for the whole key. For example, rooms on 3 levels with a maximum
                    // limit of 2 fail LevelsAllowed(3, 2).
                    int limit = rs.Max(r => LevelLimitOf(r, levelsParam));
                    if (!RoomClusters.LevelsAllowed(onLevels.Count, limit))
                        reason = $"помещения на {onLevels.Count} уровнях, а «{levelsParam}» {limit}";
                }

                if (reason == null) continue;

                var conflict = new IdConflict { Key = pair.Key, Reason = reason };
                // The conflict lists every room with the key, not only the rooms on the offending
                // level.
                conflict.Rooms.AddRange(rs.Select(r => r.Id));
                conflict.Levels.AddRange(onLevels.Select(g => ApartmentScope.LevelName(doc, g.First())));
                result.Add(conflict);
            }

            // Conflicts are ordered by key with NaturalOrder instead of in dictionary order.
            return result.OrderBy(c => c.Key, new NaturalOrder()).ToList();
        }

        /// <summary>Допустимое число уровней по параметру помещения. Пустой или нечитаемый — один уровень.</summary>
        public static int LevelLimitOf(Room room, string levelsParam)
        {
            // LevelLimit rounds half away from zero and clamps the result to 1..1000, so 2.5 gives
            // 3 and 0 or a negative value gives 1.
            if (!ParamService.TryGetNumber(room, levelsParam, false, out double value)) return 1;
            return RoomClusters.LevelLimit(value);
        }

        public static List<ApartmentEntry> BuildApartments(
            Document doc,
            IList<Room> scopeRooms,
            ApartmentsSettings settings,
            SourceSet source,
            out ISet<string> conflicts)
            => BuildApartments(doc, scopeRooms, settings, source, null, out conflicts);

        /// <summary>
        /// Квартиры из помещений. <paramref name="exclude"/> убирает помещения после дополнения по ID.
        /// Помещения с конфликтными ID в расчет не попадают.
        /// </summary>
        public static List<ApartmentEntry> BuildApartments(
            Document doc,
            IList<Room> scopeRooms,
            ApartmentsSettings settings,
            SourceSet source,
            Func<Room, bool> exclude,
            out ISet<string> conflicts)
        {
            var expanded = Expand(doc, scopeRooms ?? new List<Room>(), settings);
            // Exclusion is applied after expansion, so an excluded room is removed even when it
            // was pulled in only through its ID.
            if (exclude != null) expanded = expanded.Where(r => !exclude(r)).ToList();

            // Conflicts are checked on the set left after exclusion, so excluding rooms can clear
            // a conflict.
            conflicts = FindConflicts(doc, expanded, settings);
            if (conflicts.Count > 0)
            {
                string idParam = settings.ParamName("id");
                // C# lambdas cannot capture an out parameter, so the set is copied to a local
                // before the Where.
                var skip = conflicts;

                expanded = expanded
                    .Where(r => !skip.Contains(KeyOf(r, idParam)))
                    .ToList();
            }

            return CalcService.Build(doc, expanded, settings, source);
        }

        /// <summary>
        /// A missing value becomes an empty key, and trimming makes " 12 " and "12" the same
        /// apartment.
        /// </summary>
        private static string KeyOf(Room room, string idParam)
            => (ParamService.GetText(room, idParam) ?? string.Empty).Trim();

        /// <summary>Габарит помещения в плане (<seealso cref="RoomClusters.Box"/>) по рамке или по точке помещения.</summary>
        internal static RoomClusters.Box Box(Room room)
        {
            BoundingBoxXYZ bb = null;
            // An exception while reading the bounding box is handled the same way as a missing
            // box.
            try { bb = room.get_BoundingBox(null); }
            catch { bb = null; }

            if (bb != null && bb.Min != null && bb.Max != null)
                return new RoomClusters.Box(bb.Min.X, bb.Min.Y, bb.Max.X, bb.Max.Y);

            // Without a box, the room's point gives a zero-size box. Without a point, Box.Nowhere
            // makes RoomClusters.Gap infinite, so that room always forms a cluster of its own.
            var p = RoomGeometry.Point(room);
            return p == null ? RoomClusters.Box.Nowhere : new RoomClusters.Box(p.X, p.Y, p.X, p.Y);
        }

        /// <summary>
        /// Message for the user about what to do when IDs collide, pointing to rebuilding the
        /// apartments or merging them in the editor.
        /// </summary>
        public const string ConflictAdvice =
            "ID у двух квартир одинаковый, соберите квартиры заново. " +
            "Если это многоуровневая квартира, объедините её в «Редакторе».";
    }
}
