using AlraDex.Graphics.Views;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Colorizing;

namespace AlraDex.Graphics
{
    /// <summary>
    /// Base of the commands that open the graphics window for a tool.
    /// </summary>
    public abstract class GraphicsCommandBase : IExternalCommand
    {
        /// <summary>
        /// Gets the tool.
        /// </summary>
        /// <value>The tool.</value>
        protected abstract GraphicsTool Tool { get; }

        /// <summary>
        /// Opens the graphics window on the tool, as <see cref="HatchCommand"/> opens its own.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc == null)
            {
                message = "There is no active document.";
                return Result.Cancelled;
            }

            Open(uidoc);
            return Result.Succeeded;
        }

        // Apart from Execute, so that a window library that cannot be loaded fails here, after the
        // document check.
        private void Open(UIDocument uidoc)
        {
            GraphicsWindow.RunModeless(uidoc, () => new GraphicsWindow(uidoc, Tool));
        }
    }
}
