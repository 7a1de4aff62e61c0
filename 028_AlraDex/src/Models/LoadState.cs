/*
 * Five load states; Unnamed, being first, is the default value.
 */
namespace Models {
    public enum LoadState {
        Unnamed,
        Known,
        Unloaded,
        Nested,
        Unknown
    }
}
