/*
 * Holds small bindable row types that raise PropertyChanged so a bound view re-reads them. Some
 * rows read live from an owner or a wrapped object: RemarkFilterItem takes its counts, selection
 * and command from an ApartmentViewModel, and TableToggle writes its state into a ConditionTable
 * and reports it through a callback. Other rows cache what they show and must be refreshed by
 * their owner. StageRow is refreshed through Update. ViewTargetItem holds a snapshot of a Revit
 * plan view's state that Retarget or Refresh reads again. A comparer by object identity and static
 * builders for locked-apartment messages complete the set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ApartmentCalc;
using ApartmentImport;
using AlraDex.Apartments.Services;

namespace ApartmentRooms
{
    /// <summary>One row of the remark filter list: a stage, or <c>null</c> for the row that covers every stage.</summary>
    public sealed class RemarkFilterItem : INotifyPropertyChanged
    {
        /// <summary>
        /// The row keeps no copies of the owner's values, so when the owner's counts or filter
        /// change it must be told to re-read through RaiseChanged.
        /// </summary>
        private readonly ApartmentViewModel _owner;

        internal RemarkFilterItem(RemarkStage? stage, ApartmentViewModel owner)
        {
            Stage = stage;
            _owner = owner;
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>The stage this row stands for, or <c>null</c> for the row that covers every stage.</summary>
        public RemarkStage? Stage { get; }
        /// <summary>How many remarks the stage holds; the opening row holds the whole of them.</summary>
        public int Count => !Stage.HasValue ? _owner.RemarksTotal : _owner.RemarkCounts[(int)Stage.Value];
        public string Text => RemarkReporting.CountLabel(Stage, Count);
        /// <summary>Whether this row is the one being shown.</summary>
        public bool IsSelected => _owner.RemarkFilter == Stage;
        /// <summary>
        /// The all-stages row is always shown. A stage row with no remarks is hidden unless it is
        /// the current filter. For example, a selected stage whose count has dropped to 0 stays in
        /// the list, so the active filter never disappears.
        /// </summary>
        public bool IsVisible => !Stage.HasValue || Count > 0 || IsSelected;
        public ICommand Command => _owner.FilterRemarksCommand;
        /// <summary>Tells the view to read every value again. An empty name means every value.</summary>
        internal void RaiseChanged() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        public override string ToString() => Text;
    }

    /// <summary>
    /// Compares by object identity only, ignoring any Equals override, and hashes with
    /// RuntimeHelpers.GetHashCode, so two distinct objects with equal contents stay separate
    /// entries. Both interfaces are implemented explicitly, so the comparer works only when used
    /// through them, for example when passed to a set or dictionary.
    /// </summary>
    internal sealed class ReferenceComparer : IEqualityComparer<object>, IEqualityComparer<INotifyPropertyChanged>
    {
        public static readonly ReferenceComparer Instance = new ReferenceComparer();

        bool IEqualityComparer<object>.Equals(object x, object y) => x == y;

        int IEqualityComparer<object>.GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);

        bool IEqualityComparer<INotifyPropertyChanged>.Equals(INotifyPropertyChanged x, INotifyPropertyChanged y) => (object)x == (object)y;

        int IEqualityComparer<INotifyPropertyChanged>.GetHashCode(INotifyPropertyChanged obj) => RuntimeHelpers.GetHashCode(obj);
    }

    /// <summary>
    /// Immutable label, count and danger flag, all set once in the constructor.
    /// </summary>
    public class StatusLabel
    {
        public StatusLabel(string label, int count, bool danger)
        {
            Label = label;
            Count = count;
            Danger = danger;
        }
        public string Label { get; }
        public int Count { get; }
        public bool Danger { get; }
    }

    /// <summary>
    /// Lets a checkbox switch a ConditionTable on and off; the on state lives in Table.Enabled, not
    /// in this object.
    /// </summary>
    public class TableToggle : INotifyPropertyChanged
    {
        private readonly Action _changed;

        public TableToggle(ConditionTable table, Action changed)
        {
            Table = table;
            _changed = changed;
        }
        public ConditionTable Table { get; }
        public string Name => Table.Name;
        public string Hint
        {
            get
            {
                // When a target parameter is named, the hint places that name between two fixed
                // texts; otherwise it is one fixed text.
                if (!string.IsNullOrWhiteSpace(Table.TargetParameter))
                    return LocalizedText.Messages.jp() + Table.TargetParameter + LocalizedText.Messages.FX();
                return LocalizedText.Messages.jQ();
            }
        }
        public bool IsOn
        {
            get => Table.Enabled;
            set
            {
                // Setting the same value returns early, so neither the notice nor the owner
                // callback fires; otherwise the callback runs after the table has changed, so the
                // owner sees the new state.
                if (Table.Enabled == value) return;
                Table.Enabled = value;
                Notify(LocalizedText.Messages.jq());
                _changed?.Invoke();
            }
        }
        /// <summary>
        /// Raises two notices without touching Table; IsOn's setter is the only other path here
        /// that notifies, so this is needed when Table.Enabled is changed some other way.
        /// </summary>
        public void NotifyAll()
        {
            Notify(LocalizedText.Messages.jq());
            Notify(LocalizedText.Messages.jR());
        }
        public event PropertyChangedEventHandler PropertyChanged;
        private void Notify([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public sealed class StageRow : INotifyPropertyChanged
    {
        private RemarkBadge _badge;
        private bool _selected;

        internal StageRow(RemarkStage stage)
        {
            Stage = stage;
            // Starts from the status of an empty badge, so BadgeText and Tone have a value before
            // the first Update.
            _badge = RemarkReporting.StageStatus(stage, new EmptyBadge());
        }
        public event PropertyChangedEventHandler PropertyChanged;
        public RemarkStage Stage { get; }
        public int Number => RemarkReporting.StageNumber(Stage);
        public string Name => RemarkReporting.StageName(Stage);
        public string Caption => Number.ToString() + LocalizedText.Messages.jr() + Name;
        public string BadgeText => _badge.Text;
        public StageTone Tone => _badge.Tone;
        public int Count { get; private set; }
        public bool Ran { get; private set; }
        public bool IsSelected
        {
            get => _selected;
            set
            {
                if (_selected == value) return;
                _selected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(LocalizedText.Messages.jS()));
            }
        }
        public string Tip => Name + LocalizedText.Messages.ek() + BadgeText + LocalizedText.Messages.js();
        /// <summary>Takes the stage's new state and tells the view only when something shown has changed.</summary>
        internal void Update(bool ran, RemarkBadge badge, int count, bool selected)
        {
            // The change test runs before the fields are overwritten. It compares the badge by
            // text and tone, not by reference, so a new badge with the same contents does not
            // count as a change.
            var changed = ran != Ran || count != Count || badge.Text != _badge.Text || badge.Tone != _badge.Tone;
            Ran = ran;
            _badge = badge;
            Count = count;
            // Selection goes through IsSelected, which raises its own notice, and is left out of
            // the change test, so a change in selection alone does not trigger the full re-read.
            IsSelected = selected;
            if (changed)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
        public override string ToString() => Name + LocalizedText.Messages.ek() + BadgeText;
    }

    public class ViewTargetItem : INotifyPropertyChanged
    {
        private bool _hasView;
        /// <summary>
        /// These three fields are a snapshot filled by ReadView; the members that use them do not
        /// query the view again.
        /// </summary>
        private Autodesk.Revit.DB.ElementId _viewId;
        private bool _isChecked;
        private string _viewName = string.Empty;

        public ViewTargetItem(RoomInfo target)
        {
            Target = target;
            ReadView();
        }
        public RoomInfo Target { get; private set; }
        /// <summary>
        /// A null target keeps the current one, but the view is still read again and every value
        /// announced again.
        /// </summary>
        internal void Retarget(RoomInfo target)
        {
            if (target != null) Target = target;
            Refresh();
        }
        /// <summary>Reads the plan view's state once, so the view is not asked again while the list is drawn.</summary>
        private void ReadView()
        {
            try
            {
                // IsValidObject filters out a view that is no longer valid in the document; any
                // exception while reading ends in the no-view state through the catch.
                var view = Target != null ? Target.View : null;
                _hasView = view != null && view.IsValidObject;
                _viewName = _hasView ? view.Name ?? string.Empty : string.Empty;
                _viewId = _hasView ? view.Id : null;
            }
            catch
            {
                _hasView = false;
                _viewName = string.Empty;
                _viewId = null;
            }
        }
        internal Autodesk.Revit.DB.ElementId ViewId => _viewId;
        internal string ViewNameShown => _viewName;
        /// <summary>
        /// This and the members below dereference Target without a check, so they need a non-null
        /// target even though ReadView accepts null.
        /// </summary>
        public string Key => Target.Key;
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value) return;
                _isChecked = value;
                Notify(LocalizedText.Messages.Fd());
                CheckedChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler CheckedChanged;
        public string Value => Target.Value;
        public string LevelName => Target.LevelName;
        /// <summary>
        /// Shows the target's own view name and falls back to a fixed text when that is blank; the
        /// cached name of the actual view is ViewNameShown.
        /// </summary>
        public string ViewName => !string.IsNullOrWhiteSpace(Target.ViewName) ? Target.ViewName : LocalizedText.Messages.kx();
        public string RoomsText => Target.Rooms.Count.ToString(CultureInfo.CurrentCulture);
        /// <summary>
        /// Stays blank when there are no rooms, so a zero area is not shown.
        /// </summary>
        public string AreaText => Target.Rooms.Count != 0
            ? Target.AreaSqM.ToString(LocalizedText.Messages.kY(), CultureInfo.CurrentCulture)
            : string.Empty;
        private ViewState State
        {
            get
            {
                // The cached HasView is checked first, so without a live view the state is None
                // whatever Target.State says. With a view, Created and Updated pass through and
                // any other target state counts as Exists.
                if (!HasView) return ViewState.None;
                if (Target.State == ViewState.Created || Target.State == ViewState.Updated) return Target.State;
                return ViewState.Exists;
            }
        }
        public string StateText
        {
            get
            {
                switch (State)
                {
                    case ViewState.Created: return LocalizedText.Messages.ky();
                    case ViewState.Updated: return LocalizedText.Messages.kZ();
                    case ViewState.Exists: return LocalizedText.Messages.kz();
                    default: return LocalizedText.Messages.dt();
                }
            }
        }
        /// <summary>
        /// Gives the enum name, for example "Created", which a view can match on.
        /// </summary>
        public string StateKind => State.ToString();
        public string StateTip
        {
            get
            {
                switch (State)
                {
                    case ViewState.Created: return LocalizedText.Messages.LA();
                    case ViewState.Updated: return LocalizedText.Messages.La();
                    // For an existing view, Target.Adopt chooses between two tips.
                    case ViewState.Exists: return Target.Adopt ? LocalizedText.Messages.Lb() : LocalizedText.Messages.LB();
                    default: return LocalizedText.Messages.LC();
                }
            }
        }
        public bool HasView => _hasView;
        public bool HasRooms => Target.Rooms.Count > 0;
        /// <summary>
        /// Errors and notes are joined with one fixed separator; HasError and HasNote go through
        /// the sequences again on every read.
        /// </summary>
        public string ErrorText => string.Join(LocalizedText.Messages.BA(), Target.AllErrors);
        public bool HasError => Target.AllErrors.Any();
        public string NoteText => string.Join(LocalizedText.Messages.BA(), Target.AllNotes);
        public bool HasNote => Target.AllNotes.Any();
        /// <summary>
        /// Uses the cached view name, so it matches the state last read, not the target's stated
        /// name.
        /// </summary>
        public string OpenTip => !_hasView
            ? LocalizedText.Messages.Lc()
            : LocalizedText.Messages.LD() + _viewName + LocalizedText.Messages.FX();
        public void Refresh()
        {
            ReadView();
            // An empty property name tells the view to re-read every value after the snapshot has
            // been refreshed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
        public event PropertyChangedEventHandler PropertyChanged;
        private void Notify([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public static class LockedMessages
    {
        public const string LockedNote = "Квартира закрыта, правка меняет её вручную.";

        /// <summary>
        /// Each message is a base text followed by NoteSuffix, which adds a fixed suffix only when
        /// withNote is set.
        /// </summary>
        public static string LockedMessage(bool withNote) => LocalizedText.Messages.Ld() + NoteSuffix(withNote);

        /// <summary>
        /// The first flag picks one of two base texts before the same optional suffix is added.
        /// </summary>
        public static string LockedMessageWithNote(bool first, bool withNote) =>
            (first ? LocalizedText.Messages.Le() : LocalizedText.Messages.LE()) + NoteSuffix(withNote);

        private static string NoteSuffix(bool withNote) => !withNote ? string.Empty : LocalizedText.Messages.LF();
    }
}
