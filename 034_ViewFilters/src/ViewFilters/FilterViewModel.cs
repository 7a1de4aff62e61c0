/*
 * Drives a WPF window that works in one of three modes chosen at construction: filters mode lists
 * the document's parameter filters and the views each one can be applied to, while the hidden and
 * overrides modes list elements hidden or overridden in a single view. Model change notifications
 * come in through ShouldRefresh and then ModelChanged, which patch the lists in place through Fold
 * for filters and MergeOverrides for elements, and fall back to a full reload only for whole-model
 * or oversized changes. Filter selection is shared state across Selected, _filterChoice and
 * _pendingBack, guarded by the _syncing and _choosing flags so that list rewrites and programmatic
 * selections are not taken for user picks. Each action calls a service, reports its counts through
 * Restage and then reloads through Refresh or Fetch.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using ElementId = Autodesk.Revit.DB.ElementId;

namespace ViewFilters
{
    public partial class FilterViewModel : INotifyPropertyChanged, IWatchesModel, IModelWatchHost
    {
        const string Title_ = "AlraDex: Фильтры и переопределения";

        /// <summary>
        /// Cap on added plus modified ids for incremental element updates; with 501 edited ids
        /// NeedsFullReload returns true and the whole view is collected again.
        /// </summary>
        const int PerElementLimit = 500;

        readonly UIDocument _uidoc;
        readonly Document _doc;
        readonly VisibilityMode _tool;

        public bool IsFilters   => _tool == VisibilityMode.Filters;

        public bool IsHidden      => _tool == VisibilityMode.Hidden;

        /// <summary>
        /// Hidden mode counts as an overrides mode so both element-list modes share the same list
        /// UI, while CanShow stays limited to pure overrides.
        /// </summary>
        public bool IsOverrides   => _tool == VisibilityMode.Overrides || _tool == VisibilityMode.Hidden;

        public bool CanShow       => _tool == VisibilityMode.Overrides;

        public string ResetText   => IsHidden ? "Сброс скрытия" : "Сброс переопределений";

        public string ListHeader => IsHidden ? "В этом виде скрыто:" : "В этом виде:";

        public string Title =>
            IsFilters ? "Фильтры на видах" :
            IsHidden  ? "Скрытие в текущем виде" :
                        "Переопределения в текущем виде";

        public string Hint =>
            IsFilters ? "Отметьте фильтры, чтобы применить их к видам:" :
            IsHidden  ? "Снимите галочку, чтобы показать элемент в текущем виде:" :
                        "Снимите галочку, чтобы убрать переопределение:";

        /// <summary>
        /// uidoc may be null, which leaves _doc null; ShouldRefresh, ModelChanged and Fetch then
        /// return at once. The CanExecute predicates read live state, so Apply and Remove need a
        /// selected filter and at least one checked view, and Reset needs at least one checked
        /// element row.
        /// </summary>
        public FilterViewModel(UIDocument uidoc, VisibilityMode tool)
        {
            _uidoc   = uidoc;
            _doc     = uidoc?.Document;
            _tool    = tool;
            ScanCommand        = new ViewFilterCommand(_ => Refresh(), null);
            ApplyCommand       = new ViewFilterCommand(_ => Apply(true),  _ => Selected != null && CheckedIds().Count > 0);
            RemoveCommand      = new ViewFilterCommand(_ => Apply(false), _ => Selected != null && CheckedIds().Count > 0);
            RenameCommand      = new ViewFilterCommand(_ => Rename(),     _ => Selected != null);
            DeleteUnusedCommand = new ViewFilterCommand(_ => DeleteUnused(), _ => UnusedCount > 0);
            ResetCommand       = new ViewFilterCommand(_ => Reset(),      _ => Overrides.Any(r => r.IsChecked));
            ShowCommand        = new ViewFilterCommand(_ => Show(),       _ => CanShow && Overrides.Any(r => r.IsChecked));
            CheckAllCommand    = new UiCommand(CheckAll, null);
        }

        public ICommand ScanCommand         { get; }
        public ICommand ApplyCommand        { get; }
        public ICommand RemoveCommand       { get; }
        public ICommand RenameCommand       { get; }
        public ICommand DeleteUnusedCommand { get; }
        public ICommand ResetCommand        { get; }
        public ICommand ShowCommand         { get; }
        public ICommand CheckAllCommand     { get; }

        #region Свойства, наблюдаемые из XAML

        public ObservableCollection<FilterRow>  Filters { get; } = new ObservableCollection<FilterRow>();
        public ObservableCollection<FilterItem> Views   { get; } = new ObservableCollection<FilterItem>();

        public ObservableCollection<ElementFilterItem> Overrides { get; } = new ObservableCollection<ElementFilterItem>();

        /// <summary>
        /// Full list of filter rows sorted by name; Filters holds only the subset that matches
        /// Search and is rebuilt from this list by ApplySearch.
        /// </summary>
        List<FilterRow> _allFilters = new List<FilterRow>();

        /// <summary>
        /// View index that supplies view counts, view choices and appearance reads; Fetch replaces
        /// it and ApplyFilterChanges patches it through SyncViews.
        /// </summary>
        ViewIndex _snapshot = new ViewIndex();
        public Window OwnerWindow { get; set; }

        /// <summary>
        /// Holds checked view items that dropped out of Views, keyed by view id, so that their
        /// checked state comes back if the same view is offered again for the same filter.
        /// </summary>
        readonly RemovedItemStore<long, FilterItem> _removedViews = new RemovedItemStore<long, FilterItem>();
        /// <summary>
        /// long.MinValue marks that no filter has been shown yet, so the first filter shown always
        /// clears _removedViews.
        /// </summary>
        long _viewsFilter = long.MinValue;

        /// <summary>
        /// Same role as _removedViews for element rows; MergeOverrides passes it to the merge, and
        /// Fetch clears it when the listed view changes.
        /// </summary>
        readonly RemovedItemStore<long, ElementFilterItem> _removedItems = new RemovedItemStore<long, ElementFilterItem>();

        readonly ChoiceTracker<long> _filterChoice = new ChoiceTracker<long>();

        /// <summary>
        /// Id of a filter to reselect once the search shows it again; set in Fold and consumed in
        /// ApplySearch.
        /// </summary>
        long? _pendingBack;

        FilterAppearance _sampleLook;

        public FilterAppearance SampleLook
        {
            get { return _sampleLook; }
            private set
            {
                _sampleLook = value;
                Raise(nameof(SampleLook));
                Raise(nameof(SampleNote));
            }
        }

        public string SampleNote => FilterAppearance.Describe(SampleLook);

        /// <summary>
        /// View whose elements are listed; set to null when that view is deleted.
        /// </summary>
        ElementId _listedViewId;

        /// <summary>
        /// Id of a deleted listed view; while it is set, a change that adds or modifies that id
        /// makes ReturnedView list the view again.
        /// </summary>
        ElementId _goneViewId;

        string _listedViewName = string.Empty;

        FilterRow _selected;

        /// <summary>
        /// True while ApplySearch rewrites Filters, so a null pushed into Selected by the list
        /// binding during the rewrite is ignored and the selection survives.
        /// </summary>
        bool _syncing;

        /// <summary>
        /// True inside Select, marking the assignment as programmatic so it is not recorded as a
        /// user choice.
        /// </summary>
        bool _choosing;

        public FilterRow Selected
        {
            get { return _selected; }
            set
            {
                // Skips nulls that arrive during a list sync, and re-assignments of the same row,
                // so the views list is not rebuilt for nothing.
                if (_syncing && value == null) return;
                if (ReferenceEquals(_selected, value)) return;

                _selected = value;
                // Only a user-originated change resets the choice tracker and drops any pending
                // return to an earlier filter.
                if (!_choosing && !_syncing)
                {
                    _filterChoice.Pick();
                    _pendingBack = null;
                }
                Raise(nameof(Selected));
                ShowViews(false);
                QueueSampleLook();
            }
        }

        /// <summary>
        /// Reads the look of the selected filter through the current snapshot; any other mode
        /// leaves SampleLook untouched, and no selection or no document clears it.
        /// </summary>
        void UpdateSampleLook()
        {
            if (!IsFilters) return;
            FilterRow row = Selected;
            SampleLook = row == null || _doc == null
                ? null : FilterService.ReadFilterAppearance(_doc, _snapshot, row.Id, row.Shape);
        }

        public string Search
        {
            get { return _search; }
            // Null is stored as an empty string so that Trim in ApplySearch always has a value.
            set { _search = value ?? string.Empty; Raise(nameof(Search)); ApplySearch(); }
        }
        string _search = string.Empty;

        public string StatusText
        {
            get { return _status; }
            set { _status = value; Raise(nameof(StatusText)); }
        }
        string _status = string.Empty;

        /// <summary>
        /// Counts filters used on no view; DeleteUnusedCommand is enabled only while this is above
        /// zero.
        /// </summary>
        public int UnusedCount => _allFilters.Count(f => f.Views == 0);

        public string FiltersEmptyText => _allFilters.Count == 0
            ? "В документе пока нет фильтров видов. Завести — «Один фильтр на всё ПП»."
            : "По запросу ничего не нашлось — уточните название в поиске.";

        public string OverridesEmptyText => IsHidden
            ? "В этом виде ничего не скрыто."
            : "В этом виде нет переопределений.";

        /// <summary>
        /// In filters mode the total counts every filter, not only those matching the search.
        /// </summary>
        public string SummaryText => IsFilters
            ? $"Фильтры на видах — {_allFilters.Count}" + (UnusedCount > 0 ? $" (неиспользованных: {UnusedCount}" : string.Empty)
            : (IsHidden
                ? "Скрытие в виде — "
                : "Переопределения в виде — ") + Overrides.Count;

        public WatchDisplayMode WatchMode => _tool == VisibilityMode.Hidden ? WatchDisplayMode.Background : WatchDisplayMode.Active;

        public bool WatchOwnEdits => false;

        #endregion

        #region Чтение модели

        /// <summary>
        /// Decides whether a change matters before ModelChanged does the actual work; a null
        /// document or change always answers false.
        /// </summary>
        public bool ShouldRefresh(ModelChange change)
        {
            if (_doc == null || change == null) return false;
            return IsFilters ? FiltersTouched(change) : OverridesTouched(change);
        }

        public void ModelChanged(ModelChange change)
        {
            if (_doc == null || change == null) return;
            if (IsFilters)
            {
                ApplyFilterChanges(change);
                return;
            }
            ApplyOverrideChanges(change);
        }

        /// <summary>
        /// True for a whole-model change, any change that involves filter or view elements, or the
        /// deletion of any known filter or indexed view.
        /// </summary>
        bool FiltersTouched(ModelChange change)
        {
            return change.Whole
                || change.Involves(new[] { typeof(ParameterFilterElement), typeof(View) })
                || change.AnyDeleted(_allFilters.Select(f => f.Id))
                || change.AnyDeleted(_snapshot.Views.Values.Select(v => v.Id));
        }

        /// <summary>
        /// Tests run from cheapest to most costly: with no listed view only a returning view
        /// matters; then deletion of the view, full-reload cases, deleted rows and edited ids that
        /// already have rows; last, the edited ids are collected to see whether any became hidden
        /// or overridden.
        /// </summary>
        bool OverridesTouched(ModelChange change)
        {
            if (_listedViewId == null) return ReturnedView(change) != null;
            if (change.IsDeleted(_listedViewId)) return true;

            View view = Listed();
            if (view == null) return false;

            List<ElementId> edited = change.Added.Concat(change.Modified).ToList();
            if (NeedsFullReload(change, edited)) return true;
            if (change.AnyDeleted(Overrides.Select(r => r.Id))) return true;
            if (edited.Count == 0) return false;

            var rows = new HashSet<long>(Overrides.Select(r => FilterService.IdToLong(r.Id)));
            if (edited.Any(id => rows.Contains(FilterService.IdToLong(id)))) return true;

            return CollectRows(view, edited).Count > 0;
        }

        /// <summary>
        /// Any change to the listed view itself, or more edited ids than PerElementLimit, switches
        /// to collecting the whole view instead of single ids.
        /// </summary>
        bool NeedsFullReload(ModelChange change, ICollection<ElementId> edited)
        {
            return change.Whole || change.IsModified(_listedViewId) || edited.Count > PerElementLimit;
        }

        /// <summary>
        /// Passing null ids collects the whole view, otherwise only the given ids are inspected;
        /// the casts give both branches of each conditional a common type.
        /// </summary>
        List<ElementFilterItem> CollectRows(View view, ICollection<ElementId> ids)
        {
            if (IsHidden)
                return ToItems(ids == null
                    ? (IEnumerable<HiddenElementRow>)HiddenElementCollector.CollectHidden(_doc, view)
                    : HiddenElementCollector.CollectHiddenByIds(_doc, view, ids));
            return ToItems(ids == null
                ? (IEnumerable<OverrideElementRow>)OverrideCollector.CollectOverridden(_doc, view)
                : OverrideCollector.CollectOverriddenByIds(_doc, view, ids));
        }

        /// <summary>
        /// A whole-model change reloads everything and lets Fold post status messages. Otherwise
        /// the touched and deleted filters and views are gathered, SyncViews patches the snapshot
        /// and reports whether view counts must be recomputed, and Fold merges the filter rows.
        /// </summary>
        void ApplyFilterChanges(ModelChange change)
        {
            if (change.Whole)
            {
                Fetch(false, true);
                return;
            }
            if (!FiltersTouched(change)) return;

            List<ParameterFilterElement> touchedFilters = change.ElementsOf<ParameterFilterElement>();
            List<ElementId> deletedFilters = change.DeletedOf(_allFilters.Select(f => f.Id));
            List<View> touchedViews = change.ElementsOf<View>();
            List<ElementId> deletedViews = change.DeletedOf(_snapshot.Views.Values.Select(v => v.Id));
            if (touchedFilters.Count == 0 && deletedFilters.Count == 0 && touchedViews.Count == 0 && deletedViews.Count == 0) return;

            bool recount = FilterService.SyncViews(_doc, _snapshot, touchedViews, deletedViews);
            Fold(touchedFilters, deletedFilters, recount, true);
            UpdateSampleLook();
        }

        void ApplyOverrideChanges(ModelChange change)
        {
            if (_listedViewId == null)
            {
                View back = ReturnedView(change);
                if (back != null) ListReturnedView(back);
                return;
            }

            // The deleted view's id is kept in _goneViewId so it can be listed again, and a merge
            // with no rows and no touched ids empties the list.
            if (change.IsDeleted(_listedViewId))
            {
                _goneViewId = _listedViewId;
                _listedViewId = null;
                MergeOverrides(new List<ElementFilterItem>(), null);
                StatusText = "Вид «" + _listedViewName + "» удалён.";
                Raise(nameof(SummaryText));
                return;
            }

            View view = Listed();
            if (view == null) return;

            List<ElementId> edited = change.Added.Concat(change.Modified).ToList();
            if (NeedsFullReload(change, edited))
            {
                MergeOverrides(CollectRows(view, null), null);
                RememberView(view);
                return;
            }

            // Touched ids are the edited plus the deleted ones, so only their rows are replaced:
            // with edited ids 5 and 7, where only 7 is still overridden, row 5 is dropped, row 7
            // is added or updated, and every other row is left as it was.
            List<ElementId> deleted = change.DeletedOf(Overrides.Select(r => r.Id));
            if (edited.Count > 0 || deleted.Count > 0)
                MergeOverrides(edited.Count > 0 ? CollectRows(view, edited) : new List<ElementFilterItem>(),
                               edited.Concat(deleted).ToList());
            Raise(nameof(SummaryText));
        }

        /// <summary>
        /// Returns the view only when the remembered deleted id shows up again as added or
        /// modified; a failed lookup gives null.
        /// </summary>
        View ReturnedView(ModelChange change)
        {
            if (_goneViewId == null) return null;
            if (!change.IsAdded(_goneViewId) && !change.IsModified(_goneViewId)) return null;
            try
            {
                return _doc.GetElement(_goneViewId) as View;
            }
            catch
            {
                return null;
            }
        }

        void ListReturnedView(View view)
        {
            MergeOverrides(CollectRows(view, null), null);
            RememberView(view);
            StatusText = "Вид «" + _listedViewName + "» снова доступен.";
        }

        void OnSampleLookIdle(UIApplication app) => UpdateSampleLook();

        #endregion

        #region Действия

        /// <summary>
        /// A manual refresh always reads the active view and posts no filter status messages.
        /// </summary>
        public void Refresh() => Fetch(true, false);

        /// <summary>
        /// fromActiveView switches the element list to the active view; otherwise the listed view
        /// is kept and the active view is used only when the listed one can no longer be found. say
        /// lets Fold post status messages.
        /// </summary>
        void Fetch(bool fromActiveView, bool say)
        {
            if (_doc == null) return;

            if (IsFilters)
            {
                _snapshot = FilterService.LoadViewIndex(_doc);
                List<FilterRow> rows = FilterService.GetFilterRows(_doc, _snapshot);
                // Filters present before but absent from the fresh rows are passed to Fold as
                // removed.
                var keep = new HashSet<long>(rows.Select(f => FilterService.IdToLong(f.Id)));
                Fold(rows, _allFilters.Where(f => !keep.Contains(FilterService.IdToLong(f.Id))).Select(f => f.Id).ToList(),
                     true, say);

                // The first visible filter is picked automatically only when nothing is selected
                // and no return to an earlier filter is pending.
                if (Selected == null && !_pendingBack.HasValue) Select(Filters.FirstOrDefault());
                UpdateSampleLook();
            }
            else
            {
                View view = fromActiveView ? _uidoc.ActiveView : Listed() ?? _uidoc.ActiveView;
                bool differs = !SameView(view, _listedViewId);
                MergeOverrides(CollectRows(view, null), null);
                // Moving to another view clears the stored element rows, so checked states do not
                // carry over between views.
                if (differs) _removedItems.Clear();
                RememberView(view);
            }

            WindowStateKeeper.Restore(OwnerWindow);
        }

        /// <summary>
        /// rows may hold FilterRow objects or ParameterFilterElement objects, which are turned into
        /// rows first. Known rows are updated in place through CopyFrom, so the instances bound in
        /// the UI and held in _selected stay the same. The list is sorted again only when a name
        /// changed or a row was added, and then search and selection are brought up to date.
        /// </summary>
        void Fold(IEnumerable<object> rows, IList<ElementId> removedIds, bool recount, bool say)
        {
            // The selection is captured before ApplySearch can clear it, so the choice tracker
            // sees what was selected when the merge began.
            FilterRow selected = _selected;

            var byId = new Dictionary<long, FilterRow>();
            foreach (var f in _allFilters) byId[FilterService.IdToLong(f.Id)] = f;

            string removed = null;
            if (removedIds != null)
                foreach (ElementId id in removedIds)
                {
                    long key = FilterService.IdToLong(id);
                    FilterRow drop;
                    if (!byId.TryGetValue(key, out drop)) continue;
                    byId.Remove(key);
                    _allFilters.Remove(drop);
                    // A name is recorded only when the dropped filter is the selected one; that
                    // drives the removal message below.
                    if (ReferenceEquals(drop, _selected)) removed = drop.Name;
                }

            bool exposed = false;
            foreach (object r in rows ?? Enumerable.Empty<object>())
            {
                FilterRow f = r as FilterRow ?? FilterService.BuildFilterRow(_doc, r as ParameterFilterElement, _snapshot);
                if (f == null) continue;

                FilterRow had;
                if (byId.TryGetValue(FilterService.IdToLong(f.Id), out had))
                {
                    string was = had.Name;
                    had.CopyFrom(f);
                    if (was != had.Name) exposed = true;
                }
                else
                {
                    byId[FilterService.IdToLong(f.Id)] = f;
                    _allFilters.Add(f);
                    exposed = true;
                }
            }

            if (recount)
                foreach (var f in _allFilters) f.Views = _snapshot.CountSupportingViews(f.Id);
            // Sorts by the current culture, with null names sorting as empty strings.
            if (exposed) _allFilters.Sort((a, b) => StringComparer.CurrentCulture.Compare(a.Name ?? string.Empty, b.Name ?? string.Empty));

            ApplySearch();

            long chosen;
            // The tracker compares the selection with the remaining ids and sets chosen to the id
            // to return to when the outcome is ReturnToChosen.
            ChoiceOutcome outcome = _filterChoice.Pick(selected != null, selected != null ? FilterService.IdToLong(selected.Id) : 0L,
                                                       _allFilters.Select(c => FilterService.IdToLong(c.Id)), out chosen);

            // A pending return is dropped once its filter no longer exists.
            if (_pendingBack.HasValue && !_allFilters.Any(f => FilterService.IdToLong(f.Id) == _pendingBack.Value))
                _pendingBack = null;

            if (removed != null)
            {
                if (_selected != null && !_allFilters.Contains(_selected)) Select(null);
                if (say) StatusText = $"Фильтр {removed} более не отвечает (спис набора).";
            }
            else if (outcome == ChoiceOutcome.ReturnToChosen)
            {
                FilterRow back = _allFilters.FirstOrDefault(f => FilterService.IdToLong(f.Id) == chosen);
                if (back != null && Filters.Contains(back))
                {
                    Select(back);
                    if (say) StatusText = $"Фильтр {back.Name} снова выбран.";
                }
                else if (back != null)
                {
                    // The filter exists but the search hides it, so ApplySearch reselects it when
                    // it becomes visible again.
                    _pendingBack = chosen;
                    if (say) StatusText = $"Фильтр {back.Name} скрыт поиском — выбор вернётся, когда он появится.";
                }
            }
            else if (_selected != null)
            {
                // Selection unchanged: the views list is refreshed while its existing items and
                // their checked states are kept.
                ShowViews(true);
            }

            Raise(nameof(SummaryText));
            Raise(nameof(UnusedCount));
            Raise(nameof(FiltersEmptyText));
        }

        /// <summary>
        /// The finally block resets _choosing even if the setter throws, so later user picks are
        /// still recorded.
        /// </summary>
        void Select(FilterRow row)
        {
            _choosing = true;
            try
            {
                Selected = row;
            }
            finally
            {
                _choosing = false;
            }
        }

        /// <summary>
        /// Matching is a case-insensitive substring test in the current culture after trimming, so
        /// a search of " wall " matches "Walls 1", and an empty search shows every filter.
        /// </summary>
        void ApplySearch()
        {
            string needle = Search.Trim();
            List<FilterRow> shown = _allFilters
                .Where(f => needle.Length == 0 || (f.Name ?? string.Empty).IndexOf(needle, StringComparison.CurrentCultureIgnoreCase) >= 0)
                .ToList();

            _syncing = true;
            try
            {
                CollectionSync.Apply(Filters, shown);
            }
            finally
            {
                _syncing = false;
            }

            // A selection hidden by the search is cleared; otherwise Selected is raised again so
            // the list highlights it after the sync.
            if (_selected != null && !Filters.Contains(_selected)) Select(null);
            else Raise(nameof(Selected));

            if (_pendingBack.HasValue && _selected == null)
            {
                FilterRow back = Filters.FirstOrDefault(f => FilterService.IdToLong(f.Id) == _pendingBack.Value);
                if (back != null)
                {
                    _pendingBack = null;
                    Select(back);
                }
            }

            Raise(nameof(SummaryText));
            Raise(nameof(UnusedCount));
            Raise(nameof(FiltersEmptyText));
        }

        /// <summary>
        /// keep reuses the item objects already in Views and syncs the collection; without keep the
        /// collection is rebuilt, though items can still be restored from _removedViews.
        /// </summary>
        void ShowViews(bool keep)
        {
            // With no filter selected, the checked items are stored before the list is cleared so
            // their state can return.
            if (!IsFilters || Selected == null)
            {
                foreach (FilterItem item in Views.Where(v => v.IsChecked))
                    _removedViews.Put(FilterService.IdToLong(item.Row.Id), item);
                Views.Clear();
                return;
            }

            long filterId = FilterService.IdToLong(Selected.Id);
            // Showing a different filter discards the stored items, since their checks belonged to
            // the previous filter.
            if (filterId != _viewsFilter)
            {
                _removedViews.Clear();
                _viewsFilter = filterId;
            }

            var current = new Dictionary<long, FilterItem>();
            if (keep)
                foreach (FilterItem item in Views) current[FilterService.IdToLong(item.Row.Id)] = item;

            var items = new List<FilterItem>();
            foreach (FilterChoice choice in FilterService.GetFilterChoices(_snapshot, Selected.Id))
            {
                long key = FilterService.IdToLong(choice.Id);
                FilterItem item;
                // Item reuse order: the current list, then the store of removed items, then a new
                // unchecked item.
                if (current.TryGetValue(key, out item)) current.Remove(key);
                else if (!_removedViews.TryTake(key, out item)) item = new FilterItem();
                item.Row = choice;
                items.Add(item);
            }

            // Checked items whose views are no longer offered are stored, not lost.
            foreach (KeyValuePair<long, FilterItem> pair in current.Where(p => p.Value.IsChecked))
                _removedViews.Put(pair.Key, pair.Value);

            if (keep)
            {
                CollectionSync.Apply(Views, items);
            }
            else
            {
                Views.Clear();
                foreach (FilterItem item in items) Views.Add(item);
            }
            // Apply and Remove depend on checked views, so their CanExecute is re-evaluated after
            // the list changes.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// A null touched set makes rows the whole new content; otherwise only rows whose ids are
        /// in touched are replaced or removed. The result is sorted by name and synced into
        /// Overrides.
        /// </summary>
        void MergeOverrides(List<ElementFilterItem> rows, ICollection<ElementId> touched)
        {
            HashSet<long> keys = touched == null ? null : new HashSet<long>(touched.Select(id => FilterService.IdToLong(id)));
            List<ElementFilterItem> merged = CollectionSync.Merge<ElementFilterItem, ElementFilterItem, long>(
                Overrides, rows, keys,
                r => FilterService.IdToLong(r.Id),
                r => FilterService.IdToLong(r.Id),
                r => r,
                (target, source) => { target.Row = source.Row; target.Hidden = source.Hidden; },
                _removedItems).Rows;
            merged.Sort(ElementFilterItem.CompareByName);
            CollectionSync.Apply(Overrides, merged);
            Raise(nameof(SummaryText));
            CommandManager.InvalidateRequerySuggested();
        }

        static List<ElementFilterItem> ToItems(IEnumerable<OverrideElementRow> rows) =>
            rows.Select(r => new ElementFilterItem { Row = r }).ToList();

        static List<ElementFilterItem> ToItems(IEnumerable<HiddenElementRow> rows) =>
            rows.Select(r => new ElementFilterItem { Hidden = r }).ToList();

        /// <summary>
        /// Also clears _goneViewId, because the listed view is now known to exist, and posts a
        /// status that names the view.
        /// </summary>
        void RememberView(View view)
        {
            _listedViewId = view != null ? view.Id : null;
            _listedViewName = view != null ? view.Name : string.Empty;
            _goneViewId = null;
            StatusText = Overrides.Count > 0
                ? "Вид «" + _listedViewName + "»."
                : IsHidden
                    ? "В виде «" + _listedViewName + "» ничего не скрыто."
                    : "В виде «" + _listedViewName + "» нет переопределений.";
            Raise(nameof(SummaryText));
            Raise(nameof(UnusedCount));
            Raise(nameof(FiltersEmptyText));
        }

        /// <summary>
        /// Feeds the CanExecute predicates of Apply and Remove as well as Apply itself.
        /// </summary>
        List<ElementId> CheckedIds() => Views.Where(v => v.IsChecked).Select(v => v.Row.Id).ToList();

        void CheckAll(object arg)
        {
            // Only the argument "all" checks every row; null or any other value unchecks them. The
            // mode decides whether views or element rows change.
            bool v = arg != null && arg.ToString() == "all";
            if (IsFilters) { foreach (FilterItem r in Views) r.IsChecked = v; }
            else           { foreach (ElementFilterItem r in Overrides) r.IsChecked = v; }
        }

        /// <summary>
        /// In filters mode Refresh sets no status, so the Restage summary stays visible and the
        /// service note is appended to it.
        /// </summary>
        void Apply(bool enable)
        {
            List<ElementId> viewIds = CheckedIds();
            ApplyResult outcome = FilterService.ApplyFilter(_doc, Selected.Id, viewIds, enable, _snapshot);
            Restage(outcome.Done, outcome.Skipped, outcome.Failures,
                    enable ? "Фильтр внесён" : "Фильтр удалён из вида", outcome.Busy);
            Refresh();
            if (outcome.Done > 0 && !string.IsNullOrEmpty(outcome.Note))
                StatusText = StatusText + " — " + outcome.Note;
        }

        /// <summary>
        /// The prompt repeats with the last typed name until validation passes; a blank name, or
        /// one that matches the current name after trimming, ends the loop without renaming.
        /// </summary>
        void Rename()
        {
            FilterRow row = Selected;
            string name = row.Name;
            while (true)
            {
                name = NameInput.Ask(OwnerWindow, "Новое имя фильтра:", name, "Переименование фильтра");
                if (string.IsNullOrWhiteSpace(name) || name.Trim() == row.Name) return;

                string why = FilterService.ValidateFilterName(_doc, row.Id, name);
                if (why == null) break;
                TelretiaDialog.Message(OwnerWindow, why, Title_);
            }

            ApplyResult outcome = FilterService.RenameFilter(_doc, row.Id, name);
            Restage(outcome.Done, outcome.Skipped, outcome.Failures, "Фильтр переименован", outcome.Busy);
            Refresh();
        }

        /// <summary>
        /// Works on all unused filters, not just those visible through the search, and deletes
        /// nothing unless the user confirms.
        /// </summary>
        void DeleteUnused()
        {
            List<FilterRow> unused = _allFilters.Where(r => r.Views == 0).ToList();
            if (unused.Count == 0) return;

            string text =
                $"Будет удалено неиспользованных фильтров: {unused.Count}{Environment.NewLine}{Environment.NewLine}"
                + TextJoiner.Join(unused.Select(r => r.Name), 8, null) + Environment.NewLine + Environment.NewLine
                + "Удалять из документа Revit? Это действие можно отменить Ctrl+Z.";

            if (!TelretiaDialog.Confirm(OwnerWindow, text, Title_)) return;

            ApplyResult outcome = FilterService.DeleteFilters(_doc, unused.Select(r => r.Id).ToList());
            Restage(outcome.Done, outcome.Skipped, outcome.Failures, "Удалено неиспользованных фильтров", outcome.Busy);
            Refresh();
        }

        /// <summary>
        /// Compares numeric ids and gives false when either side is null.
        /// </summary>
        static bool SameView(View view, ElementId id)
        {
            return view != null && id != null && FilterService.IdToLong(view.Id) == FilterService.IdToLong(id);
        }

        /// <summary>
        /// Gives null when no view is listed or the lookup throws.
        /// </summary>
        View Listed()
        {
            if (_listedViewId == null) return null;
            try
            {
                return _doc.GetElement(_listedViewId) as View;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Acts on the checked element rows in the listed view: hidden mode unhides them, and
        /// overrides mode resets their overrides. Each path asks for confirmation and then reloads
        /// with Fetch(false, false), which keeps the same view listed.
        /// </summary>
        void Reset()
        {
            List<ElementId> ids = Overrides.Where(r => r.IsChecked).Select(r => r.Id).ToList();
            if (ids.Count == 0) return;

            View view = Listed();
            // Reached when the listed view was deleted or never set.
            if (view == null)
            {
                TelretiaDialog.Message(OwnerWindow, "Вид ещё не показывался — галочки только пометили виды к сбросу.", Title_);
                return;
            }

            if (IsHidden)
            {
                if (!TelretiaDialog.Confirm(OwnerWindow,
                        "Показать на виде «" + view.Name + "», элементов: " + ids.Count + "?"
                        + Environment.NewLine + "Это действие можно отменить Ctrl+Z.",
                        Title_)) return;

                HiddenBatchResult shown = HiddenElementCollector.UnhideElements(_doc, view, ids);
                Restage(shown.Done, shown.Skipped, shown.Failures, "Показано элементов");
                Fetch(false, false);
                return;
            }

            if (!TelretiaDialog.Confirm(OwnerWindow,
                    "Сбросить переопределения на виде «" + view.Name + "», элементов: " + ids.Count + "?"
                    + Environment.NewLine + "Это действие можно отменить Ctrl+Z.",
                    Title_)) return;

            OverrideBatchResult outcome = OverrideCollector.ResetOverrides(_doc, view, ids);
            Restage(outcome.Done, outcome.Skipped, outcome.Failures, "Сброшено переопределений");
            Fetch(false, false);
        }

        /// <summary>
        /// The status line always shows the verb with the done count, plus the skipped count when
        /// above zero. A dialog appears only if there are failure reasons or deferred names; it
        /// shows at most 10 of each, so 13 deferred names give 10 lines and a line for the
        /// remaining 3.
        /// </summary>
        void Restage(int done, int skipped, List<string> reasons, string verb, List<string> deferred = null)
        {
            var msg = $"{verb}: {done}";
            if (skipped > 0) msg += $", пропущено: {skipped}";
            StatusText = msg;

            var detail = new List<string>(reasons.Take(10));
            if (deferred != null && deferred.Count > 0)
            {
                if (detail.Count > 0) detail.Add(string.Empty);
                detail.Add("Режимы ревизии ссылок — сохранятся только в файлах за ними. У этих фильтров включены:");
                detail.AddRange(deferred.Take(10));
                if (deferred.Count > 10) detail.Add($"… и ещё {deferred.Count - 10}");
            }

            if (detail.Count == 0) return;
            TelretiaDialog.Message(OwnerWindow, msg + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, detail),
                              Title_);
        }

        #endregion

        #region Хелперы

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is passed.
        /// </summary>
        void Raise([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        #endregion
    }
}
