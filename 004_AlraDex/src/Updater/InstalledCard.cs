/*
 * Builds the final message after an install from an InstallReport, with one line per updated
 * component, and decides whether release changes or notes still need showing. The caller passes
 * the release whose notes were already shown. The returned Result carries the text, the release
 * changes to display and, when anything about the release was included, that release in
 * NotesShownFor.
 */
using System;
using System.Collections.Generic;

namespace AlraDex.Updater
{
    /// <summary>
    /// Итоговая карточка установки: что и до какой версии обновлено, плюс
    /// заметки к выпуску, если они ещё не показывались.
    /// </summary>
    internal static class InstalledCard
    {
        public sealed class Result
        {
            public string Message = string.Empty;
            public List<ReleaseChanges> Changes = new List<ReleaseChanges>();
            /// <summary>
            /// Stays empty unless changes or notes for the release were included in the result.
            /// </summary>
            public string NotesShownFor = string.Empty;
        }

        public static Result Compose(InstallReport report, string notesShownFor)
        {
            // A null report yields an empty message and no changes.
            report = report ?? new InstallReport();
            var lines = new List<string>();
            if (!string.IsNullOrEmpty(report.UpdaterVersion))
                lines.Add("AlraDex Updater обновлён до версии " + report.UpdaterVersion
                    + Was(report.UpdaterFrom, report.UpdaterVersion) + ".");
            if (!string.IsNullOrEmpty(report.PluginVersion))
                lines.Add("AlraDex для Revit (" + report.Years + ") обновлён до версии "
                    + report.PluginVersion + Was(report.PluginFrom, report.PluginVersion) + ".");

            var result = new Result();
            string release = report.ReleaseVersion ?? string.Empty;
            // An empty release version is never treated as shown, so its changes or notes are
            // offered every time.
            bool shown = release.Length > 0
                && string.Equals(release, notesShownFor, StringComparison.Ordinal);
            if (!shown)
            {
                // Изменения пропущенных выпусков; без них — текст заметок.
                List<ReleaseChanges> missed = WhatsNew.Missed(
                    report.Changes, report.PluginFrom, release);
                // Missed changes take precedence; when any exist, report.Notes is left out of the
                // message.
                if (missed.Count > 0)
                {
                    result.Changes = missed;
                    result.NotesShownFor = release;
                }
                else if (!string.IsNullOrEmpty(report.Notes))
                {
                    lines.Add(report.Notes);
                    result.NotesShownFor = release;
                }
            }
            result.Message = string.Join("\n", lines);
            return result;
        }

        /// <summary>
        /// Nothing is added when the old version is unknown or equal to the new one. Was("1.2",
        /// "1.3") gives ", была 1.2" and Was("1.3", "1.3") gives "".
        /// </summary>
        private static string Was(string from, string to)
        {
            if (string.IsNullOrEmpty(from) || string.Equals(from, to, StringComparison.Ordinal)) return string.Empty;
            return ", была " + from;
        }
    }
}
