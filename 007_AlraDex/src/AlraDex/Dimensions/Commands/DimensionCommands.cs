using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.Dimensions.Services;
using AlraDex.Dimensions.Views;

namespace AlraDex.Dimensions.Commands
{
    /// <summary>
    /// A button that runs its service on the active view at once, with the panel's settings, and shows what it did.
    /// </summary>
    public abstract class DimensionServiceCommand : IExternalCommand
    {
        protected abstract string Title { get; }

        /// <summary>What was done, in a line or a few; null when there was nothing to do and nothing to say.</summary>
        protected abstract string Run(UIDocument uidoc, View view, DimensionSettings settings);

        protected abstract UIElement Picture();

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                if (uidoc?.Document == null || uidoc.ActiveView == null)
                {
                    message = "Откройте модель.";
                    return Result.Cancelled;
                }

                string report = Run(uidoc, uidoc.ActiveView, DimensionSettingsStore.Load());
                if (report != null)
                {
                    message = report;
                    Show(report);
                }

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = RevitErrors.Explain(ex);
                return Result.Failed;
            }
        }

        // Apart from Execute, so that a WPF that cannot load fails inside its try.
        private void Show(string report) => TelretiaDialog.Message(null, report, Title, Picture());

        /// <summary>The counts that are not zero, then the failures, at most ten.</summary>
        internal static string Report(string nothing, IList<string> failures, params (string Label, int Count)[] counts)
        {
            string done = string.Join(", ", counts.Where(c => c.Count > 0).Select(c => c.Label + ": " + c.Count));
            var lines = new List<string> { done.Length > 0 ? done : nothing };
            lines.AddRange(failures.Take(10));
            return string.Join(Environment.NewLine, lines);
        }

        internal static DimensionType TypeOf(Document doc, DimensionSettings settings) =>
            GridDimensionService.LinearTypes(doc).FirstOrDefault(t => t.Name == settings.GridDimensionType);
    }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class GridDimensionsCommand : DimensionServiceCommand
    {
        protected override string Title => "Размеры по осям";

        protected override UIElement Picture() => DimensionMascots.Grids();

        protected override string Run(UIDocument uidoc, View view, DimensionSettings settings)
        {
            List<Grid> grids = GridDimensionService.Collect(uidoc, out bool wholeView);
            GridDimensionService.Result result = GridDimensionService.Build(uidoc.Document, view, grids, settings.GridOffsetMm, TypeOf(uidoc.Document, settings));
            return Report(grids.Count < 2 ? "Осей меньше двух: цепочку строить не из чего." : "Новых цепочек нет.", result.Failures,
                ("Цепочек", result.Chains), ("осей в них", result.Grids), ("повторов пропущено", result.Duplicates));
        }
    }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class MergeDimensionsCommand : DimensionServiceCommand
    {
        protected override string Title => "Соединить размеры";

        protected override UIElement Picture() => DimensionMascots.Merge();

        protected override string Run(UIDocument uidoc, View view, DimensionSettings settings)
        {
            DimensionTools.Result result = DimensionTools.Merge(uidoc.Document, view, DimensionTools.Selected(uidoc));
            return Report("Выделите два размера или больше на одной прямой.", result.Failures, ("Соединено размеров", result.Done), ("пропущено", result.Skipped));
        }
    }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class SplitDimensionsCommand : DimensionServiceCommand
    {
        protected override string Title => "Разбить размеры";

        protected override UIElement Picture() => DimensionMascots.Split();

        protected override string Run(UIDocument uidoc, View view, DimensionSettings settings)
        {
            SplitDimensionService.Result result = SplitDimensionService.Split(uidoc.Document, view, DimensionTools.Selected(uidoc));
            return Report("Выделите размерные цепочки.", result.Failures, ("Разбито цепочек", result.Split), ("новых размеров", result.Created), ("пропущено", result.Skipped));
        }
    }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class MoveDimensionsCommand : DimensionServiceCommand
    {
        protected override string Title => "Сдвинуть размеры";

        protected override UIElement Picture() => DimensionMascots.Move();

        protected override string Run(UIDocument uidoc, View view, DimensionSettings settings)
        {
            DimensionTools.Result result = DimensionTools.Move(uidoc.Document, view, DimensionTools.Selected(uidoc), settings.MoveStepMm);
            return Report("Выделите размеры.", result.Failures, ("Сдвинуто", result.Done), ("пропущено", result.Skipped));
        }
    }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class SpotElevationsCommand : DimensionServiceCommand
    {
        protected override string Title => "Отметки верха";

        protected override UIElement Picture() => DimensionMascots.Tops();

        protected override string Run(UIDocument uidoc, View view, DimensionSettings settings)
        {
            SpotElevationService.Result result = SpotElevationService.Build(uidoc.Document, view, SpotElevationService.Selected(uidoc),
                SpotElevationService.Place.Top, settings.SpotLeaderMm);
            return Report("Выделите элементы с верхней гранью.", result.Failures, ("Отметок", result.Done), ("без грани", result.Skipped), ("повторов", result.Duplicates));
        }
    }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class OpeningElevationsCommand : DimensionServiceCommand
    {
        protected override string Title => "Отметки проёмов";

        protected override UIElement Picture() => DimensionMascots.Openings();

        protected override string Run(UIDocument uidoc, View view, DimensionSettings settings)
        {
            List<Element> openings = SpotElevationService.Openings(uidoc, out bool wholeView);
            if (wholeView && openings.Count > 0 && !Confirm("Выделения нет. Отметить все окна и двери вида (" + openings.Count + ")?"))
            {
                return null;
            }

            SpotElevationService.Result result = SpotElevationService.Build(uidoc.Document, view, openings, settings.SpotLeaderMm);
            return Report("Окон и дверей нет.", result.Failures, ("Отметок", result.Done), ("пропущено", result.Skipped), ("повторов", result.Duplicates));
        }

        private bool Confirm(string question) => TelretiaDialog.Confirm(null, question, Title);
    }

    /// <summary>A button that opens its window on the active document.</summary>
    public abstract class DimensionWindowCommand : IExternalCommand
    {
        protected abstract Window Create(UIDocument uidoc);

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // Show refuses without an open model, before the window is made.
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                TelretiaWindow.Show(GetType(), commandData.Application, () => Create(uidoc), null);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = RevitErrors.Explain(ex);
                return Result.Failed;
            }
        }
    }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class WallDimensionsCommand : DimensionWindowCommand
    {
        protected override Window Create(UIDocument uidoc) => new WallDimensionsWindow(uidoc);
    }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class PlanDimensionsCommand : DimensionWindowCommand
    {
        protected override Window Create(UIDocument uidoc) => new PlanDimsWindow(uidoc);
    }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class OuterDimensionsCommand : DimensionWindowCommand
    {
        protected override Window Create(UIDocument uidoc) => new OuterDimsWindow(uidoc);
    }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class DimensionSettingsCommand : DimensionWindowCommand
    {
        protected override Window Create(UIDocument uidoc) => new DimensionSettingsWindow(uidoc.Document);
    }
}
