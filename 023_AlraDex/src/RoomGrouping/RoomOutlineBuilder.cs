/*
 * Builds candidate outlines in plan around a set of Revit rooms, offset outward by a requested gap
 * in millimetres. Each room's boundary is read at wall centrelines and reduced to a point list.
 * Its edges and the widest wall half value are collected as shared state. The room polygons are
 * then merged by solid union into one footprint. From that footprint several candidates are
 * derived: a per-edge offset, a uniform offset, the footprint itself and an X.a outline. Errors
 * and notes go back in an OutlineResult instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Localization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Document = Autodesk.Revit.DB.Document;
using Curve = Autodesk.Revit.DB.Curve;
using Line = Autodesk.Revit.DB.Line;
using Arc = Autodesk.Revit.DB.Arc;
using Room = Autodesk.Revit.DB.Architecture.Room;

namespace RoomGrouping
{
    public static partial class RoomOutlineBuilder
    {
        /// <summary>
        /// Boundaries are taken at wall centrelines, so a room's polygon runs along the middle of
        /// its walls rather than along their faces.
        /// </summary>
        private static readonly SpatialElementBoundaryOptions ByWallAxis =
            new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Center };

        /// <summary>
        /// Feet per millimetre (1/304.8), because Revit works internally in feet; for example, 300
        /// mm times this is about 0.984 ft.
        /// </summary>
        private const double MmToFt = 0.0032808398950131233;
        public const double MaxChordMm = 300.0;          // макс. хорда дуги, мм
        public const double MaxSagittaMm = 5.0;          // макс. прогиб дуги от хорды, мм
        public const double MinEdgeMm = 1.0;
        public const double GrowMm = 5.0;                // расширение контура, мм
        public const double MatchMm = 1.5;               // совпадение контура помещения с контуром дома, мм
        public const double StraightMm = 0.3;

        /// <summary>
        /// Millimetre inputs are converted to feet once, here and in the constants. A negative
        /// extraMm is clamped to zero.
        /// </summary>
        public static OutlineResult BuildRoomOutlines(Document doc, IList<Room> rooms, double extraMm)
        {
            OutlineResult worked = new OutlineResult();
            if (doc == null || rooms == null || rooms.Count == 0)
            {
                worked.Error = StringTable.ln();
                return worked;
            }
            // These lists are filled by OutlineOf for every room that yields an outline. cells
            // keeps edges from all rooms, and cellPolys keeps one polygon per room.
            List<X.Edge> cells = new List<X.Edge>();
            List<List<X.Point2D>> cellPolys = new List<List<X.Point2D>>();
            // NaN marks that no elevation has been read yet. The first boundary point of any room
            // sets it.
            double groundZ = double.NaN;
            double maxHalf = 0;
            List<string> skipped = new List<string>();
            foreach (Room r in rooms)
            {
                List<X.Point2D> poly = OutlineOf(doc, r, cells, ref groundZ, ref maxHalf);
                if (poly == null) { skipped.Add(LabelOf(r)); continue; }
                cellPolys.Add(poly);
            }
            // At most five skipped room labels are listed; with 7 skipped, five labels are shown
            // followed by the remaining count, 2.
            if (skipped.Count > 0) worked.Notes.Add(StringTable.lO() + string.Join(StringTable.GetString239(), skipped.Take(5)) + (skipped.Count > 5 ? StringTable.GetString240() + (skipped.Count - 5) : "") + StringTable.lo());
            if (cellPolys.Count == 0) { worked.Error = StringTable.lP(); return worked; }
            if (double.IsNaN(groundZ)) groundZ = 0;
            double off = MmToFt;
            double ext = Math.Max(0, extraMm) * MmToFt;             // желаемый зазор
            int nCells;
            // Rooms that only nearly touch can fail to merge into one piece. If the first union
            // fails but not because it found several pieces, it is retried with each polygon grown
            // by GrowMm, which closes gaps narrower than about twice that.
            List<X.Point2D> wallOut = FootprintOf(cellPolys, 0, out nCells);
            double grow = 0;
            if (wallOut == null && nCells <= 1)
            {
                grow = GrowMm * MmToFt;
                wallOut = FootprintOf(cellPolys, grow, out nCells);
            }
            // A multi-piece footprint is reported with its piece count instead of picking one
            // piece.
            if (nCells > 1)
            {
                worked.Error = StringTable.lp() + nCells + StringTable.lQ();
                return worked;
            }
            // Without any footprint, the fallback passes the points of every room together to X.a,
            // flagged as a rectangle.
            if (wallOut == null)
            {
                List<X.Point2D> stair = X.a(cellPolys.SelectMany(c => c).ToList(), maxHalf + ext);
                Add(worked, stair, groundZ, StringTable.lq(), true);
                if (worked.Candidates.Count == 0) worked.Error = StringTable.lR();
                return worked;
            }
            // Subtracting grow cancels the growth used to close gaps, so the requested gap is
            // measured from the ungrown centreline; e.g. half 0.5 ft, ext 100 mm = 0.328 ft, grow
            // 0.016 ft gives about 0.812 ft. The array has one value per footprint edge, as
            // CreateViaOffset needs.
            double[] half = X.A(wallOut, cells, maxHalf, MatchMm * MmToFt + grow).Select(h => h + ext - grow).ToArray();
            // The check tolerance is widened by grow because the footprint itself may sit up to
            // grow outside the room polygons.
            double off2 = MmToFt + grow;
            List<X.Point2D> bestB = Build(wallOut, half, off);
            if (!Seamless(bestB, wallOut, off2)) bestB = null;
            // When the Revit offset fails or does not pass Seamless, the per-edge offset is
            // retried through X.A instead.
            if (bestB == null)
            {
                bestB = X.A(X.A(wallOut, half, 1e-9), off, StraightMm * MmToFt);
                if (!Seamless(bestB, wallOut, off2)) bestB = null;
            }
            if (bestB != null) Add(worked, bestB, groundZ, null, false);

            // The second candidate uses one uniform distance, the widest wall half plus the gap,
            // on every edge.
            double[] flat = Enumerable.Repeat(maxHalf + ext - grow, wallOut.Count).ToArray();
            List<X.Point2D> rect = Build(wallOut, flat, off);
            if (!Seamless(rect, wallOut, off2)) rect = X.A(X.A(wallOut, flat, 1e-9), off, StraightMm * MmToFt);
            if (Seamless(rect, wallOut, off2)) Add(worked, rect, groundZ, StringTable.lr(), false);
            // The unoffset footprint and the X.a outline are always attempted. Add may still drop
            // them if Make throws.
            Add(worked, wallOut, groundZ, StringTable.lS(), false);
            Add(worked, X.a(wallOut, maxHalf + ext - grow), groundZ, StringTable.lq(), true);
            if (worked.Candidates.Count == 0) worked.Error = StringTable.ls();
            return worked;
        }

        /// <summary>
        /// Any exception from Make is swallowed, so a bad outline is simply missing from
        /// Candidates. Callers check Candidates.Count afterwards.
        /// </summary>
        private static void Add(OutlineResult result, List<X.Point2D> outline, double groundZ, string note, bool isRect)
        {
            try { result.Candidates.Add(Make(outline, groundZ, note, isRect)); } catch { }
        }

        /// <summary>
        /// Returns null when the room has no usable loop. Only the loop with the largest absolute
        /// X.A value among its loops contributes edges to cells and to maxHalf.
        /// </summary>
        private static List<X.Point2D> OutlineOf(Document doc, Room r, List<X.Edge> cells, ref double groundZ, ref double maxHalf)
        {
            IList<IList<BoundarySegment>> loops;
            try { loops = r.GetBoundarySegments(ByWallAxis); }
            catch { return null; }
            if (loops == null || loops.Count == 0) return null;
            List<X.Point2D> best = null;
            List<X.Edge> cand = null;
            double bestArea = 0;
            foreach (IList<BoundarySegment> loop in loops)
            {
                if (loop == null || loop.Count == 0) continue;
                List<X.Point2D> outline = new List<X.Point2D>();
                List<X.Edge> edges = new List<X.Edge>();
                bool ok = true;
                foreach (BoundarySegment seg in loop)
                {
                    Curve curve = null;
                    try { curve = seg.GetCurve(); } catch { }
                    // One unreadable or degenerate segment discards the whole loop, because a gap
                    // would leave the point list open.
                    if (curve == null) { ok = false; break; }
                    List<XYZ> pts = ChordsOf(curve);
                    if (pts.Count < 2) { ok = false; break; }
                    if (double.IsNaN(groundZ)) groundZ = pts[0].Z;
                    double half;
                    X.SegmentInfo kind = HalfOf(doc, seg, out half);
                    // Only the start point of each chord is added to outline. The end equals the
                    // next segment's start, so the loop closes without duplicate points.
                    for (int j = 0; j < pts.Count - 1; j++)
                    {
                        X.Point2D a = new X.Point2D(pts[j].X, pts[j].Y), c = new X.Point2D(pts[j + 1].X, pts[j + 1].Y);
                        outline.Add(a);
                        edges.Add(new X.Edge(a, c, kind, half));
                    }
                }
                if (!ok || outline.Count < 3) continue;
                double area = Math.Abs(X.A(outline));
                if (area <= bestArea) continue;
                bestArea = area; best = outline; cand = edges;
            }
            if (best == null) return null;
            cells.AddRange(cand);
            // Only edges whose kind is Wall raise maxHalf. maxHalf is shared across all rooms, so
            // it ends as the largest value over the whole set.
            foreach (X.Edge e in cand) if (e.Kind == X.SegmentInfo.Wall) maxHalf = Math.Max(maxHalf, e.Half);
            List<X.Point2D> o = X.A(best, MmToFt, StraightMm * MmToFt);
            if (o == null) return null;
            if (X.A(o) < 0) o.Reverse(); // CCW
            return o;
        }

        /// <summary>Точки кривой контура. Для дуги в плане - точки по окружности с ограничением хорды и прогиба,
        /// иначе - равномерная дискретизация с хордой не более MaxChordMm.</summary>
        private static List<XYZ> ChordsOf(Curve curve)
        {
            XYZ a = curve.GetEndPoint(0), b = curve.GetEndPoint(1);
            // A straight line needs only its two end points.
            if (curve is Line) return new List<XYZ> { a, b };
            Arc arc = curve as Arc;
            // The normal's Z close to 1 in magnitude means the arc lies in a horizontal plane, so
            // its plan projection is still a circular arc.
            if (arc != null && Math.Abs(arc.Normal.Z) > 0.999)
            {
                List<XYZ> essLocal = EssentialsOf(arc, a, b);
                if (essLocal != null) return essLocal;
            }
            double len = 0;
            try { len = curve.Length; } catch { }
            // For example, a 2.0 ft curve gives 2.0 / 0.984 = 2.03, rounded up to 3 chords.
            // Revit's own tessellation can raise this, and the cap of 2000 bounds it.
            int n = Math.Max(1, (int)Math.Ceiling(len / (MaxChordMm * MmToFt)));
            try { n = Math.Max(n, curve.Tessellate().Count - 1); } catch { }
            n = Math.Min(n, 2000);
            List<XYZ> pts = new List<XYZ>();
            // The exact end points are reused instead of evaluated, so adjacent curves meet at
            // identical coordinates.
            for (int s = 0; s <= n; s++) pts.Add(s == 0 ? a : (s == n ? b : curve.Evaluate((double)s / n, true)));
            return pts;
        }

        /// <returns>Точки дуги на отметке её начала или null.</returns>
        private static List<XYZ> EssentialsOf(Arc arc, XYZ a, XYZ b)
        {
            XYZ o = arc.Center;
            double r = arc.Radius;
            if (r <= 0) return null;
            double h = X.A(r, MaxChordMm * MmToFt, MaxSagittaMm * MmToFt);
            double th1 = Math.Atan2(a.Y - o.Y, a.X - o.X);
            double th2 = Math.Atan2(b.Y - o.Y, b.X - o.X);
            // The mid-arc angle is passed along with the end angles because two end angles alone
            // cannot tell which of the two arcs between them is meant.
            XYZ m = arc.Evaluate(0.5, true);
            double thm = Math.Atan2(m.Y - o.Y, m.X - o.X);
            List<double> ths = X.A(th1, th2, thm, h);
            List<XYZ> pts = new List<XYZ> { a };
            foreach (double th in ths)
                pts.Add(new XYZ(o.X + r * Math.Cos(th), o.Y + r * Math.Sin(th), a.Z));
            pts.Add(b);
            return pts;
        }

        /// <summary>Валовой контур здания для ЛЮБОГО набора помещений.</summary>
        static List<X.Point2D> FootprintOf(List<List<X.Point2D>> polys, double off, out int n)
        {
            // n stays 0 on early failures, so the caller can tell them apart from a multi-piece
            // result.
            n = 0;
            double eps = MmToFt;
            Solid mask = null;
            List<Solid> leftover = new List<Solid>();
            foreach (List<X.Point2D> poly in polys)
            {
                List<X.Point2D> po = poly;
                if (off > 0)
                {
                    List<X.Point2D> g = X.A(X.A(poly, Enumerable.Repeat(off, poly.Count).ToArray(), 1e-9), eps, StraightMm * MmToFt);
                    if (g != null) po = g;
                }
                Solid c;
                // Each polygon is extruded 1 ft up from elevation zero so that Revit solid
                // booleans can merge them.
                try { c = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { ToCurveLoop(po, 0) }, XYZ.BasisZ, 1.0); }
                catch { return null; }
                if (mask == null) { mask = c; continue; }
                try { mask = BooleanOperationsUtils.ExecuteBooleanOperation(mask, c, BooleanOperationsType.Union); }
                catch { leftover.Add(c); }
            }
            foreach (Solid smell in leftover)
                try { mask = BooleanOperationsUtils.ExecuteBooleanOperation(mask, smell, BooleanOperationsType.Union); }
                catch { return null; }
            if (mask == null || mask.Volume <= 0) return null;
            // If splitting throws, the mask is assumed to be one piece.
            try { n = SolidUtils.SplitVolumes(mask).Count(p => p != null && p.Volume > 0); }
            catch { n = 1; }
            if (n > 1) return null;
            n = 1;
            List<X.Point2D[]> segs = new List<X.Point2D[]>();
            try
            {
                foreach (object f in mask.Faces)
                {
                    PlanarFace pf = f as PlanarFace;
                    // Only downward-facing planar faces are kept, that is, the bottom faces lying
                    // on the extrusion base, so their edges give the plan outline once.
                    if (pf == null || pf.FaceNormal.Z > -0.999) continue;
                    foreach (CurveLoop loop in pf.GetEdgesAsCurveLoops())
                    foreach (Curve cv in loop)
                    {
                        List<XYZ> pts = ChordsOf(cv);
                        for (int i = 0; i < pts.Count - 1; i++) segs.Add(new X.Point2D[] { new X.Point2D(pts[i].X, pts[i].Y), new X.Point2D(pts[i + 1].X, pts[i + 1].Y) });
                    }
                }
            }
            catch { return null; }
            List<X.Point2D> outer = null;
            double best = 0;
            // The collected edges are grouped with a tolerance of half a millimetre. The loop with
            // the largest absolute X.A value is taken as the outer boundary.
            foreach (List<X.Point2D> loop in X.A(segs, eps / 2))
            {
                double ar = Math.Abs(X.A(loop));
                if (ar > best) { best = ar; outer = loop; }
            }
            List<X.Point2D> o = X.A(outer, eps, StraightMm * MmToFt);
            if (o == null) return null;
            if (X.A(o) < 0) o.Reverse();
            return o;
        }

        private static List<X.Point2D> Build(List<X.Point2D> outline, double[] offsets, double tol)
        {
            try
            {
                // Revit offsets each curve by the matching entry of offsets. ToCurveLoop makes one
                // line per point, so offsets must have one entry per outline point. Any failure
                // yields null.
                CurveLoop shifted = CurveLoop.CreateViaOffset(ToCurveLoop(outline, 0), offsets, XYZ.BasisZ);
                List<X.Point2D> pts = new List<X.Point2D>();
                foreach (Curve cv in shifted)
                {
                    List<XYZ> cp = ChordsOf(cv);
                    for (int i = 0; i < cp.Count - 1; i++) pts.Add(new X.Point2D(cp[i].X, cp[i].Y));
                }
                return X.A(pts, tol, StraightMm * MmToFt);
            }
            catch { return null; }
        }

        /// <summary>
        /// A candidate passes only if it has at least three points, the first X.A check is false
        /// and the second, against outline within tol, is true.
        /// </summary>
        private static bool Seamless(List<X.Point2D> candidate, List<X.Point2D> outline, double tol)
        {
            if (candidate == null || candidate.Count < 3) return false;
            if (X.A(candidate, 1e-7)) return false;
            return X.A(candidate, outline, tol);
        }

        private static RoomOutline Make(List<X.Point2D> outline, double z, string note, bool isRect)
        {
            return new RoomOutline
            {
                Loop = ToCurveLoop(outline, z),
                Note = note,
                IsRectangle = isRect,
                Points = outline.Select(p => new XYZ(p.X, p.Y, z)).ToList()
            };
        }

        public static CurveLoop ToCurveLoop(IList<X.Point2D> o, double z)
        {
            CurveLoop loop = new CurveLoop();
            for (int p = 0; p < o.Count; p++)
            {
                // The modulo closes the loop from the last point back to the first.
                // Line.CreateBound throws on points closer than Revit's short-curve tolerance, so
                // callers catch around this.
                X.Point2D a = o[p], b = o[(p + 1) % o.Count];
                loop.Append(Line.CreateBound(new XYZ(a.X, a.Y, z), new XYZ(b.X, b.Y, z)));
            }
            return loop;
        }
    }
}
