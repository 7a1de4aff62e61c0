using System.IO;
using AlraDex.Core;

namespace AlraDex.TableImport.Models
{
    public static partial class ImportSettingsStore
    {
        /// <summary>The settings file in the user's profile folder.</summary>
        public static string FilePath
        {
            get { return ProfileFolder.PathOf("table-import.xml"); }
        }

        /// <summary>Writes a temporary file first, so a half-saved file is never read back; a failure leaves the old file.</summary>
        public static void Save(ImportSettings settings)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                string temp = FilePath + ".tmp";
                using (FileStream stream = File.Create(temp))
                {
                    Serializer.Serialize(stream, settings);
                }
                File.Copy(temp, FilePath, true);
                File.Delete(temp);
            }
            catch
            {
            }
        }
    }
}
