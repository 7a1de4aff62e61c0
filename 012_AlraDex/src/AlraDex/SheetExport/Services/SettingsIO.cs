/*
 * Reads and writes ExportSettings as XML at a path given by the caller; Save replaces any existing
 * file, and Load lets a missing file or a parse error throw.
 */
using System.IO;
using System.Xml.Serialization;
using AlraDex.SheetExport.Models;

namespace AlraDex.SheetExport.Services
{
    public static class SettingsIO
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ExportSettings));

        public static void Save(ExportSettings settings, string path)
        {
            using (FileStream fs = File.Create(path)) Serializer.Serialize(fs, settings);
        }

        public static ExportSettings Load(string path)
        {
            using (FileStream fs = File.OpenRead(path)) return (ExportSettings)Serializer.Deserialize(fs);
        }
    }
}
