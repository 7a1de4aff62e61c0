/*
 * Holds the minimum finish height as 31 mm and as its equivalent in feet, Revit's internal length
 * unit. It tests a height in feet against that minimum and builds the user messages that report a
 * height below it, converting feet back to whole millimetres for display.
 */
using Planning;

namespace App.WallCutting
{
    /// <summary>
    /// The minimum height a finish may have, and the messages that report
    /// a finish below it.
    /// </summary>
    public static class Heights
    {
        /// <summary>
        /// Feet per millimetre, that is, 1 / 304.8.
        /// </summary>
        private const double MmToFeet = 0.0032808398950131233;

        public const double MinHeightMm = 31.0;
        /// <summary>
        /// MinHeightMm in feet: 31 × MmToFeet.
        /// </summary>
        public const double MinHeight = 0.10170603674540682;

        public static bool IsNearMinHeight(double height)
        {
            // Zero and negative heights return false; only a strictly positive height below the
            // bound counts.
            return height > 0 && height < 0.10170603574540682;
        }

        public static string ToMmText(double height)
        {
            // Dividing feet by feet-per-mm gives mm, which is rounded with Math.Round's default
            // to-even rule and formatted invariantly; for example, 0.1 ft becomes 30.48 and then
            // 30.
            return System.Math.Round(height / MmToFeet).ToString(Lookup.StringTable.GetString71(), System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string HeightMessage(FinishKind kind, double height)
        {
            // Base finishes get their own wording; both texts quote the measured height in mm and
            // MinHeightMm, whose value 31.0 prints as 31.
            return kind != FinishKind.Base
                ? Lookup.StringTable.GetString419() + ToMmText(height) + Lookup.StringTable.GetString420() + MinHeightMm + Lookup.StringTable.GetString421()
                : Lookup.StringTable.GetString422() + ToMmText(height) + Lookup.StringTable.GetString420() + MinHeightMm + Lookup.StringTable.GetString423();
        }

        /// <summary>
        /// The refusal for a height, naming the elements that are affected.
        /// </summary>
        public static string HeightListMessage(double height, System.Collections.Generic.IList<string> names)
        {
            // Unlike HeightMessage, the height is formatted directly with a format string and not
            // converted from feet; the names are shown as a count plus at most three distinct
            // names.
            return Lookup.StringTable.GetString424() + height.ToString(Lookup.StringTable.GetString68(), System.Globalization.CultureInfo.InvariantCulture) + Lookup.StringTable.GetString420() + MinHeightMm + Lookup.StringTable.GetString425() + ListFormatter.CountAndJoin(names, 3) + Lookup.StringTable.GetString426();
        }

        public static string HeightNameMessage(string name, int count)
        {
            // Appends the minimum and the given count after the name.
            return name + Lookup.StringTable.GetString427() + MinHeightMm + Lookup.StringTable.GetString428() + count + Lookup.StringTable.GetString429();
        }
    }
}
