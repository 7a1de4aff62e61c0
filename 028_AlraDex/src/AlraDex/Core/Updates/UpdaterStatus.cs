/*
 * Reports on a separate updater executable in the per-user local application data folder: whether
 * it is installed, what updater.config says, and what a one-off check found. ReadSource and
 * ReadEnabled scan the config as key=value lines, skipping blank lines and lines starting with
 * '#'. RunCheck records the log length, runs the updater with --check, waits up to the timeout and
 * reads the exit code. ReadTail then matches the newly written log text against fixed phrases to
 * fill in the version, notes link or an error message. File and process failures end up as
 * messages in CheckResult rather than as exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace AlraDex.Core.Updates
{
    /// <summary>
    /// Состояние самостоятельного обновления. Проверка идёт в отдельном процессе –
    /// %LOCALAPPDATA%\AlraDex\AlraDex.Updater.exe.
    /// </summary>
    public static class UpdaterStatus
    {
        /// <summary>Каталог апдейтера.</summary>
        public static string Dir
        {
            // The folder name here differs from the one in the class summary; the code builds the
            // path from "AlraDex" under the per-user local application data folder.
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlraDex");
            }
        }

        /// <summary>Лаунчер.</summary>
        public static string ExePath
        {
            get { return Path.Combine(Dir, "AlraDex.Updater.exe"); }
        }

        /// <summary>Параметры рядом с лаунчером.</summary>
        private static string ConfigPath
        {
            get { return Path.Combine(Dir, "updater.config"); }
        }

        /// <summary>Журнал апдейтера.</summary>
        private static string LogPath
        {
            get { return Path.Combine(Dir, "updater.log"); }
        }

        /// <summary>Установлен ли апдейтер на этой машине.</summary>
        public static bool IsInstalled
        {
            // Checks only for the executable; the config and log may be absent.
            get { return File.Exists(ExePath); }
        }

        /// <summary>
        /// Адрес манифеста обновлений из updater.config (ключ source или manifesturl).
        /// </summary>
        public static string ReadSource()
        {
            try
            {
                if (!File.Exists(ConfigPath)) return string.Empty;
                foreach (string raw in File.ReadAllLines(ConfigPath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    int eq = line.IndexOf('=');
                    // eq <= 0 skips lines with no '=' and lines starting with it, which have no
                    // key.
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                    // Keys compare case-insensitively, and the first line with either key wins.
                    // The value keeps everything after the first '=', so "source = x=1" gives
                    // "x=1".
                    if (key == "source" || key == "manifesturl") return line.Substring(eq + 1).Trim();
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Включено ли обновление. Ключ enabled; отсутствующий конфиг или ключ считается включённым.
        /// </summary>
        public static bool ReadEnabled()
        {
            try
            {
                if (!File.Exists(ConfigPath)) return true;
                foreach (string raw in File.ReadAllLines(ConfigPath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    if (line.Substring(0, eq).Trim().ToLowerInvariant() != "enabled") continue;
                    string value = line.Substring(eq + 1).Trim();
                    // Only "false" (any case) and "0" disable updates; any other value, including
                    // an empty one, enables them. Only the first enabled line counts.
                    return !value.Equals("false", StringComparison.OrdinalIgnoreCase) && value != "0";
                }
            }
            catch
            {
            }

            return true;
        }

        public sealed class CheckResult
        {
            public bool UpdateAvailable;
            /// <summary>
            /// The strings start empty rather than null, so callers can test Length directly, as
            /// RunCheck does.
            /// </summary>
            public string AvailableVersion = string.Empty;
            public string NotesUrl = string.Empty;
            public string Error = string.Empty;
        }

        /// <summary>
        /// Разовая проверка: лаунчер запускается с --check, результат читается из хвоста его журнала;
        /// смещение, снятое до запуска, отделяет строки этой проверки от прежних.
        /// </summary>
        public static CheckResult RunCheck(TimeSpan timeout)
        {
            CheckResult result = new CheckResult();
            if (!IsInstalled)
            {
                result.Error = "Апдейтер не установлен.";
                return result;
            }

            // The log length before launch. If it cannot be read, the offset stays 0 and the whole
            // log is parsed.
            long startOfTail = 0;
            try
            {
                if (File.Exists(LogPath)) startOfTail = new FileInfo(LogPath).Length;
            }
            catch
            {
            }

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(ExePath, "--check");
                // UseShellExecute false is needed for CreateNoWindow to take effect, so no console
                // window is shown.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process proc = Process.Start(psi))
                {
                    if (proc == null)
                    {
                        result.Error = "Апдейтер не запустился.";
                        return result;
                    }

                    // On timeout the process is killed on a best-effort basis, and the log is not
                    // read.
                    if (!proc.WaitForExit((int)timeout.TotalMilliseconds))
                    {
                        try
                        {
                            proc.Kill();
                        }
                        catch
                        {
                        }

                        result.Error = "Апдейтер не ответил вовремя.";
                        return result;
                    }

                    // Код выхода 10 означает, что доступно обновление.
                    result.UpdateAvailable = proc.ExitCode == 10;
                }
            }
            catch (Exception ex)
            {
                result.Error = "Не удалось запустить апдейтер: " + ex.Message;
                return result;
            }

            // Exit code 10 alone sets UpdateAvailable, even when no version line is found in the
            // log.
            ReadTail(startOfTail, result);
            // With an exit code other than 10 and no recognised line, the check is reported as
            // unreadable. An up-to-date line avoids this because it fills AvailableVersion.
            if (result.Error.Length == 0 && result.AvailableVersion.Length == 0 && !result.UpdateAvailable)
            {
                result.Error = "Проверка выполнена, но подробный результат прочитать не удалось.";
            }

            return result;
        }

        // Строки журнала апдейтера.
        private static readonly Regex UpdateLine = new Regex(
            @"проверка:\s*доступна версия\s+(?<ver>\S+?)(?:\s*\|\s*(?<url>\S+))?\s*\r?$",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        private static readonly Regex UpToDateLine = new Regex(
            @"проверка:\s*установлена последняя версия\s*\((?<ver>[^)]+)\)", RegexOptions.IgnoreCase);
        private static readonly Regex SourceMissingLine = new Regex(
            @"не задан источник обновлений", RegexOptions.IgnoreCase);
        private static readonly Regex SignatureRejectedLine = new Regex(
            @"манифест отвергнут:\s*(?<why>.+?)\s*\r?$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        private static readonly Regex ManifestUnavailableLine = new Regex(
            @"манифест недоступен", RegexOptions.IgnoreCase);
        private static readonly Regex ManifestParseErrorLine = new Regex(
            @"манифест не разобран", RegexOptions.IgnoreCase);
        private static readonly Regex ChannelMismatchLine = new Regex(
            @"манифест канала .+\bпропуск", RegexOptions.IgnoreCase);

        private static void ReadTail(long offset, CheckResult result)
        {
            string tail;
            try
            {
                // FileShare.ReadWrite lets the log be read while the updater may still hold it
                // open.
                using (FileStream stream = new FileStream(
                    LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // A log shorter than the saved offset was recreated, so reading starts from
                    // the beginning.
                    if (offset > stream.Length) offset = 0; // журнал переписан заново: читаем целиком

                    stream.Seek(offset, SeekOrigin.Begin);
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                        tail = reader.ReadToEnd();
                }
            }
            catch
            {
                return;
            }

            if (string.IsNullOrEmpty(tail)) return;

            // Patterns are tried in a fixed order and the first match decides: update available,
            // up to date, no source, rejected manifest, unreachable, unparsable, other channel.
            // UpdateLine takes the version up to the line end, optionally followed by "|" and a
            // link. Multiline makes $ match at each line end, and \r? allows CRLF logs.
            Match match = UpdateLine.Match(tail);
            if (match.Success)
            {
                // Match finds the earliest occurrence, so when the tail holds several check runs,
                // the first one decides.
                result.AvailableVersion = match.Groups["ver"].Value;
                result.NotesUrl = match.Groups["url"].Value;
                return;
            }

            match = UpToDateLine.Match(tail);
            if (match.Success)
            {
                // The installed version also goes into AvailableVersion, and UpdateAvailable stays
                // as the exit code set it.
                result.AvailableVersion = match.Groups["ver"].Value;
                return;
            }

            if (SourceMissingLine.IsMatch(tail))
            {
                result.Error = "Источник обновлений не настроен.";
                return;
            }

            match = SignatureRejectedLine.Match(tail);
            if (match.Success)
            {
                result.Error = "Манифест обновлений отклонён: " + match.Groups["why"].Value + ".";
                return;
            }

            if (ManifestUnavailableLine.IsMatch(tail))
            {
                result.Error = "Сервер обновлений недоступен.";
                return;
            }

            if (ManifestParseErrorLine.IsMatch(tail))
            {
                result.Error = "Манифест обновлений повреждён.";
                return;
            }

            // If no pattern matches, the result is left unchanged.
            if (ChannelMismatchLine.IsMatch(tail))
            {
                result.Error = "Манифест относится к другому каналу обновлений.";
            }
        }
    }
}
