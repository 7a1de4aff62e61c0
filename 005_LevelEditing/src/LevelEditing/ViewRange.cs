/*
 * Declares four enumerations with no behavior attached; what each value means depends on the code
 * that consumes them.
 */
namespace LevelEditing
{
    /// <summary>
    /// Members get implicit integer values from zero in declaration order, so inserting or
    /// reordering members changes their numeric values.
    /// </summary>
    public enum NeighborScope
    {
        Current,
        Above,
        Below,
        Unlimited,
        Explicit,
        Unknown,
    }

    public enum FeedSource
    {
        Pipe,
        Tray,
    }

    public enum SyncStatus
    {
        InSync,
        Follow,
        Adopt,
        Conflict,
    }

    public enum SectionPart
    {
        Top,
        CutLine,
        Bottom,
        Depth,
    }
}
