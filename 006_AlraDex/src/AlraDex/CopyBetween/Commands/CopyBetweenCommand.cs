using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.CopyBetween.Views;
using AlraDex.Core;
using AlraDex.Core.Views;

namespace AlraDex.CopyBetween.Commands
{
    /// <summary>The ribbon button: opens the window that copies items between the open models.</summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CopyBetweenCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                UIApplication uiapp = commandData.Application;
                TelretiaWindow.Show(GetType(), uiapp, () => new CopyBetweenWindow(uiapp), null);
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
