// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `doc.Add(new Room { LevelId, Area, Location = new LocationPoint(p) })`, its contour in
// `Boundary`, its number, name and offsets as built-in parameters (ROOM_NUMBER, ROOM_NAME, ROOM_LOWER_OFFSET ...).
namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        public Room()
        {
            Category = new Category(BuiltInCategory.OST_Rooms, "Помещения");
        }

        /// <summary>Feet from the base (level and base offset) to the upper limit (its level, the room's own when unset, and limit offset).</summary>
        public double UnboundedHeight => (UpperLimit ?? Level)?.Elevation + LimitOffset - Level?.Elevation - BaseOffset ?? 0;

        public double BaseOffset
        {
            get => get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET)?.AsDouble() ?? 0;
            set => SetParameter(BuiltInParameter.ROOM_LOWER_OFFSET, value);
        }

        public double LimitOffset
        {
            get => get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET)?.AsDouble() ?? 0;
            set => SetParameter(BuiltInParameter.ROOM_UPPER_OFFSET, value);
        }

        public Level UpperLimit
        {
            get => Document?.GetElement(get_Parameter(BuiltInParameter.ROOM_UPPER_LEVEL)?.AsElementId()) as Level;
            set => SetParameter(BuiltInParameter.ROOM_UPPER_LEVEL, value?.Id ?? ElementId.InvalidElementId);
        }
    }
}
