// Stand-in for Revit's API: a plain in-memory model, not Revit.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A circular arc through three points.</summary>
    public class Arc : Curve
    {
        public XYZ Normal { get; set; } = XYZ.BasisZ;

        private readonly XYZ _start;
        private readonly XYZ _end;
        private readonly double _sweep;
        private readonly XYZ _through;

        private Arc(XYZ start, XYZ end, XYZ through)
        {
            _start = start;
            _end = end;
            _through = through;
            XYZ a = start - through, b = end - through, ab = a.CrossProduct(b);
            if (ab.GetLength() < 1e-9)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The points lie on one line.");
            }

            Center = through + (b * a.DotProduct(a) - a * b.DotProduct(b)).CrossProduct(ab) / (2 * ab.DotProduct(ab));
            Radius = start.DistanceTo(Center);
            XYZ u = start - Center, normal = u.CrossProduct(through - Center).Normalize();
            double Angle(XYZ point)
            {
                XYZ v = point - Center;
                double angle = Math.Atan2(normal.DotProduct(u.CrossProduct(v)), u.DotProduct(v));
                return angle < 0 ? angle + 2 * Math.PI : angle;
            }

            _sweep = Angle(end) > Angle(through) ? Angle(end) : 2 * Math.PI - Angle(end);
        }

        public XYZ Center { get; }

        public double Radius { get; }

        public override double Length => Radius * _sweep;

        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc) => new Arc(end0, end1, pointOnArc);

        public override Curve CreateTransformed(Transform transform) => new Arc(transform.OfPoint(_start), transform.OfPoint(_end), transform.OfPoint(_through));

        /// <summary>The two ends and the point the arc was made through.</summary>
        public override System.Collections.Generic.IList<XYZ> Tessellate() => new System.Collections.Generic.List<XYZ> { _start, _through, _end };

        public override XYZ GetEndPoint(int index) => index == 0 ? _start : index == 1 ? _end : throw new Autodesk.Revit.Exceptions.ArgumentException("Index must be 0 or 1.");
    }
}
