/*
 * Moves table data into the active source set and wires the stage side panels. Matrix rows,
 * apartment types and typical floors arrive by pulling from another set in memory (PullSource), by
 * importing Excel workbooks (whole, as named sets, or one table with a column mapping), or from
 * room names in the document, and leave through Excel export. Import and export call SyncSource
 * before touching a set, and imports call SelectSource afterwards on the set they changed. The
 * panel half is wired lazily by EnsureStagePanels, which the panel property getters trigger, and
 * keeps _checkKinds and _tableChips in step with Issues and Tables. Bool pairs such as
 * PreCleanNone and CalcTargetStale map single enum values onto radio-style bindings.
 */
using Apartments.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Microsoft.Win32;
using AlraDex.Apartments.Models;
using AlraDex.Apartments.Services;
using AlraDex.Apartments.Views;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;

namespace AlraDex.Apartments.ViewModels
{
    using RoomGeometry = AlraDex.Apartments.Services.RoomGeometry;

    public partial class ApartmentsViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance, IFollowsRevit
    {
        /// <summary>
        /// Keeps asking until the user enters an acceptable name or gives up. A blank or cancelled
        /// answer returns null, and every caller treats null as "create nothing". A rejected name
        /// is shown again as the next suggestion, so the user can edit it rather than retype it.
        /// </summary>
        private string AskNewSourceName(string sheet)
        {
            var suggested = SourceNameFrom(sheet);
            while (true)
            {
                var name = NameInput.Ask(OwnerWindow, "Имя нового набора", suggested, "AlraDex");
                if (string.IsNullOrWhiteSpace(name))
                    return null;
                name = name.Trim();
                var problem = SourceNameProblem(name, null);
                if (problem == null)
                    return name;
                TelretiaDialog.Message(OwnerWindow, problem, "AlraDex: Квартирография");
                suggested = name;
            }
        }

        /// <summary>
        /// Returns at once on an empty list, with no question asked. The after callback runs only
        /// once the user has confirmed and the list has been cleared.
        /// </summary>
        private void ClearTable<T>(ObservableCollection<T> list, string question, Action after = null)
        {
            if (list.Count == 0)
                return;
            if (!TelretiaDialog.Confirm(OwnerWindow, question, "AlraDex: Квартирография"))
                return;
            list.Clear();
            after?.Invoke();
            Say("Таблица очищена");
        }

        /// <summary>
        /// Returns false when the user cancels. On true, fullReplace tells callers whether to
        /// replace the table or merge into it. It reads PullSource.Name, so callers check
        /// PullSource for null before calling it.
        /// </summary>
        private bool ConfirmReplaceOrMerge(string what, out bool fullReplace)
        {
            return TelretiaDialog.ConfirmRemember(OwnerWindow,
                "Заменить " + what + " строками набора «" + PullSource.Name + "» или дополнить текущую?",
                "заменить полностью", out fullReplace, "AlraDex: Квартирография");
        }

        /// <summary>
        /// Builds the merge key for matrix rows: the name and purpose, each trimmed, lower-cased
        /// invariantly and with null turned into empty. Example: (" Кухня ", null) gives ("кухня",
        /// ""). Value tuples compare field by field, so MergeByKey matches them by content.
        /// </summary>
        private static (string, string) MatrixKey(string name, string purpose)
        {
            return ((name ?? string.Empty).Trim().ToLowerInvariant(), (purpose ?? string.Empty).Trim().ToLowerInvariant());
        }

        /// <summary>
        /// Same normalisation as MatrixKey, for tables keyed on a single text column.
        /// </summary>
        private static string SimpleKey(string value)
        {
            return (value ?? string.Empty).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// For each source model, looks for the first target row whose key equals the model's key
        /// by a linear search, which costs target size times source size. A match is overwritten in
        /// place and keeps its position. Any other model is appended. Target rows with no matching
        /// model are left as they are. If the target holds duplicate keys, only the first is
        /// replaced. If the source repeats a key, the later model overwrites the row the earlier
        /// one produced.
        /// </summary>
        private static void MergeByKey<TRow, TModel, TKey>(ObservableCollection<TRow> target, IEnumerable<TModel> source,
            Func<TRow, TKey> keyOfRow, Func<TModel, TKey> keyOfModel, Func<TModel, TRow> wrap)
        {
            foreach (var model in source)
            {
                var key = keyOfModel(model);
                var index = -1;
                for (var i = 0; i < target.Count; i++)
                {
                    if (object.Equals(keyOfRow(target[i]), key))
                    {
                        index = i;
                        break;
                    }
                }
                if (index >= 0)
                    target[index] = wrap(model);
                else
                    target.Add(wrap(model));
            }
        }

        private void PullMatrix()
        {
            // Pulling is skipped with no source chosen, and when the source is the active set,
            // since that would merge the set into itself.
            if (PullSource == null || ReferenceEquals(PullSource, _activeSource))
                return;
            if (PullSource.Matrix.Count == 0)
            {
                Say("В наборе «" + PullSource.Name + "» нет строк матрицы");
                return;
            }
            // Cancelling the replace-or-merge question leaves the matrix untouched.
            if (!ConfirmReplaceOrMerge("матрицу", out var fullReplace))
                return;
            if (fullReplace)
            {
                // Full replace drops every current row, including those with no counterpart in the
                // source set. Each new row wraps row.Copy() rather than the source set's own row
                // object.
                Matrix.Clear();
                foreach (var row in PullSource.Matrix)
                    Matrix.Add(new MatrixRowViewModel(row.Copy()));
            }
            else
            {
                // Merge matches rows on name and purpose together, so one name with two purposes
                // stays as two rows.
                MergeByKey(Matrix, PullSource.Matrix,
                    (MatrixRowViewModel r) => MatrixKey(r.Name, r.Purpose),
                    (MatrixRow m) => MatrixKey(m.Name, m.Purpose),
                    (MatrixRow m) => new MatrixRowViewModel(m.Copy()));
            }
            Say("Матрица взята из набора «" + PullSource.Name + "»");
        }

        private void PullTypes()
        {
            if (PullSource == null || ReferenceEquals(PullSource, _activeSource))
                return;
            if (PullSource.Types.Count == 0)
            {
                Say("В наборе «" + PullSource.Name + "» нет типов квартир");
                return;
            }
            if (!ConfirmReplaceOrMerge("типы квартир", out var fullReplace))
                return;
            if (fullReplace)
            {
                Types.Clear();
                foreach (var row in PullSource.Types)
                    Types.Add(new TypeRowViewModel(row.Copy()));
            }
            else
            {
                // Apartment types are matched on the normalised type name alone.
                MergeByKey(Types, PullSource.Types,
                    (TypeRowViewModel r) => SimpleKey(r.Name),
                    (ApartmentTypeRow m) => SimpleKey(m.Name),
                    (ApartmentTypeRow m) => new TypeRowViewModel(m.Copy()));
            }
            Say("Типы квартир взяты из набора «" + PullSource.Name + "»");
        }

        private void PullFloors()
        {
            if (PullSource == null || ReferenceEquals(PullSource, _activeSource))
                return;
            if (PullSource.Floors.Count == 0)
            {
                Say("В наборе «" + PullSource.Name + "» нет типовых этажей");
                return;
            }
            if (!ConfirmReplaceOrMerge("типовые этажи", out var fullReplace))
                return;
            if (fullReplace)
            {
                Floors.Clear();
                // Floors go through AddFloorRow and WrapFloor, not a bare constructor as with the
                // matrix and the types.
                foreach (var row in PullSource.Floors)
                    AddFloorRow(row.Copy());
            }
            else
            {
                MergeByKey(Floors, PullSource.Floors,
                    (FloorRowViewModel r) => SimpleKey(r.Level),
                    (TypicalFloorRow m) => SimpleKey(m.Level),
                    (TypicalFloorRow m) => WrapFloor(m.Copy()));
            }
            // Runs after both the replace and the merge path, once the floor list is final.
            RevalidateFloors();
            Say("Типовые этажи взяты из набора «" + PullSource.Name + "»");
        }

        /// <summary>
        /// Picks one of three import paths from the chosen workbook. A workbook with named sets
        /// goes to ImportNamedSets. Otherwise LoadToNewSource decides between creating a new set
        /// and changing the active one in place.
        /// </summary>
        private void ImportSource()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Источники квартирографии",
                Filter = "Книга Excel (*.xlsx)|*.xlsx",
            };
            if (dialog.ShowDialog() != true)
                return;
            // Runs before any workbook data is applied, matching the export and single-table
            // paths.
            SyncSource();
            var setNames = SourceExcel.DetectSetNames(dialog.FileName);
            // Once set names are found, LoadToNewSource and the replace question here are not
            // consulted. ImportNamedSets asks its own question.
            if (setNames.Count > 0)
            {
                ImportNamedSets(dialog.FileName, setNames);
                return;
            }
            if (LoadToNewSource)
            {
                ImportIntoNewSource(dialog.FileName);
                return;
            }
            if (!TelretiaDialog.ConfirmRemember(OwnerWindow,
                    "Заменить таблицы текущего набора данными из книги?" + Environment.NewLine + "Иначе строки книги будут добавлены к текущим.",
                    "заменить полностью", out var fullReplace, "AlraDex: Квартирография"))
                return;
            var result = SourceExcel.Import(_activeSource, dialog.FileName,
                fullReplace ? SourceExcel.ImportMode.Replace : SourceExcel.ImportMode.Merge);
            // Called on the active set even though it is already active, after its tables have
            // been changed under it.
            SelectSource(_activeSource);
            // Problems get a dialog together with the summary. The summary alone is always passed
            // to Say.
            if (result.Problems.Count > 0)
            {
                TelretiaDialog.Message(OwnerWindow,
                    result.Summary + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, result.Problems),
                    "AlraDex: Квартирография");
            }
            Say(result.Summary);
        }

        private void ImportIntoNewSource(string path)
        {
            var sheets = SourceExcel.SheetNames(path);
            // The suggested name is the sheet name when the workbook has exactly one sheet, and
            // the file name otherwise. Example: "Дом.xlsx" with sheets "A" and "B" suggests "Дом".
            var sheet = sheets.Count == 1 ? sheets[0] : Path.GetFileNameWithoutExtension(path);
            var name = AskNewSourceName(sheet);
            if (name == null)
                return;
            var set = new SourceSet { Name = name };
            // The set is filled before it is added to Sources, so a failed import leaves the set
            // list unchanged.
            var result = SourceExcel.Import(set, path, SourceExcel.ImportMode.Replace);
            // When result.Any is false, the set is dropped, and the user is pointed to the mapped
            // single-table loader for sheets named differently.
            if (!result.Any)
            {
                TelretiaDialog.Message(OwnerWindow,
                    string.Join(Environment.NewLine, result.Problems) + Environment.NewLine + Environment.NewLine +
                    "Набор «" + name + "» не создан. Лист с другим именем загружается кнопкой «Загрузить с разметкой…» у нужной таблицы.",
                    "AlraDex: Квартирография");
                return;
            }
            Sources.Add(set);
            SelectSource(set);
            if (result.Problems.Count > 0)
            {
                TelretiaDialog.Message(OwnerWindow,
                    result.Summary + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, result.Problems),
                    "AlraDex: Квартирография");
            }
            Say("Набор добавлен: " + name + ". " + result.Summary);
        }

        private void ImportNamedSets(string path, List<string> setNames)
        {
            // A null or empty choice from the selection window means cancel.
            var chosen = ImportSetsWindow.Ask(OwnerWindow, setNames);
            if (chosen == null || chosen.Count == 0)
                return;
            // The replace-or-merge question is asked only when at least one chosen name matches an
            // existing set, compared case-insensitively in the current culture. With only new
            // names, mode stays Replace.
            var anyExisting = chosen.Any(name => Sources.Any(s => string.Equals(s.Name, name, StringComparison.CurrentCultureIgnoreCase)));
            var mode = SourceExcel.ImportMode.Replace;
            if (anyExisting)
            {
                if (!TelretiaDialog.ConfirmRemember(OwnerWindow,
                        "Для наборов, которые уже есть, заменить их строки данными из книги или дополнить?" + Environment.NewLine +
                        "Набор с новым именем создаётся пустым и это его не касается.",
                        "заменить полностью", out var fullReplace, "AlraDex: Квартирография"))
                    return;
                mode = fullReplace ? SourceExcel.ImportMode.Replace : SourceExcel.ImportMode.Merge;
            }
            var matrixCount = 0;
            var typeCount = 0;
            var floorCount = 0;
            var problems = new List<string>();
            SourceSet last = null;
            foreach (var name in chosen)
            {
                // Looks up an existing set with the same lookup rule as anyExisting. A missing set
                // is created through SourceStore.UniqueName and added to Sources before its import
                // runs, so it stays in the list even if nothing is read into it.
                var set = Sources.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.CurrentCultureIgnoreCase));
                if (set == null)
                {
                    set = new SourceSet { Name = SourceStore.UniqueName(Sources, name) };
                    Sources.Add(set);
                }
                var result = SourceExcel.ImportNamed(set, path, name, mode);
                // Counts and problems are summed over all chosen sets for one combined report.
                matrixCount += result.Matrix;
                typeCount += result.Types;
                floorCount += result.Floors;
                problems.AddRange(result.Problems);
                last = set;
            }
            // The last set processed becomes the selected one.
            SelectSource(last);
            if (problems.Count > 0)
                TelretiaDialog.Message(OwnerWindow, string.Join(Environment.NewLine, problems), "AlraDex: Квартирография");
            Say("Загружено наборов: " + chosen.Count + ". Прочитано: помещений " + matrixCount + ", типов " + typeCount + ", этажей " + floorCount);
        }

        /// <summary>
        /// all exports every set. Otherwise only the active set is exported. Both paths refuse when
        /// there is nothing to write, before any save dialog appears.
        /// </summary>
        private void ExportSource(bool all)
        {
            SyncSource();
            if (all)
            {
                // For the all case, the refusal needs every set to be empty. One non-empty set is
                // enough to export all of them.
                if (Sources.All(s => SourceExcel.IsEmpty(s)))
                {
                    TelretiaDialog.Message(OwnerWindow, "Матрица и типы квартир пусты во всех наборах. Выгружать нечего.", "AlraDex: Квартирография");
                    return;
                }
            }
            else if (SourceExcel.IsEmpty(_activeSource))
            {
                TelretiaDialog.Message(OwnerWindow, "Матрица и типы квартир пусты. Выгружать нечего.", "AlraDex: Квартирография");
                return;
            }
            var dialog = new SaveFileDialog
            {
                Title = all ? "Все источники" : "Источники набора",
                Filter = "Книга Excel (*.xlsx)|*.xlsx",
                FileName = all
                    ? "Источники квартирографии.xlsx"
                    : "Источники (" + (_activeSource != null ? _activeSource.Name : "набор") + ").xlsx",
            };
            if (dialog.ShowDialog() != true)
                return;
            // Write failures are caught and explained in a dialog through RevitErrors.Explain. Say
            // and Toast run only after a successful write.
            try
            {
                if (all)
                    SourceExcel.ExportAll(Sources, dialog.FileName);
                else
                    SourceExcel.Export(_activeSource, dialog.FileName);
                Say("Выгружено: " + Path.GetFileName(dialog.FileName));
                Toast("Файл записан");
            }
            catch (Exception ex)
            {
                TelretiaDialog.Message(OwnerWindow, "Не удалось записать файл: " + RevitErrors.Explain(ex), "AlraDex: Квартирография");
            }
        }

        /// <summary>
        /// Shared loader for one table. The importer receives the target set, the file path, the
        /// mode, a problem list to append to and an optional mapping, and returns the number of
        /// rows read. getMapping and setMapping let each table keep its own last-used mapping.
        /// </summary>
        private void LoadTable(bool forceMapping, string sheetName, string title, string[] header,
            Func<SourceSet, string, SourceExcel.ImportMode, IList<string>, SourceImportMapping, int> importer,
            Func<SourceImportMapping> getMapping, Action<SourceImportMapping> setMapping)
        {
            SyncSource();
            var dialog = new OpenFileDialog
            {
                Title = (forceMapping ? "Загрузка с разметкой: " : "Загрузка: ") + title,
                Filter = "Книга Excel (*.xlsx)|*.xlsx",
            };
            if (dialog.ShowDialog() != true)
                return;
            // Looks for the table's expected sheet name, compared case-insensitively in the
            // current culture.
            var sheet = SourceExcel.SheetNames(dialog.FileName)
                .FirstOrDefault(s => string.Equals(s, sheetName, StringComparison.CurrentCultureIgnoreCase));
            // Direct loading, with a null mapping, happens only when the expected sheet exists and
            // the caller did not force the mapping window. Example: forceMapping false and no
            // matching sheet opens the mapping window anyway.
            var direct = !forceMapping && sheet != null;
            SourceImportMapping mapping = null;
            if (!direct)
            {
                // The window opens prefilled with the stored mapping. The mapping is stored before
                // the replace question, so it is kept even if the user cancels there.
                mapping = SourceImportMappingWindow.Ask(OwnerWindow, dialog.FileName, title, header, getMapping());
                if (mapping == null)
                    return;
                setMapping(mapping);
            }
            if (LoadToNewSource)
            {
                // A new set takes its sheet from the mapping when the mapping names one, and from
                // the directly found sheet otherwise. The result can be null, and
                // LoadTableIntoNewSource then falls back to the title.
                var targetSheet = mapping != null && !string.IsNullOrWhiteSpace(mapping.Sheet) ? mapping.Sheet : sheet;
                LoadTableIntoNewSource(dialog.FileName, targetSheet, title, importer, mapping);
                return;
            }
            if (!TelretiaDialog.ConfirmRemember(OwnerWindow,
                    "Заменить «" + title + "» данными из книги или дополнить текущую таблицу?",
                    "заменить полностью", out var fullReplace, "AlraDex: Квартирография"))
                return;
            var problems = new List<string>();
            // In this path the active set is changed in place.
            var count = importer(_activeSource, dialog.FileName,
                fullReplace ? SourceExcel.ImportMode.Replace : SourceExcel.ImportMode.Merge, problems, mapping);
            SelectSource(_activeSource);
            if (problems.Count > 0)
                TelretiaDialog.Message(OwnerWindow, string.Join(Environment.NewLine, problems), "AlraDex: Квартирография");
            Say("Прочитано строк: " + count);
        }

        private void LoadTableIntoNewSource(string path, string sheet, string title,
            Func<SourceSet, string, SourceExcel.ImportMode, IList<string>, SourceImportMapping, int> importer,
            SourceImportMapping mapping)
        {
            // Without a sheet name, the table title is the suggested set name.
            var name = AskNewSourceName(sheet ?? title);
            if (name == null)
                return;
            var set = new SourceSet { Name = name };
            var problems = new List<string>();
            var count = importer(set, path, SourceExcel.ImportMode.Replace, problems, mapping);
            // A count of zero discards the set and adds a message naming the sheet to any problems
            // the importer reported.
            if (count == 0)
            {
                problems.Add("В листе «" + (sheet ?? title) + "» нет строк для загрузки. Набор «" + name + "» не создан.");
                TelretiaDialog.Message(OwnerWindow, string.Join(Environment.NewLine, problems), "AlraDex: Квартирография");
                return;
            }
            Sources.Add(set);
            SelectSource(set);
            if (problems.Count > 0)
                TelretiaDialog.Message(OwnerWindow, string.Join(Environment.NewLine, problems), "AlraDex: Квартирография");
            Say("Набор добавлен: " + name + ". Прочитано строк: " + count);
        }

        private void FillFromRooms()
        {
            // Returns without a document, since the names come from its rooms.
            if (_doc == null)
                return;
            // Existing matrix names are trimmed and compared case-insensitively in the current
            // culture. The purpose column plays no part here.
            var known = new HashSet<string>(Matrix.Select(m => (m.Name ?? string.Empty).Trim()), StringComparer.CurrentCultureIgnoreCase);
            var added = 0;
            // Room names are taken through RoomGeometry.NameOf. Empty names are skipped, and the
            // rest are de-duplicated and sorted in the current culture, so new rows are appended
            // in alphabetical order.
            var names = Rooms()
                .Select(r => RoomGeometry.NameOf(r))
                .Where(n => n.Length > 0)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(n => n, StringComparer.CurrentCulture);
            foreach (var name in names)
            {
                if (known.Contains(name))
                    continue;
                Matrix.Add(new MatrixRowViewModel(new MatrixRow { Name = name }));
                // The name is added to known as well as to the matrix, so later checks in this
                // loop see it.
                known.Add(name);
                added++;
            }
            Say(added == 0 ? "Новых имён не нашлось" : "Добавлено имён: " + added);
        }

        private void FillPurpose()
        {
            if (_doc == null)
                return;
            // Runs before PurposeFill reads _activeSource, as the import paths do.
            SyncSource();
            var rooms = Rooms();
            // The question states the number of rooms about to be changed, taken from Rooms()
            // before the fill.
            if (!TelretiaDialog.Confirm(OwnerWindow, "Заполнить функциональное назначение по матрице у помещений: " + rooms.Count + "?", "AlraDex: Квартирография"))
                return;
            var result = PurposeFill.FillPurpose(_doc, rooms, Settings, _activeSource, out var withoutPurpose);
            // Only the first ten failures are shown, so the dialog stays readable.
            if (result.Failures.Count > 0)
                TelretiaDialog.Message(OwnerWindow, string.Join(Environment.NewLine, result.Failures.Take(10)), "AlraDex: Квартирография");
            var message = "Назначение заполнено у " + result.Rooms + " помещений";
            if (withoutPurpose > 0)
                message += ". Имя есть в матрице, но без ФН: " + withoutPurpose;
            if (result.Skipped > 0)
                message += ". Заблокировано: " + result.Skipped;
            // At most four missing parameter names are listed in the status line.
            if (result.MissingParameters.Count > 0)
                message += ". Нет параметров: " + string.Join(", ", result.MissingParameters.Take(4));
            Say(message);
            Toast("Заполнено: " + result.Rooms);
            // Reload runs after the status text is set, once the document has been written.
            Reload();
        }

        /// <summary>
        /// Wires the panel subscriptions once, on the first read of a panel property. The flag is
        /// set before anything is wired, because RecountCheckKinds notifies HasCheckKinds, whose
        /// getter calls this method again. That nested call must return at once. The handlers are
        /// never removed.
        /// </summary>
        private void EnsureStagePanels()
        {
            if (_stagePanelsReady)
                return;
            _stagePanelsReady = true;
            Issues.CollectionChanged += (s, e) => RecountCheckKinds();
            Tables.CollectionChanged += (s, e) => RebuildTableChips();
            PropertyChanged += OnStagePanelProperty;
            CalcRunCommand = new RelayCommand(_ => CalcRun(), _ => CanCalcRun());
            RecountCheckKinds();
            RebuildTableChips();
        }

        /// <summary>
        /// Turns a change in a base property into notifications for the panel properties derived
        /// from it. A change of table target, or of whether the selected table is enabled,
        /// refreshes every chip before the targets text.
        /// </summary>
        private void OnStagePanelProperty(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(PreClean):
                    Notify(nameof(PreCleanNone));
                    Notify(nameof(PreCleanWithId));
                    Notify(nameof(PreCleanAll));
                    break;
                case nameof(IssuesEmptyText):
                    Notify(nameof(CheckPanelEmptyText));
                    break;
                case nameof(StaleCount):
                    Notify(nameof(CalcStaleText));
                    break;
                case nameof(CheckedCount):
                    Notify(nameof(CalcCheckedText));
                    break;
                case nameof(SelectedTableEnabled):
                case nameof(TableTarget):
                    foreach (var chip in _tableChips)
                        chip.Refresh();
                    Notify(nameof(ClassifyTargetsText));
                    break;
            }
        }

        /// <summary>
        /// Reading this, as a binding does, triggers the one-time panel wiring. The same holds for
        /// every getter here that calls EnsureStagePanels.
        /// </summary>
        public ObservableCollection<CheckKindCount> CheckKindCounts
        {
            get
            {
                EnsureStagePanels();
                return _checkKinds;
            }
        }

        public bool HasCheckKinds
        {
            get
            {
                EnsureStagePanels();
                return _checkKinds.Count > 0;
            }
        }

        /// <summary>
        /// Tells apart "checked, nothing found" from "not checked yet" through _checked.
        /// </summary>
        public string CheckPanelEmptyText => _checked ? "Замечаний нет." : "Проверка ещё не запускалась.";

        /// <summary>
        /// Rebuilt from scratch on every change to Issues. Each CheckGroups entry supplies a label
        /// (Item1), a set of issue kinds (Item2) and a third value that is passed through (Item3).
        /// Only groups with at least one issue get a row. An issue whose kind belongs to several
        /// groups is counted in each of them.
        /// </summary>
        private void RecountCheckKinds()
        {
            _checkKinds.Clear();
            foreach (var group in CheckGroups)
            {
                var count = Issues.Count(r => group.Item2.Contains(r.Issue.Kind));
                if (count > 0)
                    _checkKinds.Add(new CheckKindCount(group.Item1, count, group.Item3));
            }
            Notify(nameof(HasCheckKinds));
        }

        /// <summary>
        /// Radio-style binding: setting true selects the mode, and setting false is ignored. A
        /// radio being unchecked therefore never resets PreClean. The other two flags learn of the
        /// change from OnStagePanelProperty.
        /// </summary>
        public bool PreCleanNone
        {
            get => PreClean == PreCleanMode.None;
            set { if (value) PreClean = PreCleanMode.None; }
        }

        public bool PreCleanWithId
        {
            get => PreClean == PreCleanMode.WithId;
            set { if (value) PreClean = PreCleanMode.WithId; }
        }

        public bool PreCleanAll
        {
            get => PreClean == PreCleanMode.All;
            set { if (value) PreClean = PreCleanMode.All; }
        }

        /// <summary>
        /// Same radio pattern, but _calcTarget is a plain field, so SetCalcTarget raises the
        /// notifications itself.
        /// </summary>
        public bool CalcTargetAll
        {
            get => _calcTarget == CalcTarget.All;
            set { if (value) SetCalcTarget(CalcTarget.All); }
        }

        public bool CalcTargetStale
        {
            get => _calcTarget == CalcTarget.Stale;
            set { if (value) SetCalcTarget(CalcTarget.Stale); }
        }

        public bool CalcTargetChecked
        {
            get => _calcTarget == CalcTarget.Checked;
            set { if (value) SetCalcTarget(CalcTarget.Checked); }
        }

        private void SetCalcTarget(CalcTarget target)
        {
            _calcTarget = target;
            Notify(nameof(CalcTargetAll));
            Notify(nameof(CalcTargetStale));
            Notify(nameof(CalcTargetChecked));
            // Makes WPF ask CanCalcRun again, since the target decides whether the run button is
            // enabled.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Refreshed through OnStagePanelProperty whenever StaleCount changes.
        /// </summary>
        public string CalcStaleText => "только устаревшие: " + StaleCount.ToString(CultureInfo.CurrentCulture);

        public string CalcCheckedText => "отмеченные в таблице: " + CheckedCount.ToString(CultureInfo.CurrentCulture);

        /// <summary>
        /// The setter is private and used only by EnsureStagePanels. The getter makes sure the
        /// command exists before it is returned.
        /// </summary>
        public ICommand CalcRunCommand
        {
            get
            {
                EnsureStagePanels();
                return _calcRunCommand;
            }
            private set => _calcRunCommand = value;
        }

        /// <summary>
        /// A run on stale or checked rows needs at least one such row. A run on all rows is always
        /// allowed.
        /// </summary>
        private bool CanCalcRun()
        {
            switch (_calcTarget)
            {
                case CalcTarget.Stale:
                    return StaleCount > 0;
                case CalcTarget.Checked:
                    return CheckedCount > 0;
                default:
                    return true;
            }
        }

        private void CalcRun()
        {
            switch (_calcTarget)
            {
                case CalcTarget.Stale:
                    // Stale rows that are part of a conflict are left out of the recalculation.
                    RecalcRows(_allRows.Where(r => r.IsStale && !r.IsConflictPart).ToList());
                    break;
                case CalcTarget.Checked:
                    RecalcChecked();
                    break;
                default:
                    Calculate();
                    break;
            }
        }

        public ObservableCollection<ClassifyTableChip> ClassifyTableChips
        {
            get
            {
                EnsureStagePanels();
                return _tableChips;
            }
        }

        public bool HasTableChips
        {
            get
            {
                EnsureStagePanels();
                return _tableChips.Count > 0;
            }
        }

        /// <summary>
        /// Reading this also triggers the panel wiring, through HasTableChips.
        /// </summary>
        public bool NoTableChips => !HasTableChips;

        /// <summary>
        /// Recreates every chip on any change to Tables, with no attempt at incremental updates.
        /// Each chip gets OnTableChipChanged as its callback. The foreach casts each item to
        /// ClassificationTable.
        /// </summary>
        private void RebuildTableChips()
        {
            _tableChips.Clear();
            foreach (ClassificationTable table in Tables)
                _tableChips.Add(new ClassifyTableChip(table, OnTableChipChanged));
            Notify(nameof(HasTableChips));
            Notify(nameof(NoTableChips));
            Notify(nameof(ClassifyTargetsText));
        }

        /// <summary>
        /// A change on any chip can alter the selected table's enabled state and the targets
        /// summary, so both are notified.
        /// </summary>
        private void OnTableChipChanged()
        {
            Notify(nameof(SelectedTableEnabled));
            Notify(nameof(ClassifyTargetsText));
        }
    }
}
