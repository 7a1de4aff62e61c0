// Keyed texts of part 005 (ViewRange): the resource that holds them is not in the repo, so each label that the code
// asks for is an empty string; nothing is decoded or written in its place.
namespace AlraDex.Core.Localization
{
    internal static class RB
    {
        internal static string Label(string key) => string.Empty;
    }
}
