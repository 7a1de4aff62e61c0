/*
 * Turns a numeric cell value into display text according to a spreadsheet number-format code, and
 * maps built-in format ids to their codes. Format is the entry point. FormatCore splits the code
 * into ';' sections, picks the one matching the value's sign, and routes it to general, date/time,
 * scientific or digit-placeholder rendering. Date sections are lexed into tokens, minutes are told
 * apart from months, and the tokens are then either translated into a .NET DateTime pattern or
 * rendered as elapsed durations. Exceptions raised along the way are caught in Format, which falls
 * back to general formatting; the only shared state is the private built-in code table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace AlraDex.Core.Xlsx
{
    public static class XlsxNumberFormat
    {
        /// <summary>
        /// Falls back to the current culture when culture is null. Any exception raised while
        /// interpreting the code is caught here and the value is rendered by FormatGeneral instead.
        /// Examples are a FormatException from an unterminated quote or bracket, a rounding
        /// precision above what Math.Round accepts, or a date beyond DateTime's range. If even
        /// FormatGeneral throws, the invariant-culture ToString is returned.
        /// </summary>
        public static string Format(double value, string formatCode, CultureInfo culture)
        {
            CultureInfo c = culture ?? CultureInfo.CurrentCulture;
            try
            {
                return FormatCore(value, formatCode, c);
            }
            catch
            {
                try { return FormatGeneral(value, c); }
                catch { return value.ToString(CultureInfo.InvariantCulture); }
            }
        }

        /// <summary>
        /// Ids missing from the table, for example 5 to 8 or 23 to 36, give null, so callers see
        /// null rather than a code.
        /// </summary>
        public static string BuiltinCode(int numFmtId)
        {
            string code;
            return BuiltinCodes.TryGetValue(numFmtId, out code) ? code : null;
        }

        /// <summary>
        /// Private table read only through BuiltinCode; the codes it holds are interpreted by
        /// Format like any other code.
        /// </summary>
        private static readonly Dictionary<int, string> BuiltinCodes = new Dictionary<int, string>
        {
            {  0, "General" },
            {  1, "0" },
            {  2, "0.00" },
            {  3, "#,##0" },
            {  4, "#,##0.00" },
            {  9, "0%" },
            { 10, "0.00%" },
            { 11, "0.00E+00" },
            { 12, "# ?/?" },
            { 13, "# ??/??" },
            { 14, "dd.mm.yyyy" },
            { 15, "d-mmm-yy" },
            { 16, "d-mmm" },
            { 17, "mmm-yy" },
            { 18, "h:mm AM/PM" },
            { 19, "h:mm:ss AM/PM" },
            { 20, "h:mm" },
            { 21, "h:mm:ss" },
            { 22, "m/d/yy h:mm" },
            { 37, "#,##0_);(#,##0)" },
            { 38, "#,##0_);[Red](#,##0)" },
            { 39, "#,##0.00_);(#,##0.00)" },
            { 40, "#,##0.00_);[Red](#,##0.00)" },
            { 45, "mm:ss" },
            { 46, "[h]:mm:ss" },
            { 47, "mmss.0" },
            { 48, "##0.0E+0" },
            { 49, "@" },
        };

        /// <summary>
        /// The checks run in a fixed order: general words, text '@', date letters, fractions with
        /// '/', then scientific or plain placeholders. A section therefore counts as a date as soon
        /// as an unquoted d, m, y, h or s appears in it, before any numeric test is tried.
        /// </summary>
        private static string FormatCore(double value, string formatCode, CultureInfo culture)
        {
            if (string.IsNullOrWhiteSpace(formatCode) || IsGeneralWord(formatCode))
                return FormatGeneral(value, culture);

            List<string> sections = SplitSections(formatCode);
            string section;
            // With one or two sections, zero and positive values share the first section, and only
            // a negative value with two sections takes the second. With three or more sections,
            // zero takes the third and a fourth is never chosen. For example, 0;(0);- with -5
            // selects (0), and with 0 it selects the literal -.
            if (sections.Count <= 2)
                section = (sections.Count == 2 && value < 0) ? sections[1] : sections[0];
            else
                section = value > 0 ? sections[0] : (value < 0 ? sections[1] : sections[2]);

            section = section.Trim();
            // A section that is empty after trimming, as for zero under 0;;, is rendered as
            // general text rather than as an empty string.
            if (section.Length == 0 || IsGeneralWord(section))
                return FormatGeneral(value, culture);

            // Quoted text, bracketed parts and escaped characters are removed before the content
            // tests so that letters inside them do not count; [Red]0 has its d only inside
            // brackets and stays numeric. The raw section is kept for the renderers, which lex
            // those parts themselves.
            string cleaned = StripNoise(section);
            if (cleaned.IndexOf('@') >= 0)
                return FormatGeneral(value, culture);

            // Dates receive the absolute value and the raw section, because RenderDate needs
            // bracketed specs such as [h] that cleaning removed.
            if (IsDateSection(cleaned))
                return RenderDate(section, Math.Abs(value), culture);

            // Fraction codes such as # ?/? are not rendered as fractions; they produce general
            // text.
            if (cleaned.IndexOf('/') >= 0)
                return FormatGeneral(value, culture);

            double magnitude = Math.Abs(value);
            // A sign is added only when a single section serves negatives; with two or more
            // sections the chosen section carries its own sign text. So 0;(0) shows -5 as (5),
            // while 0 shows it as -5.
            bool explicitNegativeSection = sections.Count == 1 && value < 0;

            string rendered;
            int mantInt, mantDec;
            bool alwaysSign;
            int expDigits;
            // The scientific test runs on the cleaned section, while RenderNumeric gets the raw
            // section because its lexer turns quoted and escaped parts into literals itself.
            if (TryParseScientific(cleaned, out mantInt, out mantDec, out alwaysSign, out expDigits))
                rendered = RenderScientific(magnitude, culture, mantInt, mantDec, alwaysSign, expDigits);
            else
                rendered = RenderNumeric(section, magnitude, culture);

            return explicitNegativeSection ? culture.NumberFormat.NegativeSign + rendered : rendered;
        }

        private static bool IsGeneralWord(string s)
        {
            // Matches the word General in any letter case, ignoring surrounding whitespace.
            return string.Equals(s.Trim(), "General", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits on ';' only outside double quotes, bracketed parts and backslash escapes, and
        /// keeps those characters in the section text. An unterminated quote or bracket swallows
        /// the rest of the code into the current section, and a trailing ';' yields an empty last
        /// section. Example: 0;"a;b" gives the two sections 0 and "a;b".
        /// </summary>
        private static List<string> SplitSections(string code)
        {
            var result = new List<string>();
            var current = new StringBuilder();
            int i = 0;
            while (i < code.Length)
            {
                char ch = code[i];
                if (ch == '"')
                {
                    int end = code.IndexOf('"', i + 1);
                    if (end < 0) { current.Append(code, i, code.Length - i); break; }
                    current.Append(code, i, end - i + 1);
                    i = end + 1;
                    continue;
                }
                // A lone backslash in last position fails the bounds check and is kept as an
                // ordinary character.
                if (ch == '\\' && i + 1 < code.Length)
                {
                    current.Append(ch).Append(code[i + 1]);
                    i += 2;
                    continue;
                }
                if (ch == '[')
                {
                    int end = code.IndexOf(']', i + 1);
                    if (end < 0) { current.Append(code, i, code.Length - i); break; }
                    current.Append(code, i, end - i + 1);
                    i = end + 1;
                    continue;
                }
                if (ch == ';')
                {
                    result.Add(current.ToString());
                    current.Clear();
                    i++;
                    continue;
                }
                current.Append(ch);
                i++;
            }
            result.Add(current.ToString());
            return result;
        }

        /// <summary>
        /// Returns the section with quoted text, bracketed parts and backslash-escaped pairs
        /// removed; an unterminated quote or bracket drops everything after it. Example:
        /// [Red]#,##0" kg" becomes #,##0.
        /// </summary>
        private static string StripNoise(string section)
        {
            var sb = new StringBuilder(section.Length);
            int i = 0;
            while (i < section.Length)
            {
                char ch = section[i];
                if (ch == '"')
                {
                    int end = section.IndexOf('"', i + 1);
                    i = end < 0 ? section.Length : end + 1;
                    continue;
                }
                if (ch == '[')
                {
                    int end = section.IndexOf(']', i + 1);
                    i = end < 0 ? section.Length : end + 1;
                    continue;
                }
                // A backslash in last position moves the index past the end, which ends the loop.
                if (ch == '\\') { i += 2; continue; }
                sb.Append(ch);
                i++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Any d, m, y, h or s in either case marks a date or time section. Scientific codes pass
        /// because E is not among these letters. The test depends on the caller having stripped
        /// quoted text, or a quoted unit such as "sec" would match.
        /// </summary>
        private static bool IsDateSection(string cleaned)
        {
            string s = cleaned;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == 'd' || ch == 'D' || ch == 'm' || ch == 'M' || ch == 'y' || ch == 'Y'
                    || ch == 'h' || ch == 'H' || ch == 's' || ch == 'S')
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Uses up to 11 significant digits in invariant form, then swaps '.' and '-' for the
        /// culture's decimal separator and negative sign, which also affects a negative exponent
        /// such as 1E-05. Example: 1/3 in a comma-decimal culture gives 0,33333333333. NaN and
        /// infinities skip the swap.
        /// </summary>
        private static string FormatGeneral(double value, CultureInfo culture)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return value.ToString(CultureInfo.InvariantCulture);

            string raw = value.ToString("G11", CultureInfo.InvariantCulture);
            var sb = new StringBuilder(raw.Length + 2);
            string s = raw;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == '.') sb.Append(culture.NumberFormat.NumberDecimalSeparator);
                else if (ch == '-') sb.Append(culture.NumberFormat.NegativeSign);
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Zero, Hash and Question are the digit placeholders 0, # and ?, Dot and Comma stand for
        /// '.' and ',', and only Lit tokens carry text.
        /// </summary>
        private enum NumKind { Lit, Zero, Hash, Question, Dot, Comma }

        private struct NumTok
        {
            public NumKind Kind;
            public string Text;
        }

        /// <summary>
        /// Quoted text and backslash escapes become literals, while '_' and '*' consume themselves
        /// and the next character without output. Brackets are dropped, and '%' becomes a literal
        /// that also sets isPercent. Every other character, including letters, the digits 1 to 9
        /// and signs, is copied as a literal. Malformed input throws FormatException, which Format
        /// catches.
        /// </summary>
        private static List<NumTok> LexNumeric(string section, out bool isPercent)
        {
            var toks = new List<NumTok>();
            isPercent = false;
            int i = 0;
            while (i < section.Length)
            {
                char ch = section[i];
                switch (ch)
                {
                    case '"':
                    {
                        int end = section.IndexOf('"', i + 1);
                        if (end < 0) throw new FormatException("числовой формат: не закрыта кавычка");
                        // An empty pair of quotes adds no token.
                        if (end > i + 1)
                            toks.Add(new NumTok { Kind = NumKind.Lit, Text = section.Substring(i + 1, end - i - 1) });
                        i = end + 1;
                        break;
                    }
                    case '\\':
                        if (i + 1 >= section.Length) throw new FormatException("числовой формат: обрыв на экранировании");
                        toks.Add(new NumTok { Kind = NumKind.Lit, Text = section[i + 1].ToString() });
                        i += 2;
                        break;
                    case '_':
                    case '*':
                        if (i + 1 >= section.Length) throw new FormatException("числовой формат: обрыв на _/*");
                        i += 2;
                        break;
                    case '[':
                    {
                        int end = section.IndexOf(']', i + 1);
                        if (end < 0) throw new FormatException("числовой формат: не закрыта скобка");
                        i = end + 1;
                        break;
                    }
                    case '0':
                        toks.Add(new NumTok { Kind = NumKind.Zero }); i++; break;
                    case '#':
                        toks.Add(new NumTok { Kind = NumKind.Hash }); i++; break;
                    case '?':
                        toks.Add(new NumTok { Kind = NumKind.Question }); i++; break;
                    case '.':
                        toks.Add(new NumTok { Kind = NumKind.Dot }); i++; break;
                    case ',':
                        toks.Add(new NumTok { Kind = NumKind.Comma }); i++; break;
                    case '%':
                        toks.Add(new NumTok { Kind = NumKind.Lit, Text = "%" });
                        isPercent = true;
                        i++;
                        break;
                    default:
                        toks.Add(new NumTok { Kind = NumKind.Lit, Text = ch.ToString() });
                        i++;
                        break;
                }
            }
            return toks;
        }

        /// <summary>
        /// Inserts the separator every three digits from the right, with the first group holding
        /// the remainder. Example: 1234567 gives first = 1 and 1,234,567; 123456 gives first = 3
        /// and 123,456. Expects digits only, which holds because RenderNumeric passes the integer
        /// part of a non-negative number.
        /// </summary>
        private static string GroupDigits(string digits, string separator)
        {
            int n = digits.Length;
            if (n <= 3) return digits;
            var sb = new StringBuilder(n + n / 3);
            int first = (n % 3 == 0) ? 3 : n % 3;
            sb.Append(digits, 0, first);
            for (int i = first; i < n; i += 3)
            {
                sb.Append(separator);
                sb.Append(digits, i, 3);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Measures the format, rounds and splits the number, then walks the tokens again writing
        /// literals and digits in order. Example: #,##0.00 with 1234.567 gives decSlots 2, minInt 1
        /// and grouping on. The value rounds to 1234.57, so the integer part is 1,234 and the
        /// fraction 57, giving 1,234.57 with ',' and '.' as separators.
        /// </summary>
        private static string RenderNumeric(string section, double magnitude, CultureInfo culture)
        {
            bool isPercent;
            List<NumTok> toks = LexNumeric(section, out isPercent);
            // Scales by 100 once, however many '%' signs appear; 0% with 0.256 rounds 25.6 to 26
            // and prints 26%.
            double scaled = isPercent ? magnitude * 100.0 : magnitude;

            int firstDot = toks.FindIndex(t => t.Kind == NumKind.Dot);
            int decSlots = 0;
            var fracIsZero = new List<bool>();
            // Every placeholder after the first '.' is a fraction slot, and fracIsZero records
            // which slots are '0' and so must always show a digit.
            if (firstDot >= 0)
            {
                for (int i = firstDot + 1; i < toks.Count; i++)
                {
                    NumKind k = toks[i].Kind;
                    if (k == NumKind.Zero || k == NumKind.Hash || k == NumKind.Question)
                    {
                        decSlots++;
                        fracIsZero.Add(k == NumKind.Zero);
                    }
                }
            }

            int intEnd = firstDot >= 0 ? firstDot : toks.Count;
            int minInt = 0;
            bool grouping = false;
            // Only '0' before the point sets a minimum integer width, and any comma before the
            // point turns on grouping.
            for (int i = 0; i < intEnd; i++)
            {
                if (toks[i].Kind == NumKind.Zero) minInt++;
                else if (toks[i].Kind == NumKind.Comma) grouping = true;
            }

            // Math.Round accepts at most 15 digits, so more fraction slots throw and Format falls
            // back to general text. F formatting with the same count keeps the trailing zeros that
            // the trimming below inspects.
            double rounded = Math.Round(scaled, decSlots, MidpointRounding.AwayFromZero);
            string full = rounded.ToString("F" + decSlots.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            string intPart, fracPart;
            int dot = full.IndexOf('.');
            if (dot >= 0) { intPart = full.Substring(0, dot); fracPart = full.Substring(dot + 1); }
            else { intPart = full; fracPart = string.Empty; }

            intPart = intPart.PadLeft(minInt, '0');
            // With no '0' before the point a zero integer part vanishes, so #.## with 0.5 gives
            // .5.
            if (minInt == 0 && intPart == "0") intPart = string.Empty;
            if (grouping && intPart.Length > 0) intPart = GroupDigits(intPart, culture.NumberFormat.NumberGroupSeparator);

            // Trailing zeros are dropped from the right only while they sit in '#' or '?' slots,
            // stopping at a '0' slot or a non-zero digit. So 0.0# turns 1.50 into 1.5, while 0.00
            // keeps 1.50.
            int keep = fracPart.Length;
            while (keep > 0 && !fracIsZero[keep - 1] && fracPart[keep - 1] == '0') keep--;
            fracPart = fracPart.Substring(0, keep);

            var result = new StringBuilder();
            bool decimalEmitted = false;
            bool intDigitsWritten = false;
            int fracCursor = 0;
            // The whole integer part, grouping included, is written at the first integer
            // placeholder, and later integer placeholders add nothing. Fraction placeholders take
            // the kept fraction digits one each, and the decimal separator appears only if at
            // least one fraction digit survived trimming.
            foreach (NumTok t in toks)
            {
                switch (t.Kind)
                {
                    case NumKind.Lit:
                        result.Append(t.Text);
                        break;
                    case NumKind.Dot:
                        decimalEmitted = true;
                        if (fracPart.Length > 0)
                            result.Append(culture.NumberFormat.NumberDecimalSeparator);
                        break;
                    case NumKind.Zero:
                    case NumKind.Hash:
                    case NumKind.Question:
                        if (!decimalEmitted)
                        {
                            if (!intDigitsWritten)
                            {
                                result.Append(intPart);
                                intDigitsWritten = true;
                            }
                        }
                        else if (fracCursor < fracPart.Length)
                        {
                            result.Append(fracPart[fracCursor]);
                            fracCursor++;
                        }
                        else fracCursor++;
                        break;
                    case NumKind.Comma:
                        break; // grouping handled above; trailing/scaling commas ignored
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Needs the first E or e to be followed by '+' or '-' and at least one '0'; those zeros
        /// set the minimum exponent width, and E+ forces a plus sign. A '0' or '#' before the E
        /// counts as an integer or decimal mantissa digit by its side of the first '.'; '?' is not
        /// counted, and the integer count is at least 1. Example: 0.00E+00 gives 1, 2 and 2;
        /// ##0.0E+0 gives 3, 1 and 1.
        /// </summary>
        private static bool TryParseScientific(string cleaned, out int mantInt, out int mantDec, out bool alwaysSign, out int expDigits)
        {
            mantInt = 0; mantDec = 0; expDigits = 0; alwaysSign = true;
            int eIdx = -1;
            char signCh = '+';
            for (int i = 0; i < cleaned.Length - 1; i++)
            {
                char c = cleaned[i];
                if (c == 'E' || c == 'e')
                {
                    char nxt = cleaned[i + 1];
                    if (nxt == '+' || nxt == '-') { eIdx = i; signCh = nxt; break; }
                }
            }
            if (eIdx < 0) return false;

            alwaysSign = (signCh == '+');
            int j = eIdx + 2;
            while (j < cleaned.Length && cleaned[j] == '0') { expDigits++; j++; }
            if (expDigits == 0) return false;

            int dot = cleaned.IndexOf('.');
            for (int k = 0; k < eIdx; k++)
            {
                char x = cleaned[k];
                if (x == '0' || x == '#')
                {
                    if (dot >= 0 && k > dot) mantDec++; else mantInt++;
                }
            }
            if (mantInt == 0) mantInt = 1;
            return true;
        }

        private static string RenderScientific(double magnitude, CultureInfo culture, int mantInt, int mantDec, bool alwaysSign, int expDigits)
        {
            int exp;
            double scaled;
            // Zero has no logarithm, so it is written directly with the mantissa's decimal places
            // and the exponent width, as in 0.00E+00.
            if (magnitude == 0)
            {
                string zeroMant = mantDec > 0 ? "0" + culture.NumberFormat.NumberDecimalSeparator + new string('0', mantDec) : "0";
                string zeroExp = new string('0', Math.Max(expDigits, 1));
                return zeroMant + "E" + (alwaysSign ? "+" : "") + zeroExp;
            }

            // The exponent leaves mantInt integer digits, and with more than one it is lowered to
            // a multiple of mantInt. The double modulo keeps the remainder non-negative, so -4
            // with mantInt 3 becomes -6. Example: ##0.0E+0 with 12345 starts at 4 - 2 = 2, drops
            // to 0, and the check below moves it to 3 for 12.3E+3.
            exp = (int)Math.Floor(Math.Log10(magnitude));
            exp -= (mantInt - 1);
            if (mantInt > 1) exp -= (((exp % mantInt) + mantInt) % mantInt);
            scaled = Math.Round(magnitude / Math.Pow(10, exp), mantDec, MidpointRounding.AwayFromZero);
            double limit = Math.Pow(10, mantInt);
            // Rounding can push the mantissa up to the next power of ten, so the exponent steps up
            // by one group and the value is rounded again. For 0.00E+00 with 9.999, the first
            // rounding gives 10.00 at exponent 0, and the retry gives 1.00E+01.
            if (scaled >= limit)
            {
                exp += mantInt;
                scaled = Math.Round(magnitude / Math.Pow(10, exp), mantDec, MidpointRounding.AwayFromZero);
            }

            string mantStr = scaled.ToString("F" + mantDec.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)
                .Replace(".", culture.NumberFormat.NumberDecimalSeparator);
            // Negative exponents use the culture's negative sign, while non-negative ones get '+'
            // only for E+ codes. Digits are padded to expDigits, as in 1.23E-03 for 0.00123.
            string signStr = exp < 0 ? culture.NumberFormat.NegativeSign : (alwaysSign ? "+" : "");
            string expStr = Math.Abs(exp).ToString(CultureInfo.InvariantCulture).PadLeft(expDigits, '0');
            return mantStr + "E" + signStr + expStr;
        }

        /// <summary>
        /// Letter runs give Day, Month, Year, Hour and Second, and bracketed runs give the Elapsed
        /// kinds. FracSecond comes from zeros after seconds, and Minute is only set later by
        /// ResolveMinutesVsMonth.
        /// </summary>
        private enum DateKind { Lit, Day, Month, Minute, Year, Hour, Second, AmPm, ElapsedHour, ElapsedMinute, ElapsedSecond, FracSecond }

        /// <summary>
        /// Count is the run length of letters or brackets, or the digit count for FracSecond; Text
        /// is used only by Lit.
        /// </summary>
        private struct DateTok
        {
            public DateKind Kind;
            public int Count;
            public string Text;
        }

        /// <summary>
        /// Malformed quotes, escapes, fills or brackets throw FormatException, which Format
        /// catches. AM/PM and A/P are tested before letter runs, otherwise the M of AM/PM would be
        /// read as a month.
        /// </summary>
        private static List<DateTok> LexDate(string section)
        {
            var toks = new List<DateTok>();
            int i = 0;
            while (i < section.Length)
            {
                char ch = section[i];
                if (ch == '"')
                {
                    int end = section.IndexOf('"', i + 1);
                    if (end < 0) throw new FormatException("дата: не закрыта кавычка");
                    if (end > i + 1) toks.Add(new DateTok { Kind = DateKind.Lit, Text = section.Substring(i + 1, end - i - 1) });
                    i = end + 1;
                    continue;
                }
                if (ch == '\\')
                {
                    if (i + 1 >= section.Length) throw new FormatException("дата: обрыв на экранировании");
                    toks.Add(new DateTok { Kind = DateKind.Lit, Text = section[i + 1].ToString() });
                    i += 2;
                    continue;
                }
                if (ch == '_' || ch == '*')
                {
                    if (i + 1 >= section.Length) throw new FormatException("дата: обрыв на _/*");
                    i += 2;
                    continue;
                }
                if (ch == '[')
                {
                    int end = section.IndexOf(']', i + 1);
                    if (end < 0) throw new FormatException("дата: не закрыта скобка");
                    DateKind kind;
                    int count;
                    if (IsElapsedSpec(section.Substring(i + 1, end - i - 1), out kind, out count))
                        toks.Add(new DateTok { Kind = kind, Count = count });
                    // прочие [] (цвета, условия) отбрасываются
                    i = end + 1;
                    continue;
                }

                int amLen;
                if (IsAmPmAt(section, i, out amLen))
                {
                    toks.Add(new DateTok { Kind = DateKind.AmPm });
                    i += amLen;
                    continue;
                }

                // Runs are grouped case-insensitively, so mM is one run of two. Every m run starts
                // as Month and is turned into Minute afterwards where its neighbors demand.
                if ("dDmMyYhHsS".IndexOf(ch) >= 0)
                {
                    char lower = char.ToLowerInvariant(ch);
                    int j = i;
                    while (j < section.Length && char.ToLowerInvariant(section[j]) == lower) j++;
                    int run = j - i;
                    DateKind kind;
                    switch (lower)
                    {
                        case 'y': kind = DateKind.Year; break;
                        case 'd': kind = DateKind.Day; break;
                        case 's': kind = DateKind.Second; break;
                        case 'h': kind = DateKind.Hour; break;
                        default: kind = DateKind.Month; break;
                    }
                    toks.Add(new DateTok { Kind = kind, Count = run });
                    i = j;
                    continue;
                }

                // дробная доля секунд: «ss.000»
                if (ch == '.' && toks.Count > 0 && toks[toks.Count - 1].Kind == DateKind.Second)
                {
                    // Only a '.' directly after a seconds token with no literal between qualifies,
                    // and it needs at least one '0'; otherwise the '.' becomes a literal.
                    int j = i + 1, zeros = 0;
                    while (j < section.Length && section[j] == '0') { zeros++; j++; }
                    if (zeros > 0)
                    {
                        toks.Add(new DateTok { Kind = DateKind.FracSecond, Count = zeros });
                        i = j;
                        continue;
                    }
                }

                toks.Add(new DateTok { Kind = DateKind.Lit, Text = ch.ToString() });
                i++;
            }
            return toks;
        }

        /// <summary>
        /// Accepts bracket contents made of one repeated letter h, m or s in either case, so [hh]
        /// gives ElapsedHour with Count 2. Colors such as [Red] or mixed text such as [hm] return
        /// false and are discarded.
        /// </summary>
        private static bool IsElapsedSpec(string inner, out DateKind kind, out int count)
        {
            kind = DateKind.Lit; count = 0;
            if (string.IsNullOrEmpty(inner)) return false;
            char lower = char.ToLowerInvariant(inner[0]);
            if (lower != 'h' && lower != 'm' && lower != 's') return false;
            foreach (char c in inner)
                if (char.ToLowerInvariant(c) != lower) return false;
            count = inner.Length;
            switch (lower)
            {
                case 'h': kind = DateKind.ElapsedHour; break;
                case 'm': kind = DateKind.ElapsedMinute; break;
                default: kind = DateKind.ElapsedSecond; break;
            }
            return true;
        }

        /// <summary>
        /// Matches AM/PM or A/P at position i ignoring case and reports how many characters to
        /// skip; the length is checked first so the comparison stays inside the string.
        /// </summary>
        private static bool IsAmPmAt(string s, int i, out int consumed)
        {
            consumed = 0;
            if (i + 5 <= s.Length && string.Compare(s, i, "AM/PM", 0, 5, StringComparison.OrdinalIgnoreCase) == 0)
            {
                consumed = 5;
                return true;
            }
            if (i + 3 <= s.Length && string.Compare(s, i, "A/P", 0, 3, StringComparison.OrdinalIgnoreCase) == 0)
            {
                consumed = 3;
                return true;
            }
            return false;
        }

        // «m» — месяц, если не стоит рядом с «h» или «s» (как в Excel).
        private static void ResolveMinutesVsMonth(List<DateTok> toks)
        {
            // Literals are skipped while looking for a neighbor, but any other token, such as
            // AM/PM or a day, ends the search. Example: h:mm has Hour before mm, and mm:ss has
            // Second after it, so both become minutes; dd.mm.yyyy has Day and Year around mm and
            // keeps Month.
            for (int i = 0; i < toks.Count; i++)
            {
                if (toks[i].Kind != DateKind.Month) continue;
                bool nearHour = false;
                for (int k = i - 1; k >= 0; k--)
                {
                    if (toks[k].Kind == DateKind.Lit) continue;
                    nearHour = toks[k].Kind == DateKind.Hour || toks[k].Kind == DateKind.ElapsedHour;
                    break;
                }
                bool nearSecond = false;
                if (!nearHour)
                {
                    for (int k = i + 1; k < toks.Count; k++)
                    {
                        if (toks[k].Kind == DateKind.Lit) continue;
                        nearSecond = toks[k].Kind == DateKind.Second || toks[k].Kind == DateKind.ElapsedSecond;
                        break;
                    }
                }
                if (nearHour || nearSecond)
                {
                    // DateTok is a struct, so the indexer returns a copy, and the changed copy
                    // must be stored back for the list to change.
                    DateTok t = toks[i];
                    t.Kind = DateKind.Minute;
                    toks[i] = t;
                }
            }
        }

        /// <summary>
        /// Single quotes make the .NET formatter copy the text rather than read letters such as d
        /// or M, or ':' and '/', as specifiers or culture separators. Empty text adds nothing.
        /// </summary>
        private static void AppendDateLiteral(StringBuilder fmt, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            fmt.Append('\'').Append(text.Replace("'", "''")).Append('\'');
        }

        /// <summary>
        /// Counts the serial in days from the base date in the constructor, with the fraction as
        /// time of day, so 0.5 past a whole day lands at noon. Negative serials clamp to the base,
        /// and a serial beyond DateTime's range makes AddDays throw, which Format catches.
        /// </summary>
        private static DateTime SerialToDateTime(double serial)
        {
            if (serial < 0) serial = 0;
            var dt = new DateTime(1899, 12, 30).AddDays(serial);
            // фантомное 29.02.1900 не моделируется; дата исходника сдвигается на день вперёд
            if (serial < 60) dt = dt.AddDays(1);
            return dt;
        }

        /// <summary>
        /// Any bracketed elapsed token sends the whole section to RenderElapsed. Otherwise the
        /// tokens become a .NET custom DateTime pattern applied to the converted serial.
        /// </summary>
        private static string RenderDate(string section, double serial, CultureInfo culture)
        {
            List<DateTok> toks = LexDate(section);
            ResolveMinutesVsMonth(toks);

            bool elapsed = false;
            foreach (DateTok t in toks)
                if (t.Kind == DateKind.ElapsedHour || t.Kind == DateKind.ElapsedMinute || t.Kind == DateKind.ElapsedSecond)
                { elapsed = true; break; }

            if (elapsed) return RenderElapsed(toks, serial, culture);

            DateTime dt = SerialToDateTime(serial);
            bool twelveHour = false;
            // One AM/PM or A/P token anywhere switches every hour token to the 12-hour h
            // specifier, and both forms become tt, so the culture's designators are shown.
            foreach (DateTok t in toks) if (t.Kind == DateKind.AmPm) { twelveHour = true; break; }

            var fmt = new StringBuilder();
            foreach (DateTok t in toks)
            {
                switch (t.Kind)
                {
                    case DateKind.Lit: AppendDateLiteral(fmt, t.Text); break;
                    // Counts are clamped to what .NET accepts: up to 4 for day and month, and 2
                    // for minute, hour and second. A year run of three or more becomes yyyy.
                    // Fractional seconds get one f per zero, and more than seven f throw and fall
                    // back through Format. Example: d-mmm-yy becomes d'-'MMM'-'yy.
                    case DateKind.Day: fmt.Append(new string('d', Math.Max(1, Math.Min(t.Count, 4)))); break;
                    case DateKind.Month: fmt.Append(new string('M', Math.Max(1, Math.Min(t.Count, 4)))); break;
                    case DateKind.Minute: fmt.Append(new string('m', Math.Max(1, Math.Min(t.Count, 2)))); break;
                    case DateKind.Year: fmt.Append(t.Count <= 2 ? "yy" : "yyyy"); break;
                    case DateKind.Hour: fmt.Append(new string(twelveHour ? 'h' : 'H', Math.Max(1, Math.Min(t.Count, 2)))); break;
                    case DateKind.Second: fmt.Append(new string('s', Math.Max(1, Math.Min(t.Count, 2)))); break;
                    case DateKind.AmPm: fmt.Append("tt"); break;
                    case DateKind.FracSecond: fmt.Append('.').Append(new string('f', Math.Max(1, t.Count))); break;
                }
            }
            string pattern = fmt.ToString();
            // .NET reads a one-character pattern as a standard format, so it gets the % prefix; d
            // alone would otherwise give the short date instead of the day number.
            return dt.ToString(pattern.Length == 1 ? "%" + pattern : pattern, culture);
        }

        /// <summary>
        /// Converts the serial to seconds, rounded to the widest fractional-seconds token (at most
        /// the 15 digits Math.Round allows), then floors to whole seconds. Example: [h]:mm:ss with
        /// 1.5 gives 129600 seconds, which prints as 36:00:00.
        /// </summary>
        private static string RenderElapsed(List<DateTok> toks, double serial, CultureInfo culture)
        {
            if (serial < 0) serial = 0;
            int fracDigits = 0;
            foreach (DateTok t in toks) if (t.Kind == DateKind.FracSecond) fracDigits = Math.Max(fracDigits, t.Count);
            double exact = Math.Round(serial * 86400.0, Math.Min(fracDigits, 15), MidpointRounding.AwayFromZero);
            long totalSeconds = (long)Math.Floor(exact);
            // Hours are always total hours, even for an unbracketed h. Unbracketed minutes and
            // seconds wrap within the hour and minute, so [mm]:ss with 0.05 gives 4320 seconds and
            // prints 72:00.
            long hours = totalSeconds / 3600;
            long minutes = (totalSeconds % 3600) / 60;
            long seconds = totalSeconds % 60;
            var sb = new StringBuilder();
            // Only literal, hour, minute, second and fractional tokens produce output here; day,
            // month, year and AM/PM tokens are skipped, and literals are appended as written.
            foreach (DateTok t in toks)
            {
                switch (t.Kind)
                {
                    case DateKind.Lit: sb.Append(t.Text); break;
                    case DateKind.Hour:
                    case DateKind.ElapsedHour:
                        sb.Append(hours.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(1, t.Count), '0'));
                        break;
                    case DateKind.Minute:
                    case DateKind.ElapsedMinute:
                        sb.Append((t.Kind == DateKind.ElapsedMinute ? totalSeconds / 60 : minutes).ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(1, t.Count), '0'));
                        break;
                    case DateKind.Second:
                    case DateKind.ElapsedSecond:
                        sb.Append((t.Kind == DateKind.ElapsedSecond ? totalSeconds : seconds).ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(1, t.Count), '0'));
                        break;
                    case DateKind.FracSecond:
                        // The fraction is what rounding left above the whole seconds, such as 0.35
                        // from 12.35. It is printed with the token's digit count and placed after
                        // the culture's decimal separator.
                        double frac = exact - totalSeconds;
                        string s = frac.ToString("F" + t.Count.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                        int dot = s.IndexOf('.');
                        sb.Append(culture.NumberFormat.NumberDecimalSeparator).Append(dot >= 0 ? s.Substring(dot + 1) : s);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
