/*
 * Writes a list of ScheduleTable objects to an .xlsx file by building each OOXML part as a string
 * and storing the parts in a ZipArchive. SaveWorkbook first builds every worksheet, which
 * registers cell styles in one shared StyleTable, and only then serializes styles.xml, so the
 * style ids used in the sheets and the xf list line up. Sheet names are cleaned and made unique
 * before workbook.xml refers to them. Relationship ids follow a fixed scheme: rId1 to rIdN for the
 * N sheets and rIdN+1 for styles, matching the r:id values in workbook.xml.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using AlraDex.ScheduleExport.Services;

namespace ScheduleExport
{
    /// <summary>
    /// Minimal .xlsx writer (no external dependencies).
    ///
    /// Produces an OOXML workbook with:
    ///   - one worksheet per schedule, titled with the schedule name
    ///   - numeric values written as numbers with their number format
    ///   - bold / italic / underline via cell fonts
    ///   - cell shading, borders and horizontal alignment
    ///   - merged cells for spanning cells
    /// </summary>
    public static class SpreadsheetWriter
    {
        private const string NsMain = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string NsRel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        /// <summary>
        /// Throws ArgumentException for a null or empty list. Any existing file at filePath is
        /// replaced, because the stream opens with FileMode.Create.
        /// </summary>
        public static void SaveWorkbook(IList<ScheduleTable> schedules, string filePath, bool keepFormatting)
        {
            if (schedules == null || schedules.Count == 0)
                throw new ArgumentException("Nothing to export.");

            // GetDirectoryName returns an empty string for a bare file name. In that case no
            // folder is created and the path stays relative to the current directory.
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            var sheetNames = SanitizeSheetNames(schedules.Select(s => s.Name).ToList());

            // One StyleTable serves all sheets, so an identical formatting combination on two
            // sheets maps to the same style index.
            var styles = new StyleTable();
            var sheetXml = new List<string>();
            // Sheets must be built before styles.xml is written, because BuildSheet is what
            // registers the styles that BuildStylesXml serializes.
            for (var i = 0; i < schedules.Count; i++)
                sheetXml.Add(BuildSheet(schedules[i], keepFormatting, styles));

            using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            using (var zip = new ZipArchive(fileStream, ZipArchiveMode.Create))
            {
                // Each 1-based sheet index i appears in four places that must agree: its
                // content-type override, its workbook relationship, its sheet element and its zip
                // entry sheet{i}.xml.
                WriteEntry(zip, "[Content_Types].xml", ContentTypesXml(schedules.Count));
                WriteEntry(zip, "_rels/.rels", RootRelsXml());
                WriteEntry(zip, "xl/workbook.xml", WorkbookXml(sheetNames));
                WriteEntry(zip, "xl/_rels/workbook.xml.rels", WorkbookRelsXml(schedules.Count));
                WriteEntry(zip, "xl/styles.xml", styles.BuildStylesXml());
                for (var i = 0; i < sheetXml.Count; i++)
                    WriteEntry(zip, "xl/worksheets/sheet" + (i + 1) + ".xml", sheetXml[i]);
            }
        }

        /// <summary>
        /// Writes UTF-8 without a byte-order mark, which matches the encoding declared in each
        /// part's XML header.
        /// </summary>
        private static void WriteEntry(ZipArchive zip, string path, string content)
        {
            using (var s = zip.CreateEntry(path, CompressionLevel.Optimal).Open())
            using (var writer = new StreamWriter(s, new UTF8Encoding(false)))
                writer.Write(content);
        }

        // ---------------------------------------------------------------------
        // Workbook parts
        // ---------------------------------------------------------------------

        private static string ContentTypesXml(int sheetCount)
        {
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            sb.Append("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">");
            sb.Append("<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>");
            sb.Append("<Default Extension=\"xml\" ContentType=\"application/xml\"/>");
            sb.Append("<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>");
            // Every worksheet part gets its own override, because the xml default maps only to
            // generic application/xml.
            for (var i = 1; i <= sheetCount; i++)
                sb.Append("<Override PartName=\"/xl/worksheets/sheet" + i + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
            sb.Append("<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>");
            sb.Append("</Types>");
            return sb.ToString();
        }

        private static string RootRelsXml()
        {
            // The package-level relationship points to the workbook, and its id is separate from
            // the workbook-level ids.
            const string workbookRelId = "rId1";
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            sb.Append("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
            sb.Append("<Relationship Id=\"" + workbookRelId + "\" Type=\"" + NsRel + "/officeDocument\" Target=\"xl/workbook.xml\"/>");
            sb.Append("</Relationships>");
            return sb.ToString();
        }

        private static string WorkbookRelsXml(int sheetCount)
        {
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            sb.Append("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
            for (var i = 1; i <= sheetCount; i++)
                sb.Append("<Relationship Id=\"rId" + i + "\" Type=\"" + NsRel + "/worksheet\" Target=\"worksheets/sheet" + i + ".xml\"/>");
            // Styles take the id after the last sheet, so three sheets give rId4 for styles and no
            // sheet id clashes with it.
            sb.Append("<Relationship Id=\"rId" + (sheetCount + 1) + "\" Type=\"" + NsRel + "/styles\" Target=\"styles.xml\"/>");
            sb.Append("</Relationships>");
            return sb.ToString();
        }

        private static string WorkbookXml(List<string> sheetNames)
        {
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            sb.Append("<workbook xmlns=\"" + NsMain + "\" xmlns:r=\"" + NsRel + "\">");
            sb.Append("<sheets>");
            for (var i = 0; i < sheetNames.Count; i++)
            {
                // sheetId and r:id both use i+1, which ties sheet i to relationship rId(i+1) and
                // to file sheet(i+1).xml. The name passes through Esc because SanitizeSheetNames
                // keeps characters such as & and <.
                sb.Append("<sheet name=\"" + Esc(sheetNames[i]) + "\" sheetId=\"" + (i + 1) + "\""
                          + " r:id=\"rId" + (i + 1) + "\"/>");
            }

            sb.Append("</sheets></workbook>");
            return sb.ToString();
        }

        private static string BuildSheet(ScheduleTable schedule, bool keepFormatting, StyleTable styles)
        {
            // At least one column is emitted even when a schedule reports zero columns, so the
            // cols element is never empty.
            var totalCols = Math.Max(1, schedule.ColumnCount);

            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            sb.Append("<worksheet xmlns=\"" + NsMain + "\">");

            // Column widths derived from content, bounded for legibility.
            var widths = ComputeColumnWidths(schedule, totalCols);
            sb.Append("<cols>");
            for (var c = 0; c < totalCols; c++)
            {
                // Each column gets its own col element. The width uses the invariant culture, so a
                // comma decimal separator never reaches the XML, and 0.## drops trailing zeros, so
                // 10.0 is written as 10.
                sb.Append("<col min=\"" + (c + 1) + "\" max=\"" + (c + 1) + "\" width=\""
                          + widths[c].ToString("0.##", CultureInfo.InvariantCulture) + "\" customWidth=\"1\"/>");
            }

            sb.Append("</cols>");

            var merges = new List<string>();
            // covered maps a packed (row, column) key to the style of the merge that hides that
            // cell. The key is the row shifted left by 20 bits plus the column, which stays unique
            // while the column is below 1,048,576; row 2, column 3 gives 2,097,155.
            var covered = new Dictionary<long, int>();
            if (keepFormatting)
            {
                // Styles for the cells covered by a merge.
                for (var r = 0; r < schedule.Rows.Count; r++)
                {
                    var row = schedule.Rows[r];
                    for (var c = 0; c < row.Count; c++)
                    {
                        var cell = row[c];
                        if (cell.Skip) continue;
                        // In the first pass, each merge anchor registers its style and records it
                        // for every other cell inside its span, so the second pass can style cells
                        // it would otherwise skip.
                        if (cell.ColSpan > 1 || cell.RowSpan > 1)
                        {
                            CsvFormatter.TryParseNumber(Clean(cell.Text), out _, out var mergeFormat);
                            var merStyle = styles.GetStyleIndex(cell, true, mergeFormat);
                            // A merge with the default style (index 0) needs no placeholders for
                            // its covered cells.
                            if (merStyle != 0)
                            {
                                // Math.Max(1, ...) keeps the anchor's own row and column in the
                                // loop even when a span is 0. Position (0, 0) is left out because
                                // the anchor writes its own cell; an anchor at row 1, column 2
                                // with ColSpan 3 marks columns 3 and 4 of row 1.
                                for (var dr = 0; dr < Math.Max(1, cell.RowSpan); dr++)
                                    for (var dc = 0; dc < Math.Max(1, cell.ColSpan); dc++)
                                        if (dr > 0 || dc > 0)
                                            covered[((long) (r + dr) << 20) + c + dc] = merStyle;
                            }
                        }
                    }
                }
            }

            sb.Append("<sheetData>");

            for (var r = 0; r < schedule.Rows.Count; r++)
            {
                var row = schedule.Rows[r];
                sb.Append("<row r=\"" + (r + 1) + "\">");
                for (var c = 0; c < row.Count; c++)
                {
                    var cell = row[c];
                    if (cell.Skip)
                    {
                        // Cells hidden by a merge get no value. Under keepFormatting they still
                        // get an empty c element with the anchor's style, so the anchor's
                        // formatting covers the whole merged area.
                        if (keepFormatting && covered.TryGetValue(((long) r << 20) + c, out var coveredStyle))
                            sb.Append("<c r=\"" + ColumnLetters(r + 1, c + 1) + "\" s=\"" + coveredStyle + "\"/>");
                        continue;
                    }

                    // ColumnLetters returns a full A1-style reference built from the 1-based row
                    // and column.
                    var reference = ColumnLetters(r + 1, c + 1);
                    var text = Clean(cell.Text);
                    // When the text parses as a number, cellText holds the value to write and
                    // numberFormat becomes part of the style key. Otherwise null is passed and the
                    // cell is written as text.
                    var numeric = CsvFormatter.TryParseNumber(text, out var cellText, out var numberFormat);
                    var style = styles.GetStyleIndex(cell, keepFormatting, numeric ? numberFormat : null);
                    // The merge range runs from the anchor to row r+RowSpan and column c+ColSpan,
                    // both 1-based. An anchor at r=0, c=0 with RowSpan 2 and ColSpan 3 gives
                    // A1:C2.
                    if (cell.ColSpan > 1 || cell.RowSpan > 1)
                        merges.Add(reference + ":" + ColumnLetters(r + cell.RowSpan, c + cell.ColSpan));

                    // Empty cells are left out of the row unless they carry a style, and this
                    // keeps the sheet XML small.
                    if (string.IsNullOrEmpty(text))
                    {
                        if (style != 0)
                            sb.Append("<c r=\"" + reference + "\" s=\"" + style + "\"/>");
                        continue;
                    }

                    sb.Append("<c r=\"" + reference + "\"");
                    if (style != 0)
                        sb.Append(" s=\"" + style + "\"");

                    // Without a t attribute the cell type defaults to number, so the v element
                    // holds the numeric text itself.
                    if (numeric)
                        sb.Append("><v>" + cellText + "</v></c>");
                    else
                    {
                        // Text is stored as an inline string, not in a shared-strings part, which
                        // is why the package has no sharedStrings entry.
                        sb.Append(" t=\"inlineStr\"><is><t");
                        // xml:space preserve keeps leading or trailing spaces, line breaks and
                        // tabs that an XML reader could otherwise normalize away.
                        if (text != text.Trim() || text.IndexOf('\n') >= 0 || text.IndexOf('\t') >= 0)
                            sb.Append(" xml:space=\"preserve\"");
                        sb.Append(">" + Esc(text) + "</t></is></c>");
                    }
                }
                sb.Append("</row>");
            }

            sb.Append("</sheetData>");

            // mergeCells follows sheetData, as the schema orders them. It is written only when at
            // least one range exists, so no empty element appears.
            if (merges.Count > 0)
            {
                sb.Append("<mergeCells count=\"" + merges.Count + "\">");
                foreach (var merge in merges)
                    sb.Append("<mergeCell ref=\"" + merge + "\"/>");
                sb.Append("</mergeCells>");
            }

            sb.Append("</worksheet>");
            return sb.ToString();
        }

        private static List<double> ComputeColumnWidths(ScheduleTable schedule, int totalCols)
        {
            // maxLen holds the longest single text line seen in each column. Cells beyond
            // totalCols are ignored.
            var maxLen = new int[totalCols];

            foreach (var row in schedule.Rows)
            {
                for (var c = 0; c < row.Count && c < totalCols; c++)
                {
                    var cell = row[c];
                    // Only cells that span columns are skipped here. A merge that spans rows only
                    // still counts toward its column.
                    if (cell.Skip || cell.ColSpan > 1) continue; // merged cells are wider themselves

                    var text = cell.Text ?? string.Empty;
                    var lineLen = 0;
                    var longest = 0;
                    foreach (var ch in text)
                    {
                        // Length is measured per line, and a newline restarts the count, so
                        // "Door\nFrame123" counts 8, not 13. The raw cell text is measured here,
                        // not the cleaned text.
                        if (ch == '\n')
                        {
                            lineLen = 0;
                            continue;
                        }

                        lineLen++;
                        if (lineLen > longest) longest = lineLen;
                    }

                    if (longest > maxLen[c]) maxLen[c] = longest;
                }
            }

            // Excel width units ~ average digit width; add padding and clamp for readability.
            var widths = new List<double>(totalCols);
            for (var c = 0; c < totalCols; c++)
            {
                // Examples: a longest line of 8 gives 10; a line of 3 gives 5, which is raised to
                // 9; a line of 80 gives 82, which is cut to 60.
                var w = maxLen[c] + 2d;
                if (w < 9d) w = 9d;
                if (w > 60d) w = 60d;
                widths.Add(w);
            }

            return widths;
        }

        private static string ColumnLetters(int row, int col)
        {
            var letters = string.Empty;
            // This is base 26 with no zero digit. Subtracting 1 before % and / maps 26 to Z and 27
            // to AA. For col 28, rem 1 gives B, n becomes 1, rem 0 gives A, and the result is AB;
            // with row 5 the reference is AB5.
            for (var n = col; n > 0; n = (n - 1) / 26)
            {
                var rem = (n - 1) % 26;
                letters = (char) ('A' + rem) + letters;
            }

            return letters + row.ToString(CultureInfo.InvariantCulture);
        }

        // ---------------------------------------------------------------------
        // Text / XML helpers
        // ---------------------------------------------------------------------

        private static string Clean(string value)
        {
            // Keeps only characters allowed in XML 1.0 text. Tab, newline and carriage return pass
            // through, while other control characters below 0x20 are dropped.
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var sb = new StringBuilder(value.Length);
            for (var i = 0; i < value.Length; i++)
            {
                var ch = value[i];
                if (ch == '\t' || ch == '\n' || ch == '\r')
                {
                    sb.Append(ch);
                    continue;
                }

                if (ch < 0x20) continue;
                if (ch <= 0xD7FF) { sb.Append(ch); continue; }
                // A value from 0xD800 to 0xDBFF is a high surrogate. It is kept only when a low
                // surrogate follows; then both are copied and the index moves past the pair, and a
                // lone high surrogate is dropped.
                if (ch <= 0xDBFF)
                {
                    if (i + 1 < value.Length && value[i + 1] >= 0xDC00 && value[i + 1] <= 0xDFFF)
                    {
                        sb.Append(ch).Append(value[i + 1]);
                        i++;
                    }

                    continue;
                }
                // A low surrogate that reaches this point has no high partner and is dropped, as
                // are 0xFFFE and 0xFFFF.
                if (ch > 0xDFFF && ch <= 0xFFFD) sb.Append(ch);
            }

            // The resource replacement runs on the already filtered text. Any remaining carriage
            // return then becomes a newline.
            return sb.Replace(Resources.Strings.TextBreak(), Resources.Strings.CellBreak()).Replace('\r', '\n').ToString();
        }

        /// <summary>Escape a string for inclusion in an XML text node or attribute.</summary>
        private static string Esc(string s)
        {
            // Applies five resource-defined replacements one after another, each on the previous
            // result. Null or empty input gives an empty string.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            return s.Replace(Resources.Strings.Reg(), Resources.Strings.Index()).Replace(Resources.Strings.Test(), Resources.Strings.Text()).Replace(Resources.Strings.Format(), Resources.Strings.Param()).Replace(Resources.Strings.Reg2(), Resources.Strings.Index2()).Replace(Resources.Strings.Reg3(), Resources.Strings.Index3());
        }

        /// <summary>Truncate a string on a character (not surrogate) boundary.</summary>
        private static string Truncate(string s, int maxLength)
        {
            // s must not be null. If the last kept character would be a high surrogate, the cut
            // moves one place left so no pair is split; maxLength 31 with a high surrogate at
            // index 30 returns 30 characters.
            if (maxLength <= 0) return string.Empty;
            if (s.Length <= maxLength) return s;
            if (char.IsHighSurrogate(s[maxLength - 1])) maxLength--;
            return s.Substring(0, maxLength);
        }

        private static List<string> SanitizeSheetNames(IList<string> names)
        {
            // Control characters and the listed characters are replaced by underscores, not
            // removed, so "A/B" becomes "A_B".
            const string invalid = ":\\/?*[]";
            // Uniqueness is checked ignoring case under the current culture, so "Doors" and
            // "DOORS" collide.
            var used = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            var result = new List<string>();
            foreach (var raw in names)
            {
                var cleaned = new StringBuilder(raw?.Length ?? 0);
                var value = raw ?? string.Empty;
                foreach (var ch in value)
                    cleaned.Append(ch < 0x20 || invalid.Contains(ch) ? '_' : ch);

                var name = cleaned.ToString().Trim();
                // Truncation to 31 happens before the apostrophe trim, so the final name can be
                // shorter than 31 characters.
                if (name.Length > 31) name = Truncate(name, 31);
                name = name.Trim('\'').Trim();
                // A name left empty after cleaning, such as a null or blank name or one made only
                // of apostrophes, becomes Sheet.
                if (name.Length == 0) name = "Sheet";
                // History in any casing gets an underscore appended.
                if (string.Equals(name, "History", StringComparison.OrdinalIgnoreCase))
                    name = "History_";

                var candidate = name;
                var index = 2;
                // Each collision tries the next number: a third "Doors" becomes "Doors 3_" once
                // "Doors" and "Doors 2_" are taken. The suffix counts toward the 31-character
                // limit, so a 31-character name with suffix " 2_" is first cut to 28.
                while (!used.Add(candidate))
                {
                    var suffix = " " + (index++) + "_";
                    candidate = (name.Length + suffix.Length > 31 ? Truncate(name, 31 - suffix.Length) : name) + suffix;
                }

                result.Add(candidate);
            }

            return result;
        }

        /// <summary>
        /// Deduplicating registry of cell styles. Style index 0 is the default.
        /// Style keys combine bold/italic/underline, fill color, borders toggle, horizontal alignment and
        /// an optional number-format code, producing one xf per distinct combination.
        /// </summary>
        private class StyleTable
        {
            private readonly List<StyleKey> _keys = new List<StyleKey>();
            private readonly Dictionary<StyleKey, int> _ids = new Dictionary<StyleKey, int>();

            /// <summary>
            /// Returns the 1-based xf index for the cell and registers a new key the first time it
            /// is seen; 0 means the default style. valueText is the number-format code, or null for
            /// text.
            /// </summary>
            public int GetStyleIndex(ScheduleCell cell, bool keepFormatting, string valueText)
            {
                if (!keepFormatting && valueText == null)
                    return 0; // default style, no registration needed

                StyleKey key;
                // Without keepFormatting only the number format matters. Bold, fill and alignment
                // are ignored and Border is forced off, so every number with the same format
                // shares one style.
                if (!keepFormatting)
                    key = new StyleKey {Format = valueText, Border = false};
                else
                    key = new StyleKey
                    {
                        Bold = cell.Bold, Italic = cell.Italic, Underline = cell.Underline, Fill = cell.BackgroundHex,
                        Align = cell.Align, Format = valueText
                    };

                if (_ids.TryGetValue(key, out var existing))
                    return existing;

                _keys.Add(key);
                // Ids are 1-based positions in _keys, so the first key gets 1, because slot 0 of
                // cellXfs holds the fixed default entry. BuildStylesXml walks _keys in this order,
                // so key n lands at cellXfs position n.
                var id = _keys.Count;
                _ids[key] = id;
                return id;
            }

            /// <summary>Build styles.xml content from the registered cell formats.</summary>
            public string BuildStylesXml()
            {
                // The lists start with fixed entries: one font, two fills and one xf. New fonts
                // therefore get ids from 1, and new fills get ids from 2.
                var fonts = new List<string> {Resources.Strings.SheetType()};
                var fontIndex = new Dictionary<string, int>();
                var fills = new List<string> {Resources.Strings.SheetText(), Resources.Strings.SheetTest()};
                var fillIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var cellXfs = new List<string> {Resources.Strings.SheetInfo()};
                var formats = new List<string>();

                foreach (var key in _keys)
                {
                    // Fonts are shared by bold/italic/underline combination. Bold plus underline
                    // gives key 101, and every later key with the same flags reuses that font id.
                    var fontKey = (key.Bold ? "1" : "0") + (key.Italic ? "1" : "0") + (key.Underline ? "1" : "0");
                    var fontId = 0;
                    if (fontKey.Length > 0 && !fontIndex.TryGetValue(fontKey, out fontId))
                    {
                        var font = new StringBuilder(Resources.Strings.SheetSite());
                        if (key.Bold) font.Append(Resources.Strings.SheetName());
                        if (key.Italic) font.Append(Resources.Strings.SheetNum());
                        if (key.Underline) font.Append(Resources.Strings.SheetNum2());
                        font.Append(Resources.Strings.SheetAny());
                        fonts.Add(font.ToString());
                        fontId = fonts.Count - 1;
                        fontIndex[fontKey] = fontId;
                    }

                    var fillId = 0;
                    // Fills are shared by color, ignoring case, which matches StyleKey.Equals. A
                    // key with no Fill uses fill 0.
                    if (!string.IsNullOrEmpty(key.Fill) && !fillIndex.TryGetValue(key.Fill, out fillId))
                    {
                        fills.Add(Resources.Strings.CellRow() + key.Fill + Resources.Strings.CellData());
                        fillId = fills.Count - 1;
                        fillIndex[key.Fill] = fillId;
                    }

                    var numFmtId = 0;
                    if (key.Format != null)
                    {
                        var idx = formats.IndexOf(key.Format);
                        if (idx < 0)
                        {
                            formats.Add(key.Format);
                            idx = formats.Count - 1;
                        }

                        // Custom number formats are numbered from 164 in the order first seen,
                        // because lower ids belong to the built-in formats. Two keys with the same
                        // code share one id.
                        numFmtId = 164 + idx;
                    }

                    // The xf is built from resource fragments around the numeric ids. The border
                    // id is 1 when Border is set and 0 otherwise, and further fragments are added
                    // for border, number format, fill and alignment.
                    var xf = new StringBuilder(Resources.Strings.SheetWork()).Append(numFmtId).Append(Resources.Strings.SheetItem()).Append(fontId)
                        .Append(Resources.Strings.SheetRow()).Append(fillId).Append(Resources.Strings.SheetEntry()).Append(key.Border != false ? 1 : 0)
                        .Append(Resources.Strings.SheetLine());
                    if (key.Border)
                        xf.Append(Resources.Strings.SheetName2());
                    if (numFmtId != 0)
                        xf.Append(Resources.Strings.SheetNum4());
                    if (fillId != 0)
                        xf.Append(Resources.Strings.SheetNum5());
                    if (!string.IsNullOrEmpty(key.Align))
                        xf.Append(Resources.Strings.SheetCol()).Append(key.Align).Append(Resources.Strings.SheetCell());
                    else
                        xf.Append(Resources.Strings.SheetCount());

                    cellXfs.Add(xf.ToString());
                }

                var sb = new StringBuilder();
                sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
                sb.Append("<styleSheet xmlns=\"" + NsMain + "\">");

                // numFmts is written only when custom codes exist. Its ids follow the same 164+i
                // numbering used in the xf entries.
                if (formats.Count > 0)
                {
                    sb.Append("<numFmts count=\"" + formats.Count + "\">");
                    for (var i = 0; i < formats.Count; i++)
                        sb.Append("<numFmt numFmtId=\"" + (164 + i) + "\" formatCode=\"" + Esc(formats[i]) + "\"/>");
                    sb.Append("</numFmts>");
                }

                sb.Append("<fonts count=\"" + fonts.Count + "\">");
                foreach (var font in fonts) sb.Append(font);
                sb.Append("</fonts>");

                // The counts include the fixed leading entries, so they match the number of
                // elements appended after them.
                sb.Append(Resources.Strings.SheetAttr() + fills.Count + Resources.Strings.SheetEps());
                foreach (var fill in fills) sb.Append(fill);
                sb.Append("</fills>");

                // These parts come wholly from resource fragments and do not depend on the
                // registered keys.
                sb.Append(Resources.Strings.SheetGrid());
                sb.Append(Resources.Strings.SheetDefaults());
                sb.Append(Resources.Strings.SheetPoint()).Append(Resources.Strings.SheetPart()).Append(Resources.Strings.SheetItem2()).Append(Resources.Strings.SheetDevice());
                sb.Append(Resources.Strings.SheetFile());
                sb.Append(Resources.Strings.SheetKms());

                // The cellXfs count is the number of keys plus one for the default entry.
                sb.Append(Resources.Strings.SheetKin() + cellXfs.Count + Resources.Strings.SheetEps());
                foreach (var xf in cellXfs) sb.Append(xf);
                sb.Append(Resources.Strings.SheetLimit());

                sb.Append(Resources.Strings.SheetLine5());
                sb.Append(Resources.Strings.SheetLine6());
                return sb.ToString();
            }

            /// <summary>
            /// Value key used for deduplication: cells with the same flags, fill, alignment, format
            /// and border flag get the same style index.
            /// </summary>
            private class StyleKey
            {
                public bool Bold;
                public bool Italic;
                public bool Underline;
                public string Fill;
                public string Align;
                public string Format; // number-format code or null
                /// <summary>
                /// Border starts true, so every keepFormatting key requests a border. Only the
                /// plain path in GetStyleIndex turns it off.
                /// </summary>
                public bool Border = true;

                public override bool Equals(object obj)
                {
                    if (!(obj is StyleKey k)) return false;
                    // Fill is compared ignoring case, while Align and Format are compared
                    // ordinally.
                    return k.Bold == Bold && k.Italic == Italic && k.Underline == Underline
                           && string.Equals(k.Fill, Fill, StringComparison.OrdinalIgnoreCase)
                           && string.Equals(k.Align, Align, StringComparison.Ordinal)
                           && string.Equals(k.Format, Format, StringComparison.Ordinal)
                           && k.Border == Border;
                }

                public override int GetHashCode()
                {
                    // The three flags fill bits 0 to 2, and a key without a border flips bit 3.
                    // The Fill, Align and Format hashes are shifted by 0, 3 and 5 bits before the
                    // XOR.
                    var h = (Bold ? 1 : 0) | (Italic ? 2 : 0) | (Underline ? 4 : 0);
                    if (Fill != null) h ^= Fill.GetHashCode();
                    if (Align != null) h ^= Align.GetHashCode() << 3;
                    if (Format != null) h ^= Format.GetHashCode() << 5;
                    if (!Border) h ^= 8;
                    return h;
                }
            }
        }
    }
}
