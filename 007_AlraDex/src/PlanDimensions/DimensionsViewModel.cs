/*
 * Backs a six-tab window that places plan dimensions for floor-plan walls, walls, floors, columns,
 * piles and area reinforcement. The constructor copies the saved settings into bindable fields and
 * fills the per-tab element sets from the current Revit selection. The pick commands fill those
 * sets from the host model, or fill per-tab link registries with elements chosen inside loaded
 * links. ModelChanged drops deleted elements and vanished links and resyncs the dimension-type
 * list. Build writes the fields back into the settings, checks them, merges host and linked
 * elements for the selected tab and passes them to the matching PlanDimensioner method. The tab
 * number 0–5 is the shared key into Kinds, _linked, _told, Stores() and every switch, so their
 * order must stay aligned.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using B;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.Dimensions;

namespace PlanDimensions
{
    /// <summary>
    /// Implements INotifyPropertyChanged for WPF binding and IWatchesModel so the host can push
    /// model edits into ModelChanged while the window is open.
    /// </summary>
    public class DimensionsViewModel : INotifyPropertyChanged, IWatchesModel
    {
        private const string DialogTitle = "AlraDex: Размеры на плане";
        private const string PickLinkedButton = "Выбрать в связи";
        /// <summary>
        /// Upper limit in millimetres for the minimum wall thickness and the pile grouping distance
        /// in StoreSettings.
        /// </summary>
        private const double MaxModelMm = 100000d;
        /// <summary>
        /// Upper limit in millimetres for the wall and floor merge distances.
        /// </summary>
        private const double MaxMergeMm = 1000d;

        /// <summary>
        /// May be null; every entry point checks it or its Document before touching Revit.
        /// </summary>
        private readonly UIDocument _uidoc;
        /// <summary>
        /// Loaded once in the constructor; the window fields are copied back into it only by
        /// StoreSettings, which also saves it.
        /// </summary>
        private readonly PlanDimSettings _settings;

        /// <summary>
        /// Indexed by tab number, so entries 0 and 1 are both walls (floor-plan walls and wall
        /// axes). Fits tests the runtime type and Categories narrows by category; columns and piles
        /// share OST_StructuralColumns, so a structural column fits both index 3 and index 4.
        /// </summary>
        private static readonly PickKind[] Kinds =
        {
            new PickKind
            {
                Prompt = Strings.WallsKindPrompt,
                Categories = new[] { BuiltInCategory.OST_Walls },
                Fits = element => element is Wall
            },
            new PickKind
            {
                Prompt = Strings.WallsKindPrompt,
                Categories = new[] { BuiltInCategory.OST_Walls },
                Fits = element => element is Wall
            },
            new PickKind
            {
                Prompt = Strings.FloorsKindPrompt,
                Categories = new[] { BuiltInCategory.OST_Floors },
                Fits = element => element is Floor
            },
            new PickKind
            {
                Prompt = Strings.ColumnsKindPrompt,
                Categories = new[] { BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns },
                Fits = element => element is FamilyInstance
            },
            new PickKind
            {
                Prompt = Strings.PilesKindPrompt,
                Categories = new[] { BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFoundation },
                Fits = element => element is FamilyInstance
            },
            new PickKind
            {
                Prompt = Strings.AreasKindPrompt,
                Categories = new[] { BuiltInCategory.OST_AreaRein },
                Fits = element => element is AreaReinforcement
            }
        };

        /// <summary>
        /// Order matters: settings load before the fields are filled, Types before the saved type
        /// is looked up, TakeSelection before RefreshScopes so the first scope texts count the
        /// selection, and Sketch last.
        /// </summary>
        public DimensionsViewModel(UIDocument uidoc)
        {
            _uidoc = uidoc;
            _settings = PlanDimSettingsStore.Load();

            // Writes the backing field directly, so a settings-load problem shows as the first
            // status without raising notifications during construction.
            string problem = PlanDimSettingsStore.TakeProblem();
            if (!string.IsNullOrEmpty(problem))
                _statusText = problem;

            // Each setter below raises PropertyChanged and calls Sketch?.OnSettingChanged; Sketch
            // is still null here, so only the notification fires.
            FpGrids = _settings.FloorPlan.DimGrids;
            FpOpenings = _settings.FloorPlan.DimOpenings;
            // Millimetre values are held as text so the user can type freely; they are parsed and
            // range-checked only in StoreSettings.
            FpOffset = FormatMm(_settings.FloorPlan.OffsetMm);
            FpMinThickness = FormatMm(_settings.FloorPlan.MinThicknessMm);
            FpExcludeType = _settings.FloorPlan.ExcludeTypeText;
            FpExcludeMaterial = _settings.FloorPlan.ExcludeMaterialText;

            WCross = _settings.Walls.Cross;
            WCrossToGrid = _settings.Walls.CrossToGrid;
            WLong = _settings.Walls.Longitudinal;
            WLongToGrid = _settings.Walls.LongitudinalToGrid;
            WOpenings = _settings.Walls.Openings;
            WOffset = FormatMm(_settings.Walls.OffsetMm);
            WMerge = FormatMm(_settings.Walls.MergeCloserThanMm);
            // Radio-button index: 0 means HorizontalBelow is true, 1 means false; StoreSettings
            // maps it back with == 0.
            WHorizontal = _settings.Walls.HorizontalBelow ? 0 : 1;
            WVertical = _settings.Walls.VerticalLeft ? 0 : 1;

            FlOpenings = _settings.Floors.Openings;
            FlGrids = _settings.Floors.ToGrids;
            FlOffset = FormatMm(_settings.Floors.OffsetMm);
            FlMerge = FormatMm(_settings.Floors.MergeCloserThanMm);
            FlHorizontal = _settings.Floors.HorizontalBelow ? 0 : 1;
            FlVertical = _settings.Floors.VerticalLeft ? 0 : 1;

            CGrids = _settings.Columns.ToGrids;
            COffset = FormatMm(_settings.Columns.OffsetMm);
            CHorizontal = _settings.Columns.HorizontalBelow ? 0 : 1;
            CVertical = _settings.Columns.VerticalLeft ? 0 : 1;

            // 0 selects ToEvery, 1 clears it; StoreSettings converts back the same way.
            PLinkage = _settings.Piles.ToEvery ? 0 : 1;
            PGroupDistance = FormatMm(_settings.Piles.GroupDistanceMm);
            PGrids = _settings.Piles.ToGrids;
            POffset = FormatMm(_settings.Piles.OffsetMm);
            PHorizontal = _settings.Piles.HorizontalBelow ? 0 : 1;
            PVertical = _settings.Piles.VerticalLeft ? 0 : 1;

            AGrids = _settings.Areas.ToGrids;
            AOffset = FormatMm(_settings.Areas.OffsetMm);
            AHorizontal = _settings.Areas.HorizontalBelow ? 0 : 1;
            AVertical = _settings.Areas.VerticalLeft ? 0 : 1;

            Types = DimensionTypeOption.LoadAll(uidoc?.Document);
            // Falls back to the first option when no option carries the saved title. Assigning the
            // field skips the SelectedType setter, so the remembered choice is not forgotten at
            // startup.
            _selectedType = Types.FirstOrDefault(type => type.Title == _settings.DimensionType) ?? Types[0];

            FpPickCommand = new CommandWrapper(PickFloorPlanWalls, null);
            WPickCommand = new CommandWrapper(PickWalls, null);
            FlPickCommand = new CommandWrapper(PickFloors, null);
            CPickCommand = new CommandWrapper(PickColumns, null);
            PPickCommand = new CommandWrapper(PickPiles, null);
            APickCommand = new CommandWrapper(PickAreas, null);
            // Picks into the link registry of whichever tab is selected when the command runs.
            LinkPickCommand = new CommandWrapper(parameter => PickLinkedElements(), null);
            // Build can run only while HasWork is true for the selected tab; CanExecute is
            // requeried after tab changes and after RefreshScopes.
            BuildCommand = new CommandWrapper(parameter => Build(), parameter => HasWork());

            TakeSelection();
            RefreshScopes();
            // Created last because SketchView receives this view model and is refreshed from Raise
            // on every later property change.
            Sketch = new SketchView(this);
        }

        #region Окно-эскиз

        /// <summary>
        /// Set by the code that shows the window; the pick methods do nothing while it is null,
        /// since pickers and dialogs need an owner.
        /// </summary>
        public Window OwnerWindow { get; set; }

        public SketchView Sketch { get; }

        #endregion

        #region Кнопки выбора

        public string PickButtonText => Strings.PikButtonText;
        public string PickLinkedText => Strings.PikLinkedText;
        public string PickLinkedHint => Strings.PikLinkedHint;

        /// <summary>
        /// True when LinkReader cannot read links, so the window shows LinkNote.
        /// </summary>
        public bool ShowLinkNote => !LinkReader.LinksReadable;
        public string LinkNote => Strings.LinkNote;

        public ICommand LinkPickCommand { get; }
        public ICommand FpPickCommand { get; }
        public ICommand WPickCommand { get; }
        public ICommand FlPickCommand { get; }
        public ICommand CPickCommand { get; }
        public ICommand PPickCommand { get; }
        public ICommand APickCommand { get; }
        public ICommand BuildCommand { get; }
        #endregion

        #region Поля ввода размера

        private int _selectedTab;

        /// <summary>
        /// Tab number 0–5 matching the indices of Kinds, _linked and _told.
        /// </summary>
        public int SelectedTab
        {
            get => _selectedTab;
            set
            {
                // Set returns false when the value is unchanged, so repeated assignments skip the
                // notifications below.
                if (!Set(ref _selectedTab, value))
                    return;

                Raise(nameof(ShowFloorPlan));
                Raise(nameof(ShowWalls));
                Raise(nameof(ShowFloors));
                Raise(nameof(ShowColumns));
                Raise(nameof(ShowPiles));
                Raise(nameof(ShowAreas));
                // NothingPicked and Build's CanExecute depend on the tab through HasWork, so both
                // must be refreshed after a switch.
                Raise(nameof(NothingPicked));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Each Show flag is true for exactly one tab number; a value outside 0–5 hides every
        /// panel.
        /// </summary>
        public bool ShowFloorPlan => _selectedTab == 0;
        public bool ShowWalls => _selectedTab == 1;
        public bool ShowFloors => _selectedTab == 2;
        public bool ShowColumns => _selectedTab == 3;
        public bool ShowPiles => _selectedTab == 4;
        public bool ShowAreas => _selectedTab == 5;

        /// <summary>Ничего не поднято: НИ из открытой модели, НИ из связанной.</summary>
        public bool NothingPicked => !HasWork();

        private bool _fpGrids;

        public bool FpGrids
        {
            get => _fpGrids;
            set => Set(ref _fpGrids, value);
        }

        private bool _fpOpenings;

        public bool FpOpenings
        {
            get => _fpOpenings;
            set => Set(ref _fpOpenings, value);
        }

        /// <summary>
        /// Raw text of the floor-plan offset; a value outside 0–500 mm is reported by Build and the
        /// previous saved offset is kept.
        /// </summary>
        private string _fpOffset;

        public string FpOffset
        {
            get => _fpOffset;
            set => Set(ref _fpOffset, value);
        }

        /// <summary>
        /// Raw text of the minimum wall thickness; accepted range is 0 to MaxModelMm.
        /// </summary>
        private string _fpMinThickness;

        public string FpMinThickness
        {
            get => _fpMinThickness;
            set => Set(ref _fpMinThickness, value);
        }

        private string _fpExcludeType;

        public string FpExcludeType
        {
            get => _fpExcludeType;
            set => Set(ref _fpExcludeType, value);
        }

        private string _fpExcludeMaterial;

        public string FpExcludeMaterial
        {
            get => _fpExcludeMaterial;
            set => Set(ref _fpExcludeMaterial, value);
        }

        private bool _wCross;

        public bool WCross
        {
            get => _wCross;
            set => Set(ref _wCross, value);
        }

        private bool _wCrossToGrid;

        public bool WCrossToGrid
        {
            get => _wCrossToGrid;
            set => Set(ref _wCrossToGrid, value);
        }

        private bool _wLong;

        public bool WLong
        {
            get => _wLong;
            set => Set(ref _wLong, value);
        }

        private bool _wLongToGrid;

        public bool WLongToGrid
        {
            get => _wLongToGrid;
            set => Set(ref _wLongToGrid, value);
        }

        private bool _wOpenings;

        public bool WOpenings
        {
            get => _wOpenings;
            set => Set(ref _wOpenings, value);
        }

        /// <summary>
        /// Raw text of the wall merge distance; accepted range is 0 to MaxMergeMm.
        /// </summary>
        private string _wMerge;

        public string WMerge
        {
            get => _wMerge;
            set => Set(ref _wMerge, value);
        }

        private string _wOffset;

        public string WOffset
        {
            get => _wOffset;
            set => Set(ref _wOffset, value);
        }

        /// <summary>
        /// Radio index for horizontal placement: 0 maps to HorizontalBelow.
        /// </summary>
        private int _wHorizontal;

        public int WHorizontal
        {
            get => _wHorizontal;
            set => Set(ref _wHorizontal, value);
        }

        /// <summary>
        /// Radio index for vertical placement: 0 maps to VerticalLeft.
        /// </summary>
        private int _wVertical;

        public int WVertical
        {
            get => _wVertical;
            set => Set(ref _wVertical, value);
        }

        private bool _flOpenings;

        public bool FlOpenings
        {
            get => _flOpenings;
            set => Set(ref _flOpenings, value);
        }

        private bool _flGrids;

        public bool FlGrids
        {
            get => _flGrids;
            set => Set(ref _flGrids, value);
        }

        private string _flMerge;

        public string FlMerge
        {
            get => _flMerge;
            set => Set(ref _flMerge, value);
        }

        private string _flOffset;

        public string FlOffset
        {
            get => _flOffset;
            set => Set(ref _flOffset, value);
        }

        private int _flHorizontal;

        public int FlHorizontal
        {
            get => _flHorizontal;
            set => Set(ref _flHorizontal, value);
        }

        private int _flVertical;

        public int FlVertical
        {
            get => _flVertical;
            set => Set(ref _flVertical, value);
        }

        private bool _cGrids;

        public bool CGrids
        {
            get => _cGrids;
            set => Set(ref _cGrids, value);
        }

        private string _cOffset;

        public string COffset
        {
            get => _cOffset;
            set => Set(ref _cOffset, value);
        }

        private int _cHorizontal;

        public int CHorizontal
        {
            get => _cHorizontal;
            set => Set(ref _cHorizontal, value);
        }

        private int _cVertical;

        public int CVertical
        {
            get => _cVertical;
            set => Set(ref _cVertical, value);
        }

        /// <summary>
        /// Radio index for pile linkage: 0 maps to Piles.ToEvery.
        /// </summary>
        private int _pLinkage;

        public int PLinkage
        {
            get => _pLinkage;
            set => Set(ref _pLinkage, value);
        }

        /// <summary>
        /// Raw text of the pile grouping distance; accepted range is 0 to MaxModelMm.
        /// </summary>
        private string _pGroupDistance;

        public string PGroupDistance
        {
            get => _pGroupDistance;
            set => Set(ref _pGroupDistance, value);
        }

        private bool _pGrids;

        public bool PGrids
        {
            get => _pGrids;
            set => Set(ref _pGrids, value);
        }

        private string _pOffset;

        public string POffset
        {
            get => _pOffset;
            set => Set(ref _pOffset, value);
        }

        private int _pHorizontal;

        public int PHorizontal
        {
            get => _pHorizontal;
            set => Set(ref _pHorizontal, value);
        }

        private int _pVertical;

        public int PVertical
        {
            get => _pVertical;
            set => Set(ref _pVertical, value);
        }

        private bool _aGrids;

        public bool AGrids
        {
            get => _aGrids;
            set => Set(ref _aGrids, value);
        }

        private string _aOffset;

        public string AOffset
        {
            get => _aOffset;
            set => Set(ref _aOffset, value);
        }

        private int _aHorizontal;

        public int AHorizontal
        {
            get => _aHorizontal;
            set => Set(ref _aHorizontal, value);
        }

        private int _aVertical;

        public int AVertical
        {
            get => _aVertical;
            set => Set(ref _aVertical, value);
        }

        #endregion

        #region Тип размера

        /// <summary>
        /// Filled by DimensionTypeOption.LoadAll and later edited in place by SyncList, so bindings
        /// keep the same collection instance.
        /// </summary>
        public ObservableCollection<DimensionTypeOption> Types { get; }

        /// <summary>
        /// Passed to DimensionTypeOption.Mend when the type list is resynced; cleared whenever the
        /// user picks a type by hand.
        /// </summary>
        private readonly RememberedChoice<long> _typeChoice = new RememberedChoice<long>();

        /// <summary>
        /// Holds the message about the dimension type, read out by Build through Take alongside the
        /// build summary.
        /// </summary>
        private readonly KeyedLabelCache<long> _typeTold
            = new KeyedLabelCache<long>(null, TextJoiner.Join, null);

        /// <summary>
        /// One label cache per tab, in Stores() order; ModelChanged and PruneCurrent report removed
        /// element ids into it, and Build reads it out with Take.
        /// </summary>
        private readonly KeyedLabelCache<long>[] _told = Enumerable.Range(0, 6)
            .Select(index => LabelFormatter.CreateKeyedCache(Strings.RemovedLabel))
            .ToArray();

        /// <summary>
        /// True only while SyncList edits Types, so values the bound list pushes into SelectedType
        /// during that edit are ignored.
        /// </summary>
        private bool _syncingTypes;

        private DimensionTypeOption _selectedType;

        public DimensionTypeOption SelectedType
        {
            get => _selectedType;
            set
            {
                // Drops writes made while the list is being resynced; SyncTypes sets the field
                // itself afterwards.
                if (_syncingTypes)
                    return;

                if (!Set(ref _selectedType, value))
                    return;

                // A manual choice replaces any remembered choice and resets the type message.
                _typeChoice.Forget();
                _typeTold.Reset(Strings.TypeReturned);
            }
        }

        #endregion

        #region Выбор элементов

        /// <summary>
        /// The floor-plan and wall tabs keep separate sets of the same type; a selected host wall
        /// is added to both.
        /// </summary>
        private readonly ElementSet<Wall> _fpWalls = new ElementSet<Wall>();
        private readonly ElementSet<Wall> _walls = new ElementSet<Wall>();
        private readonly ElementSet<Floor> _floors = new ElementSet<Floor>();
        private readonly ElementSet<FamilyInstance> _columns = new ElementSet<FamilyInstance>();
        private readonly ElementSet<FamilyInstance> _piles = new ElementSet<FamilyInstance>();
        private readonly ElementSet<AreaReinforcement> _areas = new ElementSet<AreaReinforcement>();

        /// <summary>
        /// One registry per tab, holding (link instance id, element id inside the link) keys with
        /// the link name.
        /// </summary>
        private readonly LinkedElementRegistry[] _linked = Enumerable.Range(0, 6)
            .Select(index => new LinkedElementRegistry())
            .ToArray();

        /// <summary>
        /// Yields the six host sets in tab order; PruneCurrent indexes it by tab number and
        /// ModelChanged pairs it with _told by position.
        /// </summary>
        private IEnumerable<ElementGroup> Stores()
        {
            yield return _fpWalls;
            yield return _walls;
            yield return _floors;
            yield return _columns;
            yield return _piles;
            yield return _areas;
        }

        /// <summary>Раскладывает текущий выбор в модели и в связях по вкладкам.</summary>
        private void TakeSelection()
        {
            // Without a document there is nothing selected, so the sets stay empty.
            if (_uidoc?.Document == null)
                return;

            // Any exception ends the sort silently, keeping whatever was added before it; the
            // window still opens.
            try
            {
                var links = new LinkDocumentInfo(_uidoc.Document);

                foreach (LinkedItem item in LinkReader.GetSelection(_uidoc, links))
                {
                    Element element = item.Element;

                    if (element == null)
                        continue;

                    if (item.InLink)
                    {
                        // Registry keys use the link instance id as a long, the same form
                        // PickLinkedElements stores.
                        long linkId = ElementIdConverter.ToLong(item.Link.Id);
                        string linkName = links.NameOf(item.Link);

                        // A linked element is registered in every tab whose kind it fits, e.g. a
                        // wall in tabs 0 and 1, a structural column in tabs 3 and 4.
                        for (int index = 0; index < Kinds.Length; index++)
                        {
                            if (Kinds[index].Fits(element) && MatchesCategory(element, Kinds[index].Categories))
                                _linked[index].TryAdd(linkId, item.Number, linkName);
                        }
                    }
                    else if (element is Wall wall)
                    {
                        // Host walls fill both wall tabs, mirroring the duplicated wall kind in
                        // Kinds.
                        _fpWalls.Add(wall);
                        _walls.Add(wall);
                    }
                    else if (element is Floor floor)
                    {
                        _floors.Add(floor);
                    }
                    else if (element is AreaReinforcement area)
                    {
                        _areas.Add(area);
                    }
                    else if (element is FamilyInstance instance && instance.Category != null)
                    {
                        // Instances with no category are skipped by the condition above, so this
                        // Id read has a target.
                        ElementId category = instance.Category.Id;

                        // Both checks can be true: a structural column lands in both the column
                        // set and the pile set.
                        if (category == new ElementId(BuiltInCategory.OST_Columns)
                            || category == new ElementId(BuiltInCategory.OST_StructuralColumns))
                            _columns.Add(instance);

                        if (category == new ElementId(BuiltInCategory.OST_StructuralColumns)
                            || category == new ElementId(BuiltInCategory.OST_StructuralFoundation))
                            _piles.Add(instance);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds all six scope texts from each registry's count plus its host set's count, then
        /// refreshes NothingPicked and Build's CanExecute, which depend on those counts.
        /// </summary>
        private void RefreshScopes()
        {
            FpScope = _linked[0].FormatSummary(Strings.WallsNoun, _fpWalls.Count, Strings.PikButtonText, Strings.PikLinkedText);
            WScope = _linked[1].FormatSummary(Strings.WallsNoun, _walls.Count, Strings.PikButtonText, Strings.PikLinkedText);
            FlScope = _linked[2].FormatSummary(Strings.FloorsNoun, _floors.Count, Strings.PikButtonText, Strings.PikLinkedText);
            CScope = _linked[3].FormatSummary(Strings.ColumnsNoun, _columns.Count, Strings.PikButtonText, Strings.PikLinkedText);
            PScope = _linked[4].FormatSummary(Strings.PilesNoun, _piles.Count, Strings.PikButtonText, Strings.PikLinkedText);
            AScope = _linked[5].FormatSummary(Strings.AreasNoun, _areas.Count, Strings.PikButtonText, Strings.PikLinkedText);

            Raise(nameof(NothingPicked));
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Returns true when the element's category id equals any of the given built-in categories;
        /// a missing category or any exception gives false.
        /// </summary>
        private static bool MatchesCategory(Element element, BuiltInCategory[] categories)
        {
            try
            {
                Category category = element.Category;
                return category != null && categories.Any(builtIn => category.Id == new ElementId(builtIn));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Нет взятого, нет выбора в связанном.</summary>
        private bool HasWork()
        {
            // Linked picks alone are enough; the range check keeps an out-of-range tab from
            // indexing _linked.
            if (_selectedTab >= 0 && _selectedTab < _linked.Length && _linked[_selectedTab].Count > 0)
                return true;

            // Otherwise the tab needs at least one host element; an unknown tab number has no
            // work.
            switch (_selectedTab)
            {
                case 0: return _fpWalls.Count > 0;
                case 1: return _walls.Count > 0;
                case 2: return _floors.Count > 0;
                case 3: return _columns.Count > 0;
                case 4: return _piles.Count > 0;
                case 5: return _areas.Count > 0;
                default: return false;
            }
        }

        /// <summary>
        /// Replaces, rather than extends, the link registry of the selected tab with the elements
        /// picked inside links.
        /// </summary>
        private void PickLinkedElements()
        {
            if (OwnerWindow == null || _uidoc?.Document == null)
                return;

            int index = _selectedTab;

            // The tab number doubles as the Kinds index, so anything outside 0–5 stops here.
            if (index < 0 || index >= Kinds.Length)
                return;

            Document host = _uidoc.Document;
            PickKind kind = Kinds[index];
            var links = new LinkDocumentInfo(host);

            // With no loaded link the picker is not opened; the status message differs depending
            // on whether unloaded links exist.
            if (links.Links.Count == 0)
            {
                StatusText = links.UnloadedLinks.Count > 0
                    ? "Ни одна связь не подгружена -- выбор делается через загруженную связь."
                    : "В проекте нет связей.";
                return;
            }

            // The filter restricts the picker to linked elements that pass the current tab's Fits
            // and category test.
            ModelPicker.RefPickResult picked = ModelPicker.PickReferences(OwnerWindow, _uidoc,
                                              ObjectType.LinkedElement,
                                              Strings.PikLinkedPrompt + kind.Prompt + Strings.PikLinkedPrompt2,
                                              new LinkedElementFilter(host, kind));

            // A picker error is shown in a dialog and leaves the registry as it was.
            if (!string.IsNullOrEmpty(picked.Error))
            {
                TelretiaDialog.Message(OwnerWindow,
                                  "Выбор объектов не удался." + Environment.NewLine + Environment.NewLine + picked.Error,
                                  Strings.Window);
                return;
            }

            // Cancelling keeps the previous linked picks.
            if (picked.Cancelled)
                return;

            var refs = new List<KeyValuePair<LinkedElementRegistry.ElementKey, string>>();

            // References whose host element is not a link instance, or that throw while being
            // read, are skipped one by one without stopping the loop.
            foreach (Reference reference in picked.References)
            {
                try
                {
                    if (!(host.GetElement(reference.ElementId) is RevitLinkInstance instance))
                        continue;

                    // Key is the link instance id plus the element id inside the link; the value
                    // is the link's display name for summaries.
                    refs.Add(new KeyValuePair<LinkedElementRegistry.ElementKey, string>(
                        new LinkedElementRegistry.ElementKey(ElementIdConverter.ToLong(instance.Id),
                                                             ElementIdConverter.ToLong(reference.LinkedElementId)),
                        links.NameOf(instance)));
                }
                catch
                {
                }
            }

            // Replaces the registry contents, so an empty pick clears the tab's linked elements.
            _linked[index].SetTo(refs);

            RefreshScopes();
            // The count shown is the registry count after SetTo.
            StatusText = _linked[index].Count == 0
                ? "Ничего не выбрано."
                : "Выбрано связанных: " + _linked[index].Count.ToString(CultureInfo.CurrentCulture) + ".";
        }

        /// <summary>Взятое в модели и выбранное в связях одной очередью; пропавшее из связей убирается.</summary>
        private List<LinkedElementRef> Merge<T>(ElementSet<T> store, int index, Document host, out string complained)
            where T : Element
        {
            // Host elements come first; any for which ForElement returns null is left out of the
            // queue.
            var items = store.Items.Select(element => LinkedElementRef.ForElement(element)).Where(item => item != null).ToList();
            var lost = new List<LinkedElementRegistry.ElementKey>();

            // Each registry key is resolved again through the host; a key whose link or element no
            // longer resolves, or no longer fits the tab's kind, is collected as lost.
            foreach (LinkedElementRegistry.ElementKey key in _linked[index].Items)
            {
                LinkedElementRef item = LinkedElementRef.FromIds(host, key.Link, key.Element);

                if (item == null || !Kinds[index].Fits(item.Element))
                {
                    lost.Add(key);
                    continue;
                }

                items.Add(item);
            }

            // The lost keys are formatted before removal so the message can still name them.
            complained = _linked[index].FormatList(lost);

            // Remove returns how many keys went; the scope texts are rebuilt only when the count
            // changed.
            if (_linked[index].Remove(lost) > 0)
                RefreshScopes();

            return items;
        }

        /// <summary>
        /// Shared flow for the six host pick commands: run the category-filtered picker, read the
        /// picked elements back, replace the tab's set, then refresh scopes and status.
        /// </summary>
        private void PickElements<T>(int index, Action<List<T>> replace, Action after, string prompt, params BuiltInCategory[] categories)
            where T : Element
        {
            if (OwnerWindow == null || _uidoc == null)
                return;

            ModelPicker.PickResult result = ModelPicker.Pick(
                               OwnerWindow, _uidoc, prompt, new ModelPicker.CategoryFilter(categories));

            if (!string.IsNullOrEmpty(result.Error))
            {
                TelretiaDialog.Message(OwnerWindow, "Выбор объектов не удался." + Environment.NewLine + Environment.NewLine + result.Error, Strings.Window);
                return;
            }

            // If the pick changed nothing, the set and the status stay as they were.
            if (!result.Changed)
                return;

            var details = new List<T>();

            try
            {
                // The picked elements are read back from the document's current selection; only
                // those of type T are kept, and any exception keeps what was gathered so far.
                foreach (ElementId id in _uidoc.Selection.GetElementIds())
                {
                    if (_uidoc.Document.GetElement(id) is T detail)
                        details.Add(detail);
                }
            }
            catch
            {
            }

            // Runs the caller's SetTo, so an empty result clears the tab's host set.
            replace(details);
            _told[index].Repeat();
            after();
            StatusText = result.Summary;
        }

        /// <summary>
        /// The index argument (0 here) must match the set named in the lambda and the tab number,
        /// because _told is indexed by it.
        /// </summary>
        private void PickFloorPlanWalls(object parameter)
            => PickElements<Wall>(0, d => _fpWalls.SetTo(d), RefreshScopes, Strings.FpPrompt,
            BuiltInCategory.OST_Walls);

        private void PickWalls(object parameter)
            => PickElements<Wall>(1, d => _walls.SetTo(d), RefreshScopes, Strings.W1Prompt,
            BuiltInCategory.OST_Walls);

        private void PickFloors(object parameter)
            => PickElements<Floor>(2, d => _floors.SetTo(d), RefreshScopes, Strings.FlPrompt,
            BuiltInCategory.OST_Floors);

        /// <summary>
        /// Columns accept both architectural and structural columns, the same pair Kinds uses at
        /// index 3.
        /// </summary>
        private void PickColumns(object parameter)
            => PickElements<FamilyInstance>(3, d => _columns.SetTo(d), RefreshScopes, Strings.CPrompt,
            BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns);

        /// <summary>
        /// Piles accept structural columns and structural foundations, the same pair Kinds uses at
        /// index 4.
        /// </summary>
        private void PickPiles(object parameter)
            => PickElements<FamilyInstance>(4, d => _piles.SetTo(d), RefreshScopes, Strings.PPrompt,
            BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFoundation);

        private void PickAreas(object parameter)
            => PickElements<AreaReinforcement>(5, d => _areas.SetTo(d), RefreshScopes, Strings.APrompt,
            BuiltInCategory.OST_AreaRein);

        /// <summary>
        /// Passes this view model to Scheme.Apply along with the given scheme text.
        /// </summary>
        public void ApplyScheme(string scheme)
        {
            Scheme.Apply(this, scheme);
        }

        /// <summary>Убирает из текущей вкладки удалённые элементы; возвращает их число.</summary>
        private int PruneCurrent()
        {
            // Records the tab's ids before pruning so the removed ones can be found afterwards,
            // e.g. before {10, 11, 12} and after {10, 12} reports 11.
            ElementGroup group = Stores().ElementAtOrDefault(_selectedTab);
            List<long> before = group != null
                ? group.Ids.Select(id => ElementIdConverter.ToLong(id)).ToList()
                : new List<long>();

            int removed;

            // Dispatches to the typed set of the selected tab; an unknown tab removes nothing.
            switch (_selectedTab)
            {
                case 0: removed = _fpWalls.RemoveInvalid(); break;
                case 1: removed = _walls.RemoveInvalid(); break;
                case 2: removed = _floors.RemoveInvalid(); break;
                case 3: removed = _columns.RemoveInvalid(); break;
                case 4: removed = _piles.RemoveInvalid(); break;
                case 5: removed = _areas.RemoveInvalid(); break;
                default: removed = 0; break;
            }

            // group is non-null here, because removed can be positive only for tabs 0–5, which
            // Stores() covers.
            if (removed > 0)
            {
                _told[_selectedTab].Report(string.Empty,
                    before.Except(group.Ids.Select(id => ElementIdConverter.ToLong(id))));
                RefreshScopes();
            }

            return removed;
        }
        #endregion

        #region Наблюдение за моделью

        /// <summary>
        /// Reports Automatic as the watch mode to the host.
        /// </summary>
        public WatchModeKind WatchMode => WatchModeKind.Automatic;

        /// <summary>
        /// Reports false for WatchOwnEdits to the host.
        /// </summary>
        public bool WatchOwnEdits => false;

        /// <summary>
        /// Scope texts are set only by RefreshScopes; the private setters keep the view from
        /// writing them.
        /// </summary>
        private string _fpScope = string.Empty;

        public string FpScope
        {
            get => _fpScope;
            private set => Set(ref _fpScope, value);
        }

        private string _wScope = string.Empty;

        public string WScope
        {
            get => _wScope;
            private set => Set(ref _wScope, value);
        }

        private string _flScope = string.Empty;

        public string FlScope
        {
            get => _flScope;
            private set => Set(ref _flScope, value);
        }

        private string _cScope = string.Empty;

        public string CScope
        {
            get => _cScope;
            private set => Set(ref _cScope, value);
        }

        private string _pScope = string.Empty;

        public string PScope
        {
            get => _pScope;
            private set => Set(ref _pScope, value);
        }

        private string _aScope = string.Empty;

        public string AScope
        {
            get => _aScope;
            private set => Set(ref _aScope, value);
        }

        /// <summary>
        /// Single status line shown in the window, written by picks, model changes and Build.
        /// </summary>
        private string _statusText = string.Empty;

        public string StatusText
        {
            get => _statusText;
            private set => Set(ref _statusText, value);
        }

        /// <summary>
        /// Applies a model change to every tab: host sets drop or restore elements, link registries
        /// drop keys of vanished links, and the type list is resynced when the change touches
        /// dimension types.
        /// </summary>
        public void ModelChanged(ModelChange change)
        {
            Document doc = _uidoc?.Document;

            if (doc == null || change == null)
                return;

            var deleted = new HashSet<long>();
            var restored = new HashSet<long>();
            bool touched = false;
            int index = 0;

            // Stores() and _told are walked in the same tab order, so index++ pairs each set with
            // its own label cache.
            foreach (ElementGroup group in Stores())
            {
                ChangeResult result = group.Apply(change);
                KeyedLabelCache<long> told = _told[index++];

                // Deleted ids are reported to the tab's cache and restored ones withdrawn, so a
                // later Build mentions only elements still missing.
                if (result.Any)
                {
                    told.Report(string.Empty, result.Deleted);
                    told.Withdraw(result.Restored);
                    touched = true;
                    deleted.UnionWith(result.Deleted);
                    restored.UnionWith(result.Restored);
                }
            }

            int removedLinked = 0;
            // Distinct link instance ids across all six registries, so each link is checked once.
            List<long> linkIds = _linked.SelectMany(registry => registry.Items).Select(key => key.Link).Distinct().ToList();

            // The link check runs only when there are linked picks and the change deletes
            // something or touches links.
            if (linkIds.Count > 0 && (change.HasDeleted || change.Links))
            {
                List<long> gone = linkIds.Where(linkId => IsLinkGone(doc, change, linkId)).ToList();

                if (gone.Count > 0)
                {
                    // A gone link is removed from every registry, since several tabs may hold keys
                    // from the same link.
                    foreach (LinkedElementRegistry registry in _linked)
                        removedLinked += registry.RemoveByLink(gone);
                }
            }

            string groupText = null;

            if (touched || removedLinked > 0)
            {
                RefreshScopes();

                if (touched)
                {
                    // Label built from the union counts over all tabs and the total still picked
                    // in host sets and registries combined.
                    groupText = LabelFormatter.FormatLabel(Strings.RemovedLabel, deleted.Count, restored.Count,
                        Stores().Sum(group => group.Count) + _linked.Sum(registry => registry.Count),
                        Strings.NothingToDimension);
                }
            }

            string typeText = null;

            // Resyncs Types only when IsAffected reports the change touches them; the outcome is
            // not needed here.
            if (DimensionTypeOption.IsAffected(change, Types, doc))
                typeText = SyncTypes(doc, out _);

            // JoinParts combines the group text, the linked-removal count text and the type text.
            string text = LabelFormatter.JoinParts(new[] { groupText, LinkedElementRegistry.FormatCountText(removedLinked), typeText });

            // The status is replaced only when there is something to report, so unrelated edits
            // leave the last message in place.
            if (text != null)
                StatusText = text;
        }

        /// <summary>
        /// Resyncs Types with the document and reselects a type, returning the message from Mend.
        /// </summary>
        private string SyncTypes(Document host, out SyncOutcome outcome)
        {
            DimensionTypeOption selected = _selectedType;
            // Set before SyncList edits the bound collection so that binding writes to
            // SelectedType are ignored; finally clears it even if SyncList throws.
            _syncingTypes = true;

            try { DimensionTypeOption.SyncList(Types, host); }
            finally { _syncingTypes = false; }

            // Mend picks the type to show from the list, the previous selection and the remembered
            // choice, and reports what happened through outcome.
            _selectedType = DimensionTypeOption.Mend(Types, selected, _typeChoice, out string mend, out outcome);

            // Returned resets the message with Mend's text; Missed resets it without; any other
            // outcome leaves it as it was.
            if (outcome == SyncOutcome.Returned)
                _typeTold.Reset(Strings.TypeReturned, mend);
            else if (outcome == SyncOutcome.Missed)
                _typeTold.Reset(Strings.TypeReturned);

            // The field was written directly, so the view must be told it changed.
            Raise(nameof(SelectedType));

            return mend;
        }

        /// <summary>
        /// A link counts as gone when the change deletes its id, or when a whole-document change
        /// leaves no link instance under that id; any exception keeps the link.
        /// </summary>
        private static bool IsLinkGone(Document doc, ModelChange change, long linkId)
        {
            ElementId id = ElementIdConverter.ToId(linkId);

            try
            {
                if (change.IsDeleted(id))
                    return true;

                return change.Whole && !(doc.GetElement(id) is RevitLinkInstance);
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region Размещение размеров

        /// <summary>
        /// Order: save settings, check this tab's values and the view, prune deleted elements,
        /// resync a stale type, then dimension and report.
        /// </summary>
        private void Build()
        {
            if (_uidoc?.Document == null)
                return;

            // StoreSettings saves every tab, but only problems for the selected tab block the
            // build; wrong values on other tabs keep their old saved numbers.
            List<string> problems = StoreSettings(out string storeProblem)
                .Where(problem => problem.Key == _selectedTab)
                .Select(problem => problem.Value)
                .ToList();

            if (problems.Count > 0)
            {
                StatusText = string.Join(Strings.Separator, problems);
                return;
            }

            Document host = _uidoc.Document;
            View view = _uidoc.ActiveView;
            // A missing active view and a view CheckView rejects both stop the build with a status
            // message.
            string viewProblem = view == null
                ? Strings.NoActiveView
                : DimensionNamer.CheckView(ToolScope.Plan, view.ViewType.ToString(), view.Name);

            if (viewProblem != null)
            {
                StatusText = viewProblem;
                return;
            }

            // Pruning before HasWork means a tab whose elements were all deleted reports that
            // there is nothing to dimension.
            PruneCurrent();

            if (!HasWork())
            {
                // Clears the tab's removed-element labels since there is no build summary to
                // attach them to.
                _told[_selectedTab].Clear();
                StatusText = Strings.NothingToDimension;
                return;
            }

            string typeNote = null;

            // A type option whose element is no longer valid triggers a resync; only a Missed
            // outcome adds Mend's message to the result.
            if (SelectedType != null && SelectedType.Type != null && !DimensionHelpers.IsValidElement(SelectedType.Type))
            {
                string mend = SyncTypes(host, out SyncOutcome outcome);

                if (outcome == SyncOutcome.Missed)
                    typeNote = mend;
            }

            // Resolve turns the selected option into a DimensionType and returns typeText, which
            // is appended to the report summary.
            DimensionType dimType = DimensionTypeOption.Resolve(host, SelectedType, out string typeText);
            string complained;
            DimensionReport report;

            switch (_selectedTab)
            {
                case 0:
                    // Merge runs inside each case, so only the selected tab's link registry is
                    // resolved and pruned.
                    report = PlanDimensioner.DimensionWalls(host, view, Merge(_fpWalls, 0, host, out complained), _settings.FloorPlan, dimType);
                    break;
                case 1:
                    report = PlanDimensioner.DimensionWallAxes(host, view, Merge(_walls, 1, host, out complained), _settings.Walls, dimType);
                    break;
                case 2:
                    report = PlanDimensioner.DimensionFloors(host, view, Merge(_floors, 2, host, out complained), _settings.Floors, dimType);
                    break;
                case 3:
                    report = PlanDimensioner.DimensionColumns(host, view, Merge(_columns, 3, host, out complained), _settings.Columns, dimType);
                    break;
                case 4:
                    report = PlanDimensioner.DimensionPiles(host, view, Merge(_piles, 4, host, out complained), _settings.Piles, dimType);
                    break;
                case 5:
                    report = PlanDimensioner.DimensionAreas(host, view, Merge(_areas, 5, host, out complained), _settings.Areas, dimType);
                    break;
                default:
                    return;
            }

            // Build summary followed by the type text, the lost linked elements and any save
            // problem, each joined with Strings.Separator.
            string summary = report.Summary + typeText;

            if (!string.IsNullOrEmpty(complained))
                summary = summary + Strings.Separator + complained;

            if (!string.IsNullOrEmpty(storeProblem))
                summary = summary + Strings.Separator + storeProblem;

            // Both Take calls read out their caches, so the removed-element and type messages are
            // folded into this status.
            StatusText = LabelFormatter.JoinParts(new[] { _told[_selectedTab].Take(), _typeTold.Take(typeNote, summary) });

            // Failures are also shown in a dialog, listing at most the first 10.
            if (report.Failures.Count == 0)
                return;

            TelretiaDialog.Message(OwnerWindow,
                              StatusText + Environment.NewLine + Environment.NewLine
                              + string.Join(Environment.NewLine, report.Failures.Take(10)),
                              Strings.Window);
        }

        /// <summary>
        /// Copies the window fields into the settings and saves them; the validation list and the
        /// save problem are discarded and no dimensions are placed.
        /// </summary>
        public void RunBuild()
        {
            StoreSettings(out string storeProblem);
        }

        /// <summary>Переносит поля окна в настройки и сохраняет их; возвращает неверные значения по вкладкам.</summary>
        private List<KeyValuePair<int, string>> StoreSettings(out string storeProblem)
        {
            // Collects (tab number, message) pairs for fields that fail validation; Build filters
            // them by the selected tab.
            var wrong = new List<KeyValuePair<int, string>>();

            // Upper bound in millimetres for every offset field.
            const double fine = 500;

            _settings.FloorPlan.DimGrids = FpGrids;
            _settings.FloorPlan.DimOpenings = FpOpenings;
            // Invalid text keeps the previously saved value and records a problem, e.g. FpOffset
            // "abc" leaves OffsetMm unchanged and adds (0, message).
            _settings.FloorPlan.OffsetMm = Number(0, FpOffset, Strings.Offset, fine, _settings.FloorPlan.OffsetMm);
            _settings.FloorPlan.MinThicknessMm = Number(0, FpMinThickness, "Не строить для стен тоньше, мм", MaxModelMm, _settings.FloorPlan.MinThicknessMm);
            // A null filter text is stored as empty.
            _settings.FloorPlan.ExcludeTypeText = FpExcludeType ?? string.Empty;
            _settings.FloorPlan.ExcludeMaterialText = FpExcludeMaterial ?? string.Empty;

            _settings.Walls.Cross = WCross;
            _settings.Walls.CrossToGrid = WCrossToGrid;
            _settings.Walls.Longitudinal = WLong;
            _settings.Walls.LongitudinalToGrid = WLongToGrid;
            _settings.Walls.Openings = WOpenings;
            _settings.Walls.OffsetMm = Number(1, WOffset, Strings.Offset, fine, _settings.Walls.OffsetMm);
            _settings.Walls.MergeCloserThanMm = Number(1, WMerge, Strings.Merge, MaxMergeMm, _settings.Walls.MergeCloserThanMm);
            _settings.Walls.HorizontalBelow = WHorizontal == 0;
            _settings.Walls.VerticalLeft = WVertical == 0;

            _settings.Floors.Openings = FlOpenings;
            _settings.Floors.ToGrids = FlGrids;
            _settings.Floors.OffsetMm = Number(2, FlOffset, Strings.Offset, fine, _settings.Floors.OffsetMm);
            _settings.Floors.MergeCloserThanMm = Number(2, FlMerge, Strings.Merge, MaxMergeMm, _settings.Floors.MergeCloserThanMm);
            _settings.Floors.HorizontalBelow = FlHorizontal == 0;
            _settings.Floors.VerticalLeft = FlVertical == 0;

            _settings.Columns.ToGrids = CGrids;
            _settings.Columns.OffsetMm = Number(3, COffset, Strings.Offset, fine, _settings.Columns.OffsetMm);
            _settings.Columns.HorizontalBelow = CHorizontal == 0;
            _settings.Columns.VerticalLeft = CVertical == 0;

            _settings.Piles.ToEvery = PLinkage == 0;
            _settings.Piles.GroupDistanceMm = Number(4, PGroupDistance, "Объединять почти заедино ближе, мм", MaxModelMm, _settings.Piles.GroupDistanceMm);
            _settings.Piles.ToGrids = PGrids;
            _settings.Piles.OffsetMm = Number(4, POffset, Strings.Offset, fine, _settings.Piles.OffsetMm);
            _settings.Piles.HorizontalBelow = PHorizontal == 0;
            _settings.Piles.VerticalLeft = PVertical == 0;

            _settings.Areas.ToGrids = AGrids;
            _settings.Areas.OffsetMm = Number(5, AOffset, Strings.Offset, fine, _settings.Areas.OffsetMm);
            _settings.Areas.HorizontalBelow = AHorizontal == 0;
            _settings.Areas.VerticalLeft = AVertical == 0;

            // The type title is saved only when the selected option carries a type; otherwise an
            // empty title is stored.
            _settings.DimensionType = _selectedType?.Type != null ? _selectedType.Title : string.Empty;

            // Saves even when some fields were rejected, since those fields already hold their
            // previous values.
            PlanDimSettingsStore.Save(_settings, out storeProblem);

            return wrong;

            // Validates one field against 0..max; on success returns the parsed value, otherwise
            // logs the problem under the tab number and returns the saved value.
            double Number(int index, string text, string title, double max, double saved)
            {
                string problem = NumericRangeValidator.ValidateRange(text, title, 0d, max, out double value);

                if (problem == null)
                    return value;

                wrong.Add(new KeyValuePair<int, string>(index, problem));
                return saved;
            }
        }

        /// <summary>
        /// Converts a stored millimetre value into the text shown in an input field.
        /// </summary>
        private static string FormatMm(double value)
        {
            return NumericRangeValidator.FormatNumber(value);
        }

        /// <summary>
        /// Returns fallback when parsing fails or the value is negative; !(value &gt;= 0d) also
        /// rejects NaN, e.g. "-5" gives fallback and "12" gives 12.
        /// </summary>
        internal static double ParseMm(string text, double fallback)
        {
            if (!NumericRangeValidator.TryParseNumber(text, out double value) || !(value >= 0d))
                return fallback;

            return value;
        }
        #endregion

        #region INotify

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every notification also refreshes the sketch, so any setting change, including status
        /// and scope texts, redraws it.
        /// </summary>
        private void Raise([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            // Null-conditional because setters run in the constructor before Sketch exists.
            Sketch?.OnSettingChanged();
        }

        /// <summary>
        /// Stores the value and raises under the caller's property name only when it differs by
        /// Equals; the bool lets callers skip follow-up work.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (Equals(field, value))
                return false;

            field = value;
            Raise(name);
            return true;
        }
        #endregion

        /// <summary>
        /// One pickable kind per tab: the prompt fragment for the link picker, the allowed
        /// categories and a type test.
        /// </summary>
        private sealed class PickKind
        {
            public string Prompt;
            public BuiltInCategory[] Categories;
            public Func<Element, bool> Fits;
        }

        /// <summary>Пропускает только элементы связей подходящего вида и категории.</summary>
        private sealed class LinkedElementFilter : ISelectionFilter
        {
            private readonly Document _host;
            private readonly PickKind _kind;

            public LinkedElementFilter(Document host, PickKind kind)
            {
                _host = host;
                _kind = kind;
            }

            /// <summary>
            /// Accepts only link instances, so the picker can enter links and the reference check
            /// below decides per element.
            /// </summary>
            public bool AllowElement(Element element)
            {
                return element is RevitLinkInstance;
            }

            /// <summary>
            /// Resolves the reference through its link document and applies the same Fits and
            /// category test as TakeSelection; a missing link document, a missing element or any
            /// exception rejects it.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position)
            {
                try
                {
                    Element linked = (_host.GetElement(reference.ElementId) as RevitLinkInstance)
                        ?.GetLinkDocument()
                        ?.GetElement(reference.LinkedElementId);

                    return linked != null && _kind.Fits(linked) && MatchesCategory(linked, _kind.Categories);
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
