using System.Collections.Generic;

namespace Sheets
{
    /// <summary>What is about to be flushed into a workbook: the matched values and
    /// the table's projected width.</summary>
    public sealed class SyncChanges
    {
        /// <summary>Cells in scope.</summary>
        public HashSet<long> Scope { get; set; } = new();

        /// <summary>True when the whole sheet is in scope.</summary>
        public bool Whole { get; set; }

        /// <summary>Keys whose mapping was retired.</summary>
        public HashSet<long> Deleted { get; set; } = new();

        /// <summary>
        /// WidthChanged and ProjectWidthMm belong together. The width is in millimetres.
        /// </summary>
        public bool WidthChanged { get; set; }
        public double ProjectWidthMm { get; set; }

        public bool TitleBlocksFound { get; set; }

        /// <summary>True when the legends were changed by the read.</summary>
        public bool LegendsChanged { get; set; }

        /// <summary>Whether the view has a legend at all.</summary>
        public bool HasLegend { get; set; }

        /// <summary>Views produced by the read, for the flush to adopt.</summary>
        public List<ViewEntry> Fresh { get; set; } = new();
    }

    /// <summary>
    /// A problem found with one view: its id, and the error or warning that goes with it.
    /// </summary>
    public sealed class ViewIssue
    {
        /// <summary>The view's element id.</summary>
        public long Key { get; set; }
        /// <summary>
        /// Error and Warning may both be null.
        /// </summary>
        public string? Error { get; set; }
        public string? Warning { get; set; }
    }


    /// <summary>
    /// The outcome of building one sheet's view: the view, its size, notes and merges.
    /// </summary>
    public sealed class SheetBuildReport
    {
        public string? Error { get; set; }

        /// <summary>The view's element id.</summary>
        public long Key { get; set; }
        public string? ViewName { get; set; }
        public bool Schedule { get; set; }
        public int Rows { get; set; }
        public int Columns { get; set; }
        /// <summary>
        /// Both sizes are in millimetres.
        /// </summary>
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        /// <summary>
        /// Notes is get-only and starts empty. Add to it rather than replacing it.
        /// </summary>
        public List<string> Notes { get; } = new();

        /// <summary>
        /// These two counts go together, for example 3 made of 5.
        /// </summary>
        public int MergesMade { get; set; }
        public int MergesTotal { get; set; }
    }
}
