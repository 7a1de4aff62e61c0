/*
 * Groups Revit rooms into apartments by building an undirected graph of room links and then taking
 * its connected components. BuildConnectivity first builds a node (purpose and level elevation)
 * for every distinct input room. LinkByBoundaries then links rooms whose boundaries run along the
 * same element and also sets each room's plan box. Those boxes feed a grid that filters doors and
 * windows, from the host document and from visible linked documents, before ProcessOpening links
 * the rooms on either side. Every candidate pair passes through ResolveBelongingRooms, which
 * enforces the purpose and level-gap rules and counts rejections. GroupRoomsByLinks then merges
 * linked rooms with a disjoint set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ApartmentImport;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;

namespace ApartmentCalc
{
    /// <summary>
    /// Groups rooms into apartments.
    ///
    /// Two rooms are linked when they are bounded by the same element along overlapping segments,
    /// or when a door or a floor-level window (also in linked models) opens from one into the other.
    /// Links between rooms of different purpose or on levels further apart than
    /// <see cref="ApartmentsSettings.LevelGapMm"/> are rejected.
    /// </summary>
    public static partial class RoomLinker
    {
        /// <summary>
        /// Допуск сравнения длин (футы).
        /// </summary>
        const double ThresholdEpsFt = 1e-6;

        /// <summary>
        /// Высота, на которой у дверей и окон ставится пробная точка для определения комнат по сторонам
        /// (0.3 м над точкой вставки проёма).
        /// </summary>
        const double ProbeHeightFt = 0.9842519685039369;

        /// <summary>Запас вокруг габарита комнаты в плане (1 м).</summary>
        const double NearFt = 3.2808398950131235;

        /// <summary>
        /// Смещения пробной точки от оси стены вдоль нормали проёма (футы): 0.15, 0.3 и 0.5 м за половиной
        /// толщины стены-основы. Берётся первая найденная комната.
        /// </summary>
        static readonly double[] ProbeStepsFt = { 0.49212598425196846, 0.9842519685039369, 1.6404199475065617 };

        /// <summary>
        /// Category ids are built once and compared against element categories by id rather than by
        /// name.
        /// </summary>
        static readonly ElementId DoorsCategory = new ElementId(BuiltInCategory.OST_Doors);
        static readonly ElementId WindowsCategory = new ElementId(BuiltInCategory.OST_Windows);
        static readonly ElementId SeparatorsCategory = new ElementId(BuiltInCategory.OST_RoomSeparationLines);

        /// <summary>
        /// Groups rooms into connected apartments using default settings.
        /// </summary>
        public static List<List<Room>> GroupConnectedRooms(Document doc, IList<Room> rooms) =>
            GroupConnectedRoomsWithSettings(doc, rooms, null);

        /// <summary>
        /// Groups rooms into connected apartments.
        /// </summary>
        public static List<List<Room>> GroupConnectedRoomsWithSettings(
            Document doc,
            IList<Room> rooms,
            ApartmentsSettings appSettings)
        {
            // Empty or null input returns an empty result without touching the document.
            if (rooms == null || rooms.Count == 0)
            {
                return new List<List<Room>>();
            }

            // Only the links of the connectivity graph are used here; touched rooms, counters and
            // doors to void are discarded.
            return GroupRoomsByLinks(rooms, BuildConnectivity(doc, rooms, appSettings).Links);
        }

        /// <summary>
        /// Splits rooms into groups connected by the given links.
        /// </summary>
        public static List<List<Room>> GroupRoomsByLinks(
            IList<Room> rooms,
            IEnumerable<Tuple<ElementId, ElementId>> links)
        {
            // Every distinct non-null room ends up in exactly one group, so a room with no links
            // forms a group of its own.
            List<List<Room>> groups = new List<List<Room>>();
            if (rooms == null || rooms.Count == 0)
            {
                return groups;
            }

            // Rooms are deduplicated by Id, keeping the first occurrence, and each kept room gets
            // a dense index for the disjoint set.
            Dictionary<ElementId, int> indexById = new Dictionary<ElementId, int>();
            List<Room> unique = new List<Room>();
            foreach (Room room in rooms)
            {
                if (room != null && !indexById.ContainsKey(room.Id))
                {
                    indexById[room.Id] = unique.Count;
                    unique.Add(room);
                }
            }

            DisjointSet sets = new DisjointSet(unique.Count);
            if (links != null)
            {
                foreach (Tuple<ElementId, ElementId> link in links)
                {
                    // A link is ignored unless both of its ids belong to the given rooms, so links
                    // to rooms outside the input cannot merge groups.
                    if (indexById.TryGetValue(link.Item1, out int first) &&
                        indexById.TryGetValue(link.Item2, out int second))
                    {
                        sets.Union(first, second);
                    }
                }
            }

            // Groups are keyed by set root but appended in the order their first member appears in
            // the input. For example, input A, B, C with link C–A gives [[A, C], [B]].
            Dictionary<int, List<Room>> groupsByRoot = new Dictionary<int, List<Room>>();
            for (int i = 0; i < unique.Count; i++)
            {
                int root = sets.Find(i);
                if (!groupsByRoot.TryGetValue(root, out List<Room> group))
                {
                    group = new List<Room>();
                    groupsByRoot[root] = group;
                    groups.Add(group);
                }

                group.Add(unique[i]);
            }

            return groups;
        }

        /// <summary>
        /// Collects links between rooms: shared boundary elements, doors and floor-level windows
        /// of the host document and of its visible links.
        /// </summary>
        public static ConnectivityGraph BuildConnectivity(
            Document doc,
            IList<Room> rooms,
            ApartmentsSettings appSettings)
        {
            // A fresh graph is returned even on empty input, so callers can read its collections
            // without null checks.
            ConnectivityGraph result = new ConnectivityGraph();
            if (doc == null || rooms == null || rooms.Count == 0)
            {
                return result;
            }

            // With no settings there is no purpose parameter name, every room gets an empty
            // purpose, and the purpose check never rejects a pair.
            string propPurpose = appSettings != null
                ? appSettings.ParamName(LocalizedText.Messages.RoomPurposeParameter())
                : null;

            OpeningLimits settings = OpeningLimits.FromSettings(appSettings);

            // Duplicate and null rooms are skipped, so each room Id maps to exactly one node.
            Dictionary<ElementId, RoomNode> infos =
                new Dictionary<ElementId, RoomNode>();
            foreach (Room room in rooms)
            {
                if (room == null || infos.ContainsKey(room.Id))
                {
                    continue;
                }

                infos[room.Id] = new RoomNode(
                    room,
                    GetPurpose(room, propPurpose),
                    TryGetLevelElevation(doc, room));
            }

            // Nulls are dropped and phases are deduplicated by Id, keeping the first. Openings are
            // tested once per distinct phase of the rooms.
            List<Phase> phases = infos.Values
                .Select(info => RoomCollector.GetRoomPhase(doc, info.Room))
                .Where(static phase => phase != null)
                .GroupBy(static phase => phase.Id)
                .Select(static grouping => grouping.First())
                .ToList();

            // The link cache is created before the boundary pass because boundary element keys are
            // resolved through it.
            LinkCache linkCache = new LinkCache(doc);
            // This call must run before the grid is built, because it is what sets each node's
            // Box.
            LinkByBoundaries(doc, infos, linkCache, result, settings);

            // Rooms whose box could not be computed are left out of the grid, so openings near
            // them are found only through FromRoom and ToRoom.
            BoundsGrid grid = new BoundsGrid(infos.Values
                .Select(static info => info.Box)
                .Where(static box => box != null));

            // Двери и окна основного документа.
            foreach (FamilyInstance opening in CollectOpenings(doc))
            {
                // Host openings are checked against the host's active design option.
                if (!IsVisibleInDesignOption(opening, false))
                {
                    continue;
                }

                OpeningKind kind = ClassifyOpening(opening, settings);
                if (kind == OpeningKind.None)
                {
                    continue;
                }

                // A host opening with no probe is still processed, because the opening's own
                // FromRoom and ToRoom can link rooms without a probe point.
                DoorProbe probe = DoorProbe.Create(opening, null);
                if (probe == null || grid.ContainsPoint(probe.Point))
                {
                    ProcessOpening(doc, opening, kind, probe, phases, infos, result, settings, true, null);
                }
            }

            // Двери и окна связанных документов: комнаты ищутся только пробной точкой.
            foreach (RevitLinkInstance link in linkCache.Instances)
            {
                // A link whose document is not loaded is skipped.
                Document linkedDoc = linkCache.GetLinkedDocument(link);
                if (linkedDoc == null)
                {
                    continue;
                }

                // A link whose transform cannot be read is skipped, since its probe points could
                // not be placed in host coordinates.
                Transform transform;
                try
                {
                    transform = link.GetTotalTransform();
                }
                catch
                {
                    continue;
                }

                foreach (FamilyInstance opening in linkCache.GetOpenings(linkedDoc))
                {
                    // Passing true disregards the active option, so only linked openings outside
                    // any option or in a primary option take part.
                    if (!IsVisibleInDesignOption(opening, true))
                    {
                        continue;
                    }

                    OpeningKind kind = ClassifyOpening(opening, settings);
                    if (kind == OpeningKind.None)
                    {
                        continue;
                    }

                    // The probe point is moved into host coordinates by the link transform. A
                    // linked opening needs a probe inside some room's box, since it has no
                    // host-phase FromRoom or ToRoom.
                    DoorProbe probe = DoorProbe.Create(opening, transform);
                    if (probe != null && grid.ContainsPoint(probe.Point))
                    {
                        ProcessOpening(doc, opening, kind, probe, phases, infos, result, settings, false, linkCache.GetDocumentTitle(linkedDoc));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Связывает комнаты по обе стороны проёма. Для дверей, за которыми нашлась только одна комната,
        /// запоминается проём в пустоту.
        /// </summary>
        static void ProcessOpening(
            Document doc,
            FamilyInstance opening,
            OpeningKind kind,
            DoorProbe probe,
            IList<Phase> phases,
            Dictionary<ElementId, RoomNode> infos,
            ConnectivityGraph result,
            OpeningLimits limits,
            bool isHostDocument,
            string linkTitle)
        {
            // The door to void is held back until every phase has been tried, and it is dropped if
            // a later phase links two rooms, because those paths return early.
            DoorVoidInfo pendingVoid = null;
            foreach (Phase phase in phases)
            {
                Room fromRoom = null;
                Room toRoom = null;
                if (isHostDocument)
                {
                    // Host openings that are demolished or not yet built in this phase are skipped
                    // for that phase only.
                    if (!IsActiveInPhase(opening, phase))
                    {
                        continue;
                    }

                    // A failing room lookup leaves both rooms null and falls through to the probe.
                    try
                    {
                        fromRoom = opening.get_FromRoom(phase);
                        toRoom = opening.get_ToRoom(phase);
                    }
                    catch
                    {
                    }

                    // Rooms found next to an opening are marked as touched even when no link
                    // results.
                    MarkTouched(fromRoom, infos, result);
                    MarkTouched(toRoom, infos, result);
                    // The first phase that yields two different rooms decides the link, and no
                    // other phase or probe is consulted.
                    if (fromRoom != null && toRoom != null && fromRoom.Id != toRoom.Id)
                    {
                        ResolveBelongingRooms(fromRoom, toRoom, infos, result, limits);
                        return;
                    }
                }

                if (probe != null)
                {
                    probe.FindAdjacentRooms(doc, phase, out Room front, out Room back);
                    MarkTouched(front, infos, result);
                    MarkTouched(back, infos, result);

                    // Candidates are deduplicated by Id in the order front, back, from, to, so
                    // probe results take precedence over the opening's own rooms when choosing the
                    // pair.
                    List<Room> distinct = new List<Room>();
                    foreach (Room candidate in new[] { front, back, fromRoom, toRoom })
                    {
                        if (candidate != null && distinct.All(existing => existing.Id != candidate.Id))
                        {
                            distinct.Add(candidate);
                        }
                    }

                    // Only the first two distinct rooms are linked, even if up to four were found.
                    if (distinct.Count >= 2)
                    {
                        ResolveBelongingRooms(distinct[0], distinct[1], infos, result, limits);
                        return;
                    }

                    // A door to void is recorded only for a door where exactly one probe side
                    // found a room. That room must belong to the input set, and only the first
                    // such phase counts.
                    if (pendingVoid == null &&
                        kind == OpeningKind.Door &&
                        distinct.Count == 1 &&
                        (front == null) != (back == null) &&
                        infos.ContainsKey(distinct[0].Id))
                    {
                        // For linked openings DoorId stays null, since the opening's id belongs to
                        // another document.
                        pendingVoid = new DoorVoidInfo
                        {
                            Room = distinct[0],
                            DoorId = isHostDocument ? opening.Id : null,
                            Text = GetDoorLabel(opening, linkTitle)
                        };
                    }
                }
            }

            if (pendingVoid != null)
            {
                result.DoorsToVoid.Add(pendingVoid);
            }
        }

        /// <summary>
        /// Only rooms from the input set are recorded. Rooms found by probes in the wider model are
        /// ignored.
        /// </summary>
        static void MarkTouched(Room room, Dictionary<ElementId, RoomNode> infos, ConnectivityGraph result)
        {
            if (room != null && infos.ContainsKey(room.Id))
            {
                result.Touched.Add(room.Id);
            }
        }

        /// <summary>
        /// Добавляет связь пары комнат, если у них одинаковое назначение и уровни различаются
        /// не больше допустимого.
        /// </summary>
        static void ResolveBelongingRooms(
            Room a,
            Room b,
            Dictionary<ElementId, RoomNode> infos,
            ConnectivityGraph result,
            OpeningLimits limits)
        {
            // Null rooms and self-pairs are rejected silently, without counting.
            if (a == null || b == null || a.Id == b.Id)
            {
                return;
            }

            // Pairs involving a room outside the input set are rejected silently.
            if (!infos.TryGetValue(a.Id, out RoomNode infoA) ||
                !infos.TryGetValue(b.Id, out RoomNode infoB))
            {
                return;
            }

            // Purposes are compared ignoring case under the current culture. Two empty purposes
            // count as equal.
            if (!string.Equals(
                    infoA.Purpose,
                    infoB.Purpose,
                    StringComparison.CurrentCultureIgnoreCase))
            {
                // Each rejected attempt is counted, so the same pair reached through both a
                // boundary and a door adds to the counter twice.
                result.DifferentPurpose++;
                return;
            }

            // A NaN elevation, meaning the level was not found, disables the gap check. For
            // example, levels at 0 ft and 4 ft with the default 1000 mm gap (about 3.28 ft) are
            // rejected.
            if (!double.IsNaN(infoA.LevelZ) &&
                !double.IsNaN(infoB.LevelZ) &&
                Math.Abs(infoA.LevelZ - infoB.LevelZ) > limits.LevelGapFt + ThresholdEpsFt)
            {
                result.LevelGap++;
                return;
            }

            // Links are stored in the order found and may repeat. Grouping tolerates duplicates.
            result.Links.Add(Tuple.Create(a.Id, b.Id));
        }

        static bool IsActiveInPhase(Element element, Phase phase)
        {
            try
            {
                // New, Existing and None statuses count as present. Any failure reading the status
                // counts as active, so the opening is not lost.
                ElementOnPhaseStatus status = element.GetPhaseStatus(phase.Id);
                return status == ElementOnPhaseStatus.New ||
                    status == ElementOnPhaseStatus.Existing ||
                    status == ElementOnPhaseStatus.None;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Связывает комнаты, границы которых проходят по одному и тому же элементу вдоль перекрывающихся сегментов.
        /// Заодно вычисляет габариты комнат.
        /// </summary>
        static void LinkByBoundaries(
            Document doc,
            Dictionary<ElementId, RoomNode> infos,
            LinkCache linkCache,
            ConnectivityGraph result,
            OpeningLimits limits)
        {
            // Boundaries are taken at the finish face, and the resulting points are used for both
            // overlap tests and room boxes.
            SpatialElementBoundaryOptions options = new SpatialElementBoundaryOptions
            {
                SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
            };
            // Maps each boundary element key to the distinct rooms bounded by it, in discovery
            // order.
            Dictionary<string, List<ElementId>> roomsByElement =
                new Dictionary<string, List<ElementId>>(StringComparer.Ordinal);
            // Maps a combined element-and-room key to that room's segments along the element.
            Dictionary<string, List<SegmentOverlap.WallSegment>> segmentsByKey =
                new Dictionary<string, List<SegmentOverlap.WallSegment>>(StringComparer.Ordinal);

            foreach (RoomNode info in infos.Values)
            {
                IList<IList<BoundarySegment>> segments = null;
                try
                {
                    // A room whose boundaries cannot be computed still gets a box from its point,
                    // but takes no part in boundary links.
                    segments = info.Room.GetBoundarySegments(options);
                }
                catch
                {
                    // Игнорируем ошибки построения границ: разведка способна упасть, если одна из комнат сломана.
                }

                info.Box = BoundingBox3D.ComputeBounds(info, segments);
                if (segments == null)
                {
                    continue;
                }

                foreach (IList<BoundarySegment> loop in segments)
                {
                    if (loop == null)
                    {
                        continue;
                    }

                    foreach (BoundarySegment segment in loop)
                    {
                        // Segments without an element key, such as those the key function cannot
                        // resolve, are skipped for linking.
                        string elementKey = GetBoundaryElementKey(doc, segment, linkCache);
                        if (elementKey == null)
                        {
                            continue;
                        }

                        if (!roomsByElement.TryGetValue(elementKey, out List<ElementId> roomIds))
                        {
                            roomIds = new List<ElementId>();
                            roomsByElement[elementKey] = roomIds;
                        }

                        if (!roomIds.Contains(info.Room.Id))
                        {
                            roomIds.Add(info.Room.Id);
                        }

                        // The segment list is created even when the curve below fails to convert,
                        // so a pair lookup later may find an empty list.
                        string segmentKey = GetSegmentKey(elementKey, info.Room.Id);
                        if (!segmentsByKey.TryGetValue(segmentKey, out List<SegmentOverlap.WallSegment> wallSegments))
                        {
                            wallSegments = new List<SegmentOverlap.WallSegment>();
                            segmentsByKey[segmentKey] = wallSegments;
                        }

                        SegmentOverlap.WallSegment? wallSegment = ToWallSegment(segment);
                        if (wallSegment.HasValue)
                        {
                            wallSegments.Add(wallSegment.Value);
                        }
                    }
                }
            }

            // Every room sharing a boundary element is marked touched, even when it is the only
            // room on that element.
            foreach (KeyValuePair<string, List<ElementId>> entry in roomsByElement)
            {
                List<ElementId> roomIds = entry.Value;
                foreach (ElementId roomId in roomIds)
                {
                    result.Touched.Add(roomId);
                }

                // Each unordered pair of rooms on the same element is tested once. With rooms R1,
                // R2, R3 on one wall the pairs are R1–R2, R1–R3 and R2–R3.
                for (int i = 0; i < roomIds.Count; i++)
                {
                    for (int j = i + 1; j < roomIds.Count; j++)
                    {
                        segmentsByKey.TryGetValue(GetSegmentKey(entry.Key, roomIds[i]), out List<SegmentOverlap.WallSegment> first);
                        segmentsByKey.TryGetValue(GetSegmentKey(entry.Key, roomIds[j]), out List<SegmentOverlap.WallSegment> second);
                        // Sharing an element is not enough on its own: the pair is linked only
                        // when Overlaps reports overlapping segments, so two rooms at opposite
                        // ends of a long wall stay apart.
                        if (SegmentOverlap.Overlaps(first, second))
                        {
                            ResolveBelongingRooms(infos[roomIds[i]].Room, infos[roomIds[j]].Room, infos, result, limits);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The curve is reduced to its endpoints in plan with Z dropped. Unbound curves and errors
        /// give no segment.
        /// </summary>
        static SegmentOverlap.WallSegment? ToWallSegment(BoundarySegment segment)
        {
            try
            {
                Curve curve = segment.GetCurve();
                if (curve == null || !curve.IsBound)
                {
                    return null;
                }

                XYZ start = curve.GetEndPoint(0);
                XYZ end = curve.GetEndPoint(1);
                return new SegmentOverlap.WallSegment(start.X, start.Y, end.X, end.Y);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True only for elements whose category is room separation lines.
        /// </summary>
        static bool IsSeparator(Element element)
        {
            Category category = element != null ? element.Category : null;
            return category != null && category.Id == SeparatorsCategory;
        }

        /// <summary>
        /// Only placed instances are collected, not family types. Any collector failure yields an
        /// empty list, so that document contributes no openings.
        /// </summary>
        static List<FamilyInstance> CollectOpenings(Document doc)
        {
            List<BuiltInCategory> categories = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_Doors,
                BuiltInCategory.OST_Windows
            };
            try
            {
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilyInstance))
                    .WherePasses(new ElementMulticategoryFilter(categories))
                    .WhereElementIsNotElementType()
                    .Cast<FamilyInstance>()
                    .ToList();
            }
            catch
            {
                return new List<FamilyInstance>();
            }
        }

        /// <summary>
        /// Двери учитываются всегда; окна — только «в пол» (низкий подоконник и высокая перемычка)
        /// и не в витражах. Вложенные семейства и проёмы в перекрытиях, крышах и потолках не учитываются.
        /// </summary>
        static OpeningKind ClassifyOpening(FamilyInstance opening, OpeningLimits limits)
        {
            // The checks run in order: no category, nested family, and a floor, roof or ceiling
            // host each exclude an opening before the door test. Any exception also excludes it.
            try
            {
                Category category = opening.Category;
                if (category == null)
                {
                    return OpeningKind.None;
                }

                if (opening.SuperComponent != null)
                {
                    return OpeningKind.None;
                }

                Element host = opening.Host;
                if (host is Floor || host is RoofBase || host is Ceiling)
                {
                    return OpeningKind.None;
                }

                if (category.Id == DoorsCategory)
                {
                    return OpeningKind.Door;
                }

                if (category.Id != WindowsCategory)
                {
                    return OpeningKind.None;
                }

                // Curtain panels and windows hosted in curtain walls or systems are never treated
                // as openings between rooms.
                if (opening is Panel || IsCurtainHost(host))
                {
                    return OpeningKind.None;
                }

                // A missing sill falls back to MaxValue and fails the test, and a missing head
                // falls back to 0. For example, with defaults of 50 and 2000 mm, a window with a
                // 30 mm sill and a 2100 mm head counts as a floor window.
                return GetDouble(opening, BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM, double.MaxValue) <= limits.SillFt + ThresholdEpsFt &&
                    GetDouble(opening, BuiltInParameter.INSTANCE_HEAD_HEIGHT_PARAM, 0d) >= limits.HeadFt - ThresholdEpsFt
                    ? OpeningKind.FloorWindow
                    : OpeningKind.None;
            }
            catch
            {
                return OpeningKind.None;
            }
        }

        /// <summary>
        /// Walls count as curtain hosts when they have a curtain grid. A failed read is treated as
        /// an ordinary wall.
        /// </summary>
        static bool IsCurtainHost(Element host)
        {
            if (host is CurtainSystem)
            {
                return true;
            }

            Wall wall = host as Wall;
            if (wall == null)
            {
                return false;
            }

            try
            {
                return wall.CurtainGrid != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the fallback when the parameter is absent, is not stored as a double, or fails
        /// to read. The value is in internal units.
        /// </summary>
        static double GetDouble(FamilyInstance instance, BuiltInParameter parameterId, double fallback)
        {
            try
            {
                Parameter parameter = instance.get_Parameter(parameterId);
                if (parameter == null || parameter.StorageType != StorageType.Double)
                {
                    return fallback;
                }

                return parameter.AsDouble();
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Is the element visible in the active design option (or in the main model).
        /// </summary>
        public static bool IsElementActive(Element element) =>
            IsVisibleInDesignOption(element, false);

        /// <summary>
        /// Elements outside design options are always visible; otherwise the active option or,
        /// when no option of the same set is active, the primary one.
        /// </summary>
        public static bool IsVisibleInDesignOption(Element element, bool ignoreActiveOption)
        {
            // A null element is never visible. An element whose option cannot be read, or that has
            // no option, is always visible.
            if (element == null)
            {
                return false;
            }

            DesignOption option;
            try
            {
                option = element.DesignOption;
            }
            catch
            {
                return true;
            }

            if (option == null)
            {
                return true;
            }

            // When ignoring the active option, activeId is invalid, so only primary options pass,
            // through the check at the "no active" branch.
            ElementId activeId = ignoreActiveOption
                ? ElementId.InvalidElementId
                : GetActiveDesignOptionId(element.Document);
            if (activeId != ElementId.InvalidElementId && option.Id == activeId)
            {
                return true;
            }

            bool isPrimary;
            try
            {
                isPrimary = option.IsPrimary;
            }
            catch
            {
                isPrimary = false;
            }

            // A non-active secondary option is hidden.
            if (!isPrimary)
            {
                return false;
            }

            // With no active option the primary option is shown.
            if (activeId == ElementId.InvalidElementId)
            {
                return true;
            }

            // A primary option is hidden while another option of its own set is active, and shown
            // while the active option belongs to a different set. If its own set id is unknown it
            // is shown.
            DesignOption activeOption = element.Document.GetElement(activeId) as DesignOption;
            ElementId optionSetId = GetOptionSetId(option);
            if (optionSetId != ElementId.InvalidElementId)
            {
                return optionSetId != GetOptionSetId(activeOption);
            }

            return true;
        }

        static ElementId GetActiveDesignOptionId(Document doc)
        {
            try
            {
                // A null or failed lookup is normalised to InvalidElementId, which callers treat
                // as no active option.
                return DesignOption.GetActiveDesignOptionId(doc) ?? ElementId.InvalidElementId;
            }
            catch
            {
                return ElementId.InvalidElementId;
            }
        }

        static ElementId GetOptionSetId(DesignOption option)
        {
            if (option == null)
            {
                return ElementId.InvalidElementId;
            }

            try
            {
                // The set is read from the option's OPTION_SET_ID parameter. A missing parameter
                // or failure gives InvalidElementId.
                Parameter parameter = option.get_Parameter(BuiltInParameter.OPTION_SET_ID);
                return parameter == null
                    ? ElementId.InvalidElementId
                    : parameter.AsElementId() ?? ElementId.InvalidElementId;
            }
            catch
            {
                return ElementId.InvalidElementId;
            }
        }

        static string GetPurpose(Room room, string paramName)
        {
            if (string.IsNullOrWhiteSpace(paramName))
            {
                return string.Empty;
            }

            // The parameter text is trimmed so that values differing only in surrounding spaces
            // compare equal.
            return (RoomParameterUtils.GetParameterText(room, paramName) ?? string.Empty).Trim();
        }

        static double TryGetLevelElevation(Document doc, Room room)
        {
            try
            {
                // NaN is returned when the room has no level or it cannot be read, and that turns
                // off the level-gap check for the room.
                Level level = doc.GetElement(room.LevelId) as Level;
                return level != null ? level.ProjectElevation : double.NaN;
            }
            catch
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Holds opening and level thresholds converted from millimetres to feet. All three values
        /// are non-negative.
        /// </summary>
        sealed class OpeningLimits
        {
            public double SillFt;
            public double HeadFt;
            public double LevelGapFt;

            public static OpeningLimits FromSettings(ApartmentsSettings settings)
            {
                // Without settings the defaults are a 50 mm sill, a 2000 mm head and a 1000 mm
                // level gap.
                int sillMm = settings != null ? settings.DoorWindowSillMm : 50;
                int headMm = settings != null ? settings.DoorWindowHeadMm : 2000;
                int levelGapMm = settings != null ? settings.LevelGapMm : 1000;
                // Values are clamped before conversion. For example, a 800 mm sill becomes 500 mm,
                // about 1.64 ft, and a negative gap becomes 0.
                return new OpeningLimits
                {
                    SillFt = Clamp(sillMm, 500) * 0.0032808398950131233,
                    HeadFt = Clamp(headMm, 6000) * 0.0032808398950131233,
                    LevelGapFt = Clamp(levelGapMm, 6000) * 0.0032808398950131233
                };
            }

            static int Clamp(int value, int max) => Math.Max(0, Math.Min(max, value));
        }

        /// <summary>
        /// Per-room data shared by the boundary pass, the opening pass and pair checks. Purpose is
        /// never null.
        /// </summary>
        sealed class RoomNode
        {
            public RoomNode(Room room, string purpose, double levelZ)
            {
                Room = room;
                Purpose = purpose ?? string.Empty;
                LevelZ = levelZ;
            }

            public Room Room { get; }

            public string Purpose { get; }

            public double LevelZ { get; }

            /// <summary>
            /// Stays null until LinkByBoundaries sets it, and may remain null if no bounds could be
            /// computed.
            /// </summary>
            public BoundingBox3D Box { get; set; }
        }

        sealed class BoundingBox3D
        {
            public double MinX;
            public double MinY;
            public double MinZ;
            public double MaxX;
            public double MaxY;
            public double MaxZ;

            /// <summary>
            /// Bounds are inclusive on all three axes.
            /// </summary>
            public bool Contains(XYZ point) =>
                point.X >= MinX && point.X <= MaxX &&
                point.Y >= MinY && point.Y <= MaxY &&
                point.Z >= MinZ && point.Z <= MaxZ;

            /// <summary>
            /// Габарит комнаты по её границам с запасом; без границ — квадрат 20 м вокруг точки комнаты.
            /// </summary>
            public static BoundingBox3D ComputeBounds(RoomNode node, IList<IList<BoundarySegment>> segments)
            {
                double minX = double.MaxValue;
                double minY = double.MaxValue;
                double minZ = double.MaxValue;
                double maxX = double.MinValue;
                double maxY = double.MinValue;
                // Tracks whether any boundary point was seen. Only the lowest Z is tracked,
                // because the top is derived from the room height.
                bool hasPoints = false;

                if (segments != null)
                {
                    foreach (IList<BoundarySegment> loop in segments)
                    {
                        if (loop == null)
                        {
                            continue;
                        }

                        foreach (BoundarySegment segment in loop)
                        {
                            IList<XYZ> points;
                            try
                            {
                                // Tessellation covers arcs, so curved walls widen the box beyond
                                // their endpoints. A failing segment is skipped.
                                points = segment.GetCurve().Tessellate();
                            }
                            catch
                            {
                                continue;
                            }

                            foreach (XYZ point in points)
                            {
                                hasPoints = true;
                                minX = Math.Min(minX, point.X);
                                maxX = Math.Max(maxX, point.X);
                                minY = Math.Min(minY, point.Y);
                                maxY = Math.Max(maxY, point.Y);
                                minZ = Math.Min(minZ, point.Z);
                            }
                        }
                    }
                }

                // The room point is also used to lower the box bottom when it sits below the
                // boundary.
                XYZ roomPoint = RoomCollector.GetRoomPoint(node.Room);
                if (!hasPoints)
                {
                    if (roomPoint == null)
                    {
                        // With neither boundary points nor a room point there is no box, and the
                        // room is left out of the grid.
                        return null;
                    }

                    double halfSize = 32.808398950131235;
                    minX = roomPoint.X - halfSize;
                    maxX = roomPoint.X + halfSize;
                    minY = roomPoint.Y - halfSize;
                    maxY = roomPoint.Y + halfSize;
                    minZ = roomPoint.Z;
                }

                if (roomPoint != null)
                {
                    minZ = Math.Min(minZ, roomPoint.Z);
                }

                double height;
                try
                {
                    // A missing, failing or non-positive height is replaced by a fixed fallback
                    // height.
                    height = node.Room.UnboundedHeight;
                }
                catch
                {
                    height = 0d;
                }

                if (height <= 0d)
                {
                    height = 9.84251968503937;
                }

                double verticalMargin = 6.561679790026247;
                // The box is widened by NearFt in plan and by a fixed vertical margin below the
                // base and above the top.
                return new BoundingBox3D
                {
                    MinX = minX - NearFt,
                    MaxX = maxX + NearFt,
                    MinY = minY - NearFt,
                    MaxY = maxY + NearFt,
                    MinZ = minZ - verticalMargin,
                    MaxZ = minZ + height + verticalMargin
                };
            }
        }

        /// <summary>
        /// Сетка габаритов комнат в плане с ячейкой 5 м для быстрой проверки точки.
        /// </summary>
        sealed class BoundsGrid
        {
            /// <summary>
            /// Each cell covers a square of this side in plan. Z plays no part in the grid and is
            /// checked only by the box itself.
            /// </summary>
            const double CellFt = 16.404199475065617;
            const int MaxCells = 4096;

            /// <summary>
            /// Cell key to the boxes overlapping that cell. A box appears in every cell it spans.
            /// </summary>
            readonly Dictionary<long, List<BoundingBox3D>> _cells = new Dictionary<long, List<BoundingBox3D>>();
            /// <summary>
            /// Boxes spanning more cells than MaxCells are kept here and tested against every
            /// point.
            /// </summary>
            readonly List<BoundingBox3D> _large = new List<BoundingBox3D>();

            public BoundsGrid(IEnumerable<BoundingBox3D> boxes)
            {
                foreach (BoundingBox3D box in boxes)
                {
                    // Counts are computed in long so that boxes clamped to extreme cell indices do
                    // not overflow. For example, a box from 0 to 100 ft spans cells 0 to 6, which
                    // is 7 columns.
                    long columns = (long)CellIndex(box.MaxX) - CellIndex(box.MinX) + 1L;
                    long rows = (long)CellIndex(box.MaxY) - CellIndex(box.MinY) + 1L;
                    if (columns * rows > MaxCells)
                    {
                        _large.Add(box);
                        continue;
                    }

                    for (int x = CellIndex(box.MinX); x <= CellIndex(box.MaxX); x++)
                    {
                        for (int y = CellIndex(box.MinY); y <= CellIndex(box.MaxY); y++)
                        {
                            long key = CellKey(x, y);
                            if (!_cells.TryGetValue(key, out List<BoundingBox3D> cell))
                            {
                                cell = new List<BoundingBox3D>();
                                _cells[key] = cell;
                            }

                            cell.Add(box);
                        }
                    }
                }
            }

            public bool ContainsPoint(XYZ point)
            {
                if (point == null)
                {
                    return false;
                }

                // Large boxes are scanned linearly before the one-cell lookup.
                if (_large.Any(box => box.Contains(point)))
                {
                    return true;
                }

                // A point is tested only against boxes registered in its own cell. That is enough,
                // because each box is registered in every cell it touches.
                return _cells.TryGetValue(CellKey(CellIndex(point.X), CellIndex(point.Y)), out List<BoundingBox3D> cell) &&
                    cell.Any(box => box.Contains(point));
            }

            static int CellIndex(double value)
            {
                // Floor gives correct cells for negative coordinates: −1 ft falls in cell −1, and
                // 20 ft in cell 1. Out-of-range values are clamped to int limits.
                double cell = Math.Floor(value / CellFt);
                if (cell > int.MaxValue)
                {
                    return int.MaxValue;
                }

                if (cell < int.MinValue)
                {
                    return int.MinValue;
                }

                return (int)cell;
            }

            /// <summary>
            /// X goes in the high 32 bits and Y, reinterpreted as unsigned, fills the low 32 bits,
            /// so each (x, y) pair gets its own key, including negatives.
            /// </summary>
            static long CellKey(int x, int y) => ((long)x << 32) ^ (uint)y;
        }

        /// <summary>
        /// Пробные точки по обе стороны проёма вдоль его нормали.
        /// </summary>
        sealed class DoorProbe
        {
            /// <summary>
            /// Unit horizontal normal of the opening, and half the host wall thickness, or 0
            /// without a wall host.
            /// </summary>
            XYZ _normal;
            double _halfWidth;

            public XYZ Point { get; private set; }

            public static DoorProbe Create(FamilyInstance instance, Transform transform)
            {
                try
                {
                    XYZ origin = null;
                    // The origin comes from the location point, or else from the instance
                    // transform.
                    if (instance.Location is LocationPoint location)
                    {
                        origin = location.Point;
                    }

                    if (origin == null)
                    {
                        origin = instance.GetTransform().Origin;
                    }

                    if (origin == null)
                    {
                        return null;
                    }

                    // Facing falls back in turn to the host wall orientation and then the
                    // instance's Y basis when it is missing or nearly vertical.
                    XYZ facing = null;
                    try
                    {
                        facing = instance.FacingOrientation;
                    }
                    catch
                    {
                    }

                    Wall hostWall = instance.Host as Wall;
                    if (!HasDirection(facing) && hostWall != null)
                    {
                        try
                        {
                            facing = hostWall.Orientation;
                        }
                        catch
                        {
                            facing = null;
                        }
                    }

                    if (!HasDirection(facing))
                    {
                        facing = instance.GetTransform().BasisY;
                    }

                    double halfWidth = 0d;
                    if (hostWall != null)
                    {
                        try
                        {
                            halfWidth = hostWall.Width / 2d;
                        }
                        catch
                        {
                            halfWidth = 0d;
                        }
                    }

                    // Linked openings are moved into host coordinates before the direction check,
                    // so a transform that tilts the facing upward is also rejected.
                    if (transform != null)
                    {
                        origin = transform.OfPoint(origin);
                        facing = transform.OfVector(facing);
                    }

                    if (!HasDirection(facing))
                    {
                        return null;
                    }

                    // The probe is raised by ProbeHeightFt above the origin, and the normal is
                    // flattened to plan and normalised. HasDirection ensures the flattened vector
                    // is not near zero.
                    return new DoorProbe
                    {
                        Point = new XYZ(origin.X, origin.Y, origin.Z + ProbeHeightFt),
                        _normal = new XYZ(facing.X, facing.Y, 0d).Normalize(),
                        _halfWidth = halfWidth
                    };
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Only the horizontal length counts, since probes move in plan.
            /// </summary>
            static bool HasDirection(XYZ vector) =>
                vector != null && Math.Sqrt(vector.X * vector.X + vector.Y * vector.Y) > ThresholdEpsFt;

            public void FindAdjacentRooms(Document doc, Phase phase, out Room front, out Room back)
            {
                // Side +1 searches along the facing and side −1 against it.
                front = FindRoom(doc, phase, 1);
                back = FindRoom(doc, phase, -1);
            }

            Room FindRoom(Document doc, Phase phase, int side)
            {
                foreach (double step in ProbeStepsFt)
                {
                    // For example, a wall 0.66 ft thick gives a half width of 0.33 ft, so the
                    // first probe lies 0.82 ft from the axis. Further steps are tried only if no
                    // room is found there.
                    XYZ point = Point + _normal * (side * (_halfWidth + step));
                    Room room = null;
                    try
                    {
                        room = doc.GetRoomAtPoint(point, phase);
                    }
                    catch
                    {
                    }

                    if (room != null)
                    {
                        return room;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Видимые связанные документы и их проёмы.
        /// </summary>
        sealed class LinkCache
        {
            /// <summary>
            /// Caches the linked document by link instance id, including null results, so a failed
            /// lookup is not repeated.
            /// </summary>
            readonly Dictionary<ElementId, Document> _documents = new Dictionary<ElementId, Document>();
            /// <summary>
            /// Openings are cached per document, so several instances of the same linked file share
            /// one collection.
            /// </summary>
            readonly Dictionary<Document, List<FamilyInstance>> _openings = new Dictionary<Document, List<FamilyInstance>>();

            public LinkCache(Document doc)
            {
                Instances = new List<RevitLinkInstance>();
                try
                {
                    foreach (RevitLinkInstance link in new FilteredElementCollector(doc)
                                 .OfClass(typeof(RevitLinkInstance))
                                 .Cast<RevitLinkInstance>())
                    {
                        // Links are filtered by the host's active design option. Collector failure
                        // leaves the list empty.
                        if (IsVisibleInDesignOption(link, false))
                        {
                            Instances.Add(link);
                        }
                    }
                }
                catch
                {
                }
            }

            public List<RevitLinkInstance> Instances { get; }

            public Document GetLinkedDocument(RevitLinkInstance link)
            {
                if (_documents.TryGetValue(link.Id, out Document cached))
                {
                    return cached;
                }

                Document linkedDoc = null;
                try
                {
                    linkedDoc = link.GetLinkDocument();
                }
                catch
                {
                }

                _documents[link.Id] = linkedDoc;
                return linkedDoc;
            }

            /// <summary>
            /// Openings are returned without classification or design-option filtering, which the
            /// caller applies to each one.
            /// </summary>
            public List<FamilyInstance> GetOpenings(Document doc)
            {
                if (!_openings.TryGetValue(doc, out List<FamilyInstance> openings))
                {
                    openings = CollectOpenings(doc);
                    _openings[doc] = openings;
                }

                return openings;
            }

            public string GetDocumentTitle(Document doc)
            {
                try
                {
                    // A failing title read yields an empty string for the door label.
                    return doc.Title;
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// None marks openings that cannot link rooms. Door and FloorWindow both link, but only
        /// Door can produce a door to void.
        /// </summary>
        enum OpeningKind
        {
            None = 0,
            Door = 1,
            FloorWindow = 2
        }
    }
}
