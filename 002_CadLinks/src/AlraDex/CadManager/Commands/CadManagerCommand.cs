/*
 * Opens the CAD manager window for the active view document through TelretiaWindow.Show, which
 * receives this command type, the application, a factory for the window and a null final argument,
 * and turns any exception into a Revit failure message.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.CadManager.Views;

namespace AlraDex.CadManager.Commands;

public partial class CadManagerCommand : IExternalCommand
{
    /// <summary>Opens the CAD manager modeless for the active document.</summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIApplication app = commandData.Application;
        try
        {
            TelretiaWindow.Show(typeof(CadManagerCommand), app, () => new CadManagerWindow(app.ActiveUIDocument), null);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // The explanation text goes back to Revit through the ref message parameter, and
            // returning Failed lets Revit show it to the user.
            message = RevitErrors.Explain(ex);
            return Result.Failed;
        }
    }
}
