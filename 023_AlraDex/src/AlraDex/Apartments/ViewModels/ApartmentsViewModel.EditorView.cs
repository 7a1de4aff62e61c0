/*
 * Builds and maintains the apartments editor list. It produces a filtered, sorted and optionally
 * grouped flat list of apartment rows and group headers, tracks which apartments are checked, and
 * wires the editor's toolbar commands. ApplyFilter reloads _allRows from Apartments, hooks each
 * row's change events and restores check marks by identity or through remembered gone marks.
 * RebuildEditorView then filters rows with Passes, orders them with EditorComparison, interleaves
 * headers via AddGroups and GroupRow, and patches ApartmentsView through SyncView. Check state
 * lives in _checkedIds; bulk updates set _bulk so that CheckedChanged runs once afterwards instead
 * of once per row.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using AlraDex.Apartments.Models;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;

namespace AlraDex.Apartments.ViewModels
{
    public partial class ApartmentsViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance, IFollowsRevit
    {
        /// <summary>
        /// Creates every editor command, then runs the editor watch and table setup. Predicates
        /// built on CheckedCount see only checked rows that pass the current search and locked
        /// filter, so rows hidden by the filter never enable a bulk action.
        /// </summary>
        private void InitEditorCommands()
        {
            ReloadCommand = new RelayCommand(_ => Reload(), null);
            // Merging, single-level or multi-level, needs at least two visible checked apartments.
            MergeCommand = new RelayCommand(_ => MergeChecked(), _ => CheckedCount > 1);
            MultiLevelCommand = new RelayCommand(_ => MergeMultiLevel(), _ => CheckedCount > 1);
            RecalcCheckedCommand = new RelayCommand(_ => RecalcChecked(), _ => CheckedCount > 0);
            DeleteCheckedCommand = new RelayCommand(_ => DeleteChecked(), _ => CheckedCount > 0);
            LockCommand = new RelayCommand(_ => SetLock(true), _ => CheckedCount > 0);
            UnlockCommand = new RelayCommand(_ => SetLock(false), _ => CheckedCount > 0);
            ShowCheckedCommand = new RelayCommand(_ => ShowChecked(), _ => CheckedCount > 0);
            // Check-all is enabled whenever any rows are loaded, even if the filter hides all of
            // them. Uncheck-all reads _checkedIds, which also holds hidden checked rows.
            CheckAllCommand = new UiCommand(_ => SetAllChecked(true), _ => _allRows.Count > 0);
            UncheckAllCommand = new UiCommand(_ => SetAllChecked(false), _ => _checkedIds.Count > 0);
            CollapseAllCommand = new UiCommand(_ => SetAllExpanded(false), _ => IsGrouped);
            ExpandAllCommand = new UiCommand(_ => SetAllExpanded(true), _ => IsGrouped);
            // Flipping the direction goes through the EditorSortDescending setter, which stores it
            // in Settings and rebuilds the view.
            SortDirectionCommand = new UiCommand(_ => EditorSortDescending = !EditorSortDescending, (Predicate<object>)null);
            ResetAreasCommand = new UiCommand(_ => ResetAreas(), _ => AreaFields.Any(f => f.IsDirty));
            // Writing areas needs both pending edits in AreaFields and at least one visible
            // checked apartment; resetting needs only the edits.
            WriteAreasCommand = new RelayCommand(_ => WriteAreas(),
                                                 _ => CheckedCount > 0 && AreaFields.Any(f => f.IsDirty));
            // Parameter-bound commands take their target from the command parameter; the `as`
            // casts pass null to the handler when the parameter has another type.
            MezzanineCommand = new RelayCommand(p => SetMezzanine(p as RoomEntry), null);
            MezzanineOnCommand = new RelayCommand(_ => SetMezzanineSelected(true), _ => SelectedRooms.Any(r => r.IsSelected));
            MezzanineOffCommand = new RelayCommand(_ => SetMezzanineSelected(false), _ => SelectedRooms.Any(r => r.IsSelected));
            RemoveRoomCommand = new RelayCommand(p => RemoveRoom(p as RoomEntry), null);
            ShowApartmentCommand = new RelayCommand(p => ShowApartment(p as ApartmentRowViewModel), null);
            // When the parameter is not a RoomEntry, Show receives a null id.
            ShowRoomCommand = new RelayCommand(p => Show((p as RoomEntry)?.Id), null);
            PickApartmentCommand = new RelayCommand(_ => PickApartment(), null);
            ShowConflictsCommand = new RelayCommand(_ => ShowConflicts(), _ => _conflictKeys.Count > 0);
            InitEditorWatch();
            InitTable();
        }

        /// <summary>
        /// The value lives in Settings. An equal assignment returns early to skip a rebuild, and
        /// IsGrouped is notified too because it is derived from this value.
        /// </summary>
        public EditorGroupingKind EditorGrouping
        {
            get { return Settings.EditorGrouping; }
            set
            {
                if (Settings.EditorGrouping == value)
                {
                    return;
                }
                Settings.EditorGrouping = value;
                Notify("EditorGrouping");
                Notify("IsGrouped");
                RebuildEditorView();
            }
        }

        public EditorSortKind EditorSort
        {
            get { return Settings.EditorSort; }
            set
            {
                if (Settings.EditorSort == value)
                {
                    return;
                }
                Settings.EditorSort = value;
                Notify("EditorSort");
                RebuildEditorView();
            }
        }

        /// <summary>
        /// SortGlyph and SortTip are computed from this flag, so both are re-notified with it.
        /// </summary>
        public bool EditorSortDescending
        {
            get { return Settings.EditorSortDescending; }
            set
            {
                if (Settings.EditorSortDescending == value)
                {
                    return;
                }
                Settings.EditorSortDescending = value;
                Notify("EditorSortDescending");
                Notify("SortGlyph");
                Notify("SortTip");
                RebuildEditorView();
            }
        }

        /// <summary>
        /// Drives the enabled state of the collapse-all and expand-all commands.
        /// </summary>
        public bool IsGrouped
        {
            get { return Settings.EditorGrouping != EditorGroupingKind.None; }
        }

        public string SortGlyph
        {
            get { return Settings.EditorSortDescending ? "\uE74B" : "\uE74A"; }
        }

        public string SortTip
        {
            get
            {
                return Settings.EditorSortDescending
                    ? "По убыванию. Щёлкните, чтобы сортировать по возрастанию."
                    : "По возрастанию. Щёлкните, чтобы сортировать по убыванию.";
            }
        }

        /// <summary>
        /// A non-null result from GoneRows.TakeSame means _checkedGone holds a mark matching this
        /// row's identity and room numbers, so ApplyFilter checks the row again.
        /// </summary>
        private bool TakeChecked(ApartmentRowViewModel row)
        {
            return row != null && GoneRows.TakeSame(_checkedGone, row.Identity, RoomNumbers(row.Model)) != null;
        }

        /// <summary>
        /// Drops every leftover mark for rows that vanished while checked, plus the related room,
        /// number and classification leftovers. After an uncheck-all, a reload can then no longer
        /// bring old checks back.
        /// </summary>
        private void ForgetGoneMarks()
        {
            _checkedGone.Clear();
            _roomsGone.Clear();
            _roomsOwner = null;
            _numberGone.Clear();
            _classifyChoice.Forget();
            _classifyLostRooms = null;
        }

        /// <summary>
        /// The setter is used only when SyncView swaps in a whole new collection; the notification
        /// makes bindings switch to the new instance.
        /// </summary>
        public ObservableCollection<EditorItem> ApartmentsView
        {
            get { return _apartmentsView; }
            private set
            {
                _apartmentsView = value;
                Notify("ApartmentsView");
            }
        }

        public ApartmentRowViewModel SelectedApartment
        {
            get { return _selectedApartment; }
            // Uses reference equality. The row's Identity is stored as well, because
            // RebuildEditorView re-finds the selection by identity after reloads replace row
            // objects.
            set
            {
                if (ReferenceEquals(_selectedApartment, value))
                {
                    return;
                }
                _selectedApartment = value;
                _selectedIdentity = value?.Identity;
                Notify("SelectedApartment");
                Notify("SelectedEditorItem");
                Notify("SelectedTitle");
                RebuildSelectedRooms();
            }
        }

        /// <summary>
        /// The getter asks _editorList which item to present for the selected apartment. The setter
        /// ignores any value that _editorList.Offer refuses.
        /// </summary>
        public object SelectedEditorItem
        {
            get { return _editorList.Shown(_selectedApartment); }
            set
            {
                if (!_editorList.Offer(value))
                {
                    return;
                }
                ApartmentRowViewModel row = value as ApartmentRowViewModel;
                if (row != null)
                {
                    SelectedApartment = row;
                    return;
                }
                // Null clears the selection. Other non-row items, such as group headers, leave the
                // current apartment selected.
                if (value == null)
                {
                    SelectedApartment = null;
                }
            }
        }

        public string SelectedTitle
        {
            get
            {
                return _selectedApartment == null
                    ? "Помещения квартиры"
                    : "Помещения: " + _selectedApartment.ShortName;
            }
        }

        public bool HasNoSelectedRooms
        {
            get { return SelectedRooms.Count == 0; }
        }

        public string Search
        {
            get { return _search; }
            // A null value is stored as empty. Every assignment rebuilds the view and re-reads the
            // area fields, because filtering moves checked rows between the visible and hidden
            // counts.
            set
            {
                _search = value ?? string.Empty;
                Notify("Search");
                RebuildEditorView();
                RefreshAreaFields();
            }
        }

        public bool OnlyLocked
        {
            get { return _onlyLocked; }
            set
            {
                _onlyLocked = value;
                Notify("OnlyLocked");
                RebuildEditorView();
                RefreshAreaFields();
            }
        }

        /// <summary>
        /// Counts only checked rows that pass the filter; RecountChecked keeps the hidden ones
        /// separately in _checkedHidden.
        /// </summary>
        public int CheckedCount
        {
            get { return _checkedVisible; }
        }

        /// <summary>
        /// Example: 40 rows with 12 visible, 3 visible checked and 2 hidden checked gives "Квартир
        /// (видимых/всего): 12/40  ·  отмечено 3 (ещё 2 скрыто поиском)". The hidden part is
        /// appended even when no visible row is checked.
        /// </summary>
        public string CountText
        {
            get
            {
                CultureInfo culture = CultureInfo.CurrentCulture;
                string text = "Квартир (видимых/всего): " + _visibleRows.ToString(culture) + "/" + _allRows.Count.ToString(culture);
                if (_checkedVisible > 0)
                {
                    text += "  ·  отмечено " + _checkedVisible.ToString(culture);
                }
                if (_checkedHidden > 0)
                {
                    text += " (ещё " + _checkedHidden.ToString(culture) + " скрыто поиском)";
                }
                return text;
            }
        }

        public bool HasNoRows
        {
            get { return _apartmentsView.Count == 0; }
        }

        /// <summary>
        /// If rows exist but none are shown, the filter caused the empty list; otherwise nothing
        /// has been collected.
        /// </summary>
        public string EmptyText
        {
            get
            {
                return _allRows.Count != 0
                    ? "Ничего не найдено. Очистите поиск или снимите галочку «только заблокированные»."
                    : "Квартир нет. Соберите их в разделе «Сбор квартир» или смените область.";
            }
        }

        private void ApplyFilter()
        {
            ApplyFilter(true);
        }

        /// <summary>
        /// Reloads rows from Apartments and carries check state across the reload. Pass false for
        /// readAreas to skip re-reading the area fields and card areas.
        /// </summary>
        private void ApplyFilter(bool readAreas)
        {
            // Conflicts are recomputed only while the list is shown and the cached result belongs
            // to a different _entries instance.
            if (EditorListShown && _conflictsFor != (object)_entries)
            {
                RefreshConflicts();
            }
            // Maps the outgoing rows by identity, with the first row winning on duplicate
            // identities. This keeps the room numbers of checked rows that vanish in this reload.
            Dictionary<string, ApartmentRowViewModel> previous = new Dictionary<string, ApartmentRowViewModel>(StringComparer.CurrentCulture);
            foreach (ApartmentRowViewModel row in _allRows)
            {
                if (!previous.ContainsKey(row.Identity))
                {
                    previous[row.Identity] = row;
                }
            }
            _allRows.Clear();
            _allRows.AddRange(Apartments);
            AttachConflicts();
            bool keepGone = DeliveryGuard.Active;
            // _bulk stops OnEditorRowChanged from calling CheckedChanged per row; it still updates
            // _checkedIds.
            _bulk = true;
            try
            {
                foreach (ApartmentRowViewModel row in _allRows)
                {
                    // Unsubscribing first keeps a row that survives reloads from being subscribed
                    // twice.
                    row.PropertyChanged -= OnEditorRowChanged;
                    row.PropertyChanged += OnEditorRowChanged;
                    // A row is re-checked if its identity was checked before or if a gone mark
                    // matches it.
                    if (_checkedIds.Contains(row.Identity) || TakeChecked(row))
                    {
                        row.IsChecked = true;
                    }
                }
            }
            finally
            {
                _bulk = false;
            }
            HashSet<string> stillChecked = new HashSet<string>(_allRows.Where(r => r.IsChecked).Select(r => r.Identity),
                                                               StringComparer.CurrentCulture);
            // While DeliveryGuard is active, each checked identity missing from the new list is
            // remembered with its old room numbers, so TakeChecked can re-check the row when it
            // reappears.
            if (keepGone)
            {
                foreach (string id in _checkedIds)
                {
                    ApartmentRowViewModel gone;
                    if (!stillChecked.Contains(id) && previous.TryGetValue(id, out gone))
                    {
                        _checkedGone.Keep(id, new GoneRow<ApartmentRowViewModel>(null, false, RoomNumbers(gone.Model)));
                    }
                }
            }
            // This runs after the gone marks are saved; it drops identities that no longer have a
            // checked row.
            _checkedIds.IntersectWith(stillChecked);
            TrackStaleness();
            // Passing true makes large changes go through RowSync.Apply rather than replacing the
            // collection.
            RebuildEditorView(true);
            RefreshTableColumns();
            if (readAreas)
            {
                RefreshAreaFields();
                RefreshCardAreas();
            }
        }

        private void RebuildEditorView()
        {
            RebuildEditorView(false);
        }

        private void RebuildEditorView(bool listChanged)
        {
            // Search text is trimmed and lower-cased the same way in Passes(row) and
            // RecountChecked, so all three agree on which rows are visible.
            string text = (_search ?? string.Empty).Trim().ToLowerInvariant();
            List<ApartmentRowViewModel> visible = _allRows.Where(r => Passes(r, text)).ToList();
            visible.Sort(EditorComparison());
            List<EditorItem> items = new List<EditorItem>();
            // GroupRow records every key it hands out in _groupsInUse. Header rows not produced by
            // this rebuild are pruned below, while _collapsed keeps their state in case the group
            // returns.
            _groupsInUse.Clear();
            switch (Settings.EditorGrouping)
            {
                case EditorGroupingKind.Level:
                    AddGroups(visible, LevelGroup, null, items);
                    break;
                case EditorGroupingKind.Purpose:
                    AddGroups(visible, PurposeGroup, null, items);
                    break;
                case EditorGroupingKind.PurposeLevel:
                    AddGroups(visible, PurposeGroup, LevelGroup, items);
                    break;
                case EditorGroupingKind.Building:
                    AddGroups(visible, BuildingGroup, null, items);
                    break;
                case EditorGroupingKind.Section:
                    AddGroups(visible, SectionGroup, null, items);
                    break;
                default:
                    foreach (ApartmentRowViewModel row in visible)
                    {
                        row.Depth = 0;
                        items.Add(row);
                    }
                    break;
            }
            foreach (string key in _groupRows.Keys.Where(k => !_groupsInUse.Contains(k)).ToList())
            {
                _groupRows.Remove(key);
            }
            foreach (EditorGroupRow group in _groupRows.Values)
            {
                group.RefreshCounts();
            }
            // SyncView runs inside the scope returned by _editorList.Rebuild, which is disposed as
            // soon as the view has been patched.
            using (_editorList.Rebuild(_selectedApartment))
            {
                SyncView(items, listChanged);
            }
            // Re-finds the selection by identity among visible rows. A row inside a collapsed
            // group is not in items, so the selection is cleared.
            ApartmentRowViewModel selected = _selectedIdentity == null
                ? null
                : visible.FirstOrDefault(r => string.Equals(r.Identity, _selectedIdentity, StringComparison.CurrentCulture));
            if (selected != null && !items.Contains(selected))
            {
                selected = null;
            }
            string identity = _selectedIdentity;
            if (!ReferenceEquals(_selectedApartment, selected))
            {
                _selectedApartment = selected;
                Notify("SelectedApartment");
                Notify("SelectedTitle");
            }
            // The backing fields are set directly so the identity survives a lost selection. A
            // later rebuild can then reselect the row once search is cleared or its group is
            // expanded.
            if (selected == null)
            {
                _selectedIdentity = identity;
            }
            // Notified unconditionally, since the patched list may no longer contain the object
            // the view had selected.
            Notify("SelectedEditorItem");
            RebuildSelectedRooms();
            _visibleRows = visible.Count;
            RecountChecked();
            Notify("CountText");
            Notify("HasNoRows");
            Notify("EmptyText");
            // Makes WPF re-query every command predicate, since counts and grouping may have
            // changed.
            CommandManager.InvalidateRequerySuggested();
        }

        private bool Passes(ApartmentRowViewModel row, string text)
        {
            // The locked filter applies first. Empty text matches every row; otherwise it is an
            // ordinal substring test against SearchBlob.
            if (_onlyLocked && !row.Locked)
            {
                return false;
            }
            return text.Length == 0 || row.SearchBlob.IndexOf(text, StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Single-argument overload so it can be passed as a method group to Where in
        /// SetAllChecked.
        /// </summary>
        private bool Passes(ApartmentRowViewModel row)
        {
            return Passes(row, (_search ?? string.Empty).Trim().ToLowerInvariant());
        }

        /// <summary>
        /// The sign applies only to the primary key. Ties always fall back to byNumber ascending,
        /// then to the ordinal Identity, so the order is total and stable across rebuilds. Example:
        /// descending by total with A=60, B=55 and C=55 puts A first, then B and C ordered by
        /// SortName.
        /// </summary>
        private Comparison<ApartmentRowViewModel> EditorComparison()
        {
            NaturalOrder natural = new NaturalOrder();
            Comparison<ApartmentRowViewModel> byNumber = (a, b) => natural.Compare(a.SortName, b.SortName);
            Comparison<ApartmentRowViewModel> primary;
            switch (Settings.EditorSort)
            {
                case EditorSortKind.Level:
                    primary = (a, b) => a.MainElevation.CompareTo(b.MainElevation);
                    break;
                case EditorSortKind.AreaTotal:
                    primary = (a, b) => a.Model.Total.CompareTo(b.Model.Total);
                    break;
                case EditorSortKind.AreaInner:
                    primary = (a, b) => a.Model.Inner.CompareTo(b.Model.Inner);
                    break;
                case EditorSortKind.AreaLiving:
                    primary = (a, b) => a.Model.Living.CompareTo(b.Model.Living);
                    break;
                default:
                    primary = byNumber;
                    break;
            }
            int sign = Settings.EditorSortDescending ? -1 : 1;
            return (a, b) =>
            {
                int result = sign * primary(a, b);
                if (result != 0)
                {
                    return result;
                }
                result = byNumber(a, b);
                return result == 0 ? string.CompareOrdinal(a.Identity, b.Identity) : result;
            };
        }

        /// <summary>
        /// Each grouping kind prefixes its key, so keys from different groupings never collide in
        /// _groupRows or _collapsed. Levels are ordered by elevation, not by name.
        /// </summary>
        private static EditorGroup LevelGroup(ApartmentRowViewModel row)
        {
            return new EditorGroup { Key = "L:" + row.MainLevel, Title = row.MainLevel, Order = row.MainElevation };
        }

        /// <summary>
        /// Apartments without a purpose share the empty key and get Order 1, so their group sorts
        /// after all named purposes.
        /// </summary>
        private static EditorGroup PurposeGroup(ApartmentRowViewModel row)
        {
            return new EditorGroup
            {
                Key = "P:" + row.Purpose,
                Title = row.Purpose.Length > 0 ? row.Purpose : "без назначения",
                Order = row.Purpose.Length > 0 ? 0 : 1
            };
        }

        private static EditorGroup BuildingGroup(ApartmentRowViewModel row)
        {
            // Null and whitespace-only buildings count as empty and form the last group.
            string building = (row.Model.Building ?? string.Empty).Trim();
            return new EditorGroup
            {
                Key = "B:" + building,
                Title = building.Length > 0 ? "Корпус " + building : "без корпуса",
                Order = building.Length > 0 ? 0 : 1
            };
        }

        private static EditorGroup SectionGroup(ApartmentRowViewModel row)
        {
            string section = (row.Model.Section ?? string.Empty).Trim();
            return new EditorGroup
            {
                Key = "S:" + section,
                Title = section.Length > 0 ? "Секция " + section : "без секции",
                Order = section.Length > 0 ? 0 : 1
            };
        }

        /// <summary>
        /// Groups rows by key and takes each group's title and order from its first row. Groups
        /// sort by Order, then by title ignoring case. Headers keep all their rows in Rows even
        /// when collapsed, so counts and group checking still cover them.
        /// </summary>
        private void AddGroups(List<ApartmentRowViewModel> rows, Func<ApartmentRowViewModel, EditorGroup> top,
                               Func<ApartmentRowViewModel, EditorGroup> nested, List<EditorItem> target)
        {
            var outerGroups = rows
                .GroupBy(r => top(r).Key, StringComparer.CurrentCulture)
                .Select(g => new { Group = top(g.First()), Rows = g.ToList() })
                .OrderBy(x => x.Group.Order)
                .ThenBy(x => x.Group.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            foreach (var outer in outerGroups)
            {
                EditorGroupRow outerRow = GroupRow(outer.Group.Key, outer.Group.Title, 0);
                outerRow.Rows.AddRange(outer.Rows);
                target.Add(outerRow);
                // A collapsed outer group contributes only its header: no rows and no inner
                // headers.
                if (!outerRow.IsExpanded)
                {
                    continue;
                }
                if (nested == null)
                {
                    foreach (ApartmentRowViewModel row in outer.Rows)
                    {
                        row.Depth = 1;
                        target.Add(row);
                    }
                    continue;
                }
                // Inner header keys join the outer key with "|", so the same level under two
                // purposes collapses independently.
                var innerGroups = outer.Rows
                    .GroupBy(r => nested(r).Key, StringComparer.CurrentCulture)
                    .Select(g => new { Group = nested(g.First()), Rows = g.ToList() })
                    .OrderBy(x => x.Group.Order)
                    .ThenBy(x => x.Group.Title, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                foreach (var inner in innerGroups)
                {
                    EditorGroupRow innerRow = GroupRow(outer.Group.Key + "|" + inner.Group.Key, inner.Group.Title, 1);
                    innerRow.Rows.AddRange(inner.Rows);
                    target.Add(innerRow);
                    if (innerRow.IsExpanded)
                    {
                        foreach (ApartmentRowViewModel row in inner.Rows)
                        {
                            row.Depth = 2;
                            target.Add(row);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reuses header objects by key so SyncView finds the same references and leaves them in
        /// place. Reset refreshes the title and depth, and the expanded state comes from
        /// _collapsed.
        /// </summary>
        private EditorGroupRow GroupRow(string key, string title, int depth)
        {
            _groupsInUse.Add(key);
            EditorGroupRow row;
            if (!_groupRows.TryGetValue(key, out row))
            {
                row = new EditorGroupRow(key, OnGroupToggled, CheckGroup);
                _groupRows[key] = row;
            }
            row.Reset(title, depth);
            row.SetExpanded(!_collapsed.Contains(key));
            return row;
        }

        // Меняется только середина списка между совпадающими началом и концом.
        private void SyncView(List<EditorItem> target, bool listChanged)
        {
            ObservableCollection<EditorItem> view = _apartmentsView;
            // Counts leading items that are the very same objects in both lists.
            int head = 0;
            while (head < view.Count && head < target.Count && ReferenceEquals(view[head], target[head]))
            {
                head++;
            }
            int tail = 0;
            // The tail scan is bounded by what remains after head, so prefix and suffix never
            // overlap. Example: view [A,B,C,D] and target [A,X,D] give head 1 and tail 1, so 2
            // items are removed and 1 is added.
            while (tail < view.Count - head && tail < target.Count - head
                   && ReferenceEquals(view[view.Count - 1 - tail], target[target.Count - 1 - tail]))
            {
                tail++;
            }
            int removed = view.Count - head - tail;
            int added = target.Count - head - tail;
            if (removed == 0 && added == 0)
            {
                return;
            }
            // Above 200 changed items, patching one by one is skipped. A reload syncs through
            // RowSync.Apply, while other rebuilds assign a fresh collection.
            if (removed + added > 200)
            {
                if (listChanged)
                {
                    RowSync.Apply(view, target);
                    return;
                }
                ApartmentsView = new ObservableCollection<EditorItem>(target);
                return;
            }
            // Removes from the back so the lower indices stay valid; insertions then fill the same
            // gap in order.
            for (int i = view.Count - tail - 1; i >= head; i--)
            {
                view.RemoveAt(i);
            }
            for (int i = head; i < target.Count - tail; i++)
            {
                view.Insert(i, target[i]);
            }
        }

        /// <summary>
        /// Called by a header after its expanded state flips. The key goes into or out of
        /// _collapsed, and the rebuild then shows or hides the group's rows.
        /// </summary>
        private void OnGroupToggled(EditorGroupRow group)
        {
            if (group.IsExpanded)
            {
                _collapsed.Remove(group.Key);
            }
            else
            {
                _collapsed.Add(group.Key);
            }
            RebuildEditorView();
        }

        /// <summary>
        /// Collapsing marks only the headers that currently exist, while expanding clears every
        /// stored key, including ones from other groupings.
        /// </summary>
        private void SetAllExpanded(bool expanded)
        {
            if (expanded)
            {
                _collapsed.Clear();
            }
            else
            {
                foreach (string key in _groupRows.Keys)
                {
                    _collapsed.Add(key);
                }
            }
            RebuildEditorView();
        }

        /// <summary>
        /// Keeps _checkedIds in step with every row's IsChecked, even during bulk updates; only the
        /// recount and refresh wait for the caller.
        /// </summary>
        private void OnEditorRowChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "IsChecked")
            {
                return;
            }
            ApartmentRowViewModel row = sender as ApartmentRowViewModel;
            if (row == null)
            {
                return;
            }
            if (row.IsChecked)
            {
                _checkedIds.Add(row.Identity);
            }
            else
            {
                _checkedIds.Remove(row.Identity);
            }
            if (!_bulk)
            {
                CheckedChanged();
            }
        }

        /// <summary>
        /// Single refresh after a check change: recounts, updates group header counts and the count
        /// text, re-reads area fields and re-queries commands.
        /// </summary>
        private void CheckedChanged()
        {
            RecountChecked();
            foreach (EditorGroupRow group in _groupRows.Values)
            {
                group.RefreshCounts();
            }
            Notify("CountText");
            RefreshAreaFields();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Splits checked rows into visible and hidden using the same filter as the view.
        /// </summary>
        private void RecountChecked()
        {
            string text = (_search ?? string.Empty).Trim().ToLowerInvariant();
            _checkedVisible = 0;
            _checkedHidden = 0;
            foreach (ApartmentRowViewModel row in _allRows)
            {
                if (!row.IsChecked)
                {
                    continue;
                }
                if (Passes(row, text))
                {
                    _checkedVisible++;
                }
                else
                {
                    _checkedHidden++;
                }
            }
            Notify("CheckedCount");
        }

        private void SetAllChecked(bool value)
        {
            // Unchecking forgets the gone marks first, so a later ApplyFilter cannot re-check rows
            // that vanished.
            if (!value)
            {
                ForgetGoneMarks();
            }
            _bulk = true;
            try
            {
                // Only rows passing the current filter change; checked rows hidden by search keep
                // their marks.
                foreach (ApartmentRowViewModel row in _allRows.Where(Passes))
                {
                    row.IsChecked = value;
                }
            }
            finally
            {
                _bulk = false;
            }
            CheckedChanged();
        }

        /// <summary>
        /// Sets every row stored in the header, including rows hidden because the group is
        /// collapsed but not rows removed by the search filter.
        /// </summary>
        private void CheckGroup(EditorGroupRow group, bool value)
        {
            _bulk = true;
            try
            {
                foreach (ApartmentRowViewModel row in group.Rows)
                {
                    row.IsChecked = value;
                }
            }
            finally
            {
                _bulk = false;
            }
            CheckedChanged();
        }
    }
}
