// ModelCheck's getters of the hidden Localization text table, with those of the other version's
// MessageFormatter, UnjoinResult and RunSummary (008 declares other getters of the same class). Its data
// is not in the repository: each getter that the built code calls returns an empty string.
namespace Localization
{
    internal static partial class StringTable
    {
        public static string GetString19() { return string.Empty; }
        public static string GetString23() { return string.Empty; }
        public static string GetString56() { return string.Empty; }
        public static string GetString59() { return string.Empty; }
        public static string GetString106() { return string.Empty; }
        public static string GetString129() { return string.Empty; }
        public static string GetString136() { return string.Empty; }
        public static string GetString142() { return string.Empty; }
        public static string GetString143() { return string.Empty; }
        public static string GetString144() { return string.Empty; }
        public static string GetString147() { return string.Empty; }
        public static string GetString168() { return string.Empty; }
        public static string GetString169() { return string.Empty; }
        public static string GetString170() { return string.Empty; }
        public static string GetString171() { return string.Empty; }
        public static string GetString172() { return string.Empty; }
        public static string GetString173() { return string.Empty; }
        public static string GetString178() { return string.Empty; }
        public static string GetString179() { return string.Empty; }
        public static string GetString180() { return string.Empty; }
        public static string GetString181() { return string.Empty; }
        public static string GetString182() { return string.Empty; }
        public static string GetString183() { return string.Empty; }
        public static string GetString184() { return string.Empty; }
        public static string GetString185() { return string.Empty; }
        public static string GetString186() { return string.Empty; }
        public static string GetString187() { return string.Empty; }
        public static string GetString188() { return string.Empty; }
        public static string GetString189() { return string.Empty; }
        public static string GetString190() { return string.Empty; }
        public static string GetString191() { return string.Empty; }
        public static string GetString192() { return string.Empty; }
        public static string GetString193() { return string.Empty; }
        public static string GetString194() { return string.Empty; }
        public static string GetString195() { return string.Empty; }
        public static string GetString196() { return string.Empty; }
        public static string GetString197() { return string.Empty; }
        public static string GetString198() { return string.Empty; }
        public static string GetString199() { return string.Empty; }
        public static string GetString200() { return string.Empty; }
        public static string GetString201() { return string.Empty; }
        public static string GetString202() { return string.Empty; }
        public static string GetString203() { return string.Empty; }
        public static string GetString204() { return string.Empty; }
        public static string GetString205() { return string.Empty; }
        public static string GetString206() { return string.Empty; }
        public static string GetString207() { return string.Empty; }
        public static string GetString208() { return string.Empty; }
        public static string GetString209() { return string.Empty; }
        public static string GetString210() { return string.Empty; }
        public static string GetString211() { return string.Empty; }
        public static string GetString212() { return string.Empty; }
        public static string GetString213() { return string.Empty; }
        public static string GetString214() { return string.Empty; }
        public static string GetString215() { return string.Empty; }
        public static string GetString216() { return string.Empty; }
        public static string GetString217() { return string.Empty; }
        public static string GetString218() { return string.Empty; }
        public static string GetString219() { return string.Empty; }
        public static string GetString221() { return string.Empty; }
        public static string GetString229() { return string.Empty; }
        public static string GetString230() { return string.Empty; }
    }
}
