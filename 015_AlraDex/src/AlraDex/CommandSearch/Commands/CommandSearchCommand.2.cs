/*
 * Runs a Revit command that opens a search window over the command catalog and then runs the entry
 * picked in it. An empty catalog fails the command with a message, and the window is never opened.
 * The callback passed to ShowWithoutDocument hands the window's Chosen entry to Launch. Launch
 * runs that entry through CommandLauncher with the application it is given, and shows any error
 * text in a dialog. Exceptions raised while setting up become a Failed result carrying the full
 * exception text.
 */
#region

using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core.Ribbon;
using AlraDex.Core.Views;
using AlraDex.CommandSearch.Views;

#endregion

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
                IReadOnlyList<CommandEntry> catalog = CommandCatalog.All;
                // An empty catalog gives Failed with a message for the user rather than an empty
                // search window.
                if (catalog.Count == 0)
                {
                    message = "Список команд пуст: лента ещё не собрана. Перезапустите Revit.";
                    return Result.Failed;
                }

                TelretiaWindow.ShowWithoutDocument(
                    GetType(),
                    commandData.Application,
                    () => new CommandSearchWindow(catalog),
                    window => Launch(window.Chosen, commandData));
                // Succeeded is returned once ShowWithoutDocument returns. The chosen command's
                // outcome only surfaces as a dialog inside Launch.
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.ToString();
                return Result.Failed;
            }
        }

        private static void Launch(CommandEntry chosen, ExternalCommandData commandData)
        {
            // A null Chosen means no entry was picked, so nothing runs.
            if (chosen == null)
            {
                return;
            }

            CommandLauncher.Run(app =>
            {
                // The application passed in by CommandLauncher replaces the one in commandData
                // before the chosen command receives it.
                commandData.Application = app;
                string error = CommandCatalog.Run(chosen, commandData, new ElementSet());
                // A non-null string from CommandCatalog.Run is treated as error text and shown
                // under this command's title.
                if (error != null)
                {
                    TelretiaDialog.Message(null, error, Title);
                }
            }, "запуск команды «" + chosen.Title + "» из поиска");
        }
    }
}
