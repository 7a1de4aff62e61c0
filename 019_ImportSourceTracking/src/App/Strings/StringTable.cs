// The table import's hidden text table (App.Strings, 025's LoadString getters). Its data is not in the
// repository: every getter that the built code calls is here and returns an empty string.
namespace App.Strings
{
    internal partial class StringTable
    {
        public static string LoadString0() { return string.Empty; }
        public static string LoadString125() { return string.Empty; }
        public static string LoadString180() { return string.Empty; }
        public static string LoadString246() { return string.Empty; }
        public static string LoadString264() { return string.Empty; }
        public static string LoadString265() { return string.Empty; }
        public static string LoadString266() { return string.Empty; }
        public static string LoadString267() { return string.Empty; }
        public static string LoadString268() { return string.Empty; }
        public static string LoadString269() { return string.Empty; }
        public static string LoadString270() { return string.Empty; }
        public static string LoadString271() { return string.Empty; }
        public static string LoadString272() { return string.Empty; }
        public static string LoadString273() { return string.Empty; }
        public static string LoadString274() { return string.Empty; }
        public static string LoadString275() { return string.Empty; }
        public static string LoadString276() { return string.Empty; }
        public static string LoadString277() { return string.Empty; }
        public static string LoadString278() { return string.Empty; }
        public static string LoadString279() { return string.Empty; }
        public static string LoadString280() { return string.Empty; }
        public static string LoadString281() { return string.Empty; }
        public static string LoadString282() { return string.Empty; }
        public static string LoadString283() { return string.Empty; }
        public static string LoadString284() { return string.Empty; }
        public static string LoadString480() { return string.Empty; }
        public static string LoadString481() { return string.Empty; }
        public static string LoadString482() { return string.Empty; }
    }
}
