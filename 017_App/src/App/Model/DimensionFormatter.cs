using System;
using System.Globalization;
using Strings;

namespace App.Model;

/// <summary>
/// Parsing, range checks and formatting of typed numeric values.
/// </summary>
public static class DimensionFormatter
{
    /// <summary>Parses a number as typed, accepting a comma as the decimal separator.</summary>
    public static bool TryParseDouble(string text, out double value)
    {
        value = 0;
        // Null counts as empty. A comma becomes a dot, so "1,5" parses as 1.5, while "1,000.5"
        // becomes "1.000.5" and fails.
        string s = (text ?? string.Empty).Trim().Replace(',', '.');
        if (s.Length == 0) return false;
        // The invariant parse accepts text such as "NaN" or "Infinity", so those results are
        // rejected here.
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            && !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <returns>null when valid; otherwise a message naming the field and the allowed range.</returns>
    public static string ValidateRange(string name, string text, double min, double max, out double value)
    {
        // Both limits are inclusive. On failure value is reset to 0, so callers never see an
        // out-of-range number.
        if (TryParseDouble(text, out value) && value >= min && value <= max) return null;
        value = 0;
        return StringTable.GetString672() + name + StringTable.GetString673() + FormatLimit(min) + StringTable.GetString674() + FormatLimit(max) + StringTable.GetString132();
    }

    /// <summary>Same, with a noun for the unit in the message.</summary>
    public static string ValidateRangeWithUnit(string name, string text, double min, double max, string noun, out double value)
    {
        if (TryParseDouble(text, out value) && value >= min && value <= max) return null;
        value = 0;
        return StringTable.GetString672() + name + StringTable.GetString675() + noun + StringTable.GetString676() + FormatLimit(min) + StringTable.GetString674() + FormatLimit(max) + StringTable.GetString132();
    }

    /// <summary>
    /// The invariant culture keeps the dot as decimal separator whatever the UI culture.
    /// </summary>
    public static string FormatNumber(double metres) => metres.ToString(StringTable.GetString125(), CultureInfo.InvariantCulture);
    static string FormatLimit(double m) => m.ToString(StringTable.GetString418(), CultureInfo.InvariantCulture);
}
