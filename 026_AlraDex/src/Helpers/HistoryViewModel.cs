/*
 * Backs the model history panel: it reads change records from the database on a background task
 * and merges them into Rows on the UI thread. Reload turns the current filter properties into a
 * HistoryFilter, runs the schema check until one load succeeds, then reads entries, user names and
 * categories; Apply shows the result, refreshes the filter lists and then either runs a queued
 * reload or arms the reload timer. Model changes, recorder writes and Revit pings feed the
 * RefreshScheduler, whose WantAt time drives quiet reloads. IsBusy keeps loads from overlapping,
 * and a non-quiet request made during a load is replayed once that load ends. Attach subscribes to
 * the recorder and loads; Detach stops all further work.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core.Db;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.ModelHistory.Models;

namespace Helpers
{
    public partial class HistoryViewModel : INotifyPropertyChanged, IWatchesModel, IHistoryPanel, IFollowsRevit
    {
        private const string DialogTitle = "AlraDex: История модели";

        /// <summary>
        /// Lower bound on the reload timer interval: a WantAt that is near or already past gives a
        /// 50 ms wait instead of a zero or negative interval.
        /// </summary>
        private static readonly TimeSpan MinWait = TimeSpan.FromMilliseconds(50);

        private readonly UIDocument _uidoc;
        private readonly Document _doc;

        private readonly DispatcherTimer _toastTimer;

        private HistorySettings _settings;
        private bool _isWorkshared;

        /// <summary>
        /// Dispatcher of the constructing thread; OnRecorderWritten posts recorder notifications to
        /// it.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Keeps Attach from subscribing to Recorder.Written twice and lets Detach unsubscribe only
        /// when subscribed.
        /// </summary>
        private bool _hearsRecorder;

        /// <summary>
        /// Decides when the next quiet reload is due; its WantAt is read by SchedulePendingReload
        /// and CheckPendingReload.
        /// </summary>
        private readonly RefreshScheduler _plan = new RefreshScheduler(Recorder.FlushEvery);

        private DispatcherTimer _reloadTimer;

        /// <summary>
        /// Set when a non-quiet reload is asked for while a load runs; Apply then starts one more
        /// full reload.
        /// </summary>
        private bool _again;
        /// <summary>
        /// Becomes true after the first successful load that ran Schema.Ensure, so later loads skip
        /// the schema check.
        /// </summary>
        private bool _schemaOk;
        /// <summary>
        /// Set by Detach; once set, reloads, Apply's result handling, ModelChanged and timer ticks
        /// all return early.
        /// </summary>
        private bool _closed;

        /// <summary>
        /// True while RefreshFilterSets merges the filter lists; during that window a null assigned
        /// to UserFilter or CategoryFilter is ignored instead of clearing the filter and reloading.
        /// </summary>
        private bool _syncingFilters;

        private bool _isBusy;
        private string _statusText = ca.cn.p();

        private bool _reading;

        private bool _noRecords;

        /// <summary>
        /// Number of days back to load; 0 means no lower time bound.
        /// </summary>
        private int _period = 7;
        private ChangeKind? _action;
        private string _user;
        private string _category;

        /// <summary>
        /// Parsed only when Reload runs; editing it does not start a load by itself.
        /// </summary>
        private string _elementIdText = string.Empty;

        // Своя только этому файлу - по умолчанию; снять флажок - увидишь все.
        private bool _onlyThisModel = true;

        private string _toastMessage;
        private bool _toastVisible;

        /// <summary>
        /// uidoc may be null; then _doc is null and the document is treated as not workshared.
        /// </summary>
        public HistoryViewModel(UIDocument uidoc)
        {
            _uidoc = uidoc;
            _doc = uidoc?.Document;
            _isWorkshared = IsDocumentWorkshared(_doc);

            _settings = HistorySettings.Load();

            Rows = new ObservableCollection<HistoryRow>();
            Users = new ObservableCollection<string>();
            Categories = new ObservableCollection<string>();

            // Values are days and feed _period; 0 is the no-limit choice.
            PeriodOptions = new List<DisplayItem<int>>
            {
                new DisplayItem<int>(1, ca.cn.q()),
                new DisplayItem<int>(7, ca.cn.r()),
                new DisplayItem<int>(30, ca.cn.s()),
                new DisplayItem<int>(90, ca.cn.t()),
                new DisplayItem<int>(0, ca.cn.u()),
            };
            ActionOptions = new List<DisplayItem<ChangeKind?>>
            {
                new DisplayItem<ChangeKind?>(null, ca.cn.v()),
                new DisplayItem<ChangeKind?>(ChangeKind.Added, ca.cn.w()),
                new DisplayItem<ChangeKind?>(ChangeKind.Modified, ca.cn.x()),
                new DisplayItem<ChangeKind?>(ChangeKind.Deleted, ca.cn.y()),
            };

            ShowCommand = new DelegateCommand(Show, null);
            IsolateCommand = new DelegateCommand(Isolate, null);
            // Select all is enabled only while at least one row can be shown, refresh only while
            // no load runs, export only when there are rows.
            SelectAllCommand = new DelegateCommand(SelectAll, _ => Rows.Any(r => r.CanShow));
            RefreshCommand = new UiCommand(_ => Refresh(), _ => !IsBusy);
            SettingsCommand = new UiCommand(_ => OpenSettings(), null);
            ExportCommand = new UiCommand(_ => Export(), _ => Rows.Count > 0);

            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            _toastTimer.Tick += (_, __) =>
            {
                _toastTimer.Stop();
                ToastVisible = false;
            };

            // These two names both filter the query when OnlyThisModel is on and decide, in Wrap,
            // whether a row belongs to this document.
            ModelName = Recorder.FileName(_doc);
            LocalModelName = Recorder.LocalPath(_doc, ModelName);

            _dispatcher = Dispatcher.CurrentDispatcher;
        }

        public Window OwnerWindow { get; set; }

        public ObservableCollection<HistoryRow> Rows { get; }

        public ObservableCollection<string> Users { get; }
        public ObservableCollection<string> Categories { get; }

        public List<DisplayItem<int>> PeriodOptions { get; }
        public List<DisplayItem<ChangeKind?>> ActionOptions { get; }

        public ICommand RefreshCommand { get; }
        public ICommand SettingsCommand { get; }
        public ICommand ShowCommand { get; }
        public ICommand IsolateCommand { get; }
        public ICommand SelectAllCommand { get; }
        public ICommand ExportCommand { get; }

        /// <summary>
        /// Имя модели, под которым её пишут во все записи.
        /// </summary>
        public string ModelName { get; }
        public string LocalModelName { get; }

        /// <summary>
        /// Строка подключения заполнена в настройках.
        /// </summary>
        public bool IsConfigured => _settings != null && _settings.Connection.IsFilled;
        public bool IsNotConfigured => !IsConfigured;

        private bool IsWorkshared => _isWorkshared;

        /// <summary>
        /// Any exception while reading IsWorkshared counts as not workshared.
        /// </summary>
        private static bool IsDocumentWorkshared(Document doc)
        {
            try { return doc != null && doc.IsWorkshared; }
            catch { return false; }
        }

        /// <summary>
        /// Checks run in order and the first failing one gives the text; only a configured,
        /// enabled, workshared model with a running recorder shows the session count and, if
        /// present, the last error.
        /// </summary>
        public string RecorderState
        {
            get
            {
                if (!IsConfigured) return ca.cn.u();
                if (!_settings.Enabled) return ca.cn.z();
                if (!IsWorkshared) return ca.cn.A();

                Recorder rec = Recorder.Instance;
                if (!rec.Enabled) return ca.cn.B();

                string text = ca.cn.C() + rec.WrittenThisSession + ca.cn.D();
                if (!string.IsNullOrEmpty(rec.LastError)) text = text + ca.cn.E() + rec.LastError;
                return text;
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                // Besides IsBusy, a change also raises the property name returned by ca.cn.F().
                if (Set(ref _isBusy, value))
                {
                    OnPropertyChanged(ca.cn.F());
                }
            }
        }
        public bool IsNotBusy => !_isBusy;

        public bool Reading => _reading;

        public bool ShowNoBase => !_reading && IsNotConfigured;

        public bool ShowNoRecords => !_reading && IsConfigured && _noRecords;

        /// <summary>
        /// Updates the reading and empty-result flags together and raises the three overlay
        /// properties that depend on them; IsBusy is not touched here.
        /// </summary>
        private void SetBusy(bool reading, bool noRecords)
        {
            _reading = reading;
            _noRecords = noRecords;
            OnPropertyChanged(nameof(Reading));
            OnPropertyChanged(nameof(ShowNoBase));
            OnPropertyChanged(nameof(ShowNoRecords));
        }

        public string StatusText
        {
            get => _statusText;
            private set => Set(ref _statusText, value);
        }

        public int Period
        {
            get => _period;
            // Set returns false when the value is unchanged, so reselecting the same period does
            // not reload.
            set { if (Set(ref _period, value)) Reload(); }
        }

        public ChangeKind? ActionFilter
        {
            get => _action;
            set { if (Set(ref _action, value)) Reload(); }
        }

        public string UserFilter
        {
            get => _user;
            set
            {
                // Ignores the null that arrives while the list is being rebuilt, so the chosen
                // user survives the merge.
                if (_syncingFilters && value == null) return;

                if (Set(ref _user, value)) Reload();
            }
        }

        public string CategoryFilter
        {
            get => _category;
            set
            {
                if (_syncingFilters && value == null) return;

                if (Set(ref _category, value)) Reload();
            }
        }

        public string ElementIdText
        {
            get => _elementIdText;
            set => Set(ref _elementIdText, value);
        }

        public bool OnlyThisModel
        {
            get => _onlyThisModel;
            set { if (Set(ref _onlyThisModel, value)) Reload(); }
        }

        public string ToastMessage
        {
            get => _toastMessage;
            private set => Set(ref _toastMessage, value);
        }

        public bool ToastVisible
        {
            get => _toastVisible;
            private set => Set(ref _toastVisible, value);
        }

        /// <summary>
        /// Stopping before starting restarts the 2.5 s countdown, so each new message stays visible
        /// for the full time.
        /// </summary>
        private void ShowToast(string message)
        {
            ToastMessage = message;
            ToastVisible = true;

            _toastTimer.Stop();
            _toastTimer.Start();
        }

        /// <summary>
        /// Subscribes at most once and never after Detach; the Reload call returns at once when
        /// detached.
        /// </summary>
        public void Attach()
        {
            if (!_hearsRecorder && !_closed)
            {
                Recorder.Instance.Written += OnRecorderWritten;
                _hearsRecorder = true;
            }
            Reload();
        }

        public void Reload()
        {
            Reload(false);
        }

        /// <summary>
        /// Quiet reloads come from timers and Revit pings: when busy they are dropped instead of
        /// queued, they keep existing rows on error and they do not show the reading status.
        /// </summary>
        private void Reload(bool quiet)
        {
            if (_closed) return;

            if (IsBusy)
            {
                if (!quiet) _again = true;
                return;
            }

            // Settings are re-read on each load so changes saved elsewhere take effect.
            _settings = HistorySettings.Load();
            OnPropertyChanged(nameof(IsConfigured));
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(RecorderState));

            if (!IsConfigured)
            {
                // A quiet reload without a connection leaves rows and flags as they are and only
                // re-raises the overlays.
                if (quiet) { SetBusy(_reading, _noRecords); return; }

                Rows.Clear();
                StatusText = ca.cn.G();
                SetBusy(false, false);
                return;
            }

            // With OnlyThisModel off both names stay null; Limit keeps its default of 5000.
            HistoryFilter filter = new HistoryFilter
            {
                ModelName    = OnlyThisModel ? ModelName : null,
                LocalModelName = OnlyThisModel ? LocalModelName : null,

                UserName = _user,
                Category = _category,
                Action = _action
            };

            // With _period 7 the range starts seven days before now; with 0 FromUtc stays null.
            if (_period > 0) filter.FromUtc = DateTime.UtcNow.AddDays(-_period);

            // " 123 " filters by element 123; empty text, "abc", "0" or "-5" add no element
            // filter.
            if (long.TryParse((_elementIdText ?? string.Empty).Trim(), out long elementId) && elementId > 0)
                filter.ElementId = elementId;

            _plan.MarkLoadStarted(DateTime.UtcNow);

            // Stops a pending tick during the load; Apply reschedules afterwards.
            if (_reloadTimer != null) _reloadTimer.Stop();
            IsBusy = true;
            if (!quiet)
            {
                StatusText = ca.cn.H();
                SetBusy(true, _noRecords);
            }

            DbSettings connection = _settings.Connection;
            // Copied into locals so the background task does not read these fields.
            bool checkSchema = !_schemaOk;
            Dispatcher handler = Dispatcher.CurrentDispatcher;

            Task.Run(() =>
            {
                List<HistoryEntry> entries = null;
                List<string> users = null;
                List<string> categories = null;
                string error = null;

                // An exception from any of the calls becomes the error text, and Apply then
                // ignores any lists that were already filled.
                try
                {
                    if (checkSchema)
                    {
                        AlraDex.Core.Db.Schema.Ensure(connection);
                    }

                    entries    = History.Read(filter);
                    users      = History.UserNames(filter);
                    categories = History.Categories(filter, _settings.AlraDexCategories);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }

                // Invoke is synchronous, so the worker thread waits until Apply has run on the UI
                // thread.
                handler.Invoke(() => Apply(quiet, filter, entries, users, categories, error, checkSchema));
            });
        }

        private void Apply(bool quiet, HistoryFilter filter, List<HistoryEntry> entries, List<string> users,
                           List<string> categories, string error, bool schemaChecked)
        {
            // IsBusy is cleared before the closed check, so the flag is reset even after Detach.
            IsBusy = false;
            if (_closed) return;

            if (error != null)
            {
                // A quiet failure keeps the shown rows and the current empty flag; a full reload
                // clears them.
                if (quiet)
                {
                    StatusText = ca.cn.I() + error;
                }
                else
                {
                    Rows.Clear();
                    StatusText = ca.cn.J() + error;
                }
                SetBusy(false, quiet && _noRecords);
            }
            else
            {
                if (schemaChecked)
                {
                    _schemaOk = true;
                }

                // Merge gets the row key, the entry key and Wrap to build rows for new entries.
                Rows.Merge(
                    entries,
                    r => r.Entry.Id,
                    e => e.Id,
                    Wrap,
                    null);

                RefreshFilterSets(users, categories);

                SetBusy(false, Rows.Count == 0);
                // A count equal to filter.Limit gets an extra suffix: 5000 entries gets it, 4999
                // does not.
                StatusText = entries.Count == 0
                    ? ca.cn.K()
                    : ca.cn.L() + entries.Count + (entries.Count >= filter.Limit ? ca.cn.M() : string.Empty);
                OnPropertyChanged(nameof(RecorderState));
            }

            // Makes command CanExecute checks that depend on IsBusy and Rows run again.
            CommandManager.InvalidateRequerySuggested();

            // A queued request replays as a full reload; otherwise the scheduler's next due time
            // is armed.
            if (_again)
            {
                _again = false;
                Reload(false);
            }
            else
            {
                SchedulePendingReload();
            }
        }

        private void RefreshFilterSets(List<string> users, List<string> categories)
        {
            _syncingFilters = true;
            try
            {
                SyncFilterSet(Users, users, _user);
                SyncFilterSet(Categories, categories, _category);
            }
            finally
            {
                _syncingFilters = false;
            }

            // Raised after the lists are rebuilt so bound selectors pick up the kept selection.
            OnPropertyChanged(nameof(UserFilter));
            OnPropertyChanged(nameof(CategoryFilter));
        }

        /// <summary>
        /// Builds a list headed by null, then distinct non-empty values in ordinal order of
        /// arrival, and adds the current selection if the query did not return it. Example: sets
        /// ["a", "b", "a", ""] with current "c" gives [null, "a", "b", "c"].
        /// </summary>
        private static void SyncFilterSet(ObservableCollection<string> target, List<string> sets, string current)
        {
            List<string> wanted = new List<string> { null };
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

            foreach (string set in sets ?? new List<string>())
            {
                if (string.IsNullOrEmpty(set)) continue;
                if (seen.Add(set)) wanted.Add(set);
            }

            if (!string.IsNullOrEmpty(current) && seen.Add(current)) wanted.Add(current);

            target.Merge<string>(wanted);
        }

        /// <summary>
        /// Re-checks workshared state, then feeds the scheduler only when own edits are being
        /// recorded or the whole model changed, passing the recorder's unsent flag and last write
        /// time, and arms the timer.
        /// </summary>
        public void ModelChanged(ModelChange change)
        {
            if (change == null || _closed) return;

            bool wasWorkshared = IsDocumentWorkshared(_doc);
            if (wasWorkshared != _isWorkshared)
            {
                _isWorkshared = wasWorkshared;
                OnPropertyChanged(nameof(RecorderState));
            }

            if (!IsConfigured) return;

            bool own = WriteOwnEdits();
            if (!own && !change.Whole) return;

            Recorder recorder = Recorder.Instance;

            _plan.Update(DateTime.UtcNow, change.Whole, own, recorder.HasUnsent, recorder.LastWrittenUtc);

            SchedulePendingReload();
        }

        public WatchMode WatchMode => WatchMode.OnDemand;

        public bool WatchOwnEdits => false;

        /// <summary>
        /// Same test ModelChanged applies before updating the scheduler.
        /// </summary>
        public bool IsRelevantChange(ModelChange change)
        {
            return change != null
                   && !_closed
                   && (change.Whole || WriteOwnEdits());
        }

        /// <summary>
        /// Only returned pings count; they are skipped while busy or unconfigured, and a quiet
        /// reload starts once the scheduler says it is due.
        /// </summary>
        public void RevitChanged(MvRevitPing ping)
        {
            if (ping == null || !ping.Returned) return;
            if (_closed || IsBusy || !IsConfigured) return;

            if (_plan.IsDue(DateTime.UtcNow)) Reload(true);
        }

        public void Detach()
        {
            _closed = true;

            if (_reloadTimer != null) _reloadTimer.Stop();

            if (!_hearsRecorder) return;
            Recorder.Instance.Written -= OnRecorderWritten;
            _hearsRecorder = false;
        }

        /// <summary>
        /// Recorder.Written may be raised off the UI thread, so the handler is posted to the saved
        /// dispatcher; any exception from posting is swallowed.
        /// </summary>
        private void OnRecorderWritten()
        {
            try { _dispatcher.BeginInvoke(new Action(Recorder_Written)); }
            catch { }
        }

        private void Recorder_Written()
        {
            if (_closed) return;
            // Tells the scheduler a recorder write was flushed, then rearms the timer from the new
            // WantAt.
            _plan.FlushPendingWrite(DateTime.UtcNow);
            SchedulePendingReload();
        }

        /// <summary>
        /// Own edits reach the database only when a connection is set, history is enabled, the
        /// model is workshared and the recorder is enabled.
        /// </summary>
        private bool WriteOwnEdits()
        {
            return IsConfigured && _settings.Enabled && _isWorkshared && Recorder.Instance.Enabled;
        }

        /// <summary>
        /// Creates the timer on first use, always stops it, and restarts it only when a reload is
        /// wanted. Example: WantAt 2 s ahead gives a 2 s interval; 10 ms ahead or already past
        /// gives 50 ms.
        /// </summary>
        private void SchedulePendingReload()
        {
            if (_reloadTimer == null)
            {
                _reloadTimer = new DispatcherTimer();
                _reloadTimer.Tick += (_, __) => CheckPendingReload();
            }

            _reloadTimer.Stop();

            if (_closed || _plan.WantAt == null) return;

            TimeSpan wait = _plan.WantAt.Value - DateTime.UtcNow;
            _reloadTimer.Interval = wait > MinWait ? wait : MinWait;
            _reloadTimer.Start();
        }

        /// <summary>
        /// While a load runs the tick ends without rescheduling, since Apply rearms the timer; an
        /// early tick waits out the rest.
        /// </summary>
        private void CheckPendingReload()
        {
            _reloadTimer.Stop();

            if (_closed || _plan.WantAt == null) return;
            if (IsBusy) return;

            if (DateTime.UtcNow < _plan.WantAt.Value)
            {
                SchedulePendingReload();
                return;
            }

            Reload(true);
        }

        private bool IsDocumentElement(HistoryEntry entry)
        {
            return entry != null && ModelNames.Matches(entry.ModelName, ModelName, LocalModelName);
        }

        // ===== служебное ============================================

        private static ElementId ToId(long id) => new ElementId((int)id);

        /// <summary>
        /// Any exception from GetElement counts as the element not existing.
        /// </summary>
        private bool ElementExists(ElementId id)
        {
            try { return _doc.GetElement(id) != null; }
            catch { return false; }
        }

        private void StartRecorder(UIApplication app)
        {
            Recorder.Instance.Start();
            OnPropertyChanged(nameof(RecorderState));
        }

        private void Show(object o) => ShowElement(o as HistoryRow, false);
        private void Isolate(object o) => ShowElement(o as HistoryRow, true);
        private void SelectAll(object o) => ShowVisible();
        private void Refresh() => Reload(false);
        private void Export() => ExportVisible();

        /// <summary>
        /// Marks each row with whether its entry's model name matches this document.
        /// </summary>
        private HistoryRow Wrap(HistoryEntry entry)
        {
            return new HistoryRow(entry, IsDocumentElement(entry));
        }

        // ===== INotifyPropertyChanged ===============================

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Returns whether the value changed; setters use it to raise notifications and reload only
        /// on a real change.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }
    }
}
