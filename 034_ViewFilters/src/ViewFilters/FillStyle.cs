namespace AlraDex.ViewFilters.Services
{
    /// <summary>
    /// Reordering shifts the underlying integers; None stays first so default(SampleFill) means no
    /// fill.
    /// </summary>
    public enum SampleFill
    {
        None,
        Solid,
        Pattern
    }
}
