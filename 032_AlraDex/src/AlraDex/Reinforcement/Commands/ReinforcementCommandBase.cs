using App.Rebar;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using AlraDex.Reinforcement.Views;

namespace AlraDex.Reinforcement.Commands
{
public abstract partial class ReinforcementCommandBase : IExternalCommand
{
/// <summary>
/// Each concrete command picks linear or area reinforcement through this value.
/// </summary>
protected abstract InterpolationMode Target { get; }
}
/// <summary>
/// Manual transaction mode means the command opens its own transactions.
/// </summary>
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
