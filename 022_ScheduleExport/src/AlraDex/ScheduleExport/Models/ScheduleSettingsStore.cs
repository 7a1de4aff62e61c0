using System.IO;
using AlraDex.Core;

namespace AlraDex.ScheduleExport.Models
{
    public static partial class ScheduleSettingsStore
    {
        /// <summary>The settings file in the user's profile folder.</summary>
        public static string FilePath => ProfileFolder.PathOf("schedule-export.xml");

        /// <summary>
        /// Writes a temporary file first, so a half-saved file is never read back; a failed save
        /// leaves the previous file and the window keeps working.
        /// </summary>
        public static void Save(ScheduleExportSettings settings)
        {
            try
            {
                string path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string temp = path + ".tmp";
                using (var stream = File.Create(temp))
                {
                    Serializer.Serialize(stream, settings);
                }
                File.Move(temp, path, true);
            }
            catch
            {
            }
        }
    }
}
