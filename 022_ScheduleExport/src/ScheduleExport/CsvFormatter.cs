/*
 * Turns cell text into CSV fields. EscapeCell flattens line breaks and asks IsSafeCellText whether
 * the text may stay as it is. Text that fails is rewritten through ToFormulaText or given the BQ
 * prefix, and the field is then wrapped by QuoteIfNeeded. Number-like text is split by ParseNumber
 * into NumberParts, whose rules decide both that check and whether TryParseNumber yields an
 * invariant value and display format. Separators come from a culture, with resource-string
 * fallbacks when it gives nothing usable.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ScheduleExport
{
    public static class CsvFormatter
    {
        /// <summary>
        /// These characters mark text that starts like a formula. They are tested on the raw first
        /// character and again on the first character after leading spaces.
        /// </summary>
        private static bool IsFormulaTrigger(char character) =>
            character == '=' || character == '+' || character == '-' || character == '@' || character == '\t'
            || character == '\r' || character == '\n';

        /// <summary>
        /// Builds the BT resource prefix followed by quoted chunks of at most FormulaTextChunk
        /// characters, joined by '&amp;', with each BL replaced by Bt. It returns null once the
        /// result passes FormulaMax. For example, 300 characters give chunks of 255 and 45.
        /// </summary>
        public static string ToFormulaText(string text)
        {
            text = text ?? string.Empty;
            StringBuilder formula = new StringBuilder(Resources.Strings.BT());
            int position = 0;
            bool first = true;
            // The first flag makes the loop run once even for empty text, so an empty input still
            // yields the prefix and one empty quoted chunk.
            while (first || position < text.Length)
            {
                int length = Math.Min(FormulaTextChunk, text.Length - position);
                // When more text follows and the chunk would end on a high surrogate, the chunk is
                // shortened by one so the surrogate pair moves whole into the next chunk.
                if (length > 1 && position + length < text.Length && char.IsHighSurrogate(text[position + length - 1]))
                {
                    length--;
                }

                if (!first)
                {
                    formula.Append('&');
                }

                formula.Append('"').Append(text.Substring(position, length).Replace(Resources.Strings.BL(), Resources.Strings.Bt())).Append('"');
                position += length;
                first = false;
                if (formula.Length > FormulaMax)
                {
                    return null;
                }
            }

            return formula.ToString();
        }

        /// <summary>
        /// Text is unchanged unless it holds a double quote or the list separator. In that case it
        /// is wrapped in BL with every inner BL replaced by Bt. A null or empty separator only
        /// disables the separator test.
        /// </summary>
        private static string QuoteIfNeeded(string text, string listSeparator)
        {
            if (text.Length == 0)
            {
                return text;
            }

            if (!(text.IndexOf('"') >= 0 || (!string.IsNullOrEmpty(listSeparator)
                                             && !(text.IndexOf(listSeparator, StringComparison.Ordinal) < 0))))
            {
                return text;
            }

            return Resources.Strings.BL() + text.Replace(Resources.Strings.BL(), Resources.Strings.Bt()) + Resources.Strings.BL();
        }

        /// <summary>
        /// Returns null for null, empty or non-matching text. Only plain spaces are trimmed before
        /// matching.
        /// </summary>
        private static NumberParts ParseNumber(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            Match match = NumberShape.Match(text.Trim(' '));
            if (!match.Success)
            {
                return null;
            }

            // Only ASCII digits of the integer group are kept, and Grouped is set whenever
            // anything else was dropped.
            string integerText = match.Groups[2].Value;
            StringBuilder digits = new StringBuilder(integerText.Length);
            foreach (char character in integerText)
            {
                if (character >= '0' && character <= '9')
                {
                    digits.Append(character);
                }
            }

            // Separator defaults to '.' when group 3 did not match. Fraction stays null then, so a
            // missing fraction differs from an empty one.
            return new NumberParts
            {
                Negative = match.Groups[1].Value.Length > 0,
                Integer = digits.ToString(),
                Grouped = digits.Length != integerText.Length,
                Separator = match.Groups[3].Success ? match.Groups[3].Value[0] : '.',
                Fraction = match.Groups[4].Success ? match.Groups[4].Value : null
            };
        }

        /// <summary>
        /// Outputs stay null and the result is false unless the text is an exact number.
        /// </summary>
        public static bool TryParseNumber(string text, out string value, out string format)
        {
            value = null;
            format = null;
            NumberParts parts = ParseNumber(text);
            if (parts == null || !parts.Exact)
            {
                return false;
            }

            // Integer and fraction are rejoined with the U resource string rather than the input's
            // separator, so parsing ignores which separator the source used.
            string invariantText = parts.Integer
                                   + (parts.Fraction != null ? Resources.Strings.U() + parts.Fraction : string.Empty);
            if (!double.TryParse(invariantText, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture,
                    out double number))
            {
                return false;
            }

            // The sign is applied after parsing because the rebuilt text holds only digits and
            // AllowDecimalPoint accepts no sign.
            if (parts.Negative)
            {
                number = -number;
            }

            value = FormatDouble(number);
            // The format keeps the fraction width: a fraction "50" adds U and two zeros after the
            // BN prefix (grouped) or the Bm prefix.
            if (parts.Grouped || parts.TrailingZero)
            {
                format = (parts.Grouped ? Resources.Strings.BN() : Resources.Strings.Bm())
                         + (parts.Fraction != null
                             ? Resources.Strings.U() + new string('0', parts.Fraction.Length)
                             : string.Empty);
            }

            return true;
        }

        /// <summary>
        /// Tries the Bn format at precisions 15, 16, then 17 and returns the first text that parses
        /// back to exactly the same double. It falls back to the BO format.
        /// </summary>
        public static string FormatDouble(double value)
        {
            for (int precision = 15; precision <= 17; precision++)
            {
                string text = value.ToString(
                    Resources.Strings.Bn() + precision.ToString(CultureInfo.InvariantCulture),
                    CultureInfo.InvariantCulture);
                if (double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture) == value)
                {
                    return text;
                }
            }

            return value.ToString(Resources.Strings.BO(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Text that ParseNumber recognises is judged only by the number rules, so the character
        /// checks below never run for it.
        /// </summary>
        public static bool IsSafeCellText(string text, string decimalSeparator)
        {
            if (string.IsNullOrEmpty(text))
            {
                return true;
            }

            NumberParts parts = ParseNumber(text);
            if (parts != null)
            {
                // Number text passes only if it is exact, ungrouped, has no trailing fraction zero
                // and no surrounding spaces, and any fraction uses the given decimal separator.
                return parts.Exact && !parts.Grouped && !parts.TrailingZero && text == text.Trim(' ')
                       && (parts.Fraction == null
                           || string.Equals(parts.Separator.ToString(), decimalSeparator, StringComparison.Ordinal));
            }

            // The raw first character is tested before trimming so a leading tab, CR or LF is
            // caught. TrimStart below removes only spaces and non-breaking spaces.
            if (IsFormulaTrigger(text[0]))
            {
                return false;
            }

            string trimmed = text.TrimStart(' ', '\u00A0');
            if (trimmed.Length == 0)
            {
                return true;
            }

            char first = trimmed[0];
            if (IsFormulaTrigger(first))
            {
                return false;
            }

            // A leading digit in text that did not parse as a number is rejected, as is a first
            // character found in the Bq string.
            if (first >= '0' && first <= '9')
            {
                return false;
            }

            if (Resources.Strings.Bq().IndexOf(first) >= 0)
            {
                return false;
            }

            // The whole trimmed text is compared case-insensitively with four reserved resource
            // words.
            string word = trimmed.Trim();
            foreach (string reserved in new[]
                     {
                         Resources.Strings.BR(), Resources.Strings.Br(), Resources.Strings.BS(), Resources.Strings.Bs()
                     })
            {
                if (string.Equals(word, reserved, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        public static string EscapeCell(string text, string listSeparator, string decimalSeparator)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // Bp becomes the i resource string and CR or LF become spaces before checking, so
            // every later step sees a single line.
            string line = text.Replace(Resources.Strings.Bp(), Resources.Strings.i()).Replace('\n', ' ').Replace('\r', ' ');
            string safe;
            if (IsSafeCellText(line, decimalSeparator))
            {
                safe = line;
            }
            else
            {
                // When ToFormulaText returns null because the result would pass FormulaMax, the
                // line is kept with the BQ prefix instead.
                safe = ToFormulaText(line) ?? Resources.Strings.BQ() + line;
            }

            return QuoteIfNeeded(safe, listSeparator);
        }

        /// <summary>
        /// Falls back to Bo when the culture is null, reading throws, or the separator is empty,
        /// blank, or holds a quote, CR, LF or '='. Such characters would clash with quoting, row
        /// breaks or formula text.
        /// </summary>
        public static string GetListSeparator(CultureInfo culture)
        {
            string separator = null;
            try
            {
                separator = culture != null ? culture.TextInfo.ListSeparator : null;
            }
            catch
            {
            }

            if (string.IsNullOrEmpty(separator) || separator.Trim().Length == 0 || separator.IndexOf('"') >= 0
                || separator.IndexOf('\r') >= 0 || separator.IndexOf('\n') >= 0 || separator.IndexOf('=') >= 0)
            {
                return Resources.Strings.Bo();
            }

            return separator;
        }

        /// <summary>
        /// Falls back to BP when the culture is null, reading throws, or the value is empty.
        /// </summary>
        public static string GetDecimalSeparator(CultureInfo culture)
        {
            string separator = null;
            try
            {
                separator = culture != null ? culture.NumberFormat.NumberDecimalSeparator : null;
            }
            catch
            {
            }

            if (!string.IsNullOrEmpty(separator))
            {
                return separator;
            }

            return Resources.Strings.BP();
        }

        /// <summary>
        /// ParseNumber reads group 1 as the sign, 2 as the integer part, 3 as the separator and 4
        /// as the fraction.
        /// </summary>
        private static readonly Regex NumberShape =
            new Regex(Resources.Strings.BU(), RegexOptions.CultureInvariant);

        /// <summary>
        /// At most this many integer plus fraction digits count as exact: 11 digits pass and 12
        /// fail.
        /// </summary>
        public const int MaxDigits = 11;
        private const int FormulaTextChunk = 255;
        private const int FormulaMax = 8000;

        /// <summary>
        /// Exact rejects a multi-digit integer starting with 0 such as "07", more than MaxDigits
        /// digits, and a negative sign with only zeros.
        /// </summary>
        private sealed class NumberParts
        {
            public bool Negative;
            public string Integer;
            public string Fraction;
            public char Separator;
            public bool Grouped;
            public int Digits => Integer.Length + (Fraction == null ? 0 : Fraction.Length);
            public bool LeadingZero => Integer.Length > 1 && Integer[0] == '0';
            public bool TrailingZero => Fraction != null && Fraction[Fraction.Length - 1] == '0';
            public bool NegativeZero =>
                Negative && Integer.Trim('0').Length == 0 && (Fraction ?? string.Empty).Trim('0').Length == 0;
            public bool Exact => !LeadingZero && Digits <= MaxDigits && !NegativeZero;
        }
    }
}
