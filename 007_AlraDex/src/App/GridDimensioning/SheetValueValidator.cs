/*
 * Parses numbers typed in sheet millimetres, accepting either a comma or a dot as the decimal
 * separator, and checks them against an inclusive range. ValidateSheetValue returns null for a
 * valid value, or a message built from string-table text and the field name t. The three-argument
 * overload checks against 0 to MaxSheetMm.
 */
using System;
using System.Globalization;
using Resources;

namespace App.GridDimensioning
{
    /// <summary>
    /// Parsing and range checks for numeric values entered in sheet millimetres.
    /// </summary>
    public static class SheetValueValidator
    {
        public const double MaxSheetMm = 500.0;

        public static bool TryParseSheetValue(string s, out double t)
        {
            t = 0.0;
            // Commas become dots before an invariant-culture parse, so "12,5" and "12.5" both give
            // 12.5. "1,234.5" becomes "1.234.5" and fails.
            string value = (s ?? String.Empty).Trim().Replace(',', '.');
            if (value.Length == 0)
            {
                return false;
            }
            double x;
            if (!Double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out x))
            {
                return false;
            }
            // The invariant culture also parses the NaN and infinity symbols, which are rejected
            // here.
            if (Double.IsNaN(x) || Double.IsInfinity(x))
            {
                return false;
            }
            t = x;
            return true;
        }

        /// <summary>Returns null for a valid value, otherwise the user-facing error.</summary>
        public static string ValidateSheetValue(string s, string t, double u, double v, out double w)
        {
            if (!TryParseSheetValue(s, out w))
            {
                // On a parse failure, w is 0. Blank input and unparseable text get different
                // messages.
                string raw = (s ?? String.Empty).Trim();
                if (raw.Length != 0)
                {
                    return StringTable.GetString90() + t + StringTable.GetString263() + raw + StringTable.GetString264();
                }
                return StringTable.GetString90() + t + StringTable.GetString265();
            }
            // Both bounds are inclusive. With 0 to 500, "-1" fails the lower check, "500" passes
            // and "500.1" fails the upper one. A zero minimum gets its own message without a
            // number.
            if (w < u)
            {
                return u == 0
                    ? (StringTable.GetString90() + t + StringTable.GetString268())
                    : (StringTable.GetString90() + t + StringTable.GetString266() + FormatValue(u) + StringTable.GetString267());
            }
            if (w > v)
            {
                return StringTable.GetString90() + t + StringTable.GetString269() + FormatValue(v) + StringTable.GetString267();
            }
            return null;
        }

        public static string ValidateSheetValue(string s, string t, out double u)
        {
            return ValidateSheetValue(s, t, 0.0, MaxSheetMm, out u);
        }

        public static string FormatValue(double s)
        {
            // Display uses the current culture, whereas parsing uses the invariant one.
            return s.ToString(StringTable.GetString270(), CultureInfo.CurrentCulture);
        }
    }
}
