/*
 * Builds usage events as single-line JSON objects and hands them to Spool. Every event method goes
 * through Write, which returns at once when consent is off. Otherwise it adds the common fields
 * (event id, UTC time, install id, per-process session id, plugin version, and the Revit year once
 * SessionStarted has run) before the event's own fields. ActionScope pairs an action_performed
 * line at creation with one action_result line when disposed. The nested Settings class keeps
 * consent and the install id in telemetry.json and reads them lazily on first access.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Common;

namespace AlraDex.Core.Telemetry
{
    /// <summary>
    /// Телеметрия использования: события пишутся строками JSON в очередь Spool, пока пользователь
    /// не отказался. Сбой самого учёта не мешает пользователю работать.
    /// </summary>
    public static class Telemetry
    {
        /// <summary>
        /// Created once per process, so all events of one run share it.
        /// </summary>
        private static readonly string Session = Guid.NewGuid().ToString();

        public static bool Enabled
        {
            get { return Telemetry.Settings.Enabled; }
            set
            {
                Telemetry.Settings.Choose(value);
                // Turning telemetry off also deletes the queued events, both in memory and on
                // disk.
                if (!value) Spool.Clear();
            }
        }

        /// <summary>Давал ли пользователь отдельный ответ, или действует решение по умолчанию.</summary>
        public static bool Chosen
        {
            get { return Telemetry.Settings.Chosen; }
        }

        /// <summary>Случайный номер установки.</summary>
        public static string InstallId
        {
            get { return Telemetry.Settings.InstallId; }
        }

        /// <summary>
        /// Events written before SessionStarted carry no revit_year field.
        /// </summary>
        internal static string RevitYear;

        public static void SessionStarted(string revitYear, string revitBuild)
        {
            RevitYear = revitYear;
            Write("session_start", sb =>
            {
                Text(sb, "os_version", Environment.OSVersion.VersionString);
                Text(sb, "revit_build", revitBuild);
            });
        }

        /// <summary>Щелчок по кнопке ленты.</summary>
        public static void CommandInvoked(string module, string commandId, string section)
        {
            Write("command_invoked", sb =>
            {
                Text(sb, "module", module);
                Text(sb, "command_id", commandId);
                Text(sb, "ribbon_section", section);
            });
        }

        /// <summary>
        /// Shared by all windows: each ToolOpened resets it and each ActionPerformed increments it.
        /// ToolClosed therefore reports the actions since the latest ToolOpened.
        /// </summary>
        private static int _actions;

        /// <summary>Счётчик действий обнуляется: ToolClosed сообщает число действий в этом окне.</summary>
        public static void ToolOpened(string module, string windowId)
        {
            _actions = 0;
            Write("tool_opened", sb =>
            {
                Text(sb, "module", module);
                Text(sb, "window_id", windowId);
            });
        }

        public static void ToolClosed(string module, string windowId, long durationMs)
        {
            // Copied before the lambda so the event records the value at closing time.
            int actions = _actions;
            Write("tool_closed", sb =>
            {
                Text(sb, "module", module);
                Text(sb, "window_id", windowId);
                Number(sb, "duration_ms", durationMs);
                Number(sb, "actions_in_window", actions);
            });
        }

        public static void ActionPerformed(string module, string actionId, int? elementCount)
        {
            _actions++;
            Write("action_performed", sb =>
            {
                Text(sb, "module", module);
                Text(sb, "action_id", actionId);
                if (elementCount != null) Number(sb, "element_count", elementCount.Value);
            });
        }

        /// <summary>Итог действия с его собственной длительностью.</summary>
        public static void ActionResult(string module, string actionId, string outcome, long durationMs,
            int? elementCount = null, string errorCode = null)
        {
            Write("action_result", sb =>
            {
                Text(sb, "module", module);
                Text(sb, "action_id", actionId);
                Text(sb, "outcome", outcome);
                Number(sb, "duration_ms", durationMs);
                if (elementCount != null) Number(sb, "element_count", elementCount.Value);
                if (!string.IsNullOrEmpty(errorCode)) Text(sb, "error_code", errorCode);
            });
        }

        /// <summary>
        /// Meant for a using block: it writes action_performed now and action_result when the scope
        /// is disposed.
        /// </summary>
        public static ActionScope Act(string module, string actionId, int? elementCount = null)
        {
            return new ActionScope(module, actionId, elementCount);
        }

        /// <summary>Сбой записывает только код ошибки: ни стек, ни сообщение.</summary>
        public static void AppError(string module, string errorCode)
        {
            Write("app_error", sb =>
            {
                Text(sb, "module", module);
                Text(sb, "error_code", errorCode);
            });
        }

        private static void Write(string type, Action<StringBuilder> fields)
        {
            // Checked before any string building, so disabled telemetry costs only the settings
            // read.
            if (!Telemetry.Settings.Enabled) return;
            try
            {
                StringBuilder sb = new StringBuilder(256);
                sb.Append('{');
                Text(sb, "event_id", Guid.NewGuid().ToString());
                Text(sb, "event_ts", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
                Text(sb, "install_id", Telemetry.Settings.InstallId);
                Text(sb, "session_id", Session);
                Text(sb, "event_type", type);
                Text(sb, "plugin_version", ProductInfo.Version);
                if (!string.IsNullOrEmpty(RevitYear)) Text(sb, "revit_year", RevitYear);
                if (fields != null) fields(sb);
                // Every field helper appends a trailing comma; the last one is removed here, so
                // {"a":"1", becomes {"a":"1"}.
                if (sb[sb.Length - 1] == ',') sb.Length--;
                sb.Append('}');
                // Exceptions are swallowed so that recording an event never interrupts the caller.
                Spool.Add(sb.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Null and empty values are written as an empty string, not as JSON null.
        /// </summary>
        private static void Text(StringBuilder sb, string name, string value)
        {
            sb.Append('"').Append(name).Append("\":\"").Append(Escape(value)).Append("\",");
        }

        private static void Number(StringBuilder sb, string name, long value)
        {
            // Invariant culture keeps the digits independent of the user's locale.
            sb.Append('"').Append(name).Append("\":").Append(value.ToString(CultureInfo.InvariantCulture)).Append(',');
        }

        /// <summary>Экранирование для JSON вручную; управляющие символы заменяются пробелом.</summary>
        private static string Escape(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            StringBuilder sb = new StringBuilder(value.Length + 8);
            foreach (char c in value)
            {
                // Quotes and backslashes are escaped, and every character below 0x20 becomes a
                // space, so the line stays on one NDJSON row. Non-ASCII characters pass through
                // unchanged.
                if (c == '"' || c == '\\')
                    sb.Append('\\').Append(c);
                else if (c == '\n' || c == '\r' || c == '\t')
                    sb.Append(' ');
                else if (c < 0x20)
                    sb.Append(' ');
                else
                    sb.Append(c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Одно действие: при создании пишется action_performed, по Dispose – ровно одна строка
        /// action_result с длительностью и исходом. Без вызова Ok, Partial или Fail исход – «cancelled».
        /// </summary>
        public sealed class ActionScope : IDisposable
        {
            private readonly string _module;
            private readonly string _actionId;
            private readonly DateTime _started = DateTime.UtcNow;
            /// <summary>
            /// Stays "cancelled" unless Ok, Partial or Fail is called before Dispose; the last such
            /// call wins.
            /// </summary>
            private string _outcome = "cancelled";
            private string _errorCode;
            private int? _count;
            private bool _closed;

            internal ActionScope(string module, string actionId, int? elementCount)
            {
                _module = module;
                _actionId = actionId;
                _count = elementCount;
                Telemetry.ActionPerformed(module, actionId, elementCount);
            }

            public void Ok(int? elementCount = null)
            {
                _outcome = "success";
                // A null count keeps the one given at creation.
                if (elementCount != null) _count = elementCount;
            }

            public void Partial(int? elementCount = null)
            {
                _outcome = "partial";
                if (elementCount != null) _count = elementCount;
            }

            public void Fail(Exception exception)
            {
                _outcome = "error";
                // Only the exception's type name is recorded, for example "IOException", or
                // "Unknown" for null.
                _errorCode = exception == null ? "Unknown" : exception.GetType().Name;
            }

            public void Dispose()
            {
                // Repeated Dispose calls write no second action_result.
                if (_closed) return;
                _closed = true;
                // Duration runs from construction to this call, measured in UTC milliseconds.
                Telemetry.ActionResult(_module, _actionId, _outcome,
                    (long)(DateTime.UtcNow - _started).TotalMilliseconds, _count, _errorCode);
            }
        }

        /// <summary>
        /// Согласие на телеметрию и номер установки в telemetry.json. До ответа пользователя учёт
        /// включён; ответ сохраняется сразу, InstallId при этом не меняется.
        /// </summary>
        private static class Settings
        {
            /// <summary>
            /// Applies until the user answers, so events are recorded before consent is given.
            /// </summary>
            private const bool Default = true;
            private static bool _loaded;
            private static bool _enabled;
            private static bool _chosen;
            private static string _installId;

            public static bool Enabled
            {
                get { Load(); return _enabled; }
            }

            public static bool Chosen
            {
                get { Load(); return _chosen; }
            }

            public static void Choose(bool value)
            {
                Load();
                // The answer holds for the process even when the file could not be read: it is
                // not re-read over, and an id is made if none was read.
                _loaded = true;
                _enabled = value;
                _chosen = true;
                // Keeps an id that was already read; a new one is made only when none exists.
                if (string.IsNullOrEmpty(_installId)) _installId = Guid.NewGuid().ToString();
                Save();
            }

            public static string InstallId
            {
                get { Load(); return _installId; }
            }

            public static string Path
            {
                get { return ProfileFolder.PathOf("telemetry.json"); }
            }

            private static void Load()
            {
                if (_loaded) return;
                // _loaded is set before reading; a failed read clears it again, so the next access
                // retries and nothing is saved over the file.
                _loaded = true;
                // Defaults are applied before reading, so a file without "chosen":true leaves
                // telemetry at Default whatever "enabled" says.
                _enabled = Default;
                _chosen = false;
                _installId = string.Empty;
                try
                {
                    if (System.IO.File.Exists(Path))
                    {
                        string json = System.IO.File.ReadAllText(Path);
                        _installId = Value(json, "installId");
                        _chosen = Value(json, "chosen") == "true";
                        if (_chosen) _enabled = Value(json, "enabled") == "true";
                    }
                }
                catch
                {
                    _loaded = false;
                    // While the file cannot be read, this access reports telemetry as disabled,
                    // and the next access tries again.
                    _enabled = false;
                    return;
                }

                // A missing file or an empty id gets a fresh id, saved at once so it stays the
                // same across runs.
                if (string.IsNullOrEmpty(_installId))
                {
                    _installId = Guid.NewGuid().ToString();
                    Save();
                }
            }

            private static void Save()
            {
                try
                {
                    string dir = System.IO.Path.GetDirectoryName(Path);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    // Writes the flat form that Value parses, for example
                    // {"installId":"...","enabled":true,"chosen":true}.
                    System.IO.File.WriteAllText(Path, "{\"installId\":\"" + _installId + "\",\"enabled\":"
                        + (_enabled ? "true" : "false") + ",\"chosen\":" + (_chosen ? "true" : "false") + "}");
                }
                catch
                {
                }
            }

            /// <summary>
            /// Значение по ключу из плоского JSON, который пишет Save: строка без кавычек или
            /// литерал до запятой или закрывающей скобки.
            /// </summary>
            private static string Value(string json, string name)
            {
                // Finds the first occurrence of the quoted key and the first colon after it. A
                // quoted value is taken up to the next quote, with no escape handling. Any other
                // value is taken up to the next comma or closing brace. For
                // {"enabled":true,"chosen":false}, "chosen" yields "false". A missing key or colon
                // gives an empty string.
                string key = "\"" + name + "\"";
                int index = json.IndexOf(key, StringComparison.Ordinal);
                if (index < 0) return string.Empty;
                int colon = json.IndexOf(':', index + key.Length);
                if (colon < 0) return string.Empty;
                int start = colon + 1;
                while (start < json.Length && char.IsWhiteSpace(json[start])) start++;
                if (start >= json.Length) return string.Empty;
                if (json[start] == '"')
                {
                    int end = json.IndexOf('"', start + 1);
                    return end < 0 ? string.Empty : json.Substring(start + 1, end - start - 1);
                }
                int stop = start;
                while (stop < json.Length && json[stop] != ',' && json[stop] != '}') stop++;
                return json.Substring(start, stop - start).Trim();
            }
        }
    }
}
