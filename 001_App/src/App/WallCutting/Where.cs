/*
 * Provides the view-model rows behind the room list and the finish-rule editor. RoomItem wraps a
 * Planning.RoomItem, gives empty-text or zero fallbacks while no item is set, and ticks itself the
 * first time the room becomes buildable. FinishRuleViewModel edits a RoomTypeRule in place and
 * mirrors the rule's wall and floor lists as row view models, keeping both pairs of lists aligned
 * by index on add and remove. After each edit it raises SummaryProp and Activated. The rows it
 * creates keep a reference back to it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Identity;
using Planning;

namespace App.WallCutting
{
    /// Пункт списка помещений.
    public class RoomItem : INotifyPropertyChanged
    {
        /// <summary>
        /// The wrapped item can be null, and every derived property below checks for that.
        /// </summary>
        private Planning.RoomItem _item;
        private bool _isChecked;

        public override string ToString()
        {
            return Display ?? string.Empty;
        }

        public Planning.RoomItem Item
        {
            get
            {
                return _item;
            }
            private set
            {
                _item = value;
                // An empty property name tells WPF bindings that all properties changed, so every
                // derived getter is re-read after a swap.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
            }
        }

        public Room Room { get; set; }

        public long Key
        {
            // Returns 0 when there is no room; ElementKey.Encode is only applied when an item
            // exists.
            get { return Item == null ? 0 : ElementKey.Encode(Item.Id); }
        }

        public string RoomUid
        {
            get { return Item == null ? null : Item.UniqueId; }
        }

        /// Ключ уровня помещения; 0 когда помещения нет.
        public long LevelKey
        {
            get { return Item == null ? 0 : ElementKey.Encode(Item.LevelId); }
        }

        public bool EverBuildable { get; private set; }

        /// При первом появлении возможности построения помещение отмечается.
        public void SetItem(Planning.RoomItem item)
        {
            // first stays true only until some item has been buildable, so the automatic tick
            // happens once. Later updates leave a user's untick alone, and a room that never
            // becomes buildable is never ticked.
            bool first = !EverBuildable;
            Item = item;
            if (!CanBuild)
            {
                return;
            }
            EverBuildable = true;
            if (first)
            {
                IsChecked = true;
            }
        }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                // Same-value assignments return early, so Toggled fires only on a real change, and
                // only after OnProp has been raised.
                if (_isChecked == value)
                {
                    return;
                }
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Strings.OnProp));
                System.Action toggled = Toggled;
                toggled?.Invoke();
            }
        }

        public string Display
        {
            get { return Item == null ? string.Empty : Item.Display; }
        }

        public string Detail
        {
            get { return Item == null ? string.Empty : Item.Detail; }
        }

        public bool CanBuild
        {
            get { return Item != null && Item.CanBuild; }
        }

        public ProcessState State
        {
            // A room that can't be built always reports ProcessState.None, whatever state its item
            // holds.
            get { return Item == null || !Item.CanBuild ? ProcessState.None : Item.State; }
        }

        public bool HasState
        {
            // This uses the same condition as CanBuild: a state is shown only for buildable rooms.
            get { return Item != null && Item.CanBuild; }
        }

        public string JogNote
        {
            get { return Item == null ? string.Empty : Item.JogNote; }
        }

        public string JogTip
        {
            get { return Item == null ? string.Empty : Item.JogTip; }
        }

        public bool HasJog
        {
            // The jog marker shows whenever the item supplies non-empty JogNote text.
            get { return !string.IsNullOrEmpty(JogNote); }
        }

        public string StateText
        {
            get { return Item == null ? string.Empty : Item.StateText; }
        }

        public bool IsStale
        {
            get { return State == ProcessState.Stale; }
        }

        public string StateKey
        {
            get { return State.ToString(); }
        }

        public string StateTip
        {
            get
            {
                // Any state other than Done or Stale, including None, gets StateNoneTip.
                switch (State)
                {
                    case ProcessState.Done: return Strings.StateDoneTip;
                    case ProcessState.Stale: return Strings.StateStaleTip;
                    default: return Strings.StateNoneTip;
                }
            }
        }

        public string SearchBlob
        {
            // Joins Display, Detail and StateText with ListSep into one string, so a single text
            // match covers all three.
            get { return Display + Strings.ListSep + Detail + Strings.ListSep + StateText; }
        }

        public event System.Action Toggled;

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// Правило отделки: стопка слоёв стен и пола, потолок и цоколь.
    public class FinishRuleViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// _open starts from rule.IsDefault, so the default rule begins expanded; it is set
        /// directly, so no Activated fires during construction.
        /// </summary>
        private bool _open;

        public FinishRuleViewModel(RoomTypeRule rule, IList<string> wallTypes, IList<string> floorTypes,
            IList<string> ceilingTypes)
        {
            Rule = rule;
            WallTypes = wallTypes;
            FloorTypes = floorTypes;
            CeilingTypes = ceilingTypes;
            Walls = new System.Collections.ObjectModel.ObservableCollection<WallLayerViewModel>();
            // There is one row per wall layer, in rule order. Each row wraps the WallLayer object
            // itself, so edits on a row change the rule.
            foreach (WallLayer wall in rule.WallLayers)
            {
                Walls.Add(NewWallRow(wall));
            }
            Floors = new System.Collections.ObjectModel.ObservableCollection<FloorLayerViewModel>();
            // Floor rows store no value; each reads Rule.FloorLayers at its own position in
            // Floors. Only the count matters here, but both lists must keep the same order from
            // now on.
            foreach (string ignored in rule.FloorLayers)
            {
                Floors.Add(new FloorLayerViewModel(this));
            }
            // These resolve to the object-parameter overloads at the end of the class.
            AddWallCommand = new AlraDex.Core.Views.UiCommand(AddWall, null);
            AddFloorCommand = new AlraDex.Core.Views.UiCommand(AddFloor, null);
            ToggleOpenCommand = new AlraDex.Core.Views.UiCommand(ToggleOpen, null);
            _open = rule.IsDefault;
        }

        public RoomTypeRule Rule { get; }

        public IList<string> WallTypes { get; }

        public IList<string> FloorTypes { get; }

        public IList<string> CeilingTypes { get; }

        public System.Collections.ObjectModel.ObservableCollection<WallLayerViewModel> Walls { get; }

        public System.Collections.ObjectModel.ObservableCollection<FloorLayerViewModel> Floors { get; }

        public System.Windows.Input.ICommand AddWallCommand { get; }

        public System.Windows.Input.ICommand AddFloorCommand { get; }

        public System.Windows.Input.ICommand ToggleOpenCommand { get; }

        public bool IsDefault
        {
            get { return Rule.IsDefault; }
        }

        public bool KeyEditable
        {
            get { return !Rule.IsDefault; }
        }

        public bool IsOpen
        {
            get { return _open; }
            set
            {
                // Only opening raises Activated; closing only raises IsOpenProp.
                if (_open == value)
                {
                    return;
                }
                _open = value;
                OnPropertyChanged(Strings.IsOpenProp);
                if (value)
                {
                    Activated?.Invoke(this);
                }
            }
        }

        public event System.Action<FinishRuleViewModel> Activated;

        public string Key
        {
            get { return Rule.IsDefault ? Strings.DefaultTitle : Rule.Key; }
            set
            {
                // The default rule's key is fixed and its getter shows DefaultTitle, so edits to
                // it are ignored. For other rules, null becomes an empty key, and HeaderProp is
                // raised too.
                if (Rule.IsDefault)
                {
                    return;
                }
                Rule.Key = value ?? string.Empty;
                OnPropertyChanged(Strings.KeyProp);
                OnPropertyChanged(Strings.HeaderProp);
            }
        }

        public string Title
        {
            get
            {
                // A non-default rule with a blank key shows NewPresetTitle.
                return Rule.IsDefault ? Strings.DefaultTitle
                    : string.IsNullOrWhiteSpace(Rule.Key) ? Strings.NewPresetTitle : Rule.Key;
            }
        }

        public string CeilingType
        {
            get { return Rule.CeilingType; }
            set
            {
                // Null is stored as an empty string, and NotifyActivated refreshes Summary and
                // informs listeners.
                Rule.CeilingType = value ?? string.Empty;
                OnPropertyChanged(Strings.CeilingTypeProp);
                NotifyActivated();
            }
        }

        public string BaseType
        {
            get { return Rule.BaseType; }
            set
            {
                Rule.BaseType = value ?? string.Empty;
                OnPropertyChanged(Strings.BaseTypeProp);
                NotifyActivated();
            }
        }

        public string BaseHeight
        {
            get { return Rule.BaseHeightMm.ToString(Strings.BaseHeightFormat, System.Globalization.CultureInfo.CurrentCulture); }
            set
            {
                double mm;
                // Text that doesn't parse, or parses to 0 or less (such as "abc" or "-5"), keeps
                // the old height. The change event is raised anyway, so the box re-reads and shows
                // the stored value again.
                if (NumberParser.TryParseNumber(value, out mm) && mm > 0)
                {
                    Rule.BaseHeightMm = mm;
                }
                OnPropertyChanged(Strings.BaseHeightProp);
                NotifyActivated();
            }
        }

        /// Сводка правила.
        public string Summary
        {
            get
            {
                // Each wall type gets an optional band. With both bounds set it becomes
                // WallBandAtOpen, from, WallBandTo, to; with one bound only that half appears;
                // with none it is the bare type. For example, from 0 and to 1200 adds only
                // WallBandTo and 1200 formatted with Strings.Mm. The wall, floor, ceiling and base
                // parts are joined with PipelineJoin, or SummaryEmpty is returned when there are
                // none.
                List<string> parts = new List<string>();
                List<string> walls = new List<string>();
                foreach (WallLayer wall in Rule.TypedWalls)
                {
                    string part = wall.Type.Trim();
                    if (wall.FromMm > 0 && wall.ToMm > 0)
                    {
                        part += Strings.WallBandAtOpen + FmtMm(wall.FromMm) + Strings.WallBandTo + FmtMm(wall.ToMm);
                    }
                    else if (wall.ToMm > 0)
                    {
                        part += Strings.WallBandTo + FmtMm(wall.ToMm);
                    }
                    else if (wall.FromMm > 0)
                    {
                        part += Strings.WallBandAtOpen + FmtMm(wall.FromMm);
                    }
                    walls.Add(part);
                }
                if (walls.Count > 0)
                {
                    parts.Add(Strings.WallList + string.Join(Strings.GlyphSep, walls));
                }
                List<string> floors = new List<string>();
                foreach (string floor in Rule.TypedFloors)
                {
                    floors.Add(floor.Trim());
                }
                if (floors.Count > 0)
                {
                    parts.Add(Strings.FloorList + string.Join(Strings.GlyphSep, floors));
                }
                if (!string.IsNullOrWhiteSpace(Rule.CeilingType))
                {
                    parts.Add(Strings.CeilingList + Rule.CeilingType.Trim());
                }
                if (!string.IsNullOrWhiteSpace(Rule.BaseType))
                {
                    parts.Add(Strings.BaseList + Rule.BaseType.Trim());
                }
                return parts.Count == 0 ? Strings.SummaryEmpty : string.Join(Strings.PipelineJoin, parts);
            }
        }

        private static string FmtMm(double mm)
        {
            return mm.ToString(Strings.Mm, System.Globalization.CultureInfo.CurrentCulture);
        }

        internal void RemoveWall(WallLayerViewModel row)
        {
            // At least one wall row always remains, which matches CanRemove on the row.
            if (Walls.Count <= 1)
            {
                return;
            }
            int ordinal = Walls.IndexOf(row);
            if (ordinal < 0)
            {
                return;
            }
            // The same index is removed from the rule and from the rows, so the two lists stay
            // aligned.
            Rule.WallLayers.RemoveAt(ordinal);
            Walls.RemoveAt(ordinal);
            // Renumber refreshes Caption and CanRemove on every remaining row, because positions
            // and the count have changed.
            Renumber();
            NotifyActivated();
        }

        internal void RemoveFloor(FloorLayerViewModel row)
        {
            // The rules are the same as in RemoveWall, but alignment matters more here because
            // floor rows read their type by index.
            if (Floors.Count <= 1)
            {
                return;
            }
            int ordinal = Floors.IndexOf(row);
            if (ordinal < 0)
            {
                return;
            }
            Rule.FloorLayers.RemoveAt(ordinal);
            Floors.RemoveAt(ordinal);
            Renumber();
            NotifyActivated();
        }

        private void AddWall()
        {
            WallLayer wall = new WallLayer();
            // The new empty layer is appended to both the rule and the rows.
            Rule.WallLayers.Add(wall);
            Walls.Add(NewWallRow(wall));
            Renumber();
            NotifyActivated();
        }

        private void AddFloor()
        {
            // An empty string is the model value for a floor layer that has no type yet.
            Rule.FloorLayers.Add(string.Empty);
            Floors.Add(new FloorLayerViewModel(this));
            Renumber();
            NotifyActivated();
        }

        private void Renumber()
        {
            foreach (WallLayerViewModel wall in Walls)
            {
                wall.RefreshAll();
            }
            foreach (FloorLayerViewModel floor in Floors)
            {
                floor.RefreshAll();
            }
        }

        internal void NotifyActivated()
        {
            // Summary is raised first, so it is already current when Activated handlers run.
            OnPropertyChanged(Strings.SummaryProp);
            Activated?.Invoke(this);
        }

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private WallLayerViewModel NewWallRow(WallLayer wall)
        {
            return new WallLayerViewModel(wall, this);
        }

        /// <summary>
        /// These adapt the command's object parameter to the parameterless AddWall, AddFloor and
        /// the IsOpen toggle.
        /// </summary>
        private void AddWall(object parameter)
        {
            AddWall();
        }

        private void AddFloor(object parameter)
        {
            AddFloor();
        }

        private void ToggleOpen(object parameter)
        {
            IsOpen = !IsOpen;
        }
    }
}
