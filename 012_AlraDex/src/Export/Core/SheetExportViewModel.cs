/*
 * A WPF view model for exporting Revit sheets. It loads the document's sheets into an observable
 * collection behind a filtered view, and tracks each sheet's selection, detected format and paper.
 * Export options are bound properties that write straight into one shared ExportSettings object
 * and raise change notifications. Model edits arrive through ModelChanged, which re-indexes title
 * blocks, reconciles the sheet rows in SyncSheets and reports lost, restored or new sheets on a
 * status line that hides itself. Profiles and imported settings go through ApplySettings, which
 * copies the settings, reloads title blocks, resets papers and then restores the saved per-sheet
 * session.
 */
using System.Linq;
using StringResources;

namespace Export.Core {
    public partial class SheetExportViewModel : System.ComponentModel.INotifyPropertyChanged, AlraDex.Core.Watch.IWatchesModel
    {
        private readonly Autodesk.Revit.DB.Document _doc;
        private readonly string _docTitle;
        /// <summary>
        /// Title block elements keyed by their owner view, as grouped by
        /// SheetFormatHelper.GroupByOwnerView. The whole dictionary is replaced on every reload, so
        /// code must read it through this field and never keep an older reference.
        /// </summary>
        private System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, System.Collections.Generic.List<Autodesk.Revit.DB.Element>> _titleBlocks;
        /// <summary>
        /// Reverse index from a title block id to the sheet that owns it, built by
        /// IndexBlockSheets. It must be rebuilt every time _titleBlocks is replaced, and every
        /// reload path here does both in sequence so the two never disagree.
        /// </summary>
        private System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, Autodesk.Revit.DB.ElementId> _blockSheets;
        /// <summary>
        /// When this is null, OnExclusionsChanged and RefreshSheetFormat skip paper matching and
        /// leave SelectedPaperName and NeedsManual as detection left them.
        /// </summary>
        private PaperSizeResolver _resolver;
        private string _selectedPrinter;
        /// <summary>
        /// While set, SelectedDwgSetup drops null writes and does not treat a changed name as a
        /// user choice, so its choice state and notices are left alone.
        /// </summary>
        private bool _syncingDwg;
        /// <summary>
        /// Stays null until the constructor builds it. RecountSelection and the PreviewSheet setter
        /// skip the name preview while it is null, so the early recount during construction only
        /// updates the count.
        /// </summary>
        private ParameterCatalog _maskCatalog;
        private LabeledValue<string> _selectedField;
        private string _namePreview;
        private string _namePreviewAll;
        public const string BwExceptionsPrinterHint = "Цветные исключения работают только при методе «Нативный экспорт». Через принтер лист печатается целиком в выбранном цвете.";
        private SheetItem _previewSheet;
        /// <summary>
        /// Fallback preview size used when there is no preview sheet or its size is not a positive
        /// number. Together with the height below it describes a landscape sheet.
        /// </summary>
        private const double DefaultPreviewWidthMm = 420;
        private const double DefaultPreviewHeightMm = 297;
        private const string NoProfile = "";
        private string _selectedProfile;
        /// <summary>
        /// Set during bulk selection changes so that OnSheetPropertyChanged does not recount on
        /// every sheet. The bulk caller recounts once after clearing the flag.
        /// </summary>
        private bool _suppressRecompute;
        /// <summary>
        /// Bumped whenever grouping or selection may have changed. The number itself means nothing:
        /// only its change notification matters to bindings.
        /// </summary>
        private int _groupTick;
        private int _selectedCount;
        private bool _exportSucceeded;
        private string _status;
        private bool _statusVisible;
        private System.Windows.Threading.DispatcherTimer _statusTimer;
        private string _toastMessage;
        private bool _toastVisible;
        private System.Windows.Threading.DispatcherTimer _toastTimer;
        private bool _isRunning;
        /// <summary>
        /// Set by Stop2. Only the first stop request while running writes the stop status; later
        /// ones just show the toast again.
        /// </summary>
        private bool _cancelRequested;
        /// <summary>
        /// Sheet rows keyed by sheet key. DetachSheet adds to it, and SyncSheets hands it to
        /// CollectionSynchronizer.A together with the rows.
        /// </summary>
        private readonly global::Export.Pdf.f<System.Int64, SheetItem> _removed = new global::Export.Pdf.f<System.Int64, SheetItem>();
        /// <summary>
        /// Holds the preview sheet choice. PreviewSheet only accepts sheets it reports as
        /// contained, and OnViewChanged ignores view changes while its Active flag is set.
        /// </summary>
        private readonly SheetSelection _sheetSync = new SheetSelection();
        /// <summary>
        /// Lookup of sheet keys to labels. SyncSheets records lost selected sheets in it and
        /// filters restored and created rows through it before building the notice text.
        /// </summary>
        private readonly LookupTable<System.Int64> _told = SheetNameSummary.CreateLookup();
        private string _searchText = string.Empty;
        private System.Collections.Generic.IReadOnlyList<string> _availablePaperNames = new System.Collections.Generic.List<string>();
        public System.Collections.ObjectModel.ObservableCollection<LabeledValue<string>> DwgSetups { get; } = new System.Collections.ObjectModel.ObservableCollection<LabeledValue<string>>();
        private readonly DwgChoiceState<System.Int64> _dwgChoice = new DwgChoiceState<System.Int64>();
        /// <summary>
        /// Ids of the document's DWG export setups, filled by IndexDwgSetups. ModelChanged checks
        /// them to see whether a change touched a known setup.
        /// </summary>
        private System.Collections.Generic.List<Autodesk.Revit.DB.ElementId> _dwgSetupIds = new System.Collections.Generic.List<Autodesk.Revit.DB.ElementId>();
        private System.Collections.Generic.Dictionary<System.Int64, string> _dwgSetupNames = new System.Collections.Generic.Dictionary<System.Int64, string>();
        public System.Collections.Generic.List<string> DwgVersions { get; } = ExportOptionLists.E();
        public System.Collections.ObjectModel.ObservableCollection<LabeledValue<string>> FieldOptions { get; } = new System.Collections.ObjectModel.ObservableCollection<LabeledValue<string>>();
        public System.Collections.Generic.List<LabeledValue<string>> DateFormatOptions { get; } = ExportOptionLists.d();
        private string _profileName = string.Empty;
        private readonly System.Collections.Generic.Dictionary<string, global::Export.Pdf.S> _queued = new System.Collections.Generic.Dictionary<string, global::Export.Pdf.S>();

        /// <summary>
        /// Setup order matters. Sheets and formats are loaded before Settings exists, handlers are
        /// attached before any selection is applied, and the parameter catalog is built only after
        /// the preselection and preview are set.
        /// </summary>
        public SheetExportViewModel(Autodesk.Revit.DB.Document doc, System.Collections.Generic.IEnumerable<System.Int64> preselectedIds = null)
        {
            _doc = doc;
            _docTitle = GetTitle(doc);
            Sheets = new System.Collections.ObjectModel.ObservableCollection<SheetItem>(SheetCollector.GetSheets(doc));
            _titleBlocks = SheetFormatHelper.GroupByOwnerView(doc);
            _blockSheets = IndexBlockSheets(_titleBlocks);
            foreach (SheetItem sheet in Sheets)
            {
                // Exclusions are passed as null because Settings, which holds
                // TitleBlockExclusions, has not been created yet. ReloadTitleBlocks later
                // re-detects with the real exclusion list.
                SheetFormatHelper.DetectSheetFormat(sheet, _titleBlocks, null, 5);
            }
            foreach (SheetItem sheet in Sheets)
            {
                // Each row's handler lets a selection toggled on one row update the count,
                // GroupTick and the command states.
                sheet.PropertyChanged += OnSheetPropertyChanged;
            }
            Sheets.CollectionChanged += OnSheetsChanged;
            SheetsView = System.Windows.Data.CollectionViewSource.GetDefaultView(Sheets);
            // The default view of Sheets is filtered by MatchesSearch, so SearchText changes only
            // need SheetsView.Refresh.
            ViewFilters.ApplyViewFilter(SheetsView, MatchesSearch);
            // View changes bump GroupTick unless _sheetSync is in the middle of reordering rows
            // (see OnViewChanged).
            SheetsView.CollectionChanged += OnViewChanged;
            Printers = new System.Collections.ObjectModel.ObservableCollection<string>(PrinterLookup.GetInstalledPrinters());
            _selectedPrinter = PrinterLookup.FindDefaultPrinter();
            Settings = new AlraDex.SheetExport.Models.ExportSettings
            {
                OutputFolder = DefaultOutputFolder(),
                PrinterName = _selectedPrinter,
            };
            Settings.OpenFolder = OpenFolderSettings.LoadOpenFolderMode();
            Profiles = new System.Collections.ObjectModel.ObservableCollection<string>();
            LoadProfiles();

            LoadOptions();
            // f runs only when the settings method is Printer. Other methods leave each sheet's
            // paper names as they are.
            if (Settings.Method == AlraDex.SheetExport.Models.ExportMethod.Printer)
            {
                f();
            }
            ExportCommand = new global::Export.Core.ExportCommand(OnExport, CanExport);
            ImportSettingsCommand = new global::Export.Core.ExportCommand(OnImportSettings, CanImport);
            SelectAllCommand = new AlraDex.Core.Views.UiCommand(OnSelectAll, CanSelectAll);
            SelectNoneCommand = new AlraDex.Core.Views.UiCommand(OnSelectNone, CanSelectNone);
            BrowseCommand = new AlraDex.Core.Views.UiCommand(OnBrowse, CanBrowse);
            ExportSettingsCommand = new AlraDex.Core.Views.UiCommand(OnExportSettings, CanExportSettings);
            SaveProfileCommand = new AlraDex.Core.Views.UiCommand(OnSaveProfile, CanSaveProfile);
            DeleteProfileCommand = new AlraDex.Core.Views.UiCommand(OnDeleteProfile, CanDeleteProfile);
            ClearFilterCommand = new AlraDex.Core.Views.UiCommand(OnClearFilter, null);
            AddPaperFormsCommand = new AlraDex.Core.Views.UiCommand(OnAddPaperForms, CanAddPaperForms);
            StopCommand = new AlraDex.Core.Views.UiCommand(OnStop, CanStop);
            // Runs before _maskCatalog exists, so only SelectedCount is set here and no file name
            // preview is built yet.
            RecountSelection();
            var preselected = SelectPreselected(preselectedIds);
            // The PreviewSheet setter ignores sheets that _sheetSync does not contain. Without a
            // preselection, the first sheet in collection order is offered.
            PreviewSheet = preselected ?? Sheets.FirstOrDefault();
            // The catalog is built from every sheet and the current title block map.
            // RebuildFieldOptions and the name preview depend on it.
            _maskCatalog = SheetTokenResolver.BuildParameterCatalog(doc, Sheets.Select(x => x.Sheet), _titleBlocks);
            RebuildFieldOptions();
            b();
        }
        /// <summary>
        /// Selects every sheet whose Key is in ids and returns the first match in Sheets order. It
        /// returns null, with nothing selected, for null input, an empty set or no match. Duplicate
        /// ids fold into the set: ids {7, 7, 9} where only sheet 9 exists selects and returns sheet
        /// 9.
        /// </summary>
        private SheetItem SelectPreselected(System.Collections.Generic.IEnumerable<System.Int64> ids)
        {
            
            if (ids == null)
            {
                return null;
            }
            var @set = new System.Collections.Generic.HashSet<System.Int64>(ids);
            if (@set.Count == 0)
            {
                return null;
            }
            var matches = Sheets.Where(x => @set.Contains(x.Key)).ToList();
            if (matches.Count == 0)
            {
                return null;
            }
            // A single bulk ApplySelection gives one recount instead of one per matched sheet.
            ApplySelection(matches, true);
            return matches[0];
        }
        public System.Collections.ObjectModel.ObservableCollection<SheetItem> Sheets { get; }
        public System.ComponentModel.ICollectionView SheetsView { get; }
        public System.Collections.ObjectModel.ObservableCollection<string> Printers { get; }
        public System.Collections.ObjectModel.ObservableCollection<string> Profiles { get; }
        public AlraDex.SheetExport.Models.ExportSettings Settings { get; }
        public System.Windows.Window OwnerWindow { get; set; }
        public string SearchText
        {
            get
            {
                return _searchText;
            }
            set
            {
                // The refresh and the second notification run only when the text really changed,
                // because SetField returns false for an equal value.
                if (SetField(ref _searchText, value, StringPool.GetString37()))
                {
                    SheetsView.Refresh();
                    Notify(StringPool.GetString38());
                }
            }
        }
        /// <summary>
        /// Filter predicate for SheetsView. A blank or whitespace search lets every item through.
        /// Otherwise the trimmed text must occur, ignoring case, in the sheet number or the sheet
        /// name, so " a1 " matches number "A101". An item that is not a SheetItem is hidden.
        /// </summary>
        private bool MatchesSearch(object item)
        {
            if (string.IsNullOrWhiteSpace(_searchText))
            {
                return true;
            }
            if (!(item is SheetItem sheet))
            {
                return false;
            }
            var text = _searchText.Trim();
            return (sheet.SheetNumber != null && sheet.SheetNumber.IndexOf(text, System.StringComparison.OrdinalIgnoreCase) >= 0) || (sheet.SheetName != null && sheet.SheetName.IndexOf(text, System.StringComparison.OrdinalIgnoreCase) >= 0);
        }
        public System.Collections.Generic.List<LabeledValue<AlraDex.SheetExport.Models.ExportMethod>> MethodOptions { get; private set; }
        public AlraDex.SheetExport.Models.ExportMethod SelectedMethod
        {
            get
            {
                return Settings.Method;
            }
            // There is no equality guard, so setting the same method again still notifies and
            // again either schedules the paper refresh or clears papers.
            set
            {
                Settings.Method = value;
                Notify(StringPool.GetString39());
                Notify(StringPool.GetString40());
                NotifyColorState();
                if (value == AlraDex.SheetExport.Models.ExportMethod.Printer)
                {
                    // RefreshPapersIfPrinter is handed to A under a pooled key. It rechecks the
                    // method itself when it runs.
                    A(StringPool.GetString41(), RefreshPapersIfPrinter);
                }
                else
                {
                    // Leaving printer mode wipes every sheet's SelectedPaperName and the list of
                    // paper names.
                    ClearPapers();
                }
            }
        }
        public bool IsPrinterMethod
        {
            get
            {
                return Settings.Method == AlraDex.SheetExport.Models.ExportMethod.Printer;
            }
        }
        public System.Collections.Generic.IReadOnlyList<string> AvailablePaperNames
        {
            get
            {
                return _availablePaperNames;
            }
            set
            {
                SetField(ref _availablePaperNames, value, StringPool.GetString42());
            }
        }
        public string SelectedPrinter
        {
            get
            {
                return _selectedPrinter;
            }
            set
            {
                // Setting the same printer again does nothing. A real change is copied into
                // Settings.PrinterName before the paper refresh is handed to A.
                if (!SetField(ref _selectedPrinter, value, StringPool.GetString43()))
                {
                    return;
                }
                Settings.PrinterName = value;
                A(StringPool.GetString41(), RefreshPapersIfPrinter);
            }
        }
        public bool ExportPdf
        {
            get
            {
                return Settings.ExportPdf;
            }
            set
            {
                Settings.ExportPdf = value;
                Notify(StringPool.GetString44());
                Notify(StringPool.GetString45());
                NotifyColorState();
            }
        }
        public bool ExportCombinedPdf
        {
            get
            {
                return Settings.ExportCombinedPdf;
            }
            set
            {
                Settings.ExportCombinedPdf = value;
                Notify(StringPool.GetString46());
                Notify(StringPool.GetString45());
            }
        }
        public bool ExportDwg
        {
            get
            {
                return Settings.ExportDwg;
            }
            set
            {
                Settings.ExportDwg = value;
                Notify(StringPool.GetString47());
                Notify(StringPool.GetString48());
            }
        }
        public bool ExportDxf
        {
            get
            {
                return Settings.ExportDxf;
            }
            set
            {
                Settings.ExportDxf = value;
                Notify(StringPool.GetString49());
                Notify(StringPool.GetString48());
            }
        }
        public bool IsDwgOrDxf
        {
            get
            {
                return Settings.ExportDwg || Settings.ExportDxf;
            }
        }
        public string SelectedDwgSetup
        {
            get
            {
                return Settings.DwgSetupName;
            }
            set
            {
                // A null written while _syncingDwg is set is dropped, so the stored setup name is
                // not lost.
                if (_syncingDwg && value == null)
                {
                    return;
                }
                // Null is stored as an empty string. Outside syncing, null therefore counts as a
                // change only when the current name is not already empty.
                var name = value ?? string.Empty;
                // Only a real user change, meaning not syncing and a name that differs by ordinal
                // comparison, resets _dwgChoice and calls _told.A with the pooled key.
                if (!_syncingDwg && !string.Equals(name, Settings.DwgSetupName, System.StringComparison.Ordinal))
                {
                    _dwgChoice.A();
                    _told.A(StringPool.GetString50());
                }
                Settings.DwgSetupName = name;
                Notify(StringPool.GetString51());
            }
        }
        public string SelectedDwgVersion
        {
            get
            {
                return Settings.DwgVersion;
            }
            set
            {
                Settings.DwgVersion = value;
                Notify(StringPool.GetString52());
            }
        }
        public bool SubfolderByDocument
        {
            get
            {
                return Settings.SubfolderByDocument;
            }
            set
            {
                Settings.SubfolderByDocument = value;
                Notify(StringPool.GetString53());
            }
        }
        public bool SubfolderByDate
        {
            get
            {
                return Settings.SubfolderByDate;
            }
            set
            {
                Settings.SubfolderByDate = value;
                Notify(StringPool.GetString54());
            }
        }
        public bool SubfolderByFormat
        {
            get
            {
                return Settings.SubfolderByFormat;
            }
            set
            {
                Settings.SubfolderByFormat = value;
                Notify(StringPool.GetString55());
            }
        }
        public string OutputFolder
        {
            get
            {
                return Settings.OutputFolder;
            }
            set
            {
                Settings.OutputFolder = value;
                Notify(StringPool.GetString56());
            }
        }
        public string FileNameTemplate
        {
            get
            {
                return Settings.FileNameTemplate;
            }
            set
            {
                Settings.FileNameTemplate = value;
                Notify(StringPool.GetString57());
                OnTemplateChanged();
            }
        }
        /// <summary>
        /// Called after each template change. It refreshes dependent bindings and the preview, then
        /// checks that every sheet has a value for every distinct tag key in the template.
        /// </summary>
        void OnTemplateChanged()
        {
            Notify(StringPool.GetString58());
            Notify(StringPool.GetString59());
            Notify(StringPool.GetString60());
            UpdateNamePreview();
            var keys = TagTemplate.ParseDistinctTags(Settings.FileNameTemplate).Select(token => token.Key).ToList();
            // If any sheet's NameValues lacks one of the template's tag keys, b is handed to A
            // under a pooled key. A template without tags never triggers this.
            if (keys.Count > 0 && Sheets.Any(x => keys.Any(k => !x.NameValues.ContainsKey(k))))
            {
                A(StringPool.GetString61(), b);
            }
        }
        public LabeledValue<string> SelectedField
        {
            get
            {
                return _selectedField;
            }
            set
            {
                SetField(ref _selectedField, value, StringPool.GetString62());
            }
        }
        /// <summary>
        /// Rebuilds the tag list for the template editor: four fixed entries first, then one entry
        /// per catalog name for the sheet, title block and project scopes, in that order. Existing
        /// option objects are reused when value and display both match, so the selected instance
        /// survives the rebuild.
        /// </summary>
        void RebuildFieldOptions()
        {
            var options = new System.Collections.Generic.List<LabeledValue<string>>
            {
                new LabeledValue<string>(StringPool.GetString63(), StringPool.GetString64()),
                new LabeledValue<string>(StringPool.GetString65(), StringPool.GetString66()),
                new LabeledValue<string>(StringPool.GetString67(), StringPool.GetString68()),
                new LabeledValue<string>(StringPool.GetString69(), StringPool.GetString70()),
            };
            foreach (var scope in new[] { ExportScope.Sheet, ExportScope.TitleBlock, ExportScope.Project })
            {
                // A null catalog gives no scoped entries, leaving only the four fixed ones.
                var list = _maskCatalog?.GetNames(scope) ?? new System.Collections.Generic.List<string>();
                foreach (var name in list)
                {
                    options.Add(new LabeledValue<string>(TagTemplate.BuildTag(scope, name), TagTemplate.GetSourcePrefix(scope) + StringPool.GetString71() + name));
                }
            }
            // Lookup by value, ignoring case. When two existing options share a value, the first
            // one wins.
            var existing = new System.Collections.Generic.Dictionary<string, LabeledValue<string>>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var option in FieldOptions)
            {
                if (!existing.ContainsKey(option.Value))
                {
                    existing[option.Value] = option;
                }
            }
            // An existing instance is kept only if its display text also matches; a renamed
            // display gets the new object.
            System.Collections.Generic.List<LabeledValue<string>> merged =
                options.Select(item => existing.TryGetValue(item.Value, out var old) && old.Display == item.Display ? old : item).ToList();
            global::Export.Pdf.CollectionSynchronizer.A(FieldOptions, merged);
            // If the selected option is gone after syncing it is cleared first, then the first
            // option, or null if the list is empty, becomes the selection.
            if (_selectedField != null && !FieldOptions.Contains(_selectedField))
            {
                SelectedField = null;
            }
            if (_selectedField == null)
            {
                SelectedField = FieldOptions.FirstOrDefault();
            }
        }
        /// <summary>
        /// Inserts the selected field's value into the template at position and returns the caret
        /// position that TagTemplate.InsertText reports. With no field selected the template is
        /// untouched and position is returned as given.
        /// </summary>
        public int ApplySequenceField(int position)
        {
            var field = _selectedField?.Value;
            if (string.IsNullOrEmpty(field))
            {
                return position;
            }
            int caret;
            // Assigning through FileNameTemplate, not straight into Settings, makes
            // OnTemplateChanged run and the preview update.
            FileNameTemplate = TagTemplate.InsertText(Settings.FileNameTemplate, field, position, out caret);
            return caret;
        }
        public string SelectedDateFormat
        {
            get
            {
                return Settings.FileNameDateFormat;
            }
            set
            {
                // An empty or null format falls back to a pooled default, so the date token never
                // gets an empty format.
                Settings.FileNameDateFormat = string.IsNullOrEmpty(value) ? StringPool.GetString72() : value;
                Notify(StringPool.GetString73());
                UpdateNamePreview();
            }
        }
        public bool UsesDate
        {
            get
            {
                return TagTemplate.HasTags(Settings.FileNameTemplate);
            }
        }
        public string NamePreview
        {
            get
            {
                return _namePreview;
            }
            private set
            {
                SetField(ref _namePreview, value, StringPool.GetString74());
            }
        }
        public string NamePreviewAll
        {
            get
            {
                return _namePreviewAll;
            }
            private set
            {
                SetField(ref _namePreviewAll, value, StringPool.GetString75());
            }
        }
        /// <summary>
        /// Refreshes the preview texts. Date and title tokens are rewritten on every sheet first,
        /// so the preview reflects the current time and date format.
        /// </summary>
        void UpdateNamePreview()
        {
            SetDateTokens(System.DateTime.Now);
            var problem = FileNameTemplateProblem;
            // When the template has a conflict, both previews show the problem text instead of a
            // name.
            if (problem != null)
            {
                NamePreview = problem;
                NamePreviewAll = problem;
                return;
            }
            // The selected sheets, the preview sheet or else the first sheet, the template and a
            // limit of 30 go to BuildBatchLabel, which also returns the full list through all.
            NamePreview = SheetFileNames.BuildBatchLabel(Sheets.Where(s => s.IsSelected).ToList(),
                _previewSheet ?? Sheets.FirstOrDefault(), Settings.FileNameTemplate, out var all, 30);
            NamePreviewAll = all;
        }
        /// <summary>
        /// Writes the formatted date and the document title, without its extension, under two
        /// pooled keys into each sheet's NameValues. Every sheet gets the same pair.
        /// </summary>
        private void SetDateTokens(System.DateTime now)
        {
            var date = TagTemplate.FormatDate(Settings.FileNameDateFormat, now);
            var title = StripExtension(_docTitle);
            foreach (var sheet in Sheets)
            {
                sheet.NameValues[StringPool.GetString76()] = date;
                sheet.NameValues[StringPool.GetString77()] = title;
            }
        }
        /// <summary>
        /// A null title becomes an empty string. When the title ends with the pooled suffix,
        /// compared ignoring case, its last four characters are cut off; otherwise it is returned
        /// unchanged.
        /// </summary>
        private static string StripExtension(string title)
        {
            var text = title ?? string.Empty;
            if (!text.EndsWith(StringPool.GetString78(), System.StringComparison.OrdinalIgnoreCase))
            {
                return text;
            }
            return text.Substring(0, text.Length - 4);
        }
        /// <summary>
        /// Rebuilds the parameter catalog. If building throws, the old catalog stays and the field
        /// list and notifications are skipped.
        /// </summary>
        void RefreshCatalog()
        {
            try
            {
                _maskCatalog = SheetTokenResolver.BuildParameterCatalog(_doc, Sheets.Select(x => x.Sheet), _titleBlocks);
            }
            catch
            {
                return;
            }
            RebuildFieldOptions();
            Notify(StringPool.GetString58());
            Notify(StringPool.GetString59());
        }
        /// <summary>
        /// Computed on each read from the current template and catalog. Null means no conflict,
        /// which is what HasTemplateProblem and UpdateNamePreview test.
        /// </summary>
        public string FileNameTemplateProblem
        {
            get
            {
                return SheetFileNames.DescribeConflicts(Settings.FileNameTemplate, _maskCatalog);
            }
        }
        public bool HasTemplateProblem
        {
            get
            {
                return FileNameTemplateProblem != null;
            }
        }
        public System.Collections.Generic.List<LabeledValue<AlraDex.SheetExport.Models.ColorMode>> ColorOptions { get; private set; }
        public AlraDex.SheetExport.Models.ColorMode SelectedColor
        {
            get
            {
                return Settings.Color;
            }
            set
            {
                Settings.Color = value;
                Notify(StringPool.GetString80());
                Notify(StringPool.GetString81());
                NotifyColorState();
            }
        }
        public bool SheetColorApplies
        {
            get
            {
                return Settings.SheetColorApplies;
            }
        }
        /// <summary>
        /// If sheet color does not apply, one of two pooled hints is returned depending on
        /// ExportPdf; otherwise a third pooled hint.
        /// </summary>
        public string SheetColorHint
        {
            get
            {
                if (!SheetColorApplies)
                {
                    return Settings.ExportPdf ? StringPool.GetString82() : StringPool.GetString83();
                }
                return StringPool.GetString84();
            }
        }
        public bool BwExceptionsSupported
        {
            get
            {
                return Settings.BwExceptionsSupported;
            }
        }
        public string BwExceptionsHint
        {
            get
            {
                if (!BwExceptionsSupported)
                {
                    return StringPool.GetString85();
                }
                return null;
            }
        }
        /// <summary>
        /// Sends four pooled property names. The setters for method, ExportPdf, color and
        /// BwColorExceptions all call it, since those inputs decide the color flags and hints.
        /// </summary>
        void NotifyColorState()
        {
            Notify(StringPool.GetString86());
            Notify(StringPool.GetString87());
            Notify(StringPool.GetString88());
            Notify(StringPool.GetString89());
        }
        public System.Collections.Generic.List<LabeledValue<AlraDex.SheetExport.Models.ColorMode?>> ColorOverrideOptions { get; private set; }
        public System.Collections.Generic.List<LabeledValue<AlraDex.SheetExport.Models.RasterQuality>> RasterOptions { get; private set; }
        public AlraDex.SheetExport.Models.RasterQuality SelectedRaster
        {
            get
            {
                return Settings.Raster;
            }
            set
            {
                Settings.Raster = value;
                Notify(StringPool.GetString90());
            }
        }
        public System.Collections.Generic.List<LabeledValue<AlraDex.SheetExport.Models.GraphicsProcessing>> GraphicsOptions { get; private set; }
        public AlraDex.SheetExport.Models.GraphicsProcessing SelectedGraphics
        {
            get
            {
                return Settings.Graphics;
            }
            set
            {
                Settings.Graphics = value;
                Notify(StringPool.GetString91());
            }
        }
        public System.Collections.Generic.List<LabeledValue<AlraDex.SheetExport.Models.FitMode>> FitOptions { get; private set; }
        public AlraDex.SheetExport.Models.FitMode SelectedFit
        {
            get
            {
                return Settings.Fit;
            }
            set
            {
                Settings.Fit = value;
                Notify(StringPool.GetString92());
                Notify(StringPool.GetString93());
                Notify(StringPool.GetString94());
                Notify(StringPool.GetString95());
            }
        }
        public bool IsZoom
        {
            get
            {
                return Settings.Fit == AlraDex.SheetExport.Models.FitMode.Zoom;
            }
        }
        public bool IsFitToPage
        {
            get
            {
                return Settings.Fit == AlraDex.SheetExport.Models.FitMode.FitToPage;
            }
        }
        public int ZoomPercent
        {
            get
            {
                return Settings.ZoomPercent;
            }
            set
            {
                Settings.ZoomPercent = value;
                Notify(StringPool.GetString96());
                Notify(StringPool.GetString95());
            }
        }
        /// <summary>
        /// Text binding for the zoom. Input that is not an integer is ignored, yet the
        /// notifications still run, so the box shows the stored value again.
        /// </summary>
        public string ZoomPercentText
        {
            get
            {
                return Settings.ZoomPercent.ToString();
            }
            set
            {
                if (int.TryParse(value, out var percent))
                {
                    // Clamped to 1..1000: "1500" stores 1000 and "0" stores 1.
                    Settings.ZoomPercent = System.Math.Min(1000, System.Math.Max(1, percent));
                }
                Notify(StringPool.GetString97());
                Notify(StringPool.GetString96());
                Notify(StringPool.GetString95());
            }
        }
        public System.Collections.Generic.List<LabeledValue<AlraDex.SheetExport.Models.Placement>> PlacementOptions { get; private set; }
        public AlraDex.SheetExport.Models.Placement SelectedPlacement
        {
            get
            {
                return Settings.Placement;
            }
            set
            {
                Settings.Placement = value;
                Notify(StringPool.GetString98());
            }
        }
        public SheetItem PreviewSheet
        {
            get
            {
                // The getter asks _sheetSync rather than returning _previewSheet, so the exposed
                // sheet can differ from the stored field.
                return _sheetSync.GetSheet(_previewSheet);
            }
            set
            {
                // A sheet that _sheetSync does not contain, null included if it does not hold
                // null, is ignored without notification.
                if (!_sheetSync.ContainsSheet(value))
                {
                    return;
                }
                if (!SetField(ref _previewSheet, value, StringPool.GetString99()))
                {
                    return;
                }
                _sheetSync.ChooseSheet(value);
                Notify(StringPool.GetString100());
                Notify(StringPool.GetString101());
                Notify(StringPool.GetString95());
                // The name preview is refreshed here only when nothing is selected and the catalog
                // exists. With a selection, the preview is driven by selection changes instead.
                if (!HasSelection && _maskCatalog != null)
                {
                    UpdateNamePreview();
                }
            }
        }
        public double PreviewWidthMm
        {
            get
            {
                // Writing the test as not greater than zero also catches NaN, which would fail a
                // plain less-than-or-equal test.
                if (_previewSheet == null || !(_previewSheet.WidthMm > 0))
                {
                    return DefaultPreviewWidthMm;
                }
                return _previewSheet.WidthMm;
            }
        }
        public double PreviewHeightMm
        {
            get
            {
                if (_previewSheet == null || !(_previewSheet.HeightMm > 0))
                {
                    return DefaultPreviewHeightMm;
                }
                return _previewSheet.HeightMm;
            }
        }
        public string PreviewCaption
        {
            get
            {
                // Combines the detected format, or a pooled placeholder when there is no preview
                // sheet, with a separator and the scale. In zoom mode the scale is the pooled
                // prefix, ZoomPercent and the pooled suffix.
                var format = _previewSheet != null ? _previewSheet.DetectedFormat : StringPool.GetString102();
                var scale = IsZoom ? StringPool.GetString104() + Settings.ZoomPercent + StringPool.GetString105() : StringPool.GetString103();
                return format + StringPool.GetString106() + scale;
            }
        }
        public bool HideScopeBoxes
        {
            get
            {
                return Settings.HideScopeBoxes;
            }
            set
            {
                Settings.HideScopeBoxes = value;
                Notify(StringPool.GetString107());
            }
        }
        public bool HideCropBoundaries
        {
            get
            {
                return Settings.HideCropBoundaries;
            }
            set
            {
                Settings.HideCropBoundaries = value;
                Notify(StringPool.GetString108());
            }
        }
        public bool HideRefWorkPlanes
        {
            get
            {
                return Settings.HideRefWorkPlanes;
            }
            set
            {
                Settings.HideRefWorkPlanes = value;
                Notify(StringPool.GetString109());
            }
        }
        public bool HideUnreferencedViewTags
        {
            get
            {
                return Settings.HideUnreferencedViewTags;
            }
            set
            {
                Settings.HideUnreferencedViewTags = value;
                Notify(StringPool.GetString110());
            }
        }
        public int PdfTimeoutMinutes
        {
            get
            {
                return Settings.PdfTimeoutMinutes;
            }
            set
            {
                // TimeBounds.ClampMinutes keeps the value in range for both the numeric and the
                // text setter.
                Settings.PdfTimeoutMinutes = TimeBounds.ClampMinutes(value);
                Notify(StringPool.GetString111());
                Notify(StringPool.GetString112());
            }
        }
        public string PdfTimeoutText
        {
            get
            {
                return Settings.PdfTimeoutMinutes.ToString();
            }
            set
            {
                // Text that does not parse leaves the minutes as they were; the notification still
                // lets the box show the stored value.
                if (int.TryParse(value, out var minutes))
                {
                    Settings.PdfTimeoutMinutes = TimeBounds.ClampMinutes(minutes);
                }
                Notify(StringPool.GetString112());
            }
        }
        public string PdfTimeoutLabel
        {
            get
            {
                return TimeBounds.Label;
            }
        }
        public string TitleBlockExclusions
        {
            get
            {
                return Settings.TitleBlockExclusions;
            }
            set
            {
                // The equality guard matters because a change reloads title blocks and re-detects
                // every sheet.
                if (Settings.TitleBlockExclusions == value)
                {
                    return;
                }
                Settings.TitleBlockExclusions = value;
                Notify(StringPool.GetString113());
                // OnExclusionsChanged is handed to A under a pooled key rather than run inline.
                A(StringPool.GetString114(), OnExclusionsChanged);
            }
        }
        public bool ViewLinksInBlue
        {
            get
            {
                return Settings.ViewLinksInBlue;
            }
            set
            {
                Settings.ViewLinksInBlue = value;
                Notify(StringPool.GetString115());
            }
        }
        public bool MaskCoincidentLines
        {
            get
            {
                return Settings.MaskCoincidentLines;
            }
            set
            {
                Settings.MaskCoincidentLines = value;
                Notify(StringPool.GetString116());
            }
        }
        public bool ReplaceHalftoneWithThinLines
        {
            get
            {
                return Settings.ReplaceHalftoneWithThinLines;
            }
            set
            {
                Settings.ReplaceHalftoneWithThinLines = value;
                Notify(StringPool.GetString117());
            }
        }
        public bool BwColorExceptions
        {
            get
            {
                return Settings.BwColorExceptions;
            }
            set
            {
                Settings.BwColorExceptions = value;
                Notify(StringPool.GetString118());
                NotifyColorState();
            }
        }
        public bool BwKeepRasterColor
        {
            get
            {
                return Settings.BwKeepRasterColor;
            }
            set
            {
                Settings.BwKeepRasterColor = value;
                Notify(StringPool.GetString119());
            }
        }
        public string BwColorExceptionNames
        {
            get
            {
                return Settings.BwColorExceptionNames;
            }
            set
            {
                Settings.BwColorExceptionNames = value;
                Notify(StringPool.GetString120());
            }
        }
        public bool IsBwMode
        {
            get
            {
                // Both black-and-white and grayscale count as a monochrome mode.
                return Settings.Color == AlraDex.SheetExport.Models.ColorMode.BlackWhite || Settings.Color == AlraDex.SheetExport.Models.ColorMode.GrayScale;
            }
        }
        public bool DwgExportViewsAsExternalRefs
        {
            get
            {
                return Settings.DwgExportViewsAsExternalRefs;
            }
            set
            {
                Settings.DwgExportViewsAsExternalRefs = value;
                Notify(StringPool.GetString121());
            }
        }
        public bool DeletePcpFiles
        {
            get
            {
                return Settings.DeletePcpFiles;
            }
            set
            {
                Settings.DeletePcpFiles = value;
                Notify(StringPool.GetString122());
            }
        }
        public bool IsPdfSection
        {
            get
            {
                return Settings.ExportPdf || Settings.ExportCombinedPdf;
            }
        }
        public string SelectedProfile
        {
            get
            {
                return _selectedProfile;
            }
            // SetField makes selecting the same profile again a no-op.
            set
            {
                if (!SetField(ref _selectedProfile, value, StringPool.GetString123()))
                {
                    return;
                }
                // The pooled entry that LoadProfiles always puts first clears ProfileName and goes
                // on to ApplySelectedProfile, which resets to defaults.
                if (value == StringPool.GetString124())
                {
                    ProfileName = string.Empty;
                }
                else if (!string.IsNullOrWhiteSpace(value))
                {
                    ProfileName = value;
                }
                else
                {
                    // A blank value changes nothing else and schedules no apply.
                    return;
                }
                A(StringPool.GetString125(), ApplySelectedProfile);
            }
        }
        /// <summary>
        /// Reads _selectedProfile when it runs, not when it was scheduled. If the selection changed
        /// in between, the latest choice is applied.
        /// </summary>
        void ApplySelectedProfile()
        {
            var profile = _selectedProfile;
            if (profile == StringPool.GetString124())
            {
                ResetToDefaults();
                return;
            }
            if (!string.IsNullOrWhiteSpace(profile))
            {
                C(profile);
            }
        }
        public string ProfileName
        {
            get
            {
                return _profileName;
            }
            set
            {
                SetField(ref _profileName, value, StringPool.GetString126());
            }
        }
        public int GroupTick
        {
            get
            {
                return _groupTick;
            }
            private set
            {
                SetField(ref _groupTick, value, StringPool.GetString127());
            }
        }
        public int SelectedCount
        {
            get
            {
                return _selectedCount;
            }
            private set
            {
                // HasSelection and SelectionSummary depend on the count, so they are notified only
                // when the count really changes.
                if (SetField(ref _selectedCount, value, StringPool.GetString128()))
                {
                    Notify(StringPool.GetString129());
                    Notify(StringPool.GetString130());
                }
            }
        }
        public bool HasSelection
        {
            get
            {
                return _selectedCount > 0;
            }
        }
        public string SelectionSummary
        {
            get
            {
                if (_selectedCount == 0)
                {
                    return StringPool.GetString132();
                }
                // With a selection the summary is the count followed by a pooled suffix, for
                // example 3 followed by the suffix.
                return _selectedCount + StringPool.GetString131();
            }
        }
        public bool IsNoSheetsAtAll
        {
            get
            {
                return Sheets.Count == 0;
            }
        }
        public bool IsFilterEmpty
        {
            get
            {
                // True only when sheets exist but the search filter hides all of them. An empty
                // document is reported by IsNoSheetsAtAll instead.
                return Sheets.Count > 0 && SheetsView.Cast<object>().Any() == false;
            }
        }
        public bool ExportSucceeded
        {
            get
            {
                return _exportSucceeded;
            }
            private set
            {
                SetField(ref _exportSucceeded, value, StringPool.GetString133());
            }
        }
        public string Status
        {
            get
            {
                return _status;
            }
            set
            {
                // The SetField result is ignored, so setting the same text again still shows the
                // status and restarts the timer.
                SetField(ref _status, value, StringPool.GetString134());
                if (string.IsNullOrEmpty(value))
                {
                    StatusVisible = false;
                    return;
                }
                StatusVisible = true;
                // While an export runs the timer is stopped, so progress messages stay visible
                // until the run ends.
                if (_isRunning)
                {
                    _statusTimer?.Stop();
                    return;
                }
                // The timer is created on first use and hides the status four seconds after the
                // latest message. Stop then Start restarts the countdown.
                if (_statusTimer == null)
                {
                    _statusTimer = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = System.TimeSpan.FromSeconds(4),
                    };
                    _statusTimer.Tick += OnStatusTimerTick;
                }
                _statusTimer.Stop();
                _statusTimer.Start();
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
                SetField(ref _statusVisible, value, StringPool.GetString135());
            }
        }
        public string ToastMessage
        {
            get
            {
                return _toastMessage;
            }
            private set
            {
                SetField(ref _toastMessage, value, StringPool.GetString136());
            }
        }
        public bool ToastVisible
        {
            get
            {
                return _toastVisible;
            }
            private set
            {
                SetField(ref _toastVisible, value, StringPool.GetString137());
            }
        }
        /// <summary>
        /// Shows a message for two seconds. A new toast before then replaces the text and restarts
        /// the timer.
        /// </summary>
        void ShowToast(string message)
        {
            ToastMessage = message;
            ToastVisible = true;
            if (_toastTimer == null)
            {
                _toastTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = System.TimeSpan.FromSeconds(2),
                };
                _toastTimer.Tick += OnToastTimerTick;
            }
            _toastTimer.Stop();
            _toastTimer.Start();
        }
        public System.Windows.Input.ICommand SelectAllCommand { get; }
        public System.Windows.Input.ICommand SelectNoneCommand { get; }
        public System.Windows.Input.ICommand BrowseCommand { get; }
        public System.Windows.Input.ICommand ExportCommand { get; }
        public System.Windows.Input.ICommand ImportSettingsCommand { get; }
        public System.Windows.Input.ICommand ExportSettingsCommand { get; }
        public System.Windows.Input.ICommand SaveProfileCommand { get; }
        public System.Windows.Input.ICommand DeleteProfileCommand { get; }
        public System.Windows.Input.ICommand ClearFilterCommand { get; }
        public System.Windows.Input.ICommand AddPaperFormsCommand { get; }
        public System.Windows.Input.ICommand StopCommand { get; }
        public bool IsRunning
        {
            get
            {
                return _isRunning;
            }
            private set
            {
                if (!SetField(ref _isRunning, value, StringPool.GetString138()))
                {
                    return;
                }
                Notify(StringPool.GetString139());
                // CanExecute of every command depends on IsRunning, so WPF is asked to query them
                // again.
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }
        public bool IsIdle
        {
            get
            {
                return !_isRunning;
            }
        }
        /// <summary>
        /// Does nothing when no export is running. It only sets _cancelRequested; the running
        /// export has to check the flag. The stop status is written on the first request only,
        /// while the toast shows on every call.
        /// </summary>
        public void Stop2()
        {
            if (!IsRunning)
            {
                return;
            }
            if (!_cancelRequested)
            {
                Status = StringPool.GetString140();
            }
            _cancelRequested = true;
            ShowToast(StringPool.GetString141());
        }
        /// <summary>
        /// Invoking an empty action at Background priority on the current dispatcher blocks until
        /// queued work of higher priority, such as binding and render updates, has run. Any error
        /// is swallowed.
        /// </summary>
        static void FlushDispatcher()
        {
            try
            {
                System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
                    (System.Action)(static () => { }));
            }
            catch
            {
            }
        }
        void RefreshPapersIfPrinter()
        {
            if (Settings.Method == AlraDex.SheetExport.Models.ExportMethod.Printer)
            {
                f();
            }
        }
        /// <summary>
        /// The empty value entry is put first so that "no setup" can be chosen. Setups with a null
        /// name get no list entry.
        /// </summary>
        void LoadOptions()
        {
            DwgSetups.Add(new LabeledValue<string>(string.Empty, StringPool.GetString142()));
            var setups = DwgSettingsLookup.MapDwgSettingIds(_doc);
            foreach (var setup in setups)
            {
                if (setup.Value != null)
                {
                    DwgSetups.Add(new LabeledValue<string>(setup.Value, setup.Value));
                }
            }
            // IndexDwgSetups gets the full list and skips only null ids, so a setup without a name
            // can still be matched by id in ModelChanged.
            IndexDwgSetups(setups);
            MethodOptions = ExportOptionLists.A();
            NormalizeTimeout();
            ColorOptions = ExportOptionLists.a();
            ColorOverrideOptions = ExportOptionLists.B();
            RasterOptions = ExportOptionLists.gb();
            GraphicsOptions = ExportOptionLists.C();
            FitOptions = ExportOptionLists.c();
            PlacementOptions = ExportOptionLists.D();
        }
        /// <summary>
        /// Unlike RefreshSheetFormat, this re-resolves paper for every sheet in printer mode
        /// whether or not its format changed.
        /// </summary>
        void OnExclusionsChanged()
        {
            ReloadTitleBlocks();
            if (Settings.Method == AlraDex.SheetExport.Models.ExportMethod.Printer && _resolver != null)
            {
                foreach (var sheet in Sheets)
                {
                    // A sheet with no detected format, or a format the resolver cannot match, is
                    // flagged NeedsManual and keeps its previous paper name.
                    var paper = string.IsNullOrEmpty(sheet.IsoFormat) ? null : _resolver.a(sheet.IsoFormat);
                    if (paper != null)
                    {
                        sheet.SelectedPaperName = paper.Name;
                        sheet.NeedsManual = false;
                    }
                    else
                    {
                        sheet.NeedsManual = true;
                    }
                }
            }
            GroupTick++;
            // Name tokens are rebuilt only if the template uses a title block tag, since only
            // those values can change with the exclusions.
            if (TagTemplate.ParseDistinctTags(Settings.FileNameTemplate).Any(token => token.Source == ExportScope.TitleBlock))
            {
                b();
            }
        }
        /// <summary>
        /// Rebuilds both title block maps and re-detects every sheet's format, this time with the
        /// exclusion keywords from the settings.
        /// </summary>
        void ReloadTitleBlocks()
        {
            _titleBlocks = SheetFormatHelper.GroupByOwnerView(_doc);
            _blockSheets = IndexBlockSheets(_titleBlocks);
            var exclusions = SheetFormatHelper.SplitKeywords(Settings.TitleBlockExclusions);
            foreach (var sheet in Sheets)
            {
                SheetFormatHelper.DetectSheetFormat(sheet, _titleBlocks, exclusions, 5);
            }
        }
        void ClearPapers()
        {
            foreach (var sheet in Sheets)
            {
                sheet.SelectedPaperName = null;
            }
            AvailablePaperNames = new System.Collections.Generic.List<string>();
        }
        private void SelectAllSheets(bool selected)
        {
            ApplySelection(Sheets, selected);
        }
        /// <summary>
        /// Sets IsSelected on each given sheet with per-row recounts suppressed, then does one
        /// recount, one GroupTick bump and one command requery.
        /// </summary>
        private void ApplySelection(System.Collections.Generic.IEnumerable<SheetItem> sheets, bool selected)
        {
            _suppressRecompute = true;
            foreach (var sheet in sheets)
            {
                sheet.IsSelected = selected;
            }
            _suppressRecompute = false;
            RecountSelection();
            GroupTick++;
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
        private void OnSheetPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the pooled selection property name matters; other row changes are ignored here.
            if (e.PropertyName == StringPool.GetString144())
            {
                if (_suppressRecompute)
                {
                    return;
                }
                RecountSelection();
                GroupTick++;
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }
        /// <summary>
        /// Counts selected rows by scanning Sheets. The name preview is rebuilt only after
        /// _maskCatalog exists.
        /// </summary>
        void RecountSelection()
        {
            SelectedCount = Sheets.Count(s => s.IsSelected);
            if (_maskCatalog != null)
            {
                UpdateNamePreview();
            }
        }
        public void SetSheetsSelected(System.Collections.Generic.IEnumerable<SheetItem> sheets, bool selected)
        {
            ApplySelection(sheets, selected);
        }
        void BrowseFolder()
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                // The dialog opens at the current folder only if it still exists. Cancelling
                // leaves OutputFolder unchanged.
                if (!string.IsNullOrEmpty(OutputFolder) && System.IO.Directory.Exists(OutputFolder))
                {
                    dialog.SelectedPath = OutputFolder;
                }
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    OutputFolder = dialog.SelectedPath;
                }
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
        /// Reacts to document edits. A whole-document change rebuilds the title block maps, resyncs
        /// all sheets, catalog and tokens. Otherwise the change is split into changed existing
        /// rows, changed ViewSheet elements, changed known title blocks and changed title block
        /// category elements. Sheets are synced only if one of these is non-empty, and DWG setup,
        /// parameter and token refreshes follow.
        /// </summary>
        public void ModelChanged(global::Export.Pdf.d change)
        {
            if (_doc == null || change == null)
            {
                return;
            }
            var exclusions = SheetFormatHelper.SplitKeywords(Settings.TitleBlockExclusions);
            if (change.Whole)
            {
                _titleBlocks = SheetFormatHelper.GroupByOwnerView(_doc);
                _blockSheets = IndexBlockSheets(_titleBlocks);
                // Passing null as touched and deleted ids makes SyncSheets treat every sheet as in
                // scope and count every removed selected sheet as lost.
                var wholeNotice = SyncSheets(SheetCollector.GetSortedSheets(_doc), null, null, null, exclusions);
                RefreshCatalog();
                b();
                // The sheet notice and the DWG notice from J are joined into one status message.
                ShowStatus(wholeNotice, J());
                return;
            }
            var changedSheets = change.a(Sheets.Select(s => s.Id));
            var changedSheetElements = change.a(typeof(Autodesk.Revit.DB.ViewSheet));
            var changedBlocks = change.a(_blockSheets.Keys);
            var changedBlockCategory = change.a(Autodesk.Revit.DB.BuiltInCategory.OST_TitleBlocks);
            string sheetNotice = null;
            if (changedSheets.Count > 0 || changedSheetElements.Count > 0 || changedBlocks.Count > 0 || changedBlockCategory.Count > 0)
            {
                System.Collections.Generic.HashSet<System.Int64> blockSheets = null;
                if (changedBlocks.Count > 0 || changedBlockCategory.Count > 0)
                {
                    // Must run before SyncSheets: it rebuilds the title block maps that
                    // RefreshSheetFormat then reads.
                    blockSheets = CollectTitleBlockSheets(changedBlocks, changedBlockCategory);
                }
                // Keys of changed ViewSheet elements plus changed existing rows. Only these are
                // considered by the synchronizer in a partial update.
                var touched = new System.Collections.Generic.HashSet<System.Int64>(changedSheetElements.Select(x => global::B.ElementIdHelper.A(x)));
                touched.UnionWith(changedSheets.Select(x => global::B.ElementIdHelper.A(x)));
                // Candidates are loaded only from changed ViewSheet elements; changed existing
                // rows are passed as the ids that count as deleted when their rows disappear.
                sheetNotice = SyncSheets(LoadSheets(changedSheetElements), touched, changedSheets, blockSheets, exclusions);
            }
            string dwgNotice = null;
            // A change to any DWG export settings element, or to one of the indexed setup ids,
            // asks J for a notice.
            if (change.A(typeof(Autodesk.Revit.DB.ExportDWGSettings)) || change.A(_dwgSetupIds))
            {
                dwgNotice = J();
            }
            if (change.A(typeof(Autodesk.Revit.DB.ParameterElement)))
            {
                RefreshCatalog();
            }
            // Name tokens are rebuilt only if the template has tags and a sheet, title block or
            // project info change may have changed their values. Otherwise a sheet notice alone
            // just refreshes the preview.
            if ((changedSheets.Count > 0 || changedSheetElements.Count > 0 || changedBlocks.Count > 0 || changedBlockCategory.Count > 0 || change.A(typeof(Autodesk.Revit.DB.ProjectInfo))) && TagTemplate.ParseDistinctTags(Settings.FileNameTemplate).Count > 0)
            {
                b();
            }
            else if (sheetNotice != null)
            {
                UpdateNamePreview();
            }
            ShowStatus(sheetNotice, dwgNotice);
        }
        /// <summary>
        /// Joins the parts with SheetNameSummary.BuildPath. When that returns null the current
        /// status is left as it is.
        /// </summary>
        void ShowStatus(params string[] parts)
        {
            var text = SheetNameSummary.BuildPath(parts);
            if (text != null)
            {
                Status = text;
            }
        }
        /// <summary>
        /// Resolves ids to sheets still in the document, dropping ids that resolve to something
        /// else, to nothing or to an invalid object.
        /// </summary>
        private System.Collections.Generic.List<Autodesk.Revit.DB.ViewSheet> LoadSheets(System.Collections.Generic.IEnumerable<Autodesk.Revit.DB.ElementId> ids)
        {
            var sheets = new System.Collections.Generic.List<Autodesk.Revit.DB.ViewSheet>();
            foreach (var id in ids)
            {
                try
                {
                    var sheet = _doc.GetElement(id) as Autodesk.Revit.DB.ViewSheet;
                    if (sheet != null && sheet.IsValidObject)
                    {
                        sheets.Add(sheet);
                    }
                }
                catch
                {
                    // deleted shell or unreadable element — treated as not a sheet.
                }
            }
            return sheets;
        }
        /// <summary>
        /// Works out which sheets a title block change affects. Changed block ids and category ids
        /// are first looked up in the old index, so a deleted block still maps to its former sheet.
        /// Other category elements map through their owner view, and element types are gathered as
        /// type keys.
        /// </summary>
        private System.Collections.Generic.HashSet<System.Int64> CollectTitleBlockSheets(System.Collections.Generic.IEnumerable<Autodesk.Revit.DB.ElementId> blockIds, System.Collections.Generic.IEnumerable<Autodesk.Revit.DB.ElementId> categoryIds)
        {
            var sheetKeys = new System.Collections.Generic.HashSet<System.Int64>();
            var typeKeys = new System.Collections.Generic.HashSet<System.Int64>();
            foreach (var blockId in blockIds)
            {
                if (_blockSheets.TryGetValue(blockId, out var sheetId))
                {
                    sheetKeys.Add(global::B.ElementIdHelper.A(sheetId));
                }
            }
            foreach (var id in categoryIds)
            {
                if (_blockSheets.TryGetValue(id, out var ownerSheetId))
                {
                    sheetKeys.Add(global::B.ElementIdHelper.A(ownerSheetId));
                }
                Autodesk.Revit.DB.Element element;
                try
                {
                    element = _doc.GetElement(id);
                }
                catch
                {
                    // An element that cannot be read is skipped; any sheet the old index gave it
                    // was already added.
                    continue;
                }
                if (element != null)
                {
                    if (element is Autodesk.Revit.DB.ElementType)
                    {
                        typeKeys.Add(global::B.ElementIdHelper.A(id));
                    }
                    else
                    {
                        Autodesk.Revit.DB.ElementId ownerView = null;
                        try
                        {
                            ownerView = element.OwnerViewId;
                        }
                        catch
                        {
                        }
                        if (ownerView != null && ownerView != Autodesk.Revit.DB.ElementId.InvalidElementId)
                        {
                            sheetKeys.Add(global::B.ElementIdHelper.A(ownerView));
                        }
                    }
                }
            }
            // The index is rebuilt only after the old one served the lookups above, and before the
            // type scan so that scan sees the current blocks.
            _titleBlocks = SheetFormatHelper.GroupByOwnerView(_doc);
            _blockSheets = IndexBlockSheets(_titleBlocks);
            if (typeKeys.Count == 0)
            {
                return sheetKeys;
            }
            // For an edited title block type, every sheet holding at least one block of that type
            // is added. The inner loop stops at the first match per sheet.
            foreach (var entry in _titleBlocks)
            {
                foreach (var block in entry.Value)
                {
                    System.Int64 typeKey;
                    try
                    {
                        typeKey = global::B.ElementIdHelper.A(block.GetTypeId());
                    }
                    catch
                    {
                        continue;
                    }
                    if (typeKeys.Contains(typeKey))
                    {
                        sheetKeys.Add(global::B.ElementIdHelper.A(entry.Key));
                        break;
                    }
                }
            }
            return sheetKeys;
        }
        /// <summary>
        /// Reconciles Sheets with candidate ViewSheets and returns a notice text. A null touched
        /// means a full resync. Rows are created, refreshed, removed or restored through
        /// CollectionSynchronizer.A with _removed, then handlers are moved, formats redetected
        /// where needed, rows resorted, and lost or returned sheets described.
        /// </summary>
        private string SyncSheets(System.Collections.Generic.IEnumerable<Autodesk.Revit.DB.ViewSheet> candidates, System.Collections.Generic.ICollection<System.Int64> touched, System.Collections.Generic.IEnumerable<Autodesk.Revit.DB.ElementId> deletedIds, System.Collections.Generic.HashSet<System.Int64> blockSheets, System.Collections.Generic.IList<string> exclusions)
        {
            var all = touched == null;
            // Each row's discipline is captured before the synchronizer calls Refresh, so rows
            // that moved to another discipline can be found afterwards.
            var sections = Sheets.ToDictionary(x => x, static x => x.Discipline);
            var changes = global::Export.Pdf.CollectionSynchronizer.A<SheetItem, Autodesk.Revit.DB.ViewSheet, System.Int64>(
                Sheets,
                (candidates ?? System.Linq.Enumerable.Empty<Autodesk.Revit.DB.ViewSheet>()).Where(IsUsableSheet),
                touched,
                x => x.Key,
                x => global::B.ElementIdHelper.A(x.Id),
                x => new SheetItem(x),
                (row, sheet) => row.Refresh(sheet),
                _removed);
            // Removed rows lose their handler and created or restored rows get one, so only rows
            // in Sheets feed the selection count.
            foreach (var removed in changes.Removed)
            {
                removed.PropertyChanged -= OnSheetPropertyChanged;
            }
            foreach (var added in changes.Created.Concat(changes.Restored))
            {
                added.PropertyChanged += OnSheetPropertyChanged;
            }
            var fresh = new System.Collections.Generic.HashSet<SheetItem>(changes.Created.Concat(changes.Restored));
            foreach (var row in changes.Rows)
            {
                // Format is redetected for all rows on a full resync, for new or restored rows,
                // and for rows whose title blocks changed; other rows keep their detected format.
                if (all || fresh.Contains(row) || (blockSheets != null && blockSheets.Contains(row.Key)))
                {
                    RefreshSheetFormat(row, exclusions);
                }
            }
            // Updated rows whose Discipline differs from the value captured before, by ordinal
            // comparison, count as moved.
            var moved = changes.Updated.Where(x => !string.Equals(sections[x], x.Discipline, System.StringComparison.Ordinal)).ToList();
            ApplyRows(ViewFilters.SortSheets(changes.Rows), moved);

            // With null deletedIds there is no filter, so every removed selected row counts as
            // lost.
            var deleted = deletedIds == null ? null : new System.Collections.Generic.HashSet<System.Int64>(deletedIds.Select(x => global::B.ElementIdHelper.A(x)));
            // Only selected rows count as lost. For example, if two removed rows were selected but
            // only one id is in deletedIds, one sheet is reported.
            var lost = changes.Removed.Where(x => x.IsSelected && (deleted == null || deleted.Contains(x.Key))).ToList();
            foreach (var sheet in lost)
            {
                _told.A(sheet.Key, sheet.Label, null);
            }
            // Restored rows that are still selected are listed apart from created rows. Restored
            // rows that are not selected are listed with the created ones.
            var restored = _told.a(changes.Restored.Where(static x => x.IsSelected).Select(ToKeyValue));
            var created = _told.a(changes.Created.Concat(changes.Restored.Where(static x => !x.IsSelected)).Select(ToKeyValue));
            return SheetNameSummary.BuildPath(new[]
            {
                SheetNameSummary.FormatSheetList(lost.Select(static x => x.Label).ToList()),
                SheetNameSummary.FormatSheetListBracketed(restored),
                SheetNameSummary.FormatSheetListIndexed(created),
            });
        }
        private static System.Collections.Generic.KeyValuePair<System.Int64, string> ToKeyValue(SheetItem sheet)
        {
            return new System.Collections.Generic.KeyValuePair<System.Int64, string>(sheet.Key, sheet.Label);
        }
        /// <summary>
        /// Any exception while reading the sheet makes it unusable rather than failing the sync.
        /// </summary>
        private static bool IsUsableSheet(Autodesk.Revit.DB.ViewSheet sheet)
        {
            try
            {
                return sheet != null && sheet.IsValidObject && !sheet.IsPlaceholder;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Hands the sorted rows and moved rows to _sheetSync together with the current preview
        /// sheet and the callbacks for setting and renotifying it, then bumps group notifications.
        /// </summary>
        private void ApplyRows(System.Collections.Generic.IList<SheetItem> rows, System.Collections.Generic.IEnumerable<SheetItem> moved)
        {
            _sheetSync.A(Sheets, rows, moved, _previewSheet, SetPreview, NotifyPreviewSheet);
            NotifyGroups();
        }
        /// <summary>
        /// Redetects one sheet's format. In printer mode with a resolver, paper is re-resolved only
        /// when the ISO format string changed.
        /// </summary>
        private void RefreshSheetFormat(SheetItem sheet, System.Collections.Generic.IList<string> exclusions)
        {
            var oldFormat = sheet.IsoFormat;
            var oldManual = sheet.NeedsManual;
            SheetFormatHelper.DetectSheetFormat(sheet, _titleBlocks, exclusions, 5);
            if (Settings.Method != AlraDex.SheetExport.Models.ExportMethod.Printer || _resolver == null)
            {
                return;
            }
            if (string.Equals(oldFormat, sheet.IsoFormat, System.StringComparison.Ordinal))
            {
                // If the format did not change, the NeedsManual value from before detection is put
                // back and the paper name is left alone.
                sheet.NeedsManual = oldManual;
                return;
            }
            // If the new format resolves, for example a sheet whose IsoFormat changed to one the
            // resolver knows, the paper name is set and the manual flag cleared. Otherwise the
            // sheet is flagged manual and keeps its old paper name.
            var paper = string.IsNullOrEmpty(sheet.IsoFormat) ? null : _resolver.a(sheet.IsoFormat);
            if (paper != null)
            {
                sheet.SelectedPaperName = paper.Name;
                sheet.NeedsManual = false;
            }
            else
            {
                sheet.NeedsManual = true;
            }
        }
        /// <summary>
        /// Unhooks the row and keeps it in _removed under its key.
        /// </summary>
        private void DetachSheet(SheetItem sheet)
        {
            sheet.PropertyChanged -= OnSheetPropertyChanged;
            _removed.A(sheet.Key, sheet);
        }
        /// <summary>
        /// Bumps GroupTick, renotifies the pooled preview-related names and requeries commands
        /// after rows are reordered.
        /// </summary>
        private void NotifyGroups()
        {
            GroupTick++;
            Notify(StringPool.GetString100());
            Notify(StringPool.GetString101());
            Notify(StringPool.GetString95());
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
        /// <summary>
        /// Replaces both DWG indexes. Null ids are skipped; a repeated id keeps the last name seen.
        /// </summary>
        private void IndexDwgSetups(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Autodesk.Revit.DB.ElementId, string>> setups)
        {
            _dwgSetupIds = new System.Collections.Generic.List<Autodesk.Revit.DB.ElementId>();
            _dwgSetupNames = new System.Collections.Generic.Dictionary<System.Int64, string>();
            foreach (var setup in setups)
            {
                if (setup.Key == null)
                {
                    continue;
                }
                _dwgSetupIds.Add(setup.Key);
                _dwgSetupNames[global::B.ElementIdHelper.A(setup.Key)] = setup.Value;
            }
        }
        /// <summary>
        /// Maps each title block id to its owner sheet id. If the same block appears under two
        /// owners, the owner read last wins.
        /// </summary>
        private static System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, Autodesk.Revit.DB.ElementId> IndexBlockSheets(System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, System.Collections.Generic.List<Autodesk.Revit.DB.Element>> titleBlocks)
        {
            var index = new System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, Autodesk.Revit.DB.ElementId>();
            foreach (var entry in titleBlocks)
            {
                foreach (var block in entry.Value)
                {
                    try
                    {
                        index[block.Id] = entry.Key;
                    }
                    catch
                    {
                        // нет Id — нечего индексировать
                    }
                }
            }
            return index;
        }
        /// <summary>
        /// Builds one message from the list that _told.A returns and the given notice passed
        /// through _told.A.
        /// </summary>
        private string DescribeDwgNotices(string notice)
        {
            return SheetNameSummary.BuildPath(new[]
            {
                SheetNameSummary.FormatSheetList(_told.A()),
                _told.A(new[] { notice }),
            });
        }
        /// <summary>
        /// Lists files that the next export would overwrite. For each enabled format it builds that
        /// format's output folder for now and checks each unique name of the selected sheets with
        /// the format's extension. Paths are compared ignoring case to avoid duplicates. If a
        /// folder cannot be built, that format is skipped.
        /// </summary>
        private System.Collections.Generic.List<string> CollectExistingFiles(System.DateTime now)
        {
            var result = new System.Collections.Generic.List<string>();
            var names = SheetFileNames.BuildUniqueNames(Sheets.Where(x => x.IsSelected).ToList(), Settings.FileNameTemplate);
            string docTitle = null;
            try
            {
                docTitle = _doc.Title;
            }
            catch
            {
            }
            if (Settings.ExportPdf)
            {
                AddExisting(StringPool.GetString156(), names, StringPool.GetString166());
            }
            if (Settings.ExportCombinedPdf)
            {
                // A combined PDF is checked under the single name built from the document title,
                // not under the per-sheet names.
                AddExisting(StringPool.GetString156(), new[] { SheetFileNames.BuildOutputFileName(docTitle) }, StringPool.GetString166());
            }
            if (Settings.ExportDwg)
            {
                AddExisting(StringPool.GetString157(), names, StringPool.GetString167());
                // When the DWG setup splits views, the folder is also scanned for further files
                // starting from each sheet name with the DWG extension.
                if (DwgSettingsLookup.ShouldSplitViews(_doc, Settings.DwgSetupName, Settings.DwgExportViewsAsExternalRefs))
                {
                    string folder = null;
                    try
                    {
                        folder = ExportPathBuilder.BuildOutputFolder(Settings, StringPool.GetString157(), _docTitle, now);
                    }
                    catch
                    {
                    }
                    foreach (var name in names)
                    {
                        foreach (var file in SheetFileNames.FindFilesByExtension(folder, name, StringPool.GetString167()))
                        {
                            if (!result.Contains(file, System.StringComparer.OrdinalIgnoreCase))
                            {
                                result.Add(file);
                            }
                        }
                    }
                }
            }
            if (Settings.ExportDxf)
            {
                AddExisting(StringPool.GetString158(), names, StringPool.GetString168());
            }
            return result;

            // Local helper that shares result and now with the enclosing method. An error on a
            // single path skips only that path.
            void AddExisting(string format, System.Collections.Generic.IEnumerable<string> fileNames, string extension)
            {
                string outputFolder;
                try
                {
                    outputFolder = ExportPathBuilder.BuildOutputFolder(Settings, format, _docTitle, now);
                }
                catch
                {
                    return;
                }
                foreach (var fileName in fileNames)
                {
                    try
                    {
                        var path = System.IO.Path.Combine(outputFolder, fileName + extension);
                        if (System.IO.File.Exists(path) && !result.Contains(path, System.StringComparer.OrdinalIgnoreCase))
                        {
                            result.Add(path);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
        void NormalizeTimeout()
        {
        }
        private bool PdfByPrinter
        {
            get
            {
                return Settings.Method == AlraDex.SheetExport.Models.ExportMethod.Printer;
            }
        }
        /// <summary>
        /// Any method other than Revit gets TemporaryPdfExporter; only the Revit method gets
        /// PdfSheetExporter.
        /// </summary>
        private IExportFormat CreatePdfExporter()
        {
            if (Settings.Method != AlraDex.SheetExport.Models.ExportMethod.Revit)
            {
                return new global::Export.Pdf.TemporaryPdfExporter(_doc);
            }
            return new global::Export.Pdf.PdfSheetExporter(_doc);
        }
        /// <summary>
        /// Opens only a folder that exists, passing it between pooled strings as the argument.
        /// Start failures are swallowed.
        /// </summary>
        private static void OpenInExplorer(string folder)
        {
            try
            {
                if (!string.IsNullOrEmpty(folder) && System.IO.Directory.Exists(folder))
                {
                    System.Diagnostics.Process.Start(StringPool.GetString169(), StringPool.GetString170() + folder + StringPool.GetString170());
                }
            }
            catch
            {
                // Проводник недоступен — продолжаем работу, папка не откроется автоматически
            }
        }
        /// <summary>
        /// Resets every setting to a new ExportSettings while keeping the output folder and
        /// printer. It clears the session snapshot, saves the Ask open-folder mode, resets DWG
        /// choice state, reloads title blocks with the default exclusions, refreshes or clears
        /// papers, rebuilds tokens and notifies every property.
        /// </summary>
        void ResetToDefaults()
        {
            Settings.CopyFrom(new AlraDex.SheetExport.Models.ExportSettings
            {
                OutputFolder = Settings.OutputFolder,
                PrinterName = Settings.PrinterName,
            });
            NormalizeTimeout();
            Settings.HasSessionSnapshot = false;
            OpenFolderSettings.SaveOpenFolderMode(AlraDex.SheetExport.Models.OpenFolderMode.Ask);
            _dwgChoice.A();
            _told.A(StringPool.GetString50());
            ReloadTitleBlocks();
            if (Settings.Method == AlraDex.SheetExport.Models.ExportMethod.Printer)
            {
                f();
            }
            else
            {
                ClearPapers();
            }
            b();
            NotifyAll();
            Status = StringPool.GetString181();
        }
        /// <summary>
        /// Deletes the selected profile by name through PrinterExporter.b and reloads the list,
        /// which replaces the Profiles entries.
        /// </summary>
        void DeleteProfile()
        {
            if (string.IsNullOrWhiteSpace(SelectedProfile))
            {
                return;
            }
            PrinterExporter.b(SelectedProfile);
            LoadProfiles();
            Status = StringPool.GetString200();
        }
        /// <summary>
        /// The pooled reset entry always goes first, followed by the profile names from
        /// PrinterExporter.a in the order returned.
        /// </summary>
        void LoadProfiles()
        {
            Profiles.Clear();
            Profiles.Add(StringPool.GetString124());
            foreach (var profile in PrinterExporter.a())
            {
                Profiles.Add(profile);
            }
        }
        /// <summary>
        /// Stores only sheets that are selected or have a color override, keyed by sheet number.
        /// Paper is stored only for selected sheets.
        /// </summary>
        void SnapshotSession()
        {
            Settings.HasSessionSnapshot = true;
            Settings.SheetStates = Sheets.Where(x => x.IsSelected || x.ColorOverride != null).Select(static x => new AlraDex.SheetExport.Models.SheetSession
            {
                Number = x.SheetNumber,
                Selected = x.IsSelected,
                Color = x.ColorOverride,
                Paper = x.IsSelected ? x.SelectedPaperName : null,
            }).ToList();
        }
        /// <summary>
        /// Applies the stored snapshot by sheet number, ignoring case. Returns null when there is
        /// no snapshot or nothing to report, a pooled warning when no stored number matches any
        /// sheet, and otherwise notes on extra and missing sheets.
        /// </summary>
        private string RestoreSession()
        {
            if (!Settings.HasSessionSnapshot)
            {
                return null;
            }
            // Blank numbers are dropped and duplicates keep their first entry.
            var byNum = (Settings.SheetStates ?? new System.Collections.Generic.List<AlraDex.SheetExport.Models.SheetSession>())
                .Where(x => !string.IsNullOrEmpty(x.Number))
                .GroupBy(x => x.Number, System.StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.First(), System.StringComparer.OrdinalIgnoreCase);
            var matched = Sheets.Count(x => x.SheetNumber != null && byNum.ContainsKey(x.SheetNumber));
            // If no stored number matches, the current selection is left untouched and only the
            // warning is returned.
            if (byNum.Count > 0 && matched == 0)
            {
                return StringPool.GetString201();
            }
            var excessSelection = 0;
            _suppressRecompute = true;
            foreach (var x in Sheets)
            {
                // Matched sheets take the stored selection and color. Paper is overwritten only
                // when a paper was stored, so an empty stored paper keeps the current one.
                if (x.SheetNumber != null && byNum.TryGetValue(x.SheetNumber, out var session))
                {
                    x.IsSelected = session.Selected;
                    x.ColorOverride = session.Color;
                    if (!string.IsNullOrEmpty(session.Paper))
                    {
                        x.SelectedPaperName = session.Paper;
                    }
                }
                else
                {
                    // Sheets not in the snapshot are deselected; those that were selected are
                    // counted. For example, 5 stored numbers with 3 matches and 2 other selected
                    // sheets give excess 2 and missed 2.
                    if (x.IsSelected)
                    {
                        excessSelection++;
                    }
                    x.IsSelected = false;
                }
            }
            _suppressRecompute = false;
            RecountSelection();
            GroupTick++;
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            var notes = new System.Collections.Generic.List<string>();
            if (excessSelection > 0)
            {
                notes.Add(StringPool.GetString202() + excessSelection);
            }
            var missed = byNum.Count - matched;
            if (missed > 0)
            {
                notes.Add(StringPool.GetString203() + missed);
            }
            return notes.Count == 0 ? null : StringPool.GetString204() + string.Join(StringPool.GetString205(), notes) + StringPool.GetString206();
        }
        /// <summary>
        /// Copies a profile or imported settings into Settings, keeping the current open-folder
        /// choice, and returns the session restore notice. A null source changes nothing and
        /// returns null.
        /// </summary>
        private string ApplySettings(AlraDex.SheetExport.Models.ExportSettings source)
        {
            if (source == null)
            {
                return null;
            }
            // Open-folder is a per-run post-export action, not a sheet-set setting:
            // keep the user's current choice rather than reverting it to the profile's.
            var openFolder = Settings.OpenFolder;
            Settings.CopyFrom(source);
            Settings.OpenFolder = openFolder;
            // The stored timeout is clamped again, since the source may hold a value outside the
            // range.
            Settings.PdfTimeoutMinutes = TimeBounds.ClampMinutes(Settings.PdfTimeoutMinutes);
            NormalizeTimeout();
            ReloadTitleBlocks();
            _dwgChoice.A();
            _told.A(StringPool.GetString50());
            // A DWG setup name that is not in the document's list falls back to the empty "no
            // setup" entry.
            if (DwgSetups != null && !DwgSetups.Any(x => x.Value == Settings.DwgSetupName))
            {
                Settings.DwgSetupName = string.Empty;
            }
            // A non-empty printer from the source wins. Otherwise the current printer is written
            // back into Settings. The field is set directly; NotifyAll below covers the
            // notification.
            if (!string.IsNullOrEmpty(Settings.PrinterName))
            {
                _selectedPrinter = Settings.PrinterName;
            }
            else
            {
                Settings.PrinterName = _selectedPrinter;
            }
            if (Settings.Method == AlraDex.SheetExport.Models.ExportMethod.Printer)
            {
                f();
            }
            else
            {
                ClearPapers();
            }
            // Runs after ClearPapers, so restored paper names are not wiped when the method is not
            // Printer.
            var notice = RestoreSession();
            b();
            NotifyAll();
            return notice;
        }
        /// <summary>
        /// An empty property name tells WPF bindings that every property may have changed.
        /// </summary>
        void NotifyAll()
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(string.Empty));
        }

        /// <summary>
        /// Uses the folder of the saved model file. Without a path, GetDirectoryOrFallback gets the
        /// user's Documents folder as the fallback.
        /// </summary>
        private string DefaultOutputFolder()
        {
            string path = null;
            try
            {
                path = _doc.PathName;
            }
            catch
            {
                // no saved file path — treated as unsaved model
            }
            return ExportPathBuilder.GetDirectoryOrFallback(path, System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal));
        }

        private static string GetTitle(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                return doc.Title;
            }
            catch
            {
                // no title available — treated as an untitled model
                return StringPool.GetString207();
            }
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        void Notify(string name)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Returns false and raises nothing when the value is equal by the type's default comparer.
        /// The name defaults to the caller, but setters here pass pooled names.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            Notify(name);
            return true;
        }
        /// <summary>
        /// Any add, remove or move in Sheets renotifies two pooled names and recounts the
        /// selection.
        /// </summary>
        void OnSheetsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            Notify(StringPool.GetString208());
            Notify(StringPool.GetString38());
            RecountSelection();
        }
        void OnViewChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Reorders driven by _sheetSync are ignored here, since ApplyRows calls NotifyGroups
            // itself.
            if (_sheetSync.Active)
            {
                return;
            }
            GroupTick++;
            Notify(StringPool.GetString38());
        }
        void OnExport(object parameter)
        {
            j();
        }
        bool CanExport(object parameter)
        {
            // Scans Sheets directly rather than reading SelectedCount, so the check holds even if
            // the count is stale.
            return !IsRunning && Sheets.Any(s => s.IsSelected);
        }
        void OnImportSettings(object parameter)
        {
            l();
        }
        bool CanImport(object parameter)
        {
            return !IsRunning;
        }
        void OnSelectAll(object parameter)
        {
            SelectAllSheets(true);
        }
        bool CanSelectAll(object parameter)
        {
            return !IsRunning;
        }
        void OnSelectNone(object parameter)
        {
            SelectAllSheets(false);
        }
        bool CanSelectNone(object parameter)
        {
            return !IsRunning;
        }
        void OnBrowse(object parameter)
        {
            BrowseFolder();
        }
        bool CanBrowse(object parameter)
        {
            return !IsRunning;
        }
        void OnExportSettings(object parameter)
        {
            L();
        }
        bool CanExportSettings(object parameter)
        {
            return !IsRunning;
        }
        void OnSaveProfile(object parameter)
        {
            N();
        }
        bool CanSaveProfile(object parameter)
        {
            return !IsRunning;
        }
        void OnDeleteProfile(object parameter)
        {
            DeleteProfile();
        }
        bool CanDeleteProfile(object parameter)
        {
            // Enabled for any non-blank selected name, which includes the pooled reset entry.
            return !IsRunning && !string.IsNullOrWhiteSpace(SelectedProfile);
        }
        void OnClearFilter(object parameter)
        {
            SearchText = string.Empty;
        }
        void OnAddPaperForms(object parameter)
        {
            m();
        }
        bool CanAddPaperForms(object parameter)
        {
            return !IsRunning;
        }
        void OnStop(object parameter)
        {
            Stop2();
        }
        bool CanStop(object parameter)
        {
            return IsRunning;
        }
        /// <summary>
        /// Hides the status but keeps its text, so Status still returns the last message.
        /// </summary>
        void OnStatusTimerTick(object sender, System.EventArgs e)
        {
            StatusVisible = false;
            _statusTimer.Stop();
        }
        void OnToastTimerTick(object sender, System.EventArgs e)
        {
            _toastTimer.Stop();
            ToastVisible = false;
        }
        /// <summary>
        /// Callback for _sheetSync. It goes through the PreviewSheet setter, so the containment and
        /// equality checks still apply.
        /// </summary>
        void SetPreview(SheetItem sheet)
        {
            PreviewSheet = sheet;
        }
        void NotifyPreviewSheet()
        {
            Notify(StringPool.GetString99());
        }
    }
}
