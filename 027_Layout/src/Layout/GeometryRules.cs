/*
 * Holds the unit and geometry checks behind the layout tools: parsing typed millimetre values,
 * choosing which input flag blocks a tool, and comparing direction vectors. The helpers keep no
 * state and take plain doubles and Vector3D values, so each answer depends only on its arguments.
 */
using System;
using System.Globalization;
using App.Strings;
using B = Autodesk.Revit.DB.Mechanical;
using C = Autodesk.Revit.DB.Plumbing;
using D = Autodesk.Revit.DB.Electrical;

namespace Layout {

    // Pure decisions the tool relies on, kept out of the Revit API so they can be reasoned about alone.
    public static class GeometryRules {
        /// <summary>
        /// Feet per millimetre, that is 1 / 304.8, since one foot is 304.8 mm.
        /// </summary>
        public const double MmToFeet = 0.0032808398950131233;
        public const double AlreadyToleranceMm = 0.1;

        public static bool TryParseMm(string input, out double result) {
            result = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;
            // Strips the string-table tokens, turns a Unicode minus into '-' and a comma into '.',
            // so "−1,5" parses as -1.5 under the invariant culture.
            var s = input.Trim()
                .Replace(StringTable.GetString88(), "")
                .Replace(StringTable.GetString96(), "")
                .Replace(StringTable.GetString97(), "")
                .Replace('−', '-')
                .Replace(',', '.');

            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                return false;
            // The invariant culture accepts "NaN" and "Infinity" text, so those are turned away
            // here.
            if (double.IsNaN(value) || double.IsInfinity(value))
                return false;
            result = value;
            return true;
        }

        // Why the tool will not run for this tool, or null when it may.
        public static string ValidationMessage(LayoutAction tool,
                                               bool elevationOk, bool pieceOk, bool angleOk) {
            // Only the flag matching the tool is checked; Align and any other tool fall to the
            // elevation case.
            switch (tool) {
                case LayoutAction.Split:
                    return pieceOk ? null : StringTable.GetString98();
                case LayoutAction.Rotate:
                    return angleOk ? null : StringTable.GetString99();
                default:
                    return elevationOk ? null : StringTable.GetString100();
            }
        }

        public static SlopeKind ClassifySlope(double azDeg, double elDeg, double lenMm) {
            if (Math.Abs(azDeg - elDeg) <= MmToFeet)
                return SlopeKind.Level;
            if (!(lenMm < MmToFeet))
                return SlopeKind.Sloped;
            return SlopeKind.Vertical;
        }

        public static bool IsUpward(Vector3D d) {
            var n = d.Normalized();
            // The first component clearly off zero decides the sign, so (0, 0, -1) is downward and
            // so is (0.0005, 0, -1), its X being under the 0.001 cutoff; a zero vector counts as
            // upward.
            if (Math.Abs(n.X) > 0.001) return n.X > 0;
            if (Math.Abs(n.Y) > 0.001) return n.Y > 0;
            return n.Z >= 0;
        }

        public static Vector3D MakeUpward(Vector3D d) {
            var u = d.Normalized();
            return IsUpward(u) ? u : u.Negated();
        }

        public static bool AreAlignedAndOpposed(Vector3D aPoint, Vector3D aDirection, Vector3D bPoint, Vector3D bDirection) {
            var ax = aDirection.Normalized();
            var bx = bDirection.Normalized();
            // A zero direction normalizes to the zero vector, whose length 0 fails this test.
            if (ax.Length < 0.5 || bx.Length < 0.5)
                return false;
            // A dot product at or below -0.999 means the directions point opposite within about
            // 2.6 degrees.
            if (Vector3D.Dot(ax, bx) > -0.999)
                return false;

            var apart = bPoint - aPoint;
            // Coincident points give no line to test, so they are refused; the threshold is one
            // millimetre in feet.
            if (apart.Length < MmToFeet)
                return false;

            // The offset between the points must run along a's axis, so both lie on one line.
            return Math.Abs(Vector3D.Dot(apart.Normalized(), ax)) > 0.999;
        }

        public static double DifferenceMm(double deltaFeet, double allowanceMm) {
            return (deltaFeet - allowanceMm) / MmToFeet;
        }

        public static double AddMmToFeet(double mm, double allowanceMm) {
            return mm * MmToFeet + allowanceMm;
        }

        public static bool IsWithinTolerance(double gapFeet) {
            return Math.Abs(gapFeet) < 0.00032808398950131233; // 0.1 mm in feet
        }
    }
}
