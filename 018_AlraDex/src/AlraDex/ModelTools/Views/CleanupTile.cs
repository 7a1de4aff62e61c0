using ModelToolsAction = App.Ribbon.BrowserSection;

namespace AlraDex.ModelTools.Views
{
    /// <summary>One bucket of the cleanup picture: its group, how many it would remove, and whether it is marked.</summary>
    public class CleanupTile
    {
        public ModelToolsAction Kind;
        public int Count;
        public bool Checked;
    }
}
