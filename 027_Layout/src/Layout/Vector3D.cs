/*
 * Immutable 3D vector providing the length, subtraction, dot product, normalization and negation
 * that GeometryRules uses for direction checks.
 */
using System;
using A = Autodesk.Revit.DB.Mechanical;
using B = Autodesk.Revit.DB.Plumbing;
using C = Autodesk.Revit.DB;

namespace Layout {

    public struct Vector3D {
        public Vector3D(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double Length { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }

        public static Vector3D operator -(Vector3D a, Vector3D b) {
            return new Vector3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static double Dot(Vector3D a, Vector3D b) {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        public Vector3D Normalized() {
            double l = Length;
            // Near-zero vectors normalize to (0, 0, 0) instead of dividing, so callers test Length
            // afterwards.
            return l < 1e-12 ? new Vector3D(0, 0, 0) : new Vector3D(X / l, Y / l, Z / l);
        }

        public Vector3D Negated() { return new Vector3D(-X, -Y, -Z); }
    }
}
