// The parameter window's hidden text table (App.Strings, 025's, whose getters here are named GetText). Its
// data is not in the repository: every getter that the built code calls is here and returns an empty string.
namespace App.Strings
{
    internal partial class StringTable
    {
        public static string GetText7() { return string.Empty; }
        public static string GetText89() { return string.Empty; }
        public static string GetText93() { return string.Empty; }
        public static string GetText96() { return string.Empty; }
        public static string GetText107() { return string.Empty; }
        public static string GetText115() { return string.Empty; }
        public static string GetText116() { return string.Empty; }
        public static string GetText117() { return string.Empty; }
        public static string GetText118() { return string.Empty; }
        public static string GetText119() { return string.Empty; }
        public static string GetText120() { return string.Empty; }
        public static string GetText121() { return string.Empty; }
        public static string GetText122() { return string.Empty; }
        public static string GetText123() { return string.Empty; }
        public static string GetText124() { return string.Empty; }
        public static string GetText125() { return string.Empty; }
        public static string GetText126() { return string.Empty; }
        public static string GetText127() { return string.Empty; }
        public static string GetText128() { return string.Empty; }
        public static string GetText129() { return string.Empty; }
        public static string GetText130() { return string.Empty; }
        public static string GetText131() { return string.Empty; }
        public static string GetText132() { return string.Empty; }
        public static string GetText133() { return string.Empty; }
        public static string GetText134() { return string.Empty; }
        public static string GetText135() { return string.Empty; }
        public static string GetText136() { return string.Empty; }
        public static string GetText137() { return string.Empty; }
        public static string GetText138() { return string.Empty; }
        public static string GetText139() { return string.Empty; }
        public static string GetText140() { return string.Empty; }
        public static string GetText141() { return string.Empty; }
        public static string GetText142() { return string.Empty; }
        public static string GetText143() { return string.Empty; }
        public static string GetText144() { return string.Empty; }
        public static string GetText145() { return string.Empty; }
        public static string GetText146() { return string.Empty; }
        public static string GetText147() { return string.Empty; }
        public static string GetText148() { return string.Empty; }
        public static string GetText149() { return string.Empty; }
        public static string GetText150() { return string.Empty; }
        public static string GetText151() { return string.Empty; }
        public static string GetText152() { return string.Empty; }
        public static string GetText153() { return string.Empty; }
        public static string GetText171() { return string.Empty; }
        public static string GetText172() { return string.Empty; }
        public static string GetText173() { return string.Empty; }
        public static string GetText205() { return string.Empty; }
    }
}
