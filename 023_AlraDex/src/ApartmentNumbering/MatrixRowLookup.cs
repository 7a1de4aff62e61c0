/*
 * Resolves a room name to a row of a SourceSet's matrix, optionally restricted by purpose. Row
 * names ending in the marker from StringTable.OE() act as prefixes, and other names must match
 * whole, compared case-insensitively in the current culture. Lookups try exact names before
 * prefixes, and at each tier they try rows listing their own purposes before rows listing none; a
 * substring search is an optional last resort. Purposes come from ApartmentsSettings.SplitList on
 * the row's Purpose text, and an empty list lets a row serve any purpose.
 */
#region Namespaces
using System;
using System.Collections.Generic;
using System.Linq;
using App.Localization;
using AlraDex.Apartments.Models;
#endregion

namespace ApartmentNumbering
{
    /// <summary>
    /// Поиск строки матрицы по назначению и имени помещения: точное имя, затем префикс, затем вхождение.
    /// </summary>
    public static class MatrixRowLookup
    {
        public static MatrixRow FindRowByPurposeAndName(SourceSet set, string purpose, string name, bool allowContains)
        {
            if (set == null || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            string trimmedName = name.Trim();
            string purposeText = (purpose ?? string.Empty).Trim();
            List<MatrixRow> candidates = set.Matrix
                .Where(row => !string.IsNullOrWhiteSpace(row.Name) && PurposeMatches(row, purposeText))
                .ToList();

            // Example: with a row Kitchen that has purpose Living and a row Kitchen with no
            // purpose, purpose Living and name " kitchen" return the first row; purpose Office
            // filters the first row out and returns the second.
            MatrixRow found = FindExact(candidates, trimmedName, true)
                ?? FindExact(candidates, trimmedName, false)
                ?? FindByPrefix(candidates, trimmedName, true)
                ?? FindByPrefix(candidates, trimmedName, false);
            if (found == null)
            {
                if (!allowContains)
                {
                    return null;
                }

                // Reached only when all four tiers fail and allowContains is set; this step
                // ignores the own-purpose preference.
                found = FindContained(candidates, trimmedName);
            }

            return found;
        }

        public static MatrixRow FindRowByName(SourceSet set, string name)
        {
            if (set == null || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            string trimmedName = name.Trim();
            // Only rows naming exactly one purpose qualify, so rows with no purpose or with
            // several purposes are never returned here.
            List<MatrixRow> candidates = set.Matrix
                .Where(row => !string.IsNullOrWhiteSpace(row.Name) && GetPurposes(row).Count == 1)
                .ToList();

            return FindExact(candidates, trimmedName, true) ?? FindByPrefix(candidates, trimmedName, true);
        }

        public static bool HasRowNamed(SourceSet set, string name)
        {
            if (set == null || string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            string trimmedName = name.Trim();
            List<MatrixRow> candidates = set.Matrix
                .Where(row => !string.IsNullOrWhiteSpace(row.Name))
                .ToList();

            // Purposes are ignored here and there is no substring fallback, so this can be true
            // where the purpose-aware lookup returns null.
            if (candidates.Any(row => !IsPrefixName(row.Name.Trim())
                && string.Equals(row.Name.Trim(), trimmedName, StringComparison.CurrentCultureIgnoreCase)))
            {
                return true;
            }

            return candidates.Any(row => IsPrefixName(row.Name.Trim())
                && trimmedName.StartsWith(StripPrefixMarker(row.Name.Trim()), StringComparison.CurrentCultureIgnoreCase)
                && StripPrefixMarker(row.Name.Trim()).Length > 0);
        }

        public static List<string> GetPurposes(MatrixRow row)
        {
            if (row != null)
            {
                return ApartmentsSettings.SplitList(row.Purpose);
            }

            return new List<string>();
        }

        public static bool PurposeMatches(MatrixRow row, string purpose)
        {
            List<string> purposes = GetPurposes(row);
            if (purposes.Count == 0)
            {
                return true;
            }

            string text = (purpose ?? string.Empty).Trim();
            // A row with purposes never matches a blank purpose, while a row without purposes
            // matches even a blank one.
            return text.Length > 0
                && purposes.Any(item => string.Equals(item, text, StringComparison.CurrentCultureIgnoreCase));
        }

        private static bool HasOwnPurpose(MatrixRow row)
        {
            return GetPurposes(row).Count > 0;
        }

        private static bool IsPrefixName(string name)
        {
            return name.EndsWith(StringTable.OE(), StringComparison.Ordinal);
        }

        private static string StripPrefixMarker(string name)
        {
            if (!IsPrefixName(name))
            {
                return name;
            }

            // Drops the final character and trims, so a name made only of the marker yields an
            // empty prefix, which every caller rejects by its length.
            return name.Substring(0, name.Length - 1).Trim();
        }

        private static MatrixRow FindExact(IList<MatrixRow> rows, string name, bool wantOwnPurpose)
        {
            return rows.FirstOrDefault(row => HasOwnPurpose(row) == wantOwnPurpose
                && !IsPrefixName(row.Name.Trim())
                && string.Equals(row.Name.Trim(), name, StringComparison.CurrentCultureIgnoreCase));
        }

        private static MatrixRow FindByPrefix(IList<MatrixRow> rows, string name, bool wantOwnPurpose)
        {
            return rows
                .Where(row => HasOwnPurpose(row) == wantOwnPurpose && IsPrefixName(row.Name.Trim()))
                .Select(row => new { Row = row, Prefix = StripPrefixMarker(row.Name.Trim()) })
                .Where(item => item.Prefix.Length > 0
                    && name.StartsWith(item.Prefix, StringComparison.CurrentCultureIgnoreCase))
                .OrderByDescending(item => item.Prefix.Length)
                .Select(item => item.Row)
                .FirstOrDefault();
        }

        private static MatrixRow FindContained(IList<MatrixRow> rows, string name)
        {
            // Lowercases with invariant rules and compares ordinally, unlike the other tiers. The
            // longest contained name wins, so Small storage room with rows Storage and Room picks
            // Storage (7 letters against 4).
            string lower = name.ToLowerInvariant();
            return rows
                .Select(row => new { Row = row, Plain = StripPrefixMarker(row.Name.Trim()) })
                .Where(item => item.Plain.Length > 0
                    && lower.IndexOf(item.Plain.ToLowerInvariant(), StringComparison.Ordinal) >= 0)
                .OrderByDescending(item => item.Plain.Length)
                .Select(item => item.Row)
                .FirstOrDefault();
        }
    }
}
