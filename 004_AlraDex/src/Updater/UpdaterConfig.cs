using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace AlraDex.Updater
{
    /// <summary>
    /// Настройки апдейтера: файл updater.config (строки ключ=значение, # — комментарий) в папке
    /// апдейтера, %LOCALAPPDATA%\AlraDex. Тот же файл читает расширение (AlraDex.Core.Updates.UpdaterStatus:
    /// source или manifesturl, enabled). ALRADEX_UPDATER_DIR с полным путём подменяет папку.
    /// </summary>
    internal sealed class UpdaterConfig
    {
        public const string FileName = "updater.config";

        public bool Enabled = true;
        public int CheckMinutes = 60;
        public string Channel = "stable";
        /// <summary>Манифест или папка с ним: http(s)-адрес, локальная или сетевая папка.</summary>
        public string Source = string.Empty;
        /// <summary>Приёмник статистики (https или http на loopback); пусто — не отправлять.</summary>
        public string Telemetry = string.Empty;
        /// <summary>Пусто — прокси ОС, none — без прокси, иначе адрес.</summary>
        public string Proxy = string.Empty;
        public string ProxyUser = string.Empty;
        /// <summary>Пароль прокси, запечатанный Proxy.Protect (префикс dpapi:).</summary>
        public string ProxyPass = string.Empty;
        /// <summary>Файл есть, но не прочитан: сохранять нельзя, иначе пропадёт адрес раздачи.</summary>
        public bool LoadFailed;

        public static string Dir
        {
            get
            {
                string over = (Environment.GetEnvironmentVariable("ALRADEX_UPDATER_DIR") ?? string.Empty).Trim();
                if (over.Length > 0 && System.IO.Path.IsPathRooted(over)) return over;
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlraDex");
            }
        }

        public static string Path { get { return System.IO.Path.Combine(Dir, FileName); } }

        public static UpdaterConfig Load()
        {
            UpdaterConfig cfg = new UpdaterConfig();
            string[] lines;
            try
            {
                if (!File.Exists(Path)) return cfg;
                lines = File.ReadAllLines(Path);
            }
            catch
            {
                cfg.LoadFailed = true;
                return cfg;
            }
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                string value = line.Substring(eq + 1).Trim();
                int minutes;
                // Как в UpdaterStatus: enabled выключают только false и 0, source — первый из source/manifesturl.
                if (key == "enabled") cfg.Enabled = !value.Equals("false", StringComparison.OrdinalIgnoreCase) && value != "0";
                else if (key == "checkminutes" && int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out minutes) && minutes > 0) cfg.CheckMinutes = minutes;
                else if (key == "channel" && value.Length > 0) cfg.Channel = value;
                else if ((key == "source" || key == "manifesturl") && cfg.Source.Length == 0) cfg.Source = value;
                else if (key == "telemetry") cfg.Telemetry = value;
                else if (key == "proxy") cfg.Proxy = value;
                else if (key == "proxyuser") cfg.ProxyUser = value;
                else if (key == "proxypass") cfg.ProxyPass = value;
            }
            return cfg;
        }

        /// <summary>Пишет все поля через временный файл; false — запись не вышла.</summary>
        public bool Save()
        {
            string tmp = Path + ".tmp";
            try
            {
                Directory.CreateDirectory(Dir);
                List<string> lines = new List<string>
                {
                    "source=" + Source,
                    "enabled=" + (Enabled ? "true" : "false"),
                    "checkminutes=" + CheckMinutes.ToString(CultureInfo.InvariantCulture),
                    "channel=" + Channel,
                    "telemetry=" + Telemetry,
                    "proxy=" + Proxy,
                    "proxyuser=" + ProxyUser,
                    "proxypass=" + ProxyPass,
                };
                File.WriteAllLines(tmp, lines);
                if (File.Exists(Path)) File.Replace(tmp, Path, null, true);
                else File.Move(tmp, Path);
                return true;
            }
            catch (Exception ex)
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                Log.Warn("настройки не записаны: " + ex.Message);
                return false;
            }
        }
    }
}
