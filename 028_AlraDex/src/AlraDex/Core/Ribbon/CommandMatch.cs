using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlraDex.Core.Ribbon
{
    /// <summary>
    /// Matching of typed words against command texts: texts are normalised to lower-case words
    /// behind a leading space, and a word typed in the wrong keyboard layout is tried in the other.
    /// </summary>
    public static class CommandMatch
    {
        private const string Latin = "qwertyuiop[]asdfghjkl;'zxcvbnm,.`";
        private const string Cyrillic = "йцукенгшщзхъфывапролджэячсмитьбюё";

        /// <summary>
        /// Lower case, «ё» as «е», every run of other characters than letters and digits one
        /// space, with one space in front: "Лист/Вид" gives " лист вид".
        /// </summary>
        public static string Normalize(string text)
        {
            var b = new StringBuilder(" ");
            foreach (char c in (text ?? string.Empty).ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(c)) b.Append(c == 'ё' ? 'е' : c);
                else if (b[b.Length - 1] != ' ') b.Append(' ');
            }
            return b.ToString().TrimEnd().PadRight(1);
        }

        /// <summary>
        /// The word as it reads in the other keyboard layout ("ghbdtn" gives "привет"), or null
        /// when no letter changes.
        /// </summary>
        public static string Switch(string word)
        {
            if (string.IsNullOrEmpty(word)) return null;
            var b = new StringBuilder(word.Length);
            foreach (char c in word.ToLowerInvariant())
            {
                int i = Latin.IndexOf(c);
                int j = i < 0 ? Cyrillic.IndexOf(c) : -1;
                b.Append(i >= 0 ? Cyrillic[i] : j >= 0 ? Latin[j] : c);
            }
            string other = b.ToString();
            return other == word.ToLowerInvariant() ? null : other.Replace('ё', 'е');
        }

        /// <summary>
        /// The commands that hold every typed word, best first: a word in the title counts more
        /// than one found only in the panel, section or hints; equal scores keep catalogue order.
        /// </summary>
        public static List<CommandEntry> Find(IEnumerable<CommandEntry> entries, string query)
        {
            var all = (entries ?? Enumerable.Empty<CommandEntry>()).Where(e => e != null).ToList();
            var words = new List<string[]>();
            foreach (string typed in (query ?? string.Empty).Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string other = Switch(typed);
                foreach (string part in Normalize(typed).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    words.Add(other == null ? new[] { part } : new[] { part, Normalize(other).Trim() });
            }
            if (words.Count == 0) return new List<CommandEntry>();

            var found = new List<KeyValuePair<int, int>>();
            for (int i = 0; i < all.Count; i++)
            {
                string title = Normalize(all[i].Title);
                string rest = Normalize(all[i].Haystack);
                int score = 0;
                foreach (string[] word in words)
                {
                    int best = word.Max(w => Score(title, rest, w));
                    if (best == 0) { score = 0; break; }
                    score += best;
                }
                if (score > 0) found.Add(new KeyValuePair<int, int>(score, i));
            }
            return found.OrderByDescending(p => p.Key).ThenBy(p => p.Value).Select(p => all[p.Value]).ToList();
        }

        private static int Score(string title, string rest, string word)
        {
            if (word.Length == 0) return 0;
            if (title.StartsWith(" " + word, StringComparison.Ordinal)) return 100;
            if (title.Contains(" " + word)) return 70;
            if (title.Contains(word)) return 50;
            if (rest.Contains(" " + word)) return 20;
            return rest.Contains(word) ? 10 : 0;
        }
    }
}
