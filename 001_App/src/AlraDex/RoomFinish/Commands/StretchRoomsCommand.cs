/*
 * Declares a Revit external command with manual transaction and regeneration modes and a fixed
 * window title.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.RoomFinish.Forms;

namespace AlraDex.RoomFinish.Commands;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class StretchRoomsCommand : IExternalCommand
{
    const string Title = "AlraDex: Растянуть помещения";

    
}
