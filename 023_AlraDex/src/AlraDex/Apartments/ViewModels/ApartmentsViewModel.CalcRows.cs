/*
 * Keeps the apartment calculation table and the area-write list in step with the Revit model. It
 * wires the table's commands, option lists and sortable headers. Each model change reported by a
 * WatchScan goes through CalcModelChanged: it returns deleted rows that came back, tracks undo
 * depth, sets aside rows whose rooms were all deleted, and picks one staleness reason for the
 * count text. CalcRowsRecalculated patches rows after an edit, and AreaRowsModelChanged handles
 * the area list in the same way.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;
using AlraDex.Apartments.Services;
using AlraDex.Core.Elements;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;

namespace AlraDex.Apartments.ViewModels
{
    using ApartmentRooms = AlraDex.Apartments.Services.ApartmentRooms;

    public partial class ApartmentsViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance, IFollowsRevit
    {
        public ICommand TransferTypicalCommand { get; private set; }
        public ICommand SortCalcCommand { get; private set; }
        public ICommand ShowCalcRowCommand { get; private set; }
        public ICommand ShowAreaRowCommand { get; private set; }
        public ICommand CalcSplitCommand { get; private set; }
        public ICommand CalcMultiLevelCommand { get; private set; }
        public ICommand CalcWritePurposeCommand { get; private set; }
        public ICommand CalcAddToMatrixCommand { get; private set; }
        public ICommand CalcOpenMatrixCommand { get; private set; }
        public ICommand CalcOpenCheckCommand { get; private set; }

        /// <summary>
        /// Creates every command once. The purpose-write command is enabled only when the row's
        /// CanWritePurpose is true. Each call to BuildCalcOptions appends another set of options,
        /// so this method should run once. The handler re-raises TypingMode whenever KeepTypes
        /// changes, because TypingMode is computed from that setting.
        /// </summary>
        private void InitCalcCommands()
        {
            CalculateCommand = new RelayCommand(_ => Calculate());
            AreasOnlyCommand = new RelayCommand(_ => AreasOnly());
            TransferTypicalCommand = new RelayCommand(_ => TransferTypical());
            ShowCalcRowCommand = new RelayCommand(p => ShowCalcRow(p as CalcRowViewModel));
            ShowAreaRowCommand = new RelayCommand(p => Show((p as AreaRowViewModel)?.Id));
            SortCalcCommand = new UiCommand(p => SortCalc(p as string));
            CalcSplitCommand = new RelayCommand(p => CalcSplit(p as CalcRowViewModel));
            CalcMultiLevelCommand = new RelayCommand(p => CalcMultiLevel(p as CalcRowViewModel));
            CalcWritePurposeCommand = new RelayCommand(p => CalcWritePurpose(p as CalcRowViewModel), p => (p as CalcRowViewModel)?.CanWritePurpose == true);
            CalcOpenCheckCommand = new RelayCommand(_ => CalcOpenCheck());
            CalcAddToMatrixCommand = new UiCommand(p => CalcAddToMatrix(p as CalcRowViewModel));
            CalcOpenMatrixCommand = new UiCommand(p => OpenMatrix((p as CalcRowViewModel)?.MatrixName));
            BuildCalcOptions();
            PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == KeepTypesProperty) Notify("TypingMode");
            };
        }

        /// <summary>
        /// The bool or enum value of each option is what binds to the setting, and the Russian text
        /// is only its label. The order of the Add calls is the order the choices are listed.
        /// </summary>
        private void BuildCalcOptions()
        {
            HalfStepOptions.Add(new Option<bool>(false, "вверх"));
            HalfStepOptions.Add(new Option<bool>(true, "вниз"));
            LabelKindOptions.Add(new Option<LabelKind>(LabelKind.Any, "у наибольшего помещения"));
            LabelKindOptions.Add(new Option<LabelKind>(LabelKind.Living, "у наибольшего жилого"));
            LabelKindOptions.Add(new Option<LabelKind>(LabelKind.NonLiving, "у наибольшего нежилого"));
            LabelKindOptions.Add(new Option<LabelKind>(LabelKind.Unheated, "у наибольшего неотапливаемого"));
            IndexOrderOptions.Add(new Option<bool>(false, "по возрастанию площади"));
            IndexOrderOptions.Add(new Option<bool>(true, "по убыванию площади"));
            TypingModeOptions.Add(new Option<TypingModeKind>(TypingModeKind.Always, "записывать всегда"));
            TypingModeOptions.Add(new Option<TypingModeKind>(TypingModeKind.EmptyOnly, "записывать, если тип пуст"));
            TypingModeOptions.Add(new Option<TypingModeKind>(TypingModeKind.Skip, "не записывать"));
        }

        /// <summary>
        /// These properties pass straight through to Settings and raise their own change
        /// notification.
        /// </summary>
        public bool RoundHalfDown { get => Settings.RoundHalfDown; set { Settings.RoundHalfDown = value; Notify("RoundHalfDown"); } }
        public LabelKind LabelRoomKind { get => Settings.LabelRoomKind; set { Settings.LabelRoomKind = value; Notify("LabelRoomKind"); } }
        public bool IndexByAreaDescending { get => Settings.IndexByAreaDescending; set { Settings.IndexByAreaDescending = value; Notify("IndexByAreaDescending"); } }

        /// <summary>
        /// Two flags encode three modes, and SkipTyping takes precedence over KeepTypes. Choosing
        /// Skip leaves KeepTypes unchanged, so a later switch away from Skip sets it again
        /// explicitly. Notifying KeepTypesProperty also triggers the handler from InitCalcCommands,
        /// which raises TypingMode a second time.
        /// </summary>
        public TypingModeKind TypingMode
        {
            get => Settings.SkipTyping ? TypingModeKind.Skip : Settings.KeepTypes ? TypingModeKind.EmptyOnly : TypingModeKind.Always;
            set
            {
                Settings.SkipTyping = value == TypingModeKind.Skip;
                if (value != TypingModeKind.Skip) Settings.KeepTypes = value == TypingModeKind.EmptyOnly;
                Notify("TypingMode");
                Notify(KeepTypesProperty);
            }
        }

        /// <summary>
        /// This value is computed on each read, so code that adds or removes CalcRows must raise
        /// "NoCalcRows" itself.
        /// </summary>
        public bool NoCalcRows => CalcRows.Count == 0;

        public string CalcCountText { get => _calcCountText; private set { _calcCountText = value; Notify("CalcCountText"); } }

        public string CalcHeadNumber => CalcHead(CalcSortKind.Number, "Квартира");
        public string CalcHeadLevel => CalcHead(CalcSortKind.Level, "Уровни");
        public string CalcHeadRooms => CalcHead(CalcSortKind.Rooms, "Помещ.");
        public string CalcHeadLiving => CalcHead(CalcSortKind.Living, "S жил.");
        public string CalcHeadInner => CalcHead(CalcSortKind.Inner, "S кв.");
        public string CalcHeadTotal => CalcHead(CalcSortKind.Total, "S общ.");
        public string CalcHeadTotalNoFactor => CalcHead(CalcSortKind.TotalNoFactor, "S общ. без к.");

        /// <summary>
        /// Only the active sort column gets an arrow. For example, the Level column sorted
        /// descending shows "Уровни ↓", and every other column shows its plain title.
        /// </summary>
        private string CalcHead(CalcSortKind kind, string title)
        {
            return kind == _calcSort ? title + (_calcSortDescending ? " ↓" : " ↑") : title;
        }

        /// <summary>
        /// The parameter must be a CalcSortKind name, and anything else is ignored. Clicking the
        /// active column flips the direction, while a new column always starts ascending. All seven
        /// headers are re-raised because the previously active one has to lose its arrow.
        /// </summary>
        private void SortCalc(string column)
        {
            if (string.IsNullOrEmpty(column) || !Enum.TryParse(column, out CalcSortKind kind)) return;
            if (kind == _calcSort)
            {
                _calcSortDescending = !_calcSortDescending;
            }
            else
            {
                _calcSort = kind;
                _calcSortDescending = false;
            }
            ApplyCalcSort();
            Notify("CalcHeadNumber");
            Notify("CalcHeadLevel");
            Notify("CalcHeadRooms");
            Notify("CalcHeadLiving");
            Notify("CalcHeadInner");
            Notify("CalcHeadTotal");
            Notify("CalcHeadTotalNoFactor");
        }

        public CalcRowViewModel SelectedCalcRow { get => _selectedCalcRow; set { _selectedCalcRow = value; Notify("SelectedCalcRow"); } }

        /// <summary>
        /// Takes the first row whose key matches under current-culture comparison. If nothing
        /// matches, the current selection is left as it is.
        /// </summary>
        private void SelectCalcRowByKey(string key)
        {
            var row = CalcRows.FirstOrDefault(r => string.Equals(r.Key, key, StringComparison.CurrentCulture));
            if (row != null) SelectedCalcRow = row;
        }

        private void MarkCalcRowsStale()
        {
            MarkCalcRowsStale("квартиры поменяли в «Редакторе»", CalcStale.Changed);
        }

        /// <summary>
        /// Staleness only escalates: a kind lower than the current one is ignored, and an empty
        /// list is never marked stale. The count text is replaced entirely, and the normal text
        /// comes back only when staleness is cleared elsewhere in this class.
        /// </summary>
        private void MarkCalcRowsStale(string reason, CalcStale kind)
        {
            if (_calcRowsAll.Count == 0 || kind < _calcStale) return;
            _calcStale = kind;
            CalcCountText = "Список устарел: " + reason + ". Нажмите «Посчитать квартиры», чтобы обновить его.";
            RefreshStages();
        }

        /// <summary>
        /// After a typical-floor calculation, rows cannot be patched key by key, so the whole list
        /// is marked stale. Otherwise only rebuilt keys that are non-empty, already listed, and
        /// neither not-recalculated nor conflicting get new rows from _entries. A Changed state is
        /// cleared when a full comparison, with touched set to null so every key is checked, finds
        /// no remaining difference.
        /// </summary>
        private void CalcRowsRecalculated(EditResult result, IEnumerable<string> keys)
        {
            if (_calcRowsAll.Count == 0 || result == null) return;
            if (_calcTypical)
            {
                MarkCalcRowsStale();
                return;
            }
            var skipped = new HashSet<string>(result.NotRecalculated.Concat(result.Conflicts), StringComparer.CurrentCulture);
            var listed = new HashSet<string>(_calcRowsAll.Select(r => r.Key), StringComparer.CurrentCulture);
            var done = new HashSet<string>(keys.Where(k => !string.IsNullOrEmpty(k) && !skipped.Contains(k) && listed.Contains(k)), StringComparer.CurrentCulture);
            var entries = _entries.Where(e => e != null && done.Contains(e.Key)).ToList();
            if (entries.Count > 0) ReplaceCalcRows(entries.Select(e => e.Key), entries, null, null);
            if (_calcStale == CalcStale.Changed && !CalcRowsDiffer(touched: null))
            {
                _calcStale = CalcStale.None;
                CalcCountText = _calcCountNormal;
            }
            RefreshStages();
        }

        /// <summary>
        /// With no calculation rows, area rows, or set-aside rows there is nothing to track, so the
        /// scan is skipped. Otherwise it matters if rooms or levels changed, or if any listed
        /// area-row element was deleted.
        /// </summary>
        private bool CalcMatter(WatchScan scan)
        {
            if (_calcRowsAll.Count == 0 && _calcGone.Count == 0 && AreaRows.Count == 0 && _areaDropped.Count == 0) return false;
            return scan.RoomsTouched || scan.Levels.Count > 0 || scan.DeletedAny(AreaRows.Select(r => r.Id));
        }

        private void CalcModelChanged(WatchScan scan)
        {
            if (!CalcMatter(scan)) return;
            // Revival runs first so that returning rows take part in the comparisons below.
            ReviveCalcRows(scan);
            // Undo depth accumulates across scans and is clamped at zero. Once a scan cannot tell
            // the depth, _calcUndoKnown stays false, because this method never sets it back to
            // true.
            int depth = scan.UndoDepth(CalcTransactions, out bool known);
            if (known) _calcUndoDepth = Math.Max(0, _calcUndoDepth + depth);
            else _calcUndoKnown = false;
            if (_calcRowsAll.Count > 0)
            {
                // A row is set aside only when every one of its rooms is deleted. An entry with no
                // rooms is never removed here.
                var deleted = _calcRowsAll.Where(r => r.Entry != null && r.Entry.Rooms.Count > 0 && r.Entry.Rooms.All(room => scan.IsDeleted(room.Id))).ToList();
                if (deleted.Count > 0)
                {
                    if (_selectedCalcRow != null && deleted.Contains(_selectedCalcRow))
                        scan.Notes.Add("Квартира " + _selectedCalcRow.Title + " удалена в модели");
                    foreach (var row in deleted)
                    {
                        // The row object is stored with its selection flag and room numbers so
                        // that ReviveCalcRow and ReviveCalcRows can return that same instance
                        // later.
                        _calcGone.Keep(row.Key, new GoneRow<CalcRowViewModel>(row, ReferenceEquals(row, _selectedCalcRow), RoomNumbers(row.Entry)));
                        _calcRowsAll.Remove(row);
                        CalcRows.Remove(row);
                    }
                    Notify("NoCalcRows");
                }
                // The checks run in priority order: removals or differing apartments first, then a
                // net undo of calculation transactions, then written values that differ from the
                // model, and finally clearing an Undone state. For example, two undos of
                // calculation transactions with no apartment difference give a depth of 2 and mark
                // the list Undone.
                if (deleted.Count > 0 || CalcRowsDiffer(scan))
                {
                    MarkCalcRowsStale(scan.OptionSwitched ? "сменился вариант конструкций" : "модель изменилась", CalcStale.Changed);
                }
                else if (_calcUndoKnown && _calcUndoDepth > 0)
                {
                    MarkCalcRowsStale("расчёт отменён в Revit, в модели прежние значения квартир", CalcStale.Undone);
                }
                else if (CalcWrittenDiffers(scan))
                {
                    MarkCalcRowsStale("значения квартир в модели не те, что записал расчёт", CalcStale.Written);
                }
                else if (_calcUndoKnown && _calcStale == CalcStale.Undone)
                {
                    _calcStale = CalcStale.None;
                    CalcCountText = _calcCountNormal;
                }
            }
            AreaRowsModelChanged(scan);
        }

        /// <summary>
        /// Restoring runs before dropping so that rows coming back are checked against the same
        /// scan. A scan made only of undos of area transactions toggles staleness by depth. Any
        /// other relevant change marks the list stale and stops undo tracking, because the depth no
        /// longer describes the model.
        /// </summary>
        private void AreaRowsModelChanged(WatchScan scan)
        {
            if (AreaRows.Count == 0 && _areaDropped.Count == 0) return;
            var restored = _areaDropped.Restore(AreaRows, r => scan.Restored(r.Id));
            var dropped = _areaDropped.Drop(AreaRows, r => scan.IsDeleted(r.Id));
            if (restored.Count > 0 || dropped.Count > 0) Notify("NoAreaRows");
            int depth = scan.UndoDepth(AreaTransactions, out bool known);
            if (known) _areaUndoDepth = Math.Max(0, _areaUndoDepth + depth);
            else _areaUndoKnown = false;
            if (_areaUndoKnown && scan.OnlyUndoOf(AreaTransactions))
            {
                if (_areaUndoDepth > 0)
                {
                    MarkAreaRowsStale("запись площадей отменена в Revit");
                }
                else if (_areaStale)
                {
                    _areaStale = false;
                    AreaCountText = AreaCountNormal();
                }
            }
            else if (restored.Count > 0 || dropped.Count > 0 || AreaRows.Any(r => scan.RoomChanged(r.Id)))
            {
                MarkAreaRowsStale("модель изменилась");
                _areaUndoKnown = false;
            }
        }

        /// <summary>
        /// The reason is appended to the normal count text, not substituted for it.
        /// </summary>
        private void MarkAreaRowsStale(string reason)
        {
            _areaStale = true;
            AreaCountText = AreaCountNormal() + ". Список устарел: " + reason + ". Нажмите «Записать площади», чтобы обновить его.";
        }

        private string AreaCountNormal()
        {
            return "Помещений в списке: " + AreaRows.Count.ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Matches a set-aside row by key and room numbers. The old instance is updated from the
        /// fresh one and returned, so it keeps its identity in the list. If the old row was
        /// selected, it is remembered in _calcSelectAfter.
        /// </summary>
        private CalcRowViewModel ReviveCalcRow(CalcRowViewModel fresh)
        {
            if (fresh == null) return null;
            var gone = GoneRows.TakeSame<string, CalcRowViewModel>(_calcGone, fresh.Key, fresh.Entry != null ? RoomNumbers(fresh.Entry) : null);
            if (gone == null || gone.Row == null) return fresh;
            gone.Row.Update(fresh);
            if (gone.Selected) _calcSelectAfter = gone.Row;
            return gone.Row;
        }

        private bool ReviveCalcRows(WatchScan scan)
        {
            if (_calcGone.Count == 0 || _book == null) return false;
            var back = new List<GoneRow<CalcRowViewModel>>();
            // A whole-model scan, or one without an apartment set, checks every book key that has
            // a set-aside row. Such a row returns if any of its rooms is alive again, and
            // otherwise it is stored back.
            if (scan.Whole || scan.Apartments == null)
            {
                var keys = _book.All
                    .Select(p => p.Value.Key)
                    .Where(k => !string.IsNullOrEmpty(k))
                    .Distinct(StringComparer.Ordinal)
                    .Where(k => _calcGone.Contains(k))
                    .ToList();
                foreach (string key in keys)
                {
                    if (!_calcGone.TryTake(key, out var gone) || gone == null || gone.Row == null || gone.Row.Entry == null) continue;
                    if (gone.Row.Entry.Rooms.Any(r => r != null && scan.Alive(r.Id))) back.Add(gone);
                    else _calcGone.Keep(key, gone);
                }
            }
            else
            {
                // A partial scan looks only at restored rooms: it finds each room's book entry by
                // element number, then takes the set-aside row by key and that room.
                foreach (ElementId id in scan.Rooms)
                {
                    if (!scan.Restored(id)) continue;
                    long number = ElementIds.Number(id);
                    var entry = _book.Of(number);
                    if (entry == null || string.IsNullOrEmpty(entry.Key)) continue;
                    var gone = GoneRows.TakeByRoom<string, CalcRowViewModel>(_calcGone, entry.Key, number);
                    if (gone != null && gone.Row != null) back.Add(gone);
                }
            }
            if (back.Count == 0) return false;
            foreach (var gone in back)
            {
                // The ordinal key check keeps a returning row from being added twice.
                if (!_calcRowsAll.Any(r => string.Equals(r.Key, gone.Row.Key, StringComparison.Ordinal)))
                    _calcRowsAll.Add(gone.Row);
            }
            ApplyCalcSort();
            var chosen = back.Where(g => g.Selected).Select(g => g.Row).ToList();
            // A returning row becomes selected only if it was selected before, is visible after
            // sorting, and no other row is currently selected.
            var select = chosen.FirstOrDefault(r => CalcRows.Contains(r) && (_selectedCalcRow == null || ReferenceEquals(_selectedCalcRow, r)));
            if (select != null) SelectedCalcRow = select;
            string note = ReturnNotes.CalcApartments(chosen.Select(r => r.Title).ToList(), select?.Title);
            if (note != null) scan.Notes.Add(note);
            return true;
        }

        private bool CalcRowsDiffer(WatchScan scan)
        {
            return CalcRowsDiffer(scan.Apartments);
        }

        /// <summary>
        /// When duplicate keys occur, the first entry and the first row win. The keys checked are
        /// either the touched set or the union of row, entry and conflict keys. The method returns
        /// true at the first mismatch: a key with no row that now has an apartment or a conflict, a
        /// conflict row whose conflict is gone, or a row whose apartment vanished or differs.
        /// </summary>
        private bool CalcRowsDiffer(ICollection<string> touched)
        {
            var current = new Dictionary<string, ApartmentEntry>(StringComparer.CurrentCulture);
            foreach (var entry in _entries)
            {
                if (entry != null && entry.Key != null && !current.ContainsKey(entry.Key)) current[entry.Key] = entry;
            }
            var rows = new Dictionary<string, CalcRowViewModel>(StringComparer.CurrentCulture);
            foreach (var row in _calcRowsAll)
            {
                if (!rows.ContainsKey(row.Key)) rows[row.Key] = row;
            }
            IEnumerable<string> keys = touched ?? rows.Keys.Concat(current.Keys).Concat(ConflictKeys).Distinct(StringComparer.CurrentCulture).ToList();
            foreach (string key in keys)
            {
                var now = CalcNow(key, current, out bool conflict);
                if (!rows.TryGetValue(key, out var row))
                {
                    if (now != null || conflict) return true;
                    continue;
                }
                if (row.Entry == null)
                {
                    if (!conflict) return true;
                    continue;
                }
                if (now == null || !SameApartment(row.Entry, now)) return true;
            }
            return false;
        }

        /// <summary>
        /// In typical-floor mode the current apartment is rebuilt from the model. Otherwise it
        /// comes from _entries and ConflictKeys.
        /// </summary>
        private ApartmentEntry CalcNow(string key, Dictionary<string, ApartmentEntry> current, out bool conflict)
        {
            if (_calcTypical) return CalcViewOf(key, out conflict);
            conflict = ConflictKeys.Contains(key);
            return current.TryGetValue(key, out var entry) ? entry : null;
        }

        /// <summary>
        /// Uses the key's rooms without those on repeating typical floors. The method yields null
        /// when no rooms remain or when the key conflicts, and in the conflict case it also sets
        /// the flag. Otherwise it builds the entries and returns the one with the same key.
        /// </summary>
        private ApartmentEntry CalcViewOf(string key, out bool conflict)
        {
            conflict = false;
            if (string.IsNullOrEmpty(key) || !BookFits() || !_book.AnyInScope(key)) return null;
            var rooms = ApartmentRooms.Rooms(_doc, _book.Rooms(key))
                .Where(r => !TypicalFloorService.IsRepeatingFloor(_doc, r, _activeSource))
                .ToList();
            if (rooms.Count == 0) return null;
            if (ApartmentIndex.FindConflicts(_doc, rooms, Settings).Contains(key))
            {
                conflict = true;
                return null;
            }
            return CalcService.Build(_doc, rooms, Settings, _activeSource)
                .FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.CurrentCulture));
        }

        /// <summary>
        /// Only rows in the default state that have an entry are checked, and a partial scan skips
        /// rows none of whose rooms changed. The first valid room of the row is read, and the three
        /// configured area parameters are compared with the values the calculation wrote.
        /// </summary>
        private bool CalcWrittenDiffers(WatchScan scan)
        {
            string[] names = { Settings.ParamName("areaTotal"), Settings.ParamName("areaInner"), Settings.ParamName("areaLiving") };
            foreach (var row in _calcRowsAll)
            {
                if (row.State != default || row.Entry == null) continue;
                if (!scan.Whole && !row.Entry.Rooms.Any(r => r != null && scan.RoomChanged(r.Id))) continue;
                Room room = null;
                foreach (var entry in row.Entry.Rooms)
                {
                    try
                    {
                        room = entry != null ? _doc.GetElement(entry.Id) as Room : null;
                    }
                    catch
                    {
                        room = null;
                    }
                    if (room != null && room.IsValidObject) break;
                    room = null;
                }
                if (room == null) continue;
                if (WrittenDiffers(room, names[0], row.Entry.Total)
                    || WrittenDiffers(room, names[1], row.Entry.Inner)
                    || WrittenDiffers(room, names[2], row.Entry.Living))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A blank parameter name, a missing parameter, or a failed lookup counts as no difference.
        /// Integer parameters are compared after rounding away from zero, so 12.5 becomes 13. Other
        /// values use a tolerance of 0.0001, and an unreadable number counts as different only when
        /// the written value is non-zero.
        /// </summary>
        private static bool WrittenDiffers(Room room, string parameter, double written)
        {
            if (string.IsNullOrWhiteSpace(parameter)) return false;
            Parameter found;
            try
            {
                found = room.LookupParameter(parameter.Trim());
            }
            catch
            {
                return false;
            }
            if (found == null) return false;
            try
            {
                if (found.StorageType == StorageType.Integer)
                    return found.AsInteger() != (int)Math.Round(written, MidpointRounding.AwayFromZero);
            }
            catch
            {
                return false;
            }
            if (!ParamService.TryGetNumber(room, parameter, true, out double value)) return Math.Abs(written) > 0.0001;
            return Math.Abs(value - written) > 0.0001;
        }
    }
}
