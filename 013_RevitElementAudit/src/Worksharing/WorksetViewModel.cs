/*
 * Reads the workset table of a Revit document into editable rows and sends the user's edits back:
 * creating, renaming, activating and deleting worksets, changing the New views setting, and moving
 * elements into a target workset. Almost every path runs through Reconcile, both after the
 * dialog's own actions and when the model-change callbacks report a relevant change. Reconcile
 * rereads the table, keeps existing row objects by workset id, and parks removed rows so a
 * returning workset can reuse its row. It then resolves the move target again and raises every
 * derived property. The move side counts either the current selection or the checked categories,
 * and UpdateSource with NotifyTargetProblem keeps MoveCount and the planner in step. Results
 * appear as a timed toast, or as a message dialog when something failed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using AlraDex.Core.Forms;
using AlraDex.Core.Selection;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace Worksharing
{
    /// <summary>
    /// Worksets of the document: create, rename, activate, delete, default visibility, and moving
    /// selected elements or whole categories into a target workset.
    /// </summary>
    public class WorksetViewModel : INotifyPropertyChanged, IWatchesModel, IWorksetScope, IFollowsRevit
    {
        /// <summary>
        /// Caption passed to every message and confirmation dialog this view model opens.
        /// </summary>
        private const string DialogTitle = "AlraDex: Рабочие наборы";

        private readonly UIDocument _uidoc;
        private readonly Document _doc;

        // ---------------------------------------------------------- pick
        private List<CategoryBucket> _buckets;
        /// <summary>
        /// Cached answer of WorksetService.IsWorkshared, refreshed at the start of each Reconcile;
        /// it gates creating, moving and whether any rows are read at all.
        /// </summary>
        private bool _isWorkshared;
        /// <summary>
        /// Set by ReadTableFromModel when a surviving row's open state flips, and consumed by
        /// Settle or by the callers that rebuild the tree themselves, so the category tree is
        /// rebuilt once per such change.
        /// </summary>
        private bool _openChanged;
        /// <summary>
        /// Category ids that were ticked when the hidden tree was cleared; the next ScanCategories
        /// reapplies them and then sets this back to null.
        /// </summary>
        private HashSet<long> _keptChecks;

        /// <summary>
        /// Rows taken out of Items, keyed by workset id, so a workset that comes back with the same
        /// id and name gets its old row object back.
        /// </summary>
        private readonly RemovedItemMap<int, WorksetItem> _removed = new RemovedItemMap<int, WorksetItem>();
        /// <summary>
        /// Keeps the move target across rereads; Reconcile asks it whether the previous target was
        /// kept, returned or lost.
        /// </summary>
        private readonly ChoiceResolver<int> _targetChoice = new ChoiceResolver<int>();
        /// <summary>
        /// MoveTarget's getter and setter go through this list, and Reconcile wraps the reread in
        /// its Rebuilding scope; the setter returns early whenever BeginReporting refuses a value.
        /// </summary>
        private readonly SelectableTargetList<WorksetItem> _targetList = new SelectableTargetList<WorksetItem>();

        public WorksetViewModel(UIDocument uidoc)
        {
            _uidoc = uidoc;
            // A null uidoc leaves _doc null; SelectionPicked checks _uidoc, but the WorksetService
            // calls receive _doc as it is.
            _doc = uidoc?.Document;

            Items = new ObservableCollection<WorksetItem>();
            // The default view wraps Items itself, so inserts, removals and moves on Items show
            // through the filter without rebuilding the view.
            ItemsView = CollectionViewSource.GetDefaultView(Items);
            ItemsView.Filter = ItemsFilter;
            Categories = new ObservableCollection<CategoryItem>();
            // A row counts as focusable while its New views checkbox differs from the model's last
            // known setting, that is, while it holds an unsent visibility edit.
            Focus = new ItemFocusScope(() => Items, p => IsFocusable(p as WorksetItem));
            Move = new MovePlanner();

            SourceOptions = new List<SourceOption<SourceKind>>
            {
                new SourceOption<SourceKind>(SourceKind.Selection, Strings.WorksSourceSelection),
                new SourceOption<SourceKind>(SourceKind.Categories, Strings.WorksSourceCategories),
            };

            // No CanExecute predicate, so Refresh stays enabled even in a document without
            // worksharing.
            RefreshCommand = new RelayCommand(_ => Scan(), null);
            // These predicates are only requeried when CommandManager.InvalidateRequerySuggested
            // runs, which UpdateSource, the MoveTarget setter and the row change handler call.
            CreateCommand = new RelayCommand(_ => CreateNamedWorksets(), _ => HasNamesToCreate);
            ApplyRenamesCommand = new RelayCommand(_ => ApplyRenames(), _ => RenamedCount > 0);
            ApplyVisibilityCommand = new RelayCommand(_ => ApplyVisibility(), _ => VisibilityChanged);
            SetActiveCommand = new RelayCommand(p => SetActive(p as WorksetItem), null);
            DeleteCommand = new RelayCommand(p => Delete(p as WorksetItem), null);
            MoveCommand = new RelayCommand(_ => Move_Items(), _ => CanMove);
            AddSelectionCommand = new RelayCommand(_ => AddSelection(), _ => Source == SourceKind.Selection);
            // The cast to Predicate<object> selects the UiCommand overload that takes a predicate.
            AllCategoriesCommand = new UiCommand(_ => SetAllCategories(true), (Predicate<object>)null);
            NoCategoriesCommand = new UiCommand(_ => SetAllCategories(false), (Predicate<object>)null);

            // Presets read and write the NewNames text, with null mapped to an empty string both
            // ways.
            Presets = new PresetStore(
                BackendChip.Worksets,
                () => NewNames ?? string.Empty,
                v => NewNames = v ?? string.Empty);

            // Fills Items before any binding reads them, passing true as the scan flag; the
            // returned note is discarded, so the first read shows no toast.
            Reconcile(true);
        }

        public bool IsWorkshared
        {
            get { return _isWorkshared; }
        }

        /// <summary>Opposite of <see cref="IsWorkshared"/>, for markup that cannot negate with a <c>!</c> operator.</summary>
        public bool IsNotWorkshared
        {
            get { return !IsWorkshared; }
        }

        public ObservableCollection<WorksetItem> Items { get; }
        public ICollectionView ItemsView { get; }
        public ObservableCollection<CategoryItem> Categories { get; }
        public List<SourceOption<SourceKind>> SourceOptions { get; }
        public Window OwnerWindow { get; set; }
        public PresetStore Presets { get; }
        public ItemFocusScope Focus { get; }
        public MovePlanner Move { get; }

        private string _searchText = string.Empty;
        public string SearchText
        {
            get { return _searchText; }
            set
            {
                // Set returns false for an unchanged value, so retyping the same text does not
                // refilter.
                if (!Set(ref _searchText, value))
                    return;

                // The refresh runs inside the focus update scope, and Trim runs only after that
                // scope has closed.
                using (Focus.Update())
                    ItemsView.Refresh();
                Focus.Trim();
            }
        }

        private bool ItemsFilter(object candidate)
        {
            // Anything that is not a WorksetItem is never shown.
            var ws = candidate as WorksetItem;
            if (ws == null)
                return false;

            // A blank or whitespace-only search shows every row.
            if (string.IsNullOrWhiteSpace(_searchText))
                return true;

            // Trimmed, case-insensitive substring test: a search of " arch " matches a SearchBlob
            // containing "Architecture".
            return ws.SearchBlob.IndexOf(_searchText.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private bool IsFocusable(WorksetItem ws)
        {
            // Example: the baseline holds the id of workset 42 (visible in the model) and the
            // row's box is unticked, so true != false and the row is focusable.
            return ws != null && _visibilityBaseline.Contains(VisibilityKey(ws)) != ws.VisibleInNewViews;
        }

        private string _newNames = string.Empty;
        /// <summary>One name per line. Empty lines are skipped, not created as blank worksets.</summary>
        public string NewNames
        {
            get { return _newNames; }
            set
            {
                if (Set(ref _newNames, value))
                {
                    // CreateButtonText and HasNamesToCreate are derived from the text, so they are
                    // raised only when Set reports a real change.
                    Notify(nameof(HasNamesToCreate));
                    Notify(nameof(CreateButtonText));
                }
            }
        }

        private IEnumerable<string> ParsedNames
        {
            get
            {
                // Splitting on CR and LF separately with RemoveEmptyEntries means CRLF leaves no
                // blank entry; a line of spaces trims to empty and is dropped. "A\r\n  \r\nB "
                // yields "A" and "B". Duplicate lines are kept.
                return (_newNames ?? string.Empty)
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(n => n.Trim())
                    .Where(n => n.Length > 0);
            }
        }

        public bool HasNamesToCreate
        {
            // False in a document without worksharing, however many names are typed.
            get { return _isWorkshared && ParsedNames.Any(); }
        }

        public string CreateButtonText
        {
            // Each read parses the text again, so the count always matches the current NewNames.
            get { return Strings.WorksCreate + ParsedNames.Count(); }
        }

        /// <summary>How many rows would be saved by <see cref="ApplyRenames"/>.</summary>
        public int RenamedCount
        {
            // Counted afresh on each read; OnItemPropertyChanged raises it whenever a row's
            // IsRenamed changes.
            get { return Items.Count(i => i.IsRenamed); }
        }

        public string RenameButtonText
        {
            get { return Strings.WorksRename + RenamedCount; }
        }

        public bool HasRenames
        {
            get { return RenamedCount > 0; }
        }

        /// <summary>
        /// True when a workset's <c>New views</c> checkbox differs from what the model had at the last read,
        /// which is what <see cref="ApplyVisibility"/> sends.
        /// </summary>
        public bool VisibilityChanged
        {
            // Membership in the baseline means the model had the setting on, so any row whose box
            // disagrees with that membership is a pending edit.
            get { return Items.Any(i => _visibilityBaseline.Contains(VisibilityKey(i)) != i.VisibleInNewViews); }
        }

        /// <summary>
        /// What the last read saw of each workset's <c>New views</c> setting, which is what a click on the
        /// grid has to differ from.
        /// </summary>
        private HashSet<string> _visibilityBaseline = new HashSet<string>();

        /// <summary>
        /// The key is the workset's integer id as a decimal string, so id 1234 becomes "1234"; the
        /// baseline stores the keys of worksets whose setting is on.
        /// </summary>
        private static string VisibilityKey(WorksetItem item)
        {
            // The identity, not the name: a rename does not lose the setting.
            return item.Id.IntegerValue.ToString();
        }

        private SourceKind _source;
        /// <summary>What the move list is built from: whatever is selected now, or every element of a checked category.</summary>
        public SourceKind Source
        {
            get { return _source; }
            set
            {
                if (!Set(ref _source, value))
                    return;

                Notify(nameof(IsByCategories));
                // The category tree is built lazily, on the first switch to category mode,
                // restoring any ticks kept from an earlier clear.
                if (_source == SourceKind.Categories && Categories.Count == 0)
                    ScanCategories(_keptChecks);

                // The selection count is reread first because UpdateSource uses _selectionCount in
                // selection mode.
                SelectionPicked();
                UpdateSource();
            }
        }

        public bool IsByCategories
        {
            get { return _source == SourceKind.Categories; }
        }

        private WorksetItem _moveTarget;
        /// <summary>The workset the elements are moved into.</summary>
        public WorksetItem MoveTarget
        {
            // The reported value comes from _targetList, not straight from the field.
            get { return _targetList.Reported(_moveTarget); }
            set
            {
                // A value refused by the target list is dropped before the field is touched.
                if (!_targetList.BeginReporting(value))
                    return;

                if (!Set(ref _moveTarget, value))
                    return;

                // Each accepted pick resets the resolver through NeverChosen before the move state
                // is raised.
                _targetChoice.NeverChosen();
                Notify(nameof(CanMove));
                NotifyTargetProblem();
                // Makes WPF ask the move command's CanExecute again now that the target changed.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private int _moveCount;
        public int MoveCount
        {
            get { return _moveCount; }
            private set
            {
                if (Set(ref _moveCount, value))
                {
                    // The button text and CanMove both depend on the count, so they are raised
                    // only when it really changes.
                    Notify(nameof(MoveButtonText));
                    Notify(nameof(CanMove));
                }
            }
        }

        public string MoveButtonText
        {
            get { return Strings.WorksMoveWhat + MoveCount; }
        }

        public bool CanMove
        {
            // Uses the field rather than the reported getter; all three conditions must hold, so a
            // zero count or no target disables moving.
            get { return _isWorkshared && MoveCount > 0 && _moveTarget != null; }
        }

        private string _selectionNote;
        /// <summary>Why the move list is empty, when it is.</summary>
        public string SelectionNote
        {
            get { return _selectionNote; }
            private set { Set(ref _selectionNote, value); }
        }

        private bool _scanning;
        public bool IsScanning
        {
            get { return _scanning; }
            private set { Set(ref _scanning, value); }
        }

        // ---------------------------------------------------------- toast

        /// <summary>
        /// A line for what the dialog just did, hidden again after a few seconds.
        /// </summary>
        private string _toastMessage;
        public string ToastMessage
        {
            get { return _toastMessage; }
            private set { Set(ref _toastMessage, value); }
        }

        private bool _toastVisible;
        public bool ToastVisible
        {
            get { return _toastVisible; }
            private set { Set(ref _toastVisible, value); }
        }

        private DispatcherTimer _toastTimer;

        /// <summary>
        /// Default duration is 2.5 seconds; change notes from the model and the delete wait pass
        /// longer times.
        /// </summary>
        private void Toast(string message, double seconds = 2.5)
        {
            ToastMessage = message;
            ToastVisible = true;

            // The timer is created once and its Tick handler attached once, so repeated toasts do
            // not stack handlers.
            if (_toastTimer == null)
            {
                _toastTimer = new DispatcherTimer();
                _toastTimer.Tick += OnToastTick;
            }

            // A new message starts the clock again: it is the last thing said.
            _toastTimer.Stop();
            // Stopping before setting Interval restarts the countdown from the new message.
            _toastTimer.Interval = TimeSpan.FromSeconds(seconds);
            _toastTimer.Start();
        }

        /// <summary>
        /// Hides at once and stops the countdown; the message text stays as it was.
        /// </summary>
        private void HideToast()
        {
            if (_toastTimer != null)
                _toastTimer.Stop();

            ToastVisible = false;
        }

        public ICommand RefreshCommand { get; }
        public ICommand CreateCommand { get; }
        public ICommand ApplyRenamesCommand { get; }
        public ICommand ApplyVisibilityCommand { get; }
        public ICommand SetActiveCommand { get; }
        public ICommand DeleteCommand { get; }
        public bool CanDelete
        {
            // Read from the static WorksetService.CanDelete, not per document.
            get { return WorksetService.CanDelete; }
        }
        public ICommand MoveCommand { get; }
        public ICommand AddSelectionCommand { get; }
        public ICommand AllCategoriesCommand { get; }
        public ICommand NoCategoriesCommand { get; }

        public WatchModeKind WatchMode
        {
            get { return WatchModeKind.Dialog; }
        }

        public bool WatchOwnEdits
        {
            // Returns false; each action here calls Reconcile itself after it edits the model.
            get { return false; }
        }

        public bool AffectsModel(ModelChangeArgs t)
        {
            // Null arguments are ignored; otherwise a whole-model change, a related change or a
            // table difference counts. HasOpened rescans the table, so this check reads the model.
            return t != null && (t.Whole || IsRelated(t) || HasOpened());
        }

        public void ModelChanged(ModelChangeArgs t)
        {
            // HasOpened runs only when the change is not already related, which saves a rescan.
            bool related = (t.Whole || IsRelated(t));
            bool opened = !related && HasOpened();
            if (!related && !opened)
                return;

            // Passes related as the scan flag, so only related changes use the flag value true.
            string note = Reconcile(related);
            if (related)
            {
                // A related change rebuilds the tree unconditionally; an unrelated table change
                // rebuilds it only when Settle finds an open state flipped.
                _openChanged = false;
                RefreshTree();
            }
            else
            {
                Settle();
            }

            if (note != null)
                Toast(note, 5);
        }

        /// <summary>
        /// Whether the worksets' table differs from what the grid shows: names, open, active, editable,
        /// borrowed state, owner or the <c>New views</c> setting.
        /// </summary>
        private bool HasOpened()
        {
            // Switching worksharing on or off counts as a change by itself.
            if (WorksetService.IsWorkshared(_doc) != _isWorkshared)
                return true;
            // Without worksharing there is no table to compare.
            if (!_isWorkshared)
                return false;

            var rows = WorksetService.Scan(_doc, false);
            // A different row count means worksets were added or removed.
            if (rows.Count != Items.Count)
                return true;

            // Indexes the shown rows by workset id for the per-row comparison.
            var by = new Dictionary<int, WorksetItem>();
            foreach (var item in Items)
                by[item.Id.IntegerValue] = item;

            foreach (var row in rows)
            {
                WorksetItem item;
                if (!by.TryGetValue(row.Id.IntegerValue, out item))
                    return true;

                if (!string.Equals(item.Name, row.Name, StringComparison.Ordinal)
                    || item.IsOpen != row.IsOpen
                    || item.IsActive != row.IsActive
                    || item.IsEditable != row.IsEditable
                    || item.HeldByOther != row.HeldByOther)
                    return true;

                // A null owner and an empty owner compare equal.
                if (!string.Equals(item.Owner ?? string.Empty, row.Owner ?? string.Empty, StringComparison.Ordinal))
                    return true;

                // Compares the model's setting with the baseline, not with the checkbox, so an
                // unsent tick in the grid is not mistaken for a model change.
                if (_visibilityBaseline.Contains(VisibilityKey(item)) != row.VisibleInNewViews)
                    return true;
            }

            return false;
        }

        /// <summary>Whether the tracked changes touched the listed worksets.</summary>
        private bool IsRelated(ModelChangeArgs t)
        {
            // Without worksharing no change is related.
            if (!_isWorkshared)
                return false;

            // Any deletion counts as related, without checking what was deleted.
            if (t.HasDeleted)
                return true;

            // Ids of the listed worksets; a change is related when an added or modified element
            // lives in one of them.
            var picked = new HashSet<int>(Items.Select(i => i.Id.IntegerValue));
            foreach (ElementId id in t.Added.Concat(t.Modified))
            {
                WorksetId ws;
                // Elements whose workset id cannot be read are skipped rather than ending the
                // check.
                try { ws = _doc.GetWorksetId(id); }
                catch { continue; }

                if (ws != null && picked.Contains(ws.IntegerValue))
                    return true;
            }
            return false;
        }

        public void RevitChanged(RevitChangeArgs t)
        {
            // Only acts when the callback reports Returned.
            if (t == null || !t.Returned)
                return;

            // A table reread without the scan flag; the tree is rebuilt only if an open state
            // flipped.
            string note = Reconcile(false);
            Settle();
            if (note != null)
                Toast(note, 5);
        }

        // ---------------------------------------------------------- actions

        private void Scan()
        {
            // A manual refresh always reads with the scan flag, rebuilds the tree and brings the
            // owner window forward.
            string note = Reconcile(true);
            _openChanged = false;
            RefreshTree();
            WindowActivator.Activate(OwnerWindow);

            // Without a change note, the WorksTableReadFailed string is shown for 2.5 seconds; a
            // note is shown for 5.
            Toast(note ?? Strings.WorksTableReadFailed, note == null ? 2.5 : 5);
        }

        /// <summary>
        /// Reads the worksets from the model as they now stand, picks the move target again and
        /// refreshes everything derived from the list.
        /// </summary>
        /// <returns>What the change removed, brought back or did to the target, for the toast --- null when nothing did.</returns>
        private string Reconcile(bool wsRelated)
        {
            // Filled through ref by Resolve with the id of the workset to keep as target.
            int chosen = 0;
            _isWorkshared = WorksetService.IsWorkshared(_doc);
            // Captured before the reread so the resolver and the lost-target note can still use
            // the old target's id and name.
            WorksetItem previous = _moveTarget;

            List<string> pulled, kept;
            // Both scopes close before target resolution, so everything after works on the
            // finished list.
            using (Focus.Update())
            using (_targetList.Rebuilding(_moveTarget))
            {
                pulled = ReadTableFromModel(wsRelated, out kept);
            }

            string targetNote = null;
            // Resolve gets whether a target existed, its id (0 when none) and the ids now listed.
            ChoiceOutcome outcome = _targetChoice.Resolve(
                previous != null,
                previous != null ? previous.Id.IntegerValue : 0,
                Items.Select(i => i.Id.IntegerValue),
                ref chosen);
            switch (outcome)
            {
                case ChoiceOutcome.Kept:
                case ChoiceOutcome.Returned:
                    // First rather than FirstOrDefault: for Kept and Returned the chosen id is
                    // expected among Items. Example: target id 77 still listed, so Kept selects
                    // that row again and no note is made.
                    _moveTarget = Items.First(i => i.Id.IntegerValue == chosen);
                    if (outcome == ChoiceOutcome.Returned)
                        targetNote = NameFormatter.TargetReturned(_moveTarget.Name);
                    break;
                case ChoiceOutcome.Lost:
                    // Falls back to the active workset, then to the first row, then to null when
                    // Items is empty; the note names both the old and the replacement target.
                    _moveTarget = Items.FirstOrDefault(i => i.IsActive) ?? Items.FirstOrDefault();
                    targetNote = NameFormatter.TargetReplaced(previous.Name, _moveTarget != null ? _moveTarget.Name : null);
                    break;
                default:
                    // Any other outcome picks the same fallback without a note.
                    _moveTarget = Items.FirstOrDefault(i => i.IsActive) ?? Items.FirstOrDefault();
                    break;
            }

            // The field was assigned directly, bypassing the setter, so its notifications are
            // raised here.
            Notify(nameof(MoveTarget));
            Notify(nameof(CanMove));
            Focus.Trim();

            // The note combines removed names, returned names and the target note; Reconcile
            // returns it for the caller's toast.
            string note = LineJoiner.Join(new[]
            {
                NameFormatter.Removed(pulled),
                NameFormatter.Returned(kept),
                targetNote,
            });
            Notify(nameof(IsWorkshared));
            Notify(nameof(IsNotWorkshared));
            Notify(nameof(HasNamesToCreate));
            Notify(nameof(RenamedCount));
            Notify(nameof(HasRenames));
            Notify(nameof(RenameButtonText));
            Notify(nameof(VisibilityChanged));
            // The selection count and the move source are recomputed last, after the target and
            // the list are settled.
            SelectionPicked();
            UpdateSource();
            return note;
        }

        /// <summary>
        /// Updates <see cref="Items"/> with what the model holds now, in alphabetical order, keeping each
        /// row's editable buffer where the workset it was read from survived.
        /// </summary>
        /// <returns>The names that left the model since the last read.</returns>
        private List<string> ReadTableFromModel(bool includingRemoved, out List<string> kept)
        {
            // Names of parked rows that came back, reported to the caller.
            kept = new List<string>();

            // Without worksharing the scan is empty, so every existing row is removed by the pass
            // below.
            var scan = _isWorkshared ? WorksetService.Scan(_doc, includingRemoved) : new List<WorksetInfo>();

            // Existing rows by id, so a surviving workset keeps its row object and its edit
            // buffer.
            var old = new Dictionary<int, WorksetItem>();
            foreach (var item in Items)
                old[item.Id.IntegerValue] = item;

            var seen = new HashSet<int>();
            // Set when any surviving row's name changed; new rows are inserted in order, so only
            // renames need a full re-sort.
            bool titlesOrder = false;

            foreach (var row in scan)
            {
                int id = row.Id.IntegerValue;
                seen.Add(id);

                // Built the same way as VisibilityKey.
                string key = id.ToString();

                WorksetItem job;
                if (old.TryGetValue(id, out job))
                {
                    // Judged before the row is written: the read overwrites the setting with the model's own.
                    bool dismissed = _visibilityBaseline.Contains(key) != job.VisibleInNewViews;
                    RecordVisibility(key, row.VisibleInNewViews);

                    var oldName = job.Name;
                    var wasOpen = job.IsOpen;
                    // Apply receives whether the row's checkbox differed from the baseline before
                    // the reread.
                    job.Apply(row, dismissed);
                    if (!string.Equals(oldName, job.Name, StringComparison.Ordinal))
                        titlesOrder = true;
                    if (wasOpen != job.IsOpen)
                        _openChanged = true;
                    // Counts elements only when the scan did not, the workset is open, and the row
                    // was never counted (ElementCount below zero) or was closed before this read.
                    // Example: a workset that was closed and is now open is counted again.
                    if (!row.Counted && row.IsOpen
                        && (job.ElementCount < 0 || !wasOpen))
                    {
                        job.SetElementCount(WorksetService.Count(_doc, row.Id));
                    }
                }
                else
                {
                    WorksetItem born = null;
                    // Reuse needs the same id and the same name; a returning id under another name
                    // gets a new row.
                    if (_removed.TryGet(id, ref born) && string.Equals(born.Name, row.Name, StringComparison.Ordinal))
                    {
                        // A workset that was removed and came back: the old row is reused.
                        bool dismissed = _visibilityBaseline.Contains(key) != born.VisibleInNewViews;
                        RecordVisibility(key, row.VisibleInNewViews);

                        born.Apply(row, dismissed);
                        if (!row.Counted)
                            born.SetElementCount(WorksetService.Count(_doc, row.Id));

                        born.PropertyChanged += OnItemPropertyChanged;
                        // Inserted at its sorted slot, which keeps Items alphabetical without
                        // re-sorting.
                        Items.Insert(InsertionPoint(born.Name), born);
                        kept.Add(born.Name);
                    }
                    else
                    {
                        // A workset never seen before gets a fresh row and a fresh baseline entry.
                        RecordVisibility(key, row.VisibleInNewViews);

                        var item = new WorksetItem(row);
                        if (!row.Counted)
                            item.SetElementCount(WorksetService.Count(_doc, row.Id));
                        item.PropertyChanged += OnItemPropertyChanged;
                        Items.Insert(InsertionPoint(item.Name), item);
                    }
                }
            }

            var pulled = new List<string>();
            // Iterates over a copy because rows are removed from Items inside the loop.
            foreach (var item in Items.ToList())
            {
                if (!seen.Contains(item.Id.IntegerValue))
                {
                    // Detached so a parked row no longer raises this view model's properties.
                    item.PropertyChanged -= OnItemPropertyChanged;
                    Items.Remove(item);

                    // Remembered rather than dropped: an undone delete brings the workset back with its id.
                    _removed.Remember(item.Id.IntegerValue, item);
                    pulled.Add(item.Name);
                }
            }

            if (titlesOrder)
            {
                OrderByTitle();
                // The view is refreshed only when a search filter is active.
                if (!string.IsNullOrWhiteSpace(_searchText))
                    ItemsView.Refresh();
            }

            return pulled;
        }

        private void Settle()
        {
            // Does nothing unless a reread saw an open state flip.
            if (!_openChanged)
                return;

            _openChanged = false;
            RefreshTree();
        }

        /// <summary>
        /// The dialog's memory of each workset's <c>New views</c> setting --- what the grid shows and a click
        /// has to differ from.
        /// </summary>
        private void RecordVisibility(string key, bool visible)
        {
            if (visible)
                _visibilityBaseline.Add(key);
            else
                _visibilityBaseline.Remove(key);
        }

        private static int CompareTitles(string a, string b)
        {
            // Culture-aware and case-insensitive, with null names compared as empty strings.
            return StringComparer.CurrentCultureIgnoreCase.Compare(a ?? string.Empty, b ?? string.Empty);
        }

        /// <summary>
        /// The slot a workset with this title belongs in, with everything already in one in front of it.
        /// </summary>
        private int InsertionPoint(string name)
        {
            // Walks past every row whose title sorts at or before the new one, so an equal title
            // goes after the existing rows. Example: rows "A", "C" and new "B" give slot 1. The
            // result holds only while Items is already sorted.
            int at = 0;
            while (at < Items.Count && CompareTitles(Items[at].Name, name) <= 0)
                at++;
            return at;
        }

        private void OrderByTitle()
        {
            // OrderBy is stable, so rows with equal titles keep their relative order.
            var ordered = Items.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            for (int i = 0; i < ordered.Count; i++)
            {
                // Move keeps the same row objects in Items instead of clearing and refilling it.
                // Example: rows "B", "A" move "A" from 1 to 0, after which "B" is already at 1.
                int from = Items.IndexOf(ordered[i]);
                if (from != i)
                    Items.Move(from, i);
            }
        }

        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Each row property maps to the view-model properties derived from it.
            if (e.PropertyName == nameof(WorksetItem.IsRenamed))
            {
                Notify(nameof(RenamedCount));
                Notify(nameof(HasRenames));
                Notify(nameof(RenameButtonText));
            }
            else if (e.PropertyName == nameof(WorksetItem.VisibleInNewViews))
            {
                Notify(nameof(VisibilityChanged));
            }
            else if (e.PropertyName == nameof(WorksetItem.IsMoveTarget))
            {
                // Only the current target's IsMoveTarget change reaches the planner.
                if (ReferenceEquals(sender, _moveTarget))
                    NotifyTargetProblem();
            }

            // Every row change passes through the focus scope and makes the commands requery.
            Focus.Notice();
            CommandManager.InvalidateRequerySuggested();
        }

        // ---------------------------------------------------------- categories

        private string _categoriesNote = string.Empty;
        /// <summary>Shown while no categories are picked, so the empty list says why it is empty.</summary>
        public string CategoriesNote
        {
            get { return _categoriesNote; }
            // Raises on every assignment, with no equality check.
            private set { _categoriesNote = value; Notify(nameof(CategoriesNote)); }
        }

        /// <summary>The categories the user had ticked before the list was last rebuilt.</summary>
        private HashSet<long> CheckedCategoryIds()
        {
            // Ids are turned into long values by ElementIdConverter, matching how _keptChecks and
            // ScanCategories compare them.
            return new HashSet<long>(Categories.Where(c => c.IsChecked).Select(c => ElementIdConverter.Value(c.Bucket.CategoryId)));
        }

        /// <summary>
        /// Rebuilds the category tree when it is shown; otherwise clears it and keeps the ticks for later.
        /// </summary>
        private void RefreshTree()
        {
            // A tree that was never built is left alone, and any earlier ticks stay in
            // _keptChecks.
            if (Categories.Count == 0)
                return;

            var kept = CheckedCategoryIds();
            if (IsByCategories)
            {
                ScanCategories(kept);
                // After a rebuild the checked counts may differ, so MoveCount is recomputed.
                UpdateSource();
            }
            else
            {
                // While hidden, the tree is dropped and its ticks are kept for the next switch to
                // category mode.
                _keptChecks = kept;
                Categories.Clear();
                _buckets = null;
                CategoriesNote = string.Empty;
            }
        }

        private void ScanCategories(HashSet<long> keepChecks = null)
        {
            IsScanning = true;
            try
            {
                int visible, total;
                // The visible and total counts feed the status note together with the names of
                // closed worksets.
                _buckets = CategoryBucketer.Scan(_doc, out visible, out total);

                var names = Items.Where(i => !i.IsOpen).Select(i => i.Name).ToList();
                CategoriesNote = MessageFormatter.StatusOfCategories(visible, total, names);

                // The list is rebuilt from new CategoryItem objects each time.
                Categories.Clear();
                foreach (var b in _buckets)
                {
                    var ci = new CategoryItem(b);
                    // Ticks are restored by category id, so a category that no longer exists
                    // simply drops its tick.
                    if (keepChecks != null && keepChecks.Contains(ElementIdConverter.Value(b.CategoryId)))
                        ci.IsChecked = true;
                    ci.PropertyChanged += OnCategoryPropertyChanged;
                    Categories.Add(ci);
                }
                // The kept ticks are consumed once the tree is built.
                _keptChecks = null;
            }
            catch
            {
            }
            finally
            {
                // IsScanning is reset whether the scan finished or threw; an exception leaves the
                // tree as far as it got.
                IsScanning = false;
            }
        }

        private void OnCategoryPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CategoryItem.IsChecked))
                UpdateSource();
        }

        private void OnViewActivated(UIApplication app)
        {
            // Same steps as the Source setter: build the tree if needed, then recount.
            if (_source == SourceKind.Categories && Categories.Count == 0)
                ScanCategories(_keptChecks);

            SelectionPicked();
            UpdateSource();
        }

        private void AddSelection()
        {
            // Opens the picker with no prompt text and no selection filter.
            var result = ModelPicker.Pick(OwnerWindow, _uidoc, (string)null, (ISelectionFilter)null);

            // An error goes to a dialog, and the move counts are left as they were.
            if (!string.IsNullOrEmpty(result.Error))
            {
                TelretiaDialog.Message(OwnerWindow, Strings.WorksAddSelectionFailed + Environment.NewLine + Environment.NewLine + result.Error, DialogTitle);
                return;
            }

            SelectionPicked();
            UpdateSource();

            // A toast appears only when the formatter returns a message.
            string message = MessageFormatter.DescribeAdded(result.Added, result.Removed, result.Total);
            if (message != null)
                Toast(message);
        }

        /// <summary>
        /// Checks or clears the whole tree in place.
        /// </summary>
        private void SetAllCategories(bool value)
        {
            // Each tick change already runs UpdateSource through the category handler; the final
            // call also covers an empty tree.
            foreach (var c in Categories)
                c.IsChecked = value;

            UpdateSource();
        }

        /// <summary>Reads how many elements are selected now; true when that differs from the last read.</summary>
        private bool SelectionPicked()
        {
            // A selection that cannot be read counts as zero elements.
            int count = 0;
            try
            {
                if (_uidoc != null)
                    count = _uidoc.Selection.GetElementIds().Count;
            }
            catch
            {
            }

            // Returns whether the count changed; the callers here ignore the result and use the
            // updated count.
            if (count == _selectionCount)
                return false;

            _selectionCount = count;
            return true;
        }

        private int _selectionCount;

        /// <summary>
        /// Recomputes what the move would do, from whatever is selected now or whatever is checked.
        /// </summary>
        private void UpdateSource()
        {
            // Selection mode uses the count cached by SelectionPicked, so callers reread it first.
            if (_source == SourceKind.Selection)
            {
                MoveCount = _selectionCount;
                SelectionNote = _selectionCount == 0 ? Strings.WorksNoSelection : null;
            }
            else
            {
                // Category mode sums the Count of every checked category.
                MoveCount = Categories.Where(c => c.IsChecked).Sum(c => c.Count);
                SelectionNote = null;
            }

            // Each recount tells the planner and requeries the command buttons.
            NotifyTargetProblem();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Passes what the move would do to <see cref="MovePlanner"/>.
        /// </summary>
        private void NotifyTargetProblem()
        {
            // Flags are ORed over checked, non-empty categories; selection mode sends no flags.
            MoveFlags fate = MoveFlags.None;
            if (_source == SourceKind.Categories)
            {
                foreach (var c in Categories.Where(c => c.IsChecked && c.Count > 0))
                    fate |= MovePlanner.Which(ElementIdConverter.Value(c.Bucket.CategoryId));
            }

            Move.Placement(_source == SourceKind.Categories, MoveCount, _moveTarget?.Name, fate);
        }

        private void CreateNamedWorksets()
        {
            // Materialized so the names are parsed once for this call.
            var names = ParsedNames.ToList();
            if (names.Count == 0)
                return;

            var result = WorksetService.CreateWorksets(_doc, names);

            // The text is cleared after the call whatever the result; failures are reported
            // through SayWhatHappened.
            NewNames = string.Empty;
            // The reread's note is discarded here; the toast reports the creation result instead.
            Reconcile(false);

            SayWhatHappened(result, Strings.WorksCreated + result.Done);
        }

        private void ApplyRenames()
        {
            // Snapshot taken before renaming, since the reread afterwards updates the rows.
            var changed = Items.Where(i => i.IsRenamed).ToList();
            if (changed.Count == 0)
                return;

            var result = new OperationResult();
            foreach (var ws in changed)
            {
                // Each workset is renamed by its own call with the trimmed edit text, and the
                // counts and failures are summed into one result.
                var single = WorksetService.RenameWorkset(_doc, ws.Id, ws.EditName.Trim());
                result.Done += single.Done;
                result.Failures.AddRange(single.Failures);
            }

            Reconcile(false);

            SayWhatHappened(result, Strings.WorksRenamed + result.Done);
        }

        private void ApplyVisibility()
        {
            // Only rows whose checkbox differs from the baseline are sent, as pairs of workset id
            // and new setting.
            var changed = Items
                .Where(i => _visibilityBaseline.Contains(VisibilityKey(i)) != i.VisibleInNewViews)
                .Select(i => new KeyValuePair<WorksetId, bool>(i.Id, i.VisibleInNewViews))
                .ToList();
            if (changed.Count == 0)
                return;

            var result = WorksetService.SetDefaultVisibility(_doc, changed);

            Reconcile(false);

            SayWhatHappened(result, Strings.WorksVisibilityApplied + result.Done);
        }

        private void SetActive(WorksetItem ws)
        {
            if (ws == null)
                return;

            // The reread after the call refreshes each row's IsActive flag.
            var result = WorksetService.SetActive(_doc, ws.Id);

            Reconcile(false);

            SayWhatHappened(result, Strings.WorksMadeActive + ws.Name);
        }

        private void Delete(WorksetItem ws)
        {
            if (ws == null)
                return;

            WorksetItem ds;
            // A non-null block message stops the delete before anything is read from the model;
            // the out value supplies the second workset used below.
            var block = ItemFocusScope.Block(Items, ws, out ds);
            if (block != null)
            {
                TelretiaDialog.Message(OwnerWindow, block, DialogTitle);
                return;
            }

            bool wasOpen, wasOwned;
            string borrowedBy;
            // Reads the workset's open state, whether it is owned, and who borrowed it.
            WorksetService.Describe(_doc, ws.Id, out wasOpen, out wasOwned, out borrowedBy);

            // The policy either refuses, plans to take the workset, or lets the delete go on
            // without taking it.
            var plan = DeletePolicy.Plan(ws.Name, wasOpen, wasOwned, borrowedBy);
            if (plan.Step == DecisionStep.Refuse)
            {
                TelretiaDialog.Message(OwnerWindow, plan.Refusal, DialogTitle);
                return;
            }

            bool willBorrow = plan.Step == DecisionStep.Take;

            // Without taking it first, the workset must already pass IsMine, or the delete stops
            // with the current holder's name.
            if (!willBorrow && !WorksetService.IsMine(_doc, ws.Id, ds.Id))
            {
                TelretiaDialog.Message(OwnerWindow, MessageFormatter.NotOwned(ws.Name, WorksetService.Held(_doc, ws.Id)),
                    DialogTitle);
                return;
            }

            // The confirmation gains the take suffix only when the workset will be taken before
            // deleting.
            if (!TelretiaDialog.Confirm(OwnerWindow,
                    Strings.WorksEmptyDeleteConfirm + ws.Name + Strings.Dot
                    + (willBorrow ? MessageFormatter.DeleteWillTake + Strings.WorksDeleteTakeSuffix : string.Empty)
                    + Strings.WorksAfterDelete + ds.Name + Strings.Dot,
                    DialogTitle))
            {
                return;
            }

            if (willBorrow)
            {
                // The toast lasts five seconds longer than the policy's patience, so it stays up
                // while WaitForOpening runs.
                Toast(Strings.WorksOpeningBeforeDelete + ws.Name + Strings.WorksNoUndo, DeletePolicy.Patience.TotalSeconds + 5.0);

                // Returns a failure message, or null when the workset is open for us.
                var failure = WorksetService.WaitForOpening(_doc, ws.Id, ws.Name);
                if (failure != null)
                {
                    // Each failure path hides the waiting toast and rereads the table before
                    // showing its dialog.
                    HideToast();
                    Reconcile(false);
                    TelretiaDialog.Message(OwnerWindow, failure, DialogTitle);
                    return;
                }

                // Ownership is checked again after the wait, since taking the workset may not have
                // succeeded.
                if (!WorksetService.IsMine(_doc, ws.Id, ds.Id))
                {
                    HideToast();
                    Reconcile(false);
                    TelretiaDialog.Message(OwnerWindow, MessageFormatter.NotTaken(ws.Name, WorksetService.Held(_doc, ws.Id)),
                        DialogTitle);
                    return;
                }
            }

            var result = WorksetService.MoveAndDelete(_doc, ws.Id, ds.Id);

            // Rereads with the scan flag, so the deleted workset's row is parked and reported.
            Reconcile(true);

            // The message depends on whether any elements were moved before deletion.
            SayWhatHappened(result, result.Done > 0
                ? Strings.WorksDeleted + ds.Name + Strings.WorksElements
                : Strings.WorksDeletedEmpty + ws.Name + Strings.WorksNoUndo);
        }

        /// <summary>
        /// Moves the selected elements, or every element of the checked categories, into the target workset.
        /// </summary>
        private void Move_Items()
        {
            // Uses the reported target from _targetList.
            if (MoveTarget == null)
                return;

            List<ElementId> ids;
            string summary;
            if (_source == SourceKind.Selection)
            {
                // A selection that cannot be read counts as empty, and the method then stops
                // below.
                try { ids = _uidoc.Selection.GetElementIds().ToList(); }
                catch { ids = new List<ElementId>(); }
                summary = Strings.WorksFiltered + ids.Count;
            }
            else
            {
                var checkedBuckets = Categories.Where(c => c.IsChecked).ToList();
                // Element ids come from the buckets built at the last category scan, not from a
                // fresh read.
                ids = checkedBuckets.SelectMany(c => c.Bucket.Elements).ToList();
                int buckets = checkedBuckets.Count();
                summary = Strings.WorksAll + ids.Count + Strings.WorksFromCategories + buckets;
            }

            // Nothing to move means no confirmation is shown.
            if (ids.Count == 0)
                return;

            if (!TelretiaDialog.Confirm(OwnerWindow,
                    Strings.WorksMoveConfirm + MoveTarget.Name + Strings.WorksMoveAction + summary + Strings.WorksMoveQuestion,
                    DialogTitle))
            {
                return;
            }

            // The target's name is kept before the move, since the reread can replace or rename
            // the target.
            string targetName = MoveTarget.Name;

            var result = WorksetService.MoveTo(_doc, ids, MoveTarget.Id);

            // After the move, category counts have changed, so category mode rescans the tree and
            // drops ticks.
            Reconcile(true);
            if (_source == SourceKind.Categories)
                ScanCategories();

            SayWhatHappened(result, MessageFormatter.MoveDone(result.Done, result.Already, targetName));
        }

        /// <summary>
        /// What a command answers with: a toast reporting the work done, or a dialog when something went
        /// wrong that the user needs to see.
        /// </summary>
        private void SayWhatHappened(OperationResult result, string done)
        {
            // Refusal returns null when nothing failed; then only the toast is shown.
            string failure = MessageFormatter.Refusal(done, result);
            if (failure == null)
            {
                Toast(done);
                return;
            }

            TelretiaDialog.Message(OwnerWindow, failure, DialogTitle);
        }

        private void OnToastTick(object sender, EventArgs e)
        {
            // Hides the toast and stops the timer, so each toast ticks once.
            ToastVisible = false;
            _toastTimer.Stop();
        }

        // ---------------------------------------------------------- INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        private void Notify([CallerMemberName] string name = null)
        {
            // Raises for the given name, which CallerMemberName fills in when the caller passes
            // none.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // Equal values raise nothing, and the false result lets setters skip their dependent
            // notifications.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            Notify(name);
            return true;
        }
    }
}
