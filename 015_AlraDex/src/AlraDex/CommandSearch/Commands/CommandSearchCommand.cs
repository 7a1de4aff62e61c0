/*
 * Lets the user search CommandCatalog.All in a window and run the command they choose. Execute
 * rejects an empty catalog and then calls Open, which shows the window without needing a document.
 * The window's Chosen entry goes to Launch, which posts the run to RevitQueue and shows any error
 * in a dialog.
 */
using System;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core.Ribbon;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.CommandSearch.Views;

namespace AlraDex.CommandSearch.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CommandSearchCommand : IExternalCommand
    {
        private const string Title = "Поиск команд";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // An empty catalog fails with a message instead of opening an empty list.
                if (CommandCatalog.All.Count == 0)
                {
                    message = "Список команд пуст: лента ещё не собрана. Перезапустите Revit.";
                    return Result.Failed;
                }

                Open(commandData.Application, null, commandData);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = RevitErrors.Explain(ex);
                return Result.Failed;
            }
        }

        public static void Open(UIApplication app, string query, ExternalCommandData commandData)
        {
            TelretiaWindow.ShowWithoutDocument(typeof(CommandSearchCommand), app,
                () => new CommandSearchWindow(CommandCatalog.All, query),
                w => Launch(w.Chosen, commandData));
        }

        private static void Launch(CommandEntry chosen, ExternalCommandData commandData)
        {
            // A null Chosen means nothing was picked, so nothing is posted.
            if (chosen == null) return;
            RevitQueue.Post(app =>
            {
                string error = CommandLauncher.Launch(app, chosen, commandData);
                // CommandLauncher.Launch returns null on success, and otherwise returns the error
                // text that is shown here.
                if (error != null)
                    TelretiaDialog.Message(null, error, Title);
            }, "запуск команды «" + chosen.Title + "» из поиска");
        }
    }
}
