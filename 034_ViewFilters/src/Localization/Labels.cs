// Hidden strings of part 034 (the window's pack URI): the encoded table is not in the repo, so the getter
// that the built code calls returns an empty string; nothing is decoded.
namespace Localization
{
    internal static partial class Labels
    {
        internal static string J() => string.Empty;
    }
}
