/*
 * Lists the systems of a Revit model for one of three tabs (ducts, piping, or electrical panels,
 * circuits or values of a chosen parameter), with search, check boxes and a create command. Rows
 * are cached per source key in `_cache`, so returning to a tab reuses the same row objects and
 * their checks. Model changes mark affected keys in `_stale`. The current key is then rebuilt by
 * mirroring its rows against freshly read sources and reporting checked rows that vanished or came
 * back. Tab, mode, parameter and margin are saved to settings as soon as they change.
 * `ParameterReader` reads one parameter from an element, falling back to the element's type.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.SystemSchemes.Models;

#endregion

namespace App.Isometric
{
    public partial class SchemesViewModel : INotifyPropertyChanged, IWatchesModel, IModelChangeListener
    {
        #region Поля

        public const string DialogTitle = "AlraDex: Схемы систем";

        /// <summary>
        /// Document that every read goes against; `ModelChanged` does nothing when it is null.
        /// </summary>
        private readonly Document _doc;

        /// <summary>
        /// Loaded once in the constructor. Each setter that changes tab, mode, parameter or margin
        /// writes here and saves at once.
        /// </summary>
        private readonly SystemSchemesSettings _settings;

        /// <summary>
        /// Загрузка идёт формированием <see cref="Shown"/>: пока она идёт, итоги и команды
        /// не пересчитываются, иначе каждая вставленная строка опрашивала бы всю коллекцию.
        /// </summary>
        private bool _loading;

        /// <summary>
        /// Tab index 0 to 2, cast straight to `ServiceKind` by `Kind`; the `Tab` setter rejects any
        /// other value.
        /// </summary>
        private int _tab;

        /// <summary>
        /// Electrical subsection. It is read only on the electrical tab: `SourceKey`, `ReadSources`
        /// and `EmptyText` use it in their default branch alone.
        /// </summary>
        private ScheduleSection _mode;

        /// <summary>
        /// Set only while `SyncParameters` raises the change of `Parameters`, so that a value
        /// pushed back by a bound list during that notice is ignored by the `SelectedParameter`
        /// setter.
        /// </summary>
        private bool _syncingParameters;

        private ParameterItem _parameter;

        /// <summary>
        /// Row lists keyed by `SourceKey()` with ordinal comparison; `_items` is always one of
        /// these lists, never a copy.
        /// </summary>
        private readonly Dictionary<string, List<SystemItem>> _cache = new Dictionary<string, List<SystemItem>>(StringComparer.Ordinal);

        /// <summary>
        /// Keys whose cached rows may no longer match the model, either because reading returned
        /// null or because a model change touched them; a stale key is refreshed only when it is
        /// current.
        /// </summary>
        private readonly HashSet<string> _stale = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Same reference as the `_cache` entry of the current key; `ModelChanged` compares by
        /// reference to notice that the current key now points at another cached list.
        /// </summary>
        private List<SystemItem> _items = new List<SystemItem>();

        /// <summary>
        /// Filtered subset of `_items` in their order, rebuilt by `ApplyFilter` on each search or
        /// reload.
        /// </summary>
        public ObservableCollection<SystemItem> Shown { get; } = new ObservableCollection<SystemItem>();

        private List<ParameterItem> _parameters = new List<ParameterItem>();

        private string _search = string.Empty;

        /// <summary>
        /// One store per source key, kept across refreshes and handed to each `Mirror` call for
        /// that key together with the rows it drops.
        /// </summary>
        private readonly Dictionary<string, RowCache<string, SystemItem>> _removed =
            new Dictionary<string, RowCache<string, SystemItem>>(StringComparer.Ordinal);

        /// <summary>
        /// Per key log: checked rows that disappeared are recorded with their name, and their keys
        /// are recorded again when they return.
        /// </summary>
        private readonly Dictionary<string, ChangeLog<string>> _gone =
            new Dictionary<string, ChangeLog<string>>(StringComparer.Ordinal);

        /// <summary>
        /// Decides in `SyncParameters` whether the previous parameter is kept, replaced or lost;
        /// the user's own pick resets it through `Forget`.
        /// </summary>
        private readonly ParameterChoiceState<long> _parameterChoice = new ParameterChoiceState<long>();

        /// <summary>
        /// Raw margin text as typed; it may hold text that does not parse, while
        /// `_settings.MarginMm` keeps the last valid value.
        /// </summary>
        private string _marginText;
        private string _statusText = string.Empty;
        private bool _statusVisible;

        /// <summary>
        /// Created on the first visible message and reused afterwards.
        /// </summary>
        private DispatcherTimer _statusTimer;

        #endregion




        #region Создание

        /// <summary>
        /// Settings are loaded before anything reads tab, mode or margin, and `ReloadParameters`
        /// runs before `LoadCurrent` because in parameter mode both the cache key and the source
        /// read depend on `SelectedParameter`.
        /// </summary>
        public SchemesViewModel(UIDocument uiDoc)
        {
            _doc = uiDoc.Document;
            _settings = SystemSchemesSettings.Load();

            _marginText = _settings.MarginMm.ToString(CultureInfo.InvariantCulture);
            _tab = _settings.Tab;
            _mode = _settings.Mode;

            // Check all and check none are enabled only while some row is shown; `UpdateCounts`
            // makes WPF re-run these predicates.
            CheckAllCommand = new UiCommand(OnCheckAll, _ => Shown.Count > 0);

            CheckNoneCommand = new UiCommand(OnCheckNone, _ => Shown.Count > 0);

            ClearSearchCommand = new UiCommand(_ => Search = string.Empty);

            // Create is enabled by checked rows among all `_items`, including rows the search
            // currently hides.
            CreateCommand = new SchemeCommand(
                OnCreate,
                _ => CheckedCount > 0);


            ReloadParameters();
            LoadCurrent();
        }

        public Window OwnerWindow { get; set; }

        public ICommand CheckAllCommand { get; }
        public ICommand CheckNoneCommand { get; }
        public ICommand ClearSearchCommand { get; }
        public ICommand CreateCommand { get; }

        #endregion




        #region Вкладки

        /// <summary>
        /// The setter ignores the current value and anything outside 0 to 2. Otherwise it saves,
        /// notifies the two properties that depend on the tab, and reloads the list for the new
        /// key.
        /// </summary>
        public int Tab
        {
            get
            {
                return _tab;
            }

            set
            {
                if (_tab == value || value < 0 || value > 2)
                {
                    return;
                }

                _tab = value;
                _settings.Tab = value;
                _settings.Save();

                Notify(nameof(Tab));
                Notify(nameof(IsElectrical));
                Notify(nameof(IsParameterMode));

                Reload();
            }
        }

        /// <summary>
        /// Direct cast, so tab order in the view must match the numeric values of `ServiceKind`.
        /// </summary>
        private ServiceKind Kind
        {
            get
            {
                return (ServiceKind)_tab;
            }
        }

        #endregion




        #region Подрежим

        public bool IsElectrical
        {
            get
            {
                return Kind == ServiceKind.Electrical;
            }
        }

        /// <summary>
        /// Radio-style flags: setting true switches the mode and setting false is ignored, so only
        /// the option being turned on changes anything.
        /// </summary>
        public bool ModeParameter
        {
            get
            {
                return _mode == ScheduleSection.Parameter;
            }

            set
            {
                if (value)
                {
                    SetMode(ScheduleSection.Parameter);
                }
            }
        }

        public bool ModePanels
        {
            get
            {
                return _mode == ScheduleSection.Panels;
            }

            set
            {
                if (value)
                {
                    SetMode(ScheduleSection.Panels);
                }
            }
        }

        public bool ModeCircuits
        {
            get
            {
                return _mode == ScheduleSection.Circuits;
            }

            set
            {
                if (value)
                {
                    SetMode(ScheduleSection.Circuits);
                }
            }
        }

        /// <summary>
        /// False on ventilation and piping even when the saved mode is `Parameter`, because the
        /// mode is kept across tabs.
        /// </summary>
        public bool IsParameterMode
        {
            get
            {
                return IsElectrical && _mode == ScheduleSection.Parameter;
            }
        }

        public ScheduleSection Mode
        {
            get
            {
                return _mode;
            }
        }

        /// <summary>
        /// No-op for the same mode; otherwise saves, raises every mode-derived property and
        /// reloads.
        /// </summary>
        private void SetMode(ScheduleSection mode)
        {
            if (_mode == mode)
            {
                return;
            }

            _mode = mode;
            _settings.Mode = mode;
            _settings.Save();

            Notify(nameof(ModeParameter));
            Notify(nameof(ModePanels));
            Notify(nameof(ModeCircuits));
            Notify(nameof(IsParameterMode));
            Notify(nameof(Mode));

            Reload();
        }

        /// <summary>
        /// Запоминается не индекс, а параметр: ID параметра у проекта свой, и
        /// запомненный индекс при другом проекте указал бы на другой параметр.
        /// </summary>
        public List<ParameterItem> Parameters
        {
            get
            {
                return _parameters;
            }
        }

        /// <summary>
        /// The setter ignores nulls, the same instance (compared by reference, not by id) and
        /// values pushed during `SyncParameters`. A real pick resets the choice state, saves both
        /// name and built-in name, and reloads rows for the new parameter key.
        /// </summary>
        public ParameterItem SelectedParameter
        {
            get
            {
                return _parameter;
            }

            set
            {
                if (_syncingParameters)
                {
                    return;
                }

                if (value == null || ReferenceEquals(_parameter, value))
                {
                    return;
                }

                _parameter = value;
                _parameterChoice.Forget();
                _settings.ParameterName = value.Name ?? string.Empty;
                _settings.ParameterBuiltIn = value.BuiltInName ?? string.Empty;
                _settings.Save();

                Notify(nameof(SelectedParameter));
                Reload();
            }
        }

        /// <summary>
        /// Lookup order: exact built-in name, then a project parameter (no built-in name) whose
        /// name matches case-insensitively in the current culture, then the circuit panel-name
        /// built-in, then the first item. With saved built-in empty and a saved name that differs
        /// only in letter case from a project parameter, the second step finds it. Returns null
        /// only for an empty list.
        /// </summary>
        private ParameterItem SavedParameter()
        {
            List<ParameterItem> list = Parameters;

            ParameterItem info = null;

            if (!string.IsNullOrEmpty(_settings.ParameterBuiltIn))
            {
                info = list.FirstOrDefault(_ => _.BuiltInName == _settings.ParameterBuiltIn);
            }

            if (info == null && !string.IsNullOrEmpty(_settings.ParameterName))
            {
                info = list.FirstOrDefault(_ => _.BuiltInName == null &&
                    string.Equals(_.Name, _settings.ParameterName, StringComparison.CurrentCultureIgnoreCase));
            }

            if (info == null)
            {
                info = list.FirstOrDefault(_ => _.BuiltInName == "RBS_ELEC_CIRCUIT_PANEL_NAME");
            }

            return info ?? list.FirstOrDefault();
        }

        #endregion




        #region Поиск

        /// <summary>
        /// Null is stored as an empty string, and the filter is reapplied only when the text
        /// actually changes.
        /// </summary>
        public string Search
        {
            get
            {
                return _search;
            }

            set
            {
                if (!Set(ref _search, value ?? string.Empty, nameof(Search)))
                {
                    return;
                }

                ApplyFilter();
            }
        }

        #endregion




        #region Список

        /// <summary>
        /// Counted over all `_items` on every read, not just the shown rows; `CheckedText` reads it
        /// twice.
        /// </summary>
        public int CheckedCount
        {
            get
            {
                return _items.Count(_ => _.IsChecked);
            }
        }

        /// <summary>
        /// With 3 of 10 rows shown this is prefix + "3" + `ShownOf` + "10"; when nothing is
        /// filtered out only the count appears.
        /// </summary>
        public string ShownText
        {
            get
            {
                return UiText.ShownPrefix + Shown.Count.ToString() +
                    (_items.Count != Shown.Count ? UiText.ShownOf + _items.Count.ToString() : string.Empty);
            }
        }

        public string CheckedText
        {
            get
            {
                if (CheckedCount != 0)
                {
                    return UiText.CheckedPrefix + CheckedCount.ToString();
                }

                return UiText.NoneChecked;
            }
        }

        public bool IsEmpty
        {
            get
            {
                return Shown.Count == 0;
            }
        }

        /// <summary>
        /// When rows exist, an empty view can only mean the search hid them all; otherwise the text
        /// names what the current tab or mode failed to find.
        /// </summary>
        public string EmptyText
        {
            get
            {
                if (_items.Count > 0)
                {
                    return UiText.NothingFound;
                }

                switch (Kind)
                {
                    case ServiceKind.Ventilation:
                        return UiText.NoDuctSystems;

                    case ServiceKind.Piping:
                        return UiText.NoPipingSystems;

                    default:
                        switch (_mode)
                        {
                            case ScheduleSection.Panels:
                                return UiText.NoPanels;

                            case ScheduleSection.Circuits:
                                return UiText.NoCircuits;

                            default:
                                if (SelectedParameter != null)
                                {
                                    return UiText.NoParameterValues;
                                }

                                return UiText.NoParameter;
                        }
                }
            }
        }

        /// <summary>
        /// Cache key of the current view. Ventilation and piping use their captions, and electrical
        /// uses its mode, with each parameter keyed by its id text so every parameter keeps its own
        /// rows. `CategoriesFor` treats every key other than the two captions as electrical.
        /// </summary>
        private string SourceKey()
        {
            switch (Kind)
            {
                case ServiceKind.Ventilation:
                    return UiText.VentilationCaption;

                case ServiceKind.Piping:
                    return UiText.PipingCaption;

                default:
                    switch (_mode)
                    {
                        case ScheduleSection.Panels:
                            return UiText.PanelsKey;

                        case ScheduleSection.Circuits:
                            return UiText.CircuitsKey;

                        default:
                            ParameterItem parameter = SelectedParameter;

                            if (parameter != null)
                            {
                                return UiText.ParameterKeyPrefix + ElementIdHelper.ToText(parameter.Id);
                            }

                            return UiText.NoParameterKey;
                    }
            }
        }

        private void LoadCurrent()
        {
            string message = LoadItems();

            if (message != null)
            {
                ShowStatus(message);
            }
        }

        /// <summary>
        /// A first visit reads sources. A null result caches an empty list and marks the key stale,
        /// so the next visit or model change retries through `Refresh`. A cached stale key is
        /// refreshed. Either way `_items` is repointed and filtered, and only a refresh yields a
        /// message.
        /// </summary>
        private string LoadItems()
        {
            string key = SourceKey();
            string message = null;

            if (!_cache.ContainsKey(key))
            {
                List<SourceItem> sources = LoadSources();
                _cache[key] = (sources ?? new List<SourceItem>()).Select(CreateRow).ToList();

                if (sources == null)
                {
                    _stale.Add(key);
                }
            }
            else if (_stale.Contains(key))
            {
                message = Refresh(key);
            }

            _items = _cache[key];
            ApplyFilter();
            return message;
        }

        /// <summary>
        /// A null read leaves the old rows and the stale mark in place and returns no message.
        /// </summary>
        private string Refresh(string key)
        {
            List<SourceItem> sources = LoadSources();

            if (sources == null)
            {
                return null;
            }

            RowCache<string, SystemItem> removed;

            if (!_removed.TryGetValue(key, out removed))
            {
                removed = new RowCache<string, SystemItem>(1000, StringComparer.Ordinal);
                _removed[key] = removed;
            }

            // Rows are matched to sources by key. A matching row is reused through `SetTarget`, so
            // its check survives, and an unmatched source gets a new row wired to `OnItemChanged`.
            RowDiff<SystemItem> diff = CollectionSync.Mirror<SystemItem, SourceItem, string>(
                _cache[key],
                sources,
                null,
                row => row.Target.Key,
                source => source.Key,
                source => new SystemItem(source, OnItemChanged),
                (row, source) => row.SetTarget(source),
                removed);

            // First position of each key in the new sources, skipping null sources, null keys and
            // later duplicates.
            Dictionary<string, int> order = new Dictionary<string, int>(StringComparer.Ordinal);

            foreach (SourceItem source in sources)
            {
                if (source != null && source.Key != null && !order.ContainsKey(source.Key))
                {
                    order[source.Key] = order.Count;
                }
            }

            // Mirrored rows are put back into source order, and only then is the key cleared from
            // `_stale`.
            _cache[key] = diff.Rows.OrderBy(row => order[row.Target.Key]).ToList();
            _stale.Remove(key);

            // Only checked rows are reported; unchecked rows that vanish or return pass silently.
            List<SystemItem> gone = diff.Removed.Where(row => row.IsChecked).ToList();
            List<SystemItem> back = diff.Restored.Where(row => row.IsChecked).ToList();

            ChangeLog<string> log = LogFor(key);
            log.Record(gone.Select(row => new KeyValuePair<string, string>(row.Target.Key, row.Name)));
            log.Record(back.Select(row => row.Target.Key));

            // One message that combines the names of checked rows that disappeared and the names
            // of those that returned.
            return TextJoin.Join(new[]
            {
                ListFormatter.FormatSummary(gone.Select(row => row.Name).ToList()),
                ListFormatter.FormatCompact(back.Select(row => row.Name).ToList())
            });
        }

        private ChangeLog<string> LogFor(string key)
        {
            ChangeLog<string> log;

            if (!_gone.TryGetValue(key, out log))
            {
                log = new ChangeLog<string>(null, null, StringComparer.Ordinal);
                _gone[key] = log;
            }

            return log;
        }

        /// <summary>
        /// Null when the current key has no log yet.
        /// </summary>
        private string GoneText()
        {
            ChangeLog<string> log;
            string key = SourceKey();

            if (key == null || !_gone.TryGetValue(key, out log))
            {
                return null;
            }

            return ListFormatter.FormatSummary(log.Entries());
        }

        /// <summary>
        /// Ducts and piping load by kind. Electrical loads panels (`true`) or circuits (`false`),
        /// and parameter mode loads values of `SelectedParameter`, which may be null.
        /// </summary>
        private List<SourceItem> ReadSources()
        {
            ServiceKind kind = Kind;

            if (kind == ServiceKind.Ventilation || kind == ServiceKind.Piping)
            {
                return SourceElementLoader.Load(_doc, Kind);
            }

            switch (_mode)
            {
                case ScheduleSection.Panels:
                    return SourceElementLoader.Load(_doc, true);

                case ScheduleSection.Circuits:
                    return SourceElementLoader.Load(_doc, false);

                default:
                    return SourceElementLoader.Load(_doc, SelectedParameter);
            }
        }

        /// <summary>
        /// Each row gets `OnItemChanged`, so a check-box change updates totals and commands.
        /// </summary>
        private SystemItem CreateRow(SourceItem source)
        {
            return new SystemItem(source, OnItemChanged);
        }

        private bool Fits(SystemItem row)
        {
            return row.MatchesFilter(_search);
        }

        /// <summary>
        /// `_loading` stays set while `Shown` is mirrored, so row callbacks during the rebuild skip
        /// `UpdateCounts`. `finally` clears it even on an exception, and totals are raised once
        /// afterwards.
        /// </summary>
        private void ApplyFilter()
        {
            _loading = true;

            try
            {
                CollectionSync.Mirror(Shown, _items.Where(Fits).ToList());
            }
            finally
            {
                _loading = false;
            }

            UpdateCounts();
        }

        /// <summary>
        /// Only shown rows change; rows hidden by the search keep their checks and still count in
        /// `CheckedCount`.
        /// </summary>
        private void SetAllChecked(bool value)
        {
            foreach (SystemItem item in Shown)
            {
                item.SetChecked(value);
            }

            UpdateCounts();
        }

        private void OnItemChanged()
        {
            if (_loading)
            {
                return;
            }

            UpdateCounts();
        }

        /// <summary>
        /// Raises every list-derived property, and `InvalidateRequerySuggested` makes WPF ask the
        /// command predicates again.
        /// </summary>
        private void UpdateCounts()
        {
            Notify(nameof(CheckedCount));
            Notify(nameof(ShownText));
            Notify(nameof(CheckedText));
            Notify(nameof(IsEmpty));
            Notify(nameof(EmptyText));
            CommandManager.InvalidateRequerySuggested();
        }

        private static string Describe(SyncStatus result)
        {
            return ResultText.Phrase(result.Created, result.Updated, result.Busy, result.Failures);
        }

        #endregion




        #region Итоги

        public string StatusText
        {
            get
            {
                return _statusText;
            }

            private set
            {
                Set(ref _statusText, value, nameof(StatusText));
            }
        }

        public bool StatusVisible
        {
            get
            {
                return _statusVisible;
            }

            private set
            {
                Set(ref _statusVisible, value, nameof(StatusVisible));
            }
        }

        /// <summary>
        /// An empty or null message hides the bar at once. Otherwise the 5-second timer is
        /// restarted, so the latest message always stays up for the full 5 seconds.
        /// </summary>
        private void ShowStatus(string message)
        {
            StatusText = message ?? string.Empty;
            StatusVisible = !string.IsNullOrEmpty(message);

            if (!StatusVisible)
            {
                return;
            }

            if (_statusTimer == null)
            {
                _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                _statusTimer.Tick += OnStatusTimer;
            }

            _statusTimer.Stop();
            _statusTimer.Start();
        }

        /// <summary>
        /// One-shot: the timer stops itself before hiding the bar.
        /// </summary>
        private void OnStatusTimer(object sender, EventArgs e)
        {
            DispatcherTimer timer = sender as DispatcherTimer;

            if (timer != null)
            {
                timer.Stop();
            }

            StatusVisible = false;
        }

        #endregion




        #region Уведомления

        public event PropertyChangedEventHandler PropertyChanged;

        private void Notify([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Compares with `object.Equals` and tells the caller whether the field changed, so side
        /// effects run only on a real change.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (Equals(field, value))
            {
                return false;
            }

            field = value;
            Notify(name);
            return true;
        }

        #endregion




        #region Обработчики

        private void OnCheckAll(object _)
        {
            SetAllChecked(true);
        }

        private void OnCheckNone(object _)
        {
            SetAllChecked(false);
        }

        private void OnCreate(object _)
        {
            Create();
        }

        #endregion




        #region Отмирает

        private void OnApplicationClosing(UIApplication _)
        {
            LoadCurrent();
        }

        #endregion




        #region IWatchesModel

        public WatchModeKind WatchMode
        {
            get
            {
                return WatchModeKind.Changes;
            }
        }

        public bool WatchOwnEdits
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Change notices arrive with the model's change sets. True for a whole-model change or
        /// touched parameter elements, or while the current key is stale, so a pending retry
        /// happens on the next change. Otherwise true if any cached key not already stale is
        /// touched by category or by deleted ids.
        /// </summary>
        public bool IsAffected(ModelChangeArgs change)
        {
            if (change == null)
            {
                return false;
            }

            if (change.Whole || change.Touches(new[] { typeof(ParameterElement) }))
            {
                return true;
            }

            if (_stale.Contains(SourceKey()))
            {
                return true;
            }

            HashSet<long> deleted = DeletedIds(change);
            return _cache.Any(entry => !_stale.Contains(entry.Key) && Affects(change, entry.Key, entry.Value, deleted));
        }

        /// <summary>
        /// Parameters are synced first because the current key in parameter mode depends on
        /// `_parameter`, and the key is taken only after that sync.
        /// </summary>
        public void ModelChanged(ModelChangeArgs change)
        {
            if (_doc == null || !IsAffected(change))
            {
                return;
            }

            string parameterMessage = null;

            if (change.Whole || change.Touches(new[] { typeof(ParameterElement) }))
            {
                parameterMessage = SyncParameters();
            }

            HashSet<long> deleted = DeletedIds(change);
            string key = SourceKey();

            // Every affected key is marked stale, but only the current one is rebuilt here; the
            // others wait until they become current.
            foreach (KeyValuePair<string, List<SystemItem>> entry in _cache.ToList())
            {
                if (Affects(change, entry.Key, entry.Value, deleted))
                {
                    _stale.Add(entry.Key);
                }
            }

            string itemsMessage = null;

            // Not cached happens when the sync moved to another parameter. Stale is rebuilt in
            // place, and `_items` and the filter must be repointed because `Refresh` stores a new
            // list. A reference mismatch means the key now names another cached list.
            if (!_cache.ContainsKey(key))
            {
                itemsMessage = LoadItems();
            }
            else if (_stale.Contains(key))
            {
                itemsMessage = Refresh(key);
                _items = _cache[key];
                ApplyFilter();
            }
            else if (!ReferenceEquals(_items, _cache[key]))
            {
                itemsMessage = LoadItems();
            }

            string message = TextJoin.Join(new[] { parameterMessage, itemsMessage });

            if (message != null)
            {
                ShowStatus(message);
            }
        }

        #endregion




        #region Проверка

        /// <summary>
        /// Null for a whole-model change or when nothing was deleted; `Affects` then skips the id
        /// check.
        /// </summary>
        private static HashSet<long> DeletedIds(ModelChangeArgs change)
        {
            if (!change.HasDeleted || change.Whole)
            {
                return null;
            }

            return new HashSet<long>(change.Deleted.Select(id => ElementIdHelper.ToLong(id)));
        }

        /// <summary>
        /// True for a whole-model change or a touched category of the key. Otherwise true only if a
        /// deleted id belongs to some row's target: a row with target ids 101 and 102 is affected
        /// when 102 is deleted.
        /// </summary>
        private static bool Affects(ModelChangeArgs change, string key, List<SystemItem> rows, HashSet<long> deleted)
        {
            if (change.Whole)
            {
                return true;
            }

            if (change.Touches(CategoriesFor(key)))
            {
                return true;
            }

            if (deleted == null)
            {
                return false;
            }

            return rows.Any(row => row.Target.Ids.Any(id => deleted.Contains(ElementIdHelper.ToLong(id))));
        }

        /// <summary>
        /// Categories of the key's service kind plus its system category. Panels, circuits and
        /// every parameter key fall through to electrical.
        /// </summary>
        private static BuiltInCategory[] CategoriesFor(string key)
        {
            ServiceKind kind;
            BuiltInCategory system;

            if (key == UiText.VentilationCaption)
            {
                kind = ServiceKind.Ventilation;
                system = BuiltInCategory.OST_DuctSystem;
            }
            else if (key == UiText.PipingCaption)
            {
                kind = ServiceKind.Piping;
                system = BuiltInCategory.OST_PipingSystem;
            }
            else
            {
                kind = ServiceKind.Electrical;
                system = BuiltInCategory.OST_ElectricalCircuit;
            }

            return CategoryCatalog.For(kind).Concat(new[] { system }).ToArray();
        }

        /// <summary>
        /// Keeps the old selection, reloads the list, and lets the choice state map the old id onto
        /// the new ids. Kept and replaced both repoint `_parameter` to the instance in the new list
        /// carrying that id, but only a replacement is reported. Lost reports the old name together
        /// with whatever `_parameter` holds after the reload.
        /// </summary>
        private string SyncParameters()
        {
            ParameterItem previous = _parameter;
            ReloadParameters();

            string message = null;
            long key = 0L;

            switch (_parameterChoice.Resolve(
                previous != null,
                previous != null ? ElementIdHelper.ToLong(previous.Id) : 0L,
                _parameters.Select(p => ElementIdHelper.ToLong(p.Id)),
                ref key))
            {
                case ParameterChoiceResult.Kept:
                    _parameter = _parameters.First(p => ElementIdHelper.ToLong(p.Id) == key);
                    break;

                case ParameterChoiceResult.Replaced:
                    _parameter = _parameters.First(p => ElementIdHelper.ToLong(p.Id) == key);
                    message = string.Concat(UiText.ParameterPrefix, _parameter.Name, UiText.ParameterRestored);
                    break;

                case ParameterChoiceResult.Lost:
                    message = string.Concat(
                        UiText.ParameterPrefix,
                        previous.Name,
                        UiText.ParameterMissing,
                        _parameter != null
                            ? string.Concat(UiText.ParameterNowPrefix, _parameter.Name, UiText.ParameterNowSuffix)
                            : UiText.ParameterNone);
                    break;
            }

            // The list change is raised under the guard so the view pushing a selection back does
            // not save or reload. `SelectedParameter` is raised afterwards so the view shows
            // `_parameter`.
            _syncingParameters = true;

            try
            {
                Notify(nameof(Parameters));
            }
            finally
            {
                _syncingParameters = false;
            }

            Notify(nameof(SelectedParameter));
            return message;
        }

        #endregion




        #region Периметр

        public string MarginText
        {
            get
            {
                return _marginText;
            }

            // The text is stored and raised even when it does not parse. Settings change only when
            // it parses to a non-negative value differing by more than 0.001 mm, and only then are
            // `SchemeMargin` and `Grip` raised.
            set
            {
                if (!Set(ref _marginText, value, nameof(MarginText)))
                {
                    return;
                }

                double margin;

                if (TryParseMargin(out margin) && Math.Abs(margin - _settings.MarginMm) > 0.001)
                {
                    _settings.MarginMm = margin;
                    _settings.Save();
                    Notify(nameof(SchemeMargin));
                    Notify(nameof(Grip));
                }
            }
        }

        public double SchemeMargin
        {
            get
            {
                return _settings.MarginMm;
            }
        }

        /// <summary>
        /// Recomputed from the saved margin on every read.
        /// </summary>
        public Rect Grip
        {
            get
            {
                return IsoProjection.GapBounds(_settings.MarginMm);
            }
        }

        /// <summary>
        /// Converts an offset to millimetres and ignores changes under 0.5 mm from the current
        /// text: with text "10", 10.3 is dropped and 10.6 becomes "10.6". The write goes through
        /// `MarginText`, so saving follows its rules.
        /// </summary>
        public void SetMargin(double offset)
        {
            double mm = IsoProjection.MmFromOffset(offset);
            double current;

            if (TryParseMargin(out current) && Math.Abs(current - mm) < 0.5)
            {
                return;
            }

            MarginText = mm.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Trims, turns commas into dots and parses with the invariant culture; negatives fail.
        /// "12,5" gives 12.5, while "1,000" becomes "1.000" and gives 1.
        /// </summary>
        private bool TryParseMargin(out double margin)
        {
            return double.TryParse(
                (_marginText ?? string.Empty).Trim().Replace(',', '.'),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out margin) && margin >= 0d;
        }

        #endregion
    }

    /// <summary>
    /// Resolves the parameter once per reader, then reads it from any number of elements.
    /// </summary>
    public sealed class ParameterReader
    {
        private readonly Document _doc;
        private readonly BuiltInParameter? _builtIn;
        private readonly Definition _definition;

        /// <summary>
        /// A negative id value is a built-in parameter, whose number is its `BuiltInParameter`
        /// value. Otherwise the id must name a `ParameterElement`; if it does not, `_definition`
        /// stays null and every read returns null.
        /// </summary>
        public ParameterReader(Document doc, ElementId id)
        {
            _doc = doc;
            var value = ElementIdHelper.ToLong(id);

            if (value < 0)
            {
                _builtIn = (BuiltInParameter)(int)value;
                return;
            }

            _definition = (doc.GetElement(id) as ParameterElement)?.GetDefinition();
        }

        /// <summary>
        /// Reads the instance first and falls back to the element's type when the instance has no
        /// usable value. Errors while resolving the type are swallowed, giving null.
        /// </summary>
        public ParameterValue ReadValue(Element owner)
        {
            if (owner == null)
            {
                return null;
            }

            ParameterValue value = Of(Raw(owner));

            if (value != null)
            {
                return value;
            }

            Element type = null;

            try
            {
                type = _doc.GetElement(owner.GetTypeId());
            }
            catch
            {
            }

            return type == null ? null : Of(Raw(type));
        }

        /// <summary>
        /// Any exception from the lookup is turned into null, which callers treat as "no value".
        /// </summary>
        private Parameter Raw(Element owner)
        {
            try
            {
                return _builtIn.HasValue ? owner.get_Parameter(_builtIn.Value) :
                    _definition == null ? null : owner.get_Parameter(_definition);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Null means no usable value, which also sends `ReadValue` on to the type. Blank strings
        /// and invalid ids count as no value. When `AsValueString` fails or is blank, display text
        /// falls back to the raw number, a double formatted in the current culture, or an element's
        /// name and then its id text. Storage types not listed give null.
        /// </summary>
        private ParameterValue Of(Parameter parameter)
        {
            if (parameter == null || !parameter.HasValue)
            {
                return null;
            }

            string display = null;

            try
            {
                display = parameter.AsValueString();
            }
            catch
            {
            }

            switch (parameter.StorageType)
            {
                case StorageType.String:

                    String text = parameter.AsString();

                    return String.IsNullOrWhiteSpace(text) ? null :

                        new ParameterValue { Storage = StorageType.String, Text = text, Display = text };

                case StorageType.Integer:

                    int number = parameter.AsInteger();

                    return new ParameterValue { Storage = StorageType.Integer, Integer = number,

                        Display = String.IsNullOrWhiteSpace(display) ? number.ToString() : display };

                case StorageType.Double:

                    double real = parameter.AsDouble();

                    return new ParameterValue { Storage = StorageType.Double, Number = real,

                        Display = String.IsNullOrWhiteSpace(display)
                            ? real.ToString(UiText.MillimetreFigure, System.Globalization.CultureInfo.CurrentCulture)
                            : display };

                case StorageType.ElementId:

                    ElementId id = parameter.AsElementId();

                    if (id is null || id == ElementId.InvalidElementId)
                    {
                        return null;
                    }

                    if (String.IsNullOrWhiteSpace(display))
                    {
                        display = _doc.GetElement(id)?.Name;
                    }

                    return new ParameterValue { Storage = StorageType.ElementId, Id = id,

                        Display = String.IsNullOrWhiteSpace(display) ? ElementIdHelper.ToText(id) : display };

                default:

                    return null;
            }
        }
    }
}
