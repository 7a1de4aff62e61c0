/*
 * One entry in a view range level list: the current level, the level above or below, unlimited, an
 * explicit level, or an unknown id, each made by its own factory. Id holds either a PlanViewRange
 * constant or the level's element id, and Kind tells which case applies. Only Display raises
 * PropertyChanged, so labels can change in place.
 */
using System.ComponentModel;
using Autodesk.Revit.DB;

namespace LevelEditing
{
    public class ViewRangeOption : INotifyPropertyChanged
    {
        private string _display;

        public ElementId Id { get; private set; }

        public NeighborScope Kind { get; private set; }

        public string Display
        {
            get => _display;
            private set
            {
                // An equal value raises no notification.
                if (_display == value)
                {
                    return;
                }

                _display = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(UiStrings.i()));
            }
        }

        /// <summary>
        /// Filled only for explicit levels, converted from Revit's internal units; for every other
        /// kind it stays 0. It raises no change notification.
        /// </summary>
        public double AbsElevationMm { get; private set; }

        public bool IsUnlimited => Kind == NeighborScope.Unlimited;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Controls that show items without a template display this text.
        /// </summary>
        public override string ToString()
        {
            return Display;
        }

        public void SetFromLevel(Level level)
        {
            // Ignored for a null level or any kind other than Explicit.
            if (level == null || Kind != NeighborScope.Explicit)
            {
                return;
            }

            Display = level.Name;
            AbsElevationMm = PlanViewHelpers.FromInternalUnits(level.Elevation);
        }

        public void SetLabel(string label)
        {
            // Only the current-level option takes a label; other kinds ignore the call.
            if (Kind == NeighborScope.Current)
            {
                Display = CurrentLabel(label);
            }
        }

        private static string CurrentLabel(string label)
        {
            // A label is wrapped between two fixed strings; a null or empty one gets a separate
            // fallback text.
            if (!string.IsNullOrEmpty(label))
            {
                return UiStrings.J() + label + UiStrings.j();
            }

            return UiStrings.K();
        }

        public static ViewRangeOption CreateCurrent(string label)
        {
            return new ViewRangeOption { Id = PlanViewRange.Current, Kind = NeighborScope.Current, Display = CurrentLabel(label) };
        }

        public static ViewRangeOption CreateLevelAbove()
        {
            return new ViewRangeOption { Id = PlanViewRange.LevelAbove, Kind = NeighborScope.Above, Display = UiStrings.k() };
        }

        public static ViewRangeOption CreateLevelBelow()
        {
            return new ViewRangeOption { Id = PlanViewRange.LevelBelow, Kind = NeighborScope.Below, Display = UiStrings.L() };
        }

        public static ViewRangeOption CreateUnlimited()
        {
            return new ViewRangeOption { Id = PlanViewRange.Unlimited, Kind = NeighborScope.Unlimited, Display = UiStrings.l() };
        }

        /// <summary>
        /// The level must not be null, since its id, name and elevation are read directly.
        /// </summary>
        public static ViewRangeOption CreateForLevel(Level level)
        {
            return new ViewRangeOption
            {
                Id = level.Id,
                Kind = NeighborScope.Explicit,
                Display = level.Name,
                AbsElevationMm = PlanViewHelpers.FromInternalUnits(level.Elevation)
            };
        }

        /// <summary>
        /// Keeps the given id but shows a fixed text, with Kind Unknown.
        /// </summary>
        public static ViewRangeOption CreateUnknown(ElementId id)
        {
            return new ViewRangeOption { Id = id, Kind = NeighborScope.Unknown, Display = UiStrings.M() };
        }
    }
}
