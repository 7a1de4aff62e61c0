using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.Openings.Services;

namespace AlraDex.Openings.Commands
{
    /// <summary>«Вырезать проёмы»: approved cubes of the structural model cut their structures.</summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CutOpeningsCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                Imaging.SyncReport result = OpeningTools.Cut(commandData.Application.ActiveUIDocument.Document);
                string text = result.Created == 0 && result.Skipped == 0 && result.Failures.Count == 0
                    ? "Согласованных кубиков в модели нет: сначала перенесите их."
                    : "Вырезано: " + result.Created + ", уже были вырезаны: " + result.Skipped;
                Show(OpeningTools.WithFailures(text, result));
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = RevitErrors.Explain(ex);
                return Result.Failed;
            }
        }

        // Apart from Execute, so that the model is changed even where the dialog's library can't load.
        private static void Show(string text)
        {
            TelretiaDialog.Message(null, text, "AlraDex: Вырезать проёмы", ResultScenes.CutOpenings());
        }
    }
}
