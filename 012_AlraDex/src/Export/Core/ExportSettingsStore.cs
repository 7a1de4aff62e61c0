/*
 * Persists ExportSettings as XML. Save writes through SafeFileWriter, so a failed write leaves any
 * existing file in place, and Load reads the file back with the same shared serializer.
 */
using System.IO;
using System.Xml.Serialization;
using AlraDex.SheetExport.Models;

namespace Export.Core
{
    public static class ExportSettingsStore
    {
        static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ExportSettings));

        public static void Save (ExportSettings settings, string path)
        {
            SafeFileWriter.WriteAtomically(path, stream => Serializer.Serialize(stream, settings));
        }

        public static ExportSettings Load (string path)
        {
            // Throws if the file is missing or its XML doesn't match ExportSettings; there is no
            // fallback.
            using (FileStream stream = File.OpenRead(path)) return (ExportSettings)Serializer.Deserialize(stream);
        }
    }
}
