/*
 * Backs the room-finish window. It keeps a filterable list of room rows gathered by selection, by
 * level or from the whole model, a rule table, build options and the geometry of a small section
 * sketch, and keeps them in step with the Revit model. RefreshAll rebuilds everything from the
 * document. ModelChanged receives incremental change sets, asks ScopeOf whether they touch
 * anything shown, and rescans only the affected rooms. Rows whose rooms vanish are parked in a
 * reserve so they can be restored if the room returns, and losses and recoveries are logged in
 * _told and surfaced through StatusText or a toast.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using a;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using B;
using Resources;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;

namespace RoomFinishes
{
    public partial class RoomFinishViewModel : INotifyPropertyChanged, IWatchesModel, IModelChangeSink
    {
        private const string DialogTitle = "AlraDex: Отделка помещений";

        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        private readonly DispatcherTimer _toastTimer;
        private TargetKind _source;
        private bool _syncingLevels;
        private ElementId _levelId;
        private bool _makeCeiling;
        private bool _makeBase;
        private ConflictPolicy _existingPolicy;
        /// <summary>
        /// The sketch's y coordinates are in pixels. One pixel stands for 20 mm, so the 22 px shift
        /// limit equals the 440 mm offset limit.
        /// </summary>
        private const double SchemeRoomTopY = 30d;
        private const double SchemeLevelY = 126d;
        private const double SchemeSlabTopY = 132d;
        private const double SchemeSlabBottomY = 20d;
        private const double SchemeMmPerPx = 20d;
        private const double SchemeMaxOffsetPx = 22d;
        private const double SchemeMaxOffsetMm = 440d;
        private string _toastMessage;
        private bool _toastVisible;

        /// <summary>
        /// Maps rooms to the finish elements that belong to them. It is reloaded from the document
        /// before each build and on refreshes.
        /// </summary>
        private readonly RoomIndex<ElementId> _finish = new RoomIndex<ElementId>(ElementIdConverter.ToKey);
        /// <summary>
        /// Holds rows removed from the list, keyed by room key, so that reconciliation can restore
        /// the same row object if its room comes back.
        /// </summary>
        private readonly ReservedRowMap<long, RoomEntry> _reserve = new ReservedRowMap<long, RoomEntry>();
        /// <summary>
        /// Keys of rows currently parked as removed. Scope checks and the selection rescan use them
        /// to recognise rooms that were once shown.
        /// </summary>
        private readonly HashSet<long> _reserved = new HashSet<long>();
        private readonly ScopeBuilder _scope = new ScopeBuilder();
        private readonly SelectionTracker<long> _levelChoice = new SelectionTracker<long>();
        /// <summary>
        /// Records lost and recovered rooms and level notices. TakeUntold hands over what has not
        /// been reported yet.
        /// </summary>
        private readonly UntoldLog<long> _told = Labels.CreateJoinedCache();

        public ObservableCollection<string> WallTypes { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> FloorTypes { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> CeilingTypes { get; } = new ObservableCollection<string>();
        private string _keyParameter = string.Empty;

        private readonly RowRedescriber _redescribe = new RowRedescriber();

        private string _search = string.Empty;
        private bool _makeWalls = true;
        private bool _makeFloor = true;
        private bool _writeRoomParams = true;
        private string _wallHeight = StringTable.GetString67();
        private string _wallTopOffset = StringTable.GetString67();
        private string _floorOffset = StringTable.GetString67();
        private string _statusText = string.Empty;
        /// <summary>
        /// Caches, per room key, whether the room has boundary loops, so geometry is read once
        /// until a row is re-described without keepContour.
        /// </summary>
        private readonly Dictionary<long, bool> _contour = new Dictionary<long, bool>();

        public RoomFinishViewModel(UIDocument uidoc)
        {
            _uidoc = uidoc;
            // A null UIDocument leaves _doc null, and RefreshAll then only sets a status message.
            _doc = uidoc != null ? uidoc.Document : null;
            Rows = new ObservableCollection<RoomEntry>();
            RowsView = CollectionViewSource.GetDefaultView(Rows);
            RowsView.Filter = Filter;
            Rules = new ObservableCollection<RuleRow>();
            Levels = new ObservableCollection<ChoiceItem<ElementId>>();
            KeyParameters = new ObservableCollection<string>();
            SourceOptions = new List<ChoiceItem<TargetKind>>
            {
                new ChoiceItem<TargetKind>(TargetKind.Selection, StringTable.GetString124()),
                new ChoiceItem<TargetKind>(TargetKind.Level, StringTable.GetString125()),
                new ChoiceItem<TargetKind>(TargetKind.Model, StringTable.GetString126()),
            };
            ExistingOptions = new List<ChoiceItem<ConflictPolicy>>
            {
                new ChoiceItem<ConflictPolicy>(ConflictPolicy.Replace, StringTable.GetString127()),
                new ChoiceItem<ConflictPolicy>(ConflictPolicy.Skip, StringTable.GetString128()),
            };
            ReloadCommand = new RelayCommand(DoAll, null);
            AddSelectionCommand = new RelayCommand(Pick, CouldPick);
            FillRulesCommand = new RelayCommand(DoFill, CouldFill);
            BuildCommand = new RelayCommand(DoBuild, CouldBuild);
            ReportCommand = new RelayCommand(DoReport, CouldReport);
            ShowRoomCommand = new RelayCommand(DoFocus, null);
            CheckAllCommand = new UiCommand(CheckAll, (Predicate<object>)null);
            AddRuleCommand = new UiCommand(AddRule, (Predicate<object>)null);
            RemoveRuleCommand = new UiCommand(RemoveRule, parameter => parameter is RuleRow && !((RuleRow)parameter).IsDefault);
            // Presets are written with ReadTune and applied with LoadTune.
            Presets = new PresetStore(StringTable.GetString129(), ReadTune, LoadTune);
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            _toastTimer.Tick += HideToast;
            RefreshAll(false);
            // Adds an empty rule when none exists, so the rule table is never empty when the
            // window opens.
            if (Rules.Count == 0)
                Rules.Add(NewRule(new RuleDto()));
        }

        #region Свойства привязки

        public Window OwnerWindow { get; set; }
        public ObservableCollection<RoomEntry> Rows { get; }
        public ICollectionView RowsView { get; }
        public ObservableCollection<RuleRow> Rules { get; }
        public ObservableCollection<ChoiceItem<ElementId>> Levels { get; }
        public ObservableCollection<string> KeyParameters { get; }
        public List<ChoiceItem<TargetKind>> SourceOptions { get; }
        public List<ChoiceItem<ConflictPolicy>> ExistingOptions { get; }
        public PresetStore Presets { get; }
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
            get { return StringTable.GetString130(); }
        }

        public TargetKind Source { get { return _source; } }
        public bool IsByLevel { get { return _source == TargetKind.Level; } }
        public ElementId LevelId { get { return _levelId; } }

        public string KeyParameter
        {
            get { return _keyParameter; }
            set
            {
                // A null value is stored as empty, and ApplyKeyParameter runs only when the value
                // actually changes.
                if (Set(ref _keyParameter, value ?? string.Empty, StringTable.GetString136())) ApplyKeyParameter();
            }
        }

        public string Search
        {
            get { return _search; }
            set
            {
                // A null value is stored as empty. The view is re-filtered and the count-related
                // property is raised, because the visible rows change.
                if (!Set(ref _search, value ?? string.Empty, StringTable.GetString138())) return;
                RowsView.Refresh();
                Raise(StringTable.GetString139());
            }
        }

        public string EmptyText
        {
            get
            {
                if (Rows.Count > 0) return StringTable.GetString142();
                return _source == TargetKind.Selection ? StringTable.GetString141() : StringTable.GetString140();
            }
        }

        /// <summary>
        /// Items that are not RoomEntry are hidden. A blank search shows everything; otherwise a
        /// row is shown when its SearchBlob contains the text, ignoring case in the current
        /// culture.
        /// </summary>
        private bool Filter(object item)
        {
            var row = item as RoomEntry;
            if (row == null) return false;
            if (string.IsNullOrWhiteSpace(_search)) return true;
            return row.SearchBlob.IndexOf(_search, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        public bool MakeWalls
        {
            get { return _makeWalls; }
            set
            {
                if (Set(ref _makeWalls, value, StringTable.GetString143())) RowCheckChanged();
            }
        }

        public bool MakeFloor
        {
            get { return _makeFloor; }
            set
            {
                if (!Set(ref _makeFloor, value, StringTable.GetString144())) return;
                RowCheckChanged();
                RaiseOffsetLabels();
            }
        }

        public bool MakeCeiling
        {
            get { return _makeCeiling; }
            // The stored flag is forced false while the catalog reports that ceilings cannot be
            // made, so setting true has no effect there.
            set { if (Set(ref _makeCeiling, value && CanMakeCeiling, StringTable.GetString145())) RowCheckChanged(); }
        }

        public bool CanMakeCeiling { get { return TypeCatalog.CanMakeCeiling; } }

        public bool MakeBase
        {
            get { return _makeBase; }
            set { if (Set(ref _makeBase, value, StringTable.GetString146())) RowCheckChanged(); }
        }

        public bool WriteRoomParams
        {
            get { return _writeRoomParams; }
            set { Set(ref _writeRoomParams, value, StringTable.GetString147()); }
        }

        public ConflictPolicy Existing
        {
            get { return _existingPolicy; }
            set { Set(ref _existingPolicy, value, StringTable.GetString148()); }
        }

        public string WallHeight
        {
            get { return _wallHeight; }
            set
            {
                if (Set(ref _wallHeight, value, StringTable.GetString149())) Raise(StringTable.GetString150());
            }
        }

        public string WallTopOffset
        {
            get { return _wallTopOffset; }
            set { if (Set(ref _wallTopOffset, value, StringTable.GetString151())) RaiseGeometryVisuals(); }
        }

        public string FloorOffset
        {
            get { return _floorOffset; }
            set { if (Set(ref _floorOffset, value, StringTable.GetString152())) RaiseGeometryVisuals(); }
        }

        /// <summary>
        /// Converts an offset in millimetres to sketch pixels, clamped to ±22. For example, 300 mm
        /// gives 15 px, 600 mm gives 22, -1000 mm gives -22, and unparseable text gives 0.
        /// </summary>
        private static double SchemeShift(string offset)
        {
            const double MaxUp = -SchemeMaxOffsetPx;
            const double MaxDown = SchemeMaxOffsetPx;
            double pixels = Offset(offset, 0) / SchemeMmPerPx;
            return Math.Max(MaxUp, Math.Min(MaxDown, pixels));
        }

        /// <summary>
        /// The wall top moves down as the offset grows but never rises above y 21. For example, a
        /// 200 mm offset gives 30 + 10 = 40, and the wall height becomes 126 - 40 = 86 px, with a
        /// minimum of 4.
        /// </summary>
        public double WallTopY { get { return Math.Max(21d, SchemeRoomTopY + SchemeShift(_wallTopOffset)); } }
        public double WallHeightPx { get { return Math.Max(4d, SchemeLevelY - WallTopY); } }
        /// <summary>
        /// The shift is subtracted, so a positive floor offset raises the finish line. For example,
        /// 100 mm gives FloorTopY 121 and a finish height of 132 - 121 = 11; 0 mm gives 126 and 6.
        /// </summary>
        public double FloorTopY { get { return SchemeLevelY - SchemeShift(_floorOffset); } }
        public double FloorFinishHeight { get { return Math.Max(4d, SchemeSlabTopY - FloorTopY); } }
        public double PlinthTopY { get { return SchemeGeometry.PlinthLabelY(Offset(_floorOffset, 0), _makeFloor); } }
        public double PlinthZoneTop { get { return PlinthTopY - 1d; } }
        public double PlinthLabelTop { get { return SchemeGeometry.PlinthLabelTopY(Offset(_floorOffset, 0), _makeFloor); } }
        public double WallHandleTop { get { return WallTopY - 4d; } }
        public double WallZoneTop { get { return WallTopY + 4d; } }
        public double WallZoneHeight { get { return Math.Max(2d, WallHeightPx - 4d); } }
        public double FloorHandleTop { get { return FloorTopY - 5d; } }
        public double FloorZoneHeight { get { return FloorFinishHeight + 2d; } }
        /// <summary>
        /// Places the floor label 13 px above whichever is higher, the floor finish top or the
        /// level line.
        /// </summary>
        public double FloorLabelTop { get { return Math.Min(FloorTopY, SchemeLevelY) - 13d; } }

        public System.Windows.Media.PointCollection WallTopDimPoints
        {
            get { return new System.Windows.Media.PointCollection { new System.Windows.Point(42d, SchemeRoomTopY), new System.Windows.Point(42d, WallTopY) }; }
        }

        public string WallTopOffsetLabel { get { return StringTable.GetString153() + Offset(_wallTopOffset, 0).ToString(StringTable.GetString67(), System.Globalization.CultureInfo.CurrentCulture) + StringTable.GetString154(); } }
        public string FloorOffsetLabel { get { return StringTable.GetString155() + SignedOffset(_floorOffset) + StringTable.GetString154(); } }
        public string WallHeightLabel
        {
            get
            {
                double value = Offset(_wallHeight, 0);
                return value > 0 ? value.ToString(StringTable.GetString67(), System.Globalization.CultureInfo.CurrentCulture) + StringTable.GetString154() : StringTable.GetString156();
            }
        }

        private void RaiseGeometryVisuals()
        {
            // The geometry-bound properties are all computed from the two offset fields, so every
            // one of them is raised by name whenever either offset changes.
            foreach (string name in new[] { StringTable.GetString157(), StringTable.GetString158(), StringTable.GetString159(), StringTable.GetString160(), StringTable.GetString161(), StringTable.GetString162(), StringTable.GetString163(), StringTable.GetString164(), StringTable.GetString165(), StringTable.GetString166(), StringTable.GetString167(), StringTable.GetString168(), StringTable.GetString169() })
                Raise(name);
            RaiseOffsetLabels();
        }

        private void RaiseOffsetLabels()
        {
            foreach (string name in new[] { StringTable.GetString170(), StringTable.GetString171(), StringTable.GetString172() })
                Raise(name);
        }

        /// <summary>
        /// Despite its name, this returns the parsed offset in millimetres with no pixel
        /// conversion. DragOffset uses it as its starting value.
        /// </summary>
        public double OffsetPx(string which) { return Offset(which == StringTable.GetString152() ? _floorOffset : _wallTopOffset, 0); }
        public void DragOffset(string which, double at, double drafted)
        {
            // at is the millimetre offset when the drag started, and drafted is the drag distance
            // in sketch pixels. For the floor the sign is inverted, because a positive floor
            // offset moves the line up, which is a smaller y.
            bool floor = which == StringTable.GetString152();
            double raw = at + (floor ? -drafted : drafted) * SchemeMmPerPx;
            raw = Math.Round(raw / 10d) * 10d;
            double minimum = floor ? -SchemeMaxOffsetMm : 0;
            // The result is rounded to 10 mm and clamped, to -440 through 440 for the floor and 0
            // through 440 for the wall top. For example, a wall drag from 100 by 3.7 px gives 174
            // and then 170, while the same floor drag gives 26 and then 30.
            raw = Math.Min(SchemeMaxOffsetMm, Math.Max(minimum, raw));
            string text = raw.ToString(StringTable.GetString67(), System.Globalization.CultureInfo.CurrentCulture);
            // The value is written back as text through the setters, so the sketch and labels are
            // raised again.
            if (floor) FloorOffset = text; else WallTopOffset = text;
        }

        private static string SignedOffset(string offset)
        {
            double value = Offset(offset, 0);
            return value.ToString(StringTable.GetString173(), System.Globalization.CultureInfo.CurrentCulture);
        }

        public string StatusText
        {
            get { return _statusText; }
            private set { Set(ref _statusText, value, StringTable.GetString69()); }
        }

        public string ToastMessage
        {
            get { return _toastMessage; }
            private set { Set(ref _toastMessage, value, StringTable.GetString174()); }
        }

        public bool ToastVisible
        {
            get { return _toastVisible; }
            private set { Set(ref _toastVisible, value, StringTable.GetString175()); }
        }

        public string CountText
        {
            get
            {
                // Shows checked buildable rows out of all rows. The count of rows that cannot be
                // built is appended only when it is above zero.
                int checkedCount = Rows.Count(r => r.IsChecked && r.CanBuild);
                int lost = Rows.Count(r => !r.CanBuild);
                string text = StringTable.GetString176() + checkedCount + StringTable.GetString177() + Rows.Count;
                if (lost > 0) text += StringTable.GetString178() + lost;
                return text;
            }
        }

        public bool CanBuild
        {
            get
            {
                // Building needs at least one checked buildable row, at least one enabled finish
                // kind, and at least one rule.
                return Rows.Any(r => r.IsChecked && r.CanBuild)
                    && (_makeWalls || _makeFloor || _makeCeiling || _makeBase)
                    && Rules.Count > 0;
            }
        }

        #endregion

        private void RefreshCatalog()
        {
            CollectionUpdater.Fill(WallTypes, TypeCatalog.WallTypeNames(_doc));
            CollectionUpdater.Fill(FloorTypes, TypeCatalog.FloorTypeNames(_doc));
            CollectionUpdater.Fill(CeilingTypes, TypeCatalog.CeilingTypeNames(_doc));
        }

        /// <summary>
        /// Rebuilds everything from the document. Untold losses are summarised only when justTold
        /// is true, and the log is cleared in either case. Levels are synchronised only in level
        /// mode; otherwise the level notice is resolved. The reserve is emptied before reconciling
        /// without it, so a full refresh never restores parked rows. The status then shows any
        /// level notice or, failing that, a message for an empty list that depends on the source.
        /// </summary>
        public void RefreshAll(bool justTold = false)
        {
            if (_doc == null)
            {
                StatusText = StringTable.GetString73();
                return;
            }

            string note = justTold ? Labels.SummarizeList(_told.TakeUntold()) : null;
            _told.Clear();
            RefreshCatalog();

            LevelMoveResult stats = _source == TargetKind.Level ? SyncLevels() : new LevelMoveResult();
            if (_source != TargetKind.Level) _told.Resolve(StringTable.GetString135());

            _finish.Load(RoomFinishStorage.GroupFinishElementsByRoom(_doc));
            _reserve.Clear();
            _reserved.Clear();
            Reconcile(RoomQueries.GetRooms(_uidoc, _source, _levelId), false);
            CollectionUpdater.Fill(KeyParameters, RoomQueries.GetParameterNames(RowRooms()));

            string notice = Notice(stats) ?? (Rows.Count == 0 ? _source == TargetKind.Selection ? StringTable.GetString180() : StringTable.GetString179() : null);
            StatusText = Labels.ConcatParts(new[] { note, notice }) ?? string.Empty;
            WindowHelper.Keep(OwnerWindow);
        }

        private RowChangeSet<RoomEntry> Reconcile(List<Room> found, bool reserve)
        {
            // A null room list becomes an empty one, which removes every row. The reserve map is
            // passed only when reserve is true.
            RowChangeSet<RoomEntry> change = RowSynchronizer.Reconcile<RoomEntry, Room, long>(Rows, found ?? new List<Room>(), null,
                r => r.Key, room => ElementIdConverter.ToKey(room.Id), CreateRow, Describe, reserve ? _reserve : null);
            ApplyChange(change, reserve);
            return change;
        }

        /// <summary>
        /// Removed rows are unhooked from Toggled, and their keys are remembered only when
        /// reserving. Created and restored rows are hooked up and leave the reserved set. The final
        /// list is ordered by room key.
        /// </summary>
        private void ApplyChange(RowChangeSet<RoomEntry> change, bool reserve)
        {
            foreach (RoomEntry row in change.Removed)
            {
                row.Toggled -= RowCheckChanged;
                if (reserve) _reserved.Add(row.Key);
            }
            foreach (RoomEntry row in change.Created.Concat(change.Restored))
            {
                row.Toggled += RowCheckChanged;
                _reserved.Remove(row.Key);
            }
            ShowRows(change.Rows.OrderBy(r => r.Key).ToList());
        }

        private void ShowRows(List<RoomEntry> rows)
        {
            RowSynchronizer.Apply(Rows, rows);
            if (!string.IsNullOrWhiteSpace(_search)) RowsView.Refresh();
            RowCheckChanged();
        }

        private List<Room> RowRooms()
        {
            return Rows.Where(r => r.Room != null).Select(r => r.Room).ToList();
        }

        private RoomEntry CreateRow(Room room)
        {
            var row = new RoomEntry();
            Describe(row, room);
            return row;
        }

        private void Describe(RoomEntry row, Room room)
        {
            Describe(row, room, false);
        }

        /// <summary>
        /// Without keepContour the cached contour flag for this room is dropped, so HasContour
        /// reads the geometry again. Redescribe passes true to keep the cache.
        /// </summary>
        private void Describe(RoomEntry row, Room room, bool keepContour)
        {
            if (!keepContour && room != null)
                _contour.Remove(ElementIdConverter.ToKey(room.Id));
            row.Room = room;
            row.Assign(ReadInfo(room));
        }

        private FinishInfo ReadInfo(Room room)
        {
            return RoomQueries.BuildRoomRecord(_doc, room, _keyParameter, _finish.ByRoom, HasContour);
        }

        private bool HasContour(Room room)
        {
            long key = ElementIdConverter.ToKey(room.Id);
            bool has;
            // The first query for a room computes and caches whether it has any boundary loops;
            // later queries read the cache.
            if (!_contour.TryGetValue(key, out has))
                _contour[key] = has = RoomGeometry.GetRoomLoops(room).Count > 0;
            return has;
        }

        private void Redescribe()
        {
            // Runs after a build and after a save. Dead rows are dropped first so that every
            // remaining row describes a live room.
            RemoveDead();
            foreach (RoomEntry row in Rows)
                Describe(row, row.Room, true);
            if (!string.IsNullOrWhiteSpace(_search)) RowsView.Refresh();
            RowCheckChanged();
        }

        private void RedescribeAndTell()
        {
            int untold = _told.Untold;
            Redescribe();
            // A toast appears only if new untold entries were logged during the redescription. For
            // example, 2 entries before and 3 after trigger a toast.
            if (_told.Untold > untold)
                Toast(Labels.SummarizeList(_told.TakeUntold()));
        }

        /// <summary>
        /// For each row whose room object is no longer valid, the element is looked up again by the
        /// row's item id. If it still exists, the row is re-described against the new object;
        /// otherwise the row counts as gone, is logged as lost and is parked in the reserve.
        /// Returns how many rows were dropped.
        /// </summary>
        private int RemoveDead()
        {
            var gone = new List<RoomEntry>();
            bool replaced = false;
            foreach (RoomEntry row in Rows)
            {
                if (IsAlive(row.Room)) continue;
                Room room = row.Item != null ? Get<Room>(row.Item.Id) : null;
                if (room == null)
                    gone.Add(row);
                else
                {
                    Describe(row, room);
                    replaced = true;
                }
            }
            if (gone.Count > 0)
            {
                foreach (RoomEntry row in gone)
                    _told.Lose(row.Key, row.Display, null);
                DropRows(gone);
            }
            else if (replaced)
            {
                if (!string.IsNullOrWhiteSpace(_search)) RowsView.Refresh();
                RowCheckChanged();
            }
            return gone.Count;
        }

        /// <summary>
        /// Rows are parked in the reserve map and key set before being removed from the list, so a
        /// later reconciliation can bring them back.
        /// </summary>
        private void DropRows(List<RoomEntry> gone)
        {
            var goneSet = new HashSet<RoomEntry>(gone);
            foreach (RoomEntry row in gone)
            {
                row.Toggled -= RowCheckChanged;
                _reserve.Add(row.Key, row);
                _reserved.Add(row.Key);
            }
            ShowRows(Rows.Where(r => !goneSet.Contains(r)).ToList());
        }

        private static bool IsAlive(Element element)
        {
            // IsValidObject can throw for an element from a closed or changed document, and that
            // case is treated as dead.
            try { return element != null && element.IsValidObject; }
            catch { return false; }
        }

        private string Notice(LevelMoveResult stats)
        {
            // A lost level yields a notice naming the chosen level, which is also noted in the log
            // under a fixed key. A returning level resolves that note instead. With neither, the
            // result is null.
            if (stats == null) return null;
            if (stats.Lost != null)
            {
                string level = Levels.Where(IsChosenLevel).Select(l => l.Display).FirstOrDefault();
                string text = Labels.FormatNamed(stats.Lost, level);
                _told.Note(StringTable.GetString135(), text);
                return text;
            }
            if (stats.Back == null) return null;
            _told.Resolve(StringTable.GetString135());
            return Labels.FormatSingle(stats.Back);
        }

        private HashSet<string> Tracked(ModelChange values, HashSet<long> gone)
        {
            // Updates the finish index from deleted keys, newly added finish elements and modified
            // finish elements not yet indexed. It returns the room identifiers whose finishes
            // changed, which RescanScoped compares against RoomUid.
            return _finish.Reconcile(gone, FinishElements(values.Added), ModifiedFinish(values), FinishRoomOf);
        }

        private string FinishRoomOf(ElementId id)
        {
            // Returns the room identifier stored on a finish element, or null when the element no
            // longer exists.
            Element element = Get<Element>(id);
            if (element == null) return null;
            return RoomFinishStorage.ReadRoomId(element);
        }

        private List<ElementId> ModifiedFinish(ModelChange values)
        {
            return FinishElements(values.Modified).Where(IsUnbanked).ToList();
        }

        private List<ElementId> FinishElements(IReadOnlyList<ElementId> ids)
        {
            var found = new List<ElementId>();
            // Ids that make the filter throw, such as ids of elements that no longer exist, are
            // treated as not being finish elements.
            if (ids == null || ids.Count == 0) return found;
            ElementFilter filter = RoomFinishStorage.CreateFinishFilter();
            foreach (ElementId id in ids)
            {
                bool passes;
                try { passes = filter.PassesFilter(_doc, id); }
                catch { passes = false; }
                if (passes) found.Add(id);
            }
            return found;
        }

        public bool WatchOwnEdits { get { return false; } }
        /// <summary>
        /// A null or whole-model change always counts as relevant; otherwise it is relevant only
        /// when the computed scope flags something.
        /// </summary>
        public bool IsRelevant(ModelChange values)
        {
            return values == null || values.Whole || ScopeOf(values, Gone(values)).Any;
        }

        /// <summary>
        /// Gathers everything ScopeBuilder needs to judge a change: deleted keys, the fate of each
        /// changed room, the rooms of changed finish elements, changed levels, and whether a new
        /// type name or room parameter appeared. It compares these against a snapshot of the
        /// current list state.
        /// </summary>
        private ChangeFlags ScopeOf(ModelChange values, HashSet<long> gone)
        {
            ScopeBuilder scope = _scope;
            ScopeState picture = Picture();
            var sizes = new ChangeSet();
            sizes.Deleted = gone;
            sizes.Rooms = values.Matching(new[] { BuiltInCategory.OST_Rooms }).Select(Fate).ToList();
            sizes.FinishRooms = FinishElements(values.Added).Concat(ModifiedFinish(values)).Select(FinishRoomOf).Where(address => address != null).ToList();
            sizes.FinishOwner = _finish.OwnerOf;
            sizes.Levels = values.Matching(new[] { typeof(Level) }).Select(ElementIdConverter.ToKey).ToList();
            sizes.NewTypeName = HasNewTypeName(values);
            sizes.NewParameter = HasNewKeyParameter(values);
            sizes.RoomAlive = Alive;
            return scope.Build(picture, sizes);
        }

        /// <summary>
        /// Snapshot of what is shown. Only positive level keys are included, and the lost-level key
        /// is 0 when no level is lost.
        /// </summary>
        private ScopeState Picture()
        {
            return new ScopeState
            {
                Source = _source,
                Rows = Ranked(),
                RowRooms = new HashSet<string>(Rows.Select(r => r.RoomUid).Where(uid => uid != null), StringComparer.Ordinal),
                RowLevels = new HashSet<long>(Rows.Select(r => r.LevelKey).Where(k => k > 0)),
                Reserved = _reserved,
                Listed = new HashSet<long>(Levels.Select(l => ElementIdConverter.ToKey(l.Value))),
                Chosen = ElementIdConverter.ToKey(_levelId),
                Lost = _levelChoice.HasLost ? _levelChoice.Lost : 0,
            };
        }

        private RoomInfo Fate(ElementId id)
        {
            Room room = Get<Room>(id);
            long level = 0;
            // A deleted room reports exists false with level 0, and a LevelId that throws also
            // gives level 0.
            if (room != null)
                try { level = ElementIdConverter.ToKey(room.LevelId); } catch { level = 0; }
            return new RoomInfo(ElementIdConverter.ToKey(id), room != null, level);
        }

        private bool HasNewTypeName(ModelChange values)
        {
            List<ElementId> ids = values.Matching(RuledTypes());
            if (ids.Count == 0) return false;
            var ceilings = new ElementCategoryFilter(BuiltInCategory.OST_Ceilings);
            foreach (ElementId id in ids)
            {
                ElementType type = Get<ElementType>(id);
                if (type == null) continue;
                string name;
                ObservableCollection<string> list;
                try
                {
                    name = type.Name;
                    // Walls and floors are recognised by their type class, and ceilings by the
                    // ceiling category. Types that throw while being read are skipped.
                    list = type is WallType ? WallTypes : type is FloorType ? FloorTypes : ceilings.PassesFilter(type) ? CeilingTypes : null;
                }
                catch { continue; }
                // Returns true as soon as a wall, floor or ceiling type carries a name missing
                // from its list, which signals that the catalog needs refreshing.
                if (list != null && !string.IsNullOrEmpty(name) && !list.Contains(name)) return true;
            }
            return false;
        }

        private bool HasNewKeyParameter(ModelChange values)
        {
            foreach (ElementId id in values.Matching(new[] { typeof(ParameterElement) }))
            {
                ParameterElement element = Get<ParameterElement>(id);
                // Global parameters are skipped, and so are names already offered as key
                // parameters. Only parameters bound to the Rooms category count.
                if (element == null || element is GlobalParameter) continue;
                try
                {
                    InternalDefinition definition = element.GetDefinition();
                    if (definition == null || string.IsNullOrEmpty(definition.Name) || KeyParameters.Contains(definition.Name)) continue;
                    ElementBinding binding = _doc.ParameterBindings[definition] as ElementBinding;
                    Category rooms = Category.GetCategory(_doc, BuiltInCategory.OST_Rooms);
                    if (binding != null && binding.Categories != null && rooms != null && binding.Categories.Contains(rooms)) return true;
                }
                catch { }
            }
            return false;
        }

        private static HashSet<long> Gone(ModelChange values)
        {
            var gone = new HashSet<long>();
            // Whole-model changes report no individual deletions, because they are handled by a
            // full rescan instead.
            if (values == null || values.Whole || !values.HasDeleted) return gone;
            foreach (ElementId id in values.Deleted) gone.Add(ElementIdConverter.ToKey(id));
            return gone;
        }

        private HashSet<long> Ranked()
        {
            return new HashSet<long>(Rows.Select(r => r.Key));
        }

        /// <summary>
        /// Handles an incremental change. A whole-model change runs a full rescan, and an
        /// out-of-scope change returns immediately. When the chosen level moved or returned, the
        /// rooms for the level are reconciled in full with the reserve. In that case removals are
        /// not announced individually, and restored rows are counted only when a level came back.
        /// Otherwise only the affected rooms are rescanned. Type lists and key parameters are
        /// refreshed only when the scope or row changes call for it.
        /// </summary>
        public void ModelChanged(ModelChange values)
        {
            if (_doc == null || values == null) return;

            if (values.Whole)
            {
                RescanWhole();
                return;
            }

            HashSet<long> gone = Gone(values);
            ChangeFlags scope = ScopeOf(values, gone);
            if (!scope.Any) return;

            HashSet<string> tracked = Tracked(values, gone);

            List<ElementId> ids = values.Matching(new[] { BuiltInCategory.OST_Rooms });
            LevelMoveResult stats = scope.Levels && _source == TargetKind.Level ? SyncLevels() : new LevelMoveResult();
            List<RoomEntry> refused;
            List<RoomEntry> returned;
            int passed;
            bool moved;
            if (stats.Moved)
            {
                _finish.Load(RoomFinishStorage.GroupFinishElementsByRoom(_doc));
                RowChangeSet<RoomEntry> found = Reconcile(RoomQueries.GetRooms(_uidoc, _source, _levelId), true);
                refused = new List<RoomEntry>();
                returned = found.Restored;
                passed = stats.Back != null ? found.Restored.Count : 0;
                moved = true;
            }
            else
            {
                moved = RescanScoped(ids, gone, tracked, scope.RowLevels, out refused, out returned);
                passed = returned.Count;
            }

            if (scope.Types) RefreshCatalog();
            if (moved || scope.Parameters) CollectionUpdater.Fill(KeyParameters, RoomQueries.GetParameterNames(RowRooms()));

            Announce(refused, passed, stats, returned);
        }

        private bool RescanScoped(List<ElementId> ids, HashSet<long> gone, HashSet<string> tracked, ISet<long> moved, out List<RoomEntry> refused, out List<RoomEntry> returned)
        {
            HashSet<long> ranked = Ranked();
            // The changed set starts with the shown rows whose rooms were deleted.
            var changed = new HashSet<long>(gone.Where(ranked.Contains));
            var found = new List<Room>();
            foreach (ElementId id in ids)
            {
                long key = ElementIdConverter.ToKey(id);
                Room room = Get<Room>(id);
                if (room == null)
                {
                    changed.Add(key);
                    continue;
                }
                // A live room is reconciled when it is already shown or when ScopeBuilder says it
                // belongs to the current source; any other changed room is ignored.
                if (ranked.Contains(key) || Owned(room, key))
                {
                    changed.Add(key);
                    found.Add(room);
                }
            }
            RowChangeSet<RoomEntry> change = RowSynchronizer.Reconcile<RoomEntry, Room, long>(Rows, found, changed,
                r => r.Key, room => ElementIdConverter.ToKey(room.Id), CreateRow, Describe, _reserve);
            var touched = new HashSet<RoomEntry>(change.Updated.Concat(change.Created).Concat(change.Restored));
            bool redescribed = false;
            // Untouched live rows are re-described when their room's finishes changed or their
            // level was among the moved levels. This catches changes that arrive without the room
            // itself being modified.
            if (tracked.Count > 0 || moved != null && moved.Count > 0)
            {
                foreach (RoomEntry row in change.Rows)
                {
                    if (touched.Contains(row) || !IsAlive(row.Room)) continue;
                    string uid = row.RoomUid;
                    if (uid != null && tracked.Contains(uid) || moved != null && moved.Contains(row.LevelKey))
                    {
                        Describe(row, row.Room);
                        redescribed = true;
                    }
                }
            }

            refused = change.Removed;
            returned = change.Restored;
            bool notify = change.Created.Count > 0 || change.Restored.Count > 0;
            // Removals and additions require a full list update. A row that was only updated or
            // re-described just needs re-filtering and the count refresh.
            if (refused.Count > 0 || notify)
                ApplyChange(change, true);
            else if (change.Updated.Count > 0 || redescribed)
            {
                if (!string.IsNullOrWhiteSpace(_search)) RowsView.Refresh();
                RowCheckChanged();
            }
            return notify;
        }

        private void RescanWhole()
        {
            RefreshCatalog();
            LevelMoveResult stats = _source == TargetKind.Level ? SyncLevels() : new LevelMoveResult();
            _finish.Load(RoomFinishStorage.GroupFinishElementsByRoom(_doc));
            List<Room> found;
            // A selection cannot be queried again, so the rooms are gathered from the ids of the
            // rows shown and from the reserved keys, keeping only those that still resolve.
            if (_source == TargetKind.Selection)
            {
                found = new List<Room>();
                foreach (RoomEntry row in Rows)
                {
                    Room live = Get<Room>(row.Item.Id);
                    if (live != null) found.Add(live);
                }
                foreach (long key in _reserved.ToList())
                {
                    Room room = Get<Room>(ElementIdConverter.ToId(key));
                    if (room != null) found.Add(room);
                }
            }
            else
                found = RoomQueries.GetRooms(_uidoc, _source, _levelId);

            bool moved = stats.Moved;
            RowChangeSet<RoomEntry> change = Reconcile(found, true);
            CollectionUpdater.Fill(KeyParameters, RoomQueries.GetParameterNames(RowRooms()));
            WindowHelper.Keep(OwnerWindow);
            // After a level move, losses are not announced individually, and restored rows are
            // counted only when a level came back.
            Announce(moved ? new List<RoomEntry>() : change.Removed, moved && stats.Back == null ? 0 : change.Restored.Count, stats, change.Restored);
        }

        private bool Owned(Room room, long key)
        {
            long level;
            // A LevelId that throws is treated as level 0 before ScopeBuilder.Belongs decides
            // whether the room belongs to the source.
            try { level = ElementIdConverter.ToKey(room.LevelId); }
            catch { level = 0; }
            return ScopeBuilder.Belongs(_source, key, level, ElementIdConverter.ToKey(_levelId), _reserved);
        }

        private static ElementFilter RuledTypes()
        {
            return new LogicalAndFilter(new ElementIsElementTypeFilter(),
                new ElementMulticategoryFilter(new List<BuiltInCategory> { BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Ceilings }));
        }

        private void Announce(List<RoomEntry> refused, int passed, LevelMoveResult stats, IEnumerable<RoomEntry> returned)
        {
            // Losses and recoveries are logged. The status joins every non-null note, while the
            // toast shows only the first.
            foreach (RoomEntry row in refused)
                _told.Lose(row.Key, row.Display, null);
            _told.Recover(returned.Select(r => new KeyValuePair<long, string>(r.Key, r.Display)));
            List<string> notes = new[]
            {
                Notice(stats),
                Labels.SummarizeList(refused.Select(r => r.Display).ToList()),
                Labels.FormatCount(passed),
            }.Where(text => text != null).ToList();
            if (notes.Count == 0) return;
            StatusText = Labels.ConcatParts(notes.ToArray());
            Toast(notes[0]);
        }

        private string WithUntold(string text)
        {
            // Prefixes text with a summary of untold losses, and passes the text through the log's
            // Compose.
            return Labels.ConcatParts(new[] { Labels.SummarizeList(_told.TakeUntold()), _told.Compose(new[] { text }) });
        }

        private void RowCheckChanged()
        {
            Raise(StringTable.GetString181());
            Raise(StringTable.GetString139());
            Raise(StringTable.GetString70());
            // Asks WPF to re-run every command's can-execute predicate, since counts and check
            // states feed CouldBuild and CouldReport.
            CommandManager.InvalidateRequerySuggested();
        }

        private void SelectAll(bool check)
        {
            // Only rows that pass the current search filter and can be built are changed.
            foreach (RoomEntry row in RowsView.Cast<RoomEntry>())
                if (row.CanBuild) row.IsChecked = check;
            RowCheckChanged();
        }

        private void PickRooms()
        {
            if (OwnerWindow == null || _uidoc == null) return;
            // Returns early without a window or UIDocument. A picking error shows a dialog, and an
            // unchanged pick does nothing; otherwise the list is rebuilt and the pick summary is
            // shown in a toast.
            ModelPicker.PickResult result = ModelPicker.Pick(OwnerWindow, _uidoc, StringTable.GetString182(),
                new ModelPicker.CategoryFilter(new[] { BuiltInCategory.OST_Rooms }));
            if (!string.IsNullOrEmpty(result.Error))
            {
                TelretiaDialog.Message(OwnerWindow, StringTable.GetString82() + Environment.NewLine + Environment.NewLine + result.Error, StringTable.GetString183());
                return;
            }
            if (!result.Changed) return;
            RefreshAll(false);
            Toast(result.Summary);
        }

        private void FocusRoom(RoomEntry row)
        {
            if (row == null || row.Room == null || _uidoc == null) return;
            // A stale room object may be rebound by RemoveDead. If the row was dropped or its room
            // is still dead, the loss note is shown in a toast and the selection is left
            // unchanged.
            if (!IsAlive(row.Room))
            {
                RemoveDead();
                if (!Rows.Contains(row) || !IsAlive(row.Room))
                {
                    string note = Labels.SummarizeList(_told.TakeUntold());
                    if (note != null) Toast(note);
                    return;
                }
            }
            try
            {
                var ids = new List<ElementId> { row.Room.Id };
                _uidoc.Selection.SetElementIds(ids);
                _uidoc.ShowElements(ids);
            }
            catch { }
        }

        /// <summary>
        /// Result of synchronising levels. Lost or Back carries the name used in the notice, and
        /// Moved is true when either is set.
        /// </summary>
        private sealed class LevelMoveResult
        {
            public string Lost { get; set; }
            public string Back { get; set; }
            public bool Moved { get { return Lost != null || Back != null; } }
        }
    }
}
