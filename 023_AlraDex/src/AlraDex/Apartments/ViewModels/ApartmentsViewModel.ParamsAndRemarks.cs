/*
 * Handles the apartments module's parameter-maintenance commands and the combined remarks panel.
 * The parameter commands follow one pattern: filter the rows in Parameters by their State, ask for
 * confirmation where the document will change, call ParamService, then re-resolve and refresh the
 * rows and report through Say and Toast. Saving the mapping writes it to the document and appends
 * it to _mappingSaves, whose entries past _mappingSavesApplied are dropped first. The remarks
 * panel merges report rows from the check, assembly, calculation, numbering and classification
 * stages into Remarks. Any change to those sources only starts a zero-interval background
 * DispatcherTimer, so a burst of changes leads to one RebuildRemarks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Apartments.Models;
using AlraDex.Apartments.Services;
using AlraDex.Core;
using AlraDex.Core.Presets;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using MessageBox = AlraDex.Core.Views.TelretiaDialog;
using Level = Autodesk.Revit.DB.Level;

namespace AlraDex.Apartments.ViewModels
{
    /// <summary>
    /// Модуль «Квартирография» (домен raskladka: параметры, классификация, проверка,
    /// расчёт, нумерация).
    /// </summary>
    public partial class ApartmentsViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance, IFollowsRevit
    {
        /// <summary>
        /// Only rows whose State says the parameter is absent and not marked as unneeded count as
        /// missing; rows with a null State are skipped. Only keys under AlraDex's own name reach
        /// ParamService.CreateMissing, and mapped foreign names are just reported.
        /// </summary>
        private void CreateParameters()
        {
            if (_doc == null)
            {
                return;
            }

            // Refreshing first makes the State values reflect the current document before they are
            // filtered.
            RefreshParameters();
            var missing = Parameters.Where(r => r.State != null && !r.State.Present && !r.State.NotNeeded).ToList();

            // Параметры уровней без галочки «и параметры по уровням» кнопка не создаёт: они нужны
            // только многоуровневым квартирам, а создание увело бы их выбор к обычным.
            var shown = missing.Where(r => r.Def.Group != ParamGroup.PerLevel || Settings.CreateLevelParams).ToList();
            // Counts only per-level parameters with AlraDex's own name that are being held back.
            // It is used to explain why nothing or fewer were added.
            int hidden = Settings.CreateLevelParams
                ? 0
                : missing.Count(r => r.Def.Group == ParamGroup.PerLevel && r.State.OwnName);
            // Only keys that carry AlraDex's own name can be created. Keys mapped to another name
            // are only reported, because that parameter must come from the user's file.
            var defs = shown.Where(r => r.State.OwnName).Select(r => r.Def).ToList();
            // For foreign rows the reported text is the mapped parameter name, not the AlraDex
            // key.
            var foreign = shown.Where(r => !r.State.OwnName).Select(r => r.State.Name).ToList();

            // With nothing creatable there is no confirmation. A foreign-only case gets an
            // explanatory dialog, and otherwise the status line says why, depending on whether
            // per-level parameters were held back.
            if (defs.Count == 0)
            {
                if (foreign.Count > 0)
                {
                    MessageBox.Message(OwnerWindow, "Параметров AlraDex для добавления нет."
                        + Environment.NewLine + Environment.NewLine + ParamsForeignLine(foreign), "AlraDex: Квартирография");
                    return;
                }

                Say(hidden > 0
                    ? "Добавлять нечего. Параметры по уровням добавляются с галочкой «и параметры по уровням»"
                    : "Добавлять нечего: все параметры уже есть");
                return;
            }

            // The count word comes from ParamsCountWord, so 3 gives "3 параметра" and 11 gives "11
            // параметров".
            var question = "Добавить в проект " + defs.Count + " " + ParamsCountWord(defs.Count, "параметр", "параметра", "параметров")
                + " AlraDex?" + Environment.NewLine + "Ваш файл общих параметров не изменится.";
            if (hidden > 0)
            {
                question += Environment.NewLine + Environment.NewLine + "Параметры по уровням квартиры (" + hidden
                    + ") не добавятся: они нужны только многоуровневым квартирам. Чтобы добавить и их, отметьте «и параметры по уровням».";
            }

            if (foreign.Count > 0)
            {
                question += Environment.NewLine + Environment.NewLine + ParamsForeignLine(foreign);
            }

            // Declining leaves the document untouched and refreshes nothing.
            if (!MessageBox.Confirm(OwnerWindow, question, "AlraDex: Квартирография"))
            {
                return;
            }

            var result = ParamService.CreateMissing(_doc, Settings, defs);
            // Failures are listed before plain notes, and the dialog shows at most the first 10
            // combined lines.
            var notes = result.Failures.Concat(result.Notes).ToList();
            if (notes.Count > 0)
            {
                MessageBox.Message(OwnerWindow, result.Summary + Environment.NewLine + Environment.NewLine
                    + string.Join(Environment.NewLine, notes.Take(10)), "AlraDex: Квартирография");
            }

            // Resolve runs before RefreshParameters, so the rows read the newly created parameters
            // and not the pre-creation state.
            ParamService.Resolve(_doc, Settings);
            RefreshParameters();
            Say(result.Summary);
            Toast(result.Summary);
        }

        /// <summary>
        /// Builds the shared explanation for keys mapped to foreign names, quoting the names
        /// through Quoted.
        /// </summary>
        private static string ParamsForeignLine(IList<string> names)
        {
            return "Не добавятся ключи, связанные с другими параметрами: " + Quoted(names)
                + ". Таких параметров в проекте нет, а AlraDex добавляет только свои. Добавьте их из файла общих"
                + " параметров компании или верните ключам имена AlraDex в списке.";
        }

        /// <summary>
        /// Picks the Russian plural form from the last two digits of the absolute count. 11–14
        /// always take the many form, and otherwise the last digit decides. For example, 21 gives
        /// tail 21, last digit 1, so one; 112 gives tail 12, so many; 104 gives tail 4, so few; 0
        /// falls to default, so many.
        /// </summary>
        private static string ParamsCountWord(int count, string one, string few, string many)
        {
            int tail = Math.Abs(count) % 100;
            if (tail >= 11 && tail <= 14)
            {
                return many;
            }

            switch (tail % 10)
            {
                case 1:
                    return one;
                case 2:
                case 3:
                case 4:
                    return few;
                default:
                    return many;
            }
        }

        /// <summary>
        /// Targets every row whose State reports the same value in groups and asks ParamService to
        /// allow varying values for them. Unlike creation and recreation, it calls no Resolve
        /// afterwards, only RefreshParameters.
        /// </summary>
        private void AllowGroupValues()
        {
            if (_doc == null)
            {
                return;
            }

            var defs = Parameters.Where(r => r.State != null && r.State.SameInGroups).Select(r => r.Def).ToList();
            if (defs.Count == 0)
            {
                Say("Все параметры уже разрешают разные значения в группах");
                return;
            }

            var tx = ParamService.AllowVaryInGroups(_doc, Settings, defs);
            // Done.Count is what the message reports, so the number can be lower than defs.Count
            // when some failed.
            var msg = "Разные значения в группах разрешены: " + tx.Done.Count;
            if (tx.Failures.Count > 0)
            {
                MessageBox.Message(OwnerWindow, msg + Environment.NewLine + Environment.NewLine
                    + string.Join(Environment.NewLine, tx.Failures.Take(10)), "AlraDex: Квартирография");
            }

            RefreshParameters();
            Say(msg);
            Toast(msg);
        }

        /// <summary>
        /// Only rows whose State allows recreation are offered. An empty selection returns without
        /// a message, and the question wording switches between singular and plural on the row
        /// count.
        /// </summary>
        private void RecreateParameters()
        {
            if (_doc == null)
            {
                return;
            }

            var rows = Parameters.Where(r => r.State != null && r.State.CanRecreate).ToList();
            if (rows.Count == 0)
            {
                return;
            }

            // The question lists the parameters by their current State names, quoted together.
            var hashes = Quoted(rows.Select(r => r.State.Name));
            var question = rows.Count == 1
                ? "Пересоздать " + hashes + " с типом «Денежная единица»? Значения помещений вернутся."
                    + Environment.NewLine + Environment.NewLine + "Параметр будет создан заново. Столбцы спецификаций, марки и"
                    + " фильтры, где он был, придётся добавить снова."
                : "Пересоздать с типом «Денежная единица»: " + hashes + "? Значения помещений вернутся."
                    + Environment.NewLine + Environment.NewLine + "Параметры будут созданы заново. Столбцы спецификаций, марки и"
                    + " фильтры, где они были, придётся добавить снова.";
            if (!MessageBox.Confirm(OwnerWindow, question, "AlraDex: Квартирография"))
            {
                return;
            }

            // The definitions, not the names, go to Recreate, and Resolve follows so later lookups
            // see the recreated parameters.
            var result = ParamService.Recreate(_doc, Settings, rows.Select(r => r.Def).ToList());
            var msg = "Пересоздано параметров: " + result.Done.Count;
            if (result.Failures.Count > 0)
            {
                MessageBox.Message(OwnerWindow, msg + Environment.NewLine + Environment.NewLine
                    + string.Join(Environment.NewLine, result.Failures.Take(10)), "AlraDex: Квартирография");
            }

            ParamService.Resolve(_doc, Settings);
            RefreshParameters();
            Say(msg);
            Toast(msg);
        }

        /// <summary>
        /// The effective map and the edited entries are both captured before saving, so the
        /// recorded entry matches exactly what was written. When DocumentMapping.Save fails, its
        /// error is shown and no settings, list or storage ids change.
        /// </summary>
        private void SaveMappingToModel()
        {
            if (_doc == null)
            {
                return;
            }

            var map = Settings.EffectiveParamMap();
            var edits = Settings.EditedEntries();
            string error;
            if (!DocumentMapping.Save(_doc, map, out error))
            {
                MessageBox.Message(OwnerWindow, error, "AlraDex: Квартирография");
                return;
            }

            Settings.KeepAsModelMap(map);
            // Entries after the applied position are discarded before appending. For example, 5
            // entries with _mappingSavesApplied = 3 drop entries 3 and 4, and the new save becomes
            // the fourth.
            if (_mappingSavesApplied < _mappingSaves.Count)
            {
                _mappingSaves.RemoveRange(_mappingSavesApplied, _mappingSaves.Count - _mappingSavesApplied);
            }

            // The map is copied into a new case-insensitive dictionary, so later edits to map do
            // not alter the stored entry.
            _mappingSaves.Add(new MappingSave { Edits = edits, Saved = new Dictionary<string, string>(map, StringComparer.OrdinalIgnoreCase) });
            // Past MappingSavesLimit the oldest entry is removed from the front, keeping the
            // newest saves.
            if (_mappingSaves.Count > MappingSavesLimit)
            {
                _mappingSaves.RemoveAt(0);
            }

            // After appending, the applied position always points past the last entry.
            _mappingSavesApplied = _mappingSaves.Count;
            // The storage ids are re-read after a successful save so later comparisons use the
            // elements just written.
            _mappingStorage = DocumentMapping.StorageIds(_doc);
            RefreshParameterStates();
            Say("Связка сохранена в модели: ключей " + map.Count);
            Toast("Связка сохранена в модели");
        }

        /// <summary>
        /// Keeps the current mapping as the profile map, persists settings, then copies the mapping
        /// into the active preset when one exists. The status line names the preset only when
        /// SavePresetMapping returned its key.
        /// </summary>
        private void SaveMappingAsDefault()
        {
            Settings.KeepAsProfileMap();
            Settings.Save();
            var profile = SavePresetMapping();
            RefreshParameterStates();
            Say(profile != null ? "Связка сохранена по умолчанию и в пресете «" + profile + "»" : "Связка сохранена по умолчанию");
            Toast("Связка сохранена по умолчанию");
        }

        /// <summary>У активного пресета перезаписывается только связка; остальное он хранит своё.</summary>
        private string SavePresetMapping()
        {
            // A blank active profile name means there is no preset to update.
            var name = Settings.ActiveProfile;
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            try
            {
                // The preset is found by case-insensitive comparison in the current culture. The
                // Value check treats a missing or empty entry as no preset.
                var entry = PresetStore.Load(PresetKey).FirstOrDefault(p =>
                    string.Equals(p.Key, name, StringComparison.CurrentCultureIgnoreCase));
                if (entry.Value == null)
                {
                    return null;
                }

                // The preset's own XML is parsed and only its mapping is overwritten, then it is
                // saved back under the key spelling it was stored with.
                var settings = ApartmentsSettings.FromXml(entry.Value);
                Settings.CopyProfileMapTo(settings);
                PresetStore.Save(PresetKey, entry.Key, settings.ToXml());
                return entry.Key;
            }
            catch
            {
                // Any failure while loading, parsing or saving the preset is swallowed, and the
                // caller reports only the default save.
                return null;
            }
        }

        private void ShowParameterList()
        {
            // A fixed file name in the temp folder, so each call writes to the same path.
            var file = Path.Combine(Path.GetTempPath(), "AlraDex-параметры-квартирографии.txt");
            try
            {
                SharedParamFile.WriteAlraDex(file, true);
                // UseShellExecute opens the text file with whatever program the system associates
                // with it.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // On failure the dialog explains the file error, and the success status line is
                // skipped.
                MessageBox.Message(OwnerWindow, "Не удалось открыть список: " + RevitErrors.ExplainFile(file, ex), "AlraDex: Квартирография");
                return;
            }

            Say("Список параметров AlraDex открыт");
        }

        #region Замечания
        // Состав зависит от строк отчётов всех этапов, поэтому обновление общее и с задержкой через диспетчер.
        public ICommand FilterRemarksCommand { get; private set; }
        /// <summary>
        /// Enabled only while the selection holds check-stage issues that can be deleted; remarks
        /// from other stages are ignored by both delete and its test.
        /// </summary>
        public ICommand DeleteSelectedRemarksCommand { get; private set; }
        public ICommand ShowRemarksOnViewCommand { get; private set; }

        /// <summary>
        /// Builds the stage-filtered view over Remarks and the filter chips, with a null-stage chip
        /// first and then one per stage in RemarkRules.Stages order. It also wires the commands,
        /// the coalescing timer and the change subscriptions. It must run before ScheduleRemarks
        /// can do anything, since the timer is null until then.
        /// </summary>
        private void InitRemarks()
        {
            RemarksView = new ListCollectionView(Remarks) { Filter = o =>
            {
                var row = o as RemarkRow;
                return row != null && RemarkRules.Passes(row.Stage, _remarkFilter);
            }};
            RemarkChips.Add(new RemarkChip(null, this));
            foreach (var stage in RemarkRules.Stages)
            {
                RemarkChips.Add(new RemarkChip(stage, this));
            }

            FilterRemarksCommand = new UiCommand(p => RemarkFilter = StageOf(p));
            DeleteSelectedRemarksCommand = new RelayCommand(p => DeleteIssues(CheckRowsOf(RemarksOf(p))),
                p => CheckRowsOf(RemarksOf(p)).Any(i => i.CanDelete));
            // Showing on the view needs at least one remark in total, regardless of the stage
            // filter.
            ShowRemarksOnViewCommand = new RelayCommand(p => ShowRemarksOnView(RemarksOf(p)), _ => Remarks.Count > 0);

            // A zero interval at Background priority defers the rebuild until the dispatcher has
            // finished higher-priority work, so many change events in one pass end up in a single
            // rebuild.
            _remarksTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.Zero };
            _remarksTimer.Tick += (s, e) =>
            {
                // The timer is stopped on its first tick, so each scheduling produces exactly one
                // rebuild.
                _remarksTimer.Stop();
                RebuildRemarks();
            };

            // The flag marks collections whose rows are also watched one by one: CalcRows,
            // NumberRows and ClassifyPlan rows can change their remark state in place, while the
            // other collections are watched only for adds and removals.
            Watch(Issues, false);
            Watch(Problems, false);
            Watch(CalcRows, true);
            Watch(NumberRows, true);
            Watch(ClassifyPlan, true);
            Watch(ClassifyProblems, false);
            PropertyChanged += (s, e) =>
            {
                // Выбор таблицы не меняет состав замечаний и не вызывает пересоздание строк.
                if (e.PropertyName == null || !OwnRemarkProperties.Contains(e.PropertyName))
                {
                    // A null property name, meaning all properties changed, also schedules a
                    // rebuild.
                    ScheduleRemarks();
                }
            };
        }

        /// <summary>
        /// Every collection change schedules a rebuild. For row-watched lists it first brings the
        /// per-row subscriptions in line with the new contents.
        /// </summary>
        private void Watch<T>(ObservableCollection<T> list, bool rows) where T : INotifyPropertyChanged
        {
            list.CollectionChanged += (s, e) =>
            {
                if (rows)
                {
                    Resubscribe(list);
                }
                ScheduleRemarks();
            };
        }

        /// <summary>
        /// Compares the list with _remarkSources by reference. Sources of exactly type T that are
        /// no longer in the list are unsubscribed and forgotten, and the type test leaves rows of
        /// other watched collections alone. New rows are then subscribed.
        /// </summary>
        private void Resubscribe<T>(IEnumerable<T> list) where T : INotifyPropertyChanged
        {
            var now = new HashSet<INotifyPropertyChanged>(list.Cast<INotifyPropertyChanged>(), ByReference.Instance);
            foreach (var gone in _remarkSources.Where(r => r.GetType() == typeof(T) && !now.Contains(r)).ToList())
            {
                gone.PropertyChanged -= OnRemarkSourceChanged;
                _remarkSources.Remove(gone);
            }

            foreach (var row in now)
            {
                // HashSet.Add returns false for a row already tracked, which keeps a row from
                // being subscribed twice.
                if (_remarkSources.Add(row))
                {
                    row.PropertyChanged += OnRemarkSourceChanged;
                }
            }
        }

        /// <summary>
        /// Any property change on a watched row, except FixText, schedules a rebuild.
        /// </summary>
        private void OnRemarkSourceChanged(object sender, PropertyChangedEventArgs e)
        {
            // Черновик задачи на своей строке замечания не меняет и пересоздание полей не требует.
            if (e.PropertyName == "FixText")
            {
                return;
            }

            ScheduleRemarks();
        }

        public ListCollectionView RemarksView { get; private set; }

        /// <summary>
        /// Setting the same value does nothing. Otherwise the view re-filters, and the chips, the
        /// counters and the hook OnRemarkFilterChanged are all updated, in that order.
        /// </summary>
        public RemarkStage? RemarkFilter
        {
            get { return _remarkFilter; }
            set
            {
                if (_remarkFilter == value)
                {
                    return;
                }

                _remarkFilter = value;
                RemarksView?.Refresh();
                foreach (var chip in RemarkChips)
                {
                    chip.Refresh();
                }
                Notify("RemarkFilter");
                NotifyRemarks();
                OnRemarkFilterChanged();
            }
        }

        /// <summary>
        /// Counts all remarks, not just those passing the stage filter.
        /// </summary>
        public int RemarksTotal
        {
            get { return Remarks.Count; }
        }

        /// <summary>
        /// False before InitRemarks has created the view, and also when the filter hides every row.
        /// </summary>
        public bool HasShownRemarks
        {
            get { return RemarksView != null && !RemarksView.IsEmpty; }
        }

        /// <summary>
        /// With a stage filter and some remarks, the stage's own text is shown; for example, filter
        /// Calc with 5 remarks and none from Calc shows the Calc text. Before any check or stage
        /// run, the prompt to press «Проверить» is shown. Otherwise an unfiltered list says there
        /// are no remarks, and a filtered one shows the stage text.
        /// </summary>
        public string RemarksEmptyText
        {
            get
            {
                // Есть замечания, но фильтр этапа пуст: показывается объяснение, а не пустая таблица.
                if (_remarkFilter != null && Remarks.Count > 0)
                {
                    return RemarkRules.CleanStageText(_remarkFilter.Value);
                }

                if (!_checked && !AnyStageRan)
                {
                    return "Нажмите «Проверить»: замечания появятся здесь";
                }

                return _remarkFilter == null
                    ? "Замечаний нет"
                    : RemarkRules.CleanStageText(_remarkFilter.Value);
            }
        }

        /// <summary>
        /// Raises change notices for every computed remark property together, because each of them
        /// depends on Remarks or the filter.
        /// </summary>
        private void NotifyRemarks()
        {
            Notify("RemarkCounts");
            Notify("RemarksTotal");
            Notify("HasShownRemarks");
            Notify("RemarksEmptyText");
        }

        /// <summary>
        /// Starts the timer only when it is idle, so repeated calls before the tick merge into one
        /// rebuild.
        /// </summary>
        private void ScheduleRemarks()
        {
            if (_remarksTimer != null && !_remarksTimer.IsEnabled)
            {
                _remarksTimer.Start();
            }
        }

        /// <summary>
        /// Walks the stages in a fixed order (check, assembly, calc, numbering, classification
        /// problems, classification plan), which becomes the order of the target list. The previous
        /// map keyed by source reference is passed to AddRemarkRow alongside the new one. Rows
        /// whose source disappeared are detached before Remarks is synced and counts, chips and
        /// stage states are refreshed.
        /// </summary>
        private void RebuildRemarks()
        {
            var old = _remarkRows;
            var rows = new Dictionary<object, RemarkRow>(ByReference.Instance);
            var target = new List<RemarkRow>();
            foreach (var row in Issues)
            {
                Add(row, RemarkStage.Check);
            }

            foreach (var row in Problems)
            {
                Add(row, RemarkStage.Assembly);
            }

            foreach (var row in CalcRows.Where(IsRemark))
            {
                Add(row, RemarkStage.Calc);
            }

            foreach (var row in NumberRows.Where(IsRemark))
            {
                Add(row, RemarkStage.Numbering);
            }

            foreach (var row in ClassifyProblems)
            {
                Add(row, RemarkStage.Classify);
            }

            foreach (var row in ClassifyPlan.Where(IsRemark))
            {
                Add(row, RemarkStage.Classify);
            }

            // Строка исчезла — снимается подписка на исчезнувшую строку отчёта.
            foreach (var gone in old)
            {
                if (!rows.ContainsKey(gone.Key))
                {
                    gone.Value.Detach();
                }
            }

            // The new map replaces the old one only after detaching, so the next rebuild compares
            // against this pass.
            _remarkRows = rows;

            // RowSync applies target onto the existing Remarks collection instead of replacing it,
            // so the view and its bindings stay attached to the same instance.
            RowSync.Apply(Remarks, target);
            foreach (var row in target)
            {
                row.Refresh();
            }

            // The counts are taken from target and therefore cover all stages, ignoring the
            // current filter.
            RemarkCounts = RemarkRules.Count(target.Select(r => r.Stage));
            foreach (var chip in RemarkChips)
            {
                chip.Refresh();
            }
            NotifyRemarks();
            RefreshStages();

            // The local function lets each stage loop share old, rows and target without passing
            // them every time.
            void Add(object source, RemarkStage stage)
            {
                AddRemarkRow(source, stage, old, rows, target);
            }
        }

        /// <summary>
        /// Any calculation row not in the Done state counts as a remark.
        /// </summary>
        private static bool IsRemark(CalcRowViewModel row)
        {
            return row != null && row.State != CalcRowState.Done;
        }

        /// <summary>
        /// A numbering row is a remark exactly when NumberingRemark yields non-empty text.
        /// </summary>
        private static bool IsRemark(NumberingRow row)
        {
            return row != null && NumberingRemark(row).Length > 0;
        }

        /// <summary>
        /// A plan row without a Plan is not a remark; one with a Plan is a remark only when it did
        /// not match.
        /// </summary>
        private static bool IsRemark(ClassifyPlanRow row)
        {
            return row != null && row.Plan != null && !row.Plan.Matched;
        }

        /// <summary>
        /// A missing plan is passed as its own flag, and the door and prefix values are read only
        /// when a plan exists, otherwise false and null.
        /// </summary>
        private static string NumberingRemark(NumberingRow row)
        {
            return RemarkRules.NumberingText(row.Plan == null, row.Detail,
                row.Plan != null && row.Plan.DoorMissing, row.Plan != null ? row.Plan.PrefixRemark : null,
                row.LockedSkipped);
        }

        // Выделение таблицы замечаний передаётся таблице проверки.
        public void SetRemarkSelection(System.Collections.IList items)
        {
            // A null selection becomes an empty list. Items other than RemarkRow are dropped, and
            // only the check-issue sources are passed on to the check table's selection.
            _remarkSelection = items == null ? new List<RemarkRow>() : items.OfType<RemarkRow>().ToList();
            SetCheckSelection(CheckRowsOf(_remarkSelection).ToList());
        }

        /// <summary>
        /// Uses the list passed from XAML when there is one, otherwise the stored selection. Either
        /// way it keeps only rows still present in Remarks, so rows removed by a rebuild are
        /// ignored.
        /// </summary>
        private List<RemarkRow> RemarksOf(object parameter)
        {
            var list = parameter as System.Collections.IList;
            return (list != null ? list.OfType<RemarkRow>().ToList() : _remarkSelection).Where(Remarks.Contains).ToList();
        }

        /// <summary>
        /// Maps remarks to their source rows and keeps only check issues, since only those can be
        /// selected in or deleted from the check table.
        /// </summary>
        private static IEnumerable<CheckIssueRow> CheckRowsOf(IEnumerable<RemarkRow> rows)
        {
            return rows.Select(r => r.Source).OfType<CheckIssueRow>();
        }

        // Из XAML приходит этап, его чип, пункт этапа или номер этапа.
        private static RemarkStage? StageOf(object parameter)
        {
            // An int is accepted only inside the range of RemarkRules.Stages and is cast to the
            // enum value with that number; for example, -1 or a value equal to the stage count
            // gives null. Any other parameter type also gives null, which sets RemarkFilter to
            // null.
            switch (parameter)
            {
                case RemarkStage stage:
                    return stage;
                case RemarkChip chip:
                    return chip.Stage;
                case StageItem item:
                    return item.Stage;
                case int index:
                    return index >= 0 && index < RemarkRules.Stages.Count ? (RemarkStage)index : default(RemarkStage?);
                default:
                    return null;
            }
        }
        #endregion
    }
}
