// Stand-in for Revit's API: a plain in-memory model, not Revit.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A point or vector in feet.</summary>
    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static readonly XYZ BasisX = new XYZ(1, 0, 0);
        public static readonly XYZ BasisY = new XYZ(0, 1, 0);
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);

        public XYZ()
            : this(0, 0, 0)
        {
        }

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        public double this[int index] => index == 0 ? X : index == 1 ? Y : index == 2 ? Z : throw new Autodesk.Revit.Exceptions.ArgumentException("Index must be 0, 1 or 2.");

        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);

        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);

        public static XYZ operator -(XYZ a) => a.Negate();

        public static XYZ operator *(XYZ a, double value) => a.Multiply(value);

        public static XYZ operator *(double value, XYZ a) => a.Multiply(value);

        public static XYZ operator /(XYZ a, double value) => a.Divide(value);

        public XYZ Add(XYZ other) => new XYZ(X + other.X, Y + other.Y, Z + other.Z);

        public XYZ Subtract(XYZ other) => new XYZ(X - other.X, Y - other.Y, Z - other.Z);

        public XYZ Negate() => new XYZ(-X, -Y, -Z);

        public XYZ Multiply(double value) => new XYZ(X * value, Y * value, Z * value);

        public XYZ Divide(double value) => new XYZ(X / value, Y / value, Z / value);

        public double GetLength() => Math.Sqrt(DotProduct(this));

        public XYZ Normalize()
        {
            double length = GetLength();
            return length < 1e-9 ? Zero : Divide(length);
        }

        public bool IsZeroLength() => GetLength() < 1e-9;

        public double DotProduct(XYZ other) => X * other.X + Y * other.Y + Z * other.Z;

        public XYZ CrossProduct(XYZ other) => new XYZ(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);

        public double DistanceTo(XYZ other) => Subtract(other).GetLength();

        public bool IsAlmostEqualTo(XYZ other) => IsAlmostEqualTo(other, 1e-9);

        public bool IsAlmostEqualTo(XYZ other, double tolerance) => DistanceTo(other) <= tolerance;

        public override string ToString() => FormattableString.Invariant($"({X:0.000000000}, {Y:0.000000000}, {Z:0.000000000})");
    }
}
