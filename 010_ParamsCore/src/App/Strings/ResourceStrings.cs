// The part's encoded text table is not in the repository: each getter that the code calls returns an empty string.
namespace App.Strings
{
    internal static class ResourceStrings
    {
        public static string GetCachedString8() => string.Empty;
        public static string GetCachedString10() => string.Empty;
        public static string GetCachedString11() => string.Empty;
    }
}
