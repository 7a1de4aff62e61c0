/*
 * Imports apartment source data from spreadsheet sheets into a SourceSet model and formats model
 * rows back into cell strings. ImportSheets and ImportSheetsWithSet run the matrix, types and
 * floors importers in that order. Each importer reads rows through ReadDataRows, which wraps
 * ReadSheet. In Replace mode it then clears its target list; in Merge mode it updates matching
 * items in place and appends new ones. Problems are collected into one shared list on ImportResult
 * rather than thrown. The naming helpers keep set-prefixed sheet names within 31 characters and
 * unique ignoring case.
 */
using System;
using System.Linq;
using Models = AlraDex.Apartments.Models;

namespace ApartmentImport
{
    using static LocalizedText.Messages;

    public static partial class SheetImporter
    {
        public const string MatrixSheet = "Матрица помещений";
        public const string TypesSheet = "Типы квартир";
        public const string FloorsSheet = "Типовые этажи";
        
        private const string SetPrefixSeparator = " · ";
        public const string SetsSheet = "Наборы";
        public const int MaxColumn = 16383;

        /// <summary>
        /// Column captions expected in each sheet, passed to ReadDataRows; the first entry is named
        /// in the message about blank key cells.
        /// </summary>
        public static readonly string[] MatrixHeader = new[] { qD(), qd(), qE(), Qc(), qe(), qF() };
        public static readonly string[] TypesHeader = new[] { qf(), Nz(), nB(), nb(), qG(), qg(), nC() };
        public static readonly string[] FloorsHeader = new[] { qH(), qh() };
        public static readonly string[] SetsHeader = new[] { qI(), IA() };

        /// <summary>
        /// A null set counts as empty; the three lists themselves are assumed non-null.
        /// </summary>
        public static bool IsEmpty(Models.SourceSet s) =>
            s == null || (s.Matrix.Count == 0 && s.Types.Count == 0 && s.Floors.Count == 0);

        /// <summary>
        /// Null or whitespace text is returned unchanged, and a non-positive budget disables
        /// cutting.
        /// </summary>
        private static string TruncateToPrefixBudget(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }
            var budget = PrefixBudget;
            return budget > 0 && text.Length > budget ? text.Substring(0, budget) : text;
        }

        /// <summary>
        /// Each name is sanitized, cut to PrefixBudget and replaced by IA() if blank. On a
        /// case-insensitive clash, BA() plus a counter from 2 upward is appended, and the base is
        /// shortened so the whole name still fits the budget. For example, with a budget of 10 and
        /// a 2-character suffix, a second 10-character name keeps only its first 8 characters
        /// before the suffix.
        /// </summary>
        public static System.Collections.Generic.List<string> MakeUniqueNames(
            System.Collections.Generic.IList<string> names)
        {
            var budget = PrefixBudget;
            var used = new System.Collections.Generic.HashSet<string>(
                System.StringComparer.CurrentCultureIgnoreCase);
            var result = new System.Collections.Generic.List<string>();
            foreach (var raw in names ?? new System.Collections.Generic.List<string>())
            {
                var cut = SanitizeSheetName(raw);
                if (cut.Length > budget)
                {
                    cut = cut.Substring(0, budget).TrimEnd();
                }
                if (cut.Length == 0)
                {
                    cut = LocalizedText.Messages.IA();
                }
                var name = cut;
                var n = 2;
                while (used.Contains(name))
                {
                    var suffix = LocalizedText.Messages.BA() + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // Each attempt rebuilds from cut rather than from the previous try, so
                    // suffixes never pile up.
                    name = (cut.Length > budget - suffix.Length
                        ? cut.Substring(0, budget - suffix.Length).TrimEnd()
                        : cut) + suffix;
                    n++;
                }
                used.Add(name);
                result.Add(name);
            }
            return result;
        }

        /// <summary>
        /// Leaves room so that setName + QU() + the longest of jh(), ji() and jj(), as built by
        /// WithSetName, stays within 31 characters.
        /// </summary>
        private static int PrefixBudget => 31
            - QU().Length - new[] { jh(), ji(), jj() }.Max(s => s.Length);

        /// <summary>
        /// Trims the text, turns null into an empty string, and replaces each of the listed
        /// characters with '-'.
        /// </summary>
        private static string SanitizeSheetName(string text)
        {
            var name = (text ?? string.Empty).Trim();
            foreach (var reserved in new[] { '\\', '/', '?', '*', '[', ']', ':' })
            {
                name = name.Replace(reserved, '-');
            }

            return name;
        }
        
        /// <summary>
        /// Cells are placed at the same positions ImportMatrix reads (row[0] to row[5]).
        /// </summary>
        private static System.Collections.Generic.IList<string> FormatMatrixRow(Models.MatrixRow m) =>
            new System.Collections.Generic.List<string>
            {
                m.Name, m.Purpose, FormatOptionalNumber(m.FinishMm), l.A(m.Kind), FormatNumber(m.Factor),
                m.Priority.ToString(System.Globalization.CultureInfo.CurrentCulture)
            };

        private static System.Collections.Generic.IList<string> FormatTypeRow(Models.ApartmentTypeRow t)
        {
            var row = new System.Collections.Generic.List<string>
            {
                t.Name,
                t.LivingRooms < 0 ? string.Empty : t.LivingRooms.ToString(System.Globalization.CultureInfo.CurrentCulture),
                FormatOptionalNumber(t.MinArea),
                FormatOptionalNumber(t.MaxArea),
                t.Contains,
                t.NotContains,
                t.Mezzanine == null ? string.Empty
                    : (t.Mezzanine.Value ? dT() : dt())
            };
            return row;
        }

        /// <summary>
        /// Values within 1e-9 of zero are written as blank cells, which the importers read back as
        /// 0.
        /// </summary>
        private static string FormatOptionalNumber(double value) => Math.Abs(value) < 1e-9
            ? string.Empty
            : value.ToString(LocalizedText.Messages.Lx(), System.Globalization.CultureInfo.CurrentCulture);

        /// <summary>
        /// The comparison turns negative zero into positive zero, so the formatted text carries no
        /// minus sign.
        /// </summary>
        private static string FormatNumber(double value) => (value == 0 ? 0 : value).ToString(LocalizedText.Messages.Lx(),
            System.Globalization.CultureInfo.CurrentCulture);

        public class ImportResult
        {
            public int Matrix { get; set; }
            public int Types { get; set; }
            public int Floors { get; set; }
            public bool Any => Matrix > 0 || Types > 0 || Floors > 0;
            public string Summary => VW() + $"{Matrix}{Is()}{Types}{IT()}{Floors}";

            public System.Collections.Generic.List<string> Problems { get; } =
                new System.Collections.Generic.List<string>();
        }

        public enum ImportMode { Replace, Merge }

        /// <summary>
        /// Passes no mapping. The Qv() message is added only when nothing was imported and no other
        /// problem was reported, so the caller receives either a count or a reason.
        /// </summary>
        public static ImportResult ImportSheets(Models.SourceSet model, string path, ImportMode mode)
        {
            var result = new ImportResult();
            result.Matrix = ImportMatrix(model, path, mode, result.Problems, null);
            result.Types = ImportTypes(model, path, mode, result.Problems, null);
            result.Floors = ImportFloors(model, path, mode, result.Problems, null);
            if (!result.Any && result.Problems.Count == 0)
            {
                result.Problems.Add(Qv());
            }

            return result;
        }

        /// <summary>
        /// Each section reads from the sheet named setName + QU() + its title. Unlike ImportSheets,
        /// no fallback message is added when nothing is found.
        /// </summary>
        public static ImportResult ImportSheetsWithSet(Models.SourceSet model, string path, string setName, ImportMode mode)
        {
            var result = new ImportResult();
            result.Matrix = ImportMatrix(model, path, mode, result.Problems,
                new Models.SourceImportMapping { Sheet = WithSetName(jh()) });
            result.Types = ImportTypes(model, path, mode, result.Problems,
                new Models.SourceImportMapping { Sheet = WithSetName(ji()) });
            result.Floors = ImportFloors(model, path, mode, result.Problems,
                new Models.SourceImportMapping { Sheet = WithSetName(jj()) });
            return result;

            string WithSetName(string title) => setName + QU() + title;
        }

        /// <summary>
        /// Scans from max(1, fromRow) up to the last used row and reads the given zero-based column
        /// indexes. For example, columns {0, 2} on row 3 read cells (3, "A") and (3, "C"). A
        /// negative index yields an empty value. Rows that are entirely empty are skipped, the rest
        /// are joined with Qx(), and width limits the number of rows returned.
        /// </summary>
        public static System.Collections.Generic.List<string> ReadRows(
            System.Collections.Generic.Dictionary<(int Row, string Column), string> cells,
            int fromRow,
            System.Collections.Generic.IList<int> columns,
            int width)
        {
            var rows = new System.Collections.Generic.List<string>();
            if (cells == null)
            {
                return rows;
            }
            var lastRow = GetMaxRow(cells);
            var cols = columns ?? new System.Collections.Generic.List<int>();
            for (var r = System.Math.Max(1, fromRow); r <= lastRow && rows.Count < width; r++)
            {
                var values = new System.Collections.Generic.List<string>();
                foreach (var col in cols)
                {
                    values.Add(col >= 0 && cells.TryGetValue((r, ToColumnLetters(col)), out var v)
                        ? v
                        : string.Empty);
                }
                if (values.All(v => string.IsNullOrEmpty(v)))
                {
                    continue;
                }
                rows.Add(string.Join(LocalizedText.Messages.Qx(), values));
            }
            return rows;
        }

        /// <summary>
        /// Returns 0 for a null or empty dictionary, so ReadRows then reads no rows.
        /// </summary>
        public static int GetMaxRow(
            System.Collections.Generic.Dictionary<(int Row, string Column), string> cells) =>
            cells == null || cells.Count == 0 ? 0 : cells.Keys.Max(k => k.Row);

        /// <summary>
        /// Without cells the columns are assumed to follow the order of names: 0, 1, 2 and so on.
        /// </summary>
        public static int[] GetColumnIndexes(
            System.Collections.Generic.Dictionary<(int Row, string Column), string> cells,
            string[] names) =>
            cells == null
                ? System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Range(0, names.Length))
                : FindColumnIndexes(cells, names);

        /// <summary>
        /// A negative index, such as a column that was not found, gives an empty name.
        /// </summary>
        public static string GetColumnName(int index) => index < 0 ? string.Empty : ToColumnLetters(index);

        /// <summary>
        /// Returns null whenever there is nothing to import, so the caller leaves the model
        /// untouched. If ReadSheet fails or reports new problems, no further message is added. If
        /// rows exist but all have a blank first cell, a message names header[0]. An empty sheet is
        /// reported only in Replace mode with existing data; in Merge mode, or when the target list
        /// is empty, it passes silently.
        /// </summary>
        private static System.Collections.Generic.List<System.Collections.Generic.List<string>> ReadDataRows(
            string path, string title, string[] header, Models.SourceImportMapping mapping,
            ImportMode mode, int existingCount, System.Collections.Generic.IList<string> problems)
        {
            var before = problems.Count;
            string label;
            var all = ReadSheet(path, title, header, mapping, problems, out label);
            if (all == null)
            {
                return null;
            }
            var rows = all.Where(r => !string.IsNullOrWhiteSpace(r[0])).ToList();
            if (rows.Count > 0)
            {
                return rows;
            }
            // Only problems added by this read count, so messages from earlier sections do not
            // suppress this section's own.
            if (problems.Count > before)
            {
                return null;
            }
            if (all.Count > 0)
            {
                problems.Add(Na() + label + QY() + header[0] + Qy());
            }
            else if (mode == ImportMode.Replace && existingCount > 0)
            {
                problems.Add(Na() + label + QZ());
            }
            return null;
        }

        /// <summary>
        /// Bijective base 26 with zero-based input: 0 gives A, 25 gives Z, 26 gives AA. For 27:
        /// n=28, rem 1 gives 'B', n=1, rem 0 gives 'A', so the result is "AB".
        /// </summary>
        private static string ToColumnLetters(int index)
        {
            var result = string.Empty;
            for (var n = index + 1; n > 0; n = (n - 1) / 26)
            {
                var rem = (n - 1) % 26;
                result = (char)('A' + rem) + result;
            }

            return result;
        }

        public static int ImportMatrix(Models.SourceSet model, string path, ImportMode mode,
            System.Collections.Generic.IList<string> problems, Models.SourceImportMapping mapping)
        {
            var rows = ReadDataRows(path, jh(), MatrixHeader, mapping, mode, model.Matrix.Count, problems);
            if (rows == null)
            {
                return 0;
            }
            // Clearing happens only after rows were read, so a failed or empty sheet never wipes
            // the existing list.
            if (mode == ImportMode.Replace)
            {
                model.Matrix.Clear();
            }
            var count = 0;
            foreach (var row in rows)
            {
                if (string.IsNullOrWhiteSpace(row[0]))
                {
                    continue;
                }
                // Items are matched by name plus purpose, ignoring case, with null purpose equal
                // to empty. A repeated sheet row overwrites the same item and is counted again.
                var item = model.Matrix.FirstOrDefault(m =>
                    string.Equals(m.Name, row[0], StringComparison.CurrentCultureIgnoreCase)
                    && string.Equals(m.Purpose ?? string.Empty, row[1] ?? string.Empty, StringComparison.CurrentCultureIgnoreCase));
                if (item == null)
                {
                    item = new Models.MatrixRow();
                    model.Matrix.Add(item);
                }
                item.Name = row[0];
                item.Purpose = row[1];
                // Blank or unparsable cells fall back to finish 0, factor 1 and priority 100. The
                // factor is rounded to 4 decimals, and the int cast truncates priority (7.9
                // becomes 7).
                item.FinishMm = ParseNumber(row[2], 0d);
                item.Kind = l.A(row[3]);
                item.Factor = Math.Round(ParseNumber(row[4], 1d), 4, MidpointRounding.AwayFromZero);
                item.Priority = (int)ParseNumber(row[5], 100d);
                count++;
            }
            return count;
        }

        public static int ImportTypes(Models.SourceSet model, string path, ImportMode mode,
            System.Collections.Generic.IList<string> problems, Models.SourceImportMapping mapping)
        {
            var rows = ReadDataRows(path, ji(), TypesHeader, mapping, mode, model.Types.Count, problems);
            if (rows == null)
            {
                return 0;
            }
            if (mode == ImportMode.Replace)
            {
                model.Types.Clear();
            }
            var count = 0;
            foreach (var row in rows)
            {
                if (string.IsNullOrWhiteSpace(row[0]))
                {
                    continue;
                }
                var item = model.Types.FirstOrDefault(t =>
                    string.Equals(t.Name, row[0], StringComparison.CurrentCultureIgnoreCase));
                if (item == null)
                {
                    item = new Models.ApartmentTypeRow();
                    model.Types.Add(item);
                }
                item.Name = row[0];
                // Both an empty cell and unparsable text give -1; a fractional count such as 2.7
                // is truncated to 2.
                item.LivingRooms = string.IsNullOrWhiteSpace(row[1]) ? -1 : (int)ParseNumber(row[1], -1d);
                item.MinArea = ParseNumber(row[2], 0d);
                item.MaxArea = ParseNumber(row[3], 0d);
                item.Contains = row[4];
                item.NotContains = row[5];
                item.Mezzanine = ParseYesNo(row[6]);
                count++;
            }
            return count;
        }

        public static int ImportFloors(Models.SourceSet model, string path, ImportMode mode,
            System.Collections.Generic.IList<string> problems, Models.SourceImportMapping mapping)
        {
            var rows = ReadDataRows(path, jj(), FloorsHeader, mapping, mode, model.Floors.Count, problems);
            if (rows == null)
            {
                return 0;
            }
            if (mode == ImportMode.Replace)
            {
                model.Floors.Clear();
            }
            var count = 0;
            foreach (var row in rows)
            {
                if (string.IsNullOrWhiteSpace(row[0]))
                {
                    continue;
                }
                // Floors are matched by level alone, ignoring case.
                var item = model.Floors.FirstOrDefault(f =>
                    string.Equals(f.Level, row[0], StringComparison.CurrentCultureIgnoreCase));
                if (item == null)
                {
                    item = new Models.TypicalFloorRow();
                    model.Floors.Add(item);
                }
                item.Level = row[0];
                item.Typical = row[1];
                count++;
            }
            return count;
        }

        /// <summary>
        /// Strips the BA() and qb() text, then tries current culture, then invariant culture, then
        /// invariant with commas turned into dots. For "1,5", invariant parsing fails because Float
        /// style has no thousands separator, so the third attempt returns 1.5. Under a
        /// comma-decimal current culture the first attempt already succeeds.
        /// </summary>
        private static double ParseNumber(string text, double fallback)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return fallback;
            }
            var cleaned = text.Trim().Replace(BA(), string.Empty).Replace(qb(), string.Empty);
            double value;
            if (double.TryParse(cleaned, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out value))
            {
                return value;
            }
            if (double.TryParse(cleaned, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            if (double.TryParse(cleaned.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            return fallback;
        }

        private static bool? ParseYesNo(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            // Compared with ==, so each accepted value must itself be lowercase to match;
            // unrecognized text gives null.
            var value = text.Trim().ToLowerInvariant();
            if (value == dT() || value == NH() || value == nD() || value == qC())
            {
                return true;
            }
            if (value == dt() || value == Ng() || value == qc() || value == Kw())
            {
                return false;
            }
            return null;
        }
    }
}
