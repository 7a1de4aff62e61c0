// The part's encoded text table is not in the repository: each getter that the code calls returns an empty string.
namespace Strings
{
    internal static partial class StringTable
    {
        public static string StringEntry63() => string.Empty;
        public static string StringEntry68() => string.Empty;
        public static string StringEntry135() => string.Empty;
        public static string StringEntry161() => string.Empty;
        public static string StringEntry165() => string.Empty;
        public static string StringEntry166() => string.Empty;
        public static string StringEntry167() => string.Empty;
        public static string StringEntry168() => string.Empty;
        public static string StringEntry169() => string.Empty;
        public static string StringEntry170() => string.Empty;
        public static string StringEntry171() => string.Empty;
        public static string StringEntry172() => string.Empty;
        public static string StringEntry173() => string.Empty;
        public static string StringEntry174() => string.Empty;
        public static string StringEntry175() => string.Empty;
        public static string StringEntry176() => string.Empty;
        public static string StringEntry177() => string.Empty;
        public static string StringEntry178() => string.Empty;
        public static string StringEntry179() => string.Empty;
        public static string StringEntry180() => string.Empty;
        public static string StringEntry181() => string.Empty;
        public static string StringEntry182() => string.Empty;
        public static string StringEntry183() => string.Empty;
        public static string StringEntry184() => string.Empty;
        public static string StringEntry185() => string.Empty;
        public static string StringEntry186() => string.Empty;
        public static string StringEntry187() => string.Empty;
        public static string StringEntry188() => string.Empty;
        public static string StringEntry189() => string.Empty;
        public static string StringEntry190() => string.Empty;
        public static string StringEntry191() => string.Empty;
        public static string StringEntry192() => string.Empty;
        public static string StringEntry193() => string.Empty;
        public static string StringEntry194() => string.Empty;
        public static string StringEntry195() => string.Empty;
        public static string StringEntry196() => string.Empty;
        public static string StringEntry201() => string.Empty;
        public static string StringEntry202() => string.Empty;
        public static string StringEntry203() => string.Empty;
        public static string StringEntry204() => string.Empty;
        public static string StringEntry205() => string.Empty;
        public static string StringEntry219() => string.Empty;
        public static string StringEntry220() => string.Empty;
        public static string StringEntry221() => string.Empty;
    }
}
