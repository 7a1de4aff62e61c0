using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using ChangeTracking;
using HistoryAction = ChangeTracking.ChangeKind;
using AlraDex.Core;
using AlraDex.ModelHistory.Models;

namespace AlraDex.ModelHistory.Services
{
    /// <summary>
    /// The small local queue that stands between the Revit thread and the MySQL write. The exporter appends
    /// here; the background uploader takes the whole batch out. Nothing in here can reach the Revit API, and
    /// the format is a fixed tab-separated line so it can never execute anything read back from it.
    ///
    /// One tab-separated record per line under a single header line. Text columns are escaped (\\ \t \r \n).
    /// Timestamps stay UTC ticks. A corrupt line is skipped when read; the other lines are not lost.
    /// </summary>
    public static class HistoryQueueFile
    {
        public const string FileName = "model-history-queue.txt";
        /// <summary>
        /// Read rejects a file whose first line is not exactly this header, so changing the format
        /// means changing the header text.
        /// </summary>
        private const string Header = "alradex-history-queue 1";

        /// <summary>Beyond this the oldest entries are dropped.</summary>
        private const int MaxEntries = 20_000;
        private const int Attempts = 5;

        private static string PathOf() => ProfileFolder.PathOf(FileName);

        /// <summary>A leftover queue file means uploading failed earlier.</summary>
        public static bool Exists()
        {
            try { return File.Exists(PathOf()); }
            catch { return false; }
        }

        /// <summary>Appends the batch under an exclusive write lock, retrying briefly when the file is locked.</summary>
        public static bool Append(IList<HistoryEntry> entries)
        {
            // An empty batch counts as success, since there is nothing to lose.
            if (entries == null || entries.Count == 0) return true;

            for (var attempt = 0; attempt < Attempts; attempt++)
            {
                try
                {
                    Directory.CreateDirectory(ProfileFolder.Root);
                    // FileShare.None makes the read, trim and rewrite below one exclusive step, so
                    // an append cannot interleave with Take or with another append.
                    using (var stream = new FileStream(PathOf(), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        var existing = Read(stream);
                        existing.AddRange(entries);
                        // The oldest entries come first, so trimming from the front keeps the
                        // newest 20,000.
                        if (existing.Count > MaxEntries) existing.RemoveRange(0, existing.Count - MaxEntries);

                        // The file is truncated before rewriting so that a shorter list leaves no
                        // stale tail from the old contents.
                        stream.SetLength(0);
                        Write(stream, existing);
                    }
                    return true;
                }
                catch (IOException)
                {
                    // IOException here is mostly a sharing conflict, so it is retried; after five
                    // tries, about half a second in all, the batch is reported as not written.
                    Thread.Sleep(100);
                }
                catch
                {
                    // Any other failure, such as missing access, is not retried.
                    return false;
                }
            }
            return false;
        }

        /// <summary>Takes the whole queue and deletes the file; called on the background thread only.</summary>
        public static List<HistoryEntry> Take()
        {
            try
            {
                if (!File.Exists(PathOf())) return new List<HistoryEntry>();
                // DeleteOnClose removes the file as the stream closes, so the entries read here
                // are never read a second time.
                using (var stream = new FileStream(PathOf(), FileMode.Open, FileAccess.Read, FileShare.None,
                    bufferSize: 4096, options: FileOptions.DeleteOnClose))
                    return Read(stream);
            }
            catch { return new List<HistoryEntry>(); }
        }

        private static List<HistoryEntry> Read(Stream stream)
        {
            var result = new List<HistoryEntry>();
            stream.Position = 0;
            var reader = new StreamReader(stream, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: false, bufferSize: 4096, leaveOpen: true);
            var header = reader.ReadLine();
            // Without the expected header the file counts as empty; an older or foreign file
            // yields nothing.
            if (!string.Equals(header, Header, StringComparison.Ordinal)) return result;

            string line;
            while ((line = reader.ReadLine()) != null)
            {
                var entry = Parse(line);
                if (entry != null) result.Add(entry);
            }
            return result;
        }

        private static void Write(Stream stream, List<HistoryEntry> entries)
        {
            // \n line ends regardless of platform: the format is internal and must parse the same everywhere.
            var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, leaveOpen: true) { NewLine = "\n" };
            writer.WriteLine(Header);
            foreach (var entry in entries) writer.WriteLine(Format(entry));
            writer.Flush();
        }

        /// <summary>
        /// Columns are ticks, action, element id, then eight escaped text fields, for eleven in
        /// all, matching Parse.
        /// </summary>
        public static string Format(HistoryEntry e)
        {
            var inv = CultureInfo.InvariantCulture;
            // the queue stores UTC ticks; a Local entry is normalized here so it round trips unambiguously
            var moment = e.MomentUtc.Kind == DateTimeKind.Local ? e.MomentUtc.ToUniversalTime() : e.MomentUtc;
            return string.Join("\t",
                moment.Ticks.ToString(inv),
                ((int)e.Action).ToString(inv),
                e.ElementId.ToString(inv),
                Escape(e.UserName), Escape(e.ModelName), Escape(e.Category), Escape(e.TypeName),
                Escape(e.ElementName), Escape(e.LevelName), Escape(e.WorksetName), Escape(e.Operation));
        }

        /// <summary>
        /// Rebuilds one entry; null for a corrupt line. The queue is written by this add-in, but it is a plain
        /// file under the user profile, so a partially written or doctored line is treated as untrusted.
        /// </summary>
        public static HistoryEntry Parse(string line)
        {
            if (string.IsNullOrEmpty(line)) return null;
            var parts = line.Split('\t');
            // Escaping keeps tabs out of text fields, so a valid line always splits into exactly
            // eleven parts.
            if (parts.Length != 11) return null;

            var inv = CultureInfo.InvariantCulture;
            if (!long.TryParse(parts[0], NumberStyles.Integer, inv, out var ticks)
                || ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks) return null;
            if (!int.TryParse(parts[1], NumberStyles.Integer, inv, out var action)
                || !Enum.IsDefined(typeof(HistoryAction), action)) return null;
            if (!long.TryParse(parts[2], NumberStyles.Integer, inv, out var elementId)) return null;

            return new HistoryEntry
            {
                MomentUtc = new DateTime(ticks, DateTimeKind.Utc),
                Action = (HistoryAction)action,
                ElementId = elementId,
                UserName = Unescape(parts[3]),
                ModelName = Unescape(parts[4]),
                Category = Unescape(parts[5]),
                TypeName = Unescape(parts[6]),
                ElementName = Unescape(parts[7]),
                LevelName = Unescape(parts[8]),
                WorksetName = Unescape(parts[9]),
                Operation = Unescape(parts[10])
            };
        }

        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var b = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                switch (c)
                {
                    case '\\': b.Append("\\\\"); break;
                    case '\t': b.Append("\\t"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    default: b.Append(c); break;
                }
            }
            return b.ToString();
        }

        private static string Unescape(string text)
        {
            // Text with no backslash needs no unescaping and is returned as it is.
            if (string.IsNullOrEmpty(text) || text.IndexOf('\\') < 0) return text ?? string.Empty;
            var b = new StringBuilder(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                // A lone trailing backslash is kept as it is rather than dropped.
                if (c != '\\' || i + 1 >= text.Length) { b.Append(c); continue; }
                var next = text[++i];
                switch (next)
                {
                    case 't': b.Append('\t'); break;
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    // Any other escaped character stands for itself, so "\\\\" becomes a single
                    // backslash.
                    default: b.Append(next); break;
                }
            }
            return b.ToString();
        }
    }
}
