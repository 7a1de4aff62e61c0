/*
 * Backs a WPF panel that, for one model category, either colours elements by the values of a
 * chosen parameter or selects them by a comparison rule. A new category or WholeModel value goes
 * through QueueCategoryChange, and OnCategoryChanged then rebuilds the parameter list from the
 * elements that BuildParameters collects. Apply sends the work to Colorize or SelectByRule,
 * depending on Tool. Colorize fills Legend and the id sets that the change checks read later.
 * ModelChanged and RevitChanged react to model edits and view switches: they rebuild the parameter
 * list and mark the legend as stale, undone or view-gone.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using Strings;

namespace Colorizing
{
    /// <summary>
    /// Colours the elements of a category by the values of a parameter, or selects them by a condition.
    /// </summary>
    public partial class FilterViewModel : INotifyPropertyChanged, IWatchesModel, IWatchSource, IFollowsRevit
    {
        private const string DialogTitle = "AlraDex: Графика";
        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        private readonly DispatcherTimer _toastTimer;
        /// <summary>
        /// Id of the view the current parameter list was built from. It is null when there is no
        /// category or no active view. OnViewActivated compares against it to skip rebuilding for
        /// the same view.
        /// </summary>
        private ElementId _paramsViewId;
        /// <summary>
        /// Id of the view where the last Colorize ran. NeedsNewSelection, UpdateLegend and
        /// OnViewActivated test changes and view switches against it.
        /// </summary>
        private ElementId _legendViewId;
        /// <summary>
        /// The three legend flags feed LegendNote, which checks them in this order: view gone
        /// first, then undone, then stale. ClearResult and the Back state in UpdateLegend reset all
        /// three.
        /// </summary>
        private bool _legendStale;
        private bool _legendViewGone;
        private bool _legendUndone;
        /// <summary>
        /// True only while ParameterListSync.Populate rewrites Parameters. During that time the
        /// ParameterName setter ignores writes, so the name is resolved afterwards by
        /// _parameterChoice and not by whatever the list change pushes in.
        /// </summary>
        private bool _syncing;
        private const string ParameterWhat = "параметр";
        private const string ColorizeButton = "Раскрасить";
        private string _parameterName;
        private string _toastMessage;
        private bool _toastVisible;
        /// <summary>
        /// 64-bit keys of every element the parameter list was gathered from. A deletion among
        /// these makes NeedsNewParameters ask for a rebuild.
        /// </summary>
        private HashSet<long> _shownIds = new HashSet<long>();
        /// <summary>
        /// Keys of the coloured elements and of their types. They are filled in Colorize and
        /// emptied by ClearResult. LegendId and LegendTypeId test changes against them.
        /// </summary>
        private HashSet<long> _legendIds = new HashSet<long>();
        private HashSet<long> _legendTypeIds = new HashSet<long>();
        private string _legendViewName = string.Empty;
        /// <summary>
        /// Built with the same string entry that IsLegendMark looks for in transaction names. Its
        /// Evaluate result (Back, Undone, BackChanged, Doubt) drives the legend flags in
        /// UpdateLegend, and ClearResult resets it.
        /// </summary>
        private readonly StepTracker _colorize = new StepTracker(StringTable.StringEntry93());
        private string _statusText = string.Empty;

        public FilterViewModel(UIDocument uidoc, PaintTool tool)
        {
            _uidoc = uidoc;
            // uidoc may be null. _doc is then null too, and RefreshCategories only reports a
            // status, while OnCategoryChanged and the change handlers do nothing.
            _doc = uidoc != null ? uidoc.Document : null;
            _tool = tool;
            Categories = new ObservableCollection<OptionItem<ElementId>>();
            Parameters = new ObservableCollection<string>();
            Legend = new ObservableCollection<LegendGroupItem>();
            // The order of this array is the order the operators are offered in. Display text
            // comes from FilterEvaluator.OperatorName.
            OperatorOptions =
                new List<OptionItem<CompareOperator>>(
                    new[]
                        {
                            CompareOperator.Equals, CompareOperator.Contains, CompareOperator.StartsWith,
                            CompareOperator.NotEmpty, CompareOperator.Empty, CompareOperator.Greater,
                            CompareOperator.Less
                        }.Select(o => new OptionItem<CompareOperator>(o, FilterEvaluator.OperatorName(o))));
            ToolOptions =
                new List<OptionItem<PaintTool>>
                    {
                        new OptionItem<PaintTool>(PaintTool.Colorize, StringTable.StringEntry94()),
                        new OptionItem<PaintTool>(PaintTool.Select, StringTable.StringEntry95())
                    };
            // Apply stays disabled while _parameters reports Busy. The Changed subscription below
            // re-queries commands so the button follows that state.
            ApplyCommand = new RelayCommand(o => Apply(), o => CanApply && !_parameters.Busy);
            ResetCommand = new RelayCommand(o => Reset(), o => _categoryId != null);
            ResetAllCommand = new RelayCommand(o => ResetAll(), null);
            // A null or non-group parameter leaves the command enabled. Only a LegendGroupItem
            // whose CanSelect is false disables it.
            ShowGroupCommand = new RelayCommand(o => ShowGroup(o as LegendGroupItem),
                                                o =>
                                                    {
                                                        LegendGroupItem group = o as LegendGroupItem;
                                                        return group == null || group.CanSelect;
                                                    });
            _parameters.Changed += CommandManager.InvalidateRequerySuggested;
            // The store writes presets through Snapshot and reads them back through ApplyPreset.
            Presets = new PresetStore(
                StringTable.StringEntry96(), Snapshot, ApplyPreset, true);
            _toastTimer = new DispatcherTimer
                              {
                                  Interval = TimeSpan.FromSeconds(2.5)
                              };
            // The tick stops the timer, so each ShowToast hides the toast exactly once after the
            // interval.
            _toastTimer.Tick += (o, p) =>
                                    {
                                        DispatcherTimer timer = o as DispatcherTimer;
                                        if (timer != null) timer.Stop();
                                        ToastVisible = false;
                                    };
        }

        public Window OwnerWindow { get; set; }

        public PresetStore Presets { get; }

        /// <summary>options as text.</summary>
        private string Snapshot()
        {
            // The category is written as its display text and is empty if _categoryId is not in
            // Categories. ApplyPresetSafely matches it back by display text, not by id. The
            // operator is written as its enum name and WholeModel as True or False, which are the
            // forms Enum.TryParse and bool.TryParse read back.
            OptionItem<ElementId> category =
                Categories.FirstOrDefault(o => Equals(o.Value, _categoryId));
            return string.Join("\n", StringTable.StringEntry97() + (category != null
                                                                        ? category.Display
                                                                        : string.Empty),
                               StringTable.StringEntry98() + (_parameterName ?? string.Empty),
                               StringTable.StringEntry99() + _operator,
                               StringTable.StringEntry100() + (_value ?? string.Empty),
                               StringTable.StringEntry101() + _wholeModel);
        }

        private void ApplyPreset(string text)
        {
            // Any exception stops reading at the failing line. Options already applied from
            // earlier lines stay in effect.
            try
            {
                ApplyPresetSafely(text);
            }
            catch
            {
                // A preset from another version is tolerated as is.
            }
        }

        private void ApplyPresetSafely(string text)
        {
            // Set once a preset picks a category different from the current one. Later parameter
            // lines are then accepted even though Parameters still holds the old category's names.
            bool categoryQueued = false;
            foreach (string line in (text ?? string.Empty).Split('\n'))
            {
                // Lines without '=' or starting with '=' are skipped. Only the first '=' splits,
                // so "k=a=b" gives key "k" and value "a=b".
                int cut = line.IndexOf('=');
                if (cut <= 0) continue;
                string key = line.Substring(0, cut);
                string val = line.Substring(cut + 1);
                if (key == StringTable.StringEntry102())
                {
                    OptionItem<ElementId> category =
                        Categories.FirstOrDefault(o => o.Display == val);
                    if (category != null && !Equals(category.Value, _categoryId))
                    {
                        // Setting CategoryId queues the category change rather than rebuilding
                        // here. That is why the parameter name cannot yet be checked against the
                        // new list.
                        CategoryId = category.Value;
                        categoryQueued = true;
                    }
                }
                else if (key == StringTable.StringEntry103())
                {
                    // Only a parameter already present in the current list is accepted, unless a
                    // category change is queued; its rebuild then resolves the name.
                    if (Parameters.Contains(val) || categoryQueued) ParameterName = val;
                }
                else if (key == StringTable.StringEntry104())
                {
                    CompareOperator op;
                    if (Enum.TryParse(val, out op)) Operator = op;
                }
                else if (key == StringTable.StringEntry105())
                {
                    Value = val;
                }
                else if (key == StringTable.StringEntry106() && IsSelect)
                {
                    // WholeModel is read only in Select mode. A preset loaded while colouring
                    // leaves the current WholeModel unchanged.
                    bool whole;
                    if (bool.TryParse(val, out whole)) WholeModel = whole;
                }
            }
        }

        public ObservableCollection<OptionItem<ElementId>> Categories { get; }
        public ObservableCollection<string> Parameters { get; }
        public ObservableCollection<LegendGroupItem> Legend { get; }
        public List<OptionItem<CompareOperator>> OperatorOptions { get; }
        public List<OptionItem<PaintTool>> ToolOptions { get; }
        public ICommand ApplyCommand { get; }
        public ICommand ResetCommand { get; }
        public ICommand ResetAllCommand { get; }
        public ICommand ShowGroupCommand { get; }

        private PaintTool _tool;

        public PaintTool Tool
        {
            get { return _tool; }
            set
            {
                // A real tool change discards the legend and its watch state through ClearResult,
                // because a legend from one tool means nothing to the other.
                if (!Set(ref _tool, value)) return;
                Notify(nameof(IsColorize));
                Notify(nameof(IsSelect));
                Notify(nameof(ApplyText));
                Notify(nameof(Title));
                ClearResult();
            }
        }

        public bool IsColorize
        {
            get { return _tool == PaintTool.Colorize; }
        }

        public bool IsSelect
        {
            get { return _tool == PaintTool.Select; }
        }

        public string ApplyText
        {
            get { return IsColorize ? StringTable.StringEntry113() : StringTable.StringEntry112(); }
        }

        public string Title
        {
            get { return IsColorize ? StringTable.StringEntry94() : StringTable.StringEntry95(); }
        }

        private bool _nothingFound;

        private bool NothingFound
        {
            get { return _nothingFound; }
            set
            {
                // Set notifies under the name NothingFound, so the dependent SelectEmptyText needs
                // its own notification.
                if (Set(ref _nothingFound, value)) Notify(nameof(SelectEmptyText));
            }
        }

        public string SelectEmptyText
        {
            get { return _nothingFound ? StringTable.StringEntry117() : StringTable.StringEntry116(); }
        }

        public string Hint
        {
            get { return IsColorize ? StringTable.StringEntry119() : StringTable.StringEntry118(); }
        }

        public void RefreshCategories()
        {
            if (_doc == null)
            {
                StatusText = StringTable.StringEntry120();
                return;
            }
            // Categories are gathered only once per view model. Later calls just reset the status.
            if (Categories.Count == 0)
            {
                try
                {
                    foreach (Category category in _doc.Settings.Categories)
                    {
                        // Only model categories are listed. An exception while enumerating keeps
                        // whatever was added before it.
                        if (category != null && category.CategoryType == CategoryType.Model)
                        {
                            Categories.Add(new OptionItem<ElementId>(category.Id, category.Name));
                        }
                    }
                }
                catch
                {
                }
                // ObservableCollection has no in-place sort, so the items are sorted by display
                // text with the current culture, cleared and added back.
                List<OptionItem<ElementId>> sorted = Categories
                                                     .OrderBy(o => o.Display,
                                                              StringComparer.CurrentCulture)
                                                     .ToList();
                Categories.Clear();
                foreach (OptionItem<ElementId> category in sorted) Categories.Add(category);
            }
            StatusText = StringTable.StringEntry121();
        }

        private ElementId _categoryId;

        public ElementId CategoryId
        {
            get { return _categoryId; }
            set
            {
                if (!Set(ref _categoryId, value)) return;
                QueueCategoryChange();
            }
        }

        private void OnCategoryChanged()
        {
            // The old legend and the chooser's memory of a previous name are dropped before the
            // list is rebuilt for the new category.
            ClearResult();
            _parameterChoice.Reset();
            if (_doc == null || _categoryId == null)
            {
                // With no category, the list, the watched ids and the view id are emptied.
                // NeedsNewParameters then finds no shown elements to watch.
                SetParameters(new List<string>(), false);
                _shownIds = new HashSet<long>();
                _paramsViewId = null;
                return;
            }
            // false marks the rebuild as not user-triggered, so SetParameters shows no toast and
            // clears the chooser state again.
            StatusText = BuildParameters(false);
        }

        /// <summary>
        /// Builds the parameter list for _categoryId from the elements in the active view, or in
        /// the whole model when _wholeModel is set. Its result is a toast text from SetParameters
        /// or a count line. Only one element per type is scanned, plus every element whose type
        /// cannot be read. For example, 10 walls of 2 types scan 2 walls and their 2 types.
        /// </summary>
        private string BuildParameters(bool userClicked)
        {
            View view = _doc.ActiveView;
            List<Element> shown = ElementColorizer.CollectElements(_doc, view, _categoryId, _wholeModel);
            List<Element> instances = new List<Element>();
            HashSet<ElementId> seenTypes = new HashSet<ElementId>();
            HashSet<long> ids = new HashSet<long>();
            foreach (Element element in shown)
            {
                ids.Add(ElementIdKeys.To64(element.Id));
                ElementId typeId;
                // A failing GetTypeId counts as having no type, so the element is still scanned on
                // its own.
                try
                {
                    typeId = element.GetTypeId();
                }
                catch
                {
                    typeId = ElementId.InvalidElementId;
                }
                // HashSet.Add returns false for a type already seen, which skips repeat instances
                // of that type.
                if (typeId == null || typeId == ElementId.InvalidElementId || seenTypes.Add(typeId))
                {
                    instances.Add(element);
                }
            }
            SortedSet<string> names = new SortedSet<string>(StringComparer.CurrentCulture);
            foreach (Element element in instances)
            {
                Collect(names, element);
                // Type parameters are added too, so names that exist only on the type are offered.
                Collect(names, ElementColorizer.GetElementType(element));
            }
            _shownIds = ids;
            _paramsViewId = view != null ? view.Id : null;
            string applied = SetParameters(names.ToList(), userClicked);
            string count = StringTable.StringEntry124() + shown.Count + StringTable.StringEntry125() + Parameters.Count;
            // A toast about a renamed or missing parameter takes the place of the count line.
            return applied != null ? applied : count;
        }

        /// <summary>
        /// Adds the definition names of the element's parameters into the shared set. The set
        /// removes duplicates, and elements or parameters without a usable name add nothing.
        /// </summary>
        private static void Collect(ISet<string> names, Element element)
        {
            if (element == null) return;
            IList<Parameter> all;
            try
            {
                all = element.GetOrderedParameters();
            }
            catch
            {
                // An element whose parameters cannot be read contributes no names.
                return;
            }
            foreach (Parameter parameter in all)
            {
                if (parameter != null && parameter.Definition != null && !string.IsNullOrEmpty(parameter.Definition.Name))
                {
                    names.Add(parameter.Definition.Name);
                }
            }
        }

        /// <summary>
        /// Fills the parameter list and resolves the chosen parameter against it.
        /// </summary>
        /// <returns>The toast when the choice changed, otherwise null.</returns>
        private string SetParameters(IList<string> all, bool userClicked)
        {
            // The name is captured before Populate, because repopulating may change the list under
            // the current choice.
            string current = _parameterName;
            _syncing = true;
            try
            {
                ParameterListSync.Populate(Parameters, all);
            }
            finally
            {
                _syncing = false;
            }
            string resolution;
            string toast = null;
            // Decide compares the previous name with the new list. Renamed and Kept return the
            // name to use in resolution. For Missing and any other result, the first name in the
            // list is used, or null when the list is empty.
            switch (_parameterChoice.Decide(!string.IsNullOrEmpty(current), current, Parameters, out resolution))
            {
                case ChoiceResult.Renamed:
                    _parameterName = resolution;
                    // The rename is announced only for user-triggered rebuilds. Any earlier
                    // pending missing-parameter message under that key is withdrawn.
                    if (userClicked)
                    {
                        toast = StringTable.StringEntry126() + resolution + StringTable.StringEntry127();
                        _untold.Remove(StringTable.StringEntry128());
                    }
                    break;
                case ChoiceResult.Kept:
                    _parameterName = resolution;
                    break;
                case ChoiceResult.Missing:
                    _parameterName = Parameters.FirstOrDefault();
                    if (userClicked)
                    {
                        toast = StringTable.StringEntry129() + current + StringTable.StringEntry130() +
                                (_parameterName != null
                                     ? StringTable.StringEntry69() + _parameterName + StringTable.StringEntry70()
                                     : StringTable.StringEntry68());
                        // Also stored in _untold so Colorize can attach it to its next status line
                        // through Attach.
                        _untold.Add(StringTable.StringEntry128(), toast);
                    }
                    break;
                default:
                    _parameterName = Parameters.FirstOrDefault();
                    break;
            }
            // On a category change there is no earlier choice to track, so the chooser and the
            // pending message are cleared.
            if (!userClicked)
            {
                _parameterChoice.Reset();
                _untold.Remove(StringTable.StringEntry128());
            }
            // _parameterName was assigned directly, bypassing the setter, so the change is raised
            // here. Commands are re-queried because CanApply depends on it.
            Notify(nameof(ParameterName));
            CommandManager.InvalidateRequerySuggested();
            return toast;
        }

        public string ParameterName
        {
            get { return _parameterName; }
            set
            {
                // Writes during repopulation are ignored, so the name is resolved by SetParameters
                // and not by the list change.
                if (_syncing) return;
                if (!Set(ref _parameterName, value)) return;
                // A name the user picks replaces any tracked rename or missing state, so the
                // pending message is withdrawn.
                _parameterChoice.Reset();
                _untold.Remove(StringTable.StringEntry128());
            }
        }

        private bool _wholeModel;

        public bool WholeModel
        {
            get { return _wholeModel; }
            set
            {
                // The set of collected elements depends on this flag, so the list is rebuilt
                // through the same queued path as a category change.
                if (Set(ref _wholeModel, value)) QueueCategoryChange();
            }
        }

        private CompareOperator _operator;

        public CompareOperator Operator
        {
            get { return _operator; }
            set
            {
                if (!Set(ref _operator, value)) return;
                Notify(nameof(NeedsValue));
            }
        }

        public bool NeedsValue
        {
            get { return FilterEvaluator.NeedsValue(_operator); }
        }

        private string _value = string.Empty;
        private readonly MessageQueue<long> _untold = SummaryText.CreateSummarizer();
        private readonly ParameterPopulation _parameters = new ParameterPopulation();
        private readonly ParameterChooser<string> _parameterChoice = new ParameterChooser<string>(StringComparer.Ordinal);

        public string Value
        {
            get { return _value; }
            // null is stored as an empty string, so Snapshot and comparisons never see null.
            set { Set(ref _value, value ?? string.Empty); }
        }

        public bool CanApply
        {
            // Only a category and a parameter name are required. Operator and value are not
            // checked here.
            get { return _categoryId != null && !string.IsNullOrEmpty(_parameterName); }
        }

        public WatchModeKind WatchMode
        {
            get { return WatchModeKind.CatalogueAndWatched; }
        }

        public bool WatchOwnEdits
        {
            get { return false; }
        }

        /// <summary>
        /// Uses the same two conditions as ModelChanged, so an update is requested only when
        /// ModelChanged will act on it.
        /// </summary>
        public bool NeedsToUpdate(ModelChangeArgs change)
        {
            if (change == null || _doc == null) return false;
            return (ParametersWatched && NeedsNewParameters(change)) ||
                   (Legend.Count > 0 && NeedsNewSelection(change));
        }

        public void ModelChanged(ModelChangeArgs change)
        {
            if (change == null || _doc == null) return;
            string announced = null;
            if (ParametersWatched && NeedsNewParameters(change))
            {
                // true treats a model-driven rebuild as user-triggered, so a renamed or vanished
                // parameter is announced.
                announced = BuildParameters(true);
            }
            string legend = null;
            if (Legend.Count > 0 && NeedsNewSelection(change))
            {
                legend = UpdateLegend(change);
            }
            // The status is replaced only when there is something to report. When Join returns
            // null, the previous status stays.
            string status = MessageJoiner.Join(new[] { legend, announced });
            if (status != null) StatusText = status;
        }

        private bool ParametersWatched
        {
            // No category means nothing to watch. While _parameters is Busy, model changes do not
            // trigger rebuilds.
            get { return _categoryId != null && !_parameters.Busy; }
        }

        private bool NeedsNewParameters(ModelChangeArgs change)
        {
            if (change.Whole) return true;
            if (change.Deleted.Any(WatchedId)) return true;
            // In view mode, the view being shown again can change which elements are visible. In
            // whole-model mode this is skipped.
            if (!_wholeModel && _paramsViewId != null && change.HasShown(_paramsViewId)) return true;
            // false includes type elements, so edits to a type in the category also rebuild the
            // list.
            if (ChangeIn(change, false)) return true;
            // Adding a ParameterElement anywhere can add new parameter names.
            return change.HasAdded(typeof(ParameterElement));
        }

        private bool NeedsNewSelection(ModelChangeArgs change)
        {
            // A whole-model change or a transaction matching the colouring step always recounts
            // the legend.
            if (change.Whole || IsLegendMark(change)) return true;
            if (_legendViewId != null && change.IsModified(_legendViewId)) return true;
            if (change.Deleted.Any(LegendId)) return true;
            if (change.Modified.Any(LegendId)) return true;
            if (change.Added.Any(LegendId)) return true;
            if (change.Modified.Any(LegendTypeId)) return true;
            return ChangeIn(change, true);
        }

        private static bool IsLegendMark(ModelChangeArgs change)
        {
            return change.TransactionNames.Contains(StringTable.StringEntry93()) || Announced(change);
        }

        private static bool Announced(ModelChangeArgs change)
        {
            // True only when there are more events than steps and the transaction names include
            // the colouring entry or number at least 20.
            return change.Events > change.Steps.Count &&
                   (change.TransactionNames.Contains(StringTable.StringEntry93()) || change.TransactionNames.Count >= 20);
        }

        private bool ChangeIn(ModelChangeArgs change, bool instancesOnly)
        {
            if (change.Whole) return true;
            if (_categoryId == null) return false;
            ElementFilter filter;
            try
            {
                filter = new ElementCategoryFilter(_categoryId);
                if (instancesOnly)
                {
                    // ElementIsElementTypeFilter(true) is inverted, so it keeps instances and
                    // leaves out types.
                    filter = new LogicalAndFilter(filter, new ElementIsElementTypeFilter(true));
                }
            }
            catch
            {
                // If a filter cannot be built for the category id, the change counts as not
                // affecting it.
                return false;
            }
            return change.Affects(filter);
        }

        private string UpdateLegend(ModelChangeArgs change)
        {
            // The steps and event count are passed to the tracker, which tells whether the model
            // returned to the coloured state or moved away from it.
            ChangeState state = _colorize.Evaluate(
                change.Steps.Select(step => new ValueTuple<StepKind, IEnumerable<string>>(step.Op, step.Names)),
                change.Events, Announced(change));
            // Back clears every flag and recounts groups, since elements may have come back. A
            // note is added only if the legend had been marked undone.
            if (state == ChangeState.Back)
            {
                bool wasUndone = _legendUndone;
                _legendUndone = false;
                _legendStale = false;
                _legendViewGone = false;
                string restored = RecountGone();
                NotifyLegend();
                return MessageJoiner.Join(new[] { wasUndone ? StringTable.StringEntry134() : null, restored });
            }
            if (state == ChangeState.Undone)
            {
                _legendUndone = true;
            }
            else if (state == ChangeState.BackChanged || state == ChangeState.Doubt)
            {
                _legendUndone = false;
                _legendStale = true;
            }
            string viewNote = null;
            if (_legendViewId != null)
            {
                // Deletion of the legend view sets the gone flag. If the view comes back, its
                // decorated name is reported only when it had been gone, and the legend is marked
                // stale because its colours may differ.
                if (change.IsDeleted(_legendViewId))
                {
                    _legendViewGone = true;
                }
                else if (change.IsAdded(_legendViewId) || change.HasShown(_legendViewId))
                {
                    if (_legendViewGone) viewNote = SummaryText.DecorateName(_legendViewName);
                    _legendViewGone = false;
                    _legendStale = true;
                }
            }
            string goneNote = null;
            // Any change touching a coloured element recounts deleted members and marks the
            // colours as possibly out of date.
            if (change.Whole || change.Deleted.Any(LegendId) || change.Modified.Any(LegendId) ||
                change.Added.Any(LegendId))
            {
                goneNote = RecountGone();
                _legendStale = true;
            }
            // A type edit or a change to instances in the category can change the parameter values
            // the colours came from.
            if (change.Modified.Any(LegendTypeId) || ChangeIn(change, true))
            {
                _legendStale = true;
            }
            NotifyLegend();
            return MessageJoiner.Join(new[] { viewNote, goneNote });
        }

        /// <summary>
        /// Recounts, for each legend group, how many member ids no longer resolve to a valid
        /// element. Groups whose count fell are reported with the number restored. For example, a
        /// group with 5 gone and now 2 gone reports 3. Commands are re-queried so ShowGroupCommand
        /// re-checks CanSelect.
        /// </summary>
        private string RecountGone()
        {
            List<KeyValuePair<string, int>> restored = new List<KeyValuePair<string, int>>();
            foreach (LegendGroupItem group in Legend)
            {
                int before = group.Gone;
                group.Gone = group.Group.Ids.Count(id => !IsAlive(id));
                if (before > group.Gone)
                {
                    restored.Add(new KeyValuePair<string, int>(group.Display, before - group.Gone));
                }
            }
            CommandManager.InvalidateRequerySuggested();
            return SummaryText.SummarizeCounts(restored);
        }

        public string LegendNote
        {
            get
            {
                // An empty legend has no note, whatever the flags say.
                if (Legend.Count == 0) return string.Empty;
                if (_legendViewGone) return StringTable.StringEntry135() + _legendViewName + StringTable.StringEntry136();
                if (_legendUndone) return StringTable.StringEntry137();
                if (_legendStale) return StringTable.StringEntry138();
                return string.Empty;
            }
        }

        public bool HasLegendNote
        {
            get { return !string.IsNullOrEmpty(LegendNote); }
        }

        private void NotifyLegend()
        {
            Notify(StringTable.StringEntry139());
            Notify(StringTable.StringEntry140());
        }

        /// <summary>
        /// Drops the legend, every legend id set, the view reference, all three flags and the
        /// tracker state. Nothing from a previous result is left to match future changes.
        /// </summary>
        private void ClearResult()
        {
            Legend.Clear();
            _legendIds = new HashSet<long>();
            _legendTypeIds = new HashSet<long>();
            _legendViewId = null;
            _legendViewName = string.Empty;
            _legendStale = false;
            _legendViewGone = false;
            _legendUndone = false;
            _colorize.Reset();
            NotifyLegend();
        }

        /// <summary>
        /// An element counts as alive only if it resolves and is still valid. Any exception counts
        /// as not alive.
        /// </summary>
        private bool IsAlive(ElementId id)
        {
            try
            {
                Element element = _doc.GetElement(id);
                return element != null && element.IsValidObject;
            }
            catch
            {
                return false;
            }
        }

        public void RevitChanged(ViewChangeArgs change)
        {
            // Only a view activation or a return is handled. A plain activation must also be in
            // front.
            if (change == null || (!change.ViewActivated && !change.Returned)) return;
            if (!change.Returned && !change.InFront) return;
            OnViewActivated(change.ActiveView);
        }

        private void OnViewActivated(View view)
        {
            // Nothing is done with no category, in whole-model mode (where the view does not
            // matter), while Busy, or without a view.
            if (_doc == null || _categoryId == null || _wholeModel || _parameters.Busy || view == null) return;
            ElementId viewId;
            try
            {
                viewId = view.Id;
            }
            catch
            {
                return;
            }
            // Ids are compared by their 64-bit keys. Reactivating the view the list was built from
            // does not rebuild it.
            if (viewId == null ||
                (_paramsViewId != null && ElementIdKeys.To64(viewId) == ElementIdKeys.To64(_paramsViewId))) return;
            string status = BuildParameters(true);
            // When the legend belongs to another view, its name is put before the status as a
            // reminder.
            if (Legend.Count > 0 && _legendViewId != null &&
                ElementIdKeys.To64(viewId) != ElementIdKeys.To64(_legendViewId))
            {
                status = StringTable.StringEntry141() + _legendViewName + StringTable.StringEntry142() + status;
            }
            StatusText = status;
        }

        private void Apply()
        {
            if (IsColorize)
            {
                Colorize();
                return;
            }
            SelectByRule();
        }

        private void Colorize()
        {
            View view = _doc.ActiveView;
            // The colouring runs first. ClearResult then drops the previous legend even if the new
            // report has an error.
            ColorizeReport report = ElementColorizer.Colorize(_doc, view, _categoryId, _parameterName);
            ClearResult();
            if (report.Error != null)
            {
                StatusText = report.Error;
                TelretiaDialog.Message(OwnerWindow, report.Error, StringTable.StringEntry143());
                return;
            }
            foreach (ColorGroup group in report.Groups)
            {
                Legend.Add(new LegendGroupItem(group));
                foreach (ElementId id in group.Ids)
                {
                    _legendIds.Add(ElementIdKeys.To64(id));
                    try
                    {
                        Element element = _doc.GetElement(id);
                        ElementId typeId = element != null ? element.GetTypeId() : null;
                        // Type ids are recorded so a later type edit marks the legend stale.
                        // Elements whose type cannot be read are skipped quietly.
                        if (typeId != null && typeId != ElementId.InvalidElementId)
                        {
                            _legendTypeIds.Add(ElementIdKeys.To64(typeId));
                        }
                    }
                    catch
                    {
                    }
                }
            }
            // The legend is tied to the view active at colouring time, which later checks compare
            // against.
            _legendViewId = view.Id;
            _legendViewName = view.Name ?? string.Empty;
            NotifyLegend();
            try
            {
                // A failed refresh is ignored, because the colours are already applied.
                _uidoc.RefreshActiveView();
            }
            catch
            {
            }
            string status = StringTable.StringEntry144() + report.Elements + StringTable.StringEntry145() + report.Groups.Count;
            if (report.Failed > 0)
            {
                status = status + StringTable.StringEntry146() + report.Failed;
            }
            // More than 12 groups adds a note that includes the number 12.
            if (report.Groups.Count > 12)
            {
                status = status + StringTable.StringEntry147() + 12 + StringTable.StringEntry148();
            }
            // Attach lets a pending missing-parameter message from _untold join this status.
            StatusText = _untold.Attach(new[] { status });
            ShowToast(StringTable.StringEntry149() + report.Elements);
        }

        private void Reset()
        {
            // Only the current category is reset in the active view. The legend is cleared because
            // the colours it describes are gone.
            ColorizeReport report = ElementColorizer.ResetColors(_doc, _doc.ActiveView, _categoryId);
            ClearResult();
            if (report.Error != null)
            {
                StatusText = report.Error;
                TelretiaDialog.Message(OwnerWindow, report.Error, StringTable.StringEntry143());
                return;
            }
            try
            {
                _uidoc.RefreshActiveView();
            }
            catch
            {
            }
            StatusText = StringTable.StringEntry150() + report.Elements +
                         (report.Failed > 0 ? StringTable.StringEntry151() + report.Failed : string.Empty);
            ShowToast(StringTable.StringEntry152() + report.Elements);
        }

        private void ResetAll()
        {
            // Resetting every colour in the active view needs the user's confirmation first.
            // Declining leaves the legend and colours untouched.
            if (!TelretiaDialog.Confirm(OwnerWindow, StringTable.StringEntry153(), StringTable.StringEntry143())) return;
            ColorizeReport report = ElementColorizer.ResetAllColors(_doc, _doc.ActiveView);
            ClearResult();
            if (report.Error != null)
            {
                StatusText = report.Error;
                TelretiaDialog.Message(OwnerWindow, report.Error, StringTable.StringEntry143());
                return;
            }
            try
            {
                _uidoc.RefreshActiveView();
            }
            catch
            {
            }
            StatusText = StringTable.StringEntry154() + report.Elements +
                         (report.Failed > 0 ? StringTable.StringEntry151() + report.Failed : string.Empty);
            ShowToast(StringTable.StringEntry155() + report.Elements);
        }

        public string StatusText
        {
            get { return _statusText; }
            private set { Set(ref _statusText, value); }
        }

        public string ToastMessage
        {
            get { return _toastMessage; }
            private set { Set(ref _toastMessage, value); }
        }

        public bool ToastVisible
        {
            get { return _toastVisible; }
            private set { Set(ref _toastVisible, value); }
        }

        private void ShowToast(string message)
        {
            ToastMessage = message;
            ToastVisible = true;
            // Stopping before starting restarts the full 2.5-second interval, so the newest toast
            // always stays up that long.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        public void StopToast()
        {
            // Stops the hide timer. A visible toast stays visible until the next ShowToast tick.
            _toastTimer.Stop();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Notify(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Returns false and raises nothing when the value is equal. CallerMemberName supplies the
        /// calling property's name, so callers notify dependent properties themselves.
        /// </summary>
        private bool Set<TValue>(ref TValue field, TValue value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<TValue>.Default.Equals(field, value)) return false;
            field = value;
            Notify(name);
            return true;
        }

        /// <summary>
        /// The UIApplication argument is not used. The handler just runs OnCategoryChanged.
        /// </summary>
        private void OnQueuedCategoryChange(UIApplication app)
        {
            OnCategoryChanged();
        }

        /// <summary>
        /// These tests compare ids by 64-bit key, so ids from change records match the stored sets
        /// by value.
        /// </summary>
        private bool WatchedId(ElementId id)
        {
            return _shownIds.Contains(ElementIdKeys.To64(id));
        }

        private bool LegendId(ElementId id)
        {
            return _legendIds.Contains(ElementIdKeys.To64(id));
        }

        private bool LegendTypeId(ElementId id)
        {
            return _legendTypeIds.Contains(ElementIdKeys.To64(id));
        }
    }
}
