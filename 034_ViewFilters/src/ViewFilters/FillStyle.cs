namespace ViewFilters
{
    /// <summary>
    /// Reordering shifts the underlying integers; None stays first so default(FillStyle) means no
    /// fill.
    /// </summary>
    public enum FillStyle
    {
        None,
        Solid,
        Pattern
    }
}
