// The part's hidden UI texts (obfuscated LocalizedText.Messages getters) are not in the repository:
// each getter that the built code calls returns an empty string.
namespace AlraDex.Apartments
{
    internal static class LocalizedText
    {
        internal static class Messages
        {
            internal static string BA() => string.Empty;
            internal static string CheckedChangedProperty() => string.Empty;
            internal static string Fd() => string.Empty;
            internal static string FixDoorTip() => string.Empty;
            internal static string FixDoorTipEmbrasure() => string.Empty;
            internal static string NY() => string.Empty;
            internal static string Ny() => string.Empty;
            internal static string Qg() => string.Empty;
            internal static string Rp() => string.Empty;
            internal static string UW() => string.Empty;
            internal static string UX() => string.Empty;
            internal static string UY() => string.Empty;
            internal static string UZ() => string.Empty;
            internal static string Uu() => string.Empty;
            internal static string Uw() => string.Empty;
            internal static string Ux() => string.Empty;
            internal static string VA() => string.Empty;
            internal static string Va() => string.Empty;
            internal static string X() => string.Empty;
            internal static string Z() => string.Empty;
            internal static string aC() => string.Empty;
            internal static string aD() => string.Empty;
            internal static string aE() => string.Empty;
            internal static string aF() => string.Empty;
            internal static string aG() => string.Empty;
            internal static string aH() => string.Empty;
            internal static string aI() => string.Empty;
            internal static string aJ() => string.Empty;
            internal static string ac() => string.Empty;
            internal static string ad() => string.Empty;
            internal static string ae() => string.Empty;
            internal static string af() => string.Empty;
            internal static string ag() => string.Empty;
            internal static string ah() => string.Empty;
            internal static string ai() => string.Empty;
            internal static string jL() => string.Empty;
            internal static string jR() => string.Empty;
            internal static string jk() => string.Empty;
            internal static string nB() => string.Empty;
            internal static string nC() => string.Empty;
            internal static string na() => string.Empty;
            internal static string nb() => string.Empty;
            internal static string uJ() => string.Empty;
            internal static string uW() => string.Empty;
            internal static string uX() => string.Empty;
            internal static string uY() => string.Empty;
            internal static string uZ() => string.Empty;
            internal static string ud() => string.Empty;
            internal static string uv() => string.Empty;
            internal static string uw() => string.Empty;
            internal static string ux() => string.Empty;
            internal static string uy() => string.Empty;
            internal static string uz() => string.Empty;
            internal static string w() => string.Empty;
            internal static string x() => string.Empty;
            internal static string z() => string.Empty;
        }
    }
}
