/*
 * Stores, in notes-shown.txt in UpdaterConfig.Dir, the single release version whose notes have
 * been shown. MarkShown overwrites it and ShownFor reads it back trimmed, giving an empty string
 * when the file is missing or unreadable.
 */
using System;
using System.IO;

namespace AlraDex.Updater
{
    /// <summary>
    /// Для какого выпуска заметки уже показаны.
    /// </summary>
    internal static class ReleaseNotesNotice
    {
        private static string Path_ =>
            System.IO.Path.Combine(UpdaterConfig.Dir, "notes-shown.txt");

        public static string ShownFor()
        {
            try { return File.Exists(Path_) ? File.ReadAllText(Path_).Trim() : string.Empty; }
            catch { return string.Empty; }
        }

        public static void MarkShown(string releaseVersion)
        {
            // Empty versions are not stored, so an existing mark is kept.
            if (string.IsNullOrEmpty(releaseVersion)) return;
            try
            {
                Directory.CreateDirectory(UpdaterConfig.Dir);
                File.WriteAllText(Path_, releaseVersion);
            }
            catch { /* no-op */ }
        }
    }
}
