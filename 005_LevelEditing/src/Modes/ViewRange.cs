using System.ComponentModel;
using Autodesk.Revit.DB;
using StringTables;

namespace Modes
{
    /// <summary>
    /// Row for one bound of a ViewPlan's view range. The special rows
    /// (Current / Above / Below / Unlimited) carry the matching
    /// <see cref="PlanViewRange"/> id; explicit Level rows carry the
    /// Level's ElementId and its elevation in millimetres.
    /// </summary>
    public class ViewRange : INotifyPropertyChanged
    {
        private string _display;

        /// <summary>
        /// Id and Kind are fixed by the factory methods; only Display and AbsElevationMm change
        /// afterwards.
        /// </summary>
        public ElementId Id { get; private set; }
        public BoundKind Kind { get; private set; }
        public string Display
        {
            get { return _display; }
            private set
            {
                // Skipping equal values avoids redundant change notifications to bound controls.
                if (_display == value) return;
                _display = value;
                // No handler is attached yet during a factory initializer, so the null check keeps
                // construction silent.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Display)));
            }
        }
        /// <summary>
        /// Stays 0 for every kind except Explicit.
        /// </summary>
        public double AbsElevationMm { get; private set; }

        public bool IsUnlimited => Kind == BoundKind.Unlimited;

        public override string ToString() => Display;

        /// <summary>
        /// Re-label an existing row to reflect a Level edit.
        /// No-op for special rows.
        /// </summary>
        public void SetLevel(Level level)
        {
            // The Id is not touched, so the row keeps referring to the same Level.
            if (level == null || Kind != BoundKind.Explicit) return;
            Display = level.Name;
            // Level.Elevation is in feet; for example, 10 ft gives 3048 mm.
            AbsElevationMm = UnitConverter.FeetToMillimetres(level.Elevation);
        }

        /// <summary>
        /// Re-label the Current slot with a cut-plane label.
        /// No-op for any other kind. Pass null when there is no label.
        /// </summary>
        public void SetCustomText(string label)
        {
            if (Kind != BoundKind.Current) return;
            Display = FormatCut(label);
        }

        private static string FormatCut(string label)
        {
            // Null and empty labels both fall back to the plain text.
            return string.IsNullOrEmpty(label)
                ? StringTable.GetString20()
                : StringTable.GetString18() + label + StringTable.GetString19();
        }

        public static ViewRange CreateCurrent(string label) => new ViewRange
        {
            Id = PlanViewRange.Current,
            Kind = BoundKind.Current,
            Display = FormatCut(label),
        };

        public static ViewRange CreateLevelAbove() => new ViewRange
        {
            Id = PlanViewRange.LevelAbove,
            Kind = BoundKind.Above,
            Display = StringTable.GetString21(),
        };

        public static ViewRange CreateLevelBelow() => new ViewRange
        {
            Id = PlanViewRange.LevelBelow,
            Kind = BoundKind.Below,
            Display = StringTable.GetString22(),
        };

        public static ViewRange CreateUnlimited() => new ViewRange
        {
            Id = PlanViewRange.Unlimited,
            Kind = BoundKind.Unlimited,
            Display = StringTable.GetString23(),
        };

        /// <summary>
        /// Throws on a null level; SetLevel is the null-tolerant path.
        /// </summary>
        public static ViewRange CreateFromLevel(Level level) => new ViewRange
        {
            Id = level.Id,
            Kind = BoundKind.Explicit,
            Display = level.Name,
            AbsElevationMm = UnitConverter.FeetToMillimetres(level.Elevation),
        };

        /// <summary>
        /// Row for an ElementId that is neither a special value nor a
        /// known <see cref="Level"/>.
        /// </summary>
        public static ViewRange CreateUnknown(ElementId id) => new ViewRange
        {
            Id = id,
            Kind = BoundKind.Unknown,
            Display = StringTable.GetString24(),
        };

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
