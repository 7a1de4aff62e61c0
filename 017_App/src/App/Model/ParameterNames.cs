using System.Collections.Generic;
using Strings;

namespace App.Model
{
    /// <summary>
    /// Constants are compiled into every assembly that uses them, so changing a value here takes
    /// effect only after those assemblies are rebuilt. Values must stay exactly as written,
    /// including case, the prefixes and the spaces inside the elevation names.
    /// </summary>
    public static class ParameterNames
    {
        public const string Width = "TELRETIA_Ширина", Height = "TELRETIA_Высота", Diameter = "TELRETIA_Диаметр",
            Depth = "TELRETIA_Глубина";
        public const string Status = "TELRETIA_Статус", SectionFrom = "TELRETIA_Раздел_ОтКого", SectionTo = "TELRETIA_Раздел_Кому",
            Author = "TELRETIA_Автор", Comment = "TELRETIA_Комментарий";

        public const string Key = "TELRETIA_Ключ", Cut = "TELRETIA_Вырезано";

        public const string ModelFrom = "TELRETIA_Модель_Задания", ModelTo = "TELRETIA_Модель_Вырезки",
            SourceFile = "TELRETIA_Файл_Задания";
        public const string Anchor = "TELRETIA_Привязка", Structure = "TELRETIA_Конструкция";

        public const string Route = "TELRETIA_Трасса";

        public const string SizeText = "TELRETIA_Размер";

        public const string Sleeve = "TELRETIA_Заделка";

        public const string Number = "TELRETIA_Номер";
        /// <summary>
        /// From here on some names use the ADSK_ prefix instead of TELRETIA_, so they cannot be found by
        /// filtering on one prefix.
        /// </summary>
        public const string Position = "ADSK_Позиция";

        public const string Floor = "ADSK_Этаж", ElevationBottom = "TELRETIA_Отметка низа",
            ElevationCenter = "TELRETIA_Отметка центра", ElevationTop = "TELRETIA_Отметка верха";

        public const string AdskFunction = "ADSK_Отверстие_Функция",
            AdskFloorLevel = "ADSK_Отверстие_Отметка этажа", AdskFromFloor = "ADSK_Отверстие_Отметка от этажа";

        /// <summary>
        /// These are parameter values, not parameter names, so they carry no prefix.
        /// </summary>
        public const string StatusNew = "Новое", StatusApproved = "Согласовано", StatusRejected = "Отклонено",
            StatusChanged = "Изменено", StatusCut = "Вырезано";

        /// <summary>
        /// Keeps each table entry as a name paired with its caption.
        /// </summary>
        private static KeyValuePair<string, string> Pair(string name, string caption) =>
            new KeyValuePair<string, string>(name, caption);

        /// <summary>
        /// Reading the constants above never runs this initializer, because constants are compiled
        /// in; it runs only when a static field such as Shared is first touched. The list comes
        /// from StringTable, not from the constants, so adding a constant adds no entry here. Each
        /// pair is a name followed by its caption, and the order of the array is the order callers
        /// see.
        /// </summary>
        public static readonly IReadOnlyList<KeyValuePair<string, string>> Shared =
            new[]
            {
                Pair(StringTable.GetString32(), StringTable.GetCachedString895()),
                Pair(StringTable.GetString34(), StringTable.GetCachedString896()),
                Pair(StringTable.GetString31(), StringTable.GetCachedString897()),
                Pair(StringTable.GetString686(), StringTable.GetCachedString898()),
                Pair(StringTable.GetString35(), StringTable.GetCachedString899()),
                Pair(StringTable.GetString723(), StringTable.GetCachedString900()),
                Pair(StringTable.GetString724(), StringTable.GetCachedString901()),
                Pair(StringTable.GetString12(), StringTable.GetCachedString902()),
                Pair(StringTable.GetString13(), StringTable.GetCachedString903()),
                Pair(StringTable.GetString14(), StringTable.GetCachedString904()),
                Pair(StringTable.GetString708(), StringTable.GetCachedString905()),
                Pair(StringTable.GetString16(), StringTable.GetCachedString906()),
                Pair(StringTable.GetString15(), StringTable.GetCachedString907()),
                Pair(StringTable.GetString215(), StringTable.GetCachedString908()),
                Pair(StringTable.GetString684(), StringTable.GetCachedString909()),
                Pair(StringTable.GetString685(), StringTable.GetCachedString910()),
                Pair(StringTable.GetCachedString803(), StringTable.GetCachedString911()),
                Pair(StringTable.GetString682(), StringTable.GetCachedString912()),
                Pair(StringTable.GetString681(), StringTable.GetCachedString913()),
                Pair(StringTable.GetString683(), StringTable.GetCachedString914()),
                Pair(StringTable.GetString680(), StringTable.GetCachedString915()),
                Pair(StringTable.GetCachedString767(), StringTable.GetCachedString916()),
                Pair(StringTable.GetString740(), StringTable.GetCachedString917()),
                Pair(StringTable.GetCachedString918(), StringTable.GetCachedString919()),
                Pair(StringTable.GetCachedString920(), StringTable.GetCachedString921()),
                Pair(StringTable.GetCachedString922(), StringTable.GetCachedString923()),
                Pair(StringTable.GetCachedString924(), StringTable.GetCachedString925()),
                Pair(StringTable.GetCachedString926(), StringTable.GetCachedString927()),
                Pair(StringTable.GetString725(), StringTable.GetCachedString928()),
                Pair(StringTable.GetString726(), StringTable.GetCachedString929()),
                Pair(StringTable.GetString707(), StringTable.GetCachedString930()),
                Pair(StringTable.GetCachedString931(), StringTable.GetCachedString932()),
                Pair(StringTable.GetCachedString754(), StringTable.GetCachedString933()),
                Pair(StringTable.GetString687(), StringTable.GetCachedString934()),
                Pair(StringTable.GetCachedString769(), StringTable.GetCachedString935()),
            };
    }
}
