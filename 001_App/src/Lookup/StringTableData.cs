// The other half of the hidden table `Lookup.StringTable` (part 001): its cache, its decoder and its data are not in
// the repo. Nothing is decoded: every slot stays empty and each getter returns an empty string.
namespace Lookup
{
  internal partial class StringTable
  {
    private static readonly string[] StringCache = new string[626];

    private static string DecodeString(int id, int index, int count) => string.Empty;

    public static string GetString79() => string.Empty;
    public static string GetString362() => string.Empty;
    public static string GetListSeparator() => string.Empty;
    public static string GetLabelSeparator() => string.Empty;
    public static string GetHeightSuffix() => string.Empty;
    public static string GetIntegerFormat() => string.Empty;
    public static string GetString68() => string.Empty;
    public static string GetString71() => string.Empty;
    public static string GetString255() => string.Empty;
    public static string GetString273() => string.Empty;
    public static string GetNumberFormat() => string.Empty;
    public static string GetEmptySuffix() => string.Empty;
    public static string GetDefaultRuleName() => string.Empty;
    public static string cZ() => string.Empty;
    public static string Dk() => string.Empty;
    public static string Dl() => string.Empty;
    public static string DL() => string.Empty;
    public static string Dm() => string.Empty;
    public static string DM() => string.Empty;
    public static string N() => string.Empty;
    public static string n() => string.Empty;
    public static string O() => string.Empty;
    public static string o() => string.Empty;
    public static string P() => string.Empty;
    public static string aJ() => string.Empty;
    public static string an() => string.Empty;
    public static string bl() => string.Empty;
    public static string cs() => string.Empty;
    public static string ct() => string.Empty;
    public static string DE() => string.Empty;
    public static string Df() => string.Empty;
    public static string DF() => string.Empty;
    public static string DG() => string.Empty;
    public static string Dn() => string.Empty;
    public static string DO() => string.Empty;
    public static string Do() => string.Empty;
    public static string DP() => string.Empty;
    public static string Dp() => string.Empty;
    public static string DQ() => string.Empty;
    public static string Dq() => string.Empty;
    public static string DR() => string.Empty;
    public static string Dr() => string.Empty;
    public static string DS() => string.Empty;
    public static string Ds() => string.Empty;
    public static string DT() => string.Empty;
    public static string Dt() => string.Empty;
    public static string DU() => string.Empty;
    public static string Du() => string.Empty;
    public static string DZ() => string.Empty;
  }
}
