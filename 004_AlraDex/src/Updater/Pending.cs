/*
 * Manages downloaded update archives waiting in a pending folder under UpdaterConfig.Dir and their
 * key=value description file. Years lists the years whose archive exists, Any also requires a
 * version, and Clear deletes the whole folder. ReadMeta and WriteMeta round-trip Meta: writing
 * flattens every value to one line, and reading skips bad lines and swallows errors, returning
 * whatever it parsed so far.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace AlraDex.Updater
{
    // Скачанные архивы обновления, ждущие установки, и их описание в pending.txt.
    internal static class Pending
    {
        public sealed class Meta
        {
            public string Version = string.Empty;
            public string NotesUrl = string.Empty;
            public string Notes = string.Empty;
            public List<ReleaseChanges> Changes = new List<ReleaseChanges>();
            /// <summary>
            /// Year maps to (lowercased SHA-256, size) taken from the manifest entry.
            /// </summary>
            public Dictionary<string, Tuple<string, long>> ByYear = new Dictionary<string, Tuple<string, long>>();
        }

        public static string Dir { get { return Path.Combine(UpdaterConfig.Dir, "pending"); } }
        private static string MetaPath { get { return Path.Combine(Dir, "pending.txt"); } }
        public static string ZipFor(string year) { return Path.Combine(Dir, "AlraDex_" + year + ".zip"); }

        // Готово, если в описании есть версия и хотя бы один архив на месте.
        public static bool Any()
        {
            // A missing description file yields an empty version, so Any returns false.
            try { return !string.IsNullOrEmpty(ReadMeta().Version) && Years().Count > 0; }
            catch { return false; }
        }

        public static List<string> Years()
        {
            List<string> years = new List<string>();
            try
            {
                Meta meta = ReadMeta();
                foreach (string year in meta.ByYear.Keys)
                    if (File.Exists(ZipFor(year))) years.Add(year);
            }
            catch { }
            // Sorted, so the four-digit years come out ascending.
            years.Sort();
            return years;
        }

        public static void Clear()
        {
            // Deletes archives and description together; errors are ignored.
            try { if (Directory.Exists(Dir)) Directory.Delete(Dir, true); }
            catch { }
        }

        public static Meta ReadMeta()
        {
            Meta meta = new Meta();
            try
            {
                if (!File.Exists(MetaPath)) return meta;
                foreach (string raw in File.ReadAllLines(MetaPath))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                    if (key == "version") meta.Version = value;
                    else if (key == "notesUrl") meta.NotesUrl = Manifest.SafeNotesUrl(value);
                    else if (key == "notes") meta.Notes = value;
                    else if (key == "change")
                    {
                        // "change=1.2|Fixed x" splits at the first bar, so a version cannot hold
                        // '|' but an item can; a bar at position 0 or at the end skips the line.
                        int bar = value.IndexOf('|');
                        if (bar > 0 && bar != value.Length - 1)
                        {
                            string v = value.Substring(0, bar);
                            ReleaseChanges last = meta.Changes.Count > 0 ? meta.Changes[meta.Changes.Count - 1] : null;
                            // Only consecutive lines with the same version are grouped; a version
                            // that reappears later starts a new entry.
                            if (last == null || last.Version != v) { last = new ReleaseChanges { Version = v }; meta.Changes.Add(last); }
                            last.Items.Add(value.Substring(bar + 1));
                        }
                    }
                    else if (key.Length == 4 && key.StartsWith("20"))
                    {
                        // Value "sha:size" splits at the first colon; a size that does not parse
                        // becomes 0.
                        int c = value.IndexOf(':');
                        if (c > 0)
                        {
                            long size;
                            long.TryParse(value.Substring(c + 1), NumberStyles.None, CultureInfo.InvariantCulture, out size);
                            meta.ByYear[key] = Tuple.Create(value.Substring(0, c).ToLowerInvariant(), size);
                        }
                    }
                }
            }
            catch { }
            return meta;
        }

        public static void WriteMeta(Meta meta)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // OneLine keeps each value on a single line, so ReadMeta's line split sees the
                // same keys; e.g. item "a\nb" is written as "a b".
                List<string> lines = new List<string> { "version=" + Manifest.OneLine(meta.Version),
                    "notesUrl=" + Manifest.OneLine(meta.NotesUrl), "notes=" + Manifest.OneLine(meta.Notes) };
                foreach (ReleaseChanges c in meta.Changes)
                    foreach (string item in c.Items)
                        lines.Add("change=" + Manifest.OneLine(c.Version) + "|" + Manifest.OneLine(item));
                // Years are written in ordinal key order.
                foreach (KeyValuePair<string, Tuple<string, long>> kv in System.Linq.Enumerable.OrderBy(meta.ByYear, k => k.Key, StringComparer.Ordinal))
                    lines.Add(kv.Key + "=" + kv.Value.Item1 + ":" + kv.Value.Item2.ToString(CultureInfo.InvariantCulture));
                // Failures are swallowed, so the caller cannot tell whether the file was written.
                File.WriteAllLines(MetaPath, lines);
            }
            catch { }
        }
    }
}
