using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Colorizing;
using AlraDex.Graphics.Views;

namespace AlraDex.Graphics
{
    /// <summary>
    /// Command to start the colorize tool.
    /// </summary>
    [Regeneration(RegenerationOption.Manual)]
    [Transaction(TransactionMode.ReadOnly)]
    public class ColorizeCommand : GraphicsCommandBase
    {
        #region Overrides of GraphicsCommandBase

        /// <summary>
        /// Gets the tool.
        /// </summary>
        /// <value>The tool.</value>
        protected override GraphicsTool Tool
        {
            // The base class opens the window for this tool.
            get { return GraphicsTool.Colorize; }
        }

        #endregion
    }
    /// <summary>
    /// Command to start the selection tool.
    /// </summary>
    [Regeneration(RegenerationOption.Manual)]
    [Transaction(TransactionMode.ReadOnly)]
    public class SelectByFilterCommand : GraphicsCommandBase
    {
        #region Overrides of GraphicsCommandBase

        /// <summary>
        /// Gets the tool.
        /// </summary>
        /// <value>The tool.</value>
        protected override GraphicsTool Tool
        {
            // The base class opens the window for this tool.
            get { return GraphicsTool.Select; }
        }

        #endregion
    }
}
