/*
 * Backs a window that lists a Revit document's CAD links and imports as checkable rows, shown
 * through a collection view filtered by ownership, link type and search text. Rows come from
 * CadLinkCollector: they are added directly at construction and later go through Diff, which
 * merges fresh results into Items, rewires row handlers, reorders the rows and recomputes the
 * counts. ModelChanged takes document change reports and chooses between a full refetch and a
 * merge limited to the affected ids. Checked rows that vanish are remembered in _gone, so later
 * toasts and delete confirmations can name them. Commands act on single rows or on checked rows,
 * and report back through short timed toasts.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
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
using AlraDex.Core.Views;
using Converters;
using Helpers;
using StringTables;

namespace CadLinks
{
    public partial class LinkManagerViewModel : INotifyPropertyChanged, AlraDex.Core.Watch.IWatchesModel
    {
        private readonly UIDocument _uidoc;
        private readonly Document _doc;

        /// <summary>
        /// Together with _selectedType and _searchText, read by ItemMatchesFilter each time the
        /// view refreshes.
        /// </summary>
        private OwnershipFilter _selectedOwnership;
        private LinkTypeFilter _selectedType;
        private int _visibleCount;
        private int _selectedCount;
        private string _searchText = string.Empty;

        private string _toastMessage;
        private bool _toastVisible;
        /// <summary>
        /// Created on first use by FlashMessage and reused for every later toast.
        /// </summary>
        private DispatcherTimer _toastTimer;

        /// <summary>
        /// Holds the ids and names of checked rows that left the model, until a later merge
        /// resolves them or a summary reports them.
        /// </summary>
        private readonly RemovalTracker<long> _gone = new RemovalTracker<long>(null, null, null);

        /// <summary>
        /// Passed to every CollectionSync.Merge call, so all merges share the same instance.
        /// </summary>
        private readonly RevitDocumentHelper<long, ItemViewModel> _removed = new RevitDocumentHelper<long, ItemViewModel>();

        public LinkManagerViewModel(UIDocument uidoc)
        {
            _uidoc = uidoc;
            // A null uidoc leaves _doc null, and the list then stays empty: InitRows adds nothing
            // and FetchRows returns null.
            _doc = uidoc?.Document;

            Items = new ObservableCollection<ItemViewModel>();

            // The filter is attached before InitRows adds any rows, so every row is tested against
            // it as it arrives.
            ItemsView = CollectionViewSource.GetDefaultView(Items);
            ItemsView.Filter = ItemMatchesFilter;

            OwnershipOptions = new List<LabeledItem<OwnershipFilter>>
            {
                new LabeledItem<OwnershipFilter>(OwnershipFilter.All,      StringTable.StringEntry27()),
                new LabeledItem<OwnershipFilter>(OwnershipFilter.OnView,   StringTable.StringEntry28()),
                new LabeledItem<OwnershipFilter>(OwnershipFilter.InModel,  StringTable.StringEntry29()),
                new LabeledItem<OwnershipFilter>(OwnershipFilter.Unplaced, StringTable.StringEntry30())
            };
            TypeOptions = new List<LabeledItem<LinkTypeFilter>>
            {
                new LabeledItem<LinkTypeFilter>(LinkTypeFilter.All,    StringTable.StringEntry27()),
                new LabeledItem<LinkTypeFilter>(LinkTypeFilter.Link,   StringTable.StringEntry24()),
                new LabeledItem<LinkTypeFilter>(LinkTypeFilter.Import, StringTable.StringEntry23())
            };

            RefreshCommand = new RelayCommand(_ => RefreshList(), null);
            // Enabled only while at least one row is checked. SelectCheckedCommand uses the same
            // rule.
            DeleteSelectedCommand = new RelayCommand(_ => DeleteSelected(), _ => SelectedCount > 0);
            LocateCommand = new RelayCommand(o => LocateElement(o as ItemViewModel), null);
            ReloadLinkCommand = new RelayCommand(o => ReloadLink(o as ItemViewModel), null);
            DeleteOneCommand = new RelayCommand(o => DeleteOne(o as ItemViewModel), null);
            SelectCheckedCommand = new RelayCommand(_ => SelectChecked(), _ => SelectedCount > 0);
            SelectAllCommand = new UiCommand(_ => SetAllChecked(true), null);
            SelectNoneCommand = new UiCommand(_ => SetAllChecked(false), null);
            ClearFilterCommand = new UiCommand(_ => SearchText = string.Empty, null);
            OpenFolderCommand = new UiCommand(o => OpenContainingFolder(o as ItemViewModel), null);
            CopyIdCommand = new UiCommand(o => CopyId(o as ItemViewModel, false), null);
            CopyViewIdCommand = new UiCommand(o => CopyId(o as ItemViewModel, true), null);

            InitRows();
        }

        public ObservableCollection<ItemViewModel> Items { get; }
        public ICollectionView ItemsView { get; }

        public List<LabeledItem<OwnershipFilter>> OwnershipOptions { get; }
        public List<LabeledItem<LinkTypeFilter>> TypeOptions { get; }

        public Window OwnerWindow { get; set; }

        public OwnershipFilter SelectedOwnership
        {
            get => _selectedOwnership;
            // ApplyFilters runs only when SetField reports a real change, so setting the same
            // value again does not refresh the view.
            set { if (SetField(ref _selectedOwnership, value, StringTable.StringEntry31())) ApplyFilters(); }
        }

        public LinkTypeFilter SelectedType
        {
            get => _selectedType;
            set { if (SetField(ref _selectedType, value, StringTable.StringEntry32())) ApplyFilters(); }
        }

        public string SearchText
        {
            get => _searchText;
            set { if (SetField(ref _searchText, value, StringTable.StringEntry33())) ApplyFilters(); }
        }

        /// <summary>
        /// OnView keeps placed rows that are not in the model. Unplaced keeps unplaced rows.
        /// InModel keeps in-model rows. Link and Import split rows on IsLinked. All passes every
        /// row.
        /// </summary>
        private bool ItemMatchesFilter(object obj)
        {
            var r = obj as ItemViewModel;
            if (r == null) return false;

            if (_selectedOwnership == OwnershipFilter.OnView && (r.IsInModel || !r.IsPlaced)) return false;
            if (_selectedOwnership == OwnershipFilter.Unplaced && r.IsPlaced) return false;
            if (_selectedOwnership == OwnershipFilter.InModel && !r.IsInModel) return false;
            if (_selectedType == LinkTypeFilter.Link && !r.IsLinked) return false;
            if (_selectedType == LinkTypeFilter.Import && r.IsLinked) return false;

            // A search made only of whitespace filters nothing. Otherwise the trimmed text must
            // appear in SearchBlob, ignoring case, so "  dwg " matches a blob that contains "DWG".
            if (!string.IsNullOrWhiteSpace(_searchText))
            {
                var keyword = _searchText.Trim();
                if (r.SearchBlob.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) < 0) return false;
            }

            return true;
        }

        public int TotalCount => Items.Count;

        public int VisibleCount
        {
            get => _visibleCount;
            // After the count itself, raises a second change notification named by the string
            // table, so dependent bindings refresh too.
            private set { if (SetField(ref _visibleCount, value, StringTable.StringEntry34())) OnPropertyChanged(StringTable.StringEntry35()); }
        }

        /// <summary>
        /// Joins a string-table prefix, the visible count, a separator and the total. For example,
        /// 3 of 10 rows shown gives prefix + "3" + separator + "10".
        /// </summary>
        public string CountSummary => StringTable.StringEntry36() + VisibleCount + StringTable.StringEntry37() + TotalCount;

        public int SelectedCount
        {
            get => _selectedCount;
            // Raises two more notifications, because HasSelection and DeleteButtonText read
            // _selectedCount directly.
            private set { if (SetField(ref _selectedCount, value, StringTable.StringEntry38())) { OnPropertyChanged(StringTable.StringEntry39()); OnPropertyChanged(StringTable.StringEntry40()); } }
        }

        public bool HasSelection => _selectedCount > 0;
        public string DeleteButtonText => StringTable.StringEntry41() + _selectedCount;

        public bool IsNoItemsAtAll => Items.Count == 0;
        /// <summary>
        /// True only when rows exist but the active filters hide all of them. This keeps it apart
        /// from IsNoItemsAtAll.
        /// </summary>
        public bool IsFilterEmpty => Items.Count > 0 && VisibleCount == 0;

        public string ToastMessage
        {
            get => _toastMessage;
            private set => SetField(ref _toastMessage, value, StringTable.StringEntry42());
        }

        public bool ToastVisible
        {
            get => _toastVisible;
            private set => SetField(ref _toastVisible, value, StringTable.StringEntry43());
        }

        /// <summary>
        /// A toast shown while another is still visible replaces its text. Stopping the timer
        /// before setting the new interval restarts the countdown, so the new message gets its full
        /// duration.
        /// </summary>
        private void FlashMessage(string message, double seconds = 2.0)
        {
            ToastMessage = message;
            ToastVisible = true;
            if (_toastTimer == null)
            {
                _toastTimer = new DispatcherTimer();
                // The tick hides the toast and stops the timer, so each toast fires only once.
                _toastTimer.Tick += (s, e) => { ToastVisible = false; _toastTimer.Stop(); };
            }
            _toastTimer.Stop();
            _toastTimer.Interval = TimeSpan.FromSeconds(seconds);
            _toastTimer.Start();
        }

        public ICommand RefreshCommand { get; }
        public ICommand SelectAllCommand { get; }
        public ICommand SelectNoneCommand { get; }
        public ICommand ClearFilterCommand { get; }
        public ICommand DeleteSelectedCommand { get; }
        public ICommand LocateCommand { get; }
        public ICommand OpenFolderCommand { get; }
        public ICommand ReloadLinkCommand { get; }
        public ICommand DeleteOneCommand { get; }
        public ICommand SelectCheckedCommand { get; }
        public ICommand CopyIdCommand { get; }
        public ICommand CopyViewIdCommand { get; }

        #region Revit change watching

        public ModelWatchMode WatchMode
        {
            get { return ModelWatchMode.Elements; }
        }

        public bool WatchOwnEdits
        {
            get { return false; }
        }

        /// <summary>
        /// Change handler: the checked rows reported as gone feed the toast. v.Whole or v.Links
        /// forces a full refetch. Other changes are gathered into a set of affected row ids.
        /// </summary>
        public void ModelChanged(MessageFormatter v)
        {
            if (_doc == null || v == null) return;

            // Asks v which current row ids are gone. The result is compared as long values, so
            // ElementId instances can be matched by value.
            var gone = new HashSet<long>(
                v.Ids(Items.Select(r => r.Info.RowId)).Select(id => ElementIdConverter.ToLong(id)));
            // Only checked rows are reported. Unchecked rows that vanish simply drop out of the
            // list during the merge.
            var goneRows = Items.Where(r => r.IsChecked && gone.Contains(ElementIdConverter.ToLong(r.Info.RowId))).ToList();
            ChangeSet<ItemViewModel> next;
            string toast;

            if (v.Whole || v.Links)
            {
                next = FetchRows();
            }
            else
            {
                var imports = new HashSet<long>(
                    v.Ids(new[] { typeof(ImportInstance) }).Select(id => ElementIdConverter.ToLong(id)));
                var links = new HashSet<long>(
                    v.Ids(new[] { typeof(CADLinkType) }).Select(id => ElementIdConverter.ToLong(id)));
                var views = new HashSet<string>(
                    v.Ids(new[] { typeof(Autodesk.Revit.DB.View) }).Select(id => ElementIdConverter.ToText(id)));
                // A row also counts as affected when its link type changed, or when it is
                // view-owned and its owner view changed, because its displayed details may depend
                // on either one.
                foreach (var r in Items)
                {
                    if (links.Contains(ElementIdConverter.ToLong(r.Info.TypeId)) || (!r.IsInModel && views.Contains(r.Info.OwnerViewIdText)))
                    {
                        imports.Add(ElementIdConverter.ToLong(r.Info.RowId));
                    }
                }
                // Nothing relevant changed, so the method returns before any merge or toast.
                if (gone.Count == 0 && imports.Count == 0 && links.Count == 0) return;

                var rows = new HashSet<long>(Items.Select(r => ElementIdConverter.ToLong(r.Info.RowId)));
                // A changed link type, a gone row, or an affected id with no existing row cannot
                // be handled by updating known rows, so the whole list is fetched again.
                if (links.Count > 0 || gone.Count > 0 || imports.Any(id => !rows.Contains(id)))
                {
                    next = FetchRows();
                }
                else
                {
                    // Partial path. For example, if only existing import 42 changed, imports is
                    // {42}, and only that id is recollected and merged, with the merge limited to
                    // {42}.
                    var instanceIds = new HashSet<long>(imports);
                    next = Diff(CadLinkCollector.CollectLinksByIds(_doc, imports.Select(id => ElementIdConverter.FromLong(id)).Where(id => id != null)), instanceIds);
                }
            }

            foreach (var r in goneRows)
            {
                _gone.Remember(ElementIdConverter.ToLong(r.Info.RowId), r.Name, null);
            }
            // Rows that came back or appeared in this merge are checked against the remembered
            // names in _gone. If no merge ran, the list is empty.
            List<string> delete = next != null ? _gone.Resolve(Recent(next)) : new List<string>();

            toast = TextFormatter.Compose(new[]
            {
                LinkSummary.FormatCountSummary(goneRows.Select(r => r.Name).ToList()),
                LinkSummary.FormatCountSummaryAlt(delete)
            });
            // A null compose result means there is nothing to report. Change-driven toasts stay up
            // for 5 seconds.
            if (toast != null) FlashMessage(toast, 5);
        }

        /// <summary>
        /// Pairs each restored or created row's id with its name, in the form _gone.Resolve
        /// expects.
        /// </summary>
        private static IEnumerable<KeyValuePair<long, string>> Recent(ChangeSet<ItemViewModel> d)
        {
            return d.Restored.Concat(d.Created).Select(r => new KeyValuePair<long, string>(ElementIdConverter.ToLong(r.Info.RowId), r.Name));
        }

        /// <summary>
        /// Remembers removed rows that were checked, not listed in dropped, and whose element no
        /// longer resolves in the document. It then returns the summary of everything pending.
        /// </summary>
        private string Forgot(ChangeSet<ItemViewModel> r, ICollection<long> dropped)
        {
            if (r != null)
            {
                foreach (var s in r.Removed)
                {
                    var id = ElementIdConverter.ToLong(s.Info.RowId);
                    if (!s.IsChecked || (dropped != null && dropped.Contains(id))) continue;
                    if (!Live(s.Info.RowId)) _gone.Remember(id, s.Name, null);
                }
            }
            return Forgot();
        }

        private string Forgot()
        {
            return LinkSummary.FormatCountSummary(_gone.Pending());
        }

        /// <summary>
        /// Remembers each given row, then merges an empty list limited to their ids, so the merge
        /// finds none of those rows in the model.
        /// </summary>
        private void Silent(IEnumerable<ItemViewModel> rows)
        {
            var ids = new HashSet<long>();
            foreach (var r in rows)
            {
                var id = ElementIdConverter.ToLong(r.Info.RowId);
                _gone.Remember(id, r.Name, null);
                ids.Add(id);
            }
            if (ids.Count > 0) Diff(new List<CadLinkItem>(), ids);
        }

        private void Toast(string count, string names)
        {
            var message = TextFormatter.Compose(new[] { count, names });
            // A count summary keeps the toast up for 5 seconds. A names-only message lasts 2
            // seconds.
            if (message != null) FlashMessage(message, count != null ? 5.0 : 2.0);
        }

        /// <summary>
        /// Treats a null document, a null id, a missing element, an invalid element or any
        /// exception as not live.
        /// </summary>
        private bool Live(ElementId id)
        {
            try
            {
                var e = _doc != null && id != null ? _doc.GetElement(id) : null;
                return e != null && e.IsValidObject;
            }
            catch { return false; }
        }

        private void RefreshList()
        {
            // Refetches everything, then reports any checked rows found missing along with the new
            // row total.
            var message = Forgot(FetchRows(), null);
            WindowHelper.BringToFront(OwnerWindow);
            Toast(message, StringTable.StringEntry44() + Items.Count);
        }

        /// <summary>
        /// Fills the list once without Diff, subscribing each row so that checkbox changes update
        /// SelectedCount.
        /// </summary>
        private void InitRows()
        {
            if (_doc != null)
            {
                foreach (var info in CadLinkCollector.CollectLinks(_doc))
                {
                    var row = new ItemViewModel(info);
                    row.PropertyChanged += OnItemPropertyChanged;
                    Items.Add(row);
                }
            }
            // Passes false: the rows were just added to the filtered view, so no explicit refresh
            // is requested.
            ReapplyFilter(false);
        }

        private ChangeSet<ItemViewModel> FetchRows()
        {
            if (_doc == null) return null;
            return Diff(CadLinkCollector.CollectLinks(_doc), null);
        }

        /// <summary>
        /// scope limits which ids the merge may touch, and null means the whole list. Rows whose
        /// UpdateInfo returns true are tracked, so the view is refreshed only if a changed row
        /// might now match differently.
        /// </summary>
        private ChangeSet<ItemViewModel> Diff(List<CadLinkItem> infos, ICollection<long> scope)
        {
            var refiltered = new HashSet<ItemViewModel>();
            var r = CollectionSync.Merge<ItemViewModel, CadLinkItem, long>(
                Items, infos, scope,
                row => ElementIdConverter.ToLong(row.Info.RowId),
                info => ElementIdConverter.ToLong(info.RowId),
                info => new ItemViewModel(info),
                (row, info) => { if (row.UpdateInfo(info)) refiltered.Add(row); },
                _removed);

            // Removed rows are unhooked and created or restored rows are hooked, so exactly the
            // rows in Items report checkbox changes.
            foreach (var row in r.Removed) row.PropertyChanged -= OnItemPropertyChanged;
            foreach (var row in r.Created.Concat(r.Restored)) row.PropertyChanged += OnItemPropertyChanged;

            // Placed rows come first, then rows are sorted by id. For example, unplaced 7 with
            // placed 5 and 3 becomes 3, 5, 7.
            CollectionSync.ApplyOrder(Items, r.Rows.OrderBy(row => row.IsPlaced ? 0 : 1).ThenBy(row => ElementIdConverter.ToLong(row.Info.RowId)).ToList());
            ReapplyFilter(r.Updated.Any(refiltered.Contains));
            return r;
        }

        private void ReapplyFilter(bool refilter = false)
        {
            OnPropertyChanged(StringTable.StringEntry45());
            OnPropertyChanged(StringTable.StringEntry35());
            OnPropertyChanged(StringTable.StringEntry46());
            // A refresh is skipped when every filter is at its default, because every row passes
            // anyway.
            if (refilter &&
                (_selectedOwnership != OwnershipFilter.All || _selectedType != LinkTypeFilter.All || !string.IsNullOrWhiteSpace(_searchText)))
            {
                ItemsView.Refresh();
            }
            UpdateVisibleCounts();
            UpdateSelectedCounts();
        }

        private void ApplyFilters()
        {
            // Only the visible count is recomputed here, because filtering never changes which
            // rows are checked.
            ItemsView.Refresh();
            UpdateVisibleCounts();
        }

        private void UpdateVisibleCounts()
        {
            // Counts by enumerating the filtered view, so it reflects the last refresh.
            VisibleCount = ItemsView.Cast<object>().Count();
            OnPropertyChanged(StringTable.StringEntry47());
        }

        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only one property name, taken from the string table, triggers a recount. Other row
            // changes are ignored.
            if (e.PropertyName == StringTable.StringEntry26())
            {
                UpdateSelectedCounts();
            }
        }

        private void UpdateSelectedCounts()
        {
            SelectedCount = Items.Count(r => r.IsChecked);
        }

        private void SetAllChecked(bool isChecked)
        {
            // Only visible rows are changed. The snapshot avoids walking the view while each row's
            // change handler recounts the selection.
            foreach (var r in ItemsView.Cast<ItemViewModel>().ToList())
            {
                r.IsChecked = isChecked;
            }
            UpdateSelectedCounts();
        }

        #endregion

        #region Commands

        private void LocateElement(ItemViewModel row)
        {
            if (row == null) return;
            string message = CadLinkCollector.ShowElement(_uidoc, row.Info.InstanceId);
            if (!string.IsNullOrEmpty(message)) FlashMessage(message);
        }

        /// <summary>
        /// Uses all of Items, so checked rows hidden by the filters are included too.
        /// </summary>
        private void SelectChecked()
        {
            var targets = Items.Where(r => r.IsChecked).ToList();
            if (targets.Count == 0) return;

            // Only placed rows are sent for selection. The count of unplaced ones goes into the
            // message.
            int outcome = CadLinkCollector.SelectElements(_uidoc, targets.Where(r => r.IsPlaced).Select(r => r.Info.InstanceId));
            FlashMessage(LinkMessages.FormatIdWithSuffix(outcome, targets.Count(r => !r.IsPlaced)), 3.0);
        }

        private void CopyId(ItemViewModel row, bool ownerView)
        {
            if (row == null) return;

            // The owner-view variant copies the owner view id instead of the row's own id. Each
            // variant has its own message when its text is empty.
            string text = ownerView ? row.Info.OwnerViewIdText : row.IdText;
            if (string.IsNullOrEmpty(text))
            {
                FlashMessage(ownerView ? StringTable.StringEntry49() : StringTable.StringEntry48());
                return;
            }

            // Clipboard access can throw, so any failure is reported with a toast instead of an
            // error.
            try
            {
                System.Windows.Clipboard.SetText(text);
                FlashMessage(StringTable.StringEntry50() + text);
            }
            catch
            {
                FlashMessage(StringTable.StringEntry51());
            }
        }

        private void OpenContainingFolder(ItemViewModel row)
        {
            if (row == null || !row.CanOpenFolder) return;
            CadLinkCollector.OpenPathInExplorer(row.ExternalPath);
        }

        private void ReloadLink(ItemViewModel row)
        {
            if (row == null || !row.CanReload) return;

            // On success the list is refetched, so the reloaded row shows its new state. On
            // failure a dialog shows the diagnostic text.
            if (CadLinkCollector.ReloadLink(_doc, row.Info.TypeId, out string diagnostic))
            {
                string message = Forgot(FetchRows(), null);
                Toast(message, StringTable.StringEntry52() + row.Name);
            }
            else
            {
                TelretiaDialog.Message(OwnerWindow, StringTable.StringEntry53() + diagnostic, StringTable.StringEntry54());
            }
        }

        private bool IsLinkGone(ItemViewModel row)
        {
            return !Live(row.Info.RowId);
        }

        private void DeleteOne(ItemViewModel row)
        {
            if (row == null) return;

            long deletedRowId = ElementIdConverter.ToLong(row.Info.RowId);

            // An element that has already gone needs no confirmation. It is removed from the list
            // and reported through the pending summary.
            if (!Live(row.Info.RowId))
            {
                Silent(new[] { row });
                Toast(Forgot(), null);
                return;
            }

            string message = Forgot();
            // Any pending gone-row summary is put ahead of the name being confirmed, and
            // cancelling stops before anything is deleted.
            if (!TelretiaDialog.Confirm(OwnerWindow, (message != null ? message + StringTable.StringEntry55() + Environment.NewLine : string.Empty) + LinkMessages.FormatNameList(new[] { row.Name }), StringTable.StringEntry54())) return;

            RunDeletion(CadLinkCollector.DeleteLinks(_doc, new[] { row.Info }), new[] { deletedRowId }, true);
        }

        /// <summary>
        /// Uses every checked row in Items, including ones hidden by filters. Rows whose elements
        /// are already gone are dropped silently before confirmation.
        /// </summary>
        private void DeleteSelected()
        {
            var targets = Items.Where(r => r.IsChecked).ToList();
            if (targets.Count == 0) return;

            var gone = targets.Where(IsLinkGone).ToList();
            if (gone.Count > 0)
            {
                Silent(gone);
                targets = targets.Except(gone).ToList();
            }

            string message = Forgot();

            // If only gone rows were checked, the summary is shown and no dialog opens.
            if (targets.Count == 0)
            {
                Toast(message, null);
                return;
            }

            if (!TelretiaDialog.Confirm(OwnerWindow, (message != null ? message + StringTable.StringEntry55() + Environment.NewLine : string.Empty) + LinkMessages.FormatNameList(targets.Select(r => r.Name).ToList()), StringTable.StringEntry54())) return;

            RunDeletion(CadLinkCollector.DeleteLinks(_doc, targets.Select(r => r.Info)), targets.Select(r => ElementIdConverter.ToLong(r.Info.RowId)).ToList(), false);
        }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Returns whether the value changed, and callers rely on that to decide on follow-up work.
        /// Every caller here passes an explicit name from the string table in place of the caller's
        /// member name.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }

        #endregion
    }
}
