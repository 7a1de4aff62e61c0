/*
 * Shared view-model plumbing for the apartments window: reading rooms for the current scope, the
 * room filter rules and their preview text, notifications after settings are replaced, presets,
 * status and toast messages, and the reload pipeline. Reload syncs the edited source tables, reads
 * the scope, drops rooms with conflicting apartment IDs, builds entries and merges them into the
 * bound Apartments rows. Filter edits all pass through FilterChanged, which raises the dependent
 * properties and restarts _scopeNoteTimer. OnWindowLoaded installs this instance's _filterSource
 * on the static ApartmentScope, and OnWindowClosed removes it only if it is still ours, then stops
 * the timers and saves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using AlraDex.Apartments.Models;
using AlraDex.Apartments.Services;
using AlraDex.Core;
using PresetStore = AlraDex.Core.Presets.PresetStore;
using AlraDex.Core.Elements;
using AlraDex.Core.Presets;
using AlraDex.Core.Views;

namespace AlraDex.Apartments.ViewModels
{
   using ApartmentRooms = AlraDex.Apartments.Services.ApartmentRooms;

   public partial class ApartmentsViewModel : INotifyPropertyChanged,
   AlraDex.Core.Watch.IWatchesModel,
   AlraDex.Core.Watch.IWatchRelevance,
   AlraDex.Core.Watch.IFollowsRevit
   {
      
      /// <summary>
      /// A null note is stored as an empty string, so HasScopeNote can read Length directly.
      /// HasScopeNote is raised here because it is derived from this value.
      /// </summary>
      public string ScopeNote
      {
         get => _scopeNote;
         private set
         {
            _scopeNote = value ?? string.Empty;
            Notify();
            Notify("HasScopeNote");
         }
      }

      public bool HasScopeNote => _scopeNote.Length > 0;

      
      /// <summary>
      /// Captures the scope area from Scope and Settings, then collects rooms through RoomsIn, so
      /// the caller also gets the scope note shown on the status line.
      /// </summary>
      private List<Room> Rooms()
      {
         return RoomsIn(ApartmentScope.Capture(_uidoc, Scope, Settings));
      }

      private List<Room> RoomsIn(ScopeArea area)
      {
         // Stops the pending scope-note timer because fresh scope info is applied just below.
         _scopeNoteTimer.Stop();
         ScopeInfo info;
         var rooms = ApartmentScope.Collect(_uidoc, area, out info);
         ApplyScopeInfo(info);
         if (info.Note.Length > 0) Say(info.Note);
         return rooms;
      }

      
      /// <summary>
      /// With no area given, the rooms are read for the current Scope. The returned Reading carries
      /// the Info that is applied here and is then used by Reload to build apartments.
      /// </summary>
      private ApartmentRooms.Reading ReadRooms(ScopeArea area = null)
      {
         _scopeNoteTimer.Stop();
         var reading = area != null
            ? ApartmentRooms.Read(_uidoc, area, Settings)
            : ApartmentRooms.Read(_uidoc, Scope, Settings);
         ApplyScopeInfo(reading.Info);
         if (reading.Info.Note.Length > 0) Say(reading.Info.Note);
         return reading;
      }

      /// <summary>
      /// The cases are checked in order. NoLevel clears the preview. Filtered shows the match
      /// count, so Count 12 and Total 40 give "Подходит помещений: 12 из 40". Any other case falls
      /// back to FilterIdleText.
      /// </summary>
      private void ApplyScopeInfo(ScopeInfo info)
      {
         ScopeNote = info.Note;
         if (info.NoLevel)
         {
            FilterPreview = string.Empty;
            return;
         }
         if (info.Filtered)
         {
            FilterPreview = "Подходит помещений: " + info.Count + " из " + info.Total;
            return;
         }
         FilterPreview = FilterIdleText();
      }

      /// <summary>
      /// With no usable rules, it says nothing is filtered. With rules but the filter switched off,
      /// it says the filter is off. With rules and the filter on but no filtering reported, it
      /// returns an empty string.
      /// </summary>
      private string FilterIdleText()
      {
         if (FilterRuleCount == 0)
         {
            return "Условий нет: помещения не отсеиваются.";
         }
         if (!Settings.RoomFilterEnabled)
         {
            return "Фильтр выключен: помещения не отсеиваются.";
         }
         return string.Empty;
      }

      /// <summary>
      /// Stop then Start restarts the wait from zero, so a burst of filter edits leaves only one
      /// pending run.
      /// </summary>
      private void ScheduleScopeRefresh()
      {
         _scopeNoteTimer.Stop();
         _scopeNoteTimer.Start();
      }

      /// <summary>
      /// Recomputes the filter preview without writing to the status line. When the filter is
      /// inactive it skips collecting rooms, and in ActiveView scope it only checks whether the
      /// active view has a level. Any exception leaves the previous preview in place.
      /// </summary>
      private void RefreshScope()
      {
         if (_doc == null)
         { return; }
         try
         {
            if (!FilterActive)
            {
               bool noLevel = Scope == WorkScope.ActiveView &&
                              !ApartmentScope.HasLevel(_uidoc.ActiveView);
               ApplyScopeInfo(new ScopeInfo { NoLevel = noLevel });
               return;
            }
            ScopeInfo info;
            ApartmentScope.Collect(_uidoc, Scope, Settings, out info);
            ApplyScopeInfo(info);
         }
         catch (Exception)
         {
         }
      }

      public ICommand AddFilterRuleCommand { get; private set; }

      /// <summary>
      /// Writes straight into Settings. FilterChanged then refreshes the caption, the counts and
      /// the scheduled preview.
      /// </summary>
      public bool FilterEnabled
      {
         get => Settings.RoomFilterEnabled;
         set
         {
            Settings.RoomFilterEnabled = value;
            Notify();
            FilterChanged();
         }
      }

      /// <summary>
      /// FilterAny and FilterAll are two views of the single RoomFilterAny flag. Each setter raises
      /// both so paired radio buttons stay consistent.
      /// </summary>
      public bool FilterAny
      {
         get => Settings.RoomFilterAny;
         set
         {
            Settings.RoomFilterAny = value;
            Notify();
            Notify("FilterAll");
            FilterChanged();
         }
      }

      public bool FilterAll
      {
         get => !Settings.RoomFilterAny;
         set
         {
            // Acts only when the value differs from the current FilterAll. For example, if
            // FilterAll is true (Any is false) and false is assigned, the values match, so
            // FilterAny becomes true. Assigning true again is ignored.
            if (value == Settings.RoomFilterAny)
            {
               FilterAny = !value;
            }
         }
      }

      /// <summary>
      /// Counts only rules that RoomFilterService.Usable accepts, so it can be lower than
      /// FilterRules.Count, which HasFilterRules uses and which includes incomplete rows.
      /// </summary>
      public int FilterRuleCount
      {
         get { return RoomFilterService.Usable(Settings.RoomFilter).Count; }
      }

      public bool FilterActive
      {
         get { return RoomFilterService.IsActive(Settings); }
      }

      public bool HasFilterRules
      {
         get { return FilterRules.Count > 0; }
      }

      /// <summary>
      /// With three usable rules and the filter disabled, the caption is "Фильтр: 3, выключен".
      /// With no usable rules it is just "Фильтр".
      /// </summary>
      public string FilterCaption
      {
         get
         {
            int usable = FilterRuleCount;
            if (usable == 0)
            {
               return "Фильтр";
            }
            return "Фильтр: " + usable + (Settings.RoomFilterEnabled ? string.Empty : ", выключен");
         }
      }

      public string FilterPreview
      {
         get { return _filterPreview; }
         private set { _filterPreview = value ?? string.Empty; Notify(); }
      }

      /// <summary>
      /// Rebuilds the rows from Settings.RoomFilter. Each row wraps the rule instance held in
      /// settings, and RemoveFilterRule relies on row.Model to remove that same instance.
      /// </summary>
      private void BuildFilterRows()
      {
         FilterRules.Clear();
         foreach (RoomFilterRule rule in Settings.RoomFilter)
         {
            FilterRules.Add(NewFilterRow(rule));
         }
         Notify("FilterEnabled");
         Notify("FilterAny");
         Notify("FilterAll");
         FilterChanged();
      }

      /// <summary>
      /// The row gets FilterChanged and RemoveFilterRule as callbacks, so edits and deletions made
      /// in the row reach this view model.
      /// </summary>
      private FilterRuleRow NewFilterRow(RoomFilterRule rule)
      {
         return new FilterRuleRow(rule, RoomParameters, FilterOpOptions,
            FilterChanged, RemoveFilterRule);
      }

      /// <summary>
      /// Adds the rule to Settings.RoomFilter and the row to FilterRules together, keeping both
      /// lists parallel. Adding the first row switches on a disabled filter, so the new rule takes
      /// effect immediately.
      /// </summary>
      private void AddFilterRule()
      {
         RoomFilterRule rule = new RoomFilterRule();
         Settings.RoomFilter.Add(rule);
         FilterRules.Add(NewFilterRow(rule));
         if (FilterRules.Count == 1 && !Settings.RoomFilterEnabled)
         {
            Settings.RoomFilterEnabled = true;
            Notify("FilterEnabled");
         }
         FilterChanged();
      }

      /// <summary>
      /// A null row is ignored. Otherwise the model and the row are removed as a pair.
      /// </summary>
      private void RemoveFilterRule(FilterRuleRow row)
      {
         if (row == null)
         { return; }
         Settings.RoomFilter.Remove(row.Model);
         FilterRules.Remove(row);
         FilterChanged();
      }

      private void FilterChanged()
      {
         Notify("FilterCaption");
         Notify("FilterActive");
         Notify("FilterRuleCount");
         Notify("HasFilterRules");
         ScheduleScopeRefresh();
      }

      /// <summary>
      /// A null set falls back to SourceSet.Default(). Its name is stored in Settings, and the
      /// source and classify tables are loaded from it before the bound properties are raised.
      /// </summary>
      private void SelectSource(SourceSet set)
      {
         _activeSource = set ?? SourceSet.Default();
         Settings.ActiveSource = _activeSource.Name;
         LoadSourceTables();
         LoadClassifyTables();
         Notify("ActiveSource");
         Notify("TypeArea");
      }

      /// <summary>
      /// Pushes the edited source and classify tables back into the active source. It does nothing
      /// before a source has been chosen. Callers run it before reading or saving so their current
      /// edits are used.
      /// </summary>
      private void SyncSource()
      {
         if (_activeSource == null) { return; }
         SaveSourceTables();
         SaveClassifyTables();
      }

      /// <summary>
      /// Each SettingsReplaced method re-raises the bound properties for one settings section after
      /// Settings is swapped. This one also resolves parameters against the document and clears the
      /// mapping save history.
      /// </summary>
      private void SettingsReplacedParams()
      {
         ParamService.Resolve(_doc, Settings);
         Notify("CreateLevelParams");
         _mappingSaves.Clear();
         _mappingSavesApplied = 0;
      }

      private void SettingsReplacedSources()
      {
         Notify("MatrixSubstringFallback");
      }

      /// <summary>
      /// Nulls the cached sill, head and level-gap texts and their errors before notifying, so the
      /// bound fields no longer show values entered for the old settings.
      /// </summary>
      private void SettingsReplacedAssembly()
      {
         Notify("PreClean");
         _sillText = null;
         _headText = null;
         _levelGapText = null;
         _sillError = null;
         _headError = null;
         _levelGapError = null;
         Notify("DoorWindowSillText");
         Notify("DoorWindowHeadText");
         Notify("LevelGapText");
         NotifyThresholdError();
      }

      private void SettingsReplacedCalc()
      {
         Notify("SkipApartments");
         Notify("RoundHalfDown");
         Notify("LabelRoomKind");
         Notify("IndexByAreaDescending");
         Notify("TypingMode");
      }

      private void SettingsReplacedEditor()
      {
         Notify("EditorGrouping");
         Notify("EditorSort");
         Notify("EditorSortDescending");
         Notify("IsGrouped");
         Notify("SortGlyph");
         Notify("SortTip");
      }

      private void SettingsReplacedNumbering()
      {
         Notify("GroupByBuilding");
         Notify("BuildingParameter");
         Notify("GroupBySection");
         Notify("SectionParameter");
         Notify("ContinuousNumbering");
         Notify("StartNumber");
         Notify("AddBuildingToNumber");
         Notify("AddSectionToNumber");
         Notify("AddParameterToNumber");
         Notify("NumberParameterName");
         Notify("NumberPrefixParameter");
         Notify("PrefixTokenLabel");
         Notify("Separator");
         Notify("SampleDigits");
         Notify("NumberingOrder");
         Notify("NumberingCorner");
         Notify("UseStartRooms");
         Notify("NumberingDescending");
         Notify("NumberingResetPerLevel");
         Notify("SchemeMode");
         Notify("ShowCornerScheme");
         Notify("ShowStartRooms");
         // Keeps the last real corner. When the new settings use Picked, TopLeft is stored
         // instead.
         _lastConcreteCorner = Settings.NumberingCorner == StartCorner.Picked
            ? StartCorner.TopLeft
            : Settings.NumberingCorner;
         RefreshStartRoomRows();
      }

      private void SettingsReplacedClassify()
      {
         Notify("ClassifyAnyPurpose");
      }

      private void SettingsReplacedServices()
      {
         Notify("AutoCalcEnabled");
         Notify("NewIdForCopies");
      }

      private void SettingsReplacedHints()
      {
         NotifyHintsChanged();
      }

      /// <summary>
      /// Builds a new preset bar on each call. The handler checks ReferenceEquals against Presets,
      /// so a bar that has since been replaced no longer writes ActiveProfile.
      /// </summary>
      private void CreatePresets(string select, bool apply)
      {
         PresetBarViewModel presets = new PresetBarViewModel(PresetKey,
            Capture, ApplyProfile, true);
         if (OwnerWindow != null)
         {
            presets.OwnerWindow = OwnerWindow;
         }
         presets.PropertyChanged += delegate(object s, PropertyChangedEventArgs e)
         {
            if (ReferenceEquals(presets, Presets) && e.PropertyName == "Selected")
            {
               Settings.ActiveProfile = presets.Selected ?? string.Empty;
            }
         };
         Presets = presets;
         Notify("Presets");
         // An explicit select wins over the stored ActiveProfile. A name that is not in the preset
         // list leaves the bar without a selection. apply chooses between SelectAndApply and
         // selecting only.
         string chosen = select ?? Settings.ActiveProfile;
         if (string.IsNullOrEmpty(chosen) || !presets.Presets.Contains(chosen))
         {
            return;
         }
         if (apply)
         {
            presets.SelectAndApply(chosen);
         }
         else
         {
            presets.Selected = chosen;
         }
      }

      /// <summary>
      /// Reloads settings only when the active profile is among the profiles changed by the org
      /// sync. The stored preset is matched by key ignoring case, and if its XML does not parse,
      /// the current settings stay as they are.
      /// </summary>
      private void TakeOrgProfile(AlraDex.Apartments.Services.OrgSyncResult org)
      {
         string active = Settings.ActiveProfile;
         if (string.IsNullOrEmpty(active) ||
             !org.ChangedProfiles.Contains(active))
         {
            return;
         }
         ApartmentsSettings restored;
         var stored = PresetStore.Load(PresetKey)
            .FirstOrDefault(p => string.Equals(p.Key, active,
               StringComparison.CurrentCultureIgnoreCase));
         if (!ApartmentsSettings.TryFromXml(stored.Value, out restored))
         {
            return;
         }
         restored.ActiveProfile = active;
         // Carries the personal OrgFolder over from the current settings before the restored ones
         // replace them.
         KeepPersonal(restored, Settings);
         Settings = restored;
      }

      /// <summary>
      /// Returns IntPtr.Zero when there is no UI document or when reading the handle throws.
      /// </summary>
      private IntPtr RevitWindowHandle()
      {
         try
         {
            return _uidoc != null ? _uidoc.Application.MainWindowHandle : IntPtr.Zero;
         }
         catch
         {
            return IntPtr.Zero;
         }
      }

      /// <summary>
      /// Only a non-blank OrgFolder is carried over. A blank one leaves the target's value
      /// untouched.
      /// </summary>
      private static void KeepPersonal(ApartmentsSettings target, ApartmentsSettings previous)
      {
         if (target == null || previous == null)
         { return; }
         if (!string.IsNullOrWhiteSpace(previous.OrgFolder))
         { target.OrgFolder = previous.OrgFolder; }
      }

      /// <summary>
      /// A null set is replaced by an empty set that uses the CurrentCulture comparer. The count,
      /// flag and text derived from it are raised together.
      /// </summary>
      public ISet<string> ConflictKeys
      {
         get { return _idConflictKeys; }
         private set
         {
            _idConflictKeys = value ?? new HashSet<string>(StringComparer.CurrentCulture);
            Notify();
            Notify("IdConflictCount");
            Notify("HasIdConflicts");
            Notify("IdConflictsText");
         }
      }

      public int IdConflictCount
      {
         get { return _idConflictKeys.Count; }
      }

      public bool HasIdConflicts
      {
         get { return IdConflictCount > 0; }
      }

      public string IdConflictsText
      {
         get { return "Одинаковых ID квартир: " + IdConflictCount; }
      }

      public ICommand OpenIdConflictsCommand { get; private set; }

      public string StatusText
      {
         get { return _statusText; }
         private set { _statusText = value; Notify(); }
      }

      public bool StatusVisible
      {
         get { return _statusVisible; }
         private set { _statusVisible = value; Notify(); }
      }

      public string ToastMessage
      {
         get { return _toastMessage; }
         private set { _toastMessage = value; Notify(); }
      }

      public bool ToastVisible
      {
         get { return _toastVisible; }
         private set { _toastVisible = value; Notify(); }
      }

      /// <summary>
      /// Restarts the status timer so each new message gets its full display time.
      /// </summary>
      private void Say(string text)
      {
         StatusText = text;
         StatusVisible = true;
         _statusTimer.Stop();
         _statusTimer.Start();
      }

      /// <summary>
      /// Each call creates its own two-second timer. The tick handler stops that timer, so it fires
      /// once, and then hides the toast.
      /// </summary>
      private void Toast(string text)
      {
         ToastMessage = text;
         ToastVisible = true;
         DispatcherTimer timer = new DispatcherTimer
         {
            Interval = TimeSpan.FromSeconds(2)
         };
         timer.Tick += delegate(object s, EventArgs e)
         {
            DispatcherTimer done = s as DispatcherTimer;
            if (done != null)
            { done.Stop(); }
            ToastVisible = false;
         };
         timer.Start();
      }

      /// <summary>
      /// A null result is ignored. When nothing was processed and a scope note exists, the note is
      /// appended to explain why. If there are failures, only the first 10 are listed, so 25
      /// failures show 10 in the dialog.
      /// </summary>
      private void Report(OperationResult result, string verb)
      {
         if (result == null)
         {
            return;
         }
         string text = result.Summary(verb);
         if (result.Apartments == 0 && result.Rooms == 0 && HasScopeNote)
         {
            text = text + ". " + ScopeNote;
         }
         if (result.Failures.Count > 0)
         {
            TelretiaDialog.Message(OwnerWindow, text + Environment.NewLine + Environment.NewLine +
               string.Join(Environment.NewLine, result.Failures.Take(10)),
               "AlraDex: Квартирография");
         }
         Say(text);
         Toast(verb + ": " + result.Apartments);
      }

      /// <summary>
      /// Returns true without asking when there is no document, while _runningAll is set, when the
      /// scope has no rooms, or when the quick scan is clean. Otherwise the user confirms, and
      /// answering No opens tab 3, runs the check and returns false.
      /// </summary>
      public bool ConfirmCheckBeforeRun(string action)
      {
         if (_doc == null || _runningAll)
         { return true; }
         SyncSource();
         List<Room> rooms = Rooms();
         if (rooms.Count == 0)
         { return true; }
         CheckSummary summary = CheckService.QuickScan(_doc, rooms, Settings, _activeSource);
         if (summary.Clean)
         { return true; }
         // A blank action falls back to the word "продолжить" in the question.
         string verb = string.IsNullOrWhiteSpace(action) ? "продолжить" : action.Trim();
         bool proceed = TelretiaDialog.Confirm(OwnerWindow,
            "В проверке есть замечания: " + summary.Invalid + ", неразмещённых помещений: " +
            summary.Unplaced + "." + Environment.NewLine +
            "Всё равно " + verb + "?" + Environment.NewLine + Environment.NewLine +
            "«Нет» откроет раздел «Проверка» со списком замечаний.",
            "AlraDex: Квартирография");
         if (!proceed)
         {
            SelectedTab = 3;
            RunCheck();
         }
         return proceed;
      }
      public event PropertyChangedEventHandler PropertyChanged;

      /// <summary>
      /// CallerMemberName fills in the calling property's name. The handler is copied to a local
      /// first so the null check and the call use the same delegate.
      /// </summary>
      private void Notify([CallerMemberName] string name = null)
      {
         var changed = PropertyChanged;
         if (changed != null)
         {
            changed(this, new PropertyChangedEventArgs(name));
         }
      }

      public ICommand ReloadCommand { get; private set; }
      public ICommand MergeCommand { get; private set; }
      public ICommand MultiLevelCommand { get; private set; }
      public ICommand RecalcCheckedCommand { get; private set; }
      public ICommand DeleteCheckedCommand { get; private set; }
      public ICommand LockCommand { get; private set; }
      public ICommand UnlockCommand { get; private set; }
      public ICommand ShowCheckedCommand { get; private set; }
      public ICommand CheckAllCommand { get; private set; }
      public ICommand UncheckAllCommand { get; private set; }
      public ICommand CollapseAllCommand { get; private set; }
      public ICommand ExpandAllCommand { get; private set; }
      public ICommand SortDirectionCommand { get; private set; }
      public ICommand SaveCommand { get; private set; }
      public ICommand WriteAreasCommand { get; private set; }
      public ICommand ResetAreasCommand { get; private set; }
      public ICommand MezzanineCommand { get; private set; }
      public ICommand MezzanineOnCommand { get; private set; }
      public ICommand MezzanineOffCommand { get; private set; }
      public ICommand RemoveRoomCommand { get; private set; }
      public ICommand ShowApartmentCommand { get; private set; }
      public ICommand ShowRoomCommand { get; private set; }
      public ICommand PickApartmentCommand { get; private set; }
      public ICommand ShowConflictsCommand { get; private set; }
   
      /// <summary>
      /// Only these three commands are created here. OpenIdConflicts can execute only while
      /// HasIdConflicts is true.
      /// </summary>
      private void InitCommonCommands()
      {
         SaveCommand = new UiCommand(_ => Save());
         AddFilterRuleCommand = new UiCommand(_ => AddFilterRule());
         OpenIdConflictsCommand = new RelayCommand(
            _ => OpenIdConflicts(),
            _ => HasIdConflicts);
      }

      private void Save()
      {
         SyncSource();
         Settings.Save();
         SourceStore.Save(Sources);
         Say("Настройки и источники сохранены");
      }

      private void Reload()
      {
         Reload(null);
      }

      /// <summary>
      /// SyncSource runs before the read so that apartment building uses the current tables.
      /// KeepBook records the reading before the rows are replaced, and ApartmentsChanged then
      /// marks the dependent results as outdated.
      /// </summary>
      private void Reload(ScopeArea area)
      {
         if (_doc == null)
         {
            return;
         }
         SyncSource();
         ApartmentRooms.Reading reading = ReadRooms(area);
         ISet<string> conflicts;
         List<ApartmentEntry> entries = BuildApartments(reading, out conflicts);
         KeepBook(reading);
         SetEntries(entries, conflicts);
         ApartmentsChanged();
      }

      /// <summary>
      /// Rooms whose key is in the conflict set are dropped before CalcService.Build, so
      /// conflicting apartments get no entries and appear only through ConflictKeys. The set is
      /// copied to skip because a lambda cannot capture an out parameter.
      /// </summary>
      private List<ApartmentEntry> BuildApartments(ApartmentRooms.Reading reading,
         out ISet<string> conflicts)
      {
         List<Room> rooms = reading.Expanded();
         conflicts = ApartmentIndex.FindConflicts(_doc, rooms, Settings);
         if (conflicts.Count > 0)
         {
            ISet<string> skip = conflicts;
            rooms = rooms.Where(r => !skip.Contains(reading.KeyOf(r))).ToList();
         }
         return CalcService.Build(_doc, rooms, Settings, _activeSource);
      }

      /// <summary>
      /// Stores the reading's book, area, ID parameter and active option, along with the current
      /// FilterSignature and scope, alongside the built entries.
      /// </summary>
      private void KeepBook(ApartmentRooms.Reading reading)
      {
         _book = reading.Book;
         _bookArea = reading.Area;
         _bookIdParameter = reading.IdParameter;
         _bookOption = reading.ActiveOption;
         _bookFilter = FilterSignature();
         _scopeSeen = reading.Area.Scope;
      }

      private void SetEntries(List<ApartmentEntry> entries, ISet<string> conflicts)
      {
         SetEntries(entries, conflicts, null);
      }

      /// <summary>
      /// Merging of conflict parts happens only when touched keys are given and _conflictsFor is
      /// the previous entry list. This is checked before _entries is replaced.
      /// </summary>
      private void SetEntries(List<ApartmentEntry> entries, ISet<string> conflicts,
         ISet<string> touched)
      {
         if (!AlraDex.Core.Watch.DeliveryGuard.Active)
         {
            ForgetGoneMarks();
         }
         bool merge = touched != null && ReferenceEquals(_conflictsFor, _entries);
         _entries = entries ?? new List<ApartmentEntry>();
         ConflictKeys = conflicts;
         if (merge)
         {
            UpdateConflictParts(touched);
         }
         // Rows are matched by Identity against the entry Key. Matched rows are updated in place
         // and the others are created. Apartments is rebuilt only if the merged order differs,
         // which avoids resetting an unchanged list.
         var merged = AlraDex.Core.Watch.RowSync.Merge(Apartments, _entries,
            row => row.Identity, e => e.Key,
            e => new ApartmentRowViewModel(e),
            (row, e) => row.Update(e));
         if (!Apartments.SequenceEqual(merged))
         {
            Apartments.Clear();
            foreach (ApartmentRowViewModel row in merged)
            { Apartments.Add(row); }
         }
         ApplyFilter(!AlraDex.Core.Watch.DeliveryGuard.Active);
         Notify("CountText");
      }

      /// <summary>
      /// Does nothing while DeliveryGuard is active. Otherwise it flags an earlier check as stale
      /// and marks numbering and classification as outdated.
      /// </summary>
      private void ApartmentsChanged()
      {
         if (AlraDex.Core.Watch.DeliveryGuard.Active)
         {
            return;
         }
         if (_checked)
         {
            _checkStale = true;
         }
         NumberingOutdated();
         ClassifyOutdated();
      }

      /// <summary>
      /// Blocked while SectionsLocked. Otherwise it opens tab 3 and runs the check that lists the
      /// conflicts.
      /// </summary>
      private void OpenIdConflicts()
      {
         if (SectionsLocked)
         { return; }
         SelectedTab = 3;
         RunCheck();
      }

      /// <summary>
      /// Selects and shows the element in Revit. A Revit exception is explained in a dialog instead
      /// of propagating.
      /// </summary>
      private void Show(ElementId id)
      {
         if (_uidoc == null || id == null)
         {
            return;
         }
         try
         {
            _uidoc.Selection.SetElementIds(new List<ElementId> { id });
            _uidoc.ShowElements(id);
         }
         catch (Exception ex)
         {
            TelretiaDialog.Message(OwnerWindow, RevitErrors.Explain(ex), "AlraDex: Квартирография");
         }
      }

      /// <summary>
      /// _levelIds follows the same order as the names, so an index in LevelNames maps to a level
      /// ID.
      /// </summary>
      private void RefreshLevels()
      {
         List<Level> ordered = TypicalFloorService.OrderedLevels(_doc);
         _levelIds = ordered.Select(l => ElementIds.Number(l.Id)).ToList();
         SyncChoices(LevelNames, ordered.Select(l => l.Name).ToList());
      }

      /// <summary>
      /// While DeliveryGuard is active, NameList.Add is used; otherwise NameList.Sync is used.
      /// </summary>
      private static void SyncChoices(ObservableCollection<string> list,
         IList<string> names)
      {
         if (AlraDex.Core.Watch.DeliveryGuard.Active)
         {
            AlraDex.Core.Watch.NameList.Add(list, names);
            return;
         }
         AlraDex.Core.Watch.NameList.Sync(list, names);
      }

      public void OnWindowLoaded()
      {
         ApartmentScope.FilterSource = _filterSource;
      }

      /// <summary>
      /// Stops all four timers, removes the shared filter source only if it is still this
      /// instance's, and then saves the settings and sources as Save does.
      /// </summary>
      public void OnWindowClosed()
      {
         _statusTimer.Stop();
         _scopeNoteTimer.Stop();
         _scopeTimer.Stop();
         _selectionTimer.Stop();
         if (ReferenceEquals(ApartmentScope.FilterSource, _filterSource))
         {
            ApartmentScope.FilterSource = null;
         }
         SyncSource();
         Settings.Save();
         SourceStore.Save(Sources);
      }
   }
}
