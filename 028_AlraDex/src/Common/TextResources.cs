// The add-in's hidden text table. Its data is not in the repository: every getter that the code
// calls is here and returns an empty string.
namespace kz
{
    internal static class TextResources
    {
        public static string A() { return string.Empty; }
        public static string B() { return string.Empty; }
        public static string C() { return string.Empty; }
        public static string CU() { return string.Empty; }
        public static string D() { return string.Empty; }
        public static string E() { return string.Empty; }
        public static string F() { return string.Empty; }
        public static string G() { return string.Empty; }
        public static string H() { return string.Empty; }
        public static string I() { return string.Empty; }
        public static string J() { return string.Empty; }
        public static string K() { return string.Empty; }
        public static string KM() { return string.Empty; }
        public static string Km() { return string.Empty; }
        public static string L() { return string.Empty; }
        public static string M() { return string.Empty; }
        public static string N() { return string.Empty; }
        public static string O() { return string.Empty; }
        public static string P() { return string.Empty; }
        public static string Q() { return string.Empty; }
        public static string R() { return string.Empty; }
        public static string S() { return string.Empty; }
        public static string T() { return string.Empty; }
        public static string U() { return string.Empty; }
        public static string V() { return string.Empty; }
        public static string W() { return string.Empty; }
        public static string a() { return string.Empty; }
        public static string b() { return string.Empty; }
        public static string c() { return string.Empty; }
        public static string d() { return string.Empty; }
        public static string e() { return string.Empty; }
        public static string f() { return string.Empty; }
        public static string fY() { return string.Empty; }
        public static string fl() { return string.Empty; }
        public static string fy() { return string.Empty; }
        public static string g() { return string.Empty; }
        public static string h() { return string.Empty; }
        public static string i() { return string.Empty; }
        public static string j() { return string.Empty; }
        public static string k() { return string.Empty; }
        public static string l() { return string.Empty; }
        public static string m() { return string.Empty; }
        public static string n() { return string.Empty; }
        public static string o() { return string.Empty; }
        public static string p() { return string.Empty; }
        public static string q() { return string.Empty; }
        public static string r() { return string.Empty; }
        public static string s() { return string.Empty; }
        public static string t() { return string.Empty; }
        public static string u() { return string.Empty; }
        public static string v() { return string.Empty; }
        public static string w() { return string.Empty; }
    }
}
