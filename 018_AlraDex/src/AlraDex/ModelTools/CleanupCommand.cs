/*
 * Revit command that opens the model tools window preset to the cleanup stage, through its base
 * class's launch logic.
 */
using Autodesk.Revit.Attributes;
using App.Ribbon;

namespace AlraDex.ModelTools
{
    [Transaction(TransactionMode.Manual), Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class CleanupCommand : ModelToolsCommandBase
    {
        protected override WorkStage Tool
        {
            get { return WorkStage.Cleanup; }
        }

    }

}
