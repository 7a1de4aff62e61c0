/*
 * Backs a Revit clash manager window. It loads a clash report from an XML file (through
 * NavisworksXmlReader) or from a database snapshot on a background task, pairs each clash with its
 * saved review record as an IssueItem, and shows the rows through one filtered, grouped and sorted
 * collection view. Filter setters change a single ClashFilter and then call OnFilterChanged, which
 * refreshes that view. Row edits are tracked by key with an edit number and written to a state
 * file after a short delay, retried on failure, and written one last time, synchronously, on
 * close. Revit change notifications pass through Matters, ModelChanged and RevitChanged into an
 * ElementMatcher that records which clash elements have gone. Background work always reports back
 * through a dispatcher captured on the UI thread, and the counters _reportSeq and _telretiaRequest
 * let late results be dropped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.ClashManager.Models;
using AlraDex.ClashManager.Services;
using AlraDex.Core.Elements;
using AlraDex.ClashManager.Views;
using Strings;
using Task = System.Threading.Tasks.Task;
using AlraDex.Core.Db;

namespace ClashReporting
{
    public partial class ClashManagerViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance, IFollowsRevit
    {
        private const string DialogTitle = "AlraDex: Менеджер коллизий";
        private readonly UIDocument _uidoc;
        /// <summary>
        /// Debounce timer for writing edits. ScheduleSave switches its interval between SaveDelay
        /// (1.5 s) and RetryDelay (15 s) and restarts it, so each new edit pushes the write back.
        /// </summary>
        private readonly DispatcherTimer _saveTimer;
        private readonly DispatcherTimer _toastTimer;
        /// <summary>
        /// Rises by one on every edit and is stored in _touched, so a finished save can tell
        /// whether a row was edited again after its snapshot was taken.
        /// </summary>
        private int _editSeq;
        private ClashReport _report;
        /// <summary>
        /// State file resolved for the report now shown. Every SaveSnapshot copies it, so a save
        /// started before a reload still writes to the old report's file.
        /// </summary>
        private string _statePath;
        private bool _isBusy;
        private bool _useTelretia;
        private ProjectSnapshot _selectedProject;
        private CaptureSnapshot _selectedSnapshot;
        public const string AnyValue = "*";
        public const string NoneValue = "\u0001";
        /// <summary>
        /// Keys counted as new against a baseline. Null means there is no baseline: HasNewBaseline
        /// is false, and ApplyFilter turns OnlyNew off.
        /// </summary>
        private HashSet<string> _newKeys;
        /// <summary>
        /// Number of rows that pass the filter, recomputed in RefreshView by enumerating the view;
        /// ShownText and ShowNoneMatch read it.
        /// </summary>
        private int _visible;
        /// <summary>
        /// True only while ApplyFilter runs, so the OnFilterChanged call it makes does not clear
        /// the preset being applied.
        /// </summary>
        private bool _applyingPreset;
        /// <summary>
        /// Set on every edit. The assignee option list is then rebuilt lazily on the next
        /// RefreshView or save timer tick, not once per edit.
        /// </summary>
        private bool _assigneesDirty;
        private bool _isFilterPanelOpen;
        /// <summary>
        /// Joined names of the tests loaded from the database. It is null after an XML load because
        /// that outcome never sets SeenScope.
        /// </summary>
        private string _seenScope;
        private string _selectedPreset;
        private readonly string _thisModelName;
        private readonly HashSet<string> _thisModelNames;
        /// <summary>
        /// Set when a load came back empty; EmptyText uses it to pick its message.
        /// </summary>
        private bool _clean;
        /// <summary>
        /// Makes the shared folder fallback dialog appear at most once for the life of this view
        /// model.
        /// </summary>
        private bool _toldFallback;
        /// <summary>
        /// Number of the latest database read. A reply carrying an older number is ignored in
        /// ApplyTelretiaResult.
        /// </summary>
        private int _telretiaRequest;
        private bool _telretiaLoading;
        /// <summary>
        /// Raised each time a report is applied. Save results whose snapshot holds an older value
        /// change nothing and show nothing.
        /// </summary>
        private int _reportSeq;
        /// <summary>
        /// True while one background save is running; Save never starts a second one at the same
        /// time.
        /// </summary>
        private bool _saving;
        /// <summary>
        /// Records that Save was called during a running save, so one follow-up save runs when it
        /// finishes.
        /// </summary>
        private bool _saveAgain;
        /// <summary>
        /// Becomes true if any of the save requests merged into the follow-up asked for visible
        /// feedback.
        /// </summary>
        private bool _saveAgainLoud;
        /// <summary>
        /// Error text from the last failed save. It is cleared by a successful save or a new
        /// report, and is shown in the reload and close prompts.
        /// </summary>
        private string _saveError;
        /// <summary>
        /// Set by Shutdown. Dispatcher callbacks and ScheduleSave check it so nothing runs on a
        /// closed window.
        /// </summary>
        private bool _closed;
        public const string CheckWhat = "сверка элементов коллизий с моделью";
        /// <summary>
        /// Sorted ids of closed worksets from the last check. Before any check it is null, so
        /// SameWorksets reports a difference the first time.
        /// </summary>
        private List<WorksetId> _worksets;
        /// <summary>
        /// Status text from the last load. ReportChanges appends a check summary to it while the
        /// status still shows this text, instead of replacing it.
        /// </summary>
        private string _loadMessage;
        private string _toastMessage;
        private bool _toastVisible;
        /// <summary>
        /// Unsaved rows: row key mapped to the edit number of its latest change, compared
        /// ordinally. HasUnsaved is true whenever it has entries.
        /// </summary>
        private readonly Dictionary<string, int> _touched = new Dictionary<string, int>(StringComparer.Ordinal);
        private string _reportPath = string.Empty;
        private ClashFilter _filter = new ClashFilter();
        private string _minDepthText = string.Empty;
        private string _foundAfterText = string.Empty;

        public ObservableCollection<ListItem<string>> TestOptions { get; } = new ObservableCollection<ListItem<string>>();
        public ObservableCollection<ListItem<string>> FloorOptions { get; } = new ObservableCollection<ListItem<string>>();
        public ObservableCollection<ListItem<string>> PairOptions { get; } = new ObservableCollection<ListItem<string>>();
        public ObservableCollection<ListItem<string>> SourceStatusOptions { get; } = new ObservableCollection<ListItem<string>>();
        public ObservableCollection<ListItem<string>> AssigneeOptions { get; } = new ObservableCollection<ListItem<string>>();

        public List<ListItem<ReportColumn>> GroupingOptions { get; } = new List<ListItem<ReportColumn>>
        {
            new ListItem<ReportColumn>(ReportColumn.TestAndGroup, StringTable.GetString63()),
            new ListItem<ReportColumn>(ReportColumn.Floor, StringTable.GetString64()),
            new ListItem<ReportColumn>(ReportColumn.ModelPair, StringTable.GetString65()),
            new ListItem<ReportColumn>(ReportColumn.Assignee, StringTable.GetString66()),
            new ListItem<ReportColumn>(ReportColumn.State, StringTable.GetString67()),
            new ListItem<ReportColumn>(ReportColumn.Grid, StringTable.GetString68())
        };

        public List<ListItem<SortField>> SortOptions { get; } = new List<ListItem<SortField>>
        {
            new ListItem<SortField>(SortField.Report, StringTable.GetString69()),
            new ListItem<SortField>(SortField.Depth, StringTable.GetString70()),
            new ListItem<SortField>(SortField.Date, StringTable.GetString71()),
            new ListItem<SortField>(SortField.Status, StringTable.GetString72()),
            new ListItem<SortField>(SortField.Floor, StringTable.GetString73())
        };

        public ObservableCollection<string> PresetNames { get; } = new ObservableCollection<string>();

        private string _presetName = string.Empty;
        /// <summary>
        /// Starts true so the first RefreshView installs a comparer. It is set again whenever
        /// grouping, sort or row values change.
        /// </summary>
        private bool _orderStale = true;
        /// <summary>
        /// Rows selected in the grid, filled only by SetSelection. The assign, state and group
        /// commands read it.
        /// </summary>
        private readonly List<IssueItem> _selection = new List<IssueItem>();
        private string _reportTitle = string.Empty;
        private string _stateWarning = string.Empty;
        /// <summary>
        /// Titles of linked models with closed worksets, compared ignoring case. GetClosure passes
        /// it to ClosureAnalyzer.
        /// </summary>
        private HashSet<string> _closedLinks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Tracks whether each clash element is still present in the host model or its links. Its
        /// Checked flag controls most of the watch logic below.
        /// </summary>
        private readonly ElementMatcher _book = new ElementMatcher();
        /// <summary>
        /// Ids of the RevitLinkInstance elements found by the last link scan. TouchesLinks tests
        /// them against a change.
        /// </summary>
        private List<ElementId> _linkInstances = new List<ElementId>();
        private string _statusText = StringTable.GetString74();

        /// <summary>
        /// Settings must load before the filter takes its grouping and sort, and the grouping must
        /// be set before RebuildGroups creates one group level per grouping level.
        /// </summary>
        public ClashManagerViewModel(UIDocument uidoc)
        {
            _uidoc = uidoc;
            _thisModelName = GetModelName(uidoc);
            _thisModelNames = GetModelNames(uidoc);
            Settings = ClashManagerSettings.Load();
            Items = new ObservableCollection<IssueItem>();
            // The default view of Items is used, so any other binding to Items sees the same
            // filter, grouping and sort.
            ItemsView = CollectionViewSource.GetDefaultView(Items);
            ItemsView.Filter = FilterItem;
            _filter.Grouping = Settings.Grouping;
            _filter.Sort = Settings.Sort;
            RebuildGroups();
            RefreshPresetNames();
            Projects = new ObservableCollection<ProjectSnapshot>();
            Snapshots = new ObservableCollection<CaptureSnapshot>();
            TelretiaTests = new ObservableCollection<SelectableRow>();
            // The first entry of each option list has the value from StringTable.GetString75, the
            // same value the filter getters return for null. Choosing it clears that filter.
            TestOptions.Add(new ListItem<string>(StringTable.GetString75(), StringTable.GetString76()));
            FloorOptions.Add(new ListItem<string>(StringTable.GetString75(), StringTable.GetString77()));
            PairOptions.Add(new ListItem<string>(StringTable.GetString75(), StringTable.GetString78()));
            SourceStatusOptions.Add(new ListItem<string>(StringTable.GetString75(), StringTable.GetString79()));
            RefreshAssigneeOptions();
            StateOptions = new List<ListItem<string>>
            {
                new ListItem<string>(StringTable.GetString75(), StringTable.GetString80()),
                new ListItem<string>(ClashState.Active.ToString(), IssueItem.StateLabel(ClashState.Active)),
                new ListItem<string>(ClashState.InWork.ToString(), IssueItem.StateLabel(ClashState.InWork)),
                new ListItem<string>(ClashState.Fixed.ToString(), IssueItem.StateLabel(ClashState.Fixed)),
                new ListItem<string>(ClashState.NotClash.ToString(), IssueItem.StateLabel(ClashState.NotClash))
            };
            RowStateOptions = new List<ListItem<ClashState>>
            {
                new ListItem<ClashState>(ClashState.Active, IssueItem.StateLabel(ClashState.Active)),
                new ListItem<ClashState>(ClashState.InWork, IssueItem.StateLabel(ClashState.InWork)),
                new ListItem<ClashState>(ClashState.Fixed, IssueItem.StateLabel(ClashState.Fixed)),
                new ListItem<ClashState>(ClashState.NotClash, IssueItem.StateLabel(ClashState.NotClash))
            };
            // Row commands take an IssueItem. The group commands go through CollectRows, which
            // accepts a row or a CollectionViewGroup and falls back to the current selection.
            ShowCommand = new ViewCommand(o => ShowSingle(o as IssueItem, false), null);
            FindCommand = new ViewCommand(o => ShowSingle(o as IssueItem, true), null);
            ShowGroupCommand = new ViewCommand(o => ShowItems(CollectRows(o), false), null);
            FindGroupCommand = new ViewCommand(o => ShowItems(CollectRows(o), true), null);
            BrowseCommand = new UiCommand(o => Browse(), null);
            // Loading and connecting are both disabled while a report load or any database read is
            // running, so two background loads never overlap.
            LoadCommand = new UiCommand(o => LoadReport(), o => !IsBusy && !TelretiaLoading);
            SaveCommand = new UiCommand(o => Save(true), o => HasUnsaved);
            ExportCommand = new UiCommand(o => Export(), o => Items.Count > 0);
            SettingsCommand = new UiCommand(o => OpenSettings(), null);
            ConnectCommand = new UiCommand(o => ConnectToDatabase(), o => !IsBusy && !TelretiaLoading);
            AssignToMeCommand = new UiCommand(o => AssignSelection(Settings.UserName), o => _selection.Count > 0);
            SetStateCommand = new UiCommand(o => SetSelectionState(o), o => _selection.Count > 0);
            ClearSearchCommand = new UiCommand(o => SearchText = string.Empty, null);
            SelectGroupCommand = new UiCommand(o => RequestSelection(CollectRows(o)), null);
            ToggleFilterPanelCommand = new UiCommand(o => IsFilterPanelOpen = !IsFilterPanelOpen, null);
            ResetFilterCommand = new UiCommand(o => ResetFilter(), o => CanReset);
            SavePresetCommand = new UiCommand(o => SavePreset(), o => !string.IsNullOrWhiteSpace(PresetName));
            DeletePresetCommand = new UiCommand(o => DeletePreset(), o => HasSelectedPreset);
            MarkGoneFixedCommand = new UiCommand(o => MarkGoneFixed(), o => CanMarkGone);
            CopyIdsCommand = new UiCommand(o => CopyIds(CollectRows(o)), null);
            // The starting interval equals SaveDelay; ScheduleSave sets the interval again before
            // each start.
            _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500d) };
            _saveTimer.Tick += OnSaveTimerTick;
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            _toastTimer.Tick += OnToastTimerTick;
            // The backing fields are set directly, so the setters do not save settings again while
            // the object is being built.
            _useTelretia = Settings.UseTelretia;
            _reportPath = Settings.LastReportPath ?? string.Empty;
        }

        public Window OwnerWindow { get; set; }

        public ClashManagerSettings Settings { get; private set; }

        public ObservableCollection<IssueItem> Items { get; }

        public ICollectionView ItemsView { get; }

        public ICommand BrowseCommand { get; }
        public ICommand LoadCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand ShowCommand { get; }
        public ICommand FindCommand { get; }
        public ICommand ExportCommand { get; }
        public ICommand SettingsCommand { get; }
        public ICommand ConnectCommand { get; }
        public ICommand AssignToMeCommand { get; }
        public ICommand SetStateCommand { get; }
        public ICommand ClearSearchCommand { get; }
        public ICommand ShowGroupCommand { get; }
        public ICommand FindGroupCommand { get; }
        public ICommand SelectGroupCommand { get; }
        public ICommand CopyIdsCommand { get; }
        public ICommand ToggleFilterPanelCommand { get; }
        public ICommand ResetFilterCommand { get; }
        public ICommand SavePresetCommand { get; }
        public ICommand DeletePresetCommand { get; }
        public ICommand MarkGoneFixedCommand { get; }

        public event Action<IList<IssueItem>> SelectionRequested;

        /// <summary>
        /// The setter raises its three dependent notifications only when the value really changes.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            private set
            {
                if (SetField(ref _isBusy, value, StringTable.GetString81()))
                {
                    Raise(StringTable.GetString82());
                    Raise(StringTable.GetString83());
                    Raise(StringTable.GetString84());
                }
            }
        }

        public bool IsNotBusy
        {
            get { return !_isBusy; }
        }

        /// <summary>
        /// A change is written to settings at once, so the next window opens with the same source.
        /// Setting the same value does not save.
        /// </summary>
        public bool UseTelretia
        {
            get { return _useTelretia; }
            set
            {
                if (!SetField(ref _useTelretia, value, StringTable.GetString85()))
                {
                    return;
                }
                Raise(StringTable.GetString86());
                Settings.UseTelretia = value;
                Settings.Save();
            }
        }

        public bool UseXml
        {
            get { return !_useTelretia; }
        }

        /// <summary>
        /// A null value is stored as an empty string, so File.Exists and the whitespace checks in
        /// LoadReport never see null.
        /// </summary>
        public string ReportPath
        {
            get { return _reportPath; }
            set { SetField(ref _reportPath, value ?? string.Empty, StringTable.GetString87()); }
        }

        public ObservableCollection<ProjectSnapshot> Projects { get; }

        public ObservableCollection<CaptureSnapshot> Snapshots { get; }

        public ObservableCollection<SelectableRow> TelretiaTests { get; }

        /// <summary>
        /// Choosing a project starts the chain: snapshots are loaded, then the first snapshot is
        /// selected, which in turn loads its tests.
        /// </summary>
        public ProjectSnapshot SelectedProject
        {
            get { return _selectedProject; }
            set
            {
                if (SetField(ref _selectedProject, value, StringTable.GetString88()))
                {
                    LoadSnapshots();
                }
            }
        }

        /// <summary>
        /// A new snapshot clears the test list and starts a database read for that snapshot's
        /// tests.
        /// </summary>
        public CaptureSnapshot SelectedSnapshot
        {
            get { return _selectedSnapshot; }
            set
            {
                if (SetField(ref _selectedSnapshot, value, StringTable.GetString89()))
                {
                    LoadTelretiaTests();
                }
            }
        }

        /// <summary>
        /// Returns a copy, so a caller cannot change the live filter without going through the
        /// setters and OnFilterChanged.
        /// </summary>
        public ClashFilter CurrentFilter
        {
            get { return _filter.Clone(); }
        }

        /// <summary>
        /// Built fresh on every read. FilterItem asks for it once per row, so a change to the user
        /// name in settings applies at the next refresh.
        /// </summary>
        private ClashKeySet Context
        {
            get
            {
                return new ClashKeySet
                {
                    Me = Settings.UserName ?? string.Empty,
                    ThisModel = ThisModelName,
                    ThisModelNames = _thisModelNames,
                    NewKeys = _newKeys
                };
            }
        }

        /// <summary>
        /// Null becomes an empty string. Only a real change to the text refreshes the view.
        /// </summary>
        public string SearchText
        {
            get { return _filter.Search; }
            set
            {
                value = value ?? string.Empty;
                if (_filter.Search != value)
                {
                    _filter.Search = value;
                    OnFilterChanged();
                }
            }
        }

        public bool OnlyMine
        {
            get { return _filter.OnlyMine; }
            set
            {
                if (_filter.OnlyMine != value)
                {
                    _filter.OnlyMine = value;
                    OnFilterChanged();
                }
            }
        }

        public bool OnlyThisModel
        {
            get { return _filter.OnlyThisModel; }
            set
            {
                if (_filter.OnlyThisModel != value)
                {
                    _filter.OnlyThisModel = value;
                    OnFilterChanged();
                }
            }
        }

        /// <summary>
        /// The five option filters store null for "any". Their getters turn null back into the
        /// sentinel value so the combo box can show its first entry.
        /// </summary>
        public string TestFilter
        {
            get { return _filter.Test ?? StringTable.GetString75(); }
            set { SetOption(value, v => _filter.Test = v, _filter.Test); }
        }

        public string StateFilter
        {
            get { return _filter.State ?? StringTable.GetString75(); }
            set { SetOption(value, v => _filter.State = v, _filter.State); }
        }

        public string FloorFilter
        {
            get { return _filter.Floor ?? StringTable.GetString75(); }
            set { SetOption(value, v => _filter.Floor = v, _filter.Floor); }
        }

        public string PairFilter
        {
            get { return _filter.Pair ?? StringTable.GetString75(); }
            set { SetOption(value, v => _filter.Pair = v, _filter.Pair); }
        }

        public string SourceStatusFilter
        {
            get { return _filter.SourceStatus ?? StringTable.GetString75(); }
            set { SetOption(value, v => _filter.SourceStatus = v, _filter.SourceStatus); }
        }

        /// <summary>
        /// Has three states. Null means any assignee and shows the GetString75 entry. An empty
        /// string means the GetString90 entry. Any other text is an assignee name.
        /// </summary>
        public string AssigneeFilter
        {
            get
            {
                if (_filter.Assignee != null)
                {
                    if (_filter.Assignee.Length != 0)
                    {
                        return _filter.Assignee;
                    }
                    return StringTable.GetString90();
                }
                return StringTable.GetString75();
            }
            set
            {
                if (value == null)
                {
                    return;
                }
                // For example, choosing the GetString90 entry stores an empty string, which stays
                // different from null, so only rows with no assignee should pass.
                string assignee = value == StringTable.GetString75() ? null : value == StringTable.GetString90() ? string.Empty : value;
                if (assignee == _filter.Assignee)
                {
                    return;
                }
                _filter.Assignee = assignee;
                OnFilterChanged();
            }
        }

        /// <summary>
        /// Shared by the five option filters. A null from the binding is ignored instead of being
        /// read as "any", and an unchanged option does not refresh the view.
        /// </summary>
        private void SetOption(string value, Action<string> apply, string current)
        {
            if (value == null)
            {
                return;
            }
            string option = value == StringTable.GetString75() ? null : value;
            if (option == current)
            {
                return;
            }
            apply(option);
            OnFilterChanged();
        }

        /// <summary>
        /// The text is kept exactly as typed, and the parsed depth goes into the filter only when
        /// it changes the number.
        /// </summary>
        public string MinDepthText
        {
            get { return _minDepthText; }
            set
            {
                if (!SetField(ref _minDepthText, value ?? string.Empty, StringTable.GetString91()))
                {
                    return;
                }
                double parsed;
                // A comma is replaced by a dot and the text is parsed with the invariant culture.
                // For example, " 12,5 " gives 12.5. Text that does not parse, or a value of zero
                // or below such as "-3", gives 0, which means no minimum.
                double depth = double.TryParse(_minDepthText.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) && parsed > 0d ? parsed : 0d;
                if (depth == _filter.MinDepthMm)
                {
                    return;
                }
                _filter.MinDepthMm = depth;
                OnFilterChanged();
            }
        }

        /// <summary>
        /// The text is checked against four accepted formats. A match is stored in the filter as a
        /// date string in one fixed format; anything else stores null.
        /// </summary>
        public string FoundAfterText
        {
            get { return _foundAfterText; }
            set
            {
                if (!SetField(ref _foundAfterText, value ?? string.Empty, StringTable.GetString92()))
                {
                    return;
                }
                DateTime date;
                string found = DateTime.TryParseExact(
                    _foundAfterText.Trim(),
                    new[] { StringTable.GetString93(), StringTable.GetString94(), StringTable.GetString95(), StringTable.GetString96() },
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out date)
                    ? date.ToString(StringTable.GetString97(), CultureInfo.InvariantCulture)
                    : null;
                // The validity notification is raised on every text change, even when the filter
                // value stays the same. For example, typing bad text while the filter is already
                // null sets no new filter but turns FoundAfterBad on.
                bool changed = found != _filter.FoundAfter;
                _filter.FoundAfter = found;
                Raise(StringTable.GetString98());
                if (changed)
                {
                    OnFilterChanged();
                }
            }
        }

        /// <summary>
        /// True only for text that is not blank but did not parse. Empty text is a valid "no date"
        /// value.
        /// </summary>
        public bool FoundAfterBad
        {
            get { return _foundAfterText.Trim().Length > 0 && _filter.FoundAfter == null; }
        }

        public bool OnlyNew
        {
            get { return _filter.OnlyNew; }
            set
            {
                if (_filter.OnlyNew != value)
                {
                    _filter.OnlyNew = value;
                    OnFilterChanged();
                }
            }
        }

        public bool OnlyGone
        {
            get { return _filter.OnlyGone; }
            set
            {
                if (_filter.OnlyGone != value)
                {
                    _filter.OnlyGone = value;
                    OnFilterChanged();
                }
            }
        }

        /// <summary>
        /// Saved to settings at once. Groups are rebuilt before the refresh because the level count
        /// can change; GroupLevelConverter reads _filter.Grouping when it runs.
        /// </summary>
        public ReportColumn Grouping
        {
            get { return _filter.Grouping; }
            set
            {
                if (_filter.Grouping == value)
                {
                    return;
                }
                _filter.Grouping = value;
                Settings.Grouping = value;
                Settings.Save();
                _orderStale = true;
                RebuildGroups();
                OnFilterChanged();
            }
        }

        /// <summary>
        /// Like Grouping, but only the comparer needs rebuilding, so the group descriptions stay as
        /// they are.
        /// </summary>
        public SortField Sort
        {
            get { return _filter.Sort; }
            set
            {
                if (_filter.Sort == value)
                {
                    return;
                }
                _filter.Sort = value;
                Settings.Sort = value;
                Settings.Save();
                _orderStale = true;
                OnFilterChanged();
            }
        }

        /// <summary>
        /// Number of grouping levels for the current grouping column, as given by RowQueries.
        /// </summary>
        public int GroupLevels
        {
            get { return RowQueries.GetLevelCount(_filter.Grouping); }
        }

        /// <summary>
        /// Adds one PropertyGroupDescription per level with a null property path, so each converter
        /// receives the whole IssueItem. DeferRefresh makes the view regroup once instead of once
        /// per description.
        /// </summary>
        private void RebuildGroups()
        {
            using (ItemsView.DeferRefresh())
            {
                ItemsView.GroupDescriptions.Clear();
                for (int level = 0; level < GroupLevels; level++)
                {
                    // Each converter holds its level index and asks RowQueries for that level's
                    // key under the grouping in effect at that moment.
                    ItemsView.GroupDescriptions.Add(new PropertyGroupDescription(null, new GroupLevelConverter(this, level)));
                }
            }
            Raise(StringTable.GetString99());
        }

        public bool IsFilterPanelOpen
        {
            get { return _isFilterPanelOpen; }
            set { SetField(ref _isFilterPanelOpen, value, StringTable.GetString100()); }
        }

        /// <summary>
        /// Shows a plain label when no filter is active, otherwise the label followed by the count
        /// of active filters.
        /// </summary>
        public string FilterButtonText
        {
            get
            {
                int active = RowQueries.CountActiveFilters(_filter);
                if (active <= 0)
                {
                    return StringTable.GetString101();
                }
                return StringTable.GetString102() + active.ToString();
            }
        }

        public bool CanReset
        {
            get { return RowQueries.HasActiveFilters(_filter); }
        }

        public List<ListItem<string>> StateOptions { get; }

        public List<ListItem<ClashState>> RowStateOptions { get; }

        /// <summary>
        /// Options are built from every loaded row, not only the visible ones. Test and model pair
        /// entries show their row counts. The lists are filled first because DropMissingOptions
        /// checks against them.
        /// </summary>
        private void RebuildOptions()
        {
            List<IssueItem> items = Items.ToList();
            FillOptions(TestOptions, StringTable.GetString76(),
                items.GroupBy(i => i.TestName).Select(g => new ListItem<string>(g.Key, g.Key + StringTable.GetString30() + g.Count().ToString())));
            FillOptions(FloorOptions, StringTable.GetString77(),
                RowQueries.GetDistinctLayers(items).Select(v => new ListItem<string>(v, v)));
            FillOptions(PairOptions, StringTable.GetString78(),
                RowQueries.CountByModelPair(items).Select(kv => new ListItem<string>(kv.Key, kv.Key + StringTable.GetString30() + kv.Value.ToString())));
            FillOptions(SourceStatusOptions, StringTable.GetString79(),
                RowQueries.GetSourceStatusValues(items).Select(v => new ListItem<string>(v, IssueItem.NormalizeSourceStatus(v))));
            RefreshAssigneeOptions();
            DropMissingOptions();
            RaiseFilterProperties();
            Raise(StringTable.GetString103());
            Raise(StringTable.GetString104());
        }

        /// <summary>
        /// Clears option filters whose value no longer exists in the new lists. Test names are
        /// compared exactly, the others ignoring case. With no rows it returns early, so an empty
        /// report keeps the filters. It does not refresh; its callers do.
        /// </summary>
        private void DropMissingOptions()
        {
            if (Items.Count == 0)
            {
                return;
            }
            if (_filter.Test != null && TestOptions.All(o => o.Value != _filter.Test))
            {
                _filter.Test = null;
            }
            if (_filter.Floor != null && FloorOptions.All(o => !SameText(o.Value, _filter.Floor)))
            {
                _filter.Floor = null;
            }
            if (_filter.Pair != null && PairOptions.All(o => !SameText(o.Value, _filter.Pair)))
            {
                _filter.Pair = null;
            }
            if (_filter.SourceStatus != null && SourceStatusOptions.All(o => !SameText(o.Value, _filter.SourceStatus)))
            {
                _filter.SourceStatus = null;
            }
        }

        /// <summary>
        /// The current assignee filter stays in the list even when no row has that name any more,
        /// so the combo box keeps its selection. The list is rebuilt only when the names differ in
        /// content or in order.
        /// </summary>
        private void RefreshAssigneeOptions()
        {
            List<string> names = RowQueries.GetDistinctAssignees(Items);
            if (!string.IsNullOrEmpty(_filter.Assignee) && names.All(n => !SameText(n, _filter.Assignee)))
            {
                names.Add(_filter.Assignee);
            }
            // The first two entries are the fixed "any" and "unassigned" items, so they are
            // skipped when comparing. For example, with names [A, B] and entries [any, none, A,
            // B], nothing is rebuilt.
            List<string> current = AssigneeOptions.Skip(2).Select(o => o.Value).ToList();
            if (AssigneeOptions.Count > 0 && current.SequenceEqual(names))
            {
                return;
            }
            AssigneeOptions.Clear();
            AssigneeOptions.Add(new ListItem<string>(StringTable.GetString75(), StringTable.GetString105()));
            AssigneeOptions.Add(new ListItem<string>(StringTable.GetString90(), StringTable.GetString106()));
            foreach (string name in names)
            {
                AssigneeOptions.Add(new ListItem<string>(name, name));
            }
            Raise(StringTable.GetString107());
        }

        /// <summary>
        /// Clears the list and adds the "any" entry first, then the values, so the sentinel is
        /// always at index 0.
        /// </summary>
        private static void FillOptions(ObservableCollection<ListItem<string>> options, string allText, IEnumerable<ListItem<string>> values)
        {
            options.Clear();
            options.Add(new ListItem<string>(StringTable.GetString75(), allText));
            foreach (ListItem<string> value in values)
            {
                options.Add(value);
            }
        }

        private static bool SameText(string left, string right)
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Raises change notifications for the sixteen filter-related property names in one pass.
        /// Used after the filter is replaced as a whole or the option lists change.
        /// </summary>
        private void RaiseFilterProperties()
        {
            foreach (string name in new[]
            {
                StringTable.GetString108(), StringTable.GetString109(), StringTable.GetString110(), StringTable.GetString111(),
                StringTable.GetString112(), StringTable.GetString113(), StringTable.GetString114(), StringTable.GetString115(),
                StringTable.GetString107(), StringTable.GetString116(), StringTable.GetString117(), StringTable.GetString118(),
                StringTable.GetString119(), StringTable.GetString91(), StringTable.GetString92(), StringTable.GetString98()
            })
            {
                Raise(name);
            }
        }

        /// <summary>
        /// True once a baseline key set exists, even if it is empty.
        /// </summary>
        public bool HasNewBaseline
        {
            get { return _newKeys != null; }
        }

        public string OnlyNewText
        {
            get
            {
                if (_newKeys != null)
                {
                    return StringTable.GetString120() + _newKeys.Count.ToString();
                }
                return StringTable.GetString121();
            }
        }

        public string OnlyNewHint
        {
            get
            {
                if (_newKeys != null)
                {
                    return StringTable.GetString122();
                }
                return StringTable.GetString123();
            }
        }

        /// <summary>
        /// The name is matched ignoring case, but the stored name keeps the preset's own casing. An
        /// unnamed clone is applied, so later filter edits never change the saved preset.
        /// _selectedPreset is set first; ApplyFilter's guard then keeps it selected.
        /// </summary>
        public string SelectedPreset
        {
            get { return _selectedPreset; }
            set
            {
                if (value == null || value == _selectedPreset)
                {
                    return;
                }
                ClashFilter preset = Settings.Presets.FirstOrDefault(p => SameText(p.Name, value));
                if (preset == null)
                {
                    return;
                }
                // Setting PresetName fills the name box, so saving again at once overwrites the
                // same preset.
                _selectedPreset = preset.Name;
                PresetName = preset.Name;
                Raise(StringTable.GetString128());
                Raise(StringTable.GetString129());
                ApplyFilter(RowQueries.CloneUnnamed(preset));
                ShowToast(StringTable.GetString130() + preset.Name + StringTable.GetString42());
            }
        }

        public bool HasSelectedPreset
        {
            get { return _selectedPreset != null; }
        }

        public string PresetName
        {
            get { return _presetName; }
            set { SetField(ref _presetName, value ?? string.Empty, StringTable.GetString131()); }
        }

        private void RefreshPresetNames()
        {
            PresetNames.Clear();
            foreach (ClashFilter preset in Settings.Presets)
            {
                PresetNames.Add(preset.Name);
            }
        }

        /// <summary>
        /// Blank names are rejected with a message. Any other name is added or replaced in
        /// Settings.Presets and then saved to disk.
        /// </summary>
        private void SavePreset()
        {
            string name = (_presetName ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                ShowMessage(StringTable.GetString132());
                return;
            }
            // Checked before the upsert, since afterwards the preset always exists; the result
            // only chooses between the "saved" and "updated" toast.
            bool existed = Settings.Presets.Any(p => SameText(p.Name, name));
            ClashFilter saved = RowQueries.UpsertFilter(Settings.Presets, name, _filter);
            Settings.Save();
            RefreshPresetNames();
            _selectedPreset = saved.Name;
            Raise(StringTable.GetString128());
            Raise(StringTable.GetString129());
            ShowToast(existed
                ? StringTable.GetString130() + saved.Name + StringTable.GetString134()
                : StringTable.GetString130() + saved.Name + StringTable.GetString133());
        }

        /// <summary>
        /// Asks for confirmation, then removes the preset, saves settings, clears the selection and
        /// the name box, and rebuilds the name list.
        /// </summary>
        private void DeletePreset()
        {
            string name = _selectedPreset;
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            if (!TelretiaDialog.Confirm(OwnerWindow, StringTable.GetString135() + name + StringTable.GetString136(), StringTable.GetString137()))
            {
                return;
            }
            RowQueries.RemoveNamedFilter(Settings.Presets, name);
            Settings.Save();
            _selectedPreset = null;
            Raise(StringTable.GetString128());
            Raise(StringTable.GetString129());
            PresetName = string.Empty;
            RefreshPresetNames();
            ShowToast(StringTable.GetString138());
        }

        /// <summary>
        /// Replaces the whole filter at once. The text box fields are set directly, so their
        /// setters do not parse again and refresh a second time. The try/finally makes sure the
        /// preset guard is released even if the refresh throws.
        /// </summary>
        private void ApplyFilter(ClashFilter filter)
        {
            bool groupingChanged = filter.Grouping != _filter.Grouping;
            if (groupingChanged || filter.Sort != _filter.Sort)
            {
                _orderStale = true;
            }
            _applyingPreset = true;
            try
            {
                // A preset saved with OnlyNew would hide every row when there is no baseline, so
                // the flag is dropped.
                if (filter.OnlyNew && _newKeys == null)
                {
                    filter.OnlyNew = false;
                }
                _filter = filter;
                DropMissingOptions();
                // Formatted in the current culture. MinDepthText accepts both comma and dot, so
                // the value reads back the same way in either locale.
                _minDepthText = filter.MinDepthMm > 0d ? filter.MinDepthMm.ToString(StringTable.GetString139(), CultureInfo.CurrentCulture) : string.Empty;
                DateTime? foundAfter = filter.FoundAfterDate;
                _foundAfterText = foundAfter.HasValue ? foundAfter.Value.ToString(StringTable.GetString93(), CultureInfo.InvariantCulture) : string.Empty;
                // Settings are written only when grouping or sort actually differ, which avoids a
                // save each time a preset is applied.
                if (Settings.Grouping != filter.Grouping || Settings.Sort != filter.Sort)
                {
                    Settings.Grouping = filter.Grouping;
                    Settings.Sort = filter.Sort;
                    Settings.Save();
                }
                if (groupingChanged)
                {
                    RebuildGroups();
                }
                RefreshAssigneeOptions();
                RaiseFilterProperties();
                OnFilterChanged();
            }
            finally
            {
                _applyingPreset = false;
            }
        }

        /// <summary>
        /// Clears filters on a copy of the live filter, so any fields ClearFilters leaves alone
        /// carry over. The preset is cleared afterwards because ApplyFilter suppresses that step.
        /// </summary>
        private void ResetFilter()
        {
            ClashFilter filter = _filter.Clone();
            RowQueries.ClearFilters(filter);
            ApplyFilter(filter);
            if (_selectedPreset != null)
            {
                _selectedPreset = null;
                Raise(StringTable.GetString128());
                Raise(StringTable.GetString129());
            }
        }

        /// <summary>
        /// Any user change to a filter deselects the preset, since the filter no longer matches it.
        /// During ApplyFilter the flag keeps the preset.
        /// </summary>
        private void OnFilterChanged()
        {
            if (!_applyingPreset && _selectedPreset != null)
            {
                _selectedPreset = null;
                Raise(StringTable.GetString128());
                Raise(StringTable.GetString129());
            }
            Raise(StringTable.GetString103());
            Raise(StringTable.GetString104());
            RefreshView();
        }

        private string ThisModelName
        {
            get { return _thisModelName; }
        }

        /// <summary>
        /// A saved model gives its file name without extension, an unsaved one its title. Any
        /// exception gives an empty string, which makes OnlyThisModelText show its generic label.
        /// </summary>
        private static string GetModelName(UIDocument uidoc)
        {
            try
            {
                Document doc = uidoc != null ? uidoc.Document : null;
                if (doc == null)
                {
                    return string.Empty;
                }
                string path = doc.PathName;
                string name;
                if (!string.IsNullOrEmpty(path))
                {
                    name = Path.GetFileNameWithoutExtension(path);
                }
                else
                {
                    name = doc.Title ?? string.Empty;
                }
                return name;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Never returns null. A missing document or an exception gives an empty set that ignores
        /// case.
        /// </summary>
        private static HashSet<string> GetModelNames(UIDocument uidoc)
        {
            try
            {
                Document doc = uidoc != null ? uidoc.Document : null;
                return doc != null ? GetDocumentNames(doc) : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        public string OnlyThisModelText
        {
            get
            {
                if (!string.IsNullOrEmpty(ThisModelName))
                {
                    return StringTable.GetString140() + ThisModelName + StringTable.GetString42();
                }
                return StringTable.GetString141();
            }
        }

        /// <summary>
        /// Called by WPF for each row on every refresh. Matching is done by RowQueries against the
        /// live filter and a fresh Context.
        /// </summary>
        private bool FilterItem(object item)
        {
            return RowQueries.MatchesFilter(item as IssueItem, _filter, Context);
        }

        /// <summary>
        /// The comparer is rebuilt only when marked stale or missing. Setting it inside
        /// DeferRefresh makes the view sort, filter and group once.
        /// </summary>
        private void RefreshView()
        {
            if (_assigneesDirty)
            {
                _assigneesDirty = false;
                RefreshAssigneeOptions();
            }
            ListCollectionView view = ItemsView as ListCollectionView;
            using (ItemsView.DeferRefresh())
            {
                if (view != null)
                {
                    // The comparer is given the Items collection together with the grouping and
                    // sort it must apply.
                    if (_orderStale || view.CustomSort == null)
                    {
                        view.CustomSort = new RowQueries.RowComparer(Items, _filter.Grouping, _filter.Sort);
                        _orderStale = false;
                    }
                }
            }
            // Enumerating a ListCollectionView yields the filtered rows, not the groups, so this
            // counts visible rows. An empty Items skips the enumeration.
            _visible = Items.Count == 0 ? 0 : ItemsView.Cast<object>().Count();
            Raise(StringTable.GetString142());
            Raise(StringTable.GetString143());
            Raise(StringTable.GetString84());
            Raise(StringTable.GetString144());
            Raise(StringTable.GetString145());
        }

        public string ShownText
        {
            get
            {
                if (Items.Count != 0)
                {
                    return StringTable.GetString146() + _visible.ToString() + StringTable.GetString147() + Items.Count.ToString();
                }
                return string.Empty;
            }
        }

        public bool ShowNoneMatch
        {
            get { return Items.Count > 0 && _visible == 0 && !IsBusy; }
        }

        /// <summary>
        /// Counts all loaded rows, ignoring the filter. The gone count is added only when it is
        /// above zero.
        /// </summary>
        public string CountText
        {
            get
            {
                if (Items.Count == 0)
                {
                    return StringTable.GetString148();
                }
                int active = Items.Count(i => i.State == ClashState.Active);
                int inWork = Items.Count(i => i.State == ClashState.InWork);
                int fixedCount = Items.Count(i => i.State == ClashState.Fixed);
                int notClash = Items.Count(i => i.State == ClashState.NotClash);
                int gone = Items.Count(i => i.HasGone);
                return StringTable.GetString149() + active.ToString()
                    + StringTable.GetString150() + inWork.ToString()
                    + StringTable.GetString151() + fixedCount.ToString()
                    + StringTable.GetString152() + notClash.ToString()
                    + (gone > 0 ? StringTable.GetString153() + gone.ToString() : string.Empty);
            }
        }

        /// <summary>
        /// Built only from rows that pass the filter, together with the closed link titles.
        /// CanMarkGone and MarkGoneText each rebuild it on every read.
        /// </summary>
        private ClosureReport GetClosure()
        {
            if (Items.Count != 0)
            {
                return ClosureAnalyzer.BuildClosureReport(ItemsView.Cast<object>().OfType<IssueItem>(), _closedLinks);
            }
            return new ClosureReport();
        }

        /// <summary>
        /// True when the closure report holds at least one row that can be marked fixed.
        /// </summary>
        public bool CanMarkGone
        {
            get { return GetClosure().Rows.Count > 0; }
        }

        public string MarkGoneText
        {
            get
            {
                int count = GetClosure().Rows.Count;
                if (count <= 0)
                {
                    return StringTable.GetString154();
                }
                return StringTable.GetString155() + count.ToString();
            }
        }

        /// <summary>
        /// Asks first, mentioning how many rows are affected and, if any, how many relate to closed
        /// items. Then sets each row to Fixed as the current user and refreshes once.
        /// </summary>
        private void MarkGoneFixed()
        {
            ClosureReport closure = GetClosure();
            List<IssueItem> rows = closure.Rows;
            if (rows.Count == 0)
            {
                ShowToast(StringTable.GetString156());
                return;
            }
            string closedNote = closure.Closed > 0 ? StringTable.GetString157() + closure.Closed.ToString() + StringTable.GetString158() : string.Empty;
            if (!TelretiaDialog.Confirm(OwnerWindow, StringTable.GetString159() + rows.Count.ToString() + StringTable.GetString158() + closedNote + StringTable.GetString160(), StringTable.GetString137()))
            {
                return;
            }
            foreach (IssueItem row in rows)
            {
                row.SetState(ClashState.Fixed, Settings.UserName);
            }
            RefreshView();
            ShowToast(StringTable.GetString161() + rows.Count.ToString());
        }

        /// <summary>
        /// Copies the rows given, so the caller's list can change later without effect. Commands
        /// are re-queried because AssignToMe and SetState depend on the selection count.
        /// </summary>
        public void SetSelection(IEnumerable<IssueItem> rows)
        {
            _selection.Clear();
            if (rows != null)
            {
                _selection.AddRange(rows);
            }
            Raise(StringTable.GetString162());
            Raise(StringTable.GetString163());
            CommandManager.InvalidateRequerySuggested();
        }

        public string SelectionText
        {
            get
            {
                if (_selection.Count <= 0)
                {
                    return string.Empty;
                }
                return StringTable.GetString164() + _selection.Count.ToString();
            }
        }

        public bool HasSelection
        {
            get { return _selection.Count > 0; }
        }

        /// <summary>
        /// The dialog starts in the current report's folder only when that file still exists.
        /// Errors while reading the path are ignored. Choosing a file starts a load at once.
        /// </summary>
        private void Browse()
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = StringTable.GetString165(),
                Filter = StringTable.GetString166(),
                CheckFileExists = true
            };
            try
            {
                if (!string.IsNullOrWhiteSpace(_reportPath) && File.Exists(_reportPath))
                {
                    dialog.InitialDirectory = Path.GetDirectoryName(_reportPath);
                }
            }
            catch
            {
            }
            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }
            ReportPath = dialog.FileName;
            LoadReport();
        }

        /// <summary>
        /// Returns quietly while any load is running. Settings values are copied on the UI thread
        /// first, so the background lambda reads no view model state.
        /// </summary>
        public void LoadReport()
        {
            if (IsBusy || TelretiaLoading)
            {
                return;
            }
            if (_useTelretia)
            {
                if (_selectedSnapshot == null)
                {
                    ShowMessage(StringTable.GetString167());
                    return;
                }
                // Only the checked tests are sent to the database query; having none checked stops
                // with a message.
                List<TestSummary> tests = TelretiaTests.Where(r => r.IsChecked).Select(r => r.Row).ToList();
                if (tests.Count == 0)
                {
                    ShowMessage(StringTable.GetString168());
                    return;
                }
                // The project, snapshot and limit are copied into locals, so a selection change
                // during the load cannot alter what is read.
                DbSettings db = Settings.ToDbSettings();
                ProjectSnapshot project = _selectedProject;
                CaptureSnapshot snapshot = _selectedSnapshot;
                int limit = Settings.LoadLimit;
                StartReportWork(() =>
                {
                    int available;
                    ClashReport report = ZalviNexDatabase.LoadResults(db, project, snapshot, tests, limit, out available);
                    return new ReportLoadOutcome
                    {
                        Report = report,
                        Available = available,
                        Limit = limit,
                        SeenScope = SnapshotStore.JoinKeys(tests.Select(t => t.Name))
                    };
                });
                return;
            }
            string path = _reportPath;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                ShowMessage(StringTable.GetString169());
                return;
            }
            int xmlLimit = Settings.LoadLimit;
            StartReportWork(() =>
            {
                int available;
                ClashReport report = NavisworksXmlReader.Read(path, xmlLimit, out available);
                return new ReportLoadOutcome { Report = report, Available = available, Limit = xmlLimit };
            });
        }

        /// <summary>
        /// The order matters. The pending edits of the current report are copied and written before
        /// the new report loads, so they reach the old state file and are not lost when the rows
        /// are replaced.
        /// </summary>
        private void StartReportWork(Func<ReportLoadOutcome> work)
        {
            IsBusy = true;
            StatusText = StringTable.GetString170();
            var activity = ActivityLog.Start(StringTable.GetString2(), StringTable.GetString171(), null);
            _saveTimer.Stop();
            // Taken on the UI thread while Items still holds the old rows. It is null when nothing
            // is unsaved.
            SaveSnapshot carry = TakeSaveSnapshot();
            string shared = Settings.SharedFolder;
            // Captured here because the continuations run on a pool thread, where
            // Dispatcher.CurrentDispatcher would not return the UI dispatcher.
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            Task.Factory.StartNew(() =>
            {
                // The carried save uses the normal lock wait, and its result is applied on the UI
                // thread together with the load outcome.
                OperationResult carried = carry != null ? WriteSnapshot(carry, IssueFileStore.DefaultLockWait) : null;
                try
                {
                    ReportLoadOutcome outcome = work();
                    // The state file is looked up only for a report that has clashes. An empty
                    // result leaves StatePath and States null.
                    if (outcome != null && outcome.Report != null && outcome.Report.TotalCount > 0)
                    {
                        string sharedProblem;
                        outcome.StatePath = IssueFileStore.ResolveFileName(outcome.Report, shared, out sharedProblem);
                        outcome.SharedProblem = sharedProblem;
                        outcome.States = IssueFileStore.LoadIssues(outcome.StatePath);
                    }
                    activity.Complete(outcome != null && outcome.Report != null ? outcome.Report.TotalCount : 0);
                    // Invoke blocks the worker until the UI has applied the result. After Shutdown
                    // both the save result and the outcome are dropped.
                    dispatcher.Invoke(() =>
                    {
                        if (_closed)
                        {
                            return;
                        }
                        ApplySaveResult(carry, carried);
                        ApplyOutcome(outcome);
                    });
                }
                catch (Exception ex)
                {
                    activity.Fail(ex);
                    dispatcher.Invoke(() => OnReportFailed(carry, carried, ex));
                }
                finally
                {
                    activity.Dispose();
                }
            });
        }

        /// <summary>
        /// An empty or null result only sets the status and the empty-state flag, and the previous
        /// report stays on screen.
        /// </summary>
        private void ApplyOutcome(ReportLoadOutcome outcome)
        {
            IsBusy = false;
            ClashReport report = outcome != null ? outcome.Report : null;
            if (report == null || report.TotalCount == 0)
            {
                StatusText = StringTable.GetString172();
                _clean = true;
                Raise(StringTable.GetString173());
                return;
            }
            // Happens when the carried save failed. Declining keeps the old report and schedules a
            // retry, and the new report is discarded.
            if (_report != null && HasUnsaved)
            {
                string reason = _saveError ?? StringTable.GetString174();
                if (!TelretiaDialog.Confirm(OwnerWindow, StringTable.GetString175() + reason + StringTable.GetString176() + _touched.Count.ToString() + StringTable.GetString177(), StringTable.GetString137()))
                {
                    StatusText = StringTable.GetString178();
                    ScheduleSave(true);
                    return;
                }
            }
            // From this point, save results for the previous report no longer change _touched or
            // show toasts.
            _reportSeq++;
            _report = report;
            _statePath = outcome.StatePath;
            _seenScope = outcome.SeenScope;
            // Used when the outcome carries no state, so the records lookup below always has a
            // dictionary.
            LoadResult2 states = outcome.States ?? IssueFileStore.LoadIssues(null);
            Dictionary<string, ReviewItem> records = states.Records;
            _touched.Clear();
            _saveError = null;
            _saveTimer.Stop();
            Raise(StringTable.GetString179());
            ResetWatch();
            List<IssueItem> rows = new List<IssueItem>();
            foreach (ClashResult clash in report.AllItems)
            {
                ReviewItem record;
                records.TryGetValue(clash.Key, out record);
                // Order keeps the report's own sequence, for example for the "report" sort.
                IssueItem row = new IssueItem(clash, record) { Order = rows.Count };
                row.Edited += OnItemEdited;
                rows.Add(row);
            }
            Items.Clear();
            // The old comparer is dropped and marked stale, so the RefreshView below builds one
            // for the new rows.
            ListCollectionView view = ItemsView as ListCollectionView;
            if (view != null)
            {
                view.CustomSort = null;
            }
            _orderStale = true;
            foreach (IssueItem row in rows)
            {
                Items.Add(row);
            }
            // Test names belong to one report, so the test filter is always reset. Other filters
            // are kept and pruned by DropMissingOptions inside RebuildOptions.
            _filter.Test = null;
            UpdateNewKeys();
            RebuildOptions();
            ReportTitle = report.Title;
            StateWarning = string.IsNullOrEmpty(outcome.SharedProblem) ? string.Empty : StringTable.GetString180() + _statePath + StringTable.GetString181();
            Raise(StringTable.GetString182());
            RefreshView();
            Raise(StringTable.GetString183());
            Raise(StringTable.GetString83());
            int restored = records.Count;
            // The state status wins over the restored count: unreadable first, then corrupt, then
            // the number of restored records or a "none restored" text.
            string message = StringTable.GetString184() + report.TotalCount.ToString()
                + (states.Status == LoadResult.Unreadable
                    ? StringTable.GetString188()
                    : states.Status == LoadResult.Corrupt
                        ? StringTable.GetString187()
                        : restored > 0 ? StringTable.GetString186() + restored.ToString() : StringTable.GetString185());
            // Only when the load limit cut the report. For example, 5000 available with a limit of
            // 2000 adds a note showing 2000 of 5000, worded by the report's source.
            if (outcome.Available > report.TotalCount)
            {
                message = message + StringTable.GetString189() + report.TotalCount.ToString() + StringTable.GetString147() + outcome.Available.ToString()
                    + (report.Source == ExportFormat.Telretia ? StringTable.GetString191() : StringTable.GetString190());
            }
            if (report.UnresolvedTagNames.Count > 0)
            {
                message += StringTable.GetString192();
            }
            StatusText = message;
            _loadMessage = message;
            ShowToast(StringTable.GetString193());
            AfterReportLoaded();
            if (!_useTelretia)
            {
                Settings.LastReportPath = report.SourcePath;
                Settings.Save();
            }
            ReportStateProblems(states, outcome.SharedProblem);
            // At most the first 12 unresolved tag names are listed in the dialog.
            if (report.UnresolvedTagNames.Count > 0)
            {
                TelretiaDialog.Message(OwnerWindow, StringTable.GetString194() + string.Join(StringTable.GetString40(), report.UnresolvedTagNames.Take(12)), StringTable.GetString137());
            }
        }

        public bool HasReport
        {
            get { return _report != null; }
        }

        public string EmptyText
        {
            get
            {
                if (!_clean)
                {
                    return StringTable.GetString148();
                }
                return StringTable.GetString195();
            }
        }

        /// <summary>
        /// The empty placeholder shows only when no report is loaded and nothing is loading.
        /// </summary>
        public bool ShowEmpty
        {
            get { return !HasReport && !IsBusy; }
        }

        public string ReportTitle
        {
            get { return _reportTitle; }
            private set { SetField(ref _reportTitle, value, StringTable.GetString196()); }
        }

        public string StatePathText
        {
            get
            {
                if (!string.IsNullOrEmpty(_statePath))
                {
                    return StringTable.GetString197() + _statePath;
                }
                return string.Empty;
            }
        }

        public string StateWarning
        {
            get { return _stateWarning; }
            private set
            {
                if (SetField(ref _stateWarning, value ?? string.Empty, StringTable.GetString198()))
                {
                    Raise(StringTable.GetString199());
                }
            }
        }

        public bool HasStateWarning
        {
            get { return !string.IsNullOrEmpty(_stateWarning); }
        }

        /// <summary>
        /// An unreadable state file and a corrupt one each get their own dialog naming the state
        /// path. The shared folder problem is reported only once per view model.
        /// </summary>
        private void ReportStateProblems(LoadResult2 states, string sharedProblem)
        {
            if (states.Status == LoadResult.Unreadable)
            {
                TelretiaDialog.Message(OwnerWindow, StringTable.GetString200() + states.Error + StringTable.GetString201() + _statePath + StringTable.GetString202(), StringTable.GetString137());
            }
            else if (states.Status == LoadResult.Corrupt)
            {
                TelretiaDialog.Message(OwnerWindow, StringTable.GetString203() + _statePath + StringTable.GetString204(), StringTable.GetString137());
            }
            // The fallback dialog includes the configured shared folder, the reason, and the path
            // actually used.
            if (!string.IsNullOrEmpty(sharedProblem) && !_toldFallback)
            {
                _toldFallback = true;
                TelretiaDialog.Message(OwnerWindow, StringTable.GetString205() + Settings.SharedFolder + StringTable.GetString206() + sharedProblem + StringTable.GetString207() + _statePath + StringTable.GetString208(), StringTable.GetString137());
            }
        }

        /// <summary>
        /// When connection settings are incomplete the settings window opens instead. Otherwise the
        /// project list is read on a worker thread and applied through the UI dispatcher.
        /// </summary>
        public void ConnectToDatabase()
        {
            if (IsBusy || TelretiaLoading)
            {
                return;
            }
            DbSettings db = Settings.ToDbSettings();
            // The load is not retried after the settings window closes; connecting again is left
            // to the user.
            if (!db.IsFilled)
            {
                OpenSettings();
                return;
            }
            IsBusy = true;
            StatusText = StringTable.GetString209();
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    List<ProjectSnapshot> projects = ZalviNexDatabase.Projects(db);
                    dispatcher.Invoke(() => ApplyProjects(projects));
                }
                catch (Exception ex)
                {
                    dispatcher.Invoke(() => OnProjectLoadFailed(ex));
                }
            });
        }

        /// <summary>
        /// Clears busy, replaces the project list and picks the first project. That selection
        /// starts the snapshot and test reads.
        /// </summary>
        private void ApplyProjects(List<ProjectSnapshot> projects)
        {
            IsBusy = false;
            Projects.Clear();
            foreach (ProjectSnapshot project in projects)
            {
                Projects.Add(project);
            }
            StatusText = projects.Count > 0 ? StringTable.GetString535() + projects.Count.ToString() : StringTable.GetString486();
            if (projects.Count > 0)
            {
                // Going through the property setter here is what starts LoadSnapshots.
                SelectedProject = projects[0];
            }
        }

        public bool TelretiaLoading
        {
            get { return _telretiaLoading; }
            private set
            {
                if (SetField(ref _telretiaLoading, value, StringTable.GetString210()))
                {
                    Raise(StringTable.GetString211());
                }
            }
        }

        /// <summary>
        /// Always clears the snapshot and test lists first, so stale entries from another project
        /// never show while the read runs.
        /// </summary>
        private void LoadSnapshots()
        {
            Snapshots.Clear();
            TelretiaTests.Clear();
            // Set on the field, not through the property, so no test read starts for a snapshot
            // that was just removed.
            _selectedSnapshot = null;
            Raise(StringTable.GetString89());
            Raise(StringTable.GetString211());
            ProjectSnapshot project = _selectedProject;
            // Raising the request number with no new read makes any pending reply stale, and the
            // loading indicator is turned off.
            if (project == null)
            {
                _telretiaRequest++;
                TelretiaLoading = false;
                return;
            }
            LoadTelretiaAsync(db => ZalviNexDatabase.Snapshots(db, project.ProjectId, 100), StringTable.GetString212(), ApplySnapshots);
        }

        /// <summary>
        /// Selecting the first snapshot through the property starts the test read for it.
        /// </summary>
        private void ApplySnapshots(List<CaptureSnapshot> snapshots)
        {
            foreach (CaptureSnapshot snapshot in snapshots)
            {
                Snapshots.Add(snapshot);
            }
            if (Snapshots.Count > 0)
            {
                SelectedSnapshot = Snapshots[0];
            }
        }

        private void LoadTelretiaTests()
        {
            TelretiaTests.Clear();
            Raise(StringTable.GetString211());
            CaptureSnapshot snapshot = _selectedSnapshot;
            if (snapshot == null)
            {
                _telretiaRequest++;
                TelretiaLoading = false;
                return;
            }
            LoadTelretiaAsync(db => ZalviNexDatabase.Tests(db, snapshot.Id), StringTable.GetString213(), ApplyTelretiaTests);
        }

        /// <summary>
        /// Each row's Toggled event refreshes the selection summary, so the count and total update
        /// as tests are checked.
        /// </summary>
        private void ApplyTelretiaTests(List<TestSummary> tests)
        {
            foreach (TestSummary test in tests)
            {
                SelectableRow row = new SelectableRow { Row = test };
                row.Toggled += RefreshTelretiaStatus;
                TelretiaTests.Add(row);
            }
            Raise(StringTable.GetString211());
        }

        private void RefreshTelretiaStatus()
        {
            Raise(StringTable.GetString211());
        }

        /// <summary>
        /// Each database read gets a sequence number; ApplyTelretiaResult drops any reply whose number
        /// is no longer the latest, so a slow project or snapshot query cannot overwrite a newer
        /// selection.
        /// </summary>
        private void LoadTelretiaAsync<TResult>(Func<DbSettings, TResult> read, string what, Action<TResult> apply)
        {
            int request = ++_telretiaRequest;
            DbSettings db = Settings.ToDbSettings();
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            // TelretiaLoading turns on before the task starts, so the load and connect commands
            // disable at once.
            TelretiaLoading = true;
            Task.Run(() => RunTelretiaQuery(read, db, dispatcher, request, what, apply));
        }

        /// <summary>
        /// TelretiaLoading is cleared only for the current request, since an older one finishing must
        /// not hide the spinner of a newer one.
        /// </summary>
        private void ApplyTelretiaResult<TResult>(int request, string what, string error, TResult result, Action<TResult> apply)
        {
            if (request != _telretiaRequest || _closed)
            {
                return;
            }
            TelretiaLoading = false;
            // On error the status shows which read failed and why, and apply is not called, so the
            // lists stay empty.
            if (error != null)
            {
                StatusText = StringTable.GetString539() + what + StringTable.GetString267() + error;
                return;
            }
            apply(result);
        }

        /// <summary>
        /// Sums the clash totals of the checked tests. For example, tests of 300 and 900 with
        /// LoadLimit 1000 give 2 tests and 1200, plus a note with the limit, since 1200 is above
        /// 1000.
        /// </summary>
        public string TelretiaSelectionText
        {
            get
            {
                if (_telretiaLoading)
                {
                    return StringTable.GetString214();
                }
                if (TelretiaTests.Count == 0)
                {
                    return string.Empty;
                }
                List<SelectableRow> chosen = TelretiaTests.Where(r => r.IsChecked).ToList();
                int total = chosen.Sum(r => r.Row.Total);
                return StringTable.GetString215() + chosen.Count.ToString() + StringTable.GetString216() + total.ToString()
                    + (total > Settings.LoadLimit ? StringTable.GetString217() + Settings.LoadLimit.ToString() : string.Empty);
            }
        }

        /// <summary>
        /// Stamps the current user as author, records a new edit number, marks order and assignees
        /// stale because the edit may change sorting or names, and restarts the save delay.
        /// </summary>
        private void OnItemEdited(IssueItem item)
        {
            if (item == null)
            {
                return;
            }
            item.SetAuthor(Settings.UserName);
            // An example trace: editing A gives 1, editing B gives 2, and a save takes {A:1, B:2}.
            // If A is edited again to 3 before the save finishes, only B is cleared afterwards.
            _touched[item.Key] = ++_editSeq;
            Raise(StringTable.GetString179());
            Raise(StringTable.GetString142());
            _orderStale = true;
            _assigneesDirty = true;
            ScheduleSave(false);
        }

        public bool HasUnsaved
        {
            get { return _touched.Count > 0; }
        }

        /// <summary>
        /// Returns null when there is no report or no edit. Records are turned into data on the UI
        /// thread, so the worker never touches IssueItem objects.
        /// </summary>
        private SaveSnapshot TakeSaveSnapshot()
        {
            if (_report == null || _touched.Count == 0)
            {
                return null;
            }
            // A copy is made so later edits to _touched do not change the version numbers this
            // save compares against.
            Dictionary<string, int> versions = new Dictionary<string, int>(_touched, StringComparer.Ordinal);
            return new SaveSnapshot
            {
                Path = _statePath,
                Title = _report.Title,
                Records = Items.Where(i => versions.ContainsKey(i.Key)).Select(i => i.ToData()).ToList(),
                Versions = versions,
                ReportSeq = _reportSeq
            };
        }

        /// <summary>
        /// Results for another report or with no snapshot are ignored. On success a key is removed
        /// only if its edit number still matches, so rows edited during the save stay unsaved.
        /// </summary>
        private void ApplySaveResult(SaveSnapshot snapshot, OperationResult result)
        {
            if (snapshot == null || result == null || snapshot.ReportSeq != _reportSeq)
            {
                return;
            }
            if (result.Ok)
            {
                // Keys edited again after the snapshot keep their newer number and are written by
                // a later save.
                foreach (KeyValuePair<string, int> saved in snapshot.Versions)
                {
                    int version;
                    if (_touched.TryGetValue(saved.Key, out version) && version == saved.Value)
                    {
                        _touched.Remove(saved.Key);
                    }
                }
                _saveError = null;
                if (!string.IsNullOrEmpty(result.BadPath))
                {
                    StatusText = StringTable.GetString218() + Path.GetFileName(result.BadPath);
                    TelretiaDialog.Message(OwnerWindow, StringTable.GetString219() + result.BadPath + StringTable.GetString220(), StringTable.GetString137());
                }
            }
            else
            {
                // The error is kept for prompts, the status shows the retry delay in whole seconds
                // (15), and a retry is scheduled only while something is still unsaved.
                _saveError = result.Error;
                StatusText = StringTable.GetString175() + result.Error + StringTable.GetString221() + ((int)RetryDelay.TotalSeconds).ToString() + StringTable.GetString222();
                if (_touched.Count > 0)
                {
                    ScheduleSave(true);
                }
            }
            Raise(StringTable.GetString179());
        }

        /// <summary>
        /// Restarting the timer means a burst of edits produces one save, 1.5 s after the last
        /// edit, or a single retry 15 s later.
        /// </summary>
        private void ScheduleSave(bool retry)
        {
            if (_closed)
            {
                return;
            }
            _saveTimer.Stop();
            _saveTimer.Interval = retry ? RetryDelay : SaveDelay;
            _saveTimer.Start();
        }

        /// <summary>
        /// Only one save runs at a time. A call during a running save marks a follow-up instead.
        /// Loud asks for a toast even when there is nothing to save.
        /// </summary>
        public void Save(bool loud)
        {
            // Requests made during a save merge into one follow-up; it becomes loud if any of them
            // asked to be.
            if (_saving)
            {
                _saveAgain = true;
                _saveAgainLoud |= loud;
                return;
            }
            SaveSnapshot pending = TakeSaveSnapshot();
            if (pending == null)
            {
                if (loud)
                {
                    ShowToast(StringTable.GetString223());
                }
                return;
            }
            _saveTimer.Stop();
            _saving = true;
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            Task.Run(() =>
            {
                OperationResult result = WriteSnapshot(pending, IssueFileStore.DefaultLockWait);
                dispatcher.BeginInvoke(new Action(() => OnSaveFinished(pending, result, loud)));
            });
        }

        /// <summary>
        /// _saving is cleared before the _closed check, so the flag never stays set. Feedback is
        /// shown only when the snapshot belongs to the report still on screen.
        /// </summary>
        private void OnSaveFinished(SaveSnapshot snapshot, OperationResult result, bool loud)
        {
            _saving = false;
            if (_closed)
            {
                return;
            }
            ApplySaveResult(snapshot, result);
            // Success always shows the written count. A failure gets a dialog only for loud saves,
            // since quiet ones already show the error in the status.
            if (snapshot.ReportSeq == _reportSeq)
            {
                if (result.Ok)
                {
                    ShowToast(StringTable.GetString224() + result.Written.ToString());
                }
                else if (loud)
                {
                    TelretiaDialog.Message(OwnerWindow, StringTable.GetString225() + result.Error, StringTable.GetString137());
                }
            }
            // Nothing more to do unless a save was requested while this one ran.
            if (!_saveAgain)
            {
                return;
            }
            bool againLoud = _saveAgainLoud;
            _saveAgain = false;
            _saveAgainLoud = false;
            // The follow-up is skipped when this save succeeded and already covered everything
            // still unsaved.
            if (result.Ok && !HasUnsaved)
            {
                return;
            }
            // After a failure a quiet follow-up is dropped, because ApplySaveResult already
            // scheduled the retry; a loud one runs at once.
            if (result.Ok | againLoud)
            {
                Save(againLoud);
            }
        }

        /// <summary>
        /// Assigns every selected row to the given name as the current user, then refreshes once so
        /// filters and ordering see the new values.
        /// </summary>
        private void AssignSelection(string assignee)
        {
            foreach (IssueItem row in _selection.ToList())
            {
                row.SetAssignee(assignee, Settings.UserName);
            }
            RefreshView();
            ShowToast(StringTable.GetString226() + _selection.Count.ToString());
        }

        /// <summary>
        /// The value is parsed as a ClashState name ignoring case, so either the enum value or its
        /// text works. For example, "fixed" gives Fixed. An unknown value or null does nothing.
        /// </summary>
        private void SetSelectionState(object value)
        {
            if (value == null)
            {
                return;
            }
            ClashState state;
            // Parsing through ToString lets the command parameter be a ClashState or a string.
            if (!Enum.TryParse<ClashState>(value.ToString(), true, out state))
            {
                return;
            }
            foreach (IssueItem row in _selection.ToList())
            {
                row.SetState(state, Settings.UserName);
            }
            RefreshView();
            ShowToast(StringTable.GetString227() + _selection.Count.ToString());
        }

        /// <summary>
        /// When the parameter gives no rows (null or an unknown type), the current selection is
        /// used, so group commands also work from a selection.
        /// </summary>
        private List<IssueItem> CollectRows(object source)
        {
            List<IssueItem> rows = new List<IssueItem>();
            AddRows(source, rows);
            if (rows.Count == 0)
            {
                rows.AddRange(_selection);
            }
            return rows;
        }

        /// <summary>
        /// Recurses through nested CollectionViewGroup items, so with several grouping levels every
        /// row under a header is collected.
        /// </summary>
        private static void AddRows(object source, List<IssueItem> rows)
        {
            IssueItem row = source as IssueItem;
            if (row != null)
            {
                rows.Add(row);
                return;
            }
            // Anything that is neither a row nor a group adds nothing.
            CollectionViewGroup group = source as CollectionViewGroup;
            if (group == null)
            {
                return;
            }
            foreach (object child in group.Items)
            {
                AddRows(child, rows);
            }
        }

        private void RequestSelection(IList<IssueItem> rows)
        {
            if (rows == null || rows.Count == 0)
            {
                return;
            }
            SelectionRequested?.Invoke(rows);
        }

        /// <summary>
        /// The same flow as ShowSingle, but for many rows: gone elements and a combined gone title
        /// go to ClashViewService. A failure with a message shows a dialog, and success shows a
        /// toast.
        /// </summary>
        private void ShowItems(IList<IssueItem> rows, bool inView)
        {
            if (rows == null || rows.Count == 0)
            {
                return;
            }
            List<ClashResult> clashes = rows.Select(r => r.Item).ToList();
            HashSet<ClashElement> gone = GetGoneElements(rows);
            string title = BuildGoneTitle(clashes, rows);
            ElementLocator resolver = CreateResolver();
            // The clipped view gets a confirmation callback, so the view service decides whether
            // and when to ask about gone elements. The model view gets the title directly.
            ClashActionResult result = inView
                ? ClashViewService.OpenClippedView(_uidoc, clashes, resolver, Settings, BuildGoneConfirmation(clashes, gone, title), gone)
                : ClashViewService.ShowInModel(_uidoc, clashes, resolver, gone, title, null);
            StatusText = result.Message;
            if (!result.Ok && !string.IsNullOrEmpty(result.Message))
            {
                TelretiaDialog.Message(OwnerWindow, result.Message, StringTable.GetString137());
                return;
            }
            if (!result.Ok)
            {
                return;
            }
            ShowToast(inView ? StringTable.GetString229() : StringTable.GetString228());
        }

        /// <summary>
        /// A null row does nothing. The single row's gone text is passed to the model view.
        /// </summary>
        private void ShowSingle(IssueItem row, bool inView)
        {
            if (row == null)
            {
                return;
            }
            HashSet<ClashElement> gone = GetGoneElements(new[] { row });
            List<ClashResult> clashes = new List<ClashResult> { row.Item };
            string title = BuildGoneTitle(clashes, new[] { row });
            ElementLocator resolver = CreateResolver();
            ClashActionResult result = inView
                ? ClashViewService.OpenClippedView(_uidoc, row.Item, resolver, Settings, BuildGoneConfirmation(clashes, gone, title), gone)
                : ClashViewService.ShowInModel(_uidoc, row.Item, resolver, gone, title, row.GoneText);
            StatusText = result.Message;
            if (!result.Ok && !string.IsNullOrEmpty(result.Message))
            {
                TelretiaDialog.Message(OwnerWindow, result.Message, StringTable.GetString137());
                return;
            }
            if (!result.Ok)
            {
                return;
            }
            ShowToast(inView ? StringTable.GetString229() : StringTable.GetString228());
        }

        private ElementLocator CreateResolver()
        {
            return new ElementLocator(_uidoc != null ? _uidoc.Document : null);
        }

        private bool ConfirmGoneElements()
        {
            return TelretiaDialog.Confirm(OwnerWindow, StringTable.GetString233(), StringTable.GetString137());
        }

        /// <summary>
        /// When some participants remain, the generic confirmation is used. When all are gone, the
        /// prompt begins with the specific gone title.
        /// </summary>
        private Func<bool> BuildGoneConfirmation(IList<ClashResult> clashes, ICollection<ClashElement> gone, string goneText)
        {
            if (!ClashViewService.AllGone(clashes, gone))
            {
                return ConfirmGoneElements;
            }
            return () => TelretiaDialog.Confirm(OwnerWindow, goneText + StringTable.GetString540(), StringTable.GetString137());
        }

        /// <summary>
        /// Looks at both participants of every row. Elements gone from a link add that link's name
        /// once, plain deletions set deleted, and a "deleted or closed" status sets both flags.
        /// </summary>
        private static string BuildGoneTitle(IList<ClashResult> clashes, IEnumerable<IssueItem> rows)
        {
            bool deleted = false;
            bool closed = false;
            List<string> links = new List<string>();
            foreach (IssueItem row in rows)
            {
                if (row != null)
                {
                    foreach (bool first in new[] { true, false })
                    {
                        LinkStatus status = row.GetPresence(first);
                        if (status == LinkStatus.GoneFromLink)
                        {
                            ChangeReport.AddUnique(links, row.GetLink(first));
                        }
                        else if (status == LinkStatus.Deleted)
                        {
                            deleted = true;
                        }
                        else if (status == LinkStatus.DeletedOrClosed)
                        {
                            deleted = closed = true;
                        }
                    }
                }
            }
            return ClashViewService.GoneMessage(clashes, ChangeReport.JoinNames(deleted, links), closed);
        }

        /// <summary>
        /// Collects participants marked gone from either side of each row; the set removes
        /// duplicates when rows share elements.
        /// </summary>
        private static HashSet<ClashElement> GetGoneElements(IEnumerable<IssueItem> rows)
        {
            HashSet<ClashElement> gone = new HashSet<ClashElement>();
            foreach (IssueItem row in rows)
            {
                if (row != null)
                {
                    if (row.IsGoneSide(true))
                    {
                        gone.Add(row.Item.FirstParticipant);
                    }
                    if (row.IsGoneSide(false))
                    {
                        gone.Add(row.Item.SecondParticipant);
                    }
                }
            }
            return gone;
        }

        /// <summary>
        /// Change notifications are wanted at once, not batched.
        /// </summary>
        public WatchMode WatchMode
        {
            get { return WatchMode.Immediately; }
        }

        /// <summary>
        /// Changes made by this tool's own transactions are not passed to it.
        /// </summary>
        public bool WatchOwnEdits
        {
            get { return false; }
        }

        /// <summary>
        /// A cheap pre-check that decides whether ModelChanged should run. A null or whole-model
        /// change always matters. Before the first full check there is nothing to compare, so it
        /// returns false.
        /// </summary>
        public bool Matters(ModelChange change)
        {
            if (change == null || change.Whole)
            {
                return true;
            }
            if (Items.Count == 0 || !_book.Checked)
            {
                return false;
            }
            // Deleting an element that hosts a clash participant matters.
            if (change.HasDeleted && change.Deleted.Any(id => _book.ContainsHost(ElementIds.Number(id))))
            {
                return true;
            }
            // When some hosts are already gone, adding or changing an element with such an id may
            // bring one back, so that also matters.
            if (_book.HostGone > 0 && change.Added.Concat(change.Modified).Any(id => _book.IsHostGone(ElementIds.Number(id))))
            {
                return true;
            }
            return TouchesLinks(change);
        }

        /// <summary>
        /// Only matters when the matcher has elements that can resolve through links. It then
        /// reacts to any link change, a change to a known link instance, or a change in the link
        /// category.
        /// </summary>
        private bool TouchesLinks(ModelChange change)
        {
            return _book.HasLinkCandidates
                && (change.Whole || change.Links || _linkInstances.Any(change.Affects) || change.Touches(new[] { BuiltInCategory.OST_RvtLinks }));
        }

        /// <summary>
        /// A whole-model change first reads the closed worksets again and then re-checks every
        /// host. Otherwise only deleted, added and modified ids are re-checked. Links are scanned
        /// again only when the change touches them.
        /// </summary>
        public void ModelChanged(ModelChange change)
        {
            if (change == null || Items.Count == 0)
            {
                return;
            }
            Document doc = Doc;
            if (doc == null)
            {
                return;
            }
            if (!_book.Checked)
            {
                return;
            }
            ChangeSet changes = new ChangeSet();
            // A whole change can mean worksets were opened or closed, so _worksets is refreshed
            // before presence is applied.
            if (change.Whole)
            {
                _worksets = GetClosedWorksets(doc);
                _book.ApplyPresence(id => IsValidElement(doc, id), _worksets.Count > 0, changes);
            }
            else
            {
                _book.RefreshHosts(
                    change.HasDeleted ? change.Deleted.Select(id => ElementIds.Number(id)) : null,
                    change.Added.Concat(change.Modified).Select(id => ElementIds.Number(id)),
                    id => IsValidElement(doc, id),
                    changes);
            }
            // Rescanning fills _linkInstances again and updates the closed link titles before
            // loaded links are re-matched with the changed link names.
            if (TouchesLinks(change))
            {
                Dictionary<string, LinkedDocumentInfo> links = GetLinkedDocuments(doc, out _linkInstances);
                UpdateClosedLinks(links);
                _book.RelinkLoaded(links.Keys, GetChangedLinks(change), (title, id) => IsValidLinkElement(links, title, id), changes);
            }
            ReportChanges(changes, false);
        }

        /// <summary>
        /// Before the first check it runs the full check once Revit returns or the window comes to
        /// the front. After that it only reacts to Returned, and only for closed worksets and link
        /// state.
        /// </summary>
        public void RevitChanged(RevitChange change)
        {
            if (change == null || Items.Count == 0)
            {
                return;
            }
            Document doc = Doc;
            if (doc == null)
            {
                return;
            }
            // CheckModel is the one place where a full match runs and the matcher gets checked.
            if (!_book.Checked)
            {
                if (change.Returned || change.InFront)
                {
                    CheckModel(doc);
                }
                return;
            }
            if (!change.Returned)
            {
                return;
            }
            ChangeSet changes = new ChangeSet();
            List<WorksetId> closedWorksets = GetClosedWorksets(doc);
            // _worksets is null before any check, so the first pass here always re-applies
            // presence.
            if (!SameWorksets(closedWorksets, _worksets))
            {
                _worksets = closedWorksets;
                _book.ApplyPresence(id => IsValidElement(doc, id), closedWorksets.Count > 0, changes);
            }
            // Passes an empty list of changed links, so only the link set itself and its closed
            // state are refreshed.
            if (_book.HasLinkCandidates)
            {
                Dictionary<string, LinkedDocumentInfo> links = GetLinkedDocuments(doc, out _linkInstances);
                UpdateClosedLinks(links);
                _book.RelinkLoaded(links.Keys, new List<string>(), (title, id) => IsValidLinkElement(links, title, id), changes);
            }
            ReportChanges(changes, false);
        }

        /// <summary>
        /// True while rows are loaded but no full check has run yet.
        /// </summary>
        public bool NeedsCheck
        {
            get { return !_book.Checked && Items.Count > 0; }
        }

        /// <summary>
        /// Runs the deferred full check if one is still needed and the document can be reached.
        /// </summary>
        public void RunPendingCheck()
        {
            if (!NeedsCheck)
            {
                return;
            }
            Document doc = Doc;
            if (doc != null)
            {
                CheckModel(doc);
            }
        }

        /// <summary>
        /// Raises notifications only when the set of closed link titles really changes, since the
        /// closure counts depend on it.
        /// </summary>
        private void UpdateClosedLinks(Dictionary<string, LinkedDocumentInfo> links)
        {
            HashSet<string> closed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (LinkedDocumentInfo link in links.Values)
            {
                if (link.Closed)
                {
                    closed.Add(link.Title);
                }
            }
            if (closed.SetEquals(_closedLinks))
            {
                return;
            }
            _closedLinks = closed;
            Raise(StringTable.GetString144());
            Raise(StringTable.GetString145());
        }

        /// <summary>
        /// Returns null instead of throwing when the document cannot be reached, so every watch
        /// handler can stop early.
        /// </summary>
        private Document Doc
        {
            get
            {
                try
                {
                    return _uidoc != null ? _uidoc.Document : null;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Called for each new report. Link instances, closed links and worksets are cleared with
        /// the matcher, so the next check starts from nothing.
        /// </summary>
        private void ResetWatch()
        {
            _book.Reset();
            _linkInstances = new List<ElementId>();
            _closedLinks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _worksets = null;
        }

        /// <summary>
        /// Full matching: scans links and closed worksets, then matches every row against this
        /// document's names and the loaded links. The change summary is shown together with the
        /// load message.
        /// </summary>
        private void CheckModel(Document doc)
        {
            Dictionary<string, LinkedDocumentInfo> links = GetLinkedDocuments(doc, out _linkInstances);
            UpdateClosedLinks(links);
            _worksets = GetClosedWorksets(doc);
            ChangeSet changes = _book.Match(
                Items,
                ElementLocator.BaseName,
                GetDocumentNames(doc),
                links.Keys,
                id => IsValidElement(doc, id),
                (title, id) => IsValidLinkElement(links, title, id),
                _worksets.Count > 0);
            CheckNotice.Show(OwnerWindow);
            ReportChanges(changes, true);
        }

        /// <summary>
        /// Three results are possible. An empty list means no link change. A list of names means
        /// those links changed. Null means links changed but at least one path gave no usable name.
        /// </summary>
        private static ICollection<string> GetChangedLinks(ModelChange change)
        {
            if (!change.Links)
            {
                return new List<string>();
            }
            if (change.LinkPaths.Count == 0)
            {
                return null;
            }
            List<string> names = new List<string>(change.LinkPaths.Count);
            foreach (string path in change.LinkPaths)
            {
                string name = ElementLocator.BaseName(path);
                if (name.Length == 0)
                {
                    return null;
                }
                names.Add(name);
            }
            return names;
        }

        /// <summary>
        /// A presence flip refreshes the view when the gone filter is on, otherwise it only updates
        /// counts. After a full check a summary is shown. After later changes only changes that
        /// touch selected rows are reported.
        /// </summary>
        private void ReportChanges(ChangeSet changes, bool afterCheck)
        {
            if (changes == null)
            {
                return;
            }
            // With OnlyGone on, a flip can change which rows pass, so the view must be filtered
            // again.
            if (changes.Flipped)
            {
                if (_filter.OnlyGone)
                {
                    RefreshView();
                }
                else
                {
                    Raise(StringTable.GetString142());
                    Raise(StringTable.GetString144());
                    Raise(StringTable.GetString145());
                }
            }
            if (!changes.Any)
            {
                return;
            }
            if (afterCheck)
            {
                string summary = ChangeReport.Summarize(changes);
                if (summary == null)
                {
                    return;
                }
                // If the status still shows the load message, the summary is added to it. For
                // example, "N loaded" becomes that text, then a separator, then the summary.
                // Otherwise the summary replaces the status.
                StatusText = StatusText == _loadMessage && !string.IsNullOrEmpty(_loadMessage) ? _loadMessage + StringTable.GetString235() + summary : summary;
                return;
            }
            // Null means no change touched a selected row, and the status is left as it is.
            string selected = ChangeReport.SummarizeSelected(changes, row => _selection.Contains(row));
            if (selected != null)
            {
                StatusText = selected;
            }
        }

        /// <summary>
        /// Collects the base names of the title, the path and, for workshared models, the central
        /// model path, ignoring case. Each read is tried on its own so one failure does not lose
        /// the others.
        /// </summary>
        private static HashSet<string> GetDocumentNames(Document doc)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                AddName(names, doc.Title);
            }
            catch
            {
            }
            try
            {
                AddName(names, doc.PathName);
            }
            catch
            {
            }
            try
            {
                if (doc.IsWorkshared)
                {
                    ModelPath central = doc.GetWorksharingCentralModelPath();
                    if (central != null)
                    {
                        AddName(names, ModelPathUtils.ConvertModelPathToUserVisiblePath(central));
                    }
                }
            }
            catch
            {
            }
            return names;
        }

        private static void AddName(HashSet<string> names, string value)
        {
            string name = ElementLocator.BaseName(value);
            if (name.Length > 0)
            {
                names.Add(name);
            }
        }

        /// <summary>
        /// Maps the base name of each loaded link's title to its document and closed state; the
        /// first instance of a name wins. Instance ids are collected even for links whose document
        /// cannot be read.
        /// </summary>
        private static Dictionary<string, LinkedDocumentInfo> GetLinkedDocuments(Document doc, out List<ElementId> instances)
        {
            Dictionary<string, LinkedDocumentInfo> links = new Dictionary<string, LinkedDocumentInfo>(StringComparer.OrdinalIgnoreCase);
            instances = new List<ElementId>();
            IList<Element> elements;
            try
            {
                elements = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).ToElements();
            }
            catch
            {
                return links;
            }
            foreach (Element element in elements)
            {
                RevitLinkInstance instance = element as RevitLinkInstance;
                if (instance != null)
                {
                    instances.Add(instance.Id);
                    Document linkDoc = null;
                    try
                    {
                        linkDoc = instance.GetLinkDocument();
                    }
                    catch
                    {
                    }
                    if (linkDoc != null)
                    {
                        string title = null;
                        try
                        {
                            title = linkDoc.Title;
                        }
                        catch
                        {
                        }
                        string name = ElementLocator.BaseName(title);
                        // Links with no usable name, and later instances of a name already seen,
                        // are skipped.
                        if (name.Length != 0 && !links.ContainsKey(name))
                        {
                            links[name] = new LinkedDocumentInfo { Doc = linkDoc, Title = name, Closed = GetClosedWorksets(linkDoc).Count > 0 };
                        }
                    }
                }
            }
            return links;
        }

        /// <summary>
        /// False for a null title, a link that is not loaded, or an element that is missing or
        /// invalid in that link.
        /// </summary>
        private static bool IsValidLinkElement(Dictionary<string, LinkedDocumentInfo> links, string title, long id)
        {
            LinkedDocumentInfo link;
            return title != null && links.TryGetValue(title, out link) && IsValidElement(link.Doc, id);
        }

        /// <summary>
        /// Non-workshared models and any error give an empty list. The list is sorted so
        /// SameWorksets can compare position by position.
        /// </summary>
        private static List<WorksetId> GetClosedWorksets(Document doc)
        {
            List<WorksetId> closed = new List<WorksetId>();
            try
            {
                if (doc == null || !doc.IsWorkshared)
                {
                    return closed;
                }
                foreach (Workset workset in new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset))
                {
                    if (workset != null && !workset.IsOpen)
                    {
                        closed.Add(workset.Id);
                    }
                }
                // Sorted with WorksetId.Compare, so the same closed set always produces the same
                // order.
                closed.Sort((left, right) => left.Compare(right));
            }
            catch
            {
                closed.Clear();
            }
            return closed;
        }

        /// <summary>
        /// Null on either side counts as different, which forces a fresh presence pass the first
        /// time.
        /// </summary>
        private static bool SameWorksets(List<WorksetId> left, List<WorksetId> right)
        {
            if (left == null || right == null || left.Count != right.Count)
            {
                return false;
            }
            for (int i = 0; i < left.Count; i++)
            {
                if (left[i] != right[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static bool IsValidElement(Document doc, long id)
        {
            return IsValidElement(doc, ElementIds.From(id));
        }

        /// <summary>
        /// An element counts as present only if the document returns it and it is still a valid
        /// object; any exception counts as absent.
        /// </summary>
        private static bool IsValidElement(Document doc, ElementId id)
        {
            if (doc == null || id == null)
            {
                return false;
            }
            try
            {
                Element element = doc.GetElement(id);
                return element != null && element.IsValidObject;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// An empty string for no id, otherwise the id in the invariant culture, so it has no group
        /// separators.
        /// </summary>
        private static string FormatId(long? id)
        {
            if (!id.HasValue)
            {
                return string.Empty;
            }
            return id.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Replaces every character that is invalid in a file name with '-'. For example, "a:b"
        /// becomes "a-b". Null falls back to a text from the string table.
        /// </summary>
        private static string SafeFileName(string name)
        {
            string result = name ?? StringTable.GetString239();
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                result = result.Replace(invalid, '-');
            }
            return result;
        }

        /// <summary>
        /// Saving and refreshing happen only when the dialog returns true. The refresh applies any
        /// setting the filter uses, such as the user name.
        /// </summary>
        private void OpenSettings()
        {
            if (!new ClashSettingsWindow(Settings) { Owner = OwnerWindow }.ShowDialog().GetValueOrDefault())
            {
                return;
            }
            Settings.Save();
            Raise(StringTable.GetString257());
            RefreshView();
            StatusText = StringTable.GetString258();
        }

        /// <summary>
        /// Blocks the UI thread for at most 6 s while a final save runs with a 3 s lock wait. If
        /// rows are still unsaved, a forced close only informs the user; otherwise the user
        /// chooses, and declining keeps the window open and schedules a retry.
        /// </summary>
        public bool ConfirmClose(bool forced)
        {
            _saveTimer.Stop();
            SaveSnapshot pending = TakeSaveSnapshot();
            if (pending == null)
            {
                return true;
            }
            // The shorter lock wait lets the write finish or fail within the overall close wait.
            System.Threading.Tasks.Task<OperationResult> save = Task.Run(() => WriteSnapshot(pending, CloseLockWait));
            OperationResult result = save.Wait(CloseWait)
                ? save.Result
                : OperationResult.Failure(StringTable.GetString259() + ((int)CloseWait.TotalSeconds).ToString() + StringTable.GetString222());
            ApplySaveResult(pending, result);
            if (!HasUnsaved)
            {
                return true;
            }
            string message = StringTable.GetString175() + _saveError + StringTable.GetString176() + _touched.Count.ToString() + StringTable.GetString260();
            // A forced close cannot be stopped, so the message only warns that the edits will be
            // lost.
            if (forced)
            {
                TelretiaDialog.Message(OwnerWindow, message + StringTable.GetString261(), StringTable.GetString137());
                return true;
            }
            if (TelretiaDialog.Confirm(OwnerWindow, message + StringTable.GetString262(), StringTable.GetString137()))
            {
                return true;
            }
            // Returning false keeps the window open, with the error shown and a retry scheduled.
            StatusText = StringTable.GetString175() + _saveError;
            ScheduleSave(true);
            return false;
        }

        /// <summary>
        /// After this, dispatcher callbacks and ScheduleSave do nothing, and both timers are
        /// stopped so no save or toast fires after close.
        /// </summary>
        public void Shutdown()
        {
            _closed = true;
            _saveTimer.Stop();
            _toastTimer.Stop();
            Settings.Save();
        }

        public string StatusText
        {
            get { return _statusText; }
            private set { SetField(ref _statusText, value, StringTable.GetString263()); }
        }

        public string ToastMessage
        {
            get { return _toastMessage; }
            private set { SetField(ref _toastMessage, value, StringTable.GetString264()); }
        }

        public bool ToastVisible
        {
            get { return _toastVisible; }
            private set { SetField(ref _toastVisible, value, StringTable.GetString265()); }
        }

        /// <summary>
        /// Restarting the timer means the toast hides 2.5 s after the most recent message, not the
        /// first.
        /// </summary>
        private void ShowToast(string message)
        {
            ToastMessage = message;
            ToastVisible = true;
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        private void ShowMessage(string message)
        {
            StatusText = message;
            TelretiaDialog.Message(OwnerWindow, message, StringTable.GetString137());
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Raise(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Raises a change notification only on a real change and tells the caller whether the
        /// value changed. Several setters use that to raise dependent properties.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            Raise(name);
            return true;
        }

        /// <summary>
        /// SaveDelay debounces edits, RetryDelay spaces out retries after failed writes, and the
        /// close values bound how long ConfirmClose can block.
        /// </summary>
        private static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(1500d);
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(15d);
        private static readonly TimeSpan CloseLockWait = TimeSpan.FromSeconds(3d);
        private static readonly TimeSpan CloseWait = TimeSpan.FromSeconds(6d);

        /// <summary>
        /// Stops the timer so each start gives one tick, starts a quiet save, refreshes assignee
        /// options if edits changed them, and updates the closure notifications.
        /// </summary>
        private void OnSaveTimerTick(object sender, EventArgs e)
        {
            DispatcherTimer timer = sender as DispatcherTimer;
            if (timer != null)
            {
                timer.Stop();
            }
            Save(false);
            if (_assigneesDirty)
            {
                _assigneesDirty = false;
                RefreshAssigneeOptions();
            }
            Raise(StringTable.GetString144());
            Raise(StringTable.GetString145());
        }

        private void OnToastTimerTick(object sender, EventArgs e)
        {
            DispatcherTimer timer = sender as DispatcherTimer;
            if (timer != null)
            {
                timer.Stop();
            }
            ToastVisible = false;
        }

        /// <summary>
        /// Runs the deferred first check when Revit becomes idle.
        /// </summary>
        private void OnRevitIdle(UIApplication app)
        {
            RunPendingCheck();
        }

        /// <summary>
        /// Gives the group key of a row for one grouping level. It reads the owner's grouping on
        /// each call instead of storing it.
        /// </summary>
        private sealed class GroupLevelConverter : IValueConverter
        {
            private readonly ClashManagerViewModel _owner;
            private readonly int _level;

            public GroupLevelConverter(ClashManagerViewModel owner, int level)
            {
                _owner = owner;
                _level = level;
            }

            /// <summary>
            /// The value is the whole IssueItem because the group description has a null property
            /// path.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return RowQueries.GetGroupKey(value as IssueItem, _owner._filter.Grouping, _level);
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return System.Windows.Data.Binding.DoNothing;
            }
        }

        /// <summary>
        /// Filled on the worker thread and read only on the UI thread after Invoke. StatePath,
        /// SharedProblem and States stay null for an empty report.
        /// </summary>
        private class ReportLoadOutcome
        {
            public ClashReport Report;
            public int Available;
            public int Limit;
            public string SeenScope;
            public string StatePath;
            public string SharedProblem;
            public LoadResult2 States;
        }

        /// <summary>
        /// A copy of unsaved data taken on the UI thread, so the worker can write it without
        /// touching the rows. ReportSeq ties it to the report it came from.
        /// </summary>
        private sealed class SaveSnapshot
        {
            public string Path;
            public string Title;
            public List<ReviewItem> Records;
            public Dictionary<string, int> Versions;
            public int ReportSeq;
        }

        /// <summary>
        /// A loaded link: its document, the base name used as its key, and whether any of its
        /// worksets are closed.
        /// </summary>
        private sealed class LinkedDocumentInfo
        {
            public Document Doc;
            public string Title;
            public bool Closed;
        }
    }
}
