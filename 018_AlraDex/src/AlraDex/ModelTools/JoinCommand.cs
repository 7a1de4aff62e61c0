/*
 * Revit command whose only addition to the shared base is choosing the join stage, which the base
 * hands to the model tools window.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using App.Ribbon;

namespace AlraDex.ModelTools
{
    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
    public class JoinCommand : ModelToolsCommandBase
    {
        protected override WorkStage Tool
        {
            get { return WorkStage.Join; }
        }

    }
}
