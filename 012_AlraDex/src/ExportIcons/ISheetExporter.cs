using AlraDex.SheetExport.Models;
using System.Collections.Generic;

namespace ExportIcons
{
    /// <summary>
    /// How an exporter may involve the user: no prompt, an informational message, or a question
    /// needing an answer.
    /// </summary>
    public enum PromptKind
    {
        None,
        Message,
        Ask
    }

    /// <summary>
    ///     Exports a set of sheets in one output format.
    /// </summary>
    public interface ISheetExporter
    {
        string FormatName { get; }

        /// <summary>
        /// Exports the given sheets with the chosen settings, reporting progress and prompts
        /// through the context.
        /// </summary>
        ExportResult Export(IReadOnlyList<SheetItem> sheets, ExportSettings settings, IExportContext context);
    }

    /// <summary>
    /// Final state of an export job.
    /// </summary>
    public enum JobStatus
    {
        Ready,
        TimedOut,
        Cancelled
    }

    /// <summary>
    ///     Page orientation.
    /// </summary>
    public enum PageOrientation
    {
        /// <summary>
        ///     Portrait orientation.
        /// </summary>
        Portrait,
        /// <summary>
        ///     Landscape orientation.
        /// </summary>
        Landscape
    }
}
