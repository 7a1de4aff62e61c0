using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ParamsCore;

/// <summary>
/// Collects parameter values across the selected elements and prepares compact summaries
/// for label previews: the sum of numeric values and the list of distinct texts.
/// </summary>
public sealed class ValueAggregator
{
    public const string TextKind = "text";
    public const int MaxValues = 30;

    private readonly Dictionary<string, ValueSummary> _entries =
        new Dictionary<string, ValueSummary>(StringComparer.Ordinal);

    /// <summary>Adds a numeric value to an aggregator entry. <paramref name="kind"/> is the measurement
    /// kind (see <see cref="ValueSummary.Kind"/>); <paramref name="kindLabel"/> is its display name.</summary>
    public void AddTotal(string name, string kind, string kindLabel, double value)
    {
        // An entry with no name is dropped and not counted.
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        // A null kind and an empty kind land in the same entry.
        kind = kind ?? string.Empty;
        var key = name + "\u0000" + kind;
        if (!_entries.TryGetValue(key, out var entry))
        {
            _entries[key] = entry = new ValueSummary { Name = name, Kind = kind, KindLabel = kindLabel ?? string.Empty };
        }

        entry.Total += value;
        // Count is the number of values added, so it can be higher than the number of distinct
        // texts.
        entry.Count++;
    }

    /// <summary>Adds a text value to an aggregator entry ("text" kind).</summary>
    public void AddValueCount(string name, string storageTypeLabel, string value)
    {
        // Empty texts are ignored and do not raise Count.
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(value))
        {
            return;
        }

        var key = name + "\u0000" + TextKind;
        if (!_entries.TryGetValue(key, out var entry))
        {
            _entries[key] = entry = new ValueSummary { Name = name, Kind = TextKind, KindLabel = storageTypeLabel ?? string.Empty };
        }

        // The same text again only raises its own count, e.g. "A" three times is one key with
        // count 3.
        entry.Values[value] = entry.Values.TryGetValue(value, out var n) ? n + 1 : 1;
        entry.Count++;
    }

    /// <summary>
    /// Turns value counts into a line of distinct values in alphabetical order;
    /// values beyond the limit are only counted.
    /// </summary>
    public static string JoinTopValues(IDictionary<string, int> values, int max = MaxValues)
    {
        if (values == null || values.Count == 0)
        {
            return string.Empty;
        }

        var ordered = values
            .OrderBy(pair => pair.Key, StringComparer.CurrentCulture)
            .ToList();

        var shown = ordered
            .Take(Math.Max(1, max))
            .Select(pair => pair.Value > 1 ? pair.Key + "×" + pair.Value.ToString(CultureInfo.CurrentCulture) : pair.Key);
        var text = string.Join("; ", shown);

        // With 32 distinct values and the limit 30, the last 2 are only counted and appended as a
        // number.
        var rest = ordered.Count - Math.Max(1, max);
        return rest > 0 ? text + " (+" + rest.ToString(CultureInfo.CurrentCulture) : text;
    }

    /// <summary>Parameters collected from the selected elements, sorted by name.</summary>
    public IList<ValueSummary> GetDisplayEntries()
    {
        // Grouping uses the current-culture comparer, so names equal under it count as one name
        // even though the entry keys compare ordinally.
        var ambiguousNames = new HashSet<string>(
            _entries.Values
                .GroupBy(entry => entry.Name, StringComparer.CurrentCulture)
                .Where(group => group.Count() > 1)
                .Select(group => group.Key),
            StringComparer.CurrentCulture);

        // Display is written onto the stored entries, so each call sets it again.
        foreach (var entry in _entries.Values)
        {
            // A name shared by several kinds gets a suffix with the kind's name, otherwise a plain name.
            if (!ambiguousNames.Contains(entry.Name))
            {
                entry.Display = entry.Name;
                continue;
            }

            // An empty kind label falls back to the raw kind.
            var suffix = string.IsNullOrEmpty(entry.KindLabel) ? entry.Kind : entry.KindLabel;
            entry.Display = entry.Name + " [" + suffix;
        }

        // Sorting by name, then by display text, keeps entries of the same name together.
        return _entries.Values
            .OrderBy(entry => entry.Name, StringComparer.CurrentCulture)
            .ThenBy(entry => entry.Display, StringComparer.CurrentCulture)
            .ToList();
    }
}
