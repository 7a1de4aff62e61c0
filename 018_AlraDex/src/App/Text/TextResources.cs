// The model tools' hidden text table. Its data is not in the repository: every getter that the
// built code calls is here and returns an empty string.
namespace App.Text
{
    internal static class TextResources
    {
        public static string StringResource189() { return string.Empty; }
        public static string StringResource190() { return string.Empty; }
        public static string StringResource191() { return string.Empty; }
        public static string StringResource192() { return string.Empty; }
        public static string StringResource193() { return string.Empty; }
        public static string StringResource194() { return string.Empty; }
    }
}
