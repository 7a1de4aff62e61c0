using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Apartments.Views;
using AlraDex.Core.Views;

namespace AlraDex.Apartments.Commands
{
    /// <summary>
    /// Открывает окно «Квартирография».
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ApartmentsCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uidoc = data.Application.ActiveUIDocument;
            // Without an open document, no window is shown and the command reports failure.
            if (uidoc?.Document == null)
            {
                message = Strings.CmdApartments.Nodoc;
                return Result.Failed;
            }

            try
            {
                // The window opens modeless, so the work its view model posts to Revit runs while it is open.
                TelretiaWindow.Show(GetType(), data.Application, () => new ApartmentsWindow(uidoc), null);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The exception text becomes Revit's failure message.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
