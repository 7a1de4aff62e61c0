/*
 * Opens an .xlsx as a zip archive and reads worksheet cell text without Excel. SheetNames lists
 * the tab names from xl/workbook.xml. ReadSheet picks a sheet by name or takes the first one, then
 * follows its r:id through xl/_rels/workbook.xml.rels to find the worksheet part. It loads the
 * shared-string table and streams the worksheet XML cell by cell into a dictionary keyed by row
 * number and upper-case column letters. Failures give an empty list, or a null result with
 * failReason set, rather than an exception. ColToIndex turns column letters back into a 1-based
 * number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.IO.Compression;
using Batching;

namespace AlraDex.Core.Xlsx
{
    /// <summary>
    /// Reads a worksheet from an .xlsx (Office Open XML) without COM into a map of (row, column letters) to cell text.
    /// </summary>
    public static class XlsxReader
    {
        /// <summary>
        /// Main SpreadsheetML namespace; workbook sheet elements, shared-string si elements and
        /// worksheet c elements are matched against it.
        /// </summary>
        private static readonly XNamespace Ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        /// <summary>
        /// Namespace of the r:id attribute on each workbook sheet element, which names the
        /// relationship pointing at that sheet's worksheet part.
        /// </summary>
        private static readonly XNamespace RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        /// <summary>Returns all sheet names in order from the xlsx. On failure returns empty list.</summary>
        public static List<string> SheetNames(string xlsxPath)
        {
            // If anything throws, the catch below swallows it and the list is returned as filled
            // up to that point.
            var list = new List<string>();
            try
            {
                using (ZipArchive? zip = ZipArchiveOpener.OpenZip(xlsxPath, out _))
                {
                    if (zip == null)
                    {
                        return list;
                    }

                    XDocument? wbDoc = LoadRequired(zip, "xl/workbook.xml");
                    if (wbDoc == null)
                    {
                        return list;
                    }

                    // Sheet elements appear in tab order, so the list keeps that order; sheets
                    // with blank names are skipped.
                    foreach (XElement? sheetEl in wbDoc.Descendants(Ns + "sheet"))
                    {
                        string? name = (string?)sheetEl.Attribute("name");
                        if (!string.IsNullOrWhiteSpace(name))
                        {
                            list.Add(name);
                        }
                    }
                }
            }
            catch
            {
            }

            return list;
        }

        /// <summary>
        /// When <paramref name="sheetName"/> is set, uses the sheet with that name; otherwise the first sheet in the workbook.
        /// </summary>
        public static Dictionary<(int row, string col), string>? ReadSheet(string xlsxPath, string? sheetName, out string? failReason)
        {
            failReason = null;
            try
            {
                // A null archive means the open failed, and the opener's error text becomes
                // failReason.
                using (ZipArchive? zip = ZipArchiveOpener.OpenZip(xlsxPath, out string? openError))
                {
                    if (zip == null)
                    {
                        failReason = openError;
                        return null;
                    }

                    // Both parts are needed: the workbook lists sheets with their r:id, and the
                    // rels part maps that id to the worksheet part path.
                    XDocument? wbDoc = LoadRequired(zip, "xl/workbook.xml");
                    XDocument? relDoc = LoadRequired(zip, "xl/_rels/workbook.xml.rels");
                    if (wbDoc == null || relDoc == null)
                    {
                        failReason = "Missing script_flow.xlsx workbook.xml or rels.";
                        return null;
                    }

                    List<XElement> sheets = wbDoc.Descendants(Ns + "sheet").ToList();
                    if (sheets.Count == 0)
                    {
                        failReason = "Workbook has no worksheet.";
                        return null;
                    }

                    XElement? sheet;
                    // Matching ignores case and first tries the exact name, then compares with
                    // surrounding whitespace trimmed on both sides, so " Data " still finds a
                    // sheet named "Data".
                    if (!string.IsNullOrWhiteSpace(sheetName))
                    {
                        sheet = sheets.FirstOrDefault(s => string.Equals((string?)s.Attribute("name"), sheetName, StringComparison.OrdinalIgnoreCase))
                            ?? sheets.FirstOrDefault(s => string.Equals(((string?)s.Attribute("name"))?.Trim(), sheetName.Trim(), StringComparison.OrdinalIgnoreCase));
                    }
                    else
                    {
                        sheet = sheets[0];
                    }

                    if (sheet == null)
                    {
                        failReason = "Sheet not found in workbook: " + sheetName + ".";
                        return null;
                    }

                    // The sheet's r:id is matched against the Id of each package Relationship
                    // element, and that element's Target is the worksheet path.
                    string? relId = (string?)sheet.Attribute(RelNs + "id");
                    XNamespace pkgRel = "http://schemas.openxmlformats.org/package/2006/relationships";
                    string? target = relDoc.Descendants(pkgRel + "Relationship")
                        .Where(r => (string?)r.Attribute("Id") == relId)
                        .Select(r => (string?)r.Attribute("Target"))
                        .FirstOrDefault();
                    if (string.IsNullOrEmpty(target))
                    {
                        failReason = "Worksheet relationship target not found.";
                        return null;
                    }

                    // Targets are normally relative to the xl folder: "worksheets/sheet1.xml"
                    // becomes "xl/worksheets/sheet1.xml", "./worksheets/sheet1.xml" first loses
                    // its "./", and "/xl/worksheets/sheet2.xml" only loses the leading slash.
                    if (target.StartsWith("./"))
                    {
                        target = target.Substring(2);
                    }

                    string sheetPath = target.StartsWith("/") || target.StartsWith("xl/") ? target.TrimStart('/') : "xl/" + target;
                    // Shared strings are loaded before the worksheet is read, because cells of
                    // type s hold only an index into this list.
                    List<string> sharedStrings = LoadSharedStrings(zip);
                    Dictionary<(int, string), string> result = new Dictionary<(int, string), string>();

                    using (Stream? baseStm = ZipPartReader.OpenPartStream(zip, sheetPath, 104857600L, "worksheet_xml_" + (string?)sheet.Attribute("name")))
                    {
                        if (baseStm == null)
                        {
                            failReason = "Worksheet XML not found in xlsx.";
                            return null;
                        }

                        using (XmlReader xrs = ZipPartReader.CreateSafeReader(baseStm))
                        {
                            xrs.MoveToContent();
                            // The worksheet is streamed instead of loaded whole, and only c
                            // elements in the main namespace are materialised. XNode.ReadFrom
                            // already moves the reader past the element, so Read is called only in
                            // the else branch; calling it after ReadFrom as well would skip the
                            // next sibling cell.
                            while (!xrs.EOF)
                            {
                                if (xrs.NodeType == XmlNodeType.Element && xrs.LocalName == "c" && xrs.NamespaceURI == Ns.NamespaceName)
                                {
                                    XElement cell = (XElement)XNode.ReadFrom(xrs);
                                    AppendCell(cell, sharedStrings, result);
                                }
                                else
                                {
                                    xrs.Read();
                                }
                            }
                        }
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                // Any exception turns into a null result, with failReason built by
                // RevitErrors.Explain.
                failReason = RevitErrors.Explain(ex);
                return null;
            }
        }

        /// <summary>
        /// Adds one c element to the map under its address, using the t attribute to decide where
        /// the text comes from. A later cell with the same address replaces an earlier one.
        /// </summary>
        private static void AppendCell(
            XElement cellElement,
            List<string> sharedStrings,
            Dictionary<(int, string), string> into)
        {
            string? r = (string?)cellElement.Attribute("r");
            if (string.IsNullOrEmpty(r))
            {
                return;
            }

            // Cells without a usable address are dropped: "B12" gives column B and row 12, while
            // "12" has no letters and "AB" yields row 0.
            SplitAddress(r, out string col, out int row);
            if (row <= 0 || string.IsNullOrEmpty(col))
            {
                return;
            }

            string? t = (string?)cellElement.Attribute("t");
            string? value = null;
            // Inline strings keep their text in an is child rather than in v, so they are handled
            // before the v check.
            if (t == "inlineStr")
            {
                value = ZipPartReader.GetReadableText(cellElement);
            }
            else
            {
                XElement? v = cellElement.Element(Ns + "v");
                if (v == null)
                {
                    return;
                }

                if (t == "s")
                {
                    // An index that does not parse or is out of range leaves value null, so the
                    // cell is skipped rather than failing the read.
                    if (int.TryParse((string?)v, out int idx) && idx >= 0 && idx < sharedStrings.Count)
                    {
                        value = sharedStrings[idx];
                    }
                }
                else if (t == "str")
                {
                    value = ZipPartReader.DecodeEscapedText((string)v);
                }
                else
                {
                    // Numbers, booleans and any other type keep the raw v text exactly as stored,
                    // with no formatting applied.
                    value = (string?)v;
                }
            }

            // Blank or whitespace-only values are not stored, and stored values are trimmed.
            if (!string.IsNullOrWhiteSpace(value))
            {
                into[(row, col)] = value!.Trim();
            }
        }

        /// <summary>
        /// Returns the shared-string table in document order, so a list position equals the index
        /// an s cell uses. A missing part gives an empty list, which makes every s cell skip.
        /// </summary>
        private static List<string> LoadSharedStrings(ZipArchive zip)
        {
            List<string> list = new List<string>();
            using (Stream? s = ZipPartReader.OpenPartStream(zip, "xl/sharedStrings.xml", 104857600L, "shared_strings_xml"))
            {
                if (s == null)
                {
                    return list;
                }

                using (XmlReader x = ZipPartReader.CreateSafeReader(s))
                {
                    x.MoveToContent();
                    while (!x.EOF)
                    {
                        if (x.NodeType == XmlNodeType.Element && x.LocalName == "si" && x.NamespaceURI == Ns.NamespaceName)
                        {
                            XElement si = (XElement)XNode.ReadFrom(x);
                            list.Add(ZipPartReader.GetReadableText(si));
                            // continue skips Read because ReadFrom has already moved to the node
                            // after the si element.
                            continue;
                        }

                        x.Read();
                    }
                }
            }

            return list;
        }

        private static XDocument? LoadRequired(ZipArchive zip, string entryPath)
        {
            return ZipPartReader.LoadXmlPart(zip, entryPath, "xlsx_part");
        }

        /// <summary>
        /// Splits an A1-style address at the first non-letter and upper-cases the letters. When the
        /// rest is not an integer, row stays 0, which AppendCell rejects.
        /// </summary>
        private static void SplitAddress(string address, out string col, out int row)
        {
            int i = 0;
            while (i < address.Length && char.IsLetter(address[i]))
            {
                i++;
            }

            col = address.Substring(0, i).ToUpperInvariant();
            int.TryParse(address.Substring(i), out row);
        }

        /// <summary>1-based column number from Excel letter(s) (A→1).</summary>
        public static int ColToIndex(string col)
        {
            // Null is read as "A". For "AB": n becomes 1, then 1*26 + 2 = 28. Any character
            // outside A-Z, including a digit, makes the result 0.
            int n = 0;
            string c = (col ?? "A").ToUpperInvariant();
            for (int k = 0; k < c.Length; k++)
            {
                char ch = c[k];
                if (ch < 'A' || ch > 'Z')
                {
                    return 0;
                }

                n = (n * 26) + (ch - 'A' + 1);
            }

            return n;
        }
    }
}
