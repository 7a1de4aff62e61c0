/*
 * Drives a sheet-export window over one Revit document. It collects the document's sheets into
 * rows, filters them by search text, detects each sheet's paper format from its title blocks and,
 * for the printer method, maps those formats to the printer's paper names. Most bindable
 * properties are thin wrappers over one shared ExportSettings object and raise change
 * notifications after each write. Setters whose work reads the document post that work through
 * InRevit, and document edits arrive through ModelChanged, which merges fresh sheets into the
 * existing rows and reports sheets and DWG setups that went or came back. DoExport drops vanished
 * sheets, asks before overwriting files, then runs each chosen format in turn with per-format
 * folder and mode patched into Settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.Core.Queue;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.SheetExport.Models;
using AlraDex.SheetExport.Services;
using D = System.Windows.Forms;
using RD = Autodesk.Revit.DB;
using SheetItem = Export.Core.SheetItem;
using ReportWindow = Export.Core.DialogKind;

namespace AlraDex.SheetExport.ViewModels {
  /// <summary>
  /// Besides binding, the class answers the document watcher through WatchMode, WatchOwnEdits and
  /// ModelChanged.
  /// </summary>
  public class ExportViewModel : INotifyPropertyChanged, IWatchesModel {
    /// <summary>
    /// The document every collector, detector and export service in this class reads; set once in
    /// the constructor.
    /// </summary>
    private readonly RD.Document _doc;
    private readonly string _docTitle;
    /// <summary>
    /// Title-block elements grouped by a key that MergeSheets compares with row keys, so each key
    /// stands for the sheet that holds the blocks. DetectAll, ModelChanged and TitleBlocksChanged
    /// rebuild it.
    /// </summary>
    private Dictionary<ElementId, List<Element>> _titleBlocks;
    /// <summary>
    /// Reverse index from each title-block id to its key in _titleBlocks. It is rebuilt right after
    /// every rebuild of _titleBlocks, and both must stay in step, because deleted blocks can only
    /// be traced to their sheet through this map.
    /// </summary>
    private Dictionary<ElementId, ElementId> _blockSheets;
    /// <summary>
    /// Null until ApplyPrinter succeeds. Redetect and RedetectFormats skip paper matching while it
    /// is null.
    /// </summary>
    private PaperSizeResolver _resolver;
    private string _selectedPrinter;
    /// <summary>
    /// True only while RefreshDwgSetups rewrites DwgSetups, so SelectedDwgSetup can tell a list
    /// refresh from a user choice.
    /// </summary>
    private bool _syncingDwg;
    /// <summary>
    /// Raw preview row. The public getter passes it through _sheetSync.Shown, while the size and
    /// caption getters read this field directly.
    /// </summary>
    private SheetItem _previewSheet;
    /// <summary>
    /// Fallback page of 420 by 297 mm, used when there is no preview row or its size is not
    /// positive.
    /// </summary>
    private const double DefaultPreviewWidthMm = 420;
    private const double DefaultPreviewHeightMm = 297;
    /// <summary>
    /// Placeholder entry that RefreshProfiles puts first in Profiles. Selecting it resets the
    /// settings instead of loading a profile.
    /// </summary>
    private const string NoProfile = "";
    /// <summary>
    /// Set during bulk selection loops so that Sheet_PropertyChanged skips its per-row recount. The
    /// loop's owner recounts once afterwards.
    /// </summary>
    private bool _suppressRecompute;
    /// <summary>
    /// Only changes of this counter matter. Each bump raises a GroupTick notification after
    /// selection, order or grouping of rows changed.
    /// </summary>
    private int _groupTick;
    private int _selectedCount;
    private bool _exportSucceeded;
    private string _status;
    private bool _statusVisible;
    private DispatcherTimer _statusTimer;
    private string _toastMessage;
    private bool _toastVisible;
    private DispatcherTimer _toastTimer;
    /// <summary>
    /// Rows set aside by Park under their key. The same reserve is handed to RowSync.Merge, whose
    /// Restored list is where rows come back from.
    /// </summary>
    private readonly RowReserve<long, SheetItem> _removed = new RowReserve<long, SheetItem>();
    private readonly SheetSync _sheetSync = new SheetSync();
    /// <summary>
    /// Bookkeeping for sheets and DWG setups already reported as gone. Gone, Back, TakeUntold,
    /// Tell, Settled and Replaced all go through it.
    /// </summary>
    private readonly GoneNotice<long> _told = ReturnNotes.Notice();
    /// <summary>
    /// Remembered DWG setup choice across document edits. A user pick, a loaded profile or a reset
    /// forgets it.
    /// </summary>
    private readonly ChoiceKeeper<long> _dwgChoice = new ChoiceKeeper<long>();
    /// <summary>
    /// Ids and names from the last setup listing. ModelChanged checks the ids for deletions, and
    /// RefreshDwgSetups looks up the current name's id here before the new listing replaces them.
    /// </summary>
    private List<ElementId> _dwgSetupIds = new List<ElementId>();
    private Dictionary<long, string> _dwgSetupNames = new Dictionary<long, string>();

    /// <summary>
    /// Order matters here: rows exist before detection and the view, Settings is created before
    /// anything reads Settings.Method, and the count and preview are set last, once all handlers
    /// are wired.
    /// </summary>
    public ExportViewModel(RD.Document doc) {
      _doc = doc;
      // SafeTitle returns the fallback "Document" when reading the title throws.
      _docTitle = SafeTitle(doc);

      Sheets = new ObservableCollection<SheetItem>(SheetCollector.Collect(doc));

      _titleBlocks = FormatDetector.CollectTitleBlocks(doc);
      _blockSheets = OwnersOf(_titleBlocks);
      // Exclusions are passed as null because Settings is still unassigned at this point, so
      // TitleBlockExclusions cannot be read yet. Later detections parse them.
      foreach (var sheet in Sheets)
        FormatDetector.Detect(sheet, _titleBlocks, null, 5.0);

      // Only the initial rows are subscribed here. MergeSheets subscribes created and restored
      // rows, and unsubscribes removed ones.
      foreach (var sheet in Sheets) sheet.PropertyChanged += Sheet_PropertyChanged;
      // Any add, remove or reset of rows can change both emptiness flags and the selected count.
      Sheets.CollectionChanged += (snd, args) => {
        OnChanged(nameof(IsNoSheetsAtAll)); OnChanged(nameof(IsFilterEmpty));
        RecomputeSelectedCount();
      };

      // The default view is the one WPF bindings to Sheets share, so the filter and shaping done
      // here reach the list control.
      SheetsView = CollectionViewSource.GetDefaultView(Sheets);
      SheetRows.Shape(SheetsView, FilterSheet);
      // During a merge run this returns early, leaving the refresh to the merge path, which bumps
      // GroupTick itself through SheetsChanged.
      SheetsView.CollectionChanged += (snd, args) => {
        // во время пробега синхронизации пересчёт делает сама синхронизация
        if (_sheetSync.Active) return;
        GroupTick++;
        OnChanged(nameof(IsFilterEmpty));
      };

      Printers = new ObservableCollection<string>(PrinterService.GetInstalledPrinters());
      // The backing field is written directly, so construction does not post a printer job through
      // the SelectedPrinter setter.
      _selectedPrinter = PrinterService.GuessDefaultPdfPrinter();

      // The output folder starts as the document's own folder, or the user's documents folder for
      // an unsaved document.
      Settings = new ExportSettings {
        OutputFolder = GuessOutputFolder(),
        PrinterName = _selectedPrinter
      };

      Profiles = new ObservableCollection<string>();
      RefreshProfiles();

      BuildOptionLists();

      // The printer method needs paper names before the first export, so the printer is applied
      // here directly.
      if (Settings.Method == ExportMethod.Printer) ApplyPrinter();

      // Export is enabled only when at least one row is selected. Selection handlers call
      // InvalidateRequerySuggested so this check reruns.
      ExportCommand = new RelayCommand(_ => DoExport(),
        _ => Sheets.Any(s => s.IsSelected));
      ImportSettingsCommand = new RelayCommand(_ => ImportSettingsFromFile());

      SelectAllCommand = new UiCommand(_ => SetAll(true));
      SelectNoneCommand = new UiCommand(_ => SetAll(false));
      BrowseCommand = new UiCommand(_ => BrowseFolder());
      ExportSettingsCommand = new UiCommand(_ => ExportSettingsToFile());
      SaveProfileCommand = new UiCommand(_ => SaveProfile());
      // Deletion is enabled only when a non-blank profile name is selected.
      DeleteProfileCommand = new UiCommand(_ => DeleteProfile(),
        _ => !string.IsNullOrWhiteSpace(SelectedProfile));
      ClearFilterCommand = new UiCommand(_ => SearchText = string.Empty);
      AddPaperFormsCommand = new UiCommand(_ => AddPaperForms());

      RecomputeSelectedCount();
      // The first row is previewed, or none when the document has no sheets, in which case the
      // size getters fall back to 420×297.
      PreviewSheet = Sheets.FirstOrDefault();
    }

    public ObservableCollection<SheetItem> Sheets { get; }
    public ICollectionView SheetsView { get; }
    public ObservableCollection<string> Printers { get; }
    public ObservableCollection<string> Profiles { get; }
    public ExportSettings Settings { get; }
    public Window OwnerWindow { get; set; }

    private string _searchText = string.Empty;
    /// <summary>
    /// A real change re-runs the filter over the view and refreshes IsFilterEmpty, since the
    /// visible row count may have changed.
    /// </summary>
    public string SearchText {
      get { return _searchText; }
      set { if (Set(ref _searchText, value)) { SheetsView.Refresh(); OnChanged(nameof(IsFilterEmpty)); } }
    }

    /// <summary>
    /// A blank query lets every row through. Otherwise the trimmed query must occur, ignoring case,
    /// in the sheet number or the sheet name. For example " a1 " becomes "a1" and matches number
    /// "A101". Objects that are not SheetItem are hidden.
    /// </summary>
    private bool FilterSheet(object o) {
      if (string.IsNullOrWhiteSpace(_searchText)) return true;
      var s = o as SheetItem;
      if (s == null) return false;
      var q = _searchText.Trim();
      return (s.SheetNumber != null && s.SheetNumber.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
        || (s.SheetName != null && s.SheetName.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    // ---------------- комбобоксы ----------------
    public List<Option<ExportMethod>> MethodOptions { get; private set; }
    /// <summary>
    /// Switching to Printer posts paper matching through InRevit. Any other method drops paper
    /// names at once, since only printing uses them.
    /// </summary>
    public ExportMethod SelectedMethod {
      get { return Settings.Method; }
      set {
        Settings.Method = value; OnChanged(nameof(SelectedMethod));
        OnChanged(nameof(IsPrinterMethod));
        // ApplyPrinterIfPrinting rechecks the method when the queued job runs, so a quick switch
        // back away from Printer makes the job a no-op.
        if (value == ExportMethod.Printer) InRevit("выбор принтера", ApplyPrinterIfPrinting);
        else ClearPaper();
      }
    }
    public bool IsPrinterMethod { get { return Settings.Method == ExportMethod.Printer; } }

    private IReadOnlyList<string> _availablePaperNames = new List<string>();
    public IReadOnlyList<string> AvailablePaperNames {
      get { return _availablePaperNames; }
      set { Set(ref _availablePaperNames, value); }
    }

    /// <summary>
    /// An unchanged value returns before Settings or the document are touched.
    /// </summary>
    public string SelectedPrinter {
      get { return _selectedPrinter; }
      set {
        if (!Set(ref _selectedPrinter, value)) return;
        Settings.PrinterName = value;
        // выбор принтера трогает документ, поэтому отдельный заход, вместо задачи самого окна
        InRevit("выбор принтера", ApplyPrinterIfPrinting);
      }
    }

    public bool ExportPdf { get { return Settings.ExportPdf; } set { Settings.ExportPdf = value; OnChanged(nameof(ExportPdf)); OnChanged(nameof(IsPdfSection)); } }
    public bool ExportCombinedPdf { get { return Settings.ExportCombinedPdf; } set { Settings.ExportCombinedPdf = value; OnChanged(nameof(ExportCombinedPdf)); OnChanged(nameof(IsPdfSection)); } }
    public bool ExportDwg { get { return Settings.ExportDwg; } set { Settings.ExportDwg = value; OnChanged(nameof(ExportDwg)); OnChanged(nameof(IsDwgOrDxf)); } }
    public bool ExportDxf { get { return Settings.ExportDxf; } set { Settings.ExportDxf = value; OnChanged(nameof(ExportDxf)); OnChanged(nameof(IsDwgOrDxf)); } }
    public bool IsDwgOrDxf { get { return Settings.ExportDwg || Settings.ExportDxf; } }

    public ObservableCollection<Option<string>> DwgSetups { get; } = new ObservableCollection<Option<string>>();
    /// <summary>
    /// A null or empty value means the active DWG setup, stored as an empty name.
    /// </summary>
    public string SelectedDwgSetup {
      get { return Settings.DwgSetupName; }
      set {
        // освежение списка сбрасывает выбор в null — это не выбор пользователя
        if (_syncingDwg && value == null) return;
        var next = value ?? String.Empty;
        // A real user choice of a different setup drops the remembered choice and any pending note
        // about it, so a later refresh will not bring the old setup back.
        if (!_syncingDwg && !string.Equals(next, Settings.DwgSetupName, StringComparison.Ordinal)) {
          _dwgChoice.Forget();
          _told.Settled("настройка DWG");
        }
        Settings.DwgSetupName = next; OnChanged(nameof(SelectedDwgSetup));
      }
    }

    public List<string> DwgVersions { get; } = ExportOptions.DwgVersions();
    public string SelectedDwgVersion {
      get { return Settings.DwgVersion; }
      set { Settings.DwgVersion = value; OnChanged(nameof(SelectedDwgVersion)); }
    }

    public bool SubfolderByDocument { get { return Settings.SubfolderByDocument; } set { Settings.SubfolderByDocument = value; OnChanged(nameof(SubfolderByDocument)); } }
    public bool SubfolderByDate { get { return Settings.SubfolderByDate; } set { Settings.SubfolderByDate = value; OnChanged(nameof(SubfolderByDate)); } }
    public bool SubfolderByFormat { get { return Settings.SubfolderByFormat; } set { Settings.SubfolderByFormat = value; OnChanged(nameof(SubfolderByFormat)); } }
    public string OutputFolder { get { return Settings.OutputFolder; } set { Settings.OutputFolder = value; OnChanged(nameof(OutputFolder)); } }
    public string FileNameTemplate { get { return Settings.FileNameTemplate; } set { Settings.FileNameTemplate = value; OnChanged(nameof(FileNameTemplate)); } }

    public List<Option<ColorMode>> ColorOptions { get; private set; }
    public ColorMode SelectedColor {
      get { return Settings.Color; }
      set { Settings.Color = value; OnChanged(nameof(SelectedColor)); OnChanged(nameof(IsBwMode)); }
    }

    public List<Option<ColorMode?>> ColorOverrideOptions { get; private set; }
    public List<Option<RasterQuality>> RasterOptions { get; private set; }
    public RasterQuality SelectedRaster {
      get { return Settings.Raster; }
      set { Settings.Raster = value; OnChanged(nameof(SelectedRaster)); }
    }

    public List<Option<GraphicsProcessing>> GraphicsOptions { get; private set; }
    public GraphicsProcessing SelectedGraphics {
      get { return Settings.Graphics; }
      set { Settings.Graphics = value; OnChanged(nameof(SelectedGraphics)); }
    }

    public List<Option<FitMode>> FitOptions { get; private set; }
    public FitMode SelectedFit {
      get { return Settings.Fit; }
      set { Settings.Fit = value; OnChanged(nameof(SelectedFit)); OnChanged(nameof(IsZoom)); OnChanged(nameof(IsFitToPage)); OnChanged(nameof(PreviewCaption)); }
    }
    public bool IsZoom { get { return Settings.Fit == FitMode.Zoom; } }
    public bool IsFitToPage { get { return Settings.Fit == FitMode.FitToPage; } }

    public int ZoomPercent {
      get { return Settings.ZoomPercent; }
      set { Settings.ZoomPercent = value; OnChanged(nameof(ZoomPercent)); OnChanged(nameof(PreviewCaption)); }
    }
    /// <summary>
    /// Text input is parsed and clamped to 1..1000: "1500" stores 1000, and "0" stores 1.
    /// Unparsable text leaves the value unchanged. The notifications fire anyway, so the box
    /// re-reads the stored number.
    /// </summary>
    public string ZoomPercentText {
      get { return Settings.ZoomPercent.ToString(); }
      set { int v; if (int.TryParse(value, out v)) Settings.ZoomPercent = Math.Min(1000, Math.Max(1, v)); OnChanged(nameof(ZoomPercentText)); OnChanged(nameof(ZoomPercent)); OnChanged(nameof(PreviewCaption)); }
    }

    public List<Option<Placement>> PlacementOptions { get; private set; }
    public Placement SelectedPlacement {
      get { return Settings.Placement; }
      set { Settings.Placement = value; OnChanged(nameof(SelectedPlacement)); }
    }

    /// <summary>
    /// The setter stops when _sheetSync.Offer rejects the row or when the row is unchanged.
    /// Otherwise it records the choice with Chosen and refreshes the size and caption.
    /// </summary>
    public SheetItem PreviewSheet {
      get { return _sheetSync.Shown(_previewSheet); }
      set {
        if (!_sheetSync.Offer(value)) return;
        if (!Set(ref _previewSheet, value)) return;
        _sheetSync.Chosen(value);
        OnChanged(nameof(PreviewWidthMm));
        OnChanged(nameof(PreviewHeightMm));
        OnChanged(nameof(PreviewCaption));
      }
    }
    /// <summary>
    /// A row with a zero or negative width, for example from an undetected format, falls back to
    /// the default.
    /// </summary>
    public double PreviewWidthMm {
      get { return _previewSheet != null && _previewSheet.WidthMm > 0 ? _previewSheet.WidthMm : DefaultPreviewWidthMm; }
    }
    public double PreviewHeightMm {
      get { return _previewSheet != null && _previewSheet.HeightMm > 0 ? _previewSheet.HeightMm : DefaultPreviewHeightMm; }
    }
    /// <summary>
    /// Example caption: format "A1" with zoom at 75 gives "A1 · масштаб 75%". With no preview row,
    /// the conditional A3 label is used.
    /// </summary>
    public string PreviewCaption {
      get {
        var fmt = _previewSheet != null ? _previewSheet.DetectedFormat : "A3 (гор., условно)";
        var fit = IsZoom ? "масштаб " + Settings.ZoomPercent + "%" : "вписан в лист";
        return fmt + " · " + fit;
      }
    }

    public bool HideScopeBoxes { get { return Settings.HideScopeBoxes; } set { Settings.HideScopeBoxes = value; OnChanged(nameof(HideScopeBoxes)); } }
    public bool HideCropBoundaries { get { return Settings.HideCropBoundaries; } set { Settings.HideCropBoundaries = value; OnChanged(nameof(HideCropBoundaries)); } }
    public bool HideRefWorkPlanes { get { return Settings.HideRefWorkPlanes; } set { Settings.HideRefWorkPlanes = value; OnChanged(nameof(HideRefWorkPlanes)); } }
    public bool HideUnreferencedViewTags { get { return Settings.HideUnreferencedViewTags; } set { Settings.HideUnreferencedViewTags = value; OnChanged(nameof(HideUnreferencedViewTags)); } }

    public int PdfTimeoutMinutes { get { return Settings.PdfTimeoutMinutes; } set { Settings.PdfTimeoutMinutes = value; OnChanged(nameof(PdfTimeoutMinutes)); } }
    /// <summary>
    /// Only a floor of one minute applies. For example "0" stores 1, while unparsable text keeps
    /// the old value.
    /// </summary>
    public string PdfTimeoutText {
      get { return Settings.PdfTimeoutMinutes.ToString(); }
      set { int v; if (int.TryParse(value, out v)) Settings.PdfTimeoutMinutes = Math.Max(1, v); OnChanged(nameof(PdfTimeoutText)); }
    }

    /// <summary>
    /// Changed exclusions can change which title block decides a sheet's format. Re-detection reads
    /// the document, so it is posted through InRevit.
    /// </summary>
    public string TitleBlockExclusions {
      get { return Settings.TitleBlockExclusions; }
      set {
        if (Settings.TitleBlockExclusions == value) return;
        Settings.TitleBlockExclusions = value;
        OnChanged(nameof(TitleBlockExclusions));
        InRevit("пересчёт форматов листов", RedetectFormats);
      }
    }

    public bool ViewLinksInBlue { get { return Settings.ViewLinksInBlue; } set { Settings.ViewLinksInBlue = value; OnChanged(nameof(ViewLinksInBlue)); } }
    public bool MaskCoincidentLines { get { return Settings.MaskCoincidentLines; } set { Settings.MaskCoincidentLines = value; OnChanged(nameof(MaskCoincidentLines)); } }
    public bool ReplaceHalftoneWithThinLines { get { return Settings.ReplaceHalftoneWithThinLines; } set { Settings.ReplaceHalftoneWithThinLines = value; OnChanged(nameof(ReplaceHalftoneWithThinLines)); } }
    public bool BwColorExceptions { get { return Settings.BwColorExceptions; } set { Settings.BwColorExceptions = value; OnChanged(nameof(BwColorExceptions)); } }
    public bool BwKeepRasterColor { get { return Settings.BwKeepRasterColor; } set { Settings.BwKeepRasterColor = value; OnChanged(nameof(BwKeepRasterColor)); } }
    public string BwColorExceptionNames { get { return Settings.BwColorExceptionNames; } set { Settings.BwColorExceptionNames = value; OnChanged(nameof(BwColorExceptionNames)); } }
    public bool IsBwMode { get { return Settings.Color == ColorMode.BlackWhite || Settings.Color == ColorMode.GrayScale; } }

    public bool DwgExportViewsAsExternalRefs { get { return Settings.DwgExportViewsAsExternalRefs; } set { Settings.DwgExportViewsAsExternalRefs = value; OnChanged(nameof(DwgExportViewsAsExternalRefs)); } }
    public bool DeletePcpFiles { get { return Settings.DeletePcpFiles; } set { Settings.DeletePcpFiles = value; OnChanged(nameof(DeletePcpFiles)); } }

    public bool IsPdfSection { get { return Settings.ExportPdf || Settings.ExportCombinedPdf; } }

    private string _selectedProfile;
    /// <summary>
    /// The placeholder clears the name box. A null or blank value changes nothing else and posts no
    /// job. Any other name fills the box and is loaded.
    /// </summary>
    public string SelectedProfile {
      get { return _selectedProfile; }
      set {
        if (!Set(ref _selectedProfile, value)) return;
        if (value == NoProfile) ProfileName = string.Empty;
        else if (!string.IsNullOrWhiteSpace(value)) ProfileName = value;
        else return;
        InRevit("применение профиля настроек", ApplySelectedProfile);
      }
    }
    /// <summary>
    /// The name is read when the queued job runs, not when it was posted, so the most recent
    /// selection is the one applied.
    /// </summary>
    private void ApplySelectedProfile() {
      var name = _selectedProfile;
      if (name == NoProfile) ResetToDefaults();
      else if (!string.IsNullOrWhiteSpace(name)) LoadProfile(name);
    }
    public string ProfileName {
      get { return _profileName; }
      set { Set(ref _profileName, value); }
    }
    private string _profileName = string.Empty;

    // ---------------- состояние окна ----------------
    public int GroupTick {
      get { return _groupTick; }
      private set { Set(ref _groupTick, value); }
    }

    public int SelectedCount {
      get { return _selectedCount; }
      private set {
        if (Set(ref _selectedCount, value)) { OnChanged(nameof(HasSelection)); OnChanged(nameof(SelectionSummary)); }
      }
    }
    public bool HasSelection { get { return _selectedCount > 0; } }
    public string SelectionSummary {
      get { return _selectedCount != 0 ? _selectedCount + " выбрано" : "Ничего не выбрано"; }
    }

    public bool IsNoSheetsAtAll { get { return Sheets.Count == 0; } }
    /// <summary>
    /// True only when sheets exist but the filter hides all of them. This keeps "no results" apart
    /// from IsNoSheetsAtAll.
    /// </summary>
    public bool IsFilterEmpty { get { return Sheets.Count > 0 && !SheetsView.Cast<object>().Any(); } }

    public bool ExportSucceeded {
      get { return _exportSucceeded; }
      private set { Set(ref _exportSucceeded, value); }
    }

    /// <summary>
    /// A non-empty status stays visible for 4 seconds. Stopping and restarting the timer gives each
    /// new message the full 4 seconds. An empty or null status hides at once. The timer is created
    /// on first use.
    /// </summary>
    public string Status {
      get { return _status; }
      set {
        Set(ref _status, value);
        if (string.IsNullOrEmpty(value)) { StatusVisible = false; return; }
        StatusVisible = true;
        if (_statusTimer == null) {
          _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
          _statusTimer.Tick += (s, e) => { StatusVisible = false; _statusTimer.Stop(); };
        }
        _statusTimer.Stop();
        _statusTimer.Start();
      }
    }
    public bool StatusVisible {
      get { return _statusVisible; }
      private set { Set(ref _statusVisible, value); }
    }

    public string ToastMessage {
      get { return _toastMessage; }
      private set { Set(ref _toastMessage, value); }
    }
    public bool ToastVisible {
      get { return _toastVisible; }
      private set { Set(ref _toastVisible, value); }
    }

    /// <summary>
    /// Works like the Status timer, but with 2 seconds: a repeated toast restarts the countdown
    /// instead of stacking timers.
    /// </summary>
    private void ShowToast(string message) {
      ToastMessage = message;
      ToastVisible = true;
      if (_toastTimer == null) {
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _toastTimer.Tick += (s, e) => { _toastTimer.Stop(); ToastVisible = false; };
      }
      _toastTimer.Stop();
      _toastTimer.Start();
    }

    public ICommand SelectAllCommand { get; }
    public ICommand SelectNoneCommand { get; }
    public ICommand BrowseCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand ImportSettingsCommand { get; }
    public ICommand ExportSettingsCommand { get; }
    public ICommand SaveProfileCommand { get; }
    public ICommand DeleteProfileCommand { get; }
    public ICommand ClearFilterCommand { get; }
    public ICommand AddPaperFormsCommand { get; }

    /// <summary>
    /// One gate per job description, so different kinds of job do not block each other, while
    /// repeats of the same kind share a gate.
    /// </summary>
    private readonly Dictionary<string, WorkGate> _queued = new Dictionary<string, WorkGate>();

    // одно место перехода из окна в ревит
    private void InRevit(string what, Action action) {
      // The description doubles as the gate key. While that gate reports busy, a new request is
      // dropped instead of queued. The work itself runs later through RevitQueue, with the window
      // as owner.
      WorkGate gate;
      if (!_queued.TryGetValue(what, out gate)) { gate = new WorkGate(); _queued.Add(what, gate); }
      if (gate.Busy) return;
      RevitQueue.Post(OwnerWindow, gate, _ => action(), what);
    }

    private void ApplyPrinterIfPrinting() {
      if (Settings.Method == ExportMethod.Printer) ApplyPrinter();
    }

    // ---------------- построение справочников ----------------
    private void BuildOptionLists() {
      // The first option, with an empty value, stands for the active DWG setup. Setups with a null
      // name get no option.
      DwgSetups.Add(new Option<string>(string.Empty, "Активная настройка"));
      var setups = DwgSettingsProvider.ListSetups(_doc);
      foreach (var setup in setups)
        if (setup.Value != null) DwgSetups.Add(new Option<string>(setup.Value, setup.Value));
      // This first snapshot is what the first RefreshDwgSetups compares against.
      RememberDwgSetups(setups);

      MethodOptions = ExportOptions.Methods();
      NormalizeMethod();
      ColorOptions = ExportOptions.Colors();
      ColorOverrideOptions = ExportOptions.ColorOverrides();
      RasterOptions = ExportOptions.Raster();
      GraphicsOptions = ExportOptions.Graphics();
      FitOptions = ExportOptions.Fit();
      PlacementOptions = ExportOptions.Placements();
    }

    // ---------------- печать: сопоставление бумаги ----------------
    private void ApplyPrinter() {
      // With no printer chosen, nothing happens and the previous resolver stays.
      if (string.IsNullOrEmpty(_selectedPrinter)) return;
      try {
        var pm = _doc.PrintManager;
        pm.SelectNewPrintDriver(_selectedPrinter);
        // The Apply call is kept right after the driver change. The Russian comment above gives
        // its reason.
        pm.Apply(); // без этого принтер сбрасывается при закрытии диалога печати

        // A new resolver is built for each printer, so paper names always come from the driver
        // just selected.
        _resolver = new PaperSizeResolver(pm);
        AvailablePaperNames = _resolver.AvailableNames;

        foreach (var sheet in Sheets) {
          // A sheet with no detected ISO format, or one the printer has no paper for, is flagged
          // NeedsManual and keeps whatever paper name it had.
          var paper = string.IsNullOrEmpty(sheet.IsoFormat) ? null : _resolver.Resolve(sheet.IsoFormat);
          if (paper != null) { sheet.SelectedPaperName = paper.Name; sheet.NeedsManual = false; }
          else sheet.NeedsManual = true;
        }
      } catch (Exception ex) {
        Status = "Не удалось выбрать принтер: " + RevitErrors.Explain(ex);
      }
    }

    /// <summary>
    /// Runs as a queued job after the exclusions change. Paper is rematched only when printing with
    /// a resolver present.
    /// </summary>
    private void RedetectFormats() {
      DetectAll();
      // формат мог смениться — бумагу подберём заново
      if (Settings.Method == ExportMethod.Printer && _resolver != null) {
        foreach (var sheet in Sheets) {
          var paper = string.IsNullOrEmpty(sheet.IsoFormat) ? null : _resolver.Resolve(sheet.IsoFormat);
          if (paper != null) { sheet.SelectedPaperName = paper.Name; sheet.NeedsManual = false; }
          else sheet.NeedsManual = true;
        }
      }
      GroupTick++;
    }

    /// <summary>
    /// Title blocks are collected afresh, so elements added since the last scan count, and the
    /// user's exclusions apply.
    /// </summary>
    private void DetectAll() {
      _titleBlocks = FormatDetector.CollectTitleBlocks(_doc);
      _blockSheets = OwnersOf(_titleBlocks);
      var exclusions = FormatDetector.ParseExclusions(Settings.TitleBlockExclusions);
      foreach (var sheet in Sheets)
        FormatDetector.Detect(sheet, _titleBlocks, exclusions, 5.0);
    }

    /// <summary>
    /// Paper names are dropped for every row and the paper list is emptied, so a non-printer method
    /// carries no stale paper.
    /// </summary>
    private void ClearPaper() {
      foreach (var sheet in Sheets) sheet.SelectedPaperName = null;
      AvailablePaperNames = new List<string>();
    }

    private void SetAll(bool value) { BulkSelect(Sheets, value); }

    // одним проходом, иначе на двух тысячах строк лавина пересчётов
    private void BulkSelect(IEnumerable<SheetItem> items, bool value) {
      // Without the flag, each of N rows would recount all N rows, for example 2000 × 2000 checks.
      // With it, there is a single recount after the loop.
      _suppressRecompute = true;
      foreach (var sheet in items) sheet.IsSelected = value;
      _suppressRecompute = false;
      RecomputeSelectedCount();
      GroupTick++;
      CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Only IsSelected matters here. Other row properties do not affect the count or the export
    /// command.
    /// </summary>
    private void Sheet_PropertyChanged(object sender, PropertyChangedEventArgs e) {
      if (e.PropertyName != "IsSelected") return;
      if (_suppressRecompute) return;
      RecomputeSelectedCount();
      GroupTick++;
      CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// A full recount over every row, filtered or not, so hidden selected rows still count.
    /// </summary>
    private void RecomputeSelectedCount() {
      SelectedCount = Sheets.Count(s => s.IsSelected);
    }

    // вызывается из заголовка группы: отметить всё, что видно в этой группе
    public void SetGroupSelection(IEnumerable<SheetItem> groupItems, bool value) {
      BulkSelect(groupItems, value);
    }

    /// <summary>
    /// The dialog opens at the current folder only if that folder still exists.
    /// </summary>
    private void BrowseFolder() {
      using (var dialog = new D::FolderBrowserDialog()) {
        if (!string.IsNullOrEmpty(OutputFolder) && Directory.Exists(OutputFolder))
          dialog.SelectedPath = OutputFolder;
        if (dialog.ShowDialog() == D::DialogResult.OK)
          OutputFolder = dialog.SelectedPath;
      }
    }

    // ---------------- следим за документом ----------------
    public WatchMode WatchMode { get { return WatchMode.OnReturn; } }

    /// <summary>
    /// Returns false, so the watcher is told not to report this window's own edits.
    /// </summary>
    public bool WatchOwnEdits { get { return false; } }

    /// <summary>
    /// Takes one of two paths. A whole-document change rebuilds title blocks and merges every
    /// sheet. Otherwise only sheets that were deleted, changed, or hold changed title blocks are
    /// merged. DWG setups are refreshed when their settings changed, or when a remembered setup id
    /// was deleted.
    /// </summary>
    public void ModelChanged(ModelChange change) {
      if (_doc == null || change == null) return;
      var exclusions = FormatDetector.ParseExclusions(Settings.TitleBlockExclusions);

      // With a null scope, MergeSheets treats every row as in scope and re-detects all of them.
      if (change.Whole) {
        _titleBlocks = FormatDetector.CollectTitleBlocks(_doc);
        _blockSheets = OwnersOf(_titleBlocks);
        var gone = MergeSheets(SheetCollector.Sheets(_doc), null, null, null, exclusions);
        Say(gone, RefreshDwgSetups());
        return;
      }
      // Sheets deleted from the document among the rows' ids, and title blocks deleted among those
      // known from the last scan.
      var goneIds = change.DeletedOf(Sheets.Select(s => s.Id));
      var sheetChanged = change.ChangedOf(typeof(ViewSheet));
      var goneBlocks = change.DeletedOf(_blockSheets.Keys);
      var blockChanged = change.ChangedOf(BuiltInCategory.OST_TitleBlocks);
      var affected = goneIds.Count > 0 || sheetChanged.Count > 0 || goneBlocks.Count > 0 || blockChanged.Count > 0;
      string fromSheets = null;
      if (affected) {
        // TitleBlocksChanged also rebuilds both title-block maps. Unless a title block was deleted
        // or changed, the old maps stay.
        var extra = (goneBlocks.Count > 0 || blockChanged.Count > 0)
          ? TitleBlocksChanged(goneBlocks, blockChanged) : null;
        // The merge scope is every changed or deleted sheet number. Sheets touched only through
        // their title blocks are passed as extra, so they are re-detected without being merged.
        var touched = new HashSet<long>(sheetChanged.Select(ElementIds.Number));
        touched.UnionWith(goneIds.Select(ElementIds.Number));
        fromSheets = MergeSheets(SheetsOf(sheetChanged), touched, goneIds, extra, exclusions);
      }
      string fromSetups = null;
      // Setups are refreshed when a DWG export settings element changed, or when an id from the
      // last listing was deleted.
      if (change.Touches(typeof(ExportDWGSettings)) || change.DeletedAny(_dwgSetupIds))
        fromSetups = RefreshDwgSetups();
      Say(fromSheets, fromSetups);
    }

    /// <summary>
    /// The status is set only when the parts give a line, so a change with nothing to report leaves
    /// the current status alone.
    /// </summary>
    private void Say(params string[] parts) {
      var line = ReturnNotes.Line(parts);
      if (line != null) Status = line;
    }

    /// <summary>
    /// Ids that fail to resolve, are not sheets, or are no longer valid are skipped silently, one
    /// id at a time.
    /// </summary>
    private List<ViewSheet> SheetsOf(IEnumerable<ElementId> ids) {
      var result = new List<ViewSheet>();
      foreach (var id in ids) {
        try {
          var sheet = _doc.GetElement(id) as RD::ViewSheet;
          if (sheet != null && sheet.IsValidObject) result.Add(sheet);
        } catch { }
      }
      return result;
    }

    /// <summary>
    /// Returns the keys of sheets whose format may have changed. Lookups by block id use the old
    /// _blockSheets before the rebuild below, since deleted blocks are only found there. Changed
    /// types are matched against the rebuilt map.
    /// </summary>
    private HashSet<long> TitleBlocksChanged(ICollection<ElementId> goneBlocks,
                                             ICollection<ElementId> blocks) {
      var affected = new HashSet<long>();
      var types = new HashSet<long>();
      // A deleted block is traced to its former sheet through the old map.
      foreach (var id in goneBlocks)
        if (_blockSheets.ContainsKey(id)) affected.Add(ElementIds.Number(_blockSheets[id]));
      // A changed block instance marks both its previous sheet (old map) and its current owner
      // view, which covers a block moved to another sheet.
      foreach (var id in blocks) {
        if (_blockSheets.ContainsKey(id)) affected.Add(ElementIds.Number(_blockSheets[id]));
        Element element;
        try { element = _doc.GetElement(id); } catch { continue; }
        if (element == null) continue;
        // A changed type can affect every sheet that uses it, so types are collected and matched
        // after the rebuild.
        if (element is ElementType) types.Add(ElementIds.Number(id));
        else {
          ElementId apt = null;
          try { apt = element.OwnerViewId; } catch { }
          if (apt != null && apt != ElementId.InvalidElementId) affected.Add(ElementIds.Number(apt));
        }
      }
      // The rebuild happens only after the old-map lookups above.
      _titleBlocks = FormatDetector.CollectTitleBlocks(_doc);
      _blockSheets = OwnersOf(_titleBlocks);
      if (types.Count == 0) return affected;
      // Each sheet is added at most once. The break leaves that sheet's remaining blocks as soon
      // as one uses a changed type.
      foreach (var pair in _titleBlocks) foreach (var block in pair.Value) {
        long typeNumber;
        try { typeNumber = ElementIds.Number(block.GetTypeId()); } catch { continue; }
        if (types.Contains(typeNumber)) { affected.Add(ElementIds.Number(pair.Key)); break; }
      }
      return affected;
    }

    /// <summary>
    /// Merges fresh sheets into the rows through RowSync.Merge, rewires row handlers, re-detects
    /// formats where needed, reorders the list, and returns one note line about lost, returned and
    /// newly present sheets (or whatever ReturnNotes.Line builds).
    /// </summary>
    private string MergeSheets(IEnumerable<ViewSheet> fresh, ICollection<long> scope,
                               IEnumerable<ElementId> gone, HashSet<long> affected,
                               IList<string> exclusions) {
      // scoped is true when no scope is given, meaning a whole-document merge.
      var scoped = scope == null;
      // Each row's discipline is recorded before the merge, so rows whose group changed through
      // Refresh can be found afterwards.
      var sections = new Dictionary<SheetItem, string>();
      foreach (var row in Sheets) sections[row] = row.Discipline;
      // Placeholder and invalid sheets are filtered out by IsListed. Rows are matched by key,
      // which is the sheet id number. Unknown sheets become new rows, and matched rows are
      // refreshed from their sheet.
      var sync = RowSync.Merge(Sheets, (fresh ?? Enumerable.Empty<ViewSheet>()).Where(IsListed), scope,
        row => row.Key, sheet => ElementIds.Number(sheet.Id), sheet => new SheetItem(sheet),
        (row, sheet) => row.Refresh(sheet), _removed);
      // Removed rows are unhooked and returning rows are hooked, so each live row has exactly one
      // handler.
      foreach (var row in sync.Removed) row.PropertyChanged -= Sheet_PropertyChanged;
      foreach (var row in sync.Created.Concat(sync.Restored)) row.PropertyChanged += Sheet_PropertyChanged;
      // New and restored rows have no detected format from this pass, so they are always
      // re-detected, as are rows in a whole merge and those flagged by title-block changes.
      var reborn = new HashSet<SheetItem>(sync.Created.Concat(sync.Restored));
      foreach (var row in sync.Rows)
        if (scoped || reborn.Contains(row) || (affected != null && affected.Contains(row.Key)))
          Redetect(row, exclusions);
      // Only updated rows that existed before the merge can be looked up in the snapshot. Rows
      // with a different discipline are handed over for regrouping.
      var regrouped = sync.Updated.Where(r => !string.Equals(sections[r], r.Discipline, StringComparison.Ordinal)).ToList();

      ApplySheets(SheetRows.Ordered(sync.Rows), regrouped);

      // In a partial merge, a removed row counts as lost only if the document deleted its sheet. A
      // row removed for another reason, for example a sheet turned placeholder, is not reported. A
      // whole merge reports every removed selected row.
      var deleted = gone == null ? null : new HashSet<long>(gone.Select(ElementIds.Number));
      // Only selected rows are reported, since losing an unselected sheet changes no export.
      var lost = sync.Removed.Where(s => s.IsSelected && (deleted == null || deleted.Contains(s.Key))).ToList();
      foreach (var sheet in lost) _told.Gone(sheet.Key, sheet.Label, null);
      // Restored rows that were selected are reported as returned. New rows and unselected
      // restored rows are reported as present.
      var returned = _told.Back(sync.Restored.Where(s => s.IsSelected).Select(Told));
      var present = _told.Back(sync.Created.Concat(sync.Restored.Where(s => !s.IsSelected)).Select(Told));

      return ReturnNotes.Line(ReturnNotes.Deleted(lost.Select(s => s.Label).ToList()),
        ReturnNotes.Returned(returned), ReturnNotes.Present(present));
    }

    private static KeyValuePair<long, string> Told(SheetItem row) {
      return new KeyValuePair<long, string>(row.Key, row.Label);
    }

    /// <summary>
    /// A placeholder sheet, an invalid object, or any exception while checking keeps the sheet out
    /// of the rows.
    /// </summary>
    private static bool IsListed(ViewSheet sheet) {
      try { return sheet != null && sheet.IsValidObject && !sheet.IsPlaceholder; }
      catch { return false; }
    }

    /// <summary>
    /// _sheetSync applies the new order and regrouping and is handed both the preview setter and a
    /// callback that re-raises PreviewSheet. The dependent state is then refreshed.
    /// </summary>
    private void ApplySheets(IList<SheetItem> order, IEnumerable<SheetItem> regrouped) {
      _sheetSync.Apply(Sheets, order, regrouped, _previewSheet, row => { PreviewSheet = row; },
        () => OnChanged(nameof(PreviewSheet)));
      SheetsChanged();
    }

    /// <summary>
    /// Detection may rewrite NeedsManual, so the old format and flag are kept first. An unchanged
    /// format puts the flag back. A changed one, for example A3 to A2, is matched to paper again,
    /// and when no paper fits the row is flagged manual with its old paper name kept.
    /// </summary>
    private void Redetect(SheetItem row, IList<string> exclusions) {
      var oldIso = row.IsoFormat;
      var wasManual = row.NeedsManual;
      FormatDetector.Detect(row, _titleBlocks, exclusions, 5.0);

      // Outside the printer method, or before any printer was applied, only the format is updated.
      if (Settings.Method != ExportMethod.Printer || _resolver == null) return;

      if (string.Equals(oldIso, row.IsoFormat, StringComparison.Ordinal)) {
        // формат не сменился — прежняя отметка о ручном выборе бумаги остаётся
        row.NeedsManual = wasManual;
        return;
      }
      var paper = string.IsNullOrEmpty(row.IsoFormat) ? null : _resolver.Resolve(row.IsoFormat);
      if (paper != null) { row.SelectedPaperName = paper.Name; row.NeedsManual = false; }
      else row.NeedsManual = true;       // бумагу оставляем руке
    }

    /// <summary>
    /// Used when a selected sheet is found missing at export time. The row leaves the handler set
    /// but stays in the reserve for a later merge.
    /// </summary>
    private void Park(SheetItem row) {
      row.PropertyChanged -= Sheet_PropertyChanged;
      _removed.Keep(row.Key, row);
    }

    /// <summary>
    /// After a reorder, the preview row may have changed size or format, so its dependent
    /// properties are raised again.
    /// </summary>
    private void SheetsChanged() {
      GroupTick++;
      OnChanged(nameof(PreviewWidthMm)); OnChanged(nameof(PreviewHeightMm)); OnChanged(nameof(PreviewCaption));
      CommandManager.InvalidateRequerySuggested();
    }

    // ---------------- выбор настройки DWG ----------------
    private string RefreshDwgSetups() {
      // Lists setups again, rebuilds DwgSetups while reusing existing option objects, then lets
      // _dwgChoice decide whether the current name is kept, restored, replaced by the active
      // setup, or cleared. Returns a note for the status line, or null.
      var setups = DwgSettingsProvider.ListSetups(_doc);
      var current = Settings.DwgSetupName ?? string.Empty;

      // Finds the id that the current name had in the last listing. An empty current name, meaning
      // the active setup, has no id.
      long recent = 0;
      var hasRecent = false;
      foreach (var pair in _dwgSetupNames) {
        if (current.Length != 0 && string.Equals(pair.Value, current, StringComparison.Ordinal)) {
          recent = pair.Key; hasRecent = true; break;
        }
      }

      // Existing options indexed by value, so those still present are reused instead of recreated.
      var fresh = new Dictionary<string, Option<string>>(StringComparer.Ordinal);
      foreach (var option in DwgSetups)
        if (option != null && option.Value != null && !fresh.ContainsKey(option.Value)) fresh[option.Value] = option;
      // The active-setup option is always first, reusing the existing object when there is one.
      var wanted = new List<Option<string>> { fresh.TryGetValue(String.Empty, out var active) ? active : new Option<string>(String.Empty, "Активная настройка") };
      foreach (var setup in setups) {
        if (setup.Value == null) continue;
        Option<string> option;
        if (!fresh.TryGetValue(setup.Value, out option)) option = new Option<string>(setup.Value, setup.Value);
        if (!wanted.Contains(option)) wanted.Add(option);
      }
      // The flag is reset in finally, so an exception inside Apply cannot leave SelectedDwgSetup
      // ignoring user nulls.
      _syncingDwg = true;
      try { RowSync.Apply(DwgSetups, wanted); } finally { _syncingDwg = false; }

      // Current setup names by id number. Setups with a null id or name are left out.
      var byId = new Dictionary<long, string>();
      foreach (var setup in setups) if (setup.Key != null && setup.Value != null) byId[ElementIds.Number(setup.Key)] = setup.Value;
      string stale = null;
      // Kept and Returned put the remembered setup back by id. Replaced falls back to the active
      // setup and leaves a note. Any other outcome only clears a name that no longer exists.
      switch (_dwgChoice.Next(hasRecent, recent, byId.Keys, out var next)) {
        case ChoiceStep.Kept: Settings.DwgSetupName = byId[next]; break;
        case ChoiceStep.Returned:
          Settings.DwgSetupName = byId[next];
          stale = ReturnNotes.DwgBack(byId[next]);
          _told.Settled("настройка DWG");
          break;
        case ChoiceStep.Replaced:
          Settings.DwgSetupName = string.Empty;
          stale = ReturnNotes.DwgGone(current);
          _told.Replaced("настройка DWG", stale);
          break;
        default:
          // The remembered choice gave nothing to do. A name that no longer exists in the document
          // falls back to the active setup.
          if (current.Length > 0 && !byId.ContainsValue(current)) Settings.DwgSetupName = string.Empty;
          break;
      }
      // Raised every time, since the stored name may have been changed directly in Settings above.
      OnChanged(nameof(SelectedDwgSetup));
      // The snapshot is taken after the decision, so the next refresh compares against this
      // listing.
      RememberDwgSetups(setups);
      return stale;
    }

    /// <summary>
    /// Both snapshots are replaced, not merged. Entries with a null id are skipped, and a null name
    /// is still stored under its id.
    /// </summary>
    private void RememberDwgSetups(List<KeyValuePair<ElementId, string>> setups) {
      _dwgSetupIds = new List<ElementId>();
      _dwgSetupNames = new Dictionary<long, string>();
      foreach (var setup in setups) {
        if (setup.Key == null) continue;
        _dwgSetupIds.Add(setup.Key);
        _dwgSetupNames[ElementIds.Number(setup.Key)] = setup.Value;
      }
    }

    /// <summary>
    /// A block whose id cannot be read is skipped. If a block appears under two keys, the later key
    /// wins.
    /// </summary>
    private static Dictionary<ElementId, ElementId> OwnersOf(Dictionary<ElementId, List<Element>> titleBlocks) {
      var result = new Dictionary<ElementId, ElementId>();
      foreach (var pair in titleBlocks)
        foreach (var block in pair.Value) {
          try { result[block.Id] = pair.Key; } catch { }
        }
      return result;
    }

    /// <summary>
    /// Puts notes on sheets deleted but not yet reported in front of the given text, so saving
    /// settings also tells the user about them.
    /// </summary>
    private string Lead(string text) {
      return ReturnNotes.Line(ReturnNotes.Deleted(_told.TakeUntold()), _told.Tell(text));
    }

    // ---------------- экспорт ----------------
    private void DoExport() {
      // Steps in order: check formats; drop selected sheets missing from the document; refresh
      // rows; stop if nothing is selected; ask about overwriting; run each format; report and
      // maybe open the folder. IsRunning is cleared in finally whatever happens.
      if (!Settings.ExportPdf && !Settings.ExportCombinedPdf && !Settings.ExportDwg && !Settings.ExportDxf) {
        TelretiaDialog.Message(OwnerWindow, "Выберите хотя бы один формат вывода.", "AlraDex"); return;
      }

      // A selected row whose sheet no longer resolves is reported as gone, parked, and removed
      // from the list before anything is exported.
      var goneNow = Sheets.Where(s => s.IsSelected && s.FindIn(_doc) == null).ToList();
      if (goneNow.Count > 0) {
        foreach (var sheet in goneNow) { _told.Gone(sheet.Key, sheet.Label, null); Park(sheet); }
        ApplySheets(Sheets.Where(s => !goneNow.Contains(s)).ToList(), null);
      }
      // These notes lead the result message and are also used in the cancel status.
      var leading = _told.TakeUntold();
      var prefix = ReturnNotes.Skipped(leading);
      var freshDisp = false;
      var ret = new List<SheetItem>();
      // Rows whose Update reports a change may have moved to another discipline. Those are
      // collected for regrouping, and the list is reordered only if any row changed.
      foreach (var row in Sheets) {
        var formerGroup = row.Discipline;
        if (!row.Update()) continue;
        freshDisp = true;
        if (!string.Equals(formerGroup, row.Discipline, StringComparison.Ordinal)) ret.Add(row);
      }
      if (freshDisp) ApplySheets(SheetRows.Ordered(Sheets), ret);
      // With nothing left selected, the message explains any skipped sheets first.
      if (!Sheets.Any(s => s.IsSelected)) {
        TelretiaDialog.Message(OwnerWindow,
          prefix != null ? prefix + "\nВыгружать нечего." : "Не выбрано ни одного листа.", "AlraDex"); return;
      }

      // Папку и имена смотрим до выгрузки, чтобы спросить о перезаписи.
      var now = DateTime.Now;
      // One timestamp is shared by this check and by every format's run, so date-based subfolders
      // resolve the same way in both.
      var existed = ExistingTargets(now);
      if (existed.Count > 0) {
        var names = string.Join("\n", existed.Take(5).Select(Path.GetFileName));
        // At most five names are listed. For example eight existing files show five names plus "и
        // ещё 3".
        var more = existed.Count > 5 ? "\nи ещё " + (existed.Count - 5) : string.Empty;
        if (!TelretiaDialog.Confirm(OwnerWindow,
              "В папке уже есть файлы с такими именами: " + existed.Count
              + ".\n\n" + names + more + "\n\nПерезаписать их?", "AlraDex: экспорт листов")) {
          Status = ReturnNotes.Line(ReturnNotes.Deleted(leading), "Экспорт отменён, файлы в папке не тронуты."); return;
        }
      }

      // Pending DWG notes are added only when DWG or DXF is being written.
      var preface = ReturnNotes.Line(prefix, IsDwgOrDxf ? _told.Tell() : null);

      var files = new List<string>();
      var errors = new List<string>();
      var notes = new List<string>();

      Status = "Экспорт…";
      ExportSucceeded = false;
      IsRunning = true;
      // Any earlier stop request is cleared, so it cannot cancel this run.
      _cancelRequested = false;

      try {
        // Formats run in a fixed order: separate PDFs, combined PDF, DWG, DXF. Each one checks the
        // stop flag before starting.
        if (Settings.ExportPdf) RunFormat("PDF", OutputMode.SeparateFiles, MakePdfService, now, files, errors, notes);
        if (Settings.ExportCombinedPdf) RunFormat("PDF", OutputMode.CombinedPdf, MakePdfService, now, files, errors, notes);
        if (Settings.ExportDwg) RunFormat("DWG", null, () => new DwgExportService(_doc), now, files, errors, notes);
        if (Settings.ExportDxf) RunFormat("DXF", null, () => new DxfExportService(_doc), now, files, errors, notes);

        var outcome = ExportReport.Of(preface, files.Count, errors, notes);
        Status = outcome.Line;
        // Success is shown only when files were written and the report needs no details.
        ExportSucceeded = files.Count > 0 && !outcome.Detailed;
        // The folder of the first file is what gets opened, even when formats used different
        // subfolders.
        var folder = files.Count > 0 ? System.IO.Path.GetDirectoryName(files[0]) : null;
        // The Always setting opens the folder without asking. The report decides whether to show a
        // plain message or an open/close question instead.
        var open = files.Count > 0 && Settings.OpenFolder == OpenFolderMode.Always;
        var remember = false;
        var choice = outcome.Window(files.Count > 0, Settings.OpenFolder);
        if (choice == ReportWindow.Message) TelretiaDialog.Message(OwnerWindow, outcome.Text, "AlraDex: экспорт листов");
        else if (choice == ReportWindow.Ask) {
          open = TelretiaDialog.ConfirmRemember(OwnerWindow, outcome.Text, "Применять выбранное действие в дальнейшем",
            out remember, "AlraDex: экспорт листов", "Открыть папку", "Закрыть");
          // With remember ticked, the answer becomes Always or Never for later exports.
          if (remember) Settings.OpenFolder = open ? OpenFolderMode.Always : OpenFolderMode.Never;
        }
        if (open) OpenFolderInExplorer(folder);
      } catch (Exception ex) {
        // The preface is kept in the error message, so notes about skipped sheets are not lost.
        Status = "Ошибка: " + RevitErrors.Explain(ex);
        TelretiaDialog.Message(OwnerWindow, preface != null ? preface + "\n\n" + Status : Status, "AlraDex");
      } finally { IsRunning = false; }
    }

    /// <summary>True while an export runs; the window then asks it to stop rather than close.</summary>
    public bool IsRunning { get; private set; }
    /// <summary>
    /// Set by RequestCancel, cleared at the start of DoExport, and checked by RunFormat before each
    /// format.
    /// </summary>
    private bool _cancelRequested;

    /// <summary>The format being written finishes; the formats after it are left out of the run.</summary>
    public void RequestCancel() { _cancelRequested = true; }

    /// <summary>
    /// Predicts the files the export will write and returns those that already exist. Paths are
    /// compared ignoring case, so each file is listed once.
    /// </summary>
    private List<string> ExistingTargets(DateTime now) {
      var result = new List<string>();
      // Planned names come only from selected rows, using the same template the export uses.
      var names = FileNaming.Planned(Sheets.Where(s => s.IsSelected).ToList(), Settings.FileNameTemplate);

      // The folder is resolved the same way RunFormat resolves it. A folder that cannot be
      // resolved is skipped, not reported.
      void Check(string fmt, IEnumerable<string> fileNames, string ext) {
        string folder;
        try { folder = OutputPath.Resolve(Settings, fmt, _docTitle, now); }
        catch { return; }
        foreach (var name in fileNames) {
          try {
            var path = System.IO.Path.Combine(folder, name + ext);
            if (System.IO.File.Exists(path) &&
                !result.Contains(path, StringComparer.OrdinalIgnoreCase)) result.Add(path);
          } catch { }
        }
      }

      string projectTitle = null;
      try { projectTitle = _doc.Title; } catch { }

      if (Settings.ExportPdf) Check("PDF", names, ".pdf");
      // The combined file is named from the project title. The title stays null if reading it
      // throws.
      if (Settings.ExportCombinedPdf) Check("PDF", new[] { FileNaming.Combined(projectTitle) }, ".pdf");
      if (Settings.ExportDwg) Check("DWG", names, ".dwg");
      if (Settings.ExportDxf) Check("DXF", names, ".dxf");
      return result;
    }

    /// <summary>
    /// Runs one format and collects its files, errors and warnings into the shared lists. Failures
    /// are recorded instead of thrown, so the next format still runs.
    /// </summary>
    private void RunFormat(string fmt, OutputMode? mode, Func<IExportService> make, DateTime now,
                           List<string> files, List<string> errors, List<string> notes) {
      if (_cancelRequested) { notes.Add(fmt + ": экспорт остановлен."); return; }
      // The user's folder and mode are saved first, because each format writes its resolved
      // subfolder and mode into the shared Settings.
      var folder = Settings.OutputFolder;
      var exportMode = Settings.OutputMode;
      try {
        // The folder may differ per format, for example with subfolders by format.
        Settings.OutputFolder = OutputPath.Resolve(Settings, fmt, _docTitle, now);
        if (mode.HasValue) Settings.OutputMode = mode.Value;
        // The full row list goes to the service together with Settings.
        var r = make().Export(Sheets.ToList(), Settings);
        files.AddRange(r.Files); errors.AddRange(r.Errors); notes.AddRange(r.Warnings);
        // A failed result that lists no errors still leaves one error built from its message, so
        // the report does not read as a success.
        if (!r.Success && r.Errors.Count == 0 && !string.IsNullOrEmpty(r.Message))
          errors.Add(fmt + ": " + r.Message);
      } catch (Exception ex) {
        errors.Add(fmt + ": " + RevitErrors.Explain(ex));
      } finally { Settings.OutputFolder = folder; Settings.OutputMode = exportMode; }
    }

    private void NormalizeMethod() { }

    /// <summary>
    /// The printer method prints PDFs through the selected driver. Any other method uses the native
    /// PDF service.
    /// </summary>
    private IExportService MakePdfService() {
      return Settings.Method == ExportMethod.Printer
        ? (IExportService)new PdfPrintExportService(_doc)
        : new PdfNativeExportService(_doc);
    }

    /// <summary>
    /// The path is quoted so folders with spaces open correctly. A missing folder or a failed
    /// launch is ignored.
    /// </summary>
    private static void OpenFolderInExplorer(string folder) {
      try { if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder)) Process.Start("explorer.exe", "\"" + folder + "\""); }
      catch { }
    }

    // ---------------- файлы и профили настроек ----------------
    private void ExportSettingsToFile() {
      using (var dlg = new D::SaveFileDialog()) {
        dlg.Filter = "Настройки Sheet Exporter (*.xml)|*.xml";
        dlg.FileName = "sheet-exporter-settings.xml";
        if (dlg.ShowDialog() != D::DialogResult.OK) return;
        try {
          // Row marks are captured before saving, so the file carries the selection, colour
          // overrides and paper with it.
          CaptureSession();
          SettingsIO.Save(Settings, dlg.FileName);
          Status = Lead("Настройки сохранены: " + dlg.FileName);
          ShowToast("Настройки сохранены");
        } catch (Exception ex) {
          TelretiaDialog.Message(OwnerWindow, "Не удалось сохранить настройки: " + RevitErrors.Explain(ex), "AlraDex");
        }
      }
    }

    private void ImportSettingsFromFile() {
      using (var dlg = new D::OpenFileDialog()) {
        dlg.Filter = "Настройки Sheet Exporter (*.xml)|*.xml";
        if (dlg.ShowDialog() != D::DialogResult.OK) return;
        try {
          // ApplyLoaded may return a note about profile marks, which is added to the status.
          var note = ApplyLoaded(SettingsIO.Load(dlg.FileName));
          Status = "Настройки загружены: " + dlg.FileName + (note == null ? "" : ". " + note);
          ShowToast("Настройки загружены");
        } catch (Exception ex) {
          TelretiaDialog.Message(OwnerWindow, "Не удалось загрузить настройки: " + RevitErrors.Explain(ex), "AlraDex");
        }
      }
    }

    private void LoadProfile(string name) {
      try {
        var loaded = ProfileManager.Load(name);
        // Failing to find the profile, or a null load, leaves the settings as they are.
        var note = loaded == null ? null : ApplyLoaded(loaded);
        if (note != null) Status = note;
      } catch (Exception ex) {
        Status = "Профиль не загружен: " + RevitErrors.Explain(ex);
      }
    }

    private void ResetToDefaults() {
      // Fresh defaults except for the output folder and printer, which stay as they were.
      var defaults = new ExportSettings {
        OutputFolder = Settings.OutputFolder,
        PrinterName = Settings.PrinterName
      };
      Settings.CopyFrom(defaults);
      // The reset has no row snapshot, so later loads do not restore stale marks from it.
      Settings.HasSessionSnapshot = false;

      // Remembered DWG state goes with the old settings.
      _dwgChoice.Forget();
      _told.Settled("настройка DWG");
      // Formats are detected again because the default exclusions may differ from the old ones.
      DetectAll();
      if (Settings.Method == ExportMethod.Printer) ApplyPrinter();
      else ClearPaper();
      RaiseAllPropertiesChanged();
      Status = "Настройки сброшены на стандартные.";
    }

    private void AddPaperForms() {
      // The script is looked up in the folder of the running assembly, and the path is shown to
      // the user before it is run.
      var script = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, "Add-PaperForms.ps1");
      if (!File.Exists(script)) {
        TelretiaDialog.Message(OwnerWindow, "Скрипт Add-PaperForms.ps1 не найден рядом с плагином:\n" + script, "AlraDex"); return;
      }
      if (!TelretiaDialog.Confirm(OwnerWindow,
            "Добавит нестандартные (удлинённые, ГОСТ) форматы бумаги в систему печати Windows для метода печати через принтер.\n\n"
            + "Потребуются права администратора (выскочит запрос UAC). Скрипт открыт для проверки:\n" + script
            + "\n\nЗапустить?", "AlraDex: форматы листов")) {
        return;
      }
      try {
        // ShellExecute, а не просто Process.Start: чтобы окно могло поднять UAC
        Process.Start(new ProcessStartInfo { FileName = "powershell.exe", Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\"", UseShellExecute = true });
        Status = "Запущен скрипт форматов, подтвердите UAC.";
      } catch (Exception ex) {
        TelretiaDialog.Message(OwnerWindow, "Не удалось запустить скрипт: " + RevitErrors.Explain(ex), "AlraDex");
      }
    }

    private void SaveProfile() {
      // The typed name wins, and the selected profile is used only when the box is blank.
      var name = string.IsNullOrWhiteSpace(ProfileName) ? SelectedProfile : ProfileName;
      if (string.IsNullOrWhiteSpace(name)) {
        TelretiaDialog.Message(OwnerWindow, "Введите имя профиля.", "AlraDex"); return;
      }
      try {
        CaptureSession();
        ProfileManager.Save(name, Settings);
        RefreshProfiles();
        // The field is set directly, so the SelectedProfile setter does not post a reload of the
        // profile just saved.
        _selectedProfile = name; OnChanged(nameof(SelectedProfile));
        Status = Lead("Профиль сохранён: " + name);
        ShowToast("Профиль сохранён");
      } catch (Exception ex) {
        TelretiaDialog.Message(OwnerWindow, "Не удалось сохранить профиль: " + RevitErrors.Explain(ex), "AlraDex");
      }
    }

    private void DeleteProfile() {
      if (string.IsNullOrWhiteSpace(SelectedProfile)) return;
      // RefreshProfiles rebuilds the list afterwards, so the deleted name disappears from it.
      ProfileManager.Delete(SelectedProfile);
      RefreshProfiles();
      Status = "Профиль удалён.";
    }

    private void RefreshProfiles() {
      Profiles.Clear();
      // The placeholder is always the first entry, whatever profiles exist.
      Profiles.Add(NoProfile);
      foreach (var name in ProfileManager.List()) Profiles.Add(name);
    }

    private void CaptureSession() {
      Settings.HasSessionSnapshot = true;
      // Only rows that are selected or carry a colour override are stored. Paper is stored only
      // for selected rows.
      Settings.SheetStates = Sheets
        .Where(s => s.IsSelected || s.ColorOverride.HasValue)
        .Select(s => new SheetSession {
          Number = s.SheetNumber,
          Selected = s.IsSelected,
          Color = s.ColorOverride,
          Paper = s.IsSelected ? s.SelectedPaperName : null
        })
        .ToList();
    }

    // Отметки восстанавливаются по номеру листа; листы вне профиля теряют отметку.
    private string RestoreSession() {
      // Without a snapshot, row marks are not touched.
      if (!Settings.HasSessionSnapshot) return null;
      // Entries without a number are dropped, and for duplicate numbers, compared ignoring case,
      // the first entry wins.
      var byNum = (Settings.SheetStates ?? new List<SheetSession>())
        .Where(x => !string.IsNullOrEmpty(x.Number))
        .GroupBy(x => x.Number, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
      var present = Sheets.Count(s => s.SheetNumber != null && byNum.ContainsKey(s.SheetNumber));
      // If the snapshot names sheets and none of them are here, the marks stay as they are instead
      // of clearing every row.
      if (byNum.Count > 0 && present == 0)
        return "Листы из профиля в этом проекте не найдены, отметки листов оставлены как были.";
      var cleared = 0;
      // Many rows change at once, so per-row recounts are suppressed and the count is taken once
      // after the loop.
      _suppressRecompute = true;
      foreach (var sheet in Sheets) {
        SheetSession state;
        if (sheet.SheetNumber != null && byNum.TryGetValue(sheet.SheetNumber, out state)) {
          sheet.IsSelected = state.Selected;
          sheet.ColorOverride = state.Color;
          if (!string.IsNullOrEmpty(state.Paper)) sheet.SelectedPaperName = state.Paper;
        } else {
          // Rows outside the snapshot lose their selection but keep their colour override.
          if (sheet.IsSelected) cleared++;
          sheet.IsSelected = false;
        }
      }
      _suppressRecompute = false;
      RecomputeSelectedCount();
      GroupTick++;
      CommandManager.InvalidateRequerySuggested();
      var notes = new List<string>();
      if (cleared > 0) notes.Add("снята отметка с листов вне профиля: " + cleared);
      // Example: ten numbers in the snapshot with seven found gives three missing. Three selected
      // rows outside it gives three cleared.
      var missing = byNum.Count - present;
      if (missing > 0) notes.Add("листов профиля нет в проекте: " + missing);
      return notes.Count == 0 ? null : "Отметки из профиля: " + string.Join(", ", notes) + ".";
    }

    /// <summary>
    /// The order matters. Settings are copied, formats are detected with the new exclusions, the
    /// DWG choice is reset, the printer and paper are applied, and only then are row marks
    /// restored, so stored paper names override the automatic match.
    /// </summary>
    private string ApplyLoaded(ExportSettings loaded) {
      if (loaded == null) return null;
      Settings.CopyFrom(loaded);
      NormalizeMethod();
      DetectAll();

      _dwgChoice.Forget();
      _told.Settled("настройка DWG");
      // A setup name that is not among the current options falls back to the active setup.
      if (DwgSetups != null && !DwgSetups.Any(o => o.Value == Settings.DwgSetupName))
        Settings.DwgSetupName = string.Empty;

      // The loaded printer wins. A profile without one takes the printer currently selected.
      if (!string.IsNullOrEmpty(Settings.PrinterName)) _selectedPrinter = Settings.PrinterName;
      else Settings.PrinterName = _selectedPrinter;
      if (Settings.Method == ExportMethod.Printer) ApplyPrinter();
      else ClearPaper();
      var sessionNote = RestoreSession();

      RaiseAllPropertiesChanged();
      return sessionNote;
    }

    private void RaiseAllPropertiesChanged() {
      // An empty property name tells WPF bindings that every property changed, so the whole window
      // re-reads.
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    // ---------------- разное ----------------
    private string GuessOutputFolder() {
      // Uses the document's own folder. An unsaved document, with an empty path, or an error falls
      // back to the user's documents folder.
      try {
        var path = _doc.PathName;
        if (!string.IsNullOrEmpty(path)) return Path.GetDirectoryName(path);
      } catch { }
      return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
    }

    private static string SafeTitle(RD.Document doc) {
      try { return doc.Title; } catch { return "Document"; }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnChanged(string name) {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
    /// <summary>
    /// Equal values return false and raise nothing. Otherwise the field is written and the calling
    /// property's name is raised.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null) {
      if (EqualityComparer<T>.Default.Equals(field, value)) return false;
      field = value; OnChanged(name); return true;
    }
  }
}
