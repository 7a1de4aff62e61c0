using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.RoomFinish.Services;

namespace AlraDex.RoomFinish.Commands
{
    /// <summary>
    /// Кнопка «Удалить неразмещённые»: показывает список найденных помещений и после подтверждения
    /// удаляет их одной операцией.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class DeleteUnplacedRoomsCommand : IExternalCommand
    {
        private const string Title = "AlraDex: Удалить неразмещённые помещения";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                Document doc = commandData.Application.ActiveUIDocument.Document;
                List<Room> rooms = RoomTools.Unplaced(doc);
                if (rooms.Count == 0)
                {
                    TelretiaDialog.Message(null, "Неразмещённых помещений в проекте нет.", Title);
                    return Result.Cancelled;
                }

                // Only the first twenty are listed; the count says how many there are.
                string list = string.Join("\n", rooms.Take(20).Select(RoomTools.Describe))
                    + (rooms.Count > 20 ? "\n… и ещё " + (rooms.Count - 20) : string.Empty);
                if (!TelretiaDialog.Confirm(null, "Удалить неразмещённые помещения (" + rooms.Count + ")?\n\n" + list, Title))
                {
                    return Result.Cancelled;
                }

                RoomTools.Result result = RoomTools.DeleteUnplaced(doc, rooms);
                TelretiaDialog.Message(null, "Удалено помещений: " + result.Done
                    + (result.Failures.Count > 0 ? "\n\n" + string.Join("\n", result.Failures) : string.Empty), Title);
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
