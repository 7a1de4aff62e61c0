using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.Core.Views;
using AlraDex.ViewTools.Models;
using AlraDex.ViewTools.Services;
using AlraDex.ViewTools.Views;

namespace AlraDex.ViewTools.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class SheetNumberingCommand : ViewToolsWindowCommandBase
    {
        protected override ViewTool Tool => ViewTool.SheetNumbering;
    }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class FavoritesCommand : ViewToolsWindowCommandBase
    {
        protected override ViewTool Tool => ViewTool.Favorites;
    }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class DatumCommand : ViewToolsWindowCommandBase
    {
        protected override ViewTool Tool => ViewTool.Datum;
    }

    /// <summary>The title-block fields editor, with the selected sheets (else the active sheet) ticked.</summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class TitleBlocksCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                if (uidoc == null || uidoc.Document == null)
                {
                    message = "Откройте модель.";
                    return Result.Failed;
                }
                TelretiaWindow.Show(GetType(), commandData.Application, () => new TitleBlocksWindow(uidoc, Preselected(uidoc)), null);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = RevitErrors.Explain(ex);
                return Result.Failed;
            }
        }

        internal static List<long> Preselected(UIDocument uidoc)
        {
            var sheets = uidoc.Selection.GetElementIds().Where(id => uidoc.Document.GetElement(id) is ViewSheet).Select(ElementIds.Number).ToList();
            if (sheets.Count == 0 && uidoc.ActiveView is ViewSheet active) sheets.Add(ElementIds.Number(active.Id));
            return sheets;
        }
    }

    /// <summary>The section-box margin: its own small window.</summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class SectionBoxSettingsCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                TelretiaWindow.Show(GetType(), commandData.Application, () => new SectionBoxSettingsWindow(), null);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = RevitErrors.Explain(ex);
                return Result.Failed;
            }
        }
    }

    /// <summary>
    /// A button that runs its ViewCropService action on the active document at once: a failure goes back to Revit,
    /// an invitation and a result that asks to notify are shown, a cancelled pick says nothing.
    /// </summary>
    public abstract class ViewActionCommand : IExternalCommand
    {
        protected abstract ViewTool Tool { get; }

        protected abstract ViewActionResult Run(UIDocument uidoc);

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                ViewActionResult result = Run(commandData.Application.ActiveUIDocument);
                if (result == null) return Result.Cancelled;
                message = result.Message;
                if (!result.Ok && !result.Pictured) return Result.Failed;
                if (!result.Ok || result.Notify) Show(result.Message);
                return result.Ok ? Result.Succeeded : Result.Cancelled;
            }
            catch (Exception ex)
            {
                message = RevitErrors.Explain(ex);
                return Result.Failed;
            }
        }

        // Apart from Execute, so that a WPF that cannot load fails inside its try.
        private void Show(string text) => TelretiaDialog.Message(null, text, ViewToolInfo.Get(Tool).Title);
    }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CropByBoxCommand : ViewActionCommand
    {
        protected override ViewTool Tool => ViewTool.CropByBox;

        protected override ViewActionResult Run(UIDocument uidoc) => ViewCropService.CropByBox(uidoc);
    }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class SectionBoxCommand : ViewActionCommand
    {
        protected override ViewTool Tool => ViewTool.SectionBox;

        protected override ViewActionResult Run(UIDocument uidoc) => ViewCropService.SectionBoxBySelection(uidoc);
    }
}
