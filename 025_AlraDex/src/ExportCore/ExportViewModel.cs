/*
 * Backs a WPF window that batch-exports Revit models. It holds the export settings, a checkable
 * list of model paths, named profiles and an optional timed run. Run and RunProfiles check the
 * settings, set IsRunning and hand source paths to RunOn. RunOn exports them one at a time through
 * a single ModelExporter and pumps the dispatcher between steps, so the grid redraws and a cancel
 * request can be seen. Profile changes go through ModifyProfiles and SettingsStore. Scheduling
 * uses a one-second DispatcherTimer and a shared ScheduleStore row, whose owner and heartbeat
 * decide which live session may fire the schedule.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using App.Strings;
using Autodesk.Revit.UI;
using AlraDex.Core.RevitServer;
using RelayCommand = AlraDex.ModelExport.ViewModels.RelayCommand;
using AlraDex.Core.Views;
using AlraDex.ModelExport.Services;
using AlraDex.ModelExport.Models;
using AlraDex.ModelExport.Views;

namespace ExportCore
{
    public partial class ExportViewModel : INotifyPropertyChanged
    {
        private const string Title = "AlraDex: Экспорт моделей";
        private readonly UIApplication _uiapp;
        /// <summary>
        /// Set by CancelRun and cleared at the start of each run. RunOn and RunProfiles read it
        /// between models and profiles, and RunOn also passes it to ModelExporter as a cancel
        /// callback.
        /// </summary>
        private bool _cancelRequested;
        /// <summary>
        /// Cached profile list. It is replaced by the list SettingsStore returns after every
        /// ModifyProfiles call, whether or not the write succeeded.
        /// </summary>
        private List<ExportProfile> _profiles;
        private readonly string _revitYear;
        private bool _isRunning;
        private bool _logVisible;
        /// <summary>
        /// Armed means this session owns the stored schedule and will fire it. Foreign means
        /// another live session holds an armed schedule, which this view only displays.
        /// </summary>
        private bool _scheduleArmed, _scheduleForeign;
        public const string NewProfileItem = "Новый профиль…";
        private string _selectedProfile, _scheduleStatus = string.Empty;
        /// <summary>
        /// Gates writes to SelectedProfile through Accept, maps the getter through Resolve, and is
        /// suppressed while RefreshProfileList rewrites the combo items.
        /// </summary>
        private readonly ProfileChoiceTracker<string> _profileChoice = new ProfileChoiceTracker<string>();
        private string _profileName = string.Empty;
        private DispatcherTimer _scheduleTimer;
        /// <summary>
        /// Local time at which the armed schedule fires next. CheckSchedule compares it with
        /// DateTime.Now, and Heartbeat and ApplyScheduleState write it to the store.
        /// </summary>
        private DateTime _scheduleAt;
        /// <summary>
        /// Prevents re-entry while ScheduleFire runs. The run pumps the dispatcher, so the
        /// one-second timer can tick again before the run returns.
        /// </summary>
        private bool _scheduleFiring;
        private bool _schedulePostponed;
        private readonly ScheduleQueue _scheduleQueued = new ScheduleQueue();
        private int _tick;
        /// <summary>
        /// Time of the last write of this session's row to ScheduleStore. BeatIfDue compares it
        /// against BeatEvery.
        /// </summary>
        private DateTime _lastBeat;
        /// <summary>
        /// Heartbeat tolerates a store that cannot be read up to four times in a row. On the fifth
        /// consecutive failure, ++_unreadable reaches 5, which is not below the limit, so the
        /// counter resets and the row is written again.
        /// </summary>
        private const int UnreadableLimit = 5;
        private int _unreadable;
        /// <summary>
        /// Ensures the failure to block sleep is logged only once for the life of this view model.
        /// </summary>
        private bool _sleepWarned;
        /// <summary>
        /// A fire time more than one hour in the past is treated as missed: the run is skipped and
        /// the schedule moves on. A later time is still run.
        /// </summary>
        private static readonly TimeSpan Missed = TimeSpan.FromHours(1);
        private static readonly TimeSpan BeatEvery = TimeSpan.FromSeconds(25);
        private string _toastMessage;
        private bool _toastVisible;
        /// <summary>
        /// Created on the first toast and reused, so a new toast only restarts the same timer.
        /// </summary>
        private DispatcherTimer _toastTimer;

        // Raised when a row starts exporting.
        public event Action<PathItem> ActiveModelChanged;
        /// <summary>
        /// Builds the view model from stored settings and profiles. The order matters: Settings
        /// must be loaded before HasChosenProfile reads LastProfile, and Log must exist before the
        /// profile read state is reported through L.
        /// </summary>
        public ExportViewModel(UIApplication u)
        {
            _uiapp = u;
            _revitYear = GetRevitYear(u);

            // The settings from the last session, not those of a profile, are the starting values.
            // Choosing a profile later replaces them through SetSettings.
            Settings = SettingsStore.Load();

            var read = SettingsStore.ReadProfiles();
            _profiles = read.Items;
            Profiles = new ObservableCollection<string>(_profiles.Select(p => p.Name));
            // Fixed first entry that is never a stored profile. SelectedProfile treats choosing it
            // as starting from blank settings, and saving, renaming or deleting under it is
            // refused.
            Profiles.Insert(0, StringTable.TextEntry298());

            // The last profile is matched case-insensitively and the stored spelling is kept. It
            // is written to the backing fields directly, so no profile is reloaded and nothing is
            // saved during construction.
            var last = string.IsNullOrEmpty(Settings.LastProfile)
                ? null
                : _profiles.Select(p => p.Name).FirstOrDefault(HasChosenProfile);
            if (last != null)
            {
                _selectedProfile = last;
                _profileName = last;
            }

            Models = new ObservableCollection<PathItem>();
            // Rows with a blank source path are dropped. Each row is subscribed so that ticking
            // its checkbox refreshes the counts.
            foreach (var task in Settings.Models.Where(t => !string.IsNullOrWhiteSpace(t.SourcePath)))
            {
                var model = new PathItem(task.SourcePath) {IsChecked = task.Enabled};
                model.PropertyChanged += M_PropertyChanged;
                Models.Add(model);
            }

            Log = new ObservableCollection<string>();

            // A profile list recovered from backup or found unreadable opens the log with a
            // notice. A normal read leaves the log hidden.
            if (read.State == ProfilesState.FromBackup)
            {
                LogVisible = true;
                L(StringTable.TextEntry299());
            }
            else if (read.State == ProfilesState.Unreadable)
            {
                LogVisible = true;
                L(StringTable.TextEntry300());
            }

            // Most CanExecute handlers depend on IsIdle. The IsRunning setter calls
            // InvalidateRequerySuggested so that the buttons re-evaluate when a run starts or
            // ends.
            RunCommand = new RelayCommand(RunMany, CanRunMany);
            RunSelectedCommand = new RelayCommand(RunShown, CanRunRows);
            RunProfilesCommand = new RelayCommand(RunProfileScope, CanRunProfileScope);
            AddCommand = new UiCommand(Browse, CanBrowse);
            RemoveCheckedCommand = new UiCommand(RemoveCheckedWork, CanRemoveChecked);
            SelectAllCommand = new UiCommand(All, CanChange);
            SelectNoneCommand = new UiCommand(None, CanUnselect);
            BrowseOutputCommand = new UiCommand(FolderPick, CanPickFolder);
            RvtSettingsCommand = new UiCommand(Rvt, null);
            NwcSettingsCommand = new UiCommand(Nwc, null);
            IfcSettingsCommand = new UiCommand(Ifc, null);
            CleanupSettingsCommand = new UiCommand(Cleanup, null);
            ReportSettingsCommand = new UiCommand(Report, null);
            SaveProfileCommand = new UiCommand(ProfileSave, CanSave);
            RenameProfileCommand = new UiCommand(Rename, CanRenameProfile);
            DeleteProfileCommand = new UiCommand(Delete, CanDeleteProfile);
            ScheduleCommand = new UiCommand(OpenSchedule, CanSchedule);
            CancelScheduleCommand = new UiCommand(CancelScheduleAction, CanManualCancel);
        }

        /// <summary>
        /// Returns an empty string if the application is null or VersionNumber throws. The value is
        /// only written into the schedule row through ScheduleStore.Mine.
        /// </summary>
        private static string GetRevitYear(UIApplication u)
        {
            try { return u?.Application.VersionNumber ?? string.Empty; }
            catch { return string.Empty; }
        }
        public ExportSettings Settings { get; private set; }

        public ObservableCollection<string> Profiles { get; }
        public ObservableCollection<PathItem> Models { get; }
        public ObservableCollection<string> Log { get; }
        public Window OwnerWindow { get; set; }

        /// <summary>
        /// These six properties write straight into Settings. The values reach disk only when Save
        /// or a profile save runs.
        /// </summary>
        public bool ExportRvt { get => Settings.ExportRvt; set { Settings.ExportRvt = value; OnChanged(StringTable.TextEntry301()); } }
        public bool ExportNwc { get => Settings.ExportNwc; set { Settings.ExportNwc = value; OnChanged(StringTable.TextEntry302()); } }
        public bool ExportIfc { get => Settings.ExportIfc; set { Settings.ExportIfc = value; OnChanged(StringTable.TextEntry303()); } }
        public bool CleanupEnabled { get => Settings.CleanupEnabled; set { Settings.CleanupEnabled = value; OnChanged(StringTable.TextEntry304()); } }
        public bool ReportEnabled { get => Settings.ReportEnabled; set { Settings.ReportEnabled = value; OnChanged(StringTable.TextEntry305()); } }
        public string OutputFolder { get => Settings.OutputFolder; set { Settings.OutputFolder = value; OnChanged(StringTable.TextEntry306()); } }
        /// <summary>
        /// Side effects run only on a real change. They raise a second dependent property, set or
        /// release the sleep block, mirror the running flag into the stored schedule row, and
        /// requery every command.
        /// </summary>
        public bool IsRunning
        {
            get => _isRunning;
            private set
            {
                if (!SetProperty(ref _isRunning, value, StringTable.TextEntry307()))
                {
                    return;
                }

                OnChanged(StringTable.TextEntry308());
                UpdateSleepBlock();
                OnRunStateChanged();
                CommandManager.InvalidateRequerySuggested();
            }
        }
        public bool IsIdle { get => !_isRunning; }
        public bool LogVisible { get => _logVisible; set => SetProperty(ref _logVisible, value, StringTable.TextEntry309()); }
        /// <summary>
        /// On a real change, also raises the shared visibility notification and requeries commands,
        /// so CancelScheduleCommand enables or disables with it.
        /// </summary>
        public bool ScheduleArmed
        {
            get => _scheduleArmed;
            private set
            {
                if (SetProperty(ref _scheduleArmed, value, StringTable.TextEntry310()))
                {
                    OnChanged(StringTable.TextEntry311());
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool ScheduleForeign { get => _scheduleForeign; private set { if (SetProperty(ref _scheduleForeign, value, StringTable.TextEntry312())) { OnChanged(StringTable.TextEntry311()); } } }
        /// <summary>
        /// Computed from both flags. Both setters raise the same extra notification (TextEntry311)
        /// so that bindings refresh.
        /// </summary>
        public bool ScheduleVisible { get => _scheduleArmed || _scheduleForeign; }
        public string ScheduleStatus { get => _scheduleStatus; private set => SetProperty(ref _scheduleStatus, value, StringTable.TextEntry313()); }

        /// <summary>
        /// The getter passes the field through the choice tracker. The setter returns early when
        /// the tracker refuses the value or when nothing changed. Choosing the fixed first entry
        /// swaps in blank settings and clears LastProfile. Any other non-blank name loads that
        /// profile, and both paths then save. A null or blank value only records LastProfile and
        /// loads nothing.
        /// </summary>
        public string SelectedProfile
        {
            get => _profileChoice.Resolve(_selectedProfile);
            set
            {
                if (!_profileChoice.Accept(value))
                {
                    return;
                }
                if (!SetProperty(ref _selectedProfile, value, StringTable.TextEntry314()))
                {
                    return;
                }

                if (string.Equals(value, StringTable.TextEntry298(), StringComparison.Ordinal))
                {
                    // SetSettings carries over the previous LastProfile and Schedule. The next
                    // line then clears LastProfile so that no profile is remembered.
                    SetSettings(new ExportSettings());
                    Settings.LastProfile = string.Empty;
                    ProfileName = string.Empty;
                    Save();
                }
                else
                {
                    Settings.LastProfile = value ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        ProfileName = value;
                        LoadProfile(value);
                        Save();
                    }
                }
            }
        }

        public string ProfileName
        {
            get => _profileName;
            set => SetProperty(ref _profileName, value, StringTable.TextEntry315());
        }

        /// <summary>
        /// Built from the total and the checked count. For 5 rows with 2 checked, the result is
        /// TextEntry316 + "5" + TextEntry317 + "2".
        /// </summary>
        public string CountSummary => StringTable.TextEntry316() + Models.Count + StringTable.TextEntry317() + Models.Count(m => m.IsChecked);

        public int CheckedCount => Models.Count(m => m.IsChecked);

        /// <summary>
        /// Uses the first checked row that has a non-blank path. Trailing slashes and backslashes
        /// are trimmed before the path reaches ExportNaming.FileName. With no such row, the result
        /// is null.
        /// </summary>
        public string FirstCheckedName
        {
            get
            {
                var model = Models.FirstOrDefault(u => u.IsChecked && !string.IsNullOrWhiteSpace(u.Path));
                return model == null ? null : ExportNaming.FileName(model.Path.TrimEnd('\\', '/'));
            }
        }

        /// <summary>
        /// True when any checked row's path starts with the prefix from GetString839, compared
        /// case-insensitively. Unchecked rows do not count.
        /// </summary>
        public bool HasServerModels => Models.Any(m => m.IsChecked && m.Path != null && m.Path.StartsWith(StringTable.GetString839(), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The derived subfolder and own-folder getters read Settings sections directly. They are
        /// re-raised after a settings dialog closes and after the Settings object is replaced.
        /// </summary>
        private void RaiseSubsettings()
        {
            OnChanged(StringTable.TextEntry318());
            OnChanged(StringTable.TextEntry319());
            OnChanged(StringTable.TextEntry320());
            OnChanged(StringTable.TextEntry321());
            OnChanged(StringTable.TextEntry322());
            OnChanged(StringTable.TextEntry323());
        }
        /// <summary>
        /// A missing format section counts as creating a subfolder, so null and CreateSubfolder =
        /// true read the same way.
        /// </summary>
        public bool RvtSubfolder => Settings.Rvt == null || Settings.Rvt.CreateSubfolder;
        public bool NwcSubfolder => Settings.Nwc == null || Settings.Nwc.CreateSubfolder;
        public bool IfcSubfolder => Settings.Ifc == null || Settings.Ifc.CreateSubfolder;
        /// <summary>
        /// Gives the format's own folder only when UseOwnFolder is set; otherwise null. The folder
        /// string itself is not checked.
        /// </summary>
        public string RvtOwnFolder => Settings.Rvt is {UseOwnFolder: true} s ? s.OwnFolder : null;
        public string NwcOwnFolder => Settings.Nwc is {UseOwnFolder: true} s ? s.OwnFolder : null;
        public string IfcOwnFolder => Settings.Ifc is {UseOwnFolder: true} s ? s.OwnFolder : null;

        public ICommand AddCommand { get; }
        public ICommand RemoveCheckedCommand { get; }
        public ICommand SelectAllCommand { get; }
        public ICommand SelectNoneCommand { get; }
        public ICommand BrowseOutputCommand { get; }
        public ICommand RunCommand { get; }
        public ICommand RunSelectedCommand { get; }
        public ICommand RvtSettingsCommand { get; }
        public ICommand NwcSettingsCommand { get; }
        public ICommand IfcSettingsCommand { get; }
        public ICommand CleanupSettingsCommand { get; }
        public ICommand ReportSettingsCommand { get; }
        public ICommand SaveProfileCommand { get; }
        public ICommand RenameProfileCommand { get; }
        public ICommand DeleteProfileCommand { get; }
        public ICommand RunProfilesCommand { get; }
        public ICommand ScheduleCommand { get; }
        public ICommand CancelScheduleCommand { get; }

        /// <summary>
        /// Lets the user pick several files. Paths matching the pattern from GetString840 are
        /// counted and need confirmation. Declining drops only those flagged files, and the rest
        /// are still added through Add(string), which skips paths already listed.
        /// </summary>
        private void Add()
        {
            using var dialog = new System.Windows.Forms.OpenFileDialog {Filter = StringTable.TextEntry325(), Title = StringTable.TextEntry326(), Multiselect = true};
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            var files = dialog.FileNames.ToList();
            var flagged = files.Where(u => Regex.IsMatch(u, StringTable.GetString840(), RegexOptions.IgnoreCase)).ToList();
            if (flagged.Count > 0)
            {
                if (!TelretiaDialog.Confirm(OwnerWindow, StringTable.TextEntry327() + flagged.Count + StringTable.TextEntry328(), StringTable.TextEntry42()))
                {
                    files = files.Except(flagged).ToList();
                }
            }

            foreach (var file in files)
            {
                Add(file);
            }
        }

        /// <summary>
        /// Opens the Revit Server browser with the host list and version of the running
        /// application. After OK, each non-empty selected path is added, skipping duplicates.
        /// </summary>
        private void BrowseServer()
        {
            var window = new RevitServerBrowserWindow(new RevitServerBrowserViewModel(_uiapp.Application.GetRevitServerNetworkHosts(), _uiapp.Application.VersionNumber), LoadIcon());
            if (OwnerWindow != null)
            {
                window.Owner = OwnerWindow;
            }

            if (window.ShowDialog() != true)
            {
                return;
            }

            foreach (var path in window.SelectedRsnPaths)
            {
                if (!string.IsNullOrEmpty(path))
                {
                    Add(path);
                }
            }
        }

        /// <summary>
        /// A failure to build the icon yields null, and the browser window then opens without one.
        /// </summary>
        private static ImageSource LoadIcon()
        {
            try { return App.IconFactory.CreateIcon(32); }
            catch { return null; }
        }

        /// <summary>
        /// A null result means the picker was cancelled, so the current output folder stays.
        /// </summary>
        private void BrowseOutput()
        {
            var folder = FolderPicker.Pick(StringTable.TextEntry332(), Settings.OutputFolder);
            if (folder != null)
            {
                OutputFolder = folder;
            }
        }

        /// <summary>
        /// The notifications run after the dialog closes, whatever its result, so the bound folder
        /// flags always re-read Settings.
        /// </summary>
        private void ShowSubSettings(Window window)
        {
            if (OwnerWindow != null)
            {
                window.Owner = OwnerWindow;
            }

            window.ShowDialog();
            RaiseSubsettings();
        }

        /// <summary>
        /// Scheduled runs may have no one at the screen, so the message goes to the log instead of
        /// a modal dialog that would block the timer.
        /// </summary>
        private void Warn(bool scheduled, string text)
        {
            if (scheduled)
            {
                L(text);
            }
            else
            {
                TelretiaDialog.Message(OwnerWindow, text, StringTable.TextEntry42());
            }
        }

        /// <summary>
        /// Validation happens in order: rows present, at least one format, an output folder, then
        /// naming. A failure warns and returns before any state changes. An unavailable NWC
        /// exporter only warns, and the run continues. The passing path saves, clears the log,
        /// marks each task queued, runs RunOn inside a telemetry scope, and resets IsRunning in
        /// finally even when RunOn throws.
        /// </summary>
        private void Run(List<PathItem> selected = null, bool scheduled = false)
        {
            // A null selection means all checked rows. An explicit selection from RunSelected is
            // used as given.
            var tasks = selected ?? Models.Where(u => u.IsChecked).ToList();
            if (tasks.Count == 0)
            {
                // An empty interactive run returns silently. A scheduled one logs why nothing
                // happened.
                if (scheduled)
                {
                    L(StringTable.TextEntry333());
                }
                return;
            }

            if (!Settings.ExportRvt && !Settings.ExportNwc && !Settings.ExportIfc)
            {
                Warn(scheduled, StringTable.TextEntry334());
                return;
            }

            if (string.IsNullOrWhiteSpace(Settings.OutputFolder))
            {
                Warn(scheduled, StringTable.TextEntry335());
                return;
            }

            if (Settings.ExportNwc && !NwcExporter.IsAvailable())
            {
                Warn(scheduled, StringTable.TextEntry336());
            }

            // Returns an error message, or null when the naming settings are valid. commonName is
            // a note that is logged at the start of the run when it is not empty.
            var naming = ExportNaming.Validate(Settings, out var commonName);
            if (naming != null)
            {
                Warn(scheduled, StringTable.TextEntry337() + naming);
                return;
            }

            if (Settings.ExportRvt)
            {
                // Output names are built across all paths first, so that two models with the same
                // file name get distinct suffixed names. Those are the same names RunOn will
                // resolve later.
                var paths = tasks.Select(u => u.Path).ToList();
                var names = BuildOutputNames(paths);
                foreach (var path in paths)
                {
                    var error = ExportNaming.Validate(Settings, path, names.TryGetValue(path, out var name) ? name : ExportNaming.FileName(path), paths);
                    if (error != null)
                    {
                        Warn(scheduled, StringTable.TextEntry338() + error + StringTable.TextEntry339());
                        return;
                    }
                }
            }

            // Saving first persists the current rows and settings, so a crash during the export
            // still leaves them stored.
            Save();
            _cancelRequested = false;
            IsRunning = true;
            LogVisible = true;
            Log.Clear();
            if (!string.IsNullOrEmpty(commonName))
            {
                L(commonName);
            }

            // Every task shows as queued before the first export starts. Rows later dropped as
            // duplicate paths keep this status.
            foreach (var task in tasks)
            {
                task.Status = StringTable.TextEntry340();
                task.StatusTip = null;
                task.StatusCategory = StringTable.TextEntry293();
            }

            int okCount, warnings, errors;
            using (var runChart = AlraDex.Core.Telemetry.Telemetry.Act(StringTable.TextEntry2(), StringTable.TextEntry341(), tasks.Count))
            {
                try
                {
                    // Paths are de-duplicated case-insensitively and the first row wins. For
                    // example, C:\A.rvt and c:\a.rvt export once, and only the first row receives
                    // the result.
                    var tasksByPath = new Dictionary<string, PathItem>(StringComparer.OrdinalIgnoreCase);
                    var sourcePaths = new List<string>();
                    foreach (var task in tasks)
                    {
                        if (!tasksByPath.ContainsKey(task.Path))
                        {
                            tasksByPath[task.Path] = task;
                            sourcePaths.Add(task.Path);
                        }
                    }

                    RunOn(Settings, sourcePaths, tasksByPath, scheduled, out okCount, out warnings, out errors);
                }
                catch (Exception ex)
                {
                    // Records the failure in telemetry and rethrows. The finally block still
                    // clears IsRunning before the exception leaves Run.
                    runChart.Fail(ex);
                    throw;
                }
                finally
                {
                    IsRunning = false;
                }

                // Any warning or error marks the telemetry as partial with the success count. Only
                // a fully clean run reports Ok.
                if (errors > 0 || warnings > 0)
                {
                    runChart.Partial(okCount);
                }
                else
                {
                    runChart.Ok(okCount);
                }
            }

            L(StringTable.TextEntry342() + okCount + StringTable.TextEntry343() + warnings + StringTable.TextEntry344() + errors + StringTable.TextEntry143());
            // Scheduled runs end with a toast, which does not block. Interactive runs end with a
            // modal summary.
            if (scheduled)
            {
                Toast(StringTable.TextEntry345() + okCount + StringTable.TextEntry344() + errors);
            }
            else
            {
                TelretiaDialog.Message(OwnerWindow, StringTable.TextEntry346() + okCount + StringTable.TextEntry347() + warnings + StringTable.TextEntry348() + errors, StringTable.TextEntry42());
            }
        }

        /// <summary>
        /// Exports the given paths one by one with one shared ModelExporter and an optional report.
        /// Grid rows are updated only when the dictionary has a row for the path; profile runs pass
        /// an empty dictionary. Each path lands in exactly one of okCount, warnings or errors,
        /// except paths left out because of a cancel.
        /// </summary>
        private void RunOn(ExportSettings settings, List<string> sourcePaths, Dictionary<string, PathItem> tasksByPath,
            bool scheduled, out int okCount, out int warnings, out int errors)
        {
            okCount = 0;
            warnings = 0;
            errors = 0;
            // A report service exists only when reporting is enabled. It checks each document
            // through the exporter's ReportStep and is saved once, after the loop.
            var report = settings.ReportEnabled ? new ReportService(settings.Report) : null;
            var batch = new ModelExporter(_uiapp);
            if (report != null)
            {
                batch.ReportStep = (doc, step) => report.CheckModel(doc, step);
            }

            // Names are computed over the whole batch, not per single-path call, so suffixes stay
            // distinct across separate Run calls. A path without an entry resolves to null.
            var names = BuildOutputNames(sourcePaths);
            batch.OutputNameResolver = sourcePath => names.TryGetValue(sourcePath, out var resolved) ? resolved : null;
            batch.BatchSources = sourcePaths;
            foreach (var sourcePath in sourcePaths)
            {
                // Checked before the row turns active, so a cancel during the previous model stops
                // the loop without touching the next row.
                if (_cancelRequested)
                {
                    L(StringTable.TextEntry349());
                    break;
                }

                tasksByPath.TryGetValue(sourcePath, out var row);
                if (row != null)
                {
                    row.Status = StringTable.TextEntry350();
                    row.StatusCategory = StringTable.TextEntry351();
                    ActiveModelChanged?.Invoke(row);
                }

                // Lets the grid draw the active row and lets a pending cancel click run before the
                // long export begins. A cancel that arrives here puts the row back to queued.
                PumpDispatcher();
                if (_cancelRequested)
                {
                    if (row != null)
                    {
                        row.Status = StringTable.TextEntry340();
                        row.StatusCategory = StringTable.TextEntry293();
                    }

                    L(StringTable.TextEntry349());
                    break;
                }

                // The list holds a single path so each row gets its own result. LogAndPump keeps
                // the log, heartbeat and UI alive during the export, and the lambda lets the
                // exporter poll the cancel flag.
                var run = batch.Run(new List<string> {sourcePath}, settings, LogAndPump, () => _cancelRequested);
                var result = run.FirstOrDefault();
                // A missing result counts as an error, just as a failed one does. The row then
                // shows the exporter's error text or a generic message.
                if (result == null || !result.Ok)
                {
                    errors++;
                    if (row != null)
                    {
                        row.Status = result?.Error ?? StringTable.TextEntry352();
                        // The tooltip joins the error and the hint when a hint exists; otherwise
                        // it repeats the status.
                        row.StatusTip = result != null && !string.IsNullOrWhiteSpace(result.Hint)
                            ? result.Error + StringTable.TextEntry353() + result.Hint
                            : row.Status;
                        row.StatusCategory = StringTable.TextEntry354();
                    }
                }
                else if (result.Warnings.Count > 0)
                {
                    warnings++;
                    if (row != null)
                    {
                        row.Status = StringTable.TextEntry355() + result.Warnings.Count;
                        row.StatusCategory = StringTable.TextEntry356();
                    }

                    foreach (var warning in result.Warnings)
                    {
                        L(StringTable.TextEntry357() + warning);
                    }
                }
                else
                {
                    okCount++;
                    if (row != null)
                    {
                        row.Status = StringTable.TextEntry358();
                        row.StatusCategory = StringTable.TextEntry359();
                    }
                }

                // Pumping after each model lets the new status draw before the next export takes
                // the thread.
                PumpDispatcher();
            }

            if (report != null)
            {
                // Save returns the report path, or null on failure, in which case SaveError is
                // logged. Any SaveNote is logged separately, before the result.
                var issueHtml = report.Save(settings.OutputFolder);
                if (!string.IsNullOrEmpty(report.SaveNote))
                {
                    L(StringTable.TextEntry258() + report.SaveNote);
                }

                L(issueHtml != null ? StringTable.TextEntry258() + issueHtml : StringTable.TextEntry257() + report.SaveError + StringTable.TextEntry143());

                // The report is opened only for interactive runs, so a scheduled run does not pop
                // up a browser.
                if (issueHtml != null && !scheduled && settings.Report is {OpenReportWhenDone: true})
                {
                    ReportService.OpenReport(issueHtml);
                }
            }
        }

        /// <summary>
        /// Duplicates are detected case-insensitively. Adding c:\a.rvt when C:\A.rvt is already
        /// listed does nothing and raises no count change.
        /// </summary>
        private void Add(string path)
        {
            if (Models.Any(u => string.Equals(u.Path, path, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            var model = new PathItem(path);
            model.PropertyChanged += M_PropertyChanged;
            Models.Add(model);
            OnChanged(StringTable.TextEntry329());
        }

        /// <summary>
        /// Needs at least one checked row and a confirmation. Handlers are detached before removal
        /// so that removed rows no longer refresh this view model's counts.
        /// </summary>
        private void RemoveChecked()
        {
            var checkedModels = Models.Where(u => u.IsChecked).ToList();
            if (checkedModels.Count == 0)
            {
                return;
            }

            if (!TelretiaDialog.Confirm(OwnerWindow, StringTable.TextEntry330() + checkedModels.Count + StringTable.TextEntry195(), StringTable.TextEntry42()))
            {
                return;
            }

            foreach (var model in checkedModels)
            {
                model.PropertyChanged -= M_PropertyChanged;
                Models.Remove(model);
            }

            OnChanged(StringTable.TextEntry329());
        }

        /// <summary>
        /// Ignored while a run is active. Only rows still present in Models survive, de-duplicated
        /// by reference, and an empty result starts nothing.
        /// </summary>
        private void RunSelected(IList<PathItem> selected)
        {
            if (IsRunning || selected == null)
            {
                return;
            }

            var rows = selected.Where(CanRun).Distinct().ToList();
            if (rows.Count > 0)
            {
                Run(rows, false);
            }
        }

        /// <summary>
        /// Works on the grid's selection, not the checkboxes. It is ignored while running, keeps
        /// only rows still in Models, and asks for confirmation before removing them.
        /// </summary>
        public void RemoveModels(IList<PathItem> selected)
        {
            if (IsRunning || selected == null)
            {
                return;
            }

            var checkedModels = selected.Where(CanRemove).Distinct().ToList();
            if (checkedModels.Count == 0)
            {
                return;
            }

            if (!TelretiaDialog.Confirm(OwnerWindow, StringTable.TextEntry331() + checkedModels.Count + StringTable.TextEntry195(), StringTable.TextEntry42()))
            {
                return;
            }

            foreach (var model in checkedModels)
            {
                model.PropertyChanged -= M_PropertyChanged;
                Models.Remove(model);
            }

            OnChanged(StringTable.TextEntry329());
        }

        /// <summary>
        /// Only the one row property named by TextEntry294 triggers a count refresh. Other row
        /// changes, such as status text, do not.
        /// </summary>
        private void M_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == StringTable.TextEntry294())
            {
                OnChanged(StringTable.TextEntry329());
            }
        }

        /// <summary>
        /// Each row raises its own notification through M_PropertyChanged, and one more explicit
        /// refresh follows.
        /// </summary>
        private void SetChecked(bool value)
        {
            foreach (var model in Models)
            {
                model.IsChecked = value;
            }

            OnChanged(StringTable.TextEntry329());
        }

        /// <summary>
        /// The lookup is case-insensitive. An unknown name leaves the settings unchanged and shows
        /// no toast.
        /// </summary>
        private void LoadProfile(string name)
        {
            var profile = _profiles.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
            if (profile == null)
            {
                return;
            }

            SetSettings(SettingsStore.Clone(profile.Settings));
            Toast(StringTable.TextEntry360() + name);
        }

        /// <summary>
        /// Replaces Settings but keeps the current LastProfile and Schedule, so loading a profile
        /// never changes the schedule. A null argument becomes blank settings. The rows are rebuilt
        /// from the new Settings.Models, with old rows detached first, and every settings-backed
        /// property is re-raised.
        /// </summary>
        private void SetSettings(ExportSettings settings)
        {
            var lastProfile = Settings != null ? Settings.LastProfile : string.Empty;
            var schedule = Settings?.Schedule;
            Settings = settings ?? new ExportSettings();
            Settings.LastProfile = lastProfile;
            // If the current settings have no schedule, the one already inside the new settings is
            // left in place.
            if (schedule != null)
            {
                Settings.Schedule = schedule;
            }

            foreach (var model in Models)
            {
                model.PropertyChanged -= M_PropertyChanged;
            }

            Models.Clear();
            foreach (var task in Settings.Models.Where(u => !string.IsNullOrWhiteSpace(u.SourcePath)))
            {
                var model = new PathItem(task.SourcePath) {IsChecked = task.Enabled};
                model.PropertyChanged += M_PropertyChanged;
                Models.Add(model);
            }

            OnChanged(StringTable.TextEntry301());
            OnChanged(StringTable.TextEntry302());
            OnChanged(StringTable.TextEntry303());
            OnChanged(StringTable.TextEntry304());
            OnChanged(StringTable.TextEntry305());
            OnChanged(StringTable.TextEntry306());
            OnChanged(StringTable.TextEntry329());
            RaiseSubsettings();
        }

        /// <summary>
        /// The target is the trimmed ProfileName, or the selected profile when the name is blank.
        /// Blank and the fixed first entry are refused. The stored snapshot has no LastProfile and
        /// a fresh ScheduleSettings, so profiles never carry a schedule.
        /// </summary>
        private void SaveProfile()
        {
            var target = (string.IsNullOrWhiteSpace(ProfileName) ? SelectedProfile : ProfileName.Trim());
            if (string.IsNullOrWhiteSpace(target) || string.Equals(target, StringTable.TextEntry298(), StringComparison.Ordinal))
            {
                TelretiaDialog.Message(OwnerWindow, StringTable.TextEntry361(), StringTable.TextEntry42());
                return;
            }

            Settings.Models = Models.Select(u => new ExportTask {SourcePath = u.Path, Enabled = u.IsChecked}).ToList();
            var snapshot = SettingsStore.Clone(Settings);
            snapshot.LastProfile = string.Empty;
            snapshot.Schedule = new ScheduleSettings();
            if (!ModifyProfiles(profiles =>
            {
                // A name that matches case-insensitively overwrites that profile's settings and
                // keeps its stored name; otherwise a new profile is appended.
                var existing = profiles.FirstOrDefault(u => string.Equals(u.Name, target, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    existing.Settings = snapshot;
                }
                else
                {
                    profiles.Add(new ExportProfile {Name = target, Settings = snapshot});
                }
                return true;
            }))
            {
                return;
            }

            // Adopts the stored spelling. Saving "  office " over an existing "Office" trims to
            // "office", overwrites it, and selects "Office". The backing field is set directly, so
            // the profile is not reloaded through the setter.
            target = _profiles.Select(u => u.Name).FirstOrDefault(u => string.Equals(u, target, StringComparison.OrdinalIgnoreCase)) ?? target;
            _selectedProfile = target;
            Settings.LastProfile = target;
            OnChanged(StringTable.TextEntry314());
            Toast(StringTable.TextEntry362() + target);
        }

        /// <summary>
        /// Applies change to the list that SettingsStore.UpdateProfiles passes in. The cache and
        /// combo list are refreshed even when the write fails. The result is false, with a dialog,
        /// when a change that was applied was not saved or the write was blocked. A change the
        /// callback refused returns false without a dialog, so the caller reports its own reason.
        /// </summary>
        private bool ModifyProfiles(Func<List<ExportProfile>, bool> change)
        {
            var applied = false;
            var write = SettingsStore.UpdateProfiles(_profiles, items => applied = change(items));
            _profiles = write.Items;
            RefreshProfileList();
            if (write.SetAside != null)
            {
                LogVisible = true;
                L(StringTable.TextEntry363() + write.SetAside);
            }
            if (applied && !write.Saved || write.Blocked)
            {
                TelretiaDialog.Message(OwnerWindow, StringTable.TextEntry364(), StringTable.TextEntry42());
                return false;
            }
            return applied;
        }

        /// <summary>
        /// Keeps the fixed entry first, followed by the profile names in stored order. The list is
        /// synced in place, inside Suppress, so that rewriting the items is not taken as a new user
        /// choice.
        /// </summary>
        private void RefreshProfileList()
        {
            var names = new List<string> {StringTable.TextEntry298()};
            names.AddRange(_profiles.Select(u => u.Name));
            using (_profileChoice.Suppress(_selectedProfile))
            {
                App.TextLists.SyncList(Profiles, names);
            }
        }

        /// <summary>
        /// Rejects the fixed entry, a cancelled dialog and an unchanged name. Comparing with
        /// ordinal equality lets a rename that only changes case, such as "office" to "Office", go
        /// through.
        /// </summary>
        private void RenameProfile()
        {
            var old = SelectedProfile;
            if (string.IsNullOrWhiteSpace(old) || string.Equals(old, StringTable.TextEntry298(), StringComparison.Ordinal))
            {
                return;
            }

            var window = new NameInputWindow(StringTable.TextEntry365(), old);
            if (OwnerWindow != null)
            {
                window.Owner = OwnerWindow;
            }

            if (window.ShowDialog() != true)
            {
                return;
            }

            var name = window.ResultName;
            if (string.Equals(name, old, StringComparison.Ordinal))
            {
                return;
            }

            string refusal = null;
            if (!ModifyProfiles(items =>
            {
                // Another profile with the same name in any case blocks the rename. Matching the
                // old profile itself is allowed, so a case-only rename is not refused.
                if (items.Any(u => string.Equals(u.Name, name,
                    StringComparison.OrdinalIgnoreCase) && !string.Equals(u.Name, old,
                    StringComparison.OrdinalIgnoreCase)))
                {
                    refusal = StringTable.TextEntry372() + name + StringTable.GetString841();
                    return false;
                }

                var item = items.FirstOrDefault(u => string.Equals(u.Name, old, StringComparison.OrdinalIgnoreCase));
                if (item == null)
                {
                    refusal = StringTable.TextEntry372() + old + StringTable.GetString842();
                    return false;
                }

                item.Name = name;
                return true;
            }))
            {
                if (refusal != null)
                {
                    TelretiaDialog.Message(OwnerWindow, refusal, StringTable.TextEntry42());
                }

                return;
            }

            // Schedule queue entries that used the old name are renamed too, so a queued run still
            // finds the profile.
            if (App.TextLists.ReplaceItem(Settings.Schedule.ProfileNames, old, name))
            {
                L(StringTable.TextEntry366() + old + StringTable.TextEntry367() + name + StringTable.TextEntry368());
            }

            _selectedProfile = name;
            Settings.LastProfile = name;
            Save();
            OnChanged(StringTable.TextEntry314());
            ProfileName = name;
            Toast(StringTable.TextEntry369() + name);
        }

        /// <summary>
        /// Confirms, then removes every profile matching the name case-insensitively. The next
        /// selection is the adjacent name, taken before removal. When there is none, a blank
        /// profile with a unique name is created so that something can still be selected.
        /// </summary>
        private void DeleteProfile()
        {
            var name = SelectedProfile;
            if (string.IsNullOrWhiteSpace(name) || string.Equals(name, StringTable.TextEntry298(), StringComparison.Ordinal))
            {
                return;
            }

            if (!TelretiaDialog.Confirm(OwnerWindow, StringTable.TextEntry370() + name + StringTable.TextEntry371(), StringTable.TextEntry42()))
            {
                return;
            }

            string next = null;
            if (!ModifyProfiles(items =>
            {
                next = App.TextLists.GetAdjacentItem(items.Select(u => u.Name).ToList(), name);
                items.RemoveAll(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
                if (next == null)
                {
                    next = App.TextLists.MakeUniqueName(items.Select(u => u.Name), StringTable.GetString843());
                    items.Add(new ExportProfile {Name = next, Settings = new ExportSettings()});
                }
                return true;
            }))
            {
                return;
            }

            // Removing the name from the schedule queue is logged. An armed queue schedule that is
            // left with no names gets a further note.
            if (App.TextLists.RemoveMatching(Settings.Schedule.ProfileNames, name))
            {
                LogVisible = true;
                L(StringTable.TextEntry372() + name + StringTable.TextEntry373());
                if (ScheduleArmed && Settings.Schedule.UseProfileQueue && Settings.Schedule.ProfileNames.Count == 0)
                {
                    L(StringTable.TextEntry374());
                }
            }

            // Clearing the field first makes SetProperty in the setter treat next as a change, so
            // its settings load and are saved.
            _selectedProfile = null;
            SelectedProfile = next;
            Toast(StringTable.TextEntry375() + name + StringTable.TextEntry376() + next);
        }

        private void RunProfiles()
        {
            // Offers every profile except the fixed first entry. Nothing runs when the dialog is
            // cancelled or nothing is picked.
            var window = new ProfilesRunWindow(Profiles.Where(p => !string.Equals(p, StringTable.TextEntry298(), StringComparison.Ordinal)).ToList());
            if (OwnerWindow != null)
            {
                window.Owner = OwnerWindow;
            }

            if (window.ShowDialog() != true || window.SelectedNames.Count == 0)
            {
                return;
            }

            RunProfiles(window.SelectedNames, false);
        }

        // Shared profile runner: the profiles dialog and the scheduler both call this.
        private void RunProfiles(List<string> names, bool scheduled)
        {
            if (names == null || names.Count == 0)
            {
                if (scheduled)
                {
                    L(StringTable.TextEntry377());
                }

                return;
            }

            Save();
            _cancelRequested = false;
            IsRunning = true;
            LogVisible = true;
            Log.Clear();

            // Fresh read for the batch; falls back to the cached list when unreadable.
            var read = SettingsStore.ReadProfiles();
            var profiles = read.State != ProfilesState.Unreadable ? read.Items : _profiles;

            int okCount = 0, warnings = 0, errors = 0, skipped = 0;
            try
            {
                foreach (var name in names)
                {
                    if (_cancelRequested)
                    {
                        L(StringTable.TextEntry378());
                        break;
                    }

                    var profile = profiles.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (profile == null)
                    {
                        L(StringTable.TextEntry379() + name + StringTable.TextEntry380());
                        errors++;
                        continue;
                    }

                    var settings = SettingsStore.Clone(profile.Settings);
                    // Only enabled, non-blank paths run, de-duplicated case-insensitively. The
                    // profile's disabled rows are ignored.
                    var tasks = settings.Models.Where(u => u.Enabled && !string.IsNullOrWhiteSpace(u.SourcePath)).Select(u => u.SourcePath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    L(StringTable.TextEntry379() + name + StringTable.TextEntry381() + tasks.Count + StringTable.TextEntry382());
                    if (tasks.Count == 0)
                    {
                        L(StringTable.TextEntry383());
                        skipped++;
                        continue;
                    }

                    if (!settings.ExportRvt && !settings.ExportNwc && !settings.ExportIfc)
                    {
                        L(StringTable.TextEntry384());
                        skipped++;
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(settings.OutputFolder))
                    {
                        L(StringTable.TextEntry385());
                        skipped++;
                        continue;
                    }

                    var naming = ExportNaming.Validate(settings, out var common);
                    if (naming != null)
                    {
                        // A naming failure counts one error per model in the profile. For 3
                        // models, errors grows by 3 and none of them is exported.
                        L(StringTable.LoadString386() + naming); errors += tasks.Count; continue;
                    }

                    if (!string.IsNullOrEmpty(common))
                    {
                        L(StringTable.LoadString387() + common);
                    }

                    // The counts from each profile add up. Two profiles giving (2 ok, 1 warning)
                    // and (0 ok, 1 error) end with a total of 2 ok, 1 warning and 1 error.
                    RunOn(settings, tasks, new Dictionary<string, PathItem>(StringComparer.OrdinalIgnoreCase), scheduled, out var ok, out var warn, out var err);
                    okCount += ok;
                    warnings += warn;
                    errors += err;
                    L(StringTable.TextEntry372() + name + StringTable.LoadString388() + ok + StringTable.TextEntry343() + warn + StringTable.TextEntry344() + err + StringTable.TextEntry143());
                }
            }
            finally
            {
                IsRunning = false;
            }

            // The skipped count is appended only when it is above zero.
            L(StringTable.LoadString389() + okCount + StringTable.TextEntry343() + warnings + StringTable.TextEntry344() + errors + (skipped > 0 ? StringTable.LoadString390() + skipped : StringTable.TextEntry112()) + StringTable.TextEntry143());
            if (scheduled)
            {
                Toast(StringTable.LoadString391() + okCount + StringTable.TextEntry344() + errors);
            }
            else
            {
                TelretiaDialog.Message(
                    OwnerWindow,
                    StringTable.LoadString392() + okCount + StringTable.TextEntry347() + warnings + StringTable.TextEntry348() + errors + (skipped > 0 ? StringTable.LoadString393() + skipped : StringTable.TextEntry112()),
                    StringTable.TextEntry42());
            }
        }

        /// <summary>
        /// Copies the current rows, with their checked state, into Settings.Models before writing.
        /// Without this step, additions and removals made in the grid would be lost.
        /// </summary>
        private void Save()
        {
            Settings.Models = Models.Select(u => new ExportTask {SourcePath = u.Path, Enabled = u.IsChecked}).ToList();
            SettingsStore.Save(Settings);
        }

        /// <summary>
        /// Persists first, then stops the timer so no tick fires during teardown, then releases the
        /// sleep block. The stored schedule row is not cleared here.
        /// </summary>
        public void Shutdown()
        {
            Save();
            StopScheduleTimer();
            SleepBlocker.ReleaseSleepBlock();
        }

        /// <summary>
        /// The flag is set even when idle; the next run clears it at its start. The log line is
        /// written only for the first request during a run, while the toast repeats on each
        /// request.
        /// </summary>
        public void CancelRun()
        {
            if (IsRunning && !_cancelRequested)
            {
                LogVisible = true;
                L(StringTable.LoadString394());
            }

            _cancelRequested = true;
            if (IsRunning)
            {
                Toast(StringTable.LoadString395());
            }
        }

        private string RevitYear => _revitYear;

        /// <summary>
        /// Calling it again does nothing. An abandoned schedule is reclaimed before the first tick
        /// so that it is already armed when CheckSchedule first looks.
        /// </summary>
        public void StartScheduleTimer()
        {
            if (_scheduleTimer != null)
            {
                return;
            }

            ReclaimAbandoned();
            _scheduleTimer = new DispatcherTimer {Interval = TimeSpan.FromSeconds(1)};
            _scheduleTimer.Tick += OnScheduleTimerTick;
            _scheduleTimer.Start();
        }

        private void StopScheduleTimer()
        {
            try { _scheduleTimer?.Stop(); } catch { }
            _scheduleTimer = null;
        }

        /// <summary>
        /// Takes over a stored armed schedule that this session owns or whose owner is gone. A live
        /// foreign owner is only displayed. The next time comes from PickLastRun, so a run missed
        /// within the last hour can still fire. A one-off schedule that was missed by more than
        /// that is cleared, and a schedule with no next time is cleared as well.
        /// </summary>
        private void ReclaimAbandoned()
        {
            var row = ScheduleStore.Load();
            if (row == null || !row.Armed)
            {
                return;
            }

            if (!ScheduleStore.OwnedByMe(row) && ScheduleStore.OwnerAlive(row))
            {
                ScheduleForeign = true;
                ScheduleStatus = ScheduleStateText(row);
                return;
            }

            var now = DateTime.Now;
            DateTime? next = ScheduleCalculator.GetNextRun(now, Settings.Schedule);
            if (next == null)
            {
                ScheduleStore.Clear();
                return;
            }

            bool ranWhileAway = ScheduleCalculator.IsOverdue(now, row.NextRun, Missed);
            _scheduleAt = ScheduleCalculator.PickLastRun(now, row.NextRun, next.Value, Missed);
            LogVisible = true;
            if (ranWhileAway)
            {
                L(StringTable.LoadString396() + FormatDate(row.NextRun) + StringTable.LoadString397());
            }

            if (ranWhileAway && Settings.Schedule.Mode == ScheduleMode.Once)
            {
                ScheduleStore.Clear();
                L(StringTable.LoadString398());
                return;
            }

            ApplyScheduleState(false);
            // The log distinguishes a fire time already due, which the next tick runs, from a
            // future one.
            L(_scheduleAt <= now
                ? StringTable.LoadString396() + FormatDate(_scheduleAt) + StringTable.LoadString400()
                : StringTable.LoadString399() + FormatDate(_scheduleAt) + StringTable.TextEntry143());
            Toast(StringTable.LoadString401());
        }

        /// <summary>
        /// Editing another live session's schedule needs confirmation. The dialog edits a copy, so
        /// cancelling leaves the schedule untouched. If checks pass and a next time exists, the
        /// schedule is saved and armed. Otherwise an already armed schedule stays, with the
        /// previous settings restored, while an unarmed one is saved as edited.
        /// </summary>
        private void Schedule()
        {
            var existing = ScheduleStore.Load();
            if (existing != null && existing.Armed && !ScheduleStore.OwnedByMe(existing)
                && ScheduleStore.OwnerAlive(existing) && !TelretiaDialog.Confirm(
                    OwnerWindow,
                    StringTable.LoadString402() + ScheduleStore.Describe(existing) + StringTable.LoadString403(),
                    StringTable.TextEntry42()))
            {
                return;
            }

            var schedule = Settings.Schedule;
            var draft = schedule.Copy();
            var window = new ScheduleWindow(draft, Profiles.Where(p => !string.Equals(p, StringTable.TextEntry298(), StringComparison.Ordinal)).ToList());
            if (OwnerWindow != null)
            {
                window.Owner = OwnerWindow;
            }

            if (window.ShowDialog() != true)
            {
                return;
            }

            Settings.Schedule = draft;
            DateTime? at = null;
            if (MayEngage())
            {
                at = ScheduleCalculator.GetNextRun(DateTime.Now, Settings.Schedule);
                if (at == null)
                {
                    TelretiaDialog.Message(OwnerWindow, StringTable.LoadString404(), StringTable.TextEntry42());
                }
            }

            if (at == null)
            {
                if (ScheduleArmed)
                {
                    Settings.Schedule = schedule;
                    LogVisible = true;
                    L(StringTable.LoadString405() + FormatDate(_scheduleAt) + StringTable.LoadString406());
                    return;
                }

                Save();
                return;
            }

            Save();
            _scheduleAt = at.Value;
            ApplyScheduleState(true);
        }

        /// <summary>
        /// A queue schedule needs only at least one profile name. A model-list schedule needs
        /// checked rows, a format and an output folder, in that order. The first failed check shows
        /// a dialog and returns false.
        /// </summary>
        private bool MayEngage()
        {
            if (Settings.Schedule.UseProfileQueue)
            {
                if (Settings.Schedule.ProfileNames.Count > 0)
                {
                    return true;
                }

                TelretiaDialog.Message(OwnerWindow, StringTable.LoadString407(), StringTable.TextEntry42());
            }
            else if (!Models.Any(m => m.IsChecked))
            {
                TelretiaDialog.Message(OwnerWindow, StringTable.LoadString408(), StringTable.TextEntry42());
            }
            else if (!Settings.ExportRvt && !Settings.ExportNwc && !Settings.ExportIfc)
            {
                TelretiaDialog.Message(OwnerWindow, StringTable.TextEntry334(), StringTable.TextEntry42());
            }
            else if (string.IsNullOrWhiteSpace(Settings.OutputFolder))
            {
                TelretiaDialog.Message(OwnerWindow, StringTable.TextEntry335(), StringTable.TextEntry42());
            }
            else
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes this session as owner, then reads the row back. If another session's row is
        /// found, a concurrent write won, and this session turns foreign instead of armed. announce
        /// adds the log line and toast shown when arming by hand.
        /// </summary>
        private void ApplyScheduleState(bool announce)
        {
            ScheduleStore.Save(ScheduleStore.Mine(_scheduleAt, RevitYear, IsRunning));
            _lastBeat = DateTime.Now;
            var mine = ScheduleStore.Load();
            if (mine != null && !ScheduleStore.OwnedByMe(mine))
            {
                ScheduleArmed = false;
                ScheduleForeign = true;
                ScheduleStatus = ScheduleStateText(mine);
                return;
            }

            ScheduleForeign = false;
            ScheduleArmed = true;
            _schedulePostponed = false;
            UpdateSleepBlock();
            UpdateScheduleStatus();
            if (!announce)
            {
                return;
            }

            LogVisible = true;
            L(StringTable.LoadString409() + FormatDate(_scheduleAt) + StringTable.LoadString410() + ScheduleCalculator.DescribeSchedule(Settings.Schedule) + StringTable.LoadString411() + (Settings.Schedule.UseProfileQueue ? StringTable.LoadString413() : StringTable.LoadString412()));
            Toast(StringTable.LoadString409() + FormatDate(_scheduleAt));
        }

        private void CancelSchedule()
        {
            if (!ScheduleArmed)
            {
                return;
            }

            StopSchedule(true);
            L(StringTable.LoadString414());
            Toast(StringTable.LoadString415());
        }

        // released=true also clears the stored schedule when it still belongs to this session.
        private void StopSchedule(bool released)
        {
            if (released)
            {
                var mine = ScheduleStore.Load();
                if (mine == null ? ScheduleArmed : ScheduleStore.OwnedByMe(mine))
                {
                    ScheduleStore.Clear();
                }
            }

            ScheduleArmed = false;
            ScheduleStatus = string.Empty;
            _schedulePostponed = false;
            UpdateSleepBlock();
        }

        /// <summary>
        /// Does nothing unless armed, idle and not already firing. With _scheduleAt at 10:00, a
        /// check at 09:59 waits, 10:30 fires, and 11:05 counts as missed. While the owner window
        /// has an open child window, firing is held until a later tick.
        /// </summary>
        private void CheckSchedule()
        {
            if (!ScheduleArmed || IsRunning || _scheduleFiring)
            {
                return;
            }

            var late = DateTime.Now - _scheduleAt;
            if (late < TimeSpan.Zero)
            {
                return;
            }

            if (late > Missed)
            {
                ScheduleMissed();
                return;
            }

            if (HoldForModal())
            {
                return;
            }

            ScheduleFire();
        }

        /// <summary>
        /// A one-off schedule stops and clears the store. A repeating one moves to its next time
        /// from now and stays armed. Either way the skipped slot is logged and toasted.
        /// </summary>
        private void ScheduleMissed()
        {
            var old = _scheduleAt;
            LogVisible = true;
            DateTime? next = Settings.Schedule.Mode == ScheduleMode.Once ? null : ScheduleCalculator.GetNextRun(DateTime.Now, Settings.Schedule);
            if (next != null)
            {
                _scheduleAt = next.Value;
                ApplyScheduleState(false);
                L(StringTable.LoadString418() + FormatDate(old) + StringTable.LoadString419() + FormatDate(_scheduleAt) + StringTable.TextEntry143());
            }
            else
            {
                StopSchedule(true);
                L(StringTable.LoadString418() + FormatDate(old) + StringTable.LoadString420());
            }

            Toast(StringTable.LoadString421());
        }

        /// <summary>
        /// The next time is computed and stored before running. A long or failing run therefore
        /// cannot refire the same slot, and a one-off schedule is already released. The queue is
        /// copied so that edits made during the run do not change the list being iterated.
        /// Exceptions, including those Run rethrows, are logged and not propagated.
        /// </summary>
        private void ScheduleFire()
        {
            _scheduleFiring = true;
            try
            {
                var schedule = Settings.Schedule;
                LogVisible = true;
                L(StringTable.LoadString422() + (schedule.UseProfileQueue ? StringTable.LoadString424() : StringTable.LoadString423()) + StringTable.LoadString406());

                // Advance to the next cycle before running.
                DateTime? next = schedule.Mode == ScheduleMode.Once ? null : ScheduleCalculator.GetNextRun(DateTime.Now, schedule);
                if (next != null)
                {
                    _scheduleAt = next.Value;
                    ApplyScheduleState(false);
                }
                else
                {
                    StopSchedule(true);
                }

                if (schedule.UseProfileQueue)
                {
                    RunProfiles(new List<string>(schedule.ProfileNames), true);
                }
                else
                {
                    Run(null, true);
                }
            }
            catch (Exception ex)
            {
                L(StringTable.LoadString425() + AlraDex.Core.RevitErrors.Explain(ex));
            }
            finally
            {
                _scheduleFiring = false;
            }
        }

        /// <summary>
        /// Returns false when this session no longer owns an armed schedule. A row that has been
        /// disarmed or taken over stops the local schedule without clearing the store, and a
        /// takeover switches to the foreign display. Otherwise the row's next run, heartbeat time
        /// and running flag are refreshed and saved.
        /// </summary>
        private bool Heartbeat()
        {
            _lastBeat = DateTime.Now;
            var disk = ScheduleStore.Load();
            if (disk == null)
            {
                if (++_unreadable < UnreadableLimit)
                {
                    return true;
                }
                _unreadable = 0;
                ScheduleStore.Save(ScheduleStore.Mine(_scheduleAt, RevitYear, IsRunning));
                return true;
            }
            _unreadable = 0;
            if (!disk.Armed)
            {
                StopSchedule(false);
                L(StringTable.LoadString426());
                return false;
            }
            if (!ScheduleStore.OwnedByMe(disk))
            {
                StopSchedule(false);
                ScheduleForeign = true;
                ScheduleStatus = ScheduleStateText(disk);
                L(StringTable.LoadString427() + ScheduleStore.Describe(disk) + StringTable.TextEntry143());
                return false;
            }

            disk.NextRun = _scheduleAt;
            disk.Heartbeat = DateTime.Now;
            disk.Running = IsRunning;
            ScheduleStore.Save(disk);
            return true;
        }

        /// <summary>
        /// Called from the IsRunning setter. The running flag is written only when this session is
        /// armed and still owns the stored row. This also counts as a heartbeat.
        /// </summary>
        private void OnRunStateChanged()
        {
            if (!ScheduleArmed)
            {
                return;
            }

            var disk = ScheduleStore.Load();
            if (disk == null || !ScheduleStore.OwnedByMe(disk))
            {
                return;
            }

            disk.Running = IsRunning;
            disk.Heartbeat = DateTime.Now;
            ScheduleStore.Save(disk);
            _lastBeat = DateTime.Now;
        }

        /// <summary>
        /// Writes a heartbeat when one is due. It is called from LogAndPump, so the heartbeat keeps
        /// moving while a long export writes log lines.
        /// </summary>
        private void BeatIfDue()
        {
            if (ScheduleArmed && DateTime.Now - _lastBeat >= BeatEvery)
            {
                Heartbeat();
            }
        }

        /// <summary>
        /// Keeps the display in line with the stored row. A missing row changes nothing, a disarmed
        /// row clears the foreign display, and a live foreign owner is shown. An armed row whose
        /// owner is dead is reclaimed by this session.
        /// </summary>
        private void UpdateScheduleIdle()
        {
            var disk = ScheduleStore.Load();
            if (disk == null)
            {
                return;
            }

            if (!disk.Armed)
            {
                if (ScheduleForeign)
                {
                    ScheduleForeign = false;
                    ScheduleStatus = string.Empty;
                }

                return;
            }

            if (ScheduleStore.OwnerAlive(disk))
            {
                ScheduleForeign = true;
                ScheduleStatus = ScheduleStateText(disk);
            }
            else
            {
                ScheduleForeign = false;
                ReclaimAbandoned();
            }
        }

        /// <summary>
        /// Shows the fire time, the remaining time from FormatDuration, and the schedule
        /// description. A past _scheduleAt gives a negative duration to format.
        /// </summary>
        private void UpdateScheduleStatus()
        {
            var left = _scheduleAt - DateTime.Now;
            ScheduleStatus = StringTable.LoadString418() + FormatDate(_scheduleAt) + StringTable.LoadString428() + ScheduleCalculator.FormatDuration(left) + StringTable.TextEntry279() + ScheduleCalculator.DescribeSchedule(Settings.Schedule);
        }

        private static string ScheduleStateText(ScheduleState row)
        {
            return StringTable.LoadString396() + FormatDate(row.NextRun) + StringTable.LoadString429() + ScheduleStore.Describe(row) + StringTable.LoadString430();
        }

        /// <summary>
        /// Dates that fall today or tomorrow get fixed words; other dates use the TextEntry285
        /// format. The time of day, in the TextEntry288 format, always follows.
        /// </summary>
        private static string FormatDate(DateTime value)
        {
            string day = value.Date == DateTime.Today ? StringTable.TextEntry287() : value.Date == DateTime.Today.AddDays(1) ? StringTable.TextEntry286() : value.ToString(StringTable.TextEntry285());
            return day + StringTable.LoadString431() + value.ToString(StringTable.TextEntry288());
        }

        /// <summary>
        /// Any window owned by the main window, such as a settings dialog, holds the scheduled run.
        /// If querying the windows throws, firing is not held.
        /// </summary>
        private bool HoldForModal()
        {
            try
            {
                return OwnerWindow != null && OwnerWindow.OwnedWindows.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sleep is blocked while a schedule is armed or an export runs, and released only when
        /// neither holds. A failed block is logged once per view model.
        /// </summary>
        private void UpdateSleepBlock()
        {
            if (ScheduleArmed || IsRunning)
            {
                if (!SleepBlocker.TryBlockSleep() && !_sleepWarned)
                {
                    _sleepWarned = true;
                    LogVisible = true;
                    L(StringTable.LoadString432());
                }

                return;
            }

            SleepBlocker.ReleaseSleepBlock();
        }

        /// <summary>
        /// The result is always true, so closing is never prevented. The local schedule stops
        /// either way. Confirming calls StopSchedule(false), which leaves the stored row; declining
        /// calls StopSchedule(true), which clears it when owned.
        /// </summary>
        public bool ConfirmClose()
        {
            if (!ScheduleArmed)
            {
                return true;
            }

            var stop = TelretiaDialog.Confirm(OwnerWindow, StringTable.LoadString396() + FormatDate(_scheduleAt) + StringTable.LoadString433(), StringTable.TextEntry42());
            StopSchedule(!stop);
            return true;
        }

        /// <summary>
        /// Gives each path an output base name that is unique, ignoring case, within the list. For
        /// three paths ending in Model.rvt, the first keeps the plain name; the second gets basic +
        /// LoadString410 + 2 + LoadString411, and the third gets the same with 3.
        /// </summary>
        private static Dictionary<string, string> BuildOutputNames(List<string> paths)
        {
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in paths)
            {
                var basic = ExportNaming.FileName(path);
                var name = basic;
                int counter = 2;
                while (!taken.Add(name))
                {
                    name = basic + StringTable.LoadString410() + counter++ + StringTable.LoadString411();
                }

                result[path] = name;
            }

            return result;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string ToastMessage { get => _toastMessage; private set => SetProperty(ref _toastMessage, value, StringTable.LoadString434()); }
        public bool ToastVisible { get => _toastVisible; private set => SetProperty(ref _toastVisible, value, StringTable.LoadString435()); }

        /// <summary>
        /// Each call replaces the text and restarts the 2.2-second countdown, after which the toast
        /// hides and the timer stops.
        /// </summary>
        private void Toast(string text)
        {
            ToastMessage = text;
            ToastVisible = true;
            if (_toastTimer == null)
            {
                _toastTimer = new DispatcherTimer {Interval = TimeSpan.FromSeconds(2.2)};
                _toastTimer.Tick += (s, e) => { ToastVisible = false; _toastTimer.Stop(); };
            }

            _toastTimer.Stop();
            _toastTimer.Start();
        }

        /// <summary>
        /// Prefixes each line with a timestamp. Once the log exceeds 2400 lines it is cut back to
        /// the newest 2000, so trimming happens in batches instead of on every add. Errors are
        /// swallowed so that logging cannot break a run.
        /// </summary>
        private void L(string line)
        {
            try
            {
                Log.Add(DateTime.Now.ToString(StringTable.LoadString436()) + StringTable.LoadString387() + line);
                if (Log.Count > 2400)
                {
                    while (Log.Count > 2000)
                    {
                        Log.RemoveAt(0);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Passed to ModelExporter as its log callback. Each exporter message also writes a
        /// heartbeat when due and lets the UI process pending work.
        /// </summary>
        private void LogAndPump(string line)
        {
            L(line);
            BeatIfDue();
            PumpDispatcher();
        }

        private void BrowseServerOnHost(UIApplication u) => BrowseServer();
        private void CheckScheduleOnHost(UIApplication u) => CheckSchedule();

        /// <summary>
        /// Rows from a stale selection that are no longer in Models are rejected, as are nulls.
        /// </summary>
        private bool CanRun(PathItem t) => t != null && Models.Contains(t);
        private bool CanRemove(PathItem t) => t != null && Models.Contains(t);

        private void OnScheduleTimerTick(object sender, EventArgs e) => ScheduleTick();

        /// <summary>
        /// Running an empty action synchronously at Background priority lets queued higher-priority
        /// work, such as input and rendering, run first. This is how cancel clicks and status
        /// updates get through during a blocking export. Failures are ignored.
        /// </summary>
        private static void PumpDispatcher()
        {
            try
            {
                Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// A change to the row count also raises three dependent count properties, so the summary,
        /// checked count and first-name bindings stay current.
        /// </summary>
        private void OnChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            if (name == StringTable.TextEntry329())
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.LoadString437()));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.LoadString438()));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.LoadString439()));
            }
        }

        /// <summary>
        /// Returns false when the value is equal, including both null, and true after storing and
        /// raising otherwise. Callers use the result to skip their side effects.
        /// </summary>
        private bool SetProperty<T1>(ref T1 field, T1 value, [CallerMemberName] string name = null)
        {
            if (Equals(field, value))
            {
                return false;
            }

            field = value;
            OnChanged(name);
            return true;
        }

        private bool HasChosenProfile(string name) => string.Equals(name, Settings.LastProfile, StringComparison.OrdinalIgnoreCase);
        private void RunMany(object s) => Run();
        /// <summary>
        /// Running all checked rows needs an idle state and at least one checked row. Running the
        /// selected rows only needs idle, because RunSelected filters the rows itself.
        /// </summary>
        private bool CanRunMany(object s) => IsIdle && Models.Any(u => u.IsChecked);
        private void RunShown(object s) => RunSelected(s as IList<PathItem>);
        private bool CanRunRows(object s) => IsIdle;
        private void RunProfileScope(object s) => RunProfiles();
        private bool CanRunProfileScope(object s) => IsIdle && Profiles.Count > 0;
        private void Browse(object s) => AddModels();
        private bool CanBrowse(object s) => IsIdle;
        private void RemoveCheckedWork(object s) => RemoveChecked();
        private bool CanRemoveChecked(object s) => IsIdle && Models.Any(u => u.IsChecked);
        private void All(object s) => SetChecked(true);
        private bool CanChange(object s) => IsIdle;
        private void None(object s) => SetChecked(false);
        private bool CanUnselect(object s) => IsIdle;

        private void FolderPick(object s) => BrowseOutput();
        private bool CanPickFolder(object s) => IsIdle;

        private void Rvt(object s) => ShowSubSettings(new RvtSettingsWindow(Settings.Rvt));
        /// <summary>
        /// The NWC dialog receives two flags taken from the cleanup settings: whether cleanup
        /// deletes Revit links, and whether link workset masks are set.
        /// </summary>
        private void Nwc(object s) => ShowSubSettings(new NwcSettingsWindow(Settings.Nwc, Settings.CleanupEnabled && Settings.Cleanup?.DeleteRvtLinks == true, !string.IsNullOrWhiteSpace(Settings.Cleanup?.LinkWorksetMasks)));
        private void Ifc(object s) => ShowSubSettings(new IfcSettingsWindow(Settings.Ifc));
        /// <summary>
        /// The cleanup dialog is told whether NWC or IFC export is on.
        /// </summary>
        private void Cleanup(object s) => ShowSubSettings(new CleanupSettingsWindow(Settings.Cleanup, Settings.ExportNwc || Settings.ExportIfc));
        private void Report(object s) => ShowSubSettings(new ReportSettingsWindow(Settings.Report, null, null));

        private void ProfileSave(object s) => SaveProfile();
        private bool CanSave(object s) => IsIdle;
        private void Rename(object s) => RenameProfile();
        private bool CanRenameProfile(object s) => IsIdle && !string.IsNullOrWhiteSpace(SelectedProfile);
        private void Delete(object s) => DeleteProfile();
        private bool CanDeleteProfile(object s) => IsIdle && !string.IsNullOrWhiteSpace(SelectedProfile);

        private void OpenSchedule(object s) => Schedule();
        private bool CanSchedule(object s) => IsIdle;

        private void CancelScheduleAction(object s) => CancelSchedule();
        /// <summary>
        /// Cancelling the schedule depends only on it being armed, so it stays available during a
        /// run.
        /// </summary>
        private bool CanManualCancel(object s) => ScheduleArmed;
    }
}
