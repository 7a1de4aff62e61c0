namespace App.Caching
{
    /// <summary>
    /// Where cached copies are stored; values are explicit, so keep them fixed if they are
    /// persisted.
    /// </summary>
    public enum StorageLocation
    {
        Server = 0,
        Local = 1,
    }
}
