/*
 * Tracks which apartments have drifted from their last calculation and fills each table row's
 * columns from the numbering and classification plans. It also drives the stage list (check,
 * assembly, calc, numbering, classification) and the run-all chain, and wires table sorting and
 * the commands of the selected-apartment card. TrackStaleness and SettleKeys keep `_staleness` and
 * `_signed` in step with the shown rows, and RefreshTableColumns reads those marks together with
 * `_manualKeys`. RunAll calls assembly, CalcStep, NumberStep and ClassifyStep in that order
 * through RunAllStep and stops at the first step that reports a stop. InitStages and InitTable
 * create the commands, so they must run before the view binds to them.
 */
using Apartments.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using AlraDex.Apartments.Models;
using AlraDex.Apartments.Services;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using Autodesk.Revit.DB.Architecture;

namespace AlraDex.Apartments.ViewModels
{
    /// <summary>
    /// Квартирография: шаги проверки, сборки, расчёта, нумерации и классификации
    /// и таблица квартир.
    /// </summary>
    public partial class ApartmentsViewModel :
        INotifyPropertyChanged, IWatchesModel, IWatchRelevance, IFollowsRevit
    {
        /// <summary>
        /// Summarises where classification will write, using only tables marked Enabled. Targets
        /// are trimmed and de-duplicated ignoring case. For example, enabled targets "Class", "
        /// class" and "" give "Запись в параметр Class." followed by " Без целевого параметра: 1.".
        /// </summary>
        public string ClassifyTargetsText
        {
            get
            {
                var checks = Tables.Where(t => t.Enabled).ToList();
                // With no enabled table, a fixed message replaces the summary entirely.
                if (checks.Count == 0)
                {
                    return "Ни одна таблица не отмечена.";
                }
                var targets = checks
                    .Select(t => t.TargetParameter?.Trim())
                    .Where(t => !string.IsNullOrEmpty(t))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // The singular or plural wording depends on how many distinct targets remain. With
                // no targets the text starts empty, so the blank-count sentence below gets no
                // leading space.
                var text = targets.Count == 0
                    ? string.Empty
                    : (targets.Count == 1 ? "Запись в параметр " : "Запись в параметры ") + string.Join(", ", targets) + ".";
                // Whitespace-only targets were dropped from the list above by Trim, and they are
                // counted here as missing.
                var empty = checks.Count(t => string.IsNullOrWhiteSpace(t.TargetParameter));
                if (empty > 0)
                {
                    text += (text.Length > 0 ? " " : string.Empty) + "Без целевого параметра: " +
                        empty.ToString(System.Globalization.CultureInfo.CurrentCulture) + ".";
                }
                return text;
            }
        }

        /// <summary>
        /// Only the column matching the current EditorSort gets an arrow: ↓ when descending, ↑
        /// otherwise.
        /// </summary>
        private string TableHead(EditorSortKind kind, string title)
        {
            if (kind != EditorSort)
            {
                return title;
            }
            return title + (EditorSortDescending ? " ↓" : " ↑");
        }

        /// <summary>
        /// Conflict-part rows are left out of the apartment count. The stale count and the
        /// checked-visible count are passed alongside it.
        /// </summary>
        public string TableCountText =>
            Pluralizer.FormatSummary(
                _allRows.Count(r => !r.IsConflictPart),
                _staleness.Count,
                _checkedVisible);

        /// <summary>
        /// Сколько квартир отстали от расчёта.
        /// </summary>
        public int StaleCount => _staleness.Count;

        public bool HasChecked => _checkedVisible > 0;

        /// <summary>
        /// Помечает изменившиеся квартиры.
        /// </summary>
        private void TrackStaleness()
        {
            // Collects the keys seen in this pass, so entries for apartments that are no longer
            // shown can be dropped afterwards.
            var present = new HashSet<string>(StringComparer.CurrentCulture);
            foreach (var r in _allRows)
            {
                // Conflict parts and rows without a key are neither signed nor kept, so any
                // earlier marks for them are removed below.
                if (r.IsConflictPart || string.IsNullOrEmpty(r.Model.Key))
                {
                    continue;
                }
                var key = r.Model.Key;
                present.Add(key);
                // A new signature is recorded only when the key is new or the row now holds a
                // different model object, compared by reference. An unchanged object keeps the
                // signature it already has.
                if (!_signed.TryGetValue(key, out var signed) || !ReferenceEquals(signed, r.Model))
                {
                    _staleness.SetValue(key, SignatureOf(r.Model));
                    _signed[key] = r.Model;
                }
            }
            // Prunes `_staleness` down to the keys present in the table.
            _staleness.RetainKeys(present);
            // Погасшие квартиры забываются.
            foreach (var key in _signed.Keys.Where(k => !present.Contains(k)).ToList())
            {
                // Iterates over a ToList copy, because removing from `_signed` while enumerating
                // its Keys would throw.
                _signed.Remove(key);
            }
            Notify(nameof(StaleCount));
            Notify(nameof(TableCountText));
            // The Calc stage facts include StaleCount, so the stage badges are recomputed after
            // the counts change.
            RefreshStages();
        }

        /// <summary>
        /// Подпись квартиры по её помещениям.
        /// </summary>
        internal static string SignatureOf(ApartmentEntry apartment) =>
            StaleTrackingCache.BuildReport(apartment.Rooms.Select(r => new RoomPrint(
                r.Id != null ? ElementIds.Number(r.Id) : 0L,
                r.Purpose,
                (int)r.Kind,
                r.Factor,
                r.Mezzanine,
                r.RawArea,
                r.LevelName)));

        /// <summary>
        /// Снимает с квартир пометки устаревания и ручной правки.
        /// </summary>
        private void SettleKeys(IEnumerable<string> keys)
        {
            // A null key list returns without sending any notifications.
            if (keys == null)
            {
                return;
            }
            // GroupBy keeps the first row per key, so ToDictionary cannot fail on duplicate keys.
            // Conflict parts and keyless rows are excluded.
            var shown = _allRows
                .Where(r => !r.IsConflictPart && r.Model.Key != null)
                .GroupBy(r => r.Model.Key, StringComparer.CurrentCulture)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.CurrentCulture);
            // Empty keys and duplicate keys are skipped.
            foreach (var key in keys.Where(k => !string.IsNullOrEmpty(k)).Distinct(StringComparer.CurrentCulture))
            {
                // The manual mark is removed even for keys that are not shown. The signature is
                // re-recorded only for shown rows, from their current model.
                _manualKeys.Remove(key);
                if (shown.TryGetValue(key, out var row))
                {
                    _staleness.Set(key, SignatureOf(row.Model));
                    _signed[key] = row.Model;
                }
            }
            Notify(nameof(StaleCount));
            Notify(nameof(TableCountText));
            // Columns are refilled so the rows' stale and manual flags reflect the settled keys.
            RefreshTableColumns();
            RefreshStages();
        }

        /// <summary>
        /// После ручной правки снимает пометки с пересчитанных квартир.
        /// </summary>
        private void SettleEdited(EditResult result, IEnumerable<string> keys)
        {
            // Nothing is settled when the edit was rolled back, when nothing was recalculated, or
            // when either argument is null.
            if (result == null || result.RolledBack || result.Recalculated == 0 || keys == null)
            {
                return;
            }
            // Keys that were not recalculated or that hit conflicts keep their marks. For example,
            // keys A, B and C with NotRecalculated {B} and Conflicts {C} settle only A.
            var skipped = new HashSet<string>(
                result.NotRecalculated.Concat(result.Conflicts),
                StringComparer.CurrentCulture);
            SettleKeys(keys.Where(k => !string.IsNullOrEmpty(k) && !skipped.Contains(k)).ToList());
        }

        /// <summary>
        /// Помечает квартиры с ручной правкой.
        /// </summary>
        private void MarkManual(IEnumerable<string> keys)
        {
            // Empty keys are ignored. The columns are then refilled so the manual flag shows on
            // the affected rows.
            foreach (var key in keys.Where(k => !string.IsNullOrEmpty(k)))
            {
                _manualKeys.Add(key);
            }
            RefreshTableColumns();
        }

        /// <summary>
        /// Заново заполняет колонки таблицы.
        /// </summary>
        private void RefreshTableColumns()
        {
            var digits = Settings.RoundDigits;
            // Maps each key to the first non-null numbering plan found in NumberRows. Later rows
            // with the same key are ignored.
            var plans = new Dictionary<string, NumberingService.NumberPlan>(StringComparer.CurrentCulture);
            foreach (var row in NumberRows)
            {
                if (row.Plan != null && !plans.ContainsKey(row.Key))
                {
                    plans[row.Key] = row.Plan;
                }
            }
            // The same first-wins mapping is built for the classification plans.
            var classification = new Dictionary<string, ClassifyService.ClassifyPlan>(StringComparer.CurrentCulture);
            foreach (var row in ClassifyPlan)
            {
                if (row.Plan != null && !classification.ContainsKey(row.Key))
                {
                    classification[row.Key] = row.Plan;
                }
            }
            foreach (var r in _allRows)
            {
                // Plan lookups use the key passed through QuickFixRules.Clean, while the stale and
                // manual flags below use the raw Model.Key.
                var key = QuickFixRules.Clean(r.Model.Key);
                plans.TryGetValue(key, out var plan);
                classification.TryGetValue(key, out var classPlan);

                // A new assembled value is shown only when the plan reports a change. Otherwise
                // the column is empty.
                var assembledNow = plan != null && plan.Changed ? plan.Now : string.Empty;
                // The assembly column is flagged stale when numbering as a whole is stale, or when
                // the plan was built for a different model object than the row now holds, for
                // example after a reload.
                var assemblyStale = plan != null && (_numberingStale || !ReferenceEquals(plan.Apartment, r.Model));
                var classifiedNow = classPlan != null && classPlan.Changed ? classPlan.Now : string.Empty;
                // The classification column follows the same rule, using `_classifyStale` and the
                // classification plan's apartment.
                var classifyStale = classPlan != null && (_classifyStale || !ReferenceEquals(classPlan.Apartment, r.Model));

                // Conflict-part rows never receive the stale or manual flags.
                r.SetTable(
                    digits,
                    assembledNow,
                    assemblyStale,
                    classPlan != null ? classPlan.Was : string.Empty,
                    classifiedNow,
                    classifyStale,
                    !r.IsConflictPart && _staleness.ContainsStale(r.Model.Key),
                    !r.IsConflictPart && _manualKeys.Contains(r.Model.Key));
            }
            // Refreshes the card because the selected row's columns may have changed.
            NotifyCard();
        }

        // ===== Выбор шага =====

        /// <summary>
        /// Выбранный шаг. То же, что <see cref="RemarkFilter"/>.
        /// </summary>
        public RemarkStage? SelectedStage
        {
            // SelectedStage is only another view of RemarkFilter. Setting it goes through
            // RemarkFilter, which in turn raises the SelectedStage notification in
            // OnRemarkFilterChanged.
            get => RemarkFilter;
            set => RemarkFilter = value;
        }

        public ICommand SelectStageCommand { get; private set; }

        /// <summary>Запускает все шаги подряд.</summary>
        public ICommand RunAllCommand { get; private set; }

        public string RunAllText => "Всё подряд";

        public string RunAllTip =>
            "Собрать квартиры, посчитать их, пронумеровать и классифицировать по очереди. " +
            "Каждый шаг отменяется в Revit своим Ctrl+Z";

        public bool IsRunningAll
        {
            get => _runningAll;
            private set
            {
                // The notification is raised only when the value actually changes.
                if (_runningAll == value)
                {
                    return;
                }
                _runningAll = value;
                Notify(nameof(IsRunningAll));
            }
        }

        // ===== Строки шагов =====

        /// <summary>
        /// Запускался ли хоть один шаг.
        /// </summary>
        private bool AnyStageRan => StageItems.Any(s => s.Ran);

        private void InitStages()
        {
            // One StageItem is created per entry of RemarkRules.Stages, in that order.
            foreach (var stage in RemarkRules.Stages)
            {
                StageItems.Add(new StageItem(stage));
            }
            SelectStageCommand = new UiCommand(p =>
            {
                var stage = StageOf(p);
                // Повторный щелчок по выбранному шагу снимает выбор.
                RemarkFilter = stage.HasValue && stage == RemarkFilter ? (RemarkStage?)null : stage;
            });
            // Run-all is enabled only with an open document, while no chain is running, and when
            // SectionsUnlocked is true.
            RunAllCommand = new RelayCommand(_ => RunAll(), _ => _doc != null && !_runningAll && SectionsUnlocked);
            RefreshStages();
        }

        private void OnRemarkFilterChanged()
        {
            Notify(nameof(SelectedStage));
            foreach (var s in StageItems)
            {
                // Keeps each item's IsSelected flag in step with the filter.
                s.IsSelected = RemarkFilter == s.Stage;
            }
        }

        /// <summary>
        /// Заново считает все шаги из фактов.
        /// </summary>
        private void RefreshStages()
        {
            foreach (var item in StageItems)
            {
                var facts = StageFactsOf(item.Stage);
                item.Set(
                    facts.Ran,
                    RemarkRules.Badge(item.Stage, facts),
                    RemarkCounts[(int)item.Stage],
                    RemarkFilter == item.Stage);
            }
        }

        /// <summary>
        /// Факты одного шага: сделан ли, его замечания и число квартир.
        /// </summary>
        private StageFacts StageFactsOf(RemarkStage stage)
        {
            switch (stage)
            {
                case RemarkStage.Check:
                    // The Check stage reports only whether it ran, its issue count and its stale
                    // flag, with no apartment count.
                    return new StageFacts { Ran = _checked, Remarks = Issues.Count, Stale = _checkStale };
                case RemarkStage.Assembly:
                    return new StageFacts { Ran = _assembled, Remarks = Problems.Count, Apartments = Apartments.Count, Stale = _assemblyStale };
                case RemarkStage.Calc:
                    // Calc facts are derived from the full row list: total rows, remark rows,
                    // finished rows, whether any calc staleness is set, and the number of stale
                    // apartments.
                    return RemarkRules.CalcFacts(
                        _calcRowsAll.Count,
                        _calcRowsAll.Count(IsRemark),
                        _calcRowsAll.Count(r => r.State == CalcRowState.Done),
                        _calcStale != CalcStale.None,
                        StaleCount);
                case RemarkStage.Numbering:
                    return new StageFacts
                    {
                        Ran = NumberRows.Count > 0,
                        Remarks = NumberRows.Count(IsRemark),
                        Apartments = NumberRows.Count(r => r.Plan != null),
                        Stale = _numberingStale,
                    };
                case RemarkStage.Classify:
                    // Plan rows that are remarks are counted both as remarks and as unmatched and
                    // are left out of the apartment count. For example, 10 plan rows, 2 remarks
                    // and 1 problem give Remarks 3, Unmatched 2 and Apartments 8.
                    var classifyRemarks = ClassifyPlan.Count(IsRemark);
                    return new StageFacts
                    {
                        Ran = ClassifyShown,
                        Remarks = ClassifyProblems.Count + classifyRemarks,
                        Unmatched = classifyRemarks,
                        Apartments = ClassifyPlan.Count - classifyRemarks,
                        Stale = _classifyStale,
                    };
                default:
                    // Any other stage value yields default facts.
                    return new StageFacts();
            }
        }

        /// <summary>Сборка, расчёт, нумерация и классификация подряд: что записано, отменяется в Revit по шагу, Ctrl+Z.</summary>
        private void RunAll()
        {
            // Guards against starting the chain without a document or while a chain is already
            // running.
            if (_doc == null || _runningAll)
            {
                return;
            }
            // Declining the confirmation exits before any step runs.
            if (!TelretiaDialog.Confirm(OwnerWindow, RunAllQuestion(), "AlraDex: Квартирография"))
            {
                return;
            }
            var lines = new List<string>();
            string stopped = null;
            // The flag is reset in finally, so the command becomes available again even if
            // something in the chain throws.
            IsRunningAll = true;
            try
            {
                // Assembly reports success through its return value, and its report text becomes
                // the step outcome either way.
                stopped = RunAllStep(0, lines, () => Assemble(true, out var report) ? Done(report) : Stop(report));
                // Остановившись, цепочка не идёт дальше.
                if (stopped == null)
                {
                    // Each later step runs only while no earlier step returned stop text.
                    stopped = RunAllStep(1, lines, CalcStep);
                }
                if (stopped == null)
                {
                    stopped = RunAllStep(2, lines, NumberStep);
                }
                if (stopped == null)
                {
                    stopped = RunAllStep(3, lines, ClassifyStep);
                }
            }
            finally
            {
                IsRunningAll = false;
            }
            // Stage badges are refreshed once, after the whole chain has finished.
            RefreshStages();
            var text = string.Join(Environment.NewLine, lines);
            if (stopped != null)
            {
                text += Environment.NewLine + Environment.NewLine +
                    "Цепочка остановлена. Что уже записано, отменяется в Revit по шагу, Ctrl+Z.";
            }
            TelretiaDialog.Message(OwnerWindow, text, "AlraDex: Квартирография");
            // The status line carries the stopping step's own text.
            Say(stopped == null ? "Все шаги выполнены" : "Цепочка остановлена: " + stopped);
        }

        private string RunAllQuestion()
        {
            // Numbers the steps from 1 using RunAllSteps.
            var text = "Выполнить по порядку:" + Environment.NewLine +
                string.Join(Environment.NewLine, RunAllSteps.Select((s, i) => (i + 1) + ". " + s)) +
                Environment.NewLine + Environment.NewLine +
                "Каждый шаг отменяется в Revit своим Ctrl+Z. Если шаг не выйдет, цепочка остановится.";
            // SyncSource runs before Rooms() and before `_activeSource` is passed to the scan.
            SyncSource();
            var rooms = Rooms();
            if (rooms.Count == 0)
            {
                // With no rooms, or with a clean quick scan, the plain question is returned.
                return text;
            }
            var report = CheckService.QuickScan(_doc, rooms, Settings, _activeSource);
            if (report.Clean)
            {
                return text;
            }
            // Warns with the invalid and unplaced counts from the quick scan.
            return text + Environment.NewLine + Environment.NewLine +
                "В проверке есть замечания: " + report.Invalid + ", неразмещённых помещений: " + report.Unplaced +
                ". Такие помещения в квартиры не попадут.";
        }

        private static StepOutcome Done(string text) => new StepOutcome { Text = text };

        private static StepOutcome Stop(string text) => new StepOutcome { Text = text, Stopped = true };

        /// <summary>
        /// Один шаг цепочки с записью в журнал. Исключение шага останавливает цепочку
        /// с его объяснением.
        /// </summary>
        private string RunAllStep(int index, List<string> lines, Func<StepOutcome> step)
        {
            StepOutcome outcome;
            try
            {
                // An exception from the step is turned into a stopped outcome carrying the
                // explanation from RevitErrors.Explain, so it never leaves RunAll.
                outcome = step();
            }
            catch (Exception ex)
            {
                outcome = Stop(RevitErrors.Explain(ex));
            }
            // Blank outcome text falls back to "не выполнено" for a stop and "готово" otherwise.
            var text = string.IsNullOrWhiteSpace(outcome.Text)
                ? (outcome.Stopped ? "не выполнено" : "готово")
                : outcome.Text.Trim();
            // The index both numbers the line and selects the step name, so RunAllSteps needs
            // entries for indexes 0 to 3.
            lines.Add((index + 1) + ". " + RunAllSteps[index] + ": " + text);
            // Returns the text only on a stop. RunAll treats null as "continue".
            return outcome.Stopped ? text : null;
        }

        /// <summary>
        /// Расчёт как шаг цепочки. Шаг не состоялся, если не посчитана ни одна квартира.
        /// </summary>
        private StepOutcome CalcStep()
        {
            var before = _calcRowsAll;
            // `_chainCalc` is cleared before Calculate so that only a result set during this call
            // is read. It is cleared again afterwards so it does not carry over.
            _chainCalc = null;
            Calculate();
            var result = _chainCalc;
            _chainCalc = null;
            // If `_calcRowsAll` is still the same list object, Calculate produced no new rows and
            // the step stops.
            if (ReferenceEquals(before, _calcRowsAll))
            {
                return Stop("расчёт не выполнен");
            }
            var rows = _calcRowsAll;
            if (rows.Count == 0)
            {
                return Stop(CalcNothingToCalculate);
            }
            var done = rows.Count(r => r.State == CalcRowState.Done);
            var failed = rows.Count(r => r.State == CalcRowState.Failed);
            // A run where every row failed or was skipped stops the chain.
            if (done == 0)
            {
                return Stop("не посчитано ни одной квартиры, причины в списке замечаний");
            }
            var skipped = rows.Count(r => r.State == CalcRowState.Skipped);
            // For example, 5 done, 1 failed and 2 skipped give "посчитано квартир 5, не посчитано
            // 1, причины в списке замечаний, пропущено 2 (…)".
            var text = "посчитано квартир " + done;
            if (failed > 0)
            {
                text += ", не посчитано " + failed + ", причины в списке замечаний";
            }
            if (skipped > 0)
            {
                text += ", пропущено " + skipped + " (заблокированы или назначение не из списка квартир)";
            }
            // A rolled-back write stops the chain even though rows were calculated.
            if (result != null && result.RolledBack)
            {
                return Stop(FailureText(text, result));
            }
            // Without a write result, the summary alone is reported as done.
            return result == null ? Done(text) : Failures(text, result);
        }

        /// <summary>Нумерация как шаг цепочки.</summary>
        private StepOutcome NumberStep()
        {
            // PlanNumbers fills NumberRows. Only rows that got a plan are applied.
            var report = PlanNumbers();
            var plans = NumberRows.Where(r => r.Plan != null).Select(r => r.Plan).ToList();
            if (plans.Count == 0)
            {
                // With nothing to number, the planner's report becomes the stop reason, or a fixed
                // text when the report is blank.
                return Stop(string.IsNullOrWhiteSpace(report) ? "нумеровать нечего" : RemarkRules.Sentence(report));
            }
            // When every plan is Held, nothing is written and the step still succeeds.
            if (plans.All(p => p.Held))
            {
                return Done("все квартиры заблокированы и сохранили свои номера");
            }
            var pass = NumberingService.Apply(_doc, plans, Settings);
            var text = pass.Summary("пронумеровано");
            if (pass.RolledBack)
            {
                return Stop(FailureText(text, pass));
            }
            // Apartments are reloaded only after a write that was not rolled back.
            Reload();
            return Failures(text, pass);
        }

        /// <summary>
        /// Классификация как шаг цепочки. Перед записью квартиры перечитываются из Revit.
        /// </summary>
        private StepOutcome ClassifyStep()
        {
            // `_classifying` is set only for the duration of Reload and is cleared even if Reload
            // throws.
            _classifying = true;
            try
            {
                Reload();
            }
            finally
            {
                _classifying = false;
            }
            // The classification plan is built from the freshly reloaded entries.
            ClassifyFromEntries(false);
            if (ClassifyPlan.Count == 0)
            {
                // An empty plan stops the chain only when there are classification problems.
                return ClassifyProblems.Count > 0
                    ? Stop("замечаний " + ClassifyProblems.Count + ", классифицировать нечего")
                    : Done("классифицировать нечего");
            }
            var pass = WriteClassify();
            var text = pass.Summary("классифицировано");
            if (pass.RolledBack)
            {
                return Stop(FailureText(text, pass));
            }
            // Plan rows that are remarks had no matching condition and are reported as a count
            // after the write.
            var skipped = ClassifyPlan.Count(IsRemark);
            if (skipped > 0)
            {
                text += ", без подходящего условия " + skipped;
            }
            return Failures(text, pass);
        }

        /// <summary>
        /// Итог записи шага. Отказы части помещений попадают в итог, но шаг состоялся.
        /// </summary>
        private static StepOutcome Failures(string summary, OperationResult result)
        {
            // Partial failures are listed in the text, but the step still counts as done.
            return Done(result.Failures.Count > 0 ? FailureText(summary, result) : summary);
        }

        /// <summary>
        /// Итог шага вместе с причинами отказа.
        /// </summary>
        private static string FailureText(string summary, OperationResult result)
        {
            // At most the first five failures are listed, each on its own line and indented by
            // three spaces. With seven failures, five appear.
            return result.Failures.Count == 0
                ? summary
                : summary + Environment.NewLine + string.Join(Environment.NewLine, result.Failures.Take(5).Select(f => "   " + f));
        }

        #region Table
        public bool TableShown
        {
            get => _tableShown;
            set
            {
                // The notification is raised only when the value changes.
                if (_tableShown == value)
                {
                    return;
                }
                _tableShown = value;
                Notify(nameof(TableShown));
            }
        }

        /// <summary>
        /// True when either Show6 or the table is visible.
        /// </summary>
        private bool EditorListShown => Show6 || TableShown;

        public ICommand CardShowCommand { get; private set; }
        public ICommand CardRecalcCommand { get; private set; }
        public ICommand CardLockCommand { get; private set; }
        public ICommand CardWriteAreasCommand { get; private set; }
        public ICommand CardResetAreasCommand { get; private set; }
        public ICommand SortTableCommand { get; private set; }

        private void InitTable()
        {
            // Card commands reuse the multi-row operations on a list of zero or one rows from
            // CardRows, and are enabled only while an apartment is selected.
            CardShowCommand = new RelayCommand(
                _ => ShowApartment(_selectedApartment),
                _ => _selectedApartment != null);
            CardRecalcCommand = new RelayCommand(
                _ => RecalcRows(CardRows()),
                _ => _selectedApartment != null);
            CardLockCommand = new RelayCommand(
                _ => SetLock(CardRows(), !CardLocked),
                _ => _selectedApartment != null);
            // Writing areas additionally requires at least one edited area field. Resetting
            // requires only an edited field.
            CardWriteAreasCommand = new RelayCommand(
                _ => WriteAreas(CardAreaFields, CardRows()),
                _ => _selectedApartment != null && CardAreaFields.Any(f => f.IsDirty));
            CardResetAreasCommand = new UiCommand(
                _ => ResetCardAreas(),
                _ => CardAreaFields.Any(f => f.IsDirty));
            SortTableCommand = new UiCommand(p => SortTable(p as string));
            // Reacts to this object's own notifications and cascades them into dependent
            // properties.
            PropertyChanged += OnTablePropertyChanged;
        }

        private void OnTablePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // A new selection refreshes the card and reloads its area fields.
                case nameof(SelectedApartment):
                    NotifyCard();
                    RefreshCardAreas();
                    break;
                case nameof(CountText):
                    Notify(nameof(TableCountText));
                    Notify(nameof(HasChecked));
                    break;
                // Numbering or classification changes refill the table's plan columns.
                case nameof(NumberText):
                case nameof(HasClassifyProblems):
                    RefreshTableColumns();
                    break;
                // A sort change re-raises all five header captions, so the arrow moves to the
                // right column.
                case nameof(EditorSort):
                case nameof(EditorSortDescending):
                    Notify(nameof(TableHeadNumber));
                    Notify(nameof(TableHeadLevel));
                    Notify(nameof(TableHeadLiving));
                    Notify(nameof(TableHeadInner));
                    Notify(nameof(TableHeadTotal));
                    break;
            }
        }

        // Заголовок отсортированной колонки показывает направление сортировки.
        public string TableHeadNumber => TableHead(EditorSortKind.Number, "№");
        public string TableHeadLevel => TableHead(EditorSortKind.Level, "Уровень");
        public string TableHeadLiving => TableHead(EditorSortKind.AreaLiving, "Жилая");
        public string TableHeadInner => TableHead(EditorSortKind.AreaInner, "Квартиры");
        public string TableHeadTotal => TableHead(EditorSortKind.AreaTotal, "Общая");
        private void SortTable(string column)
        {
            // The column name must parse as an EditorSortKind. Null or unknown names are ignored.
            if (!Enum.TryParse(column, out EditorSortKind kind))
            {
                return;
            }
            // Clicking the sorted column again flips the direction. A new column always starts
            // ascending, so clicking Level twice gives "Уровень ↑" and then "Уровень ↓".
            if (kind == EditorSort)
            {
                EditorSortDescending = !EditorSortDescending;
            }
            else
            {
                EditorSortDescending = false;
                EditorSort = kind;
            }
        }

        /// <summary>
        /// Returns an empty list when nothing is selected, so the shared operations receive no
        /// rows.
        /// </summary>
        private List<ApartmentRowViewModel> CardRows() =>
            _selectedApartment == null
                ? new List<ApartmentRowViewModel>()
                : new List<ApartmentRowViewModel> { _selectedApartment };

        public bool HasCardApartment => _selectedApartment != null;

        public string CardEmptyText => "Выберите квартиру в таблице или помещение в Revit";

        public string CardTitle
        {
            get
            {
                var row = _selectedApartment;
                if (row == null)
                {
                    return string.Empty;
                }
                // A model with no levels is titled as having one level.
                var levels = row.Model.Levels.Count > 0 ? row.Model.Levels.Count : 1;
                return Pluralizer.FormatApartmentTitle(row.SortName, row.Model.Rooms.Count, levels);
            }
        }
        #endregion
    }
}
