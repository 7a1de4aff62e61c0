// The link manager's hidden text table. Its data is not in the repository: every getter that the
// built code calls is here and returns an empty string. It stands in App.Caching, not in its own
// App.Resources: in one assembly that namespace would hide the global Resources tables of 021 and
// 032 from their App.* files.
namespace App.Caching
{
    internal partial class StringTable
    {
        public static string GetString7() { return string.Empty; }
        public static string GetString8() { return string.Empty; }
        public static string GetString9() { return string.Empty; }
        public static string GetString210() { return string.Empty; }
        public static string GetString211() { return string.Empty; }
        public static string GetString212() { return string.Empty; }
    }
}
