/*
 * Declares six option enums with no explicit values, so members number from zero in declared order
 * and each enum's default is its first member; reordering members changes their numeric values.
 */
namespace RoomFinishes
{
    public enum TargetKind
    {
        Selection,
        Level,
        Model
    }

    public enum RoomScope
    {
        None,
        Existing,
        OneNew,
        PerRoom
    }

    public enum ConflictPolicy
    {
        Replace,
        Skip
    }

    public enum WallAction
    {
        Finish,
        DeleteUnplaced,
        Stretch,
        Elevations
    }

    public enum ViewKind
    {
        Section,
        Elevation
    }

    public enum SurfaceKind
    {
        Walls,
        Floor,
        Ceiling,
        Base
    }
}
