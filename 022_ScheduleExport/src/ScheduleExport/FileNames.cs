/*
 * Turns arbitrary names into file names and gives each output its own path. SanitizeFileName
 * replaces invalid characters and caps the length at MaxLength without splitting surrogate pairs.
 * It then strips trailing dots and spaces, falls back to Bu when nothing remains, and inserts BV
 * after a reserved stem. MakeUniquePath records each chosen full path in a caller-owned set, which
 * CreateNameSet makes case-insensitive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ScheduleExport
{
    public static class FileNames
    {
        public const string Fallback = "Спецификация";
        public const int MaxLength = 120;

        /// <summary>
        /// Matched case-insensitively against the part of a name before its first dot.
        /// </summary>
        private static readonly HashSet<string> ReservedNames = new HashSet<string>(
            new[]
            {
                Resources.Strings.BW(), Resources.Strings.Bw(), Resources.Strings.BX(), Resources.Strings.Bx(),
                Resources.Strings.BY(), Resources.Strings.By(), Resources.Strings.BZ(), Resources.Strings.Bz(),
                Resources.Strings.bA(), Resources.Strings.ba(), Resources.Strings.bB(), Resources.Strings.bb(),
                Resources.Strings.bC(), Resources.Strings.bc(), Resources.Strings.bD(), Resources.Strings.bd(),
                Resources.Strings.bE(), Resources.Strings.be(), Resources.Strings.bF(), Resources.Strings.bf(),
                Resources.Strings.bG(), Resources.Strings.bg()
            }, StringComparer.OrdinalIgnoreCase);

        public static string TrimLeading(string name) =>
            (name ?? string.Empty).TrimStart();

        /// <summary>
        /// Only leading white space is trimmed before the suffix is appended, so the suffix is
        /// sanitized and truncated together with the name.
        /// </summary>
        public static string SanitizeWithSuffix(string name, string suffix) =>
            SanitizeFileName(TrimLeading(name) + (suffix ?? string.Empty));

        public static string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return Resources.Strings.Bu();
            }

            char[] invalid = Path.GetInvalidFileNameChars();
            string result = new string(name.Select(character => invalid.Contains(character) ? '_' : character).ToArray()).Trim();
            if (result.Length > MaxLength)
            {
                result = Truncate(result, MaxLength).Trim();
            }

            if (string.IsNullOrEmpty(result))
            {
                return Resources.Strings.Bu();
            }

            // Trailing dots and spaces are stripped after truncation, because the cut at MaxLength
            // can leave a name ending in either.
            result = result.TrimEnd('.', ' ');
            if (string.IsNullOrEmpty(result))
            {
                return Resources.Strings.Bu();
            }

            // The stem is everything before the first dot; if stem X is reserved, "X.a.b" becomes
            // X, then BV, then ".a.b".
            string stem = result.Split('.')[0];
            if (ReservedNames.Contains(stem))
            {
                result = stem + Resources.Strings.BV() + result.Substring(stem.Length);
            }

            return result;
        }

        /// <summary>
        /// Adds the full path to usedPaths. While it is already there, it retries with Bv, a
        /// counter starting at 2 and ar between name and extension. The set keeps every path
        /// returned.
        /// </summary>
        public static string MakeUniquePath(string directory, string name, string extension, ISet<string> usedPaths)
        {
            string path = Path.Combine(directory ?? string.Empty, name + extension);
            int number = 2;
            while (!usedPaths.Add(GetFullPathOrSelf(path)))
            {
                path = Path.Combine(directory ?? string.Empty, name + Resources.Strings.Bv() + number + Resources.Strings.ar() + extension);
                number++;
            }

            return path;
        }

        /// <summary>
        /// Paths that GetFullPath rejects are stored as given, so they still take part in the
        /// uniqueness check.
        /// </summary>
        private static string GetFullPathOrSelf(string path)
        {
            try
            {
                return Path.GetFullPath(path);
            }
            catch
            {
                return path;
            }
        }

        private static string Truncate(string text, int length)
        {
            if (text.Length <= length)
            {
                return text;
            }

            // Drops a high surrogate at the cut: with length 120 and a high surrogate at index
            // 119, 119 characters are kept.
            if (char.IsHighSurrogate(text[length - 1]))
            {
                length--;
            }

            return text.Substring(0, length);
        }

        public static HashSet<string> CreateNameSet() =>
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
