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
  }
}
