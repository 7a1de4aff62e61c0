/*
 * Records element changes in the active workshared model and queues them as HistoryEntry rows for
 * upload. Attach restores entries left in the queue file, then hooks DocumentChanged and a
 * repeating timer. On each transaction, OnDocumentChanged turns the added, modified and deleted
 * element ids into entries and enqueues them. The timer, WriteSoon and Flush all reach SendBatches
 * through the _sending lock, so only one send runs at a time. Deleted elements can no longer be
 * read, so their descriptive fields come from an EntryCache of elements seen earlier, or from the
 * database in Learn. _lock guards the cache, the category map and the categories-read flag.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Threading; using App.Localization; using DbSettings = AlraDex.Core.Db.DbSettings;

namespace ChangeTracking
{
    using Models = AlraDex.ModelHistory.Models;
    using Outbox = Helpers.HistoryUploadQueue;
    using HistoryWriter = AlraDex.ModelHistory.Services.HistoryQueueFile;

    public partial class HistoryRecorder
    {
        /// <summary>
        /// Capacity passed to the upload queue.
        /// </summary>
        private const int MaxQueued = 20000;
        /// <summary>
        /// A transaction that touches more than this many elements, counting added, modified and
        /// deleted together, becomes one summary entry instead of one entry per element.
        /// </summary>
        private const int MaxPerTransaction = 300;
        private const int MaxSeen = 50000;
        /// <summary>
        /// How long Flush waits for the background send thread before it persists what is still
        /// queued.
        /// </summary>
        private static readonly TimeSpan ShutdownWait = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Used as both the first delay and the period of the timer started in Attach.
        /// </summary>
        internal static readonly TimeSpan FlushEvery = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan RetryEvery = TimeSpan.FromMinutes(2);
        private static HistoryRecorder _instance;

        /// <summary>
        /// Held by the thread that is sending, so no two FlushLoop passes overlap.
        /// </summary>
        private readonly object _sending = new object();
        /// <summary>
        /// Holds the last known descriptive fields per model and element id. Deleted entries are
        /// filled from it, because a deleted element can no longer be read from the document.
        /// </summary>
        private readonly EntryCache _seen = new EntryCache(50000);
        /// <summary>
        /// Maps a category name, ignoring case, to whether it is a model category. LearnCategories
        /// and AddEntries fill it, and ModalCategory reads it when deletions are filtered.
        /// </summary>
        private readonly Dictionary<string, bool> _modelCategories = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new object();
        private readonly Outbox _outbox = new Outbox(MaxQueued);
        private Autodesk.Revit.UI.UIControlledApplication _app;
        private Timer _timer;
        private volatile bool _enabled;
        private volatile Models.HistorySettings _settings;
        private volatile bool _schemaChecked;
        /// <summary>
        /// While the current time is before this value, change events are ignored and Flush skips
        /// the network send. MinValue means there is no pause.
        /// </summary>
        private DateTime _connectionBadUntil = DateTime.MinValue;
        /// <summary>
        /// The path that the model name was last resolved for, and the name that was resolved, used
        /// by CachedModelName.
        /// </summary>
        private string _namedPath, _namedModel;
        /// <summary>
        /// Set once, so that document categories are read only on the first change event.
        /// </summary>
        private bool _categoriesRead;
        /// <summary>
        /// A 0/1 flag changed with Interlocked, so that only one purge is queued or running at a
        /// time.
        /// </summary>
        private int _purging;

        /// <summary>
        /// Set when a send is asked for while another thread holds _sending. The holder sees the
        /// flag and runs another pass, so the request is not lost.
        /// </summary>
        private volatile bool _sendAgain;

        /// <summary>
        /// Read and written as ticks so that Interlocked.Read can fetch the 64-bit value without
        /// tearing. A value of 0 reads back as DateTime.MinValue.
        /// </summary>
        private long _lastWrittenTicks;
        public event Action Written;

        public static HistoryRecorder Instance { get { return _instance ?? (_instance = new HistoryRecorder()); } }
        public string LastError { get; private set; }
        public int WrittenThisSession { get; private set; }
        public bool Enabled { get { return _enabled; } }
        public DateTime LastWrittenUtc { get { return new DateTime(Interlocked.Read(ref _lastWrittenTicks), DateTimeKind.Utc); } }

        public bool HasUnsent { get { return _outbox.HasUnsent; } }

        /// <summary>
        /// Pending entries are restored before the enabled check, so they return to the outbox even
        /// when recording is off. The document hook and the timer are installed only when recording
        /// is enabled and a connection is filled. A failure while hooking is swallowed and leaves
        /// _enabled false.
        /// </summary>
        public void Attach(Autodesk.Revit.UI.UIControlledApplication app)
        {
            _app = app;
            Models.HistorySettings settings = Models.HistorySettings.Load();
            _settings = settings;
            RestorePending(settings);

            if (!settings.Enabled || !settings.Connection.IsFilled)
            {
                return;
            }
            try
            {
                app.ControlledApplication.DocumentChanged += OnDocumentChanged;
                _timer = new Timer(OnTimer, null, FlushEvery, FlushEvery);
                // Set only after both hooks are in place. DetachHooks relies on it to decide
                // whether to unsubscribe.
                _enabled = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Re-applies settings after a change. Clearing _schemaChecked and the cached model name
        /// makes the next send check the schema again and the next event resolve the name again. A
        /// send is then queued for whatever is waiting.
        /// </summary>
        public void Reset()
        {
            DetachHooks();
            _schemaChecked = false;
            _namedPath = _namedModel = null;
            // If Attach never ran, there is no application to hook, so only the settings are
            // reloaded.
            if (_app != null) { Attach(_app); }
            else { _settings = Models.HistorySettings.Load(); }

            WriteSoon();
        }

        /// <summary>
        /// Used when shutting down. It unhooks first so no new entries arrive, then tries to send
        /// for up to ShutdownWait unless the connection is paused. Whatever is still queued is
        /// appended to the queue file, which RestorePending reads on the next Attach.
        /// </summary>
        public void Flush()
        {
            DetachHooks();
            if (!HasUnsent) { return; }

            if (DateTime.UtcNow >= _connectionBadUntil)
            {
                // A background thread does not keep the process alive if the send hangs after Join
                // times out.
                var t = new Thread(FlushOnShutdown) { IsBackground = true, Name = StringTable.Text166() };
                t.Start();
                t.Join(ShutdownWait);
            }
            List<HistoryEntry> leftover = _outbox.DrainAll();
            Models.HistorySettings s = _settings ?? Models.HistorySettings.Load();
            // Leftover entries are written to the file only when a connection is configured.
            if (leftover.Count > 0 && s.Connection.IsFilled)
            {
                HistoryWriter.Append(leftover);
            }
        }

        /// <summary>
        /// Entries read from the queue file go to the front of the outbox so they are sent before
        /// newer ones. A send is then queued at once instead of waiting for the timer.
        /// </summary>
        private void RestorePending(Models.HistorySettings settings)
        {
            if (!settings.Connection.IsFilled || !HistoryWriter.Exists()) { return; }
            List<HistoryEntry> pending = HistoryWriter.Take();
            if (pending.Count == 0) { return; }
            _outbox.EnqueueFront(pending);
            WriteSoon();
        }

        /// <summary>
        /// Each step has its own try, so a failing unsubscribe still lets the timer be disposed and
        /// _enabled be cleared.
        /// </summary>
        private void DetachHooks()
        {
            try { if (_enabled && _app != null) { _app.ControlledApplication.DocumentChanged -= OnDocumentChanged; } }
            catch { }
            try { if (_timer != null) { _timer.Dispose(); _timer = null; } }
            catch { }
            _enabled = false;
        }

        /// <summary>
        /// Runs for each committed transaction. It ignores family documents, documents that are not
        /// active, models that are not workshared, disabled recording and a paused connection. Any
        /// exception is swallowed so that a recording failure never interrupts the user's
        /// transaction.
        /// </summary>
        private void OnDocumentChanged(object sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs e)
        {
            try
            {
                if (DateTime.UtcNow < _connectionBadUntil) { return; }
                Autodesk.Revit.DB.Document doc = e.GetDocument();
                if (doc == null || doc.IsFamilyDocument) { return; }
                if (!IsActiveDocument(doc)) { return; }
                if (!doc.IsWorkshared) { return; }
                Models.HistorySettings s = _settings;
                if (s == null || !s.Enabled) { return; }

                string modelName = CachedModelName(doc);
                string localModelName = GetLocalModelName(doc, modelName);
                LearnCategories(doc);
                string user = UserName(doc);
                // The transaction names are joined with the Text167 separator. A null list gives
                // an empty string.
                string operation = string.Join(StringTable.Text167(), e.GetTransactionNames() ?? new List<string>());
                DateTime now = DateTime.UtcNow;

                ICollection<Autodesk.Revit.DB.ElementId> added = e.GetAddedElementIds();
                ICollection<Autodesk.Revit.DB.ElementId> modified = e.GetModifiedElementIds();
                ICollection<Autodesk.Revit.DB.ElementId> deleted = e.GetDeletedElementIds();
                // Example: 120 added, 150 modified and 40 deleted gives 310, which is more than
                // 300. One summary entry with ElementId 0 and ElementName Text169 followed by 310
                // is queued, and no element is read and nothing is cached.
                int n = (added != null ? added.Count : 0) + (modified != null ? modified.Count : 0) + (deleted != null ? deleted.Count : 0);

                var entries = new List<HistoryEntry>();
                if (n > MaxPerTransaction)
                {
                    entries.Add(new HistoryEntry
                    {
                        MomentUtc = now, UserName = user, ModelName = modelName,
                        Action = ChangeKind.Modified, ElementId = 0, Category = StringTable.Text168(),
                        ElementName = StringTable.Text169() + n, Operation = operation
                    });
                    _outbox.Enqueue(entries);
                    return;
                }

                // Added and modified elements are read from the document now, and each one also
                // refreshes _seen for later deletions.
                AddEntries(doc, added, ChangeKind.Added, entries, modelName, user, operation, now, s);
                AddEntries(doc, modified, ChangeKind.Modified, entries, modelName, user, operation, now, s);

                // Deleted entries take their category, type, name, level and workset from _seen
                // when the same model and id were recorded before. Otherwise they stay empty, and
                // Learn may fill them when they are sent. The OnlyModelElements check for
                // deletions happens later, in Enrich.
                foreach (Autodesk.Revit.DB.ElementId id in deleted ?? new List<Autodesk.Revit.DB.ElementId>())
                {
                    long elid = EntityId(id);
                    var e2 = new HistoryEntry
                    {
                        MomentUtc = now, UserName = user, ModelName = modelName, LocalModelName = localModelName,
                        Action = ChangeKind.Deleted, ElementId = elid, Operation = operation
                    };
                    lock (_lock)
                    {
                        HistoryEntry known = _seen.Find(modelName, elid);
                        if (known != null) { CopyMetadata(known, e2); }
                    }
                    entries.Add(e2);
                }

                // If every element was skipped, nothing is enqueued.
                if (entries.Count == 0) { return; }
                _outbox.Enqueue(entries);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Skips any element that cannot be fetched, is null or has no category. The category's
        /// model flag is stored before the OnlyModelElements check, so a later deletion of an
        /// excluded element can still be recognised as non-model. Each entry that is kept is stored
        /// in _seen.
        /// </summary>
        private void AddEntries(Autodesk.Revit.DB.Document doc, ICollection<Autodesk.Revit.DB.ElementId> ids, ChangeKind action, List<HistoryEntry> output, string modelName, string user, string operation, DateTime moment, Models.HistorySettings settings)
        {
            if (ids == null) { return; }
            foreach (Autodesk.Revit.DB.ElementId id in ids)
            {
                Autodesk.Revit.DB.Element element;
                try { element = doc.GetElement(id); }
                catch { continue; }
                if (element == null) { continue; }
                string category = element.Category != null ? element.Category.Name : null;
                if (category == null) { continue; }
                bool modelElement = element.Category.CategoryType == Autodesk.Revit.DB.CategoryType.Model;
                lock (_lock)
                {
                    _modelCategories[category] = modelElement;
                }
                if (settings.OnlyModelElements && !modelElement) { continue; }
                var entry = new HistoryEntry
                {
                    MomentUtc = moment, UserName = user, ModelName = modelName,
                    Action = action, ElementId = EntityId(id), Category = category,
                    TypeName = TypeName(doc, element), ElementName = ElementName(element),
                    LevelName = LevelName(doc, element), WorksetName = WorksetName(doc, element),
                    Operation = operation
                };
                output.Add(entry);
                Remember(entry);
            }
        }

        /// <summary>
        /// Store ignores entries that have no positive id or no category.
        /// </summary>
        private void Remember(HistoryEntry entry)
        {
            lock (_lock) { _seen.Store(entry); }
        }

        /// <summary>
        /// The flag is set under the lock before reading, so only the first caller reads, and a
        /// failed read is not retried. Categories are read outside the lock. Names already present
        /// are kept, so flags learned from real elements win over the document settings.
        /// </summary>
        private void LearnCategories(Autodesk.Revit.DB.Document doc)
        {
            lock (_lock) { if (_categoriesRead) { return; } _categoriesRead = true; }
            var read = new List<KeyValuePair<string, bool>>();

            try
            {
                foreach (Autodesk.Revit.DB.Category category in doc.Settings.Categories)
                {
                    try { read.Add(new KeyValuePair<string, bool>(category.Name, category.CategoryType == Autodesk.Revit.DB.CategoryType.Model)); }
                    catch { }
                }
            }
            catch { }

            lock (_lock)
            {
                foreach (var p in read)
                {
                    if (!String.IsNullOrEmpty(p.Key) && !_modelCategories.ContainsKey(p.Key)) { _modelCategories[p.Key] = p.Value; }
                }
            }
        }

        /// <summary>
        /// Returns null for an empty or unknown category. EntryFilter keeps a deletion whose
        /// category is unknown.
        /// </summary>
        private bool? ModalCategory(string category)
        {
            if (String.IsNullOrEmpty(category)) { return null; }
            lock (_lock) { bool result; return _modelCategories.TryGetValue(category, out result) ? (bool?)result : null; }
        }

        /// <summary>
        /// Copies only the descriptive fields. Id, action, time, user and model names stay as they
        /// are on the target.
        /// </summary>
        private static void CopyMetadata(HistoryEntry from, HistoryEntry into)
        {
            into.Category = from.Category;
            into.TypeName = from.TypeName;
            into.ElementName = from.ElementName;
            into.LevelName = from.LevelName;
            into.WorksetName = from.WorksetName;
        }

        private void OnTimer(object state)
        {
            TrySend();
        }

        /// <summary>
        /// Queues TrySend on the thread pool so the caller does not wait for the network.
        /// </summary>
        private void WriteSoon()
        {
            try { ThreadPool.QueueUserWorkItem(Send); }
            catch { }
        }

        /// <summary>
        /// A thread that cannot take _sending sets _sendAgain and leaves the work to the holder.
        /// The outer loop covers a flag set after the holder's last check but before it released
        /// the lock.
        /// </summary>
        private void TrySend()
        {
            do
            {
                if (!Monitor.TryEnter(_sending)) { _sendAgain = true; return; }
                try { FlushLoop(); }
                finally { Monitor.Exit(_sending); }
            }
            while (_sendAgain);
        }

        /// <summary>
        /// The flag is cleared before each SendBatches, so a request that arrives during a send
        /// causes one more pass.
        /// </summary>
        private void FlushLoop()
        {
            do
            {
                _sendAgain = false;
                SendBatches();
            }
            while (_sendAgain);
        }

        /// <summary>
        /// Waits on _sending instead of TryEnter, so a send already running finishes first and then
        /// this thread sends. Exceptions are swallowed, because an unhandled exception on a plain
        /// thread ends the process.
        /// </summary>
        private void FlushOnShutdown()
        {
            try
            {
                lock (_sending) { FlushLoop(); }
            }
            catch
            {
            }
        }

        private void Send(object state)
        {
            TrySend();
        }

        /// <summary>
        /// Returns without work when retention is off (days of 0 or less clamp to 0), when a purge
        /// is not due, or when one is already claimed. If queuing fails, the _purging claim is
        /// released at once; otherwise Purge releases it when it ends.
        /// </summary>
        private void SchedulePurge(Models.HistorySettings settings)
        {
            try
            {
                if (settings == null || Retention.ClampRetentionDays(settings.RetentionDays) == 0) { return; }
                if (!Retention.IsPurgeDue(settings.LastPurgeTicks, DateTime.UtcNow)) { return; }
                if (Interlocked.CompareExchange(ref _purging, 1, 0) != 0) { return; }
                try { ThreadPool.QueueUserWorkItem(state => Purge(settings)); }
                catch { Interlocked.Exchange(ref _purging, 0); }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the later of the in-memory mark and the stored mark, so a newer stored mark stops a
        /// repeat purge and is adopted.
        /// </summary>
        private void Purge(Models.HistorySettings settings)
        {
            try
            {
                long last = Math.Max(settings.LastPurgeTicks, Models.HistorySettings.ReadPurgeMark());
                DateTime now = DateTime.UtcNow;
                if (!Retention.IsPurgeDue(last, now))
                {
                    settings.LastPurgeTicks = last;
                    return;
                }
                Retention.PurgeResult result = ConnectionProbe.Purge(settings.Connection, settings.RetentionDays);
                if (result.Denied) { AlraDex.Core.Diagnostics.Line(StringTable.Text170()); }
                else if (result.Error != null) { AlraDex.Core.Diagnostics.Line(StringTable.Text171() + result.Error); }
                else if (result.Deleted > 0 || !result.Finished) { AlraDex.Core.Diagnostics.Line(StringTable.Text172() + result.Deleted + (result.Finished ? StringTable.Text046() : StringTable.Text173())); }
                // A finished or denied run marks now. A partial or failed run marks an earlier
                // time so the next purge is due sooner (see MarkPurgeTicks). Marking after a
                // denied run stops it from retrying every hour.
                long mark = Retention.MarkPurgeTicks(DateTime.UtcNow, result.Finished || result.Denied);
                settings.LastPurgeTicks = mark;
                Models.HistorySettings.MarkPurge(mark);
            }
            catch
            {
            }
            finally
            {
                Interlocked.Exchange(ref _purging, 0);
            }
        }

        /// <summary>
        /// First fills deleted entries from the database, then drops deletions in categories known
        /// to be non-model when OnlyModelElements is set.
        /// </summary>
        private List<HistoryEntry> Enrich(Models.HistorySettings settings, List<HistoryEntry> entries)
        {
            Learn(settings.Connection, entries);
            bool only = settings.OnlyModelElements;
            return entries
                .Where(e => EntryFilter.IsIncluded(e, only, ModalCategory))
                .ToList();
        }

        /// <summary>
        /// Only deletions with a positive id and no category are looked up. They are grouped by the
        /// pair of model name and local name, so each pair costs one query. The query names include
        /// the local name when there is one.
        /// </summary>
        private static void Learn(DbSettings connection, List<HistoryEntry> entries)
        {
            List<HistoryEntry> lost = entries.Where(e => e.Action == ChangeKind.Deleted && String.IsNullOrEmpty(e.Category) && e.ElementId > 0).ToList();
            if (lost.Count == 0) { return; }

            foreach (IGrouping<string, HistoryEntry> group in lost.GroupBy(e => (e.ModelName ?? String.Empty) + StringTable.Text184() + (e.LocalModelName ?? String.Empty)))
            {
                HistoryEntry probe = group.First();
                var names = new List<string> { probe.ModelName ?? String.Empty };
                if (!String.IsNullOrEmpty(probe.LocalModelName)) { names.Add(probe.LocalModelName); }

                Dictionary<long, HistoryEntry> known = ConnectionProbe.KnownElements(connection, names, group.Select(e => e.ElementId).ToList());
                if (known.Count == 0) { continue; }
                foreach (HistoryEntry e in group)
                {
                    HistoryEntry match;
                    if (known.TryGetValue(e.ElementId, out match)) { CopyMetadata(match, e); }
                }
            }
        }

        /// <summary>
        /// A null id gives 0, the same value the summary entry uses.
        /// </summary>
        private static long EntityId(Autodesk.Revit.DB.ElementId id)
        {
            if (id == null) { return 0L; }
            return (long)id.Value;
        }

        /// <summary>
        /// A document counts as active if it is the same object as the active one, or has the same
        /// non-empty path, ignoring case. Any failure, or having no active document, gives false,
        /// so the change is not recorded.
        /// </summary>
        private bool IsActiveDocument(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                Autodesk.Revit.UI.UIApplication ui = new Autodesk.Revit.UI.UIApplication(doc.Application);
                Autodesk.Revit.DB.Document active = ui.ActiveUIDocument != null ? ui.ActiveUIDocument.Document : null;
                if (active == null) { return false; }
                if (object.ReferenceEquals(active, doc)) { return true; }
                return !string.IsNullOrEmpty(doc.PathName) && String.Equals(active.PathName, doc.PathName, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Prefers the central model path for a workshared document, then the document's own path,
        /// then its title. Each read has its own try so one failure still allows the fallback.
        /// Example: a central path Models/Tower.rvt gives Tower.
        /// </summary>
        public static string GetModelName(Autodesk.Revit.DB.Document doc)
        {
            if (doc == null) { return String.Empty; }
            string central = null, path = null, title = null;
            try { path = doc.PathName; } catch { }
            try { title = doc.Title; } catch { }
            try
            {
                if (doc.IsWorkshared)
                {
                    Autodesk.Revit.DB.ModelPath mp = doc.GetWorksharingCentralModelPath();
                    if (mp != null) { central = Autodesk.Revit.DB.ModelPathUtils.ConvertModelPathToUserVisiblePath(mp); }
                }
            }
            catch
            {
            }
            return PathNames.ResolveName(central, path, title);
        }

        /// <summary>
        /// Returns the local file name only when it differs from the model name. Example: local
        /// Tower_local.rvt with model Tower gives Tower_local, and Tower.rvt gives null.
        /// </summary>
        public static string GetLocalModelName(Autodesk.Revit.DB.Document doc, string metadataModel)
        {
            if (doc == null) { return null; }
            try { return PathNames.NameIfNotEqual(metadataModel, doc.PathName); }
            catch { return null; }
        }

        /// <summary>
        /// Reuses the last name when the path matches, ignoring case. A document that was never
        /// saved has an empty path, so its name is worked out each time and never cached.
        /// </summary>
        private string CachedModelName(Autodesk.Revit.DB.Document doc)
        {
            string path = null;
            try { path = doc.PathName; } catch { }

            if (!String.IsNullOrEmpty(path) && _namedModel != null && String.Equals(path, _namedPath, StringComparison.OrdinalIgnoreCase))
            {
                return _namedModel;
            }
            string model = GetModelName(doc);
            _namedPath = path;
            _namedModel = String.IsNullOrEmpty(path) ? null : model;
            return model;
        }

        /// <summary>
        /// This and the helpers below return an empty string on any failure or missing item, so one
        /// unreadable property does not drop the whole entry.
        /// </summary>
        private static string UserName(Autodesk.Revit.DB.Document doc)
        {
            try { return doc.Application.Username ?? String.Empty; }
            catch { return String.Empty; }
        }

        private static string ElementName(Autodesk.Revit.DB.Element element)
        {
            try { return element.Name ?? String.Empty; }
            catch { return String.Empty; }
        }

        private static string TypeName(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Element element)
        {
            try
            {
                Autodesk.Revit.DB.ElementId typeId = element.GetTypeId();
                // InvalidElementId means the element has no type.
                if (typeId == null || typeId == Autodesk.Revit.DB.ElementId.InvalidElementId) { return String.Empty; }
                Autodesk.Revit.DB.Element type = doc.GetElement(typeId);
                return type != null ? (type.Name ?? String.Empty) : String.Empty;
            }
            catch { return String.Empty; }
        }

        private static string LevelName(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Element element)
        {
            try
            {
                Autodesk.Revit.DB.ElementId levelId = element.LevelId;
                if (levelId == null || levelId == Autodesk.Revit.DB.ElementId.InvalidElementId) { return String.Empty; }
                Autodesk.Revit.DB.Element level = doc.GetElement(levelId);
                return level != null ? (level.Name ?? String.Empty) : String.Empty;
            }
            catch { return String.Empty; }
        }

        private static string WorksetName(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Element element)
        {
            try
            {
                Autodesk.Revit.DB.WorksetTable table = doc.GetWorksetTable();
                if (table == null) { return String.Empty; }
                Autodesk.Revit.DB.Workset ws = table.GetWorkset(element.WorksetId);
                return ws != null ? (ws.Name ?? String.Empty) : String.Empty;
            }
            catch { return String.Empty; }
        }
    }

    /// <summary>
    /// String fields start empty rather than null. LocalModelName starts null and is set only on
    /// deletions.
    /// </summary>
    public class HistoryEntry
    {
        public long Id;
        public DateTime MomentUtc;
        public ChangeKind Action;
        public long ElementId;
        public string LocalModelName;

        /// <summary>
        /// Added and Deleted have their own texts. Any other value, Modified included, uses
        /// Text039.
        /// </summary>
        public string ActionText
        {
            get
            {
                switch (Action)
                {
                    case ChangeKind.Added: return StringTable.Text038();
                    case ChangeKind.Deleted: return StringTable.Text040();
                    default: return StringTable.Text039();
                }
            }
        }

        /// <summary>
        /// ToLocalTime leaves a Local-kind value unchanged, so the kind is forced to Utc first.
        /// This way every stored moment is converted as UTC.
        /// </summary>
        public DateTime Moment
        {
            get
            {
                if (MomentUtc.Kind != DateTimeKind.Utc) { return DateTime.SpecifyKind(MomentUtc, DateTimeKind.Utc).ToLocalTime(); }
                return MomentUtc.ToLocalTime();
            }
        }

        public string UserName = String.Empty;
        public string ModelName = String.Empty;
        public string Category = String.Empty;
        public string TypeName = String.Empty;
        public string ElementName = String.Empty;
        public string LevelName = String.Empty;
        public string WorksetName = String.Empty;
        public string Operation = String.Empty;
    }

    /// <summary>
    /// A bounded map keyed by model name and element id, ignoring case. When it is full it is
    /// cleared completely instead of removing a single item.
    /// </summary>
    public sealed class EntryCache
    {
        private readonly int _max;
        private readonly Dictionary<string, HistoryEntry> _map = new Dictionary<string, HistoryEntry>(StringComparer.OrdinalIgnoreCase);

        public EntryCache(int max) { _max = Math.Max(1, max); }

        public int Count { get { return _map.Count; } }

        private static string Key(string model, long elementId)
        {
            // Example: model " Tower " with id 42 gives Tower, then the Text184 separator, then
            // 42. Surrounding spaces do not split keys.
            return (model ?? String.Empty).Trim() + StringTable.Text184() + elementId;
        }

        /// <summary>
        /// Entries without a positive id or a category are ignored. The stored copy keeps only the
        /// model, the id and the descriptive fields, so later changes to the queued entry do not
        /// reach the cache.
        /// </summary>
        public void Store(HistoryEntry entry)
        {
            if (entry == null || entry.ElementId <= 0 || String.IsNullOrEmpty(entry.Category)) { return; }
            // The count check also runs when an existing key is only being replaced, so a full map
            // is cleared even then. With a maximum of 50000, the next store after that leaves a
            // map holding one item.
            if (_map.Count >= _max) { _map.Clear(); }
            _map[Key(entry.ModelName, entry.ElementId)] = new HistoryEntry
            {
                ModelName = entry.ModelName, ElementId = entry.ElementId,
                Category = entry.Category, TypeName = entry.TypeName,
                ElementName = entry.ElementName, LevelName = entry.LevelName,
                WorksetName = entry.WorksetName
            };
        }

        public HistoryEntry Find(string model, long elementId)
        {
            HistoryEntry result; return _map.TryGetValue(Key(model, elementId), out result) ? result : null;
        }
    }

    public static class EntryFilter
    {
        /// <summary>
        /// Added and modified entries always pass, because AddEntries has already filtered them. A
        /// deletion passes when OnlyModelElements is off. When it is on, a deletion with no
        /// category is dropped, and one whose category is unknown (null) is kept.
        /// </summary>
        public static bool IsIncluded(HistoryEntry e, bool onlyModelElements, Func<string, bool?> categoryIsModel)
        {
            if (e == null) { return false; }
            if (!onlyModelElements || e.Action != ChangeKind.Deleted) { return true; }
            if (String.IsNullOrEmpty(e.Category)) { return false; }
            bool? model = categoryIsModel != null ? categoryIsModel(e.Category) : null;
            return model != false;
        }

    }
}
