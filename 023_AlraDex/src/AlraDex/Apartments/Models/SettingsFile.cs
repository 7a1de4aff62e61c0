using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace AlraDex.Apartments.Models
{
    /// <summary>Настройки окна как XML: текст профиля и файл в папке профиля пользователя.</summary>
    internal static class SettingsFile
    {
        public static string ToXml<T>(T settings)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, settings);
                return writer.ToString();
            }
        }

        public static T FromXml<T>(string xml)
        {
            using (var reader = new StringReader(xml ?? string.Empty))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        /// <summary>Текст не XML этих настроек: false и null.</summary>
        public static bool TryFromXml<T>(string xml, out T settings) where T : class
        {
            try
            {
                settings = FromXml<T>(xml);
                return settings != null;
            }
            catch (Exception)
            {
                settings = null;
                return false;
            }
        }

        /// <summary>Настройки из файла; без файла или при ошибке чтения — новые, по умолчанию.</summary>
        public static T Load<T>(string path) where T : class, new()
        {
            try
            {
                if (File.Exists(path) && TryFromXml(File.ReadAllText(path, Encoding.UTF8), out T loaded))
                    return loaded;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return new T();
        }

        public static void Save<T>(string path, T settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, ToXml(settings), Encoding.UTF8);
        }
    }
}
