/*
 * Measures Revit rooms: it lists them, reads their names, phases and boundaries, tests points
 * against them and computes a net area in square metres after pulling boundary curves in by a
 * millimetre offset. In GetNetArea, CollectBoundaryLoops turns boundary segments into closed
 * CurveLoops, with a flag on each curve that lies on a room separation line. GetOffsetLoopArea
 * then shifts the unflagged curves, trying CurveLoop.CreateViaOffset and then PolygonMath. The
 * largest loop counts as the outline and the others are subtracted as holes. A throw anywhere on
 * that path leads to a perimeter-times-offset estimate.
 */
using App.Localization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Apartments.Core
{
    public static class RoomGeometry
    {
        /// <summary>
        /// Factors from square feet to square metres and from millimetres to feet, which match the
        /// feet Revit uses internally.
        /// </summary>
        public const double SqFtToSqM = 0.09290304;
        public const double MmToFt = 0.0032808398950131233;

        /// <summary>
        /// Returns the trimmed room number, even when it is empty. room.Name is read only if that
        /// parameter is missing or throws.
        /// </summary>
        public static string GetRoomName(Room room)
        {
            if (room == null)
            {
                return string.Empty;
            }

            try
            {
                var numberParameter = room.get_Parameter(BuiltInParameter.ROOM_NUMBER);
                if (numberParameter != null)
                {
                    return (numberParameter.AsString() ?? string.Empty).Trim();
                }
            }
            catch
            {
            }

            try
            {
                return (room.Name ?? string.Empty).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Follows the project's room boundary setting. Finish, missing settings or any exception
        /// reuse the shared Finish options, and any other location gets a new options object.
        /// </summary>
        private static SpatialElementBoundaryOptions GetBoundaryOptions(Document document)
        {
            try
            {
                var settings = document != null ? AreaVolumeSettings.GetAreaVolumeSettings(document) : null;
                if (settings == null)
                {
                    return BoundaryOptions;
                }

                var location = settings.GetSpatialElementBoundaryLocation(SpatialElementType.Room);
                if (location == SpatialElementBoundaryLocation.Finish)
                {
                    return BoundaryOptions;
                }

                return new SpatialElementBoundaryOptions
                {
                    SpatialElementBoundaryLocation = location
                };
            }
            catch
            {
                return BoundaryOptions;
            }
        }

        /// <summary>
        /// Shared Finish-face options, used by GetBoundaryLoops, GetRoomBoundaryLoops and by
        /// CollectBoundaryLoops when it is given null options.
        /// </summary>
        private static readonly SpatialElementBoundaryOptions BoundaryOptions = new SpatialElementBoundaryOptions
        {
            SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
        };

        private static readonly ElementId SeparatorCategory =
            new ElementId(BuiltInCategory.OST_RoomSeparationLines);

        /// <summary>
        /// Lazily skips rooms with no location or zero area.
        /// </summary>
        public static IEnumerable<Room> GetPlacedRooms(Document document)
        {
            foreach (var room in GetRoomsInDocument(document))
            {
                if (room.Location != null && room.Area > 0)
                {
                    yield return room;
                }
            }
        }

        public static IEnumerable<Room> GetRoomsInDocument(Document document)
        {
            if (document == null)
            {
                yield break;
            }

            var collector = new FilteredElementCollector(document)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType();

            foreach (var element in collector)
            {
                if (element is Room room)
                {
                    yield return room;
                }
            }
        }

        public static XYZ GetRoomPoint(Room room)
        {
            return (room?.Location as LocationPoint)?.Point;
        }

        public static double GetNetArea(Room room, double offsetMm)
        {
            return GetNetArea(room, offsetMm, out _);
        }

        /// <summary>
        /// With offsets up to 0.001 mm, or a gross area that is not positive, the gross area comes
        /// back and usedFallback stays false. usedFallback becomes true when the offset result is
        /// not positive (gross area returned) or when any step throws (the estimate is returned).
        /// </summary>
        public static double GetNetArea(Room room, double offsetMm, out bool usedFallback)
        {
            usedFallback = false;
            if (room == null)
            {
                return 0;
            }

            var grossArea = room.Area * SqFtToSqM;
            if (offsetMm <= 1e-3 || grossArea <= 0)
            {
                return grossArea;
            }

            var perimeter = double.NaN;
            try
            {
                Document doc;
                try { doc = room.Document; } catch { doc = null; }
                var loops = CollectBoundaryLoops(room, true, GetBoundaryOptions(doc), out var allClosed, out perimeter);
                // Missing or open loops are not offset. This throw leads to the catch, which still
                // has the perimeter gathered above.
                if (loops.Count == 0 || !allClosed)
                {
                    throw new InvalidOperationException(StringTable.QT());
                }

                var offset = offsetMm * MmToFt;
                var total = 0.0;
                // The largest loop is the outline. When several loops tie, IndexOf picks the
                // first.
                var loopAreas = loops.Select(loop => GetLoopArea(loop.Loop)).ToList();
                var outerIndex = loopAreas.IndexOf(loopAreas.Max());

                for (var index = 0; index < loops.Count; index++)
                {
                    var isOuter = index == outerIndex;
                    var loopArea = GetOffsetLoopArea(loops[index], offset, isOuter, loopAreas[index]);
                    total += isOuter ? loopArea : -loopArea;
                }

                var netArea = total * SqFtToSqM;
                if (netArea > 0)
                {
                    return netArea;
                }

                usedFallback = true;
                return grossArea;
            }
            catch
            {
                usedFallback = true;
                // perimeter is still NaN when the segments could not be read, so the estimate uses
                // room.Perimeter instead.
                return GetApproximateNetArea(room, offsetMm, grossArea, perimeter);
            }
        }

        /// <summary>
        /// Subtracts perimeter times offset from the gross area. For example, 20 m² with 18 m of
        /// boundary and a 50 mm offset gives 20 − 18 × 0.05 = 19.1 m². If the loops were read but
        /// all were empty, the perimeter is 0 and the result equals the gross area.
        /// </summary>
        private static double GetApproximateNetArea(Room room, double offsetMm, double grossArea, double perimeter)
        {
            try
            {
                var length = !double.IsNaN(perimeter) ? perimeter : room.Perimeter;
                var offset = offsetMm * MmToFt;
                var netArea = (room.Area - length * offset) * SqFtToSqM;
                return netArea > 0 ? netArea : grossArea;
            }
            catch
            {
                return grossArea;
            }
        }

        /// <summary>
        /// Loops with no curves or made only of separators keep originalArea. The loop's winding is
        /// unknown, so both offset signs are tried. The outline keeps the smallest result not above
        /// its original area and a hole keeps the largest not below it. If neither sign qualifies,
        /// the method throws, which sends GetNetArea to the estimate.
        /// </summary>
        private static double GetOffsetLoopArea(RoomBoundaryLoop loop, double offset, bool isOuter, double originalArea)
        {
            if (loop.Separator.Count == 0 || loop.Separator.All(isSeparator => isSeparator))
            {
                return originalArea;
            }

            var results = new List<double>();
            double[] signs = { 1, -1 };
            for (var signIndex = 0; signIndex < signs.Length; signIndex++)
            {
                var sign = signs[signIndex];
                // Separator curves get 0, so the area ends on the line between the rooms. There is
                // one value per curve, in loop order.
                var offsets = loop.Separator.Select(isSeparator => isSeparator ? 0 : sign * offset).ToList();

                if (TryOffsetLoop(loop.Loop, offsets, out var area) || TryOffsetPolygon(loop, offsets, out area))
                {
                    results.Add(area);
                }
            }

            var candidates = isOuter
                ? results.Where(area => area <= originalArea + 1e-9).ToList()
                : results.Where(area => area >= originalArea - 1e-9).ToList();

            if (candidates.Count == 0)
            {
                throw new InvalidOperationException(StringTable.Qt());
            }

            return isOuter ? candidates.Min() : candidates.Max();
        }

        /// <summary>
        /// Offsets within the XY plane. An exception or a result that is not positive returns
        /// false, so the polygon route is tried next.
        /// </summary>
        private static bool TryOffsetLoop(CurveLoop loop, IList<double> offsets, out double area)
        {
            area = 0.0;
            try
            {
                area = GetLoopArea(CurveLoop.CreateViaOffset(loop, offsets, XYZ.BasisZ));
                return area > 0;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Handles only loops of three or more lines. In a closed loop line i ends where line i+1
        /// starts, so using start points keeps offsets[i] on edge i.
        /// </summary>
        private static bool TryOffsetPolygon(RoomBoundaryLoop loop, IList<double> offsets, out double area)
        {
            area = 0.0;
            if (loop.Curves.Count < 3 || loop.Curves.Any(curve => !(curve is Line)))
            {
                return false;
            }

            var xs = new List<double>();
            var ys = new List<double>();
            foreach (var curve in loop.Curves)
            {
                var start = curve.GetEndPoint(0);
                xs.Add(start.X);
                ys.Add(start.Y);
            }

            area = PolygonMath.ComputeInsetArea(xs, ys, offsets);
            return !double.IsNaN(area) && area > 0;
        }

        /// <summary>
        /// At each index, Separator says whether that curve in Curves lies on a room separation
        /// line.
        /// </summary>
        public sealed class RoomBoundaryLoop
        {
            public CurveLoop Loop { get; set; }
            public List<Curve> Curves { get; } = new List<Curve>();
            public List<bool> Separator { get; } = new List<bool>();
        }

        public static List<CurveLoop> GetBoundaryLoops(Room room)
        {
            var loops = CollectBoundaryLoops(room, false, BoundaryOptions, out _, out _);
            return loops.Select(loop => loop.Loop).ToList();
        }

        public static List<RoomBoundaryLoop> GetRoomBoundaryLoops(Room room)
        {
            return CollectBoundaryLoops(room, true, BoundaryOptions, out _, out _);
        }

        /// <summary>
        /// allClosed stays false and perimeter NaN when the segments cannot be read. Once they are
        /// read, an unreadable curve, a failed Append or an open loop leaves that loop out and
        /// clears allClosed. Null or empty lists are skipped without clearing it. perimeter counts
        /// each readable curve that is not a separator, including curves of loops that were left
        /// out.
        /// </summary>
        private static List<RoomBoundaryLoop> CollectBoundaryLoops(Room room, bool detectSeparators, SpatialElementBoundaryOptions options, out bool allClosed, out double perimeter)
        {
            allClosed = false;
            perimeter = double.NaN;
            var loops = new List<RoomBoundaryLoop>();
            if (room == null)
            {
                return loops;
            }

            IList<IList<BoundarySegment>> segmentLoops;
            try
            {
                segmentLoops = room.GetBoundarySegments(options ?? BoundaryOptions);
            }
            catch
            {
                return loops;
            }

            if (segmentLoops == null)
            {
                return loops;
            }

            allClosed = true;
            perimeter = 0;
            var document = room.Document;
            foreach (var segments in segmentLoops)
            {
                if (segments == null || segments.Count == 0)
                {
                    continue;
                }

                var boundaryLoop = new RoomBoundaryLoop
                {
                    Loop = new CurveLoop()
                };
                var isValid = true;
                foreach (var segment in segments)
                {
                    Curve curve = null;
                    try
                    {
                        curve = segment.GetCurve();
                    }
                    catch
                    {
                    }

                    if (curve == null)
                    {
                        isValid = false;
                        continue;
                    }

                    var isSeparator = detectSeparators && IsSeparatorSegment(document, segment);
                    if (!isSeparator)
                    {
                        try { perimeter += curve.Length; }
                        catch { }
                    }

                    // A failed loop still adds its later curves to perimeter above.
                    if (!isValid)
                    {
                        continue;
                    }

                    try
                    {
                        // Append throws when the curve does not continue from the previous curve.
                        boundaryLoop.Loop.Append(curve);
                    }
                    catch
                    {
                        isValid = false;
                        continue;
                    }

                    boundaryLoop.Curves.Add(curve);
                    boundaryLoop.Separator.Add(isSeparator);
                }

                if (isValid && !boundaryLoop.Loop.IsOpen())
                {
                    loops.Add(boundaryLoop);
                }
                else
                {
                    allClosed = false;
                }
            }

            return loops;
        }
        /// <summary>
        /// For a linked model instance, the element is looked up in the link document. Missing ids,
        /// a link with no document and any exception all give false.
        /// </summary>
        public static bool IsSeparatorSegment(Document document, BoundarySegment segment)
        {
            if (document == null || segment == null)
            {
                return false;
            }

            try
            {
                var elementId = segment.ElementId;
                if (elementId == null || elementId == ElementId.InvalidElementId)
                {
                    return false;
                }

                var element = document.GetElement(elementId);
                if (element == null)
                {
                    return false;
                }

                if (element is RevitLinkInstance linkInstance)
                {
                    var linkElementId = segment.LinkElementId;
                    if (linkElementId == null || linkElementId == ElementId.InvalidElementId)
                    {
                        return false;
                    }

                    var linkDocument = linkInstance.GetLinkDocument();
                    if (linkDocument == null)
                    {
                        return false;
                    }

                    element = linkDocument.GetElement(linkElementId);
                    if (element == null)
                    {
                        return false;
                    }
                }

                var category = element.Category;
                return category != null && category.Id == SeparatorCategory;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Drops the last tessellated point of each curve because it repeats the next curve's first
        /// point. Then it applies a shoelace sum over X and Y only. Curves that fail to tessellate
        /// are skipped.
        /// </summary>
        public static double GetLoopArea(CurveLoop loop)
        {
            if (loop == null)
            {
                return 0;
            }

            var points = new List<XYZ>();
            foreach (var curve in loop)
            {
                IList<XYZ> tessellated;
                try
                {
                    tessellated = curve.Tessellate();
                }
                catch
                {
                    continue;
                }

                if (tessellated == null)
                {
                    continue;
                }

                for (var index = 0; index < tessellated.Count - 1; index++)
                {
                    points.Add(tessellated[index]);
                }
            }

            return GetPolygonArea(points);
        }

        public static double GetPolygonArea(IList<XYZ> points)
        {
            if (points == null || points.Count < 3)
            {
                return 0;
            }

            var sum = 0.0;
            for (var index = 0; index < points.Count; index++)
            {
                var current = points[index];
                var next = points[(index + 1) % points.Count];
                sum += current.X * next.Y - next.X * current.Y;
            }

            return Math.Abs(sum) / 2.0;
        }

        /// <summary>
        /// The point must lie inside the largest finish-face loop and inside no other loop, so a
        /// point in a hole is outside. Z is not tested.
        /// </summary>
        public static bool ContainsPoint(Room room, XYZ point)
        {
            if (room == null || point == null)
            {
                return false;
            }

            var loops = GetBoundaryLoops(room);
            if (loops.Count == 0)
            {
                return false;
            }

            var areas = loops.Select(loop => GetLoopArea(loop)).ToList();
            var outerIndex = areas.IndexOf(areas.Max());
            if (!LoopContainsPoint(loops[outerIndex], point))
            {
                return false;
            }

            for (var index = 0; index < loops.Count; index++)
            {
                if (index != outerIndex && LoopContainsPoint(loops[index], point))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool LoopContainsPoint(CurveLoop loop, XYZ point)
        {
            var points = new List<XYZ>();
            foreach (var curve in loop)
            {
                IList<XYZ> tessellated;
                try
                {
                    tessellated = curve.Tessellate();
                }
                catch
                {
                    continue;
                }

                if (tessellated == null)
                {
                    continue;
                }

                for (var index = 0; index < tessellated.Count - 1; index++)
                {
                    points.Add(tessellated[index]);
                }
            }

            return PolygonContainsPoint(points, point);
        }

        /// <summary>
        /// Casts an even-odd ray toward +X: each edge that crosses the point's Y to its right flips
        /// the result. For the square from 0 to 10 and the point (5,5), only the x=10 edge counts,
        /// so the result is true.
        /// </summary>
        public static bool PolygonContainsPoint(IList<XYZ> polygon, XYZ point)
        {
            if (polygon == null || polygon.Count < 3 || point == null)
            {
                return false;
            }

            var inside = false;
            for (int current = 0, previous = polygon.Count - 1; current < polygon.Count; previous = current++)
            {
                var a = polygon[current];
                var b = polygon[previous];
                // Because the two ends must lie on opposite sides, b.Y never equals a.Y, so the
                // division is never by zero. A vertex exactly at point.Y counts for only one of
                // its two edges.
                if ((a.Y > point.Y) != (b.Y > point.Y))
                {
                    var crossingX = (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X;
                    if (point.X < crossingX)
                    {
                        inside = !inside;
                    }
                }
            }

            return inside;
        }

        /// <summary>
        /// A null room or document throws inside the try and returns null, the same as a missing
        /// parameter or an id that is not a phase.
        /// </summary>
        public static Phase GetRoomPhase(Document document, Room room)
        {
            try
            {
                var phaseParameter = room.get_Parameter(BuiltInParameter.ROOM_PHASE);
                return phaseParameter == null ? null : document.GetElement(phaseParameter.AsElementId()) as Phase;
            }
            catch
            {
                return null;
            }
        }
    }
}
