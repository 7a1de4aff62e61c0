/*
 * Builds candidate plan outlines that enclose a set of apartment rooms. Each room's largest
 * boundary loop is read on wall axis lines and turned into straight chords. Each chord is tagged
 * with its source kind and half wall width in a shared source list, while the elevation and the
 * largest wall half width are carried through by reference. The room footprints are joined into
 * one solid whose bottom face gives a single outer loop, and that loop is then offset outwards
 * edge by edge. Candidates are added best first (per-wall offset, widest-wall offset, bare axis
 * loop, rectangle), and any that Revit rejects is silently skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Core.Elements;

namespace AlraDex.Apartments.Services
{
    /// <summary>Contour of all rooms of one apartment: the union of their
    /// boundaries on the wall axis lines, offset outwards by the wall
    /// thickness.</summary>
    public static class ApartmentOutline
    {
        /// <summary>
        /// Center placement puts the boundaries on wall axis lines, so every wall edge must later
        /// be pushed out by half the wall width that KindOf reads.
        /// </summary>
        private static readonly SpatialElementBoundaryOptions ByWallAxis = new SpatialElementBoundaryOptions
        {
            SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Center
        };

        /// <summary>
        /// Revit works in feet: 300 mm is 300 / 304.8 ≈ 0.984 ft.
        /// </summary>
        private const double MmToFt = 1.0 / 304.8;

        /// <summary>
        /// The chord and sagitta limits bound how finely arcs and other curves are split in Chords
        /// and ArcChords.
        /// </summary>
        public const double MaxChordMm = 300.0;
        public const double MaxSagittaMm = 5.0;
        public const double MinEdgeMm = 1.0;
        public const double GrowMm = 5.0;
        /// <summary>
        /// The matching tolerance is passed to MatchHalves, widened by any inflation.
        /// </summary>
        public const double MatchMm = 1.5;
        /// <summary>
        /// The straightness tolerance is passed to every OutlineMath.Clean call.
        /// </summary>
        public const double StraightMm = 0.3;

        /// <summary>
        /// Negative extraMm is clamped to zero, and the extra is added to every offset.
        /// Result.Candidates is ordered from preferred to last resort.
        /// </summary>
        public static OutlineResult Build(Document doc, IList<Room> rooms, double extraMm)
        {
            var result = new OutlineResult();
            if (doc == null || rooms == null || rooms.Count == 0)
            {
                result.Error = "Контур квартиры не найден: нет помещений с площадью.";
                return result;
            }

            // The sources, z and maxHalf lists are filled across all rooms by RoomPolygon. z is
            // taken from the first chord read, and maxHalf is the largest wall half width seen.
            var sources = new List<OutlineMath.Source>();
            var polygons = new List<List<OutlineMath.Pt>>();
            double z = double.NaN;
            double maxHalf = 0;
            var bad = new List<string>();
            foreach (var room in rooms)
            {
                var poly = RoomPolygon(doc, room, sources, ref z, ref maxHalf);
                // A room without a usable boundary is skipped and named in a note rather than
                // failing the whole build.
                if (poly == null) { bad.Add(RoomTitle(room)); continue; }
                polygons.Add(poly);
            }
            // At most five titles are listed, followed by the count of the rest: 7 failed rooms
            // give 5 names and "2".
            if (bad.Count > 0)
                result.Notes.Add("Не получена граница помещений: " + string.Join(", ", bad.Take(5))
                    + (bad.Count > 5 ? " и ещё " + (bad.Count - 5) : string.Empty)
                    + ". Контур построен без них.");
            if (polygons.Count == 0)
            {
                result.Error = "Контур квартиры не найден: у помещений нет границ.";
                return result;
            }
            if (double.IsNaN(z)) z = 0;
            // The extra is converted to feet, so 20 mm becomes ≈ 0.0656 ft. eps is 1 mm, used as
            // the tolerance for cleaning and enclosure.
            double extra = Math.Max(0.0, extraMm) * MmToFt;
            double eps = MmToFt;

            List<OutlineMath.Pt> outline = Union(polygons, 0, out int parts);
            double grown = 0;
            // The inflated retry runs only when the plain union failed without finding several
            // parts; parts is 0 when a Revit call threw.
            if (outline == null && parts <= 1)
            {
                // The boundaries of two rooms can differ by a millimetre;
                // inflating each footprint by 5 mm closes such a gap, and the
                // inflation is taken off the wall offsets again.
                grown = GrowMm * MmToFt;
                outline = Union(polygons, grown, out parts);
            }
            // Rooms that do not touch leave separate solids; such a set is
            // refused rather than enclosed.
            if (parts > 1)
            {
                result.Error = "Помещения квартиры не смежные: контур распадается на части ("
                    + parts + "). Проверьте значение параметра у помещений и их границы.";
                return result;
            }
            // When even the inflated union fails, the fallback is a rectangle around all room
            // vertices, grown by the widest half wall plus the extra.
            if (outline == null)
            {
                var spine = OutlineMath.Rectangle(polygons.SelectMany(p => p).ToList(), maxHalf + extra);
                Add(result, spine, z, "Подрезка по габаритам квартиры: контур квартиры не построился.", rectangle: true);
                if (result.Candidates.Count == 0)
                    result.Error = "Контур квартиры не найден: габариты помещений не читаются.";
                return result;
            }

            // Each half width from MatchHalves is raised by the extra and lowered by the
            // inflation, because an inflated outline already lies that far out. For example, a 200
            // mm wall (half 100 mm) with extra 0 and grown 5 mm gives a 95 mm offset.
            double[] valuesM = OutlineMath.MatchHalves(
                outline, sources, maxHalf, MatchMm * MmToFt + grown)
                .Select(h => h + extra - grown).ToArray();
            // The enclosure check allows the inflation too, since the inflated outline sits up to
            // 5 mm outside the axis loop.
            double accept = eps + grown;

            // Revit's own offset is tried first. If it throws, self-intersects or no longer
            // encloses the outline, OutlineMath.Offset plus Clean is tried instead.
            List<OutlineMath.Pt> built = RevitOffset(outline, valuesM, eps);
            if (!Acceptable(built, outline, accept)) built = null;
            if (built == null)
            {
                built = OutlineMath.Clean(OutlineMath.Offset(outline, valuesM, 1e-9), eps, StraightMm * MmToFt);
                if (!Acceptable(built, outline, accept)) built = null;
            }
            if (built != null) Add(result, built, z, null, rectangle: false);

            // The second candidate uses one uniform offset, the widest wall's half width, for
            // every edge.
            double[] valuesMax = Enumerable.Repeat(maxHalf + extra - grown, outline.Count).ToArray();
            List<OutlineMath.Pt> maxWall = RevitOffset(outline, valuesMax, eps);
            if (!Acceptable(maxWall, outline, accept))
                maxWall = OutlineMath.Clean(OutlineMath.Offset(outline, valuesMax, 1e-9), eps, StraightMm * MmToFt);
            if (Acceptable(maxWall, outline, accept))
                Add(result, maxWall, z, "Подрезка по наибольшей толщине стен: контур с толщиной каждой стены не построился.", rectangle: false);

            // The bare axis loop is kept as the third candidate, with no wall thickness applied.
            Add(result, outline, z, "Подрезка по осям стен: контур с толщиной стен не построился.", rectangle: false);

            // The rectangle is the last candidate; it is built from the axis loop, so the
            // inflation is subtracted here as well.
            Add(result, OutlineMath.Rectangle(outline, maxHalf + extra - grown), z,
                "Подрезка по габаритам квартиры: контур квартиры не построился.", rectangle: true);

            // The error is set only when Add swallowed every candidate.
            if (result.Candidates.Count == 0)
                result.Error = "Контур квартиры не найден: Revit не принял ни один контур.";
            return result;
        }

        private static void Add(OutlineResult result, List<OutlineMath.Pt> polygon, double z,
            string note, bool rectangle)
        {
            // Line.CreateBound inside ToLoop throws on a degenerate edge, and the exception is
            // dropped here.
            try { result.Candidates.Add(Candidate(polygon, z, note, rectangle)); }
            catch { /* a contour Revit rejects leaves the next candidate in line */ }
        }

        /// <summary>The largest boundary loop of a room, in feet, counter-
        /// clockwise. Null when the room has no readable closed boundary.</summary>
        private static List<OutlineMath.Pt> RoomPolygon(Document doc, Room room,
            List<OutlineMath.Source> sources, ref double z, ref double maxHalf)
        {
            IList<IList<BoundarySegment>> loops;
            // A failing boundary query counts as a room without a boundary.
            try { loops = room.GetBoundarySegments(ByWallAxis); }
            catch { return null; }
            if (loops == null || loops.Count == 0) return null;

            List<OutlineMath.Pt> best = null;
            List<OutlineMath.Source> bestSources = null;
            double bestArea = 0;
            foreach (var loop in loops)
            {
                // A single unreadable segment or curve drops its whole loop, not just that
                // segment.
                if (loop == null || loop.Count == 0) continue;
                var points = new List<OutlineMath.Pt>();
                var collected = new List<OutlineMath.Source>();
                bool ok = true;
                foreach (var segment in loop)
                {
                    Curve curve = null;
                    try { curve = segment.GetCurve(); } catch { }
                    if (curve == null) { ok = false; break; }
                    var pts = Chords(curve);
                    if (pts.Count < 2) { ok = false; break; }
                    if (double.IsNaN(z)) z = pts[0].Z;
                    double half;
                    var kind = KindOf(doc, segment, out half);
                    // Only each chord's start becomes a vertex, because its end is the next
                    // chord's start and the loop closes implicitly. Every chord gets its own
                    // Source carrying the segment's kind and half width.
                    for (int i = 0; i < pts.Count - 1; i++)
                    {
                        var a = new OutlineMath.Pt(pts[i].X, pts[i].Y);
                        var b = new OutlineMath.Pt(pts[i + 1].X, pts[i + 1].Y);
                        points.Add(a);
                        collected.Add(new OutlineMath.Source(a, b, kind, half));
                    }
                }
                if (ok && points.Count >= 3)
                {
                    double area = Math.Abs(OutlineMath.SignedArea(points));
                    // The loop with the largest absolute area is kept, so inner loops with smaller
                    // area are ignored.
                    if (area > bestArea) { bestArea = area; best = points; bestSources = collected; }
                }
            }
            if (best == null) return null;

            // Only the chosen loop's sources are shared, and only walls raise maxHalf.
            sources.AddRange(bestSources);
            foreach (var s in bestSources)
                if (s.Kind == OutlineMath.SourceKind.Wall) maxHalf = Math.Max(maxHalf, s.Half);

            // Clean is applied with a 1 mm minimum edge and a 0.3 mm straightness tolerance; a
            // null result makes the room count as failed.
            var cleaned = OutlineMath.Clean(best, MmToFt, StraightMm * MmToFt);
            if (cleaned == null) return null;
            // The orientation is normalised to positive signed area, which is counterclockwise.
            if (OutlineMath.SignedArea(cleaned) < 0) cleaned.Reverse();
            return cleaned;
        }

        private static OutlineMath.SourceKind KindOf(Document doc, BoundarySegment segment, out double half)
        {
            // half stays 0 for every kind except a wall of positive width.
            half = 0;
            try
            {
                ElementId id = segment.ElementId;
                if (id == null || id == ElementId.InvalidElementId) return OutlineMath.SourceKind.Other;
                Element owner = doc.GetElement(id);
                // For a boundary taken from a linked model, ElementId names the link instance and
                // LinkElementId names the element inside the linked document.
                if (owner is RevitLinkInstance link)
                {
                    ElementId linkedId = segment.LinkElementId;
                    Document linkedDoc = link.GetLinkDocument();
                    if (linkedDoc == null || linkedId == null || linkedId == ElementId.InvalidElementId)
                        return OutlineMath.SourceKind.Other;
                    owner = linkedDoc.GetElement(linkedId);
                }
                if (owner is Wall wall)
                {
                    // Curtain walls are classed as Other and get no thickness.
                    if (wall.CurtainGrid != null) return OutlineMath.SourceKind.Other;
                    half = wall.Width / 2.0;
                    // A wall with zero width is treated like a separation line.
                    return half > 0 ? OutlineMath.SourceKind.Wall : OutlineMath.SourceKind.Separator;
                }
                var category = owner?.Category;
                // Room separation lines become Separator; anything else, or any exception, falls
                // through to Other.
                if (category != null && ElementIds.Number(category.Id) == (long)BuiltInCategory.OST_RoomSeparationLines)
                    return OutlineMath.SourceKind.Separator;
            }
            catch { }
            return OutlineMath.SourceKind.Other;
        }

        private static string RoomTitle(Room room)
        {
            try
            {
                string number = room.Number;
                string name = RoomGeometry.NameOf(room);
                // The room number is preferred, and the name is used when the number is blank. The
                // element id text is used if reading either throws.
                return string.IsNullOrWhiteSpace(number) ? name : number;
            }
            catch { return ElementIds.Text(room.Id); }
        }

        /// <summary>A boundary curve as chords in feet: a line as itself, an
        /// arc by the chord and sagitta limit.</summary>
        private static List<XYZ> Chords(Curve curve)
        {
            XYZ p = curve.GetEndPoint(0);
            XYZ q = curve.GetEndPoint(1);
            if (curve is Line) return new List<XYZ> { p, q };
            // Only arcs lying in a horizontal plane (normal within 0.999 of ±Z) get exact arc
            // subdivision; any other curve is sampled by parameter.
            if (curve is Arc arc && Math.Abs(arc.Normal.Z) > 0.999)
            {
                var arcPts = ArcChords(arc, p, q);
                if (arcPts != null) return arcPts;
            }
            double length = 0;
            try { length = curve.Length; } catch { }
            // Chord count example: a 1 m curve is 3.28 ft, and 3.28 / 0.984 ≈ 3.33 rounds up to 4
            // chords. It is then raised to Revit's tessellation count and capped at 2000.
            int n = Math.Max(1, (int)Math.Ceiling(length / (MaxChordMm * MmToFt)));
            try { n = Math.Max(n, curve.Tessellate().Count - 1); } catch { }
            n = Math.Min(n, 2000);
            var pts = new List<XYZ>();
            for (int i = 0; i <= n; i++)
                pts.Add(i == 0 ? p : i == n ? q : curve.Evaluate((double)i / n, true));
            return pts;
        }

        /// <summary>A planar arc split by chord and sagitta limits, its ends
        /// kept exact. Null when the arc has no radius.</summary>
        private static List<XYZ> ArcChords(Arc arc, XYZ start, XYZ end)
        {
            XYZ c = arc.Center;
            double R = arc.Radius;
            if (R <= 0) return null;
            // The angular step is derived from the radius and both limits. The midpoint angle lets
            // ArcAngles tell which way the arc runs between a0 and a1.
            double step = OutlineMath.ArcStep(R, MaxChordMm * MmToFt, MaxSagittaMm * MmToFt);
            double a0 = Math.Atan2(start.Y - c.Y, start.X - c.X);
            double a1 = Math.Atan2(end.Y - c.Y, end.X - c.X);
            XYZ mid = arc.Evaluate(0.5, true);
            double am = Math.Atan2(mid.Y - c.Y, mid.X - c.X);
            var angles = OutlineMath.ArcAngles(a0, a1, am, step);
            var pts = new List<XYZ> { start };
            foreach (double a in angles)
                pts.Add(new XYZ(c.X + R * Math.Cos(a), c.Y + R * Math.Sin(a), start.Z));
            pts.Add(end);
            return pts;
        }

        /// <summary>The union of room plans: every footprint extruded by one
        /// foot and joined into one solid, whose bottom face gives the outer
        /// loop. An inflation removes the millimetre gaps between
        /// boundaries.</summary>
        private static List<OutlineMath.Pt> Union(List<List<OutlineMath.Pt>> polygons, double inflateFt, out int parts)
        {
            parts = 0;
            double eps = MmToFt;
            Solid acc = null;
            var unmerged = new List<Solid>();
            foreach (var polygon in polygons)
            {
                var footprint = polygon;
                // Each footprint edge is offset by the inflation. If the offset or cleanup fails,
                // the uninflated footprint is used.
                if (inflateFt > 0)
                {
                    var grown = OutlineMath.Clean(
                        OutlineMath.Offset(polygon, Enumerable.Repeat(inflateFt, polygon.Count).ToArray(), 1e-9),
                        eps, StraightMm * MmToFt);
                    if (grown != null) footprint = grown;
                }
                Solid piece;
                try
                {
                    // Footprints are extruded 1 ft up from z = 0. A single failed extrusion aborts
                    // the union with parts still 0.
                    piece = GeometryCreationUtilities.CreateExtrusionGeometry(
                        new List<CurveLoop> { AlraDex.Apartments.Services.ApartmentOutline.ToLoop(footprint, 0) },
                        XYZ.BasisZ, 1.0);
                }
                catch { return null; }
                if (acc == null) { acc = piece; continue; }
                // A union that throws is deferred, then retried once after all others, when the
                // accumulated solid may accept it. A second failure aborts.
                try { acc = BooleanOperationsUtils.ExecuteBooleanOperation(acc, piece, BooleanOperationsType.Union); }
                catch { unmerged.Add(piece); }
            }
            foreach (var piece in unmerged)
            {
                try { acc = BooleanOperationsUtils.ExecuteBooleanOperation(acc, piece, BooleanOperationsType.Union); }
                catch { return null; }
            }
            if (acc == null || acc.Volume <= 0) return null;
            // Disjoint lumps are counted. If the split throws, the solid is assumed to be one
            // piece.
            try { parts = SolidUtils.SplitVolumes(acc).Count(s => s != null && s.Volume > 0); }
            catch { parts = 1; }
            if (parts > 1) return null;
            parts = 1;

            var edges = new List<OutlineMath.Pt[]>();
            try
            {
                foreach (Face face in acc.Faces)
                {
                    // Only faces whose normal points straight down are read, which are the bottom
                    // faces at z = 0.
                    if (!(face is PlanarFace pf) || pf.FaceNormal.Z > -0.999) continue;
                    foreach (CurveLoop loop in pf.GetEdgesAsCurveLoops())
                        foreach (Curve curve in loop)
                        {
                            var pts = Chords(curve);
                            for (int i = 0; i < pts.Count - 1; i++)
                                edges.Add(new[]
                                {
                                    new OutlineMath.Pt(pts[i].X, pts[i].Y),
                                    new OutlineMath.Pt(pts[i + 1].X, pts[i + 1].Y)
                                });
                        }
                }
            }
            catch { return null; }

            List<OutlineMath.Pt> outer = null; double best = 0;
            // Edges are chained into loops with a 0.5 mm joining tolerance, and the largest loop
            // is taken as the outer boundary.
            foreach (var loop in OutlineMath.BoundaryLoops(edges, eps / 2))
            {
                double area = Math.Abs(OutlineMath.SignedArea(loop));
                if (area > best) { best = area; outer = loop; }
            }
            var result = OutlineMath.Clean(outer, eps, StraightMm * MmToFt);
            if (result == null) return null;
            if (OutlineMath.SignedArea(result) < 0) result.Reverse();
            return result;
        }

        /// <summary>The outline offset by Revit, each edge by its own value,
        /// read back as chords. Null when Revit rejects the offset.</summary>
        private static List<OutlineMath.Pt> RevitOffset(List<OutlineMath.Pt> outline, double[] offsets, double minEdge)
        {
            try
            {
                // offsets[i] applies to the curve from vertex i to vertex i+1, because ToLoop
                // builds the curves in vertex order. Curved joins Revit creates are turned back
                // into chords.
                var loop = CurveLoop.CreateViaOffset(AlraDex.Apartments.Services.ApartmentOutline.ToLoop(outline, 0), offsets, XYZ.BasisZ);
                var pts = new List<OutlineMath.Pt>();
                foreach (Curve c in loop)
                {
                    var chords = Chords(c);
                    for (int i = 0; i < chords.Count - 1; i++)
                        pts.Add(new OutlineMath.Pt(chords[i].X, chords[i].Y));
                }
                return OutlineMath.Clean(pts, minEdge, StraightMm * MmToFt);
            }
            catch { return null; }
        }

        /// <summary>True when the offset ring is a simple polygon that still
        /// encloses the original.</summary>
        private static bool Acceptable(List<OutlineMath.Pt> offset, List<OutlineMath.Pt> original, double eps)
        {
            // A ring is accepted only if it has at least three vertices, does not cross itself,
            // and encloses the original within eps.
            if (offset == null || offset.Count < 3) return false;
            if (OutlineMath.SelfIntersects(offset, 1e-7)) return false;
            return OutlineMath.Encloses(offset, original, eps);
        }

        private static OutlineCandidate Candidate(List<OutlineMath.Pt> polygon, double z, string note, bool rectangle)
        {
            return new OutlineCandidate
            {
                Loop = AlraDex.Apartments.Services.ApartmentOutline.ToLoop(polygon, z),
                Note = note,
                IsRectangle = rectangle,
                Points = polygon.Select(p => new XYZ(p.X, p.Y, z)).ToList()
            };
        }

        /// <summary>
        /// The last vertex wraps to the first to close the loop. Coincident consecutive points make
        /// CreateBound throw, which callers catch.
        /// </summary>
        public static CurveLoop ToLoop(IList<OutlineMath.Pt> polygon, double z)
        {
            var loop = new CurveLoop();
            for (int i = 0; i < polygon.Count; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % polygon.Count];
                loop.Append(Line.CreateBound(new XYZ(a.X, a.Y, z), new XYZ(b.X, b.Y, z)));
            }
            return loop;
        }
    }
}
