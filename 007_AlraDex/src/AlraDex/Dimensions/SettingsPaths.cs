using AlraDex.Core;

namespace AlraDex.Dimensions
{
    // Where the three settings stores keep their files: the user's profile folder.
    public static partial class DimensionSettingsStore
    {
        public static string FilePath => ProfileFolder.PathOf("dimensions.xml");
    }

    public static partial class OuterDimSettingsStore
    {
        public static string FilePath => ProfileFolder.PathOf("outer-dimensions.xml");
    }

    public static partial class PlanDimSettingsStore
    {
        public static string FilePath => ProfileFolder.PathOf("plan-dimensions.xml");
    }
}
