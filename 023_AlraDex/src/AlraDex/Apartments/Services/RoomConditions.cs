using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using AlraDex.Apartments.Models;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// One condition a code needs — from the apartment's settings
    /// (<see cref="ApartmentCode.Conditions"/>) or from the global validation
    /// rules. Semicolons separate items, in the given order; "(...)" is a
    /// name's marker: a comparison (=,!=,&gt;,&gt;=,&lt;,&lt;=) adds a
    /// numeric area condition, "а" the mezzanine, "на" its absence, combining
    /// in any order: "(а, &gt;10)", "(&gt;10, а)", "(на)". "*" adds the
    /// name's prefix.
    /// </summary>
    public class RoomCondition
    {
        public string Name { get; set; } = string.Empty;

        /// <summary>Matches every room starting with the name,
        /// case-insensitive.</summary>
        public bool Prefix { get; set; }
        public CompareOp Op { get; set; }
        public double Area { get; set; }

        /// <summary>Null means mezzanine is not required.</summary>
        public bool? Mezzanine { get; set; }

        public bool Matches(RoomEntry room)
        {
            if (room == null) return false;
            string name = (room.Name ?? string.Empty).Trim();
            string required = (Name ?? string.Empty).Trim();
            bool nameOk = Prefix
                ? name.StartsWith(required, StringComparison.CurrentCultureIgnoreCase)
                : string.Equals(name, required, StringComparison.CurrentCultureIgnoreCase);
            if (!nameOk) return false;

            // A required mezzanine value must match exactly; a null requirement lets both kinds of
            // room through.
            if (Mezzanine.HasValue && room.Mezzanine != Mezzanine.Value) return false;

            switch (Op)
            {
                // All comparisons use a tolerance of 1e-6, so with Area 10, a room of 10.0000004
                // counts as equal and is not greater; >= and <= accept values within the
                // tolerance.
                case CompareOp.Equal: return Math.Abs(room.Area - Area) < 1e-6;
                case CompareOp.NotEqual: return Math.Abs(room.Area - Area) >= 1e-6;
                case CompareOp.Greater: return room.Area > Area + 1e-6;
                case CompareOp.GreaterOrEqual: return room.Area > Area - 1e-6;
                case CompareOp.Less: return room.Area < Area - 1e-6;
                case CompareOp.LessOrEqual: return room.Area < Area + 1e-6;
                // Op None, meaning no area part was parsed, places no constraint on area.
                default: return true;
            }
        }
    }

    /// <summary>
    /// Parsing of, and matching situations against, the condition syntax of
    /// <see cref="RoomCondition"/>. Shared by validation rules and code
    /// conditions so the two cannot drift apart.
    /// </summary>
    public static class RoomConditions
    {
        /// <summary>The uniform, low-information "bad value" message — shown
        /// instead of a parser detail: a person who typed a wrong condition
        /// doesn't need the tokenizer's reasoning.</summary>
        public const string ParseErrorText = "Некорректное значение. Проверьте условия в скобках.";

        private static readonly Regex CompareRegex = new Regex(
            @"^(?<op>!=|>=|<=|=|>|<)\s*(?<num>\d+([.,]\d+)?)$",
            RegexOptions.Compiled);

        public static bool TryParse(string text, out List<RoomCondition> items,
            out string error)
        {
            items = new List<RoomCondition>();
            error = null;
            if (string.IsNullOrWhiteSpace(text)) return true;

            // Semicolons separate conditions.
            foreach (string raw in text.Split(new[] { ';' }))
            {
                string part = raw.Trim();
                // Empty segments such as a trailing ";" are skipped, not treated as errors.
                if (part.Length == 0) continue;
                RoomCondition item;
                if (!TryParsePart(part, out item))
                {
                    error = ParseErrorText;
                    return false;
                }
                items.Add(item);
            }
            return true;
        }

        private static bool TryParsePart(string part, out RoomCondition item)
        {
            item = new RoomCondition();
            int open = FindUnescaped(part, '(', 0);
            string namePart;
            string condPart = null;
            string suffix = string.Empty;
            if (open < 0)
            {
                namePart = part;
            }
            else
            {
                int close = FindUnescaped(part, ')', open + 1);
                if (close < 0) return false;
                namePart = part.Substring(0, open);
                condPart = part.Substring(open + 1, close - open - 1).Trim();
                // Only "*" may follow the closing bracket; any other text makes the item invalid.
                suffix = part.Substring(close + 1).Trim();
            }

            string name = Unescape(namePart).Trim();
            bool prefix = false;
            if (suffix.Length > 0)
            {
                if (suffix != "*") return false;
                prefix = true;
            }
            else if (name.EndsWith("*", StringComparison.Ordinal))
            {
                prefix = true;
                name = name.Substring(0, name.Length - 1).TrimEnd();
            }

            // A name made of only "*" or spaces is rejected, because it would match every room.
            if (name.Length == 0) return false;
            item.Name = name;
            item.Prefix = prefix;
            if (condPart == null) return true;
            // "()" counts as an error, while a missing bracket means no constraint.
            if (condPart.Length == 0) return false;

            bool? mezzanine;
            string areaPart;
            if (!SplitMezzanine(condPart, out mezzanine, out areaPart)) return false;
            item.Mezzanine = mezzanine;
            if (areaPart.Length == 0) return true;

            CompareOp compareOp;
            double area;
            if (!TryParseCompare(areaPart, out compareOp, out area)) return false;
            item.Op = compareOp;
            item.Area = area;
            return true;
        }

        // Splits a "(...)" content into its mezzanine flag ("а": mezzanine only,
        // "на": plain only) and the remaining area comparison, in either order:
        // "<10, а" and "а, <10". Content without a flag is all area.
        private static bool SplitMezzanine(string text, out bool? mezzanine,
            out string areaText)
        {
            mezzanine = null;
            areaText = text.Trim();

            bool value;
            // The content is first tried as a flag on its own, as in "(на)".
            if (TryParseMezzanine(areaText, out value))
            {
                mezzanine = value;
                areaText = string.Empty;
                return true;
            }

            // The flag is tried after the last comma, then before the first comma; leaving an
            // empty area part, as in "а,", is invalid.
            int comma = areaText.LastIndexOf(',');
            if (comma >= 0
                && TryParseMezzanine(areaText.Substring(comma + 1).Trim(), out value))
            {
                mezzanine = value;
                areaText = areaText.Substring(0, comma).Trim();
                return areaText.Length > 0;
            }

            comma = areaText.IndexOf(',');
            if (comma >= 0
                && TryParseMezzanine(areaText.Substring(0, comma).Trim(), out value))
            {
                mezzanine = value;
                areaText = areaText.Substring(comma + 1).Trim();
                return areaText.Length > 0;
            }
            // No mezzanine marker: the whole content is the area part.
            return true;
        }

        private static bool TryParseMezzanine(string token, out bool value)
        {
            // The markers are Cyrillic letters, not Latin "a".
            if (string.Equals(token, "а", StringComparison.OrdinalIgnoreCase))
            { value = true; return true; }
            if (string.Equals(token, "на", StringComparison.OrdinalIgnoreCase))
            { value = false; return true; }
            value = false;
            return false;
        }

        private static bool TryParseCompare(string token, out CompareOp op,
            out double area)
        {
            op = CompareOp.None;
            area = 0;
            Match match = CompareRegex.Match(token);
            if (!match.Success) return false;
            switch (match.Groups["op"].Value)
            {
                case "=": op = CompareOp.Equal; break;
                case "!=": op = CompareOp.NotEqual; break;
                case ">=": op = CompareOp.GreaterOrEqual; break;
                case "<=": op = CompareOp.LessOrEqual; break;
                case ">": op = CompareOp.Greater; break;
                case "<": op = CompareOp.Less; break;
                default: return false;
            }
            // A comma decimal is turned into a dot and parsed with the invariant culture, so
            // "10,5" reads as 10.5 whatever the UI culture is.
            return double.TryParse(match.Groups["num"].Value.Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out area);
        }

        private static int FindUnescaped(string text, char ch, int start)
        {
            for (int i = start; i < text.Length; i++)
            {
                // An escaped bracket is skipped only when a single backslash comes before it;
                // "\\(" is still seen as escaped.
                if (text[i] == ch && (i <= 0 || text[i - 1] != '\\')) return i;
            }
            return -1;
        }

        private static string Unescape(string text)
        {
            // \( and \) are literal brackets inside a name.
            return text.Replace(@"\(", "(").Replace(@"\)", ")");
        }

        /// <summary>
        /// Whether the set of rooms satisfies every condition: for each one
        /// there is some room with matching name and area. An empty
        /// condition list imposes nothing.
        /// </summary>
        public static bool ContainsAll(IEnumerable<RoomEntry> rooms,
            IList<RoomCondition> items)
        {
            if (items == null || items.Count == 0) return true;
            // The rooms are collected once, because each condition scans them again.
            var roomList = rooms == null ? new List<RoomEntry>() : rooms.ToList();
            // Different conditions may be satisfied by the same room.
            return items.All(item => roomList.Any(item.Matches));
        }

        /// <summary>True when no room satisfies any condition.</summary>
        public static bool NoneOf(IEnumerable<RoomEntry> rooms,
            IList<RoomCondition> items)
        {
            // With no conditions, NoneOf is vacuously true, the same as ContainsAll.
            if (items == null || items.Count == 0) return true;
            var roomList = rooms == null ? new List<RoomEntry>() : rooms.ToList();
            return !items.Any(item => roomList.Any(item.Matches));
        }
    }
}
