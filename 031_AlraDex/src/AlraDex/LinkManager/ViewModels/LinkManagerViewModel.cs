/*
 * Backs a WPF window that lists the Revit link types of one document, filters them by status and
 * search text, and runs unload, reload, repath, add and delete actions on them through
 * RvtLinkService. Every list update goes through Merge, which matches rows by the link type's id
 * number, updates existing row objects in place, reorders them to the freshly read order and
 * subscribes or unsubscribes their change handler so tick counts stay current. The Revit watcher
 * calls ModelChanged and RevitChanged, which either collect the list anew or reread each row; each
 * command calls ReloadList once it has acted. Results go to a newest-first log capped at 500 lines
 * and to a short toast, and notes about links that vanished or came back are carried through _told
 * and _backUnsaid until the next toast or dialog shows them. LinkFiles reads the rows through
 * FileRows and pushes file state back through ShowFiles; WindowClosed closes it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core.Elements;
using AlraDex.Core.RevitServer;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.LinkManager.Models;
using AlraDex.LinkManager.Services;
using AlraDex.LinkManager.Views;

namespace AlraDex.LinkManager.ViewModels
{
    /// <summary>ViewModel менеджера связей Revit-моделей.</summary>
    public class LinkManagerViewModel : INotifyPropertyChanged, IWatchesModel, IFollowsRevit
    {
        /// <summary>
        /// Caption of every message and confirmation dialog this view model opens.
        /// </summary>
        private const string Title = "AlraDex: Менеджер связей";

        /// <summary>
        /// Added to repath messages whenever the chosen scope holds links that are not on disk,
        /// since only the single-link route handles those.
        /// </summary>
        private const string RepathOtherKindHint =
            "Путь связи с Revit Server или из облака переписывается по одной: отметьте одну связь и нажмите «Переписать пути».";

        /// <summary>
        /// A null uidoc gives a null _doc; ReloadList then shows an empty list, and ModelChanged
        /// and Recheck return early.
        /// </summary>
        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        /// <summary>
        /// Created at the end of the constructor, right before the first ReloadList, because Merge
        /// calls it through WithFile and ReloadList forces its check.
        /// </summary>
        private readonly LinkFiles _files;
        private StatusFilter _selectedStatus;
        private int _visibleCount;
        private int _selectedCount;
        private bool _logVisible;
        private string _toastMessage;
        private bool _toastVisible;
        /// <summary>
        /// Created on the first toast and reused afterwards.
        /// </summary>
        private DispatcherTimer _toastTimer;
        /// <summary>
        /// Note about returned links gathered by a silent Merge (tell false); Lead adds it to the
        /// next toast or dialog and then clears it.
        /// </summary>
        private string _backUnsaid;
        /// <summary>
        /// Folder offered as the start of the next folder pick; it is set only after the user
        /// confirms a folder.
        /// </summary>
        private string _lastRepathFolder = string.Empty;
        private string _searchText = string.Empty;

        /// <summary>
        /// Keyed by link type id number; Merge records here the rows that vanished through
        /// something other than this window's own delete commands, and Lead takes the untold ones.
        /// </summary>
        private readonly GoneNotice<long> _told = ReturnNotes.Notice();
        /// <summary>
        /// Passed to every RowSync.Merge call; the rows the merge reports as Restored are the ones
        /// logged as back in the model after an undo.
        /// </summary>
        private readonly RowReserve<long, RvtLinkItemViewModel> _removed =
            new RowReserve<long, RvtLinkItemViewModel>();

        /// <summary>
        /// Order matters: ItemsView and its filter must exist before Preview and before ReloadList,
        /// because ListChanged counts the view, and _files must exist before ReloadList.
        /// OwnerWindow is still null here, so the first reload runs without an owner.
        /// </summary>
        public LinkManagerViewModel(UIDocument uidoc)
        {
            _uidoc = uidoc;
            _doc = uidoc?.Document;

            Items = new ObservableCollection<RvtLinkItemViewModel>();
            // The default view is the one WPF uses when a binding targets Items, so this filter
            // governs the table.
            ItemsView = CollectionViewSource.GetDefaultView(Items);
            ItemsView.Filter = FilterItem;
            // Preview gets delegates rather than lists, so each Preview.Refresh reads the current
            // filtered rows and all rows.
            Preview = new LinkPreview(
                () => ItemsView.Cast<RvtLinkItemViewModel>(),
                () => Items);

            LogEntries = new ObservableCollection<string>();

            // These labels map to the StatusFilter values that FilterItem compares against each
            // row's StatusCategory string.
            StatusOptions = new List<Option<StatusFilter>>
            {
                new Option<StatusFilter>(StatusFilter.All, "Все"),
                new Option<StatusFilter>(StatusFilter.Loaded, "Загружена"),
                new Option<StatusFilter>(StatusFilter.Unloaded, "Выгружена"),
                new Option<StatusFilter>(StatusFilter.NotFound, "Не найдена"),
                new Option<StatusFilter>(StatusFilter.Other, "Прочее"),
            };

            // After a manual refresh the toast reports the row count, together with any pending
            // notes from Lead.
            RefreshCommand = new RelayCommand(_ => Refresh());
            UnloadSelectedCommand = new RelayCommand(_ => UnloadSelected());
            ReloadSelectedCommand = new RelayCommand(_ => ReloadSelected());
            // Only bulk delete has a CanExecute condition; ListChanged calls
            // InvalidateRequerySuggested so the button follows the tick count. Bulk unload and
            // reload instead show a message when nothing usable is ticked.
            DeleteSelectedCommand = new RelayCommand(_ => DeleteSelected(), _ => SelectedCount > 0);
            AddLinkCommand = new RelayCommand(_ => AddLink());
            RepathCommand = new RelayCommand(_ => Repath());
            // Row commands take the row as their parameter; any other object becomes null and the
            // handler returns at once.
            LocateCommand = new RelayCommand(o => Locate(o as RvtLinkItemViewModel));
            ReloadOneCommand = new RelayCommand(o => ReloadOne(o as RvtLinkItemViewModel));
            UnloadOneCommand = new RelayCommand(o => UnloadOne(o as RvtLinkItemViewModel));
            DeleteOneCommand = new RelayCommand(o => DeleteOne(o as RvtLinkItemViewModel));
            // Select all and none change only the rows that pass the current filter.
            SelectAllCommand = new UiCommand(_ => SetVisibleChecked(true));
            SelectNoneCommand = new UiCommand(_ => SetVisibleChecked(false));
            // Clearing goes through the SearchText setter, so the view is refreshed as with
            // typing.
            ClearFilterCommand = new UiCommand(_ => SearchText = string.Empty);
            ToggleLogCommand = new UiCommand(_ => LogVisible = !LogVisible);
            OpenFolderCommand = new UiCommand(o => OpenFolder(o as RvtLinkItemViewModel));

            // LinkFiles pulls id and path pairs from FileRows and calls ShowFiles when it has file
            // state to show.
            _files = new LinkFiles(FileRows, ShowFiles);
            ReloadList();
        }

        /// <summary>Окно закрылось: сверка файлов связей больше не нужна.</summary>
        public void WindowClosed()
        {
            _files.Close();
        }

        // ============================================================
        //  Данные таблицы и фильтр
        // ============================================================

        /// <summary>Все связи модели. Заполняется один раз, дальше только двигается.</summary>
        public ObservableCollection<RvtLinkItemViewModel> Items { get; }

        /// <summary>Представление с фильтром.</summary>
        public ICollectionView ItemsView { get; }

        public LinkPreview Preview { get; }

        public List<Option<StatusFilter>> StatusOptions { get; }
        public ObservableCollection<string> LogEntries { get; }
        public Window OwnerWindow { get; set; }
        /// <summary>
        /// Any real change refreshes the view; setting the same value does nothing because Set
        /// returns false.
        /// </summary>
        public StatusFilter SelectedStatus
        {
            get => _selectedStatus;
            set { if (Set(ref _selectedStatus, value)) RefreshView(); }
        }

        /// <summary>
        /// Same pattern as SelectedStatus: only an actual change triggers RefreshView.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set { if (Set(ref _searchText, value)) RefreshView(); }
        }

        /// <summary>
        /// A row passes when it matches the status filter and its SearchBlob contains the trimmed
        /// search text, ignoring case. Example: search "  AR " becomes "AR" and matches a blob
        /// containing "ar"; an empty or whitespace-only search passes every row.
        /// </summary>
        private bool FilterItem(object o)
        {
            var it = o as RvtLinkItemViewModel;
            if (it == null)
            {
                return false;
            }
            // Each filter value is checked against one fixed category literal; All skips the
            // check, and any other filter value lets every category through.
            if (_selectedStatus != StatusFilter.All)
            {
                string cat = it.StatusCategory;
                if (_selectedStatus == StatusFilter.Loaded && cat != "loaded")
                {
                    return false;
                }
                if (_selectedStatus == StatusFilter.Unloaded && cat != "unloaded")
                {
                    return false;
                }
                if (_selectedStatus == StatusFilter.NotFound && cat != "notfound")
                {
                    return false;
                }
                if (_selectedStatus == StatusFilter.Other && cat != "other")
                {
                    return false;
                }
            }
            if (!string.IsNullOrWhiteSpace(_searchText))
            {
                string s = _searchText.Trim();
                if (it.SearchBlob.IndexOf(s, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Всего связей в модели.</summary>
        public int TotalCount => Items.Count;

        /// <summary>Показано после фильтра.</summary>
        public int VisibleCount
        {
            // Set only by ListChanged and RefreshView, after they count the rows left in the view.
            get => _visibleCount;
            private set
            {
                if (Set(ref _visibleCount, value))
                {
                    // CountSummary is built from VisibleCount, so it is announced together with
                    // it.
                    OnChanged(nameof(CountSummary));
                }
            }
        }

        /// <summary>Строка «Количество (видимых/всего): X/Y».</summary>
        public string CountSummary => "Количество (видимых/всего): " +
                                      VisibleCount.ToString() + "/" + TotalCount.ToString();

        /// <summary>Сколько отмечено галочкой.</summary>
        public int SelectedCount
        {
            get => _selectedCount;
            // DeleteButtonText and HasSelection read _selectedCount, so both are announced
            // whenever the count actually changes.
            private set { if (Set(ref _selectedCount, value)) { OnChanged(nameof(DeleteButtonText)); OnChanged(nameof(HasSelection)); } }
        }

        /// <summary>В модели вообще ничего нет: пустая таблица — не «ничего не найдено», а так и есть.</summary>
        public bool IsNoItemsAtAll => Items.Count == 0;

        /// <summary>Фильтр не пропустил ни одной связи при том, что они есть.</summary>
        public bool IsFilterEmpty => Items.Count > 0 && VisibleCount == 0;

        /// <summary>
        /// Reads the field directly; it stays current because the SelectedCount setter raises its
        /// notification.
        /// </summary>
        public bool HasSelection => _selectedCount > 0;
        public string DeleteButtonText => "Удалить: " + _selectedCount.ToString();

        // ============================================================
        //  Журнал и всплывающие сообщения
        // ============================================================

        /// <summary>Журнал действий. Открывается по кнопке.</summary>
        public bool LogVisible
        {
            get => _logVisible;
            set => Set(ref _logVisible, value);
        }

        /// <summary>
        /// Each entry is prefixed with the local time in hours, minutes and seconds.
        /// </summary>
        private void AddLog(string message)
        {
            // Свежие действия сверху: пока открыт журнал, сразу видно, что вышло только что.
            LogEntries.Insert(0, DateTime.Now.ToString("HH:mm:ss") + "  " + message);
            // Копить без дна нельзя.
            const int max = 500;
            // Trimming from the end drops the oldest entries; with the cap of 500, the 501st
            // insert removes exactly one line.
            while (LogEntries.Count > max)
            {
                LogEntries.RemoveAt(LogEntries.Count - 1);
            }
        }

        /// <summary>Текст короткого всплывающего сообщения.</summary>
        public string ToastMessage
        {
            get => _toastMessage;
            private set => Set(ref _toastMessage, value);
        }

        /// <summary>Показано всплывающее сообщение.</summary>
        public bool ToastVisible
        {
            get => _toastVisible;
            private set => Set(ref _toastVisible, value);
        }

        /// <summary>
        /// A new toast replaces the text and restarts the timer, so it stays up for its full time.
        /// Example: a 2.2 s toast followed 1 s later by a 5 s one hides 5 s after the second call.
        /// </summary>
        private void ShowToast(string message, double seconds = 2.2)
        {
            ToastMessage = message;
            ToastVisible = true;

            if (_toastTimer == null)
            {
                _toastTimer = new DispatcherTimer();
                // The handler hides the toast and stops the timer, so each start hides it exactly
                // once.
                _toastTimer.Tick += (s, e) => { ToastVisible = false; _toastTimer.Stop(); };
            }
            _toastTimer.Stop();
            _toastTimer.Interval = TimeSpan.FromSeconds(seconds);
            _toastTimer.Start();
        }

        /// <summary>Ещё не сказанное об исчезнувших и вернувшихся связях — в шапку всплывалки.</summary>
        private string Lead()
        {
            // Joins the untold deleted links from _told with the held return note; clearing
            // _backUnsaid keeps that note from being shown twice.
            string lead = ReturnNotes.Toast(ReturnNotes.Deleted(_told.TakeUntold()), _backUnsaid);
            _backUnsaid = null;
            return lead;
        }

        /// <summary>Результат действия в окошко внизу.</summary>
        private void Say(string text)
        {
            // The lead is taken first, so a result toast also carries pending notes about vanished
            // or returned links.
            string lead = Lead();
            string toast = ReturnNotes.Toast(lead, text);
            // A null combined text shows nothing; with a lead the toast stays 5 s instead of 2.2 s
            // to give time to read it.
            if (toast != null)
            {
                ShowToast(toast, lead != null ? 5 : 2.2);
            }
        }

        /// <summary>
        /// Same lead as Say, but for dialog text. Example: lead "A" and text "B" give "A." followed
        /// by a new line and "B"; with no lead the text is returned unchanged.
        /// </summary>
        private string WithLead(string text)
        {
            string lead = Lead();
            return lead == null ? text : lead + "." + Environment.NewLine + text;
        }

        // ============================================================
        //  Команды
        // ============================================================

        public ICommand RefreshCommand { get; }
        public ICommand SelectAllCommand { get; }
        public ICommand SelectNoneCommand { get; }
        public ICommand ClearFilterCommand { get; }
        public ICommand UnloadSelectedCommand { get; }
        public ICommand ReloadSelectedCommand { get; }
        public ICommand DeleteSelectedCommand { get; }
        public ICommand AddLinkCommand { get; }
        public ICommand RepathCommand { get; }
        public ICommand ToggleLogCommand { get; }
        public ICommand LocateCommand { get; }
        public ICommand OpenFolderCommand { get; }
        public ICommand ReloadOneCommand { get; }
        public ICommand UnloadOneCommand { get; }
        public ICommand DeleteOneCommand { get; }

        // ============================================================
        //  Наблюдение за моделью и окном Revit
        // ============================================================

        public WatchMode WatchMode => WatchMode.Immediately;

        /// <summary>
        /// Commands do not rely on the watcher for their own edits; each one calls ReloadList
        /// itself once its edit is done.
        /// </summary>
        public bool WatchOwnEdits => false;

        /// <summary>
        /// Three cases: a whole-model, link-level or row-touching change collects the list anew and
        /// forces the file check; a change with no added, modified or deleted elements rereads the
        /// rows through Recheck; any other change leaves the list as it is.
        /// </summary>
        public void ModelChanged(ModelChange change)
        {
            if (_doc == null || change == null)
            {
                return;
            }
            if (change.Whole || change.Links || LinksTouched(change))
            {
                Merge(RvtLinkService.Collect(_doc), tell: true);
                _files.Check(force: true);
                return;
            }
            // An event that changed no elements still leads to Recheck, which rereads every row's
            // state.
            if (change.Added.Count == 0 && change.Modified.Count == 0 && !change.HasDeleted)
            {
                Recheck();
            }
        }

        /// <summary>
        /// When Returned is set, the rows are reread the same way as for an empty model change.
        /// </summary>
        public void RevitChanged(RevitChange change)
        {
            if (change != null && change.Returned)
            {
                Recheck();
            }
        }

        /// <summary>Изменилось ли то, из чего собирается таблица связей.</summary>
        private bool LinksTouched(ModelChange change)
        {
            foreach (RvtLinkItemViewModel row in Items)
            {
                if (change.Affects(row.Info.TypeId))
                {
                    return true;
                }
                foreach (ElementId id in row.Info.InstanceIds)
                {
                    if (change.Affects(id))
                    {
                        return true;
                    }
                }
            }
            return change.Touches(new[] { BuiltInCategory.OST_RvtLinks });
        }

        /// <summary>
        /// Rereads each row from its current info and keeps the order of Items; the file check is
        /// not forced here, unlike after a full collect.
        /// </summary>
        private void Recheck()
        {
            if (_doc == null || Items.Count == 0)
            {
                return;
            }
            // Sized to the row count because in the normal case every row yields one fresh info.
            var fresh = new List<RvtLinkInfo>(Items.Count);
            foreach (RvtLinkItemViewModel row in Items)
            {
                RvtLinkInfo info = RvtLinkService.Reread(_doc, row.Info);
                if (info == null)
                {
                    // Связи уже нет в модели — список собирается заново.
                    fresh = null;
                    break;
                }
                fresh.Add(info);
            }
            // A null list means some row was gone, so the whole list is collected from the
            // document instead.
            Merge(fresh ?? RvtLinkService.Collect(_doc), tell: true);
            _files.Check();
        }

        private void Refresh()
        {
            ReloadList();
            Say("Обновлено связей: " + Items.Count.ToString());
        }

        // ============================================================
        //  Список: один на всё, его двигают, не сбрасывают
        // ============================================================

        private void ReloadList(ICollection<long> own = null)
        {
            // Модель закрыта или ещё не готова: это пустой список, не ошибка.
            Merge(_doc != null ? RvtLinkService.Collect(_doc) : new List<RvtLinkInfo>(), tell: false, own: own);
            // Runs after the merge on every reload, passing the owner window, which is still null
            // during the constructor's call.
            ModelWatch.Reloaded(OwnerWindow);
            // The file check is forced after every reload, including those that follow each
            // command.
            _files.Check(force: true);
        }

        /// <summary>
        /// Attaches to the info the file state _files reports for its type id number, path, local
        /// flag and unloaded flag.
        /// </summary>
        private RvtLinkInfo WithFile(RvtLinkInfo info)
        {
            return info.WithFile(_files.Seen(info.TypeId.Number(), info.Path, info.IsLocalFile, info.Unloaded));
        }

        /// <summary>
        /// ToList takes a snapshot of the pairs, so LinkFiles reads a fixed copy rather than a live
        /// query over Items.
        /// </summary>
        private IEnumerable<KeyValuePair<long, string>> FileRows()
        {
            return Items.Select(row => new KeyValuePair<long, string>(
                row.Info.TypeId.Number(), row.Info.Path)).ToList();
        }

        /// <summary>
        /// Uses Known rather than Seen and recounts through ListChanged only when at least one row
        /// reported a change from Update.
        /// </summary>
        private void ShowFiles()
        {
            bool any = false;
            foreach (RvtLinkItemViewModel row in Items)
            {
                LinkFile file = _files.Known(row.Info.TypeId.Number(), row.Info.Path);
                if (row.Update(row.Info.WithFile(file)))
                {
                    any = true;
                }
            }
            if (any)
            {
                ListChanged();
            }
        }

        /// <summary>
        /// Двигает список к присланному. <paramref name="own"/> — строки, удалённые своими командами:
        /// об их исчезновении отдельно не сообщается.
        /// </summary>
        private void Merge(List<RvtLinkInfo> fresh, bool tell, ICollection<long> own = null)
        {
            // A null list counts as empty, so every current row leaves; each incoming info gets
            // its file state before matching.
            fresh = (fresh ?? new List<RvtLinkInfo>()).Select(WithFile).ToList();

            bool changed = false;

            // Rows and infos are matched by type id number; matched rows are updated in place, and
            // changed is set whenever Update reports a difference.
            MergeResult<RvtLinkItemViewModel> m = RowSync.Merge(
                Items, fresh, null,
                row => row.Info.TypeId.Number(),
                info => info.TypeId.Number(),
                info => new RvtLinkItemViewModel(info),
                (row, info) => { if (row.Update(info)) changed = true; },
                _removed);

            // Removed rows lose the handler and created or restored rows gain it, so a row is
            // subscribed while it is in the list and not after it leaves.
            foreach (RvtLinkItemViewModel row in m.Removed)
            {
                row.PropertyChanged -= Item_PropertyChanged;
            }
            foreach (RvtLinkItemViewModel row in m.Created.Concat(m.Restored))
            {
                row.PropertyChanged += Item_PropertyChanged;
            }

            List<string> addedNow = m.Created.Select(row => row.Name).ToList();
            List<string> backNow = m.Restored.Select(row => row.Name).ToList();
            // Any added, returned or removed row counts as a change, even when no kept row was
            // updated.
            if (addedNow.Count > 0 || backNow.Count > 0 || m.Removed.Count > 0)
            {
                changed = true;
            }
            // Rows whose id is in own were deleted by this window and are left out of the notes.
            // Example: DeleteSelected passes ids 12 and 15 while id 20 vanished elsewhere; only 20
            // goes to _told and to the log.
            List<RvtLinkItemViewModel> goneByOthers = m.Removed
                .Where(row => own == null || !own.Contains(row.Info.TypeId.Number()))
                .ToList();
            List<string> deletedNow = goneByOthers.Select(row => row.Name).ToList();
            foreach (RvtLinkItemViewModel gone in goneByOthers)
            {
                _told.Gone(gone.Info.TypeId.Number(), gone.Name, null);
            }
            // Both restored and newly created rows are offered to _told, and the names it returns
            // feed the return note.
            List<string> stillBack = _told.Back(m.Restored.Concat(m.Created)
                .Select(row => new KeyValuePair<long, string>(row.Info.TypeId.Number(), row.Name)));

            // Порядок — прочитанный; чего в нём нет, оседает в хвост.
            var order = new System.Collections.Generic.Dictionary<long, int>();
            for (int at = 0; at < fresh.Count; at++)
            {
                order[fresh[at].TypeId.Number()] = at;
            }
            // Items is moved into this order by RowSync.Apply.
            RowSync.Apply(Items, m.Rows
                .OrderBy(row => { int at; return order.TryGetValue(row.Info.TypeId.Number(), out at) ? at : int.MaxValue; })
                .ToList());

            if (changed)
            {
                ListChanged();
            }

            // New links are logged only for watcher-driven merges; returned and deleted links are
            // logged in both modes.
            if (tell)
            {
                foreach (string name in addedNow)
                {
                    AddLog("В модели добавлена связь: " + name);
                }
            }
            foreach (string name in backNow)
            {
                AddLog("Связь снова в модели после отмены: " + name);
            }
            string deleted = ReturnNotes.Deleted(deletedNow);
            if (deleted != null)
            {
                AddLog(deleted);
            }

            // A silent merge holds the return note in _backUnsaid so that the command's own Say or
            // WithLead shows it afterwards.
            if (!tell)
            {
                _backUnsaid = ReturnNotes.Toast(_backUnsaid, ReturnNotes.Returned(stillBack));
                return;
            }
            // A watcher-driven merge shows its deleted and returned notes at once, for 5 s.
            string tellIt = ReturnNotes.Toast(deleted, ReturnNotes.Returned(stillBack));
            if (tellIt != null)
            {
                ShowToast(tellIt, 5.0);
            }
        }

        /// <summary>Список стал другим — пересчитать счётчики и представление.</summary>
        private void ListChanged()
        {
            // Counts and the empty-state flag depend on Items, so they are announced before the
            // view is recounted.
            OnChanged(nameof(TotalCount));
            OnChanged(nameof(CountSummary));
            OnChanged(nameof(IsNoItemsAtAll));
            // With no active filter every row passes, so the refresh is skipped; VisibleCount is
            // still recounted below.
            if (FilterActive)
            {
                ItemsView.Refresh();
            }
            // Counting enumerates the whole view, so its cost grows with the number of rows.
            VisibleCount = ItemsView.Cast<object>().Count();
            OnChanged(nameof(IsFilterEmpty));

            // Selection is recounted because added or removed rows can change the number of ticked
            // rows.
            RecomputeSelectedCount();
            CommandManager.InvalidateRequerySuggested();
            Preview.Refresh();
        }

        /// <summary>
        /// True when either a status other than All is chosen or the search holds a non-blank
        /// character.
        /// </summary>
        private bool FilterActive =>
            _selectedStatus != StatusFilter.All || !string.IsNullOrWhiteSpace(_searchText);

        /// <summary>
        /// Runs on filter changes only; ticks are untouched, so the selection count is not
        /// recomputed.
        /// </summary>
        private void RefreshView()
        {
            ItemsView.Refresh();
            VisibleCount = ItemsView.Cast<object>().Count();
            OnChanged(nameof(IsFilterEmpty));
            Preview.Refresh();
        }

        // ============================================================
        //  Выбор галочками
        // ============================================================

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only tick changes matter here; other row property changes are left to ListChanged.
            if (e.PropertyName == nameof(RvtLinkItemViewModel.IsChecked))
            {
                RecomputeSelectedCount();
                Preview.Refresh();
            }
        }

        private void RecomputeSelectedCount()
        {
            // Counts over all of Items, including rows hidden by the filter, just as CheckedItems
            // collects them.
            SelectedCount = Items.Count(i => i.IsChecked);
        }

        private void SetVisibleChecked(bool value)
        {
            // The visible rows are copied first; each tick change raises Item_PropertyChanged, and
            // the final recount also covers an empty view.
            foreach (RvtLinkItemViewModel item in ItemsView.Cast<RvtLinkItemViewModel>().ToList())
            {
                item.IsChecked = value;
            }
            RecomputeSelectedCount();
        }

        /// <summary>
        /// Includes ticked rows hidden by the current filter, so bulk actions also reach them.
        /// </summary>
        private List<RvtLinkItemViewModel> CheckedItems()
        {
            return Items.Where(i => i.IsChecked).ToList();
        }

        // ============================================================
        //  Массовые действия
        // ============================================================

        private void UnloadSelected()
        {
            // Ticked rows that cannot be unloaded are dropped without a message; the dialog
            // appears only when none are left.
            List<RvtLinkItemViewModel> targets = CheckedItems().Where(i => i.CanUnload).ToList();
            if (targets.Count == 0)
            {
                TelretiaDialog.Message(OwnerWindow, "Отметьте загруженные связи для выгрузки.", Title);
                return;
            }

            // Each link is unloaded by its own call, and a failure does not stop the rest; each
            // outcome is logged.
            int ok = 0, fail = 0;
            foreach (RvtLinkItemViewModel item in targets)
            {
                string error;
                if (RvtLinkService.UnloadLink(_doc, item.Info.TypeId, out error))
                {
                    ok++;
                    AddLog("Выгружена: " + item.Name);
                }
                else
                {
                    fail++;
                    AddLog("Ошибка выгрузки «" + item.Name + "»: " + error);
                }
            }

            // The list is reloaded once after the loop, and the toast sums successes and failures.
            ReloadList();
            Say("Выгружено: " + ok.ToString() +
                (fail > 0 ? ", ошибок: " + fail.ToString() : string.Empty));
        }

        private void ReloadSelected()
        {
            // Unlike unload, every ticked row is attempted, whatever its state.
            List<RvtLinkItemViewModel> targets = CheckedItems();
            if (targets.Count == 0)
            {
                TelretiaDialog.Message(OwnerWindow, "Отметьте связи для перезагрузки.", Title);
                return;
            }

            int ok = 0, fail = 0;
            foreach (RvtLinkItemViewModel item in targets)
            {
                string error;
                bool notFound;
                if (RvtLinkService.ReloadLink(_doc, item.Info.TypeId, out error, out notFound))
                {
                    ok++;
                    AddLog("Перезагружена: " + item.Name);
                }
                else
                {
                    fail++;
                    AddLog("Ошибка перезагрузки «" + item.Name + "»: " + error);
                    // A reload that failed because the file was not found is also reported to the
                    // file check.
                    if (notFound)
                    {
                        FileMissing(item);
                    }
                }
            }

            ReloadList();
            Say("Перезагружено: " + ok.ToString() +
                (fail > 0 ? ", ошибок: " + fail.ToString() : string.Empty));
        }

        /// <summary>Revit не нашёл файл связи: отметить это в сверке файлов.</summary>
        private void FileMissing(RvtLinkItemViewModel item)
        {
            // Passes the id number, path and local flag, as for the other file lookups.
            _files.NotFound(item.Info.TypeId.Number(), item.Info.Path, item.Info.IsLocalFile);
        }

        private void UnloadOne(RvtLinkItemViewModel item)
        {
            if (item == null || !item.CanUnload)
            {
                return;
            }
            // The name is read before ReloadList, which may update this row.
            string name = item.Name;
            string error;
            bool ok = RvtLinkService.UnloadLink(_doc, item.Info.TypeId, out error);
            // The list is reloaded whether or not the unload succeeded.
            ReloadList();
            if (ok)
            {
                AddLog("Выгружена: " + name);
                Say("Связь выгружена");
            }
            else
            {
                // Failures go to a dialog rather than a toast, with any pending lead put in front.
                TelretiaDialog.Message(OwnerWindow, WithLead("Не удалось выгрузить связь:\n" + error), Title);
            }
        }

        private void ReloadOne(RvtLinkItemViewModel item)
        {
            if (item == null)
            {
                return;
            }
            string name = item.Name;
            string error;
            bool notFound;
            bool ok = RvtLinkService.ReloadLink(_doc, item.Info.TypeId, out error, out notFound);
            // The missing mark is made before ReloadList, so the reload's file lookups and forced
            // check come after it.
            if (notFound)
            {
                FileMissing(item);
            }
            ReloadList();
            if (ok)
            {
                AddLog("Перезагружена: " + name);
                Say("Связь перезагружена");
            }
            else
            {
                TelretiaDialog.Message(OwnerWindow, WithLead("Не удалось перезагрузить связь:\n" + error), Title);
            }
        }

        // ------------------------------------------------------------
        //  Перепись пути у связи
        // ------------------------------------------------------------

        /// <summary>
        /// Одна отмеченная связь — переписывается по одной. Иначе отмеченные (или все показанные)
        /// связи с диска переписываются по файлам из выбранной папки.
        /// </summary>
        private void Repath()
        {
            // Exactly one tick uses the single-link route; two or more ticks form the batch; no
            // ticks means every row currently shown. Example: 3 ticked rows, 2 of them on disk,
            // give a batch of 2 with 1 skipped.
            List<RvtLinkItemViewModel> ticked = CheckedItems();
            if (ticked.Count == 1)
            {
                RepathSingle(ticked[0]);
                return;
            }

            // Без галочек — все показанные.
            List<RvtLinkItemViewModel> scope = ticked.Count > 0
                ? ticked
                : ItemsView.Cast<RvtLinkItemViewModel>().ToList();
            // Only rows that report CanRepath go into the batch; the others are named in the
            // confirmation and the report.
            List<RvtLinkItemViewModel> targets = scope.Where(i => i.CanRepath).ToList();
            List<string> skippedKind = scope.Where(i => !i.CanRepath).Select(i => i.Name).ToList();
            // With nothing repathable, the message ends here, adding the single-link hint when
            // other kinds were in scope.
            if (targets.Count == 0)
            {
                TelretiaDialog.Message(OwnerWindow, "Среди выбранных нет связей с диска, пакет по папке не к чему применить." +
                    (skippedKind.Count > 0 ? "\n\n" + RepathOtherKindHint : string.Empty), Title);
                return;
            }

            // Confirmation is asked only when nothing was ticked or some rows are skipped; a batch
            // of only repathable ticked rows goes straight to the folder pick.
            if (ticked.Count == 0 || skippedKind.Count > 0)
            {
                if (!TelretiaDialog.Confirm(OwnerWindow,
                        (ticked.Count == 0 ? "Ничего не отмечено. " : string.Empty) +
                        "Переписать пути для связей с диска: " + targets.Count.ToString() + "?" +
                        (skippedKind.Count > 0
                            ? "\n\nНе войдут в пакет, связи не с диска: " + skippedKind.Count.ToString() +
                              "\n    " + string.Join("\n    ",
                                  skippedKind.Take(10)) +
                              (skippedKind.Count > 10 ? "\n    …" : string.Empty) +
                              "\n\n" + RepathOtherKindHint
                            : string.Empty),
                        Title))
                {
                    return;
                }
            }

            // A null folder means the pick was cancelled, and nothing changes.
            string folder = FolderPicker.Pick("Папка с новыми файлами связей (сопоставление по имени файла)", _lastRepathFolder);
            if (folder == null)
            {
                return;
            }
            _lastRepathFolder = folder;

            // New files are matched to links by file name within the chosen folder, as the picker
            // title says.
            BatchRepathResult result = RvtLinkService.RepathFromFolder(_doc,
                targets.Select(t => t.Info), folder);

            // Skipped combines this method's non-disk names with the service's own skip details,
            // and all counts below use this combined list.
            List<string> skipped = skippedKind
                .Select(n => n + ": связь не с диска (Revit Server или облако), путь переписывается по одной")
                .Concat(result.SkippedDetails).ToList();
            AddLog("Перепись из папки «" + folder + "»: переписано " + result.Ok.ToString() +
                   ", не найдено " + result.NotFound.Count.ToString() +
                   ", ошибок " + result.Failed.ToString() +
                   ", пропущено " + skipped.Count.ToString());
            // Each missing file, failure and skip gets its own indented log line under the
            // summary.
            foreach (string not in result.NotFound)
            {
                AddLog("  • не найден файл: " + not);
            }
            foreach (string fail in result.FailureDetails)
            {
                AddLog("  ✗ " + fail);
            }
            foreach (string item in skipped)
            {
                AddLog("  • пропущена: " + item);
            }

            ReloadList();
            Say("Переписано: " + result.Ok.ToString() +
                (result.NotFound.Count > 0
                    ? ", не найдено: " + result.NotFound.Count.ToString() : string.Empty) +
                (result.Failed > 0
                    ? ", ошибок: " + result.Failed.ToString() : string.Empty) +
                (skipped.Count > 0
                    ? ", пропущено: " + skipped.Count.ToString() : string.Empty));

            // A report dialog follows the toast only when something was not found, failed or was
            // skipped; each group lists at most 25 lines.
            if (result.NotFound.Count > 0 || result.Failed > 0 || skipped.Count > 0)
            {
                string report = "Отчёт переписи путей из папки:\n\nПереписано: " +
                    result.Ok.ToString() +
                    "\nНе найдено в папке: " + result.NotFound.Count.ToString() +
                    (result.NotFound.Count > 0
                        ? "\n    " + string.Join("\n    ", result.NotFound.Take(25))
                        : string.Empty) +
                    "\n\nОшибки загрузки: " + result.Failed.ToString() +
                    (result.FailureDetails.Count > 0
                        ? "\n    " + string.Join("\n    ", result.FailureDetails.Take(25))
                        : string.Empty) +
                    "\n\nПропущено, путь не изменён: " + skipped.Count.ToString() +
                    (skipped.Count > 0
                        ? "\n    " + string.Join("\n    ", skipped.Take(25))
                        : string.Empty);
                TelretiaDialog.Message(OwnerWindow, report, Title);
            }
        }

        /// <summary>Одна связь: новый файл с Revit Server или с диска.</summary>
        private void RepathSingle(RvtLinkItemViewModel it)
        {
            // false hides the placement choice that AddLink shows.
            var source = new RepathSourceWindow("Переписать связь «" + it.Name + "».\nОткуда взять новый файл?", false);
            if (OwnerWindow != null)
            {
                source.Owner = OwnerWindow;
            }
            if (source.ShowDialog() != true)
            {
                return;
            }

            // A null or empty path from either picker means cancel.
            string newPath = source.Result == RepathSource.Server
                ? PickServerPath()
                : PickLocalFile(it.Name);
            if (string.IsNullOrEmpty(newPath))
            {
                return;
            }

            // Связь в закрытом рабочем наборе.
            bool inClosedWorkset = it.Info.Status == LinkedFileStatus.InClosedWorkset;

            string name = it.Name;
            string error;
            bool ok = RvtLinkService.RepathLink(_doc, it.Info.TypeId, newPath, out error);
            ReloadList();
            if (ok)
            {
                AddLog("Переписан путь «" + name + "» → " + newPath);
                Say("Путь переписан");
            }
            else if (inClosedWorkset)
            {
                OfferOpenWorksets(WithLead("Не удалось переписать путь:\n" + error));
            }
            else
            {
                TelretiaDialog.Message(OwnerWindow, WithLead("Не удалось переписать путь:\n" + error), Title);
            }
        }

        /// <summary>Предложить открыть диалог рабочих наборов; при открытии окно менеджера закрывается.</summary>
        private void OfferOpenWorksets(string intro)
        {
            // Declining leaves the window open and shows no further message.
            if (!TelretiaDialog.Confirm(OwnerWindow,
                    intro + "\n\nОткрыть диалог «Рабочие наборы» сейчас? Окно менеджера закроется.", Title))
            {
                return;
            }
            // On success the manager window closes; if OwnerWindow is null, nothing is closed.
            if (RvtLinkService.PostOpenWorksetsDialog(_uidoc))
            {
                OwnerWindow?.Close();
                return;
            }
            TelretiaDialog.Message(OwnerWindow, "Не удалось открыть диалог рабочих наборов.", Title);
        }

        /// <summary>Обычный диалог выбора Revit-модели.</summary>
        private static string PickLocalFile(string linkName)
        {
            // Allows any file type besides .rvt; cancel gives null.
            using (var dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Filter = "Revit-модели (*.rvt)|*.rvt|Все файлы (*.*)|*.*";
                dialog.Title = "Новый путь для связи: " + linkName;
                return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.FileName : null;
            }
        }

        private string PickServerPath()
        {
            // The browser can return several paths; the single-link route takes only the first.
            IList<string> paths = PickServerPaths();
            return paths.Count > 0 ? paths[0] : null;
        }

        private IList<string> PickServerPaths()
        {
            // The browser gets the network hosts and version number reported by the Revit
            // application of this document.
            Autodesk.Revit.ApplicationServices.Application app = _doc.Application;
            var browser = new RevitServerBrowserWindow(
                new RevitServerBrowserViewModel(app.GetRevitServerNetworkHosts(), app.VersionNumber),
                SafeIcon());
            if (OwnerWindow != null)
            {
                browser.Owner = OwnerWindow;
            }
            // Cancel gives an empty list, and callers check Count.
            return browser.ShowDialog() == true ? browser.SelectedRsnPaths : new List<string>();
        }

        /// <summary>Иконка окна; если её не удалось создать, окно обходится без неё.</summary>
        private static System.Windows.Media.ImageSource SafeIcon()
        {
            // Any exception while creating the icon yields null, and the browser opens without an
            // icon.
            try
            {
                return Assets.LinkManagerIcon.Create(32);
            }
            catch
            {
                return null;
            }
        }

        // ------------------------------------------------------------
        //  Добавление и удаление связей
        // ------------------------------------------------------------

        /// <summary>
        /// Добавление связей: файлы с Revit Server или с диска, способ размещения выбирается в том же окне.
        /// </summary>
        private void AddLink()
        {
            var source = new RepathSourceWindow("Добавить связь.\nОткуда взять файл модели?", showPlacement: true);
            if (OwnerWindow != null)
            {
                source.Owner = OwnerWindow;
            }
            if (source.ShowDialog() != true)
            {
                return;
            }
            // One placement, chosen once, applies to every file added below.
            ImportPlacement placement = source.Placement;

            if (source.Result == RepathSource.Server)
            {
                // An empty selection, including cancel, ends the command with no change.
                IList<string> rsnPaths = PickServerPaths();
                if (rsnPaths.Count == 0)
                {
                    return;
                }
                int ok = 0, alignedCount = 0;
                var failures = new List<string>();
                foreach (string rsn in rsnPaths)
                {
                    string error;
                    bool aligned;
                    // Each path is added separately; aligned success is counted and noted in the
                    // log line.
                    if (RvtLinkService.AddLink(_doc, rsn, placement, out error, out aligned))
                    {
                        ok++;
                        if (aligned)
                        {
                            alignedCount++;
                        }
                        AddLog("Добавлена связь: " + rsn +
                               (aligned ? " (по внутренним началам)" : string.Empty));
                    }
                    else
                    {
                        failures.Add(rsn + ": " + error);
                        AddLog("Ошибка добавления «" + rsn + "»: " + error);
                    }
                }
                ReloadList();
                Say("Добавлено связей: " + ok.ToString() +
                    (alignedCount > 0
                        ? ", по внутр. началам: " + alignedCount.ToString() : string.Empty) +
                    (failures.Count > 0
                        ? ", ошибок: " + failures.Count.ToString() : string.Empty));
                // Failures are listed in a dialog, at most 25 of them, after the summary toast.
                if (failures.Count > 0)
                {
                    TelretiaDialog.Message(OwnerWindow, "Не удалось добавить:\n" + string.Join("\n", failures.Take(25)), Title);
                }
                return;
            }

            using (var dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Filter = "Revit-модели (*.rvt)|*.rvt";
                dialog.Title = "Выберите Revit-модель(и) для связи";
                // Several files can be picked; this filter, unlike PickLocalFile, offers .rvt
                // only.
                dialog.Multiselect = true;
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }
                int ok = 0, alignedCount = 0;
                var failures = new List<string>();
                foreach (string path in dialog.FileNames)
                {
                    string error;
                    bool aligned;
                    if (RvtLinkService.AddLink(_doc, path, placement, out error, out aligned))
                    {
                        ok++;
                        if (aligned)
                        {
                            alignedCount++;
                        }
                        AddLog("Добавлена связь: " + path +
                               (aligned ? " (по внутренним началам)" : string.Empty));
                    }
                    else
                    {
                        // The dialog line uses only the file name, while the log keeps the full
                        // path.
                        failures.Add(System.IO.Path.GetFileName(path) + ": " + error);
                        AddLog("Ошибка добавления «" + path + "»: " + error);
                    }
                }
                ReloadList();
                Say("Добавлено связей: " + ok.ToString() +
                    (alignedCount > 0
                        ? ", по внутр. началам: " + alignedCount.ToString() : string.Empty) +
                    (failures.Count > 0
                        ? ", ошибок: " + failures.Count.ToString() : string.Empty));
                if (failures.Count > 0)
                {
                    TelretiaDialog.Message(OwnerWindow, "Не удалось добавить:\n" + string.Join("\n", failures.Take(25)), Title);
                }
            }
        }

        private void DeleteOne(RvtLinkItemViewModel item)
        {
            if (item == null)
            {
                return;
            }
            // Confirmation carries any pending lead in front of the warning that all instances go.
            if (!TelretiaDialog.Confirm(OwnerWindow,
                    WithLead("Удалить связь «" + item.Name + "»?\nБудут удалены все её экземпляры. Действие необратимо."), Title))
            {
                return;
            }
            DeleteResult result = RvtLinkService.DeleteMany(_doc, new[] { item.Info });
            // The deleted id is passed as own, so its disappearance is not reported as a change
            // made elsewhere.
            ReloadList(own: new[] { item.Info.TypeId.Number() });
            ReportDelete(result, item.Name);
        }

        private void DeleteSelected()
        {
            List<RvtLinkItemViewModel> targets = CheckedItems();
            if (targets.Count == 0)
            {
                // The command's CanExecute also requires ticks; this return covers direct calls
                // with none.
                return;
            }
            if (!TelretiaDialog.Confirm(OwnerWindow,
                    WithLead("Удалить выбранные связи: " + targets.Count.ToString() +
                             "?\nБудут удалены все их экземпляры. Действие необратимо."), Title))
            {
                return;
            }
            DeleteResult result = RvtLinkService.DeleteMany(_doc, targets.Select(s => s.Info));
            // All target ids go in as own; rows that failed to delete remain in the model, so own
            // only affects rows that actually left.
            ReloadList(own: targets.Select(s => s.Info.TypeId.Number()).ToList());
            ReportDelete(result, null);
        }

        /// <summary>
        /// The log always gets the counts. With no failure a toast follows; otherwise a dialog with
        /// the reason and any lead, or the workset offer when a failed link sits in a closed
        /// workset.
        /// </summary>
        private void ReportDelete(DeleteResult res, string singleName)
        {
            AddLog("Удаление: удалено " + res.Deleted.ToString() +
                   (res.Failed > 0 ? ", не удалось " + res.Failed.ToString() : string.Empty));
            if (res.Failed == 0)
            {
                // singleName only chooses between the single and the counted wording.
                string ok = singleName != null
                    ? "Связь удалена"
                    : "Удалено связей: " + res.Deleted.ToString();
                Say(ok);
                return;
            }
            string message = "Удалено связей: " + res.Deleted.ToString() +
                             ".\nНе удалось удалить: " + res.Failed.ToString() + ".";
            if (!string.IsNullOrEmpty(res.Error))
            {
                message += "\nПричина: " + res.Error;
            }
            message = WithLead(message);
            if (res.AnyClosedWorksetFailed)
            {
                message += "\n\nЧасть связей в закрытых рабочих наборах: откройте их и повторите.";
                OfferOpenWorksets(message);
                return;
            }
            TelretiaDialog.Message(OwnerWindow, message, Title);
        }

        // ------------------------------------------------------------
        //  Прочее
        // ------------------------------------------------------------

        private void Locate(RvtLinkItemViewModel item)
        {
            if (item == null || !item.CanLocate)
            {
                return;
            }
            // Uses the link's first instance id; rows where CanLocate is false are ignored.
            RvtLinkService.Locate(_uidoc, item.Info.FirstInstanceId);
        }

        private void OpenFolder(RvtLinkItemViewModel item)
        {
            if (item == null || !item.CanOpenFolder)
            {
                return;
            }
            // Rows where CanOpenFolder is false are ignored.
            RvtLinkService.OpenContainingFolder(item.Path);
        }

        // ============================================================
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Returns true only when the value really changed; callers use this to chain further
        /// refreshes. The property name comes from CallerMemberName.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            OnChanged(name);
            return true;
        }
    }
}
