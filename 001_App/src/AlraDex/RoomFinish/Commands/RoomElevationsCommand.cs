/*
 * Declares a Revit external command whose transactions and regeneration are both handled manually.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.RoomFinish.Views;

namespace AlraDex.RoomFinish.Commands;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class RoomElevationsCommand : IExternalCommand
{
}
