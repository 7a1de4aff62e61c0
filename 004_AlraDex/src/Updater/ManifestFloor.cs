/*
 * Keeps, per channel, the highest manifest version and latest release time accepted so far in a
 * text file, and refuses a manifest that would go back below that floor. CheckAndRaise reads the
 * file, tests the manifest with Allows, computes the new mark with Raised and writes the file only
 * when the mark changed. Writes go through a temporary file that replaces the old one. A file that
 * cannot be read makes the check fail instead of letting it pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace AlraDex.Updater
{
    // Последнее увиденное апдейтером: версия манифеста и когда он вышел.
    // Текстовый файл "канал=версия дата".
    internal static class ManifestFloor
    {
        internal sealed class Mark
        {
            public string Version = string.Empty;
            public string ReleasedAt = string.Empty;
        }

        /// <summary>
        /// Lives next to the other updater files under UpdaterConfig.Dir.
        /// </summary>
        internal static string Path_ { get { return System.IO.Path.Combine(UpdaterConfig.Dir, "manifest-floor.txt"); } }

        // Пропускаем, если версия не ниже границы или выпуск новее по дате.
        internal static bool Allows(Mark floor, string version, string releasedAt)
        {
            // A missing floor or an unparsable version on either side lets the manifest through.
            if (floor == null) return true;
            System.Version fv = Installer.ParseVersion(floor.Version);
            System.Version nv = Installer.ParseVersion(version);
            if (fv == null || nv == null) return true;
            if (nv >= fv) return true;
            // Example: floor 2.3 and manifest 2.2 pass only if the manifest's releasedAt compares
            // later; an empty releasedAt compares lower than any set time and is refused.
            return CompareTime(releasedAt, floor.ReleasedAt) > 0;
        }

        internal static Mark Raised(Mark floor, string version, string releasedAt)
        {
            // Works on a copy, so the caller's floor is not changed.
            Mark mark = new Mark { Version = (floor != null ? floor.Version : null) ?? string.Empty, ReleasedAt = (floor != null ? floor.ReleasedAt : null) ?? string.Empty };
            System.Version fv = Installer.ParseVersion(mark.Version);
            System.Version nv = Installer.ParseVersion(version);
            // Version and time are raised separately: floor 2.3 plus an accepted 2.2 with a later
            // time keeps 2.3 but advances the time.
            if (nv != null && (fv == null || nv > fv)) mark.Version = version;
            if (!string.IsNullOrEmpty(releasedAt) && CompareTime(releasedAt, mark.ReleasedAt) > 0) mark.ReleasedAt = releasedAt;
            return mark;
        }

        internal static bool CheckAndRaise(string channel, string version, string releasedAt, out string floorVersion)
        {
            return CheckAndRaise(Path_, channel, version, releasedAt, out floorVersion);
        }

        internal static bool CheckAndRaise(string path, string channel, string version, string releasedAt, out string floorVersion)
        {
            // Trimmed and lowercased to match the keys Read produces.
            string key = (channel ?? string.Empty).Trim().ToLowerInvariant();
            Dictionary<string, Mark> all = Read(path);
            floorVersion = string.Empty;
            // A read failure returns false with an empty floorVersion.
            if (all == null) return false;
            Mark floor;
            all.TryGetValue(key, out floor);
            floorVersion = (floor != null ? floor.Version : null) ?? string.Empty;
            if (!Allows(floor, version, releasedAt)) return false;
            Mark next = Raised(floor, version, releasedAt);
            // The first sighting on a channel is always written; afterwards only changes are.
            if (floor == null || next.Version != floor.Version || next.ReleasedAt != floor.ReleasedAt)
            {
                all[key] = next;
                Write(path, all);
            }
            // Write logs and swallows its own failures, so true is returned even if the file was
            // not updated.
            return true;
        }

        private static Dictionary<string, Mark> Read(string path)
        {
            Dictionary<string, Mark> all = new Dictionary<string, Mark>(StringComparer.Ordinal);
            try
            {
                if (!File.Exists(path)) return all;
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    // Lines without a key before '=' are skipped. A read failure is logged and
                    // yields null, so the check is refused rather than run without a floor.
                    if (eq <= 0) continue;
                    // The value splits on spaces into version and optional time; further tokens
                    // are ignored, and a repeated channel keeps its last line.
                    string[] parts = line.Substring(eq + 1).Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0) continue;
                    all[line.Substring(0, eq).Trim().ToLowerInvariant()] = new Mark { Version = parts[0], ReleasedAt = parts.Length > 1 ? parts[1] : string.Empty };
                }
            }
            catch (Exception ex)
            {
                try { Log.Warn("граница выпусков не прочитана: " + ex.Message); } catch { }
                return null;
            }
            return all;
        }

        private static void Write(string path, Dictionary<string, Mark> all)
        {
            // Writing to a temp file and then File.Replace or File.Move means a reader sees either
            // the old file or the whole new one.
            string tmp = path + ".tmp";
            try
            {
                string dir = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                string text = string.Empty;
                // One line per channel, e.g. "stable=2.3" or "stable=2.3 <time>".
                foreach (KeyValuePair<string, Mark> kv in all)
                    text += kv.Key + "=" + kv.Value.Version + (string.IsNullOrEmpty(kv.Value.ReleasedAt) ? string.Empty : " " + kv.Value.ReleasedAt) + "\n";
                File.WriteAllText(tmp, text);
                if (File.Exists(path)) File.Replace(tmp, path, null, true);
                else File.Move(tmp, path);
            }
            catch (Exception ex)
            {
                try { Log.Warn("граница выпусков не записана: " + ex.Message); } catch { }
                // Removes a leftover temp file so the next write starts clean.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        internal static int CompareTime(string a, string b)
        {
            // An empty value sorts below any non-empty one, and two empty values are equal.
            bool ae = string.IsNullOrWhiteSpace(a), be = string.IsNullOrWhiteSpace(b);
            if (ae || be)
            {
                if (ae != be) return ae ? -1 : 1;
                return 0;
            }
            DateTime x, y;
            // Both values are read as UTC, assumed when no offset is given.
            if (DateTime.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out x)
                && DateTime.TryParse(b, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out y))
                return x.CompareTo(y);
            // If either value fails to parse, ordinal text order is used, which matches time order
            // for uniform ISO 8601 strings.
            return string.CompareOrdinal(a, b);
        }
    }
}
