/*
 * Represents an area either as a number or as a state: Missing when there are no rooms, Empty when
 * there is no value and Mixed when rooms disagree. FromRooms folds per-room values into one
 * AreaValue.
 */
using AlraDex.Apartments.Models;
using System.Collections.Generic;
using Math = System.Math;

namespace AlraDex.Apartments.ViewModels
{
    // Площадь: число или состояние — нет, пусто, значения расходятся
    public class AreaValue
    {
        public AreaValueState State { get; set; }
        public double Value { get; set; }

        public static AreaValue Missing() { return new AreaValue { State = AreaValueState.Missing }; }
        public static AreaValue Empty() { return new AreaValue { State = AreaValueState.Empty }; }
        public static AreaValue Mixed() { return new AreaValue { State = AreaValueState.Mixed }; }
        public static AreaValue Of(double value) { return new AreaValue { State = AreaValueState.Value, Value = value }; }

        // Свёртка значений по помещениям: числа сравниваются после округления до digits знаков
        public static AreaValue FromRooms(IList<double?> rooms, int digits)
        {
            if (rooms == null || rooms.Count == 0)
                return Missing();
            // Each value is compared with the first after rounding. With digits 2, 10.004 and
            // 10.001 give Of(10.0), while 10.004 and 10.006 give Mixed. A null next to a number
            // gives Mixed, and all nulls give Empty.
            var first = Round(rooms[0], digits);
            foreach (var r in rooms)
                if (!Equals(Round(r, digits), first))
                    return Mixed();
            return first.HasValue ? Of(first.Value) : Empty();
        }

        internal static double? Round(double? value, int digits)
        {
            // AwayFromZero rounds halves up in magnitude: 0.125 with 2 digits gives 0.13, not
            // 0.12.
            return value.HasValue ? Math.Round(value.Value, digits, System.MidpointRounding.AwayFromZero) : (double?)null;
        }

    }
}
