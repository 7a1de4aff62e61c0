/*
 * Lists four link-file states, and NotChecked, at 0, is the default of any unset field.
 */
namespace AlraDex.LinkManager.Models
{
    public enum LinkFile
    {
        NotChecked = 0,
        Unknown = 1,
        Found = 2,
        Missing = 3,
    }
}
