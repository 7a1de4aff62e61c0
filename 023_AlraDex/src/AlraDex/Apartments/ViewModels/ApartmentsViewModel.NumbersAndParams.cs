/*
 * Serves two tabs of the apartments window: the numbering table and the parameter mapping list. On
 * the numbering side, number plans become rows with quick-fix options and a summary line. Those
 * rows are written to the model after confirmation, and a row can jump to its rooms or to the
 * editor; any edit to the rooms re-runs PlanNumbers so the table shows current numbers. On the
 * parameter side, RefreshParameters surveys the document, merges one row per definition and keeps
 * the ids that ParamsMatter later checks in watch scans. ParamsModelChanged refreshes on relevant
 * changes and replays undo or redo of mapping saves through _mappingSaves and
 * _mappingSavesApplied.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.Core.Telemetry;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using AlraDex.Apartments.Models;
using AlraDex.Apartments.Services;

namespace AlraDex.Apartments.ViewModels
{
    public partial class ApartmentsViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance, IFollowsRevit
    {
        /// <summary>
        /// Builds one table row from a plan. A prefix fix is prepared only when the plan carries a
        /// prefix remark, the plan has an apartment, and a prefix parameter name is set.
        /// </summary>
        private NumberingRow NewNumberRow(NumberingService.NumberPlan plan)
        {
            ApartmentEntry apartment = plan.Apartment;
            bool locked = apartment != null && apartment.Locked;
            // A held plan with a blank previous number is a locked apartment that keeps no number.
            bool heldEmpty = plan.Held && string.IsNullOrWhiteSpace(plan.Was);
            bool prefix = !string.IsNullOrWhiteSpace(plan.PrefixRemark);
            // A null setting counts as empty, and trimming makes a blank name mean that no prefix
            // parameter is configured.
            string prefixParameter = (Settings.NumberPrefixParameter ?? string.Empty).Trim();
            List<string> prefixChoices = new List<string>();
            bool prefixWritable = false;
            if (prefix && apartment != null && prefixParameter.Length > 0)
            {
                List<Room> stored = RoomsById(apartment.Rooms.Where(r => r != null).Select(r => r.Id));
                // Choices are the values that the apartment's rooms currently hold in the prefix
                // parameter.
                prefixChoices = QuickFixRules.ValueChoices(stored.Select(r => ParamService.GetText(r, prefixParameter)));
                // The Count check matters because All on an empty list is true: with no rooms
                // found, the prefix is not writable.
                prefixWritable = stored.Count > 0 && stored.All(r => QuickFix.TakesText(r, prefixParameter));
            }
            // The first two flags of ForNumbering are always false in this row.
            return new NumberingRow(plan, QuickFixRules.ForNumbering(false, false, prefix, prefixWritable, locked, heldEmpty),
                heldEmpty, prefixChoices, prefixParameter);
        }
        public string NumberText
        {
            get
            {
                // Rows without a plan are the ones left unnumbered because they share an ID; they
                // are counted apart at the end.
                List<NumberingRow> apartments = NumberRows.Where(r => r.Plan != null).ToList();
                string text = "Квартир: " + apartments.Count
                    + ", изменится номеров: " + apartments.Count(r => r.Plan.Changed);
                // LockedSkipped rows are excluded here so that they are counted only once, in the
                // next clause.
                int held = apartments.Count(r => r.Plan.Held && !r.LockedSkipped);
                if (held > 0)
                    text += ", заблокированы и сохранят номер: " + held;
                int lockedEmpty = apartments.Count(r => r.LockedSkipped);
                if (lockedEmpty > 0)
                    text += ", заблокированы без номера: " + lockedEmpty;
                // Example: 10 rows, 8 with a plan, give 2 rows reported as not numbered with the
                // same ID.
                int message = NumberRows.Count - apartments.Count;
                if (message > 0)
                    text += ", не нумеруются с одинаковым ID: " + message;
                return text;
            }
        }
        /// <summary>
        /// Writes only rows that have a plan, after one confirmation. Reload follows so the table
        /// shows what is now in the model.
        /// </summary>
        private void ApplyNumbers()
        {
            List<NumberingService.NumberPlan> plans = NumberRows.Where(r => r.Plan != null)
                .Select(r => r.Plan).ToList();
            if (plans.Count == 0) return;
            int held = plans.Count(p => p.Held);
            // When every plan is held there is nothing to write, so the user is told and no dialog
            // opens.
            if (held == plans.Count)
            {
                Say("Все квартиры плана заблокированы и сохраняют свои номера: записывать нечего");
                return;
            }
            // основной вопрос говорит, что именно записывается; заблокированные — пояснение,
            // а не второй вопрос
            string text = "Записать номера квартир: " + (plans.Count - held) + "?";
            // Example: 5 plans with 2 held ask to write 3 numbers and add a line saying 2 keep
            // theirs.
            if (held > 0)
                text += Environment.NewLine + "Заблокированные квартиры сохранят свои номера: " + held + ".";
            // A null notice adds nothing to the question.
            string tail = _pathNotice.Tell();
            if (tail != null) text += Environment.NewLine + tail + ".";
            if (!TelretiaDialog.Confirm(OwnerWindow, text, "AlraDex: Квартирография")) return;
            OperationResult r = NumberingService.Apply(_doc, plans, Settings);
            Report(r, "Пронумеровано");
            Reload();
        }

        /// <summary>
        /// Shows the rooms of one row in the model, falling back to a key search for rows whose
        /// plan has no apartment.
        /// </summary>
        private void ShowNumberRow(NumberingRow row)
        {
            if (row == null || _doc == null) return;
            // Помещения считываются из квартиры плана или по её ключу, если квартиры в плане нет
            List<Room> rooms = row.Plan != null && row.Plan.Apartment != null
                ? RoomsById(row.Plan.Apartment.Rooms.Where(r => r != null).Select(r => r.Id))
                : QuickFix.RoomsWithKey(_doc, row.Key, Settings);
            // No rooms means they were deleted since the last calculation, so the user is asked to
            // recalculate.
            if (rooms.Count == 0)
            {
                Say("Помещений квартиры в модели больше нет. Нажмите «Рассчитать номера»");
                return;
            }
            ShowIds(rooms.Select(r => r.Id).ToList(),
                "Квартира " + row.Display + ": показано помещений " + rooms.Count);
        }

        /// <summary>
        /// Writes the row's fix text into the row's parameter on all rooms of its apartment. The
        /// telemetry scope records the outcome: Fail on an exception, Partial(0) on rollback,
        /// Partial with the room count when some rooms failed, and Ok otherwise.
        /// </summary>
        private void NumberingWriteValue(NumberingRow row)
        {
            if (row == null || _doc == null || !row.CanWriteValue || row.Plan == null
                || row.Plan.Apartment == null) return;
            string text = QuickFixRules.Clean(row.FixText);
            List<Room> rooms = RoomsById(row.Plan.Apartment.Rooms.Where(r => r != null).Select(r => r.Id));
            // No rooms means nothing is written and no telemetry scope is opened.
            if (rooms.Count == 0) return;
            using (Telemetry.ActionScope scope = Telemetry.Act("Apartments", "apartments.fix.prefix", rooms.Count))
            {
                OperationResult result;
                // On an exception the scope is failed, the explained error is shown, and the
                // method returns without replanning.
                try { result = QuickFix.WriteParameter(_doc, rooms, row.Parameter, text, Settings); }
                catch (Exception error)
                { scope.Fail(error); AlraDex.Core.Views.TelretiaDialog.Message(OwnerWindow, AlraDex.Core.RevitErrors.Explain(error), "AlraDex: Квартирография"); return; }
                // префикс выводится из параметра помещений: новое значение меняет имя квартиры в колонке
                if (!result.RolledBack) PlanNumbers();
                // The message is shown whether or not the write was rolled back; only the
                // replanning above depends on that.
                SayFix(result, "Значение «" + text + "» записано в «" + row.Parameter + "» помещениям квартиры: "
                    + result.Rooms, TellPath);
                if (result.RolledBack) scope.Partial(0);
                else if (result.Failures.Count > 0) scope.Partial(result.Rooms);
                else scope.Ok(result.Rooms);
            }
        }

        private void NumberingOpenEditor(NumberingRow row)
        {
            // The hint is shown only after the editor has selected the apartment's row.
            if (row == null || row.Plan == null) return;
            OpenInEditor(row.Plan.Apartment,
                "Квартира заблокирована. Снимите блокировку и рассчитайте номера заново");
        }

        private void NumberingSplit(NumberingRow row)
        {
            // A key is needed because the split works on the apartment key, not on the plan.
            if (row == null || _doc == null || string.IsNullOrEmpty(row.Key)) return;
            SplitResult result = SplitKey(row.Key, null);
            // A null result means no split happened, so the numbers are not recalculated.
            if (result == null) return;
            // номера в таблице пересчитываются
            PlanNumbers();
            SaySplit(result, row.Key, TellPath);
        }
        private void NumberingMultiLevel(NumberingRow row)
        {
            // Follows the same order as NumberingSplit: act on the key, replan, then report.
            if (row == null || _doc == null || string.IsNullOrEmpty(row.Key)) return;
            EditResult result = MultiLevelKey(row.Key);
            if (result == null) return;
            PlanNumbers();
            SayMultiLevel(result, row.Key, TellPath);
        }
        // Помещения квартиры находятся заново, выделяются в модели, и её строка
        // открывается на вкладке «Редактора».
        private void OpenInEditor(ApartmentEntry apartment, string hint)
        {
            // Nothing happens while sections are locked.
            if (apartment == null || _doc == null || SectionsLocked) return;
            List<ElementId> ids = RoomsById(apartment.Rooms.Where(r => r != null).Select(r => r.Id))
                .Select(r => r.Id).ToList();
            if (ids.Count == 0)
            {
                Say("Помещений квартиры в модели больше нет. Обновите список");
                return;
            }
            // A failure to select in the model is ignored so that the editor can still be opened.
            if (_uidoc != null) try { _uidoc.Selection.SetElementIds(ids); } catch { }
            SelectedTab = 6;
            // The row is looked up by apartment key together with the first room id found.
            ApartmentRowViewModel row = FindRow(apartment.Key, ids[0]);
            if (row == null)
            {
                Say("Квартиры нет в списке «Редактора». Смените область или нажмите «Обновить»");
                return;
            }
            // A row hidden by the editor's filters cannot be selected, so the reason is reported
            // instead.
            if (!Passes(row))
            {
                Say("Квартира " + row.ShortName + " скрыта поиском или галочкой «только заблокированные»");
                return;
            }
            // The view is rebuilt only when a collapsed group had to be expanded to reveal the
            // row.
            if (ExpandGroupsOf(row)) RebuildEditorView();
            SelectedApartment = row;
            if (!string.IsNullOrEmpty(hint)) Say(hint);
        }

        // Переключить логическое свойство по его имени
        public void ToggleByName(string name)
        {
            // Only public instance properties are found this way; an unknown name or a non-bool
            // property is ignored.
            System.Reflection.PropertyInfo property = GetType().GetProperty(name);
            if (property == null || property.PropertyType != typeof(bool)) return;
            property.SetValue(this, !(bool)property.GetValue(this, null), null);
        }
        public ICommand CreateParametersCommand { get; private set; }
        public ICommand ShowParameterListCommand { get; private set; }
        public ICommand SaveMappingToModelCommand { get; private set; }
        public ICommand SaveMappingAsDefaultCommand { get; private set; }
        public ICommand AllowGroupValuesCommand { get; private set; }
        public ICommand RecreateParametersCommand { get; private set; }
        /// <summary>
        /// Sets up the parameter commands and a view grouped by GroupTitle over Parameters. It must
        /// run once, since each call adds another grouping to the shared default view and another
        /// PropertyChanged handler.
        /// </summary>
        private void InitParamsCommands()
        {
            CreateParametersCommand = new RelayCommand(_ => CreateParameters(), null);
            SaveMappingToModelCommand = new RelayCommand(_ => SaveMappingToModel(), null);
            AllowGroupValuesCommand = new RelayCommand(_ => AllowGroupValues(), null);
            RecreateParametersCommand = new RelayCommand(_ => RecreateParameters(), null);
            ShowParameterListCommand = new UiCommand(_ => ShowParameterList(), null);
            SaveMappingAsDefaultCommand = new UiCommand(_ => SaveMappingAsDefault(), null);
            ParametersView = CollectionViewSource.GetDefaultView(Parameters);
            ParametersView.GroupDescriptions.Add(new PropertyGroupDescription("GroupTitle"));
            ParamService.Resolve(_doc, Settings);
            // Switching UseSystemNumber changes which parameters are required, so their states are
            // evaluated again.
            PropertyChanged += (s, e) => { if (e.PropertyName == "UseSystemNumber") RefreshParameterStates(); };
        }
        public ICollectionView ParametersView { get; private set; }
        public int MissingCount { get; private set; }
        public bool CreateLevelParams
        {
            // The value lives in Settings, so the view model keeps no copy of its own.
            get { return Settings.CreateLevelParams; }
            set { Settings.CreateLevelParams = value; Notify("CreateLevelParams"); }
        }
        // Итог под списком: что именно мешает, а не общая похвала при явных предупреждениях
        public string ParametersHint
        {
            get
            {
                if (_doc == null) return "Откройте проект с помещениями.";
                string text;
                // Missing required parameters take priority; warnings are mentioned only when
                // nothing is missing.
                if (MissingCount > 0)
                    text = "Не хватает обязательных параметров: " + MissingCount
                        + ". Создайте их кнопкой «Создать недостающие» или свяжите с параметрами проекта в списке.";
                else
                {
                    // Rows with StateKind "warn" are those shown as needing a check.
                    int warnings = Parameters.Count(r => r.StateKind == "warn");
                    text = warnings > 0
                        ? "Все обязательные параметры в проекте есть. Проверьте отмеченные: " + warnings + "."
                        : "Все обязательные параметры в проекте есть.";
                }
                // Помещений квартир может не быть: сравнение привязок параметров всё равно работает
                if (_paramSurvey != null && _paramSurvey.NoRooms)
                    text += " Помещений в проекте нет: параметры проверены по привязкам проекта.";
                return text;
            }
        }
        /// <summary>
        /// Visible when any parameter keeps one value across all instances of a group.
        /// </summary>
        public bool GroupsWarningVisible => Parameters.Any(r => r.State != null && r.State.SameInGroups);
        public string GroupsWarningText
        {
            get
            {
                List<ParamRowViewModel> same = Parameters
                    .Where(r => r.State != null && r.State.SameInGroups).ToList();
                if (same.Count == 0) return string.Empty;
                string first = "Параметры одинаковы во всех экземплярах группы: " + same.Count
                    + ". Помещения квартир стоят в группах, и разные значения в эти параметры не запишутся: "
                    + Quoted(same.Select(r => r.State.Name)) + ".";
                // Names that are not AlraDex's own are repeated, because the recreate command does
                // not handle them.
                List<string> foreign = same.Where(r => !r.State.Ours)
                    .Select(r => r.State.Name).ToList();
                if (foreign.Count > 0)
                    first += " Это не параметры AlraDex, пересоздаются только вручную: "
                        + Quoted(foreign) + ".";
                return first;
            }
        }
        /// <summary>
        /// Enables the recreate command only when at least one row reports that it can be
        /// recreated.
        /// </summary>
        public bool CanRecreateParameters => Parameters.Any(r => r.State != null && r.State.CanRecreate);
        public string MappingState
        {
            get
            {
                if (_doc == null) return string.Empty;
                // The line says whether the mapping is stored in the model and adds the count of
                // names edited in the window.
                string state = Settings.HasModelMap
                    ? "Связка сохранена в модели."
                    : "В модели связки нет: имена из профиля и по умолчанию.";
                int edited = Settings.EditedParamCount;
                if (edited > 0) state += " Изменено в окне: " + edited + ".";
                return state;
            }
        }
        /// <summary>
        /// Lists at most five names. Example: 7 names give the first five in quotes, then " и ещё
        /// 2".
        /// </summary>
        private static string Quoted(IEnumerable<string> names)
        {
            List<string> all = names.ToList();
            string text = string.Join(", ", all.Take(5).Select(n => "«" + n + "»"));
            if (all.Count > 5) text += " и ещё " + (all.Count - 5);
            return text;
        }
        /// <summary>
        /// Order matters: settings are remembered before the survey, and the element and storage
        /// ids kept here are what ParamsMatter checks for deletions. Rows are then merged, and each
        /// one gets choices and a state from the same survey.
        /// </summary>
        private void RefreshParameters()
        {
            if (_doc == null) return;
            ParamService.Remember(Settings);
            _paramSurvey = ParamService.Survey(_doc, Settings);
            _paramElements = ParameterElementIds();
            _mappingStorage = DocumentMapping.StorageIds(_doc);
            SyncChoices(RoomParameters, _paramSurvey.Names());
            // Sorts definitions by group, using the original index as a tie-break so their
            // declared order is kept within each group.
            List<ParamDef> items = ApartmentParams.All.Select((d, o) => new { d, o })
                .OrderBy(x => x.d.Group).ThenBy(x => x.o).Select(x => x.d).ToList();
            // Existing rows are matched by Def.Key and reused, and new rows are created with the
            // rename callback.
            List<ParamRowViewModel> merged = RowSync.Merge(Parameters, items,
                r => r.Def.Key, d => d.Key,
                d => new ParamRowViewModel(d, OnParamRenamed), null);
            RowSync.Apply(Parameters, merged);
            bool delivery = DeliveryGuard.Active;
            foreach (ParamRowViewModel row in Parameters)
            {
                row.SetChoices(_paramSurvey.Choices(row.Def.Kind), delivery);
                row.Apply(ParamService.Evaluate(row.Def, Settings, _paramSurvey));
            }
            UpdateParamsSummary();
        }
        // id всех параметров проекта и общих параметров
        private List<ElementId> ParameterElementIds()
        {
            // If a collector throws, the ids gathered so far are still returned; an empty list is
            // returned when there is no document.
            List<ElementId> ids = new List<ElementId>();
            if (_doc == null) return ids;
            try
            {
                ids.AddRange(new FilteredElementCollector(_doc).OfClass(typeof(ParameterElement)).ToElementIds());
                ids.AddRange(new FilteredElementCollector(_doc)
                    .OfClass(typeof(SharedParameterElement)).ToElementIds());
            }
            catch { }
            // Distinct removes ids that both collectors return.
            return ids.Distinct().ToList();
        }
        /// <summary>
        /// Decides whether a watch scan can affect parameter states: a whole or element-free scan,
        /// or changes to parameters or storages. It also counts deletion of known parameter or
        /// mapping-storage ids, model group changes, and room changes while apartment rooms stand
        /// in groups.
        /// </summary>
        private bool ParamsMatter(WatchScan scan)
        {
            // параметры, хранилища, удаление известных параметров и хранилищ связки,
            // группы моделей и помещения квартир в группах
            return _doc != null && (scan.Whole || scan.NoElements
                || scan.Touches(typeof(ParameterElement), typeof(DataStorage))
                || scan.DeletedAny(_paramElements) || scan.DeletedAny(_mappingStorage)
                || scan.Touches(BuiltInCategory.OST_IOSModelGroups)
                || (scan.Rooms.Count > 0 && _paramSurvey != null
                    && _paramSurvey.ApartmentRoomsInGroups));
        }
        /// <summary>
        /// Names are resolved before the undo replay and the refresh, so both see the document's
        /// current parameters. Setting ParametersChanged tells later watch handling that the list
        /// changed.
        /// </summary>
        private void ParamsModelChanged(WatchScan scan)
        {
            if (!ParamsMatter(scan)) return;
            ParamService.Resolve(_doc, Settings);
            ReplayMappingUndo(scan);
            RefreshParameters();
            scan.ParametersChanged = true;
        }
        // отмена сохранения связки в модели возвращает изменённые имена в окно,
        // возврат отменённого сохранения снова ставит связку в модель
        private void ReplayMappingUndo(WatchScan scan)
        {
            // _mappingSaves holds saves in order, and _mappingSavesApplied counts how many are in
            // effect. A positive step count is an undo and a negative one is a redo, so the
            // pointer moves between 0 and Count.
            if (_mappingSaves.Count == 0) return;
            bool complete;
            int steps = scan.UndoDepth(MappingTransactions, out complete);
            // When the depth cannot be determined, the history is dropped because it can no longer
            // be matched to the model.
            if (!complete) { _mappingSaves.Clear(); _mappingSavesApplied = 0; return; }
            if (steps > 0)
            {
                int edits = 0;
                // Example: 3 saves applied and 2 undo steps restore the edits of saves 2 and then
                // 1, leaving 1 applied.
                for (int i = 0; i < steps && _mappingSavesApplied > 0; i++)
                {
                    _mappingSavesApplied--;
                    edits += Settings.RestoreEdits(_mappingSaves[_mappingSavesApplied].Edits);
                }
                scan.Notes.Add(edits > 0
                    ? "Сохранение связки в модели отменено: изменённые имена снова только в окне ("
                        + edits.ToString(System.Globalization.CultureInfo.CurrentCulture) + ")"
                    : "Сохранение связки в модели отменено");
            }
            else if (steps < 0)
            {
                // Example: 1 applied and a redo of 1 step puts save 1 back into the model map,
                // leaving 2 applied.
                for (int i = 0; i < -steps && _mappingSavesApplied < _mappingSaves.Count; i++)
                {
                    Settings.KeepAsModelMap(_mappingSaves[_mappingSavesApplied].Saved);
                    _mappingSavesApplied++;
                }
                scan.Notes.Add("Связка снова сохранена в модели");
            }
        }
        /// <summary>
        /// Evaluates states again from the last survey without surveying the document, which is
        /// enough when only settings changed.
        /// </summary>
        private void RefreshParameterStates()
        {
            ParamService.Remember(Settings);
            foreach (ParamRowViewModel row in Parameters)
                row.Apply(ParamService.Evaluate(row.Def, Settings, _paramSurvey));
            UpdateParamsSummary();
        }
        private void UpdateParamsSummary()
        {
            // The summary properties are computed getters, so each is notified by name after the
            // count changes.
            MissingCount = Parameters.Count(r => r.CountsAsMissing);
            Notify("MissingCount");
            Notify("ParametersHint");
            Notify("GroupsWarningVisible");
            Notify("GroupsWarningText");
            Notify("CanRecreateParameters");
            Notify("MappingState");
        }
        private void ChangeParamName(string key, string name)
        {
            // The name is trimmed, and null becomes empty, before it is stored.
            Settings.SetParamName(key, (name ?? string.Empty).Trim());
            RefreshParameterStates();
        }
        /// <summary>
        /// Keeps a snapshot of the mapping entry before the rename. The user is asked only if the
        /// new name points to a present parameter whose fit is Wrong, and declining restores the
        /// snapshot and evaluates again.
        /// </summary>
        private void OnParamRenamed(ParamRowViewModel row, string old, string value)
        {
            string key = row.Def.Key;
            ParamMapEntry before = Settings.ParamEntrySnapshot(key);
            Settings.SetParamName(key, (value ?? string.Empty).Trim());
            RefreshParameterStates();
            ParamState state = row.State;
            if (state == null || !state.Present || state.Fit != ParamFit.Wrong) return;
            // диалог и откат выполняются после возврата из обработчика, а не поверх открытой ячейки
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                string text = "«" + row.Def.Name + "» связан с параметром «" + state.Name + "»: "
                    + state.FitNote + "."
                    + Environment.NewLine + Environment.NewLine + "Оставить эту связь?";
                if (TelretiaDialog.Confirm(OwnerWindow, text, "AlraDex: Квартирография")) return;
                Settings.RestoreParamEntry(key, before);
                RefreshParameterStates();
                Say("Связь не изменена");
            }));
        }
    }
}
