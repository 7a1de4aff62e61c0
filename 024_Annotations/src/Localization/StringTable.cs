// ModelCheck's getters of the hidden Localization text table (008 declares other getters of the same
// class). Its data is not in the repository: each getter that the built code calls returns an empty string.
namespace Localization
{
    internal static partial class StringTable
    {
        public static string GetString221() { return string.Empty; }
    }
}
