/*
 * Turns per-model value tables into change rows and sends them to a destination file named in a
 * settings file. SyncValues compares each table with what was last reported for that model and
 * passes added, changed and removed entries to EnqueueRecords. EnqueueRecords formats them and
 * queues them in a shared FileQueue only when the settings enable it. StartFlush runs at most one
 * background flush at a time and stores its problem text for Problem. KeyBuilder builds key
 * strings whose pieces never contain '|' and escaped ';' lists.
 */
namespace App.Relations
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Strings;

    public static partial class SyncQueue
    {
        /// <summary>
        /// Guards _queue, _queueFor and _problem.
        /// </summary>
        private static readonly object Gate = new object();
        private static FileQueue _queue;
        private static string _queueFor;
        /// <summary>
        /// Is 1 while a background flush runs and is changed only through Interlocked.
        /// </summary>
        private static int _flushing;

        /// <summary>
        /// For each model (null is stored as empty), maps each table key to the value last
        /// reported, so only differences become rows.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, CachedValue>> ToldByModel = new Dictionary<string, Dictionary<string, CachedValue>>(StringComparer.Ordinal);

        private static string _problem;

        private static FileQueue Queue
        {
            get
            {
                lock (Gate)
                {
                    // A new FileQueue is made whenever QueuePath differs from the path the cached
                    // one was built for.
                    if (_queue == null || _queueFor != QueuePath)
                    {
                        _queue = new FileQueue(QueuePath);
                        _queueFor = QueuePath;
                    }

                    return _queue;
                }
            }
        }

        // Сколько строк копий осталось в очереди (на диске + в памяти).

        public static int Pending
        {
            // Reads the queue file under the queue mutex, so it can block for that queue's short
            // timeout.
            get { return Queue.Pending; }
        }

        // При успешной передаче сбрасывается на null.
        public static string Problem
        {
            get { lock (Gate) { return _problem; } }
        }

        // Идет ли сейчас передача.
        public static bool Busy
        {
            get { return Volatile.Read(ref _flushing) != 0; }
        }

        // Нет файла или флажка — журнал не ведётся.
        public static void ReadSettings(out bool enabled, out string path)
        {
            // Defaults to disabled with an empty path. Each line is split at its first '='; lines
            // without '=' or starting with it are skipped, and later keys override earlier ones.
            // An unparsable flag leaves enabled false.
            enabled = false;
            path = string.Empty;
            try
            {
                if (!File.Exists(SettingsPath)) return;
                foreach (string line in File.ReadAllLines(SettingsPath, System.Text.Encoding.UTF8))
                {
                    int at = line.IndexOf('=');
                    if (at <= 0) continue;
                    string key = line.Substring(0, at);
                    string value = line.Substring(at + 1);
                    if (key == StringTable.GetString638()) bool.TryParse(value, out enabled);
                    else if (key == StringTable.GetString639()) path = value.Trim();
                }
            }
            catch
            {
                // Any read error disables logging.
                enabled = false;
                path = string.Empty;
            }
        }

        public static void EnqueueRecords(string offsetUser, string model, IEnumerable<LogRow> changes)
        {
            if (changes == null) return;

            bool enabled;
            string path;
            ReadSettings(out enabled, out path);
            // Settings are read again on every call; when disabled, rows are dropped rather than
            // queued.
            if (!enabled || string.IsNullOrWhiteSpace(path)) return;

            // All rows from one call share one timestamp.
            DateTime now = DateTime.Now;
            List<string> lines = changes.Where(change => change != null)
                                         .Select(change => CsvLog.FormatRow(now, offsetUser, model, change))
                                         .ToList();
            if (lines.Count == 0) return;

            Queue.Enqueue(lines);
            StartFlush(TimeSpan.FromSeconds(60));
        }

        // Пытается передать очередь немедленно. Если файл занят, строки остаются в очереди.
        public static void StartFlush(TimeSpan patience)
        {
            bool enabled;
            string path;
            ReadSettings(out enabled, out path);
            // Queue.Pending reads the queue file, so this check can wait briefly for the queue
            // mutex.
            if (!enabled || string.IsNullOrWhiteSpace(path) || Queue.Pending == 0) return;

            // Ровно одна работа на очередь.
            if (Interlocked.CompareExchange(ref _flushing, 1, 0) != 0) return; // уже передаёт
            // The task keeps the instance that exists now, even if QueuePath changes while it
            // runs.
            FileQueue queue = Queue;
            Task.Run(() =>
            {
                bool done = false;
                try
                {
                    string problem;
                    try
                    {
                        done = queue.TryFlush(path, patience, out problem);
                        // Success clears the stored problem; failure stores the flush's reason.
                        lock (Gate) _problem = done ? null : problem;
                    }
                    catch (Exception exception)
                    {
                        ProblemNumber.Log(StringTable.GetCachedString949() + exception.GetType().Name + StringTable.GetString20() + exception.Message);
                        lock (Gate) _problem = StringTable.GetCachedString950();
                    }
                }
                finally
                {
                    // The flag is reset before the re-check below, so that nested StartFlush can
                    // win the exchange. After a failed flush no retry is started, and rows wait
                    // for the next call.
                    Interlocked.Exchange(ref _flushing, 0);
                }

                // Пока писали, могли поступить новые строки.
                if (done && queue.Pending > 0) StartFlush(patience);
            });
        }

        public static void SyncValues(string offsetUser, string model, IDictionary<string, string> shifts, IDictionary<string, LogRow> details)
        {
            SyncValues(offsetUser, model, shifts, details, null);
        }

        /// <summary>
        /// An entry is reported as changed when its key is new or its text differs ordinally. A key
        /// that is missing from shifts and still has text is reported as removed once and then kept
        /// with empty text. If that key returns later, its text differs from empty, so it is
        /// reported again. A null shifts argument changes nothing.
        /// </summary>
        public static void SyncValues(string offsetUser, string model, IDictionary<string, string> shifts, IDictionary<string, LogRow> details, ICollection<string> remoteRemoved)
        {
            if (shifts == null) return; // таблица не дошла: стирать ничего нельзя

            List<LogRow> changed = new List<LogRow>();
            lock (ToldByModel)
            {
                Dictionary<string, CachedValue> told;
                string modelKey = model ?? string.Empty;
                if (!ToldByModel.TryGetValue(modelKey, out told))
                {
                    told = new Dictionary<string, CachedValue>(StringComparer.Ordinal);
                    ToldByModel[modelKey] = told;
                }

                // Появилось или изменилось
                foreach (KeyValuePair<string, string> pair in shifts)
                {
                    CachedValue previous;
                    if (!told.TryGetValue(pair.Key, out previous) || previous.Text != pair.Value)
                    {
                        LogRow detail = null;
                        if (details != null) details.TryGetValue(pair.Key, out detail);
                        // Cube and Key come from details when an entry exists there; otherwise
                        // Cube is the table key and Key is empty. A null value is stored as empty.
                        CachedValue now = new CachedValue { Text = pair.Value ?? string.Empty, Cube = detail != null ? detail.Cube : pair.Key, Key = detail != null ? detail.Key : string.Empty };
                        told[pair.Key] = now;
                        changed.Add(new LogRow { Action = StringTable.GetString642(), Cube = now.Cube, Key = now.Key, Text = now.Text });
                    }
                }

                // Исчезло из таблицы: у этой модели — снятие.
                foreach (string key in told.Keys.ToList())
                {
                    CachedValue previous = told[key];
                    if (previous.Text.Length == 0) continue;
                    if (shifts.ContainsKey(key)) continue;
                    // Keys in remoteRemoved keep their text, so they are still checked on later
                    // calls.
                    if (remoteRemoved != null && remoteRemoved.Contains(key)) continue;

                    changed.Add(new LogRow { Action = StringTable.GetString643(), Cube = previous.Cube, Key = previous.Key, Text = previous.Text });
                    previous.Text = string.Empty;
                }
            }

            // The cache is already updated at this point, so rows dropped by disabled settings are
            // not offered again.
            if (changed.Count > 0) EnqueueRecords(offsetUser, model, changed);
        }

        /// <summary>
        /// Is a class so that a removal can clear Text in place in the cached entry.
        /// </summary>
        private sealed class CachedValue
        {
            public string Text = string.Empty;
            public string Cube = string.Empty;
            public string Key = string.Empty;
        }
    }

    public static class KeyBuilder
    {
        public const string ThisModel = "Эта модель";
        public const string Walls = "Стены";
        public const string Floors = "Перекрытия";
        public const string Beams = "Балки";
        public const string Other = "Прочее";
        public const string RoutePrefix = "Сеть";

        private const char Part = '|';

        private const char ListSeparator = ';';
        /// <summary>
        /// Joins three cleaned pieces with a separator from the string table; Clean has turned
        /// every '|' in them into '/'.
        /// </summary>
        public static string JoinEscaped(string key, string cube, string sign)
        {
            return Clean(key) + StringTable.GetString644() + Clean(cube) + StringTable.GetString644() + Clean(sign);
        }

        public static string JoinPlain(string key, string cube, string sign)
        {
            return Clean(key) + StringTable.GetString40() + Clean(cube) + StringTable.GetString40() + Clean(sign);
        }

        public static string JoinWithSubkey(string key, string cube, string sign, string offset)
        {
            // Merges sign and offset into the third piece and prefixes the result with a table
            // string.
            return StringTable.GetString645() + JoinEscaped(key, cube, Clean(sign) + StringTable.GetString646() + Clean(offset));
        }

        public static string JoinWithSubkeyPlain(string key, string cube, string sign, string offset)
        {
            return StringTable.GetString647() + JoinPlain(key, cube, Clean(sign) + StringTable.GetString40() + Clean(offset));
        }

        public static string JoinSortedEscaped(IEnumerable<string> keys)
        {
            // Drops empty keys and duplicates, sorts ordinally, percent-escapes each key and joins
            // them with ';'. Escaping turns any ';' inside a key into %3B, so the separator stays
            // unambiguous. Example: {"b", "a;c", "a"} gives "a;a%3Bc;b".
            return string.Join(ListSeparator.ToString(), (keys ?? Enumerable.Empty<string>()).Where(key => !string.IsNullOrEmpty(key)).Distinct(StringComparer.Ordinal).OrderBy(key => key, StringComparer.Ordinal).Select(key => Uri.EscapeDataString(key)));
        }

        public static HashSet<string> SplitEscaped(string text)
        {
            HashSet<string> sections = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(text)) return sections;

            // Reverses JoinSortedEscaped: empty parts, parts that are empty after unescaping and
            // parts that throw UriFormatException are skipped.
            foreach (string part in text.Split(ListSeparator))
            {
                if (part.Length == 0) continue;
                try
                {
                    string section = Uri.UnescapeDataString(part);
                    if (section.Length > 0) sections.Add(section);
                }
                catch (UriFormatException)
                {
                }
            }

            return sections;
        }

        private static string Clean(string text)
        {
            // A blank piece becomes a placeholder from the table; any other piece is trimmed with
            // '|' replaced by '/'. Example: " a|b " gives "a/b".
            return string.IsNullOrWhiteSpace(text) ? StringTable.GetString342() : text.Trim().Replace(Part, '/');
        }
    }
}
