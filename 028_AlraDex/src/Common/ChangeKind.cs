/*
 * Change kinds stored in one byte; None is the zero default.
 */
namespace Common {
    public enum ChangeKind : byte {
        None,
        Added,
        Modified,
        Deleted
    }
}
