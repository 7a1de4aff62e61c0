/*
 * Describes one opening as a flat record of text and numeric fields, and filters over those
 * fields. FieldCatalog decides which fields are numeric, which operators each kind of field allows
 * and how fields and operators are labelled. FilterRule uses the catalog both to judge whether a
 * rule is complete and to test a record. FilterSet combines only the complete rules, inverts the
 * outcome when OnlyFound is set, and round-trips through a ';'-joined string. GetDistinctValues
 * supplies candidate values for a field, and AppSettings rereads a key=value file on every getter
 * call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Strings;

namespace App.Model
{
    public sealed class OpeningRecord
    {
        /// <summary>
        /// Any of these can be null when the opening lacks that dimension; every numeric filter
        /// operator then fails for the record, NotEquals included.
        /// </summary>
        public double? Diameter;
        public double? Width;
        public double? Height;
        public double? Largest;
        public double? Insulation;

        public string Kind = string.Empty;
        public string Type = string.Empty;
        public string System = string.Empty;
        public string SystemName = string.Empty;
        public string SystemAbbr = string.Empty;
        public string Level = string.Empty;
        public string Comment = string.Empty;
        public string Mark = string.Empty;
        public string Size = string.Empty;
        public string Model = string.Empty;

        /// <summary>
        /// Maps a text field to its value. Numeric or unknown fields give an empty string, so a
        /// text test aimed at a numeric field sees an empty value.
        /// </summary>
        public string GetText(ElementField field)
        {
            switch (field)
            {
                case ElementField.Kind: return Kind;
                case ElementField.Type: return Type;
                case ElementField.System: return System;
                case ElementField.SystemName: return SystemName;
                case ElementField.SystemAbbr: return SystemAbbr;
                case ElementField.Level: return Level;
                case ElementField.Comment: return Comment;
                case ElementField.Mark: return Mark;
                case ElementField.Size: return Size;
                case ElementField.Model: return Model;
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Counterpart of GetText for the five numeric fields; any text field returns null.
        /// </summary>
        public double? GetNumber(ElementField field)
        {
            switch (field)
            {
                case ElementField.Diameter: return Diameter;
                case ElementField.Width: return Width;
                case ElementField.Height: return Height;
                case ElementField.Largest: return Largest;
                case ElementField.Insulation: return Insulation;
                default: return null;
            }
        }

        /// <summary>
        /// Joins Kind, Type, System, Size and Model with a string-table separator and skips blank
        /// parts. An opening with only Kind and Size set yields just those two, joined once.
        /// </summary>
        public string Line => string.Join(StringTable.GetString40(),
            new[] { Kind, Type, System, Size, Model }.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    public static class FieldCatalog
    {
        /// <summary>
        /// Ten text fields followed by the five numeric ones. The numeric group must stay in step
        /// with IsNumeric and GetNumber.
        /// </summary>
        public static readonly ElementField[] All =
        {
            ElementField.Kind, ElementField.Type, ElementField.System, ElementField.SystemName, ElementField.SystemAbbr,
            ElementField.Level, ElementField.Comment, ElementField.Mark, ElementField.Size, ElementField.Model,
            ElementField.Diameter, ElementField.Width, ElementField.Height, ElementField.Largest, ElementField.Insulation
        };

        public static bool IsNumeric(ElementField field)
        {
            return field == ElementField.Diameter || field == ElementField.Width || field == ElementField.Height
                || field == ElementField.Largest || field == ElementField.Insulation;
        }

        /// <summary>
        /// Unlisted enum values fall back to the enum name, so a new field still gets a label.
        /// </summary>
        public static string GetFieldLabel(ElementField field)
        {
            switch (field)
            {
                case ElementField.Kind: return StringTable.GetCachedString848();
                case ElementField.Type: return StringTable.GetCachedString849();
                case ElementField.System: return StringTable.GetCachedString850();
                case ElementField.SystemName: return StringTable.GetCachedString851();
                case ElementField.SystemAbbr: return StringTable.GetCachedString852();
                case ElementField.Level: return StringTable.GetCachedString853();
                case ElementField.Comment: return StringTable.GetCachedString854();
                case ElementField.Mark: return StringTable.GetCachedString855();
                case ElementField.Size: return StringTable.GetCachedString856();
                case ElementField.Model: return StringTable.GetString613();
                case ElementField.Diameter: return StringTable.GetCachedString857();
                case ElementField.Width: return StringTable.GetCachedString858();
                case ElementField.Height: return StringTable.GetCachedString859();
                case ElementField.Largest: return StringTable.GetCachedString860();
                case ElementField.Insulation: return StringTable.GetCachedString861();
                default: return field.ToString();
            }
        }

        public static string GetOperatorLabel(FilterOperator op)
        {
            switch (op)
            {
                case FilterOperator.Equals: return StringTable.GetCachedString862();
                case FilterOperator.NotEquals: return StringTable.GetCachedString863();
                case FilterOperator.Contains: return StringTable.GetCachedString864();
                case FilterOperator.NotContains: return StringTable.GetCachedString865();
                case FilterOperator.StartsWith: return StringTable.GetCachedString866();
                case FilterOperator.Empty: return StringTable.GetCachedString867();
                case FilterOperator.NotEmpty: return StringTable.GetCachedString868();
                case FilterOperator.Greater: return StringTable.GetCachedString869();
                case FilterOperator.GreaterOrEqual: return StringTable.GetCachedString870();
                case FilterOperator.Less: return StringTable.GetCachedString871();
                case FilterOperator.LessOrEqual: return StringTable.GetCachedString872();
                default: return op.ToString();
            }
        }

        /// <summary>
        /// Text fields get seven operators, including the substring and emptiness tests. Numeric
        /// fields get six, including the ordering comparisons. Empty and NotEmpty exist only for
        /// text fields, so a numeric rule always needs a value.
        /// </summary>
        public static FilterOperator[] GetOperatorsFor(ElementField field)
        {
            if (!IsNumeric(field))
                return new[] { FilterOperator.Equals, FilterOperator.NotEquals, FilterOperator.Contains, FilterOperator.NotContains, FilterOperator.StartsWith, FilterOperator.Empty, FilterOperator.NotEmpty };
            return new[] { FilterOperator.Equals, FilterOperator.NotEquals, FilterOperator.Greater, FilterOperator.GreaterOrEqual, FilterOperator.Less, FilterOperator.LessOrEqual };
        }

        /// <summary>
        /// Only Empty and NotEmpty ignore Value.
        /// </summary>
        public static bool RequiresValue(FilterOperator op)
        {
            return op != FilterOperator.Empty && op != FilterOperator.NotEmpty;
        }
    }

    /// <summary>Правило фильтра по полю.</summary>
    public sealed class FilterRule
    {
        public ElementField Field;
        public FilterOperator Op;
        /// <summary>
        /// Value stays a string for both kinds of field. Numeric rules parse it through
        /// DimensionFormatter on every check.
        /// </summary>
        public string Value = string.Empty;

        /// <summary>
        /// Numeric comparisons treat values within 0.05 of each other as equal. With Value 100, an
        /// actual 100.04 passes Equals and LessOrEqual, Greater needs more than 100.05, and
        /// GreaterOrEqual accepts values down to 99.95.
        /// </summary>
        private const double NumberTolerance = 0.05;

        /// <summary>
        /// A rule counts only when its operator fits the field kind and its value is usable.
        /// Numeric fields need a parsable number, text fields need non-blank text, and
        /// Empty/NotEmpty accept anything. FilterSet ignores incomplete rules, so a half-edited
        /// rule filters nothing out.
        /// </summary>
        public bool Complete
        {
            get
            {
                if (!FieldCatalog.GetOperatorsFor(Field).Contains(Op)) return false;
                if (!FieldCatalog.RequiresValue(Op)) return true;
                if (FieldCatalog.IsNumeric(Field)) return DimensionFormatter.TryParseDouble(Value, out _);
                return !string.IsNullOrWhiteSpace(Value);
            }
        }

        /// <summary>
        /// Matches does not check Complete itself; it relies on FilterSet passing only complete
        /// rules. A null record matches nothing.
        /// </summary>
        public bool Matches(OpeningRecord record)
        {
            if (record == null) return false;
            if (FieldCatalog.IsNumeric(Field))
            {
                double? actual = record.GetNumber(Field);
                // A missing dimension or an unparsable value fails the rule outright, so records
                // without the dimension are excluded even by NotEquals.
                if (!actual.HasValue || !DimensionFormatter.TryParseDouble(Value, out double expected)) return false;
                switch (Op)
                {
                    case FilterOperator.Equals: return Math.Abs(actual.Value - expected) <= NumberTolerance;
                    case FilterOperator.NotEquals: return Math.Abs(actual.Value - expected) > NumberTolerance;
                    case FilterOperator.Greater: return actual.Value > expected + NumberTolerance;
                    case FilterOperator.GreaterOrEqual: return actual.Value >= expected - NumberTolerance;
                    case FilterOperator.Less: return actual.Value < expected - NumberTolerance;
                    case FilterOperator.LessOrEqual: return actual.Value <= expected + NumberTolerance;
                    default: return false;
                }
            }

            // Both sides are trimmed and compared ignoring case under the current culture. A null
            // field value reads as empty, so Empty matches it.
            string text = (record.GetText(Field) ?? string.Empty).Trim();
            string pattern = (Value ?? string.Empty).Trim();
            switch (Op)
            {
                case FilterOperator.Equals: return string.Equals(text, pattern, StringComparison.CurrentCultureIgnoreCase);
                case FilterOperator.NotEquals: return !string.Equals(text, pattern, StringComparison.CurrentCultureIgnoreCase);
                case FilterOperator.Contains: return text.IndexOf(pattern, StringComparison.CurrentCultureIgnoreCase) >= 0;
                case FilterOperator.NotContains: return text.IndexOf(pattern, StringComparison.CurrentCultureIgnoreCase) < 0;
                case FilterOperator.StartsWith: return text.StartsWith(pattern, StringComparison.CurrentCultureIgnoreCase);
                case FilterOperator.Empty: return text.Length == 0;
                case FilterOperator.NotEmpty: return text.Length > 0;
                default: return false;
            }
        }

        /// <summary>
        /// Produces a separate rule object, so edits to the copy leave the original unchanged.
        /// </summary>
        public FilterRule Clone()
        {
            return new FilterRule { Field = Field, Op = Op, Value = Value };
        }
    }

    /// <summary>Набор правил фильтра проёмов.</summary>
    public sealed class FilterSet
    {
        /// <summary>
        /// When set, IsMatch returns the negation of the combined rule result.
        /// </summary>
        public bool OnlyFound;
        /// <summary>
        /// True combines active rules with AND, false with OR.
        /// </summary>
        public bool MatchAll = true;
        public List<FilterRule> Rules = new List<FilterRule>();

        private const char Sep = ';';

        /// <summary>
        /// Re-evaluated on every access, so a rule becomes active or inactive as soon as its
        /// Complete state changes.
        /// </summary>
        private IEnumerable<FilterRule> Active => Rules.Where(rule => rule.Complete);

        public bool IsActive => Active.Any();

        /// <summary>
        /// With no active rule this returns false in both modes, rather than the true that All
        /// would give on an empty list.
        /// </summary>
        public bool MatchesRules(OpeningRecord record)
        {
            List<FilterRule> active = Active.ToList();
            if (active.Count == 0) return false;
            if (!MatchAll) return active.Any(rule => rule.Matches(record));
            return active.All(rule => rule.Matches(record));
        }

        /// <summary>
        /// With no active rule the answer is false whatever OnlyFound says; otherwise OnlyFound
        /// flips the rule result.
        /// </summary>
        public bool IsMatch(OpeningRecord record)
        {
            if (!IsActive) return false;
            bool found = MatchesRules(record);
            if (!OnlyFound) return found;
            return !found;
        }

        /// <summary>
        /// Clones each rule, so the copy's rule list can be edited without touching this set.
        /// </summary>
        public FilterSet Clone()
        {
            return new FilterSet { OnlyFound = OnlyFound, MatchAll = MatchAll, Rules = Rules.Select(rule => rule.Clone()).ToList() };
        }

        /// <summary>
        /// Builds the active-rule count, the matching plural noun and a label chosen by OnlyFound,
        /// all from the string table. With no active rules a single fixed string is returned
        /// instead.
        /// </summary>
        public string Summary
        {
            get
            {
                int count = Active.Count();
                if (count == 0) return StringTable.GetCachedString873();
                return count.ToString() + StringTable.GetString123()
                    + Plural(count, StringTable.GetCachedString874(), StringTable.GetCachedString875(), StringTable.GetCachedString876())
                    + StringTable.GetString28()
                    + (OnlyFound ? StringTable.GetCachedString878() : StringTable.GetCachedString877());
            }
        }

        /// <summary>
        /// Chooses among three noun forms by the last two digits. 1, 21 and 101 take one; 2–4 and
        /// 22–24 take few; 0, 5–20, 25 and 111–114 take many, because 11–14 are kept out of the
        /// first two forms.
        /// </summary>
        static string Plural(int count, string one, string few, string many)
        {
            int lastDigit = count % 10;
            int lastTwo = count % 100;
            if (lastDigit == 1 && lastTwo != 11) return one;
            if (lastDigit >= 2 && lastDigit <= 4 && (lastTwo < 10 || lastTwo >= 20)) return few;
            return many;
        }

        /// <summary>
        /// Writes only complete rules, and returns an empty string when there are none, which Parse
        /// turns back into a default set. The layout is the OnlyFound marker, the MatchAll marker,
        /// then one part per rule with field name, operator name and escaped value.
        /// </summary>
        public string Serialize()
        {
            List<FilterRule> active = Active.ToList();
            if (active.Count == 0) return string.Empty;
            var parts = new List<string>
            {
                OnlyFound ? StringTable.GetCachedString879() : StringTable.GetString395(),
                MatchAll ? StringTable.GetCachedString881() : StringTable.GetCachedString880()
            };
            // EscapeDataString percent-encodes ';' and ',' inside the value, so a value cannot
            // split the outer list or a rule's items.
            foreach (FilterRule rule in active)
                parts.Add(rule.Field.ToString() + StringTable.GetCachedString882() + rule.Op.ToString() + StringTable.GetCachedString882() + Uri.EscapeDataString(rule.Value ?? string.Empty));
            return string.Join(Sep.ToString(), parts);
        }

        /// <summary>
        /// Blank text yields a set with MatchAll on, OnlyFound off and no rules. OnlyFound is set
        /// only by an exact ordinal match with its marker. MatchAll is turned off only by an exact
        /// match with the OR marker, so any other second part keeps AND.
        /// </summary>
        public static FilterSet Parse(string text)
        {
            var set = new FilterSet();
            if (string.IsNullOrWhiteSpace(text)) return set;
            string[] parts = text.Split(Sep);
            if (parts.Length != 0)
                set.OnlyFound = string.Equals(parts[0], StringTable.GetCachedString879(), StringComparison.Ordinal);
            if (parts.Length > 1)
                set.MatchAll = !string.Equals(parts[1], StringTable.GetCachedString880(), StringComparison.Ordinal);
            // Each rule part is split on ',' and needs at least three items whose first two parse
            // as enum names or numbers. Extra items are ignored, and a bad part is skipped without
            // failing the whole parse.
            for (int i = 2; i < parts.Length; i++)
            {
                string[] items = parts[i].Split(',');
                if (items.Length >= 3 && Enum.TryParse(items[0], out ElementField field) && Enum.TryParse(items[1], out FilterOperator op))
                {
                    string value;
                    try
                    {
                        value = Uri.UnescapeDataString(items[2]);
                    }
                    catch (UriFormatException)
                    {
                        // A malformed percent escape drops only this rule.
                        continue;
                    }
                    // Rules are added without checking Complete; incomplete ones stay inert
                    // because Active filters them out.
                    set.Rules.Add(new FilterRule { Field = field, Op = op, Value = value });
                }
            }
            return set;
        }

        /// <summary>
        /// Collects up to limit suggestion values for a field from the records; null records give
        /// an empty list.
        /// </summary>
        public static List<string> GetDistinctValues(IEnumerable<OpeningRecord> records, ElementField field, int limit = 200)
        {
            if (FieldCatalog.IsNumeric(field))
            {
                // Numbers are rounded to one decimal before Distinct, so 12.04 and 12.01 both
                // become 12.0. They are then sorted ascending and formatted with a string-table
                // format in the current culture.
                return (records ?? Enumerable.Empty<OpeningRecord>())
                    .Select(record => record.GetNumber(field))
                    .Where(number => number.HasValue)
                    .Select(number => Math.Round(number.Value, 1))
                    .Distinct()
                    .OrderBy(number => number)
                    .Take(limit)
                    .Select(number => number.ToString(StringTable.GetCachedString955(), CultureInfo.CurrentCulture))
                    .ToList();
            }
            // Trimmed non-empty texts are grouped without regard to case under the current
            // culture, ordered most frequent first with ties alphabetical, and cut to limit. Each
            // group is reported in the spelling of its first occurrence, so Wall, wall, Slab gives
            // Wall then Slab.
            return (records ?? Enumerable.Empty<OpeningRecord>())
                .Select(record => (record.GetText(field) ?? string.Empty).Trim())
                .Where(text => text.Length > 0)
                .GroupBy(text => text, StringComparer.CurrentCultureIgnoreCase)
                .OrderByDescending(group => group.Count())
                .ThenBy(group => group.Key, StringComparer.CurrentCulture)
                .Take(limit)
                .Select(group => group.First())
                .ToList();
        }
    }

    /// <summary>Настройки пользователя в файле вида «ключ=значение».</summary>
    public static partial class AppSettings
    {
        public const string TabKey = "tab";
        public const string ScheduleKey = "schedule";
        public const string UpdateAcceptedKey = "update-accepted";
        public const string AutoGraphsKey = "auto-graphs";

        /// <summary>
        /// Each line is split at its first '='. Lines with no '=', or with '=' at the start, are
        /// skipped. The key is kept untrimmed, the value is trimmed, and a later duplicate key
        /// overwrites an earlier one. Exceptions are swallowed, so an unreadable file looks like an
        /// empty one.
        /// </summary>
        static Dictionary<string, string> Read()
        {
            var settings = new Dictionary<string, string>();
            try
            {
                if (!System.IO.File.Exists(PathOfFile)) return settings;
                foreach (var line in System.IO.File.ReadAllLines(PathOfFile, System.Text.Encoding.UTF8))
                {
                    int s = line.IndexOf('=');
                    if (s > 0) settings[line.Substring(0, s)] = line.Substring(s + 1).Trim();
                }
            }
            catch { }
            return settings;
        }

        /// <summary>
        /// Returns the stored mode only when it equals one of five accepted string-table values; a
        /// missing key or any other text gives null.
        /// </summary>
        public static string GetMode()
        {
            if (!Read().TryGetValue(StringTable.GetCachedString894(), out var value)) return null;
            return value == StringTable.GetString83() || value == StringTable.GetString87() || value == StringTable.GetString250()
                || value == StringTable.GetString251() || value == StringTable.GetString252() ? value : null;
        }

        /// <summary>
        /// A null mode is stored as the first of the accepted values.
        /// </summary>
        public static void SetMode(string value) => Write(StringTable.GetCachedString894(), value ?? StringTable.GetString83());

        /// <summary>
        /// Only the two markers that SetFlag writes are recognised; a missing key or any other text
        /// returns def.
        /// </summary>
        public static bool GetFlag(string key, bool def)
        {
            if (!Read().TryGetValue(key, out var value)) return def;
            return value == StringTable.GetString529() ? true : value == StringTable.GetString194() ? false : def;
        }

        public static void SetFlag(string key, bool value) => Write(key, value ? StringTable.GetString529() : StringTable.GetString194());
    }
}
