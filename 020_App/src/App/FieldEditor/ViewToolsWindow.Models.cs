/*
 * Window state behind a two-tab WPF window: renumbering Revit sheets and a starred list of views
 * that can be opened or closed together. Valid sheets and views are copied into snapshots, and
 * CollectionSync.Merge folds them into the observable row lists that the filtered collection views
 * show. ModelChanged repeats that merge for the elements a model change touched, or for the whole
 * model. Rows that drop out are kept in reserves, and stars of vanished views are remembered by
 * UniqueId so both can return. The search text, the star filter and the numbering fields feed
 * Preview, the hint flags and the commands.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.ViewTools.Models;
using RevitKeys;
using TextData;
using TitleBlockExport;

namespace App.FieldEditor
{
    /// <summary>Состояние окна AlraDex: "Нумерация листов" и "Виды".</summary>
    public partial class ViewToolsViewModel : INotifyPropertyChanged, IWatchesModel
    {
        /// <summary>
        /// Caption for every message and confirmation dialog this window shows.
        /// </summary>
        private const string DialogTitle = "AlraDex: Виды";
        private readonly UIDocument _uidoc;
        /// <summary>
        /// Null when no UIDocument was given; the commands and loaders check one of these two
        /// fields before touching Revit.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// One timer shared by all toasts; ShowToast restarts it and its Tick hides the toast.
        /// </summary>
        private readonly DispatcherTimer _toastTimer;

        /// <summary>
        /// Stays null until LoadFavorites runs; while null, ModelChanged ignores the views tab and
        /// SaveFavorites does nothing.
        /// </summary>
        private FavoriteViews _favorites;
        private ViewTool _tool;
        /// <summary>
        /// Set only while DoCheckAll flips many rows, so OnChecked skips per-row recounts and one
        /// recount runs at the end.
        /// </summary>
        private bool _bulkChecks;
        /// <summary>
        /// Threshold above which opening favorites asks first, and the cap on how many failure
        /// reasons a dialog lists.
        /// </summary>
        private const int ManyViews = 10;

        /// <summary>Текст всплывающего уведомления; гаснет само через 2,5 с.</summary>
        private string _toastMessage;
        private bool _toastVisible;

        /// <summary>Под каким ключом в настройках храним избранное этого проекта.</summary>
        private string _favoritesKey = string.Empty;
        /// <summary>То же, но в старых форматах ключа.</summary>
        private string[] _legacyKeys = new string[0];

        // Элементы, которых сейчас нет в модели, помним: если их вернули через Ctrl+Z, подтягиваем обратно.
        private readonly ItemReserve<long, SheetRow> _removedSheets = new ItemReserve<long, SheetRow>();
        /// <summary>
        /// Removed rows are kept here by long id and passed to Merge so the same row object can
        /// come back.
        /// </summary>
        private readonly ItemReserve<long, ViewRow> _removedViews = new ItemReserve<long, ViewRow>();
        /// <summary>
        /// UniqueIds of starred views that are no longer listed, compared ordinally; SaveFavorites
        /// keeps writing them so the star survives until the view returns.
        /// </summary>
        private readonly HashSet<string> _droppedStars = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// One search string serves both tabs: SheetMatches and ViewMatches both read it.
        /// </summary>
        private string _searchText = string.Empty;
        /// <summary>
        /// Starts on; LoadFavorites turns it off when no loaded view is starred, so the list does
        /// not open empty.
        /// </summary>
        private bool _onlyFavorites = true;

        /// <summary>
        /// The numbering fields stay raw text as typed; ReadInt parses and clamps them only when
        /// Preview runs.
        /// </summary>
        private string _prefix = string.Empty;
        private string _suffix = string.Empty;
        private string _start = "1";
        private string _step = "1";
        private string _digits = "2";

        private string _statusText = string.Empty;

        /// <summary>
        /// Only wires collections, filters, commands, presets and the timer; no sheets or views are
        /// loaded here.
        /// </summary>
        public ViewToolsViewModel(UIDocument uidoc, ViewTool tool)
        {
            _uidoc = uidoc;
            _doc = uidoc == null ? null : uidoc.Document;
            _tool = tool;

            Sheets = new ObservableCollection<SheetRow>();
            // The default view of the collection is what the grid binds to; its Filter hides
            // non-matching rows, and Refresh must be called after the filter inputs change.
            SheetsView = CollectionViewSource.GetDefaultView(Sheets);
            SheetsView.Filter = SheetMatches;

            Views = new ObservableCollection<ViewRow>();
            ViewsView = CollectionViewSource.GetDefaultView(Views);
            ViewsView.Filter = ViewMatches;

            // Apply is enabled only while CanApply finds a checked sheet that passes the search.
            ApplyCommand = new DelegateRevitCommand(p => DoRename(), CanApply);
            OpenViewCommand = new DelegateRevitCommand(DoOpen, null);
            OpenFavoritesCommand = new DelegateRevitCommand(p => DoOpenFavorites(), CanOpenFavorites);
            CloseFavoritesCommand = new DelegateRevitCommand(p => DoCloseFavorites(), CanCloseFavorites);
            PreviewCommand = new UiCommand(p => Preview(), null);
            // A parameter whose text is "1" checks the rows; any other value, including null,
            // unchecks them.
            CheckAllCommand = new UiCommand(p => DoCheckAll(p != null && p.ToString() == "1"), null);
            OnlyFavoritesCommand = new UiCommand(p => OnlyFavorites = !OnlyFavorites, null);
            ClearSearchCommand = new UiCommand(p => SearchText = string.Empty, null);

            // Шаблоны нумерации листов.
            Presets = new PresetStore(StringTable.Text124(), Preset, LoadPreset);

            // Each tick stops the timer before hiding the toast, so a toast is hidden once and not
            // again every 2.5 s.
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            _toastTimer.Tick += (s, e) => { if (s is DispatcherTimer t) t.Stop(); ToastVisible = false; };
        }

        /// <summary>Владелец диалогов.</summary>
        public Window OwnerWindow { get; set; }

        // ----- Шаблон нумерации листов -----
        public PresetStore Presets { get; }

        /// <summary>
        /// Writes the five numbering fields as key=value lines joined by '\n'; with Prefix "A-" and
        /// the defaults the text is "префикс=A-\nсуффикс=\nс=1\nшаг=1\nцифр=2", which LoadPreset
        /// reads back.
        /// </summary>
        private string Preset()
        {
            return string.Join("\n", new[]
            {
                "префикс=" + Prefix, "суффикс=" + Suffix, "с=" + Start, "шаг=" + Step, "цифр=" + Digits
            });
        }

        /// <summary>
        /// Null input changes nothing; keys that are missing keep their current value, and unknown
        /// keys are ignored.
        /// </summary>
        private void LoadPreset(string raw)
        {
            foreach (string line in (raw ?? string.Empty).Split('\n'))
            {
                int eq = line.IndexOf('=');
                // Lines without '=' or starting with '=' carry no key and are skipped.
                if (eq <= 0)
                {
                    continue;
                }
                // Only the first '=' splits, so a value may itself contain '='.
                string value = line.Substring(eq + 1);
                // Each assignment goes through the property setter, so every changed field reruns
                // Preview.
                switch (line.Substring(0, eq))
                {
                    case "префикс": Prefix = value; break;
                    case "суффикс": Suffix = value; break;
                    case "с": Start = value; break;
                    case "шаг": Step = value; break;
                    case "цифр": Digits = value; break;
                }
            }
        }
        public ObservableCollection<SheetRow> Sheets { get; }
        public ICollectionView SheetsView { get; }

        public ObservableCollection<ViewRow> Views { get; }
        public ICollectionView ViewsView { get; }

        public ICommand PreviewCommand { get; }
        public ICommand ApplyCommand { get; }
        public ICommand CheckAllCommand { get; }
        public ICommand OpenViewCommand { get; }
        public ICommand OpenFavoritesCommand { get; }
        public ICommand CloseFavoritesCommand { get; }
        public ICommand OnlyFavoritesCommand { get; }
        public ICommand ClearSearchCommand { get; }

        public ViewTool Tool { get { return _tool; } }

        /// <summary>Описание активной закладки — из общего реестра.</summary>
        public ViewToolInfo Info { get { return ViewToolInfo.Get(_tool); } }

        /// <summary>
        /// Both texts come from the ViewToolInfo registry entry of the current tool.
        /// </summary>
        public string Title { get { return Info.Title; } }
        public string Hint { get { return Info.LongDescription; } }

        public bool IsSheetNumbering { get { return _tool == ViewTool.SheetNumbering; } }
        public bool IsFavorites { get { return _tool == ViewTool.Favorites; } }

        /// <summary>Закладки берутся из реестра: только те, у которых есть своё окно.</summary>
        public List<DisplayItem<ViewTool>> ToolOptions
        {
            get
            {
                // A new list is built on every read, holding only registry entries that have a
                // window.
                return ViewToolInfo.All.Where(p => p.HasWindow).Select(p =>
                    new DisplayItem<ViewTool>(p.Tool, p.Title)).ToList();
            }
        }

        // ----- Нумерация листов -----

        private void ReloadSheets()
        {
            // Full reload of every sheet the query returns, followed by a count in the status
            // line.
            int restored;
            int removed = LoadSheets(SheetQueries.SheetsInOrder(_doc), null, out restored);
            StatusText = SheetsSummary(removed, restored);
        }

        private string SheetsSummary(int removed, int restored)
        {
            // Count of listed sheets plus whatever removed/restored text LabelFormatter produces
            // for the two numbers.
            return StringTable.Text143() + Sheets.Count.ToString() + LabelFormatter.FormatCounts(removed, restored);
        }

        /// <summary>
        /// Snapshots valid, non-template sheets and merges them into Sheets; changed is null for a
        /// full load and the touched id set for a partial one. Returns the removed count and
        /// reports the restored count through restored.
        /// </summary>
        private int LoadSheets(IEnumerable<ViewSheet> sheets, ICollection<long> changed, out int restored)
        {
            bool moved = false;
            List<SheetSnapshot> snapshots = new List<SheetSnapshot>();
            foreach (ViewSheet sheet in sheets)
            {
                // A sheet that throws while being read is skipped instead of stopping the whole
                // load.
                try
                {
                    if (sheet == null || !sheet.IsValidObject || sheet.IsTemplate)
                    {
                        continue;
                    }
                    snapshots.Add(new SheetSnapshot(sheet.Id, sheet.Name, sheet.SheetNumber));
                }
                catch
                {
                }
            }
            // Rows and snapshots are matched by the long form of the element id; the update
            // callback sets moved when SetNames reports a change in name or number.
            SyncResult<SheetRow> result = CollectionSync.Merge<SheetRow, SheetSnapshot, long>(Sheets, snapshots, changed,
                p => p.Id.ToKeyLong(), p => p.Key, CreateSheetRow,
                (row, snapshot) => { if (row.SetNames(snapshot.Name, snapshot.Number)) moved = true; },
                _removedSheets);
            // Rows are ordered by current sheet number with NameHelpers.Order, a missing number
            // sorting as empty text.
            List<SheetRow> ordered = result.Rows.OrderBy(p => p.OldNumber ?? string.Empty, NameHelpers.Order).ToList();
            CollectionSync.ApplyOrder(Sheets, ordered);
            // The view is refreshed only when a search is active and something changed, because
            // changed names can change what the search matches.
            if ((moved || result.Removed.Count > 0 || result.Created.Count > 0 || result.Restored.Count > 0)
                && !string.IsNullOrWhiteSpace(_searchText))
            {
                SheetsView.Refresh();
            }
            // Preview reruns because the checked set or its order may have changed, which changes
            // the proposed numbers.
            Preview();
            restored = result.Restored.Count;
            return result.Removed.Count;
        }

        /// <summary>
        /// Each new row reports check changes to OnChecked, which updates hints and the preview.
        /// </summary>
        private SheetRow CreateSheetRow(SheetSnapshot snapshot)
        {
            SheetRow row = new SheetRow { Id = snapshot.Id, Name = snapshot.Name, OldNumber = snapshot.Number };
            row.Toggled += OnChecked;
            return row;
        }

        /// <summary>Есть хотя бы один отмеченный лист, видимый под фильтром.</summary>
        private bool CanApply(object param) { return Sheets.Any(CountsToApply); }

        /// <summary>Лист отмечен и виден под фильтром.</summary>
        private bool CountsToApply(SheetRow r)
        {
            // Both conditions are needed: a checked row hidden by the search is never renumbered.
            return r.IsChecked && SheetMatches(r);
        }

        // ----- Закладка «Виды» -----

        private void LoadFavorites()
        {
            // The current key and the legacy keys are read before the store, so stars saved under
            // an older key format are still found.
            _favoritesKey = FavoriteViews.KeyOf(_doc);
            _legacyKeys = FavoriteViews.LegacyKeysOf(_doc);
            _favorites = FavoriteViews.Load();
            List<Autodesk.Revit.DB.View> views;
            int restored;
            try
            {
                // Collects every View in the document; on failure only the status line reports it
                // and the list stays as it was.
                views = new FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.View))
                    .Cast<Autodesk.Revit.DB.View>().ToList();
            }
            catch (Exception ex)
            {
                StatusText = StringTable.Text144() + DisplayItem.ClipMessage(ex);
                return;
            }
            LoadViews(views, null, out restored);
            // With nothing starred, the star filter would hide every row, so it is switched off.
            if (Views.Count(p => p.IsFavorite) == 0)
            {
                OnlyFavorites = false;
            }
            StatusText = ViewsSummary(0, restored);
        }

        /// <summary>
        /// Two message forms: with stars it shows total and starred counts, without stars it
        /// appends an extra hint after the counts.
        /// </summary>
        private string ViewsSummary(int removed, int restored)
        {
            int favorites = Views.Count(p => p.IsFavorite);
            string counts = LabelFormatter.FormatCounts(removed, restored);
            if (favorites != 0)
            {
                return StringTable.Text145() + Views.Count.ToString() + StringTable.Text146() + favorites.ToString() + counts;
            }
            return StringTable.Text145() + Views.Count.ToString() + counts + StringTable.Text147();
        }

        private int LoadViews(IEnumerable<Autodesk.Revit.DB.View> views, ICollection<long> changed, out int restored)
        {
            // Starred UniqueIds from the current and legacy keys; an empty set when the store is
            // not loaded.
            HashSet<string> saved = _favorites == null
                ? new HashSet<string>(StringComparer.Ordinal)
                : new HashSet<string>(_favorites.For(_favoritesKey, _legacyKeys), StringComparer.Ordinal);
            List<ViewSnapshot> snapshots = new List<ViewSnapshot>();
            foreach (Autodesk.Revit.DB.View view in views)
            {
                try
                {
                    if (view == null || !view.IsValidObject)
                    {
                        continue;
                    }
                    // Templates and views that cannot be printed never appear in the list.
                    if (view.IsTemplate || !view.CanBePrinted)
                    {
                        continue;
                    }
                    string name = view.Name ?? string.Empty;
                    ViewSheet sheet = view as ViewSheet;
                    // Sheets show their number before the name, while the plain name is used as
                    // the sort key, so sheets sort among views by name.
                    string label = sheet != null ? sheet.SheetNumber + StringTable.Text148() + name : name;
                    snapshots.Add(new ViewSnapshot(view.Id, view.UniqueId, label, KindName(view), name));
                }
                catch
                {
                }
            }
            bool moved = false;
            // Same id-keyed merge as for sheets; SetDetails reports whether name, kind or sort key
            // changed.
            SyncResult<ViewRow> result = CollectionSync.Merge<ViewRow, ViewSnapshot, long>(Views, snapshots, changed,
                p => p.Id.ToKeyLong(), p => p.Key, p => CreateViewRow(p, saved),
                (row, snapshot) => { if (row.SetDetails(snapshot.Name, snapshot.Kind, snapshot.SortKey)) moved = true; },
                _removedViews);
            // A starred view that drops out keeps its star by UniqueId, so it is starred again if
            // it comes back.
            foreach (ViewRow row in result.Removed)
            {
                if (row.IsFavorite && !string.IsNullOrEmpty(row.UniqueId))
                {
                    _droppedStars.Add(row.UniqueId);
                }
            }
            // A restored row brings its own star state, so its remembered star is no longer
            // needed.
            foreach (ViewRow row in result.Restored)
            {
                if (!string.IsNullOrEmpty(row.UniqueId))
                {
                    _droppedStars.Remove(row.UniqueId);
                }
            }
            // Views are ordered by plain name using the current culture's string order.
            List<ViewRow> ordered = result.Rows.OrderBy(p => p.SortKey ?? string.Empty, StringComparer.CurrentCulture).ToList();
            CollectionSync.ApplyOrder(Views, ordered);
            // A refresh is needed only when a filter is active, since only then can changes alter
            // which rows are shown.
            if (moved || result.Removed.Count > 0 || result.Created.Count > 0 || result.Restored.Count > 0)
            {
                if (_onlyFavorites || !string.IsNullOrWhiteSpace(_searchText))
                {
                    ViewsView.Refresh();
                }
            }
            RefreshHints();
            restored = result.Restored.Count;
            return result.Removed.Count;
        }

        /// <summary>
        /// A new row is starred if saved in settings or remembered from an earlier removal; the
        /// remembered entry is then removed because the row now holds the star.
        /// </summary>
        private ViewRow CreateViewRow(ViewSnapshot snapshot, HashSet<string> saved)
        {
            ViewRow row = new ViewRow
            {
                Id = snapshot.Id, UniqueId = snapshot.UniqueId, Name = snapshot.Name, Kind = snapshot.Kind, SortKey = snapshot.SortKey
            };
            row.IsFavorite = saved.Contains(snapshot.UniqueId) || _droppedStars.Contains(snapshot.UniqueId);
            _droppedStars.Remove(snapshot.UniqueId);
            // The handler is attached after IsFavorite is set, so the initial value assigned here
            // cannot reach it.
            row.Toggled += StarViewChanged;
            return row;
        }

        /// <summary>
        /// Tries to make the row's view active; a view missing from the document is removed from
        /// the list instead.
        /// </summary>
        private void DoOpen(object param)
        {
            if (_uidoc == null)
            {
                return;
            }
            ViewRow row = param as ViewRow;
            if (row == null)
            {
                return;
            }
            Autodesk.Revit.DB.View view = _doc.GetElement(row.Id) as Autodesk.Revit.DB.View;
            if (view == null)
            {
                RemoveView(row);
                StatusText = "«" + row.Name + "» уже нет в проекте.";
                return;
            }
            // Setting ActiveView is tried first and gives a toast on success; if it throws,
            // RequestViewChange is the fallback.
            try
            {
                _uidoc.ActiveView = view;
                ShowToast("Перешли на вид «" + row.Name + "».");
                return;
            }
            catch
            {
            }
            try
            {
                _uidoc.RequestViewChange(view);
                // Reaching this line means the direct switch failed and only a request was made,
                // so the status line explains that.
                StatusText = "Этот вид сейчас не в окне — Revit его не переключит.";
            }
            catch (Exception ex)
            {
                StatusText = "Вид не открылся: " + DisplayItem.ClipMessage(ex);
            }
        }

        /// <summary>
        /// Starred rows that also pass the current filter, so a search narrows what the bulk open
        /// and close commands act on.
        /// </summary>
        private List<ViewRow> FavoriteRows()
        {
            return Views.Where(p => p.IsFavorite && ViewMatches(p)).ToList();
        }

        private bool CanOpenFavorites(object param)
        {
            return FavoriteRows().Count > 0;
        }

        private bool CanCloseFavorites(object param)
        {
            return FavoriteRows().Count > 0;
        }

        /// <summary>Закрыть окна отмеченных видов; активный закрываем последним.</summary>
        private void DoCloseFavorites()
        {
            if (_uidoc == null)
            {
                return;
            }
            HashSet<long> wanted = new HashSet<long>(FavoriteRows().Select(p => p.Id.ToKeyLong()));
            if (wanted.Count == 0)
            {
                return;
            }
            IList<UIView> openViews;
            try
            {
                openViews = _uidoc.GetOpenUIViews();
            }
            catch (Exception ex)
            {
                StatusText = "Окна проекта не получить: " + DisplayItem.ClipMessage(ex);
                return;
            }
            // -1 when there is no active view.
            long activeId = _uidoc.ActiveView == null ? -1 : _uidoc.ActiveView.Id.ToKeyLong();
            // Ordering puts the active view's window last; OrderBy is stable, so the others keep
            // their order.
            List<UIView> hit = openViews.Where(v => wanted.Contains(v.ViewId.ToKeyLong()))
                .OrderBy(p => p.ViewId.ToKeyLong() == activeId ? 1 : 0).ToList();
            if (hit.Count == 0)
            {
                ShowToast("Этих видов нет в открытых окнах — сперва откройте их.");
                return;
            }
            bool keepOne = false;
            // When every open window is a target, the last one, which is the active view's window
            // if that was targeted, stays open; with 3 windows all starred, 2 are closed.
            if (hit.Count == openViews.Count)
            {
                // Revit не даёт закрыть последнее окно документа.
                hit.RemoveAt(hit.Count - 1);
                keepOne = true;
            }
            int closed = 0, failed = 0;
            foreach (UIView uiv in hit)
            {
                try
                {
                    uiv.Close();
                    ++closed;
                }
                catch
                {
                    ++failed;
                }
            }
            string summary = "Закрыли окна видов: " + closed.ToString();
            if (keepOne)
            {
                summary += " (одно оставили: нельзя закрыть последнее окно)";
            }
            if (failed > 0)
            {
                summary += ", не вышло: " + failed.ToString();
            }
            // A partial result goes to the status line, which stays visible; a toast is used only
            // when every window closed.
            if (keepOne || failed > 0)
            {
                StatusText = summary + ".";
                return;
            }
            ShowToast(summary);
        }

        /// <summary>
        /// The row goes into the reserve like a merge removal, and its star is remembered, so a
        /// later merge can restore both.
        /// </summary>
        private void RemoveView(ViewRow row)
        {
            _removedViews.Keep(row.Id.ToKeyLong(), row);
            if (row.IsFavorite && !string.IsNullOrEmpty(row.UniqueId))
            {
                _droppedStars.Add(row.UniqueId);
            }
            Views.Remove(row);
            RefreshHints();
        }

        public string StatusText
        {
            get { return _statusText; }
            // Only this class sets the status text; the UI reads it through change notification.
            private set { SetField(ref _statusText, value); }
        }

        /// <summary>Текст короткого уведомления — оно гаснет само.</summary>
        public string ToastMessage
        {
            get { return _toastMessage; }
            private set { SetField(ref _toastMessage, value); }
        }

        public bool ToastVisible
        {
            get { return _toastVisible; }
            private set { SetField(ref _toastVisible, value); }
        }

        /// <summary>
        /// Stopping before starting resets the interval, so a new toast gets the full 2.5 s even if
        /// one is already showing.
        /// </summary>
        private void ShowToast(string text)
        {
            ToastMessage = text;
            ToastVisible = true;
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        /// <summary>Закрытие окна: гасим таймер, иначе он тикнул бы уже в закрытый UI.</summary>
        public void StopToast()
        {
            _toastTimer.Stop();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Returns false and raises nothing when the value is equal; setters use the result to skip
        /// Preview and refreshes.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            OnPropertyChanged(name);
            return true;
        }

        // ----- Наблюдение: живой список -----

        private void OnChecked()
        {
            if (_bulkChecks)
            {
                return; // пакетные «Отметить всё»/«Снять» — после всех, одним пересчётом; иначе пересчёт на каждую строку
            }
            RefreshHints();
            Preview();
        }

        /// <summary>
        /// Any star toggle rewrites the whole favorites list for this project.
        /// </summary>
        private void StarViewChanged()
        {
            SaveFavorites();
        }

        public WatchKind WatchMode { get { return WatchKind.Elements; } }

        public bool WatchOwnEdits { get { return false; } }

        /// <summary>
        /// Sheet tab and views tab are handled separately; each either reloads everything for a
        /// whole-model change or merges only touched elements, and updates the status only when
        /// counts moved.
        /// </summary>
        public void ModelChanged(ModelChange e)
        {
            if (e == null || _doc == null)
            {
                return;
            }
            if (IsSheetNumbering)
            {
                int before = Sheets.Count;
                int removed;
                int restored;
                if (e.Whole)
                {
                    removed = LoadSheets(SheetQueries.SheetsInOrder(_doc), null, out restored);
                }
                else
                {
                    List<ViewSheet> sheets = e.Changed<ViewSheet>();
                    // Affected receives the ids of sheets already listed; together with the
                    // changed sheets it forms the id set passed to the merge.
                    List<ElementId> gone = e.Affected(Sheets.Select(p => p.Id));
                    // Nothing relevant changed, so no merge runs and the status line keeps its
                    // text.
                    if (sheets.Count == 0 && gone.Count == 0)
                    {
                        return;
                    }
                    removed = LoadSheets(sheets, changedIds(sheets, gone), out restored);
                }
                if (removed > 0 || restored > 0 || Sheets.Count != before)
                {
                    StatusText = SheetsSummary(removed, restored);
                }
                return;
            }

            // The views tab has not been loaded yet, so there is nothing to merge into.
            if (_favorites == null)
            {
                return;
            }

            int loaded = Views.Count;
            int dropped;
            int back;
            if (e.Whole)
            {
                dropped = LoadViews(CatalogViews(), null, out back);
            }
            else
            {
                List<Autodesk.Revit.DB.View> changed = e.Changed<Autodesk.Revit.DB.View>();
                List<ElementId> gone = e.Affected(Views.Select(p => p.Id));
                if (changed.Count == 0 && gone.Count == 0)
                {
                    return;
                }
                dropped = LoadViews(changed, changedIds(changed, gone), out back);
            }
            if (dropped > 0 || back > 0 || Views.Count != loaded)
            {
                StatusText = ViewsSummary(dropped, back);
            }
        }

        /// <summary>
        /// Union of the given affected ids and the ids of changed elements; an element whose Id
        /// throws is left out.
        /// </summary>
        private static HashSet<long> changedIds(IEnumerable<Element> changed, IEnumerable<ElementId> wereThere)
        {
            HashSet<long> ids = new HashSet<long>(wereThere.Select(p => p.ToKeyLong()));
            foreach (Element e in changed)
            {
                try
                {
                    ids.Add(e.Id.ToKeyLong());
                }
                catch
                {
                }
            }
            return ids;
        }

        /// <summary>
        /// Same collection as LoadFavorites, but failure returns an empty list instead of
        /// reporting.
        /// </summary>
        private List<Autodesk.Revit.DB.View> CatalogViews()
        {
            try
            {
                return new FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.View))
                    .Cast<Autodesk.Revit.DB.View>().ToList();
            }
            catch
            {
                return new List<Autodesk.Revit.DB.View>();
            }
        }

        /// <summary>Тип вида словом — его легко прочесть в списке рядом с именем.</summary>
        private static string KindName(Autodesk.Revit.DB.View view)
        {
            switch (view.ViewType)
            {
                case ViewType.FloorPlan:
                    return "План";
                case ViewType.CeilingPlan:
                    return "План потолка";
                case ViewType.EngineeringPlan:
                    return StringTable.Text151();
                case ViewType.Elevation:
                    return "Вид";
                case ViewType.Detail:
                    return "Узел";
                case ViewType.DraftingView:
                    return "Узел";
                case ViewType.ThreeD:
                    return "3D";
                case ViewType.DrawingSheet:
                    return StringTable.Text156();
                case ViewType.Section:
                    return "Разрез";
                case ViewType.AreaPlan:
                    return "План зоны";
                case ViewType.Rendering:
                    return "Визуализация";
                case ViewType.Walkthrough:
                    return "Обход";
                case ViewType.Legend:
                    return "Легенда";
                case ViewType.Schedule:
                    return "Спецификация";
                case ViewType.PanelSchedule:
                    return "Спецификация электрощитов";
                case ViewType.ColumnSchedule:
                    return "Спецификация стоечного перекрытия";
                case ViewType.Report:
                case ViewType.CostReport:
                case ViewType.LoadsReport:
                case ViewType.PresureLossReport:
                case ViewType.SystemsAnalysisReport:
                    return StringTable.Text165();
                default:
                    return "Вид";
            }
        }

        /// <summary>
        /// The stored list for this project's key is cleared and refilled in place with the
        /// UniqueIds of starred rows, then the remembered stars of missing views are appended
        /// without duplicates before Save.
        /// </summary>
        private void SaveFavorites()
        {
            if (_favorites == null || _doc == null)
            {
                return;
            }
            List<string> list = _favorites.For(_favoritesKey, _legacyKeys);
            list.Clear();
            list.AddRange(Views.Where(p => p.IsFavorite).Select(p => p.UniqueId));
            List<string> dropped = _droppedStars.Where(p => !list.Contains(p)).ToList();
            list.AddRange(dropped);
            if (!_favorites.Save())
            {
                // ReadFailed selects which of two messages the failed save shows.
                StatusText = _favorites.ReadFailed ? StringTable.Text168() : StringTable.Text167();
            }
            // With the star filter on, an unstarred row must disappear at once, so the view is
            // refreshed.
            if (_onlyFavorites)
            {
                ViewsView.Refresh();
            }
            RefreshHints();
        }

        // ----- Видимость строк: отметка и поиск -----

        public string CountText
        {
            get
            {
                if (IsSheetNumbering)
                {
                    if (Sheets.Count == 0)
                    {
                        return string.Empty;
                    }
                    if (string.IsNullOrWhiteSpace(_searchText))
                    {
                        return "Отмечено: " + Sheets.Count(p => p.IsChecked).ToString() + " из " + Sheets.Count.ToString();
                    }
                    int hiddenChecked = CheckedHidden();
                    return "Показано: " + CheckedSheets().Count.ToString() + " из " + SheetsView.Cast<object>().Count().ToString()
                        + (hiddenChecked > 0 ? " · скрыто под фильтром: " + hiddenChecked.ToString() : string.Empty);
                }
                if (Views.Count == 0)
                {
                    return string.Empty;
                }
                return "Показано: " + ViewsView.Cast<object>().Count().ToString()
                    + " из " + Views.Count(p => p.IsFavorite).ToString();
            }
        }

        /// <summary>При «Отметить все» меняем только видимые — иначе спрятанные вслепую попадут и в нумерацию.</summary>
        private void DoCheckAll(bool isChecked)
        {
            _bulkChecks = true;
            try
            {
                foreach (SheetRow sheet in Sheets)
                {
                    if (SheetMatches(sheet))
                    {
                        sheet.IsChecked = isChecked;
                    }
                }
            }
            finally
            {
                _bulkChecks = false;
            }
            RefreshHints();
            Preview();
        }

        /// <summary>
        /// Prefix and suffix turn null into empty text; the three numeric fields keep any text,
        /// including null, which ReadInt handles.
        /// </summary>
        public string Prefix { get { return _prefix; } set { if (SetField(ref _prefix, value ?? string.Empty)) { Preview(); } } }
        public string Suffix { get { return _suffix; } set { if (SetField(ref _suffix, value ?? string.Empty)) { Preview(); } } }
        public string Start { get { return _start; } set { if (SetField(ref _start, value)) { Preview(); } } }
        public string Step { get { return _step; } set { if (SetField(ref _step, value)) { Preview(); } } }
        public string Digits { get { return _digits; } set { if (SetField(ref _digits, value)) { Preview(); } } }

        /// <summary>
        /// Trims, parses an invariant integer, returns fallback when parsing fails, otherwise
        /// clamps; step " 12000 " with range -1000..1000 gives 1000, and "abc" gives the fallback.
        /// </summary>
        private static int ReadInt(string s, int fallback, int min, int max)
        {
            int value;
            if (!int.TryParse((s ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return fallback;
            }
            return Math.Min(max, Math.Max(min, value));
        }

        /// <summary>
        /// Does nothing outside the numbering tab or without a document.
        /// </summary>
        private void Preview()
        {
            if (!IsSheetNumbering || _doc == null)
            {
                return;
            }

            // Numbers are assigned in the order of the checked, visible sheets.
            List<SheetRow> rows = CheckedSheets();
            // Start is clamped to -10000..100000, step to -1000..1000, digits to 1..9, with
            // defaults 1, 1 and 2 when unparsable.
            List<string> numbers = SheetQueries.SheetNumberSeries(rows.Count, _prefix, _suffix,
                ReadInt(_start, 1, -10000, 100000),
                ReadInt(_step, 1, -1000, 1000), ReadInt(_digits, 2, 1, 9));

            // Every row is cleared first, so unchecked or hidden sheets show no proposed number.
            foreach (SheetRow row in Sheets)
            {
                row.NewNumber = string.Empty;
            }
            // Bounded by both counts, so a shorter series leaves the remaining rows empty.
            for (int i = 0; i < numbers.Count && i < rows.Count; i++)
            {
                rows[i].NewNumber = numbers[i];
            }
            RefreshHints();
        }

        /// <summary>Листы, которых уже нет в модели, сначала убираем из списка; затем переименовываем отмеченные.</summary>
        private void DoRename()
        {
            // If any listed sheet is gone, those rows go to the reserve, the preview is redone and
            // the method stops, so the user sees the new numbering before applying again.
            List<SheetRow> missing = Sheets.Where(p => !(_doc.GetElement(p.Id) is ViewSheet)).ToList();
            if (missing.Count > 0)
            {
                foreach (SheetRow row in missing)
                {
                    _removedSheets.Keep(row.Id.ToKeyLong(), row);
                    Sheets.Remove(row);
                }
                Preview();
                StatusText = StringTable.Text184() + missing.Count.ToString() + StringTable.Text185();
                return;
            }
            List<SheetRow> sheets = CheckedSheets();
            int hidden = CheckedHidden();
            List<SheetRenameEntry> rows = sheets.Select(p =>
                new SheetRenameEntry { Id = p.Id, Name = p.Name, OldNumber = p.OldNumber, NewNumber = p.NewNumber }).ToList();
            // Numbers and names of the sheets not being renamed are passed as already taken, so
            // ChangeSummary can check new numbers against them; a null result means no problem.
            HashSet<SheetRow> chosen = new HashSet<SheetRow>(sheets);
            IEnumerable<ValueTuple<string, string>> taken = Sheets.Where(p => !chosen.Contains(p))
                .Select(p => new ValueTuple<string, string>(p.OldNumber, p.Name));

            string problem = SheetQueries.ChangeSummary(rows, taken);
            if (problem != null)
            {
                StatusText = problem;
                // Нельзя закрыть молча: если окно свёрнуто, ясно только то, что ничего не происходит.
                TelretiaDialog.Message(OwnerWindow, problem, DialogTitle);
                return;
            }

            // Entries whose number does not change are not counted; with none left, nothing is
            // renamed.
            int renumber = rows.Count(p => !p.Unchanged);
            if (renumber == 0)
            {
                ShowToast("Новая нумерация совпадает с текущей — переименовывать нечего.");
                return;
            }
            // The confirmation mentions the checked sheets hidden by the search when there are
            // any.
            if (!TelretiaDialog.Confirm(OwnerWindow, "Переименовать листы по новой нумерации: " + renumber.ToString() + " шт."
                + (hidden > 0 ? "\nМеньше списка: " + hidden.ToString() + " — с неперечисленными их разделами." : string.Empty)
                + StringTable.Text192(), DialogTitle))
            {
                return;
            }

            RenameReport result = SheetQueries.RenameSheets(_doc, rows);
            ForgetClearedStars();
            if (result.Failures.Count == 0)
            {
                ShowToast("Переименовано листов: " + result.Changed.ToString());
                return;
            }
            // At most ManyViews failure reasons are shown.
            string view = "Переименовано: " + result.Changed.ToString() + ". Не вышло: " + result.Failures.Count.ToString() + ".\nПервые причины: "
                + string.Join("; ", result.Failures.Take(ManyViews));
            TelretiaDialog.Message(OwnerWindow, view, DialogTitle);
        }

        // ----- Закладка «Виды»: фильтр, звёзды, переходы -----

        public string SearchText
        {
            get { return _searchText; }
            set
            {
                // The property name is passed explicitly; an unchanged value stops here without
                // refreshing.
                if (!SetField(ref _searchText, value ?? string.Empty, "SearchText"))
                {
                    return;
                }
                // Both views refresh because one search string filters both tabs; Preview reruns
                // because the visible checked set sets the numbering.
                SheetsView.Refresh();
                ViewsView.Refresh();
                RefreshHints();
                Preview();
            }
        }

        public bool OnlyFavorites
        {
            get { return _onlyFavorites; }
            set
            {
                if (SetField(ref _onlyFavorites, value, "OnlyFavorites"))
                {
                    ViewsView.Refresh();
                    RefreshHints();
                }
            }
        }

        /// <summary>
        /// Anything other than a SheetRow is hidden; matching is left to NameHelpers.ContainsText
        /// on the row's SearchBlob.
        /// </summary>
        private bool SheetMatches(object item)
        {
            SheetRow row = item as SheetRow;
            if (row == null)
            {
                return false;
            }
            return NameHelpers.ContainsText(row.SearchBlob, _searchText);
        }

        /// <summary>Отмеченные листы, видимые под фильтром.</summary>
        private List<SheetRow> CheckedSheets()
        {
            return NameHelpers.WhereAll(Sheets, p => p.IsChecked, CountsToApply);
        }

        private int CheckedHidden()
        {
            return NameHelpers.CountMatching(Sheets, p => p.IsChecked, CountsToApply);
        }

        public bool IsSheetsEmpty { get { return IsSheetNumbering && Sheets.Count == 0; } }

        public bool IsSheetsNoMatch { get { return IsSheetNumbering && Sheets.Count > 0 && SheetsView.IsEmpty; } }

        public bool IsFavoritesEmpty
        {
            get
            {
                // True only when the star filter hides everything because nothing is starred.
                return IsFavorites && _onlyFavorites && Views.Count > 0
                    && !Views.Any(p => p.IsFavorite);
            }
        }

        /// <summary>
        /// Excludes the no-stars case, so at most one of the two views-tab hints is true.
        /// </summary>
        public bool IsViewsNoMatch { get { return IsFavorites && Views.Count > 0 && !IsFavoritesEmpty && ViewsView.IsEmpty; } }

        /// <summary>
        /// These properties are computed and have no setters, so they are announced together
        /// whenever their inputs change.
        /// </summary>
        private void RefreshHints()
        {
            foreach (string name in new[] { "IsSheetsEmpty", "IsSheetsNoMatch", "IsFavoritesEmpty", "IsViewsNoMatch", "CountText" })
            {
                OnPropertyChanged(name);
            }
        }

        // ----- Закладка «Виды»: переход к отмеченному -----

        private bool ViewMatches(object item)
        {
            ViewRow row = item as ViewRow;
            if (row == null)
            {
                return false;
            }
            if (_onlyFavorites && !row.IsFavorite)
            {
                return false;
            }
            return string.IsNullOrWhiteSpace(_searchText)
                || row.SearchBlob.IndexOf(_searchText.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Each found view is made active in turn, so the last one opened ends up active; views
        /// missing from the document are removed from the list.
        /// </summary>
        private void DoOpenFavorites()
        {
            if (_uidoc == null)
            {
                return;
            }
            List<ViewRow> files = FavoriteRows();
            if (files.Count == 0)
            {
                return;
            }
            // More than ManyViews views need confirmation first.
            if (files.Count > ManyViews && !TelretiaDialog.Confirm(OwnerWindow,
                StringTable.Text204() + files.Count.ToString() + StringTable.Text205(), DialogTitle))
            {
                return;
            }
            int opened = 0;
            List<string> failures = new List<string>();
            foreach (ViewRow item in files.ToList())
            {
                Autodesk.Revit.DB.View view = _doc.GetElement(item.Id) as Autodesk.Revit.DB.View;
                if (view == null)
                {
                    RemoveView(item);
                    continue;
                }
                try
                {
                    _uidoc.ActiveView = view;
                    ++opened;
                }
                catch (Exception ex)
                {
                    failures.Add(item.Name + StringTable.Text206() + DisplayItem.ClipMessage(ex));
                }
            }
            // Full success gives a toast; otherwise a dialog lists at most ManyViews failure
            // reasons.
            if (failures.Count == 0)
            {
                ShowToast(StringTable.Text207() + opened.ToString());
                return;
            }
            TelretiaDialog.Message(OwnerWindow, StringTable.Text207() + opened.ToString() + StringTable.Text208() + failures.Count.ToString()
                + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, failures.Take(ManyViews)), DialogTitle);
        }

        /// <summary>
        /// Sheet data read once from Revit; Key holds the long form of the id used to match rows in
        /// the merge.
        /// </summary>
        private sealed class SheetSnapshot
        {
            public SheetSnapshot(ElementId id, string name, string number)
            {
                Id = id;
                Key = id.ToKeyLong();
                Name = name;
                Number = number;
            }

            public ElementId Id { get; }
            public long Key { get; }
            public string Name { get; }
            public string Number { get; }
        }

        /// <summary>
        /// UniqueId becomes empty text when missing; Name is the display label, sheet number
        /// included, while SortKey is the plain view name.
        /// </summary>
        private sealed class ViewSnapshot
        {
            public ViewSnapshot(ElementId id, string uniqueId, string name, string kind, string sortKey)
            {
                Id = id;
                Key = id.ToKeyLong();
                UniqueId = uniqueId ?? string.Empty;
                Name = name;
                Kind = kind;
                SortKey = sortKey;
            }

            public ElementId Id { get; }
            public long Key { get; }
            public string UniqueId { get; }
            public string Name { get; }
            public string Kind { get; }
            public string SortKey { get; }
        }
    }
}
