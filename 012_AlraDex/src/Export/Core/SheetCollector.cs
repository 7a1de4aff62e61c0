/*
 * Lists the document's real sheets, skipping placeholders and sorted by sheet number ignoring
 * case; GetSheets wraps each one in a SheetItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Export.Core
{
    public static class SheetCollector
    {
        public static List<SheetItem> GetSheets(Document document)
        {
            return GetSortedSheets(document).Select(sheet => new SheetItem(sheet)).ToList();
        }

        public static List<ViewSheet> GetSortedSheets(Document document)
        {
            return new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(sheet => !sheet.IsPlaceholder).OrderBy(sheet => sheet.SheetNumber, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
