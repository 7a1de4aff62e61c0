using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlraDex.Core.Xlsx;

namespace AlraDex.ModelExport.Services
{
    /// <summary>
    /// Матрица сопоставления категорий с параметрами из XLSX: строка заголовков,
    /// столбец подписей, отметки на пересечениях. Положение матрицы уточняется
    /// перебором углов листа, ориентация выбирается по известным категориям.
    /// </summary>
    public class ParameterMatrix
    {
        /// <summary>Сколько строк и столбцов перебирать в поисках угла матрицы.</summary>
        private const int CornerRows = 60;
        /// <summary>
        /// The search covers only the first 60 row keys and 40 column keys present on the sheet, in
        /// sorted order, so a matrix placed further in is found only through the starting corner.
        /// </summary>
        private const int CornerCols = 40;

        /// <summary>Категории в колонке подписей, параметры в строке заголовков.</summary>
        public List<Requirement> Direct { get; private set; }
        /// <summary>Та же матрица, прочитанная транспонированно.</summary>
        public List<Requirement> Swapped { get; private set; }
        /// <summary>Пояснение для протокола: где нашлась матрица и сколько в ней отметок.</summary>
        public string Note { get; private set; }
        /// <summary>Причина отказа: файл не прочитан, лист пуст, матрица не содержит отметок.</summary>
        public string Error { get; private set; }
        /// <summary>
        /// Ok is true only after a successful Load that found at least one mark.
        /// </summary>
        public bool Ok { get { return Direct != null && Direct.Count > 0; } }

        /// <summary>Где в итоге нашлась матрица.</summary>
        public int HeaderRow { get; private set; }
        public string LabelColumn { get; private set; }
        /// <summary>Прочитанные ячейки целиком.</summary>
        public Dictionary<ValueTuple<int, string>, string> Cells { get; private set; }

        public class Requirement
        {
            public string Category;
            public string Parameter;
        }

        /// <summary>
        /// Читает матрицу из XLSX. Лист — по имени, иначе первый. Строка заголовков и
        /// столбец подписей — начальные, затем уточняются перебором.
        /// </summary>
        public static ParameterMatrix Load(string path, string sheetName, string labelColumn, int headerRow)
        {
            var m = new ParameterMatrix();
            var cells = XlsxReader.ReadSheet(path, sheetName, out var readError);
            // A null cell map means the workbook could not be read; an empty map means the sheet
            // was read but has no cells, and Cells is still set in that case.
            if (cells == null) { m.Error = readError ?? "книга не прочитана"; return m; }
            m.Cells = cells;
            if (cells.Count == 0) { m.Error = "лист пуст"; return m; }

            // Row numbers start at 1, so 0 or a negative number becomes 1.
            int row = Math.Max(1, headerRow);
            var col = (labelColumn ?? "A").Trim().ToUpperInvariant();
            if (col.Length == 0) col = "A";

            var byRow = cells.GroupBy(k => k.Key.Item1)
                .ToDictionary(g => g.Key, g => g.Select(c => ValueTuple.Create(XlsxReader.ColToIndex(c.Key.Item2), c.Value)).ToList());
            var byCol = cells.GroupBy(k => k.Key.Item2)
                .ToDictionary(g => g.Key, g => g.Select(c => ValueTuple.Create(c.Key.Item1, c.Value)).ToList());

            // Перебор углов: берётся тот, где заголовки и подписи больше всего похожи на имена.
            var score = Score(byRow, byCol, row, col);
            foreach (var r in byRow.Keys.OrderBy(k => k).Take(CornerRows))
                foreach (var c in byCol.Keys.OrderBy(XlsxReader.ColToIndex).Take(CornerCols))
                {
                    var s = Score(byRow, byCol, r, c);
                    // Candidates are visited in order, and because Better needs a strict gain, the
                    // earliest of equally scored corners is kept.
                    if (s.Better(score)) { score = s; row = r; col = c; }
                }

            m.HeaderRow = row;
            m.LabelColumn = col;

            int colIdx = XlsxReader.ColToIndex(col);
            // Headers are the cells to the right of the label column in the header row; labels are
            // the cells below the header row in the label column.
            var categories = cells.Where(c => c.Key.Item1 == row && XlsxReader.ColToIndex(c.Key.Item2) > colIdx)
                .ToDictionary(c => c.Key.Item2, c => c.Value);
            var parameters = cells.Where(c => c.Key.Item2 == col && c.Key.Item1 > row)
                .ToDictionary(c => c.Key.Item1, c => c.Value);
            if (categories.Count == 0 || parameters.Count == 0)
            {
                m.Error = "матрица пуста (проверьте лист, колонку подписей и строку заголовков)";
                return m;
            }

            var direct = new List<Requirement>();
            var swapped = new List<Requirement>();
            foreach (var r in parameters)
                foreach (var c in categories)
                {
                    // Any cell present at an intersection counts as a mark, whatever its value.
                    if (!cells.ContainsKey(new ValueTuple<int, string>(r.Key, c.Key))) continue;
                    // Each mark yields one requirement in both orientations, so Direct and Swapped
                    // always have the same length.
                    direct.Add(new Requirement { Category = r.Value, Parameter = c.Value });
                    swapped.Add(new Requirement { Category = c.Value, Parameter = r.Value });
                }
            if (direct.Count == 0) { m.Error = "в матрице нет ни одной отметки"; return m; }

            m.Direct = direct;
            m.Swapped = swapped;
            m.Note = string.Format(CultureInfo.InvariantCulture, "лист «{0}», заголовки в строке {1}, подписи в колонке {2}, отметок: {3}",
                string.IsNullOrWhiteSpace(sheetName) ? "первый" : sheetName.Trim(), row, col, direct.Count);
            return m;
        }

        /// <summary>
        /// Выбирает ориентацию матрицы: ту, что покрывает больше известных категорий.
        /// При равенстве — прямая.
        /// </summary>
        public List<Requirement> Choose(ICollection<string> knownCategories, out string how)
        {
            var known = new HashSet<string>(knownCategories ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            // A null list scores -1, so the other orientation wins whenever it exists.
            int Hits(List<Requirement> m) => m == null ? -1 : m.Select(r => (r.Category ?? string.Empty).Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase).Count(known.Contains);

            // Swapped is chosen only when it recognises strictly more distinct categories; a tie,
            // including 0 against 0, keeps Direct.
            if (Hits(Swapped) > Hits(Direct))
            {
                how = "категории в строке заголовков, параметры в колонке подписей; категорий распознано: " + Hits(Swapped);
                return Swapped;
            }
            how = "категории в колонке подписей, параметры в строке заголовков; категорий распознано: " + Hits(Direct);
            return Direct;
        }

        /// <summary>
        /// Оценка угла матрицы: доля заголовков и подписей, не похожих на отметки, и их число.
        /// Без заголовков или подписей — нулевая оценка.
        /// </summary>
        private static CornerScore Score(Dictionary<int, List<ValueTuple<int, string>>> byRow,
            Dictionary<string, List<ValueTuple<int, string>>> byCol, int row, string col)
        {
            int colIdx = XlsxReader.ColToIndex(col);
            var heads = byRow.TryGetValue(row, out var rs)
                ? rs.Where(c => c.Item1 > colIdx).Select(c => c.Item2).ToList() : new List<string>();
            var labels = byCol.TryGetValue(col, out var cs)
                ? cs.Where(c => c.Item1 > row).Select(c => c.Item2).ToList() : new List<string>();
            // With no headers or no labels the score is zero, which any real corner beats.
            if (heads.Count == 0 || labels.Count == 0) return default(CornerScore);
            // Share runs from 0 to 2, one part each from headers and labels. For example, 3 of 4
            // name-like headers and 5 of 5 name-like labels give 1.75.
            return new CornerScore { Share = Density(heads) + Density(labels), Count = heads.Count + labels.Count };
        }

        private struct CornerScore
        {
            public double Share;
            public int Count;
            /// <summary>
            /// The 1e-9 tolerance keeps rounding noise in Share from deciding the winner, and the
            /// higher cell count decides genuine ties.
            /// </summary>
            public bool Better(CornerScore other) =>
                Share > other.Share + 1e-9 || (Math.Abs(Share - other.Share) <= 1e-9 && Count > other.Count);
        }

        /// <summary>
        /// Похоже ли значение на отметку, а не на имя: пустое, не длиннее двух символов или число.
        /// </summary>
        public static bool IsMark(string value)
        {
            var s = (value ?? string.Empty).Trim();
            if (s.Length == 0) return true;
            // Codes of one or two characters, such as "x" or "+", count as marks.
            if (s.Length <= 2) return true;
            // Numbers are parsed in the invariant culture, so "1,5" is not a number but is still
            // treated as a mark because of its length.
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out _);
        }

        internal static double Density(List<string> values)
        {
            // The result is the share of name-like values, from 0 to 1. An empty list would divide
            // by zero, which Score avoids by checking for empty lists first.
            return values.Count(v => !IsMark(v)) / (double)values.Count;
        }
    }
}
