/*
 * Backs a WPF dialog that lists the Revit document's links as rows, filters them by load status
 * and search text, and runs unload, reload, repath, add and delete actions on checked rows or on a
 * single row. Rows are merged into Items by ApplyMany from LinkManager2.CollectLinks, keyed by the
 * link type id as a long, and a stash of removed rows is passed to every merge so returning links
 * come back as Restored rather than Created. A LinkStatusCache watches the rows' files on disk and
 * calls back into UpdateFilePresence. Model and Revit notifications re-read either every link or
 * only the present rows. Actions edit the document, then reload through ApplyPresent and report
 * through the newest-first log, a timed toast or a message dialog, with outcomes of quiet reloads
 * held in _backUnsaid and put in front of the next report.
 */
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using a;
using B;
using AlraDex.Core.RevitServer;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.LinkManager.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace App.Caching
{
    public partial class LinkManagerViewModel : INotifyPropertyChanged, IWatchesModel, IFollowsRevit
    {
        /// <summary>
        /// Used for posting the worksets command and showing a link instance; it may be null, which
        /// also leaves _doc null.
        /// </summary>
        private readonly UIDocument _uidoc;
        /// <summary>
        /// Null when no UIDocument was given; ModelChanged, RefreshModelRows and ApplyPresent check
        /// for that before reading links.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Disk state of each row's file, keyed by type id and path; built with OurFilePaths as its
        /// path source and UpdateFilePresence as its change callback.
        /// </summary>
        private readonly LinkStatusCache _files;

        /// <summary>
        /// Read by Filter together with _searchText; changing it through SelectedStatus re-runs the
        /// view.
        /// </summary>
        private LoadFilter _selectedStatus;
        /// <summary>
        /// Number of rows that pass the filter, counted by enumerating ItemsView, because the
        /// filter raises no Items notifications.
        /// </summary>
        private int _visibleCount;
        /// <summary>
        /// Counts checked rows among the shown ones only; checked rows hidden by the filter are
        /// left out.
        /// </summary>
        private int _selectedCount;
        private bool _logVisible;
        /// <summary>
        /// Text and visibility of the floating notification; _toastTimer is created on the first
        /// toast and then reused.
        /// </summary>
        private string _toastMessage;
        private bool _toastVisible;
        private DispatcherTimer _toastTimer;

        // Outcome collected since the last visible summary, folded into the next one
        private string _backUnsaid;

        // The background scan of the folder picked for a repath; set while a scan runs
        private TaskMirror<string, HashSet<string>> _folderScan;
        /// <summary>
        /// Start folder for the next repath folder picker; it is updated only after a folder is
        /// actually picked.
        /// </summary>
        private string _lastRepathFolder = string.Empty;
        private string _searchText = string.Empty;
        /// <summary>
        /// Records rows that vanished, by type id and name; ApplyMany resolves new and restored
        /// rows against it, and TakeBackUnsaid drains what is still pending.
        /// </summary>
        private readonly NameTracker<long> _told = SelectionText.CreateJoiner();
        /// <summary>
        /// Given to every CollectionSync.Merge, so a row removed earlier can be returned in the
        /// merge's Restored list instead of being built anew.
        /// </summary>
        private readonly RowStash<long, LinkRowVm> _removed = new RowStash<long, LinkRowVm>();

        /// <summary>
        /// Builds the collections, view, options and commands, then starts the file watch and fills
        /// the rows, so the view is never shown empty before the first load.
        /// </summary>
        public LinkManagerViewModel(UIDocument uidoc)
        {
            _uidoc = uidoc;
            // With no UIDocument the document stays null, and ApplyPresent then merges an empty
            // list.
            _doc = uidoc?.Document;

            Items = new System.Collections.ObjectModel.ObservableCollection<LinkRowVm>();
            // The filter works on this default view, so Items itself always holds every link row.
            ItemsView = CollectionViewSource.GetDefaultView(Items);
            ItemsView.Filter = Filter;  // filter by the status picked in the combobox
            LogEntries = new System.Collections.ObjectModel.ObservableCollection<string>();

            // One entry per LoadFilter value, in the order the combobox shows them.
            StatusOptions = new List<ChoiceItem<LoadFilter>>
            {
                new ChoiceItem<LoadFilter>(LoadFilter.All,      StringTable.GetString11()),
                new ChoiceItem<LoadFilter>(LoadFilter.Loaded,   StringTable.GetString12()),
                new ChoiceItem<LoadFilter>(LoadFilter.Unloaded, StringTable.GetString13()),
                new ChoiceItem<LoadFilter>(LoadFilter.NotFound, StringTable.GetString14()),
                new ChoiceItem<LoadFilter>(LoadFilter.Other,    StringTable.GetString15())
            };

            RefreshCommand         = new ActionCommand(_ => Refresh(), null);
            UnloadSelectedCommand  = new ActionCommand(_ => UnloadSelected(), null);
            ReloadSelectedCommand  = new ActionCommand(_ => ReloadSelected(), null);
            // The only command with a condition of its own: it needs at least one checked shown
            // row, and ApplyFilter asks WPF to requery it after rows change.
            DeleteSelectedCommand  = new ActionCommand(_ => DeleteSelected(),
                                                       _ => SelectedCount > 0);
            AddLinkCommand         = new ActionCommand(_ => AddLinks(), null);
            RepathCommand          = new ActionCommand(_ => Repath(), null);
            SelectAllCommand       = new UiCommand(_ => SelectAll(true), null);
            SelectNoneCommand      = new UiCommand(_ => SelectAll(false), null);
            ClearFilterCommand     = new UiCommand(_ => SearchText = string.Empty, null);
            ToggleLogCommand       = new UiCommand(_ => LogVisible = !LogVisible, null);
            // Row commands get the row as parameter; the as-cast yields null for anything else,
            // and each handler returns at once on null.
            LocateCommand          = new ActionCommand(row => LocateOne(row as LinkRowVm), null);
            OpenFolderCommand      = new UiCommand(row => OpenFolderOne(row as LinkRowVm), null);
            ReloadOneCommand       = new ActionCommand(row => ReloadOne(row as LinkRowVm), null);
            UnloadOneCommand       = new ActionCommand(row => UnloadOne(row as LinkRowVm), null);
            DeleteOneCommand       = new ActionCommand(row => DeleteOne(row as LinkRowVm), null);

            // The file system is watched while the dialog is open: missing and local copies are
            // facts of disk, and the rows follow them
            _files = new LinkStatusCache(OurFilePaths, UpdateFilePresence, null, null, null);

            // The observable view is born filled: not lazily
            ApplyPresent();
        }

        /// <summary>
        /// Only re-checks the files on disk; it does not re-read the links from the model.
        /// </summary>
        public void Reload() => _files.Recheck();

        /// <summary>
        /// After each merge the rows are reordered to match the order of the model's links.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<LinkRowVm> Items { get; }

        public ICollectionView ItemsView { get; }

        // For the status combobox: the list of options
        public List<ChoiceItem<LoadFilter>> StatusOptions { get; }

        /// <summary>Service log (newest entries on top)</summary>
        public System.Collections.ObjectModel.ObservableCollection<string> LogEntries { get; }

        /// <summary>
        /// The top-level window of the shell — the dialogs open over it.
        /// </summary>
        public Window OwnerWindow { get; set; }

        // ----- selected status: ComboBox -----

        public LoadFilter SelectedStatus
        {
            // Set reports whether the value really changed, so picking the same status again does
            // not re-run the filter.
            get => _selectedStatus;
            set { if (Set(ref _selectedStatus, value)) Reapply(); }
        }

        /// <summary>
        /// The search text: the status filter alone doesn't find a file by name.
        /// </summary>
        public string SearchText
        {
            // As with the status, only a real change re-runs the filter; ClearFilterCommand sets
            // it to empty this way.
            get => _searchText;
            set { if (Set(ref _searchText, value)) Reapply(); }
        }

        // The filter: applied through CollectionView.Filter — doesn't change the data itself, only what's shown
        // — both conditions: the status combo AND the search text
        private bool Filter(object o)
        {
            // Anything that is not a link row is hidden.
            if (!(o is LinkRowVm r))
                return false;

            // The row's status category text must equal the table text for the picked status; for
            // example, with Loaded picked, a row whose category equals the Unloaded text fails the
            // first test and is hidden.
            if (_selectedStatus != LoadFilter.All)
            {
                string cat = r.StatusCategory;

                if (_selectedStatus == LoadFilter.Loaded   && cat != StringTable.GetString18()) return false;
                if (_selectedStatus == LoadFilter.Unloaded && cat != StringTable.GetString19()) return false;
                if (_selectedStatus == LoadFilter.NotFound && cat != StringTable.GetString20()) return false;
                if (_selectedStatus == LoadFilter.Other    && cat != StringTable.GetString21()) return false;
            }

            // Whitespace-only text is no filter; otherwise the trimmed text must occur anywhere in
            // the row's SearchBlob, ignoring case, so "  arch " matches a blob that contains
            // "ARCH".
            if (!string.IsNullOrWhiteSpace(_searchText) &&
                r.SearchBlob.IndexOf(_searchText.Trim(), StringComparison.OrdinalIgnoreCase) < 0)
                return false;

            // Both checks passed: the status condition AND the search condition.
            return true;
        }

        // ----- bound summaries -----

        public int TotalCount => Items.Count;

        // Shown rows after the filter — updated in Reapply and ApplyFilter (the filter doesn't raise Items notifications)
        public int VisibleCount
        {
            get => _visibleCount;
            // Also raises the property named by the table entry, so the count summary bound to it
            // is read again.
            private set { if (Set(ref _visibleCount, value)) Raise(StringTable.GetString23()); }
        }

        /// <summary>
        /// Label, visible count, separator, total; for example 3 shown out of 7 rows gives the
        /// label, 3, the separator and 7.
        /// </summary>
        public string CountSummary => StringTable.GetString24() + VisibleCount + StringTable.GetString25() + TotalCount;

        // updated in RecalcSelection
        public int SelectedCount
        {
            get => _selectedCount;
            // Two further notifications follow a change, so the properties derived from the count
            // are read again.
            private set { if (Set(ref _selectedCount, value)) { Raise(StringTable.GetString27()); Raise(StringTable.GetString28()); } }
        }

        /// <summary>
        /// Reads the field, so it follows the shown-and-checked count, not every checked row.
        /// </summary>
        public bool HasSelection => _selectedCount > 0;

        /// <summary>
        /// The delete button's label with the checked count appended, such as the label followed by
        /// 2.
        /// </summary>
        public string DeleteButtonText => StringTable.GetString29() + _selectedCount;

        // ----- empty states of the list: the document has no links at all / the filter has found nothing -----

        public bool IsNoItemsAtAll => Items.Count == 0;

        /// <summary>
        /// Rows exist but the filter hides them all; for example 5 rows with a search that matches
        /// none gives true while IsNoItemsAtAll stays false.
        /// </summary>
        public bool IsFilterEmpty => Items.Count > 0 && VisibleCount == 0;

        // ----- service log -----

        public bool LogVisible
        {
            // Toggled by ToggleLogCommand.
            get => _logVisible;
            set => Set(ref _logVisible, value);
        }

        private void Log(string entry)
        {
            // Newest entry goes first, prefixed with the time in the table's format and a
            // separator.
            LogEntries.Insert(0, DateTime.Now.ToString(StringTable.GetString31()) + StringTable.GetString32() + entry);
            // Trims from the end, where the oldest entries are, so the log holds at most 500; the
            // 501st entry drops the oldest one.
            while (LogEntries.Count > 500)
                LogEntries.RemoveAt(LogEntries.Count - 1);
        }

        // ----- toast (floating notification) -----

        public string ToastMessage
        {
            get => _toastMessage;
            private set => Set(ref _toastMessage, value);
        }

        public bool ToastVisible
        {
            get => _toastVisible;
            private set => Set(ref _toastVisible, value);
        }

        /// <summary>
        /// Shows the toast and hides it after [seconds] (calling again resets the timer)
        /// </summary>
        private void Toast(string message, double seconds = 2.2)
        {
            // Text is set before visibility so the toast never shows the previous message.
            ToastMessage = message;
            ToastVisible = true;
            // The timer is created once; its tick hides the toast and stops itself, so each start
            // gives one hide.
            if (_toastTimer == null)
            {
                _toastTimer = new DispatcherTimer();
                _toastTimer.Tick += (_, __) =>
                {
                    ToastVisible = false;
                    _toastTimer.Stop();
                };
            }

            // Stopping before starting resets the countdown: a second toast 1 second into a 2.2
            // second toast is shown for its full interval.
            _toastTimer.Stop();
            _toastTimer.Interval = TimeSpan.FromSeconds(seconds);
            _toastTimer.Start();
        }

        /// <summary>
        /// Takes the outcome collected since the last visible summary and clears the accumulator.
        /// </summary>
        private string TakeBackUnsaid()
        {
            // Joins the description of pending vanished rows with the held outcome text; callers
            // treat a null result as nothing pending.
            string taken = SelectionText.JoinParts(new[] { SelectionText.DescribeItems(_told.TakePending()), _backUnsaid });
            // Cleared so each held outcome is reported once.
            _backUnsaid = null;
            return taken;
        }

        /// <summary>
        /// A floating report, with the back-accumulated outcome first.
        /// </summary>
        private void ToastWithBack(string message)
        {
            // Held outcome goes in front of the new message.
            string back = TakeBackUnsaid();
            // When both parts are null there is nothing to show and no toast appears.
            string text = SelectionText.JoinParts(new[] { back, message });
            if (text != null)
                Toast(text, back != null ? 5d : 2.2d);
        }

        /// <summary>
        /// The same fold for a dialog.
        /// </summary>
        private string AfterDismissWithBack(string message)
        {
            string back = TakeBackUnsaid();
            // For dialogs the held outcome is put above the message, after a separator and a line
            // break.
            return back == null ? message : back + StringTable.GetString35() + Environment.NewLine + message;
        }

        // ----- commands -----

        public ICommand RefreshCommand { get; }
        public ICommand SelectAllCommand { get; }
        public ICommand SelectNoneCommand { get; }
        public ICommand ClearFilterCommand { get; }
        public ICommand UnloadSelectedCommand { get; }
        public ICommand ReloadSelectedCommand { get; }
        public ICommand DeleteSelectedCommand { get; }
        public ICommand AddLinkCommand { get; }
        public ICommand RepathCommand { get; }
        public ICommand ToggleLogCommand { get; }
        public ICommand LocateCommand { get; }
        public ICommand OpenFolderCommand { get; }
        public ICommand ReloadOneCommand { get; }
        public ICommand UnloadOneCommand { get; }
        public ICommand DeleteOneCommand { get; }

        // ----- follower contract -----

        public WatchMode WatchMode => WatchMode.Watched;

        /// <summary>
        /// Actions in this view model reload the rows themselves through ApplyPresent right after
        /// each edit.
        /// </summary>
        public bool WatchOwnEdits => false;

        /// <summary>
        /// Chooses between a full rebuild and a re-read of the present rows, depending on what the
        /// delta touches.
        /// </summary>
        public void ModelChanged(ModelDelta delta)
        {
            // Nothing can be read without a document, and a null delta carries no change.
            if (_doc == null || delta == null)
                return;

            // A whole-model change, a link flag, or any touch of a row's type, instance or the
            // links category rebuilds every row with toast on, so new and vanished links are
            // announced at once.
            if (delta.Whole || delta.Links || LinksChanged(delta))
            {
                ApplyMany(LinkManager2.CollectLinks(_doc), true);
                _files.Refresh(true);
                return;
            }

            // Only a delta without added, modified or deleted elements re-reads the present rows;
            // one with element changes that touch no link leaves the rows as they are.
            if (delta.Added.Count == 0 && delta.Modified.Count == 0 && !delta.HasDeleted)
                RefreshModelRows();
        }

        public void RevitChanged(RevitStateChange change)
        {
            // Re-reads the present rows when the change is marked Returned; other Revit state
            // changes are ignored.
            if (change != null && change.Returned)
                RefreshModelRows();
        }

        /// <summary>
        /// Whether the change touches a link type or instance of the rows, or any link at all.
        /// </summary>
        private bool LinksChanged(ModelDelta delta)
        {
            // Checks each row's type id and then every instance id, returning on the first hit;
            // the work grows with rows times instances.
            foreach (LinkRowVm row in Items)
            {
                if (delta.Contains(row.Info.TypeId)) return true;
                foreach (ElementId id in row.Info.InstanceIds)
                    if (delta.Contains(id)) return true;
            }

            // No row matched, so any element of the Revit links category in the delta still
            // counts.
            return delta.AnyOf(new[] { BuiltInCategory.OST_RvtLinks });
        }

        /// <summary>
        /// Re-reads the links of the present rows from the model; falls back to all links when a
        /// row can no longer be read.
        /// </summary>
        private void RefreshModelRows()
        {
            // With no rows there is nothing to re-read; a full load happens through ApplyPresent.
            if (_doc == null || Items.Count == 0) return;

            var infos = new List<LinkItem>(Items.Count);
            foreach (LinkRowVm vm in Items)
            {
                // RefreshLink gives null for a row it can no longer read; a single null drops the
                // partial list.
                LinkItem info = LinkManager2.RefreshLink(_doc, vm.Info);
                if (info == null)
                {
                    infos = null;
                    break;
                }

                infos.Add(info);
            }

            // The fallback reads every link, so a link that could not be refreshed is merged out
            // as removed instead of left stale.
            ApplyMany(infos ?? LinkManager2.CollectLinks(_doc), true);
            _files.Refresh(false);
        }

        /// <summary>
        /// The Refresh command: reload everything, then report the row count with any held outcome
        /// in front.
        /// </summary>
        private void Refresh()
        {
            ApplyPresent();
            ToastWithBack(StringTable.GetString36() + Items.Count);
        }

        /// <summary>
        /// Loads the present state and takes it over. [ownEdits] are links we changed ourselves.
        /// </summary>
        private void ApplyPresent(ICollection<long> ownEdits = null)
        {
            // Merges with toast off, so new and vanished rows go into _backUnsaid and ride on the
            // calling action's own report.
            ApplyMany(_doc != null ? LinkManager2.CollectLinks(_doc) : new List<LinkItem>(),
                      false, ownEdits);
            WindowHelper.Activate(OwnerWindow);
            _files.Refresh(true);
        }

        /// <summary>
        /// Adds the cached file state for the link, starting a disk check when none is known yet.
        /// </summary>
        private LinkItem WithLocal(LinkItem info) =>
            info.WithFile(_files.GetOrStartCheck(ElementIdConverter.ToLong(info.TypeId), info.Path, info.IsLocalFile,
                                                 info.Unloaded));

        /// <summary>The watched paths snapshot, by type.</summary>
        private IEnumerable<KeyValuePair<long, string>> OurFilePaths() =>
            Items.Select(r => new KeyValuePair<long, string>(
                ElementIdConverter.ToLong(r.Info.TypeId), r.Info.Path)).ToList();

        /// <summary>
        /// Reflects disk again: a copy's presence or path.
        /// </summary>
        private void UpdateFilePresence()
        {
            // Called by the file cache; applies the known disk state to each row and re-runs the
            // filter only when at least one row changed.
            bool changed = false;
            foreach (LinkRowVm row in Items)
            {
                FileStatus local = _files.GetKnownState(ElementIdConverter.ToLong(row.Info.TypeId), row.Info.Path);
                if (row.UpdateFrom(row.Info.WithFile(local)))
                    changed = true;
            }

            if (changed) ApplyFilter();
        }

        /// <summary>
        /// Merges [targets] into the rows: logging, and a toast ([toast] true) or the accumulated outcome.
        /// </summary>
        private void ApplyMany(List<LinkItem> targets, bool toast, ICollection<long> ownEdits = null)
        {
            // A null list becomes empty, which makes the merge remove every row; each target gets
            // its file state first.
            targets = (targets ?? new List<LinkItem>()).Select(WithLocal).ToList();

            bool changed = false;
            // Rows and targets are matched by type id as a long; matched rows update in place and
            // count as changed only when UpdateFrom reports a difference.
            MergeResult<LinkRowVm> marching = CollectionSync.Merge(Items, targets, null,
                row => ElementIdConverter.ToLong(row.Info.TypeId),
                info => ElementIdConverter.ToLong(info.TypeId),
                info => new LinkRowVm(info),
                (row, info) => { if (row.UpdateFrom(info)) changed = true; },
                _removed);

            // Removed rows stop notifying, and created or restored ones start, so every row in
            // Items has exactly one checkbox subscription.
            foreach (LinkRowVm vm in marching.Removed)
                vm.PropertyChanged -= OnRowPropertyChanged;
            foreach (LinkRowVm vm in marching.Created.Concat(marching.Restored))
                vm.PropertyChanged += OnRowPropertyChanged;

            var created    = marching.Created.Select(r => r.Name).ToList();
            var reappeared = marching.Restored.Select(r => r.Name).ToList();
            // Any created, restored or removed row is a structural change, which needs a recount
            // even when no kept row changed.
            if (created.Count > 0 || reappeared.Count > 0 || marching.Removed.Count > 0)
                changed = true;
            // Rows the caller removed itself, passed in ownEdits, are not reported as vanished;
            // with ownEdits null every removed row counts.
            List<LinkRowVm> vanishedRows = marching.Removed
                .Where(r => ownEdits == null || !ownEdits.Contains(ElementIdConverter.ToLong(r.Info.TypeId)))
                .ToList();
            var vanished = vanishedRows.Select(r => r.Name).ToList();
            foreach (LinkRowVm row in vanishedRows)
                _told.Record(ElementIdConverter.ToLong(row.Info.TypeId), row.Name, null);
            // Names of returning and new rows are resolved against the recorded vanished rows.
            var maybe = _told.Resolve(marching.Restored.Concat(marching.Created)
                .Select(r => new KeyValuePair<long, string>(ElementIdConverter.ToLong(r.Info.TypeId), r.Name)));

            // The rows in the order of the model's links
            var order = new Dictionary<long, int>();
            for (int i = 0; i < targets.Count; i++)
                order[ElementIdConverter.ToLong(targets[i].TypeId)] = i;
            // Rows without a position sort to the end via int.MaxValue, and OrderBy keeps their
            // relative order.
            CollectionSync.Reorder(Items,
                marching.Rows.OrderBy(row => order.TryGetValue(ElementIdConverter.ToLong(row.Info.TypeId), out int p) ? p : int.MaxValue).ToList());

            // Counts and the view are refreshed only after a real change.
            if (changed)
                ApplyFilter();

            // Created links are logged only on the toast paths, which are the model-change paths;
            // reappeared and vanished links are always logged.
            if (toast)
            {
                foreach (string n in created)
                    Log(StringTable.GetString37() + n);
            }

            foreach (string n in reappeared)
                Log(StringTable.GetString38() + n);

            string removedCaption = SelectionText.DescribeItems(vanished);
            if (removedCaption != null)
                Log(removedCaption);

            // Quiet reloads fold the resolved names into _backUnsaid for the next report instead
            // of showing a toast.
            if (!toast)
            {
                _backUnsaid = SelectionText.JoinParts(new[] { _backUnsaid, SelectionText.DescribeSelected(maybe) });
                return;
            }

            // Vanished and resolved rows are shown together for 5 seconds; nothing is shown when
            // both parts are empty.
            string summary = SelectionText.JoinParts(new[] { removedCaption, SelectionText.DescribeSelected(maybe) });
            if (summary != null)
                Toast(summary, 5d);
        }

        /// <summary>
        /// Refreshes the summaries and the view after the rows changed.
        /// </summary>
        private void ApplyFilter()
        {
            // Notifies the properties named by the table entries whose values follow the row set.
            Raise(StringTable.GetString39());
            Raise(StringTable.GetString23());
            Raise(StringTable.GetString40());
            // With no status or search set every row passes, so re-running the filter is skipped.
            if (FilterActive)
                ItemsView.Refresh();
            // The view is counted by enumeration, since the filter itself raises no notification.
            VisibleCount = ItemsView.Cast<object>().Count();

            Raise(StringTable.GetString41());
            RecalcSelection();
            // Makes WPF re-ask each command's condition, such as the delete command's need for a
            // checked row.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Whether a status or a search text is set at all.
        /// </summary>
        private bool FilterActive =>
            _selectedStatus != LoadFilter.All || !string.IsNullOrWhiteSpace(_searchText);

        /// <summary>
        /// Manual reapplication of the filter + recount of the list and checkboxes.
        /// </summary>
        private void Reapply()
        {
            // Always re-runs the filter, because the status or search that changed is what the
            // filter reads.
            ItemsView.Refresh();         // re-run of the filter
            VisibleCount = ItemsView.Cast<object>().Count();
            Raise(StringTable.GetString41());
            RecalcSelection();
        }

        private void OnRowPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the row property named by the table entry triggers a recount; other row changes
            // are ignored here.
            if (e.PropertyName == StringTable.GetString42())
                RecalcSelection();
        }

        private void RecalcSelection()
        {
            // Counts checked rows among the shown ones only.
            SelectedCount = SelectedRows().Count;
        }

        private void SelectAll(bool value)
        {
            // Acts on shown rows only, taking a snapshot first; each change fires
            // OnRowPropertyChanged, and a final recount follows.
            foreach (LinkRowVm vm in ItemsView.Cast<LinkRowVm>().ToList())
                vm.IsChecked = value;

            RecalcSelection();
        }

        /// <summary>
        /// The checked rows among the shown ones.
        /// </summary>
        private List<LinkRowVm> SelectedRows()
        {
            // Enumerates the view, so checked rows the filter hides are not acted on.
            return ReportFormatter.WhereChecked(ItemsView.Cast<LinkRowVm>(), r => r.IsChecked);
        }

        /// <summary>
        /// The checked rows hidden by the filter.
        /// </summary>
        private int HiddenCheckedCount()
        {
            // Checked rows in Items that are not in the view; the delete confirmation mentions
            // them even though they are not deleted.
            return ReportFormatter.CountExcluding(Items, ItemsView.Cast<LinkRowVm>(), r => r.IsChecked);
        }

        /// <summary>
        /// Asks before unloading, depending on how the document is shared. Returns null when cancelled,
        /// otherwise whether the unload goes ahead for all users.
        /// </summary>
        private bool? ConfirmUnload(int n, bool asking)
        {
            // The prompt text is built from the count and the sharing mode before any dialog is
            // chosen.
            CacheMode mode = LinkManager2.GetSharingMode(_doc);
            string one = ReportFormatter.DescribeCopies(n, mode);
            switch (mode)
            {
                case CacheMode.LocalCopy:
                    // In local-copy mode a call that does not ask (UnloadOne) unloads for this
                    // user only without a dialog; an asking call shows a confirm-with-remember
                    // dialog and returns its checkbox value.
                    if (!asking) return false;

                    if (!TelretiaDialog.ConfirmRemember(OwnerWindow, AfterDismissWithBack(one),
                        StringTable.GetString43(), out bool never,
                        StringTable.GetString44(), StringTable.GetString45(), StringTable.GetString46()))
                        return null;
                    return never;

                // For a central model a plain confirmation is shown; confirming means the unload
                // goes ahead for all users.
                case CacheMode.Central:
                    if (!TelretiaDialog.Confirm(OwnerWindow, AfterDismissWithBack(one), StringTable.GetString44()))
                        return null;
                    return true;

                default:
                    // Any other mode proceeds for all users without a dialog.
                    return true;
            }
        }

        // ----- unloading / reloading selected ones -----

        private void UnloadSelected()
        {
            // Only checked shown rows that allow unloading are taken; when none remain a message
            // is shown and nothing changes.
            List<LinkRowVm> rows = SelectedRows().Where(r => r.CanUnload).ToList();
            if (rows.Count == 0)
            {
                TelretiaDialog.Message(OwnerWindow, StringTable.GetString47(), StringTable.GetString44());
                return;
            }

            // The result means: null cancelled, true unload for all users, false unload for this
            // user only.
            bool? asking = ConfirmUnload(rows.Count, true);
            if (asking == null) return;

            // The element resolver is made only for the all-users case; otherwise a null resolver
            // is passed on.
            var b = asking == true ? new ElementResolver(_doc) : null;
            var notFound = new List<string>();
            var invalid = new List<string>();
            int unloaded = 0;
            foreach (LinkRowVm vm in rows)
            {
                // A non-null result makes the row invalid: it is listed and logged, and the unload
                // is not tried.
                string bad = LinkManager2.ResolveLinkName(b, vm.Info);
                if (bad != null)
                {
                    invalid.Add(ReportFormatter.JoinPair(vm.Name, bad));
                    Log(StringTable.GetString48() + vm.Name + StringTable.GetString49() + bad);
                    continue;
                }

                // Failures are kept with the error text; invalid and failed rows are counted
                // together in the toast.
                if (LinkManager2.UnloadLink(_doc, vm.Info.TypeId, asking == true, out string err))
                {
                    unloaded++;
                    Log(StringTable.GetString50() + vm.Name);
                }
                else
                {
                    notFound.Add(vm.Name + StringTable.GetString51() + err);
                    Log(StringTable.GetString52() + vm.Name + StringTable.GetString49() + err);
                }
            }

            // Reloads once after the loop instead of per row.
            ApplyPresent();
            bool used = asking != true;
            ToastWithBack(ReportFormatter.CountLabel(unloaded, notFound.Count + invalid.Count, used));
            // A dialog lists failures only when the description has something to say.
            string x = ReportFormatter.DescribeChanges(StringTable.GetString53(), notFound, invalid);
            if (x != null)
                TelretiaDialog.Message(OwnerWindow, x, StringTable.GetString44());
        }

        /// <summary>
        /// Re-loads everything selected from the paths they already know.
        /// </summary>
        private void ReloadSelected()
        {
            // All checked shown rows are taken, without a per-row capability filter.
            List<LinkRowVm> rows = SelectedRows();
            if (rows.Count == 0)
            {
                TelretiaDialog.Message(OwnerWindow, StringTable.GetString54(), StringTable.GetString44());
                return;
            }

            var resolver = new ElementResolver(_doc);
            var notFound = new List<string>();
            var invalid = new List<string>();
            int reloaded = 0;

            foreach (LinkRowVm vm in rows)
            {
                // Rows unloaded locally skip the name check, as FindBadPath returns null for them.
                string bad = FindBadPath(resolver, vm);
                if (bad != null)
                {
                    invalid.Add(ReportFormatter.JoinPair(vm.Name, bad));
                    Log(StringTable.GetString55() + vm.Name + StringTable.GetString49() + bad);
                    continue;
                }

                if (LinkManager2.ReloadLink(_doc, vm.Info.TypeId, out string err, out bool foundCopy))
                {
                    reloaded++;
                    Log(StringTable.GetString56() + vm.Name);
                }
                else
                {
                    notFound.Add(vm.Name + StringTable.GetString51() + err);
                    Log(StringTable.GetString57() + vm.Name + StringTable.GetString49() + err);
                    // Even on failure, a copy that was found is stored in the file cache, so the
                    // row's disk state follows it.
                    if (foundCopy)
                        RememberFileState(vm);
                }
            }

            ApplyPresent();
            // For example, with 4 rows, 1 invalid and 1 failing, reloaded is 2 and the toast adds
            // the failure part with 2.
            int failed = notFound.Count + invalid.Count;
            ToastWithBack(StringTable.GetString58() + reloaded
                          + (failed > 0 ? StringTable.GetString60() + failed : StringTable.GetString59()));
            string one = ReportFormatter.DescribeChanges(StringTable.GetString61(), notFound, invalid);
            if (one != null)
                TelretiaDialog.Message(OwnerWindow, one, StringTable.GetString44());
        }

        /// <summary>
        /// Only links not unloaded locally are checked through the resolver; a locally unloaded
        /// link always passes.
        /// </summary>
        private static string FindBadPath(ElementResolver resolver, LinkRowVm vm)
        {
            if (vm.Info.Status != LinkedFileStatus.LocallyUnloaded)
                return LinkManager2.ResolveLinkName(resolver, vm.Info);

            return null;
        }

        private void RememberFileState(LinkRowVm vm)
        {
            // Stores the row's path and local flag as known state in the file cache.
            _files.SetKnownState(ElementIdConverter.ToLong(vm.Info.TypeId), vm.Info.Path, vm.Info.IsLocalFile);
        }

        /// <summary>
        /// Unloads one link regardless of its selection — it stays in the list (status Unloaded).
        /// </summary>
        private void UnloadOne(LinkRowVm vm)
        {
            // Ignores rows that cannot be unloaded, so the command does nothing for them.
            if (vm == null || !vm.CanUnload)
                return;

            // Called with asking false, so in local-copy mode no dialog appears and the unload is
            // for this user only.
            bool? asking = ConfirmUnload(1, false);
            if (asking == null) return;

            string name = vm.Name;
            // The name check runs only for an all-users unload, as in UnloadSelected.
            string bad = asking == true ? LinkManager2.ResolveLinkName(new ElementResolver(_doc), vm.Info) : null;
            if (bad != null)
            {
                TelretiaDialog.Message(OwnerWindow, AfterDismissWithBack(StringTable.GetString62() + ReportFormatter.WrapInLabel(bad)), StringTable.GetString44());
                return;
            }

            // Rows are reloaded whether or not the unload succeeded, so the row shows the model's
            // real state.
            bool ok = LinkManager2.UnloadLink(_doc, vm.Info.TypeId, asking == true, out string err);
            ApplyPresent();
            if (ok)
            {
                Log(StringTable.GetString50() + name);
                // Different text for an unload for all users and one for this user only.
                ToastWithBack(asking == true ? StringTable.GetString64() : StringTable.GetString63());
            }
            else
            {
                TelretiaDialog.Message(OwnerWindow, AfterDismissWithBack(StringTable.GetString62() + err), StringTable.GetString44());
            }
        }

        /// <summary>
        /// Reloads one link regardless of its selection — the path is taken from the document itself.
        /// </summary>
        private void ReloadOne(LinkRowVm vm)
        {
            // Unlike UnloadOne there is no capability check; any non-null row is tried.
            if (vm == null)
                return;

            string name = vm.Name;
            string bad = FindBadPath(new ElementResolver(_doc), vm);
            if (bad != null)
            {
                TelretiaDialog.Message(OwnerWindow, AfterDismissWithBack(StringTable.GetString65() + ReportFormatter.WrapInLabel(bad)), StringTable.GetString44());
                return;
            }

            // The found copy is stored whatever the result, while ReloadSelected stores it only on
            // failure.
            bool ok = LinkManager2.ReloadLink(_doc, vm.Info.TypeId, out string err, out bool foundCopy);
            if (foundCopy)
                RememberFileState(vm);

            ApplyPresent();
            if (ok)
            {
                Log(StringTable.GetString56() + name);
                ToastWithBack(StringTable.GetString66());
            }
            else
            {
                TelretiaDialog.Message(OwnerWindow, AfterDismissWithBack(StringTable.GetString65() + err), StringTable.GetString44());
            }
        }

        // ----- repath -----

        /// <summary>
        /// One selected row is repathed on its own; otherwise the selected (or all shown) rows are
        /// looked up in a picked folder, scanned in the background.
        /// </summary>
        private void Repath()
        {
            // The request carries the folder, items and skipped names to the scan and the relink
            // that follows.
            var request = new RepathRequest { ViewModel = this };
            List<LinkRowVm> selected = SelectedRows();
            // Exactly one checked shown row takes the single-link path with its own file or server
            // picker.
            if (selected.Count == 1)
            {
                RepathOne(selected[0]);
                return;
            }

            // Only one folder scan runs at a time; a second request is refused with a toast.
            if (_folderScan != null)
            {
                ToastWithBack(StringTable.GetString67());
                return;
            }

            // Checked rows, or every shown row when none is checked.
            List<LinkRowVm> scope = selected.Count > 0 ? selected : ItemsView.Cast<LinkRowVm>().ToList();
            List<LinkRowVm> repathable = scope.Where(r => r.CanRepath).ToList();
            // Rows that cannot be repathed are kept by name so they can be reported as skipped.
            request.notLocal = scope.Where(r => !r.CanRepath).Select(r => r.Name).ToList();
            // With nothing repathable a message is shown, with an extra part when some rows were
            // left out.
            if (repathable.Count == 0)
            {
                TelretiaDialog.Message(OwnerWindow,
                    StringTable.GetString68() + (request.notLocal.Count > 0 ? StringTable.GetString69() : StringTable.GetString59()),
                    StringTable.GetString44());
                return;
            }

            // A confirmation is asked when acting on all shown rows or when some are skipped; a
            // selection made only of repathable rows goes straight to the folder picker.
            if (selected.Count == 0 || request.notLocal.Count > 0)
            {
                // At most 10 skipped names are listed, with a suffix when there are more; 13
                // skipped gives 10 names and the suffix.
                string skippedPart = request.notLocal.Count > 0
                    ? StringTable.GetString73() + request.notLocal.Count + StringTable.GetString74()
                      + string.Join(StringTable.GetString74(), request.notLocal.Take(10))
                      + (request.notLocal.Count > 10 ? StringTable.GetString75() : StringTable.GetString59())
                      + StringTable.GetString69()
                    : StringTable.GetString59();
                string question = (selected.Count == 0 ? StringTable.GetString70() : StringTable.GetString59())
                                  + StringTable.GetString71() + repathable.Count + StringTable.GetString72()
                                  + skippedPart;
                if (!TelretiaDialog.Confirm(OwnerWindow, question, StringTable.GetString44()))
                    return;
            }

            // A cancelled picker returns null and stops here.
            string folder = FolderPicker.Pick(StringTable.GetString76(), _lastRepathFolder);
            if (folder == null)
                return;

            _lastRepathFolder = folder;
            request.infos = repathable.Select(r => r.Info).ToList();
            request.folder = folder;
            // Trailing slashes are trimmed so that a folder such as C:\Links\ shows Links rather
            // than an empty name.
            ToastWithBack(StringTable.GetString77()
                          + System.IO.Path.GetFileName(request.folder.TrimEnd('\\', '/'))
                          + StringTable.GetString78());
            // The scan uses the request's single-folder list as input,
            // LinkManager2.GetFileNamesInFolder as the work, the request's OnScanCompleted as
            // completion, and the owner window's dispatcher when there is one.
            _folderScan = new TaskMirror<string, HashSet<string>>(
                request.GetFolderPaths,
                LinkManager2.GetFileNamesInFolder,
                null,
                request.OnScanCompleted,
                TimeSpan.Zero,
                OwnerWindow?.Dispatcher,
                null);
            _folderScan.Start(true, null);
        }

        /// <summary>
        /// Relinks [infos] to the files found in [folder] and reports the outcome.
        /// </summary>
        private void ApplyFolderRelink(List<LinkItem> infos, List<string> notLocal, string folder, HashSet<string> files)
        {
            // A null set of file names is reported in a dialog and nothing is relinked.
            if (files == null)
            {
                TelretiaDialog.Message(OwnerWindow, AfterDismissWithBack(StringTable.GetString79() + folder + StringTable.GetString80()), StringTable.GetString44());
                return;
            }

            SyncResult result = LinkManager2.RelinkFromFolder(_doc, infos, folder, files);
            // Skipped covers the rows left out before the scan, each with a suffix, plus those the
            // relink itself skipped.
            List<string> skipped = notLocal.Select(n => n + StringTable.GetString176())
                                           .Concat(result.SkippedDetails)
                                           .ToList();

            // One summary entry with the counts, then one entry per not-found, failed and skipped
            // item.
            Log(StringTable.GetString81() + folder
                + StringTable.GetString82() + result.Ok
                + StringTable.GetString83() + result.NotFound.Count
                + StringTable.GetString84() + result.Failed
                + StringTable.GetString85() + skipped.Count);
            foreach (string s in result.NotFound)
                Log(StringTable.GetString86() + s);
            foreach (string s in result.FailureDetails)
                Log(StringTable.GetString87() + s);
            foreach (string s in skipped)
                Log(StringTable.GetString88() + s);

            // Reloads before reporting, so the toast and dialog follow the rows' new state.
            ApplyPresent();
            ToastWithBack(StringTable.GetString89() + result.Ok
                          + (result.NotFound.Count > 0 ? StringTable.GetString90() + result.NotFound.Count : StringTable.GetString59())
                          + (result.Failed > 0 ? StringTable.GetString91() + result.Failed : StringTable.GetString59())
                          + (skipped.Count > 0 ? StringTable.GetString92() + skipped.Count : StringTable.GetString59()));

            // The detailed report appears only when something did not succeed; each list shows at
            // most 25 lines.
            if (result.NotFound.Count > 0 || result.Failed > 0 || skipped.Count > 0)
            {
                string newline = StringTable.GetString74();
                string report = StringTable.GetString93() + result.Ok
                    + StringTable.GetString94() + result.NotFound.Count
                    + (result.NotFound.Count > 0 ? newline + string.Join(newline, result.NotFound.Take(25)) : StringTable.GetString59())
                    + StringTable.GetString95() + result.Failed
                    + (result.FailureDetails.Count > 0 ? newline + string.Join(newline, result.FailureDetails.Take(25)) : StringTable.GetString59())
                    + StringTable.GetString96() + skipped.Count
                    + (skipped.Count > 0 ? newline + string.Join(newline, skipped.Take(25)) : StringTable.GetString59());
                TelretiaDialog.Message(OwnerWindow, report, StringTable.GetString44());
            }
        }

        /// <summary>
        /// Repaths one link to a file or a Revit server path the user picks.
        /// </summary>
        private void RepathOne(LinkRowVm vm)
        {
            // The name check runs for every single repath, whatever the sharing mode.
            string bad = LinkManager2.ResolveLinkName(new ElementResolver(_doc), vm.Info);
            if (bad != null)
            {
                TelretiaDialog.Message(OwnerWindow, AfterDismissWithBack(StringTable.GetString97() + ReportFormatter.WrapInLabel(bad)), StringTable.GetString44());
                return;
            }

            // The second argument is false here, while AddLinks passes true and then reads the
            // placement.
            var dlg = new RepathSourceWindow(StringTable.GetString98() + vm.Name + StringTable.GetString99(), false);
            if (OwnerWindow != null)
                dlg.Owner = OwnerWindow;
            if (dlg.ShowDialog() != true)
                return;

            string path = dlg.Result == RepathSource.RevitServer
                ? PickRevitServer()
                : PickLinkFile(vm.Name);
            // A cancelled picker yields null, which ends the repath without a change.
            if (string.IsNullOrEmpty(path))
                return;

            // Status and name are read before the repath and reload, since ApplyPresent may update
            // the row's data.
            bool inClosedWorkset = vm.Info.Status == LinkedFileStatus.InClosedWorkset;
            string name = vm.Name;
            bool ok = LinkManager2.RepathLink(_doc, vm.Info.TypeId, path, out string err);
            ApplyPresent();
            if (ok)
            {
                Log(StringTable.GetString100() + name + StringTable.GetString101() + path);
                ToastWithBack(StringTable.GetString102());
                return;
            }

            // A failure on a link in a closed workset offers the worksets dialog instead of a
            // plain message.
            if (inClosedWorkset)
            {
                OfferWorksets(AfterDismissWithBack(StringTable.GetString97() + err));
                return;
            }

            TelretiaDialog.Message(OwnerWindow, AfterDismissWithBack(StringTable.GetString97() + err), StringTable.GetString44());
        }

        /// <summary>
        /// Offers to open the worksets dialog; closes this window when the command was posted.
        /// </summary>
        private void OfferWorksets(string message)
        {
            // The question is appended to the given message; declining ends here.
            if (!TelretiaDialog.Confirm(OwnerWindow, message + StringTable.GetString103(), StringTable.GetString44()))
                return;

            if (LinkManager2.TryPostWorksetCommand(_uidoc))
            {
                // Once the worksets command is posted this window is closed.
                OwnerWindow?.Close();
                return;
            }

            // When posting fails a message is shown and the window stays open.
            TelretiaDialog.Message(OwnerWindow, StringTable.GetString104(), StringTable.GetString44());
        }

        /// <summary>
        /// The WinForms dialog is disposed by the using block; cancelling returns null.
        /// </summary>
        private static string PickLinkFile(string name)
        {
            using (var ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.Filter = StringTable.GetString105();
                ofd.Title = StringTable.GetString106() + name;
                return ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK ? ofd.FileName : null;
            }
        }

        /// <summary>
        /// Takes the first picked server path, or null when none was picked.
        /// </summary>
        private string PickRevitServer()
        {
            var list = PickRevitServerMany();
            return list.Count > 0 ? list[0] : null;
        }

        /// <summary>
        /// The Revit server browser: one or more *.rsn paths.
        /// </summary>
        private IList<string> PickRevitServerMany()
        {
            // The browser is filled from the application's server hosts and version number.
            Autodesk.Revit.ApplicationServices.Application app = _doc.Application;
            var dlg = new RevitServerBrowserWindow(
                new LinkBrowserEntries(app.GetRevitServerNetworkHosts(), app.VersionNumber), PickerIcon());
            if (OwnerWindow != null)
                dlg.Owner = OwnerWindow;
            // A cancelled browser gives an empty list, which the callers' Count checks treat as
            // nothing picked.
            if (dlg.ShowDialog() != true)
                return new List<string>();

            return dlg.SelectedRsnPaths;
        }

        private static System.Windows.Media.ImageSource PickerIcon()
        {
            // An icon that fails to build becomes null, and the browser opens without one.
            try { return LinkIconFactory.CreateIcon(32); }
            catch { return null; }
        }

        /// <summary>
        /// Add: links from a Revit server or from local files, several at once.
        /// </summary>
        private void AddLinks()
        {
            // Placement is asked first
            var dlg = new RepathSourceWindow(StringTable.GetString107(), true);
            if (OwnerWindow != null)
                dlg.Owner = OwnerWindow;
            if (dlg.ShowDialog() != true)
                return;

            // The placement is read once and used for every link added in this run.
            ImportPlacement placement = dlg.Placement;

            if (dlg.Result == RepathSource.RevitServer)
            {
                // An empty pick ends the add without a change.
                IList<string> srvc = PickRevitServerMany();
                if (srvc.Count == 0)
                    return;

                int ok = 0, pinned = 0;
                var skipped = new List<string>();
                foreach (string rsnPath in srvc)
                {
                    if (LinkManager2.AddLink(_doc, rsnPath, placement, out string err, out bool unpinned))
                    {
                        ok++;
                        // Counts the links for which AddLink set its out flag, which the toast
                        // reports separately.
                        if (unpinned) pinned++;
                        Log(StringTable.GetString108() + rsnPath + (unpinned ? StringTable.GetString109() : StringTable.GetString59()));
                    }
                    else
                    {
                        // Server failures are listed by full path, while file failures list only
                        // the file name.
                        skipped.Add(rsnPath + StringTable.GetString51() + err);
                        Log(StringTable.GetString110() + rsnPath + StringTable.GetString49() + err);
                    }
                }

                // One reload after all adds, then a toast with counts and a dialog for failures,
                // capped at 25 lines.
                ApplyPresent();
                ToastWithBack(StringTable.GetString111() + ok
                              + (pinned > 0 ? StringTable.GetString112() + pinned : StringTable.GetString59())
                              + (skipped.Count > 0 ? StringTable.GetString91() + skipped.Count : StringTable.GetString59()));
                if (skipped.Count > 0)
                    TelretiaDialog.Message(OwnerWindow, StringTable.GetString113() + string.Join(StringTable.GetString114(), skipped.Take(25)), StringTable.GetString44());
                return;
            }

            using (var ofd = new System.Windows.Forms.OpenFileDialog
            {
                Filter = StringTable.GetString115(),
                Title = StringTable.GetString116(),
                Multiselect = true
            })
            {
                // Several files may be chosen; cancelling adds nothing.
                if (ofd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;

                int ok = 0, pinned = 0;
                var skipped = new List<string>();
                foreach (string p in ofd.FileNames)
                {
                    if (LinkManager2.AddLink(_doc, p, placement, out string err, out bool unpinned))
                    {
                        ok++;
                        if (unpinned) pinned++;
                        Log(StringTable.GetString108() + p + (unpinned ? StringTable.GetString109() : StringTable.GetString59()));
                    }
                    else
                    {
                        skipped.Add(System.IO.Path.GetFileName(p) + StringTable.GetString51() + err);
                        Log(StringTable.GetString110() + p + StringTable.GetString49() + err);
                    }
                }

                ApplyPresent();
                ToastWithBack(StringTable.GetString111() + ok
                              + (pinned > 0 ? StringTable.GetString112() + pinned : StringTable.GetString59())
                              + (skipped.Count > 0 ? StringTable.GetString91() + skipped.Count : StringTable.GetString59()));
                if (skipped.Count > 0)
                    TelretiaDialog.Message(OwnerWindow, StringTable.GetString113() + string.Join(StringTable.GetString114(), skipped.Take(25)), StringTable.GetString44());
            }
        }

        // ----- deleting: a link is erased entirely -----

        private void DeleteOne(LinkRowVm vm)
        {
            if (vm == null)
                return;

            // The description is given 0 hidden rows, as only this row is deleted.
            if (!TelretiaDialog.Confirm(OwnerWindow, AfterDismissWithBack(ReportFormatter.DescribeNames(new[] { vm.Name }, 0)), StringTable.GetString44()))
                return;

            UnloadReport report = LinkManager2.UnloadAndDeleteLinks(_doc, new[] { vm.Info });
            // The deleted type id is passed as an own edit, so its disappearance is not also
            // reported as vanished.
            ApplyPresent(new[] { ElementIdConverter.ToLong(vm.Info.TypeId) });
            ShowDeleteReport(report, true);
        }

        private void DeleteSelected()
        {
            List<LinkRowVm> rows = SelectedRows();
            if (rows.Count == 0)
                return;

            // The confirmation mentions checked rows hidden by the filter, which are not deleted.
            if (!TelretiaDialog.Confirm(OwnerWindow,
                    AfterDismissWithBack(ReportFormatter.DescribeNames(rows.Select(r => r.Name).ToList(), HiddenCheckedCount())),
                    StringTable.GetString44()))
                return;

            UnloadReport report = LinkManager2.UnloadAndDeleteLinks(_doc, rows.Select(r => r.Info));
            // All deleted ids are own edits for the reload.
            ApplyPresent(rows.Select(r => ElementIdConverter.ToLong(r.Info.TypeId)).ToList());
            ShowDeleteReport(report, false);
        }

        /// <summary>
        /// Logs the outcome of a delete and shows it as a toast or a message.
        /// </summary>
        private void ShowDeleteReport(UnloadReport report, bool single)
        {
            // Logs the totals, then links deleted along with them, unnamed ones, busy ones,
            // failures and links left unloaded.
            Log(StringTable.GetString117() + report.Deleted
                + (report.Failed > 0 ? StringTable.GetString118() + report.Failed : StringTable.GetString59()));
            foreach (KeyValuePair<string, int> also in report.AlsoDeleted)
                Log(StringTable.GetString119() + also.Key + StringTable.GetString120() + also.Value + StringTable.GetString121());
            if (report.Unnamed > 0)
                Log(StringTable.GetString122() + report.Unnamed);
            foreach (string s in report.Busy)
                Log(StringTable.GetString123() + s);
            foreach (string s in report.Failures)
                Log(StringTable.GetString87() + s);
            foreach (string s in report.LeftUnloaded)
                Log(StringTable.GetString124() + s);

            // A plain outcome is a short toast; anything else gets a dialog.
            if (report.Plain)
            {
                ToastWithBack(ReportFormatter.DescribeDeleted(report, single));
                return;
            }

            string message = AfterDismissWithBack(ReportFormatter.DescribeReport(report));
            // When a link in a closed workset failed, the dialog becomes the worksets offer.
            if (report.AnyClosedWorksetFailed)
            {
                message += StringTable.GetString125();
                OfferWorksets(message);
                return;
            }

            TelretiaDialog.Message(OwnerWindow, message, StringTable.GetString44());
        }

        private void LocateOne(LinkRowVm vm)
        {
            // Only rows that can be located; the first instance is shown.
            if (vm == null || !vm.CanLocate)
                return;

            LinkManager2.ShowLinkInstance(_uidoc, vm.Info.FirstInstanceId);
        }

        private void OpenFolderOne(LinkRowVm vm)
        {
            // Only rows whose folder can be opened.
            if (vm == null || !vm.CanOpenFolder)
                return;

            LinkManager2.RevealPath(vm.Path);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies bindings by property name.
        /// </summary>
        private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// The caller's member name fills the property name; an equal value returns false with no
        /// notification, which the setters use to skip follow-up work.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            Raise(name);
            return true;
        }

        private sealed partial class RepathRequest
        {
            /// <summary>
            /// The picked folder, the items to relink and the names skipped before the scan.
            /// </summary>
            public string folder;
            public LinkManagerViewModel ViewModel;
            public List<LinkItem> infos;
            public List<string> notLocal;

            /// <summary>
            /// The scan's input: the single picked folder.
            /// </summary>
            internal IEnumerable<string> GetFolderPaths()
            {
                return new[] { folder };
            }
        }

        /// <summary>
        /// Pairs the scanned file names with the request and hands both to ApplyFolderRelink.
        /// </summary>
        private sealed class RepathCompletion
        {
            public HashSet<string> files;
            public RepathRequest Request;

            internal void OnSelectionComplete(UIApplication app)
            {
                Request.ViewModel.ApplyFolderRelink(Request.infos, Request.notLocal, Request.folder, files);
            }
        }
    }
}
