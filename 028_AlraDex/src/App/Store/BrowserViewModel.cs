/*
 * Drives a Revit Server folder browser. It holds a host list, the current folder as a list of name
 * segments, and an Entries collection that LoadAsync refills by calling
 * RevitServerApi.FetchListing on a worker thread. Connect, Open on a folder and NavigateUp each
 * change the path and then reload. Open on a model, or OkCommand, turns the selected models into
 * RSN paths and raises CloseRequested(true). A counter is bumped by every load and every host
 * change, so an older listing that finishes late is dropped instead of overwriting newer state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using AlraDex.Core;
using AlraDex.Core.Views;

namespace App.Store
{
    // View-model for the Revit Server picker.
    public class BrowserViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Folder names below the server root, innermost last. They are joined with '|' for the
        /// REST call and with '/' for the display path and the result paths.
        /// </summary>
        private readonly List<string> _pathParts = new();
        private readonly string _version;
        private string _status = "";
        /// <summary>
        /// Example: a load takes token 3, then the user opens a subfolder and that load takes token
        /// 4; when the first listing returns, 3 != 4, so its result is discarded.
        /// </summary>
        private int _loadToken;          // monotonic: guards async results against host/back/navigate changes
        /// <summary>
        /// Set only after a successful listing and cleared on a host change; while it is true,
        /// Connect asks for confirmation first.
        /// </summary>
        private bool _connected;
        private string _selectedHost;
        private FolderNode _selectedEntry;
        private bool _isBusy;

        public BrowserViewModel(IEnumerable<string> hosts, string version)
        {
            _version = version;
            Hosts = new System.Collections.ObjectModel.ObservableCollection<string>();
            if (hosts != null)
                foreach (var host in hosts)
                    if (!string.IsNullOrWhiteSpace(host))
                        Hosts.Add(host);
            // Writes the field directly rather than the property, because Set's host-change reset
            // would call Entries.Clear() before Entries is created below.
            if (Hosts.Count > 0) _selectedHost = Hosts[0];

            Entries = new System.Collections.ObjectModel.ObservableCollection<FolderNode>();
            ConnectCommand = new RelayCommand(_ => Connect(), _ => !IsBusy && !string.IsNullOrWhiteSpace(SelectedHost));
            OpenCommand = new RelayCommand(p => Open(p as FolderNode), _ => !IsBusy);
            UpCommand = new RelayCommand(_ => NavigateUp(), _ => !IsBusy && _pathParts.Count > 0);
            // CanExecute calls ModelCount, which queries the view's selection provider on every
            // command requery.
            OkCommand = new RelayCommand(_ => Ok(), _ => !IsBusy && ModelCount() > 0);
            CancelCommand = new RelayCommand(_ => CloseRequested?.Invoke(false), null);
        }

        public System.Collections.ObjectModel.ObservableCollection<string> Hosts { get; }
        public System.Collections.ObjectModel.ObservableCollection<FolderNode> Entries { get; }

        public Window OwnerWindow { get; set; }

        public string SelectedHost
        {
            get => _selectedHost;
            set => Set(ref _selectedHost, value, nameof(SelectedHost));
        }

        public FolderNode SelectedEntry
        {
            get => _selectedEntry;
            set => Set(ref _selectedEntry, value, nameof(SelectedEntry));
        }

        public bool IsBusy
        {
            get => _isBusy;
            // Forces WPF to re-evaluate every command's CanExecute, so the buttons disable as soon
            // as a load starts and re-enable when it ends.
            private set { if (Set(ref _isBusy, value, nameof(IsBusy))) CommandManager.InvalidateRequerySuggested(); }
        }

        public string Status
        {
            get => _status;
            private set => Set(ref _status, value, nameof(Status));
        }

        // First selected model as a URI.
        public string SelectedRsnPath =>
            SelectedRsnPaths.Count > 0 ? SelectedRsnPaths[0] : null;

        /// <summary>
        /// Replaced only by Ok, just before CloseRequested(true) is raised.
        /// </summary>
        public IList<string> SelectedRsnPaths { get; private set; } = new List<string>();

        /// <summary>
        /// When this is unset or returns an empty list, the single SelectedEntry is used instead.
        /// </summary>
        public Func<IList<FolderNode>> SelectedEntriesProvider { get; set; }

        public event Action<bool> CloseRequested;

        public string CurrentPathDisplay
        {
            get
            {
                if (string.IsNullOrWhiteSpace(SelectedHost)) return "(не підключено)";
                return "RSN://" + SelectedHost.Trim() + (_pathParts.Count > 0
                    ? "/" + string.Join("/", _pathParts)
                    : "/");
            }
        }

        public ICommand ConnectCommand { get; }
        public ICommand OpenCommand { get; }
        public ICommand UpCommand { get; }
        public ICommand OkCommand { get; }
        public ICommand CancelCommand { get; }

        private void Connect()
        {
            // The first connect goes straight through; reconnecting after a successful listing
            // needs the user's confirmation.
            if (_connected && !TelretiaDialog.Confirm(OwnerWindow, "Звернутись до іншого сервера?", "Підключення"))
                return;

            // Connecting always restarts at the server root.
            _pathParts.Clear();
            LoadAsync();
        }

        private void NavigateUp()
        {
            if (_pathParts.Count == 0) return;
            _pathParts.RemoveAt(_pathParts.Count - 1);
            LoadAsync();
        }

        private void Open(FolderNode entry)
        {
            if (entry == null) return;

            if (entry.IsFolder)
            {
                _pathParts.Add(entry.Name);
                LoadAsync();
                return;
            }

            // Ok still prefers the provider's selection, so this entry is used only when the view
            // reports nothing selected.
            SelectedEntry = entry;
            Ok();
        }

        private void Ok()
        {
            var selected = GetSelectedModels();
            if (selected.Count == 0) return;

            // Paths are built from the host and folder path current at this moment, so they match
            // the listing on screen.
            SelectedRsnPaths = selected.Select(BuildRsnPath).ToList();
            CloseRequested?.Invoke(true);
        }

        private List<FolderNode> GetSelectedModels()
        {
            var selected = SelectedEntriesProvider?.Invoke();
            if (selected == null || selected.Count == 0)
                selected = SelectedEntry == null ? new List<FolderNode>() : new List<FolderNode> { SelectedEntry };

            // Nulls and folders are dropped, so a selection made only of folders counts as zero
            // and Ok does nothing.
            return selected.Where(e => e != null && !e.IsFolder).ToList();
        }

        private int ModelCount() => GetSelectedModels().Count;

        private async void LoadAsync()
        {
            if (string.IsNullOrWhiteSpace(SelectedHost))
            {
                Status = "Пусте посилання на сервер Revit Server.";
                return;
            }

            // The token is taken before the await and compared after it; see the comment on
            // _loadToken.
            var token = ++_loadToken;
            var host = SelectedHost.Trim();
            // Host and path are captured as strings before the worker starts, so later navigation
            // cannot change what this request asks for.
            var folderPath = RevitServerApi.JoinFolders(_pathParts);
            OnPropertyChanged(nameof(CurrentPathDisplay));

            IsBusy = true;
            Status = "Підключення...";
            SelectedEntry = null;

            bool ok = false;
            List<string> folders = null;
            List<string> models = null;
            string err = null;

            await Task.Run(() =>
            {
                // The blocking HTTP call runs on the thread pool; its results come back through
                // the captured locals, which are read after the await on the UI context.
                ok = RevitServerApi.FetchListing(host, _version, folderPath, out folders, out models, out err);
            });

            if (token != _loadToken) return;   // superseded by another navigation/connect

            IsBusy = false;
            OnPropertyChanged(nameof(ModelCount));

            if (!ok)
            {
                // On failure the list is emptied, but _connected keeps its previous value.
                Entries.Clear();
                Status = $"Не вдалося відкрити папку сервера.\n{err}";
                return;
            }

            Entries.Clear();
            foreach (var folder in folders)
                Entries.Add(new FolderNode { Name = folder, IsFolder = true });

            // Only names ending in ".rvt" (any case) are listed as models.
            foreach (var model in models.Where(IsRevitModelName))
                Entries.Add(new FolderNode { Name = model, IsFolder = false });

            // Example: folders [X, Y] and models ["a.rvt", "b.txt"] give "Папок: 2, моделей: 1",
            // because the model count is taken from the filtered entries.
            Status = $"Підключено. Папок: {folders.Count}, моделей: {Entries.Count(e => !e.IsFolder)}";
            _connected = true;
        }

        private static bool IsRevitModelName(string name) =>
            !string.IsNullOrEmpty(name) && name.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase);

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string p) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

        /// <summary>
        /// Returns whether the value changed. A host change also resets all navigation state.
        /// </summary>
        private bool Set<T>(ref T f, T v, [CallerMemberName] string n = null)
        {
            if (EqualityComparer<T>.Default.Equals(f, v)) return false;
            f = v;
            OnPropertyChanged(n);

            if (n == nameof(SelectedHost))
            {
                _loadToken++;                 // invalidate any in-flight load for the old host
                IsBusy = false;
                _pathParts.Clear();
                OnPropertyChanged(nameof(CurrentPathDisplay));
                Entries.Clear();
                // Clears the field directly and raises its notification by hand, so Set is not
                // re-entered for SelectedEntry.
                _selectedEntry = null;
                _connected = false;
                OnPropertyChanged(nameof(SelectedEntry));
                Status = "Не підключено до сервера.";
                OnPropertyChanged(nameof(ModelCount));
            }

            return true;
        }

        #endregion

        private string BuildRsnPath(FolderNode entry) =>
            RevitServerApi.BuildEntryPath(SelectedHost.Trim(), _pathParts, entry.Name);
    }
}
