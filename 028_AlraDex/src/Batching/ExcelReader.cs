using System.Globalization;
using System.Text;

namespace Batching;

/// <summary>
/// Excel colour value stored as RGB plus a flag telling whether a colour is set at all.
/// </summary>
public struct RgbColor : IEquatable<RgbColor>
{
    public bool HasValue;
    public byte Red, Green, Blue;

    /// <summary>
    /// The default struct has HasValue false, meaning no colour.
    /// </summary>
    public static readonly RgbColor Empty = new RgbColor();

    public static RgbColor FromRgb(byte r, byte g, byte b)
        => new RgbColor { HasValue = true, Red = r, Green = g, Blue = b };

    /// <summary>
    /// An unset colour is never reported as white or black.
    /// </summary>
    public bool IsWhite => HasValue && Red == 255 && Green == 255 && Blue == 255;
    public bool IsBlack => HasValue && Red == 0 && Green == 0 && Blue == 0;

    public bool Equals(RgbColor other) => HasValue == other.HasValue && Red == other.Red && Green == other.Green && Blue == other.Blue;
    public override bool Equals(object? obj) => obj is RgbColor c && Equals(c);
    /// <summary>
    /// Every unset colour hashes to -1. A set colour packs into 24 bits and never reaches -1.
    /// </summary>
    public override int GetHashCode() => HasValue ? ((Red << 16) | (Green << 8) | Blue) : -1;
    public override string ToString() => HasValue ? $"{Red},{Green},{Blue}" : "(none)";
}

/// <summary>
/// Cell style information: fill, font, number format, borders and alignment.
/// </summary>
public sealed class CellStyle
{
    public RgbColor Fill;
    public bool Bold;
    public bool Italic;
    public bool Underline;
    public bool Strike;
    public RgbColor TextColor;
    public string FontName = "Calibri";
    public double FontSizePt = 11;
    public string NumberFormat = "General";
    public ExBorderSide BorderLeft, BorderRight, BorderTop, BorderBottom;
    public RgbColor BorderLeftColor, BorderRightColor, BorderTopColor, BorderBottomColor;
    public ExHAlign HAlign;
    public ExVAlign VAlign;
    public bool WrapText;

    /// <summary>Excel text rotation value. 0 = horizontal.</summary>
    public int TextRotation;

    /// <summary>
    /// Cells share this single instance by default. Clone it before changing any style.
    /// </summary>
    public static readonly CellStyle Default = new CellStyle();

    /// <summary>
    /// A shallow copy gives an independent style here, because every field is a struct, an enum or
    /// a string.
    /// </summary>
    public CellStyle Clone() => (CellStyle)MemberwiseClone();

    /// <summary>Key combining font name, size, bold/italic/underline flags and text colour.</summary>
    public string FontKey => FontName + "@" + FontSizePt.ToString(CultureInfo.InvariantCulture) + "@" + (Bold ? "B" : "-") + (Italic ? "I" : "-") + (Underline ? "U" : "-") + "@" + TextColor;
}

/// <summary>
/// One worksheet: a sparse grid of cells plus optional metadata. <see cref="Cells"/> is keyed
/// by the packed (row&lt;&lt;20)|col index from <see cref="CellKey"/>.
/// </summary>
public sealed class Worksheet
{
    public string Name = string.Empty;
    public int FirstRow = 1;
    public int FirstCol = 1;
    public int LastRow;
    public int LastCol;
    public Dictionary<long, Cell> Cells = new();
    public List<CellRange> Merges = new();
    public Dictionary<int, double> ColumnWidthChars = new();
    public Dictionary<int, double> RowHeightPt = new();
    public double DefaultColumnWidthChars = 9.140625;
    public double DefaultRowHeightPt = 15;
    public string? PrintArea;
    public HashSet<int> HiddenColumns = new();
    public HashSet<int> HiddenRows = new();

    public bool IsColumnHidden(int col) => HiddenColumns.Contains(col);
    public bool IsRowHidden(int row) => HiddenRows.Contains(row);

    /// <summary>Excel's "A1:H60"-style used range, or empty string when the sheet has no data.</summary>
    public string UsedRangeRef
    {
        get
        {
            // A new sheet has LastRow 0, which is below FirstRow 1, so it reports an empty range.
            if (LastRow < FirstRow || LastCol < FirstCol) return string.Empty;
            return CellReference.FormatRange(FirstRow, FirstCol, LastRow, LastCol);
        }
    }

    /// <summary>(row &lt;&lt; 20) | col.</summary>
    public static long CellKey(int row, int col) => ((long)row << 20) | (uint)col;

    public Cell? GetCell(int row, int col) => Cells.TryGetValue(CellKey(row, col), out var c) ? c : null;

    /// <summary>
    /// Display string for a cell. Empty when the cell doesn't exist or has no text.
    /// </summary>
    public string GetCellText(int row, int col)
    {
        var c = GetCell(row, col);
        return c?.Text ?? string.Empty;
    }

    public CellStyle GetCellStyle(int row, int col) => GetCell(row, col)?.Style ?? CellStyle.Default;

    /// <summary>Stored column width, or the sheet default when none (or a non-positive one) is stored.</summary>
    public double GetColumnWidth(int col)
        => ColumnWidthChars.TryGetValue(col, out var w) && w > 0 ? w : DefaultColumnWidthChars;

    /// <summary>Stored row height, or the sheet default when none (or a non-positive one) is stored.</summary>
    public double GetRowHeight(int row)
        => RowHeightPt.TryGetValue(row, out var h) && h > 0 ? h : DefaultRowHeightPt;

    /// <summary>First merged range containing the cell, or null.</summary>
    public CellRange? FindMerge(int row, int col)
    {
        // This is a linear scan. When merges overlap, the one added earliest wins.
        for (int i = 0; i < Merges.Count; i++)
        {
            if (Merges[i].Contains(row, col)) return Merges[i];
        }
        return null;
    }
}

/// <summary>Excel-style A1 address math.</summary>
public static class CellReference
{
    /// <summary>Excel's A-Z, AA-ZZ base-26 letters to a 1-based column index; 0 on invalid input.</summary>
    public static int ColumnToIndex(string letters)
    {
        if (string.IsNullOrEmpty(letters)) return 0;
        int idx = 0;
        string s = letters.ToUpperInvariant();
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c < 'A' || c > 'Z') return 0;
            // Each letter counts from 1, so "AB" = 1*26 + 2 = 28. Any character outside A-Z makes
            // the whole result 0.
            idx = idx * 26 + (c - 'A' + 1);
        }
        return idx;
    }

    /// <summary>Create A1:B2 string from 1-based indices.</summary>
    public static string FormatRange(int r1, int c1, int r2, int c2) => IndexToColumn(c1) + r1.ToString() + ":" + IndexToColumn(c2) + r2;

    public static string IndexToColumn(int index)
    {
        if (index <= 0) return string.Empty;
        var sb = new StringBuilder();
        while (index > 0)
        {
            // This is bijective base 26 with no zero digit, so the index is shifted down by one
            // before each step. For example, 28 gives 'B' then 'A', which reads "AB".
            int v = (index - 1) % 26;
            sb.Insert(0, (char)('A' + v));
            index = (index - 1) / 26;
        }
        return sb.ToString();
    }

    /// <summary>"A1:B3" → 1-based bounds. Accepts an optional "SheetName!" prefix, returns false on garbage.</summary>
    public static bool TryParseRange(string? range, out int r1, out int c1, out int r2, out int c2)
    {
        r1 = c1 = r2 = c2 = 0;
        if (string.IsNullOrWhiteSpace(range)) return false;
        // '$' absolute markers are removed so "$A$1" parses the same as "A1".
        var s = range.Trim().Replace("$", string.Empty).ToUpperInvariant();
        // The last '!' is used, so only the text after it is parsed and any sheet prefix is thrown
        // away.
        int bang = s.LastIndexOf('!');
        if (bang >= 0) s = s.Substring(bang + 1);
        var parts = s.Split(':');
        // A single cell such as "B2" is treated as the one-cell range B2:B2.
        if (parts.Length == 1) parts = new[] { parts[0], parts[0] };
        if (parts.Length != 2) return false;

        if (!TryParseCell(parts[0], out int rowA, out int colA)) return false;
        if (!TryParseCell(parts[1], out int rowB, out int colB)) return false;

        // Corners are sorted, so "B3:A1" gives the same bounds as "A1:B3".
        r1 = Math.Min(rowA, rowB);
        r2 = Math.Max(rowA, rowB);
        c1 = Math.Min(colA, colB);
        c2 = Math.Max(colA, colB);
        return r1 > 0 && c1 > 0;
    }

    public static bool TryParseCell(string? reference, out int row, out int col)
    {
        row = 0;
        col = 0;
        if (string.IsNullOrWhiteSpace(reference)) return false;
        string s = reference.Trim().Replace("$", string.Empty).ToUpperInvariant();
        int letterEnd = 0;
        while (letterEnd < s.Length && s[letterEnd] >= 'A' && s[letterEnd] <= 'Z') letterEnd++;
        // Input that is all letters ("AB") or has no letters ("12") is rejected. The row digits
        // must follow the letters.
        if (letterEnd == 0 || letterEnd == s.Length) return false;
        col = ColumnToIndex(s.Substring(0, letterEnd));
        // The row must parse as an int and be at least 1, so "A0" fails.
        return col > 0 && int.TryParse(s.Substring(letterEnd), out row) && row > 0;
    }
}

/// <summary>Single cell's value + style.</summary>
public sealed class Cell
{
    public int Row;
    public int Col;
    /// <summary>Display string. Empty when the cell is blank.</summary>
    public string Text = string.Empty;
    /// <summary>Original raw value.</summary>
    public string RawValue = string.Empty;
    public double Number;
    public bool IsNumber;
    public bool IsFormula;
    public CellStyle Style = CellStyle.Default;
}

/// <summary>An inclusive 1-based rectangle (e.g. A1:B3) in a sheet.</summary>
public sealed class CellRange
{
    public int RowFrom, RowTo, ColFrom, ColTo;
    public bool Contains(int row, int col) => row >= RowFrom && row <= RowTo && col >= ColFrom && col <= ColTo;
    public bool IsTopLeft(int row, int col) => row == RowFrom && col == ColFrom;
    public override string ToString() => CellReference.FormatRange(RowFrom, ColFrom, RowTo, ColTo);
}

/// <summary>Workbook-scope named range.</summary>
public sealed class DefinedName
{
    public string Name = string.Empty;
    public string SheetName = string.Empty;
    public string Ref = string.Empty;
    public override string ToString() => Name + "→" + Ref;
}

/// <summary>
/// In-memory workbook metadata: ordered sheet names plus the defined names.
/// </summary>
public sealed class Workbook
{
    public List<string> SheetNames = new();
    public List<DefinedName> DefinedRanges = new();

    public List<DefinedName> GetRangesForSheet(string sheetName)
        => DefinedRanges
            .Where(d => string.Equals(d.SheetName, sheetName, StringComparison.OrdinalIgnoreCase))
            .OrderBy(d => d.Name, System.StringComparer.CurrentCultureIgnoreCase)
            .ToList();
}
