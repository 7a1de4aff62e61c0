namespace ViewFilters
{
    /// <summary>
    /// An unset ElementCategory field defaults to Wall, the zero member, so reordering changes that
    /// default.
    /// </summary>
    public enum ElementCategory
    {
        Wall,
        Linear,
        Slab,
        Family
    }
}
