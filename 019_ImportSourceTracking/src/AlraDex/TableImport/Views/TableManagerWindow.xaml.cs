/*
 * Lists every view in the Revit document that carries an imported Excel table record, lets the
 * user search, refresh, re-source, open, unlink or delete those tables, and keeps the list in step
 * with the model. Rows live in _all, sorted by view name, and the filtered subset is mirrored into
 * the bound _shown collection, so the same Row objects survive reloads and raise notifications
 * only for values that differ. Model edits arrive through ModelChanged, which merges either a full
 * reload or only the affected view ids, while a DiskCheck polls source files and writes statuses
 * back onto rows. Every Revit edit goes through Work, which posts to RevitQueue behind the one
 * WorkGate; afterwards Reload re-merges the list, restores the selection and composes notes about
 * tables that went away or came back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.Core.Queue;
using AlraDex.Core.Themes;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.TableImport.ViewModels;
using TableImportIcon = ImportSourceTracking.ToolbarIcon;
using TableLink = ImportSourceTracking.ImportRecord;
using TableLinkStatus = ImportSourceTracking.ValidationStatus;
using TableLinkStore = Sheets.ImportRecordStore;
using TableRowViewModel = ImportSourceTracking.ImportViewItem;
using AlraDex.TableImport.Models;
using AlraDex.TableImport.Services;
using WinForms = System.Windows.Forms;

namespace AlraDex.TableImport.Views
{
    /// <summary>
    /// Просмотр и изменение импортированных таблиц. Правки проходят
    /// через <see cref="RevitQueue"/>.
    /// </summary>
    public partial class TableManagerWindow : Window, IWatchesModel, IFollowsRevit
    {
        private const string Title_ = "AlraDex: Импорт из Excel";

        /// <summary>
        /// Passed to DiskCheck as its last argument, next to the forced checks requested after
        /// every reload and merge.
        /// </summary>
        private static readonly TimeSpan FilesEvery = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Одна строка списка. Между перечитываниями список держит те же
        /// объекты, и меняются только отличающиеся свойства.
        /// </summary>
        private sealed class Row : INotifyPropertyChanged
        {
            /// <summary>
            /// Backing field for Status; the other fields back the string properties, which all go
            /// through Set.
            /// </summary>
            private TableLinkStatus _status;
            private string _viewName;
            private string _kindLabel;
            private string _statusText;
            private string _filePath;
            private string _sheetLabel;
            private string _updatedLabel;

            /// <summary>
            /// The view's id number, used as the identity for merging rows, remembering the
            /// selection and matching gone/back notes; Id and View are kept for the Revit calls.
            /// </summary>
            public long Key { get; private set; }
            public ElementId Id { get; private set; }
            public View View { get; private set; }
            public TableLink Link { get; private set; }

            public TableLinkStatus Status
            {
                get { return _status; }
                // The equality check stops a check pass that reports the same status from raising
                // notifications; StatusKey is raised as well because it is computed from Status
                // and has no setter of its own.
                private set { if (_status == value) return; _status = value; Changed("Status"); Changed("StatusKey"); }
            }

            /// <summary>Имя состояния, по которому стоит маркер строки.</summary>
            public string StatusKey { get { return Status.ToString(); } }
            public string ViewName { get { return _viewName; } private set { Set(ref _viewName, value); } }
            public string KindLabel { get { return _kindLabel; } private set { Set(ref _kindLabel, value); } }
            public string StatusText { get { return _statusText; } private set { Set(ref _statusText, value); } }
            public string FilePath { get { return _filePath; } private set { Set(ref _filePath, value); } }
            public string SheetLabel { get { return _sheetLabel; } private set { Set(ref _sheetLabel, value); } }
            public string UpdatedLabel { get { return _updatedLabel; } private set { Set(ref _updatedLabel, value); } }

            /// <summary>Подготовленный набор для поиска: всё разом, без обращений к Revit.</summary>
            public string SearchBlob { get; private set; }

            /// <summary>
            /// Builds the row through the same Fill that later merges use to update it in place, so
            /// a new row and an updated row end up in the same state.
            /// </summary>
            public static Row Of(View view, TableLink link)
            {
                Row row = new Row();
                row.Fill(view, link);
                return row;
            }

            public void Fill(View view, TableLink link)
            {
                View = view;
                Link = link;
                Id = view.Id;
                Key = view.Id.Number();
                ViewName = view.Name;
                KindLabel = TableRowViewModel.KindToText(link.ViewKind);
                // The placeholder is only for display; OpenSourceButton and ReplaceSourceButton
                // read row.Link.FilePath, not this label.
                FilePath = string.IsNullOrWhiteSpace(link.FilePath) ? "файл не указан" : link.FilePath;
                SheetLabel = BuildSheetLabel(link);
                // The import time is stored in UTC and shown in local time with the day.month.year
                // hours:minutes pattern.
                UpdatedLabel = "Обновлено: " + link.ImportedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture);
                // ApplyFilter lower-cases its query the same way, so search is a case-insensitive
                // substring match over view name, displayed path (placeholder included) and raw
                // sheet name; the range is not part of it, so a query like "a1:d20" finds nothing
                // by range.
                SearchBlob = (ViewName + " " + FilePath + " " + (link.SheetName ?? string.Empty)).ToLowerInvariant();
                // Состояние источника меняется своим путём - проверкой файлов;
                // сброс сюда только на первом заполнении строки.
                if (StatusText == null) SetStatus(TableLinkStatus.Unknown);
            }

            /// <summary>Состояние меняется отдельно: проверка файлов крутится сама.</summary>
            public void SetStatus(TableLinkStatus status)
            {
                // Called from the DiskCheck apply callback and from MarkFresh; Status raises its
                // notifications only when the value actually changes.
                Status = status;
                StatusText = TableLink.StatusTextOf(status);
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// The Status setter passes names explicitly; when called through Set, CallerMemberName
            /// supplies the name of the property whose setter called Set, for example ViewName.
            /// </summary>
            private void Changed([CallerMemberName] string name = null)
            {
                // The handler is copied to a local so an unsubscribe between the null test and the
                // call cannot leave a null delegate to invoke.
                PropertyChangedEventHandler changed = PropertyChanged;
                if (changed != null) changed(this, new PropertyChangedEventArgs(name));
            }

            private void Set(ref string field, string value, [CallerMemberName] string name = null)
            {
                // Ordinal comparison: a Fill with identical text raises nothing, so reloading
                // unchanged data causes no UI churn.
                if (string.Equals(field, value, StringComparison.Ordinal)) return;
                field = value;
                Changed(name);
            }
        }

        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        /// <summary>
        /// Each checked item pairs a row with the link that row held when the snapshot was taken;
        /// the apply callback receives statuses index by index with those pairs.
        /// </summary>
        private readonly DiskCheck<KeyValuePair<Row, TableLink>, TableLinkStatus> _files;

        /// <summary>
        /// Все строки последнего перечитывания; фильтр поиска работает по
        /// ним, не читая Revit.
        /// </summary>
        private List<Row> _all = new List<Row>();

        /// <summary>
        /// Показанное: источник списка в окне, одна и та же коллекция между
        /// перечитываниями.
        /// </summary>
        private readonly ObservableCollection<Row> _shown = new ObservableCollection<Row>();

        /// <summary>
        /// The same reserve is handed to every RowSync.Merge call, so its record of removed rows
        /// carries over from one reload to the next.
        /// </summary>
        private readonly RowReserve<long, Row> _removed = new RowReserve<long, Row>();

        /// <summary>
        /// Remembers a key by view number; Next is consulted after every merge, and Forget runs
        /// when the user picks a row.
        /// </summary>
        private readonly ChoiceKeeper<long> _selection = new ChoiceKeeper<long>();

        /// <summary>
        /// Two separate notices: views deleted from the model, and views that still exist but lost
        /// their table record; Told and ModelChanged choose between them with Vanished.
        /// </summary>
        private readonly GoneNotice<long> _toldDeleted = ReturnNotes.Notice();
        private readonly GoneNotice<long> _toldUnlinked = ReturnNotes.Notice();

        /// <summary>Правки окна ведёт одна очередь: вторая ждала бы первую молча.</summary>
        private readonly WorkGate _edits = new WorkGate();

        /// <summary>
        /// True from a Refresh-all click until the forced file check calls back;
        /// UpdateButtonsEnabled counts it as busy so no other edit starts in between.
        /// </summary>
        private bool _refreshAllWaiting;

        /// <summary>
        /// A "came back" note composed by Reload but not yet shown; Lead prepends it to the next
        /// message and clears it.
        /// </summary>
        private string _backUnsaid;

        /// <summary>
        /// One timer for the toast; ShowToast stops the previous timer so it cannot hide a newer
        /// message early.
        /// </summary>
        private DispatcherTimer _toastTimer;

        public TableManagerWindow(UIDocument uidoc)
        {
            // The theme is set up before InitializeComponent loads the XAML.
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            _uidoc = uidoc;
            _doc = uidoc.Document;
            // A failure to render the icon is ignored and the window opens without it.
            try { Icon = TableImportIcon.RenderIcon(32); } catch { }
            // Button states are re-evaluated every time the edit gate changes.
            _edits.Changed += UpdateButtonsEnabled;
            // Arguments in order: a snapshot of rows that have a link (read from _all at check
            // time, so it always sees the latest merge), the per-link check,
            // TableLinkStatus.Missing, the apply callback, and the period. The callback compares
            // by reference: if a Reload during the check refilled a row with a new link, the old
            // pair's Value no longer equals row.Link and that result is dropped.
            _files = new DiskCheck<KeyValuePair<Row, TableLink>, TableLinkStatus>(
                delegate { return _all.Where(delegate (Row r) { return r.Link != null; }).Select(delegate (Row r) { return new KeyValuePair<Row, TableLink>(r, r.Link); }); },
                delegate (KeyValuePair<Row, TableLink> pair) { return pair.Value.CheckSource(); },
                TableLinkStatus.Missing,
                delegate (IList<KeyValuePair<Row, TableLink>> links, IList<TableLinkStatus> statuses)
                {
                    // Строка, перечитанная за время проверки, держит другую связь - её не трогаем.
                    for (int i = 0; i < links.Count; i++)
                        if (ReferenceEquals(links[i].Key.Link, links[i].Value)) links[i].Key.SetStatus(statuses[i]);
                },
                FilesEvery);
            // Stops the file check when the window closes so no later callback writes to rows of a
            // closed window.
            Closed += delegate { _files.Close(); };

            // Bound once; all later updates mutate this same collection instead of replacing it.
            TableList.ItemsSource = _shown;
            // Runs after InitializeComponent because Reload reads TableList and SearchBox.
            Reload();
        }

        /// <summary>
        /// Перечитывает таблицы модели и сверяет с тем, что на экране:
        /// прежние строки обновляются на месте, новые добавляются, пропавшие
        /// убираются, выделение возвращается или переходит тому же виду.
        /// </summary>
        private void Reload(ElementId selectId = null, long own = 0)
        {
            // Captured before the merge so FollowSelection can tell whether the previously
            // selected row dropped out.
            Row before = TableList.SelectedItem as Row;
            // A null scope means the fresh records are the complete set.
            MergeResult<Row> merged = Merge(TableLinkStore.LoadAllRecords(_doc), null);

            ApplyFilter();

            // Lets an edit select the view it just touched; if the current filter hides that view,
            // nothing is selected.
            if (selectId != null)
            {
                long key = selectId.Number();
                Row row = _shown.FirstOrDefault(delegate (Row r) { return r.Key == key; });
                if (row != null) TableList.SelectedItem = row;
            }

            Row picked;
            // own is the key of a row the caller removed itself (RemoveLink and DeleteView pass
            // row.Key); that row is not recorded as gone because the caller shows its own message.
            if (FollowSelection(before, out picked) && before.Key != own) Told(before);
            // The back note is joined to any earlier unsaid note and held until the next Say, Lead
            // or Alive message.
            _backUnsaid = ReturnNotes.Toast(_backUnsaid, Returned(merged, picked));

            UpdateButtonsEnabled();

            ModelWatch.Reloaded(this);
            // Forced so new rows, which start as Unknown, get a real status without waiting for
            // the next period.
            CheckFiles(true);
        }

        /// <summary>
        /// Reload passes every record with a null scope; ModelChanged passes only the links of
        /// changed views, with the numbers of changed and deleted views as scope.
        /// </summary>
        private MergeResult<Row> Merge(IEnumerable<KeyValuePair<View, TableLink>> fresh, ICollection<long> scope)
        {
            MergeResult<Row> merged = RowSync.Merge(_all, fresh, scope,
                delegate (Row r) { return r.Key; },
                delegate (KeyValuePair<View, TableLink> p) { return p.Key.Id.Number(); },
                delegate (KeyValuePair<View, TableLink> p) { return Row.Of(p.Key, p.Value); },
                delegate (Row r, KeyValuePair<View, TableLink> p) { r.Fill(p.Key, p.Value); },
                _removed);
            // Re-sorted after every merge so renamed views move to their new place; null names
            // sort as empty, and case is ignored in the current culture.
            _all = merged.Rows.OrderBy(delegate (Row r) { return r.ViewName ?? string.Empty; }, StringComparer.CurrentCultureIgnoreCase).ToList();
            return merged;
        }

        private bool FollowSelection(Row before, out Row picked)
        {
            long chosen;
            picked = null;
            // True only on `ChoiceStep.Replaced`. A suggested key is selected only while nothing is
            // selected.
            switch (_selection.Next(before != null, before == null ? 0 : before.Key, _all.Select(delegate (Row r) { return r.Key; }), out chosen))
            {
                // Replaced: the selected row dropped out and the choice moved on; the caller
                // records the old row as gone.
                case ChoiceStep.Replaced:
                    return true;
                case ChoiceStep.Returned:
                    // Returned: a remembered key reappeared; it is selected only if the filter
                    // shows it and nothing else is selected.
                    Row hit = _shown.FirstOrDefault(delegate (Row r) { return r.Key == chosen; });
                    if (hit != null && TableList.SelectedItem == null)
                    {
                        TableList.SelectedItem = hit;
                        picked = hit;
                    }
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Запись об уходе: вид, пропавший из Revit, или вид, оставшийся без таблицы.
        /// </summary>
        private void Told(Row row)
        {
            // Vanished decides the bucket: deleted from the model, or still there without its
            // table.
            if (Vanished(row)) _toldDeleted.Gone(row.Key, row.ViewName);
            else _toldUnlinked.Gone(row.Key, row.ViewName);
        }

        private string Returned(MergeResult<Row> merged, Row picked)
        {
            // The picked row gets its own back notes; every other row restored or created by this
            // merge is matched against both notices in bulk.
            string tableBack = null, unlinkedBack = null;
            if (picked != null)
            {
                KeyValuePair<long, string>[] mine = new KeyValuePair<long, string>[] { new KeyValuePair<long, string>(picked.Key, picked.ViewName) };
                tableBack = _toldDeleted.Back(mine).FirstOrDefault();
                unlinkedBack = _toldUnlinked.Back(mine).FirstOrDefault();
            }

            List<KeyValuePair<long, string>> viewsBack = merged.Restored.Concat(merged.Created)
                .Select(delegate (Row r) { return new KeyValuePair<long, string>(r.Key, r.ViewName); }).ToList();
            return ReturnNotes.TablesBack(tableBack, _toldDeleted.Back(viewsBack), unlinkedBack, _toldUnlinked.Back(viewsBack));
        }

        private string Lead()
        {
            // Combines untold gone notes of both kinds with the unsaid back note, then clears the
            // latter so it is shown once.
            string lead = ReturnNotes.Toast(ReturnNotes.TablesGone(_toldDeleted.TakeUntold(), _toldUnlinked.TakeUntold()), _backUnsaid);
            _backUnsaid = null;
            return lead;
        }

        private void Say(string text)
        {
            string lead = Lead();
            string message = ReturnNotes.Toast(lead, text);
            // A message that carries gone/back notes stays 5 seconds, a plain confirmation 2.2.
            if (message != null) ShowToast(message, lead != null ? 5 : 2.2);
        }

        /// <summary>
        /// Имя листа, а с ним и диапазон, когда он задан.
        /// </summary>
        private static string BuildSheetLabel(TableLink link)
        {
            // Example: sheet "Data" with range "A1:D20" gives "Data [A1:D20]"; a blank sheet with
            // that range gives the placeholder followed by " [A1:D20]".
            string sheet = string.IsNullOrWhiteSpace(link.SheetName) ? "лист не указан" : link.SheetName;
            if (!string.IsNullOrWhiteSpace(link.Range)) sheet += " [" + link.Range + "]";
            return sheet;
        }

        private void ApplyFilter()
        {
            // The query is trimmed and lower-cased like SearchBlob; an empty query shows _all
            // itself without copying.
            string query = (SearchBox.Text ?? string.Empty).Trim().ToLowerInvariant();
            List<Row> shown = string.IsNullOrEmpty(query) ? _all : _all.Where(delegate (Row r) { return r.SearchBlob.Contains(query); }).ToList();

            Row selected = TableList.SelectedItem as Row;
            // After _shown is brought in line with the filtered list, the selected row is put back
            // if it is still present but lost the selection during the update.
            RowSync.Apply(_shown, shown);
            if (selected != null && _shown.Contains(selected) && TableList.SelectedItem != selected) TableList.SelectedItem = selected;

            UpdateEmptyState(shown.Count);
            // The counter is blank when there are no tables at all; otherwise, for example, 3
            // matches of 10 give "Показано: 3 из 10".
            CountText.Text = _all.Count == 0 ? string.Empty : "Показано: " + shown.Count + " из " + _all.Count;
        }

        // --- IWatchesModel ---

        public WatchMode WatchMode { get { return WatchMode.Immediately; } }
        /// <summary>
        /// With own edits not watched, the edit methods below call Reload themselves after changing
        /// the model.
        /// </summary>
        public bool WatchOwnEdits { get { return false; } }

        /// <summary>
        /// Handles a model change without reading the whole document unless the change is marked
        /// Whole.
        /// </summary>
        public void ModelChanged(ModelChange change)
        {
            if (_doc == null || change == null) return;
            Row before = TableList.SelectedItem as Row;

            MergeResult<Row> merged;
            if (change.Whole)
            {
                merged = Merge(TableLinkStore.LoadAllRecords(_doc), null);
            }
            else
            {
                // Deletions count only for views currently listed; changed ids are narrowed to
                // views.
                List<ElementId> deleted = change.DeletedOf(_all.Select(delegate (Row r) { return r.Id; }));
                List<ElementId> views = change.ChangedOf(typeof(View));
                // Nothing relevant changed: no merge, no file check, no toast.
                if (deleted.Count == 0 && views.Count == 0) return;
                // Example: view 101 changed and view 205 was deleted, so scope is {101, 205};
                // fresh links can come only from 101, so 205 leaves the list, and 101 leaves it
                // too if it no longer has a record.
                HashSet<long> scope = new HashSet<long>(views.Select(ElementIds.Number));
                scope.UnionWith(deleted.Select(ElementIds.Number));
                merged = Merge(LinksOf(ViewsOf(views)), scope);
            }

            ApplyFilter();

            Row picked;
            bool moved = FollowSelection(before, out picked);
            UpdateButtonsEnabled();

            // Forced so rows created or refilled by this merge get a status promptly.
            CheckFiles(true);

            string tableGone = null;
            // Unlike Reload, the loss of the selected row is shown at once as a toast besides
            // being recorded in a notice.
            if (moved)
            {
                bool vanished = Vanished(before);
                tableGone = ReturnNotes.TableGone(before.ViewName, vanished);
                if (vanished) _toldDeleted.Gone(before.Key, before.ViewName);
                else _toldUnlinked.Gone(before.Key, before.ViewName);
            }

            string msg = ReturnNotes.Toast(tableGone, Returned(merged, picked));
            if (msg != null) ShowToast(msg, 5);
        }

        /// <summary>
        /// Ids that are not views, are no longer valid or throw on lookup are skipped, so one bad
        /// id does not stop the rest.
        /// </summary>
        private List<View> ViewsOf(IEnumerable<ElementId> ids)
        {
            List<View> views = new List<View>();
            foreach (ElementId id in ids)
            {
                try
                {
                    View v = _doc.GetElement(id) as View;
                    if (v != null && v.IsValidObject) views.Add(v);
                }
                catch { }
            }
            return views;
        }

        private static List<KeyValuePair<View, TableLink>> LinksOf(IEnumerable<View> views)
        {
            List<KeyValuePair<View, TableLink>> linked = new List<KeyValuePair<View, TableLink>>();
            foreach (View view in views)
            {
                TableLink link;
                // Templates are never listed, and a view whose record cannot be read is skipped
                // rather than failing the merge.
                try { link = view.IsTemplate ? null : TableLinkStore.LoadRecord(view); }
                catch { continue; }
                if (link != null) linked.Add(new KeyValuePair<View, TableLink>(view, link));
            }
            return linked;
        }

        /// <summary>
        /// A lookup that throws counts as vanished.
        /// </summary>
        private bool Vanished(Row row)
        {
            try
            {
                Element element = _doc.GetElement(row.Id);
                return element == null || !element.IsValidObject;
            }
            catch { return true; }
        }

        public void RevitChanged(RevitChange change)
        {
            // Only changes flagged Returned request a check, and it is not forced.
            if (change != null && change.Returned) CheckFiles();
        }

        // ---------------- фоновая проверка файлов -------------------

        private void CheckFiles(bool force = false, Action then = null)
        {
            _files.Request(force, then);
        }

        // ------------- пустое состояние и кнопки --------------------

        private void UpdateEmptyState(int shown)
        {
            // Three states: no tables at all, tables hidden by the filter, or a visible list.
            bool noneAtAll = _all.Count == 0;
            EmptyAll.Visibility = noneAtAll ? Visibility.Visible : Visibility.Collapsed;
            EmptyFiltered.Visibility = !noneAtAll && shown == 0 ? Visibility.Visible : Visibility.Collapsed;
            TableList.Visibility = shown > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateButtonsEnabled()
        {
            // Open source stays enabled while busy because it only launches a file and goes
            // through no queue.
            bool hasRow = TableList.SelectedItem is Row;
            bool busy = _edits.Busy || _refreshAllWaiting;
            bool actionsEnabled = hasRow && !busy;
            RefreshButton.IsEnabled = actionsEnabled;
            ReplaceSourceButton.IsEnabled = actionsEnabled;
            OpenViewButton.IsEnabled = actionsEnabled;
            RemoveLinkButton.IsEnabled = actionsEnabled;
            DeleteViewButton.IsEnabled = actionsEnabled;
            RefreshAllButton.IsEnabled = !busy;
            OpenSourceButton.IsEnabled = hasRow;
        }

        // ------- общее: правка через очередь с контекстом Revit -------

        /// <summary>
        /// Правка Revit'а через очередь; пока одна правка идёт, вторая не начинается.
        /// </summary>
        private void Work(string what, Action action)
        {
            // A second request while an edit runs is dropped, not queued.
            if (_edits.Busy) return;
            RevitQueue.Post(this, _edits, delegate { action(); }, what);
        }

        private void MarkFresh(IEnumerable<long> keys)
        {
            foreach (long key in keys)
            {
                // Copied so the lambda captures this iteration's key.
                long wanted = key;
                Row row = _all.FirstOrDefault(delegate (Row r) { return r.Key == wanted; });
                // Rows just refreshed are marked Ok at once instead of waiting for the next disk
                // check.
                if (row != null) row.SetStatus(TableLinkStatus.Ok);
            }
        }

        /// <returns>
        /// Вид на месте. Иначе список перечитывается, а пользователь
        /// получает сообщение о пропаже.
        /// </returns>
        private bool Alive(Row row)
        {
            // The row may have gone while the edit waited in the queue.
            if (Holds(row)) return true;

            Reload();
            // A merge updates rows in place, so the same Row object can still be in _all with a
            // refilled View and count as alive.
            if (_all.Contains(row) && Holds(row)) return true;

            Told(row);
            // The message leads with the gone notes, including the one just recorded for this row.
            TelretiaDialog.Message(this, ReturnNotes.Toast(Lead(), "Список обновлён") + ".", Title_);
            return false;
        }

        private static bool Holds(Row row)
        {
            // Reading IsValidObject on a deleted element can throw; that counts as not held.
            try { return row.View != null && row.View.IsValidObject; }
            catch { return false; }
        }

        // ---------------- обработчики на строке ---------------------

        private void TableList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Запомненное забывается только при явном выборе строки, а не
            // при снятии выделения.
            if (TableList.SelectedItem != null) _selection.Forget();
            // Clearing the selection keeps the remembered key, so a row that comes back can still
            // be reselected.
            UpdateButtonsEnabled();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) { ApplyFilter(); }

        /// <summary>
        /// Setting the text raises TextChanged, which reapplies the filter.
        /// </summary>
        private void ClearSearch_Click(object sender, RoutedEventArgs e) { SearchBox.Text = string.Empty; }

        // --------------- переход к добавлению таблицы -------------------

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // Read by the caller after the window closes to decide whether to start adding a
            // table.
            AddRequested = true;
            Close();
        }

        public bool AddRequested { get; private set; }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            Row row = TableList.SelectedItem as Row;
            if (row == null) return;
            // The row is captured at click time; Alive re-checks it when the queued edit runs.
            Work("обновление таблицы из Excel", delegate { RefreshRow(row); });
        }

        private void RefreshRow(Row row)
        {
            if (!Alive(row)) return;
            string error, warning;
            error = TableRefresh.Refresh(_doc, row.View, row.Link, out warning);
            if (error != null) { TelretiaDialog.Message(this, "Не удалось обновить «" + row.ViewName + "»:\n" + error, Title_); return; }
            // Reload first so the updated record is in the row, then MarkFresh sets it Ok.
            Reload(row.View.Id);
            MarkFresh(new[] { row.Key });
            Say("Обновлено: «" + row.ViewName + "»");
            if (!string.IsNullOrEmpty(warning)) TelretiaDialog.Message(this, "Таблица обновлена. Замечание:\n" + warning, Title_);
        }

        private void RefreshAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Also guards against a second click before the buttons are disabled.
            if (_edits.Busy || _refreshAllWaiting) return;
            _refreshAllWaiting = true;
            UpdateButtonsEnabled();

            // A forced check runs first so the choice of changed tables uses current statuses; the
            // edit is queued only when it completes.
            CheckFiles(true, delegate
            {
                _refreshAllWaiting = false;
                UpdateButtonsEnabled();
                Work("обновление изменившихся таблиц из Excel", RefreshAll);
            });
        }

        private void RefreshAll()
        {
            Row selectRow = TableList.SelectedItem as Row;
            ElementId selected = null;
            // The selected view's id is read under a guard because the view may have been deleted.
            try { if (selectRow != null && selectRow.View.IsValidObject) selected = selectRow.View.Id; } catch { selected = null; }
            Reload(selected);

            // Only rows whose source reads as Changed are refreshed; Ok, Missing and Unknown are
            // left alone.
            List<Row> stale = _all.Where(delegate (Row r) { return r.Status == TableLinkStatus.Changed; }).ToList();
            if (stale.Count == 0)
            {
                string lead = Lead();
                TelretiaDialog.Message(this, (lead != null ? lead + ".\n" : string.Empty) + "Изменившихся таблиц нет, обновлять нечего.", Title_);
                return;
            }

            int ok = 0;
            List<long> fresh = new List<long>();
            List<string> problems = new List<string>();
            List<string> warnings = new List<string>();
            // A failure on one table is collected and the loop continues with the rest.
            foreach (Row row in stale)
            {
                string error, warning;
                error = TableRefresh.Refresh(_doc, row.View, row.Link, out warning);
                if (error != null) problems.Add(row.ViewName + ": " + error);
                else
                {
                    ok++;
                    fresh.Add(row.Key);
                    if (!string.IsNullOrEmpty(warning)) warnings.Add(row.ViewName + ": " + warning);
                }
            }

            Reload(selected);
            MarkFresh(fresh);
            // Example: 3 changed tables with one error give "Обновлено таблиц: 2 из 3".
            Say("Обновлено таблиц: " + ok + " из " + stale.Count);

            if (problems.Count > 0 || warnings.Count > 0)
            {
                string message = string.Empty;
                if (problems.Count > 0) message += "Не удалось обновить:\n" + string.Join("\n", problems);
                if (warnings.Count > 0)
                {
                    if (message.Length > 0) message += "\n\n";
                    message += "Замечания:\n" + string.Join("\n", warnings);
                }
                TelretiaDialog.Message(this, message, Title_);
            }
        }

        private void ReplaceSourceButton_Click(object sender, RoutedEventArgs e)
        {
            Row row = TableList.SelectedItem as Row;
            if (row == null) return;

            string newPath;
            using (WinForms.OpenFileDialog dialog = new WinForms.OpenFileDialog())
            {
                dialog.Filter = "Книги Excel (*.xlsx)|*.xlsx";
                dialog.Title = "Выбор нового файла источника";
                try
                {
                    // Starts the dialog in the current source's folder; a blank or bad path just
                    // leaves the default folder.
                    string directory = Path.GetDirectoryName(row.Link.FilePath);
                    if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory)) dialog.InitialDirectory = directory;
                }
                catch { }
                if (dialog.ShowDialog() != WinForms.DialogResult.OK) return;
                newPath = dialog.FileName;
            }

            // The file dialog runs before Work, so the gate is not held while the user chooses.
            Work("замена источника таблицы из Excel", delegate { ReplaceSource(row, newPath); });
        }

        private void ReplaceSource(Row row, string newPath)
        {
            if (!Alive(row)) return;
            string old = row.Link.FilePath;
            // The path is set on the link before Refresh because Refresh reads it from the link.
            row.Link.FilePath = newPath;
            string error, warning;
            error = TableRefresh.Refresh(_doc, row.View, row.Link, out warning);
            if (error != null)
            {
                // On failure the old path is restored so the link keeps its previous source.
                row.Link.FilePath = old;
                TelretiaDialog.Message(this, "Не удалось перестроить по новому файлу:\n" + error, Title_);
                return;
            }
            Reload(row.View.Id);
            MarkFresh(new[] { row.Key });
            Say("Источник заменён: «" + row.ViewName + "»");
            if (!string.IsNullOrEmpty(warning)) TelretiaDialog.Message(this, "Таблица перестроена. Замечание:\n" + warning, Title_);
        }

        private void OpenViewButton_Click(object sender, RoutedEventArgs e)
        {
            Row row = TableList.SelectedItem as Row;
            if (row == null) return;
            Work("открыть вид с таблицей из Excel", delegate { OpenView(row); });
        }

        private void OpenView(Row row)
        {
            if (!Alive(row)) return;
            try { _uidoc.ActiveView = row.View; }
            catch (Exception ex)
            {
                TelretiaDialog.Message(this, "Не удалось открыть вид:\n" + RevitErrors.Explain(ex), Title_);
            }
        }

        private void OpenSourceButton_Click(object sender, RoutedEventArgs e)
        {
            Row row = TableList.SelectedItem as Row;
            if (row == null) return;
            string path = row.Link.FilePath;
            // The message shows the path even when it is blank.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            { TelretiaDialog.Message(this, "Файл источник не найден:\n" + path, Title_); return; }
            // Shell execute opens the file in the program associated with its type.
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch { TelretiaDialog.Message(this, "Не удалось открыть файл во внешней программе. Убедитесь, что для xlsx назначена программа по умолчанию.", Title_); }
        }

        private void RemoveLinkButton_Click(object sender, RoutedEventArgs e)
        {
            Row row = TableList.SelectedItem as Row;
            if (row == null) return;
            Work("снятие связи таблицы из Excel", delegate { RemoveLink(row); });
        }

        private void RemoveLink(Row row)
        {
            if (!Alive(row)) return;
            try
            {
                using (Transaction tx = ApiContext.Begin(_doc, "AlraDex: снятие связи таблицы"))
                {
                    // Returning inside the using disposes the transaction without committing it.
                    if (!TableLinkStore.DeleteRecord(row.View)) { TelretiaDialog.Message(this, "Не удалось снять связь с видом «" + row.ViewName + "».", Title_); return; }
                    string failure;
                    if (!ApiContext.Commit(tx, out failure)) { TelretiaDialog.Message(this, ApiContext.RolledBack("Revit не дал снять связь.", failure), Title_); return; }
                }
                // Passing row.Key keeps Reload from recording this deliberate unlink as a gone
                // note.
                Reload(null, row.Key);
                Say("Связь снята: «" + row.ViewName + "»");
            }
            catch (Exception ex) { TelretiaDialog.Message(this, "Не удалось снять связь:\n" + RevitErrors.Explain(ex), Title_); }
        }

        private void DeleteViewButton_Click(object sender, RoutedEventArgs e)
        {
            Row row = TableList.SelectedItem as Row;
            if (row == null) return;
            // Вопрос до очереди: пока он висит, правку не начинают.
            if (!TelretiaDialog.Confirm(this, "Удалить вид «" + row.ViewName + "» вместе с таблицей? Действие необратимо.", Title_)) return;
            Work("удаление вида с таблицей из Excel", delegate { DeleteView(row); });
        }

        private void DeleteView(Row row)
        {
            if (!Alive(row)) return;
            try
            {
                using (Transaction tx = ApiContext.Begin(_doc, "AlraDex: удаление вида с таблицей"))
                {
                    // Deleting the view removes the table with it.
                    _doc.Delete(row.View.Id);
                    string failure;
                    if (!ApiContext.Commit(tx, out failure)) { TelretiaDialog.Message(this, ApiContext.RolledBack("Revit не дал удалить вид.", failure), Title_); return; }
                }
                // Passing row.Key keeps Reload from recording this deliberate deletion as a gone
                // note.
                Reload(null, row.Key);
                Say("Вид удалён: «" + row.ViewName + "»");
            }
            catch (Exception ex) { TelretiaDialog.Message(this, "Не удалось удалить вид:\n" + RevitErrors.Explain(ex), Title_); }
        }

        // ---------- тост-уведомление внизу окна ----------

        private void ShowToast(string text, double seconds = 2.2)
        {
            ToastText.Text = text;
            Toast.Visibility = Visibility.Visible;
            if (_toastTimer != null) _toastTimer.Stop();
            // A new timer per message with the requested interval; the tick stops it after the
            // first firing and hides the toast.
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            _toastTimer.Tick += delegate (object sender, EventArgs args)
            {
                _toastTimer.Stop();
                Toast.Visibility = Visibility.Collapsed;
            };
            _toastTimer.Start();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Тёмная рамка окна - DWM-атрибут, игнорируется старой Windows тихо.
            try
            {
                // Needs the window handle, which exists only from OnSourceInitialized on.
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                int value = ThemeManager.IsDark ? 1 : 0;
                // Passes 1 when the theme is dark and 0 otherwise; the return code is ignored, and
                // any exception is swallowed below.
                DwmSetWindowAttribute(hwnd, 20, ref value, sizeof(int));
            }
            catch { }
        }
        /// <summary>
        /// Native call into dwmapi.dll used only by OnSourceInitialized.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    }
}
