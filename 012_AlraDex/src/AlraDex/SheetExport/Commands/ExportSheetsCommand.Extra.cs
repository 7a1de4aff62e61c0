/*
 * Returns the element id numbers of sheets to preselect for export: the selected sheets that are
 * not placeholders, or, if none qualify, the active view when it is a sheet.
 */
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using B;
using AlraDex.Core.Elements;

namespace AlraDex.SheetExport.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class ExportSheetsCommand : IExternalCommand
    {
        private static List<long> PreselectedSheets(UIDocument uidoc)
        {
            var list = new List<long>();
            // Exceptions here are swallowed, so a failed read keeps whatever was gathered and the
            // active-view fallback still runs.
            try
            {
                foreach (ElementId elementId in uidoc.Selection.GetElementIds())
                {
                    if (uidoc.Document.GetElement(elementId) is ViewSheet sheet && !sheet.IsPlaceholder)
                        list.Add(ElementIds.Number(elementId));
                }
            }
            catch
            {
            }

            try
            {
                if (list.Count == 0 && uidoc.ActiveView is ViewSheet activeSheet)
                    list.Add(ElementIds.Number(activeSheet.Id));
            }
            catch
            {
            }

            return list;
        }
    }
}
