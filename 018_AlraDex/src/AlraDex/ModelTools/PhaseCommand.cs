/*
 * Revit command that opens the model tools window on the phase stage, leaving launch and error
 * handling to the base class.
 */
using Autodesk.Revit.Attributes;
using App.Ribbon;

namespace AlraDex.ModelTools
{
    [Transaction(TransactionMode.Manual), Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class PhaseCommand : ModelToolsCommandBase
    {
        protected override WorkStage Tool
        {
            get { return WorkStage.Phase; }
        }

    }
}
