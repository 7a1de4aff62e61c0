/*
 * Checks a parameter value, read as text, against a condition made of an operator and a reference
 * text. ValidationError screens the reference before use and Matches applies the operator. For
 * Greater and Less both rely on TryParseNumber, which pulls the first number out of decorated text
 * and decides whether dots and commas are decimal or grouping marks, using the project separator
 * when a single mark is ambiguous.
 */
using System;
using System.Globalization;
using System.Text;
using AlraDex.Graphics.Services;
using Strings;

namespace Colorizing
{
    /// <summary>Compares the parameter values with the condition the coloring panel takes.</summary>
    public static class FilterEvaluator
    {
        /// <summary>The word of the operator.</summary>
        public static string OperatorName(FilterOperator predicate)
        {
            switch (predicate)
            {
                case FilterOperator.Equals:
                    return StringTable.StringEntry165();
                case FilterOperator.Contains:
                    return StringTable.StringEntry166();
                case FilterOperator.StartsWith:
                    return StringTable.StringEntry167();
                case FilterOperator.NotEmpty:
                    return StringTable.StringEntry168();
                case FilterOperator.Empty:
                    return StringTable.StringEntry169();
                case FilterOperator.Greater:
                    return StringTable.StringEntry170();
                case FilterOperator.Less:
                    return StringTable.StringEntry171();
                default:
                    // Operators without a word of their own fall back to the enum name.
                    return predicate.ToString();
            }
        }

        /// <summary>True if the operator takes a reference.</summary>
        public static bool NeedsValue(FilterOperator predicate)
        {
            return predicate != FilterOperator.NotEmpty && predicate != FilterOperator.Empty;
        }

        /// <summary>The reason the reference cannot be used, null if it can.</summary>
        public static string ValidationError(FilterOperator predicate, string reference, char? separator = null)
        {
            // Equals accepts any reference, an empty one included, since Matches then picks values
            // that are empty after trimming.
            if (!NeedsValue(predicate) || predicate == FilterOperator.Equals)
            {
                return null;
            }
            // Contains and StartsWith never match an empty reference, and Greater and Less cannot
            // parse one, so a blank reference is refused here for them.
            if (string.IsNullOrWhiteSpace(reference))
            {
                return StringTable.StringEntry172() + OperatorName(predicate) + StringTable.StringEntry173()
                    + (predicate == FilterOperator.Greater || predicate == FilterOperator.Less ? StringTable.StringEntry175() : StringTable.StringEntry174())
                    + StringTable.StringEntry176();
            }
            if (predicate == FilterOperator.Greater || predicate == FilterOperator.Less)
            {
                double number;
                // Uses the same parser and separator as Matches, so a reference accepted here is
                // read the same way when comparing.
                if (!TryParseNumber(reference, separator, out number))
                {
                    return StringTable.StringEntry177() + OperatorName(predicate) + StringTable.StringEntry178() + reference.Trim() + StringTable.StringEntry179();
                }
            }
            return null;
        }

        /// <summary>True if the text matches. Empty check ignores text, number checks need a number.</summary>
        public static bool Matches(string text, FilterOperator predicate, string reference, char? separator = null)
        {
            text = text ?? string.Empty;
            reference = reference ?? string.Empty;
            switch (predicate)
            {
                case FilterOperator.Equals:
                    // Both sides are trimmed, so surrounding spaces in the model value or the
                    // typed reference do not matter.
                    return string.Equals(text.Trim(), reference.Trim(), StringComparison.CurrentCultureIgnoreCase);
                case FilterOperator.Contains:
                    // Unlike Equals, neither side is trimmed here.
                    return reference.Length > 0 && text.IndexOf(reference, StringComparison.CurrentCultureIgnoreCase) >= 0;
                case FilterOperator.StartsWith:
                    return reference.Length > 0 && text.StartsWith(reference, StringComparison.CurrentCultureIgnoreCase);
                case FilterOperator.NotEmpty:
                    return !string.IsNullOrWhiteSpace(text);
                case FilterOperator.Empty:
                    return string.IsNullOrWhiteSpace(text);
                case FilterOperator.Greater:
                case FilterOperator.Less:
                    {
                        double value, other;
                        // Text with no number fails both Greater and Less, so such elements are
                        // left out either way.
                        if (!TryParseNumber(text, separator, out value) || !TryParseNumber(reference, separator, out other))
                        {
                            return false;
                        }
                        return predicate == FilterOperator.Greater ? value > other : value < other;
                    }
                default:
                    return false;
            }
        }

        /// <summary>The number of a parameter value, with the sign it has in the model.</summary>
        public static bool TryParseNumber(string text, char? separator, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            // the number starts at the first digit, anything before it is a decoration of the model: Ø100, ∅50, %%c25, G1
            var digit = -1;
            // Only ASCII digits count, so any other character, including letters and signs, falls
            // into the skipped prefix.
            for (var index = 0; index < text.Length; index++)
            {
                if (IsDigit(text[index]))
                {
                    digit = index;
                    break;
                }
            }
            if (digit < 0)
            {
                return false;
            }
            var start = digit;
            // A dot or comma just before the first digit is taken in as a leading decimal mark
            // only when it starts the text or follows a minus or a BeforeNumber character. In G.5
            // the dot stays decoration and the result is 5.
            if (start > 0 && IsSeparator(text[start - 1]) && (start == 1 || BeforeNumber(text[start - 2]) || IsMinus(text[start - 2])))
            {
                start--;
            }
            var negative = false;
            // The sign is read only from a minus that starts the text or follows a BeforeNumber
            // character. So -5 and = -5 are negative, while Ø-5 and G-1 stay positive.
            if (start > 0 && IsMinus(text[start - 1]) && (start == 1 || BeforeNumber(text[start - 2])))
            {
                negative = true;
            }
            var length = new StringBuilder();
            var index2 = start;
            while (index2 < text.Length)
            {
                var symbol = text[index2];
                if (IsDigit(symbol))
                {
                    length.Append(symbol);
                    index2++;
                    continue;
                }
                // A dot or comma joins the number only when a digit follows, so a trailing mark,
                // as in 12., ends it.
                if (IsSeparator(symbol) && index2 + 1 < text.Length && IsDigit(text[index2 + 1]))
                {
                    length.Append(symbol);
                    index2++;
                    continue;
                }
                // a group separator is a part of the number only before a group of three digits and after a digit, as in 1 234,5
                if (IsGroupSeparator(symbol) && SeparatorGroup(text, index2 + 1) && length.Length > 0 && IsDigit(length[length.Length - 1]))
                {
                    // The grouping character is dropped rather than kept, so 1 234,5 collects
                    // 1234,5.
                    index2++;
                    continue;
                }
                // Anything else ends the number, as the space before a unit in 12 mm does.
                break;
            }
            var digits = length.ToString();
            if (digits.Length > 0 && IsSeparator(digits[0]))
            {
                // A number that begins with its decimal mark is given a prefix before parsing.
                digits = StringTable.StringEntry180() + digits;
            }
            var comma = Occurrences(digits, ',');
            var dot = Occurrences(digits, '.');
            string invariant;
            if (comma > 0 && dot > 0)
            {
                // With both marks present, the one appearing last is the decimal mark and the
                // other groups, so 1.234,5 and 1,234.5 both become 1234.5.
                var mine = digits.LastIndexOf(',') > digits.LastIndexOf('.') ? ',' : '.';
                var theirs = mine == ',' ? '.' : ',';
                if (Occurrences(digits, mine) > 1)
                {
                    return false; // a number cannot have two decimal separators
                }
                invariant = digits.Replace(theirs.ToString(), string.Empty).Replace(mine, '.');
            }
            else if (comma + dot == 0)
            {
                invariant = digits;
            }
            else
            {
                // With one kind of mark, a single occurrence is decimal unless it equals the
                // project separator and exactly three digits follow. With separator ',' the text
                // 1,234 gives 1234; with '.' or none it gives 1.234; and 1,23 is 1.23 either way.
                var decimalSeparator = comma > 0 ? ',' : '.';
                var occurences = comma + dot;
                var after = digits.Length - digits.LastIndexOf(decimalSeparator) - 1;
                invariant = occurences > 1 || (separator.HasValue && separator.Value == decimalSeparator && after == 3)
                    ? digits.Replace(decimalSeparator.ToString(), string.Empty) // the separator groups thousands, as in 1,234,567
                    : digits.Replace(decimalSeparator, '.');
            }
            // The sign was read separately above, so only a decimal point is allowed in the
            // invariant text.
            if (!double.TryParse(invariant, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value))
            {
                value = 0;
                return false;
            }
            if (negative)
            {
                value = -value;
            }
            return true;
        }

        private static bool IsDigit(char symbol)
        {
            return symbol >= '0' && symbol <= '9';
        }

        private static bool IsSeparator(char symbol)
        {
            return symbol == ',' || symbol == '.';
        }

        private static bool IsMinus(char symbol)
        {
            // Accepts the ASCII hyphen and the Unicode minus sign U+2212.
            return symbol == '-' || symbol == '\u2212';
        }

        private static bool IsGroupSeparator(char symbol)
        {
            // Space, no-break space, narrow no-break space, apostrophe and right single quotation
            // mark are all taken as thousands marks.
            return symbol == ' ' || symbol == '\u00A0' || symbol == '\u202F' || symbol == '\'' || symbol == '\u2019';
        }

        /// <summary>True if the character may stand right before a number.</summary>
        private static bool BeforeNumber(char symbol)
        {
            return char.IsWhiteSpace(symbol) || symbol == '(' || symbol == '[' || symbol == '=' || symbol == '<'
                || symbol == '>' || symbol == ':' || symbol == ';' || symbol == '~' || symbol == '\u2248';
        }

        /// <summary>True if exactly three digits start at the index, as in 234 of 1 234.</summary>
        private static bool SeparatorGroup(string text, int index)
        {
            if (index + 3 > text.Length)
            {
                return false;
            }
            for (var at = index; at < index + 3; at++)
            {
                if (!IsDigit(text[at]))
                {
                    return false;
                }
            }
            // The group must end at the end of the text or at a non-digit, so 1 2345 stops after 1
            // instead of reading 12345.
            return index + 3 == text.Length || !IsDigit(text[index + 3]);
        }

        private static int Occurrences(string text, char symbol)
        {
            var count = 0;
            foreach (var character in text)
            {
                if (character == symbol)
                {
                    count++;
                }
            }
            return count;
        }
    }
}
