/*
 * Per-view result: the view key with an optional error or warning.
 */
namespace ImportSourceTracking
{
    public sealed class ViewImportResult
    {
        public long Key { get; set; }
        public string Error { get; set; }
        public string Warning { get; set; }
    }

}
