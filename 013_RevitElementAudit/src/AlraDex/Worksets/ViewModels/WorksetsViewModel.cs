/*
 * Drives a WPF window for Revit worksets: it lists the worksets and lets the user create, rename,
 * toggle visibility in new views, set the active one, delete one, and move elements into a target
 * workset, taking them either from the current selection or from checked categories. Refresh is
 * the hub: it merges fresh workset data into the existing row objects, restores or replaces the
 * move target, and recomputes the move count and preview. The model watcher calls Matters,
 * ModelChanged and RevitChanged, and each action calls Refresh itself after editing the model.
 * Pending visibility edits are found by comparing each row's checkbox with _visibilityBaseline,
 * which holds the model's own values. Categories are scanned over the whole model only when the
 * "by categories" source is in use.
 */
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
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.Core.Presets;
using AlraDex.Core.Watch;
using AlraDex.Core.Views;
using AlraDex.Worksets.Services;

namespace AlraDex.Worksets.ViewModels
{
    public class WorksetsViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance, IFollowsRevit
    {
        /// <summary>
        /// Used as the caption of every message and confirmation this window shows.
        /// </summary>
        private const string DialogTitle = "AlraDex: Рабочие наборы";

        private readonly UIDocument _uidoc;
        private readonly Autodesk.Revit.DB.Document _doc;
        /// <summary>
        /// Holds rows whose worksets vanished from the model, keyed by integer id. MergeWorksets
        /// can reinsert the same row object if a workset with that id and the same name appears
        /// again.
        /// </summary>
        private readonly RowReserve<int, WorksetItemViewModel> _removed = new RowReserve<int, WorksetItemViewModel>();
        /// <summary>
        /// Remembers the user's move target across refreshes. Refresh asks it whether the target is
        /// kept, has come back, or must be replaced, and the MoveTarget setter calls Forget on each
        /// accepted user choice.
        /// </summary>
        private readonly ChoiceKeeper<int> _targetChoice = new ChoiceKeeper<int>();
        /// <summary>
        /// MoveTarget reads and writes go through this. Refresh wraps the merge in its Rebuild
        /// scope, and a value that Offer refuses leaves the target unchanged.
        /// </summary>
        private readonly ListChoice<WorksetItemViewModel> _targetList = new ListChoice<WorksetItemViewModel>();
        /// <summary>
        /// Result of the last category scan. It is null after RefreshCategories drops the category
        /// list.
        /// </summary>
        private List<CategoryBucket> _buckets;

        private bool _isWorkshared;
        private MoveSource _source = MoveSource.Selection;
        private string _searchText = string.Empty;
        private string _newNames = string.Empty;
        /// <summary>
        /// Holds the ids, as decimal strings, of worksets whose model value of VisibleInNewViews
        /// was true at the last merge. A row counts as edited when its checkbox disagrees with
        /// membership: for example, id 123 is in the set but the row is unchecked.
        /// </summary>
        private HashSet<string> _visibilityBaseline = new HashSet<string>();
        private WorksetItemViewModel _moveTarget;
        private int _moveCount;
        private string _selectionNote;
        private string _categoriesNote = string.Empty;
        private bool _scanning;
        private string _toastMessage;
        private bool _toastVisible;
        private DispatcherTimer _toastTimer;
        /// <summary>
        /// Numeric category ids that were checked when the category list was dropped. The next scan
        /// re-checks them and then clears this field.
        /// </summary>
        private HashSet<long> _keptChecks;
        /// <summary>
        /// Selection size last read by CountSelection; RecalcMove uses it in selection mode.
        /// </summary>
        private int _selectionCount;

        public WorksetsViewModel(UIDocument uidoc)
        {
            _uidoc = uidoc;
            // A null UIDocument gives a null document; CountSelection guards against it.
            _doc = uidoc == null ? null : uidoc.Document;
            Items = new ObservableCollection<WorksetItemViewModel>();
            // The default view of Items is filtered through FilterItem, and SearchText refreshes
            // it.
            ItemsView = CollectionViewSource.GetDefaultView(Items);
            ItemsView.Filter = FilterItem;
            Categories = new ObservableCollection<CategoryItemViewModel>();
            // Focus receives an accessor for the rows and a predicate that marks rows with
            // unapplied visibility edits.
            Focus = new WorksetFocus(
                () => Items,
                r => { var item = r as WorksetItemViewModel; return item != null && VisibilityEdited(item); });
            Move = new MovePreview();

            SourceOptions = new List<Option<MoveSource>>
            {
                new Option<MoveSource>(MoveSource.Selection, "выделенные в модели"),
                new Option<MoveSource>(MoveSource.Categories, "по категориям"),
            };

            // The CanExecute predicates below are re-evaluated when
            // CommandManager.InvalidateRequerySuggested is called, which RecalcMove, the
            // MoveTarget setter and the row change handler do.
            RefreshCommand = new RelayCommand(_ => RefreshAll());
            CreateCommand = new RelayCommand(_ => CreateWorksets(), _ => HasNamesToCreate);
            ApplyRenamesCommand = new RelayCommand(_ => ApplyRenames(), _ => RenamedCount > 0);
            ApplyVisibilityCommand = new RelayCommand(_ => ApplyVisibility(), _ => VisibilityChanged);
            SetActiveCommand = new RelayCommand(o => SetActive(o as WorksetItemViewModel));
            DeleteCommand = new RelayCommand(o => DeleteOne(o as WorksetItemViewModel));
            MoveCommand = new RelayCommand(_ => MoveElements(), _ => CanMove);
            AddSelectionCommand = new RelayCommand(_ => AddSelection(), _ => Source == MoveSource.Selection);
            AllCategoriesCommand = new UiCommand(_ => SetAllCategories(true));
            NoCategoriesCommand = new UiCommand(_ => SetAllCategories(false));

            // The presets bar stores and restores the text of NewNames under the key "worksets".
            Presets = new PresetBarViewModel(
                "worksets",
                () => NewNames ?? string.Empty,
                body => NewNames = body ?? string.Empty);

            // The first load also reads element counts. The category scan waits until the
            // categories source is chosen.
            Refresh(true);
        }

        #region Runtime state

        public WatchMode WatchMode
        {
            get { return WatchMode.Immediately; }
        }

        /// <summary>
        /// Создание, переименование, видимость, перенос — читатель согласился
        /// обновиться сам; проверку своих действий он выполняет сам.
        /// </summary>
        public bool WatchOwnEdits
        {
            // Each action below calls Refresh itself after it edits the model.
            get { return false; }
        }

        /// <summary>
        /// Пришёл ли этот разбор именно на нас.
        /// </summary>
        public bool Matters(ModelChange change)
        {
            // The checks run cheapest first. A whole-model change skips the rest, and TableChanged
            // collects the worksets, without counts, only when the earlier checks fail.
            return change != null && (change.Whole || ElementsTouched(change) || TableChanged());
        }

        /// <summary>
        /// Справочник не меняется от правок элементов. Пересчёт наборов
        /// обходит всю модель, поэтому проходит только если разбор показал
        /// изменения справочника или состояние наборов.
        /// </summary>
        public void ModelChanged(ModelChange change)
        {
            // Touched decides whether counts are re-read and categories rescanned. A change to the
            // table alone triggers only a refresh without counts.
            bool touched = change.Whole || ElementsTouched(change);
            if (!touched && !TableChanged())
            {
                return;
            }

            string note = Refresh(touched);
            if (touched)
            {
                RefreshCategories();
            }
            if (note != null)
            {
                ShowToast(note, 5);
            }
        }

        /// <summary>Изменился справочник наборов или состояние набора.</summary>
        private bool TableChanged()
        {
            // A switch between workshared and not workshared counts as a change on its own.
            if (WorksetService.IsWorkshared(_doc) != _isWorkshared)
            {
                return true;
            }
            if (!_isWorkshared)
            {
                return false;
            }
            // Collecting without counts is enough here; only the table fields are compared.
            var fresh = WorksetService.Collect(_doc, false);
            if (fresh.Count != Items.Count)
            {
                return true;
            }
            // The rows are indexed by integer id so each fresh workset can be matched. An id that
            // is not found means a workset was added.
            var known = new Dictionary<int, WorksetItemViewModel>();
            foreach (WorksetItemViewModel row in Items)
            {
                known[row.Id.IntegerValue] = row;
            }
            foreach (WorksetInfo info in fresh)
            {
                WorksetItemViewModel row;
                if (!known.TryGetValue(info.Id.IntegerValue, out row))
                {
                    return true;
                }
                // Owner treats null as empty. Visibility is compared against the baseline, not the
                // row's checkbox, so a pending user edit is not taken for a model change.
                if (string.Equals(row.Name, info.Name, StringComparison.Ordinal)
                    && row.IsOpen == info.IsOpen && row.IsActive == info.IsActive
                    && string.Equals(row.Owner ?? string.Empty, info.Owner ?? string.Empty, StringComparison.Ordinal)
                    && (_visibilityBaseline.Contains(Key(row)) == info.VisibleInNewViews))
                {
                    continue;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Тронут ли переносом какой-либо из наборов окна. Если нет — счёт
        /// переносов и состав наборов не меняются, окно не трогается.
        /// </summary>
        private bool ElementsTouched(ModelChange change)
        {
            // With no worksharing there are no rows, so element edits cannot concern the window.
            if (!IsWorkshared)
            {
                return false;
            }
            if (change.HasDeleted)
            {
                // дешёвого способа узнать набор
                // уже удалённого элемента нет
                return true;
            }
            // Ids of the worksets shown in the window. An element counts only if its workset is
            // one of these.
            var sets = new HashSet<int>();
            foreach (WorksetItemViewModel row in Items)
            {
                sets.Add(row.Id.IntegerValue);
            }
            // Added and modified ids are checked one by one, and the first element on a listed
            // workset is enough. Ids whose workset lookup throws are skipped.
            foreach (ElementId id in change.Added.Concat(change.Modified))
            {
                WorksetId set;
                try
                {
                    set = _doc.GetWorksetId(id);
                }
                catch
                {
                    continue;
                }
                if (set != null && sets.Contains(set.IntegerValue))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Операция в Revit завершилась — пересчёт.</summary>
        public void RevitChanged(RevitChange change)
        {
            // Only a returned operation leads to a refresh, and it skips the whole-model recount.
            if (change == null || !change.Returned)
            {
                return;
            }
            string note = Refresh(false);
            if (note != null)
            {
                ShowToast(note, 5);
            }
        }

        /// <summary>Обновить всё, включая чтение счётчиков по всей модели.</summary>
        private void RefreshAll()
        {
            // This explicit refresh also rescans categories and tells ModelWatch the window was
            // reloaded. The toast shows the merge notes for 5 seconds, or "Обновлено" for 2.5
            // seconds when there are none.
            string note = Refresh(true);
            RefreshCategories();
            ModelWatch.Reloaded(OwnerWindow);
            ShowToast(note ?? "Обновлено", note == null ? 2.5 : 5);
        }

        /// <summary>Перечитать справочник и сохранить наборы старыми объектами.</summary>
        private string Refresh(bool counts)
        {
            int keep;
            _isWorkshared = WorksetService.IsWorkshared(_doc);
            // The target is captured before the merge so ChoiceKeeper can compare it with the rows
            // that remain.
            WorksetItemViewModel named = _moveTarget;
            List<string> gone;
            List<string> back;

            // Both Rebuild scopes stay open while rows are inserted, removed and moved, and are
            // disposed before the target is settled.
            using (Focus.Rebuild())
            using (_targetList.Rebuild(_moveTarget))
            {
                gone = MergeWorksets(counts, out back);
            }

            string message = null;
            // Next receives whether a target existed, its id and all current ids, and reports the
            // id to keep in keep. Kept and Returned select the row with that id; Returned also
            // adds a note naming the target.
            ChoiceStep step = _targetChoice.Next(named != null, named == null ? 0 : named.Id.IntegerValue,
                Items.Select(i => i.Id.IntegerValue), out keep);
            switch (step)
            {
                case ChoiceStep.Kept:
                case ChoiceStep.Returned:
                    _moveTarget = Items.First(i => i.Id.IntegerValue == keep);
                    if (step == ChoiceStep.Returned)
                    {
                        message = WorksetNotes.TargetBack(_moveTarget.Name);
                    }
                    break;
                // The previous target disappeared, so the active workset, or else the first row,
                // becomes the target, and a note names both old and new.
                case ChoiceStep.Replaced:
                    _moveTarget = Items.FirstOrDefault(i => i.IsActive) ?? Items.FirstOrDefault();
                    message = WorksetNotes.TargetGone(named.Name, _moveTarget == null ? null : _moveTarget.Name);
                    break;
                default:
                    // Any other step uses the same fallback without a note.
                    _moveTarget = Items.FirstOrDefault(i => i.IsActive) ?? Items.FirstOrDefault();
                    break;
            }
            OnChanged("MoveTarget");
            OnChanged("CanMove");
            Focus.Settle();

            // Notes for removed worksets, returned worksets and the target are joined. Callers
            // show the result as a toast when it is not null.
            string dropped = Glue.Dotted(WorksetNotes.Gone(gone), WorksetNotes.Back(back), message);
            OnChanged("IsWorkshared");
            OnChanged("IsNotWorkshared");
            OnChanged("HasNamesToCreate");
            OnChanged("RenamedCount");
            OnChanged("RenameButtonText");
            OnChanged("HasRenames");
            OnChanged("VisibilityChanged");
            // The return value is not used. RecalcMove reads the updated _selectionCount.
            CountSelection();
            RecalcMove();
            return dropped;
        }

        /// <summary>Слить свежие наборы с имеющимися строками, сохраняя их объекты.</summary>
        private List<string> MergeWorksets(bool counts, out List<string> back)
        {
            // Each fresh workset takes one of three paths: an existing row is updated in place; a
            // reserved row with the same id and the same name is reinserted and listed in back;
            // otherwise a new row is built. Rows with no fresh workset are then removed to the
            // reserve and listed in the returned gone list.
            back = new List<string>();
            // When the model is not workshared the list is empty, so every row is removed below.
            List<WorksetInfo> worksets = IsWorkshared ? WorksetService.Collect(_doc, counts) : new List<WorksetInfo>();
            Dictionary<int, WorksetItemViewModel> old = new Dictionary<int, WorksetItemViewModel>();
            foreach (WorksetItemViewModel row in Items)
            {
                old[row.Id.IntegerValue] = row;
            }

            HashSet<int> alive = new HashSet<int>();
            bool changed = false;
            foreach (WorksetInfo info in worksets)
            {
                int key = info.Id.IntegerValue;
                alive.Add(key);

                WorksetItemViewModel row;
                string keyText = key.ToString();
                if (old.TryGetValue(key, out row))
                {
                    // Whether the row had an unapplied edit must be worked out against the old
                    // baseline before SetBaseline stores the model's current value; doing it after
                    // would compare against the new value.
                    bool edited = !(_visibilityBaseline.Contains(keyText) == row.VisibleInNewViews);
                    SetBaseline(keyText, info.VisibleInNewViews);
                    string before = row.Name;
                    row.Update(info, edited);
                    // Only a name change of an existing row forces a resort. Inserted rows are
                    // already placed by PlaceOf.
                    if (!string.Equals(before, row.Name, StringComparison.Ordinal))
                    {
                        changed = true;
                    }
                    continue;
                }

                if (_removed.TryTake(key, out row) && string.Equals(row.Name, info.Name, StringComparison.Ordinal))
                {
                    bool edited = !(_visibilityBaseline.Contains(keyText) == row.VisibleInNewViews);
                    SetBaseline(keyText, info.VisibleInNewViews);
                    row.Update(info, edited);
                    // A refresh without counts leaves fresh data uncounted, but a returned or new
                    // row has no count of its own, so it is counted singly here.
                    if (!info.Counted)
                    {
                        row.SetCount(WorksetService.Count(_doc, info.Id));
                    }
                    row.PropertyChanged += Item_PropertyChanged;
                    // Inserting at the sorted place keeps Items ordered without a full Sort.
                    Items.Insert(PlaceOf(row.Name), row);
                    back.Add(row.Name);
                    continue;
                }

                SetBaseline(keyText, info.VisibleInNewViews);
                row = new WorksetItemViewModel(info);
                if (!info.Counted)
                {
                    row.SetCount(WorksetService.Count(_doc, info.Id));
                }
                row.PropertyChanged += Item_PropertyChanged;
                Items.Insert(PlaceOf(row.Name), row);
            }

            List<string> gone = new List<string>();
            // A copy is iterated because Items changes inside the loop.
            foreach (WorksetItemViewModel row in Items.ToList())
            {
                if (alive.Contains(row.Id.IntegerValue))
                {
                    continue;
                }
                // The handler is detached before the row goes to the reserve, and reattached if
                // the row comes back.
                row.PropertyChanged -= Item_PropertyChanged;
                Items.Remove(row);
                _removed.Keep(row.Id.IntegerValue, row);
                gone.Add(row.Name);
            }

            if (changed)
            {
                Sort();
                // With an active search the filter is re-evaluated, because renamed rows may now
                // match differently.
                if (!string.IsNullOrWhiteSpace(_searchText))
                {
                    ItemsView.Refresh();
                }
            }
            return gone;
        }

        /// <summary>
        /// Keeps the baseline equal to the model value: a true value adds the id key and a false
        /// value removes it.
        /// </summary>
        private void SetBaseline(string key, bool visible)
        {
            if (visible)
            {
                _visibilityBaseline.Add(key);
            }
            else
            {
                _visibilityBaseline.Remove(key);
            }
        }

        /// <summary>
        /// The same culture-aware, case-insensitive order as Sort, with null treated as empty, so
        /// PlaceOf and Sort agree.
        /// </summary>
        private static int Compare(string first, string second)
        {
            return StringComparer.CurrentCultureIgnoreCase.Compare(first ?? string.Empty, second ?? string.Empty);
        }

        /// <summary>Позиция по имени в упорядоченном списке.</summary>
        private int PlaceOf(string name)
        {
            // This is a linear scan to the first row that sorts after the name, so equal names go
            // after existing ones. For rows "A", "C", the name "B" goes to index 1 and "C" to
            // index 2.
            int place = 0;
            while (place < Items.Count && Compare(Items[place].Name, name) <= 0)
            {
                place++;
            }
            return place;
        }

        private void Sort()
        {
            // OrderBy is stable. Each row is then moved to its index with Items.Move, so the same
            // objects are reordered rather than replaced. For [B, A], row A at index 1 is moved to
            // index 0.
            List<WorksetItemViewModel> order = Items
                .OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            for (int i = 0; i < order.Count; i++)
            {
                int place = Items.IndexOf(order[i]);
                if (place != i)
                {
                    Items.Move(place, i);
                }
            }
        }

        /// <summary>
        /// Rename and visibility flags raise their summary properties, and a name change on the
        /// move target updates the preview. Every row change then refreshes Focus and requeries the
        /// commands.
        /// </summary>
        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if ("IsRenamed" == e.PropertyName)
            {
                OnChanged("RenamedCount");
                OnChanged("RenameButtonText");
                OnChanged("HasRenames");
            }
            else if ("VisibleInNewViews" == e.PropertyName)
            {
                OnChanged("VisibilityChanged");
            }
            else if ("Name" == e.PropertyName && sender == _moveTarget)
            {
                UpdateMovePreview();
            }
            Focus.Refresh();
            CommandManager.InvalidateRequerySuggested();
        }

        public string CategoriesNote
        {
            get { return _categoriesNote; }
            private set
            {
                _categoriesNote = value;
                OnChanged("CategoriesNote");
            }
        }

        private HashSet<long> CheckedCategories()
        {
            // Category ids are turned into numbers so checks survive rebuilding the category
            // items.
            return new HashSet<long>(Categories.Where(c => c.IsChecked).Select(c => ElementIds.Number(c.Bucket.CategoryId)));
        }

        /// <summary>Категории просматриваются целиком только когда они нужны.</summary>
        private void RefreshCategories()
        {
            // Nothing has been scanned yet, so there are no checks to keep.
            if (Categories.Count == 0)
            {
                return;
            }
            HashSet<long> checks = CheckedCategories();
            // In category mode the list is rescanned now, with the same checks. Otherwise it is
            // dropped and the checks are parked in _keptChecks for the scan the Source setter
            // starts later.
            if (IsByCategories)
            {
                ScanCategories(checks);
                RecalcMove();
                return;
            }
            _keptChecks = checks;
            Categories.Clear();
            _buckets = null;
            CategoriesNote = string.Empty;
        }

        private void ScanCategories(HashSet<long> checks = null)
        {
            // IsScanning is reset in finally even when the scan throws.
            IsScanning = true;
            try
            {
                int views;
                int elementsOfViews;
                // The scan returns the buckets plus two counts of elements it left out, which go
                // into CategoriesNote.
                _buckets = CategoryScanner.Scan(_doc, out views, out elementsOfViews);

                List<string> leftOut = new List<string>();
                if (views > 0)
                {
                    leftOut.Add("элементы видов (аннотации, размеры, марки): " + views);
                }
                if (elementsOfViews > 0)
                {
                    leftOut.Add("набор не меняется: " + elementsOfViews);
                }
                CategoriesNote = "По категориям переносятся элементы модели."
                    + (leftOut.Count == 0 ? string.Empty : " Не войдут: " + string.Join("; ", leftOut) + ".");

                Categories.Clear();
                foreach (CategoryBucket bucket in _buckets)
                {
                    CategoryItemViewModel item = new CategoryItemViewModel(bucket);
                    // Checks are restored by numeric category id. A null set leaves every item
                    // unchecked.
                    if (checks != null && checks.Contains(ElementIds.Number(bucket.CategoryId)))
                    {
                        item.IsChecked = true;
                    }
                    // A change to any check recomputes the move count and preview.
                    item.PropertyChanged += (s, e) =>
                    {
                        if (e.PropertyName == "IsChecked") RecalcMove();
                    };
                    Categories.Add(item);
                }
                // Kept checks are applied only once.
                _keptChecks = null;
            }
            catch
            {
            }
            finally
            {
                IsScanning = false;
            }
        }

        private void AddSelection()
        {
            // A non-empty Error aborts with a message. Otherwise the selection is recounted and
            // the number of added elements is shown in a toast.
            ModelPicker.PickResult result = ModelPicker.Pick(OwnerWindow, _uidoc, null, null);
            if (!string.IsNullOrEmpty(result.Error))
            {
                TelretiaDialog.Message(OwnerWindow,
                    "Не удалось начать выбор." + Environment.NewLine + Environment.NewLine + result.Error,
                    DialogTitle);
                return;
            }
            int changed = result.Added;
            CountSelection();
            RecalcMove();
            if (changed > 0)
            {
                ShowToast("Добавлено элементов: " + changed);
            }
        }

        #endregion

        #region View state

        public bool IsWorkshared
        {
            get { return _isWorkshared; }
        }

        public bool IsNotWorkshared
        {
            get { return !IsWorkshared; }
        }

        public ObservableCollection<WorksetItemViewModel> Items { get; private set; }

        public ICollectionView ItemsView { get; private set; }

        public ObservableCollection<CategoryItemViewModel> Categories { get; private set; }

        public List<Option<MoveSource>> SourceOptions { get; private set; }

        public Window OwnerWindow { get; set; }

        public PresetBarViewModel Presets { get; private set; }

        public WorksetFocus Focus { get; private set; }

        public MovePreview Move { get; private set; }

        public string SearchText
        {
            get { return _searchText; }
            set
            {
                // An unchanged value does nothing. Otherwise the view is refiltered inside a Focus
                // rebuild, and Focus settles afterwards.
                if (!Set(ref _searchText, value, "SearchText"))
                {
                    return;
                }
                using (Focus.Rebuild())
                {
                    ItemsView.Refresh();
                }
                Focus.Settle();
            }
        }

        private bool FilterItem(object o)
        {
            WorksetItemViewModel item = o as WorksetItemViewModel;
            // Blank search text shows all rows. Otherwise the trimmed text must occur in
            // SearchBlob, ignoring case.
            return item != null
                && (string.IsNullOrWhiteSpace(_searchText) || item.SearchBlob.IndexOf(_searchText.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public string NewNames
        {
            get { return _newNames; }
            set
            {
                if (Set(ref _newNames, value, "NewNames"))
                {
                    OnChanged("HasNamesToCreate");
                    OnChanged("CreateButtonText");
                }
            }
        }

        /// <summary>
        /// One name per line. Splitting on both CR and LF yields empty pieces for CRLF, which are
        /// dropped, and whitespace-only lines are dropped after trimming. For example, "A\r\n
        /// \r\nB " gives "A" and "B". Duplicates are kept.
        /// </summary>
        private IEnumerable<string> ParsedNames
        {
            get
            {
                return (_newNames ?? string.Empty)
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(n => n.Trim())
                    .Where(n => n.Length != 0);
            }
        }

        /// <summary>
        /// Creating needs a workshared model as well as at least one name.
        /// </summary>
        public bool HasNamesToCreate
        {
            get { return IsWorkshared && ParsedNames.Any(); }
        }

        public string CreateButtonText
        {
            get { return "Создать: " + ParsedNames.Count(); }
        }

        public int RenamedCount
        {
            get { return Items.Count(i => i.IsRenamed); }
        }

        public string RenameButtonText
        {
            get { return "Применить имена: " + RenamedCount; }
        }

        public bool HasRenames
        {
            get { return RenamedCount > 0; }
        }

        /// <summary>Есть строки, у которых видимость изменена пользователем по сравнению с моделью.</summary>
        public bool VisibilityChanged
        {
            get { return Items.Any(VisibilityEdited); }
        }

        /// <summary>
        /// Same test as the baseline check in MergeWorksets and ApplyVisibility.
        /// </summary>
        private bool VisibilityEdited(WorksetItemViewModel i)
        {
            return !(_visibilityBaseline.Contains(Key(i)) == i.VisibleInNewViews);
        }

        /// <summary>
        /// The format matches keyText in MergeWorksets, so both look up the same baseline entries.
        /// </summary>
        private static string Key(WorksetItemViewModel i)
        {
            return i.Id.IntegerValue.ToString();
        }

        public MoveSource Source
        {
            get { return _source; }
            set
            {
                // RecalcMove runs at once with cached data. The posted work then scans categories
                // if needed and refreshes the selection count.
                if (!Set(ref _source, value, "Source"))
                {
                    return;
                }
                OnChanged("IsByCategories");
                RecalcMove();

                // «По категориям» собирает весь проект, работа переходит
                // в очередь Revit, чтобы окно не зависало
                RevitQueue.Post(OwnerWindow, app =>
                {
                    // Only an empty list is scanned, reusing the checks kept when it was dropped.
                    if (_source == MoveSource.Categories && Categories.Count == 0)
                    {
                        ScanCategories(_keptChecks);
                    }
                    CountSelection();
                    RecalcMove();
                }, "элементы для переноса");
            }
        }

        public bool IsByCategories
        {
            get { return _source == MoveSource.Categories; }
        }

        public WorksetItemViewModel MoveTarget
        {
            get { return _targetList.Shown(_moveTarget); }
            set
            {
                // Offer can refuse a value, for example one pushed by the list control while it is
                // being rebuilt, and the target then stays as it was.
                if (!_targetList.Offer(value))
                {
                    return;
                }
                if (!Set(ref _moveTarget, value, "MoveTarget"))
                {
                    return;
                }
                // A user choice resets ChoiceKeeper so later refreshes start from this target.
                _targetChoice.Forget();
                OnChanged("CanMove");
                UpdateMovePreview();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public int MoveCount
        {
            get { return _moveCount; }
            private set
            {
                if (Set(ref _moveCount, value, "MoveCount"))
                {
                    OnChanged("MoveButtonText");
                    OnChanged("CanMove");
                }
            }
        }

        public string MoveButtonText
        {
            get { return "Переместить: " + MoveCount; }
        }

        public bool CanMove
        {
            // Moving needs a workshared model, something to move and a target.
            get { return IsWorkshared && MoveCount > 0 && _moveTarget != null; }
        }

        public string SelectionNote
        {
            get { return _selectionNote; }
            private set { Set(ref _selectionNote, value, "SelectionNote"); }
        }

        public bool IsScanning
        {
            get { return _scanning; }
            private set { Set(ref _scanning, value, "IsScanning"); }
        }

        public string ToastMessage
        {
            get { return _toastMessage; }
            private set { Set(ref _toastMessage, value, "ToastMessage"); }
        }

        public bool ToastVisible
        {
            get { return _toastVisible; }
            private set { Set(ref _toastVisible, value, "ToastVisible"); }
        }

        private void ShowToast(string message, double seconds = 2.5)
        {
            ToastMessage = message;
            ToastVisible = true;
            // One timer is created lazily and reused. Its tick hides the toast and stops it.
            if (_toastTimer == null)
            {
                _toastTimer = new DispatcherTimer();
                _toastTimer.Tick += (s, e) => { ToastVisible = false; _toastTimer.Stop(); };
            }
            // Stopping before setting the interval restarts the countdown, so a new toast gets its
            // full time.
            _toastTimer.Stop();
            _toastTimer.Interval = TimeSpan.FromSeconds(seconds);
            _toastTimer.Start();
        }

        public ICommand RefreshCommand { get; private set; }

        public ICommand CreateCommand { get; private set; }

        public ICommand ApplyRenamesCommand { get; private set; }

        public ICommand ApplyVisibilityCommand { get; private set; }

        public ICommand SetActiveCommand { get; private set; }

        public ICommand DeleteCommand { get; private set; }

        public bool CanDelete
        {
            get { return WorksetService.CanDelete; }
        }

        public ICommand MoveCommand { get; private set; }

        public ICommand AddSelectionCommand { get; private set; }

        public ICommand AllCategoriesCommand { get; private set; }

        public ICommand NoCategoriesCommand { get; private set; }

        /// <summary>
        /// Each check change already calls RecalcMove through the item handler. The final call
        /// covers an empty list.
        /// </summary>
        private void SetAllCategories(bool value)
        {
            foreach (CategoryItemViewModel c in Categories)
            {
                c.IsChecked = value;
            }
            RecalcMove();
        }

        #endregion

        #region Actions

        /// <summary>
        /// Returns whether the count changed; no caller uses this. A failed read counts as zero.
        /// </summary>
        private bool CountSelection()
        {
            int count = 0;
            try
            {
                if (_uidoc != null)
                {
                    count = _uidoc.Selection.GetElementIds().Count;
                }
            }
            catch
            {
            }
            if (count == _selectionCount)
            {
                return false;
            }
            _selectionCount = count;
            return true;
        }

        private void RecalcMove()
        {
            // Selection mode uses the cached count and shows a hint when nothing is selected.
            // Category mode sums the counts of checked buckets: two checked buckets with 12 and 5
            // elements give 17.
            if (_source == MoveSource.Selection)
            {
                MoveCount = _selectionCount;
                SelectionNote = _selectionCount == 0
                    ? "Ничего не выделено. Нажмите «Выбрать в модели»: окно спрячется на время выбора и вернётся само."
                    : (string)null;
            }
            else
            {
                MoveCount = Categories.Where(c => c.IsChecked).Sum(c => c.Count);
                SelectionNote = (string)null;
            }
            UpdateMovePreview();
            CommandManager.InvalidateRequerySuggested();
        }

        private void UpdateMovePreview()
        {
            // Kinds are combined by bitwise OR, only over checked categories that have elements.
            // In selection mode the kind stays None.
            MoveKinds moved = MoveKinds.None;
            if (_source == MoveSource.Categories)
            {
                foreach (CategoryItemViewModel c in Categories.Where(c => c.IsChecked && c.Count > 0))
                {
                    moved |= MovePreview.KindOf(ElementIds.Number(c.Bucket.CategoryId));
                }
            }
            Move.Update(_source == MoveSource.Categories, MoveCount, _moveTarget == null ? null : _moveTarget.Name, moved);
        }

        private void CreateWorksets()
        {
            // Names are parsed once, so the text cleared below does not affect the call.
            List<string> names = ParsedNames.ToList();
            if (names.Count == 0)
            {
                return;
            }
            WorksetOpResult res = WorksetService.Create(_doc, names);
            // The text box is cleared after the call regardless of failures, which are reported
            // separately.
            NewNames = string.Empty;
            Refresh(false);
            Report(res, "Создано наборов: " + res.Done);
        }

        private void ApplyRenames()
        {
            // Each pending row is renamed with its own call. Done counts and failures are summed
            // into one result.
            List<WorksetItemViewModel> pending = Items.Where(i => i.IsRenamed).ToList();
            if (pending.Count == 0)
            {
                return;
            }
            WorksetOpResult total = new WorksetOpResult();
            foreach (WorksetItemViewModel item in pending)
            {
                WorksetOpResult res = WorksetService.Rename(_doc, item.Id, item.EditName.Trim());
                total.Done += res.Done;
                total.Failures.AddRange(res.Failures);
            }
            Refresh(false);
            Report(total, "Переименовано: " + total.Done);
        }

        private void ApplyVisibility()
        {
            // Only rows that disagree with the model are sent. The following Refresh then brings
            // the baseline up to the applied values.
            List<KeyValuePair<WorksetId, bool>> values = Items
                .Where(i => !(_visibilityBaseline.Contains(Key(i)) == i.VisibleInNewViews))
                .Select(i => new KeyValuePair<WorksetId, bool>(i.Id, i.VisibleInNewViews))
                .ToList();
            if (values.Count == 0)
            {
                return;
            }
            WorksetOpResult res = WorksetService.SetVisibleInNewViews(_doc, values);
            Refresh(false);
            Report(res, "Видимость обновлена: " + res.Done);
        }

        private void SetActive(WorksetItemViewModel item)
        {
            if (item == null)
            {
                return;
            }
            WorksetOpResult res = WorksetService.SetActive(_doc, item.Id);
            Refresh(false);
            Report(res, "Активный набор: " + item.Name);
        }

        private void DeleteOne(WorksetItemViewModel item)
        {
            if (item == null)
            {
                return;
            }
            // DeleteTarget chooses another row to receive the elements. A null result means there
            // is only one workset.
            WorksetItemViewModel reserve = WorksetFocus.DeleteTarget<WorksetItemViewModel>(Items, item);
            if (reserve == null)
            {
                TelretiaDialog.Message(OwnerWindow, "Это единственный рабочий набор, удалить его нельзя.", DialogTitle);
                return;
            }
            if (!TelretiaDialog.Confirm(OwnerWindow,
                "Удалить рабочий набор «" + item.Name + "»?" + "\n" + "\n"
                + "Элементы из него будут перенесены в «" + reserve.Name + "»." + "\n"
                + "Действие необратимо.",
                DialogTitle))
            {
                return;
            }
            WorksetOpResult res = WorksetService.Delete(_doc, item.Id, reserve.Id);
            // Counts are re-read because the receiving workset gained elements.
            Refresh(true);
            Report(res, "Набор удалён, элементы перенесены в «" + reserve.Name + "»");
        }

        private void MoveElements()
        {
            // Reads the target through the MoveTarget getter, which goes through _targetList.
            if (MoveTarget == null)
            {
                return;
            }

            ICollection<ElementId> ids;
            string what;
            if (_source == MoveSource.Selection)
            {
                try
                {
                    // The selection is read again now rather than taken from the cached count. A
                    // failed read gives an empty list, which then ends the move.
                    ids = _uidoc.Selection.GetElementIds();
                }
                catch
                {
                    ids = new List<ElementId>();
                }
                what = "выделенных элементов: " + ids.Count;
            }
            else
            {
                // Category mode moves the elements stored in the checked buckets of the last scan.
                ids = Categories.Where(c => c.IsChecked).SelectMany(c => c.Bucket.Elements).ToList();
                int chosen = Categories.Count(c => c.IsChecked);
                what = "элементов: " + ids.Count + " из категорий: " + chosen;
            }
            if (ids.Count == 0)
            {
                return;
            }

            if (!TelretiaDialog.Confirm(OwnerWindow,
                "Перенести в рабочий набор «" + MoveTarget.Name + "»" + "\n"
                + what + "?" + "\n" + "\n"
                + "Действие можно отменить в Revit (Ctrl+Z).",
                DialogTitle))
            {
                return;
            }

            WorksetOpResult res = WorksetService.MoveElements(_doc, ids, MoveTarget.Id);
            // Counts are re-read after the move. In category mode the list is rescanned with no
            // kept checks, so every category starts unchecked.
            Refresh(true);
            if (_source == MoveSource.Categories)
            {
                ScanCategories(null);
            }
            Report(res, "Перенесено элементов: " + res.Done);
        }

        private void Report(WorksetOpResult res, string successText)
        {
            // A clean result gets a toast. Failures get a dialog listing the first 10, plus a line
            // for the rest: 13 failures show 10 lines and "… и ещё 3".
            if (res.Failures.Count == 0)
            {
                ShowToast(successText);
                return;
            }
            string text = successText + "\n"
                + "Не удалось: " + res.Failures.Count + "\n" + "\n"
                + string.Join("\n", res.Failures.Take(10));
            if (res.Failures.Count > 10)
            {
                text += "\n" + "… и ещё " + (res.Failures.Count - 10);
            }
            TelretiaDialog.Message(OwnerWindow, text, DialogTitle);
        }

        #endregion

        #region Plumbing

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Raises PropertyChanged and returns true only when the value differs. Every caller passes
        /// the name explicitly.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            OnChanged(name);
            return true;
        }

        #endregion
    }
}
