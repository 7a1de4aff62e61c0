/*
 * Static helpers that join message fragments into one string. They skip null or whitespace parts
 * and return null when none remain. Separators and marks come from Messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using la;

namespace Batching
{
    public static class TextJoiner
    {
        public static string JoinLines(params string[] parts)
        {
            List<string> items = NonBlank(parts).ToList();
            return items.Count != 0 ? string.Join(Messages.ac(), items) : null;
        }

        // Each sentence but the last gets its closing mark if it lacks one.
        public static string JoinSentences(params string[] parts)
        {
            List<string> items = NonBlank(parts).Select(part => part.Trim()).ToList();
            if (items.Count == 0)
            {
                return null;
            }

            // The last part is left as given.
            for (int i = 0; i < items.Count - 1; i++)
            {
                if (!items[i].EndsWith(Messages.g()))
                {
                    items[i] += Messages.g();
                }
            }

            return string.Join(Messages.ac(), items);
        }

        public static string JoinWords(params string[] parts)
        {
            List<string> items = NonBlank(parts).ToList();
            return items.Count != 0 ? string.Join(Messages.s(), items) : null;
        }

        public static string JoinNames(params string[] parts)
        {
            // Parts are trimmed and lose any trailing dots before joining.
            List<string> items = NonBlank(parts).Select(part => part.Trim().TrimEnd('.')).ToList();
            return items.Count != 0 ? string.Join(Messages.s(), items) : null;
        }

        // Distinct entries in arrival order with their repeat counts, up to the limit; the rest is summarised.
        public static string JoinWithOverflow(IEnumerable<string> items, int limit, Func<int, string> more = null)
        {
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            var distinct = new List<string>();
            int total = 0;
            foreach (string item in items ?? new string[0])
            {
                // Null items count under the empty key. Matching is ordinal, so entries that
                // differ only in case stay separate.
                string key = item ?? string.Empty;
                if (!counts.TryGetValue(key, out int count))
                {
                    distinct.Add(key);
                }

                counts[key] = count + 1;
                total++;
            }

            if (total == 0)
            {
                return null;
            }

            // A limit below 1 still shows one entry.
            List<string> shown = distinct.Take(Math.Max(1, limit)).ToList();
            string text = string.Join(Messages.fN(), shown.Select(name => Describe(name, counts)));
            // Example: a, b, a, c with limit 2 shows a twice and b once, so rest is 4 minus 3,
            // which is 1. That remainder is summarised by more, or by the default suffix with the
            // count.
            int rest = total - shown.Sum(name => counts[name]);
            if (rest <= 0)
            {
                return text;
            }

            return text + (more != null ? more(rest) : Messages.fz() + rest.ToString(CultureInfo.CurrentCulture));
        }

        private static string Describe(string name, Dictionary<string, int> counts)
        {
            // The name sits between two fixed pieces. A count, formatted in the current culture,
            // is added only for repeats.
            return Messages.jN() + name + Messages.BU()
                + (counts[name] > 1 ? Messages.E() + counts[name].ToString(CultureInfo.CurrentCulture) + Messages.e() : string.Empty);
        }

        private static IEnumerable<string> NonBlank(string[] parts)
        {
            return (parts ?? new string[0]).Where(part => !string.IsNullOrWhiteSpace(part));
        }
    }
}
