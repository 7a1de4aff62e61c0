/*
 * Backs an import window that lists table rows from the host, plus an optional draft row, shows a
 * settings form for whatever is selected, and reads the chosen workbook sheet through a
 * SheetCache. Selection drives the rest. Mode comes from how many rows are selected, the main
 * button follows Mode, and a change of current row swaps the form in _s and re-reads the book. Any
 * work that changes the model goes through _host.ExportSheet with the shared EditQueue, and its
 * callback reloads rows and raises a toast. Watched model changes arrive in ApplyChanges, and a
 * ReaderCache re-checks linked files every FilesEvery. Close stops both caches and saves the draft
 * form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.TableImport.Models;
using a;
using ei;

namespace Sheets {
/// <summary>
/// The whole of the window: what is in the sheet, what is on the plan, and the
/// form at the bottom. One window, so a pick can carry through.
/// </summary>
public sealed partial class ImportViewModel : INotifyPropertyChanged, IWatchesModel, IFollowsRevit {
    /// <summary>
    /// Key of the selected table whose source file is being replaced. It is set by Browse or
    /// ReplaceSource, and ShowRow and ApplyOutcome set it back to 0. While it is nonzero, SyncBook
    /// and CheckMissing do not show the row as Missing, and a sheet name absent from the book is
    /// not reported.
    /// </summary>
    private long _replacedKey;
    /// <summary>
    /// Last published main button state. UpdateMainButton compares new values against these three
    /// fields and raises no notifications when none of them changed.
    /// </summary>
    string _mainText = Strings.aY();
    string _mainReason = string.Empty;
    bool _mainEnabled;
    /// <summary>
    /// IsLarge compares the visible cell count against this. For example, 60 visible rows times 51
    /// visible columns gives 3060 cells, which counts as large.
    /// </summary>
    public const int LargeCells = 3000;
    public const string Title = "Импорт из Excel";
    public const string NewViewNote = "Таблица будет вставлена в новый вид.";
    /// <summary>
    /// Interval handed to the ReaderCache that re-checks the files behind linked rows.
    /// </summary>
    public static readonly TimeSpan FilesEvery = TimeSpan.FromSeconds(3d);

    /// <summary>
    /// Settings of the draft row. It lives as long as the window and is saved by RunDraft and
    /// Close. Setters that must only touch the draft compare _s against this exact reference.
    /// </summary>
    private readonly AlraDex.TableImport.Models.ImportSettings _draftForm;
    /// <summary>
    /// The form currently bound to the window. It is either _draftForm itself or a fresh object
    /// built from the selected row's link in ShowRow, so edits to a table's form never reach the
    /// draft.
    /// </summary>
    private AlraDex.TableImport.Models.ImportSettings _s;
    private bool _draftNameEdited;
    private CellRange _area;
    /// <summary>
    /// Named-range mode exists only here. The settings store it as ImportArea.Custom, and
    /// _namedRange keeps the chosen name.
    /// </summary>
    private bool _named;
    private string _namedRange;
    /// <summary>
    /// True only while SyncBook clears and refills Sheets and NamedRanges. The Sheet and NamedRange
    /// setters ignore writes during that time so binding echoes cannot start another load.
    /// </summary>
    private bool _loadingBook;
    /// <summary>
    /// Set by SyncBook when the cache has no entry yet for the current path.
    /// </summary>
    private bool _readingBook;
    /// <summary>
    /// True when the shown row is a saved table with status Missing and no replacement is under
    /// way. The book is then not requested, and _bookError carries the imported-at text instead.
    /// </summary>
    private bool _missingShown;
    private string _bookError;
    private string _rangeError;
    private string _facts;
    private SheetLayout _gridMode;
    /// <summary>
    /// TrackAreaKey remembers the form and area key it last saw, so it can tell a change of area on
    /// the same form from a switch to another form.
    /// </summary>
    private AlraDex.TableImport.Models.ImportSettings _areaForm;
    private string _areaKey;
    private readonly IImportService _host;
    private readonly SheetCache _reader;
    private string _toast;
    private long _toastKey;
    /// <summary>
    /// Incremented on every toast, so the same text shown twice still changes a bound property.
    /// </summary>
    private int _toastSerial;
    private bool _toastWarns;
    /// <summary>
    /// Draft row, created lazily by UseDraftRow. It is never part of _all, and FindRow(-1) returns
    /// it.
    /// </summary>
    private TableItem _draft;
    /// <summary>
    /// Row whose settings are loaded into _s. OnRowSelectionChanged runs ShowRow only when the
    /// current row differs from this reference.
    /// </summary>
    private TableItem _shownRow;
    /// <summary>
    /// Suppresses OnRowSelectionChanged while several rows change their selection at once, so only
    /// one notification follows.
    /// </summary>
    private bool _quiet;
    /// <summary>
    /// Key of the existing view chosen as the draft's target, where 0 means none. It is restored
    /// from and saved to ExistingViewId.
    /// </summary>
    private long _targetKey;
    /// <summary>
    /// Set when the target view disappeared and the draft form was switched to CreateView, so that
    /// UpdateTargetViews can switch it back if a target is taken again.
    /// </summary>
    private bool _targetSwitched;
    private string _targetNote;
    private bool _toldDeletedTarget;
    /// <summary>
    /// Background checker of linked rows. It takes its items from LinkedRows, checks each one with
    /// CheckLink, starts from Missing, and writes results through ApplyStatuses.
    /// </summary>
    private readonly ReaderCache<KeyValuePair<TableItem, ImportRecord>, ChangeStatus> _disk;
    /// <summary>
    /// True only for the duration of ApplyChanges. RequestBook and OnRowSelectionChanged use it to
    /// tell watched changes from the user's own actions.
    /// </summary>
    private bool _watching;
    private readonly KeyChoice<long> _targetChoice = new KeyChoice<long>();
    private readonly SingleChoice<TableItem> _targetList = new SingleChoice<TableItem>();
    /// <summary>
    /// Holds changes.Deleted only while MergeEntries runs inside ApplyChanges, so UpdateTargetViews
    /// can tell a deleted target view from one that was only unlinked.
    /// </summary>
    private ICollection<long> _deletedNow = new HashSet<long>();
    /// <summary>
    /// Logs, keyed by view, of rows announced as deleted or unlinked. DescribeRestored consults
    /// them to decide which returning rows to mention.
    /// </summary>
    private readonly KeyedSet<long> _toldDeleted = RowNotices.NewLog();
    private readonly KeyedSet<long> _toldUnlinked = RowNotices.NewLog();
    /// <summary>
    /// Keys of selected rows that a watched change removed. DescribeRestored selects them again if
    /// they come back while nothing is selected. A user selection change outside a rebuild or a
    /// watch clears the set.
    /// </summary>
    private readonly HashSet<long> _lostPicked = new HashSet<long>();

    /// <summary>
    /// A null host throws. Null settings get defaults, and the draft form is always normalized and
    /// reset to no fit with factor 1. A name already present counts as edited, and the saved
    /// ExistingViewId becomes the starting target key. The edit queue's Changed event is wired
    /// before the commands read IsBusy.
    /// </summary>
    public ImportViewModel(IImportService host, AlraDex.TableImport.Models.ImportSettings settings, bool watch = true) {
        _host = host ?? throw new ArgumentNullException(Strings.r());
        _reader = new SheetCache(host, watch, null);
        _draftForm = settings ?? new AlraDex.TableImport.Models.ImportSettings();
        _draftForm.Normalize();
        _draftForm.FitToSheet = false;
        _draftForm.SizeFactor = 1d;
        _s = _draftForm;
        _draftNameEdited = !string.IsNullOrEmpty(_draftForm.ViewName);
        _targetKey = _draftForm.ExistingViewId;
        Rows = new System.Collections.ObjectModel.ObservableCollection<TableItem>();
        TargetViews = new System.Collections.ObjectModel.ObservableCollection<TableItem>();
        _disk = new ReaderCache<KeyValuePair<TableItem, ImportRecord>, ChangeStatus>(this.LinkedRows, this.CheckLink, ChangeStatus.Missing, ApplyStatuses, FilesEvery, null, null);
        _edits.Changed += this.OnEditsChanged;
        this.SetUpCommands();
    }

    public event PropertyChangedEventHandler PropertyChanged;
    public bool IsBusy => _edits.Busy;
    public EditQueue Edits => _edits;
    public string Toast => _toast;
    public long ToastViewKey => _toastKey;
    public int ToastSerial => _toastSerial;
    public bool ToastWarns => _toastWarns;

    /// <summary>
    /// Chooses a text and a problem reason for the current Mode, where a null reason means enabled.
    /// In Many mode the button is disabled only when every selected row is Missing. For example,
    /// three selected rows with one Changed leave it enabled.
    /// </summary>
    private void UpdateMainButton() {
        string text; string reason;
        TableItem shown = this.CurrentRow();
        switch (Mode) {
            case ExportStyle.Draft:
                text = Strings.aY();
                reason = this.DraftProblem();
                break;
            case ExportStyle.Table:
                text = IsReplacing ? Strings.aZ() : Strings.ay();
                reason = this.SourceProblem(shown);
                break;
            case ExportStyle.Many:
                List<TableItem> picked = this.GetSelectedRows();
                text = Strings.az() + picked.Count.ToString(CultureInfo.CurrentCulture) + Strings.BA();
                reason = picked.All((TableItem e) => e.Status == ChangeStatus.Missing) ? Strings.Ba() : null;
                break;
            default:
                text = Strings.aY();
                reason = Strings.BB();
                break;
        }
        // A busy queue supplies a reason only when nothing else is wrong, so a form problem is
        // shown first.
        if (reason == null && IsBusy) reason = Strings.Bb();
        bool enabled = reason == null;
        reason = reason ?? string.Empty;
        // Skipping unchanged state avoids three property notifications on every refresh.
        if (text == _mainText && reason == _mainReason && enabled == _mainEnabled) return;
        _mainText = text;
        _mainReason = reason;
        _mainEnabled = enabled;
        OnPropertiesChanged(Strings.BC(), Strings.Bc(), Strings.BD());
    }
    /// <summary>
    /// Returns the first failure in a fixed order: no file, then the sheet or area problem, then a
    /// missing target view, then no legend available, then a blank name. It returns null when the
    /// draft can run.
    /// </summary>
    private string DraftProblem() {
        if (string.IsNullOrEmpty(_s.LastFile)) return Strings.Bd();
        string source = this.SourceProblem(null);
        if (source != null) return source;

        // FindRow returns null for key 0, so an unset target also fails here.
        if (_s.Target == ImportTarget.ExistingView) return this.FindRow(_targetKey) != null ? null : Strings.BE();
        if (_s.ViewKind == ImportViewKind.Legend && !_hasLegend) return Strings.Be();
        if (string.IsNullOrWhiteSpace(_s.ViewName)) return Strings.BF();
        return null;
    }
    /// <summary>
    /// Book errors come first. With no sheet loaded, the reason depends on whether a read is still
    /// pending, and otherwise the area's own reason is returned, which is null when the area is
    /// usable.
    /// </summary>
    private string SourceProblem(TableItem row) {
        if (_bookError != null) return _bookError;
        if (_sheet == null) return _readingBook ? Strings.BG() : Strings.Bf();
        return _areaReason;
    }
    public string MainText => _mainText;
    public bool MainEnabled => _mainEnabled;
    public string MainReason => _mainReason;
    /// <summary>
    /// True only when a replacement was started on the very row that is now the single selection.
    /// </summary>
    public bool IsReplacing => _replacedKey != 0 && Mode == ExportStyle.Table && this.CurrentRow()?.Key == _replacedKey;
    public System.Windows.Input.ICommand MainCommand { get; private set; }
    public System.Windows.Input.ICommand RefreshChangedCommand { get; private set; }
    public System.Windows.Input.ICommand RefreshSelectedCommand { get; private set; }
    public System.Windows.Input.ICommand RefreshAllCommand { get; private set; }
    public System.Windows.Input.ICommand RefreshRowCommand { get; private set; }
    public System.Windows.Input.ICommand ReplaceSourceCommand { get; private set; }
    public System.Windows.Input.ICommand OpenBookCommand { get; private set; }
    public System.Windows.Input.ICommand UnlinkCommand { get; private set; }
    public System.Windows.Input.ICommand DeleteViewCommand { get; private set; }
    public System.Windows.Input.ICommand OpenViewCommand { get; private set; }
    public System.Windows.Input.ICommand NewDraftCommand { get; private set; }
    public System.Windows.Input.ICommand BrowseCommand { get; private set; }
    public System.Windows.Input.ICommand UsedCellsCommand { get; private set; }
    public System.Windows.Input.ICommand NextSheetCommand { get; private set; }
    public System.Windows.Input.ICommand OpenResultCommand { get; private set; }
    /// <summary>
    /// The row commands take their row from the command parameter or fall back to the current row
    /// through RowFor, which refuses the draft. RefreshMainState invalidates all of their
    /// CanExecute results.
    /// </summary>
    private void SetUpCommands() {
        MainCommand = Command(delegate { this.RunMain(); }, delegate { return _mainEnabled; });
        RefreshChangedCommand = Command(delegate { this.RefreshRows(_all.Where((TableItem e) => e.Status == ChangeStatus.Changed).ToList()); }, (object p) => !IsBusy && ChangedCount > 0);
        RefreshAllCommand = Command(delegate { this.RefreshRows(_all.ToList()); }, (object p) => !IsBusy && _all.Count > 0);
        RefreshSelectedCommand = Command(delegate { this.RefreshRows(this.GetSelectedRows()); }, (object p) => !IsBusy && SelectedCount > 0);
        RefreshRowCommand = Command((object p) => this.RefreshRows(new List<TableItem> { this.RowFor(p) }), (object p) => !IsBusy && this.RowFor(p) != null);
        ReplaceSourceCommand = Command((object p) => this.ReplaceSource(this.RowFor(p)), (object p) => !IsBusy && this.RowFor(p) != null);
        OpenBookCommand = Command((object p) => this.OpenSource(this.RowFor(p)), (object p) => {
            TableItem t = this.RowFor(p);
            return t?.Link != null;
        });
        UnlinkCommand = Command((object p) => this.UnlinkRow(this.RowFor(p)), (object p) => !IsBusy && this.RowFor(p) != null);
        DeleteViewCommand = Command((object p) => this.DeleteView(this.RowFor(p)), (object p) => !IsBusy && this.RowFor(p) != null);
        OpenViewCommand = Command((object p) => this.OpenView(this.RowFor(p)?.Key ?? 0), (object p) => !IsBusy && this.RowFor(p) != null);
        NewDraftCommand = Command(delegate { this.UseDraftRow(); });
        BrowseCommand = Command(delegate { this.Browse(); }, (object p) => FormEnabled);
        UsedCellsCommand = Command(delegate { Area = RangeSource.UsedCells; }, (object p) => FormEnabled && _sheet != null);
        NextSheetCommand = Command(delegate { this.NextSheet(); }, (object p) => FormEnabled && Sheets.Count > 1);
        // Opening the result also requires the toast's view to still be in the list, since a later
        // change may have removed it.
        OpenResultCommand = Command(delegate { this.OpenView(_toastKey); }, (object p) => !IsBusy && _toastKey > 0 && this.FindRow(_toastKey) != null);
        // BookSizeCommand is created here along with the others, even though its property is
        // declared further down.
        BookSizeCommand = Command(delegate { this.UseBookSize(); }, (object p) => FormEnabled && _area != null && !AtBookSize);
    }
    /// <summary>
    /// Draft mode creates or fills a view, Table mode rewrites the single selected table from the
    /// form, and Many mode refreshes every selected row from its own link.
    /// </summary>
    private void RunMain() {
        switch (Mode) {
            case ExportStyle.Draft:
                this.RunDraft();
                return;
            case ExportStyle.Table:
                TableItem row = this.CurrentRow();
                if (!this.ConfirmOverwrite(new[] { row })) return;
                // The form is copied before queueing, so the callback applies the settings as they
                // were at the click, whatever is edited meanwhile.
                AlraDex.TableImport.Models.ImportSettings settings = CopySettings(_s, row.Key);
                _host.ExportSheet(Strings.Bg(), _edits, () => this.ApplyOutcome(_host.ApplySettings(settings, row.Key), false));
                return;
            case ExportStyle.Many:
                this.RefreshRows(this.GetSelectedRows());
                return;
        }
    }
    /// <summary>
    /// When the draft targets an existing view, a question whose wording depends on OwnMarked is
    /// passed to _host.IsValidName, and a false answer stops the run. Key 0 is passed on when a new
    /// view is to be created.
    /// </summary>
    private void RunDraft() {
        long existing = _s.Target == ImportTarget.ExistingView ? _targetKey : 0L;
        if (existing > 0) {
            TableItem target = this.FindRow(existing);
            string name = target?.Name ?? string.Empty;
            bool own = target != null && (target.Link?.OwnMarked ?? false);
            string question = own ? Strings.BI() + name + Strings.Bi() : Strings.BH() + name + Strings.Bh();
            if (!_host.IsValidName(question)) return;
        }
        AlraDex.TableImport.Models.ImportSettings settings = CopySettings(_s, existing);
        // The draft form is saved before the work is queued, whatever the outcome.
        ImportSettingsStore.Save(_draftForm);
        _host.ExportSheet(Strings.BJ(), _edits, () => this.ApplyOutcome(_host.ApplySettings(settings, existing), true));
    }
    /// <summary>
    /// A null report or one carrying an error hands that error, or a fallback text for a null
    /// report, to _host.DeleteSheet and stops. On success the replacement ends, rows reload, the
    /// row is marked Ok, and a toast carrying its key lets OpenResultCommand reach it.
    /// </summary>
    private void ApplyOutcome(SheetBuildReport report, bool created) {
        if (report == null || report.Error != null) {
            _host.DeleteSheet(report?.Error ?? Strings.Bj());
            return;
        }
        _replacedKey = 0;
        this.ReloadRows();
        TableItem row = this.FindRow(report.Key);
        row?.SetStatus(ChangeStatus.Ok);
        // A newly created row or an unselected one is selected. An already selected row is shown
        // again explicitly, because selecting the same row does not change _shownRow and would not
        // reload _s from its updated link.
        if (row != null && (created || !row.IsSelected)) this.SelectRow(row);
        else if (row != null) this.ShowRow(row);
        this.ShowToast(DescribeOutcome(report, created), report.Key, HasOutcomeDetails(report));
    }
    /// <summary>
    /// Builds one sentence from the view kind, name, verb, and row and column counts. The
    /// millimetre size is added only for non-schedules with a positive width. A merge sentence is
    /// added only when some merges were not made, for example 3 of 5, and the report notes follow.
    /// </summary>
    public static string DescribeOutcome(SheetBuildReport report, bool created) {
        string kind = report.Schedule ? Strings.Bk() : Strings.BK();
        string line = kind + Strings.BL() + report.ViewName + Strings.Bl() + (created ? (report.Schedule ? Strings.BN() : Strings.Bm()) : Strings.BM()) + Strings.Bn() + report.Rows.ToString(CultureInfo.CurrentCulture) + Strings.w() + report.Columns.ToString(CultureInfo.CurrentCulture) + Strings.BO();
        if (!report.Schedule && report.WidthMm > 0) {
            line = line + Strings.Bo() + Format(report.WidthMm) + Strings.w() + Format(report.HeightMm) + Strings.U();
        }
        string merges = null;
        if (report.MergesTotal > report.MergesMade) {
            merges = Strings.BP() + report.MergesMade.ToString(CultureInfo.CurrentCulture) + Strings.Bp() + report.MergesTotal.ToString(CultureInfo.CurrentCulture);
        }
        List<string> parts = new List<string> { line, merges };
        parts.AddRange(report.Notes);
        return TextJoiner.JoinSentences(parts.ToArray());
    }
    /// <summary>
    /// True when the report has notes or unmade merges. ApplyOutcome uses it as the toast's warning
    /// flag.
    /// </summary>
    public static bool HasOutcomeDetails(SheetBuildReport report) {
        return report != null && (report.Notes.Count > 0 || report.MergesTotal > report.MergesMade);
    }
    /// <summary>
    /// Null rows and the draft are dropped, and nothing runs if none remain or the overwrite
    /// question is declined. Keys and names are captured now, so the queued callback does not
    /// depend on row objects that the reload may rebuild.
    /// </summary>
    private void RefreshRows(IList<TableItem> rows) {
        List<TableItem> real = rows.Where((TableItem e) => e != null && !e.IsDraft).ToList();
        if (real.Count == 0 || !this.ConfirmOverwrite(real)) return;
        List<KeyValuePair<long, string>> list = real.Select((TableItem e) => new KeyValuePair<long, string>(e.Key, e.Name)).ToList();
        _host.ExportSheet(Strings.BQ(), _edits, () => this.ApplyRefresh(list));
    }
    /// <summary>
    /// Asks only about linked rows that are not OwnMarked and not schedules, and returns true
    /// without asking when there are none. For example, with one schedule, one own-marked row and
    /// one other row, the prompt lists a single name.
    /// </summary>
    private bool ConfirmOverwrite(IEnumerable<TableItem> rows) {
        List<string> names = rows.Where((TableItem e) => e?.Link != null && !e.Link.OwnMarked && e.Kind != ImportViewKind.Schedule).Select((TableItem e) => e.Name).ToList();
        return names.Count == 0 || _host.IsValidName(OverwritePrompt.For(names));
    }
    /// <summary>
    /// Matches the host's FilterRows issues to the keys. A key with no issue counts as failed with
    /// a fallback text, and an issue with a null Error counts as done. Warnings are collected
    /// whether or not the row failed.
    /// </summary>
    private void ApplyRefresh(IList<KeyValuePair<long, string>> list) {
        List<long> done = new List<long>();
        List<string> failed = new List<string>();
        List<string> warnings = new List<string>();
        List<ViewIssue> issues = _host.FilterRows(list.Select((KeyValuePair<long, string> e) => e.Key).ToList()) ?? new List<ViewIssue>();
        foreach (KeyValuePair<long, string> pair in list) {
            ViewIssue issue = issues.FirstOrDefault((ViewIssue e) => e.Key == pair.Key);
            string error = issue == null ? Strings.Bq() : issue.Error;
            if (error == null) done.Add(pair.Key);
            else failed.Add(Strings.BR() + pair.Value + Strings.Br() + error);
            if (!string.IsNullOrEmpty(issue?.Warning)) warnings.Add(issue.Warning);
        }
        this.ReloadRows();
        foreach (long key in done) this.FindRow(key)?.SetStatus(ChangeStatus.Ok);
        TableItem current = this.CurrentRow();
        // The current row is shown again so that its form reflects the refreshed link.
        if (current != null && !current.IsDraft && done.Contains(current.Key)) this.ShowRow(current);
        // A single successful refresh names the view. Otherwise the summary gives done against
        // total, for example 2 of 3. The toast carries a key only when exactly one row succeeded.
        string summary = list.Count == 1 && done.Count == 1
            ? Strings.Bs() + list[0].Value + Strings.BT()
            : Strings.BS() + done.Count.ToString(CultureInfo.CurrentCulture) + Strings.Bp() + list.Count.ToString(CultureInfo.CurrentCulture);
        List<string> parts = new List<string> { summary };
        parts.AddRange(warnings);
        this.ShowToast(TextJoiner.JoinSentences(parts.ToArray()), done.Count == 1 ? done[0] : 0L, warnings.Count > 0);
        // Failures are listed together and handed to _host.DeleteSheet after the toast.
        if (failed.Count > 0) _host.DeleteSheet(Strings.Bt() + string.Join(Strings.BU(), failed));
    }
    /// <summary>
    /// The host is asked for a path, starting from the row's current file, and an empty answer
    /// means nothing changes. The order matters: SelectRow can run ShowRow, which sets _replacedKey
    /// to 0, so the key is set afterwards. It is also set before PickFile, so that SyncBook does
    /// not treat the row as Missing.
    /// </summary>
    private void ReplaceSource(TableItem row) {
        if (row == null) return;
        string path = _host.ResolvePath(Strings.Bu() + row.Name + Strings.BV(), row.Link?.FilePath);
        if (string.IsNullOrEmpty(path)) return;
        this.SelectRow(row);
        _replacedKey = row.Key;
        this.PickFile(path);
        this.RefreshMainState();
    }
    private void OpenSource(TableItem row) {
        if (row?.Link == null) return;
        // A non-null return from _host.BuildKey is shown as a toast, and null shows nothing.
        string error = _host.BuildKey(row.Link.FilePath);
        if (error != null) this.ShowToast(error, 0L, false);
    }
    /// <summary>
    /// After a false answer to the question nothing happens. The queued callback treats a non-null
    /// return from _host.GetColumnName as an error for _host.DeleteSheet. On success it reloads
    /// rows and records the key and name in the unlinked log.
    /// </summary>
    private void UnlinkRow(TableItem row) {
        if (row == null) return;
        if (!_host.IsValidName(Strings.Bv() + row.Name + Strings.BW())) return;
        long key = row.Key;
        string name = row.Name;
        _host.ExportSheet(Strings.Bw(), _edits, () => {
            string error = _host.GetColumnName(key);
            if (error != null) {
                _host.DeleteSheet(error);
                return;
            }
            this.ReloadRows();
            _toldUnlinked.Record(key, name, null);
            this.ShowToast(Strings.Et() + name + Strings.EU(), 0L, false);
        });
    }
    /// <summary>
    /// Works the same way as UnlinkRow, but calls _host.GetRowLabel and records the key and name in
    /// the deleted log.
    /// </summary>
    private void DeleteView(TableItem row) {
        if (row == null) return;
        if (!_host.IsValidName(Strings.BX() + row.Name + Strings.Bx())) return;
        long key = row.Key;
        string name = row.Name;
        _host.ExportSheet(Strings.BY(), _edits, () => {
            string error = _host.GetRowLabel(key);
            if (error != null) {
                _host.DeleteSheet(error);
                return;
            }
            this.ReloadRows();
            _toldDeleted.Record(key, name, null);
            this.ShowToast(Strings.cP() + name + Strings.Eu(), 0L, false);
        });
    }
    private void OpenView(long key) {
        // Keys of 0 or less are ignored, which covers the draft's -1 and the 0 produced by RowFor
        // returning null.
        if (key <= 0) return;
        _host.ExportSheet(Strings.By(), _edits, () => {
            string error = _host.GetCellText(key);
            if (error != null) {
                this.ShowToast(error, 0L, false);
                return;
            }
            // On success the active mark is moved locally to this view.
            this.MarkActiveView(key);
        });
    }
    private void Browse() {
        string path = _host.ResolvePath(Strings.BZ(), _s.LastFile);
        if (string.IsNullOrEmpty(path)) return;
        // In Table mode exactly one row is selected, and choosing a new file counts as replacing
        // that row's source.
        if (Mode == ExportStyle.Table) _replacedKey = this.CurrentRow().Key;
        this.PickFile(path);
        this.RefreshMainState();
    }
    /// <summary>
    /// MergeEntries with no deleted argument treats every known and fresh key as in scope, so rows
    /// the host no longer lists are removed. The link checks are then queued again.
    /// </summary>
    private void ReloadRows() {
        this.MergeEntries(_host.ListEntries(), null);
        this.QueueDiskRefresh();
    }
    /// <summary>
    /// Falls back to the current row when the parameter is not a row, and returns null for the
    /// draft or no row so the row commands disable themselves.
    /// </summary>
    private TableItem RowFor(object p) {
        TableItem row = p as TableItem ?? this.CurrentRow();
        return row != null && !row.IsDraft ? row : null;
    }
    /// <summary>
    /// Copies the listed form fields into a new object and derives the target from the key.
    /// ExistingViewId is clamped into int range, so a key of 5,000,000,000 becomes int.MaxValue and
    /// a negative key becomes 0.
    /// </summary>
    private static AlraDex.TableImport.Models.ImportSettings CopySettings(AlraDex.TableImport.Models.ImportSettings source, long existing) {
        AlraDex.TableImport.Models.ImportSettings copy = new AlraDex.TableImport.Models.ImportSettings { LastFile = source.LastFile, SheetName = source.SheetName, Area = source.Area, Range = source.Range };
        copy.Target = existing > 0 ? ImportTarget.ExistingView : ImportTarget.CreateView;
        copy.ViewKind = source.ViewKind;
        copy.ViewName = source.ViewName;
        copy.ExistingViewId = (int)Math.Max(0L, Math.Min(int.MaxValue, existing));
        copy.ViewScale = source.ViewScale;
        copy.UseViewScale = source.UseViewScale;
        copy.KeepFormatting = source.KeepFormatting;
        copy.DrawGrid = source.DrawGrid;
        copy.SizeFactor = source.SizeFactor;
        copy.FitToSheet = source.FitToSheet;
        copy.TargetWidthMm = source.TargetWidthMm;
        copy.Normalize();
        return copy;
    }
    public AlraDex.TableImport.Models.ImportSettings Form => _s;
    public string FilePath => _s.LastFile ?? string.Empty;
    public string FileName => string.IsNullOrEmpty(_s.LastFile) ? string.Empty : Path.GetFileName(_s.LastFile);

    public string BookError => _bookError;
    public System.Collections.ObjectModel.ObservableCollection<string> Sheets { get; } = new System.Collections.ObjectModel.ObservableCollection<string>();
    /// <summary>
    /// Ignored while SyncBook is refilling the list, for empty values, and for the sheet already
    /// shown.
    /// </summary>
    public string Sheet {
        get => _s.SheetName;
        set {
            if (_loadingBook || string.IsNullOrEmpty(value) || value == _s.SheetName) return;
            this.LoadSheet(value);
            this.RequestBook();
        }
    }
    /// <summary>
    /// Named mode is stored in the settings as Custom plus the _named flag. With no name chosen
    /// yet, the first available one is taken, so NamedRanges ["A","B"] gives "A".
    /// </summary>
    public RangeSource Area { get => _named ? RangeSource.Named : (RangeSource)_s.Area; set {
            if (value == Area) return;
            _named = value == RangeSource.Named;
            _s.Area = (ImportArea)(value == RangeSource.Named ? RangeSource.Custom : value);
            if (_named) {
                if (_namedRange == null && NamedRanges.Count > 0) _namedRange = NamedRanges[0];
                this.ResolveNamedRange();
            }
            this.NotifyAreaChanged();
            this.RefreshPreview();
        }
    }
    public System.Collections.ObjectModel.ObservableCollection<string> NamedRanges { get; } = new System.Collections.ObjectModel.ObservableCollection<string>();
    /// <summary>
    /// Choosing a name always switches into named mode and stores Custom in the settings.
    /// </summary>
    public string NamedRange { get => _namedRange; set {
        if (_loadingBook || value == null || value == _namedRange) return;
        _namedRange = value;
        _named = true;
        _s.Area = ImportArea.Custom;
        this.ResolveNamedRange();
        this.NotifyAreaChanged();
        this.RefreshPreview();
    } }
    /// <summary>
    /// The text is trimmed. Any typed range leaves named mode and forces Custom, and the setter
    /// returns early only when that would change nothing.
    /// </summary>
    public string Range {
        get => _s.Range ?? string.Empty;
        set {
            value = (value ?? string.Empty).Trim();
            if (value == Range && _s.Area == ImportArea.Custom && !_named) return;
            _s.Range = value;
            _s.Area = ImportArea.Custom;
            _named = false;
            this.NotifyAreaChanged();
            this.RefreshPreview();
        }
    }
    public string RangeError => _rangeError;
    public CellRange PreviewArea => _area;
    public SheetLayout GridMode {
        get => _gridMode;
        set {
            if (_gridMode == value) return;
            _gridMode = value;
            OnPropertyChanged(Strings.Bz());
        }
    }
    public string FactsText => _facts ?? string.Empty;

    private string _areaReason;
    private long _visibleCells;
    public long VisibleCells => _visibleCells;
    /// <summary>True while the book behind the window is still being read, or still
    /// waiting in the queue to be read.</summary>
    public bool IsReadingBook => _readingBook;
    public bool IsLarge => _area != null && _visibleCells > LargeCells;
    public string LargeWarning => IsLarge ? Strings.bA() : string.Empty;
    private void RequestBook() {
        string path = _s.LastFile;

        // Missing was asked for already; asking again changes nothing.
        if (_missingShown || string.IsNullOrEmpty(path)) return;

        // The watcher reads the file when it changes, so a fresh entry means the text
        // behind it is current and needs no second look.
        if (_watching && _reader.GetSheet(path) != null) return;
        // The callback carries the requested path, so a reply for a file that is no longer current
        // can be ignored.
        _reader.Request(path, _s.SheetName, () => this.OnBookRead(path));
    }
    /// <summary>
    /// Paths are compared without regard to case. A read of an older file is dropped.
    /// </summary>
    private void OnBookRead(string path) {
        if (!string.Equals(path, _s.LastFile, StringComparison.OrdinalIgnoreCase)) return;
        this.SyncBook();
        if (_readingBook && _reader.GetSheet(path)?.Book != null) this.RequestBook();
    }

    public void PickFile(string path) {
        if (string.IsNullOrEmpty(path)) return;
        _s.LastFile = path;
        this.RefreshBook();
    }
    /// <summary>
    /// Wraps around, so the third of three sheets leads to the first. When the current name is not
    /// in the list, IndexOf gives -1 and the first sheet is chosen.
    /// </summary>
    public void NextSheet() {
        if (Sheets.Count < 2) return;
        int index = Sheets.IndexOf(_s.SheetName);
        Sheet = Sheets[(index + 1) % Sheets.Count];
    }
    /// <summary>
    /// Any replacement ends here. The draft gets the shared draft form, while a table gets a fresh
    /// form from its link, or one holding only its name when it has no link, with fit turned off
    /// and the row's own kind. Named-range mode is cleared before the book is read again.
    /// </summary>
    private void ShowRow(TableItem row) {
        _replacedKey = 0;
        if (row == null) {
            this.NotifyForm();
            return;
        }

        if (row.IsDraft) {
            _s = _draftForm;
        }
        else {
            _s = row.Link == null ? new AlraDex.TableImport.Models.ImportSettings { ViewName = row.Name } : row.Link.ToImportSettings(row.Name);
            _s.FitToSheet = false;
            _s.ViewKind = row.Kind;
        }
        _named = false;
        _namedRange = null;
        this.RefreshBook();
        this.NotifyForm();
    }
    /// <summary>
    /// Recomputes the Missing condition and reloads the book only when it differs from what is
    /// shown, for example after a file check turned the row Missing.
    /// </summary>
    private void CheckMissing() {
        bool asks = _shownRow != null && !_shownRow.IsDraft && _replacedKey == 0
                    && _shownRow.Status == ChangeStatus.Missing;
        if (asks != _missingShown) this.RefreshBook();
    }
    private void RefreshBook() {
        this.SyncBook();
        this.RequestBook();
    }
    /// <summary>
    /// Everything is cleared under the _loadingBook guard. The outcome is one of four: Missing for
    /// a saved row, reading when the cache has no entry, an error when the entry has no book (its
    /// text sentence-cased, with a fallback), or loaded with the sheet names listed.
    /// </summary>
    private void SyncBook() {
        _loadingBook = true;
        try {
            _book = null; _sheet = null; _bookError = null;
            _readingBook = false;
            Sheets.Clear(); NamedRanges.Clear();
            string path = _s.LastFile;
            _missingShown = _shownRow != null && !_shownRow.IsDraft && _replacedKey == 0
                            && _shownRow.Status == ChangeStatus.Missing;
            if (_missingShown) {
                _bookError = ImportedText(_shownRow.Link);
            }
            else if (!string.IsNullOrEmpty(path)) {
                SheetSnapshot cached = _reader.GetSheet(path);
                if (cached == null) _readingBook = true;
                else if (cached.Book == null) _bookError = Sentence(cached.Error) ?? Strings.ba();
                else {
                    _book = cached.Book;
                    foreach (string name in _book.SheetNames) Sheets.Add(name);
                }
            }
        }
        finally { _loadingBook = false; }
        // A saved sheet name that the book lacks is an error for a saved table with no replacement
        // under way. In every other case an absent or empty name falls back to the first sheet.
        if (_book != null) {
            string sheet = _s.SheetName;
            if (string.IsNullOrEmpty(sheet) || !Sheets.Contains(sheet)) {
                if (!string.IsNullOrEmpty(sheet) && _shownRow != null && !_shownRow.IsDraft
                    && _replacedKey == 0) _bookError = Strings.bB() + sheet + Strings.bb();
                else if (Sheets.Count > 0) this.LoadSheet(Sheets[0]);
            }
            else this.LoadSheet(sheet);
        }
        // The area and preview are always refreshed, so the window reflects an empty or failed
        // state as well.
        this.NotifyAreaChanged();
        this.RefreshPreview();
    }
    /// <summary>
    /// The key is built from the file, the sheet, the area kind, and the range text, which counts
    /// only for Custom. When the same form's key changes and fit is off, the size factor goes back
    /// to 1. For example, changing A1:C5 to A1:D9 at factor 0.8 resets it. A switch to another form
    /// only records the key.
    /// </summary>
    private void TrackAreaKey() {
        string sizeKey = string.Join(Strings.bj(), new[] {
            _s.LastFile ?? string.Empty,
            _s.SheetName ?? string.Empty,
            _s.Area.ToString(),
            _s.Area != ImportArea.Custom ? string.Empty : _s.Range ?? string.Empty
        });
        if (ReferenceEquals(_areaForm, _s) && _areaKey != null && sizeKey != _areaKey && !_s.FitToSheet) _s.SizeFactor = 1;
        _areaForm = _s;
        _areaKey = sizeKey;
    }
    /// <summary>
    /// With no visible rows or columns, the reason and the facts get the same text and the method
    /// returns early. Otherwise the cell count is multiplied as long.
    /// </summary>
    private void DescribeArea(CellRange area) {
        int used = area.VisibleRows(_sheet).Count, cols = area.VisibleColumns(_sheet).Count;
        if (used == 0 || cols == 0) {
            _areaReason = Strings.bK();
            _facts = _areaReason;
            return;
        }

        _visibleCells = (long)used * cols;

        double width, height;
        area.MeasureMm(_sheet, out width, out height);

        double how;
        // In fit mode the computed factor is written back into the form. Otherwise a non-positive
        // stored factor is treated as 1.
        if (_s.FitToSheet) {
            how = area.FitFactor(_sheet, TargetWidthMm);
            _s.SizeFactor = how;
        }
        else how = _s.SizeFactor > 0 ? _s.SizeFactor : 1;

        List<string> parts = new List<string> { Format(used) + Strings.w() + Format(cols) + Strings.BO() };
        // Hidden rows plus hidden columns. For example, a 10 by 6 area with 8 rows and 5 columns
        // visible gives 3.
        int clipped = area.Rows - used + (area.Cols - cols);
        if (clipped > 0) parts.Add(Strings.bk() + Format(clipped));

        string size = Format(width * how) + Strings.w() + Format(height * how) + Strings.U();
        // The unscaled size is added only when scaling changes the formatted numbers.
        if (Format(width * how) != Format(width) || Format(height * how) != Format(height)) {
            size += Strings.bL() + Format(width) + Strings.w() + Format(height) + Strings.BA();
        }
        parts.Add(size);

        int mergeCells = area.Merges(_sheet).Count;
        if (mergeCells > 0) parts.Add(Strings.bl() + Format(mergeCells));

        _facts = string.Join(Strings.bM(), parts);
    }
    /// <summary>
    /// A missing record, or one with no import time, gives a fallback text. Otherwise the time is
    /// shown in local time.
    /// </summary>
    private static string ImportedText(ImportRecord book) {
        if (book == null || book.ImportedUtc == DateTime.MinValue) return Strings.bO();
        return Strings.bm() + book.ImportedUtc.ToLocalTime().ToString(Strings.bN(), CultureInfo.CurrentCulture) + Strings.bn();
    }
    /// <summary>
    /// Returns null for blank text. Otherwise it trims, uppercases the first character, and appends
    /// the closing mark unless the text already ends with it.
    /// </summary>
    private static string Sentence(string text) {
        if (string.IsNullOrWhiteSpace(text)) return null;
        text = text.Trim();
        text = char.ToUpper(text[0], CultureInfo.CurrentCulture) + text.Substring(1);
        return text.EndsWith(Strings.bn(), StringComparison.Ordinal) ? text : text + Strings.bn();
    }
    private static string Format(int value) => value.ToString(CultureInfo.CurrentCulture);
    private static string Format(double value) => value.ToString(Strings.aA(), CultureInfo.CurrentCulture);

    private void NotifyAreaChanged() {
        OnPropertiesChanged(Strings.bo(), Strings.bP(), Strings.bp(), Strings.K(), Strings.k(), Strings.bQ(), Strings.bq(), Strings.bJ());
        this.NotifySheetState();
    }
    private void NotifyForm() {
        this.NotifyAreaChanged();
        this.NotifyTargetState();
        OnPropertyChanged(Strings.bR());
    }
    /// <summary>
    /// Empty text is ignored. The serial increases each time, so a repeated message still reaches
    /// the view.
    /// </summary>
    internal void ShowToast(string text, long viewKey = 0L, bool warns = false) {
        if (string.IsNullOrEmpty(text)) return;
        _toast = text;
        _toastKey = viewKey;
        _toastWarns = warns;
        _toastSerial++;
        OnPropertyChanged(Strings.br());
        OnPropertyChanged(Strings.bS());
        OnPropertyChanged(Strings.bs());
        OnPropertyChanged(Strings.O());
    }
    public void OpenNewView(long startKey = 0L) {
        _host.ExportSheet(Strings.bT(), _edits, () => this.ReloadBook(startKey));
    }
    /// <summary>
    /// Each host query goes through Attempt with a label and a fallback value, and any collected
    /// failure labels end in one warning toast. The start row is the one for startKey, then the
    /// active view's row, then the draft. The width is notified only when the form has no width of
    /// its own.
    /// </summary>
    public void ReloadBook(long startKey = 0L) {
        List<string> failures = new List<string>();
        HasLegend = Attempt(failures, Strings.bt(), () => _host.IsReady(), false);
        bool found = false;
        double width = Attempt(failures, Strings.bU(), () => _host.MeasureHeight(out found), 0d);
        _projectWidthMm = width;
        _titleBlocksFound = found;
        this.MergeEntries(Attempt<List<ViewEntry>>(failures, Strings.bu(), () => _host.ListEntries(), null), null);
        long active = Attempt(failures, Strings.bV(), () => _host.GetRowCount(), 0L);
        this.MarkActiveView(active);
        TableItem row = this.FindRow(startKey) ?? this.FindRow(active);
        if (row != null) this.SelectRow(row);
        else this.UseDraftRow();
        if (!_widthEdited) this.NotifyWidth();
        this.QueueDiskRefresh();
        if (failures.Count > 0) this.ShowToast(WarningText(failures), 0L, true);
    }
    internal static string WarningText(IList<string> failures) {
        return Strings.bv() + string.Join(Strings.Bo(), failures) + Strings.bW();
    }
    /// <summary>
    /// Stops both caches, then stores the target key clamped into int range and saves the draft
    /// form.
    /// </summary>
    public void Close() {
        _disk.Stop();
        _reader.Close();
        _draftForm.ExistingViewId = (int)Math.Max(0L, Math.Min(int.MaxValue, _targetKey));
        ImportSettingsStore.Save(_draftForm);
    }
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null) {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
    private void OnPropertiesChanged(params string[] names) {
        foreach (string name in names) this.OnPropertyChanged(name);
    }
    /// <summary>
    /// InvalidateRequerySuggested makes WPF ask every command's CanExecute again, since those
    /// depend on selection and busy state.
    /// </summary>
    private void RefreshMainState() {
        this.UpdateMainButton();
        OnPropertiesChanged(Strings.bx(), Strings.L(), Strings.aF(), Strings.bY(), Strings.aG(), Strings.by(), Strings.bZ(), Strings.bz());
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }
    private static System.Windows.Input.ICommand Command(Action<object> execute, Predicate<object> canExecute = null) {
        return new UiCommand(execute, canExecute);
    }
    /// <summary>
    /// A tab marked missing cannot be chosen, because that sheet does not exist in the book.
    /// </summary>
    public SheetTab SelectedTab {
        get => SheetTabs.FirstOrDefault(this.IsCurrentTab);
        set {
            if (value == null || value.IsMissing) return;
            Sheet = value.Name;
        }
    }
    /// <summary>
    /// True when a book is loaded but the saved sheet name is not among its sheets.
    /// </summary>
    public bool MissingSheet => _book != null && !string.IsNullOrEmpty(_s.SheetName) && !Sheets.Contains(_s.SheetName);
    /// <summary>
    /// Choosing the name already remembered while not in named mode only switches Area to Named,
    /// which would otherwise not happen because the name is unchanged.
    /// </summary>
    public string NamedPick {
        get => _named ? _namedRange : null;
        set {
            if (value == null) return;
            if (!_named && value == _namedRange) {
                Area = RangeSource.Named;
                return;
            }
            NamedRange = value;
        }
    }
    /// <summary>
    /// The comparison ignores case, so typing "a1:b2" over "A1:B2" rewrites nothing and triggers no
    /// preview.
    /// </summary>
    public string RangeText {
        get => Range;
        set {
            if (string.Equals((value ?? string.Empty).Trim(), RangeText, StringComparison.OrdinalIgnoreCase)) return;
            Range = value;
        }
    }
    public bool HasNamed => NamedRanges.Count > 0;
    /// <summary>
    /// Checked in order: missing, no file, sheet loaded, reading without an error, and otherwise an
    /// error.
    /// </summary>
    public LoadState BookState {
        get {
            if (_missingShown) return LoadState.Missing;
            if (string.IsNullOrEmpty(_s.LastFile)) return LoadState.Empty;
            if (_sheet != null) return LoadState.Loaded;
            return _readingBook && _bookError == null ? LoadState.Loading : LoadState.Error;
        }
    }
    /// <summary>
    /// Lists the saved sheet, if any, and then exactly one area description, and uppercases the
    /// first character of the joined text.
    /// </summary>
    public string MissingDetails {
        get {
            if (!_missingShown) return string.Empty;
            List<string> parts = new List<string>();
            if (!string.IsNullOrEmpty(_s.SheetName)) parts.Add(Strings.CA() + _s.SheetName + Strings.BV());
            if (_s.Area == ImportArea.PrintArea) parts.Add(Strings.Ca());
            else if (_s.Area == ImportArea.Custom && !string.IsNullOrEmpty(_s.Range)) parts.Add(Strings.CB() + _s.Range);
            else parts.Add(Strings.Cb());
            string text = string.Join(Strings.Bo(), parts);
            return char.ToUpper(text[0]) + text.Substring(1);
        }
    }
    private void NotifySheetState() {
        this.UpdateSheetTabs();
        OnPropertiesChanged(Strings.CC(), Strings.Cc(), Strings.CD(), Strings.Cd(), Strings.bH(), Strings.CE(), Strings.Ce());
    }
    private readonly EditQueue _edits = new EditQueue();
    public System.Collections.ObjectModel.ObservableCollection<SheetTab> SheetTabs { get; } = new System.Collections.ObjectModel.ObservableCollection<SheetTab>();

    /// <summary>
    /// Builds one tab per sheet plus a missing tab for an absent saved sheet, and rebuilds the
    /// collection only when that list differs.
    /// </summary>
    private void UpdateSheetTabs() {
        List<SheetTab> wanted = Sheets.Select((string s) => new SheetTab(s, false)).ToList();
        if (MissingSheet) wanted.Add(new SheetTab(_s.SheetName, true));
        if (wanted.SequenceEqual(SheetTabs)) return;
        SheetTabs.Clear();
        foreach (SheetTab tab in wanted) SheetTabs.Add(tab);
    }
    public System.Collections.ObjectModel.ObservableCollection<TableItem> Rows { get; }

    /// <summary>
    /// Receives the rows that MergeEntries removes. RemovedName looks names up here after a row has
    /// left _all.
    /// </summary>
    private readonly RemovedRows<long, TableItem> _removed = new RemovedRows<long, TableItem>();
    private readonly SingleChoice<TableItem> _listChoice = new SingleChoice<TableItem>();
    /// <summary>
    /// Every row except the draft. MergeEntries replaces the whole list with each merge.
    /// </summary>
    List<TableItem> _all = new List<TableItem>();

    private string _search = string.Empty;
    public string Search {
        get => _search;
        set {
            value = value ?? string.Empty;
            if (_search == value) return;
            _search = value;
            OnPropertyChanged(Strings.CF());
            this.ApplyFilter();
        }
    }

    private string _sources = string.Empty;

    /// <summary>
    /// A set is refused when the list selection holder does not accept it, which guards against
    /// echoes during a list rebuild. Setting the row that is already current does nothing.
    /// </summary>
    public TableItem Current {
        get => _listChoice.Show(this.CurrentRow());
        set {
            if (!_listChoice.Accepts(value) || value == null) return;
            if (ReferenceEquals(value, this.CurrentRow())) {
                return;
            }
            this.SelectRow(value);
        }
    }

    /// <summary>
    /// More than one selected row gives Many and one gives Table. With none, the draft decides
    /// between Draft and None, since the draft is not in _all.
    /// </summary>
    public ExportStyle Mode {
        get {
            int picked = this.GetSelectedRows().Count;
            if (picked > 1) return ExportStyle.Many;
            if (picked == 1) return ExportStyle.Table;
            if (_draft == null || !_draft.IsSelected) return ExportStyle.None;
            return ExportStyle.Draft;
        }
    }

    public List<TableItem> GetSelectedRows() => _all.Where((TableItem e) => e.IsSelected).ToList();
    public int SelectedCount => this.GetSelectedRows().Count;
    public int TotalCount => _all.Count;
    public int ChangedCount => _all.Count((TableItem e) => e.Status == ChangeStatus.Changed);
    public int MissingCount => _all.Count((TableItem e) => e.Status == ChangeStatus.Missing);
    public string RefreshChangedText => Strings.Cf() + this.ChangedCount.ToString(CultureInfo.CurrentCulture) + Strings.BA();
    public string Footer => _all.Count == 0 ? Strings.CG() : Strings.Cg() + this.SelectedCount.ToString(CultureInfo.CurrentCulture) + Strings.Bp() + _all.Count.ToString(CultureInfo.CurrentCulture);

    public string TablesBadge => Plural(_all.Count, Strings.CH(), Strings.Ch(), Strings.CI());
    public string ChangedBadge => this.ChangedCount == 0 ? string.Empty : this.ChangedCount.ToString(CultureInfo.CurrentCulture) + (PluralForm(this.ChangedCount) == 0 ? Strings.CJ() : Strings.Ci());
    public string MissingBadge => this.MissingCount == 0 ? string.Empty : Plural(MissingCount, Strings.Cj(), Strings.CK(), Strings.Ck()) + (PluralForm(MissingCount) == 0 ? Strings.Cl() : Strings.CL());

    private Nullable<ChangeStatus> _only;
    public Nullable<ChangeStatus> StatusFilter {
        get => _only;
        set {
            if (_only == value) return;
            _only = value;
            OnPropertiesChanged(Strings.CM(), Strings.Cm());
            this.ApplyFilter();
        }
    }
    public string FilterText => _only == null ? string.Empty : Strings.CN() + TableItem.StatusText(_only.Value).ToLowerInvariant();

    public IList<string> SourceFiles => (from e in _all where e.Link != null && !string.IsNullOrEmpty(e.Link.FilePath) select e.Link.FilePath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    private int _rebuilding;
    /// <summary>
    /// Refuses any selection change while ApplyFilter is rebuilding the lists.
    /// </summary>
    internal bool AllowsSelection(TableItem row, bool selected) => _rebuilding == 0;
    public string EmptyText => _search.Length > 0 ? Strings.CO() : Strings.Cn();
    public bool HasRows => Rows.Any((TableItem e) => !e.IsDraft);
    /// <summary>
    /// Key -1 returns the draft, other keys of 0 or less return null, and otherwise the first row
    /// with that key is returned.
    /// </summary>
    public TableItem FindRow(long key) {
        if (key == -1) return _draft;
        if (key <= 0) return null;
        return _all.FirstOrDefault((TableItem e) => e.Key == key);
    }
    public ICollection<long> Keys => new HashSet<long>(_all.Select((TableItem e) => e.Key));
    /// <summary>
    /// Marks only the given row as selected, including the draft, and a null value clears
    /// everything. One selection notification follows once all rows are set.
    /// </summary>
    public void SelectRow(TableItem value) {
        _quiet = true;
        try { foreach (TableItem e in this.AllRows()) e.SetSelected(e == value); }
        finally { _quiet = false; }
        this.OnRowSelectionChanged();
    }
    /// <summary>
    /// The draft is created once, and ApplyFilter puts it at the top of Rows before it is selected.
    /// </summary>
    public void UseDraftRow() {
        if (_draft == null) {
            _draft = TableItem.CreateDraft(this);
            this.ApplyFilter();
        }
        this.SelectRow(_draft);
    }
    /// <summary>
    /// A user-driven change outside a rebuild or a watch clears the remembered lost picks. The form
    /// is swapped only when the current row itself changed.
    /// </summary>
    internal void OnRowSelectionChanged() {
        if (_quiet) return;
        if (_rebuilding == 0 && !_watching) this.ForgetLostPicks();
        TableItem noticed = this.CurrentRow();
        if (!ReferenceEquals(noticed, _shownRow)) {
            _shownRow = noticed;
            this.ShowRow(noticed);
        }
        OnPropertyChanged(Strings.aF());
        this.RefreshMainState();
    }
    /// <summary>
    /// Re-filters only when a status filter is active, and checks the Missing state again for a
    /// saved row that is shown.
    /// </summary>
    internal void OnFilterChanged() {
        OnPropertiesChanged(Strings.Co(), Strings.CP(), Strings.Cp(), Strings.CQ(), Strings.Cq());
        if (_only != null) this.ApplyFilter();
        if (_shownRow != null && !_shownRow.IsDraft) this.CheckMissing();
        this.RefreshMainState();
    }
    /// <summary>
    /// Null entries and keys of 0 or less are dropped. A null deleted argument makes the scope
    /// every known and fresh key. Removed rows are deselected, so they do not count in later
    /// selections.
    /// </summary>
    private RowSet<TableItem> MergeEntries(IEnumerable<ViewEntry> fresh, ICollection<long> deleted) {
        List<ViewEntry> entries = (fresh ?? Enumerable.Empty<ViewEntry>()).Where((ViewEntry e) => e != null && e.Key > 0).ToList();

        if (deleted == null) {
            HashSet<long> span = new HashSet<long>(_all.Select((TableItem e) => e.Key));
            span.UnionWith(entries.Select((ViewEntry e) => e.Key));
            deleted = span;
        }

        RowSet<TableItem> change = ListSync.Merge<TableItem, ViewEntry, long>(_all, entries, deleted,
            (TableItem e) => e.Key, (ViewEntry e) => e.Key,
            this.BuildRow,
            (TableItem current, ViewEntry entry) => current.Update(entry),
            _removed);
        foreach (TableItem row in change.Removed) row.SetSelected(false);
        _all = change.Rows;
        this.ApplyFilter();
        return change;
    }
    /// <summary>
    /// A row whose key is in goneNow is reported as a deleted view, and any other as unlinked. Rows
    /// that were selected go into _lostPicked.
    /// </summary>
    private string DescribeRemoved(IList<TableItem> gone, HashSet<long> watching, ICollection<long> goneNow) {
        if (gone.Count == 0) return null;

        List<string> deleted = new List<string>();
        List<string> stopped = new List<string>();
        foreach (TableItem row in gone) {
            bool view = goneNow != null && goneNow.Contains(row.Key);
            // Recorded either way, so the question is never asked twice for one view.
            (view ? _toldDeleted : _toldUnlinked).Record(row.Key, row.Name, null);
            (view ? deleted : stopped).Add(row.Name);

            if (watching.Contains(row.Key)) _lostPicked.Add(row.Key);
        }
        return RowNotices.Gone(deleted, stopped);
    }

    /// <summary>
    /// Only rows owed a notice in either log are counted. A returning row that was selected before,
    /// while nothing is selected now, is selected again, and the first such name per log gets the
    /// deferred slot while the others are listed directly.
    /// </summary>
    private string DescribeRestored(IList<TableItem> back) {
        if (back.Count == 0) return null;
        bool wasOpen = Mode == ExportStyle.None;

        string deferredDeleted = null, deferredUnlinked = null;
        List<string> nowDeleted = new List<string>(), nowStopped = new List<string>();
        List<TableItem> picked = new List<TableItem>();
        foreach (TableItem row in back) {
            var owed = new[] { new KeyValuePair<long, string>(row.Key, row.Name) };
            bool deleted = _toldDeleted.Owed(owed).Count > 0;
            bool unlinked = !deleted && _toldUnlinked.Owed(owed).Count > 0;
            if (!(deleted || unlinked)) continue;

            bool kept = wasOpen && _lostPicked.Remove(row.Key);
            if (kept) picked.Add(row);
            if (kept && deleted && deferredDeleted == null) deferredDeleted = row.Name;
            else if (kept && unlinked && deferredUnlinked == null) deferredUnlinked = row.Name;
            else (deleted ? nowDeleted : nowStopped).Add(row.Name);
        }

        // The reselection is applied to all rows under _quiet and followed by a single
        // notification.
        if (picked.Count > 0) {
            _quiet = true;
            try { foreach (TableItem row in this.AllRows()) row.SetSelected(picked.Contains(row)); }
            finally { _quiet = false; }
            this.OnRowSelectionChanged();
        }
        return RowNotices.Back(deferredDeleted, nowDeleted, deferredUnlinked, nowStopped);
    }
    private void ForgetLostPicks() => _lostPicked.Clear();
    private TableItem BuildRow(ViewEntry entry) {
        return TableItem.Create(this, entry);
    }
    /// <summary>
    /// The search text is lowercased and matched against each row's SearchBlob, along with the
    /// status filter, and rows are ordered by name ignoring case, then by key. The draft is always
    /// first and is never filtered out.
    /// </summary>
    private void ApplyFilter() {
        string filter = _search.Trim().ToLowerInvariant();
        List<TableItem> wanted = new List<TableItem>();
        if (_draft != null) wanted.Add(_draft);
        wanted.AddRange((from e in _all
                         where filter.Length == 0 || e.SearchBlob.Contains(filter)
                         where _only == null || e.Status == _only
                         select e).OrderBy(delegate(TableItem e) { return e.Name; }, StringComparer.CurrentCultureIgnoreCase).ThenBy(delegate(TableItem e) { return e.Key; }));
        // _rebuilding blocks selection changes while Rows and TargetViews are synchronized, and
        // the current row is held so it survives the sync.
        _rebuilding++;
        try {
            using (_listChoice.Hold(this.CurrentRow())) ListSync.Sync(Rows, wanted);
            this.UpdateTargetViews();
        }
        finally { _rebuilding--; }
        foreach (TableItem row in Rows) row.RefreshCaption();

        OnPropertiesChanged(Strings.CR(), Strings.Co(), Strings.CP(), Strings.Cp(), Strings.Cr(), Strings.CS(), Strings.aF(), Strings.Cs(), Strings.CQ(), Strings.Cq());
        string sources = string.Join(Strings.bj(), SourceFiles);
        // The source files property is notified only when the joined list actually changed.
        if (sources != _sources) { _sources = sources; OnPropertyChanged(Strings.n()); }
        if (!ReferenceEquals(this.CurrentRow(), _shownRow)) this.OnRowSelectionChanged();
        else this.RefreshMainState();
    }
    /// <summary>
    /// At most one row can match. Passing 0 clears the mark on every row, since all row keys are
    /// positive.
    /// </summary>
    private void MarkActiveView(long active) {
        foreach (TableItem row in _all) row.IsActiveView = row.Key == active;
    }
    /// <summary>
    /// Returns the single selected row, null when several rows are selected, and otherwise the
    /// draft if it is selected.
    /// </summary>
    private TableItem CurrentRow() {
        List<TableItem> picked = this.GetSelectedRows();
        if (picked.Count == 1) return picked[0];
        if (picked.Count > 1) return null;
        return _draft != null && _draft.IsSelected ? _draft : null;
    }
    /// <summary>
    /// Picks one of three word forms with PluralForm and prefixes the count.
    /// </summary>
    private static string Plural(int count, string one, string few, string many) {
        int which = PluralForm(count);
        return count.ToString(CultureInfo.CurrentCulture) + Strings.CT() + (which == 0 ? one : which == 1 ? few : many);
    }
    /// <summary>
    /// The last two digits 11 to 14 give 2. Otherwise a last digit of 1 gives 0 and 2 to 4 give 1.
    /// So 21 gives 0, 22 gives 1, 12 gives 2 and 25 gives 2.
    /// </summary>
    private static int PluralForm(int count) {
        int lastTwo = count % 100;
        if (lastTwo >= 11 && lastTwo <= 14) return 2;
        int last = count % 10;
        if (last == 1) return 0;
        if (last >= 2 && last <= 4) return 1;
        return 2;
    }

    private IEnumerable<TableItem> AllRows() => _draft == null ? (IEnumerable<TableItem>)_all : new[] { _draft }.Concat(_all);
    private ImportPlan _plan;
    public ImportPlan Plan => _plan ?? (_plan = new ImportPlan(this));
    /// <summary>
    /// Returns false when no area or sheet is loaded, or when either size comes out zero.
    /// </summary>
    internal bool TryGetSize(out double width, out double height) {
        width = height = 0;
        if (_area == null || _sheet == null) return false;
        _area.MeasureMm(_sheet, out width, out height);
        return width > 0 && height > 0;
    }
    /// <summary>What kind of view there is or becomes. A picked table is what it is;
    /// into a view has its own; only a new view takes the form's box.</summary>
    internal ImportViewKind PlacedKind {
        get {
            if (Mode == ExportStyle.Table && Current != null) return Current.Kind;
            if (Mode == ExportStyle.Draft && _s.Target == ImportTarget.ExistingView && TargetView != null) {
                return TargetView.Kind;
            }
            return _s.ViewKind;
        }
    }
    /// <summary>
    /// Gives 0 when the host does not implement ISheetGeometry.
    /// </summary>
    internal double SheetHeightMm => (_host as ISheetGeometry)?.SheetHeightMm ?? 0;
    internal bool ManySelected => Mode == ExportStyle.Many;
    /// <summary>Only a new view has a kind of its own; a picked table already is
    /// one, and an existing view keeps whatever it is.</summary>
    internal bool KindEditable => Mode == ExportStyle.Draft && _s.Target == ImportTarget.CreateView;
    internal bool IntoExisting => Mode == ExportStyle.Draft && _s.Target == ImportTarget.ExistingView;
    internal bool HasLegendNow => _hasLegend;
    internal bool FitToSheetNow => _s.FitToSheet;
    public System.Collections.ObjectModel.ObservableCollection<TableItem> TargetViews { get; }
    /// <summary>
    /// The form can be edited for the draft or a single table, but not for several rows or none.
    /// </summary>
    public bool FormEnabled => Mode == ExportStyle.Draft || Mode == ExportStyle.Table;
    public bool TargetFixed => Mode == ExportStyle.Table;
    /// <summary>
    /// Only the draft form can change its target. ExistingView is refused when no views exist, and
    /// the radio is notified back. Switching to ExistingView without a valid key takes the first
    /// view in name order, or 0.
    /// </summary>
    public ImportTarget Target {
        get => _s.Target;
        set {
            if (!ReferenceEquals(_s, _draftForm) || value == _s.Target) return;
            if (value == ImportTarget.ExistingView && _all.Count == 0) {
                // Nothing to put it in - keep the radio where it is rather than
                // arm a box there isn't a single view for.
                this.NotifyTargetState();
                return;
            }
            _s.Target = value;
            _targetSwitched = false;
            _targetNote = null;
            _targetChoice.Reset();
            if (value == ImportTarget.ExistingView && this.FindRow(_targetKey) == null) {
                _targetKey = TargetViews.FirstOrDefault()?.Key ?? 0;
            }
            this.NotifyTargetState();
            this.RefreshMainState();
        }
    }
    public bool CanTargetExisting => _all.Count > 0;
    public string NoViewsText => _all.Count == 0 ? Strings.Ct() : string.Empty;
    /// <summary>
    /// Accepted only from a real choice, and ignored when the key is unchanged. A new choice clears
    /// the pending note.
    /// </summary>
    public TableItem TargetView {
        get => _targetList.Show(this.FindRow(_targetKey));
        set {
            if (!_targetList.Accepts(value) || value == null || value.Key == _targetKey) return;
            _targetKey = value.Key;
            _targetChoice.Reset();
            _targetNote = null;
            this.NotifyTargetState();
            this.RefreshMainState();
        }
    }
    /// <summary>
    /// TargetViews is synchronized in name-then-key order while the target row is held. When the
    /// target drops out, its name comes from the removed rows and the deleted flag from
    /// _deletedNow, and a draft aimed at it falls back to CreateView with a note.
    /// </summary>
    private void UpdateTargetViews() {
        List<TableItem> all = _all.OrderBy(delegate(TableItem e) { return e.Name; }, StringComparer.CurrentCultureIgnoreCase).ThenBy(delegate(TableItem e) { return e.Key; }).ToList();

        TableItem view = this.FindRow(_targetKey);
        using (_targetList.Hold(view)) ListSync.Sync(TargetViews, all);

        bool lowered = _draftForm.Target == ImportTarget.ExistingView;
        long chosen;
        ChoiceResult outcome = _targetChoice.Settle(_targetKey > 0, _targetKey, all.Select(t => t.Key), out chosen);
        if (outcome == ChoiceResult.Falls) {
            string name = this.RemovedName(_targetKey);
            bool deleted = _deletedNow.Contains(_targetKey);
            _targetKey = 0;
            _toldDeletedTarget = deleted;
            if (lowered) {
                _draftForm.Target = ImportTarget.CreateView;
                _targetSwitched = true;
                _targetNote = RowNotices.Join(RowNotices.TargetGone(name, deleted, null), Strings.CY());
            }
        }
        else if (outcome == ChoiceResult.Took) {
            _targetKey = chosen;
            if (_targetSwitched) {
                _draftForm.Target = ImportTarget.ExistingView;
                _targetSwitched = false;
                _targetNote = RowNotices.TargetBack(this.FindRow(chosen)?.Name ?? string.Empty, _toldDeletedTarget, true, true);
            }
        }
        this.NotifyTargetState();
    }
    public string TargetNote => _targetNote ?? string.Empty;
    /// <summary>
    /// Shown for a draft going into an existing view, or for a selected table.
    /// </summary>
    public string ExistingNote => Mode == ExportStyle.Draft && _s.Target == ImportTarget.ExistingView || Mode == ExportStyle.Table ? Strings.CU() : string.Empty;
    public ImportViewKind ViewKind {
        get => _s.ViewKind;
        set {
            if (!ReferenceEquals(_s, _draftForm) || value == _s.ViewKind) return;
            _s.ViewKind = value;
            this.NotifyTargetState();
            this.RefreshMainState();
        }
    }
    public static string ViewKindTitle(ImportViewKind kind) {
        switch (kind) {
            case ImportViewKind.Legend: return Strings.Cu();
            case ImportViewKind.Schedule: return Strings.CV();
            default: return Strings.Cv();
        }
    }

    public string ViewKindHint => ViewKindTitle(_s.ViewKind);
    private bool _hasLegend = true;
    public bool HasLegend {
        get => _hasLegend;
        private set {
            if (_hasLegend == value) return;
            _hasLegend = value;
            this.NotifyTargetState();
            this.RefreshMainState();
        }
    }
    /// <summary>
    /// For the draft, an empty name counts as not edited and any other name counts as edited.
    /// </summary>
    public string ViewName {
        get => _s.ViewName ?? string.Empty;
        set {
            value = value ?? string.Empty;
            if (value == _s.ViewName) return;
            _s.ViewName = value;
            if (ReferenceEquals(_s, _draftForm)) _draftNameEdited = value.Length > 0;
            OnPropertyChanged(Strings.bc());
            this.RefreshMainState();
        }
    }
    public bool NameEnabled => Mode == ExportStyle.Draft && _s.Target == ImportTarget.CreateView;

    /// <summary>
    /// Scales below 1 are ignored.
    /// </summary>
    public int ViewScale {
        get => _s.ViewScale;
        set {
            if (value < 1 || value == _s.ViewScale) return;
            _s.ViewScale = value;
            OnPropertyChanged(Strings.aD());
        }
    }
    public bool ScaleEnabled => NameEnabled && _s.ViewKind != ImportViewKind.Schedule;

    public bool UseViewScale {
        get => _s.UseViewScale;
        set {
            if (value == _s.UseViewScale) return;
            _s.UseViewScale = value;
            OnPropertyChanged(Strings.ac());
        }
    }
    private double _projectWidthMm;
    /// <summary>
    /// A width stored in the form takes precedence over the project width. A new value is clamped
    /// to between 50 and 5000, so 8000 becomes 5000 and 20 becomes 50. Values of 0 or less and
    /// changes under 0.01 are ignored.
    /// </summary>
    public double TargetWidthMm {
        get => _s.TargetWidthMm > 0 ? _s.TargetWidthMm : _projectWidthMm;
        set {
            if (value <= 0 || Math.Abs(value - TargetWidthMm) < 0.01) return;
            _s.TargetWidthMm = Math.Max(50, Math.Min(5000, value));
            OnPropertyChanged(Strings.aa());
            this.RefreshPreview();
        }
    }
    private bool _titleBlocksFound = true;
    /// <summary>
    /// Shown only when the form has no width of its own and no title blocks were found.
    /// </summary>
    public string WidthNote => _s.TargetWidthMm <= 0 && !_titleBlocksFound ? Strings.CW() : string.Empty;
    public bool FitToSheet {
        get => _s.FitToSheet;
        set {
            if (value == _s.FitToSheet) return;
            _s.FitToSheet = value;
            OnPropertiesChanged(Strings.ab(), Strings.Cw());
            this.RefreshPreview();
        }
    }
    /// <summary>
    /// Values of 0 or less and changes under 0.001 are ignored.
    /// </summary>
    public double SizeFactor {
        get => _s.SizeFactor;
        set {
            if (value <= 0 || Math.Abs(value - _s.SizeFactor) < 0.001) return;
            this.SetSizeFactor(value);
        }
    }
    /// <summary>
    /// Clamps the factor to between 0.1 and 5, so 7 becomes 5, and turns fit off because a factor
    /// is being set by hand.
    /// </summary>
    private void SetSizeFactor(double value) {
        _s.SizeFactor = Math.Max(0.1, Math.Min(5, value));
        _s.FitToSheet = false;
        OnPropertiesChanged(Strings.ab(), Strings.Cw());
        this.RefreshPreview();
    }

    /// <summary>
    /// The new value applies only when it parses and its formatted text differs from the current
    /// one. The notification is raised even for bad input, so the box shows the formatted value
    /// again.
    /// </summary>
    public string SizeFactorText {
        get => FormatFactor(_s.SizeFactor);
        set {
            double parsed;
            if (TryParseFactor(value, out parsed) && FormatFactor(parsed) != FormatFactor(_s.SizeFactor)) this.SetSizeFactor(parsed);
            OnPropertyChanged(Strings.bI());
        }
    }
    public static string FormatFactor(double value) => value.ToString(Strings.CX(), CultureInfo.CurrentCulture);
    /// <summary>
    /// A comma is read as a decimal point, so "1,5" gives 1.5. Zero and negative values are
    /// rejected.
    /// </summary>
    public static bool TryParseFactor(string text, out double value) {
        text = (text ?? string.Empty).Trim().Replace(',', '.');
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0;
    }
    public bool SizeEnabled => !_s.FitToSheet;
    /// <summary>True when the sheet, cell by cell, is the size the view comes out.</summary>
    public bool AtBookSize => !_s.FitToSheet && Math.Abs(_s.SizeFactor - 1) < 0.0005;
    public System.Windows.Input.ICommand BookSizeCommand { get; private set; }
    /// <summary>
    /// Sets factor 1 with fit off, which makes AtBookSize true.
    /// </summary>
    private void UseBookSize() {
        if (AtBookSize) return;
        _s.SizeFactor = 1;
        _s.FitToSheet = false;
        OnPropertiesChanged(Strings.ab(), Strings.Cw());
        this.RefreshPreview();
    }
    public bool KeepFormatting {
        get => _s.KeepFormatting;
        set {
            if (value == _s.KeepFormatting) return;
            _s.KeepFormatting = value;
            OnPropertiesChanged(Strings.l(), Strings.Cx());
        }
    }
    public bool DrawGrid {
        get => _s.DrawGrid;
        set {
            if (value == _s.DrawGrid) return;
            _s.DrawGrid = value;
            OnPropertyChanged(Strings.M());
        }
    }
    public bool GridEnabled => _s.KeepFormatting;

    /// <summary>
    /// Any stored positive width counts as a width of the form's own.
    /// </summary>
    private bool _widthEdited => _s.TargetWidthMm > 0;
    private string RemovedName(long key) {
        TableItem row;
        return _removed.TryGet(key, out row) ? row.Name : string.Empty;
    }
    private void NotifyWidth() {
        OnPropertiesChanged(Strings.aa(), Strings.ag());
        this.RefreshPreview();
    }
    private void NotifyTargetState() {
        OnPropertiesChanged(Strings.aE(), Strings.Cy(), Strings.CZ(), Strings.ae(), Strings.Cz(), Strings.bZ(), Strings.aC(), Strings.cA(), Strings.af(), Strings.bc(), Strings.ca(), Strings.aD(), Strings.cB(), Strings.ac(), Strings.aa(), Strings.ag(), Strings.ab(), Strings.aB(), Strings.bI(), Strings.Cw(), Strings.bi(), Strings.l(), Strings.M(), Strings.Cx(), Strings.by(), Strings.aG());
    }

    public WatchMode WatchMode => WatchMode.None;
    public bool WatchOwnEdits => false;
    /// <summary>
    /// The host builds a change plan from the change and the keys currently known.
    /// </summary>
    public void ModelChanged(ModelChange change) {
        this.ApplyChanges(_host.BuildPlan(change, Keys));
    }
    /// <summary>
    /// The active view mark follows every change, and a change with Returned set also queues the
    /// link checks again.
    /// </summary>
    public void RevitChanged(RevitChange change) {
        this.MarkActiveView(_host.GetRegionOffset(change));
        if (change.Returned) this.QueueDiskRefresh();
    }
    public void QueueDiskRefresh() {
        _disk.Refresh(true, null);
    }
    /// <summary>
    /// Selected keys are captured before the merge, so DescribeRemoved can tell which removed rows
    /// had been selected. A Whole change passes a null scope, so every known key is in scope. The
    /// link checks are queued again only when rows were created, restored or updated.
    /// </summary>
    public void ApplyChanges(SyncChanges changes) {
        if (changes == null) return;
        _watching = true;
        try {
            if (changes.LegendsChanged) HasLegend = changes.HasLegend;
            if (changes.WidthChanged) {
                _projectWidthMm = changes.ProjectWidthMm;
                _titleBlocksFound = changes.TitleBlocksFound;
                this.NotifyWidth();
            }
            HashSet<long> picked = new HashSet<long>(this.GetSelectedRows().Select((TableItem e) => e.Key));
            _deletedNow = changes.Deleted ?? new HashSet<long>();
            RowSet<TableItem> patch;
            try {
                patch = this.MergeEntries(changes.Fresh, changes.Whole ? null : changes.Scope);
            }
            finally { _deletedNow = new HashSet<long>(); }
            string removed = this.DescribeRemoved(patch.Removed, picked, changes.Deleted);
            string restored = this.DescribeRestored(patch.Restored);
            this.ShowToast(TextJoiner.JoinSentences(new[] { removed, restored }), 0L, false);
            if (patch.Created.Count > 0 || patch.Restored.Count > 0 || patch.Updated.Count > 0) this.QueueDiskRefresh();
        }
        finally { _watching = false; }
    }
    /// <summary>
    /// Taken as a list, so the checker works on a snapshot of row and link pairs.
    /// </summary>
    private IEnumerable<KeyValuePair<TableItem, ImportRecord>> LinkedRows() {
        return _all.Where((TableItem e) => e.Link != null).Select((TableItem e) => new KeyValuePair<TableItem, ImportRecord>(e, e.Link)).ToList();
    }
    private ChangeStatus CheckLink(KeyValuePair<TableItem, ImportRecord> pair) {
        return _host.Validate(pair.Value);
    }
    /// <summary>
    /// The statuses line up with the rows by index. A status is written only when the row still
    /// holds the same link object that was checked, so a row linked again meanwhile keeps its newer
    /// state.
    /// </summary>
    private static void ApplyStatuses(IList<KeyValuePair<TableItem, ImportRecord>> rows, IList<ChangeStatus> statuses) {
        for (int i = 0; i < rows.Count; i++) {
            if (ReferenceEquals(rows[i].Key.Link, rows[i].Value)) rows[i].Key.SetStatus(statuses[i]);
        }
    }
    private void OnEditsChanged() {
        OnPropertyChanged(Strings.cb());
        this.RefreshMainState();
    }
    private bool IsCurrentTab(SheetTab tab) {
        return tab.Name == _s.SheetName;
    }
}
}
