using System;
using System.IO;

namespace AlraDex.Updater
{
    /// <summary>
    /// Уведомление о самообновлении агента: после установки в <c>selfupdate.txt</c> в каталоге
    /// конфига пишется новая версия (строка 1) и, если есть, версия, с которой обновили (строка 2).
    /// Агент забирает файл, и он сразу удаляется.
    /// </summary>
    internal static class SelfUpdateNotice
    {
        private static string Path_
        {
            get { return System.IO.Path.Combine(UpdaterConfig.Dir, "selfupdate.txt"); }
        }

        public static void Write(string version, string from = null)
        {
            try {
                // Write is best-effort: any I/O error is swallowed and the notice is simply lost.
                Directory.CreateDirectory(UpdaterConfig.Dir);
                string contents = version ?? string.Empty;
                if (!string.IsNullOrEmpty(from)) {
                    // A plain "\n" is written; ReadAndClear removes any "\r" so a file edited on
                    // Windows still splits the same way.
                    contents += "\n" + from; // с какой версии обновили
                }
                File.WriteAllText(Path_, contents);
            } catch {
            }
        }

        public static string ReadAndClear()
        {
            string ignored;
            return ReadAndClear(out ignored);
        }

        /// <summary>Версия установленного и предыдущая — файл сносится сразу.</summary>
        public static string ReadAndClear(out string from)
        {
            from = string.Empty;
            try {
                if (!File.Exists(Path_)) {
                    return null;
                }
                string[] lines = File.ReadAllText(Path_).Replace("\r", string.Empty).Split('\n');
                // The file is deleted before parsing, so a notice is handed over at most once even
                // if its contents are bad.
                File.Delete(Path_);
                string version = lines[0].Trim();
                if (lines.Length > 1) {
                    from = lines[1].Trim();
                }
                // An empty first line gives null, the same as no file, though from may already
                // hold the second line.
                return string.IsNullOrEmpty(version) ? null : version;
            } catch {
                return null;
            }
        }
    }
}
