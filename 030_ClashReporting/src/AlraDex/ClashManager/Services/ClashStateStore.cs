using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using AlraDex.ClashManager.Models;
using AlraDex.Core;
using ClashItem = ClashReporting.ClashResult;
using ClashReport = ClashReporting.ClashReport;
using ClashSource = ClashReporting.ExportFormat;
using ClashStateRecord = ClashReporting.ReviewItem;
using ClashStateFile = ClashReporting.ReviewDocument;

namespace AlraDex.ClashManager.Services
{
    /// <summary>
    /// Файл статусов коллизий: <c>&lt;отчёт&gt;.zalvinex.json</c>.
    /// Этапы, комментарии, назначение и автор одной коллизии у всей команды лежат
    /// в ОДНОМ этом файле.
    /// </summary>
    public static class ClashStateStore
    {
        /// <summary>Версия формата файла статусов.</summary>
        private const int CurrentVersion = 1;

        /// <summary>
        /// Status files are named "&lt;report&gt;.zalvinex.json"; changing this suffix orphans every
        /// existing shared status file.
        /// </summary>
        public const string Extension = ".zalvinex.json";

        /// <summary>В общую папку, иначе рядом с отчётом Navisworks, иначе в профиль пользователя.</summary>
        public static string PathFor(ClashReport report, string sharedFolder)
        {
            // A null report yields a null path, which Save rejects with its "no path" message and
            // Load treats as an empty set.
            if (report == null) return null;

            string name = FileNameFor(report);
            if (!string.IsNullOrWhiteSpace(sharedFolder))
            {
                try
                {
                    // CreateDirectory on an unreachable share throws, which is how the next
                    // fallback is reached; an existing folder is left as it is.
                    Directory.CreateDirectory(sharedFolder);
                    return Path.Combine(sharedFolder, name);
                }
                catch
                {
                    // общая папка недоступна — пробуем дальше
                }
            }
            // Only Navisworks reports fall back to the report's own folder; Telretia reports go
            // straight to the user profile.
            if (report.Source == ClashSource.Xml && !string.IsNullOrWhiteSpace(report.SourcePath))
            {
                try
                {
                    return Path.Combine(Path.GetDirectoryName(report.SourcePath) ?? string.Empty, name);
                }
                catch
                {
                    // не сумели — пробуем профиль пользователя
                }
            }
            return Path.Combine(DefaultFolder, name);
        }

        /// <summary>
        /// Папка в профиле пользователя — запасное место для файла статусов.
        /// </summary>
        public static string DefaultFolder
        {
            get
            {
                // Creating the folder here is best effort; if it fails, the error surfaces later
                // when Save writes the file.
                string path = ProfileFolder.PathOf("clash-states");
                try { Directory.CreateDirectory(path); } catch { /* увидим при записи */ }
                return path;
            }
        }

        /// <summary>Имя файла: у Telretia — по модели, у Navisworks — по имени файла отчёта.</summary>
        private static string FileNameFor(ClashReport report)
        {
            if (report.Source == ClashSource.Telretia)
            {
                return Sanitize("telretia-" + (report.SourcePath ?? "project").Replace("telretia://", string.Empty)) + Extension;
            }
            string stem = string.IsNullOrWhiteSpace(report.SourcePath)
                ? report.Title
                : Path.GetFileNameWithoutExtension(report.SourcePath);
            // Falls back to the report title when there is no source path, then to "clash", so the
            // name is never just the extension.
            return Sanitize(string.IsNullOrWhiteSpace(stem) ? "clash" : stem) + Extension;
        }

        private static string Sanitize(string name)
        {
            var sb = new StringBuilder(name.Length);
            char[] bad = Path.GetInvalidFileNameChars();
            foreach (char ch in name)
            {
                // Both slashes are replaced explicitly so a title or path can never create
                // subfolders.
                sb.Append(Array.IndexOf(bad, ch) >= 0 || ch == '/' || ch == '\\' ? '-' : ch);
            }
            // Trimming leading and trailing dashes and spaces means a name made only of bad
            // characters becomes empty, leaving just the extension.
            return sb.ToString().Trim('-', ' ');
        }

        /// <summary>Прочитать статусы по <see cref="ClashItem.QualifiedKey"/>; нет файла — пусто.</summary>
        public static Dictionary<string, ClashStateRecord> Load(string path)
        {
            return Load(path, false);
        }

        private static Dictionary<string, ClashStateRecord> Load(string path, bool strict)
        {
            // Keys are compared ordinally, so keys differing only in case are separate records.
            var byKey = new Dictionary<string, ClashStateRecord>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return byKey;

            try
            {
                ClashStateFile file;
                using (FileStream stream = File.OpenRead(path))
                {
                    file = Parse(stream);
                }
                // A file with no "items" array loads as empty rather than failing.
                if (file == null || file.items == null) return byKey;
                foreach (ClashStateRecord record in file.items)
                {
                    if (record != null && !string.IsNullOrEmpty(record.key))
                    {
                        // For duplicate keys in the file, the last record wins.
                        byKey[record.key] = record;
                    }
                }
            }
            catch when (!strict)
            {
                // обрезанный или чужой файл не валит работу: статусы начнутся заново
            }
            // Unless strict, any read or parse error yields an empty dictionary; Save reads
            // strictly so it never overwrites a file it could not read.
            return byKey;
        }

        private static ClashStateFile Parse(Stream stream)
        {
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                // Имена полей сравниваются без учёта регистра.
                return JsonSerializer.Deserialize<ClashStateFile>(
                    reader.ReadToEnd(),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
        }

        /// <summary>
        /// Записать статусы, сливая их с тем, что лежит в файле.
        /// Записи, не тронутые в этой сессии, склеиваются по <see cref="ClashStateRecord.changed"/>:
        /// побеждает та, что изменена последней. Совпавшее по времени
        /// оставляет то, что в памяти.
        /// </summary>
        public static string Save(string path, string reportTitle, IEnumerable<ClashStateRecord> records, ISet<string> touched)
        {
            if (string.IsNullOrWhiteSpace(path)) return "Некуда сохранять статусы: не задан путь.";

            // Among the incoming records, a later duplicate key replaces an earlier one.
            var byKey = new Dictionary<string, ClashStateRecord>(StringComparer.Ordinal);
            foreach (ClashStateRecord record in records)
            {
                if (record != null && !string.IsNullOrEmpty(record.key)) byKey[record.key] = record;
            }

            // Re-reading the file just before writing picks up colleagues' edits made since this
            // session loaded it.
            Dictionary<string, ClashStateRecord> disk;
            try { disk = Load(path, true); }
            catch (Exception ex) { return RevitErrors.Explain(ex); }
            foreach (KeyValuePair<string, ClashStateRecord> onDisk in disk)
            {
                // Тронутое в этой сессии остаётся нашим; остальное берём с диска,
                // если у нас его нет или дисковая запись новее.
                if (touched != null && touched.Contains(onDisk.Key)) continue;
                // Ties keep our record because IsNewer needs a strictly later time; a record with
                // an unparseable time loses to any valid one.
                if (!byKey.TryGetValue(onDisk.Key, out ClashStateRecord ours) || IsNewer(onDisk.Value, ours))
                {
                    byKey[onDisk.Key] = onDisk.Value;
                }
            }

            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // This check and the write below are separate steps, so another program can still
                // grab the file in between; the write errors then come back through the catch.
                if (IsLocked(path)) return "Файл статусов занят другой программой: " + Path.GetFileName(path) + ". Закройте его и повторите.";

                string json = Write(reportTitle, byKey.Values);
                // Writing to a temp file first means a failed write leaves the previous file
                // intact, though the delete-then-move below is not one atomic step.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, json, new UTF8Encoding(false));
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                return null;
            }
            catch (Exception ex)
            {
                // Failures come back as a message string rather than an exception; null always
                // means success.
                return RevitErrors.Explain(ex);
            }
        }

        private static bool IsNewer(ClashStateRecord candidate, ClashStateRecord current)
        {
            DateTime a = ParseTime(candidate != null ? candidate.changed : null);
            DateTime b = ParseTime(current != null ? current.changed : null);
            // Two unparseable stamps compare equal, so neither counts as newer.
            return a > b;
        }

        private static DateTime ParseTime(string value)
        {
            // Stamps without a zone are read as UTC; e.g. "2024-05-01T10:00:00" and
            // "2024-05-01T10:00:00Z" compare equal.
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime time))
            {
                return DateTime.MinValue;
            }
            return time;
        }

        /// <summary>Метка времени статуса: UTC, чтобы не сравнивать часовые пояса коллег.</summary>
        public static string Stamp()
        {
            // This fixed format is what ParseTime reads back; keep the two in step.
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>Кто-то сейчас держит файл: проверяем эксклюзивным открытием.</summary>
        private static bool IsLocked(string path)
        {
            if (!File.Exists(path)) return false;
            try
            {
                // FileShare.None fails if any other handle is open, including a reader that only
                // holds the file open.
                using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                return false;
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
        }

        private static string Write(string reportTitle, ICollection<ClashStateRecord> records)
        {
            // This only estimates capacity, about 160 characters per record plus header.
            var sb = new StringBuilder(records.Count * 160 + 128);
            sb.Append("{\n");
            sb.Append("  \"version\": ").Append(CurrentVersion).Append(",\n");
            sb.Append("  \"report\": ").Append(Quote(reportTitle)).Append(",\n");
            sb.Append("  \"updated\": ").Append(Quote(Stamp())).Append(",\n");
            sb.Append("  \"items\": [\n");
            bool first = true;
            foreach (ClashStateRecord record in records)
            {
                if (!first) sb.Append(",\n");
                first = false;
                sb.Append("    { ");
                // All eight fields are always written, with null written as an empty string, so a
                // round trip turns null into "".
                sb.Append("\"key\": ").Append(Quote(record.key)).Append(", ");
                sb.Append("\"state\": ").Append(Quote(record.state)).Append(", ");
                sb.Append("\"comment\": ").Append(Quote(record.comment)).Append(", ");
                sb.Append("\"assignee\": ").Append(Quote(record.assignee)).Append(", ");
                sb.Append("\"author\": ").Append(Quote(record.author)).Append(", ");
                sb.Append("\"changed\": ").Append(Quote(record.changed)).Append(", ");
                sb.Append("\"test\": ").Append(Quote(record.test)).Append(", ");
                sb.Append("\"name\": ").Append(Quote(record.name)).Append(" }");
            }
            sb.Append("\n  ]\n}\n");
            return sb.ToString();
        }

        /// <summary>JSON-строка с экранированием по стандарту; прочий юникод — как есть.</summary>
        private static string Quote(string value)
        {
            if (value == null) return "\"\"";
            var sb = new StringBuilder(value.Length + 2);
            sb.Append('"');
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (ch < 0x20)
                        {
                            sb.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            sb.Append(ch);
                        }
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }
    }
}
