// The part's encoded text table (StringTable.cs, .2, .3: left out of the build) has no data in the repository:
// each getter that the built code calls returns an empty string. One partial class with 026's.
namespace App.Localization
{
    internal partial class StringTable
    {
        internal static string GetString338() => string.Empty;
        internal static string ConditionLivingRooms() => string.Empty;
        internal static string AreaAsTypes() => string.Empty;
        internal static string GetOutlineColor() => string.Empty;
        internal static string GetHighlightColor() => string.Empty;
        internal static string GetFillColor() => string.Empty;
        internal static string GetPinBodyPath() => string.Empty;
        internal static string GetPinHaloPath() => string.Empty;
        internal static string ConditionMinArea() => string.Empty;
        internal static string ConditionMaxArea() => string.Empty;
        internal static string ConditionContains() => string.Empty;
        internal static string ConditionNotContains() => string.Empty;
        internal static string ConditionMezzanine() => string.Empty;
        internal static string ConditionLevels() => string.Empty;
        internal static string ConditionParameter() => string.Empty;
        internal static string AreaLiving() => string.Empty;
        internal static string AreaInner() => string.Empty;
        internal static string AreaTotal() => string.Empty;
        internal static string AreaTotalNoFactor() => string.Empty;
    }
}
