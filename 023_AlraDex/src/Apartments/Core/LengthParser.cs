using System;
using System.Globalization;

namespace Apartments.Core
{
    // Helpers for parsing length text and comparing lengths within tolerance.
    public static class LengthParser
    {
        public const double ToleranceMm = 1.0;

        public static bool TryParseLength(string s, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;

            // The unit suffixes are removed and a comma is read as a decimal point, so "1,5 mm"
            // becomes "1.5" once the remaining space is trimmed.
            string t = s.Trim().Replace("mm", string.Empty).Replace("m²", string.Empty).Replace(',', '.').Trim();

            // One leading minus is dropped, so "-500" parses as 500. A second minus makes the text
            // invalid.
            if (t.StartsWith("-", StringComparison.Ordinal)) t = t.Substring(1);

            if (t.Length == 0 || t.StartsWith("-", StringComparison.Ordinal))
                return false;
            if (!double.TryParse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out value))
                return false;
            return !(double.IsNaN(value) || double.IsInfinity(value));
        }

        public static bool IsWithinTolerance(string text, string defValueMm, double lengthMm)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            string t = text.Trim();
            // Text equal to the default value matches without parsing, even when that text is not
            // numeric.
            if (!string.IsNullOrWhiteSpace(defValueMm) && string.Equals(t, defValueMm.Trim(), StringComparison.CurrentCultureIgnoreCase))
                return true;
            double v;
            if (!TryParseLength(t, out v)) return false;
            // The 1e-9 margin lets a difference of exactly 1 mm pass despite rounding, e.g. 1001
            // against 1000.
            return Math.Abs(v - lengthMm) <= ToleranceMm + 1e-9;
        }

    }
}
