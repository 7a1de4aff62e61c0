namespace App.WallCutting;

using System;

/// <summary>
/// Span and overlap arithmetic for plinth bands, in document feet.
/// </summary>
public static class SpanMath
{
    /// <summary>
    /// One millimetre in document feet.
    /// </summary>
    private const double MmToFeet = 1.0 / 304.8;

    /// <summary>
    /// 100 mm in document feet.
    /// </summary>
    public const double PlinthBreakFeet = 0.32808398950131235;

    /// <summary>
    /// Length of the part of the span centred on <paramref name="center"/>
    /// with width <paramref name="thickness"/> that lies within
    /// [0, <paramref name="limit"/>].
    /// </summary>
    public static double OverlapLength(
        double center,
        double thickness,
        double limit)
    {
        // The band is clipped to [0, limit]. Example: center 1, thickness 4, limit 2 gives 0 to 2,
        // length 2.
        double start = Math.Max(0.0, center - thickness / 2.0);
        double end = Math.Min(limit, center + thickness / 2.0);
        // Bands wholly outside the range give 0, never a negative length.
        return Math.Max(0.0, end - start);
    }

    /// <summary>
    /// <paramref name="width"/> times the overlap of the two ranges.
    /// </summary>
    public static double OverlapArea(
        double width,
        double firstStart,
        double firstEnd,
        double secondStart,
        double secondEnd)
    {
        double start = Math.Max(firstStart, secondStart);
        double end = Math.Min(firstEnd, secondEnd);
        // Disjoint ranges give 0 area.
        return width * Math.Max(0.0, end - start);
    }

    /// <summary>
    /// True when <paramref name="value"/> does not exceed
    /// <paramref name="plinth"/> plus <see cref="PlinthBreakFeet"/>.
    /// </summary>
    public static bool FitsWithinPlinth(
        double value,
        double plinth)
    {
        // The 1e-9 slack keeps a value equal to the limit within rounding error counting as
        // fitting.
        return value <= plinth + PlinthBreakFeet + 1e-9;
    }

    /// <summary>
    /// What is left of <paramref name="total"/> after removing
    /// <paramref name="used"/>, never below zero.
    /// </summary>
    public static double RemainingSpan(double total, double used)
    {
        return Math.Max(0.0, total - used);
    }
}
