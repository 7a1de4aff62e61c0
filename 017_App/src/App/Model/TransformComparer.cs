/*
 * Compares two named 12-number transforms. Names must match ignoring case, the first nine values
 * (axes) within 1e-4, and the last three (origin) within 1 mm expressed in feet.
 */
using System;

namespace App.Model
{
    public static class TransformComparer
    {
        private const double AxisTolerance = 1e-4;
        private const double OriginTolerance = 0.0032808398950131233; // 1 mm in feet

        public static bool IsSameLocation(string nameA, double[] a, string nameB, double[] b)
        {
            if (!string.Equals(nameA, nameB, StringComparison.OrdinalIgnoreCase)) return false;
            // Arrays that are null or not exactly 12 long never match.
            if (a == null || b == null || a.Length != 12 || b.Length != 12) return false;

            for (int i = 0; i < 12; i++)
            {
                // Indexes 0 to 8 are axis components and 9 to 11 are the origin, so an origin
                // shift of 0.5 mm still matches.
                double tolerance = i < 9 ? AxisTolerance : OriginTolerance;
                if (Math.Abs(a[i] - b[i]) > tolerance) return false;
            }

            return true;
        }
    }
}
