using System;
using System.IO;
using System.Xml.Serialization;
using AlraDex.Core;

namespace AlraDex.FindById.Models
{
    /// <summary>
    /// Что делать с найденным по Id: выделить, изолировать, подрезать 3D-вид с запасом в мм.
    /// Хранится в профиле пользователя.
    /// </summary>
    public class FindByIdSettings
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(FindByIdSettings));

        public static string FilePath
        {
            get { return ProfileFolder.PathOf("find-by-id.xml"); }
        }

        public bool Select { get; set; } = true;
        public bool Isolate { get; set; }
        public bool Clip { get; set; }
        public double MarginMm { get; set; } = 500;

        /// <summary>A missing, unreadable or broken file gives the defaults.</summary>
        public static FindByIdSettings Load()
        {
            try
            {
                string path = FilePath;
                if (!File.Exists(path))
                {
                    return new FindByIdSettings();
                }
                using (FileStream stream = File.OpenRead(path))
                {
                    return Serializer.Deserialize(stream) as FindByIdSettings ?? new FindByIdSettings();
                }
            }
            catch (Exception)
            {
                return new FindByIdSettings();
            }
        }

        /// <summary>Writes a temporary file first, so a half-saved file is never read back.</summary>
        public void Save()
        {
            try
            {
                string path = FilePath;
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                string temp = path + ".tmp";
                using (FileStream stream = File.Create(temp))
                {
                    Serializer.Serialize(stream, this);
                }
                if (File.Exists(path))
                {
                    File.Replace(temp, path, null);
                }
                else
                {
                    File.Move(temp, path);
                }
            }
            catch (Exception)
            {
                // The window keeps working without remembered options.
            }
        }
    }
}
