namespace Modes
{
    /// <summary>
    /// Defines how a view range plane is bounded.
    /// </summary>
    public enum BoundKind
    {
        /// <summary>
        /// An unset BoundKind defaults to Current (0), not Unknown, which is last with value 5.
        /// </summary>
        Current,

        Above,

        Below,

        Unlimited,

        Explicit,

        Unknown
    }

    /// <summary>
    /// Defines the kind of system the values are taken from.
    /// </summary>
    public enum FeedSource
    {
        /// <summary>Pipe system.</summary>
        Pipe,

        /// <summary>Cable tray system.</summary>
        Tray
    }

    /// <summary>
    /// Defines the synchronization state of a setting.
    /// </summary>
    public enum SyncState
    {
        InSync,

        Follow,

        Adopt,

        Conflict
    }

    /// <summary>
    /// Defines the planes of a view range.
    /// </summary>
    public enum PlanePosition
    {
        /// <summary>
        /// Values run 0 to 3 in declared order, so reordering members changes any numeric casts or
        /// comparisons.
        /// </summary>
        Top,

        Cut,

        Bottom,

        Depth
    }
}
