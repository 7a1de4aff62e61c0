/*
 * Holds the fixed catalogue of 32 apartment room parameters. It consists of string keys plus a
 * Table of ParamDef entries, each giving a shared-parameter Guid, current Name, OldName, value
 * Kind, whether the parameter is required and, for optional ones, its Group. Table is the single
 * source of these definitions: ByKey and Guids are built from it once, when the type initialises,
 * and the lookups read through them. All, Required and Optional build a new list of Copy() results
 * on every access, in Table order, and Find also returns Copy() rather than the stored entry.
 * IsAlraDex matches a Guid alone, while IsOldName matches a key plus a trimmed name against
 * OldName.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlraDex.Apartments.Models
{
    /// <summary>
    /// Ключи параметров квартирографии, их общие GUID и имена.
    /// </summary>
    public static class ApartmentParams
    {
        /// <summary>
        /// Keys are compared ordinally in ByKey, so Find and IsOldName are case-sensitive: "id"
        /// finds the entry but "Id" does not. Each of these 32 values is the Key of exactly one
        /// Table entry.
        /// </summary>
        public const string Id = "id";
        /// <summary>
        /// Purpose, RoomNumber and RoomKind are all required Text entries in Table, together with
        /// Id.
        /// </summary>
        public const string Purpose = "purpose";
        public const string RoomNumber = "roomNumber";
        public const string RoomKind = "roomKind";
        /// <summary>
        /// Finish is an optional Number in the Extra group, and Factor is a required Number.
        /// FactorManual is an optional YesNo that sits near the end of Table, so All lists it after
        /// Locked rather than here.
        /// </summary>
        public const string Finish = "finish";
        public const string Factor = "factor";
        public const string FactorManual = "factorManual";
        /// <summary>
        /// AreaRounded and AreaFactored are per-room Area values and both are required. Of the
        /// apartment totals that follow, only AreaLiving, AreaInner and AreaTotal are required; the
        /// NoFactor and Unheated totals are optional Extra entries.
        /// </summary>
        public const string AreaRounded = "areaRounded";
        public const string AreaFactored = "areaFactored";
        public const string AreaLiving = "areaLiving";
        public const string AreaInner = "areaInner";
        public const string AreaTotal = "areaTotal";
        public const string AreaTotalNoFactor = "areaTotalNoFactor";
        public const string AreaUnheated = "areaUnheated";
        public const string AreaUnheatedNoFactor = "areaUnheatedNoFactor";
        /// <summary>
        /// RoomIndex and LevelCount are optional Integer entries in the Extra group, and
        /// LivingRooms is the one required Integer.
        /// </summary>
        public const string RoomIndex = "roomIndex";
        /// <summary>
        /// Mark is an optional entry whose Kind is Text, not YesNo.
        /// </summary>
        public const string Mark = "mark";
        public const string ApartmentType = "apartmentType";
        public const string LivingRooms = "livingRooms";
        public const string LevelCount = "levelCount";
        /// <summary>
        /// Mezzanine, Locked and FactorManual are the only YesNo entries, and all three are
        /// optional Extra parameters.
        /// </summary>
        public const string Mezzanine = "mezzanine";
        /// <summary>
        /// ApartmentNumber and ApartmentType are required Text. Building and Section are optional
        /// Text in the Extra group.
        /// </summary>
        public const string ApartmentNumber = "apartmentNumber";
        public const string Building = "building";
        public const string Section = "section";
        public const string Locked = "locked";
        /// <summary>
        /// The seven Level* keys make up the whole PerLevel group and are all optional. Six of them
        /// are Area per-level counterparts of the apartment totals, and LevelLivingRooms is an
        /// Integer.
        /// </summary>
        public const string LevelAreaLiving = "levelAreaLiving";
        public const string LevelAreaInner = "levelAreaInner";
        public const string LevelAreaTotal = "levelAreaTotal";
        public const string LevelAreaTotalNoFactor = "levelAreaTotalNoFactor";
        public const string LevelAreaUnheated = "levelAreaUnheated";
        public const string LevelAreaUnheatedNoFactor = "levelAreaUnheatedNoFactor";
        public const string LevelLivingRooms = "levelLivingRooms";

        /// <summary>
        /// Версия наборов имён: ревит переименует параметр в проекте только если GUID тот,
        /// а имя другое. Поднимать, когда переименованная версия выходит в поставку
        /// вместо прежней.
        /// </summary>
        public const int NamesRevision = 2;

        /// <summary>
        /// Builds the key lookup from Table. Entries with a null Key are skipped, and when a key is
        /// duplicated the first entry in Table order is kept, so building the index never throws
        /// the way Dictionary.Add would.
        /// </summary>
        static Dictionary<string, ParamDef> Index()
        {
            // An ordinal comparer gives exact, culture-independent matching of the ASCII keys.
            var dict = new Dictionary<string, ParamDef>(StringComparer.Ordinal);
            // This is only called from the ByKey initializer, so Table must already be assigned by
            // then; see the field order note at ByKey.
            foreach (var p in Table)
                if (p.Key != null && !dict.ContainsKey(p.Key))
                    dict[p.Key] = p;
            return dict;
        }

        /// <summary>Основные параметры.</summary>
        public static List<ParamDef> Required => All.Where(p => p.Required).ToList();

        /// <summary>Дополнительные параметры.</summary>
        public static List<ParamDef> Optional => All.Where(p => !p.Required).ToList();

        /// <summary>Все параметры, копии.</summary>
        public static List<ParamDef> All => Table.Select(d => d.Copy()).ToList();

        /// <summary>Параметр по ключу, копия или ничего.</summary>
        public static ParamDef Find(string key)
            => key != null && ByKey.TryGetValue(key, out var d) ? d.Copy() : null;

        /// <summary>Это один из своих параметров: по GUID, имя при нём не важно.</summary>
        public static bool IsAlraDex(Guid guid) => Guids.Contains(guid);

        /// <summary>Имя из старой поставки у параметра с таким ключом.</summary>
        public static bool IsOldName(string key, string name)
            => key != null
               && !string.IsNullOrWhiteSpace(name)
               && ByKey.TryGetValue(key, out var d)
               && string.Equals(d.OldName, name.Trim(), StringComparison.Ordinal);

        /// <summary>
        /// This array is where every definition lives. Its order is the order that All, Required
        /// and Optional return, and ByKey and Guids are derived from it. It is never handed out
        /// itself: public members return Copy() results.
        /// </summary>
        static readonly ParamDef[] Table =
        {
            new ParamDef
            {
                // Every entry sets Key, Guid, Name, OldName, Kind and Required. Each entry with
                // Required = false also sets Group to Extra or PerLevel, while the 13 required
                // entries leave Group at its default. Name and OldName can differ freely because
                // IsAlraDex looks only at the Guid, and OldName is read only by IsOldName.
                Key = Id, Guid = new Guid("ceb73656-7146-4be9-8175-4114ec023fb2"),
                Name = "TELRETIA_ID квартиры", OldName = "КВ_ID Квартиры",
                Kind = ParamKind.Text, Required = true,
                Description = "Общее значение у всех помещений одной квартиры. Заполняет сбор квартир."
            },
            new ParamDef
            {
                Key = Purpose, Guid = new Guid("4bbfb1bd-3eb4-46ca-9161-3d42e7242937"),
                Name = "TELRETIA_Функциональное назначение", OldName = "ПО_Функциональное назначение",
                Kind = ParamKind.Text, Required = true,
                Description = "Что за помещение: по нему отбираются квартиры от общих зон."
            },
            new ParamDef
            {
                Key = RoomNumber, Guid = new Guid("34b6f33c-e807-4e49-b95a-c3e4f03e7f8f"),
                Name = "TELRETIA_Номер помещения", OldName = "ПО_№_Помещения",
                Kind = ParamKind.Text, Required = true,
                Description = "Номер помещения внутри квартиры. Можно заменить системным «Номер»."
            },
            new ParamDef
            {
                Key = RoomKind, Guid = new Guid("3ba4dd59-e15b-4b6b-9993-c219f9622a8e"),
                Name = "TELRETIA_Тип помещения", OldName = "КВ_Тип помещения",
                Kind = ParamKind.Text, Required = true,
                Description = "Жилое, нежилое или неотапливаемое, из матрицы помещений."
            },
            new ParamDef
            {
                Key = Finish, Guid = new Guid("5b74cb79-a41d-46fc-a819-a36e14ef6fe6"),
                Name = "TELRETIA_Толщина черновой отделки", OldName = "КВ_Толщина черновой отделки",
                Kind = ParamKind.Number, Required = false, Group = ParamGroup.Extra,
                Description = "Толщина отделочного слоя в миллиметрах, из матрицы."
            },
            new ParamDef
            {
                Key = Factor, Guid = new Guid("c41bf994-ee4e-47d6-ac1d-d860fa87c561"),
                Name = "TELRETIA_Коэффициент площади", OldName = "КВ_Коэффициент площади",
                Kind = ParamKind.Number, Required = true,
                Description = "Понижающий коэффициент из матрицы."
            },
            new ParamDef
            {
                Key = AreaRounded, Guid = new Guid("423b7f3a-d32f-4c2b-b731-21615be3f855"),
                Name = "TELRETIA_Площадь округленная", OldName = "КВ_Площадь округленная",
                Kind = ParamKind.Area, Required = true,
                Description = "Площадь помещения с учётом отделки, округлённая по настройке."
            },
            new ParamDef
            {
                Key = AreaFactored, Guid = new Guid("ef7255ad-3ab6-4149-b583-c55c69453412"),
                Name = "TELRETIA_Площадь с коэффициентом", OldName = "КВ_Площадь с коэффициентом",
                Kind = ParamKind.Area, Required = true,
                Description = "Округлённая площадь, умноженная на коэффициент."
            },
            new ParamDef
            {
                Key = AreaLiving, Guid = new Guid("8d350ea5-873e-4db5-a9a3-40c035cf10e1"),
                Name = "TELRETIA_Жилая площадь", OldName = "КВ_Жилая площадь",
                Kind = ParamKind.Area, Required = true,
                Description = "Сумма площадей жилых помещений квартиры."
            },
            new ParamDef
            {
                Key = AreaInner, Guid = new Guid("0a8525c3-a209-4b53-8160-174e8852b831"),
                Name = "TELRETIA_Площадь квартиры", OldName = "КВ_Площадь квартиры",
                Kind = ParamKind.Area, Required = true,
                Description = "Жилые и нежилые помещения без неотапливаемых."
            },
            new ParamDef
            {
                Key = AreaTotal, Guid = new Guid("3145b27c-39a1-445b-a20d-57dd1faf01ee"),
                Name = "TELRETIA_Площадь общая", OldName = "КВ_Площадь общая",
                Kind = ParamKind.Area, Required = true,
                Description = "Площадь квартиры плюс неотапливаемые с коэффициентами."
            },
            new ParamDef
            {
                Key = AreaTotalNoFactor, Guid = new Guid("10caada4-21e0-420a-ae68-81530f4c4668"),
                Name = "TELRETIA_Площадь общая без коэфф.", OldName = "КВ_Площадь общая без коэфф.",
                Kind = ParamKind.Area, Required = false, Group = ParamGroup.Extra,
                Description = "То же, но неотапливаемые считаются полностью."
            },
            new ParamDef
            {
                Key = AreaUnheated, Guid = new Guid("1637c075-9985-4109-a91e-d889ee354be2"),
                Name = "TELRETIA_Площадь неотапл. с коэфф.", OldName = "КВ_Площадь неотапл. с коэфф.",
                Kind = ParamKind.Area, Required = false, Group = ParamGroup.Extra,
                Description = "Сумма неотапливаемых помещений с коэффициентами."
            },
            new ParamDef
            {
                Key = RoomIndex, Guid = new Guid("9f0ef0f1-8e67-458c-b53d-c19e407c6ca9"),
                Name = "TELRETIA_Индекс помещения в квартире", OldName = "КВ_Индекс помещения в квартире",
                Kind = ParamKind.Integer, Required = false, Group = ParamGroup.Extra,
                Description = "Номер помещения среди помещений квартиры с тем же именем, по площади."
            },
            new ParamDef
            {
                Key = Mark, Guid = new Guid("154c696f-29b2-472d-a5a8-e4cacafe340b"),
                Name = "TELRETIA_Метка квартиры", OldName = "КВ_Метка квартиры",
                Kind = ParamKind.Text, Required = false, Group = ParamGroup.Extra,
                Description = "«1» у помещения с наибольшей площадью или у наибольшего помещения выбранного в настройках типа, «0» у остальных: по нему спецификация выводит по строке на квартиру."
            },
            new ParamDef
            {
                Key = ApartmentType, Guid = new Guid("08f01e5f-c7ae-4485-a70c-e3e3a88a9dc3"),
                Name = "TELRETIA_Тип квартиры", OldName = "КВ_Тип квартиры",
                Kind = ParamKind.Text, Required = true,
                Description = "Тип из таблицы типов квартир."
            },
            new ParamDef
            {
                Key = LivingRooms, Guid = new Guid("95c95460-b825-4da8-9116-abe58bcc3fa4"),
                Name = "TELRETIA_Количество жилых комнат", OldName = "КВ_Количество жилых комнат",
                Kind = ParamKind.Integer, Required = true,
                Description = "Сколько жилых помещений в квартире."
            },
            new ParamDef
            {
                Key = LevelCount, Guid = new Guid("c7b672db-6507-4429-a56b-77ebb0e6d7e7"),
                Name = "TELRETIA_Количество уровней", OldName = "КВ_Количество уровней",
                Kind = ParamKind.Integer, Required = false, Group = ParamGroup.Extra,
                Description = "Для многоуровневых квартир."
            },
            new ParamDef
            {
                Key = Mezzanine, Guid = new Guid("4fd9ac55-29df-4935-bed4-50daecee0980"),
                Name = "TELRETIA_Антресоль", OldName = "КВ_Антресоль",
                Kind = ParamKind.YesNo, Required = false, Group = ParamGroup.Extra,
                Description = "Помещение отмечено как антресоль: в комнатность не идёт."
            },
            new ParamDef
            {
                Key = ApartmentNumber, Guid = new Guid("596c8b73-9d16-4089-9fe2-7c255b9ebfd2"),
                Name = "TELRETIA_Номер квартиры", OldName = "КВ_Номер квартиры",
                Kind = ParamKind.Text, Required = true,
                Description = "Номер квартиры, который присваивает нумерация."
            },
            new ParamDef
            {
                Key = Building, Guid = new Guid("f0c5d88d-54bd-497e-be19-5c63ee0f9ef2"),
                Name = "TELRETIA_Корпус", OldName = "КВ_Корпус",
                Kind = ParamKind.Text, Required = false, Group = ParamGroup.Extra,
                Description = "Группировка при нумерации."
            },
            new ParamDef
            {
                Key = Section, Guid = new Guid("7a3660fe-e522-4b6f-b992-891af2528260"),
                Name = "TELRETIA_Секция", OldName = "КВ_Секция",
                Kind = ParamKind.Text, Required = false, Group = ParamGroup.Extra,
                Description = "Подгруппа корпуса при нумерации."
            },
            new ParamDef
            {
                Key = Locked, Guid = new Guid("0a23f141-1bad-4be2-a709-0453e5c674ed"),
                Name = "TELRETIA_Блокировка", OldName = "КВ_Блокировка",
                Kind = ParamKind.YesNo, Required = false, Group = ParamGroup.Extra,
                Description = "Заблокированную квартиру сбор и расчёт не трогают. Отметка живёт в модели и переезжает с ней."
            },
            new ParamDef
            {
                Key = FactorManual, Guid = new Guid("ad4fd4f5-5be7-4482-98ef-803b80cdde21"),
                Name = "TELRETIA_Коэффициент вручную", OldName = "КВ_Коэффициент вручную",
                Kind = ParamKind.YesNo, Required = false, Group = ParamGroup.Extra,
                Description = "Коэффициент площади задан руками: расчёт берёт его из модели, а не из матрицы."
            },
            new ParamDef
            {
                Key = AreaUnheatedNoFactor, Guid = new Guid("2d416bbb-ec3a-44bb-a5c8-e0bd0fdba980"),
                Name = "TELRETIA_Площадь неотапл.", OldName = "КВ_Площадь неотапл.",
                Kind = ParamKind.Area, Required = false, Group = ParamGroup.Extra,
                Description = "Сумма неотапливаемых помещений без коэффициентов."
            },
            new ParamDef
            {
                Key = LevelAreaLiving, Guid = new Guid("4f845d62-512f-4d8b-8658-e8eb61dc7840"),
                Name = "TELRETIA_Жилая площадь уровня", OldName = "КВ_Жилая площадь уровня",
                Kind = ParamKind.Area, Required = false, Group = ParamGroup.PerLevel,
                Description = "Жилая площадь по помещениям одного уровня квартиры."
            },
            new ParamDef
            {
                Key = LevelAreaInner, Guid = new Guid("351b1b81-dc66-48c6-83f7-94b5964bf302"),
                Name = "TELRETIA_Площадь квартиры уровня", OldName = "КВ_Площадь квартиры уровня",
                Kind = ParamKind.Area, Required = false, Group = ParamGroup.PerLevel,
                Description = "Площадь квартиры по помещениям одного уровня."
            },
            new ParamDef
            {
                Key = LevelAreaTotal, Guid = new Guid("69867158-1265-432a-88cb-32e38cb6957c"),
                Name = "TELRETIA_Площадь общая уровня", OldName = "КВ_Площадь общая уровня",
                Kind = ParamKind.Area, Required = false, Group = ParamGroup.PerLevel,
                Description = "Общая площадь по помещениям одного уровня."
            },
            new ParamDef
            {
                Key = LevelAreaTotalNoFactor, Guid = new Guid("6af67565-1780-4772-8947-ed1f84b02d07"),
                Name = "TELRETIA_Площадь общая без коэфф. уровня", OldName = "КВ_Площадь общая без коэфф. уровня",
                Kind = ParamKind.Area, Required = false, Group = ParamGroup.PerLevel,
                Description = "Общая площадь без коэффициентов по одному уровню."
            },
            new ParamDef
            {
                Key = LevelAreaUnheated, Guid = new Guid("57caa5f7-6193-486c-81fc-697e04c196b0"),
                Name = "TELRETIA_Площадь неотапл. с коэфф. уровня", OldName = "КВ_Площадь неотапл. с коэфф. уровня",
                Kind = ParamKind.Area, Required = false, Group = ParamGroup.PerLevel,
                Description = "Неотапливаемые помещения одного уровня с коэффициентами."
            },
            new ParamDef
            {
                Key = LevelAreaUnheatedNoFactor, Guid = new Guid("74646bd2-2d7d-4f2b-a284-14b2b6ad05e8"),
                Name = "TELRETIA_Площадь неотапл. уровня", OldName = "КВ_Площадь неотапл. уровня",
                Kind = ParamKind.Area, Required = false, Group = ParamGroup.PerLevel,
                Description = "Неотапливаемые помещения одного уровня без коэффициентов."
            },
            new ParamDef
            {
                Key = LevelLivingRooms, Guid = new Guid("31f2d585-b5af-4c04-9b5c-3f0b73ec02a0"),
                Name = "TELRETIA_Количество жилых комнат уровня", OldName = "КВ_Количество жилых комнат уровня",
                Kind = ParamKind.Integer, Required = false, Group = ParamGroup.PerLevel,
                Description = "Сколько жилых помещений на одном уровне квартиры."
            },
        };

        /// <summary>
        /// Static field initializers run in textual order, so ByKey and Guids must stay below
        /// Table; placed above it, they would read a null Table and the type would fail to
        /// initialise. ByKey serves Find and IsOldName. IsOldName returns false for a null key, a
        /// blank name or an unknown key, and it trims before an ordinal comparison, so "X " matches
        /// an OldName of "X" but "x" does not.
        /// </summary>
        static readonly Dictionary<string, ParamDef> ByKey = Index();

        /// <summary>
        /// Guids holds every Guid in Table, so IsAlraDex is a set lookup that ignores names, and a
        /// parameter matches whether it carries its Name or its OldName.
        /// </summary>
        static readonly HashSet<Guid> Guids = new HashSet<Guid>(Table.Select(d => d.Guid));
    }
}
