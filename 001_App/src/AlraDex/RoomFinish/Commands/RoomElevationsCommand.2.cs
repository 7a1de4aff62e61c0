using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.RoomFinish.Services;
using AlraDex.RoomFinish.Views;

namespace AlraDex.RoomFinish.Commands
{
    /// <summary>
    /// Manual transaction mode: any model change must run inside a transaction this command opens
    /// itself.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class RoomElevationsCommand : IExternalCommand
    {
        public RoomElevationsCommand() { }
    }
}
