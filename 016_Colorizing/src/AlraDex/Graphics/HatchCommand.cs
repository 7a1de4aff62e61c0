/*
 * Opens the hatch window modeless on the active Revit document, or cancels with a message when no
 * document is open.
 */
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Graphics.Views;

namespace AlraDex.Graphics
{
    /// <summary>
    /// Command to start the hatch tool.
    /// </summary>
    [Regeneration(RegenerationOption.Manual)]
    [Transaction(TransactionMode.ReadOnly)]
    public class HatchCommand : IExternalCommand
    {
        #region Implementation of IExternalCommand

        /// <summary>
        /// CommandExecute entry point, called by Revit.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uidoc = commandData.Application.ActiveUIDocument;
            // With no open document the command ends as Cancelled, with the reason passed back
            // through message.
            if (uidoc == null)
            {
                message = "There is no active document.";
                return Result.Cancelled;
            }

            // The HatchWindow is built inside the factory handed to RunModeless, not here;
            // Succeeded is returned once RunModeless returns.
            GraphicsWindow.RunModeless(uidoc, () =>
                new HatchWindow(uidoc));
            return Result.Succeeded;
        }

        #endregion
    }
}
