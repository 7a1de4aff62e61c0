/*
 * Stores, per key, a list of name–value pairs in one text file, one escaped pair per line, plus a
 * single standalone value in a second file beside it. Every list change is a read-modify-write:
 * TryReadAll loads and sorts the pairs, the caller filters or adds, and WriteAll rewrites the
 * whole file through a helper file that then replaces the target. Failures come back as false, a t
 * value or null, or are ignored, rather than thrown.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using Batching;

namespace App.Store
{
    /// <summary>
    /// Seznamy dvojic název–hodnota uložené po řádcích v souboru pro daný klíč
    /// a k nim jedna samostatná hodnota.
    /// </summary>
    public static class FileKeyValues
    {
        /// <summary>
        /// At most three reads. After an IOException on attempts 0 and 1 the loop sleeps 80 ms and
        /// retries, so a locked file costs up to 160 ms before TryReadAll gives up.
        /// </summary>
        private const int ReadAttempts = 3;
        private const int ReadPauseMs = 80;

        private static string GetFilePath(string k)
        {
            string dir = AppPaths.A(new string[] { la.Messages.iA() });
            // Runs on every call, so even ReadPairs and ReadValue create the folder as a side
            // effect.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, SafeName(k) + la.Messages.hc());
        }

        // Název souboru: jen písmena, číslice, '-' a '_'; ostatní znaky se nahradí '_'.
        private static string SafeName(string k)
        {
            // Null or whitespace-only keys fall back to one fixed name and so share a file.
            // Example: "my key.1" becomes "my_key_1"; char.IsLetterOrDigit also keeps non-ASCII
            // letters such as 'é'.
            if (string.IsNullOrWhiteSpace(k)) return la.Messages.iA();
            var sb = new System.Text.StringBuilder();
            foreach (var ch in k) sb.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_');
            return sb.ToString();
        }

        /// <summary>
        /// Všechny uložené dvojice seřazené podle názvu; při chybě prázdný seznam.
        /// </summary>
        public static List<KeyValuePair<string, string>> ReadPairs(string k)
        {
            List<KeyValuePair<string, string>> seats;
            return TryReadAll(k, out seats) ? seats : new List<KeyValuePair<string, string>>();
        }

        // Čtení zkouší znovu, když je soubor právě zamčený.
        private static bool TryReadAll(string k, out List<KeyValuePair<string, string>> seats)
        {
            seats = new List<KeyValuePair<string, string>>();
            string[] lines = null;
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    string f = GetFilePath(k);
                    // A missing file counts as a successful read of an empty list, not a failure.
                    if (!File.Exists(f)) return true;
                    lines = File.ReadAllLines(f, Encoding.UTF8);
                }
                catch (IOException)
                {
                    // Only IOException is retried; any other exception ends the read with false at
                    // once. GetFilePath is inside the try, so a failing directory creation is
                    // retried too.
                    if (attempt >= ReadAttempts - 1) return false;
                    System.Threading.Thread.Sleep(ReadPauseMs);
                    continue;
                }
                catch { return false; }
                break;
            }
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                int tab = line.IndexOf('\t');
                // Lines without a tab, or with a tab first (empty name), are skipped. The split is
                // at the first tab, so the value keeps any later ones.
                if (tab <= 0) continue;
                string name = Decode(line.Substring(0, tab));
                string value = Decode(line.Substring(tab + 1));
                if (!string.IsNullOrEmpty(name)) seats.Add(new KeyValuePair<string, string>(name, value));
            }
            // Sorted by the current culture ignoring case, so the order depends on the thread
            // culture; duplicate names read from the file are kept.
            seats = seats.OrderBy(s => s.Key, StringComparer.CurrentCultureIgnoreCase).ToList();
            return true;
        }

        /// <summary>
        /// Přidá dvojici, nebo nahradí hodnotu u stejného názvu. False, když se čtení nebo zápis nepovede.
        /// </summary>
        public static bool AddOrReplace(string k, string name, string value)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;

            List<KeyValuePair<string, string>> seats;
            if (!TryReadAll(k, out seats)) return false;

            // Drops every entry whose trimmed name matches case-insensitively, leaving one entry
            // for the name. Example: with " Foo" and "FOO" stored, adding "foo" leaves only "foo".
            seats = seats.Where(s => !SameKey(s.Key, name)).ToList();
            seats.Add(new KeyValuePair<string, string>(name.Trim(), value ?? string.Empty));
            return WriteAll(k, seats);
        }

        /// <summary>
        /// Odebere dvojici s daným názvem.
        /// </summary>
        public static bool RemovePair(string k, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;

            List<KeyValuePair<string, string>> seats;
            if (!TryReadAll(k, out seats)) return false;

            seats = seats.Where(s => !SameKey(s.Key, name)).ToList();
            return WriteAll(k, seats);
        }

        /// <summary>Přejmenování; true jen při úspěchu.</summary>
        public static bool TryRename(string k, string oldName, string newName)
        {
            return RenamePair(k, oldName, newName) == t.Ok;
        }

        /// <summary>
        /// Přejmenuje dvojici <paramref name="oldName"/> na <paramref name="newName"/>;
        /// hodnota zůstává.
        /// </summary>
        public static t RenamePair(string k, string oldName, string newName)
        {
            // Blank names give t.NotFound rather than t.Failed.
            if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName)) return t.NotFound;
            newName = newName.Trim();

            List<KeyValuePair<string, string>> seats;
            if (!TryReadAll(k, out seats)) return t.Failed;

            int at = seats.FindIndex(z => SameKey(z.Key, oldName));
            if (at < 0) return t.NotFound;
            // A change of case or spacing alone is allowed even though SameKey sees the name as
            // taken. Example: renaming "alpha" to "Alpha" returns t.Ok and stores the new casing.
            if (!SameKey(oldName, newName) && seats.Any(z => SameKey(z.Key, newName))) return t.NameTaken;

            string value = seats[at].Value;
            seats.RemoveAt(at);
            seats.Add(new KeyValuePair<string, string>(newName, value));
            return WriteAll(k, seats) ? t.Ok : t.Failed;
        }

        /// <summary>
        /// Zapíše dvojice do pomocného souboru a tím pak nahradí cílový.
        /// </summary>
        private static bool WriteAll(string k, List<KeyValuePair<string, string>> seats)
        {
            string tmp = null;
            try
            {
                string f = GetFilePath(k);
                // The helper file sits beside the target, named with the first 8 characters of a
                // new Guid's text.
                tmp = f + la.Messages.g() + Guid.NewGuid().ToString(la.Messages.CP()).Substring(0, 8) + la.Messages.Cp();

                var lines = seats.OrderBy(s => s.Key, StringComparer.CurrentCultureIgnoreCase)
                                  .Select(s => Encode(s.Key) + la.Messages.ib() + Encode(s.Value));
                File.WriteAllLines(tmp, lines, Encoding.UTF8);

                if (File.Exists(f))
                {
                    // When the target exists, File.Replace swaps in the helper without keeping a
                    // backup; otherwise a plain move.
                    File.Replace(tmp, f, null, true);
                }
                else
                {
                    File.Move(tmp, f);
                }
                // Cleared only after the swap succeeds, so the finally block deletes the helper
                // file just when some step threw.
                tmp = null; // pomocný soubor už je přesunutý
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (tmp != null)
                {
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                }
            }
        }

        // Soubor se samostatnou hodnotou vedle seznamu.
        private static string ValuePath(string k) { return GetFilePath(k) + la.Messages.ia(); }

        /// <summary>Uložená hodnota (oříznutá), nebo null, když žádná není.</summary>
        public static string ReadValue(string k)
        {
            try
            {
                string f = ValuePath(k);
                if (!File.Exists(f)) return null;
                // Trimmed; whitespace-only content reads as null, and any exception also gives
                // null.
                string v = File.ReadAllText(f, Encoding.UTF8).Trim();
                return string.IsNullOrEmpty(v) ? null : v;
            }
            catch { return null; }
        }

        /// <summary>
        /// Uloží hodnotu; prázdná hodnota soubor smaže.
        /// </summary>
        public static void WriteValue(string k, string v)
        {
            try
            {
                string f = ValuePath(k);
                // Blank values delete the file, which ReadValue then reports as null. Errors are
                // swallowed, so the caller cannot tell a write failed.
                if (string.IsNullOrWhiteSpace(v))
                {
                    if (File.Exists(f)) File.Delete(f);
                    return;
                }
                File.WriteAllText(f, v.Trim(), Encoding.UTF8);
            }
            catch { }
        }

        // Názvy se porovnávají oříznuté a bez ohledu na velikost písmen.
        private static bool SameKey(string left, string right)
        {
            // Null counts as empty; both sides are trimmed and compared by the current culture
            // ignoring case.
            return string.Equals((left ?? string.Empty).Trim(), (right ?? string.Empty).Trim(), StringComparison.CurrentCultureIgnoreCase);
        }

        private static string Encode(string s)
        {
            // Four replacements applied in a fixed order, each to the previous result. WriteAll
            // passes every name and value through it, and TryReadAll reads them back with Decode.
            return (s ?? string.Empty)
                .Replace(la.Messages.fY(), la.Messages.iB())
                .Replace(la.Messages.ib(), la.Messages.iC())
                .Replace(la.Messages.aC(), la.Messages.Cv())
                .Replace(la.Messages.aD(), la.Messages.ic());
        }

        private static string Decode(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                // A backslash escapes the next character: n gives a newline, t a tab, anything
                // else itself. Example: a backslash then x gives "x", while a backslash as the
                // last character is kept.
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    i++;
                    if (s[i] == 'n') sb.Append('\n');
                    else if (s[i] == 't') sb.Append('\t');
                    else sb.Append(s[i]);
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }
}
