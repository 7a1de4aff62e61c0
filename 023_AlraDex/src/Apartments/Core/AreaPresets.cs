/*
 * Lists the choices for which area a condition checks and turns a chosen text back into an
 * AreaPickKind. Presets and TryParsePreset both read their texts from StringTable, so any entry of
 * Presets parses back to its kind.
 */
using System.Collections.Generic;
using App.Localization;
using AlraDex.Apartments.Models;

namespace Apartments.Core
{
    /// <summary>
    /// Варианты площади, по которой проверяется условие.
    /// </summary>
    public static class AreaPresets
    {
        public const string Living = "Жилая площадь";
        public const string Inner = "Площадь квартиры";
        public const string Total = "Общая площадь";
        public const string TotalNoFactor = "Общая площадь без коэффициента";
        public const string AsTypes = "Как в типах квартир";

        /// <summary>
        /// A new list is built on every read, with the "as in types" choice first.
        /// </summary>
        public static List<string> Presets => new List<string>
        {
            StringTable.AreaAsTypes(),
            StringTable.AreaLiving(),
            StringTable.AreaInner(),
            StringTable.AreaTotal(),
            StringTable.AreaTotalNoFactor(),
        };

        /// <summary>
        /// Вид площади по тексту; пустой текст и «как в типах» дают вид по умолчанию.
        /// Неизвестный текст даёт общую площадь и false.
        /// </summary>
        public static bool TryParsePreset(string text, AreaPickKind fallback, out AreaPickKind kind)
        {
            // Null and surrounding spaces are ignored, so null and a blank string both take the
            // fallback branch.
            string value = (text ?? string.Empty).Trim();
            // Empty text counts as "as in types", and both return the caller's fallback kind.
            if (value.Length == 0 || value == StringTable.AreaAsTypes())
            {
                kind = fallback;
                return true;
            }
            if (value == StringTable.AreaLiving())
            {
                kind = AreaPickKind.Living;
                return true;
            }
            if (value == StringTable.AreaInner())
            {
                kind = AreaPickKind.Inner;
                return true;
            }
            if (value == StringTable.AreaTotal())
            {
                kind = AreaPickKind.Total;
                return true;
            }
            if (value == StringTable.AreaTotalNoFactor())
            {
                kind = AreaPickKind.TotalNoFactor;
                return true;
            }
            // The out value is always set: unknown text gives Total together with false.
            kind = AreaPickKind.Total;
            return false;
        }
    }
}
