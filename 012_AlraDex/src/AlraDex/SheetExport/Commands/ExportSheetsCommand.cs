using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.SheetExport.ViewModels;
using AlraDex.SheetExport.Views;

namespace AlraDex.SheetExport.Commands
{
    public partial class ExportSheetsCommand
    {
        /// <summary>
        /// Opens the export window on the active document, with the preselected sheets ticked.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var uidoc = commandData.Application.ActiveUIDocument;
                var vm = Prepare(uidoc);
                TelretiaWindow.Show(GetType(), commandData.Application, () => new ExportWindow(vm), null);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = RevitErrors.Explain(ex);
                return Result.Failed;
            }
        }

        /// <summary>The window's view model, the sheets of PreselectedSheets selected.</summary>
        internal static ExportViewModel Prepare(UIDocument uidoc)
        {
            var vm = new ExportViewModel(uidoc.Document);
            var preselected = PreselectedSheets(uidoc);
            vm.SetGroupSelection(vm.Sheets.Where(s => preselected.Contains(s.Key)).ToList(), true);
            return vm;
        }
    }
}
