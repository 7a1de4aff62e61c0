// Hidden strings that part 005 (ViewRange) reads from the shared encoded table (see 011's StringTable.cs): its data is
// not in the repo, so each getter returns an empty string; nothing is decoded.
namespace StringTables
{
    internal static partial class StringTable
    {
        internal static string GetString11() => string.Empty;
        internal static string GetString13() => string.Empty;
        internal static string GetString15() => string.Empty;
    }
}
