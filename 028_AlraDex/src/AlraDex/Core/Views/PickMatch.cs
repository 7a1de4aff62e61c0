/*
 * Matches typed text against a set of strings word by word. Find splits the query into words, each
 * possibly paired with a layout variant from CommandMatch.Switch. It keeps only the items
 * containing every word and orders them by summed per-word scores. Exact decides which single item
 * a typed text denotes when the field commits.
 */
using System.Collections.Generic;
using System.Linq;
using AlraDex.Core.Ribbon;

namespace AlraDex.Core.Views
{
    /// <summary>
    /// Поиск соответствия по набранному в ячейке среди своего множества значений.
    /// Ищет по словам, а не по префиксу: «200» находит «1/200».
    /// </summary>
    public static class PickMatch
    {
        /// <summary>
        /// One query word plus its optional variant.
        /// </summary>
        private sealed class Word
        {
            public string Own;
            public string Other;      // то же слово в другой раскладке, если есть
        }

        /// <summary>Строки, где нашлось каждое слово; лучшие совпадения выше.</summary>
        public static List<string> Find(IEnumerable<string> items, string query)
        {
            // Null and empty items are dropped. A query with no words returns all remaining items
            // in their original order.
            var all = (items ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrEmpty(s)).ToList();
            var words = Words(query);
            if (words.Count == 0) return all;

            // Matching runs on normalized texts, whose indices line up with all.
            var texts = all.Select(CommandMatch.Normalize).ToList();

            // Другая раскладка берётся только тогда, когда слово как набрано
            // не встречается ни в одной строке.
            var rows = new List<string[]>();
            foreach (var word in words)
            {
                var own = word.Own;
                var other = word.Other;
                // The variant is tried only when the word as typed appears in no item at all. A
                // word found anywhere is matched only in its own form.
                bool local = texts.Any(t => t.Contains(own));
                rows.Add(!local && other != null ? new[] { own, other } : new[] { own });
            }

            var found = new List<KeyValuePair<int, int>>();
            for (int i = 0; i < texts.Count; i++)
            {
                int score = 0;
                bool every = true;
                foreach (var alt in rows)
                {
                    // Takes the better score of the word and its variant. Any word scoring 0 rules
                    // the item out.
                    int best = alt.Max(w => Score(texts[i], w));
                    if (best <= 0) { every = false; break; }
                    score += best;
                }
                if (every) found.Add(new KeyValuePair<int, int>(score, i));
            }

            // Higher total scores come first; for example, 100 + 50 = 150 beats 70 + 70 = 140.
            // Ties keep the original item order.
            return found.OrderByDescending(p => p.Key).ThenBy(p => p.Value).Select(p => all[p.Value]).ToList();
        }

        /// <summary>Ровно то, что набрано; иначе единственное значение,
        /// совпавшее после нормализации.</summary>
        public static string Exact(IEnumerable<string> items, string text)
        {
            // Text that is blank after normalization denotes nothing.
            string n = CommandMatch.Normalize(text);
            if (n.Trim().Length == 0) return null;

            string hit = null;
            int count = 0;
            foreach (var item in items ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrEmpty(item)) continue;
                // An ordinal exact match returns at once, even if other items would normalize to
                // the same text.
                if (string.Equals(item, text, System.StringComparison.Ordinal)) return item;
                if (CommandMatch.Normalize(item) != n) continue;

                hit = item;
                count++;
            }

            // Several items with the same normalized text are ambiguous, so the result is null.
            return count == 1 ? hit : null;
        }

        private static List<Word> Words(string query)
        {
            var words = new List<Word>();

            // The query is lowercased and split on spaces, tabs and line breaks.
            foreach (var word in (query ?? string.Empty).ToLowerInvariant()
                .Split(new[] { ' ', '\t', '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string other = CommandMatch.Switch(word);
                var own = CommandMatch.Normalize(word).Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);

                // If normalization leaves one part, that part is kept with the word's variant. If
                // it leaves several parts and the word has a variant, only the variant is used.
                // Otherwise each part becomes its own word with its own variant.
                if (own.Length == 1)
                    words.Add(new Word { Own = own[0], Other = other });

                else if (other != null) words.Add(new Word { Own = other });

                else foreach (var part in own)
                    words.Add(new Word { Own = part, Other = CommandMatch.Switch(part) });
            }

            return words;
        }

        private static int Score(string text, string word)
        {
            // Normalized text that starts with a space followed by the word scores 100. A space
            // followed by the word anywhere scores 70. The word anywhere else scores 50.
            if (text.StartsWith(" " + word, System.StringComparison.Ordinal)) return 100;      // начало строки
            if (text.Contains(" " + word)) return 70;          // начало слова
            if (text.Contains(word)) return 50;                // фрагмент

            return 0;
        }
    }
}
