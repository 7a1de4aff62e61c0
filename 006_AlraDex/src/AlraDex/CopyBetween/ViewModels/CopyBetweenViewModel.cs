/*
 * Backs a window that copies elements of one chosen kind from a source Revit document into the
 * checked target documents. The constructor builds the item, source and target lists and
 * subscribes to its own PropertyChanged, so a change to any name in FlowInputs rebuilds the Flow
 * snapshot. A change of source or kind posts ReloadItems through Core.RevitQueue. Checking items
 * or targets runs RecalcCounts, which matches item names against _taken, the names that ReadTaken
 * gathers from checked open targets. ModelChanged and RevitChanged merge rows after edits or on
 * return to Revit and toast lost or returned items, while RunCopy rechecks its inputs, asks for
 * confirmation and calls CopyService.CopyTo once per target.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.CopyBetween.Models;
using AlraDex.CopyBetween.Services;
using AlraDex.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using CopyKindId = CopyBetween.Core.ElementCategory;
using DuplicateTypesPolicy = CopyBetween.Core.ConflictAction;

namespace AlraDex.CopyBetween.ViewModels
{
    /// <summary>
    /// Takes part in model watching through WatchMode, WatchOwnEdits, ModelChanged and
    /// RevitChanged, and keeps its UI state in observable collections and computed properties that
    /// raise PropertyChanged.
    /// </summary>
    public class CopyBetweenViewModel : INotifyPropertyChanged, Core.Watch.IWatchesModel, Core.Watch.IFollowsRevit
    {
        private const string DialogTitle = "AlraDex: Копирование между документами";

        // Если поле меняется, вычисление хода копирования повторяется.
        private static readonly HashSet<string> FlowInputs = new HashSet<string>
        {
            "SelectedKind", "SelectedSource",
            "CheckedItems", "CheckedTargets", "IsNoTargets",
            "ExistingCount", "SkipExisting", "DuplicatePolicy"
        };

        /// <summary>
        /// Kept for Application.Documents, which OpenDocuments enumerates on every refresh of the
        /// document lists.
        /// </summary>
        private readonly Autodesk.Revit.UI.UIApplication _uiapp;
        /// <summary>
        /// The document that was active at construction. It is null when uiapp or its
        /// ActiveUIDocument is null. It is the preferred default source and decides whether
        /// SourceModel returns a title.
        /// </summary>
        private readonly Document _home;

        /// <summary>
        /// True only while SyncDocuments hands new rows to RowSync.Apply. During that time the
        /// SelectedSource setter ignores a null assignment instead of clearing the source.
        /// </summary>
        private bool _syncing;
        private TargetDocViewModel _selectedSource;
        private CopyKind _selectedKind;
        private DuplicateTypesPolicy _duplicatePolicy;
        /// <summary>
        /// The last published CopyFlow. RefreshFlow replaces it only when the new snapshot differs
        /// according to SameAs.
        /// </summary>
        private CopyFlow _flow;
        /// <summary>
        /// The number of checked items whose name is in _taken. Only RecalcCounts writes it through
        /// the ExistingCount setter.
        /// </summary>
        private int _existingCount;
        private string _toastMessage;
        private bool _toastVisible;
        private System.Windows.Threading.DispatcherTimer _toastTimer;

        /// <summary>
        /// Set by SyncDocuments when it replaced a closed source and already reloaded the items.
        /// ReadOnReturn consumes it once, so it skips a second merge of the same list.
        /// </summary>
        private bool _sourceReplaced;
        private string _searchText = string.Empty;
        /// <summary>
        /// Starts true, so by default names already present in a target are skipped rather than
        /// duplicated.
        /// </summary>
        private bool _skipExisting = true;

        /// <summary>
        /// Keyed by element number. Said and RunCopy record lost checked items here so later toasts
        /// can report them as deleted or returned. ReloadItems clears it.
        /// </summary>
        private readonly Core.Watch.GoneNotice<long> _gone = new Core.Watch.GoneNotice<long>();
        /// <summary>
        /// Passed to RowSync.Merge as its reserve of removed rows, and cleared whenever the whole
        /// item list is rebuilt.
        /// </summary>
        private readonly Core.Watch.RowReserve<long, CopyItemViewModel> _removed =
            new Core.Watch.RowReserve<long, CopyItemViewModel>();
        /// <summary>
        /// Case-insensitive, so "Level 1" in a target counts as taken for an item named "LEVEL 1".
        /// ReadTaken replaces the whole set rather than adding to it.
        /// </summary>
        private HashSet<string> _taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public CopyBetweenViewModel(UIApplication uiapp)
        {
            _uiapp = uiapp;
            // Null-conditional, so a missing UIApplication or active document gives a null _home
            // instead of throwing.
            _home = uiapp?.ActiveUIDocument?.Document;

            Items = new System.Collections.ObjectModel.ObservableCollection<CopyItemViewModel>();
            ItemsView = System.Windows.Data.CollectionViewSource.GetDefaultView(Items);
            // Attached once. Later filtering only needs ItemsView.Refresh after the search text or
            // a matched name changes.
            ItemsView.Filter = FilterItem;

            Targets = new System.Collections.ObjectModel.ObservableCollection<TargetDocViewModel>();
            Kinds = CopyKind.All.ToList();
            // The first kind in CopyKind.All is the starting kind before any preset is applied.
            _selectedKind = Kinds[0];

            DuplicateOptions = new List<Option<DuplicateTypesPolicy>>
            {
                new Option<DuplicateTypesPolicy>(DuplicateTypesPolicy.UseDestination, "взять типы приёмника"),
                new Option<DuplicateTypesPolicy>(DuplicateTypesPolicy.Abort, "прервать копирование")
            };

            // Rows come sorted by title from OpenDocuments. Linked and family documents never
            // appear here.
            SourceDocs = new System.Collections.ObjectModel.ObservableCollection<TargetDocViewModel>(OpenDocuments());
            // Prefers the row for the active document and otherwise takes the first title
            // alphabetically. It is null when no document qualifies.
            _selectedSource = SourceDocs.FirstOrDefault(d => d.Is(_home)) ?? SourceDocs.FirstOrDefault();

            SelectAllCommand = new Core.Views.UiCommand(_ => SetVisibleChecked(true));
            SelectNoneCommand = new Core.Views.UiCommand(_ => SetVisibleChecked(false));
            AllTargetsCommand = new Core.Views.UiCommand(_ => SetAllTargets(true));
            NoTargetsCommand = new Core.Views.UiCommand(_ => SetAllTargets(false));
            // Enabled through CanCopy. RecalcCounts calls
            // CommandManager.InvalidateRequerySuggested so WPF asks for that value again after
            // checks change.
            CopyCommand = new RelayCommand(_ => RunCopy(), _ => CanCopy);

            // The preset bar stores and restores text under the "copybetween" key, using
            // CapturePreset and ApplyPreset as the converters.
            Presets = new Core.Presets.PresetBarViewModel(
                "copybetween", CapturePreset, ApplyPreset, true);

            PropertyChanged += (s, e) =>
            {
                // Property setters raise their own names through Set, and RecalcCounts raises
                // CheckedItems and CheckedTargets. Either path refreshes Flow when the name is one
                // of the FlowInputs.
                if (FlowInputs.Contains(e.PropertyName)) RefreshFlow();
            };

            // The order matters. Targets must exist before ReloadItems, because ReloadItems calls
            // ReadTaken, which reads checked targets. RefreshFlow then sees the final counts.
            SyncTargets();
            ReloadItems();
            RefreshFlow();
        }

        /// <summary>
        /// Produces newline-separated key=value lines, for example
        /// "kind=&lt;id&gt;\nduplicates=UseDestination\nitem=A\nitem=B". A missing kind writes an
        /// empty value, and ApplyPresetNow then ignores it because the value does not parse.
        /// </summary>
        private string CapturePreset()
        {
            var lines = new List<string>
            {
                "kind=" + (SelectedKind != null ? SelectedKind.Id.ToString() : string.Empty),
                "duplicates=" + DuplicatePolicy.ToString()
            };
            // Отмеченное — по имени, не по номеру.
            foreach (var item in Items.Where(i => i.IsChecked)) lines.Add("item=" + item.Name);
            return string.Join("\n", lines);
        }

        private void ApplyPreset(string body)
        {
            // Any exception from a malformed or stale preset is swallowed. Settings applied before
            // the failure stay in place.
            try { ApplyPresetNow(body); } catch { }
        }

        /// <summary>
        /// Splits on '\n' and cuts each line at its first '='. In "item=a=b" the key is "item" and
        /// the value is "a=b". Lines with no '=' or an empty key, and unknown keys, are ignored.
        /// </summary>
        private void ApplyPresetNow(string body)
        {
            var itemNames = new List<string>();
            bool kindChanged = false;
            foreach (var raw in (body ?? string.Empty).Split('\n'))
            {
                var i = raw.IndexOf('=');
                if (i <= 0) continue;
                var value = raw.Substring(i + 1);
                switch (raw.Substring(0, i))
                {
                    case "kind":
                        CopyKindId id;
                        // Inside the switch this continue moves the foreach on to the next line,
                        // so an unparsable kind is skipped silently.
                        if (!Enum.TryParse(value, out id)) continue;
                        var kind = Kinds.FirstOrDefault(k => k.Id == id);
                        if (kind == null) continue;
                        // The kind is already selected, so nothing is raised and no reload is
                        // queued. The item checks are then applied to the current list.
                        if (EqualityComparer<CopyKind>.Default.Equals(_selectedKind, kind)) break;
                        // The field is set directly rather than through the SelectedKind setter,
                        // which would queue its own ReloadItems. That reload could run after the
                        // checks below and wipe them.
                        _selectedKind = kind;
                        OnChanged("SelectedKind"); OnChanged("Caveat"); OnChanged("HasCaveat");
                        kindChanged = true;
                        break;
                    case "duplicates":
                        DuplicateTypesPolicy policy;
                        if (Enum.TryParse(value, out policy)) DuplicatePolicy = policy;
                        break;
                    case "item":
                        itemNames.Add(value);
                        break;
                }
            }
            if (kindChanged)
            {
                // The names must be applied after the new kind's items exist, so the reload and
                // the checks run together in the same queued action.
                Core.RevitQueue.Post(OwnerWindow, _ =>
                {
                    ReloadItems();
                    // List.Contains compares names exactly and case-sensitively, unlike _taken. A
                    // renamed element loses its check.
                    foreach (var item in Items) item.IsChecked = itemNames.Contains(item.Name);
                }, "список объектов источника");
                return;
            }
            // Each IsChecked change fires Item_PropertyChanged, which runs RecalcCounts, so the
            // counts follow without an extra call.
            foreach (var item in Items) item.IsChecked = itemNames.Contains(item.Name);
        }

        public System.Collections.ObjectModel.ObservableCollection<CopyItemViewModel> Items { get; }
        public System.ComponentModel.ICollectionView ItemsView { get; }
        public System.Collections.ObjectModel.ObservableCollection<TargetDocViewModel> Targets { get; }
        public List<CopyKind> Kinds { get; }

        // Любая открытая модель.
        public System.Collections.ObjectModel.ObservableCollection<TargetDocViewModel> SourceDocs { get; }
        public List<Option<DuplicateTypesPolicy>> DuplicateOptions { get; }

        /// <summary>
        /// Set after construction, so it is still null during the constructor's ReloadItems. It
        /// parents the dialogs and identifies the window to RevitQueue and ModelWatch.
        /// </summary>
        public System.Windows.Window OwnerWindow { get; set; }

        public Core.Presets.PresetBarViewModel Presets { get; }

        // Меняется источник — перечитывать список вида.
        public TargetDocViewModel SelectedSource
        {
            get { return _selectedSource; }
            set
            {
                // While SyncDocuments is rearranging SourceDocs, a null from the bound selection
                // is ignored. SyncDocuments then picks a replacement itself.
                if (_syncing && value == null) return;
                if (!Set(ref _selectedSource, value)) return;
                // Rebuilds the targets first, so the new source drops out of the target list and
                // the old source becomes a target row.
                SyncTargets();
                Core.RevitQueue.Post(OwnerWindow,
                    _ => ReloadItems(),
                    "список объектов источника");
            }
        }

        public CopyKind SelectedKind
        {
            get { return _selectedKind; }
            set
            {
                // An unchanged kind returns early and queues no reload.
                if (!Set(ref _selectedKind, value)) return;
                OnChanged("Caveat"); OnChanged("HasCaveat");
                Core.RevitQueue.Post(OwnerWindow,
                    _ => ReloadItems(),
                    "список объектов источника");
            }
        }

        public string Caveat { get { return _selectedKind == null ? null : _selectedKind.Caveat; } }
        public bool HasCaveat { get { return !string.IsNullOrEmpty(Caveat); } }

        public string SearchText
        {
            get { return _searchText; }
            set
            {
                if (!Set(ref _searchText, value)) return;
                // Re-runs FilterItem over every row. Summary is raised alongside, although its
                // text does not use the visible count.
                ItemsView.Refresh();
                OnChanged("Summary");
            }
        }

        /// <summary>
        /// A blank or whitespace-only search shows every row. Otherwise the trimmed text is a
        /// case-insensitive substring test on SearchBlob, so " wall " matches a blob that contains
        /// "Wall".
        /// </summary>
        private bool FilterItem(object o)
        {
            var item = o as CopyItemViewModel;
            if (item == null) return false;
            if (string.IsNullOrWhiteSpace(_searchText)) return true;
            return item.SearchBlob.IndexOf(_searchText.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Пропускать то, что уже есть в приёмниках.
        public bool SkipExisting
        {
            get { return _skipExisting; }
            set
            {
                // ExistingCount does not depend on this flag. Only the texts built from it are
                // raised here, and Flow is refreshed through FlowInputs.
                if (!Set(ref _skipExisting, value)) return;
                OnChanged("CopyButtonText");
                OnChanged("CanCopy");
                OnChanged("ExistingSummary");
            }
        }

        public DuplicateTypesPolicy DuplicatePolicy
        {
            get { return _duplicatePolicy; }
            // AbortOnTypes is raised too, because it is computed from the same field.
            set { if (Set(ref _duplicatePolicy, value)) OnChanged("AbortOnTypes"); }
        }

        /// <summary>
        /// A boolean view of DuplicatePolicy for a check box. True maps to Abort and false to
        /// UseDestination.
        /// </summary>
        public bool AbortOnTypes
        {
            get { return _duplicatePolicy == DuplicateTypesPolicy.Abort; }
            set { DuplicatePolicy = value ? DuplicateTypesPolicy.Abort : DuplicateTypesPolicy.UseDestination; }
        }

        // ─── суждение ────────────────────────────────────────────────────────
        // Случай «совпало в приёмнике, копирование не пойдёт» собирается здесь,
        // не в интерфейсе.
        public CopyFlow Flow { get { return _flow; } }

        /// <summary>
        /// Snapshots kind, source, counts and targets into a CopyFlow. Each target carries a
        /// closure that sets that row's IsChecked. When SameAs reports no difference, Flow is not
        /// raised, so bound views are left untouched.
        /// </summary>
        private void RefreshFlow()
        {
            var flow = new CopyFlow(
                SelectedKind != null ? SelectedKind.Id : default(CopyKindId),
                SelectedSource != null ? SelectedSource.Title : null,
                CheckedItems,
                Targets.Select(t => new CopyFlowTarget(
                    t.Title, t.IsChecked, t.CanCheck, v => t.IsChecked = v)).ToList(),
                HasExisting, SkipExisting, AbortOnTypes, ExistingCount);
            if (flow.SameAs(_flow)) return;
            _flow = flow;
            OnChanged("Flow");
        }

        // ─── итоги ───────────────────────────────────────────────────────────
        public int CheckedItems { get { return Items.Count(i => i.IsChecked); } }
        public int CheckedTargets { get { return Targets.Count(t => t.IsChecked); } }

        public string Summary
        {
            get { return "Объектов: " + Items.Count + "   отмечено: " + CheckedItems + "   приёмников: " + CheckedTargets; }
        }

        public string CopyButtonText { get { return "Скопировать: " + CheckedItems; } }

        /// <summary>
        /// All three conditions are needed. RunCopy checks separately whether the source and
        /// targets are still open.
        /// </summary>
        public bool CanCopy { get { return CheckedItems > 0 && CheckedTargets > 0 && SelectedSource != null; } }
        public bool IsEmptyList { get { return Items.Count == 0; } }
        /// <summary>
        /// Raised by SyncTargets. It is also in FlowInputs, so a source with no other open models
        /// refreshes Flow.
        /// </summary>
        public bool IsNoTargets { get { return Targets.Count == 0; } }

        public int ExistingCount
        {
            get { return _existingCount; }
            private set
            {
                // Unchanged counts raise nothing. HasExisting and ExistingSummary follow any
                // change.
                if (!Set(ref _existingCount, value)) return;
                OnChanged("HasExisting");
                OnChanged("ExistingSummary");
            }
        }

        public bool HasExisting { get { return _existingCount > 0; } }

        public string ExistingSummary
        {
            get
            {
                // Null rather than an empty string when nothing exists in the targets. The text
                // then states whether such items will be skipped or copied under new names.
                if (_existingCount == 0) return null;
                return SkipExisting
                    ? "Уже есть в приёмниках: " + _existingCount + ", будут пропущены."
                    : "Уже есть в приёмниках: " + _existingCount + ". Revit создаст копии с новыми именами.";
            }
        }

        // ─── тостер ──────────────────────────────────────────────────────────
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
        /// Creates the timer once. Each call restarts it, so the newest message gets its full
        /// duration: a 5-second toast shown 2 s after a 3-second one stays up 5 s from the second
        /// call.
        /// </summary>
        private void ShowToast(string message, double seconds = 3.0)
        {
            ToastMessage = message;
            ToastVisible = true;
            if (_toastTimer == null)
            {
                _toastTimer = new System.Windows.Threading.DispatcherTimer();
                // One tick hides the toast and stops the timer, so the toast does not reappear.
                _toastTimer.Tick += (s, e) => { ToastVisible = false; _toastTimer.Stop(); };
            }
            _toastTimer.Stop();
            _toastTimer.Interval = TimeSpan.FromSeconds(seconds);
            _toastTimer.Start();
        }

        public ICommand SelectAllCommand { get; }
        public ICommand SelectNoneCommand { get; }
        public ICommand AllTargetsCommand { get; }
        public ICommand NoTargetsCommand { get; }
        public ICommand CopyCommand { get; }

        // ─── наблюдение ──────────────────────────────────────────────────────
        // Наблюдать надо за ДВУМЯ моделями, не за одной: объекты берутся из
        // источника, а занятость имён — из приёмников.

        public Core.Watch.WatchMode WatchMode { get { return Core.Watch.WatchMode.Immediately; } }
        public bool WatchOwnEdits { get { return false; } }

        /// <summary>
        /// A change can hit both branches. The source branch updates item rows. The target branch
        /// reads the target names again only when the change touched a checked target and
        /// TakenTouched sees something relevant.
        /// </summary>
        public void ModelChanged(Core.Watch.ModelChange change)
        {
            if (change == null) return;
            var doc = change.Document;
            // Without a kind there is nothing to match against, so both branches are skipped.
            if (SelectedKind == null) return;

            if (SelectedSource != null && SelectedSource.Is(doc)) SourceChanged(change);

            if (Targets.Any(t => t.IsChecked && t.Is(doc)) && TakenTouched(change))
            {
                ReadTaken();
                RecalcCounts();
            }
        }

        /// <summary>
        /// Gone holds the numbers of current items that the change deleted. Removed keeps only the
        /// checked ones, captured before the merge drops their rows.
        /// </summary>
        private void SourceChanged(Core.Watch.ModelChange change)
        {
            // Погасшие отмеченные забираем ДО синхронизации.
            var gone = new HashSet<long>(
                change.DeletedOf(Items.Select(i => i.Id)).Select(Core.Elements.ElementIds.Number));
            var removed = Items
                .Where(i => i.IsChecked && gone.Contains(Core.Elements.ElementIds.Number(i.Id)))
                .ToList();

            Core.Watch.MergeResult<CopyItemViewModel> merged;
            // A whole-document change, or a Family change when the kind shows family names,
            // triggers a full re-collect. Anything else is merged only around the touched numbers.
            if (change.Whole || (SelectedKind.ShowsFamily && change.Touches(typeof(Family))))
                merged = SyncItems();
            else
            {
                // Added and modified elements go through the kind's Matching, and those that still
                // match become fresh rows. Their numbers, plus the gone ones, form the scope
                // handed to Merge.
                var added = change.Added.Concat(change.Modified).ToList();
                var later = SelectedKind.Matching(change.Document, added);
                var scope = new HashSet<long>(added.Select(Core.Elements.ElementIds.Number));
                scope.UnionWith(gone);
                // Ни добавленного, ни своего погасшего: список не изменится.
                if (later.Count == 0 && !Items.Any(i => scope.Contains(Core.Elements.ElementIds.Number(i.Id)))) return;
                merged = Merge(Entries(later), scope);
            }

            // Passes null as the model name, so the notes carry no model title. The toast stays
            // for 5 seconds when there is something to say.
            string said = Said(null, removed, merged);
            if (said != null) ShowToast(said, 5);
        }

        // Вышедшее — забираем до обновления, вошедшее — после: отчёт берётся из
        // пересобранного.
        private string Said(string model, List<CopyItemViewModel> lost, Core.Watch.MergeResult<CopyItemViewModel> merged)
        {
            foreach (var item in lost) _gone.Gone(Core.Elements.ElementIds.Number(item.Id), item.Name);
            var returned = merged != null
                ? _gone.Back(merged.Restored.Concat(merged.Created)
                    .Select(r => new KeyValuePair<long, string>(Core.Elements.ElementIds.Number(r.Id), r.Name)))
                : new List<string>();

            return Core.Watch.Glue.Toast(
                ReturnNotes.Deleted(model, lost.Select(r => r.Name).ToList()),
                ReturnNotes.Returned(model, returned));
        }

        // Модель-источник, когда она не текущая.
        private string SourceModel
        {
            // A title only when the source is not the document that was active at construction.
            // RunCopy uses it to label its deleted-items note.
            get { return SelectedSource != null && !SelectedSource.Is(_home) ? SelectedSource.Title : null; }
        }

        private bool TakenTouched(Core.Watch.ModelChange change)
        {
            // Whole changes and any deletion always force a new read of the names. Otherwise only
            // added or modified elements that match the selected kind do.
            if (change.Whole || change.HasDeleted) return true;
            return SelectedKind.Matching(change.Document,
                change.Added.Concat(change.Modified).ToList()).Count > 0;
        }

        public void RevitChanged(Core.Watch.RevitChange change)
        {
            if (change == null) return;
            // Rereads when Revit reports a return, or when a view was activated while the window
            // is in front.
            if (change.Returned || (change.ViewActivated && change.InFront)) ReadOnReturn();
        }

        // Состав перечитан — и источник, и приёмники.
        private void ReadOnReturn()
        {
            // Comes first. It may close and replace the source, which already reloads items and
            // sets _sourceReplaced.
            var model = SyncDocuments();

            // The source was just replaced and its items reloaded, so the merge is skipped once
            // and the flag is cleared.
            if (_sourceReplaced)
            {
                _sourceReplaced = false;
            }
            else if (SelectedSource != null && !SelectedSource.Is(_home))
            {
                // Only a source other than the home document gets a full merge on return. Its
                // checked rows that disappeared become the lost list for the toast.
                var merged = SyncItems();
                var lost = merged?.Removed.Where(r => r.IsChecked).ToList() ?? new List<CopyItemViewModel>();
                var said = Said(SelectedSource.Title, lost, merged);
                if (said != null) model = Core.Watch.Glue.Toast(model, said);
            }

            // The targets may have changed while Revit was in use, so their names are read again
            // before the counts are recomputed.
            ReadTaken();
            RecalcCounts();
            // Joins the document note and the items note into a single 5-second toast.
            if (model != null) ShowToast(model, 5);
        }

        // ─── перечни моделей ────────────────────────────────────────────────
        private IEnumerable<TargetDocViewModel> OpenDocuments()
        {
            // Linked and family documents are skipped, and so is any document whose flags throw.
            // An unsaved document shows the "не сохранён" path. A path that throws becomes null,
            // and a read-only flag that throws becomes false.
            var found = new List<TargetDocViewModel>();
            try
            {
                foreach (Document d in _uiapp.Application.Documents)
                {
                    if (d == null) continue;
                    bool isLinked;
                    try { isLinked = d.IsLinked || d.IsFamilyDocument; }
                    catch { continue; }
                    if (isLinked) continue;

                    var title = CopyService.SafeTitle(d);
                    string path;
                    try { path = string.IsNullOrEmpty(d.PathName) ? "не сохранён" : d.PathName; }
                    catch { path = null; }
                    bool readOnly;
                    try { readOnly = d.IsReadOnly; } catch { readOnly = false; }
                    found.Add(new TargetDocViewModel(d, title, path, readOnly));
                }
            }
            catch { /* список моделей не отдался — останется пустым */ }
            // If enumerating the documents throws, the rows gathered so far are still returned,
            // sorted by title using the current culture and ignoring case.
            return found.OrderBy(d => d.Title, StringComparer.CurrentCultureIgnoreCase);
        }

        // Перечень открытых моделей сверяется заново. Что ушло — названными.
        // Возвращает приписку к ответу источника.
        private string SyncDocuments()
        {
            // An existing row that is still open and refers to the same document is reused, so its
            // instance and the selection bound to it survive. New documents get fresh rows.
            var rows = new List<TargetDocViewModel>();
            foreach (var fresh in OpenDocuments())
                rows.Add(SourceDocs.FirstOrDefault(d => d.IsOpen() && d.Is(fresh.Doc)) ?? fresh);

            // The old rows not reused are the closed documents. Target rows are separate
            // instances, so checked targets among them are found by comparing Doc, and their
            // titles are kept for the message.
            var closed = SourceDocs.Where(d => !rows.Contains(d)).ToList();
            var lost = Targets.Where(t => t.IsChecked && closed.Any(c => c.Doc == t.Doc))
                              .Select(t => t.Title).ToList();

            _syncing = true;
            // The finally block resets the guard even if Apply throws, so the SelectedSource
            // setter stops ignoring nulls afterwards.
            try { Core.Watch.RowSync.Apply(SourceDocs, rows); }
            finally { _syncing = false; }

            string model = null;
            if (_selectedSource == null || !SourceDocs.Contains(_selectedSource))
            {
                var was = _selectedSource != null ? _selectedSource.Title : null;
                // The source is gone, so the choice falls back the same way as in the constructor.
                // Items are reloaded directly, not posted. The message names the old source only
                // if there was one.
                _selectedSource = SourceDocs.FirstOrDefault(d => d.Is(_home)) ?? SourceDocs.FirstOrDefault();
                OnChanged("SelectedSource");
                SyncTargets();
                ReloadItems();
                model = was != null ? "Модель «" + was + "» закрыта. Источник: «" + _selectedSource?.Title + "»." : null;
                _sourceReplaced = true;
            }
            else
            {
                // Raised even when the source kept its row. It refreshes the binding and Flow
                // after SourceDocs was rearranged.
                OnChanged("SelectedSource");
                SyncTargets();
            }

            if (lost.Count > 0)
            {
                // One closed target gets the singular sentence. For example, closed checked
                // targets A and B give "Модели закрыты и убраны из приёмников: «A», «B»."
                var farewell = lost.Count == 1
                    ? "Модель закрыта и убрана из приёмников: «" + lost[0] + "»."
                    : "Модели закрыты и убраны из приёмников: " +
                      string.Join(", ", lost.Select(t => "«" + t + "»")) + ".";
                // Appended after any source message with a space. The method returns null when
                // neither message applies.
                model = model == null ? farewell : model + " " + farewell;
            }
            return model;
        }

        // Состав перечня заводят заново, но сам экземпляр отмеченного держат.
        // Вернувшуюся модель получают свежей.
        private void SyncTargets()
        {
            var existing = Targets.ToList();
            var rows = new List<TargetDocViewModel>();
            foreach (var d in SourceDocs)
            {
                // The current source is never its own target.
                if (d == SelectedSource) continue;
                // Rows are matched by Doc, so a target keeps its check across rebuilds. A document
                // that leaves the list and comes back gets a new row.
                var t = existing.FirstOrDefault(x => x.Doc == d.Doc);
                if (t == null)
                {
                    t = new TargetDocViewModel(d.Doc, d.Title, d.Path, d.IsReadOnly);
                    // Only new rows are subscribed, so a reused row is never subscribed twice.
                    t.PropertyChanged += Target_PropertyChanged;
                }
                rows.Add(t);
            }
            // Ушедшие из перечня — отписываем.
            foreach (var gone in existing.Where(t => !rows.Contains(t))) gone.PropertyChanged -= Target_PropertyChanged;
            Core.Watch.RowSync.Apply(Targets, rows);

            OnChanged("IsNoTargets"); OnChanged("Summary"); OnChanged("CanCopy");
        }

        private void ReloadItems()
        {
            // Handlers are removed before Clear, because the discarded rows would otherwise keep
            // running RecalcCounts.
            foreach (var item in Items) item.PropertyChanged -= Item_PropertyChanged;
            Items.Clear();
            // The reserve and gone notices belong to the old list, so both are reset along with
            // it.
            _removed.Clear();
            _gone.Clear();
            // With no source or kind the list stays empty, but names and counts are still
            // recalculated below.
            if (SelectedSource != null && SelectedKind != null)
                foreach (var it in CollectItems())
                {
                    var vm = new CopyItemViewModel(it.Item1, it.Item2, it.Item3);
                    vm.PropertyChanged += Item_PropertyChanged;
                    Items.Add(vm);
                }
            ItemsView.Refresh();
            OnChanged("IsEmptyList");
            ReadTaken();
            RecalcCounts();
            Core.Watch.ModelWatch.Reloaded(OwnerWindow);
        }

        /// <summary>
        /// Null when there is nothing to collect. Otherwise all rows are merged against a null
        /// scope.
        /// </summary>
        private Core.Watch.MergeResult<CopyItemViewModel> SyncItems()
        {
            if (SelectedSource == null || SelectedKind == null) return null;
            return Merge(CollectItems(), null);
        }

        private Core.Watch.MergeResult<CopyItemViewModel> Merge(
            List<Tuple<ElementId, string, string>> fresh, ICollection<long> scope)
        {
            // Переименованные: фильтр поиска смотрит на имя.
            var renamed = new HashSet<CopyItemViewModel>();

            // Rows are keyed by element number. An updated row whose Update returns true is noted
            // as renamed. Rows that are removed, created or restored get their handlers adjusted
            // next.
            var pass = Core.Watch.RowSync.Merge(Items,
                fresh,
                scope,
                row => Core.Elements.ElementIds.Number(row.Id),
                f => Core.Elements.ElementIds.Number(f.Item1),
                f => new CopyItemViewModel(f.Item1, f.Item2, f.Item3),
                (row, f) => { if (row.Update(f.Item2, f.Item3)) renamed.Add(row); },
                _removed);

            foreach (var gone in pass.Removed) gone.PropertyChanged -= Item_PropertyChanged;
            foreach (var added in pass.Created.Concat(pass.Restored)) added.PropertyChanged += Item_PropertyChanged;

            // The merged rows are applied in name order, so the list stays sorted the same way
            // CollectItems sorts.
            Core.Watch.RowSync.Apply(Items,
                pass.Rows.OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).ToList());

            // The view is refreshed only while a search is active and a renamed row was updated,
            // because a new name can change whether it matches.
            if (!string.IsNullOrWhiteSpace(_searchText) && pass.Updated.Any(renamed.Contains))
                ItemsView.Refresh();

            OnChanged("IsEmptyList");
            RecalcCounts();
            return pass;
        }

        private List<Tuple<ElementId, string, string>> CollectItems()
        {
            var items = new List<Tuple<ElementId, string, string>>();
            // A failure from the kind's Collect is swallowed. The elements added before it stay,
            // so the list may be partial or empty.
            try { Add(items, SelectedKind.Collect(SelectedSource.Doc)); }
            catch { /* пустой вид — лучше пустой список, чем крах */ }
            return items.OrderBy(p => p.Item2, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        private static List<Tuple<ElementId, string, string>> Entries(IEnumerable<Element> elements)
        {
            var list = new List<Tuple<ElementId, string, string>>();
            Add(list, elements);
            return list;
        }

        /// <summary>
        /// Null elements, names that throw and empty names are skipped. An element with no readable
        /// name never becomes a row.
        /// </summary>
        private static void Add(List<Tuple<ElementId, string, string>> list, IEnumerable<Element> elements)
        {
            foreach (Element el in elements)
            {
                if (el == null) continue;
                string name;
                try { name = el.Name; } catch { continue; }
                if (string.IsNullOrEmpty(name)) continue;
                list.Add(Tuple.Create(el.Id, name, Describe(el)));
            }
        }

        // Последняя колонка.
        private static string Describe(Element el)
        {
            var type = el as ElementType;
            if (type != null) { try { return type.FamilyName; } catch { return null; } }

            var sheet = el as ViewSheet;
            if (sheet != null) { try { return sheet.SheetNumber; } catch { return null; } }

            var view = el as View;
            if (view != null) { try { return view.ViewType.ToString(); } catch { return null; } }

            return null;
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only check changes matter here. Counts are recomputed against the current _taken
            // without reading the targets again.
            if (e.PropertyName == "IsChecked") RecalcCounts();
        }

        private void Target_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "IsChecked") return;
            // Check changes on targets alter which names are taken, so they go through
            // TargetsChanged rather than RecalcCounts alone.
            TargetsChanged();
        }

        private void SetVisibleChecked(bool value)
        {
            // Applies only to rows the search leaves visible. ToList snapshots them before their
            // checks change.
            foreach (CopyItemViewModel item in ItemsView.Cast<CopyItemViewModel>().ToList())
                item.IsChecked = value;
            RecalcCounts();
        }

        private void SetAllTargets(bool value)
        {
            // Each change already fires TargetsChanged through the row handler. The final call
            // covers the case where no value changed.
            foreach (var t in Targets) t.IsChecked = value;
            TargetsChanged();
        }

        // Состав занятых имён по открытым отмеченным приёмникам.
        private void ReadTaken()
        {
            // Closed or unchecked targets add nothing, and with no kind the set stays empty. The
            // set is rebuilt each time, so names from unchecked targets drop out.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (SelectedKind != null)
                foreach (var t in Targets.Where(t => t.IsChecked && t.IsOpen()))
                    names.UnionWith(CopyService.ExistingNames(t.Doc, SelectedKind));
            _taken = names;
        }

        private void TargetsChanged()
        {
            // Recounts at once against the old names so the counts respond without waiting. The
            // Revit-side poll then reads the names again and recounts.
            RecalcCounts();
            Core.RevitQueue.Poll(OwnerWindow, _ => { ReadTaken(); RecalcCounts(); },
                "имена, занятые в приёмниках");
        }

        private void RecalcCounts()
        {
            // With no checked target or no kind every flag is cleared, so old matches do not
            // linger.
            if (!Targets.Any(t => t.IsChecked) || SelectedKind == null)
            {
                foreach (var i in Items) i.ExistsInTarget = false;
                ExistingCount = 0;
            }
            else
            {
                // Flags every row but counts only the checked ones. For example, with A checked, B
                // unchecked and _taken {"a","b"}, both rows are flagged and ExistingCount is 1.
                foreach (var i in Items) i.ExistsInTarget = _taken.Contains(i.Name);
                ExistingCount = Items.Count(i => i.IsChecked && i.ExistsInTarget);
            }

            OnChanged("CheckedItems"); OnChanged("CheckedTargets");
            OnChanged("Summary"); OnChanged("CopyButtonText"); OnChanged("CanCopy"); OnChanged("ExistingSummary");
            // Makes WPF ask CopyCommand's CanExecute again.
            CommandManager.InvalidateRequerySuggested();
        }

        private void RunCopy()
        {
            var items = Items.Where(i => i.IsChecked).ToList();
            var targets = Targets.Where(t => t.IsChecked).ToList();
            if (items.Count == 0 || targets.Count == 0) return;

            // A closed source cannot be copied from, so the user is told to choose it again and
            // nothing is copied.
            if (SelectedSource == null || !SelectedSource.IsOpen())
            {
                Core.Views.TelretiaDialog.Message(OwnerWindow,
                    "Модель-источник закрыта" + (SelectedSource != null ? ": «" + SelectedSource.Title + "»" : "") +
                    ". Выберите источник заново.", DialogTitle);
                return;
            }
            // Any closed checked target stops the whole copy, not only that target.
            var closed = targets.Where(t => !t.IsOpen()).Select(t => t.Title).ToList();
            if (closed.Count > 0)
            {
                Core.Views.TelretiaDialog.Message(OwnerWindow,
                    "Модель закрыта: " + string.Join(", ", closed.Select(t => "«" + t + "»")) +
                    ". Отметьте приёмники заново.", DialogTitle);
                return;
            }

            // Удалённое в источнике до нажатия не копируют.
            var gone = items.Where(i => !Exists(SelectedSource.Doc, i.Id)).ToList();
            if (gone.Count > 0)
            {
                items = items.Except(gone).ToList();
                foreach (var g in gone) _gone.Gone(Core.Elements.ElementIds.Number(g.Id), g.Name);
                Merge(new List<Tuple<ElementId, string, string>>(), new HashSet<long>(gone.Select(i => Core.Elements.ElementIds.Number(i.Id))));
            }
            // Collects deleted names that were not reported yet, labelled with SourceModel. If
            // nothing is left to copy, it becomes a toast and the run ends.
            var goneNote = ReturnNotes.Deleted(SourceModel, _gone.TakeUntold());
            if (items.Count == 0)
            {
                ShowToast(Core.Watch.Glue.Toast(goneNote, "Такие не копируются"), 5);
                return;
            }
            // Names are read again right before confirmation, so the skip count in the message
            // matches the targets' current state.
            ReadTaken();
            RecalcCounts();

            // Lists at most four target titles. Six targets show four titles followed by " и ещё
            // 2".
            string msg = (goneNote != null ? goneNote + ". Такие не копируются.\n\n" : string.Empty) +
                         "Скопировать объектов: " + items.Count
                + "\nВид: " + SelectedKind.Title
                + "\nОткуда: " + SelectedSource.Title
                + "\nКуда (" + targets.Count + "): " + string.Join(", ", targets.Take(4).Select(t => t.Title))
                + (targets.Count > 4 ? " и ещё " + (targets.Count - 4) : "");
            if (ExistingCount > 0 && SkipExisting)
                msg += "\n\nУже есть в приёмниках и будет пропущено: " + ExistingCount + ".";
            msg += "\n\nИзменения не сохраняются автоматически: приёмники нужно сохранить самим.";

            if (!Core.Views.TelretiaDialog.Confirm(OwnerWindow, msg, DialogTitle)) return;

            var ids = items.Select(i => i.Id).ToList();
            var reports = new List<CopyReport>();
            // Each target is copied separately. An exception becomes a failure report for that
            // target, and the remaining targets are still processed.
            foreach (var target in targets)
            {
                try
                {
                    reports.Add(CopyService.CopyTo(SelectedSource.Doc, target.Doc,
                        SelectedKind, ids, SkipExisting, DuplicatePolicy));
                }
                catch (Exception ex)
                {
                    reports.Add(new CopyReport { DocumentTitle = target.Title, Failures = { AlraDex.Core.RevitErrors.Explain(ex) } });
                }
            }
            // The targets now hold the copied names, so the names are read again and the counts
            // recomputed before reporting.
            ReadTaken();
            RecalcCounts();
            ShowResult(reports);
        }

        private static bool Exists(Document doc, ElementId id)
        {
            // A null document, a missing or invalid element, or any exception counts as absent.
            try { Element el = doc != null ? doc.GetElement(id) : null; return el != null && el.IsValidObject; }
            catch { return false; }
        }

        private void ShowResult(List<CopyReport> reports)
        {
            var copied = reports.Sum(r => r.Copied);
            var skipped = reports.Sum(r => r.Skipped);
            var hasFailures = reports.Any(r => r.Failures.Count > 0);

            // Without failures a short toast suffices. Skipped items are mentioned only when there
            // are some.
            if (!hasFailures)
            {
                string msg = "Скопировано: " + copied;
                if (skipped > 0) msg += ", пропущено: " + skipped;
                ShowToast(msg);
                return;
            }
            // Частичный отчёт — диалог.
            var lines = new List<string>
            {
                "Скопировано: " + copied + (skipped > 0 ? ", пропущено: " + skipped : ""),
                ""
            };
            // Each target gets one line, and a failing one lists at most five messages. For seven
            // failures the list ends with "… и ещё 2".
            foreach (var report in reports)
            {
                if (report.Failures.Count == 0)
                {
                    lines.Add(report.DocumentTitle + ": " + report.Copied +
                              (report.Skipped > 0 ? " (пропущено " + report.Skipped + ")" : ""));
                    continue;
                }
                lines.Add(report.DocumentTitle + ", не удалось:");
                foreach (var message in report.Failures.Take(5)) lines.Add("   " + message);
                if (report.Failures.Count > 5) lines.Add("   … и ещё " + (report.Failures.Count - 5));
            }
            Core.Views.TelretiaDialog.Message(OwnerWindow, string.Join("\n", lines), DialogTitle);
        }

        // ─── INotifyPropertyChanged ──────────────────────────────────────────
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Returns false and raises nothing when the value is unchanged. CallerMemberName supplies
        /// the property's own name, which is what FlowInputs matches against.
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
