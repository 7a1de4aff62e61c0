using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Apartments.Views;
using AlraDex.Core.Views;

namespace AlraDex.Apartments.Commands
{
    /// <summary>
    /// Открывает окно видов квартир.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ApartmentViewsCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uidoc = data.Application.ActiveUIDocument;
            // Without an open document, no window is shown and the command reports failure.
            if (uidoc?.Document == null)
            {
                message = Strings.CmdViews.N01;
                return Result.Failed;
            }

            try
            {
                // The window opens modeless, so the work its view model posts to Revit runs while it is open.
                TelretiaWindow.Show(GetType(), data.Application, () => new ApartmentViewsWindow(uidoc), null);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any exception from building or showing the window is returned to Revit as the
                // failure message.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
