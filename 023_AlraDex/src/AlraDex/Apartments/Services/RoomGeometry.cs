/*
 * Works out room areas in a Revit model with the finish thickness taken off, and tests whether a
 * point lies in a room. AreaSqM reads the boundary loops at the finish face through ReadLoops. It
 * takes the loop with the largest PlanArea as the outer one and passes each loop to OffsetArea.
 * OffsetArea tries the Revit offset first, then PlanOffset.StepArea, and keeps a result only if
 * the area changed the expected way. Any failure along this path sends the calculation to
 * Approximate, which subtracts a strip along the walls. ContainsInPlan uses the same loops,
 * tessellated into polygons, with a ray-crossing test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Площадь помещения по внутренней грани ограждения за вычетом заданной отделки.
    /// </summary>
    public static class RoomGeometry
    {
        /// <summary>
        /// Revit reports area in square feet. This factor is 0.3048 squared.
        /// </summary>
        public const double SqFtToSqM = 0.09290304;
        /// <summary>
        /// Equals 1/304.8. It converts the finish thickness in millimetres to Revit feet.
        /// </summary>
        public const double MmToFt = 0.0032808398950131233;

        /// <summary>
        /// Shared by every boundary read, so all loops are taken at the finish face.
        /// </summary>
        private static readonly SpatialElementBoundaryOptions BoundaryOptions =
            new SpatialElementBoundaryOptions
            {
                SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
            };

        /// <summary>
        /// The category compared in IsSeparator.
        /// </summary>
        private static readonly ElementId SeparatorCategory = new ElementId(BuiltInCategory.OST_RoomSeparationLines);

        /// <summary>
        /// Tries the ROOM_NAME parameter first, then the element name. Returns trimmed text, or
        /// empty on null or on any exception.
        /// </summary>
        public static string NameOf(Room room)
        {
            if (room == null)
                return string.Empty;
            try
            {
                var param = room.get_Parameter(BuiltInParameter.ROOM_NAME);
                if (param != null)
                    return (param.AsString() ?? string.Empty).Trim();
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
        /// Rooms without a location or with zero area are skipped. The sequence is evaluated
        /// lazily.
        /// </summary>
        public static IEnumerable<Room> Placed(Document doc)
        {
            foreach (var room in AllRooms(doc))
            {
                if (room.Location != null && room.Area > 0)
                    yield return room;
            }
        }

        /// <summary>
        /// The collector runs only when the sequence is enumerated. A null document yields nothing.
        /// </summary>
        public static IEnumerable<Room> AllRooms(Document doc)
        {
            if (doc == null)
                yield break;
            var collector = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType();
            foreach (var room in collector.OfType<Room>())
                yield return room;
        }

        /// <summary>Точка вставки помещения.</summary>
        public static XYZ Point(Room room)
        {
            // Null when the room is null or its location is not a point.
            return (room?.Location as LocationPoint)?.Point;
        }

        /// <summary>
        /// Same result as the overload below, without the approximation flag.
        /// </summary>
        public static double AreaSqM(Room room, double finishMm)
        {
            bool approximate;
            return AreaSqM(room, finishMm, out approximate);
        }

        /// <summary>
        /// Площадь помещения за вычетом отделки. Каждый контур смещается на толщину
        /// отделки (линии разделения помещений не смещаются): внешний — внутрь,
        /// внутренние — наружу. Если контур прочитать или сместить нельзя,
        /// площадь считается приближённо по периметру.
        /// </summary>
        public static double AreaSqM(Room room, double finishMm, out bool approximate)
        {
            approximate = false;
            if (room == null)
                return 0;
            // The unreduced area in m². It is returned as is when the finish is 0.001 mm or less,
            // or when the room has no area.
            var raw = room.Area * SqFtToSqM;
            if (finishMm <= 0.001 || raw <= 0)
                return raw;
            // Declared outside the try so the catch can pass the wall length already read to
            // Approximate.
            var wallLength = double.NaN;
            try
            {
                bool complete;
                var sources = ReadLoops(room, true, out complete, out wallLength);
                if (sources.Count == 0 || !complete)
                    throw new InvalidOperationException("Контур помещения прочитан не целиком.");
                var offset = finishMm * MmToFt;
                var total = 0.0;
                var areas = sources.Select(l => PlanArea(l.Loop)).ToList();
                // The largest loop is the outer boundary and all others are holes. On a tie,
                // IndexOf takes the first.
                var outer = areas.IndexOf(areas.Max());
                for (var k = 0; k < sources.Count; k++)
                {
                    // The outer loop shrinks and the holes grow. For example, an outer loop of 100
                    // sq ft shrinking to 96 and a hole of 4 growing to 5 give 91 sq ft.
                    var shrink = k == outer;
                    var area = OffsetArea(sources[k], offset, shrink, areas[k]);
                    total += shrink ? area : -area;
                }
                var result = total * SqFtToSqM;
                // A result of zero or less falls back to the unreduced area.
                return result > 0 ? result : raw;
            }
            catch
            {
                // Reached by any exception from reading or offsetting, including the throws above.
                approximate = true;
                return Approximate(room, finishMm, raw, wallLength);
            }
        }

        /// <summary>
        /// Контур не прочитан или не посчитался: из площади вычитается полоса
        /// толщиной в отделку по длине стен (или по периметру помещения).
        /// </summary>
        private static double Approximate(Room room, double finishMm, double raw, double wallLength)
        {
            try
            {
                // The wall length leaves out separator lines, so no strip is taken along them.
                // Room.Perimeter is used only when the wall length was never read. For example,
                // 200 sq ft with 60 ft of wall and 20 mm of finish gives 200 − 60 × 0.0656 ≈
                // 196.06 sq ft, about 18.21 m².
                var perimeter = !double.IsNaN(wallLength) ? wallLength : room.Perimeter;
                var offset = finishMm * MmToFt;
                var result = (room.Area - perimeter * offset) * SqFtToSqM;
                return result > 0 ? result : raw;
            }
            catch
            {
                return raw;
            }
        }

        /// <summary>Площадь контура со сторонами, отставленными на <paramref name="offset"/> внутрь или наружу.</summary>
        private static double OffsetArea(BoundaryLoop loop, double offset, bool shrink, double original)
        {
            // With no sides, or only separator sides, nothing moves, so the original area is kept.
            if (loop.Separator.Count == 0 || loop.Separator.All(s => s))
                return original;
            var candidates = new List<double>();
            // Whether a positive distance moves the sides inward depends on the loop's direction.
            // Both signs are tried, and the area decides which result fits. Separator sides always
            // get distance 0.
            foreach (var sign in new[] { 1.0, -1.0 })
            {
                var distances = loop.Separator
                    .Select(s => s ? 0 : sign * offset)
                    .ToList();
                double result;
                // The Revit offset is tried first. The vertex calculation runs only if the Revit
                // offset fails.
                if (TryRevitOffset(loop.Loop, distances, out result) || TryStepOffset(loop, distances, out result))
                    candidates.Add(result);
            }
            // A shrunk loop must not have grown, and a grown loop must not have shrunk, within
            // 1e-9.
            var fitting = shrink
                ? candidates.Where(v => v <= original + 1e-9).ToList()
                : candidates.Where(v => v >= original - 1e-9).ToList();
            // This throw ends in the catch of AreaSqM, which then uses the approximation.
            if (fitting.Count == 0)
                throw new InvalidOperationException("Контур помещения не сместился на толщину отделки.");
            // If both signs fit, the stronger change is taken.
            return shrink ? fitting.Min() : fitting.Max();
        }

        /// <summary>Площадь контура, смещённого средствами Revit.</summary>
        private static bool TryRevitOffset(CurveLoop loop, IList<double> distances, out double area)
        {
            area = 0;
            try
            {
                // The distances follow curve order. ReadLoops builds Separator in that same order,
                // so each distance matches its curve.
                area = PlanArea(CurveLoop.CreateViaOffset(loop, distances, XYZ.BasisZ));
                return area > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Площадь контура, смещённого плоским расчётом по вершинам.
        /// Контуры с дугами не считаются.
        /// </summary>
        private static bool TryStepOffset(BoundaryLoop loop, IList<double> distances, out double area)
        {
            area = 0;
            // Пошаговый разбор только для контуров из прямых
            var allLines = loop.Curves.Count >= 3 && loop.Curves.All(c => c is Line);
            if (!allLines)
                return false;
            var xs = new List<double>();
            var ys = new List<double>();
            foreach (var curve in loop.Curves)
            {
                // The start of curve i becomes vertex i, so distances[i] applies to the side from
                // vertex i to i+1, as StepArea expects.
                var p = curve.GetEndPoint(0);
                xs.Add(p.X);
                ys.Add(p.Y);
            }
            area = PlanOffset.StepArea(xs, ys, distances);
            return !double.IsNaN(area) && area > 0;
        }

        /// <summary>
        /// Curves and Separator are parallel lists with one entry per curve appended to Loop.
        /// </summary>
        public sealed class BoundaryLoop
        {
            public CurveLoop Loop { get; set; }
            public List<Curve> Curves { get; } = new List<Curve>();
            public List<bool> Separator { get; } = new List<bool>();
        }

        /// <summary>Границы помещения как curve loop по чистовой грани.</summary>
        public static List<CurveLoop> Loops(Room room)
        {
            bool complete;
            double wallLength;
            // No separator lookup is done and completeness is ignored. Only closed loops are
            // returned.
            return ReadLoops(room, false, out complete, out wallLength).Select(l => l.Loop).ToList();
        }

        /// <summary>Контуры с отметкой линий разделения помещений.</summary>
        public static List<BoundaryLoop> LoopsWithSeparators(Room room)
        {
            bool complete;
            double wallLength;
            return ReadLoops(room, true, out complete, out wallLength);
        }

        private static List<BoundaryLoop> ReadLoops(Room room, bool separators, out bool complete, out double wallLength)
        {
            // If the segments cannot be read, the result is an empty list with complete false and
            // wallLength NaN.
            complete = false;
            wallLength = double.NaN;
            var result = new List<BoundaryLoop>();
            if (room == null)
                return result;
            IList<IList<BoundarySegment>> segments;
            try
            {
                segments = room.GetBoundarySegments(BoundaryOptions);
            }
            catch
            {
                return result;
            }
            if (segments == null)
                return result;
            // complete becomes true only once segments exist. Any failed or open loop below sets
            // it back to false.
            complete = true;
            wallLength = 0;
            var doc = room.Document;
            foreach (var list in segments)
            {
                // Empty segment lists are skipped without affecting completeness.
                if (list == null || list.Count == 0)
                    continue;
                var loop = new BoundaryLoop { Loop = new CurveLoop() };
                var ok = true;
                foreach (var segment in list)
                {
                    Curve curve = null;
                    try
                    {
                        curve = segment.GetCurve();
                    }
                    catch
                    {
                    }
                    // A missing curve marks the loop as failed. The loop goes on, so the wall
                    // length still counts the remaining segments.
                    if (curve == null)
                    {
                        ok = false;
                        continue;
                    }
                    var isSeparator = separators && IsSeparator(doc, segment);
                    // Wall length includes holes and failed loops. When separators is false, every
                    // curve counts.
                    if (!isSeparator)
                    {
                        try
                        {
                            wallLength += curve.Length;
                        }
                        catch
                        {
                        }
                    }
                    // After a failure, no more curves are appended to this loop.
                    if (!ok)
                        continue;
                    try
                    {
                        loop.Loop.Append(curve);
                    }
                    catch
                    {
                        ok = false;
                        continue;
                    }
                    loop.Curves.Add(curve);
                    loop.Separator.Add(isSeparator);
                }
                // A failed or open loop is dropped and marks the read as incomplete.
                if (ok && !loop.Loop.IsOpen())
                    result.Add(loop);
                else
                    complete = false;
            }
            return result;
        }

        public static bool IsSeparator(Document doc, BoundarySegment segment)
        {
            if (doc == null || segment == null)
                return false;
            try
            {
                var elementId = segment.ElementId;
                if (elementId == null || elementId == ElementId.InvalidElementId)
                    return false;
                var element = doc.GetElement(elementId);
                if (element == null)
                    return false;
                // A boundary from a linked model is resolved inside the link document through
                // LinkElementId.
                if (element is RevitLinkInstance link)
                {
                    var elementInLink = segment.LinkElementId;
                    if (elementInLink == null || elementInLink == ElementId.InvalidElementId)
                        return false;
                    var linked = link.GetLinkDocument();
                    if (linked == null)
                        return false;
                    element = linked.GetElement(elementInLink);
                    if (element == null)
                        return false;
                }
                var category = element.Category;
                // Any exception while resolving gives false.
                return category != null && category.Id == SeparatorCategory;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each curve is tessellated and its last point is dropped, because the next curve starts
        /// there. Curves that fail to tessellate are skipped, which can make the area smaller.
        /// </summary>
        public static double PlanArea(CurveLoop loop)
        {
            if (loop == null)
                return 0;
            var points = new List<XYZ>();
            foreach (var curve in loop)
            {
                IList<XYZ> tessellation;
                try
                {
                    tessellation = curve.Tessellate();
                }
                catch
                {
                    continue;
                }
                if (tessellation == null)
                    continue;
                for (var i = 0; i < tessellation.Count - 1; i++)
                    points.Add(tessellation[i]);
            }
            return PolygonArea(points);
        }

        /// <summary>Площадь многоугольника методом шнурковки.</summary>
        public static double PolygonArea(IList<XYZ> points)
        {
            // Only X and Y are used, and the absolute value ignores loop direction. For example,
            // the square (0,0), (2,0), (2,2), (0,2) gives a sum of 8 and an area of 4.
            if (points == null || points.Count < 3)
                return 0;
            double sum = 0;
            for (var i = 0; i < points.Count; i++)
            {
                var p = points[i];
                var q = points[(i + 1) % points.Count];
                sum += p.X * q.Y - q.X * p.Y;
            }
            return Math.Abs(sum) / 2;
        }

        /// <summary>Точка лежит внутри помещения, если она внутри наибольшего контура и вне остальных.</summary>
        public static bool ContainsInPlan(Room room, XYZ point)
        {
            if (room == null || point == null)
                return false;
            // Holes are every loop except the largest one.
            var loops = Loops(room);
            if (loops.Count == 0)
                return false;
            var areas = loops.Select(PlanArea).ToList();
            var outer = areas.IndexOf(areas.Max());
            if (!InLoop(loops[outer], point))
                return false;
            for (var i = 0; i < loops.Count; i++)
            {
                if (i != outer && InLoop(loops[i], point))
                    return false;
            }
            return true;
        }

        private static bool InLoop(CurveLoop loop, XYZ point)
        {
            var points = new List<XYZ>();
            foreach (var curve in loop)
            {
                IList<XYZ> tessellation;
                try
                {
                    tessellation = curve.Tessellate();
                }
                catch
                {
                    continue;
                }
                if (tessellation == null)
                    continue;
                for (var i = 0; i < tessellation.Count - 1; i++)
                    points.Add(tessellation[i]);
            }
            return InPolygon(points, point);
        }

        /// <summary>Луч по горизонтали, чётность пересечений.</summary>
        public static bool InPolygon(IList<XYZ> points, XYZ point)
        {
            if (points == null || points.Count < 3 || point == null)
                return false;
            var inside = false;
            for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
            {
                var pi = points[i];
                var pj = points[j];
                // An edge counts only when it crosses the horizontal line through the point. The
                // strict comparison counts a vertex on that line once, and it keeps the division
                // from dividing by zero.
                if ((pi.Y > point.Y) != (pj.Y > point.Y))
                {
                    var x = (pj.X - pi.X) * (point.Y - pi.Y) / (pj.Y - pi.Y) + pi.X;
                    // Each crossing to the right of the point flips the result, so an odd count
                    // means inside.
                    if (point.X < x)
                        inside = !inside;
                }
            }
            return inside;
        }

        public static Phase RoomPhase(Document doc, Room room)
        {
            try
            {
                // Null when the parameter is missing or does not point to a Phase. A null room or
                // document ends in the catch and also gives null.
                var param = room.get_Parameter(BuiltInParameter.ROOM_PHASE);
                if (param == null)
                    return null;
                return doc.GetElement(param.AsElementId()) as Phase;
            }
            catch
            {
                return null;
            }
        }
    }
}
