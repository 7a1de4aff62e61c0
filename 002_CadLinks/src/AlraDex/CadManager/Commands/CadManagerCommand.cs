using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace AlraDex.CadManager.Commands;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public partial class CadManagerCommand : IExternalCommand
{
}
