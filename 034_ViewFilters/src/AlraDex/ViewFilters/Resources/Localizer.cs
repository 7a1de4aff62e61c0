namespace AlraDex.ViewFilters.Resources
{
    /// <summary>
    /// The sample scheme's captions. Their text table is not in the repository, so each caption
    /// is blank, like the other hidden strings.
    /// </summary>
    public static class Localizer
    {
        public static string Before => string.Empty;
        public static string After => string.Empty;
    }
}
