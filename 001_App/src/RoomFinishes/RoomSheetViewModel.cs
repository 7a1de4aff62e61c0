/*
 * View model for a WPF dialog that creates section or elevation views for selected Revit rooms and
 * can place them on sheets. Rooms come from the current selection and are kept current by
 * ModelChanged and by purges before each build. Placement decides whether a sheet or a title block
 * must be chosen. The millimetre texts for side margin, height margin and depth drive both a
 * scaled preview, recomputed on each property notification, and the values passed with the active
 * plan view to ViewBuilder.Build. BuildCommand runs Build only while CanBuild holds, and results
 * reach the user through StatusText and message dialogs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Resources;

namespace RoomFinishes;

public partial class RoomSheetViewModel : INotifyPropertyChanged, AlraDex.Core.Watch.IWatchesModel
{
	private const string DialogTitle = "AlraDex: Развёртки помещений";

	private readonly UIDocument _uidoc;

	private readonly Document _doc;

	/// <summary>
	/// Working set of rooms: LoadSelection replaces it, and ModelChanged and the purge methods
	/// shrink or restore it. Its count drives CanBuild, NoRooms and ScopeText.
	/// </summary>
	private readonly ElementCollection<Room> _rooms = new ElementCollection<Room>();

	private ViewKind _kind;

	private RoomScope _placement;

	private readonly SelectionTracker<long> _sheetChoice = new SelectionTracker<long>();

	private readonly SelectionTracker<long> _titleBlockChoice = new SelectionTracker<long>();

	/// <summary>
	/// While true, the SheetId and TitleBlockId setters drop incoming values entirely, including
	/// the notification and the MarkChosen and Note bookkeeping.
	/// </summary>
	private bool _syncing;

	private ElementId _sheetId;

	private ElementId _titleBlockId;

	private const double SideMmPerPx = 20.0;

	private const double HeightMmPerPx = 20.0;

	private const double DepthMmPerPx = 25.0;

	private const double SideMaxPx = 16.0;

	private const double HeightMaxPx = 16.0;

	private const double DepthMaxPx = 18.0;

	/// <summary>
	/// Collects notes about rooms dropped from the set, by id. It is cleared on each reload, and
	/// restored ids are forgotten. Build takes its content into StatusText.
	/// </summary>
	private readonly UntoldLog<long> _told = Labels.CreateCache();

	private readonly UntoldLog<long> _sheetTold = Labels.CreatePlainCache();

	private readonly UntoldLog<long> _titleTold = Labels.CreatePlainCache();

	private string _sideMargin = StringTable.GetString24();

	private string _heightMargin = StringTable.GetString25();

	private string _depth = StringTable.GetString26();

	private string _namePattern = StringTable.GetString27();

	private string _scopeText = string.Empty;

	private string _statusText = string.Empty;

	public Window OwnerWindow { get; set; }

	public List<ChoiceItem<RoomScope>> PlacementOptions { get; }

	public ObservableCollection<ChoiceItem<ElementId>> SheetOptions { get; }

	public ObservableCollection<ChoiceItem<ElementId>> TitleBlockOptions { get; }

	public ICommand AddSelectionCommand { get; }

	public ICommand BuildCommand { get; }

	public string Hint
	{
		get
		{
			return StringTable.GetString32();
		}
	}

	/// <summary>
	/// IsSection and IsElevation are two bindable views of the single _kind field, so assigning
	/// false to either one selects the other kind.
	/// </summary>
	public bool IsSection
	{
		get
		{
			return _kind == ViewKind.Section;
		}
		set
		{
			SetKind((!value) ? ViewKind.Elevation : ViewKind.Section);
		}
	}

	public bool IsElevation
	{
		get
		{
			return _kind == ViewKind.Elevation;
		}
		set
		{
			SetKind(value ? ViewKind.Elevation : ViewKind.Section);
		}
	}

	/// <summary>
	/// An unchanged kind returns early, so re-assigning the current value raises no notifications.
	/// </summary>
	private void SetKind(ViewKind kind)
	{
		if (_kind == kind)
		{
			return;
		}
		_kind = kind;
		OnPropertyChanged(StringTable.GetString33());
		OnPropertyChanged(StringTable.GetString34());
	}

	public RoomScope Placement
	{
		get
		{
			return _placement;
		}
		set
		{
			// Dependent notifications and the build-state refresh run only on a real change;
			// CanBuild depends on whether placement is Existing.
			if (!SetField(ref _placement, value, StringTable.GetString21()))
			{
				return;
			}
			OnPropertyChanged(StringTable.GetString35());
			OnPropertyChanged(StringTable.GetString36());
			OnPropertyChanged(StringTable.GetString37());
			RaiseBuildState();
		}
	}

	/// <summary>
	/// Existing placement needs a sheet, OneNew and PerRoom need a title block, and None needs
	/// neither. Build uses the same tests to decide which note logs to include in the status.
	/// </summary>
	public bool NeedsSheet
	{
		get
		{
			return _placement == RoomScope.Existing;
		}
	}

	public bool NeedsTitleBlock
	{
		get
		{
			return _placement == RoomScope.OneNew || _placement == RoomScope.PerRoom;
		}
	}

	public bool NeedsSheetSettings
	{
		get
		{
			return _placement != RoomScope.None;
		}
	}

	public bool SheetMissing
	{
		get
		{
			// Mirrors the sheet test in CanBuild, so the UI can flag exactly the case that
			// disables building.
			return NeedsSheet && (_sheetId == null || _sheetId == ElementId.InvalidElementId);
		}
	}

	public ElementId SheetId
	{
		get
		{
			return _sheetId;
		}
		set
		{
			if (_syncing)
			{
				return;
			}
			if (!SetField(ref _sheetId, value, StringTable.GetString38()))
			{
				return;
			}
			// Only a real user-side change reaches this point. It records the choice, notes it,
			// and refreshes the build state because CanBuild checks the sheet.
			_sheetChoice.MarkChosen();
			_sheetTold.Note(StringTable.GetString39());
			RaiseBuildState();
		}
	}

	public ElementId TitleBlockId
	{
		get
		{
			return _titleBlockId;
		}
		set
		{
			if (_syncing)
			{
				return;
			}
			if (!SetField(ref _titleBlockId, value, StringTable.GetString40()))
			{
				return;
			}
			// No RaiseBuildState here, because CanBuild never looks at the title block.
			_titleBlockChoice.MarkChosen();
			_titleTold.Note(StringTable.GetString41());
		}
	}

	public string SideMargin
	{
		get
		{
			return _sideMargin;
		}
		set
		{
			if (!SetField(ref _sideMargin, value, StringTable.GetString42()))
			{
				return;
			}
			// Raises eight further notifications, with names from the string table, for values
			// derived from this margin.
			OnPropertyChanged(StringTable.GetString43());
			OnPropertyChanged(StringTable.GetString44());
			OnPropertyChanged(StringTable.GetString45());
			OnPropertyChanged(StringTable.GetString46());
			OnPropertyChanged(StringTable.GetString47());
			OnPropertyChanged(StringTable.GetString48());
			OnPropertyChanged(StringTable.GetString49());
			OnPropertyChanged(StringTable.GetString50());
		}
	}

	public string HeightMargin
	{
		get
		{
			return _heightMargin;
		}
		set
		{
			if (!SetField(ref _heightMargin, value, StringTable.GetString51()))
			{
				return;
			}
			OnPropertyChanged(StringTable.GetString52());
			OnPropertyChanged(StringTable.GetString53());
			OnPropertyChanged(StringTable.GetString54());
			OnPropertyChanged(StringTable.GetString55());
			OnPropertyChanged(StringTable.GetString56());
		}
	}

	public string Depth
	{
		get
		{
			return _depth;
		}
		set
		{
			if (!SetField(ref _depth, value, StringTable.GetString57()))
			{
				return;
			}
			OnPropertyChanged(StringTable.GetString58());
			OnPropertyChanged(StringTable.GetString59());
		}
	}

	public string NamePattern
	{
		get
		{
			return _namePattern;
		}
		set
		{
			// A null pattern is stored as an empty string.
			SetField(ref _namePattern, value ?? string.Empty, StringTable.GetString60());
		}
	}

	public double SideMarginPx
	{
		get
		{
			// Example: SideMargin "200" gives 200 / 20 = 10 preview pixels, which stays under the
			// 16 px cap.
			return ToPixels(_sideMargin, 20.0, 16.0);
		}
	}

	public double HeightMarginPx
	{
		get
		{
			return ToPixels(_heightMargin, 20.0, 16.0);
		}
	}

	public double DepthPx
	{
		get
		{
			return ToPixels(_depth, 25.0, 18.0);
		}
	}

	/// <summary>
	/// Converts a millimetre text to preview pixels: negative or unparsable input gives 0, and the
	/// result is capped at maxPx. Example: "300" with mmPerPx=20, maxPx=16 gives 15 px, while "400"
	/// gives 20, capped to 16.
	/// </summary>
	private static double ToPixels(string text, double mmPerPx, double maxPx)
	{
		return Math.Min(maxPx, Math.Max(0.0, ParseNumber(text, 0.0)) / mmPerPx);
	}

	public Geometry Sections
	{
		get
		{
			// Four dimension lines, each stretched by sidePx at both ends. The third runs
			// diagonally from (109.79, 97.97) to (87.79, 121.97), a direction of (-22, 24) with
			// length ≈ 32.56. Its unit vector is (-0.6757, 0.7371), so the coefficients extend
			// that line along its own direction.
			double sidePx = SideMarginPx;
			return ParseGeometry(new string[4]
			{
				BuildDimensionPath(28.0 - sidePx, 37.0, 112.0 + sidePx, 37.0),
				BuildDimensionPath(109.0, 34.0 - sidePx, 109.0, 100.0 + sidePx),
				BuildDimensionPath(109.79 + 0.6757 * sidePx, 97.97 - 0.7371 * sidePx, 87.79 - 0.6757 * sidePx, 121.97 + 0.7371 * sidePx),
				BuildDimensionPath(31.0, 34.0 - sidePx, 31.0, 124.0 + sidePx)
			});
		}
	}

	public Geometry BottomSection
	{
		get
		{
			// One horizontal line at y = 121 from x = 28 to x = 90, lengthened by the side margin
			// in pixels at each end.
			return ParseGeometry(new string[1] { BuildDimensionPath(28.0 - SideMarginPx, 121.0, 90.0 + SideMarginPx, 121.0) });
		}
	}

	private static string BuildDimensionPath(double startX, double startY, double endX, double endY)
	{
		// The result has a tick of half-length 3.5 at each end, perpendicular to the segment:
		// (tickX, tickY) is the unit normal (-dy, dx)/length times 3.5. A zero-length segment makes
		// length 0 and yields NaN coordinates.
		double length = Math.Sqrt((endX - startX) * (endX - startX) + (endY - startY) * (endY - startY));
		double tickX = (0.0 - (endY - startY)) / length * 3.5;
		double tickY = (endX - startX) / length * 3.5;
		// Joins three subpaths in order: the main segment, the tick at the start and the tick at
		// the end. Example: (28,37) to (112,37) has dx = 84 and dy = 0, so tickX = 0 and tickY =
		// 3.5, and the start tick runs from (28, 33.5) to (28, 40.5).
		return StringTable.GetString61() + FormatPoint(startX, startY) + StringTable.GetString62() + FormatPoint(endX, endY) + StringTable.GetString63() + FormatPoint(startX - tickX, startY - tickY) + StringTable.GetString62() + FormatPoint(startX + tickX, startY + tickY) + StringTable.GetString63() + FormatPoint(endX - tickX, endY - tickY) + StringTable.GetString62() + FormatPoint(endX + tickX, endY + tickY);
	}

	private static string FormatPoint(double x, double y)
	{
		// Invariant culture keeps the decimal separator a dot under any UI culture, which the path
		// markup read by Geometry.Parse requires.
		return x.ToString(StringTable.GetString64(), System.Globalization.CultureInfo.InvariantCulture) + StringTable.GetString65() + y.ToString(StringTable.GetString64(), System.Globalization.CultureInfo.InvariantCulture);
	}

	private static Geometry ParseGeometry(params string[] parts)
	{
		Geometry geometry = Geometry.Parse(string.Join(StringTable.GetString66(), parts));
		// Freezing makes the geometry immutable, so WPF bindings can share it without change
		// tracking. Each getter call builds a fresh instance.
		geometry.Freeze();
		return geometry;
	}

	public double SideHandleLeft
	{
		get
		{
			// The handle tracks the right end of the bottom line (90 + sidePx), less half its
			// size. Example: 10 px gives 96.
			return 90.0 + SideMarginPx - 4.0;
		}
	}

	public double DepthHandleTop
	{
		get
		{
			return 124.0 + DepthPx - 3.0;
		}
	}

	public double FrameLeft
	{
		get
		{
			// The frame is a 52 x 60 base rectangle at (166, 50), grown by the margin on each
			// side. Example: HeightMarginPx 15 gives FrameTop 35 and FrameHeight 90.
			return 166.0 - SideMarginPx;
		}
	}

	public double FrameTop
	{
		get
		{
			return 50.0 - HeightMarginPx;
		}
	}

	public double FrameWidth
	{
		get
		{
			return 52.0 + 2.0 * SideMarginPx;
		}
	}

	public double FrameHeight
	{
		get
		{
			return 60.0 + 2.0 * HeightMarginPx;
		}
	}

	public double FrameSideHandleLeft
	{
		get
		{
			return 218.0 + SideMarginPx - 3.0;
		}
	}

	public double HeightHandleTop
	{
		get
		{
			return 50.0 - HeightMarginPx - 3.0;
		}
	}

	public PointCollection TopDimPoints
	{
		get
		{
			PointCollection points = new PointCollection
			{
				new System.Windows.Point(166.0, 50.0 - Math.Max(HeightMarginPx, 1.0)),
				new System.Windows.Point(166.0, 50.0)
			};
			points.Freeze();
			return points;
		}
	}

	public double TopDimOffset
	{
		get
		{
			return SideMarginPx + 7.0;
		}
	}

	public void ApplyDimension(string x, double y, double z, double aa)
	{
		// The key x is matched against the same table strings the setters use as property names;
		// any other key returns without change. Side adds z times 20 mm per pixel, height
		// subtracts aa times 20, and depth adds aa times 25, each starting from y. The result is
		// rounded to 10 mm and clamped at 0. Example for side: y = 200 and z = 3.4 give 268, which
		// rounds to 270.
		double margin;
		if (!(x == StringTable.GetString42()))
		{
			if (!(x == StringTable.GetString51()))
			{
				if (!(x == StringTable.GetString57()))
				{
					return;
				}
				margin = y + aa * 25.0;
			}
			else
			{
				margin = y - aa * 20.0;
			}
		}
		else
		{
			margin = y + z * 20.0;
		}
		// Formats with the current culture. The string then goes through the normal property
		// setter, so the preview updates as well.
		string marginText = Math.Max(0.0, Math.Round(margin / 10.0) * 10.0).ToString(StringTable.GetString67(), System.Globalization.CultureInfo.CurrentCulture);
		if (x == StringTable.GetString42())
		{
			SideMargin = marginText;
		}
		else if (x == StringTable.GetString51())
		{
			HeightMargin = marginText;
		}
		else
		{
			Depth = marginText;
		}
	}

	/// <summary>
	/// Returns the current parsed value, clamped at 0, with the same fallbacks Build uses: 200 for
	/// side, 300 for height and 400 for depth. An unknown key gives 0.
	/// </summary>
	public double GetMarginLimit(string x)
	{
		if (!(x == StringTable.GetString42()))
		{
			if (x == StringTable.GetString51())
			{
				return Math.Max(0.0, ParseNumber(_heightMargin, 300.0));
			}
			if (x == StringTable.GetString57())
			{
				return Math.Max(0.0, ParseNumber(_depth, 400.0));
			}
			return 0.0;
		}
		return Math.Max(0.0, ParseNumber(_sideMargin, 200.0));
	}

	public string ScopeText
	{
		get
		{
			return _scopeText;
		}
		private set
		{
			SetField(ref _scopeText, value, StringTable.GetString68());
		}
	}

	public bool NoRooms
	{
		get
		{
			return _rooms.Count == 0;
		}
	}

	public string StatusText
	{
		get
		{
			return _statusText;
		}
		private set
		{
			SetField(ref _statusText, value, StringTable.GetString69());
		}
	}

	public bool WatchOwnEdits => false;

	public bool CanBuild
	{
		get
		{
			// Building needs at least one room and, for Existing placement, a valid sheet. The
			// title block is not checked.
			if (_rooms.Count == 0)
			{
				return false;
			}
			if (_placement == RoomScope.Existing && (_sheetId == null || _sheetId == ElementId.InvalidElementId))
			{
				return false;
			}
			return true;
		}
	}

	public event PropertyChangedEventHandler PropertyChanged;

	public RoomSheetViewModel(UIDocument x)
	{
		_uidoc = x;
		// A null UIDocument leaves _doc null, and LoadSelection then fills in empty-scope text.
		_doc = x?.Document;
		PlacementOptions = new List<ChoiceItem<RoomScope>>
		{
			new ChoiceItem<RoomScope>(RoomScope.None, StringTable.GetString28()),
			new ChoiceItem<RoomScope>(RoomScope.Existing, StringTable.GetString29()),
			new ChoiceItem<RoomScope>(RoomScope.OneNew, StringTable.GetString30()),
			new ChoiceItem<RoomScope>(RoomScope.PerRoom, StringTable.GetString31())
		};
		SheetOptions = new ObservableCollection<ChoiceItem<ElementId>>(from s in ViewBuilder.GetSortedSheets(_doc)
			select new ChoiceItem<ElementId>(s.Id, GetSheetLabel(s)));
		TitleBlockOptions = new ObservableCollection<ChoiceItem<ElementId>>(from b in ViewBuilder.GetSortedFamilySymbols(_doc)
			select new ChoiceItem<ElementId>(b.Id, GetTitleBlockLabel(b)));
		// Defaults are written straight into the fields, bypassing the setters, so no choice is
		// marked and no note is recorded.
		_sheetId = ((SheetOptions.Count > 0) ? SheetOptions[0].Value : ElementId.InvalidElementId);
		_titleBlockId = ((TitleBlockOptions.Count > 0) ? TitleBlockOptions[0].Value : ElementId.InvalidElementId);
		AddSelectionCommand = new RelayCommand(ExecuteAddSelection, null);
		// BuildCommand is enabled through CanExecuteBuild, which is CanBuild. AddSelectionCommand
		// is created with no CanExecute.
		BuildCommand = new RelayCommand(ExecuteBuild, CanExecuteBuild);
		LoadSelection();
	}

	/// <summary>
	/// Notifies the build-related properties. InvalidateRequerySuggested then makes WPF re-ask
	/// CanExecuteBuild.
	/// </summary>
	private void RaiseBuildState()
	{
		OnPropertyChanged(StringTable.GetString70());
		OnPropertyChanged(StringTable.GetString71());
		OnPropertyChanged(StringTable.GetString72());
		CommandManager.InvalidateRequerySuggested();
	}

	private void LoadSelection()
	{
		List<Room> selected = new List<Room>();
		if (_doc == null)
		{
			_rooms.Reset(selected);
			ScopeText = StringTable.GetString73();
			RaiseBuildState();
			return;
		}
		try
		{
			// Keeps only selected elements that are Rooms and that RoomFilters does not exclude.
			// The empty catch swallows any failure and keeps whatever was collected before it.
			ICollection<ElementId> elementIds = _uidoc.Selection.GetElementIds();
			foreach (ElementId id in elementIds)
			{
				if (_doc.GetElement(id) is Room room && !RoomFilters.IsExcluded(room))
				{
					selected.Add(room);
				}
			}
		}
		catch
		{
		}
		_rooms.Reset(selected);
		// A fresh set has nothing left to report, so earlier notes are discarded.
		_told.Clear();
		UpdateScopeText();
	}

	private void UpdateScopeText()
	{
		ScopeText = ((_rooms.Count == 0) ? StringTable.GetString76() : (StringTable.GetString74() + _rooms.Count.ToString() + StringTable.GetString75()));
		RaiseBuildState();
	}

	private int PurgeDeletedRooms()
	{
		// The id snapshot taken before removal lets the set difference name exactly which rooms
		// were dropped.
		List<long> idsBefore = GetRoomIds();
		int removed = _rooms.RemoveDeleted();
		if (removed > 0)
		{
			_told.Note(StringTable.GetString77(), idsBefore.Except(GetRoomIds()));
			UpdateScopeText();
		}
		return removed;
	}

	private int PurgeExcludedRooms()
	{
		List<long> idsBefore = GetRoomIds();
		// Also updates scope text only through its callers; Build and ModelChanged each call
		// UpdateScopeText after it.
		int removed = _rooms.RemoveWhere((Room x) => RoomFilters.IsExcluded(x), true);
		if (removed > 0)
		{
			_told.Note(StringTable.GetString78(), idsBefore.Except(GetRoomIds()));
		}
		return removed;
	}

	private List<long> GetRoomIds()
	{
		return _rooms.Ids.Select((ElementId x) => global::B.ElementIdConverter.ToLong(x)).ToList();
	}

	public void ModelChanged(global::a.ModelChange x)
	{
		if (_doc == null || x == null)
		{
			return;
		}
		string roomsStatus = null;
		// Applies the model change to the room set, with exclusion as the filter. Deleted ids are
		// noted and restored ids forgotten. Rooms are rechecked for exclusion only when the change
		// reports modifications.
		global::a.ChangeResult result = _rooms.Apply(x, (Room rm) => !RoomFilters.IsExcluded(rm));
		_told.Note(StringTable.GetString77(), result.Deleted);
		_told.Forget(result.Restored);
		int excluded = (result.Modified ? PurgeExcludedRooms() : 0);
		if (result.Any || excluded > 0)
		{
			UpdateScopeText();
			// The room status is built only when something changed. Null parts leave the previous
			// StatusText in place when nothing at all has changed.
			roomsStatus = Labels.FormatStatus(result.Deleted.Count, result.Restored.Count, excluded, _rooms.Count);
		}
		string sheetsStatus = null;
		// Sheet choices are refreshed on a whole-model change, when a listed sheet is touched, or
		// when any ViewSheet is touched.
		if (x.Whole || x.Touches(SheetOptions.Select((ChoiceItem<ElementId> o) => o.Value)) || x.Touches(typeof(ViewSheet)))
		{
			sheetsStatus = RefreshSheetOptions();
		}
		string titleBlocksStatus = null;
		if (x.Whole || x.Touches(TitleBlockOptions.Select((ChoiceItem<ElementId> o) => o.Value)) || x.Touches(CreateTitleBlockTypeFilter()))
		{
			titleBlocksStatus = RefreshTitleBlockOptions();
		}
		string status = Labels.ConcatParts(roomsStatus, sheetsStatus, titleBlocksStatus);
		if (status != null)
		{
			StatusText = status;
		}
	}

	private static ElementFilter CreateTitleBlockTypeFilter()
	{
		// Matches title block types, not placed title block instances.
		return new LogicalAndFilter(new ElementIsElementTypeFilter(), new ElementCategoryFilter(BuiltInCategory.OST_TitleBlocks));
	}

	private static string GetSheetLabel(ViewSheet sheet)
	{
		return sheet.SheetNumber + StringTable.GetString79() + sheet.Name;
	}

	private static string GetTitleBlockLabel(FamilySymbol symbol)
	{
		if (symbol.Family == null)
		{
			return symbol.Name;
		}
		return symbol.Family.Name + StringTable.GetString80() + symbol.Name;
	}

	private static string FindDisplay(IEnumerable<ChoiceItem<ElementId>> options, ElementId id)
	{
		// Display text of the first option with the given id, or an empty string when none
		// matches.
		return options.Where((ChoiceItem<ElementId> o) => o.Value == id).Select((ChoiceItem<ElementId> o) => o.Display).FirstOrDefault() ?? string.Empty;
	}

	private void PickRooms()
	{
		// Picking needs both an owner window and a UI document; otherwise the call does nothing.
		if (OwnerWindow == null || _uidoc == null)
		{
			return;
		}
		AlraDex.Core.Views.ModelPicker.PickResult pickResult = AlraDex.Core.Views.ModelPicker.Pick(OwnerWindow, _uidoc, StringTable.GetString81(), new AlraDex.Core.Views.ModelPicker.CategoryFilter(BuiltInCategory.OST_Rooms));
		if (!string.IsNullOrEmpty(pickResult.Error))
		{
			AlraDex.Core.Views.TelretiaDialog.Message(OwnerWindow, StringTable.GetString82() + Environment.NewLine + Environment.NewLine + pickResult.Error, StringTable.GetString83());
		}
		else if (pickResult.Changed)
		{
			// A changed pick reloads from the current selection, which replaces the whole room
			// set.
			LoadSelection();
		}
	}

	private void Build()
	{
		// Views are built only from an active plan view; any other view shows a message and stops.
		ViewPlan viewPlan = (_uidoc != null) ? (_uidoc.ActiveView as ViewPlan) : null;
		if (viewPlan == null)
		{
			AlraDex.Core.Views.TelretiaDialog.Message(OwnerWindow, StringTable.GetString84(), StringTable.GetString83());
			return;
		}
		// Deleted rooms are purged first, then excluded ones. The deleted purge updates scope text
		// itself, and the excluded purge relies on the call below.
		int deleted = PurgeDeletedRooms();
		int excluded = PurgeExcludedRooms();
		if (excluded > 0)
		{
			UpdateScopeText();
		}
		// If nothing remains, the notes are dropped. A status is shown only when the purge itself
		// emptied the set.
		if (_rooms.Count == 0)
		{
			_told.Drop();
			if (deleted > 0 || excluded > 0)
			{
				StatusText = StringTable.GetString85();
			}
			return;
		}
		double sideMarginMm;
		string error;
		// Each field is parsed in turn with fallbacks of 200, 300 and 400. The first failure shows
		// its error and cancels the build.
		if (!NumberParser.TryParseField(_sideMargin, StringTable.GetString86(), 200.0, out sideMarginMm, out error))
		{
			AlraDex.Core.Views.TelretiaDialog.Message(OwnerWindow, error, StringTable.GetString83());
			return;
		}
		double heightMarginMm;
		if (!NumberParser.TryParseField(_heightMargin, StringTable.GetString87(), 300.0, out heightMarginMm, out error))
		{
			AlraDex.Core.Views.TelretiaDialog.Message(OwnerWindow, error, StringTable.GetString83());
			return;
		}
		double depthMm;
		if (!NumberParser.TryParseField(_depth, StringTable.GetString88(), 400.0, out depthMm, out error))
		{
			AlraDex.Core.Views.TelretiaDialog.Message(OwnerWindow, error, StringTable.GetString83());
			return;
		}
		SheetSettings settings = new SheetSettings
		{
			Kind = _kind,
			Placement = _placement,
			SheetId = _sheetId,
			TitleBlockId = _titleBlockId,
			SideMarginMm = sideMarginMm,
			HeightMarginMm = heightMarginMm,
			DepthMm = depthMm,
			NamePattern = _namePattern
		};
		ViewBuilder.BuildReport report = ViewBuilder.Build(_doc, viewPlan, _rooms.Items, settings);
		// Sheet and title-block notes are included only when the current placement uses them.
		StatusText = Labels.ConcatParts(_told.Take(), NeedsSheet ? _sheetTold.Take() : null, NeedsTitleBlock ? _titleTold.Take() : null, report.Summary);
		// New sheets are listed again, so the sheet choices include them.
		if (report.Sheets > 0)
		{
			string sheetsStatus = RefreshSheetOptions();
			if (sheetsStatus != null)
			{
				StatusText = Labels.ConcatParts(StatusText, sheetsStatus);
			}
		}
		// A dialog appears only when there are failures or notes.
		if (report.Failures.Count == 0 && report.Notes.Count == 0)
		{
			return;
		}
		string message = StatusText;
		if (report.Failures.Count > 0)
		{
			message = message + Environment.NewLine + Environment.NewLine + StringTable.GetString89() + report.Failures.Count + Environment.NewLine + string.Join(Environment.NewLine, report.Failures.Take(10));
		}
		if (report.Notes.Count > 0)
		{
			// Failures are capped at 10 lines and notes at 15, with a count for the rest. Example:
			// 23 notes show 15 lines plus a remaining count of 8.
			message = message + Environment.NewLine + Environment.NewLine + StringTable.GetString90() + Environment.NewLine + string.Join(Environment.NewLine, report.Notes.Take(15)) + ((report.Notes.Count > 15) ? (Environment.NewLine + StringTable.GetString92() + (report.Notes.Count - 15)) : StringTable.GetString91());
		}
		AlraDex.Core.Views.TelretiaDialog.Message(OwnerWindow, message, StringTable.GetString83());
	}

	private static double ParseNumber(string text, double fallback)
	{
		return NumberParser.ParseOrDefault(text, fallback);
	}

	private void OnPropertyChanged(string propertyName)
	{
		this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}

	/// <summary>
	/// Callers pass table names explicitly rather than relying on CallerMemberName. The false
	/// result for an equal value lets setters skip their dependent notifications.
	/// </summary>
	private bool SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
	{
		if (EqualityComparer<T>.Default.Equals(field, value))
		{
			return false;
		}
		field = value;
		OnPropertyChanged(name);
		return true;
	}

	private void ExecuteAddSelection(object parameter)
	{
		PickRooms();
	}

	private void ExecuteBuild(object parameter)
	{
		Build();
	}

	private bool CanExecuteBuild(object parameter)
	{
		return CanBuild;
	}
}
