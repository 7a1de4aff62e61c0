using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using AlraDex.Core;
using AlraDex.ClashManager.Services;
using AlraDex.Core.Db;

namespace ClashReporting
{
    // The view model's members that its other file calls: saving, failures, the "new" marks,
    // database queries, copying ids and the export.
    public partial class ClashManagerViewModel
    {
        /// <summary>Writes the snapshot's records into the state file, merged with what others saved.</summary>
        private static OperationResult WriteSnapshot(SaveSnapshot snapshot, TimeSpan lockWait)
        {
            string error = ClashStateStore.Save(snapshot.Path, snapshot.Title, snapshot.Records, new HashSet<string>(snapshot.Versions.Keys, StringComparer.Ordinal));
            return error == null ? new OperationResult { Written = snapshot.Records.Count } : OperationResult.Failure(error);
        }

        private void OnReportFailed(SaveSnapshot carry, OperationResult carried, Exception error)
        {
            IsBusy = false;
            ApplySaveResult(carry, carried);
            ShowMessage(RevitErrors.Explain(error));
        }

        private void OnProjectLoadFailed(Exception error)
        {
            IsBusy = false;
            ShowMessage(RevitErrors.Explain(error));
        }

        /// <summary>Keys new since the last load of the same state file and tests (null before a first load).</summary>
        private void UpdateNewKeys()
        {
            _newKeys = null;
            try
            {
                string folder = ProfileFolder.PathOf("clash-seen");
                Directory.CreateDirectory(folder);
                string path = ClashSeenBook.PathFor(folder, _statePath + _seenScope);
                _newKeys = ClashSeenBook.Advance(path, Items.Select(i => i.Key).ToList());
            }
            catch (Exception ex)
            {
                Diagnostics.Line(RevitErrors.Line("clash-seen", ex));
            }
        }

        /// <summary>A loaded report is checked against the model at once when the model is at hand.</summary>
        private void AfterReportLoaded()
        {
            RunPendingCheck();
        }

        private void RunTelretiaQuery<TResult>(Func<DbSettings, TResult> read, DbSettings db, Dispatcher dispatcher, int request, string what, Action<TResult> apply)
        {
            TResult result = default(TResult);
            string error = null;
            try
            {
                result = read(db);
            }
            catch (Exception ex)
            {
                error = RevitErrors.Explain(ex);
            }
            dispatcher.BeginInvoke(new Action(() => ApplyTelretiaResult(request, what, error, result, apply)));
        }

        private void CopyIds(List<IssueItem> rows)
        {
            string text = string.Join(Environment.NewLine, ElementIdsOf(rows));
            if (text.Length == 0)
            {
                return;
            }
            Clipboard.SetText(text);
        }

        internal static IEnumerable<string> ElementIdsOf(IEnumerable<IssueItem> rows)
        {
            return rows.SelectMany(r => r.Item.Participants)
                .Select(p => FormatId(p.ElementId))
                .Where(id => id.Length > 0)
                .Distinct();
        }

        /// <summary>Saves the rows shown, in their order, as a semicolon-separated file.</summary>
        private void Export()
        {
            var dialog = new SaveFileDialog
            {
                FileName = SafeFileName(ReportTitle) + ".csv",
                Filter = "CSV (*.csv)|*.csv"
            };
            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }
            try
            {
                WriteExport(ItemsView.Cast<object>().OfType<IssueItem>(), dialog.FileName);
                ShowToast(Path.GetFileName(dialog.FileName));
            }
            catch (Exception ex)
            {
                ShowMessage(RevitErrors.ExplainFile(dialog.FileName, ex));
            }
        }

        internal static void WriteExport(IEnumerable<IssueItem> rows, string path)
        {
            var text = new StringBuilder("key;test;group;name;state;distance_mm;assignee;comment;author;changed;a_id;a_file;b_id;b_file\r\n");
            foreach (IssueItem row in rows)
            {
                ClashResult item = row.Item;
                string[] cells =
                {
                    row.Key, item.TestName, item.GroupName, item.Name, row.State.ToString(),
                    item.DistanceMm.HasValue ? item.DistanceMm.Value.ToString("0.#", CultureInfo.InvariantCulture) : string.Empty,
                    row.Assignee, row.Comment, row.Author, row.Changed,
                    FormatId(item.FirstParticipant.ElementId), item.FirstParticipant.SourceFile,
                    FormatId(item.SecondParticipant.ElementId), item.SecondParticipant.SourceFile
                };
                text.Append(string.Join(";", cells.Select(Cell))).Append("\r\n");
            }
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(true));
        }

        private static string Cell(string value)
        {
            value = value ?? string.Empty;
            return value.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }

    /// <summary>The first full check of a loaded report against the model, written to the log once a session.</summary>
    internal static class CheckNotice
    {
        private static bool _shown;

        public static void Show(Window owner)
        {
            if (_shown) return;
            _shown = true;
            Diagnostics.Line("ClashManager: clash participants checked against the model");
        }
    }
}
