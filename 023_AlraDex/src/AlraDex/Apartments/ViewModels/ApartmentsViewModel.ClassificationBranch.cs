/*
 * Runs the classification page of the apartments view model. It edits rule tables, which hold
 * rows, which hold conditions, and the edits go to both the model lists and the bound collections
 * Tables and Rows. It turns the loaded entries into a plan and an issue list, and keeps the user's
 * chosen plan row across recalculations. Classify reloads and then calls ClassifyFromEntries,
 * which merges fresh rows into the existing collections by RowKey and lets MergeClassifyPlan
 * restore the selection. The helpers for multi-level apartments and split results run model edits
 * under a telemetry scope and report what happened.
 */
using Apartments.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;
using AlraDex.Apartments.Services;
using AlraDex.Apartments.Views;
using AlraDex.Core;
using AlraDex.Core.Telemetry;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;

namespace AlraDex.Apartments.ViewModels
{
    public partial class ApartmentsViewModel
    {
        // Номера помещений выделенной квартиры, пропавшей из плана при пересчёте.
        HashSet<long> _classifyLostRooms;
        /// <summary>
        /// Set only while MergeClassifyPlan runs, so that selection changes made by the merge
        /// itself do not count as a user choice.
        /// </summary>
        bool _classifySyncing;

        public ClassifyPlanRow SelectedClassifyPlan
        {
            get => _selectedClassifyPlan;
            set
            {
                // Only assignments made outside a merge reach Forget. The merge's own reselection
                // leaves what _classifyChoice holds intact, and the next merge still depends on
                // that state.
                if (!_classifySyncing) _classifyChoice.Forget();
                _selectedClassifyPlan = value;
                Notify("SelectedClassifyPlan");
            }
        }

        void SelectClassifyPlanByKey(string key)
        {
            // Takes the first row whose apartment Key matches under a current-culture comparison.
            // With no match the current selection stays. The assignment goes through the setter,
            // so it counts as a user choice unless a merge is running.
            var hit = ClassifyPlan.FirstOrDefault(row =>
                string.Equals(row.Key, key, StringComparison.CurrentCulture));
            if (hit != null) SelectedClassifyPlan = hit;
        }

        /// <summary>
        /// ClassifyFromEntries raises the notice for this property after it replaces the problem
        /// list, because changes to the collection do not notify it.
        /// </summary>
        public bool HasClassifyProblems => ClassifyProblems.Count > 0;

        public ClassificationRowViewModel SelectedClassifyRow
        {
            get => _selectedClassifyRow;
            set
            {
                _selectedClassifyRow = value;
                Notify("SelectedClassifyRow");
            }
        }

        public event Action<ClassificationRowViewModel> ClassifyRowAdded;
        public event Action<ClassificationRowViewModel, ConditionViewModel> ClassifyCellRequested;
        public event Action ClassifyTargetRequested;

        // ---------------- Commands ----------------

        public ICommand AddTableCommand { get; private set; }
        public ICommand RemoveTableCommand { get; private set; }
        public ICommand RenameTableCommand { get; private set; }
        public ICommand CheckAllTablesCommand { get; private set; }
        public ICommand UncheckAllTablesCommand { get; private set; }
        public ICommand DeleteAllTablesCommand { get; private set; }
        public ICommand AddRowCommand { get; private set; }
        public ICommand RemoveRowCommand { get; private set; }
        public ICommand RemoveSelectedRowsCommand { get; private set; }
        public ICommand DuplicateRowCommand { get; private set; }
        public ICommand MoveRowUpCommand { get; private set; }
        public ICommand MoveRowDownCommand { get; private set; }
        public ICommand AddConditionCommand { get; private set; }
        public ICommand RemoveConditionCommand { get; private set; }
        public ICommand ClassifyCommand { get; private set; }
        public ICommand ApplyClassifyCommand { get; private set; }
        public ICommand OpenClassifyLogCommand { get; private set; }
        public ICommand ShowClassifyRowCommand { get; private set; }
        public ICommand ClassifyAddRowCommand { get; private set; }
        public ICommand ShowClassifyIssueCommand { get; private set; }
        public ICommand ClassifyOpenTableCommand { get; private set; }
        public ICommand ClassifyEnableTablesCommand { get; private set; }
        public ICommand ClassifyNewTableCommand { get; private set; }
        public ICommand ClassifySplitCommand { get; private set; }
        public ICommand ClassifyMultiLevelCommand { get; private set; }

        /// <summary>
        /// Builds the page's commands. The second lambda is the can-execute test: applying needs a
        /// non-empty plan, and table commands need a selected table or at least one table. Row
        /// commands receive the clicked row as their parameter.
        /// </summary>
        void InitClassifyCommands()
        {
            ShowClassifyRowCommand = new RelayCommand(p => ShowClassifyRow(p as ClassifyPlanRow));
            ShowClassifyIssueCommand = new RelayCommand(p => ShowClassifyIssue(p as ClassifyIssueRow));
            ClassifyEnableTablesCommand = new RelayCommand(_ => ClassifyEnableTables());
            ClassifyNewTableCommand = new RelayCommand(_ => ClassifyNewTable());
            ClassifySplitCommand = new RelayCommand(p => ClassifySplit(p as ClassifyIssueRow));
            ClassifyMultiLevelCommand = new RelayCommand(p => ClassifyMultiLevel(p as ClassifyIssueRow));
            ClassifyCommand = new RelayCommand(_ => Classify());
            ApplyClassifyCommand = new RelayCommand(_ => ApplyClassify(), _ => ClassifyPlan.Count > 0);
            ClassifyAddRowCommand = new UiCommand(p => ClassifyAddRow(p as ClassifyPlanRow));
            ClassifyOpenTableCommand = new UiCommand(p => ClassifyOpenTable(p as ClassifyIssueRow));
            AddTableCommand = new UiCommand(_ => AddTable());
            RemoveTableCommand = new UiCommand(_ => RemoveTable(), _ => SelectedTable != null);
            RenameTableCommand = new UiCommand(_ => RenameTable(), _ => SelectedTable != null);
            CheckAllTablesCommand = new UiCommand(_ => SetAllTables(true), _ => Tables.Count > 0);
            UncheckAllTablesCommand = new UiCommand(_ => SetAllTables(false), _ => Tables.Count > 0);
            DeleteAllTablesCommand = new UiCommand(_ => DeleteAllTables(), _ => Tables.Count > 0);
            AddRowCommand = new UiCommand(_ => AddRow(), _ => SelectedTable != null);
            RemoveRowCommand = new UiCommand(p => RemoveRow(p as ClassificationRowViewModel));
            // The parameter here is the grid's list of selected items. It is filtered twice, once
            // to run the command and once to decide whether the command is enabled.
            RemoveSelectedRowsCommand = new UiCommand(p => RemoveRows(SelectedClassifyRows(p)),
                p => SelectedTable != null && SelectedClassifyRows(p).Count > 0);
            DuplicateRowCommand = new UiCommand(p => DuplicateRow(p as ClassificationRowViewModel));
            MoveRowUpCommand = new UiCommand(p => MoveRow(p as ClassificationRowViewModel, -1));
            MoveRowDownCommand = new UiCommand(p => MoveRow(p as ClassificationRowViewModel, 1));
            // The null-conditional call does nothing when the parameter is not a row view model.
            AddConditionCommand = new UiCommand(p => (p as ClassificationRowViewModel)?.AddCondition());
            RemoveConditionCommand = new UiCommand(p => RemoveCondition(p as ConditionViewModel));
            OpenClassifyLogCommand = new UiCommand(_ => OpenClassifyLog(), _ => ClassifyProblems.Count > 0);
        }

        /// <summary>
        /// The Tables list receives the active source's own table objects. Selecting the first
        /// table also fills Rows; with no tables the selection becomes null and Rows ends up empty.
        /// </summary>
        void LoadClassifyTables()
        {
            Tables.Clear();
            foreach (var t in _activeSource.Tables) Tables.Add(t);
            SelectedTable = Tables.FirstOrDefault();
        }

        /// <summary>
        /// Replaces the source's list with a new list of the same table objects. Later additions to
        /// or removals from Tables reach the source only after another save, but edits inside a
        /// table are already shared.
        /// </summary>
        void SaveClassifyTables() => _activeSource.Tables = Tables.ToList();

        /// <summary>
        /// Every assignment discards the old row view models and wraps each model row of the new
        /// table afresh. TableTarget and SelectedTableEnabled are notified because both read this
        /// table.
        /// </summary>
        public ClassificationTable SelectedTable
        {
            get => _selectedTable;
            set
            {
                _selectedTable = value;
                Rows.Clear();
                if (value != null)
                    foreach (var r in value.Rows) Rows.Add(new ClassificationRowViewModel(r));
                Notify("SelectedTable");
                Notify("TableTarget");
                Notify("SelectedTableEnabled");
            }
        }

        public string TableTarget
        {
            // With no table selected, this reads as empty and writes are dropped. The notice still
            // fires, so a binding re-reads the empty value.
            get => _selectedTable == null ? string.Empty : _selectedTable.TargetParameter;
            set
            {
                if (_selectedTable != null) _selectedTable.TargetParameter = value;
                Notify("TableTarget");
            }
        }

        public bool SelectedTableEnabled
        {
            get => SelectedTable != null && SelectedTable.Enabled;
            set
            {
                if (SelectedTable == null) return;
                SelectedTable.Enabled = value;
                Notify("SelectedTableEnabled");
            }
        }

        /// <summary>
        /// The value is kept in Settings, not per table, so it covers every table.
        /// </summary>
        public bool ClassifyAnyPurpose
        {
            get => Settings.ClassifyAnyPurpose;
            set
            {
                Settings.ClassifyAnyPurpose = value;
                Notify("ClassifyAnyPurpose");
            }
        }

        /// <summary>
        /// A null, empty or whitespace answer from the prompt adds nothing. The new table has no
        /// rows, and selecting it empties Rows.
        /// </summary>
        void AddTable()
        {
            var name = NameInput.Ask(OwnerWindow, "Имя таблицы", "Таблица", "AlraDex");
            if (string.IsNullOrWhiteSpace(name)) return;
            var t = new ClassificationTable { Name = name };
            Tables.Add(t);
            SelectedTable = t;
        }

        /// <summary>
        /// After the removal the selection falls back to the first remaining table, or to null when
        /// none is left.
        /// </summary>
        void RemoveTable()
        {
            if (SelectedTable == null) return;
            if (!TelretiaDialog.Confirm(OwnerWindow, "Удалить таблицу «" + SelectedTable.Name + "»?", "AlraDex: Квартирография"))
                return;
            Tables.Remove(SelectedTable);
            SelectedTable = Tables.FirstOrDefault();
        }

        void RenameTable()
        {
            if (SelectedTable == null) return;
            var name = NameInput.Ask(OwnerWindow, "Новое имя таблицы", SelectedTable.Name, "AlraDex");
            if (string.IsNullOrWhiteSpace(name)) return;
            var t = SelectedTable;
            t.Name = name;
            // таблица встаёт на то же место, чтобы список показал новое имя
            var idx = Tables.IndexOf(t);
            if (idx >= 0) { Tables.RemoveAt(idx); Tables.Insert(idx, t); }
            // Reassigning after the remove and insert selects the same table again and rebuilds
            // Rows from it.
            SelectedTable = t;
        }

        /// <summary>
        /// Only the selected table's flag has a view-model property, so only that property is
        /// notified.
        /// </summary>
        void SetAllTables(bool enabled)
        {
            foreach (var t in Tables) t.Enabled = enabled;
            Notify("SelectedTableEnabled");
        }

        /// <summary>
        /// Setting SelectedTable to null after clearing the list empties Rows as well.
        /// </summary>
        void DeleteAllTables()
        {
            if (Tables.Count == 0) return;
            if (!TelretiaDialog.Confirm(OwnerWindow,
                "Все таблицы условий удалятся безвозвратно. Продолжить?", "AlraDex: Квартирография")) return;
            Tables.Clear();
            SelectedTable = null;
        }

        /// <summary>
        /// The new row is appended to both lists at once. This keeps Rows in the same order as
        /// SelectedTable.Rows, which DuplicateRow and MoveRow rely on.
        /// </summary>
        void AddRow()
        {
            if (SelectedTable == null) return;
            var r = new ClassificationRow();
            SelectedTable.Rows.Add(r);
            Rows.Add(new ClassificationRowViewModel(r));
        }

        void RemoveRow(ClassificationRowViewModel row)
        {
            // A null row or no selected table is ignored. The model row and its view model are
            // removed as a pair.
            if (row == null || SelectedTable == null) return;
            SelectedTable.Rows.Remove(row.Model);
            Rows.Remove(row);
        }

        // Выбранные строки в порядке их таблицы, а не выделения.
        List<ClassificationRowViewModel> SelectedClassifyRows(object parameter)
        {
            // Anything that is not a list, and an empty list, gives an empty result, and items
            // that are not row view models are dropped. Filtering Rows yields table order:
            // selecting row 3 and then row 1 returns 1, 3.
            var selected = parameter as System.Collections.IList;
            if (selected == null || selected.Count == 0) return new List<ClassificationRowViewModel>();
            var chosen = new HashSet<ClassificationRowViewModel>(selected.OfType<ClassificationRowViewModel>());
            return Rows.Where(chosen.Contains).ToList();
        }

        void RemoveRows(IList<ClassificationRowViewModel> rows)
        {
            // The loop runs over the caller's list, not over Rows, so removing items from Rows
            // inside it is allowed. A declined confirmation removes nothing, and the count in both
            // messages is the number of rows passed in.
            if (SelectedTable == null || rows == null || rows.Count == 0) return;
            if (!TelretiaDialog.Confirm(OwnerWindow,
                "Удалить выбранные строки таблицы «" + SelectedTable.Name + "»: " + rows.Count + "?",
                "AlraDex: Квартирография")) return;
            foreach (var row in rows)
            {
                SelectedTable.Rows.Remove(row.Model);
                Rows.Remove(row);
            }
            Say("Удалено строк: " + rows.Count);
        }

        /// <summary>
        /// The clone goes right after the original. The index comes from the model list and is
        /// reused for Rows, which holds because both lists share one order. For a row at index 2,
        /// the copy lands at 3 and the later rows shift down by one.
        /// </summary>
        void DuplicateRow(ClassificationRowViewModel row)
        {
            if (row == null || SelectedTable == null) return;
            var index = SelectedTable.Rows.IndexOf(row.Model);
            if (index < 0) return;
            var copy = row.Model.Clone();
            SelectedTable.Rows.Insert(index + 1, copy);
            Rows.Insert(index + 1, new ClassificationRowViewModel(copy));
        }

        /// <summary>
        /// The commands pass a delta of -1 or 1. Moving the first row up gives target -1 and moving
        /// the last row down gives target Count, and both are ignored. Rows uses Move, so the grid
        /// keeps the same view model: for a row at 2 with delta 1, the model list removes at 2 and
        /// inserts at 3.
        /// </summary>
        void MoveRow(ClassificationRowViewModel row, int delta)
        {
            if (row == null || SelectedTable == null) return;
            var index = SelectedTable.Rows.IndexOf(row.Model);
            if (index < 0) return;
            var target = index + delta;
            if (target < 0 || target >= SelectedTable.Rows.Count) return;
            SelectedTable.Rows.RemoveAt(index);
            SelectedTable.Rows.Insert(target, row.Model);
            var ui = Rows.IndexOf(row);
            if (ui >= 0) Rows.Move(ui, ui + delta);
        }

        void RemoveCondition(ConditionViewModel condition)
        {
            // Rows are searched in order and the condition is removed only from the first row that
            // holds it. A condition found in no row is ignored.
            if (condition == null) return;
            foreach (var r in Rows)
            {
                if (r.Conditions.Contains(condition))
                {
                    r.RemoveCondition(condition);
                    return;
                }
            }
        }

        /// <summary>
        /// The value is kept in Settings and passed to ClassifyService.Plan on each recalculation.
        /// </summary>
        public bool ClassifyLocked
        {
            get => Settings.ClassifyLocked;
            set
            {
                Settings.ClassifyLocked = value;
                Notify("ClassifyLocked");
            }
        }

        /// <summary>Страница классификации уже что-то показывает: план или ошибки.</summary>
        bool ClassifyShown => ClassifyPlan.Count > 0 || ClassifyProblems.Count > 0;

        void Classify()
        {
            // The flag is up only during Reload, so a ClassifyOutdated call made meanwhile returns
            // early. If Reload throws, finally still resets the flag, and the classification step
            // is skipped.
            _classifying = true;
            try { Reload(); } finally { _classifying = false; }
            ClassifyFromEntries(announce: true);
        }

        /// <summary>
        /// Rebuilds the issues and the plan and merges both into the shown collections. When
        /// announce is false it returns MergeClassifyPlan's note about a lost or returned
        /// selection, for the caller to show. When announce is true it reports counts instead and
        /// returns null.
        /// </summary>
        string ClassifyFromEntries(bool announce)
        {
            // The stale mark is cleared first, because this recalculation brings the page up to
            // date.
            _classifyStale = false;
            SyncSource();
            var issues = new List<ClassifyIssueRow>();
            var hasTables = Tables.Count > 0;
            // Conflict keys are sorted under the current culture so the issue rows come in a
            // stable order. Rooms are looked up only when there is a document and at least one
            // key. Otherwise the empty dictionary makes every conflict take levels = false.
            var conflicts = ConflictKeys.OrderBy(x => x, StringComparer.CurrentCulture).ToList();
            var roomsByConflict = conflicts.Count > 0 && _doc != null ? RoomsOfKeys(conflicts)
                : new Dictionary<string, List<Autodesk.Revit.DB.Architecture.Room>>(StringComparer.CurrentCulture);
            foreach (var c in conflicts)
            {
                // True only when rooms for the key were found and QuickFix.LevelsOnly accepts
                // them. The value chooses both the conflict text and the offered quick fixes.
                var levels = roomsByConflict.TryGetValue(c, out var rs) && QuickFix.LevelsOnly(rs, Settings);
                var issue = new ClassifyIssue(ClassifyIssueKind.Conflict,
                    QuickFixRules.ClassifyConflictText(c, levels), null, 0, c, null);
                issues.Add(new ClassifyIssueRow(issue,
                    QuickFixRules.ForClassifyIssue(issue.Kind, levels, hasTables)));
            }

            var planIssues = new List<ClassifyIssue>();
            var planList = ClassifyService.Plan(_doc, _entries, _activeSource, Settings, ClassifyLocked, planIssues);
            // Issues reported by the planner always get levels = false, so the multi-level option
            // depends only on the conflict check above.
            foreach (var issue in planIssues)
                issues.Add(new ClassifyIssueRow(issue, QuickFixRules.ForClassifyIssue(issue.Kind, false, hasTables)));

            // Both merges key old and new rows by RowKey and pass each matched pair to Update. The
            // plan is merged before the issues.
            var noted = MergeClassifyPlan(planList.Select(p => new ClassifyPlanRow(p)).ToList());
            var listed = RowSync.Merge(ClassifyProblems, issues, r => r.RowKey, r => r.RowKey, r => r, (row, next) => row.Update(next));
            RowSync.Apply(ClassifyProblems, listed);
            Notify("HasClassifyProblems");
            if (!announce) return noted;
            // There are three outcomes: the plan is empty, no row matched, or the count of matched
            // rows is shown. The toast counts every issue, conflicts included.
            if (ClassifyPlan.Count == 0) Say("Квартир для классификации нет");
            else if (ClassifyPlan.All(p => !p.Plan.Matched)) Say("Ни одно условие не совпало");
            else Say("Совпадений: " + ClassifyPlan.Count(p => p.Plan.Matched));
            if (issues.Count > 0) Toast("Ошибок: " + issues.Count);
            return null;
        }

        string MergeClassifyPlan(List<ClassifyPlanRow> fresh)
        {
            // Takes a snapshot before the merge: the selected row's RowKey, its apartment Key, its
            // room numbers, and whether a lost selection was already held. Resolved keeps the
            // apartment keys shown before this merge, so a returning apartment can be told apart
            // from one that never left.
            var previous = _selectedClassifyPlan;
            var selectedRow = previous?.RowKey;
            var selectedKey = previous?.Key;
            var lost = previous != null ? RoomNumbers(previous.Plan.Apartment) : null;
            var hadLost = _classifyChoice.HasLost;
            var resolved = new HashSet<string>(ClassifyPlan.Select(r => r.Key), StringComparer.CurrentCulture);
            // This keeps the setter from calling Forget while the selection is restored below.
            // Finally lowers the flag on every return path.
            _classifySyncing = true;
            try
            {
                var merged = RowSync.Merge(ClassifyPlan, fresh, r => r.RowKey, r => r.RowKey, r => r,
                    (row, next) => row.Update(next));
                RowSync.Apply(ClassifyPlan, merged);
                switch (_classifyChoice.Next(previous != null, selectedRow,
                    ClassifyPlan.Select(r => r.RowKey),
                    out var rowKey))
                {
                    // The matching row is assigned only when a different object is selected, so an
                    // unchanged selection raises no notice.
                    case ChoiceStep.Kept:
                        var keptRow = ClassifyPlanRowOf(rowKey);
                        if (keptRow != null && !ReferenceEquals(_selectedClassifyPlan, keptRow))
                            SelectedClassifyPlan = keptRow;
                        return null;
                    // The returned row is selected only when no rooms were recorded or it shares a
                    // room number with them. A row with the same key but other rooms is therefore
                    // not taken for the old apartment. A note comes only if its Key was absent
                    // before this merge, and the recorded rooms are cleared either way.
                    case ChoiceStep.Returned:
                        var only = ClassifyPlanRowOf(rowKey);
                        string gone = null;
                        if (only != null && (_classifyLostRooms == null || RoomNumbers(only.Plan.Apartment).Overlaps(_classifyLostRooms)))
                        {
                            SelectedClassifyPlan = only;
                            if (!resolved.Contains(only.Key)) gone = ReturnNotes.ClassifyApartment(only.Key);
                        }
                        _classifyLostRooms = null;
                        return gone;
                    case ChoiceStep.Replaced:
                        // Rooms are recorded only on the first loss. Across a chain of
                        // recalculations, the comparison then stays with the apartment that was
                        // selected first.
                        if (!hadLost) _classifyLostRooms = lost;
                        // The first fallback is the same apartment Key under a different RowKey.
                        // If none exists, the selection is cleared, and a message is returned only
                        // when the lost row had a Key.
                        var hit = string.IsNullOrEmpty(selectedKey) ? null
                            : ClassifyPlan.FirstOrDefault(r => string.Equals(r.Key, selectedKey, StringComparison.CurrentCulture));
                        if (hit != null) { SelectedClassifyPlan = hit; return null; }
                        if (_selectedClassifyPlan != null) SelectedClassifyPlan = null;
                        return string.IsNullOrEmpty(selectedKey) ? null
                            : "Квартиры с ID «" + selectedKey + "» больше нет в итоге классификации: её помещения удалены или получили другой ID";
                    default:
                        return null;
                }
            }
            finally { _classifySyncing = false; }
        }

        /// <summary>
        /// A null key gives null without searching, and matching is by RowKey, not by apartment
        /// Key.
        /// </summary>
        ClassifyPlanRow ClassifyPlanRowOf(string rowKey) => rowKey == null ? null
            : ClassifyPlan.FirstOrDefault(r => string.Equals(r.RowKey, rowKey, StringComparison.CurrentCulture));

        /// <summary>
        /// Asks for a refresh only when the page shows something and the scan touches apartments or
        /// parameters.
        /// </summary>
        bool ClassifyMatter(WatchScan scan) => ClassifyShown && (ApartmentsMatter(scan) || ParamsMatter(scan));

        // Исходник поменялся: страница на виду пересчитывается сразу, скрытая помечается устаревшей.
        void ClassifyOutdated()
        {
            // An empty page has nothing to refresh, and there is no recalculation while Classify
            // is reloading.
            if (!ClassifyShown || _classifying) return;
            // The note returned here is discarded. Otherwise the stale mark waits for a later
            // ClassifyFromEntries to clear it.
            if (Show8) ClassifyFromEntries(announce: false);
            else _classifyStale = true;
        }

        /// <summary>
        /// The optional tell wraps the status text. A result with no conflict gives only a status
        /// line and no toast. Failures show in a dialog, capped at the first ten, before the status
        /// and the toast.
        /// </summary>
        void SaySplit(SplitResult result, string key, Func<string, string> tell = null)
        {
            if (result == null) return;
            if (result.NoConflict)
            {
                var nothing = "У ID «" + key + "» разводить нечего: разных квартир с этим ID в модели уже нет";
                Say(tell != null ? tell(nothing) : nothing);
                return;
            }
            var text = "Разведено: новый ID получили квартир " + result.Apartments + ", помещений " + result.Rooms;
            if (result.Failures.Count > 0)
                TelretiaDialog.Message(OwnerWindow, text + "." + Environment.NewLine + Environment.NewLine
                    + string.Join(Environment.NewLine, result.Failures.Take(10)), "AlraDex: Квартирография");
            Say(tell != null ? tell(text) : text);
            Toast("Разведено квартир: " + result.Apartments);
        }

        /// <summary>
        /// Returns null when there is no document, the key is blank, no rooms carry the key, the
        /// lock prompt is declined, the edit throws, or the outcome counts as failed. Only a result
        /// that passed those checks reaches the caller.
        /// </summary>
        EditResult MultiLevelKey(string key)
        {
            if (_doc == null || string.IsNullOrWhiteSpace(key)) return null;
            var rooms = QuickFix.RoomsWithKey(_doc, key, Settings);
            if (rooms.Count == 0)
            {
                TelretiaDialog.Message(OwnerWindow, "Помещений с ID «" + key + "» в модели больше нет. Обновите список.", "AlraDex: Квартирография");
                return null;
            }
            if (QuickFix.AnyLocked(rooms, Settings) && !TelretiaDialog.Confirm(OwnerWindow,
                "Квартира с ID «" + key + "» заблокирована. Всё равно записать её одной квартирой на нескольких уровнях и пересчитать?",
                "AlraDex: Квартирография"))
                return null;
            // The source is synced before the edit, as ClassifyFromEntries does before planning.
            SyncSource();
            using (var scope = Telemetry.Act("Apartments", "apartments.fix.multilevel", rooms.Count))
            {
                EditResult result;
                try
                {
                    // All rooms carrying the key form the single group passed in.
                    result = ApartmentEdits.MergeGroups(_doc, new List<IList<Room>> { rooms }, Settings, _activeSource);
                }
                catch (Exception ex)
                {
                    // The scope records the exception, and the user sees the explanation from
                    // RevitErrors.
                    scope.Fail(ex);
                    TelretiaDialog.Message(OwnerWindow, RevitErrors.Explain(ex), "AlraDex: Квартирография");
                    return null;
                }
                // Because && binds tighter than ||, this is a rollback, or zero apartments
                // together with failures. Zero apartments with no failures passes on as a result.
                if (result.RolledBack || result.Apartments == 0 && result.Failures.Count > 0)
                {
                    TelretiaDialog.Message(OwnerWindow, string.Join(Environment.NewLine, result.Failures.Take(10)), "AlraDex: Квартирография");
                    scope.Partial(0);
                    return null;
                }
                // Failures alongside a written result give a partial telemetry outcome with the
                // room count.
                if (result.Failures.Count > 0) scope.Partial(result.Rooms);
                else scope.Ok(result.Rooms);
                return result;
            }
        }

        /// <summary>
        /// The suffix is chosen in order: if anything was recalculated it says so; otherwise, if
        /// the list of rooms not recalculated is non-empty, it reports the failure; otherwise there
        /// is no suffix. Failures are shown capped at ten.
        /// </summary>
        void SayMultiLevel(EditResult result, string key, Func<string, string> tell = null)
        {
            if (result == null) return;
            var text = "Квартира с ID «" + key + "» записана одной на нескольких уровнях";
            if (result.Recalculated > 0) text += " и пересчитана";
            else if (result.NotRecalculated.Count > 0) text += ", пересчитать её не вышло";
            if (result.Failures.Count > 0)
                TelretiaDialog.Message(OwnerWindow, text + "." + Environment.NewLine + Environment.NewLine
                    + string.Join(Environment.NewLine, result.Failures.Take(10)), "AlraDex: Квартирография");
            Say(tell != null ? tell(text) : text);
            Toast("Одна квартира на уровнях");
        }
    }
}
