using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using AlraDex.Apartments.Models;
using AlraDex.Apartments.Services;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.Core.Watch;
using System.Windows.Threading;

namespace AlraDex.Apartments.ViewModels
{
    public partial class ApartmentsViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance, IFollowsRevit
    {
        List<ApartmentRowViewModel> CheckedRows()
        {
            string filter = (_search ?? string.Empty).Trim().ToLowerInvariant();
            return _allRows.Where(r => r.IsChecked && Passes(r, filter)).ToList();
        }

        // --- Conflicting identifiers -------------------------------------------
        public bool HasConflicts { get => _conflictKeys.Count > 0; }
        /// <summary>«Одинаковый ID у разных квартир: 194».</summary>
        public string ConflictTitle {
            // At most six keys are named; with ten clashing keys the title lists six and ends with
            // " и ещё 4".
            get => "Одинаковый ID у разных квартир: " + string.Join(", ", _conflictKeys.Take(6))
                + (_conflictKeys.Count > 6 ? " и ещё " + (_conflictKeys.Count - 6).ToString(CultureInfo.CurrentCulture) : string.Empty);
        }
        /// <summary>What to do: reassemble the apartments, or join the parts of one multi-level apartment.</summary>
        public string ConflictText {
            get => "ID у двух квартир одинаковый, соберите квартиры заново. "
                + "Если это многоуровневая квартира, объедините её: отметьте части в списке "
                + "и нажмите «В многоуровневую».";
        }

        void RefreshConflicts()
        {
            // Remembers which entries the conflicts were computed for; SyncEditorList compares
            // this reference to tell whether the list must be filtered again.
            _conflictsFor = _entries;
            _conflictKeys = ConflictKeys.OrderBy(k => k, new NaturalOrder()).ToList();

            List<KeyValuePair<ApartmentEntry, string>> ghosts = new();
            if (_doc != null && _conflictKeys.Count > 0)
            {
                try
                {
                    var idKeys = new HashSet<string>(_conflictKeys, StringComparer.CurrentCulture);
                    ghosts = ConflictParts(RoomsOfKeys(idKeys).Values.SelectMany(r => r).ToList(), idKeys);
                }
                catch (Exception ex)
                {
                    // A failed model read leaves no parts, so the rows built below are emptied,
                    // but the keys stay and the conflict title is still shown.
                    Say("Не удалось проверить повторы ID: " + AlraDex.Core.RevitErrors.Explain(ex));
                }
            }

            // Row identity is the apartment key plus "@" plus the level of the part, so two parts
            // with the same ID on different levels stay separate rows and keep their row objects
            // across refreshes.
            var rows = RowSync.Merge(
                _conflictRows, ghosts, r => r.Identity, p => p.Key.Key + "@" + p.Value,
                p => new ApartmentRowViewModel(p.Key, p.Value), (row, p) => row.Update(p.Key));
            _conflictRows.Clear();
            _conflictRows.AddRange(rows);
            Notify(nameof(HasConflicts));
            Notify(nameof(ConflictTitle));
        }

        /// <summary>When a commit is known to have touched these ID keys, only those are rebuilt;
        ///  the parts of untouched keys are kept as they were.</summary>
        void UpdateConflictParts(ISet<string> touched)
        {
            _conflictsFor = _entries;
            _conflictKeys = ConflictKeys.OrderBy(k => k, new NaturalOrder()).ToList();
            // Only touched keys that still clash are read from the model again; if none are left,
            // no rooms are read at all.
            var clashed = new HashSet<string>(touched.Where(k => ConflictKeys.Contains(k)), StringComparer.CurrentCulture);
            var fresh = clashed.Count > 0 && _doc != null
                ? ConflictParts(RoomsOfKeys(clashed).Values.SelectMany(r => r).ToList(), clashed)
                : new List<KeyValuePair<ApartmentEntry, string>>();
            // Rows of untouched keys are carried over with their old model and level; touched keys
            // keep only their freshly built parts, and a touched key that no longer clashes drops
            // out.
            var source = _conflictRows.Where(r => !touched.Contains(r.Model.Key))
                .Select(r => new KeyValuePair<ApartmentEntry, string>(r.Model, r.PartLevel))
                .Concat(fresh).ToList();

            var rows = RowSync.Merge(
                _conflictRows, source, r => r.Identity, p => p.Key.Key + "@" + p.Value,
                p => new ApartmentRowViewModel(p.Key, p.Value), (row, p) => row.Update(p.Key));
            _conflictRows.Clear();
            _conflictRows.AddRange(rows);
            Notify(nameof(HasConflicts));
            Notify(nameof(ConflictTitle));
        }

        /// <summary>The parts of the clashing apartments among these rooms: one set per ID and level.</summary>
        List<KeyValuePair<ApartmentEntry, string>> ConflictParts(IList<Room> rooms, ISet<string> keys)
        {
            var parts = new List<KeyValuePair<ApartmentEntry, string>>();
            var idParam = Settings.ParamName("id");
            var byKey = rooms.Select(r => (Room: r, Key: ParamService.GetText(r, idParam))).Where(p => keys.Contains(p.Key));
            // Rooms are grouped by their ID and level with the same culture comparison as the keys,
            // so each group lies on one level and is labelled with it.
            foreach (var group in byKey.GroupBy(p => p.Key + "@" + ApartmentScope.LevelName(_doc, p.Room), StringComparer.CurrentCulture))
            {
                var part = group.Select(p => p.Room).ToList();
                string level = ApartmentScope.LevelName(_doc, part[0]);
                foreach (var entry in CalcService.Build(_doc, part, Settings, _activeSource))
                    parts.Add(new KeyValuePair<ApartmentEntry, string>(entry, level));
            }
            return parts;
        }

        // --- Conflict block --------------------------------------------------
        /// <summary>Marks the clashing rows of the list and adds the conflict parts whose ID the list does not hold.</summary>
        void AttachConflicts()
        {
            var seen = new HashSet<string>(_conflictKeys, StringComparer.CurrentCulture);
            var shown = new HashSet<string>(StringComparer.CurrentCulture);
            foreach (var row in _allRows)
            {
                row.IsConflict = seen.Contains(row.Model.Key);
                if (row.IsConflict) shown.Add(row.Model.Key);
            }
            foreach (var row in _conflictRows)
                if (!shown.Contains(row.Model.Key)) _allRows.Add(row);
        }

        /// <summary>Shows the rooms of every clashing apartment in the model.</summary>
        void ShowConflicts()
        {
            if (_conflictKeys.Count == 0) return;
            ShowRooms(_conflictRows.SelectMany(r => r.Model.Rooms).Select(r => r.Id).ToList(),
                "Показаны помещения с повторяющимся ID");
        }

        // --- Watches the model selection ---------------------------------------
        // Rooms selected in the model select their apartment in the panels that are shown. The timer
        // reads the selection only while this window is visible and a panel that uses it is shown.
        void InitEditorWatch()
        {
            _selectionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            _selectionTimer.Tick += SelectionTick;
            _scopeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _scopeTimer.Tick += (s, e) =>
            {
                (s as DispatcherTimer)?.Stop();
                // The timer fires once per scope change: it stops itself, and the reload only runs
                // if the editor list is still shown and the window visible.
                if (!EditorListShown || OwnerWindow == null || !OwnerWindow.IsVisible) return;
                RevitQueue.Poll(OwnerWindow, app => { if (EditorListShown) Reload(); }, "область «Редактора»");
            };
            PropertyChanged += OnEditorPropertyChanged;
        }

        /// <summary>Whether any panel that follows the model selection is shown.</summary>
        bool WatchVisible { get => Show5 || Show6 || Show7 || Show8 || TableShown; }

        void OnEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Show6) || e.PropertyName == nameof(TableShown)) EditorShownChanged();
            else if (e.PropertyName == nameof(Show5) || e.PropertyName == nameof(Show7) || e.PropertyName == nameof(Show8)) WatchShownChanged();
            else if (e.PropertyName == nameof(Scope) && EditorListShown) { _scopeTimer.Stop(); _scopeTimer.Start(); }
        }

        /// <summary>Runs the selection watching while a panel that uses it is shown and stops it otherwise.</summary>
        void WatchShownChanged()
        {
            if (!WatchVisible) { _selectionTimer.Stop(); return; }
            // Clearing the last signature makes the first tick follow the current selection even
            // when it has not changed since the watching stopped.
            _lastSelection = null;
            _selectionTimer.Start();
        }

        /// <summary>The list and the watching run while «Редактор» is on screen; the list is refreshed on the way in.</summary>
        void EditorShownChanged()
        {
            if (!EditorListShown)
            {
                // Another panel may still ask for the watching; the editor list alone is not such a panel.
                if (!WatchVisible) _selectionTimer.Stop();
                return;
            }
            RevitQueue.Post(OwnerWindow, app => SyncEditorList(), "раздел «Редактор»");
            _lastSelection = null;
            _selectionTimer.Start();
        }

        void SyncEditorList()
        {
            if (!EditorListShown) return;                                   // closed again before the post was serviced
            // A scope other than the one the list was read for needs fresh entries from the model,
            // which filtering the old ones cannot give.
            if (_scopeSeen.HasValue && _scopeSeen.Value != Scope) { Reload(); return; }   // the scope moved during the delay: that is a reload, not a filter
            // The entries were replaced since the list was last built: filter again.
            if (_conflictsFor != _entries) ApplyFilter();
        }

        void SelectionTick(object? sender, EventArgs e)
        {
            var timer = sender as DispatcherTimer;
            var window = OwnerWindow;
            // Any tick without a visible window, a shown panel or an open document stops the
            // timer; showing a panel again starts it.
            if (window == null || !window.IsVisible || !WatchVisible || _uidoc == null || _doc == null) { timer?.Stop(); return; }
            // Revit is read through the queue, not from the timer's own tick.
            RevitQueue.Poll(window, app => ReadModelSelection(timer), "слежение за выделением");
        }

        void ReadModelSelection(DispatcherTimer? timer)
        {
            if (!WatchVisible) return;
            try
            {
                if (!_doc.IsValidObject) { timer?.Stop(); return; }
                var ids = _uidoc.Selection.GetElementIds();
                var signature = SelectionSignature(ids);
                // An unchanged selection is not followed again, so a row picked by hand in the
                // list is not overridden on the next tick.
                if (string.Equals(signature, _lastSelection, StringComparison.Ordinal)) return;
                _lastSelection = signature;
                FollowModelSelection(ids);
            }
            catch { /* the next tick tries again */ }
        }

        /// <summary>The count and the ids of at most 64 elements — comparing them decides whether anything changed at all.</summary>
        static string SelectionSignature(ICollection<ElementId> ids)
        {
            if (ids == null || ids.Count == 0) return string.Empty;
            var sb = new System.Text.StringBuilder();
            sb.Append(ids.Count.ToString(CultureInfo.InvariantCulture)).Append(':');
            int taken = 0;
            foreach (var id in ids)
            {
                sb.Append(ElementIds.Text(id)).Append(',');
                // Only the first 64 ids go into the signature; together with the count this is
                // taken as enough to tell selections apart.
                if (++taken >= 64) break;
            }
            return sb.ToString();
        }

        /// <summary>Follows a model selection that holds a room with an ID: each panel that is shown selects that apartment.</summary>
        void FollowModelSelection(ICollection<ElementId> ids)
        {
            if (ids == null || ids.Count == 0) return;
            var idParam = Settings.ParamName("id");
            Room? chosen = null;
            string key = string.Empty;
            int probed = 0;
            foreach (var id in ids)
            {
                // At most 200 selected elements are inspected; the first room with a non-blank ID
                // decides which apartment is followed.
                if (++probed > 200) break;
                if (_doc.GetElement(id) is not Room room) continue;
                var k = (ParamService.GetText(room, idParam) ?? string.Empty).Trim();
                if (k.Length == 0) continue;
                chosen = room;
                key = k;
                break;
            }
            if (chosen == null) return;

            if (Show5) SelectCalcRowByKey(key);
            if (Show7) SelectNumberPlanByKey(key);
            if (Show8) SelectClassifyPlanByKey(key);
            // The other panels are followed even when the editor list is hidden; only the list
            // selection below needs the editor.
            if (!EditorListShown) return;

            var row = FindRow(key, chosen.Id);
            if (row == null) { Say("Квартиры выделенного помещения нет в списке. Смените область или нажмите «Обновить»."); return; }
            if (!Passes(row)) { Say($"Квартира {row.ShortName} скрыта поиском или галочкой «только заблокированные»."); return; }
            // A row is hidden while its group is collapsed: expand the group first, then select.
            if (ExpandGroupsOf(row)) RebuildEditorView();
            SelectedApartment = row;
        }

        /// <summary>If several rows carry the key, takes the one that holds the selected room.</summary>
        ApartmentRowViewModel? FindRow(string key, ElementId roomId)
        {
            List<ApartmentRowViewModel> onKey = _allRows.Where(r => string.Equals(r.Model.Key, key, StringComparison.CurrentCulture)).ToList();
            if (onKey.Count <= 1) return onKey.FirstOrDefault();
            // Falls back to the first row with the key when none of them holds the selected room.
            return onKey.FirstOrDefault(r => r.Model.Rooms.Any(x => x.Id == roomId)) ?? onKey[0];
        }

        /// <summary>Opens every group the row is placed under; returns whether anything had to change.</summary>
        bool ExpandGroupsOf(ApartmentRowViewModel row)
        {
            var keys = new List<string>();
            switch (Settings.EditorGrouping)
            {
                case EditorGroupingKind.Level: keys.Add(LevelGroup(row).Key); break;
                case EditorGroupingKind.Purpose: keys.Add(PurposeGroup(row).Key); break;
                // Purpose and level grouping nests level groups inside purpose groups, so both the
                // outer key and the combined "purpose|level" key are opened.
                case EditorGroupingKind.PurposeLevel: keys.Add(PurposeGroup(row).Key); keys.Add(PurposeGroup(row).Key + "|" + LevelGroup(row).Key); break;
                case EditorGroupingKind.Building: keys.Add(BuildingGroup(row).Key); break;
                case EditorGroupingKind.Section: keys.Add(SectionGroup(row).Key); break;
            }
            bool changed = false;
            foreach (var key in keys) changed |= _collapsed.Remove(key);
            return changed;
        }

        /// <summary>The rooms of the apartment selected in the list, in the apartment's own order. While a delivery
        /// drops the selection, the rows shown before are kept in reserve so they can come back.</summary>
        void RebuildSelectedRooms()
        {
            ApartmentEntry? model = _selectedApartment?.Model;
            // Nothing is rebuilt while both the row and its model object are the same instances as
            // at the last build; a replaced model under the same row still goes through the merge.
            if (ReferenceEquals(_roomsFor, _selectedApartment) && ReferenceEquals(_roomsModel, model)) return;
            var identity = _selectedApartment?.Identity;
            bool sameApartment = identity != null && string.Equals(_roomsIdentity, identity, StringComparison.CurrentCulture);
            if (!sameApartment)
            {
                // The rows go into reserve only when a delivery is running, the list has no
                // selection at all, and the rooms on show belonged to the apartment that was
                // selected.
                bool deliveryKeep = DeliveryGuard.Active && identity == null
                    && _roomsIdentity != null && string.Equals(_selectedIdentity, _roomsIdentity, StringComparison.CurrentCulture);
                // A row that comes back with the identity that owns the reserve is the same move
                // finishing, so the reserve is kept until the merge below can take its rows back.
                bool duringMove = identity != null && string.Equals(identity, _roomsOwner, StringComparison.CurrentCulture);
                if (deliveryKeep)
                {
                    // The selection itself vanished: hold the rows shown before in reserve.
                    foreach (var row in SelectedRooms) _roomsGone.Keep(ElementIds.Number(row.Model.Id), row);
                    _roomsOwner = _roomsIdentity;                                // the move is the one holding them
                }
                else if (!duringMove)
                {
                    _roomsGone.Clear();                                          // the delivery is over: these rows are not coming back anymore
                    _roomsOwner = identity;
                }
                SelectedRooms.Clear();
            }
            _roomsFor = _selectedApartment;
            _roomsModel = model;
            _roomsIdentity = identity;
            if (_selectedApartment != null)
            {
                var rooms = _selectedApartment.Rooms.ToList();
                var place = new Dictionary<long, int>();
                for (int i = 0; i < rooms.Count; i++) place[ElementIds.Number(rooms[i].Id)] = i;
                // The merge matches rows by the numeric element id and may take rows from the
                // reserve, so a room that returns keeps its row object and its state.
                var r = RowSync.Merge(SelectedRooms, rooms, null, row => ElementIds.Number(row.Model.Id), entry => ElementIds.Number(entry.Id),
                    NewRoomRow, (row, entry) => row.Update(entry), _roomsGone);
                // The merge result is put in the apartment's own room order; every merged row
                // comes from the rooms list, so the place lookup always finds it.
                RowSync.Apply(SelectedRooms, r.Rows.OrderBy(row => place[ElementIds.Number(row.Model.Id)]).ToList());
                _roomsOwner = identity;
            }
            Notify(nameof(HasNoSelectedRooms));
        }

        RoomFactorRowViewModel NewRoomRow(RoomEntry entry)
        {
            var row = new RoomFactorRowViewModel(entry, SetRoomFactor);
            // A change of room selection makes WPF ask the commands again whether they can run.
            row.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(RoomFactorRowViewModel.IsSelected)) CommandManager.InvalidateRequerySuggested(); };
            return row;
        }
    }
}
