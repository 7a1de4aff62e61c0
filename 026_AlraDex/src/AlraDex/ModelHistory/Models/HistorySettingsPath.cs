using System.IO;
using AlraDex.Core;

namespace AlraDex.ModelHistory.Models
{
    public partial class HistorySettings
    {
        /// <summary>The settings file in the profile folder, which is created when missing.</summary>
        private static string PathFor()
        {
            Directory.CreateDirectory(ProfileFolder.Root);
            return ProfileFolder.PathOf(FileName);
        }
    }
}
