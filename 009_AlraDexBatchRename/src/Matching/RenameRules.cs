/*
 * Turns one name into a new name through a fixed pipeline of optional steps set as properties:
 * trimming both ends, find-and-replace in one of several match modes, a case change, a prefix and
 * suffix, and a sequence number built from the caller's index. Validate is meant to run before
 * Apply and returns a message for settings Apply cannot use sensibly. Apply hands the find step to
 * ReplaceFind, which uses plain string comparison, a wildcard mask turned into a regex, or a user
 * regex with a time limit, then uses ApplyCase and FormatNumber for the later steps.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace AlraDex.BatchRename.Matching
{
    public class RenameRules
    {
        public int TrimStart { get; set; }

        public int TrimEnd { get; set; }

        public string FindText { get; set; } = string.Empty;

        public string ReplaceText { get; set; } = string.Empty;

        public bool MatchCase { get; set; }

        public MatchMode Match { get; set; }

        /// <summary>
        /// Kept in step with Match: setting true selects Regex, while setting false falls back to
        /// Contains only when Regex was selected, so a mode such as StartsWith is left alone.
        /// </summary>
        public bool UseRegex
        {
            get
            {
                return Match == MatchMode.Regex;
            }
            set
            {
                if (value)
                {
                    Match = MatchMode.Regex;
                }
                else if (Match == MatchMode.Regex)
                {
                    Match = MatchMode.Contains;
                }
            }
        }

        /// <summary>
        /// True for Mask as well as Regex, since a mask also runs as a regex, but only when there
        /// is find text, because Apply skips the find step otherwise.
        /// </summary>
        public bool UsesRegex
        {
            get
            {
                return (Match == MatchMode.Regex || Match == MatchMode.Mask) &&
                       !string.IsNullOrEmpty(FindText);
            }
        }

        /// <summary>
        /// ReplaceFind passes this limit on to regex matching and uses 1 ms instead when it is zero
        /// or negative.
        /// </summary>
        public TimeSpan RegexTimeout { get; set; } = TimeSpan.FromMilliseconds(200);

        public CaseStyle Case { get; set; }

        public string Prefix { get; set; } = string.Empty;

        public string Suffix { get; set; } = string.Empty;

        public bool Numbering { get; set; }

        public int NumberStart { get; set; } = 1;

        public int NumberStep { get; set; } = 1;

        public int NumberDigits { get; set; } = 2;

        public NumberPlacement NumberAt { get; set; }

        public string NumberSeparator { get; set; } = "-";

        /// <summary>
        /// ReplaceText and MatchCase are not checked because they change nothing without FindText.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return TrimStart == 0 &&
                       TrimEnd == 0 &&
                       string.IsNullOrEmpty(FindText) &&
                       Case == CaseStyle.None &&
                       string.IsNullOrEmpty(Prefix) &&
                       string.IsNullOrEmpty(Suffix) &&
                       !Numbering;
            }
        }

        /// <summary>
        /// Check the rules before they are applied: negative trims, a zero numbering step,
        /// a digit count out of range and an invalid regex. Returns a message to show,
        /// or null when the rules are fine.
        /// </summary>
        public string Validate()
        {
            if (TrimStart < 0 || TrimEnd < 0) return "Количество удаляемых символов не может быть отрицательным.";
            if (Numbering && NumberStep == 0) return "Шаг нумерации не может быть нулевым, номера не будут меняться.";
            if (Numbering && (NumberDigits < 1 || NumberDigits > 9)) return "Разрядность номера должна быть от 1 до 9.";
            // Only the Regex mode is compiled here; WildcardReplace escapes every mask character
            // that is not a wildcard before building its pattern.
            if (UseRegex && !string.IsNullOrEmpty(FindText))
            {
                try
                {
                    new Regex(FindText);
                }
                catch (ArgumentException ex)
                {
                    return "Неверное регулярное выражение: " + Core.RevitErrors.Explain(ex);
                }
            }
            return null;
        }

        /// <summary>
        /// Steps run in a fixed order, and index only feeds the number. Example: "Wall_Type_01"
        /// with TrimStart 5 and TrimEnd 3 becomes "Type"; with numbering from 1, step 1, 2 digits,
        /// separator "-", a placement other than Prefix and index 2, it becomes "Type-03".
        /// </summary>
        public string Apply(string name, int index)
        {
            string text = (name ?? string.Empty);
            if (TrimStart > 0)
            {
                // A trim at least as long as the text empties it instead of letting Substring
                // throw.
                text = ((TrimStart >= text.Length) ? string.Empty : text.Substring(TrimStart));
            }

            if (TrimEnd > 0)
            {
                text = ((TrimEnd >= text.Length) ? string.Empty : text.Substring(0, text.Length - TrimEnd));
            }

            if (!string.IsNullOrEmpty(FindText))
            {
                text = ReplaceFind(text);
            }

            // Case changes before prefix and suffix are added, so those keep the casing typed into
            // them.
            text = ApplyCase(text, Case);
            if (!string.IsNullOrEmpty(Prefix))
            {
                text = Prefix + text;
            }

            if (!string.IsNullOrEmpty(Suffix))
            {
                text += Suffix;
            }

            if (Numbering)
            {
                // Computed in long so a large index times step cannot overflow int; a negative
                // step can give negative numbers, which FormatNumber handles.
                string number = FormatNumber(NumberStart + (long)index * (long)NumberStep, NumberDigits);
                string separator = NumberSeparator ?? string.Empty;
                text = ((NumberAt == NumberPlacement.Prefix) ? (number + separator + text) : (text + separator + number));
            }

            return text;
        }

        /// <summary>
        /// Called only with non-empty FindText. The anchored modes replace just the matching start,
        /// end or whole name, and a name that does not match breaks out to the final return
        /// unchanged.
        /// </summary>
        private string ReplaceFind(string input)
        {
            string find = FindText;
            string replacement = ReplaceText ?? string.Empty;
            StringComparison comparison = (MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
            // Regex calls reject a zero or negative timeout, so 1 ms is the minimum used.
            TimeSpan timeout = ((RegexTimeout > TimeSpan.Zero) ? RegexTimeout : TimeSpan.FromMilliseconds(1.0));
            switch (Match)
            {
                case MatchMode.StartsWith:
                    if (!input.StartsWith(find, comparison))
                    {
                        break;
                    }

                    // Example: "Old_Wall" with find "old_", MatchCase off and replacement "New_"
                    // gives "New_Wall".
                    return replacement + input.Substring(find.Length);
                case MatchMode.EndsWith:
                    if (!input.EndsWith(find, comparison))
                    {
                        break;
                    }

                    return input.Substring(0, input.Length - find.Length) + replacement;
                case MatchMode.Exact:
                    if (!string.Equals(input, find, comparison))
                    {
                        break;
                    }

                    return replacement;
                case MatchMode.Mask:
                    return WildcardReplace(input, find, replacement, MatchCase, timeout);
                case MatchMode.Regex:
                    {
                        RegexOptions options = (MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
                        try
                        {
                            // The replacement uses .NET substitution syntax, so "$1" inserts the
                            // first captured group; an invalid pattern leaves the name unchanged.
                            return Regex.Replace(input, find, replacement, options, timeout);
                        }
                        catch (ArgumentException)
                        {
                            return input;
                        }

                    }
                default:
                    // Any mode not listed above, Contains included, replaces every occurrence.
                    return ReplaceAll(input, find, replacement, MatchCase);
            }

            return input;
        }

        /// <summary>
        /// The mask becomes an anchored regex where * is a capturing (.*) and ? a capturing (.), so
        /// it must match the whole name. Each * or ? in the replacement takes the next captured
        /// group in order, whatever its kind, and stays literal once the groups run out. Example:
        /// input "Abc_D", mask "A*_?", replacement "X*-?" captures "bc" and "D" and gives "Xbc-D";
        /// a name that does not match comes back unchanged.
        /// </summary>
        public static string WildcardReplace(string input, string pattern, string replacement, bool matchCase, TimeSpan timeout)
        {
            StringBuilder regex = new StringBuilder("^");
            foreach (char c in pattern)
            {
                if (c == '*')
                {
                    regex.Append("(.*)");
                }
                else if (c == '?')
                {
                    regex.Append("(.)");
                }
                else
                {
                    regex.Append(Regex.Escape(c.ToString()));
                }
            }

            regex.Append('$');
            RegexOptions options = RegexOptions.Singleline | RegexOptions.CultureInvariant | (matchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
            Match match = Regex.Match(input, regex.ToString(), options, timeout);
            if (!match.Success)
            {
                return input;
            }

            StringBuilder result = new StringBuilder();
            int group = 1;
            foreach (char c2 in replacement ?? string.Empty)
            {
                if ((c2 == '*' || c2 == '?') && group < match.Groups.Count)
                {
                    result.Append(match.Groups[group++].Value);
                }
                else
                {
                    result.Append(c2);
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Pads the magnitude and then adds the sign, so -5 with 3 digits gives "-005"; PadLeft
        /// never cuts, so 1234 with 2 digits stays "1234".
        /// </summary>
        private static string FormatNumber(long value, int digits)
        {
            string text = Math.Abs(value).ToString().PadLeft(digits, '0');
            if (value >= 0)
            {
                return text;
            }

            return "-" + text;
        }

        /// <summary>
        /// Scans left to right for non-overlapping matches: "a-b-A" with find "a", case ignored and
        /// replacement "x" gives "x-b-x". Relies on find being non-empty, which Apply ensures,
        /// because an empty find would be found at the same start on every pass.
        /// </summary>
        private static string ReplaceAll(string input, string find, string replacement, bool matchCase)
        {
            StringComparison comparisonType = ((!matchCase) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
            StringBuilder result = new StringBuilder();
            int start = 0;
            while (true)
            {
                int index = input.IndexOf(find, start, comparisonType);
                if (index < 0)
                {
                    break;
                }

                result.Append(input, start, index - start).Append(replacement);
                // Resuming after the whole match means "aaa" with find "aa" is replaced once and
                // keeps the last "a".
                start = index + find.Length;
            }

            result.Append(input, start, input.Length - start);
            return result.ToString();
        }

        private static string ApplyCase(string text, CaseStyle style)
        {
            if (string.IsNullOrEmpty(text) || style == CaseStyle.None)
            {
                return text;
            }

            switch (style)
            {
                case CaseStyle.Upper:
                    return text.ToUpperInvariant();
                case CaseStyle.Lower:
                    return text.ToLowerInvariant();
                case CaseStyle.Sentence:
                    {
                        // Lowercases everything and capitalizes only the first letter, skipping
                        // leading digits, spaces and symbols: "  12 hello WORLD" gives "  12 Hello
                        // world".
                        string lower = text.ToLowerInvariant();
                        for (int j = 0; j < lower.Length; j++)
                        {
                            if (char.IsLetter(lower[j]))
                            {
                                return lower.Substring(0, j) + char.ToUpperInvariant(lower[j]) + lower.Substring(j + 1);
                            }
                        }

                        return lower;
                    }
                case CaseStyle.Title:
                    {
                        // Each run of letters and digits starts with a capital; any other
                        // character starts a new word except an apostrophe, so "o'neil-wall 2b"
                        // gives "O'neil-Wall 2b", where the digit takes the capital.
                        char[] chars = text.ToLowerInvariant().ToCharArray();
                        bool capitalizeNext = true;
                        for (int i = 0; i < chars.Length; i++)
                        {
                            if (char.IsLetter(chars[i]) || char.IsDigit(chars[i]))
                            {
                                if (capitalizeNext)
                                {
                                    chars[i] = char.ToUpperInvariant(chars[i]);
                                }

                                capitalizeNext = false;
                                continue;
                            }

                            capitalizeNext = chars[i] != '\'';
                        }

                        return new string(chars);
                    }
                default:
                    return text;
            }
        }
    }
}
