/*
 * Adds the snapshot's path, stamp and error, plus a lookup over read and failed sheets. Also
 * declares a delta of view keys in scope or deleted, new view entries, and width, title block and
 * legend flags.
 */
using System.Collections.Generic;

namespace ImportSourceTracking
{
    public sealed partial class SheetSnapshot
    {
        public string Path { get; }
        public string Stamp { get; }
        public string Error { get; }
        /// <summary>
        /// False for a null sheet; true when the sheet appears in either dictionary.
        /// </summary>
        public bool HasSheetOrError(string sheet) { return sheet != null && (_sheets.ContainsKey(sheet) || _sheetErrors.ContainsKey(sheet)); }
        private readonly Dictionary<string, string> _sheetErrors = new Dictionary<string, string>();
    }

    public sealed class ImportDelta
    {
        public HashSet<long> Scope { get; set; } = new HashSet<long>();
        public HashSet<long> Deleted { get; set; } = new HashSet<long>();
        public List<ViewEntry> Fresh { get; set; } = new List<ViewEntry>();
        public bool Whole { get; set; }
        public bool WidthChanged { get; set; }
        public double ProjectWidthMm { get; set; }
        public bool TitleBlocksFound { get; set; }
        public bool LegendsChanged { get; set; }
        public bool HasLegend { get; set; }
    }
}
