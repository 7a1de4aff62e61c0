/*
 * Lists the document's CAD imports and links as rows of an observable collection, shown through
 * its default collection view and filtered by ownership, type and search text. The constructor
 * loads rows once. Later changes go through RowSync.Merge, either over the whole list (Refresh,
 * reload, deletions, whole-model or link changes) or only over the element ids touched by an
 * external model change. Each row's PropertyChanged is subscribed so that checking a box
 * recomputes the selected count; merges detach removed rows and attach created or restored ones.
 * Checked rows that vanish from the model are recorded in _gone and later reported as a toast or
 * as a preface to the next confirm dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.CadManager.Models;
using AlraDex.CadManager.Services;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.Core.Watch;
using AlraDex.Core.Views;
namespace AlraDex.CadManager.ViewModels
{
    /// <summary>
    /// Opción de selección para combobox: значение перечисления и его русская метка.
    /// </summary>
    public class Option<T>
    {
        public T Value { get; set; }
        public string Display { get; set; }
        public Option(T value, string display) { Value = value; Display = display; }
        /// <summary>
        /// Returns the label so a combobox with no display path still shows the Russian text.
        /// </summary>
        public override string ToString() { return Display; }
    }

    /// <summary>
    /// ViewModel окна «Менеджер CAD-вставок».
    /// </summary>
    public class CadManagerViewModel : INotifyPropertyChanged, IWatchesModel
    {
        private readonly UIDocument _uidoc;
        /// <summary>
        /// Null when no UIDocument is given; ReloadList, SyncAll, Exists and ModelChanged test it
        /// before touching Revit.
        /// </summary>
        private readonly Document _doc;

        public CadManagerViewModel(UIDocument uidoc)
        {
            _uidoc = uidoc;
            _doc = uidoc != null ? uidoc.Document : null;

            Items = new System.Collections.ObjectModel.ObservableCollection<CadLinkItemViewModel>();
            // The default view is shared by every binding to Items, so this filter applies to all
            // of them.
            ItemsView = CollectionViewSource.GetDefaultView(Items);
            ItemsView.Filter = new Predicate<object>(FilterItem);

            OwnershipOptions = new List<Option<OwnershipFilter>>
            {
                new Option<OwnershipFilter>(OwnershipFilter.All, "Все"),
                new Option<OwnershipFilter>(OwnershipFilter.OnView, "На виде"),
                new Option<OwnershipFilter>(OwnershipFilter.InModel, "В модели")
            };
            TypeOptions = new List<Option<TypeFilter>>
            {
                new Option<TypeFilter>(TypeFilter.All, "Все"),
                new Option<TypeFilter>(TypeFilter.Link, "Связь"),
                new Option<TypeFilter>(TypeFilter.Import, "Импорт")
            };

            RefreshCommand = new RelayCommand(_ => Refresh());
            // Enabled only while at least one row, visible or hidden by the filter, is checked.
            DeleteSelectedCommand = new RelayCommand(_ => DeleteSelected(), _ => SelectedCount > 0);
            LocateCommand = new RelayCommand(o => Locate(o as CadLinkItemViewModel));
            ReloadLinkCommand = new RelayCommand(o => ReloadLink(o as CadLinkItemViewModel));
            DeleteOneCommand = new RelayCommand(o => DeleteOne(o as CadLinkItemViewModel));
            SelectAllCommand = new UiCommand(_ => SetVisibleChecked(true));
            SelectNoneCommand = new UiCommand(_ => SetVisibleChecked(false));
            ClearFilterCommand = new UiCommand(_ => SearchText = string.Empty);
            OpenFolderCommand = new UiCommand(o => OpenFolder(o as CadLinkItemViewModel));

            // Runs after the view and its filter exist, so the first counts are taken through the
            // filter.
            ReloadList();
        }

        #region Данные и привязки

        public System.Collections.ObjectModel.ObservableCollection<CadLinkItemViewModel> Items { get; }
        public ICollectionView ItemsView { get; }

        public List<Option<OwnershipFilter>> OwnershipOptions { get; }
        public List<Option<TypeFilter>> TypeOptions { get; }

        /// <summary>Окно диалогов (центровка внутри Revit).</summary>
        public Window OwnerWindow { get; set; }

        private OwnershipFilter _selectedOwnership;
        public OwnershipFilter SelectedOwnership
        {
            get { return _selectedOwnership; }
            // Set returns false when the same value is chosen again, so the view is not refreshed
            // needlessly.
            set { if (Set(ref _selectedOwnership, value)) RefreshView(); }
        }

        private TypeFilter _selectedType;
        public TypeFilter SelectedType
        {
            get { return _selectedType; }
            set { if (Set(ref _selectedType, value)) RefreshView(); }
        }

        private string _searchText = string.Empty;
        public string SearchText
        {
            get { return _searchText; }
            set { if (Set(ref _searchText, value)) RefreshView(); }
        }

        /// <summary>Фильтр списка: принадлежность (Revit), тип (Revit) и подстрочный поиск, регистронезависимый.</summary>
        private bool FilterItem(object o)
        {
            var it = o as CadLinkItemViewModel;
            if (it == null) return false;
            // OnView keeps only rows with IsInModel false and InModel keeps only rows with
            // IsInModel true; All passes both.
            if (_selectedOwnership == OwnershipFilter.OnView && it.IsInModel) return false;
            if (_selectedOwnership == OwnershipFilter.InModel && !it.IsInModel) return false;
            if (_selectedType == TypeFilter.Link && !it.IsLinked) return false;
            if (_selectedType == TypeFilter.Import && it.IsLinked) return false;
            if (!string.IsNullOrWhiteSpace(_searchText))
            {
                // A whitespace-only search is no filter. Otherwise "  dwg " is trimmed to "dwg"
                // and matches a blob containing "Plan.DWG", because the comparison is ordinal and
                // ignores case.
                var q = _searchText.Trim();
                if (it.SearchBlob.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0)
                    return false;
            }
            return true;
        }

        public int TotalCount { get { return Items.Count; } }

        private int _visibleCount;
        public int VisibleCount
        {
            get { return _visibleCount; }
            // CountSummary is built from VisibleCount, so it is raised here; TotalCount changes
            // are raised by ListChanged.
            private set { if (Set(ref _visibleCount, value)) OnChanged(nameof(CountSummary)); }
        }

        public string CountSummary
        {
            get { return "Количество (видимых/всего): " + VisibleCount + "/" + TotalCount; }
        }

        private int _selectedCount;
        public int SelectedCount
        {
            get { return _selectedCount; }
            // Both dependent properties are computed from _selectedCount and need their own
            // notifications.
            private set { if (Set(ref _selectedCount, value)) { OnChanged(nameof(DeleteButtonText)); OnChanged(nameof(HasSelection)); } }
        }

        public bool HasSelection { get { return _selectedCount > 0; } }

        public string DeleteButtonText
        {
            get { return "Удалить выбранные вставки: " + _selectedCount; }
        }

        public bool IsNoItemsAtAll { get { return Items.Count == 0; } }
        /// <summary>
        /// Separates "the filter hid everything" from "nothing exists": 3 rows with 0 visible gives
        /// true, 0 rows gives false.
        /// </summary>
        public bool IsFilterEmpty { get { return Items.Count > 0 && VisibleCount == 0; } }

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
        /// One timer is created on first use and reused. Stopping it before setting Interval
        /// restarts the countdown, so a toast shown at 0 s for 5 s and another at 3 s for 2 s hides
        /// at 5 s. Tick stops the timer, so each toast hides once.
        /// </summary>
        private void ShowToast(string message, double seconds = 2.0)
        {
            ToastMessage = message;
            ToastVisible = true;

            if (_toastTimer == null)
            {
                _toastTimer = new DispatcherTimer();
                _toastTimer.Tick += (s, e) =>
                {
                    ToastVisible = false;
                    _toastTimer.Stop();
                };
            }
            _toastTimer.Stop();
            _toastTimer.Interval = TimeSpan.FromSeconds(seconds);
            _toastTimer.Start();
        }

        #endregion

        #region Команды

        public ICommand RefreshCommand { get; }
        public ICommand SelectAllCommand { get; }
        public ICommand SelectNoneCommand { get; }
        public ICommand ClearFilterCommand { get; }
        public ICommand DeleteSelectedCommand { get; }
        public ICommand LocateCommand { get; }
        public ICommand OpenFolderCommand { get; }
        public ICommand ReloadLinkCommand { get; }
        public ICommand DeleteOneCommand { get; }

        #endregion

        #region Синхронизация с внешним изменением модели

        // Модель меняют и свои же операции (Обновить/Удалить): они мутируют список
        // и сами обновляют подписи, отсюда только то, что пришло снаружи.

        public WatchMode WatchMode { get { return WatchMode.Immediately; } }
        public bool WatchOwnEdits { get { return false; } }

        /// <summary>
        /// Names of checked rows that disappeared from the model, keyed by instance id number, held
        /// until Untold or Back takes them.
        /// </summary>
        private readonly GoneNotice<long> _gone = new GoneNotice<long>();

        /// <summary>
        /// Строки, ушедшие из списка.
        /// </summary>
        private readonly RowReserve<long, CadLinkItemViewModel> _removed =
            new RowReserve<long, CadLinkItemViewModel>();

        /// <summary>
        /// Works in four steps: find the rows deleted in the model, resync the list, record the
        /// checked deletions in _gone, then toast the deleted and returned names.
        /// </summary>
        public void ModelChanged(ModelChange change)
        {
            if (_doc == null || change == null)
                return;

            // Deletions are looked up only among ids currently listed. The checked ones are
            // captured before merging, because the merge removes their rows.
            var gone = new HashSet<long>(change.DeletedOf(Items.Select(i => i.Info.InstanceId))
                .Select(ElementIds.Number));
            var dropped = Items.Where(i => i.IsChecked &&
                gone.Contains(ElementIds.Number(i.Info.InstanceId))).ToList();

            MergeResult<CadLinkItemViewModel> merged;
            // A whole-model or link change resyncs every row; anything else limits the merge to
            // touched ids.
            if (change.Whole || change.Links)
            {
                merged = SyncAll();
            }
            else
            {
                // Touched ids are changed ImportInstances, rows whose link type changed, and
                // view-owned rows whose owner view changed.
                var affected = new HashSet<long>(change.ChangedOf(typeof(ImportInstance))
                    .Select(ElementIds.Number));
                var links = new HashSet<long>(change.ChangedOf(typeof(CADLinkType))
                    .Select(ElementIds.Number));
                var owners = new HashSet<string>(change.ChangedOf(typeof(View))
                    .Select(ElementIds.Text));

                foreach (var item in Items)
                {
                    var onTheChangedLink = links.Contains(ElementIds.Number(item.Info.TypeId));
                    var ownerChanged = !item.IsInModel &&
                        owners.Contains(item.Info.OwnerViewIdText);
                    if (onTheChangedLink || ownerChanged)
                        affected.Add(ElementIds.Number(item.Info.InstanceId));
                }

                // Nothing listed was deleted or touched, so nothing is merged or shown.
                if (gone.Count == 0 && affected.Count == 0)
                    return;

                // Deleted ids join the scope although the service is asked only for the affected
                // ones, so the merge also considers their rows. Ids that ElementIds.From cannot
                // turn back into ElementIds are skipped.
                var doneAndGone = new HashSet<long>(affected);
                doneAndGone.UnionWith(gone);
                merged = Merge(CadLinkService.Of(
                    _doc, affected.Select(ElementIds.From).Where(id => id != null)), doneAndGone);
            }

            // Recorded after the merge, so Back only sees rows the merge restored or created.
            foreach (var r in dropped)
                _gone.Gone(ElementIds.Number(r.Info.InstanceId), r.Name);

            // Names handed back by _gone are reported as returned. SyncAll yields null when no
            // document is open.
            var unreturned = merged != null ? _gone.Back(Returned(merged)) : new List<string>();
            var message = Glue.Toast(ReturnNotes.Deleted(dropped.Select(r => r.Name).ToList()),
                ReturnNotes.Returned(unreturned));
            // Glue.Toast returns null when both parts are empty, so no toast is shown.
            if (message != null)
                ShowToast(message, seconds: 5);
        }

        /// <summary>
        /// Pairs each restored or created row's instance id number with its name for _gone.Back.
        /// </summary>
        private static IEnumerable<KeyValuePair<long, string>> Returned(MergeResult<CadLinkItemViewModel> merged)
        {
            return merged.Restored.Concat(merged.Created)
                .Select(r => new KeyValuePair<long, string>(ElementIds.Number(r.Info.InstanceId), r.Name));
        }

        #endregion

        #region Обновление списка

        /// <summary>
        /// Used only by the constructor; rows are added directly, without a merge. With no document
        /// the list stays empty, but the counters are still raised.
        /// </summary>
        private void ReloadList()
        {
            if (_doc != null)
            {
                foreach (var info in CadLinkService.Collect(_doc))
                {
                    var item = new CadLinkItemViewModel(info);
                    item.PropertyChanged += Item_PropertyChanged;
                    Items.Add(item);
                }
            }
            ListChanged();
        }

        /// <summary>
        /// Null without a document; Settle and ModelChanged both accept null.
        /// </summary>
        private MergeResult<CadLinkItemViewModel> SyncAll()
        {
            return _doc == null ? null : Merge(CadLinkService.Collect(_doc));
        }

        /// <summary>
        /// scope == null: сверяется весь список.
        /// </summary>
        private MergeResult<CadLinkItemViewModel> Merge(System.Collections.Generic.List<CadLinkInfo> fresh,
            ICollection<long> scope = null)
        {
            var refiltered = new HashSet<CadLinkItemViewModel>();
            // Rows and fresh infos are matched by instance id number. Rows whose Update reports a
            // change are remembered, so the view is refiltered only when data under a filter may
            // have moved.
            var merged = RowSync.Merge(Items, fresh, scope,
                row => ElementIds.Number(row.Info.InstanceId),
                info => ElementIds.Number(info.InstanceId),
                info => new CadLinkItemViewModel(info),
                (row, info) => { if (row.Update(info)) refiltered.Add(row); },
                _removed);

            // Removed rows are detached so their later check changes no longer recount; created
            // and restored rows are attached.
            foreach (var row in merged.Removed)
                row.PropertyChanged -= Item_PropertyChanged;
            foreach (var row in merged.Created.Concat(merged.Restored))
                row.PropertyChanged += Item_PropertyChanged;

            // Items is put into instance id order whatever order the merge produced.
            RowSync.Apply(Items, merged.Rows.OrderBy(r => ElementIds.Number(r.Info.InstanceId)).ToList());
            ListChanged(refilter: merged.Updated.Any(refiltered.Contains));
            return merged;
        }

        private void ListChanged(bool refilter = false)
        {
            OnChanged(nameof(TotalCount));
            OnChanged(nameof(CountSummary));
            OnChanged(nameof(IsNoItemsAtAll));
            // Added and removed rows reach the view through collection notifications, but changed
            // row data needs an explicit Refresh. With every filter off all rows pass anyway.
            if (refilter && (_selectedOwnership != OwnershipFilter.All || _selectedType != TypeFilter.All ||
                !string.IsNullOrWhiteSpace(_searchText)))
                ItemsView.Refresh();
            Recount();
            RecomputeSelectedCount();
        }

        private void RefreshView()
        {
            ItemsView.Refresh();
            Recount();
        }

        #endregion

        #region Счётчики и выбор

        private void Recount()
        {
            // Counts the rows that pass the current filter by enumerating the view.
            VisibleCount = ItemsView.Cast<object>().Count();
            OnChanged(nameof(IsFilterEmpty));
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only check-box changes affect the selected count.
            if (e.PropertyName == nameof(CadLinkItemViewModel.IsChecked))
                RecomputeSelectedCount();
        }

        private void RecomputeSelectedCount()
        {
            // Counts checked rows across all Items, including rows hidden by the filter.
            SelectedCount = Items.Count(i => i.IsChecked);
        }

        /// <summary>Выделить/снять только видимые (отфильтрованные) элементы.</summary>
        private void SetVisibleChecked(bool value)
        {
            // Works on a snapshot of the visible rows. Hidden rows keep their check state, still
            // count in SelectedCount and are deleted by DeleteSelected.
            foreach (var it in ItemsView.Cast<CadLinkItemViewModel>().ToList())
                it.IsChecked = value;
            RecomputeSelectedCount();
        }

        #endregion

        #region Действия со строкой

        private void Locate(CadLinkItemViewModel item)
        {
            if (item == null)
                return;
            // The service returns an empty or null string on success and an error text otherwise,
            // shown as a 2 s toast.
            var error = CadLinkService.Locate(_uidoc, item.Info.InstanceId);
            if (!string.IsNullOrEmpty(error))
                ShowToast(error);
        }

        private void OpenFolder(CadLinkItemViewModel item)
        {
            if (item == null || !item.CanOpenFolder)
                return;
            CadLinkService.OpenContainingFolder(item.ExternalPath);
        }

        private void ReloadLink(CadLinkItemViewModel item)
        {
            // Перезагрузка возможна только для вставки-связи.
            if (item == null || !item.CanReload)
                return;

            string error;
            // Reloads by link type id. On success a full sync picks up every instance of that
            // type, and Settle adds any pending deletion notice.
            if (CadLinkService.Reload(_doc, item.Info.TypeId, out error))
            {
                // Связь могла быть вставленной не единожды — все её вставки найдёт том же путём.
                var message = Settle(SyncAll());
                Tell(message, "Связь перезагружена: " + item.Name);
            }
            else
            {
                TelretiaDialog.Message(OwnerWindow,
                    "Не удалось перезагрузить связь:" + "\n" + error,
                    "AlraDex: CAD Менеджер");
            }
        }

        private void DeleteOne(CadLinkItemViewModel item)
        {
            if (item == null)
                return;

            // Captured before deletion so that Settle does not report this row as deleted by
            // someone else.
            var elementId = ElementIds.Number(item.Info.InstanceId);
            // An instance already gone from the model loses its row without a dialog, and only the
            // notice is shown.
            if (!Exists(item.Info.InstanceId))
            {
                Drop(new[] { item });
                Tell(Untold());
                return;
            }

            // Pending deletion notices are put in front of the confirmation text.
            var preface = Untold();
            if (!TelretiaDialog.Confirm(OwnerWindow,
                (preface != null ? preface + "." + Environment.NewLine : string.Empty) +
                "Удалить вставку «" + item.Name + "»?" + "\n" +
                "Действие необратимо.", "AlraDex: CAD Менеджер"))
                return;

            string error;
            if (CadLinkService.DeleteMany(_doc, new[] { item.Info }, out error))
            {
                // Own deletion is passed as excluded, so the toast reports only other checked rows
                // that vanished.
                Tell(Settle(SyncAll(), new[] { elementId }), "Вставка удалена");
            }
            else
            {
                TelretiaDialog.Message(OwnerWindow, ApiContext.RolledBack("Revit отменил удаление, модель не изменена.", error),
                    "AlraDex: CAD Менеджер");
            }
        }

        private void DeleteSelected()
        {
            var selected = Items.Where(i => i.IsChecked).ToList();
            if (selected.Count == 0)
                return;

            // Удалённые в модели к этому моменту снимаются без диалога.
            var dead = selected.Where(s => !Exists(s.Info.InstanceId)).ToList();
            if (dead.Count > 0)
            {
                Drop(dead);
                selected = selected.Except(dead).ToList();
            }

            var preface = Untold();
            // Every checked row was already gone, so only the notice is shown.
            if (selected.Count == 0)
            {
                Tell(preface);
                return;
            }

            if (!TelretiaDialog.Confirm(OwnerWindow,
                (preface != null ? preface + "." + Environment.NewLine : string.Empty) +
                "Удалить выбранные вставки: " + selected.Count + "?" + "\n" +
                "Действие необратимо.", "AlraDex: CAD Менеджер"))
                return;

            string error;
            if (CadLinkService.DeleteMany(_doc, selected.Select(s => s.Info), out error))
            {
                // All selected ids count as own deletions for Settle.
                Tell(Settle(SyncAll(), selected.Select(s => ElementIds.Number(s.Info.InstanceId)).ToList()),
                    "Удалено вставок: " + selected.Count);
            }
            else
            {
                TelretiaDialog.Message(OwnerWindow, ApiContext.RolledBack("Revit отменил удаление, модель не изменена.", error),
                    "AlraDex: CAD Менеджер");
            }
        }

        /// <summary>
        /// Checked rows removed by the merge are recorded in _gone, unless they are own deletions
        /// or still exist. Example: the user deletes A while B, also checked, was deleted
        /// elsewhere; with own = {A}, only B is recorded, and the result is "Вставка удалена в
        /// модели: «B»".
        /// </summary>
        private string Settle(MergeResult<CadLinkItemViewModel> merged, ICollection<long> own = null)
        {
            if (merged != null)
            {
                foreach (var row in merged.Removed)
                {
                    var number = ElementIds.Number(row.Info.InstanceId);
                    if (row.IsChecked && (own == null || !own.Contains(number)) && !Exists(row.Info.InstanceId))
                        _gone.Gone(number, row.Name);
                }
            }
            return Untold();
        }

        /// <summary>Про что надо сказать, если отдельного сообщения нет.</summary>
        private string Untold()
        {
            return ReturnNotes.Deleted(_gone.TakeUntold());
        }

        /// <summary>
        /// Records each row in _gone, then merges an empty fresh list scoped to those ids, so the
        /// rows are removed without querying the document.
        /// </summary>
        private void Drop(IEnumerable<CadLinkItemViewModel> dead)
        {
            var gone = new HashSet<long>();
            foreach (var r in dead)
            {
                var number = ElementIds.Number(r.Info.InstanceId);
                _gone.Gone(number, r.Name);
                gone.Add(number);
            }
            if (gone.Count > 0)
                Merge(new List<CadLinkInfo>(), gone);
        }

        private void Tell(string lead, string done = null)
        {
            var message = Glue.Toast(lead, done);
            if (message != null)
                ShowToast(message, seconds: lead != null ? 5 : 2);
        }

        private bool Exists(ElementId id)
        {
            // Any exception from the lookup counts as not existing, and so does an element that is
            // no longer valid.
            try { var e = _doc != null && id != null ? _doc.GetElement(id) : null; return e != null && e.IsValidObject; }
            catch { return false; }
        }

        private void Refresh()
        {
            // Full resync plus pending deletion notices; the toast counts the rows after the
            // merge.
            var message = Settle(SyncAll());
            ModelWatch.Reloaded(OwnerWindow);
            Tell(message, "Обновлено вставок: " + Items.Count);
        }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Compares with the default equality comparer and raises the caller's property name, so a
        /// property setter needs no string argument.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnChanged(name);
            return true;
        }

        #endregion
    }
}
