/*
 * Keeps a workbook's sheet names and defined names, and lists the defined names on one sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Pending
{
    public sealed class Workbook
    {
        public List<string> SheetNames = new List<string>();
        public List<DefinedName> DefinedRanges = new System.Collections.Generic.List<DefinedName>();

        public List<DefinedName> GetDefinedRangesOnSheet(string sheetName)
        {
            // Sheet names match ordinally ignoring case, but sorting by name uses the current
            // culture, so order can differ between cultures; a new list, possibly empty, is
            // returned.
            return DefinedRanges.Where(range => string.Equals(range.SheetName, sheetName, StringComparison.OrdinalIgnoreCase)).OrderBy(range => range.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }
}
