/*
 * Plain data shapes: a workspace path with folder and model lists, each item named.
 */
namespace App.Tracking
{
    public class WorkspaceInfo
    {
        public NamedItem[] Folders { get; set; }
        public NamedItem[] Models { get; set; }
        public string Path { get; set; }
    }

    public class NamedItem
    {
        public string Name { get; set; }
    }
}
