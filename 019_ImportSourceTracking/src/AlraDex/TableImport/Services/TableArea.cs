using System;
using System.Collections.Generic;
using AlraDex.Core.Xlsx;
using AlraDex.TableImport.Models;

namespace AlraDex.TableImport.Services
{
    /// <summary>Область переноса: диапазон ячеек Excel.</summary>
    public sealed class TableArea
    {
        // 0-based, включая границы
        public int RowFrom, RowTo, ColFrom, ColTo;

        /// <summary>
        /// A reversed range gives 0 rather than a negative count, so IsEmpty becomes true.
        /// </summary>
        public int Rows { get { return Math.Max(0, RowTo - RowFrom + 1); } }
        public int Cols { get { return Math.Max(0, ColTo - ColFrom + 1); } }
        public bool IsEmpty { get { return Rows == 0 || Cols == 0; } }

        /// <summary>Строки области, не скрытые в Excel, порядок сохранён. Скрытые строки в таблицу не попадают.</summary>
        public List<int> VisibleRows(XlsxSheet sheet)
        {
            var rows = new List<int>();
            // A null sheet gives an empty list, which Build treats as nothing to transfer.
            if (sheet == null) return rows;
            for (int r = RowFrom; r <= RowTo; r++)
                if (!sheet.IsRowHidden(r)) rows.Add(r);
            return rows;
        }

        /// <summary> Колонки области, не скрытые в Excel, порядок сохранён. Скрытые колонки в таблицу не попадают.</summary>
        public List<int> VisibleCols(XlsxSheet sheet)
        {
            var cols = new List<int>();
            if (sheet == null) return cols;
            for (int c = ColFrom; c <= ColTo; c++)
                if (!sheet.IsColumnHidden(c)) cols.Add(c);
            return cols;
        }

        public override string ToString()
        {
            return XlsxRange.Format(RowFrom, ColFrom, RowTo, ColTo);
        }

        /// <summary>
        /// Естественный размер области на листе в миллиметрах: сумма ширин колонок и высот строк без учёта объединений. Скрытые в Excel строки и колонки не участвуют.
        /// </summary>
        public void NaturalSizeMm(XlsxSheet sheet, out double widthMm, out double heightMm)
        {
            widthMm = 0;
            heightMm = 0;
            if (sheet == null) return;

            foreach (int c in VisibleCols(sheet))
                widthMm += XlsxUnits.ColumnWidthMm(sheet.ColumnWidth(c));
            foreach (int r in VisibleRows(sheet))
                heightMm += XlsxUnits.RowHeightMm(sheet.RowHeight(r));
        }

        /// <summary>
        /// Насколько нужно ужать таблицу, чтобы её ширина не превысила целевую.
        /// Возвращает 1, если таблица и так помещается, иначе — коэффициент меньше 1, но не меньше 0.1.
        /// </summary>
        public double FitFactor(XlsxSheet sheet, double targetWidthMm)
        {
            double w, h;
            NaturalSizeMm(sheet, out w, out h);
            // A zero-width table or a target of zero or less means no scaling is applied.
            if (w <= 0 || targetWidthMm <= 0) return 1;

            // Example: 300 mm of natural width into a 180 mm target gives 0.6. A 20 mm target
            // would give 0.067, which is raised to 0.1.
            double f = targetWidthMm / w;
            if (f > 1) f = 1;          // выше естественного размера таблица не растягивается
            if (f < 0.1) f = 0.1;      // не схлопываем в точку
            return f;
        }

        /// <summary>
        /// Определяет область переноса по настройкам: область печати, заданный диапазон
        /// или, по умолчанию, использованный диапазон листа.
        /// </summary>
        public static TableArea Resolve(XlsxSheet sheet, ImportSettings s, out string error)
        {
            error = null;
            if (sheet == null)
            {
                error = "лист не прочитан";
                return null;
            }

            string input;
            switch (s.Area)
            {
                case ImportArea.PrintArea:
                    input = sheet.PrintArea;
                    if (string.IsNullOrWhiteSpace(input))
                    {
                        error = "у листа «" + sheet.Name + "» не задана область печати";
                        return null;
                    }
                    break;

                case ImportArea.Custom:
                    input = s.Range;
                    if (string.IsNullOrWhiteSpace(input))
                    {
                        error = "не указан диапазон ячеек";
                        return null;
                    }
                    break;

                default: // UsedRange
                    input = sheet.UsedRangeRef;
                    if (string.IsNullOrWhiteSpace(input))
                    {
                        error = "лист «" + sheet.Name + "» пуст";
                        return null;
                    }
                    break;
            }

            int r1, c1, r2, c2;
            if (!XlsxRange.TryParse(input, out r1, out c1, out r2, out c2))
            {
                error = "не понят диапазон «" + input + "» (ожидается вид A1:F20)";
                return null;
            }

            // Rows and columns are 0-based and include both ends.
            var area = new TableArea { RowFrom = r1, ColFrom = c1, RowTo = r2, ColTo = c2 };
            if (area.IsEmpty)
            {
                error = "в указанном диапазоне нет ячеек";
                return null;
            }
            return area;
        }

        /// <summary>
        /// Объединения листа, попадающие в область, обрезанные по ней и переведённые
        /// в индексы видимых строк и колонок.
        /// </summary>
        public List<XlsxMerge> MergesInside(XlsxSheet sheet)
        {
            var result = new List<XlsxMerge>();
            if (sheet == null) return result;

            // индексы пересчитываются с учётом скрытых строк и колонок, иначе
            // объединения попадали бы в чужие ячейки
            var visibleRows = VisibleRows(sheet);
            var visibleCols = VisibleCols(sheet);

            // Each sheet merge is clipped to the area, then moved to visible positions. Example:
            // with row 3 hidden, a merge over rows 2 to 4 becomes positions 0 to 1 when the area
            // starts at row 2.
            foreach (var m in sheet.Merges)
            {
                int r1 = Math.Max(m.RowFrom, RowFrom), r2 = Math.Min(m.RowTo, RowTo);
                int c1 = Math.Max(m.ColFrom, ColFrom), c2 = Math.Min(m.ColTo, ColTo);
                if (r1 > r2 || c1 > c2) continue;

                // диапазон целиком из скрытых строк или колонок, объединять нечего
                int placedRowFrom, placedRowTo, placedColFrom, placedColTo;
                if (!TryCompressedRange(visibleRows, r1, r2, out placedRowFrom, out placedRowTo)) continue;
                if (!TryCompressedRange(visibleCols, c1, c2, out placedColFrom, out placedColTo)) continue;

                // одиночная ячейка не объединение
                if (placedRowFrom == placedRowTo && placedColFrom == placedColTo) continue;

                result.Add(new XlsxMerge
                {
                    RowFrom = placedRowFrom,
                    RowTo = placedRowTo,
                    ColFrom = placedColFrom,
                    ColTo = placedColTo
                });
            }
            return result;
        }

        /// <summary>
        /// Индексы [first, last] в списке видимых индексов для диапазона [from, to]:
        /// первый видимый не раньше from, последний видимый не позже to. Если в диапазон
        /// не попал ни один видимый индекс, возвращает false.
        /// </summary>
        private static bool TryCompressedRange(List<int> visible, int from, int to, out int first, out int last)
        {
            int lo = LowerBound(visible, from);
            // No visible index falls within [from, to], so the whole range is hidden.
            if (lo >= visible.Count || visible[lo] > to) { first = last = -1; return false; }
            // The last visible index not greater than to is one step before the first index that
            // reaches to + 1.
            last = LowerBound(visible, to + 1) - 1;
            first = lo;
            return true;
        }

        /// <summary>
        /// Index of the first element not less than value, or Count if every element is smaller;
        /// the list must be in ascending order.
        /// </summary>
        private static int LowerBound(List<int> sorted, int value)
        {
            int lo = 0, hi = sorted.Count;
            while (lo < hi)
            {
                int mid = lo + (hi - lo) / 2;
                if (sorted[mid] < value) lo = mid + 1;
                else hi = mid;
            }
            return lo;
        }
    }
}
