namespace App.Pending
{
    /// <summary>
    /// Represents a single cell with its text/value and formatting metadata.
    /// </summary>
    public sealed class Cell
    {
        public string Text = string.Empty;
        public string RawValue = string.Empty;
        /// <summary>
        /// Number defaults to 0, so check IsNumber to tell a numeric zero from no number.
        /// </summary>
        public double Number;
        public bool IsNumber;
        public bool IsFormula;
        public int Row;
        public int Col;
        public CellStyle Style = CellStyle.Default;
    }
}
