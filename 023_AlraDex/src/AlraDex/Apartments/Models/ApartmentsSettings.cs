using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using AlraDex.Core;

namespace AlraDex.Apartments.Models
{
    /// <summary>
    /// Настройки квартирографии: файл профиля пользователя (XML), профили и связка параметров.
    /// Связка ключ → имя параметра берётся по порядку: изменено в окне, из модели, из профиля,
    /// имя по умолчанию.
    /// </summary>
    public class ApartmentsSettings
    {
        private Dictionary<string, string> _modelMap;
        private readonly Dictionary<string, string> _edited = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _absentProfile = new Dictionary<string, string>(StringComparer.Ordinal);

        [XmlIgnore]
        public static string FilePath => ProfileFolder.PathOf("apartments-settings.xml");

        // ------------------------------------------------------------ scope and filter
        [XmlIgnore]
        public string IdParameter => ParamName(ApartmentParams.Id);
        public string BuildingParameter { get; set; } = string.Empty;
        public string SectionParameter { get; set; } = string.Empty;
        public string NumberPrefixParameter { get; set; } = string.Empty;
        public string ActiveSource { get; set; } = string.Empty;
        public string ActiveProfile { get; set; } = string.Empty;
        /// <summary>Назначения квартир через «;».</summary>
        public string ApartmentPurposes { get; set; } = "Квартира";
        /// <summary>Прочие допустимые назначения через «;».</summary>
        public string AllowedPurposes { get; set; } = string.Empty;
        [XmlIgnore]
        public List<string> Purposes => SplitList(ApartmentPurposes);
        public List<RoomFilterRule> RoomFilter { get; set; } = new List<RoomFilterRule>();
        public bool RoomFilterEnabled { get; set; }
        public bool RoomFilterAny { get; set; }

        // ------------------------------------------------------------ assembly
        public PreCleanMode PreClean { get; set; } = PreCleanMode.None;
        public int DoorWindowSillMm { get; set; } = 50;
        public int DoorWindowHeadMm { get; set; } = 2000;
        public int LevelGapMm { get; set; } = 1000;
        public bool UseTypicalFloors { get; set; }

        // ------------------------------------------------------------ calculation
        public int RoundDigits { get; set; } = 2;
        public bool RoundHalfDown { get; set; }
        public bool FactorOnRounded { get; set; } = true;
        public bool KeepManualFactor { get; set; } = true;
        public AreaPick LivingPick { get; set; } = AreaPick.Rounded;
        public AreaPick InnerPick { get; set; } = AreaPick.Rounded;
        public AreaPick TotalPick { get; set; } = AreaPick.Factored;
        public bool KeepTypes { get; set; }
        public bool CalcLocked { get; set; }
        public bool SkipTyping { get; set; }
        public bool SkipApartmentRooms { get; set; }
        public LabelKind LabelRoomKind { get; set; } = LabelKind.Any;
        public bool IndexByAreaDescending { get; set; }
        public bool MatrixSubstringFallback { get; set; }
        public bool CreateLevelParams { get; set; }

        // ------------------------------------------------------------ numbering
        public string StartNumber { get; set; } = "1";
        public StartCorner NumberingCorner { get; set; } = StartCorner.TopLeft;
        public NumberingOrderKind NumberingOrder { get; set; } = NumberingOrderKind.Rows;
        public bool NumberingDescending { get; set; }
        public bool NumberingResetPerLevel { get; set; }
        public List<NumberingStartRoom> NumberingStartRooms { get; set; } = new List<NumberingStartRoom>();
        public bool ContinuousNumbering { get; set; } = true;
        public bool GroupByBuilding { get; set; }
        public bool GroupBySection { get; set; }
        public bool AddBuildingToNumber { get; set; }
        public bool AddSectionToNumber { get; set; }
        public bool AddParameterToNumber { get; set; }
        public string Separator { get; set; } = ".";
        public bool UseSystemNumber { get; set; }
        public NumberFormat RoomNumberFormat { get; set; } = NumberFormat.Plain;
        public bool RoomNumberPerLevel { get; set; }
        public string RoomPrefix { get; set; } = string.Empty;
        public AffixSource RoomPrefixSource { get; set; } = AffixSource.Text;
        public string RoomSuffix { get; set; } = string.Empty;
        public AffixSource RoomSuffixSource { get; set; } = AffixSource.Text;

        // ------------------------------------------------------------ classification, editor
        public bool ClassifyAnyPurpose { get; set; }
        public bool ClassifyLocked { get; set; }
        public EditorGroupingKind EditorGrouping { get; set; } = EditorGroupingKind.None;
        public EditorSortKind EditorSort { get; set; } = EditorSortKind.Number;
        public bool EditorSortDescending { get; set; }

        // ------------------------------------------------------------ import, other
        public SourceImportMapping MatrixImportMapping { get; set; }
        public SourceImportMapping TypesImportMapping { get; set; }
        public SourceImportMapping FloorsImportMapping { get; set; }
        public List<string> HiddenHints { get; set; } = new List<string>();
        public string OrgFolder { get; set; } = string.Empty;
        public bool AutoCalcEnabled { get; set; }
        public bool NewIdForCopies { get; set; }

        /// <summary>Связка из профиля: ключ → имя параметра.</summary>
        public List<ParamMapEntry> ProfileMap { get; set; } = new List<ParamMapEntry>();

        // ------------------------------------------------------------ the parameter map

        /// <summary>Имя параметра по ключу: изменённое в окне, из модели, из профиля или по умолчанию.</summary>
        public string ParamName(string key)
        {
            if (key == null) return string.Empty;
            if (_edited.TryGetValue(key, out string edited)) return edited;
            if (_modelMap != null && _modelMap.TryGetValue(key, out string model) && !string.IsNullOrWhiteSpace(model)) return model;
            string profile = ProfileName(key);
            if (profile != null && !_absentProfile.ContainsKey(key)) return profile;
            return ApartmentParams.Find(key)?.Name ?? string.Empty;
        }

        public ParamSource ParamSourceOf(string key)
        {
            if (key == null) return ParamSource.Default;
            if (_edited.ContainsKey(key)) return ParamSource.Edited;
            if (_modelMap != null && _modelMap.TryGetValue(key, out string model) && !string.IsNullOrWhiteSpace(model)) return ParamSource.Model;
            if (ProfileName(key) != null && !_absentProfile.ContainsKey(key)) return ParamSource.Profile;
            return ParamSource.Default;
        }

        /// <summary>Имя из профиля, которого нет у помещений проекта и которое поэтому не взято.</summary>
        public string AbsentProfileName(string key)
        {
            return key != null && _absentProfile.TryGetValue(key, out string name) ? name : null;
        }

        public void SetParamName(string key, string name)
        {
            if (key == null) return;
            _edited[key] = name ?? string.Empty;
        }

        /// <summary>Связка, которая действует сейчас: каждый ключ набора и его имя.</summary>
        public Dictionary<string, string> EffectiveParamMap()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (ParamDef def in ApartmentParams.All)
                map[def.Key] = ParamName(def.Key);
            return map;
        }

        /// <summary>
        /// Связка модели и имена параметров, которые есть у помещений: имя профиля, которого у
        /// помещений нет, уступает имени по умолчанию. Без имён помещений профиль берётся как есть.
        /// </summary>
        public void ApplyModelMap(IDictionary<string, string> map, ICollection<string> roomParameters)
        {
            _modelMap = map == null ? null : new Dictionary<string, string>(map, StringComparer.OrdinalIgnoreCase);
            _absentProfile.Clear();
            if (roomParameters == null) return;
            foreach (ParamMapEntry entry in ProfileMap.Where(e => e != null && !string.IsNullOrWhiteSpace(e.Name)))
            {
                if (!roomParameters.Contains(entry.Name)) _absentProfile[entry.Key] = entry.Name;
            }
        }

        [XmlIgnore]
        public bool HasModelMap => _modelMap != null && _modelMap.Count > 0;

        /// <summary>Связка сохранена в модели: она становится связкой модели, правки окна в неё вошли.</summary>
        public void KeepAsModelMap(IDictionary<string, string> map)
        {
            _modelMap = map == null ? null : new Dictionary<string, string>(map, StringComparer.OrdinalIgnoreCase);
            _edited.Clear();
        }

        /// <summary>Связка сохраняется по умолчанию: действующие имена уходят в профиль.</summary>
        public void KeepAsProfileMap()
        {
            ProfileMap = EffectiveParamMap().Select(p => new ParamMapEntry { Key = p.Key, Name = p.Value }).ToList();
            _absentProfile.Clear();
            _edited.Clear();
        }

        public void CopyProfileMapTo(ApartmentsSettings other)
        {
            if (other == null) return;
            other.ProfileMap = ProfileMap.Where(e => e != null).Select(e => new ParamMapEntry { Key = e.Key, Name = e.Name }).ToList();
        }

        [XmlIgnore]
        public int EditedParamCount => _edited.Count;

        public List<ParamMapEntry> EditedEntries()
        {
            return _edited.Select(p => new ParamMapEntry { Key = p.Key, Name = p.Value, Edited = true }).ToList();
        }

        /// <summary>Правки окна возвращаются: сколько ключей снова изменено.</summary>
        public int RestoreEdits(IEnumerable<ParamMapEntry> edits)
        {
            int count = 0;
            foreach (ParamMapEntry entry in edits ?? Enumerable.Empty<ParamMapEntry>())
            {
                if (entry == null || entry.Key == null) continue;
                _edited[entry.Key] = entry.Name ?? string.Empty;
                count++;
            }
            return count;
        }

        public ParamMapEntry ParamEntrySnapshot(string key)
        {
            bool edited = key != null && _edited.ContainsKey(key);
            return new ParamMapEntry { Key = key, Name = edited ? _edited[key] : null, Edited = edited };
        }

        public void RestoreParamEntry(string key, ParamMapEntry entry)
        {
            if (key == null) return;
            if (entry != null && entry.Edited) _edited[key] = entry.Name ?? string.Empty;
            else _edited.Remove(key);
        }

        private string ProfileName(string key)
        {
            ParamMapEntry entry = ProfileMap.FirstOrDefault(e => e != null && string.Equals(e.Key, key, StringComparison.Ordinal));
            return entry == null || string.IsNullOrWhiteSpace(entry.Name) ? null : entry.Name;
        }

        // ------------------------------------------------------------ persistence

        /// <summary>Значения списка через «;», «,» или с новой строки, без пустых.</summary>
        public static List<string> SplitList(string list)
        {
            if (string.IsNullOrWhiteSpace(list)) return new List<string>();
            return list.Split(new[] { ';', ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => v.Trim()).Where(v => v.Length > 0).ToList();
        }

        /// <summary>
        /// Имя копии набора в новом виде: прежнее «Имя - копия» становится «Имя (копия)», как
        /// копию называет окно; другое имя не меняется.
        /// </summary>
        public static string RenameOldCopy(string name)
        {
            const string old = " - копия";
            string value = name ?? string.Empty;
            return value.EndsWith(old, StringComparison.CurrentCultureIgnoreCase)
                ? value.Substring(0, value.Length - old.Length) + " (копия)"
                : value;
        }

        public string ToXml() => SettingsFile.ToXml(this);

        public static ApartmentsSettings FromXml(string xml) => SettingsFile.FromXml<ApartmentsSettings>(xml);

        public static bool TryFromXml(string xml, out ApartmentsSettings settings) => SettingsFile.TryFromXml(xml, out settings);

        /// <summary>Настройки из файла профиля; без файла или при ошибке чтения — по умолчанию.</summary>
        public static ApartmentsSettings Load() => SettingsFile.Load<ApartmentsSettings>(FilePath);

        public void Save() => SettingsFile.Save(FilePath, this);
    }
}
