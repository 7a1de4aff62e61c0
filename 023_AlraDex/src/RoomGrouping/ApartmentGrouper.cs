/*
 * Groups rooms into apartments by the text of an ID parameter and rejects any ID whose rooms do
 * not form one apartment. GroupRooms first widens the selection through
 * CollectRoomsWithSharedKeys. GetKeys then runs BuildGroups, which splits each ID's rooms by
 * level, counts plan-connected parts per level with RoomClustering, and compares the level count
 * with a limit read from a second parameter. Levels of four or more rooms that look connected are
 * rechecked against room links fetched in one GetLinkPairs call. IDs with issues are dropped
 * before ApartmentBuilder.Build gets the remaining rooms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ApartmentNumbering;
using Apartments.Core;
using App.Localization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;

namespace RoomGrouping
{
    /// <summary>
    /// Сборка помещений в квартиры по ID. На каждом уровне помещения одной квартиры
    /// должны лежать рядом, а число уровней не должно превышать указанного в параметре.
    /// </summary>
    public static class ApartmentGrouper
    {
        /// <summary>Совет пользователю, когда один ID достался разным квартирам.</summary>
        public const string ConflictAdvice =
            "ID у двух квартир одинаковый, соберите квартиры заново. Если это многоуровневая квартира, объедините её в «Редакторе».";

        /// <summary>
        /// К выбранным помещениям добавляет все помещения документа с теми же ID.
        /// Помещения без ID остаются как есть.
        /// </summary>
        public static List<Room> CollectRoomsWithSharedKeys(Document doc, IEnumerable<Room> rooms, ApartmentsSettings settings)
        {
            // Selected rooms without an ID go straight into the result, deduplicated by element
            // id. Rooms with an ID only contribute their key and enter the result through the
            // document scan below, so every room of the document sharing that key is picked up.
            List<Room> result = new List<Room>();
            if (doc == null || rooms == null || settings == null) {
                return result;
            }
            string idParam = settings.ParamName(StringTable.GetString201());
            // Keys are compared with the current culture, the same comparer BuildGroups and
            // GetKeys use, so keys that match here also group together there.
            HashSet<string> keys = new HashSet<string>(StringComparer.CurrentCulture);
            HashSet<ElementId> added = new HashSet<ElementId>();
            foreach (Room room in rooms) {
                if (room == null) {
                    continue;
                }
                string key = ReadText(room, idParam);
                if (key.Length > 0) {
                    keys.Add(key);
                } else if (added.Add(room.Id)) {
                    result.Add(room);
                }
            }
            // With no keys there is nothing to look up, so the document scan is skipped.
            if (keys.Count == 0) {
                return result;
            }
            foreach (Room candidate in RoomFilters.GetRooms(doc)) {
                string candidateKey = ReadText(candidate, idParam);
                // added is shared with the first loop, so each room enters at most once. The
                // result holds the unkeyed selected rooms first, then keyed rooms in document
                // order.
                if (candidateKey.Length > 0 && keys.Contains(candidateKey) && added.Add(candidate.Id)) {
                    result.Add(candidate);
                }
            }
            return result;
        }

        /// <summary>ID, по которым собранные помещения не образуют одну квартиру.</summary>
        public static ISet<string> GetKeys(Document doc, IList<Room> rooms, ApartmentsSettings settings)
        {
            // Only the key of each issue is kept; this set is what GroupRooms reports as conflicts
            // and filters out.
            HashSet<string> keys = new HashSet<string>(StringComparer.CurrentCulture);
            foreach (RoomIssue issue in BuildGroups(doc, rooms, settings)) {
                keys.Add(issue.Key);
            }
            return keys;
        }

        /// <summary>Ошибки по каждому ID: разрыв на уровне или лишние уровни.</summary>
        public static List<RoomIssue> BuildGroups(Document doc, IList<Room> rooms, ApartmentsSettings settings)
        {
            // Returns an empty list when there is nothing to check; otherwise one RoomIssue per
            // failing ID, not one per room.
            List<RoomIssue> issues = new List<RoomIssue>();
            if (doc == null || rooms == null || rooms.Count == 0 || settings == null) {
                return issues;
            }
            string idParam = settings.ParamName(StringTable.GetString201());
            string levelsParam = settings.ParamName(StringTable.GetString226());
            // Rooms are bucketed by trimmed ID text. Repeated element ids and rooms with an empty
            // ID are skipped, so unkeyed rooms never produce an issue.
            Dictionary<string, List<Room>> byKey = new Dictionary<string, List<Room>>(StringComparer.CurrentCulture);
            HashSet<ElementId> seen = new HashSet<ElementId>();
            foreach (Room room in rooms) {
                if (room == null || !seen.Add(room.Id)) {
                    continue;
                }
                string key = ReadText(room, idParam);
                if (key.Length == 0) {
                    continue;
                }
                if (!byKey.TryGetValue(key, out List<Room> keyRooms)) {
                    byKey[key] = keyRooms = new List<Room>();
                }
                keyRooms.Add(room);
            }
            List<RoomGroupDraft> drafts = new List<RoomGroupDraft>();
            List<Room> linkedRooms = new List<Room>();
            foreach (KeyValuePair<string, List<Room>> entry in byKey) {
                RoomGroupDraft draft = new RoomGroupDraft { Key = entry.Key, Rooms = entry.Value };
                // Each ID's rooms are split by level id, and levels are ordered by the elevation
                // of their first room. Levels[0] is therefore the lowest, and level names in an
                // issue come out bottom to top.
                draft.Levels = (from levelRoom in entry.Value
                                group levelRoom by RoomFilters.GetLevelId(levelRoom) into grouping
                                orderby RoomFilters.GetLevelElevation(doc, grouping.First())
                                select grouping.ToList()).ToList();
                foreach (var level in draft.Levels) {
                    // A single room on a level can't be split, so only levels with two or more
                    // rooms are measured.
                    if (level.Count < 2) {
                        continue;
                    }
                    // Parts here come from plan gaps only: rooms whose rectangles are within
                    // GapFeet of each other chain into one part. For example, rooms spanning 0–2
                    // ft, 3–5 ft and 10–12 ft along X have gaps of 1 ft and 5 ft, giving two parts
                    // and a split reason.
                    int parts = RoomClustering.CountComponents(level.Select(GetRoomBounds).ToList());
                    if (parts >= 2) {
                        draft.Reason = FormatSplitReason(doc, level, parts);
                        // The first split level ends the check for this ID; later levels are not
                        // measured.
                        break;
                    }
                    // A level that forms one gap part but has four or more rooms is queued for the
                    // stricter link-based check in the second pass.
                    if (level.Count >= 4) {
                        draft.Linked.Add(level);
                    }
                }
                // Only drafts still without a reason contribute rooms to the link lookup, so one
                // GetLinkPairs call covers every queued level of every ID.
                if (draft.Reason == null) {
                    linkedRooms.AddRange(draft.Linked.SelectMany(levelRooms => levelRooms));
                }
                drafts.Add(draft);
            }
            // links stays null only when no level was queued. A failed lookup gives an empty set
            // instead, and CountLinkedComponents then falls back to the gap result, which was
            // already one part.
            HashSet<System.Tuple<ElementId, ElementId>> links = linkedRooms.Count > 0 ? GetLinkPairs(doc, linkedRooms, settings) : null;
            foreach (RoomGroupDraft draft in drafts) {
                if (draft.Reason == null && links != null) {
                    foreach (List<Room> level in draft.Linked) {
                        // Links are mapped to indexes within this level, and pairs reaching other
                        // levels or IDs are dropped. Linked rooms merge only through links, so two
                        // linked groups that touch in plan still count as two parts.
                        int parts = RoomClustering.CountLinkedComponents(level.Select(GetRoomBounds).ToList(), MapLinkIndexPairs(level, links));
                        if (parts >= 2) {
                            draft.Reason = FormatSplitReason(doc, level, parts);
                            break;
                        }
                    }
                }
                List<Room> groupRooms = draft.Rooms;
                List<List<Room>> levels = draft.Levels;
                string reason = draft.Reason;
                if (reason == null) {
                    // The allowed level count is the largest rounded parameter value over all
                    // rooms of the ID, and a room without a readable number counts as 1. For
                    // example, values 1 and 2.5 give 3, so an ID on three levels passes; 2.4 would
                    // give 2 and an issue.
                    int maxLevels = groupRooms.Max(groupRoom => ReadRoundedParam(groupRoom, levelsParam));
                    if (!RoomClustering.IsWithinLevelLimit(levels.Count, maxLevels)) {
                        reason = StringTable.LevelsFoundPrefix() + levels.Count.ToString() + StringTable.LevelsAllowedByParam() + levelsParam + StringTable.LevelsAllowedValue() + maxLevels.ToString();
                    }
                }
                // The issue lists every room of the ID, not only those on the failing level, plus
                // one level name per level taken from its first room.
                if (reason != null) {
                    RoomIssue issue = new RoomIssue { Key = draft.Key, Reason = reason };
                    issue.Rooms.AddRange(groupRooms.Select(groupRoom => groupRoom.Id));
                    issue.Levels.AddRange(levels.Select(levelRooms => RoomFilters.GetLevelName(doc, levelRooms.First())));
                    issues.Add(issue);
                }
            }
            // Issues are sorted by key with NaturalStringComparer, not left in dictionary order.
            return issues.OrderBy(found => found.Key, new NaturalStringComparer()).ToList();
        }

        /// <summary>Текст ошибки: уровень и число несвязанных частей на нём.</summary>
        private static string FormatSplitReason(Document doc, IList<Room> levelRooms, int parts)
        {
            // The level name comes from the first room, since every room in the list shares one
            // level id.
            return StringTable.SplitLevelPrefix() + RoomFilters.GetLevelName(doc, levelRooms[0]) + StringTable.SplitPartsPrefix() + parts.ToString();
        }

        /// <summary>Пары помещений, связанных между собой; при сбое — пустой набор.</summary>
        internal static HashSet<System.Tuple<ElementId, ElementId>> GetLinkPairs(Document doc, IList<Room> rooms, ApartmentsSettings settings)
        {
            HashSet<System.Tuple<ElementId, ElementId>> pairs = new HashSet<System.Tuple<ElementId, ElementId>>();
            // Fewer than two rooms can form no pair, so RoomLinkBuilder is not called.
            if (doc == null || rooms == null || rooms.Count < 2) {
                return pairs;
            }
            try {
                // Each pair keeps its own order; the set removes exact duplicates, but a pair and
                // its reverse are both kept. Pairs with a null side are skipped.
                foreach (System.Tuple<ElementId, ElementId> link in RoomLinkBuilder.Build(doc, rooms, settings).Links) {
                    if (link != null && link.Item1 != null && link.Item2 != null) {
                        pairs.Add(System.Tuple.Create(link.Item1, link.Item2));
                    }
                }
            } catch {
                // Any exception while building links discards partial results, so callers see
                // either all links or none.
                pairs.Clear();
            }
            return pairs;
        }

        /// <summary>Пары связей, переведённые в индексы помещений в <paramref name="rooms"/>.</summary>
        internal static List<KeyValuePair<int, int>> MapLinkIndexPairs(IList<Room> rooms, ICollection<System.Tuple<ElementId, ElementId>> links)
        {
            List<KeyValuePair<int, int>> result = new List<KeyValuePair<int, int>>();
            if (rooms == null || links == null || links.Count == 0) {
                return result;
            }
            Dictionary<ElementId, int> indexById = new Dictionary<ElementId, int>();
            // When an element id occurs twice, its first index wins; null entries get no index.
            for (int i = 0; i < rooms.Count; i++) {
                if (rooms[i] != null && !indexById.ContainsKey(rooms[i].Id)) {
                    indexById[rooms[i].Id] = i;
                }
            }
            foreach (System.Tuple<ElementId, ElementId> link in links) {
                // A link is kept only if both rooms are in this list at different positions. For
                // rooms [A, B, C], the link (C, A) becomes (2, 0).
                if (indexById.TryGetValue(link.Item1, out int first) && indexById.TryGetValue(link.Item2, out int second) && first != second) {
                    result.Add(new KeyValuePair<int, int>(first, second));
                }
            }
            return result;
        }

        public static List<Apartment> GroupRooms(Document doc, IList<Room> rooms, ApartmentsSettings settings, SourceSet sourceSet, out ISet<string> conflicts)
        {
            // Same as the overload below with no exclusion filter.
            return GroupRooms(doc, rooms, settings, sourceSet, (Func<Room, bool>)null, out conflicts);
        }

        /// <summary>
        /// Помещения, для которых <paramref name="exclude"/> вернул true, в сборку не идут;
        /// ID с ошибками возвращаются в <paramref name="conflicts"/> и тоже пропускаются.
        /// </summary>
        public static List<Apartment> GroupRooms(Document doc, IList<Room> rooms, ApartmentsSettings settings, SourceSet sourceSet, Func<Room, bool> exclude, out ISet<string> conflicts)
        {
            // Exclusion runs after the shared-key expansion, so rooms pulled in from the document
            // are filtered too. A null rooms list is treated as empty.
            List<Room> selected = CollectRoomsWithSharedKeys(doc, rooms ?? new List<Room>(), settings);
            if (exclude != null) {
                selected = selected.Where(room => !exclude.Invoke(room)).ToList();
            }
            // Conflicts are computed on the filtered set, so excluded rooms take no part in the
            // split and level checks.
            conflicts = GetKeys(doc, selected, settings);
            if (conflicts.Count > 0) {
                string idParam = settings.ParamName(StringTable.GetString201());
                ISet<string> skip = conflicts;
                // Every room whose ID is in conflict is removed. Rooms without an ID pass, because
                // conflict keys come only from non-empty IDs.
                selected = selected.Where(room => !skip.Contains(ReadText(room, idParam))).ToList();
            }
            return ApartmentBuilder.Build(doc, selected, settings, sourceSet);
        }

        private static string ReadText(Room room, string paramName)
        {
            // A null text becomes empty and the result is trimmed, so an all-whitespace value
            // counts as no ID.
            return (ParameterMapper.GetParameterText(room, paramName) ?? string.Empty).Trim();
        }

        public static int ReadRoundedParam(Room room, string paramName)
        {
            // Returns 1 when no number can be read; otherwise the value goes through ToRoomCount,
            // which keeps it within 1–1000.
            return ParameterMapper.TryGetNumber(room, paramName, false, out double value) ? RoomClustering.ToRoomCount(value) : 1;
        }

        /// <summary>Прямоугольник помещения в плане; без него — точка помещения.</summary>
        internal static RoomClustering.RoomBounds GetRoomBounds(Room room)
        {
            BoundingBoxXYZ box = null;
            try {
                // Any exception from the bounding box read is treated as having no box.
                box = room.get_BoundingBox(null);
            } catch {
                box = null;
            }
            // Only X and Y are used; the box height is ignored.
            if (box != null && box.Min != null && box.Max != null) {
                return new RoomClustering.RoomBounds(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y);
            }
            // Without a box, the room point gives a zero-size rectangle that still works in gap
            // checks.
            XYZ point = RoomGeometry.GetRoomPoint(room);
            if (point == null) {
                // With no point the bounds are unknown, so the room is never within the gap of
                // anything and forms its own part.
                return RoomClustering.RoomBounds.Nowhere;
            }
            return new RoomClustering.RoomBounds(point.X, point.Y, point.X, point.Y);
        }

        /// <summary>
        /// Per-ID state carried from the first pass to the second. Levels holds rooms per level
        /// from bottom to top, Linked holds the levels queued for the link check, and Reason holds
        /// the first failure text or null.
        /// </summary>
        private sealed class RoomGroupDraft
        {
            public string Key;
            public List<Room> Rooms;
            public List<List<Room>> Levels;
            public readonly List<List<Room>> Linked = new List<List<Room>>();
            public string Reason;
        }
    }

    /// <summary>
    /// Разбиение помещений одного уровня на связные части по зазору между
    /// прямоугольниками и по заданным связям.
    /// </summary>
    public static class RoomClustering
    {
        /// <summary>Наибольший зазор между соседними помещениями, м.</summary>
        public const double GapM = 1.0;

        /// <summary>Тот же зазор в футах.</summary>
        public const double GapFeet = 3.2808398950131235;

        /// <summary>
        /// Slack for floating-point comparisons of gaps and distances.
        /// </summary>
        private const double Tolerance = 1e-9;

        private const int MaxLevels = 1000;

        public const int LinkedSplitMinimum = 4;

        /// <returns>Зазор между прямоугольниками, или <c>+∞</c>, если контур неизвестен.</returns>
        public static double Distance(RoomBounds first, RoomBounds second)
        {
            if (!first.Known || !second.Known) {
                return double.PositiveInfinity;
            }
            // dx and dy are the axis gaps, zero when the projections overlap. For example, [0,2]
            // and [3,5] on X give dx = 1, and overlapping Y gives dy = 0, so the distance is 1 ft.
            // Diagonal neighbours get the corner-to-corner length.
            double dx = Math.Max(0.0, Math.Max(first.MinX, second.MinX) - Math.Min(first.MaxX, second.MaxX));
            double dy = Math.Max(0.0, Math.Max(first.MinY, second.MinY) - Math.Min(first.MaxY, second.MaxY));
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>Зазор не больше <see cref="GapFeet"/>.</summary>
        public static bool AreWithinGap(RoomBounds first, RoomBounds second)
        {
            // The tolerance lets a gap of exactly one metre count despite rounding in the foot
            // value.
            return Distance(first, second) <= GapFeet + Tolerance;
        }

        /// <summary>Компоненты по <see cref="AreWithinGap"/>; метка каждой — наименьший индекс в ней.</summary>
        public static int[] ComputeComponents(IList<RoomBounds> bounds)
        {
            // A null list is treated as empty and yields an empty array.
            int count = bounds != null ? bounds.Count : 0;
            int[] parent = new int[count];
            for (int i = 0; i < count; i++) {
                parent[i] = i;
            }
            // Every pair is tested, so the cost grows with the square of the room count.
            for (int i = 0; i < count; i++) {
                for (int j = i + 1; j < count; j++) {
                    if (AreWithinGap(bounds[i], bounds[j])) {
                        Union(parent, i, j);
                    }
                }
            }
            int[] roots = new int[count];
            for (int i = 0; i < count; i++) {
                // Because Union hangs the larger root under the smaller, each root is the smallest
                // index of its part. For example, parts {0,2} and {1} give [0,1,0].
                roots[i] = Find(parent, i);
            }
            return roots;
        }

        /// <summary>Число связных частей без учёта связей.</summary>
        public static int CountComponents(IList<RoomBounds> bounds)
        {
            return new HashSet<int>(ComputeComponents(bounds)).Count;
        }

        /// <summary>Число связных частей с учётом связей между помещениями.</summary>
        public static int CountLinkedComponents(IList<RoomBounds> bounds, IEnumerable<KeyValuePair<int, int>> links)
        {
            return new HashSet<int>(ComputeLinkedComponents(bounds, links)).Count;
        }

        /// <summary>
        /// Компоненты с учётом связей: связанные помещения объединяются, остальные
        /// присоединяются к ближайшей такой компоненте в пределах зазора, а не
        /// присоединённые группируются между собой по зазору.
        /// </summary>
        public static int[] ComputeLinkedComponents(IList<RoomBounds> bounds, IEnumerable<KeyValuePair<int, int>> links)
        {
            int count = bounds != null ? bounds.Count : 0;
            int[] linkParent = new int[count];
            for (int i = 0; i < count; i++) {
                linkParent[i] = i;
            }
            bool[] linked = new bool[count];
            bool anyLink = false;
            if (links != null) {
                foreach (KeyValuePair<int, int> link in links) {
                    int first = link.Key;
                    int second = link.Value;
                    // Out-of-range and self links are ignored; only valid links mark rooms as
                    // linked.
                    if (first >= 0 && second >= 0 && first < count && second < count && first != second) {
                        Union(linkParent, first, second);
                        linked[first] = linked[second] = true;
                        anyLink = true;
                    }
                }
            }
            // With no valid link, the result equals plain gap clustering.
            if (!anyLink) {
                return ComputeComponents(bounds);
            }
            int[] assigned = new int[count];
            for (int i = 0; i < count; i++) {
                // Linked rooms take their link root as label; all others start unassigned at -1.
                assigned[i] = linked[i] ? Find(linkParent, i) : -1;
            }
            double[] bestDistance = new double[count];
            int[] bestComponent = new int[count];
            for (int i = 0; i < count; i++) {
                bestDistance[i] = double.PositiveInfinity;
                bestComponent[i] = -1;
            }
            // Each unassigned room records its nearest assigned room within the gap and that
            // room's component.
            for (int i = 0; i < count; i++) {
                if (assigned[i] >= 0) {
                    continue;
                }
                for (int j = 0; j < count; j++) {
                    if (assigned[j] >= 0) {
                        TryAttach(bounds, i, j, assigned[j], bestDistance, bestComponent);
                    }
                }
            }
            // The loop repeatedly attaches the unassigned room with the smallest recorded
            // distance, breaking ties toward the lower label, then lets its neighbours attach
            // through it, so chains join the component that reaches them first. Example: with 0–1
            // and 2–3 linked, room 4 at 0.5 ft from room 1 and 2 ft from room 2 joins component 0.
            while (true) {
                int next = -1;
                for (int i = 0; i < count; i++) {
                    if (assigned[i] < 0 && bestComponent[i] >= 0 && (next < 0 || IsBetter(bestDistance[i], bestComponent[i], bestDistance[next], bestComponent[next]))) {
                        next = i;
                    }
                }
                if (next < 0) {
                    break;
                }
                assigned[next] = bestComponent[next];
                for (int j = 0; j < count; j++) {
                    if (assigned[j] < 0) {
                        TryAttach(bounds, j, next, assigned[next], bestDistance, bestComponent);
                    }
                }
            }
            // Rooms still unassigned are beyond the gap from every assigned room, so they are
            // clustered only among themselves.
            int[] freeParent = new int[count];
            for (int i = 0; i < count; i++) {
                freeParent[i] = i;
            }
            for (int i = 0; i < count; i++) {
                if (assigned[i] >= 0) {
                    continue;
                }
                for (int j = i + 1; j < count; j++) {
                    if (assigned[j] < 0 && AreWithinGap(bounds[i], bounds[j])) {
                        Union(freeParent, i, j);
                    }
                }
            }
            Dictionary<long, int> labels = new Dictionary<long, int>();
            int[] result = new int[count];
            for (int i = 0; i < count; i++) {
                // Free roots map to negative labels (-1 - root) so they cannot clash with link
                // roots, which are non-negative.
                long label = assigned[i] >= 0 ? assigned[i] : -1 - Find(freeParent, i);
                if (!labels.TryGetValue(label, out int firstIndex)) {
                    // Labels are renumbered to the first index of each part in list order,
                    // matching the labelling of ComputeComponents.
                    labels[label] = firstIndex = i;
                }
                result[i] = firstIndex;
            }
            return result;
        }

        /// <summary>
        /// Updates the best candidate for index when other is within the gap and either closer or
        /// equally close with a lower component label. The first candidate found is always taken.
        /// </summary>
        private static void TryAttach(IList<RoomBounds> bounds, int index, int other, int component, double[] bestDistance, int[] bestComponent)
        {
            if (!AreWithinGap(bounds[index], bounds[other])) {
                return;
            }
            double distance = Distance(bounds[index], bounds[other]);
            if (bestComponent[index] < 0 || IsBetter(distance, component, bestDistance[index], bestComponent[index])) {
                bestDistance[index] = distance;
                bestComponent[index] = component;
            }
        }

        private static bool IsBetter(double distance, int component, double otherDistance, int otherComponent)
        {
            // Distances within Tolerance count as equal, and then the lower component label wins,
            // so the choice does not depend on loop order.
            return distance < otherDistance - Tolerance || (distance <= otherDistance + Tolerance && component < otherComponent);
        }

        /// <summary>Число уровней из параметра: округление до целого, не меньше 1 и не больше 1000.</summary>
        public static int ToRoomCount(double value)
        {
            // NaN gives 1. Otherwise the value is clamped to 0–1000 and rounded half away from
            // zero, and anything under 1 becomes 1. For example, 2.5 gives 3, 0.4 gives 1, -7
            // gives 1 and +∞ gives 1000.
            if (double.IsNaN(value)) {
                return 1;
            }
            double rounded = Math.Round(Math.Max(0.0, Math.Min(value, 1000.0)), MidpointRounding.AwayFromZero);
            return rounded >= 1.0 ? (int)rounded : 1;
        }

        /// <summary>Уровней не больше допустимого (не меньше одного).</summary>
        public static bool IsWithinLevelLimit(int levelCount, int maxLevels)
        {
            // A limit below 1 is raised to 1, so a single level always passes.
            return levelCount <= Math.Max(1, maxLevels);
        }

        private static int Find(int[] parent, int index)
        {
            // Path halving: each step points a node at its grandparent, shortening later lookups.
            for (; parent[index] != index; index = parent[index]) {
                parent[index] = parent[parent[index]];
            }
            return index;
        }

        private static void Union(int[] parent, int first, int second)
        {
            int firstRoot = Find(parent, first);
            int secondRoot = Find(parent, second);
            if (firstRoot != secondRoot) {
                // The smaller root becomes the parent, which keeps every root the smallest index
                // of its set.
                parent[Math.Max(firstRoot, secondRoot)] = Math.Min(firstRoot, secondRoot);
            }
        }

        /// <summary>Прямоугольник в плане, в футах.</summary>
        public struct RoomBounds
        {
            public double MinX;
            public double MinY;
            public double MaxX;
            public double MaxY;

            /// <summary>
            /// Corners can be given in any order; they are sorted per axis so that Min ≤ Max.
            /// </summary>
            public RoomBounds(double x1, double y1, double x2, double y2)
            {
                MinX = Math.Min(x1, x2);
                MinY = Math.Min(y1, y2);
                MaxX = Math.Max(x1, x2);
                MaxY = Math.Max(y1, y2);
            }

            /// <summary>Неизвестный контур.</summary>
            public static RoomBounds Nowhere => new RoomBounds { MinX = double.NaN, MinY = double.NaN, MaxX = double.NaN, MaxY = double.NaN };

            /// <summary>Без геометрии зазор с другим прямоугольником не считается.</summary>
            public bool Known => !double.IsNaN(MinX) && !double.IsNaN(MinY) && !double.IsNaN(MaxX) && !double.IsNaN(MaxY);
        }
    }
}
