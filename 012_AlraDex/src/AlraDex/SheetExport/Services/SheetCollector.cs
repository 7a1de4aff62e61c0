/*
 * Lists the project's sheets for export: Sheets takes ViewSheet elements, drops placeholders and
 * sorts them by sheet number ignoring case, and Collect wraps each in a SheetItem in that same
 * order.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.SheetExport.Models;
using SheetItem = Export.Core.SheetItem;

namespace AlraDex.SheetExport.Services
{
    public static class SheetCollector
    {
        /// <summary>Листы проекта без плейсхолдеров, по номеру листа.</summary>
        public static List<SheetItem> Collect(Document doc)
        {
            return Sheets(doc).Select(s => new SheetItem(s)).ToList();
        }

        /// <summary>Те же листы, но как элементы Revit.</summary>
        public static List<ViewSheet> Sheets(Document doc)
        {
            // The sort is textual, so "A10" comes before "A2".
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(s => !s.IsPlaceholder)
                .OrderBy(s => s.SheetNumber, System.StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
