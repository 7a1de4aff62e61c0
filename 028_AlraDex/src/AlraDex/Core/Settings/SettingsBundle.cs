/*
 * Exports and imports the user's settings folder as a zip archive. Save collects the .xml, .txt
 * and .json files under Root that are not personal, blanks secret-looking XML values, and writes
 * them with a marker entry to a temporary file, which then replaces the target. Peek and Apply
 * accept only archives that contain the marker. They send every entry name through TargetOf, which
 * rejects unknown extensions, personal paths and anything that resolves outside Root. Errors come
 * back as a message in the result rather than as an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace AlraDex.Core.Settings
{
    /// <summary>
    /// Настройки пользователя одним файлом (zip) – чтобы перенести их на другой компьютер.
    /// Личные файлы не переносятся, а значения элементов XML с секретами очищаются.
    /// </summary>
    public static class SettingsBundle
    {
        // Имена элементов XML, значения которых в файл не попадают.
        private static readonly Regex Secret = new Regex(
            @"password|protected|apikey|secret|token", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Расширения, которые переносятся.
        private static readonly string[] Kept = new[] { ".xml", ".txt", ".json" };

        // Личное: не уходит в файл и не принимается из него (по первому сегменту относительного пути).
        private static readonly string[] Personal = new[]
            { "account.xml", "telemetry.json", "telemetry", "apartments-org.xml",
              "model-history-queue.txt", "model-export-schedule.xml", "favorite-views.xml",
              "clash-states", "clash-seen", "release-signing.json" };

        private const string MarkerName = "alradex-profile.txt";
        private const string Marker = "AlraDex: профиль настроек";

        /// <summary>Папка профиля, откуда берутся настройки.</summary>
        public static string Root
        {
            get { return ProfileFolder.Root; }
        }

        /// <summary>Личный ли путь относительно Root: сравнивается его первый сегмент.</summary>
        private static bool IsPersonal(string relative)
        {
            if (string.IsNullOrEmpty(relative)) return false;
            // Only the top-level name counts. For "telemetry\queue.ndjson" the first segment is
            // "telemetry", so the whole folder is personal. Separators are normalized and leading
            // slashes dropped, so a path with or without a leading separator gives the same
            // segment.
            string first = relative.Replace('\\', '/').TrimStart('/').Split('/')[0];
            return Personal.Any(p => string.Equals(p, first, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Куда распаковать запись. Только внутрь папки Root, только известные расширения и
        /// не личные файлы; иначе null.</summary>
        private static string TargetOf(string entryName)
        {
            // The marker entry and directory entries are never extracted.
            if (string.IsNullOrEmpty(entryName) || entryName == MarkerName || entryName.EndsWith("/")) return null;
            try
            {
                if (!Kept.Contains(Path.GetExtension(entryName).ToLowerInvariant())) return null;
                string root = Path.GetFullPath(Root);
                // The trailing separator stops a sibling folder such as "C:\Profile2" from passing
                // the prefix check against "C:\Profile".
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    root = root + Path.DirectorySeparatorChar;
                // GetFullPath collapses ".." segments, so an entry like "../x.xml" resolves
                // outside root and fails the StartsWith check below.
                string target = Path.GetFullPath(Path.Combine(root, entryName.Replace('/', Path.DirectorySeparatorChar)));
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return null;
                return IsPersonal(target.Substring(root.Length)) ? null : target;
            }
            catch
            {
                // Names that make the path APIs throw are treated as not extractable.
                return null;
            }
        }

        /// <summary>Итог: сколько файлов записано, в скольких сняты секреты, и текст ошибки.</summary>
        public sealed class Report
        {
            /// <summary>
            /// Counts files written by Save or extracted by Apply. Cleaned is set only by Save, and
            /// Problem stays null on success.
            /// </summary>
            public int Files;
            public int Cleaned;
            public string Problem;
        }

        public static Report Save(string file)
        {
            Report report = new Report();
            try
            {
                if (!Directory.Exists(Root)) { report.Problem = "Настроек ещё нет: папка " + Root + " пуста."; return report; }

                // When Root has no trailing separator, f.Substring(Root.Length) keeps a leading
                // separator; IsPersonal strips it.
                List<string> entries = Directory.GetFiles(Root, "*", SearchOption.AllDirectories)
                    .Where(f => Kept.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .Where(f => !IsPersonal(f.Substring(Root.Length)))
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
                if (entries.Count == 0) { report.Problem = "Сохранять нечего: настроек пока нет."; return report; }

                // Во временный файл: прежний файл заменяется только после того, как новый записан целиком.
                string tmp = file + ".new";
                using (FileStream stream = File.Create(tmp))
                using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    Write(zip, MarkerName, Marker);
                    foreach (string path in entries)
                    {
                        // Entry names are relative to Root and use forward slashes, which is the
                        // form TargetOf expects on import.
                        string name = path.Substring(Root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        string text = File.ReadAllText(path);
                        string clean = Clean(text);
                        // Clean returns the same string instance when nothing changed, so a
                        // reference comparison is enough to count cleaned files.
                        if (!ReferenceEquals(clean, text)) report.Cleaned++;
                        Write(zip, name.Replace(Path.DirectorySeparatorChar, '/'), clean);
                        report.Files++;
                    }
                }

                // Runs only after the using blocks have closed the finished temporary file. If
                // writing threw earlier, the existing file is left untouched.
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
            }
            catch (Exception ex)
            {
                report.Problem = ex.Message;
            }

            return report;
        }

        private static void Write(ZipArchive archive, string name, string text)
        {
            ZipArchiveEntry entry = archive.CreateEntry(name, CompressionLevel.Optimal);
            // UTF-8 without a byte order mark.
            using (StreamWriter writer = new StreamWriter(entry.Open(), new UTF8Encoding(false)))
                writer.Write(text);
        }

        /// <summary>Очищает значения элементов XML, имена которых похожи на секреты. Если ничего не
        /// изменилось, возвращается та же строка.</summary>
        private static string Clean(string text)
        {
            // Text without '<' cannot hold elements. The pattern matches only an element with no
            // attributes and no child markup, so "<ApiKey>abc</ApiKey>" becomes
            // "<ApiKey></ApiKey>" while "<Name>x</Name>" is kept.
            if (string.IsNullOrEmpty(text) || text.IndexOf('<') < 0) return text;
            // Элемент остаётся, но пустым.
            string cleaned = Regex.Replace(text, @"<(?<tag>[\w.:-]+)>(?<value>[^<]+)</\k<tag>>", match =>
                Secret.IsMatch(match.Groups["tag"].Value)
                    ? "<" + match.Groups["tag"].Value + "></" + match.Groups["tag"].Value + ">"
                    : match.Value);
            // Returning the original instance when the text is equal is what lets Save detect
            // cleaning by reference.
            return cleaned == text ? text : cleaned;
        }

        /// <summary>Какие записи файла будут применены.</summary>
        public static List<string> Peek(string file, out string problem)
        {
            problem = null;
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(file))
                {
                    if (archive.GetEntry(MarkerName) == null) { problem = "Это не профиль настроек AlraDex."; return new List<string>(); }
                    // Lists exactly the names that Apply would write, sorted, so the preview
                    // matches the import.
                    return archive.Entries.Select(e => e.FullName).Where(n => TargetOf(n) != null)
                        .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
                }
            }
            catch (Exception ex)
            {
                problem = ex.Message;
                return new List<string>();
            }
        }

        /// <summary>Применяет профиль поверх имеющихся настроек.</summary>
        public static Report Apply(string file)
        {
            Report report = new Report();
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(file))
                {
                    if (archive.GetEntry(MarkerName) == null) { report.Problem = "Это не профиль настроек AlraDex."; return report; }
                    // Files at the same paths are overwritten. Files in Root that the archive
                    // lacks are left alone.
                    Directory.CreateDirectory(Root);
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string target = TargetOf(entry.FullName);
                        if (target == null) continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                        report.Files++;
                    }
                }

                // An archive holding only the marker or only rejected entries is reported as a
                // problem even though nothing threw.
                if (report.Files == 0) report.Problem = "В файле не оказалось настроек.";
            }
            catch (Exception ex)
            {
                report.Problem = ex.Message;
            }

            return report;
        }
    }
}
