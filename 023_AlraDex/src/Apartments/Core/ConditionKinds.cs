/*
 * Names the condition kinds a classification row can use. All returns their localized names from
 * StringTable, and the text constants sit alongside them.
 */
using System.Collections.Generic;
using App.Localization;

namespace Apartments.Core
{
    /// <summary>
    /// Виды условий строки классификации.
    /// </summary>
    public static class ConditionKinds
    {
        public const string LivingRooms = "Количество жилых комнат";
        public const string MinArea = "Минимальная площадь";
        public const string MaxArea = "Максимальная площадь";
        public const string Contains = "Содержит помещение";
        public const string NotContains = "Не содержит помещение";
        public const string Mezzanine = "Антресоль";
        public const string Levels = "Количество уровней";
        public const string Parameter = "Параметр помещения";

        /// <summary>
        /// Each read builds a fresh list, so a caller can change it without affecting anyone else.
        /// ConditionCell's default Kind is the same text as this list's first entry.
        /// </summary>
        public static List<string> All => new List<string>
        {
            StringTable.ConditionLivingRooms(),
            StringTable.ConditionMinArea(),
            StringTable.ConditionMaxArea(),
            StringTable.ConditionContains(),
            StringTable.ConditionNotContains(),
            StringTable.ConditionMezzanine(),
            StringTable.ConditionLevels(),
            StringTable.ConditionParameter(),
        };
    }
}
