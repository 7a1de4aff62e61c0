/*
 * Revit external commands that open the reinforcement window, one command per interpolation mode.
 * Execute needs an active UI document and fails with a message when none is open; otherwise it
 * hands a window factory to TelretiaWindow.Show. Subclasses supply only Target.
 */
using App.Rebar;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using AlraDex.Core.Views;
using AlraDex.Reinforcement.Views;

namespace AlraDex.Reinforcement.Commands
{
public abstract partial class ReinforcementCommandBase : IExternalCommand
{
/// <summary>
/// Each concrete command picks this mode, and it is passed straight into the window.
/// </summary>
protected abstract InterpolationMode Target { get; }

/// <summary>
/// Opens the reinforcement window for this command's target on the active document.
/// </summary>
public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
{
    UIDocument uidoc = commandData.Application.ActiveUIDocument;
    if (uidoc == null)
    {
        message = "Нет открытого документа.";
        return Result.Failed;
    }
    // GetType() yields the concrete subclass, so each command passes its own type rather than the
    // base type.
    TelretiaWindow.Show(GetType(), commandData.Application, () => new ReinforcementWindow(uidoc, Target), null);
    return Result.Succeeded;
}
}
[TransactionAttribute(TransactionMode.Manual)]
[RegenerationAttribute(RegenerationOption.Manual)]
public class LinearRebarCommand : ReinforcementCommandBase
{
protected override InterpolationMode Target => InterpolationMode.Linear;
}
[TransactionAttribute(TransactionMode.Manual)]
[RegenerationAttribute(RegenerationOption.Manual)]
public class AreaRebarCommand : ReinforcementCommandBase
{
protected override InterpolationMode Target => InterpolationMode.Area;
}
}
