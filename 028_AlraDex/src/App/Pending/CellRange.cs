namespace App.Pending
{
    /// <summary>
    /// Represents a rectangular range of cells in a sheet.
    /// </summary>
    public sealed class CellRange
    {
        public int RowFrom, RowTo, ColFrom, ColTo;
        /// <summary>
        /// Both bounds are inclusive, so RowFrom 2 to RowTo 4 covers three rows; reversed bounds
        /// contain nothing.
        /// </summary>
        public bool Contains(int row, int col) => row >= RowFrom && row <= RowTo && col >= ColFrom && col <= ColTo;
        public bool IsTopLeft(int row, int col) => row == RowFrom && col == ColFrom;
        public override string ToString() => AlraDex.Core.Xlsx.XlsxRange.Format(RowFrom, ColFrom, RowTo, ColTo);
    }
}
