/*
 * Converts a SourceSet, meaning its room matrix, apartment types and typical floors, to and from
 * xlsx workbooks. On export, Tables turns each list into a Table whose cells follow the header
 * arrays, and TableWriter.WriteXlsx writes them. ExportAll does the same for many sets in one
 * workbook and prefixes the sheet names. On import, Import and ImportNamed call ImportMatrix,
 * ImportTypes and ImportFloors in that order. Each of these reads rows through ReadRows, which
 * finds the columns from a mapping or through DetectColumns, then replaces or merges the set's
 * list. Preview, LastRow, GuessColumns, SheetNames and ColumnLetters serve the mapping window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlraDex.Apartments.Models;
using AlraDex.Core.Export;
using AlraDex.Core.Xlsx;
using static AlraDex.Core.Export.TableWriter;

namespace AlraDex.Apartments.Services
{
    /// <summary>Выгрузка и загрузка наборов источников в Excel.</summary>
    public static class SourceExcel
    {
        /// <summary>
        /// The order of these headers is the cell order in MatrixRowCells and the row[0..5] order
        /// read by ImportMatrix, so reordering them changes both the written layout and how
        /// positional columns are read.
        /// </summary>
        public static readonly string[] MatrixHeader =
        {
            "Имя помещения", "ФН", "Толщина черновой отделки, мм", "Тип помещения", "Коэффициент площади", "Приоритет нумерации"
        };

        /// <summary>
        /// Seven columns, matched by position to TypeRowCells and to row[0..6] in ImportTypes.
        /// </summary>
        public static readonly string[] TypesHeader =
        {
            "Тип квартиры", "Количество жилых комнат", "Минимальная площадь", "Максимальная площадь",
            "Содержит помещения", "Не содержит помещения", "Антресоль"
        };

        /// <summary>
        /// Two columns, written from Level and Typical and read back into them in ImportFloors.
        /// </summary>
        public static readonly string[] FloorsHeader = { "Этаж", "Типовой этаж" };

        /// <summary>
        /// The sheet names are the defaults that ReadRows looks for. They are also the suffixes
        /// DetectSetNames matches, and the longest of them sets the prefix limit in
        /// TruncateSetPrefix.
        /// </summary>
        public const string MatrixSheet = "Матрица помещений";
        public const string TypesSheet = "Типы квартир";
        public const string FloorsSheet = "Типовые этажи";

        // Разделитель между именем набора и именем листа.
        private const string SetPrefixSeparator = " · ";

        /// <summary>Пуст ли набор источников целиком.</summary>
        public static bool IsEmpty(SourceSet set)
        {
            // && binds tighter than ||, so a null set counts as empty, and a non-null set is empty
            // only when all three lists are empty.
            return set == null || set.Matrix.Count == 0 && set.Types.Count == 0 && set.Floors.Count == 0;
        }

        // Длина имени листа Excel ограничена 31 символом: префикс укорачивается так, чтобы вместе
        // с разделителем и самым длинным именем листа уложиться в этот предел.
        private static string TruncateSetPrefix(string prefix)
        {
            // A null or blank prefix comes back unchanged, and Tables then uses the bare sheet
            // names.
            if (string.IsNullOrWhiteSpace(prefix))
            {
                return prefix;
            }

            // Worked numbers: the longest sheet name has 17 characters and the separator has 3, so
            // allowed = 31 - 3 - 17 = 11. Any prefix longer than 11 characters is cut to its first
            // 11.
            int longestSheet = new[] { MatrixSheet, TypesSheet, FloorsSheet }.Max(s => s.Length);
            int allowed = 31 - SetPrefixSeparator.Length - longestSheet;
            if (allowed <= 0 || prefix.Length <= allowed)
            {
                return prefix;
            }

            // Two sets whose names share the same first characters get identical prefixes after
            // truncation; ExportAll then replaces the end of the later prefix to keep them distinct.
            return prefix.Substring(0, allowed);
        }

        /// <summary>Три таблицы одного набора источников: помещения, типы квартир и типовые этажи. При <paramref name="prefix"/>
        /// имена листов получают его спереди — перед выгрузкой нескольких наборов в одну книгу.</summary>
        public static List<Table> Tables(SourceSet set, string prefix = null)
        {
            // The prefixes ExportAll passes are already at most 11 characters long, so truncating
            // them here changes nothing.
            string shortPrefix = TruncateSetPrefix(prefix);
            // A blank prefix gives the bare sheet name; any other prefix gives "prefix · sheet",
            // which is the form DetectSetNames and ImportNamed parse.
            string Name(string sheet) => string.IsNullOrWhiteSpace(shortPrefix) ? sheet : shortPrefix + SetPrefixSeparator + sheet;

            return new List<Table>
            {
                new Table
                {
                    Name = Name(MatrixSheet),
                    Header = MatrixHeader.ToList(),
                    Rows = set.Matrix.Select(MatrixRowCells).ToList()
                },
                new Table
                {
                    Name = Name(TypesSheet),
                    Header = TypesHeader.ToList(),
                    Rows = set.Types.Select(TypeRowCells).ToList()
                },
                new Table
                {
                    Name = Name(FloorsSheet),
                    Header = FloorsHeader.ToList(),
                    Rows = set.Floors.Select(f => (IList<string>)new List<string> { f.Level, f.Typical }).ToList()
                }
            };
        }

        /// <summary>Выгружает набор источников в одну книгу: три листа с типовыми именами.</summary>
        public static void Export(SourceSet set, string path)
        {
            // Without a prefix the sheets get the default names, which are the ones Import reads
            // back.
            TableWriter.WriteXlsx(Tables(set), path);
        }

        /// <summary>Выгружает несколько наборов в одну книгу — по три листа на каждый непустой набор, с именем
        /// набора в начале имени листа. Один файл удобнее просматривать и раздавать, чем набор файлов.</summary>
        public static void ExportAll(IList<SourceSet> sets, string path)
        {
            var tables = new List<Table>();
            // Prefixes are compared case-insensitively in the current culture, so "Корпус" and
            // "корпус" count as the same prefix.
            var usedPrefixes = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            // IsEmpty also covers null, so null and empty sets write no sheets.
            foreach (SourceSet set in sets.Where(s => !IsEmpty(s)))
            {
                // A set with no name gets an empty prefix and so bare sheet names. A second
                // unnamed set becomes "~2".
                string prefix = TruncateSetPrefix(set.Name) ?? string.Empty;
                string unique = prefix;
                // Worked case: two sets whose names both start with "Корпус 1 се" truncate to that
                // same 11-character prefix. The second set's prefix is then contained, so with n =
                // 2 it becomes the first 9 characters plus "~2", giving "Корпус 1 ~2". A third
                // such set gets "~3". Each try cuts the untouched prefix, so the length stays
                // within the limit.
                for (int n = 2; usedPrefixes.Contains(unique); n++)
                {
                    string suffix = "~" + n.ToString(CultureInfo.InvariantCulture);
                    unique = prefix.Substring(0, Math.Max(0, prefix.Length - suffix.Length)) + suffix;
                }

                usedPrefixes.Add(unique);
                tables.AddRange(Tables(set, unique));
            }

            // If every set is empty, this throws before WriteXlsx, so no file is written.
            if (tables.Count == 0)
            {
                throw new InvalidOperationException("Все наборы источников пусты, выгружать нечего.");
            }

            TableWriter.WriteXlsx(tables, path);
        }

        private static IList<string> MatrixRowCells(MatrixRow row)
        {
            // Zero finish thickness is written as a blank cell by Num. The factor and the priority
            // are always written, even when zero.
            return new List<string>
            {
                row.Name, row.Purpose, Num(row.FinishMm), RoomKinds.Title(row.Kind),
                FactorCell(row.Factor),
                row.Priority.ToString(CultureInfo.CurrentCulture)
            };
        }

        private static IList<string> TypeRowCells(ApartmentTypeRow row)
        {
            return new List<string>
            {
                row.Name,
                row.LivingRooms < 0 ? string.Empty : row.LivingRooms.ToString(CultureInfo.CurrentCulture),
                Num(row.MinArea), Num(row.MaxArea), row.Contains, row.NotContains,
                row.Mezzanine == null ? string.Empty : (row.Mezzanine.Value ? "да" : "нет")
            };
        }

        /// <summary>
        /// Values within 1e-9 of zero become blank cells, and ParseDouble turns a blank back into
        /// the fallback of 0. Other values get at most four decimals in the current culture, so
        /// 12.34567 becomes "12,3457" where the decimal separator is a comma.
        /// </summary>
        private static string Num(double value) => Math.Abs(value) < 1e-9 ? string.Empty : value.ToString("0.####", CultureInfo.CurrentCulture);

        /// <summary>Коэффициент площади; в отличие от прочих чисел ноль выводится, а не оставляет ячейку пустой.</summary>
        private static string FactorCell(double value) => (value == 0.0 ? 0.0 : value).ToString("0.####", CultureInfo.CurrentCulture);

        /// <summary>Итог загрузки: сколько строк прочитано в каждый лист и что не разобралось.</summary>
        public class ImportResult
        {
            /// <summary>
            /// Each count is the number of named rows applied to the set. Rows that update an
            /// existing entry are counted too, and rows without a name are not.
            /// </summary>
            public int Matrix { get; set; }
            public int Types { get; set; }
            public int Floors { get; set; }

            /// <summary>Прочитана ли хоть одна строка.</summary>
            public bool Any => Matrix > 0 || Types > 0 || Floors > 0;

            public string Summary => $"Прочитано: помещений {Matrix}, типов {Types}, этажей {Floors}";

            /// <summary>
            /// One list is shared by all three table imports and collects the messages ReadRows
            /// produces.
            /// </summary>
            public List<string> Problems { get; } = new List<string>();
        }

        /// <summary>
        /// Replace clears the target list before applying rows, and Merge updates rows that match
        /// by key and appends the rest. Neither mode touches the list when its sheet could not be
        /// read.
        /// </summary>
        public enum ImportMode { Replace, Merge }

        /// <summary>Загрузка из книги в набор. Листы сопоставляются с таблицами по именам, строки — по колонкам
        /// из первой строки. Если шапка не совпала ни по одному имени, колонки берутся по порядку выгрузки —
        /// так книга без заголовков тоже разберётся.</summary>
        public static ImportResult Import(SourceSet set, string path, ImportMode mode)
        {
            var result = new ImportResult();
            // A null mapping makes ReadRows open the default sheet name and look for the columns
            // in header row 1.
            result.Matrix = ImportMatrix(set, path, mode, result.Problems, null);
            result.Types = ImportTypes(set, path, mode, result.Problems, null);
            result.Floors = ImportFloors(set, path, mode, result.Problems, null);
            // ReadRows does not report notes that contain "не найден", so this message is the only
            // report for a workbook that has none of the expected sheets.
            if (!result.Any && result.Problems.Count == 0)
            {
                result.Problems.Add("В книге нет ни одного листа с ожидаемым именем: «" +
                    MatrixSheet + "», «" + TypesSheet + "», «" + FloorsSheet + "».");
            }

            return result;
        }

        /// <summary>Наборы источников, выгруженные одной книгой в режиме <see cref="ExportAll"/>: по имени из
        /// префикса листов (<c>"Имя · Матрица помещений"</c>).</summary>
        public static List<string> DetectSetNames(string path)
        {
            var names = new List<string>();
            // The literal " · " here has to equal SetPrefixSeparator, or the sheets written by
            // ExportAll will not be found.
            string[] suffixes = { " · " + MatrixSheet, " · " + TypesSheet, " · " + FloorsSheet };
            foreach (string sheet in XlsxReader.SheetNames(path))
            {
                foreach (string suffix in suffixes)
                {
                    // The suffix must match exactly, case included. The break after the first
                    // match means each sheet yields at most one name.
                    if (!sheet.EndsWith(suffix, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // For example, "Корпус 1 ~2 · Типы квартир" gives "Корпус 1 ~2". Names are
                    // deduplicated case-insensitively, because each set usually has three sheets.
                    string name = sheet.Substring(0, sheet.Length - suffix.Length).Trim();
                    if (name.Length > 0 && !names.Contains(name, StringComparer.CurrentCultureIgnoreCase))
                    {
                        names.Add(name);
                    }

                    break;
                }
            }

            return names;
        }

        /// <summary>Загрузка одного набора из книги, выгруженной <see cref="ExportAll"/>: имена листов
        /// начинаются с имени набора.</summary>
        public static ImportResult ImportNamed(SourceSet set, string path, string setName, ImportMode mode)
        {
            // Only Sheet is set in each mapping, so ReadRows still finds the columns from row 1
            // and reads data from row 2. This method does not add the "no expected sheet" message
            // that Import adds.
            string Prefixed(string sheet) => setName + SetPrefixSeparator + sheet;

            var result = new ImportResult();
            result.Matrix = ImportMatrix(set, path, mode, result.Problems,
                new SourceImportMapping { Sheet = Prefixed(MatrixSheet) });
            result.Types = ImportTypes(set, path, mode, result.Problems,
                new SourceImportMapping { Sheet = Prefixed(TypesSheet) });
            result.Floors = ImportFloors(set, path, mode, result.Problems,
                new SourceImportMapping { Sheet = Prefixed(FloorsSheet) });
            return result;
        }

        /// <summary>Листы книги — для окна сопоставления.</summary>
        public static List<string> SheetNames(string path) => XlsxReader.SheetNames(path);

        /// <summary>Первые <paramref name="rowCount"/> непустых строк выбранного листа выбранными колонками, для контроля перед загрузкой.</summary>
        public static List<string> Preview(string path, string sheet, int startRow, IList<int> columns, int rowCount)
        {
            var rows = new List<string>();
            // A null result means the sheet could not be read; the note explaining why is ignored
            // here.
            Dictionary<(int Row, string Column), string> cells = XlsxReader.ReadSheet(path, sheet, out string _);
            if (cells == null)
            {
                return rows;
            }

            int lastRow = cells.Keys.Count == 0 ? 0 : cells.Keys.Max(k => k.Row);
            IList<int> use = columns ?? new List<int>();
            // A startRow below 1 is raised to 1. Blank rows are skipped and do not count toward
            // rowCount, and the column indexes are zero-based and turned into letters by Column.
            for (int row = Math.Max(1, startRow); row <= lastRow && rows.Count < rowCount; row++)
            {
                var parts = new List<string>();
                foreach (int column in use)
                {
                    parts.Add(cells.TryGetValue((row, Column(column)), out string text) ? text : string.Empty);
                }

                if (!parts.All(string.IsNullOrEmpty))
                {
                    rows.Add(string.Join("  |  ", parts));
                }
            }

            return rows;
        }

        /// <summary>Номер последней заполненной строки выбранного листа.</summary>
        public static int LastRow(string path, string sheet)
        {
            Dictionary<(int Row, string Column), string> cells = XlsxReader.ReadSheet(path, sheet, out string _);
            // This returns 0 both for a missing sheet and for an empty one.
            return cells == null || cells.Count == 0 ? 0 : cells.Keys.Max(k => k.Row);
        }

        /// <summary>Колонки, где в первой строке названия нужных заголовков; если ни один не найден — все
        /// по порядку: книга без шапки загружается так же.</summary>
        public static int[] GuessColumns(string path, string sheet, string[] headerNames)
        {
            Dictionary<(int Row, string Column), string> cells = XlsxReader.ReadSheet(path, sheet, out string _);
            if (cells == null)
            {
                // Without a readable sheet, columns are numbered in order, the same as
                // DetectColumns does when no header matches.
                return Enumerable.Range(0, headerNames.Length).ToArray();
            }

            return DetectColumns(cells, headerNames);
        }

        /// <summary>Буква колонки по ZERO-BASED индексу — в текстах окна колонки называются буквами, как в Excel.</summary>
        public static string ColumnLetters(int index) => Column(index);

        /// <summary>Данные источника: либо сопоставление из окна (лист, строка шапки и колонки), либо — если его нет —
        /// автоматический поиск листа и колонок.</summary>
        private static List<List<string>> ReadRows(string path, string defaultSheet, string[] headerNames, SourceImportMapping mapping, IList<string> problems)
        {
            // A mapping with a non-blank Sheet overrides the default name, even when its Columns
            // are not used.
            string sheet = mapping != null && !string.IsNullOrWhiteSpace(mapping.Sheet) ? mapping.Sheet : defaultSheet;
            Dictionary<(int Row, string Column), string> cells = XlsxReader.ReadSheet(path, sheet, out string note);
            if (cells == null)
            {
                // Notes about a missing sheet are dropped, so an absent sheet is not a problem.
                // Returning null tells the Import methods to leave their list unchanged.
                if (!string.IsNullOrEmpty(note) && note.IndexOf("не найден", StringComparison.CurrentCultureIgnoreCase) < 0)
                {
                    problems.Add($"«{sheet}»: {note}");
                }

                return null;
            }

            int lastRow = cells.Keys.Count == 0 ? 0 : cells.Keys.Max(k => k.Row);
            int firstData;
            int[] col;
            // The mapping's columns and start row are used only when it gives exactly one column
            // per header. In any other case the columns are detected automatically.
            if (mapping != null && mapping.Columns != null && mapping.Columns.Count == headerNames.Length)
            {
                firstData = Math.Max(1, mapping.StartRow);
                col = mapping.Columns.ToArray();
                // The empty list returned here is not null, so in Replace mode the caller still
                // clears its list.
                if (lastRow > 0 && firstData > lastRow)
                {
                    problems.Add($"«{sheet}»: заполненных строк меньше номера первой строки.");
                    return new List<List<string>>();
                }
            }
            else
            {
                // Row 1 is treated as the header row here, even when DetectColumns matched nothing
                // and fell back to columns in order.
                firstData = 2;
                col = DetectColumns(cells, headerNames);
            }

            var rows = new List<List<string>>();
            for (int row = firstData; row <= lastRow; row++)
            {
                var values = new List<string>();
                for (int i = 0; i < headerNames.Length; i++)
                {
                    // A negative column index means the field has no column, and its value is
                    // empty.
                    string letter = col[i] >= 0 ? Column(col[i]) : null;
                    // Every row has exactly headerNames.Length trimmed, non-null values, so the
                    // Import methods can index row[i] without checks.
                    values.Add(letter != null && cells.TryGetValue((row, letter), out string text) ? (text ?? string.Empty).Trim() : string.Empty);
                }

                // Rows with all cells empty are dropped, so gaps in the sheet are ignored.
                if (!values.All(string.IsNullOrEmpty))
                {
                    rows.Add(values);
                }
            }

            return rows;
        }

        /// <summary>
        /// Only row 1 is scanned. Each cell there is trimmed and compared with the trimmed header
        /// names, ignoring case, and the first cell found for a header keeps its column. Headers
        /// that no cell matches stay at -1 and read as empty values. For example, a row 1 holding
        /// only "Этаж" in column C gives [2, -1]. If nothing matches, the columns are numbered 0,
        /// 1, 2 and so on.
        /// </summary>
        private static int[] DetectColumns(Dictionary<(int Row, string Column), string> cells, string[] headerNames)
        {
            var col = new int[headerNames.Length];
            for (int i = 0; i < col.Length; i++)
            {
                col[i] = -1;
            }

            bool found = false;
            foreach (KeyValuePair<(int Row, string Column), string> cell in cells)
            {
                if (cell.Key.Row != 1)
                {
                    continue;
                }

                string title = (cell.Value ?? string.Empty).Trim();
                int index = Array.FindIndex(headerNames, h => string.Equals(h.Trim(), title, StringComparison.CurrentCultureIgnoreCase));
                if (index >= 0 && col[index] < 0)
                {
                    // One is subtracted so the index is zero-based, as Column expects.
                    col[index] = XlsxReader.ColToIndex(cell.Key.Column) - 1;
                    found = true;
                }
            }

            if (!found)
            {
                for (int i = 0; i < col.Length; i++)
                {
                    col[i] = i;
                }
            }

            return col;
        }

        /// <summary>
        /// Builds Excel column letters from a zero-based index as bijective base 26. Index 27 gives
        /// n = 28, so rem = 1 gives "B"; then n = 1 gives "A", and the result is "AB". A negative
        /// index gives an empty string.
        /// </summary>
        private static string Column(int index)
        {
            string letters = string.Empty;
            for (int n = index + 1; n > 0; n = (n - 1) / 26)
            {
                int rem = (n - 1) % 26;
                letters = (char)('A' + rem) + letters;
            }

            return letters;
        }

        // ----- разбор по таблицам -----

        /// <summary>Матрица помещений; возвращает число загруженных строк.</summary>
        public static int ImportMatrix(SourceSet set, string path, ImportMode mode, IList<string> problems, SourceImportMapping mapping)
        {
            List<List<string>> rows = ReadRows(path, MatrixSheet, MatrixHeader, mapping, problems);
            // A null result means the sheet was not read. The method returns before the Replace
            // branch, so the existing rows are kept.
            if (rows == null)
            {
                return 0;
            }

            if (mode == ImportMode.Replace)
            {
                set.Matrix.Clear();
            }

            int loaded = 0;
            foreach (List<string> row in rows)
            {
                // Rows without a name are skipped and not counted.
                if (string.IsNullOrWhiteSpace(row[0]))
                {
                    continue;
                }

                // The key is name plus purpose, ignoring case. Duplicates inside one sheet
                // therefore fold into one entry even in Replace mode: the later row overwrites the
                // earlier, and both are counted.
                MatrixRow existing = set.Matrix.FirstOrDefault(m => string.Equals(m.Name, row[0], StringComparison.CurrentCultureIgnoreCase)
                    && string.Equals(m.Purpose ?? string.Empty, row[1] ?? string.Empty, StringComparison.CurrentCultureIgnoreCase));
                if (existing == null)
                {
                    existing = new MatrixRow();
                    set.Matrix.Add(existing);
                }

                existing.Name = row[0];
                existing.Purpose = row[1];
                // A blank or unparsable cell gets a default: finish 0, factor 1.0 and priority
                // 100.
                existing.FinishMm = ParseDouble(row[2], 0);
                existing.Kind = RoomKinds.Parse(row[3]);
                // Коэффициент хранится округлённым до четырёх цифр — иначе ввод 0,3333 даёт 0,333299999999999,
                // и строка, выгрузив набор обратно в Excel, показывает число, которое никто не вводил.
                existing.Factor = Math.Round(ParseDouble(row[4], 1.0), 4, MidpointRounding.AwayFromZero);
                // The cast drops any fraction, so "12,7" becomes priority 12.
                existing.Priority = (int)ParseDouble(row[5], 100);
                loaded++;
            }

            return loaded;
        }

        /// <summary>Типы квартир; возвращает число загруженных строк.</summary>
        public static int ImportTypes(SourceSet set, string path, ImportMode mode, IList<string> problems, SourceImportMapping mapping)
        {
            List<List<string>> rows = ReadRows(path, TypesSheet, TypesHeader, mapping, problems);
            if (rows == null)
            {
                return 0;
            }

            if (mode == ImportMode.Replace)
            {
                set.Types.Clear();
            }

            int loaded = 0;
            foreach (List<string> row in rows)
            {
                if (string.IsNullOrWhiteSpace(row[0]))
                {
                    continue;
                }

                // Types are matched by name alone, ignoring case, so a later row with the same
                // name overwrites an earlier one.
                ApartmentTypeRow existing = set.Types.FirstOrDefault(t => string.Equals(t.Name, row[0], StringComparison.CurrentCultureIgnoreCase));
                if (existing == null)
                {
                    existing = new ApartmentTypeRow();
                    set.Types.Add(existing);
                }

                existing.Name = row[0];
                // Both blank and unparsable text give -1, meaning not set. "2,9" gives 2.
                existing.LivingRooms = string.IsNullOrWhiteSpace(row[1]) ? -1 : (int)ParseDouble(row[1], -1);
                existing.MinArea = ParseDouble(row[2], 0);
                existing.MaxArea = ParseDouble(row[3], 0);
                existing.Contains = row[4];
                existing.NotContains = row[5];
                // Text that ParseBool does not recognise gives null, which is written back as a
                // blank cell.
                existing.Mezzanine = ParseBool(row[6]);
                loaded++;
            }

            return loaded;
        }

        /// <summary>Типовые этажи; возвращает число загруженных строк.</summary>
        public static int ImportFloors(SourceSet set, string path, ImportMode mode, IList<string> problems, SourceImportMapping mapping)
        {
            List<List<string>> rows = ReadRows(path, FloorsSheet, FloorsHeader, mapping, problems);
            if (rows == null)
            {
                return 0;
            }

            if (mode == ImportMode.Replace)
            {
                set.Floors.Clear();
            }

            int loaded = 0;
            foreach (List<string> row in rows)
            {
                if (string.IsNullOrWhiteSpace(row[0]))
                {
                    continue;
                }

                // Floors are matched by Level, ignoring case. Typical is kept as raw text.
                TypicalFloorRow existing = set.Floors.FirstOrDefault(f => string.Equals(f.Level, row[0], StringComparison.CurrentCultureIgnoreCase));
                if (existing == null)
                {
                    existing = new TypicalFloorRow();
                    set.Floors.Add(existing);
                }

                existing.Level = row[0];
                existing.Typical = row[1];
                loaded++;
            }

            return loaded;
        }

        /// <summary>Число из табличной ячейки — принимает и запятую, и точку, пробелы между разрядами отбрасываются.</summary>
        private static double ParseDouble(string text, double fallback)
        {
            // Parsing is tried three ways: with the current culture, then with the invariant
            // culture, then with commas replaced by points. NumberStyles.Float does not allow
            // thousands separators. So where the current culture uses a comma, "2.5" is read by
            // the second try, and where it uses a point, "2,5" is read only by the third.
            if (string.IsNullOrWhiteSpace(text))
            {
                return fallback;
            }

            // Ordinary and non-breaking spaces are removed, so "1 234,5" becomes "1234,5" before
            // parsing.
            string clean = text.Trim().Replace(" ", string.Empty).Replace("\u00A0", string.Empty);
            if (double.TryParse(clean, NumberStyles.Float, CultureInfo.CurrentCulture, out double value))
            {
                return value;
            }

            if (double.TryParse(clean, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }

            if (double.TryParse(clean.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }

            return fallback;
        }

        /// <summary>
        /// Matching ignores case through ToLowerInvariant. Anything other than the listed tokens
        /// gives null, the same as a blank cell.
        /// </summary>
        private static bool? ParseBool(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            string v = text.Trim().ToLowerInvariant();
            if (v == "да" || v == "1" || v == "true" || v == "+")
            {
                return true;
            }

            if (v == "нет" || v == "0" || v == "false" || v == "-")
            {
                return false;
            }

            return null;
        }
    }
}
