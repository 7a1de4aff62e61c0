namespace App.Caching
{
    public enum FileStatus
    {
        /// <summary>
        /// Zero is the default, so an unset status reads as not yet checked rather than missing.
        /// </summary>
        NotChecked = 0,
        Unknown = 1,
        Present = 2,
        Missing = 3,
    }
}
