/*
 * Base of the ribbon commands that open the parameters window: each subclass only picks a
 * FillMode, which Execute passes to the window it shows for the active document.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ParamsCore;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.Params.Views;

namespace AlraDex.Params.Commands;

public abstract class ParamsCommandBase : IExternalCommand
{
    protected abstract FillMode Tool { get; }

    public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
    {
        var uiApp = commandData.Application;
        var uiDoc = uiApp.ActiveUIDocument;
        // With no open document there is nothing to give the window, so the command fails with a
        // message for the user.
        if (uiDoc == null)
        {
            message = "Нет открытого документа.";
            return Result.Failed;
        }

        // The window is built only inside the callback.
        try
        {
            TelretiaWindow.Show(GetType(), uiApp, () => new ParamsWindow(uiDoc, Tool), null);
            return Result.Succeeded;
        }
        catch (System.Exception ex)
        {
            message = RevitErrors.Explain(ex);
            return Result.Failed;
        }
    }
}
