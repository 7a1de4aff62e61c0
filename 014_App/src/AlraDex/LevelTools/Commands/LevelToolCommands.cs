/*
 * Two Revit external commands share one base that checks for an active document and for the level
 * API support reported by ModelLevelSplitter. If both checks pass, the base opens the level tools
 * window in the mode its subclass supplies. Execute fails with a message when no document is
 * active and with a dialog when the check fails; otherwise it shows the window and reports
 * success.
 */
using App.Cells;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core.Views;
using AlraDex.LevelTools.Core;
using AlraDex.LevelTools.Views;

namespace AlraDex.LevelTools.Commands;

public abstract class LevelToolCommandBase : IExternalCommand
{
    /// <summary>
    /// Sets the mode handed to LevelToolsWindow; each subclass fixes it to one CellFillMode value.
    /// </summary>
    protected abstract CellFillMode Tool { get; }

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uidoc = commandData.Application.ActiveUIDocument;
        // With no active UI document there is nothing to give the window, so Revit gets the
        // message text along with the failed result.
        if (uidoc is null)
        {
            message = "No active Revit document.";
            return Result.Failed;
        }

        if (!ModelLevelSplitter.IsModernLevelApi(uidoc.Document))
        {
            TaskDialog.Show(
                "Level tools",
                "These commands require Revit 2024 or later (model level selection with the modern Level API).");
            return Result.Failed;
        }

        Open(commandData.Application, uidoc);
        return Result.Succeeded;
    }

    /// <summary>
    /// Modeless, as the other tools, owned by Revit's main window and watched while open: a second
    /// click brings the open window forward.
    /// </summary>
    private void Open(UIApplication app, UIDocument uidoc)
    {
        // Passes the concrete subclass type rather than the base type, with a factory that builds
        // the window only when it is called.
        TelretiaWindow.Show(GetType(), app, () => new LevelToolsWindow(uidoc, Tool), null);
    }
}

/// <summary>
/// Manual transaction mode means Revit opens no transaction around Execute, so any model change
/// must start its own.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class LevelSplitCommand : LevelToolCommandBase
{
    protected override CellFillMode Tool => CellFillMode.Split;
}

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class LevelParamCommand : LevelToolCommandBase
{
    protected override CellFillMode Tool => CellFillMode.Fill;
}
