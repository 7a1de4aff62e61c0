using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace AlraDex.ProjectParams.Commands
{
  [Transaction(TransactionMode.Manual)]
  [Regeneration(RegenerationOption.Manual)]
  public partial class ProjectParamsCommand : IExternalCommand
  {
  }
}
