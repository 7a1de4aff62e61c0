namespace ViewFilters
{
    /// <summary>
    /// Filters is the zero member, so any unassigned VisibilityMode field resolves to Filters.
    /// </summary>
    public enum VisibilityMode
    {
        Filters,
        Overrides,
        Hidden
    }
}
