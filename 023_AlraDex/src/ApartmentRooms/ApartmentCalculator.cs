/*
 * Keeps, for each open Revit document, a snapshot of every room's apartment-number text, and feeds
 * room changes reported by two document updaters into the apartment count. Both updaters first
 * check Busy, then load a per-document CalcContext through Load, which rebuilds only when the
 * settings files, the settings version or the mapping version change. Docs holds all per-document
 * state, and the settings cache in the static fields is shared by every document. Exchanges nest
 * through BeginExchange and EndExchange. While any exchange is open the updaters stay idle, and
 * closing the last one reseeds the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ApartmentCalc;
using ApartmentImport;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;

namespace ApartmentRooms
{
    /// <summary>
    /// Revit-side auto-count. Document updaters watch for changes and keep a per-document snapshot of the
    /// apartment keys up to date. Nothing happens while the window is editing, in read-only or family
    /// documents, or while an exchange is open.
    /// </summary>
    internal static partial class ApartmentCalculator
    {
        /// <summary>
        /// Per-document state. Entries are added lazily by Ctx, and entries whose document is no
        /// longer a valid object are removed only when a new document is added.
        /// </summary>
        private static readonly Dictionary<Document, DocumentCache> Docs = new();
        private const long SlowMs = 250;
        /// <summary>
        /// The string constants in this class are user-facing labels and report areas and are
        /// passed through unchanged.
        /// </summary>
        private const string NewIdName = "Новый ID скопированным помещениям";
        private const string AutoCalcName = "Пересчёт квартир";
        private static ApartmentsSettings _base;
        private static List<SourceSet> _sets;
        /// <summary>
        /// Starts true, so the first Cached call always reads both files from disk.
        /// </summary>
        private static bool _settingsStale = true;
        private static DateTime _settingsStamp;
        private static DateTime _sourcesStamp;
        private static DateTime _nextStampCheck;
        private static readonly TimeSpan StampEvery = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Bumped on every reload in Cached. Each document's context records the value it was built
        /// with, so any reload makes older contexts stale.
        /// </summary>
        private static int _settingsVersion;
        private static string _lastFailure;
        private static DateTime _lastFailureAt;
        /// <summary>
        /// Parameter keys that only feed the calculation. Load leaves them out of the outputs list,
        /// so they are never treated as results.
        /// </summary>
        private static readonly HashSet<string> Inputs = new(StringComparer.Ordinal)
        {
            BuiltInParameterNames.ApartmentNumber,
            "Тип квартиры по графику",
            BuiltInParameterNames.Section,
            BuiltInParameterNames.Level,
            BuiltInParameterNames.System,
            BuiltInParameterNames.LevelElevation,
            InstanceParamNames.AskPanelCount,
            InstanceParamNames.WetKind
        };

        /// <summary>
        /// Returns the document's state and creates it if missing. Dead documents are swept just
        /// before a new entry is added, so the dictionary grows only as far as the number of live
        /// documents.
        /// </summary>
        private static DocumentCache Ctx(Document doc)
        {
            if (!Docs.TryGetValue(doc, out var ctx))
            {
                Sweep();
                ctx = new DocumentCache();
                Docs[doc] = ctx;
            }

            return ctx;
        }

        /// <summary>The context only if the document is already tracked — never CREATES one.</summary>
        private static DocumentCache Track(Document doc)
        {
            return doc != null && Docs.TryGetValue(doc, out var ctx) ? ctx : null;
        }

        /// <summary>
        /// Dead documents are collected first and removed afterwards because Docs cannot be changed
        /// while its keys are being enumerated. Any exception from IsValidObject counts as dead.
        /// </summary>
        private static void Sweep()
        {
            List<Document> dead = null;

            foreach (var doc in Docs.Keys)
            {
                bool alive;
                try { alive = doc.IsValidObject; } catch { alive = false; }

                if (!alive) (dead ??= new List<Document>()).Add(doc);
            }

            if (dead != null)
                foreach (var doc in dead) Docs.Remove(doc);
        }

        public static void MarkSettingsStale()
        {
            _settingsStale = true;
            // A settings save invalidates every document's cached context, so it gets rebuilt on next use.
            foreach (var ctx in Docs.Values) ctx.Context = null;
        }

        /// <summary>Drops one document's cached settings context.</summary>
        public static void ClearDocumentContext(Document doc)
        {
            var ctx = Track(doc);
            if (ctx != null) ctx.Context = null;
        }

        /// <summary>
        /// Sets up the snapshot on the first call and passes key changes on after that. An
        /// untracked document is ignored until UpdaterHost.Running is true. Once past that check,
        /// Load creates the document's entry.
        /// </summary>
        public static void RecalculateApartmentKeys(Document doc, ICollection<ElementId> addedIds, ICollection<ElementId> modifiedIds, ICollection<ElementId> deletedIds)
        {
            if (doc == null || doc.IsFamilyDocument) return;

            var ctx = Track(doc);
            if (ctx == null && !Settled) return;

            var context = Load(doc);
            ctx = Ctx(doc);
            var out6 = context.Settings.ParamName(BuiltInParameterNames.ApartmentNumber);

            // When auto-calc is off, or no parameter name is mapped for the apartment number, the
            // snapshot is dropped. The next call with a valid setup then starts again from a fresh
            // snapshot.
            if (!context.Settings.AutoCalcEnabled || string.IsNullOrWhiteSpace(out6))
            {
                ctx.Keys = null;
                return;
            }

            if (!Seeded(ctx, out6))
            {
                Snapshot(doc, ctx, out6); // nothing to diff against yet — just record the numbering
                return;
            }

            // Only rooms are paired with their current trimmed key. Ids that no longer resolve, or
            // that belong to other element kinds, are skipped.
            var directIds = new List<KeyValuePair<ElementId, string>>();

            foreach (var id in ChangedIds(addedIds, modifiedIds))
                if (doc.GetElement(id) is Room room) directIds.Add(new KeyValuePair<ElementId, string>(id, key6(room, out6)));

            // When the updater passes null deletions, an empty list is used instead, so
            // CollectChangedValues always receives a collection.
            AreaClustering.CollectChangedValues(ctx.Keys, directIds, deletedIds ?? new List<ElementId>(), true);
        }

        private static bool Settled => UpdaterHost.Running;

        /// <summary>
        /// Yields added ids and then modified ids, without removing duplicates. Either collection
        /// may be null.
        /// </summary>
        private static IEnumerable<ElementId> ChangedIds(ICollection<ElementId> first, ICollection<ElementId> second)
        {
            if (first != null)
                foreach (var id in first) yield return id;

            if (second != null)
                foreach (var id in second) yield return id;
        }

        /// <summary>
        /// A snapshot counts only if it exists, was not marked dirty by an exchange, and was taken
        /// with the same output parameter name (compared ordinally). Renaming the mapped parameter
        /// therefore forces a new snapshot.
        /// </summary>
        private static bool Seeded(DocumentCache ctx, string out6)
        {
            return ctx.Keys != null && !ctx.KeysDirty && string.Equals(ctx.KeysParam, out6, StringComparison.Ordinal);
        }

        private static void Snapshot(Document doc, DocumentCache ctx, string out6)
        {
            ctx.Keys = Snapshot(doc, out6);
            ctx.KeysParam = out6;
            ctx.KeysDirty = false;
        }

        /// <summary>Drops one document's state after it is closed.</summary>
        public static void RemoveDocument(Document doc)
        {
            if (doc == null) return;
            Docs.Remove(doc);
        }

        /// <summary>
        /// Exchanges can nest. Each Begin raises the count, and Busy keeps both updaters idle while
        /// the count is above zero.
        /// </summary>
        public static void BeginExchange(Document project)
        {
            if (project == null) return;
            Ctx(project).Exchange++;
        }

        /// <summary>
        /// Worked example: with two exchanges open, the first End lowers the count to 1 and marks
        /// the keys dirty, with no recalculation. The second End lowers it to 0 and calls
        /// RecalculateApartmentKeys. That call fails Seeded because KeysDirty is set, so it takes a
        /// fresh snapshot. An End without a matching Begin leaves the count at 0 and still
        /// recalculates.
        /// </summary>
        public static void EndExchange(Document project)
        {
            if (project == null) return;

            var ctx = Ctx(project);
            if (ctx.Exchange > 0) ctx.Exchange--;
            ctx.KeysDirty = true; // the exchange may have moved keys or replaced rooms
            ctx.Context = null;

            if (ctx.Exchange == 0) RecalculateApartmentKeys(project, null, null, null);
        }

        public static void ResetAll()
        {
            Docs.Clear();
            _settingsStale = true;
            _base = null;
            _sets = null;
        }

        /// <summary>
        /// Uses Track rather than Ctx, so checking a document never creates state for it.
        /// </summary>
        private static bool Busy(Document doc)
        {
            if (UpdaterHost.WindowEditing) return true;
            if (doc == null || doc.IsFamilyDocument || doc.IsReadOnly) return true;

            var ctx = Track(doc);
            return ctx != null && ctx.Exchange > 0;
        }

        /// <summary>
        /// The cached context is reused only while both the settings version and the mapping
        /// version match the values it was built with.
        /// </summary>
        private static CalcContext Load(Document doc)
        {
            Cached();
            var ctx = Ctx(doc);

            // The cache is rebuilt on ANY settings write (_settingsVersion) and on every mapping change.
            if (ctx.Context != null && ctx.ContextVersion == _settingsVersion && ctx.MappingVersion == ApartmentCalc.o.Version) return ctx.Context;

            // The base settings are copied through an XML round trip. ApplySettings can then
            // change the copy for this document without changing the shared _base.
            var settings = ApartmentsSettings.FromXml(_base.ToXml());
            RoomParameterUtils.ApplySettings(doc, settings);
            settings.UseTypicalFloors = false;

            // The active source set is picked by name, ignoring case. If no name matches it falls
            // back to the first stored set, and then to the default.
            var source = _sets.FirstOrDefault(set => string.Equals(set.Name, settings.ActiveSource, StringComparison.CurrentCultureIgnoreCase))
                         ?? _sets.FirstOrDefault()
                         ?? SourceSet.Default();

            // Calculation-only input names are left out of the outputs.
            var outputs = ParamRegistry.All.Where(entry => !Inputs.Contains(entry.Key))
                               .Select(entry => settings.ParamName(entry.Key))
                               .Where(name => !string.IsNullOrWhiteSpace(name))
                               .Distinct(StringComparer.Ordinal)
                               .ToList();

            ctx.Context = new CalcContext { Settings = settings, Source = source, Outputs = outputs };
            ctx.ContextVersion = _settingsVersion;
            ctx.MappingVersion = ApartmentCalc.o.Version;
            return ctx.Context;
        }

        /// <summary>
        /// Reloads the shared settings and source sets when they are marked stale or when a file
        /// timestamp has changed. Timestamps are checked at most once every two seconds.
        /// </summary>
        private static void Cached()
        {
            var now = DateTime.UtcNow;

            // Settings rarely change on disk, so re-stat only every couple of seconds;
            // MarkSettingsStale() forces a refresh.
            if (!_settingsStale && _base != null && now < _nextStampCheck) return;

            _nextStampCheck = now + StampEvery;
            var settingsFile = ApartmentsSettings.FilePath;
            var sourcesFile = SourceSetStore.FilePath;
            var settingsTime = Stamp(settingsFile);
            var sourcesTime = Stamp(sourcesFile);

            // If neither timestamp moved since the last load, the cached objects are kept and
            // _settingsVersion is not bumped.
            if (!_settingsStale && _base != null && _sets != null && settingsTime == _settingsStamp && sourcesTime == _sourcesStamp) return;

            _base = ApartmentsSettings.Load();
            _sets = SourceSetStore.Load() ?? new List<SourceSet>();
            _settingsStamp = settingsTime;
            _sourcesStamp = sourcesTime;
            _settingsVersion++;
            // If either file changed while it was being read, the cache is marked stale again, so
            // the next call reloads instead of keeping a half-updated pair.
            _settingsStale = Stamp(settingsFile) != settingsTime || Stamp(sourcesFile) != sourcesTime;
        }

        /// <summary>
        /// A missing or unreadable file gives DateTime.MinValue. Two consecutive misses therefore
        /// compare equal and do not trigger a reload.
        /// </summary>
        private static DateTime Stamp(string path)
        {
            try { return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue; }
            catch { return DateTime.MinValue; }
        }

        private static bool Locked(Element room, Parameter lockParam)
        {
            return ApartmentNamer.Locked(room, lockParam);
        }

        /// <summary>
        /// A null parameter text becomes an empty string, so a room without the parameter has the
        /// key "" and is left out of snapshots.
        /// </summary>
        private static string key6(Element room, string out6)
        {
            return (RoomParameterUtils.GetParameterText(room, out6) ?? string.Empty).Trim();
        }

        /// <summary>
        /// The text is captured and written on a thread-pool thread, so the updater never waits on
        /// the write. A failure to queue the work item is swallowed.
        /// </summary>
        public static void QueueLog(string text)
        {
            var line = text;
            if (string.IsNullOrWhiteSpace(line)) return;

            try { ThreadPool.QueueUserWorkItem(_ => B.WriteLine(line)); }
            catch { }
        }

        /// <summary>
        /// The same area, exception type and message are written to the log at most once a minute,
        /// while a different failure is written immediately. UpdaterHost.ReportProblem still runs
        /// on every call. All exceptions are swallowed so that reporting can never make an updater
        /// throw.
        /// </summary>
        private static void LogFailure(string area, string phase, string what, Exception ex)
        {
            try
            {
                var key = area + ": " + ex.GetType().Name + ": " + ex.Message;
                var now = DateTime.UtcNow;

                if (key != _lastFailure || now - _lastFailureAt > TimeSpan.FromMinutes(1))
                {
                    _lastFailure = key;
                    _lastFailureAt = now;
                    QueueLog(key + Environment.NewLine + ex.StackTrace);
                }

                var message = (ExceptionFormatter.Message(ex) ?? string.Empty).Trim().TrimEnd('.');
                UpdaterHost.ReportProblem(area, "Не выполнено " + DateTime.Now.ToString("HH:mm:ss", CultureInfo.CurrentCulture) + "  " + phase + (message.Length > 0 ? ": " + message : string.Empty) + " — " + what);
            }
            catch
            {
            }
        }

        /// <summary>Next moment QuietLog may write; one line per minute at most.</summary>
        private static DateTime _nextQuietLog;

        /// <summary>
        /// Calls made within a minute of the last write are dropped, not delayed. The first call
        /// always writes.
        /// </summary>
        private static void QuietLog(string text)
        {
            var now = DateTime.UtcNow;
            if (now < _nextQuietLog) return;
            _nextQuietLog = now + TimeSpan.FromMinutes(1);
            QueueLog(text);
        }

        /// <summary>
        /// Keeps candidates whose key is in existing and groups them by key plus level, joined with
        /// a non-breaking space. Groups with at least four members are mapped back to rooms through
        /// Index, which must be a position in rooms. For example, key "12" appearing three times on
        /// one level is dropped. Returns null when nothing is left.
        /// </summary>
        private static List<KeyValuePair<int, int>> apply(Document doc, List<Room> rooms, List<ApartmentCalculation> calcRooms, ICollection<string> existing)
        {
            var targets = calcRooms.Where(candidate => existing.Contains(candidate.Key))
                                   .GroupBy(candidate => candidate.Key + "\u00A0" + (candidate.Level ?? string.Empty), StringComparer.CurrentCulture)
                                   .Where(group => group.Count() >= 4)
                                   .SelectMany(group => (IEnumerable<ApartmentCalculation>)group)
                                   .Select(candidate => rooms[candidate.Index])
                                   .ToList();

            if (targets.Count == 0) return null;

            var pairs = ApartmentComputationService.CreateRoomShapePairs(doc, targets, Load(doc).Settings);
            return ApartmentComputationService.Reconcile(rooms, pairs);
        }

        /// <summary>
        /// Keeps the highest index seen for each key. The first occurrence of a key is always
        /// stored.
        /// </summary>
        private static void Tally(Dictionary<string, int> counts, string key, int index)
        {
            if (!counts.TryGetValue(key, out var current) || index > current) counts[key] = index;
        }

        private static void Failure(string text)
        {
            UpdaterHost.ReportProblem("Расчёт квартир", "Не выполнено " + DateTime.Now.ToString("HH:mm:ss", CultureInfo.CurrentCulture) + "  " + text + ". Исправьте данные и откройте окно Расчёт квартир ещё раз; уже выставленные номера не сдвигаются.");
        }

        /// <summary>Apartment-key snapshot of one document's rooms — the rows that already carry the
        /// number.</summary>
        private static Dictionary<ElementId, string> Snapshot(Document doc, string out6)
        {
            var map = new Dictionary<ElementId, string>();

            foreach (var room in RoomCollector.GetRooms(doc))
            {
                var k = key6(room, out6);
                if (k.Length > 0) map[room.Id] = k;
            }

            return map;
        }

        /// <summary>
        /// A room outside any group always returns true. A grouped room returns false as soon as
        /// any output parameter, or the room number when carryId is set, is reported locked by
        /// ApartmentNamer.
        /// </summary>
        private static bool CarriesNoOutputs(Room room, IList<string> outputs, bool carryId)
        {
            var groupId = room.GroupId;
            if (groupId == null || groupId == ElementId.InvalidElementId) return true;

            foreach (var name in outputs)
                if (Locked(room, room.LookupParameter(name))) return false;

            if (carryId && Locked(room, room.get_Parameter(BuiltInParameter.ROOM_NUMBER))) return false;

            return true;
        }

        /// <summary>
        /// Keys is null until a snapshot is taken, and KeysParam holds the parameter name it was
        /// taken with. The version fields start at -1 so they cannot match the versions of a loaded
        /// context.
        /// </summary>
        private sealed class DocumentCache
        {
            public Dictionary<ElementId, string> Keys;
            public string KeysParam;
            public bool KeysDirty;
            public CalcContext Context;
            public int Exchange;
            public int ContextVersion = -1;
            public int MappingVersion = -1;
        }

        private sealed class CalcContext
        {
            public ApartmentsSettings Settings;
            public SourceSet Source;
            public List<string> Outputs;
        }

        /// <summary>
        /// Document updater that gives newly added rooms a fresh ID when the settings ask for it.
        /// </summary>
        internal sealed class NewIdUpdater : IUpdater
        {
            private readonly UpdaterId _id;

            public NewIdUpdater(AddInId id)
            {
                _id = new UpdaterId(id, Guid);
            }

            public UpdaterId GetUpdaterId()
            {
                return _id;
            }

            public ChangePriority GetChangePriority()
            {
                return ChangePriority.RoomsSpacesZones;
            }

            public string GetUpdaterName()
            {
                return "Apartments copied rooms";
            }

            public string GetAdditionalInformation()
            {
                return "Newly added rooms get a fresh ID in the background.";
            }

            /// <summary>
            /// Skips work for busy documents, for batches with no added elements, and when the
            /// NewIdForCopies setting is off. Exceptions are logged and reported but not rethrown,
            /// so a failure cannot end the document change.
            /// </summary>
            public void Execute(UpdaterData data)
            {
                try
                {
                    var doc = data.GetDocument();
                    if (Busy(doc)) return;

                    var added = data.GetAddedElementIds();
                    if (added == null || added.Count == 0) return;

                    var context = Load(doc);
                    if (!context.Settings.NewIdForCopies) return;

                    Apply(doc, added, context);
                    UpdaterHost.ReportMessage("ID помещений");
                }
                catch (Exception ex)
                {
                    LogFailure("ID помещений", "Document updater", "автоматическая запись", ex);
                }
            }

            /// <summary>
            /// The updater id is built from this fixed GUID and the add-in id, so it must stay
            /// stable for the registration and triggers to match.
            /// </summary>
            private static readonly Guid Guid = new("A7E3D1F2-4C6B-4F8A-9E15-3D2A7B6C8E50");
        }

        /// <summary>
        /// Document updater that passes added, modified and deleted elements on to the apartment count.
        /// Batches without any changed element are skipped.
        /// </summary>
        internal sealed class AutoCalcUpdater : IUpdater
        {
            private readonly UpdaterId _id;

            public AutoCalcUpdater(AddInId id)
            {
                _id = new UpdaterId(id, Guid);
            }

            public UpdaterId GetUpdaterId()
            {
                return _id;
            }

            public ChangePriority GetChangePriority()
            {
                return ChangePriority.RoomsSpacesZones;
            }

            public string GetUpdaterName()
            {
                return "Apartments settled";
            }

            public string GetAdditionalInformation()
            {
                return "Deferred count of freshly changed apartments.";
            }

            /// <summary>
            /// Runs only when at least one of the added, modified or deleted collections is
            /// non-empty and auto-calc is enabled in the document's loaded settings.
            /// </summary>
            public void Execute(UpdaterData data)
            {
                try
                {
                    var doc = data.GetDocument();
                    if (Busy(doc)) return;

                    var modified = data.GetModifiedElementIds();
                    var added = data.GetAddedElementIds();
                    var deleted = data.GetDeletedElementIds();
                    if (IsEmpty(modified) && IsEmpty(added) && IsEmpty(deleted)) return;

                    var context = Load(doc);
                    if (!context.Settings.AutoCalcEnabled) return;

                    RecalculateChanged(doc, modified, added, deleted, context);
                }
                catch (Exception ex)
                {
                    LogFailure("Расчёт квартир", "Document updater", "окно Расчёт квартир", ex);
                }
            }

            private static bool IsEmpty(ICollection<ElementId> ids)
            {
                return ids == null || ids.Count == 0;
            }

            private static readonly Guid Guid = new("B2D9F471-6C3E-4F52-9A8B-1F7E4D3C5B70");
        }
    }
}
