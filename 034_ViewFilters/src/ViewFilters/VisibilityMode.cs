namespace AlraDex.ViewFilters.ViewModels
{
    /// <summary>
    /// Filters is the zero member, so any unassigned FilterTool field resolves to Filters.
    /// </summary>
    public enum FilterTool
    {
        Filters,
        Overrides,
        Hidden
    }
}
