/*
 * Caches one sheet snapshot per workbook path, with paths compared ignoring case, and refreshes it
 * on request through the importer host. In background mode the read runs on the thread pool. Its
 * result, or a snapshot holding the exception message, is stored back on the dispatcher thread,
 * and Pending counts reads in flight. Otherwise the read and store happen inline. After Close, new
 * requests are ignored.
 */
using System;
using System.Collections.Generic;
using App.Strings;

namespace ImportSourceTracking
{
    public sealed partial class SheetCache
    {
        private readonly ISheetImporter _host;
        private readonly bool _background;
        private readonly System.Windows.Threading.Dispatcher _dispatcher;
        private readonly Dictionary<string, SheetSnapshot> _known = new Dictionary<string, SheetSnapshot>(StringComparer.OrdinalIgnoreCase);
        private bool _closed;

        public SheetCache(ISheetImporter host, bool background, System.Windows.Threading.Dispatcher dispatcher = null)
        {
            _host = host ?? throw new ArgumentNullException(StringTable.LoadString35());
            _background = background;
            // Without an explicit dispatcher the constructing thread's one is used, so the cache
            // must be built on the thread that should receive results.
            _dispatcher = dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
        }

        /// <summary>Workbooks still being read.</summary>
        public int Pending { get; private set; }

        public SheetSnapshot Find(string path)
        {
            SheetSnapshot known;
            return !string.IsNullOrEmpty(path) && _known.TryGetValue(path, out known) ? known : null;
        }

        public void Request(string path, string sheet, Action changed)
        {
            // Null or empty paths and requests after Close return at once, and changed is not
            // called.
            if (_closed || string.IsNullOrEmpty(path)) return;
            SheetSnapshot known = Find(path);
            if (!_background)
            {
                Store(path, known, Read(path, sheet, known), changed);
                return;
            }
            Pending++;
            System.Threading.Tasks.Task.Run(() =>
            {
                SheetSnapshot copy;
                try { copy = Read(path, sheet, known); }
                catch (Exception e) { copy = new SheetSnapshot(path, null, null, e.Message, null); }
                try { _dispatcher.BeginInvoke(new Action(() =>
                {
                    Pending--;
                    Store(path, known, copy, changed);
                })); }
                catch { }
            });
        }
        public void Close() { _closed = true; }
    }
}
