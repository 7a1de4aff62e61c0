namespace AlraDex.LinkManager.Views
{
    /// <summary>
    /// Where a link's new file is taken from: Revit Server or a file on disk.
    /// </summary>
    public enum RepathSource
    {
        Server = 0,
        Local = 1,
    }
}
