/*
 * Builds room finish in a Revit model (walls, floors, ceilings and plinths along room outlines)
 * and backs the WPF panel that drives it. Reload collects rooms from the selection, one level or
 * the whole model into Rows, and describes each one through the key parameter and the _finish
 * index of existing finish elements. ModelChanged then keeps those rows current as the model is
 * edited: it asks RoomScope whether a change matters, updates the finish index, resyncs the level
 * chooser and merges rooms, keeping removed rows in _reserve so they can come back. Build hands
 * the checked rows and a FinishSettings snapshot to FinishBuilder, then resets the index and
 * redescribes every row. Notices about vanished rooms and levels collect in _told until a status
 * line or toast says them, and presets save and restore the settings as key=value lines.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.Core.Presets;
using AlraDex.Core.Queue;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.RoomFinish.Models;
using AlraDex.RoomFinish.Services;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Autodesk.Revit.DB;
using RoomSource = Planning.SourceScope;
using ExistingPolicy = Planning.ConflictAction;
using RoomItem = Planning.RoomItem;
using FinishResult = Planning.BuildStats;
using FinishReportRow = Planning.RoomFinishInfo;

namespace AlraDex.RoomFinish.ViewModels
{
    public partial class RoomFinishViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance
    {
        /// <summary>
        /// Caption passed to every TelretiaDialog.Message call in this class.
        /// </summary>
        private const string DialogTitle = "AlraDex: Отделка помещений";
        /// <summary>
        /// Key under which _told tracks the level notice; LevelId, Reload and LevelNote settle or
        /// replace this one entry.
        /// </summary>
        private const string LevelNoun = "уровень";

        /// <summary>
        /// Can be null; the constructor reads its Document with ?., and AddSelection and ShowRoom
        /// test it before use.
        /// </summary>
        private readonly UIDocument _uidoc;
        /// <summary>
        /// Null when no UIDocument was given; Reload, ModelChanged and Fetch test it before
        /// touching the model.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// ShowToast restarts this timer and its Tick hides the toast, so a toast stays up 2.5 s
        /// after the latest ShowToast call.
        /// </summary>
        private readonly DispatcherTimer _toastTimer;

        /// <summary>
        /// What the rows were collected from.
        /// </summary>
        private RoomSource _source;

        /// <summary>
        /// SyncLevels moves the chooser to the current level and that must not be read
        /// as the person asking for another one.
        /// </summary>
        private bool _syncingLevels;

        /// <summary>
        /// SyncLevels writes this field directly, bypassing the LevelId setter and its reload, and
        /// raises the LevelId change itself.
        /// </summary>
        private ElementId _levelId;

        /// <summary>
        /// Build switches read by Settings and Capture; _makeCeiling only turns true through
        /// MakeCeiling while CanMakeCeiling holds.
        /// </summary>
        private bool _makeCeiling;
        private bool _makeBase;
        private ExistingPolicy _existingPolicy;

        /// <summary>
        /// Y positions in the section scheme drawing, where y grows downward: the room top at 30 is
        /// drawn above the level line at 126 and the slab top at 132.
        /// </summary>
        private const double SchemeRoomTopY = 30;
        private const double SchemeLevelY = 126;
        private const double SchemeSlabTopY = 132;
        private const double SchemeSlabBottomY = 20;
        /// <summary>
        /// One scheme pixel stands for 20 mm, so the 22 px limit equals 440 mm of offset.
        /// </summary>
        private const double SchemeMmPerPx = 20.0;
        private const double SchemeMaxOffsetPx = 22.0;
        private const double SchemeMaxOffsetMm = SchemeMaxOffsetPx * SchemeMmPerPx;

        private string _toastMessage;
        private bool _toastVisible;

        /// <summary>
        /// Existing finish elements per room, keyed by element id number. Reload, WholeChanged, a
        /// level move and Build rebuild it from FinishMark.ByRoom, and FinishChanged patches it for
        /// live edits. Describe reads it, so it must be current before rows are described.
        /// </summary>
        private readonly FinishIndex<ElementId> _finish
            = new FinishIndex<ElementId>(ElementIds.Number);

        /// <summary>
        /// Removed rows kept by room id number. When RowSync.Merge gets this reserve, it can hand
        /// the same row object back as Restored instead of building a new one.
        /// </summary>
        private readonly RowReserve<long, RoomRow> _reserve = new RowReserve<long, RoomRow>();

        /// <summary>
        /// Rooms this view has let go of.
        /// </summary>
        private readonly HashSet<long> _reserved = new HashSet<long>();

        /// <summary>
        /// Holds the level digits that SyncLevels gathers and judges, in Inspect, whether a model
        /// change touches what the panel shows.
        /// </summary>
        private readonly RoomScope _scope = new RoomScope();

        /// <summary>
        /// The last level this panel was working on, and whether it stopped existing.
        /// </summary>
        private readonly ChoiceKeeper<long> _levelChoice = new ChoiceKeeper<long>();

        /// <summary>
        /// Collects room-gone and level notices until TakeUntold drains them into a status line or
        /// toast, so each one is said only once.
        /// </summary>
        private readonly GoneNotice<long> _told = ReturnNotes.FinishNotice();
        /// <summary>
        /// Type names that LoadTypes fills; NewRuleRow gives these same collections to every rule
        /// row, and NewTypeName checks them for a type that is not yet listed.
        /// </summary>
        public ObservableCollection<string> WallTypes { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> FloorTypes { get; } = new ObservableCollection<string>();

        public ObservableCollection<string> CeilingTypes { get; } = new ObservableCollection<string>();

        /// <summary>
        /// The room parameter whose value picks a rule; Describe, FillRules, SaveReport and presets
        /// all read it.
        /// </summary>
        private string _keyParameter = string.Empty;

        /// <summary>
        /// QueueRedescribe posts nothing while this gate reports Busy; the queued pass reads
        /// _keyParameter when it runs, through Describe.
        /// </summary>
        private readonly WorkGate _redescribe = new WorkGate();
        private string _search = string.Empty;
        private bool _makeWalls = true;
        private bool _makeFloor = true;
        private bool _writeRoomParams = true;
        /// <summary>
        /// Millimetres kept as the typed text; Number parses them in the current culture, and text
        /// it cannot read counts as 0.
        /// </summary>
        private string _wallHeight = "0";
        private string _wallTopOffset = "0";
        private string _floorOffset = "0";
        private string _statusText = string.Empty;

        public RoomFinishViewModel(UIDocument uidoc)
        {
            _uidoc = uidoc;
            _doc = uidoc?.Document;

            // RowsView must exist with its Filter before Reload fills Rows. Search hides rows only
            // in the view: CountText and CanBuild count all of Rows, while SetAll touches only
            // visible rows.
            Rows = new ObservableCollection<RoomRow>();
            RowsView = System.Windows.Data.CollectionViewSource.GetDefaultView(Rows);
            RowsView.Filter = Filter;

            Rules = new ObservableCollection<RuleRow>();
            Levels = new ObservableCollection<Option<ElementId>>();
            KeyParameters = new ObservableCollection<string>();

            SourceOptions = new List<Option<RoomSource>>
            {
                new Option<RoomSource>(RoomSource.Selection, "выделенные в модели"),
                new Option<RoomSource>(RoomSource.Level, "все на уровне"),
                new Option<RoomSource>(RoomSource.Model, "все в модели")
            };
            ExistingOptions = new List<Option<ExistingPolicy>>
            {
                new Option<ExistingPolicy>(ExistingPolicy.Replace, "заменить на новую"),
                new Option<ExistingPolicy>(ExistingPolicy.Skip, "пропустить помещение")
            };

            // Passing true makes Reload put room-gone notices that were never said into the status
            // line.
            ReloadCommand = new RelayCommand(_ => Reload(true));
            // Each CanExecute predicate is asked again when Requery calls
            // CommandManager.InvalidateRequerySuggested.
            AddSelectionCommand = new RelayCommand(_ => AddSelection(), _ => Source == RoomSource.Selection);
            FillRulesCommand = new RelayCommand(_ => FillRules(), _ => !string.IsNullOrWhiteSpace(_keyParameter));
            BuildCommand = new RelayCommand(_ => Build(), _ => CanBuild);
            ReportCommand = new RelayCommand(_ => SaveReport(), _ => Rows.Count > 0);
            ShowRoomCommand = new RelayCommand(o => ShowRoom(o as RoomRow));
            // A parameter of "1" checks the rows; anything else, including null, unchecks them.
            CheckAllCommand = new UiCommand(o => SetAll(o != null && o.ToString() == "1"));
            AddRuleCommand = new UiCommand(_ => AddRule());
            // The default rule cannot be removed; RemoveRule checks this again.
            RemoveRuleCommand = new UiCommand(o => RemoveRule(o as RuleRow), o => o is RuleRow row && !row.IsDefault);

            // Capture and Apply form the text round trip that the preset bar stores under
            // "roomfinish".
            Presets = new PresetBarViewModel("roomfinish", Capture, Apply);

            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            // The Tick handler stops its own timer, so the toast stays hidden until the next
            // ShowToast.
            _toastTimer.Tick += (s, e) => { ((DispatcherTimer)s).Stop(); ToastVisible = false; };

            // Runs before OwnerWindow is set, so this first Reload gives ModelWatch.Reloaded a
            // null window. The rule list gets one plain FinishRule only when empty; Apply inserts
            // the same kind of rule when no row reports IsDefault.
            Reload();
            if (Rules.Count == 0)
                Rules.Add(NewRuleRow(new FinishRule()));
        }

        /// <summary>
        /// The view sets this after construction. RevitQueue.Post, dialogs and ModelWatch take it,
        /// and AddSelection does nothing while it is null.
        /// </summary>
        public Window OwnerWindow { get; set; }

        public ObservableCollection<RoomRow> Rows { get; }

        public ICollectionView RowsView { get; }
        public ObservableCollection<RuleRow> Rules { get; }
        public ObservableCollection<Option<ElementId>> Levels { get; }

        public ObservableCollection<string> KeyParameters { get; }
        public List<Option<RoomSource>> SourceOptions { get; }

        public List<Option<ExistingPolicy>> ExistingOptions { get; }

        public PresetBarViewModel Presets { get; }

        public ICommand ReloadCommand { get; }
        public ICommand AddSelectionCommand { get; }
        public ICommand CheckAllCommand { get; }
        public ICommand AddRuleCommand { get; }
        public ICommand RemoveRuleCommand { get; }
        public ICommand FillRulesCommand { get; }
        public ICommand BuildCommand { get; }
        public ICommand ReportCommand { get; }
        public ICommand ShowRoomCommand { get; }

        public string Hint
        {
            get
            {
                return "Создаёт стены, полы, потолки и плинтусы по контурам помещений. "
                     + "Тип берётся из правила: значение параметра помещения: типы отделки. "
                     + "Отделка не ограничивает помещения, поэтому площади не меняются. "
                     + "Повторный запуск заменяет прошлую отделку, а не дублирует её.";
            }
        }

        public RoomSource Source
        {
            get => _source;
            // A new source sets only the field and IsByLevel here; the Reload that collects rows
            // again is posted through RevitQueue instead of running inline.
            set
            {
                if (!Set(ref _source, value)) return;
                OnChanged(nameof(IsByLevel));
                RevitQueue.Post(OwnerWindow, _ => Reload(), "список помещений");
            }
        }

        public bool IsByLevel => _source == RoomSource.Level;

        public ElementId LevelId
        {
            get => _levelId;
            // While SyncLevels rebuilds Levels, the bound chooser may write a value back; the
            // _syncingLevels guard ignores it, so only a real pick forgets the lost level, settles
            // the level notice and reloads.
            set
            {
                if (_syncingLevels) return;
                if (!Set(ref _levelId, value)) return;
                _levelChoice.Forget();
                _told.Settled(LevelNoun);
                RevitQueue.Post(OwnerWindow, _ => Reload(), "список помещений");
            }
        }

        public string KeyParameter
        {
            get => _keyParameter;
            // Null becomes empty, so FillRulesCommand stays disabled for a null value as well as a
            // blank one.
            set { if (Set(ref _keyParameter, value ?? string.Empty)) QueueRedescribe(); }
        }

        /// <summary>
        /// Without the Busy check, each edit of KeyParameter would queue another full redescribe of
        /// every row.
        /// </summary>
        private void QueueRedescribe()
        {
            if (_redescribe.Busy) return;

            RevitQueue.Post(OwnerWindow, _redescribe, _ => RedescribeAndSay(), "подписи помещений");
        }

        public string Search
        {
            get => _search;
            // EmptyText also changes, because its wording depends on whether rows exist behind the
            // filter.
            set { if (Set(ref _search, value ?? string.Empty)) { RowsView.Refresh(); OnChanged(nameof(EmptyText)); } }
        }

        /// <summary>
        /// The table is empty for two reasons that want opposite advice: nothing is
        /// selected, or the search has filtered everything away.
        /// </summary>
        public string EmptyText
        {
            // Rows.Count above zero while the table looks empty means the search hid everything;
            // otherwise the text depends on the source, for example "Выделите помещения" under the
            // selection source.
            get
            {
                if (Rows.Count > 0) return "Ничего не нашлось. Измените поиск.";
                return _source == RoomSource.Selection
                    ? "Выделите помещения"
                    : "Помещений не нашлось";
            }
        }

        /// <summary>
        /// Hides anything that is not a RoomRow. A blank search shows every row; otherwise it
        /// matches a case-insensitive substring of SearchBlob in the current culture.
        /// </summary>
        private bool Filter(object candidate)
        {
            if (!(candidate is RoomRow row)) return false;
            if (string.IsNullOrWhiteSpace(_search)) return true;

            return row.SearchBlob.IndexOf(_search, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        public bool MakeWalls
        {
            get => _makeWalls;
            set { if (Set(ref _makeWalls, value)) Requery(); }
        }

        public bool MakeFloor
        {
            get => _makeFloor;
            // The plinth position depends on _makeFloor, so the plinth properties are raised as
            // well.
            set { if (Set(ref _makeFloor, value)) { Requery(); PlinthMoved(); } }
        }

        public bool MakeCeiling
        {
            get => _makeCeiling;
            // The value is ANDed with CanMakeCeiling, so when FinishBuilder cannot make ceilings
            // the switch stays false, even when a preset asks for it.
            set { if (Set(ref _makeCeiling, value && CanMakeCeiling)) Requery(); }
        }

        public bool CanMakeCeiling => FinishBuilder.CanMakeCeiling;

        public bool MakeBase
        {
            get => _makeBase;
            set { if (Set(ref _makeBase, value)) Requery(); }
        }

        public bool WriteRoomParams
        {
            get => _writeRoomParams;
            // No Requery is needed: CanBuild and CountText do not read this switch or the Existing
            // policy.
            set => Set(ref _writeRoomParams, value);
        }

        public ExistingPolicy Existing
        {
            get => _existingPolicy;
            set => Set(ref _existingPolicy, value);
        }

        /// <summary>
        /// Millimetres; 0 means "по помещению".
        /// </summary>
        public string WallHeight
        {
            get => _wallHeight;
            // Only the label depends on the height; the scheme drawing does not show it.
            set { if (Set(ref _wallHeight, value)) OnChanged(nameof(WallHeightLabel)); }
        }

        public string WallTopOffset
        {
            get => _wallTopOffset;
            set { if (Set(ref _wallTopOffset, value)) SchemeMoved(); }
        }

        public string FloorOffset
        {
            get => _floorOffset;
            set { if (Set(ref _floorOffset, value)) SchemeMoved(); }
        }

        /// <summary>
        /// Offset pixels are added to the room top and floored at 21. For example, 200 mm gives 10
        /// px and y 40, so WallHeightPx is 126−40=86; −1000 mm clamps to −22 px, and 8 is raised to
        /// 21.
        /// </summary>
        public double WallTopY => Math.Max(21, SchemeRoomTopY + SchemeOffsetPx(_wallTopOffset));
        public double WallHeightPx => Math.Max(4, SchemeLevelY - WallTopY);

        /// <summary>
        /// A positive floor offset raises the finish above the level line. For example, 100 mm
        /// gives 5 px, so FloorTopY is 121 and the finish is 11 px thick; −200 mm gives 136, and
        /// the thickness is floored at 4.
        /// </summary>
        public double FloorTopY => SchemeLevelY - SchemeOffsetPx(_floorOffset);
        public double FloorFinishHeight => Math.Max(4, SchemeSlabTopY - FloorTopY);

        /// <summary>
        /// FinishSchemeLayout places the plinth from the floor offset and whether a floor is made,
        /// since the plinth stands on whichever surface ends up on top.
        /// </summary>
        public double PlinthTopY
        {
            get
            {
                return FinishSchemeLayout.PlinthTopY(
                    Number(_floorOffset, 0), _makeFloor);
            }
        }

        public double PlinthZoneTop => PlinthTopY - 1;

        public double PlinthLabelTop => FinishSchemeLayout.PlinthLabelTop(
            Number(_floorOffset, 0), _makeFloor);

        /// <summary>
        /// Handles and hit zones sit a few pixels from the lines they drag, so they follow WallTopY
        /// and FloorTopY.
        /// </summary>
        public double WallHandleTop => WallTopY - 4;
        public double WallZoneTop => WallTopY + 4;
        public double WallZoneHeight => Math.Max(2, WallHeightPx - 4);

        public double FloorHandleTop => FloorTopY - 5;
        public double FloorZoneHeight => FloorFinishHeight + 2;

        /// <summary>
        /// The label sits 13 px above the higher of the floor top and the level line, so a lowered
        /// floor does not push it into the slab.
        /// </summary>
        public double FloorLabelTop => Math.Min(FloorTopY, SchemeLevelY) - 13;

        /// <summary>
        /// A new collection is built on each read, a vertical dimension at x 42 from the room top
        /// down to the wall top.
        /// </summary>
        public PointCollection WallTopDimPoints => new PointCollection
        {
            new System.Windows.Point(42, SchemeRoomTopY), new System.Windows.Point(42, WallTopY)
        };

        /// <summary>
        /// The offset is shown rounded to whole millimetres in the current culture; text that
        /// cannot be read shows 0.
        /// </summary>
        public string WallTopOffsetLabel => "отступ сверху "
            + Number(_wallTopOffset, 0).ToString("0", CultureInfo.CurrentCulture) + " мм";

        public string FloorOffsetLabel => "пол " + SignedMm(_floorOffset) + " мм";

        public string WallHeightLabel
        {
            get
            {
                // Zero, a negative value or unreadable text all mean the height comes from the
                // room.
                double mm = Number(_wallHeight, 0);
                return mm <= 0 ? "по помещению" : mm.ToString("0", CultureInfo.CurrentCulture) + " мм";
            }
        }

        /// <summary>
        /// These getters are computed and have no fields of their own, so a name missing from this
        /// list would leave that part of the drawing stale after an offset edit.
        /// </summary>
        private void SchemeMoved()
        {
            string[] all = { nameof(WallTopY), nameof(WallHeightPx), nameof(FloorTopY),
                nameof(FloorFinishHeight), nameof(WallHandleTop), nameof(WallZoneTop),
                nameof(WallZoneHeight), nameof(FloorHandleTop), nameof(FloorZoneHeight),
                nameof(FloorLabelTop), nameof(WallTopDimPoints),
                nameof(WallTopOffsetLabel), nameof(FloorOffsetLabel) };
            foreach (string name in all) OnChanged(name);
            PlinthMoved();
        }

        /// <summary>
        /// The plinth sits on the slab top, which the floor offset and its own switch
        /// both move - so it reports apart from the rest of the scheme.
        /// </summary>
        private void PlinthMoved()
        {
            OnChanged(nameof(PlinthTopY));
            OnChanged(nameof(PlinthZoneTop));
            OnChanged(nameof(PlinthLabelTop));
        }

        /// <summary>
        /// Millimetres to screen pixels, clamped to the scheme's bounds.
        /// </summary>
        private static double SchemeOffsetPx(string mmText)
        {
            // For example, 600 mm is 30 px and clamps to 22; −100 mm is −5 px.
            double mm = Number(mmText, 0);
            return Math.Max(-SchemeMaxOffsetPx, Math.Min(SchemeMaxOffsetPx, mm / SchemeMmPerPx));
        }

        /// <summary>
        /// The current offset of the named handle, for the view to start a drag from.
        /// </summary>
        public double SchemeOffsetMm(string name)
        {
            // Any name other than FloorOffset reads the wall top offset.
            return Number(name == nameof(FloorOffset) ? _floorOffset : _wallTopOffset, 0);
        }

        /// <summary>
        /// Screen pixels in, millimetres stored: SchemeOffsetPx's reverse, rounded to
        /// 10 mm and clamped to its bounds. Downwards (+dy) lowers the floor handle.
        /// </summary>
        public void DragSchemeOffset(string name, double startMm, double dyPx)
        {
            bool floor = name == nameof(FloorOffset);
            // Screen y grows downward, so a drag down lowers the floor offset and increases the
            // wall top offset. For example, a floor dragged 3 px down from 0 gives −60 mm; a wall
            // dragged 2 px up from 100 gives 60 mm.
            double mm = startMm + (floor ? -dyPx : dyPx) * SchemeMmPerPx;
            // Math.Round rounds halves to even here: 15 mm becomes 20 and 25 mm also becomes 20.
            mm = Math.Round(mm / 10) * 10;
            // The floor may go from −440 to 440 mm, but a dragged wall top offset never goes below
            // 0; typed text is not bound this way.
            mm = Math.Min(SchemeMaxOffsetMm, Math.Max(floor ? -SchemeMaxOffsetMm : 0, mm));

            string text = mm.ToString("0", CultureInfo.CurrentCulture);
            if (floor) FloorOffset = text; else WallTopOffset = text;
        }

        /// <summary>A sign read at a glance: the level line is the zero, nominal 0 shows "0".</summary>
        private static string SignedMm(string mmText)
        {
            // For example, 50 shows as "+50", −30 as "-30" and 0 as "0".
            return Number(mmText, 0).ToString("+0;-0;0", CultureInfo.CurrentCulture);
        }


        public string StatusText
        {
            get => _statusText;
            private set => Set(ref _statusText, value);
        }

        public string ToastMessage
        {
            get => _toastMessage;
            private set => Set(ref _toastMessage, value);
        }

        public bool ToastVisible
        {
            get => _toastVisible;
            private set => Set(ref _toastVisible, value);
        }

        /// <summary>
        /// Only rows that are both checked and buildable count as checked. For example, five rows,
        /// three checked with one of them blocked, and two blocked in all give "2 из 5" plus
        /// "нельзя отделать: 2".
        /// </summary>
        public string CountText
        {
            get
            {
                int checkedCount = Rows.Count(r => r.IsChecked && r.CanBuild);
                int blocked = Rows.Count(r => !r.CanBuild);
                string text = "Отмечено: " + checkedCount + " из " + Rows.Count;
                if (blocked > 0) text += "  ·  нельзя отделать: " + blocked;
                return text;
            }
        }

        /// <summary>
        /// A coarse gate for the button; Build still refuses when no rule names any finish type.
        /// </summary>
        public bool CanBuild => Rows.Any(r => r.IsChecked && r.CanBuild)
                             && (MakeWalls || MakeFloor || MakeCeiling || MakeBase)
                             && Rules.Count > 0;

        // ----------------------- data -----------------------

        private void LoadTypes()
        {
            NameList.Add(WallTypes, FinishBuilder.WallTypeNames(_doc));
            NameList.Add(FloorTypes, FinishBuilder.FloorTypeNames(_doc));
            NameList.Add(CeilingTypes, FinishBuilder.CeilingTypeNames(_doc));
        }

        public void Reload(bool refresh = false)
        {
            if (_doc == null)
            {
                StatusText = "Нет открытой модели.";
                return;
            }

            // Untold gone notices are taken before ForgetRows clears the row notices; without
            // refresh they are dropped unsaid.
            string told = refresh ? ReturnNotes.RoomsGone(_told.TakeUntold()) : null;
            _told.ForgetRows();

            LoadTypes();

            // Only the level source has a chooser to sync; any other source settles a pending
            // level notice so it is not repeated later.
            LevelsSync levels = _source == RoomSource.Level ? SyncLevels() : new LevelsSync();
            if (_source != RoomSource.Level) _told.Settled(LevelNoun);

            // Reset before rows are described, because Describe reads _finish.ByRoom. Then the
            // reserve and reserved keys are cleared, because a full reload restores nothing.
            _finish.Reset(FinishMark.ByRoom(_doc));
            _reserve.Clear();
            _reserved.Clear();
            // Collect reads _levelId after SyncLevels, which may have moved it to another level.
            var rooms = RoomCollector.Collect(_uidoc, _source, _levelId);
            Rebuild(rooms, reserve: false);

            NameList.Add(KeyParameters, RoomCollector.KeyParameters(RowRooms()));

            string emptyWhy = Rows.Count == 0
                ? (_source == RoomSource.Selection
                    ? "Помещения не выделены. Нажмите «Выбрать в модели» и укажите их на плане"
                      + ", окно спрячется на время выбора. Или переключитесь на «все на уровне»."
                    : "Помещений не нашлось.")
                : null;

            // A level note takes precedence over the empty-table advice through ??; the gone
            // notice, if any, leads the line.
            StatusText = ReturnNotes.Line(told, LevelNote(levels) ?? emptyWhy) ?? string.Empty;

            ModelWatch.Reloaded(OwnerWindow);
        }

        /// <summary>
        /// One place that writes rooms into the rows.
        /// </summary>
        private MergeResult<RoomRow> Rebuild(List<Room> fresh, bool reserve)
        {
            // Rooms match rows by id number: NewRow builds unmatched ones, Refresh redescribes
            // matched ones, and the reserve takes part only when reserve is true. A null list
            // counts as empty.
            MergeResult<RoomRow> merged = RowSync.Merge(Rows, fresh ?? new List<Room>(), null,
                row => row.Key, room => ElementIds.Number(room.Id),
                NewRow, Refresh, reserve ? _reserve : null);

            Settle(merged, reserve);
            return merged;
        }

        /// <summary>
        /// Removed rows are unhooked so detached rows no longer trigger Requery, and their keys are
        /// remembered only when reserving. Created and restored rows are hooked and leave the
        /// reserved set. Rows end up sorted by element id number, not by name.
        /// </summary>
        private void Settle(MergeResult<RoomRow> merged, bool reserved)
        {
            foreach (RoomRow row in merged.Removed)
            {
                row.Toggled -= Requery;
                if (reserved) _reserved.Add(row.Key);
            }
            foreach (RoomRow row in merged.Created.Concat(merged.Restored))
            {
                row.Toggled += Requery;
                _reserved.Remove(row.Key);
            }
            Place(merged.Rows.OrderBy(row => row.Key).ToList());
        }

        private void Place(List<RoomRow> rows)
        {
            RowSync.Apply(Rows, rows);
            // Rows may have been redescribed, so the filter is evaluated again; with a blank
            // search every row passes and no refresh is needed.
            if (!string.IsNullOrWhiteSpace(_search)) RowsView.Refresh();
            Requery();
        }

        /// <summary>
        /// What the rows currently hold, for the places that describe all of them - the
        /// parameter list, the bulk fills.
        /// </summary>
        private List<Room> RowRooms()
        {
            // Rows without a Room are skipped.
            return Rows.Where(row => row.Room != null).Select(row => row.Room).ToList();
        }

        private RoomRow NewRow(Room room)
        {
            var row = new RoomRow();
            Refresh(row, room);
            return row;
        }

        /// <summary>
        /// The update callback for RowSync.Merge; it describes the row with the current key
        /// parameter and finish index.
        /// </summary>
        private void Refresh(RoomRow row, Room room)
        {
            row.Room = room;
            row.Update(Describe(room));
        }

        private RoomItem Describe(Room room)
        {
            return RoomCollector.Describe(_doc, room, _keyParameter, _finish.ByRoom);
        }

        /// <summary>
        /// Dead handles are dropped or replaced first, then every remaining row is described again,
        /// including the ones DropDeleted just refreshed.
        /// </summary>
        private void Redescribe()
        {
            DropDeleted();
            foreach (RoomRow row in Rows) Refresh(row, row.Room);
            if (!string.IsNullOrWhiteSpace(_search)) RowsView.Refresh();
            Requery();
        }

        private void RedescribeAndSay()
        {
            // A toast appears only if this pass added gone notices; TakeUntold then says all
            // untold ones, older ones included.
            int told = _told.Untold;

            Redescribe();

            if (_told.Untold > told)
                ShowToast(ReturnNotes.RoomsGone(_told.TakeUntold()));
        }

        /// <summary>
        /// Rows whose element was deleted while the panel was open.
        /// </summary>
        /// <remarks>
        /// A row is dropped only on a read that came back empty.
        /// </remarks>
        private int DropDeleted()
        {
            var gone = new List<RoomRow>();
            bool refreshed = false;

            foreach (RoomRow row in Rows)
            {
                // A row with a dead handle gets one more read by its stored id; the element found
                // there replaces the handle, and only a read that finds nothing marks the row
                // gone. A row with no Item counts as gone.
                if (Alive(row.Room)) continue;

                Room back = row.Item == null ? null : Fetch<Room>(row.Item.Id);
                if (back == null)
                {
                    gone.Add(row);
                    continue;
                }

                Refresh(row, back);
                refreshed = true;
            }

            if (gone.Count > 0)
            {
                // Each gone row is noted in _told, then parked in the reserve by Remove. The
                // return value lets Build tell whether anything was dropped.
                foreach (RoomRow row in gone) _told.Gone(row.Key, row.Display);
                Remove(gone);
            }
            else if (refreshed)
            {
                if (!string.IsNullOrWhiteSpace(_search)) RowsView.Refresh();
                Requery();
            }

            return gone.Count;
        }

        /// <summary>
        /// Drops rows whose element is no longer in the model, keeping them in reserve.
        /// </summary>
        private void Remove(List<RoomRow> gone)
        {
            var goneSet = new HashSet<RoomRow>(gone);
            foreach (RoomRow row in gone)
            {
                row.Toggled -= Requery;
                _reserve.Keep(row.Key, row);
                _reserved.Add(row.Key);
            }

            Place(Rows.Where(row => !goneSet.Contains(row)).ToList());
        }

        private static bool Alive(Element element)
        {
            // IsValidObject can throw for a stale handle, so any exception counts as not alive.
            try { return element != null && element.IsValidObject; }
            catch { return false; }
        }

        /// <summary>
        /// Rebuilds what the level chooser offers and keeps the choice on it.
        /// </summary>
        private LevelsSync SyncLevels()
        {
            // LevelsWithRooms fills levelDigits, which _scope keeps for judging later changes.
            var levelDigits = new Dictionary<long, long>();
            List<Level> found = RoomCollector.LevelsWithRooms(_doc, levelDigits);
            _scope.Remember(levelDigits);

            ElementId chosen = _levelId;
            long chosenKey = ElementIds.Number(chosen);

            bool addedChosen = false;

            // The chosen level and a previously lost one are pinned into the list if they still
            // exist, even with no rooms, so a chooser does not silently lose them. The list is
            // re-sorted by elevation only when something was pinned.
            ElementId keep = _levelChoice.HasLost ? ElementIds.From(_levelChoice.Lost) : null;

            foreach (ElementId id in new[] { chosen, keep })
            {
                if (id == null || id == ElementId.InvalidElementId) continue;
                if (found.Any(level => level.Id == id)) continue;

                Level pinned = Fetch<Level>(id);
                if (pinned == null) continue;

                found.Add(pinned);
                addedChosen = true;
            }

            if (addedChosen)
                found = found.OrderBy(level => level.Elevation).ToList();

            // The label is read before the merge, because the merge may remove the chosen option
            // and the Lost note needs its old name.
            string label = Levels.Where(o => o.Value == chosen).Select(o => o.Display).FirstOrDefault();

            // The flag makes the LevelId setter ignore write-backs from the chooser while Levels
            // is rebuilt; finally clears it even if the merge throws.
            _syncingLevels = true;
            try
            {
                var updates = RowSync.Merge(Levels, found,
                    o => ElementIds.Number(o.Value),
                    level => ElementIds.Number(level.Id),
                    level => new Option<ElementId>(level.Id, level.Name),
                    (o, level) => o.Display = level.Name);
                RowSync.Apply(Levels, updates);
            }
            finally { _syncingLevels = false; }

            // Next compares the earlier choice with the listed level keys. Kept or Returned
            // selects the retained option; otherwise the first listed level is used, or null when
            // Levels is empty.
            ChoiceStep step = _levelChoice.Next(
                chosenKey != 0, chosenKey, Levels.Select(o => ElementIds.Number(o.Value)),
                out long retained);
            Option<ElementId> kept = step == ChoiceStep.Kept || step == ChoiceStep.Returned
                ? Levels.FirstOrDefault(o => ElementIds.Number(o.Value) == retained)
                : null;
            _levelId = kept != null ? kept.Value : (Levels.Count > 0 ? Levels[0].Value : null);

            var levels = new LevelsSync();
            // Replaced records the old name for the Lost note, and Returned records the recovered
            // level's name for Back.
            if (step == ChoiceStep.Replaced) levels.Lost = label ?? string.Empty;
            else if (step == ChoiceStep.Returned && kept != null) levels.Back = kept.Display ?? string.Empty;
            OnChanged(nameof(LevelId));
            return levels;
        }

        /// <summary>
        /// The note SyncLevels asks for, or null when the level is ordinary.
        /// </summary>
        private string LevelNote(LevelsSync levels)
        {
            if (levels == null) return null;

            if (levels.Lost != null)
            {
                string name = Levels.Where(o => o.Value == _levelId).Select(o => o.Display).FirstOrDefault();
                string note = ReturnNotes.LevelLost(levels.Lost, name);
                _told.Replaced(LevelNoun, note);
                return note;
            }

            if (levels.Back == null) return null;

            _told.Settled(LevelNoun);
            return ReturnNotes.LevelBack(levels.Back);
        }

        private HashSet<string> FinishChanged(ModelChange change, HashSet<long> deleted)
        {
            // Gives _finish the deleted ids, new finish elements, and modified finish elements it
            // does not hold yet, with FinishOwnerOf resolving each owner. MergeRooms matches the
            // returned strings against RoomUid to redescribe affected rows.
            return _finish.Apply(deleted, Marked(change.Added), UnheldMarked(change), FinishOwnerOf);
        }

        /// <summary>
        /// Whose finish an element is, or null.
        /// </summary>
        private string FinishOwnerOf(ElementId id)
        {
            // Null when the element is gone or FinishMark.RoomOf finds no owner.
            Element element = Fetch<Element>(id);
            return element == null ? null : FinishMark.RoomOf(element);
        }

        /// <summary>
        /// The modified finish elements the marker index does not hold yet.
        /// </summary>
        private List<ElementId> UnheldMarked(ModelChange change)
        {
            // Modified elements that pass the finish marker filter but are missing from the index,
            // so the index also learns of them.
            return Marked(change.Modified)
                .Where(id => !_finish.Holds(ElementIds.Number(id))).ToList();
        }

        /// <summary>
        /// The finish elements among a list of elements.
        /// </summary>
        private List<ElementId> Marked(IReadOnlyList<ElementId> ids)
        {
            var marked = new List<ElementId>();
            // A null or empty list gives an empty result without building the filter; a
            // PassesFilter call that throws counts as not marked.
            if (ids == null || ids.Count == 0) return marked;

            ElementFilter filter = FinishMark.Marked();
            foreach (ElementId id in ids)
            {
                bool hit;
                try { hit = filter.PassesFilter(_doc, id); }
                catch { hit = false; }
                if (hit) marked.Add(id);
            }
            return marked;
        }

        // ----------------------- event watch -----------------------

        public WatchMode WatchMode => WatchMode.Immediately;

        /// <summary>
        /// Build does its own Reset and Redescribe after the edit it makes.
        /// </summary>
        public bool WatchOwnEdits => false;

        public bool Matters(ModelChange change)
        {
            // A null or whole change always matters; otherwise the same Inspect that ModelChanged
            // runs decides, so the two agree.
            if (change == null || change.Whole) return true;

            return Inspect(change, DeletedNumbers(change)).Any;
        }

        /// <summary>
        /// Gathers the facts RoomScope needs: changed rooms with their existence and level, owners
        /// of new or unheld finish, changed levels, new type names or room parameters, and a
        /// callback that tests whether a room exists. It fetches elements, and ModelChanged runs it
        /// again.
        /// </summary>
        private RoomHit Inspect(ModelChange change, HashSet<long> deleted)
        {
            RoomScope scope = _scope;

            var view = View();

            var edit = new RoomEdit
            {
                Deleted = deleted,
                Rooms = change.ChangedOf(BuiltInCategory.OST_Rooms).Select(Edited).ToList(),
                FinishRooms = Marked(change.Added).Concat(UnheldMarked(change))
                              .Select(FinishOwnerOf).Where(owner => owner != null).ToList(),
                FinishOwner = _finish.OwnerOf,
                Levels = change.ChangedOf(typeof(Level)).Select(ElementIds.Number).ToList(),
                NewTypeName = NewTypeName(change),
                NewParameter = NewRoomParameter(change),
                RoomAlive = number => Fetch<Room>(ElementIds.From(number)) != null
            };

            return scope.Inspect(view, edit);
        }

        /// <summary>
        /// A snapshot of what the panel shows. Null uids and level keys of 0 or less are left out,
        /// uids compare ordinally, and Lost is 0 when no level was lost.
        /// </summary>
        private RoomView View()
        {
            return new RoomView
            {
                Source = _source,
                Rows = RowKeys(),
                RowRooms = new HashSet<string>(
                    Rows.Select(row => row.RoomUid).Where(uid => uid != null), StringComparer.Ordinal),
                RowLevels = new HashSet<long>(Rows.Select(row => row.LevelKey).Where(level => level > 0)),
                Reserved = _reserved,
                Listed = new HashSet<long>(Levels.Select(o => ElementIds.Number(o.Value))),
                Chosen = ElementIds.Number(_levelId),
                Lost = _levelChoice.HasLost ? _levelChoice.Lost : 0
            };
        }

        /// <summary>
        /// The room's number, whether it is still there, and its level.
        /// </summary>
        private EditedRoom Edited(ElementId id)
        {
            // A missing room, or a level read that throws, gives level 0.
            Room room = Fetch<Room>(id);
            long level = 0;
            if (room != null)
            {
                try { level = ElementIds.Number(room.LevelId); } catch { level = 0; }
            }
            return new EditedRoom(ElementIds.Number(id), room != null, level);
        }

        /// <summary>
        /// True when a changed wall, floor or ceiling type has a name missing from its list, for
        /// example a new type or a rename. A type whose name or kind read throws is skipped.
        /// Ceilings are told apart by category, since they are neither WallType nor FloorType.
        /// </summary>
        private bool NewTypeName(ModelChange change)
        {
            List<ElementId> types = change.ChangedOf(FinishTypes());
            if (types.Count == 0) return false;

            var ceilings = new ElementCategoryFilter(BuiltInCategory.OST_Ceilings);

            foreach (ElementId id in types)
            {
                ElementType type = Fetch<ElementType>(id);
                if (type == null) continue;

                string name;
                ObservableCollection<string> kind;
                try
                {
                    name = type.Name;
                    kind = type is WallType ? WallTypes
                         : type is FloorType ? FloorTypes
                         : ceilings.PassesFilter(type) ? CeilingTypes : null;
                }
                catch { continue; }

                if (kind != null && !string.IsNullOrEmpty(name) && !kind.Contains(name)) return true;
            }
            return false;
        }

        /// <summary>
        /// A parameter bound to rooms that was created since Reload.
        /// </summary>
        private bool NewRoomParameter(ModelChange change)
        {
            // Global parameters and names already in KeyParameters are skipped; the parameter
            // counts only if the document's bindings include the Rooms category. Any exception
            // skips that element.
            foreach (ElementId id in change.ChangedOf(typeof(ParameterElement)))
            {
                ParameterElement element = Fetch<ParameterElement>(id);
                if (element == null || element is GlobalParameter) continue;

                string name;
                Category rooms;
                try
                {
                    InternalDefinition definition = element.GetDefinition();
                    name = definition?.Name;
                    if (string.IsNullOrEmpty(name) || KeyParameters.Contains(name)) continue;

                    // Bound to Rooms.
                    var binding = _doc.ParameterBindings[definition] as ElementBinding;
                    rooms = Category.GetCategory(_doc, BuiltInCategory.OST_Rooms);
                    if (binding != null && binding.Categories != null && rooms != null
                        && binding.Categories.Contains(rooms))
                        return true;
                }
                catch { }
            }
            return false;
        }

        private static HashSet<long> DeletedNumbers(ModelChange change)
        {
            var deleted = new HashSet<long>();
            // Empty for a null or whole change, or one with no deletions.
            if (change == null || change.Whole || !change.HasDeleted) return deleted;

            foreach (ElementId id in change.Deleted) deleted.Add(ElementIds.Number(id));
            return deleted;
        }

        private HashSet<long> RowKeys()
        {
            return new HashSet<long>(Rows.Select(row => row.Key));
        }

        /// <summary>
        /// Order matters: the finish index is patched before rooms are merged, because merging
        /// describes rows from it. Levels resync only when a level changed under the level source.
        /// </summary>
        public void ModelChanged(ModelChange change)
        {
            if (_doc == null || change == null) return;

            if (change.Whole)
            {
                WholeChanged();
                return;
            }

            HashSet<long> deleted = DeletedNumbers(change);
            RoomHit hit = Inspect(change, deleted);
            if (!hit.Any) return;

            HashSet<string> finished = FinishChanged(change, deleted);

            List<ElementId> roomIds = change.ChangedOf(BuiltInCategory.OST_Rooms);

            LevelsSync levels = hit.Levels && _source == RoomSource.Level
                ? SyncLevels() : new LevelsSync();

            List<RoomRow> gone;
            List<RoomRow> restored;
            int restoredCount;
            bool added;

            // A moved level choice means the row set itself changes, so everything is collected
            // again with the reserve. Rows that left with the old level are not reported as gone,
            // and restorations count only when the choice came back.
            if (levels.Moved)
            {
                _finish.Reset(FinishMark.ByRoom(_doc));
                MergeResult<RoomRow> all = Rebuild(RoomCollector.Collect(_uidoc, _source, _levelId), true);
                gone = new List<RoomRow>();
                restored = all.Restored;
                restoredCount = levels.Back != null ? all.Restored.Count : 0;
                added = true;
            }
            else
            {
                added = MergeRooms(roomIds, deleted, finished, hit.RowLevels,
                    out gone, out restored);
                restoredCount = restored.Count;
            }

            if (hit.Types) LoadTypes();

            // The parameter list is gathered again only when rows were added or a room parameter
            // appeared.
            if (added || hit.Parameters)
                NameList.Add(KeyParameters, RoomCollector.KeyParameters(RowRooms()));

            Tell(gone, restoredCount, levels, restored);
        }

        /// <summary>
        /// The room pass of a live change.
        /// </summary>
        private bool MergeRooms(List<ElementId> roomIds, HashSet<long> deleted,
            HashSet<string> finished, ISet<long> levels,
            out List<RoomRow> gone, out List<RoomRow> restored)
        {
            HashSet<long> have = RowKeys();

            // walked starts with held rows that were deleted. A changed room joins it if it is
            // missing, already held or belongs to this panel; unheld rooms that do not belong are
            // ignored. Rebuild passes null in this position.
            var walked = new HashSet<long>(deleted.Where(have.Contains));
            var rooms = new List<Room>();

            foreach (ElementId id in roomIds)
            {
                long number = ElementIds.Number(id);
                Room room = Fetch<Room>(id);

                if (room == null) { walked.Add(number); continue; }

                if (!have.Contains(number) && !Belongs(room, number)) continue;

                walked.Add(number);
                rooms.Add(room);
            }

            MergeResult<RoomRow> settled = RowSync.Merge(Rows, rooms, walked,
                row => row.Key, room => ElementIds.Number(room.Id),
                NewRow, Refresh, _reserve);

            var edited = new HashSet<RoomRow>(settled.Updated.Concat(settled.Created).Concat(settled.Restored));

            bool folded = false;
            // Rows that Merge did not touch and whose room is alive are redescribed when their
            // finish changed or their level was edited. Merge already described the edited ones,
            // so they are skipped.
            if (finished.Count > 0 || (levels != null && levels.Count > 0))
            {
                foreach (RoomRow row in settled.Rows)
                {
                    if (edited.Contains(row) || !Alive(row.Room)) continue;

                    string uid = row.RoomUid;
                    if ((uid != null && finished.Contains(uid))
                        || (levels != null && levels.Contains(row.LevelKey)))
                    {
                        Refresh(row, row.Room);
                        folded = true;
                    }
                }
            }

            gone = settled.Removed;
            restored = settled.Restored;

            bool added = settled.Created.Count > 0 || settled.Restored.Count > 0;
            // Removals or additions go through Settle to re-sort and reserve; updates alone only
            // refresh the filter and requery.
            if (gone.Count > 0 | added) Settle(settled, true);
            else if (settled.Updated.Count > 0 | folded)
            {
                if (!string.IsNullOrWhiteSpace(_search)) RowsView.Refresh();
                Requery();
            }

            return added;
        }

        /// <summary>
        /// Loads everything again without dropping the panel's state, since a whole change says
        /// nothing about which elements changed.
        /// </summary>
        private void WholeChanged()
        {
            LoadTypes();

            LevelsSync levels = _source == RoomSource.Level ? SyncLevels() : new LevelsSync();

            _finish.Reset(FinishMark.ByRoom(_doc));

            List<Room> fresh;
            // Under the selection source the selection is not read again; the held rooms and the
            // reserved keys are fetched once more, so rooms that reappear come back. Other sources
            // collect afresh.
            if (_source == RoomSource.Selection)
            {
                fresh = new List<Room>();
                foreach (RoomRow row in Rows)
                {
                    Room room = Fetch<Room>(row.Item.Id);
                    if (room != null) fresh.Add(room);
                }
                foreach (long key in _reserved.ToList())
                {
                    Room room = Fetch<Room>(ElementIds.From(key));
                    if (room != null) fresh.Add(room);
                }
            }
            else
            {
                fresh = RoomCollector.Collect(_uidoc, _source, _levelId);
            }

            bool moved = levels.Moved;
            MergeResult<RoomRow> settled = Rebuild(fresh, reserve: true);

            NameList.Add(KeyParameters, RoomCollector.KeyParameters(RowRooms()));

            ModelWatch.Reloaded(OwnerWindow);

            // When the level moved, removals are not called gone, and restorations count only if
            // the choice returned.
            Tell(moved ? new List<RoomRow>() : settled.Removed,
                 moved && levels.Back == null ? 0 : settled.Restored.Count, levels, settled.Restored);
        }

        /// <summary>
        /// Whether a room the rows do not hold still belongs under them, asked of the model.
        /// </summary>
        private bool Belongs(Room room, long key)
        {
            // A level read that throws counts as level 0; RoomScope.Belongs then rules with the
            // source, chosen level and reserved keys.
            long level;
            try { level = ElementIds.Number(room.LevelId); }
            catch { level = 0; }

            return RoomScope.Belongs(_source, key, level,
                ElementIds.Number(_levelId), _reserved);
        }

        /// <summary>
        /// Element types of the finish categories: walls, floors and ceilings.
        /// </summary>
        private static ElementFilter FinishTypes()
        {
            // Only types, not instances, in the three finish categories.
            return new LogicalAndFilter(
                new ElementIsElementTypeFilter(),
                new ElementMulticategoryFilter(new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_Walls,
                    BuiltInCategory.OST_Floors,
                    BuiltInCategory.OST_Ceilings
                }));
        }

        /// <summary>
        /// The one line for a settled pass.
        /// </summary>
        private void Tell(List<RoomRow> gone, int restored, LevelsSync levels,
                          IEnumerable<RoomRow> back)
        {
            // Gone rows are recorded in _told and also named directly in this line. LevelNote may
            // change _told too.
            foreach (RoomRow row in gone)
                _told.Gone(row.Key, row.Display);

            _told.Back(back.Select(row => new KeyValuePair<long, string>(row.Key, row.Display)));

            string[] parts = { LevelNote(levels),
                               ReturnNotes.RoomsGone(gone.Select(row => row.Display).ToList()),
                               ReturnNotes.RoomsBack(restored) };
            // Null parts are dropped; the status joins every part, while the toast shows only the
            // first one.
            var said = parts.Where(part => part != null).ToList();
            if (said.Count == 0) return;

            StatusText = ReturnNotes.Line(said.ToArray());
            ShowToast(said[0]);
        }

        /// <summary>
        /// Puts untold gone notices in front of text; null when neither has anything to say, which
        /// Build checks.
        /// </summary>
        private string Lead(string text)
        {
            return ReturnNotes.Line(ReturnNotes.RoomsGone(_told.TakeUntold()), _told.Tell(text));
        }

        /// <summary>
        /// CountText and CanBuild move with the checks; CommandManager is where the WPF
        /// buttons pick up the change.
        /// </summary>
        private void Requery()
        {
            // Each of these is computed from the rows, so a check toggle has to announce them.
            OnChanged(nameof(CountText));
            OnChanged(nameof(EmptyText));
            OnChanged(nameof(CanBuild));
            CommandManager.InvalidateRequerySuggested();
        }

        // ----------------------- actions -----------------------

        private void SetAll(bool value)
        {
            // Works through the filtered view, so rows hidden by the search keep their check, and
            // rows that cannot be built stay as they are.
            foreach (var item in RowsView.Cast<RoomRow>())
                if (item.CanBuild) item.IsChecked = value;
            Requery();
        }

        private void AddSelection()
        {
            // The picker adds rooms to the current selection. An error shows a dialog, an
            // unchanged pick does nothing, and a change triggers a full Reload, which also empties
            // the reserve.
            if (OwnerWindow == null || _uidoc == null) return;

            ModelPicker.PickResult result = ModelPicker.Pick(OwnerWindow, _uidoc,
                "Выберите помещения, они добавятся к уже выбранным. Esc завершает выбор.",
                new ModelPicker.CategoryFilter(BuiltInCategory.OST_Rooms));

            if (!string.IsNullOrEmpty(result.Error))
            {
                TelretiaDialog.Message(OwnerWindow,
                    "Не удалось начать выбор." + Environment.NewLine + Environment.NewLine + result.Error,
                    DialogTitle);
                return;
            }
            if (!result.Changed) return;

            Reload();
            ShowToast(result.Summary);
        }

        private void ShowRoom(RoomRow row)
        {
            if (row == null || row.Room == null || _uidoc == null) return;
            // A dead handle may be replaced by DropDeleted. If the row was dropped or is still
            // dead, its gone notice is shown instead of selecting anything.
            if (!Alive(row.Room))
            {
                DropDeleted();
                if (!Rows.Contains(row) || !Alive(row.Room))
                {
                    string restored = ReturnNotes.RoomsGone(_told.TakeUntold());
                    if (restored != null) ShowToast(restored);
                    return;
                }
            }

            try
            {
                var ids = new List<ElementId> { row.Room.Id };
                _uidoc.Selection.SetElementIds(ids);
                _uidoc.ShowElements(ids);
            }
            catch { /* the room can be gone between the draw and the click */ }
        }

        private RuleRow NewRuleRow(FinishRule rule)
        {
            // Gives each row the type collections themselves, so later LoadTypes calls reach every
            // rule.
            return new RuleRow(rule, WallTypes, FloorTypes, CeilingTypes);
        }

        private void AddRule()
        {
            // The default rule's types and base height are copied, when one exists, so a new rule
            // starts from them.
            var rule = new FinishRule { Key = "новое правило" };
            var defaults = Rules.FirstOrDefault(r => r.IsDefault);
            if (defaults != null)
            {
                rule.WallType = defaults.Rule.WallType;
                rule.FloorType = defaults.Rule.FloorType;
                rule.CeilingType = defaults.Rule.CeilingType;
                rule.BaseType = defaults.Rule.BaseType;
                rule.BaseHeightMm = defaults.Rule.BaseHeightMm;
            }

            Rules.Add(NewRuleRow(rule));
            Requery();
        }

        private void RemoveRule(RuleRow row)
        {
            if (row == null || row.IsDefault) return;
            Rules.Remove(row);
            Requery();
        }

        /// <summary>
        /// Adds a rule for every distinct значение found among the rows, without
        /// replacing the ones already there.
        /// </summary>
        private void FillRules()
        {
            // Values come only from rooms still in the model. A value already used by a
            // non-default rule, compared case-insensitively, adds nothing; new rules copy the
            // default rule's types.
            DropDeleted();

            var found = RoomCollector.KeyValues(RowRooms(), _keyParameter);

            int added = 0;
            foreach (string value in found)
            {
                bool exists = Rules.Any(r => !r.IsDefault
                    && string.Equals(r.Rule.Key, value, StringComparison.CurrentCultureIgnoreCase));
                if (exists) continue;

                var defaults = Rules.FirstOrDefault(r => r.IsDefault);
                Rules.Add(NewRuleRow(new FinishRule
                {
                    Key = value,
                    WallType = defaults != null ? defaults.Rule.WallType : string.Empty,
                    FloorType = defaults != null ? defaults.Rule.FloorType : string.Empty,
                    CeilingType = defaults != null ? defaults.Rule.CeilingType : string.Empty,
                    BaseType = defaults != null ? defaults.Rule.BaseType : string.Empty
                }));
                added++;
            }

            ShowToast(ReturnNotes.Line(ReturnNotes.RoomsGone(_told.TakeUntold()),
                added > 0 ? "Добавлено правил: " + added
                          : "Новых значений не нашлось"));
            Requery();
        }

        private FinishSettings Settings()
        {
            // A snapshot passed to FinishBuilder. Text fields are parsed with Number, so
            // unreadable ones become 0; Rules holds the RuleRow.Rule objects themselves.
            var settings = new FinishSettings
            {
                Source = _source,
                KeyParameter = _keyParameter,
                MakeWalls = _makeWalls,
                MakeFloor = _makeFloor,
                MakeCeiling = _makeCeiling,
                MakeBase = _makeBase,
                WriteRoomParams = _writeRoomParams,
                Existing = _existingPolicy,
                WallHeightMm = Number(_wallHeight, 0),
                WallTopOffsetMm = Number(_wallTopOffset, 0),
                FloorOffsetMm = Number(_floorOffset, 0),
                Rules = Rules.Select(r => r.Rule).ToList()
            };

            return settings;
        }

        private void Build()
        {
            // The index is reset before building so FinishBuilder sees the existing finish under
            // the Existing policy, and reset again afterwards because the build added elements.
            int gone = DropDeleted();

            _finish.Reset(FinishMark.ByRoom(_doc));

            List<Room> rooms = Rows.Where(r => r.IsChecked && r.CanBuild).Select(r => r.Room).ToList();
            // With nothing left to build, the status mentions dropped rooms only if DropDeleted
            // removed any; otherwise it shows just untold notices, if there are any.
            if (rooms.Count == 0)
            {
                string lead = Lead(gone > 0 ? "Отмеченных помещений в модели больше нет." : null);
                if (lead != null) StatusText = lead;
                return;
            }

            FinishSettings settings = Settings();

            // All is also true for an empty rule list, so that counts as nothing to build.
            bool nothingToBuild = settings.Rules.All(r =>
                string.IsNullOrWhiteSpace(r.WallType) && string.IsNullOrWhiteSpace(r.FloorType)
                && string.IsNullOrWhiteSpace(r.CeilingType) && string.IsNullOrWhiteSpace(r.BaseType));
            if (nothingToBuild)
            {
                TelretiaDialog.Message(OwnerWindow,
                    "В правилах не выбран ни один тип отделки, создавать нечего.", DialogTitle);
                return;
            }

            FinishResult result = FinishBuilder.Build(_doc, rooms, settings, _finish.ByRoom);

            _finish.Reset(FinishMark.ByRoom(_doc));
            Redescribe();

            StatusText = Lead(result.Summary);

            if (result.Failures.Count == 0)
            {
                ShowToast(StatusText);
                return;
            }

            // Only the first ten failures are listed. For example, 14 failures give ten lines plus
            // "… и ещё 4".
            string lines = StatusText + Environment.NewLine + Environment.NewLine
                         + "Не получилось: " + result.Failures.Count + Environment.NewLine
                         + string.Join(Environment.NewLine, result.Failures.Take(10));
            if (result.Failures.Count > 10)
                lines += Environment.NewLine + "… и ещё " + (result.Failures.Count - 10);

            TelretiaDialog.Message(OwnerWindow, lines, DialogTitle);
        }

        private void SaveReport()
        {
            // Rooms deleted from the model are dropped first. Both the empty path and the saved
            // path consume untold gone notices; cancelling the file dialog leaves them untold.
            DropDeleted();

            List<FinishReportRow> report = FinishReport.Build(_doc, RowRooms(), _keyParameter);

            if (report.Count == 0)
            {
                string lead = Lead(null);
                TelretiaDialog.Message(OwnerWindow,
                    (lead != null ? lead + Environment.NewLine : string.Empty)
                    + "Размещённых помещений не нашлось, ведомость пуста.",
                    DialogTitle);
                return;
            }

            string path;
            using (var dialog = new System.Windows.Forms.SaveFileDialog())
            {
                dialog.Filter = "Книга Excel (*.xlsx)|*.xlsx";
                dialog.FileName = "Ведомость отделки.xlsx";
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                path = dialog.FileName;
            }

            try
            {
                // Any exception from saving is explained in a dialog through RevitErrors.Explain
                // instead of propagating.
                FinishReport.Save(report, path);
                ShowToast(Lead("Ведомость сохранена: строк " + report.Count));
            }
            catch (Exception ex)
            {
                TelretiaDialog.Message(OwnerWindow,
                    "Не удалось сохранить ведомость." + Environment.NewLine + Environment.NewLine
                    + RevitErrors.Explain(ex), DialogTitle);
            }
        }

        // --------------------- presets ---------------------

        private string Capture()
        {
            // Booleans are written through ToString as "True" or "False", which Apply compares
            // with bool.TrueString. Measurements are stored as the raw typed text, and base height
            // in invariant culture, for example "rule=A|Wall1|Floor1|||80".
            var lines = new List<string>
            {
                "key=" + _keyParameter,
                "walls=" + _makeWalls, "floor=" + _makeFloor,
                "ceiling=" + _makeCeiling, "base=" + _makeBase,
                "roomparams=" + _writeRoomParams, "existing=" + _existingPolicy,
                "wallheight=" + _wallHeight, "walltop=" + _wallTopOffset,
                "flooroffset=" + _floorOffset
            };

            foreach (RuleRow row in Rules)
                lines.Add("rule=" + string.Join("|",
                    row.Rule.Key ?? string.Empty, row.Rule.WallType ?? string.Empty,
                    row.Rule.FloorType ?? string.Empty, row.Rule.CeilingType ?? string.Empty,
                    row.Rule.BaseType ?? string.Empty,
                    row.Rule.BaseHeightMm.ToString("0", CultureInfo.InvariantCulture)));

            return string.Join('\n'.ToString(), lines);
        }

        private void Apply(string body)
        {
            var rules = new List<FinishRule>();

            // Each line is split at its first '='; lines with no '=' or an empty key are skipped,
            // and unknown keys are ignored. Values go through the public setters, so redescribing,
            // scheme updates and the ceiling gate all apply.
            foreach (string line in (body ?? string.Empty).Split('\n'))
            {
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;

                string k = line.Substring(0, eq), v = line.Substring(eq + 1);
                switch (k)
                {
                    case "key": KeyParameter = v; break;
                    case "walls": MakeWalls = v == bool.TrueString; break;
                    case "floor": MakeFloor = v == bool.TrueString; break;
                    case "ceiling": MakeCeiling = v == bool.TrueString; break;
                    case "base": MakeBase = v == bool.TrueString; break;
                    case "roomparams": WriteRoomParams = v == bool.TrueString; break;
                    case "wallheight": WallHeight = v; break;
                    case "walltop": WallTopOffset = v; break;
                    case "flooroffset": FloorOffset = v; break;
                    case "existing":
                        if (Enum.TryParse(v, out ExistingPolicy policy)) Existing = policy;
                        break;
                    case "rule":
                        // Key|Wall|Floor|Ceiling|Base|BaseHeightMm; a missing trailing
                        // field (an older capture) keeps the default instead of dropping
                        // the row.
                        string[] part = v.Split('|');
                        // Lines with fewer than five fields are dropped. A missing or unreadable
                        // sixth field sets the base height to 80 mm.
                        if (part.Length >= 5)
                        {
                            rules.Add(new FinishRule
                            {
                                Key = part[0],
                                WallType = part[1],
                                FloorType = part[2],
                                CeilingType = part[3],
                                BaseType = part[4],
                                BaseHeightMm = part.Length > 5
                                    && double.TryParse(part[5], NumberStyles.Float,
                                        CultureInfo.InvariantCulture, out double h) ? h : 80
                            });
                        }
                        break;
                }
            }

            // Without any rule line the current rules stay as they are; otherwise they are
            // replaced as a whole.
            if (rules.Count == 0) return;

            Rules.Clear();
            foreach (FinishRule rule in rules) Rules.Add(NewRuleRow(rule));

            // The default rule always heads the list.
            if (!Rules.Any(r => r.IsDefault))
                Rules.Insert(0, NewRuleRow(new FinishRule()));

            Requery();
        }

        // ----------------------- notices -----------------------

        private static double Number(string text, double fallback)
        {
            // Trimmed and parsed in the current culture, with thousands separators not allowed.
            // For example, "12,5" reads as 12.5 under a comma-decimal culture, while "12.5" there
            // falls back.
            return double.TryParse((text ?? string.Empty).Trim(), NumberStyles.Float,
                CultureInfo.CurrentCulture, out double value) ? value : fallback;
        }

        private void ShowToast(string message)
        {
            ToastMessage = message;
            ToastVisible = true;
            // Stopping before starting restarts the 2.5 s count, so a newer toast gets its full
            // time.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        /// <summary>The element of that id in the window's document; null when it is gone or of another kind.</summary>
        private T Fetch<T>(ElementId id) where T : Element
        {
            // Null for a missing document or id, a document that is no longer valid, an element of
            // another type, or any exception from GetElement.
            if (_doc == null || id == null || !_doc.IsValidObject) return null;
            try { return _doc.GetElement(id) as T; }
            catch { return null; }
        }

        // ----------------------- INotifyPropertyChanged -----------------------

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// What one level sync is left with: which notes SyncLevels asks for.
        /// </summary>
        private sealed class LevelsSync
        {
            /// <summary>
            /// What the list was on, where a change removed it; shown verbatim in the note.
            /// </summary>
            public string Lost { get; set; }

            /// <summary>
            /// The level the choice came back to.
            /// </summary>
            public string Back { get; set; }

            /// <summary>
            /// True when either note was set, which ModelChanged and WholeChanged take to mean the
            /// chosen level changed and the rows must be collected again.
            /// </summary>
            public bool Moved => Lost != null || Back != null;
        }

        private void OnChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Returns false for an equal value, so setters run their side effects only on real
        /// changes; the property name comes from the caller.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnChanged(name);
            return true;
        }
    }
}
