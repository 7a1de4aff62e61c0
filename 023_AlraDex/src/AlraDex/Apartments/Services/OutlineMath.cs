/*
 * Pure two-dimensional geometry on lists of Pt: polygon area and distances, cleanup of short edges
 * and straight vertices, picking a per-edge offset from matched source segments, shifting edges by
 * those offsets, self-intersection and containment tests, joining loose segments into closed
 * loops, bounding rectangles and arc sampling. MatchHalves returns one value per edge in polygon
 * order, which is the shape Offset expects, since it needs offsets.Count equal to polygon.Count.
 * Clean and Offset return null when the result degenerates, so callers must check for it. The
 * class holds no state; each method works only on its arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlraDex.Apartments.Services
{
    // Two-dimensional helpers of the apartment outline.
    //
    // The class keeps no Revit objects.
    public static class OutlineMath
    {
        public struct Pt
        {
            public double X;
            public double Y;
            public Pt(double x, double y) { X = x; Y = y; }
            /// <summary>
            /// Uses the current culture's decimal separator, with at most three decimals and a
            /// semicolon between the coordinates.
            /// </summary>
            public override string ToString() { return X.ToString("0.###") + ";" + Y.ToString("0.###"); }
        }

        public enum SourceKind { Wall, Separator, Other }

        /// <summary>
        /// A segment A to B with a kind and a half thickness, matched against outline edges by
        /// MatchHalves.
        /// </summary>
        public sealed class Source
        {
            public Pt A { get; }
            public Pt B { get; }
            public SourceKind Kind { get; }
            /// <summary>
            /// Read only for Wall sources; Separator gives zero and Other gives the caller's
            /// maximum.
            /// </summary>
            public double Half { get; }

            public Source(Pt a, Pt b, SourceKind kind, double half)
            {
                A = a; B = b; Kind = kind; Half = half;
            }
        }

        /// <summary>
        /// Shoelace formula, positive for counterclockwise order in a y-up frame. Example:
        /// (0,0),(1,0),(1,1),(0,1) gives terms 0,1,1,0, a sum of 2 and an area of 1.
        /// </summary>
        public static double SignedArea(IList<Pt> polygon)
        {
            if (polygon == null || polygon.Count < 3) return 0;
            double sum = 0;
            for (int i = 0; i < polygon.Count; i++)
            {
                Pt a = polygon[i];
                Pt b = polygon[(i + 1) % polygon.Count];
                sum += a.X * b.Y - b.X * a.Y;
            }
            return sum / 2;
        }

        public static double Distance(Pt a, Pt b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Distance to the infinite line through a and b (cross product over length), not to the
        /// segment; a zero-length line falls back to the distance to a.
        /// </summary>
        public static double LineDistance(Pt p, Pt a, Pt b)
        {
            double len = Distance(a, b);
            if (len < 1e-12) return Distance(p, a);
            return Math.Abs((b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X)) / len;
        }

        // Repeated cleaning of the clipped outline. A segment shorter than the set
        // minimum length is removed, and so is a vertex lying "on one line" with its
        // neighbours.
        public static List<Pt> Clean(IList<Pt> polygon, double minEdge, double straight)
        {
            // Works on a copy, so the caller's list is never changed.
            if (polygon == null) return null;
            var result = new List<Pt>(polygon);
            // Caps the number of passes at the starting count plus one.
            int guard = result.Count + 1;
            bool changed = true;
            while (changed && result.Count >= 3 && guard-- > 0)
            {
                changed = false;

                // Drops the following vertex of a too-short edge without advancing i, so the new
                // neighbour is tested against the same vertex. Example:
                // (0,0),(0.001,0),(1,0),(1,1) with minEdge 0.01 loses (0.001,0).
                for (int i = 0; i < result.Count && result.Count >= 3;)
                {
                    int next = (i + 1) % result.Count;
                    if (Distance(result[i], result[next]) < minEdge)
                    {
                        result.RemoveAt(next);
                        changed = true;
                    }
                    else
                    {
                        i++;
                    }
                }

                // Drops a vertex whose neighbours nearly meet (a spike) or that lies within
                // straight of the line through them.
                for (int i = 0; i < result.Count && result.Count >= 3;)
                {
                    Pt prev = result[(i - 1 + result.Count) % result.Count];
                    Pt next = result[(i + 1) % result.Count];
                    if (Distance(prev, next) < minEdge || LineDistance(result[i], prev, next) < straight)
                    {
                        result.RemoveAt(i);
                        changed = true;
                    }
                    else
                    {
                        i++;
                    }
                }
            }

            // Rejects outlines with fewer than three points or with an area under a minEdge
            // square.
            if (result.Count < 3 || Math.Abs(SignedArea(result)) < minEdge * minEdge)
            {
                return null;
            }
            return result;
        }

        // For each side of the outline the half of the material to move the edge by is chosen.
        // The sources are matched by direction and position, because the edges of the outline
        // coincide with the sides of the pieces only approximately.
        // The greatest half wins if several materials are found on a side.
        public static double[] MatchHalves(IList<Pt> polygon, IList<Source> sources, double maxHalf, double tolerance)
        {
            int n = polygon.Count;
            double[] result = new double[n];
            for (int i = 0; i < n; i++)
            {
                Pt a = polygon[i];
                Pt b = polygon[(i + 1) % n];
                double len = Distance(a, b);
                // The needed overlap is capped at half the edge, so a short edge can still match a
                // long source.
                double closeness = Math.Min(tolerance, len / 2);
                double chosen = double.NaN;
                foreach (Source src in sources)
                {
                    double sLen = Distance(src.A, src.B);
                    if (sLen < 1e-9) continue;
                    double ux = (src.B.X - src.A.X) / sLen;
                    double uy = (src.B.Y - src.A.Y) / sLen;
                    // Perpendicular distances of both edge ends from the source line; the absolute
                    // value lets the edge run either way along it.
                    double d1 = Math.Abs((a.X - src.A.X) * uy - (a.Y - src.A.Y) * ux);
                    double d2 = Math.Abs((b.X - src.A.X) * uy - (b.Y - src.A.Y) * ux);
                    if (d1 > tolerance || d2 > tolerance) continue;
                    // Positions of the ends along the source, clipped to its length. Example:
                    // source (0,0)-(4,0) and edge (3,0)-(6,0) give 3 and 6, an overlap of 4 minus
                    // 3, which is 1.
                    double u1 = (a.X - src.A.X) * ux + (a.Y - src.A.Y) * uy;
                    double u2 = (b.X - src.A.X) * ux + (b.Y - src.A.Y) * uy;
                    double overlap = Math.Min(Math.Max(u1, u2), sLen) - Math.Max(Math.Min(u1, u2), 0);
                    if (overlap <= closeness) continue;
                    double half = src.Kind == SourceKind.Wall ? src.Half
                                : src.Kind == SourceKind.Separator ? 0.0
                                : maxHalf;
                    chosen = double.IsNaN(chosen) ? half : Math.Max(chosen, half);
                }
                // An edge that no source matches gets maxHalf.
                result[i] = double.IsNaN(chosen) ? maxHalf : chosen;
            }
            return result;
        }

        // Shift of the edges of the outline. Every edge moves towards the side the offset is measured to.
        //
        // The length of a piece that has run out to zero makes its edges trade places.
        // Such points are removed, and the computation is repeated with the rest.
        public static List<Pt> Offset(IList<Pt> polygon, IList<double> offsets, double eps)
        {
            if (polygon == null || offsets == null || polygon.Count < 3 || offsets.Count != polygon.Count)
            {
                return null;
            }

            var edges = new List<Edge>();
            for (int i = 0; i < polygon.Count; i++)
            {
                Pt a = polygon[i];
                Pt b = polygon[(i + 1) % polygon.Count];
                double len = Distance(a, b);
                // A zero-length edge has no direction, so the whole offset fails.
                if (len < 1e-12) return null;
                Pt t = new Pt((b.X - a.X) / len, (b.Y - a.Y) / len);
                // N is T turned clockwise, the right side of travel; for a counterclockwise
                // outline in a y-up frame a positive offset moves the edge outward.
                Pt n = new Pt(t.Y, -t.X);
                double d = offsets[i];
                // P is the start point moved by D along N; the shifted edge is the line P + s·T.
                edges.Add(new Edge { A = a, B = b, T = t, N = n, D = d, P = new Pt(a.X + d * n.X, a.Y + d * n.Y) });
            }

            // Each iteration either returns or drops at least one edge, so count plus one
            // iterations are enough.
            for (int iteration = 0; iteration <= polygon.Count; iteration++)
            {
                int count = edges.Count;
                if (count < 3) return null;

                var pts = new List<Pt>[count];
                var degenerate = new bool[count];
                bool any = false;
                for (int i = 0; i < count; i++)
                {
                    Edge prev = edges[(i - 1 + count) % count];
                    Edge cur = edges[i];
                    double cross = prev.T.X * cur.T.Y - prev.T.Y * cur.T.X;
                    double dot = prev.T.X * cur.T.X + prev.T.Y * cur.T.Y;
                    if (Math.Abs(cross) > 1e-9)
                    {
                        // Solves prev.P + s·prev.T lying on the shifted current line; num is the
                        // cross of (cur.P − prev.P) with cur.T.
                        double num = (cur.P.X - prev.P.X) * cur.T.Y - (cur.P.Y - prev.P.Y) * cur.T.X;
                        double s = num / cross;
                        pts[i] = new List<Pt> { new Pt(prev.P.X + s * prev.T.X, prev.P.Y + s * prev.T.Y) };
                    }
                    else if (dot > 0)
                    {
                        // Parallel edges in one direction: the corner comes from the edge with the
                        // smaller offset and is projected onto both shifted lines, giving a step
                        // of two points unless they coincide within eps.
                        Pt corner = prev.D >= cur.D ? cur.A : prev.B;
                        Pt q1 = Project(corner, prev.P, prev.T);
                        Pt q2 = Project(corner, cur.P, cur.T);
                        pts[i] = Distance(q1, q2) <= Math.Max(eps, 1e-12) ? new List<Pt> { q2 } : new List<Pt> { q1, q2 };
                    }
                    else
                    {
                        // Edges that turn straight back cannot meet, so both are dropped.
                        degenerate[i] = true;
                        degenerate[(i - 1 + count) % count] = true;
                        any = true;
                    }
                }

                if (!any)
                {
                    for (int i = 0; i < count; i++)
                    {
                        Pt q = pts[i][pts[i].Count - 1];
                        Pt r = pts[(i + 1) % count][0];
                        // An edge whose new end lies no farther along T than its new start has
                        // been reversed. Example: in a 4 by 1 rectangle whose long sides move
                        // toward each other by 0.6, each short side now runs from 0.6 to 0.4 and
                        // is flagged.
                        if ((r.X - q.X) * edges[i].T.X + (r.Y - q.Y) * edges[i].T.Y <= eps)
                        {
                            degenerate[i] = true;
                            any = true;
                        }
                    }
                }

                if (!any)
                {
                    var result = new List<Pt>();
                    foreach (List<Pt> run in pts)
                    {
                        result.AddRange(run);
                    }
                    return result;
                }

                // Kept edges keep their shifted lines; only their new neighbours change, and the
                // corners are recomputed on the next iteration.
                var rest = new List<Edge>();
                for (int i = 0; i < count; i++)
                {
                    if (!degenerate[i]) rest.Add(edges[i]);
                }
                // Nothing dropped means no progress, so the offset fails.
                if (rest.Count == count) return null;
                edges = rest;
            }

            return null;
        }

        /// <summary>
        /// Orthogonal projection onto the line through origin; direction must be of unit length.
        /// </summary>
        private static Pt Project(Pt point, Pt origin, Pt direction)
        {
            double s = (point.X - origin.X) * direction.X + (point.Y - origin.Y) * direction.Y;
            return new Pt(origin.X + s * direction.X, origin.Y + s * direction.Y);
        }

        /// <summary>
        /// A and B are the original ends, T the unit tangent, N the right normal, D the offset and
        /// P the shifted start.
        /// </summary>
        private sealed class Edge
        {
            public Pt A;
            public Pt B;
            public Pt T;
            public Pt N;
            public double D;
            public Pt P;
        }

        // Whether the outline crosses or touches itself. The junction points of two
        // adjacent sides do not count.
        public static bool SelfIntersects(IList<Pt> polygon, double eps)
        {
            int n = polygon.Count;
            for (int i = 0; i < n; i++)
            {
                Pt a1 = polygon[i];
                Pt a2 = polygon[(i + 1) % n];
                for (int j = i + 1; j < n; j++)
                {
                    // Adjacent edges share a vertex and are skipped; the check at 464 skips the
                    // pair that is adjacent across the wrap.
                    if (j == i + 1) continue;
                    if (i == 0 && j == n - 1) continue;
                    Pt b1 = polygon[j];
                    Pt b2 = polygon[(j + 1) % n];
                    if (SegmentsTouch(a1, a2, b1, b2, eps)) return true;
                }
            }
            return false;
        }

        private static bool SegmentsTouch(Pt p1, Pt p2, Pt p3, Pt p4, double eps)
        {
            // A proper crossing needs each segment's ends strictly on opposite sides of the other
            // beyond eps; otherwise an end lying within eps of the other line and inside its
            // eps-grown box counts as touching.
            double d1 = Side(p3, p4, p1);
            double d2 = Side(p3, p4, p2);
            double d3 = Side(p1, p2, p3);
            double d4 = Side(p1, p2, p4);
            if (((d1 > eps && d2 < -eps) || (d1 < -eps && d2 > eps)) &&
                ((d3 > eps && d4 < -eps) || (d3 < -eps && d4 > eps)))
            {
                return true;
            }
            if ((Math.Abs(d1) <= eps && Within(p3, p4, p1, eps)) ||
                (Math.Abs(d2) <= eps && Within(p3, p4, p2, eps)) ||
                (Math.Abs(d3) <= eps && Within(p1, p2, p3, eps)) ||
                (Math.Abs(d4) <= eps && Within(p1, p2, p4, eps)))
            {
                return true;
            }
            return false;
        }

        private static double Side(Pt a, Pt b, Pt p)
        {
            double len = Distance(a, b);
            // A zero-length base returns an unsigned distance to a.
            if (len < 1e-12) return Distance(a, p);
            return ((b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X)) / len;
        }

        private static bool Within(Pt a, Pt b, Pt p, double eps)
        {
            return p.X >= Math.Min(a.X, b.X) - eps && p.X <= Math.Max(a.X, b.X) + eps &&
                   p.Y >= Math.Min(a.Y, b.Y) - eps && p.Y <= Math.Max(a.Y, b.Y) + eps;
        }

        // Whether the point is inside the outline or on its border.
        public static bool Contains(IList<Pt> polygon, Pt point, double eps)
        {
            // Points within eps of any edge count as inside before the even-odd test.
            int n = polygon.Count;
            for (int i = 0; i < n; i++)
            {
                Pt a = polygon[i];
                Pt b = polygon[(i + 1) % n];
                if (SegmentDistance(point, a, b) <= eps) return true;
            }

            bool inside = false;
            // Casts a ray toward +x and flips on each edge crossed; the condition ensures a.Y
            // differs from b.Y before the division at 525.
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                Pt a = polygon[i];
                Pt b = polygon[j];
                if ((a.Y > point.Y) != (b.Y > point.Y))
                {
                    double x = (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X;
                    if (point.X < x) inside = !inside;
                }
            }
            return inside;
        }

        // Whether the first outline contains every point of the second one.
        public static bool Encloses(IList<Pt> outer, IList<Pt> inner, double eps)
        {
            if (outer == null || inner == null) return false;
            // Tests only the vertices of inner; an empty inner list gives true.
            foreach (Pt p in inner)
            {
                if (!Contains(outer, p, eps)) return false;
            }
            return true;
        }

        private static double SegmentDistance(Pt p, Pt a, Pt b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            if (len2 < 1e-24) return Distance(p, a);
            double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
            // Clamping to [0,1] measures to the nearest point of the segment, not the line.
            t = Math.Max(0, Math.Min(1, t));
            return Distance(p, new Pt(a.X + t * dx, a.Y + t * dy));
        }

        // Splits a set of segments into closed loops. A double segment, traversed in
        // both directions, is cancelled as a pair.
        public static List<List<Pt>> BoundaryLoops(IList<Pt[]> segments, double tolerance)
        {
            // Keeps only two-point segments longer than tolerance.
            var all = segments
                .Where(s => s != null && s.Length == 2 && Distance(s[0], s[1]) > tolerance)
                .ToList();

            bool[] removed = new bool[all.Count];
            // Here removed[i] being true means segment i is still free for a loop.
            for (int i = 0; i < removed.Length; i++) removed[i] = true;

            // Pairs each free segment with the first later free one running the opposite way; both
            // leave, so each segment cancels at most one partner. Example: (0,0)→(1,0) and
            // (1,0)→(0,0) cancel.
            for (int i = 0; i < all.Count; i++)
            {
                if (!removed[i]) continue;
                for (int j = i + 1; j < all.Count; j++)
                {
                    if (!removed[j]) continue;
                    if (Distance(all[i][0], all[j][1]) <= tolerance &&
                        Distance(all[i][1], all[j][0]) <= tolerance)
                    {
                        removed[i] = false;
                        removed[j] = false;
                        break;
                    }
                }
            }

            var loops = new List<List<Pt>>();
            for (int start = 0; start < all.Count; start++)
            {
                if (!removed[start]) continue;

                removed[start] = false;
                var loop = new List<Pt> { all[start][0] };
                Pt last = all[start][1];
                bool closed = Distance(last, all[start][0]) <= tolerance;

                // Grows the loop greedily with the first free segment starting at the current end;
                // the guard caps the steps at the segment count.
                for (int guard = 0; guard < all.Count && !closed; guard++)
                {
                    int next = -1;
                    for (int i = 0; i < all.Count; i++)
                    {
                        if (!removed[i]) continue;
                        if (Distance(all[i][0], last) <= tolerance)
                        {
                            next = i;
                            break;
                        }
                    }
                    if (next < 0) break;

                    removed[next] = false;
                    loop.Add(all[next][0]);
                    last = all[next][1];
                    closed = Distance(last, loop[0]) <= tolerance;
                }

                // Open chains and loops with fewer than three points are dropped, and their
                // segments are not reused.
                if (closed && loop.Count >= 3)
                {
                    loops.Add(loop);
                }
            }
            return loops;
        }

        public static List<Pt> Rectangle(IList<Pt> points, double margin)
        {
            // An empty list makes Min throw InvalidOperationException.
            double x1 = points.Min(p => p.X) - margin;
            double y1 = points.Min(p => p.Y) - margin;
            double x2 = points.Max(p => p.X) + margin;
            double y2 = points.Max(p => p.Y) + margin;
            // Counterclockwise in a y-up frame, starting from the lower-left corner.
            return new List<Pt>
            {
                new Pt(x1, y1), new Pt(x2, y1), new Pt(x2, y2), new Pt(x1, y2),
            };
        }

        public static double ArcStep(double radius, double maxChord, double maxSagitta)
        {
            // The chord of angle θ is 2r·sin(θ/2); the sagitta limit uses r(1 − cos(θ/2)).
            double byChord = 2.0 * Math.Asin(Math.Min(1.0, maxChord / (2.0 * radius)));
            double bySagitta = radius > maxSagitta ? 2.0 * Math.Acos(1.0 - maxSagitta / radius) : Math.PI;
            double step = Math.Max(0.0001, Math.Min(byChord, bySagitta));
            // Rounds the step down so a whole circle splits evenly. Example: r = 1, maxChord = 1
            // and a sagitta limit of at least r give π/3, six steps per circle.
            return Math.PI * 2.0 / Math.Ceiling(Math.PI * 2.0 / step);
        }

        public static List<double> ArcAngles(double from, double to, double through, double step)
        {
            // Goes counterclockwise only when through lies before to in that direction; a zero
            // sweep means a full circle.
            bool up = Normalize(through - from) < Normalize(to - from);
            double sweep = up ? Normalize(to - from) : Normalize(from - to);
            if (sweep < 1e-9) sweep = Math.PI * 2;

            var angles = new List<double>();
            double eps = step * 0.25;
            if (up)
            {
                // Returns multiples of step strictly between the ends, skipping any within a
                // quarter step of either end. Example: from 0, to π/2, through π/4, step π/6 gives
                // π/6 and π/3.
                for (double a = (Math.Floor(from / step) + 1) * step; a - from < sweep - eps; a += step)
                {
                    if (a - from > eps) angles.Add(a);
                }
            }
            else
            {
                for (double a = (Math.Ceiling(from / step) - 1) * step; from - a < sweep - eps; a -= step)
                {
                    if (from - a > eps) angles.Add(a);
                }
            }
            return angles;
        }

        private static double Normalize(double angle)
        {
            // Maps any angle into [0, 2π).
            double two = Math.PI * 2;
            angle %= two;
            return angle < 0 ? angle + two : angle;
        }
    }
}
