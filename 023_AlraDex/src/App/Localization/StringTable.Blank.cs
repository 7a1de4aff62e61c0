// The part's encoded text table (StringTable.cs, .2, .3: left out of the build) has no data in the repository:
// each getter that the built code calls returns an empty string. One partial class with 026's.
namespace App.Localization
{
    internal partial class StringTable
    {
        internal static string GetString338() => string.Empty;
        internal static string FactorFormat() => string.Empty;
        internal static string AreaFormat() => string.Empty;
        internal static string TextAt609() => string.Empty;
        internal static string Od() => string.Empty;
        internal static string CachedString1052() => string.Empty;
        internal static string GetString98() => string.Empty;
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
        internal static string AreaUnitsOne() => string.Empty;
        internal static string GetString104() => string.Empty;
        internal static string GetString181() => string.Empty;
        internal static string GetString241() => string.Empty;
        internal static string GetString242() => string.Empty;
        internal static string GetString30() => string.Empty;
        internal static string GetString3110() => string.Empty;
        internal static string GetString32() => string.Empty;
        internal static string GetString3310() => string.Empty;
        internal static string GetString34() => string.Empty;
        internal static string GetString3510() => string.Empty;
        internal static string GetString36() => string.Empty;
        internal static string GetString374() => string.Empty;
        internal static string GetString392() => string.Empty;
        internal static string GetString40() => string.Empty;
        internal static string GetString412() => string.Empty;
        internal static string GetString42() => string.Empty;
        internal static string GetString432() => string.Empty;
        internal static string GetString522() => string.Empty;
        internal static string GetString542() => string.Empty;
        internal static string GetString552() => string.Empty;
        internal static string GetString84() => string.Empty;
        internal static string GetString85() => string.Empty;
        internal static string LevelsFew() => string.Empty;
        internal static string LevelsMany() => string.Empty;
        internal static string LevelsOne() => string.Empty;
        internal static string RoomsFew() => string.Empty;
        internal static string RoomsMany() => string.Empty;
        internal static string SummaryFirstPrefix() => string.Empty;
        internal static string SummarySecondPrefix() => string.Empty;
        internal static string TextAt633() => string.Empty;
        internal static string TitleSeparator() => string.Empty;
    }
}
