using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using la;

namespace Batching;

// Render a Number/Datetime cell value with a number-format code (the styleSheet's
// numFmts + the builtin codes), the way the spreadsheet displays it in the grid.
// Pure value-in, string-out.
public static class ValueFormatter
{
    /// <summary>
    /// This overload always uses the 1900 date system.
    /// </summary>
    public static string Format(double value, string format, global::System.Globalization.CultureInfo culture)
    {
        return FormatSection(value, format, culture, false);
    }

    // Render `value` with number-format code `format` in culture `culture`. The `date1904`
    // flag selects the 1904 date system for datetime formats. Any format-token failure
    // falls back to a culture-aware general number, never a thrown exception.
    public static string FormatSection(double value, string format, global::System.Globalization.CultureInfo culture, bool date1904)
    {
        CultureInfo effective = culture ?? CultureInfo.CurrentCulture; // guard a null provider
        try
        {
            return FormatCore(value, format, effective, date1904);
        }
        catch
        {
            // If the general rendering throws as well, the invariant number text is returned, so
            // this method never throws.
            try { return FormatGeneral(value, effective); }
            catch { return value.ToString(CultureInfo.InvariantCulture); }
        }
    }

    // The builtin format code for a built-in numFmtId. Null when the id has none.
    public static string GetBuiltinCode(int id)
    {
        // Ids missing from the table, such as 5 to 8 or 23 to 36, give null.
        return BuiltinCodes.TryGetValue(id, out string code) ? code : null;
    }

    // Pick the ;-section that applies to the value and render it as a datetime, a
    // scientific number or a plain number. Empty, general, text and fraction sections
    // render with the general format.
    private static string FormatCore(double value, string format, CultureInfo culture, bool date1904)
    {
        if (string.IsNullOrWhiteSpace(format) || IsGeneral(format))
        {
            return FormatGeneral(value, culture);
        }

        List<string> sections = SplitSections(format);
        string section;
        // SplitSections returns at least one section, so sections[0] always exists.
        if (sections.Count <= 2)
        {
            // With one or two sections, zero and positive values share the first section and only
            // a negative picks the second. For -5 under `0;(0)` the second section renders the
            // magnitude as (5).
            section = sections.Count == 2 && value < 0d ? sections[1] : sections[0];
        }
        else
        {
            // With three or more sections, zero takes the third. A fourth section is never chosen
            // for a number.
            section = value > 0d ? sections[0] : value < 0d ? sections[1] : sections[2];
        }

        section = section.Trim();
        if (section.Length == 0 || IsGeneral(section))
        {
            return FormatGeneral(value, culture);
        }

        // Token scans run on the stripped code so that letters inside quotes, escapes or brackets
        // never make a section a date or text format.
        string stripped = StripLiterals(section);
        if (stripped.IndexOf('@') >= 0)
        {
            return FormatGeneral(value, culture);
        }

        if (HasDateTokens(stripped))
        {
            // A negative serial is rendered as its magnitude, and no sign is shown for dates and
            // times.
            return FormatDate(section, Math.Abs(value), culture, date1904);
        }

        // This fraction check must come after the date check, because date codes such as `m/d/yy`
        // also contain `/`.
        if (stripped.IndexOf('/') >= 0)
        {
            return FormatGeneral(value, culture);
        }

        double magnitude = Math.Abs(value);
        // With two or more sections, the chosen section renders the magnitude and supplies any
        // sign itself. Only a single-section code gets the culture's negative sign prefixed, so
        // -1.5 under `0.00` becomes -1.50.
        bool needsSign = sections.Count == 1 && value < 0d; // a single section carries no sign of its own
        string text = TryParseScientific(stripped, out int intDigits, out int fracDigits, out bool showPlus, out int expDigits)
            ? FormatScientific(magnitude, culture, intDigits, fracDigits, showPlus, expDigits)
            : FormatNumber(section, magnitude, culture);
        if (!needsSign)
        {
            return text;
        }

        return culture.NumberFormat.NegativeSign + text;
    }

    // Is this the general format code (the one builtin id 0 maps to)?
    private static bool IsGeneral(string format)
    {
        // The comparison trims and ignores case, so a padded or differently cased copy of the id 0
        // code still counts.
        return string.Equals(format.Trim(), Messages.CQ(), StringComparison.OrdinalIgnoreCase);
    }

    // Split the whole code on every unquoted/unescaped `;`, preserving literal empty
    // sections, so a format with a quoted empty segment (`0.00;"neg";""`)
    // sees three sections rather than two.
    private static List<string> SplitSections(string format)
    {
        List<string> sections = new List<string>();
        StringBuilder current = new StringBuilder();
        int pos = 0;
        while (pos < format.Length)
        {
            char ch = format[pos];
            if (ch == '"')
            {
                int close = format.IndexOf('"', pos + 1); // quoted run is verbatim, `;` inside it is data
                // An unterminated quote or bracket ends the splitting, and the rest of the code,
                // `;` included, stays in the current section.
                if (close < 0) { current.Append(format, pos, format.Length - pos); break; } // unterminated: keep rest literal
                current.Append(format, pos, close - pos + 1);
                pos = close + 1;
            }
            else if (ch == '\\' && pos + 1 < format.Length)
            {
                // `\;` stays inside its section instead of splitting it. A backslash as the last
                // character falls through and is appended as plain text.
                current.Append(ch).Append(format[pos + 1]); // backslash escape keeps both chars together
                pos += 2;
            }
            else if (ch == '[')
            {
                int bracketEnd = format.IndexOf(']', pos + 1);
                if (bracketEnd < 0) { current.Append(format, pos, format.Length - pos); break; } // unterminated
                current.Append(format, pos, bracketEnd - pos + 1); // copy `[...]` verbatim so the bracket content never splits
                pos = bracketEnd + 1;
            }
            else if (ch == ';')
            {
                sections.Add(current.ToString());
                current.Clear();
                pos++;
            }
            else
            {
                current.Append(ch);
                pos++;
            }
        }

        // The final section is always added. A code with no `;` gives one section, and a trailing
        // `;` gives an empty last section, which renders as general.
        sections.Add(current.ToString());
        return sections;
    }

    // Remove quoted, bracketed, and backslash-escaped segments so the token scans only
    // see real format tokens.
    private static string StripLiterals(string format)
    {
        StringBuilder result = new StringBuilder(format.Length);
        int pos = 0;
        while (pos < format.Length)
        {
            char ch = format[pos];
            if (ch == '"')
            {
                int close = format.IndexOf('"', pos + 1);
                // An unterminated quote or bracket drops everything after it.
                pos = close < 0 ? format.Length : close + 1;
            }
            else if (ch == '[')
            {
                int bracketEnd = format.IndexOf(']', pos + 1);
                pos = bracketEnd < 0 ? format.Length : bracketEnd + 1;
            }
            else if (ch == '\\')
            {
                // A lone trailing backslash moves past the end and ends the loop.
                pos += 2;
            }
            else
            {
                result.Append(ch);
                pos++;
            }
        }

        return result.ToString();
    }

    // Is this a datetime format? Any y/m/d/h/s in the stripped code makes it one.
    private static bool HasDateTokens(string format)
    {
        string text = format;
        for (int index = 0; index < text.Length; index++)
        {
            char ch = text[index];
            // Only these letters count, and `E` is not among them, so a scientific code is never
            // taken for a date.
            if (ch == 'd' || ch == 'D' || ch == 'm' || ch == 'M'
                || ch == 'y' || ch == 'Y' || ch == 'h' || ch == 'H'
                || ch == 's' || ch == 'S')
            {
                return true;
            }
        }

        return false;
    }

    // The general rendering for a format-less number (and the fallback when a format
    // code is unreadable): exponent form for magnitudes in [1e11, 1e15), otherwise the
    // plain form, with the culture's decimal/negative symbols.
    private static string FormatGeneral(double value, CultureInfo culture)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        double magnitude = Math.Abs(value);
        // The magnitude picks the range, so -2e11 and 2e11 use the same form.
        string invariant = value.ToString(magnitude >= 1e11 && magnitude < 1e15 ? Messages.CR() : Messages.Cq(), CultureInfo.InvariantCulture);
        StringBuilder result = new StringBuilder(invariant.Length + 2);
        string text = invariant;
        // Every `.` and `-` in the invariant text is swapped for the culture's symbol, including a
        // minus inside an exponent.
        for (int index = 0; index < text.Length; index++)
        {
            char ch = text[index];
            if (ch == '.')
            {
                result.Append(culture.NumberFormat.NumberDecimalSeparator);
            }
            else if (ch == '-')
            {
                result.Append(culture.NumberFormat.NegativeSign);
            }
            else
            {
                result.Append(ch);
            }
        }

        return result.ToString();
    }

    // Tokenize the number portion of a (section-selected) format. Quoted runs and
    // single-character escapes become literal text; `*x` / `_x` fill and padding are
    // dropped; `[...]` modifiers are dropped. `0` `#` `?` are the digit placeholders.
    // A `%` directive means the value must be scaled by 100 before formatting.
    private static List<FormatToken> TokenizeNumber(string format, out bool percent)
    {
        List<FormatToken> tokens = new List<FormatToken>();
        percent = false;
        int pos = 0;
        while (pos < format.Length)
        {
            char ch = format[pos];
            switch (ch)
            {
                case '"':
                    int close = format.IndexOf('"', pos + 1);
                    if (close < 0)
                    {
                        // Malformed pieces throw here. FormatSection catches the exception and
                        // falls back to the general rendering.
                        throw new FormatException(Messages.Cr()); // unterminated quote inside a number format
                    }

                    // An empty quoted pair adds no token.
                    if (close > pos + 1)
                    {
                        tokens.Add(new FormatToken { Kind = NumberTokenKind.Lit, Text = format.Substring(pos + 1, close - pos - 1) });
                    }

                    pos = close + 1;
                    break;
                case '\\':
                    if (pos + 1 >= format.Length)
                    {
                        throw new FormatException(Messages.CS()); // lone trailing backslash
                    }

                    tokens.Add(new FormatToken { Kind = NumberTokenKind.Lit, Text = format[pos + 1].ToString() });
                    pos += 2;
                    break;
                case '*':
                case '_':
                    if (pos + 1 >= format.Length)
                    {
                        throw new FormatException(Messages.Cs()); // lone fill/pad leader
                    }

                    pos += 2; // fill/pad character is not displayed
                    break;
                case '[':
                    int bracketEnd = format.IndexOf(']', pos + 1);
                    if (bracketEnd < 0)
                    {
                        throw new FormatException(Messages.CT()); // unterminated bracket
                    }

                    pos = bracketEnd + 1; // bracketed modifier/currency changes styling/culture, not the digits
                    break;
                case '0':
                    tokens.Add(new FormatToken { Kind = NumberTokenKind.Zero });
                    pos++;
                    break;
                case '#':
                    tokens.Add(new FormatToken { Kind = NumberTokenKind.Hash });
                    pos++;
                    break;
                case '?':
                    tokens.Add(new FormatToken { Kind = NumberTokenKind.Question });
                    pos++;
                    break;
                case '.':
                    tokens.Add(new FormatToken { Kind = NumberTokenKind.Dot });
                    pos++;
                    break;
                case ',':
                    tokens.Add(new FormatToken { Kind = NumberTokenKind.Comma });
                    pos++;
                    break;
                case '%':
                    // Any number of `%` signs scale the value by 100 only once, since the flag is
                    // a single bool.
                    tokens.Add(new FormatToken { Kind = NumberTokenKind.Lit, Text = Messages.Ct() });
                    percent = true;
                    pos++;
                    break;
                default:
                    tokens.Add(new FormatToken { Kind = NumberTokenKind.Lit, Text = ch.ToString() });
                    pos++;
                    break;
            }
        }

        return tokens;
    }

    // Insert `separator` thousands separators from the right of the integer part `digits`
    // (digit string only, no sign). Runs of three digits or fewer get no separator.
    private static string GroupDigits(string digits, string separator)
    {
        int length = digits.Length;
        if (length <= 3)
        {
            return digits;
        }

        StringBuilder result = new StringBuilder(length + length / 3);
        // The leading group holds the leftover digits. 1234567 gives head 1 and 1,234,567, while
        // 123456 gives head 3 and 123,456.
        int head = length % 3 == 0 ? 3 : length % 3;
        result.Append(digits, 0, head);
        for (int index = head; index < length; index += 3)
        {
            result.Append(separator);
            result.Append(digits, index, 3);
        }

        return result.ToString();
    }

    // Substitute the tokenized number format `format` with the absolute value `value`,
    // rounded to the number of fractional placeholders. The integer part is grouped
    // when a comma stands before the decimal point.
    private static string FormatNumber(string format, double value, global::System.Globalization.CultureInfo culture)
    {
        bool percent;
        List<FormatToken> tokens = TokenizeNumber(format, out percent);
        // Every placeholder after the first `.` is fractional, even with literals between them.
        // fracMandatory records, per fractional position, whether that placeholder was a `0`.
        int dotIndex = tokens.FindIndex(token => token.Kind == NumberTokenKind.Dot);
        int fracCount = 0;
        List<bool> fracMandatory = new List<bool>();
        if (dotIndex >= 0)
        {
            for (int index = dotIndex + 1; index < tokens.Count; index++)
            {
                NumberTokenKind kind = tokens[index].Kind;
                if (kind == NumberTokenKind.Zero || kind == NumberTokenKind.Hash || kind == NumberTokenKind.Question)
                {
                    fracCount++;
                    fracMandatory.Add(kind == NumberTokenKind.Zero);
                }
            }
        }

        int intEnd = dotIndex >= 0 ? dotIndex : tokens.Count;
        int minIntDigits = 0;
        bool group = false;
        for (int index = 0; index < intEnd; index++)
        {
            if (tokens[index].Kind == NumberTokenKind.Zero)
            {
                minIntDigits++;
            }
            else if (tokens[index].Kind == NumberTokenKind.Comma)
            {
                // A comma anywhere before the point turns grouping on, wherever it stands.
                group = true;
            }
        }

        string rounded = RoundToString(value, percent, fracCount);
        string intPart;
        string fracPart;
        int point = rounded.IndexOf('.');
        if (point >= 0)
        {
            intPart = rounded.Substring(0, point);
            fracPart = rounded.Substring(point + 1);
        }
        else
        {
            intPart = rounded;
            fracPart = string.Empty;
        }

        // Left-pad the integer digits with zeros to the declared minimum (e.g. `0000` -> 0001).
        intPart = intPart.PadLeft(minIntDigits, '0');
        // Only a code with no `0` before the point may drop the integer part entirely.
        if (minIntDigits == 0 && intPart == Messages.CU())
        {
            intPart = string.Empty;
        }

        if (group && intPart.Length > 0)
        {
            intPart = GroupDigits(intPart, culture.NumberFormat.NumberGroupSeparator);
        }

        // Trim trailing zeros only at optional fractional positions, never at mandatory ones.
        int keep = fracPart.Length;
        // Trimming runs from the right and stops at the first mandatory position or non-zero
        // digit. Under `0.0#`, 1.5 rounds to 1.50; the second place is optional and zero, so 1.5
        // is shown.
        for (; keep > 0 && !fracMandatory[keep - 1] && fracPart[keep - 1] == '0'; keep--)
        {
        }

        fracPart = fracPart.Substring(0, keep);
        StringBuilder result = new StringBuilder();
        bool afterDot = false;
        bool intWritten = false;
        int fracPos = 0;
        foreach (FormatToken token in tokens)
        {
            switch (token.Kind)
            {
                case NumberTokenKind.Lit:
                    result.Append(token.Text);
                    break;
                case NumberTokenKind.Dot:
                    afterDot = true;
                    // The separator appears only when a fractional digit survives, so `0.##` with
                    // 3 shows 3 with no trailing separator.
                    if (fracPart.Length > 0)
                    {
                        result.Append(culture.NumberFormat.NumberDecimalSeparator);
                    }

                    break;
                case NumberTokenKind.Zero:
                case NumberTokenKind.Hash:
                case NumberTokenKind.Question:
                    if (!afterDot)
                    {
                        if (!intWritten)
                        {
                            result.Append(intPart); // integer part emitted once, at the first digit placeholder
                            intWritten = true;
                        }
                    }
                    else if (fracPos < fracPart.Length)
                    {
                        result.Append(fracPart[fracPos]);
                        fracPos++;
                    }
                    else
                    {
                        fracPos++; // exhausted -> omit
                    }

                    break;
                case NumberTokenKind.Comma:
                    break; // structural separator already consumed by the grouping decision
            }
        }

        return result.ToString();
    }

    // Round (after x100 for '%') to a fixed-point invariant string with `decimals`
    // decimal places. Decimal arithmetic where it fits, double otherwise.
    private static string RoundToString(double value, bool percent, int decimals)
    {
        string pattern = Messages.Cu() + decimals.ToString(CultureInfo.InvariantCulture);
        // The decimal path needs a scale of at most 28 and a value that still fits after the x100
        // percent scaling: 7.9e26 times 100 stays under the decimal maximum of about 7.9e28. NaN,
        // infinities and larger values take the double path.
        if (decimals <= 28 && !double.IsNaN(value) && !double.IsInfinity(value) && value < 7.9e+26)
        {
            decimal exact = (decimal)value;
            if (percent)
            {
                exact *= 100m;
            }

            // Midpoints round away from zero, not to even. 0.125 at two places gives 0.13, and 2.5
            // at none gives 3.
            return decimal.Round(exact, decimals, MidpointRounding.AwayFromZero).ToString(pattern, CultureInfo.InvariantCulture);
        }

        // Math.Round on a double accepts at most 15 digits, hence the cap.
        double approx = Math.Round(percent ? value * 100d : value, Math.Min(decimals, 15), MidpointRounding.AwayFromZero);
        return approx.ToString(pattern, CultureInfo.InvariantCulture);
    }

    // Detect `E+0..` / `E-0..` in a stripped number-format code. The `E` must be followed
    // by a sign and at least one `0`; otherwise it is ordinary text and this returns false.
    //
    // Returns the digit counts before/after the mantissa decimal point, the sign form
    // (true = always emit a sign on the exponent; false = only on negative exponents),
    // and the minimum exponent digit count.
    private static bool TryParseScientific(string format, out int intDigits, out int fracDigits, out bool showPlus, out int expDigits)
    {
        intDigits = 0;
        fracDigits = 0;
        expDigits = 0;
        showPlus = true;
        int ePos = -1;
        char sign = '+';
        for (int index = 0; index < format.Length - 1; index++)
        {
            char ch = format[index];
            if ((ch == 'E' || ch == 'e') && (format[index + 1] == '+' || format[index + 1] == '-'))
            {
                ePos = index;
                sign = format[index + 1];
                break;
            }
        }

        if (ePos < 0)
        {
            return false;
        }

        // A `-` after the `E` shows a sign only on negative exponents, while a `+` shows one
        // always.
        showPlus = sign == '+';
        int pos = ePos + 2;
        while (pos < format.Length && format[pos] == '0')
        {
            expDigits++;
            pos++;
        }

        if (expDigits == 0)
        {
            return false;
        }

        int point = format.IndexOf('.');
        // Only `0` and `#` before the `E` are counted, so `?` and literals add no mantissa digits.
        for (int index = 0; index < ePos; index++)
        {
            char ch = format[index];
            if (ch == '0' || ch == '#')
            {
                if (point >= 0 && index > point)
                {
                    fracDigits++;
                }
                else
                {
                    intDigits++;
                }
            }
        }

        if (intDigits == 0)
        {
            // A mantissa with no integer placeholders still emits one integer digit.
            intDigits = 1;
        }

        return true;
    }

    // Scientific notation: pick an exponent that is a multiple of `intDigits` (the
    // declared integer-placeholder count), scale the mantissa to `fracDigits` decimals,
    // then emit mantissa + exponent marker + sign + zero-padded exponent digits.
    // The value is non-negative; the caller adds any sign.
    private static string FormatScientific(double value, global::System.Globalization.CultureInfo culture, int intDigits, int fracDigits, bool showPlus, int expDigits)
    {
        // Log10 of zero is negative infinity, so zero skips the exponent search and gets a fixed
        // all-zero form with at least one exponent digit.
        if (value == 0d)
        {
            string zeroMantissa = fracDigits > 0
                ? Messages.CU() + culture.NumberFormat.NumberDecimalSeparator + new string('0', fracDigits)
                : Messages.CU();
            string zeroExponent = new string('0', Math.Max(expDigits, 1));
            return zeroMantissa + Messages.CV() + (showPlus ? Messages.CW() : Messages.Cv()) + zeroExponent;
        }

        int exponent;
        string mantissaText;
        // Decimal arithmetic is used when at most 20 fractional places are asked for and the value
        // decomposes. Otherwise the double path below repeats the same steps with Log10 and Pow.
        if (fracDigits <= 20 && TryDecompose(value, out decimal mantissa, out int baseExponent))
        {
            // Shifting by intDigits - 1 leaves room for the declared number of integer digits in
            // the mantissa. With one integer placeholder this is the decomposed exponent itself.
            exponent = baseExponent - (intDigits - 1);
            if (intDigits > 1)
            {
                // C# `%` keeps the dividend's sign, so adding `intDigits` and taking `%` again
                // gives a step in [0, intDigits). For exponent -4 and three integer placeholders,
                // -4 % 3 is -1, the step is 2, and the exponent becomes -6, a multiple of 3.
                exponent -= ((exponent % intDigits) + intDigits) % intDigits;
            }

            decimal scaled = decimal.Round(mantissa * PowerOfTen(baseExponent - exponent), fracDigits, MidpointRounding.AwayFromZero);
            // This check catches a rounding carry and also an exponent aligned too low. For 9.96
            // under `0.0E+00` the mantissa rounds to 10.0, so the exponent moves to 1 and the
            // mantissa becomes 1.0. For 12345 under `##0.0E+0` alignment gives exponent 0 and
            // mantissa 12345, so the exponent moves to 3 and the text is 12.3E+3.
            if (scaled >= PowerOfTen(intDigits))
            {
                exponent += intDigits;
                scaled = decimal.Round(mantissa * PowerOfTen(baseExponent - exponent), fracDigits, MidpointRounding.AwayFromZero);
            }

            mantissaText = scaled.ToString(Messages.Cu() + fracDigits.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }
        else
        {
            exponent = (int)Math.Floor(Math.Log10(value));
            exponent -= intDigits - 1;
            if (intDigits > 1)
            {
                exponent -= ((exponent % intDigits) + intDigits) % intDigits;
            }

            // Math.Round on a double accepts at most 15 digits, hence the cap.
            double scaled = Math.Round(value / Math.Pow(10d, exponent), Math.Min(fracDigits, 15), MidpointRounding.AwayFromZero);
            double limit = Math.Pow(10d, intDigits);
            if (scaled >= limit)
            {
                exponent += intDigits;
                scaled = Math.Round(value / Math.Pow(10d, exponent), Math.Min(fracDigits, 15), MidpointRounding.AwayFromZero);
            }

            mantissaText = scaled.ToString(Messages.Cu() + fracDigits.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        mantissaText = mantissaText.Replace(Messages.g(), culture.NumberFormat.NumberDecimalSeparator);
        string exponentSign = exponent < 0
            ? culture.NumberFormat.NegativeSign
            : showPlus ? Messages.CW() : Messages.Cv();
        string exponentText = Math.Abs(exponent).ToString(CultureInfo.InvariantCulture).PadLeft(expDigits, '0');
        return mantissaText + Messages.CV() + exponentSign + exponentText;
    }

    // Decompose a positive double into (mantissa, exponent) so that
    // mantissa * 10^exponent == value with 1 <= mantissa < 10, via the invariant
    // exponent rendering. False for non-positive or infinite values or a parse failure.
    private static bool TryDecompose(double value, out decimal mantissa, out int exponent)
    {
        mantissa = 0m;
        exponent = 0;
        if (!(value > 0d) || double.IsInfinity(value))
        {
            return false;
        }

        string text = value.ToString(Messages.Cw(), CultureInfo.InvariantCulture);
        int ePos = text.IndexOf('E');
        if (ePos < 0)
        {
            return false;
        }

        // The exponent part carries its own sign, so leading-sign parsing is needed for values
        // below 1.
        return decimal.TryParse(
                text.Substring(0, ePos),
                NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out mantissa)
            && int.TryParse(
                text.Substring(ePos + 1),
                NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture,
                out exponent);
    }

    // 10m ^ n by repeated decimal multiplication/division (no rounding through double).
    private static decimal PowerOfTen(int power)
    {
        decimal result = decimal.One;
        if (power >= 0)
        {
            for (int index = 0; index < power; index++)
            {
                result *= 10m;
            }
        }
        else
        {
            for (int index = 0; index < -power; index++)
            {
                result /= 10m;
            }
        }

        return result;
    }

    // Tokenize a datetime format code into ordered chunks. Quoted runs become literal
    // text; `\c` becomes a literal char; `*c` / `_c` fill/pad directives drop their fill
    // char; `[...]` brackets become elapsed-time tokens (`[h]`/`[mm]`/`[ss]`) or are
    // dropped; date/time atoms are runs; `AM/PM` / `A/P` are atomic. A `.` after a
    // second run that is followed by `0`s is the fractional-second atom.
    private static List<DateToken> TokenizeDate(string format)
    {
        List<DateToken> tokens = new List<DateToken>();
        int pos = 0;
        while (pos < format.Length)
        {
            char ch = format[pos];
            if (ch == '"')
            {
                int close = format.IndexOf('"', pos + 1);
                if (close < 0)
                {
                    throw new FormatException(Messages.CX());
                }

                if (close > pos + 1)
                {
                    tokens.Add(new DateToken { Kind = DateTokenKind.Lit, Text = format.Substring(pos + 1, close - pos - 1) });
                }

                pos = close + 1;
            }
            else if (ch == '\\')
            {
                if (pos + 1 >= format.Length)
                {
                    throw new FormatException(Messages.Cx());
                }

                tokens.Add(new DateToken { Kind = DateTokenKind.Lit, Text = format[pos + 1].ToString() });
                pos += 2;
            }
            else if (ch == '_' || ch == '*')
            {
                if (pos + 1 >= format.Length)
                {
                    throw new FormatException(Messages.CY());
                }

                pos += 2; // skip the directive and the fill/pad character after it
            }
            else if (ch == '[')
            {
                int bracketEnd = format.IndexOf(']', pos + 1);
                if (bracketEnd < 0)
                {
                    throw new FormatException(Messages.Cy());
                }

                DateTokenKind elapsedKind;
                int elapsedCount;
                // A bracket that is not elapsed time adds no token, so it leaves nothing in the
                // output.
                if (TryParseElapsedBracket(format.Substring(pos + 1, bracketEnd - pos - 1), out elapsedKind, out elapsedCount))
                {
                    tokens.Add(new DateToken { Kind = elapsedKind, Count = elapsedCount });
                }

                pos = bracketEnd + 1;
            }
            else if (TryMatchAmPm(format, pos, out int markerLength))
            {
                tokens.Add(new DateToken { Kind = DateTokenKind.AmPm });
                pos += markerLength;
            }
            else if (Messages.CZ().IndexOf(ch) >= 0)
            {
                // consume a date or time atom character run
                char atom = char.ToLowerInvariant(ch);
                int end = pos;
                // Runs match case-insensitively. `yyyy` is one Year token with count 4, and `Mmm`
                // is one Month token with count 3.
                while (end < format.Length && char.ToLowerInvariant(format[end]) == atom)
                {
                    end++;
                }

                int runLength = end - pos;
                DateTokenKind kind = atom == 'd' ? DateTokenKind.Day : atom == 'm' ? DateTokenKind.Month : atom == 'y' ? DateTokenKind.Year : atom == 'h' ? DateTokenKind.Hour : atom == 's' ? DateTokenKind.Second : DateTokenKind.Lit;
                tokens.Add(new DateToken { Kind = kind, Count = runLength });
                pos = end;
            }
            else if (ch == '.' && tokens.Count > 0 && tokens[tokens.Count - 1].Kind == DateTokenKind.Second)
            {
                // fractional seconds: `.` must be followed by at least one `0`
                int next = pos + 1;
                int zeros = 0;
                while (next < format.Length && format[next] == '0')
                {
                    zeros++;
                    next++;
                }

                if (zeros > 0)
                {
                    tokens.Add(new DateToken { Kind = DateTokenKind.FracSecond, Count = zeros });
                    pos = next;
                }
                else
                {
                    tokens.Add(new DateToken { Kind = DateTokenKind.Lit, Text = Messages.g() });
                    pos++;
                }
            }
            else
            {
                tokens.Add(new DateToken { Kind = DateTokenKind.Lit, Text = ch.ToString() });
                pos++;
            }
        }

        return tokens;
    }

    // Classify the content of a `[...]` bracket. True -> an elapsed-time token (kind and
    // run length in the out values); false -> the bracket (colour, locale, currency or
    // calendar directive) contributes no token.
    private static bool TryParseElapsedBracket(string content, out DateTokenKind kind, out int count)
    {
        kind = DateTokenKind.Lit;
        count = 0;
        if (string.IsNullOrEmpty(content))
        {
            return false;
        }

        char first = char.ToLowerInvariant(content[0]);
        if (first == 'h' || first == 'm' || first == 's')
        {
            string text = content;
            for (int index = 0; index < text.Length; index++)
            {
                if (char.ToLowerInvariant(text[index]) != first)
                {
                    return false;
                }
            }

            // The whole content must repeat one letter. `[hh]` is elapsed hours with count 2,
            // while `[hm]` gives no token.
            count = content.Length;
            kind = first == 'h' ? DateTokenKind.ElapsedHour : first == 'm' ? DateTokenKind.ElapsedMinute : DateTokenKind.ElapsedSecond;
            return true;
        }

        return false;
    }

    // Recognise an `AM/PM` or `A/P` marker at format index `start`, ignoring case.
    private static bool TryMatchAmPm(string format, int start, out int length)
    {
        length = 0;
        if (start + 5 <= format.Length && string.Compare(format, start, Messages.Cz(), 0, 5, StringComparison.OrdinalIgnoreCase) == 0)
        {
            length = 5;
            return true;
        }

        if (start + 3 <= format.Length && string.Compare(format, start, Messages.cA(), 0, 3, StringComparison.OrdinalIgnoreCase) == 0)
        {
            length = 3;
            return true;
        }

        return false;
    }

    // Month/minute disambiguation: a month atom whose nearest non-literal predecessor is
    // an hour atom, or whose nearest non-literal successor is a second atom, is read as
    // minutes.
    private static void ResolveMinutes(List<DateToken> tokens)
    {
        for (int index = 0; index < tokens.Count; index++)
        {
            if (tokens[index].Kind != DateTokenKind.Month)
            {
                continue;
            }

            bool afterHour = false;
            for (int back = index - 1; back >= 0; back--)
            {
                // Literal tokens are skipped, so separators such as `:` don't break the link. In
                // `h:mm` the run follows an hour and becomes minutes, and in `mm:ss` it precedes
                // seconds, while `mmm d` stays a month.
                if (tokens[back].Kind != DateTokenKind.Lit)
                {
                    afterHour = tokens[back].Kind == DateTokenKind.Hour || tokens[back].Kind == DateTokenKind.ElapsedHour;
                    break;
                }
            }

            bool beforeSecond = false;
            if (!afterHour)
            {
                for (int ahead = index + 1; ahead < tokens.Count; ahead++)
                {
                    if (tokens[ahead].Kind != DateTokenKind.Lit)
                    {
                        beforeSecond = tokens[ahead].Kind == DateTokenKind.Second || tokens[ahead].Kind == DateTokenKind.ElapsedSecond;
                        break;
                    }
                }
            }

            if (afterHour || beforeSecond)
            {
                // DateToken is a struct and the list indexer returns a copy, so the changed token
                // must be written back.
                DateToken token = tokens[index];
                token.Kind = DateTokenKind.Minute;
                tokens[index] = token;
            }
        }
    }

    // Emit a literal segment single-quoted so it passes through a .NET custom DateTime
    // format as literal text.
    private static void AppendQuotedLiteral(StringBuilder builder, string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        builder.Append('\'').Append(text.Replace(Messages.ca(), Messages.cB())).Append('\'');
    }

    // Serial -> DateTime in the 1900 or 1904 date system. Negative serials are clamped
    // to 0; serials below 60 are shifted by a day to account for the fictitious
    // 1900-02-29 of the 1900 system.
    private static DateTime FromSerialDate(double serial, bool date1904)
    {
        if (serial < 0)
        {
            serial = 0; // clamp negative serials at 0
        }

        // The serial is rounded to whole milliseconds before being added, so 0.5 becomes
        // 43,200,000 ms, which is noon.
        double milliseconds = Math.Round(serial * 86400000d, MidpointRounding.AwayFromZero);
        if (date1904)
        {
            return Epoch1904.AddMilliseconds(milliseconds);
        }

        DateTime date = Epoch1900.AddMilliseconds(milliseconds);
        // After this shift, serials 59 and 60 land on the same calendar day, because serial 60 has
        // no DateTime of its own. Fractional serials such as 59.5 are shifted too.
        if (serial < 60d)
        {
            date = date.AddDays(1);
        }

        return date;
    }

    // DateTime -> serial (the inverse of FromSerialDate).
    internal static double ToSerialDate(DateTime date, bool date1904)
    {
        if (date1904)
        {
            return (date - Epoch1904).TotalDays;
        }

        double days = (date - Epoch1900).TotalDays;
        // A date 2 days after Epoch1900 gives serial 1, and one 61 days after gives 61, which
        // matches FromSerialDate. Epoch1900 itself gives -1.
        return days < 61d ? days - 1d : days; // dates before 1900-03-01 sit one day lower
    }

    // Does a number-format code read as a datetime format? Only its first section counts,
    // quoted, bracketed and escaped parts are ignored, and a malformed code is never a
    // date format.
    internal static bool LooksLikeDateFormat(string format)
    {
        if (string.IsNullOrWhiteSpace(format) || IsGeneral(format))
        {
            return false;
        }

        try
        {
            string section = SplitSections(format)[0].Trim();
            return section.Length > 0 && !IsGeneral(section) && HasDateTokens(StripLiterals(section));
        }
        catch
        {
            return false; // a malformed format never makes a value look like a date
        }
    }

    // Parse an ISO-8601 datetime string into its serial via ToSerialDate.
    // Accepts a date or date-time ("YYYY-MM-DD[THH:MM:SS]") or a time of day
    // ("HH:MM[:SS]", optionally prefixed by `T`). Returns false for anything else and for
    // dates before the first serial.
    internal static bool TryParseDateValue(string text, bool date1904, out double serial, out bool hasDate, out bool hasTime)
    {
        serial = 0;
        hasDate = false;
        hasTime = false;
        string trimmed = (text ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }

        // A leading `T` or a `:` at index 2 selects time-only parsing, so a time needs a two-digit
        // hour, as in 09:30.
        if (trimmed[0] == 'T' || (trimmed.Length >= 3 && trimmed[2] == ':'))
        {
            // Only a time within one day is accepted. Its serial is the fraction of a day, so
            // 12:00 gives 0.5.
            if (!TimeSpan.TryParse(trimmed.TrimStart('T'), CultureInfo.InvariantCulture, out TimeSpan time) || time < TimeSpan.Zero || time >= TimeSpan.FromDays(1))
            {
                return false;
            }

            serial = time.TotalDays;
            hasTime = true;
            return true;
        }

        // A `-` at index 4 requires a four-digit year before any date parse is tried.
        if (trimmed.Length < 10 || trimmed[4] != '-')
        {
            return false;
        }

        if (!DateTime.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime date))
        {
            return false;
        }

        serial = ToSerialDate(date, date1904);
        // Dates at or before Epoch1900 in the 1900 system, or before Epoch1904 in the 1904 system,
        // give negative serials and are rejected.
        if (serial < 0)
        {
            return false;
        }

        hasDate = true;
        // hasTime is false when the time part is midnight, so an explicit `T00:00:00` is treated
        // like a date alone.
        hasTime = date.TimeOfDay != TimeSpan.Zero;
        return true;
    }

    // Render a serial without a format code: a time-only value with the culture's long
    // time pattern, a date or date-time with a fixed ISO-style pattern.
    internal static string FormatTime(double serial, bool hasDate, bool hasTime, global::System.Globalization.CultureInfo culture, bool date1904)
    {
        CultureInfo effective = culture ?? CultureInfo.CurrentCulture; // guard a null provider
        DateTime date = FromSerialDate(serial, date1904);
        if (!hasDate)
        {
            return date.ToString(effective.DateTimeFormat.LongTimePattern, effective);
        }

        return date.ToString(hasTime ? Messages.cC() : Messages.cb(), effective);
    }

    // Render a datetime serial with a datetime format code. Formats with elapsed-time
    // tokens go through FormatElapsed; all others are translated into a .NET custom
    // DateTime pattern (12-hour clock when an AM/PM marker is present).
    private static string FormatDate(string format, double serial, global::System.Globalization.CultureInfo culture, bool date1904)
    {
        List<DateToken> tokens = TokenizeDate(format);
        ResolveMinutes(tokens);
        bool elapsed = false;
        foreach (DateToken token in tokens)
        {
            if (token.Kind == DateTokenKind.ElapsedHour || token.Kind == DateTokenKind.ElapsedMinute || token.Kind == DateTokenKind.ElapsedSecond)
            {
                elapsed = true;
                break;
            }
        }

        // One elapsed bracket switches the whole format to duration rendering. Plain hour runs
        // then show total hours, and no day, month or year parts are rendered.
        if (elapsed)
        {
            return FormatElapsed(tokens, serial, culture);
        }

        DateTime date = FromSerialDate(serial, date1904);
        bool twelveHour = false;
        foreach (DateToken token in tokens)
        {
            if (token.Kind == DateTokenKind.AmPm)
            {
                twelveHour = true;
                break;
            }
        }

        System.Text.StringBuilder pattern = new StringBuilder();
        foreach (DateToken token in tokens)
        {
            switch (token.Kind)
            {
                case DateTokenKind.Lit:
                    // Literals are quoted because .NET custom formats read letters as specifiers
                    // and `:` and `/` as culture separators.
                    AppendQuotedLiteral(pattern, token.Text);
                    break;
                case DateTokenKind.Day:
                    // Runs longer than .NET supports are clamped. Five `d` become `dddd`, and
                    // minute, hour and second runs stop at two characters.
                    pattern.Append(new string('d', Math.Max(1, Math.Min(token.Count, 4))));
                    break;
                case DateTokenKind.Month:
                    pattern.Append(new string('M', Math.Max(1, Math.Min(token.Count, 4))));
                    break;
                case DateTokenKind.Minute:
                    pattern.Append(new string('m', Math.Max(1, Math.Min(token.Count, 2))));
                    break;
                case DateTokenKind.Year:
                    pattern.Append(token.Count <= 2 ? Messages.cD() : Messages.cc());
                    break;
                case DateTokenKind.Hour:
                    // A marker anywhere in the section switches every hour run to the 12-hour
                    // clock.
                    pattern.Append(new string(twelveHour ? 'h' : 'H', Math.Max(1, Math.Min(token.Count, 2))));
                    break;
                case DateTokenKind.Second:
                    pattern.Append(new string('s', Math.Max(1, Math.Min(token.Count, 2))));
                    break;
                case DateTokenKind.AmPm:
                    // Both marker forms map to the same designator pattern.
                    pattern.Append(Messages.cd());
                    break;
                case DateTokenKind.FracSecond:
                    pattern.Append('.').Append(new string('f', Math.Max(1, token.Count)));
                    break;
            }
        }

        string text = pattern.ToString();
        return date.ToString(text.Length == 1 ? "%" + text : text, culture);
    }

    // Render a duration serial with elapsed-time tokens: hours as a total, bracketed
    // minutes and seconds as totals, plain minutes and seconds within their hour/minute,
    // fractional seconds with the culture's decimal separator.
    private static string FormatElapsed(List<DateToken> tokens, double serial, global::System.Globalization.CultureInfo culture)
    {
        if (serial < 0)
        {
            serial = 0;
        } // negative durations are clamped at zero

        // Seconds are rounded once from the serial and then split. For example, 1.5 days is
        // 129,600 s, or 36 hours, so `[h]:mm` shows 36:00.
        int fracDigits = 0;
        foreach (DateToken item in tokens)
        {
            if (item.Kind == DateTokenKind.FracSecond)
            {
                fracDigits = Math.Max(fracDigits, item.Count);
            }
        }

        decimal roundedSeconds = decimal.Round((decimal)(serial * 86400.0), Math.Min(fracDigits, 28), MidpointRounding.AwayFromZero);
        long totalSeconds = (long)decimal.Truncate(roundedSeconds);
        string fractionText = (roundedSeconds - totalSeconds).ToString(Messages.Cu() + fracDigits.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        long hours = totalSeconds / 3600;
        long minutes = totalSeconds % 3600 / 60;
        long seconds = totalSeconds % 60;
        System.Text.StringBuilder result = new StringBuilder();
        foreach (DateToken item in tokens)
        {
            DateToken token = item;
            switch (token.Kind)
            {
                case DateTokenKind.Lit:
                    result.Append(token.Text);
                    break;
                case DateTokenKind.Hour:
                case DateTokenKind.ElapsedHour:
                    result.Append(hours.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(1, token.Count), '0'));
                    break;
                case DateTokenKind.Minute:
                    result.Append(minutes.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(1, token.Count), '0'));
                    break;
                case DateTokenKind.ElapsedMinute:
                    result.Append((totalSeconds / 60).ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(1, token.Count), '0'));
                    break;
                case DateTokenKind.Second:
                    result.Append(seconds.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(1, token.Count), '0'));
                    break;
                case DateTokenKind.ElapsedSecond:
                    result.Append(totalSeconds.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(1, token.Count), '0'));
                    break;
                case DateTokenKind.FracSecond:
                    // The fraction of a second comes from the same rounding as the whole seconds
                    // and is rendered invariantly. Only the digits after its point are kept.
                    int point = fractionText.IndexOf('.');
                    string fractionDigits = point >= 0 ? fractionText.Substring(point + 1) : string.Empty;
                    result.Append(culture.NumberFormat.NumberDecimalSeparator);
                    result.Append(fractionDigits.Substring(0, Math.Min(token.Count, fractionDigits.Length)));
                    break;
            }
        }

        return result.ToString();
    }

    // The built-in number formats, keyed by numFmtId.
    private static readonly Dictionary<int, string> BuiltinCodes = new Dictionary<int, string>
    {
        { 0, Messages.CQ() },
        { 1, Messages.CU() },
        { 2, Messages.cE() },
        { 3, Messages.ce() },
        { 4, Messages.cF() },
        { 9, Messages.cf() },
        { 10, Messages.cG() },
        { 11, Messages.cg() },
        { 12, Messages.cH() },
        { 13, Messages.ch() },
        { 14, Messages.cI() },
        { 15, Messages.ci() },
        { 16, Messages.cJ() },
        { 17, Messages.cj() },
        { 18, Messages.cK() },
        { 19, Messages.ck() },
        { 20, Messages.cL() },
        { 21, Messages.cl() },
        { 22, Messages.cM() },
        { 37, Messages.cm() },
        { 38, Messages.cN() },
        { 39, Messages.cn() },
        { 40, Messages.cO() },
        { 45, Messages.co() },
        { 46, Messages.cP() },
        { 47, Messages.cp() },
        { 48, Messages.cQ() },
        { 49, Messages.cq() },
    };

    private enum NumberTokenKind
    {
        Lit = 0,
        Zero,
        Hash,
        Question,
        Dot,
        Comma,
    }

    private struct FormatToken
    {
        public NumberTokenKind Kind;
        public string Text;
    }

    private enum DateTokenKind
    {
        Lit = 0,
        Day,
        Month,
        Minute,
        Year,
        Hour,
        Second,
        AmPm,
        ElapsedHour,
        ElapsedMinute,
        ElapsedSecond,
        FracSecond,
    }

    private struct DateToken
    {
        public DateTokenKind Kind;
        public int Count; // run length of the atom; unused for AmPm
        public string Text; // populated only for Lit tokens
    }

    // The serial zero of the 1900 date system (1899-12-30).
    private static readonly DateTime Epoch1900 = new DateTime(1899, 12, 30);

    // The serial zero of the 1904 date system (date1904 in workbookPr).
    private static readonly DateTime Epoch1904 = new DateTime(1904, 1, 1);
}
