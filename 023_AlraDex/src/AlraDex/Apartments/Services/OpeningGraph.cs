/*
 * Builds a room adjacency graph for apartment grouping from a Revit model and its loaded links.
 * Rooms are paired when they share a room separation line, or when a door or a floor-height window
 * connects them, found from the instance's FromRoom/ToRoom or by sampling points on both sides of
 * the opening. Each candidate pair must also pass the purpose and level checks in Join. Separators
 * must run before the opening pass because it fills each RoomInfo.Box, which NearIndex uses to
 * filter openings by position. Group turns the collected links into connected components, and
 * Components chains Analyze and Group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;
using AlraDex.Core.Elements;

namespace AlraDex.Apartments.Services
{
    public static class OpeningGraph
    {
        /// <summary>
        /// Tolerance in feet added to limit comparisons so values equal to a limit after unit
        /// conversion still pass; also the minimum XY length for a usable facing vector.
        /// </summary>
        private const double ThresholdEpsFt = 1e-06;
        /// <summary>
        /// Probe points are sampled 300 mm (mm / 304.8 gives Revit's internal feet) above the
        /// opening's insertion point rather than at it.
        /// </summary>
        private const double ProbeHeightFt = 300.0 / 304.8;
        /// <summary>
        /// Horizontal margin of 1000 mm, about 3.28 ft, added around each room's boundary extents
        /// in RoomBox.
        /// </summary>
        private const double NearFt = 1000.0 / 304.8;

        /// <summary>
        /// Проёмы → пара комнат, которые они соединяют.
        /// </summary>
        public static Connectivity Analyze(Document doc, IList<Room> rooms, ApartmentsSettings settings)
        {
            var result = new Connectivity();
            // Missing or empty input returns the freshly created empty result rather than
            // throwing.
            if (doc == null || rooms == null || rooms.Count == 0) return result;

            // Without settings no purpose parameter name is known, so PurposeKey gives every room
            // an empty purpose and Join never rejects a pair for differing purpose.
            var purpose = settings != null ? settings.ParamName("purpose") : null;
            var rules = Rules.Of(settings);

            // Rooms are keyed by Id; null entries and repeated Ids are dropped, so the first
            // occurrence wins.
            var info = new Dictionary<ElementId, RoomInfo>();
            foreach (var room in rooms)
            {
                if (room != null && !info.ContainsKey(room.Id))
                    info[room.Id] = new RoomInfo(room, PurposeKey(room, purpose), LevelZ(doc, room));
            }
            // Distinct phases of the input rooms in first-seen order; Resolve walks them in this
            // order and the first phase yielding a pair wins. If no room yields a phase the list
            // is empty and Resolve records nothing.
            var phases = info.Values
                .Select(i => RoomGeometry.RoomPhase(doc, i.Room))
                .Where(p => p != null)
                .GroupBy(p => p.Id)
                .Select(g => g.First())
                .ToList();

            var links = new LinkCache(doc);
            // Must precede the NearIndex construction below, because Separators computes each
            // RoomInfo.Box from the room boundaries; it also joins rooms sharing a separator line.
            Separators(doc, info, links, result, rules);

            // Rooms whose box could not be built (no boundary points and no location point) are
            // left out of the index.
            var near = new NearIndex(info.Values.Select(i => i.Box).Where(b => b != null));
            foreach (var opening in Openings(doc))
            {
                if (!InCurrentOption(opening)) continue;
                var kind = Classify(opening, rules);
                if (kind == OpeningKind.None) continue;
                var probe = Probe.Of(opening, null);
                // Host openings without a probe are still resolved, since FromRoom/ToRoom can pair
                // them; with a probe, only those whose probe point lies inside some room box are
                // considered.
                if (probe == null || near.Contains(probe.Point)) Resolve(doc, opening, kind, probe, phases, info, result, rules, true, null);
            }
            foreach (var link in links.Instances)
            {
                var linkDoc = links.DocumentOf(link);
                if (linkDoc == null) continue;
                Transform transform;
                // A link whose transform cannot be read is skipped entirely.
                try { transform = link.GetTotalTransform(); } catch { continue; }
                foreach (var opening in links.OpeningsOf(linkDoc))
                {
                    // linked=true: the host's active design option is not applied to elements of a
                    // linked document.
                    if (!InCurrentOption(opening, true)) continue;
                    var kind = Classify(opening, rules);
                    if (kind == OpeningKind.None) continue;
                    var probe = Probe.Of(opening, transform);
                    // Linked openings need a probe because Resolve with host=false never reads
                    // FromRoom/ToRoom; the probe point is already in host coordinates via the link
                    // transform.
                    if (probe == null || !near.Contains(probe.Point)) continue;
                    Resolve(doc, opening, kind, probe, phases, info, result, rules, false, links.NameOf(linkDoc));
                }
            }
            return result;
        }

        /// <summary>
        /// Шаги зонда по обе стороны проёма: 150, 300 и 500 мм.
        /// </summary>
        private static readonly double[] ProbeStepsFt = { 150.0 / 304.8, 300.0 / 304.8, 500.0 / 304.8 };

        private static readonly ElementId DoorsCategory = new ElementId(BuiltInCategory.OST_Doors);
        private static readonly ElementId WindowsCategory = new ElementId(BuiltInCategory.OST_Windows);
        private static readonly ElementId SeparatorsCategory = new ElementId(BuiltInCategory.OST_RoomSeparationLines);

        /// <summary>
        /// Tries each phase in order until a pair of distinct rooms is found and passed to Join,
        /// then stops, even if Join rejects the pair for purpose or level. Host openings first use
        /// FromRoom/ToRoom; otherwise probe rooms ahead and behind are merged with those,
        /// deduplicated in the order ahead, behind, from, to, and the first two are joined. A door
        /// reaching exactly one analysed room, seen on only one probe side, is kept from the first
        /// such phase and added to DoorsToVoid only if no phase produced a pair.
        /// </summary>
        private static void Resolve(Document doc, FamilyInstance opening,
            OpeningKind kind, Probe probe, IList<Phase> phases,
            Dictionary<ElementId, RoomInfo> info, Connectivity result, Rules rules, bool host, string linkName)
        {
            VoidDoor recorded = null;
            foreach (var phase in phases)
            {
                Room fromRoom = null, toRoom = null;
                if (host)
                {
                    // Phases in which the host opening is demolished or otherwise absent are
                    // skipped completely, probe included.
                    if (!ExistsIn(opening, phase)) continue;
                    // If a room property read throws, both rooms are left as read so far and the
                    // probe path is tried.
                    try { fromRoom = opening.get_FromRoom(phase); toRoom = opening.get_ToRoom(phase); } catch { }
                    Touch(fromRoom, info, result);
                    Touch(toRoom, info, result);
                    if (fromRoom != null && toRoom != null && fromRoom.Id != toRoom.Id)
                    {
                        Join(fromRoom, toRoom, info, result, rules);
                        return;
                    }
                }

                if (probe != null)
                {
                    Room ahead, behind;
                    probe.Rooms(doc, phase, out ahead, out behind);
                    Touch(ahead, info, result);
                    Touch(behind, info, result);
                    var found = new List<Room>();
                    foreach (var r in new[] { ahead, behind, fromRoom, toRoom })
                        if (r != null && found.All(f => f.Id != r.Id))
                            found.Add(r);
                    if (found.Count >= 2)
                    {
                        Join(found[0], found[1], info, result, rules);
                        return;
                    }
                    // Example: room A ahead, nothing behind, FromRoom A, ToRoom null gives found =
                    // [A] with one side hit, so the door is recorded. If both sides hit the same
                    // room A, both are non-null and nothing is recorded.
                    if (recorded == null && kind == OpeningKind.Door
                        && found.Count == 1 && (ahead == null) != (behind == null)
                        && info.ContainsKey(found[0].Id))
                    {
                        // DoorId is set only for host doors; linked doors are identified by the
                        // text alone.
                        recorded = new VoidDoor
                        {
                            Room = found[0], DoorId = host ? opening.Id : null,
                            Text = Describe(opening, linkName)
                        };
                    }
                }
            }
            if (recorded != null) result.DoorsToVoid.Add(recorded);
        }

        /// <summary>
        /// Marks a room as reached by an opening or separator, but only if it belongs to the
        /// analysed set.
        /// </summary>
        private static void Touch(Room room, Dictionary<ElementId, RoomInfo> info, Connectivity result)
        {
            if (room != null && info.ContainsKey(room.Id)) result.Touched.Add(room.Id);
        }

        /// <summary>
        /// Adds the pair to result.Links only when both rooms are analysed, their purposes match
        /// ignoring case under the current culture, and their level elevations differ by at most
        /// LevelGapFt. A mismatch bumps DifferentPurpose or LevelGap instead; a NaN elevation on
        /// either side skips the level test. Example: default gap 1000 mm ≈ 3.28 ft, levels at 0
        /// and 3.5 ft, so LevelGap is counted and no link is added.
        /// </summary>
        private static void Join(Room a, Room b, Dictionary<ElementId, RoomInfo> info, Connectivity result, Rules rules)
        {
            if (a == null || b == null || a.Id == b.Id) return;
            RoomInfo one, other;
            if (!info.TryGetValue(a.Id, out one) || !info.TryGetValue(b.Id, out other)) return;
            if (!String.Equals(one.Purpose, other.Purpose, StringComparison.CurrentCultureIgnoreCase))
            {
                result.DifferentPurpose++;
                return;
            }
            if (!double.IsNaN(one.LevelZ) && !double.IsNaN(other.LevelZ)
                && Math.Abs(one.LevelZ - other.LevelZ) > rules.LevelGapFt + ThresholdEpsFt)
            {
                result.LevelGap++;
                return;
            }
            result.Links.Add(Tuple.Create(a.Id, b.Id));
        }

        /// <summary>
        /// Statuses New, Existing and None count as present, so other statuses such as Demolished
        /// or Future give false; a failing query is treated as present.
        /// </summary>
        private static bool ExistsIn(Element element, Phase phase)
        {
            try
            {
                var status = element.GetPhaseStatus(phase.Id);
                return status == ElementOnPhaseStatus.New
                    || status == ElementOnPhaseStatus.Existing
                    || status == ElementOnPhaseStatus.None;
            }
            catch { return true; }
        }

        // ---- перегородки -------------------------------------------
        private static void Separators(Document doc, Dictionary<ElementId, RoomInfo> info,
            LinkCache links, Connectivity result, Rules rules)
        {
            // Gives each room its Box and collects, per separator line, the rooms it bounds; the
            // Finish location makes boundaries follow wall finish faces.
            var options = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };
            // Separator key to the Ids of rooms bounded by it, each room once; ordinal comparison
            // because keys are built from Ids.
            var walls = new Dictionary<string, List<ElementId>>(StringComparer.Ordinal);
            foreach (var item in info.Values)
            {
                IList<IList<BoundarySegment>> boundaries = null;
                try { boundaries = item.Room.GetBoundarySegments(options); } catch { }
                // The box is computed even when boundaries are null, falling back to the room's
                // location point.
                item.Box = RoomBox.Of(item, boundaries);
                if (boundaries == null) continue;
                foreach (var chain in boundaries)
                {
                    if (chain == null) continue;
                    foreach (var segment in chain)
                    {
                        var key = SeparatorKey(doc, segment, links);
                        if (key == null) continue;
                        List<ElementId> rooms;
                        if (!walls.TryGetValue(key, out rooms)) walls[key] = rooms = new List<ElementId>();
                        if (!rooms.Contains(item.Room.Id)) rooms.Add(item.Room.Id);
                    }
                }
            }

            // Every room on a separator is touched and rooms sharing one are joined pairwise, so
            // three rooms on one line give three Join calls; a line bounding a single room only
            // touches it.
            foreach (var group in walls.Values)
            {
                foreach (var id in group) result.Touched.Add(id);
                for (int i = 0; i < group.Count; i++)
                    for (int k = i + 1; k < group.Count; k++)
                        Join(info[group[i]].Room, info[group[k]].Room, info, result, rules);
            }
        }

        /// <summary>
        /// Ключ сегмента границы, если он лежит на линии разделения
        /// помещений, иначе null.
        /// </summary>
        private static string SeparatorKey(Document doc, BoundarySegment segment, LinkCache links)
        {
            ElementId hostId, linkId;
            // A segment that throws or has no element yields no key.
            try { hostId = segment.ElementId; linkId = segment.LinkElementId; } catch { return null; }
            if (hostId == null || hostId == ElementId.InvalidElementId) return null;
            var element = doc.GetElement(hostId);
            // Boundaries formed by linked-model elements report the link instance as ElementId and
            // the element inside the linked document as LinkElementId.
            var instance = element as RevitLinkInstance;
            if (instance != null)
            {
                if (linkId == null || linkId == ElementId.InvalidElementId) return null;
                var linkDoc = links.DocumentOf(instance);
                if (linkDoc == null) return null;
                var wall = linkDoc.GetElement(linkId);
                if (!IsSeparator(wall) || !InCurrentOption(wall, true)) return null;
                // The L and H prefixes keep linked keys, which combine instance and linked-element
                // Ids, apart from host keys; two instances of the same link give different keys.
                return "L" + ElementIds.Text(hostId) + ":" + ElementIds.Text(linkId);
            }
            if (!IsSeparator(element) || !InCurrentOption(element)) return null;
            return "H" + ElementIds.Text(hostId);
        }

        /// <summary>
        /// True only for elements in the Room Separation Lines category.
        /// </summary>
        private static bool IsSeparator(Element element)
        {
            var category = element != null ? element.Category : null;
            return category != null && category.Id == SeparatorsCategory;
        }

        /// <summary>
        /// All non-type door and window family instances of a document; a failed collection yields
        /// an empty list.
        /// </summary>
        private static List<FamilyInstance> Openings(Document doc)
        {
            var names = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_Doors,
                BuiltInCategory.OST_Windows
            };
            try
            {
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilyInstance))
                    .WherePasses(new ElementMulticategoryFilter(names))
                    .WhereElementIsNotElementType()
                    .Cast<FamilyInstance>()
                    .ToList();
            }
            catch { return new List<FamilyInstance>(); }
        }

        /// <summary>
        /// Gives None for nested instances, instances hosted by floors, roofs or ceilings, curtain
        /// panels, windows in curtain hosts, anything outside the door and window categories, and
        /// on any exception. Doors qualify regardless of size. A window is FloorWindow when its
        /// sill is at most SillFt and its head at least HeadFt, within ThresholdEpsFt. Example with
        /// defaults 50 and 2000 mm: sill 0 and head 2100 mm is FloorWindow; sill 900 mm is None.
        /// </summary>
        private static OpeningKind Classify(FamilyInstance instance, Rules rules)
        {
            try
            {
                var category = instance.Category;
                if (category == null) return OpeningKind.None;

                if (instance.SuperComponent != null) return OpeningKind.None;
                var host = instance.Host;
                if (host is Floor || host is RoofBase || host is Ceiling)
                    return OpeningKind.None;

                if (category.Id == DoorsCategory) return OpeningKind.Door;
                if (category.Id != WindowsCategory) return OpeningKind.None;

                if (instance is Panel || IsCurtain(host)) return OpeningKind.None;

                // The fallbacks make a missing sill or head fail the test: MaxValue is never under
                // the sill limit, and 0 never reaches a head limit above zero.
                double bottom = Height(instance, BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM, Double.MaxValue);
                double top = Height(instance, BuiltInParameter.INSTANCE_HEAD_HEIGHT_PARAM, 0);
                return (bottom <= rules.SillFt + ThresholdEpsFt && top >= rules.HeadFt - ThresholdEpsFt)
                    ? OpeningKind.FloorWindow : OpeningKind.None;
            }
            catch { return OpeningKind.None; }
        }

        /// <summary>
        /// A host is curtain if it is a curtain system or a wall with a curtain grid; a failing
        /// grid read counts as not curtain.
        /// </summary>
        private static bool IsCurtain(Element host)
        {
            if (host is CurtainSystem) return true;
            var wall = host as Wall;
            if (wall == null) return false;
            try { return wall.CurtainGrid != null; }
            catch { return false; }
        }

        /// <summary>Высота проёма в футах Revit.</summary>
        private static double Height(FamilyInstance instance, BuiltInParameter id, double fallback)
        {
            // Returns the value in internal feet, or fallback when the parameter is absent, not a
            // double, or throws.
            try
            {
                var parameter = instance.get_Parameter(id);
                if (parameter == null || parameter.StorageType != StorageType.Double) return fallback;
                return parameter.AsDouble();
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Builds the DoorsToVoid text: "Family: Type", or just the type name when the family is
        /// blank, then the link title when given, then the element Id and a linked marker. For
        /// linked doors the Id is the one inside the linked document.
        /// </summary>
        private static string Describe(FamilyInstance opening, string linkName)
        {
            string family = null, name = null;
            try
            {
                name = opening.Name;
                family = opening.Symbol != null ? opening.Symbol.FamilyName : null;
            }
            catch { }
            var typeName = String.IsNullOrWhiteSpace(family) ? name : family + ": " + name;
            var text = "дверь" + (String.IsNullOrWhiteSpace(typeName) ? String.Empty : " «" + typeName + "»");
            if (!String.IsNullOrWhiteSpace(linkName)) text += " из связи «" + linkName + "»";
            return (text + ", ID " + ElementIds.Text(opening.Id)
                + (String.IsNullOrWhiteSpace(linkName) ? String.Empty : " в связи"));
        }

        /// <summary>Элемент существует в активной опции проекта.</summary>
        public static bool InCurrentOption(Element element)
        {
            return InCurrentOption(element, false);
        }

        /// <summary>
        /// Elements outside any design option, or whose option cannot be read, count as present, as
        /// do elements in the active option. Otherwise only primary options can count: with no
        /// active option (always so when linked is true) every primary counts. With an active
        /// option, a primary counts only if its option set differs from the active option's; an
        /// unreadable set counts. Example: active B in set S makes primary A of S false and primary
        /// C of set T true.
        /// </summary>
        public static bool InCurrentOption(Element element, bool linked)
        {
            if (element == null) return false;
            DesignOption option;
            try { option = element.DesignOption; } catch { return true; }
            if (option == null) return true;

            var active = linked ? ElementId.InvalidElementId : ActiveOption(element.Document);
            if (active != ElementId.InvalidElementId && option.Id == active) return true;
            bool primary;
            try { primary = option.IsPrimary; } catch { primary = false; }
            if (!primary) return false;
            if (active == ElementId.InvalidElementId) return true;
            var activeOption = element.Document.GetElement(active) as DesignOption;
            var set = OptionSet(option);
            if (set != ElementId.InvalidElementId) return set != OptionSet(activeOption);
            return true;
        }

        private static ElementId ActiveOption(Document doc)
        {
            // A missing or unreadable active option becomes InvalidElementId, meaning no option is
            // active.
            try { return DesignOption.GetActiveDesignOptionId(doc) ?? ElementId.InvalidElementId; }
            catch { return ElementId.InvalidElementId; }
        }

        /// <summary>
        /// Option-set Id from the option's OPTION_SET_ID parameter; InvalidElementId when
        /// unavailable.
        /// </summary>
        private static ElementId OptionSet(DesignOption option)
        {
            if (option == null) return ElementId.InvalidElementId;
            try
            {
                var parameter = option.get_Parameter(BuiltInParameter.OPTION_SET_ID);
                return parameter != null ? parameter.AsElementId() ?? ElementId.InvalidElementId : ElementId.InvalidElementId;
            }
            catch { return ElementId.InvalidElementId; }
        }

        /// <summary>
        /// Trimmed purpose text, empty when no parameter name is configured or the text is null.
        /// </summary>
        private static string PurposeKey(Room room, string purposeParam)
        {
            if (String.IsNullOrWhiteSpace(purposeParam)) return String.Empty;
            return (ParamService.GetText(room, purposeParam) ?? String.Empty).Trim();
        }

        /// <summary>
        /// Project elevation of the room's level in feet; NaN when the level cannot be found, which
        /// disables the level-gap test in Join.
        /// </summary>
        private static double LevelZ(Document doc, Room room)
        {
            try
            {
                var level = doc.GetElement(room.LevelId) as Level;
                return level != null ? level.ProjectElevation : double.NaN;
            }
            catch { return double.NaN; }
        }

        // ---- разбор по компонентам связности -----------------------

        /// <summary>
        /// Группы смежных комнат с одинаковым назначением: тот же граф,
        /// что считает Analyze.
        /// </summary>
        public static List<List<Room>> Components(Document doc, IList<Room> rooms)
        {
            // Null settings means default Rules and an empty purpose for every room, as in
            // Analyze.
            return Components(doc, rooms, null);
        }

        /// <summary>
        /// Группы смежных комнат одного уровня и одного назначения.
        /// </summary>
        public static List<List<Room>> Components(Document doc, IList<Room> rooms, ApartmentsSettings settings)
        {
            if (rooms == null || rooms.Count == 0) return new List<List<Room>>();
            // Runs the full analysis and keeps only its Links; counters, touched rooms and void
            // doors are discarded.
            return Group(rooms, Analyze(doc, rooms, settings).Links);
        }

        /// <summary>
        /// Группы связанных комнат в порядке входного списка.
        /// </summary>
        public static List<List<Room>> Group(IList<Room> rooms, IEnumerable<Tuple<ElementId, ElementId>> links)
        {
            // Components come out in order of their first room, and rooms keep input order inside
            // each; a room with no links forms its own group. Null rooms and repeated Ids are
            // skipped, and links naming rooms outside the list are ignored. Example: rooms [A, B,
            // C] with link (C, A) give [[A, C], [B]].
            var result = new List<List<Room>>();
            if (rooms == null || rooms.Count == 0) return result;

            var index = new Dictionary<ElementId, int>();
            var nodes = new List<Room>();
            foreach (var room in rooms)
            {
                if (room == null || index.ContainsKey(room.Id)) continue;
                index[room.Id] = nodes.Count;
                nodes.Add(room);
            }

            // Node indices 0..n-1 match the values stored in index.
            var forest = new UnionFind(nodes.Count);
            if (links != null)
            {
                foreach (var link in links)
                {
                    int a, b;
                    if (index.TryGetValue(link.Item1, out a) && index.TryGetValue(link.Item2, out b))
                        forest.Union(a, b);
                }
            }

            var byComponent = new Dictionary<int, List<Room>>();
            for (int i = 0; i < nodes.Count; i++)
            {
                var root = forest.Find(i);
                List<Room> list;
                if (!byComponent.TryGetValue(root, out list))
                {
                    list = new List<Room>();
                    byComponent[root] = list;
                    result.Add(list);
                }
                list.Add(nodes[i]);
            }
            return result;
        }

        // ---- параметры ---------------------------------------------

        private sealed class Rules
        {
            /// <summary>
            /// Limits in feet, converted from millimetre settings.
            /// </summary>
            public double SillFt;
            public double HeadFt;
            public double LevelGapFt;

            /// <summary>
            /// Defaults when settings is null: sill 50 mm, head 2000 mm, level gap 1000 mm. Values
            /// are clamped before conversion, sill to 0–500 mm and head and gap to 0–6000 mm.
            /// Example: a sill of 800 mm becomes 500 mm ≈ 1.64 ft; a negative gap becomes 0, so any
            /// level difference above ThresholdEpsFt blocks a join.
            /// </summary>
            public static Rules Of(ApartmentsSettings settings)
            {
                int sill = settings != null ? settings.DoorWindowSillMm : 50;
                int head = settings != null ? settings.DoorWindowHeadMm : 2000;
                int levelGap = settings != null ? settings.LevelGapMm : 1000;
                return new Rules
                {
                    SillFt = Clamp(sill, 500) / 304.8,
                    HeadFt = Clamp(head, 6000) / 304.8,
                    LevelGapFt = Clamp(levelGap, 6000) / 304.8
                };
            }

            /// <summary>
            /// Limits value to the range 0 to max.
            /// </summary>
            private static int Clamp(int value, int max)
            {
                return Math.Max(0, Math.Min(max, value));
            }
        }

        // ---- внутреннее --------------------------------------------

        private sealed class RoomInfo
        {
            public RoomInfo(Room room, string purpose, double levelZ)
            {
                Room = room;
                // A null purpose becomes empty so Join never compares against null.
                Purpose = purpose ?? String.Empty;
                LevelZ = levelZ;
            }

            public Room Room { get; private set; }
            public string Purpose { get; private set; }
            /// <summary>Отметка пола, футы проекта.</summary>
            public double LevelZ { get; private set; }
            /// <summary>Приближение объёма комнаты, null до разбора границ.</summary>
            public RoomBox Box { get; set; }
        }

        /// <summary>Объём комнаты: контур пола вверх на её высоту плюс
        /// поля.</summary>
        private sealed class RoomBox
        {
            /// <summary>
            /// Axis-aligned bounds in project feet.
            /// </summary>
            public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;

            /// <summary>
            /// Inclusive on all six faces.
            /// </summary>
            public bool Contains(XYZ p)
            {
                return p.X >= MinX && p.X <= MaxX && p.Y >= MinY && p.Y <= MaxY
                    && p.Z >= MinZ && p.Z <= MaxZ;
            }

            /// <summary>
            /// XY extents and the bottom come from tessellated boundary curve points; the top is
            /// set from the room height, not geometry. With no usable points the box is a 20 m
            /// square centred on the room's location point, or null if that point is missing too.
            /// The bottom drops to the location point's Z when lower, height falls back to 3000 mm
            /// when not positive, and the box is widened by NearFt sideways and 2000 mm below and
            /// above. Example: X 0–10 ft, bottom 0, no height gives X −3.28…13.28 ft, Z −6.56…16.40
            /// ft.
            /// </summary>
            public static RoomBox Of(RoomInfo item, IList<IList<BoundarySegment>> boundaries)
            {
                double minX = Double.MaxValue, minY = Double.MaxValue, minZ = Double.MaxValue;
                double maxX = Double.MinValue, maxY = Double.MinValue;
                bool any = false;
                if (boundaries != null)
                {
                    foreach (var chain in boundaries)
                    {
                        if (chain == null) continue;
                        foreach (var segment in chain)
                        {
                            IList<XYZ> points;
                            try { points = segment.GetCurve().Tessellate(); } catch { continue; }
                            foreach (var point in points)
                            {
                                any = true;
                                minX = Math.Min(minX, point.X); maxX = Math.Max(maxX, point.X);
                                minY = Math.Min(minY, point.Y); maxY = Math.Max(maxY, point.Y);
                                minZ = Math.Min(minZ, point.Z);
                            }
                        }
                    }
                }
                var origin = RoomGeometry.Point(item.Room);
                if (!any)
                {
                    if (origin == null) return null;
                    double pad = 10000.0 / 304.8;
                    minX = origin.X - pad; maxX = origin.X + pad;
                    minY = origin.Y - pad; maxY = origin.Y + pad;
                    minZ = origin.Z;
                }
                if (origin != null) minZ = Math.Min(minZ, origin.Z);
                double height;
                try { height = item.Room.UnboundedHeight; } catch { height = 0; }
                if (height <= 0) height = 3000.0 / 304.8;
                double levelGap = 2000.0 / 304.8;
                return new RoomBox
                {
                    MinX = minX - NearFt, MaxX = maxX + NearFt,
                    MinY = minY - NearFt, MaxY = maxY + NearFt,
                    MinZ = minZ - levelGap, MaxZ = minZ + height + levelGap
                };
            }
        }

        /// <summary>Точка внутри какого-либо объёма комнаты модели.</summary>
        private sealed class NearIndex
        {
            /// <summary>
            /// Grid cell size in XY, 5 m expressed in feet.
            /// </summary>
            private const double CellFt = 16.404199475065617; // 5 м
            /// <summary>
            /// Boxes covering more than 4096 cells (over 64 × 64 cells, about 320 m square) go to a
            /// separate list scanned on every query instead of being spread over cells.
            /// </summary>
            private const int MaxCells = 4096;
            private readonly Dictionary<long, List<RoomBox>> _cells = new Dictionary<long, List<RoomBox>>();
            private readonly List<RoomBox> _large = new List<RoomBox>();

            /// <summary>
            /// Each box is listed in every cell its XY extent overlaps; spans are multiplied as
            /// long so huge boxes cannot overflow before the MaxCells test. Example: X 0–20 ft and
            /// Y 0–10 ft cover cells x 0–1, y 0, giving two entries.
            /// </summary>
            public NearIndex(IEnumerable<RoomBox> boxes)
            {
                foreach (var box in boxes)
                {
                    long spanX = (long)Cell(box.MaxX) - Cell(box.MinX) + 1;
                    long spanY = (long)Cell(box.MaxY) - Cell(box.MinY) + 1;
                    if (spanX * spanY > MaxCells) { _large.Add(box); continue; }
                    for (int cx = Cell(box.MinX); cx <= Cell(box.MaxX); cx++)
                        for (int cy = Cell(box.MinY); cy <= Cell(box.MaxY); cy++)
                        {
                            var key = Key(cx, cy);
                            List<RoomBox> list;
                            if (!_cells.TryGetValue(key, out list)) _cells[key] = list = new List<RoomBox>();
                            list.Add(box);
                        }
                }
            }

            /// <summary>
            /// Checks the oversized boxes, then only boxes in the point's own cell; since each box
            /// is listed in every cell it overlaps, that cell holds all remaining candidates.
            /// </summary>
            public bool Contains(XYZ point)
            {
                if (point == null) return false;
                if (_large.Any(b => b.Contains(point))) return true;
                List<RoomBox> list;
                return _cells.TryGetValue(Key(Cell(point.X), Cell(point.Y)), out list)
                    && list.Any(b => b.Contains(point));
            }

            /// <summary>
            /// Floor division maps negative coordinates to negative cells (−1 ft gives cell −1);
            /// extreme values are clamped to the int range.
            /// </summary>
            private static int Cell(double value)
            {
                double cell = Math.Floor(value / CellFt);
                if (cell > Int32.MaxValue) return Int32.MaxValue;
                if (cell < Int32.MinValue) return Int32.MinValue;
                return (int)cell;
            }

            /// <summary>
            /// x goes in the high 32 bits and y in the low 32; the uint cast stops a negative y
            /// from sign-extending over x.
            /// </summary>
            private static long Key(int x, int y)
            {
                return ((long)x << 32) ^ (uint)y;
            }
        }

        /// <summary>
        /// None marks openings that are ignored entirely.
        /// </summary>
        private enum OpeningKind
        {
            None,
            Door,
            FloorWindow
        }

        /// <summary>Точка у проёма, от которой по нормали ищутся комнаты
        /// с обеих сторон.</summary>
        private sealed class Probe
        {
            /// <summary>
            /// Probe point in host coordinates, 300 mm above the opening origin.
            /// </summary>
            public XYZ Point { get; private set; }
            /// <summary>
            /// Horizontal unit normal of the opening; side +1 along it is "ahead".
            /// </summary>
            private XYZ _normal;
            /// <summary>
            /// Half the host wall's thickness, 0 for non-wall hosts, so probe steps are measured
            /// from the wall faces.
            /// </summary>
            private double _halfWidth;

            /// <summary>
            /// Origin comes from the location point, else the instance transform. Facing is
            /// FacingOrientation, then the host wall's orientation, then the transform's Y basis,
            /// taking the first with a horizontal component. For linked openings origin and facing
            /// are mapped through the link transform into host coordinates; a facing that is not
            /// horizontal after that gives null, as does any exception.
            /// </summary>
            public static Probe Of(FamilyInstance opening, Transform transform)
            {
                try
                {
                    XYZ origin = null;
                    var location = opening.Location as LocationPoint;
                    if (location != null) origin = location.Point;
                    if (origin == null) origin = opening.GetTransform().Origin;
                    if (origin == null) return null;

                    XYZ facing = null;
                    try { facing = opening.FacingOrientation; } catch { }
                    var wall = opening.Host as Wall;
                    if (!Horizontal(facing) && wall != null)
                    {
                        try { facing = wall.Orientation; } catch { facing = null; }
                    }
                    if (!Horizontal(facing))
                    {
                        facing = opening.GetTransform().BasisY;
                    }

                    double halfWidth = 0;
                    if (wall != null)
                    {
                        try { halfWidth = wall.Width / 2; } catch { }
                    }

                    if (transform != null)
                    {
                        origin = transform.OfPoint(origin);
                        facing = transform.OfVector(facing);
                    }
                    if (!Horizontal(facing)) return null;

                    return new Probe
                    {
                        Point = new XYZ(origin.X, origin.Y, origin.Z + ProbeHeightFt),
                        _normal = new XYZ(facing.X, facing.Y, 0).Normalize(),
                        _halfWidth = halfWidth
                    };
                }
                catch { return null; }
            }

            /// <summary>
            /// A vector counts as horizontal when its XY length exceeds ThresholdEpsFt; null does
            /// not.
            /// </summary>
            private static bool Horizontal(XYZ vector)
            {
                return vector != null
                    && Math.Sqrt(vector.X * vector.X + vector.Y * vector.Y) > ThresholdEpsFt;
            }

            /// <summary>Первая комната с каждой стороны проёма.</summary>
            public void Rooms(Document doc, Phase phase, out Room ahead, out Room behind)
            {
                ahead = First(doc, phase, +1);
                behind = First(doc, phase, -1);
            }

            /// <summary>
            /// Tries steps of 150, 300 and 500 mm past the wall face on the given side and returns
            /// the first room found in the phase; failing lookups count as no room. Example: a 200
            /// mm wall samples 250, 400 and 600 mm from the probe point along the signed normal.
            /// </summary>
            private Room First(Document doc, Phase phase, int side)
            {
                foreach (double step in ProbeStepsFt)
                {
                    XYZ point = Point + _normal * (side * (_halfWidth + step));
                    Room found = null;
                    try { found = doc.GetRoomAtPoint(point, phase); } catch { }
                    if (found != null) return found;
                }
                return null;
            }
        }

        /// <summary>Связные модели, их открытые документы и кэш проёмов.</summary>
        private sealed class LinkCache
        {
            private readonly Dictionary<ElementId, Document> _documents = new Dictionary<ElementId, Document>();
            private readonly Dictionary<Document, List<FamilyInstance>> _openings = new Dictionary<Document, List<FamilyInstance>>();

            /// <summary>
            /// Keeps link instances that pass the host's design-option test; a failed collection
            /// leaves the list empty.
            /// </summary>
            public LinkCache(Document doc)
            {
                Instances = new List<RevitLinkInstance>();
                try
                {
                    foreach (RevitLinkInstance link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                    {
                        if (InCurrentOption(link)) Instances.Add(link);
                    }
                }
                catch { }
            }

            /// <summary>
            /// Link instances whose documents are scanned for openings, in collector order.
            /// </summary>
            public List<RevitLinkInstance> Instances { get; private set; }

            /// <summary>Документ связной модели; хранится у LinkCache.</summary>
            public Document DocumentOf(RevitLinkInstance link)
            {
                // Cached per instance Id, including null for unloaded or unreadable links, so
                // GetLinkDocument runs once per instance.
                Document doc;
                if (_documents.TryGetValue(link.Id, out doc)) return doc;
                try { doc = link.GetLinkDocument(); } catch { doc = null; }
                _documents[link.Id] = doc;
                return doc;
            }

            /// <summary>Проёмы связной модели; хранятся у LinkCache.</summary>
            public List<FamilyInstance> OpeningsOf(Document linkDoc)
            {
                List<FamilyInstance> list;
                // Cached per document, so several instances of one linked model share one
                // collection of openings.
                if (!_openings.TryGetValue(linkDoc, out list))
                {
                    list = Openings(linkDoc);
                    _openings[linkDoc] = list;
                }
                return list;
            }

            /// <summary>
            /// Linked document title for door texts; empty when it cannot be read.
            /// </summary>
            public string NameOf(Document linkDoc)
            {
                try { return linkDoc.Title; }
                catch { return String.Empty; }
            }
        }

    }
}
