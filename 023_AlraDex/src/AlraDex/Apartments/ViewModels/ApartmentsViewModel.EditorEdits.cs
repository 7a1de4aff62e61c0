/*
 * Runs the apartment editor's write actions against the open Revit document: recalculating,
 * deleting, locking and unlocking apartments, detaching rooms, marking mezzanines, and writing
 * room factors and area values. Most writes go through RunEdit. It calls an ApartmentEdits method
 * and shows any exception or rollback in a dialog. It then collects notes, sets the status line
 * and a toast, reloads, and marks calculated rows stale when apartments changed. Lock, mezzanine
 * and factor writes call ApartmentEdits directly and report through ShowFailures or their own
 * dialog. The file also holds hint hiding, the numbering commands and two settings pass-through
 * properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using AlraDex.Apartments.Models;
using AlraDex.Apartments.Services;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using RoomElement = Autodesk.Revit.DB.Architecture.Room;

namespace AlraDex.Apartments.ViewModels
{
    public partial class ApartmentsViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance, IFollowsRevit
    {
        // Выводы многоуровневого расчёта для сообщения.
        private static string GroupsText(MultiLevelPlan plan)
        {
            // Each group goes on its own line as its text plus its key, and only the first five
            // are shown. Every entry starts with a line break, so a non-empty result begins with a
            // newline and can be appended after a message; no groups gives an empty string.
            StringBuilder sb = new StringBuilder();
            foreach (MultiLevelGroup g in plan.Groups.Take(5))
            {
                sb.AppendLine().Append(g).Append(": ID «").Append(g.Key).Append('»');
            }
            // For example, 7 groups print five lines and then "и ещё 2".
            if (plan.Groups.Count > 5)
            {
                sb.AppendLine().Append("и ещё ").Append((plan.Groups.Count - 5).ToString(CultureInfo.CurrentCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Two optional parts: unpaired apartments with a remainder count, and apartments whose
        /// rooms have mixed purposes. Each part starts on a new line and names at most eight
        /// apartments. The result is empty when both lists are empty.
        /// </summary>
        private static string NoPairText(MultiLevelPlan plan)
        {
            StringBuilder sb = new StringBuilder();
            if (plan.Unpaired.Count > 0)
            {
                sb.AppendLine().Append("Нет пары (квартиры того же назначения на другом уровне с пересечением в плане): ")
                    .Append(string.Join(", ", plan.Unpaired.Take(8).Select(c => c.Name)));
                // Example: 11 unpaired apartments list eight names followed by "и ещё 3"; the
                // mixed list gets no remainder count.
                if (plan.Unpaired.Count > 8)
                {
                    sb.Append(" и ещё ").Append((plan.Unpaired.Count - 8).ToString(CultureInfo.CurrentCulture));
                }
                sb.Append('.');
            }
            if (plan.Mixed.Count > 0)
            {
                sb.AppendLine().Append("У помещений квартиры разные назначения, объединять нельзя: ")
                    .Append(string.Join(", ", plan.Mixed.Take(8).Select(c => c.Name))).Append('.');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Built from _checkedVisible, so ReadAreaFields raises a change for it after rereading the
        /// checked rows.
        /// </summary>
        public string CheckedTitle => "Отмечено квартир: " + _checkedVisible.ToString(CultureInfo.CurrentCulture);

        private void RecalcChecked()
            => RecalcRows(CheckedRows());

        /// <summary>
        /// Does nothing when there are no rows or no document. It passes false as
        /// changesApartments, so RunEdit does not mark calculated rows stale here.
        /// CalcRowsRecalculated receives the fresh keys instead.
        /// </summary>
        private void RecalcRows(List<ApartmentRowViewModel> rows)
        {
            if (rows == null || rows.Count == 0 || _doc == null)
            {
                return;
            }
            // Called before the edit because the lambda passes _activeSource into
            // ApartmentEdits.Recalculate.
            SyncSource();
            EditResult result = RunEdit(
                () => ApartmentEdits.Recalculate(_doc, RoomsOf(rows), Settings, _activeSource),
                RecalcSummary,
                r => "Пересчитано: " + r.Recalculated.ToString(CultureInfo.CurrentCulture),
                false);
            // A null result means RunEdit has already shown the exception or rollback, so there is
            // nothing to settle.
            if (result == null)
            {
                return;
            }
            // Заблокированные пересчитались только при включённой галочке «считать заблокированные».
            List<string> calculated = rows.Where(r => !r.Locked || Settings.CalcLocked)
                .Select(r => r.Model.Key).ToList();
            // Both calls get the same key list. With three rows where one is locked and CalcLocked
            // is off, only the two unlocked keys are passed.
            SettleEdited(result, calculated);
            CalcRowsRecalculated(result, calculated);
        }

        /// <summary>
        /// Picks one of three wordings. Rooms updated gives the room count. Apartments recalculated
        /// but no rooms changed says the model values were already correct. Otherwise only the
        /// count is shown: Recalculated 4 and RecalculatedRooms 0 gives the "уже были верными"
        /// sentence.
        /// </summary>
        internal static string RecalcSummary(EditResult result)
        {
            string text = "Пересчитано квартир: " + result.Recalculated.ToString(CultureInfo.CurrentCulture);
            if (result.RecalculatedRooms > 0)
            {
                return text + ", значения обновлены у помещений: "
                    + result.RecalculatedRooms.ToString(CultureInfo.CurrentCulture) + ".";
            }
            if (result.Recalculated > 0)
            {
                return text + ". Значения в модели уже были верными.";
            }
            return text + ".";
        }

        /// <summary>
        /// Works on the checked rows, drops locked ones and asks for confirmation before deleting.
        /// The lambda adds the locked count to result.Skipped, so the returned result counts those
        /// apartments as skipped.
        /// </summary>
        private void DeleteChecked()
        {
            List<ApartmentRowViewModel> all = CheckedRows();
            if (all.Count == 0 || _doc == null)
            {
                return;
            }
            // Заблокированные квартиры не удаляются.
            List<ApartmentRowViewModel> rows = all.Where(r => !r.Locked).ToList();
            // Example: 5 checked rows with 2 locked leave 3 rows to delete and locked = 2. The
            // confirmation and the final message both mention the 2.
            int locked = all.Count - rows.Count;
            if (rows.Count == 0)
            {
                TelretiaDialog.Message(OwnerWindow, "Все отмеченные квартиры заблокированы, удалять нечего. Снимите блокировку, чтобы удалить их.", "AlraDex: Квартирография");
                return;
            }
            string question = "Удалить квартир: " + rows.Count.ToString(CultureInfo.CurrentCulture) + "?"
                + Environment.NewLine + "У их помещений очистятся ID, номер квартиры и посчитанные значения. Назначение, антресоль, количество уровней, корпус и секция останутся.";
            if (locked > 0)
            {
                question += Environment.NewLine + "Заблокированные квартиры не тронуты: " + locked.ToString(CultureInfo.CurrentCulture) + ".";
            }
            if (!TelretiaDialog.Confirm(OwnerWindow,
                question,
                "AlraDex: Квартирография"))
            {
                return;
            }
            // Room sets are built before RunEdit from unlocked rows only, outside its try block.
            List<IList<RoomElement>> sets = ApartmentRoomSets(rows);
            // Passing true lets RunEdit mark calculated rows stale once any room was cleared.
            RunEdit(
                () =>
                    {
                        EditResult result = ApartmentEdits.Delete(_doc, sets, Settings);
                        result.Skipped += locked;
                        return result;
                    },
                result => "Удалено квартир: " + result.Apartments.ToString(CultureInfo.CurrentCulture) + ". Параметры помещений очищены: "
                          + result.Rooms.ToString(CultureInfo.CurrentCulture)
                          + (locked > 0 ? ". Заблокированные не тронуты: " + locked.ToString(CultureInfo.CurrentCulture) : string.Empty) + ".",
                result => "Удалено: " + result.Apartments.ToString(CultureInfo.CurrentCulture),
                true);
        }

        private void SetLock(bool locked)
            => SetLock(CheckedRows(), locked);

        /// <summary>
        /// Applies to locked and unlocked rows alike, since both locking and unlocking need them.
        /// It bypasses RunEdit, so there is no rollback check and no stale marking. It always ends
        /// with a status line, a toast and Reload.
        /// </summary>
        private void SetLock(List<ApartmentRowViewModel> rows, bool locked)
        {
            if (rows == null || rows.Count == 0 || _doc == null)
            {
                return;
            }
            OperationResult result;
            try
            {
                // An exception is explained in a dialog and the method returns before any status
                // or reload.
                result = ApartmentEdits.SetLock(_doc, ApartmentRoomSets(rows), locked, Settings);
            }
            catch (Exception ex)
            {
                TelretiaDialog.Message(OwnerWindow, RevitErrors.Explain(ex), "AlraDex: Квартирография");
                return;
            }
            // Only opens a dialog when the result has failures; the count and reload below still
            // happen.
            ShowFailures(result, locked ? "Заблокировано" : "Разблокировано");
            string count = result.Apartments.ToString(CultureInfo.CurrentCulture);
            Say(locked
                ? "Заблокировано квартир: " + count + ". Найти их можно галочкой «только заблокированные»."
                : "Разблокировано квартир: " + count + ".");
            Toast((locked ? "Заблокировано: " : "Разблокировано: ") + count);
            Reload();
        }

        // Общий итог записи: разные формулировки передаются лямбдами.
        private EditResult RunEdit(Func<EditResult> edit, Func<EditResult, string> done,
            Func<EditResult, string> toast, bool changesApartments = true)
        {
            // Order matters: exception, then rollback, then notes and failures dialog, then status
            // line, toast and Reload. Only the first two return null. Every other path returns the
            // result for the caller to settle.
            EditResult result;
            try
            {
                result = edit();
            }
            catch (Exception ex)
            {
                TelretiaDialog.Message(OwnerWindow, RevitErrors.Explain(ex), "AlraDex: Квартирография");
                return null;
            }
            // A rolled-back result shows its first ten failures. The method skips Reload, so the
            // grid keeps showing its previous state.
            if (result.RolledBack)
            {
                TelretiaDialog.Message(OwnerWindow, string.Join(Environment.NewLine, result.Failures.Take(10)), "AlraDex: Квартирография");
                return null;
            }
            string success = done(result);
            List<string> notes = new List<string>();
            // At most six conflicting IDs are listed, followed by ConflictText.
            if (result.Conflicts.Count > 0)
            {
                notes.Add("Не пересчитаны из-за повтора ID: "
                    + string.Join(", ", result.Conflicts.Take(6)) + ". " + ConflictText);
            }
            // Keys already reported as conflicts are removed so that no key is named in both
            // notes.
            IEnumerable<string> left = result.NotRecalculated
                .Where(k => !result.Conflicts.Contains(k)).ToList();
            // This note is suppressed when locked apartments were skipped or the result is already
            // flagged StaleReported. Example: 2 keys not recalculated with RecalcSkipped 1 give no
            // note; the status line covers the skip.
            if (left.Any() && result.RecalcSkipped == 0 && !result.StaleReported)
            {
                notes.Add("Не пересчитаны: " + string.Join(", ", left.Take(6))
                    + ". Пересчитайте их отдельно.");
            }
            List<string> failures = result.Failures.Take(10).ToList();
            // The dialog opens only when there is something beyond success: the success text, then
            // each note and then up to ten failures, separated by blank lines.
            if (failures.Count > 0 || notes.Count > 0)
            {
                string text = success;
                foreach (string note in notes)
                {
                    text += Environment.NewLine + Environment.NewLine + note;
                }
                if (failures.Count > 0)
                {
                    text += Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, failures);
                }
                TelretiaDialog.Message(OwnerWindow, text, "AlraDex: Квартирография");
            }
            // The status line is built separately from the dialog. It adds the locked-skip count
            // and up to four missing parameter names.
            string message = success;
            if (result.RecalcSkipped > 0)
            {
                message += " Заблокированные не пересчитаны: " + result.RecalcSkipped.ToString(CultureInfo.CurrentCulture)
                    + ", их считает галочка «считать заблокированные квартиры» в настройках.";
            }
            if (result.MissingParameters.Count > 0)
            {
                message += " Нет параметров: " + string.Join(", ", result.MissingParameters.Take(4)) + ".";
            }
            Say(message);
            Toast(toast(result));
            Reload();
            // Stale marking happens after Reload. It happens only for callers that change
            // apartments and only when rooms were written or apartments recalculated.
            if (changesApartments == true && (result.Rooms > 0 || result.Recalculated > 0))
            {
                MarkCalcRowsStale();
            }
            return result;
        }

        /// <summary>
        /// Does nothing on a null result or one with no failures. Otherwise it shows the result's
        /// summary for the given verb, then up to ten failures.
        /// </summary>
        private void ShowFailures(OperationResult result, string verb)
        {
            if (result == null || result.Failures.Count == 0)
            {
                return;
            }
            TelretiaDialog.Message(OwnerWindow,
                result.Summary(verb) + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, result.Failures.Take(10)),
                "AlraDex: Квартирография");
        }

        /// <summary>
        /// Acts on the currently selected apartment; a locked apartment is refused with a message.
        /// An entry whose ID no longer resolves to a room returns silently.
        /// </summary>
        private void RemoveRoom(RoomEntry entry)
        {
            ApartmentRowViewModel row = _selectedApartment;
            if (entry == null || row == null || _doc == null)
            {
                return;
            }
            if (row.Locked)
            {
                TelretiaDialog.Message(OwnerWindow, "Квартира " + row.ShortName + " заблокирована. Снимите блокировку, чтобы менять её состав.", "AlraDex: Квартирография");
                return;
            }
            RoomElement room = _doc.GetElement(entry.Id) as RoomElement;
            if (room == null)
            {
                return;
            }
            if (!TelretiaDialog.Confirm(OwnerWindow,
                "Убрать «" + entry.Display.Trim() + "» из квартиры " + row.ShortName + "?"
                + Environment.NewLine + "Параметры помещения очистятся, квартира пересчитается.",
                "AlraDex: Квартирография"))
            {
                return;
            }
            SyncSource();
            // The success text uses entry and row captured before the edit, so it still names the
            // room after Reload.
            EditResult result = RunEdit(
                () => ApartmentEdits.Detach(_doc, new List<RoomElement> { room }, Settings, _activeSource),
                r => "Помещение «" + entry.Display.Trim() + "» убрано из квартиры " + row.ShortName + ".",
                r => "Убрано помещений: " + r.Rooms.ToString(CultureInfo.CurrentCulture),
                true);
            if (result != null)
            {
                // Only the edited apartment's key is settled, not every checked row.
                SettleEdited(result, new[] { row.Model.Key });
            }
        }

        /// <summary>
        /// Toggles the flag: the value written is the opposite of the entry's current Mezzanine
        /// state.
        /// </summary>
        private void SetMezzanine(RoomEntry entry)
        {
            if (entry == null || _doc == null)
            {
                return;
            }
            RoomElement room = _doc.GetElement(entry.Id) as RoomElement;
            if (room == null)
            {
                return;
            }
            ApplyMezzanine(new List<RoomElement> { room }, !entry.Mezzanine);
        }

        /// <summary>
        /// Unlike SetMezzanine, this sets the given value on every selected room in SelectedRooms.
        /// IDs that no longer resolve to rooms are dropped, and an empty result does nothing.
        /// </summary>
        private void SetMezzanineSelected(bool value)
        {
            if (_doc == null)
            {
                return;
            }
            List<RoomElement> rooms = SelectedRooms
                .Where(r => r.IsSelected)
                .Select(r => _doc.GetElement(r.Model.Id) as RoomElement)
                .Where(r => r != null)
                .ToList();
            if (rooms.Count == 0)
            {
                return;
            }
            ApplyMezzanine(rooms, value);
        }

        /// <summary>
        /// A direct write without RunEdit. Failures go to ShowFailures and the status line reports
        /// the room count, but calculated rows are not marked stale.
        /// </summary>
        private void ApplyMezzanine(IList<RoomElement> rooms, bool value)
        {
            OperationResult result;
            try
            {
                result = ApartmentEdits.SetMezzanine(_doc, rooms, value, Settings);
            }
            catch (Exception ex)
            {
                AlraDex.Core.Views.TelretiaDialog.Message(OwnerWindow, AlraDex.Core.RevitErrors.Explain(ex), "AlraDex: Квартирография");
                return;
            }
            ShowFailures(result, value ? "Отмечено антресолью" : "Снята антресоль");
            Say((value ? "Антресоль отмечена: помещений " : "Антресоль снята: помещений ")
                + result.Rooms.ToString(CultureInfo.CurrentCulture) + ". Комнатность обновит расчёт.");
            Reload();
        }

        /// <summary>
        /// The write is queued through RevitQueue.Post, and WriteRoomFactor runs from the posted
        /// callback.
        /// </summary>
        private void SetRoomFactor(RoomEntry entry, double value)
            => AlraDex.Core.RevitQueue.Post(OwnerWindow, app => WriteRoomFactor(entry, value), "коэффициент помещения");

        /// <summary>
        /// NaN is a distinct case here: after a clean write it produces the message that the factor
        /// is taken from the matrix again, instead of a formatted number.
        /// </summary>
        private void WriteRoomFactor(RoomEntry entry, double value)
        {
            if (entry == null || _doc == null)
            {
                return;
            }
            RoomElement room = _doc.GetElement(entry.Id) as RoomElement;
            if (room == null)
            {
                return;
            }
            OperationResult result;
            try
            {
                result = ApartmentEdits.SetFactor(_doc, room, value, Settings);
            }
            catch (Exception ex)
            {
                TelretiaDialog.Message(OwnerWindow, AlraDex.Core.RevitErrors.Explain(ex), "AlraDex: Квартирография");
                return;
            }
            // Failures show up to ten lines and replace the status message.
            if (result.Failures.Count > 0)
            {
                TelretiaDialog.Message(OwnerWindow, string.Join(Environment.NewLine, result.Failures.Take(10)), "AlraDex: Квартирография");
            }
            else if (double.IsNaN(value))
            {
                Say("Коэффициент помещения «" + entry.Name + "» снова берётся из матрицы.");
            }
            else
            {
                Say("Коэффициент помещения «" + entry.Name + "»: " + RoomEntry.Fmt2(value));
            }
            // If a room was written and the area filter reads the factor or factorManual
            // parameter, a full Reload is done and the method stops. Otherwise only the apartments
            // containing this room are refreshed.
            if (result.Rooms > 0 && _bookArea != null && _bookArea.FilterUses(new[] { Settings.ParamName("factor"), Settings.ParamName("factorManual") }))
            {
                Reload();
                return;
            }
            RefreshApartmentsOf(new List<RoomElement> { room });
        }

        /// <summary>
        /// The reread is queued with RevitQueue.Poll under the given label rather than run inline.
        /// </summary>
        private void RefreshAreaFields()
            => AlraDex.Core.RevitQueue.Poll(OwnerWindow, app => ReadAreaFields(), "площади отмеченных квартир");

        private void ReadAreaFields()
        {
            LoadAreaFields(AreaFields, CheckedRows());
            Notify(nameof(CheckedTitle));
        }

        // При большом числе квартир с каждой читается только первое помещение с параметром.
        private void LoadAreaFields(IEnumerable<EditorAreaField> fields, List<ApartmentRowViewModel> rows)
        {
            // Each field gets one AreaValue per row, in row order. The sampling switch is strictly
            // above 50: 50 rows read every room, 51 rows read one room per apartment.
            int digits = Settings.RoundDigits;
            bool sampleOnly = rows.Count > 50;
            foreach (EditorAreaField field in fields)
            {
                string name = Settings.ParamName(field.Key);
                List<AreaValue> values = new List<AreaValue>();
                foreach (ApartmentRowViewModel row in rows)
                {
                    values.Add(ReadArea(row, name, digits, sampleOnly));
                }
                field.Load(values, digits, name);
            }
        }

        /// <summary>
        /// Returns Missing when there is no document or no parameter name. Rooms that do not
        /// resolve or lack the parameter are skipped entirely. A room that has the parameter but no
        /// readable number adds a null, which AreaValue.FromRooms then receives. With sampling, the
        /// loop stops after the first room that has the parameter.
        /// </summary>
        private AreaValue ReadArea(ApartmentRowViewModel row, string name, int digits, bool sampleOnly)
        {
            if (_doc == null || string.IsNullOrWhiteSpace(name))
            {
                return AreaValue.Missing();
            }
            List<double?> values = new List<double?>();
            foreach (RoomEntry entry in row.Model.Rooms)
            {
                RoomElement room = _doc.GetElement(entry.Id) as RoomElement;
                if (room == null || room.LookupParameter(name) == null)
                {
                    continue;
                }
                double number;
                values.Add(ParamService.TryGetNumber(room, name, true, out number) ? number : (double?)null);
                if (sampleOnly)
                {
                    break;
                }
            }
            return AreaValue.FromRooms(values, digits);
        }

        /// <summary>
        /// Dirty flags are cleared before the reread so that the fields take the model values
        /// again.
        /// </summary>
        private void ResetAreas()
        {
            foreach (EditorAreaField field in AreaFields)
            {
                field.ResetDirty();
            }
            RefreshAreaFields();
        }

        private void WriteAreas()
            => WriteAreas(AreaFields, CheckedRows());

        /// <summary>
        /// Collects only dirty, non-blank fields. The first input that is not a number aborts the
        /// whole write with a message, so nothing is written. When no field changed, the method
        /// only asks for a change.
        /// </summary>
        private void WriteAreas(IList<EditorAreaField> fields, List<ApartmentRowViewModel> rows)
        {
            if (rows == null || rows.Count == 0 || _doc == null)
            {
                return;
            }
            List<KeyValuePair<string, double>> values = new List<KeyValuePair<string, double>>();
            foreach (EditorAreaField field in fields.Where(f => f.IsDirty && !f.IsBlank))
            {
                double value;
                if (!field.TryGetValue(out value))
                {
                    TelretiaDialog.Message(OwnerWindow, "Поле «" + field.Title + "»: «" + field.Input.Trim() + "» не площадь. Введите число, м².", "AlraDex: Квартирография");
                    return;
                }
                values.Add(new KeyValuePair<string, double>(field.Key, value));
            }
            if (values.Count == 0)
            {
                Say("Поменяйте хотя бы одно значение.");
                return;
            }
            SyncSource();
            EditResult result;
            try
            {
                // Writes go to CalcRoomSets of the rows rather than ApartmentRoomSets.
                result = ApartmentEdits.SetAreas(_doc, CalcRoomSets(rows), values, Settings);
            }
            catch (Exception ex)
            {
                TelretiaDialog.Message(OwnerWindow, RevitErrors.Explain(ex), "AlraDex: Квартирография");
                return;
            }
            // Dirty flags are reset only when the write was not rolled back. Rows are marked stale
            // and manual only when rooms were actually written.
            if (!result.RolledBack)
            {
                foreach (EditorAreaField field in fields)
                {
                    field.ResetDirty();
                }
                if (result.Rooms > 0)
                {
                    MarkCalcRowsStale();
                    MarkManual(rows.Select(r => r.Model.Key));
                }
                // A full Reload is done only when the area filter reads one of the parameters just
                // written.
                if (result.Rooms > 0 && _bookArea != null && _bookArea.FilterUses(values.Select(v => Settings.ParamName(v.Key))))
                {
                    Reload();
                }
            }
            // Fields and card areas are reread on every path, rollback included, so the editor
            // shows what the model now holds.
            RefreshAreaFields();
            RefreshCardAreas();
            if (result.RolledBack || result.Failures.Count > 0 || result.MissingParameters.Count > 0)
            {
                TelretiaDialog.Message(OwnerWindow,
                    result.Summary("Записано") + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, result.Failures.Take(10)),
                    "AlraDex: Квартирография");
                // After a rollback the dialog is the only report; no status line or toast follows.
                if (result.RolledBack)
                {
                    return;
                }
            }
            // Any unlocked row triggers the overwrite warning. If every row is locked, a warning
            // appears only when CalcLocked is on. Example: three locked rows with CalcLocked off
            // get no warning.
            string warning = rows.Count(r => !r.Locked) > 0
                ? " Следующий расчёт их перезапишет: чтобы сохранить значения, заблокируйте квартиры."
                : Settings.CalcLocked
                    ? " Квартиры заблокированы, но включено «считать заблокированные квартиры»: расчёт их перезапишет."
                    : string.Empty;
            Say("Записано квартир: " + result.Apartments.ToString(CultureInfo.CurrentCulture)
                + ", помещений " + result.Rooms.ToString(CultureInfo.CurrentCulture) + "." + warning);
            Toast("Записано: " + result.Apartments.ToString(CultureInfo.CurrentCulture));
        }

        /// <summary>
        /// Created on first access and cached; it is enabled only while some hint is hidden.
        /// </summary>
        public ICommand RestoreHintsCommand
            => _restoreHintsCommand ?? (_restoreHintsCommand = new UiCommand(_ => RestoreHints(), _ => HasHiddenHints));

        /// <summary>
        /// Falls back to NoHiddenHints when the settings list is null, so callers can read Count
        /// without a null check.
        /// </summary>
        public IReadOnlyList<string> HiddenHints => Settings.HiddenHints ?? NoHiddenHints;

        public bool HasHiddenHints => HiddenHints.Count > 0;

        public bool IsHintHidden(string sectionKey)
            => !string.IsNullOrEmpty(sectionKey) && HiddenHints.Contains(sectionKey);

        /// <summary>
        /// Empty keys and keys already hidden are ignored, so the list never gains duplicates. The
        /// list is created on first use, and the change is announced only after confirmation.
        /// </summary>
        public void HideHint(string sectionKey)
        {
            if (string.IsNullOrEmpty(sectionKey) || IsHintHidden(sectionKey))
            {
                return;
            }
            if (!TelretiaDialog.Confirm(OwnerWindow,
                "Подсказка больше не покажется. Вернуть её можно кнопкой «Вернуть подсказки» в «Настройках». Скрыть?",
                "AlraDex: Квартирография"))
            {
                return;
            }
            if (Settings.HiddenHints == null)
            {
                Settings.HiddenHints = new List<string>();
            }
            Settings.HiddenHints.Add(sectionKey);
            NotifyHintsChanged();
        }

        private void RestoreHints()
        {
            if (!HasHiddenHints)
            {
                return;
            }
            // Clears the settings list in place rather than replacing it.
            Settings.HiddenHints.Clear();
            NotifyHintsChanged();
        }

        /// <summary>
        /// Both properties are raised because HasHiddenHints is derived from HiddenHints and
        /// bindings would not see it change otherwise.
        /// </summary>
        private void NotifyHintsChanged()
        {
            Notify(nameof(HiddenHints));
            Notify(nameof(HasHiddenHints));
        }

        public ICommand PlanNumbersCommand { get; private set; }
        public ICommand ApplyNumbersCommand { get; private set; }
        public ICommand PickPathCommand { get; private set; }
        public ICommand ClearPathCommand { get; private set; }
        public ICommand PickStartRoomCommand { get; private set; }
        public ICommand ShowNumberRowCommand { get; private set; }
        public ICommand NumberingWriteValueCommand { get; private set; }
        public ICommand NumberingOpenEditorCommand { get; private set; }
        public ICommand NumberingSplitCommand { get; private set; }
        public ICommand NumberingMultiLevelCommand { get; private set; }

        /// <summary>
        /// These command properties are null until this method runs, since their setters are
        /// private and assigned only here. Apply is enabled only when some numbering row has a
        /// plan. Writing a value needs the parameter to be a NumberingRow with CanWriteValue. The
        /// other commands are always enabled.
        /// </summary>
        private void InitNumberingCommands()
        {
            PlanNumbersCommand = new RelayCommand(_ => PlanByButton(), null);
            ApplyNumbersCommand = new RelayCommand(_ => ApplyNumbers(), _ => NumberRows.Any(r => r.Plan != null));
            PickPathCommand = new RelayCommand(_ => PickPath(), null);
            PickStartRoomCommand = new RelayCommand(p => PickStartRoom(p as StartRoomRow), null);
            // The null predicate is cast to pick the UiCommand constructor overload that takes a
            // Predicate.
            ClearPathCommand = new UiCommand(_ => ForgetPath(), (Predicate<object>)null);
            ShowNumberRowCommand = new RelayCommand(p => ShowNumberRow(p as NumberingRow), null);
            NumberingWriteValueCommand = new RelayCommand(p => NumberingWriteValue(p as NumberingRow), p => (p as NumberingRow)?.CanWriteValue ?? false);
            NumberingOpenEditorCommand = new RelayCommand(p => NumberingOpenEditor(p as NumberingRow), null);
            NumberingSplitCommand = new RelayCommand(p => NumberingSplit(p as NumberingRow), null);
            NumberingMultiLevelCommand = new RelayCommand(p => NumberingMultiLevel(p as NumberingRow), null);
        }

        public bool GroupByBuilding
        {
            // Reads and writes go straight to Settings; the property only adds change
            // notification.
            get => Settings.GroupByBuilding;
            set
            {
                Settings.GroupByBuilding = value;
                Notify(nameof(GroupByBuilding));
            }
        }

        public string BuildingParameter
        {
            // Same pass-through pattern as GroupByBuilding, for the building parameter name.
            get => Settings.BuildingParameter;
            set
            {
                Settings.BuildingParameter = value;
                Notify(nameof(BuildingParameter));
            }
        }
    }
}
