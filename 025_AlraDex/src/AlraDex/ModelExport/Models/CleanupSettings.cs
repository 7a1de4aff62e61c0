using App;

namespace AlraDex.ModelExport.Models
{
    /// <summary>
    /// Cleanup steps run on each exported model. Defaults here apply to fresh settings and to files
    /// that lack a field.
    /// </summary>
    public class CleanupSettings
    {
        public bool PurgeUnused { get; set; } = true;
        public bool DeleteDwgLinks { get; set; }
        public bool DeleteRvtLinks { get; set; } = true;
        public bool DeleteUnplacedRooms { get; set; } = true;
        public bool DeleteViews { get; set; } = true;
        public bool DeleteSchedules { get; set; } = true;
        public string LinkWorksetMasks { get; set; } = string.Empty;

        public ViewsCleanupMode ViewsMode { get; set; }

        /// <summary>
        /// ViewsMode, DeleteViews and DeleteSchedules are read from older files but never written
        /// back; DeleteViewGroups and DeleteAllSheets carry their effect once saved.
        /// </summary>
        public bool ShouldSerializeViewsMode() { return false; }
        public bool ShouldSerializeDeleteViews() { return false; }
        public bool ShouldSerializeDeleteSchedules() { return false; }

        private string _deleteViewGroups;

        // Which view types to delete, in one string. While it has never been set it is
        // derived from ViewsMode and the DeleteViews / DeleteSchedules flags.
        public string DeleteViewGroups
        {
            get { return _deleteViewGroups ?? ViewTypes.ComposeViewGroupList(ViewsMode, DeleteViews, DeleteSchedules); }
            // Null becomes empty, so an explicit "delete nothing" is kept and no longer falls back
            // to the derived list.
            set { _deleteViewGroups = value ?? string.Empty; }
        }

        // Nullable so that, while it has never been set, it follows ViewsMode.
        private bool? _deleteAllSheets;
        public bool DeleteAllSheets
        {
            get { return _deleteAllSheets ?? ViewsMode == ViewsCleanupMode.DeleteSheetsKeepViews; }
            set { _deleteAllSheets = value; }
        }
        public bool DeleteEmptySheets { get; set; }
    }
}
