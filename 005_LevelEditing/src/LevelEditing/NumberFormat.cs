using System;
using System.Globalization;
using AlraDex.Core.Localization;

namespace LevelEditing
{
    /// <summary>Number formatting for the millimetre readouts, always in whole millimetres.</summary>
    public static class NumberFormat
    {
        /// <summary>Rounds to whole millimetres; adding zero turns a negative zero into a plain zero.</summary>
        public static double RoundToWhole(double mm) { return Math.Round(mm) + 0d; }

        /// <summary>Displayed text for mm in the current culture, always as a whole number.</summary>
        public static string FormatCurrent(double mm) { return RoundToWhole(mm).ToString(RB.Label("format.number"), CultureInfo.CurrentCulture); }

        /// <summary>Like FormatCurrent, with a leading sign for positive values.</summary>
        public static string FormatWithSign(double mm)
        {
            // Rounding comes before the sign test, so 0.4 rounds to 0 and gets no plus sign, while
            // 0.6 shows as "+1".
            double rounded = RoundToWhole(mm);
            // Only a strictly positive rounded value gets an added "+"; zero and negative values
            // get no added sign.
            return (rounded > 0 ? "+" : string.Empty) + rounded.ToString(RB.Label("format.number"), CultureInfo.CurrentCulture);
        }

        /// <summary>Culture-invariant form.</summary>
        public static string FormatInvariant(double mm) { return RoundToWhole(mm).ToString(RB.Label("format.number"), CultureInfo.InvariantCulture); }
    }
}
