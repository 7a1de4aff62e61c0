/*
 * Parses user-entered numbers with either a comma or a dot as the decimal separator, and checks
 * integers against inclusive bounds, returning null on success or a localized error message.
 */
#region Namespaces
using System;
using System.Globalization;
using App.Localization;
#endregion

namespace ApartmentNumbering
{
    /// <summary>Разбор и проверка чисел, введённых пользователем.</summary>
    public static class NumberValidation
    {
        public static bool TryParseInvariant(string text, out double value)
        {
            value = 0d;
            // Turning commas into dots makes 2,5 parse as 2.5, but a grouped 1,000.5 becomes
            // 1.000.5 and fails.
            string normalized = (text ?? string.Empty).Trim().Replace(',', '.');
            if (normalized.Length == 0)
            {
                return false;
            }

            // Without these checks, NaN and infinity symbols would pass NumberStyles.Float.
            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !double.IsNaN(value)
                && !double.IsInfinity(value);
        }

        /// <summary>Возвращает null, если значение — целое в заданных границах, иначе текст ошибки.</summary>
        public static string ValidateIntegerInRange(string fieldName, string text, int min, int max, out int value)
        {
            value = 0;
            double parsed;
            if (TryParseInvariant(text, out parsed)
                && Math.Abs(parsed - Math.Round(parsed)) < 1e-9
                && parsed >= min
                && parsed <= max)
            {
                value = (int)Math.Round(parsed);
                return null;
            }

            return StringTable.TextAt609() + fieldName + StringTable.Od()
                + min.ToString(CultureInfo.InvariantCulture) + StringTable.CachedString1052()
                + max.ToString(CultureInfo.InvariantCulture) + StringTable.GetString98();
        }
    }
}
