/*
 * Supplies the public parameterless constructor for FindByIdCommand, an external command whose
 * transactions and regeneration are both handled manually.
 */
namespace AlraDex.FindById.Commands
{
    using Autodesk.Revit.Attributes;
    using Autodesk.Revit.UI;

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class FindByIdCommand : IExternalCommand
    {
        public FindByIdCommand() { }
    }
}
