// The part's hidden UI and command messages are not in the repository: each getter that the code calls returns an
// empty string.
namespace AlraDex.Apartments
{
    internal static class Strings
    {
        internal static string Expand => string.Empty;
        internal static string Collapse => string.Empty;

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
}
