/*
 * Backs a batch-rename window that lists the elements of one chosen kind and previews their new
 * names under one set of rules before renaming them. Every rule setter ends in Recalc, which
 * rebuilds the preview, numbers only the checked rows and marks conflicts. Bulk changes raise
 * _suspendPreview first and then run a single Recalc. Model edits come in through ModelChanged and
 * are merged into the list by element id, keeping rows sorted by name and reporting checked rows
 * that vanished or came back. ApplyRename asks for confirmation, renames through RenameService and
 * then re-reads the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.BatchRename.Matching;
using AlraDex.BatchRename.Models;
using AlraDex.BatchRename.Services;
using AlraDex.BatchRename.Views;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.Core.Presets;
using AlraDex.Core.Telemetry;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;

namespace AlraDex.BatchRename.ViewModels
{
    /// <summary>Быстрое пакетное переименование (плагин AlraDex.BatchRename).</summary>
    public class BatchRenameViewModel : INotifyPropertyChanged, IWatchesModel
    {
        private const string DialogTitle = "AlraDex: Пакетное переименование";

        private readonly Document _doc;
        private readonly RenameSettings _settings;

        /// <summary>
        /// While true, Recalc returns at once, so a batch of property assignments does not rebuild
        /// the preview once per property; whoever sets it clears it and then calls Recalc (or
        /// ReloadList) once.
        /// </summary>
        private bool _suspendPreview;

        /// <summary>
        /// Holds the names of checked rows whose elements were deleted, keyed by element id number,
        /// so a later return can be announced by name and an unannounced deletion can join the
        /// rename confirmation.
        /// </summary>
        private readonly GoneNotice<long> _gone = new GoneNotice<long>();
        /// <summary>
        /// Reserve handed to RowSync.Merge on every merge; ReloadList empties it together with
        /// _gone when the list is rebuilt from scratch.
        /// </summary>
        private readonly RowReserve<long, RenameItemViewModel> _removed = new RowReserve<long, RenameItemViewModel>();

        public BatchRenameViewModel(UIDocument uidoc)
        {
            // A null UIDocument leaves _doc null; ReloadList and SyncAll then build no rows and
            // the window opens empty.
            _doc = uidoc != null ? uidoc.Document : null;
            _settings = RenameSettings.Load();

            Items = new System.Collections.ObjectModel.ObservableCollection<RenameItemViewModel>();
            // The filter is set on the default view of Items, so SearchText narrows what is shown
            // while Items, Summary and the counts still cover every row.
            ItemsView = CollectionViewSource.GetDefaultView(Items);
            ItemsView.Filter = FilterItem;

            Targets = RenameTarget.All.ToList();
            // Assigned to the field, not the property, so the setter's notifications and its
            // posted reload do not fire during construction; ReloadList at the end loads the list
            // once.
            _selectedTarget = RenameTarget.ByKind(_settings.Target);

            CaseOptions = new List<Option<CaseStyle>>
            {
                new Option<CaseStyle>(CaseStyle.None, "как есть"),
                new Option<CaseStyle>(CaseStyle.Upper, "Всё прописными"),
                new Option<CaseStyle>(CaseStyle.Lower, "всё строчными"),
                new Option<CaseStyle>(CaseStyle.Sentence, "Как в предложении"),
                new Option<CaseStyle>(CaseStyle.Title, "Каждое Слово")
            };
            PlacementOptions = new List<Option<NumberPlacement>>
            {
                new Option<NumberPlacement>(NumberPlacement.Prefix, "в начале"),
                new Option<NumberPlacement>(NumberPlacement.Suffix, "в конце")
            };

            // Runs under _suspendPreview with Items still empty; the first real preview comes from
            // the Recalc inside ReloadList below.
            LoadFromSettings();

            SelectAllCommand = new UiCommand(_ => SetVisibleChecked(true));
            SelectNoneCommand = new UiCommand(_ => SetVisibleChecked(false));
            ClearFilterCommand = new UiCommand(_ => SearchText = string.Empty);
            ResetRulesCommand = new UiCommand(_ => ResetRules());
            // CanApply is re-read when Recalc calls CommandManager.InvalidateRequerySuggested,
            // which keeps the Apply button in step with the preview.
            ApplyCommand = new RelayCommand(_ => ApplyRename(), _ => CanApply);

            // The preset bar gets the key "batch-rename" and two delegates: CaptureRules to save
            // the current rules as text and ApplyRules to load them back.
            Presets = new PresetBarViewModel("batch-rename", CaptureRules, ApplyRules);
            ReloadList();
        }

        /// <summary>Правила целиком - черновик ввода, не свойство объекта.</summary>
        public PresetBarViewModel Presets { get; }

        /// <summary>
        /// Copies only the rules into a RenameSettings and serializes it to XML; Target is left
        /// out, so loading a preset never switches the element kind. Match comes from BuildRules,
        /// which reads it from _settings, because the window exposes only the regex flag.
        /// </summary>
        private string CaptureRules()
        {
            RenameSettings s = new RenameSettings
            {
                TrimStart = TrimStart, TrimEnd = TrimEnd,
                FindText = FindText, ReplaceText = ReplaceText,
                MatchCase = MatchCase, Match = BuildRules().Match, UseRegex = UseRegex, Case = Case,
                Prefix = Prefix, Suffix = Suffix, Numbering = Numbering,
                NumberStart = NumberStart, NumberStep = NumberStep,
                NumberDigits = NumberDigits, NumberAt = NumberAt,
                NumberSeparator = NumberSeparator
            };
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(typeof(RenameSettings)).Serialize(writer, s);
                return writer.ToString();
            }
        }

        // Меняет только правила. Набор отмеченных элементов и строка поиска
        // не задеты.
        private void ApplyRules(string body)
        {
            // Deserialize throws on text that is not valid RenameSettings XML; that happens before
            // any property is touched, so the current rules stay as they were.
            RenameSettings s;
            using (StringReader reader = new StringReader(body))
            {
                s = (RenameSettings)new XmlSerializer(typeof(RenameSettings))
                    .Deserialize(reader);
            }
            if (s == null)
            {
                return;
            }

            // Suspended so the thirteen or so assignments below trigger one Recalc at the end
            // instead of one each.
            _suspendPreview = true;
            TrimStart = s.TrimStart; TrimEnd = s.TrimEnd;
            FindText = s.FindText ?? string.Empty;
            ReplaceText = s.ReplaceText ?? string.Empty;
            // The preset's effective match mode goes into _settings first, and UseRegex is then
            // read back from _settings rather than from the preset, so the check box shows the
            // state _settings holds after SetMatch.
            _settings.SetMatch(s.EffectiveMatch);
            MatchCase = s.MatchCase; UseRegex = _settings.UseRegex; Case = s.Case;
            Prefix = s.Prefix ?? string.Empty;
            Suffix = s.Suffix ?? string.Empty;
            Numbering = s.Numbering;
            NumberStart = s.NumberStart; NumberStep = s.NumberStep;
            NumberDigits = s.NumberDigits; NumberAt = s.NumberAt;
            // Null strings from older or partial XML become empty text, and a missing separator
            // falls back to the same "_" default used by the field and by ResetRules.
            NumberSeparator = s.NumberSeparator ?? "_";
            _suspendPreview = false;

            Recalc();
        }

        public ObservableCollection<RenameItemViewModel> Items { get; }
        public ICollectionView ItemsView { get; }
        public List<RenameTarget> Targets { get; }
        public List<Option<CaseStyle>> CaseOptions { get; }
        public List<Option<NumberPlacement>> PlacementOptions { get; }

        /// <summary>Родительское окно: владелец модальных окон.</summary>
        public Window OwnerWindow { get; set; }

        // ----------------------- выбор объекта -----------------------

        private RenameTarget _selectedTarget;

        public RenameTarget SelectedTarget
        {
            get { return _selectedTarget; }
            set
            {
                // Set returns false when the same value is assigned, so re-selecting the current
                // target neither raises notifications nor reloads the list.
                if (!Set(ref _selectedTarget, value))
                {
                    return;
                }
                OnChanged(nameof(ValueColumnTitle));
                OnChanged(nameof(TargetKind));
                OnChanged(nameof(SchemeOnSheet));
                OnChanged(nameof(SchemeOnBrowser));
                OnChanged(nameof(SchemeOnPlan));
                // The reload is posted to RevitQueue with the owner window instead of being run
                // inline; ReloadList reads the document through the new target's Collect.
                RevitQueue.Post(OwnerWindow, app => ReloadList(), "список объектов для переименования");
            }
        }

        /// <summary>Схема переименования выбирается по виду объекта.</summary>
        public TargetKind TargetKind
        {
            // Without a target the kind reads as SheetName, the same fallback SaveSettings writes.
            get { return _selectedTarget == null ? TargetKind.SheetName : _selectedTarget.Kind; }
            set
            {
                RenameTarget next = RenameTarget.ByKind(value);
                // Maps a kind back to its RenameTarget and goes through SelectedTarget only when
                // the instance differs, so the reload is posted once per real change.
                if (!ReferenceEquals(next, _selectedTarget))
                {
                    SelectedTarget = next;
                }
            }
        }

        /// <summary>
        /// These three flags come from RenameScheme.BackdropOf for the current kind and are
        /// re-announced by the SelectedTarget setter, because they have no setters of their own.
        /// </summary>
        public bool SchemeOnSheet { get { return RenameScheme.BackdropOf(TargetKind) == RenameBackdrop.Sheet; } }
        public bool SchemeOnBrowser { get { return RenameScheme.BackdropOf(TargetKind) == RenameBackdrop.Browser; } }
        public bool SchemeOnPlan { get { return RenameScheme.BackdropOf(TargetKind) == RenameBackdrop.Plan; } }

        public string ValueColumnTitle
        {
            get { return _selectedTarget == null ? "Имя" : _selectedTarget.ValueTitle; }
        }

        // ----------------------- фильтр и галки -----------------------

        private string _searchText = string.Empty;
        public string SearchText
        {
            get { return _searchText; }
            // A changed search only refreshes the view; it does not call Recalc, so numbering and
            // conflicts still cover hidden checked rows.
            set { if (Set(ref _searchText, value)) RefreshView(); }
        }

        /// <summary>
        /// Keeps a row when the search text, trimmed, occurs anywhere in its SearchBlob regardless
        /// of case; empty or whitespace-only text shows every row. For example, " a1 " matches a
        /// blob containing "A101".
        /// </summary>
        private bool FilterItem(object o)
        {
            RenameItemViewModel item = o as RenameItemViewModel;
            if (item == null)
            {
                return false;
            }
            if (String.IsNullOrWhiteSpace(_searchText))
            {
                return true;
            }
            return item.SearchBlob.IndexOf(_searchText.Trim(),
                                           StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ----------------------- правила -----------------------

        private int _trimStart;
        /// <summary>
        /// Each rule property below follows one pattern: Set stores the value and notifies, and
        /// only a real change triggers Recalc, which does nothing while _suspendPreview is raised.
        /// </summary>
        public int TrimStart
        {
            get { return _trimStart; }
            set { if (Set(ref _trimStart, value)) Recalc(); }
        }

        private int _trimEnd;
        public int TrimEnd
        {
            get { return _trimEnd; }
            set { if (Set(ref _trimEnd, value)) Recalc(); }
        }

        private string _findText = string.Empty;
        public string FindText
        {
            get { return _findText; }
            set { if (Set(ref _findText, value)) Recalc(); }
        }

        private string _replaceText = string.Empty;
        public string ReplaceText
        {
            get { return _replaceText; }
            set { if (Set(ref _replaceText, value)) Recalc(); }
        }

        private bool _matchCase;
        public bool MatchCase
        {
            get { return _matchCase; }
            set { if (Set(ref _matchCase, value)) Recalc(); }
        }

        private bool _useRegex;
        public bool UseRegex
        {
            get { return _useRegex; }
            set { if (Set(ref _useRegex, value)) Recalc(); }
        }

        private CaseStyle _case;
        public CaseStyle Case
        {
            get { return _case; }
            set { if (Set(ref _case, value)) Recalc(); }
        }

        private string _prefix = string.Empty;
        public string Prefix
        {
            get { return _prefix; }
            set { if (Set(ref _prefix, value)) Recalc(); }
        }

        private string _suffix = string.Empty;
        public string Suffix
        {
            get { return _suffix; }
            set { if (Set(ref _suffix, value)) Recalc(); }
        }

        private bool _numbering;
        public bool Numbering
        {
            get { return _numbering; }
            set
            {
                // IsNumberingOff depends on this field, so its change is announced here together
                // with Numbering.
                if (Set(ref _numbering, value))
                {
                    OnChanged(nameof(IsNumberingOff));
                    Recalc();
                }
            }
        }

        public bool IsNumberingOff { get { return !_numbering; } }

        /// <summary>
        /// These defaults (start 1, step 1, two digits, "_" separator) match the values ResetRules
        /// restores.
        /// </summary>
        private int _numberStart = 1;
        public int NumberStart
        {
            get { return _numberStart; }
            set { if (Set(ref _numberStart, value)) Recalc(); }
        }

        private int _numberStep = 1;
        public int NumberStep
        {
            get { return _numberStep; }
            set { if (Set(ref _numberStep, value)) Recalc(); }
        }

        private int _numberDigits = 2;
        public int NumberDigits
        {
            get { return _numberDigits; }
            set { if (Set(ref _numberDigits, value)) Recalc(); }
        }

        private NumberPlacement _numberAt;
        public NumberPlacement NumberAt
        {
            get { return _numberAt; }
            set { if (Set(ref _numberAt, value)) Recalc(); }
        }

        private string _numberSeparator = "_";
        public string NumberSeparator
        {
            get { return _numberSeparator; }
            set { if (Set(ref _numberSeparator, value)) Recalc(); }
        }

        // ----------------------- итоги -----------------------

        private int _checkedCount;
        /// <summary>
        /// Counts are only written by Recalc; each one re-announces the texts and flags that are
        /// computed from it.
        /// </summary>
        public int CheckedCount
        {
            get { return _checkedCount; }
            private set
            {
                if (Set(ref _checkedCount, value))
                {
                    OnChanged(nameof(ApplyButtonText));
                    OnChanged(nameof(CanApply));
                }
            }
        }

        private int _changedCount;
        public int ChangedCount
        {
            get { return _changedCount; }
            private set
            {
                if (Set(ref _changedCount, value))
                {
                    OnChanged(nameof(ApplyButtonText));
                    OnChanged(nameof(CanApply));
                    OnChanged(nameof(Summary));
                    OnChanged(nameof(NothingChanges));
                }
            }
        }

        /// <summary>
        /// True when no checked row would get a different name, including the case where a rule
        /// error keeps every new name equal to the old one.
        /// </summary>
        public bool NothingChanges { get { return _changedCount == 0; } }

        private int _problemCount;
        public int ProblemCount
        {
            get { return _problemCount; }
            private set
            {
                if (Set(ref _problemCount, value))
                {
                    OnChanged(nameof(HasProblems));
                    OnChanged(nameof(ProblemSummary));
                    OnChanged(nameof(CanApply));
                    OnChanged(nameof(Summary));
                }
            }
        }

        public bool HasProblems { get { return _problemCount > 0; } }

        public string ProblemSummary
        {
            // Null when there are no conflicts, so a bound text element can hide itself; otherwise
            // the count is shown with the note that those rows will be skipped.
            get { return _problemCount == 0 ? null : "Конфликтов: " + _problemCount + ". Эти строки будут пропущены."; }
        }

        private string _ruleError;
        public string RuleError
        {
            get { return _ruleError; }
            private set
            {
                if (Set(ref _ruleError, value))
                {
                    OnChanged(nameof(HasRuleError));
                    OnChanged(nameof(CanApply));
                }
            }
        }

        public bool HasRuleError { get { return !String.IsNullOrEmpty(_ruleError); } }

        public string Summary
        {
            // Items.Count counts every loaded row, not just the rows the search filter shows.
            get { return "Всего: " + Items.Count + "   отмечено: " + CheckedCount + "   меняется: " + ChangedCount; }
        }

        public string ApplyButtonText
        {
            get { return "Переименовать: " + ReadyCount; }
        }

        private int ReadyCount
        {
            // A row is ready only when it is checked, its new name differs from the current one
            // and it has no conflict; ApplyRename uses the same three conditions to pick its rows.
            get { return Items.Count(i => i.IsChecked && i.IsChanged && !i.HasProblem); }
        }

        public bool CanApply
        {
            // A rule error blocks applying even if rows were counted as ready before it appeared.
            get { return !HasRuleError && ReadyCount > 0; }
        }

        public bool IsEmptyModel { get { return Items.Count == 0; } }

        // ----------------------- тост -----------------------

        private string _toastMessage;
        public string ToastMessage
        {
            get { return _toastMessage; }
            private set { Set(ref _toastMessage, value); }
        }

        private bool _toastVisible;
        public bool ToastVisible
        {
            get { return _toastVisible; }
            private set { Set(ref _toastVisible, value); }
        }

        private DispatcherTimer _toastTimer;

        /// <summary>
        /// Shows a message for the given number of seconds. The timer is created once and its Tick
        /// handler hides the toast and stops the timer, so each Start fires one Tick.
        /// </summary>
        private void ShowToast(string message, double seconds = 2.0)
        {
            ToastMessage = message;
            ToastVisible = true;
            if (_toastTimer == null)
            {
                _toastTimer = new DispatcherTimer();
                _toastTimer.Tick += (s, e) => { ToastVisible = false; _toastTimer.Stop(); };
            }
            // Stopping before the new Interval and Start restarts the countdown, so a second toast
            // shown 1.5 s into a 2 s one gets its full time instead of disappearing 0.5 s later.
            _toastTimer.Stop();
            _toastTimer.Interval = TimeSpan.FromSeconds(seconds);
            _toastTimer.Start();
        }

        // ----------------------- команды -----------------------

        public ICommand SelectAllCommand { get; }
        public ICommand SelectNoneCommand { get; }
        public ICommand ClearFilterCommand { get; }
        public ICommand ResetRulesCommand { get; }
        public ICommand ApplyCommand { get; }

        // ----------------------- настройки -----------------------

        private void LoadFromSettings()
        {
            // Called only from the constructor; there is no Recalc here because the list is still
            // empty, and ReloadList runs the first preview afterwards.
            _suspendPreview = true;
            TrimStart = _settings.TrimStart;
            TrimEnd = _settings.TrimEnd;
            FindText = _settings.FindText ?? string.Empty;
            ReplaceText = _settings.ReplaceText ?? string.Empty;
            MatchCase = _settings.MatchCase;
            // Hands the stored effective match mode back to _settings through SetMatch before
            // UseRegex is read from it, so the flag matches the mode _settings ends up holding.
            _settings.SetMatch(_settings.EffectiveMatch);
            UseRegex = _settings.UseRegex;
            Case = _settings.Case;
            Prefix = _settings.Prefix ?? string.Empty;
            Suffix = _settings.Suffix ?? string.Empty;
            Numbering = _settings.Numbering;
            NumberStart = _settings.NumberStart;
            NumberStep = _settings.NumberStep;
            NumberDigits = _settings.NumberDigits;
            NumberAt = _settings.NumberAt;
            NumberSeparator = _settings.NumberSeparator ?? "_";
            _suspendPreview = false;
        }

        /// <summary>
        /// Writes the target kind and every rule back to _settings and saves it; Match comes from
        /// BuildRules, which takes it from _settings.
        /// </summary>
        private void SaveSettings()
        {
            _settings.Target = SelectedTarget != null ? SelectedTarget.Kind : TargetKind.SheetName;
            _settings.TrimStart = TrimStart;
            _settings.TrimEnd = TrimEnd;
            _settings.FindText = FindText;
            _settings.ReplaceText = ReplaceText;
            _settings.MatchCase = MatchCase;
            _settings.SetMatch(BuildRules().Match);
            _settings.Case = Case;
            _settings.Prefix = Prefix;
            _settings.Suffix = Suffix;
            _settings.Numbering = Numbering;
            _settings.NumberStart = NumberStart;
            _settings.NumberStep = NumberStep;
            _settings.NumberDigits = NumberDigits;
            _settings.NumberAt = NumberAt;
            _settings.NumberSeparator = NumberSeparator;
            // The save happens only through this method, which is reached only by OnClosing.
            _settings.Save();
        }

        /// <summary>
        /// Closing the window is when the current target and rules are saved for the next session.
        /// </summary>
        public void OnClosing()
        {
            SaveSettings();
        }

        private void ResetRules()
        {
            // Restores the same defaults the fields start with; match mode goes back to Contains
            // and the regex flag is cleared, then one Recalc rebuilds the preview.
            _suspendPreview = true;
            TrimStart = 0;
            TrimEnd = 0;
            FindText = string.Empty;
            ReplaceText = string.Empty;
            MatchCase = false;
            _settings.SetMatch(MatchMode.Contains);
            UseRegex = false;
            Case = CaseStyle.None;
            Prefix = string.Empty;
            Suffix = string.Empty;
            Numbering = false;
            NumberStart = 1;
            NumberStep = 1;
            NumberDigits = 2;
            NumberAt = NumberPlacement.Prefix;
            NumberSeparator = "_";
            _suspendPreview = false;

            Recalc();
            ShowToast("Правила сброшены");
        }

        // ----------------------- живой список и синхронизация -----------------------

        public WatchMode WatchMode { get { return WatchMode.Immediately; } }
        /// <summary>
        /// Own renames are not requested from the watcher; after renaming, ApplyRename re-reads the
        /// list itself through SyncAll.
        /// </summary>
        public bool WatchOwnEdits { get { return false; } }

        /// <summary>
        /// Brings the list in line with a model change. The rows that are deleted and checked are
        /// captured before merging, because the merge takes them out of Items. A whole-document
        /// change, or a family change while the target shows families, resyncs everything;
        /// otherwise only added and modified ids are matched against the target.
        /// </summary>
        public void ModelChanged(ModelChange change)
        {
            if (_doc == null || SelectedTarget == null || change == null)
            {
                return;
            }
            // gone holds the id numbers that DeletedOf reports for the ids currently listed.
            HashSet<long> gone = new HashSet<long>();
            foreach (ElementId id in change.DeletedOf(Items.Select(i => i.Id)))
            {
                gone.Add(id.Number());
            }
            // Отмеченные строки, чьи объекты удалены, - для извещения.
            List<RenameItemViewModel> deletedChecked = Items
                .Where(i => i.IsChecked && gone.Contains(i.Id.Number())).ToList();

            MergeResult<RenameItemViewModel> merged;
            // Families are checked separately because a family edit can change what a
            // family-showing row displays without the row's own element being in the change.
            if (change.Whole ||
                (SelectedTarget.ShowsFamily && change.Touches(typeof(Family))))
            {
                merged = SyncAll();
            }
            else
            {
                // Added and modified ids go through the target's Matching, so elements of other
                // kinds never enter the list.
                List<ElementId> ids = change.Added.Concat(change.Modified).ToList();
                List<Element> fresh = SelectedTarget.Matching(_doc, ids);
                // Затронутые и удалённые id: сверка нужна, если подходящие
                // объекты есть или такие строки уже в списке.
                HashSet<long> scope = new HashSet<long>(ids.Select(i => i.Number()));
                scope.UnionWith(gone);
                // When no matching element came in and no listed row has one of the touched or
                // deleted ids, there is nothing to merge and no notice to show.
                if (fresh.Count == 0 &&
                    !Items.Any(i => scope.Contains(i.Id.Number())))
                {
                    return;
                }
                merged = Merge(Entries(fresh), scope);
            }

            // Deleted checked rows are recorded so that, if the same id returns later, Back can
            // announce it by its old name.
            foreach (RenameItemViewModel removed in deletedChecked)
            {
                _gone.Gone(removed.Id.Number(), removed.CurrentName);
            }
            // The rows restored or created by this merge go to _gone.Back; with a null merge
            // result nothing is announced as returned.
            List<string> returned = merged == null
                ? new List<string>()
                : _gone.Back(Returned(merged));
            // Deleted and returned notes are joined into one toast, shown for 5 s instead of the
            // usual 2 s; a null result means there is nothing to show.
            string toast = Glue.Toast(
                ReturnNotes.Deleted(deletedChecked.Select(r => r.CurrentName).ToList()),
                ReturnNotes.Returned(returned));
            if (toast != null)
            {
                ShowToast(toast, 5.0);
            }
        }

        /// <summary>
        /// Pairs each restored or created row's id number with its current name, which is the form
        /// _gone.Back expects.
        /// </summary>
        private static IEnumerable<KeyValuePair<long, string>> Returned(
            MergeResult<RenameItemViewModel> merged)
        {
            return merged.Restored.Concat(merged.Created)
                .Select(r => new KeyValuePair<long, string>(r.Id.Number(), r.CurrentName));
        }

        /// <summary>
        /// Rebuilds the list from scratch for the current target; unlike Merge it keeps nothing
        /// from the old rows.
        /// </summary>
        private void ReloadList()
        {
            // Old rows are unsubscribed before Clear so a row left over elsewhere cannot trigger
            // Recalc for this list.
            foreach (RenameItemViewModel old in Items)
            {
                old.PropertyChanged -= Item_PropertyChanged;
            }
            Items.Clear();
            // The reserve and the deleted-name record belong to the previous list and target, so
            // both are emptied together.
            _removed.Clear();
            _gone.Clear();   // другой объект - чужие прежние имена не нужны
            if (_doc != null && SelectedTarget != null)
            {
                // Rows are added in name order using the current culture, ignoring case; Merge
                // sorts by the same key so a live update and a full reload give the same order.
                foreach (KeyValuePair<ElementId, Tuple<string, string>> e in Sorted(Collect()))
                {
                    RenameItemViewModel item = new RenameItemViewModel(e.Key, e.Value.Item1, e.Value.Item2);
                    item.PropertyChanged += Item_PropertyChanged;
                    Items.Add(item);
                }
            }

            OnChanged(nameof(IsEmptyModel));
            RefreshView();
            Recalc();
            // Reports to ModelWatch after every full reload, including one that produced no rows.
            ModelWatch.Reloaded(OwnerWindow);
        }

        /// <summary>
        /// Re-reads every element of the target and merges with a null scope, unlike ModelChanged's
        /// partial path, which passes only touched and deleted ids. Returns null when there is no
        /// document or target.
        /// </summary>
        private MergeResult<RenameItemViewModel> SyncAll()
        {
            if (_doc == null || SelectedTarget == null)
            {
                return null;
            }
            return Merge(Collect(), null);
        }

        // Сверка строк с новыми данными: строки сохраняются по id,
        // строки с изменившимся именем запоминаются.
        private MergeResult<RenameItemViewModel> Merge(
            List<KeyValuePair<ElementId, Tuple<string, string>>> fresh, ICollection<long> scope)
        {
            // Collects the rows whose name or description changed in Update, so the filter is
            // refreshed only when a visible name may have moved.
            HashSet<RenameItemViewModel> renamed = new HashSet<RenameItemViewModel>();
            // Rows are matched by element id number; unmatched data becomes a new row, matched
            // rows are updated in place, and the reserve is passed for rows going out or coming
            // back.
            MergeResult<RenameItemViewModel> merged = RowSync.Merge(
                Items, fresh, scope,
                row => row.Id.Number(),
                pair => pair.Key.Number(),
                pair => new RenameItemViewModel(pair.Key, pair.Value.Item1, pair.Value.Item2),
                (row, pair) =>
                {
                    if (row.Update(pair.Value.Item1, pair.Value.Item2))
                    {
                        renamed.Add(row);
                    }
                },
                _removed);
            // Rows leaving the list drop their IsChecked handler, and new or restored rows get it,
            // so Recalc hears check changes only from rows that are listed.
            foreach (RenameItemViewModel gone in merged.Removed)
            {
                gone.PropertyChanged -= Item_PropertyChanged;
            }
            foreach (RenameItemViewModel item in merged.Created.Concat(merged.Restored))
            {
                item.PropertyChanged += Item_PropertyChanged;
            }
            // Новые добираются, но порядок списка не рвётся: как и при
            // ручном обновлении, строки лежат по имени.
            RowSync.Apply(
                Items,
                merged.Rows.OrderBy(r => r.CurrentName, StringComparer.CurrentCultureIgnoreCase).ToList());
            // Announced on every merge, since a merge can empty or fill the list.
            OnChanged(nameof(IsEmptyModel));
            // Новое имя объекта могло встать в середину отфильтрованного
            // списка: фильтр идёт по имени, показ надо перепроверить.
            if (!String.IsNullOrWhiteSpace(_searchText) &&
                merged.Updated.Any(renamed.Contains))
            {
                ItemsView.Refresh();
            }
            OnChanged(nameof(Summary));
            Recalc();
            return merged;
        }

        /// <summary>
        /// Orders raw entries by name (Item1) using the current culture, ignoring case, before rows
        /// are built.
        /// </summary>
        private static List<KeyValuePair<ElementId, Tuple<string, string>>> Sorted(
            List<KeyValuePair<ElementId, Tuple<string, string>>> list)
        {
            return list.OrderBy(p => p.Value.Item1, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Gathers name and description for every element the target collects. An exception from
        /// the target leaves the list as it stands, so the window still opens or refreshes instead
        /// of failing.
        /// </summary>
        private List<KeyValuePair<ElementId, Tuple<string, string>>> Collect()
        {
            List<KeyValuePair<ElementId, Tuple<string, string>>> list =
                new List<KeyValuePair<ElementId, Tuple<string, string>>>();
            try
            {
                Add(list, SelectedTarget.Collect(_doc));
            }
            catch
            {
                // пустой список, окно живёт
            }
            return list;
        }

        /// <summary>
        /// Turns an already fetched set of elements into the same name/description entries Collect
        /// builds, for the partial merge in ModelChanged.
        /// </summary>
        private List<KeyValuePair<ElementId, Tuple<string, string>>> Entries(IEnumerable<Element> elements)
        {
            List<KeyValuePair<ElementId, Tuple<string, string>>> list =
                new List<KeyValuePair<ElementId, Tuple<string, string>>>();
            Add(list, elements);
            return list;
        }

        /// <summary>
        /// Item1 of each tuple is the name from the target's GetName and Item2 the Describe text.
        /// Null elements and elements whose name cannot be read are skipped, so one bad element
        /// does not stop the rest.
        /// </summary>
        private void Add(List<KeyValuePair<ElementId, Tuple<string, string>>> list,
                         IEnumerable<Element> elements)
        {
            foreach (Element el in elements)
            {
                if (el == null)
                {
                    continue;
                }
                string name;
                try
                {
                    name = SelectedTarget.GetName(el);
                }
                catch
                {
                    continue;
                }
                list.Add(new KeyValuePair<ElementId, Tuple<string, string>>(el.Id,
                    Tuple.Create(name, Describe(el))));
            }
        }

        /// <summary>
        /// Gives the secondary text for a row: the family name for a type, the number for a sheet,
        /// the view type for any other view, and null for other elements or when reading the value
        /// throws.
        /// </summary>
        private static string Describe(Element el)
        {
            ElementType type = el as ElementType;
            if (type != null)
            {
                try { return type.FamilyName; } catch { return null; }
            }
            // The ViewSheet check has to come before the View check, because a sheet is also a
            // View and would otherwise show its view type instead of its number.
            ViewSheet sheet = el as ViewSheet;
            if (sheet != null)
            {
                try { return sheet.SheetNumber; } catch { return null; }
            }
            View view = el as View;
            if (view != null)
            {
                try { return view.ViewType.ToString(); } catch { return null; }
            }
            return null;
        }

        /// <summary>
        /// Only a change of IsChecked affects the preview, because numbering and conflict checks
        /// cover checked rows only.
        /// </summary>
        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsChecked")
            {
                Recalc();
            }
        }

        /// <summary>
        /// Re-runs the filter and updates the summary line; the counts themselves are not
        /// recomputed here.
        /// </summary>
        private void RefreshView()
        {
            ItemsView.Refresh();
            OnChanged(nameof(Summary));
        }

        /// <summary>
        /// Checks or unchecks only the rows the filter shows. The ToList copy is taken so the view
        /// is not enumerated while items change.
        /// </summary>
        private void SetVisibleChecked(bool value)
        {
            // Each IsChecked change would reach Recalc through Item_PropertyChanged; suspending
            // makes all of them cost one Recalc.
            _suspendPreview = true;
            foreach (RenameItemViewModel item in ItemsView.Cast<RenameItemViewModel>().ToList())
            {
                item.IsChecked = value;
            }
            _suspendPreview = false;
            Recalc();
        }

        // ----------------------- предпросмотр -----------------------

        private void Recalc()
        {
            // Bulk assignments raise this flag and call Recalc once themselves when they finish.
            if (_suspendPreview)
            {
                return;
            }
            RenameRules rules = BuildRules();
            RuleError = rules.Validate();

            // number counts checked rows only, in list order. With rows A, B, C, D where B is
            // unchecked, A, C and D are given 0, 1 and 2, and RenameRules.Apply turns that
            // position into the actual number.
            int number = 0;
            List<KeyValuePair<ElementId, string>> checkedTargets = new List<KeyValuePair<ElementId, string>>();
            foreach (RenameItemViewModel item in Items)
            {
                // An unchecked row keeps its name and loses any old conflict, so it never counts
                // as changed or problematic.
                if (!item.IsChecked)
                {
                    item.NewName = item.CurrentName;
                    item.Problem = NameProblem.None;
                    continue;
                }
                // While the rules are invalid every checked row keeps its current name, which
                // makes ChangedCount 0 and disables Apply.
                item.NewName = HasRuleError ? item.CurrentName : rules.Apply(item.CurrentName, number);
                number++;
                checkedTargets.Add(new KeyValuePair<ElementId, string>(item.Id, item.NewName));
            }

            // Conflicts are looked for only with valid rules and at least one checked row.
            if (!HasRuleError && checkedTargets.Count > 0)
            {
                // The current names of all rows, checked or not, are passed, so a new name that
                // would equal the existing name of an unchecked row can be reported.
                Dictionary<ElementId, string> current = Items.ToDictionary(i => i.Id, i => i.CurrentName);
                Dictionary<ElementId, NameProblem> problems =
                    RenameService.FindProblems(checkedTargets, current);
                foreach (RenameItemViewModel item in Items)
                {
                    if (!item.IsChecked)
                    {
                        continue;
                    }
                    NameProblem problem;
                    // A checked row whose name does not change never gets a conflict, even if
                    // FindProblems listed its id.
                    item.Problem = item.IsChanged && problems.TryGetValue(item.Id, out problem)
                                   ? problem : NameProblem.None;
                }
            }

            // The counts are computed after all names and conflicts are set, so CanApply and the
            // button text read a finished state.
            CheckedCount = Items.Count(i => i.IsChecked);
            ChangedCount = Items.Count(i => i.IsChecked && i.IsChanged);
            ProblemCount = Items.Count(i => i.IsChecked && i.HasProblem);
            OnChanged(nameof(Summary));
            OnChanged(nameof(ApplyButtonText));
            OnChanged(nameof(CanApply));
            // Makes WPF ask ApplyCommand's CanExecute again, since the row changes that affect it
            // do not raise anything the command watches.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Builds the rules from the window's current values; this is also where CaptureRules and
        /// SaveSettings get their Match value.
        /// </summary>
        private RenameRules BuildRules()
        {
            return new RenameRules
            {
                TrimStart = TrimStart,
                TrimEnd = TrimEnd,
                FindText = FindText,
                ReplaceText = ReplaceText,
                MatchCase = MatchCase,
                // The window sets only the regex flag; the other match modes come from the
                // settings or a preset, and clearing the flag goes back to them.
                Match = _settings.Match,
                UseRegex = UseRegex,
                Case = Case,
                Prefix = Prefix,
                Suffix = Suffix,
                Numbering = Numbering,
                NumberStart = NumberStart,
                NumberStep = NumberStep,
                NumberDigits = NumberDigits,
                NumberAt = NumberAt,
                NumberSeparator = NumberSeparator
            };
        }

        // ----------------------- применение -----------------------

        private void ApplyRename()
        {
            // The same three conditions as ReadyCount: checked, changed and free of conflicts.
            List<RenameItemViewModel> toRename = Items
                .Where(i => i.IsChecked && i.IsChanged && !i.HasProblem)
                .ToList();
            if (toRename.Count == 0)
            {
                return;
            }

            // Отмеченные строки, чьих объектов уже нет в модели, убираются
            // из списка до переименования.
            List<RenameItemViewModel> missing = Items
                .Where(i => i.IsChecked && !Exists(i.Id)).ToList();
            // Checked rows whose elements are gone are recorded by name and dropped with a Merge
            // that has no fresh data and is scoped to their ids, which also runs Recalc.
            if (missing.Count > 0)
            {
                foreach (RenameItemViewModel m in missing)
                {
                    _gone.Gone(m.Id.Number(), m.CurrentName);
                }
                Merge(new List<KeyValuePair<ElementId, Tuple<string, string>>>(),
                    new HashSet<long>(missing.Select(i => i.Id.Number())));
                // The ready set is rebuilt because the Merge above recomputed numbering and
                // conflicts without the missing rows.
                toRename = Items
                    .Where(i => i.IsChecked && i.IsChanged && !i.HasProblem).ToList();
            }

            // Извещение об удалённых отмеченных строках идёт в тот же вопрос
            // отдельной строкой.
            string deleted = ReturnNotes.Deleted(_gone.TakeUntold());
            // If nothing is left to rename, only the deletion notice is shown, for 5 s, and no
            // dialog appears.
            if (toRename.Count == 0)
            {
                if (deleted != null)
                {
                    ShowToast(deleted, 5.0);
                }
                return;
            }
            // The deletion note becomes the first line of the confirmation. For example, 7 ready
            // rows with 2 conflicts ask to rename 7 objects and say that 2 conflicting rows will
            // be skipped.
            string prefix = deleted == null ? string.Empty : deleted + ".\n";
            string confirm = prefix + "Переименовать объектов: " + toRename.Count + "?";
            if (HasProblems)
            {
                confirm += "\nСтрок с конфликтами будет пропущено: " + ProblemCount + ".";
            }
            confirm += "\n\nДействие можно отменить в Revit (Ctrl+Z).";
            // Declining the dialog leaves the model and the list untouched.
            if (!TelretiaDialog.Confirm(OwnerWindow, confirm, DialogTitle))
            {
                return;
            }

            List<KeyValuePair<ElementId, string>> targets = toRename
                .Select(i => new KeyValuePair<ElementId, string>(i.Id, i.NewName)).ToList();

            RenameResult result;
            // The telemetry scope records the number of targets; a failure, a partial result or a
            // full success is reported before the scope ends.
            using (Telemetry.ActionScope act = Telemetry.Act("BatchRename", "rename.apply", targets.Count))
            {
                try
                {
                    // An exception here means no rename result; the error is explained in a
                    // message box and the list is not re-read.
                    result = RenameService.Apply(_doc, SelectedTarget, targets);
                }
                catch (Exception ex)
                {
                    act.Fail(ex);
                    TelretiaDialog.Message(OwnerWindow,
                        "Переименование не выполнено:\n" + RevitErrors.Explain(ex),
                        DialogTitle);
                    return;
                }
                // Failures with some renames count as partial, and the count of renamed elements
                // is reported either way.
                if (result.Failures.Count > 0)
                {
                    act.Partial(result.Renamed);
                }
                else
                {
                    act.Ok(result.Renamed);
                }
            }

            // Перечитать список после переименования.
            SyncAll();
            // The list is re-read first so rows show the names now in the model; then ModelWatch
            // is told the window reloaded.
            ModelWatch.Reloaded(OwnerWindow);

            if (result.Failures.Count == 0)
            {
                ShowToast("Переименовано: " + result.Renamed, 2.0);
            }
            else
            {
                string text = "Переименовано: " + result.Renamed +
                              "\nНе удалось: " + result.Failures.Count + "\n\n" +
                              string.Join("\n", result.Failures.Take(10));
                // Shows at most ten failure lines: with 13 failures, ten are listed and a last
                // line adds 3 more.
                if (result.Failures.Count > 10)
                {
                    text += "\n… и ещё " + (result.Failures.Count - 10);
                }
                TelretiaDialog.Message(OwnerWindow, text, DialogTitle);
            }
        }

        // Объект мог пропасть, пока окно было открыто. Неверный id не должен
        // ронять проверку.
        private bool Exists(ElementId id)
        {
            // Returns false for a null document or id, for an element that is no longer found or
            // valid, and for any exception from the lookup.
            try
            {
                Element el = _doc != null && id != null ? _doc.GetElement(id) : null;
                return el != null && el.IsValidObject;
            }
            catch
            {
                return false;
            }
        }

        // ----------------------- INotifyPropertyChanged -----------------------

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the given name; with no subscribers it does nothing.
        /// </summary>
        private void OnChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Stores the value and announces the calling property's name, which CallerMemberName fills
        /// in. It returns false, without notifying, when the value is equal under the default
        /// comparer, and callers use that to skip Recalc.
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
