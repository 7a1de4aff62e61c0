/*
 * Drives a window that imports Excel ranges into Revit views: a list of table rows read from the
 * model plus one draft row, and an ImportSettings form for the single selected row. Selection
 * decides Mode, and Mode decides which settings object _s points to, the main button's text and
 * disable reason, and what is editable. Picking a file runs LoadBook, LoadSheet and Recompute in
 * turn, and each path ends in Refresh. Model edits go through _host.Post with the shared _edits
 * gate and report back through Built or Refreshed. Watch callbacks merge fresh entries and
 * announce removed and restored rows, while _disk rechecks linked files.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using AlraDex.Core.Queue;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.Core.Xlsx;
using AlraDex.TableImport.Models;
using AlraDex.TableImport.Services;
using TableRowViewModel = ImportSourceTracking.ImportViewItem;
using TableLink = ImportSourceTracking.ImportRecord;
using TableLinkStatus = ImportSourceTracking.ValidationStatus;
using TableMode = ImportSourceTracking.OutputKind;
using GridMode = ImportSourceTracking.DrawingSetKind;
using BookArea = ImportSourceTracking.ImportRangeKind;
using BookState = ImportSourceTracking.LoadState;
using SheetTab = ImportSourceTracking.MissingLinkKey;
using ISheetSize = ImportSourceTracking.ISheetMetrics;
using XlsxCellRange = AlraDex.Core.Xlsx.XlsxMerge;

namespace AlraDex.TableImport.ViewModels
{
    /// <summary>
    /// Serves the window bindings through PropertyChanged and the ICommand properties, and the
    /// watch interfaces through WatchMode, WatchOwnEdits, ModelChanged and RevitChanged; these
    /// entry points all work on the fields below.
    /// </summary>
    public sealed class TableImportViewModel : INotifyPropertyChanged, IWatchesModel, IFollowsRevit
    {
        /// <summary>
        /// Key of the table whose source book is being swapped for a newly picked file. It is
        /// nonzero only from Browse or ReplaceSource until the next ShowForm or successful Built,
        /// both of which reset it to 0. While it is set, LoadBook ignores the row's Missing status
        /// so the new file can be read.
        /// </summary>
        private long _replacedKey;
        private bool _mainEnabled;

        /// <summary>
        /// Visible-cell threshold for IsLarge and LargeWarning. The count is visible rows times
        /// visible columns, so 60 × 51 = 3060 triggers the warning while 50 × 60 = 3000 does not.
        /// </summary>
        public const int LargeCells = 3000;

        /// <summary>
        /// Settings owned by the draft row and the object persisted by Insert and Close; _s points
        /// at it whenever the draft is the row shown in the form.
        /// </summary>
        private readonly ImportSettings _draftForm;
        /// <summary>
        /// The settings the form currently edits: either _draftForm or a fresh object built from a
        /// table's link in ShowForm. Every form property reads and writes through it, so swapping
        /// it is how the form moves between rows.
        /// </summary>
        private ImportSettings _s;
        /// <summary>
        /// While false, LoadSheet copies each loaded sheet name into the draft's ViewName. Typing a
        /// non-empty name sets it, and clearing the name lets the auto-fill resume.
        /// </summary>
        private bool _draftNameEdited;
        private XlsxWorkbookInfo _book;
        private XlsxSheet _sheet;
        private TableArea _area;
        /// <summary>
        /// When true, the user chose a defined name: the area is stored in _s as Custom, _s.Range
        /// holds the name's cell reference, and Area reports Named.
        /// </summary>
        private bool _named;
        private string _namedRange;
        /// <summary>
        /// Raised while Sheets and NamedRanges are cleared and refilled, so values a bound selector
        /// pushes back during the refill are ignored by the Sheet and NamedRange setters.
        /// </summary>
        private bool _loadingBook;
        /// <summary>
        /// Whether the form currently shows the missing-file message instead of a loaded book;
        /// BookFromShownRow compares it with the row's status and reloads only when the two
        /// disagree.
        /// </summary>
        private bool _missingShown;
        private string _bookError;
        private string _rangeError;
        private string _facts;
        /// <summary>
        /// Why the chosen area cannot be imported, or null when it can; FormReason returns it as
        /// its last check, so it gates the main button.
        /// </summary>
        private string _areaReason;
        private int _visibleCells;
        private GridMode _gridMode;
        /// <summary>
        /// Together with _areaKey, remembers which settings object and which file, sheet, area and
        /// range the last resolved area came from, so BookSizeOnNewArea can tell a new area from a
        /// repeated recompute.
        /// </summary>
        private ImportSettings _areaForm;
        private string _areaKey;

        public const string Title = "Импорт из Excel";

        private readonly ITableHost _host;
        private string _toast;
        /// <summary>
        /// View key carried by the toast; OpenResultCommand opens it, and 0 means the toast points
        /// at no view.
        /// </summary>
        private long _toastKey;
        /// <summary>
        /// Incremented on every toast, so showing the same text twice still yields a distinct
        /// ToastSerial change for the view to react to.
        /// </summary>
        private int _toastSerial;
        private bool _toastWarns;
        private TableRowViewModel _draft;
        private TableRowViewModel _shownRow;
        /// <summary>
        /// Key of the existing view chosen as the draft's target. It is seeded from the saved
        /// ExistingViewId and written back by Close. SyncTargetViews clears it when the view
        /// disappears and restores it when the view returns.
        /// </summary>
        private long _targetKey;
        /// <summary>
        /// Set when SyncTargetViews moved the draft from ExistingView to CreateView because the
        /// target vanished; only then does the target's return switch the draft back.
        /// </summary>
        private bool _targetSwitched;
        private string _targetNote;
        /// <summary>
        /// True only for the duration of Apply. While it is set, BookOf and SheetOf answer from the
        /// caches without reading files, LoadBook and LoadSheet report no error for a plain cache
        /// miss, and SelectionChanged keeps the remembered lost selection.
        /// </summary>
        private bool _watching;
        /// <summary>
        /// Tracks whether the chosen target key dropped out of the target list and whether it came
        /// back; its Next result drives the switching in SyncTargetViews.
        /// </summary>
        private readonly ChoiceKeeper<long> _targetChoice = new ChoiceKeeper<long>();
        /// <summary>
        /// Keeps the target selector's shown item stable while TargetViews is rebuilt; TargetView
        /// reads through Shown, and its setter ignores values that Offer rejects.
        /// </summary>
        private readonly ListChoice<TableRowViewModel> _targetList = new ListChoice<TableRowViewModel>();
        /// <summary>
        /// Both start true, so no legend block and no title-block note appear before LoadNow or
        /// Apply has read the project.
        /// </summary>
        private bool _hasLegend = true;
        private bool _titleBlocksFound = true;

        public TableImportViewModel(ITableHost host, ImportSettings draft)
        {
            // A null host throws at once, because every read, edit and dialog goes through it.
            if (host == null)
            {
                throw new ArgumentNullException("host");
            }

            _host = host;
            // A null draft becomes default settings, and the draft is normalized like any saved
            // one before the overrides below.
            _draftForm = draft ?? new ImportSettings();
            _draftForm.Normalize();
            // Fit-to-sheet and the size factor are reset on every open, so the window starts at
            // the book's own size whatever was saved.
            _draftForm.FitToSheet = false;
            _draftForm.SizeFactor = 1;
            _s = _draftForm;
            // A saved non-empty view name counts as typed by the user, so loading a sheet will not
            // overwrite it.
            _draftNameEdited = !string.IsNullOrEmpty(_draftForm.ViewName);
            _targetKey = _draftForm.ExistingViewId;
            Rows = new ObservableCollection<TableRowViewModel>();
            TargetViews = new ObservableCollection<TableRowViewModel>();
            Sheets = new ObservableCollection<string>();
            NamedRanges = new ObservableCollection<string>();
            // Sets up the file check. The first delegate snapshots every linked row together with
            // the exact link object it holds, the second asks the host to probe that link, and the
            // last writes the answers back. FilesEvery, three seconds, is passed in, and
            // RecheckSources calls Request on this object.
            _disk = new DiskCheck<KeyValuePair<TableRowViewModel, TableLink>, TableLinkStatus>(
                delegate
                {
                    return _all.Where(delegate(TableRowViewModel r) { return r.Link != null; })
                        .Select(delegate(TableRowViewModel r) { return new KeyValuePair<TableRowViewModel, TableLink>(r, r.Link); }).ToList();
                },
                delegate(KeyValuePair<TableRowViewModel, TableLink> pair) { return _host.Probe(pair.Value); },
                TableLinkStatus.Missing,
                delegate(IList<KeyValuePair<TableRowViewModel, TableLink>> items, IList<TableLinkStatus> answers)
                {
                    for (int i = 0; i < items.Count; i++)
                    {
                        // An answer is applied only if the row still holds the link that was
                        // probed. If a merge gave the row a new link meanwhile, the stale status
                        // is dropped and a later check covers the new link.
                        if (ReferenceEquals(items[i].Key.Link, items[i].Value))
                        {
                            items[i].Key.SetStatus(answers[i]);
                        }
                    }
                },
                FilesEvery,
                null,
                null);
            // Whenever the edit gate raises Changed, IsBusy is re-announced and Refresh recomputes
            // the main button and asks WPF to re-query the commands, since many CanExecute
            // predicates test IsBusy.
            _edits.Changed += delegate
            {
                Raise("IsBusy");
                Refresh();
            };
            // Commands are created last because their predicates read Sheets, _all and the other
            // state set up above.
            MakeCommands();
        }

        public string MainText
        {
            get { return _mainText; }
        }

        public bool MainEnabled
        {
            get { return _mainEnabled; }
        }

        public string MainReason
        {
            get { return _mainReason; }
        }

        /// <summary>
        /// True only in Table mode when the single selected table is the one whose book is being
        /// swapped. For example, Browse on selected table 42 sets _replacedKey to 42, and the main
        /// button then offers an update from the new book until the form is shown again.
        /// </summary>
        public bool IsReplacing
        {
            get { return _replacedKey != 0 && Mode == TableMode.Table && Single() != null && Single().Key == _replacedKey; }
        }

        public ICommand MainCommand { get; private set; }
        public ICommand RefreshChangedCommand { get; private set; }
        public ICommand RefreshSelectedCommand { get; private set; }
        public ICommand RefreshAllCommand { get; private set; }
        public ICommand RefreshRowCommand { get; private set; }
        public ICommand ReplaceSourceCommand { get; private set; }
        public ICommand OpenBookCommand { get; private set; }
        public ICommand UnlinkCommand { get; private set; }
        public ICommand DeleteViewCommand { get; private set; }
        public ICommand OpenViewCommand { get; private set; }
        public ICommand NewDraftCommand { get; private set; }
        public ICommand BrowseCommand { get; private set; }
        public ICommand UsedCellsCommand { get; private set; }
        public ICommand NextSheetCommand { get; private set; }
        public ICommand OpenResultCommand { get; private set; }

        /// <summary>
        /// Row commands take the clicked row as their parameter. RowOf falls back to the single
        /// selected row and rejects the draft, so the same command serves a row's context menu and
        /// a toolbar button.
        /// </summary>
        private void MakeCommands()
        {
            // The main button's state is precomputed by UpdateMain and cached in _mainEnabled, so
            // CanExecute does no work of its own.
            MainCommand = Ui(delegate { Main(); }, delegate { return _mainEnabled; });

            RefreshChangedCommand = Ui(
                delegate { RefreshKeys(_all.Where(delegate(TableRowViewModel r) { return r.Status == TableLinkStatus.Changed; }).ToList()); },
                delegate { return !IsBusy && ChangedCount > 0; });

            RefreshAllCommand = Ui(
                delegate { RefreshKeys(_all.ToList()); },
                delegate { return !IsBusy && _all.Count > 0; });

            RefreshSelectedCommand = Ui(
                delegate { RefreshKeys(SelectedTables()); },
                delegate { return !IsBusy && SelectedCount > 0; });

            // The one row is wrapped in a list; RefreshKeys drops a null entry, so an unresolved
            // parameter posts nothing.
            RefreshRowCommand = Ui(delegate(object p) { RefreshKeys(new List<TableRowViewModel> { RowOf(p) }); }, delegate(object p) { return !IsBusy && RowOf(p) != null; });
            ReplaceSourceCommand = Ui(delegate(object p) { ReplaceSource(RowOf(p)); }, delegate(object p) { return !IsBusy && RowOf(p) != null; });
            // Opening a book is not posted through _edits, so it needs only a link and stays
            // available while an edit runs.
            OpenBookCommand = Ui(delegate(object p) { OpenBook(RowOf(p)); }, delegate(object p) { return RowOf(p) != null && RowOf(p).Link != null; });
            UnlinkCommand = Ui(delegate(object p) { Unlink(RowOf(p)); }, delegate(object p) { return !IsBusy && RowOf(p) != null; });
            DeleteViewCommand = Ui(delegate(object p) { DeleteView(RowOf(p)); }, delegate(object p) { return !IsBusy && RowOf(p) != null; });
            OpenViewCommand = Ui(delegate(object p) { OpenView(RowOf(p) == null ? 0 : RowOf(p).Key); }, delegate(object p) { return !IsBusy && RowOf(p) != null; });
            NewDraftCommand = Ui(delegate { NewDraft(); });
            BrowseCommand = Ui(delegate { Browse(); }, delegate { return FormEnabled; });
            UsedCellsCommand = Ui(delegate { Area = BookArea.UsedCells; }, delegate { return FormEnabled && _sheet != null; });
            NextSheetCommand = Ui(delegate { NextSheet(); }, delegate { return FormEnabled && Sheets.Count > 1; });
            // The result button works only while the toast's view is still among the known tables,
            // so it disables once that view is deleted or unlinked.
            OpenResultCommand = Ui(delegate { OpenView(_toastKey); }, delegate { return !IsBusy && _toastKey > 0 && Find(_toastKey) != null; });
            // BookSizeCommand is assigned here with the rest even though its property is declared
            // further down. It is offered only while the factor differs from 1 or fit-to-sheet is
            // on.
            BookSizeCommand = Ui(delegate { BookSize(); }, delegate { return FormEnabled && _area != null && !AtBookSize; });
        }

        /// <summary>
        /// Computes the main button's label, enablement and tooltip reason, where a null reason
        /// means enabled. The busy check is added only when nothing more specific blocks, so the
        /// user sees the actual missing input first.
        /// </summary>
        private void UpdateMain()
        {
            string text;
            string reason;
            TableRowViewModel only = Single();

            switch (Mode)
            {
                case TableMode.Draft:
                    text = "Вставить";
                    reason = DraftReason();
                    break;
                case TableMode.Table:
                    // IsReplacing relabels the button while a new book is being read for the
                    // selected table.
                    text = IsReplacing ? "Обновить из новой книги" : "Обновить";
                    reason = FormReason(only);
                    break;
                case TableMode.Many:
                    List<TableRowViewModel> picked = SelectedTables();
                    text = "Обновить выбранные (" + picked.Count.ToString(CultureInfo.CurrentCulture) + ")";
                    // Many mode stays enabled unless every selected table is Missing. With three
                    // selected and one missing, the update runs and the missing one is listed as
                    // failed in Refreshed.
                    reason = !picked.All(delegate(TableRowViewModel r) { return r.Status == TableLinkStatus.Missing; }) ? null : "Книги выбранных таблиц не найдены";
                    break;
                // None mode: nothing is selected, so the button asks the user to pick a table or
                // create one.
                default:
                    text = "Вставить";
                    reason = "Выберите таблицу слева или создайте новую";
                    break;
            }

            if (reason == null && IsBusy)
            {
                reason = "Revit ещё выполняет прошлое действие";
            }

            bool enabled = reason == null;
            reason = reason ?? string.Empty;
            // PropertyChanged fires only when one of the three values changed, which keeps
            // frequent Refresh calls quiet.
            if (text == _mainText && reason == _mainReason && enabled == _mainEnabled)
            {
                return;
            }

            _mainText = text;
            _mainReason = reason;
            _mainEnabled = enabled;
            Raise("MainText", "MainReason", "MainEnabled");
        }

        /// <summary>
        /// Checks the draft's inputs in a fixed order: the file, then book, sheet and area through
        /// FormReason, then the target, then legend availability, then the name. The first failing
        /// check's message is the reason. An existing-view target needs no name, because that
        /// branch returns before the name check.
        /// </summary>
        private string DraftReason()
        {
            if (string.IsNullOrEmpty(_s.LastFile))
            {
                return "Выберите книгу Excel";
            }

            string form = FormReason(null);
            if (form != null)
            {
                return form;
            }

            if (_s.Target == ImportTarget.ExistingView)
            {
                // The target key must still resolve to a known table, so a vanished target blocks
                // insertion until another is picked.
                return Find(_targetKey) != null ? null : "Выберите вид для вставки";
            }

            // The legend check uses _hasLegend as set by LoadNow or Apply; the message asks the
            // user to create a legend before a legend view can be made.
            if (_s.ViewKind == ImportViewKind.Legend && !_hasLegend)
            {
                return "Создайте в проекте любую легенду: Revit умеет только копировать легенды";
            }

            return string.IsNullOrWhiteSpace(_s.ViewName) ? "Введите имя нового вида" : null;
        }

        /// <summary>
        /// Shared by draft and table modes: a book error comes first, then a missing sheet, then
        /// the area reason. Null means the book, sheet and area are all usable.
        /// </summary>
        private string FormReason(TableRowViewModel row)
        {
            if (_bookError != null)
            {
                return _bookError;
            }

            if (_sheet == null)
            {
                return "Выберите лист книги";
            }

            return _areaReason;
        }

        /// <summary>
        /// Dispatches the main button by Mode: Draft inserts, Table rebuilds the selected table's
        /// view from the form, and Many refreshes every selected table from its stored link.
        /// </summary>
        private void Main()
        {
            switch (Mode)
            {
                case TableMode.Draft:
                    Insert();
                    break;
                case TableMode.Table:
                    TableRowViewModel row = Single();
                    // The settings are copied before posting, so edits made while the work waits
                    // do not change what gets built. The row key makes the copy target that row's
                    // existing view.
                    ImportSettings tableSettings = Copy(_s, row.Key);
                    _host.Post("обновление таблицы из Excel", _edits, delegate { Built(_host.Build(tableSettings, row.Key), false); });
                    break;
                case TableMode.Many:
                    RefreshKeys(SelectedTables());
                    break;
            }
        }

        /// <summary>
        /// Builds from the draft either into a new view or, after confirmation, into the chosen
        /// existing view, whose content is rebuilt. Declining the prompt returns without posting.
        /// </summary>
        private void Insert()
        {
            long existing = _s.Target == ImportTarget.ExistingView ? _targetKey : 0;
            if (existing > 0)
            {
                // Find can return null if the target vanished since it was chosen, so the prompt
                // falls back to an empty name.
                string name = Find(existing) == null ? string.Empty : Find(existing).Name;
                if (!_host.Confirm("Содержимое вида «" + name + "» будет перестроено заново. Продолжить?"))
                {
                    return;
                }
            }

            ImportSettings settings = Copy(_s, existing);
            // The draft settings are saved before posting, so the form's values persist even if
            // the build later fails.
            ImportSettingsStore.Save(_draftForm);
            _host.Post("вставка таблицы из Excel", _edits, delegate { Built(_host.Build(settings, existing), true); });
        }

        /// <summary>
        /// Handles a build posted by Main or Insert. A null or failed outcome only shows a message
        /// and leaves the form untouched. On success the list is reloaded, the built row is marked
        /// Ok and selected, and a toast summarizes the result.
        /// </summary>
        private void Built(ImportOutcome outcome, bool fromDraft)
        {
            if (outcome == null || outcome.Error != null)
            {
                _host.Message(outcome == null ? "Таблица не вставлена." : outcome.Error);
                return;
            }

            _replacedKey = 0;
            // The reload comes before Find because a newly inserted view's row exists only after
            // the model is read again.
            ReloadOwn();
            TableRowViewModel row = Find(outcome.Key);
            if (row != null)
            {
                row.SetStatus(TableLinkStatus.Ok);
                // A draft insert selects the new row. An update of an already selected row would
                // not reshow through SelectOnly, because Single would still equal _shownRow, so
                // ShowForm is called directly to reload the form from the row's new link.
                if (fromDraft || !row.IsSelected)
                {
                    SelectOnly(row);
                }
                else
                {
                    ShowForm(row);
                }
            }

            ShowToast(ResultText(outcome, fromDraft), outcome.Key, Warns(outcome));
        }

        /// <summary>
        /// Builds the success toast. For example, an inserted table named A with 10 rows, 4
        /// columns, width 120.4 and height 50.6 reads Таблица «A» вставлена: 10 × 4 ячеек, 120 × 51
        /// мм. When only 3 of 5 merges were made, a second line reports that, and the outcome's
        /// notes follow.
        /// </summary>
        public static string ResultText(ImportOutcome outcome, bool inserted)
        {
            string what = outcome.Schedule ? "Спецификация" : "Таблица";
            string main = what + " «" + outcome.ViewName + "» " + (inserted ? (outcome.Schedule ? "создана" : "вставлена") : "обновлена")
                + ": " + outcome.Rows.ToString(CultureInfo.CurrentCulture) + " × " + outcome.Columns.ToString(CultureInfo.CurrentCulture) + " ячеек";
            // Schedules, and outcomes without a positive width, omit the size part.
            if (!outcome.Schedule && outcome.WidthMm > 0)
            {
                main += ", " + Mm(outcome.WidthMm) + " × " + Mm(outcome.HeightMm) + " мм";
            }

            // Stays null when every merge was made; it is passed to Glue.Toast along with main and
            // the notes.
            string merges = null;
            if (outcome.MergesTotal > outcome.MergesMade)
            {
                merges = "Объединено " + outcome.MergesMade.ToString(CultureInfo.CurrentCulture) + " из " + outcome.MergesTotal.ToString(CultureInfo.CurrentCulture);
            }

            return Glue.Toast(new[] { main, merges }.Concat(outcome.Notes).ToArray());
        }

        /// <summary>
        /// Marks the toast as a warning when the build left notes or skipped merges; a null outcome
        /// does not warn.
        /// </summary>
        public static bool Warns(ImportOutcome outcome)
        {
            return outcome != null && (outcome.Notes.Count > 0 || outcome.MergesTotal > outcome.MergesMade);
        }

        /// <summary>
        /// Turns rows into key and name pairs before posting, so the posted work does not depend on
        /// row objects a later merge may replace. Nulls and the draft are dropped, and an empty
        /// list posts nothing.
        /// </summary>
        private void RefreshKeys(IList<TableRowViewModel> rows)
        {
            List<KeyValuePair<long, string>> picked = rows.Where(delegate(TableRowViewModel r) { return r != null && !r.IsDraft; }).Select(delegate(TableRowViewModel r) { return new KeyValuePair<long, string>(r.Key, r.Name); }).ToList();
            if (picked.Count == 0)
            {
                return;
            }

            _host.Post("обновление таблиц из Excel", _edits, delegate { Refreshed(picked); });
        }

        /// <summary>
        /// Refreshes each table through the host, which returns a failure note, or null on success,
        /// and may also report an error text that becomes a toast note even on success. Rows are
        /// reloaded once at the end, the successful ones are marked Ok, and failures are listed in
        /// one message after the toast.
        /// </summary>
        private void Refreshed(IList<KeyValuePair<long, string>> rows)
        {
            List<long> done = new List<long>();
            List<string> failed = new List<string>();
            List<string> notes = new List<string>();
            foreach (KeyValuePair<long, string> one in rows)
            {
                string error;
                string note = _host.Refresh(one.Key, out error);
                if (note == null)
                {
                    done.Add(one.Key);
                }
                else
                {
                    failed.Add("«" + one.Value + "»: " + note);
                }

                if (!string.IsNullOrEmpty(error))
                {
                    notes.Add(error);
                }
            }

            // Statuses are set after the reload so they land on the rows the list shows now; keys
            // with no row after the reload are skipped.
            ReloadOwn();
            foreach (long key in done)
            {
                TableRowViewModel row = Find(key);
                if (row != null)
                {
                    row.SetStatus(TableLinkStatus.Ok);
                }
            }

            // If the single shown table was refreshed, its form is rebuilt from the updated link
            // so it matches the book just read.
            TableRowViewModel only = Single();
            if (only != null && !only.IsDraft && done.Contains(only.Key))
            {
                ShowForm(only);
            }

            // With three tables and two successes the toast reads Обновлено таблиц: 2 из 3. A
            // single successful table is named instead, and the toast links to a view only when
            // exactly one table was updated.
            string main = "Обновлено таблиц: " + done.Count.ToString(CultureInfo.CurrentCulture)
                + " из " + rows.Count.ToString(CultureInfo.CurrentCulture);
            if (rows.Count == 1 && done.Count == 1)
            {
                main = "Таблица «" + rows[0].Value + "» обновлена";
            }

            ShowToast(Glue.Toast(new[] { main }.Concat(notes).ToArray()), done.Count == 1 ? done[0] : 0, notes.Count > 0);
            if (failed.Count > 0)
            {
                _host.Message("Не удалось обновить:\n" + string.Join("\n", failed));
            }
        }

        /// <summary>
        /// Points an existing table at a different book. The picker starts at the row's current
        /// file, cancelling changes nothing, and the new file is loaded into that row's form so the
        /// main button can rebuild the view from it.
        /// </summary>
        private void ReplaceSource(TableRowViewModel row)
        {
            if (row == null)
            {
                return;
            }

            string path = _host.PickBook("Новая книга для «" + row.Name + "»", row.Link == null ? null : row.Link.FilePath);
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // Order matters here: SelectOnly may run ShowForm, which resets _replacedKey to 0, so
            // the key is set afterwards. SetFile then writes the path into the row's settings and
            // loads the book.
            SelectOnly(row);
            _replacedKey = row.Key;
            SetFile(path);
            Refresh();
        }

        /// <summary>
        /// Opens the linked workbook outside Revit through the host; a returned error becomes a
        /// toast rather than a dialog.
        /// </summary>
        private void OpenBook(TableRowViewModel row)
        {
            if (row == null || row.Link == null)
            {
                return;
            }

            string error = _host.OpenExternal(row.Link.FilePath);
            if (error != null)
            {
                ShowToast(error);
            }
        }

        /// <summary>
        /// Removes the table's link while keeping the view, after confirmation. Key and name are
        /// copied before posting because the row object may be dropped by the reload.
        /// </summary>
        private void Unlink(TableRowViewModel row)
        {
            if (row == null)
            {
                return;
            }

            if (!_host.Confirm("Снять связь с книгой у вида «" + row.Name + "»? Вид останется."))
            {
                return;
            }

            long key = row.Key;
            string name = row.Name;
            _host.Post("снятие связи таблицы", _edits, delegate
            {
                string error = _host.Unlink(key);
                if (error != null)
                {
                    _host.Message(error);
                    return;
                }

                ReloadOwn();
                // Registering the removal lets Back recognize the row as an unlinked table if it
                // comes back, and name it in the return toast.
                _toldUnlinked.Gone(key, name);
                ShowToast("Связь с книгой снята, вид «" + name + "» остался");
            });
        }

        /// <summary>
        /// Deletes the view with its table after confirmation. It mirrors Unlink but registers with
        /// _toldDeleted, so a return of the row is reported as a deleted table coming back.
        /// </summary>
        private void DeleteView(TableRowViewModel row)
        {
            if (row == null)
            {
                return;
            }

            if (!_host.Confirm("Удалить вид «" + row.Name + "» вместе с таблицей?"))
            {
                return;
            }

            long key = row.Key;
            string name = row.Name;
            _host.Post("удаление вида с таблицей", _edits, delegate
            {
                string error = _host.DeleteView(key);
                if (error != null)
                {
                    _host.Message(error);
                    return;
                }

                ReloadOwn();
                _toldDeleted.Gone(key, name);
                ShowToast("Вид «" + name + "» удалён, Ctrl+Z вернёт");
            });
        }

        /// <summary>
        /// Opens a table's view through a posted edit. Non-positive keys, including the draft's -1,
        /// are ignored. On success the row is marked as the active view at once.
        /// </summary>
        private void OpenView(long key)
        {
            if (key <= 0)
            {
                return;
            }

            _host.Post("открытие вида с таблицей", _edits, delegate
            {
                string error = _host.OpenView(key);
                if (error != null)
                {
                    ShowToast(error);
                    return;
                }

                MarkActive(key);
            });
        }

        /// <summary>
        /// Picks a book for the current form, starting at its current file. In Table mode the
        /// choice counts as replacing the selected table's source, so _replacedKey is set before
        /// SetFile; without it a Missing row would show the missing message instead of reading the
        /// new file.
        /// </summary>
        private void Browse()
        {
            string path = _host.PickBook("Книга Excel", _s.LastFile);
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            if (Mode == TableMode.Table)
            {
                _replacedKey = Single().Key;
            }

            SetFile(path);
            Refresh();
        }

        /// <summary>
        /// Runs a full merge of every table the host reports, then requests a file check so rebuilt
        /// or newly linked tables get a fresh status.
        /// </summary>
        private void ReloadOwn()
        {
            MergeAll(_host.ReadTables(), null);
            RecheckSources();
        }

        /// <summary>
        /// Resolves a command parameter to a table row: a row passed in wins, otherwise the single
        /// selected row is used. The draft resolves to null, so row commands do not act on it.
        /// </summary>
        private TableRowViewModel RowOf(object parameter)
        {
            TableRowViewModel row = parameter as TableRowViewModel ?? Single();
            return row == null || row.IsDraft ? null : row;
        }

        /// <summary>
        /// Makes a detached copy for a posted build. The target follows the key: positive means
        /// rebuild that existing view, otherwise create one. The key is clamped into int range, so
        /// 0 or below stores 0 and 3,000,000,000 stores int.MaxValue.
        /// </summary>
        private static ImportSettings Copy(ImportSettings s, long existing)
        {
            ImportSettings copy = new ImportSettings
            {
                LastFile = s.LastFile,
                SheetName = s.SheetName,
                Area = s.Area,
                Range = s.Range,
                Target = existing > 0 ? ImportTarget.ExistingView : ImportTarget.CreateView,
                ViewKind = s.ViewKind,
                ViewName = s.ViewName,
                ExistingViewId = (int)Math.Max(0, Math.Min(int.MaxValue, existing)),
                ViewScale = s.ViewScale,
                UseViewScale = s.UseViewScale,
                KeepFormatting = s.KeepFormatting,
                DrawGrid = s.DrawGrid,
                SizeFactor = s.SizeFactor,
                FitToSheet = s.FitToSheet,
                TargetWidthMm = s.TargetWidthMm
            };
            copy.Normalize();
            return copy;
        }

        /// <summary>
        /// Exposes whichever settings object is current; RaiseAllForm re-raises it on every row
        /// switch.
        /// </summary>
        public ImportSettings Form
        {
            get { return _s; }
        }

        public string FilePath
        {
            get { return _s.LastFile ?? string.Empty; }
        }

        public string FileName
        {
            // Only the file part of the path is shown, and an empty or null path shows nothing.
            get { return string.IsNullOrEmpty(_s.LastFile) ? string.Empty : Path.GetFileName(_s.LastFile); }
        }

        public string BookError
        {
            get { return _bookError; }
        }

        public ObservableCollection<string> Sheets { get; private set; }

        public string Sheet
        {
            get { return _s.SheetName; }
            // Sheet changes are ignored during a book reload, for empty names and for the current
            // sheet; any other name loads that sheet.
            set { if (!_loadingBook && !string.IsNullOrEmpty(value) && value != _s.SheetName) LoadSheet(value); }
        }

        /// <summary>
        /// Named exists only in this view model: it is stored in _s.Area as Custom with _named set,
        /// and the getter rebuilds it from the flag.
        /// </summary>
        public BookArea Area
        {
            get { return _named ? BookArea.Named : (BookArea)_s.Area; }
            set
            {
                if (value == Area)
                {
                    return;
                }

                _named = value == BookArea.Named;
                // Other values are cast across the two enums by numeric value. Choosing Named with
                // no remembered name takes the sheet's first defined name, and ApplyNamed copies
                // its reference into _s.Range.
                _s.Area = (ImportArea)(value == BookArea.Named ? BookArea.Custom : value);
                if (_named)
                {
                    if (_namedRange == null && NamedRanges.Count > 0)
                    {
                        _namedRange = NamedRanges[0];
                    }

                    ApplyNamed();
                }

                RaiseBook();
                Recompute();
            }
        }

        public ObservableCollection<string> NamedRanges { get; private set; }

        /// <summary>
        /// Selecting a name switches the area to that name even if a custom range was active. Nulls
        /// and values pushed during a reload are ignored.
        /// </summary>
        public string NamedRange
        {
            get { return _namedRange; }
            set
            {
                if (_loadingBook || value == null || value == _namedRange)
                {
                    return;
                }

                _namedRange = value;
                _named = true;
                _s.Area = ImportArea.Custom;
                ApplyNamed();
                RaiseBook();
                Recompute();
            }
        }

        /// <summary>
        /// Any text set here makes the area a custom, unnamed range. The early return happens only
        /// when the trimmed text, the Custom area and the unnamed state all already match.
        /// </summary>
        public string Range
        {
            get { return _s.Range ?? string.Empty; }
            set
            {
                value = (value ?? string.Empty).Trim();
                if (value == Range && _s.Area == ImportArea.Custom && !_named)
                {
                    return;
                }

                _s.Range = value;
                _s.Area = ImportArea.Custom;
                _named = false;
                RaiseBook();
                Recompute();
            }
        }

        public string RangeError
        {
            get { return _rangeError; }
        }

        public XlsxSheet SheetData
        {
            get { return _sheet; }
        }

        public TableArea PreviewArea
        {
            get { return _area; }
        }

        /// <summary>
        /// A display choice for the preview only; it changes no settings and triggers no recompute.
        /// </summary>
        public GridMode GridMode
        {
            get { return _gridMode; }
            set
            {
                if (_gridMode == value)
                {
                    return;
                }

                _gridMode = value;
                Raise("GridMode");
            }
        }

        public string FactsText
        {
            get { return _facts ?? string.Empty; }
        }

        public int VisibleCells
        {
            get { return _visibleCells; }
        }

        public bool IsLarge
        {
            get { return _visibleCells > LargeCells; }
        }

        public string LargeWarning
        {
            get { return IsLarge ? "Крупная таблица, вставка займёт время" : string.Empty; }
        }

        /// <summary>
        /// Normalizes a drag in any direction to top-left and bottom-right corners. For example,
        /// row 5 column 3 to row 2 column 1 gives rows 2 to 5 and columns 1 to 3, and Range then
        /// makes the area custom.
        /// </summary>
        public void PickRange(int rowFrom, int colFrom, int rowTo, int colTo)
        {
            Range = XlsxRange.Format(Math.Min(rowFrom, rowTo), Math.Min(colFrom, colTo), Math.Max(rowFrom, rowTo), Math.Max(colFrom, colTo));
        }

        /// <summary>
        /// Book and sheet caches keyed by path, ignoring case; the sheet key is the path, a bar,
        /// then the sheet name, e.g. book.xlsx|Data.
        /// </summary>
        private readonly Dictionary<string, XlsxWorkbookInfo> _bookCache = new Dictionary<string, XlsxWorkbookInfo>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, XlsxSheet> _sheetCache = new Dictionary<string, XlsxSheet>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// While watching, it answers only from the cache and reports no error, so a model change
        /// does not read the file. Otherwise it reads through the host and either stores the result
        /// or drops the old entry when the read fails.
        /// </summary>
        private XlsxWorkbookInfo BookOf(string path, out string error)
        {
            error = null;
            if (_watching)
            {
                XlsxWorkbookInfo info;
                return _bookCache.TryGetValue(path, out info) ? info : null;
            }

            XlsxWorkbookInfo book = _host.ReadBook(path, out error);
            if (book != null)
            {
                _bookCache[path] = book;
            }
            else
            {
                _bookCache.Remove(path);
            }

            return book;
        }

        /// <summary>
        /// Follows the same cache rule as BookOf, with one entry per path and sheet name.
        /// </summary>
        private XlsxSheet SheetOf(string path, string name, out string error)
        {
            error = null;
            string key = path + "|" + name;
            if (_watching)
            {
                XlsxSheet sheet;
                return _sheetCache.TryGetValue(key, out sheet) ? sheet : null;
            }

            XlsxSheet picked = _host.ReadSheet(path, name, out error);
            if (picked != null)
            {
                _sheetCache[key] = picked;
            }
            else
            {
                _sheetCache.Remove(key);
            }

            return picked;
        }

        /// <summary>
        /// Writes the path into whichever settings object is current, draft or table, and reloads
        /// the book; an empty path changes nothing.
        /// </summary>
        public void SetFile(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            _s.LastFile = path;
            LoadBook();
        }

        /// <summary>
        /// Moves to the following sheet and wraps at the end: with three sheets, the third goes to
        /// the first. If the current name is absent, IndexOf gives -1 and the first sheet is
        /// chosen.
        /// </summary>
        public void NextSheet()
        {
            if (Sheets.Count < 2)
            {
                return;
            }

            int index = Sheets.IndexOf(_s.SheetName);
            Sheet = Sheets[(index + 1) % Sheets.Count];
        }

        /// <summary>
        /// Switches the form to a row. A null row, as in Many or None mode, only re-raises the
        /// form. The draft reuses _draftForm, so its edits survive switching away, while a table
        /// gets fresh settings from its link each time, so its unsent edits are discarded when
        /// another row is shown.
        /// </summary>
        private void ShowForm(TableRowViewModel row)
        {
            _replacedKey = 0;
            if (row == null)
            {
                RaiseAllForm();
                return;
            }

            if (row.IsDraft)
            {
                _s = _draftForm;
            }
            else
            {
                // A table without a link starts from empty settings holding only its name.
                // Fit-to-sheet is turned off and the view kind is taken from the row, so the form
                // reflects the placed view.
                _s = row.Link == null ? new ImportSettings { ViewName = row.Name } : row.Link.ToImportSettings(row.Name);
                _s.FitToSheet = false;
                _s.ViewKind = row.Kind;
            }

            // The named-range state belongs to the previous row, so it is cleared before the book
            // loads.
            _named = false;
            _namedRange = null;
            LoadBook();
            RaiseAllForm();
        }

        /// <summary>
        /// Reloads the book only when the shown table's Missing state no longer matches the form.
        /// For example, when a file reappears its status turns from Missing to Ok, and the form
        /// switches from the message to the loaded book.
        /// </summary>
        private void BookFromShownRow()
        {
            bool should = _shownRow != null && !_shownRow.IsDraft && _replacedKey == 0 && _shownRow.Status == TableLinkStatus.Missing;
            if (should != _missingShown)
            {
                LoadBook();
            }
        }

        /// <summary>
        /// Clears the book, sheet and error, then takes one of three paths: it shows the
        /// missing-file message for a Missing table, stops for an empty path, or reads the book and
        /// fills Sheets before choosing a sheet. _loadingBook stays set while the lists are
        /// refilled.
        /// </summary>
        private void LoadBook()
        {
            _loadingBook = true;
            try
            {
                _book = null;
                _sheet = null;
                _bookError = null;
                Sheets.Clear();
                NamedRanges.Clear();

                string path = _s.LastFile;
                // The missing message applies only to a real table whose book is not being
                // replaced; a draft or a replacement always tries to read the file.
                _missingShown = _shownRow != null && !_shownRow.IsDraft && _replacedKey == 0 && _shownRow.Status == TableLinkStatus.Missing;
                if (_missingShown)
                {
                    _bookError = MissingText(_shownRow.Link);
                    // The flag is cleared by hand before raising, because the raise and Recompute
                    // run inside the try, before the finally.
                    _loadingBook = false;
                    RaiseBook();
                    Recompute();
                    return;
                }

                // With no file the method leaves straight from inside the try, and the finally
                // still clears _loadingBook.
                if (string.IsNullOrEmpty(path)) return;

                string error;
                _book = BookOf(path, out error);
                if (_book == null)
                {
                    // While watching, a cache miss without an error leaves no message. Otherwise
                    // the host's error, shaped by Sentence, or a generic failure text is shown.
                    _bookError = !_watching || error != null ? Sentence(error) ?? "Книгу не удалось прочитать." : null;
                    return;
                }

                foreach (string name in _book.SheetNames) Sheets.Add(name);
            }
            finally { _loadingBook = false; }

            // The saved sheet is reloaded when it exists. When it is gone and a real table is
            // shown without replacement, an error asks the user to pick another sheet instead of
            // switching silently. A draft or a replacement falls back to the first sheet.
            if (_book != null)
            {
                string current = _s.SheetName;
                if (string.IsNullOrEmpty(current) || !Sheets.Contains(current))
                {
                    if (!string.IsNullOrEmpty(current) && _shownRow != null && !_shownRow.IsDraft && _replacedKey == 0)
                    {
                        _bookError = "Листа «" + current + "» в книге больше нет, выберите другой.";
                    }
                    else if (Sheets.Count > 0)
                    {
                        LoadSheet(Sheets[0]);
                    }
                }
                else
                {
                    LoadSheet(current);
                }
            }

            RaiseBook();
            Recompute();
        }

        /// <summary>
        /// Loads one sheet into the current settings, refills that sheet's defined names, keeps or
        /// drops named mode, auto-names the draft, then recomputes the area.
        /// </summary>
        private void LoadSheet(string name)
        {
            _s.SheetName = name;
            _bookError = null;
            string error;
            _sheet = SheetOf(_s.LastFile, name, out error);
            // Same watching rule as LoadBook: a silent cache miss leaves no error text.
            if (_sheet == null && (!_watching || error != null))
            {
                _bookError = Sentence(error) ?? "Лист не удалось прочитать.";
            }

            // The flag guards the NamedRange setter while the names list is refilled.
            _loadingBook = true;
            try
            {
                NamedRanges.Clear();
                if (_book != null)
                {
                    foreach (XlsxDefinedRange range in _book.RangesOf(name))
                    {
                        NamedRanges.Add(range.Name);
                    }
                }
            }
            finally { _loadingBook = false; }

            // In named mode the chosen name is kept if this sheet defines it, else the first name
            // is taken. A sheet without names drops back to the stored custom area.
            if (_named)
            {
                if (_namedRange == null || !NamedRanges.Contains(_namedRange))
                {
                    _namedRange = NamedRanges.FirstOrDefault();
                }

                if (_namedRange == null)
                {
                    _named = false;
                }
                else
                {
                    ApplyNamed();
                }
            }

            // Only the draft is auto-named, and only until the user has typed a name.
            if (_s == _draftForm && !_draftNameEdited)
            {
                _s.ViewName = name;
            }

            Raise("ViewName");
            RaiseBook();
            Recompute();
        }

        /// <summary>
        /// Copies the chosen defined name's reference into _s.Range as a plain range: everything up
        /// to the last '!' and every '$' is removed, so 'Data'!$A$1:$F$20 becomes A1:F20. An
        /// unknown name leaves the range as it was.
        /// </summary>
        private void ApplyNamed()
        {
            XlsxDefinedRange range = _book == null ? null : _book.RangesOf(_s.SheetName).FirstOrDefault(delegate(XlsxDefinedRange r) { return r.Name == _namedRange; });
            if (range == null)
            {
                return;
            }

            string text = range.Ref ?? string.Empty;
            int bang = text.LastIndexOf('!');
            if (bang >= 0)
            {
                text = text.Substring(bang + 1);
            }

            _s.Range = text.Replace("$", string.Empty);
        }

        /// <summary>
        /// Recomputes the preview area and every derived value from _s and the loaded sheet, then
        /// raises them and calls Refresh. Every field is reset first, so with no sheet everything
        /// reads empty and FormReason reports the missing sheet instead.
        /// </summary>
        private void Recompute()
        {
            _area = null;
            _facts = null;
            _rangeError = null;
            _areaReason = null;
            _visibleCells = 0;

            if (_sheet != null)
            {
                string reason;
                TableArea area = TableArea.Resolve(_sheet, _s, out reason);
                if (area == null || area.IsEmpty)
                {
                    int r, c, r2, c2;
                    // The range error is only for text that does not parse, e.g. A1-F20; a
                    // well-formed range that resolves empty gets only the area reason.
                    if (_s.Area == ImportArea.Custom && !_named && !string.IsNullOrEmpty(_s.Range) && !XlsxRange.TryParse(_s.Range, out r, out c, out r2, out c2))
                    {
                        _rangeError = "Ожидается вид A1:F20";
                    }

                    _areaReason = Sentence(reason) ?? "Область листа пуста.";
                    _facts = _areaReason;
                }
                else
                {
                    // BookSizeOnNewArea runs before Facts because Facts reads _s.SizeFactor to
                    // print the scaled size.
                    _area = area;
                    BookSizeOnNewArea();
                    Facts(area);
                }
            }

            Raise("PreviewArea", "FactsText", "RangeError", "VisibleCells", "IsLarge", "LargeWarning", "SizeFactor", "SizeFactorText", "AtBookSize", "SheetData");
            RaiseGrid();
            Refresh();
        }

        /// <summary>После ручной настройки одной таблицы следующая сразу встаёт в размер листа.</summary>
        private void BookSizeOnNewArea()
        {
            // The key names the area, e.g. book.xlsx|Data|Custom|A1:F20. For non-custom areas the
            // range part is empty, so range text alone does not count as a new area. The factor
            // resets to 1 only for the same settings object whose key changed while fit is off; a
            // switch to another row only records the new object and key.
            string key = string.Join("|", (_s.LastFile ?? string.Empty), (_s.SheetName ?? string.Empty), _s.Area.ToString(),
                _s.Area == ImportArea.Custom ? (_s.Range ?? string.Empty) : string.Empty);
            if (_areaForm == _s && _areaKey != null && key != _areaKey && !_s.FitToSheet)
            {
                _s.SizeFactor = 1;
            }

            _areaForm = _s;
            _areaKey = key;
        }

        /// <summary>
        /// Fills the facts line and _visibleCells. When fitting, the factor is the fit factor for
        /// TargetWidthMm and is also stored back into SizeFactor; otherwise it is the stored
        /// factor, with a non-positive one read as 1.
        /// </summary>
        private void Facts(TableArea area)
        {
            List<int> rows = area.VisibleRows(_sheet);
            List<int> cols = area.VisibleCols(_sheet);
            // An area whose rows or columns are all hidden gets a reason instead, which blocks
            // import through FormReason.
            if (rows.Count == 0 || cols.Count == 0)
            {
                _areaReason = "В области только скрытые строки и колонки.";
                _facts = _areaReason;
                return;
            }

            _visibleCells = rows.Count * cols.Count;
            double width, height;
            area.NaturalSizeMm(_sheet, out width, out height);
            double factor = _s.FitToSheet ? area.FitFactor(_sheet, TargetWidthMm) : (_s.SizeFactor > 0 ? _s.SizeFactor : 1);
            if (_s.FitToSheet)
            {
                _s.SizeFactor = factor;
            }

            List<string> parts = new List<string> { Count(rows.Count) + " × " + Count(cols.Count) + " ячеек" };
            // Hidden rows and columns are added together: a 10 × 5 area with 8 and 4 visible
            // reports 3 hidden.
            int hidden = area.Rows - rows.Count + (area.Cols - cols.Count);
            if (hidden > 0)
            {
                parts.Add("скрыто " + Count(hidden));
            }

            string size = Mm(width * factor) + " × " + Mm(height * factor) + " мм";
            // The unscaled size is appended only when rounding shows a difference: factor 0.5 on a
            // 200 × 80 table reads 100 × 40 мм (из 200 × 80).
            if (Mm(width * factor) != Mm(width) || Mm(height * factor) != Mm(height))
            {
                size += " (из " + Mm(width) + " × " + Mm(height) + ")";
            }

            parts.Add(size);
            List<XlsxCellRange> inside = area.MergesInside(_sheet);
            if (inside.Count > 0)
            {
                parts.Add("объединений " + Count(inside.Count));
            }

            _facts = string.Join(" · ", parts);
        }

        /// <summary>
        /// DateTime.MinValue means no read time is known and gets the short text. Otherwise the
        /// last read time is converted to local time and printed as a day.month.year date.
        /// </summary>
        private static string MissingText(TableLink link)
        {
            return link == null || link.ImportedUtc == DateTime.MinValue
                ? "Файл не найден."
                : "Файл не найден. Последний раз читали " + link.ImportedUtc.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.CurrentCulture) + ".";
        }

        /// <summary>
        /// Shapes host messages for display: trimmed, first letter upper-cased and a full stop
        /// added if missing, so " sheet locked" becomes "Sheet locked.". Blank text returns null,
        /// so callers fall back with ??.
        /// </summary>
        private static string Sentence(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            text = text.Trim();
            text = char.ToUpper(text[0], CultureInfo.CurrentCulture) + text.Substring(1);
            return text.EndsWith(".", StringComparison.Ordinal) ? text : text + ".";
        }

        private static string Count(int value)
        {
            return value.ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Whole millimetres rounded by the format, so 50.6 prints as 51.
        /// </summary>
        private static string Mm(double mm)
        {
            return mm.ToString("0", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Book-level notifications; RaiseGrid also resyncs the sheet tabs and the grid-related
        /// values.
        /// </summary>
        private void RaiseBook()
        {
            Raise("FilePath", "FileName", "BookError", "Sheet", "Area", "NamedRange", "Range", "SheetData");
            RaiseGrid();
        }

        /// <summary>
        /// Raised on every row switch, covering the book, the target and the Form object itself.
        /// </summary>
        private void RaiseAllForm()
        {
            RaiseBook();
            RaiseTarget();
            Raise("Form");
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// IsBusy is the gate's own state, so any edit posted through _edits counts.
        /// </summary>
        public bool IsBusy { get { return _edits.Busy; } }
        public WorkGate Edits { get { return _edits; } }

        public string Toast { get { return _toast; } }
        public long ToastViewKey { get { return _toastKey; } }
        public int ToastSerial { get { return _toastSerial; } }
        public bool ToastWarns { get { return _toastWarns; } }

        /// <summary>
        /// Empty text is ignored. Each call replaces the previous toast, and the serial increments
        /// so the view can show a repeated message again.
        /// </summary>
        internal void ShowToast(string text, long viewKey = 0, bool warns = false)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            _toast = text;
            _toastKey = viewKey;
            _toastWarns = warns;
            _toastSerial++;
            Raise("Toast");
            Raise("ToastViewKey");
            Raise("ToastWarns");
            Raise("ToastSerial");
        }

        /// <summary>
        /// The initial label matches the Draft and None label, so the first UpdateMain raises only
        /// what really differs.
        /// </summary>
        private string _mainText = "Вставить";
        private string _mainReason = string.Empty;

        /// <summary>
        /// Posts LoadNow through the edit gate; LoadNow is public too and does the same work
        /// without posting.
        /// </summary>
        public void Load(long startKey = 0)
        {
            _host.Post("чтение таблиц из Excel", _edits, delegate { LoadNow(startKey); });
        }

        /// <summary>
        /// Reads legend availability, the project width, the tables and the active view, each
        /// wrapped in Try so one failing read does not stop the rest. It then selects the start
        /// table, else the table of the active view, else a new draft, applies the project width
        /// unless one was typed, and requests a file check.
        /// </summary>
        public void LoadNow(long startKey = 0)
        {
            List<string> failed = new List<string>();
            HasLegend = Try("легенды", delegate { return _host.HasLegend(); }, false, failed);
            bool found = false;
            // found is captured by the lambda and stays false if the read throws, which turns on
            // the title-block note in WidthNote.
            double width = Try("ширину листа", delegate { return _host.ProjectWidthMm(out found); }, 0, failed);
            _projectWidthMm = width;
            _titleBlocksFound = found;
            MergeAll(Try("таблицы модели", delegate { return _host.ReadTables(); }, null, failed), null);
            long active = Try("открытый вид", delegate { return _host.ActiveView(); }, 0, failed);
            MarkActive(active);
            // Find treats 0 as nothing, so a zero startKey falls through to the active view, and
            // an active view that is not a known table gives null and a new draft.
            TableRowViewModel row = Find(startKey) ?? Find(active);
            if (row != null)
            {
                SelectOnly(row);
            }
            else
            {
                NewDraft();
            }

            if (!_widthEdited)
            {
                ApplyProjectWidth();
            }
            RecheckSources();
            if (failed.Count > 0)
            {
                // All failed reads are named in one warning toast rather than one toast each.
                ShowToast(ReadFailedText(failed), 0, true);
            }
        }

        internal static string ReadFailedText(IList<string> failed)
        {
            return "Не удалось прочитать " + string.Join(", ", failed) + ". Закройте окно и откройте снова.";
        }

        /// <summary>
        /// Returns the read's value or, on any exception, records the label, logs the exception and
        /// returns the fallback. The logging is guarded itself, so a failing log cannot replace the
        /// fallback with a new exception.
        /// </summary>
        private static T Try<T>(string what, Func<T> read, T fallback, List<string> failed)
        {
            try
            {
                return read();
            }
            catch (Exception ex)
            {
                failed.Add(what);
                try
                {
                    AlraDex.Core.Diagnostics.Line("Импорт из Excel: не прочитано (" + what + "): " + ex);
                }
                catch
                {
                }

                return fallback;
            }
        }

        /// <summary>
        /// Stops the file check, stores the target key clamped to int range in the draft, and saves
        /// the draft.
        /// </summary>
        public void Close()
        {
            _disk.Close();
            _draftForm.ExistingViewId = (int)Math.Max(0, Math.Min(int.MaxValue, _targetKey));
            ImportSettingsStore.Save(_draftForm);
        }

        private void Raise([CallerMemberName] string name = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        private void Raise(params string[] names)
        {
            foreach (string name in names)
            {
                Raise(name);
            }
        }

        /// <summary>
        /// Recomputes the main button, raises the selection-dependent properties and asks WPF to
        /// re-query CanExecute for every command, since the predicates read state changed here.
        /// </summary>
        private void Refresh()
        {
            UpdateMain();
            Raise("Footer", "Mode", "Current", "SelectedCount", "FormEnabled", "TargetFixed", "ExistingNote", "IsReplacing");
            CommandManager.InvalidateRequerySuggested();
        }

        private static ICommand Ui(Action<object> execute, Predicate<object> canExecute = null)
        {
            return new UiCommand(execute, canExecute);
        }

        /// <summary>
        /// One gate for every posted edit, so IsBusy covers inserts, refreshes, unlinks, deletes,
        /// view opens and loads alike.
        /// </summary>
        private readonly WorkGate _edits = new WorkGate();

        /// <summary>
        /// The tab standing for a sheet missing from the book can be shown but not selected.
        /// </summary>
        public SheetTab SelectedTab
        {
            get { return SheetTabs.FirstOrDefault(delegate(SheetTab t) { return t.Name == _s.SheetName; }); }
            set { if (value != null && !value.IsMissing) Sheet = value.Name; }
        }

        /// <summary>
        /// True when a book is loaded but the saved sheet name is not in it, which makes SyncTabs
        /// add a tab marked missing.
        /// </summary>
        public bool MissingSheet
        {
            get { return _book != null && !string.IsNullOrEmpty(_s.SheetName) && !Sheets.Contains(_s.SheetName); }
        }

        /// <summary>
        /// Returns the name only in named mode. Picking the remembered but inactive name goes
        /// through Area, because the NamedRange setter would return early on an unchanged value.
        /// </summary>
        public string NamedPick
        {
            get { return _named ? _namedRange : null; }
            set
            {
                if (value == null)
                {
                    return;
                }

                if (!_named && value == _namedRange)
                {
                    Area = BookArea.Named;
                    return;
                }

                NamedRange = value;
            }
        }

        /// <summary>
        /// Shows the typed text for a custom range. For other areas it shows the resolved bounds,
        /// e.g. B2:H40 for used cells, or the stored range when nothing resolved.
        /// </summary>
        public string RangeText
        {
            get
            {
                if (_s.Area == ImportArea.Custom && !_named)
                {
                    return Range;
                }

                TableArea area = _area;
                return area != null && !area.IsEmpty ? XlsxRange.Format(area.RowFrom, area.ColFrom, area.RowTo, area.ColTo) : Range;
            }
            set
            {
                // The comparison ignores case and surrounding spaces, so the shown bounds echoed
                // back unchanged do not switch the area to custom; typing b2:h40 over B2:H40 is
                // ignored.
                if (!string.Equals((value ?? string.Empty).Trim(), RangeText, StringComparison.OrdinalIgnoreCase))
                {
                    Range = value;
                }
            }
        }

        public bool HasNamed
        {
            get { return NamedRanges.Count > 0; }
        }

        /// <summary>
        /// Missing takes precedence, then no file; a file without a loaded sheet counts as an
        /// error, otherwise the book is loaded.
        /// </summary>
        public BookState BookState
        {
            get
            {
                if (_missingShown)
                {
                    return BookState.Missing;
                }

                return string.IsNullOrEmpty(_s.LastFile) ? BookState.Empty : (_sheet == null ? BookState.Error : BookState.Loaded);
            }
        }

        /// <summary>
        /// Describes what the missing table was reading: the sheet, then the print area, the custom
        /// range or used cells, e.g. Лист «Data», диапазон A1:F20, with the first letter
        /// upper-cased.
        /// </summary>
        public string MissingDetails
        {
            get
            {
                if (!_missingShown)
                {
                    return string.Empty;
                }

                List<string> what = new List<string>();
                if (!string.IsNullOrEmpty(_s.SheetName))
                {
                    what.Add("Лист «" + _s.SheetName + "»");
                }

                if (_s.Area == ImportArea.PrintArea)
                {
                    what.Add("область печати");
                }
                else if (_s.Area == ImportArea.Custom && !string.IsNullOrEmpty(_s.Range))
                {
                    what.Add("диапазон " + _s.Range);
                }
                else
                {
                    what.Add("используемые ячейки");
                }

                string text = string.Join(", ", what);
                return char.ToUpper(text[0]) + text.Substring(1);
            }
        }

        private void RaiseGrid()
        {
            SyncTabs();
            Raise("SelectedTab", "MissingSheet", "NamedPick", "HasNamed", "BookState", "MissingDetails", "RangeText");
        }

        /// <summary>
        /// Builds the wanted tab list, the book's sheets plus one missing tab if needed, and
        /// rewrites SheetTabs only when it differs under SheetTab's equality, so bound tabs are not
        /// recreated on every raise.
        /// </summary>
        private void SyncTabs()
        {
            List<SheetTab> wanted = Sheets.Select(delegate(string s) { return new SheetTab(s, false); }).ToList();
            if (MissingSheet)
            {
                wanted.Add(new SheetTab(_s.SheetName, true));
            }

            if (wanted.SequenceEqual(SheetTabs))
            {
                return;
            }

            SheetTabs.Clear();
            foreach (SheetTab tab in wanted)
            {
                SheetTabs.Add(tab);
            }
        }

        public ObservableCollection<SheetTab> SheetTabs { get; } = new ObservableCollection<SheetTab>();

        public ObservableCollection<TableRowViewModel> Rows { get; private set; }

        private string _search = string.Empty;
        /// <summary>
        /// Typing re-filters the list at once, and null is treated as empty.
        /// </summary>
        public string Search
        {
            get { return _search; }
            set
            {
                value = value ?? string.Empty;
                if (_search == value)
                {
                    return;
                }

                _search = value;
                Raise("Search");
                RebuildRows();
            }
        }

        /// <summary>
        /// Receives the rows removed by merges; NameOfGone peeks into it for the name of a vanished
        /// target.
        /// </summary>
        private readonly RowReserve<long, TableRowViewModel> _removed = new RowReserve<long, TableRowViewModel>();
        /// <summary>
        /// Keeps the list's shown selection stable across RebuildRows; Current reads and writes
        /// through it.
        /// </summary>
        private readonly ListChoice<TableRowViewModel> _listChoice = new ListChoice<TableRowViewModel>();

        /// <summary>
        /// The setter turns a click in the list into a single selection. Values Offer rejects,
        /// nulls and the row that is already single are ignored.
        /// </summary>
        public TableRowViewModel Current
        {
            get { return _listChoice.Shown(Single()); }
            set
            {
                if (!_listChoice.Offer(value) || value == null || value == Single())
                {
                    return;
                }

                SelectOnly(value);
            }
        }

        /// <summary>
        /// Derived from selection only: more than one selected table is Many, exactly one is Table,
        /// otherwise Draft when the draft is selected, else None. The draft is not in _all, so it
        /// does not count toward Many.
        /// </summary>
        public TableMode Mode
        {
            get
            {
                int n = SelectedTables().Count;
                if (n > 1)
                {
                    return TableMode.Many;
                }

                if (n == 1)
                {
                    return TableMode.Table;
                }

                return _draft != null && _draft.IsSelected ? TableMode.Draft : TableMode.None;
            }
        }

        public List<TableRowViewModel> SelectedTables()
        {
            return _all.Where(delegate(TableRowViewModel r) { return r.IsSelected; }).ToList();
        }

        public int SelectedCount { get { return SelectedTables().Count; } }
        public int TotalCount { get { return _all.Count; } }
        public int ChangedCount { get { return _all.Count(delegate(TableRowViewModel r) { return r.Status == TableLinkStatus.Changed; }); } }
        public int MissingCount { get { return _all.Count(delegate(TableRowViewModel r) { return r.Status == TableLinkStatus.Missing; }); } }
        public string RefreshChangedText { get { return "Обновить изменившиеся (" + ChangedCount.ToString(CultureInfo.CurrentCulture) + ")"; } }

        public string Footer
        {
            get
            {
                return _all.Count == 0 ? "В модели пока нет таблиц из Excel" : "Выбрано " + SelectedCount.ToString(CultureInfo.CurrentCulture) + " из " + _all.Count.ToString(CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Badges use Russian plural forms through Plural: 21 changed tables take the singular verb
        /// and 3 take the plural. An empty badge means nothing changed or nothing is missing.
        /// </summary>
        public string TablesBadge { get { return Count(_all.Count, "таблица", "таблицы", "таблиц"); } }
        public string ChangedBadge { get { return ChangedCount == 0 ? string.Empty : ChangedCount.ToString(CultureInfo.CurrentCulture) + (Plural(ChangedCount) == 0 ? " изменилась" : " изменились"); } }
        public string MissingBadge { get { return MissingCount == 0 ? string.Empty : Count(MissingCount, "файл", "файла", "файлов") + (Plural(MissingCount) == 0 ? " не найден" : " не найдены"); } }

        /// <summary>
        /// The status filter; null shows every status.
        /// </summary>
        private TableLinkStatus? _only;
        public TableLinkStatus? StatusFilter
        {
            get { return _only; }
            set
            {
                if (_only == value)
                {
                    return;
                }

                _only = value;
                Raise("StatusFilter", "FilterText");
                RebuildRows();
            }
        }

        public string FilterText
        {
            get { return _only == null ? string.Empty : "Показаны: " + TableRowViewModel.StatusWord(_only.Value).ToLowerInvariant(); }
        }

        /// <summary>
        /// Distinct source paths of all linked tables, compared ignoring case; RebuildRows raises
        /// SourceFiles only when the joined list changes.
        /// </summary>
        public IList<string> SourceFiles
        {
            get
            {
                return _all.Where(delegate(TableRowViewModel r) { return r.Link != null && !string.IsNullOrEmpty(r.Link.FilePath); })
                    .Select(delegate(TableRowViewModel r) { return r.Link.FilePath; }).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        public string EmptyText
        {
            get { return _search.Length > 0 ? "Ничего не найдено" : "Перетащите книгу xlsx сюда или нажмите «Обзор»"; }
        }

        public bool HasRows
        {
            get { return Rows.Any(delegate(TableRowViewModel r) { return !r.IsDraft; }); }
        }

        /// <summary>
        /// Every table row known from the model, unfiltered; Rows is the filtered, sorted
        /// projection with the draft first.
        /// </summary>
        private List<TableRowViewModel> _all = new List<TableRowViewModel>();
        private string _sources = string.Empty;

        /// <summary>
        /// Key -1 is reserved for the draft; other non-positive keys find nothing, so 0 means no
        /// row.
        /// </summary>
        public TableRowViewModel Find(long key)
        {
            if (key == -1)
            {
                return _draft;
            }

            return key <= 0 ? null : _all.FirstOrDefault(delegate(TableRowViewModel r) { return r.Key == key; });
        }

        /// <summary>
        /// A fresh snapshot set on each call, passed to the host's Read with each model change.
        /// </summary>
        public ICollection<long> Keys
        {
            get { return new HashSet<long>(_all.Select(delegate(TableRowViewModel r) { return r.Key; })); }
        }

        /// <summary>
        /// Selects only the given row, the draft included. _quiet makes SelectionChanged calls
        /// during the loop return early, so the change is handled once after the loop.
        /// </summary>
        public void SelectOnly(TableRowViewModel row)
        {
            _quiet = true;
            try
            {
                foreach (TableRowViewModel r in AllRows())
                {
                    r.SetSelected(r == row);
                }
            }
            finally
            {
                _quiet = false;
            }

            SelectionChanged();
        }

        /// <summary>
        /// The draft row is created once and kept; adding it requires a rebuild so it appears at
        /// the top of Rows.
        /// </summary>
        public void NewDraft()
        {
            if (_draft == null)
            {
                _draft = TableRowViewModel.Draft(this);
                RebuildRows();
            }

            SelectOnly(_draft);
        }

        /// <summary>
        /// Selection changes are refused while RebuildRows is moving items, so list controls cannot
        /// change the selection as a side effect of the rebuild.
        /// </summary>
        internal bool AcceptSelection(TableRowViewModel row, bool value)
        {
            return _rebuilding == 0;
        }

        /// <summary>
        /// A user-driven change, outside a rebuild or a watch callback, forgets the tables that
        /// were selected when they vanished, so their later return does not reselect them. The form
        /// is rebuilt only when the single shown row actually changed.
        /// </summary>
        internal void SelectionChanged()
        {
            if (_quiet)
            {
                return;
            }

            if (_rebuilding == 0 && !_watching)
            {
                ForgetLost();
            }

            TableRowViewModel one = Single();
            if (one != _shownRow)
            {
                _shownRow = one;
                ShowForm(one);
            }

            Raise("Current");
            Refresh();
        }

        /// <summary>
        /// Called when row statuses change: an active status filter may now include or exclude
        /// rows, and the shown table may have gone Missing or been found again.
        /// </summary>
        internal void StatusesChanged()
        {
            Raise("ChangedCount", "MissingCount", "RefreshChangedText", "ChangedBadge", "MissingBadge");
            if (_only != null)
            {
                RebuildRows();
            }

            if (_shownRow != null && !_shownRow.IsDraft)
            {
                BookFromShownRow();
            }

            Refresh();
        }

        /// <summary>
        /// Merges fresh entries into _all, skipping null entries and non-positive keys. A null
        /// scope widens to all current and fresh keys, so the whole list is reconciled, while a
        /// partial change passes its own scope. Removed rows are deselected before the list is
        /// replaced and Rows rebuilt.
        /// </summary>
        private MergeResult<TableRowViewModel> MergeAll(IEnumerable<TableEntry> fresh, ICollection<long> scope)
        {
            List<TableEntry> list = (fresh ?? Enumerable.Empty<TableEntry>()).Where(delegate(TableEntry e) { return e != null && e.Key > 0; }).ToList();
            if (scope == null)
            {
                HashSet<long> all = new HashSet<long>(_all.Select(delegate(TableRowViewModel r) { return r.Key; }));
                all.UnionWith(list.Select(delegate(TableEntry e) { return e.Key; }));
                scope = all;
            }

            MergeResult<TableRowViewModel> done = RowSync.Merge<TableRowViewModel, TableEntry, long>(
                _all, list, scope,
                delegate(TableRowViewModel r) { return r.Key; },
                delegate(TableEntry e) { return e.Key; },
                delegate(TableEntry e) { return TableRowViewModel.Of(this, e); },
                delegate(TableRowViewModel r, TableEntry e) { r.Fill(e); },
                _removed);
            foreach (TableRowViewModel gone in done.Removed)
            {
                gone.SetSelected(false);
            }

            _all = done.Rows;
            RebuildRows();
            return done;
        }

        /// <summary>
        /// Keys that the change being applied reports as deleted. It is filled only during the
        /// merge in Apply, so SyncTargetViews, reached through RebuildRows, can tell a deleted
        /// target from an unlinked one.
        /// </summary>
        private ICollection<long> _deletedNow = new HashSet<long>();
        /// <summary>
        /// Notices of tables this window reported as deleted or unlinked; Back consults them so
        /// only rows reported gone are announced on return.
        /// </summary>
        private readonly GoneNotice<long> _toldDeleted = ReturnNotes.Notice();
        private readonly GoneNotice<long> _toldUnlinked = ReturnNotes.Notice();
        /// <summary>
        /// Keys that were selected when their rows vanished; Back reselects them on return if
        /// nothing is selected by then.
        /// </summary>
        private readonly HashSet<long> _lostPicked = new HashSet<long>();

        // Watch: модель, вид, книга
        public static readonly TimeSpan FilesEvery = TimeSpan.FromSeconds(3);
        /// <summary>
        /// The shown width falls back to the project's width until one is typed, and the fit factor
        /// depends on it, so the area is recomputed.
        /// </summary>
        private void ApplyProjectWidth()
        {
            Raise("TargetWidthMm", "WidthNote");
            Recompute();
        }

        private void RaiseTarget()
        {
            Raise("Target", "CanTargetExisting", "NoViewsText", "TargetView", "TargetNote", "ExistingNote", "ViewKind", "ViewKindHint",
                "HasLegend", "ViewName", "NameEnabled", "ViewScale", "ScaleEnabled", "UseViewScale", "TargetWidthMm", "WidthNote",
                "FitToSheet", "SizeFactor", "SizeFactorText", "SizeEnabled", "AtBookSize", "KeepFormatting", "DrawGrid", "GridEnabled", "TargetFixed", "FormEnabled");
        }
        public WatchMode WatchMode
        {
            get { return default(WatchMode); }
        }
        public bool WatchOwnEdits
        {
            get { return false; }
        }
        /// <summary>
        /// The host turns a raw model change into a table change for the keys known now, and Apply
        /// merges it.
        /// </summary>
        public void ModelChanged(ModelChange change)
        {
            Apply(_host.Read(change, Keys));
        }
        /// <summary>
        /// Every Revit notification updates which row is the active view; only a Returned change
        /// also asks for a file check.
        /// </summary>
        public void RevitChanged(RevitChange change)
        {
            MarkActive(_host.ActiveViewOf(change));
            if (change.Returned)
            {
                RecheckSources();
            }
        }
        /// <summary>
        /// Requests a pass of the file check; it is called after loads, reloads and watched changes
        /// that created, restored or updated rows, and on a Returned notification.
        /// </summary>
        public void RecheckSources()
        {
            _disk.Request(true);
        }

        private readonly DiskCheck<KeyValuePair<TableRowViewModel, TableLink>, TableLinkStatus> _disk;

        /// <summary>
        /// Applies a watched model change. _watching stays set for the whole call, so book reads
        /// come from the cache and selection changes keep the lost-selection memory. The selected
        /// keys are captured before merging so Gone can remember which vanished rows were selected.
        /// </summary>
        public void Apply(TableModelChange change)
        {
            if (change == null)
            {
                return;
            }

            _watching = true;
            try
            {
                if (change.LegendsChanged)
                {
                    HasLegend = change.HasLegend;
                }

                if (change.WidthChanged)
                {
                    _projectWidthMm = change.ProjectWidthMm;
                    _titleBlocksFound = change.TitleBlocksFound;
                    ApplyProjectWidth();
                }

                HashSet<long> had = new HashSet<long>(SelectedTables().Select(delegate(TableRowViewModel r) { return r.Key; }));
                _deletedNow = change.Deleted ?? new HashSet<long>();
                MergeResult<TableRowViewModel> done;
                // A whole change merges the entire list, otherwise only the change's scope.
                // _deletedNow is reset in finally, so no later rebuild sees this change's
                // deletions.
                try { done = MergeAll(change.Fresh, change.Whole ? (ICollection<long>)null : change.Scope); }
                finally { _deletedNow = new HashSet<long>(); }
                string lost = Gone(done.Removed, had, change.Deleted);
                string back = Back(done.Restored);
                // One toast combines the lines about lost and returned tables.
                ShowToast(Glue.Toast(lost, back));

                // New, restored or updated rows may carry different links, so their files are
                // checked again.
                if (done.Created.Count > 0 || done.Restored.Count > 0 || done.Updated.Count > 0)
                {
                    RecheckSources();
                }
            }
            finally
            {
                _watching = false;
            }
        }

        /// <summary>
        /// Classifies each removed row as deleted when the change lists its key, else as unlinked,
        /// registers it with the matching notice, and remembers it if it was selected. Returns the
        /// combined message, or null when nothing was removed.
        /// </summary>
        private string Gone(IList<TableRowViewModel> removed, HashSet<long> picked, ICollection<long> deletedKeys)
        {
            if (removed.Count == 0)
            {
                return null;
            }

            List<string> deleted = new List<string>();
            List<string> unlinked = new List<string>();
            foreach (TableRowViewModel row in removed)
            {
                bool gone = deletedKeys != null && deletedKeys.Contains(row.Key);
                (gone ? _toldDeleted : _toldUnlinked).Gone(row.Key, row.Name);
                (gone ? deleted : unlinked).Add(row.Name);
                if (picked.Contains(row.Key))
                {
                    _lostPicked.Add(row.Key);
                }
            }

            return ReturnNotes.TablesGone(deleted, unlinked);
        }

        /// <summary>
        /// Reports only restored rows this window had announced as gone. When nothing is selected
        /// now, rows that were selected when they vanished are reselected. The first reselected
        /// deleted row and the first reselected unlinked row are named singly, and the rest are
        /// listed.
        /// </summary>
        private string Back(IList<TableRowViewModel> restored)
        {
            if (restored.Count == 0)
            {
                return null;
            }

            bool fall = Mode == TableMode.None;
            string deletedName = null;
            string unlinkedName = null;
            List<string> deleted = new List<string>();
            List<string> unlinked = new List<string>();
            List<TableRowViewModel> back = new List<TableRowViewModel>();
            foreach (TableRowViewModel row in restored)
            {
                // The deleted notice is checked first, so the unlinked notice is consulted only
                // for rows not known as deleted.
                bool was = _toldDeleted.Back(new[] { new KeyValuePair<long, string>(row.Key, row.Name) }).Count > 0;
                bool unlinkOnly = !was && _toldUnlinked.Back(new[] { new KeyValuePair<long, string>(row.Key, row.Name) }).Count > 0;
                if (!was && !unlinkOnly)
                {
                    continue;
                }

                // Reselection happens only when nothing is selected; Remove both tests and
                // consumes the memory, so a row is reselected at most once. With something
                // selected, the && skips Remove and the memory is left as it is.
                bool was2 = fall && _lostPicked.Remove(row.Key);
                if (was2)
                {
                    back.Add(row);
                }

                // Restoring two deleted tables that were both selected names the first singly and
                // lists the second with the others.
                if (was2 && was && deletedName == null)
                {
                    deletedName = row.Name;
                }
                else if (was2 && unlinkOnly && unlinkedName == null)
                {
                    unlinkedName = row.Name;
                }
                else
                {
                    (was ? deleted : unlinked).Add(row.Name);
                }
            }

            // Reselection runs quietly, then one SelectionChanged updates the form for the
            // restored selection.
            if (back.Count > 0)
            {
                _quiet = true;
                try
                {
                    foreach (TableRowViewModel row in AllRows())
                    {
                        row.SetSelected(back.Contains(row));
                    }
                }
                finally
                {
                    _quiet = false;
                }

                SelectionChanged();
            }

            return ReturnNotes.TablesBack(deletedName, deleted, unlinkedName, unlinked);
        }

        private void ForgetLost()
        {
            _lostPicked.Clear();
        }

        /// <summary>
        /// Flags the row whose key matches as the active view and clears the flag on the rest; key
        /// 0 clears it on every row.
        /// </summary>
        private void MarkActive(long key)
        {
            foreach (TableRowViewModel row in _all)
            {
                row.IsActiveView = row.Key == key;
            }
        }

        /// <summary>
        /// Depth counter for RebuildRows, read by AcceptSelection and SelectionChanged; _quiet
        /// silences SelectionChanged during bulk selection changes.
        /// </summary>
        private int _rebuilding;
        private bool _quiet;

        /// <summary>Отбор по поиску и выбранному состоянию; визуал переиспользует тот же ряд.</summary>
        private void RebuildRows()
        {
            // Rebuilds the shown list with the draft always first and unfiltered, then tables
            // matching the search text and status filter. They are sorted by name ignoring case,
            // with the key as tie-break so equal names keep a stable order.
            string filter = _search.Trim().ToLowerInvariant();
            List<TableRowViewModel> next = new List<TableRowViewModel>();
            if (_draft != null)
            {
                next.Add(_draft);
            }

            next.AddRange(_all.Where(delegate(TableRowViewModel r)
            {
                return (filter.Length == 0 || r.SearchBlob.Contains(filter)) && (_only == null || r.Status == _only.Value);
            }).OrderBy(delegate(TableRowViewModel r) { return r.Name; }, StringComparer.CurrentCultureIgnoreCase).ThenBy(delegate(TableRowViewModel r) { return r.Key; }));

            // The counter stays raised while Rows and TargetViews are rewritten, so selection
            // pushed by list controls is refused and SelectionChanged does not forget lost
            // selections.
            _rebuilding++;
            try
            {
                using (_listChoice.Rebuild(Single()))
                {
                    RowSync.Apply(Rows, next);
                }
                SyncTargetViews();
            }
            finally { _rebuilding--; }

            // Rows are announced after the rebuild has finished, outside the guarded section.
            foreach (TableRowViewModel row in Rows)
            {
                row.Announce();
            }

            Raise("TotalCount", "ChangedCount", "MissingCount", "RefreshChangedText", "HasRows", "EmptyText", "Current", "TablesBadge", "ChangedBadge", "MissingBadge");
            // SourceFiles is raised only when the joined set of paths changed.
            string sources = string.Join("|", SourceFiles);
            if (sources != _sources)
            {
                _sources = sources;
                Raise("SourceFiles");
            }

            // A rebuild can drop the shown row, for example when a merge removed it, so the form
            // is re-synced through SelectionChanged; otherwise a plain Refresh is enough.
            if (Single() != _shownRow)
            {
                SelectionChanged();
            }
            else
            {
                Refresh();
            }
        }

        /// <summary>
        /// The single row the form edits: the one selected table, null when several are selected,
        /// or the draft when no table but the draft is selected.
        /// </summary>
        private TableRowViewModel Single()
        {
            List<TableRowViewModel> picked = SelectedTables();
            if (picked.Count == 1)
            {
                return picked[0];
            }

            return picked.Count > 1 ? null : (_draft != null && _draft.IsSelected ? _draft : null);
        }

        /// <summary>Русское склонение: 1 файл, 2 файла, 5 файлов.</summary>
        private static string Count(int n, string one, string few, string many)
        {
            // For example, Count(5, файл, файла, файлов) gives 5 файлов and Count(2, …) gives 2
            // файла.
            int form = Plural(n);
            return n.ToString(CultureInfo.CurrentCulture) + " " + (form == 0 ? one : form == 1 ? few : many);
        }

        /// <summary>
        /// Returns 0 for the one-form, 1 for the few-form and 2 for the many-form. Endings 11 to 14
        /// take the many-form (112 → 2); otherwise a last digit of 1 gives 0 (21 → 0), 2 to 4 gives
        /// 1 (23 → 1), and anything else gives 2 (0 → 2).
        /// </summary>
        private static int Plural(int n)
        {
            int mod100 = n % 100;
            if (mod100 >= 11 && mod100 <= 14)
            {
                return 2;
            }

            int mod10 = n % 10;
            return mod10 == 1 ? 0 : (mod10 >= 2 && mod10 <= 4 ? 1 : 2);
        }

        /// <summary>
        /// The draft plus all tables, used when a selection change must cover every row.
        /// </summary>
        private IEnumerable<TableRowViewModel> AllRows()
        {
            return _draft == null ? _all : new[] { _draft }.Concat(_all);
        }

        private SheetPlan _plan;
        /// <summary>
        /// Created on first use and kept for the window's lifetime, with this view model as its
        /// source.
        /// </summary>
        public SheetPlan Plan { get { return _plan ?? (_plan = new SheetPlan(this)); } }

        /// <summary>Размер области по mm из файла и есть ли она вообще.</summary>
        internal bool NaturalSizeMm(out double width, out double height)
        {
            // Returns false, with zeros, when no area or sheet is loaded or either dimension is
            // not positive.
            width = height = 0;
            if (_area == null || _sheet == null)
            {
                return false;
            }

            _area.NaturalSizeMm(_sheet, out width, out height);
            return width > 0 && height > 0;
        }

        /// <summary>
        /// The kind of view the table ends up in: a selected table's own kind, the kind of the
        /// existing target when the draft inserts into one, otherwise the kind chosen in the form.
        /// </summary>
        internal ImportViewKind PlacedKind
        {
            get
            {
                if (Mode == TableMode.Table && Current != null)
                {
                    return Current.Kind;
                }

                if (Mode == TableMode.Draft && _s.Target == ImportTarget.ExistingView && TargetView != null)
                {
                    return TargetView.Kind;
                }

                return _s.ViewKind;
            }
        }

        /// <summary>Высота листа проекта, mm; 0, когда моста в проект нет.</summary>
        internal double SheetHeightMm
        {
            // Only a host that also implements ISheetSize supplies a height.
            get { return _host is ISheetSize ? ((ISheetSize)_host).SheetHeightMm : 0; }
        }

        internal bool ManySelected { get { return Mode == TableMode.Many; } }

        internal bool KindEditable { get { return Mode == TableMode.Draft && _s.Target == ImportTarget.CreateView; } }

        internal bool IntoExisting { get { return Mode == TableMode.Draft && _s.Target == ImportTarget.ExistingView; } }

        internal bool HasLegendNow { get { return _hasLegend; } }

        internal bool FitToSheetNow { get { return _s.FitToSheet; } }

        public ObservableCollection<TableRowViewModel> TargetViews { get; private set; }
        /// <summary>
        /// The form is editable only when it edits a single row, draft or table; in Table mode the
        /// target is the table's own view and cannot change.
        /// </summary>
        public bool FormEnabled { get { return Mode == TableMode.Draft || Mode == TableMode.Table; } }
        public bool TargetFixed { get { return Mode == TableMode.Table; } }

        /// <summary>
        /// Only the draft's target can change. Choosing ExistingView with no tables re-raises the
        /// target properties so the control snaps back. A real switch forgets any automatic switch
        /// and its note, and if the remembered target is gone it takes the first view in the list,
        /// or 0 if there is none.
        /// </summary>
        public ImportTarget Target
        {
            get { return _s.Target; }
            set
            {
                if (_s != _draftForm || value == _s.Target)
                {
                    return;
                }

                if (value == ImportTarget.ExistingView && _all.Count == 0)
                {
                    RaiseTarget();
                    return;
                }

                _s.Target = value;
                _targetSwitched = false;
                _targetNote = null;
                _targetChoice.Forget();
                if (value == ImportTarget.ExistingView && Find(_targetKey) == null)
                {
                    _targetKey = TargetViews.FirstOrDefault()?.Key ?? 0;
                }

                RaiseTarget();
                Refresh();
            }
        }

        public bool CanTargetExisting { get { return _all.Count > 0; } }

        public string NoViewsText
        {
            get { return _all.Count == 0 ? "Инструмент ещё не создавал видов в этой модели" : string.Empty; }
        }

        /// <summary>
        /// Choosing a target clears the choice tracker and the note, since the user's pick replaces
        /// whatever SyncTargetViews had remembered.
        /// </summary>
        public TableRowViewModel TargetView
        {
            get { return _targetList.Shown(Find(_targetKey)); }
            set
            {
                if (!_targetList.Offer(value) || value == null || value.Key == _targetKey)
                {
                    return;
                }

                _targetKey = value.Key;
                _targetChoice.Forget();
                _targetNote = null;
                RaiseTarget();
                Refresh();
            }
        }

        public string TargetNote { get { return _targetNote ?? string.Empty; } }

        /// <summary>
        /// Warns whenever the build will rebuild an existing view: a draft into an existing view,
        /// or any selected table.
        /// </summary>
        public string ExistingNote
        {
            get
            {
                return Mode == TableMode.Draft && _s.Target == ImportTarget.ExistingView || Mode == TableMode.Table
                    ? "Содержимое вида будет перестроено" : string.Empty;
            }
        }

        /// <summary>
        /// Only the draft's view kind can change; a table's kind comes from its placed view.
        /// </summary>
        public ImportViewKind ViewKind
        {
            get { return _s.ViewKind; }
            set
            {
                if (_s != _draftForm || value == _s.ViewKind)
                {
                    return;
                }

                _s.ViewKind = value;
                RaiseTarget();
                Refresh();
            }
        }

        /// <summary>Подсказка к каждому виду и то, что сбивает с толку. Для легенды обязателен вид-основа: через Revit API копируется только легенда.</summary>
        public static string KindHint(ImportViewKind kind)
        {
            // Legend and schedule get their own hints, and every other kind falls to the scale
            // hint.
            switch (kind)
            {
                case ImportViewKind.Legend:
                    return "Нужна хотя бы одна легенда в проекте";
                case ImportViewKind.Schedule:
                    return "Переносится между проектами, значения не пересчитываются";
                default:
                    return "Масштаб вида влияет на размер";
            }
        }

        public string ViewKindHint { get { return KindHint(_s.ViewKind); } }

        /// <summary>
        /// Set from LoadNow and Apply; a change re-raises the target block and the main button,
        /// since DraftReason checks it for legends.
        /// </summary>
        public bool HasLegend
        {
            get { return _hasLegend; }
            private set
            {
                if (_hasLegend == value)
                {
                    return;
                }

                _hasLegend = value;
                RaiseTarget();
                Refresh();
            }
        }

        /// <summary>
        /// Null is stored as empty. For the draft, clearing the name re-enables auto-naming on the
        /// next sheet load.
        /// </summary>
        public string ViewName
        {
            get { return _s.ViewName ?? string.Empty; }
            set
            {
                value = value ?? string.Empty;
                if (value == _s.ViewName)
                {
                    return;
                }

                _s.ViewName = value;
                if (_s == _draftForm)
                {
                    _draftNameEdited = value.Length > 0;
                }

                Raise("ViewName");
                Refresh();
            }
        }

        public bool NameEnabled { get { return Mode == TableMode.Draft && _s.Target == ImportTarget.CreateView; } }

        /// <summary>
        /// Scales below 1 are ignored.
        /// </summary>
        public int ViewScale
        {
            get { return _s.ViewScale; }
            set
            {
                if (value < 1 || value == _s.ViewScale)
                {
                    return;
                }

                _s.ViewScale = value;
                Raise("ViewScale");
            }
        }

        /// <summary>
        /// Scale is editable only where the name is, and not for schedules.
        /// </summary>
        public bool ScaleEnabled { get { return NameEnabled && _s.ViewKind != ImportViewKind.Schedule; } }

        public bool UseViewScale
        {
            get { return _s.UseViewScale; }
            set
            {
                if (value == _s.UseViewScale)
                {
                    return;
                }

                _s.UseViewScale = value;
                Raise("UseViewScale");
            }
        }

        private double _projectWidthMm;
        /// <summary>
        /// A stored positive width means the user typed one; until then the project width is shown
        /// and used.
        /// </summary>
        private bool _widthEdited { get { return _s.TargetWidthMm > 0; } }

        /// <summary>До первого ручного ввода поле показывает ширину из проекта и считает на ней.</summary>
        public double TargetWidthMm
        {
            // Non-positive values and changes under 0.01 mm are ignored. Other values are clamped
            // to 50..5000 mm, so 20 stores 50 and 8000 stores 5000, and the area is recomputed for
            // the fit factor.
            get { return _s.TargetWidthMm > 0 ? _s.TargetWidthMm : _projectWidthMm; }
            set
            {
                if (value <= 0 || Math.Abs(value - TargetWidthMm) < 0.01)
                {
                    return;
                }

                _s.TargetWidthMm = Math.Max(50, Math.Min(5000, value));
                Raise("TargetWidthMm");
                Recompute();
            }
        }

        /// <summary>
        /// Shown only while the width comes from the project and no title blocks were found.
        /// </summary>
        public string WidthNote
        {
            get { return _s.TargetWidthMm <= 0 && !_titleBlocksFound ? "В проекте нет основных надписей, ширина взята по умолчанию" : string.Empty; }
        }

        /// <summary>
        /// Turning fit on makes Recompute derive SizeFactor from the target width; turning it off
        /// keeps the last derived factor.
        /// </summary>
        public bool FitToSheet
        {
            get { return _s.FitToSheet; }
            set
            {
                if (value == _s.FitToSheet)
                {
                    return;
                }

                _s.FitToSheet = value;
                Raise("FitToSheet");
                Raise("SizeEnabled");
                Recompute();
            }
        }

        /// <summary>
        /// Non-positive values and changes under 0.001 are ignored.
        /// </summary>
        public double SizeFactor
        {
            get { return _s.SizeFactor; }
            set
            {
                if (value <= 0 || Math.Abs(value - _s.SizeFactor) < 0.001)
                {
                    return;
                }

                ApplyFactor(value);
            }
        }

        /// <summary>
        /// Clamps to 0.1..5, so 7 becomes 5, and turns fit-to-sheet off, since a typed factor
        /// replaces fitting.
        /// </summary>
        private void ApplyFactor(double value)
        {
            _s.SizeFactor = Math.Max(0.1, Math.Min(5, value));
            _s.FitToSheet = false;
            Raise("FitToSheet", "SizeEnabled");
            Recompute();
        }

        /// <summary>Размер для показа: поле не прыгает, пока вводят.</summary>
        public string SizeFactorText
        {
            // The setter applies a value only when its formatted form differs, so 1,50 typed over
            // 1.5 changes nothing. The text property is raised either way, so unparsable input
            // reverts to the stored factor.
            get { return FormatFactor(_s.SizeFactor); }
            set
            {
                double v;
                if (TryFactor(value, out v) && FormatFactor(v) != FormatFactor(_s.SizeFactor))
                {
                    ApplyFactor(v);
                }

                Raise("SizeFactorText");
            }
        }

        public static string FormatFactor(double factor)
        {
            // Up to three decimals in the current culture: 1.23456 prints as 1.235 or 1,235.
            return factor.ToString("0.###", CultureInfo.CurrentCulture);
        }

        /// <summary>Поле принимает и , и . Нечисловой ввод не считается.</summary>
        public static bool TryFactor(string text, out double factor)
        {
            // A comma becomes a point and the invariant culture parses, so 1,5 and 1.5 both give
            // 1.5; zero and negatives are rejected.
            text = (text ?? string.Empty).Trim().Replace(',', '.');
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out factor) && factor > 0;
        }

        public bool SizeEnabled { get { return !_s.FitToSheet; } }

        /// <summary>
        /// True when not fitting and the factor is within 0.0005 of 1.
        /// </summary>
        public bool AtBookSize { get { return !_s.FitToSheet && Math.Abs(_s.SizeFactor - 1) < 0.0005; } }
        public ICommand BookSizeCommand { get; private set; }

        /// <summary>
        /// Resets to factor 1 and turns fit off; at book size already, nothing happens.
        /// </summary>
        private void BookSize()
        {
            if (!AtBookSize)
            {
                _s.SizeFactor = 1;
                _s.FitToSheet = false;
                Raise("FitToSheet", "SizeEnabled");
                Recompute();
            }
        }

        /// <summary>
        /// Grid drawing depends on kept formatting, so GridEnabled is raised along with it.
        /// </summary>
        public bool KeepFormatting
        {
            get { return _s.KeepFormatting; }
            set
            {
                if (value == _s.KeepFormatting)
                {
                    return;
                }

                _s.KeepFormatting = value;
                Raise("KeepFormatting");
                Raise("GridEnabled");
            }
        }

        public bool DrawGrid
        {
            get { return _s.DrawGrid; }
            set
            {
                if (value == _s.DrawGrid)
                {
                    return;
                }

                _s.DrawGrid = value;
                Raise("DrawGrid");
            }
        }

        public bool GridEnabled { get { return _s.KeepFormatting; } }

        /// <summary>
        /// Rebuilds the target list in the same order as Rows, then asks _targetChoice whether the
        /// target key vanished or came back. If it vanished, the key is cleared, the name is looked
        /// up among removed rows, and a draft inserting into that view switches to a new view with
        /// a note. If it returned, the key is restored, and a draft this method had switched goes
        /// back with a note.
        /// </summary>
        private void SyncTargetViews()
        {
            List<TableRowViewModel> views = _all.OrderBy(delegate(TableRowViewModel r) { return r.Name; }, StringComparer.CurrentCultureIgnoreCase).ThenBy(delegate(TableRowViewModel r) { return r.Key; }).ToList();
            TableRowViewModel only = Find(_targetKey);
            using (_targetList.Rebuild(only))
            {
                RowSync.Apply(TargetViews, views);
            }

            bool intoExisting = _draftForm.Target == ImportTarget.ExistingView;
            long keptKey;
            ChoiceStep s = _targetChoice.Next(_targetKey > 0, _targetKey, views.Select(delegate(TableRowViewModel r) { return r.Key; }), out keptKey);
            if (s == ChoiceStep.Replaced)
            {
                string name = NameOfGone(_targetKey);
                // _deletedNow is filled only during Apply, so outside a watched change a vanished
                // target counts as not deleted.
                bool gone = _deletedNow.Contains(_targetKey);
                _targetKey = 0;
                _toldDeletedTarget = gone;
                if (intoExisting)
                {
                    _draftForm.Target = ImportTarget.CreateView;
                    _targetSwitched = true;
                    _targetNote = ReturnNotes.Line(ReturnNotes.ViewGone(name, gone), NewViewNote);
                }
            }
            else if (s == ChoiceStep.Returned)
            {
                _targetKey = keptKey;
                if (_targetSwitched)
                {
                    _draftForm.Target = ImportTarget.ExistingView;
                    _targetSwitched = false;
                    _targetNote = ReturnNotes.ViewBack(Find(keptKey) == null ? string.Empty : Find(keptKey).Name, _toldDeletedTarget, true);
                }
            }

            RaiseTarget();
        }

        /// <summary>
        /// The name of a removed row held by _removed, or empty if it holds none for the key.
        /// </summary>
        private string NameOfGone(long key)
        {
            TableRowViewModel row;
            return _removed.TryPeek(key, out row) ? row.Name : string.Empty;
        }

        /// <summary>
        /// Whether the vanished target was deleted rather than unlinked, kept for the note shown
        /// when it returns.
        /// </summary>
        private bool _toldDeletedTarget;

        /// <summary>Что появилось вместо вида, в который вставляли, уже сказано строкой «бывшего нет», а это про новый вид.</summary>
        public const string NewViewNote = "Таблица будет вставлена в новый вид.";
    }
}
