/*
 * Backs a Revit window that runs either of two tools: sheet renumbering or a list of favourite
 * views. Load reads the sheets or the views, depending on Tool, and merges them into the
 * observable collections through RowSync.Merge, so rows already listed keep their ticks and stars.
 * ModelChanged later merges only the elements a model change touched or deleted. Rows the model
 * takes away wait in the RowReserve fields, and their stars wait in _droppedStars, until they come
 * back. For sheets, the numbering fields feed BuildPreview, which writes NewNumber onto the ticked
 * rows, and ApplyNumbers validates, confirms, writes through SheetNumberService and then reloads.
 * For views, each star toggle rewrites the project's list in FavoriteViews.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.Core.Presets;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.ViewTools.Models;
using AlraDex.ViewTools.Services;
using SheetItem = App.FieldEditor.SheetRow;
using ViewItem = App.FieldEditor.ViewRow;

namespace AlraDex.ViewTools.ViewModels
{
    /// <summary>
    /// Raises PropertyChanged for the window's bindings and, as an IWatchesModel, has model edits
    /// passed to ModelChanged.
    /// </summary>
    public class ViewToolsViewModel : INotifyPropertyChanged, IWatchesModel
    {
        private const string DialogTitle = "AlraDex: Виды";

        /// <summary>
        /// May be null; _doc is then null too, and Load, ModelChanged and BuildPreview return
        /// early.
        /// </summary>
        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        /// <summary>
        /// Fires once per Toast call: its Tick handler stops it and hides the toast.
        /// </summary>
        private readonly DispatcherTimer _toastTimer;

        private ViewTool _tool;
        /// <summary>
        /// Stays null until LoadViews has run, so SaveFavorites and the views branch of
        /// ModelChanged do nothing before then.
        /// </summary>
        private FavoriteViews _favorites;

        // The favourites list is keyed by the project, so it is written
        // once here rather than looked up on every toggle.
        private string _favoritesKey = string.Empty;
        /// <summary>
        /// Passed with _favoritesKey to FavoriteViews.For whenever the stored list is read or
        /// written.
        /// </summary>
        private string _docTitle = string.Empty;

        // Rows the model has taken away, kept so they can come back as they were.
        private readonly RowReserve<long, SheetItem> _removedSheets = new RowReserve<long, SheetItem>();
        /// <summary>
        /// Both reserves are keyed by ElementIds.Number of the row's element id, the same key the
        /// merges match rows on.
        /// </summary>
        private readonly RowReserve<long, ViewItem> _removedViews = new RowReserve<long, ViewItem>();

        // UIDs of starred rows the model removed, so the star is still saved
        // while the row is gone and comes back with it.
        private readonly HashSet<string> _droppedStars = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Never null: the setter turns null into an empty string, and the filters trim it before
        /// matching.
        /// </summary>
        private string _searchText = string.Empty;
        // Favourites is the whole reason this window exists, so it starts
        // filtered to them rather than dumping the model on the user.
        private bool _onlyFavorites = true;

        /// <summary>
        /// The numbering settings are kept as typed text; BuildPreview parses them through Number,
        /// falling back to 1, 1 and 2 when Start, Step or Digits is not a whole number.
        /// </summary>
        private string _prefix = string.Empty;
        private string _suffix = string.Empty;
        private string _start = "1";
        private string _step = "1";
        private string _digits = "2";

        private string _statusText = string.Empty;

        /// <summary>
        /// Fills no list itself; Sheets and Views stay empty until Load runs, either called
        /// directly or posted by the Tool setter.
        /// </summary>
        public ViewToolsViewModel(UIDocument uidoc, ViewTool tool)
        {
            _uidoc = uidoc;
            _doc = uidoc == null ? null : uidoc.Document;
            _tool = tool;

            Sheets = new System.Collections.ObjectModel.ObservableCollection<SheetItem>();
            SheetsView = CollectionViewSource.GetDefaultView(Sheets);
            SheetsView.Filter = FilterSheet;

            Views = new System.Collections.ObjectModel.ObservableCollection<ViewItem>();
            ViewsView = CollectionViewSource.GetDefaultView(Views);
            ViewsView.Filter = FilterView;

            // Renumbering is only enabled while at least one sheet row is ticked.
            ApplyCommand = new App.FieldEditor.DelegateRevitCommand(_ => ApplyNumbers(), _ => Sheets.Any(s => s.IsChecked));
            OpenViewCommand = new App.FieldEditor.DelegateRevitCommand(o => OpenView(o as ViewItem), null);
            PreviewCommand = new UiCommand(_ => BuildPreview());
            // The parameter "1" ticks every sheet; any other value, or null, clears every tick.
            CheckAllCommand = new UiCommand(o => SetAllChecks(o != null && o.ToString() == "1"));
            OnlyFavoritesCommand = new UiCommand(_ => OnlyFavorites = !OnlyFavorites);
            ClearSearchCommand = new UiCommand(_ => SearchText = string.Empty);
            // The preset bar under the key "viewtools-numbering" gets the capture and apply pair
            // below, so presets hold numbering settings only.
            Presets = new PresetBarViewModel("viewtools-numbering", CapturePreset, ApplyPreset);

            // 2.5 seconds after the last Toast call the message is hidden.
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            _toastTimer.Tick += (s, e) =>
            {
                var t = s as DispatcherTimer;
                if (t != null) t.Stop();
                ToastVisible = false;
            };
        }

        public Window OwnerWindow { get; set; }

        public PresetBarViewModel Presets { get; }

        // What the numbering preset keeps: only the numbering settings.
        // Setting them refreshes the preview, so applying one is recalculated at once.
        private string CapturePreset()
        {
            // Writes one key=value line per setting, e.g.
            // "prefix=A-\nsuffix=\nstart=1\nstep=1\ndigits=2".
            return string.Join("\n",
                "prefix=" + Prefix,
                "suffix=" + Suffix,
                "start=" + Start,
                "step=" + Step,
                "digits=" + Digits);
        }

        /// <summary>
        /// Splits on the first '=', so "prefix=a=b" sets Prefix to "a=b". Lines without '=', or
        /// starting with it, are skipped, and so are unknown keys. Keys that are missing leave the
        /// current value alone. Each setter rebuilds the preview when its value changes, so one
        /// preset can trigger up to five rebuilds.
        /// </summary>
        private void ApplyPreset(string body)
        {
            foreach (string line in (body ?? string.Empty).Split('\n'))
            {
                int cut = line.IndexOf('=');
                if (cut <= 0) continue;
                string value = line.Substring(cut + 1);
                switch (line.Substring(0, cut))
                {
                    case "prefix": Prefix = value; break;
                    case "suffix": Suffix = value; break;
                    case "start": Start = value; break;
                    case "step": Step = value; break;
                    case "digits": Digits = value; break;
                }
            }
        }

        // --- lists -------------------------------------------------
        public System.Collections.ObjectModel.ObservableCollection<SheetItem> Sheets { get; }
        /// <summary>
        /// The default view over Sheets, filtered by FilterSheet; its IsEmpty drives
        /// IsSheetsNoMatch.
        /// </summary>
        public ICollectionView SheetsView { get; }

        public System.Collections.ObjectModel.ObservableCollection<ViewItem> Views { get; }
        /// <summary>
        /// Filtered by FilterView; CountText counts what this view lets through.
        /// </summary>
        public ICollectionView ViewsView { get; }

        // --- commands ----------------------------------------------
        public System.Windows.Input.ICommand PreviewCommand { get; }
        public System.Windows.Input.ICommand ApplyCommand { get; }
        public System.Windows.Input.ICommand CheckAllCommand { get; }
        public System.Windows.Input.ICommand OpenViewCommand { get; }
        public System.Windows.Input.ICommand OnlyFavoritesCommand { get; }
        public System.Windows.Input.ICommand ClearSearchCommand { get; }

        // --- which tool this window opened on ----------------------
        public ViewTool Tool
        {
            // Only a real change goes on: the dependent names are raised, and the list for the new
            // tool is loaded later through RevitQueue.Post rather than inline, so until then the
            // old rows stay on screen.
            get { return _tool; }
            set
            {
                if (!Set(ref _tool, value)) return;
                OnChanged("Info");
                OnChanged("Title");
                OnChanged("Hint");
                OnChanged("IsSheetNumbering");
                OnChanged("IsFavorites");
                OnListsChanged();
                RevitQueue.Post(OwnerWindow, app => Load(), "виды: список для другого инструмента");
            }
        }

        /// <summary>
        /// Looked up again on every read, so Title and Hint always follow the current tool.
        /// </summary>
        public ViewToolInfo Info { get { return ViewToolInfo.Get(_tool); } }

        public string Title { get { return Info.Title; } }

        public string Hint { get { return Info.LongDescription; } }

        public bool IsSheetNumbering { get { return _tool == ViewTool.SheetNumbering; } }

        public bool IsFavorites { get { return _tool == ViewTool.Favorites; } }

        /// <summary>
        /// Builds a new list on each read, holding only the tools that have a window.
        /// </summary>
        public List<App.FieldEditor.DisplayItem<ViewTool>> ToolOptions
        {
            get
            {
                return ViewToolInfo.All
                    .Where(i => i.HasWindow)
                    .Select(i => new App.FieldEditor.DisplayItem<ViewTool>(i.Tool, i.Title))
                    .ToList();
            }
        }

        // --- loading -----------------------------------------------

        public void Load()
        {
            // Without a model only the status is set. Otherwise only the current tool's list is
            // read; the other keeps whatever it held.
            if (_doc == null)
            {
                StatusText = "Нет открытой модели.";
                return;
            }

            if (IsSheetNumbering) LoadSheets();
            else LoadViews();

            ModelWatch.Reloaded(OwnerWindow);
        }

        /// <summary>
        /// A null scope makes the merge treat the whole sheet list as up for change.
        /// </summary>
        private void LoadSheets()
        {
            int restored;
            int removed = MergeSheets(SheetNumberService.Sheets(_doc), null, out restored);
            StatusText = SheetsStatus(removed, restored);
        }

        /// <summary>
        /// Appends ListNotes.GoneAndBack's note about rows removed and restored to the sheet count.
        /// </summary>
        private string SheetsStatus(int removed, int restored)
        {
            return "Листов в проекте: " + Sheets.Count
                   + ListNotes.GoneAndBack(removed, restored);
        }

        // Merges the fresh sheets into the list, keeping the rows already
        // there as they are - the ticks and the numbers being applied.
        private int MergeSheets(IEnumerable<ViewSheet> fresh, ICollection<long> scope, out int restored)
        {
            // Snapshots each usable sheet into a record; null, invalid and template sheets are
            // skipped, and a sheet that throws while being read is dropped.
            var records = new List<SheetRecord>();
            foreach (ViewSheet sheet in fresh)
            {
                try
                {
                    if (sheet == null || !sheet.IsValidObject) continue;
                    if (sheet.IsTemplate) continue;
                    records.Add(new SheetRecord(sheet.Id, sheet.Name, sheet.SheetNumber));
                }
                catch { /* a sheet that went away mid-read is dropped */ }
            }

            bool moved = false;
            // Rows and records are matched by element id number. Unmatched records become rows
            // through NewSheet, and matched rows get name and number updates; if any of these
            // changes, moved is set, which matters for re-sorting and refreshing. Scope is null
            // for a full read and otherwise the set Scope built from one change.
            MergeResult<SheetItem> result = RowSync.Merge(
                Sheets, records, scope,
                row => ElementIds.Number(row.Id),
                record => record.Key,
                NewSheet,
                (row, record) => { if (row.SetNames(record.Name, record.Number)) moved = true; },
                _removedSheets);

            // The list is ordered by number and the box may be filtering by it,
            // so a renumbering has to put the rows where they now belong.
            List<SheetItem> inOrder = result.Rows
                .OrderBy(row => row.OldNumber ?? string.Empty, StringComparer.CurrentCulture)
                .ToList();
            // The sort compares strings, not numbers, so "A-10" comes before "A-2"; a null number
            // sorts as empty.
            RowSync.Apply(Sheets, inOrder);

            // The sheet filter only looks at the search text, so with an empty search every row
            // passes and no refresh is needed.
            if ((moved || result.Removed.Count > 0 || result.Created.Count > 0 || result.Restored.Count > 0)
                && !string.IsNullOrWhiteSpace(_searchText))
                SheetsView.Refresh();

            // The order of ticked rows may have changed, so the new numbers are recalculated
            // before the counts are returned.
            BuildPreview();
            restored = result.Restored.Count;
            return result.Removed.Count;
        }

        /// <summary>
        /// Each tick change on a row updates the count and empty-state flags and recalculates the
        /// preview.
        /// </summary>
        private SheetItem NewSheet(SheetRecord record)
        {
            var row = new SheetItem { Id = record.Id, Name = record.Name, OldNumber = record.Number };
            // Only new rows get a handler; rows kept through a merge already have theirs.
            row.Toggled += () => { OnListsChanged(); BuildPreview(); };
            return row;
        }

        /// <summary>
        /// Captures the project's favourites key and title and re-reads the stored favourites on
        /// each load. If collecting the views fails, only the status changes and the list keeps its
        /// old rows.
        /// </summary>
        private void LoadViews()
        {
            _favoritesKey = FavoriteViews.KeyOf(_doc);
            _docTitle = _doc.Title ?? string.Empty;
            _favorites = FavoriteViews.Load();

            List<View> views;
            try
            {
                views = new FilteredElementCollector(_doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .ToList();
            }
            catch (Exception ex)
            {
                StatusText = "Не удалось прочитать виды: " + RevitErrors.Explain(ex);
                return;
            }

            int restored;
            // The removed count is not used: the status below always reports zero removals for a
            // full load.
            MergeViews(views, null, out restored);

            // Favourites are the point of this window; if there are none
            // yet, show everything rather than an empty list.
            if (Views.Count(v => v.IsFavorite) == 0) OnlyFavorites = false;

            StatusText = ViewsStatus(0, restored);
        }

        /// <summary>
        /// With no stars yet, the status adds a hint that starring a view fills the favourites
        /// list.
        /// </summary>
        private string ViewsStatus(int removed, int restored)
        {
            int favorites = Views.Count(v => v.IsFavorite);
            string note = ListNotes.GoneAndBack(removed, restored);
            if (favorites != 0)
                return "Видов и листов: " + Views.Count + " · в избранном: " + favorites + note;

            // Nothing here is wrong: starring is what fills this in.
            return "Видов и листов: " + Views.Count + note
                   + ". В избранном пока пусто, отметьте нужные звёздочкой, и по галочке «только избранные» в списке останутся они одни.";
        }

        /// <summary>
        /// Stars come from the stored list for this project, or from an empty set if favourites
        /// were never loaded.
        /// </summary>
        private int MergeViews(IEnumerable<View> fresh, ICollection<long> scope, out int restored)
        {
            HashSet<string> saved = _favorites == null
                ? new HashSet<string>(StringComparer.Ordinal)
                : new HashSet<string>(_favorites.For(_favoritesKey, _docTitle), StringComparer.Ordinal);

            var records = new List<ViewRecord>();
            foreach (View view in fresh)
            {
                try
                {
                    if (view == null || !view.IsValidObject) continue;
                    if (view.IsTemplate) continue;
                    if (!view.CanBePrinted) continue; // family editor, browser, UI views

                    string name = view.Name ?? string.Empty;
                    // Sheets show as "number · name", e.g. "A-101 · Plans", but the sort key is
                    // the bare name, so sheets sort among views by name.
                    string title = view is ViewSheet
                        ? ((ViewSheet)view).SheetNumber + " · " + name
                        : name;

                    records.Add(new ViewRecord(view.Id, view.UniqueId, title, KindOf(view), name));
                }
                catch { /* a view that went away mid-read is dropped */ }
            }

            bool moved = false;
            // Matched rows take new title, kind and sort key; any change sets moved, so the list
            // is re-sorted and refreshed.
            MergeResult<ViewItem> result = RowSync.Merge(
                Views, records, scope,
                row => ElementIds.Number(row.Id),
                record => record.Key,
                record => NewView(record, saved),
                (row, record) => { if (row.SetDetails(record.Name, record.Kind, record.SortKey)) moved = true; },
                _removedViews);

            // A starred view the model has taken away keeps its star by UID
            // until it comes back.
            foreach (ViewItem row in result.Removed)
            {
                if (row.IsFavorite && !string.IsNullOrEmpty(row.UniqueId)) _droppedStars.Add(row.UniqueId);
            }
            // A row that comes back brings its own star, so its UID no longer needs holding.
            foreach (ViewItem row in result.Restored)
            {
                if (!string.IsNullOrEmpty(row.UniqueId)) _droppedStars.Remove(row.UniqueId);
            }

            // Views sort by name in the current culture; a null key sorts as empty.
            List<ViewItem> inOrder = result.Rows
                .OrderBy(row => row.SortKey ?? string.Empty, StringComparer.CurrentCulture)
                .ToList();
            RowSync.Apply(Views, inOrder);

            // A refresh is needed when the favourites filter or a search could hide or show the
            // changed rows.
            if ((moved || result.Removed.Count > 0 || result.Created.Count > 0 || result.Restored.Count > 0)
                && (_onlyFavorites || !string.IsNullOrWhiteSpace(_searchText)))
                ViewsView.Refresh();

            // Counts and empty-state flags follow any change in membership.
            OnListsChanged();
            restored = result.Restored.Count;
            return result.Removed.Count;
        }

        /// <summary>
        /// Builds a row for a newly seen view; toggling its star saves the whole favourites list at
        /// once.
        /// </summary>
        private ViewItem NewView(ViewRecord record, HashSet<string> saved)
        {
            var row = new ViewItem
            {
                Id = record.Id,
                UniqueId = record.UniqueId,
                Name = record.Name,
                Kind = record.Kind,
                SortKey = record.SortKey,
            };
            // A star made while the row was removed survived in _droppedStars
            // but is not in the file, so either counts.
            row.IsFavorite = saved.Contains(record.UniqueId) || _droppedStars.Contains(record.UniqueId);
            // Once the star is on the row, the held UID is cleared so SaveFavorites does not list
            // it twice.
            _droppedStars.Remove(record.UniqueId);
            row.Toggled += () => SaveFavorites();
            return row;
        }

        /// <summary>
        /// Snapshot of one sheet taken while reading the model; Key is the numeric id the merge
        /// matches on.
        /// </summary>
        private sealed class SheetRecord
        {
            public SheetRecord(ElementId id, string name, string number)
            {
                Id = id;
                Key = ElementIds.Number(id);
                Name = name;
                Number = number;
            }

            public ElementId Id { get; }
            public long Key { get; }
            public string Name { get; }
            public string Number { get; }
        }

        /// <summary>
        /// Snapshot of one view; a null UniqueId is stored as empty so the star lookups never see
        /// null.
        /// </summary>
        private sealed class ViewRecord
        {
            public ViewRecord(ElementId id, string uniqueId, string name, string kind, string sortKey)
            {
                Id = id;
                Key = ElementIds.Number(id);
                // An empty UniqueId matches no stored star.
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

        // --- ModelWatch ----------------------------------------------------
        // Only the tool on screen is put right here; the other tool asks for
        // its own list when someone reaches for it.
        public WatchMode WatchMode { get { return WatchMode.Immediately; } }
        /// <summary>
        /// After writing numbers, ApplyNumbers calls Load itself.
        /// </summary>
        public bool WatchOwnEdits { get { return false; } }

        /// <summary>
        /// Only the list of the tool on screen is merged. A whole-model change re-reads everything;
        /// otherwise only changed elements of the listed type and deletions among listed ids are
        /// merged. A change touching neither returns without changing the status. The status is
        /// rewritten only when rows were removed, restored, or the count changed.
        /// </summary>
        public void ModelChanged(ModelChange change)
        {
            if (change == null || _doc == null) return;

            if (IsSheetNumbering)
            {
                int hadSheets = Sheets.Count;
                int removed, restored;
                if (change.Whole)
                {
                    // An open or reload notifies everything: ask for every sheet.
                    removed = MergeSheets(SheetNumberService.Sheets(_doc), null, out restored);
                }
                else
                {
                    List<ViewSheet> changed = change.Changed<ViewSheet>();
                    // Only deletions of ids currently listed count; other deleted elements are
                    // ignored.
                    List<ElementId> gone = change.DeletedOf(Sheets.Select(s => s.Id));
                    if (changed.Count == 0 && gone.Count == 0) return;
                    removed = MergeSheets(changed, Scope(changed, gone), out restored);
                }
                if (removed > 0 || restored > 0 || Sheets.Count != hadSheets)
                    StatusText = SheetsStatus(removed, restored);
                return;
            }

            // Until LoadViews has run once, view changes are ignored.
            if (_favorites == null) return;
            int had = Views.Count;
            {
                int removed, restored;
                if (change.Whole)
                {
                    removed = MergeViews(AllViews(), null, out restored);
                }
                else
                {
                    List<View> changed = change.Changed<View>();
                    List<ElementId> gone = change.DeletedOf(Views.Select(v => v.Id));
                    if (changed.Count == 0 && gone.Count == 0) return;
                    removed = MergeViews(changed, Scope(changed, gone), out restored);
                }
                if (removed > 0 || restored > 0 || Views.Count != had)
                    StatusText = ViewsStatus(removed, restored);
            }
        }

        // What a change's rows are about, by number: the rows it changed and
        // the rows it took away.
        private static HashSet<long> Scope(IEnumerable<Element> changed, IEnumerable<ElementId> gone)
        {
            var scope = new HashSet<long>(gone.Select(ElementIds.Number));
            foreach (Element element in changed)
            {
                try { scope.Add(ElementIds.Number(element.Id)); }
                catch { /* an element past mapping cannot be matched up */ }
            }
            return scope;
        }

        /// <summary>
        /// Returns an empty list if collecting fails, so ModelChanged does not throw.
        /// </summary>
        private List<View> AllViews()
        {
            try
            {
                return new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().ToList();
            }
            catch { return new List<View>(); }
        }

        /// <summary>
        /// Gives Russian labels for the common view types; any other type shows its enum name, e.g.
        /// "Schedule".
        /// </summary>
        private static string KindOf(View view)
        {
            switch (view.ViewType)
            {
                case ViewType.FloorPlan: return "план этажа";
                case ViewType.CeilingPlan: return "план потолка";
                case ViewType.EngineeringPlan: return "конструктивный план";
                case ViewType.AreaPlan: return "план площадей";
                case ViewType.Section: return "разрез";
                case ViewType.Elevation: return "фасад";
                case ViewType.ThreeD: return "3D-вид";
                case ViewType.DrawingSheet: return "лист";
                case ViewType.Legend: return "легенда";
                case ViewType.DraftingView: return "чертёжный вид";
                case ViewType.Detail: return "узел";
                default: return view.ViewType.ToString();
            }
        }

        // --- favourites ----------------------------------------------

        private void SaveFavorites()
        {
            if (_favorites == null || _doc == null) return;

            List<string> list = _favorites.For(_favoritesKey, _docTitle);
            list.Clear();
            // Listed rows first, in list order; stars of rows the model has
            // removed go after them.
            list.AddRange(Views.Where(v => v.IsFavorite).Select(v => v.UniqueId));
            // Skipping UIDs already present keeps one entry per view.
            List<string> dropped = _droppedStars.Where(id => !list.Contains(id)).ToList();
            list.AddRange(dropped);

            _favorites.Save();

            // Un-starring hides the row from the favourites filter at once.
            if (_onlyFavorites) ViewsView.Refresh();
            OnListsChanged();
        }

        // --- filtering -------------------------------------------------

        public string SearchText
        {
            get { return _searchText; }
            set
            {
                if (!Set(ref _searchText, value ?? string.Empty)) return;
                SheetsView.Refresh();
                ViewsView.Refresh();
                OnListsChanged();
            }
        }

        /// <summary>
        /// Affects only the views list; the sheet filter ignores it.
        /// </summary>
        public bool OnlyFavorites
        {
            get { return _onlyFavorites; }
            set
            {
                if (Set(ref _onlyFavorites, value))
                {
                    ViewsView.Refresh();
                    OnListsChanged();
                }
            }
        }

        /// <summary>
        /// A blank search passes every sheet. Otherwise the trimmed text is matched anywhere in
        /// SearchBlob, ignoring case, so " a-1 " matches a row whose blob holds "A-101".
        /// </summary>
        private bool FilterSheet(object candidate)
        {
            var sheet = candidate as SheetItem;
            if (sheet == null) return false;
            return string.IsNullOrWhiteSpace(_searchText)
                || sheet.SearchBlob.IndexOf(_searchText.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Same as FilterSheet, with the favourites check done first.
        /// </summary>
        private bool FilterView(object candidate)
        {
            var view = candidate as ViewItem;
            if (view == null) return false;
            if (_onlyFavorites && !view.IsFavorite) return false;
            return string.IsNullOrWhiteSpace(_searchText)
                || view.SearchBlob.IndexOf(_searchText.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Two different "nothing here"s: a project with no sheets at all,
        // and one whose sheets the search has hidden.
        public bool IsSheetsEmpty { get { return IsSheetNumbering && Sheets.Count == 0; } }
        /// <summary>
        /// The sheets exist but none passes the current search.
        /// </summary>
        public bool IsSheetsNoMatch { get { return IsSheetNumbering && Sheets.Count > 0 && SheetsView.IsEmpty; } }
        // Same pair for the other tool: nothing starred yet, and starred
        // views that the current search has hidden. Without the second,
        // clearing the search with "only favourites" on just looks empty.
        public bool IsFavoritesEmpty
        {
            get { return IsFavorites && _onlyFavorites && Views.Count > 0 && !Views.Any(v => v.IsFavorite); }
        }
        /// <summary>
        /// Excludes the nothing-starred case, so only one of the two messages shows at a time.
        /// </summary>
        public bool IsViewsNoMatch
        {
            get { return IsFavorites && Views.Count > 0 && !IsFavoritesEmpty && ViewsView.IsEmpty; }
        }
        /// <summary>
        /// These properties are computed and have no setters, so their names are raised by hand
        /// after any change to rows, ticks, stars or filters.
        /// </summary>
        private void OnListsChanged()
        {
            OnChanged("CountText");
            OnChanged("IsSheetsEmpty");
            OnChanged("IsSheetsNoMatch");
            OnChanged("IsFavoritesEmpty");
            OnChanged("IsViewsNoMatch");
        }

        /// <summary>
        /// Sheets: ticked out of all rows. Views: rows passing the filter (found by enumerating the
        /// view) plus the star total. Empty when the list is empty.
        /// </summary>
        public string CountText
        {
            get
            {
                if (IsSheetNumbering)
                {
                    return Sheets.Count == 0 ? string.Empty
                        : "Отмечено листов: " + Sheets.Count(s => s.IsChecked) + " из " + Sheets.Count;
                }
                return Views.Count == 0 ? string.Empty
                    : "Показано " + ViewsView.Cast<object>().Count()
                      + " · в избранном: " + Views.Count(v => v.IsFavorite);
            }
        }

        // --- preview -------------------------------------------------

        public string Prefix
        {
            get { return _prefix; }
            set { if (Set(ref _prefix, value ?? string.Empty)) BuildPreview(); }
        }

        public string Suffix
        {
            get { return _suffix; }
            set { if (Set(ref _suffix, value ?? string.Empty)) BuildPreview(); }
        }

        public string Start
        {
            get { return _start; }
            set { if (Set(ref _start, value)) BuildPreview(); }
        }

        public string Step
        {
            get { return _step; }
            set { if (Set(ref _step, value)) BuildPreview(); }
        }

        public string Digits
        {
            get { return _digits; }
            set { if (Set(ref _digits, value)) BuildPreview(); }
        }

        /// <summary>
        /// Parses trimmed invariant-culture integer text and clamps it to [min, max]; unparsable
        /// text gives the fallback. E.g. digits "0" gives 1, "20" gives 9, and start "abc" gives 1.
        /// </summary>
        private static int Number(string text, int fallback, int min, int max)
        {
            int value;
            if (!int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                return fallback;
            return Math.Min(max, Math.Max(min, value));
        }

        // Numbers the ticked sheets in list order.
        private void BuildPreview()
        {
            if (!IsSheetNumbering || _doc == null) return;

            List<SheetItem> ticked = Sheets.Where(s => s.IsChecked).ToList();
            List<string> numbers = SheetNumberService.Numbers(
                ticked.Count, _prefix, _suffix,
                Number(_start, 1, -10000, 100000),
                Number(_step, 1, -1000, 1000),
                Number(_digits, 2, 1, 9));

            for (int i = 0; i < Sheets.Count; i++) Sheets[i].NewNumber = string.Empty;
            for (int i = 0; i < numbers.Count && i < ticked.Count; i++) ticked[i].NewNumber = numbers[i];

            OnListsChanged();
        }

        // --- renumbering --------------------------------------------

        private void ApplyNumbers()
        {
            // A sheet deleted while this window was open is still listed;
            // take such rows away and ask for another look rather than
            // write to them.
            List<SheetItem> gone = Sheets.Where(s => !(_doc.GetElement(s.Id) is ViewSheet)).ToList();
            if (gone.Count > 0)
            {
                foreach (SheetItem row in gone)
                {
                    _removedSheets.Keep(ElementIds.Number(row.Id), row);
                    Sheets.Remove(row);
                }
                BuildPreview();
                StatusText = "Листов уже нет в модели, они убраны из списка: " + gone.Count
                             + ". Проверьте новые номера и нажмите «Перенумеровать» ещё раз.";
                return;
            }

            // Copies the ticked rows so validation and writing work on fixed values, not on rows
            // the merge may change.
            List<SheetRow> rows = Sheets.Where(s => s.IsChecked)
                .Select(s => new SheetRow { Id = s.Id, Name = s.Name, OldNumber = s.OldNumber, NewNumber = s.NewNumber })
                .ToList();
            // The numbers that stay as they are, which Validate gets alongside the ticked rows.
            IEnumerable<string> untouched = Sheets.Where(s => !s.IsChecked).Select(s => s.OldNumber);

            // A null result means the rows may be written; any other text is both shown in the
            // status and in a message box.
            string problem = SheetNumberService.Validate(rows, untouched);
            if (problem != null)
            {
                StatusText = problem;
                TelretiaDialog.Message(OwnerWindow, problem, DialogTitle);
                return;
            }

            // If every ticked row already has its new number, there is nothing to write and only a
            // toast is shown.
            int changing = rows.Count(r => !r.Unchanged);
            if (changing == 0)
            {
                Toast("Номера уже такие");
                return;
            }

            if (!TelretiaDialog.Confirm(OwnerWindow,
                "Перенумеровать листов: " + changing
                + "?\n\nНомер листа виден в штампе и в ссылках на листы. Действие можно отменить в Revit (Ctrl+Z).",
                DialogTitle))
                return;

            // Load re-reads the sheets; rows kept by the merge keep their ticks.
            NumberResult result = SheetNumberService.Apply(_doc, rows);
            Load();

            if (result.Failures.Count == 0)
            {
                Toast("Перенумеровано листов: " + result.Changed);
            }
            else
            {
                // At most ten failure lines are listed, under the counts of sheets changed and
                // failed.
                string shown = "Перенумеровано: " + result.Changed + "\n"
                               + "Не удалось: " + result.Failures.Count + "\n\n"
                               + string.Join("\n", result.Failures.Take(10));
                TelretiaDialog.Message(OwnerWindow, shown, DialogTitle);
            }
        }

        // --- actions --------------------------------------------------

        private void SetAllChecks(bool value)
        {
            // The collection - the ticked ones are what apply, hidden or not.
            foreach (SheetItem sheet in Sheets) sheet.IsChecked = value;
            // Count flags and the preview follow the new ticks.
            OnListsChanged();
            BuildPreview();
        }

        /// <summary>
        /// Nothing happens without a row or a UIDocument. A view no longer in the model leaves the
        /// list. Otherwise the view is made active; if that throws, RequestViewChange is tried, and
        /// if that also fails, the error goes to the status.
        /// </summary>
        private void OpenView(ViewItem item)
        {
            if (item == null || _uidoc == null) return;
            View view = _doc.GetElement(item.Id) as View;
            if (view == null)
            {
                // Gone between the refresh that listed it and this click.
                DropView(item);
                StatusText = "Вида «" + item.Name + "» уже нет в модели, он убран из списка.";
                return;
            }

            try
            {
                _uidoc.ActiveView = view;
                Toast("Открыт вид «" + item.Name + "»");
            }
            catch
            {
                // Setting ActiveView can fail; fall back to asking for the
                // view change.
                try
                {
                    _uidoc.RequestViewChange(view);
                    StatusText = "Вид откроется, как только Revit освободится.";
                }
                catch (Exception ex)
                {
                    StatusText = "Не удалось открыть вид: " + RevitErrors.Explain(ex);
                }
            }
        }

        /// <summary>
        /// Mirrors a removal by the merge: the row goes to the reserve and its star is held by UID,
        /// so both return if the view reappears.
        /// </summary>
        private void DropView(ViewItem item)
        {
            _removedViews.Keep(ElementIds.Number(item.Id), item);
            if (item.IsFavorite && !string.IsNullOrEmpty(item.UniqueId)) _droppedStars.Add(item.UniqueId);
            Views.Remove(item);
            OnListsChanged();
        }
        // --- status / toast --------------------------------------------

        public string StatusText
        {
            get { return _statusText; }
            private set { Set(ref _statusText, value); }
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

        private string _toastMessage;
        private bool _toastVisible;

        /// <summary>
        /// Restarting the timer gives each new message the full 2.5 seconds, even when a toast is
        /// already showing.
        /// </summary>
        private void Toast(string message)
        {
            ToastMessage = message;
            ToastVisible = true;
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        /// <summary>
        /// Stops the timer so its Tick does not touch the toast after the window has gone.
        /// </summary>
        public void OnWindowClosed() { _toastTimer.Stop(); }

        // --- plumbing ---

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name, doing nothing when no handler is attached.
        /// </summary>
        private void OnChanged(string name)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Returns false and raises nothing when the value is equal by default equality, so callers
        /// skip their refreshes; e.g. setting Prefix to its current text does not rebuild the
        /// preview. The name defaults to the calling property.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnChanged(name);
            return true;
        }
    }
}
