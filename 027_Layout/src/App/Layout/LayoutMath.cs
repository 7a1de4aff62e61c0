/*
 * Pure helpers for the layout tools: parsing typed lengths into millimetres, choosing the
 * validation message for the active operation, and feet-based tests on slopes and directions.
 * MmToFeet serves both as the unit factor and as a one-millimetre tolerance in feet, so the slope
 * and alignment checks treat anything under 1 mm as zero.
 */
using System;
using System.Globalization;
using App.Strings;
using Vector3 = Layout.Vector3D;

namespace App.Layout
{
    public static class LayoutMath
    {
        /// <summary>
        /// There are 304.8 mm in a foot, so as a distance this constant is 1 mm expressed in feet.
        /// </summary>
        public const double MmToFeet = 1.0 / 304.8;

        public static bool TryParseLength(string text, out double mm)
        {
            mm = 0;

            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Strips three string-table tokens, maps the Unicode minus to '-' and a decimal comma
            // to '.', so '−1,5' becomes '-1.5' before the invariant parse.
            var body = text.Trim()
                .Replace(StringTable.GetString88(), string.Empty)
                .Replace(StringTable.GetString96(), string.Empty)
                .Replace(StringTable.GetString97(), string.Empty)
                .Replace('−', '-')
                .Replace(',', '.');

            double value;
            if (!double.TryParse(
                    body,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out value))
            {
                return false;
            }

            // NumberStyles.Float accepts the invariant 'NaN' and 'Infinity' symbols, so they are
            // refused here.
            if (double.IsNaN(value)
                || double.IsInfinity(value))
            {
                return false;
            }

            mm = value;
            return true;
        }

        /// <param name="kind">
        /// Действие, с которого вызвали окно.
        /// </param>
        /// <param name="hasElevation">
        /// Высота разобралась.
        /// </param>
        /// <param name="hasPieceMm">
        /// Длина отрезка разобралась и положительна.
        /// </param>
        /// <param name="hasAngle">
        /// Угол разобрался.
        /// </param>
        public static string ValidationMessage(
            TileOperation kind,
            bool hasElevation,
            bool hasPieceMm,
            bool hasAngle)
        {
            // Only the flag for the given operation is checked, and null means the input is
            // usable. Align and any other kind fall to the elevation check.
            switch (kind)
            {
                case TileOperation.Split:
                    return hasPieceMm
                        ? null
                        : StringTable.GetString98();

                case TileOperation.Rotate:
                    return hasAngle
                        ? null
                        : StringTable.GetString99();

                default:
                    return hasElevation
                        ? null
                        : StringTable.GetString100();
            }
        }

        public static SlopeKind ClassifySlope(
            double startZ,
            double endZ,
            double run)
        {
            // Ends within 1 mm of each other count as level whatever the run. For example, Z
            // values of 10.000 and 10.002 ft differ by about 0.6 mm, so the result is Level.
            if (Math.Abs(startZ - endZ) <= MmToFeet)
            {
                return SlopeKind.Level;
            }

            // The negated comparison also sends a NaN run to Sloped, so only a run under 1 mm with
            // differing Z is Vertical.
            if (!(run < MmToFeet))
            {
                return SlopeKind.Sloped;
            }

            return SlopeKind.Vertical;
        }

        public static bool IsForward(Vector3 direction)
        {
            Vector3 unit = direction.Normalized();

            // The first component that is not near zero decides. For (0, -1, 0), X is within
            // 0.001, so Y decides and the result is false.
            if (Math.Abs(unit.X) > 0.001)
            {
                return unit.X > 0;
            }

            if (Math.Abs(unit.Y) > 0.001)
            {
                return unit.Y > 0;
            }

            return unit.Z >= 0;
        }

        public static Vector3 Orient(Vector3 direction)
        {
            Vector3 unit = direction.Normalized();

            return IsForward(unit)
                ? unit
                : unit.Negated();
        }

        public static bool IsAligned(
            Vector3 firstPoint,
            Vector3 firstDirection,
            Vector3 secondPoint,
            Vector3 secondDirection)
        {
            Vector3 first = firstDirection.Normalized();
            Vector3 second = secondDirection.Normalized();

            if (first.Length < 0.5 || second.Length < 0.5)
            {
                return false;
            }

            // Only near-opposite directions pass, meaning a dot of -0.999 or lower; two directions
            // pointing the same way return false.
            if (Vector3.Dot(first, second) > -0.999)
            {
                return false;
            }

            Vector3 offset = secondPoint - firstPoint;
            if (offset.Length < MmToFeet)
            {
                return false;
            }

            // The vector joining the two points must itself run along the first direction, so both
            // points lie on one line.
            return Math.Abs(Vector3.Dot(offset.Normalized(), first)) > 0.999;
        }

        public static double MmDifference(double a, double b)
        {
            // Converts a difference in feet back to millimetres: 0.5 ft gives 152.4.
            return (a - b) / MmToFeet;
        }

        public static double ToFeetWithOffset(double mm, double offset)
        {
            // The offset is added after conversion, so it must already be in feet: 304.8 mm with
            // an offset of 1 gives 2.
            return mm * MmToFeet + offset;
        }
    }
}
