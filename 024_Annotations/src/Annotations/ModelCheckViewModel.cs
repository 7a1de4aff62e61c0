/*
 * Backs a window that lists issues found by one model check: mirrored instances, a missing mark,
 * warnings or duplicates, chosen by the MarkStyle passed in. The issues live in Items as IssueRow
 * objects, seen through a filtered view grouped by IssueRow.Group. A fresh CheckResult enters
 * through Apply, which merges rows and then runs FinishApply to resync categories, refresh the
 * view and raise notifications. Revit model changes arrive through ModelChanged: Mirrored and
 * NoMark lists are patched per element, while Warnings, Duplicates and whole-model changes set the
 * stale flag instead. The commands act on shown or marked rows and then call Refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using a;
using Localization;
using AlraDex.Core.Watch;
using AlraDex.Core.Views;
using AlraDex.ModelCheck.Models;

namespace Annotations
{
    /// <summary>
    /// Модель окна проверок.
    /// </summary>
    public partial class ModelCheckViewModel : INotifyPropertyChanged, IWatchesModel, IModelWatcher
    {
        const string DialogTitle = "AlraDex: Проверки модели";

        const string StaleNote = "Список мог устареть: модель изменилась. Нажмите «Обновить».";

        readonly UIDocument _uidoc;
        readonly Document _doc;
        readonly DispatcherTimer _toastTimer;

        /// <summary>
        /// Last result passed to Apply; null until then, which makes Overlaps ignore every change
        /// and NothingFound stay false.
        /// </summary>
        CheckResult _result;
        /// <summary>
        /// Set when a change cannot be patched into the list; disables DeleteCommand and makes
        /// DeleteAll return early.
        /// </summary>
        bool _stale;
        /// <summary>
        /// Raised by Update during a merge and read and cleared by FinishApply, so several row
        /// updates cost at most one view refresh.
        /// </summary>
        bool _refilter;
        bool _regroup;               // группы надо пересобрать
        /// <summary>
        /// True while CategoryOptions or MarkParams are being rebuilt; the CategoryFilter setter
        /// ignores writes made during that time.
        /// </summary>
        bool _syncing;
        MarkStyle _kind;
        string _markParam;
        // Встроенный параметр Марка — это метка, а не имя параметра.
        const string BuiltInMark = "Марка (встроенный)";
        string _categoryFilter;
        /// <summary>
        /// True while AllShownChecked sets every shown row, so OnMarksChanged does not recompute
        /// editing state once per row.
        /// </summary>
        bool _bulkMarking;
        bool _justDeleted;
        string _toastMessage;
        bool _toastVisible;

        /// <summary>
        /// A null uidoc leaves _doc null, and the model-touching methods check for that and return.
        /// </summary>
        public ModelCheckViewModel(UIDocument uidoc, MarkStyle kind)
        {
            _uidoc = uidoc;
            _doc = uidoc?.Document;
            _kind = kind;

            Items = new ObservableCollection<IssueRow>();
            // The default view wraps Items, so filtering and grouping never change the collection
            // itself.
            ItemsView = CollectionViewSource.GetDefaultView(Items);
            ItemsView.Filter = Filter;
            ItemsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(IssueRow.Group)));

            // The option with a null value stands for no category filter.
            CategoryOptions = new ObservableCollection<ChoiceOption<string>> { new ChoiceOption<string>(null, "Все") };
            CheckOptions = CheckCategory.All.Select(info => new ChoiceOption<MarkStyle>(info.Kind, info.Title)).ToList();

            RunCommand = new RelayCommand(_ => Refresh());
            ShowCommand = new RelayCommand(p => Show(p as IssueRow));
            // Each CanExecute predicate is checked again when UpdateEditingState calls
            // CommandManager.InvalidateRequerySuggested.
            SelectAllCommand = new RelayCommand(_ => SelectAll(), _ => Items.Count > 0);
            DeleteCommand = new RelayCommand(_ => DeleteAll(), _ => RemovableTotal > 0 && !_stale);
            IsolateCommand = new RelayCommand(_ => Isolate(), _ => MarkedCount > 0);
            DeleteMarkedCommand = new RelayCommand(_ => DeleteMarked(), _ => IsWarnings && MarkedCount > 0);
            UnjoinCommand = new RelayCommand(_ => Unjoin(), _ => IsWarnings && Items.Any(i => i.Issue.Joined && i.AnyMarked));
            ExportCommand = new UiCommand(_ => Export(), _ => Items.Count > 0);
            ClearSearchCommand = new UiCommand(_ => SearchText = string.Empty);

            // Each toast shows for 2.5 seconds; the Tick handler stops the timer so it fires only
            // once per ShowToast.
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            _toastTimer.Tick += (s, e) =>
            {
                if (s is DispatcherTimer timer) timer.Stop();
                ToastVisible = false;
            };
        }

        public Window OwnerWindow { get; set; }
        public ObservableCollection<IssueRow> Items { get; }
        public ICollectionView ItemsView { get; }

        public ObservableCollection<string> MarkParams { get; } = new ObservableCollection<string>();
        public ObservableCollection<ChoiceOption<string>> CategoryOptions { get; }
        public List<ChoiceOption<MarkStyle>> CheckOptions { get; }
        public ICommand RunCommand { get; }
        public ICommand ShowCommand { get; }
        public ICommand SelectAllCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand IsolateCommand { get; }
        public ICommand DeleteMarkedCommand { get; }
        public ICommand UnjoinCommand { get; }
        public ICommand ExportCommand { get; }
        public ICommand ClearSearchCommand { get; }
        public MarkStyle Kind => _kind;
        public CheckCategory Info => CheckCategory.FindForKind(_kind);
        public string Title => Info.Title;
        public string Hint => Info.LongDescription;
        public string EmptyText => Info.EmptyText;
        public bool IsDuplicates => _kind == MarkStyle.Duplicates;
        public bool IsWarnings => _kind == MarkStyle.Warnings;
        public bool IsNoMark => _kind == MarkStyle.NoMark;
        public string MarkParam => _markParam;

        /// <summary>
        /// Null selects the built-in Mark; a parameter name is passed only for the NoMark check
        /// when another parameter is chosen.
        /// </summary>
        string MarkName => IsNoMark && _markParam != BuiltInMark ? _markParam : null;

        /// <summary>Встроенная Марка и параметры проекта — варианты для выбора.</summary>
        void EnsureMarkParams()
        {
            // Fills the list only once, and only for the NoMark check.
            if (!IsNoMark || MarkParams.Count > 0) return;
            try
            {
                MarkParams.Add(BuiltInMark);
                foreach (string name in ModelHealthScanner.ListParameterNames(_doc))
                    if (name != BuiltInMark) MarkParams.Add(name);
            }
            catch { /* без доступа к модели — остаётся встроенное имя */ }

            // A saved choice is restored only if it is still in the list; for example, a saved
            // name missing from this model falls back to BuiltInMark.
            if (_markParam == null)
            {
                string saved = ModelCheckSettings.Load().MarkParam;
                _markParam = !string.IsNullOrEmpty(saved) && MarkParams.Contains(saved)
                    ? saved : BuiltInMark;
                OnPropertyChanged(nameof(MarkParam));
            }
        }

        /// <summary>
        /// Adds the names of closed worksets from the last result after the text; if JoinNames
        /// returns an empty string the text is returned unchanged.
        /// </summary>
        string Tail(string text)
        {
            string dropped = SummaryMessages.JoinNames(_result?.ClosedWorksets);
            // Any trailing period is trimmed first so the joined text ends up as "text. names".
            return dropped.Length > 0 ? text.TrimEnd().TrimEnd('.') + ". " + dropped : text;
        }

        /// <summary>
        /// KeptRows matches existing rows to new issues by GroupKey, calling Create for new issues
        /// and Update for matched rows; Sync then brings Items into line with that list.
        /// </summary>
        void Apply(CheckResult result)
        {
            _result = result;

            List<IssueRow> kept = CollectionMerge.KeptRows(Items, result.Issues, row => GroupKey(row.Issue),
                GroupKey, Create, Update);
            CollectionMerge.Sync(Items, kept);

            FinishApply();
        }

        IssueRow Create(CheckIssue part)
        {
            var row = new IssueRow(part);
            // Checkbox changes on the row reach OnMarksChanged, which refreshes the command
            // states.
            row.MarksChanged += OnMarksChanged;
            return row;
        }

        /// <summary>
        /// Renew says whether the row's content changed and, through group, whether its group
        /// changed; the flags are only set here and are cleared in FinishApply.
        /// </summary>
        void Update(IssueRow row, CheckIssue fresh)
        {
            bool group;
            if (row.Renew(fresh, out group))
                _refilter = true;
            if (group)
                _regroup = true;
        }

        /// <summary>
        /// The key is order-independent: group "W" with ids 42 and 7 gives "W|7,42" whichever order
        /// the ids come in; a null group gives "|7,42".
        /// </summary>
        static string GroupKey(CheckIssue issue) => (issue.Group ?? string.Empty) + "|"
            + string.Join(",", issue.Ids.Select(id => id.Value).OrderBy(v => v));

        /// <summary>
        /// Refreshes the view only when needed: a category filter was reset, a group changed, or
        /// content changed while a category or search filter is active, since without a filter
        /// changed content cannot hide or show rows.
        /// </summary>
        void FinishApply()
        {
            bool categories = SyncCategories();
            bool filtered = !string.IsNullOrEmpty(_categoryFilter) || !string.IsNullOrWhiteSpace(_searchText);

            if (categories || _regroup || (_refilter && filtered))
                ItemsView.Refresh();

            _refilter = false;
            _regroup = false;

            // Notifications go out under property names taken from StringTable.
            OnPropertyChanged(StringTable.GetString28());
            OnPropertyChanged(StringTable.GetString60());
            OnPropertyChanged(StringTable.GetString61());
            OnPropertyChanged(StringTable.GetString62());
            OnPropertyChanged(StringTable.GetString63());
            OnPropertyChanged(StringTable.GetString51());
            OnPropertyChanged(StringTable.GetString52());
            OnPropertyChanged(StringTable.GetString64());
            UpdateEditingState();
        }

        bool SyncCategories()
        {
            // Category names from current rows, without empties or duplicates, sorted.
            List<string> present = Items.Select(i => i.Issue.Category)
                .Where(c => !string.IsNullOrEmpty(c)).Distinct().OrderBy(c => c).ToList();

            // Existing ChoiceOption objects are reused where their value is still present, so the
            // same instances stay in CategoryOptions.
            var options = new List<ChoiceOption<string>>
            {
                CategoryOptions.FirstOrDefault(o => o.Value == null) ?? new ChoiceOption<string>(null, "Все")
            };
            foreach (string name in present)
                options.Add(CategoryOptions.FirstOrDefault(o => o.Value == name)
                    ?? new ChoiceOption<string>(name, name));

            // _syncing keeps the CategoryFilter setter from taking writes while the options are
            // replaced.
            _syncing = true;
            try { CollectionMerge.Sync(CategoryOptions, options); }
            finally { _syncing = false; }

            bool reset = false;
            // If the chosen category no longer has any rows, the filter is cleared and true is
            // returned so FinishApply refreshes the view.
            if (_categoryFilter != null && !present.Contains(_categoryFilter))
            {
                _categoryFilter = null;   // выбранная категория исчезла — не оставлять пустой вид
                reset = true;
            }
            // Raised every time so bindings read the selection again after the option list
            // changed.
            OnPropertyChanged(nameof(CategoryFilter));
            return reset;
        }

        static void EnsureSync()
        {
            try
            {
                System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(
                    System.Windows.Threading.DispatcherPriority.Background, new Action(() => { }));
            }
            catch { }
        }

        public WatchLevel WatchMode => WatchLevel.Modeless;

        public bool WatchOwnEdits => false;

        /// <summary>
        /// Decides whether a change concerns this list. Whole-model changes always do. Parameter
        /// changes do for NoMark, and deletions do when they touch a listed element. For Warnings
        /// and Duplicates, changes are ignored once the list is already stale, because nothing more
        /// can be marked.
        /// </summary>
        public bool Overlaps(ModelChange change)
        {
            if (change == null || _result == null) return false;
            if (change.Whole) return true;

            if (IsNoMark && change.HasAny(typeof(ParameterElement))) return true;

            if (change.HasDeleted && Items.Any(i => change.Affects(i.Issue.Ids)))
                return true;

            switch (_kind)
            {
                case MarkStyle.Mirrored:
                    return change.HasAny(typeof(FamilyInstance));
                case MarkStyle.NoMark:
                    return Affected(change).Count > 0;
                case MarkStyle.Warnings:
                    return !_stale && RelevantToWarnings(change);
                case MarkStyle.Duplicates:
                    return !_stale && RecheckSelf(change);
                default:
                    return false;
            }
        }

        /// <summary>
        /// DropDeleted runs before the kind-specific recheck so removed ids leave the rows first;
        /// FinishApply and UpdateStatus run last for every accepted change.
        /// </summary>
        public void ModelChanged(ModelChange change)
        {
            if (_doc == null || !Overlaps(change)) return;

            if (IsNoMark && !change.Whole && change.HasAny(typeof(ParameterElement)))
            {
                // The new parameter could change which elements lack a mark, so the list is also
                // marked stale.
                RefreshParamList(); // появился новый параметр Марка — пополнить список без перезапуска
                _stale = true;
            }

            DropDeleted(change);

            if (change.Whole)
            {
                _stale = true;
            }
            else
            {
                // Mirrored and NoMark rows are rechecked element by element; Warnings and
                // Duplicates cannot be patched locally, so they only become stale.
                switch (_kind)
                {
                    case MarkStyle.Mirrored:
                    case MarkStyle.NoMark:
                        RecheckChanged(change);
                        break;
                    case MarkStyle.Warnings:
                        if (RelevantToWarnings(change)) _stale = true;
                        break;
                    case MarkStyle.Duplicates:
                        if (RecheckSelf(change)) _stale = true;
                        break;
                }
            }

            FinishApply();
            UpdateStatus();
        }

        /// <summary>
        /// Any added, modified or deleted element counts.
        /// </summary>
        static bool RelevantToWarnings(ModelChange change)
            => change.Added.Count > 0 || change.Modified.Count > 0 || change.HasDeleted;

        /// <summary>
        /// True at the first affected id that resolves to a model element; ids whose lookup throws
        /// are skipped.
        /// </summary>
        bool RecheckSelf(ModelChange change)
        {
            foreach (ElementId id in Affected(change))
            {
                Element element;
                try { element = _doc.GetElement(id); }
                catch { continue; }
                if (ModelHealthScanner.IsModelElement(element)) return true;
            }
            return false;
        }

        /// <summary>
        /// Without ModelInstances every added and modified id counts; otherwise RelatedOf narrows
        /// the result to those instances.
        /// </summary>
        static List<ElementId> Affected(ModelChange change)
            => change.ModelInstances == null
                ? change.Added.Concat(change.Modified).ToList()
                : change.RelatedOf(change.ModelInstances);

        /// <summary>Удалённый в Revit экземпляр не должен маячить в списке со сломанной ссылкой.</summary>
        void DropDeleted(ModelChange change)
        {
            if (!change.HasDeleted) return;

            // Iterates over a copy because rows can be removed inside the loop.
            foreach (IssueRow row in Items.ToList())
            {
                List<ElementId> deleted = change.RelatedOf(row.Issue.Ids);
                if (deleted.Count == 0) continue;

                var keys = new HashSet<long>(deleted.Select(id => id.Value));
                // The issue's Ids list is edited in place.
                row.Issue.Ids.RemoveAll(id => keys.Contains(id.Value));
                // A duplicate needs at least two copies to still be an issue. For example, a pair
                // with one copy deleted leaves one id and the row goes, while three copies with
                // one deleted keep the row and its elements are resolved again.
                int required = _kind == MarkStyle.Duplicates ? 2 : 1;
                if (row.Issue.Ids.Count < required)
                {
                    Items.Remove(row);
                    continue;
                }

                if (_kind == MarkStyle.Duplicates)
                    ModelHealthScanner.ResolveIssueElements(_doc, row.Issue);

                row.RefreshMarked();
                _refilter = true;
            }
        }

        /// <summary>
        /// Checks each changed element again with the single-element scanner method for the current
        /// kind; ids that fail lookup or resolve to null are skipped.
        /// </summary>
        void RecheckChanged(ModelChange change)
        {
            List<ElementId> related = _kind == MarkStyle.Mirrored
                ? change.OfTypes(typeof(FamilyInstance))
                : Affected(change);
            if (related.Count == 0) return;

            var issues = new List<CheckIssue>();
            foreach (ElementId id in related)
            {
                Element element;
                try { element = _doc.GetElement(id); }
                catch { continue; }
                if (element == null) continue;

                CheckIssue issue = _kind == MarkStyle.Mirrored
                    ? ModelHealthScanner.CheckMirroredInstance(_doc, element as FamilyInstance)
                    : ModelHealthScanner.CheckEmptyStringParameter(_doc, element, MarkName, out _);
                if (issue != null) issues.Add(issue);
            }

            var touched = new HashSet<long>(related.Select(id => id.Value));
            // The set of rechecked ids, a key taken from the first id, and Create and Update go to
            // CollectionMerge.Merge; its rows are then ordered by RowId and synced into Items.
            MergeResult<IssueRow> merged = CollectionMerge.Merge(Items, issues, touched, RowId,
                issue => issue.Ids[0].Value, Create, Update, null);

            CollectionMerge.Sync(Items, merged.Rows.OrderBy(r => RowId(r)).ToList());
        }

        /// <summary>
        /// A row with no ids gets long.MinValue and sorts first.
        /// </summary>
        static long RowId(IssueRow row)
            => row.Issue.Ids.Count > 0 ? row.Issue.Ids[0].Value : long.MinValue;

        /// <summary>Пополнить список параметров Марки, сохранив выбранный.</summary>
        void RefreshParamList()
        {
            List<string> names;
            try { names = ModelHealthScanner.ListBoundParameterNames(_doc); }
            catch { return; }

            var all = new HashSet<string>(names);
            foreach (string name in MarkParams) all.Add(name);
            all.Remove(BuiltInMark);

            var ordered = new List<string> { BuiltInMark };
            ordered.AddRange(all.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase));

            // The selection is saved before Replace and restored after it, then announced.
            string keep = _markParam;
            _syncing = true;
            try { CollectionSync.Replace(MarkParams, ordered); }
            finally { _syncing = false; }
            _markParam = keep;
            OnPropertyChanged(nameof(MarkParam));
        }

        void UpdateStatus()
        {
            // For example, three rows holding 2, 2 and 3 elements give a row count of 3 and an
            // element total of 7 between the StringTable texts.
            string text = Items.Count == 0
                ? Info.EmptyText
                : StringTable.GetString53() + Items.Count + StringTable.GetString54() + Items.Sum(i => i.Issue.Ids.Count);
            text = Tail(text);
            // When stale, the trailing period is trimmed before the stale suffix is appended.
            StatusText = _stale ? text.TrimEnd().TrimEnd('.') + StringTable.GetString66() : text;
        }

        string _searchText = string.Empty;

        public string SearchText
        {
            get => _searchText;
            set
            {
                // Null is stored as an empty string, so Filter never sees null.
                if (SetField(ref _searchText, value ?? string.Empty))
                    FilterChanged();
            }
        }

        public string CategoryFilter
        {
            get => _categoryFilter;
            set
            {
                // Writes from the combo box during a category rebuild are ignored.
                if (_syncing) return;
                if (SetField(ref _categoryFilter, value))
                    FilterChanged();
            }
        }

        /// <summary>
        /// A row passes when its category matches exactly, if one is chosen, and SearchBlob holds
        /// the trimmed search text, ignoring case; a search of only whitespace lets every row
        /// through.
        /// </summary>
        bool Filter(object item)
        {
            if (!(item is IssueRow vm)) return false;
            if (!string.IsNullOrEmpty(_categoryFilter) && vm.Issue.Category != _categoryFilter) return false;
            if (!string.IsNullOrWhiteSpace(_searchText)
                && vm.SearchBlob.IndexOf(_searchText.Trim(), StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            return true;
        }

        void FilterChanged()
        {
            ItemsView.Refresh();
            OnPropertyChanged(StringTable.GetString28());
            OnPropertyChanged(StringTable.GetString63());
            OnPropertyChanged(StringTable.GetString68());
        }

        /// <summary>
        /// Marked ids from all rows, de-duplicated by Value keeping the first, so an element marked
        /// in two rows counts once.
        /// </summary>
        List<ElementId> MarkedIds() => Items
            .SelectMany(i => i.MarkedIds)
            .GroupBy(id => id.Value)
            .Select(g => g.First())
            .ToList();

        public int MarkedCount => MarkedIds().Count;
        public string MarkedText => UnjoinMessages.DescribeUnjoined(MarkedCount);
        /// <summary>
        /// Three states over shown rows: true when all are checked, false when none are shown or
        /// none is checked or partly marked, null otherwise. The setter changes shown rows only.
        /// </summary>
        public bool? AllShownChecked
        {
            get
            {
                List<IssueRow> shown = ItemsView.Cast<IssueRow>().ToList();
                if (shown.Count == 0) return false;
                int checkedCount = shown.Count(i => i.IsChecked == true);
                if (checkedCount == shown.Count) return true;
                if (checkedCount == 0 && !shown.Any(i => i.AnyMarked)) return false;
                return null;
            }
            set
            {
                _bulkMarking = true;
                try
                {
                    foreach (IssueRow item in ItemsView.Cast<IssueRow>().ToList())
                        item.SetChecked(value == true);
                }
                finally
                {
                    _bulkMarking = false;
                }
                // One recomputation after the loop instead of one per row.
                UpdateEditingState(); // одно пересчитывание вместо пересчёта на каждую строку
            }
        }

        public bool HasJoined => IsWarnings && Items.Any(i => i.Issue.Joined);

        void UpdateEditingState()
        {
            OnPropertyChanged(StringTable.GetString69());
            OnPropertyChanged(StringTable.GetString70());
            OnPropertyChanged(StringTable.GetString68());
            CommandManager.InvalidateRequerySuggested();
        }

        void OnMarksChanged(object sender, EventArgs e)
        {
            if (!_bulkMarking) UpdateEditingState();
        }

        public bool HasIssues => Items.Count > 0;
        public bool IsStale => _stale;

        /// <summary>
        /// Bitwise OR of the Shape flags of the shown rows; None when nothing is shown.
        /// </summary>
        public AnnotationShapes DuplicateShapes => ItemsView.Cast<IssueRow>()
            .Aggregate(AnnotationShapes.None, (shape, row) => shape | row.Issue.Shape);

        public bool JustDeleted
        {
            get => _justDeleted;
            private set => SetField(ref _justDeleted, value);
        }

        /// <summary>
        /// False until a first result has been applied, even though Items is empty then.
        /// </summary>
        public bool NothingFound => _result != null && Items.Count == 0;
        /// <summary>
        /// Removes the EmptyText sentence from the front of the status. For example, EmptyText
        /// "None." and status "None. Extra" give "Extra"; a status that starts differently is
        /// returned whole.
        /// </summary>
        public string EmptyHint
        {
            get
            {
                string status = StatusText ?? string.Empty;
                string brief = Info.EmptyText.TrimEnd('.');
                return status.StartsWith(brief, StringComparison.Ordinal)
                    ? status.Substring(brief.Length).TrimStart('.', ' ')
                    : status;
            }
        }

        public string CountText
        {
            get
            {
                if (Items.Count == 0) return string.Empty;
                // Counts rows that pass the filter, against the total in Items.
                int shown = ItemsView.Cast<object>().Count();
                return StringTable.GetString72() + shown + StringTable.GetString73() + Items.Count;
            }
        }

        /// <summary>
        /// Counts removable copies across all rows, not only shown ones.
        /// </summary>
        public int RemovableTotal => Items.Sum(i => i.Issue.RemovableCount);

        public string DeleteHint
        {
            get
            {
                // The second text appears only when the list is stale and still holds removable
                // copies, the case where DeleteCommand is disabled.
                if (!_stale || RemovableTotal <= 0) return StringTable.GetString74();
                return StringTable.GetString75();
            }
        }

        void Show(IssueRow vm)
        {
            if (vm == null || _uidoc == null || vm.Issue.Ids.Count == 0) return;
            SelectElements(vm.Issue.Ids, StringTable.GetString76());
        }

        void SelectAll()
        {
            // Distinct ids of every shown row, so an element in two rows is selected once.
            List<ElementId> ids = ItemsView.Cast<IssueRow>()
                .SelectMany(i => i.Issue.Ids)
                .Distinct()
                .ToList();
            if (ids.Count == 0) return;
            SelectElements(ids, StringTable.GetString77());
        }

        bool Live(ElementId id)
        {
            try
            {
                Element element = _doc.GetElement(id);
                return element != null && element.IsValidObject;
            }
            catch { return false; }
        }

        /// <summary>
        /// Only shown rows with removable copies are taken, and nothing happens while stale. A plan
        /// with no copies refreshes and reports its outcome; otherwise the user confirms, the plan
        /// runs, the list refreshes, and a plain result becomes a toast instead of a dialog.
        /// </summary>
        void DeleteAll()
        {
            List<CheckIssue> taken = ItemsView.Cast<IssueRow>()
                .Select(i => i.Issue).Where(issue => issue.RemovableCount > 0).ToList();
            if (taken.Count == 0 || _stale) return;

            CleanupPlan plan = CleanupService.BuildPlan(_doc, taken);
            if (plan.Copies == 0)
            {
                Refresh();
                TelretiaDialog.Message(OwnerWindow, SummaryMessages.DescribeDetails(plan.Outcome), DialogTitle);
                return;
            }
            if (!TelretiaDialog.Confirm(OwnerWindow, SummaryMessages.DescribeCounts(plan.Copies, plan.Related),
                    DialogTitle)) return;

            RunSummary done = CleanupService.ExecutePlan(_doc, plan);
            Refresh();
            JustDeleted = done.Deleted > 0;
            if (done.Plain) { ShowToast(SummaryMessages.DescribeDeleted(done)); return; }
            TelretiaDialog.Message(OwnerWindow, SummaryMessages.DescribeRun(done), DialogTitle);
        }

        void Isolate()
        {
            // Works on marked ids only. A non-null reason from the planner goes to the status
            // line; otherwise a toast reports the hidden count and the log path.
            List<ElementId> ids = MarkedIds();
            if (ids.Count == 0 || _uidoc == null) return;

            int hidden;
            string reason = JoinCleanupPlanner.PlanJoinCleanup(_uidoc, ids, out hidden);
            if (reason != null)
            {
                StatusText = StringTable.GetString80() + reason;
                return;
            }
            ShowToast(UnjoinMessages.DescribeNamedCount(JoinCleanupPlanner.BuildLogPath(), hidden));
        }

        /// <summary>
        /// Same confirm, execute, refresh and toast-or-dialog sequence as DeleteAll, but over
        /// marked ids and using JoinCleanupPlanner.
        /// </summary>
        void DeleteMarked()
        {
            List<ElementId> ids = MarkedIds();
            if (ids.Count == 0 || _doc == null) return;

            CleanupSummary plan = JoinCleanupPlanner.BuildCleanupPlan(_doc, ids);
            if (plan.Count == 0)
            {
                TelretiaDialog.Message(OwnerWindow, UnjoinMessages.DescribeUnjoinResult(plan.Outcome), DialogTitle);
                return;
            }
            if (!TelretiaDialog.Confirm(OwnerWindow, UnjoinMessages.DescribeUnjoinCounts(plan.Count, plan.Related, plan.Outcome.Skipped.Count), DialogTitle)) return;

            UnjoinResult done = JoinCleanupPlanner.ExecuteCleanup(_doc, plan);
            Refresh();
            if (done.Plain) { ShowToast(UnjoinMessages.DescribeDoneCount(done)); return; }

            TelretiaDialog.Message(OwnerWindow, UnjoinMessages.DescribeUnjoinDetails(done), DialogTitle);
        }

        void Unjoin()
        {
            // Each joined row with any mark sends all its ids, not only the marked ones.
            var taken = new List<IList<ElementId>>();
            foreach (IssueRow vm in Items.Where(i => i.Issue.Joined && i.AnyMarked))
                taken.Add(vm.Issue.Ids.ToList());

            if (taken.Count == 0 || _doc == null) return;

            UnjoinResult done = JoinCleanupPlanner.BuildCleanupPlan(_doc, taken);
            Refresh();

            // A plain result with nothing done gets a message dialog rather than a toast.
            if (done.Done == 0 && done.Plain)
            {
                TelretiaDialog.Message(OwnerWindow, StringTable.GetString81(), DialogTitle);
                return;
            }
            if (done.Plain) { ShowToast(UnjoinMessages.DescribeDoneLine(done)); return; }

            TelretiaDialog.Message(OwnerWindow, UnjoinMessages.DescribeUnjoinDone(done), DialogTitle);
        }

        /// <summary>
        /// Greedy wrap: width 10 with "ab", "cdefg", "hij" gives "ab cdefg" (8 chars) then "hij",
        /// since 8 + 1 + 3 &gt; 10. A word longer than the width stays whole on its own line; no
        /// words gives one empty line.
        /// </summary>
        static List<string> WrapWords(IEnumerable<string> words, int width)
        {
            var lines = new List<string>();
            var line = new System.Text.StringBuilder();
            foreach (string word in words)
            {
                if (line.Length > 0 && line.Length + 1 + word.Length > width)
                {
                    lines.Add(line.ToString());
                    line.Clear();
                }
                if (line.Length > 0) line.Append(' ');
                line.Append(word);
            }
            lines.Add(line.ToString());
            return lines;
        }

        /// <summary>Убирает недопустимые в имени файла знаки — название проекта бывает любым.</summary>
        static string SanitizeFileName(string name)
        {
            string safe = name ?? StringTable.GetString2();
            // Every character that is invalid in a file name becomes '-'.
            foreach (char bad in Path.GetInvalidFileNameChars()) safe = safe.Replace(bad, '-');
            return safe;
        }

        string _statusText = string.Empty;

        public string StatusText
        {
            get => _statusText;
            // A change also raises a second notification, named from StringTable, for the text
            // derived from the status.
            private set { if (SetField(ref _statusText, value)) OnPropertyChanged(StringTable.GetString94()); }
        }

        public string ToastMessage { get => _toastMessage; private set => SetField(ref _toastMessage, value); }
        public bool ToastVisible { get => _toastVisible; private set => SetField(ref _toastVisible, value); }

        void ShowToast(string message)
        {
            ToastMessage = message;
            ToastVisible = true;
            // Stopping before starting restarts the countdown, so each new toast gets the full 2.5
            // seconds.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        public void StopToast() => _toastTimer.Stop();

        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Returns false and raises nothing when the value is equal by the default comparer, which
        /// lets callers run follow-up work only on a real change.
        /// </summary>
        bool SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }
    }
}
