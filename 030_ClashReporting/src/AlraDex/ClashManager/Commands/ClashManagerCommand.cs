/*
 * Revit external command that hands TelretiaWindow.Show a factory building a ClashManagerWindow
 * over the active UI document, then reports success. Any exception raised on the way is turned
 * into Revit's failure message through RevitErrors.Explain.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.ClashManager.Views;

namespace AlraDex.ClashManager.Commands
{
	[Transaction(TransactionMode.Manual)]
	[Regeneration(RegenerationOption.Manual)]
	public partial class ClashManagerCommand : IExternalCommand
	{
        public ClashManagerCommand()
        {
        }

        /// <summary>Opens the clash manager modeless for the active document.</summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication app = commandData.Application;
            try
            {
                // The window is built inside the lambda, so ActiveUIDocument is read only when the
                // factory actually runs.
                TelretiaWindow.Show(typeof(ClashManagerCommand), app,
                    () => new ClashManagerWindow(app.ActiveUIDocument), null);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = RevitErrors.Explain(ex);
                return Result.Failed;
            }
        }
    }
}
