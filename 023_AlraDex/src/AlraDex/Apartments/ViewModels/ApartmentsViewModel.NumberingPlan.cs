/*
 * Exposes the apartment numbering settings to the UI, builds the numbering plan and keeps that
 * plan in step with model edits. The settings properties write straight into Settings and raise
 * notifications for every computed property that depends on them. PlanNumbers reloads the entries
 * under the _planning flag, and PlanFromEntries then asks NumberingService for plans, appends rows
 * for duplicate IDs and merges the result into NumberRows in place. A held traversal line
 * (_pathHeld, _path) and the picked start rooms (_startRoomIds) are tracked between scans.
 * NumberingMatter decides whether a model scan concerns numbering, and NumberingModelChanged then
 * updates the path and start rows and either replans or marks the plan stale.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI.Selection;
using AlraDex.Apartments.Models;
using AlraDex.Apartments.Services;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Globalization;

namespace AlraDex.Apartments.ViewModels
{
    public partial class ApartmentsViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance, IFollowsRevit
    {
        /// <summary>
        /// The settings properties in this part store the value directly in Settings without
        /// validation. The setters themselves only raise change notifications.
        /// </summary>
        public bool GroupBySection
        {
            get { return Settings.GroupBySection; }
            set { Settings.GroupBySection = value; Notify(nameof(GroupBySection)); }
        }

        public string SectionParameter
        {
            get { return Settings.SectionParameter; }
            set { Settings.SectionParameter = value; Notify(nameof(SectionParameter)); }
        }


        public bool ContinuousNumbering
        {
            get { return Settings.ContinuousNumbering; }
            set { Settings.ContinuousNumbering = value; Notify(nameof(ContinuousNumbering)); }
        }

        public string StartNumber
        {
            get { return Settings.StartNumber; }
            // SampleDigits is derived from StartNumber, so it is notified here too. If
            // NumberingService.Start gives 7 and Width gives 3, the sample reads "007".
            set { Settings.StartNumber = value; Notify(nameof(StartNumber)); Notify(nameof(SampleDigits)); }
        }

        // С каких цифр начнётся номер.
        public string SampleDigits => NumberingService.Start(StartNumber).ToString(CultureInfo.InvariantCulture)
            .PadLeft(NumberingService.Width(StartNumber), '0');

        public bool AddBuildingToNumber
        {
            get { return Settings.AddBuildingToNumber; }
            set { Settings.AddBuildingToNumber = value; Notify(nameof(AddBuildingToNumber)); }
        }

        public bool AddSectionToNumber
        {
            get { return Settings.AddSectionToNumber; }
            set { Settings.AddSectionToNumber = value; Notify(nameof(AddSectionToNumber)); }
        }

        public bool AddParameterToNumber
        {
            get { return Settings.AddParameterToNumber; }
            set { Settings.AddParameterToNumber = value; Notify(nameof(AddParameterToNumber)); }
        }

        public string NumberParameterName
        {
            // The number parameter is kept in the parameter-name map under the key
            // "apartmentNumber". The setter goes through ChangeParamName rather than writing
            // Settings directly.
            get { return Settings.ParamName("apartmentNumber"); }
            set
            {
                ChangeParamName("apartmentNumber", value);
                Notify(nameof(NumberParameterName));
            }
        }

        public string NumberPrefixParameter
        {
            get { return Settings.NumberPrefixParameter; }
            set
            {
                // Null is stored as an empty string, which makes PrefixTokenLabel fall back to its
                // default label.
                Settings.NumberPrefixParameter = value ?? string.Empty;
                Notify(nameof(NumberPrefixParameter));
                Notify(nameof(PrefixTokenLabel));
            }
        }

        /// <summary>
        /// An empty or whitespace-only prefix parameter shows the default token "назначение".
        /// Otherwise the parameter name itself is shown.
        /// </summary>
        public string PrefixTokenLabel =>
            string.IsNullOrWhiteSpace(NumberPrefixParameter) ? "назначение" : NumberPrefixParameter;

        public string Separator
        {
            get { return Settings.Separator; }
            set { Settings.Separator = value; Notify(nameof(Separator)); }
        }

        public NumberingOrderKind NumberingOrder
        {
            get { return Settings.NumberingOrder; }
            set
            {
                // SchemeMode, ShowStartRooms and ShowCornerScheme are all computed from the order,
                // so each is notified after it changes.
                Settings.NumberingOrder = value;
                Notify(nameof(NumberingOrder));
                Notify(nameof(SchemeMode));
                Notify(nameof(ShowStartRooms));
                Notify(nameof(ShowCornerScheme));
            }
        }

        public StartCorner NumberingCorner
        {
            get { return Settings.NumberingCorner; }
            set
            {
                // UseStartRooms has no field of its own and is read from the corner, so it must be
                // notified here as well.
                Settings.NumberingCorner = value;
                Notify(nameof(NumberingCorner));
                Notify(nameof(ShowStartRooms));
                Notify(nameof(UseStartRooms));
            }
        }

        // Флаг отделён от угла: включили и сразу выключили не должен забыть угол.
        public bool UseStartRooms
        {
            // The flag is on exactly when the corner is StartCorner.Picked.
            get { return NumberingCorner == StartCorner.Picked; }
            set
            {
                // Switching the flag off restores _lastConcreteCorner, which PickCorner records.
                // Switching it on queues a rebuild of the start-room rows so the group list is
                // current.
                NumberingCorner = value ? StartCorner.Picked : _lastConcreteCorner;
                if (value) { RefreshStartRoomRows(); }
                Notify(nameof(UseStartRooms));
            }
        }

        public bool NumberingDescending
        {
            get { return Settings.NumberingDescending; }
            set { Settings.NumberingDescending = value; Notify(nameof(NumberingDescending)); }
        }

        public bool NumberingResetPerLevel
        {
            get { return Settings.NumberingResetPerLevel; }
            set { Settings.NumberingResetPerLevel = value; Notify(nameof(NumberingResetPerLevel)); }
        }

        /// <summary>
        /// With a path the scheme is "Line". Without a path, Rows gives "Snake" and any other order
        /// gives "Rotate". For example, Clockwise with no path gives "Rotate", which turns on
        /// ShowCornerScheme.
        /// </summary>
        public string SchemeMode => !HasPath ? (NumberingOrder != NumberingOrderKind.Rows ? "Rotate" : "Snake") : "Line";
        public bool ShowCornerScheme => SchemeMode == "Rotate";

        // Строки помещений первых квартир нужны только в схеме "по кругу" с
        // выбранными помещениями.
        public bool ShowStartRooms => ShowCornerScheme && NumberingCorner == StartCorner.Picked;

        // Клик по точке угла на схеме: запоминаем конкретный угол.
        public void PickCorner(string name)
        {
            StartCorner corner;
            // Names that do not parse, and Picked, are ignored. This method therefore never stores
            // Picked in _lastConcreteCorner, which is what UseStartRooms falls back to.
            if (!Enum.TryParse(name, out corner) || corner == StartCorner.Picked) { return; }

            _lastConcreteCorner = corner;
            NumberingCorner = corner;
        }

        // Клик по схеме в образце: «рядами» или «по кругу» (по часовой, если обход был рядами).
        public void ToggleScheme(string mode)
        {
            // "Snake" always switches to Rows. "Rotate" changes the order only when it is
            // currently Rows, so an existing non-row order is kept. Any other string is ignored.
            if (mode == "Snake") NumberingOrder = NumberingOrderKind.Rows;
            else if (mode == "Rotate" && NumberingOrder == NumberingOrderKind.Rows) NumberingOrder = NumberingOrderKind.Clockwise;
        }

        public bool StartRoomsEmpty => StartRoomRows.Count == 0;

        // Строки строятся через очередь Revit.
        private void RefreshStartRoomRows()
        {
            // Row building is handed to RevitQueue.Poll instead of running inline, because
            // BuildStartRoomRows reads elements from the document.
            RevitQueue.Poll(OwnerWindow, app => BuildStartRoomRows(), "начало нумерации по группам");
        }

        // Строки сливаются по GroupKey: прежние объекты остаются, меняются
        // только подписи.
        private void BuildStartRoomRows()
        {
            // Each distinct SpatialKey produces one row, and the first apartment with that key
            // supplies the display text. _startRoomIds is cleared here and refilled by
            // BuildStartRoomRow with the start rooms still found, which the model-change checks
            // rely on.
            var groups = new List<StartRoomRow>();
            var seen = new HashSet<string>();
            _startRoomIds.Clear();
            foreach (var apartment in _numberingApartments)
            {
                var key = NumberingService.SpatialKey(apartment);
                if (!seen.Add(key)) { continue; }

                groups.Add(BuildStartRoomRow(key, apartment));
            }

            // Rows are matched by GroupKey. A row that already exists keeps its object and only
            // takes the new Display and RoomHint, while a new group's row is added as built.
            var fresh = RowSync.Merge(StartRoomRows, groups, r => r.GroupKey, r => r.GroupKey, r => r, (row, next) =>
            {
                row.Display = next.Display;
                row.RoomHint = next.RoomHint;
            });

            // Коллекция обновляется на месте, а не заменяется новой.
            RowSync.Apply(StartRoomRows, fresh);
            Notify(nameof(StartRoomsEmpty));
        }

        private StartRoomRow BuildStartRoomRow(string groupKey, ApartmentEntry sample)
        {
            // The hint has three states: nothing saved gives the default-corner text, a saved room
            // that is not found gives StartGoneHint, and a found room gives StartPickedHint plus
            // its name. NumberingModelChanged parses these prefixes, so their format must stay as
            // it is.
            var room = Settings.NumberingStartRooms.FirstOrDefault(r => r.GroupKey == groupKey);
            string hint;
            if (room == null || string.IsNullOrWhiteSpace(room.RoomUniqueId))
            {
                hint = "не выбрано, будет угол по умолчанию";
            }
            else
            {
                // The room is looked up by its UniqueId. When _doc is null the lookup gives null,
                // so the row shows the gone hint.
                var found = _doc == null ? null : _doc.GetElement(room.RoomUniqueId) as Room;
                var name = RoomGeometry.NameOf(found);
                // An unnamed room is shown with the placeholder "помещение", which StartRoomName
                // recognises later.
                hint = found == null ? StartGoneHint : StartPickedHint + (name.Length == 0 ? "помещение" : name);
                if (found != null) { _startRoomIds.Add(found.Id); }
            }

            return new StartRoomRow { GroupKey = groupKey, Display = FormatGroup(sample), RoomHint = hint };
        }

        private static string StartRoomName(string name)
        {
            // The placeholder name from BuildStartRoomRow becomes "выбранное помещение". A real
            // name is quoted, for example Кухня becomes "помещение «Кухня»".
            return string.Equals(name, "помещение", StringComparison.Ordinal)
                ? "выбранное помещение"
                : "помещение «" + name + "»";
        }

        private static string FormatGroup(ApartmentEntry apartment)
        {
            // Null values count as empty and whitespace is trimmed. For example, building "1" with
            // section " 2 " gives "Корпус 1, секция 2", building "1" alone gives "Корпус 1", and
            // both empty gives "Все квартиры".
            var building = (apartment.Building ?? string.Empty).Trim();
            var section = (apartment.Section ?? string.Empty).Trim();
            if (building.Length == 0 && section.Length == 0) { return "Все квартиры"; }
            if (section.Length == 0) { return "Корпус " + building; }
            if (building.Length == 0) { return "Секция " + section; }
            return "Корпус " + building + ", секция " + section;
        }

        private void PickStartRoom(StartRoomRow row)
        {
            if (row == null || _uidoc == null || _doc == null) { return; }

            var picked = ModelPicker.Pick(OwnerWindow, _uidoc,
                "Выберите помещение первой квартиры группы «" + row.Display + "»",
                new ModelPicker.CategoryFilter(new[] { BuiltInCategory.OST_Rooms }));
            // A picker error is shown in a dialog. A cancelled or unchanged pick leaves the saved
            // start rooms as they were.
            if (!string.IsNullOrEmpty(picked.Error)) { TelretiaDialog.Message(OwnerWindow, picked.Error, "AlraDex: Квартирография"); return; }
            if (picked.Cancelled || !picked.Changed) { return; }

            // The pick result is read back from the current selection, and only its first element
            // is used.
            var id = _uidoc.Selection.GetElementIds().FirstOrDefault();
            var room = id == null ? null : _doc.GetElement(id) as Room;
            if (room == null) { TelretiaDialog.Message(OwnerWindow, "Это не помещение. Выберите одно помещение.", "AlraDex: Квартирография"); return; }

            // Entries are upserted by GroupKey, so through this method each group holds at most
            // one saved start room. The rows are then rebuilt so the new hint shows.
            var saved = Settings.NumberingStartRooms.FirstOrDefault(r => r.GroupKey == row.GroupKey);
            if (saved == null)
            {
                saved = new NumberingStartRoom { GroupKey = row.GroupKey };
                Settings.NumberingStartRooms.Add(saved);
            }
            saved.RoomUniqueId = room.UniqueId;
            RefreshStartRoomRows();
            Say("Начало группы сохранено");
        }

        public NumberingRow SelectedNumberRow
        {
            get { return _selectedNumberRow; }
            set
            {
                _selectedNumberRow = value;
                Notify(nameof(SelectedNumberRow));
            }
        }

        private void SelectNumberPlanByKey(string key)
        {
            // When no row has the key, the current selection is left as it is.
            var row = NumberRows.FirstOrDefault(
                r => string.Equals(r.Key, key, StringComparison.CurrentCulture));
            if (row != null) { SelectedNumberRow = row; }
        }

        public string NumberingConflictText
        {
            get { return _numberingConflictText; }
            // The text is set only from PlanFromEntries. Any non-empty value turns on
            // NumberingHasConflicts.
            private set
            {
                _numberingConflictText = value;
                Notify(nameof(NumberingConflictText));
                Notify(nameof(NumberingHasConflicts));
            }
        }

        public bool NumberingHasConflicts => !string.IsNullOrEmpty(NumberingConflictText);

        // Добавляет к фразе заметку о линии обхода.
        private string TellPath(string then)
        {
            // _pathNotice decides whether a note about the traversal line is attached to the
            // phrase.
            return _pathNotice.Tell(then);
        }

        // Кривая удерживаемой линии обхода, пока её элемент жив.
        private Autodesk.Revit.DB.Curve PathCurve()
        {
            // Only the first held element is used. An invalid element, or one whose geometry
            // cannot be read, gives null so that numbering proceeds without a path.
            var path = _pathHeld.Items.FirstOrDefault();
            if (path == null) { return null; }
            try { return path.IsValidObject ? path.GeometryCurve : null; }
            catch { return null; }
        }

        private void ForgetPath()
        {
            // Clearing PathName turns HasPath off and returns SchemeMode to the corner schemes.
            // Resetting _pathDropped stops the scans from watching the lines category.
            _path = null;
            _pathHeld.Set(null);
            _pathDropped = false;
            _pathNotice.Settled("линия обхода");
            PathName = string.Empty;
        }

        // Перед расчётом проверяем, что выбранная линия обхода ещё есть в модели.
        private void RefreshPath()
        {
            // When nothing is held, _path is left untouched.
            if (_pathHeld.Count == 0) { return; }
            // If the held element was deleted, the path is dropped and _pathDropped is set.
            // NumberingMatter then reacts to line changes in case the element is restored.
            if (_pathHeld.DropDead() > 0)
            {
                _path = null;
                _pathDropped = true;
                _pathNotice.Replaced("линия обхода", "Линия обхода удалена в модели: номера считаются без неё");
                PathName = string.Empty;
                return;
            }
            // The curve is re-read so that geometry edits are used. If it cannot be read, the
            // previous _path stays.
            var curve = PathCurve();
            if (curve != null) { _path = curve; }
        }

        public string PathName
        {
            get { return _pathName; }
            private set
            {
                // HasPath, PathHint and every scheme property are computed from PathName, so all
                // of them are notified.
                _pathName = value;
                Notify(nameof(PathName));
                Notify(nameof(PathHint));
                Notify(nameof(HasPath));
                Notify(nameof(SchemeMode));
                Notify(nameof(ShowCornerScheme));
                Notify(nameof(ShowStartRooms));
            }
        }

        public string PathHint => !string.IsNullOrWhiteSpace(PathName)
            ? "Порядок обхода вдоль кривой: " + PathName
            : "Порядок обхода: сверху вниз, слева направо.";

        public bool HasPath => !string.IsNullOrWhiteSpace(PathName);

        private void PickPath()
        {
            // Only lines can be picked. NumberingService.PathFrom turns the selection into a
            // curve, and the element is held only when that succeeds and it is a CurveElement.
            var picked = ModelPicker.Pick(OwnerWindow, _uidoc, "Выберите линию порядка нумерации",
                new ModelPicker.CategoryFilter(new[] { BuiltInCategory.OST_Lines }));
            if (!string.IsNullOrEmpty(picked.Error)) { TelretiaDialog.Message(OwnerWindow, picked.Error, "AlraDex: Квартирография"); return; }
            if (picked.Cancelled) { return; }

            var id = _uidoc.Selection.GetElementIds().FirstOrDefault();
            _path = NumberingService.PathFrom(_doc, id);
            var curveElement = _path != null && id != null ? _doc.GetElement(id) as CurveElement : null;
            _pathHeld.Set(curveElement == null ? null : new[] { curveElement });
            _pathDropped = false;
            // The notice is settled before the result is checked, so an earlier "line deleted"
            // note is cleared even when the new pick is not a line.
            _pathNotice.Settled("линия обхода");

            if (_path == null) { PathName = string.Empty; TelretiaDialog.Message(OwnerWindow, "Это не линия. Выберите линию модели или детализации.", "AlraDex: Квартирография"); return; }

            // PathName is set to a fixed label rather than the element's name.
            PathName = "линия выбрана";
            Say("Линия нумерации выбрана");
        }

        private void PlanByButton()
        {
            // The plan's announcement is passed through _pathNotice, which may add a note about
            // the line. A null result says nothing.
            var note = _pathNotice.Tell(PlanNumbers());
            if (note != null) { Say(note); }
        }

        private string PlanNumbers()
        {
            if (_doc == null) { return null; }

            // _planning is set while Reload runs so that NumberingOutdated ignores change triggers
            // during the reload. The finally block clears the flag even if Reload throws.
            _planning = true;
            try { Reload(); }
            finally { _planning = false; }

            return PlanFromEntries(announce: true);
        }

        private string PlanFromEntries(bool announce)
        {
            if (_doc == null) { return null; }

            // The path is not re-checked while DeliveryGuard.Active is set.
            if (!DeliveryGuard.Active) { RefreshPath(); }

            _numberingStale = false;
            // The entries are snapshotted so that the plan and the start-room rows work from the
            // same list of apartments.
            _numberingApartments = _entries.ToList();
            var conflicts = ConflictKeys;
            var rows = new List<NumberingRow>();
            foreach (var plan in NumberingService.Plan(_doc, _numberingApartments, Settings, _path))
            {
                rows.Add(NewNumberRow(plan));
            }

            // Rooms are looked up only when conflicts exist. Otherwise an empty dictionary stands
            // in for them.
            var mixed = conflicts.Count > 0 ? RoomsOfKeys(conflicts) : new Dictionary<string, List<Room>>(StringComparer.CurrentCulture);
            // Conflict rows come after all plan rows and are sorted in natural order. levels is
            // true only when rooms were found for the key and QuickFix.LevelsOnly accepts them,
            // and it selects both the note and the quick-fix options.
            foreach (var key in conflicts.OrderBy(k => k, new NaturalOrder()))
            {
                var levels = mixed.TryGetValue(key, out var rooms) && QuickFix.LevelsOnly(rooms, Settings);
                rows.Add(new NumberingRow(key, QuickFixRules.NumberingConflictNote(levels),
                    QuickFixRules.ForNumbering(true, levels, false, false, false, false)));
            }

            var findings = MergeNumberRows(rows);

            // Here the start rows are rebuilt directly rather than through the queue.
            BuildStartRoomRows();
            NumberingConflictText = conflicts.Count > 0
                ? "Квартиры с одинаковым ID не нумеруются: " + conflicts.Count +
                  ". Они в конце списка, у каждой кнопка «Развести»."
                : string.Empty;

            // Only rows carrying a Plan are counted. With announce the count becomes the message,
            // and without it the notes from the merge are returned.
            var planned = NumberRows.Count(r => r.Plan != null);
            Notify(nameof(NumberText));

            if (announce) { return planned != 0 ? "Готово к записи: " + planned : "Квартир для нумерации нет"; }

            return findings;
        }

        // Строки обновляются в той же коллекции, чтобы не сбрасывать прокрутку
        // и выбор.
        private string MergeNumberRows(List<NumberingRow> fresh)
        {
            // The selected key is captured before the merge, which may replace or drop the
            // selected row.
            var selected = SelectedNumberRow?.Key;

            // Пропавшие строки запоминаются только при изменениях из модели,
            // чтобы вернуть ту же строку, если квартира вернётся.
            if (WatchDriven)
            {
                // Rows whose keys are absent from the fresh list are kept in _numberGone, together
                // with whether they were selected and their room numbers, so that a returning
                // apartment can be matched.
                var freshKeys = new HashSet<string>(fresh.Select(r => r.Key), StringComparer.Ordinal);
                foreach (var old in NumberRows)
                {
                    if (!freshKeys.Contains(old.Key))
                    {
                        _numberGone.Keep(old.Key, new GoneRow<NumberingRow>(
                            old, string.Equals(old.Key, selected, StringComparison.Ordinal),
                            NumberRooms(old)));
                    }
                }
            }

            NumberingRow reselect = null;
            // Keys that already exist update their row in place. New keys go through
            // ReviveNumberRow, which may return a kept row and set reselect.
            var merged = RowSync.Merge(
                NumberRows, fresh, r => r.Key, r => r.Key,
                r => ReviveNumberRow(r, ref reselect),
                (row, next) => row.Update(next));
            RowSync.Apply(NumberRows, merged);

            // When nothing was selected before the merge, a revived row that had been selected is
            // reselected only if the selection is still empty. The note reports the return either
            // way.
            if (string.IsNullOrEmpty(selected))
            {
                if (reselect == null) { return null; }

                var wasEmpty = SelectedNumberRow == null;
                if (wasEmpty) { SelectedNumberRow = reselect; }
                return ReturnNotes.PlanApartment(reselect.Key, wasEmpty);
            }

            var note = reselect != null ? ReturnNotes.PlanApartment(reselect.Key, false) : null;

            var found = NumberRows.FirstOrDefault(
                r => string.Equals(r.Key, selected, StringComparison.CurrentCulture));
            // The previously selected key has vanished, so an explanation is returned, joined with
            // any note about a revived row.
            if (found == null)
            {
                return Glue.Dotted("Квартиры с ID «" + selected +
                    "» больше нет в плане нумерации: её помещения удалены или получили другой ID", note);
            }
            // The selection is reassigned only when the row object differs, which avoids a
            // needless change notification.
            if (!ReferenceEquals(SelectedNumberRow, found)) { SelectedNumberRow = found; }

            return note;
        }

        private static HashSet<long> NumberRooms(NumberingRow row)
        {
            // The apartment's room numbers serve as its identity when matching gone rows. A row
            // without a plan or apartment gives null.
            return row?.Plan?.Apartment == null ? null : RoomNumbers(row.Plan.Apartment);
        }

        // Вернувшаяся квартира получает свою прежнюю строку, а не новую.
        private NumberingRow ReviveNumberRow(NumberingRow fresh, ref NumberingRow reselect)
        {
            if (fresh == null) { return null; }

            // A kept row is reused only when GoneRows.TakeSame matches both the key and the rooms.
            // Otherwise the fresh row is used.
            var kept = GoneRows.TakeSame(_numberGone, fresh.Key, NumberRooms(fresh));
            if (kept?.Row == null) { return fresh; }

            // The old object takes the fresh data, so views bound to it keep working.
            kept.Row.Update(fresh);
            if (kept.Selected) { reselect = kept.Row; }
            return kept.Row;
        }

        private void NumberingOutdated()
        {
            // Пустой план и пакетный пересчёт обновлять не нужно.
            if (NumberRows.Count == 0 || _planning) { return; }

            // With Show7 the plan is rebuilt at once and its notes are discarded. Otherwise it is
            // only marked stale.
            if (Show7)
            {
                PlanFromEntries(announce: false);
            }
            else
            {
                _numberingStale = true;
            }
        }

        private bool NumberingMatter(WatchScan scan)
        {
            // A scan matters if it affects the held line, touches lines while the path is dropped
            // (so it may have been restored), or touches rooms or deletes a start room while start
            // rows exist. Otherwise it matters only when a plan exists and apartments, doors or
            // walls changed.
            if ((_pathHeld.Count > 0 && _pathHeld.Ids.Any(scan.Affects))
                || (_pathDropped && scan.Touches(BuiltInCategory.OST_Lines))
                || (StartRoomRows.Count > 0 && (scan.RoomsTouched || scan.DeletedAny(_startRoomIds))))
            {
                return true;
            }
            return NumberRows.Count > 0
                && (ApartmentsMatter(scan)
                || scan.Touches(BuiltInCategory.OST_Doors, BuiltInCategory.OST_Walls));
        }

        private void NumberingModelChanged(WatchScan scan)
        {
            // needRebuild records path changes that require a replan even when no apartment
            // changed.
            var needRebuild = false;

            if (_pathHeld.Count > 0 || _pathDropped)
            {
                if (scan.Change != null)
                {
                    // A deletion drops the path, and both the scan and _pathNotice get a note. A
                    // restore or modification re-reads the curve, and only a restore clears the
                    // dropped state and reports the line's return.
                    var sync = _pathHeld.Sync(scan.Change);
                    if (sync.Deleted.Count > 0)
                    {
                        _path = null;
                        _pathDropped = true;
                        PathName = string.Empty;
                        needRebuild = true;
                        scan.Notes.Add("Линия обхода удалена в модели: номера считаются без неё");
                        _pathNotice.Replaced("линия обхода", "Линия обхода удалена в модели: номера считаются без неё");
                    }
                    else if (sync.Restored.Count > 0 || sync.Modified)
                    {
                        var curve = PathCurve();
                        if (curve != null)
                        {
                            _path = curve;
                            needRebuild = true;
                            if (sync.Restored.Count > 0)
                            {
                                _pathDropped = false;
                                _pathNotice.Settled("линия обхода");
                                PathName = "линия выбрана";
                                scan.Notes.Add("Линия обхода снова в модели: номера считаются вдоль неё");
                            }
                        }
                    }
                }
            }

            // Example: a row hinted StartPickedHint plus "Кухня" that becomes StartGoneHint after
            // the rebuild yields "помещение «Кухня» удалено…". A group in weLostIt that shows a
            // picked room again yields a return note.
            if (StartRoomRows.Count > 0 && (scan.RoomsTouched || scan.DeletedAny(_startRoomIds)))
            {
                // Имена помещений читаем ДО пересборки: после неё у удалённого
                // помещения имени уже нет.
                var name = StartRoomRows
                    .Where(r => (r.RoomHint ?? string.Empty).StartsWith(StartPickedHint, StringComparison.Ordinal))
                    .ToDictionary(r => r.GroupKey, r => r.RoomHint.Substring(StartPickedHint.Length));
                var weLostIt = new HashSet<string>(StartRoomRows
                    .Where(r => string.Equals(r.RoomHint, StartGoneHint, StringComparison.Ordinal))
                    .Select(r => r.GroupKey));

                BuildStartRoomRows();

                foreach (var row in StartRoomRows)
                {
                    string gone;
                    if (string.Equals(row.RoomHint, StartGoneHint, StringComparison.Ordinal) && name.TryGetValue(row.GroupKey, out gone))
                    {
                        scan.Notes.Add("Начало нумерации группы «" + row.Display + "»: " + StartRoomName(gone)
                            + " удалено в модели, будет угол по умолчанию");
                    }
                    else if (weLostIt.Contains(row.GroupKey) && (row.RoomHint ?? string.Empty).StartsWith(StartPickedHint, StringComparison.Ordinal))
                    {
                        scan.Notes.Add(ReturnNotes.StartRoom(row.Display,
                            StartRoomName(row.RoomHint.Substring(StartPickedHint.Length))));
                    }
                }
            }

            // Without a plan, only the path and start rows needed updating.
            if (NumberRows.Count == 0) { return; }

            // The plan is rebuilt only when apartments, the path, doors or walls changed.
            if (!(scan.AnyApartment || needRebuild || scan.Touches(BuiltInCategory.OST_Doors, BuiltInCategory.OST_Walls)))
            {
                return;
            }

            // When Show7 is off, the rebuild is deferred by marking the plan stale.
            if (!Show7) { _numberingStale = true; return; }

            // Notes from the merge, such as a returning or vanished apartment, are added to the
            // scan's notes.
            var note = PlanFromEntries(announce: false);
            if (note != null) { scan.Notes.Add(note); }
        }
    }
}
