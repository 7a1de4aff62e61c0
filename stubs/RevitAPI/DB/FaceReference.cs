// Stand-in for Revit's API: a plain in-memory model, not Revit.
// With `Options.ComputeReferences`, `get_Geometry` gives each planar face of the element's geometry (its
// instances' too) a reference to that face; `GetGeometryObjectFromReference` hands the face back, and the stable
// representation is the element's unique id and the face's place in its geometry. A face's own frame runs from its
// first outline point along its first side (U) and across it (V).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        private GeometryElement Owned(GeometryElement geometry)
        {
            int index = 0;
            foreach (Face face in Faces(geometry))
            {
                face.Reference ??= new Reference(this) { GeometryObject = face, Index = index };
                index++;
            }

            return geometry;
        }

        private static IEnumerable<Face> Faces(GeometryElement geometry)
        {
            foreach (GeometryObject item in geometry ?? Enumerable.Empty<GeometryObject>())
            {
                if (item is Solid solid) foreach (Face face in solid.Faces) yield return face;
                if (item is GeometryInstance instance) foreach (Face face in Faces(instance.GetInstanceGeometry())) yield return face;
            }
        }

        public GeometryObject GetGeometryObjectFromReference(Reference reference)
        {
            if (reference?.Element != this)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The reference is not of this element.");
            }

            return reference.GeometryObject ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The reference is not to geometry.");
        }
    }

    public partial class Reference
    {
        internal GeometryObject GeometryObject { get; set; }

        internal int Index { get; set; } = -1;

        public string ConvertToStableRepresentation(Document document) =>
            Element.UniqueId + (GeometryObject != null ? ":" + Index : Index >= 0 ? ":plane" + Index : string.Empty);

        /// <summary>Where the reference lies: its face's origin, or its element's location.</summary>
        internal XYZ Position()
        {
            if (GeometryObject is Face face) return face.Origin;
            if (Element is Grid grid) return grid.Curve?.GetEndPoint(0);
            if (Element.Location is LocationPoint point) return point.Point;
            return (Element.Location as LocationCurve)?.Curve.GetEndPoint(0);
        }
    }

    public partial class Document
    {
        public Element GetElement(Reference reference) => reference?.Element != null && GetElement(reference.ElementId) == reference.Element ? reference.Element : null;
    }

    public partial class Options
    {
        public View View { get; set; }
    }

    public abstract partial class Face
    {
        public Reference Reference { get; internal set; }

        public XYZ Origin => Outline[0];

        public XYZ XVector => (Outline[1] - Outline[0]).Normalize();

        public XYZ YVector => Normal.CrossProduct(XVector).Normalize();

        private XYZ Normal => this is PlanarFace planar ? planar.FaceNormal : XYZ.BasisZ;

        public BoundingBoxUV GetBoundingBox()
        {
            List<UV> points = Outline.Select(p => new UV((p - Origin).DotProduct(XVector), (p - Origin).DotProduct(YVector))).ToList();
            return new BoundingBoxUV(points.Min(p => p.U), points.Min(p => p.V), points.Max(p => p.U), points.Max(p => p.V));
        }

        public XYZ Evaluate(UV point) => Origin + XVector * point.U + YVector * point.V;
    }

    public class UV
    {
        public UV(double u, double v)
        {
            U = u;
            V = v;
        }

        public double U { get; }

        public double V { get; }
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV)
        {
            Min = new UV(minU, minV);
            Max = new UV(maxU, maxV);
        }

        public UV Min { get; }

        public UV Max { get; }
    }
}
