/*
 * Backs the dialog that binds shared parameters from a chosen file to checked categories of the
 * active document. The constructor builds two observable row lists with filtered default views,
 * the commands, the preset bar and the toast timer, and fills the categories once. Choosing a file
 * queues LoadFile into the Revit session. LoadFile reads the file through SharedParamService.Read
 * and merges rows in place by GUID key, so check marks survive a reread. Every row's Toggled event
 * runs Requery, which refreshes the counters and command states. Add passes the checked parameters
 * and categories to SharedParamService.Add, then re-marks which parameters are already in the
 * project and reports through a toast or a dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Presets;
using AlraDex.Core.Views;
using Application = Autodesk.Revit.ApplicationServices.Application;
using AlraDex.Core.Watch;
using AlraDex.ProjectParams.Services;

namespace AlraDex.ProjectParams.ViewModels
{
    /// <summary>Общий RelayCommand перенесён в Core/Views/RevitCommand.cs.</summary>
    public class RelayCommand : AlraDex.Core.Views.RevitCommand
    {
        /// <summary>
        /// Reload and Add are built on this type, while Browse and the two check-all commands use
        /// UiCommand.
        /// </summary>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
            : base(execute, canExecute) { }
    }

    /// <summary>
    /// 11 Сем. Пакетное добавление общих параметров к категориям.
    ///
    /// Параметров отмечается сколько нужно, категорий - тоже сколько нужно, и
    /// всё это уходит одним нажатием.
    /// </summary>
    public class ProjectParamsViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance
    {
        private const string DialogTitle = "AlraDex: Параметры в проект";

        private readonly UIApplication _uiapp;
        /// <summary>
        /// Captured once; with no active document it stays null, so Read marks nothing as already
        /// in the project and SharedParamService.Add returns an empty result.
        /// </summary>
        private readonly Document _doc;

        /// <summary>
        /// Owner for the queued file read and the failure dialog; nothing in this class assigns it.
        /// </summary>
        public Window OwnerWindow { get; set; }
        public ObservableCollection<CheckRow> Params { get; }
        public ICollectionView ParamsView { get; }
        public ObservableCollection<CheckRow> Categories { get; }
        public ICollectionView CategoriesView { get; }

        public PresetBarViewModel Presets { get; }

        public ICommand BrowseCommand { get; }
        public ICommand ReloadCommand { get; }
        public ICommand CheckParamsCommand { get; }
        public ICommand CheckCategoriesCommand { get; }
        public ICommand AddCommand { get; }

        public string Hint
        {
            get
            {
                return "Добавляет общие параметры из файла сразу к нескольким категориям. " +
                    "Файл общих параметров у Revit один на сессию, поэтому на время чтения он подменяется, " +
                    "а потом возвращается прежний: ваш выбор в настройках Revit не поменяется. " +
                    "Если параметр уже привязан, его привязка дополняется отмеченными категориями, а не заменяется.";
            }
        }

        public ProjectParamsViewModel(UIApplication uiapp)
        {
            _uiapp = uiapp;
            _doc = uiapp != null && uiapp.ActiveUIDocument != null ? uiapp.ActiveUIDocument.Document : null;

            Params = new ObservableCollection<CheckRow>();
            // The default view is the one WPF uses when the collection itself is bound, so the
            // filter applies to the list on screen, and a change in the search text needs Refresh.
            ParamsView = CollectionViewSource.GetDefaultView(Params);
            ParamsView.Filter = FilterParam;

            Categories = new ObservableCollection<CheckRow>();
            CategoriesView = CollectionViewSource.GetDefaultView(Categories);
            CategoriesView.Filter = FilterCategory;

            // Reload is only enabled once a path is set; whether the file exists is left to Read,
            // which reports a missing file as a failure.
            ReloadCommand = new RelayCommand(delegate { LoadFile(); }, delegate { return !string.IsNullOrWhiteSpace(_filePath); });
            AddCommand = new RelayCommand(delegate { Add(); }, delegate { return CanAdd; });
            BrowseCommand = new UiCommand(delegate { Browse(); });
            // The command parameter "1" checks every row that passes the current search, and any
            // other value, or none, unchecks them.
            CheckParamsCommand = new UiCommand(delegate(object o) { SetAll(ParamsView, o); });
            CheckCategoriesCommand = new UiCommand(delegate(object o) { SetAll(CategoriesView, o); });

            // Apply ends in LoadFile, which switches the session's shared parameter file and so
            // has to run in the Revit session.
            Presets = new PresetBarViewModel("projectparams", Capture, Apply, applyInRevit: true);

            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            // Stopping the timer on its first tick makes it one-shot, so each toast hides once.
            _toastTimer.Tick += delegate(object s, System.EventArgs e)
            {
                var timer = s as DispatcherTimer;
                if (timer != null) timer.Stop();
                ToastVisible = false;
            };
            // Categories are listed only here; later model changes do not add or remove category
            // rows.
            LoadCategories();
        }

        // ============================================================
        //  файл общих параметров
        // ============================================================

        private string _filePath = string.Empty;
        /// <summary>
        /// Tells a read failure apart from an empty file for ParamsEmptyText, since both leave the
        /// list empty.
        /// </summary>
        private bool _fileFailed;
        private string _toastMessage;
        private bool _toastVisible;
        private readonly DispatcherTimer _toastTimer;

        public string FilePath
        {
            get { return _filePath; }
            set
            {
                // Setting the path does not read the file. It re-evaluates Reload's CanExecute and
                // the empty-list text, both of which depend on the path.
                if (Set(ref _filePath, value ?? string.Empty))
                {
                    CommandManager.InvalidateRequerySuggested();
                    ParamsShownChanged();
                }
            }
        }

        private void Browse()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = "Файл общих параметров (*.txt)|*.txt|Все файлы (*.*)|*.*";
                try
                {
                    // An empty or malformed path can throw here; the catch leaves the dialog at
                    // its default folder.
                    var dir = System.IO.Path.GetDirectoryName(_filePath);
                    if (!string.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir)) dialog.InitialDirectory = dir;
                }
                catch { }
                // Cancelling leaves the path and the list as they were.
                if (dialog.ShowDialog() != DialogResult.OK) return;
                FilePath = dialog.FileName;
            }

            // Перечитываем в сессии, потому что файл общих параметров переключается
            // только там. По завершении перечитывается и список.
            RevitQueue.Post(OwnerWindow, delegate { LoadFile(); }, "чтение файла общих параметров");
        }

        /// <summary>Перечитывает файл. Только в сессии: он же его и переключает.</summary>
        private void LoadFile()
        {
            string failure;
            // A failed read is treated as no items, so the list is synced against nothing rather
            // than against a partial result.
            var read = SharedParamService.Read(_uiapp != null ? _uiapp.Application : null, _doc, _filePath, out failure);
            if (failure != null) read = new List<SharedParamItem>();

            // Список перечитывается по месту, сохраняя отмеченные строки.
            var synced = RowSync.Merge(Params, read,
                row => row.Param == null ? null : row.Param.Key,
                item => item.Key,
                delegate(SharedParamItem item)
                {
                    // Only new rows subscribe to Requery. A reused row keeps its subscription and
                    // its check mark, and a parameter renamed in the file but with the same GUID
                    // keeps its row.
                    var row = new CheckRow { Param = item, Display = item.Display, Detail = item.Detail, SearchBlob = item.SearchBlob };
                    row.Toggled += Requery;
                    return row;
                },
                delegate(CheckRow row, SharedParamItem item) { row.Update(item); });

            RowSync.Apply(Params, synced);

            // Reused rows may get a new SearchBlob, so the filter is re-run; with a blank search
            // every row passes anyway.
            if (!string.IsNullOrWhiteSpace(_paramSearch)) ParamsView.Refresh();

            // On success the status reads, for example, "Параметров в файле: 12, из них уже в
            // проекте: 3".
            StatusText = failure ?? InProjectText();
            FileFailed = failure != null;
            ParamsShownChanged();
            // Rows dropped by the merge may have been checked, so the counters and CanAdd are
            // raised again.
            Requery();
        }

        private string InProjectText()
        {
            // Reads Param without a null check, relying on every row built by LoadFile carrying
            // one.
            return "Параметров в файле: " + Params.Count + ", из них уже в проекте: " + Params.Count(p => p.Param.InProject);
        }

        public WatchMode WatchMode { get { return WatchMode.OnReturn; } }
        /// <summary>
        /// Add re-marks the in-project flags itself, right after its transaction.
        /// </summary>
        public bool WatchOwnEdits { get { return false; } }

        public bool Matters(ModelChange change)
        {
            // Ignores what the change was and asks only whether some row's flag would now flip.
            // For example, a row marked in the project whose parameter was deleted returns true.
            if (change == null || _doc == null || Params.Count == 0) return false;
            var names = SharedParamService.ExistingNames(_doc);
            return Params.Any(row => row.Param != null && row.Param.InProject != names.Contains(row.Param.Name));
        }

        public void ModelChanged(ModelChange change)
        {
            if (!Matters(change)) return;
            // The counts replace the status only when a flag actually flipped, so Add's summary
            // stays up after unrelated edits.
            if (RefreshInProject()) StatusText = InProjectText();
        }

        /// <summary>
        /// Обновляет только колонку «уже в проекте», без полного перечитывания файла.
        /// Возвращает true, если что-то переключилось: так ModelChanged понимает,
        /// стоит ли переписывать подпись, а вызывающий сам решает, про что обновить.
        /// </summary>
        private bool RefreshInProject()
        {
            var names = SharedParamService.ExistingNames(_doc);
            bool changed = false;
            foreach (var row in Params)
            {
                if (row.Param == null) continue;
                bool now = names.Contains(row.Param.Name);
                if (row.Param.InProject == now) continue;
                row.Param.InProject = now;
                // Detail raises its own change only when the text differs, which updates the row's
                // «уже в проекте» suffix.
                row.Detail = row.Param.Detail;
                changed = true;
            }
            // CheckedInProject is computed from these flags, so its binding has to be told.
            if (changed) OnChanged("CheckedInProject");
            return changed;
        }

        private void LoadCategories()
        {
            Categories.Clear();
            foreach (var c in SharedParamService.BindableCategories(_doc))
            {
                var row = new CheckRow { Category = c.Category, Display = c.Name, SearchBlob = c.Name };
                row.Toggled += Requery;
                Categories.Add(row);
            }
        }

        #region поиск и тип

        private string _paramSearch = string.Empty;
        private string _categorySearch = string.Empty;
        private bool _instance = true;

        public string ParamSearch
        {
            get { return _paramSearch; }
            // A new search can hide every row, so the empty-state properties are raised along with
            // the refresh.
            set { if (Set(ref _paramSearch, value ?? string.Empty)) { ParamsView.Refresh(); ParamsShownChanged(); } }
        }

        /// <summary>
        /// Reflects the filtered view, not the collection, so a search that matches nothing also
        /// counts as empty.
        /// </summary>
        public bool ParamsEmpty { get { return ParamsView.IsEmpty; } }

        public string ParamsEmptyText
        {
            get
            {
                // The order matters: no file, then a failed read, then a genuinely empty file;
                // only when all of those are ruled out is the search to blame.
                if (string.IsNullOrWhiteSpace(_filePath)) return "Выберите файл общих параметров";
                if (FileFailed) return "Файл не прочитался, причина ниже";
                if (Params.Count == 0) return "Файл общих параметров пуст";
                return "Ни один параметр не подходит под поиск";
            }
        }

        private void ParamsShownChanged()
        {
            OnChanged("ParamsEmpty");
            OnChanged("ParamsEmptyText");
        }

        public string CategorySearch
        {
            get { return _categorySearch; }
            // Only the parameter list has an empty-state text, so nothing else is raised here.
            set { if (Set(ref _categorySearch, value ?? string.Empty)) CategoriesView.Refresh(); }
        }

        private bool FilterParam(object candidate) { return Matches(candidate, _paramSearch); }
        private bool FilterCategory(object candidate) { return Matches(candidate, _categorySearch); }

        private static bool Matches(object candidate, string search)
        {
            var row = candidate as CheckRow;
            if (row == null) return false;
            if (string.IsNullOrWhiteSpace(search)) return true;
            // Case-insensitive substring in the current culture. A parameter's blob holds its
            // name, group and type, so "стен" finds «Стены» and also any parameter in a group of
            // that name.
            return (row.SearchBlob ?? string.Empty).IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private static void SetAll(ICollectionView view, object parameter)
        {
            bool value = parameter != null && parameter.ToString() == "1";
            // Each row whose state changes fires Toggled, so Requery runs once per changed row.
            foreach (var row in view.Cast<CheckRow>()) row.IsChecked = value;
        }

        public bool IsInstance
        {
            get { return _instance; }
            set { if (Set(ref _instance, value)) OnChanged("IsType"); }
        }

        public bool IsType
        {
            get { return !_instance; }
            // Routed through IsInstance so that both IsInstance and IsType are raised.
            set { IsInstance = !value; }
        }

        #endregion

        #region счётчики

        public bool FileFailed
        {
            get { return _fileFailed; }
            private set { Set(ref _fileFailed, value); }
        }

        /// <summary>
        /// Для каждого отмеченного параметра: заведён ли он уже в проект.
        /// </summary>
        public IList<bool> CheckedInProject
        {
            // A new list on each read, one entry per checked row in list order. For example, three
            // checked rows, the second already bound, give [false, true, false].
            get { return Params.Where(p => p.IsChecked).Select(p => p.Param != null && p.Param.InProject).ToList(); }
        }

        public int CheckedCategories
        {
            get { return Categories.Count(c => c.IsChecked); }
        }

        private string _statusText = string.Empty;
        public string StatusText
        {
            get { return _statusText; }
            private set { Set(ref _statusText, value); }
        }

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

        public string CountText
        {
            get
            {
                return "Параметров: " + Params.Count(p => p.IsChecked) + "  ·  категорий: " + Categories.Count(c => c.IsChecked);
            }
        }

        public bool CanAdd
        {
            // Both sides must have a check, because SharedParamService.Add does nothing with an
            // empty list.
            get { return Params.Any(p => p.IsChecked) && Categories.Any(c => c.IsChecked); }
        }

        private void Requery()
        {
            OnChanged("CountText");
            OnChanged("CanAdd");
            OnChanged("CheckedInProject");
            OnChanged("CheckedCategories");
            // Makes WPF re-ask CanExecute, which enables or disables Add and Reload.
            CommandManager.InvalidateRequerySuggested();
        }

        #endregion

        #region добавление

        private void Add()
        {
            var selected = Params.Where(p => p.IsChecked).Select(p => p.Param).ToList();
            var categories = Categories.Where(c => c.IsChecked).Select(c => c.Category).ToList();
            // Repeats CanAdd for the case where the command runs without a fresh CanExecute.
            if (selected.Count == 0 || categories.Count == 0) return;

            var result = SharedParamService.Add(
                _uiapp != null ? _uiapp.Application : null,
                _doc,
                selected,
                categories,
                _instance);

            // Only the added count is always shown. For example, Added 2, Updated 1, Skipped 0
            // gives "Добавлено: 2, дополнено: 1". A rolled-back commit yields "Добавлено: 0" and a
            // single failure.
            string summary =
                "Добавлено: " + result.Added +
                (result.Updated > 0 ? ", дополнено: " + result.Updated : string.Empty) +
                (result.Skipped > 0 ? ", пропущено: " + result.Skipped : string.Empty) +
                (result.KeptKind > 0 ? ". Уже были в проекте с другим видом привязки и его сохранили: " + result.KeptKind : string.Empty);

            // Колонка «уже в проекте» обновляется сразу после добавления.
            RefreshInProject();

            StatusText = summary;

            if (result.Failures.Count == 0)
            {
                ShowToast(summary);
            }
            else
            {
                // The total is given in full, but only the first ten messages are listed. For
                // example, 14 failures show "Не получилось: 14" and ten lines.
                var text = summary + Environment.NewLine + Environment.NewLine + "Не получилось: " + result.Failures.Count +
                    Environment.NewLine + string.Join(Environment.NewLine, result.Failures.Take(10));
                TelretiaDialog.Message(OwnerWindow, text, DialogTitle);
            }
        }

        #endregion

        #region пресет

        private string Capture()
        {
            // bool.ToString writes "True" or "False", which is what ApplyPresetNow compares
            // against.
            var lines = new List<string> { "file=" + _filePath, "instance=" + _instance.ToString() };
            // Отмеченное, а не видимое.
            lines.AddRange(Params.Where(p => p.IsChecked).Select(p => "param=" + p.Display));
            lines.AddRange(Categories.Where(c => c.IsChecked).Select(c => "category=" + c.Display));
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Восстановление при загрузке пресета. Ошибка восстановления глотается.
        /// </summary>
        private void Apply(string body)
        {
            // A throw midway leaves the settings read up to that point applied.
            try { ApplyPresetNow(body); } catch { }
        }

        private void ApplyPresetNow(string body)
        {
            var paramNames = new List<string>();
            var categoryNames = new List<string>();
            foreach (var line in (body ?? string.Empty).Split('\n'))
            {
                // The line is cut at the first '=', so a value may itself contain '=': "param=A=B"
                // gives the value "A=B". Lines with no key are skipped, and unknown keys are
                // ignored.
                int cut = line.IndexOf('=');
                if (cut <= 0) continue;
                var value = line.Substring(cut + 1);
                switch (line.Substring(0, cut))
                {
                    case "file": FilePath = value; break;
                    // Any value other than "True" selects a type binding.
                    case "instance": IsInstance = value == bool.TrueString; break;
                    case "param": paramNames.Add(value); break;
                    case "category": categoryNames.Add(value); break;
                }
            }

            // Файл перечитывается до отметок, иначе отмечать было бы нечего.
            if (!string.IsNullOrWhiteSpace(_filePath)) LoadFile();

            // Every row is set, so rows not named in the preset are unchecked. A name shared by
            // parameters in different groups checks all of them. With no file in the preset, the
            // old rows stay and are matched against the stored names.
            foreach (var row in Params) row.IsChecked = paramNames.Contains(row.Display);
            foreach (var row in Categories) row.IsChecked = categoryNames.Contains(row.Display);
            Requery();
        }

        #endregion

        private void ShowToast(string message)
        {
            ToastMessage = message;
            ToastVisible = true;
            // Restarting gives a toast shown while another is visible the full 2.5 seconds.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string name)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Raises the name of the calling property, so it must be called from that property's own
        /// setter. It returns true only on a real change, which callers use to skip refresh work.
        /// </summary>
        private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            OnChanged(name);
            return true;
        }
    }
}
