/*
 * Keeps several named data sets, each with a room matrix, apartment types and typical floors, and
 * edits the active set through tab collections of row view models. LoadSourceTables wraps the
 * active set's rows into Matrix, Types and Floors, and SaveSourceTables writes the models back as
 * new lists in tab order. InitSourcesCommands binds the set and row actions, and it must run
 * before MatrixView exists. Floor rows are hooked so that any level or typical-floor edit rechecks
 * every row. Set names are checked for length, forbidden characters and case-insensitive clashes
 * with other sets.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using AlraDex.Apartments.Models;
using AlraDex.Apartments.Services;
using AlraDex.Apartments.Views;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;

namespace AlraDex.Apartments.ViewModels {
    /// <summary>Модель вкладки «Квартирография»: матрица, типы, типовые этажи.</summary>
    public partial class ApartmentsViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance, IFollowsRevit {
        /// <summary>
        /// Bound to DeleteSource, which refuses to remove the last remaining set.
        /// </summary>
        public ICommand DeleteSourceCommand { get; private set; }
        public ICommand RenameSourceCommand { get; private set; }
        public ICommand ImportSourceCommand { get; private set; }
        public ICommand ExportSourceCommand { get; private set; }
        public ICommand ExportAllSourcesCommand { get; private set; }
        public ICommand PullMatrixCommand { get; private set; }
        public ICommand PullTypesCommand { get; private set; }
        public ICommand PullFloorsCommand { get; private set; }
        public ICommand AddMatrixCommand { get; private set; }
        public ICommand RemoveMatrixCommand { get; private set; }
        public ICommand DuplicateMatrixCommand { get; private set; }
        public ICommand MoveMatrixUpCommand { get; private set; }
        public ICommand MoveMatrixDownCommand { get; private set; }
        public ICommand FillFromRoomsCommand { get; private set; }
        public ICommand FillPurposeCommand { get; private set; }
        public ICommand LoadMatrixCommand { get; private set; }
        public ICommand LoadMatrixMappedCommand { get; private set; }
        public ICommand ClearMatrixCommand { get; private set; }
        public ICommand AddTypeCommand { get; private set; }
        public ICommand RemoveTypeCommand { get; private set; }
        public ICommand DuplicateTypeCommand { get; private set; }
        public ICommand MoveTypeUpCommand { get; private set; }
        public ICommand MoveTypeDownCommand { get; private set; }
        public ICommand LoadTypesCommand { get; private set; }
        public ICommand LoadTypesMappedCommand { get; private set; }
        public ICommand ClearTypesCommand { get; private set; }
        public ICommand AddFloorCommand { get; private set; }
        public ICommand RemoveFloorCommand { get; private set; }
        public ICommand DuplicateFloorCommand { get; private set; }
        public ICommand MoveFloorUpCommand { get; private set; }
        public ICommand MoveFloorDownCommand { get; private set; }
        public ICommand LoadFloorsCommand { get; private set; }
        public ICommand LoadFloorsMappedCommand { get; private set; }
        public ICommand ClearFloorsCommand { get; private set; }

        /// <summary>Команды наборов и таблиц вкладки; здесь же подключается фильтр матрицы.</summary>
        void InitSourcesCommands() {
            // A copy needs an active set to copy from, and delete needs at least two sets.
            // DeleteSource repeats both guards, so a direct call also keeps one set alive.
            AddSourceCommand = new UiCommand(_ => AddSource(false), null);
            CopySourceCommand = new UiCommand(_ => AddSource(true), _ => _activeSource != null);
            DeleteSourceCommand = new UiCommand(_ => DeleteSource(), _ => Sources.Count > 1);
            RenameSourceCommand = new UiCommand(_ => RenameSource(), _ => _activeSource != null);
            ImportSourceCommand = new UiCommand(_ => ImportSource(), null);
            ExportSourceCommand = new UiCommand(_ => ExportSource(false), null);
            ExportAllSourcesCommand = new UiCommand(_ => ExportSource(true), null);
            // The pull commands need a pull source that is a different object from the active set,
            // since pulling a set into itself has no effect.
            PullMatrixCommand = new UiCommand(_ => PullMatrix(), _ => PullSource != null && !ReferenceEquals(PullSource, _activeSource));
            PullTypesCommand = new UiCommand(_ => PullTypes(), _ => PullSource != null && !ReferenceEquals(PullSource, _activeSource));
            PullFloorsCommand = new UiCommand(_ => PullFloors(), _ => PullSource != null && !ReferenceEquals(PullSource, _activeSource));

            // The new row wraps a fresh model. The active set gets it only when SaveSourceTables
            // copies the Matrix models back.
            AddMatrixCommand = new UiCommand(_ => Matrix.Add(new MatrixRowViewModel(new MatrixRow())), null);
            // The command parameter is the clicked row. A parameter of any other type becomes null
            // through `as`, and Remove ignores null.
            RemoveMatrixCommand = new UiCommand(p => Remove(Matrix, p as MatrixRowViewModel), null);
            DuplicateMatrixCommand = new UiCommand(p => DuplicateMatrix(p as MatrixRowViewModel), null);
            MoveMatrixUpCommand = new UiCommand(p => MoveMatrix(p as MatrixRowViewModel, -1), null);
            MoveMatrixDownCommand = new UiCommand(p => MoveMatrix(p as MatrixRowViewModel, 1), null);
            FillFromRoomsCommand = new RelayCommand(_ => FillFromRooms(), null);
            FillPurposeCommand = new RelayCommand(_ => FillPurpose(), null);
            // The plain and mapped variants differ only in the first argument. The getter and
            // setter lambdas let LoadTable read and store the matrix's own mapping in Settings,
            // separate from the types and floors mappings.
            LoadMatrixCommand = new UiCommand(_ => LoadTable(false, "Матрица помещений", "Матрица помещений", SourceExcel.MatrixHeader,
                SourceExcel.ImportMatrix, () => Settings.MatrixImportMapping, m => Settings.MatrixImportMapping = m), null);
            LoadMatrixMappedCommand = new UiCommand(_ => LoadTable(true, "Матрица помещений", "Матрица помещений", SourceExcel.MatrixHeader,
                SourceExcel.ImportMatrix, () => Settings.MatrixImportMapping, m => Settings.MatrixImportMapping = m), null);
            // Floors pass RevalidateFloors as the last argument so error marks are recomputed
            // after a clear; matrix and types have no cross-row checks, so they pass null.
            ClearMatrixCommand = new UiCommand(_ => this.ClearTable(Matrix, "Текущая матрица удалится безвозвратно.", null), null);

            AddTypeCommand = new UiCommand(_ => Types.Add(new TypeRowViewModel(new ApartmentTypeRow())), null);
            RemoveTypeCommand = new UiCommand(p => Remove(Types, p as TypeRowViewModel), null);
            DuplicateTypeCommand = new UiCommand(p => DuplicateType(p as TypeRowViewModel), null);
            MoveTypeUpCommand = new UiCommand(p => MoveType(p as TypeRowViewModel, -1), null);
            MoveTypeDownCommand = new UiCommand(p => MoveType(p as TypeRowViewModel, 1), null);
            LoadTypesCommand = new UiCommand(_ => LoadTable(false, "Типы квартир", "Типы квартир", SourceExcel.TypesHeader,
                SourceExcel.ImportTypes, () => Settings.TypesImportMapping, m => Settings.TypesImportMapping = m), null);
            LoadTypesMappedCommand = new UiCommand(_ => LoadTable(true, "Типы квартир", "Типы квартир", SourceExcel.TypesHeader,
                SourceExcel.ImportTypes, () => Settings.TypesImportMapping, m => Settings.TypesImportMapping = m), null);
            ClearTypesCommand = new UiCommand(_ => this.ClearTable(Types, "Текущая таблица типов удалится безвозвратно.", null), null);

            AddFloorCommand = new UiCommand(_ => AddFloorRow(new TypicalFloorRow()), null);
            // Removing a row can end a level clash on the remaining rows, so every row is checked
            // again.
            RemoveFloorCommand = new UiCommand(p => {
                Remove(Floors, p as FloorRowViewModel);
                RevalidateFloors();
            }, null);
            DuplicateFloorCommand = new UiCommand(p => DuplicateFloor(p as FloorRowViewModel), null);
            MoveFloorUpCommand = new UiCommand(p => MoveFloor(p as FloorRowViewModel, -1), null);
            MoveFloorDownCommand = new UiCommand(p => MoveFloor(p as FloorRowViewModel, 1), null);
            LoadFloorsCommand = new UiCommand(_ => LoadTable(false, "Типовые этажи", "Типовые этажи", SourceExcel.FloorsHeader,
                SourceExcel.ImportFloors, () => Settings.FloorsImportMapping, m => Settings.FloorsImportMapping = m), null);
            LoadFloorsMappedCommand = new UiCommand(_ => LoadTable(true, "Типовые этажи", "Типовые этажи", SourceExcel.FloorsHeader,
                SourceExcel.ImportFloors, () => Settings.FloorsImportMapping, m => Settings.FloorsImportMapping = m), null);
            ClearFloorsCommand = new UiCommand(_ => this.ClearTable(Floors, "Текущая таблица типовых этажей удалится безвозвратно.", RevalidateFloors), null);

            // The filter is attached once to the default view of Matrix. MatrixSearch then only
            // has to refresh that view.
            MatrixView = CollectionViewSource.GetDefaultView(Matrix);
            MatrixView.Filter = FilterMatrixRow;
        }

        /// <summary>Убирает строку из таблицы, если строка передана.</summary>
        static void Remove<T>(ObservableCollection<T> list, T item) where T : class {
            // ObservableCollection.Remove drops the first equal item and returns false when the
            // item is absent. That result is ignored, so removing a missing row does nothing.
            if (item != null) { list.Remove(item); }
        }

        /// <summary>Наборы данных проекта.</summary>
        public ObservableCollection<SourceSet> Sources {
            get { return _sources; }
        }

        /// <summary>Активный набор: из него в поля вкладки попадают матрица, типы и типовые этажи.</summary>
        public SourceSet ActiveSource {
            // The getter and setter go through _activeList (Shown and Offer). An offered value
            // that is refused, null, or already active is ignored. Otherwise SyncSource runs while
            // _activeSource is still the old set, and SelectSource switches after that.
            get { return _activeList.Shown(_activeSource); }
            set {
                if (!_activeList.Offer(value)) { return; }
                if (value == null || ReferenceEquals(value, _activeSource)) { return; }
                SyncSource();
                SelectSource(value);
            }
        }

        /// <summary>Запасной маршрут «Помещение содержит строку матрицы».</summary>
        public bool MatrixSubstringFallback {
            get { return Settings.MatrixSubstringFallback; }
            set { Settings.MatrixSubstringFallback = value; Notify("MatrixSubstringFallback"); }
        }

        /// <summary>Представление матрицы с фильтром по наименованию.</summary>
        public System.ComponentModel.ICollectionView MatrixView { get; private set; }

        /// <summary>Строка поиска строк матрицы.</summary>
        public string MatrixSearch {
            get { return _matrixSearch; }
            set {
                // Null becomes an empty string so the filter can read the field without a null
                // check. The refresh is guarded because MatrixView is null until
                // InitSourcesCommands runs.
                _matrixSearch = value ?? string.Empty;
                Notify("MatrixSearch");
                if (MatrixView != null) { MatrixView.Refresh(); }
            }
        }

        private bool FilterMatrixRow(object item) {
            // Blank or whitespace search shows every row. Otherwise a row passes when its name
            // contains the text in the current culture, ignoring case, for example "room" matches
            // "Living Room". Items that are not matrix rows are hidden.
            if (string.IsNullOrWhiteSpace(_matrixSearch)) { return true; }
            var row = item as MatrixRowViewModel;
            if (row == null) { return false; }
            return (row.Name ?? string.Empty).IndexOf(_matrixSearch, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>Способ площади помещений в таблице «Типы».</summary>
        public AreaPickKind TypeArea {
            // With no active set, reading gives Total and writing drops the value. The setter
            // still notifies, so a bound control re-reads Total.
            get { return _activeSource == null ? AreaPickKind.Total : _activeSource.TypeArea; }
            set { if (_activeSource != null) { _activeSource.TypeArea = value; } Notify("TypeArea"); }
        }

        /// <summary>Набор, из которого подтягиваются таблицы в активный.</summary>
        public SourceSet PullSource {
            // As with ActiveSource, _pullList.Offer can refuse a value, and then the field and the
            // notification stay unchanged.
            get { return _pullList.Shown(_pullSource); }
            set {
                if (!_pullList.Offer(value)) { return; }
                _pullSource = value;
                Notify("PullSource");
            }
        }

        /// <summary>Загружать таблицу в новый набор.</summary>
        public bool LoadToNewSource {
            get { return _loadToNewSource; }
            set { _loadToNewSource = value; Notify("LoadToNewSource"); }
        }

        /// <summary>Переносит матрицу, типы и типовые этажи активного набора в поля вкладки.</summary>
        void LoadSourceTables() {
            // Needs a non-null _activeSource. Floors go through AddFloorRow so each row gets its
            // change hook, and validation runs once after all rows are in. Clearing the search
            // also refreshes MatrixView, so no stale filter hides rows of the new set.
            Matrix.Clear();
            foreach (var row in _activeSource.Matrix) { Matrix.Add(new MatrixRowViewModel(row)); }
            Types.Clear();
            foreach (var row in _activeSource.Types) { Types.Add(new TypeRowViewModel(row)); }
            Floors.Clear();
            foreach (var row in _activeSource.Floors) { AddFloorRow(row); }
            RevalidateFloors();
            MatrixSearch = string.Empty;
            RefreshRoomNames();
        }

        /// <summary>Матрицу, типы и типовые этажи с вкладки перекладывает в активный набор.</summary>
        void SaveSourceTables() {
            // New lists are built from the tab collections, so added, removed and moved rows all
            // reach the set in their on-screen order.
            _activeSource.Matrix = Matrix.Select(m => m.Model).ToList();
            _activeSource.Types = Types.Select(t => t.Model).ToList();
            _activeSource.Floors = Floors.Select(f => f.Model).ToList();
        }

        /// <summary>Перечитывает имена помещений через очередь Revit.</summary>
        void RefreshRoomNames() {
            // The names are read through RevitQueue.Poll with OwnerWindow and a label rather than
            // directly.
            RevitQueue.Poll(OwnerWindow, delegate { ReadRoomNames(); }, "имена помещений области");
        }

        /// <summary>Имена помещений проекта: пустые отброшены, повторы схлопнуты, порядок по алфавиту.</summary>
        void ReadRoomNames() {
            // Without a document the list is emptied. For names "Kitchen", "kitchen", "" and
            // "Bath", the blank is dropped, Distinct keeps the first "Kitchen", and the sort gives
            // "Bath", "Kitchen".
            if (_doc == null) { RoomNames.Clear(); return; }
            SyncChoices(RoomNames, Rooms().Select(RoomGeometry.NameOf)
                .Where(n => n.Length > 0)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(n => n, StringComparer.CurrentCulture).ToList());
        }

        /// <summary>Строка этажа с подсказкой уровней.</summary>
        FloorRowViewModel WrapFloor(TypicalFloorRow model) {
            // Every floor row gets LevelNames as its suggestion list and is hooked before it
            // reaches Floors, whether it is added, inserted or duplicated.
            var row = new FloorRowViewModel(model, LevelNames);
            HookFloor(row);
            return row;
        }

        void AddFloorRow(TypicalFloorRow model) {
            Floors.Add(WrapFloor(model));
        }

        void InsertFloorRow(int index, TypicalFloorRow model) {
            Floors.Insert(index, WrapFloor(model));
        }

        /// <summary>Подключает строку этажа к проверке дублей после правок этажа и типового этажа.</summary>
        void HookFloor(FloorRowViewModel row) {
            // Only Level and Typical edits start validation, because the checks read no other
            // property.
            row.PropertyChanged += delegate(object sender, PropertyChangedEventArgs e) {
                if (e.PropertyName == "Level" || e.PropertyName == "Typical") { RevalidateFloors(); }
            };
        }

        /// <summary>Помечает строку этажа ошибкой: не указан этаж или типовой этаж, этаж повторяется или указан типовым в другой строке, типовой этаж указан обычным в другой строке.</summary>
        void RevalidateFloors() {
            // Each row is compared with every other row, and the first failing check sets its
            // error. For A (level 2, typical 1) and B (level 3, typical 2), A gets "already
            // typical in another row" and B gets "typical given as ordinary". Values are trimmed
            // and compared case-insensitively. A row whose level equals its own typical floor
            // passes. A row with no problem gets null, which clears an earlier mark.
            var rows = Floors.ToList();
            foreach (var row in rows) {
                var level = (row.Level ?? string.Empty).Trim();
                var typical = (row.Typical ?? string.Empty).Trim();
                string error = null;
                if (level.Length == 0) {
                    error = "Не указан этаж.";
                } else if (typical.Length == 0) {
                    error = "Не указан типовой этаж.";
                } else {
                    var others = rows.Where(r => !ReferenceEquals(r, row)).ToList();
                    if (others.Any(r => string.Equals((r.Level ?? string.Empty).Trim(), level, StringComparison.CurrentCultureIgnoreCase))) {
                        error = "Этаж уже указан в другой строке.";
                    } else if (others.Any(r => string.Equals((r.Typical ?? string.Empty).Trim(), level, StringComparison.CurrentCultureIgnoreCase))) {
                        error = "Этаж уже указан типовым в другой строке.";
                    } else if (others.Any(r => string.Equals((r.Level ?? string.Empty).Trim(), typical, StringComparison.CurrentCultureIgnoreCase))) {
                        error = "Типовой этаж указан обычным в другой строке.";
                    }
                }
                row.Error = error;
            }
        }

        /// <summary>Строки матрицы: дублирование и сдвиг.</summary>
        void DuplicateMatrix(MatrixRowViewModel row) {
            // A row that is not in Matrix (index −1) is ignored. The copy is made from
            // row.Model.Copy() and inserted directly below the original.
            if (row == null) { return; }
            var index = Matrix.IndexOf(row);
            if (index < 0) { return; }
            Matrix.Insert(index + 1, new MatrixRowViewModel(row.Model.Copy()));
        }

        /// <summary>
        /// A move that would leave the list does nothing. For example, moving the first row up
        /// gives from 0 and to −1, so nothing changes.
        /// </summary>
        void MoveMatrix(MatrixRowViewModel row, int delta) {
            if (row == null) { return; }
            var from = Matrix.IndexOf(row);
            var to = from + delta;
            if (from < 0 || to < 0 || to >= Matrix.Count) { return; }
            Matrix.Move(from, to);
        }

        /// <summary>Строки таблицы типов: дублирование и сдвиг.</summary>
        void DuplicateType(TypeRowViewModel row) {
            if (row == null) { return; }
            var index = Types.IndexOf(row);
            if (index < 0) { return; }
            Types.Insert(index + 1, new TypeRowViewModel(row.Model.Copy()));
        }

        /// <summary>
        /// Same bounds rule as MoveMatrix. Moving the last row down gives to = Count, which is
        /// rejected.
        /// </summary>
        void MoveType(TypeRowViewModel row, int delta) {
            if (row == null) { return; }
            var from = Types.IndexOf(row);
            var to = from + delta;
            if (from < 0 || to < 0 || to >= Types.Count) { return; }
            Types.Move(from, to);
        }

        /// <summary>Строки типовых этажей: дублирование и сдвиг (дубликат — сразу под оригиналом).</summary>
        void DuplicateFloor(FloorRowViewModel row) {
            if (row == null) { return; }
            var index = Floors.IndexOf(row);
            if (index < 0) { return; }
            // Inserting through InsertFloorRow hooks the copy. Validation then runs, because a
            // copy with the same level clashes with its original right away.
            InsertFloorRow(index + 1, row.Model.Copy());
            RevalidateFloors();
        }

        void MoveFloor(FloorRowViewModel row, int delta) {
            if (row == null) { return; }
            var from = Floors.IndexOf(row);
            var to = from + delta;
            if (from < 0 || to < 0 || to >= Floors.Count) { return; }
            // No revalidation is needed here, because the floor checks compare every row with
            // every other row and do not depend on order.
            Floors.Move(from, to);
        }

        void AddSource(bool copy) {
            // A blank or cancelled entry adds nothing. SyncSource runs before the active set is
            // copied. SourceStore.UniqueName then makes the entered name free among Sources. The
            // new set becomes active.
            var title = copy ? "Имя копии" : "Имя набора";
            var entered = NameInput.Ask(
                OwnerWindow,
                title,
                copy && _activeSource != null ? _activeSource.Name + " (копия)" : "Набор",
                "AlraDex");
            if (string.IsNullOrWhiteSpace(entered)) { return; }
            SyncSource();
            var data = copy && _activeSource != null ? _activeSource.Copy() : SourceSet.Default();
            data.Name = SourceStore.UniqueName(Sources, entered);
            Sources.Add(data);
            SelectSource(data);
            Say("Набор добавлен: " + data.Name);
        }

        void DeleteSource() {
            // After confirmation, a pull source pointing at the removed set is cleared so no
            // command can pull from it. The first remaining set becomes active.
            if (_activeSource == null || Sources.Count < 2) { return; }
            if (!TelretiaDialog.Confirm(OwnerWindow, "Удалить набор «" + _activeSource.Name + "»?", "AlraDex: Квартирография")) { return; }
            var removed = _activeSource;
            Sources.Remove(removed);
            if (ReferenceEquals(PullSource, removed)) { PullSource = null; }
            SelectSource(Sources.FirstOrDefault());
            Say("Набор удалён: " + removed.Name);
        }

        void RenameSource() {
            if (_activeSource == null) { return; }
            var entered = NameInput.Ask(OwnerWindow, "Новое имя набора", _activeSource.Name, "AlraDex");
            if (string.IsNullOrWhiteSpace(entered)) { return; }
            // The trimmed name is checked with the active set excluded, so a change of case only,
            // such as "set" to "Set", is allowed. A failure shows the reason and keeps the old
            // name.
            var name = entered.Trim();
            var problem = SourceNameProblem(name, _activeSource);
            if (problem != null) { TelretiaDialog.Message(OwnerWindow, problem, "AlraDex: Квартирография"); return; }
            var at = Sources.IndexOf(_activeSource);
            _activeSource.Name = name;
            Settings.ActiveSource = name;
            // Settings.ActiveSource gets the new name. The list slot is given the same object
            // again inside the Rebuild scopes of both lists, each handed its current selection.
            // The two notifications then make both bindings re-read.
            using (_activeList.Rebuild(_activeSource))
            using (_pullList.Rebuild(_pullSource)) { if (at >= 0) { Sources[at] = _activeSource; } }
            Notify("ActiveSource");
            Notify("PullSource");
            Say("Набор переименован: " + name);
        }

        /// <summary>Причина, по которой имя набора не подходит: длиннее 28 знаков, недопустимые знаки или имя занято другим набором; null — имя подходит.</summary>
        string SourceNameProblem(string name, SourceSet self) {
            // Checks run in order and the first failure is returned. Passing null as self compares
            // against every set. Name comparison ignores case in the current culture.
            if (name.Length > MaxSourceNameLength) { return "Имя не длиннее 28 знаков."; }
            if (name.IndexOfAny(BadSourceNameChars) >= 0) { return "Имя не должно содержать знаки \\ / * ? : [ ]."; }
            if (Sources.Any(s => !ReferenceEquals(s, self) && string.Equals(s.Name, name, StringComparison.CurrentCultureIgnoreCase))) {
                return "Такое имя уже занято.";
            }
            return null;
        }

        /// <summary>Наименование из имени страницы Excel: запретные символы убраны, длина не выше 28, имя свободно.</summary>
        string SourceNameFrom(string sheet) {
            // For sheet "Data*" the star is removed, giving "Data". If "Data" is taken, " (2)", "
            // (3)" and so on are tried. For a 28-character name the base is cut to 24 so "… (2)"
            // stays within 28. TrimEnd avoids a space before the bracket. If every try up to 499
            // fails, the plain name is returned even though it is taken.
            var name = new string(((sheet ?? string.Empty).Where(c => Array.IndexOf(BadSourceNameChars, c) < 0)).ToArray()).Trim();
            if (name.Length == 0) { name = "Набор"; }
            name = CutName(name, MaxSourceNameLength);
            if (SourceNameProblem(name, null) == null) { return name; }
            for (var n = 2; n < 500; n++) {
                var tail = " (" + n.ToString(System.Globalization.CultureInfo.CurrentCulture) + ")";
                var candidate = CutName(name, MaxSourceNameLength - tail.Length).TrimEnd() + tail;
                if (SourceNameProblem(candidate, null) == null) { return candidate; }
            }
            return name;
        }

        /// <summary>Укорачивает наименование, не разрывая суррогатную пару.</summary>
        static string CutName(string text, int length) {
            if (text.Length <= length) { return text; }
            // If the last kept character is a high surrogate, it is dropped so no half pair
            // remains. With length 28 and a high surrogate at index 27, 27 characters are kept.
            var cut = char.IsHighSurrogate(text[length - 1]) ? length - 1 : length;
            return text.Substring(0, cut);
        }
    }
}
