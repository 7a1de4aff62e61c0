/*
 * Turns a spreadsheet zip package into in-memory workbook and worksheet objects. ReadWorkbook
 * parses only the workbook part, for sheet names and defined ranges. ReadSheet also finds the
 * sheet's part through the relationships part, loads shared strings, theme colours and styles,
 * then streams the sheet XML through ReadWorksheet. During the row scan, text-carrying cells go
 * straight into the worksheet, while styled blanks and value cells with empty text are parked in a
 * RowScanState. Only after the whole sheet is read are content bounds computed, and parked cells
 * are admitted if they fall inside those bounds or a kept print-area or defined-range rectangle.
 * Both public methods catch exceptions and report failure by returning null with a message in the
 * out error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Batching
{
    /// <summary>
    /// Reads .xlsx workbooks straight from the zip package: the sheet list and
    /// defined names come from the workbook part, the sheet's part is resolved
    /// through the workbook relationships, and the sheet XML is streamed into a
    /// <see cref="Worksheet"/> with shared strings, styles and theme colours applied.
    /// The sheet's print area and defined ranges are kept so styled blank cells
    /// outside them can be dropped.
    /// </summary>
    public static class XlsxWorkbookReader
    {
        /// <summary>
        /// XML namespaces supplied by Messages: Ns is matched against spreadsheet element names and
        /// reader.NamespaceURI, RelNs qualifies the sheet's relationship-id attribute, PackageRelNs
        /// the relationship elements, and DrawingNs the theme part's colour scheme.
        /// </summary>
        private static readonly XNamespace Ns = Messages.De();
        private static readonly XNamespace RelNs = Messages.DF();
        private static readonly XNamespace PackageRelNs = Messages.cv();
        private static readonly XNamespace DrawingNs = Messages.fE();

        /// <summary>
        /// Fixed 64-entry palette for colour elements that carry an indexed attribute; ReadColor
        /// handles 64 and 65 explicitly, looks up 0–63 here and returns an empty colour for any
        /// other index.
        /// </summary>
        private static readonly RgbColor[] IndexedPalette = new RgbColor[]
        {
            RgbColor.FromRgb(0, 0, 0), RgbColor.FromRgb(255, 255, 255), RgbColor.FromRgb(255, 0, 0), RgbColor.FromRgb(0, 255, 0),
            RgbColor.FromRgb(0, 0, 255), RgbColor.FromRgb(255, 255, 0), RgbColor.FromRgb(255, 0, 255), RgbColor.FromRgb(0, 255, 255),
            RgbColor.FromRgb(0, 0, 0), RgbColor.FromRgb(255, 255, 255), RgbColor.FromRgb(255, 0, 0), RgbColor.FromRgb(0, 255, 0),
            RgbColor.FromRgb(0, 0, 255), RgbColor.FromRgb(255, 255, 0), RgbColor.FromRgb(255, 0, 255), RgbColor.FromRgb(0, 255, 255),
            RgbColor.FromRgb(128, 0, 0), RgbColor.FromRgb(0, 128, 0), RgbColor.FromRgb(0, 0, 128), RgbColor.FromRgb(128, 128, 0),
            RgbColor.FromRgb(128, 0, 128), RgbColor.FromRgb(0, 128, 128), RgbColor.FromRgb(192, 192, 192), RgbColor.FromRgb(128, 128, 128),
            RgbColor.FromRgb(153, 153, 255), RgbColor.FromRgb(153, 51, 102), RgbColor.FromRgb(255, 255, 204), RgbColor.FromRgb(204, 255, 255),
            RgbColor.FromRgb(102, 0, 102), RgbColor.FromRgb(255, 128, 128), RgbColor.FromRgb(0, 102, 204), RgbColor.FromRgb(204, 204, 255),
            RgbColor.FromRgb(0, 0, 128), RgbColor.FromRgb(255, 0, 255), RgbColor.FromRgb(255, 255, 0), RgbColor.FromRgb(0, 255, 255),
            RgbColor.FromRgb(128, 0, 128), RgbColor.FromRgb(128, 0, 0), RgbColor.FromRgb(0, 128, 128), RgbColor.FromRgb(0, 0, 255),
            RgbColor.FromRgb(0, 204, 255), RgbColor.FromRgb(204, 255, 255), RgbColor.FromRgb(204, 255, 204), RgbColor.FromRgb(255, 255, 153),
            RgbColor.FromRgb(153, 204, 255), RgbColor.FromRgb(255, 153, 204), RgbColor.FromRgb(204, 153, 255), RgbColor.FromRgb(255, 204, 153),
            RgbColor.FromRgb(51, 102, 255), RgbColor.FromRgb(51, 204, 204), RgbColor.FromRgb(153, 204, 0), RgbColor.FromRgb(255, 204, 0),
            RgbColor.FromRgb(255, 153, 0), RgbColor.FromRgb(255, 102, 0), RgbColor.FromRgb(102, 102, 153), RgbColor.FromRgb(150, 150, 150),
            RgbColor.FromRgb(0, 51, 102), RgbColor.FromRgb(51, 153, 102), RgbColor.FromRgb(0, 51, 0), RgbColor.FromRgb(51, 51, 0),
            RgbColor.FromRgb(153, 51, 0), RgbColor.FromRgb(153, 51, 102), RgbColor.FromRgb(51, 51, 153), RgbColor.FromRgb(51, 51, 51)
        };

        /// <summary>
        /// Reads the workbook's sheet list and any defined names.
        /// </summary>
        public static Workbook ReadWorkbook(string path, out string error)
        {
            // Cleared first, so a successful return leaves error null; only the failure paths
            // below set it.
            error = null;
            try
            {
                using System.IO.Compression.ZipArchive archive = ZipArchiveOpener.OpenZip(path, out string openError);
                // OpenZip signals failure with a null archive and its own message, which is passed
                // on unchanged.
                if (archive == null) { error = openError; return null; }

                // The workbook part is required because it holds the sheet list, so a missing or
                // unreadable part is an error.
                System.Xml.Linq.XDocument workbookXml = LoadPart(archive, Messages.cR(), Messages.DE());
                if (workbookXml == null) { error = Messages.cT(); return null; }

                ParsedWorkbook parsed = ParseWorkbook(workbookXml);
                // A workbook whose sheet elements all lack a name or relationship id ends up with
                // an empty list and is rejected here.
                if (parsed.Sheets.Count == 0) { error = Messages.ct(); return null; }

                Workbook workbook = new Workbook();
                // Only names reach the caller; relationship ids stay private, so ReadSheet
                // re-parses the workbook part itself to map a name back to its part.
                workbook.SheetNames.AddRange(parsed.Sheets.Select(sheet => sheet.Name));
                workbook.DefinedRanges.AddRange(parsed.DefinedRanges);
                return workbook;
            }
            catch (Exception ex) { error = ErrorText.FromException(path, ex); return null; }
        }

        /// <summary>
        /// Reads <paramref name="sheetName"/> from the workbook at <paramref name="path"/>.
        /// The sheet is matched by name ignoring case, then with surrounding blanks
        /// trimmed; an empty name picks the first sheet.
        /// </summary>
        public static Worksheet ReadSheet(string path, string sheetName, out string error)
        {
            error = null;
            try
            {
                using System.IO.Compression.ZipArchive archive = ZipArchiveOpener.OpenZip(path, out string openError);
                if (archive == null) { error = openError; return null; }

                // Both parts are needed: the workbook part maps the requested name to a
                // relationship id, and the relationships part maps that id to the sheet's archive
                // entry.
                System.Xml.Linq.XDocument workbookXml = LoadPart(archive, Messages.cR(), Messages.DE());
                System.Xml.Linq.XDocument relsXml = LoadPart(archive, Messages.cs(), Messages.DE());
                if (workbookXml == null || relsXml == null) { error = Messages.cT(); return null; }

                ParsedWorkbook parsed = ParseWorkbook(workbookXml);
                if (parsed.Sheets.Count == 0) { error = Messages.ct(); return null; }

                // FindSheetIndex returns -1 when neither the case-insensitive pass nor the trimmed
                // pass matches; the requested name is echoed in the message.
                int sheetIndex = FindSheetIndex(parsed.Sheets, sheetName);
                if (sheetIndex < 0) { error = Messages.cU() + sheetName + Messages.cu(); return null; }

                SheetEntry sheet = parsed.Sheets[sheetIndex];
                // A null path means no relationship has this id, or its target is empty.
                string sheetPath = ResolveSheetPath(relsXml, sheet.RelId);
                if (sheetPath == null) { error = Messages.cw(); return null; }

                // The relationship may name an entry the archive lacks; checking up front gives a
                // specific message instead of a stream failure.
                if (archive.GetEntry(sheetPath) == null) { error = Messages.cy(); return null; }

                // Loaded fully before the sheet is streamed, because cells refer to shared strings
                // by index in any order.
                var sharedStrings = ReadSharedStrings(archive);

                // Styles parsed BEFORE the sheet so the cell-emit path
                // can decorate each cell as it's added.
                System.Xml.Linq.XDocument stylesXml = LoadPart(archive, Messages.ec(), Messages.eD());
                // Theme colours come first because font, fill and border colours with a theme
                // attribute are resolved against this list while styles are parsed.
                System.Collections.Generic.List<RgbColor> themeColors = ReadThemeColors(archive);
                // A missing styles part yields an empty style list, after which StyleAt hands
                // every cell CellStyle.Default.
                System.Collections.Generic.List<CellStyle> styles = ReadCellStyles(stylesXml, themeColors);

                // Print areas are keyed by the sheet's position in the list, so the index found
                // above is used rather than the name; printArea stays null when none is declared,
                // and AddPrintRect ignores null.
                parsed.PrintAreaBySheetIndex.TryGetValue(sheetIndex, out string printArea);
                var keptAreas = new System.Collections.Generic.List<CellBounds>();
                AddPrintRect(keptAreas, printArea);
                // Every defined range whose sheet name matches this sheet, ignoring case, also
                // becomes a kept rectangle, so styled blanks inside a named range survive even
                // outside the content bounds.
                foreach (DefinedName range in parsed.DefinedRanges)
                {
                    if (string.Equals(range.SheetName, sheet.Name, System.StringComparison.OrdinalIgnoreCase))
                    {
                        AddPrintRect(keptAreas, range.Ref);
                    }
                }

                // Culture is the current culture, so formatted numbers and dates follow the
                // machine's locale; Date1904 from the workbook properties goes to every date
                // conversion.
                ReadContext context = new ReadContext
                {
                    SharedStrings = sharedStrings,
                    Styles = styles,
                    Culture = System.Globalization.CultureInfo.CurrentCulture,
                    Date1904 = parsed.Date1904
                };

                // The sheet part is opened with a 100 MiB cap (100 × 1024 × 1024 = 104,857,600
                // bytes) and a description built from the sheet name.
                using (System.IO.Stream stream = ZipPartReader.OpenPartStream(archive, sheetPath, 100L * 1024 * 1024, Messages.cU() + sheet.Name + Messages.BU()))
                using (System.Xml.XmlReader reader = ZipPartReader.CreateSafeReader(stream))
                {
                    // Returning inside the using blocks disposes the reader, stream and archive
                    // only after ReadWorksheet has consumed the reader to its end.
                    return ReadWorksheet(reader, sheet.Name, printArea, keptAreas, context);
                }
            }
            catch (Exception ex) { error = ErrorText.FromException(path, ex); return null; }
        }

        /// <summary>Resolves a sheet by name ignoring case first, then by its trimmed name.</summary>
        private static int FindSheetIndex(System.Collections.Generic.List<SheetEntry> sheets, string sheetName)
        {
            // A null, empty or whitespace-only name selects the first sheet; ReadSheet has already
            // rejected an empty list, so index 0 exists.
            if (string.IsNullOrWhiteSpace(sheetName)) return 0;
            // The first pass compares the name as given, ignoring case: "sheet1" matches a sheet
            // named "Sheet1".
            int index = sheets.FindIndex(sheet => string.Equals(sheet.Name, sheetName, System.StringComparison.OrdinalIgnoreCase));
            if (index >= 0) return index;
            // The second pass trims both sides, so " Sheet1 " finds "Sheet1" and the reverse also
            // matches; the result is -1 if this pass also fails.
            string trimmed = sheetName.Trim();
            return sheets.FindIndex(sheet => string.Equals(sheet.Name.Trim(), trimmed, System.StringComparison.OrdinalIgnoreCase));
        }

        private static ParsedWorkbook ParseWorkbook(System.Xml.Linq.XDocument workbookXml)
        {
            // A rootless document gives an empty result, which callers treat as having no sheets.
            ParsedWorkbook result = new ParsedWorkbook();
            XElement root = workbookXml.Root;
            if (root == null) return result;

            // Date system from the workbook properties — without this an XLSX
            // saved with the 1904 epoch would render every date ~1462
            // serial units off target.
            string dateSystem = (string)root.Element(Ns + Messages.ed())?.Attribute(Messages.eE());
            // The flag is set when the attribute equals one value exactly or another value
            // ignoring case; any other value, or no attribute, keeps the default epoch.
            result.Date1904 = dateSystem == Messages.ee() || string.Equals(dateSystem, Messages.eF(), StringComparison.OrdinalIgnoreCase);

            XElement sheetsElement = root.Element(Ns + Messages.DG());
            if (sheetsElement != null)
            {
                // Sheets are listed in document order, and entries missing a name or relationship
                // id are skipped.
                foreach (XElement sheet in sheetsElement.Elements(Ns + Messages.cr()))
                {
                    string name = (string)sheet.Attribute(Messages.cS());
                    string rid = (string)sheet.Attribute(RelNs + Messages.cV());
                    if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(rid))
                        result.Sheets.Add(new SheetEntry { Name = name, RelId = rid });
                }
            }

            XElement definedNames = root.Element(Ns + Messages.ef());
            if (definedNames == null) return result;

            // Each defined name is one of three kinds: the print-area name, handled per sheet; a
            // reserved-prefix name, which is ignored; or an ordinary name, kept only when it
            // splits into a sheet and a range that parses.
            foreach (XElement dn in definedNames.Elements(Ns + Messages.eG()))
            {
                string name = (string)dn.Attribute(Messages.cS());
                if (string.IsNullOrEmpty(name)) continue;
                string refText = (dn.Value ?? string.Empty).Trim();

                // An exact, case-sensitive match on one specific name sends the entry to the
                // print-area table.
                if (string.Equals(name, Messages.eg(), StringComparison.Ordinal))
                {
                    // localSheetId attribute presence + value.
                    string local = (string)dn.Attribute(Messages.eH());
                    // Without a parseable localSheetId the print area can't be tied to a sheet and
                    // is dropped; a repeated id overwrites the earlier entry.
                    if (local != null && int.TryParse(local, NumberStyles.Integer, CultureInfo.InvariantCulture, out int idx))
                    {
                        // A multi-piece area collapses to one bounding rectangle here, so the gaps
                        // between pieces are kept too.
                        string range = NormalizePrintArea(refText);
                        if (!string.IsNullOrEmpty(range)) result.PrintAreaBySheetIndex[idx] = range;
                    }
                    continue;
                }

                // Skip names with the reserved prefix.
                if (name.StartsWith(Messages.eh(), StringComparison.Ordinal)) continue;

                // The text after the last '!' must parse as a range; names whose reference fails
                // to split or parse are not kept.
                if (TrySplitReference(refText, out string sheetName, out string cleanRef)
                    && CellReference.TryParseRange(cleanRef, out _, out _, out _, out _))
                {
                    result.DefinedRanges.Add(new DefinedName { Name = name, SheetName = sheetName, Ref = cleanRef });
                }
            }

            return result;
        }

        /// <summary>
        /// Parses an absolute defined-name reference into (sheetName, cleanRef).
        /// Accepts plain and single-quoted sheet-name forms with $
        /// anchors stripped. Returns false for malformed input.
        /// </summary>
        private static bool TrySplitReference(string reference, out string sheetName, out string cleanRef)
        {
            sheetName = string.Empty;
            cleanRef = string.Empty;
            if (string.IsNullOrWhiteSpace(reference)) return false;

            string trimmed = reference.Trim();
            // The last '!' splits sheet from range, so a '!' inside a quoted sheet name stays with
            // the sheet part: "'A!B'!C3" gives sheet "'A!B'" and range "C3" before unquoting.
            int bang = trimmed.LastIndexOf('!');
            if (bang < 0) return false;

            string rawSheet = trimmed.Substring(0, bang).Trim();
            // Every occurrence of one marker string is removed from the range text before
            // trimming.
            cleanRef = trimmed.Substring(bang + 1).Replace(Messages.eC(), string.Empty).Trim();

            // Quotes are stripped only when the sheet part is at least two characters long and
            // both starts and ends with one; inside, one escape sequence is replaced with another.
            if (rawSheet.Length >= 2 && rawSheet[0] == '\'' && rawSheet[rawSheet.Length - 1] == '\'')
            {
                rawSheet = rawSheet.Substring(1, rawSheet.Length - 2).Replace(Messages.cB(), Messages.ca());
            }
            sheetName = rawSheet;
            // Both halves must be non-empty, so "!A1" and "Sheet1!" both fail.
            return sheetName.Length > 0 && cleanRef.Length > 0;
        }

        private static string CleanReference(string reference)
        {
            // Returns the range part only and drops the sheet name; the result is an empty string
            // when the reference doesn't split.
            if (!TrySplitReference(reference, out _, out string cleanRef)) return string.Empty;
            return cleanRef;
        }

        /// <summary>
        /// Converts an Excel print-area string into a single bounding rectangle
        /// in clean A1 form. A single piece is cleaned as it is; a comma-separated
        /// list of pieces (<c>A1:D4,E1:E10</c>) yields the union over every piece.
        /// </summary>
        private static string NormalizePrintArea(string printArea)
        {
            if (string.IsNullOrWhiteSpace(printArea)) return string.Empty;
            var pieces = SplitUnquotedCommas(printArea);
            // Zero or one piece, meaning no unquoted comma, is cleaned directly without checking
            // that it parses as a range.
            if (pieces.Count <= 1) return CleanReference(printArea);

            // Minimums start at int.MaxValue and maximums at 0, so the first parsed piece sets all
            // four; e.g. "S!A1:D4,S!E1:E10" gives rows 1–10 and columns 1–5, passed to FormatRange
            // as (1, 1, 10, 5).
            int minRow = int.MaxValue, minCol = int.MaxValue, maxRow = 0, maxCol = 0;
            bool any = false;
            foreach (string piece in pieces)
            {
                string clean = CleanReference(piece);
                // Pieces that fail to split or parse are skipped rather than failing the whole
                // area.
                if (string.IsNullOrEmpty(clean)) continue;
                if (CellReference.TryParseRange(clean, out int r1, out int c1, out int r2, out int c2))
                {
                    if (r1 < minRow) minRow = r1;
                    if (c1 < minCol) minCol = c1;
                    if (r2 > maxRow) maxRow = r2;
                    if (c2 > maxCol) maxCol = c2;
                    any = true;
                }
            }
            // If no piece parses, the area is treated as absent.
            if (!any) return string.Empty;
            return CellReference.FormatRange(minRow, minCol, maxRow, maxCol);
        }

        private static System.Collections.Generic.List<string> SplitUnquotedCommas(string text)
        {
            var parts = new System.Collections.Generic.List<string>();
            // Splits on commas outside single quotes, so a name like 'A,B' is not cut; a doubled
            // quote inside a name toggles twice and leaves the state unchanged.
            bool inQuotes = false;
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\'')
                {
                    inQuotes = !inQuotes;
                    continue;
                }
                if (c == ',' && !inQuotes)
                {
                    parts.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            // The tail after the last comma is always added, so text with no comma yields one
            // piece and a trailing comma yields an empty last piece.
            parts.Add(text.Substring(start));
            return parts;
        }

        /// <summary>
        /// Finds the first relationship whose id attribute equals relId and turns its target into
        /// an archive entry name.
        /// </summary>
        private static string ResolveSheetPath(XDocument relsXml, string relId)
        {
            XElement relationships = relsXml.Root;
            if (relationships == null) return null;

            string relativePath = relationships.Elements(PackageRelNs + Messages.cW())
                .Where(relation => (string)relation.Attribute(Messages.KT()) == relId)
                .Select(relation => (string)relation.Attribute(Messages.Ks()))
                .FirstOrDefault();
            if (string.IsNullOrEmpty(relativePath)) return null;

            // Normalise the relationship target into a ZIP-entry path.
            if (relativePath.StartsWith(Messages.cX(), StringComparison.Ordinal))
                relativePath = relativePath.Substring(2);
            // A leading two-character marker has already been dropped; a target not starting with
            // the cx() marker gets the cY() prefix, and one that does has its leading '/'
            // characters trimmed.
            if (!relativePath.StartsWith(Messages.cx(), StringComparison.Ordinal))
                return Messages.cY() + relativePath;
            return relativePath.TrimStart('/');
        }

        /// <summary>
        /// Thin wrapper so workbook-level parts share one call shape; the description takes its
        /// default when a caller omits it.
        /// </summary>
        private static System.Xml.Linq.XDocument LoadPart(ZipArchive archive, string partName, string description = "описание книги")
        {
            return ZipPartReader.LoadXmlPart(archive, partName, description);
        }

        /// <summary>
        /// Streams the shared-strings part one item at a time, and a missing part gives an empty
        /// list; list position equals the shared-string index cells use, so items are appended in
        /// document order with none skipped.
        /// </summary>
        private static List<string> ReadSharedStrings(ZipArchive archive)
        {
            List<string> list = new List<string>();
            using (Stream stream = ZipPartReader.OpenPartStream(archive, Messages.Dc(), 100L * 1024 * 1024, Messages.DD()))
            {
                if (stream == null) return list;
                using (XmlReader reader = ZipPartReader.CreateSafeReader(stream))
                {
                    reader.MoveToContent();
                    while (!reader.EOF)
                    {
                        // Non-matching nodes advance by one Read, which descends into children, so
                        // matching items nested at any depth are found.
                        if (!IsElement(reader, Messages.Dd()))
                        {
                            reader.Read();
                            continue;
                        }
                        // ReadFrom consumes the whole element and leaves the reader on the
                        // following node, so the loop must not call Read again here.
                        XElement el = (XElement)XNode.ReadFrom(reader);
                        list.Add(ZipPartReader.GetReadableText(el));
                    }
                }
            }
            return list;
        }

        private static bool IsElement(XmlReader reader, string localName)
        {
            // Requires the spreadsheet namespace as well as the local name, so same-named elements
            // from other namespaces are ignored.
            return reader.NodeType == XmlNodeType.Element
                && reader.LocalName == localName
                && reader.NamespaceURI == Ns.NamespaceName;
        }

        private static string TrimLineEnds(string text)
        {
            // Only trailing CR and LF are removed; leading and inner line breaks stay, and null
            // becomes empty.
            return string.IsNullOrEmpty(text) ? string.Empty : text.TrimEnd('\r', '\n');
        }

        private static int ParseInt(string text, int fallback)
        {
            // Parsed with the invariant culture so the result doesn't change with the locale;
            // missing or unparseable text returns the fallback.
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : fallback;
        }

        private static double? ParseDouble(string text)
        {
            // Null signals an absent or invalid value, letting callers keep the worksheet's
            // defaults.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double result) ? result : (double?)null;
        }

        private static bool IsApplied(System.Xml.Linq.XElement element, string attributeName)
        {
            // Reads a flag attribute on the element itself; a missing attribute counts as applied,
            // so an xf without apply flags still takes its font, fill, border, alignment and
            // format.
            string value = (string)element.Attribute(attributeName);
            return value == null || (value != Messages.CU() && !string.Equals(value, Messages.eI(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The hidden flag of a column or row declaration.</summary>
        private static bool IsHidden(System.Xml.Linq.XElement element)
        {
            // Missing or empty means visible; otherwise the flag is true for one value exactly or
            // for another value ignoring case.
            string text = (string)element.Attribute(Messages.ei());
            return !string.IsNullOrEmpty(text) && (text == Messages.ee()
                || string.Equals(text, Messages.eF(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Custom numFmtId → format code declared in the styles part.</summary>
        private static System.Collections.Generic.Dictionary<int, string> ReadNumberFormats(System.Xml.Linq.XElement stylesRoot)
        {
            // A later numFmt with the same id overwrites an earlier one; an entry without a code
            // attribute maps to the fallback format.
            var dict = new System.Collections.Generic.Dictionary<int, string>();
            XElement numFmts = stylesRoot?.Element(Ns + Messages.eJ());
            if (numFmts == null) return dict;
            foreach (XElement nf in numFmts.Elements(Ns + Messages.ej()))
            {
                string idText = (string)nf.Attribute(Messages.eK());
                if (int.TryParse(idText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                {
                    dict[id] = (string)nf.Attribute(Messages.ek()) ?? Messages.CQ();
                }
            }
            return dict;
        }

        private static string ResolveNumberFormat(int formatId, System.Collections.Generic.Dictionary<int, string> customFormats)
        {
            // A custom code wins over a built-in one for the same id; an empty custom code falls
            // through to the built-in table, and an id known to neither gives the fallback.
            if (customFormats.TryGetValue(formatId, out string custom) && !string.IsNullOrEmpty(custom)) return custom;
            string builtIn = ValueFormatter.GetBuiltinCode(formatId);
            if (!string.IsNullOrEmpty(builtIn)) return builtIn;
            return Messages.CQ();
        }

        private static List<FontDefinition> ReadFonts(System.Xml.Linq.XElement stylesRoot, List<RgbColor> themeColors)
        {
            // List position is the fontId an xf refers to, so every font element adds exactly one
            // entry even when its children are missing.
            List<FontDefinition> list = new List<FontDefinition>();
            System.Xml.Linq.XElement fonts = stylesRoot?.Element(Ns + Messages.eL());
            if (fonts == null) return list;
            foreach (XElement f in fonts.Elements(Ns + Messages.el()))
            {
                // The size falls back to 11 points when absent or unparseable, and the name falls
                // back to a fixed default.
                if (!double.TryParse((string)f.Element(Ns + Messages.eM())?.Attribute(Messages.em()),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double size))
                    size = 11d;
                list.Add(new FontDefinition
                {
                    Name = (string)f.Element(Ns + Messages.cS())?.Attribute(Messages.em()) ?? Messages.eb(),
                    SizePt = size,
                    Bold = IsOn(f.Element(Ns + Messages.eA())),
                    Italic = IsOn(f.Element(Ns + Messages.ea())),
                    Underline = IsUnderlined(f.Element(Ns + Messages.eB())),
                    Strike = IsOn(f.Element(Ns + Messages.eN())),
                    Color = ReadColor(f.Element(Ns + Messages.en()), themeColors)
                });
            }
            return list;
        }

        /// <summary>OOXML boolean check — the element being present means
        /// true, unless an explicit off value turns it off.</summary>
        private static bool IsOn(XElement element)
        {
            if (element == null) return false;
            string value = (string)element.Attribute(Messages.em());
            return value == null || (value != Messages.CU() && !string.Equals(value, Messages.eI(), StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsUnderlined(XElement element)
        {
            // Present without a value attribute counts as underlined, and so does any value except
            // one specific value compared ignoring case, so every underline variant becomes true.
            if (element == null) return false;
            string value = (string)element.Attribute(Messages.em());
            return value == null || !string.Equals(value, Messages.eO(), StringComparison.OrdinalIgnoreCase);
        }

        private static List<RgbColor> ReadFills(System.Xml.Linq.XElement stylesRoot, List<RgbColor> themeColors)
        {
            // One entry per fill element keeps fillId indices aligned; fills with no pattern, no
            // pattern type, or either of two pattern types get the empty colour, and the rest take
            // the colour of one child of the pattern.
            List<RgbColor> list = new List<RgbColor>();
            System.Xml.Linq.XElement fills = stylesRoot?.Element(Ns + Messages.eo());
            if (fills == null) return list;
            foreach (XElement fill in fills.Elements(Ns + Messages.eP()))
            {
                XElement pf = fill.Element(Ns + Messages.ep());
                string patternType = (string)pf?.Attribute(Messages.eQ());
                if (pf == null || patternType == null || patternType == Messages.eO() || patternType == Messages.eq())
                {
                    list.Add(RgbColor.Empty);
                    continue;
                }
                list.Add(ReadColor(pf.Element(Ns + Messages.eR()), themeColors));
            }
            return list;
        }

        private static List<BorderDefinition> ReadBorders(System.Xml.Linq.XElement stylesRoot, List<RgbColor> themeColors)
        {
            // Each border adds one entry in order, so borderId indexes it; a missing edge element
            // parses as None with an empty colour.
            List<BorderDefinition> list = new List<BorderDefinition>();
            System.Xml.Linq.XElement borders = stylesRoot?.Element(Ns + Messages.er());
            if (borders == null) return list;

            foreach (XElement border in borders.Elements(Ns + Messages.eS()))
            {
                XElement left = border.Element(Ns + Messages.es());
                XElement right = border.Element(Ns + Messages.eT());
                XElement top = border.Element(Ns + Messages.et());
                XElement bottom = border.Element(Ns + Messages.eU());

                list.Add(new BorderDefinition
                {
                    Left = ParseBorderStyle(left), LeftColor = ReadColor(left?.Element(Ns + Messages.en()), themeColors),
                    Right = ParseBorderStyle(right), RightColor = ReadColor(right?.Element(Ns + Messages.en()), themeColors),
                    Top = ParseBorderStyle(top), TopColor = ReadColor(top?.Element(Ns + Messages.en()), themeColors),
                    Bottom = ParseBorderStyle(bottom), BottomColor = ReadColor(bottom?.Element(Ns + Messages.en()), themeColors)
                });
            }
            return list;
        }

        private static BorderLineStyle ParseBorderStyle(System.Xml.Linq.XElement edge)
        {
            // A missing edge or style attribute gives None, and unrecognised style strings also
            // fall back to None rather than failing.
            string text = (string)edge?.Attribute(Messages.eu());
            if (string.IsNullOrEmpty(text)) return BorderLineStyle.None;
            switch (text)
            {
                case var _ when text == Messages.eV(): return BorderLineStyle.Hair;
                case var _ when text == Messages.ev(): return BorderLineStyle.Thin;
                case var _ when text == Messages.eW(): return BorderLineStyle.Medium;
                case var _ when text == Messages.eY(): return BorderLineStyle.Thick;
                case var _ when text == Messages.ew(): return BorderLineStyle.Double;
                case var _ when text == Messages.eX(): return BorderLineStyle.Dotted;
                case var _ when text == Messages.ex(): return BorderLineStyle.Dashed;
                case var _ when text == Messages.ey(): return BorderLineStyle.DashDot;
                case var _ when text == Messages.eZ(): return BorderLineStyle.DashDotDot;
                case var _ when text == Messages.ez(): return BorderLineStyle.SlantDashDot;
                case var _ when text == Messages.FA(): return BorderLineStyle.MediumDashed;
                case var _ when text == Messages.Fa(): return BorderLineStyle.MediumDashDot;
                case var _ when text == Messages.FB(): return BorderLineStyle.MediumDashDotDot;
                default: return BorderLineStyle.None;
            }
        }

        private static List<CellStyle> ReadCellStyles(System.Xml.Linq.XDocument stylesXml, List<RgbColor> themeColors)
        {
            // Builds one CellStyle per xf in the cell-format list, in order, so a cell's style
            // index points straight into the result; number formats, fonts, fills and borders are
            // read first because xfs refer to them by id.
            XElement root = stylesXml?.Root;
            Dictionary<int, string> numFmts = ReadNumberFormats(root);
            List<FontDefinition> fonts = ReadFonts(root, themeColors);
            List<RgbColor> fills = ReadFills(root, themeColors);
            List<BorderDefinition> borders = ReadBorders(root, themeColors);

            List<CellStyle> list = new List<CellStyle>();
            XElement xfsElement = root?.Element(Ns + Messages.Fb());
            if (xfsElement == null) return list;

            foreach (XElement xf in xfsElement.Elements(Ns + Messages.FC()))
            {
                CellStyle s = new CellStyle();
                // A switched-off apply flag, or an id that doesn't parse or is out of range,
                // leaves these properties at CellStyle's defaults instead of failing.
                if (IsApplied(xf, Messages.Fc()) && int.TryParse((string)xf.Attribute(Messages.FD()),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out int fontId)
                    && fontId >= 0 && fontId < fonts.Count)
                {
                    FontDefinition f = fonts[fontId];
                    s.FontName = f.Name;
                    s.FontSizePt = f.SizePt;
                    s.Bold = f.Bold;
                    s.Italic = f.Italic;
                    s.Underline = f.Underline;
                    s.Strike = f.Strike;
                    s.TextColor = f.Color;
                }

                if (IsApplied(xf, Messages.Fd()) && int.TryParse((string)xf.Attribute(Messages.FE()),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out int fillId)
                    && fillId >= 0 && fillId < fills.Count)
                {
                    s.Fill = fills[fillId];
                }

                if (IsApplied(xf, Messages.Fe()) && int.TryParse((string)xf.Attribute(Messages.FF()),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out int borderId)
                    && borderId >= 0 && borderId < borders.Count)
                {
                    BorderDefinition border = borders[borderId];
                    s.BorderLeft = border.Left; s.BorderLeftColor = border.LeftColor;
                    s.BorderRight = border.Right; s.BorderRightColor = border.RightColor;
                    s.BorderTop = border.Top; s.BorderTopColor = border.TopColor;
                    s.BorderBottom = border.Bottom; s.BorderBottomColor = border.BottomColor;
                }

                // Pull alignment from this xf's own alignment sub-element if present.
                if (IsApplied(xf, Messages.Ff()))
                {
                    XElement alignment = xf.Element(Ns + Messages.FG());
                    if (alignment != null)
                    {
                        s.HAlign = ParseHorizontal((string)alignment.Attribute(Messages.Fg()));
                        s.VAlign = ParseVertical((string)alignment.Attribute(Messages.FH()));
                        s.WrapText = (string)alignment.Attribute(Messages.Fh()) == Messages.ee();
                        // Rotation defaults to 0 when absent or not an integer.
                        s.TextRotation = ParseInt((string)alignment.Attribute(Messages.FI()), 0);
                    }
                }

                if (IsApplied(xf, Messages.Fi()))
                {
                    // A missing format id reads as 0, which ResolveNumberFormat then looks up like
                    // any other id.
                    int fmtId = ParseInt((string)xf.Attribute(Messages.eK()), 0);
                    s.NumberFormat = ResolveNumberFormat(fmtId, numFmts);
                }

                list.Add(s);
            }

            return list;
        }

        private static HorizontalAlignment ParseHorizontal(string value)
        {
            // Unmatched or null values fall to General.
            switch (value)
            {
                case var _ when value == Messages.es(): return HorizontalAlignment.Left;
                case var _ when value == Messages.dL(): return HorizontalAlignment.Center;
                case var _ when value == Messages.eT(): return HorizontalAlignment.Right;
                case var _ when value == Messages.eP(): return HorizontalAlignment.Fill;
                case var _ when value == Messages.FJ(): return HorizontalAlignment.Justify;
                case var _ when value == Messages.Fj(): return HorizontalAlignment.CenterContinuous;
                case var _ when value == Messages.FK(): return HorizontalAlignment.Distributed;
                default: return HorizontalAlignment.General;
            }
        }

        private static VerticalAlignment ParseVertical(string value)
        {
            // Anything unmatched, including null, gives Bottom.
            if (value == Messages.et()) return VerticalAlignment.Top;
            if (value == Messages.dL()) return VerticalAlignment.Center;
            if (value == Messages.FJ()) return VerticalAlignment.Justify;
            if (value == Messages.FK()) return VerticalAlignment.Distributed;
            return VerticalAlignment.Bottom;
        }

        private static List<RgbColor> ReadThemeColors(ZipArchive archive)
        {
            // Reads the first colour scheme in the theme part; a missing theme yields an empty
            // list, and every theme colour reference then resolves to empty.
            List<RgbColor> list = new List<RgbColor>();
            System.Xml.Linq.XDocument xd = LoadPart(archive, Messages.Fk(), Messages.FL());
            var scheme = xd?.Root?.Descendants(DrawingNs + Messages.Fl()).FirstOrDefault();
            if (scheme == null) return list;

            RgbColor ReadThemeColor(string name)
            {
                // Each named scheme entry holds one colour child; one kind of child supplies its
                // hex value through a different attribute than the other kinds.
                XElement entry = scheme.Element(DrawingNs + name)?.Elements().FirstOrDefault();
                if (entry == null) return RgbColor.Empty;
                return ParseHexColor(entry.Name.LocalName == Messages.fe()
                    ? (string)entry.Attribute(Messages.fF())
                    : (string)entry.Attribute(Messages.em()));
            }

            // Theme indices 0/1 and 2/3 are swapped relative to the scheme order.
            RgbColor first = ReadThemeColor(Messages.FM());
            RgbColor second = ReadThemeColor(Messages.Fm());
            RgbColor third = ReadThemeColor(Messages.FN());
            RgbColor fourth = ReadThemeColor(Messages.Fn());
            // List position is what a colour's theme attribute points at: index 0 holds the second
            // scheme entry, 1 the first, 2 the fourth, 3 the third, and 4–11 follow scheme order.
            list.Add(second);
            list.Add(first);
            list.Add(fourth);
            list.Add(third);
            list.Add(ReadThemeColor(Messages.FO()));
            list.Add(ReadThemeColor(Messages.Fo()));
            list.Add(ReadThemeColor(Messages.FP()));
            list.Add(ReadThemeColor(Messages.Fp()));
            list.Add(ReadThemeColor(Messages.FQ()));
            list.Add(ReadThemeColor(Messages.Fq()));
            list.Add(ReadThemeColor(Messages.FR()));
            list.Add(ReadThemeColor(Messages.Fr()));
            return list;
        }

        private static RgbColor ReadColor(System.Xml.Linq.XElement colorElement, List<RgbColor> themeColors)
        {
            // Attributes are tried in fixed priority: an explicit hex value first, then the
            // indexed palette, then the theme list; only the theme branch applies tint.
            if (colorElement == null) return RgbColor.Empty;

            string rgb = (string)colorElement.Attribute(Messages.FS());
            if (!string.IsNullOrEmpty(rgb)) return ParseHexColor(rgb);

            System.Xml.Linq.XAttribute indexed = colorElement.Attribute(Messages.Fs());
            if (indexed != null)
            {
                if (int.TryParse((string)indexed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int idx))
                {
                    // Reserved indices carry no colour.
                    if (idx == 64 || idx == 65) return RgbColor.Empty;
                    if (idx >= 0 && idx < IndexedPalette.Length) return IndexedPalette[idx];
                }
                // An indexed attribute that doesn't parse or falls outside the palette gives
                // empty, without falling through to the theme attribute.
                return RgbColor.Empty;
            }

            System.Xml.Linq.XAttribute theme = colorElement.Attribute(Messages.FT());
            if (theme != null)
            {
                // A theme index past the loaded list gives empty, e.g. index 5 when the theme part
                // was missing and the list is empty.
                if (!int.TryParse((string)theme, NumberStyles.Integer, CultureInfo.InvariantCulture, out int idx)
                    || idx < 0 || idx >= themeColors.Count) return RgbColor.Empty;
                RgbColor baseColor = themeColors[idx];

                // Excel's `tint` is a signed lightness shift in [-1, 1]:
                //   tint > 0 → blend toward white by `tint`
                //   tint < 0 → blend toward black by `-tint`
                System.Xml.Linq.XAttribute tint = colorElement.Attribute(Messages.Ft());
                // A tint of exactly 0, or one that doesn't parse, returns the base colour
                // unchanged.
                if (tint != null && double.TryParse((string)tint, NumberStyles.Float, CultureInfo.InvariantCulture, out double t) && t != 0)
                {
                    return ApplyTint(baseColor, t);
                }
                return baseColor;
            }

            return RgbColor.Empty;
        }

        private static RgbColor ParseHexColor(string hex)
        {
            // Accepts six hex digits, or eight with the leading pair dropped; any other length or
            // a non-hex pair gives empty. E.g. "FF336699" gives R 0x33 = 51, G 0x66 = 102, B 0x99
            // = 153.
            if (string.IsNullOrEmpty(hex)) return RgbColor.Empty;
            hex = hex.Trim();
            if (hex.Length == 8) hex = hex.Substring(2);
            if (hex.Length != 6) return RgbColor.Empty;
            if (!byte.TryParse(hex.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte r)) return RgbColor.Empty;
            if (!byte.TryParse(hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte g)) return RgbColor.Empty;
            if (!byte.TryParse(hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b)) return RgbColor.Empty;
            return RgbColor.FromRgb(r, g, b);
        }

        /// <summary>
        /// Applies Excel's signed tint to a colour in HSL lightness space.
        /// Positive tint lightens toward white; negative tint darkens.
        /// </summary>
        private static RgbColor ApplyTint(RgbColor color, double tint)
        {
            // Empty colours pass through untinted.
            if (!color.HasValue) return color;

            RgbToHsl(color.Red, color.Green, color.Blue, out double hue, out double lit, out double sat);
            // Lightness is scaled to 0–255 for the blend. E.g. lit 0.5 gives 127.5; tint 0.4 gives
            // 127.5 × 0.6 + 255 × 0.4 = 178.5, i.e. 0.7, and tint −0.4 gives 127.5 × 0.6 = 76.5,
            // i.e. 0.3.
            double newLit = lit * 255d;
            newLit = tint < 0 ? newLit * (1 + tint) : newLit * (1 - tint) + (255d - 255d * (1 - tint));
            // Clamped so an out-of-range tint can't push lightness past black or white.
            if (newLit < 0) newLit = 0;
            if (newLit > 255) newLit = 255;
            // Hue and saturation are kept; only lightness changes.
            HslToRgb(hue, newLit / 255d, sat, out double nr, out double ng, out double nb);
            return RgbColor.FromRgb(ToByte(nr), ToByte(ng), ToByte(nb));
        }

        /// <summary>RGB → HSL — sufficient precision for tint blends within ±1.</summary>
        private static void RgbToHsl(byte red, byte green, byte blue, out double hue, out double lightness, out double saturation)
        {
            // Channels are normalised to 0–1, and hue is returned as a 0–1 fraction of the colour
            // wheel rather than degrees.
            double r = red / 255.0, g = green / 255.0, b = blue / 255.0;
            double max = Math.Max(r, Math.Max(g, b));
            double min = Math.Min(r, Math.Min(g, b));
            lightness = (max + min) / 2;
            // Grey (max ≈ min) has no hue or saturation; returning early also avoids dividing by
            // zero in d.
            if (max - min < 1e-9)
            {
                hue = 0; saturation = 0;
                return;
            }
            double d = max - min;
            double s = lightness > 0.5 ? d / (2 - max - min) : d / (max + min);
            saturation = s;
            // The sector offset (0, 2 or 4, plus 6 for a negative red-sector value) places the hue
            // before dividing by 6; e.g. pure green (0,1,0) gives (0 − 0) / 1 + 2 = 2, then 2 / 6
            // ≈ 0.333.
            if (max == r) hue = (g - b) / d + (g < b ? 6 : 0);
            else if (max == g) hue = (b - r) / d + 2;
            else hue = (r - g) / d + 4;
            hue /= 6;
        }

        private static void HslToRgb(double hue, double lightness, double saturation, out double red, out double green, out double blue)
        {
            // Zero saturation is grey, so every channel equals the lightness.
            if (saturation <= 0) { red = green = blue = lightness; return; }
            // q and p are the upper and lower channel bounds; each channel samples the hue shifted
            // by a third of the wheel.
            double q = lightness < 0.5 ? lightness * (1 + saturation) : lightness + saturation - lightness * saturation;
            double p = 2 * lightness - q;
            red = HueToChannel(p, q, hue + 1.0 / 3);
            green = HueToChannel(p, q, hue);
            blue = HueToChannel(p, q, hue - 1.0 / 3);
        }

        private static double HueToChannel(double p, double q, double t)
        {
            // Wraps t into 0–1, then picks the rising, flat-high, falling or flat-low part of the
            // channel curve.
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1.0 / 6) return p + (q - p) * 6 * t;
            if (t < 0.5) return q;
            if (t < 2.0 / 3) return p + (q - p) * (2.0 / 3 - t) * 6;
            return p;
        }

        private static byte ToByte(double channel)
        {
            // Clamps, then rounds half away from zero; e.g. 0.7 × 255 = 178.5 becomes 179.
            double v = channel * 255;
            if (v < 0) v = 0;
            if (v > 255) v = 255;
            return (byte)Math.Round(v, MidpointRounding.AwayFromZero);
        }

        /// <summary>Adds <paramref name="range"/> (e.g. "A1:D4") to the print-area rect collection if it parses cleanly.</summary>
        private static void AddPrintRect(List<CellBounds> rects, string range)
        {
            // Empty ranges, or ranges that don't parse, are skipped, so a bad defined name never
            // blocks reading.
            if (!string.IsNullOrEmpty(range) && CellReference.TryParseRange(range, out int r1, out int c1, out int r2, out int c2))
                rects.Add(new CellBounds { Row1 = r1, Col1 = c1, Row2 = r2, Col2 = c2 });
        }

        /// <summary>
        /// Streams the sheet, building a <see cref="Worksheet"/>. Blank styled
        /// cells and value cells with empty text are buffered and only added
        /// after the content bounds are known, and only where they fall inside
        /// those bounds or a declared print-area rect.
        /// </summary>
        private static Worksheet ReadWorksheet(XmlReader reader, string sheetName, string printArea, List<CellBounds> keptAreas, ReadContext context)
        {
            // PrintArea keeps the normalised string; cropping uses keptAreas instead.
            Worksheet sheet = new Worksheet { Name = sheetName, PrintArea = printArea };
            RowScanState state = new RowScanState();

            // Walks elements in the spreadsheet namespace: two container elements are stepped into
            // with Read so their children are visited, selected children are materialised with
            // ReadFrom, and everything else is skipped whole.
            reader.MoveToContent();
            while (!reader.EOF)
            {
                if (reader.NodeType != XmlNodeType.Element) { reader.Read(); continue; }
                // Foreign-namespace elements are skipped together with their subtree.
                if (reader.NamespaceURI != Ns.NamespaceName) { reader.Skip(); continue; }

                switch (reader.LocalName)
                {
                    case var _ when reader.LocalName == Messages.FU():
                    case var _ when reader.LocalName == Messages.Fu():
                        // Read, not Skip, steps into the container, so its child elements come up
                        // on the next iterations.
                        reader.Read();
                        continue;
                    case var _ when reader.LocalName == Messages.FV():
                        // ReadFrom consumes the element and advances the reader, so the loop
                        // continues without another Read.
                        ReadSheetFormat(sheet, (System.Xml.Linq.XElement)XNode.ReadFrom(reader));
                        continue;
                    case var _ when reader.LocalName == Messages.Fv():
                        ReadColumns(sheet, (System.Xml.Linq.XElement)XNode.ReadFrom(reader));
                        continue;
                    case var _ when reader.LocalName == Messages.FW():
                        ReadRow(sheet, (System.Xml.Linq.XElement)XNode.ReadFrom(reader), state, context);
                        continue;
                    case var _ when reader.LocalName == Messages.Fw():
                        ReadMerges(sheet, (System.Xml.Linq.XElement)XNode.ReadFrom(reader));
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            // Capture the extents BEFORE emitting blanks so a blank can't widen
            // the very bbox we then filter it against.
            CellBounds rect = ComputeContentBounds(sheet, state, context.Styles, out bool anyContent);
            // With no content, the sheet's first and last row and column keep their defaults, and
            // only the kept rectangles can admit parked cells.
            if (anyContent)
            {
                sheet.FirstRow = rect.Row1;
                sheet.LastRow = rect.Row2;
                sheet.FirstCol = rect.Col1;
                sheet.LastCol = rect.Col2;
            }

            // BlankKeys and BlankStyles are parallel lists filled together in ReadRow, so index i
            // pairs a key with its style id.
            for (int i = 0; i < state.BlankKeys.Count; i++)
            {
                long key = state.BlankKeys[i];
                SplitKey(key, out int row, out int col);
                if (IsInsideKeptArea(row, col, anyContent, rect, keptAreas))
                {
                    // A text cell at the same key takes precedence over a parked blank.
                    if (!sheet.Cells.ContainsKey(key))
                        sheet.Cells[key] = new Cell { Row = row, Col = col, Style = StyleAt(state.BlankStyles[i], context.Styles) };
                }
            }

            // Value-carrying cells whose resolved text came out empty still own
            // fill and borders; keep them inside the kept area unless a blank
            // already holds the key.
            foreach (Cell cell in state.EmptyValueCells)
            {
                long key = Worksheet.CellKey(cell.Row, cell.Col);
                if (IsInsideKeptArea(cell.Row, cell.Col, anyContent, rect, keptAreas) && !sheet.Cells.ContainsKey(key))
                    sheet.Cells[key] = cell;
            }

            return sheet;
        }

        private static void SplitKey(long key, out int row, out int col)
        {
            // Reads the row from the bits above 20 and the column from the low 20 bits; ReadRow
            // drops columns past 16384, so columns fit. E.g. key 3,145,733 gives row 3, column 5.
            row = (int)(key >> 20);
            col = (int)(key & 0xFFFFF);
        }

        /// <summary>Print-area clip for a buffered blank or value-less cell: it is kept when it
        /// sits inside the content bbox (if there is content) or inside one of the declared
        /// print-area rects.</summary>
        private static bool IsInsideKeptArea(int row, int col, bool hasContent, CellBounds content, System.Collections.Generic.List<CellBounds> keptAreas)
        {
            // The content rectangle is consulted only when hasContent is true, because the default
            // rectangle is all zeros.
            if (hasContent && content.ContainsCell(row, col)) return true;
            for (int i = 0; i < keptAreas.Count; i++) if (keptAreas[i].ContainsCell(row, col)) return true;
            return false;
        }

        /// <summary>Safe style lookup — a missing xf index yields no decoration.</summary>
        private static CellStyle StyleAt(int styleIndex, System.Collections.Generic.List<CellStyle> styles)
        {
            // A negative id from a parsed style attribute also falls back to the default style.
            return styleIndex >= 0 && styleIndex < styles.Count ? styles[styleIndex] : CellStyle.Default;
        }

        /// <summary>True when a style would visibly decorate a cell: a real
        /// (non-white) fill or a drawn border.</summary>
        private static bool IsDecorated(CellStyle style)
        {
            // White fills are ignored, so a sheet painted white everywhere doesn't count as
            // content; font, text colour and number format don't count either.
            if (style.Fill.HasValue && !style.Fill.IsWhite) return true;
            if (style.BorderLeft != BorderLineStyle.None || style.BorderRight != BorderLineStyle.None
                || style.BorderTop != BorderLineStyle.None || style.BorderBottom != BorderLineStyle.None) return true;
            return false;
        }

        /// <summary>Reads the sheet's default column width and row height.</summary>
        private static void ReadSheetFormat(Worksheet sheet, System.Xml.Linq.XElement element)
        {
            // Absent or unparseable values leave the worksheet's own defaults untouched.
            double? w = ParseDouble((string)element.Attribute(Messages.FX()));
            if (w.HasValue) sheet.DefaultColumnWidthChars = w.Value;
            double? h = ParseDouble((string)element.Attribute(Messages.Fx()));
            if (h.HasValue) sheet.DefaultRowHeightPt = h.Value;
        }

        /// <summary>Parses &lt;cols&gt; declarations.</summary>
        private static void ReadColumns(Worksheet sheet, System.Xml.Linq.XElement element)
        {
            foreach (XElement col in element.Elements(Ns + Messages.FY()))
            {
                // Declarations with a missing or non-positive start, or an end before the start,
                // are ignored; the end is clamped to 16384, so min=1 max=100000 writes only 16384
                // entries.
                int first = ParseInt((string)col.Attribute(Messages.Fy()), 0);
                int last = ParseInt((string)col.Attribute(Messages.FZ()), 0);
                if (first <= 0 || last < first) continue;
                if (last > 16384) last = 16384;

                double? width = ParseDouble((string)col.Attribute(Messages.Fz()));
                if (width.HasValue)
                {
                    // Width and hidden are independent, so a hidden column without a width is
                    // still recorded as hidden.
                    for (int c = first; c <= last; c++) sheet.ColumnWidthChars[c] = width.Value;
                }
                if (IsHidden(col))
                {
                    for (int c = first; c <= last; c++) sheet.HiddenColumns.Add(c);
                }
            }
        }

        /// <summary>Parses &lt;mergeCells&gt;. Each mergeCell child carries a "ref" attribute.</summary>
        private static void ReadMerges(Worksheet sheet, System.Xml.Linq.XElement element)
        {
            // Merges that fail to parse are dropped; ExpandByMerges uses this list only after the
            // whole sheet loop, so merge elements may come after the rows.
            foreach (XElement mc in element.Elements(Ns + Messages.fA()))
            {
                string r = (string)mc.Attribute(Messages.fa());
                if (!string.IsNullOrEmpty(r) && CellReference.TryParseRange(r, out int r1, out int c1, out int r2, out int c2))
                    sheet.Merges.Add(new CellRange { RowFrom = r1, ColFrom = c1, RowTo = r2, ColTo = c2 });
            }
        }

        private static void ReadRow(Worksheet sheet, System.Xml.Linq.XElement rowElement, RowScanState state, ReadContext context)
        {
            // A row without a usable number is skipped together with all its cells.
            int rowIndex = ParseInt((string)rowElement.Attribute(Messages.cz()), 0);
            if (rowIndex <= 0) return;

            double? heightPt = ParseDouble((string)rowElement.Attribute(Messages.fB()));
            if (heightPt.HasValue) sheet.RowHeightPt[rowIndex] = heightPt.Value;

            if (IsHidden(rowElement)) sheet.HiddenRows.Add(rowIndex);

            foreach (XElement c in rowElement.Elements(Ns + Messages.cZ()))
            {
                string refString = (string)c.Attribute(Messages.cz());
                // The row number in the cell reference is ignored in favour of the row element's
                // number; cells past column 16384 are dropped.
                if (string.IsNullOrEmpty(refString) || !CellReference.TryParseCell(refString, out int _, out int col)) continue;
                if (col > 16384) continue;

                string styleText = (string)c.Attribute(Messages.Db());
                int? styleId = null;
                if (styleText != null
                    && int.TryParse(styleText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedStyle))
                {
                    styleId = parsedStyle;
                }

                XElement vElement = c.Element(Ns + Messages.DB());
                XElement isElement = c.Element(Ns + Messages.fb());
                string type = (string)c.Attribute(Messages.DA());
                // A value child counts whatever the type is, while an inline-string element counts
                // only when the type marks an inline string.
                bool hasValue = vElement != null
                    || (type == Messages.Da() && isElement != null);

                // Empty styled cells are parked for the post-loop bbox crop so
                // an out-of-print-area blank can't expand the content bounds.
                if (!hasValue && styleId.HasValue)
                {
                    state.BlankKeys.Add(Worksheet.CellKey(rowIndex, col));
                    state.BlankStyles.Add(styleId.Value);
                    continue;
                }
                // Cells with neither a value nor a style carry nothing and are dropped.
                if (!hasValue) continue;

                Cell cell = new Cell { Row = rowIndex, Col = col };
                // Only the presence of a formula is recorded; the value element's content is what
                // gets displayed.
                cell.IsFormula = c.Element(Ns + Messages.fC()) != null;
                cell.Style = styleId.HasValue ? StyleAt(styleId.Value, context.Styles) : CellStyle.Default;
                // The style is set before AssignValue because number and date formatting read
                // cell.Style.NumberFormat.
                AssignValue(cell, type, vElement, isElement, context);

                // A value cell that resolved to no text still carries its
                // fill/border decoration; keep it aside as a decoration-only cell.
                if (string.IsNullOrEmpty(cell.Text))
                {
                    state.EmptyValueCells.Add(cell);
                    continue;
                }

                // A later cell at the same key replaces the earlier one.
                sheet.Cells[Worksheet.CellKey(rowIndex, col)] = cell;

                // Only text cells widen the running bounds; parked cells are judged after the
                // loop.
                if (rowIndex < state.Row1) state.Row1 = rowIndex;
                if (rowIndex > state.Row2) state.Row2 = rowIndex;
                if (col < state.Col1) state.Col1 = col;
                if (col > state.Col2) state.Col2 = col;
            }
        }

        /// <summary>Bounding box of the text-carrying cells (or, without text, of the
        /// decorated cells), grown over adjacent decorated rows/columns and over
        /// overlapping merges. Buffered blanks are cropped against it.</summary>
        private static CellBounds ComputeContentBounds(Worksheet sheet, RowScanState state, System.Collections.Generic.List<CellStyle> styles, out bool hasContent)
        {
            // Cells with visible decoration.
            var styledKeys = new System.Collections.Generic.List<long>();
            // Decorated parked cells are collected once and serve both as the fallback extent and
            // to grow the text bounds.
            for (int i = 0; i < state.BlankKeys.Count; i++)
                if (IsDecorated(StyleAt(state.BlankStyles[i], styles))) styledKeys.Add(state.BlankKeys[i]);
            foreach (Cell c in state.EmptyValueCells)
                if (IsDecorated(c.Style)) styledKeys.Add(Worksheet.CellKey(c.Row, c.Col));

            CellBounds stylesRect;
            // HasText is Row2 > 0, which holds once any text cell was stored, because ReadRow only
            // uses row numbers of at least 1.
            if (state.HasText)
            {
                stylesRect = new CellBounds { Row1 = state.Row1, Col1 = state.Col1, Row2 = state.Row2, Col2 = state.Col2 };
            }
            else
            {
                if (styledKeys.Count == 0)
                {
                    hasContent = false;
                    return default;
                }
                // Row2 and Col2 start at 0 and the minimums at int.MaxValue, so the first key sets
                // all four.
                stylesRect = new CellBounds { Row1 = int.MaxValue, Col1 = int.MaxValue };
                foreach (long key in styledKeys)
                {
                    SplitKey(key, out int r, out int c);
                    if (r < stylesRect.Row1) stylesRect.Row1 = r;
                    if (r > stylesRect.Row2) stylesRect.Row2 = r;
                    if (c < stylesRect.Col1) stylesRect.Col1 = c;
                    if (c > stylesRect.Col2) stylesRect.Col2 = c;
                }
                // A decorated-only region spanning too many rows or columns is
                // not treated as content.
                hasContent = stylesRect.Row2 - stylesRect.Row1 < MaxDecoratedRun
                     && stylesRect.Col2 - stylesRect.Col1 < MaxDecoratedRun;
                // E.g. decorated cells on rows 5 to 300 give a span of 295, not below 200, so the
                // sheet is reported as having no content.
                if (!hasContent) return default;
                return ExpandByMerges(stylesRect, sheet.Merges);
            }

            // Merges that overlap the text bounds widen them first, so edge growth starts from the
            // merged outline.
            CellBounds mergedRect = ExpandByMerges(stylesRect, sheet.Merges);

            // Grow each edge over decorated rows/columns that sit directly
            // next to the current bounds.
            var rows = new System.Collections.Generic.HashSet<int>();
            // Only decorated cells inside the current column span add rows; e.g. with columns 2–4,
            // a bordered cell at row 12 column 3 adds row 12, but one at column 9 does not.
            foreach (long key in styledKeys)
            {
                SplitKey(key, out int r, out int c);
                if (c >= mergedRect.Col1 && c <= mergedRect.Col2) rows.Add(r);
            }
            ExtendEdges(ref mergedRect.Row1, ref mergedRect.Row2, rows);

            // Columns are collected after the rows were extended, so the row range tested here
            // already includes the grown rows.
            var cols = new System.Collections.Generic.HashSet<int>();
            foreach (long key in styledKeys)
            {
                SplitKey(key, out int r, out int c);
                if (r >= mergedRect.Row1 && r <= mergedRect.Row2) cols.Add(c);
            }
            ExtendEdges(ref mergedRect.Col1, ref mergedRect.Col2, cols);

            hasContent = true;
            // A second merge pass picks up merges touched only by the grown edges.
            return ExpandByMerges(mergedRect, sheet.Merges);
        }

        /// <summary>Largest run of decorated rows or columns that may extend the content bounds.</summary>
        private const int MaxDecoratedRun = 200;

        /// <summary>
        /// Moves each edge outward over a contiguous run of decorated positions.
        /// If the run reaches <see cref="MaxDecoratedRun"/> positions and still
        /// continues, that edge is left where it was.
        /// </summary>
        private static void ExtendEdges(ref int min, ref int max, System.Collections.Generic.HashSet<int> decorated)
        {
            // E.g. bounds 5–10 with decorated {11, 12, 14}: the far edge moves to 12 and stops at
            // the gap, and the near edge stays at 5 because 4 isn't decorated.
            if (decorated.Count == 0) return;

            // Far edge
            int newMax = max;
            while (newMax - max < MaxDecoratedRun && decorated.Contains(newMax + 1)) newMax++;
            // When the loop stopped at the cap and the run still continues, max is left unchanged,
            // so a long decorated band such as 1000 bordered rows doesn't widen the bounds.
            if (!decorated.Contains(newMax + 1)) max = newMax;

            // Near edge
            int newMin = min;
            while (min - newMin < MaxDecoratedRun && newMin > 1 && decorated.Contains(newMin - 1)) newMin--;
            // Position 1 is a hard stop: reaching it commits newMin even though decorated
            // positions could continue.
            if (newMin <= 1 || !decorated.Contains(newMin - 1)) min = newMin;
        }

        private static CellBounds ExpandByMerges(CellBounds bounds, System.Collections.Generic.List<CellRange> merges)
        {
            // Each merge is tested against the incoming bounds, not the already-widened result;
            // e.g. bounds rows 1–3 with a merge on rows 3–6 give rows 1–6.
            CellBounds result = bounds;
            foreach (CellRange merge in merges)
            {
                if (merge.RowFrom > bounds.Row2 || merge.RowTo < bounds.Row1
                    || merge.ColFrom > bounds.Col2 || merge.ColTo < bounds.Col1) continue;
                if (merge.RowFrom < result.Row1) result.Row1 = merge.RowFrom;
                if (merge.RowTo > result.Row2) result.Row2 = merge.RowTo;
                if (merge.ColFrom < result.Col1) result.Col1 = merge.ColFrom;
                if (merge.ColTo > result.Col2) result.Col2 = merge.ColTo;
            }
            return result;
        }

        private static void AssignValue(Cell cell, string type, System.Xml.Linq.XElement valueElement, System.Xml.Linq.XElement inlineElement, ReadContext context)
        {
            // Sets RawValue to the stored text and Text to the display text, choosing by the
            // cell's type attribute; every branch returns, so only one applies.
            switch (type)
            {
                case var _ when type == Messages.Db():
                    // Shared string
                    string raw = valueElement != null ? (string)valueElement : string.Empty;
                    cell.RawValue = raw;
                    // The index must parse and lie within the loaded table; e.g. index 7 with 5
                    // shared strings leaves Text unset, and ReadRow then parks the cell as an
                    // empty-value cell.
                    if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int stringIndex)
                        && stringIndex >= 0 && stringIndex < context.SharedStrings.Count)
                        cell.Text = TrimLineEnds(context.SharedStrings[stringIndex]);
                    // Out-of-range index is left empty — treat as blank
                    // rather than rendering the bare index integer.
                    return;
                case var _ when type == Messages.Da():
                    // Inline string
                    string inlineRaw = ZipPartReader.GetReadableText(inlineElement);
                    cell.RawValue = inlineRaw;
                    // Inline strings take their text from the inline element, whatever any value
                    // element holds.
                    cell.Text = TrimLineEnds(inlineRaw);
                    return;
                case var _ when type == Messages.DC():
                    // Error cell
                    string err = valueElement != null ? (string)valueElement : string.Empty;
                    cell.RawValue = err;
                    // Escapes in the error text are decoded before the line ends are trimmed.
                    cell.Text = TrimLineEnds(ZipPartReader.DecodeEscapedText(err));
                    return;
                case var _ when type == Messages.eA():
                    // Boolean cell.
                    string boolRaw = valueElement != null ? (string)valueElement : string.Empty;
                    cell.RawValue = boolRaw;
                    // One stored value maps to one display string; anything else, including empty,
                    // maps to the other.
                    cell.Text = boolRaw == Messages.ee() ? Messages.fd() : Messages.fD();
                    return;
                case var _ when type == Messages.fc():
                    // Formula string result
                    string str = valueElement != null ? (string)valueElement : string.Empty;
                    cell.RawValue = str;
                    // The text is shown as stored, without trimming line ends.
                    cell.Text = str;
                    return;
                case var _ when type == Messages.cb():
                    // Date carried inline as text; stored as its serial number
                    // when it parses.
                    string dRaw = valueElement != null ? (string)valueElement : string.Empty;
                    cell.RawValue = dRaw;
                    // When the text parses, the serial is formatted with the cell's own format if
                    // that looks like a date format, and otherwise with a layout chosen by whether
                    // a date and a time were present.
                    if (ValueFormatter.TryParseDateValue(dRaw, context.Date1904, out double dSerial, out bool hasDate, out bool hasTime))
                    {
                        cell.Number = dSerial;
                        cell.IsNumber = true;
                        cell.Text = ValueFormatter.LooksLikeDateFormat(cell.Style.NumberFormat)
                            ? ValueFormatter.FormatSection(dSerial, cell.Style.NumberFormat, context.Culture, context.Date1904)
                            : ValueFormatter.FormatTime(dSerial, hasDate, hasTime, context.Culture, context.Date1904);
                    }
                    else
                    {
                        cell.Text = dRaw;
                    }
                    return;
                default:
                {
                    // Untyped cells and any other type are read as invariant-culture numbers and
                    // formatted with the style's format; non-numeric text is shown as it is.
                    string ds = valueElement != null ? (string)valueElement : string.Empty;
                    cell.RawValue = ds;
                    if (double.TryParse(ds, NumberStyles.Float, CultureInfo.InvariantCulture, out double num))
                    {
                        cell.Number = num;
                        cell.IsNumber = true;
                        cell.Text = ValueFormatter.FormatSection(num, cell.Style.NumberFormat, context.Culture, context.Date1904);
                    }
                    else
                    {
                        cell.Text = ds;
                    }
                    return;
                }
            }
        }
        /// <summary>
        /// Sheet record from the workbook part: display name plus the relationship id that leads to
        /// the sheet's part.
        /// </summary>
        private sealed class SheetEntry
        {
            public string Name;
            public string RelId;
        }

        /// <summary>
        /// Result of one workbook-part parse, used by both public readers.
        /// </summary>
        private sealed class ParsedWorkbook
        {
            public bool Date1904;
            public List<SheetEntry> Sheets = new List<SheetEntry>();
            public List<DefinedName> DefinedRanges = new List<DefinedName>();

            /// <summary>
            /// Keyed by localSheetId, which ReadSheet compares against the zero-based position in
            /// Sheets.
            /// </summary>
            public Dictionary<int, string> PrintAreaBySheetIndex = new Dictionary<int, string>();
        }

        /// <summary>
        /// Per-read inputs handed to AssignValue, so cell formatting needs no further parameters.
        /// </summary>
        private sealed class ReadContext
        {
            public List<string> SharedStrings;
            public List<CellStyle> Styles;
            public System.Globalization.CultureInfo Culture;
            public bool Date1904;
        }

        /// <summary>
        /// Rectangle inclusive on all four edges; its default value is all zeros.
        /// </summary>
        private struct CellBounds
        {
            public int Row1, Col1, Row2, Col2;
            public bool ContainsCell(int row, int col)
            {
                return row >= Row1 && row <= Row2 && col >= Col1 && col <= Col2;
            }
        }

        /// <summary>
        /// Mutable scan state carried across ReadRow calls: running text bounds plus the parked
        /// cells awaiting the crop.
        /// </summary>
        private sealed class RowScanState
        {
            /// <summary>
            /// Minimums start at int.MaxValue and maximums at 0, so the first text cell sets all
            /// four.
            /// </summary>
            public int Row1 = int.MaxValue, Col1 = int.MaxValue, Row2, Col2;
            public bool HasText => Row2 > 0;
            public readonly List<long> BlankKeys = new List<long>();
            public readonly List<int> BlankStyles = new List<int>();
            public readonly List<Cell> EmptyValueCells = new List<Cell>();
        }

        /// <summary>
        /// Flattened font entry, copied field by field into CellStyle when an xf's font id selects
        /// it.
        /// </summary>
        private struct FontDefinition
        {
            public string Name;
            public double SizePt;
            public bool Bold;
            public bool Italic;
            public bool Underline;
            public bool Strike;
            public RgbColor Color;
        }

        /// <summary>
        /// Line style and colour for each edge, copied into CellStyle when an xf's border id
        /// selects it.
        /// </summary>
        private struct BorderDefinition
        {
            public BorderLineStyle Left, Right, Top, Bottom;
            public RgbColor LeftColor, RightColor, TopColor, BottomColor;
        }
    }
}
