// The older parameter importer's hidden text table. Its data is not in the repository: every getter
// that the built code calls (the icon's colours) is here and returns an empty string.
namespace Localization
{
    internal static partial class StringTable
    {
        public static string GetString131() { return string.Empty; }
        public static string GetString132() { return string.Empty; }
        public static string GetString133() { return string.Empty; }
    }
}
