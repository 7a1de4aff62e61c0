/*
 * Reads an .xlsx package straight from its zip entries with LINQ to XML, with no spreadsheet
 * engine involved. ReadInfo parses only workbook.xml to list sheet names and named single-sheet
 * ranges. ReadSheet goes further: it finds one sheet through workbook.xml and its relationships
 * part, and builds a cell-style table from styles.xml and the theme palette. It then parses that
 * sheet's cells, sizes, hidden rows and columns, merges and print area into an XlsxSheet. Font,
 * fill, border, theme and xf lists stay positional, so numeric ids in the XML index them directly.
 * Both public methods report failure through an out error string and return null instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace AlraDex.Core.Xlsx
{
    /// <summary>
    /// Holds no state between calls; each public method opens and disposes its own zip archive, so
    /// calls are independent of one another.
    /// </summary>
    public static class XlsxWorkbookReader
    {
        /// <summary>
        /// SpreadsheetML main namespace; every element in workbook, sheet, styles and
        /// shared-strings XML is qualified with it, and a lookup without it finds nothing.
        /// </summary>
        private static readonly XNamespace Ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        /// <summary>
        /// Namespace of the r:id attribute on sheet elements, which links a sheet to an entry in
        /// the workbook relationships part.
        /// </summary>
        private static readonly XNamespace RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        /// <summary>
        /// Namespace of Relationship elements inside .rels parts; it differs from RelNs, which only
        /// qualifies the r:id attribute.
        /// </summary>
        private static readonly XNamespace PackageRelNs = "http://schemas.openxmlformats.org/package/2006/relationships";
        /// <summary>
        /// DrawingML namespace used by the theme part for clrScheme and its colour slots.
        /// </summary>
        private static readonly XNamespace DrawingNs = "http://schemas.openxmlformats.org/drawingml/2006/main";

        /// <summary>
        /// Light read that parses only workbook.xml and never touches the relationships, styles or
        /// sheet parts. Returns null with error set when the file cannot be opened, the workbook
        /// part is missing, or no usable sheet is listed.
        /// </summary>
        public static XlsxWorkbookInfo ReadInfo(string xlsxPath, out string error)
        {
            error = null;
            try
            {
                // XlsxZip.Open reports its own failure by returning null and filling openError,
                // which is passed through unchanged.
                using (ZipArchive zip = XlsxZip.Open(xlsxPath, out string openError))
                {
                    if (zip == null) { error = openError; return null; }

                    // LoadXml gives null for a missing entry, while malformed XML throws and is
                    // turned into a message by the catch block below.
                    XDocument workbook = LoadXml(zip, "xl/workbook.xml");
                    if (workbook == null) { error = "не удалось прочитать структуру книги"; return null; }

                    WorkbookStructure structure = ReadWorkbookStructure(workbook);
                    if (structure.Sheets.Count == 0) { error = "в книге нет листов"; return null; }

                    var info = new XlsxWorkbookInfo();
                    info.SheetNames.AddRange(structure.Sheets.Select(s => s.Name));
                    info.DefinedRanges.AddRange(structure.DefinedRanges);
                    return info;
                }
            }
            catch (Exception ex)
            {
                // Any exception raised inside the using block becomes a message for the user,
                // including XML parse and I/O errors; the archive has already been disposed by the
                // using statement at this point.
                error = RevitErrors.ExplainFile(xlsxPath, ex);
                return null;
            }
        }

        /// <summary>
        /// Full read of one sheet. A null or blank sheetName selects the first listed sheet;
        /// otherwise the trimmed name is matched ordinally and case-insensitively, and the first
        /// match wins. Returns null with error set on any failure.
        /// </summary>
        public static XlsxSheet ReadSheet(string xlsxPath, string sheetName, out string error)
        {
            error = null;
            try
            {
                using (ZipArchive zip = XlsxZip.Open(xlsxPath, out string openError))
                {
                    if (zip == null) { error = openError; return null; }

                    XDocument workbook = LoadXml(zip, "xl/workbook.xml");
                    // The relationships part is required here because a sheet element carries only
                    // an r:id, not the path of its XML part.
                    XDocument workbookRels = LoadXml(zip, "xl/_rels/workbook.xml.rels");
                    if (workbook == null || workbookRels == null) { error = "не удалось прочитать структуру книги"; return null; }

                    WorkbookStructure structure = ReadWorkbookStructure(workbook);
                    if (structure.Sheets.Count == 0) { error = "в книге нет листов"; return null; }

                    // Example: sheetName " data " matches a sheet named "Data"; a name with no
                    // match makes FindIndex return -1, which leads to the not-found error.
                    int sheetIndex = string.IsNullOrWhiteSpace(sheetName)
                        ? 0
                        : structure.Sheets.FindIndex(s => string.Equals(s.Name, sheetName.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (sheetIndex < 0) { error = "лист «" + sheetName + "» не найден"; return null; }

                    SheetRef sheet = structure.Sheets[sheetIndex];

                    // Maps the sheet's r:id to a zip entry path; null when no Relationship has
                    // that id or its Target is empty.
                    string sheetPath = ResolveSheetPath(workbookRels, sheet.RelId);
                    if (sheetPath == null) { error = "не найден файл листа"; return null; }

                    XDocument sheetDoc = LoadXml(zip, sheetPath);
                    if (sheetDoc == null) { error = "не удалось прочитать лист"; return null; }

                    // Shared strings, styles and theme are optional parts that yield empty lists
                    // when absent. Shared-string cells then get no Text, and every styled cell
                    // falls back to XlsxCellStyle.Default.
                    List<string> shared = ReadSharedStrings(zip);
                    XDocument styles = LoadXml(zip, "xl/styles.xml");
                    // The theme must be read before the styles, because font, fill and border
                    // colours given as theme="n" are resolved while the style lists are built.
                    List<XlsxColor> theme = ReadThemeColors(zip);
                    List<XlsxCellStyle> xfStyles = BuildCellStyles(styles, theme);

                    // Print areas are keyed by the zero-based sheet position, the same index used
                    // to pick the sheet; a missing key leaves printArea null.
                    structure.PrintAreaBySheetIndex.TryGetValue(sheetIndex, out string printArea);
                    // Numbers are formatted with the current culture, so decimal and group
                    // separators in cell Text depend on the machine running the code.
                    return ParseSheetXml(sheetDoc, sheet.Name, shared, xfStyles, printArea, CultureInfo.CurrentCulture);
                }
            }
            catch (Exception ex)
            {
                error = RevitErrors.ExplainFile(xlsxPath, ex);
                return null;
            }
        }

        // ───────── Книга ─────────

        private sealed class WorkbookStructure
        {
            /// <summary>
            /// Sheets in workbook.xml order; an entry lacking a name or an r:id is not added.
            /// </summary>
            public List<SheetRef> Sheets = new List<SheetRef>();
            /// <summary>
            /// Names that resolve to one sheet plus a range XlsxRange can parse; built-in _xlnm
            /// names are excluded.
            /// </summary>
            public List<XlsxDefinedRange> DefinedRanges = new List<XlsxDefinedRange>();
            /// <summary>
            /// Print area per localSheetId, already reduced to a range string with no sheet prefix
            /// and no $ anchors.
            /// </summary>
            public Dictionary<int, string> PrintAreaBySheetIndex = new Dictionary<int, string>();
        }

        /// <summary>
        /// Pairs a sheet's display name with its relationship id; the part path is looked up only
        /// when that sheet is actually read.
        /// </summary>
        private sealed class SheetRef
        {
            public string Name;
            public string RelId;
        }

        /// <summary>
        /// Walks workbook.xml once, first the sheets list and then definedNames. A missing root or
        /// a missing sheets element gives empty lists rather than an error, so the caller reports
        /// that the book has no sheets.
        /// </summary>
        private static WorkbookStructure ReadWorkbookStructure(XDocument workbook)
        {
            var structure = new WorkbookStructure();
            XElement root = workbook.Root;
            if (root == null) return structure;

            XElement sheetsEl = root.Element(Ns + "sheets");
            if (sheetsEl != null)
            {
                foreach (XElement s in sheetsEl.Elements(Ns + "sheet"))
                {
                    string name = (string)s.Attribute("name");
                    string rel = (string)s.Attribute(RelNs + "id");
                    if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(rel))
                        structure.Sheets.Add(new SheetRef { Name = name, RelId = rel });
                }
            }

            XElement defined = root.Element(Ns + "definedNames");
            if (defined == null) return structure;

            foreach (XElement dn in defined.Elements(Ns + "definedName"))
            {
                string name = (string)dn.Attribute("name");
                if (string.IsNullOrEmpty(name)) continue;

                string body = (dn.Value ?? string.Empty).Trim();
                // The built-in print-area name is handled before the general _xlnm filter below,
                // so it is captured instead of skipped. Without a localSheetId it cannot be tied
                // to a sheet and is dropped.
                if (string.Equals(name, "_xlnm.Print_Area", StringComparison.Ordinal))
                {
                    string localSheet = (string)dn.Attribute("localSheetId");
                    if (localSheet != null
                        && int.TryParse(localSheet, NumberStyles.Integer, CultureInfo.InvariantCulture, out int idx))
                    {
                        string area = CleanPrintAreaRef(body);
                        if (!string.IsNullOrEmpty(area)) structure.PrintAreaBySheetIndex[idx] = area;
                    }
                    continue;
                }

                // All other built-in names are ignored.
                if (name.StartsWith("_xlnm", StringComparison.Ordinal)) continue;
                // A name is skipped when its body does not split into a sheet and a range, or when
                // XlsxRange.TryParse rejects the range part.
                if (!TrySplitSheetRef(body, out string sheetName, out string rangeRef)) continue;
                if (!XlsxRange.TryParse(rangeRef, out _, out _, out _, out _)) continue;

                structure.DefinedRanges.Add(new XlsxDefinedRange
                {
                    Name = name,
                    SheetName = sheetName,
                    Ref = rangeRef,
                });
            }

            return structure;
        }

        /// <summary>
        /// Splits "Sheet!Range" at the last '!', strips the $ anchors from the range and unquotes a
        /// quoted sheet name. Example: "'Q''s Data'!$B$2:$F$10" gives sheetName "Q's Data" and
        /// rangeRef "B2:F10". Returns false when either part ends up empty.
        /// </summary>
        private static bool TrySplitSheetRef(string reference, out string sheetName, out string rangeRef)
        {
            sheetName = string.Empty;
            rangeRef = string.Empty;
            if (string.IsNullOrWhiteSpace(reference)) return false;

            string value = reference.Trim();
            // The last '!' is the one used, so a '!' inside a quoted sheet name stays in the name.
            int bang = value.LastIndexOf('!');
            if (bang < 0) return false;

            string part = value.Substring(0, bang).Trim();
            rangeRef = value.Substring(bang + 1).Replace("$", string.Empty).Trim();

            // Inside a quoted name, a doubled apostrophe is the escaped form of one apostrophe.
            if (part.Length >= 2 && part[0] == '\'' && part[part.Length - 1] == '\'')
                part = part.Substring(1, part.Length - 2).Replace("''", "'");

            sheetName = part;
            return sheetName.Length > 0 && rangeRef.Length > 0;
        }

        /// <summary>
        /// Keeps only the range part; a reference with no sheet prefix yields an empty string, not
        /// the bare range.
        /// </summary>
        private static string CleanRangeRef(string reference)
        {
            return TrySplitSheetRef(reference, out _, out string rangeRef) ? rangeRef : string.Empty;
        }

        /// <summary>
        /// Область печати из defined name: $A$1:$D$20 или несколько через запятую.
        /// Несколько областей объединяются в одну рамку (min/max).
        /// </summary>
        private static string CleanPrintAreaRef(string reference)
        {
            if (string.IsNullOrWhiteSpace(reference)) return string.Empty;
            List<string> pieces = SplitPrintAreaPieces(reference);
            // A single piece is returned as its cleaned range text without being parsed.
            if (pieces.Count <= 1) return CleanRangeRef(reference);

            // Example: "Sheet1!$A$1:$B$2,Sheet1!$D$5:$E$9" covers rows 1..9 and columns 1..5, and
            // that bounding box is formatted. Pieces that fail to split or parse are skipped; if
            // none remain the result is empty and no print area is stored.
            int first = int.MaxValue, firstCol = int.MaxValue, last = 0, lastCol = 0;
            bool any = false;
            foreach (string piece in pieces)
            {
                string range = CleanRangeRef(piece);
                if (string.IsNullOrEmpty(range)) continue;
                if (!XlsxRange.TryParse(range, out int r0, out int c0, out int r1, out int c1)) continue;
                if (r0 < first) first = r0;
                if (c0 < firstCol) firstCol = c0;
                if (r1 > last) last = r1;
                if (c1 > lastCol) lastCol = c1;
                any = true;
            }

            return any ? XlsxRange.Format(first, firstCol, last, lastCol) : string.Empty;
        }

        /// <summary>
        /// Splits on commas outside apostrophe quotes, so a sheet name such as 'North, South' stays
        /// in one piece. A doubled apostrophe flips the flag twice and leaves the quote state
        /// unchanged. At least one piece is always returned, even for text with no comma.
        /// </summary>
        private static List<string> SplitPrintAreaPieces(string reference)
        {
            var pieces = new List<string>();
            bool inQuote = false;
            int start = 0;
            for (int i = 0; i < reference.Length; i++)
            {
                char ch = reference[i];
                if (ch == '\'') inQuote = !inQuote;
                else if (ch == ',' && !inQuote)
                {
                    pieces.Add(reference.Substring(start, i - start));
                    start = i + 1;
                }
            }
            pieces.Add(reference.Substring(start));
            return pieces;
        }

        /// <summary>
        /// A Target is relative to the xl folder unless it starts with '/'. Both
        /// "worksheets/sheet1.xml" and "./worksheets/sheet1.xml" become "xl/worksheets/sheet1.xml".
        /// "/xl/worksheets/sheet1.xml" only loses its leading slash, so it matches the zip entry
        /// name.
        /// </summary>
        private static string ResolveSheetPath(XDocument rels, string relId)
        {
            XElement root = rels.Root;
            if (root == null) return null;

            // The first Relationship whose Id matches wins, and the comparison is ordinal and
            // case-sensitive.
            string target = root.Elements(PackageRelNs + "Relationship")
                .Where(r => (string)r.Attribute("Id") == relId)
                .Select(r => (string)r.Attribute("Target"))
                .FirstOrDefault();
            if (string.IsNullOrEmpty(target)) return null;

            if (target.StartsWith("./", StringComparison.Ordinal)) target = target.Substring(2);
            if (!target.StartsWith("/", StringComparison.Ordinal)) return "xl/" + target;
            return target.TrimStart('/');
        }

        // ───────── XML helpers ─────────

        private static XDocument LoadXml(ZipArchive zip, string path)
        {
            ZipArchiveEntry entry = zip.GetEntry(path);
            // An absent entry gives null; parse errors are not caught here and reach the public
            // method's catch block.
            if (entry == null) return null;
            using (Stream stream = entry.Open())
                return XDocument.Load(stream);
        }

        /// <summary>
        /// One entry per si element, in document order, so the numeric v of a shared-string cell
        /// indexes this list directly; rich-text runs are flattened into plain text.
        /// </summary>
        private static List<string> ReadSharedStrings(ZipArchive zip)
        {
            var result = new List<string>();
            XDocument doc = LoadXml(zip, "xl/sharedStrings.xml");
            if (doc?.Root == null) return result;
            foreach (XElement si in doc.Root.Elements(Ns + "si"))
                result.Add(ConcatText(si));
            return result;
        }

        /// <summary>Текст узла со всеми вложениями, кроме подсказок произношения.</summary>
        private static string ConcatText(XElement container)
        {
            if (container == null) return string.Empty;
            // Descendants reaches t elements at any depth, so plain si/t and rich-text r/t runs
            // both work; t nodes under rPh are left out so phonetic runs do not join the visible
            // text.
            return string.Concat(container.Descendants(Ns + "t")
                .Where(t => !t.Ancestors(Ns + "rPh").Any())
                .Select(t => (string)t));
        }

        /// <summary>Inline-строки сохраняют хвостовые переводы строк — обрезаем их.</summary>
        private static string TrimTrailingNewline(string text)
            => string.IsNullOrEmpty(text) ? string.Empty : text.TrimEnd('\r', '\n');

        private static int ParseInt(string text, int fallback)
        {
            // Parsed with the invariant culture; null or non-integer text returns the caller's
            // fallback.
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : fallback;
        }

        private static double? ParseDoubleN(string text)
        {
            // Returns null for absent or unparsable text, so callers can tell "not specified"
            // apart from an explicit zero.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : (double?)null;
        }

        /// <summary>
        /// applyXxx="0" означает, что формат из xf отключён — брать его нельзя
        /// (обычная причина «случайного» курсива/подчёркивания).
        /// </summary>
        private static bool ApplyFlag(XElement xf, string attributeName)
        {
            string v = (string)xf.Attribute(attributeName);
            // An absent attribute counts as applied, so only an explicit "0" or "false" turns a
            // component off.
            if (v == null) return true;
            return v != "0" && !string.Equals(v, "false", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Скрытая строка/столбец в Excel имеет атрибут hidden="1".</summary>
        private static bool IsHidden(XElement element)
        {
            string v = (string)element.Attribute("hidden");
            // An absent or empty attribute means visible; "true" is accepted alongside "1".
            if (string.IsNullOrEmpty(v)) return false;
            return v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
        }

        // ───────── Стили ─────────

        /// <summary>Пользовательские форматы из &lt;numFmts&gt;.</summary>
        private static Dictionary<int, string> ReadCustomNumberFormats(XElement stylesRoot)
        {
            var result = new Dictionary<int, string>();
            XElement numFmts = stylesRoot?.Element(Ns + "numFmts");
            if (numFmts == null) return result;
            foreach (XElement nf in numFmts.Elements(Ns + "numFmt"))
            {
                if (int.TryParse((string)nf.Attribute("numFmtId"), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int id))
                {
                    // A later numFmt with the same id overwrites an earlier one; a missing
                    // formatCode is stored as "General".
                    result[id] = (string)nf.Attribute("formatCode") ?? "General";
                }
            }
            return result;
        }

        /// <summary>
        /// Custom formats take priority over built-in codes for the same id. An id with neither a
        /// custom nor a built-in code falls back to "General".
        /// </summary>
        private static string ResolveNumberFormat(int numFmtId, Dictionary<int, string> customFormats)
        {
            if (customFormats.TryGetValue(numFmtId, out string code) && !string.IsNullOrEmpty(code))
                return code;
            string builtin = XlsxNumberFormat.BuiltinCode(numFmtId);
            return string.IsNullOrEmpty(builtin) ? "General" : builtin;
        }

        /// <summary>
        /// Font fields after resolution, copied into every xf that applies this font.
        /// </summary>
        private struct FontInfo
        {
            public string Name;
            public double SizePt;
            public bool Bold, Italic, Underline, Strike;
            public XlsxColor Color;
        }

        /// <summary>
        /// One FontInfo per font element, in document order, so an xf's fontId indexes this list.
        /// Size defaults to 11 pt and the name to a fixed default when their elements are missing.
        /// </summary>
        private static List<FontInfo> ReadFonts(XElement stylesRoot, List<XlsxColor> themeColors)
        {
            var result = new List<FontInfo>();
            XElement fonts = stylesRoot?.Element(Ns + "fonts");
            if (fonts == null) return result;

            foreach (XElement f in fonts.Elements(Ns + "font"))
            {
                double size = 11;
                // double.TryParse sets size to 0 when it fails, so the default has to be restored
                // explicitly.
                if (!double.TryParse((string)f.Element(Ns + "sz")?.Attribute("val"),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out size)) size = 11;

                result.Add(new FontInfo
                {
                    Name = (string)f.Element(Ns + "name")?.Attribute("val") ?? "Calibri",
                    SizePt = size,
                    Bold = HasFlag(f.Element(Ns + "b")),
                    Italic = HasFlag(f.Element(Ns + "i")),
                    Underline = HasUnderline(f.Element(Ns + "u")),
                    Strike = HasFlag(f.Element(Ns + "strike")),
                    Color = ResolveColor(f.Element(Ns + "color"), themeColors),
                });
            }
            return result;
        }

        /// <summary>
        /// For toggle elements such as b or i, presence alone means on. Examples: a b element with
        /// no val gives true, b val="0" gives false, and no b element at all gives false.
        /// </summary>
        private static bool HasFlag(XElement el)
        {
            if (el == null) return false;
            string v = (string)el.Attribute("val");
            if (v == null) return true;
            return v != "0" && !string.Equals(v, "false", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any val other than "none" counts as underlined, so every underline variant maps to true.
        /// </summary>
        private static bool HasUnderline(XElement el)
        {
            if (el == null) return false;
            string v = (string)el.Attribute("val");
            return v == null || !string.Equals(v, "none", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds one colour per fill element to stay aligned with fillId. A missing pattern, a
        /// missing patternType, "none" and "gray125" all give Empty, and so does a gradient fill,
        /// which has no patternFill.
        /// </summary>
        private static List<XlsxColor> ReadFills(XElement stylesRoot, List<XlsxColor> themeColors)
        {
            var result = new List<XlsxColor>();
            XElement fills = stylesRoot?.Element(Ns + "fills");
            if (fills == null) return result;

            foreach (XElement fill in fills.Elements(Ns + "fill"))
            {
                XElement pattern = fill.Element(Ns + "patternFill");
                string type = (string)pattern?.Attribute("patternType");
                if (pattern == null || type == null || type == "none" || type == "gray125")
                {
                    result.Add(XlsxColor.Empty);
                    continue;
                }
                // rgb берём из fgColor: именно цвет закраски, не фона.
                result.Add(ResolveColor(pattern.Element(Ns + "fgColor"), themeColors));
            }
            return result;
        }

        /// <summary>
        /// Style and colour for each of the four sides, copied into every xf that applies this
        /// border.
        /// </summary>
        private struct BorderInfo
        {
            public XlsxBorderStyle Left, Right, Top, Bottom;
            public XlsxColor LeftColor, RightColor, TopColor, BottomColor;
        }

        /// <summary>
        /// One BorderInfo per border element, in order, for lookup by borderId. A missing side gets
        /// style None and an empty colour; diagonal borders are not read.
        /// </summary>
        private static List<BorderInfo> ReadBorders(XElement stylesRoot, List<XlsxColor> themeColors)
        {
            var result = new List<BorderInfo>();
            XElement borders = stylesRoot?.Element(Ns + "borders");
            if (borders == null) return result;

            foreach (XElement b in borders.Elements(Ns + "border"))
            {
                XElement left = b.Element(Ns + "left"), right = b.Element(Ns + "right");
                XElement top = b.Element(Ns + "top"), bottom = b.Element(Ns + "bottom");
                result.Add(new BorderInfo
                {
                    Left = BorderStyleOf(left), LeftColor = ResolveColor(left?.Element(Ns + "color"), themeColors),
                    Right = BorderStyleOf(right), RightColor = ResolveColor(right?.Element(Ns + "color"), themeColors),
                    Top = BorderStyleOf(top), TopColor = ResolveColor(top?.Element(Ns + "color"), themeColors),
                    Bottom = BorderStyleOf(bottom), BottomColor = ResolveColor(bottom?.Element(Ns + "color"), themeColors),
                });
            }
            return result;
        }

        /// <summary>
        /// A missing or unrecognised style name maps to None instead of failing.
        /// </summary>
        private static XlsxBorderStyle BorderStyleOf(XElement side)
        {
            string v = (string)side?.Attribute("style");
            if (string.IsNullOrEmpty(v)) return XlsxBorderStyle.None;
            switch (v)
            {
                case "hair": return XlsxBorderStyle.Hair;
                case "thin": return XlsxBorderStyle.Thin;
                case "medium": return XlsxBorderStyle.Medium;
                case "thick": return XlsxBorderStyle.Thick;
                case "double": return XlsxBorderStyle.Double;
                case "dotted": return XlsxBorderStyle.Dotted;
                case "dashed": return XlsxBorderStyle.Dashed;
                case "dashDot": return XlsxBorderStyle.DashDot;
                case "dashDotDot": return XlsxBorderStyle.DashDotDot;
                case "slantDashDot": return XlsxBorderStyle.SlantDashDot;
                case "mediumDashed": return XlsxBorderStyle.MediumDashed;
                case "mediumDashDot": return XlsxBorderStyle.MediumDashDot;
                case "mediumDashDotDot": return XlsxBorderStyle.MediumDashDotDot;
                default: return XlsxBorderStyle.None;
            }
        }

        /// <summary>
        /// Builds the cellXfs table that a cell's s attribute indexes. Each xf starts from a new
        /// XlsxCellStyle and copies only the parts whose apply flag is not off and whose id falls
        /// inside the matching list. Otherwise those fields keep the XlsxCellStyle defaults. With
        /// no styles part every list is empty and so is the result.
        /// </summary>
        private static List<XlsxCellStyle> BuildCellStyles(XDocument stylesDoc, List<XlsxColor> themeColors)
        {
            XElement stylesRoot = stylesDoc?.Root;
            Dictionary<int, string> customFormats = ReadCustomNumberFormats(stylesRoot);
            List<FontInfo> fonts = ReadFonts(stylesRoot, themeColors);
            List<XlsxColor> fills = ReadFills(stylesRoot, themeColors);
            List<BorderInfo> borders = ReadBorders(stylesRoot, themeColors);

            var result = new List<XlsxCellStyle>();
            XElement cellXfs = stylesRoot?.Element(Ns + "cellXfs");
            if (cellXfs == null) return result;

            foreach (XElement xf in cellXfs.Elements(Ns + "xf"))
            {
                var style = new XlsxCellStyle();

                if (ApplyFlag(xf, "applyFont"))
                {
                    // The -1 fallback makes a missing fontId fail the range check instead of
                    // silently selecting the first font.
                    int fontId = ParseInt((string)xf.Attribute("fontId"), -1);
                    if (fontId >= 0 && fontId < fonts.Count)
                    {
                        FontInfo f = fonts[fontId];
                        style.FontName = f.Name;
                        style.FontSizePt = f.SizePt;
                        style.Bold = f.Bold;
                        style.Italic = f.Italic;
                        style.Underline = f.Underline;
                        style.Strike = f.Strike;
                        style.TextColor = f.Color;
                    }
                }

                if (ApplyFlag(xf, "applyFill"))
                {
                    int fillId = ParseInt((string)xf.Attribute("fillId"), -1);
                    if (fillId >= 0 && fillId < fills.Count)
                        style.Fill = fills[fillId];
                }

                if (ApplyFlag(xf, "applyBorder"))
                {
                    int borderId = ParseInt((string)xf.Attribute("borderId"), -1);
                    if (borderId >= 0 && borderId < borders.Count)
                    {
                        BorderInfo b = borders[borderId];
                        style.BorderLeft = b.Left; style.BorderLeftColor = b.LeftColor;
                        style.BorderRight = b.Right; style.BorderRightColor = b.RightColor;
                        style.BorderTop = b.Top; style.BorderTopColor = b.TopColor;
                        style.BorderBottom = b.Bottom; style.BorderBottomColor = b.BottomColor;
                    }
                }

                if (ApplyFlag(xf, "applyAlignment"))
                {
                    XElement align = xf.Element(Ns + "alignment");
                    if (align != null)
                    {
                        style.HAlign = HAlignOf((string)align.Attribute("horizontal"));
                        style.VAlign = VAlignOf((string)align.Attribute("vertical"));
                        // Only the literal "1" turns wrapping on; any other value, including
                        // "true", leaves it off.
                        style.WrapText = (string)align.Attribute("wrapText") == "1";
                        // textRotation is copied as the raw integer from the file, with no
                        // conversion.
                        style.TextRotation = ParseInt((string)align.Attribute("textRotation"), 0);
                    }
                }

                if (ApplyFlag(xf, "applyNumberFormat"))
                {
                    // A missing numFmtId is resolved as id 0.
                    int numFmtId = ParseInt((string)xf.Attribute("numFmtId"), 0);
                    style.NumberFormat = ResolveNumberFormat(numFmtId, customFormats);
                }

                result.Add(style);
            }
            return result;
        }

        private static XlsxHAlign HAlignOf(string v)
        {
            // Missing or unknown values map to General.
            switch (v)
            {
                case "left": return XlsxHAlign.Left;
                case "center": return XlsxHAlign.Center;
                case "right": return XlsxHAlign.Right;
                case "fill": return XlsxHAlign.Fill;
                case "justify": return XlsxHAlign.Justify;
                case "centerContinuous": return XlsxHAlign.CenterContinuous;
                case "distributed": return XlsxHAlign.Distributed;
                default: return XlsxHAlign.General;
            }
        }

        private static XlsxVAlign VAlignOf(string v)
        {
            // Missing or unknown values, and an explicit "bottom", all map to Bottom.
            switch (v)
            {
                case "top": return XlsxVAlign.Top;
                case "center": return XlsxVAlign.Center;
                case "justify": return XlsxVAlign.Justify;
                case "distributed": return XlsxVAlign.Distributed;
                default: return XlsxVAlign.Bottom;
            }
        }

        // ───────── Цвета ─────────

        /// <summary>
        /// Цвета темы (xl/theme/theme1.xml). Порядок в индексе и у Excel иной:
        /// dk1/lt1, dk2/lt2 меняются местами (0..3), дальше акценты и гиперссылки.
        /// </summary>
        private static List<XlsxColor> ReadThemeColors(ZipArchive zip)
        {
            var result = new List<XlsxColor>();
            // Only theme1.xml and its first clrScheme are read; a missing part gives an empty
            // list, and every theme reference then resolves to Empty.
            XDocument theme = LoadXml(zip, "xl/theme/theme1.xml");
            XElement scheme = theme?.Root?.Descendants(DrawingNs + "clrScheme").FirstOrDefault();
            if (scheme == null) return result;

            string[] order =
            {
                "lt1", "dk1", "lt2", "dk2",
                "accent1", "accent2", "accent3", "accent4", "accent5", "accent6",
                "hlink", "folHlink",
            };
            // Each of the twelve slots adds exactly one entry, Empty when the slot or its colour
            // child is missing, so theme="n" always reaches the intended slot.
            foreach (string tag in order)
            {
                XElement slot = scheme.Element(DrawingNs + tag);
                XElement color = slot?.Elements().FirstOrDefault();
                // A system colour (sysClr) is taken from its lastClr attribute and any other
                // colour child from val; a child with neither parses to Empty.
                result.Add(color == null ? XlsxColor.Empty :
                    ParseHexColor(color.Name.LocalName == "sysClr"
                        ? (string)color.Attribute("lastClr")
                        : (string)color.Attribute("val")));
            }
            return result;
        }

        /// <summary>Цвет из элемента вида 1E3A5F / FF1E3A5F / indexed="12" / theme="4" tint="-0.2".</summary>
        private static XlsxColor ResolveColor(XElement colorEl, List<XlsxColor> themeColors)
        {
            // Precedence is rgb, then indexed, then theme. An element with none of these gives
            // Empty, and only theme colours are tinted.
            if (colorEl == null) return XlsxColor.Empty;

            string rgb = (string)colorEl.Attribute("rgb");
            if (!string.IsNullOrEmpty(rgb)) return ParseHexColor(rgb);

            XAttribute indexed = colorEl.Attribute("indexed");
            if (indexed != null)
            {
                // Indexes 64 and 65, and any value outside the 64-entry palette, resolve to Empty.
                if (int.TryParse((string)indexed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int idx)
                    && idx != 64 && idx != 65 && idx >= 0 && idx < IndexedPalette.Length)
                    return IndexedPalette[idx];
                return XlsxColor.Empty;
            }

            XAttribute theme = colorEl.Attribute("theme");
            if (theme != null)
            {
                // An index past the end of the theme list gives Empty; with no theme part, every
                // index does.
                if (!int.TryParse((string)theme, NumberStyles.Integer, CultureInfo.InvariantCulture, out int ti)
                    || ti < 0 || ti >= themeColors.Count)
                    return XlsxColor.Empty;

                XlsxColor color = themeColors[ti];
                XAttribute tint = colorEl.Attribute("tint");
                if (tint != null
                    && double.TryParse((string)tint, NumberStyles.Float, CultureInfo.InvariantCulture, out double t)
                    && t != 0)
                    return ApplyTint(color, t);
                return color;
            }

            return XlsxColor.Empty;
        }

        private static XlsxColor ParseHexColor(string hex)
        {
            if (string.IsNullOrEmpty(hex)) return XlsxColor.Empty;
            hex = hex.Trim();
            // An eight-digit value carries a leading alpha byte, which is dropped rather than
            // applied. Example: "FF8040A0" becomes "8040A0", which gives r=128, g=64, b=160.
            if (hex.Length == 8) hex = hex.Substring(2); // AARRGGBB
            // Any length other than 6 at this point, or a pair that is not hex, gives Empty.
            if (hex.Length != 6) return XlsxColor.Empty;
            if (!byte.TryParse(hex.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte r)) return XlsxColor.Empty;
            if (!byte.TryParse(hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte g)) return XlsxColor.Empty;
            if (!byte.TryParse(hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b)) return XlsxColor.Empty;
            return XlsxColor.FromRgb(r, g, b);
        }

        /// <summary>
        /// Тонировка цвета темы как у Excel: tint в пространстве HLS,
        /// смещается компонента lightness L.
        /// </summary>
        private static XlsxColor ApplyTint(XlsxColor color, double tint)
        {
            // Empty colours pass through untouched.
            if (!color.HasValue) return color;

            RgbToHls(color.R, color.G, color.B, out double h, out double l, out double s);

            // Lightness is adjusted on a 0..255 scale while hue and saturation are kept. A
            // negative tint darkens towards 0 and a positive one lightens towards 255. Example
            // with l=0.5 (127.5): tint -0.25 gives 95.625, and tint 0.4 gives 127.5*0.6 + 102 =
            // 178.5, that is l=0.7.
            double lum;
            double lScaled = l * 255.0;
            if (tint < 0)
                lum = lScaled * (1.0 + tint);
            else
                lum = lScaled * (1.0 - tint) + (255.0 - 255.0 * (1.0 - tint));
            // The clamp keeps lightness in range when a tint lies outside -1..1.
            if (lum < 0) lum = 0;
            if (lum > 255) lum = 255;

            HlsToRgb(h, lum / 255.0, s, out double r, out double g, out double b);
            return XlsxColor.FromRgb(ToByte(r), ToByte(g), ToByte(b));
        }

        /// <summary>
        /// Converts RGB to HLS with every output in 0..1, where h is a fraction of a full turn.
        /// Greys, whose max and min nearly coincide, get h=0 and s=0. Example: pure red (255,0,0)
        /// gives l=0.5, s=1 and h=0.
        /// </summary>
        private static void RgbToHls(byte r, byte g, byte b, out double h, out double l, out double s)
        {
            double rf = r / 255.0, gf = g / 255.0, bf = b / 255.0;
            double max = Math.Max(rf, Math.Max(gf, bf));
            double min = Math.Min(rf, Math.Min(gf, bf));

            l = (max + min) / 2.0;
            if (max - min < 1e-9)
            {
                h = 0; s = 0;
                return;
            }

            double delta = max - min;
            double sum = max + min;
            s = l <= 0.5 ? delta / sum : delta / (2 - sum);

            // The +6 in the red sector keeps the hue non-negative when blue exceeds green, before
            // the division by 6 below.
            if (max == rf)
                h = (gf - bf) / delta + (gf < bf ? 6 : 0);
            else if (max == gf)
                h = (bf - rf) / delta + 2;
            else
                h = (rf - gf) / delta + 4;
            h = h / 6.0;
        }

        /// <summary>
        /// Inverse of RgbToHls with channels in 0..1; zero saturation puts the lightness on all
        /// three channels. The ±1/3 hue offsets select the red and blue channels.
        /// </summary>
        private static void HlsToRgb(double h, double l, double s, out double r, out double g, out double b)
        {
            if (s <= 0)
            {
                r = g = b = l;
                return;
            }

            double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
            double p = 2 * l - q;
            r = HueToRgb(p, q, h + 1.0 / 3.0);
            g = HueToRgb(p, q, h);
            b = HueToRgb(p, q, h - 1.0 / 3.0);
        }

        private static double HueToRgb(double p, double q, double t)
        {
            // t is first wrapped into 0..1. The ramp then rises over the first sixth, stays at q
            // up to one half, falls until two thirds, and stays at p after that.
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1.0 / 6.0) return p + (q - p) * 6 * t;
            if (t < 0.5) return q;
            if (t < 2.0 / 3.0) return p + (q - p) * (2.0 / 3.0 - t) * 6;
            return p;
        }

        private static byte ToByte(double component01)
        {
            // Scales 0..1 to 0..255, clamps, and rounds halves away from zero, so 0.5 becomes
            // 127.5 and then 128.
            double v = component01 * 255.0;
            if (v < 0) v = 0;
            if (v > 255) v = 255;
            return (byte)Math.Round(v, MidpointRounding.AwayFromZero);
        }

        /// <summary>Стандартная палитра 64 цветов Excel (индексы indexed=0..63).</summary>
        private static readonly XlsxColor[] IndexedPalette =
        {
            XlsxColor.FromRgb(0,0,0), XlsxColor.FromRgb(255,255,255), XlsxColor.FromRgb(255,0,0), XlsxColor.FromRgb(0,255,0),
            XlsxColor.FromRgb(0,0,255), XlsxColor.FromRgb(255,255,0), XlsxColor.FromRgb(255,0,255), XlsxColor.FromRgb(0,255,255),
            XlsxColor.FromRgb(0,0,0), XlsxColor.FromRgb(255,255,255), XlsxColor.FromRgb(255,0,0), XlsxColor.FromRgb(0,255,0),
            XlsxColor.FromRgb(0,0,255), XlsxColor.FromRgb(255,255,0), XlsxColor.FromRgb(255,0,255), XlsxColor.FromRgb(0,255,255),
            XlsxColor.FromRgb(128,0,0), XlsxColor.FromRgb(0,128,0), XlsxColor.FromRgb(0,0,128), XlsxColor.FromRgb(128,128,0),
            XlsxColor.FromRgb(128,0,128), XlsxColor.FromRgb(0,128,128), XlsxColor.FromRgb(192,192,192), XlsxColor.FromRgb(128,128,128),
            XlsxColor.FromRgb(153,153,255), XlsxColor.FromRgb(153,51,102), XlsxColor.FromRgb(255,255,204), XlsxColor.FromRgb(204,255,255),
            XlsxColor.FromRgb(102,0,102), XlsxColor.FromRgb(255,128,128), XlsxColor.FromRgb(0,102,204), XlsxColor.FromRgb(204,204,255),
            XlsxColor.FromRgb(0,0,128), XlsxColor.FromRgb(255,0,255), XlsxColor.FromRgb(255,255,0), XlsxColor.FromRgb(0,255,255),
            XlsxColor.FromRgb(128,0,128), XlsxColor.FromRgb(128,0,0), XlsxColor.FromRgb(0,128,128), XlsxColor.FromRgb(0,0,255),
            XlsxColor.FromRgb(0,204,255), XlsxColor.FromRgb(204,255,255), XlsxColor.FromRgb(204,255,204), XlsxColor.FromRgb(255,255,153),
            XlsxColor.FromRgb(153,204,255), XlsxColor.FromRgb(255,153,204), XlsxColor.FromRgb(204,153,255), XlsxColor.FromRgb(255,204,153),
            XlsxColor.FromRgb(51,102,255), XlsxColor.FromRgb(51,204,204), XlsxColor.FromRgb(153,204,0), XlsxColor.FromRgb(255,204,0),
            XlsxColor.FromRgb(255,153,0), XlsxColor.FromRgb(255,102,0), XlsxColor.FromRgb(102,102,153), XlsxColor.FromRgb(150,150,150),
            XlsxColor.FromRgb(0,51,102), XlsxColor.FromRgb(51,153,102), XlsxColor.FromRgb(0,51,0), XlsxColor.FromRgb(51,51,0),
            XlsxColor.FromRgb(153,51,0), XlsxColor.FromRgb(153,51,102), XlsxColor.FromRgb(51,51,153), XlsxColor.FromRgb(51,51,51),
        };

        // ───────── Лист ─────────

        private static XlsxSheet ParseSheetXml(
            XDocument sheetDoc, string sheetName, List<string> sharedStrings,
            List<XlsxCellStyle> xfStyles, string printArea, CultureInfo culture)
        {
            // The returned sheet always carries the name and print area, even when the XML has no
            // root.
            var sheet = new XlsxSheet { Name = sheetName, PrintArea = printArea };
            XElement root = sheetDoc.Root;
            if (root == null) return sheet;

            // dimension
            string dimension = (string)root.Element(Ns + "dimension")?.Attribute("ref");
            int r0 = 0, c0 = 0, r1 = 0, c1 = 0;
            // A dimension that parses is taken as the used range; otherwise the bounds are
            // computed from the cells actually read below.
            bool hasDimension = !string.IsNullOrEmpty(dimension)
                && XlsxRange.TryParse(dimension, out r0, out c0, out r1, out c1);
            if (hasDimension)
            {
                sheet.FirstRow = r0; sheet.FirstCol = c0; sheet.LastRow = r1; sheet.LastCol = c1;
            }

            // размеры по умолчанию
            XElement sheetFormat = root.Element(Ns + "sheetFormatPr");
            if (sheetFormat != null)
            {
                // Defaults are stored only when present, so the XlsxSheet's own defaults stay in
                // place otherwise.
                double? defW = ParseDoubleN((string)sheetFormat.Attribute("defaultColWidth"));
                double? defH = ParseDoubleN((string)sheetFormat.Attribute("defaultRowHeight"));
                if (defW.HasValue) sheet.DefaultColumnWidthChars = defW.Value;
                if (defH.HasValue) sheet.DefaultRowHeightPt = defH.Value;
            }

            // ширины столбцов
            XElement cols = root.Element(Ns + "cols");
            if (cols != null)
            {
                foreach (XElement col in cols.Elements(Ns + "col"))
                {
                    // A col element covers columns min..max; for example min=2, max=4, width=15
                    // sets columns 2, 3 and 4 to 15. Entries with a non-positive min, or with max
                    // below min, are skipped.
                    int min = ParseInt((string)col.Attribute("min"), 0);
                    int max = ParseInt((string)col.Attribute("max"), 0);
                    if (min <= 0 || max < min) continue;
                    // Capping max at the sheet's column limit keeps both loops bounded.
                    if (max > 16384) max = 16384;
                    double? width = ParseDoubleN((string)col.Attribute("width"));
                    if (width.HasValue)
                        for (int c = min; c <= max; c++) sheet.ColumnWidthChars[c] = width.Value;
                    // Hidden columns are recorded even when no width is given.
                    if (IsHidden(col))
                        for (int c = min; c <= max; c++) sheet.HiddenColumns.Add(c);
                }
            }

            // данные
            int minRow = int.MaxValue, maxRow = 0, minCol = int.MaxValue, maxColSeen = 0;
            bool hasCells = false;

            XElement sheetData = root.Element(Ns + "sheetData");
            if (sheetData != null)
            {
                foreach (XElement rowEl in sheetData.Elements(Ns + "row"))
                {
                    // A row without a positive r attribute is skipped together with all of its
                    // cells.
                    int rowIndex = ParseInt((string)rowEl.Attribute("r"), 0);
                    if (rowIndex <= 0) continue;

                    double? rowH = ParseDoubleN((string)rowEl.Attribute("ht"));
                    // Row height is stored only when ht is present; other rows use the default
                    // height.
                    if (rowH.HasValue) sheet.RowHeightPt[rowIndex] = rowH.Value;
                    if (IsHidden(rowEl)) sheet.HiddenRows.Add(rowIndex);

                    foreach (XElement cEl in rowEl.Elements(Ns + "c"))
                    {
                        // Cells without an r reference are skipped, not placed by their order. The
                        // row index comes from the row element, and only the column is taken from
                        // the cell reference.
                        string r = (string)cEl.Attribute("r");
                        if (string.IsNullOrEmpty(r)
                            || !XlsxRange.TryParseCell(r, out int rowIdx, out int colIdx))
                            continue;

                        string sAttr = (string)cEl.Attribute("s");
                        int? styleIndex = null;
                        // An s value that is not an integer is treated as no style at all.
                        if (sAttr != null && int.TryParse(sAttr, NumberStyles.Integer, CultureInfo.InvariantCulture, out int si))
                            styleIndex = si;

                        XElement vEl = cEl.Element(Ns + "v");
                        XElement isEl = cEl.Element(Ns + "is");
                        string type = (string)cEl.Attribute("t");

                        // An inlineStr cell needs its is child; every other type counts as having
                        // a value only when a v element is present.
                        bool hasValue = vEl != null || (type == "inlineStr" && isEl != null);
                        if (!hasValue && !styleIndex.HasValue) continue; // пустая ячейка без стиля нам не нужна

                        var cell = new XlsxCell { Row = rowIndex, Col = colIdx };
                        // Formula presence is what distinguishes a formula cell; the cached result in <v>
                        // (and its number format) do not count as hard-typed input.
                        cell.IsFormula = cEl.Element(Ns + "f") != null;
                        // No s attribute, or an index outside the style table, falls back to
                        // XlsxCellStyle.Default.
                        cell.Style = (styleIndex.HasValue && styleIndex.Value >= 0 && styleIndex.Value < xfStyles.Count)
                            ? xfStyles[styleIndex.Value] : XlsxCellStyle.Default;

                        // The style must be set before FillCellValue, which formats numbers with
                        // cell.Style.NumberFormat.
                        if (hasValue) FillCellValue(cell, type, vEl, isEl, sharedStrings, culture);

                        // A later cell with the same row and column replaces the earlier one.
                        sheet.Cells[XlsxSheet.Key(rowIndex, colIdx)] = cell;
                        hasCells = true;
                        if (rowIndex < minRow) minRow = rowIndex;
                        if (rowIndex > maxRow) maxRow = rowIndex;
                        if (colIdx < minCol) minCol = colIdx;
                        if (colIdx > maxColSeen) maxColSeen = colIdx;
                    }
                }
            }

            // A sheet without cells has no used range, whatever dimension it declares (Excel
            // writes "A1" for an empty sheet).
            if (!hasCells) { sheet.LastRow = 0; sheet.LastCol = 0; }
            else if (!hasDimension)
            {
                // Observed bounds replace the range only when no dimension was declared; a
                // declared dimension is kept even if the cells found span a different area.
                sheet.FirstRow = minRow; sheet.LastRow = maxRow;
                sheet.FirstCol = minCol; sheet.LastCol = maxColSeen;
            }

            // объединения
            XElement mergeCells = root.Element(Ns + "mergeCells");
            if (mergeCells != null)
            {
                foreach (XElement m in mergeCells.Elements(Ns + "mergeCell"))
                {
                    string rng = (string)m.Attribute("ref");
                    // Merge refs that XlsxRange cannot parse are dropped.
                    if (!string.IsNullOrEmpty(rng)
                        && XlsxRange.TryParse(rng, out int mr0, out int mc0, out int mr1, out int mc1))
                        sheet.Merges.Add(new XlsxMerge { RowFrom = mr0, ColFrom = mc0, RowTo = mr1, ColTo = mc1 });
                }
            }

            return sheet;
        }

        private static void FillCellValue(XlsxCell cell, string type, XElement vEl, XElement isEl,
            List<string> sharedStrings, CultureInfo culture)
        {
            // RawValue gets the text as stored and Text gets what is shown, depending on the t
            // attribute.
            switch (type)
            {
                case "s":
                {
                    // The value is an index into the shared-string list. Example: v "3" shows
                    // sharedStrings[3], while a non-numeric or out-of-range index leaves Text
                    // unset.
                    string raw = vEl == null ? string.Empty : (string)vEl;
                    cell.RawValue = raw;
                    if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int idx)
                        && idx >= 0 && idx < sharedStrings.Count)
                        cell.Text = TrimTrailingNewline(sharedStrings[idx]);
                    break;
                }
                case "inlineStr":
                    string inline = ConcatText(isEl);
                    // RawValue keeps any trailing line breaks of the inline text, and Text drops
                    // them.
                    cell.RawValue = inline;
                    cell.Text = TrimTrailingNewline(inline);
                    break;
                case "str":
                {
                    // "str" stores the text directly in v.
                    string raw = vEl == null ? string.Empty : (string)vEl;
                    cell.RawValue = raw;
                    cell.Text = TrimTrailingNewline(raw);
                    break;
                }
                case "b":
                {
                    string raw = vEl == null ? string.Empty : (string)vEl;
                    cell.RawValue = raw;
                    // Booleans are shown as the Russian words for TRUE and FALSE; any v other than
                    // "1" counts as false.
                    cell.Text = raw == "1" ? "ИСТИНА" : "ЛОЖЬ";
                    break;
                }
                case "e":
                {
                    string raw = vEl == null ? string.Empty : (string)vEl;
                    cell.RawValue = raw;
                    // Error codes are shown exactly as stored.
                    cell.Text = raw;
                    break;
                }
                default:
                {
                    // Any other t, including none, is numeric. The stored text is parsed with the
                    // invariant culture and then formatted with the style's number format and the
                    // given culture. Example: v "1234.5" gives Number 1234.5 and IsNumber true.
                    string raw = vEl == null ? string.Empty : (string)vEl;
                    cell.RawValue = raw;
                    if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                    {
                        cell.Number = d;
                        cell.IsNumber = true;
                        cell.Text = XlsxNumberFormat.Format(d, cell.Style.NumberFormat, culture);
                    }
                    else
                    {
                        // Text that does not parse as a number is shown raw, and IsNumber stays
                        // false.
                        cell.Text = raw;
                    }
                    break;
                }
            }
        }
    }
}
