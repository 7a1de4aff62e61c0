using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using AlraDex.Core.Views;

namespace AlraDex.Core.RevitServer
{
    /// <summary>
    /// Минимальный <see cref="ICommand"/> на делегатах: для обвязки без отдельного класса.
    /// </summary>
    class RelayCommand : ICommand
    {
        readonly Action<object> _execute;
        readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// With no predicate the command is always enabled.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);

        public void Execute(object parameter) => _execute(parameter);

        // Выключенный режим кнопки считается при каждом пересчёте команд вида: выбор в
        // сервере или папке и пара шагов в дереве переводят кнопки без дополнительного
        // кода в окне.
        public event EventHandler CanExecuteChanged
        {
            // Hooking RequerySuggested means the command's enabled state is re-checked whenever
            // WPF re-queries commands, not only when the command itself signals.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }

    /// <summary>
    /// Узел панели обзора Revit Server: папка или модель. Класс обязательно `public`
    /// с `public`-свойствами и публичным конструктором — иначе DataGrid в XAML не сможет
    /// связаться с колонками.
    /// </summary>
    public class RsNode
    {
        public string Name { get; set; }
        public bool IsFolder { get; set; }
    }

    /// <summary>
    /// Панель обзора содержимого Revit Server прямо внутри окна выгрузки моделей.
    /// Список серверов передаётся при создании. Подключается к службе администрирования
    /// Revit Server (`AdminRESTService.svc/…/contents`), навигирует по иерархии
    /// (вверх / провалиться) и выбирает `.rvt`.
    /// </summary>
    public class RevitServerBrowserViewModel : INotifyPropertyChanged
    {
        readonly string _version;
        int _loadToken;
        bool _connected;
        string _selectedHost;
        RsNode _selectedEntry;
        bool _isBusy;

        /// <summary>
        /// Окно-владелец для окон <see cref="TelretiaDialog"/>.
        /// </summary>
        public Window OwnerWindow { get; set; }

        /// <summary>
        /// Путь текущей папки в виде `RSN://сервер/папка/…`.
        /// </summary>
        public string CurrentPathDisplay => string.IsNullOrWhiteSpace(SelectedHost)
            ? "сервер не выбран"
            : "RSN://" + SelectedHost.Trim()
              + (_pathParts.Count > 0 ? "/" + string.Join("/", _pathParts) : "");

        /// <summary>
        /// Folder names from the server root down to the current folder; empty means the root.
        /// </summary>
        readonly List<string> _pathParts = new List<string>();

        string _status = "Выберите сервер и нажмите «Подключиться».";

        public RevitServerBrowserViewModel(IEnumerable<string> hosts, string version)
        {
            _version = version;
            Hosts = new ObservableCollection<string>();
            // A null list is allowed, and blank host names are dropped, so the first host picked
            // below is always non-blank.
            if (hosts != null)
            {
                foreach (var host in hosts)
                    if (!string.IsNullOrWhiteSpace(host))
                        Hosts.Add(host);
            }
            if (Hosts.Count > 0)
                _selectedHost = Hosts[0];

            Entries = new ObservableCollection<RsNode>();

            // Connect needs a non-blank host and no load in progress.
            ConnectCommand = new RelayCommand(
                _ => Connect(),
                _ => !IsBusy && !string.IsNullOrWhiteSpace(SelectedHost));
            OpenCommand = new RelayCommand(
                o => Open(o as RsNode),
                _ => !IsBusy);
            UpCommand = new RelayCommand(
                _ => Up(),
                _ => !IsBusy && _pathParts.Count > 0);
            OkCommand = new RelayCommand(
                _ => Confirm(),
                _ => !IsBusy && HasPickableSelection());
            CancelCommand = new RelayCommand(_ => CloseRequested?.Invoke(false));
        }

        /// <summary>
        /// Выбранные модели `RSN://…`.
        /// </summary>
        public IList<string> SelectedRsnPaths { get; private set; } = new List<string>();

        /// <summary>
        /// Первая выбранная модель `RSN://…` для сценариев с одной моделью.
        /// </summary>
        public string SelectedRsnPath => SelectedRsnPaths.Count > 0 ? SelectedRsnPaths[0] : null;

        public ObservableCollection<string> Hosts { get; }

        public ObservableCollection<RsNode> Entries { get; }

        public string SelectedHost
        {
            get => _selectedHost;
            // Changing the host only resets state when the value actually differs, since Set
            // returns false for equal values.
            set { if (Set(ref _selectedHost, value)) ResetForHostChange(); }
        }

        public RsNode SelectedEntry
        {
            get => _selectedEntry;
            set => Set(ref _selectedEntry, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                // Commands depend on IsBusy, so WPF is told to re-check them as soon as it
                // changes.
                if (Set(ref _isBusy, value))
                    CommandManager.InvalidateRequerySuggested();
            }
        }

        public string Status
        {
            get => _status;
            private set => Set(ref _status, value);
        }

        /// <summary>
        /// Отмеченные в окне строки (колонка «Выбрать»): выбранные модели выгружаются
        /// все разом.
        /// </summary>
        public Func<IList<RsNode>> SelectedEntriesProvider { get; set; }

        public ICommand ConnectCommand { get; }
        public ICommand OpenCommand { get; }
        public ICommand UpCommand { get; }
        public ICommand OkCommand { get; }
        public ICommand CancelCommand { get; }

        public event Action<bool> CloseRequested;

        // ---- Вызовы команд ------------------------------------------------

        void Connect()
        {
            // Повторное подключение уже открытого сервера сбрасывает глубину и
            // содержимое, поэтому спрашивает подтверждение. Переход на другой
            // сервер подтверждение не запрашивает (см. ResetForHostChange ниже).
            if (_connected && !TelretiaDialog.Confirm(OwnerWindow,
                "Переподключиться к серверу? Текущее положение в дереве сбросится.", "AlraDex: Обзор Revit Server"))
                return;
            // Connecting always starts at the server root.
            _pathParts.Clear();
            LoadCurrent();
        }

        void Up()
        {
            // Already at the root: nothing to remove and no reload.
            if (_pathParts.Count == 0) return;
            _pathParts.RemoveAt(_pathParts.Count - 1);
            LoadCurrent();
        }

        void Open(RsNode node)
        {
            if (node == null) return;

            // Папка — провал; открытие модели сразу выбирает её
            if (node.IsFolder)
            {
                _pathParts.Add(node.Name);
                LoadCurrent();
            }
            else
            {
                SelectedEntry = node;
                Confirm();
            }
        }

        void Confirm()
        {
            // Все отмеченные модели (провайдер) или, без них, только сфокусированная
            var picked = PickedModels();
            // Folders and empty selections produce nothing, so OK does not close the window.
            if (picked.Count == 0) return;

            SelectedRsnPaths = picked
                .Select(n => RevitServerClient.BuildModelRsn(SelectedHost.Trim(), _pathParts, n.Name))
                .ToList();
            CloseRequested?.Invoke(true);
        }

        /// <summary>
        /// Модели к выбору: отмеченные строки, а если их нет — сфокусированная строка.
        /// Папки отсекаются.
        /// </summary>
        List<RsNode> PickedModels()
        {
            IList<RsNode> selected = SelectedEntriesProvider?.Invoke();
            if (selected == null || selected.Count == 0)
                selected = SelectedEntry != null ? new List<RsNode> { SelectedEntry } : new List<RsNode>();

            return selected.Where(n => n != null && !n.IsFolder).ToList();
        }

        bool HasPickableSelection() => PickedModels().Count > 0;

        // ---- Загрузка -----------------------------------------------------

        async void LoadCurrent()
        {
            if (string.IsNullOrWhiteSpace(SelectedHost))
            {
                Status = "Укажите сервер.";
                return;
            }

            // Each load takes a new token; only the newest load may apply its result.
            int token = ++_loadToken;
            IsBusy = true;
            Status = "Загрузка…";
            SelectedEntry = null;

            string host = SelectedHost.Trim();
            string folderPath = RevitServerClient.BuildFolderPath(_pathParts);
            List<string> folders = null;
            List<string> models = null;
            string err = null;
            bool ok = false;

            // The HTTP request runs off the UI thread; the code after the await writes to Entries
            // on the captured context.
            await System.Threading.Tasks.Task.Run(() =>
            {
                // The path is captured before the background call, so later navigation does not
                // change this request.
                ok = RevitServerClient.GetContents(host, _version, folderPath,
                    out folders, out models, out err);
            });

            // Переход, запрошенный во время загрузки, обходит этот ответ стороной —
            // очищать кнопку и статус здесь уже поздно и опасно.
            if (token != _loadToken) return;

            IsBusy = false;
            OnChanged(nameof(CurrentPathDisplay));

            // On failure the list is emptied rather than left showing the previous folder's
            // contents.
            if (!ok)
            {
                Entries.Clear();
                Status = "Не удалось получить список: " + err;
                return;
            }

            Entries.Clear();
            foreach (var dir in folders) Entries.Add(new RsNode { Name = dir, IsFolder = true });
            // Only .rvt files are listed; other files the server reports as models are hidden.
            foreach (var file in models.Where(IsRvt))
                Entries.Add(new RsNode { Name = file, IsFolder = false });

            Status = "Папок: " + folders.Count + ", моделей: " + Entries.Count(e => !e.IsFolder);
            // Marked connected only after a successful listing, so a failed first attempt does not
            // trigger the reconnect prompt.
            _connected = true;
        }

        static bool IsRvt(string name) =>
            !string.IsNullOrEmpty(name) &&
            name.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase);

        // ---- INotifyPropertyChanged ---------------------------------------

        void ResetForHostChange()
        {
            _loadToken++;
            IsBusy = false;
            _pathParts.Clear();
            Entries.Clear();
            // The setter is bypassed so the change notification is raised once below with the
            // other resets.
            _selectedEntry = null; // Обходим сеттер: уведомление отправляется ниже.
            _connected = false;
            OnChanged(nameof(SelectedEntry));
            Status = "Нажмите «Подключиться».";
            OnChanged(nameof(CurrentPathDisplay));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        void OnChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        bool Set<T>(ref T field, T value,
            [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            // Equal values raise no notification, and the false result lets callers skip side
            // effects.
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnChanged(name);
            return true;
        }
    }
}
