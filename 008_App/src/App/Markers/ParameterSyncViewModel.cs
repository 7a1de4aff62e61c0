/*
 * Backs a WPF window that lists shared parameters and document categories, lets the user check
 * some of each, and passes them, with an instance or type choice, to an add operation whose
 * summary it reports. Two sections share the window: the add section lives here, and the edit
 * section is delegated to the Editor subwindow model. Both lists filter through their default
 * collection views. Checking any item calls Recount, which refreshes counters and command states.
 * Model-change callbacks and the editor's ProjectChanged event compare the loaded rows against the
 * document again. Presets save and restore the file path, scope and checks through JSON snapshot
 * callbacks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using App.Strings;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using B;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;

namespace App.Markers
{
    /// <summary>
    /// MVVM-модель окна добавления общих параметров в проект.
    /// </summary>
    public partial class ParameterSyncViewModel : INotifyPropertyChanged, IWatchesModel, IModelWatcher
    {
        private const string DialogTitle = "AlraDex: Параметры в проект";

        private readonly UIApplication _uiapp;
        private readonly Document _doc;
        private readonly DispatcherTimer _toastTimer;

        private Window _ownerWindow;
        private bool _editSection;
        private bool _fileFailed;
        private string _toastMessage;
        private bool _toastVisible;

        public ParameterSyncViewModel(UIApplication uiapp)
        {
            _uiapp = uiapp;
            // _doc stays null when there is no active UI document. HasPendingChanges and
            // ModelChanged return early in that case.
            _doc = uiapp?.ActiveUIDocument?.Document;

            Params = new ObservableCollection<ParameterItem>();
            // GetDefaultView returns the view WPF binds to for this collection, so the Filter set
            // here also applies to the bound list.
            ParamsView = CollectionViewSource.GetDefaultView(Params);
            ParamsView.Filter = FilterParam;
            Categories = new ObservableCollection<ParameterItem>();
            CategoriesView = CollectionViewSource.GetDefaultView(Categories);
            CategoriesView.Filter = FilterCategory;

            // CanReload and CanExecuteAdd are only re-queried after
            // CommandManager.InvalidateRequerySuggested, which FilePath and Recount call.
            ReloadCommand = new ActionCommand(Reload, CanReload);
            AddCommand = new ActionCommand(Add, CanExecuteAdd);
            BrowseCommand = new UiCommand(Browse);
            CheckParamsCommand = new UiCommand(p => CheckVisible(ParamsView, p));
            CheckCategoriesCommand = new UiCommand(p => CheckVisible(CategoriesView, p));
            // The store keeps no view-model state of its own. It calls BuildSnapshotJson to save a
            // preset and ApplySnapshotJson to load one.
            Presets = new PresetStore(StringTable.GetText62(), BuildSnapshotJson, ApplySnapshotJson, true);

            // Each toast stays visible for 2.5 seconds. OnToastTick stops the timer and hides the
            // toast.
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            _toastTimer.Tick += OnToastTick;

            // This must run before Editor is built, because the editor receives its category id
            // and name pairs from Categories.
            FillCategories();

            // Items whose Category is null are left out of the editor's list.
            Editor = new ParameterSettingsViewModel(uiapp, _doc, Categories
                .Where(c => c.Category != null)
                .Select(c => new KeyValuePair<long, string>(ElementIdHelper.A(c.Category.Id), c.Display)));
            Editor.ProjectChanged += OnEditorProjectChanged;
            Editor.ReloadRows();
        }

        /// <summary>Владелец окна — передаётся и подокну параметров.</summary>
        public Window OwnerWindow
        {
            get => _ownerWindow;
            set
            {
                _ownerWindow = value;
                // Forwarding the owner keeps the subwindow's dialogs parented to the same window.
                Editor.OwnerWindow = value;
            }
        }

        /// <summary>Подокно объектных информационных параметров.</summary>
        public ParameterSettingsViewModel Editor { get; }

        /// <summary>Раздел добавления.</summary>
        public bool IsAddSection
        {
            get => !_editSection;
            set
            {
                // Only a true value switches sections; assigning false is ignored, so a radio
                // binding that unchecks one option cannot flip the section by itself.
                if (value)
                {
                    SetSection(false);
                }
            }
        }

        /// <summary>Раздел редактирования.</summary>
        public bool IsEditSection
        {
            get => _editSection;
            set
            {
                if (value)
                {
                    SetSection(true);
                }
            }
        }

        private void SetSection(bool edit)
        {
            // Returning early when nothing changes avoids raising the three section notifications
            // again.
            if (_editSection == edit)
            {
                return;
            }

            _editSection = edit;
            OnPropertyChanged(StringTable.GetText63());
            OnPropertyChanged(StringTable.GetText64());
            OnPropertyChanged(StringTable.GetText65());
        }

        // --- Коллекции и представления ---

        public ObservableCollection<ParameterItem> Params { get; }
        public ICollectionView ParamsView { get; }
        public ObservableCollection<ParameterItem> Categories { get; }
        public ICollectionView CategoriesView { get; }
        public PresetStore Presets { get; }

        // --- Команды ---

        public ICommand BrowseCommand { get; }
        public ICommand ReloadCommand { get; }
        public ICommand CheckParamsCommand { get; }
        public ICommand CheckCategoriesCommand { get; }
        public ICommand AddCommand { get; }

        /// <summary>Подсказка текущего раздела.</summary>
        public string Hint => _editSection ? StringTable.GetText67() : StringTable.GetText66();

        /// <summary>Путь к общему файлу параметров.</summary>
        public string FilePath
        {
            get => _filePath;
            set
            {
                // Null is stored as an empty string. Changing the path does not reload the list;
                // it only re-queries CanReload and refreshes the empty-state text, which reads
                // _filePath.
                if (Set(ref _filePath, value ?? string.Empty, StringTable.GetText68()))
                {
                    CommandManager.InvalidateRequerySuggested();
                    RefreshEmptyState();
                }
            }
        }

        private string _filePath = string.Empty;

        /// <summary>Заполняет список из файла и отмечает параметры уже в проекте.</summary>
        private void Reload()
        {
            string error;
            string warning;
            // The call fills two out values. When error is set, the returned rows are ignored.
            var rows = ElementIds.A(_uiapp?.Application, _doc, FilePath, out error, out warning);
            if (error != null)
            {
                // An empty row list makes the sync below clear the list rather than keep rows from
                // a previous file.
                rows = new List<ParameterListItem>();
            }

            // The call receives the current items, the new rows, key selectors for each, Wrap to
            // build new items, and ApplyParameter to update an existing item from a row. Its
            // result is then passed with Params to the second call.
            var synced = CollectionSync.A<ParameterItem, ParameterListItem, string>(Params, rows, p => p.Param?.Key, r => r.Key, Wrap, (item, param) => item.ApplyParameter(param));
            CollectionSync.A<ParameterItem>(Params, synced);
            // Updated items can carry new search text, so a live filter is applied again. With a
            // blank query Matches accepts everything, so the refresh is skipped.
            if (!string.IsNullOrWhiteSpace(_paramSearch))
            {
                ParamsView.Refresh();
            }

            StatusText = error ?? BuildLoadStatus();
            // FileFailed is set before RefreshEmptyState because ParamsEmptyText reads it.
            FileFailed = error != null;
            RefreshEmptyState();
            Recount();
            // A warning does not stop the load. It is appended to the status after the separator
            // and also shown in a dialog.
            if (warning != null)
            {
                StatusText = $"{StatusText}{StringTable.GetText7()}{warning}";
                TelretiaDialog.Message(OwnerWindow, warning, StringTable.GetText59());
            }
        }

        private string BuildLoadStatus()
        {
            // For example, 12 rows with 5 in the project and 2 name-taken give a status with 12
            // and 5 plus the name-taken suffix with 2. With no name-taken rows the suffix is left
            // off.
            var linked = Params.Count(p => p.Param.NameTaken);
            return StringTable.GetText71() + Params.Count + StringTable.GetText72() + Params.Count(p => p.Param.InProject) + (linked > 0 ? StringTable.GetText73() + linked : string.Empty);
        }

        // --- Обновление при внешних командах над проектом ---

        public WatchModeKind WatchMode => WatchModeKind.DebouncedRefresh;

        public bool WatchOwnEdits => false;

        /// <summary>Проверяет, разошлись ли подокно или список с проектом.</summary>
        public bool HasPendingChanges(IModelChange change)
        {
            if (change == null || _doc == null)
            {
                return false;
            }

            // The subwindow is checked first, so its changes count even when the parameter list is
            // empty.
            if (Editor.IsOutOfDate())
            {
                return true;
            }

            if (Params.Count == 0)
            {
                return false;
            }

            string warning;
            var index = ElementIds.A(_doc, out warning);
            // Each row's stored Match is compared with a fresh lookup by GUID and name. One
            // difference is enough to report pending changes.
            return Params.Any(o => o.Param != null && !o.Param.Match.Equals(index.Lookup(o.Param.Guid, o.Param.Name)));
        }

        public void ModelChanged(IModelChange change)
        {
            if (change == null || _doc == null)
            {
                return;
            }

            // The editor rows are always synchronized. The list is compared only when it has rows,
            // and the status is rebuilt only when something changed.
            Editor.SyncRows();

            if (Params.Count > 0 && RefreshProjectState())
            {
                StatusText = BuildLoadStatus();
            }
        }

        /// <summary>Сверяет параметры списка с проектом, не сбрасывая выбор. Возвращает true, если что-то сменилось.</summary>
        private bool RefreshProjectState()
        {
            // Updating Match and Detail on the existing items, rather than reloading, keeps the
            // user's checks and the filter state.
            var match = ElementIds.A(_doc, out _);
            var changed = false;
            foreach (var option in Params)
            {
                if (option.Param != null)
                {
                    var value = match.Lookup(option.Param.Guid, option.Param.Name);
                    if (!option.Param.Match.Equals(value))
                    {
                        option.Param.Match = value;
                        option.Detail = option.Param.Detail;
                        changed = true;
                    }
                }
            }

            if (changed)
            {
                // This raises the same notification that Recount raises third, so the view
                // re-reads the in-project data after markers change.
                OnPropertyChanged(StringTable.GetText74());
            }

            return changed;
        }

        // --- Категории ---

        private void FillCategories()
        {
            // Clear runs first, so calling this again rebuilds the list instead of appending
            // duplicates.
            Categories.Clear();
            foreach (var category in ElementIds.A(_doc))
            {
                var option = new ParameterItem { Category = category.Category, Display = category.Name, SearchBlob = category.Name };
                // Every category item reports check changes to Recount, as the parameter items
                // from Wrap do.
                option.Toggled += Recount;
                Categories.Add(option);
            }
        }

        // --- Фильтрация списков ---

        private string _paramSearch = string.Empty;
        private string _categorySearch = string.Empty;

        public string ParamSearch
        {
            get => _paramSearch;
            // ParamsEmpty reads ParamsView.IsEmpty, so the view is refreshed before the
            // empty-state notifications are raised.
            set { if (Set(ref _paramSearch, value ?? string.Empty, StringTable.GetText75())) { ParamsView.Refresh(); RefreshEmptyState(); } }
        }

        /// <summary>Список пуст после фильтрации.</summary>
        public bool ParamsEmpty => ParamsView.IsEmpty;

        /// <summary>Сообщение пустого состояния списка.</summary>
        public string ParamsEmptyText
        {
            get
            {
                // Checks run in priority order: no path, then a failed file, then a file with no
                // rows. The last text covers rows that exist but are all hidden by the search.
                if (string.IsNullOrWhiteSpace(_filePath))
                {
                    return StringTable.GetText78();
                }

                if (FileFailed)
                {
                    return StringTable.GetText77();
                }

                return Params.Count == 0 ? StringTable.GetText76() : StringTable.GetText38();
            }
        }

        private void RefreshEmptyState()
        {
            OnPropertyChanged(StringTable.GetText79());
            OnPropertyChanged(StringTable.GetText80());
        }

        public string CategorySearch
        {
            get => _categorySearch;
            // Unlike ParamSearch, this refreshes no empty state, because none is exposed for
            // categories.
            set { if (Set(ref _categorySearch, value ?? string.Empty, StringTable.GetText37())) { CategoriesView.Refresh(); } }
        }

        private bool FilterParam(object item) => Matches(item, _paramSearch);
        private bool FilterCategory(object item) => Matches(item, _categorySearch);

        private static bool Matches(object item, string query)
        {
            // Objects that are not ParameterItem are always hidden.
            if (!(item is ParameterItem option))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(query))
            {
                return true;
            }

            // This is a culture-aware, case-insensitive substring match. A null SearchBlob is
            // treated as empty, so such an item is hidden by any non-blank query.
            return (option.SearchBlob ?? string.Empty).IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private static void CheckVisible(ICollectionView view, object parameter)
        {
            // The parameter is compared as text against one table entry. Null or any other value
            // unchecks.
            var value = parameter != null && parameter.ToString() == StringTable.GetText61();
            // Enumerating the view yields only items that pass its filter. For example, if the
            // search shows 3 of 10 rows, only those 3 change.
            foreach (var option in view.Cast<ParameterItem>())
            {
                option.IsChecked = value;
            }
        }

        // --- Секция добавления ---

        private bool _instance = true;

        /// <summary>Параметры экземпляра.</summary>
        public bool IsInstance
        {
            get => _instance;
            // The second notification lets the IsType binding update, because IsType is derived
            // from the same field.
            set { if (Set(ref _instance, value, StringTable.GetText21())) { OnPropertyChanged(StringTable.GetText81()); } }
        }

        public bool IsType
        {
            get => !_instance;
            // Both radio options write through IsInstance, so _instance is the single source of
            // truth.
            set => IsInstance = !value;
        }

        /// <summary>Файла общих параметров не открыть: добавлять из него пока нельзя.</summary>
        public bool FileFailed
        {
            get => _fileFailed;
            private set => Set(ref _fileFailed, value, StringTable.GetText24());
        }

        /// <summary>Для отмеченных параметров без конфликта имени — есть ли они уже в проекте.</summary>
        public IList<bool> CheckedInProject => Params.Where(p => p.IsChecked && (p.Param == null || !p.Param.NameTaken)).Select(p => p.Param != null && p.Param.InProject).ToList();

        public int CheckedCategories => Categories.Count(c => c.IsChecked);

        private string _statusText = string.Empty;
        public string StatusText
        {
            get => _statusText;
            private set => Set(ref _statusText, value, StringTable.GetText82());
        }

        public string ToastMessage
        {
            get => _toastMessage;
            private set => Set(ref _toastMessage, value, StringTable.GetText83());
        }

        public bool ToastVisible
        {
            get => _toastVisible;
            private set => Set(ref _toastVisible, value, StringTable.GetText84());
        }

        public string CountText => $"{StringTable.GetText85()}{Params.Count(p => p.IsChecked)}{StringTable.GetText86()}{Categories.Count(c => c.IsChecked)}";

        /// <summary>
        /// Recount raises InvalidateRequerySuggested so that AddCommand re-reads this value.
        /// </summary>
        public bool CanAdd => Params.Any(p => p.IsChecked) && Categories.Any(c => c.IsChecked);

        /// <summary>Изменения отмеченности обновляют состояние кнопки, счётчиков и пресетов.</summary>
        private void Recount()
        {
            OnPropertyChanged(StringTable.GetText35());
            OnPropertyChanged(StringTable.GetText87());
            OnPropertyChanged(StringTable.GetText74());
            OnPropertyChanged(StringTable.GetText88());
            // Without this call, the Add and Reload buttons would keep stale enabled states after
            // checks change.
            CommandManager.InvalidateRequerySuggested();
        }

        // --- Операция ---

        private void Add()
        {
            var keys = Params.Where(o => o.IsChecked).Select(o => o.Param).ToList();
            var categories = Categories.Where(c => c.IsChecked).Select(c => c.Category).ToList();
            // When either list is empty, the method returns without calling the add operation.
            if (keys.Count == 0 || categories.Count == 0)
            {
                return;
            }

            var result = ElementIds.A(_uiapp?.Application, _doc, keys, categories, _instance);
            var status = result.Summarize();

            // The project state is compared again after adding, so in-project markers update
            // without clearing the checks.
            RefreshProjectState();
            StatusText = result.FileLeft != null ? status + StringTable.GetText89() + result.FileLeft : status;

            // A dialog with up to 10 detail entries is shown instead of a toast, never both.
            if (result.NeedsDetails)
            {
                TelretiaDialog.Message(OwnerWindow, result.Details(10), StringTable.GetText59());
            }
            else
            {
                ShowToast(status);
            }
        }

        // --- Пресеты ---

        /// <summary>Снимок: файл общих параметров, область и отмеченность.</summary>
        private string BuildSnapshotJson()
        {
            var snapshot = new ParameterFile
            {
                File = _filePath,
                Instance = _instance
            };
            // Categories are stored by display text, so restoring matches them by name rather than
            // by id.
            snapshot.Categories.AddRange(Categories.Where(c => c.IsChecked).Select(c => c.Display));
            // Only checked rows with a Param are saved, each as a key and display pair.
            return snapshot.CountMissingCategories(Params.Where(p => p.IsChecked && p.Param != null)
                .Select(p => new KeyValuePair<string, string>(p.Param.Key, p.Display)));
        }

        /// <summary>Применяет снимок. Битое — тихий отказ.</summary>
        private void ApplySnapshotJson(string json)
        {
            try
            {
                // Any exception is swallowed. A snapshot that fails midway keeps whatever was
                // already applied before the throw.
                ApplySnapshot(json);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Перечитывает файл, восстанавливает область и отмечает сохранённые параметры.</summary>
        private void ApplySnapshot(string json)
        {
            var data = ParameterFile.Parse(json);

            if (data.File != null)
            {
                // Path and scope are restored before Reload so the reload reads the saved file.
                FilePath = data.File;
            }

            if (data.Instance.HasValue)
            {
                IsInstance = data.Instance.Value;
            }

            if (!string.IsNullOrWhiteSpace(_filePath))
            {
                Reload();
            }

            var match = data.FindMatchingKeys(Params.Where(p => p.Param != null).Select(p => new KeyValuePair<string, string>(p.Param.Key, p.Display)), out var listed);
            foreach (var option in Params)
            {
                // Every row is set explicitly, so rows absent from the snapshot end up unchecked.
                option.IsChecked = option.Param != null && match.Contains(option.Param.Key);
            }

            var knownCategories = new HashSet<string>(data.Categories, StringComparer.Ordinal);
            foreach (var category in Categories)
            {
                // Names are compared ordinally, so a category renamed or differing in case stays
                // unchecked.
                category.IsChecked = knownCategories.Contains(category.Display);
            }

            var knownNow = data.CountMissingCategories(Categories.Select(c => c.Display));
            // Item setters have already fired Toggled, and one final Recount brings the counters
            // in line after the bulk change.
            Recount();

            // A failed file reports zero listed parameters. A null result leaves the status as it
            // was; otherwise the text is appended after the separator.
            var profileStatus = ParameterFile.BuildRangeText(FileFailed ? 0 : listed, knownNow);
            if (profileStatus != null)
            {
                StatusText = string.IsNullOrEmpty(StatusText) ? profileStatus : $"{StatusText}{StringTable.GetText7()}{profileStatus}";
            }
        }

        // --- Всплывающее подтверждение ---

        private void ShowToast(string message)
        {
            ToastMessage = message;
            ToastVisible = true;
            // Stopping before starting restarts the interval, so a new toast gets the full 2.5
            // seconds even if one is already showing.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Returns true only when the value changed. Callers pass explicit names from the string
        /// table, so CallerMemberName acts only as a fallback.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(name);
            return true;
        }

        // --- Обработчики команд ---

        private void Reload(object parameter) { Reload(); }
        private bool CanReload(object parameter) => !string.IsNullOrWhiteSpace(_filePath);
        private void Add(object parameter) { Add(); }
        private bool CanExecuteAdd(object parameter) => CanAdd;
        private void Browse(object parameter) { BrowseForFile(); }
        private void OnToastTick(object sender, EventArgs e) { if (sender is DispatcherTimer timer) { timer.Stop(); } ToastVisible = false; }
        private void OnEditorProjectChanged()
        {
            // This repeats the list part of ModelChanged without the row-count check, because
            // RefreshProjectState handles an empty list by returning false.
            if (RefreshProjectState())
            {
                StatusText = BuildLoadStatus();
            }
        }

        private ParameterItem Wrap(ParameterListItem param)
        {
            var option = new ParameterItem { Param = param, Display = param.Display, Detail = param.Detail, SearchBlob = param.SearchBlob };
            // Rows created during sync get the same Recount subscription as category items.
            option.Toggled += Recount;
            return option;
        }
    }

    /// <summary>Параметр: имя, набор данных и тип значений.</summary>
    public sealed class ParameterRecord
    {
        /// <summary>Ключ параметра.</summary>
        public string Key { get; set; }

        /// <summary>GUID параметра; может отсутствовать.</summary>
        public Guid? Guid { get; set; }

        /// <summary>Род параметра: экземпляр или тип.</summary>
        public bool Instance { get; set; }

        /// <summary>Различается в экземплярах группы. Только для параметра экземпляра.</summary>
        public bool? Varies { get; set; }

        /// <summary>Набор данных и тип значений — строка списка.</summary>
        public string Detail
        {
            get
            {
                // The parts are the kind label, the optional type label, the group (or a fallback
                // label) between two fixed texts, and the category count phrase. A varies marker
                // is added only for instance parameters, and a marker is added when there is no
                // GUID.
                var parts = new List<string> { Instance ? StringTable.GetText91() : StringTable.GetText90() };
                if (!string.IsNullOrEmpty(TypeLabel))
                {
                    parts.Add(TypeLabel);
                }

                parts.Add(StringTable.GetText92() + (string.IsNullOrEmpty(GroupLabel) ? StringTable.GetText32() : GroupLabel) + StringTable.GetText93());
                parts.Add(Plural.CountPhrase(Categories.Count));
                if (Instance && Varies == true)
                {
                    parts.Add(StringTable.GetText94());
                }

                if (!Guid.HasValue)
                {
                    parts.Add(StringTable.GetText95());
                }

                return string.Join(StringTable.GetText96(), parts);
            }
        }

        /// <summary>Запись параметра целиком: ключ, имя, род, группа и категории.</summary>
        public string Signature
            => Key + StringTable.GetText97() + Name + StringTable.GetText97() + Instance + StringTable.GetText97() + Group + StringTable.GetText97() + Varies + StringTable.GetText97() + string.Join(StringTable.GetText98(), Categories.OrderBy(c => c).Select(c => c.ToString(System.Globalization.CultureInfo.InvariantCulture)));

        public string Name { get; set; } = string.Empty;
        public string Group { get; set; } = string.Empty;
        public string GroupLabel { get; set; } = string.Empty;
        public string TypeLabel { get; set; } = string.Empty;
        public HashSet<long> Categories { get; set; } = new HashSet<long>();
    }

    /// <summary>Ключ с подписью.</summary>
    public sealed class LabeledKey
    {
        public LabeledKey(string key, string label)
        {
            // A null key becomes empty, and an empty label falls back to the same table text that
            // Detail uses for a missing group.
            Key = key ?? string.Empty;
            Label = string.IsNullOrEmpty(label) ? StringTable.GetText32() : label;
        }

        public string Key { get; }
        public string Label { get; }

        /// <summary>
        /// Controls that display the object without a template show the label.
        /// </summary>
        public override string ToString() => Label;
    }
}
