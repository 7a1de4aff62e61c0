namespace AlraDex.ViewFilters.Services
{
    /// <summary>
    /// The button under the pointer, which the filter sample shows the outcome of.
    /// </summary>
    public enum SampleHover
    {
        None,
        Apply,
        Remove
    }
}
