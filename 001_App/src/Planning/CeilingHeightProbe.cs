/*
 * Finds the elevations that cap a Room from above and below by casting vertical rays through Revit
 * geometry. A caller first gets a 3D view with FindView3D and builds one intersector with
 * CreateIntersector, then passes that intersector to ProbeRoom for each room so it can be reused.
 * ProbeRoom builds sample points on the room's probe plane with GetSamplePoints and casts one ray
 * up and one ray down from each point through CastRay. It then reduces the hit elevations with
 * PolygonGeometry.ExtremeClusterValue. Results are absolute elevations in feet, plus a flag saying
 * whether the chosen surfaces lie in a linked model.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using App.WallCutting;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Planning
{
    /// 3D <see cref="ReferenceIntersector"/> whose element filter is restricted to Roof / Ceiling / Floor / StructuralFoundation – the only elements that should be able to cap a Room’s height. Walls, columns, and other room boundaries are intentionally excluded. <c>FindReferencesInRevitLinks = true</c> so roofs/ceilings in Architecture link models are also hit.
    public static class CeilingHeightProbe
    {
        // --- constants --------------------------------------------------------
        private const double MmToFeet = 0.0032808398950131233;
        /// <summary>
        /// Equal to 50 mm; every ray starts this far above the room's base elevation.
        /// </summary>
        private const double StartOffset = 0.16404199475065617;
        /// <summary>
        /// Equal to 30 m; CastRay discards hits farther away than this.
        /// </summary>
        private const double MaxDistance = 98.4251968503937;
        /// <summary>
        /// Equal to 10 mm; hit elevations this close count as one level, both when clustering and
        /// in the link check.
        /// </summary>
        private const double SameLevel = 0.03280839895013123;
        /// <summary>
        /// Equal to 200 mm; the preferred distance each boundary sample is moved inward from its
        /// edge midpoint.
        /// </summary>
        private const double SampleInset = 0.6561679790026247;

        // --- public API -------------------------------------------------------

        /// First non-template 3D view in the document, or null.
        public static View3D FindView3D(Document document)
        {
            if (document == null)
            {
                return null;
            }
            // Any exception from the collector is swallowed and reported as null, the same as
            // finding no view.
            try
            {
                return Enumerable.FirstOrDefault(Enumerable.Cast<View3D>(new FilteredElementCollector(document).OfClass(typeof(View3D))), (View3D view) => (view != null && !((View)view).IsTemplate) ? true : false);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Matches an element that is in any one of the four categories; CreateIntersector uses it
        /// to limit what rays can hit.
        /// </summary>
        private static ElementFilter CreateCategoryFilter()
        {
            return new LogicalOrFilter(new List<ElementFilter>
                {
                    new ElementCategoryFilter(BuiltInCategory.OST_Floors),
                    new ElementCategoryFilter(BuiltInCategory.OST_Ceilings),
                    new ElementCategoryFilter(BuiltInCategory.OST_Roofs),
                    new ElementCategoryFilter(BuiltInCategory.OST_StructuralFoundation)
                });
        }

        /// One <see cref="ReferenceIntersector"/> scoped to a three-dimensional view, filtered to roof / ceiling / floor / structural foundation categories so walls, columns, and other geometry don’t produce spurious hits.
        public static ReferenceIntersector CreateIntersector(View3D view)
        {
            if (view == null)
            {
                return null;
            }
            // If constructing the intersector throws, the result is null, so callers must check it
            // before probing.
            try
            {
                return new ReferenceIntersector(CreateCategoryFilter(), FindReferenceTarget.Face, view)
                {
                    FindReferencesInRevitLinks = true
                };
            }
            catch
            {
                return null;
            }
        }

        /// Workhorse: uses a caller-supplied <see cref="ReferenceIntersector"/>.
        public static CeilingProbeResult ProbeRoom(Document document, Room room, ReferenceIntersector intersector)
        {
            // An empty result (Top and Bottom null, FromLink false) is returned whenever the probe
            // cannot run or finds no sample points.
            CeilingProbeResult result = new CeilingProbeResult();
            if (document == null || room == null || intersector == null)
            {
                return result;
            }
            // A missing level falls back to elevation 0, so the lower offset alone becomes the
            // base.
            Autodesk.Revit.DB.Level level = document.GetElement(room.LevelId) as Autodesk.Revit.DB.Level;
            double baseElevation = ((level != null) ? level.Elevation : 0.0);
            try
            {
                // A failure to read the lower offset is ignored, and the base stays at the level
                // elevation.
                Autodesk.Revit.DB.Parameter parameter = room.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET);
                if (parameter != null)
                {
                    baseElevation += parameter.AsDouble();
                }
            }
            catch
            {
            }
            List<XYZ> samplePoints = GetSamplePoints(room, baseElevation + StartOffset);
            if (samplePoints.Count == 0)
            {
                return result;
            }
            List<KeyValuePair<double, bool>> upHits = new List<KeyValuePair<double, bool>>();
            List<KeyValuePair<double, bool>> downHits = new List<KeyValuePair<double, bool>>();
            foreach (XYZ sample in samplePoints)
            {
                // The room's location point keeps its own Z, so every origin is rebuilt at the
                // common probe height.
                XYZ origin = new XYZ(sample.X, sample.Y, baseElevation + StartOffset);
                double? upDistance = CastRay(intersector, origin, XYZ.BasisZ, out var upFromLink);
                if (upDistance.HasValue)
                {
                    // Hits are stored as absolute elevations with their link flag; e.g. base 10 ft
                    // gives origin 10.164 ft, and an up distance of 8 ft gives 18.164 ft.
                    upHits.Add(new KeyValuePair<double, bool>(origin.Z + upDistance.Value, upFromLink));
                }
                double? downDistance = CastRay(intersector, origin, -XYZ.BasisZ, out var downFromLink);
                if (downDistance.HasValue)
                {
                    downHits.Add(new KeyValuePair<double, bool>(origin.Z - downDistance.Value, downFromLink));
                }
            }
            // Up and down hits each pass their own flag to ExtremeClusterValue, with SameLevel as
            // the cluster width; a direction with no hits gives null.
            result.Top = PolygonGeometry.ExtremeClusterValue(Enumerable.Select(upHits, (KeyValuePair<double, bool> p) => p.Key), SameLevel, true);
            result.Bottom = PolygonGeometry.ExtremeClusterValue(Enumerable.Select(downHits, (KeyValuePair<double, bool> p) => p.Key), SameLevel, false);
            // The link flag reflects only hits near the chosen Top or Bottom, not every linked hit
            // along the rays.
            result.FromLink = AnyFromLink(upHits, result.Top) || AnyFromLink(downHits, result.Bottom);
            return result;
        }

        /// <summary>
        /// True when a chosen value exists and at least one hit within SameLevel of it came from a
        /// link; a null chosen value gives false.
        /// </summary>
        private static bool AnyFromLink(IEnumerable<KeyValuePair<double, bool>> hits, double? chosen)
        {
            return chosen.HasValue && Enumerable.Any(hits, (KeyValuePair<double, bool> p) => p.Value && Math.Abs(p.Key - chosen.Value) <= SameLevel);
        }

        /// Single ray cast; the out flag tells whether the hit lies in a linked model.
        private static double? CastRay(ReferenceIntersector intersector, XYZ origin, XYZ direction, out bool fromLink)
        {
            // The out flag is set before any early return, so every miss reports false.
            fromLink = false;
            ReferenceWithContext referenceWithContext;
            try
            {
                referenceWithContext = intersector.FindNearest(origin, direction);
            }
            catch
            {
                return null;
            }
            if (referenceWithContext == null)
            {
                return null;
            }
            double proximity = referenceWithContext.Proximity;
            // A distance at or near zero, or beyond MaxDistance, counts as no hit.
            if (proximity <= 1E-06 || proximity > MaxDistance)
            {
                return null;
            }
            // The link check cannot discard a hit; if reading the reference fails, the hit is kept
            // and treated as local.
            try
            {
                Reference reference = referenceWithContext.GetReference();
                fromLink = reference != null && reference.LinkedElementId != ElementId.InvalidElementId;
            }
            catch
            {
                fromLink = false;
            }
            return proximity;
        }

        /// <summary>
        /// Builds up to nine probe points. The first is the room's location point, if it has one.
        /// The rest come one per edge of the first boundary loop, each pushed inward from the edge
        /// midpoint and kept only if Revit confirms it lies in the room.
        /// </summary>
        private static List<XYZ> GetSamplePoints(Room room, double elevation)
        {
            List<XYZ> points = new List<XYZ>();
            try
            {
                Autodesk.Revit.DB.LocationPoint locationPoint = ((Element)room).Location as Autodesk.Revit.DB.LocationPoint;
                if (locationPoint != null && locationPoint.Point != null)
                {
                    points.Add(locationPoint.Point);
                }
            }
            catch
            {
            }
            List<CurveLoop> loops = BoundaryGeometry.GetRoomLoops(room);
            if (loops.Count == 0)
            {
                return points;
            }
            // Only the first loop supplies edges, while the vertices of every loop feed the ray
            // test, so inner loops also bound the inset.
            CurveLoop curveLoop = loops[0];
            bool counterClockwise = BoundaryGeometry.IsCounterClockwise(curveLoop);
            List<IList<Vector2D>> loopVertices = Enumerable.ToList(Enumerable.Select(loops, (CurveLoop l) => BoundaryGeometry.GetLoopVertices(l)));
            foreach (Curve curve in BoundaryGeometry.GetLoopCurves(curveLoop))
            {
                XYZ midpoint;
                XYZ tangent;
                try
                {
                    // Curves that cannot be evaluated at their normalized midpoint are skipped.
                    midpoint = curve.Evaluate(0.5, normalized: true);
                    tangent = curve.ComputeDerivatives(0.5, normalized: true).BasisX;
                }
                catch
                {
                    continue;
                }
                if (tangent != null && !(tangent.GetLength() < 1E-09))
                {
                    // The direction into the room comes from the tangent and the loop's winding; a
                    // near-zero result skips this edge.
                    XYZ inward = BoundaryGeometry.InterpolateFlatPoint(midpoint - tangent, midpoint + tangent, counterClockwise);
                    if (!(inward.GetLength() < 1E-09))
                    {
                        // Distance from the midpoint along the inward direction to any loop, with
                        // a 1 mm tolerance; ClampToHalfSpan combines it with SampleInset, and a
                        // non-positive inset skips the edge.
                        double? hitDistance = PolygonGeometry.RayHitDistance(new Vector2D(midpoint.X, midpoint.Y), new Vector2D(inward.X, inward.Y), loopVertices, MmToFeet);
                        double inset = PolygonGeometry.ClampToHalfSpan(SampleInset, hitDistance);
                        if (!(inset <= 0.0))
                        {
                            // The point is placed at the probe elevation, not at the curve's own
                            // Z.
                            XYZ samplePoint = new XYZ(midpoint.X + inward.X * inset, midpoint.Y + inward.Y * inset, elevation);
                            bool inRoom;
                            try
                            {
                                inRoom = ((SpatialElement)room).IsPointInRoom(samplePoint);
                            }
                            catch
                            {
                                inRoom = false;
                            }
                            if (inRoom)
                            {
                                points.Add(samplePoint);
                                // The cap counts the location point too, so at most eight edge
                                // samples are added when a location point exists.
                                if (points.Count >= 9)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return points;
        }

        /// <summary>
        /// Top and Bottom are absolute elevations in feet, each null when no ray in that direction
        /// hit; Any is true if either was found.
        /// </summary>
        public class CeilingProbeResult
        {
            public double? Top { get; set; }

            public double? Bottom { get; set; }

            public bool FromLink { get; set; }

            public bool Any => Top.HasValue || Bottom.HasValue;
        }
    }
}
