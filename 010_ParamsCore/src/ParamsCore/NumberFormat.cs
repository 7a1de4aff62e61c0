using System;
using System.Globalization;

namespace ParamsCore;

/// <summary>
/// Scale and rounding for a param's numbers: multiply values by a factor,
/// and round to a chosen number of decimal places.
/// </summary>
public sealed class NumberFormat
{
    public double Factor = 1d;
    public int? Decimals;

    /// <summary>The most decimal places a value is rounded to.</summary>
    public const int MaxDecimals = 5;

    /// <summary>True when values are shown unscaled and with no extra rounding.</summary>
    public bool IsPlain => Factor == 1d && !Decimals.HasValue;

    /// <summary>Rounding step of the shown value: 0.001 for three decimals; null when the value is shown as is.</summary>
    public double? Accuracy => Decimals.HasValue ? Math.Pow(10, -Decimals.Value) : (double?)null;

    /// <summary>Parses a scale factor; an empty string means 1 (no conversion).</summary>
    public static double? ParseNumber(string text)
    {
        // Spaces and non-breaking spaces are removed, so "1 000" reads as 1000.
        var clean = (text ?? string.Empty).Replace("\u00A0", string.Empty).Replace(" ", string.Empty);
        if (clean.Length == 0)
        {
            return 1;
        }

        // A comma is read as the decimal point, so "0,001" gives 0.001.
        var normalized = clean.Replace(',', '.');
        if (!double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            return null;
        }

        // NaN, infinity and zero are rejected, so the factor stays finite and nonzero.
        return double.IsNaN(value) || double.IsInfinity(value) || value == 0 ? (double?)null : value;
    }

    /// <summary>The number as shown on a label: scaled and rounded if asked.</summary>
    public string FormatValue(double value)
    {
        var adjusted = value * Factor;
        if (Decimals.HasValue)
        {
            return FormatRounded(adjusted, Decimals.Value);
        }

        // G15 keeps 15 significant digits, which hides tiny floating-point noise after scaling.
        if (Factor != 1)
        {
            return adjusted.ToString("G15", CultureInfo.CurrentCulture);
        }

        // With no factor and no decimals the label shows a whole number, e.g. 12.6 becomes "13".
        return Math.Round(adjusted).ToString("0", CultureInfo.CurrentCulture);
    }

    /// <summary>The scaled number: unlike the label, with no rounding it keeps full precision.</summary>
    public string FormatRaw(double value)
    {
        var adjusted = value * Factor;
        return Decimals.HasValue ? FormatRounded(adjusted, Decimals.Value) : adjusted.ToString("G15", CultureInfo.CurrentCulture);
    }

    private static string FormatRounded(double value, int decimals)
    {
        // Decimals are clamped to 0..MaxDecimals.
        decimals = Math.Max(0, Math.Min(MaxDecimals, decimals));
        // Midpoints round away from zero (2.5 to 3, not 2), and "F" pads with zeros, e.g. 1 with
        // two decimals is "1.00".
        return Math.Round(value, decimals, MidpointRounding.AwayFromZero)
            .ToString("F" + decimals.ToString(), CultureInfo.CurrentCulture);
    }
}
