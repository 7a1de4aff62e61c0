/*
 * Backs a Revit dialog that gathers placed rooms from the current model selection, holds the
 * settings for building sections or elevations and placing them on sheets, and runs the build on
 * command. The constructor fills the sheet and title block lists, picks the first entry of each,
 * overlays the saved settings, then reads the selection into _rooms. The setters raise change
 * notifications, both for their own property and for the pixel values of a small sketch that
 * follows the margin and depth fields. Build prunes the room set, parses the numeric fields, saves
 * the settings, calls RevitQueries.Build and reports the result in StatusText and a message
 * dialog.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Lookup;
using Planning;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;

namespace App.WallCutting
{
    // Диалог плагина «Развёртки помещений»: держит выбор и настройки, строит по команде.
    public partial class SectionSheetViewModel : INotifyPropertyChanged, IWatchesModel
    {
        private const string DialogTitle = "AlraDex: Развёртки помещений";

        /// <summary>
        /// Null when the constructor receives null; then _doc is null too and RefreshRooms reports
        /// that there is no document.
        /// </summary>
        private readonly UIDocument? _uidoc;
        private readonly Document? _doc;
        private ViewKind _kind;
        private BoundaryMode _placement;
        /// <summary>
        /// While true, the SheetId and TitleBlockId setters ignore every write, so a list refresh
        /// cannot overwrite the chosen ids.
        /// </summary>
        private bool _syncing;
        private ElementId? _sheetId;
        private ElementId? _titleBlockId;

        /// <summary>
        /// The single shared room set: RefreshRooms replaces it, and Build prunes it before use.
        /// </summary>
        private readonly SchemeGeometry.RoomCollection<Room> _rooms = new SchemeGeometry.RoomCollection<Room>();
        private readonly WatchedValue<long> _sheetChoice = new WatchedValue<long>();
        private readonly WatchedValue<long> _titleBlockChoice = new WatchedValue<long>();
        /// <summary>
        /// Collects notes on rooms removed from the set; Build puts its Describe text at the start
        /// of StatusText.
        /// </summary>
        private readonly Told<long> _told = LayerLabels.CreateTold();
        private readonly Told<long> _sheetTold = LayerLabels.CreateChoiceTold();
        private readonly Told<long> _titleTold = LayerLabels.CreateChoiceTold();

        /// <summary>
        /// Start-up hints only; the constructor overwrites all five text fields with the saved
        /// settings.
        /// </summary>
        private string _sideMargin = StringTable.SideMarginHint();
        private string _heightMargin = StringTable.HeightMarginHint();
        private string _depth = StringTable.DepthHint();
        private string _minSegment = StringTable.MinSegmentHint();
        private string _namePattern = StringTable.NamePatternHint();
        private string _scopeText = string.Empty;
        private string _statusText = string.Empty;

        // Масштаб эскиза: сколько миллиметров поля приходится на пиксель.
        private const double SideMmPerPx = 20;
        /// <summary>
        /// With 20 mm per pixel, a 200 mm side margin moves the sketch by 10 px.
        /// </summary>
        private const double HeightMmPerPx = 20;
        private const double DepthMmPerPx = 25;
        // Пределы смещения на эскизе в пикселях.
        private const double SideMaxPx = 16;
        /// <summary>
        /// A 400 mm side margin gives 20 px, which these caps clamp to 16 px.
        /// </summary>
        private const double HeightMaxPx = 16;
        private const double DepthMaxPx = 18;

        public SectionSheetViewModel(UIDocument uidoc)
        {
            _uidoc = uidoc;
            _doc = uidoc?.Document;

            // Fixed list of the four placement modes, each paired with its display text.
            PlacementOptions = new List<ChoiceItem<BoundaryMode>>
            {
                new ChoiceItem<BoundaryMode>(BoundaryMode.None, StringTable.PlacementNone()),
                new ChoiceItem<BoundaryMode>(BoundaryMode.Existing, StringTable.PlacementExisting()),
                new ChoiceItem<BoundaryMode>(BoundaryMode.OneNew, StringTable.PlacementOneNew()),
                new ChoiceItem<BoundaryMode>(BoundaryMode.PerRoom, StringTable.PlacementPerRoom()),
            };

            // Списки листов и штампов берём из документа; по умолчанию — первый в списке.
            SheetOptions = new System.Collections.ObjectModel.ObservableCollection<ChoiceItem<ElementId>>(
                RevitQueries.Sheets(_doc).Select(s => new ChoiceItem<ElementId>(s.Id, Label(s))));
            TitleBlockOptions = new System.Collections.ObjectModel.ObservableCollection<ChoiceItem<ElementId>>(
                RevitQueries.TitleBlockSymbols(_doc).Select(s => new ChoiceItem<ElementId>(s.Id, Label(s))));
            // InvalidElementId marks "nothing chosen" when the document has no sheets or title
            // blocks; SheetMissing and CanBuild test for it.
            _sheetId = SheetOptions.Count > 0 ? SheetOptions[0].Value : ElementId.InvalidElementId;
            _titleBlockId = TitleBlockOptions.Count > 0 ? TitleBlockOptions[0].Value : ElementId.InvalidElementId;

            // Настройки прошлого сеанса — поверх выбора по умолчанию, если такие
            // листы и штампы ещё есть в документе.
            var prefs = SheetSettings.Load();
            _kind = prefs.Kind;
            _placement = prefs.Placement;
            _sideMargin = prefs.Side;
            _heightMargin = prefs.Height;
            _depth = prefs.Depth;
            _minSegment = prefs.MinSegment;
            _namePattern = prefs.NamePattern;
            // Saved choices are matched by their display label, not by id, because
            // RememberPreferences stores labels; when no label matches, the first-entry default
            // stays.
            var maybeSheet = SheetOptions.FirstOrDefault(o => o.Display == prefs.Sheet);
            if (maybeSheet != null) _sheetId = maybeSheet.Value;
            var maybeTitleBlock = TitleBlockOptions.FirstOrDefault(o => o.Display == prefs.TitleBlock);
            if (maybeTitleBlock != null) _titleBlockId = maybeTitleBlock.Value;

            AddSelectionCommand = new ActionCommand(_ => AddRoomsFromSelection(), null);
            // The build command is enabled only while CanBuild is true.
            BuildCommand = new ActionCommand(_ => Build(), _ => CanBuild);

            // Runs last, so the room set reflects what is selected when the dialog opens.
            RefreshRooms();
        }

        public Window? OwnerWindow { get; set; }

        public List<ChoiceItem<BoundaryMode>> PlacementOptions { get; }

        public System.Collections.ObjectModel.ObservableCollection<ChoiceItem<ElementId>> SheetOptions { get; }

        public System.Collections.ObjectModel.ObservableCollection<ChoiceItem<ElementId>> TitleBlockOptions { get; }

        public bool IsSection
        {
            get => _kind == ViewKind.Section;
            // Setting false selects the other kind, so the two flags act as a radio pair.
            set => SetKind(value ? ViewKind.Section : ViewKind.Elevation);
        }

        public bool IsElevation
        {
            get => _kind == ViewKind.Elevation;
            set => SetKind(value ? ViewKind.Elevation : ViewKind.Section);
        }

        private void SetKind(ViewKind kind)
        {
            // Returns early on an unchanged kind, so no notification is raised.
            if (_kind == kind) return;
            _kind = kind;
            OnPropertyChanged(nameof(IsSection));
            OnPropertyChanged(nameof(IsElevation));
        }

        public ICommand AddSelectionCommand { get; }
        public ICommand BuildCommand { get; }

        public string Hint => StringTable.Hint();

        public BoundaryMode Placement
        {
            get => _placement;
            set
            {
                // Stops when the value is unchanged; otherwise it refreshes everything that
                // depends on placement, CanBuild included, because Existing mode also needs a
                // sheet.
                if (!SetField(ref _placement, value)) return;
                OnPropertyChanged(nameof(NeedsSheet));
                OnPropertyChanged(nameof(NeedsTitleBlock));
                OnPropertyChanged(nameof(NeedsSheetSettings));
                RefreshSheetNotice();
            }
        }

        public bool NeedsSheet => _placement == BoundaryMode.Existing;

        public bool NeedsTitleBlock => _placement == BoundaryMode.OneNew || _placement == BoundaryMode.PerRoom;

        // «Параметры листа» нужны, только когда листы вообще используются.
        public bool NeedsSheetSettings => _placement != BoundaryMode.None;

        /// <summary>
        /// Uses the same condition as the sheet test in CanBuild, so the warning shows exactly when
        /// Existing mode blocks the build.
        /// </summary>
        public bool SheetMissing => NeedsSheet && (_sheetId == null || _sheetId == ElementId.InvalidElementId);

        public ElementId? SheetId
        {
            get => _sheetId;
            set
            {
                if (_syncing) return;
                if (!SetField(ref _sheetId, value)) return;
                // Marks the sheet choice as edited and clears the Existing-mode entry in
                // _sheetTold; Build shows _sheetTold only in Existing mode.
                _sheetChoice.MarkChanged();
                _sheetTold.Clear(nameof(StringTable.PlacementExisting));
                RefreshSheetNotice();
            }
        }

        public ElementId? TitleBlockId
        {
            get => _titleBlockId;
            set
            {
                if (_syncing) return;
                // Unlike SheetId, this does not refresh CanBuild, since a title block never blocks
                // the build.
                if (!SetField(ref _titleBlockId, value)) return;
                _titleBlockChoice.MarkChanged();
                _titleTold.Clear(nameof(StringTable.PlacementOneNew));
            }
        }

        public string SideMargin
        {
            get => _sideMargin;
            set
            {
                // After the field changes, it raises notifications for the names StringTable
                // returns, so the sketch values bound under those names are read again.
                if (!SetField(ref _sideMargin, value)) return;
                OnPropertyChanged(StringTable.SideMarginVisual1());
                OnPropertyChanged(StringTable.SideMarginVisual2());
                OnPropertyChanged(StringTable.SideMarginVisual3());
                OnPropertyChanged(StringTable.SideMarginVisual4());
                OnPropertyChanged(StringTable.SideMarginVisual5());
                OnPropertyChanged(StringTable.SideMarginVisual6());
                OnPropertyChanged(StringTable.SideMarginVisual7());
                OnPropertyChanged(StringTable.SideMarginVisual8());
            }
        }

        public string HeightMargin
        {
            get => _heightMargin;
            set
            {
                if (!SetField(ref _heightMargin, value)) return;
                OnPropertyChanged(StringTable.HeightMarginVisual1());
                OnPropertyChanged(StringTable.HeightMarginVisual2());
                OnPropertyChanged(StringTable.HeightMarginVisual3());
                OnPropertyChanged(StringTable.HeightMarginVisual4());
                OnPropertyChanged(StringTable.HeightMarginVisual5());
            }
        }

        public string Depth
        {
            get => _depth;
            set
            {
                if (!SetField(ref _depth, value)) return;
                OnPropertyChanged(StringTable.DepthVisual1());
                OnPropertyChanged(StringTable.DepthVisual2());
            }
        }

        public string MinSegment { get => _minSegment; set => SetField(ref _minSegment, value); }

        /// <summary>
        /// Null becomes an empty string, so the saved pattern is never null.
        /// </summary>
        public string NamePattern { get => _namePattern; set => SetField(ref _namePattern, value ?? string.Empty); }

        // Эскиз в шапке: смещения меняются вместе с настройками.
        public double SideMarginPx => ToPx(_sideMargin, SideMmPerPx, SideMaxPx);
        public double HeightMarginPx => ToPx(_heightMargin, HeightMmPerPx, HeightMaxPx);
        public double DepthPx => ToPx(_depth, DepthMmPerPx, DepthMaxPx);

        private static double ToPx(string text, double mmPerPx, double maxPx)
            => Math.Min(maxPx, Math.Max(0, ParseOr(text, 0)) / mmPerPx);

        public Geometry Sections
        {
            get
            {
                double side = SideMarginPx;
                // Widening the side margin makes every line longer at both ends by the same pixel
                // offset.
                return BuildGeometry(
                    DimensionLine(28 - side, 37, 112 + side, 37),
                    DimensionLine(109, 34 - side, 109, 100 + side),
                    DimensionLine(109.79 + 0.6757 * side, 97.97 - 0.7371 * side, 87.79 - 0.6757 * side, 121.97 + 0.7371 * side),
                    DimensionLine(31, 34 - side, 31, 124 + side));
            }
        }

        public Geometry BottomSection => BuildGeometry(DimensionLine(28 - SideMarginPx, 121, 90 + SideMarginPx, 121));

        // Отрезок с засечками на концах, поперёк его направления.
        private static string DimensionLine(double x1, double y1, double x2, double y2)
        {
            // The tick half-vector is the unit normal scaled to 3.5 px. For (28,37)-(112,37):
            // length 84, nx 0, ny 3.5, so each tick runs from y 33.5 to 40.5.
            double length = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
            double nx = -(y2 - y1) / length * 3.5;
            double ny = (x2 - x1) / length * 3.5;
            // Builds three subpaths: the main segment, then one tick across each end.
            return StringTable.PathStart() + Pt(x1, y1) + StringTable.SegmentJoin() + Pt(x2, y2)
                + StringTable.SubpathJoin() + Pt(x1 - nx, y1 - ny) + StringTable.SegmentJoin() + Pt(x1 + nx, y1 + ny)
                + StringTable.SubpathJoin() + Pt(x2 - nx, y2 - ny) + StringTable.SegmentJoin() + Pt(x2 + nx, y2 + ny);
        }

        private static string Pt(double x, double y)
            => x.ToString(StringTable.CoordinateFormat(), CultureInfo.InvariantCulture)
               + StringTable.CoordinateSeparator()
               + y.ToString(StringTable.CoordinateFormat(), CultureInfo.InvariantCulture);

        private static Geometry BuildGeometry(params string[] parts)
        {
            // Joins all parts into one path string, so a multi-line sketch parses into a single
            // Geometry.
            Geometry geometry = Geometry.Parse(string.Join(StringTable.PartSeparator(), parts));
            // Freezing makes the geometry immutable, so a binding can share it without copying;
            // each read of the property builds a new one.
            geometry.Freeze();
            return geometry;
        }

        public double SideHandleLeft => 90 + SideMarginPx - 4;
        public double DepthHandleTop => 124 + DepthPx - 3;

        /// <summary>
        /// The frame grows by the side offset on both sides. With 10 px it spans 156 to 228, and
        /// the side handle sits at 218+10-3 = 225.
        /// </summary>
        public double FrameLeft => 166 - SideMarginPx;
        public double FrameTop => 50 - HeightMarginPx;
        public double FrameWidth => 52 + 2 * SideMarginPx;
        public double FrameHeight => 60 + 2 * HeightMarginPx;
        public double FrameSideHandleLeft => 218 + SideMarginPx - 3;
        public double HeightHandleTop => 50 - HeightMarginPx - 3;

        public PointCollection TopDimPoints
        {
            get
            {
                var points = new PointCollection();
                // Math.Max keeps the segment at least 1 px long when the height margin is zero.
                points.Add(new System.Windows.Point(166, 50 - Math.Max(HeightMarginPx, 1)));
                points.Add(new System.Windows.Point(166, 50));
                points.Freeze();
                return points;
            }
        }

        public double TopDimOffset => SideMarginPx + 7;

        // Перетаскивание ручки: значение пересчитывается от начального и округляется к 10 мм.
        public void NudgeMargin(string target, double startMm, double dragX, double dragY)
        {
            // Each target converts its drag axis to millimetres at its own sketch scale. Height
            // subtracts dragY, so an upward drag (negative dragY) raises it.
            double? mm = target switch
            {
                nameof(SideMargin) => startMm + dragX * SideMmPerPx,
                nameof(HeightMargin) => startMm - dragY * HeightMmPerPx,
                nameof(Depth) => startMm + dragY * DepthMmPerPx,
                _ => null,
            };
            // An unknown target name leaves every field unchanged.
            if (mm == null) return;

            // Rounds to 10 mm and clamps at 0. Side start 200 with dragX 3.3 gives 266, which
            // rounds to 270 and becomes "270".
            string display = Math.Max(0, Math.Round(mm.Value / 10) * 10)
                .ToString("0.##", CultureInfo.CurrentCulture);
            // Goes through the property setters, so the sketch notifications fire as if the user
            // had typed the value.
            if (target == nameof(SideMargin)) { SideMargin = display; }
            else if (target == nameof(HeightMargin)) { HeightMargin = display; }
            else { Depth = display; }
        }

        /// <summary>
        /// The fallbacks 200, 300 and 400 match the defaults Build passes to TryParseField, so a
        /// drag starts from the same value the build would use.
        /// </summary>
        public double GetMarginMm(string target) => target switch
        {
            nameof(SideMargin) => Math.Max(0, ParseOr(_sideMargin, 200)),
            nameof(HeightMargin) => Math.Max(0, ParseOr(_heightMargin, 300)),
            nameof(Depth) => Math.Max(0, ParseOr(_depth, 400)),
            _ => 0,
        };

        public string ScopeText
        {
            get => _scopeText;
            private set => SetField(ref _scopeText, value);
        }

        public bool NoRooms => _rooms.Count == 0;

        // Строка состояния — итог построения; пустая, пока ничего не строили.
        public string StatusText
        {
            get => _statusText;
            private set => SetField(ref _statusText, value);
        }

        // «Создать» неактивна, пока помещений нет или не выбран существующий лист.
        public bool CanBuild
        {
            get
            {
                // The room test comes first; the sheet test applies only in Existing mode.
                if (_rooms.Count == 0) return false;
                if (_placement == BoundaryMode.Existing && (_sheetId == null || _sheetId == ElementId.InvalidElementId))
                    return false;
                return true;
            }
        }

        private void RefreshSheetNotice()
        {
            OnPropertyChanged(nameof(SheetMissing));
            OnPropertyChanged(nameof(ScopeText));
            OnPropertyChanged(nameof(CanBuild));
            // Asks WPF to raise RequerySuggested, so commands that listen to it, the build command
            // among them, check whether they can run again.
            CommandManager.InvalidateRequerySuggested();
        }

        // Состав помещений — по текущему выделению в модели, без неразмещённых.
        private void RefreshRooms()
        {
            var rooms = new List<Room>();
            if (_doc == null)
            {
                // Without a document, the set is emptied and CanBuild becomes false.
                _rooms.Replace(rooms);
                ScopeText = StringTable.NoDocument();
                RefreshSheetNotice();
                return;
            }
            try
            {
                // Keeps only elements that are rooms and are placed; other selected elements are
                // skipped.
                foreach (ElementId id in _uidoc!.Selection.GetElementIds())
                {
                    if (_doc.GetElement(id) is Room room && !RoomHelpers.IsUnplacedRoom(room))
                        rooms.Add(room);
                }
            }
            catch
            {
            }
            _rooms.Replace(rooms);
            // The removal notes are reset because they described the previous set.
            _told.Reset();
            UpdateScope();
        }

        private void UpdateScope()
        {
            // For example, three rooms give prefix + "3" + suffix.
            ScopeText = _rooms.Count == 0
                ? StringTable.NoRoomsSelected()
                : StringTable.RoomsSelectedPrefix() + _rooms.Count + StringTable.RoomsSelectedSuffix();
            RefreshSheetNotice();
        }

        // Выбор помещений — через ModelPicker с фильтром по категории помещений.
        private void AddRoomsFromSelection()
        {
            // Needs an owner window for the picker; without one, nothing happens.
            if (OwnerWindow == null || _uidoc == null) return;
            var result = ModelPicker.Pick(OwnerWindow, _uidoc, StringTable.PickCommand(),
                new ModelPicker.CategoryFilter(BuiltInCategory.OST_Rooms));
            if (!string.IsNullOrEmpty(result.Error))
            {
                TelretiaDialog.Message(OwnerWindow, StringTable.PickFailed() + Environment.NewLine + Environment.NewLine + result.Error, DialogTitle);
                return;
            }
            // An unchanged pick keeps the current set and notes; a changed pick reads the set from
            // the selection again.
            if (!result.Changed) return;
            RefreshRooms();
        }

        // Убрать из состава помещения, которых больше нет в модели.
        private int DropDeletedRooms()
        {
            // Ids are taken before and after removal, so only the removed ones are passed to the
            // note.
            var before = SelectedRoomIds();
            int removed = _rooms.RemoveStale();
            if (removed > 0)
            {
                _told.Note(StringTable.RemovedDeleted(), before.Except(SelectedRoomIds()));
                // Refreshes the scope text itself, unlike RemoveUnplacedRooms, whose caller does
                // that.
                UpdateScope();
            }
            return removed;
        }

        // Убрать из состава неразмещённые помещения.
        private int RemoveUnplacedRooms()
        {
            var before = SelectedRoomIds();
            // The ids go into the notes in _told before the build result is added to StatusText.
            int removed = _rooms.RemoveWhere(RoomHelpers.IsUnplacedRoom, true);
            if (removed > 0)
            {
                _told.Note(StringTable.RemovedUnplaced(), before.Except(SelectedRoomIds()));
            }
            return removed;
        }

        private List<long> SelectedRoomIds() =>
            _rooms.Ids.Select(ElementIdConverter.ToValue).ToList();

        public bool WatchOwnEdits => false;

        private static ElementFilter TitleBlocksWithFamily()
        {
            // Only element types in the title block category pass both filters.
            return new LogicalAndFilter(new ElementIsElementTypeFilter(),
                new ElementCategoryFilter(BuiltInCategory.OST_TitleBlocks));
        }

        private static string Label(ViewSheet sheet) => sheet.SheetNumber + " — " + sheet.Name;
        private static string Label(FamilySymbol symbol) =>
            symbol.Family != null ? symbol.Family.Name + " — " + symbol.Name : symbol.Name;

        private static string EntryLabel(IEnumerable<ChoiceItem<ElementId>> options, ElementId chosen)
            => options.Where(o => o.Value == chosen).Select(o => o.Display).FirstOrDefault() ?? string.Empty;

        // Сгенерировать — строит по выбранным помещениям с активного плана.
        private void Build()
        {
            // Works only when the active view is a plan; otherwise it shows a message and does
            // nothing.
            var activePlan = _uidoc?.ActiveView as ViewPlan;
            if (activePlan == null)
            {
                TelretiaDialog.Message(OwnerWindow, StringTable.NotOnPlan(), DialogTitle);
                return;
            }

            // Deleted rooms are dropped before unplaced ones, and both are removed before any
            // field is parsed.
            int dropped = DropDeletedRooms();
            int unplaced = RemoveUnplacedRooms();
            if (unplaced > 0) UpdateScope();
            if (_rooms.Count == 0)
            {
                // With nothing left, the notes are cleared; the status changes only when the
                // pruning emptied the set, so an already-empty set leaves it as it was.
                _told.Clear();
                if (dropped > 0 || unplaced > 0)
                    StatusText = StringTable.NoRoomsLeft();
                return;
            }
            // The chain stops at the first field that fails, and its error goes to the dialog. The
            // fields after it are not parsed.
            if (!NumberParser.TryParseField(_sideMargin, StringTable.SideMarginField(), 200, out double side, out string error) ||
                !NumberParser.TryParseField(_heightMargin, StringTable.HeightMarginField(), 300, out double height, out error) ||
                !NumberParser.TryParseField(_depth, StringTable.DepthField(), 400, out double depth, out error) ||
                !NumberParser.TryParseField(_minSegment, StringTable.MinSegmentField(), 100, out double minSegment, out error))
            {
                TelretiaDialog.Message(OwnerWindow, error, DialogTitle);
                return;
            }

            var options = new SheetSettings2
            {
                Kind = _kind,
                Placement = _placement,
                SheetId = _sheetId,
                TitleBlockId = _titleBlockId,
                SideMarginMm = side,
                HeightMarginMm = height,
                DepthMm = depth,
                MinSegmentMm = minSegment,
                NamePattern = _namePattern,
            };

            // Настройки сохраняются до построения.
            RememberPreferences();

            // _doc is not null here, because a non-null active plan means _uidoc, and therefore
            // _doc, was set.
            RevitQueries.GenerationResult result = RevitQueries.Build(_doc!, activePlan, _rooms.Items, options);

            // Joins the removal notes, the choice note for the current placement mode, and the
            // build summary; parts not used in this mode are passed as null.
            StatusText = LayerLabels.Join(
                _told.Describe(),
                _placement == BoundaryMode.Existing ? _sheetTold.Describe() : null,
                (_placement == BoundaryMode.OneNew || _placement == BoundaryMode.PerRoom) ? _titleTold.Describe() : null,
                result.Summary);
            // Asks RememberUsedChoices for an extra hint only when at least one sheet was
            // produced.
            if (result.Sheets > 0)
            {
                string? hint = RememberUsedChoices();
                if (hint != null)
                    StatusText = LayerLabels.Join(StatusText, hint);
            }
            // The dialog appears only when there are failures or notes; otherwise the status line
            // is the whole report.
            if (result.Failures.Count == 0 && result.Notes.Count == 0) return;

            string text = StatusText;
            if (result.Failures.Count > 0)
                text += Environment.NewLine + Environment.NewLine + StringTable.Failures() + result.Failures.Count + Environment.NewLine + string.Join(Environment.NewLine, result.Failures.Take(10));
            if (result.Notes.Count > 0)
                text += Environment.NewLine + Environment.NewLine + StringTable.Notes() + Environment.NewLine + string.Join(Environment.NewLine, result.Notes.Take(15))
                    + (result.Notes.Count > 15 ? Environment.NewLine + StringTable.NotesMore() + (result.Notes.Count - 15) : StringTable.NotesEnd());
            TelretiaDialog.Message(OwnerWindow, text, DialogTitle);
        }

        // Настройки запоминаются до следующего открытия диалога.
        private void RememberPreferences()
        {
            new SheetSettings
            {
                Kind = _kind,
                Placement = _placement,
                Sheet = EntryLabel(SheetOptions, _sheetId!) ?? string.Empty,
                TitleBlock = EntryLabel(TitleBlockOptions, _titleBlockId!) ?? string.Empty,
                Side = _sideMargin,
                Height = _heightMargin,
                Depth = _depth,
                MinSegment = _minSegment,
                NamePattern = _namePattern,
            }.Save();
        }

        private static double ParseOr(string text, double fallback) => NumberParser.ParseNumberOr(text, fallback);

        // ==================== INotifyPropertyChanged ====================

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // Returns false for an equal value, so callers can skip the notifications that depend
            // on it.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name!);
            return true;
        }
    }
}
