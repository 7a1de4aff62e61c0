/*
 * Defines three Revit entry points: an availability check that reports a command as enabled, a
 * command that opens the model export window without needing an open document, and a command that
 * opens the report settings for the active model. Both commands catch any exception, pass it
 * through RevitErrors.Explain into the message Revit shows, and return Failed. The report command
 * loads the stored settings first and passes a callback that saves that same settings object, so
 * edits made to settings.Report in the window reach disk through that callback.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Windows;
using App;

namespace AlraDex.ModelExport.Commands
{
    /// <summary>
    /// External commands must not be blocked by Revit while the window is open.
    /// </summary>
    public class AlwaysAvailable : IExternalCommandAvailability
    {
        /// <summary>
        /// Returns true whatever the application state or selection, so Revit does not grey the
        /// command out, for instance while no document is open.
        /// </summary>
        public bool IsCommandAvailable( UIApplication applicationData, CategorySet selectedCategories )
            => true;
    }

    /// <summary>
    /// Opens the export window.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ModelExportCommand : IExternalCommand
    {
        public Result Execute( ExternalCommandData commandData, ref string message, ElementSet elements )
        {
            try
            {
                // The factory builds the window, with a fresh ExportViewModel, only when
                // ShowWithoutDocument invokes it; no callback is passed here.
                AlraDex.Core.Views.TelretiaWindow.ShowWithoutDocument<AlraDex.ModelExport.Views.ModelExportWindow>(
                    GetType(), commandData.Application, () => new Views.ModelExportWindow( new ExportCore.ExportViewModel( commandData.Application ) ), null );

                return Result.Succeeded;
            }
            catch ( Exception ex )
            {
                message = AlraDex.Core.RevitErrors.Explain(ex);
                return Result.Failed;
            }
        }
    }

    [Transaction( TransactionMode.Manual )]
    [Regeneration( RegenerationOption.Manual )]
    public class ModelReportCommand : IExternalCommand
    {
        public Result Execute( ExternalCommandData commandData, ref string message, ElementSet elements )
        {
            try
            {
                // The null-conditional gives null both when no UI document is active and when it
                // has no document.
                Document doc = commandData.Application.ActiveUIDocument?.Document;
                if ( doc == null )
                {
                    AlraDex.Core.Views.TelretiaDialog.Message(null, "Откройте модель, проверять нечего.", "AlraDex: Проверка модели");
                    // Cancelled rather than Failed, so Revit reports no error for the missing
                    // model.
                    return Result.Cancelled;
                }

                // Loaded once and captured by both lambdas, so the window and the save callback
                // work on the same object.
                var settings = AlraDex.ModelExport.Models.SettingsStore.Load();

                AlraDex.Core.Views.TelretiaWindow.Show<AlraDex.ModelExport.Views.ReportSettingsWindow>(
                    GetType(),
                    commandData.Application,
                    () => new AlraDex.ModelExport.Views.ReportSettingsWindow( settings.Report, doc, commandData.Application ),
                    w => AlraDex.ModelExport.Models.SettingsStore.Save( settings ) );

                return Result.Succeeded;
            }
            catch ( Exception ex )
            {
                message = AlraDex.Core.RevitErrors.Explain(ex);
                return Result.Failed;
            }
        }
    }

}
