/*
 * Revit external command that stretches rooms and then shows a summary of counts. Rooms come from
 * the selection or, when nothing is selected, from the whole model after the user confirms.
 * RoomTools.Stretch does all the work in one call, and the counts in its Result become the lines
 * of the closing message.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.RoomFinish.Services;
using AlraDex.RoomFinish.Views;

namespace AlraDex.RoomFinish.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class StretchRoomsCommand : IExternalCommand
    {
        private const string Title = "AlraDex: Растянуть помещения";

        public StretchRoomsCommand() { }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                // Without a selection the whole model is taken, and that is asked first.
                List<Room> rooms = RoomTools.SelectionOrAll(uidoc, out bool wholeModel);
                // An empty room list ends as Cancelled rather than Failed, after telling the user
                // that the project has no placed rooms.
                if (rooms.Count == 0)
                {
                    TelretiaDialog.Message(null, "В проекте нет размещённых помещений.", Title);
                    return Result.Cancelled;
                }

                // Confirmation is asked only in the whole-model case and shows the room count.
                // Declining cancels before anything in the model changes.
                if (wholeModel && !TelretiaDialog.Confirm(null, "Помещения не выделены. Растянуть все помещения модели (" + rooms.Count + ")?", Title))
                {
                    return Result.Cancelled;
                }

                RoomTools.Result result = RoomTools.Stretch(uidoc.Document, rooms, 0, 0);
                string text = "Растянуто помещений: " + result.Done;
                // Each extra line appears only when its count is positive, so a clean run shows
                // just the stretched count. Failure texts follow after a blank line.
                if (result.TopByLevel > 0) text += "\nверх по уровню выше (сверху ничего не найдено): " + result.TopByLevel;
                if (result.FromLinks > 0) text += "\nпо конструкциям из связей: " + result.FromLinks;
                if (result.Skipped > 0) text += "\nпропущено без уровня: " + result.Skipped;
                if (result.Failures.Count > 0) text += "\n\n" + string.Join("\n", result.Failures);
                TelretiaDialog.Message(null, text, Title);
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
