/*
 * Lets the apartments view model react to model changes reported by a watch. WatchScan wraps one
 * ModelChange and its Document and answers questions about rooms, levels, deletions and undo, with
 * a false, empty or zero answer when there is no change. EditorBackNotes compares an
 * EditorSnapshot taken before an edit with the current rows and adds the resulting notes to the
 * scan. After InitWatch subscribes OnSectionShown, showing section 3, 7 or 8 while its results are
 * stale queues a recount through RevitQueue.Poll. FromWatch marks such recounts as watch-driven
 * through a flag that WatchDriven reads.
 */
using Autodesk.Revit.DB;
using AlraDex.Apartments.Models;
using AlraDex.Apartments.Services;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.Core.Watch;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace AlraDex.Apartments.ViewModels
{
    public partial class ApartmentsViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance, IFollowsRevit
    {
        /// <summary>
        /// Holds the editor state taken before an edit so EditorBackNotes can compare it with the
        /// rows afterwards. The string sets use current-culture comparison, matching the identity
        /// comparisons in EditorBackNotes, and Shown holds the id numbers of rooms that were
        /// already listed.
        /// </summary>
        private sealed class EditorSnapshot
        {
            public string Selected, SelectedKey, SelectedName, Held;
            public HashSet<string> Present = new HashSet<string>(StringComparer.CurrentCulture),
                Shared = new HashSet<string>(StringComparer.CurrentCulture);
            public Dictionary<string, KeyValuePair<string, string>> Checked = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.CurrentCulture);
            public HashSet<string> CheckedKeys = new HashSet<string>(StringComparer.CurrentCulture);
            public List<KeyValuePair<ElementId, string>> Rooms = new List<KeyValuePair<ElementId, string>>();
            public HashSet<long> Shown = new HashSet<long>();
        }

        void EditorBackNotes(EditorSnapshot before, WatchScan scan)
        {
            // A row counts as created when its identity was not in the snapshot's Present set;
            // each one keeps its key, short name and checked state for the notes.
            var created = _allRows.Where(r => !before.Present.Contains(r.Identity))
                .Select(r => new ReturnNotes.EditorRow(r.Identity, r.Model.Key, r.ShortName, r.IsChecked)).ToList();
            var selected = _selectedApartment != null ? _selectedApartment.Identity : null;
            scan.Notes.AddRange(ReturnNotes.Apartments(before.Present, before.Shared, before.Held,
                created, selected, scan.OptionSwitched));
            // Room notes are built only when the same apartment is still selected and no option
            // switch happened, because before.Shown describes the rooms of the earlier selection.
            if (before.Selected == null || scan.OptionSwitched
                || _selectedApartment == null || !string.Equals(_selectedApartment.Identity, before.Selected, StringComparison.CurrentCulture))
                return;
            var added = new List<string>();
            var dropped = new List<string>();
            foreach (var row in SelectedRooms)
            {
                // Only selected rows with an id that were not shown before are counted. A room the
                // change added goes to added, and any other newly shown room goes to dropped.
                if (!row.IsSelected || row.Model.Id == null || before.Shown.Contains(row.Model.Id.Number())) continue;
                (scan.IsAdded(row.Model.Id) ? added : dropped).Add(row.Display.Trim());
            }
            var notes = ReturnNotes.Rooms(added, dropped, _selectedApartment.ShortName);
            scan.Notes.AddRange(notes);
            // The same room notes go both to the scan and to the apartment card.
            SetCardNote(notes);
        }

        /// <summary>
        /// Lists at most five names, then appends the count of the rest. For example, seven names
        /// give the first five followed by " и ещё 2".
        /// </summary>
        private static string NameList(IList<string> names)
        {
            return string.Join(", ", names.Take(5))
                + (names.Count > 5 ? " и ещё " + (names.Count - 5).ToString(CultureInfo.CurrentCulture) : string.Empty);
        }

        /// <summary>
        /// A whole-model change or any changed level always matters. Otherwise levels matter only
        /// when one of the known _levelIds was deleted.
        /// </summary>
        bool LevelsMatter(WatchScan scan)
        {
            if (!scan.Whole && scan.Levels.Count <= 0)
                return scan.DeletedAny(_levelIds.Select(ElementIds.From));
            return true;
        }

        void LevelsModelChanged(WatchScan scan)
        {
            // The result is stored on the scan so later steps of the same pass can see whether
            // levels were refreshed.
            scan.LevelsTouched = LevelsMatter(scan);
            if (scan.LevelsTouched) RefreshLevels();
        }

        /// <summary>
        /// Does nothing without an owner window, because RevitQueue.Poll needs it.
        /// </summary>
        void OnSectionShown(object sender, PropertyChangedEventArgs e)
        {
            if (OwnerWindow == null) return;
            switch (e.PropertyName)
            {
                case "Show3":
                    if (!Show3 || !_checked || !_checkStale) return;
                    // The conditions are checked again inside the callback because the section may
                    // be hidden, or the results brought up to date, before the poll runs.
                    RevitQueue.Poll(OwnerWindow, app =>
                    {
                        if (!Show3 || !_checked || !_checkStale) return;
                        var note = RunCheck(false, _checkArea);
                        if (note != null) Say(note);
                    }, "проверка после правки модели");
                    break;
                case "Show7":
                    if (!Show7 || !_numberingStale || NumberRows.Count <= 0) return;
                    RevitQueue.Poll(OwnerWindow, app =>
                    {
                        if (!Show7 || !_numberingStale || NumberRows.Count == 0) return;
                        // The numbering plan runs under FromWatch, and its note passes through
                        // _pathNotice.Tell as a one-element array.
                        var note = _pathNotice.Tell(new[] { FromWatch(() => PlanFromEntries(false)) });
                        if (note != null) Say(note);
                    }, "план нумерации после правки модели");
                    break;
                case "Show8":
                    if (!Show8 || !_classifyStale || !ClassifyShown) return;
                    RevitQueue.Poll(OwnerWindow, app =>
                    {
                        if (!Show8 || !_classifyStale || !ClassifyShown) return;
                        var note = FromWatch(() => ClassifyFromEntries(false));
                        if (note != null) Say(note);
                    }, "классификация после правки модели");
                    break;
            }
        }

        void InitWatch()
        {
            // Each call adds another subscription, so calling it twice would run every recount
            // twice.
            PropertyChanged += OnSectionShown;
        }

        // a recount from a watch poll runs as watch-driven
        string FromWatch(Func<string> recount)
        {
            // The finally block clears the flag even when the recount throws, so later recounts
            // are not wrongly treated as watch-driven.
            _deferredWatch = true;
            try { return recount(); } finally { _deferredWatch = false; }
        }
        /// <summary>
        /// True while a delivery guard is active or while a FromWatch recount is running.
        /// </summary>
        bool WatchDriven => DeliveryGuard.Active || _deferredWatch;
        static readonly string[] CalcTransactions = { "AlraDex: расчёт квартир", "AlraDex: назначение и расчёт квартиры" };
        static readonly string[] AreaTransactions = { "AlraDex: площади помещений" };
        static readonly List<string> NoHiddenHints = new List<string>();
        static readonly string[] MappingTransactions = { "AlraDex: связка параметров квартирографии" };
        static readonly HashSet<string> OwnRemarkProperties = new HashSet<string>(StringComparer.Ordinal)
        {
            "RemarkFilter", "RemarkCounts", "RemarksTotal", "HasShownRemarks", "RemarksEmptyText",
            "SelectedStage", "RunAllText", "IsRunningAll", "StatusText"
        };
        /// <summary>
        /// Seven characters that the code treats as not allowed in a source name.
        /// </summary>
        static readonly char[] BadSourceNameChars = "\\/*?:[]".ToCharArray();

        /// <summary>
        /// Five check groups, each merging one or more issue kinds under one label. Only the
        /// ID-conflict group is split by apartment ID.
        /// </summary>
        static readonly (string Label, IssueKind[] Kinds, bool SplitById)[] CheckGroups =
        {
            ("одинаковый ID квартиры", new[] { IssueKind.IdConflict }, true),
            ("неразмещённые помещения", new[] { IssueKind.Unplaced }, false),
            ("неокружённые и избыточные", new[] { IssueKind.NotEnclosed, IssueKind.Redundant }, false),
            ("назначение не задано или не читается", new[] { IssueKind.NoPurposeParameter, IssueKind.PurposeUnreadable, IssueKind.PurposeEmpty, IssueKind.PurposeUnknown }, false),
            ("имя пустое или нет в матрице", new[] { IssueKind.NoName, IssueKind.NotInMatrix }, false)
        };

        /// <summary>
        /// The four steps of a full run, in the order they are listed.
        /// </summary>
        internal static readonly string[] RunAllSteps =
        {
            "Сбор квартир",
            "Расчёт квартир",
            "Нумерация: план и запись номеров",
            "Классификация"
        };
        /// <summary>
        /// Reuses the RemarkRow already made for the same source in old, so a rebuild keeps the
        /// same row object. A new row is made only for an unseen source, and the row is then
        /// recorded in rows and appended to target.
        /// </summary>
        void AddRemarkRow(object source, RemarkStage stage, IDictionary<object, RemarkRow> old,
            IDictionary<object, RemarkRow> rows, ICollection<RemarkRow> target)
        {
            if (!old.TryGetValue(source, out var row)) row = new RemarkRow(this, stage, source);
            rows[source] = row;
            target.Add(row);
        }
        public class StartRoomRow : INotifyPropertyChanged
        {
            string _display;
            string _roomHint;

            public string GroupKey { get; set; }
            public string Display
            {
                get { return _display; }
                set
                {
                    // The ordinal comparison skips the notification when the value does not
                    // change.
                    if (string.Equals(_display, value, StringComparison.Ordinal)) return;
                    _display = value;
                    Changed();
                }
            }
            public string RoomHint
            {
                get { return _roomHint; }
                set
                {
                    if (string.Equals(_roomHint, value, StringComparison.Ordinal)) return;
                    _roomHint = value;
                    Changed();
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// CallerMemberName fills in the name of the calling property, so each setter reports
            /// its own name.
            /// </summary>
            void Changed([CallerMemberName] string name = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        private sealed class MappingSave
        {
            public List<ParamMapEntry> Edits;
            public Dictionary<string, string> Saved;
        }

        // one element of the model change that reached this call: what arrived,
        // whether a level came with it, and what the room collection gained or lost
        sealed class WatchScan
        {
            public HashSet<long> RoomNumbers { get; } = new HashSet<long>();
            public List<string> Notes { get; } = new List<string>();

            /// <summary>
            /// A null change or a whole-model change leaves Rooms and Levels empty. A whole change
            /// still makes Whole true, so RoomChanged and RoomsTouched treat every room as changed.
            /// </summary>
            public WatchScan(ModelChange change, Document document)
            {
                Change = change;
                Document = document;
                Whole = change != null && change.Whole;
                Rooms = change == null || Whole ? new List<ElementId>() : change.ChangedOf(new[] { BuiltInCategory.OST_Rooms });
                Levels = change == null || Whole ? new List<ElementId>() : change.ChangedOf(new[] { BuiltInCategory.OST_Levels });
                // Room ids are also kept as numbers so that RoomChanged can look them up in a hash
                // set.
                foreach (var id in Rooms) RoomNumbers.Add(id.Number());
            }

            public ModelChange Change { get; }
            public Document Document { get; }
            public bool Whole { get; }
            public List<ElementId> Rooms { get; }
            public List<ElementId> Levels { get; }
            public bool LevelsTouched { get; set; }
            public bool RoomsDeleted { get; set; }
            public List<long> BookDeleted { get; set; }
            public bool ParametersChanged { get; set; }
            public bool OptionSwitched { get; set; }
            // view-model: which apartments the edit reached; null - a full pass
            public HashSet<string> Apartments { get; set; }
            /// <summary>
            /// A null set means a full pass and counts as reaching every apartment, while an empty
            /// set means none were reached.
            /// </summary>
            public bool AnyApartment => Apartments == null || Apartments.Count > 0;
            /// <summary>
            /// A null id is never changed; any other id counts as changed under a whole-model
            /// change.
            /// </summary>
            public bool RoomChanged(ElementId id) { return id != null && (Whole || RoomNumbers.Contains(id.Number())); }
            public bool RoomsTouched { get { return Whole || Rooms.Count > 0 || RoomsDeleted; } }

            /// <summary>
            /// These members pass through to the change and answer false or an empty list when
            /// there is none.
            /// </summary>
            public bool IsDeleted(ElementId id) { return Change != null && Change.IsDeleted(id); }
            public bool DeletedAny(IEnumerable<ElementId> ids) { return Change != null && Change.DeletedAny(ids); }
            public bool HasDeleted { get { return Change != null && Change.HasDeleted; } }
            public IReadOnlyList<ElementId> Deleted { get { return Change != null ? Change.Deleted : NoIds; } }
            static readonly IReadOnlyList<ElementId> NoIds = new List<ElementId>();
            public bool Affects(ElementId id) { return Change != null && Change.Affects(id); }
            public bool IsModified(ElementId id) { return Change != null && Change.IsModified(id); }
            public bool IsAdded(ElementId id) { return Change != null && Change.IsAdded(id); }
            public bool Links { get { return Change != null && Change.Links; } }
            public bool Touches(params BuiltInCategory[] categories) { return Change != null && Change.Touches(categories); }
            public bool Touches(params Type[] classes) { return Change != null && Change.Touches(classes); }
            /// <summary>
            /// True when events arrived without any added, modified or deleted element. A
            /// whole-model change or a null change never counts as having no elements.
            /// </summary>
            public bool NoElements
            {
                get
                {
                    return Change != null && !Whole && Change.Events > 0
                        && Change.Added.Count == 0 && Change.Modified.Count == 0 && Change.Deleted.Count == 0;
                }
            }
            public int UndoDepth(ICollection<string> names, out bool exact)
            {
                // exact is set before the call so it is true when there is no change and the depth
                // is zero.
                exact = true;
                return Change != null ? Change.UndoDepth(names, out exact) : 0;
            }
            public bool OnlyUndoOf(ICollection<string> names)
            {
                return Change != null && Change.OnlyUndoOf(names);
            }

            // an added or modified element that still exists
            public bool Restored(ElementId id)
            {
                if (id == null || Change == null || (!Change.IsAdded(id) && !Change.IsModified(id))) return false;
                return Alive(id);
            }

            public bool Alive(ElementId id)
            {
                if (id == null) return false;
                // Any exception while reading the element counts as not alive, as does an element
                // that is missing or no longer valid.
                try
                {
                    var el = Document != null ? Document.GetElement(id) : null;
                    return el != null && el.IsValidObject;
                }
                catch { return false; }
            }
        }
    }
}
