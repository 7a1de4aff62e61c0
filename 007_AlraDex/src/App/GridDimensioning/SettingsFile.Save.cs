using System;
using System.IO;
using System.Xml.Serialization;

namespace App.GridDimensioning
{
    // The writing half of SettingsFile, which its callers use and its file does not hold.
    public static partial class SettingsFile
    {
        /// <summary>
        /// Writes the settings through a file beside the target, so that a failed write leaves the old file whole;
        /// false with the reason when the folder or the file cannot be written.
        /// </summary>
        public static bool SaveFile<T>(string path, XmlSerializer serializer, T value, out string problem)
        {
            problem = null;
            var temporary = path + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                using (var stream = File.Create(temporary))
                {
                    serializer.Serialize(stream, value);
                }

                File.Move(temporary, path, true);
                return true;
            }
            catch (Exception ex)
            {
                problem = Describe(ex);
                try { File.Delete(temporary); } catch { /* nothing was written */ }
                return false;
            }
        }
    }
}
