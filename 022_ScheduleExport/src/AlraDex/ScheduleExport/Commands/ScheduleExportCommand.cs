using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace AlraDex.ScheduleExport.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class ScheduleExportCommand : IExternalCommand
    {
    }
}
