// The part's hidden command messages are not in the repository: each getter that the code calls returns an empty string.
namespace AlraDex.Apartments.Strings
{
    internal static class CmdApartments
    {
        internal static string Nodoc => string.Empty;
    }

    internal static class CmdViews
    {
        internal static string N01 => string.Empty;
    }

    internal static class CmdSelect
    {
        internal static string N02 => string.Empty;
        internal static string O10 => string.Empty;
    }
}
