/*
 * Plane geometry for room outlines: chaining directed edges into closed loops, pruning short edges
 * and nearly collinear vertices, choosing a per-edge offset from boundary segments, shifting every
 * edge by its own offset, and testing self-intersection, containment and arc sampling. The methods
 * are static and share no state. Edge i of a polygon always runs from vertex i to vertex i+1, with
 * the last vertex wrapping to the first. ComputeEdgeOffsets returns offsets indexed the same way,
 * which is the layout OffsetPolygon requires. Outlines are open lists: the first vertex is never
 * repeated at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ApartmentRooms
{
    /// <summary>
    /// Plane polygon helpers for room outlines.
    /// </summary>
    public static class PolygonGeometry
    {
        /// <summary>
        /// Used to normalize angles and as the span that GetAngularStep divides evenly.
        /// </summary>
        private const double FullTurn = 2d * Math.PI;

        /// <summary>Signed area (shoelace formula); positive for counter-clockwise outlines.</summary>
        public static double PolygonArea(IList<Point2D> points)
        {
            // Null input or fewer than three vertices has no area and yields zero.
            if (points == null || points.Count < 3) return 0d;
            double sum = 0d;
            for (int i = 0; i < points.Count; i++)
            {
                var p = points[i];
                // The modulo closes the outline back to vertex 0. Example: for the square
                // (0,0),(1,0),(1,1),(0,1) the terms are 0,1,1,0, so the sum is 2 and the area is
                // 1.
                var q = points[(i + 1) % points.Count];
                sum += p.X * q.Y - q.X * p.Y;
            }
            return sum / 2d;
        }

        public static double Distance(Point2D a, Point2D b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>Distance of a point from the infinite line through two points.</summary>
        public static double PointToLineDistance(Point2D point, Point2D lineStart, Point2D lineEnd)
        {
            double length = Distance(lineStart, lineEnd);
            // A degenerate line has no direction, so the result falls back to the plain distance
            // to that point.
            if (length < 1e-12) return Distance(point, lineStart);
            // The cross product magnitude divided by the base length gives the height of the
            // parallelogram. Example: for the line (0,0)-(2,0) and the point (1,3), |2*3 - 0*1| /
            // 2 = 3.
            return Math.Abs((lineEnd.X - lineStart.X) * (point.Y - lineStart.Y)
                            - (lineEnd.Y - lineStart.Y) * (point.X - lineStart.X)) / length;
        }

        /// <summary>
        /// Removes too short edges and nearly collinear vertices. Returns null when no usable polygon remains.
        /// </summary>
        public static List<Point2D> SimplifyPolygon(IList<Point2D> points, double minLength, double minDeviation)
        {
            if (points == null) return null;
            // Works on a copy, so the caller's list is left unchanged.
            var result = new List<Point2D>(points);
            // A pass that changes anything removes at least one vertex, so Count+1 passes bound
            // the loop.
            int passes = result.Count + 1;
            bool changed = true;
            // Repeats until a full pass removes nothing, because each removal can create a new
            // short edge or a new collinear vertex.
            while (changed && result.Count >= 3 && passes-- > 0)
            {
                changed = false;
                int i = 0;
                while (i < result.Count && result.Count >= 3)
                {
                    int next = (i + 1) % result.Count;
                    // When the edge from i is too short, its end vertex is removed and i stays
                    // put, so the new, longer edge from i is tested again.
                    if (Distance(result[i], result[next]) < minLength)
                    {
                        result.RemoveAt(next);
                        changed = true;
                    }
                    else
                    {
                        i++;
                    }
                }
                int j = 0;
                while (j < result.Count && result.Count >= 3)
                {
                    var prev = result[(j - 1 + result.Count) % result.Count];
                    var next = result[(j + 1) % result.Count];
                    // A vertex goes if its neighbours nearly coincide (a spike) or it lies within
                    // minDeviation of the line through them. Example: (1,0.001) between (0,0) and
                    // (2,0) with minDeviation 0.01 is removed.
                    if (Distance(prev, next) < minLength || PointToLineDistance(result[j], prev, next) < minDeviation)
                    {
                        result.RemoveAt(j);
                        changed = true;
                    }
                    else
                    {
                        j++;
                    }
                }
            }
            // The absolute area is compared with minLength squared, so orientation does not
            // matter. Example: with minLength 0.1, any outline under 0.01 in area is rejected.
            if (result.Count < 3 || Math.Abs(PolygonArea(result)) < minLength * minLength) return null;
            return result;
        }

        /// <summary>
        /// Offset for each polygon edge from the boundary segments that run along it:
        /// half the wall thickness for walls, zero for separators, the default otherwise.
        /// </summary>
        public static double[] ComputeEdgeOffsets(IList<Point2D> polygon, IList<BoundarySegment2> segments,
            double defaultOffset, double tolerance)
        {
            // Both polygon and segments are read without null checks and must be non-null.
            int n = polygon.Count;
            var offsets = new double[n];
            for (int i = 0; i < n; i++)
            {
                var start = polygon[i];
                var end = polygon[(i + 1) % n];
                // The required overlap is the tolerance, capped at half the edge length, so edges
                // shorter than twice the tolerance can still match.
                double minOverlap = Math.Min(tolerance, Distance(start, end) / 2d);
                // NaN marks that no segment has matched this edge yet.
                double offset = double.NaN;
                foreach (var segment in segments)
                {
                    double length = Distance(segment.Start, segment.End);
                    // Segments that are too short to give a direction are skipped.
                    if (length < 1e-9) continue;
                    double dx = (segment.End.X - segment.Start.X) / length;
                    double dy = (segment.End.Y - segment.Start.Y) / length;
                    // These are the perpendicular distances of the edge's endpoints from the
                    // segment's line. Both must be within tolerance, so the edge has to lie along
                    // that line.
                    double startDeviation = Math.Abs((start.X - segment.Start.X) * dy - (start.Y - segment.Start.Y) * dx);
                    double endDeviation = Math.Abs((end.X - segment.Start.X) * dy - (end.Y - segment.Start.Y) * dx);
                    if (startDeviation > tolerance || endDeviation > tolerance) continue;
                    // These project the edge ends onto the segment axis. The overlap is the
                    // intersection of [min(s0,s1), max(s0,s1)] with [0, length]. Example: for a
                    // segment of length 5 and projections 3 and 8, the overlap is min(8,5) -
                    // max(3,0) = 2.
                    double s0 = (start.X - segment.Start.X) * dx + (start.Y - segment.Start.Y) * dy;
                    double s1 = (end.X - segment.Start.X) * dx + (end.Y - segment.Start.Y) * dy;
                    double overlap = Math.Min(Math.Max(s0, s1), length) - Math.Max(Math.Min(s0, s1), 0d);
                    if (overlap <= minOverlap) continue;
                    // A wall gives its Half value, a separator gives zero, and any other kind
                    // gives the default offset.
                    double candidate = segment.Kind == SegmentKind.Wall
                        ? segment.Half
                        : segment.Kind == SegmentKind.Separator ? 0d : defaultOffset;
                    // When several segments run along the same edge, the largest candidate wins.
                    offset = double.IsNaN(offset) ? candidate : Math.Max(offset, candidate);
                }
                // An edge with no matching segment gets the default offset.
                offsets[i] = double.IsNaN(offset) ? defaultOffset : offset;
            }
            return offsets;
        }

        /// <summary>
        /// Moves each edge along its normal by its own offset and rebuilds the corners.
        /// Edges that collapse are dropped; returns null if no valid outline results.
        /// </summary>
        public static List<Point2D> OffsetPolygon(IList<Point2D> polygon, IList<double> offsets, double tolerance)
        {
            // Offsets must pair one-to-one with edges. Otherwise the result is null.
            if (polygon == null || offsets == null || polygon.Count < 3 || offsets.Count != polygon.Count) return null;
            var edges = new List<OffsetEdge>();
            for (int i = 0; i < polygon.Count; i++)
            {
                var start = polygon[i];
                var end = polygon[(i + 1) % polygon.Count];
                double length = Distance(start, end);
                // A zero-length edge has no direction or normal, so the whole offset fails.
                if (length < 1e-12) return null;
                var direction = new Point2D((end.X - start.X) / length, (end.Y - start.Y) / length);
                // The normal is the direction turned clockwise. For a counter-clockwise outline
                // (positive PolygonArea) it points outward, so positive offsets enlarge the
                // outline.
                var normal = new Point2D(direction.Y, -direction.X);
                double offset = offsets[i];
                // OffsetPoint is the edge start moved by Offset along Normal. It anchors the
                // shifted line that the edge lies on.
                edges.Add(new OffsetEdge
                {
                    Start = start,
                    End = end,
                    Direction = direction,
                    Normal = normal,
                    Offset = offset,
                    OffsetPoint = new Point2D(start.X + offset * normal.X, start.Y + offset * normal.Y)
                });
            }

            // Each pass either returns or drops at least one edge, so polygon.Count + 1 passes
            // bound the loop.
            for (int pass = 0; pass <= polygon.Count; pass++)
            {
                int count = edges.Count;
                if (count < 3) return null;
                var corners = new List<Point2D>[count];
                var drop = new bool[count];
                bool collapsed = false;

                for (int i = 0; i < count; i++)
                {
                    var prev = edges[(i - 1 + count) % count];
                    var edge = edges[i];
                    // The cross and dot products of consecutive unit directions tell turning edges
                    // apart from parallel and opposite ones.
                    double cross = prev.Direction.X * edge.Direction.Y - prev.Direction.Y * edge.Direction.X;
                    double dot = prev.Direction.X * edge.Direction.X + prev.Direction.Y * edge.Direction.Y;
                    // For edges that turn, the corner is where the two shifted lines meet.
                    // Example: for a counter-clockwise square of side 2 with offset 1, edge 0 has
                    // OffsetPoint (0,-1) and direction (1,0), and edge 1 has OffsetPoint (3,0) and
                    // direction (0,1). Then cross = 1 and t = (3*1 - 1*0)/1 = 3, giving the corner
                    // (3,-1).
                    if (Math.Abs(cross) > 1e-9)
                    {
                        double dx = edge.OffsetPoint.X - prev.OffsetPoint.X;
                        double dy = edge.OffsetPoint.Y - prev.OffsetPoint.Y;
                        double t = (dx * edge.Direction.Y - dy * edge.Direction.X) / cross;
                        corners[i] = new List<Point2D>
                        {
                            new Point2D(prev.OffsetPoint.X + t * prev.Direction.X, prev.OffsetPoint.Y + t * prev.Direction.Y)
                        };
                    }
                    else if (dot > 0d)
                    {
                        // Parallel edges with different offsets: join them with a short step.
                        var anchor = prev.Offset >= edge.Offset ? edge.Start : prev.End;
                        // Projecting the same anchor onto both shifted lines gives the two ends of
                        // a step perpendicular to them.
                        var onPrev = ProjectOntoLine(anchor, prev.OffsetPoint, prev.Direction);
                        var onEdge = ProjectOntoLine(anchor, edge.OffsetPoint, edge.Direction);
                        // If the step is shorter than the tolerance, one point stands in for it.
                        corners[i] = Distance(onPrev, onEdge) <= Math.Max(tolerance, 1e-12)
                            ? new List<Point2D> { onEdge }
                            : new List<Point2D> { onPrev, onEdge };
                    }
                    else
                    {
                        // Opposite directions with no turn form a spike, and both edges are
                        // removed.
                        drop[i] = true;
                        drop[(i - 1 + count) % count] = true;
                        collapsed = true;
                    }
                }

                if (!collapsed)
                {
                    for (int i = 0; i < count; i++)
                    {
                        var last = corners[i][corners[i].Count - 1];
                        var first = corners[(i + 1) % count][0];
                        // Each edge runs from its own last corner to the next edge's first corner.
                        // If that run along its direction is at most the tolerance, the offset has
                        // shrunk or reversed the edge, so the edge is dropped.
                        if ((first.X - last.X) * edges[i].Direction.X + (first.Y - last.Y) * edges[i].Direction.Y <= tolerance)
                        {
                            drop[i] = true;
                            collapsed = true;
                        }
                    }
                }

                if (!collapsed)
                {
                    var result = new List<Point2D>();
                    // Corner i lies at the start of edge i, so joining the corners in order
                    // follows the edges.
                    foreach (var corner in corners) result.AddRange(corner);
                    return result;
                }

                var kept = new List<OffsetEdge>();
                for (int i = 0; i < count; i++)
                {
                    if (!drop[i]) kept.Add(edges[i]);
                }
                if (kept.Count == count) return null;
                // The surviving edges become neighbours, and the next pass recomputes the corners
                // between them.
                edges = kept;
            }
            // Edges were still collapsing after the pass limit, so no outline is returned.
            return null;
        }

        private static Point2D ProjectOntoLine(Point2D point, Point2D origin, Point2D direction)
        {
            // The direction is assumed to be unit length. t is then the signed distance along it.
            double t = (point.X - origin.X) * direction.X + (point.Y - origin.Y) * direction.Y;
            return new Point2D(origin.X + t * direction.X, origin.Y + t * direction.Y);
        }

        /// <summary>True if two non-adjacent edges of the polygon touch or cross.</summary>
        public static bool HasSelfIntersection(IList<Point2D> polygon, double tolerance)
        {
            int n = polygon.Count;
            for (int i = 0; i < n; i++)
            {
                var a0 = polygon[i];
                var a1 = polygon[(i + 1) % n];
                for (int j = i + 1; j < n; j++)
                {
                    // Adjacent edges share a vertex and would always "touch", so they are skipped.
                    // The pair of edge 0 and the last edge shares vertex 0. For a triangle every
                    // pair is adjacent, so the result is false.
                    if (j == i + 1) continue;
                    if (i == 0 && j == n - 1) continue;
                    if (SegmentsIntersect(a0, a1, polygon[j], polygon[(j + 1) % n], tolerance)) return true;
                }
            }
            return false;
        }

        private static bool SegmentsIntersect(Point2D p1, Point2D p2, Point2D q1, Point2D q2, double tolerance)
        {
            double d1 = SignedDistance(q1, q2, p1);
            double d2 = SignedDistance(q1, q2, p2);
            double d3 = SignedDistance(p1, p2, q1);
            double d4 = SignedDistance(p1, p2, q2);
            // This is a proper crossing: each segment's endpoints lie strictly on opposite sides
            // of the other's line, beyond the tolerance.
            if (((d1 > tolerance && d2 < -tolerance) || (d1 < -tolerance && d2 > tolerance))
                && ((d3 > tolerance && d4 < -tolerance) || (d3 < -tolerance && d4 > tolerance)))
                return true;
            // This is touching: an endpoint lies within tolerance of the other line and inside
            // that segment's bounding box, grown by the tolerance.
            return (Math.Abs(d1) <= tolerance && WithinBounds(q1, q2, p1, tolerance))
                   || (Math.Abs(d2) <= tolerance && WithinBounds(q1, q2, p2, tolerance))
                   || (Math.Abs(d3) <= tolerance && WithinBounds(p1, p2, q1, tolerance))
                   || (Math.Abs(d4) <= tolerance && WithinBounds(p1, p2, q2, tolerance));
        }

        private static double SignedDistance(Point2D lineStart, Point2D lineEnd, Point2D point)
        {
            double length = Distance(lineStart, lineEnd);
            // A degenerate line gives an unsigned distance.
            if (length < 1e-12) return Distance(lineStart, point);
            // The sign is positive when the point lies left of the direction from lineStart to
            // lineEnd.
            return ((lineEnd.X - lineStart.X) * (point.Y - lineStart.Y)
                    - (lineEnd.Y - lineStart.Y) * (point.X - lineStart.X)) / length;
        }

        private static bool WithinBounds(Point2D a, Point2D b, Point2D point, double tolerance)
        {
            return point.X >= Math.Min(a.X, b.X) - tolerance && point.X <= Math.Max(a.X, b.X) + tolerance
                   && point.Y >= Math.Min(a.Y, b.Y) - tolerance && point.Y <= Math.Max(a.Y, b.Y) + tolerance;
        }

        /// <summary>True if the point lies inside the polygon or within tolerance of its outline.</summary>
        public static bool ContainsPoint(IList<Point2D> polygon, Point2D point, double tolerance)
        {
            int n = polygon.Count;
            // A point within tolerance of any edge counts as inside before the parity test runs.
            for (int i = 0; i < n; i++)
            {
                if (PointToSegmentDistance(point, polygon[i], polygon[(i + 1) % n]) <= tolerance) return true;
            }
            bool inside = false;
            // This is an even-odd ray cast toward +X, with j trailing i as the previous vertex.
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var pi = polygon[i];
                var pj = polygon[j];
                // The strict > on both ends counts a vertex shared by two straddling edges once
                // and skips horizontal edges, so the division below never has a zero denominator.
                if ((pi.Y > point.Y) != (pj.Y > point.Y))
                {
                    // crossX is where the edge meets the horizontal line through the point.
                    double crossX = (pj.X - pi.X) * (point.Y - pi.Y) / (pj.Y - pi.Y) + pi.X;
                    if (point.X < crossX) inside = !inside;
                }
            }
            return inside;
        }

        public static bool ContainsAllPoints(IList<Point2D> polygon, IList<Point2D> points, double tolerance)
        {
            // Null input gives false. An empty point list gives true.
            if (polygon == null || points == null) return false;
            foreach (var point in points)
            {
                if (!ContainsPoint(polygon, point, tolerance)) return false;
            }
            return true;
        }

        private static double PointToSegmentDistance(Point2D point, Point2D start, Point2D end)
        {
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            double lengthSquared = dx * dx + dy * dy;
            if (lengthSquared < 1e-24) return Distance(point, start);
            // Clamping t to [0,1] keeps the nearest point on the segment. Example: for the segment
            // (0,0)-(2,0) and the point (3,1), t = 6/4 is clamped to 1, so the distance to (2,0)
            // is √2.
            double t = Math.Max(0d, Math.Min(1d, ((point.X - start.X) * dx + (point.Y - start.Y) * dy) / lengthSquared));
            return Distance(point, new Point2D(start.X + t * dx, start.Y + t * dy));
        }

        /// <summary>
        /// Chains directed edges into closed loops. Pairs of opposite edges cancel each other out.
        /// </summary>
        public static List<List<Point2D>> BuildPolygons(IList<Point2D[]> edges, double tolerance)
        {
            // Drops null and malformed entries, as well as edges no longer than the tolerance.
            var valid = edges
                .Where(e => e != null && e.Length == 2 && Distance(e[0], e[1]) > tolerance)
                .ToList();
            var open = new bool[valid.Count];
            for (int i = 0; i < open.Length; i++) open[i] = true;

            // Edge i cancels the first later open edge that runs exactly the opposite way. Each
            // edge cancels at most one partner.
            for (int i = 0; i < valid.Count; i++)
            {
                if (!open[i]) continue;
                for (int j = i + 1; j < valid.Count; j++)
                {
                    if (open[j] && Distance(valid[i][0], valid[j][1]) <= tolerance
                                && Distance(valid[i][1], valid[j][0]) <= tolerance)
                    {
                        open[i] = false;
                        open[j] = false;
                        break;
                    }
                }
            }

            var polygons = new List<List<Point2D>>();
            for (int i = 0; i < valid.Count; i++)
            {
                if (!open[i]) continue;
                open[i] = false;
                // The walk is greedy: from an open edge it repeatedly takes the first open edge
                // whose start meets the current tip.
                var loop = new List<Point2D> { valid[i][0] };
                var tip = valid[i][1];
                bool closed = Distance(tip, valid[i][0]) <= tolerance;
                // Each step consumes one edge, so valid.Count steps bound the walk.
                for (int step = 0; step < valid.Count && !closed; step++)
                {
                    int found = -1;
                    for (int k = 0; k < valid.Count; k++)
                    {
                        if (open[k] && Distance(valid[k][0], tip) <= tolerance)
                        {
                            found = k;
                            break;
                        }
                    }
                    // At a dead end the edges consumed so far stay closed and are not returned.
                    if (found < 0) break;
                    open[found] = false;
                    loop.Add(valid[found][0]);
                    tip = valid[found][1];
                    closed = Distance(tip, loop[0]) <= tolerance;
                }
                // The loop holds edge start points, so the closing vertex is not repeated. Closed
                // loops with fewer than three vertices are discarded.
                if (closed && loop.Count >= 3) polygons.Add(loop);
            }
            return polygons;
        }

        /// <summary>Axis-aligned rectangle around the points, grown by the margin on every side.</summary>
        public static List<Point2D> GetBoundingRectangle(IList<Point2D> points, double margin)
        {
            // Enumerable.Min throws on an empty sequence, so points must be non-empty. The corners
            // are listed counter-clockwise from the minimum corner.
            double minX = points.Min(p => p.X) - margin;
            double minY = points.Min(p => p.Y) - margin;
            double maxX = points.Max(p => p.X) + margin;
            double maxY = points.Max(p => p.Y) + margin;
            return new List<Point2D>
            {
                new Point2D(minX, minY),
                new Point2D(maxX, minY),
                new Point2D(maxX, maxY),
                new Point2D(minX, maxY)
            };
        }

        /// <summary>
        /// Angle step for sampling an arc so that neither the chord length nor the sagitta exceeds its limit.
        /// The step divides a full turn evenly.
        /// </summary>
        public static double GetAngularStep(double radius, double maxChord, double maxSagitta)
        {
            // A chord is 2r·sin(θ/2), so θ = 2·asin(c/2r). The ratio is capped at 1, so a large
            // maximum chord gives π.
            double byChord = 2d * Math.Asin(Math.Min(1d, maxChord / (2d * radius)));
            // The sagitta is r(1 − cos(θ/2)), so θ = 2·acos(1 − s/r). When the radius does not
            // exceed the sagitta, the step is π.
            double bySagitta = radius > maxSagitta ? 2d * Math.Acos(1d - maxSagitta / radius) : Math.PI;
            // The lower bound keeps a zero step from dividing the turn.
            double step = Math.Max(0.0001, Math.Min(byChord, bySagitta));
            // Rounding the count up keeps the step at or below the limit. Example: a step of 1 rad
            // gives ceil(6.283) = 7 and a step of 2π/7 ≈ 0.898.
            return FullTurn / Math.Ceiling(FullTurn / step);
        }

        /// <summary>
        /// Multiples of the step strictly between the start and end angle, walking in the direction
        /// that passes the through angle.
        /// </summary>
        public static List<double> GetAngleSequence(double start, double end, double through, double step)
        {
            // The sweep is counter-clockwise when the through angle comes before the end angle,
            // measured counter-clockwise from the start.
            bool counterClockwise = NormalizeAngle(through - start) < NormalizeAngle(end - start);
            double sweep = counterClockwise ? NormalizeAngle(end - start) : NormalizeAngle(start - end);
            // Equal start and end angles mean a full circle.
            if (sweep < 1e-9) sweep = FullTurn;
            var angles = new List<double>();
            // The quarter-step margin leaves out multiples too close to either end, which would
            // nearly duplicate the arc's endpoints.
            double margin = step * 0.25;
            if (counterClockwise)
            {
                // Starts at the first multiple of the step above the start angle. Example: for
                // start 0.1, end 1.0 counter-clockwise and step 0.3, the sweep is 0.9 and the
                // margin 0.075, giving 0.3, 0.6 and 0.9. The values are not normalized.
                for (double angle = (Math.Floor(start / step) + 1d) * step; angle - start < sweep - margin; angle += step)
                {
                    if (angle - start > margin) angles.Add(angle);
                }
            }
            else
            {
                // Mirrors the counter-clockwise case, stepping down from the first multiple below
                // the start angle.
                for (double angle = (Math.Ceiling(start / step) - 1d) * step; start - angle < sweep - margin; angle -= step)
                {
                    if (start - angle > margin) angles.Add(angle);
                }
            }
            return angles;
        }

        private static double NormalizeAngle(double angle)
        {
            // C# % keeps the sign of the dividend, so negative results are shifted up into [0,
            // 2π).
            angle %= FullTurn;
            return angle < 0d ? angle + FullTurn : angle;
        }

        public struct Point2D
        {
            public double X;
            public double Y;

            public Point2D(double x, double y)
            {
                X = x;
                Y = y;
            }

            public override string ToString()
            {
                return X.ToString(LocalizedText.Messages.TE()) + LocalizedText.Messages.mF() + Y.ToString(LocalizedText.Messages.TE());
            }
        }

        /// <summary>
        /// ComputeEdgeOffsets uses Half as the edge offset when Kind is Wall.
        /// </summary>
        public sealed class BoundarySegment2
        {
            public Point2D Start { get; }
            public Point2D End { get; }
            public SegmentKind Kind { get; }
            public double Half { get; }

            public BoundarySegment2(Point2D start, Point2D end, SegmentKind kind, double half)
            {
                Start = start;
                End = end;
                Kind = kind;
                Half = half;
            }
        }

        /// <summary>
        /// Per-edge working data for OffsetPolygon. Edges are dropped from the list as they
        /// collapse.
        /// </summary>
        private sealed class OffsetEdge
        {
            public Point2D Start;
            public Point2D End;
            public Point2D Direction;
            public Point2D Normal;
            public double Offset;
            public Point2D OffsetPoint;
        }

        /// <summary>
        /// Only Wall and Separator are tested by name. Any other value takes the default offset.
        /// </summary>
        public enum SegmentKind
        {
            Wall = 0,
            Separator = 1,
            Other = 2,
        }
    }
}
