// Hidden strings of part 021 (FindById): the encoded table is not in the repo, so each getter that the
// code calls returns an empty string; nothing is decoded.
namespace Resources
{
    internal static partial class StringTable
    {
        internal static string Text76() => string.Empty;
        internal static string Text91() => string.Empty;
        internal static string Text92() => string.Empty;
        internal static string Text93() => string.Empty;
    }
}
