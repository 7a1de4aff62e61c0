namespace AlraDex.LinkManager.ViewModels
{
    /// <summary>The action a button or row is about to take, as the preview describes it.</summary>
    public enum LinkAction
    {
        None,
        Add,
        Delete,
        Reload,
        Repath,
        Unload
    }
}
