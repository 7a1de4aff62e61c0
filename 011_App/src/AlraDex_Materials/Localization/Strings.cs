// Hidden strings of part 011 (Materials, the swap picture's captions): the table is not in the repo, so
// each text that the code reads is an empty string; nothing is decoded.
namespace AlraDex_Materials.Localization
{
    internal static class Strings
    {
        internal static string SchemePick => string.Empty;
        internal static string SchemePurgeAction => string.Empty;
        internal static string SchemePurgeIdle => string.Empty;
        internal static string SchemeSampledUnused => string.Empty;
        internal static string SchemeInspecting => string.Empty;
        internal static string SchemeReplaceRefused => string.Empty;
        internal static string SchemeIsolateStep => string.Empty;
    }
}
