using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.ViewFilters.ViewModels;
using AlraDex.ViewFilters.Views;

namespace AlraDex.ViewFilters.Commands
{
    /// <summary>Opens the filters window modeless on the active document, on the command's tool.</summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ViewFiltersCommand : IExternalCommand
    {
        protected virtual FilterTool Tool => FilterTool.Filters;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication app = commandData.Application;
            try
            {
                // Each tool is its own command type, so each keeps its own window.
                TelretiaWindow.Show(GetType(), app, () => new ViewFiltersWindow(app.ActiveUIDocument, Tool), null);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = RevitErrors.Explain(ex);
                return Result.Failed;
            }
        }
    }

    /// <summary>Elements with their own graphic overrides on the active view.</summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class OverridesCommand : ViewFiltersCommand
    {
        protected override FilterTool Tool => FilterTool.Overrides;
    }

    /// <summary>Elements hidden one by one on the active view.</summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class HiddenElementsCommand : ViewFiltersCommand
    {
        protected override FilterTool Tool => FilterTool.Hidden;
    }
}
