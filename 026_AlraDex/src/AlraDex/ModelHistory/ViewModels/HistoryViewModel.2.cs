/*
 * Reads the edit history of the open Revit model from the history database on a background task,
 * then applies the result on the window's thread. Filter setters and the Refresh command call
 * Load, which takes a snapshot of the filters into a HistoryFilter, marks the reload plan as
 * started and sets IsBusy. It then reads the schema, the entries and the distinct user and
 * category lists in Task.Run and posts LoadDone back through the dispatcher. LoadDone merges rows
 * and filter lists in place, then either repeats a request that came in while busy or calls Arm to
 * schedule the next quiet reload from the plan's WantAt. Model changes, Revit returning control
 * and the recorder's Written event all feed _plan and re-arm the timer. Opened subscribes to the
 * recorder, and Closed sets _closed, which every later callback checks first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using ChangeTracking;
using HistoryAction = ChangeTracking.ChangeKind;
using AlraDex.Core;
using AlraDex.Core.Db;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.ModelHistory.Models;
using AlraDex.ModelHistory.Services;
using AlraDex.ModelHistory.Views;

namespace AlraDex.ModelHistory.ViewModels
{
    /// <summary>
    /// Лента правок текущей модели из базы истории: фильтры, показ элементов в Revit, выгрузка в CSV.
    /// История записывается только в моделях с совместной работой (см. <see cref="HistoryRecorder"/>).
    /// </summary>
    public class HistoryViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance, IFollowsRevit
    {
        /// <summary>
        /// Caption for every message box this class shows.
        /// </summary>
        private const string DialogTitle = "AlraDex: История модели";

        // Нижняя граница интервала таймера перечитывания.
        private static readonly TimeSpan MinWait = TimeSpan.FromMilliseconds(50d);

        private readonly UIDocument _uidoc;
        /// <summary>
        /// Null when no UIDocument was given; ReadWorkshared then reports false.
        /// </summary>
        private readonly Document _doc;

        /// <summary>
        /// Cached workshared flag, read in the constructor and re-read on each ModelChanged.
        /// </summary>
        private bool _isWorkshared;
        /// <summary>
        /// Captured in the constructor so that RecorderWrote always runs on the window's thread,
        /// whichever thread raised the recorder's Written event.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Decides when the feed should be re-read (WantAt), using the recorder's flush interval
        /// and the Started, Delivered, Written and Returned calls made below.
        /// </summary>
        private readonly HistoryReloadPlan _plan = new HistoryReloadPlan(HistoryRecorder.FlushEvery);
        /// <summary>
        /// Hides the toast 2.5 seconds after the last Toast call.
        /// </summary>
        private readonly DispatcherTimer _toastTimer;
        /// <summary>
        /// Reloaded from storage at every Load and after the settings dialog is accepted.
        /// </summary>
        private HistorySettings _settings;
        /// <summary>
        /// Created lazily by Arm and reused for every later schedule.
        /// </summary>
        private DispatcherTimer _reloadTimer;
        /// <summary>
        /// Set when a user-initiated Load arrives while a read is running; LoadDone then runs Load
        /// once more instead of arming the timer.
        /// </summary>
        private bool _again;
        /// <summary>
        /// Set only after a successful read that included the schema check, so EnsureSchema runs
        /// once until the settings change and reset it.
        /// </summary>
        private bool _schemaOk;
        /// <summary>
        /// Set by Closed; every event handler, timer tick and LoadDone returns early once it is
        /// true.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// True only while MergeFilters rebuilds the ComboBox lists, so the null the ComboBox
        /// pushes during the rebuild does not clear the user's filter.
        /// </summary>
        private bool _syncingFilters;
        private bool _isBusy;
        /// <summary>
        /// _reading and _noRecords are written only through EmptyChanged and drive the empty-state
        /// banners.
        /// </summary>
        private bool _reading;
        private bool _noRecords;
        private string _statusText = "Нажмите «Обновить», чтобы загрузить историю.";
        /// <summary>
        /// Period in days; 0 means no lower time bound.
        /// </summary>
        private int _period = 7;
        private HistoryAction? _action;
        private string _user;
        private string _category;
        /// <summary>
        /// Not applied when typed; the next Load parses it.
        /// </summary>
        private string _elementIdText = string.Empty;
        private bool _onlyThisModel = true;
        private string _toastMessage;
        private bool _toastVisible;
        /// <summary>
        /// Prevents a second subscription to the recorder if Opened is called again.
        /// </summary>
        private bool _hearsRecorder;

        public HistoryViewModel(UIDocument uidoc)
        {
            _uidoc = uidoc;
            _doc = uidoc == null ? null : uidoc.Document;
            // Read once here; ModelChanged refreshes it because worksharing can be enabled while
            // the model is open.
            _isWorkshared = ReadWorkshared(_doc);
            _settings = HistorySettings.Load();

            Rows = new ObservableCollection<HistoryRow>();
            Users = new ObservableCollection<string>();
            Categories = new ObservableCollection<string>();

            // Values are days as used by Load; the 0 option leaves FromUtc unset, so the whole
            // history is read.
            PeriodOptions = new List<Option<int>>
            {
                new Option<int>(1, "за сутки"),
                new Option<int>(7, "за неделю"),
                new Option<int>(30, "за месяц"),
                new Option<int>(90, "за три месяца"),
                new Option<int>(0, "за всё время"),
            };

            // The null option means the action filter is off.
            ActionOptions = new List<Option<HistoryAction?>>
            {
                new Option<HistoryAction?>(null, "любое действие"),
                new Option<HistoryAction?>(HistoryAction.Added, "добавлен"),
                new Option<HistoryAction?>(HistoryAction.Modified, "изменён"),
                new Option<HistoryAction?>(HistoryAction.Deleted, "удалён"),
            };

            ShowCommand = new RelayCommand(o => Show(o as HistoryRow, false));
            IsolateCommand = new RelayCommand(o => Show(o as HistoryRow, true));
            // Select all and export are available only when the feed has rows.
            SelectAllCommand = new RelayCommand(_ => SelectShown(), _ => Rows.Count > 0);

            // Refresh is disabled while a read runs; LoadDone calls InvalidateRequerySuggested so
            // the button re-enables.
            RefreshCommand = new UiCommand(_ => Load(), _ => !IsBusy);
            SettingsCommand = new UiCommand(_ => OpenSettings());
            ExportCommand = new UiCommand(_ => Export(), _ => Rows.Count > 0);

            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            _toastTimer.Tick += (s, e) => { _toastTimer.Stop(); ToastVisible = false; };

            ModelName = HistoryRecorder.GetModelName(_doc);
            // The dispatcher of the thread that constructs the view model, which is expected to be
            // the window's thread.
            _dispatcher = Dispatcher.CurrentDispatcher;
        }

        /// <summary>Окно, чтобы диалоги и настройки открывались поверх него.</summary>
        public Window OwnerWindow { get; set; }

        // ----- данные ------------------------------------------------------------------

        public ObservableCollection<HistoryRow> Rows { get; }
        public ObservableCollection<string> Users { get; }
        public ObservableCollection<string> Categories { get; }

        public List<Option<int>> PeriodOptions { get; }
        public List<Option<HistoryAction?>> ActionOptions { get; }

        public ICommand RefreshCommand { get; }
        public ICommand SettingsCommand { get; }
        public ICommand ShowCommand { get; }
        public ICommand IsolateCommand { get; }
        public ICommand SelectAllCommand { get; }
        public ICommand ExportCommand { get; }

        public string ModelName { get; }

        // ----- подключение --------------------------------------------------------------

        public bool IsConfigured
        {
            // A connection counts as configured only when settings exist and the connection
            // reports IsFilled.
            get { return _settings != null && _settings.Connection.IsFilled; }
        }

        public bool IsNotConfigured
        {
            get { return !IsConfigured; }
        }

        /// <summary>Совместная работа в модели, как её видели в последний раз.</summary>
        private bool IsWorkshared
        {
            get { return _isWorkshared; }
        }

        /// <summary>Ошибка чтения считается моделью без совместной работы.</summary>
        private static bool ReadWorkshared(Document doc)
        {
            try
            {
                // Any exception from the Revit API while reading the flag is treated as a
                // non-workshared model.
                return doc != null && doc.IsWorkshared;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Что пишет рекордер и почему он именно так.</summary>
        public string RecorderState
        {
            get
            {
                // The checks run in this order and the first one that fails gives the message. For
                // example, with recording disabled in settings, the workshared state is never
                // looked at.
                if (!IsConfigured) return "Подключение к базе не настроено.";
                if (!_settings.Enabled) return "Запись истории выключена в настройках.";
                if (!IsWorkshared)
                    return "Эта модель без совместной работы: история её правок не записывается. "
                        + "Запись идёт только в моделях с рабочими наборами.";

                var recorder = HistoryRecorder.Instance;
                // The settings allow recording, but the running recorder is still off.
                if (!recorder.Enabled) return "Запись включится после перезапуска Revit.";

                var state = "Запись идёт. За этот сеанс записано событий: " + recorder.WrittenThisSession + ".";
                if (!String.IsNullOrEmpty(recorder.LastError)) state += " Последняя ошибка: " + recorder.LastError;
                return state;
            }
        }

        // ----- состояния ----------------------------------------------------------------

        public bool IsBusy
        {
            get { return _isBusy; }
            private set
            {
                // IsNotBusy is raised only when IsBusy actually changed value.
                if (!Set(ref _isBusy, value)) return;
                OnChanged("IsNotBusy");
            }
        }

        public bool IsNotBusy { get { return !_isBusy; } }

        public bool Reading { get { return _reading; } }

        /// <summary>
        /// Both banners stay hidden while a read is in progress.
        /// </summary>
        public bool ShowNoBase { get { return !_reading && IsNotConfigured; } }

        public bool ShowNoRecords { get { return !_reading && IsConfigured && _noRecords; } }

        /// <summary>
        /// Always raises all three notifications, even with unchanged values; the quiet branch of
        /// Load relies on this to refresh the banners after IsConfigured changed.
        /// </summary>
        private void EmptyChanged(bool reading, bool noRecords)
        {
            _reading = reading;
            _noRecords = noRecords;
            OnChanged("Reading");
            OnChanged("ShowNoBase");
            OnChanged("ShowNoRecords");
        }

        public string StatusText
        {
            get { return _statusText; }
            private set { Set(ref _statusText, value); }
        }

        // ----- фильтры -------------------------------------------------------------------

        public int Period
        {
            get { return _period; }
            // Period, ActionFilter and OnlyThisModel reload only on a real change, because Set
            // returns false for an equal value.
            set { if (Set(ref _period, value)) Load(); }
        }

        public HistoryAction? ActionFilter
        {
            get { return _action; }
            set { if (Set(ref _action, value)) Load(); }
        }

        public string UserFilter
        {
            get { return _user; }
            set
            {
                // Пока списки фильтров пересобираются, ComboBox сбрасывает выбор в null — это не выбор пользователя.
                if (_syncingFilters && value == null) return;
                if (!Set(ref _user, value)) return;
                Load();
            }
        }

        public string CategoryFilter
        {
            get { return _category; }
            set
            {
                if (_syncingFilters && value == null) return;
                if (!Set(ref _category, value)) return;
                Load();
            }
        }

        public string ElementIdText
        {
            get { return _elementIdText; }
            // Does not trigger a reload; the id is picked up by the next Load.
            set { Set(ref _elementIdText, value); }
        }

        public bool OnlyThisModel
        {
            get { return _onlyThisModel; }
            set { if (Set(ref _onlyThisModel, value)) Load(); }
        }

        // ----- уведомление ---------------------------------------------------------------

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

        private void Toast(string message)
        {
            ToastMessage = message;
            ToastVisible = true;
            // Stopping before starting restarts the countdown, so a new toast gets the full 2.5
            // seconds.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        // ----- жизненный цикл ------------------------------------------------------------

        public void Opened()
        {
            // Subscribes at most once and never after Closed.
            if (!_hearsRecorder && !_closed)
            {
                HistoryRecorder.Instance.Written += OnRecorderWritten;
                _hearsRecorder = true;
            }

            Load();
        }

        /// <summary>Перечитать ленту из базы в фоне.</summary>
        public void Load()
        {
            Load(false);
        }

        /// <param name="quiet">Фоновое перечитывание: без «Читаю историю…» и без очистки строк при ошибке.</param>
        private void Load(bool quiet)
        {
            // Quiet loads come from the timer and Revit callbacks; user actions call the non-quiet
            // overload.
            if (_closed) return;
            // While busy, a user request is remembered in _again; a quiet request is dropped
            // because LoadDone re-arms the timer anyway.
            if (IsBusy) { if (!quiet) _again = true; return; }

            // Settings are re-read every time, so changes saved elsewhere take effect on the next
            // reload.
            _settings = HistorySettings.Load();
            OnChanged("IsConfigured");
            OnChanged("IsNotConfigured");
            OnChanged("RecorderState");

            if (!IsConfigured)
            {
                // A quiet reload without a connection keeps the rows and status and only refreshes
                // the banner bindings.
                if (quiet) { EmptyChanged(_reading, _noRecords); return; }
                Rows.Clear();
                StatusText = "Подключение к базе не настроено, откройте «Настройки».";
                EmptyChanged(false, false);
                return;
            }

            // The filter is captured on the window's thread before Task.Run, so the background
            // read never touches the view model's fields.
            var filter = new HistoryFilter
            {
                ModelName = OnlyThisModel ? ModelName : null,
                UserName = _user,
                Category = _category,
                Action = _action,
            };
            // For example, _period 7 gives FromUtc equal to now minus 7 days; 0 leaves FromUtc
            // null.
            if (_period > 0) filter.FromUtc = DateTime.UtcNow.AddDays(-_period);

            long elementId;
            // " 1234 " gives element 1234; "0", "-5", "abc" or an empty string apply no element
            // filter.
            if (Int64.TryParse((_elementIdText ?? string.Empty).Trim(), out elementId) && elementId > 0)
                filter.ElementId = elementId;

            // Tells the plan that a read has started and stops any pending reload, so it cannot
            // fire during this read.
            _plan.Started(DateTime.UtcNow);
            if (_reloadTimer != null) _reloadTimer.Stop();

            IsBusy = true;
            if (!quiet) { StatusText = "Читаю историю…"; EmptyChanged(true, _noRecords); }

            var connection = _settings.Connection;
            // Captured now; LoadDone gets it back to know whether a success also confirms the
            // schema.
            var checkSchema = !_schemaOk;
            var dispatcher = Dispatcher.CurrentDispatcher;

            // Whether the read succeeds or throws, the task posts LoadDone back, and LoadDone is
            // what clears IsBusy.
            Task.Run(() =>
            {
                List<HistoryEntry> entries = null;
                List<string> users = null;
                List<string> categories = null;
                string error = null;

                try
                {
                    if (checkSchema)
                    {
                        var schema = HistoryDatabase.EnsureSchema(connection);
                        // A failed schema check is routed into the catch below with its own error
                        // text.
                        if (!schema.Ok) throw new Exception(schema.Error);
                    }

                    entries = HistoryDatabase.Read(connection, filter);

                    // Списки для фильтров — по той же модели, без остальных фильтров.
                    users = HistoryDatabase.Distinct(connection, "user_name", filter.ModelName);
                    categories = HistoryDatabase.Distinct(connection, "category", filter.ModelName);
                }
                catch (Exception ex)
                {
                    // On failure the lists stay null and only the explained error text travels to
                    // LoadDone.
                    error = RevitErrors.Explain(ex);
                }

                dispatcher.BeginInvoke((Action)(() =>
                    LoadDone(quiet, filter, entries, users, categories, error, checkSchema)));
            });
        }

        /// <summary>
        /// Результат фонового чтения применяется на потоке окна: коллекцию Rows не пересоздают,
        /// а меняют по месту.
        /// </summary>
        private void LoadDone(bool quiet, HistoryFilter filter, List<HistoryEntry> entries,
            List<string> users, List<string> categories, string error, bool schemaChecked)
        {
            // IsBusy is cleared before the closed check, so the flag never stays set.
            IsBusy = false;
            if (_closed) return;

            if (error != null)
            {
                // A quiet failure keeps the rows the user is looking at and changes only the
                // status; a user-started failure clears the feed.
                if (quiet)
                    StatusText = "Не удалось обновить историю: " + error;
                else
                { Rows.Clear(); StatusText = "Не удалось прочитать историю: " + error; }

                // Фоновое обновление, посмотренную пользователем ленту не трогает:
                // заменить её ошибкой БД — хуже старых строк.
                EmptyChanged(false, quiet && _noRecords);
            }
            else
            {
                // The schema flag is set only on success, so a failed check is repeated on the
                // next read.
                if (schemaChecked) _schemaOk = true;

                // Строки обновляются по месту по id записи.
                RowSync.Apply(Rows, RowSync.Merge(Rows, entries, r => r.Entry.Id, e => e.Id, e => new HistoryRow(e), null));
                MergeFilters(users, categories);
                EmptyChanged(false, Rows.Count == 0);
                // For example, with Limit 5000, exactly 5000 entries gives the count plus the hint
                // to narrow the filters; 0 entries gives the "no records" text.
                StatusText = entries.Count == 0
                    ? "За выбранный период записей нет."
                    : "Записей: " + entries.Count
                        + (entries.Count >= filter.Limit ? " (показаны последние, сузьте период или фильтры)" : String.Empty);

                OnChanged("RecorderState");
            }

            // Re-evaluates the CanExecute of Refresh, Export and Select all after IsBusy and Rows
            // changed.
            CommandManager.InvalidateRequerySuggested();

            if (_again)
            {
                _again = false;
                // The repeated request replaces arming the timer; its own LoadDone will arm it.
                Load();
                return;
            }

            // Schedules the next quiet reload from the plan, or leaves the timer stopped.
            Arm();
        }

        /// <summary>Пересобирает списки пользователей и категорий, сохраняя выбранные значения.</summary>
        private void MergeFilters(List<string> users, List<string> categories)
        {
            // The flag is cleared in finally, so an exception during the merge cannot leave the
            // user and category setters ignoring nulls.
            _syncingFilters = true;
            try
            {
                MergeFilter(Users, users, _user);
                MergeFilter(Categories, categories, _category);
            }
            finally
            {
                _syncingFilters = false;
            }

            // Raised after the rebuild so the ComboBoxes reselect the kept value.
            OnChanged("UserFilter");
            OnChanged("CategoryFilter");
        }

        private static void MergeFilter(ObservableCollection<string> target, List<string> values, string keep)
        {
            // Первый пункт — null, то есть «без фильтра».
            var wanted = new List<string> { null };
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // A null list counts as empty; empty strings and duplicates are skipped with ordinal
            // comparison. For example, ["A","A","","B"] with keep "C" gives [null,"A","B","C"].
            foreach (var value in values ?? new List<string>())
                if (!String.IsNullOrEmpty(value) && seen.Add(value)) wanted.Add(value);

            // The current selection is appended when the database no longer lists it, so the
            // ComboBox does not lose it.
            if (!String.IsNullOrEmpty(keep) && seen.Add(keep)) wanted.Add(keep);

            // Список обновляется по месту, выбранное значение остаётся в нём.
            NameList.Sync(target, wanted);
        }

        // ----- IWatchesModel/IWatchRelevance/IFollowsRevit -------------------------------

        /// <summary>Лента читает данные из базы, в модель окно не пишет.</summary>
        public WatchMode WatchMode { get { return WatchMode.OnReturn; } }

        /// <summary>
        /// Edits made from this window are not reported back to it.
        /// </summary>
        public bool WatchOwnEdits { get { return false; } }

        public bool Matters(ModelChange change)
        {
            // A change matters when it covers the whole model or when this model is being
            // recorded.
            return change != null && !_closed && (change.Whole || RecordsThisModel());
        }

        /// <summary>Правка в модели: пересчитать, когда перечитать ленту, и взвести таймер.</summary>
        public void ModelChanged(ModelChange change)
        {
            if (change == null || _closed) return;

            // Совместную работу могут включить в открытой модели — признак перечитывается.
            var workshared = ReadWorkshared(_doc);
            if (workshared != _isWorkshared)
            {
                _isWorkshared = workshared;
                OnChanged("RecorderState");
            }

            // Without a connection there is nothing to reload; a partial change in a model that is
            // not recorded cannot add history.
            if (!IsConfigured) return;
            var records = RecordsThisModel();
            if (!records && !change.Whole) return;

            var recorder = HistoryRecorder.Instance;
            // The plan combines the time, the whole-model flag, the recording state, unsent data
            // and the last write time into a new WantAt, which Arm then schedules.
            _plan.Delivered(DateTime.UtcNow, change.Whole, records, recorder.HasUnsent, recorder.LastWrittenUtc);
            Arm();
        }

        /// <summary>Revit вернул управление: перечитать, если план перечитывания этого ждёт.</summary>
        public void RevitChanged(RevitChange change)
        {
            // Only the moment Revit returns control is of interest.
            if (change == null || !change.Returned) return;
            if (_closed || IsBusy || !IsConfigured) return;
            // The plan decides whether a reload is due at this return; if so, the read is quiet.
            if (_plan.Returned(DateTime.UtcNow)) Load(true);
        }

        // ----- закрытие ------------------------------------------------------------------

        public void Closed()
        {
            // Set first, so a LoadDone or timer tick already queued does nothing.
            _closed = true;
            if (_reloadTimer != null) _reloadTimer.Stop();

            if (!_hearsRecorder) return;
            HistoryRecorder.Instance.Written -= OnRecorderWritten;
            _hearsRecorder = false;
        }

        // ----- ход записи ----------------------------------------------------------------

        /// <summary>Пока окно открыто, свои записи идут не только по событиям Revit, и их надо увидеть.</summary>
        private void OnRecorderWritten()
        {
            // Errors from posting to the dispatcher are swallowed so the recorder's event raising
            // is not disturbed.
            try { _dispatcher.BeginInvoke((Action)RecorderWrote); } catch { }
        }

        private void RecorderWrote()
        {
            if (_closed) return;
            // A write by the recorder moves the plan's WantAt, and Arm reschedules the timer.
            _plan.Written(DateTime.UtcNow);
            Arm();
        }

        // ----- перечитывание по времени --------------------------------------------------

        private bool RecordsThisModel()
        {
            // Same conditions as the checks in RecorderState: connection, Enabled in settings,
            // workshared model and an active recorder.
            return IsConfigured && _settings.Enabled && _isWorkshared && HistoryRecorder.Instance.Enabled;
        }

        private void Arm()
        {
            if (_reloadTimer == null)
            {
                _reloadTimer = new DispatcherTimer();
                _reloadTimer.Tick += (s, e) => ReloadTick();
            }

            _reloadTimer.Stop();
            // Without a WantAt, or after closing, the timer stays stopped.
            if (_closed || _plan.WantAt == null) return;

            var wait = _plan.WantAt.Value - DateTime.UtcNow;
            // The interval is never shorter than 50 ms. For example, a WantAt 20 ms ahead, or one
            // already in the past, waits 50 ms.
            _reloadTimer.Interval = wait > MinWait ? wait : MinWait;
            _reloadTimer.Start();
        }

        private void ReloadTick()
        {
            // One-shot use: the timer is stopped at each tick and restarted only by Arm.
            _reloadTimer.Stop();
            if (_closed || _plan.WantAt == null) return;

            // Пока идёт чтение, ждём: по его окончании таймер взведётся заново.
            if (IsBusy) return;

            // Таймер сработал раньше срока — взвести заново.
            if (DateTime.UtcNow < _plan.WantAt.Value)
            {
                // For example, a tick arriving 30 ms early re-arms for the remaining 30 ms, raised
                // to the 50 ms minimum.
                Arm();
                return;
            }

            // The reload is quiet, so the rows survive a database error.
            Load(true);
        }

        // ----- действия ------------------------------------------------------------------

        private void Show(HistoryRow row, bool isolate)
        {
            if (row == null || _uidoc == null) return;

            // Rows marked as not showable get a toast and no Revit call.
            if (!row.CanShow)
            {
                Toast("Элемент удалён, показать его нечем");
                return;
            }

            var id = ElementIdOf(row.Entry.ElementId);
            Element element = null;
            // An exception from GetElement is treated the same as a missing element.
            try { element = _doc.GetElement(id); }
            catch { }

            if (element == null)
            {
                // Запись может относиться к другой модели, или элемента в ней уже нет.
                Toast("Элемента с таким id в открытой модели нет");
                return;
            }

            try
            {
                // The selection is set before isolating and zooming, so the element is also
                // selected in Revit.
                _uidoc.Selection.SetElementIds(new List<ElementId> { id });

                if (isolate)
                {
                    // Временная изоляция — в своей транзакции.
                    using (var tx = ApiContext.Begin(_doc, "AlraDex: изолировать элемент истории"))
                    {
                        // The isolation applies to the active view inside the transaction opened
                        // by ApiContext.Begin.
                        _doc.ActiveView.IsolateElementsTemporary(new List<ElementId> { id });

                        string why;
                        // If the commit fails, the user sees why it was rolled back, but
                        // ShowElements below still runs.
                        if (!ApiContext.Commit(tx, out why))
                            TelretiaDialog.Message(OwnerWindow,
                                ApiContext.RolledBack("Revit не изолировал элемент.", why), DialogTitle);
                    }
                }

                // Brings the element into view; any Revit exception here falls through to the
                // dialog below.
                _uidoc.ShowElements(id);
            }
            catch (Exception ex)
            {
                TelretiaDialog.Message(OwnerWindow, "Не удалось показать элемент:\n" + RevitErrors.Explain(ex), DialogTitle);
            }
        }

        /// <summary>Выделяет в Revit элементы всех показанных строк, которые есть в открытой модели.</summary>
        private void SelectShown()
        {
            // Keeps showable rows, removes repeated ids and keeps only ids the open model
            // resolves, with lookup errors counted as missing.
            var ids = Rows
                .Where(r => r.CanShow)
                .Select(r => ElementIdOf(r.Entry.ElementId))
                .Distinct()
                .Where(id =>
                {
                    try { return _doc.GetElement(id) != null; }
                    catch { return false; }
                })
                .ToList();

            // An empty result is reported as a toast and leaves the Revit selection untouched.
            if (ids.Count == 0)
            {
                Toast("В открытой модели нет ни одного из показанных элементов");
                return;
            }

            try
            {
                _uidoc.Selection.SetElementIds(ids);
                Toast("Выделено элементов: " + ids.Count);
            }
            catch (Exception ex)
            {
                TelretiaDialog.Message(OwnerWindow, RevitErrors.Explain(ex), DialogTitle);
            }
        }

        private static ElementId ElementIdOf(long value)
        {
            // Builds the Revit id from the stored number through an int cast.
            return new ElementId((int)value);
        }

        private void OpenSettings()
        {
            // The dialog starts from the current settings.
            var window = new HistorySettingsWindow(_settings);
            if (OwnerWindow != null) window.Owner = OwnerWindow;

            // Cancelling leaves settings, schema flag and recorder as they were.
            if (window.ShowDialog() != true) return;

            _settings = HistorySettings.Load();
            // A new connection may point to another database, so the schema is checked again on
            // the next read.
            _schemaOk = false;

            // Рекордер перезапускается на потоке Revit.
            RevitQueue.Post(app =>
            {
                // Runs inside the callback queued to Revit; RecorderState is raised after the
                // reset so the text reflects the restarted recorder.
                HistoryRecorder.Instance.Reset();
                OnChanged("RecorderState");
            }, "перезапуск записи истории модели");

            // Reloads right away without waiting for the recorder reset to finish.
            Load();
        }

        private void Export()
        {
            // The suggested file name contains the model name.
            var dialog = new SaveFileDialog
            {
                Title = "Куда сохранить историю",
                Filter = "CSV (*.csv)|*.csv",
                FileName = "История " + ModelName + ".csv",
            };

            if (dialog.ShowDialog() != true) return;

            try
            {
                // Header row with semicolon-separated columns, in the same order as the values
                // below.
                var lines = new List<string>
                {
                    "Когда;Пользователь;Действие;Категория;Элемент;Id;Тип;Уровень;Набор;Операция",
                };

                // Each value turns null into an empty string and replaces semicolons with commas,
                // so no value can shift the columns.
                lines.AddRange(Rows.Select(r => string.Join(";", new[]
                {
                    r.When, r.User, r.Action, r.Entry.Category, r.Entry.ElementName,
                    r.Entry.ElementId.ToString(), r.Entry.TypeName, r.Entry.LevelName, r.Entry.WorksetName, r.Entry.Operation,
                }.Select(v => (v ?? string.Empty).Replace(';', ',')))));

                // UTF8Encoding(true) writes a byte order mark at the start of the file.
                File.WriteAllLines(dialog.FileName, lines, new UTF8Encoding(true));
                // The count shown is the number of exported rows, without the header.
                Toast("Сохранено строк: " + Rows.Count);
            }
            catch (Exception ex)
            {
                TelretiaDialog.Message(OwnerWindow, "Не удалось сохранить:\n" + RevitErrors.Explain(ex), DialogTitle);
            }
        }

        // ----- INotifyPropertyChanged ----------------------------------------------------

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnChanged(string name)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }

        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // Equality uses object.Equals, so null equals null and a string is compared by value;
            // CallerMemberName supplies the property name for the notification.
            if (Equals(field, value)) return false;
            field = value;
            OnChanged(name);
            return true;
        }
    }
}
