/*
 * View model for a window that places dimensions on the active Revit plan view. It covers six
 * element groups, one per tab: floor-plan walls, walls, floors, columns, piles and area
 * reinforcement. The constructor loads saved settings into bindable text, flag and index
 * properties and fills each group from the current model selection. The pick commands replace a
 * tab's group. ModelChanged keeps every group and the dimension type list in step with edits to
 * the model. Build writes the settings back, drops deleted elements and hands the current tab's
 * group to PlanDimService. Tab indices, AllHeld order, the _told array and every per-tab switch
 * must stay aligned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using AlraDex.Core.Elements;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.Dimensions.Services;

namespace AlraDex.Dimensions.Views
{
    /// <summary>
    /// Размеры на плане. Элементы выбираются прямо в модели.
    /// </summary>
    public class PlanDimsViewModel : INotifyPropertyChanged, IWatchesModel
    {
        /// <summary>
        /// Caption for the dialogs raised by Pick when picking cannot start and by Build when some
        /// dimensions fail.
        /// </summary>
        private const string DialogTitle = "AlraDex: Размеры на плане";

        private readonly Autodesk.Revit.UI.UIDocument _uidoc;
        private readonly PlanDimSettings _settings;

        /// <summary>Перечень наборов в том же порядке, что и вкладки.</summary>
        private IEnumerable<IHeldElements> AllHeld()
        {
            // This order defines the tab index. NothingPicked, DropDeleted and ModelChanged look
            // sets up by position, so reordering would pair a tab with the wrong set and the wrong
            // notice.
            yield return _fpWalls;
            yield return _walls;
            yield return _floors;
            yield return _columns;
            yield return _piles;
            yield return _areas;
        }

        // --- какая модель сняла что и что уже сказано об этом -----------

        private readonly ChoiceKeeper<long> _typeChoice = new ChoiceKeeper<long>();
        /// <summary>
        /// Holds one notice per held set, in AllHeld order. ModelChanged walks it with a counter,
        /// and Pick and Build index it by tab, so it must stay exactly six long.
        /// </summary>
        private readonly GoneNotice<long>[] _told = new[]
        {
            HeldNotes.Notice("Элементов"), HeldNotes.Notice("Элементов"),
            HeldNotes.Notice("Элементов"), HeldNotes.Notice("Элементов"),
            HeldNotes.Notice("Элементов"), HeldNotes.Notice("Элементов"),
        };
        /// <summary>
        /// Tracks what has been said about the dimension type. The setter and SyncTypes call
        /// Settled or Replaced on it, and Build passes it the result text through Tell.
        /// </summary>
        private readonly GoneNotice<long> _typeTold = new GoneNotice<long>(null, Glue.Spaced, null);

        // --- наборы выбранных в модели элементов -----------------------

        private readonly HeldElements<Wall> _fpWalls = new HeldElements<Wall>();
        /// <summary>
        /// _fpWalls and _walls are separate sets. A wall already selected when the window opens
        /// goes into both, but each pick command fills only its own.
        /// </summary>
        private readonly HeldElements<Wall> _walls = new HeldElements<Wall>();
        private readonly HeldElements<Floor> _floors = new HeldElements<Floor>();
        private readonly HeldElements<FamilyInstance> _columns = new HeldElements<FamilyInstance>();
        private readonly HeldElements<FamilyInstance> _piles = new HeldElements<FamilyInstance>();
        private readonly HeldElements<AreaReinforcement> _areas = new HeldElements<AreaReinforcement>();

        /// <summary>
        /// Copies every saved setting into its property. Side settings become list indices: true
        /// maps to 0 and false to 1, and Persist maps only 0 back to true.
        /// </summary>
        public PlanDimsViewModel(Autodesk.Revit.UI.UIDocument uidoc)
        {
            _uidoc = uidoc;
            _settings = PlanDimSettingsStore.Load();

            FpGrids = _settings.FloorPlan.DimGrids;
            FpOpenings = _settings.FloorPlan.DimOpenings;
            // Numbers are shown through Text, so 8.25 mm appears as "8.3" and Number later parses
            // it back in the same culture.
            FpOffset = Text(_settings.FloorPlan.OffsetMm);
            FpMinThickness = Text(_settings.FloorPlan.MinThicknessMm);
            FpExcludeType = _settings.FloorPlan.ExcludeTypeText;
            FpExcludeMaterial = _settings.FloorPlan.ExcludeMaterialText;

            WCross = _settings.Walls.Cross;
            WCrossToGrid = _settings.Walls.CrossToGrid;
            WLong = _settings.Walls.Longitudinal;
            WLongToGrid = _settings.Walls.LongitudinalToGrid;
            WOpenings = _settings.Walls.Openings;
            WOffset = Text(_settings.Walls.OffsetMm);
            WHorizontal = _settings.Walls.HorizontalBelow ? 0 : 1;
            WVertical = _settings.Walls.VerticalLeft ? 0 : 1;

            FlOpenings = _settings.Floors.Openings;
            FlGrids = _settings.Floors.ToGrids;
            FlOffset = Text(_settings.Floors.OffsetMm);
            FlHorizontal = _settings.Floors.HorizontalBelow ? 0 : 1;
            FlVertical = _settings.Floors.VerticalLeft ? 0 : 1;

            CGrids = _settings.Columns.ToGrids;
            COffset = Text(_settings.Columns.OffsetMm);
            CHorizontal = _settings.Columns.HorizontalBelow ? 0 : 1;
            CVertical = _settings.Columns.VerticalLeft ? 0 : 1;

            PLinkage = _settings.Piles.ToEvery ? 0 : 1;
            PGroupDistance = Text(_settings.Piles.GroupDistanceMm);
            PGrids = _settings.Piles.ToGrids;
            POffset = Text(_settings.Piles.OffsetMm);
            PHorizontal = _settings.Piles.HorizontalBelow ? 0 : 1;
            PVertical = _settings.Piles.VerticalLeft ? 0 : 1;

            AGrids = _settings.Areas.ToGrids;
            AOffset = Text(_settings.Areas.OffsetMm);
            AHorizontal = _settings.Areas.HorizontalBelow ? 0 : 1;
            AVertical = _settings.Areas.VerticalLeft ? 0 : 1;

            // With no UI document, null is passed on as the document.
            Types = TypeOption.Load(uidoc != null ? uidoc.Document : null);
            // Matches the saved type by Title and falls back to the first option, so Types must
            // hold at least one entry. The field is set directly, so _typeChoice and _typeTold are
            // left untouched.
            _selectedType = Types.FirstOrDefault(t => t.Title == _settings.DimensionType) ?? Types[0];

            // Each command passes the position of its set in AllHeld, so Pick clears the matching
            // notice. The assign lambda replaces the whole set.
            FpPickCommand = new RelayCommand(
                _ => Pick<Wall>(0, list => _fpWalls.Set(list), RefreshScopes,
                    "Выберите стены этажа. Esc: закончить.",
                    BuiltInCategory.OST_Walls));
            WPickCommand = new RelayCommand(
                _ => Pick<Wall>(1, list => _walls.Set(list), RefreshScopes,
                    "Выберите стены. Esc: закончить.",
                    BuiltInCategory.OST_Walls));
            FlPickCommand = new RelayCommand(
                _ => Pick<Floor>(2, list => _floors.Set(list), RefreshScopes,
                    "Выберите перекрытия. Esc: закончить.",
                    BuiltInCategory.OST_Floors));
            CPickCommand = new RelayCommand(
                _ => Pick<FamilyInstance>(3, list => _columns.Set(list), RefreshScopes,
                    "Выберите колонны. Esc: закончить.",
                    BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns));
            // Piles accept structural columns as well, so one family instance can sit in both the
            // column and the pile set.
            PPickCommand = new RelayCommand(
                _ => Pick<FamilyInstance>(4, list => _piles.Set(list), RefreshScopes,
                    "Выберите сваи. Esc: закончить.",
                    BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFoundation));
            APickCommand = new RelayCommand(
                _ => Pick<AreaReinforcement>(5, list => _areas.Set(list), RefreshScopes,
                    "Выберите зоны армирования по площади. Esc: закончить.",
                    BuiltInCategory.OST_AreaRein));

            // Build is enabled only while the current tab's set is non-empty. SelectedTab and
            // RefreshScopes ask WPF to re-query this.
            BuildCommand = new RelayCommand(_ => Build(), _ => HasScope());

            // Runs before RefreshScopes so the scope texts show the preloaded counts.
            PreloadSelection();
            RefreshScopes();

            // Created last. OnChanged refreshes Sketch only when it exists, so none of the
            // property assignments above trigger a sketch refresh.
            Sketch = new PlanDimsSketch(this);
        }

        /// <summary>
        /// Must be set by the window before picking. Pick silently does nothing while this is null.
        /// </summary>
        public System.Windows.Window OwnerWindow { get; set; }

        public PlanDimsSketch Sketch { get; }

        public string PickButtonText { get { return "Выбрать в модели"; } }

        public ICommand FpPickCommand { get; }
        public ICommand WPickCommand { get; }
        public ICommand FlPickCommand { get; }
        public ICommand CPickCommand { get; }
        public ICommand PPickCommand { get; }
        public ICommand APickCommand { get; }
        public ICommand BuildCommand { get; }

        private int _selectedTab;
        public int SelectedTab
        {
            get { return _selectedTab; }
            set
            {
                // Set returns false for an unchanged value, which skips the dependent
                // notifications below.
                if (!Set(ref _selectedTab, value)) return;
                OnChanged("ShowFloorPlan"); OnChanged("ShowWalls"); OnChanged("ShowFloors");
                OnChanged("ShowColumns"); OnChanged("ShowPiles"); OnChanged("ShowAreas");
                OnChanged("NothingPicked");

                // BuildCommand's CanExecute depends on the tab, so WPF has to re-query it.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool ShowFloorPlan { get { return _selectedTab == 0; } }
        public bool ShowWalls { get { return _selectedTab == 1; } }
        public bool ShowFloors { get { return _selectedTab == 2; } }
        public bool ShowColumns { get { return _selectedTab == 3; } }
        public bool ShowPiles { get { return _selectedTab == 4; } }
        public bool ShowAreas { get { return _selectedTab == 5; } }

        /// <summary>
        /// Returns true only when the current tab's set is empty. For a tab outside 0 to 5 the
        /// lookup yields null, null == 0 is false, and no prompt is shown.
        /// </summary>
        public bool NothingPicked { get { return AllHeld().ElementAtOrDefault(_selectedTab)?.Count == 0; } }

        // план этажа

        private bool _fpGrids;
        public bool FpGrids { get { return _fpGrids; } set { Set(ref _fpGrids, value); } }

        private bool _fpOpenings;
        public bool FpOpenings { get { return _fpOpenings; } set { Set(ref _fpOpenings, value); } }

        private string _fpOffset;
        public string FpOffset { get { return _fpOffset; } set { Set(ref _fpOffset, value); } }

        private string _fpMinThickness;
        public string FpMinThickness { get { return _fpMinThickness; } set { Set(ref _fpMinThickness, value); } }

        private string _fpExcludeType;
        public string FpExcludeType { get { return _fpExcludeType; } set { Set(ref _fpExcludeType, value); } }

        private string _fpExcludeMaterial;
        public string FpExcludeMaterial { get { return _fpExcludeMaterial; } set { Set(ref _fpExcludeMaterial, value); } }

        // стены

        private bool _wCross;
        public bool WCross { get { return _wCross; } set { Set(ref _wCross, value); } }

        private bool _wCrossToGrid;
        public bool WCrossToGrid { get { return _wCrossToGrid; } set { Set(ref _wCrossToGrid, value); } }

        private bool _wLong;
        public bool WLong { get { return _wLong; } set { Set(ref _wLong, value); } }

        private bool _wLongToGrid;
        public bool WLongToGrid { get { return _wLongToGrid; } set { Set(ref _wLongToGrid, value); } }

        private bool _wOpenings;
        public bool WOpenings { get { return _wOpenings; } set { Set(ref _wOpenings, value); } }

        private string _wOffset;
        public string WOffset { get { return _wOffset; } set { Set(ref _wOffset, value); } }

        private int _wHorizontal;
        public int WHorizontal { get { return _wHorizontal; } set { Set(ref _wHorizontal, value); } }

        private int _wVertical;
        public int WVertical { get { return _wVertical; } set { Set(ref _wVertical, value); } }

        // перекрытия

        private bool _flOpenings;
        public bool FlOpenings { get { return _flOpenings; } set { Set(ref _flOpenings, value); } }

        private bool _flGrids;
        public bool FlGrids { get { return _flGrids; } set { Set(ref _flGrids, value); } }

        private string _flOffset;
        public string FlOffset { get { return _flOffset; } set { Set(ref _flOffset, value); } }

        private int _flHorizontal;
        public int FlHorizontal { get { return _flHorizontal; } set { Set(ref _flHorizontal, value); } }

        private int _flVertical;
        public int FlVertical { get { return _flVertical; } set { Set(ref _flVertical, value); } }

        // колонны

        private bool _cGrids;
        public bool CGrids { get { return _cGrids; } set { Set(ref _cGrids, value); } }

        private string _cOffset;
        public string COffset { get { return _cOffset; } set { Set(ref _cOffset, value); } }

        private int _cHorizontal;
        public int CHorizontal { get { return _cHorizontal; } set { Set(ref _cHorizontal, value); } }

        private int _cVertical;
        public int CVertical { get { return _cVertical; } set { Set(ref _cVertical, value); } }

        // сваи

        private int _pLinkage;
        public int PLinkage { get { return _pLinkage; } set { Set(ref _pLinkage, value); } }

        private string _pGroupDistance;
        public string PGroupDistance { get { return _pGroupDistance; } set { Set(ref _pGroupDistance, value); } }

        private bool _pGrids;
        public bool PGrids { get { return _pGrids; } set { Set(ref _pGrids, value); } }

        private string _pOffset;
        public string POffset { get { return _pOffset; } set { Set(ref _pOffset, value); } }

        private int _pHorizontal;
        public int PHorizontal { get { return _pHorizontal; } set { Set(ref _pHorizontal, value); } }

        private int _pVertical;
        public int PVertical { get { return _pVertical; } set { Set(ref _pVertical, value); } }

        // зоны армирования

        private bool _aGrids;
        public bool AGrids { get { return _aGrids; } set { Set(ref _aGrids, value); } }

        private string _aOffset;
        public string AOffset { get { return _aOffset; } set { Set(ref _aOffset, value); } }

        private int _aHorizontal;
        public int AHorizontal { get { return _aHorizontal; } set { Set(ref _aHorizontal, value); } }

        private int _aVertical;
        public int AVertical { get { return _aVertical; } set { Set(ref _aVertical, value); } }

        public System.Collections.ObjectModel.ObservableCollection<TypeOption> Types { get; }

        private bool _syncingTypes;
        private TypeOption _selectedType;
        public TypeOption SelectedType
        {
            get { return _selectedType; }
            set
            {
                // Setter calls that arrive while SyncTypes rebuilds Types are dropped, so
                // _selectedType still holds the earlier option when Settle reconciles it.
                if (_syncingTypes) return;
                if (!Set(ref _selectedType, value)) return;

                // A choice made through the setter clears _typeChoice and marks the dimension type
                // as settled in _typeTold.
                _typeChoice.Forget();
                _typeTold.Settled("тип размера");
            }
        }

        // --- тексты над списками ---------------------------------------

        private string _fpScope = string.Empty;
        /// <summary>
        /// The scope texts are assigned only by RefreshScopes.
        /// </summary>
        public string FpScope { get { return _fpScope; } private set { Set(ref _fpScope, value); } }

        private string _wScope = string.Empty;
        public string WScope { get { return _wScope; } private set { Set(ref _wScope, value); } }

        private string _flScope = string.Empty;
        public string FlScope { get { return _flScope; } private set { Set(ref _flScope, value); } }

        private string _cScope = string.Empty;
        public string CScope { get { return _cScope; } private set { Set(ref _cScope, value); } }

        private string _pScope = string.Empty;
        public string PScope { get { return _pScope; } private set { Set(ref _pScope, value); } }

        private string _aScope = string.Empty;
        public string AScope { get { return _aScope; } private set { Set(ref _aScope, value); } }

        private string _statusText = string.Empty;
        /// <summary>
        /// Written by Pick, ModelChanged and Build. Each later write overwrites the earlier text.
        /// </summary>
        public string StatusText { get { return _statusText; } private set { Set(ref _statusText, value); } }

        // --- выбор в модели ---------------------------------------------

        /// <summary>
        /// То, что уже выбрано в модели до открытия окна.
        /// </summary>
        private void PreloadSelection()
        {
            // Without a document every set stays empty and the tabs show the pick prompt.
            if (_uidoc == null || _uidoc.Document == null) return;

            try
            {
                foreach (ElementId id in _uidoc.Selection.GetElementIds())
                {
                    // A null result fails every cast below and is skipped.
                    Element element = _uidoc.Document.GetElement(id);

                    var wall = element as Wall;
                    // Walls go into both wall sets, and continue stops further checks for that
                    // element.
                    if (wall != null) { _fpWalls.Add(wall); _walls.Add(wall); continue; }

                    var floor = element as Floor;
                    if (floor != null) { _floors.Add(floor); continue; }

                    var area = element as AreaReinforcement;
                    if (area != null) { _areas.Add(area); continue; }

                    var family = element as FamilyInstance;
                    if (family != null && family.Category != null)
                    {
                        ElementId category = family.Category.Id;
                        // Structural columns pass both tests and land in columns and piles. Plain
                        // columns go only to columns, and structural foundations only to piles.
                        if (category == new ElementId(BuiltInCategory.OST_StructuralColumns)
                            || category == new ElementId(BuiltInCategory.OST_Columns))
                        {
                            _columns.Add(family);
                        }
                        if (category == new ElementId(BuiltInCategory.OST_StructuralColumns)
                            || category == new ElementId(BuiltInCategory.OST_StructuralFoundation))
                        {
                            _piles.Add(family);
                        }
                    }
                }
            }
            catch
            {
                // Не страшно: просто будет пусто.
            }
        }

        /// <summary>
        /// Rebuilds all six scope texts from the current counts. NothingPicked is raised by hand
        /// because it is computed and no Set call covers it.
        /// </summary>
        private void RefreshScopes()
        {
            FpScope = Scope("стен", _fpWalls.Count);
            WScope = Scope("стен", _walls.Count);
            FlScope = Scope("перекрытий", _floors.Count);
            CScope = Scope("колонн", _columns.Count);
            PScope = Scope("свай", _piles.Count);
            AScope = Scope("зон", _areas.Count);

            OnChanged("NothingPicked");

            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// For example, count 3 with "стен" gives "Выбрано стен: 3."; zero gives the pick prompt
        /// instead.
        /// </summary>
        private string Scope(string what, int count)
        {
            return count == 0
                ? "Ничего не выбрано. Нажмите «Выбрать в модели» и укажите элементы на плане."
                : "Выбрано " + what + ": " + count + ".";
        }

        /// <summary>
        /// Runs the model picker with a category filter, then keeps the elements of the current
        /// selection that also cast to T. The result replaces the tab's set, clears that tab's
        /// notice rows, refreshes the scope texts and shows the picker summary.
        /// </summary>
        private void Pick<T>(int tab, Action<List<T>> assign, Action refresh, string prompt, params BuiltInCategory[] categories)
            where T : Element
        {
            if (OwnerWindow == null || _uidoc == null) return;

            var picked = ModelPicker.Pick(OwnerWindow, _uidoc, prompt, new ModelPicker.CategoryFilter(categories));
            // The picker reported an error. The set is kept and only the dialog is shown.
            if (!string.IsNullOrEmpty(picked.Error))
            {
                TelretiaDialog.Message(OwnerWindow,
                    "Не удалось начать выбор." + Environment.NewLine + Environment.NewLine + picked.Error,
                    DialogTitle);
                return;
            }
            // An unchanged selection leaves the set, the notices and StatusText as they were.
            if (!picked.Changed) return;

            var list = new List<T>();
            try
            {
                // The result is read back from the document's current selection, not from the
                // value Pick returned.
                foreach (ElementId id in _uidoc.Selection.GetElementIds())
                {
                    var element = _uidoc.Document.GetElement(id) as T;
                    if (element != null) list.Add(element);
                }
            }
            catch
            {
                // Не смогли — список будет пустым.
            }

            assign(list);
            // Clears the notes about earlier deletions so they are not reported for the newly
            // picked set.
            _told[tab].ForgetRows();
            refresh();
            StatusText = picked.Summary;
        }

        public void ApplySchemeAction(string action)
        {
            AlraDex.Core.Views.Scheme.Apply(this, action);
        }

        /// <summary>
        /// Убирает из текущего набора то, чего в модели больше нет. Если в
        /// наборе ничего не осталось — на вкладке видно приглашение выбрать
        /// заново.
        /// </summary>
        private int DropDeleted()
        {
            // Records the ids before dropping so the removed ones can be reported. For example,
            // before {11, 12, 13} with 12 deleted gives removed 1, and Gone receives {12}.
            IHeldElements held = AllHeld().ElementAtOrDefault(_selectedTab);
            var before = held != null
                ? held.Ids.Select(ElementIds.Number).ToList()
                : new List<long>();

            int removed;
            // Only tabs 0 to 5 can remove anything, and AllHeld covers those tabs, so held is
            // non-null whenever removed is above zero.
            switch (_selectedTab)
            {
                case 0: removed = _fpWalls.DropDead(); break;
                case 1: removed = _walls.DropDead(); break;
                case 2: removed = _floors.DropDead(); break;
                case 3: removed = _columns.DropDead(); break;
                case 4: removed = _piles.DropDead(); break;
                case 5: removed = _areas.DropDead(); break;
                default: removed = 0; break;
            }
            if (removed > 0)
            {
                _told[_selectedTab].Gone(string.Empty,
                    before.Except(held.Ids.Select(ElementIds.Number)));
                RefreshScopes();
            }
            return removed;
        }

        public WatchMode WatchMode { get { return WatchMode.OnReturn; } }

        public bool WatchOwnEdits { get { return false; } }

        /// <summary>
        /// Syncs each held set with the change and reports its deletions and restorations through
        /// that set's notice. It then rebuilds the dimension type list if the change touched it,
        /// and writes a combined status line.
        /// </summary>
        public void ModelChanged(ModelChange change)
        {
            Document doc = _uidoc != null ? _uidoc.Document : null;
            if (doc == null || change == null) return;

            var deleted = new HashSet<long>();
            var restored = new HashSet<long>();
            bool removedHere = false;

            int n = 0;
            foreach (IHeldElements held in AllHeld())
            {
                HeldChange what = held.Sync(change);
                // The counter advances before the continue, so each notice stays paired with its
                // set even when unchanged sets are skipped.
                GoneNotice<long> told = _told[n++];
                if (!what.Any) continue;

                told.Gone(string.Empty, what.Deleted);
                told.Back(what.Restored);

                // This is set whenever a set reports any change, restorations included.
                removedHere = true;
                // The union sets count each id once, so a wall held in both wall sets counts as
                // one deletion.
                deleted.UnionWith(what.Deleted);
                restored.UnionWith(what.Restored);
            }

            string scopes = null;
            if (removedHere)
            {
                RefreshScopes();
                // Reports deleted and restored counts together with the total still held across
                // all six sets.
                scopes = HeldNotes.Text("Элементов", deleted.Count, restored.Count,
                    AllHeld().Sum(h => h.Count),
                    "Выбранных элементов больше нет в модели. Выберите их заново.");
            }

            // The type list is rebuilt only when the change touched the dimension types. The step
            // is discarded here.
            string dimensionType = TypeOption.Touched(change, Types, doc)
                ? SyncTypes(doc, out _)
                : null;

            string line = HeldNotes.Line(scopes, dimensionType);
            // A null line leaves the previous status in place.
            if (line != null) StatusText = line;
        }

        /// <summary>
        /// Разбирает набор типов размера по модели и возвращает, что об этом
        /// сказать человеку.
        /// </summary>
        private string SyncTypes(Document doc, out ChoiceStep step)
        {
            // Remembers the current option so Settle can keep it, return to it or replace it after
            // Types is rebuilt.
            TypeOption was = _selectedType;

            _syncingTypes = true;
            try
            {
                TypeOption.Sync(Types, doc);
            }
            finally
            {
                // Cleared in finally so a failing Sync does not leave the SelectedType setter
                // disabled.
                _syncingTypes = false;
            }

            string told;
            // Writes the field directly, bypassing the setter so _typeChoice is not cleared. The
            // change is then raised by hand.
            _selectedType = TypeOption.Settle(Types, was, _typeChoice, out told, out step);
            if (step == ChoiceStep.Replaced) _typeTold.Replaced("тип размера", told);
            else if (step == ChoiceStep.Returned) _typeTold.Settled("тип размера");

            OnChanged("SelectedType");
            return told;
        }

        /// <summary>
        /// Mirrors the AllHeld order. Any other tab index counts as empty.
        /// </summary>
        private bool HasScope()
        {
            switch (_selectedTab)
            {
                case 0: return _fpWalls.Count > 0;
                case 1: return _walls.Count > 0;
                case 2: return _floors.Count > 0;
                case 3: return _columns.Count > 0;
                case 4: return _piles.Count > 0;
                case 5: return _areas.Count > 0;
            }
            return false;
        }

        private void Build()
        {
            if (_uidoc == null || _uidoc.Document == null) return;

            // Settings are saved first. PlanDimService reads the _settings sections, and the save
            // also happens when the build stops early.
            Persist();

            // Deleted elements are removed before checking for scope, so a group whose elements
            // are all gone stops here with a prompt.
            DropDeleted();
            if (!HasScope())
            {
                _told[_selectedTab].TakeUntold();
                StatusText = "Выбранных элементов больше нет в модели. Выберите их заново.";
                return;
            }

            Document doc = _uidoc.Document;
            View view = _uidoc.ActiveView;

            string dimensionType = null;
            // When the chosen type no longer exists in the model, the list is resynced. Its
            // message is passed on only when Settle reports the step as Returned.
            if (SelectedType != null && SelectedType.Type != null
                && !DimensionTools.Alive(SelectedType.Type))
            {
                string told = SyncTypes(doc, out ChoiceStep step);
                if (step == ChoiceStep.Returned) dimensionType = told;
            }

            // The used text is appended to the service summary in the status line.
            DimensionType type = TypeOption.Fresh(doc, SelectedType, out string used);

            PlanDimService.Result result;
            switch (_selectedTab)
            {
                case 0: result = PlanDimService.FloorPlan(doc, view, _fpWalls.Items, _settings.FloorPlan, type); break;
                case 1: result = PlanDimService.Walls(doc, view, _walls.Items, _settings.Walls, type); break;
                case 2: result = PlanDimService.Floors(doc, view, _floors.Items, _settings.Floors, type); break;
                case 3: result = PlanDimService.Columns(doc, view, _columns.Items, _settings.Columns, type); break;
                case 4: result = PlanDimService.Piles(doc, view, _piles.Items, _settings.Piles, type); break;
                case 5: result = PlanDimService.Areas(doc, view, _areas.Items, _settings.Areas, type); break;
                default: return;
            }

            StatusText = HeldNotes.Line(
                _told[_selectedTab].Tell(),
                _typeTold.Tell(dimensionType, result.Summary + used));

            // Without failures the status line is the only feedback.
            if (result.Failures.Count == 0) return;

            // The dialog lists at most the first ten failure messages.
            TelretiaDialog.Message(OwnerWindow,
                StatusText + Environment.NewLine + Environment.NewLine
                + string.Join(Environment.NewLine, result.Failures.Take(10)),
                DialogTitle);
        }

        /// <summary>
        /// Переносит то, что ввёл человек, в настройки и сохраняет их.
        /// Пустое или неразборчивое значение заменяется значением по умолчанию.
        /// </summary>
        public void Persist()
        {
            // Text fields go through Number with a fallback per field. For example, FpOffset "abc"
            // or "-3" stores 10, and "0" stores 0.
            _settings.FloorPlan.DimGrids = FpGrids;
            _settings.FloorPlan.DimOpenings = FpOpenings;
            _settings.FloorPlan.OffsetMm = Number(FpOffset, 10);
            _settings.FloorPlan.MinThicknessMm = Number(FpMinThickness, 50);
            _settings.FloorPlan.ExcludeTypeText = FpExcludeType ?? string.Empty;
            _settings.FloorPlan.ExcludeMaterialText = FpExcludeMaterial ?? string.Empty;

            _settings.Walls.Cross = WCross;
            _settings.Walls.CrossToGrid = WCrossToGrid;
            _settings.Walls.Longitudinal = WLong;
            _settings.Walls.LongitudinalToGrid = WLongToGrid;
            _settings.Walls.Openings = WOpenings;
            _settings.Walls.OffsetMm = Number(WOffset, 8);
            // Any index other than 0 is stored as false.
            _settings.Walls.HorizontalBelow = WHorizontal == 0;
            _settings.Walls.VerticalLeft = WVertical == 0;

            _settings.Floors.Openings = FlOpenings;
            _settings.Floors.ToGrids = FlGrids;
            _settings.Floors.OffsetMm = Number(FlOffset, 10);
            _settings.Floors.HorizontalBelow = FlHorizontal == 0;
            _settings.Floors.VerticalLeft = FlVertical == 0;

            _settings.Columns.ToGrids = CGrids;
            _settings.Columns.OffsetMm = Number(COffset, 5);
            _settings.Columns.HorizontalBelow = CHorizontal == 0;
            _settings.Columns.VerticalLeft = CVertical == 0;

            _settings.Piles.ToEvery = PLinkage == 0;
            _settings.Piles.GroupDistanceMm = Number(PGroupDistance, 1000);
            _settings.Piles.ToGrids = PGrids;
            _settings.Piles.OffsetMm = Number(POffset, 8);
            _settings.Piles.HorizontalBelow = PHorizontal == 0;
            _settings.Piles.VerticalLeft = PVertical == 0;

            _settings.Areas.ToGrids = AGrids;
            _settings.Areas.OffsetMm = Number(AOffset, 8);
            _settings.Areas.HorizontalBelow = AHorizontal == 0;
            _settings.Areas.VerticalLeft = AVertical == 0;

            // The type is saved by Title only when the option holds a real type. Otherwise an
            // empty string is stored.
            _settings.DimensionType = SelectedType != null && SelectedType.Type != null
                ? SelectedType.Title
                : string.Empty;

            PlanDimSettingsStore.Save(_settings);
        }

        private static string Text(double value)
        {
            // The format keeps at most one decimal, so 12.34 shows as "12.3" and 10 shows as "10".
            return value.ToString("0.#", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Число из поля; кривое или отрицательное значение — запасное.
        /// </summary>
        internal static double Number(string text, double fallback)
        {
            // Null becomes an empty string and falls back. NumberStyles.Float takes a sign,
            // decimal point and exponent but no group separators, so "1 000" falls back. NaN fails
            // the >= 0 test and falls back too.
            double value;
            return double.TryParse((text ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                && value >= 0
                    ? value
                    : fallback;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every property change also refreshes the sketch once it exists.
        /// </summary>
        private void OnChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));

            if (Sketch != null) Sketch.Refresh();
        }

        /// <summary>
        /// Uses Equals, so equal values raise nothing. CallerMemberName supplies the property name
        /// for the notification.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            OnChanged(name);
            return true;
        }
    }
}
