// Hidden strings that part 020 (ViewToolIconRenderer's colours) reads from the shared encoded table: its data is not
// in the repo, so each getter returns an empty string; nothing is decoded.
namespace StringTables
{
    internal static partial class StringTable
    {
        internal static string GetEntry220() => string.Empty;
        internal static string GetEntry221() => string.Empty;
        internal static string GetEntry222() => string.Empty;
        internal static string GetEntry223() => string.Empty;
        internal static string GetEntry224() => string.Empty;
    }
}
