using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace AlraDex.Core.Presets
{
    // Per-user named presets for tool settings. One file per tool in the profile folder,
    // a name and its body per line.
    public static class PresetStore
    {
        private static string FileFor(string toolKey)
        {
            var dir = ProfileFolder.PathOf("presets");
            Directory.CreateDirectory(dir);
            // Characters other than letters, digits, '-' and '_' become '_', so keys such as "a.b"
            // and "a b" share one file.
            return Path.Combine(dir, Safe(toolKey) + ".txt");
        }

        private static string Safe(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return "presets";
            var b = new StringBuilder();
            foreach (char c in key) b.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            return b.ToString();
        }

        public static List<KeyValuePair<string, string>> Load(string toolKey)
        {
            bool ok;
            return Load(toolKey, out ok);
        }

        private static List<KeyValuePair<string, string>> Load(string toolKey, out bool ok)
        {
            ok = true;
            var list = new List<KeyValuePair<string, string>>();
            try
            {
                string path = FileFor(toolKey);
                if (!File.Exists(path)) return list;
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    int t = line.IndexOf('\t');
                    // A tab at position 0 means an empty name, and no tab means no body; both
                    // lines are skipped.
                    if (t <= 0) continue;
                    string name = Unescape(line.Substring(0, t));
                    string body = Unescape(line.Substring(t + 1));
                    if (name.Length > 0) list.Add(new KeyValuePair<string, string>(name, body));
                }
            }
            catch
            {
                // A broken per-user file must never stop a tool from opening - the panel
                // simply has no presets until it is written again.
                ok = false;
            }
            // Sorted on load as well, so a file edited by hand still lists in the same order the
            // bar shows.
            return list.OrderBy(delegate (KeyValuePair<string, string> p) { return p.Key; }, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        public static void Save(string toolKey, string name, string body)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            // Removes every entry that matches once trimmed and case-folded, so duplicates left in
            // the file collapse into one.
            bool ok;
            var all = Load(toolKey, out ok).Where(delegate (KeyValuePair<string, string> p) { return !Same(p.Key, name); }).ToList();
            if (!ok) return;
            all.Add(new KeyValuePair<string, string>(name.Trim(), body ?? string.Empty));
            Write(toolKey, all);
        }

        public static void Delete(string toolKey, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            bool ok;
            var all = Load(toolKey, out ok).Where(delegate (KeyValuePair<string, string> p) { return !Same(p.Key, name); }).ToList();
            if (!ok) return;
            Write(toolKey, all);
        }

        // Returns false when the old name is not found or the new name already belongs to
        // a different preset.
        public static bool Rename(string toolKey, string oldName, string newName)
        {
            if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName)) return false;
            newName = newName.Trim();
            bool ok;
            var all = Load(toolKey, out ok);
            if (!ok) return false;
            int i = all.FindIndex(delegate (KeyValuePair<string, string> p) { return Same(p.Key, oldName); });
            if (i < 0) return false;
            // When only the case changes, the clash check is skipped, so "Wall" can be renamed to
            // "wall".
            if (!Same(oldName, newName) && all.Any(delegate (KeyValuePair<string, string> p) { return Same(p.Key, newName); })) return false;
            string body = all[i].Value;
            all.RemoveAt(i);
            all.Add(new KeyValuePair<string, string>(newName, body));
            Write(toolKey, all);
            return true;
        }

        private static void Write(string toolKey, List<KeyValuePair<string, string>> all)
        {
            try
            {
                var lines = all.OrderBy(delegate (KeyValuePair<string, string> p) { return p.Key; }, StringComparer.CurrentCultureIgnoreCase)
                               .Select(delegate (KeyValuePair<string, string> p) { return Escape(p.Key) + "\t" + Escape(p.Value); });
                // Rewrites the whole file, so one failure leaves the former file or none; any
                // error is dropped without a word.
                File.WriteAllLines(FileFor(toolKey), lines, Encoding.UTF8);
            }
            catch
            {
            }
        }

        // The name the user had selected last for THIS tool, so the bar reopens on it. Held in
        // a one-line file of its own beside the preset list; a missing or corrupt one simply
        // reads as "no last preset".
        private static string LastFileFor(string toolKey)
        {
            return FileFor(toolKey) + ".last";
        }

        public static string LoadLast(string toolKey)
        {
            try
            {
                string path = LastFileFor(toolKey);
                if (!File.Exists(path)) return null;
                string s = File.ReadAllText(path, Encoding.UTF8).Trim();
                return string.IsNullOrEmpty(s) ? null : s;
            }
            catch
            {
                // A broken per-user file must never stop a tool from opening - the bar simply
                // starts out with nothing selected.
                return null;
            }
        }

        // A blank/null name CLEARS the stored selection.
        public static void SaveLast(string toolKey, string name)
        {
            try
            {
                string path = LastFileFor(toolKey);
                if (string.IsNullOrWhiteSpace(name))
                {
                    if (File.Exists(path)) File.Delete(path);
                    return;
                }
                File.WriteAllText(path, name.Trim(), Encoding.UTF8);
            }
            catch
            {
            }
        }

        private static bool Same(string a, string b)
        {
            return string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.CurrentCultureIgnoreCase);
        }

        private static string Escape(string s)
        {
            // Carriage returns are dropped, not escaped, so a body with CRLF reads back with LF
            // only.
            return (s ?? string.Empty).Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "").Replace("\n", "\\n");
        }

        private static string Unescape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var b = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A trailing lone backslash is kept as it is; any other escaped character stands
                // for itself, so "\\\\" gives one backslash.
                if (c != '\\' || i + 1 >= s.Length) { b.Append(c); continue; }
                i++;
                char n = s[i];
                b.Append(n == 'n' ? '\n' : n == 't' ? '\t' : n);
            }
            return b.ToString();
        }
    }
}
