/*
 * Turns Revit room boundaries and curve loops into geometry that later steps can use. GetRoomLoops
 * reads the boundaries at finish faces and builds closed CurveLoops, with the chosen outer loop
 * first. GetRoomLoopsAtHeight moves those loops to a given elevation, and the two offset methods
 * move a loop sideways using its orientation. GetLoopVertices flattens a loop into tessellated 2D
 * points, which the area, orientation and span helpers pass to PolygonGeometry and PathAnalysis.
 * Most Revit calls are wrapped so that a failure returns an empty list, the input loop, null or
 * zero instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Lookup;

namespace App.WallCutting
{
    public static class BoundaryGeometry
    {
        /// <summary>
        /// Distance in feet, Revit's internal unit, below which curves count as zero length, points
        /// as equal and offsets as no-ops; 1e-4 ft is about 0.03 mm.
        /// </summary>
        private const double Tolerance = 1e-4;
        /// <summary>
        /// Builds a new options object on every call, measuring boundaries at the finish faces of
        /// the bounding elements.
        /// </summary>
        private static SpatialElementBoundaryOptions Options()
            => new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };

        public static List<CurveLoop> GetRoomLoops(Room room)
        {
            var result = new List<CurveLoop>();
            if (room == null) return result;
            IList<IList<BoundarySegment>> boundaryLoops;
            try { boundaryLoops = room.GetBoundarySegments(Options()); }
            catch { return result; }
            if (boundaryLoops == null) return result;
            // The three lists stay index-aligned: each loop that yields sampled points adds one
            // entry to all three, with null loop and null sign when it is not a valid closed
            // CurveLoop.
            var candidates = new List<CurveLoop>();
            var candidateAreas = new List<double>();
            var candidateSigns = new List<double?>();
            foreach (IList<BoundarySegment> boundaryLoop in boundaryLoops)
            {
                if (boundaryLoop == null || boundaryLoop.Count == 0) continue;
                var loop = new CurveLoop();
                var rawPoints = new List<Vector2D>();
                bool ok = true;
                foreach (var segment in boundaryLoop)
                {
                    Curve curve;
                    // A curve that throws marks the loop invalid, but the remaining segments are
                    // still sampled, so the loop keeps its bounding-box area entry.
                    try { curve = segment.GetCurve(); } catch { ok = false; continue; }
                    if (curve == null) continue;
                    // Points are sampled before the length and ok checks, so short curves and
                    // curves after a failure still count toward the bounding box even though they
                    // are not appended.
                    rawPoints.AddRange(SampleCurve(curve));
                    if (!ok || curve.Length < Tolerance) continue;
                    try { loop.Append(curve); } catch { ok = false; }
                }
                // A loop whose curves yielded no points gets no entry in any of the three lists.
                if (rawPoints.Count == 0) continue;
                bool isValid = ok && loop.NumberOfCurves() > 0 && !loop.IsOpen();
                candidates.Add(isValid ? loop : null);
                candidateAreas.Add(PolygonGeometry.BoundingBoxArea(rawPoints));
                candidateSigns.Add(isValid ? PolygonGeometry.SignedArea(GetLoopVertices(loop)) : (double?)null);
            }
            // The outer loop is the index chosen from the bounding-box areas and orientation
            // signs; a negative index means no candidate qualified and the result stays empty.
            int outer = PolygonGeometry.IndexOfLargestValid(candidateAreas, candidateSigns);
            if (outer < 0) return result;
            result.Add(candidates[outer]);
            // The other non-null loops follow in their original boundary order.
            for (int i = 0; i < candidates.Count; i++)
                if (i != outer && candidates[i] != null) result.Add(candidates[i]);
            return result;
        }

        /// <summary>
        /// Each curve is shifted vertically so that its own start point lands on baseZFeet; for
        /// example a start at Z = 3 with baseZFeet = 10 gives a shift of +7. If the first (outer)
        /// loop fails, the method returns an empty list, so inner loops are never returned without
        /// it; later failed loops are just skipped.
        /// </summary>
        public static List<CurveLoop> GetRoomLoopsAtHeight(Room room, double baseZFeet)
        {
            var projected = GetRoomLoops(room);
            var result = new List<CurveLoop>(projected.Count);
            foreach (var baseLoop in projected)
            {
                var loop = new CurveLoop();
                bool flat = true;
                foreach (var curve in baseLoop)
                {
                    Curve projectedCurve;
                    try
                    {
                        var prj = curve.GetEndPoint(0);
                        projectedCurve = curve.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, baseZFeet - prj.Z)));
                    }
                    catch { flat = false; break; }
                    try { loop.Append(projectedCurve); }
                    catch { flat = false; break; }
                }
                if (flat && loop.NumberOfCurves() > 0 && !loop.IsOpen()) result.Add(loop);
                else if (result.Count == 0) return result;
            }
            return result;
        }

        /// <summary>
        /// A counterclockwise loop gets a negative offset and a clockwise loop a positive one, and
        /// lengthAlongBelowBoundary flips that. For example, a CCW loop with offsetFeet 0.5 and the
        /// flag false is offset by -0.5. A null loop, an offset below Tolerance, or a Revit
        /// exception returns the input loop.
        /// </summary>
        public static CurveLoop OffsetLoop(CurveLoop loop, double offsetFeet, bool lengthAlongBelowBoundary)
        {
            if (loop == null || Math.Abs(offsetFeet) < Tolerance) return loop;
            try
            {
                double sign = loop.IsCounterclockwise(XYZ.BasisZ) ? -1 : 1;
                if (lengthAlongBelowBoundary) sign = -sign;
                return CurveLoop.CreateViaOffset(loop, sign * offsetFeet, XYZ.BasisZ);
            }
            catch { return loop; }
        }

        /// <summary>
        /// Uses the same sign rule as OffsetLoop, but accepts the offset loop only when
        /// CompareMagnitudes passes for the signed areas before and after. Otherwise it returns
        /// null and sets reason with the offset in millimetres, for example 0.5 ft gives 152.4,
        /// rounded to 152. When the loop is returned unchanged, reason stays null.
        /// </summary>
        public static CurveLoop TryOffsetLoop(CurveLoop loop, double offsetFeet, bool lengthAlongBelowBoundary, out string reason)
        {
            reason = null;
            if (loop == null || Math.Abs(offsetFeet) < Tolerance) return loop;
            CurveLoop offset = null;
            try
            {
                double sign = loop.IsCounterclockwise(XYZ.BasisZ) ? -1 : 1;
                if (lengthAlongBelowBoundary) sign = -sign;
                offset = CurveLoop.CreateViaOffset(loop, sign * offsetFeet, XYZ.BasisZ);
            }
            catch { /* fallback below */ }
            if (offset != null)
            {
                try
                {
                    var originalArea = PolygonGeometry.SignedArea(GetLoopVertices(loop));
                    var offsetArea = PolygonGeometry.SignedArea(GetLoopVertices(offset));
                    if (PolygonGeometry.CompareMagnitudes(originalArea, offsetArea, lengthAlongBelowBoundary)) return offset;
                }
                catch { /* reject ambiguous result below */ }
            }
            reason = StringTable.GetString492() + Math.Round(offsetFeet * 304.8).ToString(StringTable.GetNumberFormat()) + StringTable.GetString493();
            return null;
        }

        /// <summary>
        /// Null curves and curves shorter than Tolerance are dropped.
        /// </summary>
        public static List<Curve> GetLoopCurves(CurveLoop loop)
        {
            var result = new List<Curve>();
            if (loop == null) return result;
            foreach (Curve current in loop)
                if (current != null && current.Length >= Tolerance) result.Add(current);
            return result;
        }

        /// <summary>
        /// Unlike GetLoopCurves, this sum also includes curves shorter than Tolerance.
        /// </summary>
        public static double MeasureLoopLength(CurveLoop loop)
        {
            if (loop == null) return 0;
            return loop.Cast<Curve>().Where(c => c != null).Sum(c => c.Length);
        }

        public static double GetLoopArea(CurveLoop loop)
            => PolygonGeometry.SignedArea(GetLoopVertices(loop));

        /// <summary>
        /// Each curve is tessellated and projected onto XY, with Z dropped. A point within
        /// Tolerance of the previous kept point in both X and Y is skipped, so an endpoint shared
        /// by consecutive curves appears once. A final point that repeats the first is removed,
        /// leaving an open vertex ring.
        /// </summary>
        public static List<Vector2D> GetLoopVertices(CurveLoop loop)
        {
            var result = new List<Vector2D>();
            if (loop == null) return result;
            foreach (var curve in loop)
            {
                foreach (var point in SampleCurve(curve))
                {
                    if (result.Count > 0)
                    {
                        var last = result[result.Count - 1];
                        if (Math.Abs(last.X - point.X) < Tolerance && Math.Abs(last.Y - point.Y) < Tolerance) continue;
                    }
                    result.Add(point);
                }
            }
            if (result.Count > 1)
            {
                var first = result[0]; var last = result[result.Count - 1];
                if (Math.Abs(last.X - first.X) < Tolerance && Math.Abs(last.Y - first.Y) < Tolerance) result.RemoveAt(result.Count - 1);
            }
            return result;
        }

        /// <summary>
        /// Yields lazily; a curve whose tessellation throws or returns null yields no points.
        /// </summary>
        private static IEnumerable<Vector2D> SampleCurve(Curve curve)
        {
            if (curve == null) yield break;
            IList<XYZ> points; try { points = curve.Tessellate(); } catch { points = null; }
            if (points == null) yield break;
            foreach (var point in points) yield return new Vector2D(point.X, point.Y);
        }

        public static bool IsCounterClockwise(CurveLoop loop)
            => PolygonGeometry.IsCounterClockwise(GetLoopVertices(loop));

        /// <summary>
        /// Only loops made entirely of Line curves are kept, each reduced to the start points of
        /// its curves, after GetGetLoopCurves has dropped short ones. Any exception returns 0.
        /// </summary>
        public static int FindBestLoopIndex(IList<CurveLoop> loops, double pointerY)
        {
            try
            {
                var prepared = new List<IList<Vector2D>>();
                foreach (var loop in loops ?? new List<CurveLoop>())
                {
                    var curves = GetLoopCurves(loop);
                    if (curves.Any(c => !(c is Line))) continue;
                    prepared.Add(curves.Select(c => { var p = c.GetEndPoint(0); return new Vector2D(p.X, p.Y); }).ToList());
                }
                return PathAnalysis.MinimumSpanFeet(prepared, pointerY);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Passes only the XY of both points to PerpendicularUnit and returns its result at Z = 0.
        /// </summary>
        public static XYZ InterpolateFlatPoint(XYZ current, XYZ previous, bool shift)
        {
            var s = PolygonGeometry.PerpendicularUnit(new Vector2D(current.X, current.Y), new Vector2D(previous.X, previous.Y), shift, false);
            return new XYZ(s.X, s.Y, 0);
        }
    }
}
