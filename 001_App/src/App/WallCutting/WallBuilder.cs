/*
 * Creates room finish elements in a Revit document: layered walls and a base offset inward from
 * the room boundary loops, stacked floor layers and a ceiling. Each element is tagged with the
 * room's UniqueId, finish kind and shape, and receives the room number, name and copied
 * parameters. BuildRoom walks a room's plan in order and hands off to BuildWallLayers, LineUp,
 * BuildWalls and MakeSection; the first kind that fails stops the room and returns a note. Wall
 * building offsets each loop, may smooth small jogs, finds the host wall each edge lines, splits
 * edges around its openings into panels, and cuts the remaining holes after a regeneration.
 * Per-kind counts gather in a WallTally, and Report folds them into the shared BuildStats; other
 * helpers resolve rules and types by name and read room heights and parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Compat;
using Lookup;
using Planning;

namespace App.WallCutting
{
    /// <summary>
    /// Builds the finish of rooms: walls along the room outline, floors, bases and ceilings,
    /// with the types the matching rule names, and tags each built element with its room.
    /// </summary>
    public static partial class WallBuilder
    {
        /// <summary>
        /// Factor from millimetres to feet, the internal length unit of the Revit API. Settings
        /// given in millimetres are multiplied by it, and feet are divided by it to get
        /// millimetres, as in height / MmToFeet.
        /// </summary>
        private const double MmToFeet = 0.0032808398950131233;
        /// <summary>
        /// Smallest floor shift, in feet, that Reseat acts on; a smaller shift leaves kept bases
        /// where they are.
        /// </summary>
        private const double AreaTolerance = 1e-6;
        /// <summary>
        /// A wall layer whose span from lower to upper is shorter than this, in feet, is not built,
        /// and BuildWallLayers records a reason for it.
        /// </summary>
        private const double MinimumSpan = 0.03280839895013123;
        /// <summary>
        /// Tolerance, in feet, passed to SpanMath.Drop when it works out how far a layer or base
        /// must stand out past the layers already placed.
        /// </summary>
        private const double JoinTolerance = 0.016404199475065617;
        /// <summary>
        /// How wall ends join. None disallows joins at both ends of every wall. The other modes
        /// free only the ends next to skipped edges, and JogsApart also frees ends next to jog
        /// edges, as BuildWalls computes them.
        /// </summary>
        private enum JogMode { Full, JogsApart, None }

        /// <summary>Rolls the transaction group back if it is still open.</summary>
        private static void Abort(TransactionGroup group)
        {
            // Rollback is attempted only on a group that has started and not yet ended, and any
            // exception is swallowed, so Abort itself never throws.
            try
            {
                if (group.HasStarted() && !group.HasEnded()) group.RollBack();
            }
            catch { }
        }

        /// <summary>
        /// Room key: the number and then the name, in that order, are passed to
        /// ListFormatter.FirstNonBlank; a missing parameter passes null.
        /// </summary>
        private static string Key(Room room)
        {
            var number = room.get_Parameter(BuiltInParameter.ROOM_NUMBER);
            var name = room.get_Parameter(BuiltInParameter.ROOM_NAME);
            return ListFormatter.FirstNonBlank(number == null ? null : number.AsString(), name == null ? null : name.AsString());
        }

        /// <summary>Adds the space to the group under the key.</summary>
        private static void Remember<TKey>(Dictionary<TKey, List<string>> groups, TKey key, string label)
        {
            List<string> labels;
            // The list is created and stored on first use of a key, so later labels for the same
            // key append to it; duplicate labels are kept.
            if (!groups.TryGetValue(key, out labels)) groups[key] = labels = new List<string>();
            labels.Add(label);
        }

        /// <summary>
        /// Drops a kind from the plan when its wall type is a curtain or stacked wall, and records
        /// the type and the reason under the space.
        /// </summary>
        private static void Forget(FinishPlan pass, FinishKind work, WallType type, Dictionary<Tuple<FinishKind, string, string>, List<string>> unsectioned, string space)
        {
            // A null type or a kind this pass does not build leaves the plan untouched.
            if (type == null) return;
            if (!pass.Build.Contains(work)) return;
            string reason = null;
            try
            {
                // Only curtain and stacked walls give a reason; if Kind cannot be read the reason
                // stays null and nothing changes.
                if (type.Kind == WallKind.Curtain) reason = StringTable.GetString372();
                else if (type.Kind == WallKind.Stacked) reason = StringTable.GetString373();
            }
            catch { }
            if (reason == null) return;

            // Removing the kind from both lists means it is neither built nor are its previous
            // elements deleted in this pass.
            pass.Build.Remove(work);
            pass.Remove.Remove(work);
            // Spaces are grouped under kind, type name and reason, so every space that hit the
            // same type and reason shares one entry.
            Remember(unsectioned, Tuple.Create(work, type.Name, reason), space);
        }

        /// <summary>The elements kept from the previous pass that still exist in the document.</summary>
        private static List<ElementId> Existing(Document doc, FinishPlan pass, Dictionary<FinishKind, List<ElementId>> previous, FinishKind work)
        {
            var result = new List<ElementId>();
            List<ElementId> ids;
            // Kept elements are returned only when this pass neither rebuilds nor removes the
            // kind. Otherwise, or when the previous run left nothing of that kind, the list is
            // empty.
            if (pass.Build.Contains(work) || pass.Remove.Contains(work) || !previous.TryGetValue(work, out ids)) return result;
            // Ids whose elements have since been deleted are dropped.
            foreach (var id in ids) if (doc.GetElement(id) != null) result.Add(id);
            return result;
        }

        /// <summary>The highest floor offset from level, in feet, among these elements.</summary>
        private static double? HottestOffset(Document doc, IEnumerable<ElementId> ids)
        {
            // Stays null when no element has a readable offset, so a caller can tell no floor
            // apart from an offset of zero.
            double? hottest = null;
            // A null id list is treated as empty.
            foreach (var id in ids ?? Enumerable.Empty<ElementId>())
            {
                try
                {
                    var parameter = doc.GetElement(id)?.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
                    if (parameter == null) continue;
                    var offset = parameter.AsDouble();
                    // Example: offsets of 0.1, 0.3 and 0.2 feet give 0.3.
                    if (hottest == null || offset > hottest) hottest = offset;
                }
                catch { }
            }
            return hottest;
        }

        /// <summary>
        /// Moves the bases kept from a previous run by the shift of the finish floor, so that they
        /// stay under it. Returns how many bases were moved.
        /// </summary>
        private static int Reseat(Document doc, RoomContext anchor, BuildOptions settings, double kept)
        {
            // Nothing to move without kept bases.
            if (anchor.KeptBase == null || anchor.KeptBase.Count == 0) return 0;
            // The shift comes from OffsetMath.LevelDelta, given the plinth reference setting, the
            // old floor top, the room's lower offset and the new floor top passed in as kept.
            double shift = OffsetMath.LevelDelta(settings.PlinthFrom, anchor.OldFloorTop, anchor.LowerOffset, kept);
            // A shift below AreaTolerance counts as none, so a rebuild at the same floor height
            // leaves bases untouched.
            if (Math.Abs(shift) < AreaTolerance) return 0;

            var bases = new List<Wall>();
            foreach (var id in anchor.KeptBase)
            {
                // Ids that no longer resolve to a wall are skipped.
                var wall = doc.GetElement(id) as Wall;
                if (wall != null) bases.Add(wall);
            }
            if (bases.Count == 0) return 0;

            int reseated = 0;
            foreach (var wall in bases)
            {
                try
                {
                    // Each wall's base offset moves by the shift; for example, 0.1 feet with a
                    // shift of 0.05 becomes 0.15. Read-only parameters and walls that throw are
                    // skipped and not counted.
                    var unconnected = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
                    if (unconnected == null || unconnected.IsReadOnly) continue;
                    unconnected.Set(unconnected.AsDouble() + shift);
                    reseated++;
                }
                catch { }
            }
            // Only walls whose offset was actually set are counted.
            return reseated;
        }

        /// <summary>
        /// Room area, or 0 when reading it throws.
        /// </summary>
        private static double GetRoomArea(Room room)
        {
            try { return room.Area; } catch { return 0; }
        }

        private static string GetNote(string note)
        {
            // A blank note is replaced by a fixed string-table text.
            if (string.IsNullOrWhiteSpace(note)) return StringTable.GetString367();
            // Otherwise every match of a string-table pattern is removed, then surrounding
            // whitespace and any trailing dots, spaces and semicolons are trimmed.
            return Regex.Replace(note, StringTable.GetString374(), string.Empty)
                .Trim().TrimEnd('.', ' ', ';');
        }

        /// <summary>
        /// How far the base must stand out from the room boundary to clear the wall layers within
        /// its height; 0 when the pass builds no base.
        /// </summary>
        private static double RoomDrop(Document doc, FinishPlan pass, RoomTypeRule rule, TypeCatalog types, Dictionary<FinishKind, List<ElementId>> previous, BuildOptions settings, Room room, double inset)
        {
            if (!pass.Build.Contains(FinishKind.Base)) return 0;

            // When walls are built in this pass, their spans are worked out from the rule in the
            // same way BuildWallLayers does, against the same wall top.
            if (pass.Build.Contains(FinishKind.Walls))
            {
                // Wall top: the room height in millimetres, reduced through
                // HeightMath.SubtractFallback by the wall height and top offset settings, then
                // converted back to feet.
                double top = HeightMath.SubtractFallback(GetRoomHeight(room) / MmToFeet, settings.WallHeightMm, settings.WallTopOffsetMm) * MmToFeet;
                var types2 = new List<SpanRange>();
                foreach (var wall in rule.TypedWalls)
                {
                    WallType type = types.FindWallType(wall.Type);
                    if (type == null) continue;
                    double lower, upper;
                    SpanMath.Span(wall.FromMm, wall.ToMm, top, out lower, out upper);
                    // Layers too short to build are left out here, as BuildWallLayers leaves them
                    // out.
                    if (upper - lower < MinimumSpan) continue;
                    types2.Add(new SpanRange(lower, upper, Width(type)));
                }
                // Drop checks the band from 0 up to the base height, with the height taken as at
                // least 1 mm, so a zero base height still checks the bottom.
                return SpanMath.Drop(types2, 0, Math.Max(rule.BaseHeightMm, 1) * MmToFeet, JoinTolerance);
            }

            // Without a wall rebuild, walls kept from the previous run are used instead, unless
            // this pass removes walls or none were kept.
            if (pass.Remove.Contains(FinishKind.Walls) || !previous.TryGetValue(FinishKind.Walls, out List<ElementId> kept)) return 0;
            var profiles = new List<KeyValuePair<string, SpanRange>>();
            foreach (var id in kept)
            {
                var wall = doc.GetElement(id) as Wall;
                if (wall == null || wall.WallType == null) continue;
                BoundingBoxXYZ box = null;
                // The vertical extent of each kept wall comes from its bounding box, shifted down
                // by inset; a wall with no box is skipped.
                try { box = wall.get_BoundingBox(null); } catch { }
                if (box == null) continue;
                // Ranges are keyed by the wall type id as text, and pass through SpanMath.Smooth
                // before Drop.
                profiles.Add(new KeyValuePair<string, SpanRange>(ElementIdCompat.ValueOf(wall.WallType.Id).ToString(),
                    new SpanRange(box.Min.Z - inset, box.Max.Z - inset, Width(wall.WallType))));
            }
            return SpanMath.Drop(SpanMath.Smooth(profiles), 0, Math.Max(rule.BaseHeightMm, 1) * MmToFeet, JoinTolerance);
        }

        /// <summary>
        /// Width of a wall type in feet, or 0 when it cannot be read.
        /// </summary>
        private static double Width(WallType type)
        {
            try { return type.Width; } catch { return 0; }
        }

        /// <summary>The finish kinds the options ask for, in the order they are built.</summary>
        private static List<FinishKind> Plan(BuildOptions settings)
        {
            // Kinds are added in the order walls, floor, base, ceiling. The base needs to come
            // after the floor, because BuildRoom anchors it on whether a floor was made.
            var result = new List<FinishKind>();
            if (settings.MakeWalls) result.Add(FinishKind.Walls);
            if (settings.MakeFloor) result.Add(FinishKind.Floor);
            if (settings.MakeBase) result.Add(FinishKind.Base);
            // Ceilings also need CanMakeCeiling, which returns true.
            if (settings.MakeCeiling && CanMakeCeiling) result.Add(FinishKind.Ceiling);
            return result;
        }

        /// <summary>
        /// The finish kinds a rule can build: those whose types, as named by the rule, exist in the document.
        /// </summary>
        private static List<FinishKind> Plan(RoomTypeRule rule, TypeCatalog types)
        {
            // A kind is buildable only when at least one of its named types exists; TypeCatalog
            // matches names case-insensitively.
            var result = new List<FinishKind>();
            if (rule.TypedWalls.Any(wall => types.FindWallType(wall.Type) != null)) result.Add(FinishKind.Walls);
            if (rule.TypedFloors.Any(name => types.FindFloorType(name) != null)) result.Add(FinishKind.Floor);
            // The base and the ceiling each name a single type.
            if (types.FindWallType(rule.BaseType) != null) result.Add(FinishKind.Base);
            if (types.FindCeilingType(rule.CeilingType) != null) result.Add(FinishKind.Ceiling);
            return result;
        }

        /// <summary>
        /// The names of the wall and floor types a rule asks for that the document lacks, for each
        /// requested kind of which at least one named type is present.
        /// </summary>
        private static IEnumerable<string> Unexpectable(RoomTypeRule rule, TypeCatalog types, IEnumerable<FinishKind> requested)
        {
            // This is an iterator, so nothing is checked until the result is enumerated.
            var requests = new HashSet<FinishKind>(requested);
            // Missing names are reported only when another named type of that kind is present, so
            // the kind is still built with fewer layers. A kind with no type present yields
            // nothing here.
            if (requests.Contains(FinishKind.Walls) && rule.TypedWalls.Any(wall => types.FindWallType(wall.Type) != null))
            {
                foreach (var wall in rule.TypedWalls)
                {
                    // Names are trimmed for display, while the lookup uses them as written.
                    if (types.FindWallType(wall.Type) == null) yield return wall.Type.Trim();
                }
            }
            if (requests.Contains(FinishKind.Floor) && rule.TypedFloors.Any(name => types.FindFloorType(name) != null))
            {
                foreach (string name in rule.TypedFloors)
                {
                    if (types.FindFloorType(name) == null) yield return name.Trim();
                }
            }
        }

        /// <summary>The elements of a previous run for the room, grouped by the finish kind they carry.</summary>
        private static Dictionary<FinishKind, List<ElementId>> GroupPrevious(Document doc, IDictionary<string, List<ElementId>> previous, Room room)
        {
            // Elements are found under the room's UniqueId; a null map, a null UniqueId or an
            // unknown room gives an empty result.
            var result = new Dictionary<FinishKind, List<ElementId>>();
            List<ElementId> ids;
            if (previous == null || room.UniqueId == null || !previous.TryGetValue(room.UniqueId, out ids)) return result;
            foreach (var id in ids)
            {
                Element element = doc.GetElement(id);
                // Deleted elements, and elements with no finish kind stored by FinishStore, are
                // dropped.
                if (element == null) continue;
                FinishKind? kind = FinishStore.GetFinishKind(element);
                if (!kind.HasValue) continue;
                List<ElementId> group;
                // One list per kind is created on first use.
                if (!result.TryGetValue(kind.Value, out group)) result[kind.Value] = group = new List<ElementId>();
                group.Add(id);
            }
            return result;
        }

        /// <summary>Up to three elements with their notes, and how many more there are.</summary>
        private static string DescribeElements(Document doc, List<KeyValuePair<ElementId, string>> elements)
        {
            // Only the first three pairs are described. Each becomes a kind word (wall, floor or
            // other), the element id value and its note.
            IEnumerable<string> labels = elements.Take(3).Select(pair =>
            {
                Element element = doc.GetElement(pair.Key);
                string kind = element is Wall ? StringTable.GetString437() : element is Floor ? StringTable.GetString436() : StringTable.GetString435();
                return kind + StringTable.GetString70() + ElementIdCompat.ValueOf(pair.Key).ToString() + StringTable.GetString83() + pair.Value;
            });
            string text = string.Join(StringTable.GetString375(), labels);
            // Example: with five elements, three labels are joined and the remaining count 2 is
            // appended after a separator.
            if (elements.Count > 3) text = text + StringTable.GetString376() + (elements.Count - 3).ToString();
            return text + StringTable.GetString79();
        }

        private static string Capitalize(string text)
        {
            // Null and empty text come back unchanged.
            if (string.IsNullOrEmpty(text)) return text;
            // Only the first character changes, following the current culture; for example,
            // "walls" becomes "Walls".
            return char.ToUpper(text[0]) + text.Substring(1);
        }

        /// <summary>Deletes those of the elements that still exist; returns a failure note or null.</summary>
        private static string DeletePrevious(Document doc, List<ElementId> ids, BuildStats stats)
        {
            // Ids already gone are left out, so when nothing is left to delete the method returns
            // null without touching the stats.
            List<ElementId> existing = ids.Where(id => doc.GetElement(id) != null).ToList();
            if (existing.Count == 0) return null;
            try
            {
                // All remaining ids are deleted in one call. Removed grows only on success; on an
                // exception nothing is counted and a note with the error text is returned.
                doc.Delete(existing);
                stats.Removed += existing.Count;
                return null;
            }
            catch (Exception ex)
            {
                return StringTable.GetString377() + DescribeError(ex) + StringTable.GetString364();
            }
        }

        /// <summary>Builds every finish kind of the room's plan in turn; returns a failure note or null.</summary>
        private static string BuildRoom(Document doc, RoomContext context, BuildOptions settings, TypeCatalog types, BuildStats stats, JogMode mode)
        {
            Room room = context.Room;
            RoomTypeRule rule = context.Rule;
            // Room height in feet, using the fallbacks of GetRoomHeight.
            double height = GetRoomHeight(room);
            // Wall top in feet above the lower offset, worked out in millimetres through
            // HeightMath.SubtractFallback with the wall height and top offset settings.
            double top = HeightMath.SubtractFallback(height / MmToFeet, settings.WallHeightMm, settings.WallTopOffsetMm) * MmToFeet;
            // Set once a floor has been made in this call, and passed to the base anchor
            // calculation.
            bool floorMade = false;
            // Kinds run in plan order, and the first failure returns a note. Later kinds are then
            // left unbuilt, while elements already made stay in the document.
            foreach (FinishKind kind in context.Plan.Build)
            {
                switch (kind)
                {
                    case FinishKind.Walls:
                    {
                        WallTally walls = BuildWallLayers(doc, room, context, rule, types, top, settings, stats, mode);
                        // Walls count as failed only when nothing was made, no edge was left bare
                        // for a curtain or separator wall, and no edge was lost wholly to
                        // openings. Partial results go to Report.
                        if (walls.Made == 0 && walls.Bare == 0 && walls.Gaps == 0)
                            return StringTable.GetString378() + ReasonSuffix(walls) + StringTable.GetString79();
                        stats.Walls += walls.Made;
                        Report(room, StringTable.GetString379(), walls, stats);
                        break;
                    }
                    case FinishKind.Floor:
                    {
                        string failure = LineUp(doc, room, context, rule, types, settings, stats);
                        if (failure != null) return failure;
                        floorMade = true;
                        // After the floor is built, kept bases are moved to the new floor top,
                        // which is the lower offset plus the floor offset setting in feet.
                        stats.Reseated += Reseat(doc, context, settings, context.LowerOffset + settings.FloorOffsetMm * MmToFeet);
                        break;
                    }
                    case FinishKind.Base:
                    {
                        // The kept floor top, if any, is converted to millimetres for
                        // OffsetMath.ResolveAnchor.
                        double? keptTop = context.KeptFloorTop.HasValue ? context.KeptFloorTop.Value / MmToFeet : (double?)null;
                        // The base bottom in millimetres depends on the plinth reference setting,
                        // whether a floor was just made, the floor and plinth offsets, the lower
                        // offset and the kept floor top.
                        double anchorMm = OffsetMath.ResolveAnchor(settings.PlinthFrom, floorMade, settings.FloorOffsetMm, settings.PlinthOffsetMm, context.LowerOffset / MmToFeet, keptTop);
                        // The base is built like a single wall layer of the base type, offset by
                        // the room's WallThickness rather than by a stacked offset.
                        WallTally bases = BuildWalls(doc, room, context, types.FindWallType(rule.BaseType), anchorMm * MmToFeet, rule.BaseHeightMm * MmToFeet, kind, settings, context.WallThickness, mode);
                        if (bases.Made == 0 && bases.Bare == 0 && bases.Gaps == 0)
                            return StringTable.GetString380() + ReasonSuffix(bases) + StringTable.GetString79();
                        stats.Bases += bases.Made;
                        Report(room, StringTable.GetString381(), bases, stats);
                        break;
                    }
                    case FinishKind.Ceiling:
                    {
                        // Ceiling height above the lower offset, in millimetres, is the room
                        // height less the top offset and the ceiling drop; zero or less fails the
                        // room.
                        double ceiling = HeightMath.Remainder(height / MmToFeet, settings.WallTopOffsetMm, settings.CeilingDropMm);
                        if (ceiling <= 0) return StringTable.GetString382();
                        // The ceiling loops may be drawn in by the ceiling inset.
                        List<CurveLoop> loops = Inset(context, settings, stats);
                        // The ceiling sits at the lower offset plus the ceiling height converted
                        // to feet.
                        string failure = MakeSection(doc, room, loops, types.FindCeilingType(rule.CeilingType).Id, context.Level, context.LowerOffset + ceiling * MmToFeet, kind, settings, context.Shape);
                        if (failure != null) return StringTable.GetString383() + failure + StringTable.GetString364();
                        stats.Ceilings++;
                        break;
                    }
                }
            }
            return null;
        }

        /// <summary>Builds the wall layers of the rule, each stacked over the ones already made.</summary>
        private static WallTally BuildWallLayers(Document doc, Room room, RoomContext context, RoomTypeRule rule, TypeCatalog types, double top, BuildOptions settings, BuildStats stats, JogMode mode)
        {
            // Layers are built in rule order. Placed holds the height ranges and widths of layers
            // that produced walls, so that later layers step outward past them.
            var tally = new WallTally();
            var placed = new List<SpanRange>();
            foreach (WallLayer layer in rule.TypedWalls)
            {
                WallType type = types.FindWallType(layer.Type);
                if (type == null) continue;
                double lower, upper;
                // SpanMath.Span turns the layer's from and to millimetres into lower and upper
                // heights in feet, measured against top.
                SpanMath.Span(layer.FromMm, layer.ToMm, top, out lower, out upper);
                // A span shorter than MinimumSpan builds nothing. The first such reason is kept on
                // the tally, and every one is added to the failures.
                if (upper - lower < MinimumSpan)
                {
                    string reason = StringTable.GetString384() + layer.Type.Trim() + StringTable.GetString385();
                    if (tally.Reason == null) tally.Reason = reason;
                    stats.Failures.Add(GetRoomLabel(room) + StringTable.GetString386() + reason + StringTable.GetString364());
                }
                else
                {
                    // Offset from the boundary that lets this layer clear the layers already
                    // placed across its span.
                    double offset = SpanMath.Drop(placed, lower, upper, JoinTolerance);
                    // The base offset is the room's lower offset plus the layer's lower height,
                    // and the wall height is the span.
                    WallTally layerTally = BuildWalls(doc, room, context, type, context.LowerOffset + lower, upper - lower, FinishKind.Walls, settings, offset, mode);
                    tally.MergeFrom(layerTally);
                    // A layer that made no walls is not recorded, so it does not push later layers
                    // outward.
                    if (layerTally.Made > 0) placed.Add(new SpanRange(lower, upper, WallWidth(type)));
                }
            }
            return tally;
        }

        /// <summary>
        /// Builds the floor layers of the rule, one over the other. The first layer is built on the
        /// floor loops of the room and, when that fails, on the room loops instead.
        /// </summary>
        private static string LineUp(Document doc, Room room, RoomContext done, RoomTypeRule rule, TypeCatalog types, BuildOptions settings, BuildStats counts)
        {
            // Only floor types found in the document are used, in rule order.
            List<FloorType> wanted = new List<FloorType>(rule.TypedFloors.Select(types.FindFloorType).Where(type => type != null));
            // Top of each layer in feet above the lower offset, from the floor offset and the
            // layer depths; tops[i] belongs to wanted[i].
            double[] tops = SpanMath.FinishFloorTops(settings.FloorOffsetMm * MmToFeet, wanted.Select(Depth).ToList());
            // The floor loops, with their door count and note, are the first choice.
            var loops = done.FloorLoops;
            int loopDoors = done.FloorDoors;
            string loopNote = done.FloorNote;

            for (int i = 0; i < wanted.Count; i++)
            {
                string note = MakeSection(doc, room, loops, wanted[i].Id, done.Level, done.LowerOffset + tops[i], FinishKind.Floor, settings, done.Shape);
                // Only the first layer falls back, and only when the floor loops are not the room
                // loops themselves. The floor-loop failure then becomes loopNote, and the floor
                // loops' door count is dropped.
                if (note != null && i == 0 && !ReferenceEquals(loops, done.Loops))
                {
                    loopNote = note;
                    loopDoors = 0;
                    loops = done.Loops;
                    note = MakeSection(doc, room, loops, wanted[i].Id, done.Level, done.LowerOffset + tops[i], FinishKind.Floor, settings, done.Shape);
                }
                // A layer that still fails returns a note, naming the type when there are several
                // layers; floors made before it stay built and counted.
                if (note != null) return (wanted.Count > 1 ? StringTable.GetString388() + wanted[i].Name + StringTable.GetString389() : StringTable.GetString387()) + StringTable.GetString390() + note + StringTable.GetString364();
                counts.Floors++;
            }
            // The door count and the loop note reach the stats only after every layer has
            // succeeded.
            counts.FloorDoors += loopDoors;
            if (loopNote != null) counts.Failures.Add(GetRoomLabel(room) + StringTable.GetString391() + loopNote + StringTable.GetString392());

            return null;
        }

        /// <summary>
        /// The loops a ceiling is made from: the room loops drawn in by the ceiling inset when one is
        /// set, or the room loops unchanged when a loop cannot be drawn in.
        /// </summary>
        private static List<CurveLoop> Inset(RoomContext anchor, BuildOptions settings, BuildStats counts)
        {
            // A zero or negative inset keeps the room loops.
            if (settings.CeilingInsetMm <= 0) return anchor.Loops;

            double offset = settings.CeilingInsetMm * MmToFeet;
            var loops = new List<CurveLoop>();
            for (int i = 0; i < anchor.Loops.Count; i++)
            {
                // Loops after the first are offset as inner loops.
                CurveLoop loop = BoundaryGeometry.OffsetLoop(anchor.Loops[i], offset, i > 0);
                // Getting the same loop instance back marks a failed offset. Every loop then falls
                // back to the original with a failure note, so the ceiling never mixes inset and
                // original loops.
                if (loop == anchor.Loops[i])
                {
                    counts.Failures.Add(GetRoomLabel(anchor.Room) + StringTable.GetString393());
                    return anchor.Loops;
                }
                loops.Add(loop);
            }
            return loops;
        }

        /// <summary>
        /// Width of a wall type in feet, or 0 when it cannot be read.
        /// </summary>
        private static double WallWidth(WallType type)
        {
            try { return type.Width; } catch { return 0; }
        }

        private static double Depth(FloorType type)
        {
            // The width of the compound structure, else the thickness parameter of the type.
            try
            {
                var structure = type.GetCompoundStructure();
                if (structure != null) return structure.GetWidth();
            }
            catch { }
            try
            {
                var depth = type.get_Parameter(BuiltInParameter.FLOOR_ATTR_DEFAULT_THICKNESS_PARAM);
                if (depth != null) return depth.AsDouble();
            }
            catch { }
            // With neither value readable the depth is 0.
            return 0;
        }

        /// <summary>
        /// Empty when there is no reason; otherwise the reason wrapped in string-table text, ready
        /// to append to a message.
        /// </summary>
        private static string ReasonSuffix(WallTally tally)
        {
            if (tally.Reason == null) return string.Empty;
            return StringTable.GetString390() + tally.Reason + StringTable.GetString394();
        }

        /// <summary>Adds the outcome of one finish kind to the stats, with its notes and failures.</summary>
        private static void Report(Room room, string label, WallTally tally, BuildStats stats)
        {
            // Openings are passed to BuildStats.UpdateOpenings. Bare keeps the largest count seen
            // for any kind rather than a sum.
            stats.UpdateOpenings(tally.Openings);
            stats.Bare = Math.Max(stats.Bare, tally.Bare);
            // Thin panels become a failure, while jogs and smoothed steps become notes that give
            // their smallest length in millimetres.
            if (tally.Thin > 0)
                stats.Failures.Add(GetRoomLabel(room) + StringTable.GetString83() + Heights.HeightNameMessage(label, tally.Thin) + StringTable.GetString79());
            if (tally.Jogs > 0)
                stats.Notes.Add(GetRoomLabel(room) + StringTable.GetString83() + label + StringTable.GetString395() + FormatMm(tally.JogFeet) + StringTable.GetString396());
            if (tally.Smoothed > 0)
                stats.Notes.Add(GetRoomLabel(room) + StringTable.GetString83() + label + StringTable.GetString397() + tally.Smoothed.ToString() + StringTable.GetString398() + FormatMm(tally.SmoothedFeet) + StringTable.GetString399());
            // Missed edges are added to SkippedSegments and reported out of made plus missed; for
            // example, 8 walls made and 2 missed report 2 of 10.
            if (tally.Missed > 0)
            {
                stats.SkippedSegments += tally.Missed;
                stats.Failures.Add(GetRoomLabel(room) + StringTable.GetString83() + label + StringTable.GetString400() + tally.Missed.ToString() + StringTable.GetString202() + (tally.Made + tally.Missed).ToString() + ReasonSuffix(tally) + StringTable.GetString79());
            }
            // Openings that could not be cut are reported, with the first cut error when one was
            // kept.
            if (tally.CutsMissed > 0)
                stats.Failures.Add(GetRoomLabel(room) + StringTable.GetString83() + label + StringTable.GetString401() + tally.CutsMissed.ToString() + (tally.CutReason != null ? StringTable.GetString390() + tally.CutReason + StringTable.GetString394() : string.Empty) + StringTable.GetString79());
        }

        /// <summary>
        /// Builds walls of one type along the room loops, drawn in by half the wall width plus the
        /// offset, split around the openings of the walls they line.
        /// </summary>
        private static WallTally BuildWalls(Document doc, Room room, RoomContext context, WallType type, double baseOffset, double height, FinishKind kind, BuildOptions settings, double offset, JogMode mode)
        {
            var tally = new WallTally();
            // A zero or negative height builds nothing and only sets a reason.
            if (height <= 0)
            {
                tally.Reason = StringTable.GetString402();
                return tally;
            }
            // Heights near the minimum, as Heights.IsNearMinHeight judges them, are rejected with
            // a message for the kind.
            if (Heights.IsNearMinHeight(height))
            {
                tally.Reason = Heights.HeightMessage(kind, height);
                return tally;
            }
            Level level = context.Level;
            double halfWidth = 0;
            // An unreadable width leaves halfWidth at 0.
            try { halfWidth = type.Width / 2; } catch { }
            // Wall.Create places the wall centred on its curve, so drawing the loop in by offset
            // plus half the width puts the outer face at offset from the boundary. For example, a
            // 0.4-foot type with offset 0.1 is placed 0.3 feet in.
            double inset = offset + halfWidth;
            // Absolute elevation of the wall bottom, used as the bottom of the panels.
            double bottom = level.Elevation + baseOffset;
            // Holes are cut only after all walls exist. Lines maps each straight wall to the
            // offset line its hole positions are measured along.
            var holes = new List<KeyValuePair<Wall, PanelBox>>();
            var lines = new Dictionary<ElementId, Line>();

            for (int i = 0; i < context.Loops.Count; i++)
            {
                // Curve count before offsetting, used to count edges lost by the offset.
                int expected = BoundaryGeometry.GetLoopCurves(context.Loops[i]).Count;
                string reason;
                // i > 0 marks inner loops. A failed offset counts every edge of the loop as missed
                // and keeps the first reason.
                CurveLoop loop = BoundaryGeometry.TryOffsetLoop(context.Loops[i], inset, i > 0, out reason);
                if (loop == null)
                {
                    tally.Missed += expected;
                    if (tally.Reason == null) tally.Reason = reason;
                    continue;
                }
                List<Curve> curves = BoundaryGeometry.GetLoopCurves(loop);
                // Fewer curves after offsetting means some edges vanished; the shortfall is
                // counted as missed.
                if (curves.Count < expected)
                {
                    tally.Missed += expected - curves.Count;
                    if (tally.Reason == null) tally.Reason = StringTable.GetString403();
                }
                // May replace curves with a smoothed loop, whose mask flags line up with the new
                // curves; a null mask means no flags.
                SkipJogMask mask = SmoothJogs(tally, ref curves, loop, i > 0, halfWidth * 2, settings, inset, context.Edges);
                for (int j = 0; j < curves.Count; j++)
                {
                    Curve curve = curves[j];
                    // Edges marked to skip get no wall.
                    if (mask != null && mask.Skip[j]) continue;
                    // A start is freed when the previous edge is skipped, or under JogsApart when
                    // this or the previous edge is a jog; freeEnd mirrors this with the next edge.
                    // IsFlagSet wraps, so edge 0 looks at the last edge.
                    bool freeStart = mask != null && (mask.IsFlagSet(mask.Skip, j - 1) || mode == JogMode.JogsApart && (mask.IsFlagSet(mask.Jog, j - 1) || mask.IsFlagSet(mask.Jog, j)));
                    bool freeEnd = mask != null && (mask.IsFlagSet(mask.Skip, j + 1) || mode == JogMode.JogsApart && (mask.IsFlagSet(mask.Jog, j + 1) || mask.IsFlagSet(mask.Jog, j)));
                    Arc arc = curve as Arc;
                    // The room edge this curve lines is searched within inset, with separate
                    // searches for arcs and lines.
                    RoomEdge edge = arc != null ? WallOpeningCutter.FindNearestArcWall(curve, inset, context.Edges) : WallOpeningCutter.FindNearestLineWall(curve, inset, context.Edges);
                    // Edges lining curtain or separator walls get no finish wall and are counted
                    // as bare.
                    if (edge != null && (edge.Kind == WallGroup.Curtain || edge.Kind == WallGroup.Separator))
                    {
                        tally.Bare++;
                        continue;
                    }
                    Line line = curve as Line;
                    // A whole wall is built when cutting is off, the curve is neither a line nor
                    // an arc, there is no host, the host is not basic, or it has no openings.
                    if (!settings.CutOpenings || (line == null && arc == null) || edge == null || edge.Kind != WallGroup.Basic || edge.Openings.Count == 0)
                    {
                        CreateWall(doc, room, curve, type, level, height, baseOffset, kind, settings, tally, context.Shape, mode, freeStart, freeEnd);
                        continue;
                    }

                    // Extents of the openings along the edge, which PanelCutter turns into panels
                    // between bottom and bottom plus height.
                    List<PanelBox> openings = arc != null ? WallOpeningCutter.ArcOpeningSpans(arc, edge) : WallOpeningCutter.LineOpeningSpans(line, edge);
                    double length = arc != null ? arc.Length : line.Length;
                    int skippedOpenings, thin;
                    List<Panel> panels = PanelCutter.CutPanelsDetailed(length, bottom, bottom + height, openings, out skippedOpenings, out thin, arc != null);
                    // Openings the cutter skipped are not counted.
                    tally.Openings += openings.Count - skippedOpenings;
                    tally.Thin += thin;
                    // An edge taken up wholly by openings leaves no panel and counts as a gap.
                    if (panels.Count == 0)
                    {
                        tally.Gaps++;
                        continue;
                    }
                    foreach (Panel panel in panels)
                    {
                        Curve piece;
                        try
                        {
                            // Pieces keep the height of the offset curve's start point.
                            double z = curve.GetEndPoint(0).Z;
                            if (arc != null) piece = WallOpeningCutter.SubArc(arc, panel.From, panel.To, z);
                            else piece = Line.CreateBound(WallOpeningCutter.PointAlongLine(line, panel.From, z), WallOpeningCutter.PointAlongLine(line, panel.To, z));
                        }
                        catch (Exception ex)
                        {
                            tally.Missed++;
                            if (tally.Reason == null) tally.Reason = DescribeError(ex);
                            continue;
                        }
                        // Each panel becomes its own wall from the panel bottom to its top. Only a
                        // panel that touches the edge start or end, within 0.003 feet, inherits
                        // the free start or end.
                        Wall wall = CreateWall(doc, room, piece, type, level, panel.Top - panel.Bottom, panel.Bottom - level.Elevation, kind, settings, tally, context.Shape, mode,
                            freeStart && panel.From < 0.003, freeEnd && panel.To > length - 0.003);
                        if (wall == null) continue;
                        // Only straight walls are recorded for hole cutting.
                        if (line != null) lines[wall.Id] = line;
                        // Holes inside a panel are cut later, into the wall made for that panel.
                        foreach (PanelBox hole in panel.Holes) holes.Add(new KeyValuePair<Wall, PanelBox>(wall, hole));
                    }
                }
            }
            // Walls made for this kind are also collected on the room context.
            context.MadeWalls.AddRange(tally.Walls);
            if (holes.Count > 0) CutHoles(doc, holes, lines, tally);
            return tally;
        }

        /// <summary>
        /// Smooths small jogs of an all-line loop and marks the edges to skip or keep apart;
        /// null when the loop is left as it is.
        /// </summary>
        private static SkipJogMask SmoothJogs(WallTally tally, ref List<Curve> curves, CurveLoop loop, bool inner, double width, BuildOptions settings, double inset, List<RoomEdge> edges)
        {
            // Only loops of at least five edges, all of them lines, are analysed; anything else is
            // built unchanged with no mask.
            if (curves.Count < 5 || curves.Any(curve => !(curve is Line))) return null;
            List<Vector2D> vertices = curves.Select(curve =>
            {
                XYZ point = curve.GetEndPoint(0);
                return new Vector2D(point.X, point.Y);
            }).ToList();
            // Edges lining cut or bare hosts are marked fixed for the analysis.
            List<bool> fixedEdges = curves.Select(curve => IsCutEdge(WallOpeningCutter.FindNearestLineWall(curve, inset, edges), settings)).ToList();
            bool reversed = BoundaryGeometry.IsCounterClockwise(loop);
            // The orientation flag is the counter-clockwise test, flipped for inner loops; the
            // full wall width and the JogSmoothMm limit in feet go to the analysis.
            SmoothingResult result = PathAnalysis.Analyze(vertices, inner ? !reversed : reversed, width, settings.JogSmoothMm * MmToFeet, fixedEdges);
            if (result.Smoothed == 0)
            {
                // When nothing was smoothed the curves stay as they are, and a mask is returned
                // only if some edge is skipped or marked as a jog.
                if (result.Skipped == 0 && !result.Jog.Contains(true)) return null;
                tally.Jogs += result.Skipped;
                // JogFeet keeps the smallest positive skipped length seen across calls.
                if (result.SkippedFeet > 0 && (tally.JogFeet == 0 || result.SkippedFeet < tally.JogFeet)) tally.JogFeet = result.SkippedFeet;
                return new SkipJogMask { Skip = result.Skip, Jog = result.Jog };
            }

            // Smoothed lines are rebuilt at the height of the first curve.
            double z = curves[0].GetEndPoint(0).Z;
            var smoothed = new List<Curve>();
            var skip = new List<bool>();
            var jog = new List<bool>();
            for (int i = 0; i < result.Vertices.Count; i++)
            {
                Vector2D start = result.Vertices[i];
                // Each edge runs from vertex i to vertex i+1, and the last vertex closes back to
                // the first.
                Vector2D end = result.Vertices[(i + 1) % result.Vertices.Count];
                double dx = end.X - start.X;
                double dy = end.Y - start.Y;
                // Edges shorter than 0.003 feet are dropped together with their flags, so mask
                // indices still match the curves.
                if (Math.Sqrt(dx * dx + dy * dy) < 0.003) continue;
                try
                {
                    smoothed.Add(Line.CreateBound(new XYZ(start.X, start.Y, z), new XYZ(end.X, end.Y, z)));
                }
                catch
                {
                    // If any line cannot be created, the original curves stay and the tally is not
                    // touched, because curves is replaced only further down.
                    return null;
                }
                skip.Add(result.Skip[i]);
                jog.Add(result.Jog[i]);
            }
            // Fewer than three lines cannot close a loop, so the original curves are kept.
            if (smoothed.Count < 3) return null;
            curves = smoothed;
            tally.Jogs += result.Skipped;
            tally.Smoothed += result.Smoothed;
            if (result.SkippedFeet > 0 && (tally.JogFeet == 0 || result.SkippedFeet < tally.JogFeet)) tally.JogFeet = result.SkippedFeet;
            if (result.SmoothedFeet > 0 && (tally.SmoothedFeet == 0 || result.SmoothedFeet < tally.SmoothedFeet)) tally.SmoothedFeet = result.SmoothedFeet;
            return new SkipJogMask { Skip = skip, Jog = jog };
        }

        private static bool IsCutEdge(RoomEdge edge, BuildOptions settings)
        {
            // Fixed edges are those lining curtain or separator walls, and basic walls whose
            // openings will be cut.
            if (edge == null) return false;
            if (edge.Kind == WallGroup.Curtain || edge.Kind == WallGroup.Separator) return true;
            return edge.Kind == WallGroup.Basic && settings.CutOpenings && edge.Openings.Count > 0;
        }

        private static string FormatMm(double feet)
        {
            // Feet to millimetres, rounded; for example, 0.1 feet gives 30.48, shown as 30 in the
            // string-table format.
            return Math.Round(feet * 304.8).ToString(StringTable.GetString71());
        }

        private static Wall CreateWall(Document doc, Room room, Curve curve, WallType type, Level level, double height, double offset, FinishKind kind, BuildOptions settings, WallTally tally, RoomShape shape, JogMode mode, bool freeStart, bool freeEnd)
        {
            Wall wall;
            try
            {
                // Created on the level with the given height and base offset, not flipped and not
                // structural.
                wall = Wall.Create(doc, curve, type.Id, level.Id, height, offset, false, false);
            }
            catch (Exception ex)
            {
                // A creation error counts the edge as missed and keeps the first reason.
                tally.Missed++;
                if (tally.Reason == null) tally.Reason = DescribeError(ex);
                return null;
            }
            if (wall == null)
            {
                tally.Missed++;
                return null;
            }
            // Room bounding is switched off on each finish wall, so the wall does not become part
            // of the room's boundary.
            SetParameter(wall, BuiltInParameter.WALL_ATTR_ROOM_BOUNDING, 0);
            // JogMode.None disallows joins at both ends; the other modes disallow them only at
            // ends marked free.
            if (mode == JogMode.None)
            {
                DisallowJoins(wall);
            }
            else
            {
                if (freeStart) DisallowJoin(wall, 0);
                if (freeEnd) DisallowJoin(wall, 1);
            }
            // Each wall is stamped with the room's UniqueId, its finish kind and the room shape;
            // GroupPrevious later reads the kind back from it.
            FinishStore.SetRoomFinish(wall, room.UniqueId, kind);
            FinishStore.SetShape(wall, shape);
            WriteParameters(wall, room, settings);
            tally.Made++;
            tally.Walls.Add(wall);
            return wall;
        }

        private static void DisallowJoin(Wall wall, int end)
        {
            // Errors from Revit when disallowing a join are ignored.
            try { WallUtils.DisallowWallJoinAtEnd(wall, end); } catch { }
        }

        private static void DisallowJoins(Wall wall)
        {
            try
            {
                // If the call for the start throws, the end is not tried.
                WallUtils.DisallowWallJoinAtEnd(wall, 0);
                WallUtils.DisallowWallJoinAtEnd(wall, 1);
            }
            catch { }
        }

        private static void CutHoles(Document doc, List<KeyValuePair<Wall, PanelBox>> holes, Dictionary<ElementId, Line> lines, WallTally tally)
        {
            try
            {
                // The document is regenerated before openings are cut into the new walls. If
                // regeneration fails, no hole is tried; each counts as a missed cut and is taken
                // back out of Openings.
                doc.Regenerate();
            }
            catch (Exception ex)
            {
                tally.CutsMissed += holes.Count;
                tally.Openings -= holes.Count;
                if (tally.CutReason == null) tally.CutReason = DescribeError(ex);
                return;
            }
            foreach (var pair in holes)
            {
                // Corners of each opening are the points along the line at the hole's from and to
                // distances, at its bottom and top heights.
                Line line = lines[pair.Key.Id];
                PanelBox hole = pair.Value;
                try
                {
                    // A non-null opening is a success. A null result or an exception counts a
                    // missed cut and takes the hole back out of Openings.
                    if (doc.Create.NewOpening(pair.Key, WallOpeningCutter.PointAlongLine(line, hole.From, hole.Bottom), WallOpeningCutter.PointAlongLine(line, hole.To, hole.Top)) != null) continue;
                }
                catch (Exception ex)
                {
                    if (tally.CutReason == null) tally.CutReason = DescribeError(ex);
                }
                tally.CutsMissed++;
                tally.Openings--;
            }
        }

        /// <summary>
        /// Returns true, and Plan(settings) checks it before adding ceilings.
        /// </summary>
        public static bool CanMakeCeiling
        {
            get { return true; }
        }

        /// <summary>Creates a floor or a ceiling on the loops; returns a failure note or null.</summary>
        private static string MakeSection(Document doc, Room room, IList<CurveLoop> loops, ElementId typeId, Level level, double offset, FinishKind kind, BuildOptions settings, RoomShape shape)
        {
            try
            {
                Element element;
                // Ceilings and floors are created the same way on the loops and level, and then
                // their height-above-level parameter is set to offset.
                if (kind == FinishKind.Ceiling)
                {
                    Ceiling ceiling = Ceiling.Create(doc, loops, typeId, level.Id);
                    if (ceiling == null) return StringTable.GetString405();
                    SetParameter(ceiling, BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM, offset);
                    element = ceiling;
                }
                else
                {
                    Floor floor = Floor.Create(doc, loops, typeId, level.Id);
                    if (floor == null) return StringTable.GetString406();
                    SetParameter(floor, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, offset);
                    element = floor;
                }
                // Tagged like walls with room, kind and shape, and then the room parameters are
                // written.
                FinishStore.SetRoomFinish(element, room.UniqueId, kind);
                FinishStore.SetShape(element, shape);
                WriteParameters(element, room, settings);
                return null;
            }
            catch (Exception ex)
            {
                // Any exception becomes the returned note; an element created before the exception
                // stays in the document.
                return DescribeError(ex);
            }
        }

        private static void WriteParameters(Element element, Room room, BuildOptions settings)
        {
            WriteRoomParameters(element, room, settings);
        }

        /// <summary>
        /// Returns how many parameters were written: at most one for the number and one for the
        /// name, plus what the copier reports.
        /// </summary>
        internal static int WriteRoomParameters(Element element, Room room, BuildOptions settings)
        {
            if (element == null || room == null) return 0;
            int written = 0;
            // Number and name are written only when WriteRoomParams is set; the copier runs either
            // way.
            if (settings.WriteRoomParams)
            {
                var number = room.get_Parameter(BuiltInParameter.ROOM_NUMBER);
                var name = room.get_Parameter(BuiltInParameter.ROOM_NAME);
                written += WriteText(element, NumberNames, number != null ? number.AsString() : null);
                written += WriteText(element, NameNames, name != null ? name.AsString() : null);
            }
            return written + RoomParameterCopier.CopyFinishParameters(element, room, settings.Transfers);
        }

        private static int WriteText(Element element, IEnumerable<string> names, string value)
        {
            // Empty values write nothing.
            if (string.IsNullOrEmpty(value)) return 0;
            // Candidate names are tried in order. The first parameter that exists, is writable and
            // stores text gets the value, and the remaining names are not tried.
            foreach (string name in names)
            {
                try
                {
                    IList<Parameter> parameters = element.GetParameters(name);
                    if (parameters == null || parameters.Count == 0) continue;
                    Parameter parameter = parameters[0];
                    if (parameter.IsReadOnly || parameter.StorageType != StorageType.String) continue;
                    parameter.Set(value);
                    return 1;
                }
                catch { }
            }
            return 0;
        }

        /// <summary>
        /// Sets a writable parameter; a missing, read-only or failing parameter is ignored.
        /// </summary>
        private static void SetParameter(Element element, BuiltInParameter id, double value)
        {
            try
            {
                Parameter parameter = element.get_Parameter(id);
                if (parameter != null && !parameter.IsReadOnly) parameter.Set(value);
            }
            catch { }
        }

        /// <summary>
        /// The same for integer values, as used to switch off room bounding.
        /// </summary>
        private static void SetParameter(Element element, BuiltInParameter id, int value)
        {
            try
            {
                Parameter parameter = element.get_Parameter(id);
                if (parameter != null && !parameter.IsReadOnly) parameter.Set(value);
            }
            catch { }
        }

        /// <summary>
        /// Room height in feet: the ROOM_HEIGHT parameter first, then the unbounded height, each
        /// used only if above 0.01 feet; otherwise a fixed default.
        /// </summary>
        public static double GetRoomHeight(Room room)
        {
            try
            {
                Parameter parameter = room.get_Parameter(BuiltInParameter.ROOM_HEIGHT);
                if (parameter != null)
                {
                    double height = parameter.AsDouble();
                    if (height > 0.01) return height;
                }
            }
            catch { }
            try
            {
                double unbounded = room.UnboundedHeight;
                if (unbounded > 0.01) return unbounded;
            }
            catch { }
            return 8.858267716535433;
        }

        /// <summary>
        /// Text of the first parameter with this name: strings as stored, integers as numbers,
        /// others as their display value. It is empty for a null room, a blank name, a missing
        /// parameter or an error.
        /// </summary>
        public static string GetParameterText(Room room, string name)
        {
            if (room == null || string.IsNullOrWhiteSpace(name)) return string.Empty;
            try
            {
                IList<Parameter> parameters = room.GetParameters(name);
                if (parameters == null || parameters.Count == 0) return string.Empty;
                Parameter parameter = parameters[0];
                switch (parameter.StorageType)
                {
                    case StorageType.String:
                        return parameter.AsString() ?? string.Empty;
                    case StorageType.Integer:
                        return parameter.AsInteger().ToString();
                    case StorageType.Double:
                        return parameter.AsValueString() ?? string.Empty;
                    default:
                        return parameter.AsValueString() ?? string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Non-default rules are searched first for a key matching case-insensitively in the
        /// current culture. A blank key or no match falls to the first default rule, and the result
        /// is null when there is none.
        /// </summary>
        public static RoomTypeRule FindRuleByKey(BuildOptions settings, string key)
        {
            if (settings == null || settings.Rules == null) return null;
            if (!string.IsNullOrWhiteSpace(key))
            {
                RoomTypeRule rule = settings.Rules.FirstOrDefault(candidate => !candidate.IsDefault && string.Equals(candidate.Key, key, StringComparison.CurrentCultureIgnoreCase));
                if (rule != null) return rule;
            }
            return settings.Rules.FirstOrDefault(candidate => candidate.IsDefault);
        }

        /// <summary>
        /// Label built from number and name. A missing number is replaced by a string-table
        /// placeholder, and the name part is left out when the name is empty.
        /// </summary>
        public static string GetRoomLabel(Room room)
        {
            if (room == null) return StringTable.GetString407();
            var numberParameter = room.get_Parameter(BuiltInParameter.ROOM_NUMBER);
            var nameParameter = room.get_Parameter(BuiltInParameter.ROOM_NAME);
            string number = numberParameter != null ? numberParameter.AsString() : null;
            string name = nameParameter != null ? nameParameter.AsString() : null;
            if (string.IsNullOrEmpty(number)) number = StringTable.GetString408();
            return StringTable.GetString409() + number + (string.IsNullOrEmpty(name) ? string.Empty : StringTable.GetString410() + name + StringTable.GetString411());
        }

        public static List<string> GetWallTypeNames(Document doc)
        {
            // Only basic walls whose function is neither foundation nor retaining are listed.
            return GetTypeNames<WallType>(doc, IsPlainWallType);
        }

        public static List<string> GetFloorTypeNames(Document doc)
        {
            return GetTypeNames<FloorType>(doc, type => !IsFoundation(type));
        }

        /// <summary>
        /// A type that cannot be read is treated as plain and listed.
        /// </summary>
        private static bool IsPlainWallType(WallType type)
        {
            try
            {
                return type.Kind == WallKind.Basic && type.Function != WallFunction.Foundation && type.Function != WallFunction.Retaining;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// A type that cannot be read counts as not a foundation slab.
        /// </summary>
        private static bool IsFoundation(FloorType type)
        {
            try { return type.IsFoundationSlab; } catch { return false; }
        }

        /// <summary>
        /// Ceiling types are found by category rather than class; names are distinct, non-empty and
        /// sorted in the current culture.
        /// </summary>
        public static List<string> GetCeilingTypeNames(Document doc)
        {
            var names = new List<string>();
            if (doc == null) return names;
            try
            {
                names = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Ceilings).WhereElementIsElementType()
                    .Cast<ElementType>()
                    .Select(type => type.Name)
                    .Where(name => !string.IsNullOrEmpty(name))
                    .Distinct()
                    .OrderBy(name => name, StringComparer.CurrentCulture)
                    .ToList();
            }
            catch { }
            return names;
        }

        /// <summary>
        /// Widths in millimetres by type name. Any exception stops the loading and returns what has
        /// been gathered so far.
        /// </summary>
        public static TypeWidths LoadTypeWidths(Document doc)
        {
            var widths = new TypeWidths();
            if (doc == null) return widths;
            try
            {
                foreach (WallType type in new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>())
                    AddWidth(widths.Walls, type.Name, WallWidth(type));
                foreach (FloorType type in new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>())
                    AddWidth(widths.Floors, type.Name, Depth(type));
                foreach (ElementType type in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Ceilings).WhereElementIsElementType().Cast<ElementType>())
                    AddWidth(widths.Ceilings, type.Name, StructureWidth(type));
            }
            catch { }
            return widths;
        }

        private static void AddWidth(Dictionary<string, double> widths, string name, double feet)
        {
            // Unnamed types and zero widths are skipped, and a later type with the same name
            // overwrites an earlier one.
            if (string.IsNullOrEmpty(name) || feet <= 0) return;
            widths[name] = feet / MmToFeet;
        }

        private static double StructureWidth(ElementType type)
        {
            try
            {
                // Types without a compound structure give 0, which AddWidth skips.
                CompoundStructure structure = (type as HostObjAttributes)?.GetCompoundStructure();
                return structure != null ? structure.GetWidth() : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Distinct, non-empty names of the types that pass the filter, sorted in the current
        /// culture; empty for a null document or on an error.
        /// </summary>
        private static List<string> GetTypeNames<T>(Document doc, Func<T, bool> filter) where T : ElementType
        {
            var names = new List<string>();
            if (doc == null) return names;
            try
            {
                names = new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>()
                    .Where(filter)
                    .Select(type => type.Name)
                    .Where(name => !string.IsNullOrEmpty(name))
                    .Distinct()
                    .OrderBy(name => name, StringComparer.CurrentCulture)
                    .ToList();
            }
            catch { }
            return names;
        }

        /// <summary>
        /// Candidate parameter names for the room number and name, tried in this order by
        /// WriteText.
        /// </summary>
        private static readonly string[] NumberNames = { StringTable.GetString412(), StringTable.GetString413(), StringTable.GetString414() };
        private static readonly string[] NameNames = { StringTable.GetString415(), StringTable.GetString416(), StringTable.GetString417() };

        /// <summary>
        /// Per-room state shared by the build steps; MadeWalls collects every wall that BuildWalls
        /// makes for the room.
        /// </summary>
        private sealed class RoomContext
        {
            public Room Room;
            public RoomTypeRule Rule;
            public FinishPlan Plan;
            public Level Level;
            public double LowerOffset;
            public List<CurveLoop> Loops;
            public List<ElementId> Remove;
            public List<RoomEdge> Edges;
            public List<CurveLoop> FloorLoops;
            public int FloorDoors;
            public string FloorNote;
            public double Area;
            public List<ElementId> KeptBase;
            public double? KeptFloorTop;
            public double? OldFloorTop;
            public double WallThickness;
            public RoomShape Shape;
            public bool HasJogs;
            public readonly List<Wall> MadeWalls = new List<Wall>();
        }

        /// <summary>
        /// Result holder that carries its own BuildStats instance, so its counts start at zero.
        /// </summary>
        private sealed class GenerationOutcome
        {
            public bool Ok;
            public bool CommitFailed;
            public string Failed;
            public string Reason;
            public BuildStats Part = new BuildStats();
        }

        /// <summary>
        /// Counts and first reasons for one finish kind; Walls holds each wall made by the
        /// BuildWalls call that owns the tally.
        /// </summary>
        private sealed class WallTally
        {
            public int Made;
            public int Missed;
            public string Reason;
            public int Openings;
            public int CutsMissed;
            public string CutReason;
            public int Bare;
            public int Gaps;
            public int Thin;
            public int Jogs;
            public double JogFeet;
            public int Smoothed;
            public double SmoothedFeet;
            public readonly List<Wall> Walls = new List<Wall>();

            /// <summary>
            /// Counts add up, the smallest positive jog and smoothed lengths win, Bare keeps the
            /// larger value, and the first reasons stay. Walls is not merged.
            /// </summary>
            public void MergeFrom(WallTally other)
            {
                Made += other.Made;
                Missed += other.Missed;
                Openings += other.Openings;
                CutsMissed += other.CutsMissed;
                Thin += other.Thin;
                Jogs += other.Jogs;
                Smoothed += other.Smoothed;
                if (other.JogFeet > 0 && (JogFeet == 0 || other.JogFeet < JogFeet)) JogFeet = other.JogFeet;
                if (other.SmoothedFeet > 0 && (SmoothedFeet == 0 || other.SmoothedFeet < SmoothedFeet)) SmoothedFeet = other.SmoothedFeet;
                Bare = Math.Max(Bare, other.Bare);
                Gaps += other.Gaps;
                if (Reason == null) Reason = other.Reason;
                if (CutReason == null) CutReason = other.CutReason;
            }
        }

        private sealed class SkipJogMask
        {
            public List<bool> Skip;
            public List<bool> Jog;

            public bool IsFlagSet(List<bool> flags, int index)
            {
                // The index wraps both ways: with six flags, -1 reads index 5 and 6 reads index 0.
                // An empty list reads false.
                return flags.Count > 0 && flags[(index % flags.Count + flags.Count) % flags.Count];
            }
        }

        /// <summary>
        /// Type lookup by name, case-insensitive in the current culture, loaded once from the
        /// document when constructed.
        /// </summary>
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

            private static Dictionary<string, T> Load<T>(Document doc) where T : ElementType
            {
                var types = new Dictionary<string, T>(StringComparer.CurrentCultureIgnoreCase);
                try
                {
                    // Loading stops at the first exception, keeping the types already loaded.
                    foreach (T type in new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>())
                    {
                        // When two types share a name, the last one collected wins.
                        if (!string.IsNullOrEmpty(type.Name)) types[type.Name] = type;
                    }
                }
                catch { }
                return types;
            }

            private static Dictionary<string, ElementType> LoadCeilings(Document doc)
            {
                var types = new Dictionary<string, ElementType>(StringComparer.CurrentCultureIgnoreCase);
                try
                {
                    foreach (ElementType type in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Ceilings).WhereElementIsElementType().Cast<ElementType>())
                    {
                        if (!string.IsNullOrEmpty(type.Name)) types[type.Name] = type;
                    }
                }
                catch { }
                return types;
            }

            public WallType FindWallType(string name)
            {
                WallType type;
                // Blank and unknown names give null; names are not trimmed before lookup.
                if (string.IsNullOrWhiteSpace(name) || !_walls.TryGetValue(name, out type)) return null;
                return type;
            }

            public FloorType FindFloorType(string name)
            {
                FloorType type;
                if (string.IsNullOrWhiteSpace(name) || !_floors.TryGetValue(name, out type)) return null;
                return type;
            }

            public ElementType FindCeilingType(string name)
            {
                ElementType type;
                if (string.IsNullOrWhiteSpace(name) || !_ceilings.TryGetValue(name, out type)) return null;
                return type;
            }
        }

        /// <summary>
        /// Widths in millimetres by type name, case-insensitive, filled by LoadTypeWidths.
        /// </summary>
        public sealed class TypeWidths
        {
            public Dictionary<string, double> Walls { get; } = new Dictionary<string, double>(StringComparer.CurrentCultureIgnoreCase);
            public Dictionary<string, double> Floors { get; } = new Dictionary<string, double>(StringComparer.CurrentCultureIgnoreCase);
            public Dictionary<string, double> Ceilings { get; } = new Dictionary<string, double>(StringComparer.CurrentCultureIgnoreCase);
        }
    }
}
