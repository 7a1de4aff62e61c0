/*
 * Drives one Revit dialog that serves three tools chosen by FilterTool: view filters and the views
 * they are applied to, per-element graphic overrides on a view, and elements hidden one by one on
 * a view. In filter mode it builds a FilterSnapshot of the model and turns it into FilterRow
 * entries in _allFilters. The search text narrows these into Filters, and Views lists the views
 * for the selected filter. In the other two modes it fills Overrides for one remembered view.
 * Model edits arrive through Matters and ModelChanged, which merge changed and deleted elements
 * into the existing row objects instead of rebuilding, so checkmarks and the chosen filter
 * survive. Commands write through the catalog classes, report counts in StatusText and then
 * reload.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.ViewFilters.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace AlraDex.ViewFilters.ViewModels
{
    // Главное окно. Список фильтров слева, справа что с ним сделать: применить к выделенным видам или снять.
    //
    // Ещё на диалоге живут два списка поштучных переопределений: переопределения видов и скрытые элементы.
    public class ViewFiltersViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance
    {
        /// <summary>
        /// Caption for the confirm and message dialogs; the Title property below is the separate
        /// in-window heading.
        /// </summary>
        private const string Title_ = "AlraDex: Фильтры и переопределения";
        /// <summary>
        /// Above this many added or modified ids in one change, the override list is reread for the
        /// whole view instead of id by id: 501 touched ids force a full reread, 500 do not.
        /// </summary>
        private const int PerElementLimit = 500;

        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        private readonly FilterTool _tool;

        public ViewFiltersViewModel(UIDocument uidoc, FilterTool tool)
        {
            _uidoc = uidoc;
            // With a null uidoc, _doc stays null and Load, Matters and ModelChanged return at
            // once.
            _doc = uidoc?.Document;
            _tool = tool;

            ScanCommand = new RelayCommand(_ => Load());
            // Apply and Remove need a selected filter and at least one checked view; Checked
            // builds a new list on every enablement query.
            ApplyCommand = new RelayCommand(_ => Apply(true), _ => Selected != null && Checked().Count > 0);
            RemoveCommand = new RelayCommand(_ => Apply(false), _ => Selected != null && Checked().Count > 0);
            RenameCommand = new RelayCommand(_ => Rename(), _ => Selected != null);
            // UnusedCount recounts all filters with zero uses on each query, so the button follows
            // merges without extra wiring.
            DeleteUnusedCommand = new RelayCommand(_ => DeleteUnused(), _ => UnusedCount > 0);
            // Reset and Show are enabled only while some row in Overrides is checked.
            ResetCommand = new RelayCommand(_ => Reset(), _ => Overrides.Any(o => o.IsChecked));
            ShowCommand = new RelayCommand(_ => Show(), _ => Overrides.Any(o => o.IsChecked));
            // The parameter decides the direction: "1" checks every row, any other value or null
            // clears them.
            CheckAllCommand = new UiCommand(p => CheckAll(p));
        }

        /// <summary>
        /// Set by the window after construction; used as dialog owner and passed to RevitQueue and
        /// ModelWatch.
        /// </summary>
        public Window OwnerWindow { get; set; }

        public ObservableCollection<FilterRow> Filters { get; } = new ObservableCollection<FilterRow>();
        public ObservableCollection<ViewItem> Views { get; } = new ObservableCollection<ViewItem>();

        public ICommand ScanCommand { get; }
        public ICommand ApplyCommand { get; }
        public ICommand RemoveCommand { get; }
        public ICommand RenameCommand { get; }
        public ICommand DeleteUnusedCommand { get; }
        public ICommand ResetCommand { get; }
        public ICommand ShowCommand { get; }
        public ICommand CheckAllCommand { get; }

        public bool IsFilters => _tool == FilterTool.Filters;
        public bool IsHidden => _tool == FilterTool.Hidden;
        /// <summary>
        /// True for the Hidden tool as well, so one override list serves both; IsHidden then
        /// switches texts and catalogs.
        /// </summary>
        public bool IsOverrides => _tool == FilterTool.Overrides || _tool == FilterTool.Hidden;
        public string ResetText => IsHidden ? "Показать на виде" : "Снять переопределения";
        public string ListHeader => IsHidden ? "Элемент и откуда он" : "Элемент и что переопределено";

        public ObservableCollection<OverrideItem> Overrides { get; } = new ObservableCollection<OverrideItem>();
        /// <summary>
        /// Every filter in the model regardless of search; Filters holds only the rows that match
        /// Search, in the same sorted order.
        /// </summary>
        private List<FilterRow> _allFilters = new List<FilterRow>();
        /// <summary>
        /// Replaced whole by Load and patched in place by FiltersChanged through
        /// FilterCatalog.Refresh.
        /// </summary>
        private FilterSnapshot _snapshot = new FilterSnapshot();

        // Дальше живут выбор фильтра, его образец и то, что перезапись списка меняет отметки и выделение.
        private readonly ChoiceKeeper<long> _filterChoice = new ChoiceKeeper<long>();
        /// <summary>
        /// Checked view rows that left the list, keyed by view key, so a view that comes back for
        /// the same filter returns with its checkmark.
        /// </summary>
        private readonly RowReserve<long, ViewItem> _removedViews = new RowReserve<long, ViewItem>();
        /// <summary>
        /// Key of the filter whose views fill Views; long.MinValue matches no key here, so the
        /// first filter chosen clears the reserve.
        /// </summary>
        private long _viewsFilter = long.MinValue;
        private string _search = string.Empty;
        private string _status = string.Empty;

        /// <summary>
        /// View the override list was built from; it becomes null once that view is deleted, and
        /// _goneViewId then holds the id so a restore can be noticed.
        /// </summary>
        private ElementId _listedViewId;
        private ElementId _goneViewId;
        private string _listedViewName = string.Empty;
        /// <summary>
        /// Checked override rows that dropped out; Load clears them when the list moves to a
        /// different view.
        /// </summary>
        private readonly RowReserve<long, OverrideItem> _removedItems = new RowReserve<long, OverrideItem>();

        public string Title { get { return IsFilters ? "Фильтры видов" : IsHidden ? "Скрытые элементы" : "Переопределения графики"; } }

        public string Hint
        {
            get
            {
                if (IsFilters)
                {
                    return "Слева: фильтры модели и число видов, где применён каждый. Справа: виды и шаблоны: отметьте нужные и примените или снимите фильтр стрелками. Шаблоны видов помечены; у вида, назначенного на шаблон, фильтры берутся из шаблона, и править надо шаблон.";
                }

                if (IsHidden)
                {
                    return "Элементы, скрытые на активном виде по одному: через «Скрыть при просмотре → Элементы». Скрытые категории, фильтры, подрезка и временное скрытие сюда не попадают. Отметьте нужные, чтобы показать их обратно.";
                }

                return "Личные переопределения элементов на активном виде, заданные через «Переопределить в виде → Элемент». Отметьте нужные, чтобы показать их в модели или снять переопределения.";
            }
        }

        public FilterRow Selected
        {
            get { return _selected; }
            set
            {
                // ListBox сбрасывает выделение до null, пока список заполняется заново. Иначе окно забывало
                // бы выбранный фильтр на каждой перезаписи списка.
                if (_syncing && value == null) return;
                if (_selected == value) return;
                _selected = value;
                // Выбор фильтра кодом или перезаписью списка не отменяет ожидающий возврат и не сбрасывает
                // запомненный выбор, иначе фильтр, пропавший только на минуту, вернуть было бы уже нельзя.
                if (!_choosing && !_syncing)
                {
                    _filterChoice.Forget();
                    _pendingBack = null;
                }
                Notify(nameof(Selected));
                // A new filter gets its view list built from scratch, and its sample look is read
                // after that through the queue.
                LoadViews(false);
                QueueLook();
            }
        }
        private FilterRow _selected;
        /// <summary>
        /// _syncing is raised while ApplyFilter rewrites Filters, _choosing while Choose sets
        /// Selected from code.
        /// </summary>
        private bool _syncing;
        private bool _choosing;
        // Фильтр вернулся в модель, но скрыт поиском: выбирается, как только поиск его покажет.
        private long? _pendingBack;

        /// <summary>
        /// Both SampleLook and SampleHover raise SampleNote, because the note is computed from the
        /// two together.
        /// </summary>
        public FilterLook SampleLook
        {
            get { return _sampleLook; }
            private set
            {
                _sampleLook = value;
                Notify(nameof(SampleLook));
                Notify(nameof(SampleNote));
            }
        }
        private FilterLook _sampleLook;

        public SampleHover SampleHover
        {
            get { return _sampleHover; }
            set
            {
                if (_sampleHover == value) return;
                _sampleHover = value;
                Notify(nameof(SampleHover));
                Notify(nameof(SampleNote));
            }
        }
        private SampleHover _sampleHover;

        /// <summary>
        /// Recomputed on every read; there is no cached note to keep in step.
        /// </summary>
        public string SampleNote => FilterLook.Note(SampleLook, SampleHover);

        /// <summary>
        /// Only the filter tool has a sample; with no selection the sample is cleared at once
        /// instead of being queued.
        /// </summary>
        private void QueueLook()
        {
            if (!IsFilters) return;
            if (Selected == null) { SampleLook = null; return; }
            // The read runs later through RevitQueue; ReadLook reads Selected again at that point,
            // so whatever filter is selected when it runs is the one used.
            RevitQueue.Post(OwnerWindow, app => ReadLook(), "фильтры видов: образец фильтра");
        }

        private void ReadLook()
        {
            if (!IsFilters) return;
            FilterRow row = Selected;
            if (row == null || _doc == null) { SampleLook = null; return; }
            // The look is taken from the current snapshot, so it must run after any snapshot
            // refresh.
            SampleLook = FilterCatalog.Look(_doc, _snapshot, row.Id, row.Shape);
        }

        /// <summary>
        /// Null becomes an empty string, and every change rebuilds the visible list immediately.
        /// </summary>
        public string Search { get { return _search; } set { _search = value ?? string.Empty; Notify(nameof(Search)); ApplyFilter(); } }
        public string StatusText { get { return _status; } set { _status = value; Notify(nameof(StatusText)); } }

        /// <summary>
        /// Counted over all filters, so the search text never changes it.
        /// </summary>
        public int UnusedCount => _allFilters.Count(f => f.Views == 0);

        /// <summary>
        /// Tells "no filters in the project" apart from "all filters hidden by the search".
        /// </summary>
        public string FiltersEmptyText => _allFilters.Count == 0 ? "Фильтров в проекте нет" : "Ни один фильтр не подходит под поиск";
        public string OverridesEmptyText => IsHidden ? "Скрытых элементов на виде нет" : "На виде нет переопределений";

        public string SummaryText
        {
            get
            {
                if (IsFilters)
                {
                    return "Фильтров: " + _allFilters.Count + (UnusedCount > 0 ? ", не применено нигде: " + UnusedCount : string.Empty);
                }

                return (IsHidden ? "Скрытых элементов: " : "Элементов с переопределениями: ") + Overrides.Count;
            }
        }

        /// <summary>
        /// The hidden-elements list depends on the active view, so it is brought up to date when
        /// the user returns to it; the other tools follow the whole project at once.
        /// </summary>
        public WatchMode WatchMode => _tool == FilterTool.Hidden ? WatchMode.OnReturn : WatchMode.Immediately;
        public bool WatchOwnEdits => false;

        /// <summary>
        /// Decides relevance only; ModelChanged does the actual update, split the same way by tool.
        /// </summary>
        public bool Matters(ModelChange change)
        {
            if (_doc == null || change == null) return false;
            return IsFilters ? FiltersTouched(change) : ListTouched(change);
        }

        public void ModelChanged(ModelChange change)
        {
            if (_doc == null || change == null) return;
            if (IsFilters) FiltersChanged(change);
            else ListChanged(change);
        }

        // Фильтры, их применения на видах, виды и шаблоны, и удаления тех, что я уже вижу.
        private bool FiltersTouched(ModelChange change)
        {
            // A whole-model change is always relevant.
            if (change.Whole) return true;
            if (change.Touches(typeof(ParameterFilterElement), typeof(View))) return true;
            // Deleted ids are matched against what is already listed: known filters first, then
            // views held in the snapshot.
            if (change.DeletedAny(_allFilters.Select(f => f.Id))) return true;
            return change.DeletedAny(_snapshot.Views.Values.Select(v => v.Id));
        }

        private bool ListTouched(ModelChange change)
        {
            // With no listed view, only the return of the deleted view matters.
            if (_listedViewId == null) return GoneViewBack(change) != null;
            // Deleting the listed view must empty the list, so it always counts.
            if (change.IsDeleted(_listedViewId)) return true;

            View view = ListedView();
            if (view == null) return false;

            // Added and modified ids are handled together as candidates for new or changed rows.
            List<ElementId> touched = change.Added.Concat(change.Modified).ToList();
            if (WholeList(change, touched)) return true;

            if (change.DeletedAny(Overrides.Select(o => o.Id))) return true;
            if (touched.Count == 0) return false;

            // Rows and ids are compared by FilterCatalog.Key, so different ElementId objects for
            // the same element still match.
            HashSet<long> rows = new HashSet<long>(Overrides.Select(o => FilterCatalog.Key(o.Id)));
            if (touched.Any(id => rows.Contains(FilterCatalog.Key(id)))) return true;
            // Last resort: asks the catalog whether any touched id now yields a row on the view,
            // such as an element that was just hidden.
            return ListRows(view, touched).Count > 0;
        }

        private bool WholeList(ModelChange change, ICollection<ElementId> touched)
        {
            // Full reread when the change is whole, when the listed view itself was modified, or
            // when more ids were touched than PerElementLimit.
            return change.Whole || change.IsModified(_listedViewId) || touched.Count > PerElementLimit;
        }

        private List<OverrideItem> ListRows(View view, ICollection<ElementId> ids)
        {
            // A null ids reads the whole view; otherwise only the given elements are examined.
            if (IsHidden)
            {
                return HiddenRows(ids == null ? HiddenCatalog.OnView(_doc, view) : HiddenCatalog.ForIds(_doc, view, ids));
            }

            return OverrideRows(ids == null ? OverrideCatalog.OnView(_doc, view) : OverrideCatalog.ForIds(_doc, view, ids));
        }

        private void FiltersChanged(ModelChange change)
        {
            // A whole change rebuilds everything, with tell on so removed or returning filters are
            // reported in the status line.
            if (change.Whole) { Load(false, true); return; }
            if (!FiltersTouched(change)) return;

            List<ParameterFilterElement> touched = change.Changed<ParameterFilterElement>();
            List<ElementId> gone = change.DeletedOf(_allFilters.Select(f => f.Id));
            List<View> views = change.Changed<View>();
            List<ElementId> goneViews = change.DeletedOf(_snapshot.Views.Values.Select(v => v.Id));
            // Nothing of interest survived the split, so the rows and the sample stay as they are.
            if (touched.Count == 0 && gone.Count == 0 && views.Count == 0 && goneViews.Count == 0) return;

            // Снимок не пересчитывается с нуля: обновляются только изменённые и удалённые виды.
            bool noCount = FilterCatalog.Refresh(_doc, _snapshot, views, goneViews);

            // Refresh's result is passed in as recount, so use counts are rewritten only when it
            // returns true; touched filter elements become rows inside MergeFilters.
            MergeFilters(touched, gone, noCount, true);

            // Called directly, not queued, so the sample matches the patched snapshot.
            ReadLook();
        }

        private void ListChanged(ModelChange change)
        {
            if (_listedViewId == null)
            {
                View back = GoneViewBack(change);
                if (back != null) Revive(back);
                return;
            }

            if (change.IsDeleted(_listedViewId))
            {
                // The deleted view's id is kept so GoneViewBack can spot it returning; the list is
                // emptied through MergeList with no scope.
                _goneViewId = _listedViewId;
                _listedViewId = null;
                MergeList(new List<OverrideItem>(), null);
                StatusText = "Вид «" + _listedViewName + "», по которому собран список, удалён в модели. Нажмите «Обновить»: список соберётся по активному виду.";
                Notify(nameof(SummaryText));
                return;
            }

            View view = ListedView();
            if (view == null) return;

            List<ElementId> added = change.Added.Concat(change.Modified).ToList();
            // A whole reread also calls Listed, which rewrites the view name and status line.
            if (WholeList(change, added))
            {
                MergeList(ListRows(view, null), null);
                Listed(view);
                return;
            }

            // Only deletions of rows already in the list matter here.
            List<ElementId> gone = change.DeletedOf(Overrides.Select(o => o.Id));
            if (added.Count > 0 || gone.Count > 0)
            {
                // With no added ids, fresh is empty and scope holds just the deleted ids;
                // otherwise the rows read for the added ids are merged under a scope of added plus
                // deleted.
                MergeList(added.Count > 0 ? ListRows(view, added) : new List<OverrideItem>(), added.Concat(gone).ToList());
            }

            Notify(nameof(SummaryText));
        }

        // Удалённый вид мог вернуться: восстановление, откат или отмена удаления.
        private View GoneViewBack(ModelChange change)
        {
            // Only a view that was listed and then deleted can return.
            if (_goneViewId == null) return null;
            if (!change.IsAdded(_goneViewId) && !change.IsModified(_goneViewId)) return null;
            // Any exception from the lookup is treated as "no view".
            try { return _doc.GetElement(_goneViewId) as View; }
            catch { return null; }
        }

        // То, что Load делает при первом открытии, для вида, который вернулся в модель.
        private void Revive(View view)
        {
            // Reads the whole view again and clears _goneViewId through Listed.
            MergeList(ListRows(view, null), null);
            Listed(view);
            StatusText = "Вид «" + _listedViewName + "» снова в модели, список снова собран по нему.";
        }

        public void Load()
        {
            // The refresh button lists the active view and posts no model status messages.
            Load(true, false);
        }

        // При обновлении моделью активный вид может быть любым, поэтому список собирается по прежнему виду.
        private void Load(bool active, bool tell)
        {
            if (_doc == null) return;

            if (IsFilters)
            {
                // A full load always starts from a fresh snapshot.
                _snapshot = FilterCatalog.Snapshot(_doc);
                List<FilterRow> rows = FilterCatalog.Filters(_doc, _snapshot);
                HashSet<long> keep = new HashSet<long>(rows.Select(f => FilterCatalog.Key(f.Id)));
                // Filters present before but absent now are passed as gone, so the merge removes
                // them and reports the selected one if it is among them.
                List<ElementId> stale = _allFilters.Where(f => !keep.Contains(FilterCatalog.Key(f.Id))).Select(f => f.Id).ToList();
                MergeFilters(rows, stale, true, tell);

                // The first visible filter is chosen unless a filter return is waiting for the
                // search to show it.
                if (Selected == null && _pendingBack == null) Choose(Filters.FirstOrDefault());
                ReadLook();
            }
            else
            {
                // active=true takes the active view; otherwise the listed view, falling back to
                // the active one when the listed view is gone.
                View view = active ? _uidoc.ActiveView : ListedView() ?? _uidoc.ActiveView;
                // True when the view differs or nothing was listed yet: on first load
                // _listedViewId is null, SameView is false and the row reserve is cleared.
                bool forget = !SameView(view, _listedViewId);
                MergeList(ListRows(view, null), null);
                if (forget)
                {
                    _removedItems.Clear();
                }
                Listed(view);
            }

            // Reported after both branches so ModelWatch knows this window is current.
            ModelWatch.Reloaded(OwnerWindow);
        }

        /// <summary>
        /// fresh may mix FilterRow objects and ParameterFilterElement items; gone rows are removed
        /// first, then fresh ones update existing rows with the same key in place, so object
        /// identity and selection survive.
        /// </summary>
        private void MergeFilters(IEnumerable<object> fresh, IList<ElementId> gone, bool recount, bool tell)
        {
            long chosen;
            // Captured before any change; the choice keeper needs the selection as it was.
            FilterRow was = _selected;
            Dictionary<long, FilterRow> have = new Dictionary<long, FilterRow>();
            foreach (FilterRow row in _allFilters)
            {
                have[FilterCatalog.Key(row.Id)] = row;
            }
            string goneName = null;

            if (gone != null)
            {
                foreach (ElementId id in gone)
                {
                    if (have.TryGetValue(FilterCatalog.Key(id), out FilterRow row))
                    {
                        have.Remove(FilterCatalog.Key(id));
                        _allFilters.Remove(row);
                        // goneName is set only when the removed row is the selected one.
                        if (row == _selected) goneName = row.Name;
                    }
                }
            }

            // Set by an added row or a renamed one; only then is the list resorted.
            bool moved = false;
            foreach (object rec in fresh ?? Enumerable.Empty<object>())
            {
                // Elements are converted through RowOf with the snapshot; anything that yields no
                // row is skipped.
                FilterRow row = rec as FilterRow ?? FilterCatalog.RowOf(_doc, rec as ParameterFilterElement, _snapshot);
                if (row == null) continue;
                if (have.TryGetValue(FilterCatalog.Key(row.Id), out FilterRow old))
                {
                    string oldName = old.Name;
                    old.Update(row);
                    if (oldName != old.Name) moved = true;
                }
                else
                {
                    have[FilterCatalog.Key(row.Id)] = row;
                    _allFilters.Add(row);
                    moved = true;
                }
            }

            if (recount)
            {
                foreach (FilterRow row in _allFilters)
                {
                    row.Views = _snapshot.Uses(row.Id);
                }
            }

            if (moved)
            {
                // Current-culture order by name, with null names sorted as empty.
                _allFilters.Sort((a, b) => StringComparer.CurrentCulture.Compare(a.Name ?? string.Empty, b.Name ?? string.Empty));
            }

            // Runs before the choice logic so Filters already shows the merged rows.
            ApplyFilter();

            // The keeper gets whether something was selected, its key (0 when nothing was) and all
            // current keys; a Returned step puts the key to pick again in chosen.
            ChoiceStep step = _filterChoice.Next(was != null, was != null ? FilterCatalog.Key(was.Id) : 0L, _allFilters.Select(f => FilterCatalog.Key(f.Id)), out chosen);

            // A pending return whose filter is no longer in the model is dropped.
            if (_pendingBack != null && !_allFilters.Any(f => FilterCatalog.Key(f.Id) == _pendingBack.Value)) _pendingBack = null;

            if (goneName != null)
            {
                if (_selected != null && !_allFilters.Contains(_selected)) Choose(null);
                if (tell) StatusText = "Фильтр «" + goneName + "» удалён в модели.";
            }
            else if (step == ChoiceStep.Returned)
            {
                FilterRow back = _allFilters.FirstOrDefault(f => FilterCatalog.Key(f.Id) == chosen);
                // The returning filter is selected only if the search shows it; otherwise the
                // return waits in _pendingBack.
                if (back != null && Filters.Contains(back))
                {
                    Choose(back);
                    if (tell) StatusText = "Фильтр «" + back.Name + "» снова в модели и снова выбран.";
                }
                else if (back != null)
                {
                    // Вернулся, но скрыт поиском: выберется, когда поиск его покажет.
                    _pendingBack = chosen;
                    if (tell) StatusText = "Фильтр «" + back.Name + "» снова в модели.";
                }
            }
            else if (_selected != null) LoadViews(true);

            Notify(nameof(SummaryText));
            Notify(nameof(UnusedCount));
            Notify(nameof(FiltersEmptyText));
        }

        // Выбор из кода: не сбрасывает запомненный выбор и ожидающий возврат.
        private void Choose(FilterRow row)
        {
            // The flag is cleared in finally even if the setter throws, so later user clicks still
            // reset the remembered choice.
            _choosing = true;
            try { Selected = row; }
            finally { _choosing = false; }
        }

        private void ApplyFilter()
        {
            // Case-insensitive substring match under the current culture; an empty or blank search
            // keeps every filter, and "wall" matches "Walls demo".
            string needle = Search.Trim();
            List<FilterRow> want = _allFilters.Where(f => needle.Length == 0 || (f.Name ?? string.Empty).IndexOf(needle, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();

            // _syncing stops the null writes made during the rewrite from clearing Selected.
            _syncing = true;
            try { RowSync.Apply(Filters, want); }
            finally { _syncing = false; }

            // Otherwise Selected is raised again so the list highlights the row after the rewrite.
            if (_selected != null && !Filters.Contains(_selected)) Choose(null);
            else Notify(nameof(Selected));

            // Отложенный возврат: фильтр снова виден в списке.
            if (_pendingBack != null && _selected == null)
            {
                // The waiting filter is looked up in the visible list only, so it is chosen once
                // the search lets it through.
                FilterRow back = Filters.FirstOrDefault(f => FilterCatalog.Key(f.Id) == _pendingBack.Value);
                if (back != null)
                {
                    _pendingBack = null;
                    Choose(back);
                }
            }

            Notify(nameof(SummaryText));
            Notify(nameof(UnusedCount));
            Notify(nameof(FiltersEmptyText));
        }

        // keepChecks: обновление после правки модели, строки и отметки сохраняются.
        private void LoadViews(bool keepChecks)
        {
            // Without a filter, checked rows are parked before the list is cleared.
            if (!IsFilters || Selected == null)
            {
                foreach (ViewItem lost in Views.Where(v => v.IsChecked))
                {
                    _removedViews.Keep(FilterCatalog.Key(lost.Row.Id), lost);
                }
                Views.Clear();
                return;
            }

            long filter = FilterCatalog.Key(Selected.Id);
            // Moving to another filter empties the reserve, so checkmarks never carry over to a
            // different filter's views.
            if (filter != _viewsFilter)
            {
                _removedViews.Clear();
                _viewsFilter = filter;
            }

            Dictionary<long, ViewItem> have = new Dictionary<long, ViewItem>();
            if (keepChecks)
            {
                // Only when keeping checks are existing rows reused; otherwise every row is new or
                // comes from the reserve.
                foreach (ViewItem item in Views) have[FilterCatalog.Key(item.Row.Id)] = item;
            }

            List<ViewItem> want = new List<ViewItem>();
            foreach (ViewRow view in FilterCatalog.ViewsFor(_snapshot, Selected.Id))
            {
                long code = FilterCatalog.Key(view.Id);
                // Each view takes an existing row, then a parked one, then a new unchecked one, in
                // that order.
                if (have.TryGetValue(code, out ViewItem item)) have.Remove(code);
                else if (!_removedViews.TryTake(code, out item)) item = new ViewItem();
                item.Row = view;
                want.Add(item);
            }

            // Rows that vanished while checked are parked; unchecked ones are simply dropped.
            foreach (KeyValuePair<long, ViewItem> lost in have.Where(pair => pair.Value.IsChecked))
            {
                _removedViews.Keep(lost.Key, lost.Value);
            }

            if (keepChecks) RowSync.Apply(Views, want);
            else
            {
                Views.Clear();
                foreach (ViewItem item in want) Views.Add(item);
            }

            // Apply and Remove depend on the checked rows, so their enablement is requeried.
            CommandManager.InvalidateRequerySuggested();
        }

        private void MergeList(List<OverrideItem> fresh, ICollection<ElementId> scope)
        {
            // A null scope passes no key set, as when the whole view was reread.
            HashSet<long> rows = scope == null ? null : new HashSet<long>(scope.Select(FilterCatalog.Key));
            List<OverrideItem> want = RowSync.Merge(Overrides, fresh, rows, item => FilterCatalog.Key(item.Id), item => FilterCatalog.Key(item.Id),
                item => item, (row, item) => { row.Row = item.Row; row.Hidden = item.Hidden; }, _removedItems).Rows;
            // The merged rows are sorted by OverrideItem.Order before the visible list is
            // rewritten.
            want.Sort(OverrideItem.Order);
            RowSync.Apply(Overrides, want);
            Notify(nameof(SummaryText));
            CommandManager.InvalidateRequerySuggested();
        }

        private static List<OverrideItem> OverrideRows(IEnumerable<OverrideRow> rows)
        {
            return rows.Select(row => new OverrideItem { Row = row }).ToList();
        }

        private static List<OverrideItem> HiddenRows(IEnumerable<HiddenRow> rows)
        {
            return rows.Select(row => new OverrideItem { Hidden = row }).ToList();
        }

        private void Listed(View view)
        {
            // A null view leaves nothing listed and an empty name; _goneViewId is always cleared
            // because the list now belongs to this view.
            _listedViewId = view != null ? view.Id : null;
            _listedViewName = view != null ? view.Name : string.Empty;
            _goneViewId = null;
            // Shows the view name when there are rows, otherwise a tool-specific "nothing on this
            // view" message.
            StatusText = Overrides.Count > 0 ? "Вид «" + _listedViewName + "»" : IsHidden ? "На виде «" + _listedViewName + "» поштучно скрытых элементов нет." : "На виде «" + _listedViewName + "» личных переопределений нет.";
            Notify(nameof(SummaryText));
            Notify(nameof(UnusedCount));
            Notify(nameof(FiltersEmptyText));
        }

        private List<ElementId> Checked()
        {
            // Returns the ids of the checked views in list order, ready to pass to
            // FilterCatalog.Apply.
            return Views.Where(v => v.IsChecked).Select(v => v.Row.Id).ToList();
        }

        private void CheckAll(object parameter)
        {
            bool check = parameter != null && parameter.ToString() == "1";
            if (IsFilters)
            {
                // The filter tool checks views; the other tools check override rows.
                foreach (ViewItem view in Views) view.IsChecked = check;
                return;
            }
            foreach (OverrideItem item in Overrides) item.IsChecked = check;
        }

        private void Apply(bool add)
        {
            List<ElementId> views = Checked();
            // The snapshot is passed so the catalog can use the known view data.
            FilterOpResult result = FilterCatalog.Apply(_doc, Selected.Id, views, add, _snapshot);
            Report(result.Done, result.Skipped, result.Failures, add ? "Применено к видам" : "Снято с видов");
            // The list is reloaded after writing; the catalog note is appended after Report's text
            // and only when something was done.
            Load();
            if (result.Done > 0 && !string.IsNullOrEmpty(result.Note)) StatusText += ". " + result.Note;
        }

        private void Rename()
        {
            string value = NameInput.Ask(OwnerWindow, "Новое имя фильтра", Selected.Name, "AlraDex");
            // Cancel, a blank name or an unchanged name writes nothing.
            if (string.IsNullOrWhiteSpace(value) || value == Selected.Name) return;
            FilterOpResult result = FilterCatalog.Rename(_doc, Selected.Id, value);
            Report(result.Done, result.Skipped, result.Failures, "Переименовано");
            Load();
        }

        private void DeleteUnused()
        {
            // Same rule as UnusedCount: filters with zero uses, taken from all filters, not only
            // the visible ones.
            List<ElementId> unused = _allFilters.Where(f => f.Views == 0).Select(f => f.Id).ToList();
            if (unused.Count == 0) return;
            if (!TelretiaDialog.Confirm(OwnerWindow, "Удалить фильтры, не применённые ни к одному виду и ни к одному шаблону: " + unused.Count + " шт.?", Title_)) return;
            FilterOpResult result = FilterCatalog.DeleteUnused(_doc, unused);
            Report(result.Done, result.Skipped, result.Failures, "Удалено");
            Load();
        }

        private static bool SameView(View view, ElementId id)
        {
            // Compares by key; false when either side is null.
            return view != null && id != null && FilterCatalog.Key(view.Id) == FilterCatalog.Key(id);
        }

        private View ListedView()
        {
            // Any lookup failure is treated as the view being gone.
            if (_listedViewId == null) return null;
            try { return _doc.GetElement(_listedViewId) as View; }
            catch { return null; }
        }

        private void Reset()
        {
            // Holds the checked element ids, not views.
            List<ElementId> views = Overrides.Where(o => o.IsChecked).Select(o => o.Id).ToList();
            if (views.Count == 0) return;

            View view = ListedView();
            if (view == null)
            {
                // A deleted listed view cannot be written to; the user is told to refresh instead.
                TelretiaDialog.Message(OwnerWindow, "Вида, по которому собран список, в модели больше нет. Нажмите «Обновить»: список соберётся по активному виду.", Title_);
                return;
            }

            if (IsHidden)
            {
                if (!TelretiaDialog.Confirm(OwnerWindow, "Показать отмеченные элементы на виде «" + view.Name + "»: " + views.Count + " шт.?", Title_)) return;

                HiddenOpResult unhide = HiddenCatalog.Unhide(_doc, view, views);
                Report(unhide.Done, unhide.Skipped, unhide.Failures, "Показано");
                // Reloads on the listed view even if the user has since switched the active view.
                Load(false, false);
                return;
            }

            if (!TelretiaDialog.Confirm(OwnerWindow, "Снять личные переопределения с отмеченных элементов на виде «" + view.Name + "»: " + views.Count + " шт.?\n\nЭлементы станут рисоваться как все остальные их категории на этом виде.", Title_)) return;

            OverrideOpResult result = OverrideCatalog.Reset(_doc, view, views);
            Report(result.Done, result.Skipped, result.Failures, "Сброшено");
            Load(false, false);
        }

        private void Show()
        {
            // Selects the checked elements and brings them into view; any Revit error is explained
            // in a dialog instead of propagating.
            List<ElementId> ids = Overrides.Where(o => o.IsChecked).Select(o => o.Id).ToList();
            if (ids.Count == 0) return;

            try
            {
                _uidoc.Selection.SetElementIds(ids);
                _uidoc.ShowElements(ids);
                StatusText = "Показано элементов: " + ids.Count;
            }
            catch (Exception ex)
            {
                TelretiaDialog.Message(OwnerWindow, RevitErrors.Explain(ex), Title_);
            }
        }

        private void Report(int done, int skipped, List<string> failures, string what)
        {
            // For example 3 done and 1 skipped gives "Удалено: 3, пропущено: 1"; a skip count of 0
            // is left out.
            string text = what + ": " + done;
            if (skipped > 0) text += ", пропущено: " + skipped;
            StatusText = text;

            if (failures.Count == 0) return;
            // The dialog lists at most 10 failures under the summary line.
            TelretiaDialog.Message(OwnerWindow, text + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, failures.Take(10)), Title_);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills the name when called without one; every call here names its
        /// property explicitly.
        /// </summary>
        private void Notify([CallerMemberName] string name = null) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
    }
}
