/*
 * Casts vertical rays from sample points of a room to find the lowest surface above it and the
 * highest surface below it, as absolute elevations in feet, without changing the project. Find
 * builds two face intersectors over floors, ceilings, roofs and structural foundations, including
 * those in links, starts every ray 50 mm above the room's base and keeps the nearest hit per
 * direction across all samples. Samples takes the location point and points 200 mm inward from the
 * edge midpoints of the first boundary loop, up to nine points in all. Most failing steps are
 * caught and leave the matching limit null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace AlraDex.RoomFinish.Services
{
    /// <summary>
    /// Finds how high and how low a room really reaches, without changing the
    /// project: rays are cast up and down from points inside the room and the
    /// nearest floor, ceiling, roof or foundation, also in linked models, is
    /// taken as its limit.
    /// </summary>
    public static class RoomStretchFinder
    {
        private const double MmToFeet = 1.0 / 304.8;
        /// <summary>
        /// Rays start 50 mm above the room base, so the floor the room stands on lies below the
        /// start point and is found by the downward ray.
        /// </summary>
        private const double StartOffset = 50.0 / 304.8;
        /// <summary>
        /// Hits farther than 30 m along a ray are discarded by Nearest.
        /// </summary>
        private const double MaxDistance = 30000.0 / 304.8;

        public class Found
        {
            /// <summary>
            /// Top and Bottom are absolute elevations in feet; each is null when no ray in that
            /// direction found a surface.
            /// </summary>
            public double? Top { get; set; }
            public double? Bottom { get; set; }
            /// <summary>True when a linked element is what stopped the room.</summary>
            public bool FromLink { get; set; }
            public bool Any { get { return Top.HasValue || Bottom.HasValue; } }
        }

        /// <summary>Any non-template 3D view the document has.</summary>
        public static View3D AnyThreeD(Document doc)
        {
            if (doc == null) return null;
            try
            {
                // View templates are skipped; the first other 3D view in collector order is
                // returned, or null when there is none or the query throws.
                return new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                    .FirstOrDefault(v => v != null && !v.IsTemplate);
            }
            catch { return null; }
        }

        private static ElementFilter Filter()
        {
            // Only these four categories can stop a ray; walls and other elements are passed
            // through.
            return new LogicalOrFilter(new List<ElementFilter>
            {
                new ElementCategoryFilter(BuiltInCategory.OST_Floors),
                new ElementCategoryFilter(BuiltInCategory.OST_Ceilings),
                new ElementCategoryFilter(BuiltInCategory.OST_Roofs),
                new ElementCategoryFilter(BuiltInCategory.OST_StructuralFoundation)
            });
        }

        /// <summary>
        /// <paramref name="view"/> is the 3D view the rays are cast in; the
        /// <paramref name="room"/> is sampled at its location point and just
        /// inside the middle of its boundary edges.
        /// </summary>
        public static Found Find(Document doc, Room room, View3D view)
        {
            Found found = new Found();
            if (doc == null || room == null || view == null) return found;
            List<XYZ> samples = Samples(room);
            if (samples.Count == 0) return found;

            ReferenceIntersector up, down;
            try
            {
                // One intersector per direction with the same filter; FindReferencesInRevitLinks
                // lets elements in linked models count as hits. If either cannot be built, an
                // empty Found is returned.
                up = new ReferenceIntersector(Filter(), FindReferenceTarget.Face, view) { FindReferencesInRevitLinks = true };
                down = new ReferenceIntersector(Filter(), FindReferenceTarget.Face, view) { FindReferencesInRevitLinks = true };
            }
            catch { return found; }

            Level level = doc.GetElement(room.LevelId) as Level;
            // The room base is the level elevation plus ROOM_LOWER_OFFSET; with no level,
            // elevation 0 is used as the starting point.
            double elevation = level != null ? level.Elevation : 0;
            try
            {
                Parameter baseOffset = room.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET);
                if (baseOffset != null) elevation += baseOffset.AsDouble();
            }
            catch { /* the level's elevation is a good enough guess on its own */ }

            double? top = null, bottom = null;
            bool fromLink = false, lowFromLink = false;
            foreach (XYZ point in samples)
            {
                XYZ start = new XYZ(point.X, point.Y, elevation + StartOffset);
                bool inLink;
                double? above = Nearest(up, start, XYZ.BasisZ, out inLink);
                if (above.HasValue)
                {
                    // Proximity is the distance along the ray, so the hit height is start plus
                    // distance, and the smallest reach over all samples wins. Example: base 10 ft,
                    // start about 10.164 ft, proximity 9 ft gives a reach of 19.164 ft.
                    double reach = start.Z + above.Value;
                    if (!top.HasValue || reach < top.Value) { top = reach; fromLink = inLink; }
                }
                bool linkBelow;
                double? below = Nearest(down, new XYZ(point.X, point.Y, elevation + StartOffset), -XYZ.BasisZ, out linkBelow);
                if (below.HasValue)
                {
                    // Downward the hit height is start minus distance, and the largest reach wins,
                    // which is the nearest surface below.
                    double reach = elevation + StartOffset - below.Value;
                    if (!bottom.HasValue || reach > bottom.Value) { bottom = reach; lowFromLink = linkBelow; }
                }
            }
            found.Top = top;
            found.Bottom = bottom;
            // FromLink follows whichever top and bottom won, not every hit seen along the way.
            found.FromLink = (top.HasValue && fromLink) || (bottom.HasValue && lowFromLink);
            return found;
        }

        private static double? Nearest(ReferenceIntersector intersector, XYZ origin, XYZ direction, out bool inLink)
        {
            inLink = false;
            ReferenceWithContext hit;
            try { hit = intersector.FindNearest(origin, direction); }
            catch { return null; }
            if (hit == null) return null;
            double distance = hit.Proximity;
            // A hit at the ray origin (1e-6 ft or less) or beyond 30 m counts as no hit.
            if (distance <= 1e-6 || distance > MaxDistance) return null;
            try
            {
                Reference reference = hit.GetReference();
                // A reference into a linked model carries a valid LinkedElementId; a failure
                // reading it counts as not linked.
                inLink = reference != null && reference.LinkedElementId != ElementId.InvalidElementId;
            }
            catch { inLink = false; }
            return distance;
        }

        /// <summary>The location of the room and a point just inside the middle of each of its edges.</summary>
        private static List<XYZ> Samples(Room room)
        {
            List<XYZ> points = new List<XYZ>();
            try
            {
                LocationPoint location = room.Location as LocationPoint;
                // The location point is only a sample when the room has one; otherwise the loop
                // centre takes its place below.
                if (location != null && location.Point != null) points.Add(location.Point);
            }
            catch { }
            List<CurveLoop> loops = RoomBoundary.Loops(room);
            if (loops.Count == 0) return points;
            // Only the first boundary loop is sampled; without a loop or a centre, the samples are
            // just the location point, if any.
            CurveLoop loop = loops[0];
            XYZ center = Center(loop);
            if (center == null) return points;
            if (points.Count == 0) points.Add(center);
            foreach (Curve curve in RoomBoundary.Curves(loop))
            {
                XYZ mid;
                try { mid = curve.Evaluate(0.5, true); }
                catch { continue; }
                XYZ inward = center - mid;
                if (inward.GetLength() < 1e-6) continue;
                // Each edge midpoint is moved 200 mm toward the loop centre so the ray starts
                // inside the room; midpoints that coincide with the centre are skipped.
                points.Add(mid + inward.Normalize() * (200.0 / 304.8));
                // The cap of nine keeps the location point plus at most eight edge samples per
                // room.
                if (points.Count >= 9) break;
            }
            return points;
        }

        private static XYZ Center(CurveLoop loop)
        {
            List<XYZ> ends = new List<XYZ>();
            foreach (Curve curve in loop)
            {
                if (curve == null) continue;
                try { ends.Add(curve.GetEndPoint(0)); } catch { }
            }
            if (ends.Count == 0) return null;
            // In a closed loop each curve's start point is a distinct vertex, so this averages the
            // vertices: a square from (0,0) to (10,10) gives (5,5).
            return new XYZ(ends.Average(p => p.X), ends.Average(p => p.Y), ends.Average(p => p.Z));
        }

    }
}
