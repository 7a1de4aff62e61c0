/*
 * Revit entry point that hands the UI application, its own type and a factory for
 * ProjectParamsWindow to TelretiaWindow.Show, then reports success; any exception thrown while
 * opening becomes a failed result.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.ProjectParams.Views;

namespace AlraDex.ProjectParams.Commands
{
  /// <summary>The ribbon button: opens the window that adds shared parameters to categories.</summary>
  [Transaction(TransactionMode.Manual)]
  [Regeneration(RegenerationOption.Manual)]
  public partial class ProjectParamsCommand : IExternalCommand
  {
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
      try
      {
        UIApplication uiapp = commandData.Application;
        TelretiaWindow.Show(GetType(), uiapp, () => new ProjectParamsWindow(uiapp), null);
        return Result.Succeeded;
      }
      catch (Exception ex)
      {
        // On Failed, Revit shows this message text to the user.
        message = RevitErrors.Explain(ex);
        return Result.Failed;
      }
    }
  }
}
