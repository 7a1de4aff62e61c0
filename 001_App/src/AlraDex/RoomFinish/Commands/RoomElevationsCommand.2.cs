/*
 * Opens the room elevations window as a Revit external command. Execute hands TelretiaWindow.Show
 * the command type, the UI application and a factory that builds the window from the active
 * document. Any exception becomes Revit's error message with a Failed result.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.RoomFinish.Services;
using AlraDex.RoomFinish.Views;

namespace AlraDex.RoomFinish.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class RoomElevationsCommand : IExternalCommand
    {
        public RoomElevationsCommand() { }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                TelretiaWindow.Show(GetType(), commandData.Application, () => new RoomElevationsWindow(uidoc), null);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = RevitErrors.Explain(ex);
                return Result.Failed;
            }
        }
    }
}
