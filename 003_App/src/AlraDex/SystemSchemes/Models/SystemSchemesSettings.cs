using System;
using System.IO;
using System.Xml.Serialization;
using AlraDex.Core;

namespace AlraDex.SystemSchemes.Models
{
    /// <summary>
    /// Что окно «Схемы систем» помнит между запусками: вкладку, режим электрики, параметр и запас рамки.
    /// Хранится в профиле пользователя.
    /// </summary>
    public class SystemSchemesSettings
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(SystemSchemesSettings));

        public static string FilePath
        {
            get { return ProfileFolder.PathOf("system-schemes.xml"); }
        }

        public int Tab { get; set; }
        public ElectricalMode Mode { get; set; }
        public string ParameterName { get; set; } = string.Empty;
        public string ParameterBuiltIn { get; set; } = string.Empty;
        public double MarginMm { get; set; } = 500;

        /// <summary>A missing, unreadable or broken file gives the defaults.</summary>
        public static SystemSchemesSettings Load()
        {
            try
            {
                using (FileStream stream = File.OpenRead(FilePath))
                {
                    return Serializer.Deserialize(stream) as SystemSchemesSettings ?? new SystemSchemesSettings();
                }
            }
            catch (Exception)
            {
                return new SystemSchemesSettings();
            }
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                using (FileStream stream = File.Create(FilePath))
                {
                    Serializer.Serialize(stream, this);
                }
            }
            catch (Exception)
            {
                // Окно работает и без запомненного.
            }
        }
    }
}
