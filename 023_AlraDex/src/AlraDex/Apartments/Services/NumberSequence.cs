using System;
using System.Collections.Generic;
using System.Globalization;
using AlraDex.Apartments.Models;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// One apartment to number. Held slots keep the number read in; free slots get one assigned.
    /// </summary>
    public sealed class NumberSlot
    {
        /// <summary>
        /// Null text inputs become empty so later comparisons and composing never meet null. A held
        /// slot starts out wearing its old number, a free one starts blank.
        /// </summary>
        public NumberSlot(string group, double level, string prefix, string was, bool held)
        {
            Group = group ?? string.Empty;
            Level = level;
            Prefix = prefix ?? string.Empty;
            Was = was ?? string.Empty;
            Held = held;
            Now = held ? (was ?? string.Empty) : string.Empty;
        }

        public string Group { get; }
        public double Level { get; }
        public string Prefix { get; }
        public string Was { get; }
        public bool Held { get; }

        /// <summary>The number the apartment will carry. Free slots come back out filled in.</summary>
        public string Now { get; internal set; }
    }

    /// <summary>
    /// Decides which sequence number each free apartment takes, holding the rest fixed.
    /// </summary>
    public static class NumberSequence
    {
        /// <summary>
        /// A control character that a typed number or group name is unlikely to hold, so joined
        /// parts of a key cannot run into each other.
        /// </summary>
        private const char Separator = '\u0001';

        public static void Assign(IList<NumberSlot> slots, ApartmentsSettings settings)
        {
            if (slots == null || slots.Count == 0 || settings == null)
            {
                return;
            }

            int width = NumberingService.Width(settings.StartNumber);
            int start = NumberingService.Start(settings.StartNumber);

            // Read the held numbers first so a free one that lands on a number something
            // already wears is taken past.
            var held = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (var slot in slots)
            {
                if (slot == null || !slot.Held)
                {
                    continue;
                }

                string key = Key(slot.Was);
                if (key == null)
                {
                    continue;
                }

                string circle = Circle(slot, settings);
                if (!held.TryGetValue(circle, out var seen))
                {
                    held[circle] = seen = new HashSet<string>(StringComparer.Ordinal);
                }

                seen.Add(key);
            }

            string group = null;
            int next = start;
            int carried = start;
            bool first = true;
            double level = 0;

            foreach (var slot in slots)
            {
                if (slot == null)
                {
                    continue;
                }

                // Only continuous numbering carries the count out of one group into the next.
                // Otherwise it resets at every group.
                if (group == null || !string.Equals(group, slot.Group, StringComparison.Ordinal))
                {
                    // The count passes on only after a group has run, so the first group starts at
                    // the configured start.
                    if (group != null && settings.ContinuousNumbering)
                    {
                        carried = next;
                    }

                    group = slot.Group;
                    next = settings.ContinuousNumbering ? carried : start;
                    first = true;
                }

                if (slot.Held)
                {
                    // Whatever it already carries, or nothing at all. It did not come out of the
                    // sequence, so it is not going to be taken back into it.
                    slot.Now = slot.Was;
                    continue;
                }

                // The first free slot of a group resets too, so each group under per level reset
                // opens at start even when continuous numbering is on.
                if (settings.NumberingResetPerLevel &&
                    (first || Math.Abs(slot.Level - level) > 1e-06))
                {
                    next = start;
                }

                level = slot.Level;
                first = false;

                // A circle with no held numbers leaves used null and the loop takes the first
                // candidate.
                held.TryGetValue(Circle(slot, settings), out var used);

                int candidate = next;
                string value = Compose(slot.Prefix, candidate, width);
                // Skips every held number in this circle. With start 1, width 3 and held "002",
                // free slots take "001", then "003".
                while (used != null && used.Contains(Key(value)))
                {
                    candidate++;
                    value = Compose(slot.Prefix, candidate, width);
                }

                slot.Now = value;
                // Continues after the taken number, so a skipped held number is never handed out
                // again in this circle.
                next = candidate + 1;
            }
        }

        /// <summary>
        /// The width only pads, it never cuts. 1234 at width 3 stays "1234".
        /// </summary>
        private static string Compose(string prefix, int number, int width)
        {
            return (prefix ?? string.Empty) + number.ToString(CultureInfo.InvariantCulture).PadLeft(width, '0');
        }

        /// <summary>
        /// The circle a slot's own numbering belongs to. Under per level reset a level is its own
        /// circle within its group; under continuous without reset the whole run is one; otherwise
        /// it is the slot's group.
        /// </summary>
        public static string Circle(NumberSlot slot, ApartmentsSettings settings)
        {
            if (slot == null)
            {
                return string.Empty;
            }

            if (settings != null && settings.NumberingResetPerLevel)
            {
                // The "R" format round-trips the double, so two levels that differ only slightly
                // form separate circles here. The reset test in Assign counts them as one level
                // within 1e-06.
                return slot.Group + Separator + slot.Level.ToString("R", CultureInfo.InvariantCulture);
            }

            if (settings != null && settings.ContinuousNumbering)
            {
                return string.Empty;
            }

            return slot.Group;
        }

        /// <summary>
        /// A number reduced to the key duplicates are compared by: the text before the trailing
        /// digits in upper case, then the digits without leading zeros. "042" and "42" both read
        /// as 42, so they answer as one number. A blank number has no key.
        /// </summary>
        public static string Key(string number)
        {
            string value = (number ?? string.Empty).Trim();
            if (value.Length == 0)
            {
                return null;
            }

            // Walks back over trailing ASCII digits only. "A12B" has none, so its whole text is
            // the key.
            int split = value.Length;
            while (split > 0 && value[split - 1] >= '0' && value[split - 1] <= '9')
            {
                split--;
            }

            string text = value.Substring(0, split).ToUpperInvariant();
            if (split == value.Length)
            {
                // A number with no trailing digits keys on its upper-cased text alone, so "a" and
                // "A" count as one.
                return text + Separator;
            }

            string digits = value.Substring(split).TrimStart('0');
            // All zeros reduce to "0", so "000" and "0" collide.
            return text + Separator + (digits.Length == 0 ? "0" : digits);
        }
    }
}
