/*
 * Checks numeric form input before Revit work. Text is parsed as an invariant-culture number with
 * a comma accepted as the decimal mark. Each validator returns null on success or a message built
 * from string-table fragments, and JoinNonEmpty puts the messages one per line. Of the limit
 * constants, only the spacing pair is applied in this class.
 */
using System.Collections.Generic;
using System.Globalization;
using Resources;

namespace App.Rebar
{
    /// <summary>Проверка числовых полей форм перед работой в Revit.</summary>
    public static class RebarValidation
    {
        public const double CoverMax = 150;
        public const int BarsMin = 2;
        public const int BarsMax = 20;
        public const double ExtensionMax = 5000;
        public const double SpacingMin = 50;
        public const double SpacingMax = 1000;
        public const double EdgeZoneMax = 10000;

        /// <summary>Число в инвариантном формате; запятая читается как точка.</summary>
        public static bool TryParseNumber(string text, out double value)
        {
            value = 0;
            // "1,5" becomes "1.5" and parses as 1.5, but "1,000.5" becomes "1.000.5" and fails.
            // Empty or whitespace-only text returns false.
            string normalized = (text ?? string.Empty).Trim().Replace(',', '.');
            if (normalized.Length == 0) return false;
            // NumberStyles.Float accepts exponents such as "1e3". NaN and infinity are parseable
            // invariant strings, so they are rejected explicitly.
            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        public static double ParseNumberOrDefault(string text, double fallback)
        {
            double value;
            return TryParseNumber(text, out value) ? value : fallback;
        }

        public static string ValidateRange(string name, string text, double min, double max, out double value)
        {
            // Both bounds are inclusive. On failure, value still holds whatever parsed, or 0.
            if (TryParseNumber(text, out value) && value >= min && value <= max) return null;
            return StringTable.Text232() + name + StringTable.Text233() + Fmt(min) + StringTable.Text234() + Fmt(max) + StringTable.Text112();
        }

        public static string ValidateSpacing(string name, string text, out double value)
        {
            // Zero is accepted besides the range, e.g. 0 and 50 pass and 30 fails.
            if (TryParseNumber(text, out value) && (value == 0 || value >= SpacingMin && value <= SpacingMax)) return null;
            return StringTable.Text232() + name + StringTable.Text235() + Fmt(SpacingMin) + StringTable.Text234() + Fmt(SpacingMax) + StringTable.Text112();
        }

        public static string ValidateInteger(string name, string text, int min, int max, out int value)
        {
            value = 0;
            double number;
            // The number must be integral within 1e-9, e.g. "4.0" and "1e1" give 4 and 10, while
            // "4.5" fails.
            if (TryParseNumber(text, out number) && System.Math.Abs(number - System.Math.Round(number)) < 1e-9 && number >= min && number <= max)
            {
                value = (int)System.Math.Round(number);
                return null;
            }
            return StringTable.Text232() + name + StringTable.Text236() + min.ToString() + StringTable.Text234() + max.ToString() + StringTable.Text112();
        }

        /// <summary>Склеивает ошибки по одной на строку.</summary>
        public static string JoinNonEmpty(IEnumerable<string> errors)
        {
            // Null and empty entries are skipped, and a null sequence gives an empty string.
            var parts = new List<string>();
            if (errors != null)
                foreach (var line in errors)
                    if (!string.IsNullOrEmpty(line)) parts.Add(line);
            return string.Join(System.Environment.NewLine, parts);
        }

        /// <summary>
        /// Limits in messages are formatted in the current culture, whereas input parsing uses the
        /// invariant culture.
        /// </summary>
        private static string Fmt(double v) { return v.ToString(StringTable.Text195(), CultureInfo.CurrentCulture); }
    }
}
