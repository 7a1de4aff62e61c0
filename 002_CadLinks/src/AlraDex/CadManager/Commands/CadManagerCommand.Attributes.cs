/*
 * Declares the Revit external command with manual transaction and manual regeneration modes; its
 * parameterless constructor sets nothing up.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using AlraDex.CadManager.Views;

namespace AlraDex.CadManager.Commands
{
    /// <summary>
    /// Entry point of the CAD Manager.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class CadManagerCommand : IExternalCommand
    {
        public CadManagerCommand()
        {
        }
    }
}
