/*
 * Handles the row buttons of the calculation list, writing areas only, transferring typical
 * floors, a note tied to the selected apartment card, and the check tab. Row actions call services
 * on _doc, splice the entries they return into the calculation rows through ReplaceCalcRows, then
 * reload and report. A check runs CheckService over the rooms of a captured scope and merges the
 * issues into Issues by kind and id, so that rows and their selection survive a rerun. RunCheck
 * stores the area and a settings signature, and CheckMatter tells the watcher which model changes
 * affect the checked list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Input;
using Autodesk.Revit.DB;
using AlraDex.Apartments.Models;
using AlraDex.Apartments.Services;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.Core.Telemetry;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;

namespace AlraDex.Apartments.ViewModels
{
    public partial class ApartmentsViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance, IFollowsRevit
    {
        /// <summary>
        /// Removes from _calcRowsAll every row whose key is an old key, a key of a new entry or a
        /// conflict key, then appends rows built from the new entries and conflicts. Example: old
        /// key "A", entries "A1" and "A2", conflicts {"A3"}: rows A, A1, A2 and A3 are dropped and
        /// fresh rows for A1, A2 and A3 are added. Dropping the new keys as well keeps a key from
        /// getting two rows when it already had one.
        /// </summary>
        private void ReplaceCalcRows(IEnumerable<string> oldKeys, IList<ApartmentEntry> entries, ISet<string> conflicts, ISet<string> notWritten)
        {
            // Null entries or conflicts become empty, so the drop set and BuildCalcRows can
            // iterate them; notWritten is passed on as given, even when null.
            if (entries == null) entries = new List<ApartmentEntry>();
            if (conflicts == null) conflicts = new HashSet<string>(StringComparer.CurrentCulture);
            // A null oldKeys is allowed and drops nothing by itself.
            var drop = new HashSet<string>(oldKeys ?? Enumerable.Empty<string>(), StringComparer.CurrentCulture);
            foreach (var entry in entries) drop.Add(entry.Key);
            foreach (var key in conflicts) drop.Add(key);
            var rows = _calcRowsAll.Where(r => !drop.Contains(r.Key)).ToList();
            rows.AddRange(BuildCalcRows(entries, conflicts, new HashSet<ApartmentEntry>(), false, notWritten));
            SetCalcRows(rows, false);
        }

        // ── Кнопки строки ──────────────────────────────────────────────

        private void CalcSplit(CalcRowViewModel row)
        {
            // Nothing happens without a row or an open document, or when SplitKey returns null.
            if (row == null || _doc == null) return;
            SyncSource();
            var result = SplitKey(row.Key, _activeSource);
            if (result == null) return;
            // When there was no conflict the rows are left untouched and only the hint below
            // changes.
            if (!result.NoConflict)
                ReplaceCalcRows(new[] { row.Key }, result.Entries, result.Conflicts, null);
            Reload();
            SaySplit(result, row.Key, null);
            if (result.NoConflict)
                CalcCountText = "Разводить нечего. Нажмите «Посчитать квартиры», чтобы обновить список.";
        }

        /// <summary>
        /// Rows are rebuilt from the rooms that still carry the row's old key, and the rooms the
        /// result left unrecalculated are passed in as the not-written set.
        /// </summary>
        private void CalcMultiLevel(CalcRowViewModel row)
        {
            if (row == null || _doc == null) return;
            var result = MultiLevelKey(row.Key);
            if (result == null) return;
            // Rooms are looked up by the old row key, not by result.Key.
            var rooms = QuickFix.RoomsWithKey(_doc, row.Key, Settings);
            ISet<string> conflicts;
            var entries = ApartmentIndex.BuildApartments(_doc, rooms, Settings, _activeSource, out conflicts);
            ReplaceCalcRows(new[] { row.Key }, entries, conflicts, new HashSet<string>(result.NotRecalculated, StringComparer.CurrentCulture));
            Reload();
            // Both the old key and the result key are settled, so the page can follow the
            // apartment under either key.
            SettleEdited(result, new[] { row.Key, result.Key });
            SayMultiLevel(result, row.Key, null);
        }

        /// <summary>
        /// Записывает назначение квартиры из кнопки строки расчётов и
        /// сразу пересчитывает квартиру.
        /// </summary>
        private void CalcWritePurpose(CalcRowViewModel row)
        {
            if (row == null || _doc == null || row.Entry == null || !row.CanWritePurpose) return;
            // The purpose comes from the row's fix text, cleaned by the same rule used for other
            // quick fixes.
            var purpose = QuickFixRules.Clean(row.FixText);
            var rooms = RoomsById(row.Entry.Rooms.Select(r => r.Id));
            // If none of the entry's rooms can be resolved any longer, nothing is written.
            if (rooms.Count == 0) return;
            SyncSource();
            using (var action = Telemetry.Act("Apartments", "apartments.fix.calc-purpose", rooms.Count))
            {
                FixResult result;
                // On an exception the telemetry action is failed, the explained error is shown,
                // and the rows stay as they were.
                try { result = QuickFix.WritePurposeAndCalc(_doc, rooms, purpose, Settings, _activeSource); }
                catch (Exception ex)
                {
                    action.Fail(ex);
                    TelretiaDialog.Message(OwnerWindow, RevitErrors.Explain(ex), "AlraDex: Квартирография");
                    return;
                }
                // After a rollback the calculation rows are kept unchanged, but the report below
                // is still shown.
                if (!result.RolledBack)
                {
                    ReplaceCalcRows(new[] { row.Key }, result.Entries, result.Conflicts, null);
                    Reload();
                    // Страницу переносим на саму строку только когда пересчитана
                    // вся квартира целиком.
                    if (result.NotCalculated == 0) SettleKeys(new[] { row.Key });
                }
                // The wording depends only on NotCalculated: any uncalculated room makes the
                // report point to the reason in the list row.
                var report = "Назначение «" + purpose + "» записано, квартира " + (result.NotCalculated > 0 ? "не посчитана: причина в строке списка" : "посчитана");
                SayFix(result, report, null);
                // Telemetry: a rollback counts as partial with 0 rooms; failures or uncalculated
                // rooms count as partial with result.Rooms; otherwise the action is ok.
                if (result.RolledBack) action.Partial(0);
                else if (result.Failures.Count > 0 || result.NotCalculated > 0) action.Partial(result.Rooms);
                else action.Ok(result.Rooms);
            }
        }

        /// <summary>
        /// Если ничего не добавилось, окно матрицы всё равно открывается.
        /// </summary>
        private void CalcAddToMatrix(CalcRowViewModel row)
        {
            // Does nothing when the row lists no missing rooms.
            if (row == null || row.MissingRooms.Count == 0) return;
            var added = AddToMatrix(row.MissingRooms);
            // The matrix search is built from the added names when there are any; otherwise it
            // uses the first missing room's cleaned key, so the window opens on something related.
            OpenMatrix(added.Count > 0 ? QuickFixRules.SearchFor(added) : QuickFixRules.Clean(row.MissingRooms[0].Key));
            SayMatrixAdded(added.Count);
            CalcCountText = "Матрица изменена. Задайте тип и коэффициент, затем нажмите «Посчитать квартиры».";
        }

        /// <summary>
        /// Ignored while the sections are locked; otherwise it switches to tab index 3 (the check
        /// tab) and runs an announced check.
        /// </summary>
        private void CalcOpenCheck()
        {
            if (SectionsLocked) return;
            SelectedTab = 3;
            RunCheck();
        }


        // ── Операции ────────────────────────────────────────────────────

        /// <summary>
        /// В списке нечего показывать: расчёта нет или в области нет
        /// ни одного помещения.
        /// </summary>
        public bool NoAreaRows { get { return AreaRows.Count == 0; } }

        public string AreaCountText
        {
            get { return _areaCountText; }
            private set { _areaCountText = value; Notify("AreaCountText"); }
        }

        private void AreasOnly()
        {
            // Needs an open document; the active source is synced before the rooms are read.
            if (_doc == null) return;
            SyncSource();
            var rooms = Rooms();
            if (rooms.Count == 0)
            {
                TelretiaDialog.Message(OwnerWindow, "Нет помещений для записи площадей.", "AlraDex: Квартирография"); return;
            }
            // The service fills this list with one entry per processed room; the report uses its
            // count as the total.
            var entries = new List<RoomEntry>();
            OperationResult result;
            try
            {
                // On an exception only the explained error is shown; the area list and the stale
                // flags keep their previous state.
                result = CalcService.WriteAreasOnly(_doc, rooms, Settings, _activeSource, SkipApartments, entries);
            }
            catch (Exception ex)
            {
                TelretiaDialog.Message(OwnerWindow, RevitErrors.Explain(ex), "AlraDex: Квартирография");
                return;
            }
            var digits = Settings.RoundDigits;
            var rolledBack = result.RolledBack;
            // Null entries are skipped, and the rest are ordered by level elevation, then
            // naturally by level name, room name and number.
            var updated = entries.Where(e => e != null)
                .OrderBy(e => e.LevelElevation).ThenBy(e => e.LevelName, _calcNatural)
                .ThenBy(e => e.Name, _calcNatural).ThenBy(e => e.Number, _calcNatural).ToList();
            // Visible rows and rows dropped earlier are merged by element id number, so a row that
            // already exists is updated in place and only new rooms get new rows. The dropped
            // store is cleared afterwards because each of its rows has been either reused or
            // discarded.
            var area = RowSync.Merge(AreaRows.Concat(_areaDropped.Rows), updated, r => r.Id.Number(), e => e.Id.Number(),
                e => new AreaRowViewModel(e, digits, rolledBack), (row, e) => row.Update(e, digits, rolledBack));
            RowSync.Apply(AreaRows, area);
            _areaDropped.Clear();
            Notify("NoAreaRows");
            // Example: 40 rooms written out of 45 entries gives "помещений 40 из 45", followed by
            // whichever of the counters below are nonzero.
            var report = "Площади записаны: помещений " + result.Rooms + " из " + entries.Count;
            if (result.Skipped > 0) report += ", пропущено помещений квартир " + result.Skipped;
            if (result.ApproxAreaRooms > 0) report += ", площадь приближённо у " + result.ApproxAreaRooms;
            if (result.ManualFactorRooms > 0) report += ", коэффициент вручную у " + result.ManualFactorRooms;
            // Only the first four missing parameter names are listed.
            if (result.MissingParameters.Count > 0) report += ". Нет параметров: " + string.Join(", ", result.MissingParameters.Take(4));
            // Новый список лёг точь-в-точь как посчитанный.
            _areaStale = false; _areaUndoDepth = 0; _areaUndoKnown = true;
            AreaCountText = AreaCountNormal();
            // Up to ten failures are shown in a dialog together with the report, and the report is
            // still said in the status.
            if (result.Failures.Count > 0)
                TelretiaDialog.Message(OwnerWindow, report + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, result.Failures.Take(10)), "AlraDex: Квартирография");
            Say(report);
            Toast("Площади записаны: " + result.Rooms);
            // Reloads only after a committed write that touched rooms, and only when the area
            // view's filter uses the rounded area, factored area or room kind parameters, because
            // the values just written can change which rooms pass that filter.
            if (!result.RolledBack && result.Rooms > 0 && _bookArea != null &&
                _bookArea.FilterUses(new[] { Settings.ParamName("areaRounded"), Settings.ParamName("areaFactored"), Settings.ParamName("roomKind") })) Reload();
        }

        public bool SkipApartments
        {
            // Stored in Settings and passed to WriteAreasOnly to skip rooms that belong to
            // apartments.
            get { return Settings.SkipApartmentRooms; }
            set { Settings.SkipApartmentRooms = value; Notify("SkipApartments"); }
        }

        private void TransferTypical()
        {
            if (_doc == null) return;
            SyncSource();
            // A transfer needs at least one row in the active source's typical floors table.
            if (_activeSource.Floors.Count == 0)
            {
                TelretiaDialog.Message(OwnerWindow, "Таблица типовых этажей пуста.", "AlraDex: Квартирография"); return;
            }
            var result = TypicalFloorService.Transfer(_doc, Settings, _activeSource);
            // Up to ten failures are shown; the report, the toast and the reload follow in every
            // case.
            if (result.Failures.Count > 0) TelretiaDialog.Message(OwnerWindow, string.Join(Environment.NewLine, result.Failures.Take(10)), "AlraDex: Квартирография");
            Say(result.Report); Toast("Перенесено помещений: " + result.Rooms);
            Reload();
        }

        // ── Заметка возврата ────────────────────────────────────────────
        public string CardNote { get { return HasCardNote ? _cardNote : string.Empty; } }

        /// <summary>
        /// The note counts only while an apartment is selected and its identity equals the one the
        /// note was written for, compared with the current culture.
        /// </summary>
        public bool HasCardNote
        {
            get
            {
                return !string.IsNullOrEmpty(_cardNote) && _selectedApartment != null &&
                       string.Equals(_cardNoteFor, _selectedApartment.Identity, StringComparison.CurrentCulture);
            }
        }

        /// <summary>
        /// Непустой список — заметка ушедшей комнаты. Пустой список
        /// ничего не меняет.
        /// </summary>
        private void SetCardNote(IList<string> notes)
        {
            // A null or empty list leaves any existing note as it is, and so does having no
            // selected apartment.
            if (notes == null || notes.Count == 0) return;
            if (_selectedApartment == null) return;
            // Empty notes are skipped; if every note is empty the text becomes empty, and
            // HasCardNote reports false.
            _cardNote = string.Join(Environment.NewLine, notes.Where(n => !string.IsNullOrEmpty(n)));
            _cardNoteFor = _selectedApartment.Identity;
            NotifyCardNote();
        }

        private void NotifyCardNote()
        {
            // A note that no longer belongs to the selection is cleared here, so coming back to
            // that apartment later does not bring it back.
            if (_cardNote != null && !HasCardNote)
            {
                _cardNote = null;
                _cardNoteFor = null;
            }
            Notify("CardNote"); Notify("HasCardNote");
        }

        // ── Проверка (вкладка 3) ────────────────────────────────────────

        public ICommand CheckCommand { get; private set; }
        public ICommand ShowIssueCommand { get; private set; }
        public ICommand DeleteIssueCommand { get; private set; }
        public ICommand DeleteSelectedCommand { get; private set; }
        public ICommand DeleteUnplacedCommand { get; private set; }
        public ICommand ShowAllOnViewCommand { get; private set; }
        public ICommand CheckWriteCommand { get; private set; }
        public ICommand CheckPurposeByMatrixCommand { get; private set; }
        public ICommand CheckAddToMatrixCommand { get; private set; }
        public ICommand CheckSplitCommand { get; private set; }
        public ICommand CheckMultiLevelCommand { get; private set; }
        public ICommand CheckCreateParamsCommand { get; private set; }
        public ICommand CheckOpenParamsCommand { get; private set; }

        /// <summary>
        /// The delete commands are enabled only by rows whose CanDelete is true: one row, the rows
        /// passed as a selected list, or every deletable issue. Show all on view needs at least one
        /// issue.
        /// </summary>
        private void InitCheckCommands()
        {
            CheckCommand = new RelayCommand(_ => RunCheck(), null);
            ShowIssueCommand = new RelayCommand(p => ShowIssue(p as CheckIssueRow), null);
            DeleteIssueCommand = new RelayCommand(p => DeleteIssues(new[] { p as CheckIssueRow }),
                p => (p as CheckIssueRow)?.CanDelete ?? false);
            DeleteSelectedCommand = new RelayCommand(p => DeleteIssues(Selected(p)),
                p => Selected(p).Any(i => i.CanDelete));
            DeleteUnplacedCommand = new RelayCommand(_ => DeleteIssues(Issues.Where(i => i.CanDelete).ToList()),
                _ => Issues.Any(i => i.CanDelete));
            ShowAllOnViewCommand = new RelayCommand(_ => ShowAllOnView(), _ => Issues.Count > 0);
            CheckWriteCommand = new RelayCommand(p => CheckWrite(p as CheckIssueRow),
                p => (p as CheckIssueRow)?.CanWrite ?? false);
            CheckPurposeByMatrixCommand = new RelayCommand(p => CheckPurposeByMatrix(p as CheckIssueRow), null);
            CheckAddToMatrixCommand = new RelayCommand(p => CheckAddToMatrix(p as CheckIssueRow), null);
            CheckSplitCommand = new RelayCommand(p => CheckSplit(p as CheckIssueRow), null);
            CheckMultiLevelCommand = new RelayCommand(p => CheckMultiLevel(p as CheckIssueRow), null);
            CheckCreateParamsCommand = new RelayCommand(_ => CheckCreateParams(), null);
            CheckOpenParamsCommand = new UiCommand(_ => OpenParams(), (Predicate<object>)null);
            // Remarks and stages are set up after the check commands.
            InitRemarks();
            InitStages();
        }

        // ── Команды строк таблицы замечаний ─────────────────────────────

        /// <summary>
        /// К CommandParameter строки приходит не один проводник, а IList
        /// выбранных — отмечать нужно их всех. Любой другой параметр
        /// (null, строка, другой тип) — пустой список, и действие молчит.
        /// </summary>
        private static List<CheckIssueRow> Selected(object parameter)
        {
            // Anything other than an IList yields an empty list, and items that are not
            // CheckIssueRow are ignored.
            var items = parameter as IList;
            return items != null ? items.OfType<CheckIssueRow>().ToList() : new List<CheckIssueRow>();
        }

        // ── Блок замечаний под таблицей ─────────────────────────────────
        public string IssuesText
        {
            get
            {
                // Deletable rows are the ones counted as unplaced rooms. Example: 5 issues, 2 of
                // them deletable, gives "Замечаний: 5, из них неразмещённых помещений: 2".
                var unplaced = Issues.Count(i => i.CanDelete);
                var text = "Замечаний: " + Issues.Count;
                if (unplaced > 0) text += ", из них неразмещённых помещений: " + unplaced;
                return text;
            }
        }

        public bool NoIssues { get { return Issues.Count == 0; } }

        // До первой проверки текст другой — тогда и впрямь нечего показывать.
        public string IssuesEmptyText
        {
            // _checked is set by the first RunCheck and decides which empty-list text is shown.
            get { return _checked ? "Замечаний нет." : "Нажмите «Проверить»: замечания появятся здесь."; }
        }

        /// <summary>
        /// Что сейчас выделено в таблице проверки.
        /// </summary>
        public void SetCheckSelection(IList items)
        {
            // A null list clears the selection; items of any other type are dropped. MergeIssues
            // reads this list to keep the selection across a rerun.
            _checkSelection = items == null ? new List<CheckIssueRow>() : items.OfType<CheckIssueRow>().ToList();
        }

        /// <summary>
        /// Raised after each merge with the selection that survived it, so the view can select
        /// those rows again.
        /// </summary>
        public event Action<IList<CheckIssueRow>> CheckSelectionKept;

        // ── Команды ─────────────────────────────────────────────────────
        private void RunCheck() { RunCheck(true, null); }

        /// <summary>
        /// Returns null without a document; otherwise it returns the note about returned rooms
        /// built by MergeIssues.
        /// </summary>
        private string RunCheck(bool announce, ScopeArea area)
        {
            if (_doc == null) return null;
            SyncSource();
            RefreshFixChoices();
            // Срез берётся один раз: переданный или снятый с текущей области.
            area = area ?? ApartmentScope.Capture(_uidoc, Scope, Settings);
            // Only rooms inside the captured area are checked.
            var issues = CheckService.Run(_doc, RoomsIn(area), Settings, _activeSource);
            // The checked area and the settings signature are stored and the stale flag is
            // cleared, giving later model scans a reference to compare against.
            _checkArea = area;
            _checkSignature = CheckSignature();
            _checkStale = false;
            var report = MergeIssues(issues);
            _checked = true;
            if (announce) Say(Issues.Count == 0 ? "Замечаний нет" : "Замечаний: " + Issues.Count);
            NotifyIssues();
            return report;
        }

        /// <summary>
        /// Объединяет список замечаний по ключу: строка того же замечания
        /// остаётся, её выделение сохраняется, вернувшиеся строки снова выделяются.
        /// </summary>
        private string MergeIssues(IList<CheckIssue> issues)
        {
            // The selection is copied before the merge, because the merge replaces the contents of
            // Issues.
            var kept = _checkSelection.ToList();
            var revived = new List<CheckIssueRow>();
            var back = new List<CheckIssueRow>();
            // Rows are matched by IssueKey. An issue with no current row first tries to revive a
            // row that left earlier, and only if none is found gets a new row.
            var rows = RowSync.Merge(Issues, issues, r => IssueKey(r.Issue), IssueKey,
                issue => ReviveIssueRow(issue, revived, back) ?? NewIssueRow(issue), RefreshIssueRow);
            RowSync.Apply(Issues, rows);
            var present = new HashSet<CheckIssueRow>(Issues);
            // The new selection is the earlier selected rows that are still present, plus revived
            // rows that were selected when they left, with no duplicates.
            _checkSelection = kept.Where(present.Contains).Concat(revived.Where(present.Contains)).Distinct().ToList();
            CheckSelectionKept?.Invoke(_checkSelection);
            // Both counts use distinct issue names of rows still present: every returned row for
            // the list, and only the revived selected rows for the count.
            var returned = back.Where(present.Contains).Select(r => r.Issue.Name).Distinct().ToList();
            var revivedCount = revived.Where(present.Contains).Select(r => r.Issue.Name).Distinct().Count();
            return ReturnNotes.IssueRooms(returned, revivedCount);
        }

        /// <summary>
        /// Возвращает снятую прежде строку, если её замечание появилось снова.
        /// </summary>
        private CheckIssueRow ReviveIssueRow(CheckIssue issue, List<CheckIssueRow> selected, List<CheckIssueRow> back)
        {
            GoneRow<CheckIssueRow> gone;
            // Returns null when the gone store is empty, holds nothing under this key, or holds an
            // entry with no row; the caller then creates a new row.
            if (_checkGone.Count == 0 || !_checkGone.TryTake(IssueKey(issue), out gone) || gone == null || gone.Row == null) return null;
            RefreshIssueRow(gone.Row, issue);
            back.Add(gone.Row);
            // A revived row is added to the selection list only if it was selected when it left.
            if (gone.Selected) selected.Add(gone.Row);
            return gone.Row;
        }

        private static string IssueKey(CheckIssue issue)
        {
            // ID conflicts span several rooms, so they are keyed by kind number and apartment key;
            // every other issue is keyed by kind number and element id text. Example: a kind whose
            // number is 2 on element 12345 gives "2|12345".
            return issue.Kind == IssueKind.IdConflict
                ? ((int)issue.Kind).ToString(CultureInfo.InvariantCulture) + "|" + issue.Key
                : ((int)issue.Kind).ToString(CultureInfo.InvariantCulture) + "|" + issue.Id.Text();
        }

        private void RefreshIssueRow(CheckIssueRow row, CheckIssue issue)
        {
            // Nothing is done when the row already holds this very issue instance. Otherwise a
            // fresh row is built and copied into the existing one, so the row object, and with it
            // the selection, is kept.
            if (row == null || issue == null || ReferenceEquals(row.Issue, issue)) return;
            row.Refresh(NewIssueRow(issue));
        }

        /// <summary>
        /// Что сверять со срезом проверенного списка.
        /// </summary>
        private string CheckSignature()
        {
            // Joins the purpose lists, the substring fallback flag, the purpose, id and level
            // count parameter names, and each matrix row's name and purpose, one per line. Any
            // change in these makes the text differ from the one stored by RunCheck.
            var sb = new StringBuilder();
            sb.Append(Settings.ApartmentPurposes).Append('\n').Append(Settings.AllowedPurposes).Append('\n')
                .Append(Settings.MatrixSubstringFallback ? '1' : '0').Append('\n')
                .Append(Settings.ParamName("purpose")).Append('\n').Append(Settings.ParamName("id")).Append('\n')
                .Append(Settings.ParamName("levelCount")).Append('\n');
            if (_activeSource != null)
            {
                foreach (var row in _activeSource.Matrix)
                    if (row != null) sb.Append(row.Name).Append('\t').Append(row.Purpose).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Phase changes matter only for partial scans and only when the checked area has a filter.
        /// </summary>
        private bool CheckPhases(WatchScan scan) { return !scan.Whole && _checkArea != null && _checkArea.Filter != null && scan.Touches(new[] { BuiltInCategory.OST_Phases }); }

        /// <summary>
        /// An ID conflict contributes all of its room ids and any other issue its single id; null
        /// ids are dropped.
        /// </summary>
        private IEnumerable<ElementId> IssueRoomIds()
        {
            return Issues.SelectMany(r => r.Issue.Kind != IssueKind.IdConflict
                    ? new List<ElementId> { r.Issue.Id }
                    : r.Issue.RoomIds)
                .Where(id => id != null);
        }

        /// <summary>
        /// Изменения модели, от которых зависит список проверки.
        /// </summary>
        private bool CheckMatter(WatchScan scan) => _checked && (scan.RoomsTouched || scan.LevelsTouched || CheckPhases(scan)
            || scan.DeletedAny(IssueRoomIds()));
    }

}
