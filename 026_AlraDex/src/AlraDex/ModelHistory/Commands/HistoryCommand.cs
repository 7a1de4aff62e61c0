/*
 * Opens the model history window for Revit's active document through TelretiaWindow.Show and
 * reports the outcome back to Revit as a Result.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core.Views;
using AlraDex.ModelHistory.Views;

namespace AlraDex.ModelHistory.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Automatic)]
    public class HistoryCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            try
            {
                var uidoc = data.Application.ActiveUIDocument;
                // ActiveUIDocument is null when no project is open, so the command fails without
                // building a window.
                if (uidoc == null) return Result.Failed;
                // The window is created by a factory lambda, so it is only built when
                // TelretiaWindow.Show calls it.
                TelretiaWindow.Show(typeof(HistoryCommand), data.Application,
                    () => new HistoryWindow(uidoc), null);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Revit shows the message string to the user when the command returns Failed.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
