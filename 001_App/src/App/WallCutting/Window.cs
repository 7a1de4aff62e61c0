/*
 * Defines the row view models that the finish-rule editor binds to. WallLayerViewModel edits a
 * WallLayer object directly. FloorLayerViewModel holds no value and reads and writes its entry in
 * the owner's Rule.FloorLayers by its current position in the owner's Floors list. Both take their
 * type lists from the owning FinishRuleViewModel, call back into it to remove themselves and
 * report edits through NotifyActivated, and depend on it calling RefreshAll after the list
 * changes. RoomLinkViewModel edits a RoomTarget pair and leaves its removal to a callback from its
 * creator.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Planning;
using AlraDex.Core.Views;

namespace App.WallCutting
{
    /// Слой стены в стопке со своей кнопкой удаления.
    public class WallLayerViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// _rangeOpen is only the manual expand state; RangeOpen also takes the stored bounds into
        /// account.
        /// </summary>
        private readonly FinishRuleViewModel _owner;
        private bool _rangeOpen;

        public WallLayerViewModel(WallLayer wall, FinishRuleViewModel owner)
        {
            Layer = wall;
            _owner = owner;
            RemoveCommand = new UiCommand(Remove, CanExecuteRemove);
            ToggleRangeCommand = new UiCommand(ToggleRange, null);
        }

        public override string ToString()
        {
            return Layer.Type ?? string.Empty;
        }

        public WallLayer Layer { get; }

        public IList<string> Types
        {
            // This list is shared from the owner, so every wall row offers the same types.
            get { return _owner.WallTypes; }
        }

        public ICommand RemoveCommand { get; }

        public ICommand ToggleRangeCommand { get; }

        public string Type
        {
            get { return Layer.Type; }
            set
            {
                Layer.Type = value ?? string.Empty;
                OnPropertyChanged(Strings.TypeProp);
                _owner.NotifyActivated();
            }
        }

        public bool CanRemove
        {
            // Mirrors the owner's rule that the last row can't be removed; RefreshAll re-raises it
            // after the count changes.
            get { return _owner.Walls.Count > 1; }
        }

        public string Caption
        {
            get
            {
                // The position is looked up on each call. The third row (ordinal 2) shows 3
                // between WallMoreCaption and its suffix, while row 0, or a row not in the list,
                // shows TopMarkTitle.
                int ordinal = _owner.Walls.IndexOf(this);
                return ordinal > 0
                    ? Strings.WallMoreCaption + (ordinal + 1) + Strings.WallMoreCaptionSuffix
                    : Strings.TopMarkTitle;
            }
        }

        public string FromText
        {
            get { return Fmt(Layer.FromMm); }
            set
            {
                // Clearing the box stores 0, while invalid or negative input keeps the old bound;
                // the change event then makes the box show the stored value.
                Layer.FromMm = Parse(value, Layer.FromMm);
                OnPropertyChanged(Strings.FromTextProp);
                _owner.NotifyActivated();
            }
        }

        public string ToText
        {
            get { return Fmt(Layer.ToMm); }
            set
            {
                Layer.ToMm = Parse(value, Layer.ToMm);
                OnPropertyChanged(Strings.ToTextProp);
                _owner.NotifyActivated();
            }
        }

        /// Диапазон показан и после ручного сворачивания, пока в нём есть значения.
        public bool RangeOpen
        {
            // While either bound is above 0 the getter stays true, and the setter compares only
            // the manual flag, so a toggle can't hide the range. With FromMm 500 and the flag
            // false, ToggleRange sets false again and returns.
            get { return _rangeOpen || Layer.FromMm > 0 || Layer.ToMm > 0; }
            set
            {
                if (_rangeOpen == value)
                {
                    return;
                }
                _rangeOpen = value;
                OnPropertyChanged(Strings.RangeOpenProp);
            }
        }

        /// Перенумеровка элементов стопки после удаления и добавления.
        public void RefreshAll()
        {
            OnPropertyChanged(Strings.CaptionProp);
            OnPropertyChanged(Strings.CanRemoveProp);
        }

        private static string Fmt(double mm)
        {
            // 0, or any value not above 0, shows as an empty box, which Parse turns back into 0.
            return mm > 0 ? mm.ToString(Strings.Mm, System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
        }

        private static double Parse(string text, double current)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }
            double mm;
            // For example, "abc" and "-10" return current, while "0" is accepted.
            return NumberParser.TryParseNumber(text, out mm) && mm >= 0 ? mm : current;
        }

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Remove(object parameter)
        {
            // The owner removes this row from both lists, and does nothing when only one row is
            // left.
            _owner.RemoveWall(this);
        }

        private bool CanExecuteRemove(object parameter)
        {
            return CanRemove;
        }

        private void ToggleRange(object parameter)
        {
            RangeOpen = !RangeOpen;
        }
    }

    /// Строка пола в стопке со своей кнопкой удаления.
    public class FloorLayerViewModel : INotifyPropertyChanged
    {
        private readonly FinishRuleViewModel _owner;

        public FloorLayerViewModel(FinishRuleViewModel owner)
        {
            _owner = owner;
            RemoveCommand = new UiCommand(Remove, CanExecuteRemove);
        }

        public override string ToString()
        {
            return Type ?? string.Empty;
        }

        public IList<string> Types
        {
            get { return _owner.FloorTypes; }
        }

        public ICommand RemoveCommand { get; }

        public int Index
        {
            // This is -1 once the row has been removed from the owner's list; it is looked up on
            // each access, so it follows shifts after other removals.
            get { return _owner.Floors.IndexOf(this); }
        }

        public string Type
        {
            get
            {
                // The bounds check covers a detached row (index -1) and an index past the rule's
                // list: the getter returns empty text and the setter ignores the write.
                return Index < 0 || Index >= _owner.Rule.FloorLayers.Count
                    ? string.Empty
                    : _owner.Rule.FloorLayers[Index];
            }
            set
            {
                if (Index < 0 || Index >= _owner.Rule.FloorLayers.Count)
                {
                    return;
                }
                _owner.Rule.FloorLayers[Index] = value ?? string.Empty;
                OnPropertyChanged(Strings.TypeProp);
                _owner.NotifyActivated();
            }
        }

        public bool CanRemove
        {
            get { return _owner.Floors.Count > 1; }
        }

        public string Caption
        {
            get
            {
                // Row 0 shows BuildingCore, and later rows use the same numbered caption as walls.
                return Index > 0
                    ? Strings.WallMoreCaption + (Index + 1) + Strings.WallMoreCaptionSuffix
                    : Strings.BuildingCore;
            }
        }

        /// Перенумеровка строк после удаления и добавления.
        public void RefreshAll()
        {
            OnPropertyChanged(Strings.CaptionProp);
            OnPropertyChanged(Strings.CanRemoveProp);
        }

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Remove(object parameter)
        {
            _owner.RemoveFloor(this);
        }

        private bool CanExecuteRemove(object parameter)
        {
            return CanRemove;
        }
    }

    /// Связка параметра помещения с целью.
    public class RoomLinkViewModel : INotifyPropertyChanged
    {
        public RoomLinkViewModel(RoomTarget link, IList<string> roomParameters, IList<string> targets,
            System.Action<RoomLinkViewModel> remove)
        {
            Link = link;
            RoomParameters = roomParameters;
            Targets = targets;
            // The row removes nothing itself; it passes itself to the callback, which decides what
            // happens.
            RemoveCommand = new UiCommand(parameter => remove(this), null);
        }

        public override string ToString()
        {
            return (Link.Room ?? string.Empty) + Strings.LinkArrow + (Link.Target ?? string.Empty);
        }

        public RoomTarget Link { get; }

        public IList<string> RoomParameters { get; }

        public IList<string> Targets { get; }

        public ICommand RemoveCommand { get; }

        public string Room
        {
            get { return Link.Room; }
            set
            {
                // These setters don't notify any owner; they store null as an empty string and
                // raise only their own change event.
                Link.Room = value ?? string.Empty;
                OnPropertyChanged(Strings.RoomProp);
            }
        }

        public string Target
        {
            get { return Link.Target; }
            set
            {
                Link.Target = value ?? string.Empty;
                OnPropertyChanged(Strings.TargetProp);
            }
        }

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
