// Stand-in for Revit's API: a plain in-memory model, not Revit.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public abstract partial class Curve : GeometryObject
    {
        /// <summary>Every curve here runs between its two end points.</summary>
        public bool IsBound => true;

        public XYZ Evaluate(double parameter, bool normalized) => ComputeDerivatives(parameter, normalized).Origin;

        public abstract XYZ GetEndPoint(int index);

        public abstract double Length { get; }

        /// <summary>The point at the parameter (0..1 when normalized) and, as BasisX, the chord's direction and length.</summary>
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            XYZ start = GetEndPoint(0), chord = GetEndPoint(1) - start;
            return new Transform(Transform.Identity) { Origin = start + chord * (normalized ? parameter : parameter / Length), BasisX = chord };
        }

        public abstract Curve CreateTransformed(Transform transform);

        /// <summary>The points along the curve: a line's two ends.</summary>
        public virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
    }

    /// <summary>A straight segment between two points.</summary>
    public class Line : Curve
    {
        private readonly XYZ _start;
        private readonly XYZ _end;

        private Line(XYZ start, XYZ end)
        {
            _start = start;
            _end = end;
        }

        public XYZ Origin => _start;

        public XYZ Direction => _end.Subtract(_start).Normalize();

        public override double Length => _start.DistanceTo(_end);

        public static Line CreateBound(XYZ start, XYZ end)
        {
            if (start.IsAlmostEqualTo(end, 1e-6))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The points are too close to make a line.");
            }

            return new Line(start, end);
        }

        public override Curve CreateTransformed(Transform transform) => new Line(transform.OfPoint(_start), transform.OfPoint(_end));

        public override XYZ GetEndPoint(int index) => index == 0 ? _start : index == 1 ? _end : throw new Autodesk.Revit.Exceptions.ArgumentException("Index must be 0 or 1.");
    }
}
