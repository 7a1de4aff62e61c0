using AlraDex.Core;

namespace AlraDex.ModelExport.Models
{
    public static partial class SettingsStore
    {
        // The export's settings and its profiles, in the user's AlraDex profile folder.
        public static string FilePath => ProfileFolder.PathOf("model-export.xml");

        public static string ProfilesPath => ProfileFolder.PathOf("model-export-profiles.xml");
    }
}

namespace AlraDex.ModelExport.Services
{
    public static partial class ScheduleStore
    {
        // One file for every Revit session of the user: the lock that tells them who runs the schedule.
        public static string FilePath => ProfileFolder.PathOf("model-export-schedule.xml");
    }
}
