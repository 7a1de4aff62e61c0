// Hidden strings of part 011 (Materials, App.Reporting): the encoded table is not in the repo, so each
// getter that the code calls returns an empty string; nothing is decoded.
namespace StringTables
{
    internal static partial class StringTable
    {
        internal static string GetString43() => string.Empty;
        internal static string GetString45() => string.Empty;
        internal static string GetString50() => string.Empty;
        internal static string GetString51() => string.Empty;
        internal static string GetString52() => string.Empty;
        internal static string GetString53() => string.Empty;
        internal static string GetString54() => string.Empty;
        internal static string GetString55() => string.Empty;
        internal static string GetString56() => string.Empty;
        internal static string GetString57() => string.Empty;
        internal static string GetString58() => string.Empty;
        internal static string GetString59() => string.Empty;
        internal static string GetString60() => string.Empty;
        internal static string GetString61() => string.Empty;
        internal static string GetString62() => string.Empty;
        internal static string GetString63() => string.Empty;
        internal static string GetString64() => string.Empty;
        internal static string GetString65() => string.Empty;
        internal static string GetString66() => string.Empty;
        internal static string GetString67() => string.Empty;
        internal static string GetString68() => string.Empty;
        internal static string GetString69() => string.Empty;
        internal static string GetString70() => string.Empty;
        internal static string GetString71() => string.Empty;
        internal static string GetString72() => string.Empty;
        internal static string GetString73() => string.Empty;
        internal static string GetString86() => string.Empty;
        internal static string GetString97() => string.Empty;
        internal static string GetString102() => string.Empty;
        internal static string GetString103() => string.Empty;
        internal static string GetString104() => string.Empty;
        internal static string GetString105() => string.Empty;
        internal static string GetString106() => string.Empty;
        internal static string GetString114() => string.Empty;
        internal static string GetString115() => string.Empty;
        internal static string GetString116() => string.Empty;
        internal static string GetString117() => string.Empty;
        internal static string GetString122() => string.Empty;
    }
}
