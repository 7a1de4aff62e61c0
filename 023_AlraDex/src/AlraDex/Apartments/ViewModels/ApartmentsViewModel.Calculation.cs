/*
 * Calculates apartment areas, writes them to the model and keeps the calculation result list in
 * step with the document. Calculate reads rooms and groups them into apartments, optionally
 * splitting off typical-floor rooms first. It asks whether to include apartments whose purpose is
 * not in the list, then writes through CalcService. BuildCalcRows and FillCalcFix turn the outcome
 * into rows, and SetCalcRows merges them into _calcRowsAll, sorts them into CalcRows through
 * ApplyCalcSort and CompareCalcRows, and refreshes the count text. While _runningAll is set,
 * dialogs are replaced by status messages and write exceptions go up to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using AlraDex.Apartments.Models;
using AlraDex.Core.Watch;
using Telretia = AlraDex.Apartments.Services;
using Core = AlraDex.Core;
using Tel = AlraDex.Core.Telemetry.Telemetry;

namespace AlraDex.Apartments.ViewModels
{
    public partial class ApartmentsViewModel : System.ComponentModel.INotifyPropertyChanged, IWatchesModel, IWatchRelevance, IFollowsRevit
    {
        /// <summary>
        /// Field-by-field equality of two apartments: areas within 1e-6, living room count, lock
        /// flag, number of problems (not their text), type name, trimmed number and the set of room
        /// ids, with null text treated as empty.
        /// </summary>
        static bool SameApartment(ApartmentEntry a, ApartmentEntry b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
            // The tolerance absorbs floating-point noise, so 50.0000001 and 50.0 count as the same
            // area.
            if (Math.Abs(a.Living - b.Living) > 1e-6 || Math.Abs(a.Inner - b.Inner) > 1e-6 ||
                Math.Abs(a.Total - b.Total) > 1e-6 || Math.Abs(a.TotalNoFactor - b.TotalNoFactor) > 1e-6 ||
                Math.Abs(a.Unheated - b.Unheated) > 1e-6 || Math.Abs(a.UnheatedNoFactor - b.UnheatedNoFactor) > 1e-6)
                return false;
            if (a.LivingRooms != b.LivingRooms || a.Locked != b.Locked || a.Problems.Count != b.Problems.Count) return false;
            if (!string.Equals((a.TypeName ?? string.Empty), (b.TypeName ?? string.Empty), StringComparison.Ordinal)) return false;
            if (!string.Equals((a.Number ?? string.Empty).Trim(), (b.Number ?? string.Empty).Trim(), StringComparison.Ordinal)) return false;
            if (a.Rooms.Count != b.Rooms.Count) return false;
            // With equal counts, every id of b found among a's ids means the room sets match.
            var rooms = new HashSet<ElementId>(a.Rooms.Select(r => r.Id));
            return b.Rooms.All(r => rooms.Contains(r.Id));
        }

        /// <summary>
        /// full — список собран заново: ушедшие строки и счётчик отмен
        /// сбрасываются.
        /// </summary>
        void SetCalcRows(List<CalcRowViewModel> rows, bool full)
        {
            // Cleared before the merge so that a value seen after it can only have been set by the
            // merge callbacks in this call.
            _calcSelectAfter = null;
            // Old and new rows are paired by Key; paired rows are updated in place through Update,
            // so existing row objects (and the selection bound to them) survive a refresh. A null
            // list is merged as empty.
            _calcRowsAll = RowSync.Merge(_calcRowsAll, rows ?? new List<CalcRowViewModel>(),
                r => r.Key, r => r.Key, ReviveCalcRow,
                (row, fresh) => row.Update(fresh));
            // A full rebuild forgets which rows have gone.
            if (full) _calcGone.Clear();

            ApplyCalcSort();
            // The remembered row is selected only when nothing is selected and the row is actually
            // visible after sorting.
            if (_calcSelectAfter != null && _selectedCalcRow == null && CalcRows.Contains(_calcSelectAfter))
                SelectedCalcRow = _calcSelectAfter;
            _calcSelectAfter = null;

            // Counts are taken over the full list, not the visible CalcRows. Example: 5 rows with
            // 3 done, 1 failed and 1 skipped give "Квартир: 5 · посчитано 3 · не посчитано 1 ·
            // пропущено 1".
            int ok = _calcRowsAll.Count(r => r.State == CalcRowState.Done);
            int bad = _calcRowsAll.Count(r => r.State == CalcRowState.Failed);
            int skip = _calcRowsAll.Count(r => r.State == CalcRowState.Skipped);
            string normal = "Квартир: " + _calcRowsAll.Count + "  ·  посчитано " + ok;
            if (bad > 0) normal += "  ·  не посчитано " + bad;
            if (skip > 0) normal += "  ·  пропущено " + skip;
            _calcCountNormal = _calcRowsAll.Count == 0 ? "Считать нечего." : normal;
            // A full rebuild also resets the stale marker and undo tracking, so the list is
            // treated as current again.
            if (full) { _calcStale = CalcStale.None; _calcUndoDepth = 0; _calcUndoKnown = true; }
            // While the list is stale the shown text is left alone; _calcCountNormal is still
            // updated for when it becomes current.
            if (_calcStale == CalcStale.None) CalcCountText = _calcCountNormal;
        }

        void ApplyCalcSort()
        {
            // A sorted copy is pushed into CalcRows, so the order of _calcRowsAll itself never
            // changes.
            List<CalcRowViewModel> sorted = _calcRowsAll.ToList();
            sorted.Sort(CompareCalcRows);
            // Captured before Apply, because replacing the collection contents can change the
            // selected row; it is restored only if the row is still present.
            CalcRowViewModel selected = _selectedCalcRow;
            RowSync.Apply(CalcRows, sorted);
            if (selected != null && CalcRows.Contains(selected) && !ReferenceEquals(_selectedCalcRow, selected))
                SelectedCalcRow = selected;
            Notify(nameof(NoCalcRows));
        }

        /// <summary>
        /// Orders rows by the chosen sort key, flips the order when descending, then breaks ties by
        /// natural number order and finally by ordinal Key, so no two distinct keys compare equal.
        /// </summary>
        int CompareCalcRows(CalcRowViewModel a, CalcRowViewModel b)
        {
            int result;
            switch (_calcSort)
            {
                case CalcSortKind.Level:
                    // Level rows sort by elevation first; rows at the same elevation fall back to
                    // a natural comparison of their level names.
                    result = a.LevelElevation.CompareTo(b.LevelElevation);
                    if (result == 0) result = _calcNatural.Compare(a.LevelsText, b.LevelsText);
                    break;
                case CalcSortKind.Rooms:
                    result = a.RoomCount.CompareTo(b.RoomCount);
                    break;
                case CalcSortKind.Living:
                case CalcSortKind.Inner:
                case CalcSortKind.Total:
                case CalcSortKind.TotalNoFactor:
                    double? av = a.AreaFor(_calcSort), bv = b.AreaFor(_calcSort);
                    // Rows without an area go last whatever the direction: this returns before the
                    // descending flip. Example: descending by Total, a with 40 and b with none
                    // still gives -1, so a comes first.
                    if (av.HasValue != bv.HasValue) return av.HasValue ? -1 : 1;
                    result = av.HasValue ? av.Value.CompareTo(bv.Value) : 0;
                    break;
                default:
                    result = _calcNatural.Compare(a.NumberKey, b.NumberKey);
                    break;
            }
            if (_calcSortDescending) result = -result;
            // Skipped for the Number sort, whose key was already compared.
            if (result == 0 && _calcSort != CalcSortKind.Number) result = _calcNatural.Compare(a.NumberKey, b.NumberKey);
            if (result == 0) result = string.CompareOrdinal(a.Key, b.Key);
            return result;
        }

        /// <summary>
        /// Selects and zooms to the rooms of a row in the Revit view. Rows without an apartment
        /// (the ID conflict rows) find their rooms by the id parameter instead.
        /// </summary>
        void ShowCalcRow(CalcRowViewModel row)
        {
            if (row == null || _uidoc == null || _doc == null) return;
            List<ElementId> ids;
            if (row.Entry != null)
            {
                ids = row.Entry.Rooms.Select(r => r.Id).ToList();
            }
            else
            {
                // Строка без квартиры: помещения ищутся по ID.
                string idParam = Settings.ParamName("id");
                // Every placed room whose trimmed id value equals the row key is taken, so all
                // rooms sharing the conflicting ID are shown together.
                ids = Telretia.RoomGeometry.Placed(_doc)
                    .Where(r => string.Equals((Telretia.ParamService.GetText(r, idParam) ?? string.Empty).Trim(),
                        row.Key, StringComparison.CurrentCulture))
                    .Select(r => r.Id).ToList();
            }
            // Nothing to show: no selection change and no message.
            if (ids.Count == 0) return;
            try
            {
                _uidoc.Selection.SetElementIds(ids);
                _uidoc.ShowElements(ids);
                Say($"{row.Title}: показано помещений {ids.Count}");
            }
            catch (Exception ex)
            {
                // Revit failures while selecting or showing are explained in a dialog rather than
                // thrown.
                AlraDex.Core.Views.TelretiaDialog.Message(OwnerWindow, Core.RevitErrors.Explain(ex),
                    "AlraDex: Квартирография");
            }
        }

        /// <summary>
        /// Runs the whole calculation for the active source. The model is written only after the
        /// pre-run check, the nothing-to-do test and the purpose question have all passed.
        /// </summary>
        void Calculate()
        {
            if (_doc == null) return;
            using Tel.ActionScope ta = Tel.Act("Apartments", "apartments.calculate");
            SyncSource();
            if (!ConfirmCheckBeforeRun("считать квартиры")) return;
            Telretia.ApartmentRooms.Reading reading = ReadRooms();
            List<Room> scope = reading.Scope;

            ISet<string> conflicts;
            List<Room> typicalTargets = null;
            // Typical floors are used only when enabled in settings and the active source actually
            // defines floors.
            bool typical = Settings.UseTypicalFloors && _activeSource.Floors.Count > 0;
            List<ApartmentEntry> arrangements = typical
                ? BuildWithTypicalFloors(scope, out conflicts, out typicalTargets)
                : BuildApartments(reading, out conflicts);
            // Builders may return nulls; they are normalised so the following checks need no null
            // tests.
            if (arrangements == null) arrangements = new List<ApartmentEntry>();
            if (conflicts == null) conflicts = new HashSet<string>(StringComparer.CurrentCulture);
            bool twins = typicalTargets != null && typicalTargets.Count > 0;
            // With no apartments, no conflicts and no typical-floor rooms, the list is cleared and
            // nothing is written.
            if (arrangements.Count == 0 && conflicts.Count == 0 && !twins)
            {
                SetCalcRows(new List<CalcRowViewModel>(), true);
                if (!_runningAll) AlraDex.Core.Views.TelretiaDialog.Message(OwnerWindow, CalcNothingToCalculate,
                    "AlraDex: Квартирография");
                return;
            }

            // Квартиры без назначения из списка: спрашиваем, считать ли их тоже.
            var declined = new HashSet<ApartmentEntry>();
            // Apartments where no room has a purpose from the configured list.
            List<ApartmentEntry> foreign = arrangements.Where(e => !CalcHasOwnPurpose(e)).ToList();
            if (foreign.Count > 0 && _runningAll)
            {
                // «Всё» идёт без вопросов: такие квартиры пропускаются.
                declined.UnionWith(foreign);
            }
            else if (foreign.Count > 0)
            {
                bool rememberChoice;
                if (!AlraDex.Core.Views.TelretiaDialog.ConfirmRemember(OwnerWindow,
                    "У " + foreign.Count + " " + CalcApartmentsGenitive(foreign.Count) +
                    " назначение не из списка квартир. Считать их тоже?",
                    null, out rememberChoice,
                    "AlraDex: Квартирография", "Считать все", "Только свои"))
                    declined.UnionWith(foreign);
            }
            // Declined apartments are not written, but arrangements still carries them so they
            // appear as skipped rows.
            List<ApartmentEntry> entries = arrangements.Where(e => !declined.Contains(e)).ToList();
            OperationResult result;
            // Under _runningAll the exception is rethrown to the chain; otherwise it is shown and
            // the method stops before any row or list update.
            try { result = Telretia.CalcService.Write(_doc, entries, Settings, _activeSource, typicalTargets); }
            catch (Exception) when (_runningAll) { throw; }
            catch (Exception ex)
            {
                AlraDex.Core.Views.TelretiaDialog.Message(OwnerWindow, Core.RevitErrors.Explain(ex),
                    "AlraDex: Квартирография");
                return;
            }
            // Declined apartments are added to the skip count of the write result.
            result.Skipped += declined.Count;
            List<string> typeErrors = Telretia.CalcService.TypeErrors(_activeSource);
            // Walking backwards while inserting at 0 keeps the original order at the front: [A, B]
            // becomes B then A inserted, giving [A, B, …].
            for (int i = typeErrors.Count - 1; i >= 0; i--) result.Failures.Insert(0, typeErrors[i]);
            _calcTypical = typical;
            // Rows reflect all apartments, including declined ones, and a rolled-back write marks
            // the not-skipped ones failed.
            SetCalcRows(BuildCalcRows(arrangements, conflicts, declined, result.RolledBack), true);
            if (result.TypicalRooms > 0)
            {
                // Appended to the count line; when there are no rows the phrase starts the line
                // with a capital letter instead.
                _calcCountNormal = (_calcRowsAll.Count > 0 ? _calcCountNormal + "  ·  с" : "С") + " типовых этажей помещений " + result.TypicalRooms;
                CalcCountText = _calcCountNormal;
            }

            // После записи перечитываем, если отбор помещений зависит от
            // записанных параметров либо считались типовые этажи, —
            // иначе достаточно обновить список.
            if (typical || reading.Area.FilterUses(CalcWrittenParameters())) Reload();
            else
            {
                // Without a reload, the current reading and apartment list are updated directly
                // and outdated marks are reclassified.
                KeepBook(reading);
                SetEntries(arrangements, conflicts);
                ClassifyOutdated();
            }
            // Отмечаются только посчитанные квартиры: без конфликта ID и
            // не заблокированные, если заблокированные не считаются.
            if (!result.RolledBack) SettleKeys(entries.Where(e => !conflicts.Contains(e.Key)
                                                                  && (!e.Locked || Settings.CalcLocked)).Select(e => e.Key));
            if (_runningAll)
            {
                // Цепочка: отчёт-обёртка, не диалог — иначе «Посчитать всё»
                // оборвалось бы посреди.
                _chainCalc = result;
                // Only a status line is shown here; the full result is kept in _chainCalc.
                Say(result.Summary("Посчитано"));
            }
            else Report(result, "Посчитано");
            // Telemetry records a partial result when any failure, including type errors, was
            // reported.
            if (result.Failures.Count > 0) ta.Partial(result.Rooms);
            else ta.Ok(result.Rooms);
        }

        /// <summary>
        /// Помещения типовых этажей уходят в typicalTargets, остальные
        /// собираются в квартиры; помещения с конфликтом ID не считаются.
        /// </summary>
        List<ApartmentEntry> BuildWithTypicalFloors(IList<Room> scope, out ISet<string> conflicts,
            out List<Room> typicalTargets)
        {
            // Expands the scope, then sends each room either to typical-floor targets or to normal
            // apartment building.
            List<Room> expanded = Telretia.ApartmentIndex.Expand(_doc, scope ?? new List<Room>(), Settings);
            typicalTargets = new List<Room>();
            var free = new List<Room>();
            foreach (Room room in expanded)
            {
                if (Telretia.TypicalFloorService.IsRepeatingFloor(_doc, room, _activeSource))
                    typicalTargets.Add(room);
                else
                    free.Add(room);
            }
            // Conflicts are searched only among non-typical rooms.
            conflicts = Telretia.ApartmentIndex.FindConflicts(_doc, free, Settings) ?? new HashSet<string>(StringComparer.CurrentCulture);
            if (conflicts.Count > 0)
            {
                // Помещения с конфликтующим ID в расчёт не берём.
                string idParam = Settings.ParamName("id");
                ISet<string> skip = conflicts;
                // Rooms whose trimmed id is one of the conflicting keys are dropped before
                // apartments are built.
                free = free.Where(r => !skip.Contains((Telretia.ParamService.GetText(r, idParam) ?? string.Empty).Trim())).ToList();
            }
            return Telretia.CalcService.Build(_doc, free, Settings, _activeSource);
        }

        /// <summary>
        /// Names of every parameter the calculation writes; Calculate uses them to decide whether
        /// the room filter depends on written values and a full reload is needed.
        /// </summary>
        List<string> CalcWrittenParameters()
        {
            var keys = new[] { "roomKind", "finish", "factor", "areaRounded", "areaFactored",
                "areaLiving", "areaInner", "areaTotal", "areaTotalNoFactor",
                "areaUnheated", "areaUnheatedNoFactor", "roomIndex", "mark", "apartmentType",
                "livingRooms", "levelCount", "roomNumber",
                "levelAreaLiving", "levelAreaInner", "levelAreaTotal", "levelAreaTotalNoFactor",
                "levelAreaUnheated", "levelAreaUnheatedNoFactor", "levelLivingRooms" };
            var names = keys.Select(k => Settings.ParamName(k)).ToList();
            // Встроенный номер помещения пишется, только если это включено в настройках.
            if (Settings.UseSystemNumber)
            {
                // If the built-in label cannot be obtained, the list is returned without it.
                try { names.Add(LabelUtils.GetLabelFor(BuiltInParameter.ROOM_NUMBER)); }
                catch { }
            }
            return names;
        }

        /// <summary>
        /// Есть ли у квартиры хоть одно помещение со своим назначением —
        /// такие считаются всегда, остальные — только по согласию.
        /// </summary>
        bool CalcHasOwnPurpose(ApartmentEntry apartment)
        {
            List<string> purposes = Settings.Purposes;
            // With no purposes configured every apartment counts as having its own purpose, so
            // nothing is asked or skipped.
            if (purposes.Count == 0) return true;
            // Room purposes are trimmed and compared case-insensitively; list entries are compared
            // as stored.
            return apartment.Rooms.Any(r => !string.IsNullOrWhiteSpace(r.Purpose)
                                            && purposes.Any(p => string.Equals(p, r.Purpose.Trim(),
                                                StringComparison.CurrentCultureIgnoreCase)));
        }

        /// <summary>
        /// Почему квартиру пропустили: перечисляем её назначения либо
        /// сообщаем, что назначение не задано.
        /// </summary>
        static string CalcPurposeReason(ApartmentEntry apartment)
        {
            // Distinct non-empty purposes, case-insensitive, so "Квартира" and "квартира" are
            // listed once.
            List<string> purposes = apartment.Rooms.Select(r => (r.Purpose ?? string.Empty).Trim())
                .Where(p => p.Length > 0).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
            return purposes.Count > 0
                ? "назначение «" + string.Join("», «", purposes) + "» не из списка квартир"
                : "назначение не задано";
        }

        static string CalcRoomNames(IEnumerable<RoomEntry> rooms)
        {
            // Names up to three, then a remainder count: five rooms give the first three and "и
            // ещё 2". No rooms give an empty string, which callers treat as "no note".
            List<string> names = rooms.Select(r => string.IsNullOrWhiteSpace(r.Name) ? "без имени" : "«" + r.Name.Trim() + "»").ToList();
            if (names.Count == 0) return string.Empty;
            string list = string.Join(", ", names.Take(3));
            return names.Count > 3 ? list + " и ещё " + (names.Count - 3) : list;
        }

        static string CalcApartmentsGenitive(int count)
        {
            // Genitive after "У N": 1, 21, 101 give "квартиры"; 11, 111, 5, 12 give "квартир".
            return count % 10 == 1 && count % 100 != 11 ? "квартиры" : "квартир";
        }

        List<CalcRowViewModel> BuildCalcRows(IList<ApartmentEntry> entries, ISet<string> conflicts,
            ISet<ApartmentEntry> declined, bool rolledBack)
            => BuildCalcRows(entries, conflicts, declined, rolledBack, null);

        /// <summary>
        /// notWritten — ключи квартир, которые записать не удалось: такие
        /// строки не считаются готовыми.
        /// </summary>
        List<CalcRowViewModel> BuildCalcRows(IList<ApartmentEntry> entries, ISet<string> conflicts,
            ISet<ApartmentEntry> declined, bool rolledBack, ISet<string> notWritten)
        {
            // Row state follows a fixed precedence: locked (unless locked apartments are
            // calculated), then declined, then own problems, then a rolled-back write, then not
            // written, otherwise done.
            var rows = new List<CalcRowViewModel>();
            int round = Settings.RoundDigits;
            RefreshFixChoices();
            foreach (ApartmentEntry entry in entries)
            {
                var reasons = new List<string>();
                CalcRowState state;
                bool byPurpose = false;
                if (entry.Locked && !Settings.CalcLocked)
                {
                    state = CalcRowState.Skipped;
                    reasons.Add("квартира заблокирована");
                    reasons.AddRange(entry.Problems);
                }
                else if (declined.Contains(entry))
                {
                    state = CalcRowState.Skipped;
                    byPurpose = true;
                    reasons.Add(CalcPurposeReason(entry));
                    reasons.AddRange(entry.Problems);
                }
                else if (entry.Problems.Count > 0) { state = CalcRowState.Failed; reasons.AddRange(entry.Problems); }
                else if (rolledBack) { state = CalcRowState.Failed; reasons.Add("Revit отменил запись, модель не изменена"); }
                else if (notWritten != null && notWritten.Contains(entry.Key))
                { state = CalcRowState.Failed; reasons.Add("пересчитать не вышло, посчитайте квартиры заново"); }
                else state = CalcRowState.Done;
                var notes = new List<string>();
                // Notes are informational and added whatever the state, including skipped rows.
                string approx = CalcRoomNames(entry.Rooms.Where(r => r.ApproxArea));
                if (approx.Length > 0) notes.Add("площадь приближённо: " + approx);
                string manual = CalcRoomNames(entry.Rooms.Where(r => r.ManualFactor));
                if (manual.Length > 0) notes.Add("коэффициент вручную: " + manual);
                string typeNote = Telretia.CalcService.TypeNote(entry);
                if (typeNote != null) notes.Add(typeNote);
                var row = new CalcRowViewModel(entry, entry.Key, state, reasons, notes, round);
                FillCalcFix(row, entry, byPurpose);
                rows.Add(row);
            }
            // Конфликты ID: по строке на каждый ключ с советом, как его развести.
            Dictionary<string, List<Room>> at = conflicts.Count > 0 && _doc != null
                ? Telretia.QuickFix.RoomsWithKeys(_doc, conflicts, Settings)
                : new Dictionary<string, List<Room>>(StringComparer.CurrentCulture);
            // Each conflicting key gets its own failed row with no apartment, which makes
            // ShowCalcRow locate its rooms by ID.
            foreach (string key in conflicts)
            {
                // sameLevel holds only when rooms were found for the key and QuickFix judges them
                // level-only; it selects the advice text and offered fixes.
                bool sameLevel = at.TryGetValue(key, out List<Room> here) && Telretia.QuickFix.LevelsOnly(here, Settings);
                var row = new CalcRowViewModel(null, key, CalcRowState.Failed,
                    new[] { "ID у двух квартир одинаковый. " + Telretia.QuickFixRules.ConflictAdvice(sameLevel) },
                    Array.Empty<string>(), round);
                row.Actions = Telretia.QuickFixRules.ForCalc(true, sameLevel,
                    false, true,
                    false, false,
                    false);
                row.PurposeChoices = CheckPurposeChoices;
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Быстрые исправления для строки расчёта: по её состоянию и по
        /// помещениям квартиры.
        /// </summary>
        void FillCalcFix(CalcRowViewModel row, ApartmentEntry entry, bool byPurpose)
        {
            // Only failures caused by the apartment's own problems count, not a rollback or a
            // failed rewrite.
            bool ownError = row.State == CalcRowState.Failed && entry.Problems.Count > 0;
            // Guessed rooms with a name become MissingRooms entries; a guessed room without a name
            // only sets a flag.
            var guessed = entry.Rooms.Where(r => r.Guessed && !string.IsNullOrWhiteSpace(r.Name)).ToList();
            bool guessedNoName = entry.Rooms.Any(r => r.Guessed && string.IsNullOrWhiteSpace(r.Name));
            // The first real room whose matrix lookup failed or that has no kind, if any, drives
            // the matrix fix.
            RoomEntry badMatrix = entry.Rooms.FirstOrDefault(r => !r.Guessed
                && (!string.IsNullOrEmpty(r.MatrixError) || r.NoKind));
            row.Actions = Telretia.QuickFixRules.ForCalc(false, false,
                byPurpose, ownError,
                guessed.Count > 0, guessedNoName,
                badMatrix != null);
            row.PurposeChoices = CheckPurposeChoices;
            row.MissingRooms = guessed.Select(r => new KeyValuePair<string, string>(r.Name, r.Purpose)).ToList();
            if (badMatrix != null)
            {
                // Имя для правки матрицы: найденная строка матрицы, иначе имя помещения.
                MatrixRow hit = Telretia.MatrixMatch.Find(_activeSource, badMatrix.Purpose, badMatrix.Name,
                    Settings.MatrixSubstringFallback);
                // The matrix row name is preferred so the fix edits the existing matrix row;
                // otherwise the room name is used, cleaned either way.
                row.MatrixName = Telretia.QuickFixRules.Clean(hit != null ? hit.Name : badMatrix.Name);
            }
            // Purpose-skipped rows start with the first configured purpose, or empty text when the
            // list is empty.
            if (byPurpose) row.StartWith(Settings.Purposes.FirstOrDefault() ?? string.Empty);
        }
    }
}
