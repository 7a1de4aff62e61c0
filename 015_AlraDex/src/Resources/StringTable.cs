// Hidden strings of part 015 (CommandSearch): the encoded table is not in the repo, so each getter that the
// code calls returns an empty string; nothing is decoded.
namespace Resources
{
    internal static partial class StringTable
    {
        internal static string GetString10() => string.Empty;
        internal static string GetString11() => string.Empty;
    }
}
