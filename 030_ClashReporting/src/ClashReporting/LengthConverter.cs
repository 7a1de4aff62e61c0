/*
 * Maps a length unit name, trimmed and lower-cased, to a fixed number of feet per unit, and
 * derives millimetres per unit from that. Names are compared with StringTable entries in turn, and
 * any unmatched name, including null or blank, is treated as metres.
 */
using Strings;

namespace ClashReporting
{
    /// <summary>Converts a length unit name to feet or millimetres per unit.</summary>
    public static class LengthConverter
    {
        private const double FeetPerMetre = 3.280839895013123;

        /// <summary>Feet per unit; unknown units are taken as metres.</summary>
        public static double FeetPerUnit(string units)
        {
            string unit = (units ?? string.Empty).Trim().ToLowerInvariant();
            if (unit == StringTable.GetString338()) return 0.003280839895013123;
            if (unit == StringTable.GetString340()) return 0.03280839895013123;
            if (unit == StringTable.GetString345()) return FeetPerMetre;
            if (unit == StringTable.GetString341()) return 3280.839895013123;
            if (unit == StringTable.GetString342()) return 3.280839895013123e-06;
            if (unit == StringTable.GetString343()) return 0.08333333333333333;
            if (unit == StringTable.GetString344()) return 1.0;
            if (unit == StringTable.GetString346()) return 3.0;
            if (unit == StringTable.GetString339()) return 5280.0;
            if (unit == StringTable.GetString348()) return 8.333333333333333e-05;
            if (unit == StringTable.GetString347()) return 8.333333333333334e-08;
            return FeetPerMetre;
        }

        /// <summary>
        /// Multiplies by 304.8 millimetres per foot. A unit of 1.0 feet gives 304.8, and an unknown
        /// unit gives 3.280839895013123 × 304.8, about 1000.
        /// </summary>
        public static double MillimetresPerUnit(string units)
        {
            return FeetPerUnit(units) * 304.8;
        }
    }
}
