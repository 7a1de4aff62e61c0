// Stand-in for Revit's API: a plain in-memory model, not Revit.
// A ray cast against the boxes of the elements that pass the filter (`element.BoundingBox`, set
// host-side), in the document and, when asked, in its loaded links: the nearest box face the ray meets.
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Finds the nearest element a ray meets, like Revit's ReferenceIntersector, but it tests each
    /// element's bounding box rather than its geometry faces, so Proximity is the distance to a box
    /// face.
    /// </summary>
    public enum FindReferenceTarget
    {
        Face,
    }

    public class ReferenceWithContext
    {
        private readonly Reference _reference;

        internal ReferenceWithContext(Reference reference, double proximity)
        {
            _reference = reference;
            Proximity = proximity;
        }

        public double Proximity { get; }

        public Reference GetReference() => _reference;
    }

    public class ReferenceIntersector
    {
        private readonly ElementFilter _filter;
        private readonly View3D _view;

        /// <summary>
        /// The target type and the view's visibility are ignored here, so every element that passes
        /// the filter counts; Revit honours the target type and skips elements hidden in the view.
        /// </summary>
        public ReferenceIntersector(ElementFilter filter, FindReferenceTarget targetType, View3D view3d)
        {
            _filter = filter;
            _view = view3d;
        }

        public bool FindReferencesInRevitLinks { get; set; }

        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction)
        {
            XYZ dir = direction.Normalize();
            Document doc = _view.Document;
            var hits = doc.Elements.Where(e => !(e is ElementType) && e.BoundingBox != null && _filter.PassesFilter(e))
                .Select(e => (Reference: new Reference(e), At: Hit(e.BoundingBox, origin, dir))).ToList();
            if (FindReferencesInRevitLinks)
            {
                foreach (RevitLinkInstance link in doc.Elements.OfType<RevitLinkInstance>().Where(l => l.GetLinkDocument() != null))
                {
                    Transform inverse = link.GetTotalTransform().Inverse;
                    XYZ o = inverse.OfPoint(origin), d = inverse.OfVector(dir);
                    hits.AddRange(link.GetLinkDocument().Elements.Where(e => !(e is ElementType) && e.BoundingBox != null && _filter.PassesFilter(e))
                        .Select(e => (Reference: new Reference(e).CreateLinkReference(link), At: Hit(e.BoundingBox, o, d))));
                }
            }

            var nearest = hits.Where(h => h.At.HasValue).OrderBy(h => h.At.Value).FirstOrDefault();
            return nearest.Reference == null ? null : new ReferenceWithContext(nearest.Reference, nearest.At.Value);
        }

        // The distance along the ray to the first face of the box in front of the origin (slab method).
        private static double? Hit(BoundingBoxXYZ box, XYZ origin, XYZ dir)
        {
            double near = double.NegativeInfinity, far = double.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                double o = origin[axis], d = dir[axis], min = box.Min[axis], max = box.Max[axis];
                if (System.Math.Abs(d) < 1e-12)
                {
                    if (o < min || o > max)
                    {
                        return null;
                    }

                    continue;
                }

                double t1 = (min - o) / d, t2 = (max - o) / d;
                near = System.Math.Max(near, System.Math.Min(t1, t2));
                far = System.Math.Min(far, System.Math.Max(t1, t2));
            }

            if (near > far || far <= 0)
            {
                return null;
            }

            return near > 0 ? near : far;
        }
    }
}
