namespace AlraDex.ViewFilters.Services
{
    /// <summary>
    /// An unset SampleShape field defaults to Wall, the zero member, so reordering changes that
    /// default.
    /// </summary>
    public enum SampleShape
    {
        Wall,
        Linear,
        Slab,
        Family
    }
}
