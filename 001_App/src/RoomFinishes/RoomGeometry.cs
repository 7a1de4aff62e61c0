/*
 * Turns Revit rooms into curve loops and gathers per-room data. RoomGeometry reads a room's
 * finish-face boundary and keeps each closed loop, with the one FindDominantIndex picks placed
 * first. It also has helpers that lift loops to a height, offset them, and flatten them to 2D
 * points that PolygonGeometry measures. RoomQueries collects rooms and levels from the document or
 * the selection, and builds a FinishInfo per room whose boundary check calls GetRoomLoops unless
 * the caller supplies its own test. Exceptions from Revit calls are caught and turned into empty
 * results or unchanged inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace RoomFinishes
{
    public static class RoomGeometry
    {
        /// <summary>
        /// Length threshold in Revit internal units (feet): curves shorter than this are dropped,
        /// offsets smaller in magnitude are ignored, and points closer than this on both X and Y
        /// count as the same point.
        /// </summary>
        private const double Tolerance = 0.0001;

        /// <summary>
        /// Asks Revit for boundaries measured at the finish face of the bounding elements, so the
        /// loops follow finished surfaces.
        /// </summary>
        private static SpatialElementBoundaryOptions GetBoundaryOptions()
        {
            return new SpatialElementBoundaryOptions
            {
                SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
            };
        }

        /// <summary>
        /// Returns the room's closed boundary loops with the dominant one first. It returns an
        /// empty list for a null room, when the boundary query throws or returns null, or when no
        /// dominant index is found.
        /// </summary>
        public static List<CurveLoop> GetRoomLoops(Room room)
        {
            var loops = new List<CurveLoop>();
            if (room == null)
            {
                return loops;
            }

            IList<IList<BoundarySegment>> boundaries;
            try
            {
                boundaries = room.GetBoundarySegments(GetBoundaryOptions());
            }
            catch
            {
                return loops;
            }

            if (boundaries == null)
            {
                return loops;
            }

            // Three parallel lists with one entry per boundary that produced points: the loop, or
            // null when it did not close; the bounding-box area of all its tessellated points; and
            // the signed area, set only for closed loops.
            var candidates = new List<CurveLoop>();
            var boxAreas = new List<double>();
            var loopAreas = new List<double?>();

            foreach (var segments in boundaries)
            {
                if (segments == null || segments.Count == 0)
                {
                    continue;
                }

                var loop = new CurveLoop();
                var points = new List<Point2D>();
                var valid = true;

                // A segment whose curve can't be read marks the loop invalid, but later segments
                // are still tessellated, so the bounding box covers every readable curve. A null
                // curve is skipped without marking the loop invalid.
                foreach (var segment in segments)
                {
                    Curve curve;
                    try
                    {
                        curve = segment.GetCurve();
                    }
                    catch
                    {
                        valid = false;
                        continue;
                    }

                    if (curve == null)
                    {
                        continue;
                    }

                    // Points are collected before the validity and length checks, so curves
                    // shorter than Tolerance, or read after a failure, still count toward the
                    // bounding box even though they are not appended.
                    points.AddRange(TessellatePoints(curve));
                    if (!valid || curve.Length < Tolerance)
                    {
                        continue;
                    }

                    try
                    {
                        loop.Append(curve);
                    }
                    catch
                    {
                        valid = false;
                    }
                }

                // A boundary that yields no tessellated points gets no entry at all, which keeps
                // the three lists aligned by index.
                if (points.Count == 0)
                {
                    continue;
                }

                // A loop counts as closed only if no step failed, it has at least one curve, and
                // Revit reports it closed. Dropping tiny curves can leave a gap that makes the
                // loop open.
                var closed = valid && loop.NumberOfCurves() > 0 && !loop.IsOpen();
                candidates.Add(closed ? loop : null);
                boxAreas.Add(PolygonGeometry.BoundingBoxArea(points));
                loopAreas.Add(closed ? PolygonGeometry.SignedArea(GetLoopPoints(loop)) : (double?)null);
            }

            // The chosen index becomes the first loop returned. The remaining closed loops follow
            // in boundary order, and unclosed entries are skipped.
            var dominant = PolygonGeometry.FindDominantIndex(boxAreas, loopAreas);
            if (dominant < 0)
            {
                return loops;
            }

            loops.Add(candidates[dominant]);

            for (var index = 0; index < candidates.Count; index++)
            {
                if (index == dominant || candidates[index] == null)
                {
                    continue;
                }

                loops.Add(candidates[index]);
            }

            return loops;
        }

        /// <summary>
        /// Copies the GetRoomLoops output, shifting each curve vertically by height minus its own
        /// start Z. For example, a flat loop at Z=3 moved to height 10 shifts by 7. If the first
        /// loop fails to translate or close, the result is empty; a later loop that fails is simply
        /// left out.
        /// </summary>
        public static List<CurveLoop> MoveRoomLoopsToHeight(Room room, double height)
        {
            var sourceLoops = GetRoomLoops(room);
            var moved = new List<CurveLoop>(sourceLoops.Count);

            foreach (var sourceLoop in sourceLoops)
            {
                var loop = new CurveLoop();
                var valid = true;

                foreach (var curve in sourceLoop)
                {
                    Curve translated;
                    try
                    {
                        var start = curve.GetEndPoint(0);
                        translated = curve.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, height - start.Z)));
                    }
                    catch
                    {
                        valid = false;
                        break;
                    }

                    try
                    {
                        loop.Append(translated);
                    }
                    catch
                    {
                        valid = false;
                        break;
                    }
                }

                if (valid && loop.NumberOfCurves() > 0 && !loop.IsOpen())
                {
                    moved.Add(loop);
                }
                else if (moved.Count == 0)
                {
                    return moved;
                }
            }

            return moved;
        }

        /// <summary>
        /// Offsets a loop in its plane about the Z axis. Counterclockwise loops get -offset and
        /// clockwise loops get +offset, and invert swaps both signs. A null loop, an offset smaller
        /// than Tolerance in magnitude, or a Revit offset that throws all return the input loop
        /// itself, so a failure looks the same as a skipped offset.
        /// </summary>
        public static CurveLoop OffsetLoop(CurveLoop loop, double offset, bool invert)
        {
            if (loop == null || Math.Abs(offset) < Tolerance)
            {
                return loop;
            }

            try
            {
                var sign = loop.IsCounterclockwise(XYZ.BasisZ) ? -1.0 : 1.0;
                if (invert)
                {
                    sign = -sign;
                }

                return CurveLoop.CreateViaOffset(loop, sign * offset, XYZ.BasisZ);
            }
            catch
            {
                return loop;
            }
        }

        /// <summary>
        /// Lists the loop's curves in order, leaving out null curves and any shorter than
        /// Tolerance. A null loop gives an empty list.
        /// </summary>
        public static List<Curve> GetCurves(CurveLoop loop)
        {
            var curves = new List<Curve>();
            if (loop == null)
            {
                return curves;
            }

            foreach (var curve in loop)
            {
                if (curve != null && curve.Length >= Tolerance)
                {
                    curves.Add(curve);
                }
            }

            return curves;
        }

        /// <summary>
        /// Sums the length of every non-null curve, including those GetCurves would drop as too
        /// short. Returns 0 for a null loop.
        /// </summary>
        public static double GetLoopLength(CurveLoop loop)
        {
            if (loop == null)
            {
                return 0;
            }

            var length = 0.0;
            foreach (var curve in loop)
            {
                if (curve != null)
                {
                    length += curve.Length;
                }
            }

            return length;
        }

        /// <summary>
        /// Computes the area from GetLoopPoints, so arcs are measured through their tessellation
        /// rather than exactly.
        /// </summary>
        public static double GetLoopArea(CurveLoop loop)
        {
            return PolygonGeometry.SignedArea(GetLoopPoints(loop));
        }

        /// <summary>
        /// Flattens a loop to XY by tessellating each curve in order; Z is discarded. Adjacent
        /// curves share an endpoint, so a point within Tolerance of the previous one on both axes
        /// is skipped, and a last point matching the first is removed. For example, a square of
        /// four lines tessellates to eight points, leaves five after the duplicate check, and four
        /// after dropping the closing point.
        /// </summary>
        public static List<Point2D> GetLoopPoints(CurveLoop loop)
        {
            var points = new List<Point2D>();
            if (loop == null)
            {
                return points;
            }

            foreach (var curve in loop)
            {
                foreach (var point in TessellatePoints(curve))
                {
                    if (points.Count > 0)
                    {
                        var last = points[points.Count - 1];
                        if (Math.Abs(last.X - point.X) < Tolerance && Math.Abs(last.Y - point.Y) < Tolerance)
                        {
                            continue;
                        }
                    }

                    points.Add(point);
                }
            }

            if (points.Count > 1)
            {
                var first = points[0];
                var last = points[points.Count - 1];
                if (Math.Abs(last.X - first.X) < Tolerance && Math.Abs(last.Y - first.Y) < Tolerance)
                {
                    points.RemoveAt(points.Count - 1);
                }
            }

            return points;
        }

        /// <summary>
        /// Yields the XY of each vertex in Revit's tessellation of the curve. It yields nothing
        /// when the curve is null or when tessellation throws or returns null.
        /// </summary>
        private static IEnumerable<Point2D> TessellatePoints(Curve curve)
        {
            if (curve == null)
            {
                yield break;
            }

            IList<XYZ> vertices;
            try
            {
                vertices = curve.Tessellate();
            }
            catch
            {
                vertices = null;
            }

            if (vertices == null)
            {
                yield break;
            }

            foreach (var vertex in vertices)
            {
                yield return new Point2D(vertex.X, vertex.Y);
            }
        }

        /// <summary>
        /// Judges orientation from the flattened points, not from Revit's own CurveLoop check that
        /// OffsetLoop uses.
        /// </summary>
        public static bool IsCounterclockwise(CurveLoop loop)
        {
            return PolygonGeometry.IsCounterClockwise(GetLoopPoints(loop));
        }

        /// <summary>
        /// Returns PolygonGeometry.UnitNormal of the segment's XY endpoints, with flip passed
        /// through, as a vector at Z=0.
        /// </summary>
        public static XYZ IntersectSegments(XYZ start, XYZ end, bool flip)
        {
            var normal = PolygonGeometry.UnitNormal(new Point2D(start.X, start.Y), new Point2D(end.X, end.Y), flip, false);
            return new XYZ(normal.X, normal.Y, 0);
        }
    }

    public static class RoomQueries
    {
        /// <summary>
        /// Revit reports area in square feet and length in feet. These factors convert to square
        /// metres (1 ft² = 0.09290304 m²) and millimetres (1 ft = 304.8 mm).
        /// </summary>
        private const double SqFeetToSqM = 0.09290304;
        private const double FeetToMm = 304.8;

        /// <summary>
        /// A Selected target returns only the rooms in the current selection, ignoring other
        /// elements. Any other target collects every room instance, narrowed to levelId only for
        /// TargetKind.Level with a usable id, so a Level target without one yields all rooms. A
        /// null document, or a selection or collector that throws, returns an empty list.
        /// </summary>
        public static List<Room> GetRooms(UIDocument uiDocument, TargetKind target, ElementId levelId)
        {
            var rooms = new List<Room>();
            if (uiDocument == null || uiDocument.Document == null)
            {
                return rooms;
            }

            var document = uiDocument.Document;
            IEnumerable<Room> candidates;

            if (target == TargetKind.Selected)
            {
                ICollection<ElementId> selectedIds;
                try
                {
                    selectedIds = uiDocument.Selection.GetElementIds();
                }
                catch
                {
                    return rooms;
                }

                foreach (var id in selectedIds)
                {
                    var room = document.GetElement(id) as Room;
                    if (room != null)
                    {
                        rooms.Add(room);
                    }
                }

                return rooms;
            }

            try
            {
                candidates = new FilteredElementCollector(document)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .OfType<Room>();
            }
            catch
            {
                return rooms;
            }

            if (target == TargetKind.Level && levelId != null && levelId != ElementId.InvalidElementId)
            {
                candidates = candidates.Where(room => room.LevelId == levelId);
            }

            rooms.AddRange(candidates);
            return rooms;
        }

        /// <summary>
        /// Returns the distinct levels that host at least one room, sorted by elevation. When
        /// roomLevels is given, it is cleared and refilled with one entry per room keyed by the
        /// converted room id, including rooms whose level id is invalid. If anything throws, the
        /// level list stays empty while roomLevels may keep the entries made so far.
        /// </summary>
        public static List<Level> GetLevels(Document document, IDictionary<long, long> roomLevels = null)
        {
            var levels = new List<Level>();

            if (roomLevels != null)
            {
                roomLevels.Clear();
            }

            if (document == null)
            {
                return levels;
            }

            try
            {
                var levelIds = new HashSet<ElementId>();

                foreach (var room in new FilteredElementCollector(document)
                             .OfCategory(BuiltInCategory.OST_Rooms)
                             .WhereElementIsNotElementType()
                             .OfType<Room>())
                {
                    var levelId = room.LevelId;

                    if (roomLevels != null)
                    {
                        roomLevels[B.ElementIdConverter.A(room.Id)] = B.ElementIdConverter.A(levelId);
                    }

                    if (levelId != null && levelId != ElementId.InvalidElementId)
                    {
                        levelIds.Add(levelId);
                    }
                }

                levels = levelIds
                    .Select(id => document.GetElement(id) as Level)
                    .Where(level => level != null)
                    .OrderBy(level => level.Elevation)
                    .ToList();
            }
            catch
            {
            }

            return levels;
        }

        /// <summary>
        /// Fills a FinishInfo with identity, number, name, level, key value, area in m² and height
        /// in mm, then runs checks in this order: null room, non-positive area, missing level, no
        /// boundary. The first failing check sets Problem and returns, and fields already filled
        /// stay set. For example, an area of 107.64 ft² becomes about 10 m².
        /// </summary>
        public static FinishInfo BuildRoomRecord(Document document, Room room, string keyParameter, IDictionary<string, List<ElementId>> existing, Func<Room, bool> hasBoundary = null)
        {
            var info = new FinishInfo
            {
                Id = room != null ? room.Id : ElementId.InvalidElementId
            };

            if (room == null)
            {
                info.Problem = Resources.StringTable.GetString288();
                return info;
            }

            info.UniqueId = room.UniqueId;

            var numberParameter = room.get_Parameter(BuiltInParameter.ROOM_NUMBER);
            var nameParameter = room.get_Parameter(BuiltInParameter.ROOM_NAME);
            info.Number = numberParameter != null ? numberParameter.AsString() : null;
            info.Name = nameParameter != null ? nameParameter.AsString() : null;
            info.LevelId = room.LevelId;

            var level = document != null ? document.GetElement(room.LevelId) as Level : null;
            info.LevelName = level != null ? level.Name : Resources.StringTable.GetString289();
            info.KeyValue = RoomParameters.A(room, keyParameter);

            var area = 0.0;
            // If reading the area throws, it stays 0, which is then reported as the non-positive
            // area problem.
            try
            {
                area = room.Area;
            }
            catch
            {
            }

            info.AreaM2 = area * SqFeetToSqM;
            // The value from RoomParameters.A(room) is treated as feet, so 9 becomes 2743.2 mm.
            info.HeightMm = RoomParameters.A(room) * FeetToMm;

            List<ElementId> existingIds;
            // ExistingCount is set only when existing has an entry for this room's UniqueId.
            if (existing != null && room.UniqueId != null && existing.TryGetValue(room.UniqueId, out existingIds))
            {
                info.ExistingCount = existingIds.Count;
            }

            if (area <= 0)
            {
                // The message chosen depends on whether the room has a location.
                info.Problem = room.Location == null ? Resources.StringTable.GetString291() : Resources.StringTable.GetString290();
                return info;
            }

            if (level == null)
            {
                info.Problem = Resources.StringTable.GetString292();
                return info;
            }

            // A caller-supplied hasBoundary replaces the default test, which builds the loops and
            // requires at least one.
            var bounded = hasBoundary != null ? hasBoundary(room) : RoomGeometry.GetRoomLoops(room).Count > 0;
            if (!bounded)
            {
                info.Problem = Resources.StringTable.GetString293();
                return info;
            }

            return info;
        }

        /// <summary>
        /// Collects parameter names from at most the first 50 rooms, skipping element-id parameters
        /// and empty names. Names are deduplicated case-sensitively and sorted by current culture.
        /// </summary>
        public static List<string> GetParameterNames(IList<Room> rooms)
        {
            var names = new HashSet<string>(StringComparer.CurrentCulture);

            if (rooms == null)
            {
                return new List<string>();
            }

            foreach (var room in rooms.Take(50))
            {
                IList<Parameter> parameters;
                try
                {
                    parameters = room.GetOrderedParameters();
                }
                catch
                {
                    continue;
                }

                foreach (var parameter in parameters)
                {
                    if (parameter == null || parameter.Definition == null || parameter.StorageType == StorageType.ElementId)
                    {
                        continue;
                    }

                    if (string.IsNullOrEmpty(parameter.Definition.Name))
                    {
                        continue;
                    }

                    names.Add(parameter.Definition.Name);
                }
            }

            return names.OrderBy(name => name, StringComparer.CurrentCulture).ToList();
        }

        /// <summary>
        /// Collects non-blank values of the named parameter across all rooms. Values differing only
        /// in case collapse to the first one seen, and the set is then sorted by current culture.
        /// </summary>
        public static List<string> GetParameterValues(IList<Room> rooms, string parameterName)
        {
            var values = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

            if (rooms == null || string.IsNullOrWhiteSpace(parameterName))
            {
                return new List<string>();
            }

            foreach (var room in rooms)
            {
                var value = RoomParameters.A(room, parameterName);
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                values.Add(value);
            }

            return values.OrderBy(value => value, StringComparer.CurrentCulture).ToList();
        }
    }
}
