/*
 * Builds and reads the text shown for openings: size strings, labels, descriptions and index
 * strings. It also parses a position number from a family name with a regex, extracts a file stem,
 * and merges separated lists without duplicates. Numbers are rounded half away from zero and
 * formatted with the invariant culture.
 */
using Strings;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace App.Model
{
    public static class PositionText
    {
        public const string PositionPrefix = "О-";
        /// <summary>
        /// The regex is assembled once, at type initialization, with the dash set placed between
        /// two pattern pieces.
        /// </summary>
        private static readonly string Dashes = StringTable.GetCachedString777();
        private static readonly Regex PositionPattern = new Regex(
            StringTable.GetCachedString778() + Dashes + StringTable.GetCachedString779(),
            RegexOptions.CultureInvariant);

        public static string FormatPosition(bool round, double wallWidth, double wallHeight, double slabThickness)
        {
            // A rectangle shows width and height; a round shape shows only the third argument
            // after a prefix, and the other two are ignored.
            if (!round)
                return FormatNumber(wallWidth) + StringTable.GetString33() + FormatNumber(wallHeight);
            return StringTable.GetString670() + FormatNumber(slabThickness);
        }

        public static string FormatLabel(string childName, string bsName, double customerSize)
        {
            string result = (childName ?? string.Empty).Trim();
            bsName = (bsName ?? string.Empty).Trim();
            if (bsName.Length > 0)
                result += (result.Length > 0 ? StringTable.GetString20() : string.Empty) + bsName;

            // The customer size is appended unless bsName already contains that rounded number as
            // a whole token.
            if (customerSize > 0 && !ContainsNumber(bsName, FormatNumber(customerSize)))
                result += (result.Length > 0 ? StringTable.GetString28() : string.Empty) + FormatNumber(customerSize) + StringTable.GetString44();

            return result;
        }

        /// <summary>
        /// Every occurrence is checked, and it counts only when neither neighbour is a digit. In
        /// "D-200" the text "200" counts, but in "D-2000" it does not.
        /// </summary>
        private static bool ContainsNumber(string bs, string hyphenatedNumber)
        {
            if (string.IsNullOrEmpty(bs) || string.IsNullOrEmpty(hyphenatedNumber)) return false;
            // Searching resumes at index + 1, so overlapping occurrences are also examined.
            for (int index = bs.IndexOf(hyphenatedNumber, StringComparison.Ordinal);
                 index >= 0;
                 index = bs.IndexOf(hyphenatedNumber, index + 1, StringComparison.Ordinal))
            {
                bool startsToken = index == 0 || !char.IsDigit(bs[index - 1]);
                int end = index + hyphenatedNumber.Length;
                bool endsToken = end >= bs.Length || !char.IsDigit(bs[end]);
                if (startsToken && endsToken) return true;
            }

            return false;
        }

        public static string FormatDescription(string spec, bool round, double jsonWidth, double jsonHeight, double jsonThick,
                               string usage)
        {
            string result = (spec ?? string.Empty).Trim();
            // In the round case jsonThick becomes the size shown.
            string sizes = FormatPosition(round, jsonWidth, jsonHeight, jsonThick);
            result = result.Length > 0 ? result + StringTable.GetString123() + sizes : sizes;

            usage = (usage ?? string.Empty).Trim();
            if (usage.Length <= 0)
                return result;
            return result + StringTable.GetString28() + usage;
        }

        public static string FormatIndex(int number)
        {
            return StringTable.GetCachedString776() + number.ToString(CultureInfo.InvariantCulture);
        }

        public static int? ParsePosition(string familyName)
        {
            if (string.IsNullOrWhiteSpace(familyName)) return null;
            Match match = PositionPattern.Match(familyName);
            if (!match.Success) return null;
            int value;
            // NumberStyles.None accepts digits only, with no sign or spaces, and a value that
            // overflows int gives null.
            if (!int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out value))
                return null;
            return value;
        }

        public static string StripExtension(string position)
        {
            if (string.IsNullOrWhiteSpace(position)) return string.Empty;
            position = position.Trim();
            if (!position.EndsWith(StringTable.GetString662(), StringComparison.OrdinalIgnoreCase)) return position;
            // Exactly four characters are cut from the end, then trailing spaces.
            return position.Substring(0, position.Length - 4).TrimEnd();
        }

        public static string GetFileStem(string ownerDocFullName)
        {
            if (string.IsNullOrWhiteSpace(ownerDocFullName)) return string.Empty;
            // Trailing slashes are removed first, so "C:\p\M.rvt\" still yields the stem of
            // "M.rvt"; either slash kind counts.
            string path = ownerDocFullName.Trim().TrimEnd('/', '\\');
            int slash = Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\'));
            return StripExtension(slash >= 0 ? path.Substring(slash + 1) : path);
        }

        public static string JoinUnique(IEnumerable<string> records, string separator)
        {
            // Items are split on the trimmed separator and compared ignoring case, and the first
            // spelling is kept. With ", ", "a, b" and "B, c" give "a, b, c".
            var seen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            var result = new List<string>();
            foreach (string value in records ?? System.Linq.Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(value)) continue;
                foreach (string part in value.Split(new[] { separator.Trim() },
                             StringSplitOptions.RemoveEmptyEntries))
                {
                    string item = part.Trim();
                    if (item.Length > 0 && seen.Add(item)) result.Add(item);
                }
            }
            return string.Join(separator, result);
        }
        private static string FormatNumber(double value)
        {
            // Halves round away from zero, so 12.5 becomes 13 and -12.5 becomes -13.
            return Math.Round(value, MidpointRounding.AwayFromZero)
                       .ToString(StringTable.GetString194(), CultureInfo.InvariantCulture);
        }
    }
}
