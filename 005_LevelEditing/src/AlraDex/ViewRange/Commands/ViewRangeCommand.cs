using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core.Localization;
using AlraDex.Core.Views;
using AlraDex.ViewRange.Services;
using AlraDex.ViewRange.Views;

namespace AlraDex.ViewRange.Commands
{
    /// <summary>Entry point that opens the view range dialog for the active view.</summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ViewRangeCommand : IExternalCommand
    {
        /// <summary>
        /// Manual transaction mode means this command opens no transaction itself; any model change
        /// goes through the window.
        /// </summary>
        public Result Execute(ExternalCommandData d, ref string s, ElementSet e)
        {
            UIDocument uidoc = d.Application.ActiveUIDocument;
            // Unsupported documents or views get a message and Cancelled, and no window is
            // created.
            if (uidoc == null || uidoc.Document == null || !FilteredViewDetector.IsPlanPrintEdit(uidoc.Document, uidoc.ActiveView))
            {
                TaskDialog.Show(RB.Label("dialog.title"), RB.Label("dialog.unavailable"));
                return Result.Cancelled;
            }
            AlraDex.Core.Diagnostics.AbortInstrumentation.LogAndClear();
            Open(d, uidoc);
            return Result.Succeeded;
        }

        // Apart from Execute, so that a window library that cannot be loaded fails here and not
        // before the refusal above.
        private static void Open(ExternalCommandData d, UIDocument uidoc)
        {
            Func<ViewRangeWindow> createWindow = () => new ViewRangeWindow(uidoc);
            // AfterClose is passed as the callback that takes the window.
            TelretiaWindow.Show(typeof(ViewRangeCommand), d.Application, createWindow, w => w.AfterClose());
        }
    }
}
