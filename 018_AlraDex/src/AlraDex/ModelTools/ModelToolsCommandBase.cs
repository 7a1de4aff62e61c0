/*
 * Shared entry point for the model tools ribbon commands: Revit calls Execute, which opens the
 * model tools window for the active document on the stage a subclass picks through Tool.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using App.Ribbon;
using AlraDex.ModelTools.Views;
using AlraDex.Core.Views;

namespace AlraDex.ModelTools
{

    public abstract class ModelToolsCommandBase : IExternalCommand
    {
        /// <summary>
        /// Each concrete command returns a fixed stage, read only when the window factory runs.
        /// </summary>
        protected abstract WorkStage Tool { get; }

        protected ModelToolsCommandBase()
        {
        }


        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {

                var uidoc = commandData.Application.ActiveUIDocument;
                // Modeless, as the other tools: a second click brings the open window forward.
                TelretiaWindow.Show(GetType(), commandData.Application, () => new ModelToolsWindow(uidoc, Tool), null);

                return Result.Succeeded;
            }
            catch (Exception err)
            {
                // Any exception becomes a failed result carrying its full text, stack trace
                // included, instead of escaping to Revit.
                message = err.ToString();
                return Result.Failed;
            }
        }
    }
}
