// The fill picture's hidden text table (App.Strings, 025's, whose getters here are named GetText). Its data is
// not in the repository: every getter that the built code calls is here and returns an empty string.
namespace App.Strings
{
    internal partial class StringTable
    {
        public static string GetText13() { return string.Empty; }
        public static string GetText14() { return string.Empty; }
        public static string GetText15() { return string.Empty; }
        public static string GetText16() { return string.Empty; }
        public static string GetText17() { return string.Empty; }
        public static string GetText18() { return string.Empty; }
        public static string GetText19() { return string.Empty; }
        public static string GetText20() { return string.Empty; }
        public static string GetText21() { return string.Empty; }
        public static string GetText22() { return string.Empty; }
        public static string GetText23() { return string.Empty; }
        public static string GetText24() { return string.Empty; }
    }
}
