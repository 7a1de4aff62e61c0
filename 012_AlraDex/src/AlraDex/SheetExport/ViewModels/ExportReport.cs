/*
 * Turns the outcome of an export into report text and decides which kind of closing window to
 * show. Of counts files, errors and notes into a short line and a longer text with capped lists.
 * Window then picks between asking the user, a plain message or nothing, using the Detailed flag
 * that Of computed.
 */
using AlraDex.SheetExport.Models;
using System.Collections.Generic;
using System.Linq;
using ReportWindow = Export.Core.DialogKind;

namespace AlraDex.SheetExport.ViewModels
{
    /// <summary>Окно завершения экспорта — одно на всё приложение.</summary>
    public sealed class ExportReport
    {
        public const string Title = "AlraDex: экспорт листов";
        public const string OpenFolder = "Открыть папку";
        public const string Close = "Закрыть";
        public const string Remember = "Применять выбранное действие в дальнейшем";

        /// <summary>Больше заметок в окно не выводится.</summary>
        private const int Listed = 12;

        public string Line { get; }
        public string Text { get; }

        /// <summary>Есть ли что сказать: ошибки, замечания или причина без списка файлов.</summary>
        public bool Detailed { get; }

        private ExportReport(string line, string text, bool detailed)
        {
            Line = line; Text = text; Detailed = detailed;
        }

        /// <summary>Краткая строка и подробный текст.</summary>
        public static ExportReport Of(string lead, int files,
            IList<string> errors, IList<string> notes)
        {
            // Null lists are treated as empty, so their counts are zero and nothing is appended
            // for them.
            errors = errors ?? new List<string>();
            notes = notes ?? new List<string>();

            var line = ReturnNotes.Line(lead, $"Готово. Файлов: {files}" +
                (errors.Count > 0 ? $", ошибок: {errors.Count}" : string.Empty) +
                (notes.Count > 0 ? $", замечаний: {notes.Count}" : string.Empty));

            var detail = line;
            if (errors.Count > 0)
                detail += "\n" + string.Join("\n", errors.Take(Listed));
            // Only the first twelve notes are listed and the rest are counted: with 15 notes the
            // text shows 12 and then "и ещё 3".
            if (notes.Count > 0)
                detail += "\n\nЗамечания:\n" + string.Join("\n", notes.Take(Listed)) +
                    (notes.Count > Listed ? "\nи ещё " + (notes.Count - Listed) : string.Empty);

            return new ExportReport(line, detail, errors.Count > 0 || notes.Count > 0 || lead != null);
        }

        /// <summary>Во что окно превратит эти данные.</summary>
        public ReportWindow Window(bool files, OpenFolderMode mode)
        {
            // When files were written and the folder mode is neither Always nor Never, the user is
            // asked regardless of Detailed. Otherwise a message appears only if there is something
            // to report.
            if (files && mode != OpenFolderMode.Always && mode != OpenFolderMode.Never)
                return ReportWindow.Ask;

            return Detailed ? ReportWindow.Message : ReportWindow.None;
        }
    }
}
