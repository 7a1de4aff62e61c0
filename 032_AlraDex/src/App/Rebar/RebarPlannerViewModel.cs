/*
 * View model for a WPF panel that plans Revit rebar. When the mode is Linear it places bars and
 * stirrups in columns and beams; otherwise it places area reinforcement in floors, walls and
 * foundations. Host elements come from the current selection or from the whole model and are shown
 * as SelectionItem rows, while the bar, hook and area type lists are kept in step with the
 * document. Numeric text fields redraw a small schematic as they change. Model edits arrive
 * through Matters and ModelChanged, which stage deleted and modified ids, park vanished rows in
 * _droppedRows and restore them if their element returns, while Reload rebuilds everything. Build
 * parses the fields into settings, confirms any replacement of existing rebar, calls the builders
 * and then reloads and reports.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.Core.Elements;
using AlraDex.Core.Presets;
using AlraDex.Reinforcement.Models;
using AlraDex.Reinforcement.Services;
using AlraDex.Reinforcement.ViewModels;
using Resources;
using CatalogItem = App.Rebar.RebarCatalog.CatalogItem;

namespace App.Rebar
{
    public partial class RebarPlannerViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance
    {
        private const string DialogTitle = "AlraDex: Армирование";

        private const string MainWhat = "Тип стержня";
        private const string StirrupWhat = "Тип стержня хомутов";
        private const string HookWhat = "Тип отгиба";
        private const string AreaWhat = "Тип армирования по площади";

        /// <summary>Верхний предел изменённых элементов, которые описываются сразу.</summary>
        private const int DescribeLimit = 200;

        /// <summary>Бюджет времени на описание строк при живом обновлении.</summary>
        private const int DescribeBudgetMs = 150;

        /// <summary>Сечение в схеме: положение и размер рамки.</summary>
        private const double SecRectLeft = 16, SecRectTop = 14, SecRectW = 104, SecRectH = 78;

        /// <summary>Масштаб схемы: 0,2 пикселя на миллиметр защитного слоя.</summary>
        private const double CoverPxPerMm = 0.2;

        /// <summary>
        /// Lower and upper bounds, in pixels, for the drawn cover inset, whatever cover is typed.
        /// </summary>
        private const double CoverPxMin = 4, CoverPxMax = 22;

        /// <summary>
        /// Cover drawn when the field is blank or not positive. It is also the divisor that turns
        /// stirrup spacing into a tick count in RecomputeStirrupMetrics.
        /// </summary>
        private const double NominalCoverMm = 25;

        /// <summary>
        /// Margin by which the hoop hit rectangle (HoopHit*) extends past the cover inset on every
        /// side.
        /// </summary>
        private const double HoopHit = 5;

        /// <summary>
        /// Caps the bar dots drawn per side of the section, and also the number of failures Build
        /// lists in its dialog.
        /// </summary>
        private const int MaxBarsPerSide = 10;

        /// <summary>
        /// BarInsideHoop is the distance from the cover inset to the centre line of the corner
        /// bars.
        /// </summary>
        private const double BarDotSize = 5.6, BarInsideHoop = 3.8;

        /// <summary>
        /// Frame of the side view. Its vertical extent, 118 to 142, is what SideBarTopY and
        /// SideBarBottomY are measured from.
        /// </summary>
        private const double SideRectLeft = 16, SideRectW = 208;
        private const double SideRectTop = 118, SideRectH = 24;

        /// <summary>
        /// Also used as the smallest tick count in the uncondensed side view.
        /// </summary>
        private const double SideTickAbove = 5;

        /// <summary>
        /// Vertical gap between the side frame and the drawn main bar, giving Y values 123 and 137.
        /// </summary>
        private const double SideBarInset = 5;

        /// <summary>
        /// Added to the extension stub so an extended bar visibly passes the end ticks.
        /// </summary>
        private const double SideEndInset = 4;

        /// <summary>
        /// Extension is drawn at 0.04 px per mm and capped at 14 px. For example, 100 mm gives 4 px
        /// and 1000 mm gives 14 px.
        /// </summary>
        private const double ExtensionPxPerMm = 0.04;
        private const double ExtensionPxMax = 14;

        /// <summary>
        /// Upper clamp on the number of ticks in the uncondensed side view.
        /// </summary>
        private const int MaxSideTicks = 16;

        /// <summary>
        /// Backing fields for the computed schematic geometry. They are written only through the
        /// private setters, so every change raises PropertyChanged.
        /// </summary>
        private double _coverInsetLeft, _coverInsetTop, _coverInsetW, _coverInsetH;
        private PointCollection _coverDimPoints;
        private bool _condenseVisible;
        private PointCollection _leftZonePoints, _rightZonePoints;
        private double _sideBarX1, _sideBarX2;
        private string _toastMessage;
        private bool _toastVisible;
        /// <summary>
        /// Set when a live update stops describing rows early. A full Reload clears it, and
        /// ComposeStatus reports it while it is set.
        /// </summary>
        private bool _stale;

        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        private readonly InterpolationMode _target;
        private readonly DispatcherTimer _toastTimer;
        /// <summary>
        /// Where rows come from: the Revit selection or every host element of the mode's
        /// categories.
        /// </summary>
        private ValueSource _source;
        private ConflictPolicy _existing;
        /// <summary>
        /// Catalog snapshots from the last ReloadTypes. ResolveChoice needs the previous snapshot
        /// to turn a selected name back into an id, so they are replaced only after resolving.
        /// </summary>
        private List<CatalogItem> _barTypes = new List<CatalogItem>();
        private List<CatalogItem> _hookTypes = new List<CatalogItem>();
        private List<CatalogItem> _areaTypes = new List<CatalogItem>();
        private List<ElementId> _shapeIds = new List<ElementId>();

        /// <summary>
        /// One remembered id per combo box. A user edit calls Forget, and ReloadTypes asks each
        /// keeper how the choice fared against the new catalog.
        /// </summary>
        private readonly ChoiceKeeper<long> _mainChoice = new ChoiceKeeper<long>();
        private readonly ChoiceKeeper<long> _stirrupChoice = new ChoiceKeeper<long>();
        private readonly ChoiceKeeper<long> _hookChoice = new ChoiceKeeper<long>();
        private readonly ChoiceKeeper<long> _areaChoice = new ChoiceKeeper<long>();

        /// <summary>
        /// Строки, чьих элементов в модели сейчас нет.
        /// </summary>
        private readonly DroppedRows<SelectionItem> _droppedRows = new DroppedRows<SelectionItem>();

        /// <summary>
        /// Collects notices about replaced type choices and rows that disappeared or came back.
        /// Build passes its summary through Tell so pending notices reach the status line.
        /// </summary>
        private readonly GoneNotice<long> _untold = MessageFormatter.CreateFormatter();

        /// <summary>
        /// True while ReloadTypes rewrites the combo collections. The four type setters ignore
        /// writes during that time.
        /// </summary>
        private bool _syncing;

        /// <summary>
        /// Names shown in the combo boxes. The matching CatalogItem lists hold the ids.
        /// </summary>
        public ObservableCollection<string> BarTypes { get; } =  new ObservableCollection<string>();
        public ObservableCollection<string> HookTypes { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> AreaTypes { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Its Changed event refreshes command state, and while it is Busy the Build command is
        /// disabled.
        /// </summary>
        private readonly App.Store.BusyCounter _reload = new App.Store.BusyCounter();

        /// <summary>
        /// Numeric inputs are kept as text, so an invalid entry stays on screen. The schematic
        /// parses them leniently, and CollectSection or CollectArea validate them strictly at build
        /// time.
        /// </summary>
        private string _cover = StringTable.Text22();
        private string _mainBarType = string.Empty;
        private string _barsWidth = StringTable.Text23();
        private string _barsHeight = StringTable.Text23();
        private string _mainExtension = StringTable.Text22();
        private bool _makeStirrups = true;
        private string _stirrupBarType = string.Empty;
        private string _stirrupSpacing = StringTable.Text24();
        private string _edgeSpacing = StringTable.Text25();

        private string _edgeZone = StringTable.Text26();
        private string _stirrupHookType = string.Empty;
        private string _areaTypeName = string.Empty;
        private string _majorSpacing = StringTable.Text24();
        private string _minorSpacing = StringTable.Text24();
        private bool _bothLayers = true;

        public MeshScheme Mesh { get; } = new MeshScheme();

        private SchemeRole _coverDimRole = SchemeRole.Muted;
        private string _coverSchemeLabel = string.Empty;
        private string _barCountLabel = string.Empty;
        private string _roundBarsLabel = string.Empty;
        private string _stirrupSpacingLabel = string.Empty;
        private string _condenseLabel = string.Empty;
        private string _extensionLabel = string.Empty;

        private string _statusText = string.Empty;

        public RebarPlannerViewModel(UIDocument uidoc, InterpolationMode target)
        {
            _uidoc = uidoc;
            _doc = uidoc?.Document;
            _target = target;

            // Rows and the scheme collections are created first because ReloadTypes and the
            // Recompute methods below read or fill them.
            Rows = new ObservableCollection<SelectionItem>();
            Rows.CollectionChanged += OnRowsChanged;

            MainBarPoints = new ObservableCollection<DotPoint>();
            StirrupTicks  = new ObservableCollection<LineSegment>();

            SourceOptions = new List<ChoiceItem<ValueSource>>
            {
                 new ChoiceItem<ValueSource>(ValueSource.Selection, StringTable.Text27()),
                 new ChoiceItem<ValueSource>(ValueSource.Model, StringTable.Text28())
            };
            ExistingOptions = new List<ChoiceItem<ConflictPolicy>>
            {
                 new ChoiceItem<ConflictPolicy>(ConflictPolicy.Replace, StringTable.Text29()),
                 new ChoiceItem<ConflictPolicy>(ConflictPolicy.Skip, StringTable.Text30())
            };

            // Reload and Show pass no CanExecute. AddSelection is enabled only in Selection mode,
            // and Build is enabled through CanRunBuild.
            ReloadCommand = new RelayCommand(OnReload, null);
            AddSelectionCommand = new RelayCommand(OnAddSelection, CanAddSelection);
            ShowCommand = new RelayCommand(OnShow, null);
            BuildCommand = new RelayCommand(OnBuild, CanRunBuild);

            _reload.Changed += RefreshStatus;

            CheckAllCommand = new UiCommand(OnCheckAll, null);

            // The preset name is a string-table prefix followed by the mode, so linear and area
            // presets are named apart.
            Presets = new PresetBarViewModel(StringTable.Text31() + target.ToString(), CapturePreset, ApplyPreset);

            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            _toastTimer.Tick += OnToastTimeout;

            // ReloadTypes fills the combo lists and resolves the initial type names before the
            // schematic is drawn, and RefreshFromDocument then loads the rows.
            ReloadTypes(null);
            RecomputeSchemeMetrics();
            RecomputeStirrupMetrics();
            RecomputeMesh();
            RefreshFromDocument();
        }

        public Window OwnerWindow { get; set; }

        public ObservableCollection<SelectionItem> Rows { get; }

        public List<ChoiceItem<ValueSource>> SourceOptions { get; }

        public List<ChoiceItem<ConflictPolicy>> ExistingOptions { get; }

        public PresetBarViewModel Presets { get; }

        public ICommand ReloadCommand { get; }
        public ICommand AddSelectionCommand { get; }
        public ICommand CheckAllCommand { get; }
        public ICommand ShowCommand { get; }
        public ICommand BuildCommand { get; }

        public bool IsLinear => _target == InterpolationMode.Linear;

        public bool IsArea => _target == InterpolationMode.Area;

        public string Title => IsLinear ? StringTable.Text33() : StringTable.Text32();

        /// <summary>
        /// Area mode builds its text around the number 3 formatted with the current culture. Linear
        /// mode uses a fixed string.
        /// </summary>
        public string Hint
        {
            get
            {
                if (!IsLinear)
                    return StringTable.Text34() + 3d.ToString(StringTable.Text22(), CultureInfo.CurrentCulture) + StringTable.Text35();
                return StringTable.Text36();
            }
        }

        public ValueSource Source
        {
            get => _source;
            set
            {
                // Set returns false for an unchanged value, so picking the same source again does
                // not reload.
                if (!Set(ref _source, value)) return;
                Notify(StringTable.Text38());
                // Switching source always rebuilds the row list from the new source.
                OnReload(StringTable.Text39());
            }
        }

        public ConflictPolicy Existing { get => _existing; set { Set(ref _existing, value); } }

        public string Cover        { get => _cover;        set { if (Set(ref _cover, value)) { RecomputeSchemeMetrics(); RecomputeMesh(); } } }
        public string MainBarType
        {
            get => _mainBarType;
            set
            {
                // Writes from the view are ignored while ReloadTypes rewrites the lists, because
                // ReloadTypes assigns the field itself afterwards.
                if (_syncing) return;
                if (Set(ref _mainBarType, value))
                {
                    // A user pick replaces whatever id was remembered, so the next catalog change
                    // resolves from this name.
                    _mainChoice.Forget();
                    _untold.Settled(StringTable.Text43());
                    // CanBuild depends on the main bar type, so status and command state are
                    // refreshed.
                    RefreshStatus();
                }
            }
        }
        public string BarsWidth    { get => _barsWidth;    set { if (Set(ref _barsWidth, value))   RecomputeSchemeMetrics(); } }
        public string BarsHeight   { get => _barsHeight;   set { if (Set(ref _barsHeight, value))  RecomputeSchemeMetrics(); } }
        public string MainExtension{ get => _mainExtension;set { if (Set(ref _mainExtension, value)) RecomputeStirrupMetrics(); } }

        public bool MakeStirrups   { get => _makeStirrups; set { if (Set(ref _makeStirrups, value)) RecomputeStirrupMetrics(); } }
        public string StirrupBarType { get => _stirrupBarType; set {
                // Same guard and Forget pattern as MainBarType, for the stirrup bar type.
                if (_syncing) return;
                if (Set(ref _stirrupBarType, value))
                {
                    _stirrupChoice.Forget();
                    _untold.Settled(StringTable.Text49());
                }
            } }
        public string StirrupSpacing  { get => _stirrupSpacing;  set { if (Set(ref _stirrupSpacing, value))  RecomputeStirrupMetrics(); } }
        public string EdgeSpacing     { get => _edgeSpacing ;    set { if (Set(ref _edgeSpacing, value))     RecomputeStirrupMetrics(); } }
        public string EdgeZone        { get => _edgeZone ;       set { if (Set(ref _edgeZone, value))        RecomputeStirrupMetrics(); } }
        public string StirrupHookType { get => _stirrupHookType;  set {
                // The mesh preview receives whether a hook type is set, so it is redrawn after a
                // change.
                if (_syncing) return;
                if (Set(ref _stirrupHookType, value))
                {
                    _hookChoice.Forget();
                    _untold.Settled(StringTable.Text54());
                    RecomputeMesh();
                }
            } }

        public string AreaTypeName { get => _areaTypeName; set {
                // The area type is part of what Build needs, so command state is refreshed like
                // MainBarType.
                if (_syncing) return;
                if (Set(ref _areaTypeName, value))
                {
                    _areaChoice.Forget();
                    _untold.Settled(StringTable.Text56());
                    RefreshStatus();
                }
            } }
        public string MajorSpacing    { get => _majorSpacing;    set { if (Set(ref _majorSpacing, value))    RecomputeMesh(); } }
        public string MinorSpacing    { get => _minorSpacing;    set { if (Set(ref _minorSpacing, value))    RecomputeMesh(); } }
        public bool BothLayers        { get => _bothLayers;      set { Set(ref _bothLayers, value); } }

        #region Схема армирования

        /// <summary>
        /// Точки стержней схемы «Продольная»: внутри рамки хомутов.
        /// </summary>
        public ObservableCollection<DotPoint> MainBarPoints { get; }

        /// <summary>Засечки шагов схемы «Хомуты сбоку» — перестраиваются при каждом пересчёте.</summary>
        public ObservableCollection<LineSegment> StirrupTicks { get; }

        /// <summary>
        /// Rectangle inside the section frame that is left after subtracting the drawn cover on
        /// each side.
        /// </summary>
        public double CoverInsetLeft { get => _coverInsetLeft; private set => Set(ref _coverInsetLeft, value); }
        public double CoverInsetTop  { get => _coverInsetTop;  private set => Set(ref _coverInsetTop, value); }
        public double CoverInsetW    { get => _coverInsetW;    private set => Set(ref _coverInsetW, value); }
        public double CoverInsetH    { get => _coverInsetH;    private set => Set(ref _coverInsetH, value); }
        /// <summary>
        /// The hit rectangle is the inset grown by 5 px on every side. For a 40 mm cover, with
        /// inset left 24 and width 88, it is left 19 and width 98.
        /// </summary>
        public double HoopHitLeft    => _coverInsetLeft - HoopHit;
        public double HoopHitTop     => _coverInsetTop - HoopHit;
        public double HoopHitW       => _coverInsetW + 2 * HoopHit;
        public double HoopHitH       => _coverInsetH + 2 * HoopHit;

        public PointCollection CoverDimPoints { get => _coverDimPoints; private set => Set(ref _coverDimPoints, value); }
        public SchemeRole CoverDimRole { get => _coverDimRole; private set => Set(ref _coverDimRole, value); }
        public string CoverSchemeLabel { get => _coverSchemeLabel; private set => Set(ref _coverSchemeLabel, value); }
        public string BarCountLabel    { get => _barCountLabel;    private set => Set(ref _barCountLabel, value); }
        public string RoundBarsLabel   { get => _roundBarsLabel;   private set => Set(ref _roundBarsLabel, value); }
        public string StirrupSpacingLabel { get => _stirrupSpacingLabel; private set => Set(ref _stirrupSpacingLabel, value); }
        public string CondenseLabel { get => _condenseLabel; private set => Set(ref _condenseLabel, value); }
        public bool CondenseVisible { get => _condenseVisible; private set => Set(ref _condenseVisible, value); }

        /// <summary>
        /// Zone dimensions are shown only when the side view is condensed and stirrups are enabled.
        /// </summary>
        public bool ZoneDimsVisible => _condenseVisible && _makeStirrups;
        public PointCollection LeftZonePoints  { get => _leftZonePoints;  private set => Set(ref _leftZonePoints, value); }
        public PointCollection RightZonePoints { get => _rightZonePoints; private set => Set(ref _rightZonePoints, value); }

        public double SideBarX1 { get => _sideBarX1; private set => Set(ref _sideBarX1, value); }
        public double SideBarX2 { get => _sideBarX2; private set => Set(ref _sideBarX2, value); }
        /// <summary>
        /// Ends of the main bar line, 5 px inside the side frame: 123 and 137.
        /// </summary>
        public double SideBarTopY    => SideRectTop + SideBarInset;
        public double SideBarBottomY => SideRectTop + SideRectH - SideBarInset;

        /// <summary>Надпись удлинения над схемой, пусто при нуле.</summary>
        public string ExtensionLabel { get => _extensionLabel; private set => Set(ref _extensionLabel, value); }

        /// <summary>
        /// Redraws the section: the cover inset, its dimension line and label, the perimeter bar
        /// dots and the two count labels. For example, a 40 mm cover gives 8 px, an inset at (24,
        /// 22) and a size of 88 by 62. A blank cover uses 25 mm, which is 5 px, drawn muted. A 200
        /// mm cover gives 40 px, clamped to 22.
        /// </summary>
        private void RecomputeSchemeMetrics()
        {
            double coverMm = ParseOrDefault(_cover, 0);
            bool nominal = coverMm <= 0;
            double coverPx = Clamp((nominal ? NominalCoverMm : coverMm) * CoverPxPerMm, CoverPxMin, CoverPxMax);
            double left = SecRectLeft + coverPx, top = SecRectTop + coverPx;
            double innerW = Math.Max(SecRectW - 2 * coverPx, 20), innerH = Math.Max(SecRectH - 2 * coverPx, 20);
            CoverInsetLeft = left;
            CoverInsetTop = top;
            CoverInsetW = innerW;
            CoverInsetH = innerH;
            // Extra notifications follow the inset change, because computed properties such as
            // HoopHit* have no setter that would raise them.
            Notify(StringTable.Text77());
            Notify(StringTable.Text78());
            Notify(StringTable.Text79());
            Notify(StringTable.Text80());

            // Horizontal dimension along the top edge, from the frame corner to the inset, so its
            // length is the drawn cover.
            CoverDimPoints = Line(SecRectLeft, SecRectTop, left, SecRectTop);
            CoverDimRole = nominal ? SchemeRole.Muted : SchemeRole.Body;
            CoverSchemeLabel = nominal
                ? StringTable.Text16()
                : StringTable.Text15() + Mm(coverMm) + StringTable.Text13();

            // The count is truncated toward zero and raised to at least 2. For example, "3.7"
            // gives 3 and "1" gives 2.
            int barsW = Math.Max(2, (int)ParseOrDefault(_barsWidth, 2));
            int barsH = Math.Max(2, (int)ParseOrDefault(_barsHeight, 2));
            // Only the drawing is capped at 10 dots per side. The labels below still use the full
            // counts.
            int dotsW = Math.Min(barsW, MaxBarsPerSide), dotsH = Math.Min(barsH, MaxBarsPerSide);
            // Dots are offset by 2.8, half of the 5.6 BarDotSize, from the computed bar position.
            double pad = 2.8;
            double innerLeft = left + BarInsideHoop, innerTop = top + BarInsideHoop;
            double barWidth = innerW - 2 * BarInsideHoop, barHeight = innerH - 2 * BarInsideHoop;

            var dots = new List<DotPoint>();
            // The top and bottom rows run across the full width and include the four corners.
            for (int i = 0; i < dotsW; i++)
            {
                double x = dotsW > 1 ? innerLeft + barWidth * i / (dotsW - 1) : innerLeft + barWidth / 2;
                dots.Add(new DotPoint { X = x - pad, Y = innerTop - pad });
                dots.Add(new DotPoint { X = x - pad, Y = innerTop + barHeight - pad });
            }

            // The side columns skip the first and last positions, which are already drawn as
            // corners. With 4 by 3 bars this adds 8 + 2 = 10 dots, which is the perimeter count
            // 2·(4+3) − 4.
            for (int i = 1; i < dotsH - 1; i++)
            {
                double y = innerTop + barHeight * i / (dotsH - 1);
                dots.Add(new DotPoint { X = innerLeft - pad, Y = y - pad });
                dots.Add(new DotPoint { X = innerLeft + barWidth - pad, Y = y - pad });
            }

            // The existing collection is cleared and refilled, so the bound view keeps the same
            // instance.
            MainBarPoints.Clear();
            foreach (var d in dots) MainBarPoints.Add(d);

            BarCountLabel = barsW.ToString() + StringTable.Text81() + barsH.ToString() + StringTable.Text82();
            // Shows barsW + barsH with a floor of 4. For example, 4 and 3 give 7.
            RoundBarsLabel = StringTable.Text83() + Math.Max(4, barsW + barsH).ToString() + StringTable.Text84();
        }

        /// <summary>
        /// Засечки шагов хомутов сбоку и подписи зон загущения и удлинения.
        /// </summary>
        private void RecomputeStirrupMetrics()
        {
            // A blank or invalid spacing draws as 200 mm. A blank edge spacing or zone counts as
            // 0, which turns condensing off.
            double req = ParseOrDefault(_stirrupSpacing, 200);
            double edgeIndentMm = ParseOrDefault(_edgeSpacing, 0);
            double zoneMm = ParseOrDefault(_edgeZone, 0);

            // The ends are drawn condensed only when both the end spacing and the zone length are
            // positive.
            bool condensed = edgeIndentMm > 0 && zoneMm > 0;

            // Ticks run from 113 to 147, 5 px beyond the side frame (118–142) at both ends. The
            // bar spans x = 20 to 220 before any extension.
            double y1 = 113, y2 = 147;
            double sideFrom = 20, sideTail = 220;
            var ticks = new List<LineSegment>();

            if (condensed)
            {
                // Each end zone takes 22% of the 200 px span, so zoneEnd is 64 and zoneStart is
                // 176.
                double zoneEnd = sideFrom + (sideTail - sideFrom) * 0.22;
                double zoneStart = sideTail - (sideTail - sideFrom) * 0.22;
                // The end groups include their boundaries, and the middle group excludes them, so
                // 64 and 176 are drawn once. That gives 4 + 3 + 4 = 11 ticks.
                ComputeSideTicks(ticks, sideFrom, zoneEnd, 4, y1, y2);
                ComputeInnerTicks(ticks, zoneEnd, zoneStart, 3, y1, y2);
                ComputeSideTicks(ticks, zoneStart, sideTail, 4, y1, y2);
                LeftZonePoints = Line(sideFrom, y1, zoneEnd, y1);
                RightZonePoints = Line(zoneStart, y1, sideTail, y1);
                CondenseLabel = StringTable.Text85() + Mm(edgeIndentMm) + StringTable.Text86() + Mm(zoneMm);
                CondenseVisible = true;
            }
            else
            {
                // A larger spacing gives fewer ticks, clamped to the range 5 to 16. For example,
                // 200 mm gives 24 − 8 = 16, and 500 mm gives 4, which is raised to 5.
                int nsimple = (int)Clamp(SideRectH - req / NominalCoverMm, SideTickAbove, MaxSideTicks);
                ComputeSideTicks(ticks, sideFrom, sideTail, nsimple, y1, y2);
                CondenseLabel = string.Empty;
                CondenseVisible = false;
            }

            Notify(StringTable.Text87());
            StirrupTicks.Clear();
            foreach (var t in ticks) StirrupTicks.Add(t);

            // When stirrups are off, the label switches to a fixed text instead of the spacing.
            StirrupSpacingLabel = _makeStirrups ? StringTable.Text89() + Mm(req) : StringTable.Text88();

            // A negative extension is treated as 0. The stub is 0.04 px/mm clamped to 3–14 px,
            // plus the 4 px end inset. For example, 100 mm gives X1 = 20 − 8 = 12 and X2 = 228,
            // and 0 mm leaves 20 and 220.
            double ext = Math.Max(0, ParseOrDefault(_mainExtension, 0));
            double etch = ext > 0 ? Clamp(ext * ExtensionPxPerMm, 3, ExtensionPxMax) : 0;
            SideBarX1 = sideFrom - (etch > 0 ? SideEndInset + etch : 0);
            SideBarX2 = sideTail + (etch > 0 ? SideEndInset + etch : 0);
            ExtensionLabel = ext > 0
                ? StringTable.Text90() + Mm(ext) + StringTable.Text13()
                : string.Empty;
        }

        private void RecomputeMesh()
        {
            // Spacings default to 200 mm and cover to 0 when unparsable. The last argument is
            // whether any hook type is selected.
            Mesh.Update(ParseOrDefault(_majorSpacing, 200), ParseOrDefault(_minorSpacing, 200), ParseOrDefault(_cover, 0), !string.IsNullOrWhiteSpace(_stirrupHookType));
        }

        /// <summary>
        /// Spreads n ticks evenly with both ends included, and never fewer than 2. For example, n =
        /// 4 over 20–64 gives 20, 34.7, 49.3 and 64.
        /// </summary>
        private static void ComputeSideTicks(List<LineSegment> ticks, double x1, double x2, int n, double y1, double y2)
        {
            if (n < 2) n = 2;
            for (int i = 0; i < n; i++)
            {
                double x = x1 + (x2 - x1) * i / (n - 1);
                ticks.Add(new LineSegment { X1 = x, Y1 = y1, X2 = x, Y2 = y2 });
            }
        }

        /// <summary>
        /// Places n ticks strictly between x1 and x2 by dividing the span into n + 1 parts. For
        /// example, n = 3 over 64–176 gives 92, 120 and 148.
        /// </summary>
        private static void ComputeInnerTicks(List<LineSegment> ticks, double x1, double x2, int n, double y1, double y2)
        {
            for (int i = 0; i < n; i++)
            {
                double x = x1 + (x2 - x1) * (i + 1) / (n + 1);
                ticks.Add(new LineSegment { X1 = x, Y1 = y1, X2 = x, Y2 = y2 });
            }
        }

        private static PointCollection Line(double x1, double y1, double x2, double y2)
        {
            return new PointCollection { new System.Windows.Point(x1, y1), new System.Windows.Point(x2, y2) };
        }

        /// <summary>
        /// Returns min if value is below it, max if value is above it, and value otherwise. The
        /// caller must pass min ≤ max.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Rounds to a whole millimetre for labels using Math.Round's default to-even rule, so 12.5
        /// gives "12" and 12.6 gives "13".
        /// </summary>
        private static string Mm(double value)
        {
            return ((int)Math.Round(value)).ToString(CultureInfo.CurrentCulture);
        }

        #endregion

        public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }
        public string ToastMessage { get => _toastMessage; private set => Set(ref _toastMessage, value); }
        public bool ToastVisible   { get => _toastVisible; private set => Set(ref _toastVisible, value); }

        public bool IsEmpty => Rows.Count == 0;

        public string EmptyText
        {
            get
            {
                // The empty-list text depends on both the source and the mode, giving four
                // variants.
                if (_source != ValueSource.Selection) return IsLinear ? StringTable.Text95() : StringTable.Text94();
                return IsLinear ? StringTable.Text97() : StringTable.Text96();
            }
        }

        public string CountText
        {
            get
            {
                // ok counts rows that are checked and buildable. skip counts every unbuildable
                // row, checked or not, and is appended only when non-zero.
                int ok = Rows.Count(r => r.IsChecked && r.CanBuild);
                int skip = Rows.Count(r => !r.CanBuild);
                string text = StringTable.Text98() + ok.ToString() + StringTable.Text99() + Rows.Count.ToString();
                if (skip > 0) text += StringTable.Text100() + skip.ToString();
                return text;
            }
        }

        public bool CanBuild
        {
            get
            {
                // At least one checked, buildable row is required. Area mode also needs a main bar
                // type and some area type, and linear mode also needs a main bar type and at least
                // one rebar shape.
                if (!Rows.Any(r => r.IsChecked && r.CanBuild)) return false;
                if (IsArea) return !string.IsNullOrWhiteSpace(_mainBarType) && AreaTypes.Count > 0;
                return !string.IsNullOrWhiteSpace(_mainBarType) && _shapeIds.Count > 0;
            }
        }

        public void RefreshFromDocument()
        {
            Reload(false);
        }

        /// <summary>
        /// Full rebuild of catalog and rows. A foreground reload also forgets dropped rows and
        /// pending notices. The background reload used after Build keeps both, so earlier
        /// withdrawals can still be restored and reported.
        /// </summary>
        private void Reload(bool background)
        {
            // Without a document only the status text is set, and rows and lists are left
            // untouched.
            if (_doc == null) { StatusText = StringTable.Text101(); return; }

            var notes = new List<string>();
            ReloadTypes(notes, background);
            if (!background)
            {
                _droppedRows.Clear();
                _untold.Clear();
            }

            SetRows(Gather());
            // Everything was just described, so the stale flag is cleared before ComposeStatus
            // reads it.
            _stale = false;
            StatusText = ComposeStatus(notes);
            RefreshStatus();
            ModelWatch.Reloaded(OwnerWindow);
        }

        /// <summary>
        /// Joins the given notes, the stale marker, and either the empty-list hint or the first
        /// missing-type message into one status line.
        /// </summary>
        private string ComposeStatus(List<string> notes)
        {
            var parts = new List<string>();
            if (notes != null) parts.AddRange(notes);
            if (_stale) parts.Add(StringTable.Text102());
            if (Rows.Count == 0)
            {
                parts.Add(_source == ValueSource.Selection ? StringTable.Text104() : StringTable.Text103());
            }
            else
            {
                string missing = MissingTypesText();
                if (missing.Length > 0) parts.Add(missing);
            }
            return string.Join(StringTable.Text105(), parts);
        }

        #region View

        /// <summary>
        /// Rebuilds Rows to match elements in order. An existing row with the same id is reused and
        /// refreshed, so its check state and subscriptions survive. Null elements and repeated ids
        /// are skipped.
        /// </summary>
        private void SetRows(IEnumerable<Element> elements)
        {
            var byId = new Dictionary<long, SelectionItem>();
            // Keyed by numeric id. If Rows ever held two rows with one id, the later one is the
            // one reused.
            foreach (var row in Rows) byId[ElementIds.Number(row.Id)] = row;

            var keep = new List<SelectionItem>();
            var ids = new HashSet<long>();
            foreach (var element in elements)
            {
                if (element == null) continue;
                long id = ElementIds.Number(element.Id);
                if (!ids.Add(id)) continue;

                SelectionItem row;
                if (byId.TryGetValue(id, out row))
                {
                    row.SetSource(element, DescribeItem(element));
                }
                else
                {
                    row = CreateRow(element);
                }
                keep.Add(row);
            }

            var kept = new HashSet<SelectionItem>(keep);
            // Rows about to leave stop feeding RefreshStatus. Their Toggled handler was added in
            // CreateRow.
            foreach (var row in Rows.Where(r => !kept.Contains(r))) row.Toggled -= RefreshStatus;

            RowSync.Apply(Rows, keep);
        }

        /// <summary>
        /// Incremental version of SetRows used by FoldInChanges. It refreshes matching rows and
        /// appends new ones, but never removes or reorders. Removal is done by _droppedRows
        /// beforehand.
        /// </summary>
        private void SetRowsLive(IEnumerable<Element> elements)
        {
            var byId = new Dictionary<long, SelectionItem>();
            foreach (var row in Rows) byId[ElementIds.Number(row.Id)] = row;

            var stopwatch = Stopwatch.StartNew();
            foreach (var element in elements)
            {
                // Linear mode stops after 150 ms of describing. Rows already processed keep their
                // update, and the rest wait for a reload flagged by _stale.
                if (IsLinear && stopwatch.ElapsedMilliseconds > DescribeBudgetMs)
                {
                    _stale = true;
                    return;
                }

                SelectionItem row;
                if (byId.TryGetValue(ElementIds.Number(element.Id), out row)) row.SetSource(element, DescribeItem(element));
                else Rows.Add(CreateRow(element));
            }
        }

        /// <summary>
        /// A new row starts checked exactly when its element can be built.
        /// </summary>
        private SelectionItem CreateRow(Element element)
        {
            var item = DescribeItem(element);
            var row = new SelectionItem
            {
                Id = element.Id,
                Element = element,
                Item = item,
                IsChecked = item.CanBuild,
            };
            row.Toggled += RefreshStatus;
            return row;
        }

        public WatchMode WatchMode => WatchMode.OnReturn;

        public bool WatchOwnEdits => false;

        /// <summary>
        /// Cheap relevance test. A whole-model change or a catalog change always matters, and
        /// otherwise the change matters when StageChanges finds a deleted or changed listed row, a
        /// returning dropped row, or in Model mode a new host element.
        /// </summary>
        public bool Matters(ModelChange delta)
        {
            if (delta == null || _doc == null) return false;
            if (delta.Whole || TouchesCatalog(delta)) return true;

            var items = new HashSet<long>();
            var sorts = new Dictionary<long, ElementId>();
            StageChanges(delta, items, sorts);
            return items.Count > 0 || sorts.Count > 0;
        }

        /// <summary>
        /// Applies a model change in place. The catalog is reloaded in background mode, so replaced
        /// choices are kept as notices. Rows are then staged, either by a full rescan or from the
        /// delta, and folded in. The status is rebuilt only when something was actually affected.
        /// </summary>
        public void ModelChanged(ModelChange delta)
        {
            if (delta == null || _doc == null) return;

            var lost = new List<string>();
            bool damage = false;

            if (delta.Whole || TouchesCatalog(delta)) { ReloadTypes(lost, true); damage = true; }

            var items = new HashSet<long>();
            var sorts = new Dictionary<long, ElementId>();
            if (delta.Whole) CollectAll(items, sorts);
            else StageChanges(delta, items, sorts);

            if (items.Count > 0 || sorts.Count > 0)
            {
                FoldInChanges(items, sorts, lost);
                damage = true;
            }

            // Nothing relevant changed, so the current status and rows are left as they are.
            if (!damage) return;

            StatusText = ComposeStatus(lost);
            RefreshStatus();
        }

        /// <summary>
        /// True when the change affects any id in the current catalog snapshots or rebar shapes, or
        /// touches any element of the four rebar type classes, so newly added types are noticed as
        /// well.
        /// </summary>
        private bool TouchesCatalog(ModelChange delta)
        {
            IEnumerable<ElementId> ids = _barTypes.Concat(_hookTypes).Concat(_areaTypes)
                .Select(t => t.Id)
                .Concat(_shapeIds);
            return ids.Any(delta.Affects)
                || delta.Touches(new[] { typeof(RebarBarType), typeof(RebarHookType), typeof(AreaReinforcementType), typeof(RebarShape) });
        }

        /// <summary>
        /// Fills gone with the ids of listed rows that the delta deleted. Fills candidates with
        /// listed rows it modified, dropped rows it modified or re-added, and, in Model mode only,
        /// added or modified non-type elements of the host categories that are not yet listed.
        /// </summary>
        private void StageChanges(ModelChange delta, HashSet<long> gone, Dictionary<long, ElementId> candidates)
        {
            foreach (ElementId id in delta.DeletedOf(Rows.Select(r => r.Id)))
            {
                gone.Add(ElementIds.Number(id));
            }

            var listed = new HashSet<long>();
            foreach (var row in Rows)
            {
                long key = ElementIds.Number(row.Id);
                listed.Add(key);
                if (delta.IsModified(row.Id)) candidates[key] = row.Id;
            }

            foreach (var row in _droppedRows.Rows)
            {
                if (delta.IsModified(row.Id) || delta.IsAdded(row.Id))
                    candidates[ElementIds.Number(row.Id)] = row.Id;
            }

            // In Selection mode new elements never join the list from a model change, only through
            // a pick.
            if (_source != ValueSource.Model) return;

            ElementFilter filter;
            try
            {
                // An inverted ElementIsElementTypeFilter keeps instances only. If the filter
                // cannot be built, new elements are simply not picked up.
                filter = new LogicalAndFilter(new ElementMulticategoryFilter(HostCategories), new ElementIsElementTypeFilter(true));
            }
            catch
            {
                return;
            }

            foreach (ElementId id in delta.Added.Concat(delta.Modified))
            {
                long key = ElementIds.Number(id);
                // Ids already listed or staged are not filtered again.
                if (listed.Contains(key) || candidates.ContainsKey(key)) continue;

                bool passes;
                // An id that cannot be checked, for example because it was deleted later in the
                // batch, is treated as not passing.
                try { passes = filter.PassesFilter(_doc, id); }
                catch { passes = false; }
                if (passes) candidates[key] = id;
            }
        }

        /// <summary>
        /// Full rescan for a whole-model change. In Model mode, listed rows missing from a fresh
        /// Gather are gone, and every gathered element is a candidate. In Selection mode, each
        /// listed row is rechecked through Find, and dropped rows whose element exists again become
        /// candidates.
        /// </summary>
        private void CollectAll(HashSet<long> gone, Dictionary<long, ElementId> candidates)
        {
            if (_source == ValueSource.Model)
            {
                List<Element> elements = Gather();
                var present = new HashSet<long>(elements.Select(el => ElementIds.Number(el.Id)));
                foreach (var row in Rows)
                {
                    long key = ElementIds.Number(row.Id);
                    if (!present.Contains(key)) gone.Add(key);
                }
                foreach (var element in elements) candidates[ElementIds.Number(element.Id)] = element.Id;
                return;
            }

            foreach (var row in Rows)
            {
                long key = ElementIds.Number(row.Id);
                if (Find(row.Id) == null) gone.Add(key);
                else candidates[key] = row.Id;
            }
            foreach (var row in _droppedRows.Rows)
            {
                if (Find(row.Id) != null) candidates[ElementIds.Number(row.Id)] = row.Id;
            }
        }

        /// <summary>
        /// Applies the staged ids: it resolves candidates, moves gone rows into _droppedRows,
        /// restores dropped rows whose element is back, refreshes or adds the rest, and appends
        /// loss and return notes.
        /// </summary>
        private void FoldInChanges(HashSet<long> gone, Dictionary<long, ElementId> candidates, List<string> notes)
        {
            var fresh = new Dictionary<long, Element>();

            // Linear mode with more than 200 candidates skips resolving them. Deleted rows from
            // gone are still withdrawn, but modified rows keep their old description until a
            // reload.
            if (IsLinear && candidates.Count > DescribeLimit)
            {
                _stale = true;
            }
            else
            {
                var listed = new HashSet<long>(Rows.Select(r => ElementIds.Number(r.Id)));
                foreach (var pair in candidates)
                {
                    Element element = Find(pair.Value);
                    // A candidate that no longer resolves counts as gone only if it is still
                    // listed. Element types are never turned into rows.
                    if (element == null)
                    {
                        if (listed.Contains(pair.Key)) gone.Add(pair.Key);
                    }
                    else if (!(element is ElementType))
                    {
                        fresh[pair.Key] = element;
                    }
                }
            }

            // Drop runs first so the later presence check and SetRowsLive see the rows without the
            // withdrawn ones.
            List<SelectionItem> withdrawn = _droppedRows.Drop(Rows, row => gone.Contains(ElementIds.Number(row.Id)));
            var present = new HashSet<long>(Rows.Select(r => ElementIds.Number(r.Id)));
            // "present" is taken after Drop so a row deleted and re-added within the same
            // batch can come back.
            List<SelectionItem> restored = _droppedRows.Restore(Rows, row =>
            {
                long key = ElementIds.Number(row.Id);
                return fresh.ContainsKey(key) && !present.Contains(key);
            });

            // Runs after Restore, so the restored rows are found by id and refreshed instead of
            // added a second time.
            SetRowsLive(fresh.Values);

            // Records withdrawals and returns with the notice collector so Build's status can
            // mention them later.
            _untold.Gone(string.Empty, withdrawn.Select(r => ElementIds.Number(r.Id)));
            _untold.Back(restored.Select(r => ElementIds.Number(r.Id)));

            // Each formatter may return null, and then no note is added.
            string lose = MessageFormatter.FormatCountWithUnit(withdrawn.Count);
            if (lose != null) notes.Add(lose);
            string back = MessageFormatter.FormatCountLabel(restored.Count);
            if (back != null) notes.Add(back);
        }

        /// <summary>
        /// Returns null for an id that is missing, for an element that is no longer valid, or when
        /// the lookup throws.
        /// </summary>
        private Element Find(ElementId id)
        {
            try
            {
                Element element = _doc.GetElement(id);
                return element != null && element.IsValidObject ? element : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns only the first problem found: no bar types, then missing shapes in linear mode,
        /// then missing area types in area mode.
        /// </summary>
        private string MissingTypesText()
        {
            if (BarTypes.Count == 0) return StringTable.Text106();
            if (IsLinear && _shapeIds.Count == 0) return StringTable.Text107();
            if (IsArea && AreaTypes.Count == 0) return StringTable.Text108();
            return string.Empty;
        }

        private void ReloadTypes(List<string> notes)
        {
            ReloadTypes(notes, false);
        }

        /// <summary>
        /// Reads fresh catalogs, maps each current choice onto them, swaps the snapshots, and
        /// rewrites the combo lists. The order matters: resolving needs the old snapshots, and the
        /// list rewrite happens under _syncing before the fields are assigned.
        /// </summary>
        private void ReloadTypes(List<string> notes, bool background)
        {
            List<CatalogItem> bars = RebarCatalog.BarTypeItems(_doc);
            // Hook types are filtered by style: stirrup and tie hooks in linear mode, standard
            // hooks otherwise.
            List<CatalogItem> hooks = RebarCatalog.HookTypeItemsByStyle(_doc, IsLinear ? RebarStyle.StirrupTie : RebarStyle.Standard);
            List<CatalogItem> areas = RebarCatalog.AreaTypeItems(_doc);
            // Shapes are collected only in linear mode. In area mode the list is empty, which
            // CanBuild does not check there.
            _shapeIds = IsLinear ? RebarCatalog.CollectShapes(_doc) : new List<ElementId>();

            string main = ResolveChoice(_mainChoice, StringTable.Text43(), _mainBarType, _barTypes, bars, false, notes, background);
            // Stirrup notes are reported only in linear mode and area-type notes only in area
            // mode, but every choice is still resolved.
            string stirrup = ResolveChoice(_stirrupChoice, StringTable.Text49(), _stirrupBarType, _barTypes, bars, false, IsLinear ? notes : null, background);
            string hook = ResolveChoice(_hookChoice, StringTable.Text54(), _stirrupHookType, _hookTypes, hooks, true, notes, background);
            string area = ResolveChoice(_areaChoice, StringTable.Text56(), _areaTypeName, _areaTypes, areas, false, IsArea ? notes : null, background);

            _barTypes = bars;
            _hookTypes = hooks;
            _areaTypes = areas;

            // The empty first entry lets the hook combo offer no hook. ResolveChoice treats hooks
            // as optional, so a lost hook falls back to that entry.
            var hookNames = new List<string> { string.Empty };
            hookNames.AddRange(hooks.Select(t => t.Name));

            _syncing = true;
            try
            {
                RowSync.Apply(BarTypes, bars.Select(t => t.Name).ToList());
                RowSync.Apply(HookTypes, hookNames);
                RowSync.Apply(AreaTypes, areas.Select(t => t.Name).ToList());
            }
            finally
            {
                _syncing = false;
            }

            // Fields are written directly, bypassing the setters, so a programmatic resolve does
            // not call ChoiceKeeper.Forget as if the user had picked it. The Notify calls after this
            // let the view re-read the values.
            _mainBarType = main;
            _stirrupBarType = stirrup;
            _stirrupHookType = hook;
            _areaTypeName = area;
            Notify(nameof(MainBarType));
            Notify(nameof(StirrupBarType));
            Notify(nameof(StirrupHookType));
            Notify(nameof(AreaTypeName));
            RecomputeMesh();
            RefreshStatus();
        }

        /// <summary>
        /// Maps the previously selected name to the matching item in the refreshed catalog, by id,
        /// through ChoiceKeeper. Kept or Returned returns the current name for the chosen id.
        /// Replaced (the choice is gone) returns the fallback (first item, or empty when optional or the catalog is
        /// empty) and records a note. Any other outcome keeps the selected name, or the fallback
        /// when nothing was selected.
        /// </summary>
        private string ResolveChoice(ChoiceKeeper<long> memory, string what, string selected, List<CatalogItem> previous,
            List<CatalogItem> current, bool optional, List<string> notes, bool background)
        {
            // Required choices fall back to the first catalog item. Optional ones, and any choice
            // with an empty catalog, fall back to an empty name.
            string fallback = optional ? string.Empty : current.Count > 0 ? current[0].Name : string.Empty;
            // Turns the selected name into an item from the previous snapshot. A name not found
            // there counts as no known choice.
            CatalogItem known = string.IsNullOrEmpty(selected) ? null : previous.FirstOrDefault(t => t.Name == selected);

            long chosen;
            // Hands the keeper whether a choice is known, its numeric id (0 when none) and the new
            // catalog's ids. The keeper decides the outcome and reports the id to use.
            ChoiceStep outcome = memory.Next(known != null, known != null ? ElementIds.Number(known.Id) : 0L,
                current.Select(t => ElementIds.Number(t.Id)), out chosen);

            switch (outcome)
            {
                case ChoiceStep.Kept:
                case ChoiceStep.Returned:
                    // First() assumes memory.Next only reports Kept or Returned with an id
                    // taken from "current".
                    CatalogItem match = current.First(t => ElementIds.Number(t.Id) == chosen);
                    if (outcome == ChoiceStep.Returned && notes != null)
                    {
                        notes.Add(what + StringTable.Text109() + match.Name + StringTable.Text110());
                        _untold.Settled(what);
                    }
                    return match.Name;
                case ChoiceStep.Replaced:
                    if (notes != null)
                    {
                        string note = what + StringTable.Text109() + selected + StringTable.Text111()
                            + (fallback.Length > 0
                                ? StringTable.Text114() + fallback + StringTable.Text115()
                                : optional ? StringTable.Text113() : StringTable.Text112());
                        notes.Add(note);
                        // In a background reload the note is also kept by the notice collector as
                        // a pending replacement, and in the foreground it is marked settled.
                        if (background) _untold.Replaced(what, note);
                        else _untold.Settled(what);
                    }
                    return fallback;
                default:
                    return !string.IsNullOrEmpty(selected) ? selected : fallback;
            }
        }

        /// <summary>
        /// Returns null for an empty name or a name not in the list. That null goes straight into
        /// the settings.
        /// </summary>
        private static ElementId FindTypeId(List<CatalogItem> items, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            CatalogItem item = items.FirstOrDefault(t => t.Name == name);
            if (item == null) return null;
            return item.Id;
        }

        /// <summary>
        /// Categories listed in Model mode: columns and beams for linear rebar; floors (foundation
        /// slabs included), walls and foundations for area reinforcement.
        /// </summary>
        private List<BuiltInCategory> HostCategories => IsLinear
            ? new List<BuiltInCategory> { BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming }
            : new List<BuiltInCategory> { BuiltInCategory.OST_Floors, BuiltInCategory.OST_Walls, BuiltInCategory.OST_StructuralFoundation };

        /// <summary>
        /// Returns instances only. In Selection mode it takes the current Revit selection, and in
        /// Model mode every non-type element of HostCategories. Any exception leaves whatever was
        /// collected, possibly nothing.
        /// </summary>
        private List<Element> Gather()
        {
            var result = new List<Element>();
            if (_doc == null) return result;

            if (_source == ValueSource.Selection)
            {
                try
                {
                    foreach (ElementId id in _uidoc.Selection.GetElementIds())
                    {
                        var element = _doc.GetElement(id);
                        if (element != null) result.Add(element);
                    }
                }
                catch { }
                return result;
            }

            try
            {
                result.AddRange(new FilteredElementCollector(_doc)
                    .WherePasses(new ElementMulticategoryFilter(HostCategories))
                    .WhereElementIsNotElementType().ToElements());
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Builds the row text and decides buildability. An element with a Problem set is shown
        /// with that reason instead of a Detail.
        /// </summary>
        private PlacementCheck DescribeItem(Element element)
        {
            var item = new PlacementCheck { Display = LinearRebarBuilder.Describe(element) };

            if (IsArea)
            {
                string problemArea;
                if (!AreaRebarBuilder.Suits(element, out problemArea))
                {
                    item.Problem = problemArea;
                    return item;
                }
                item.Detail = StringTable.Text116() + (element is Wall ? StringTable.Text118() : StringTable.Text117());
                return item;
            }

            // Linear mode checks the host first, so the section is analysed only for a valid host.
            string blocker = RebarHostHelper.GetHostValidationError(element);
            if (blocker != null)
            {
                item.Problem = blocker;
                return item;
            }

            string problem;
            Section profile = SectionAnalyzer.Analyze(element, out problem);
            if (profile == null)
            {
                item.Problem = problem;
                return item;
            }

            // Round sections show the diameter, which is twice the radius, and others show width
            // by height. Length is appended in every case, all converted from feet.
            item.Detail = (profile.IsRound
                ? StringTable.Text121() + FeetToMm(2 * profile.Radius)
                : StringTable.Text119() + FeetToMm(profile.Width) + StringTable.Text120() + FeetToMm(profile.Height))
               + StringTable.Text122() + FeetToMm(profile.Length) + StringTable.Text13();
            return item;
        }

        /// <summary>
        /// Revit lengths are in feet, and 304.8 mm make one foot. For example, 0.5 ft gives 152.4
        /// before formatting.
        /// </summary>
        private static string FeetToMm(double feet) => (feet * 304.8).ToString(StringTable.Text22(), CultureInfo.CurrentCulture);

        /// <summary>
        /// Raises two string-table property names and asks WPF to requery every command, so Build's
        /// enabled state follows row and type changes.
        /// </summary>
        private void RefreshStatus()
        {
            Notify(StringTable.Text123());
            Notify(StringTable.Text20());
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Only buildable rows change, so an unbuildable row never becomes checked.
        /// </summary>
        private void SelectAll(bool check)
        {
            foreach (var row in Rows)
            {
                if (row.CanBuild) row.IsChecked = check;
            }
            RefreshStatus();
        }

        /// <summary>
        /// Lets the user pick in the model. An error shows a dialog, an unchanged selection does
        /// nothing, and otherwise the rows reload and the picker's summary is toasted.
        /// </summary>
        private void PickInModel()
        {
            if (OwnerWindow == null || _uidoc == null) return;

            ModelPicker.PickResult result = ModelPicker.Pick(OwnerWindow, _uidoc, StringTable.Text124(), null);
            if (!string.IsNullOrEmpty(result.Error))
            {
                TelretiaDialog.Message(OwnerWindow,
                    StringTable.Text125() + Environment.NewLine + Environment.NewLine + result.Error, StringTable.Text126());
                return;
            }
            if (!result.Changed) return;

            RefreshFromDocument();
            Toast(result.Summary);
        }

        /// <summary>
        /// Selects and shows the row's element. If the element is already gone, the row is
        /// withdrawn instead, and selection or zoom failures are ignored.
        /// </summary>
        private void Focus(SelectionItem row)
        {
            if (row == null || row.Id == null || _uidoc == null) return;

            if (Find(row.Id) == null)
            {
                WithdrawRows(new List<SelectionItem> { row });
                return;
            }

            try
            {
                var ids = new List<ElementId> { row.Id };
                _uidoc.Selection.SetElementIds(ids);
                _uidoc.ShowElements(ids);
            }
            catch { }
        }

        /// <summary>
        /// Moves rows into _droppedRows so a later model change can restore them, and reports how
        /// many left.
        /// </summary>
        private void WithdrawRows(List<SelectionItem> rows)
        {
            if (rows.Count == 0) return;

            var set = new HashSet<SelectionItem>(rows);
            _droppedRows.Drop(Rows, row => set.Contains(row));
            StatusText = ComposeStatus(new List<string> { MessageFormatter.FormatCountWithUnit(rows.Count) });
            RefreshStatus();
        }

        /// <summary>
        /// Builds for checked, buildable rows. Rows whose element is gone are withdrawn, the inputs
        /// are validated, replacement is confirmed, then the builder runs and the panel reloads and
        /// reports.
        /// </summary>
        private void Build()
        {
            var rows = Rows.Where(r => r.IsChecked && r.CanBuild).ToList();
            var liveElements = new List<Element>();
            var goneRows = new List<SelectionItem>();

            foreach (var row in rows)
            {
                var element = Find(row.Id);
                if (element == null)
                {
                    goneRows.Add(row);
                }
                else
                {
                    liveElements.Add(element);
                }
            }

            WithdrawRows(goneRows);
            // If every checked element vanished, the withdrawal status is the only result.
            if (liveElements.Count == 0) return;

            LinearRebarSettings pattern = null;
            AreaRebarSettings areaShape = null;
            // Only one of the two settings objects is filled, matching the mode. Any validation
            // text stops the build and is shown both in the status line and in a dialog.
            string options = IsLinear ? CollectSection(out pattern) : CollectArea(out areaShape);
            if (options.Length > 0)
            {
                StatusText = options.Replace(Environment.NewLine, StringTable.Text105());
                TelretiaDialog.Message(OwnerWindow,
                    StringTable.Text127() + Environment.NewLine + Environment.NewLine + options, StringTable.Text126());
                return;
            }
            // Before replacing, hosted rebar is split into its own and foreign parts for each
            // host. A host whose split throws is left out of the counts.
            if (_existing == ConflictPolicy.Replace)
            {
                int hosts = 0, own = 0, foreign = 0;
                foreach (var element in liveElements)
                {
                    GroupingHelper.PartitionResult<Element> parts;
                    try { parts = RebarHostHelper.PartitionHostedRebars(element); }
                    catch { continue; }

                    foreign += parts.Foreign.Count;
                    if (parts.Own.Count == 0) continue;

                    hosts++;
                    own += parts.Own.Count;
                }

                string warning = GroupingHelper.FormatRange(own, hosts, foreign);
                // A null warning means there is nothing to confirm. Declining the dialog cancels
                // the build.
                if (warning != null && !TelretiaDialog.Confirm(OwnerWindow, warning, StringTable.Text126())) return;
            }

            RebarResult result = IsLinear
                ? LinearRebarBuilder.Build(_doc, liveElements, pattern)
                : AreaRebarBuilder.Build(_doc, liveElements, areaShape, _areaTypeName);

            // Background reload keeps dropped rows and pending notices, so Tell below can still
            // include them.
            Reload(true);
            StatusText = _untold.Tell(new[]
            {
                result.Summary + (goneRows.Count > 0 ? StringTable.Text128() + goneRows.Count.ToString() : string.Empty)
            });

            // A clean build gets a toast. Otherwise a dialog lists up to 10 failures and counts
            // the rest.
            if (result.Failures.Count == 0) { Toast(result.Summary); return; }

            string message = result.Summary + Environment.NewLine + Environment.NewLine + StringTable.Text129() + result.Failures.Count.ToString() + Environment.NewLine
               + string.Join(Environment.NewLine, result.Failures.Take(MaxBarsPerSide));
            if (result.Failures.Count > MaxBarsPerSide)
                message += Environment.NewLine + StringTable.Text130() + (result.Failures.Count - MaxBarsPerSide).ToString();

            TelretiaDialog.Message(OwnerWindow, message, StringTable.Text126());
        }

        /// <summary>
        /// Parse the panel into linear rebar options. Error text is empty when all of it was valid.
        /// </summary>
        private string CollectSection(out LinearRebarSettings pattern)
        {
            // Validates each field against its range and builds the settings even when some fields
            // fail. The caller decides from the returned text.
            var problems = new List<string>();
            double coverMm, legExtensionMm;
            // When stirrups are off, the stirrup values stay at these defaults: 200 mm spacing,
            // with no end spacing and no zone.
            double stepMm = 200;
            double edgeMm = 0;
            double zoneMm = 0;

            // Accepted ranges: cover 0–150 mm, 2–20 bars on each side, and extension 0–5000 mm.
            problems.Add(RebarValidation.ValidateRange(StringTable.Text131(), _cover, 0, 150, out coverMm));
            int barsWidth;
            problems.Add(RebarValidation.ValidateInteger(StringTable.Text132(), _barsWidth, 2, 20, out barsWidth));
            int barsHeight;
            problems.Add(RebarValidation.ValidateInteger(StringTable.Text133(), _barsHeight, 2, 20, out barsHeight));
            problems.Add(RebarValidation.ValidateRange(StringTable.Text134(), _mainExtension, 0, 5000, out legExtensionMm));

            if (_makeStirrups)
            {
                // Stirrup spacing is 50–1000 mm and the zone 0–10000 mm. End spacing has its own
                // spacing check.
                problems.Add(RebarValidation.ValidateRange(StringTable.Text135(), _stirrupSpacing, 50, 1000, out stepMm));
                problems.Add(RebarValidation.ValidateSpacing(StringTable.Text136(), _edgeSpacing, out edgeMm));
                problems.Add(RebarValidation.ValidateRange(StringTable.Text137(), _edgeZone, 0, 10000, out zoneMm));
            }

            // Type ids are looked up by name in the snapshots. A missing name leaves the id null
            // next to the name.
            pattern = new LinearRebarSettings
            {
                CoverMm = coverMm,
                MainBarType = _mainBarType,
                MainBarTypeId = FindTypeId(_barTypes, _mainBarType),
                BarsAlongWidth = barsWidth,
                BarsAlongHeight = barsHeight,
                MainExtensionMm = legExtensionMm,
                MakeStirrups = _makeStirrups,
                StirrupBarType = _stirrupBarType,
                StirrupBarTypeId = FindTypeId(_barTypes, _stirrupBarType),
                StirrupSpacingMm = stepMm,
                EdgeSpacingMm = edgeMm,
                EdgeZoneMm = zoneMm,
                StirrupHookType = _stirrupHookType,
                StirrupHookTypeId = FindTypeId(_hookTypes, _stirrupHookType),
                Existing = _existing,
            };
            return RebarValidation.JoinNonEmpty(problems);
        }

        /// <summary>
        /// Parse the panel into area reinforcement options. Error text is empty when all of it was valid.
        /// </summary>
        private string CollectArea(out AreaRebarSettings shape)
        {
            // Cover 0–150 mm, and both spacings 50–1000 mm.
            var problems = new List<string>();
            double coverMm;
            problems.Add(RebarValidation.ValidateRange(StringTable.Text131(), _cover, 0, 150, out coverMm));
            double majorMm;
            problems.Add(RebarValidation.ValidateRange(StringTable.Text138(), _majorSpacing, 50, 1000, out majorMm));
            double minorMm;
            problems.Add(RebarValidation.ValidateRange(StringTable.Text139(), _minorSpacing, 50, 1000, out minorMm));

            // Area reinforcement reuses the main bar type and the hook combo. The area type is
            // sent only as an id.
            shape = new AreaRebarSettings
            {
                CoverMm = coverMm,
                BarType = _mainBarType,
                BarTypeId = FindTypeId(_barTypes, _mainBarType),
                HookType = _stirrupHookType,
                HookTypeId = FindTypeId(_hookTypes, _stirrupHookType),
                AreaTypeId = FindTypeId(_areaTypes, _areaTypeName),
                MajorSpacingMm = majorMm,
                MinorSpacingMm = minorMm,
                BothLayers = _bothLayers,
                Existing = _existing,
            };
            return RebarValidation.JoinNonEmpty(problems);
        }

        /// <summary>
        /// Serializes every input as one "key=value" line per field, joined with '\n'. Booleans and
        /// the policy use their ToString text.
        /// </summary>
        private string CapturePreset()
        {
            return string.Join("\n", new[]
            {
                StringTable.Text140() + _cover,
                StringTable.Text141() + _mainBarType,
                StringTable.Text142() + _barsWidth,
                StringTable.Text143() + _barsHeight,
                StringTable.Text144() + _mainExtension,
                StringTable.Text145() + _makeStirrups.ToString(),
                StringTable.Text146() + _stirrupBarType,
                StringTable.Text147() + _stirrupSpacing,
                StringTable.Text148() + _edgeSpacing,
                StringTable.Text149() + _edgeZone,
                StringTable.Text150() + _stirrupHookType,
                StringTable.Text151() + _areaTypeName,
                StringTable.Text152() + _majorSpacing,
                StringTable.Text153() + _minorSpacing,
                StringTable.Text154() + _bothLayers.ToString(),
                StringTable.Text155() + _existing.ToString()
            });
        }

        /// <summary>
        /// Applies "key=value" lines through the public setters, so each recompute and Forget runs
        /// as if the user had typed the value. Unknown keys are ignored.
        /// </summary>
        private void ApplyPreset(string text)
        {
            foreach (string line in (text ?? string.Empty).Split('\n'))
            {
                // The line is split at the first '=', so a value may itself contain '='. Lines
                // without a key, or without '=', are skipped.
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;

                string value = line.Substring(eq + 1);
                string key = line.Substring(0, eq);

                // Booleans are true only for the exact text "True", which bool.ToString produces.
                // Any other text sets false.
                if (key == StringTable.Text156()) Cover = value;
                else if (key == StringTable.Text159()) MainBarType = value;
                else if (key == StringTable.Text161()) BarsWidth = value;
                else if (key == StringTable.Text162()) BarsHeight = value;
                else if (key == StringTable.Text160()) MainExtension = value;
                else if (key == StringTable.Text163()) MakeStirrups = value == bool.TrueString;
                else if (key == StringTable.Text167()) StirrupBarType = value;
                else if (key == StringTable.Text168()) StirrupSpacing = value;
                else if (key == StringTable.Text169()) EdgeSpacing = value;
                else if (key == StringTable.Text164()) EdgeZone = value;
                else if (key == StringTable.Text170()) StirrupHookType = value;
                else if (key == StringTable.Text165()) AreaTypeName = value;
                else if (key == StringTable.Text157()) MajorSpacing = value;
                else if (key == StringTable.Text158()) MinorSpacing = value;
                else if (key == StringTable.Text171()) BothLayers = value == bool.TrueString;
                else if (key == StringTable.Text166())
                {
                    ConflictPolicy policy;
                    // An unparsable policy leaves Existing unchanged.
                    if (Enum.TryParse(value, out policy)) Existing = policy;
                }
            }
        }

        /// <summary>
        /// Lenient parse for the schematic. Whatever RebarValidation cannot read becomes fallback.
        /// </summary>
        private static double ParseOrDefault(string text, double fallback)
        {
            return RebarValidation.ParseNumberOrDefault(text, fallback);
        }

        /// <summary>
        /// Stop then Start restarts the 2.5 s countdown, so each new message gets the full time.
        /// </summary>
        private void Toast(string text)
        {
            ToastMessage = text;
            ToastVisible = true;
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        private void OnToastTimeout(object sender, EventArgs e)
        {
            // The timer is stopped so it fires once per toast.
            if (sender is DispatcherTimer timer) timer.Stop();
            ToastVisible = false;
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        private void Notify(string property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }

        /// <summary>
        /// Returns false and raises nothing for an equal value. Otherwise it stores the value and
        /// raises the calling property's name.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            Notify(name);
            return true;
        }

        private void OnRowsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Raises one string-table property name on every add, remove or reset of Rows.
            Notify(StringTable.Text172());
        }

        private void OnReload(object parameter)
        {
            RefreshFromDocument();
        }

        private void OnAddSelection(object parameter)
        {
            PickInModel();
        }

        /// <summary>
        /// Picking is offered only in Selection mode.
        /// </summary>
        private bool CanAddSelection(object parameter)
        {
            return Source == ValueSource.Selection;
        }

        private void OnShow(object parameter)
        {
            Focus(parameter as SelectionItem);
        }

        private void OnBuild(object parameter)
        {
            Build();
        }

        private bool CanRunBuild(object parameter)
        {
            // Build stays disabled while a reload is counted as busy, even when CanBuild holds.
            return CanBuild && !_reload.Busy;
        }

        private void OnCheckAll(object parameter)
        {
            // Selects all only when the parameter's text equals a string-table value. Any other
            // value, or null, deselects.
            SelectAll(parameter != null && parameter.ToString() == StringTable.Text173());
        }

        /// <summary>
        /// Reloads the same way as the Reload command. The application argument is not used.
        /// </summary>
        private void RefreshOnIdle(UIApplication app)
        {
            RefreshFromDocument();
        }
    }
}
