using AlraDex.Core;

namespace AlraDex.BatchRename.Models
{
    public partial class RenameSettings
    {
        /// <summary>The settings file in the user's profile folder.</summary>
        public static string FilePath
        {
            get { return ProfileFolder.PathOf("batch-rename.xml"); }
        }
    }
}
