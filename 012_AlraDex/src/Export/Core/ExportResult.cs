using System.Collections.Generic;

namespace Export.Core
{
    /// <summary>Result of sheet export: files, errors and warnings.</summary>
    public class ExportResult
    {
        /// <summary>Export succeeded.</summary>
        public bool Success { get; set; }
        /// <summary>Short completion text or fatal error.</summary>
        public string Message { get; set; }
        /// <summary>Files created.</summary>
        public List<string> Files { get; } = new List<string>();
        /// <summary>Errors for sheets skipped or failed.</summary>
        public List<string> Errors { get; } = new List<string>();
        /// <summary>Warnings.</summary>
        public List<string> Warnings { get; } = new List<string>();
        /// <summary>Number of exported sheets.</summary>
        public int SheetsExported { get; set; }
        /// <summary>Export stopped by the user.</summary>
        public bool Cancelled { get; set; }
    }
}
