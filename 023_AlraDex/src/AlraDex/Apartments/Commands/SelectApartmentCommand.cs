/*
 * Lets the user pick elements in Revit, keeps only the rooms among them, and opens a modeless
 * window that shows each room's apartment. Settings come from the document's store, whose
 * IdParameter names the room parameter that holds the apartment ID. If every picked room lacks
 * that value, a dialog says whether the parameter is missing or just empty, and no window opens.
 * Cancelling the pick ends the command as Cancelled, and any other error is shown in a dialog and
 * returned as the failure message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using AlraDex.Apartments.Services;
using Strings = AlraDex.Apartments.Strings;
using AlraDex.Apartments.Revit;
using AlraDex.Apartments.Views;

namespace AlraDex.Apartments.Commands
{
    /// <summary>
    /// Команда «Выбрать квартиру»: по выделенным помещениям показывает, к какой квартире относится каждое.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class SelectApartmentCommand : IExternalCommand
    {
        private const string Title = "AlraDex: Выбрать квартиру";

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uidoc = data.Application.ActiveUIDocument;
            Document doc = uidoc?.Document;
            if (doc == null)
            {
                message = Strings.CmdSelect.N02;
                return Result.Failed;
            }

            try
            {
                // The store is loaded before picking so the ID parameter name is known for the
                // check below.
                Store store = Store.Load(doc);
                string idParam = store.Settings.IdParameter;

                // PickObjects waits until the user finishes picking, and OfType drops every
                // element that is not a room, so picking only walls gives an empty list.
                IList<Room> picked = data.Application.ActiveUIDocument.Selection
                    .PickObjects(
                        ObjectType.Element,
                        Strings.CmdSelect.O10)
                    .Select(r => doc.GetElement(r.ElementId))
                    .OfType<Room>()
                    .ToList();

                // An empty pick is not an error and opens nothing.
                if (picked.Count == 0)
                {
                    return Result.Succeeded;
                }

                // Ни у одного выделенного помещения нет ID квартиры: объясняем причину и не открываем окно.
                if (picked.All(r => string.IsNullOrWhiteSpace(ParamService.GetText(r, idParam))))
                {
                    TaskDialog.Show(Title, NoIdMessage(picked, idParam));
                    return Result.Cancelled;
                }

                // The window is modeless, so the command returns while it stays open. Its owner is
                // then set to Revit's main window so it stays above Revit.
                SelectApartmentWindow window = new SelectApartmentWindow(uidoc, store, picked);
                window.Show();
                new System.Windows.Interop.WindowInteropHelper(window).Owner = data.Application.MainWindowHandle;
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // PickObjects raises this when the user cancels the pick.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                TaskDialog.Show(Title, message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Причина, по которой у выделенных помещений нет ID квартиры: нет параметра или он не заполнен.
        /// </summary>
        static string NoIdMessage(IList<Room> picked, string idParam)
        {
            // The missing-parameter text is chosen only when no picked room has the parameter. If
            // even one room has it, the message says the ID is not filled in.
            if (picked.All(r => ((Element)r).LookupParameter(idParam) == null))
            {
                return "У помещений нет параметра «" + idParam + "». "
                     + "Создайте его или укажите другой в «Квартирографии», раздел «Параметры».";
            }

            return (picked.Count == 1 ? "У выделенного помещения не заполнен ID квартиры." : "У выделенных помещений не заполнен ID квартиры.")
                 + " " + "Соберите квартиры в «Квартирографии», раздел «Сбор».";
        }
    }
}
