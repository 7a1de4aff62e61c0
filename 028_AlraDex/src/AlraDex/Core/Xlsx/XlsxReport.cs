/*
 * Builds an .xlsx file from in-memory Sheet, Row and Cell objects by writing each package part as
 * an XML string into a new zip archive. Write first settles unique, valid tab names. The output
 * stream then receives the content types, package and workbook relationships, the workbook, a
 * fixed stylesheet, and one worksheet part per sheet. Sheet position ties these parts together:
 * sheet N is worksheets/sheetN.xml with relationship rIdN and sheetId N, so the part-writing
 * methods must stay in step. A cell's style is an index into the cellXfs list of GetStylesXml,
 * taken directly from its Kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace AlraDex.Core.Xlsx
{
    /// <summary>
    /// Writes an .xlsx (Office Open XML) without Excel COM.
    /// </summary>
    public class XlsxReport
    {
        private const string NsMain = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string NsRel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        /// <summary>
        /// ARGB hex colours in the form OOXML rgb attributes take. GetStylesXml builds its font,
        /// fill and border entries from them, and Sheet.TabColor is written into an rgb attribute
        /// in the same way.
        /// </summary>
        private const string ColorAccent = "FF0696D7";
        private const string ColorDark = "FF16202B";
        private const string ColorLightFill = "FFEDEFF2";
        private const string ColorMuted = "FF6B7A88";
        private const string ColorOkText = "FF1B7F4B";
        private const string ColorOkFill = "FFE6F5EC";
        private const string ColorWarnText = "FF8A5A00";
        private const string ColorWarnFill = "FFFFF3D6";
        private const string ColorFailText = "FFB3261E";
        private const string ColorFailFill = "FFFBE7E6";
        private const string ColorWhite = "FFFFFFFF";
        private const string ColorLine = "FFD8DEE4";

        /// <summary>
        /// Characters Excel does not allow in a tab name; SanitizeWorksheetName replaces each one
        /// with an underscore.
        /// </summary>
        private static readonly char[] ForbiddenInSheetName = { ':', '\\', '/', '?', '*', '[', ']' };

        /// <summary>
        /// One cell of a row. Cells take consecutive columns starting at A, and a merged cell also
        /// uses up the columns it spans.
        /// </summary>
        public class Cell
        {
            public string? Text;
            /// <summary>
            /// A finite value is written as a number and Text is ignored; NaN or infinity falls
            /// back to Text.
            /// </summary>
            public double? Number;
            public CellKind Kind;
            /// <summary>
            /// Number of extra columns to the right merged into this cell; zero or negative means
            /// no merge.
            /// </summary>
            public int MergeAcross;
        }

        public class Row
        {
            /// <summary>
            /// Row height in points when set; null writes no height, so the row keeps its default.
            /// </summary>
            public double? Height;
            public List<Cell> Cells = new List<Cell>();
        }

        public class Sheet
        {
            public string? Name;
            /// <summary>
            /// Number of top rows kept frozen; zero or less adds no pane.
            /// </summary>
            public int FreezeRows;
            /// <summary>
            /// An A1 range such as "A1:D20", escaped and written into the autoFilter element.
            /// </summary>
            public string? AutoFilterRange;
            /// <summary>
            /// ARGB hex string written unescaped as the tab colour; null or empty writes no
            /// sheetPr.
            /// </summary>
            public string? TabColor;
            /// <summary>
            /// One width per column, with the first entry for column A; an empty list writes no
            /// cols element.
            /// </summary>
            public List<double> ColumnWidths = new List<double>();
            public bool ShowGridLines = true;
            public List<Row> Rows = new List<Row>();
        }

        /// <summary>1-based column number to letters (e.g. ColumnName(27) = AA); values below 1 count as 1.</summary>
        public static string ColumnName(int columnNumber)
        {
            // Bijective base 26. For 28, rem 1 gives B and n becomes 27/26 = 1, then rem 0 gives
            // A, so the result is AB. For 26, rem 25 gives Z and n becomes 0.
            if (columnNumber < 1)
            {
                columnNumber = 1;
            }

            string s = string.Empty;
            for (int n = columnNumber; n > 0; n = (n - 1) / 26)
            {
                int rem = (n - 1) % 26;
                char ch = (char)('A' + rem);
                s = ch + s;
            }

            return s;
        }

        /// <summary>Write a workbook with one sheet per <paramref name="sheets"/> entry. Sheet names are kept unique (Excel OOXML).</summary>
        public static void Write(IList<Sheet> sheets, string outputPath)
        {
            if (sheets == null || sheets.Count == 0)
            {
                throw new ArgumentException("No sheets to write.", nameof(sheets));
            }

            // Names are settled before writing so workbook.xml gets unique, valid tab names; the
            // Sheet objects keep their own Name values.
            var names = MakeUniqueWorksheetNames(sheets);
            // XlsxLongPath.ReplaceFileAtomically supplies the stream the workbook is written into.
            XlsxLongPath.ReplaceFileAtomically(outputPath, stm => WriteWorkbookToStream(stm, sheets, names));
        }

        /// <summary>
        /// leaveOpen keeps the caller's stream open when the archive is disposed, and that disposal
        /// writes the zip's central directory.
        /// </summary>
        private static void WriteWorkbookToStream(
            Stream output,
            IList<Sheet> sheets,
            IList<string> names)
        {
            using ZipArchive archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
            WriteEntry(archive, "[Content_Types].xml", GetContentTypesXml(sheets.Count));
            WriteEntry(archive, "_rels/.rels", GetRootRelsXml());
            WriteEntry(archive, "xl/workbook.xml", GetWorkbookXml(names));
            WriteEntry(archive, "xl/_rels/workbook.xml.rels", GetWorkbookRelsXml(sheets.Count));
            WriteEntry(archive, "xl/styles.xml", GetStylesXml());
            for (int s = 0; s < sheets.Count; s++)
            {
                WriteEntry(archive, "xl/worksheets/sheet" + (s + 1).ToString(CultureInfo.InvariantCulture) + ".xml", BuildWorksheetXml(sheets[s]));
            }
        }

        /// <summary>
        /// Each part is written as UTF-8 without a byte-order mark, matching the encoding named in
        /// every XML declaration.
        /// </summary>
        private static void WriteEntry(ZipArchive archive, string path, string content)
        {
            using Stream entry = archive.CreateEntry(path, CompressionLevel.Optimal).Open();
            using StreamWriter writer = new StreamWriter(entry, new UTF8Encoding(false));
            writer.Write(content);
        }

        /// <summary>
        /// Every worksheet part needs its own Override, so the count here must match the parts
        /// WriteWorkbookToStream writes.
        /// </summary>
        private static string GetContentTypesXml(int sheetCount)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            sb.Append("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">");
            sb.Append("<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>");
            sb.Append("<Default Extension=\"xml\" ContentType=\"application/xml\"/>");
            sb.Append("<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>");
            for (int i = 1; i <= sheetCount; i++)
            {
                sb.Append("<Override PartName=\"/xl/worksheets/sheet")
                    .Append(i.ToString(CultureInfo.InvariantCulture))
                    .Append(".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
            }

            sb.Append("<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/></Types>");
            return sb.ToString();
        }

        private static string GetRootRelsXml()
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                   "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                   "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>" +
                   "</Relationships>";
        }

        /// <summary>
        /// Sheet i (0-based) gets sheetId i+1 and r:id rId(i+1), the same id GetWorkbookRelsXml
        /// gives worksheets/sheet(i+1).xml.
        /// </summary>
        private static string GetWorkbookXml(IList<string> names)
        {
            StringBuilder b = new StringBuilder();
            b.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            b.Append("<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>");
            for (int i = 0; i < names.Count; i++)
            {
                b.Append("<sheet name=\"")
                    .Append(EscapeXml(names[i]))
                    .Append("\" sheetId=\"")
                    .Append((i + 1).ToString(CultureInfo.InvariantCulture))
                    .Append("\" r:id=\"rId")
                    .Append((i + 1).ToString(CultureInfo.InvariantCulture))
                    .Append("\"/>");
            }

            b.Append("</sheets></workbook>");
            return b.ToString();
        }

        private static string GetWorkbookRelsXml(int sheetCount)
        {
            StringBuilder b = new StringBuilder();
            b.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            b.Append("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
            for (int i = 1; i <= sheetCount; i++)
            {
                b.Append("<Relationship Id=\"rId")
                    .Append(i.ToString(CultureInfo.InvariantCulture))
                    .Append("\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet")
                    .Append(i.ToString(CultureInfo.InvariantCulture))
                    .Append(".xml\"/>");
            }

            // The styles relationship takes the id after the last sheet, so with 3 sheets it is
            // rId4 and never collides with a worksheet id.
            b.Append("<Relationship Id=\"rId")
                .Append((sheetCount + 1).ToString(CultureInfo.InvariantCulture))
                .Append("\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>");
            b.Append("</Relationships>");
            return b.ToString();
        }

        /// <summary>
        /// Each count attribute must equal the number of entries that follow, and ids are
        /// positions: fonts 0-14, fills 0-7, borders 0-1. A cellXfs position is the style index a
        /// cell refers to.
        /// </summary>
        private static string GetStylesXml()
        {
            StringBuilder b = new StringBuilder(4096);
            b.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            b.Append("<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">");
            b.Append("<numFmts count=\"1\"><numFmt numFmtId=\"164\" formatCode=\"0.00\"/></numFmts>");
            b.Append("<fonts count=\"15\">");
            AppendStyleFont(b, 11, false, null);
            AppendStyleFont(b, 16, true, ColorAccent);
            AppendStyleFont(b, 11, false, ColorMuted);
            AppendStyleFont(b, 11, true, ColorWhite);
            AppendStyleFont(b, 11, false, ColorOkText);
            AppendStyleFont(b, 11, false, ColorWarnText);
            AppendStyleFont(b, 11, false, ColorFailText);
            AppendStyleFont(b, 11, true, ColorDark);
            AppendStyleFont(b, 24, true, ColorAccent);
            AppendStyleFont(b, 10, false, ColorMuted);
            AppendStyleFont(b, 18, true, ColorWhite);
            AppendStyleFont(b, 11, false, ColorWhite);
            AppendStyleFont(b, 24, true, ColorOkText);
            AppendStyleFont(b, 24, true, ColorWarnText);
            AppendStyleFont(b, 24, true, ColorFailText);
            b.Append("</fonts>");
            b.Append("<fills count=\"8\">");
            b.Append("<fill><patternFill patternType=\"none\"/></fill>");
            b.Append("<fill><patternFill patternType=\"gray125\"/></fill>");
            AppendStyleFill(b, ColorLightFill);
            AppendStyleFill(b, ColorOkFill);
            AppendStyleFill(b, ColorWarnFill);
            AppendStyleFill(b, ColorFailFill);
            AppendStyleFill(b, ColorDark);
            AppendStyleFill(b, ColorLine);
            b.Append("</fills>");
            b.Append("<borders count=\"2\">");
            b.Append("<border><left/><right/><top/><bottom/><diagonal/></border>");
            // Border 1 draws thin white lines on all four sides; only cellXfs entry 3 uses it.
            b.Append("<border><left style=\"thin\"><color rgb=\"").Append(ColorWhite).Append("\"/></left><right style=\"thin\"><color rgb=\"").Append(ColorWhite).Append("\"/></right><top style=\"thin\"><color rgb=\"").Append(ColorWhite).Append("\"/></top><bottom style=\"thin\"><color rgb=\"").Append(ColorWhite).Append("\"/></bottom><diagonal/></border>");
            b.Append("</borders>");
            b.Append("<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>");
            // Entry order defines the style indexes. For example, entry 6 pairs font 4 (ok text)
            // with fill 3 (ok fill), centred. Entry 14 applies custom number format 164 (0.00)
            // with the default font and fill.
            b.Append("<cellXfs count=\"21\">");
            AppendStyleXf(b, 0, 0, 0, 0, null);
            AppendStyleXf(b, 0, 1, 0, 0, StyleAlign(null, "center", false));
            AppendStyleXf(b, 0, 2, 0, 0, StyleAlign(null, "center", false));
            AppendStyleXf(b, 0, 3, 6, 1, StyleAlign("center", "center", true));
            AppendStyleXf(b, 0, 0, 0, 0, null);
            AppendStyleXf(b, 0, 2, 0, 0, null);
            AppendStyleXf(b, 0, 4, 3, 0, StyleAlign("center", "center", false));
            AppendStyleXf(b, 0, 5, 4, 0, StyleAlign("center", "center", false));
            AppendStyleXf(b, 0, 6, 5, 0, StyleAlign("center", "center", false));
            AppendStyleXf(b, 0, 7, 0, 0, null);
            AppendStyleXf(b, 0, 8, 2, 0, StyleAlign("center", "center", false));
            AppendStyleXf(b, 0, 9, 2, 0, StyleAlign("center", "center", false));
            AppendStyleXf(b, 0, 0, 6, 0, null);
            AppendStyleXf(b, 0, 0, 2, 0, null);
            AppendStyleXf(b, 164, 0, 0, 0, null);
            AppendStyleXf(b, 0, 10, 6, 0, StyleAlign(null, "center", false));
            AppendStyleXf(b, 0, 11, 6, 0, StyleAlign(null, "center", true));
            AppendStyleXf(b, 0, 12, 3, 0, StyleAlign("center", "center", false));
            AppendStyleXf(b, 0, 13, 4, 0, StyleAlign("center", "center", false));
            AppendStyleXf(b, 0, 14, 5, 0, StyleAlign("center", "center", false));
            AppendStyleXf(b, 0, 0, 7, 0, null);
            b.Append("</cellXfs>");
            b.Append("</styleSheet>");
            return b.ToString();
        }

        /// <summary>
        /// A font without a colour keeps the default colour, and every font is Calibri.
        /// </summary>
        private static void AppendStyleFont(StringBuilder b, int sz, bool bold, string? color)
        {
            b.Append("<font>");
            if (bold)
            {
                b.Append("<b/>");
            }

            b.Append("<sz val=\"").Append(sz).Append("\"/>");
            if (color != null)
            {
                b.Append("<color rgb=\"").Append(color).Append("\"/>");
            }

            b.Append("<name val=\"Calibri\"/>");
            b.Append("</font>");
        }

        /// <summary>
        /// Builds the alignment child of an xf, leaving out null parts, so StyleAlign(null,
        /// "center", false) gives &lt;alignment vertical="center"/&gt;.
        /// </summary>
        private static string StyleAlign(string? horizontal, string? vertical, bool wrap)
        {
            StringBuilder b = new StringBuilder("<alignment");
            if (horizontal != null)
            {
                b.Append(" horizontal=\"").Append(horizontal).Append('"');
            }

            if (vertical != null)
            {
                b.Append(" vertical=\"").Append(vertical).Append('"');
            }

            if (wrap)
            {
                b.Append(" wrapText=\"1\"");
            }

            b.Append("/>");
            return b.ToString();
        }

        private static void AppendStyleFill(StringBuilder b, string rgb)
        {
            b.Append("<fill><patternFill patternType=\"solid\"><fgColor rgb=\"").Append(rgb).Append("\"/><bgColor indexed=\"64\"/></patternFill></fill>");
        }

        /// <summary>
        /// Apply flags are set only for non-zero ids, so default parts add no flags. Without
        /// alignment XML the xf is self-closing.
        /// </summary>
        private static void AppendStyleXf(StringBuilder b, int numFmtId, int fontId, int fillId, int borderId, string? alignXml)
        {
            b.Append("<xf numFmtId=\"").Append(numFmtId).Append("\" fontId=\"").Append(fontId).Append("\" fillId=\"").Append(fillId).Append("\" borderId=\"").Append(borderId).Append("\"");
            if (numFmtId != 0)
            {
                b.Append(" applyNumberFormat=\"1\"");
            }

            if (fontId != 0)
            {
                b.Append(" applyFont=\"1\"");
            }

            if (fillId != 0)
            {
                b.Append(" applyFill=\"1\"");
            }

            if (borderId != 0)
            {
                b.Append(" applyBorder=\"1\"");
            }

            if (alignXml != null)
            {
                b.Append(">").Append(alignXml).Append("</xf>");
            }
            else
            {
                b.Append("/>");
            }
        }

        /// <summary>
        /// Parts are appended in the sequence the worksheet schema defines: sheetPr, dimension,
        /// sheetViews, cols, sheetData, autoFilter, then mergeCells. Reordering them breaks that
        /// sequence.
        /// </summary>
        private static string BuildWorksheetXml(Sheet sheet)
        {
            List<Row> rows = sheet.Rows ?? new List<Row>();
            List<double> widths = sheet.ColumnWidths ?? new List<double>();
            // The dimension width is the larger of the column-width count and the widest row, with
            // merged spans counted.
            int maxColWidth = MaxColWidthFromRowLengths(rows, widths.Count);
            StringBuilder sb = new StringBuilder(rows.Count * 220 + 1024);
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            sb.Append("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">");
            if (!string.IsNullOrEmpty(sheet.TabColor))
            {
                sb.Append("<sheetPr><tabColor rgb=\"").Append(sheet.TabColor).Append("\"/></sheetPr>");
            }

            sb.Append("<dimension ref=\"")
              .Append(DimensionRef(maxColWidth, rows.Count))
              .Append("\"/>");
            // A sheetView is written only when it changes something: frozen rows or hidden grid
            // lines.
            if (sheet.FreezeRows > 0 || !sheet.ShowGridLines)
            {
                sb.Append("<sheetViews><sheetView workbookViewId=\"0\"");
                if (!sheet.ShowGridLines)
                {
                    sb.Append(" showGridLines=\"0\"");
                }

                sb.Append(">");
                if (sheet.FreezeRows > 0)
                {
                    // For FreezeRows = 2 the split falls after row 2, and A3 becomes the top-left
                    // cell of the scrolling pane and the selection.
                    string topLeft = "A" + (sheet.FreezeRows + 1).ToString(CultureInfo.InvariantCulture);
                    sb.Append("<pane ySplit=\"")
                        .Append(sheet.FreezeRows)
                        .Append("\" topLeftCell=\"")
                        .Append(topLeft)
                        .Append("\" activePane=\"bottomLeft\" state=\"frozen\"/>")
                        .Append("<selection pane=\"bottomLeft\" activeCell=\"")
                        .Append(topLeft)
                        .Append("\" sqref=\"")
                        .Append(topLeft)
                        .Append("\"/>");
                }

                sb.Append("</sheetView></sheetViews>");
            }

            if (widths.Count > 0)
            {
                sb.Append("<cols>");
                for (int i = 0; i < widths.Count; i++)
                {
                    sb.Append("<col min=\"")
                        .Append(i + 1)
                        .Append("\" max=\"")
                        .Append(i + 1)
                        .Append("\" width=\"")
                        .Append(widths[i].ToString("0.########", CultureInfo.InvariantCulture))
                        .Append("\" customWidth=\"1\"/>");
                }

                sb.Append("</cols>");
            }

            // Merge ranges are collected while rows are written and emitted after sheetData, where
            // the schema places mergeCells.
            List<string> merges = new List<string>();
            sb.Append("<sheetData>");
            for (int r = 0; r < rows.Count; r++)
            {
                Row rowData = rows[r];
                List<Cell> cells = rowData.Cells;
                // A row with a null Cells list still produces an empty row element, so row numbers
                // keep matching list positions.
                if (cells == null)
                {
                    cells = new List<Cell>();
                }

                int excelRow = r + 1;
                sb.Append("<row r=\"").Append(excelRow).Append('"');
                if (rowData.Height.HasValue)
                {
                    sb.Append(" ht=\"").Append(rowData.Height.Value.ToString("0.########", CultureInfo.InvariantCulture)).Append("\" customHeight=\"1\"");
                }

                sb.Append('>');
                int c = 0;
                foreach (Cell cell in cells)
                {
                    // The style index is the enum value itself, so CellKind values must equal
                    // positions in the cellXfs list written by GetStylesXml.
                    int style = (int)cell.Kind;
                    AppendCell(sb, excelRow, c + 1, cell, style);
                    int mergeAcross = cell.MergeAcross > 0 ? cell.MergeAcross : 0;
                    // Covered columns get empty cells with the same style, so fills run across the
                    // merged area. Example: in row 3, a cell at column B with MergeAcross 2 adds
                    // merge B3:D3 and empty cells C3 and D3, and the next cell goes to column E.
                    if (mergeAcross > 0)
                    {
                        merges.Add(ToCellRef(excelRow, c + 1) + ":" + ToCellRef(excelRow, c + 1 + mergeAcross));
                        for (int m = 1; m <= mergeAcross; m++)
                        {
                            sb.Append("<c r=\"").Append(ToCellRef(excelRow, c + 1 + m)).Append("\" s=\"").Append(style).Append("\"/>");
                        }
                    }

                    c += 1 + mergeAcross;
                }

                sb.Append("</row>");
            }

            sb.Append("</sheetData>");
            if (!string.IsNullOrWhiteSpace(sheet.AutoFilterRange))
            {
                sb.Append("<autoFilter ref=\"").Append(EscapeXml(sheet.AutoFilterRange)).Append("\"/>");
            }

            if (merges.Count > 0)
            {
                sb.Append("<mergeCells count=\"").Append(merges.Count).Append("\">");
                foreach (string merge in merges)
                {
                    sb.Append("<mergeCell ref=\"").Append(merge).Append("\"/>");
                }

                sb.Append("</mergeCells>");
            }

            sb.Append("</worksheet>");
            return sb.ToString();
        }

        /// <summary>
        /// Style 0 is the default, so no s attribute is written for it.
        /// </summary>
        private static void AppendCell(StringBuilder sb, int row, int col, Cell cell, int style)
        {
            sb.Append("<c r=\"").Append(ToCellRef(row, col)).Append('"');
            if (style != 0)
            {
                sb.Append(" s=\"").Append(style).Append('"');
            }

            // A finite number goes into v with no t attribute, which marks the cell as numeric.
            if (cell.Number.HasValue &&
                !double.IsNaN(cell.Number.Value) &&
                !double.IsInfinity(cell.Number.Value))
            {
                sb.Append('>');
                sb.Append("<v>").Append(DoubleToXml(cell.Number.Value)).Append("</v></c>");
                return;
            }

            // Text is written as an inline string with xml:space preserve so leading and trailing
            // spaces survive; invalid XML characters are removed before escaping.
            if (!string.IsNullOrEmpty(cell.Text))
            {
                sb.Append(" t=\"inlineStr\"><is><t xml:space=\"preserve\">").Append(EscapeXml(TrimXmlCellText(cell.Text))).Append("</t></is></c>");
                return;
            }

            // A cell with neither value is still written, as an empty cell carrying its style.
            sb.Append("/>");
        }

        /// <summary>
        /// A row's width is 1 per cell plus its MergeAcross; a plain cell followed by one merged
        /// across 2 gives 1 + 3 = 4.
        /// </summary>
        private static int MaxColWidthFromRowLengths(List<Row> rows, int headerWidthCount)
        {
            int m = headerWidthCount;
            foreach (Row row in rows)
            {
                int w = 0;
                foreach (Cell cell in row.Cells ?? new List<Cell>())
                {
                    w += 1 + (cell.MergeAcross > 0 ? cell.MergeAcross : 0);
                }

                if (w > m)
                {
                    m = w;
                }
            }

            return m;
        }

        private static string DimensionRef(int maxCols, int rowCount)
        {
            // Example: 10 rows and 5 columns give A1:E10, while no rows or no columns give just
            // A1.
            if (maxCols <= 0 || rowCount <= 0)
            {
                return "A1";
            }

            return "A1:" + ToCellRef(rowCount, maxCols);
        }

        /// <summary>Full A1 ref (e.g. A1) for <paramref name="row"/> (1-based) and <paramref name="col"/> (1-based).</summary>
        private static string ToCellRef(int row, int col)
        {
            // Column letters use the same bijective base-26 loop as ColumnName; row 3, column 28
            // gives AB3.
            string s = string.Empty;
            for (int n = col; n > 0; n = (n - 1) / 26)
            {
                int rem = (n - 1) % 26;
                char ch = (char)('A' + rem);
                s = ch + s;
            }

            return s + row.ToString(CultureInfo.InvariantCulture);
        }

        private static string DoubleToXml(double v)
        {
            // Tries precisions 15, 16 and 17 in turn and returns the first string that parses back
            // to exactly the same double, so most values get the shortest form; R17 is the final
            // fallback.
            for (int p = 15; p <= 17; p++)
            {
                string t = v.ToString("R" + p.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                if (double.TryParse(t, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double back) && back == v)
                {
                    return t;
                }
            }

            return v.ToString("R17", CultureInfo.InvariantCulture);
        }

        /// <summary>OOXML text: keeps only characters valid in XML 1.0 and drops unpaired surrogates.</summary>
        private static string TrimXmlCellText(string? s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }

            StringBuilder b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\t' || c == '\n' || c == '\r')
                {
                    b.Append(c);
                    continue;
                }

                if (c < 0x20)
                {
                    continue;
                }

                if (c <= 0xD7FF)
                {
                    b.Append(c);
                    continue;
                }

                // A high surrogate is kept only when a low surrogate follows, and the two are
                // copied together. A lone low surrogate (0xDC00-0xDFFF) matches no branch and is
                // dropped.
                if (c <= 0xDBFF)
                {
                    if (i + 1 < s.Length && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF)
                    {
                        b.Append(c);
                        b.Append(s[i + 1]);
                        i++;
                    }
                    continue;
                }

                // 0xFFFE and 0xFFFF are not XML characters, so they fall outside this range and
                // are dropped.
                if (c > 0xDFFF && c <= 0xFFFD)
                {
                    b.Append(c);
                }
            }

            return b.ToString();
        }

        /// <summary>
        /// Escapes all five XML special characters so the result fits both element text and
        /// double-quoted attributes; null becomes empty.
        /// </summary>
        private static string EscapeXml(string? s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }

            StringBuilder b = new StringBuilder(s.Length + 8);
            string text = s!;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                switch (c)
                {
                    case '&':
                        b.Append("&amp;");
                        break;
                    case '<':
                        b.Append("&lt;");
                        break;
                    case '>':
                        b.Append("&gt;");
                        break;
                    case '"':
                        b.Append("&quot;");
                        break;
                    case '\'':
                        b.Append("&apos;");
                        break;
                    default:
                        b.Append(c);
                        break;
                }
            }

            return b.ToString();
        }

        /// <summary>Truncate in UTF-16 units; avoid ending on a high half of a surrogate pair.</summary>
        private static string Left(string txt, int maxUtf16)
        {
            if (maxUtf16 <= 0)
            {
                return string.Empty;
            }

            if (txt.Length <= maxUtf16)
            {
                return txt;
            }

            // Example: with a limit of 31 and a high surrogate at index 30, only 30 characters are
            // kept so the pair is not split.
            if (char.IsHighSurrogate(txt[maxUtf16 - 1]))
            {
                maxUtf16--;
            }

            return txt.Substring(0, maxUtf16);
        }

        /// <summary>
        /// Comparison ignores case under the current culture. A repeated name gets " (2)", " (3)"
        /// and so on until one is free, with the base shortened so the total stays within 31
        /// characters. Two sheets named Data become Data and Data (2); a repeated 31-character name
        /// becomes its first 27 characters plus " (2)".
        /// </summary>
        private static List<string> MakeUniqueWorksheetNames(IList<Sheet> sheets)
        {
            HashSet<string> taken = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            List<string> result = new List<string>(sheets.Count);
            foreach (Sheet sheet in sheets)
            {
                string baseName = SanitizeWorksheetName(sheet.Name);
                string name = baseName;
                int suffix = 2;
                while (!taken.Add(name))
                {
                    string tail = " (" + suffix + ")";
                    name = (baseName.Length + tail.Length > 31 ? Left(baseName, 31 - tail.Length) : baseName) + tail;
                    suffix++;
                }

                result.Add(name);
            }

            return result;
        }

        /// <summary>Sheet tab name within Excel constraints.</summary>
        private static string SanitizeWorksheetName(string? title)
        {
            // Invalid XML characters are removed first, then each forbidden character becomes '_',
            // so "Q1/Q2 [draft]" becomes "Q1_Q2 _draft_".
            string t = TrimXmlCellText(title);
            StringBuilder sb = new StringBuilder(t.Length);
            foreach (char c in t)
            {
                bool bad = false;
                foreach (char f in ForbiddenInSheetName)
                {
                    if (f == c)
                    {
                        bad = true;
                        break;
                    }
                }

                sb.Append(bad ? '_' : c);
            }

            string name = sb.ToString().Trim();
            // Names are capped at 31 UTF-16 units without splitting a surrogate pair.
            if (name.Length > 31)
            {
                name = Left(name, 31);
            }

            // Leading and trailing apostrophes are removed and then whitespace again, which can
            // leave nothing, as with "'''".
            name = name.Trim('\'').Trim();
            if (name.Length == 0)
            {
                name = "Sheet1";
            }

            // History is also replaced, compared without case; a resulting duplicate Sheet1 is
            // later renamed by MakeUniqueWorksheetNames.
            if (string.Equals(name, "History", StringComparison.OrdinalIgnoreCase))
            {
                name = "Sheet1";
            }

            return name;
        }
    }
}
