namespace App.Caching
{
    public enum LoadFilter
    {
        /// <summary>
        /// Zero means no filtering, so a default filter shows every link.
        /// </summary>
        All = 0,
        Loaded = 1,
        Unloaded = 2,
        NotFound = 3,
        Other = 4,
    }
}
