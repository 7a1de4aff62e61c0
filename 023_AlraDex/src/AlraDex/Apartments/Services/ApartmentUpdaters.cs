using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using AlraDex.Apartments.Models;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Keeps apartments calculated as their rooms are edited.
    /// </summary>
    /// <remarks>
    /// Each updater does nothing while its setting is off. An update that
    /// fails leaves the elements untouched and tells the user, since
    /// pretending otherwise would lose their work silently.
    /// </remarks>
    internal static class ApartmentUpdaters
    {
        private static readonly Guid AutoGuid = new Guid("62EDCBEE-CEF0-4712-BB52-57D59C1B4450");
        private static readonly Guid NewIdGuid = new Guid("8F730694-659F-46F2-AC99-3C672B1606C8");

        /// <summary>An update slower than this is written to the log.</summary>
        private const long SlowMs = 250;

        /// <summary>An update that writes this many or more is written to the log.</summary>
        private const int ManyApartments = 200;

        /// <summary>
        /// Per-document state, so a document never serves another's cached key
        /// index or settings.
        /// </summary>
        private sealed class DocState
        {
            public Dictionary<ElementId, string> Keys;
            public bool KeysDirty;
            public ServiceContext Context;
            public int ContextVersion = -1;
            public int Exchange;
        }

        private sealed class ServiceContext
        {
            public ApartmentsSettings Settings;
            public SourceSet Source;
            public List<string> Outputs;
        }

        private static readonly Dictionary<int, DocState> Docs =
            new Dictionary<int, DocState>();

        private static ApartmentsSettings _base;
        private static List<SourceSet> _sets;

        // Settings and source sets can be saved while the host runs — from
        // the settings window — so a stale base must never be served: the
        // stamps are checked, at most every few seconds, because a stat on
        // every cell edit would be wasteful.
        private static DateTime _settingsStamp;
        private static DateTime _sourcesStamp;
        private static DateTime _nextStampCheck;
        private static int _settingsVersion;
        private static bool _settingsStale = true;
        private static readonly TimeSpan StampEvery = TimeSpan.FromSeconds(2);

        private static string _lastFailure;
        private static DateTime _lastFailureAt;
        private static DateTime _nextQuietLog;

        /// <summary>
        /// Parameter keys the engine reads rather than writes; every other
        /// parameter is a calculated output.
        /// </summary>
        private static readonly HashSet<string> Inputs =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "id", "purpose", "mezzanine", "apartmentNumber",
                "building", "section", "locked", "factorManual"
            };

        /// <summary>Drops any cached settings (e.g. after the settings window).</summary>
        public static void Invalidate()
        {
            _settingsStale = true;
            foreach (var state in Docs.Values)
            {
                state.KeysDirty = true;
                state.Context = null;
            }
        }

        /// <summary>
        /// Marks the cached key index and context of one document for a
        /// rebuild, without touching the others'.
        /// </summary>
        public static void Touch(Document doc)
        {
            if (doc == null)
                return;
            DocState state;
            // Documents are keyed by GetHashCode, so two open documents whose hashes coincide
            // share one state.
            if (!Docs.TryGetValue(doc.GetHashCode(), out state))
                return;
            state.KeysDirty = true;
            state.Context = null;
        }

        /// <summary>
        /// Drops a closed document's state, so a session of many files does
        /// not keep every one of them alive.
        /// </summary>
        public static void Forget(Document doc)
        {
            if (doc == null)
                return;
            Docs.Remove(doc.GetHashCode());
        }

        /// <summary>
        /// Brackets a write-back on one document, so the add-in's own writes
        /// do not trigger the updaters for that document.
        /// </summary>
        public static void BeginExchange(Document doc)
        {
            if (doc == null)
                return;
            DocState state;
            if (!Docs.TryGetValue(doc.GetHashCode(), out state))
            {
                state = new DocState();
                Docs[doc.GetHashCode()] = state;
            }
            state.Exchange++;
        }

        public static void EndExchange(Document doc)
        {
            if (doc == null)
                return;
            // Of creates a state if none exists, so an unmatched EndExchange still leaves a state
            // with a zero count.
            DocState state = Of(doc);
            // The counter never drops below zero. Nested Begin/End pairs only resume the updaters
            // after the outermost EndExchange.
            if (state.Exchange > 0)
                state.Exchange--;
            // The add-in's own writes may have changed keys or settings-dependent values, so both
            // caches are dropped when the bracket closes.
            state.KeysDirty = true;
            state.Context = null;
        }

        /// <summary>
        /// Forgets all cached document state and settings.
        /// </summary>
        public static void Reset()
        {
            Docs.Clear();
            _settingsStale = true;
            _base = null;
            _sets = null;
        }

        private static bool Paused(Document doc)
        {
            // While the settings window is editing, both updaters stay idle in every document.
            if (ApartmentsSession.WindowEditing)
                return true;
            if (doc == null || doc.IsFamilyDocument || doc.IsReadOnly)
                return true;
            DocState state;
            // The updaters are paused while any exchange on this document is open, meaning the
            // counter is above zero.
            return Docs.TryGetValue(doc.GetHashCode(), out state) && state.Exchange > 0;
        }

        private static DocState Of(Document doc)
        {
            int key = doc.GetHashCode();
            DocState state;
            if (!Docs.TryGetValue(key, out state))
            {
                state = new DocState();
                Docs[key] = state;
            }
            return state;
        }

        private static ServiceContext ContextFor(Document doc)
        {
            RefreshSettings();

            // The context — resolved settings, the matching source set and the
            // calculated-output names — depends only on the document and the
            // settings version, not on the elements of the change. It is
            // therefore resolved once per change, not once per element: the
            // service fires for every added, modified or deleted element in
            // the model, so an unconditional resolve would do a full parameter
            // pass on each.
            DocState state = Of(doc);
            if (state.Context != null && state.ContextVersion == _settingsVersion)
                return state.Context;

            // Round-tripping through XML gives each document its own copy of the shared base.
            // Resolve and the UseTypicalFloors change below can then alter it without reaching the
            // other documents or _base.
            ApartmentsSettings settings = ApartmentsSettings.FromXml(_base.ToXml());
            ParamService.Resolve(doc, settings);
            settings.UseTypicalFloors = false; // the service must not iterate typical floors

            // The active source set is matched by name, ignoring case under the current culture.
            // If no set has that name, the first set is used, and a default set is used when the
            // store is empty.
            SourceSet source = _sets.FirstOrDefault(s =>
                    string.Equals(s.Name, settings.ActiveSource, StringComparison.CurrentCultureIgnoreCase))
                ?? _sets.FirstOrDefault()
                ?? SourceSet.Default();

            // Outputs holds the parameter names of every non-input key, trimmed of blanks.
            // Distinct is applied because two keys may map to the same parameter name.
            var outputs = ApartmentParams.All
                .Where(p => !Inputs.Contains(p.Key))
                .Select(p => settings.ParamName(p.Key))
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            // A fresh context means the settings may name a different ID parameter, so the key
            // index is marked for a rebuild before the next pass reads it.
            state.KeysDirty = true; // the numbering keys depend on the document
            state.Context = new ServiceContext { Settings = settings, Source = source, Outputs = outputs };
            state.ContextVersion = _settingsVersion;
            return state.Context;
        }

        /// <summary>
        /// Picks up settings saved while the host runtime is running, but only
        /// when a file actually changed — the update service fires for every
        /// model edit and must not hit the disk on each one.
        /// </summary>
        private static void RefreshSettings()
        {
            DateTime now = DateTime.UtcNow;
            // Skips the disk entirely while the base is fresh and the last stamp check is under
            // StampEvery old. At most one pair of file stats runs every two seconds, however many
            // edits fire.
            if (!_settingsStale && _base != null && now < _nextStampCheck)
                return;
            // The next check is scheduled before the stat runs, so a slow or failing stat still
            // waits the full interval before it is tried again.
            _nextStampCheck = now + StampEvery;

            DateTime settingsAt = Stamp(ApartmentsSettings.FilePath);
            DateTime sourcesAt = Stamp(SourceStore.FilePath);

            // A missing or unreadable file stamps as DateTime.MinValue. Two passes that both fail
            // to read it therefore compare equal and do not force a reload.
            if (!_settingsStale && _base != null && _sets != null
                && settingsAt == _settingsStamp && sourcesAt == _sourcesStamp)
                return;

            _base = ApartmentsSettings.Load();
            _sets = SourceStore.Load() ?? new List<SourceSet>();
            _settingsStamp = settingsAt;
            _sourcesStamp = sourcesAt;
            // Bumping the version invalidates every document's cached context at once. ContextFor
            // compares ContextVersion against this number, not against the file stamps.
            _settingsVersion++;

            // A file written while this ran resolves to a different stamp on
            // the next check, so leaving the flag set sends the next event
            // back here rather than serving a base the disk has outrun.
            _settingsStale = Stamp(ApartmentsSettings.FilePath) != settingsAt
                || Stamp(SourceStore.FilePath) != sourcesAt;
        }

        private static DateTime Stamp(string path)
        {
            try { return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue; }
            catch { return DateTime.MinValue; }
        }

        /// <summary>
        /// True where the element may be written now: its workset is open, it
        /// is not checked out by another user, and it is current with the
        /// central model or not yet in it. Anything else is skipped.
        /// </summary>
        private static bool Editable(Document doc, Element element, WorksetTable worksets)
        {
            // For a non-workshared document every element counts as editable, and the worksharing
            // queries below are never made.
            if (!doc.IsWorkshared)
                return true;
            try
            {
                if (worksets != null)
                {
                    Workset work = worksets.GetWorkset(element.WorksetId);
                    if (work != null && !work.IsOpen)
                        return false; // closed workset
                }
                if (WorksharingUtils.GetCheckoutStatus(doc, element.Id) == CheckoutStatus.OwnedByOtherUser)
                    return false;
                ModelUpdatesStatus status = WorksharingUtils.GetModelUpdatesStatus(doc, element.Id);
                return status == ModelUpdatesStatus.CurrentWithCentral
                    || status == ModelUpdatesStatus.NotYetInCentral;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True where a group shares this parameter's value, so it may not be
        /// written on a single group member.
        /// </summary>
        private static bool FixedInGroup(Element element, Parameter parameter)
        {
            // A parameter that is read-only, or a room outside any group, is never reported as
            // fixed. Callers check IsReadOnly separately where they need to.
            if (parameter == null || parameter.IsReadOnly)
                return false;
            ElementId groupId = element.GroupId;
            if (groupId == null || groupId == ElementId.InvalidElementId)
                return false;
            // A parameter that is not an InternalDefinition, such as some shared parameters, is
            // treated as free to vary within the group.
            return parameter.Definition is InternalDefinition def && !def.VariesAcrossGroups;
        }

        // ------------------------------------------------------------------
        // Diagnostics and reporting
        // ------------------------------------------------------------------

        private static string KeyOf(Element room, string idParam)
        {
            return (ParamService.GetText(room, idParam) ?? string.Empty).Trim();
        }

        /// <summary>
        /// Writes a line to the local log off the Revit UI thread. Never allowed
        /// to fail or to block the caller: the engine must not become slower or
        /// less reliable for a diagnostic.
        /// </summary>
        public static void Log(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;
            try
            {
                // The write runs on the thread pool, so a slow disk never delays the Revit thread.
                // Lines written close together may land in the log out of order.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    AlraDex.Core.Diagnostics.Line(text);
                });
            }
            catch
            {
            }
        }

        private static void Failed(string service, string missed, string todo, Exception ex)
        {
            try
            {
                string line = "Квартирография, сбой сервиса «" + service + "»: "
                    + ex.GetType().Name + ": " + ex.Message;

                // Write the first exception of a burst, and then no more than
                // one per minute: a model edit can fire this many times a
                // second and the log must not grow without bound.
                DateTime now = DateTime.UtcNow;
                // A new message is always logged. A repeat of the same message is logged again
                // only after a minute has passed since it was last written.
                if (line != _lastFailure || now - _lastFailureAt > TimeSpan.FromMinutes(1))
                {
                    _lastFailure = line;
                    _lastFailureAt = now;
                    Log(line + Environment.NewLine + ex.StackTrace);
                }

                // The surface carries only what the user can act on: when,
                // what was missed, and what to do. The exception type and
                // stack belong in the log.
                string reason = (AlraDex.Core.RevitErrors.Explain(ex) ?? string.Empty)
                    .Trim().TrimEnd('.');
                ApartmentsSession.Report(
                    "В " + DateTime.Now.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture)
                    + " " + missed
                    + (reason.Length > 0 ? ": " + reason : string.Empty)
                    + ". Ваша правка модели сохранена. " + todo);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs at most once a minute: a model edit can fire the change
        /// service many times a second, and the log must not fill.
        /// </summary>
        private static void Quiet(string text)
        {
            DateTime now = DateTime.UtcNow;
            if (now < _nextQuietLog)
                return;
            _nextQuietLog = now + TimeSpan.FromMinutes(1);
            Log(text);
        }

        /// <summary>
        /// Gives every newly copied apartment its own ID, so it does not merge
        /// with the original it was copied from.
        /// </summary>
        /// <remarks>
        /// Runs only when Settings.NewIdForCopies is on, so ordinary copy-paste
        /// is untouched. ServiceRules.CopiesToRename decides which copies are
        /// renamed; the rooms of one copy get the same new ID.
        /// </remarks>
        private static void RenameCopies(Document doc, ICollection<ElementId> added,
            ServiceContext context)
        {
            ApartmentsSettings settings = context.Settings;
            string idParam = settings.ParamName("id");
            if (string.IsNullOrWhiteSpace(idParam))
                return;

            // Only rooms that already carry an apartment key can be copies.
            var rooms = new List<Autodesk.Revit.DB.Architecture.Room>();
            var spots = new List<PlanSpot>();
            foreach (ElementId id in added)
            {
                var room = doc.GetElement(id) as Autodesk.Revit.DB.Architecture.Room;
                if (room == null)
                    continue;
                string key = KeyOf(room, idParam);
                if (key.Length == 0)
                    continue;
                spots.Add(Spot(doc, room, rooms.Count, key));
                rooms.Add(room);
            }
            if (rooms.Count == 0)
                return;

            var keys = new HashSet<string>(spots.Select(s => s.Key), StringComparer.CurrentCulture);
            var addedIds = new HashSet<ElementId>(added);

            // Every placed room of each carrying key, the levels it sits on,
            // and the level counts the keys' parameters declare.
            var placed = new HashSet<string>(StringComparer.CurrentCulture);
            var levels = new Dictionary<string, HashSet<ElementId>>(StringComparer.CurrentCulture);
            var declared = new Dictionary<string, int>(StringComparer.CurrentCulture);
            string levelParam = settings.ParamName("levelCount");
            foreach (var room in RoomGeometry.AllRooms(doc))
            {
                // The added rooms are excluded here. Only rooms that existed before this change
                // count as the originals a copy could have come from, and unplaced rooms (null
                // Location) are ignored.
                if (addedIds.Contains(room.Id) || room.Location == null)
                    continue;
                string key = KeyOf(room, idParam);
                if (key.Length == 0 || !keys.Contains(key))
                    continue;
                placed.Add(key);
                HashSet<ElementId> on;
                if (!levels.TryGetValue(key, out on))
                    levels[key] = on = new HashSet<ElementId>();
                on.Add(room.LevelId);
                Declare(declared, key, ApartmentIndex.LevelLimitOf(room, levelParam));
            }
            // If no pre-existing placed room shares a key, the new rooms are the first to carry it
            // and keep it as their own.
            if (placed.Count == 0)
                return; // nothing reads these keys: they start new apartments

            // The added rooms' own declared level counts are merged in too. Declare keeps the
            // largest value seen for each key.
            for (int i = 0; i < rooms.Count; i++)
                Declare(declared, spots[i].Key, ApartmentIndex.LevelLimitOf(rooms[i], levelParam));
            var level = new Dictionary<string, int>(StringComparer.CurrentCulture);
            foreach (string key in placed)
            {
                int declaredLevels;
                declared.TryGetValue(key, out declaredLevels);
                HashSet<ElementId> on;
                // The level count is the larger of the declared count and the number of distinct
                // levels the originals occupy, and never less than 1. For example, declared 2 with
                // rooms on 3 levels gives 3.
                int onLevels = levels.TryGetValue(key, out on) ? on.Count : 1;
                level[key] = Math.Max(1, Math.Max(declaredLevels, onLevels));
            }

            List<List<int>> groups = ServiceRules.CopiesToRename(spots, placed, level);
            if (groups.Count == 0)
                return;

            // ------------------------------------------------------------
            // All copies are renamed in one sub-transaction: a room in a
            // group, on a busy workset or with a read-only ID keeps its ID
            // and is counted as skipped.
            // ------------------------------------------------------------
            var worksets = doc.IsWorkshared ? doc.GetWorksetTable() : null;
            var result = new OperationResult();
            int renamed = 0;
            int apartments = 0;
            int skipped = 0;

            using (var sub = new SubTransaction(doc))
            {
                sub.Start();
                try
                {
                    foreach (var copies in groups)
                    {
                        // Each group gets one new key, so all rooms of one copied apartment stay
                        // together under the same ID.
                        string newKey = AssemblyService.NewKey();
                        bool any = false;
                        foreach (int index in copies)
                        {
                            var room = rooms[index];
                            Parameter parameter = room.LookupParameter(idParam);
                            // A room that cannot be written is skipped, not failed. Its group
                            // still counts as renamed if any other room in it took the new key.
                            if (parameter == null || parameter.IsReadOnly
                                || FixedInGroup(room, parameter) || !Editable(doc, room, worksets))
                            {
                                skipped++;
                                continue;
                            }
                            if (ParamService.Set(room, idParam, newKey, result))
                            {
                                renamed++;
                                any = true;
                                // This write does not fire the auto-calc updater, so its key index
                                // takes the new ID here.
                                if (Of(doc).Keys != null)
                                    Of(doc).Keys[room.Id] = newKey;
                            }
                        }
                        // Apartments counts only the groups in which at least one room was
                        // actually written.
                        if (any)
                            apartments++;
                    }
                    sub.Commit();
                }
                catch
                {
                    if (sub.HasStarted() && !sub.HasEnded())
                        sub.RollBack();
                    throw;
                }
            }

            if (renamed > 0 || skipped > 0)
                Log("Квартирография: новый ID дан скопированным квартирам: " + apartments
                    + ", помещений " + renamed
                    + (skipped > 0 ? ", не записано у " + skipped : string.Empty));
        }

        private static void Declare(Dictionary<string, int> declared, string key, int count)
        {
            int existing;
            if (!declared.TryGetValue(key, out existing) || count > existing)
                declared[key] = count;
        }

        /// <summary>
        /// Captures a room's level, elevation and plan extents, so copies can
        /// be told from the original.
        /// </summary>
        private static PlanSpot Spot(Document doc, Autodesk.Revit.DB.Architecture.Room room,
            int index, string key)
        {
            var spot = new PlanSpot
            {
                Index = index,
                Key = key,
                Level = AlraDex.Core.Elements.ElementIds.Text(room.LevelId),
                Elevation = ApartmentScope.LevelElevation(doc, room)
            };

            BoundingBoxXYZ box = null;
            try { box = room.get_BoundingBox(null); }
            catch { /* no box for a room that is not placed */ }
            if (box != null && box.Min != null && box.Max != null)
            {
                spot.HasBox = true;
                spot.MinX = Math.Min(box.Min.X, box.Max.X);
                spot.MinY = Math.Min(box.Min.Y, box.Max.Y);
                // Min and Max are taken per axis, so the extents are ordered even if the box
                // corners come back swapped.
                spot.MaxX = Math.Max(box.Min.X, box.Max.X);
                spot.MaxY = Math.Max(box.Min.Y, box.Max.Y);
            }
            return spot;
        }

        private static void Recalculate(Document doc,
            ICollection<ElementId> modified, ICollection<ElementId> added,
            ICollection<ElementId> deleted, ServiceContext context)
        {
            var stopwatch = Stopwatch.StartNew();

            ApartmentsSettings settings = context.Settings;
            string idParam = settings.ParamName("id");
            if (string.IsNullOrWhiteSpace(idParam))
                return;

            // ------------------------------------------------------------
            // Decide what the change touches. A room is affected according to
            // what it holds and what it held BEFORE this pass (the key index),
            // never its current value alone: a key that just vanished must
            // still cause its stale copies to be recalculated. A deleted
            // element is not in the document any more, so it has no capturable
            // current key — only the index can tell which key lost an
            // apartment. Deleted structural groups need no special case at
            // all, because each deleted room is in `deleted`.
            // ------------------------------------------------------------
            DocState state = Of(doc);
            var roomsById = new Dictionary<ElementId, Autodesk.Revit.DB.Architecture.Room>();
            var current = new List<KeyValuePair<ElementId, string>>();
            foreach (ElementId id in (modified ?? new List<ElementId>()).Concat(added ?? new List<ElementId>()))
            {
                var room = doc.GetElement(id) as Autodesk.Revit.DB.Architecture.Room;
                if (room == null || roomsById.ContainsKey(id))
                    continue;
                roomsById[id] = room;
                current.Add(new KeyValuePair<ElementId, string>(id, KeyOf(room, idParam)));
            }

            // Affected is computed against the index as it stood before this pass. The index is
            // rebuilt only after this call, so a key that a change removed is still visible here.
            HashSet<string> affected = ServiceRules.Affected(
                state.Keys ?? new Dictionary<ElementId, string>(), current, deleted ?? new List<ElementId>());

            // The key index is built once per document and rebuilt only when
            // it is marked dirty: a model edit fires this for every change,
            // and a full rescan on each one would make a large model unusable.
            if (state.Keys == null || state.KeysDirty)
            {
                state.Keys = BuildKeys(doc, idParam);
                state.KeysDirty = false;
            }

            // The index is rebuilt before this early return. Without that, a dirty index would
            // stay dirty through passes that touch no keys.
            if (affected.Count == 0)
                return; // no room is, or was, keyed by a changed value

            // ------------------------------------------------------------
            // Seed from the changed rooms themselves: ApartmentIndex.Expand
            // pulls in every storey a multi-storey apartment spans. But a
            // deleted room cannot seed anything — it is gone from the model,
            // and the updater data no longer offers it — so every key whose
            // copies were deleted also has an index member that appears in
            // neither `added` nor `modified`. Such a copy is found through the
            // index and added to the seeds; Expand then gathers the rest. The
            // index is the one surviving record that the room existed.
            // ------------------------------------------------------------
            var seeds = new List<Autodesk.Revit.DB.Architecture.Room>();
            var seeded = new HashSet<string>(StringComparer.CurrentCulture);
            // Gives one seed per affected key, the first current room that carries it. The order
            // of `current` follows modified and then added.
            foreach (var pair in current)
            {
                if (pair.Value.Length == 0 || !affected.Contains(pair.Value))
                    continue;
                if (seeded.Add(pair.Value))
                    seeds.Add(roomsById[pair.Key]);
            }
            // The keys still unseeded are the ones with no live changed room, for instance a key
            // whose only changed rooms were deleted or renamed away.
            if (seeded.Count < affected.Count)
            {
                var missing = affected.Where(k => !seeded.Contains(k)).ToList();
                Dictionary<string, List<ElementId>> members = ServiceRules.Members(state.Keys, missing);
                foreach (KeyValuePair<string, List<ElementId>> member in members)
                {
                    foreach (ElementId id in member.Value)
                    {
                        var room = doc.GetElement(id) as Autodesk.Revit.DB.Architecture.Room;
                        // An index member is used as a seed only if it still exists and still
                        // carries the key. A room renamed since the index was built would
                        // otherwise seed the wrong apartment.
                        if (room == null || KeyOf(room, idParam) != member.Key)
                            continue;
                        seeds.Add(room);
                        break; // one seed per key is enough; Expand takes the rest
                    }
                }
            }
            if (seeds.Count == 0)
                return;

            // Every room filed under an affected key, including sibling copies
            // of a value the user merely edited, plus other storeys of a
            // multi-storey apartment (ApartmentIndex.Expand).
            var members2 = new Dictionary<string, List<Autodesk.Revit.DB.Architecture.Room>>(StringComparer.CurrentCulture);
            // Expand may return rooms under keys outside `affected`, such as other storeys
            // renumbered or neighbouring apartments. The key filter below drops those.
            foreach (var room in ApartmentIndex.Expand(doc, seeds, settings))
            {
                string key = KeyOf(room, idParam);
                if (key.Length == 0 || !affected.Contains(key))
                    continue;
                List<Autodesk.Revit.DB.Architecture.Room> list;
                if (!members2.TryGetValue(key, out list))
                    members2[key] = list = new List<Autodesk.Revit.DB.Architecture.Room>();
                list.Add(room);
            }

            string lockParam = settings.ParamName("locked");
            WorksetTable worksets = doc.IsWorkshared ? doc.GetWorksetTable() : null;
            var addedSet = new HashSet<ElementId>(added ?? new List<ElementId>());
            var eligible = new List<Autodesk.Revit.DB.Architecture.Room>();
            int blocked = 0, inaccessible = 0, grouped = 0, partial = 0;

            foreach (var pair in members2)
            {
                List<Autodesk.Revit.DB.Architecture.Room> apartmentRooms = pair.Value
                    .Where(r => ApartmentScope.IsApartment(r, settings)).ToList();
                if (apartmentRooms.Count == 0)
                    continue;

                // A copy still answers to its source's key for an instant —
                // it gets its own ID only from the copy updater — so a group
                // that is partly new copies and partly the original would be
                // calculated with a value that means nothing. Only such a
                // mixed group is left alone; a group edited whole is
                // recalculated whole.
                if (addedSet.Count > 0
                    && apartmentRooms.Any(r => addedSet.Contains(r.Id))
                    && apartmentRooms.Any(r => !addedSet.Contains(r.Id)))
                {
                    partial++;
                    continue;
                }

                // A locked apartment keeps what its people wrote by hand.
                if (!settings.CalcLocked && apartmentRooms.Any(r => ParamService.IsYes(r, lockParam)))
                {
                    blocked++;
                    continue;
                }

                // An apartment with a room that may not be written now, or
                // whose outputs a group shares, is left alone whole.
                if (apartmentRooms.Any(r => !Editable(doc, r, worksets)))
                {
                    inaccessible++;
                }
                else if (apartmentRooms.Any(r =>
                    !GroupSafe(r, context.Outputs, settings.UseSystemNumber)))
                {
                    grouped++;
                }
                else
                {
                    eligible.AddRange(apartmentRooms);
                }
            }

            // The same ID on apartments at different positions is not one
            // apartment. Such apartments are passed over and counted with the
            // locked and the busy, so the user who copied a floor sees the
            // same "left untouched" report rather than a wrong write.
            int ambiguous = 0;
            if (eligible.Count > 0)
            {
                // Conflicts are counted per conflicting key, not per room. Ambiguous therefore
                // counts apartments, while result.Rooms counts rooms.
                var conflicted = ApartmentIndex.FindConflicts(doc, eligible, settings);
                if (conflicted != null && conflicted.Count > 0)
                {
                    ambiguous = conflicted.Count;
                    eligible = eligible
                        .Where(r => !conflicted.Contains(KeyOf(r, idParam))).ToList();
                }
            }

            // ------------------------------------------------------------
            // Compute the affected apartments only. eligible is empty exactly
            // when nothing in the change concerns a calculation, and the
            // engine would then write nothing — so the read runs only when
            // something will be written. The writes run in one
            // sub-transaction, so a single pass is a single undoable step.
            // ------------------------------------------------------------
            var result = new OperationResult();
            // CalcService.Build is skipped for an empty list because it reads the model. Entries
            // can still come back empty, and then no sub-transaction is opened.
            List<ApartmentEntry> entries = eligible.Count > 0
                ? CalcService.Build(doc, eligible, settings, context.Source)
                : new List<ApartmentEntry>();
            if (entries.Count > 0)
            {
                using (var sub = new SubTransaction(doc))
                {
                    sub.Start();
                    // If Apply throws, the sub-transaction is rolled back so no partial writes
                    // survive. The exception is rethrown so that Execute reports it through
                    // Failed.
                    try
                    {
                        CalcService.Apply(doc, entries, settings, result);
                        sub.Commit();
                    }
                    catch
                    {
                        if (sub.HasStarted() && !sub.HasEnded())
                            sub.RollBack();
                        throw;
                    }
                }
            }

            stopwatch.Stop();

            // Say what was written and what was left, and put it in the log if
            // it was slow, very large or failed, so a project that calculates
            // slowly explains itself afterwards.
            int excluded = blocked + inaccessible + grouped + ambiguous + partial;
            string summary = "Квартирография, пересчёт квартир: " + entries.Count
                + " за " + stopwatch.ElapsedMilliseconds + " мс, записано помещений "
                + result.Rooms
                + (inaccessible > 0 ? ", пропущено занятых или устаревших " + inaccessible : string.Empty)
                + (grouped > 0 ? ", пропущено в группах " + grouped : string.Empty)
                + (ambiguous > 0 ? ", пропущено с одинаковым ID " + ambiguous : string.Empty)
                + (partial > 0 ? ", пропущено копий без нового ID " + partial : string.Empty)
                + (blocked > 0 ? ", заблокировано " + blocked : string.Empty)
                + (result.Failures.Count > 0 ? ", отказов " + result.Failures.Count + ": " + result.Failures[0] : string.Empty);

            // A pass that is slow, large or has failures is always logged. A pass that only
            // skipped apartments is throttled to one line a minute through Quiet, and a clean pass
            // logs nothing.
            if (stopwatch.ElapsedMilliseconds >= SlowMs
                || entries.Count >= ManyApartments || result.Failures.Count > 0)
                Log(summary);
            else if (excluded > 0)
                Quiet(summary);
        }

        /// <summary>
        /// Every keyed room in the document by its apartment ID, so an edit
        /// that removed a value can still reach the apartment that value is
        /// gone from. One text read per room.
        /// </summary>
        private static Dictionary<ElementId, string> BuildKeys(Document doc, string idParam)
        {
            var keys = new Dictionary<ElementId, string>();
            foreach (var room in RoomGeometry.AllRooms(doc))
            {
                string key = KeyOf(room, idParam);
                if (key.Length > 0)
                    keys[room.Id] = key;
            }
            return keys;
        }

        private static bool GroupSafe(Autodesk.Revit.DB.Architecture.Room room,
            IList<string> outputs, bool systemNumber)
        {
            ElementId groupId = room.GroupId;
            if (groupId == null || groupId == ElementId.InvalidElementId)
                return true;

            foreach (string output in outputs)
            {
                if (FixedInGroup(room, room.LookupParameter(output)))
                    return false;
            }
            if (systemNumber)
            {
                Parameter number = room.get_Parameter(BuiltInParameter.ROOM_NUMBER);
                if (FixedInGroup(room, number))
                    return false;
            }
            return true;
        }

        internal sealed class AutoCalcUpdater : IUpdater
        {
            private readonly UpdaterId _id;

            public AutoCalcUpdater(AddInId addIn)
            {
                _id = new UpdaterId(addIn, AutoGuid);
            }

            public UpdaterId GetUpdaterId() { return _id; }
            public ChangePriority GetChangePriority() { return ChangePriority.RoomsSpacesZones; }
            public string GetUpdaterName() { return "AlraDex: пересчёт квартир"; }
            public string GetAdditionalInformation()
            {
                return "Квартирография AlraDex: площади и тип квартиры пересчитываются при правке её помещений.";
            }

            public void Execute(UpdaterData data)
            {
                try
                {
                    Document doc = data.GetDocument();
                    if (Paused(doc))
                        return;

                    ICollection<ElementId> modified = data.GetModifiedElementIds();
                    ICollection<ElementId> added = data.GetAddedElementIds();
                    ICollection<ElementId> deleted = data.GetDeletedElementIds();
                    // The settings are resolved only after the change is known to carry elements,
                    // so empty events never touch the disk.
                    if (Empty(modified) && Empty(added) && Empty(deleted))
                        return;

                    ServiceContext context = ContextFor(doc);
                    if (!context.Settings.AutoCalcEnabled)
                        return;

                    Recalculate(doc, modified, added, deleted, context);
                }
                catch (Exception ex)
                {
                    Failed("Пересчёт квартир", "квартиры не пересчитались сами",
                        "Пересчитайте их в разделе «Расчёт».", ex);
                }
            }

            private static bool Empty(ICollection<ElementId> ids)
            {
                return ids == null || ids.Count == 0;
            }
        }

        /// <summary>
        /// Gives a newly copied apartment its own ID, as an updater of its own.
        /// </summary>
        internal sealed class NewIdUpdater : IUpdater
        {
            private readonly UpdaterId _id;

            public NewIdUpdater(AddInId addIn)
            {
                _id = new UpdaterId(addIn, NewIdGuid);
            }

            public UpdaterId GetUpdaterId() { return _id; }
            public ChangePriority GetChangePriority() { return ChangePriority.RoomsSpacesZones; }
            public string GetUpdaterName() { return "AlraDex: новый ID скопированным помещениям"; }
            public string GetAdditionalInformation()
            {
                return "Квартирография AlraDex: скопированная квартира получает свой ID и не сливается с оригиналом.";
            }

            public void Execute(UpdaterData data)
            {
                try
                {
                    Document doc = data.GetDocument();
                    if (Paused(doc))
                        return;

                    ICollection<ElementId> added = data.GetAddedElementIds();
                    // Only added elements can be copies, so modifications and deletions are
                    // ignored without loading any settings.
                    if (added == null || added.Count == 0)
                        return;

                    ServiceContext context = ContextFor(doc);
                    if (!context.Settings.NewIdForCopies)
                        return;

                    RenameCopies(doc, added, context);
                }
                catch (Exception ex)
                {
                    Failed("Новый ID скопированным помещениям",
                        "скопированные помещения не получили новый ID",
                        "Соберите квартиры в разделе «Сбор квартир»: копия получит свой ID.", ex);
                }
            }
        }
    }
}
