/*
 * Revit external command that builds a ScheduleExportViewModel over the active UI document, wraps
 * it in a ScheduleExportWindow and passes that window factory to TelretiaWindow.Show together with
 * the command's type. Any exception raised along the way becomes Revit's failure message instead
 * of escaping the command.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.ScheduleExport.Views;

namespace AlraDex.ScheduleExport.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class ScheduleExportCommand : IExternalCommand
    {
        /// <summary>Opens the export window modeless for the active document.</summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication app = commandData.Application;
            try
            {
                TelretiaWindow.Show(typeof(ScheduleExportCommand), app,
                    () => new ScheduleExportWindow(new global::ScheduleExport.ScheduleExportViewModel(app.ActiveUIDocument)), null);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // RevitErrors.Explain turns the exception into the message text, and returning
                // Failed hands that text back to Revit.
                message = RevitErrors.Explain(ex);
                return Result.Failed;
            }
        }
    }
}
