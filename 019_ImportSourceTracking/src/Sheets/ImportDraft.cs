using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Sheets
{
    /// <summary>
    /// A snapshot of one workbook: where it is, its stamp, why it could not be opened, and the
    /// sheets that were read from it.
    /// </summary>
    public sealed partial class SheetSnapshot
    {
        /// <summary>
        /// Sheets that failed to read, kept apart from the good ones. HasSheet counts both.
        /// </summary>
        private readonly Dictionary<string, string> _sheetErrors;

        /// <summary>Full path of the file.</summary>
        public string Path { get; }

        /// <summary>The file's stamp when it was read.</summary>
        public string Stamp { get; }

        /// <summary>Why the workbook could not be opened; null otherwise.</summary>
        public string Error { get; }

        /// <summary>True when this sheet has been read, good or bad.</summary>
        public bool HasSheet(string? sheet)
            => sheet != null && (_sheets.ContainsKey(sheet) || _sheetErrors.ContainsKey(sheet));
    }

    /// <summary>
    /// Keeps the last known snapshot of every watched workbook, and — when asked to — reads a new one,
    /// in the background when so configured.
    /// </summary>
    public sealed partial class SheetCache
    {
        private readonly IImportService _host;
        /// <summary>
        /// Keys ignore case, so paths that differ only in case share one snapshot.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, SheetSnapshot> _copies = new(StringComparer.OrdinalIgnoreCase);

        public SheetCache(IImportService host, bool copyInBackground, System.Windows.Threading.Dispatcher? dispatcher = null)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _background = copyInBackground;
            // Without a dispatcher, the constructing thread's dispatcher is used. Background
            // results are applied there.
            _dispatcher = dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
        }

        private readonly bool _background;
        private readonly System.Windows.Threading.Dispatcher _dispatcher;
        private bool _closed;

        /// <summary>
        /// A null or empty path always gives null.
        /// </summary>
        public SheetSnapshot? GetSheet(string? path)
            => !string.IsNullOrEmpty(path) && _copies.TryGetValue(path!, out var copy) ? copy : null;

        public int Pending { get; private set; }

        /// <summary>
        /// Reads the workbook at <paramref name="path"/> anew — inline, or on a background task whose
        /// result is applied back on the dispatcher — and applies the new snapshot.
        /// </summary>
        public void Request(string? path, string? sheet, Action changed)
        {
            // After Close, or with an empty path, nothing is read.
            if (_closed || string.IsNullOrEmpty(path))
                return;

            // The known snapshot is taken on the calling thread and handed to Read.
            SheetSnapshot? known = GetSheet(path);
            if (!_background)
            {
                Apply(path!, known, Read(path!, sheet, known), changed);
                return;
            }

            // Pending counts reads in flight. It drops on the dispatcher just before Apply.
            Pending++;
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                SheetSnapshot copy;
                try { copy = Read(path!, sheet, known); }
                catch (Exception ex) { copy = new SheetSnapshot(path!, null, null, ex.Message, null); }

                try
                {
                    // Pending and Apply run on the dispatcher, not on the worker thread.
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        Pending--;
                        Apply(path!, known, copy, changed);
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Close only stops new requests from starting.
        /// </summary>
        public void Close() => _closed = true;
    }
}
