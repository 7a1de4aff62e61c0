/*
 * Builds the main apartments view model: the constructor loads saved settings and source sets,
 * merges them with the organisation folder, wires two one-shot timers, fills the fixed choice
 * lists, initialises every command group and the model watch, and then loads project data in a set
 * order. Tab navigation is gated by a lock: while required parameters are missing or no apartment
 * purposes are set, tabs 3 and above cannot be selected. WatchLock, UpdateLock and the SelectedTab
 * setter keep that lock, the Show flags and the hint text in step. The remaining fields hold
 * per-section state such as row lists, removed-row reserves and selection keys.
 */
using Apartments.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using AlraDex.Apartments.Models;
using AlraDex.Apartments.Services;
using AlraDex.Core;
using AlraDex.Core.Watch;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace AlraDex.Apartments.ViewModels
{
    public partial class ApartmentsViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance, IFollowsRevit
    {
        /// <summary>
        /// Construction order matters: settings are loaded before the org sync, which reads
        /// Settings.OrgFolder, and the sources collection is built only after the sync and
        /// TakeOrgProfile have run. The lock watcher is attached before the first source is
        /// selected and data is reloaded.
        /// </summary>
        public ApartmentsViewModel(UIDocument uidoc)
        {
            _uidoc = uidoc;
            // With a null uidoc, _doc is also null instead of an exception being thrown here.
            _doc = uidoc?.Document;
            Settings = ApartmentsSettings.Load();
            var loadedSets = SourceStore.Load();
            // The sync gets the loaded sets, the owner window handle and a numeric limit. Its
            // result drives both the save below and the closing status message.
            var orgSync = OrgSync.Run(Settings.OrgFolder, loadedSets,
                RevitWindowHandle(), 5000);
            // The source store is written back only when the sync result reports a positive Sets
            // count; otherwise the stored sets are left as they were loaded.
            if (orgSync.Sets > 0) SourceStore.Save(loadedSets);
            TakeOrgProfile(orgSync);
            // The observable collection copies the list as it stands after the sync, so later
            // changes to loadedSets do not reach _sources.
            _sources = new System.Collections.ObjectModel.ObservableCollection<SourceSet>(loadedSets);
            // This is a one-shot status timer: each Start shows the status for four seconds, and
            // the Tick handler stops the timer before hiding the status, so it fires once per
            // start.
            _statusTimer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(4) };
            _statusTimer.Tick += (s, e) =>
            {
                var t = s as DispatcherTimer;
                if (t != null) t.Stop();
                StatusVisible = false;
            };
            // Подсказка области обращается к Revit через очередь, поэтому
            // обновляется по DispatcherTimer после паузы.
            _scopeNoteTimer = new DispatcherTimer
            { Interval = System.TimeSpan.FromMilliseconds(400) };
            // The tick stops the timer first, so one pause produces exactly one queued
            // RefreshScope call, labelled for the queue with a Russian description.
            _scopeNoteTimer.Tick += (s, e) =>
            {
                var t = s as DispatcherTimer;
                if (t != null) t.Stop();
                RevitQueue.Poll(OwnerWindow,
                    app => RefreshScope(), "подсказка области");
            };
            // Fills the fixed option lists with Add and never clears them, so calling it a second
            // time would duplicate every entry.
            BuildOptions();
            InitCommonCommands();
            InitSettingsCommands();
            InitParamsCommands();
            InitSourcesCommands();
            InitCheckCommands();
            InitAssemblyCommands();
            InitCalcCommands();
            InitEditorCommands();
            InitNumberingCommands();
            InitClassifyCommands();
            InitReportCommands();
            InitWatch();
            BuildFilterRows();
            // Параметры фильтров читаются прямо из настроек.
            _filterSource = () => Settings;
            // Subscribed before SelectSource and Reload, so any MissingCount or ApartmentPurposes
            // change raised while they run already updates the lock.
            PropertyChanged += WatchLock;
            // Picks the set whose name matches Settings.ActiveSource, ignoring case under the
            // current culture. If no name matches it falls back to the first set, and if there are
            // no sets it passes null.
            SelectSource(_sources.FirstOrDefault(
                    s => string.Equals(s.Name, Settings.ActiveSource,
                        StringComparison.CurrentCultureIgnoreCase))
                ?? _sources.FirstOrDefault());
            RefreshLevels();
            RefreshParameters();
            Reload();
            CreatePresets(null, false);
            // Raises the lock notifications explicitly after loading, so the bound view and the
            // selected tab reflect the loaded state even if no watched property changed.
            UpdateLock();
            // The sync summary is shown only when something changed, the organisation folder was
            // unavailable, or problems were reported; a quiet sync shows nothing.
            if (orgSync.Changed || orgSync.Unavailable
                || orgSync.Problems.Count > 0)
                Say(orgSync.Summary);
        }

        #region Главное окно

        /// <summary>
        /// Index of the visible tab. Indices 0 to 2 are always accepted; 3 and above are refused
        /// while SectionsLocked is true.
        /// </summary>
        public int SelectedTab
        {
            get { return _selectedTab; }
            set
            {
                // A refused change still raises the notification, so a bound tab control that
                // already moved snaps back. For example, if the view is locked and tab 5 is
                // clicked, _selectedTab keeps its old value and the control returns to it.
                if (value >= 3 && SectionsLocked)
                {
                    Notify(nameof(SelectedTab));
                    return;
                }
                _selectedTab = value;
                Notify(nameof(SelectedTab));
                // Видимость вкладок считается порознь, поэтому уведомляется
                // каждая вкладка.
                for (int i = 0; i < 9; i++) Notify("Show" + i);
            }
        }
        /// <summary>
        /// Exactly one of Show0 to Show8 is true for an index between 0 and 8; for any other index
        /// all of them are false.
        /// </summary>
        public bool Show0 { get { return SelectedTab == 0; } }
        public bool Show1 { get { return SelectedTab == 1; } }
        public bool Show2 { get { return SelectedTab == 2; } }
        public bool Show3 { get { return SelectedTab == 3; } }
        public bool Show4 { get { return SelectedTab == 4; } }
        public bool Show5 { get { return SelectedTab == 5; } }
        public bool Show6 { get { return SelectedTab == 6; } }
        public bool Show7 { get { return SelectedTab == 7; } }
        public bool Show8 { get { return SelectedTab == 8; } }
        /// <summary>
        /// The view is locked when any required parameter is missing (MissingCount above zero) or
        /// when the settings hold no apartment purposes.
        /// </summary>
        public bool SectionsLocked
        { get { return MissingCount > 0 || Settings.Purposes.Count == 0; } }
        public bool SectionsUnlocked { get { return !SectionsLocked; } }
        /// <summary>
        /// When both conditions hold, the hint combines both instructions; when only one holds,
        /// only that instruction is given; when the view is unlocked, the hint is empty.
        /// </summary>
        public string LockHint
        {
            get
            {
                bool schema = MissingCount > 0;
                bool purposes = Settings.Purposes.Count == 0;
                if (schema && purposes)
                    return "Создайте или свяжите обязательные параметры в разделе " +
                        "«Параметры» и задайте назначение квартир в «Настройках».";
                if (schema)
                    return "Создайте или свяжите обязательные параметры в разделе «Параметры».";
                if (purposes) return "Задайте назначение квартир в «Настройках».";
                return string.Empty;
            }
        }
        /// <summary>
        /// Only MissingCount and ApartmentPurposes trigger a lock refresh. SectionsLocked reads
        /// Settings.Purposes, so a purpose change updates the lock only if ApartmentPurposes is
        /// raised for it.
        /// </summary>
        private void WatchLock(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MissingCount)
                || e.PropertyName == nameof(ApartmentPurposes))
                UpdateLock();
        }
        /// <summary>
        /// Notifies the three lock properties and, if the view is now locked on tab 3 or higher,
        /// moves it to a permitted tab. For example, with MissingCount 2 on tab 4 the view goes to
        /// tab 1; with no missing parameters but no purposes on tab 6 it goes to tab 0. Both
        /// targets are below 3, so the setter accepts them.
        /// </summary>
        private void UpdateLock()
        {
            Notify(nameof(SectionsLocked));
            Notify(nameof(SectionsUnlocked));
            Notify(nameof(LockHint));
            if (SectionsLocked && _selectedTab >= 3)
                SelectedTab = MissingCount > 0 ? 1 : 0;
        }

        private void BuildOptions()
        {
            ScopeOptions.Add(new Option<WorkScope>(WorkScope.ActiveView, "На текущем виде"));
            ScopeOptions.Add(new Option<WorkScope>(WorkScope.Project, "Во всём проекте"));
            ScopeOptions.Add(new Option<WorkScope>(WorkScope.Selection, "По выделенным помещениям"));
            PickOptions.Add(new Option<AreaPick>(AreaPick.Rounded, "округлённая"));
            PickOptions.Add(new Option<AreaPick>(AreaPick.Factored, "с коэффициентом"));
            TypeAreaOptions.Add(new Option<AreaPickKind>(AreaPickKind.Living, "жилая"));
            TypeAreaOptions.Add(new Option<AreaPickKind>(AreaPickKind.Inner, "площадь квартиры"));
            TypeAreaOptions.Add(new Option<AreaPickKind>(AreaPickKind.Total, "общая"));
            TypeAreaOptions.Add(new Option<AreaPickKind>(AreaPickKind.TotalNoFactor, "общая без коэффициентов"));
            FormatOptions.Add(new Option<NumberFormat>(NumberFormat.Plain, "1, 2, 10"));
            FormatOptions.Add(new Option<NumberFormat>(NumberFormat.Zero1, "01, 02, 10"));
            FormatOptions.Add(new Option<NumberFormat>(NumberFormat.Zero2, "001, 002, 010"));
            AffixOptions.Add(new Option<AffixSource>(AffixSource.Text, "текст"));
            AffixOptions.Add(new Option<AffixSource>(AffixSource.Parameter, "значение параметра"));
            // The digit choices run from 1 to 5, with each number shown as its own text.
            for (int i = 1; i <= 5; i++) DigitOptions.Add(new Option<int>(i, i.ToString()));
            // The kind and filter-operator lists take their order and titles from RoomKinds and
            // RoomFilterService, so new entries there appear here without changes.
            foreach (var kind in RoomKinds.All) KindOptions.Add(new Option<RoomKind>(kind, RoomKinds.Title(kind)));
            foreach (var op in RoomFilterService.AllOps) FilterOpOptions.Add(new Option<FilterOp>(op, RoomFilterService.Title(op)));
        }

        /// <summary>
        /// Setting the same scope again does nothing. A new value is notified at once, while the
        /// scope note is refreshed through ScheduleScopeRefresh rather than directly.
        /// </summary>
        public WorkScope Scope
        {
            get { return _scope; }
            set
            {
                if (_scope == value) return;
                _scope = value;
                Notify(nameof(Scope));
                // Подсказка области обновляется после паузы.
                ScheduleScopeRefresh();
            }
        }

        #endregion

        #region Источники

        /// <summary>
        /// _activeList and _pullList are separate ListChoice instances over SourceSet, so a choice
        /// in one list does not affect the other.
        /// </summary>
        private readonly ListChoice<SourceSet> _activeList =
            new ListChoice<SourceSet>();
        private readonly ListChoice<SourceSet> _pullList =
            new ListChoice<SourceSet>();

        /// <summary>
        /// Choice list for pre-cleaning: nothing, only rooms carrying an apartment ID, or all
        /// processed rooms.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Option<PreCleanMode>> PreCleanOptions { get; } = new System.Collections.ObjectModel.ObservableCollection<Option<PreCleanMode>>
        {
            new Option<PreCleanMode>(PreCleanMode.None, "ничего"),
            new Option<PreCleanMode>(PreCleanMode.WithId, "помещения с ID квартиры"),
            new Option<PreCleanMode>(PreCleanMode.All, "все обрабатываемые помещения")
        };

        /// <summary>
        /// Problems holds the current problem rows, and _problemsDropped is a separate DroppedRows
        /// store of the same row type.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<AssemblyProblemRow> Problems { get; } = new System.Collections.ObjectModel.ObservableCollection<AssemblyProblemRow>();
        private readonly DroppedRows<AssemblyProblemRow> _problemsDropped =
            new DroppedRows<AssemblyProblemRow>();

        /// <summary>
        /// These four lists start empty here; they are not filled in BuildOptions.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Option<bool>> HalfStepOptions { get; } = new System.Collections.ObjectModel.ObservableCollection<Option<bool>>();
        public System.Collections.ObjectModel.ObservableCollection<Option<LabelKind>> LabelKindOptions { get; } = new System.Collections.ObjectModel.ObservableCollection<Option<LabelKind>>();
        public System.Collections.ObjectModel.ObservableCollection<Option<bool>> IndexOrderOptions { get; } = new System.Collections.ObjectModel.ObservableCollection<Option<bool>>();
        public System.Collections.ObjectModel.ObservableCollection<Option<TypingModeKind>> TypingModeOptions { get; } = new System.Collections.ObjectModel.ObservableCollection<Option<TypingModeKind>>();

        #endregion

        #region Расчёт

        /// <summary>
        /// _calcRowsAll is a separate list from the bound CalcRows collection, so the two can hold
        /// different rows.
        /// </summary>
        private List<CalcRowViewModel> _calcRowsAll = new List<CalcRowViewModel>();
        private readonly NaturalOrder _calcNatural = new NaturalOrder();

        public System.Collections.ObjectModel.ObservableCollection<CalcRowViewModel> CalcRows { get; } =
            new System.Collections.ObjectModel.ObservableCollection<CalcRowViewModel>();
        /// <summary>
        /// Placeholder count text shown until the first calculation replaces it.
        /// </summary>
        private string _calcCountText = "Список появится после расчёта.";
        private string _calcCountNormal = string.Empty;

        /// <summary>
        /// Both undo-known flags start true.
        /// </summary>
        private bool _calcUndoKnown = true;

        private bool _areaUndoKnown = true;
        /// <summary>
        /// Calculation reserve keys use ordinal comparison: an exact, case-sensitive match with no
        /// culture rules. Editor keys further down use the current culture instead.
        /// </summary>
        private readonly RowReserve<string, GoneRow<CalcRowViewModel>> _calcGone =
            GoneRows.Reserve<string, CalcRowViewModel>(StringComparer.Ordinal);
        public System.Collections.ObjectModel.ObservableCollection<AreaRowViewModel> AreaRows { get; } = new System.Collections.ObjectModel.ObservableCollection<AreaRowViewModel>();
        private readonly DroppedRows<AreaRowViewModel> _areaDropped =
            new DroppedRows<AreaRowViewModel>();
        private string _areaCountText = string.Empty;

        #endregion

        #region Проверка

        /// <summary>
        /// Issues, CheckPurposeChoices and CheckNameChoices all start empty.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<CheckIssueRow> Issues { get; } = new System.Collections.ObjectModel.ObservableCollection<CheckIssueRow>();

        public System.Collections.ObjectModel.ObservableCollection<string> CheckPurposeChoices { get; } = new System.Collections.ObjectModel.ObservableCollection<string>();

        public System.Collections.ObjectModel.ObservableCollection<string> CheckNameChoices { get; } = new System.Collections.ObjectModel.ObservableCollection<string>();

        /// <summary>
        /// _checkSelection is a replaceable list, not a readonly field, so it can be swapped for a
        /// new list instance.
        /// </summary>
        private List<CheckIssueRow> _checkSelection = new List<CheckIssueRow>();
        /// <summary>
        /// Check-issue reserve keys are compared ordinally, as for the calculation reserve.
        /// </summary>
        private readonly RowReserve<string, GoneRow<CheckIssueRow>> _checkGone =
            GoneRows.Reserve<string, CheckIssueRow>(StringComparer.Ordinal);
        private readonly System.Collections.ObjectModel.ObservableCollection<CheckKindCount> _checkKinds =
            new System.Collections.ObjectModel.ObservableCollection<CheckKindCount>();

        #endregion

        #region Классификация

        public System.Collections.ObjectModel.ObservableCollection<ClassificationTable> Tables { get; } = new System.Collections.ObjectModel.ObservableCollection<ClassificationTable>();
        /// <summary>
        /// The classification choice keeper compares keys with the current culture comparer, which
        /// is case-sensitive.
        /// </summary>
        private readonly ChoiceKeeper<string> _classifyChoice =
            new ChoiceKeeper<string>(StringComparer.CurrentCulture);
        public System.Collections.ObjectModel.ObservableCollection<ClassifyPlanRow> ClassifyPlan { get; } = new System.Collections.ObjectModel.ObservableCollection<ClassifyPlanRow>();
        public System.Collections.ObjectModel.ObservableCollection<ClassifyIssueRow> ClassifyProblems { get; } = new System.Collections.ObjectModel.ObservableCollection<ClassifyIssueRow>();
        public System.Collections.ObjectModel.ObservableCollection<ClassificationRowViewModel> Rows { get; } = new System.Collections.ObjectModel.ObservableCollection<ClassificationRowViewModel>();
        private readonly System.Collections.ObjectModel.ObservableCollection<ClassifyTableChip> _tableChips =
            new System.Collections.ObjectModel.ObservableCollection<ClassifyTableChip>();

        #endregion

        #region Нумерация, Редактор, Сверка, Сохранение, Тесты

        /// <summary>
        /// These choice lists start empty and are filled once by BuildOptions in the constructor.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Option<WorkScope>> ScopeOptions { get; } = new System.Collections.ObjectModel.ObservableCollection<Option<WorkScope>>();
        public System.Collections.ObjectModel.ObservableCollection<Option<AreaPick>> PickOptions { get; } = new System.Collections.ObjectModel.ObservableCollection<Option<AreaPick>>();
        public System.Collections.ObjectModel.ObservableCollection<Option<AreaPickKind>> TypeAreaOptions { get; } = new System.Collections.ObjectModel.ObservableCollection<Option<AreaPickKind>>();
        public System.Collections.ObjectModel.ObservableCollection<Option<NumberFormat>> FormatOptions { get; } = new System.Collections.ObjectModel.ObservableCollection<Option<NumberFormat>>();
        public System.Collections.ObjectModel.ObservableCollection<Option<AffixSource>> AffixOptions { get; } = new System.Collections.ObjectModel.ObservableCollection<Option<AffixSource>>();
        public System.Collections.ObjectModel.ObservableCollection<Option<int>> DigitOptions { get; } = new System.Collections.ObjectModel.ObservableCollection<Option<int>>();
        public System.Collections.ObjectModel.ObservableCollection<Option<RoomKind>> KindOptions { get; } = new System.Collections.ObjectModel.ObservableCollection<Option<RoomKind>>();
        public System.Collections.ObjectModel.ObservableCollection<Option<FilterOp>> FilterOpOptions { get; } = new System.Collections.ObjectModel.ObservableCollection<Option<FilterOp>>();
        /// <summary>
        /// Room parameter and level name lists start empty.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> RoomParameters { get; } = new System.Collections.ObjectModel.ObservableCollection<string>();
        public System.Collections.ObjectModel.ObservableCollection<string> LevelNames { get; } = new System.Collections.ObjectModel.ObservableCollection<string>();
        /// <summary>
        /// The default scope is the whole project, which matches the second entry added to
        /// ScopeOptions.
        /// </summary>
        private WorkScope _scope = WorkScope.Project;
        private string _scopeNote = string.Empty;

        public System.Collections.ObjectModel.ObservableCollection<FilterRuleRow> FilterRules { get; } = new System.Collections.ObjectModel.ObservableCollection<FilterRuleRow>();
        private string _filterPreview = string.Empty;
        public System.Collections.ObjectModel.ObservableCollection<ApartmentRowViewModel> Apartments { get; } = new System.Collections.ObjectModel.ObservableCollection<ApartmentRowViewModel>();
        /// <summary>
        /// _entries and _idConflictKeys are replaceable fields, so both the list and the key set
        /// can be swapped rather than only cleared.
        /// </summary>
        private List<ApartmentEntry> _entries = new List<ApartmentEntry>();
        private ISet<string> _idConflictKeys = new HashSet<string>(StringComparer.CurrentCulture);
        private string _statusText = string.Empty;
        private string _toastMessage = string.Empty;
        private List<long> _levelIds = new List<long>();
        /// <summary>
        /// The editor grouping choices offer six groupings, from no grouping up to grouping by
        /// section.
        /// </summary>
        public List<Option<EditorGroupingKind>> EditorGroupingOptions { get; } = new List<Option<EditorGroupingKind>>
        {
            new Option<EditorGroupingKind>(EditorGroupingKind.None,"без группировки"),
            new Option<EditorGroupingKind>(EditorGroupingKind.Level,"по уровню"),
            new Option<EditorGroupingKind>(EditorGroupingKind.Purpose,"по назначению"),
            new Option<EditorGroupingKind>(EditorGroupingKind.PurposeLevel,"по назначению и уровню"),
            new Option<EditorGroupingKind>(EditorGroupingKind.Building,"по корпусу"),
            new Option<EditorGroupingKind>(EditorGroupingKind.Section,"по секции")
        };
        /// <summary>
        /// The editor sort choices offer five orders: number, level and three area kinds.
        /// </summary>
        public List<Option<EditorSortKind>> EditorSortOptions { get; } = new List<Option<EditorSortKind>>
        {
            new Option<EditorSortKind>(EditorSortKind.Number,"по номеру"),
            new Option<EditorSortKind>(EditorSortKind.Level,"по уровню"),
            new Option<EditorSortKind>(EditorSortKind.AreaTotal,"по общей площади"),
            new Option<EditorSortKind>(EditorSortKind.AreaInner,"по площади квартиры"),
            new Option<EditorSortKind>(EditorSortKind.AreaLiving,"по жилой площади")
        };
        /// <summary>
        /// _allRows holds every editor row, separately from the bound Apartments collection.
        /// </summary>
        private readonly List<ApartmentRowViewModel> _allRows = new List<ApartmentRowViewModel>();
        /// <summary>
        /// Checked apartment keys use the current culture comparer, so the same key set must be
        /// used wherever these keys are looked up.
        /// </summary>
        private readonly HashSet<string> _checkedIds = new HashSet<string>(StringComparer.CurrentCulture);
        private readonly RowReserve<string, GoneRow<ApartmentRowViewModel>> _checkedGone =
            GoneRows.Reserve<string, ApartmentRowViewModel>(StringComparer.CurrentCulture);
        /// <summary>
        /// _collapsed, _groupRows and _groupsInUse are all keyed by group key with the current
        /// culture comparer, so one key text maps to the same group across all three.
        /// </summary>
        private readonly HashSet<string> _collapsed = new HashSet<string>(StringComparer.CurrentCulture);
        private readonly Dictionary<string, EditorGroupRow> _groupRows =
            new Dictionary<string, EditorGroupRow>(StringComparer.CurrentCulture);
        private readonly HashSet<string> _groupsInUse =
            new HashSet<string>(StringComparer.CurrentCulture);
        /// <summary>
        /// _editorList is a ListChoice over object, so it can track editor items of any row type.
        /// </summary>
        private readonly ListChoice<object> _editorList =
            new ListChoice<object>();
        /// <summary>
        /// _apartmentsView is not readonly, so the whole collection can be replaced rather than
        /// only refilled.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<EditorItem> _apartmentsView =
            new System.Collections.ObjectModel.ObservableCollection<EditorItem>();
        /// <summary>
        /// _conflictKeys and _conflictRows are separate lists, one of key strings and one of rows.
        /// </summary>
        private List<string> _conflictKeys = new List<string>();
        private readonly List<ApartmentRowViewModel> _conflictRows = new List<ApartmentRowViewModel>();

        #endregion

        #region Редактор: выбранные помещения

        public System.Collections.ObjectModel.ObservableCollection<RoomFactorRowViewModel> SelectedRooms { get; } = new System.Collections.ObjectModel.ObservableCollection<RoomFactorRowViewModel>();
        /// <summary>
        /// The room reserve is keyed by long element ids with the default comparer, and its values
        /// are stored without a GoneRow wrapper.
        /// </summary>
        private readonly RowReserve<long, RoomFactorRowViewModel> _roomsGone =
            new RowReserve<long, RoomFactorRowViewModel>();

        #endregion

        #region Отбор помещений

        private string _search = string.Empty;
        /// <summary>
        /// This collection has the same six area keys as CardAreaFields, but the two are
        /// independent instances, so changes to one do not reach the other.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<EditorAreaField> AreaFields { get; } = new System.Collections.ObjectModel.ObservableCollection<EditorAreaField>
        {
            new EditorAreaField("areaLiving","Жилая"),new EditorAreaField("areaInner","Квартиры"),
            new EditorAreaField("areaTotal","Общая"),new EditorAreaField("areaTotalNoFactor","Общая без коэфф."),
            new EditorAreaField("areaUnheated","Неотапл. с коэфф."),new EditorAreaField("areaUnheatedNoFactor","Неотапл.")
        };

        #endregion

        #region Нумерация и проверка помещений по списку

        /// <summary>
        /// Numbering order choices: in rows, clockwise or counter-clockwise.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Option<NumberingOrderKind>> OrderOptions { get; } = new System.Collections.ObjectModel.ObservableCollection<Option<NumberingOrderKind>> { new Option<NumberingOrderKind>(NumberingOrderKind.Rows,"Полосами"),new Option<NumberingOrderKind>(NumberingOrderKind.Clockwise,"По часовой"),new Option<NumberingOrderKind>(NumberingOrderKind.CounterClockwise,"Против часовой") };
        public System.Collections.ObjectModel.ObservableCollection<StartRoomRow> StartRoomRows { get; } = new System.Collections.ObjectModel.ObservableCollection<StartRoomRow>();
        /// <summary>
        /// _numberingApartments is kept apart from _entries, so the numbering section works on its
        /// own list.
        /// </summary>
        private List<ApartmentEntry> _numberingApartments = new List<ApartmentEntry>();
        /// <summary>
        /// _startRoomIds holds Revit ElementId values, while StartRoomRows holds the bound rows.
        /// </summary>
        private readonly List<ElementId> _startRoomIds = new List<ElementId>();
        public System.Collections.ObjectModel.ObservableCollection<NumberingRow> NumberRows { get; } = new System.Collections.ObjectModel.ObservableCollection<NumberingRow>();
        private string _numberingConflictText = string.Empty;

        #endregion

        #region Нумерация и проверка помещений по путям

        /// <summary>
        /// _pathHeld holds curve elements for numbering by path.
        /// </summary>
        private readonly HeldElements<CurveElement> _pathHeld =
            new HeldElements<CurveElement>();
        /// <summary>
        /// The path notice comes from ReturnNotes.PathNotice() and is keyed by long values.
        /// </summary>
        private readonly GoneNotice<long> _pathNotice = ReturnNotes.PathNotice();
        private string _pathName = string.Empty;

        /// <summary>
        /// Numbering reserve keys are compared ordinally, as for the calculation and check
        /// reserves.
        /// </summary>
        private readonly RowReserve<string, GoneRow<NumberingRow>> _numberGone =
            GoneRows.Reserve<string, NumberingRow>(StringComparer.Ordinal);

        #endregion

        #region Параметры

        public System.Collections.ObjectModel.ObservableCollection<ParamRowViewModel> Parameters { get; } = new System.Collections.ObjectModel.ObservableCollection<ParamRowViewModel>();
        /// <summary>
        /// _paramElements and _mappingStorage are replaceable lists of element ids.
        /// </summary>
        private List<ElementId> _paramElements = new List<ElementId>();

        private List<ElementId> _mappingStorage = new List<ElementId>();
        private readonly List<MappingSave> _mappingSaves = new List<MappingSave>();
        /// <summary>
        /// Remark sources are compared by reference, so two objects that are equal by value are
        /// still tracked as separate sources.
        /// </summary>
        private readonly HashSet<INotifyPropertyChanged> _remarkSources =
            new HashSet<INotifyPropertyChanged>(ByReference.Instance);
        public System.Collections.ObjectModel.ObservableCollection<RemarkRow> Remarks { get; } = new System.Collections.ObjectModel.ObservableCollection<RemarkRow>();
        public System.Collections.ObjectModel.ObservableCollection<RemarkChip> RemarkChips { get; } = new System.Collections.ObjectModel.ObservableCollection<RemarkChip>();
        /// <summary>
        /// The array has one counter per remark stage and is sized from RemarkRules.Stages.Count
        /// when the view model is created.
        /// </summary>
        public int[] RemarkCounts { get; private set; } = new int[RemarkRules.Stages.Count];
        /// <summary>
        /// Remark rows are looked up by the identity of their key object, not by value equality.
        /// </summary>
        private Dictionary<object, RemarkRow> _remarkRows =
            new Dictionary<object, RemarkRow>(ByReference.Instance);

        private List<RemarkRow> _remarkSelection = new List<RemarkRow>();
        /// <summary>
        /// The mezzanine choice is three-way: null means no check, while true and false require yes
        /// or no.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Option<bool?>> MezzanineOptions { get; } = new System.Collections.ObjectModel.ObservableCollection<Option<bool?>>
        {
            new Option<bool?>(null,"не проверять"),
            new Option<bool?>(true,"да"),
            new Option<bool?>(false,"нет")
        };

        #endregion

        #region Матрица помещений

        /// <summary>
        /// The matrix search text starts empty, and the matrix, type, floor and room name lists all
        /// start empty.
        /// </summary>
        private string _matrixSearch = string.Empty;
        public System.Collections.ObjectModel.ObservableCollection<MatrixRowViewModel> Matrix { get; } = new System.Collections.ObjectModel.ObservableCollection<MatrixRowViewModel>();
        public System.Collections.ObjectModel.ObservableCollection<TypeRowViewModel> Types { get; } = new System.Collections.ObjectModel.ObservableCollection<TypeRowViewModel>();
        public System.Collections.ObjectModel.ObservableCollection<FloorRowViewModel> Floors { get; } = new System.Collections.ObjectModel.ObservableCollection<FloorRowViewModel>();
        public System.Collections.ObjectModel.ObservableCollection<string> RoomNames { get; } = new System.Collections.ObjectModel.ObservableCollection<string>();

        #endregion

        #region Схемы

        /// <summary>
        /// StageItems starts empty.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<StageItem> StageItems { get; } = new System.Collections.ObjectModel.ObservableCollection<StageItem>();

        /// <summary>
        /// The table grouping choices are a four-entry subset of the editor groupings, without the
        /// purpose-based groupings.
        /// </summary>
        public List<Option<EditorGroupingKind>> TableGroupingOptions { get; } = new List<Option<EditorGroupingKind>>
        {
            new Option<EditorGroupingKind>(EditorGroupingKind.None,"без группировки"),
            new Option<EditorGroupingKind>(EditorGroupingKind.Building,"по корпусу"),
            new Option<EditorGroupingKind>(EditorGroupingKind.Section,"по секции"),
            new Option<EditorGroupingKind>(EditorGroupingKind.Level,"по уровню")
        };

        #endregion

        #region Расхождение подсчёта и сохранение

        /// <summary>
        /// _staleness holds a single StaleTrackingCache instance for the lifetime of the view
        /// model.
        /// </summary>
        private readonly StaleTrackingCache _staleness =
            new StaleTrackingCache();

        /// <summary>
        /// _signed maps an apartment key to its entry, using the current culture comparer like the
        /// editor key sets.
        /// </summary>
        private readonly Dictionary<string, ApartmentEntry> _signed =
            new Dictionary<string, ApartmentEntry>(StringComparer.CurrentCulture);

        #endregion

        #region Наблюдение и отмена сеанса

        /// <summary>
        /// _manualKeys uses the current culture comparer, in line with the other apartment key
        /// sets.
        /// </summary>
        private readonly HashSet<string> _manualKeys =
            new HashSet<string>(StringComparer.CurrentCulture);

        /// <summary>
        /// The same six area keys as AreaFields, held in a separate instance for the card view.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<EditorAreaField> CardAreaFields { get; } = new System.Collections.ObjectModel.ObservableCollection<EditorAreaField>
        {
            new EditorAreaField("areaLiving","Жилая"),new EditorAreaField("areaInner","Квартиры"),
            new EditorAreaField("areaTotal","Общая"),new EditorAreaField("areaTotalNoFactor","Общая без коэфф."),
            new EditorAreaField("areaUnheated","Неотапл. с коэфф."),new EditorAreaField("areaUnheatedNoFactor","Неотапл.")
        };

        /// <summary>
        /// The book filter text starts empty.
        /// </summary>
        private string _bookFilter = string.Empty;

        #endregion
    }
}
