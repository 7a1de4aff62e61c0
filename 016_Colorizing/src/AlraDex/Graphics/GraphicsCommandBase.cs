using AlraDex.Graphics.Views;
using Autodesk.Revit.Attributes;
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
        protected abstract PaintTool Tool { get; }
    }
}
