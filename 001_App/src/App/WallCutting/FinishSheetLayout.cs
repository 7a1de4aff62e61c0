/*
 * Holds the finish schedule sheet's name, its thirteen header texts read from StringTable on first
 * use, thirteen matching column widths and a two-decimal rounding helper.
 */
namespace App.WallCutting;

using System;
using Lookup;

/// <summary>
/// Name, header and column widths of the finish schedule sheet.
/// </summary>
public static class FinishSheetLayout
{
    public const string SheetName = "Ведомость отделки";

    public static double RoundToCents(double value)
    {
        double rounded = Math.Round(value, 2, MidpointRounding.AwayFromZero);
        // Adding 0.0 turns a negative zero into positive zero, so -0.001 rounds to 0 rather than
        // -0.
        return rounded + 0.0;
    }

    public static readonly string[] Header = {
        StringTable.GetString479(), StringTable.GetString480(),
        StringTable.GetString481(), StringTable.GetString482(),
        StringTable.GetString483(), StringTable.GetString484(),
        StringTable.GetString485(), StringTable.GetString486(),
        StringTable.GetString487(), StringTable.GetString488(),
        StringTable.GetString489(), StringTable.GetString490(),
        StringTable.GetString491()
    };

    /// <summary>
    /// One width per Header entry.
    /// </summary>
    private static readonly double[] Widths = {
        11, 9, 24, 17, 22, 18, 22, 19, 24, 24, 24, 24, 20
    };
}
