// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `new Solid(volume, corners, faces)`: the volume is stored as given, the box is the
// box of the corners and of the faces' outlines. Nothing is rebuilt from the faces.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Solid : GeometryObject
    {
        private readonly List<XYZ> _corners;

        public Solid(double volume, IEnumerable<XYZ> corners, params Face[] faces)
        {
            Volume = volume;
            _corners = new List<XYZ>(corners ?? new XYZ[0]);
            Faces = new FaceArray(faces);
        }

        public double Volume { get; }

        public FaceArray Faces { get; }

        internal IEnumerable<XYZ> Points => _corners.Concat(Faces.SelectMany(f => f.Outline));

        public BoundingBoxXYZ GetBoundingBox()
        {
            var points = Points.ToList();
            if (points.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }

        /// <summary>The part of the curve's chord inside the solid's box.</summary>
        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
        {
            BoundingBoxXYZ box = GetBoundingBox();
            XYZ start = curve.GetEndPoint(0);
            XYZ along = curve.GetEndPoint(1) - start;
            double from = 0, to = box == null ? -1 : 1;
            for (int i = 0; i < 3 && box != null; i++)
            {
                if (Math.Abs(along[i]) < 1e-12)
                {
                    if (start[i] < box.Min[i] || start[i] > box.Max[i]) to = -1;
                    continue;
                }

                double a = (box.Min[i] - start[i]) / along[i], b = (box.Max[i] - start[i]) / along[i];
                from = Math.Max(from, Math.Min(a, b));
                to = Math.Min(to, Math.Max(a, b));
            }

            var segments = new List<Curve>();
            if (to - from > 1e-9) segments.Add(Line.CreateBound(start + along * from, start + along * to));
            return new SolidCurveIntersection(segments);
        }

        internal Solid Transformed(Transform transform)
        {
            return new Solid(Volume, _corners.Select(transform.OfPoint), Faces.Select(f => f.Transformed(transform)).ToArray());
        }
    }

    public static class SolidUtils
    {
        public static IList<Solid> SplitVolumes(Solid solid) => new List<Solid> { solid };

        public static Solid CreateTransformed(Solid solid, Transform transform) => solid.Transformed(transform);
    }

    public class SolidCurveIntersectionOptions
    {
    }

    public class SolidCurveIntersection
    {
        private readonly List<Curve> _segments;

        internal SolidCurveIntersection(List<Curve> segments)
        {
            _segments = segments;
        }

        public int SegmentCount => _segments.Count;

        public Curve GetCurveSegment(int index) => _segments[index];
    }
}
