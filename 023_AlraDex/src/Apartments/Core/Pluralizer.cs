/*
 * Formats counts with a choice among three word forms, then builds apartment titles and summaries
 * from them. FormatCount holds the rule. FormatRooms, FormatLevels and FormatAreaUnits pass it
 * their StringTable word forms, and the title and summary methods join those results with
 * StringTable separators.
 */
using System;
using System.Globalization;
using App.Localization;

namespace Apartments.Core
{
    /// <summary>
    /// Числа со словом в нужной форме множественного числа и составные подписи квартир.
    /// </summary>
    public static class Pluralizer
    {
        /// <summary>
        /// Число и слово в форме для 1, для 2–4 или для остальных; 11–19 всегда в последней форме.
        /// </summary>
        public static string FormatCount(int count, string one, string few, string many)
        {
            // Only the last two digits decide the form, and the sign is dropped. For example, 112
            // gives tail 12 and the many form, 21 gives last digit 1 and the one form, 23 gives
            // few, and 25 or 0 gives many.
            int tail = Math.Abs(count) % 100;
            int last = tail % 10;
            string word;
            if (tail >= 11 && tail <= 19)
            {
                word = many;
            }
            else if (last == 1)
            {
                word = one;
            }
            else if (last >= 2 && last <= 4)
            {
                word = few;
            }
            else
            {
                word = many;
            }
            // The number itself keeps its sign and is written in the current culture.
            return count.ToString(CultureInfo.CurrentCulture) + StringTable.GetString104() + word;
        }

        public static string FormatRooms(int count)
        {
            return FormatCount(count, StringTable.TextAt633(), StringTable.RoomsFew(), StringTable.RoomsMany());
        }

        public static string FormatLevels(int count)
        {
            return FormatCount(count, StringTable.LevelsOne(), StringTable.LevelsFew(), StringTable.LevelsMany());
        }

        public static string FormatAreaUnits(int count)
        {
            return FormatCount(count, StringTable.AreaUnitsOne(), StringTable.GetString242(), StringTable.GetString241());
        }

        /// <summary>
        /// Заголовок квартиры: имя, число комнат и, если уровней больше одного, число уровней.
        /// </summary>
        public static string FormatApartmentTitle(string name, int rooms, int levels)
        {
            string title = StringTable.GetString181() + (name ?? string.Empty).Trim() + StringTable.TitleSeparator() + FormatRooms(rooms);
            // An apartment with one level, or with zero or fewer, gets no level part.
            if (levels > 1)
            {
                title = title + StringTable.TitleSeparator() + FormatLevels(levels);
            }
            return title;
        }

        public static string FormatSummary(int count, int first, int second)
        {
            string summary = FormatAreaUnits(count);
            // A first or second value of zero or less is left out of the summary.
            if (first > 0)
            {
                summary = summary + StringTable.SummaryFirstPrefix() + first.ToString(CultureInfo.CurrentCulture);
            }
            if (second > 0)
            {
                summary = summary + StringTable.SummarySecondPrefix() + second.ToString(CultureInfo.CurrentCulture);
            }
            return summary;
        }
    }
}
