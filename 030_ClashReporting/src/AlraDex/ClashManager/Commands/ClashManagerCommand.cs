using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace AlraDex.ClashManager.Commands
{
	[Transaction(TransactionMode.Manual)]
	[Regeneration(RegenerationOption.Manual)]
	public partial class ClashManagerCommand : IExternalCommand
	{
        public ClashManagerCommand()
        {
        }
    }
}
