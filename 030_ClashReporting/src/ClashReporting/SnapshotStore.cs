/*
 * Keeps one cache file per source, holding two key sets: the last one seen and the one before it.
 * BuildCachePath gives each source a stable file name, made of a readable file-name prefix plus a
 * shortened SHA-1 hash of the normalised source and an optional variant. SyncSnapshot reads that
 * file, rewrites it when the current keys differ from the stored last set, and returns the keys
 * that are new compared with the earlier set. Read and write errors are swallowed, so a failed
 * read acts as if there were no snapshot and a failed write leaves the old file in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Strings;

namespace ClashReporting
{
    /// <summary>
    /// Keeps a small cache file per source listing the keys seen last time and the time before.
    /// </summary>
    public static class SnapshotStore
    {
        private const string LastMark = "[last]";
        private const string BeforeMark = "[before]";

        public static string CachePathFor(string folder, string source)
        {
            return BuildCachePath(folder, source, null);
        }

        public static string BuildCachePath(string folder, string source, string? variant)
        {
            // Trimming and lowercasing make sources that differ only in case or surrounding spaces
            // share one cache file.
            var key = (source ?? string.Empty).Trim().ToLowerInvariant();
            if (!string.IsNullOrEmpty(variant))
                key = key + StringTable.GetString285() + variant;

            string hash;
            // Only the first 8 bytes of the digest are used, each formatted with a format string
            // from the table.
            using (var sha = SHA1.Create())
                hash = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(key)).Take(8).Select(b => b.ToString(StringTable.GetString541())));

            var name = string.Empty;
            // If this throws, the name stays empty and the file name is just the hash.
            try { name = Path.GetFileNameWithoutExtension(source ?? string.Empty); }
            catch { }

            var invalid = Path.GetInvalidFileNameChars();
            // Characters not allowed in file names become '-', and the prefix is cut to 40
            // characters.
            var safe = new string((name ?? string.Empty).Select(ch => Array.IndexOf(invalid, ch) < 0 ? ch : '-').ToArray());
            if (safe.Length > 40)
                safe = safe.Substring(0, 40);

            return Path.Combine(folder, (safe.Length > 0 ? safe + StringTable.GetString286() : string.Empty) + hash + StringTable.GetString287());
        }

        public static string JoinKeys(IEnumerable<string> keys)
        {
            if (keys == null)
                return string.Empty;

            // Keys are normalised, stripped of empties, de-duplicated and sorted ordinally, so the
            // same set in any order, such as " B", "a", "b", gives the same string.
            var list = keys
                .Select(key => (key ?? string.Empty).Trim().ToLowerInvariant())
                .Where(key => key.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(key => key, StringComparer.Ordinal)
                .ToList();
            if (list.Count != 0)
                return StringTable.GetString288() + string.Join(StringTable.GetString285(), list);
            return string.Empty;
        }

        /// <summary>
        /// Records the current keys and returns those that are new compared with the previous
        /// set, or null when there is no previous set to compare with.
        /// </summary>
        public static HashSet<string>? SyncSnapshot(string path, ICollection<string> keys)
        {
            // Keys are compared ordinally here and are not normalised, unlike the source path.
            var current = new HashSet<string>(keys ?? new string[0], StringComparer.Ordinal);
            HashSet<string>? before;
            // With no readable snapshot, the current keys are stored as the last set with an empty
            // earlier set, and null is returned.
            if (!TryReadSnapshot(path, out var last, out var previous))
            {
                before = null;
                WriteSnapshot(path, current, new string[0]);
            }
            else if (new HashSet<string>(last, StringComparer.Ordinal).SetEquals(current))
            {
                // If the keys are unchanged, the file is not rewritten and the stored earlier set
                // is compared again, so the same keys keep being reported as new until the set
                // changes.
                before = previous.Count > 0 ? new HashSet<string>(previous, StringComparer.Ordinal) : null;
            }
            else
            {
                // When the keys change, the old last set becomes the earlier set.
                before = new HashSet<string>(last, StringComparer.Ordinal);
                WriteSnapshot(path, current, last);
            }

            if (before == null)
                return null;
            // For example, an earlier set {a,b} and current keys {b,c} return {c}; removed keys
            // are never reported.
            current.ExceptWith(before);
            return current;
        }

        private static bool TryReadSnapshot(string path, out List<string> last, out List<string> before)
        {
            last = new List<string>();
            before = new List<string>();
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return false;

                List<string>? target = null;
                var found = false;
                foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    var text = line.Trim();
                    // Marker lines choose which list gets the lines after them, and lines before
                    // any marker are ignored. A file that holds only markers still reads as a
                    // valid empty snapshot.
                    if (text == StringTable.GetString289())
                    {
                        target = last;
                        found = true;
                    }
                    else if (text == StringTable.GetString290())
                    {
                        target = before;
                        found = true;
                    }
                    else if (text.Length > 0 && target != null)
                    {
                        target.Add(text);
                    }
                }
                return found;
            }
            catch
            {
                // Any read error is treated as having no snapshot, so SyncSnapshot then overwrites
                // the file.
                return false;
            }
        }

        private static void WriteSnapshot(string path, IEnumerable<string> last, IEnumerable<string> before)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                    return;

                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var lines = new List<string> { StringTable.GetString289() };
                lines.AddRange(last);
                lines.Add(StringTable.GetString290());
                lines.AddRange(before);

                // The data is written to a uniquely named temporary file beside the target and
                // then swapped in, so a failed write does not leave a half-written cache file.
                var temp = path + StringTable.GetString260() + Guid.NewGuid().ToString(StringTable.GetString291()).Substring(0, 8) + StringTable.GetString292();
                File.WriteAllLines(temp, lines, new UTF8Encoding(false));
                try
                {
                    if (File.Exists(path))
                        File.Replace(temp, path, null, true);
                    else
                        File.Move(temp, path);
                }
                finally
                {
                    // If the replace or move failed, the temporary file is removed here, and any
                    // error while removing it is ignored.
                    try
                    {
                        if (File.Exists(temp))
                            File.Delete(temp);
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
