/*
 * Runs one chosen check against the open Revit document and shows its findings as rows in a
 * grouped, filterable WPF list. Run calls ModelCheckService and then Present, which merges the new
 * issues into Items by a key built from the group and the sorted element numbers, so rows that
 * persist keep their view models. AfterRowsChanged then rebuilds the category choices, refreshes
 * the view only when it must, and raises every derived property. Between runs, ModelChanged takes
 * model edits: it strips deleted Ids from rows, rechecks the changed elements for the mirrored and
 * empty-mark checks, and marks the list stale for the other checks. Selecting, deleting extra
 * duplicates and exporting all work on the rows that ItemsView currently lets through.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Dialogs;
using AlraDex.Core.Elements;
using AlraDex.Core.Export;
using AlraDex.Core.Telemetry;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.ModelCheck.Models;
using AlraDex.ModelCheck.Services;
using Microsoft.Win32;

namespace AlraDex.ModelCheck.ViewModels
{
    /// <summary>Display state for the model checks window.</summary>
    public class ModelCheckViewModel : System.ComponentModel.INotifyPropertyChanged, IWatchesModel, IWatchRelevance
    {
        private const string DialogTitle = "AlraDex: Проверки модели";
        /// <summary>
        /// Describe appends this after the count line whenever _stale is set.
        /// </summary>
        private const string StaleNote = "Список мог устареть: модель изменилась. Нажмите «Обновить».";

        /// <summary>
        /// May be null, and then _doc is null too; Run then only reports that no model is open, and
        /// ModelChanged ignores every change.
        /// </summary>
        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        /// <summary>
        /// Hides the toast 2.5 seconds after the most recent Toast call.
        /// </summary>
        private readonly DispatcherTimer _toastTimer;

        // the last result of a run; null until the first run
        private CheckResult _result;
        // whether the open list still matches the model
        private bool _stale;
        // set when rows changed their text or their group; AfterRowsChanged
        // turns them into one refresh of the view
        private bool _refilter;
        private bool _regroup;
        // set while the option lists are rebuilt, so the bound selectors
        // do not write their momentary values back
        private bool _syncing;

        // which check to run; every number shown is about this one,
        // and switching it runs that check against the open model
        private CheckKind _kind;

        // the text parameter probed for empty marks, by name; the built-in
        // Mark among them; only meaningful for the empty-mark check
        private string _markParam;
        // the Mark parameter itself, which is not one of the text parameters
        private const string BuiltInMark = "Марка (встроенный)";

        /// <summary>The text parameters an empty-mark check can probe.</summary>
        public ObservableCollection<string> MarkParams { get; } = new ObservableCollection<string>();

        // what the list shows, and only that
        private string _searchText = string.Empty;
        /// <summary>
        /// Null means all categories, which matches the null-valued first entry of CategoryOptions.
        /// </summary>
        private string _categoryFilter;
        /// <summary>
        /// Run resets this, and DeleteExtras sets it after its own Run call, so it is true only
        /// right after a deletion that removed at least one element.
        /// </summary>
        private bool _justDeleted;
        private string _statusText = string.Empty;
        private string _toastMessage;
        private bool _toastVisible;

        /// <summary>
        /// Nothing is checked here: the rows stay empty until Run is called or Kind or MarkParam
        /// changes.
        /// </summary>
        public ModelCheckViewModel(UIDocument uidoc, CheckKind kind)
        {
            _uidoc = uidoc;
            _doc = uidoc?.Document;
            _kind = kind;

            Items = new ObservableCollection<IssueViewModel>();
            // The default view is shared per collection, so any control bound to Items directly
            // sees the same filter and grouping.
            ItemsView = System.Windows.Data.CollectionViewSource.GetDefaultView(Items);
            // The filter is consulted again on each Refresh, which is why filter changes call
            // Refilter.
            ItemsView.Filter = Filter;
            // Rows with the same Group value form one group in the displayed list.
            ItemsView.GroupDescriptions.Add(new PropertyGroupDescription("Group"));

            CategoryOptions = new ObservableCollection<Option<string>>
            {
                new Option<string>(null, "все категории"),
            };
            // One option per entry of CheckInfo.All, fixed for the life of the window.
            CheckOptions = CheckInfo.All.Select(i => new Option<CheckKind>(i.Kind, i.Title)).ToList();

            RunCommand = new RelayCommand(_ => Run());
            ShowCommand = new RelayCommand(o => Show(o as IssueViewModel));
            // These CanExecute tests are re-asked when AfterRowsChanged invalidates the command
            // requery.
            SelectAllCommand = new RelayCommand(_ => SelectVisible(), _ => Items.Count > 0);
            DeleteCommand = new RelayCommand(_ => DeleteExtras(), _ => RemovableTotal > 0);
            ExportCommand = new UiCommand(_ => Export(), _ => Items.Count > 0);
            ClearSearchCommand = new UiCommand(_ => SearchText = string.Empty);

            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            // Each tick stops the timer, so the toast hides once rather than on every interval.
            _toastTimer.Tick += (s, e) =>
            {
                var timer = s as DispatcherTimer;
                if (timer != null) timer.Stop();
                ToastVisible = false;
            };
        }

        /// <summary>The window that owns this model.</summary>
        public System.Windows.Window OwnerWindow { get; set; }

        // ---- list ------------------------------------------------------------

        public ObservableCollection<IssueViewModel> Items { get; }

        /// <summary>The list as displayed: grouped by category, with a free-text filter.</summary>
        public ICollectionView ItemsView { get; }

        public ObservableCollection<Option<string>> CategoryOptions { get; }
        public List<Option<CheckKind>> CheckOptions { get; }

        public ICommand RunCommand { get; }
        public ICommand ShowCommand { get; }
        public ICommand SelectAllCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand ExportCommand { get; }
        public ICommand ClearSearchCommand { get; }

        // ---- the check -------------------------------------------------------

        public CheckKind Kind
        {
            get { return _kind; }
            set
            {
                // Set returns false for an equal value, so picking the check that is already
                // chosen neither notifies nor runs it again.
                if (!Set(ref _kind, value)) return;

                OnChanged(nameof(IsNoMark));
                OnChanged(nameof(Info));
                OnChanged(nameof(Title));
                OnChanged(nameof(Hint));
                OnChanged(nameof(EmptyText));
                OnChanged(nameof(IsDuplicates));
                // The new check is not run inside the setter; it goes through RevitQueue.Post with
                // the owner window.
                RevitQueue.Post(OwnerWindow, app => Run(), "проверка модели");
            }
        }

        /// <summary>
        /// Looked up from _kind on each access, so Title, Hint and EmptyText follow Kind without
        /// their own fields.
        /// </summary>
        public CheckInfo Info => CheckInfo.Get(_kind);
        public string Title => Info.Title;
        public string Hint => Info.LongDescription;
        public string EmptyText => Info.EmptyText;
        public bool IsDuplicates => _kind == CheckKind.Duplicates;
        public bool IsNoMark => _kind == CheckKind.NoMark;

        public string MarkParam
        {
            get { return _markParam; }
            set
            {
                // While the option list is rebuilt the selector can push null; ignoring it keeps
                // the chosen parameter.
                if (_syncing && value == null) return;
                // Only a real change of parameter posts a new run.
                if (Set(ref _markParam, value))
                    RevitQueue.Post(OwnerWindow, app => Run(), "проверка модели");
            }
        }

        // the parameter name the service probes; null means the built-in Mark
        private string MarkName => IsNoMark && _markParam != BuiltInMark ? _markParam : null;

        /// <summary>
        /// Fills the parameter list once, and only while the empty-mark check is chosen; the
        /// built-in Mark always comes first, and a name equal to it is not added twice.
        /// </summary>
        private void LoadMarkParams()
        {
            if (!IsNoMark || MarkParams.Count > 0) return;

            // If reading the names fails, the list keeps what was added so far, at least the
            // built-in Mark, and the check still runs.
            try
            {
                MarkParams.Add(BuiltInMark);
                foreach (string name in ModelCheckService.TextParameterNames(_doc))
                {
                    if (name != BuiltInMark) MarkParams.Add(name);
                }
            }
            catch
            {
            }

            // The field is set directly rather than through the setter, so the default choice only
            // notifies the selector and posts no second run.
            if (_markParam == null)
            {
                _markParam = BuiltInMark;
                OnChanged(nameof(MarkParam));
            }
        }

        /// <summary>
        /// Runs on the calling thread: status text first, a UI pump so it draws, the service call
        /// inside a telemetry scope, then Present, clearing the stale flag, and the final status
        /// line. On failure it returns before Present, so the previous rows, _result and _stale
        /// stay as they were.
        /// </summary>
        public void Run()
        {
            if (_doc == null)
            {
                StatusText = "Нет открытой модели.";
                return;
            }

            // Must come before MarkName is read, so a first empty-mark run already has its
            // parameter chosen.
            LoadMarkParams();
            StatusText = "Проверяю модель…";
            // DeleteExtras sets this again after calling Run, so resetting it here does not hide a
            // deletion that just happened.
            JustDeleted = false;
            PumpUi();

            CheckResult result;
            using (var scope = Telemetry.Act("ModelCheck", "modelcheck.run." + _kind, null))
            {
                try
                {
                    result = ModelCheckService.Run(_doc, _kind, MarkName);
                }
                catch (Exception ex)
                {
                    scope.Fail(ex);
                    StatusText = "Проверка не прошла: " + RevitErrors.Explain(ex);
                    TelretiaDialog.Message(OwnerWindow, "Проверка не прошла.\n\n" + RevitErrors.Explain(ex), DialogTitle);
                    return;
                }
                // The scope records the number of findings as its outcome.
                scope.Ok(result.Issues.Count);
            }

            Present(result);
            // The list counts as current again only after a successful run.
            _stale = false;
            OnChanged(nameof(IsStale));
            ModelWatch.Reloaded(OwnerWindow);

            // Reads _result, which Present has just set; for example 3 issues touching 7 elements
            // out of 500 scanned give the three-part count line.
            StatusText = _result.Issues.Count == 0
                ? Info.EmptyText + "  Просмотрено элементов: " + _result.Scanned + "."
                : "Найдено: " + _result.Issues.Count + " · элементов затронуто: " + _result.ElementCount
                  + " · просмотрено: " + _result.Scanned;
        }

        /// <summary>
        /// RowSync.Merge pairs existing rows with the new issues by KeyOf; issues without a row get
        /// a new IssueViewModel, and paired rows are updated in place through Take.
        /// </summary>
        private void Present(CheckResult result)
        {
            _result = result;
            List<IssueViewModel> rows = RowSync.Merge(
                Items,
                result.Issues,
                row => KeyOf(row.Issue),
                KeyOf,
                issue => new IssueViewModel(issue),
                Take);
            // The merged row list is written into Items, and AfterRowsChanged then handles
            // categories, refresh and notifications.
            RowSync.Apply(Items, rows);
            AfterRowsChanged();
        }

        /// <summary>
        /// Update's result marks the filter for re-evaluation, and its out value marks the
        /// grouping; AfterRowsChanged consumes and clears both flags.
        /// </summary>
        private void Take(IssueViewModel row, CheckIssue issue)
        {
            bool regrouped;
            if (row.Update(issue, out regrouped)) _refilter = true;
            if (regrouped) _regroup = true;
        }

        /// <summary>
        /// The Ids are sorted numerically, so the same elements in any order give one key; a group
        /// "A" with Ids 12 and 5 gives "A|5,12", and a null group counts as empty.
        /// </summary>
        private static string KeyOf(CheckIssue issue)
        {
            return (issue.Group ?? string.Empty) + "|"
                + string.Join(",", issue.Ids.Select(ElementIds.Number).OrderBy(n => n));
        }

        /// <summary>
        /// The view is refreshed only when the chosen category was dropped, a row changed its
        /// group, or a row changed its text while a filter is active; edited text cannot change
        /// what shows when nothing is filtered.
        /// </summary>
        private void AfterRowsChanged()
        {
            bool filterCleared = SyncCategories();
            bool filtering = !string.IsNullOrEmpty(_categoryFilter) || !string.IsNullOrWhiteSpace(_searchText);
            if (filterCleared || _regroup || (_refilter && filtering))
                ItemsView.Refresh();

            // The flags are cleared after each pass, so they only describe changes since the last
            // one.
            _refilter = false;
            _regroup = false;

            OnChanged(nameof(CountText));
            OnChanged(nameof(HasIssues));
            OnChanged(nameof(NothingFound));
            OnChanged(nameof(RemovableTotal));
            OnChanged(nameof(DuplicateShapes));
            OnChanged(nameof(IsStale));
            // Lets WPF re-ask the commands' CanExecute, since the row count and removable total
            // may have changed.
            CommandManager.InvalidateRequerySuggested();
        }

        // the category choices follow the rows; a chosen category that is gone
        // is dropped, which is reported so the view gets refreshed
        private bool SyncCategories()
        {
            // Empty categories are left out, so rows without one show only under all categories.
            List<string> names = Items.Select(i => i.Issue.Category)
                .Where(c => !string.IsNullOrEmpty(c))
                .Distinct()
                .OrderBy(c => c)
                .ToList();

            // Existing option objects are reused, so the bound selector keeps the same instances
            // for unchanged entries.
            var options = new List<Option<string>>
            {
                CategoryOptions.FirstOrDefault(o => o.Value == null) ?? new Option<string>(null, "все категории"),
            };
            foreach (string name in names)
            {
                options.Add(CategoryOptions.FirstOrDefault(o => o.Value == name) ?? new Option<string>(name, name));
            }

            // While the options are applied, the CategoryFilter setter ignores whatever the
            // selector writes back.
            _syncing = true;
            try { RowSync.Apply(CategoryOptions, options); }
            finally { _syncing = false; }

            bool cleared = false;
            // The field is cleared directly; the notification that follows pushes the value to the
            // selector after the rebuild.
            if (_categoryFilter != null && !names.Contains(_categoryFilter))
            {
                _categoryFilter = null;
                cleared = true;
            }
            // Raised even when the value is unchanged, so the selector shows the current choice
            // again after its items were replaced.
            OnChanged(nameof(CategoryFilter));
            return cleared;
        }

        // lets the status line draw before the check takes the thread
        private static void PumpUi()
        {
            try
            {
                // Invoking an empty action at Background priority returns only after
                // higher-priority work such as rendering has been processed; any failure is
                // ignored and the status just may not draw in time.
                Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
            }
            catch
            {
            }
        }

        public string SearchText
        {
            get { return _searchText; }
            set
            {
                // Null is stored as an empty string, so Filter never meets null.
                if (Set(ref _searchText, value ?? string.Empty))
                    Refilter();
            }
        }

        public string CategoryFilter
        {
            get { return _categoryFilter; }
            set
            {
                // Writes from the selector during an option rebuild are ignored.
                if (_syncing) return;
                if (Set(ref _categoryFilter, value)) Refilter();
            }
        }

        /// <summary>
        /// A row passes when its category matches the chosen one (if any) and the trimmed search
        /// text appears in its SearchBlob, ignoring case; a search of only spaces filters nothing,
        /// and " wall " still matches a blob containing "Wall".
        /// </summary>
        private bool Filter(object candidate)
        {
            var row = candidate as IssueViewModel;
            if (row == null) return false;

            if (!string.IsNullOrEmpty(_categoryFilter) && row.Issue.Category != _categoryFilter) return false;

            if (!string.IsNullOrWhiteSpace(_searchText)
                && row.SearchBlob.IndexOf(_searchText.Trim(), StringComparison.OrdinalIgnoreCase) < 0)
                return false;

            return true;
        }

        /// <summary>
        /// CountText and DuplicateShapes both count visible rows, so they are raised with every
        /// refresh.
        /// </summary>
        private void Refilter()
        {
            ItemsView.Refresh();
            OnChanged(nameof(CountText));
            OnChanged(nameof(DuplicateShapes));
        }

        public bool HasIssues => Items.Count > 0;
        public bool IsStale => _stale;

        /// <summary>The shape classes of the rows currently shown.</summary>
        public DuplicateShape DuplicateShapes
        {
            // ORs the shape flags of the visible rows; with nothing visible it stays None.
            get
            {
                DuplicateShape all = DuplicateShape.None;
                foreach (IssueViewModel row in ItemsView.Cast<IssueViewModel>())
                    all |= row.Issue.Shape;
                return all;
            }
        }

        public bool JustDeleted
        {
            get { return _justDeleted; }
            private set { Set(ref _justDeleted, value); }
        }

        /// <summary>
        /// Tells an empty result apart from no run yet, when _result is still null; rows emptied by
        /// deletions also count as nothing found.
        /// </summary>
        public bool NothingFound => _result != null && Items.Count == 0;

        /// <summary>
        /// The status line without the empty-result sentence it starts with,
        /// shown under the heading when nothing was found.
        /// </summary>
        public string EmptyHint
        {
            // Strips the empty-result sentence, without its trailing period, and then leading
            // periods and spaces; a line that does not start with that sentence is returned whole.
            get
            {
                string line = StatusText ?? string.Empty;
                string stem = Info.EmptyText.TrimEnd('.');
                return line.StartsWith(stem, StringComparison.Ordinal)
                    ? line.Substring(stem.Length).TrimStart('.', ' ')
                    : line;
            }
        }

        /// <summary>«Показано 40 из 7 800», empty until there is anything to show.</summary>
        public string CountText
        {
            get
            {
                // Enumerating the view counts only the rows that pass the filter, for example 40
                // of 7 800.
                if (Items.Count == 0) return string.Empty;
                int shown = ItemsView.Cast<object>().Count();
                return "Показано " + shown + " из " + Items.Count;
            }
        }

        /// <summary>
        /// Sums over all rows, visible or not, while DeleteExtras counts only the visible ones.
        /// </summary>
        public int RemovableTotal => Items.Sum(i => i.Issue.RemovableCount);

        // ---- selecting in Revit ----------------------------------------------

        private void Show(IssueViewModel row)
        {
            // Rows without any element are skipped silently.
            if (row == null || _uidoc == null || row.Issue.Ids.Count == 0) return;

            SelectAndShow(row.Issue.Ids, showMessage: "Показано элементов: ");
        }

        private void SelectVisible()
        {
            // An element shared by several visible rows is selected once, because ElementId
            // compares by value.
            var ids = ItemsView.Cast<IssueViewModel>()
                .SelectMany(i => i.Issue.Ids)
                .Distinct()
                .ToList();
            if (ids.Count == 0) return;

            SelectAndShow(ids, showMessage: "Выделено элементов: ");
        }

        private void SelectAndShow(List<ElementId> ids, string showMessage)
        {
            // the list was built from the model; one that has changed names Ids
            // that are no longer there, and even zooming onto nothing is an error
            var alive = ids.Where(Exists).ToList();
            if (alive.Count == 0)
            {
                StatusText = "Элементов этой находки в модели больше нет. Нажмите «Обновить».";
                return;
            }

            try
            {
                // ShowElements runs inside the suppression scope, which is disposed before the
                // selection is set.
                using (var suppression = new DialogSuppression(_uidoc.Application, null))
                {
                    suppression.Start();
                    _uidoc.ShowElements(alive);
                }
                // Only the Ids still in the model are selected, and the toast counts those.
                _uidoc.Selection.SetElementIds(alive);
                Toast(showMessage + alive.Count);
            }
            catch (Exception ex)
            {
                StatusText = "Не удалось показать: " + RevitErrors.Explain(ex);
            }
        }

        /// <summary>
        /// A lookup that throws counts as a missing element.
        /// </summary>
        private bool Exists(ElementId id)
        {
            try
            {
                var e = _doc.GetElement(id);
                return e != null && e.IsValidObject;
            }
            catch { return false; }
        }

        // ---- deleting the extra copies ---------------------------------------

        private void DeleteExtras()
        {
            // Only rows the filter currently shows are deleted from, and only those that have
            // something removable.
            var issues = ItemsView.Cast<IssueViewModel>().Select(i => i.Issue)
                .Where(i => i.RemovableCount > 0).ToList();

            int count = issues.Sum(i => i.RemovableCount);
            if (count == 0) return;

            bool ok = TelretiaDialog.Confirm(OwnerWindow,
                "Удалить лишние дубликаты: " + count + " шт.?\n\n"
                + "В каждой группе останется один элемент. Действие можно отменить в Revit (Ctrl+Z).",
                DialogTitle);
            if (!ok) return;

            // After the removal the rows no longer match the model, hence the Run that follows.
            RemoveResult result = DuplicateRemover.RemoveExtras(_doc, issues);

            // what is on screen no longer describes the model
            Run();

            // Set after Run, because Run resets it.
            JustDeleted = result.Deleted > 0;
            if (result.Failures.Count == 0)
            {
                Toast("Удалено: " + result.Deleted);
                return;
            }

            // At most ten failures are listed; with 13 failures the text lists ten and then adds a
            // line for the remaining 3.
            string detail = "Удалено: " + result.Deleted + "\n"
                          + "Не удалось: " + result.Failures.Count + "\n\n"
                          + string.Join("\n", result.Failures.Take(10));
            if (result.Failures.Count > 10) detail += "\n… и ещё " + (result.Failures.Count - 10);

            TelretiaDialog.Message(OwnerWindow, detail, DialogTitle);
        }

        // joins the ids with spaces into pieces no longer than the limit
        private static List<string> IdChunks(IEnumerable<string> ids, int limit)
        {
            // Greedy packing: an Id joins the current piece while the piece plus a space plus the
            // Id fits the limit. With limit 5, "1", "22", "333" give "1 22" (4 characters), then 4
            // + 1 + 3 = 8 exceeds 5, so "333" starts a new piece. An Id longer than the limit sits
            // alone in its own piece, and an empty input gives one empty piece, so each finding
            // yields at least one row.
            var chunks = new List<string>();
            var current = new System.Text.StringBuilder();
            foreach (string id in ids)
            {
                if (current.Length > 0 && current.Length + 1 + id.Length > limit)
                {
                    chunks.Add(current.ToString());
                    current.Clear();
                }
                if (current.Length > 0) current.Append(' ');
                current.Append(id);
            }
            chunks.Add(current.ToString());
            return chunks;
        }

        private void Export()
        {
            // Exports what the filter currently shows, not every row.
            var issues = ItemsView.Cast<IssueViewModel>().ToList();
            if (issues.Count == 0) return;

            var dialog = new SaveFileDialog
            {
                Title = "Куда сохранить список",
                Filter = "Книга Excel (*.xlsx)|*.xlsx|CSV (*.csv)|*.csv",
                FileName = SafeFileName(Info.Title),
            };
            // ShowDialog returns a nullable bool; only an explicit true goes on.
            if (dialog.ShowDialog() != true) return;

            var headers = new List<string> { "Категория", "Находка", "Подробности", "Элементов", "Id элементов" };
            var rows = new List<IList<string>>();
            foreach (var i in issues)
            {
                // a cell holds at most 32 767 characters, so a long Id list
                // continues on further rows
                var chunks = IdChunks(i.Issue.Ids.Select(ModelCheckService.IdText), 32000);
                // Continuation rows repeat category and title, and leave the element count empty
                // so that totals are not counted twice.
                for (int k = 0; k < chunks.Count; k++)
                {
                    rows.Add(new List<string>
                    {
                        i.Issue.Category,
                        i.Issue.Title,
                        k == 0 ? i.Issue.Detail : "продолжение списка Id, часть " + (k + 1),
                        k == 0 ? i.Issue.Ids.Count.ToString() : string.Empty,
                        chunks[k],
                    });
                }
            }

            try
            {
                // Any name not ending in .csv, whatever its case, is written as xlsx.
                if (dialog.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                    TableWriter.WriteCsv(headers, rows, dialog.FileName);
                else
                    TableWriter.WriteXlsx(Info.Title, headers, rows, dialog.FileName);

                Toast("Выгружено находок: " + issues.Count);
            }
            catch (Exception ex)
            {
                TelretiaDialog.Message(OwnerWindow, "Не удалось записать файл.\n\n" + RevitErrors.Explain(ex),
                    DialogTitle);
            }
        }

        private static string SafeFileName(string name)
        {
            // Every character the file system forbids becomes a dash, so "A/B" becomes "A-B"; a
            // null title falls back to a fixed name.
            string text = name ?? "Проверка";
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) text = text.Replace(c, '-');
            return text;
        }

        // ---- status and toast ------------------------------------------------

        public string StatusText
        {
            get { return _statusText; }
            // EmptyHint is derived from this text, so it is raised along with it.
            private set { if (Set(ref _statusText, value)) OnChanged(nameof(EmptyHint)); }
        }

        public string ToastMessage
        {
            get { return _toastMessage; }
            private set { Set(ref _toastMessage, value); }
        }

        public bool ToastVisible
        {
            get { return _toastVisible; }
            private set { Set(ref _toastVisible, value); }
        }

        /// <summary>
        /// Stopping before starting restarts the interval, so back-to-back toasts each stay the
        /// full time after the latest one.
        /// </summary>
        private void Toast(string message)
        {
            ToastMessage = message;
            ToastVisible = true;
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        /// <summary>
        /// Stops the timer, so a pending tick does not fire after the window is closed.
        /// </summary>
        public void OnWindowClosed() => _toastTimer.Stop();

        // ---- INotifyPropertyChanged -------------------------------------------

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

        /// <summary>
        /// Returns whether the value changed; callers use that to decide on reruns and refreshes.
        /// CallerMemberName fills in the calling property's name.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnChanged(name);
            return true;
        }

        // ---- watching the model ----------------------------------------------

        public WatchMode WatchMode => WatchMode.Immediately;
        public bool WatchOwnEdits => false;

        // until the first running there is nothing to go stale from
        public bool Matters(ModelChange change)
        {
            if (change == null || _result == null) return false;
            // A change to the whole model always matters.
            if (change.Whole) return true;

            // a text parameter the document gained or lost changes what the
            // empty-mark check can probe
            if (IsNoMark && change.Touches(typeof(ParameterElement))) return true;

            // a listed element being deleted changes the rows that carry it
            if (change.HasDeleted && Items.Any(row => change.DeletedAny(row.Issue.Ids))) return true;

            // For warnings and duplicates a list that is already stale gains nothing from another
            // notice.
            switch (_kind)
            {
                case CheckKind.Mirrored:
                    return change.Touches(typeof(FamilyInstance));

                case CheckKind.NoMark:
                    // For the empty-mark check any changed model instance may gain or lose its
                    // mark.
                    return ModelIds(change).Count > 0;

                case CheckKind.Warnings:
                    return !_stale && WarningsTouched(change);

                case CheckKind.Duplicates:
                    return !_stale && DuplicatesTouched(change);

                default:
                    return false;
            }
        }

        /// <summary>
        /// Order matters: Matters gates the change, parameter names are merged, deleted Ids leave
        /// the rows, then the chosen check either rechecks elements or marks the list stale;
        /// AfterRowsChanged and Describe then rewrite the view and status line.
        /// </summary>
        public void ModelChanged(ModelChange change)
        {
            if (_doc == null || !Matters(change)) return;

            // a new or removed text parameter is a new field to look at,
            // and the list built before it goes stale
            if (IsNoMark && !change.Whole && change.Touches(typeof(ParameterElement)))
            {
                // Only the choices grow; the picked parameter is kept and the rows are marked
                // stale rather than rechecked.
                MergeMarkParams();
                _stale = true;
            }

            // Deleted Ids go first, so rechecked rows and counts never name removed elements.
            DropDeleted(change);

            if (change.Whole)
            {
                // A whole-model change only marks the list stale; rows change only through the
                // deletions above.
                _stale = true;
            }
            else
            {
                switch (_kind)
                {
                    case CheckKind.Mirrored:
                    case CheckKind.NoMark:
                        RecheckElements(change);
                        break;

                    case CheckKind.Warnings:
                        if (WarningsTouched(change)) _stale = true;
                        break;

                    case CheckKind.Duplicates:
                        if (DuplicatesTouched(change)) _stale = true;
                        break;
                }
            }

            // Deletions and rechecks may have set _refilter or _regroup, and AfterRowsChanged
            // turns them into one refresh.
            AfterRowsChanged();
            Describe();
        }

        private static bool WarningsTouched(ModelChange change)
        {
            // Any added, modified or deleted element may change the warnings, so any of them
            // counts.
            return change.Added.Count > 0 || change.Modified.Count > 0 || change.HasDeleted;
        }

        // whether any changed element is of a kind the duplicate check looks at
        private bool DuplicatesTouched(ModelChange change)
        {
            // An element whose lookup throws is skipped instead of stopping the scan.
            foreach (ElementId id in ModelIds(change))
            {
                Element element;
                try { element = _doc.GetElement(id); } catch { continue; }

                if (ModelCheckService.ConcernsDuplicates(element)) return true;
            }
            return false;
        }

        // the changed model instances, or everything added and modified when
        // the change does not say which of them are model instances
        private static List<ElementId> ModelIds(ModelChange change)
        {
            // ChangedOf narrows the added and modified elements to the given instance set when the
            // change provides one.
            return change.ModelInstances == null
                ? change.Added.Concat(change.Modified).ToList()
                : change.ChangedOf(change.ModelInstances);
        }

        // deleted elements leave the rows that carried them; a row left with
        // too few elements leaves the list
        private void DropDeleted(ModelChange change)
        {
            // Copying Items lets rows be removed while the loop runs.
            if (!change.HasDeleted) return;

            foreach (IssueViewModel row in Items.ToList())
            {
                List<ElementId> taken = change.DeletedOf(row.Issue.Ids);
                if (taken.Count == 0) continue;

                // Ids are compared by number, so a deleted Id is removed even when it is a
                // different ElementId object.
                var keys = new HashSet<long>(taken.Select(ElementIds.Number));
                row.Issue.Ids.RemoveAll(id => keys.Contains(ElementIds.Number(id)));

                // a duplicate needs two members left to stay a finding
                int floor = _kind == CheckKind.Duplicates ? 2 : 1;
                // Example: a duplicate group of three losing two copies keeps one element, below
                // the floor of two, so its row leaves.
                if (row.Issue.Ids.Count < floor)
                {
                    Items.Remove(row);
                    continue;
                }

                // the title of a duplicate group counts its copies
                if (_kind == CheckKind.Duplicates) ModelCheckService.Retitle(_doc, row.Issue);

                // The row's shown text changed, so the next filter pass must look at it again.
                row.Changed();
                _refilter = true;
            }
        }

        // rows of the changed elements are rebuilt from what those elements
        // now say; one the check no longer calls a problem simply leaves
        private void RecheckElements(ModelChange change)
        {
            // The mirrored check looks only at changed family instances, the empty-mark check at
            // the changed model instances.
            List<ElementId> touched = _kind == CheckKind.Mirrored
                ? change.ChangedOf(typeof(FamilyInstance))
                : ModelIds(change);
            if (touched.Count == 0) return;

            var fresh = new List<CheckIssue>();
            foreach (ElementId id in touched)
            {
                Element e;
                try { e = _doc.GetElement(id); } catch { continue; }
                if (e == null) continue;

                bool unsettled;
                CheckIssue issue = _kind == CheckKind.Mirrored
                    ? ModelCheckService.MirroredIssue(_doc, e as FamilyInstance)
                    : ModelCheckService.NoMarkIssue(_doc, e, MarkName, out unsettled);
                // A null issue means the element is no longer a finding, so no fresh row is
                // produced for it.
                if (issue != null) fresh.Add(issue);
            }

            var touchedKeys = new HashSet<long>(touched.Select(ElementIds.Number));
            // Rows are keyed by the number of their first element and fresh issues by their first
            // Id, so each rechecked element is matched with its old row; the touched numbers tell
            // which rows this pass covers.
            MergeResult<IssueViewModel> plan = RowSync.Merge(
                Items,
                fresh,
                touchedKeys,
                r => ElementKey(r),
                m => ElementIds.Number(m.Ids[0]),
                m => new IssueViewModel(m),
                (r, m) => Take(r, m),
                null);

            // the rows stay ordered by their element
            RowSync.Apply(Items, plan.Rows.OrderBy(r => ElementKey(r)).ToList());
        }

        // a row sorts by the number of its first element
        private static long ElementKey(IssueViewModel row)
        {
            // A row with no Ids sorts before all others.
            return row.Issue.Ids.Count > 0 ? ElementIds.Number(row.Issue.Ids[0]) : long.MinValue;
        }

        // ---- parameters an empty mark can be probed by ------------------------

        // the text parameters the open document has, with Mark first and
        // whatever was already picked kept; fails to nothing, leaving the
        // list as it was
        private void MergeMarkParams()
        {
            // Names are only added here, never dropped, so a parameter that has gone stays listed;
            // the built-in Mark comes first and the rest are sorted by current culture, ignoring
            // case.
            List<string> available;

            try { available = ModelCheckService.TextBindingNames(_doc); }
            catch { return; }

            var names = new HashSet<string>(available);
            foreach (string name in MarkParams) names.Add(name);
            names.Remove(BuiltInMark);

            var next = new List<string> { BuiltInMark };
            next.AddRange(names.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase));

            // The chosen name is kept aside and restored after the rebuild, so whatever the
            // selector wrote in between is undone.
            string picked = _markParam;
            _syncing = true;
            try { NameList.Add(MarkParams, next); }
            finally { _syncing = false; }

            _markParam = picked;
            OnChanged(nameof(MarkParam));
        }

        /// <summary>
        /// Counts come from Items as edited by ModelChanged, not from _result, so the scanned count
        /// is left out; four rows with 2, 2, 3 and 1 elements give 4 findings touching 8 elements,
        /// and when stale the line loses its trailing period and gets StaleNote appended.
        /// </summary>
        private void Describe()
        {
            string line = Items.Count == 0
                ? Info.EmptyText
                : "Найдено: " + Items.Count + " · элементов затронуто: " + Items.Sum(i => i.Issue.Ids.Count);

            StatusText = _stale
                ? line.TrimEnd().TrimEnd('.') + ". " + StaleNote
                : line;
        }
    }
}
