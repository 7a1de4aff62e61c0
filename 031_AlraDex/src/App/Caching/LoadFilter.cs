/*
 * Lists five status filter values, and All, at 0, is the default value.
 */
namespace AlraDex.LinkManager.ViewModels
{
    public enum StatusFilter
    {
        All = 0,
        Loaded = 1,
        Unloaded = 2,
        NotFound = 3,
        Other = 4,
    }
}
