/*
 * Gathers door and window instances that have a host, taking them from the current selection or,
 * when none there qualify, from the active view. It also picks a planar face reference on an
 * element: TryPickFace walks the element's view geometry, including nested instance geometry via
 * EnumeratePlanarFaces, and keeps faces whose normal points toward the requested FaceSide. It
 * returns that face's reference plus a point at the face's middle. PlaceOnBothFaces and
 * PlaceOnFace differ only in the FaceSide array they hand to PlaceOnFaces. Most Revit calls are
 * wrapped so an exception yields an empty list or false instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Resources;

namespace App.GridDimensioning
{
    public static partial class PlanFaceTools
    {
        /// <summary>
        /// Equals 1/304.8, because one foot is 304.8 mm.
        /// </summary>
        private const double MmToFeet = 0.0032808398950131233;
        /// <summary>
        /// A face counts as flat when the absolute Z of its normal is within 0.02 of 1. For
        /// example, 0.985 gives 0.015 and is flat, while 0.97 gives 0.03 and is sloped.
        /// </summary>
        private const double FlatTolerance = 0.02;

        #region Public
        // Selected doors and windows that sit in a host; with none selected, those of the active view.
        public static List<Element> GetSelectedOrViewElements(UIDocument uiDocument, out bool fromView)
        {
            // Stays false on every path that returns selection results, including the early return
            // for a missing document.
            fromView = false;
            List<Element> elements = new List<Element>();
            if (uiDocument == null || uiDocument.Document == null)
            {
                return elements;
            }

            Document document = uiDocument.Document;
            // An exception while reading the selection is swallowed; elements added before it stay
            // in the list.
            try
            {
                foreach (ElementId id in uiDocument.Selection.GetElementIds())
                {
                    Element element = document.GetElement(id);
                    if (IsHostedOpening(element))
                    {
                        elements.Add(element);
                    }
                }
            }
            catch
            {
            }

            // A selection holding only non-opening elements ends up empty here and falls through
            // to the view query.
            if (elements.Count > 0)
            {
                return elements;
            }

            // Set before the view query, so it is true even when the active view is null or the
            // query throws and an empty list comes back.
            fromView = true;
            try
            {
                View view = uiDocument.ActiveView;
                if (view == null)
                {
                    return elements;
                }

                // Passing the view id limits the collector to elements in that view; the category
                // filter and the type exclusion leave only door and window instances.
                IEnumerable<Element> collector = new FilteredElementCollector(document, view.Id)
                    .WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory>
                    {
                        BuiltInCategory.OST_Doors,
                        BuiltInCategory.OST_Windows
                    }))
                    .WhereElementIsNotElementType();
                // The category filter does not check for a host, so IsHostedOpening is still
                // needed to drop unhosted instances.
                elements = collector.Where(IsHostedOpening).ToList();
            }
            catch
            {
            }

            return elements;
        }

        // True when the element is a door or window family instance with a host.
        private static bool IsHostedOpening(Element element)
        {
            FamilyInstance instance = element as FamilyInstance;
            // A null element or anything other than a FamilyInstance fails the cast and is
            // rejected, as is an instance without a host.
            if (instance == null || instance.Host == null)
            {
                return false;
            }

            return IsInCategory(element, BuiltInCategory.OST_Doors) || IsInCategory(element, BuiltInCategory.OST_Windows);
        }

        private static bool IsInCategory(Element element, BuiltInCategory category)
        {
            try
            {
                ElementId categoryId = element.Category != null ? element.Category.Id : null;
                // Compares against an ElementId built from the built-in category; any exception
                // while reading the category counts as not in it.
                return categoryId != null && categoryId == new ElementId(category);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Bottom is listed before Top, and that order is passed on to PlaceOnFaces.
        /// </summary>
        public static PlacementReport PlaceOnBothFaces(Document document, View view, IList<Element> elements, double offset)
            => PlaceOnFaces(document, view, elements, new FaceSide[] { FaceSide.Bottom, FaceSide.Top }, offset);

        #endregion

        #region Pick faces XYZ
        /// <summary>
        /// Unlike GetSelectedOrViewElements, keeps every non-null selected element without a
        /// category check and has no view fallback.
        /// </summary>
        public static List<Element> GetSelectedElements(UIDocument uiDocument)
        {
            List<Element> elements = new List<Element>();
            if (uiDocument == null || uiDocument.Document == null)
            {
                return elements;
            }

            Document document = uiDocument.Document;
            try
            {
                foreach (ElementId id in uiDocument.Selection.GetElementIds())
                {
                    Element element = document.GetElement(id);
                    if (element != null)
                    {
                        elements.Add(element);
                    }
                }
            }
            catch
            {
            }

            return elements;
        }
        public static PlacementReport PlaceOnFace(Document document, View view, IList<Element> elements, FaceSide side, double offset)
            => PlaceOnFaces(document, view, elements, new FaceSide[] { side }, offset);

        // Picks the planar face facing the requested side, preferring flat faces, and its mid point.
        private static Boolean TryPickFace(Element host, View view, FaceSide side, out Reference reference, out XYZ point)
        {
            reference = null;
            point = null;
            if (host == null || view == null)
            {
                return false;
            }

            GeometryElement geometry;
            try
            {
                // ComputeReferences is set so that faces carry references, since faces without one
                // are skipped below; setting View returns the geometry as it appears in that view.
                geometry = host.get_Geometry(new Options
                {
                    ComputeReferences = true,
                    View = view
                });
            }
            catch
            {
                return false;
            }

            if (geometry == null)
            {
                return false;
            }

            PlanarFace flatFace = null;
            PlanarFace slopedFace = null;
            foreach (PlanarFace face in EnumeratePlanarFaces(geometry))
            {
                if (face.Reference == null)
                {
                    continue;
                }

                double normalZ;
                try
                {
                    normalZ = face.FaceNormal.Z;
                }
                catch
                {
                    continue;
                }

                // Flips the sign for Bottom so a face pointing down scores positive. A normal Z of
                // -1 gives 1 for Bottom, while a vertical face with Z 0 or a near-vertical one at
                // 0.05 falls at or below 0.1 and is dropped.
                Double facing = side == FaceSide.Top ? normalZ : -normalZ;
                if (facing <= 0.1)
                {
                    continue;
                }

                // OriginZ returns 0 when the origin can't be read, so such a face ranks as if it
                // sat at height 0.
                Double height = OriginZ(face);
                if (Math.Abs(Math.Abs(normalZ) - 1.0) <= FlatTolerance)
                {
                    // Among flat faces, Top keeps the highest origin and Bottom the lowest. Two
                    // flat top faces at Z 3.0 and 3.5 leave the 3.5 face for Top.
                    if (flatFace == null || IsBetter(side, height, OriginZ(flatFace)))
                    {
                        flatFace = face;
                    }
                }
                else if (slopedFace == null || IsBetter(side, height, OriginZ(slopedFace)))
                {
                    slopedFace = face;
                }
            }

            // A sloped face is used only when no flat face qualified.
            PlanarFace chosen = flatFace ?? slopedFace;
            if (chosen == null)
            {
                return false;
            }

            try
            {
                // The chosen reference must resolve back through the host to a PlanarFace;
                // otherwise, or on exception, nothing is returned.
                if (!(host.GetGeometryObjectFromReference(chosen.Reference) is PlanarFace))
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            reference = chosen.Reference;
            try
            {
                BoundingBoxUV box = chosen.GetBoundingBox();
                // Evaluates the centre of the face's UV bounding box. A box from (0,0) to (2,4)
                // gives UV (1,2), which is then mapped to a model point.
                point = chosen.Evaluate((box.Min + box.Max) / 2.0);
            }
            catch
            {
                point = chosen.Origin;
            }

            // At this point the face is accepted, so false comes only from a null point.
            return point != null;
        }
        // True when the candidate top/bottom face origin Z is above/below the current best.
        private static Boolean IsBetter(FaceSide side, Double candidate, Double best) => side == FaceSide.Top ? candidate > best : candidate < best;
        private static Double OriginZ(PlanarFace face)
        {
            try
            {
                return face.Origin.Z;
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// Lazily yields planar faces from solids and recurses into GeometryInstance geometry;
        /// non-planar faces and other geometry objects are ignored, and an instance whose geometry
        /// throws or is null is skipped.
        /// </summary>
        private static IEnumerable<PlanarFace> EnumeratePlanarFaces(GeometryElement geometry)
        {
            foreach (GeometryObject geometryObject in geometry)
            {
                if (geometryObject is Solid solid)
                {
                    foreach (Face face in solid.Faces)
                    {
                        if (face is PlanarFace planarFace)
                        {
                            yield return planarFace;
                        }
                    }
                }
                else if (geometryObject is GeometryInstance instance)
                {
                    GeometryElement instanceGeometry;
                    try
                    {
                        instanceGeometry = instance.GetInstanceGeometry();
                    }
                    catch
                    {
                        continue;
                    }

                    if (instanceGeometry == null)
                    {
                        continue;
                    }

                    foreach (PlanarFace nested in EnumeratePlanarFaces(instanceGeometry))
                    {
                        yield return nested;
                    }
                }
            }
        }
        /// <summary>
        /// A null element and an element without a category both fall back to the same string; a
        /// null element name contributes an empty string.
        /// </summary>
        private static String DescribeElement(Element element)
        {
            if (element == null)
            {
                return StringTable.GetString293();
            }

            return (element.Category != null ? element.Category.Name : StringTable.GetString293()) + StringTable.GetString310() + (element.Name ?? string.Empty) + StringTable.GetString91();
        }

        #endregion
        /// <summary>
        /// Failures is get-only, so each report keeps one list instance that callers append to.
        /// </summary>
        public class PlacementReport
        {
            public int Done { get; set; }
            public int Skipped { get; set; }
            public int Duplicates { get; set; }
            public List<string> Failures { get; } = new List<string>();
        }

        /// <summary>
        /// Only TryPickFace's sign flip and IsBetter's comparison depend on which value is passed.
        /// </summary>
        public enum FaceSide
        {
            Top,
            Bottom
        }
    }
}
