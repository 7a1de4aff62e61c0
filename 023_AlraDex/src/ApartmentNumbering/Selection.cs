/*
 * Checks a start number, assigns apartment labels in place and reports labels that clash with
 * units that are already numbered, all without touching the model. Labels are compared through
 * NormalizeLabel, so prefix case and leading zeros do not make two labels differ. Every comparison
 * is limited to one numbering group from GetNumberingGroup, whose key depends on the per-level and
 * continuous settings. AssignLabels fills each UnitLabel.Now, and the caller then writes those
 * values back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Localization;
using AlraDex.Apartments.Models;

namespace ApartmentNumbering
{
    /// <summary>
    /// One unit to number: its group, level and prefix, the label it had, and whether that label is
    /// kept. Null text arguments become empty strings.
    /// </summary>
    public sealed class UnitLabel
    {
        public UnitLabel(string group, double level, string prefix, string originalLabel, bool held)
        {
            Group = group ?? string.Empty;
            Level = level;
            Prefix = prefix ?? string.Empty;
            OriginalLabel = originalLabel ?? string.Empty;
            Held = held;
            // Held units start with their own label; the others stay empty until AssignLabels sets
            // one.
            Now = held ? OriginalLabel : string.Empty;
        }

        public string Group    { get; }

        public double Level    { get; }

        public string Prefix   { get; }

        public string OriginalLabel { get; }

        public bool Held       { get; }

        public string Now      { get; internal set; }
    }

    /// <summary>
    ///     Logic behind batch renumbering of apartments: the start-number check, the
    ///     label assignment, the collision check against already numbered units and the
    ///     numbering group key. No document writes (the caller writes the parameter values).
    /// </summary>
    public static class UnitNumbering
    {
        private const char Separator = '\u0001';

        /// <summary>
        /// Longest accepted start number in characters, leading zeros included.
        /// </summary>
        public const int MaxWidth = 9;

        /// <summary>
        /// Returns null when the text is blank or usable, and otherwise a message for the user.
        /// Digit-only text is parsed before its length is checked, so "3000000000" gets the
        /// overflow message, while "0000000001" parses to 1 but fails the width check at ten
        /// characters.
        /// </summary>
        public static string ValidateStartNumber(string text)
        {
            var trimmed = (text ?? string.Empty).Trim();
            if (trimmed.Length == 0) return null;
            if (trimmed.All(c => c >= '0' && c <= '9'))
            {
                if (!int.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out var value)) return StringTable.OH();
                if (value == 0) return StringTable.Oh();
                return trimmed.Length > MaxWidth
                    ? StringTable.OI() + MaxWidth.ToString(CultureInfo.CurrentCulture) + StringTable.Oi() + MaxWidth.ToString(CultureInfo.CurrentCulture) + StringTable.GetString98()
                    : null;
            }
            // Text such as "-5" gets a message of its own; any other text gets a general message
            // that quotes the trimmed input.
            return trimmed.Length > 1 && trimmed[0] == '-' && trimmed.Substring(1).All(c => c >= '0' && c <= '9')
                ? StringTable.Og()
                : StringTable.Na() + trimmed + StringTable.OG();
        }

        /// <summary>
        /// Returns the trimmed original labels of batch units whose key already exists among
        /// context units in the same numbering group. Each key is reported once, and a null
        /// argument gives an empty list.
        /// </summary>
        public static List<string> FindConflictingLabels(IList<UnitLabel> batch, IList<UnitLabel> context, ApartmentsSettings settings)
        {
            List<string> result;
            result = new List<string>();
            Dictionary<string, HashSet<string>> keysByGroup;
            HashSet<string> added;
            string contextKey;
            string batchKey;
            HashSet<string> groupKeys;
            if (batch == null || context == null || settings == null) return result;
            keysByGroup = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (var contextUnit in context)
            {
                contextKey = contextUnit != null ? NormalizeLabel(contextUnit.OriginalLabel) : null;
                if (contextKey != null)
                {
                    var group = GetNumberingGroup(contextUnit, settings);
                    HashSet<string> keys;
                    if (!keysByGroup.TryGetValue(group, out keys)) keysByGroup[group] = keys = new HashSet<string>(StringComparer.Ordinal);
                    keys.Add(contextKey);
                }
            }
            added = new HashSet<string>(StringComparer.Ordinal);
            foreach (var unit in batch)
            {
                batchKey = unit != null ? NormalizeLabel(unit.OriginalLabel) : null;
                // The added set drops repeats by key, so if a batch holds both "a01" and "A1",
                // only the first is reported.
                if (batchKey != null && keysByGroup.TryGetValue(GetNumberingGroup(unit, settings), out groupKeys) && groupKeys.Contains(batchKey) && added.Add(batchKey))
                    result.Add(unit.OriginalLabel.Trim());
            }
            return result;
        }

        public static string CheckPrefixRequirement(string prefix, bool first, bool second, bool third)
        {
            // A message comes back only when the prefix is empty but not null and at least one
            // flag is set.
            if (prefix == null || prefix.Length > 0) return null;
            return first || second || third ? StringTable.OJ() : null;
        }

        /// <summary>
        /// Walks the units in the given order, so each group should be contiguous: a group that
        /// appears again after another restarts at the start number unless numbering is continuous.
        /// Labels of held units are reserved within their numbering group and skipped.
        /// </summary>
        public static void AssignLabels(IList<UnitLabel> units, ApartmentsSettings settings)
        {
            if (units == null || units.Count == 0 || settings == null) return;
            int width, startNumber;
            width = ApartmentNumberer.GetDigitCount(settings.StartNumber);
            startNumber = ApartmentNumberer.ParsePositiveOrOne(settings.StartNumber);
            var heldKeys = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (var unit in units)
            {
                if (unit != null && unit.Held)
                {
                    var key = NormalizeLabel(unit.OriginalLabel);
                    if (key != null)
                    {
                        var group = GetNumberingGroup(unit, settings);
                        HashSet<string> keys;
                        if (!heldKeys.TryGetValue(group, out keys)) heldKeys[group] = keys = new HashSet<string>(StringComparer.Ordinal);
                        keys.Add(key);
                    }
                }
            }
            int carried, next, candidate;
            carried = startNumber;
            next = startNumber;
            string currentGroup = null, label;
            bool groupStart = true;
            double lastLevel = 0;
            foreach (var unit in units)
            {
                if (unit == null) continue;
                // When the group changes under continuous numbering, the counter carries over; the
                // null check keeps the first group at the start number.
                if (!(string.Equals(currentGroup, unit.Group, StringComparison.Ordinal))) { if (currentGroup != null && settings.ContinuousNumbering) { carried = next; } currentGroup = unit.Group; next = settings.ContinuousNumbering ? carried : startNumber; groupStart = true; }
                // Held units keep their label and do not advance the counter or update lastLevel.
                if (unit.Held)
                {
                    unit.Now = unit.OriginalLabel;
                    continue;
                }
                // With per-level reset, the counter restarts at each group start and whenever the
                // level differs by more than 1e-06 from the last unit that was numbered.
                if (settings.NumberingResetPerLevel && (groupStart || Math.Abs(unit.Level - lastLevel) > 1e-06)) next = startNumber;
                lastLevel = unit.Level;
                groupStart = false;
                heldKeys.TryGetValue(GetNumberingGroup(unit, settings), out HashSet<string> taken);
                candidate = next;
                label = FormatLabel(unit.Prefix, candidate, width);
                // Example: prefix "A", width 3, next 2 and "A002" held in this group gives
                // candidate 3 and label "A003", and next becomes 4.
                while (taken != null && taken.Contains(NormalizeLabel(label))) { candidate += 1; label = FormatLabel(unit.Prefix, candidate, width); }
                unit.Now = label;
                next = candidate + 1;
            }
        }

        /// <summary>
        /// PadLeft only widens, so with width 2 the number 123 stays "123".
        /// </summary>
        private static string FormatLabel(string prefix, int number, int width) =>
            (prefix ?? string.Empty) + number.ToString(CultureInfo.InvariantCulture).PadLeft(width, '0');

        public static string GetNumberingGroup(UnitLabel unit, ApartmentsSettings settings)
        {
            if (unit == null) return string.Empty;
            // Per-level reset takes priority over continuous numbering: the key joins the group,
            // the Oj string and the level formatted with invariant culture, so each level is its
            // own scope.
            if (settings != null && settings.NumberingResetPerLevel) return unit.Group + StringTable.Oj() + unit.Level.ToString(StringTable.OK(), CultureInfo.InvariantCulture);
            // Continuous numbering puts every unit into one shared scope.
            if (settings != null && settings.ContinuousNumbering) return string.Empty;
            return unit.Group;
        }

        /// <summary>Compare key for a label: the upper-cased text before the trailing digits, then the trailing digits without leading zeros.</summary>
        public static string NormalizeLabel(string label)
        {
            var trimmed = (label ?? string.Empty).Trim();
            // Blank or null labels have no key, and both callers skip them.
            if (trimmed.Length == 0) return null;
            int end = trimmed.Length;
            while (end > 0 && trimmed[end - 1] >= '0' && trimmed[end - 1] <= '9') end--;
            var head = trimmed.Substring(0, end).ToUpperInvariant();
            // A label with no trailing digits ends with the Oj string alone.
            if (end == trimmed.Length) return head + StringTable.Oj();
            var digits = trimmed.Substring(end).TrimStart('0');
            // Leading zeros are dropped, so "a-012" and "A-12" share a key; digits that are all
            // zeros are replaced by the Ng string instead of being left empty.
            return head + StringTable.Oj() + (digits.Length == 0 ? StringTable.Ng() : digits);
        }
    }
}
