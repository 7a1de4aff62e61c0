// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `schedule.GetTableData().GetSectionData(SectionType.Body)` gives a section that
// `SetCellText(row, column, text)` grows to fit; `MergeCells(new TableMergedCell(top, left, bottom, right))`
// and `SetCellStyle(row, column, new TableCellStyle { ... })` keep what they are given.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum SectionType
    {
        Header,
        Body,
        Footer,
    }

    public enum HorizontalAlignmentStyle
    {
        Left,
        Center,
        Right,
    }

    /// <summary>The sections of a schedule's table.</summary>
    public class TableData
    {
        private readonly Dictionary<SectionType, TableSectionData> _sections = new Dictionary<SectionType, TableSectionData>();

        public TableSectionData GetSectionData(SectionType sectionType)
        {
            if (!_sections.TryGetValue(sectionType, out TableSectionData section))
            {
                section = new TableSectionData();
                _sections[sectionType] = section;
            }

            return section;
        }
    }

    /// <summary>One section: its cells' texts, merges and styles, numbered from 0.</summary>
    public partial class TableSectionData
    {
        private readonly Dictionary<(int, int), string> _texts = new Dictionary<(int, int), string>();
        private readonly Dictionary<(int, int), TableCellStyle> _styles = new Dictionary<(int, int), TableCellStyle>();
        private readonly List<TableMergedCell> _merges = new List<TableMergedCell>();

        public int NumberOfRows { get; private set; }

        public int NumberOfColumns { get; private set; }

        public int FirstRowNumber => 0;

        public int LastRowNumber => NumberOfRows - 1;

        public int FirstColumnNumber => 0;

        public int LastColumnNumber => NumberOfColumns - 1;

        public void SetCellText(int row, int column, string text)
        {
            NumberOfRows = System.Math.Max(NumberOfRows, row + 1);
            NumberOfColumns = System.Math.Max(NumberOfColumns, column + 1);
            _texts[(row, column)] = text;
        }

        public string GetCellText(int row, int column)
        {
            return _texts.TryGetValue((row, column), out string text) ? text : string.Empty;
        }

        public void MergeCells(TableMergedCell mergedCell) => _merges.Add(mergedCell);

        /// <summary>The merge that holds the cell, or the cell alone.</summary>
        public TableMergedCell GetMergedCell(int row, int column)
        {
            return _merges.LastOrDefault(m => m.Top <= row && row <= m.Bottom && m.Left <= column && column <= m.Right)
                   ?? new TableMergedCell(row, column, row, column);
        }

        public void SetCellStyle(int row, int column, TableCellStyle style) => _styles[(row, column)] = style;

        public TableCellStyle GetTableCellStyle(int row, int column)
        {
            return _styles.TryGetValue((row, column), out TableCellStyle style) ? style : new TableCellStyle();
        }
    }

    public class TableMergedCell
    {
        public TableMergedCell(int top, int left, int bottom, int right)
        {
            Top = top;
            Left = left;
            Bottom = bottom;
            Right = right;
        }

        public int Top { get; set; }

        public int Left { get; set; }

        public int Bottom { get; set; }

        public int Right { get; set; }
    }

    public partial class TableCellStyle
    {
        public bool IsFontBold { get; set; }

        public bool IsFontItalic { get; set; }

        public bool IsFontUnderline { get; set; }

        public Color BackgroundColor { get; set; } = new Color(255, 255, 255);

        public HorizontalAlignmentStyle FontHorizontalAlignment { get; set; }
    }
}
