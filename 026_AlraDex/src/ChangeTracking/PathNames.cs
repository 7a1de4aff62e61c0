/*
 * Derives a model's display name from file paths by removing the folders and the extension. It
 * takes the first non-empty result from the central path, the local path and the title.
 * Comparisons ignore case and surrounding spaces.
 */
using System;

namespace ChangeTracking
{
    public static class PathNames
    {
        /// <summary>
        /// Example: no central path, a local path of Models/Tower.rvt and the title Tower gives
        /// Tower from the local path.
        /// </summary>
        public static string ResolveName(string central, string path, string title)
        {
            string fromCentral = StripPathAndExtension(central);
            if (fromCentral.Length > 0) { return fromCentral; }
            string fromPath = StripPathAndExtension(path);
            if (fromPath.Length > 0) { return fromPath; }
            return (title ?? String.Empty).Trim();
        }

        public static string StripPathAndExtension(string path)
        {
            // Trailing slashes are removed first, so Models/Tower/ gives Tower.
            string name = (path ?? String.Empty).Trim().TrimEnd('\\', '/');
            int slash = name.LastIndexOfAny(new[] { '\\', '/' });
            if (slash >= 0) { name = name.Substring(slash + 1); }
            int dot = name.LastIndexOf('.');
            // A dot at position 0 is not taken as an extension, so .rvt stays .rvt, while a.b.rvt
            // gives a.b.
            if (dot > 0) { name = name.Substring(0, dot); }
            return name.Trim();
        }

        public static string NameIfNotEqual(string other, string path)
        {
            string name = StripPathAndExtension(path);
            // Returns null when the stripped name is empty or equals the other name.
            if (name.Length != 0 && !EqualsIgnoreCase(name, other)) { return name; }
            return null;
        }

        public static bool EqualsIgnoreCase(string first, string second)
        {
            return String.Equals((first ?? String.Empty).Trim(), (second ?? String.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public static bool MatchesAny(string name, string first, string second)
        {
            // False for an empty name. Otherwise true when the name equals the first name, or the
            // second name when that one is non-empty.
            return !String.IsNullOrEmpty(name) && (EqualsIgnoreCase(name, first) || !String.IsNullOrEmpty(second) && EqualsIgnoreCase(name, second));
        }
    }
}
