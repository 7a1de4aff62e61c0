/*
 * Three folder-opening choices; Ask, value zero, is the default value.
 */
namespace AlraDex.SheetExport.Models
{
    public enum OpenFolderMode
    {
        Ask,
        Always,
        Never
    }
}
