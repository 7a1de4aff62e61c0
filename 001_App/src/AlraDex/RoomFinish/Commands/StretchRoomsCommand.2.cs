using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.RoomFinish.Services;
using AlraDex.RoomFinish.Views;

namespace AlraDex.RoomFinish.Commands
{
    /// <summary>
    /// Manual transaction mode: the command opens and commits its own transactions.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class StretchRoomsCommand : IExternalCommand
    {
        /// <summary>
        /// Russian title used as the command's caption.
        /// </summary>
        private const string Title = "AlraDex: Растянуть помещения";

        public StretchRoomsCommand() { }
    }
}
