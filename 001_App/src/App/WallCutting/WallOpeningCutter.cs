using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Lookup;
using Planning;
using Opening = Planning.Opening;

namespace App.WallCutting
{
    // Widens room boundary loops by the outlines of the door openings in their walls.
    // The loops and the opening outlines are extruded and united; the single bottom
    // face of the union gives the new loops. Any failure restores the unmodified loops.
    public static class WallOpeningCutter
    {
        /// <summary>
        /// One foot is 304.8 mm, so 2 * MmToFeet is about 0.00656 ft.
        /// </summary>
        const double MmToFeet = 1.0 / 304.8;

        const double MatchSlack = 3.0 / 304.8; // 3 mm, feet

        // Returns the widened loops, or the original loops unchanged if nothing matched or
        // the union could not be read back. 'cut' counts the opening outlines used.
        public static List<CurveLoop> CutOpeningsFromLoops(List<CurveLoop> loops, List<RoomEdge> walls, WallPart facing, double z, out int cut, out string warning)
        {
            cut = 0;
            warning = null;
            // With NoCut or no input, the loops come back as given, with cut 0 and a null warning.
            if (facing == WallPart.NoCut || loops == null || loops.Count == 0 || walls == null) return loops;

            var edges = new List<CurveLoop>();
            foreach (var wall in walls.Where(w => w.Kind == WallGroup.Wall))
            {
                foreach (var op in wall.Openings.Where(o => o.IsDoor))
                {
                    double y = PanelCutter.ResolveWallWidth(facing, wall.Width, op.Leaf);
                    Vector2D[] pts = wall.IsArc
                        ? EdgePolyline(wall, op, y)
                        : PanelCutter.BuildFacePolygon(Pt(wall.Start), Pt(wall.End), Pt(wall.Outward), op.Center, op.Width, y, 2 * MmToFeet);
                    // Fewer than three points enclose no area, so the opening is left out.
                    if (pts.Length < 3) continue;
                    var cl = ToCurveLoop(pts, z);
                    // A null loop means Revit rejected a segment; that opening is skipped and not
                    // counted in cut.
                    if (cl != null)
                    {
                        edges.Add(cl);
                        cut++;
                    }
                }
            }
            // Nothing to unite, so the loops are returned without any solid work.
            if (edges.Count == 0) return loops;

            try
            {
                // The extrusion is 1 ft high along +Z from z, and only its bottom face at z is
                // read back, so the height has no effect on the result.
                Solid region = GeometryCreationUtilities.CreateExtrusionGeometry(NormalizeBoundaryLoops(loops), XYZ.BasisZ, 1.0);
                foreach (var edge in edges)
                {
                    Solid opening = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { edge }, XYZ.BasisZ, 1.0);
                    region = BooleanOperationsUtils.ExecuteBooleanOperation(region, opening, BooleanOperationsType.Union);
                }

                var bottoms = new List<PlanarFace>();
                foreach (Face face in region.Faces)
                {
                    var planar = face as PlanarFace;
                    // Only downward faces lying at the loop elevation (within 1e-6 ft) qualify;
                    // the top face at z + 1 points up and is excluded.
                    if (planar != null && planar.FaceNormal.Z < -0.999 && Math.Abs(planar.Origin.Z - z) < 1e-6)
                        bottoms.Add(planar);
                }
                // Zero or several bottom faces cannot replace the loops with one outline, so the
                // originals are restored and cut is reset to 0.
                if (bottoms.Count != 1)
                {
                    cut = 0;
                    warning = StringTable.GetString456() + bottoms.Count.ToString() + StringTable.GetString457();
                    return loops;
                }

                // Largest absolute loop area first, so the biggest loop leads the
                // list.
                var result = bottoms[0].GetEdgesAsCurveLoops()
                    .OrderByDescending(l => Math.Abs(BoundaryGeometry.GetLoopArea(l)))
                    .ToList();
                if (result.Count == 0)
                {
                    cut = 0;
                    warning = StringTable.GetString458();
                    return loops;
                }
                return result;
            }
            catch (Exception ex)
            {
                // Any failure of extrusion or union falls back to the original loops, with cut
                // reset so no opening is reported as cut.
                cut = 0;
                warning = WallBuilder.DescribeFailure(ex);
                return loops;
            }
        }

        // Copies of the boundary loops, the first counter-clockwise and the others clockwise.
        static List<CurveLoop> NormalizeBoundaryLoops(List<CurveLoop> loops)
        {
            var result = new List<CurveLoop>();
            for (int i = 0; i < loops.Count; i++)
            {
                CurveLoop c = CurveLoop.CreateViaCopy(loops[i]);
                // A copy is flipped when the first loop is clockwise or a later loop is
                // counter-clockwise; the caller's loops are never modified.
                if (c.IsCounterclockwise(XYZ.BasisZ) != (i == 0))
                    c.Flip();
                result.Add(c);
            }
            return result;
        }

        // Outline of an opening in an arc wall, built on the straight chord at the opening.
        static Vector2D[] EdgePolyline(RoomEdge wall, Opening op, double faceThicknessFeet)
        {
            var arc = wall.Arc;
            double width = op.Width;
            // A zero width or a degenerate arc gives an empty outline, which the caller skips
            // because it has fewer than three points.
            if (width <= 0 || arc.Radius <= 0) return Array.Empty<Vector2D>();
            // The centre is clamped to the arc, so an opening reported past a wall end still lands
            // on it.
            double centerArc = Math.Max(0, Math.Min(arc.Length, op.Center));
            Vector2D center = arc.PointAt(centerArc), radial = arc.DirectionAt(centerArc), roomDir = arc.NormalAt(centerArc);
            Vector2D roomNormal = wall.RoomOnCenterSide ? radial : new Vector2D(-radial.X, -radial.Y);
            // The chord extends one opening width to each side of the centre, so it is 2 * width
            // long. Passing width as both centre and width below puts the opening in the middle of
            // it.
            Vector2D wallLeft = new Vector2D(center.X - roomDir.X * width, center.Y - roomDir.Y * width);
            Vector2D wallRight = new Vector2D(center.X + roomDir.X * width, center.Y + roomDir.Y * width);
            // This approximates the sagitta, (w/2)^2 / (2R), so the straight outline still reaches
            // the curved face. Example: w = 2.953 ft, R = 10 ft gives 0.109 ft, about 33 mm.
            double arcSlack = width / 2.0 * (width / 2.0) / (2 * arc.Radius);
            return PanelCutter.BuildFacePolygon(wallLeft, wallRight, roomNormal, width, width, faceThicknessFeet, 2 * MmToFeet + arcSlack);
        }

        static CurveLoop ToCurveLoop(Vector2D[] pts, double z)
        {
            try
            {
                var cl = new CurveLoop();
                int n = pts.Length;
                for (int i = 0; i < n; i++)
                {
                    // The modulo joins the last point back to the first to close the loop.
                    Vector2D p = pts[i], q = pts[(i + 1) % n];
                    cl.Append(Line.CreateBound(new XYZ(p.X, p.Y, z), new XYZ(q.X, q.Y, z)));
                }
                return cl;
            }
            catch
            {
                // Line.CreateBound throws for points that are too close together; the opening is
                // then skipped.
                return null;
            }
        }

        static Vector2D Pt(XYZ p) { return new Vector2D(p.X, p.Y); }

        // Nearest straight wall whose room face carries the given line segment.
        public static RoomEdge FindNearestLineWall(Curve a, double facingSign, List<RoomEdge> walls)
        {
            if (!(a is Line line) || walls == null || walls.Count == 0) return null;
            var ls = line.GetEndPoint(0);
            var le = line.GetEndPoint(1);
            var dir = new XYZ(le.X - ls.X, le.Y - ls.Y, 0);
            // Segments under 10 mm give no usable direction.
            if (dir.GetLength() < 10 * MmToFeet) return null;
            dir = dir.Normalize();
            var mid = new XYZ((ls.X + le.X) / 2, (ls.Y + le.Y) / 2, 0);

            RoomEdge best = null;
            double bestDist = double.MaxValue;
            foreach (var c in walls)
            {
                // The wall must be parallel within about 2.6 degrees (cos 0.999), in either
                // direction.
                if (Math.Abs(dir.DotProduct(c.Direction)) < 0.999) continue;
                // This is zero when the midpoint lies facingSign behind the wall line along
                // Outward, which is the face being matched. Up to 8 mm is accepted.
                double off = Math.Abs((mid - c.Start).DotProduct(c.Outward) + facingSign);
                if (off > 8 * MmToFeet) continue;
                double along = (mid - c.Start).DotProduct(c.Direction);
                // The midpoint must fall within the wall's length, with 5 mm of slack at each end.
                if (along < -5 * MmToFeet || along > c.Length + 5 * MmToFeet) continue;
                // The strict comparison keeps the first wall found when distances tie.
                if (off >= bestDist) continue;
                best = c;
                bestDist = off;
            }

            return best;
        }

        // Nearest arc wall whose room face carries the given arc segment: same centre,
        // room face radius within tolerance and the midpoint within the wall's extent.
        public static RoomEdge FindNearestArcWall(Curve a, double facingSign, List<RoomEdge> walls)
        {
            if (!(a is Arc arc) || walls == null || walls.Count == 0) return null;
            var mid = a.Evaluate(0.5, true);

            RoomEdge best = null;
            double bestDist = double.MaxValue;
            foreach (var c in walls)
            {
                if (!c.IsArc) continue;
                double dx = arc.Center.X - c.Arc.CenterX;
                double dy = arc.Center.Y - c.Arc.CenterY;
                // The arc centres must agree within 8 mm.
                if (Math.Sqrt(dx * dx + dy * dy) > 8 * MmToFeet) continue;
                // The room face lies facingSign inside the wall radius when the room is on the
                // centre side, and outside it otherwise.
                double face = c.RoomOnCenterSide ? c.Arc.Radius - facingSign : c.Arc.Radius + facingSign;
                double off = Math.Abs(arc.Radius - face);
                if (off > 8 * MmToFeet) continue;
                double angle = c.Arc.ParameterOf(mid.X, mid.Y);
                // The midpoint's position must fall within the wall's length, with 5 mm of slack
                // at each end.
                if (angle < -5 * MmToFeet || angle > c.Arc.Length + 5 * MmToFeet) continue;
                if (off >= bestDist) continue;
                best = c;
                bestDist = off;
            }

            return best;
        }

        // Plan geometry of a Revit arc, running from its first end point.
        public static Arc2 ToArcGeometry(Arc arc)
        {
            XYZ start = arc.GetEndPoint(0);
            // The sweep in radians is length / radius, signed by Normal.Z: positive when the
            // normal points up, negative otherwise. Example: length 3π ft at radius 3 ft gives π.
            return new Arc2(arc.Center.X, arc.Center.Y, arc.Radius,
                Math.Atan2(start.Y - arc.Center.Y, start.X - arc.Center.X),
                (arc.Normal.Z >= 0 ? 1 : -1) * arc.Length / arc.Radius);
        }

        // Opening spans of an arc wall, measured along the given boundary arc.
        public static List<PanelBox> ArcOpeningSpans(Arc arc, RoomEdge wall)
        {
            var spans = new List<PanelBox>();
            Arc2 frame = ToArcGeometry(arc);
            foreach (var op in wall.Openings)
                spans.Add(wall.Arc.SubArcBetween(frame, op.Center, op.Width, op.Bottom, op.Top));
            return spans;
        }

        // Part of the given arc between two lengths along it, at the given elevation.
        public static Arc SubArc(Arc arc, double from, double to, double elevation)
        {
            ArcFrame frame;
            frame.Elevation = elevation;
            frame.frame = ToArcGeometry(arc);
            // The third point at the middle length decides which way the arc runs between the two
            // ends.
            return Arc.Create(PointOnFrame(from, ref frame), PointOnFrame(to, ref frame), PointOnFrame((from + to) / 2, ref frame));
        }

        // Opening spans of a straight wall, measured along the given boundary line.
        public static List<PanelBox> LineOpeningSpans(Line line, RoomEdge wall)
        {
            var spans = new List<PanelBox>();
            XYZ ls = line.GetEndPoint(0);
            XYZ le = line.GetEndPoint(1);
            var origin = new XYZ(ls.X, ls.Y, 0);
            var dir = new XYZ(le.X - ls.X, le.Y - ls.Y, 0).Normalize();
            foreach (var op in wall.Openings)
            {
                // The opening centre is placed in plan on the wall, then projected onto the line.
                // Example: the line starts 1 ft past the wall start in the same direction, with
                // Center 3 ft and Width 3 ft, giving the span 0.5 to 3.5.
                double mid = (wall.Start + wall.Direction * op.Center - origin).DotProduct(dir);
                spans.Add(new PanelBox(mid - op.Width / 2, mid + op.Width / 2, op.Bottom, op.Top));
            }
            return spans;
        }

        // Point at the given distance along a line in plan, at the given elevation.
        public static XYZ PointAlongLine(Line line, double distance, double z)
        {
            XYZ ls = line.GetEndPoint(0);
            XYZ le = line.GetEndPoint(1);
            var dir = new XYZ(le.X - ls.X, le.Y - ls.Y, 0).Normalize();
            return new XYZ(ls.X + dir.X * distance, ls.Y + dir.Y * distance, z);
        }

        static XYZ PointOnFrame(double length, ref ArcFrame frame)
        {
            Vector2D p = frame.frame.PointAt(length);
            return new XYZ(p.X, p.Y, frame.Elevation);
        }

        private struct ArcFrame
        {
            public Arc2 frame;
            public double Elevation;
        }
    }
}
