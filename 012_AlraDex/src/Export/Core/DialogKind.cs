/*
 * Three dialog kinds; None is value zero, the default when unset.
 */
namespace Export.Core
{
    public enum DialogKind
    {
        None,
        Message,
        Ask
    }
}
