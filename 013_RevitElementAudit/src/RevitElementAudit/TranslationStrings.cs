// The access messages' hidden text table. Its data is not in the repository: every getter that the
// built code calls is here and returns an empty string.
namespace RevitElementAudit
{
    internal static class TranslationStrings
    {
        public static string TranslationResourceRefused(string resource, string owner) { return string.Empty; }
        public static string TranslationResourceLocked(string resource, int seconds) { return string.Empty; }
        public static string TranslationResourceCheckedOut(string resource, string owner) { return string.Empty; }
        public static string TranslationResourceReadOnly(string resource) { return string.Empty; }
    }
}
