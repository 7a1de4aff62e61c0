// Hidden strings of part 021 (FindById): the encoded table is not in the repo, so each getter that the
// code calls returns an empty string; nothing is decoded.
namespace Resources
{
    internal static partial class StringTable
    {
        internal static string Text16() => string.Empty;
        internal static string Text22() => string.Empty;
        internal static string Text34() => string.Empty;
        internal static string Text49() => string.Empty;
        internal static string Text76() => string.Empty;
        internal static string Text77() => string.Empty;
        internal static string Text78() => string.Empty;
        internal static string Text79() => string.Empty;
        internal static string Text80() => string.Empty;
        internal static string Text81() => string.Empty;
        internal static string Text82() => string.Empty;
        internal static string Text83() => string.Empty;
        internal static string Text84() => string.Empty;
        internal static string Text85() => string.Empty;
        internal static string Text86() => string.Empty;
        internal static string Text87() => string.Empty;
        internal static string Text88() => string.Empty;
        internal static string Text89() => string.Empty;
        internal static string Text90() => string.Empty;
        internal static string Text91() => string.Empty;
        internal static string Text92() => string.Empty;
        internal static string Text93() => string.Empty;
        internal static string Text94() => string.Empty;
        internal static string Text95() => string.Empty;
        internal static string Text96() => string.Empty;
        internal static string Text97() => string.Empty;
        internal static string Text98() => string.Empty;
        internal static string Text99() => string.Empty;
        internal static string Text100() => string.Empty;
        internal static string Text101() => string.Empty;
        internal static string Text102() => string.Empty;
        internal static string Text103() => string.Empty;
        internal static string Text104() => string.Empty;
    }
}
