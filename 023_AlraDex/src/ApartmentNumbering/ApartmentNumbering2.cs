/*
 * Keeps per-document state for automatic apartment recalculation in Revit and two updaters that
 * react to room changes. Each document has a cache of room key-parameter values, an exchange
 * nesting counter that suspends the updaters, and a calculation context. The context is built from
 * settings and source sets that are shared by all documents and reread from disk only when their
 * file timestamps change. Each reload increments a version number that invalidates every cached
 * context. Each updater runs the same sequence: IsSuspended, GetContext, a settings flag check,
 * then AssignNewIds or Recalculate. BeginExchange and EndExchange must be paired, and the
 * outermost EndExchange forces the key cache to be rebuilt.
 */
namespace ApartmentNumbering {
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Apartments.Core;
using App.Localization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;
using RoomGrouping;

#pragma warning disable CA1416

/// <summary>
/// Пересчёт квартир после правок в модели: фоновый Updater + отказоустойчивый прогон в транзакции документа.
/// </summary>
static partial class ApartmentNumbering2
{
    private const long SlowMs = 250L;
    private const string NewIdName = "Новый ID скопированным помещениям";
    private const string AutoCalcName = "Пересчёт квартир";

    // Документ → состояние автопересчёта
    private sealed class DocState
    {
        // element id комнат → значение ключевого параметра
        public Dictionary<ElementId, string> Keys;
        /// <summary>
        /// Name of the parameter the Keys map was read from; if the configured name changes,
        /// KeysCurrent fails and every room is reread.
        /// </summary>
        public string KeysParam;
        /// <summary>
        /// Set by EndExchange so the next RecalculateRooms rebuilds the map instead of applying
        /// deltas to it.
        /// </summary>
        public bool KeysDirty;
        /// <summary>
        /// Cleared by MarkSettingsStale, ResetContext and EndExchange, and rebuilt on demand by
        /// GetContext.
        /// </summary>
        public CalcContext Context;
        /// <summary>
        /// Nesting depth of BeginExchange/EndExchange; while it is above zero, IsSuspended makes
        /// both updaters do nothing.
        /// </summary>
        public int Exchange;
        /// <summary>
        /// Starts at -1, so a new state never matches the settings version, which is at least 1
        /// after the first reload.
        /// </summary>
        public int ContextVersion = -1;
        /// <summary>
        /// Compared with ApartmentStorage.Version, so a mapping change also rebuilds the context.
        /// </summary>
        public int MappingVersion = -1;
    }

    private sealed class CalcContext
    {
        public ApartmentsSettings Settings;
        public SourceSet Source;
        /// <summary>
        /// Every registry parameter not listed in Inputs, resolved to its configured name, with
        /// blanks and duplicates removed.
        /// </summary>
        public List<string> Outputs;
    }

    // документ → состояние
    private static readonly Dictionary<Document, DocState> Docs = new Dictionary<Document, DocState>();

    /// <summary>
    /// Gets the state or creates it. Dead documents are pruned only on creation, so that cost is
    /// paid once per newly seen document.
    /// </summary>
    private static DocState DS(Document d)
    {
        DocState s;
        if (!Docs.TryGetValue(d, out s)) {
            PruneDocs();
            s = new DocState();
            Docs[d] = s;
        }

        return s;
    }

    /// <summary>
    /// Looks up without creating, and returns null for a null or unknown document. Used where
    /// creating state would be an unwanted side effect.
    /// </summary>
    private static DocState PS(Document d)
    {
        DocState s;
        return d != null && Docs.TryGetValue(d, out s) ? s : null;
    }

    /// <summary>
    /// Removes entries whose Document is no longer valid; if reading IsValidObject throws, the
    /// entry counts as dead. Dead keys are collected first because removing entries while
    /// enumerating Keys would throw.
    /// </summary>
    private static void PruneDocs()
    {
        List<Document> dead = null;
        foreach (var d in Docs.Keys) {
            bool valid;
            try { valid = d.IsValidObject; } catch { valid = false; }
            if (!valid)
                (dead ?? (dead = new List<Document>())).Add(d);
        }

        if (dead != null)
            foreach (var d in dead)
                Docs.Remove(d);
    }

    // кэш настроек/источников: без stat'а файлов на каждое событие Updater'а
    private static bool _settingsStale = true;
    private static ApartmentsSettings _base;
    private static List<SourceSet> _sets;
    private static DateTime _settingsStamp, _sourcesStamp;
    private static DateTime _nextStampCheck;
    private static readonly TimeSpan StampEvery = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Incremented on every reload from disk; contexts built under an older value are rebuilt.
    /// </summary>
    private static int _settingsVersion;

    /// <summary>
    /// Parameter keys treated as calculation inputs; every other key in ParamRegistry becomes an
    /// output in GetContext.
    /// </summary>
    private static readonly HashSet<string> Inputs = new HashSet<string>(new[] {
        StringTable.GetString201(), StringTable.GetString279(), StringTable.InputKey3(), StringTable.TextAt624(),
        StringTable.InputKey5(), StringTable.InputKey6(), StringTable.InputKey7(), StringTable.TextAt605() }, StringComparer.Ordinal);

    /// <summary>
    /// Forces the next RefreshSettingsCache to reload, bypassing the timestamp throttle, and drops
    /// every document's context.
    /// </summary>
    internal static void MarkSettingsStale()
    {
        _settingsStale = true;
        foreach (var s in Docs.Values)
            s.Context = null;
    }

    internal static void ResetContext(Document doc)
    {
        var state = PS(doc);
        if (state != null)
            state.Context = null;
    }

    private static bool IsRunning()
    {
        return UsageTracker.Running;
    }

    /// <summary>
    /// Only maintains the key cache. With no existing state and no tracked run, it returns without
    /// creating state. Disabling auto-calculation or leaving the key name blank sets Keys to null,
    /// so that re-enabling it triggers a full reread.
    /// </summary>
    internal static void RecalculateRooms(Document doc, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted)
    {
        if (doc == null || doc.IsFamilyDocument)
            return;

        var state = PS(doc);
        if (state == null && !IsRunning())
            return;

        var context = GetContext(doc);
        state = DS(doc);
        var keyParam = context.Settings.ParamName(StringTable.GetString201());
        if (!context.Settings.AutoCalcEnabled || string.IsNullOrWhiteSpace(keyParam)) {
            state.Keys = null;
            return;
        }

        if (!KeysCurrent(state, keyParam))
            RebuildKeys(doc, state, keyParam);
        else {
            // Delta path: added and modified rooms are re-read (values may be empty), other
            // element types are skipped, and a null deleted list is replaced by an empty one.
            var changed = new List<KeyValuePair<ElementId, string>>();
            foreach (var id in ConcatIds(added, modified)) {
                var r = doc.GetElement(id) as Room;
                if (r != null)
                    changed.Add(new KeyValuePair<ElementId, string>(id, ReadText(r, keyParam)));
            }

            KeyMap.Apply(state.Keys, changed, deleted ?? new List<ElementId>(), true);
        }
    }

    /// <summary>Добавленные, затем изменённые id.</summary>
    private static IEnumerable<ElementId> ConcatIds(ICollection<ElementId> added, ICollection<ElementId> modified)
    {
        if (added != null)
            foreach (var id in added)
                yield return id;

        if (modified != null)
            foreach (var id in modified)
                yield return id;
    }

    private static bool KeysCurrent(DocState state, string keyParam)
    {
        return state.Keys != null && !state.KeysDirty && string.Equals(state.KeysParam, keyParam, StringComparison.Ordinal);
    }

    private static void RebuildKeys(Document doc, DocState state, string keyParam)
    {
        state.Keys = ReadKeys(doc, keyParam);
        state.KeysParam = keyParam;
        state.KeysDirty = false;
    }

    /// <summary>
    /// Drops the document's cache entirely; the next access starts from a fresh DocState.
    /// </summary>
    internal static void Forget(Document doc)
    {
        if (doc == null)
            return;

        Docs.Remove(doc);
    }

    internal static void BeginExchange(Document doc)
    {
        if (doc == null)
            return;

        DS(doc).Exchange++;
    }

    /// <summary>
    /// The count is clamped at zero, so an unmatched call cannot go negative. Keys and context are
    /// invalidated on every call, but only the outermost call triggers RecalculateRooms with no
    /// ids. That call then rereads all keys. Example: Begin, Begin, End (count 1, no
    /// recalculation), End (count 0, rebuild).
    /// </summary>
    internal static void EndExchange(Document doc)
    {
        if (doc == null)
            return;

        var state = DS(doc);
        if (state.Exchange > 0)
            state.Exchange--;

        state.KeysDirty = true;
        state.Context = null;
        if (state.Exchange == 0)
            RecalculateRooms(doc, null, null, null);
    }

    /// <summary>
    /// Stamps and the version are not reset; a null _base is enough to make the next refresh reload
    /// from disk.
    /// </summary>
    internal static void ClearAll()
    {
        Docs.Clear();
        _settingsStale = true;
        _base = null;
        _sets = null;
    }

    /// <summary>
    /// Uses PS rather than DS, so checking whether a document is suspended never creates state for
    /// it.
    /// </summary>
    private static bool IsSuspended(Document doc)
    {
        if (UsageTracker.WindowEditing)
            return true;

        if (doc == null || doc.IsFamilyDocument || doc.IsReadOnly)
            return true;

        var state = PS(doc);
        return state != null && state.Exchange > 0;
    }

    // Эффективный контекст: общие настройки модели + выбранный набор источников.
    private static CalcContext GetContext(Document doc)
    {
        RefreshSettingsCache();
        var state = DS(doc);
        // Returns the cached context only when both the settings version and the storage version
        // still match.
        if (state.Context != null && state.ContextVersion == _settingsVersion && state.MappingVersion == ApartmentStorage.Version)
            return state.Context;

        // The model-specific mapping is applied to an object rebuilt from the base settings' XML,
        // not to the shared _base itself.
        var settings = ApartmentsSettings.FromXml(_base.ToXml());
        ParameterMapper.ApplySettingsToModel(doc, settings);
        // Automatic runs always ignore typical floors, whatever the saved setting says.
        settings.UseTypicalFloors = false;
        // Matches ActiveSource by name, ignoring case. If there is no match it uses the first
        // loaded set, and if none are loaded it uses SourceSet.Default().
        var src = _sets.FirstOrDefault(delegate(SourceSet s) {
            return string.Equals(s.Name, settings.ActiveSource, StringComparison.CurrentCultureIgnoreCase);
        }) ?? _sets.FirstOrDefault() ?? SourceSet.Default();

        var outs = (from g in ParamRegistry.All where !Inputs.Contains(g.Key) select settings.ParamName(g.Key)).Where(delegate(string n) {
            return !string.IsNullOrWhiteSpace(n);
        }).Distinct(StringComparer.Ordinal).ToList();
        state.Context = new CalcContext { Settings = settings, Source = src, Outputs = outs };
        state.ContextVersion = _settingsVersion;
        state.MappingVersion = ApartmentStorage.Version;
        return state.Context;
    }

    /// <summary>Настройки и источники перечитываются только при смене дат файлов.
    /// Даты проверяются не чаще раза в <see cref="StampEvery" />: Updater может отработать сотни раз подряд.</summary>
    private static void RefreshSettingsCache()
    {
        // At most one timestamp check every StampEvery. Example: five updater calls within two
        // seconds cause a single pair of file stats.
        var utcNow = DateTime.UtcNow;
        if (!_settingsStale && _base != null && utcNow < _nextStampCheck)
            return;

        _nextStampCheck = utcNow + StampEvery;
        var settingsStamp = Stamp(ApartmentsSettings.FilePath);
        var sourcesStamp = Stamp(SourceSetLoader.FilePath);
        if (!_settingsStale && _base != null && _sets != null && settingsStamp == _settingsStamp && sourcesStamp == _sourcesStamp)
            return;

        _base = ApartmentsSettings.Load();
        _sets = SourceSetLoader.LoadSourceSets() ?? new List<SourceSet>();
        _settingsStamp = settingsStamp;
        _sourcesStamp = sourcesStamp;
        _settingsVersion++;
        // If either file changed while it was being loaded, the cache stays stale, so the next
        // call reloads again instead of keeping a possibly mixed state.
        _settingsStale = Stamp(ApartmentsSettings.FilePath) != settingsStamp || Stamp(SourceSetLoader.FilePath) != sourcesStamp;
    }

    /// <summary>
    /// A missing or unreadable file gives MinValue, so a file that appears or disappears counts as
    /// a change.
    /// </summary>
    private static DateTime Stamp(string path)
    {
        try { return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue; }
        catch { return DateTime.MinValue; }
    }

    private static bool HasValue(Element e, Parameter p)
    {
        return ParameterLocks.HasValue(e, p);
    }

    /// <summary>
    /// A missing value becomes an empty string, and surrounding whitespace is trimmed.
    /// </summary>
    private static string ReadText(Element e, string name)
    {
        return (ParameterMapper.GetParameterText(e, name) ?? string.Empty).Trim();
    }

    /// <summary>Бесшумная запись в журнал в фоновом потоке: на сетевом диске запись может зависнуть,
    /// и UI-поток её не ждёт.</summary>
    internal static void Log(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        // Failures to queue the write are swallowed, so logging never interrupts the caller.
        try {
            ThreadPool.QueueUserWorkItem(delegate { IdRank.Write(text); });
        } catch {
        }
    }

    /// <summary>Тихий лог: не чаще раза в минуту.</summary>
    private static void QuietLog(string text)
    {
        // Messages arriving within a minute of the last one are dropped, not queued.
        var now = DateTime.UtcNow;
        if (now < _nextQuietLog)
            return;
        _nextQuietLog = now + TimeSpan.FromMinutes(1);
        Log(text);
    }

    private static string _lastFailure;
    private static DateTime _lastFailureAt;
    private static DateTime _nextQuietLog;

    /// <summary>
    /// Keeps records whose key is in existing and groups them by key plus level. Only groups of at
    /// least four rooms survive, and their rooms are taken from rooms by Index. Example: four "A"
    /// rooms on one level qualify, three do not. Returns null rather than an empty list when
    /// nothing qualifies.
    /// </summary>
    private static List<KeyValuePair<int, int>> FindLinkedPairs(Document doc, List<Room> rooms, List<RoomRecord> records, ICollection<string> existing)
    {
        var candidates = records.Where(delegate(RoomRecord c) {
            return existing.Contains(c.Key);
        }).GroupBy(delegate(RoomRecord c) {
            return c.Key + StringTable.KeyLevelSeparator() + (c.Level ?? string.Empty);
        }, StringComparer.CurrentCulture).Where(delegate(IGrouping<string, RoomRecord> g) {
            return g.Count() >= 4;
        }).SelectMany(delegate(IGrouping<string, RoomRecord> g) {
            return g;
        }).Select(delegate(RoomRecord c) {
            return rooms[c.Index];
        }).ToList();

        if (candidates.Count == 0)
            return null;

        var pairs = ApartmentGrouper.GetLinkPairs(doc, candidates, GetContext(doc).Settings);
        return ApartmentGrouper.MapLinkIndexPairs(rooms, pairs);
    }

    /// <summary>
    /// Inserts the value or raises the existing one; it never lowers a stored value.
    /// </summary>
    private static void SetMax(Dictionary<string, int> map, string key, int value)
    {
        int current;
        if (!map.TryGetValue(key, out current) || value > current)
            map[key] = value;
    }

    private static void ReportAutoCalcFailure(string text)
    {
        // The timestamp uses local time formatted with the current culture.
        UsageTracker.Notify(StringTable.AutoCalcTitle(), StringTable.FailurePrefix() + DateTime.Now.ToString(StringTable.TimestampFormat(), CultureInfo.CurrentCulture) + StringTable.GetString104() + text + StringTable.FailureSuffix());
    }

    /// <summary>
    /// Rooms whose key value is empty after trimming are left out of the map.
    /// </summary>
    private static Dictionary<ElementId, string> ReadKeys(Document doc, string keyParam)
    {
        var keys = new Dictionary<ElementId, string>();
        foreach (Room room in RoomGeometry.GetRoomsInDocument(doc)) {
            var value = ReadText(room, keyParam);
            if (value.Length > 0)
                keys[room.Id] = value;
        }

        return keys;
    }

    /// <summary>
    /// A room outside any group is always free. A grouped room is free only if none of its output
    /// parameters holds a value and, when system numbering is used, its Number is empty too.
    /// </summary>
    private static bool IsOutputFree(Room r, IList<string> outputs, bool useSystemNumber) {
        var gid = r.GroupId;
        if (gid == null || gid == ElementId.InvalidElementId)
            return true;

        foreach (var name in outputs) {
            if (HasValue(r, r.LookupParameter(name)))
                return false;
        }

        return !useSystemNumber || !HasValue(r, r.get_Parameter(BuiltInParameter.ROOM_NUMBER));
    }

    /// <summary>
    /// Gives copied rooms new ids; it acts only on added elements, and only when NewIdForCopies is
    /// enabled.
    /// </summary>
    internal sealed class NewIdUpdater : IUpdater
    {
        private readonly UpdaterId _id;

        public NewIdUpdater(AddInId addInId)
        {
            _id = new UpdaterId(addInId, Guid);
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
            return StringTable.GetString7();
        }

        public string GetAdditionalInformation()
        {
            return StringTable.GetString82();
        }

        public void Execute(UpdaterData data)
        {
            // Exceptions are reported through ReportFailure and not rethrown, so a failure never
            // aborts the user's transaction.
            try {
                var doc = data.GetDocument();
                if (IsSuspended(doc))
                    return;

                var added = data.GetAddedElementIds();
                if (added == null || added.Count == 0)
                    return;

                var context = GetContext(doc);
                if (!context.Settings.NewIdForCopies)
                    return;

                // The notification is sent only after AssignNewIds returns without throwing.
                AssignNewIds(doc, added, context);
                UsageTracker.Notify(StringTable.GetString9());
            } catch (Exception ex) {
                ReportFailure(StringTable.GetString9(), StringTable.GetString102(), StringTable.GetString11(), ex);
            }
        }

        private static readonly Guid Guid = new Guid(StringTable.GetString1210());
    }

    internal sealed class AutoCalcUpdater : IUpdater
    {
        private readonly UpdaterId _id;

        public AutoCalcUpdater(AddInId addInId)
        {
            _id = new UpdaterId(addInId, Guid);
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
            return StringTable.GetString13();
        }

        public string GetAdditionalInformation()
        {
            return StringTable.GetString1410();
        }

        /// <summary>
        /// Any mix of modified, added or deleted ids triggers a run; the call returns early only
        /// when all three are empty or null.
        /// </summary>
        public void Execute(UpdaterData data)
        {
            try {
                var doc = data.GetDocument();
                if (IsSuspended(doc))
                    return;

                var modified = data.GetModifiedElementIds();
                var added = data.GetAddedElementIds();
                var deleted = data.GetDeletedElementIds();
                if (IsEmpty(modified) && IsEmpty(added) && IsEmpty(deleted))
                    return;

                var context = GetContext(doc);
                if (!context.Settings.AutoCalcEnabled)
                    return;

                Recalculate(doc, modified, added, deleted, context);
            } catch (Exception ex) {
                ReportFailure(StringTable.AutoCalcTitle(), StringTable.GetString15(), StringTable.GetString162(), ex);
            }
        }

        private static bool IsEmpty(ICollection<ElementId> ids)
        {
            return ids == null || ids.Count == 0;
        }

        private static readonly Guid Guid = new Guid(StringTable.GetString17());
    }
}

/// <summary>
/// Per-room data used for grouping. Index is a position in the room list it is paired with, since
/// FindLinkedPairs reads rooms[c.Index]. Key plus Level form the grouping key.
/// </summary>
public sealed class RoomRecord
{
    public int Index { get; set; }

    public string Key { get; set; }

    public string Level { get; set; }

    public double Elevation { get; set; }

    public bool HasBox { get; set; }

    public double MinX { get; set; }

    public double MinY { get; set; }

    public double MaxX { get; set; }

    public double MaxY { get; set; }
}
}
