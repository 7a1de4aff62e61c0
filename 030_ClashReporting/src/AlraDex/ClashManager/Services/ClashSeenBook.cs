/*
 * Keeps one small text book per state file holding two string sets, the latest run's under [last]
 * and the previous one under [before], and reports which strings of the current run are new.
 * PathFor picks the book's location, and Advance reads the book, chooses what to compare against,
 * rewrites it when the set has changed and returns the difference. Read and Write swallow every
 * exception, so a missing or broken book behaves like a first run.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using AlraDex.ClashManager.Models;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlraDex.ClashManager.Services
{
    /// <summary>
    /// Книга того, что прогон привез в прошлый раз и до него: два набора, [last] и [before].
    /// </summary>
    public static class ClashSeenBook
    {
        private const string LastMark = "[last]";
        private const string BeforeMark = "[before]";

        /// <summary>Путь книги для одного окна: по хешу полного пути файла состояния - два разных
        /// пути дают разные файлы.
        /// </summary>
        public static string PathFor(string folder, string statePath)
        {
            // Case and surrounding spaces are dropped before hashing, so two spellings of one path
            // share a book; the first 8 hash bytes give a 16-character hex key.
            string normalized = (statePath ?? string.Empty).Trim().ToLowerInvariant();
            string key;
            using (SHA1 sha = SHA1.Create())
            {
                key = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(normalized)).Take(8).Select(b => b.ToString("x2")));
            }
            string name = string.Empty;
            try { name = Path.GetFileNameWithoutExtension(statePath ?? string.Empty); } catch { }
            // The readable prefix only helps a person find the file: invalid characters become '-'
            // and it is cut to 40 characters; with no name the file is just the key.
            string clean = new string((name ?? string.Empty).Select(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '-' : c).ToArray());
            if (clean.Length > 40) clean = clean.Substring(0, 40);
            return Path.Combine(folder, (clean.Length > 0 ? clean + "-" : string.Empty) + key + ".txt");
        }

        public static HashSet<string> Advance(string path, ICollection<string> current)
        {
            HashSet<string> set = new HashSet<string>(current ?? new string[0], StringComparer.Ordinal);
            List<string> last;
            List<string> before;
            HashSet<string> movement;
            // With no readable book there is no baseline, so null is returned. When the set equals
            // [last], this is a repeat run and is compared with [before], so it gets the same
            // answer as before; an empty [before] gives null.
            if (!Read(path, out last, out before)) { movement = null; Write(path, set, new string[0]); }
            else if (new HashSet<string>(last, StringComparer.Ordinal).SetEquals(set)) movement = before.Count > 0 ? new HashSet<string>(before, StringComparer.Ordinal) : null;
            else
            {
                // A changed set shifts the book, and the old [last] becomes both [before] and the
                // baseline. Example: last {a,b} and current {a,b,c} store last {a,b,c} and before
                // {a,b}, and return {c}.
                movement = new HashSet<string>(last, StringComparer.Ordinal);
                Write(path, set, last);
            }
            if (movement == null) return null;
            set.ExceptWith(movement);
            return set;
        }

        private static bool Read(string path, out List<string> last, out List<string> before)
        {
            last = new List<string>();
            before = new List<string>();
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
                List<string> target = null;
                bool marked = false;
                foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    string item = raw.Trim();
                    // Marker lines switch the target list, and lines before the first marker are
                    // dropped; a book counts as read only if at least one marker was seen.
                    if (item == LastMark) { target = last; marked = true; }
                    else if (item == BeforeMark) { target = before; marked = true; }
                    else if (item.Length > 0 && target != null) target.Add(item);
                }
                return marked;
            }
            catch { return false; }
        }

        private static void Write(string path, IEnumerable<string> last, IEnumerable<string> before)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                List<string> lines = new List<string>();
                lines.Add(LastMark);
                lines.AddRange(last);
                lines.Add(BeforeMark);
                lines.AddRange(before);
                string temp = path + ".tmp";
                // The lines go to a side file first, so a failed write leaves the existing book
                // untouched.
                File.WriteAllLines(temp, lines, new UTF8Encoding(false));
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
            }
            catch { }
        }
    }
}
