using System;
using System.Collections.Generic;
using System.Linq;
using Resources;
using AlraDex.Dimensions;

namespace App.GridDimensioning
{
    /// <summary>
    /// Naming the presets of the outer dimensions.
    /// </summary>
    public static class ConfigNames
    {
        /// <summary>
        /// Is this name taken. Case and surrounding spaces do not matter.
        /// </summary>
        public static bool ContainsName(IEnumerable<string> names, string name)
        {
            // A null name counts as empty, and spaces around it are ignored on both sides.
            var wanted = (name ?? string.Empty).Trim();
            return (names ?? Enumerable.Empty<string>())
                .Any(n => string.Equals((n ?? string.Empty).Trim(), wanted, StringComparison.CurrentCultureIgnoreCase));
        }
        /// <summary>
        /// The first free numbered name - for a preset that was added without a
        /// name of its own.
        /// </summary>
        public static string NextFreeName(IEnumerable<string> names)
        {
            var taken = names?.ToList() ?? new List<string>();
            // Always ends, because the taken list is finite and the candidate counter keeps
            // growing.
            for (var i = 1; ; i++)
            {
                var candidate = StringTable.GetString58() + i;
                if (!ContainsName(taken, candidate))
                {
                    return candidate;
                }
            }
        }

        /// <summary>
        /// The same name, with a number added until it is free.
        /// </summary>
        public static string UniqueName(IEnumerable<string> names, string source)
        {
            // The list is copied once, so a lazy sequence is not enumerated again for every
            // candidate.
            var taken = names?.ToList() ?? new List<string>();
            var stem = (source ?? string.Empty).Trim();
            if (stem.Length == 0)
            {
                return NextFreeName(taken);
            }

            if (!ContainsName(taken, stem))
            {
                return stem;
            }

            // Numbering starts at 2, so the first duplicate of "A" becomes "A" followed by the
            // number 2 in the suffix strings.
            for (var copy = 2; ; copy++)
            {
                var candidate = stem + StringTable.GetString59() + copy + StringTable.GetString60();
                if (!ContainsName(taken, candidate))
                {
                    return candidate;
                }
            }
        }

        /// <summary>
        /// Gives every preset a name of its own: two presets with the same name
        /// cannot be told apart in the list, and one without a name gets one.
        /// </summary>
        public static void EnsureUniqueNames(IList<OuterDimConfig> configs)
        {
            if (configs == null)
            {
                return;
            }

            // Only names already kept are compared, so the first of two equal names stays as it is
            // and later ones get numbers.
            var seen = new List<string>();
            foreach (var config in configs)
            {
                if (config == null)
                {
                    // Null entries are kept in the list but skipped.
                    continue;
                }

                config.Name = UniqueName(seen, config.Name);
                seen.Add(config.Name);
            }
        }
    }

}
