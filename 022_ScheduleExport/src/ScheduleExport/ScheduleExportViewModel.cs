/*
 * Backs a WPF window that exports Revit schedule views. It lists the schedules collected from the
 * document as checkable rows, shown through a filtered collection view. The active export config,
 * the named schedule sets and the named configs live in a settings object that is loaded at
 * construction and written back through PersistSettings. Model-change callbacks merge added,
 * renamed and deleted schedules into Items, and a timed toast reports checked rows that vanished
 * or came back. Both export paths resolve schedules against the document before passing them to
 * ExportViews.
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
using System.Diagnostics;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core.Watch;
using AlraDex.Core.Views;
using AlraDex.Core.Elements;
using AlraDex.ScheduleExport.Services;
using AlraDex.ScheduleExport.ViewModels;
using AlraDex.ScheduleExport.Models;
using AlraDex.ScheduleExport.Views;

namespace ScheduleExport
{
    public partial class ScheduleExportViewModel : INotifyPropertyChanged, IWatchesModel, IFollowsRevit
    {
        /// <summary>
        /// Caption passed to every message, confirm and remember-choice dialog this class opens.
        /// </summary>
        private const string Title = "AlraDex: Спецификации в Excel";

        private readonly UIDocument _uidoc;
        /// <summary>
        /// Taken from the UI document once. Collecting schedules, resolving ids and reading the
        /// active view all go through this reference.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Идёт массовое обновление чекбоксов (выбрать все/ничего, переключение набора) —
        /// событие Checked не реагирует, перепись делаем один раз в конце.
        /// </summary>
        private bool _suppressItemEvents;
        /// <summary>
        /// Cached answer to whether the active view is a schedule. ExportCurrentCommand's
        /// CanExecute reads it, and Sync asks WPF to requery commands only when it flips.
        /// </summary>
        private bool _currentIsSchedule;
        private string _toastMessage;
        private bool _toastVisible;
        /// <summary>
        /// Created lazily on the first ShowToast and reused afterwards, so only one hide countdown
        /// runs at a time.
        /// </summary>
        private DispatcherTimer _toastTimer;
        /// <summary>
        /// Reserve of rows taken out of the list, keyed by element number. RemoveItems fills it and
        /// RowSync.Merge receives it, so a row that returns can be reported as Restored instead of
        /// Created.
        /// </summary>
        private readonly RowReserve<long, ScheduleItemViewModel> _removed = new RowReserve<long, ScheduleItemViewModel>();
        /// <summary>
        /// Tracks checked rows that went away. Gone records them, Back returns the names of those
        /// that reappear, and TakeUntold drains names not yet reported for the toast and export
        /// messages.
        /// </summary>
        private readonly GoneNotice<long> _told = ReturnNotes.Notice();

        /// <summary>
        /// Order matters here. Settings must load before Config and the saved selections are read.
        /// Items must exist and be subscribed before the view and filter are attached. Commands
        /// must exist before SelectedSet is assigned, because that setter applies the set to the
        /// rows and shows a toast.
        /// </summary>
        public ScheduleExportViewModel(UIDocument uidoc)
        {
            _uidoc = uidoc;
            _doc = uidoc.Document;

            Settings = ScheduleSettingsStore.Load();
            // At startup Config is the same object as Settings.Current, not a copy, so edits go
            // straight into the saved current config. A fresh ExportConfig is used only when
            // nothing was saved.
            Config = Settings.Current ?? new ExportConfig();

            Items = new ObservableCollection<ScheduleItemViewModel>();
            // Every row is subscribed so that ticking its checkbox updates the counters and
            // re-evaluates the export command.
            foreach (ViewSchedule v in ScheduleReader.Collect(_doc))
                Items.Add(SubscribeItem(new ScheduleItemViewModel(v, ScheduleReader.KindLabel(v))));
            // The default view is used, so the DataGrid binding and IsFilterEmpty see the same
            // filtered sequence.
            ItemsView = CollectionViewSource.GetDefaultView(Items);
            ItemsView.Filter = FilterItem;
            // Live filtering on Name lets a row renamed by a model update drop in or out of the
            // current search without a manual Refresh.
            EnableLiveFiltering(ItemsView);

            Sets = new ObservableCollection<string>(Settings.Sets.Select(s => s.Name));
            Configs = new ObservableCollection<string>(Settings.Configs.Select(c => c.Name));

            // Seeds the cache that later Sync calls compare against. Without it, the first change
            // event could skip the command requery.
            _currentIsSchedule = HasActiveSchedule();

            // Select all and select none act only on rows that pass the search filter (see
            // SetAllChecked).
            SelectAllVisibleCommand = new UiCommand(_ => SetAllChecked(true));
            SelectNoneVisibleCommand = new UiCommand(_ => SetAllChecked(false));
            ClearSearchCommand = new UiCommand(_ => SearchText = string.Empty);
            AddSetCommand = new UiCommand(_ => AddSetFlow());
            // The save, rename and delete commands for sets and configs are enabled only while a
            // non-blank name is selected. Each handler repeats that check before acting.
            SaveSetCommand = new UiCommand(_ => SaveSet(), _ => !string.IsNullOrWhiteSpace(SelectedSet));
            RenameSetCommand = new UiCommand(_ => RenameSetFlow(), _ => !string.IsNullOrWhiteSpace(SelectedSet));
            DeleteSetCommand = new UiCommand(_ => DeleteSet(), _ => !string.IsNullOrWhiteSpace(SelectedSet));
            AddConfigCommand = new UiCommand(_ => AddConfigFlow());
            SaveConfigCommand = new UiCommand(_ => SaveConfig(), _ => !string.IsNullOrWhiteSpace(SelectedConfig));
            RenameConfigCommand = new UiCommand(_ => RenameConfigFlow(), _ => !string.IsNullOrWhiteSpace(SelectedConfig));
            DeleteConfigCommand = new UiCommand(_ => DeleteConfig(), _ => !string.IsNullOrWhiteSpace(SelectedConfig));
            BrowseFolderCommand = new UiCommand(_ => BrowseFolder());
            CloseCommand = new UiCommand(_ => OwnerWindow?.Close());
            // Enabled while at least one row is checked. ItemPropertyChanged and RaiseItemsChanged
            // call InvalidateRequerySuggested so the button follows the checkboxes.
            ExportCommand = new RelayCommand(_ => Export(), _ => CheckedCount > 0);
            // Enabled from the cached flag. Sync refreshes that flag when the active view switches
            // to or from a schedule.
            ExportCurrentCommand = new RelayCommand(_ => ExportCurrent(), _ => _currentIsSchedule);

            // Подставляем сохранённый выбор набора/конфига.
            if (!string.IsNullOrWhiteSpace(Settings.LastConfigName) && Settings.Configs.Any(c => string.Equals(c.Name, Settings.LastConfigName, StringComparison.OrdinalIgnoreCase)))
            {
                // The backing field is written directly, bypassing the SelectedConfig setter.
                // Config therefore stays the loaded Settings.Current, is not replaced by a clone
                // of the stored config, and no toast fires. Only its Name is stamped. The name
                // must be non-blank and match a stored config case-insensitively.
                _selectedConfig = Settings.LastConfigName;
                Config.Name = Settings.LastConfigName;
            }
            // Assigned through the setter, so ApplySet ticks the set's rows. A saved name with no
            // matching set changes no checkboxes, because ApplySet returns early.
            if (!string.IsNullOrWhiteSpace(Settings.LastSetName))
                SelectedSet = Settings.LastSetName;
        }

        // ---------------------------------------------------------------- state

        public ScheduleExportSettings Settings { get; }

        /// <summary>Все спеки документа.</summary>
        public ObservableCollection<ScheduleItemViewModel> Items { get; }

        /// <summary>Отфильтрованный список (DataGrid биндится сюда).</summary>
        public ICollectionView ItemsView { get; }

        /// <summary>
        /// Display-name mirror of Settings.Sets. Add, rename and delete update both lists by hand.
        /// </summary>
        public ObservableCollection<string> Sets { get; }
        /// <summary>
        /// Display-name mirror of Settings.Configs, kept in step the same way as Sets.
        /// </summary>
        public ObservableCollection<string> Configs { get; }

        /// <summary>
        /// Owner for dialogs. It may be null: PromptName then shows an unowned dialog, and
        /// CloseCommand does nothing.
        /// </summary>
        public Window OwnerWindow { get; set; }

        public ExportConfig Config
        {
            get => _config;
            // Replacing the whole config re-raises every property that reads from it, including
            // the format and preview values, via RaiseAll.
            private set { _config = value; RaiseAll(); }
        }
        private ExportConfig _config;

        public string Folder
        {
            get => Config.Folder;
            // Writes into the current config only. Nothing reaches disk until PersistSettings
            // runs.
            set { Config.Folder = value; Raise(nameof(Folder)); }
        }

        public bool SeparateFiles
        {
            get => Config.SeparateFiles;
            // SeparateFiles decides IsSingleFile and IsPerFile for XLSX, so those and the preview
            // texts are raised together.
            set
            {
                Config.SeparateFiles = value;
                Raise(nameof(SeparateFiles));
                Raise(nameof(IsSingleFile));
                Raise(nameof(IsPerFile));
                RaisePreview();
            }
        }

        public string FilePrefix
        {
            get => Config.FilePrefix;
            set { Config.FilePrefix = value; Raise(nameof(FilePrefix)); RaisePreview(); }
        }

        public string FileName
        {
            get => Config.FileName;
            set { Config.FileName = value; Raise(nameof(FileName)); RaisePreview(); }
        }

        public bool ExportTitle
        {
            get => Config.ExportTitle;
            set { Config.ExportTitle = value; Raise(nameof(ExportTitle)); }
        }

        public bool KeepFormatting
        {
            get => Config.KeepFormatting;
            set { Config.KeepFormatting = value; Raise(nameof(KeepFormatting)); }
        }

        public bool IsXlsx
        {
            get => Config.Format == ExportFormat.Xlsx;
            // Radio-button style: assigning false is ignored, so only the option being switched on
            // changes Format.
            set { if (value) { Config.Format = ExportFormat.Xlsx; ApplyFormat(); } }
        }

        public bool IsCsv
        {
            get => Config.Format == ExportFormat.Csv;
            set { if (value) { Config.Format = ExportFormat.Csv; ApplyFormat(); } }
        }

        /// <summary>
        /// Only XLSX without SeparateFiles is a single workbook. CSV counts as per-file even when
        /// SeparateFiles is false.
        /// </summary>
        public bool IsSingleFile => Config.Format == ExportFormat.Xlsx && !Config.SeparateFiles;
        public bool IsPerFile => !IsSingleFile;

        /// <summary>
        /// Any format other than Xlsx maps to .csv.
        /// </summary>
        public string FileExtension => Config.Format != ExportFormat.Xlsx ? ".csv" : ".xlsx";

        /// <summary>
        /// Raises every value derived from Format, then the preview texts.
        /// </summary>
        private void ApplyFormat()
        {
            Raise(nameof(IsCsv));
            Raise(nameof(IsXlsx));
            Raise(nameof(IsSingleFile));
            Raise(nameof(IsPerFile));
            Raise(nameof(FileExtension));
            RaisePreview();
        }

        /// <summary>
        /// Комбо режима вывода: один XLSX | Отдельные XLSX | Отдельные CSV
        /// </summary>
        public string OutputMode
        {
            // CSV takes precedence over SeparateFiles. A CSV config with SeparateFiles false still
            // reports the separate-CSV label.
            get
            {
                if (IsCsv) return "Отдельные файлы CSV";
                return Config.SeparateFiles ? "Отдельные файлы XLSX" : "Один файл XLSX";
            }
            set
            {
                // Choosing CSV leaves SeparateFiles as it was. A string matching none of the three
                // labels changes nothing.
                if (value == "Отдельные файлы CSV") IsCsv = true;
                else if (value == "Отдельные файлы XLSX") { IsXlsx = true; SeparateFiles = true; }
                else if (value == "Один файл XLSX") { IsXlsx = true; SeparateFiles = false; }
            }
        }

        /// <summary>Есть ли префикс (только в режиме отдельных файлов).</summary>
        public bool HasPrefix => IsPerFile && !string.IsNullOrWhiteSpace(Config.FilePrefix);

        /// <summary>Отмеченные спеки (в порядке списка).</summary>
        public IList<string> CheckedNames =>
            Items.Where(i => i.IsChecked).Select(i => i.Name).ToList();

        /// <summary>Название схемы (префикс), для превью.</summary>
        public string SchemePrefix
        {
            // Empty unless in per-file mode with a non-blank prefix. Otherwise the prefix goes
            // through FileNames.TrimLeading.
            get
            {
                if (!HasPrefix) return string.Empty;
                return FileNames.TrimLeading(Config.FilePrefix);
            }
        }

        /// <summary>Что получится — текст над кнопкой (без пути, он в поле папки выше).</summary>
        public string OutputSummary => BuildOutputSummary(OutputMode, CheckedCount, HasPrefix ? Config.FilePrefix : null, Config.FileName);

        /// <summary>
        /// Сводка получаемого — чистая функция (для проверки без Revit).
        /// <paramref name="schemePrefix"/> — префикс из настроек схемы, <paramref name="namePattern"/> — маска имени файла из конфига.
        /// </summary>
        public static string BuildOutputSummary(string mode, int n, string schemePrefix, string namePattern)
        {
            // A count of zero or less yields the prompt to tick schedules, whatever the mode.
            if (n <= 0) return "Отметьте спеки для выгрузки";
            // The scheme clause is added only when a prefix is given. It is used only by the two
            // per-file modes.
            string pre = string.IsNullOrWhiteSpace(schemePrefix) ? string.Empty : " со схемой «" + FileNames.TrimLeading(schemePrefix) + "»";
            // Example: mode set to the separate-CSV label, n = 3 and no prefix gives "3 файлов
            // CSV".
            if (mode == "Отдельные файлы CSV") return "" + n + " файлов CSV" + pre;
            if (mode == "Отдельные файлы XLSX") return "" + n + " файлов Excel" + pre;
            // Any mode other than the two per-file labels, including an unknown string, falls
            // through to the single-workbook text. Example: pattern " Отчёт " and n = 4 gives
            // "Одна таблица Excel: Отчёт.xlsx, листов: 4"; a blank pattern uses "спецификация".
            string fn = string.IsNullOrWhiteSpace(namePattern) ? "спецификация" : namePattern.Trim();
            return "Одна таблица Excel: " + fn + ".xlsx, листов: " + n;
        }

        /// <summary>
        /// Raised whenever format, separation, prefix or file name change, because the preview
        /// texts derive from all of them.
        /// </summary>
        private void RaisePreview()
        {
            Raise(nameof(OutputMode));
            Raise(nameof(HasPrefix));
            Raise(nameof(SchemePrefix));
            Raise(nameof(OutputSummary));
        }

        /// <summary>
        /// Everything that depends on which rows are checked. The export command's requery is
        /// handled separately by the callers.
        /// </summary>
        private void RaiseCounters()
        {
            Raise(nameof(CheckedCount));
            Raise(nameof(CheckedNames));
            Raise(nameof(VisibleSummary));
            Raise(nameof(OutputSummary));
        }

        /// <summary>
        /// Used after Config is replaced. ApplyFormat is called last so it covers the format flags
        /// and the previews.
        /// </summary>
        private void RaiseAll()
        {
            Raise(nameof(Folder));
            Raise(nameof(SeparateFiles));
            Raise(nameof(FilePrefix));
            Raise(nameof(FileName));
            Raise(nameof(ExportTitle));
            Raise(nameof(KeepFormatting));
            ApplyFormat();
        }

        // ---------- поиск и фильтр ----------

        public string SearchText
        {
            get => _searchText;
            set
            {
                // Acts only when the text really changes. Refresh re-runs FilterItem over all
                // rows, and the empty-filter flag is raised afterwards because it reads the
                // refreshed view.
                if (SetProperty(ref _searchText, value))
                {
                    ItemsView.Refresh();
                    RaiseCounters();
                    Raise(nameof(IsFilterEmpty));
                }
            }
        }
        /// <summary>
        /// Starts empty rather than null, so the first assignment of an empty string counts as no
        /// change.
        /// </summary>
        private string _searchText = string.Empty;

        private bool FilterItem(object o)
        {
            // Objects that are not rows are hidden.
            if (!(o is ScheduleItemViewModel item)) return false;
            // A blank or whitespace-only search shows every row.
            if (string.IsNullOrWhiteSpace(_searchText)) return true;
            // Case-insensitive substring match in the current culture, with the search text
            // trimmed. Example: " wall " matches a row named "Exterior Wall".
            return item.Name.IndexOf(_searchText.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>В документе нет спек вообще.</summary>
        public bool IsNoItemsAtAll => Items.Count == 0;

        /// <summary>Спеки есть, но под фильтр ничего не попало.</summary>
        public bool IsFilterEmpty => Items.Count > 0 && !ItemsView.Cast<object>().Any();

        /// <summary>Отмечено всего (для итога в списке наборов).</summary>
        public int CheckedCount => Items.Count(i => i.IsChecked);

        /// <summary>
        /// Counts all checked rows, including those the filter currently hides.
        /// </summary>
        public string VisibleSummary => "Отмечено: " + CheckedCount;

        // ------------------------------------ следят за Revit (IWatchesModel)

        /// <summary>Активный вид, если это спека.</summary>
        private ViewSchedule GetActiveSchedule()
        {
            // Reading ActiveView can throw. Any exception is treated as no active schedule.
            try { return _doc.ActiveView as ViewSchedule; }
            catch { return null; }
        }

        /// <summary>Можно ли сейчас выгрузить текущую спеку (активный вид — спека).</summary>
        private bool HasActiveSchedule()
        {
            return GetActiveSchedule() != null;
        }

        /// <summary>
        /// Uses the view carried by the change instead of re-reading the document. A null change is
        /// ignored.
        /// </summary>
        public void RevitChanged(RevitChange c)
        {
            if (c == null) return;
            Sync(c.ActiveView is ViewSchedule);
        }

        private void RevitDocumentChanged()
        {
            // Re-reads the document's active view after model changes, which may have closed or
            // replaced the shown schedule.
            bool isSchedule = HasActiveSchedule();
            Sync(isSchedule);
        }

        private void Sync(bool isSchedule)
        {
            // Requerying only on a flip avoids invalidating every command on each Revit event.
            if (isSchedule == _currentIsSchedule) return;
            _currentIsSchedule = isSchedule;
            CommandManager.InvalidateRequerySuggested();
        }

        public WatchMode WatchMode => WatchMode.OnReturn;

        /// <summary>
        /// Edits made by this window are not reported back to ModelChanged.
        /// </summary>
        public bool WatchOwnEdits => false;

        /// <summary>
        /// Синхронизироваться с моделью: новая спека сразу в списке, пропавшая — убирается.
        /// </summary>
        public void ModelChanged(ModelChange c)
        {
            // With no document or no change, nothing is merged and the active-view check is
            // skipped as well.
            if (c == null || _doc == null) return;
            // Полный пересчёт списка — только когда могли появиться/пропасть спеки.
            if (c.Whole)
            {
                // A full rescan passes null for touched and deleted. Merge then compares the whole
                // list, and SyncItems counts every removed checked row as deleted.
                SyncItems(ScheduleReader.Collect(_doc), null, null);
            }
            else
            {
                // On a partial change, ids of listed schedules that were deleted and ids of any
                // ViewSchedule added or changed (new or renamed) are merged. The merge then limits
                // its work to that touched set.
                List<ElementId> scheduleIds = c.DeletedOf(Items.Select(i => i.Id));
                // Ids of ViewSchedule elements the change reports as added or modified.
                List<ElementId> criteriaIds = c.ChangedOf(typeof(ViewSchedule));
                // If no listed schedule was deleted and no schedule changed, the list is left
                // alone. The active view is still re-checked below.
                if (scheduleIds.Count > 0 || criteriaIds.Count > 0)
                {
                    // Keys are element numbers, the same form as row Key, so deleted and changed
                    // ids share one set.
                    var touched = new HashSet<long>(criteriaIds.Select(ElementIds.Number));
                    touched.UnionWith(scheduleIds.Select(ElementIds.Number));
                    SyncItems(
                        ResolveSchedules(criteriaIds).Where(ScheduleReader.IsListed),
                        touched, scheduleIds);
                }
            }
            // Runs after every handled change, whether or not the list was merged.
            RevitDocumentChanged();
        }

        /// <summary>
        /// Resolves ids to live ViewSchedule objects. An id that fails to resolve, is not a
        /// schedule, is invalid or throws is skipped. A deleted id is therefore in touched but
        /// brings no schedule, which is how the merge drops its row.
        /// </summary>
        private List<ViewSchedule> ResolveSchedules(IEnumerable<ElementId> ids)
        {
            var list = new List<ViewSchedule>();
            foreach (ElementId id in ids)
            {
                try
                {
                    if (_doc.GetElement(id) is ViewSchedule v && v.IsValidObject) list.Add(v);
                }
                catch
                {
                }
            }
            return list;
        }

        /// <summary>Перепись набора спек: новые подхватить, пропавшие убрать, ключевые поля обновить.</summary>
        private void SyncItems(IEnumerable<ViewSchedule> schedules, ICollection<long> touched, IEnumerable<ElementId> deleted)
        {
            // Merge matches rows to schedules by element number and builds new rows or updates
            // existing ones with fresh name and kind label. With a touched set it limits its work
            // to those keys. It reports the resulting Rows plus the Created, Restored and Removed
            // rows, using the reserve for rows it brings back.
            MergeResult<ScheduleItemViewModel> r = RowSync.Merge(
                Items, schedules, touched,
                i => i.Key,
                v => ElementIds.Number(v.Id),
                v => new ScheduleItemViewModel(v, ScheduleReader.KindLabel(v)),
                (it, v) => it.Update(v, ScheduleReader.KindLabel(v)),
                _removed);
            // Removed rows stop feeding the counters. Created and restored rows are subscribed so
            // their checkboxes update counters like the rest.
            foreach (ScheduleItemViewModel it in r.Removed) it.PropertyChanged -= ItemPropertyChanged;
            foreach (ScheduleItemViewModel it in r.Created.Concat(r.Restored)) SubscribeItem(it);
            // новая спека встаёт по алфавиту
            RowSync.Apply(Items, r.Rows.OrderBy(i => i.Name ?? string.Empty, StringComparer.CurrentCultureIgnoreCase).ToList());
            RaiseItemsChanged();
            // отмеченные спеки, удалённые из модели, — в плашку
            var deletedIds = deleted == null ? null : new HashSet<long>(deleted.Select(ElementIds.Number));
            // After a full rescan (deleted is null) every removed checked row counts. After a
            // partial change, only removed rows whose key is among the deleted ids count.
            List<ScheduleItemViewModel> removedChecked = r.Removed.Where(i => i.IsChecked && (deletedIds == null || deletedIds.Contains(i.Key))).ToList();
            foreach (ScheduleItemViewModel i in removedChecked) _told.Gone(i.Key, i.Name, null);
            // Names of recorded rows that have just come back, so the toast can say they returned.
            List<string> revived = _told.Back(r.Restored.Concat(r.Created).Select(i => new KeyValuePair<long, string>(i.Key, i.Name)));
            string msg = ReturnNotes.Toast(removedChecked.Select(i => i.Name).ToList(), revived);
            // Toast returns null when there is nothing to report, and then no toast is shown.
            // Otherwise the toast stays 5 seconds.
            if (msg != null)
            {
                ShowToast(msg, 5);
            }
        }

        /// <summary>Спеки, которых больше нет в документе, убрать из списка.</summary>
        private void RemoveItems(IList<ScheduleItemViewModel> items)
        {
            // Export calls this for checked rows that no longer resolve. Each row is unsubscribed,
            // kept in the reserve so a later merge can restore it, recorded as gone, and removed
            // from Items.
            foreach (ScheduleItemViewModel it in items)
            {
                it.PropertyChanged -= ItemPropertyChanged;
                _removed.Keep(it.Key, it);
                _told.Gone(it.Key, it.Name, null);
                Items.Remove(it);
            }
            RaiseItemsChanged();
        }

        /// <summary>
        /// Besides the counters, refreshes the two empty-state flags and the export command after
        /// the row set changes.
        /// </summary>
        private void RaiseItemsChanged()
        {
            RaiseCounters();
            Raise(nameof(IsNoItemsAtAll));
            Raise(nameof(IsFilterEmpty));
            CommandManager.InvalidateRequerySuggested();
        }

        private ScheduleItemViewModel SubscribeItem(ScheduleItemViewModel item)
        {
            item.PropertyChanged += ItemPropertyChanged;
            return item;
        }

        /// <summary>
        /// Live filtering is enabled only when the view supports it. Without it, a renamed row is
        /// re-filtered only on the next Refresh.
        /// </summary>
        private static void EnableLiveFiltering(ICollectionView view)
        {
            if (!(view is ICollectionViewLiveShaping live) || !live.CanChangeLiveFiltering) return;
            live.LiveFilteringProperties.Add(nameof(ScheduleItemViewModel.Name));
            live.IsLiveFiltering = true;
        }

        private void ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only checkbox changes matter. During bulk updates the caller raises the counters
            // once at the end instead.
            if (_suppressItemEvents || e.PropertyName != nameof(ScheduleItemViewModel.IsChecked)) return;
            RaiseCounters();
            CommandManager.InvalidateRequerySuggested();
        }

        // ---------------------------------------------------------------- selection

        /// <summary>Выбрать/снять все ВИДИМЫЕ (сквозь установленный фильтр).</summary>
        private void SetAllChecked(bool value)
        {
            // The flag stops each row's change from raising counters. ToList snapshots the visible
            // rows first. Rows hidden by the search keep their state.
            _suppressItemEvents = true;
            foreach (ScheduleItemViewModel item in ItemsView.Cast<ScheduleItemViewModel>().ToList())
                item.IsChecked = value;
            _suppressItemEvents = false;

            RaiseCounters();
            CommandManager.InvalidateRequerySuggested();
        }

        public string SelectedSet
        {
            get => _selectedSet;
            set
            {
                // Re-selecting the current name returns early, so the set is not re-applied. A
                // blank name clears the selection without touching checkboxes.
                if (!SetProperty(ref _selectedSet, value)) return;
                if (string.IsNullOrWhiteSpace(value)) return;
                ApplySet(value);
            }
        }
        private string _selectedSet;

        // ------------------------------------------------------------ наборы

        private void ApplySet(string name)
        {
            // Sets are looked up case-insensitively. A name with no stored set changes nothing and
            // shows no toast.
            ScheduleSet set = Settings.Sets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            if (set == null) return;
            // A null name list counts as empty, so applying such a set unticks every row.
            var names = new HashSet<string>(set.ScheduleNames ?? new List<string>(), StringComparer.CurrentCultureIgnoreCase);
            _suppressItemEvents = true;
            // Every row is set, including rows hidden by the search, so checks outside the set are
            // cleared.
            foreach (ScheduleItemViewModel i in Items)
                i.IsChecked = names.Contains(i.Name);
            _suppressItemEvents = false;
            RaiseCounters();
            CommandManager.InvalidateRequerySuggested();

            // Example: a set of 5 names where 3 rows match gives missing = 2, which the toast
            // reports.
            int missing = names.Count - Items.Count(i => i.IsChecked);
            string msg = missing > 0 ? "Набор «" + name + "» применён — в файле не найдено: " + missing : "Набор «" + name + "» применён";
            ShowToast(msg);
        }

        private void AddSetFlow()
        {
            // PromptName returns null when the dialog is cancelled, so a cancel ends here.
            string name = PromptName("Новый набор", string.Empty);
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            // A name already stored (the null means no name is excluded) is overwritten only after
            // confirmation.
            if (NameRules.ContainsName(Settings.Sets.Select(s => s.Name), null, name))
            {
                if (!TelretiaDialog.Confirm(OwnerWindow, "Набор «" + name + "» уже есть — перезаписать отметки?", Title)) return;
            }
            SaveCheckedIntoSet(name);
        }

        private void SaveSet()
        {
            if (string.IsNullOrWhiteSpace(SelectedSet)) return;
            SaveCheckedIntoSet(SelectedSet);
        }

        private void SaveCheckedIntoSet(string name)
        {
            // Captured in list order and including hidden checked rows. It replaces an existing
            // set's names.
            List<string> names = Items.Where(i => i.IsChecked).Select(i => i.Name).ToList();
            ScheduleSet existing = Settings.Sets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                existing.ScheduleNames = names;
            else
            {
                Settings.Sets.Add(new ScheduleSet {Name = name, ScheduleNames = names});
                Sets.Add(name);
            }
            // The selection is then written to the field, bypassing the SelectedSet setter, so
            // saving does not re-apply the set or show its toast.
            PersistSettings();
            _selectedSet = name;
            Raise(nameof(SelectedSet));
            // TakeUntold drains removals not yet reported, and a non-null note keeps the toast up
            // for 5 seconds instead of 2.5.
            string carryNote = ReturnNotes.Deleted(_told.TakeUntold());
            string saved = "Набор «" + name + "» сохранён (" + names.Count + " спек)";
            ShowToast(Glue.Sentences(carryNote, saved), carryNote != null ? 5 : 2.5);
        }

        private void RenameSetFlow()
        {
            string old = SelectedSet;
            if (string.IsNullOrWhiteSpace(old)) return;
            string name = PromptName("Переименовать набор", old);
            // The ordinal comparison lets a case-only rename through. ContainsName excludes the
            // old name, so a set does not collide with itself.
            if (string.IsNullOrWhiteSpace(name) || string.Equals(name, old, StringComparison.Ordinal)) return;
            if (NameRules.ContainsName(Settings.Sets.Select(s => s.Name), old, name))
            {
                TelretiaDialog.Message(OwnerWindow, NameRules.WrapWithMarker("Набор уже есть", name), Title);
                return;
            }
            ScheduleSet set = Settings.Sets.FirstOrDefault(s => string.Equals(s.Name, old, StringComparison.OrdinalIgnoreCase));
            if (set == null) return;
            set.Name = name.Trim();
            // The display entry is found by the exact old string and replaced with the trimmed new
            // name.
            int idx = Sets.IndexOf(old);
            if (idx >= 0) Sets[idx] = set.Name;
            PersistSettings();
            _selectedSet = set.Name;
            Raise(nameof(SelectedSet));
        }

        private void DeleteSet()
        {
            string name = SelectedSet;
            if (string.IsNullOrWhiteSpace(name)) return;
            if (!TelretiaDialog.Confirm(OwnerWindow, "Удалить набор «" + name + "»?", Title)) return;
            // Every stored set matching case-insensitively is removed, while only the exact
            // display string is taken out of Sets.
            Settings.Sets.RemoveAll(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            Sets.Remove(name);
            PersistSettings();
            _selectedSet = null;
            Raise(nameof(SelectedSet));
            ShowToast("Набор «" + name + "» удалён", 2.5);
        }

        // ------------------------------------------------------- конфигурации

        public string SelectedConfig
        {
            get => _selectedConfig;
            set
            {
                // A repeated or blank name does nothing. Otherwise Config is replaced by a clone,
                // so edits do not change the stored config until it is saved again.
                if (!SetProperty(ref _selectedConfig, value)) return;
                if (string.IsNullOrWhiteSpace(value)) return;
                ExportConfig cfg = Settings.Configs.FirstOrDefault(c => string.Equals(c.Name, value, StringComparison.OrdinalIgnoreCase));
                if (cfg == null) return;
                Config = cfg.Clone();
                // The name is stamped on the clone, and Settings.Current is pointed at it so the
                // next save keeps this config as current.
                Config.Name = cfg.Name;
                Settings.Current = Config; // выбрали конфиг — он текущий
                ShowToast("Конфигурация «" + value + "» применена", 2.5);
            }
        }
        private string _selectedConfig;

        private void AddConfigFlow()
        {
            string name = PromptName("Новая конфигурация", string.Empty);
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            if (NameRules.ContainsName(Settings.Configs.Select(c => c.Name), null, name))
            {
                if (!TelretiaDialog.Confirm(OwnerWindow, "Конфигурация «" + name + "» уже есть — перезаписать?", Title)) return;
            }
            SaveCurrentAsConfig(name);
        }

        private void SaveConfig()
        {
            if (string.IsNullOrWhiteSpace(SelectedConfig)) return;
            SaveCurrentAsConfig(SelectedConfig);
        }

        private void SaveCurrentAsConfig(string name)
        {
            // A snapshot clone is stored. Config stays a separate working copy, so later edits do
            // not alter the saved entry.
            ExportConfig cfg = Config.Clone();
            cfg.Name = name;
            ExportConfig existing = Settings.Configs.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            // Overwriting replaces the entry in place, keeping its position in the list.
            if (existing != null)
                Settings.Configs[Settings.Configs.IndexOf(existing)] = cfg;
            else
            {
                Settings.Configs.Add(cfg);
                Configs.Add(name);
            }
            Config.Name = name;
            _selectedConfig = name;
            Raise(nameof(SelectedConfig));
            PersistSettings();
            ShowToast("Конфигурация «" + name + "» сохранена", 2.5);
        }

        private void RenameConfigFlow()
        {
            string old = SelectedConfig;
            if (string.IsNullOrWhiteSpace(old)) return;
            string name = PromptName("Переименовать конфигурацию", old);
            // Same rules as renaming a set: ordinal check against the old name, collision check
            // that excludes the old name, trimmed new name.
            if (string.IsNullOrWhiteSpace(name) || string.Equals(name, old, StringComparison.Ordinal)) return;
            if (NameRules.ContainsName(Settings.Configs.Select(c => c.Name), old, name))
            {
                TelretiaDialog.Message(OwnerWindow, NameRules.WrapWithMarker("Конфигурация уже есть", name), Title);
                return;
            }
            ExportConfig cfg = Settings.Configs.FirstOrDefault(c => string.Equals(c.Name, old, StringComparison.OrdinalIgnoreCase));
            if (cfg == null) return;
            cfg.Name = name.Trim();
            int idx = Configs.IndexOf(old);
            if (idx >= 0) Configs[idx] = cfg.Name;
            PersistSettings();
            _selectedConfig = cfg.Name;
            Raise(nameof(SelectedConfig));
        }

        private void DeleteConfig()
        {
            // Deleting a config leaves the current Config in place. Only the stored entry and its
            // display name go.
            string name = SelectedConfig;
            if (string.IsNullOrWhiteSpace(name)) return;
            if (!TelretiaDialog.Confirm(OwnerWindow, "Удалить конфигурацию «" + name + "»?", Title)) return;
            Settings.Configs.RemoveAll(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            Configs.Remove(name);
            PersistSettings();
            _selectedConfig = null;
            Raise(nameof(SelectedConfig));
            ShowToast("Конфигурация «" + name + "» удалена", 2.5);
        }

        // ------------------------------------------------------------ выгрузка

        private void BrowseFolder()
        {
            // A null path means the picker was cancelled. The chosen folder is saved at once.
            string path = AlraDex.Core.Views.FolderPicker.Pick("Папка для выгрузки", Config.Folder);
            if (path == null) return;
            Folder = path;
            PersistSettings();
            ShowToast("Папка выбрана", 2.5);
        }

        /// <summary>Выгрузить ТЕКУЩУЮ спеку (открытый вид) — без проверки отметок списка.</summary>
        private void ExportCurrent()
        {
            // Re-reads the active view and refreshes the cached flag instead of trusting it. The
            // schedule is exported under its own view name, even if it is unchecked or not in the
            // list.
            ViewSchedule sched = GetActiveSchedule();
            _currentIsSchedule = sched != null;
            if (sched == null)
            {
                TelretiaDialog.Message(OwnerWindow, "Открыт не лист-спецификация — переключитесь на спеку в Revit.", Title);
                return;
            }
            ExportViews(new List<ScheduleEntry>(){new ScheduleEntry(sched.Name, sched)}, null);
        }

        /// <summary>Выгрузить отмеченные спецификации.</summary>
        private void Export()
        {
            // Checked rows in list order. Each is re-resolved against the document, and rows whose
            // schedule no longer exists go to missing.
            List<ScheduleItemViewModel> checkedItems = Items.Where(i => i.IsChecked).ToList();
            var sources = new List<ScheduleEntry>();
            var missing = new List<ScheduleItemViewModel>();
            foreach (ScheduleItemViewModel it in checkedItems)
            {
                ViewSchedule sched = it.Resolve(_doc);
                if (sched != null)
                    sources.Add(new ScheduleEntry(it.Name, sched));
                else
                    missing.Add(it);
            }
            // Отмеченные, которых больше нет в модели, убираем из списка.
            if (missing.Count > 0) RemoveItems(missing);
            // Collects removals not yet reported, including the rows just removed above, so one
            // message can mention them.
            List<string> lost = _told.TakeUntold();
            // No rows were checked at all. Any pending removal note is put before the prompt.
            if (checkedItems.Count == 0)
            {
                string gone = ReturnNotes.Skipped(lost);
                TelretiaDialog.Message(OwnerWindow,
                    (gone != null ? gone + "; " : string.Empty) + "ничего не отмечено — включите спеки и нажмите «Выгрузить».", Title);
                return;
            }
            // Skipped yields a string or null, so the prefix is either a note with a trailing
            // space or empty.
            string carryNote = ReturnNotes.Skipped(lost) is string skipped ? skipped + " " : string.Empty;
            // Every checked row was missing, so nothing is exported.
            if (sources.Count == 0)
            {
                TelretiaDialog.Message(OwnerWindow, carryNote + "нет спец, которые можно выгрузить — включите их и нажмите «Выгрузить».",
                    Title);
                return;
            }
            ExportViews(sources, carryNote);
        }

        /// <summary>Сообщить итог и по настройке открыть папку с результатом.</summary>
        private void ReportAndOpenFolder(string message, string folder)
        {
            // Always and Never show a plain message. Any other setting asks whether to open the
            // folder and, if the user ticks remember, saves the answer as Always or Never.
            bool open;
            switch (Settings.OpenFolder)
            {
                case OpenFolderMode.Always:
                    TelretiaDialog.Message(OwnerWindow, message, Title);
                    open = true;
                    break;
                case OpenFolderMode.Never:
                    TelretiaDialog.Message(OwnerWindow, message, Title);
                    open = false;
                    break;
                default:
                    open = TelretiaDialog.ConfirmRemember(OwnerWindow, message, "Открыть папку с результатом?", out bool remember, Title, "Открыть", "Не открывать");
                    if (remember)
                    {
                        Settings.OpenFolder = open ? OpenFolderMode.Always : OpenFolderMode.Never;
                        PersistSettings();
                    }
                    break;
            }
            if (!open) return;
            try
            {
                // The folder is opened only if it exists. It is quoted so paths with spaces reach
                // explorer as one argument, and any launch error is ignored.
                if (Directory.Exists(folder))
                    Process.Start("explorer.exe", "\"" + folder + "\"");
            }
            catch
            {
            }
        }

        /// <summary>Путь выходного файла; если имя пришлось сделать уникальным — счётчик переименований растёт.</summary>
        private string BuildOutputPath(string name, string extension, ISet<string> used, ref int renamed)
        {
            // The sanitized name joins the prefix and the schedule name. The set of used paths is
            // shared by the caller across a batch. If the returned base name differs from the
            // sanitized one (case-insensitively), the rename counter goes up. Example: two
            // schedules that sanitize to the same name give renamed = 1 once the second gets a
            // distinct name.
            string fileName = FileNames.SanitizeWithSuffix(Config.FilePrefix, name);
            string path = FileNames.MakeUniquePath(Config.Folder, fileName, extension, used);
            if (!string.Equals(Path.GetFileNameWithoutExtension(path), fileName, StringComparison.OrdinalIgnoreCase))
                renamed++;
            return path;
        }

        private string PromptName(string title, string initial)
        {
            var dlg = new AlraDex.ModelExport.Views.NameInputWindow(title, initial);
            if (OwnerWindow != null) dlg.Owner = OwnerWindow;
            // A null ShowDialog result counts as cancelled.
            if (!dlg.ShowDialog().GetValueOrDefault()) return null;
            return dlg.ResultName;
        }

        private void PersistSettings()
        {
            // Whatever Config is now becomes the saved current one. Null selections are stored as
            // empty strings.
            Settings.Current = Config;
            Settings.LastSetName = SelectedSet ?? string.Empty;
            Settings.LastConfigName = SelectedConfig ?? string.Empty;
            ScheduleSettingsStore.Save(Settings);
        }

        public void SaveSettings()
        {
            // Public entry point so the window can persist state, for example on close, without
            // exposing PersistSettings.
            PersistSettings();
        }

        // ------------------------------------------------------------ плашка

        public string ToastMessage
        {
            get => _toastMessage;
            private set => SetProperty(ref _toastMessage, value);
        }

        public bool ToastVisible
        {
            get => _toastVisible;
            private set => SetProperty(ref _toastVisible, value);
        }

        /// <summary>
        /// A new message restarts the countdown, so it gets its full duration even if an earlier
        /// toast was still showing.
        /// </summary>
        private void ShowToast(string message, double seconds = 2.5)
        {
            ToastMessage = message;
            ToastVisible = true;
            if (_toastTimer == null)
            {
                _toastTimer = new DispatcherTimer();
                _toastTimer.Tick += OnToastTimerTick;
            }
            _toastTimer.Stop();
            _toastTimer.Interval = TimeSpan.FromSeconds(seconds);
            _toastTimer.Start();
        }

        /// <summary>
        /// One-shot: the timer stops after hiding, until the next ShowToast.
        /// </summary>
        private void OnToastTimerTick(object sender, EventArgs e)
        {
            ToastVisible = false;
            _toastTimer.Stop();
        }

        // ------------------------------------------------------------ команды

        public ICommand SelectAllVisibleCommand { get; }
        /// <summary>
        /// Bound by the window. Each is created once in the constructor.
        /// </summary>
        public ICommand SelectNoneVisibleCommand { get; }
        public ICommand ClearSearchCommand { get; }
        public ICommand AddSetCommand { get; }
        public ICommand SaveSetCommand { get; }
        public ICommand RenameSetCommand { get; }
        public ICommand DeleteSetCommand { get; }
        public ICommand AddConfigCommand { get; }
        public ICommand SaveConfigCommand { get; }
        public ICommand RenameConfigCommand { get; }
        public ICommand DeleteConfigCommand { get; }
        public ICommand BrowseFolderCommand { get; }
        public ICommand ExportCommand { get; }
        public ICommand ExportCurrentCommand { get; }
        public ICommand CloseCommand { get; }

        // ------------------------------------------------------------ INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        private void Raise(string name)
        {
            // Raised with no thread check, so callers are expected to be on the UI thread.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // The default comparer compares strings by value, so assigning an equal string raises
            // nothing and returns false.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            Raise(name);
            return true;
        }

        /// <summary>
        /// Pairs a display name, with null turned into empty, with the schedule view to export.
        /// ExportCurrent and Export build lists of these for ExportViews.
        /// </summary>
        private sealed class ScheduleEntry
        {
            public ScheduleEntry(string name, ViewSchedule schedule)
            {
                Name = name ?? string.Empty;
                Schedule = schedule;
            }

            public string Name { get; }

            public ViewSchedule Schedule { get; }
        }
    }
}
