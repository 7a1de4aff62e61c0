/*
 * Collects the planar faces of an element, which may live in a linked model, and turns them into
 * host-space anchors (reference, origin, unit normal) for work in a plan view. GetElementGeometry
 * chooses which geometry to read. EnumeratePlanarFaces keeps only faces whose reference resolves
 * back to a planar face and maps them through the element's link context. The direction and depth
 * helpers then filter that stream by normal. Other helpers read a plan's level or top-clip
 * elevation, test whether an element's bounding box spans an elevation, and list a wall's inserts.
 * Most Revit API failures are swallowed and turned into null, an empty sequence, a default value
 * or true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace PlanDimensions
{
    internal static class PlanarFaceQueries
    {

        /// <summary>
        /// Non-linked elements go straight to FaceCollector.GetGeometrySafe. Linked elements first
        /// try geometry computed for the view, kept only if it yields at least one planar face.
        /// Otherwise the code falls back to geometry at the view's detail level without the view
        /// itself, and returns null if that also throws.
        /// </summary>
        internal static GeometryElement GetElementGeometry(LinkedElementRef element, Autodesk.Revit.DB.View view)
        {
            if (element == null || view == null)
            {
                return null;
            }

            if (!element.InLink)
            {
                return FaceCollector.GetGeometrySafe(element.Element, view);
            }

            try
            {
                var viewRelativeOptions = new Options
                {
                    ComputeReferences = true,
                    View = view
                };

                var viewRelativeGeometry = element.Element.get_Geometry(viewRelativeOptions);
                if (viewRelativeGeometry != null && FaceCollector.GetPlanarFaces(viewRelativeGeometry).Any())
                {
                    return viewRelativeGeometry;
                }
            }
            catch
            {
                // Continue to current-view geometry.
            }

            try
            {
                // View is not set here, so this geometry is not tied to the host view; only its
                // detail level carries over.
                var currentViewOptions = new Options
                {
                    ComputeReferences = true,
                    DetailLevel = view.DetailLevel
                };

                return element.Element.get_Geometry(currentViewOptions);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// This is a lazy iterator, so nothing runs until it is enumerated. A face is skipped if it
        /// has no reference, if its reference does not resolve in element.Document to a PlanarFace,
        /// if no link reference can be built, or if its normal cannot be transformed and
        /// normalized.
        /// </summary>
        internal static IEnumerable<FaceAnchor> EnumeratePlanarFaces(LinkedElementRef element, Autodesk.Revit.DB.View view)
        {
            if (element == null)
            {
                yield break;
            }

            var document = element.Document;
            var geometry = GetElementGeometry(element, view);

            foreach (var planarFace in FaceCollector.GetPlanarFaces(geometry))
            {
                if (planarFace.Reference == null)
                {
                    continue;
                }

                bool supportedReference;
                try
                {
                    // Resolving the reference back through its element confirms that it names a
                    // planar face and not some other geometry object.
                    var referencedElement = document.GetElement(planarFace.Reference);
                    supportedReference = referencedElement != null
                        && referencedElement.GetGeometryObjectFromReference(planarFace.Reference) is PlanarFace;
                }
                catch
                {
                    supportedReference = false;
                }

                if (!supportedReference)
                {
                    continue;
                }

                var elementReference = element.ToLinkReference(planarFace.Reference);
                if (elementReference == null)
                {
                    continue;
                }

                XYZ normal;
                try
                {
                    normal = element.ToHostVector(planarFace.FaceNormal).Normalize();
                }
                catch
                {
                    continue;
                }

                // Origin and Normal are converted to host coordinates, so anchors from linked and
                // host elements can be compared directly.
                yield return new FaceAnchor
                {
                    Reference = elementReference,
                    Origin = element.ToHostPoint(planarFace.Origin),
                    Normal = normal
                };
            }
        }

        internal static IEnumerable<FaceAnchor> EnumerateFacesAlongDirection(LinkedElementRef element, Autodesk.Revit.DB.View view, XYZ normal)
        {
            // Keeps faces whose normal points the same way as normal, judged by IsAlmostOne on the
            // dot product. Faces pointing the opposite way (dot near -1) are dropped. This assumes
            // normal is a unit vector.
            return EnumeratePlanarFaces(element, view).Where(n => GeometryMath.IsAlmostOne(n.Normal.DotProduct(normal)));
        }

        /// <summary>
        /// Returns the largest signed distance along normal from the point direction to any face
        /// origin whose normal is within dot 0.9999 of normal. Despite its name, direction is
        /// subtracted as a point. For example, with normal (1,0,0), direction (2,0,0) and face
        /// origins at x=5 and x=7, the projections are 3 and 5, so 5 is returned.
        /// </summary>
        internal static double GetMaxDepthAlongNormal(LinkedElementRef element, Autodesk.Revit.DB.View view, XYZ normal, XYZ direction, double defaultValue)
        {
            var max = double.MinValue;

            try
            {
                foreach (var face in EnumeratePlanarFaces(element, view))
                {
                    var dot = face.Normal.DotProduct(normal);
                    if (dot < 0.9999)
                    {
                        continue;
                    }

                    var projection = (face.Origin - direction).DotProduct(normal);
                    if (projection > max)
                    {
                        max = projection;
                    }
                }
            }
            catch
            {
                return defaultValue;
            }

            // max is still double.MinValue only when no face qualified, and then defaultValue is
            // returned.
            return max <= double.MinValue ? defaultValue : max;
        }

        /// <summary>
        /// Keeps X and Y and sets Z to the plan's associated level elevation. When the view is not
        /// a plan or has no level, Z comes from the view origin instead. The point is returned
        /// unchanged on null input or if both lookups fail.
        /// </summary>
        internal static XYZ FlattenToLevelElevation(Autodesk.Revit.DB.View view, XYZ point)
        {
            if (view == null || point == null)
            {
                return point;
            }

            double? elevation = null;
            try
            {
                var level = (view as ViewPlan)?.GenLevel;
                if (level != null)
                {
                    elevation = level.ProjectElevation;
                }
            }
            catch
            {
                // Ignore and fall through.
            }

            if (!elevation.HasValue)
            {
                try
                {
                    elevation = view.Origin.Z;
                }
                catch
                {
                    return point;
                }
            }

            return new XYZ(point.X, point.Y, elevation.Value);
        }

        /// <summary>
        /// Gives the top clip plane's elevation as its level's ProjectElevation plus the plane
        /// offset. Returns null for non-plan views, a missing level or any API failure.
        /// </summary>
        internal static double? GetPlanViewRangeElevation(Autodesk.Revit.DB.View view)
        {
            var planView = view as ViewPlan;
            if (planView == null)
            {
                return null;
            }

            try
            {
                var viewRange = planView.GetViewRange();
                var level = planView.Document.GetElement(viewRange.GetLevelId(PlanViewPlane.TopClipPlane)) as Level;
                if (level == null)
                {
                    return null;
                }

                return level.ProjectElevation + viewRange.GetOffset(PlanViewPlane.TopClipPlane);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true, meaning no filtering, when there is no elevation, the element is null, or
        /// the bounding box is unavailable. The box is read without a view and then converted to
        /// host space.
        /// </summary>
        internal static bool IsWithinElevationBand(LinkedElementRef element, double? elevation)
        {
            if (!elevation.HasValue || element == null)
            {
                return true;
            }

            BoundingBoxXYZ boundingBox;
            try
            {
                boundingBox = element.Element.get_BoundingBox(null);
            }
            catch
            {
                return true;
            }

            if (boundingBox == null)
            {
                return true;
            }

            var min = element.ToHostPoint(boundingBox.Min);
            var max = element.ToHostPoint(boundingBox.Max);
            // The Z values are sorted because the transform may swap Min and Max. For example, a
            // linked box spanning Z 0 to 10 under a +3 offset becomes 3 to 13, and an elevation of
            // 12 is tested against that range.
            return GeometryMath.IsBetween(Math.Min(min.Z, max.Z), Math.Max(min.Z, max.Z), elevation.Value);
        }

        /// <summary>
        /// FindInserts is called to include rectangular openings, exclude shadows, and include
        /// embedded walls and shared embedded inserts. Each id is resolved in the wall's document
        /// and wrapped with WithElement so it keeps the same link context. Ids that fail to resolve
        /// are skipped, and anything that is not a wall yields nothing.
        /// </summary>
        internal static IEnumerable<LinkedElementRef> GetWallInserts(LinkedElementRef element)
        {
            var wall = element?.Element as Wall;
            if (wall == null)
            {
                yield break;
            }

            ICollection<ElementId> insertIds;
            try
            {
                insertIds = wall.FindInserts(true, false, true, true);
            }
            catch
            {
                yield break;
            }

            if (insertIds == null)
            {
                yield break;
            }

            foreach (var insertId in insertIds)
            {
                Autodesk.Revit.DB.Element insertElement;
                try
                {
                    insertElement = element.Document.GetElement(insertId);
                }
                catch
                {
                    continue;
                }

                if (insertElement == null)
                {
                    continue;
                }

                yield return element.WithElement(insertElement);
            }
        }
    }
}
