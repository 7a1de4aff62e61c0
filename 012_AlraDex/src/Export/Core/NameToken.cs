namespace Export.Core
{
    /// <summary>A tag found in a file name template.</summary>
    public sealed class NameToken
    {
        public string Text { get; set; }
        public string Key { get; set; }
        /// <summary>
        /// This is set only for sheet, title block and project tags; built-in tags have a key but
        /// no source.
        /// </summary>
        public ExportScope? Source { get; set; }
        public string Param { get; set; }

        /// <summary>The tag was recognized.</summary>
        public bool Known
        {
            // Built-in and source tags both have a key; unknown or malformed tags do not.
            get { return Key != null; }
        }
    }
}
