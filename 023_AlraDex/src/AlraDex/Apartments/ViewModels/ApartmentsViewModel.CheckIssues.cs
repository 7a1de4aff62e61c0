/*
 * Keeps the check tab's issue list in step with model edits and runs the quick fixes offered on
 * issue rows. On each scan, issues of rooms deleted in the model are parked in _checkGone and
 * removed first. The code then either recalculates the whole check, or only marks it stale while
 * the window is hidden, or recomputes issues just for changed rooms and apartment IDs and merges
 * them with the kept ones. Fix actions act on a row plus selected rows of the same family, then
 * reload, rerun the check and report the OperationResult.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using AlraDex.Apartments.Models;
using AlraDex.Apartments.Services;
using AlraDex.Core;
using AlraDex.Core.Telemetry;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;

namespace AlraDex.Apartments.ViewModels
{
    public partial class ApartmentsViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance, IFollowsRevit
    {
        /// <summary>
        /// Returns early when CheckMatter rejects the scan. Deletions are handled before the
        /// full-or-incremental decision, so a removed room's issues are gone whichever path
        /// follows. Any message produced is appended to scan.Notes.
        /// </summary>
        private void CheckModelChanged(WatchScan scan)
        {
            if (!CheckMatter(scan)) return;

            // Помещение удалили вручную: замечание снимается до пересчёта, чтобы его разовая запись
            // не дождалась полной проверки модели.
            // Прочитанная модель честно подтверждает, что помещения нет, так что помещение снимается
            // при любом размере пересчёта. Пересчитанная модель замечание у него уже не выдаст.
            var gone = Issues.Where(r => r.Issue.Kind != IssueKind.IdConflict && scan.IsDeleted(r.Issue.Id)).ToList();
            if (gone.Count > 0)
            {
                // Names are de-duplicated for the note: two gone rows with the same Name give one
                // name and the single-room wording, while three distinct names give "Помещений
                // удалено в модели: 3".
                var purposes = gone.Select(r => r.Issue.Name).Distinct().ToList();
                foreach (var r in gone)
                {
                    // Each row is stored under its IssueKey, together with whether it was selected
                    // and its room ids as numbers, before it leaves Issues.
                    _checkGone.Keep(IssueKey(r.Issue), new GoneRow<CheckIssueRow>(r, _checkSelection.Contains(r), r.RoomIds.Select(AlraDex.Core.Elements.ElementIds.Number)));
                    Issues.Remove(r);
                }
                // Selection is pruned so that it references no row that has left Issues.
                _checkSelection.RemoveAll(gone.Contains);
                NotifyIssues();
                scan.Notes.Add(purposes.Count == 1 ? "Помещение удалено в модели: " + purposes[0] : "Помещений удалено в модели: " + purposes.Count);
            }

            // CheckPhases runs before SyncSource, and a phase change alone forces a full
            // recalculation.
            var phases = CheckPhases(scan);
            SyncSource();

            // Any one condition forces the full path: a stale flag from a hidden window, a
            // whole-model or level-touching scan, a phase change, no apartment keys in the scan,
            // no check area yet, BookFits failing, or a settings signature that differs from the
            // one stored. A null scan.Apartments must go this way because UpdateIssues builds a
            // HashSet from it.
            var outdated = _checkStale || scan.Whole || scan.LevelsTouched || phases || scan.Apartments == null
                || _checkArea == null || !BookFits() ||
                !string.Equals(_checkSignature, CheckSignature(), StringComparison.Ordinal);
            var note = outdated ? CheckOutdated() : UpdateIssues(scan);
            if (note != null) scan.Notes.Add(note);
        }

        // Не та область: честный пересчёт в главном потоке, результат заменит любой снимок из
        // фонового обмена. В 3 окно скрыто, и пересчёт откладывается до его показа
        private string CheckOutdated()
        {
            // With the window hidden, _checkStale makes the next scan that passes CheckMatter take
            // the full path.
            if (Show3) return RunCheck(false, _checkArea);
            _checkStale = true;
            return null;
        }

        // Пересчёт только по изменённым помещениям и квартирам, остальные замечания остаются
        private string UpdateIssues(WatchScan scan)
        {
            // Rules and the design-option visibility filter are computed once and reused for every
            // changed room.
            var rules = CheckService.RulesOf(Settings, _activeSource);
            var visible = ApartmentScope.CurrentOption(_doc);
            var found = new List<CheckIssue>();
            foreach (var id in scan.Rooms)
            {
                Room room;
                // An id that Revit fails to resolve is skipped rather than aborting the update.
                try { room = _doc.GetElement(id) as Room; }
                catch { continue; }
                // Deleted or invalid rooms contribute nothing here. Whether a room is in the check
                // area is passed as a flag instead of filtering the room out.
                if (room != null && room.IsValidObject)
                    found.AddRange(CheckService.RoomIssues(_doc, room, rules, visible, InCheckArea(room, visible)));
            }

            // Conflict keys to recheck start with the scan's changed apartment keys. Any
            // IdConflict issue whose room changed or was deleted adds its own key, so a conflict
            // is re-evaluated even when its key did not appear in the scan.
            var keys = new HashSet<string>(scan.Apartments, StringComparer.CurrentCulture);
            foreach (var row in Issues)
            {
                if (row.Issue.Kind == IssueKind.IdConflict
                    && row.Issue.RoomIds.Any(i => scan.RoomChanged(i) || scan.IsDeleted(i)))
                    keys.Add(row.Issue.Key);
            }

            var keyRooms = new List<Room>();
            // A key's whole room set goes to conflict detection if at least one of its rooms is in
            // the check area. For example, a key with three rooms, one of them in the area, sends
            // all three.
            foreach (var rooms in RoomsOfKeys(keys).Values)
            {
                if (rooms.Any(r => InCheckArea(r, visible))) keyRooms.AddRange(rooms);
            }
            foreach (var conflict in ApartmentIndex.Conflicts(_doc, keyRooms, Settings))
                found.Add(CheckService.ConflictIssue(conflict));

            // An old issue is dropped when it will be recomputed: room issues of changed rooms,
            // every Redundant issue (recomputed in full below), and conflicts whose key is being
            // rechecked.
            var kept = Issues.Select(r => r.Issue).Where(i =>
                !(CheckService.AboutRoom(i.Kind) && scan.RoomChanged(i.Id))
                && i.Kind != IssueKind.Redundant
                && (i.Kind != IssueKind.IdConflict || !keys.Contains(i.Key)));

            var merged = new List<CheckIssue>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // De-duplication is by IssueKey with the first occurrence kept, so a kept issue wins
            // over a found or redundant issue with the same key.
            foreach (var issue in kept.Concat(found).Concat(CheckService.Redundant(_doc, visible)))
            {
                if (seen.Add(IssueKey(issue))) merged.Add(issue);
            }
            // Fix choice lists are re-synced from the active source before the ordered list is
            // merged into Issues. MergeIssues' text becomes the scan note.
            RefreshFixChoices();
            var note = MergeIssues(CheckService.Ordered(merged));
            NotifyIssues();
            return note;
        }

        private bool InCheckArea(Room room, Func<Autodesk.Revit.DB.Element, bool> visible)
        {
            // A null room or a missing check area counts as outside.
            if (room == null || _checkArea == null) return false;
            try
            {
                // Unplaced rooms (no Location) and zero-area rooms are outside. A null visibility
                // filter means no option filtering. Any exception while reading the room also
                // counts as outside.
                return room.Location != null && room.Area > 0
                    && (visible == null || visible(room)) && _checkArea.Holds(room) && _checkArea.Passes(room);
            }
            catch { return false; }
        }

        // Создаёт строку замечания.
        private CheckIssueRow NewIssueRow(CheckIssue issue)
        {
            // forName holds a purpose suggested from the matrix, and stays empty when none is
            // found. lvlOnly is set only for ID conflicts.
            var forName = string.Empty;
            var lvlOnly = false;

            switch (issue.Kind)
            {
                case IssueKind.IdConflict:
                    lvlOnly = QuickFix.LevelsOnly(RoomsById(issue.RoomIds), Settings);
                    break;
                case IssueKind.PurposeEmpty:
                case IssueKind.PurposeUnknown:
                    // Назначение подбирается по имени помещения из матрицы
                    MatrixRow matching = MatrixMatch.FindForPurposeFill(_activeSource, issue.RoomName);
                    if (matching != null) forName = QuickFixRules.Clean(matching.Purpose);
                    break;
            }

            // The quick-fix kind depends on the issue kind, on lvlOnly and on whether a matrix
            // suggestion exists.
            var kind = QuickFixRules.ForCheck(issue.Kind, lvlOnly, forName.Length > 0);

            // NoName issues offer room-name choices. Every other kind gets purpose choices.
            var choices = issue.Kind == IssueKind.NoName
                ? CheckNameChoices : CheckPurposeChoices;

            var row = new CheckIssueRow(issue, kind,
                QuickFixRules.StartText(issue.Kind, issue.Purpose, forName), forName, choices);

            if (issue.Kind == IssueKind.IdConflict)
            {
                // Only ID conflicts carry advice, and its wording depends on lvlOnly.
                row.Advice = QuickFixRules.ConflictAdvice(lvlOnly);
            }

            return row;
        }

        // Свежий снимок матрицы и правило достаёт из выбранного источника
        private void RefreshFixChoices()
        {
            // With no active source, the choices come from settings only. Null matrix rows are
            // filtered out in both lists.
            var rows = _activeSource != null ? _activeSource.Matrix : new List<MatrixRow>();
            AlraDex.Core.Watch.NameList.Sync(CheckPurposeChoices, QuickFixRules.PurposeChoices(
                Settings.Purposes, ApartmentsSettings.SplitList(Settings.AllowedPurposes),
                rows.Where(m => m != null).Select(m => m.Purpose)));
            AlraDex.Core.Watch.NameList.Sync(CheckNameChoices, QuickFixRules.NameChoices(rows
                .Where(m => m != null).Select(m => m.Name)));
        }

        private void NotifyIssues()
        {
            // Raises change notifications for the three issue-summary properties bound to the
            // check tab.
            Notify("IssuesText"); Notify("NoIssues"); Notify("IssuesEmptyText");
        }

        // Выделить связку в модели: по одному помещению сразу, по нескольким через вид
        private void ShowIssue(CheckIssueRow row)
        {
            if (row == null) return;
            // Zero or one id goes to Show with FirstOrDefault, which passes null for an empty
            // list. Two or more ids are selected together through ShowIds.
            var ids = row.RoomIds.ToList();
            if (ids.Count <= 1)
                Show(ids.FirstOrDefault());
            else
                ShowIds(ids, "Показано помещений: " + ids.Count);
        }

        private void ShowAllOnView()
        {
            // Does nothing on an empty list. Otherwise every issue's rooms go to ShowOnView, which
            // de-duplicates them.
            if (Issues.Count == 0) return;
            ShowOnView(Issues.SelectMany(i => i.RoomIds));
        }

        // Выделить помещения замечаний, но только те, что лежат на уровне текущего плана:
        // проверка заводит помещения всего файла, а вид не один.
        private void ShowOnView(IEnumerable<ElementId> roomIds)
        {
            if (_uidoc == null || _doc == null || roomIds == null) return;
            var plan = _uidoc.ActiveView as ViewPlan;
            Level active = null;
            // The active view must be a plan with a generating level. An exception while reading
            // it is treated as no level.
            try { active = plan != null ? plan.GenLevel : null; } catch { active = null; }
            if (active == null)
            {
                TelretiaDialog.Message(OwnerWindow, "На текущем виде нет уровня. Откройте план этажа и повторите.",
                    "AlraDex: Квартирография");
                return;
            }
            ElementId levelId = active.Id;
            // Nulls and duplicates are dropped, and only placed rooms on the plan's level are
            // kept. With issues on levels 1 and 2, a level 1 plan selects only the level 1 rooms.
            var ids = roomIds.Where(id => id != null).Distinct().Where(id =>
            {
                var rm = _doc.GetElement(id) as Room;
                return rm != null && rm.Location != null && ApartmentScope.LevelIdOf(rm) == levelId;
            }).ToList();
            if (ids.Count == 0)
            {
                Say("На текущем виде помещений с замечаниями нет");
                return;
            }
            ShowIds(ids, "Показано помещений с замечаниями: " + ids.Count);
        }

        private void ShowIds(IList<ElementId> ids, string done)
        {
            if (_uidoc == null || ids == null || ids.Count == 0) return;
            try
            {
                // The selection is set before ShowElements zooms to it. Revit errors are explained
                // in a dialog instead of propagating.
                _uidoc.Selection.SetElementIds(ids);
                _uidoc.ShowElements(ids);
                Say(done);
            }
            catch (Exception ex)
            {
                TelretiaDialog.Message(OwnerWindow, RevitErrors.Explain(ex), "AlraDex: Квартирография");
            }
        }

        // Удалить только неразмещённые (границы нет).
        private void DeleteIssues(IEnumerable<CheckIssueRow> rows)
        {
            // Only rows marked CanDelete that have a room id are considered, de-duplicated by id.
            // After deletion the whole check is rerun.
            var ids = (rows ?? Enumerable.Empty<CheckIssueRow>())
                .Where(i => i != null && i.CanDelete && i.Issue.Id != null)
                .Select(i => i.Issue.Id).Distinct().ToList();
            if (ids.Count == 0) return;
            if (!TelretiaDialog.Confirm(OwnerWindow,
                "Удалить неразмещённых помещений: " + ids.Count + "?", "AlraDex: Квартирография"))
                return;
            OperationResult result = CheckService.Delete(_doc, ids);
            Report(result, "Удалено");
            RunCheck();
        }

        // Одна запись тянет отмеченные замечания того же вида.
        private List<CheckIssueRow> CheckFamily(CheckIssueRow row)
        {
            // The clicked row comes first, then selected rows of the same family that are still in
            // Issues. If the clicked row is not selected and two selected rows share its family,
            // three rows result.
            var rows = new List<CheckIssueRow> { row };
            foreach (var other in _checkSelection)
            {
                // The reference check keeps the clicked row from being added twice when it is
                // itself selected.
                if (ReferenceEquals(other, row) || !Issues.Contains(other)) continue;
                if (QuickFixRules.SameFamily(other.Issue.Kind, row.Issue.Kind)) rows.Add(other);
            }
            return rows;
        }

        private void CheckWrite(CheckIssueRow row)
        {
            if (row == null || _doc == null || !row.CanWrite) return;
            // The cleaned fix text is written to the rooms of the whole family. Confirmation is
            // asked only when more than one room is affected.
            var value = QuickFixRules.Clean(row.FixText);
            var name = row.Issue.Kind == IssueKind.NoName;
            var rooms = RoomsById(CheckFamily(row).Select(r => r.Issue.Id));
            if (rooms.Count == 0) return;
            var what = name ? "имя" : "назначение";
            if (rooms.Count > 1 && !TelretiaDialog.Confirm(OwnerWindow,
                "Записать " + what + " «" + value + "» помещениям: " + rooms.Count + "?", "AlraDex: Квартирография"))
                return;
            // The telemetry scope records Fail and returns on an exception. Otherwise
            // AfterCheckFix records the outcome before the scope closes.
            using (var act = Telemetry.Act("Apartments", name ? "apartments.fix.name" : "apartments.fix.purpose", rooms.Count))
            {
                OperationResult result;
                try
                {
                    result = name
                        ? QuickFix.WriteName(_doc, rooms, value, Settings)
                        : QuickFix.WritePurpose(_doc, rooms, value, Settings);
                }
                catch (Exception ex) { act.Fail(ex); TelretiaDialog.Message(OwnerWindow, RevitErrors.Explain(ex), "AlraDex: Квартирография"); return; }
                AfterCheckFix(result, (name ? "Имя «" : "Назначение «") + value + "» записано помещениям: " + result.Rooms, act);
            }
        }

        private void CheckPurposeByMatrix(CheckIssueRow row)
        {
            if (row == null || _doc == null) return;
            var rooms = RoomsById(CheckFamily(row).Select(r => r.Issue.Id));
            if (rooms.Count == 0) return;
            if (rooms.Count > 1 && !TelretiaDialog.Confirm(OwnerWindow,
                "Записать назначение из матрицы помещениям: " + rooms.Count + "?", "AlraDex: Квартирография")) return;
            // The source is synced before filling so that the write uses the current matrix.
            SyncSource();
            using (var act = Telemetry.Act("Apartments", "apartments.fix.purpose-matrix", rooms.Count))
            {
                OperationResult result;
                int unknown;
                try
                {
                    result = PurposeFill.FillPurpose(_doc, rooms, Settings, _activeSource, out unknown);
                }
                catch (Exception ex) { act.Fail(ex); TelretiaDialog.Message(OwnerWindow, RevitErrors.Explain(ex), "AlraDex: Квартирография"); return; }
                var done = "Назначение из матрицы записано помещениям: " + result.Rooms;
                // unknown is reported only when positive, appended to the success text.
                if (unknown > 0) done += ". В матрице нет «ФН» для имён помещений: " + unknown;
                AfterCheckFix(result, done, act);
            }
        }

        private void CheckAddToMatrix(CheckIssueRow row)
        {
            if (row == null) return;
            // Each family row contributes its room name and purpose as a candidate matrix row.
            var pairs = CheckFamily(row).Select(r => new KeyValuePair<string, string>(r.Issue.RoomName, r.Issue.Purpose)).ToList();
            var added = AddToMatrix(pairs);
            if (_doc != null) RunCheck();
            // The matrix tab is searched for the added rows, or for the clicked row's room name
            // when nothing was added because the row already exists.
            OpenMatrix(added.Count > 0 ? QuickFixRules.SearchFor(added) : QuickFixRules.Clean(row.Issue.RoomName));
            SayMatrixAdded(added.Count);
        }

        private void CheckSplit(CheckIssueRow row)
        {
            if (row == null || _doc == null) return;
            // A null result means nothing was done or it failed, so neither reload nor recheck
            // happens. CheckSplit passes no calculation source.
            SplitResult result = SplitKey(row.Issue.Key, null);
            if (result == null) return;
            Reload();
            RunCheck();
            SaySplit(result, row.Issue.Key, null);
        }

        private void CheckMultiLevel(CheckIssueRow row)
        {
            if (row == null || _doc == null) return;
            // Same flow as CheckSplit: a null result skips the reload and the recheck.
            EditResult result = MultiLevelKey(row.Issue.Key);
            if (result == null) return;
            Reload();
            RunCheck();
            SayMultiLevel(result, row.Issue.Key, null);
        }

        private void CheckCreateParams()
        {
            if (_doc == null) return;
            CreateParameters();
            // If sections are locked after creating parameters, the method stops without switching
            // tabs or rerunning the check.
            if (SectionsLocked) return;
            SelectedTab = 3;
            // If the recheck still reports NoPurposeParameter, the user is sent to the parameters
            // tab instead of this issue.
            RunCheck();
            // Параметр есть в проекте, но не у помещений: нужное действие в разделе «Параметры»,
            // а не это замечание
            if (Issues.Any(i => i.Issue.Kind == IssueKind.NoPurposeParameter))
            {
                OpenParams();
                Say("Параметр назначения есть в проекте, но не у помещений. Свяжите назначение в списке параметров");
            }
        }

        private void AfterCheckFix(OperationResult result, string done, Telemetry.ActionScope act)
        {
            // A rolled-back write skips reload and recheck because the model is unchanged.
            // Telemetry logs a rollback as Partial(0), failures as Partial with the rooms written,
            // and a clean run as Ok.
            if (result == null) return;
            if (!result.RolledBack) { Reload(); RunCheck(); }
            SayFix(result, done);
            if (result.RolledBack) act.Partial(0);
            else if (result.Failures.Count > 0) act.Partial(result.Rooms);
            else act.Ok(result.Rooms);
        }

        private void SayFix(OperationResult result, string done, Func<string, string> tell = null)
        {
            if (result == null) return;
            // On rollback only the first ten failures are shown, with no status text or toast.
            if (result.RolledBack)
            {
                TelretiaDialog.Message(OwnerWindow, string.Join(Environment.NewLine, result.Failures.Take(10)), "AlraDex: Квартирография");
                return;
            }
            // "Nothing changed" is shown only when written, failed and skipped counts are all
            // zero. Rooms 0 with Skipped 2 keeps the caller's text and appends the skipped
            // sentence.
            var text = result.Rooms == 0 && result.Failures.Count == 0 && result.Skipped == 0
                ? "Ничего не изменилось: значения уже такие" : done;
            if (result.Skipped > 0) text += ". Помещения заблокированных квартир не меняются, пропущено: " + result.Skipped + ". Блокировку снимают в разделе «Редактор»";
            if (result.MissingParameters.Count > 0) text += ". Нет параметров: " + string.Join(", ", result.MissingParameters.Take(4));
            // Failures add a dialog listing the first ten of them, but the status line and toast
            // still follow.
            if (result.Failures.Count > 0)
                TelretiaDialog.Message(OwnerWindow, text + "." + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, result.Failures.Take(10)),
                    "AlraDex: Квартирография");
            // tell lets a caller rewrite the final status text.
            Say(tell != null ? tell(text) : text);
            Toast(result.Rooms > 0 ? "Записано помещениям: " + result.Rooms : "Готово");
        }

        private List<Room> RoomsById(IEnumerable<ElementId> ids)
        {
            var result = new List<Room>();
            // Returns an empty list with no document or ids. Null and repeated ids are skipped,
            // non-room elements are dropped, and first-seen order is kept.
            if (_doc == null || ids == null) return result;
            var done = new HashSet<ElementId>();
            foreach (var id in ids)
            {
                if (id == null || !done.Add(id)) continue;
                if (_doc.GetElement(id) is Room room) result.Add(room);
            }
            return result;
        }

        private List<MatrixRow> AddToMatrix(IEnumerable<KeyValuePair<string, string>> wanted)
        {
            SyncSource();
            // New rows are computed against the active source's current matrix and appended to the
            // Matrix view models. The source is synced again only when something was added.
            var have = _activeSource != null ? _activeSource.Matrix : new List<MatrixRow>();
            var added = QuickFixRules.NewMatrixRows(wanted, have, Settings.Purposes);
            foreach (var row in added)
            {
                Matrix.Add(new MatrixRowViewModel(row));
            }
            if (added.Count > 0) SyncSource();
            return added;
        }

        // Открывает вкладку матрицы со строкой поиска
        private void OpenMatrix(string search)
        {
            // Tab index 2 is the matrix tab. A null search becomes empty.
            SelectedTab = 2;
            MatrixSearch = search ?? string.Empty;
        }

        private void SayMatrixAdded(int added)
        {
            // Zero added means the pair already exists in the matrix.
            Say(added == 1
                ? "В матрицу добавлена строка. Задайте тип помещения и коэффициент"
                : added == 0
                    ? "Такая строка в матрице уже есть. Проверьте её тип и коэффициент"
                    : "В матрицу добавлено строк: " + added + ". Задайте тип помещения и коэффициент, новые строки в конце списка");
        }

        private void OpenParams()
        {
            SelectedTab = 1;
        }

        // Разводит квартиру с заданным ID.
        private SplitResult SplitKey(string key, SourceSet calcSource)
        {
            // Returns null whenever nothing was changed: no document or key, no rooms left with
            // the key, a refused lock prompt, an exception, or a rollback.
            if (_doc == null || string.IsNullOrWhiteSpace(key)) return null;
            var rooms = QuickFix.RoomsWithKey(_doc, key, Settings);
            if (rooms.Count == 0)
            {
                TelretiaDialog.Message(OwnerWindow, "Помещений с ID «" + key + "» в модели больше нет. Обновите список.", "AlraDex: Квартирография");
                return null;
            }
            // Confirmation is required only when a room of the apartment is locked.
            if (QuickFix.AnyLocked(rooms, Settings) && !TelretiaDialog.Confirm(OwnerWindow,
                "Квартира с ID «" + key + "» заблокирована. Всё равно развести?" + Environment.NewLine +
                "ID и состав сохранит квартира, созданная раньше, остальные получат новый ID.", "AlraDex: Квартирография")) return null;
            using (var act = Telemetry.Act("Apartments", "apartments.fix.split", rooms.Count))
            {
                SplitResult result;
                try
                {
                    result = QuickFix.Split(_doc, rooms, Settings, calcSource);
                }
                catch (Exception ex) { act.Fail(ex); TelretiaDialog.Message(OwnerWindow, RevitErrors.Explain(ex), "AlraDex: Квартирография"); return null; }
                if (result.RolledBack)
                {
                    TelretiaDialog.Message(OwnerWindow, string.Join(Environment.NewLine, result.Failures.Take(10)), "AlraDex: Квартирография");
                    act.Partial(0);
                    return null;
                }
                // Failures that did not cause a rollback still return the result, logged as
                // Partial with the rooms changed.
                if (result.Failures.Count > 0) act.Partial(result.Rooms);
                else act.Ok(result.Rooms);
                return result;
            }
        }
    }
}
