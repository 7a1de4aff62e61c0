/*
 * Drives the openings-task window in Revit. It gathers generic-model family types that carry a key
 * parameter as cube choices, runs the intersection search with the current settings, and merges
 * the results into rows matched by candidate key, so existing rows keep their state. Placing and
 * orphan removal go through OpeningPlacer, then rerun the search in "own" mode to refresh the task
 * marks. Model events are screened by Matters and applied by ModelChanged, which resyncs the
 * types, sets aside rows whose elements were deleted, brings back rows whose elements returned and
 * re-marks tasks. It does not search again and only adds a note that results may differ. Settings
 * round-trip through presets as key=value lines.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.Core.Presets;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.Openings.Models;
using AlraDex.Openings.Services;

namespace AlraDex.Openings.ViewModels
{
    /// <summary>«Задание на отверстия».</summary>
    public class OpeningsViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance
    {
        private const string DialogTitle = "AlraDex: Задание на отверстия";

        private readonly UIDocument _uidoc;
        /// <summary>
        /// Null when no UI document is passed; SyncSymbols, Find, Matters and ModelChanged then
        /// return without doing anything.
        /// </summary>
        private readonly Document _doc;
        private readonly DispatcherTimer _toastTimer;
        /// <summary>
        /// Results of the last search, plus rows restored later. DropRows removes entries from this
        /// list, RestoreRows appends them back, and MarkTasks sets task marks on them.
        /// </summary>
        private List<OpeningCandidate> _candidates = new List<OpeningCandidate>();
        /// <summary>
        /// True only while Symbols is being rebuilt, so that a bound selector pushing a null or
        /// stale value into Rectangular or Round during the rebuild is ignored.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// Remembers the rectangular slot's choice by element id number across type rebuilds; Keep
        /// asks it what to select next.
        /// </summary>
        private readonly ChoiceKeeper<long> _rectangularChoice = new ChoiceKeeper<long>();
        private const string RectangularWhat = "Семейство прямоугольного кубика";
        private readonly ChoiceKeeper<long> _roundChoice = new ChoiceKeeper<long>();
        private const string RoundWhat = "Семейство круглого кубика";
        /// <summary>
        /// Rows taken out of Rows because their model elements vanished; they are kept here so
        /// RestoreRows can put them back if the elements return.
        /// </summary>
        private readonly DroppedRows<CandidateRow> _droppedRows = new DroppedRows<CandidateRow>();
        /// <summary>
        /// Set when a model change touched listed rows or search categories after the last search;
        /// Find clears it, and StatusText appends MayDifferNote while it is set.
        /// </summary>
        private bool _mayDiffer;
        private const string MayDifferNote = "Пересечения могли измениться. Нажмите «Найти пересечения».";
        /// <summary>
        /// Stays false until the first Find completes; it gates NothingFound and all row tracking
        /// in Matters and ModelChanged.
        /// </summary>
        private bool _searched;
        /// <summary>
        /// Ids of the task cubes found by the last MarkTasks; TasksTouched checks deletions against
        /// this list.
        /// </summary>
        private List<ElementId> _taskIds = new List<ElementId>();
        private readonly GoneNotice<long> _untold = OpeningNotes.Notice();

        public OpeningScheme Cube { get; } = new OpeningScheme();

        public OpeningsViewModel(UIDocument uidoc)
        {
            _uidoc = uidoc;
            _doc = uidoc == null ? null : uidoc.Document;
            Rows = new System.Collections.ObjectModel.ObservableCollection<CandidateRow>();
            // NothingFound depends on Rows.Count, so any change to the collection re-raises it.
            Rows.CollectionChanged += (s, e) => OnChanged("NothingFound");
            Symbols = new System.Collections.ObjectModel.ObservableCollection<SymbolOption>();
            FindCommand = new RelayCommand(_ => Find(), _ => !IsBusy);
            // Place is enabled only with at least one checked row and no search running.
            PlaceCommand = new RelayCommand(_ => Place(), _ => CheckedCount > 0 && !IsBusy);
            // Cleanup is enabled only when the last search left candidates to compare cubes
            // against.
            CleanupCommand = new RelayCommand(_ => RemoveOrphans(), _ => _candidates.Count > 0);
            ShowCommand = new RelayCommand(o => Show(o as CandidateRow));
            LoadFamiliesCommand = new RelayCommand(_ => LoadFamilies(), _ => CanLoadFamilies);
            // The command parameter "1" checks every row; any other value, including null,
            // unchecks them.
            SelectAllCommand = new UiCommand(o => SetAll(o != null && o.ToString() == "1"));
            // The preset bar stores and restores this window's settings through the Capture and
            // Apply callbacks below.
            Presets = new PresetBarViewModel("openings", Capture, Apply);
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            // The Tick handler stops the timer, so each toast hides once, 2.5 seconds after it was
            // shown.
            _toastTimer.Tick += (s, e) => { _toastTimer.Stop(); ToastVisible = false; };
            // The first sync passes no notes list, so it produces no messages. When no suitable
            // type exists, StatusText is replaced with the no-family hint.
            SyncSymbols(null);
            UpdateScheme();
        }

        /// <summary>Окно задания — владелец диалогов и фона.</summary>
        public Window OwnerWindow { get; set; }

        public System.Collections.ObjectModel.ObservableCollection<CandidateRow> Rows { get; }
        public System.Collections.ObjectModel.ObservableCollection<SymbolOption> Symbols { get; }

        public PresetBarViewModel Presets { get; }

        public ICommand FindCommand { get; }
        public ICommand PlaceCommand { get; }
        public ICommand CleanupCommand { get; }
        public ICommand ShowCommand { get; }
        public ICommand SelectAllCommand { get; }
        public ICommand LoadFamiliesCommand { get; }

        private double _clearance = 50;
        /// <summary>Отступ от стенок, мм.</summary>
        public double ClearanceMm
        {
            get { return _clearance; }
            // Set returns true only on a real change. The text mirrors and the scheme then
            // refresh, so a clamped value shows as entered text.
            set { if (Set(ref _clearance, value)) NotifySchemeChanged(); }
        }

        public string ClearanceText
        {
            get { return FormatText(_clearance); }
            // Invalid or blank text keeps the current value, and numbers are clamped to 0–1000 mm;
            // "1500" becomes 1000.
            set { ClearanceMm = ParseMm(value, _clearance, 0, 1000); }
        }

        private double _minSize = 50;
        /// <summary>Наименьший размер кубика, мм.</summary>
        public double MinSizeMm
        {
            get { return _minSize; }
            set { if (Set(ref _minSize, value)) NotifySchemeChanged(); }
        }

        public string MinSizeText
        {
            get { return FormatText(_minSize); }
            // Same parsing as ClearanceText, clamped to 0–2000 mm.
            set { MinSizeMm = ParseMm(value, _minSize, 0, 2000); }
        }

        private bool _roundForRound = true;
        public bool RoundForRound
        {
            get { return _roundForRound; }
            set { if (Set(ref _roundForRound, value)) UpdateScheme(); }
        }

        private void NotifySchemeChanged()
        {
            OnChanged("ClearanceText");
            OnChanged("MinSizeText");
            UpdateScheme();
        }

        private void UpdateScheme()
        {
            // The scheme receives all five settings on every change, so the picture always matches
            // the current form.
            Cube.Update(ClearanceMm, MinSizeMm, RoundForRound, SearchInLinks, SearchInHost);
        }

        /// <summary>
        /// Перетаскивание опоры схемы перевычисляет мм из её положения на графике.
        /// </summary>
        public void DragClearance(double canvasX)
        {
            // ClearanceAt maps the drag position to millimetres; the setter then refreshes the
            // text and the scheme.
            ClearanceMm = OpeningScheme.ClearanceAt(canvasX);
        }

        public void DragMinSize(double canvasX) { MinSizeMm = OpeningScheme.MinSizeAt(canvasX); }

        private static string FormatText(double value)
        {
            // Up to four decimals without trailing zeros, in the user's culture: 12.5 shows as
            // "12.5" or "12,5" depending on the decimal separator.
            return value.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture);
        }

        private static double ParseMm(string text, double fallback, double min, double max)
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            double value;
            // First tries the user's culture, then the invariant culture with commas turned into
            // dots. Under a dot culture, "12,5" fails the first try (Float allows no group
            // separators) and parses as 12.5 on the second.
            if (!double.TryParse(text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value)
                && !double.TryParse(text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
                return fallback;
            // Clamps into [min, max]: -3 with min 0 gives 0.
            return Math.Min(max, Math.Max(min, value));
        }

        private bool _searchInLinks = true;
        /// <summary>Искать пересечения с конструкциями в связанных файлах.</summary>
        public bool SearchInLinks
        {
            get { return _searchInLinks; }
            set { if (Set(ref _searchInLinks, value)) UpdateScheme(); }
        }

        private bool _searchInHost = true;
        /// <summary>Искать пересечения с конструкциями текущего файла.</summary>
        public bool SearchInHost
        {
            get { return _searchInHost; }
            set { if (Set(ref _searchInHost, value)) UpdateScheme(); }
        }

        private string _section = string.Empty;
        /// <summary>Раздел проекта текстом.</summary>
        public string Section
        {
            get { return _section; }
            set { Set(ref _section, value); }
        }

        private FamilySymbol _rectangular;
        public FamilySymbol Rectangular
        {
            get { return _rectangular; }
            set
            {
                // While Symbols is rebuilding, incoming values are dropped entirely, not stored.
                if (_syncing) return;
                if (Set(ref _rectangular, value))
                {
                    // A real user pick tells the choice keeper to forget and settles any pending
                    // notice about this slot.
                    _rectangularChoice.Forget();
                    _untold.Settled(RectangularWhat);
                }
            }
        }

        private FamilySymbol _round;
        public FamilySymbol Round
        {
            get { return _round; }
            set
            {
                if (_syncing) return;
                if (Set(ref _round, value))
                {
                    _roundChoice.Forget();
                    _untold.Settled(RoundWhat);
                }
            }
        }

        /// <summary>
        /// True when no generic-model type with the key parameter exists in the document.
        /// </summary>
        public bool NoFamilies { get { return Symbols.Count == 0; } }
        /// <summary>Скан ничего не нашёл. Только после сканирования: у чистого бланка Rows ещё пуст.</summary>
        public bool NothingFound { get { return _searched && Rows.Count == 0 && !NoFamilies && !IsBusy; } }

        private bool _isBusy;
        /// <summary>Идёт поиск пересечений.</summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            private set { if (Set(ref _isBusy, value)) OnChanged("IsNotBusy"); }
        }

        public bool IsNotBusy { get { return !_isBusy; } }

        private string _statusText = "Нажмите «Найти пересечения».";
        public string StatusText
        {
            get
            {
                // Without the flag, the stored text is returned as is. With the flag and empty
                // text, only the note is returned. Otherwise the note is appended once:
                // "Пересечений: 3" becomes "Пересечений: 3 " plus the note.
                if (!_mayDiffer || string.IsNullOrEmpty(_statusText)) return _mayDiffer ? MayDifferNote : _statusText;
                return _statusText.Contains(MayDifferNote) ? _statusText : _statusText + " " + MayDifferNote;
            }
            private set { Set(ref _statusText, value); }
        }

        private void MayDiffer(bool value)
        {
            // Raises StatusText only when the flag actually flips.
            if (_mayDiffer == value) return;
            _mayDiffer = value;
            OnChanged("StatusText");
        }

        /// <summary>
        /// Counted on each read, not cached. Every path that changes checks raises CheckedCount and
        /// PlaceButtonText itself.
        /// </summary>
        public int CheckedCount { get { return Rows.Count(r => r.IsChecked); } }
        public string PlaceButtonText { get { return "Поставить задания: " + CheckedCount; } }

        private int _orphanCount;
        /// <summary>Кубики заданий, у которых нет пересечения.</summary>
        public int OrphanCount
        {
            get { return _orphanCount; }
            // HasOrphans and OrphanText are derived from the count, so both are raised with it.
            private set { if (Set(ref _orphanCount, value)) { OnChanged("HasOrphans"); OnChanged("OrphanText"); } }
        }

        public bool HasOrphans { get { return _orphanCount > 0; } }
        public string OrphanText { get { return "Кубиков без пересечения: " + _orphanCount; } }

        private string _toastMessage;
        public string ToastMessage { get { return _toastMessage; } private set { Set(ref _toastMessage, value); } }

        private bool _toastVisible;
        public bool ToastVisible { get { return _toastVisible; } private set { Set(ref _toastVisible, value); } }

        private void Toast(string message)
        {
            ToastMessage = message;
            ToastVisible = true;
            // Stopping before starting restarts the interval, so a second toast gets its own full
            // 2.5 seconds.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        private void SyncSymbols(List<string> notes)
        {
            // Runs without watch mode: a replaced family is recorded as settled, not as a pending
            // notice.
            SyncSymbols(notes, false);
        }

        private void SyncSymbols(List<string> notes, bool watch)
        {
            if (_doc == null) return;
            // Опция снимается до пересборки — ссылка на старый FamilySymbol не должна пережить её.
            SymbolOption rectangular = OptionOf(_rectangular);
            SymbolOption round = OptionOf(_round);

            // Existing options are indexed by id number, so surviving types keep their option
            // objects and are refreshed in place.
            var before = new Dictionary<long, SymbolOption>();
            foreach (SymbolOption option in Symbols) before[option.Id.Number()] = option;

            var fresh = new List<SymbolOption>();
            foreach (FamilySymbol symbol in new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_GenericModel).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>())
            {
                // Only generic-model types that carry the key parameter are offered as cubes.
                if (symbol.LookupParameter("TELRETIA_Ключ") == null) continue;
                // Display reads "Family : Type", using "семейство" when the family is missing.
                string display = (symbol.Family == null ? "семейство" : symbol.Family.Name) + " : " + symbol.Name;
                SymbolOption option;
                if (before.TryGetValue(symbol.Id.Number(), out option)) option.Refresh(symbol, display);
                else option = new SymbolOption(symbol, display);
                fresh.Add(option);
            }

            // The flag guards the Rectangular and Round setters while the collection changes; the
            // finally block clears it even if the apply throws.
            _syncing = true;
            try { RowSync.Apply(Symbols, fresh); }
            finally { _syncing = false; }

            // Fields are assigned directly, not through the setters, so the choice keepers are not
            // reset; change events are raised by hand below.
            _rectangular = Keep(rectangular, "TELRETIA_Ширина", RectangularWhat, _rectangularChoice, notes, watch);
            _round = Keep(round, "TELRETIA_Диаметр", RoundWhat, _roundChoice, notes, watch);
            OnChanged("Rectangular");
            OnChanged("Round");
            OnChanged("NoFamilies");
            OnChanged("NothingFound");
            OnChanged("CanLoadFamilies");
            // The status is overwritten only when no type is left.
            if (Symbols.Count > 0) return;
            StatusText = NoFamilyText();
        }

        private string NoFamilyText()
        {
            // Which hint is shown depends on whether family files exist in the loader folder.
            if (!CanLoadFamilies) return "В проекте нет семейства-кубика, и в комплекте его тоже нет. Положите файл семейства (.rfa) в папку " + Common.FamilyLoader.Path_ + " и нажмите «Загрузить семейство».";
            return "В проекте нет семейства-кубика. Нажмите «Загрузить семейство»: оно есть в комплекте.";
        }

        private SymbolOption OptionOf(FamilySymbol symbol)
        {
            // Matches the option holding this exact object. Because options are refreshed in
            // place, capturing it before a rebuild lets the selection follow the same option
            // afterwards.
            return symbol == null ? null : Symbols.FirstOrDefault(option => ReferenceEquals(option.Value, symbol));
        }

        private FamilySymbol Keep(SymbolOption before, string parameter, string what, ChoiceKeeper<long> choice, List<string> notes, bool watch)
        {
            long chosen;
            // The keeper is given whether a previous option existed, its id number (0 when none)
            // and the ids now listed, and returns the step plus the id to use.
            ChoiceStep step = choice.Next(before != null, before == null ? 0L : before.Id.Number(), Symbols.Select(option => option.Id.Number()), out chosen);
            // For Kept or Returned the listed option with that id wins. If it is not listed, the
            // code falls through to the fallback below.
            if (step == ChoiceStep.Kept || step == ChoiceStep.Returned)
            {
                SymbolOption back = Symbols.FirstOrDefault(o => o.Id.Number() == chosen);
                if (back != null)
                {
                    // A returned choice is reported only when a notes list was passed, and its
                    // notice is then settled.
                    if (step == ChoiceStep.Returned && notes != null)
                    {
                        notes.Add(what + " «" + back.Display + "» снова в модели и снова выбрано.");
                        _untold.Settled(what);
                    }
                    return back.Value;
                }
            }
            // Fallback: the first listed type that has the slot's size parameter (width for
            // rectangular, diameter for round), or null if none does.
            SymbolOption found = Symbols.FirstOrDefault(option => HasParameter(option.Value, parameter));
            // A replaced choice is reported only with a previous option and a notes list. In watch
            // mode it is kept as a pending notice; otherwise it is settled at once.
            if (step == ChoiceStep.Replaced && before != null && notes != null)
            {
                string note = what + " «" + before.Display + "» удалено в модели" + (found == null ? "." : ", выбрано «" + found.Display + "».");
                notes.Add(note);
                if (watch) _untold.Replaced(what, note);
                else _untold.Settled(what);
            }
            return found == null ? null : found.Value;
        }

        private static bool HasParameter(FamilySymbol symbol, string parameter)
        {
            // A deleted or invalid type, or any exception from the lookup, counts as not having
            // the parameter.
            try { return symbol != null && symbol.IsValidObject && symbol.LookupParameter(parameter) != null; }
            catch { return false; }
        }

        /// <summary>
        /// Lists the family files on every read.
        /// </summary>
        public bool CanLoadFamilies { get { return Common.FamilyLoader.ListFamilyFiles().Count > 0; } }

        private void LoadFamilies()
        {
            string detail;
            int loaded = Common.FamilyLoader.LoadFamilies(_doc, Common.FamilyLoader.ListFamilyFiles(), out detail);
            // Nothing loaded: the loader's detail text is shown, or a generic message when it is
            // null.
            if (loaded == 0)
            {
                TelretiaDialog.Message(OwnerWindow, detail ?? "Семейство не загрузилось.", DialogTitle);
                return;
            }
            // Resync without notes so the new types appear in the selectors.
            SyncSymbols(null);
            StatusText = "Загружено семейств: " + loaded;
        }

        private OpeningSettings BuildSettings()
        {
            // A snapshot of the form passed to both the finder and the placer; Author is the Revit
            // user name or empty.
            return new OpeningSettings
            {
                ClearanceMm = ClearanceMm,
                MinSizeMm = MinSizeMm,
                RoundForRound = RoundForRound,
                SearchInLinks = SearchInLinks,
                SearchInHost = SearchInHost,
                Section = Section,
                Author = UserName(),
            };
        }

        private void Find() { Find(false); }

        /// <summary>
        /// own is true when Place or RemoveOrphans rerun the search after their own edit. A user
        /// search passes false, which clears the dropped rows and row notices and prefixes the sync
        /// notes to the status.
        /// </summary>
        private void Find(bool own)
        {
            if (_doc == null) return;
            IsBusy = true;
            StatusText = "Ищу пересечения…";
            try
            {
                var notes = new List<string>();
                // The watch flag equals own, so a family replaced during an own rerun stays a
                // pending notice.
                SyncSymbols(notes, own);
                if (!own)
                {
                    _droppedRows.Clear();
                    _untold.ForgetRows();
                }
                // Order matters: candidates first, then task marks on them, then the row merge, so
                // rows show the new marks.
                _candidates = IntersectionFinder.Find(_doc, BuildSettings());
                MarkTasks();
                MergeRows(_candidates);
                _searched = true;
                MayDiffer(false);
                // Records the settings this search used.
                Cube.Found(ClearanceMm, MinSizeMm, RoundForRound);
                UpdateScheme();
                // With 10 candidates, 4 without a task and 1 stale, the status reads "Пересечений:
                // 10 · без задания: 4 · устарело: 1".
                int open = _candidates.Count(c => !c.HasTask);
                int stale = _candidates.Count(c => c.Stale);
                string found = _candidates.Count == 0
                    ? "Пересечений не найдено. Проверьте, что связь с конструкциями загружена."
                    : "Пересечений: " + _candidates.Count + " · без задания: " + open + " · устарело: " + stale;
                StatusText = own ? found : string.Join(" ", notes.Concat(new[] { found }));
                ModelWatch.Reloaded(OwnerWindow);
            }
            catch (Exception ex)
            {
                // A failure is reported both in the status line and in a dialog; the previous rows
                // stay in place.
                StatusText = "Поиск не прошёл: " + RevitErrors.Explain(ex);
                TelretiaDialog.Message(OwnerWindow, "Поиск не прошёл.\n\n" + RevitErrors.Explain(ex), DialogTitle);
            }
            finally
            {
                // Runs on both success and failure, so the busy state and the counts always
                // refresh.
                IsBusy = false;
                OnChanged("CheckedCount");
                OnChanged("PlaceButtonText");
                OnChanged("NothingFound");
            }
        }

        private void MergeRows(IList<OpeningCandidate> candidates)
        {
            // Only the first row with a given key can be reused, and rows with a null key are
            // never reused.
            var keys = new Dictionary<string, CandidateRow>(StringComparer.Ordinal);
            foreach (CandidateRow row in Rows)
                if (row.Candidate.Key != null && !keys.ContainsKey(row.Candidate.Key)) keys[row.Candidate.Key] = row;

            var fresh = new List<CandidateRow>();
            foreach (OpeningCandidate candidate in candidates)
            {
                CandidateRow row;
                if (candidate.Key != null && keys.TryGetValue(candidate.Key, out row))
                {
                    // Removing the key prevents a second candidate with the same key from taking
                    // the same row.
                    keys.Remove(candidate.Key);
                    row.Update(candidate);
                }
                else
                {
                    row = new CandidateRow(candidate);
                    // Only new rows are subscribed; reused rows keep the subscription made when
                    // they were created.
                    row.Toggled += RowToggled;
                }
                fresh.Add(row);
            }
            // Rows is brought into line with the fresh list.
            RowSync.Apply(Rows, fresh);
        }

        private void RowToggled()
        {
            OnChanged("CheckedCount");
            OnChanged("PlaceButtonText");
        }

        private Element Live(ElementId id)
        {
            if (id == null) return null;
            // Returns null for a null id, a missing or invalid element, or any exception from the
            // lookup.
            try { Element element = _doc.GetElement(id); return element != null && element.IsValidObject ? element : null; }
            catch { return null; }
        }

        private FamilySymbol LiveSymbol(FamilySymbol chosen)
        {
            SymbolOption option = OptionOf(chosen);
            // Resolves the choice through its option id, so a stale object reference yields the
            // current element or null.
            return option == null ? null : Live(option.Id) as FamilySymbol;
        }

        /// <summary>
        /// Убирает строки со сгинувшей моделью.
        /// Строка уводится, не выбрасывается: после отмены она может вернуться.
        /// </summary>
        private List<CandidateRow> DropRows(ICollection<CandidateRow> dead)
        {
            // An empty input returns an empty list and raises nothing.
            if (dead.Count == 0) return new List<CandidateRow>();
            var deadRows = new HashSet<CandidateRow>(dead);
            // Matching rows leave Rows and are kept aside; their candidates also leave
            // _candidates, so Place and cleanup no longer see them.
            List<CandidateRow> dropped = _droppedRows.Drop(Rows, row => deadRows.Contains(row));
            var gone = new HashSet<OpeningCandidate>(dropped.Select(row => row.Candidate));
            _candidates = _candidates.Where(c => !gone.Contains(c)).ToList();
            OnChanged("CheckedCount");
            OnChanged("PlaceButtonText");
            return dropped;
        }

        /// <summary>Возвращает уведённые строки, к которым вернулась модель.</summary>
        private int RestoreRows(ModelChange change)
        {
            // Nothing set aside, nothing to restore.
            if (_droppedRows.Count == 0) return 0;
            // Keys already shown block a restore, so a row is not listed twice when a later search
            // produced the same key. Rows with a null key skip this check.
            var listed = new HashSet<string>(Rows.Select(row => row.Candidate.Key).Where(key => key != null), StringComparer.Ordinal);
            List<CandidateRow> back = _droppedRows.Restore(Rows, row => Returned(change, row.Candidate)
                && (row.Candidate.Key == null || !listed.Contains(row.Candidate.Key)));
            // Restored candidates rejoin the list used for task marking and cleanup.
            foreach (CandidateRow row in back) _candidates.Add(row.Candidate);
            _untold.Back(back.Select(row => row.Serial));
            return back.Count;
        }

        /// <summary>
        /// Вернулась трасса или то, во что она упиралась, и обе ссылки живы.
        /// </summary>
        private bool Returned(ModelChange change, OpeningCandidate candidate)
        {
            // For a host in a link, the link instance stands for the host; otherwise the host
            // element itself is used.
            ElementId host = candidate.HostInLink ? candidate.LinkId : candidate.HostId;
            // True only if this change added or modified the MEP element or the host, the MEP
            // element is live, and the host, when there is one, is live too.
            return (Came(change, candidate.MepId) || Came(change, host))
                && Live(candidate.MepId) != null
                && (host == null || Live(host) != null);
        }

        private static bool Came(ModelChange change, ElementId id)
        {
            return id != null && (change.IsModified(id) || change.IsAdded(id));
        }

        private bool Dead(OpeningCandidate candidate)
        {
            // Dead when the MEP element is gone, or when a host reference exists but no longer
            // resolves.
            if (Live(candidate.MepId) == null) return true;
            ElementId host = candidate.HostInLink ? candidate.LinkId : candidate.HostId;
            return host != null && Live(host) == null;
        }

        private void Place()
        {
            List<CandidateRow> chosen = Rows.Where(r => r.IsChecked).ToList();
            // Checked rows whose elements vanished are set aside before placing; the count feeds
            // the note shown in the status.
            List<CandidateRow> dead = chosen.Where(r => Dead(r.Candidate)).ToList();
            string noted = OpeningNotes.DeadBeforePlace(DropRows(dead).Count);
            if (noted != null) StatusText = noted;
            List<CandidateRow> rows = chosen.Where(r => !dead.Contains(r)).ToList();
            var candidates = rows.Select(r => r.Candidate).ToList();
            // Nothing left to place; the status may still show the dead-row note.
            if (candidates.Count == 0) return;
            FamilySymbol rect = LiveSymbol(Rectangular);
            FamilySymbol round = LiveSymbol(Round);
            // One family is enough; the placer receives null for the missing one.
            if (rect == null && round == null)
            {
                TelretiaDialog.Message(OwnerWindow, "Не выбрано семейство кубика.", DialogTitle);
                return;
            }
            // Rows with a current task, not stale, are counted so the question warns that they
            // will be skipped.
            int already = candidates.Count(c => c.HasTask && !c.Stale);
            // Строки, чья модель изменилась после поиска: их кубики встанут по прошлому поиску.
            int drifted = rows.Count(r => r.Changed);
            string question = "Поставить заданий: " + candidates.Count + "?";
            if (already > 0) question += "\nУже согласованные будут пропущены.";
            if (drifted > 0) question += "\n\nПосле поиска в модели изменились трассы, конструкции или связи у строк: " + drifted + ". Их кубики встанут по прошлому поиску. Чтобы поставить по нынешней модели, откажитесь и нажмите «Найти пересечения».";
            question += "\n\nКубики ничего не режут: это заготовка для согласования.";
            if (!TelretiaDialog.Confirm(OwnerWindow, question, DialogTitle)) return;
            // After placing, an own rerun refreshes marks without clearing set-aside rows, and the
            // notice keeper merges the dead-row note with the new status.
            Imaging.SyncReport result = OpeningPlacer.Place(_doc, candidates, rect, round, BuildSettings());
            Find(true);
            StatusText = _untold.Tell(noted, _statusText);
            string message = "Создано: " + result.Created + ", обновлено: " + result.Updated
                + (result.Skipped > 0 ? ", пропущено согласованных: " + result.Skipped : string.Empty);
            // A clean run gets a toast; with failures a dialog lists the first ten.
            if (result.Failures.Count == 0) Toast(message);
            else TelretiaDialog.Message(OwnerWindow, message + "\nНе удалось: " + result.Failures.Count + "\n\n" + string.Join("\n", result.Failures.Take(10)), DialogTitle);
        }

        private void RemoveOrphans()
        {
            // Cubes are compared against the current candidates, so set-aside rows do not protect
            // their cubes.
            List<FamilyInstance> orphans = OpeningPlacer.Orphans(_doc, _candidates);
            if (orphans.Count == 0) { Toast("Лишних кубиков нет"); return; }
            if (!TelretiaDialog.Confirm(OwnerWindow, "Удалить кубиков без пересечения: " + orphans.Count + "?\n\nЭто задания, для которых трассы больше нет: её убрали или увели в сторону.\nДействие можно отменить в Revit (Ctrl+Z).", DialogTitle)) return;
            Imaging.SyncReport result = OpeningPlacer.Remove(_doc, orphans);
            Find(true);
            StatusText = _untold.Tell(_statusText);
            int removed = result.Created;
            string message = "Удалено кубиков: " + removed;
            if (result.Failures.Count == 0) Toast(message);
            else TelretiaDialog.Message(OwnerWindow, message + "\nНе удалось: " + result.Failures.Count + "\n\n" + string.Join("\n", result.Failures.Take(10)), DialogTitle);
        }

        private void Show(CandidateRow row)
        {
            if (row == null || _uidoc == null) return;
            Element element = Live(row.Candidate.MepId);
            // A row whose MEP element is gone is set aside on the spot instead of being shown.
            if (element == null) { DropRows(new List<CandidateRow> { row }); Toast("Трасса удалена в модели"); return; }
            // Selects the element and brings it into view; any Revit exception becomes a toast.
            try { var ids = new List<ElementId> { element.Id }; _uidoc.Selection.SetElementIds(ids); _uidoc.ShowElements(ids); }
            catch { Toast("Не удалось показать трассу"); }
        }

        private void SetAll(bool value)
        {
            // Each row's setter runs, and the totals are raised once more afterwards.
            foreach (CandidateRow row in Rows) row.IsChecked = value;
            OnChanged("CheckedCount");
            OnChanged("PlaceButtonText");
        }

        // --- живая пересборка по событиям модели ---

        public WatchMode WatchMode { get { return WatchMode.Immediately; } }

        public bool WatchOwnEdits { get { return false; } }

        /// <summary>The window is closed: its toast timer stops.</summary>
        public void Cleanup()
        {
            _toastTimer.Stop();
        }

        public bool Matters(ModelChange change)
        {
            // Before the first search only type changes and returning set-aside rows count; after
            // it, row, search-category and task changes count as well.
            if (change == null || _doc == null) return false;
            if (SymbolsTouched(change)) return true;
            if (_droppedRows.Rows.Any(row => Returned(change, row.Candidate))) return true;
            // До первого поиска пересобирать нечего.
            if (!_searched) return false;
            var gone = new List<CandidateRow>();
            var touched = new List<CandidateRow>();
            SortRows(change, gone, touched);
            return gone.Count > 0 || touched.Count > 0 || SearchTouched(change) || TasksTouched(change);
        }

        public void ModelChanged(ModelChange change)
        {
            // Steps run in order: types, changed rows, restored rows, then task marks, which
            // depend on the rows being settled.
            if (change == null || _doc == null) return;
            var notes = new List<string>();
            bool dirty = false;
            if (SymbolsTouched(change))
            {
                SyncSymbols(notes, true);
                dirty = true;
            }
            int gone = 0;
            // gone receives how many rows were set aside in this change.
            if (_searched && RowsChanged(change, notes, out gone)) dirty = true;
            int back = RestoreRows(change);
            if (back > 0)
            {
                notes.Add(OpeningNotes.Restored(back));
                dirty = true;
            }
            // Task marks are redone when rows left or returned, or when generic models or known
            // task cubes changed.
            if (_searched && (gone > 0 || back > 0 || TasksTouched(change)))
            {
                RemarkTasks();
                dirty = true;
            }
            // When nothing relevant happened, the status and counts are left untouched.
            if (!dirty) return;
            if (Symbols.Count == 0) notes.Add(NoFamilyText());
            // The notes of this change replace the status only when there are any.
            if (notes.Count > 0) StatusText = string.Join(" ", notes);
            OnChanged("CheckedCount");
            OnChanged("PlaceButtonText");
            // Asks WPF to re-evaluate command CanExecute, since checks and candidates may have
            // changed outside a command.
            CommandManager.InvalidateRequerySuggested();
        }

        private bool SymbolsTouched(ModelChange change)
        {
            // Any generic-model change may add or remove cube types, so it triggers a resync, as
            // does deleting a listed type.
            return change.Whole
                || change.Touches(BuiltInCategory.OST_GenericModel)
                || change.DeletedAny(Symbols.Select(option => option.Id));
        }

        private bool TasksTouched(ModelChange change)
        {
            // Task cubes are generic models, so the same category test applies, plus deletion of
            // any known task cube.
            return change.Whole || change.Touches(BuiltInCategory.OST_GenericModel) || change.DeletedAny(_taskIds);
        }

        /// <summary>Трасса, конструкция или связь могли разойтись с кубиком.</summary>
        private static bool SearchTouched(ModelChange change)
        {
            // Any link change, or any change in the MEP, host or link categories the finder
            // searches.
            return change.Links || change.Touches(IntersectionFinder.MepCategories.Concat(IntersectionFinder.HostCategories).Concat(new[] { BuiltInCategory.OST_RvtLinks }).ToArray());
        }

        private void SortRows(ModelChange change, List<CandidateRow> gone, List<CandidateRow> touched)
        {
            foreach (CandidateRow row in Rows)
            {
                OpeningCandidate candidate = row.Candidate;
                // A false HostInLink means the host lives in the current file, so its own id is
                // checked; for a linked host, deleting the link instance counts instead.
                bool host = !candidate.HostInLink;
                if (change.IsDeleted(candidate.MepId) || (host && change.IsDeleted(candidate.HostId)) || (!host && candidate.LinkId != null && change.IsDeleted(candidate.LinkId)))
                {
                    gone.Add(row);
                    // Rows counted as gone are not also counted as touched.
                    continue;
                }
                // For a linked host, any link change, or a change to this row's link instance or
                // link type, marks the row touched.
                if (change.IsModified(candidate.MepId) || (host && change.IsModified(candidate.HostId)) || (!host && (change.Links || LinkTouched(change, candidate))))
                {
                    touched.Add(row);
                }
            }
        }

        private bool RowsChanged(ModelChange change, List<string> notes, out int removed)
        {
            var gone = new List<CandidateRow>();
            var touched = new List<CandidateRow>();
            SortRows(change, gone, touched);
            // Gone rows are set aside, counted in a note and handed to the notice keeper by
            // serial.
            List<CandidateRow> lost = DropRows(gone);
            removed = lost.Count;
            string message = OpeningNotes.Removed(removed);
            if (message != null) notes.Add(message);
            _untold.Gone(string.Empty, lost.Select(row => row.Serial));
            // Marked rows are counted as drifted when the Place question is asked.
            foreach (CandidateRow row in touched) row.MarkChanged();
            bool links = SearchTouched(change);
            // A link or search-category change sets the may-differ note even if no listed row was
            // touched.
            if (touched.Count > 0 || links) MayDiffer(true);
            return removed > 0 || touched.Count > 0 || links;
        }

        private static bool LinkTouched(ModelChange change, OpeningCandidate candidate)
        {
            // True when either the link instance or its type was modified.
            return (candidate.LinkId != null && change.IsModified(candidate.LinkId))
                || (candidate.LinkTypeId != null && change.IsModified(candidate.LinkTypeId));
        }

        private void RemarkTasks()
        {
            foreach (OpeningCandidate candidate in _candidates)
            {
                // Flags are cleared first so each pass starts from unmarked candidates; rows then
                // refresh to show the marks set by MarkTasks.
                candidate.HasTask = false;
                candidate.Stale = false;
            }
            MarkTasks();
            foreach (CandidateRow row in Rows) row.Refresh();
        }

        private void MarkTasks()
        {
            // One read of the existing cubes feeds the marks, the orphan count and the id list, so
            // all three agree.
            Dictionary<string, FamilyInstance> tasks = OpeningPlacer.ExistingTasks(_doc);
            OpeningPlacer.MarkExisting(tasks, _candidates);
            OrphanCount = OpeningPlacer.Orphans(tasks, _candidates).Count;
            var ids = new List<ElementId>();
            foreach (FamilyInstance task in tasks.Values)
                try { ids.Add(task.Id); } catch { }
            _taskIds = ids;
        }

        private string UserName()
        {
            try { return _doc.Application.Username ?? string.Empty; }
            catch { return string.Empty; }
        }

        // --- пресеты пользователя ---

        private string Capture()
        {
            // One key=value line per setting, using default formatting:
            // "clearance=50\nmin=50\nround=True\nlinks=True\nhost=True\nsection=".
            return string.Join("\n", new[]
            {
                "clearance=" + ClearanceMm, "min=" + MinSizeMm, "round=" + RoundForRound,
                "links=" + SearchInLinks, "host=" + SearchInHost,
                "section=" + (Section ?? string.Empty),
            });
        }

        private void Apply(string body)
        {
            foreach (string raw in (body ?? string.Empty).Split('\n'))
            {
                int eq = raw.IndexOf('=');
                // Lines without '=', or with '=' first, are skipped; unknown keys fall through the
                // switch.
                if (eq <= 0) continue;
                string key = raw.Substring(0, eq);
                // Everything after the first '=' is the value, so a section text may itself
                // contain '='.
                string value = raw.Substring(eq + 1);
                double number;
                bool enabled;
                switch (key)
                {
                    // Numbers go straight to ClearanceMm and MinSizeMm, so the 0–1000 and 0–2000
                    // clamps of the text setters are not applied here.
                    case "clearance": if (double.TryParse(value, out number)) ClearanceMm = number; break;
                    case "min": if (double.TryParse(value, out number)) MinSizeMm = number; break;
                    case "round": if (bool.TryParse(value, out enabled)) RoundForRound = enabled; break;
                    case "links": if (bool.TryParse(value, out enabled)) SearchInLinks = enabled; break;
                    case "host": if (bool.TryParse(value, out enabled)) SearchInHost = enabled; break;
                    case "section": Section = value; break;
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string name)
        {
            // The handler is copied to a local before the null check and call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Returns false without an event when the value is equal; CallerMemberName makes each
        /// setter raise its own property name.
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
