/*
 * Holds the state of a room elevations window: the placed rooms taken from the Revit selection,
 * the view kind, the sheet placement mode, the sheet and title block choices, three margin fields
 * and a name pattern. Build packs all of these into ElevationSettings and hands them, with the
 * active plan, to RoomElevationService.Build. The margin texts also drive a small diagram whose
 * geometry and handle positions are computed in pixels from the millimetre values, and Drag turns
 * pointer movement back into rounded millimetres. ModelChanged reconciles the held rooms and both
 * choice lists with each model change, using Sync<T> under the _syncing flag. Status text is
 * assembled from the GoneNotice trackers and the build result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using AlraDex.Core.Elements;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.RoomFinish.Services;
using AlraDex.RoomFinish.ViewModels;
using ElevationKind = App.WallCutting.ViewKind;
using SheetPlacement = App.WallCutting.BoundaryMode;

namespace AlraDex.RoomFinish.Views
{
    /// <summary>
    /// Состояние окна «Развёртки помещений». Помещений может быть сколько угодно,
    /// развёртка строится для каждого, а виды можно разложить по листам.
    /// </summary>
    /// <remarks>
    /// Вкладка следит за моделью: сбрасывает помещения, которых нет на плане,
    /// и обновляет списки листов и основных надписей. Изменения модели приходят
    /// через <see cref="IWatchesModel"/>.
    /// </remarks>
    public class RoomElevationsViewModel : INotifyPropertyChanged, IWatchesModel
    {
        private const string DialogTitle = "AlraDex: Развёртки помещений";

        private readonly UIDocument _uidoc;
        private readonly Document? _doc;
        /// <summary>
        /// Only placed rooms are put here, by Reload; ModelChanged, DropDeleted and DropUnplaced
        /// remove rooms that were deleted or became unplaced.
        /// </summary>
        private readonly HeldElements<Room> _rooms = new();

        /// <summary>
        /// Each keeper is passed to Sync&lt;T&gt; to decide what stays chosen after a list refresh,
        /// and the matching setter calls Forget when the user picks an item by hand.
        /// </summary>
        private readonly ChoiceKeeper<long> _sheetChoice = new();
        private readonly ChoiceKeeper<long> _titleBlockChoice = new();

        /// <summary>Что сообщить о пропавших помещениях, листе и основной надписи.</summary>
        private readonly GoneNotice<long> _told = ReturnNotes.ElevationsNotice();
        private readonly GoneNotice<long> _sheetTold = ReturnNotes.ChoiceNotice();
        private readonly GoneNotice<long> _titleTold = ReturnNotes.ChoiceNotice();

        /// <summary>
        /// True only while Sync&lt;T&gt; rewrites an options list; the SheetId and TitleBlockId
        /// setters ignore writes during that time.
        /// </summary>
        private bool _syncing;
        private SheetPlacement _placement;
        private ElementId _sheetId;
        private ElementId _titleBlockId;

        public RoomElevationsViewModel(UIDocument uidoc)
        {
            _uidoc = uidoc;
            _doc = uidoc?.Document;

            // _placement is never assigned in the constructor, so Placement starts at the enum's
            // default value.
            PlacementOptions = new List<Option<SheetPlacement>>
            {
                new(SheetPlacement.None, "не размещать, только создать виды"),
                new(SheetPlacement.Existing, "на существующий лист"),
                new(SheetPlacement.OneNew, "новый лист на все развёртки"),
                new(SheetPlacement.PerRoom, "по новому листу на каждое помещение"),
            };

            SheetOptions = new ObservableCollection<Option<ElementId>>(
                RoomElevationService.Sheets(_doc)
                    .Select(v => new Option<ElementId>(v.Id, SheetLabel(v))));

            TitleBlockOptions = new ObservableCollection<Option<ElementId>>(
                RoomElevationService.TitleBlocks(_doc)
                    .Select(t => new Option<ElementId>(t.Id, TitleBlockLabel(t))));

            // The first sheet and the first title block are preselected; with an empty list the id
            // is InvalidElementId, which SheetMissing and CanBuild treat as no sheet.
            _sheetId = SheetOptions.Count > 0 ? SheetOptions[0].Value : ElementId.InvalidElementId;
            _titleBlockId = TitleBlockOptions.Count > 0 ? TitleBlockOptions[0].Value : ElementId.InvalidElementId;

            AddSelectionCommand = new RelayCommand(_ => AddSelection(), null);
            BuildCommand = new RelayCommand(_ => Build(), _ => CanBuild);

            // Reload runs last because it reads the current Revit selection into _rooms and raises
            // Requery, which reads the fields set above.
            Reload();
        }

        /// <summary>Окно-владелец для диалогов и выбора в модели.</summary>
        public System.Windows.Window? OwnerWindow { get; set; }

        public List<Option<SheetPlacement>> PlacementOptions { get; }
        public ObservableCollection<Option<ElementId>> SheetOptions { get; }
        public ObservableCollection<Option<ElementId>> TitleBlockOptions { get; }
        public ICommand AddSelectionCommand { get; }
        public ICommand BuildCommand { get; }

        public string Hint =>
            "Разрезами развёртка строится на каждый прямой участок стены помещения. Разрез разворачивается " +
            "в любую сторону, поэтому охватывает уступы и косые стены, а марка фасада с четырьмя направлениями " +
            "этого не умеет. Дуги и участки короче 100 мм пропускаются, итог их называет. Запускается с плана.";

        /// <summary>
        /// IsSection and IsElevation are two views of the single _kind field: setting either one to
        /// false switches to the other kind, so exactly one of them reads true.
        /// </summary>
        public bool IsSection
        {
            get => _kind == ElevationKind.Section;
            set => SetKind(value ? ElevationKind.Section : ElevationKind.Elevation);
        }

        public bool IsElevation
        {
            get => _kind == ElevationKind.Elevation;
            set => SetKind(value ? ElevationKind.Elevation : ElevationKind.Section);
        }

        private void SetKind(ElevationKind kind)
        {
            if (_kind == kind)
                return;
            _kind = kind;
            OnChanged(nameof(IsSection));
            OnChanged(nameof(IsElevation));
        }

        private ElevationKind _kind;

        public SheetPlacement Placement
        {
            get => _placement;
            set
            {
                // Set returns false when the value is unchanged, so the dependent flags and the
                // command state are refreshed only on a real change.
                if (!Set(ref _placement, value))
                    return;
                OnChanged(nameof(NeedsSheet));
                OnChanged(nameof(NeedsTitleBlock));
                OnChanged(nameof(NeedsSheetSettings));
                Requery();
            }
        }

        /// <summary>
        /// Existing needs a chosen sheet, the two new-sheet modes need a title block, and None
        /// needs neither.
        /// </summary>
        public bool NeedsSheet => _placement == SheetPlacement.Existing;
        public bool NeedsTitleBlock => _placement is SheetPlacement.OneNew or SheetPlacement.PerRoom;
        public bool NeedsSheetSettings => _placement != SheetPlacement.None;

        /// <summary>Лист нужен, но не выбран.</summary>
        public bool SheetMissing => NeedsSheet && (_sheetId == null || _sheetId == ElementId.InvalidElementId);

        public ElementId SheetId
        {
            get => _sheetId;
            set
            {
                // Writes from the binding while the list is being rewritten are dropped, so
                // removing items cannot reset the keeper or the notice; Sync<T> sets _sheetId
                // directly through its ref parameter instead.
                if (_syncing)
                    return;
                if (!Set(ref _sheetId, value))
                    return;
                // After a choice made by hand, the keeper's memory is dropped and the sheet notice
                // is settled; Sync<T> and Build's report both read these two objects.
                _sheetChoice.Forget();
                _sheetTold.Settled("лист");
                Requery();
            }
        }

        public ElementId TitleBlockId
        {
            get => _titleBlockId;
            set
            {
                if (_syncing)
                    return;
                // Unlike SheetId, this setter calls no Requery, because CanBuild and SheetMissing
                // do not read the title block.
                if (!Set(ref _titleBlockId, value))
                    return;
                _titleBlockChoice.Forget();
                _titleTold.Settled("основная надпись");
            }
        }

        /// <summary>
        /// The margins are kept as the raw text of the input fields, in millimetres, and parsed
        /// with Number only when read; DragStart and Build fall back to 200, 300 and 400, the same
        /// values as these starting texts.
        /// </summary>
        private string _sideMargin = "200";
        private string _heightMargin = "300";
        private string _depth = "400";
        private string _namePattern = "Развёртка {номер} {имя} - {n}";

        /// <summary>
        /// Scale and cap of the diagram for each margin: 200 mm of side margin is drawn as 10 px,
        /// and anything from 320 mm up is held at the 16 px cap (450 mm for depth).
        /// </summary>
        private const double SideMmPerPx = 20;
        private const double HeightMmPerPx = 20;
        private const double DepthMmPerPx = 25;
        private const double SideMaxPx = 16;
        private const double HeightMaxPx = 16;
        private const double DepthMaxPx = 18;

        public string SideMargin
        {
            get => _sideMargin;
            set
            {
                if (!Set(ref _sideMargin, value))
                    return;
                // The diagram members are getter-only and raise no events of their own, so every
                // member that reads SideMarginPx has to be announced here or the binding keeps its
                // old value.
                OnChanged(nameof(SideMarginPx));
                OnChanged(nameof(Sections));
                OnChanged(nameof(BottomSection));
                OnChanged(nameof(SideHandleLeft));
                OnChanged(nameof(FrameLeft));
                OnChanged(nameof(FrameWidth));
                OnChanged(nameof(FrameSideHandleLeft));
                OnChanged(nameof(TopDimOffset));
            }
        }

        public string HeightMargin
        {
            get => _heightMargin;
            set
            {
                if (!Set(ref _heightMargin, value))
                    return;
                // Same rule as SideMargin, for the members that read HeightMarginPx.
                OnChanged(nameof(HeightMarginPx));
                OnChanged(nameof(FrameTop));
                OnChanged(nameof(FrameHeight));
                OnChanged(nameof(HeightHandleTop));
                OnChanged(nameof(TopDimPoints));
            }
        }

        public string Depth
        {
            get => _depth;
            set
            {
                if (!Set(ref _depth, value))
                    return;
                OnChanged(nameof(DepthPx));
                OnChanged(nameof(DepthHandleTop));
            }
        }

        public string NamePattern
        {
            get => _namePattern;
            // Null is stored as an empty string, so ElevationSettings never receives a null
            // pattern.
            set => Set(ref _namePattern, value ?? string.Empty);
        }

        // ---- Схема отступов ----
        // Отступы в миллиметрах переводятся в пиксели схемы и ограничиваются сверху,
        // чтобы фигуры не вылезали за рамку рисунка.

        public double SideMarginPx => Px(_sideMargin, SideMmPerPx, SideMaxPx);
        public double HeightMarginPx => Px(_heightMargin, HeightMmPerPx, HeightMaxPx);
        public double DepthPx => Px(_depth, DepthMmPerPx, DepthMaxPx);

        /// <summary>
        /// Unparseable text counts as 0, and negatives are clamped to 0 before scaling and capping.
        /// For example, "200" at 20 mm/px gives 10, "500" gives 25 and is capped to 16, and "abc"
        /// gives 0.
        /// </summary>
        private static double Px(string text, double mmPerPx, double max) =>
            Math.Min(max, Math.Max(0, Number(text, 0)) / mmPerPx);

        /// <summary>Линии разрезов на плане схемы, удлинённые на боковой отступ.</summary>
        public System.Windows.Media.Geometry Sections
        {
            get
            {
                double side = SideMarginPx;
                // Each cut is lengthened by side pixels at both ends. In the third, slanted cut,
                // 0.6757 and 0.7371 match the slope from (87.79, 121.97) to (109.79, 97.97), which
                // is 22 and −24 over a length of about 32.56, and their squares sum to about 1, so
                // its ends also move outward by side pixels along the line.
                return Figure(
                    Cut(28 - side, 37, 112 + side, 37),
                    Cut(109, 34 - side, 109, 100 + side),
                    Cut(109.79 + 0.6757 * side, 97.97 - 0.7371 * side, 87.79 - 0.6757 * side, 121.97 + 0.7371 * side),
                    Cut(31, 34 - side, 31, 124 + side));
            }
        }

        /// <summary>
        /// The lower cut is horizontal, so it grows by 2·side in total: with side 10 it runs from x
        /// 18 to x 100.
        /// </summary>
        public System.Windows.Media.Geometry BottomSection => Figure(Cut(28 - SideMarginPx, 121, 90 + SideMarginPx, 121));

        /// <summary>Отрезок разреза с засечками на концах в синтаксисе пути.</summary>
        private static string Cut(double x1, double y1, double x2, double y2)
        {
            // The ticks are 7 px long and cross the cut at a right angle: (nx, ny) is the unit
            // normal scaled by 3.5, and each tick runs from the end point minus it to the end
            // point plus it. For Cut(28, 37, 112, 37) the length is 84 and the normal is (0, 3.5),
            // so the ticks are vertical from y 33.5 to 40.5.
            double length = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
            double nx = -(y2 - y1) / length * 3.5;
            double ny = (x2 - x1) / length * 3.5;
            return "M" + P(x1, y1) + " L" + P(x2, y2) +
                   " M" + P(x1 - nx, y1 - ny) + " L" + P(x1 + nx, y1 + ny) +
                   " M" + P(x2 - nx, y2 - ny) + " L" + P(x2 + nx, y2 + ny);
        }

        /// <summary>
        /// Invariant culture keeps the decimal point as a dot; in a culture with a decimal comma,
        /// "1,5" would be read by the path parser as two numbers. Up to two decimals are kept.
        /// </summary>
        private static string P(double x, double y) =>
            x.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "," +
            y.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Захват лежит на нижнем разрезе, у его правого конца.</summary>
        public double SideHandleLeft => 90 + SideMarginPx - 4;

        /// <summary>Захват глубины лежит под нижним разрезом.</summary>
        public double DepthHandleTop => 124 + DepthPx - 3;

        /// <summary>Рамка вида развёртки на схеме фасада.</summary>
        public double FrameLeft => 166 - SideMarginPx;
        /// <summary>
        /// The frame grows by the margin on every side: with side 10 px and height 15 px it is 72
        /// by 90 px, with its top-left corner at (156, 35).
        /// </summary>
        public double FrameTop => 50 - HeightMarginPx;
        public double FrameWidth => 52 + 2 * SideMarginPx;
        public double FrameHeight => 60 + 2 * HeightMarginPx;

        /// <summary>
        /// The frame's right edge is 166 − side + 52 + 2·side = 218 + side; the side handle sits 3
        /// px left of it, and the height handle 3 px above the frame top.
        /// </summary>
        public double FrameSideHandleLeft => 218 + SideMarginPx - 3;
        public double HeightHandleTop => 50 - HeightMarginPx - 3;

        /// <summary>Размерная линия верхнего отступа, не короче одного пикселя.</summary>
        public System.Windows.Media.PointCollection TopDimPoints
        {
            get
            {
                // This is a vertical line at x 166 from the frame top down to y 50, so its length
                // equals the height margin in pixels, but at least 1 px when the margin is 0.
                System.Windows.Media.PointCollection points = new()
                {
                    new System.Windows.Point(166, 50 - Math.Max(HeightMarginPx, 1)),
                    new System.Windows.Point(166, 50),
                };
                // Each read builds a fresh frozen collection, in the same way Figure freezes its
                // geometry.
                points.Freeze();
                return points;
            }
        }

        /// <summary>
        /// This offset follows SideMarginPx, so it is listed among the SideMargin notifications.
        /// </summary>
        public double TopDimOffset => SideMarginPx + 7;

        private static System.Windows.Media.Geometry Figure(params string[] parts)
        {
            // The pieces from Cut are joined into one path markup string; freezing makes the
            // parsed geometry read-only and usable from any thread.
            System.Windows.Media.Geometry result = System.Windows.Media.Geometry.Parse(string.Join(" ", parts));
            result.Freeze();
            return result;
        }

        /// <summary>
        /// Передвинуть отступ прямо по схеме: сдвиг в пикселях переводится в миллиметры
        /// и округляется до 10 мм.
        /// </summary>
        public void Drag(string name, double startMm, double dx, double dy)
        {
            // The result is computed from startMm plus the offset, not from the current field, so
            // passing the DragStart value together with the total offset since the gesture began
            // gives the same answer on every call. Depth grows downwards, in the same direction as
            // the screen.
            double? mm = name switch
            {
                nameof(SideMargin) => startMm + dx * SideMmPerPx,
                nameof(HeightMargin) => startMm - dy * HeightMmPerPx,      // экран идёт вниз, высота вверх
                nameof(Depth) => startMm + dy * DepthMmPerPx,
                _ => null,
            };
            // Any name other than the three margin properties is ignored.
            if (mm is null)
                return;
            // The value is rounded to 10 mm and clamped at 0. With a start of 200 and dx 2.6, 252
            // becomes 250; with dx −15 the value is 0. Math.Round defaults to round-half-to-even,
            // so 245 becomes 240. The current culture is used so that Number reads the text back
            // the same way.
            string text = Math.Max(0, Math.Round(mm.Value / 10) * 10).ToString("0", System.Globalization.CultureInfo.CurrentCulture);
            if (name == nameof(SideMargin)) SideMargin = text;
            else if (name == nameof(HeightMargin)) HeightMargin = text;
            else Depth = text;
        }

        /// <summary>
        /// The fallbacks here match Build's, so a drag on unparseable text starts from the value
        /// that would be built.
        /// </summary>
        public double DragStart(string name) => name switch
        {
            nameof(SideMargin) => Math.Max(0, Number(_sideMargin, 200)),
            nameof(HeightMargin) => Math.Max(0, Number(_heightMargin, 300)),
            nameof(Depth) => Math.Max(0, Number(_depth, 400)),
            _ => 0,
        };

        private string _scopeText = string.Empty;
        public string ScopeText
        {
            get => _scopeText;
            private set => Set(ref _scopeText, value);
        }

        /// <summary>Подсказка «выделите помещения» пропадает, как только что-то выбрано.</summary>
        public bool NoRooms => _rooms.Count == 0;

        private string _statusText = string.Empty;
        public string StatusText
        {
            get => _statusText;
            private set => Set(ref _statusText, value);
        }

        /// <summary>
        /// Button state for BuildCommand: there must be rooms, and Existing placement needs a valid
        /// sheet id, as SheetMissing also checks.
        /// </summary>
        public bool CanBuild
        {
            get
            {
                if (_rooms.Count == 0)
                    return false;
                // На существующий лист без выбранного листа размещать некуда.
                if (_placement == SheetPlacement.Existing && (_sheetId == null || _sheetId == ElementId.InvalidElementId))
                    return false;
                return true;
            }
        }

        /// <summary>
        /// NoRooms, SheetMissing and CanBuild have no setters, so their change events are raised
        /// here. InvalidateRequerySuggested makes WPF query CanExecute again, including for
        /// BuildCommand.
        /// </summary>
        private void Requery()
        {
            OnChanged(nameof(CanBuild));
            OnChanged(nameof(NoRooms));
            OnChanged(nameof(SheetMissing));
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Replaces the held rooms with the placed rooms found in the current Revit selection;
        /// selected elements that are not rooms are ignored.
        /// </summary>
        private void Reload()
        {
            List<Room> rooms = new();
            // Without a document the held set is emptied, and the text explains why there are no
            // rooms.
            if (_doc is null)
            {
                _rooms.Set(rooms);
                ScopeText = "Нет открытой модели.";
                Requery();
                return;
            }

            // Неразмещённые помещения в выборке пропускаются молча.
            try
            {
                foreach (ElementId id in _uidoc!.Selection.GetElementIds())
                    if (_doc.GetElement(id) is Room room && !RoomTools.IsUnplaced(room))
                        rooms.Add(room);
            }
            catch
            {
                // Если выбор в Revit прочитать не удалось, остаётся пустой выбор.
            }

            _rooms.Set(rooms);
            // The room notice is reset here after the set is replaced, so a fresh selection starts
            // without earlier removals.
            _told.ForgetRows();
            Describe();
        }

        private void Describe()
        {
            ScopeText = _rooms.Count == 0
                     ? "Помещения не выделены. Нажмите «Выбрать в модели» и укажите их на плане."
                     : $"Выделено помещений: {_rooms.Count}.";
            Requery();
        }

        /// <summary>Сбрасывает из выбора помещения, удалённые из модели.</summary>
        private int DropDeleted()
        {
            // Ids are captured before and after the drop; Except yields exactly the ids that were
            // removed, which go to the notice.
            var before = Numbers();
            int cleared = _rooms.DropDead();
            if (cleared > 0)
            {
                _told.Gone("удалено", before.Except(Numbers()));
                Describe();
            }
            return cleared;
        }

        /// <summary>Сбрасывает из выбора помещения, ставшие неразмещёнными.</summary>
        /// <returns>Сколько помещений стали неразмещёнными в модели.</returns>
        private int DropUnplaced()
        {
            var before = Numbers();
            // Unlike DropDeleted, this does not call Describe; Build and ModelChanged call it
            // themselves when the count is above zero.
            int cleared = _rooms.DropWhere(RoomTools.IsUnplaced, true);
            if (cleared > 0)
                _told.Gone("не размещено", before.Except(Numbers()));
            return cleared;
        }

        private List<long> Numbers() => _rooms.Ids.Select(ElementIds.Number).ToList();

        // ---- Слежение за моделью ----

        public WatchMode WatchMode => WatchMode.Immediately;

        public bool WatchOwnEdits => false;

        /// <summary>
        /// Приводит выбор помещений, списки листов и основных надписей к изменившейся модели.
        /// </summary>
        public void ModelChanged(ModelChange change)
        {
            // Without a document or a change there is nothing to reconcile, and StatusText is left
            // as is.
            if (_doc is null || change is null)
                return;

            // Выбор помещений сверяется с моделью при любом изменении.
            string? roomsText = null;
            // Deleted and restored rooms are reported to the notice. The unplaced check runs only
            // when the diff reports modified elements, since a room becomes unplaced through
            // modification.
            HeldChange diff = _rooms.Sync(change, room => !RoomTools.IsUnplaced(room));
            _told.Gone("удалено", diff.Deleted);
            _told.Back(diff.Restored);
            int unplaced = diff.Modified ? DropUnplaced() : 0;
            // Describe and the room summary are produced only when something changed, so an
            // unrelated edit leaves roomsText null.
            if (diff.Any || unplaced > 0)
            {
                Describe();
                roomsText = ReturnNotes.Rooms(diff.Deleted.Count, diff.Restored.Count, unplaced, _rooms.Count);
            }

            string? sheetText = null;
            // The sheet list is synced only on a whole-model change, when a listed sheet is
            // deleted, or when a ViewSheet is touched.
            if (change.Whole || change.DeletedAny(SheetOptions.Select(o => o.Value))
                             || change.Touches(typeof(ViewSheet)))
                sheetText = SyncSheets();

            string? titleText = null;
            // The same test for title blocks, using the filter for title block types.
            if (change.Whole || change.DeletedAny(TitleBlockOptions.Select(o => o.Value))
                             || change.Touches(TitleBlockTypes()))
                titleText = SyncTitleBlocks();

            // StatusText is replaced only when Line returns text.
            string? note = ReturnNotes.Line(roomsText, sheetText, titleText);
            if (note is not null)
                StatusText = note;
        }

        private static ElementFilter TitleBlockTypes() =>
            new LogicalAndFilter(
                new ElementIsElementTypeFilter(),
                new ElementCategoryFilter(BuiltInCategory.OST_TitleBlocks));

        private static string SheetLabel(ViewSheet sheet) => $"{sheet.SheetNumber}: {sheet.Name}";

        /// <summary>
        /// Without a family, only the type name is shown.
        /// </summary>
        private static string TitleBlockLabel(FamilySymbol type) =>
            type.Family is null ? type.Name : $"{type.Family.Name} : {type.Name}";

        /// <summary>
        /// Сверяет список листов с моделью и сообщает, если выбранный лист пропал или вернулся.
        /// </summary>
        private string? SyncSheets()
        {
            // Kept produces no text. Replaced reports the lost name together with the new choice,
            // or null when no sheet is left. Returned reports the sheet that came back.
            ChoiceStep step = Sync(SheetOptions, RoomElevationService.Sheets(_doc), s => s.Id, SheetLabel,
                ref _sheetId, _sheetChoice, out string lostName);
            string? text = null;
            if (step == ChoiceStep.Replaced)
            {
                text = ReturnNotes.SheetLost(lostName, SheetOptions.Count > 0 ? ChosenName(SheetOptions, _sheetId) : null);
                _sheetTold.Replaced("лист", text);
            }
            else if (step == ChoiceStep.Returned)
            {
                text = ReturnNotes.SheetBack(ChosenName(SheetOptions, _sheetId));
                _sheetTold.Settled("лист");
            }
            // Выбор выровнен в обход сеттера, поэтому привязке сообщается о нём отдельно.
            OnChanged(nameof(SheetId));
            // CanBuild and SheetMissing depend on _sheetId, which Sync<T> may have changed.
            Requery();
            return text;
        }

        private string? SyncTitleBlocks()
        {
            ChoiceStep step = Sync(TitleBlockOptions, RoomElevationService.TitleBlocks(_doc), t => t.Id, TitleBlockLabel,
                ref _titleBlockId, _titleBlockChoice, out string lostName);
            string? text = null;
            if (step == ChoiceStep.Replaced)
            {
                text = ReturnNotes.TitleBlockLost(lostName, TitleBlockOptions.Count > 0 ? ChosenName(TitleBlockOptions, _titleBlockId) : null);
                _titleTold.Replaced("основная надпись", text);
            }
            else if (step == ChoiceStep.Returned)
            {
                text = ReturnNotes.TitleBlockBack(ChosenName(TitleBlockOptions, _titleBlockId));
                _titleTold.Settled("основная надпись");
            }
            // No Requery is needed here, as nothing in CanBuild reads the title block.
            OnChanged(nameof(TitleBlockId));
            return text;
        }

        /// <summary>
        /// Returns an empty string when the id is not in the list.
        /// </summary>
        private static string ChosenName(IEnumerable<Option<ElementId>> list, ElementId chosen) =>
            list.Where(o => o.Value == chosen).Select(o => o.Display).FirstOrDefault() ?? string.Empty;

        /// <summary>
        /// Сливает список выбора со свежим перечнем из модели и решает, что теперь выбрано:
        /// прежний пункт, вернувшийся или первый из списка.
        /// </summary>
        private ChoiceStep Sync<T>(
            ObservableCollection<Option<ElementId>> list, List<T> fresh,
            Func<T, ElementId> id, Func<T, string> label,
            ref ElementId chosen, ChoiceKeeper<long> keeper, out string lostName)
        {
            // The name and key are taken before the merge, because the merge may remove the chosen
            // row.
            ElementId was = chosen;
            long wasKey = ElementIds.Number(was);
            lostName = list.Where(o => o.Value == was).Select(o => o.Display).FirstOrDefault() ?? string.Empty;

            // The finally block resets the flag even if the merge throws, so the setters are not
            // left ignoring input.
            _syncing = true;
            try
            {
                // Rows are matched on the numeric id: matched rows are kept and only their Display
                // is updated, new model items get new options, and Apply writes the merged order
                // into the observable list.
                List<Option<ElementId>> merged = RowSync.Merge<Option<ElementId>, T, long>(
                    list, fresh,
                    o => ElementIds.Number(o.Value), t => ElementIds.Number(id(t)),
                    t => new Option<ElementId>(id(t), label(t)),
                    (o, t) => o.Display = label(t));
                RowSync.Apply(list, merged);
            }
            finally
            {
                _syncing = false;
            }

            // A nonzero wasKey tells the keeper that something was chosen before. For Kept or
            // Returned the key is looked up in the refreshed list; any other step, or a key that
            // is no longer present, falls back to the first option, and an empty list gives
            // InvalidElementId.
            ChoiceStep step = keeper.Next(wasKey != 0, wasKey, list.Select(o => ElementIds.Number(o.Value)), out long key);
            Option<ElementId>? pick = step is ChoiceStep.Kept or ChoiceStep.Returned
                ? list.FirstOrDefault(o => ElementIds.Number(o.Value) == key)
                : null;
            chosen = pick?.Value ?? (list.Count > 0 ? list[0].Value : ElementId.InvalidElementId);

            return step;
        }

        // ---- Выбор помещений и построение ----
        private void AddSelection()
        {
            // Picking needs both an owner window and a Revit document.
            if (OwnerWindow is null || _uidoc is null)
                return;

            ModelPicker.PickResult pick = ModelPicker.Pick(
                OwnerWindow, _uidoc,
                "Выберите помещения, по каждой их стене построю развёртку. Esc завершает выбор.",
                new ModelPicker.CategoryFilter(BuiltInCategory.OST_Rooms));

            if (!string.IsNullOrEmpty(pick.Error))
            {
                TelretiaDialog.Message(OwnerWindow, "Не удалось начать выбор." + Environment.NewLine + Environment.NewLine + pick.Error, DialogTitle);
                return;
            }
            // When the pick leaves the selection unchanged, the held rooms are not re-read.
            if (!pick.Changed)
                return;

            Reload();
        }

        private void Build()
        {
            // Развёртка строится относительно плана: марка фасада и вид разреза
            // привязываются к нему.
            ViewPlan? plan = _uidoc?.ActiveView as ViewPlan;
            // The active view must be a plan; any other view stops the build with a message before
            // rooms are checked.
            if (plan is null)
            {
                TelretiaDialog.Message(OwnerWindow,
                    "Развёртки строятся с плана: марка фасада и разрезы привязываются к нему. " +
                    "Откройте план этажа и повторите.",
                    DialogTitle);
                return;
            }

            // DropDeleted calls Describe itself, but DropUnplaced does not, so Describe is called
            // next only when rooms became unplaced.
            int cleared = DropDeleted();
            int unplaced = DropUnplaced();
            if (unplaced > 0)
                Describe();
            if (_rooms.Count == 0)
            {
                // О пропавших помещениях уже сказано, повторять то же не нужно.
                _told.TakeUntold();
                if (cleared > 0 || unplaced > 0)
                    StatusText = "Выбранных помещений больше нет в модели или они не размещены. Выберите их заново.";

                return;
            }

            // Unparseable margin texts fall back to 200, 300 and 400 mm; negative values are
            // passed on as parsed.
            ElevationSettings settings = new()
            {
                Kind = _kind,
                Placement = _placement,
                SheetId = _sheetId,
                TitleBlockId = _titleBlockId,
                SideMarginMm = Number(_sideMargin, 200),
                HeightMarginMm = Number(_heightMargin, 300),
                DepthMm = Number(_depth, 400),
                NamePattern = _namePattern
            };

            // _doc is not null here, because a plan could only be read through a non-null _uidoc,
            // whose Document was stored in _doc.
            RoomElevationService.Result result = RoomElevationService.Build(_doc!, plan, _rooms.Items, settings);

            // Sheet and title block notices are added only when the placement mode uses them, then
            // the build summary follows.
            StatusText = ReturnNotes.Line(
                _told.Tell(), NeedsSheet ? _sheetTold.Tell() : null, NeedsTitleBlock ? _titleTold.Tell() : null,
                result.Summary);

            // New sheets are added to SheetOptions by syncing, and any note from that sync is
            // appended to the status.
            if (result.Sheets > 0)
            {
                // Новые листы должны появиться в списке.
                var synced = SyncSheets();
                if (synced is not null)
                    StatusText = ReturnNotes.Line(StatusText, synced);
            }

            // The dialog opens only when there are failures or notes; otherwise the status line is
            // the whole report.
            if (result.Failures.Count == 0 && result.Notes.Count == 0)
                return;

            string detail = StatusText;
            if (result.Failures.Count > 0)
                detail += Environment.NewLine + Environment.NewLine + $"Не удалось: {result.Failures.Count}" +
                          Environment.NewLine + string.Join(Environment.NewLine, result.Failures.Take(10));
            // At most 10 failures and 15 notes are listed. With 20 notes, 15 lines are shown and
            // the tail reads "и ещё помещений: 5".
            if (result.Notes.Count > 0)
                detail += Environment.NewLine + Environment.NewLine + "Построено не всё:" +
                          Environment.NewLine + string.Join(Environment.NewLine, result.Notes.Take(15)) +
                          (result.Notes.Count > 15 ? Environment.NewLine + $"и ещё помещений: {result.Notes.Count - 15}" : "");

            TelretiaDialog.Message(OwnerWindow, detail, DialogTitle);
        }

        /// <summary>Число из текста поля; если разобрать не удалось, берётся запасное значение.</summary>
        private static double Number(string text, double fallback)
        {
            // Null is read as empty. Float allows a sign, an exponent and the current culture's
            // decimal separator but no group separators, so "1 500" falls back.
            if (!double.TryParse((text ?? string.Empty).Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.CurrentCulture, out double value))
                return fallback;
            return value;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnChanged(string? name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// The property name comes from CallerMemberName, so a setter that calls Set raises its own
        /// change event. The return value tells the caller whether anything changed.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnChanged(name);
            return true;
        }
    }
}
