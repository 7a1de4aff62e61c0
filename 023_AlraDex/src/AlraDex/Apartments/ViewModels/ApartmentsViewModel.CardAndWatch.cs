/*
 * Keeps the apartment card bound to the selected apartment and keeps the apartment data in step
 * with edits made in Revit. ModelChanged wraps each change in a WatchScan, and Deliver passes that
 * one scan through every section handler in a fixed order, then shows the notes the handlers
 * collected. Matters asks the same questions ahead of time, so an edit that is not relevant can be
 * skipped. The book maps rooms to apartments. ApartmentsModelChanged either rebuilds it or patches
 * only the rooms that were touched, then merges the recomputed apartments into the list.
 * EditorState takes a snapshot before the change, and EditorNotes compares it with the result to
 * report selected or checked apartments that vanished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using AlraDex.Apartments.Models;
using AlraDex.Apartments.Services;
using AlraDex.Core.Elements;
using AlraDex.Core;
using AlraDex.Core.Watch;

namespace AlraDex.Apartments.ViewModels
{
    using ApartmentRooms = AlraDex.Apartments.Services.ApartmentRooms;

    public partial class ApartmentsViewModel : System.ComponentModel.INotifyPropertyChanged, IWatchesModel, IWatchRelevance, IFollowsRevit
    {
        /// <summary>
        /// Card values are read live from _selectedApartment and fall back to empty text when
        /// nothing is selected, so NotifyCard must be raised whenever the selection or its data
        /// changes.
        /// </summary>
        public string CardKey { get { return _selectedApartment?.Key ?? string.Empty; } }
        public string CardType { get { return _selectedApartment?.TypeName ?? string.Empty; } }
        public string CardLevels { get { return _selectedApartment?.LevelsText ?? string.Empty; } }
        public string CardLiving { get { return _selectedApartment?.LivingText ?? string.Empty; } }
        public string CardInner { get { return _selectedApartment?.InnerText ?? string.Empty; } }
        public string CardTotal { get { return _selectedApartment?.TotalText ?? string.Empty; } }
        /// <summary>
        /// With no selection the state reads as ApartmentState.Ok, not as an error state.
        /// </summary>
        public ApartmentState CardState { get { return _selectedApartment != null ? _selectedApartment.State : ApartmentState.Ok; } }
        public string CardStateText { get { return _selectedApartment?.StateText ?? string.Empty; } }
        public string CardStateTip { get { return _selectedApartment?.StateTip ?? string.Empty; } }
        public bool CardStale { get { return _selectedApartment != null && _selectedApartment.IsStale; } }
        public bool CardLocked { get { return _selectedApartment != null && _selectedApartment.Locked; } }
        /// <summary>
        /// The button label flips with CardLocked, so it is notified together with it in
        /// NotifyCard.
        /// </summary>
        public string CardLockText { get { return CardLocked ? "Разблокировать" : "Заблокировать"; } }

        /// <summary>
        /// Raises change events for every card property, including HasCardApartment and CardTitle,
        /// which are declared outside this part, and then the card note.
        /// </summary>
        private void NotifyCard()
        {
            Notify(nameof(HasCardApartment));
            Notify(nameof(CardTitle));
            Notify(nameof(CardKey));
            Notify(nameof(CardType));
            Notify(nameof(CardLevels));
            Notify(nameof(CardLiving));
            Notify(nameof(CardInner));
            Notify(nameof(CardTotal));
            Notify(nameof(CardState));
            Notify(nameof(CardStateText));
            Notify(nameof(CardStateTip));
            Notify(nameof(CardStale));
            Notify(nameof(CardLocked));
            Notify(nameof(CardLockText));
            NotifyCardNote();
        }

        // Карточке нужны свои коробки площадей. Читается только пока таблица на экране.
        private void RefreshCardAreas()
        {
            if (!TableShown) return;
            // The area read is handed to RevitQueue.Poll with OwnerWindow and a label text instead
            // of running inline here.
            RevitQueue.Poll(OwnerWindow, _ => ReadCardAreas(), "площади квартиры в карточке");
        }

        // Сменилась квартира в карточке - несохранённые правки коробок сбрасываются
        private void ReadCardAreas()
        {
            // The check is repeated because ApartmentsModelChanged calls this method directly,
            // without passing through RefreshCardAreas.
            if (!TableShown) return;
            var identity = _selectedApartment == null ? null : _selectedApartment.Identity;
            // Unsaved box edits are kept only while the card shows the same apartment identity.
            // For example, a switch from apartment A to B, or from A to no selection, clears every
            // dirty flag, while a reread of A keeps them.
            if (!string.Equals(identity, _cardAreasFor, StringComparison.CurrentCulture))
            {
                foreach (var field in CardAreaFields) field.ResetDirty();
                _cardAreasFor = identity;
            }
            LoadAreaFields(CardAreaFields, CardRows());
        }

        // Отмена коробок квартиры
        private void ResetCardAreas()
        {
            // Dirty flags are cleared before the reread, so the reread starts with no pending
            // edits on record.
            foreach (var field in CardAreaFields) field.ResetDirty();
            RefreshCardAreas();
        }

        #region ==================== ReturnWatch ====================

        public WatchMode WatchMode { get { return WatchMode.Immediately; } }

        public bool WatchOwnEdits { get { return false; } }

        /// <summary>
        /// Raw category ids cast to BuiltInCategory. OptionCategory feeds OptionsChanged, and
        /// NamesCategory feeds NamesChanged and the recheck set in ApartmentsModelChanged.
        /// </summary>
        private const BuiltInCategory OptionCategory = (BuiltInCategory)(-2006114);
        private const BuiltInCategory NamesCategory = (BuiltInCategory)(-2000112);

        public void ModelChanged(ModelChange change)
        {
            if (_doc == null || change == null) return;
            // A fresh scan is built for every change and shared by all handlers in Deliver.
            Deliver(new WatchScan(change, _doc));
        }

        private void Deliver(WatchScan scan)
        {
            // The order matters. ApartmentsModelChanged fills scan.Apartments and
            // scan.RoomsDeleted, and these stay on the same scan for the handlers called after it.
            ParamsModelChanged(scan);
            LevelsModelChanged(scan);
            ApartmentsModelChanged(scan);
            CheckModelChanged(scan);
            AssemblyModelChanged(scan);
            CalcModelChanged(scan);
            NumberingModelChanged(scan);
            ClassifyModelChanged(scan);
            ServicesChanged();
            RefreshTableColumns();

            // Notes from all handlers are joined into one message. Identical notes from different
            // handlers appear once.
            if (scan.Notes.Count > 0) Say(string.Join(". ", scan.Notes.Distinct()));
        }

        public bool Matters(ModelChange change)
        {
            // Without a document, without a change, or on a whole-model change, the answer is
            // always that the change matters.
            if (_doc == null || change == null || change.Whole) return true;
            var scan = new WatchScan(change, _doc);
            // RoomsDeleted and LevelsTouched are filled before the predicates run. The chain stops
            // at the first predicate that returns true.
            scan.RoomsDeleted = BookDeleted(scan).Count > 0;
            scan.LevelsTouched = LevelsMatter(scan);
            return ParamsMatter(scan) || scan.LevelsTouched || ApartmentsMatter(scan)
                || CheckMatter(scan) || AssemblyMatter(scan) || CalcMatter(scan)
                || NumberingMatter(scan) || ClassifyMatter(scan);
        }

        public void RevitChanged(RevitChange change)
        {
            if (_doc == null || change == null) return;
            // Вариант конструкций сменился без правки элементов - книга пересобирается
            if (_book != null && !SameId(ApartmentScope.ActiveOptionId(_doc), _bookOption)) Deliver(new WatchScan(null, _doc));
            // Because && binds tighter than ||, this reads as: a view activated in front under
            // ActiveView scope, or a return to Revit under ActiveView or Selection scope.
            if (change.ViewActivated && change.InFront && Scope == WorkScope.ActiveView || change.Returned && (Scope == WorkScope.ActiveView || Scope == WorkScope.Selection))
                ScheduleScopeRefresh();
            if (change.Returned && WatchVisible) ReadModelSelection(null);

            if (change.Returned) ServicesChanged();
        }

        // Стёртые помещения книги - общий разбор для Matters и ModelChanged, считается один раз за правку
        private List<long> BookDeleted(WatchScan scan)
        {
            // The result is cached on the scan, because ApartmentsMatter and
            // ApartmentsModelChanged both ask for it during one delivery. A whole-model scan, or a
            // missing book, caches an empty list.
            if (scan.BookDeleted != null) return scan.BookDeleted;
            var numbers = new List<long>();
            if (!scan.Whole && _book != null)
            {
                foreach (var id in scan.Deleted)
                {
                    var number = ElementIds.Number(id);
                    if (_book.Contains(number)) numbers.Add(number);
                }
            }
            scan.BookDeleted = numbers;
            return numbers;
        }

        // Книга собрана по другому варианту конструкций
        private bool OptionsChanged(WatchScan scan)
        {
            // True when option elements were touched, or when the active option now differs from
            // the one the book was built for. It is never true for a whole-model scan, because
            // that reloads anyway.
            return !scan.Whole && _book != null && (scan.Touches(new BuiltInCategory[] { OptionCategory }) || !SameId(ApartmentScope.ActiveOptionId(_doc), _bookOption));
        }

        private bool NamesChanged(WatchScan scan)
        {
            // Only matters when the book area uses a room filter. Any level change, or any change
            // to the names category, counts.
            return !scan.Whole && _bookArea != null && _bookArea.Filter != null && (scan.Levels.Count > 0 || scan.Touches(new BuiltInCategory[] { NamesCategory }));
        }

        private bool ApartmentsMatter(WatchScan scan)
        {
            // While BookFits is false, every scan counts as relevant, so a book with mismatched
            // settings gets replaced on the next change.
            return scan.Whole || OptionsChanged(scan) || NamesChanged(scan) || !BookFits()
                || scan.Rooms.Count > 0 || scan.Levels.Count > 0 || BookDeleted(scan).Count > 0;
        }

        // Книга это карта "помещение - квартира"; пришли вариант конструкций или сменились настройки книги - её не переделать
        // помещение за помещением, так что такое всегда полная перезагрузка.
        private void ApartmentsModelChanged(WatchScan scan)
        {
            // The snapshot is taken before the book is touched, so EditorNotes can compare the
            // state before and after.
            var before = EditorState();
            var gone = BookDeleted(scan);
            scan.RoomsDeleted = gone.Count > 0;
            // Here _book is non-null, since ApartmentsMatter returns true whenever BookFits fails,
            // and BookFits requires a book. An empty set, not null, is stored for the later
            // handlers.
            if (!ApartmentsMatter(scan)) { scan.Apartments = _book.NewGroupSet(); return; }

            var swap = OptionsChanged(scan);
            var names = NamesChanged(scan);
            // Option switches, whole-model changes and mismatched book settings cannot be patched
            // room by room, so the apartments are reloaded over the same area.
            if (scan.Whole || swap || !BookFits())
            {
                scan.OptionSwitched = swap;
                ReloadFromWatch(scan);
                if (swap) scan.Notes.Add("Сменился вариант конструкций: список квартир перечитан по той же области");
                EditorNotes(before, scan);
                // Area fields and card areas are reread only if something was checked, or
                // selected, before or after the reload.
                if (before.Checked.Count > 0 || _allRows.Any(r => r.IsChecked)) ReadAreaFields();
                if (_selectedApartment != null || before.SelectedKey != null) ReadCardAreas();
                return;
            }

            var touched = _book.NewGroupSet();
            var option = ApartmentScope.CurrentOption(_doc);
            var bookChanged = false;
            // Deleted rooms are removed first. Remove adds the groups they left to touched.
            foreach (var number in gone) bookChanged |= _book.Remove(number, touched);
            var recheck = new HashSet<long>(scan.RoomNumbers);
            // If the names category was touched, every room in the book is rechecked. If only
            // levels changed, just the rooms on those levels are rechecked. The HashSet drops
            // duplicates across both sources.
            if (names) recheck.UnionWith(scan.Touches(new[] { NamesCategory }) ? _book.All.Select(p => p.Key).ToList() : _book.RoomsOnLevels(new HashSet<long>(scan.Levels.Select(ElementIds.Number))));
            // Rooms are reread in ascending number order with the current option. bookChanged
            // becomes true if any Put reports a change.
            foreach (var number in recheck.OrderBy(n => n))
                bookChanged |= _book.Put(number, ApartmentRooms.Read(_doc, ElementIds.From(number), _bookIdParameter, _bookArea, option), touched);
            // Groups on changed levels count as touched even when none of their rooms changed.
            if (scan.Levels.Count > 0) touched.UnionWith(_book.GroupsOnLevels(new HashSet<long>(scan.Levels.Select(ElementIds.Number))));
            scan.Apartments = touched;
            if (bookChanged) ScopeFromBook();
            // If no apartment was touched, there is nothing to merge or report, although the scope
            // counters may already have been refreshed.
            if (touched.Count == 0) return;

            MergeApartments(touched);
            EditorNotes(before, scan);

            // Area fields are reread if a touched key was checked before the change or is checked
            // now. The card follows the same rule for the selected key.
            if (before.CheckedKeys.Any(touched.Contains) || _allRows.Any(r => r.IsChecked && touched.Contains(r.Model.Key))) ReadAreaFields();
            if (before.SelectedKey != null && touched.Contains(before.SelectedKey) || _selectedApartment != null && touched.Contains(_selectedApartment.Model.Key))
                ReadCardAreas();
        }

        private static bool SameId(Autodesk.Revit.DB.ElementId first, Autodesk.Revit.DB.ElementId second)
        {
            // Two nulls are equal and one null is not. Otherwise the numeric values are compared.
            if (first == null || second == null) return first == null && second == null;
            return ElementIds.Number(first) == ElementIds.Number(second);
        }

        // Книга собрана по тем же настройкам, по которым идёт RefreshApartmentsOf: область и имя параметра ID
        private bool BookFits()
        {
            // The book fits only if it exists, has an area, and was built with exactly the current
            // ID parameter name, compared ordinally.
            return _book != null && _bookArea != null && string.Equals(_bookIdParameter, Settings.ParamName("id"), StringComparison.Ordinal);
        }

        private void ReloadFromWatch(WatchScan scan)
        {
            Reload(_bookArea);
            // After a full reload, scan.Apartments is left null and RoomsDeleted is forced to
            // true, unlike the incremental path, which always assigns a set.
            scan.Apartments = null;
            scan.RoomsDeleted = true;
            if (_book != null) SyncChoices(RoomNames, _book.ScopeNames());
        }

        // Пересчёт затронутых квартир по помещениям книги; остальные записи остаются как были
        private void MergeApartments(HashSet<string> touched)
        {
            // Only touched keys that still have rooms in scope contribute rooms. Rooms of keys
            // found in conflict are left out of Build. Entries of untouched keys are kept as they
            // were. For example, with touched {A} and entries A and B, B stays and A is rebuilt.
            // If A now conflicts, it gets no entry and is added to the conflict keys.
            SyncSource();
            var rooms = new List<Room>();
            foreach (var key in touched)
                if (_book.AnyInScope(key)) rooms.AddRange(ApartmentRooms.Rooms(_doc, _book.Rooms(key)));
            var conflicts = ApartmentIndex.FindConflicts(_doc, rooms, Settings);
            if (conflicts.Count > 0) rooms = rooms.Where(r => !conflicts.Contains(BookKey(r))).ToList();
            var built = CalcService.Build(_doc, rooms, Settings, _activeSource);
            var entries = CalcService.Order(_entries.Where(e => !touched.Contains(e.Key)).Concat(built));
            var conflictKeys = new HashSet<string>(ConflictKeys.Where(k => !touched.Contains(k)), StringComparer.CurrentCulture);
            conflictKeys.UnionWith(conflicts);
            SetEntries(entries, conflictKeys, touched);
        }

        private void RefreshApartmentsOf(IEnumerable<Room> rooms)
        {
            // A book built with other settings cannot be patched, so the whole list is reloaded
            // instead. Rooms without a book key are skipped.
            if (!BookFits()) { Reload(); return; }
            var touched = _book.NewGroupSet();
            foreach (var room in rooms ?? Enumerable.Empty<Room>())
            {
                var key = BookKey(room);
                if (key.Length > 0) touched.Add(key);
            }
            if (touched.Count == 0) return;
            MergeApartments(touched);

            // Calc rows are marked stale only when calc rows exist and the touched apartments
            // differ from them.
            if (_calcRowsAll.Count > 0 && CalcRowsDiffer(touched)) MarkCalcRowsStale();
            ClassifyOutdated();
        }

        // Ключ владельца помещения - из книги
        private string BookKey(Room room)
        {
            // Empty text is returned when the room, the book, or the room's book entry is missing.
            var info = room == null || _book == null ? null : _book.Of(ElementIds.Number(room.Id));
            return info == null ? string.Empty : info.Key;
        }

        // Помещения книги по ключам квартир
        private Dictionary<string, List<Room>> RoomsOfKeys(IEnumerable<string> keys)
        {
            if (_doc == null || keys == null) return new Dictionary<string, List<Room>>(StringComparer.CurrentCulture);
            // Keys are cleaned and empty results dropped. When two keys clean to the same value,
            // the first one fills the entry.
            if (!BookFits()) return QuickFix.RoomsWithKeys(_doc, keys, Settings);   // книга собрана иначе - живой разбор
            var result = new Dictionary<string, List<Room>>(StringComparer.CurrentCulture);
            foreach (var key in keys.Select(QuickFixRules.Clean).Where(k => k.Length > 0))
                if (!result.ContainsKey(key)) result[key] = ApartmentRooms.Rooms(_doc, _book.Rooms(key));
            return result;
        }

        // Счётчики под шапкой и список имён помещений из книги; при другой области или фильтре - заново из модели
        private void ScopeFromBook()
        {
            if (_book == null || _bookArea == null) return;
            // A scope or filter that differs from the one the book was built with makes the book
            // counters invalid, so names are read from the model again.
            if (_bookArea.Scope != Scope || !string.Equals(_bookFilter, FilterSignature(), StringComparison.Ordinal)) { ReadRoomNames(); return; }
            SyncChoices(RoomNames, _book.ScopeNames());
            ApplyScopeInfo(new ScopeInfo { Total = _book.InArea, Count = _book.InScope, NoLevel = _bookArea.NoLevel, Filtered = _bookArea.Filter != null && !_bookArea.NoLevel });
        }

        private string FilterSignature()
        {
            var text = new StringBuilder();
            // The signature is two flag characters, then one line per usable rule with name,
            // operator number and value separated by tabs. For example, enabled, not Any, and one
            // rule "Name", operator 2, "X" gives "10\nName\t2\tX".
            text.Append(Settings.RoomFilterEnabled ? '1' : '0').Append(Settings.RoomFilterAny ? '1' : '0');
            foreach (var rule in RoomFilterService.Usable(Settings.RoomFilter)) text.Append('\n').Append(rule.ParameterName).Append('\t').Append((int)rule.Op).Append('\t').Append(rule.Value);
            return text.ToString();
        }

        // Номера помещений из квартиры
        private static HashSet<long> RoomNumbers(ApartmentEntry apartment)
        {
            // A null apartment, and rooms or ids that are null, give no numbers.
            return new HashSet<long>(apartment?.Rooms.Where(r => r != null && r.Id != null).Select(r => ElementIds.Number(r.Id)) ?? Enumerable.Empty<long>());
        }

        private EditorSnapshot EditorState()
        {
            // Held stores the remembered identity only while nothing is selected.
            var snapshot = new EditorSnapshot
            {
                Selected = _selectedApartment != null ? _selectedApartment.Identity : null,
                SelectedKey = _selectedApartment != null ? _selectedApartment.Model.Key : null,
                SelectedName = _selectedApartment != null ? _selectedApartment.ShortName : null,
                Held = _selectedApartment == null ? _selectedIdentity : null
            };
            snapshot.Shared.UnionWith(ConflictKeys);
            foreach (var row in _allRows)
            {
                snapshot.Present.Add(row.Identity);
                // If two rows share an identity, only the first checked one is recorded.
                if (row.IsChecked && !snapshot.Checked.ContainsKey(row.Identity)) { snapshot.Checked[row.Identity] = new KeyValuePair<string, string>(row.ShortName, row.Model.Key); snapshot.CheckedKeys.Add(row.Model.Key); }
            }
            // Shown gets every card room with an id, while Rooms keeps only the rows selected in
            // the card, with trimmed display text.
            if (_selectedApartment != null)
                foreach (var row in SelectedRooms)
                    if (row.Model.Id != null)
                    {
                        snapshot.Shown.Add(ElementIds.Number(row.Model.Id));
                        if (row.IsSelected) snapshot.Rooms.Add(new KeyValuePair<ElementId, string>(row.Model.Id, row.Display.Trim()));
                    }
            return snapshot;
        }

        // Сообщения о выбранной и отмеченных квартирах, которые пересчёт убрал или сделал конфликтными
        private void EditorNotes(EditorSnapshot before, WatchScan scan)
        {
            if (before == null) return;
            var present = new HashSet<string>(_allRows.Select(r => r.Identity), StringComparer.CurrentCulture);
            var swap = scan.OptionSwitched;
            // For a selected apartment that vanished, an ID collision is reported first, then an
            // option switch, and otherwise removal from the model.
            if (before.Selected != null && !present.Contains(before.Selected))
            {
                var colliding = before.SelectedKey != null && ConflictKeys.Contains(before.SelectedKey);
                scan.Notes.Add(colliding ? "Квартира " + before.SelectedName + " теперь носит тот же ID, что и другая квартира"
                    : swap ? "Квартиры " + before.SelectedName + " нет при нынешнем варианте конструкций"
                    : "Квартиры " + before.SelectedName + " больше нет в модели: её помещения удалены или получили другой ID");
            }
            else if (!swap && before.Rooms.Count > 0 && _selectedApartment != null && string.Equals(_selectedApartment.Identity, before.Selected, StringComparison.CurrentCulture))
            {
                // выбор остался - состав комнат в карточке сверяется с моделью
                var shown = new HashSet<long>(SelectedRooms.Select(r => ElementIds.Number(r.Model.Id)));
                // Rooms deleted in this change are listed as removed. Rooms that were not deleted
                // but are no longer shown in the card are listed as moved to another apartment.
                var removed = before.Rooms.Where(r => scan.IsDeleted(r.Key)).Select(r => r.Value).ToList();
                var moved = before.Rooms.Where(r => !shown.Contains(ElementIds.Number(r.Key)) && !scan.IsDeleted(r.Key)).Select(r => r.Value).ToList();
                var notes = new List<string>();
                if (removed.Count > 0) notes.Add(ReturnNotes.RoomsGone("удалено в модели", "удалены в модели", removed));
                if (moved.Count > 0) notes.Add(ReturnNotes.RoomsGone("больше не в квартире " + before.SelectedName, "больше не в квартире " + before.SelectedName, moved));
                scan.Notes.AddRange(notes);
                SetCardNote(notes);
            }
            // Checked apartments that vanished, excluding the selected one, which was already
            // reported above, are split into those now in conflict and those simply gone.
            var changed = before.Checked.Where(p => !present.Contains(p.Key) && !string.Equals(p.Key, before.Selected, StringComparison.CurrentCulture)).Select(p => p.Value).ToList();
            var colliding2 = changed.Where(p => ConflictKeys.Contains(p.Value)).Select(p => p.Key).ToList();
            var gone = changed.Where(p => !ConflictKeys.Contains(p.Value)).Select(p => p.Key).ToList();
            // One apartment gets a singular message, several get one combined message.
            if (colliding2.Count == 1) scan.Notes.Add("Отмеченная квартира " + colliding2[0] + " теперь носит тот же ID, что и другая квартира");
            else if (colliding2.Count > 1) scan.Notes.Add("Отмеченные квартиры теперь носят тот же ID, что и другие: " + NameList(colliding2));
            var reason = swap ? " нет при нынешнем варианте конструкций" : " больше нет в модели";
            if (gone.Count == 1) scan.Notes.Add("Отмеченной квартиры " + gone[0] + reason);
            else if (gone.Count > 1) scan.Notes.Add("Отмеченных квартир" + reason + ": " + NameList(gone));
            EditorBackNotes(before, scan);
        }
        #endregion
    }
}
