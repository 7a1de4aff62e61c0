/*
 * Runs a WPF panel that reads, previews and writes Revit element parameters in one of four modes:
 * summing values, copying values from a reference element, find-and-replace in text parameters,
 * and numbering. Reload and ModelChanged fill the held target elements. RefreshLists then rebuilds
 * the per-mode row collections. Setting edits schedule a debounced preview through RebuildPreview.
 * Apply and CopyValues prune deleted targets before writing and report counts through StatusText,
 * a toast or a dialog. The first held element acts as the reference for copying and for
 * ShowReference. When the source is a category on the view, the panel marks itself stale instead
 * of reloading when elements are added.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using Strings;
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

namespace ParamsCore
{
    /// <summary>Вью-модель панели действий над параметрами.</summary>
    public partial class ToolPanel : INotifyPropertyChanged, IWatchesModel, IToolHost
    {
        private const string DialogTitle = "AlraDex: Параметры";
        private const string StaleNote = "Список мог устареть: модель изменилась. Нажмите «Обновить».";

        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        private readonly DispatcherTimer _toastTimer;
        private readonly DispatcherTimer _previewTimer;
        /// <summary>
        /// Set when a category-on-view list may have missed newly added elements; while true,
        /// StatusText appends a refresh hint and further view-category checks are skipped.
        /// </summary>
        private bool _stale;
        /// <summary>
        /// Note about the parameter selection produced during a refresh; ModelChanged clears it
        /// first so only notes from the current pass reach the status line.
        /// </summary>
        private string _paramNote;
        private bool _syncing;
        private FillMode _tool;
        private SelectionSource _source;
        private ElementId _categoryId;
        /// <summary>
        /// Snapshot of parameter values for the sum mode; RefreshSumRows re-summarises it with the
        /// current factor and decimals without re-reading the model.
        /// </summary>
        private ElementParameterTools.ParameterSnapshot _sumSheet;
        /// <summary>
        /// Remembers that the status line shows the bad-factor note, so it is replaced exactly once
        /// when the factor becomes valid again.
        /// </summary>
        private bool _factorNote;
        private ParamRow _selectedParam;
        private bool _caseSensitive;
        private MatchMode _mode;
        private ArrangeOrder _order;
        /// <summary>
        /// True while StatusText holds a preview error or warning, so the next EditPreview knows it
        /// may clear it and Apply does not overwrite it.
        /// </summary>
        private bool _statusIsPreviewError;
        /// <summary>
        /// Cached elevation bands for numbering, tied to one parameter name; set to null whenever
        /// targets or values change so EditPreview rebuilds it.
        /// </summary>
        private ElementParameterTools.ElevationBandSet _numbering;
        /// <summary>
        /// Range warning from the last numbering preview; a non-null value disables Apply in
        /// numbering mode.
        /// </summary>
        private string _blocked;
        private string _toastMessage;
        private bool _toastVisible;

        /// <summary>
        /// The list of held elements; index 0 is treated as the reference element everywhere it is
        /// used.
        /// </summary>
        private IList<Element> Targets => _held.Items;

        private readonly ElementHold<Element> _held = new ElementHold<Element>();
        /// <summary>
        /// Tracks the chosen parameter name across refreshes with ordinal comparison, so a choice
        /// survives when the parameter list is rebuilt.
        /// </summary>
        private readonly ChoiceTracker<string> _paramChoice = new ChoiceTracker<string>(StringComparer.Ordinal);
        /// <summary>
        /// Holds check rows that dropped out of the copy list, up to 1000 entries by name; it is
        /// passed to reconciliation only on model-change refreshes and cleared on full reloads.
        /// </summary>
        private readonly LruCache<string, ParamCheck> _removedChecks = new LruCache<string, ParamCheck>(1000, StringComparer.Ordinal);
        /// <summary>
        /// Collects ids of targets that were deleted or restored, so later messages can include a
        /// note about them through Merge.
        /// </summary>
        private readonly ChangeTracker<long> _gone = ChangeMessages.CreateTracker();
        private string _sourceElementText = StringPool.GetString12();
        private string _sumFactor = StringPool.GetString13();
        /// <summary>
        /// -1 means no fixed rounding; SumDecimals keeps the value in the range -1 to 5.
        /// </summary>
        private int _sumDecimals = -1;
        private string _copyPreviewText = ChangeMessages2.Summarize(null);
        private string _findText = string.Empty;
        private string _replaceText = string.Empty;
        private string _prefix = string.Empty;
        private string _suffix = string.Empty;
        private string _start = StringPool.GetString13();
        private string _step = StringPool.GetString13();
        private string _digits = StringPool.GetString13();
        /// <summary>
        /// Current text values of the selected parameter per target, used as the input of the
        /// replace preview; empty in other modes or with no parameter.
        /// </summary>
        private List<ChangeRow> _currentValues = new List<ChangeRow>();
        private string _statusText = string.Empty;

        public ToolPanel(UIDocument uidoc, FillMode tool)
        {
            // A null document is allowed; Reload then only sets a status message and ModelChanged
            // ignores all changes.
            _uidoc = uidoc;
            _doc = uidoc != null ? uidoc.Document : null;
            _tool = tool;
            SumRows = new ObservableCollection<ElementParameterTools.ParameterSummaryRow>();
            ParamChecks = new ObservableCollection<ParamCheck>();
            ValueParams = new ObservableCollection<ParamRow>();
            Preview = new ObservableCollection<ChangeRow>();
            CopyRows = new ObservableCollection<ChangeRow>();
            Categories = new ObservableCollection<OptionItem<ElementId>>();
            SourceOptions = new List<OptionItem<SelectionSource>>
            {
                new OptionItem<SelectionSource>(SelectionSource.Selection, StringPool.GetString14()),
                new OptionItem<SelectionSource>(SelectionSource.CategoryOnView, StringPool.GetString15()),
                new OptionItem<SelectionSource>(SelectionSource.CategoryInModel, StringPool.GetString16())
            };
            OrderOptions = new List<OptionItem<ArrangeOrder>>
            {
                new OptionItem<ArrangeOrder>(ArrangeOrder.LeftToRight, StringPool.GetString17()),
                new OptionItem<ArrangeOrder>(ArrangeOrder.BottomToTop, StringPool.GetString18()),
                new OptionItem<ArrangeOrder>(ArrangeOrder.ByHeight, StringPool.GetString19()),
                new OptionItem<ArrangeOrder>(ArrangeOrder.ByName, StringPool.GetString20())
            };
            ModeOptions = new List<OptionItem<MatchMode>>
            {
                new OptionItem<MatchMode>(MatchMode.Text, StringPool.GetString21()),
                new OptionItem<MatchMode>(MatchMode.Mask, StringPool.GetString22()),
                new OptionItem<MatchMode>(MatchMode.Regex, StringPool.GetString23())
            };
            // The -1 entry maps to unrounded output; the loop adds 0 through 5, giving seven
            // options that match the SumDecimals clamp.
            DecimalOptions = new List<OptionItem<int>>
            {
                new OptionItem<int>(-1, StringPool.GetString24())
            };
            for (int d = 0; d <= 5; d++)
                DecimalOptions.Add(new OptionItem<int>(d, d.ToString(CultureInfo.CurrentCulture)));

            ReloadCommand = new RelayCommand(OnReload, null);
            ApplyCommand = new RelayCommand(OnApply, CanApplyX);
            CopyCommand = new RelayCommand(OnCopy, CanCopyX);
            ShowReferenceCommand = new RelayCommand(OnShowReference, CanShowReference);
            AddSelectionCommand = new RelayCommand(OnAddSelection, null);
            CheckAllCommand = new UiCommand(OnCheckAll, null);
            // Enabled only when the command parameter is a summary row, which is what CopySum
            // expects.
            CopyTotalCommand = new UiCommand(OnCopyTotal, delegate (object arg) { return arg is ElementParameterTools.ParameterSummaryRow; });
            // The store key ends with the tool name, so each mode keeps its own presets; Presets
            // is built before the timers, which matters for calls that arrive during construction.
            Presets = new PresetStore(StringPool.GetString25() + tool.ToString(), SavePreset, TryLoadPreset, true);

            // Предпросмотр ждёт, пока ввод не утихнет.
            _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250.0) };
            _previewTimer.Tick += OnEditPreview;
            // Toast stays visible for 2.5 seconds after the last Toast call; each new toast
            // restarts the countdown.
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            _toastTimer.Tick += OnHideToast;
        }

        /// <summary>Окно хозяина: на него адресуются все диалоги.</summary>
        public Window OwnerWindow { get; set; }

        public ObservableCollection<ElementParameterTools.ParameterSummaryRow> SumRows { get; }
        public ObservableCollection<ParamCheck> ParamChecks { get; }
        public ObservableCollection<ParamRow> ValueParams { get; }
        public ObservableCollection<ChangeRow> Preview { get; }
        public ObservableCollection<ChangeRow> CopyRows { get; }
        public ObservableCollection<OptionItem<ElementId>> Categories { get; }
        public List<OptionItem<SelectionSource>> SourceOptions { get; }
        public List<OptionItem<ArrangeOrder>> OrderOptions { get; }
        public List<OptionItem<MatchMode>> ModeOptions { get; }
        public List<OptionItem<int>> DecimalOptions { get; }
        public ICommand ReloadCommand { get; }
        public ICommand ApplyCommand { get; }
        public ICommand CopyCommand { get; }
        public ICommand CheckAllCommand { get; }
        public ICommand CopyTotalCommand { get; }
        public ICommand ShowReferenceCommand { get; }
        public ICommand AddSelectionCommand { get; }
        public PresetStore Presets { get; }

        /// <summary>
        /// Builds the preset from shared settings plus the fields of the active mode only, so a
        /// preset saved in one mode carries no settings of the others.
        /// </summary>
        private string SavePreset()
        {
            ChangeSettings preset = new ChangeSettings
            {
                Source = _source,
                Category = _categoryId != null && _categoryId != ElementId.InvalidElementId ? (long?)ElementIds.ToLong(_categoryId) : null,
                Param = NeedsParam && _selectedParam != null ? _selectedParam.Name : null
            };
            if (IsReplace)
            {
                preset.Find = _findText;
                preset.Replace = _replaceText;
                preset.CaseSensitive = _caseSensitive;
                preset.Mode = _mode;
            }
            else if (IsCopy)
            {
                // Only checked rows with an option are saved, by name, so they can be matched
                // against the list present at load time.
                preset.Checks = ParamChecks.Where(delegate (ParamCheck c) { return c.IsChecked && c.Option != null; }).Select(delegate (ParamCheck c) { return c.Option.Name; }).ToList();
            }
            else if (IsSum)
            {
                preset.Factor = _sumFactor;
                preset.Decimals = _sumDecimals;
            }
            else if (IsNumbering)
            {
                preset.Prefix = _prefix;
                preset.Suffix = _suffix;
                preset.Start = _start;
                preset.Step = _step;
                preset.Digits = _digits;
                preset.Order = _order;
            }
            return preset.Serialize();
        }

        /// <summary>
        /// Loading goes through here so that a parse or apply failure leaves whatever settings were
        /// already applied and raises nothing to the caller.
        /// </summary>
        private void TryLoadPreset(string text)
        {
            try
            {
                LoadPreset(text);
            }
            catch
            {
                // Испорченный пресет не вешает панель.
            }
        }

        /// <summary>
        /// Applies every field present in the preset through the public setters, so each change
        /// runs its normal reload or preview work; absent fields keep their current values.
        /// </summary>
        private void LoadPreset(string text)
        {
            ChangeSettings preset = ChangeSettings.Parse(text);
            if (preset.Source != null) { Source = preset.Source.Value; }
            // Setting Source and CategoryId through their setters triggers ReloadForSettings,
            // which happens before the parameter and checks below are matched.
            if (preset.Category != null) { CategoryId = ElementIds.ToId(preset.Category.Value); }
            if (preset.Find != null) { FindText = preset.Find; }
            if (preset.Replace != null) { ReplaceText = preset.Replace; }
            if (preset.CaseSensitive != null) { CaseSensitive = preset.CaseSensitive.Value; }
            if (preset.Mode != null) { Mode = preset.Mode.Value; }
            if (preset.Factor != null) { SumFactor = preset.Factor; }
            if (preset.Decimals != null) { SumDecimals = preset.Decimals.Value; }
            if (preset.Prefix != null) { Prefix = preset.Prefix; }
            if (preset.Suffix != null) { Suffix = preset.Suffix; }
            if (preset.Start != null) { Start = preset.Start; }
            if (preset.Step != null) { Step = preset.Step; }
            if (preset.Digits != null) { Digits = preset.Digits; }
            if (preset.Order != null) { Order = preset.Order.Value; }

            // Параметры объектов в пресет не входят, поэтому выбранный подбирается среди доступных.
            if (preset.Param != null && NeedsParam)
            {
                // Matches the saved name with ordinal comparison among the parameters available
                // right now; a name that is absent only produces a status note.
                ParamRow option = ValueParams.FirstOrDefault(delegate (ParamRow p) { return string.Equals(p.Name, preset.Param, StringComparison.Ordinal); });
                if (option != null) { SelectedParam = option; }
                else { StatusText = StringPool.GetString26() + preset.Param + StringPool.GetString27(); }
            }

            if (preset.Checks != null && IsCopy)
            {
                // Every row is reset: checked only if its name is in the preset, so checks not in
                // the preset are cleared.
                HashSet<string> saved = new HashSet<string>(preset.Checks, StringComparer.Ordinal);
                foreach (ParamCheck c in ParamChecks)
                    c.IsChecked = c.Option != null && saved.Contains(c.Option.Name);
                // Names saved in the preset but absent from the current list are gathered for the
                // status note; for example saved names A, B with only A present lists B.
                List<string> missing = preset.Checks.Where(delegate (string s) { return !ParamChecks.Any(delegate (ParamCheck c) { return c.Option != null && c.Option.Name == s; }); }).ToList();
                if (missing.Count > 0) { StatusText = StringPool.GetString28() + string.Join(StringPool.GetString29(), missing.Select(delegate (string s) { return StringPool.GetString265() + s + StringPool.GetString266(); })) + StringPool.GetString30(); }
                // Raises the same notification that ChecksChanged raises for the checked-count
                // display, then recomputes the copy preview at once.
                Raise(StringPool.GetString31());
                RefreshCopyPreview();
            }
        }

        /// <summary>
        /// Switching mode raises the notifications for the mode-dependent members and reloads;
        /// setting the same mode again does nothing.
        /// </summary>
        public FillMode Tool
        {
            get { return _tool; }
            set
            {
                if (!Set(ref _tool, value, StringPool.GetString32())) { return; }
                foreach (string n in new[] { StringPool.GetString33(), StringPool.GetString34(), StringPool.GetString35(), StringPool.GetString36(), StringPool.GetString37(), StringPool.GetString38(), StringPool.GetString39(), StringPool.GetString40() })
                { Raise(n); }
                ReloadForSettings();
            }
        }

        public ToolInfo Info => ToolInfo.FindByTool(_tool);
        public string Title => Info.Title;
        public string Hint => Info.LongDescription;

        public bool IsSum { get => _tool == FillMode.Sum; }
        public bool IsCopy { get => _tool == FillMode.Copy; }
        public bool IsReplace { get => _tool == FillMode.Replace; }
        public bool IsNumbering { get => _tool == FillMode.Numbering; }
        /// <summary>
        /// Replace and numbering write into one chosen parameter; sum and copy do not use
        /// SelectedParam.
        /// </summary>
        public bool NeedsParam { get => IsReplace || IsNumbering; }

        /// <summary>
        /// A new list is built on each read from the full tool catalogue.
        /// </summary>
        public List<OptionItem<FillMode>> ToolOptions =>
            ToolInfo.All.Select(delegate (ToolInfo d) { return new OptionItem<FillMode>(d.Tool, d.Title); }).ToList();

        /// <summary>
        /// Changing the source refreshes the dependent display members and reloads; the same four
        /// names are raised by AddSelection when it switches the source directly.
        /// </summary>
        public SelectionSource Source
        {
            get => _source;
            set
            {
                if (!Set(ref _source, value, StringPool.GetString42())) { return; }
                Raise(StringPool.GetString43());
                Raise(StringPool.GetString44());
                Raise(StringPool.GetString45());
                Raise(StringPool.GetString46());
                ReloadForSettings();
            }
        }
        /// <summary>
        /// Both category sources (on view and in model) count as by category.
        /// </summary>
        public bool IsByCategory => _source != SelectionSource.Selection;
        public bool IsBySelection => _source == SelectionSource.Selection;

        public ElementId CategoryId
        {
            get => _categoryId;
            set
            {
                // Only a real change reloads, so assigning the current category does not rebuild
                // the lists.
                if (Set(ref _categoryId, value, StringPool.GetString47())) { ReloadForSettings(); }
            }
        }

        /// <summary>Перестраивает список выборки панели.</summary>
        public void Reload()
        {
            // Without a document nothing can be collected, so only the status is set.
            if (_doc == null) { StatusText = StringPool.GetString48(); return; }
            string note;
            // Categories are read from the document only while the list is empty, so later reloads
            // keep the same category options.
            if (Categories.Count == 0)
                foreach (Category c in ElementParameterTools.GetCategories(_doc))
                    Categories.Add(new OptionItem<ElementId>(c.Id, c.Name));
            // The collector may return a note explaining an empty result, which is used below for
            // category sources.
            AdoptTargets(ElementParameterTools.CollectElements(_uidoc, _source, _categoryId, out note));
            _stale = false;
            // A full reload clears the stale flag, the remembered parameter choice and the
            // deleted-target history, so old notes do not leak into new messages.
            _paramChoice.Forget();
            _gone.Reset();
            // Raises the same name the StatusText setter uses, since the status getter output
            // depends on the stale flag just cleared.
            Raise(StringPool.GetString49());

            if (Targets.Count == 0)
            {
                RefreshLists(false);
                // For category sources the collector note is shown when present, otherwise a
                // generic empty message; selection mode has its own message.
                StatusText = _source != SelectionSource.Selection ? note ?? StringPool.GetString50() : StringPool.GetString51();
            }
            else
            {
                RefreshLists(false);
                StatusText = TargetsNote();
            }
            // Applied after the lists are rebuilt so the owner window reflects the new content.
            WindowHelper.Apply(OwnerWindow);
        }

        /// <summary>
        /// Builds the status line shown after loading; in sum mode it reports non-text rows and
        /// text rows separately, for example 7 rows with 2 text gives 5 and 2.
        /// </summary>
        private string TargetsNote()
        {
            switch (_tool)
            {
                case FillMode.Sum:
                    int none = SumRows.Count(delegate (ElementParameterTools.ParameterSummaryRow r) { return r.IsText; });
                    return StringPool.GetString52() + (SumRows.Count - none) + StringPool.GetString53() + none;
                case FillMode.Copy:
                    return StringPool.GetString54();
                case FillMode.Replace:
                    return StringPool.GetString55() + ValueParams.Count;
                default:
                    return StringPool.GetString56() + ValueParams.Count;
            }
        }

        /// <summary>
        /// Replaces the held elements and updates every member derived from them.
        /// </summary>
        private void AdoptTargets(List<Element> fresh)
        {
            _held.Adopt(fresh);
            OnTargetsChanged();
        }

        private void OnTargetsChanged()
        {
            // Numbering bands depend on the element set, so the cache is dropped whenever targets
            // change.
            _numbering = null;
            _sourceElementText = PickedElementText();
            Raise(StringPool.GetString57());
            Raise(StringPool.GetString58());
            Raise(StringPool.GetString59());
            Raise(StringPool.GetString45());
            Raise(StringPool.GetString46());
        }

        /// <summary>
        /// Rebuilds the rows of the active mode from the held targets; cleared is true only on
        /// model-change refreshes, where it keeps remembered checks and choices instead of
        /// resetting them.
        /// </summary>
        private void RefreshLists(bool cleared = false)
        {
            bool noTargets = Targets.Count == 0;
            switch (_tool)
            {
                case FillMode.Sum:
                    // With no targets an empty snapshot is used so the sum rows empty out without
                    // touching the document.
                    _sumSheet = noTargets ? new ElementParameterTools.ParameterSnapshot() : ElementParameterTools.BuildParameterSnapshot(_doc, Targets);
                    RefreshSumRows();
                    break;
                case FillMode.Copy:
                    // Copy mode lists every writable parameter; read-only ones can never receive a
                    // value.
                    AdoptCopy(noTargets ? new List<ParamRow>() : ElementParameterTools.GatherParameters(Targets).Where(delegate (ParamRow o) { return !o.ReadOnly; }).ToList(), cleared);
                    Raise(StringPool.GetString58());
                    Raise(StringPool.GetString31());
                    RefreshCopyPreview();
                    break;
                case FillMode.Replace:
                    // Replace mode offers only writable string parameters, since it edits text.
                    AdoptValueParams(noTargets ? new List<ParamRow>() : ElementParameterTools.GatherParameters(Targets, StorageType.String).Where(delegate (ParamRow o) { return !o.ReadOnly; }).ToList(), cleared);
                    break;
                default:
                    AdoptValueParams(noTargets ? new List<ParamRow>() : ElementParameterTools.GatherParameters(Targets).Where(delegate (ParamRow o) { return !o.ReadOnly; }).ToList(), cleared);
                    break;
            }
            // Values must be reread after the parameter list settles, because the selected
            // parameter may have changed during adoption.
            UpdateValues();
            // Parameter modes recompute the preview immediately here instead of through the
            // debounce timer; the other modes only refresh command state.
            if (NeedsParam) { EditPreview(); } else { UpdateCommands(); }
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Reconciles by parameter name, updating existing row objects in place with CopyFrom so
        /// bound rows keep their identity and only new names get new rows.
        /// </summary>
        private void AdoptSumRows(List<ElementParameterTools.ParameterSummaryRow> fresh)
        {
            List<ElementParameterTools.ParameterSummaryRow> consensus = Collections.Reconcile(SumRows, fresh, delegate (ElementParameterTools.ParameterSummaryRow o) { return o.Name; }, delegate (ElementParameterTools.ParameterSummaryRow n) { return n.Name; }, delegate (ElementParameterTools.ParameterSummaryRow n) { return n; }, delegate (ElementParameterTools.ParameterSummaryRow o, ElementParameterTools.ParameterSummaryRow n) { o.CopyFrom(n); });
            Collections.Adopt(SumRows, consensus);
        }

        private void AdoptCopy(List<ParamRow> fresh, bool cleared)
        {
            // A full reload forgets hidden checks; on model-change refreshes the cache is handed
            // to Reconcile below.
            if (!cleared) { _removedChecks.Clear(); }
            // New check rows are created with their Toggled event wired to ChecksChanged; existing
            // rows adopt the fresh option.
            MergeResult<ParamCheck> merged = Collections.Reconcile(ParamChecks, fresh, null, delegate (ParamCheck r) { return r.Option == null ? null : r.Option.Name; }, delegate (ParamRow o) { return o.Name; }, delegate (ParamRow o) { ParamCheck c = new ParamCheck { Option = o }; c.Toggled += ChecksChanged; return c; }, delegate (ParamCheck r, ParamRow o) { r.AdoptOption(o); }, cleared ? _removedChecks : null);
            Dictionary<string, int> order = new Dictionary<string, int>(StringComparer.Ordinal);
            // Maps each name to its first position in the fresh list, so a duplicate name keeps
            // the earlier position.
            foreach (ParamRow o in fresh) if (o != null && o.Name != null && !order.ContainsKey(o.Name)) order[o.Name] = order.Count;
            // Rows are put in the order of the fresh list rather than the order they had before.
            Collections.Adopt(ParamChecks, merged.Rows.OrderBy(delegate (ParamCheck r) { return order[r.Option.Name]; }).ToList());
        }

        /// <summary>
        /// Reconciles the parameter list by name, then decides which parameter stays selected from
        /// the previous choice and the new names.
        /// </summary>
        private void AdoptValueParams(List<ParamRow> fresh, bool cleared)
        {
            string prior = _selectedParam != null ? _selectedParam.Name : null;
            List<ParamRow> consensus = Collections.Reconcile(ValueParams, fresh, delegate (ParamRow o) { return o.Name; }, delegate (ParamRow o) { return o.Name; }, delegate (ParamRow o) { return o; }, delegate (ParamRow o, ParamRow n) { o.CopyFrom(n); });
            // The flag is set only around the collection change, and the finally block resets it
            // even if Adopt throws.
            _syncing = true;
            try { Collections.Adopt(ValueParams, consensus); }
            finally { _syncing = false; }
            // A full reload drops the remembered choice; a model-change refresh keeps it so a
            // parameter that vanishes and returns can be chosen again.
            if (!cleared) _paramChoice.Forget();

            string key = null;
            // The backing field is assigned directly in each case below, so no setter side effects
            // run; one notification follows after the switch.
            switch (_paramChoice.Resolve(prior != null, prior, ValueParams.Select(delegate (ParamRow o) { return o.Name; }), ref key))
            {
                case MatchResult.Kept: _selectedParam = ValueParams.First(delegate (ParamRow o) { return o.Name == key; }); break;
                case MatchResult.Dropped: _selectedParam = ValueParams.First(delegate (ParamRow o) { return o.Name == key; }); _paramNote = StringPool.GetString60() + key + StringPool.GetString61(); break;
                // On a model-change refresh a missing parameter leaves nothing selected and
                // explains why; on a full reload the first available parameter is taken instead.
                case MatchResult.Missing: if (cleared) { _selectedParam = null; _paramNote = StringPool.GetString26() + prior + StringPool.GetString62(); } else { _paramChoice.Forget(); _selectedParam = ValueParams.FirstOrDefault(); } break;
                // With no prior choice, a full reload picks the first parameter, or null when the
                // list is empty; a model-change refresh leaves the selection as it was.
                default: if (!cleared) _selectedParam = ValueParams.FirstOrDefault(); break;
            }
            Raise(StringPool.GetString63());
        }

        public string TargetsText => StringPool.GetString64() + Targets.Count;

        public string SourceElementText => _sourceElementText;

        /// <summary>
        /// The label describes the first held element, the reference used for copying and
        /// ShowReference.
        /// </summary>
        private string PickedElementText()
        {
            return Targets.Count > 0 ? StringPool.GetString65() + ElementParameterTools.GetUniqueLabel(Targets[0]) : StringPool.GetString12();
        }

        public bool HasReference => Targets.Count > 0;

        public string CheckedText => StringPool.GetString66() + ParamChecks.Count(delegate (ParamCheck c) { return c.IsChecked; });

        /// <summary>
        /// With targets present the list is simply empty of rows; without targets the message
        /// depends on whether the source is the selection.
        /// </summary>
        public string SumEmptyText
        {
            get
            {
                if (Targets.Count > 0) { return StringPool.GetString69(); }
                return IsBySelection ? StringPool.GetString68() : StringPool.GetString67();
            }
        }

        public string CopyEmptyText
        {
            get
            {
                if (Targets.Count > 0) { return StringPool.GetString71(); }
                return IsBySelection ? StringPool.GetString70() : StringPool.GetString67();
            }
        }

        /// <summary>
        /// Updates the checked count and schedules a debounced preview rebuild, which covers the
        /// copy preview too.
        /// </summary>
        private void ChecksChanged()
        {
            Raise(StringPool.GetString31());
            RebuildPreview();
        }

        public string SumFactor
        {
            get => _sumFactor;
            set
            {
                // Null becomes an empty string; an unparsable factor is still stored and reported
                // by RefreshSumRows.
                if (Set(ref _sumFactor, value ?? string.Empty, StringPool.GetString72())) { OnSumSettingsChanged(); }
            }
        }

        public int SumDecimals
        {
            get => _sumDecimals;
            set
            {
                // Clamped to -1..5, so 9 becomes 5 and -3 becomes -1, matching the decimal options
                // list.
                if (Set(ref _sumDecimals, Math.Max(-1, Math.Min(5, value)), StringPool.GetString73())) { OnSumSettingsChanged(); }
            }
        }

        /// <summary>
        /// An unparsable factor falls back to 1.0 so sums still show; -1 decimals becomes null,
        /// meaning no fixed rounding.
        /// </summary>
        private NumberFormat SumSettings()
        {
            double? factor = NumberFormat.ParseNumber(_sumFactor);
            return new NumberFormat
            {
                Factor = factor ?? 1.0,
                Decimals = _sumDecimals >= 0 ? (int?)_sumDecimals : null
            };
        }

        private void RefreshSumRows()
        {
            // Re-summarises the stored snapshot, so factor or decimal changes update totals
            // without collecting elements again.
            AdoptSumRows(ElementParameterTools.SummarizeParameters(_doc, _sumSheet, SumSettings()));
            // A bad factor writes a note once and sets the flag; the first valid factor afterwards
            // restores the normal status line.
            if (NumberFormat.ParseNumber(_sumFactor) == null)
            {
                StatusText = StringPool.GetString75() + _sumFactor.Trim() + StringPool.GetString76();
                _factorNote = true;
            }
            else if (_factorNote)
            {
                _factorNote = false;
                StatusText = Targets.Count > 0 ? TargetsNote() : string.Empty;
            }
        }

        private void CopySum(ElementParameterTools.ParameterSummaryRow row)
        {
            // Rows without a total are ignored, so nothing is copied for empty cells.
            if (row == null || string.IsNullOrEmpty(row.Total)) { return; }
            // The clipboard can throw when another process holds it; the failure is reported and
            // no toast is shown.
            try { Clipboard.SetText(row.Total); }
            catch { StatusText = StringPool.GetString77(); return; }
            Toast(StringPool.GetString78() + row.Name);
        }

        /// <summary>
        /// Recomputes the copy plan from the reference element to the other targets for the checked
        /// parameters and rebuilds the rows and summary text.
        /// </summary>
        private void RefreshCopyPreview()
        {
            if (!IsCopy) { return; }
            List<string> checks = ParamChecks.Where(delegate (ParamCheck c) { return c.IsChecked && c.Option != null; }).Select(delegate (ParamCheck c) { return c.Option.Name; }).ToList();
            List<ParamChange> steps = new List<ParamChange>();
            bool truncated = false;
            List<ChangeRow> rows = new List<ChangeRow>();
            // Copying needs a reference plus at least one receiver; pruning can drop the count
            // below two, so it is checked again after pruning.
            if (Targets.Count >= 2 && checks.Count > 0)
            {
                PruneTargets();
                if (Targets.Count >= 2)
                    rows = ElementParameterTools.BuildCopyPlan(_doc, Targets[0], Targets, checks, out steps, out truncated);
            }
            // Rows are keyed by element id plus parameter name, so each element and parameter pair
            // maps to one row.
            List<ChangeRow> consensus = Collections.Reconcile(CopyRows, rows, delegate (ChangeRow r) { return ElementIds.ToLong(r.Id).ToString() + StringPool.GetString156() + r.Param; }, delegate (ChangeRow r) { return ElementIds.ToLong(r.Id).ToString() + StringPool.GetString156() + r.Param; }, delegate (ChangeRow r) { return r; }, delegate (ChangeRow r, ChangeRow n) { r.CopyFrom(n); });
            Collections.Adopt(CopyRows, consensus);
            // Checked parameters that produced no planned change are listed as skipped.
            List<string> skipped = checks.Where(delegate (string name) { return !steps.Any(delegate (ParamChange s) { return s.Param == name; }); }).ToList();
            // Checks with fewer than two targets get a dedicated message instead of an empty
            // summary.
            if (checks.Count > 0 && Targets.Count < 2)
            {
                _copyPreviewText = StringPool.GetString79();
            }
            else
            {
                _copyPreviewText = ChangeMessages2.Summarize(steps);
                if (truncated)
                    _copyPreviewText = _copyPreviewText + StringPool.GetString80() + rows.Count + StringPool.GetString81();
                if (skipped.Count > 0 && checks.Count > 0)
                    _copyPreviewText = _copyPreviewText + StringPool.GetString82() + string.Join(StringPool.GetString29(), skipped.Select(delegate (string s) { return StringPool.GetString265() + s + StringPool.GetString266(); }));
            }
            Raise(StringPool.GetString83());
            Raise(StringPool.GetString84());
            // Command state depends on the copy rows, so bound buttons are asked to requery.
            CommandManager.InvalidateRequerySuggested();
        }

        public string CopyPreviewText => _copyPreviewText;
        public bool HasCopyPreview => CopyRows.Count > 0;

        /// <summary>
        /// Lets the user pick elements in the model; a successful pick switches the source to the
        /// selection and reloads.
        /// </summary>
        private void AddSelection()
        {
            ModelPicker.PickResult picked = ModelPicker.Pick(OwnerWindow, _uidoc, null, null);
            if (!string.IsNullOrEmpty(picked.Error))
            {
                // Picking failures are shown in a dialog and leave the panel untouched.
                TelretiaDialog.Message(OwnerWindow, StringPool.GetString85() + Environment.NewLine + Environment.NewLine + picked.Error, StringPool.GetString86());
                return;
            }
            if (picked.Cancelled)
            {
                // A cancelled pick still reloads in selection mode, so the list follows whatever
                // is selected now.
                if (_source == SelectionSource.Selection) { Reload(); }
                return;
            }

            bool switched = _source != SelectionSource.Selection;
            if (switched)
            {
                // The field is set directly, skipping the Source setter, so the panel reloads once
                // below instead of twice.
                _source = SelectionSource.Selection;
                Raise(StringPool.GetString42());
                Raise(StringPool.GetString43());
                Raise(StringPool.GetString44());
                Raise(StringPool.GetString45());
                Raise(StringPool.GetString46());
            }
            Reload();
            // The status mentions the source switch and the pick summary, whichever applies; with
            // neither, Reload status stays.
            string detail = TextJoiner.Join(switched ? StringPool.GetString87() : null, picked.Changed ? StringPool.GetString88() + picked.Summary + StringPool.GetString30() : null);
            if (detail != null) StatusText = detail;
        }

        private void ShowReference()
        {
            // Pruning first means a deleted reference is skipped and the next held element becomes
            // the reference.
            PruneTargets();
            if (Targets.Count == 0) return;
            // Selects and zooms to the reference; exceptions from the UI calls are ignored.
            try { ElementId picked = Targets[0].Id; _uidoc.Selection.SetElementIds(new List<ElementId> { picked }); _uidoc.ShowElements(picked); }
            catch { }
        }

        // --- Refreshing model ---

        public WatchKind WatchMode { get { return WatchKind.Relation; } }

        /// <summary>
        /// Edits made by this panel itself are not reported back through ModelChanged.
        /// </summary>
        public bool WatchOwnEdits { get { return false; } }

        /// <summary>
        /// Decides whether a change set matters to the held targets; the rules differ per source,
        /// as below.
        /// </summary>
        public bool IsAffectedBy(IChangeSet change)
        {
            if (change == null) return false;
            if (change.Whole) return true;

            // Held ids are copied into a list for the membership test below.
            List<ElementId> ids = _held.Ids.ToList();
            if (_source == SelectionSource.CategoryInModel)
                return CategoryTouched(change) || change.TouchesAny(ids);
            if (_held.Touched(change, true)) return true;
            // On-view lists react to new elements of the category only until they are marked
            // stale.
            return _source == SelectionSource.CategoryOnView && !_stale && ViewCategoryTouched(change);
        }

        /// <summary>
        /// Refreshes after a relevant model change: category-in-model sources recollect everything,
        /// while other sources update only changed held elements and may be marked stale.
        /// </summary>
        public void ModelChanged(IChangeSet change)
        {
            if (_doc == null || !IsAffectedBy(change)) return;

            _paramNote = null;

            if (_source == SelectionSource.CategoryInModel)
            {
                AdoptTargets(ElementParameterTools.CollectElements(_uidoc, _source, _categoryId));
                // Passing true keeps remembered checks and the parameter choice across the
                // rebuild.
                RefreshLists(true);
                if (Targets.Count == 0) { StatusText = StringPool.GetString50(); return; }
                // A note set by AdoptValueParams during the refresh, such as a vanished parameter,
                // replaces the status line.
                if (_paramNote != null) StatusText = _paramNote;
                return;
            }

            HeldChanges touched = _held.Touched(change);
            if (touched.Any)
            {
                // Deleted and restored targets are recorded so later messages can mention them.
                _gone.NoteGone(string.Empty, touched.Deleted);
                _gone.NoteRestored(touched.Restored);
                OnTargetsChanged();
                RefreshLists(true);
                // The message joins the deleted, restored and parameter notes; only the parts
                // present appear.
                string goneNote = TextJoiner.Join(ChangeMessages.RemovedNote(touched.Deleted.Count, Targets.Count), ChangeMessages.RestoredNote(touched.Restored.Count, Targets.Count), _paramNote);
                if (goneNote != null) StatusText = goneNote;
            }

            // New elements of the category on the view are not added automatically; the list is
            // flagged stale until the user reloads.
            if (_source == SelectionSource.CategoryOnView && !_stale && (change.Whole || ViewCategoryTouched(change)))
            {
                _stale = true;
                // Raises the status name because the StatusText getter now appends the stale hint.
                Raise(StringPool.GetString49());
            }
        }

        /// <summary>
        /// Converts the category id to a BuiltInCategory; Revit built-in category ids equal their
        /// enumeration values, and an invalid or null id gives null.
        /// </summary>
        private BuiltInCategory? CategoryKey()
        {
            return _categoryId == null || _categoryId == ElementId.InvalidElementId ? (BuiltInCategory?)null : (BuiltInCategory)ElementIds.ToLong(_categoryId);
        }

        private bool CategoryTouched(IChangeSet change)
        {
            BuiltInCategory? key = CategoryKey();
            return key != null && change.TouchesCategories(new[] { key.Value });
        }

        /// <summary>
        /// True only when an element of the category was added and is not already held, so edits to
        /// existing members do not count.
        /// </summary>
        private bool ViewCategoryTouched(IChangeSet change)
        {
            BuiltInCategory? key = CategoryKey();
            if (key == null) return false;
            HashSet<long> known = new HashSet<long>(_held.Ids.Select(delegate (ElementId i) { return ElementIds.ToLong(i); }));
            return change.IdsInCategories(new[] { key.Value }).Any(delegate (ElementId id) { return change.IsAdded(id) && !known.Contains(ElementIds.ToLong(id)); });
        }

        public string FindText
        {
            get => _findText;
            set
            {
                // Text inputs coerce null to empty and schedule a debounced preview on real
                // changes.
                if (Set(ref _findText, value ?? string.Empty, StringPool.GetString90())) { RebuildPreview(); }
            }
        }

        public string ReplaceText
        {
            get => _replaceText;
            set
            {
                if (Set(ref _replaceText, value ?? string.Empty, StringPool.GetString91())) { RebuildPreview(); }
            }
        }

        public bool CaseSensitive
        {
            get => _caseSensitive;
            set
            {
                if (Set(ref _caseSensitive, value, StringPool.GetString92())) { RebuildPreview(); }
            }
        }

        public MatchMode Mode
        {
            get => _mode;
            set
            {
                if (Set(ref _mode, value, StringPool.GetString93())) { RebuildPreview(); }
            }
        }

        public string Prefix
        {
            get => _prefix;
            set
            {
                if (Set(ref _prefix, value ?? string.Empty, StringPool.GetString94())) { RebuildPreview(); }
            }
        }

        public string Suffix
        {
            get => _suffix;
            set
            {
                if (Set(ref _suffix, value ?? string.Empty, StringPool.GetString95())) { RebuildPreview(); }
            }
        }

        public string Start
        {
            get => _start;
            set
            {
                // Unlike the text fields, Start, Step and Digits keep null as given; parsing
                // handles it later with defaults.
                if (Set(ref _start, value, StringPool.GetString96())) { RebuildPreview(); }
            }
        }

        public string Step
        {
            get => _step;
            set
            {
                if (Set(ref _step, value, StringPool.GetString97())) { RebuildPreview(); }
            }
        }

        public string Digits
        {
            get => _digits;
            set
            {
                if (Set(ref _digits, value, StringPool.GetString98())) { RebuildPreview(); }
            }
        }

        public ArrangeOrder Order
        {
            get => _order;
            set
            {
                if (!Set(ref _order, value, StringPool.GetString99())) { return; }
                RebuildPreview();
            }
        }

        /// <summary>
        /// Parses an integer with invariant culture and clamps it; for example "12" with range 1..9
        /// gives 9, and "abc" gives the fallback.
        /// </summary>
        private static int Bounded(string text, int fallback, int low, int high)
        {
            return int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? Math.Min(high, Math.Max(low, value)) : fallback;
        }

        /// <summary>
        /// Refreshes inputs that depend on the targets and selected parameter; the numbering cache
        /// is dropped so the next preview rebuilds it.
        /// </summary>
        private void UpdateValues()
        {
            _numbering = null;
            // Deleted elements are removed before reading values, so the replace preview does not
            // reference them.
            if (IsReplace && _selectedParam != null) PruneTargets();
            _currentValues = IsReplace && _selectedParam != null ? ElementParameterTools.CollectTextValues(Targets, _selectedParam.Name) : new List<ChangeRow>();
        }

        /// <summary>
        /// Drops held elements that no longer exist; the ids are taken before pruning so the
        /// removed ones can be recorded.
        /// </summary>
        private void PruneTargets()
        {
            List<long> all = _held.Ids.Select(delegate (ElementId i) { return ElementIds.ToLong(i); }).ToList();
            int removed = _held.Prune();
            // When nothing was removed, state and status stay as they were.
            if (removed == 0) return;
            HashSet<long> left = new HashSet<long>(_held.Ids.Select(delegate (ElementId i) { return ElementIds.ToLong(i); }));
            _gone.NoteGone(string.Empty, all.Where(delegate (long id) { return !left.Contains(id); }));
            OnTargetsChanged();
            // The status line reports how many were removed and how many remain.
            StatusText = ChangeMessages.RemovedNote(removed, Targets.Count);
        }

        /// <summary>
        /// Schedules a preview rebuild; restarting the timer on every call means the rebuild runs
        /// 250 ms after the last edit.
        /// </summary>
        private void RebuildPreview()
        {
            if (!NeedsParam && !IsCopy) { return; }

            // The timer does not exist yet while the constructor is still building Presets, so a
            // call at that point runs the preview at once.
            if (_previewTimer == null) { RunPreview(); return; }
            _previewTimer.Stop();
            _previewTimer.Start();
        }

        /// <summary>
        /// Explains the state of the preview: no parameter, empty find text in replace mode, no
        /// changes, or changes out of the target count.
        /// </summary>
        public string PreviewText
        {
            get
            {
                if (_selectedParam == null) return StringPool.GetString102();
                if (IsReplace && string.IsNullOrEmpty(_findText)) return StringPool.GetString103();
                if (Preview.Count == 0) return StringPool.GetString104();
                return StringPool.GetString105() + Preview.Count + StringPool.GetString106() + Targets.Count;
            }
        }

        /// <summary>
        /// Recomputes the preview rows for replace or numbering from current settings and sets
        /// warnings; both Apply and RefreshLists call it synchronously.
        /// </summary>
        private void EditPreview()
        {
            // An earlier preview error is cleared first, so a fixed input removes the message.
            if (_statusIsPreviewError) { StatusText = string.Empty; _statusIsPreviewError = false; }
            if (_selectedParam == null) { AdoptRows(new List<ChangeRow>()); UpdateCommands(); return; }

            List<ChangeRow> rows;
            if (IsReplace)
            {
                string error;
                // The replace runs over cached values; an error, such as a bad pattern, empties
                // the preview and shows the error.
                rows = ElementParameterTools.ReplaceText(_currentValues, _findText, _replaceText, _caseSensitive, _mode, out error);
                if (error != null)
                {
                    AdoptRows(new List<ChangeRow>());
                    StatusText = error;
                    _statusIsPreviewError = true;
                    UpdateCommands();
                    return;
                }
            }
            else
            {
                PruneTargets();
                // The bands are rebuilt only when missing or built for another parameter;
                // otherwise typing in settings reuses them.
                if (_numbering == null || !string.Equals(_numbering.Param, _selectedParam.Name, StringComparison.Ordinal))
                    _numbering = ElementParameterTools.BuildElevationBands(Targets, _selectedParam.Name);
                // Digits default to 1 and are clamped to 1..9; the decimal separator is taken from
                // the step and start text.
                rows = ElementParameterTools.NumberRows(_numbering, _prefix, _suffix, StartNumber, StepNumber, Bounded(_digits, 1, 1, 9), _order, DecimalFormat.DetectDecimalSeparator(_step, _start));
            }

            AdoptRows(rows);
            // The range check applies only to numbering and considers whether any target is an
            // integer parameter.
            _blocked = IsReplace ? null : DecimalFormat.RangeWarning(rows.Any(delegate (ChangeRow r) { return r.IntegerTarget; }), StartNumber, StepNumber);
            if (_blocked != null)
            {
                StatusText = _blocked;
                _statusIsPreviewError = true;
            }
            else if (!IsReplace && rows.Any(delegate (ChangeRow r) { return r.IntegerTarget || r.RealTarget; }) &&
                     (_prefix.Length > 0 || _suffix.Length > 0 || Bounded(_digits, 1, 1, 9) > 1))
            {
                StatusText = rows.Any(delegate (ChangeRow r) { return r.IntegerTarget; }) ? StringPool.GetString108() : StringPool.GetString107();
                _statusIsPreviewError = true;
            }
            UpdateCommands();
        }

        /// <summary>
        /// Unparsable start text gives 1; the value is clamped to -100000..100000, and Step uses 1
        /// and ±1000 the same way.
        /// </summary>
        private decimal StartNumber => DecimalFormat.ParseClamped(_start, decimal.One, new decimal(-100000), new decimal(100000));
        private decimal StepNumber => DecimalFormat.ParseClamped(_step, decimal.One, new decimal(-1000), new decimal(1000));

        private void AdoptRows(List<ChangeRow> fresh)
        {
            // Keyed by element id alone, so the preview holds one row per element and existing
            // rows are updated in place.
            List<ChangeRow> consensus = Collections.Reconcile(Preview, fresh, delegate (ChangeRow r) { return ElementIds.ToLong(r.Id); }, delegate (ChangeRow r) { return ElementIds.ToLong(r.Id); }, delegate (ChangeRow r) { return r; }, delegate (ChangeRow r, ChangeRow n) { r.CopyFrom(n); });
            Collections.Adopt(Preview, consensus);
        }

        /// <summary>
        /// Raises the preview-state notifications and asks WPF to requery command availability.
        /// </summary>
        private void UpdateCommands()
        {
            Raise(StringPool.GetString109());
            Raise(StringPool.GetString110());
            CommandManager.InvalidateRequerySuggested();
        }

        public bool HasPreview => Preview.Count > 0;

        /// <summary>
        /// Needs at least one change and a selected parameter; in numbering mode a range warning
        /// also blocks it.
        /// </summary>
        public bool CanApply => Preview.Count > 0 && _selectedParam != null && (!IsNumbering || _blocked == null);

        private void Apply()
        {
            // Stops the pending debounced run and rebuilds now, so the write uses the latest
            // input.
            _previewTimer.Stop();
            EditPreview();
            // An empty preview only updates the status, keeping an existing preview error in
            // place.
            if (_selectedParam == null || Preview.Count == 0) { if (!_statusIsPreviewError) StatusText = _gone.Merge(PreviewText); return; }
            if (IsNumbering && _blocked != null) return;

            // Targets deleted since the preview are removed, and their rows are filtered out
            // before writing.
            PruneTargets();
            HashSet<long> live = new HashSet<long>(_held.Ids.Select(delegate (ElementId i) { return ElementIds.ToLong(i); }));
            List<ChangeRow> rows = Preview.Where(delegate (ChangeRow r) { return live.Contains(ElementIds.ToLong(r.Id)); }).ToList();

            ChangeCounts result = ElementParameterTools.ApplyChanges(_doc, rows, _selectedParam.Name);
            // The success text is merged with notes about removed targets and adds busy and repeat
            // counts when nonzero.
            ReportResult(result, _gone.Merge(StringPool.GetString111() + result.Changed + Busy(result) + Repeat(result)));
            UpdateValues();
            // Values are reread and the preview rebuilt, so it shows only changes still pending
            // after the write.
            EditPreview();
        }

        /// <summary>
        /// At least two targets are needed: the reference and one receiver.
        /// </summary>
        public bool CanCopy => Targets.Count > 1 && ParamChecks.Any(delegate (ParamCheck c) { return c.IsChecked; });

        private void CopyValues()
        {
            PruneTargets();
            if (Targets.Count < 2) { StatusText = _gone.Merge(StringPool.GetString112()); return; }

            // A snapshot of the targets is taken so the confirmation and the copy use the same
            // list.
            List<Element> targets = Targets.ToList();
            List<string> checks = ParamChecks.Where(delegate (ParamCheck c) { return c.IsChecked; }).Select(delegate (ParamCheck c) { return c.Option.Name; }).ToList();

            string note = _gone.Merge();
            // The confirmation reports the checked count and targets.Count - 1 receivers, since
            // the first element is the source.
            if (!TelretiaDialog.Confirm(OwnerWindow, (note != null ? note + StringPool.GetString113() : string.Empty) + CountFormatter.DescribeCounts(checks.Count, targets.Count - 1) + StringPool.GetString114() + ElementParameterTools.GetUniqueLabel(targets[0]) + StringPool.GetString115(), StringPool.GetString86())) return;

            ChangeCounts result = ElementParameterTools.CopyParameters(_doc, targets[0], targets, checks);
            // The number of values already equal is appended only when nonzero.
            ReportResult(result, StringPool.GetString116() + result.Changed + (result.Same > 0 ? StringPool.GetString117() + result.Same : string.Empty) + Busy(result));
            // The plan is rebuilt so the preview reflects the values just written.
            RefreshCopyPreview();
        }

        private void SetAllChecks(bool on)
        {
            // Setting each check raises its Toggled handler; ChecksChanged is also called once at
            // the end.
            foreach (ParamCheck c in ParamChecks) c.IsChecked = on;
            ChecksChanged();
        }

        private static string Busy(ChangeCounts r)
        {
            return r.Busy > 0 ? StringPool.GetString118() + r.Busy : string.Empty;
        }

        private string Repeat(ChangeCounts r)
        {
            // Uses the selected parameter name, so it is meant for Apply, where a parameter is
            // always selected.
            return r.Repeats > 0 ? StringPool.GetString119() + _selectedParam.Name + StringPool.GetString120() + r.Repeats : string.Empty;
        }

        /// <summary>
        /// Without failures the result goes to status and a toast; with failures the dialog lists
        /// at most 10, for example 14 failures shows 10 plus the remaining 4.
        /// </summary>
        private void ReportResult(ChangeCounts result, string okText)
        {
            if (result.Failures.Count == 0)
            {
                StatusText = okText;
                Toast(okText);
                return;
            }
            string text = okText + StringPool.GetString121() + result.Failures.Count + StringPool.GetString122() + string.Join(StringPool.GetString113(), result.Failures.Take(10));
            if (result.Failures.Count > 10) text += StringPool.GetString123() + (result.Failures.Count - 10);
            // The status line keeps only the failure count; details are in the dialog.
            StatusText = okText + StringPool.GetString124() + result.Failures.Count;
            TelretiaDialog.Message(OwnerWindow, text, StringPool.GetString86());
        }

        // --- Статус и тост ---

        public string StatusText
        {
            get
            {
                // When stale, the refresh hint is appended with a separator chosen by how the kept
                // text ends; empty text shows the hint alone.
                if (!_stale) return _statusText;
                string kept = (_statusText ?? string.Empty).Trim();
                if (kept.Length == 0) return StringPool.GetString125();
                return kept + (kept.EndsWith(StringPool.GetString30()) ? StringPool.GetString127() : StringPool.GetString126()) + StringPool.GetString125();
            }
            // The private setter raises the name that Reload and ModelChanged also raise to
            // refresh the status.
            private set { Set(ref _statusText, value, StringPool.GetString49()); }
        }

        public string ToastMessage { get => _toastMessage; private set { Set(ref _toastMessage, value, StringPool.GetString128()); } }

        public bool ToastVisible { get => _toastVisible; private set { Set(ref _toastVisible, value, StringPool.GetString129()); } }

        /// <summary>
        /// Restarting the timer extends the display for each new message.
        /// </summary>
        private void Toast(string text)
        {
            ToastMessage = text;
            ToastVisible = true;
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        /// <summary>
        /// Stops both timers so neither fires after the panel is gone.
        /// </summary>
        public void StopTimers()
        {
            _toastTimer.Stop();
            _previewTimer.Stop();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Raise(string p)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
        }

        /// <summary>
        /// Writes the field and notifies only when the value differs; the return value tells
        /// callers whether to run follow-up work.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            Raise(name);
            return true;
        }

        // --- команды ---

        private void OnReload(object _) => Reload();
        private void OnApply(object _) => Apply();
        private bool CanApplyX(object _) => CanApply;
        private void OnCopy(object _) => CopyValues();
        private bool CanCopyX(object _) => CanCopy;
        private void OnShowReference(object _) => ShowReference();
        private bool CanShowReference(object _) => HasReference;
        private void OnAddSelection(object _) => AddSelection();
        /// <summary>
        /// Checks all rows only when the argument text equals the marked value; any other or null
        /// argument unchecks them.
        /// </summary>
        private void OnCheckAll(object _) => SetAllChecks(_ != null && _.ToString() == StringPool.GetString13());
        private void OnCopyTotal(object _) => CopySum(_ as ElementParameterTools.ParameterSummaryRow);

        /// <summary>
        /// Used as a one-shot: stopping the timer ensures a rebuild runs only once per burst of
        /// edits.
        /// </summary>
        private void OnEditPreview(object _, EventArgs __)
        {
            if (_ is DispatcherTimer timer) timer.Stop();
            RunPreview();
        }

        private void OnHideToast(object _, EventArgs __)
        {
            if (_ is DispatcherTimer timer) timer.Stop();
            ToastVisible = false;
        }

        /// <summary>
        /// These handlers take a UIApplication but ignore it and forward to the matching refresh
        /// methods.
        /// </summary>
        private void OnReloadRequest(UIApplication _) => Reload();
        private void OnSum(UIApplication _) => RefreshSumRows();
        /// <summary>
        /// Rereads the current values, then schedules a debounced preview.
        /// </summary>
        private void OnSync(UIApplication _)
        {
            UpdateValues();
            RebuildPreview();
        }
        private void OnCopyPreviewRequest(UIApplication _) => RefreshCopyPreview();
        private void OnPrefix(UIApplication _) => EditPreview();
    }
}
