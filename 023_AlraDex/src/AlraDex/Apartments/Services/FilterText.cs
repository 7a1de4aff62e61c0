/*
 * Decides whether a text value meets a filter condition. Test trims both strings and then chooses
 * a comparison by the operator. For Greater and Less, both sides go through TryNumber, which finds
 * the first number in free text. StartsNumber, IsSign, IsGroupSpace and ThreeDigitsFollow help
 * TryNumber decide where the number starts and which characters belong to it. No state is kept
 * between calls.
 */
using System;
using System.Globalization;
using System.Linq;
using AlraDex.Apartments.Models;

namespace AlraDex.Apartments.Services
{
    public static class FilterText
    {
        /// <summary>
        /// A null on either side is treated as empty text. Text comparisons use the current culture
        /// and ignore case.
        /// </summary>
        public static bool Test(FilterOp op, string actual, string wanted)
        {
            var a = (actual ?? string.Empty).Trim();
            var b = (wanted ?? string.Empty).Trim();
            switch (op)
            {
                // Empty and NotEmpty ignore the wanted value. Because of the trim, text made only
                // of spaces counts as empty.
                case FilterOp.Empty:
                    return a.Length == 0;
                case FilterOp.NotEmpty:
                    return a.Length > 0;
                case FilterOp.Equal:
                    return string.Equals(a, b, StringComparison.CurrentCultureIgnoreCase);
                case FilterOp.NotEqual:
                    return !string.Equals(a, b, StringComparison.CurrentCultureIgnoreCase);
                // An empty wanted value is found at index 0, so Contains is true and NotContains
                // is false for any actual value.
                case FilterOp.Contains:
                    return a.IndexOf(b, StringComparison.CurrentCultureIgnoreCase) >= 0;
                case FilterOp.NotContains:
                    return a.IndexOf(b, StringComparison.CurrentCultureIgnoreCase) < 0;
                case FilterOp.StartsWith:
                    return a.StartsWith(b, StringComparison.CurrentCultureIgnoreCase);
                // If either side has no number, both Greater and Less return false, so that value
                // fails both filters.
                case FilterOp.Greater:
                case FilterOp.Less:
                    {
                        double x, y;
                        if (!TryNumber(a, out x) || !TryNumber(b, out y))
                            return false;
                        return op == FilterOp.Greater ? x > y : x < y;
                    }
                // Any other operator lets every value pass.
                default:
                    return true;
            }
        }

        /// <summary>
        /// Returns false with value 0 when no number is found or the digits cannot be parsed. Only
        /// the first number in the text is read.
        /// </summary>
        public static bool TryNumber(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            var s = text;
            var n = s.Length;
            var i = 0;
            // Moves to the first position where a number can start, so a hyphen inside a code is
            // skipped. For example, "A-12" gives 12, not -12.
            while (i < n && !StartsNumber(s, i))
                i++;
            if (i >= n)
                return false;
            var negative = false;
            // A sign is reached here only when StartsNumber accepted it. Any sign character other
            // than '+' makes the result negative.
            if (IsSign(s[i]))
            {
                negative = s[i] != '+';
                i++;
            }
            var digits = new System.Text.StringBuilder();
            while (i < n)
            {
                var c = s[i];
                if (char.IsDigit(c))
                {
                    digits.Append(c);
                    i++;
                    continue;
                }
                // A separator is kept only if a digit follows it. For example, "5." stops after
                // the 5.
                if (c == ',' || c == '.')
                {
                    if (i + 1 < n && char.IsDigit(s[i + 1]))
                    {
                        digits.Append(c);
                        i++;
                        continue;
                    }
                    break;
                }
                // A group space or apostrophe is skipped only after at least one digit and before
                // exactly three digits. "1 234,5" becomes "1234,5", but "1 2345" stops at 1.
                if ((IsGroupSpace(c) || c == '\'') && digits.Length > 0 && ThreeDigitsFollow(s, i + 1))
                {
                    i++;
                    continue;
                }
                break;
            }
            var token = digits.ToString();
            var commas = token.Count(ch => ch == ',');
            var points = token.Count(ch => ch == '.');
            char? point = null;
            // When both kinds of separator appear, the one used last is the decimal point and the
            // other is removed. "1.234,56" gives 1234.56, while "1,2.3,4" leaves two commas and
            // fails.
            if (commas > 0 && points > 0)
            {
                point = token.LastIndexOf(',') > token.LastIndexOf('.') ? ',' : '.';
                var groupSeparator = point == ',' ? "." : ",";
                token = token.Replace(groupSeparator, string.Empty);
                if (token.Count(ch => ch == point.Value) > 1)
                    return false;
            }
            else if (commas == 1 || points == 1)
            {
                // A single separator of one kind is read as a decimal point, so "1,234" gives
                // 1.234.
                point = commas == 1 ? ',' : '.';
            }
            else if (commas > 1 || points > 1)
            {
                // Several separators of one kind are read as grouping, so "1,234,567" gives
                // 1234567.
                token = token.Replace(",", string.Empty).Replace(".", string.Empty);
            }
            if (point.HasValue)
                token = token.Replace(point.Value, '.');
            // ".5" becomes "0.5" before parsing.
            if (token.StartsWith(".", StringComparison.Ordinal))
                token = "0" + token;
            // Only digits and one '.' are allowed at this point. The sign is applied afterwards.
            if (!double.TryParse(token, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value))
                return false;
            if (negative)
                value = -value;
            return true;
        }

        private static bool IsSign(char c)
        {
            return c == '-' || c == '+' || c == 0x2212;
        }

        // Пробелы тысяч; неразрывный и узкий неразрывный пробелы
        private static bool IsGroupSpace(char c)
        {
            return c == ' ' || c == 0xA0 || c == 0x202F;
        }

        /// <summary>
        /// Знак перед цифрой считается частью числа, только если стоит в начале,
        /// после пробела или после скобки/равенства, а сразу за ним число:
        /// дефис внутри кода — не число.
        /// </summary>
        private static bool StartsNumber(string s, int i)
        {
            // A position starts a number if it holds a digit, or a separator with a digit after it
            // and no digit before it. It also starts one if it holds a sign at the start or after
            // whitespace, '(' or '=', followed by a digit or by a separator and a digit. For
            // example, "(-3)" gives -3.
            var c = s[i];
            if (char.IsDigit(c))
                return true;
            if ((c == ',' || c == '.') && i + 1 < s.Length && char.IsDigit(s[i + 1]))
                return i == 0 || !char.IsDigit(s[i - 1]);
            if (IsSign(c))
            {
                if (i == 0 || char.IsWhiteSpace(s[i - 1]) || s[i - 1] == '(' || s[i - 1] == '=')
                {
                    if (i + 1 < s.Length && char.IsDigit(s[i + 1]))
                        return true;
                    if (i + 2 < s.Length && (s[i + 1] == ',' || s[i + 1] == '.') && char.IsDigit(s[i + 2]))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True only for exactly three digits at start, followed by the end of the text or a
        /// non-digit.
        /// </summary>
        private static bool ThreeDigitsFollow(string s, int start)
        {
            if (start + 3 > s.Length)
                return false;
            for (var k = start; k < start + 3; k++)
            {
                if (!char.IsDigit(s[k]))
                    return false;
            }
            return start + 3 == s.Length || !char.IsDigit(s[start + 3]);
        }
    }
}
