using System;
using System.IO;
using System.Text;
using AlraDex.SheetExport.Models;

namespace Export.Core
{
    /// <summary>
    /// Stored form of the folder-opening mode, kept as a single line of text.
    ///
    /// Every failure degrades to the default rather than throwing: a corrupt
    /// preference file must never stop the plug-in from opening.
    /// </summary>
    public static partial class OpenFolderSettings
    {
        private static string FilePath => AlraDex.Core.ProfileFolder.PathOf("sheet-export-open-folder.txt");

        /// <summary>The saved mode; <see cref="OpenFolderMode.Ask"/> if none or if the file is unreadable.</summary>
        public static OpenFolderMode LoadOpenFolderMode()
        {
            try
            {
                var path = FilePath;
                if (!File.Exists(path)) return OpenFolderMode.Ask;

                var text = File.ReadAllText(path, Encoding.UTF8).Trim();
                // TryParse also accepts numbers, so IsDefined rejects text like "42" that parses
                // but names no mode.
                return Enum.TryParse(text, out OpenFolderMode mode) && Enum.IsDefined(typeof(OpenFolderMode), mode)
                    ? mode
                    : OpenFolderMode.Ask;
            }
            catch
            {
                return OpenFolderMode.Ask;
            }
        }

        /// <summary>Saves the mode. Returns false if the filesystem refused.</summary>
        public static bool SaveOpenFolderMode(OpenFolderMode mode)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(mode.ToString());
                SafeFileWriter.WriteAtomically(FilePath, stream => stream.Write(bytes, 0, bytes.Length));
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
