/*
 * In-memory model of a parsed workbook: RGB colors, combined cell styles, cells, merges, defined
 * names, sheets, and helpers for A1 references. A sheet stores its cells in a dictionary under a
 * packed row/column key made by Key. Its lookups return null, empty text or the shared default
 * style for absent cells, and default widths or heights where none are stored. XlsxRange converts
 * between column letters and 1-based indices and parses and formats ranges; merges and the used
 * range use it to print their references.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AlraDex.Core.Xlsx
{
    /// <summary>
    /// Цвет в форме OOXML: либо не задан ("автоматический"/"нет заливки"), либо RGB.
    /// Тема и индексированные палитры Excel сюда не входят — минимум.
    /// </summary>
    public struct XlsxColor : IEquatable<XlsxColor>
    {
        /// <summary>
        /// False means "no color". The default struct, which is Empty, has HasValue false and all
        /// channels zero. Equals also compares the channels, so FromRgb(0,0,0) is not equal to
        /// Empty.
        /// </summary>
        public bool HasValue;
        public byte R, G, B;

        public static XlsxColor FromRgb(byte r, byte g, byte b)
        {
            return new XlsxColor { HasValue = true, R = r, G = g, B = b };
        }

        public static readonly XlsxColor Empty = new XlsxColor();

        public bool IsWhite
        {
            // HasValue is checked first, so Empty is neither white nor black.
            get { return HasValue && R == 255 && G == 255 && B == 255; }
        }

        public bool IsBlack
        {
            get { return HasValue && R == 0 && G == 0 && B == 0; }
        }

        public bool Equals(XlsxColor other)
        {
            return HasValue == other.HasValue && R == other.R && G == other.G && B == other.B;
        }

        public override bool Equals(object obj)
        {
            return obj is XlsxColor && Equals((XlsxColor)obj);
        }

        public override int GetHashCode()
        {
            // An unset color hashes to -1, and a set color packs into 24 bits. For example
            // (255,128,0) gives 0xFF8000 = 16744448. A packed value is never negative, so it never
            // collides with -1.
            if (!HasValue)
            {
                return -1;
            }
            long h = ((long)R << 16) | ((long)G << 8) | B;
            return (int)h;
        }

        public override string ToString()
        {
            // The "r,g,b" form is embedded in FontKey, so two equal colors always produce the same
            // key text.
            return HasValue ? R + "," + G + "," + B : "нет";
        }
    }

    /// <summary>
    /// Combined cell format (font + fill + border + alignment + number format), the
    /// merged result of the cell's xf → cellXfs → fonts / fills / borders chain.
    /// Created once per cell at parse time so the renderer can reuse the objects.
    /// </summary>
    public sealed class XlsxCellStyle
    {
        /// <summary>
        /// Every XlsxCell starts with this one instance, and StyleAt returns it for absent cells.
        /// Changing its fields therefore changes the look of every cell without its own style.
        /// </summary>
        public static readonly XlsxCellStyle Default = new XlsxCellStyle();

        public string FontName = "Calibri";
        public double FontSizePt = 11d;
        public bool Bold, Italic, Underline, Strike;
        public XlsxColor TextColor;
        public XlsxColor Fill;

        public XlsxBorderStyle BorderLeft, BorderRight, BorderTop, BorderBottom;
        public XlsxColor BorderLeftColor, BorderRightColor, BorderTopColor, BorderBottomColor;

        public string NumberFormat = "General";
        public XlsxHAlign HAlign;
        public XlsxVAlign VAlign;
        public bool WrapText;
        public int TextRotation; // 0 = horizontal; OOXML degrees

        public XlsxCellStyle Clone()
        {
            // Every field is a value type or a string, so the shallow copy can be edited without
            // touching the source style, for example when deriving from Default.
            return (XlsxCellStyle)MemberwiseClone();
        }

        /// <summary>Identifies the font for drawing so identical-font runs batch.</summary>
        public string FontKey
        {
            get
            {
                // Example: Calibri at 11 pt, bold, black gives "Calibri|11|b||0,0,0". The "0.##"
                // format prints 10.5 as "10.5" and 11 as "11", using invariant culture so the key
                // does not depend on the locale.
                return FontName + "|" + FontSizePt.ToString("0.##", CultureInfo.InvariantCulture)
                    + "|" + (Bold ? "b" : "") + (Italic ? "i" : "") + (Underline ? "u" : "")
                    + "|" + TextColor;
            }
        }
    }

    public sealed class XlsxCell
    {
        public int Row, Col;
        public string RawValue = string.Empty; // unformatted: shared string, number, formula
        public string Text = string.Empty;     // formatted display text
        public double Number;
        public bool IsNumber;
        public bool IsFormula;
        /// <summary>
        /// Points at the shared XlsxCellStyle.Default until a style is assigned.
        /// </summary>
        public XlsxCellStyle Style = XlsxCellStyle.Default;
    }

    public sealed class XlsxMerge
    {
        /// <summary>
        /// Both bounds are inclusive, as Contains shows.
        /// </summary>
        public int RowFrom, RowTo, ColFrom, ColTo;

        public bool Contains(int row, int col)
        {
            return row >= RowFrom && row <= RowTo && col >= ColFrom && col <= ColTo;
        }

        public bool IsAnchor(int row, int col)
        {
            // Only the top-left cell is the anchor. For a merge B2:D4, that is (2,2); every other
            // covered cell returns false.
            return row == RowFrom && col == ColFrom;
        }

        /// <summary>
        /// Example: RowFrom 2, ColFrom 2, RowTo 4, ColTo 4 prints "B2:D4".
        /// </summary>
        public override string ToString() => XlsxRange.Format(RowFrom, ColFrom, RowTo, ColTo);
    }

    /// <summary>
    /// A workbook's <c>definedName</c>.
    /// </summary>
    public sealed class XlsxDefinedRange
    {
        public string Name = string.Empty;
        public string SheetName = string.Empty; // empty for a workbook-level (global) name

        /// <summary>
        /// The local part as written in the definition, A1:B5 form.
        /// </summary>
        public string Ref = string.Empty;

        public override string ToString() => Name + ": " + Ref;
    }

    public sealed class XlsxWorkbookInfo
    {
        public List<string> SheetNames = new List<string>();
        public List<XlsxDefinedRange> DefinedRanges = new List<XlsxDefinedRange>();

        public List<XlsxDefinedRange> RangesOf(string sheetName)
        {
            // The sheet name is matched case-insensitively. Passing string.Empty returns the
            // workbook-level names, because those carry an empty SheetName. The result is a new
            // list sorted by name in the current culture, ignoring case.
            return DefinedRanges
                .Where(d => string.Equals(d.SheetName, sheetName, StringComparison.OrdinalIgnoreCase))
                .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
    }

    public sealed class XlsxSheet
    {
        public string Name = string.Empty;
        public int FirstRow = 1, FirstCol = 1; // start of the used range (1-based)
        /// <summary>
        /// These default to 0, so a sheet with no used range has LastRow &lt; FirstRow and
        /// UsedRangeRef returns an empty string.
        /// </summary>
        public int LastRow, LastCol;

        /// <summary>
        /// Cells are keyed by Key(row, col); GetCell goes through the same function.
        /// </summary>
        public Dictionary<long, XlsxCell> Cells = new Dictionary<long, XlsxCell>();
        public List<XlsxMerge> Merges = new List<XlsxMerge>();

        public Dictionary<int, double> ColumnWidthChars = new Dictionary<int, double>();
        public Dictionary<int, double> RowHeightPt = new Dictionary<int, double>();
        public double DefaultColumnWidthChars = 9.140625; // Excel default standard width
        public double DefaultRowHeightPt = 15d;           // Excel default height (11 pt font)
        public HashSet<int> HiddenColumns = new HashSet<int>();
        public HashSet<int> HiddenRows = new HashSet<int>();

        public string PrintArea;

        public bool IsColumnHidden(int col) => HiddenColumns.Contains(col);
        public bool IsRowHidden(int row) => HiddenRows.Contains(row);

        public static long Key(int row, int col)
        {
            // The row goes above bit 20 and the column into the low 20 bits. For example (3,5)
            // gives 3·1048576 + 5 = 3145733. A column up to 1048575 stays clear of the row bits.
            return ((long)row << 20) | (uint)col;
        }

        public XlsxCell GetCell(int row, int col)
        {
            XlsxCell cell;
            // A missing key yields null. TextAt and StyleAt turn that into an empty string and the
            // default style.
            return Cells.TryGetValue(Key(row, col), out cell) ? cell : null;
        }

        public string TextAt(int row, int col)
        {
            XlsxCell cell = GetCell(row, col);
            return cell == null ? string.Empty : cell.Text;
        }

        public XlsxCellStyle StyleAt(int row, int col)
        {
            XlsxCell cell = GetCell(row, col);
            return cell == null ? XlsxCellStyle.Default : cell.Style;
        }

        public double ColumnWidth(int col)
        {
            double width;
            // A width that is missing, zero or negative falls back to DefaultColumnWidthChars;
            // RowHeight applies the same rule.
            return ColumnWidthChars.TryGetValue(col, out width) && width > 0
                ? width
                : DefaultColumnWidthChars;
        }

        public double RowHeight(int row)
        {
            double height;
            return RowHeightPt.TryGetValue(row, out height) && height > 0
                ? height
                : DefaultRowHeightPt;
        }

        public XlsxMerge MergeAt(int row, int col)
        {
            // This is a linear scan returning the first merge that covers the cell anywhere, not
            // just at its anchor. Its cost grows with the number of merges.
            for (int i = 0; i < Merges.Count; i++)
            {
                if (Merges[i].Contains(row, col))
                {
                    return Merges[i];
                }
            }
            return null;
        }

        public string UsedRangeRef
        {
            get
            {
                if (LastRow < FirstRow || LastCol < FirstCol)
                {
                    return string.Empty;
                }
                return XlsxRange.Format(FirstRow, FirstCol, LastRow, LastCol);
            }
        }
    }

    /// <summary>Helpers for A1-style references and ranges (1-based coordinates).</summary>
    public static class XlsxRange
    {
        public static int ColToIndex(string col)
        {
            // A null or empty string, or any character outside A–Z after upper-casing, returns 0.
            // Valid columns start at 1, so 0 serves as the failure value.
            if (string.IsNullOrEmpty(col))
            {
                return 0;
            }
            int result = 0;
            string upper = col.ToUpperInvariant();
            for (int i = 0; i < upper.Length; i++)
            {
                char ch = upper[i];
                if (ch < 'A' || ch > 'Z')
                {
                    return 0;
                }
                // This is base 26 with digits 1..26 and no zero. For example "AB" gives 1·26 + 2 =
                // 28.
                result = result * 26 + (ch - 'A' + 1);
            }
            return result;
        }

        public static string IndexToCol(int index)
        {
            if (index <= 0)
            {
                return string.Empty;
            }
            var sb = new StringBuilder();
            while (index > 0)
            {
                // Subtracting 1 before each step handles the missing zero digit. Tracing 28: rem 1
                // gives 'B' and index becomes 1; then rem 0 gives 'A', so the result is "AB".
                // Likewise 26 gives "Z".
                int rem = (index - 1) % 26;
                sb.Insert(0, (char)('A' + rem));
                index = (index - 1) / 26;
            }
            return sb.ToString();
        }

        public static bool TryParse(string reference, out int rowFrom, out int colFrom,
            out int rowTo, out int colTo)
        {
            rowFrom = colFrom = rowTo = colTo = 0;
            if (string.IsNullOrWhiteSpace(reference))
            {
                return false;
            }

            // Dollar signs and any sheet prefix up to the last '!' are dropped. For example
            // "'S'!$B$5:$A$2" becomes "B5:A2".
            string cut = reference.Trim().Replace("$", string.Empty).ToUpperInvariant();
            int bang = cut.LastIndexOf('!');
            if (bang >= 0)
            {
                cut = cut.Substring(bang + 1);
            }

            string[] parts = cut.Split(':');
            // A single cell such as "C3" is treated as C3:C3. Text with more than one colon fails.
            if (parts.Length == 1)
            {
                parts = new[] { parts[0], parts[0] };
            }
            if (parts.Length != 2)
            {
                return false;
            }

            int r1, c1, r2, c2;
            // Each side must hold letters followed by a row number, so whole-column forms such as
            // "A:A" fail.
            if (!TryParseCell(parts[0], out r1, out c1) || !TryParseCell(parts[1], out r2, out c2))
            {
                return false;
            }

            // The corners are normalized. "B5:A2" yields rows 2..5 and columns 1..2.
            rowFrom = Math.Min(r1, r2);
            rowTo = Math.Max(r1, r2);
            colFrom = Math.Min(c1, c2);
            colTo = Math.Max(c1, c2);
            return rowFrom > 0 && colFrom > 0;
        }

        public static bool TryParseCell(string cell, out int row, out int col)
        {
            row = 0;
            col = 0;
            if (string.IsNullOrWhiteSpace(cell))
            {
                return false;
            }
            string cut = cell.Trim().Replace("$", string.Empty).ToUpperInvariant();
            int i = 0;
            // The leading letters form the column and the rest must parse as a positive row. For
            // example "B12" gives col 2, row 12. Input that is only letters, or has no letters,
            // fails.
            while (i < cut.Length && cut[i] >= 'A' && cut[i] <= 'Z')
            {
                i++;
            }
            if (i == 0 || i == cut.Length)
            {
                return false;
            }
            col = ColToIndex(cut.Substring(0, i));
            return col > 0 && int.TryParse(cut.Substring(i), out row) && row > 0;
        }

        public static string Format(int rowFrom, int colFrom, int rowTo, int colTo)
        {
            // A single cell is not collapsed: (1,1,1,1) prints "A1:A1".
            return IndexToCol(colFrom) + rowFrom + ":" + IndexToCol(colTo) + rowTo;
        }
    }
}
