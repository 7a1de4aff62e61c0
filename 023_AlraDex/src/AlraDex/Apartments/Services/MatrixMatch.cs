/*
 * Resolves a room name, with an optional purpose, to a row of a source set's matrix. A row name
 * ending in "*" acts as a prefix; other names must equal the trimmed room name, ignoring case
 * under the current culture. Find tries exact matches before prefix matches, preferring rows with
 * their own purpose at each step, and can end with a substring pass. FindForPurposeFill and
 * HasNamedRow apply the same star rules without Find's purpose filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlraDex.Apartments.Models;

namespace AlraDex.Apartments.Services
{
    public static class MatrixMatch
    {
        public static MatrixRow? Find(SourceSet? source, string? purpose, string? roomName, bool substringFallback)
        {
            if (source is null || string.IsNullOrWhiteSpace(roomName))
                return null;

            var name = roomName.Trim();
            var purposeText = (purpose ?? string.Empty).Trim();
            // Keeps named rows whose purpose is blank or equals the given purpose, so a blank
            // purpose argument leaves only purpose-blank rows.
            var candidates = source.Matrix
                .Where(m => !string.IsNullOrWhiteSpace(m.Name) && MatchesPurpose(m, purposeText))
                .ToList();

            // Example: for "Kitchen 2" with rows "Kitchen*" (with a purpose) and "Kitchen 2"
            // (without one), the exact purpose-blank row wins, because both exact steps run before
            // any prefix step.
            return ExactMatch(candidates, name, wantOwnPurpose: true)
                ?? ExactMatch(candidates, name, wantOwnPurpose: false)
                ?? PrefixMatch(candidates, name, wantOwnPurpose: true)
                ?? PrefixMatch(candidates, name, wantOwnPurpose: false)
                ?? (substringFallback ? SubstringMatch(candidates, name) : null);
        }

        /// <summary>
        /// Purpose-blind name lookup among rows that carry a purpose: the room's NAME
        /// must match a row (exactly or by starred prefix), but its purpose does not have
        /// to match that row's purpose.
        /// </summary>
        public static MatrixRow? FindForPurposeFill(SourceSet? source, string? roomName)
        {
            if (source is null || string.IsNullOrWhiteSpace(roomName))
                return null;

            var name = roomName.Trim();
            var candidates = source.Matrix
                .Where(m => !string.IsNullOrWhiteSpace(m.Name) && !string.IsNullOrWhiteSpace(m.Purpose))
                .ToList();

            // Every candidate here has a purpose, so only the own-purpose steps can return
            // anything.
            return ExactMatch(candidates, name, wantOwnPurpose: true)
                ?? PrefixMatch(candidates, name, wantOwnPurpose: true);
        }

        /// <summary>
        /// True when a matrix row with the given NAME exists, regardless of its purpose
        /// (plain or starred).
        /// </summary>
        public static bool HasNamedRow(SourceSet? source, string? roomName)
        {
            if (source is null || string.IsNullOrWhiteSpace(roomName))
                return false;

            var name = roomName.Trim();
            var named = source.Matrix.Where(m => !string.IsNullOrWhiteSpace(m.Name)).ToList();
            if (named.Any(m => !IsStarred(m.Name.Trim())
                && string.Equals(m.Name.Trim(), name, StringComparison.CurrentCultureIgnoreCase)))
            {
                return true;
            }

            // The length check rejects a bare "*" row, whose empty prefix would otherwise match
            // every name.
            return named.Any(m => IsStarred(m.Name.Trim())
                && name.StartsWith(StripStar(m.Name.Trim()), StringComparison.CurrentCultureIgnoreCase)
                && StripStar(m.Name.Trim()).Length > 0);
        }

        private static bool MatchesPurpose(MatrixRow row, string purposeText)
        {
            var rowPurpose = (row.Purpose ?? string.Empty).Trim();
            if (rowPurpose.Length == 0)
                return true;
            // A purpose-blank row fits any purpose; a row with a purpose needs equal, non-empty
            // text.
            return purposeText.Length > 0
                && string.Equals(rowPurpose, purposeText, StringComparison.CurrentCultureIgnoreCase);
        }

        private static bool HasPurpose(MatrixRow row) => !string.IsNullOrWhiteSpace(row.Purpose);

        private static bool IsStarred(string name) => name.EndsWith("*", StringComparison.Ordinal);

        /// <summary>
        /// "Bath *" becomes "Bath": the inner Trim drops the space that was before the star.
        /// </summary>
        private static string StripStar(string name) => IsStarred(name) ? name.Substring(0, name.Length - 1).Trim() : name;

        private static MatrixRow? ExactMatch(IList<MatrixRow> candidates, string name, bool wantOwnPurpose)
        {
            return candidates.FirstOrDefault(m =>
                HasPurpose(m) == wantOwnPurpose
                && !IsStarred(m.Name.Trim())
                && string.Equals(m.Name.Trim(), name, StringComparison.CurrentCultureIgnoreCase));
        }

        private static MatrixRow? PrefixMatch(IList<MatrixRow> candidates, string name, bool wantOwnPurpose)
        {
            var prefixMatch = candidates
                .Where(m => HasPurpose(m) == wantOwnPurpose && IsStarred(m.Name.Trim()))
                .Select(m => new { Row = m, Prefix = StripStar(m.Name.Trim()) })
                .Where(x => x.Prefix.Length > 0 && name.StartsWith(x.Prefix, StringComparison.CurrentCultureIgnoreCase))
                .OrderByDescending(x => x.Prefix.Length)
                .Select(x => x.Row)
                .FirstOrDefault();
            return prefixMatch;
        }

        private static MatrixRow? SubstringMatch(IList<MatrixRow> candidates, string name)
        {
            // Compares invariant lowercase text ordinally and ignores purpose and stars, so
            // "Bath*" matches "Guest bathroom"; the longest contained name wins.
            var lower = name.ToLowerInvariant();
            return candidates
                .Select(m => new { Row = m, Plain = StripStar(m.Name.Trim()) })
                .Where(x => x.Plain.Length > 0 && lower.IndexOf(x.Plain.ToLowerInvariant(), StringComparison.Ordinal) >= 0)
                .OrderByDescending(x => x.Plain.Length)
                .Select(x => x.Row)
                .FirstOrDefault();
        }
    }
}
