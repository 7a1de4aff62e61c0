// The flow scheme's labels come from an encoded text table that is not in the repository: each
// label that the scheme reads is an empty string.
namespace CopyBetween.Core
{
    internal static class UiStrings
    {
        public static string DialogSchemeFromLabel => string.Empty;
        public static string LabelCategoryNotSet => string.Empty;
        public static string CopyConnectorOverflow => string.Empty;
        public static string CopyStageFewerParallel => string.Empty;
    }
}
