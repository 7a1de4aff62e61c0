/*
 * Turns a Navisworks report unit code into a factor that converts lengths in that unit to feet or
 * to millimetres. An unrecognised code is treated as metres.
 */
namespace AlraDex.ClashManager.Services
{
    /// <summary>Размеры и расстояния коллизии хранятся в ЕИ отчёта (Navisworks).</summary>
    public static class ClashUnits
    {
        /// <summary>
        /// Feet in one metre, which is 1 / 0.3048.
        /// </summary>
        private const double FeetPerMetre = 3.280839895013123;

        /// <summary>Множитель к футам по коду ЕИ Navisworks; неизвестное — как метры.</summary>
        public static double ToFeetFactor(string units)
        {
            // Null becomes empty, and the code is trimmed and lowercased, so " MM " matches "mm".
            // Empty or unknown codes fall through to the metre factor.
            switch ((units ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "mm":
                    return FeetPerMetre / 1000.0;
                case "cm":
                    return FeetPerMetre / 100.0;
                case "m":
                    return FeetPerMetre;
                case "km":
                    return FeetPerMetre * 1000.0;
                case "um":
                    return FeetPerMetre / 1000000.0;
                case "in":
                    return 1.0 / 12.0;
                case "ft":
                    return 1.0;
                case "yrd":
                    return 3.0;
                case "mi":
                    return 5280.0;
                case "mils":
                    return 1.0 / 12.0 / 1000.0;
                case "uin":
                    return 1.0 / 12.0 / 1000000.0;
                default:
                    return FeetPerMetre;
            }
        }

        /// <summary>Множитель к миллиметрам.</summary>
        public static double ToMmFactor(string units)
        {
            // There are 304.8 mm in a foot. For example, "m" gives 3.2808… × 304.8 = 1000, and
            // "in" gives 304.8 / 12 = 25.4.
            return ToFeetFactor(units) * 304.8;
        }
    }
}
