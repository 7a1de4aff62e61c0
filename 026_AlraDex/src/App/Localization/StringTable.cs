// The part's encoded text table is not in the repository: each getter that the code calls returns an empty string.
// 023 declares a class of the same name with other getters; the two are one partial class.
namespace App.Localization
{
    internal partial class StringTable
    {
        internal static string Text007() => string.Empty;
        internal static string Text008() => string.Empty;
        internal static string Text009() => string.Empty;
        internal static string Text010() => string.Empty;
        internal static string Text013() => string.Empty;
        internal static string Text014() => string.Empty;
        internal static string Text015() => string.Empty;
        internal static string Text016() => string.Empty;
        internal static string Text020() => string.Empty;
        internal static string Text038() => string.Empty;
        internal static string Text039() => string.Empty;
        internal static string Text040() => string.Empty;
        internal static string Text046() => string.Empty;
        internal static string Text152() => string.Empty;
        internal static string Text166() => string.Empty;
        internal static string Text167() => string.Empty;
        internal static string Text168() => string.Empty;
        internal static string Text169() => string.Empty;
        internal static string Text170() => string.Empty;
        internal static string Text171() => string.Empty;
        internal static string Text172() => string.Empty;
        internal static string Text173() => string.Empty;
        internal static string Text174() => string.Empty;
        internal static string Text175() => string.Empty;
        internal static string Text176() => string.Empty;
        internal static string Text177() => string.Empty;
        internal static string Text178() => string.Empty;
        internal static string Text179() => string.Empty;
        internal static string Text180() => string.Empty;
        internal static string Text181() => string.Empty;
        internal static string Text182() => string.Empty;
        internal static string Text183() => string.Empty;
        internal static string Text184() => string.Empty;
        internal static string Text206() => string.Empty;
        internal static string Text207() => string.Empty;
        internal static string Text208() => string.Empty;
    }
}
