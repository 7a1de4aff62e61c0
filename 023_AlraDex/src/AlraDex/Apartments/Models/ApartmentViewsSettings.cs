using System;
using System.Xml.Serialization;
using AlraDex.Core;

namespace AlraDex.Apartments.Models
{
    /// <summary>
    /// Настройки окна «Виды квартир»: параметр ID, маска имени, шаблон, масштаб и подрезка.
    /// Хранятся в профиле пользователя (XML) и в профилях видов.
    /// </summary>
    public class ApartmentViewsSettings
    {
        [XmlIgnore]
        public static string FilePath => ProfileFolder.PathOf("apartment-views-settings.xml");

        /// <summary>Пусто — параметр ID из связки квартирографии.</summary>
        public string IdParameter { get; set; } = string.Empty;

        /// <summary>Маска имени вида (см. ViewNameMask); пусто — значение ID.</summary>
        public string NameMask { get; set; } = "Квартира {" + "TELRETIA_ID квартиры" + "}";

        /// <summary>Имя шаблона вида; пусто — без шаблона.</summary>
        public string ViewTemplate { get; set; } = string.Empty;

        public int Scale { get; set; } = 50;

        public bool ShowCropBox { get; set; }

        /// <summary>Отступ подрезки от контура квартиры, мм.</summary>
        public double CropOffsetMm { get; set; } = 300;

        public string ToXml() => SettingsFile.ToXml(this);

        public static ApartmentViewsSettings FromXml(string xml) => SettingsFile.FromXml<ApartmentViewsSettings>(xml);

        public static bool TryFromXml(string xml, out ApartmentViewsSettings settings) => SettingsFile.TryFromXml(xml, out settings);

        /// <summary>Настройки из файла профиля; без файла или при ошибке чтения — по умолчанию.</summary>
        public static ApartmentViewsSettings Load() => SettingsFile.Load<ApartmentViewsSettings>(FilePath);

        public void Save() => SettingsFile.Save(FilePath, this);
    }
}
