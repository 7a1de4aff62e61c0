/*
 * Drives the system schemes window. Tab holds 0 to 2 and is cast to SchemeKind; electrical lists
 * are read by a chosen parameter, by panels or by circuits. Each tab and mode pair has a cache
 * key, and its rows are built once and kept with their check marks. When a model change touches a
 * list's categories or deleted elements, that list is marked stale and Reread merges the new
 * targets into the existing rows. Shown holds the current rows filtered by the search text, and
 * tab, mode, parameter and margin are saved to settings as they change. Create passes the checked
 * targets and the margin to SchemeViewBuilder, then reports the result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.Core.Telemetry;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.SystemSchemes.Models;
using AlraDex.SystemSchemes.Services;
using AlraDex.SystemSchemes.Views;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace AlraDex.SystemSchemes.ViewModels
{
    /// <summary>
    /// Модель окна «Схемы систем».
    ///
    /// Три вкладки — три вида систем.
    /// </summary>
    public class SystemSchemesViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance
    {
        /// <summary>Заголовок диалогов.</summary>
        public const string DialogTitle = "AlraDex: Схемы систем";

        private readonly Document _doc;
        private readonly SystemSchemesSettings _settings;
        /// <summary>
        /// Rows for each cache key (see CacheKey). They are kept across tab and mode switches, so
        /// check marks survive leaving a list and coming back.
        /// </summary>
        private readonly Dictionary<string, List<SchemeItemViewModel>> _cache = new Dictionary<string, List<SchemeItemViewModel>>(System.StringComparer.Ordinal);
        /// <summary>
        /// Keys whose cached rows may no longer match the model. A key can be in both _cache and
        /// _stale; ReloadLater, ShowTab and Matters all test for it.
        /// </summary>
        private readonly HashSet<string> _stale = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// True while ApplySearch rewrites Shown, so CheckedChanged does not recount during that
        /// update; ApplySearch recounts once when it finishes.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// All rows of the current key. This is the same list object as _cache[key], and
        /// ModelChanged compares the two references to see whether the current list was replaced.
        /// </summary>
        private List<SchemeItemViewModel> _items = new List<SchemeItemViewModel>();
        private int _tab;
        private ElectricalMode _mode;
        /// <summary>
        /// Set while the Parameters notice is raised, so that a binding writing SelectedParameter
        /// back during the list swap is ignored.
        /// </summary>
        private bool _syncingParameters;
        private List<ParameterChoice> _parameters = new List<ParameterChoice>();
        private ParameterChoice _parameter;
        private string _search = string.Empty;
        /// <summary>
        /// The margin text exactly as typed, which may not be a number; only values that TryMargin
        /// accepts reach the settings.
        /// </summary>
        private string _marginText;
        private bool _statusVisible;
        private DispatcherTimer _statusTimer;

        /// <summary>Показанные системы (после поиска, если он есть).</summary>
        public ObservableCollection<SchemeItemViewModel> Shown { get; } = new ObservableCollection<SchemeItemViewModel>();

        /// <summary>
        /// Settings load first because CacheKey and Read depend on the saved tab, mode and
        /// parameter. LoadParameters must run before Reload, because the parameter-mode cache key
        /// is built from SelectedParameter.
        /// </summary>
        public SystemSchemesViewModel(UIDocument uidoc)
        {
            _doc = uidoc.Document;
            _settings = SystemSchemesSettings.Load();
            _marginText = _settings.MarginMm.ToString(CultureInfo.InvariantCulture);
            _tab = _settings.Tab;
            _mode = _settings.Mode;
            // Check all and check none act only on the filtered rows in Shown and are disabled
            // when Shown is empty. Create is enabled by CheckedCount, which also counts checked
            // rows that the search hides.
            CheckAllCommand = new UiCommand(o => CheckShown(true), o => Shown.Count > 0);
            CheckNoneCommand = new UiCommand(o => CheckShown(false), o => Shown.Count > 0);
            ClearSearchCommand = new UiCommand(o => Search = string.Empty, null);
            CreateCommand = new RelayCommand(o => Create(), o => CheckedCount > 0);
            LoadParameters();
            Reload();
        }

        /// <summary>Окно, от имени которого показываются диалоги.</summary>
        public Window OwnerWindow { get; set; }

        public ICommand CheckAllCommand { get; }
        public ICommand CheckNoneCommand { get; }
        public ICommand ClearSearchCommand { get; }
        public ICommand CreateCommand { get; }

        #region Вкладки и режим

        public int Tab
        {
            get { return _tab; }
            set
            {
                // An index outside 0 to 2 is ignored, so the tab stays unchanged.
                if (_tab == value || value < 0 || value > 2)
                {
                    return;
                }
                _tab = value;
                _settings.Tab = value;
                _settings.Save();
                OnChanged("Tab");
                // IsElectrical and IsParameterMode are derived from the tab, so they are raised
                // here as well.
                OnChanged("IsElectrical");
                OnChanged("IsParameterMode");
                ReloadLater();
            }
        }

        /// <summary>
        /// Свежий список из кэша показывается сразу, иначе чтение ставится в очередь Revit.
        /// </summary>
        private void ReloadLater()
        {
            // Example: going back to tab key "v", which is cached and not stale, shows the list at
            // once. A key that was never read or is stale is read through RevitQueue.Post, with
            // the owner window passed along.
            string key = CacheKey();
            if (_cache.ContainsKey(key) && !_stale.Contains(key))
            {
                Reload();
                return;
            }
            RevitQueue.Post(OwnerWindow, _ => Reload(), "список систем");
        }

        private SchemeKind Kind
        {
            get { return (SchemeKind)_tab; }
        }

        public bool IsElectrical
        {
            get { return Kind == SchemeKind.Electrical; }
        }

        public bool ModeParameter
        {
            get { return _mode == ElectricalMode.Parameter; }
            // Only true switches the mode, so the false that a deselected radio button writes back
            // has no effect.
            set { if (value) SetMode(ElectricalMode.Parameter); }
        }

        public bool ModePanels
        {
            get { return _mode == ElectricalMode.Panels; }
            set { if (value) SetMode(ElectricalMode.Panels); }
        }

        public bool ModeCircuits
        {
            get { return _mode == ElectricalMode.Circuits; }
            set { if (value) SetMode(ElectricalMode.Circuits); }
        }

        /// <summary>Выбор параметра показан только в режиме «По параметру» на вкладке электрики.</summary>
        public bool IsParameterMode
        {
            get { return IsElectrical && _mode == ElectricalMode.Parameter; }
        }

        public ElectricalMode Mode
        {
            get { return _mode; }
        }

        /// <summary>
        /// The mode is part of the electrical cache key, so after saving and raising all mode
        /// flags, the list for the new key is shown or read.
        /// </summary>
        private void SetMode(ElectricalMode mode)
        {
            if (_mode == mode)
            {
                return;
            }
            _mode = mode;
            _settings.Mode = mode;
            _settings.Save();
            OnChanged("ModeParameter");
            OnChanged("ModePanels");
            OnChanged("ModeCircuits");
            OnChanged("IsParameterMode");
            OnChanged("Mode");
            ReloadLater();
        }

        #endregion

        #region Параметр

        public List<ParameterChoice> Parameters
        {
            get { return _parameters; }
        }

        private void LoadParameters()
        {
            try
            {
                // If reading fails the list is empty and a status message is shown; in both cases
                // _parameter is then picked again from settings.
                _parameters = SchemeCatalog.ElectricalParameters(_doc);
            }
            catch (Exception exc)
            {
                _parameters = new List<ParameterChoice>();
                Say("Не удалось прочитать параметры: " + RevitErrors.Explain(exc));
            }
            // The field is set directly rather than through SelectedParameter, so loading neither
            // saves settings nor reloads the list.
            _parameter = RememberedParameter();
        }

        public ParameterChoice SelectedParameter
        {
            get { return _parameter; }
            set
            {
                // See _syncingParameters: writes made while the parameter list is being replaced
                // are dropped.
                if (_syncingParameters)
                {
                    return;
                }
                // Null is refused, so a cleared selection cannot drop the current parameter;
                // picking the same instance again does nothing.
                if (value == null || ReferenceEquals(_parameter, value))
                {
                    return;
                }
                _parameter = value;
                _parameterChoice.Forget();
                // Nulls are saved as empty strings, which RememberedParameter then skips through
                // its IsNullOrEmpty checks.
                _settings.ParameterName = value.Name ?? string.Empty;
                _settings.ParameterBuiltIn = value.BuiltInName ?? string.Empty;
                _settings.Save();
                OnChanged("SelectedParameter");
                ReloadLater();
            }
        }

        /// <summary>
        /// Запомненный параметр: сначала по встроенному имени, потом по имени,
        /// затем RBS_CTC_SERVICE_TYPE, иначе первый в списке.
        /// </summary>
        private ParameterChoice RememberedParameter()
        {
            // The name match only considers entries with no built-in name, so a built-in parameter
            // with the same display name is never matched by name. Example: no saved built-in name
            // and a saved name of "Группа" picks a parameter named "группа". With an empty list
            // the result is null.
            List<ParameterChoice> all = Parameters;
            ParameterChoice found = null;
            if (!string.IsNullOrEmpty(_settings.ParameterBuiltIn))
            {
                found = all.FirstOrDefault(p => p.BuiltInName == _settings.ParameterBuiltIn);
            }
            if (found == null && !string.IsNullOrEmpty(_settings.ParameterName))
            {
                found = all.FirstOrDefault(p => p.BuiltInName == null && string.Equals(p.Name, _settings.ParameterName, StringComparison.CurrentCultureIgnoreCase));
            }
            if (found == null)
            {
                found = all.FirstOrDefault(p => p.BuiltInName == "RBS_CTC_SERVICE_TYPE");
            }
            return found ?? all.FirstOrDefault();
        }

        #endregion

        #region Поиск, отметки, счётчики

        public string Search
        {
            get { return _search; }
            set
            {
                // Null becomes empty text. Set returns false when the text is unchanged, and then
                // the rows are not filtered again.
                if (!Set(ref _search, value ?? string.Empty))
                {
                    return;
                }
                ApplySearch();
            }
        }

        public int CheckedCount
        {
            // Counts over _items, the whole current list, not just the rows shown.
            get { return _items.Count(i => i.IsChecked); }
        }

        public string ShownText
        {
            // Example: 12 rows of which 5 match gives "Отображено: 5 из 12"; when every row is
            // shown, the "из" part is left out.
            get { return "Отображено: " + Shown.Count + (_items.Count != Shown.Count ? " из " + _items.Count : string.Empty); }
        }

        public string CheckedText
        {
            get { return CheckedCount == 0 ? "Ничего не отмечено" : "Отмечено: " + CheckedCount; }
        }

        public bool IsEmpty
        {
            get { return Shown.Count == 0; }
        }

        public string EmptyText
        {
            get
            {
                // If the list has rows, the search hid them all. Otherwise the message depends on
                // the tab and, for electrical, on the mode; in parameter mode it also tells a
                // missing parameter apart from an unfilled one.
                if (_items.Count > 0)
                {
                    return "Ничего не нашлось. Измените поиск.";
                }
                switch (Kind)
                {
                    case SchemeKind.Ventilation:
                        return "В модели нет систем воздуховодов";
                    case SchemeKind.Piping:
                        return "В модели нет систем трубопроводов";
                }
                switch (_mode)
                {
                    case ElectricalMode.Panels:
                        return "В модели нет щитов с цепями";
                    case ElectricalMode.Circuits:
                        return "В модели нет электрических цепей";
                    default:
                        return SelectedParameter == null ? "Нет параметров, по которым Revit строит фильтр" : "У элементов электрики этот параметр не заполнен";
                }
            }
        }

        #endregion

        #region Запас рамки

        /// <summary>Запас вокруг системы, мм, как его ввели в поле.</summary>
        public string MarginText
        {
            get { return _marginText; }
            set
            {
                // The text is stored even if it does not parse. Settings, SchemeMargin and Grip
                // change only for a valid value that differs from the saved one by more than 0.001
                // mm.
                if (!Set(ref _marginText, value))
                {
                    return;
                }
                double margin;
                if (TryMargin(out margin) && Math.Abs(margin - _settings.MarginMm) > 0.001)
                {
                    _settings.MarginMm = margin;
                    _settings.Save();
                    OnChanged("SchemeMargin");
                    OnChanged("Grip");
                }
            }
        }

        /// <summary>Сохранённый запас, мм.</summary>
        public double SchemeMargin
        {
            get { return _settings.MarginMm; }
        }

        public Rect Grip
        {
            get { return SystemSchemeLayout.Grip(_settings.MarginMm); }
        }

        /// <summary>
        /// Запас по x курсора в холсте; поле меняется, только если запас сдвинулся на полмиллиметра и больше.
        /// </summary>
        public void DragMargin(double canvasX)
        {
            // MarginAt rounds to 10 mm. Example: field "250.3" and a drag at 250 differ by 0.3, so
            // the text stays as typed; a drag at 260 writes "260".
            double margin = SystemSchemeLayout.MarginAt(canvasX);
            double shown;
            if (TryMargin(out shown) && Math.Abs(shown - margin) < 0.5)
            {
                return;
            }
            MarginText = margin.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Запас, мм: число 0 или больше, с точкой или запятой; отрицательный и пустой не годятся.</summary>
        private bool TryMargin(out double margin)
        {
            // The comma becomes a dot and the text is parsed with the invariant culture, so "12,5"
            // and "12.5" both give 12.5. Empty text fails to parse, and a negative number fails
            // the >= 0 test.
            string text = (_marginText ?? string.Empty).Trim().Replace(',', '.');
            return
                double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out margin) &&
                margin >= 0.0;
        }

        #endregion

        #region Загрузка

        /// <summary>
        /// Ключ кэша списка. Режим — часть ключа: иначе после переключения
        /// «По параметру» ↔ «Щиты» / «Цепи» показывался бы список прежнего
        /// режима.
        /// </summary>
        private string CacheKey()
        {
            // Ventilation uses "v" and piping "p". CategoriesOf treats every other key as
            // electrical. In parameter mode the key carries the parameter's id text, so each
            // parameter keeps its own rows and check marks.
            switch (Kind)
            {
                case SchemeKind.Ventilation:
                    return "v";
                case SchemeKind.Piping:
                    return "p";
            }
            switch (_mode)
            {
                case ElectricalMode.Panels:
                    return "e:panels";
                case ElectricalMode.Circuits:
                    return "e:circuits";
                default:
                    ParameterChoice param = SelectedParameter;
                    return param == null ? "e:none" : "e:" + ElementIds.Text(param.Id);
            }
        }

        private void Reload()
        {
            // ShowTab returns a notice about checked rows that left the model or came back, or an
            // empty result when there is nothing to report.
            string problem = ShowTab();
            if (problem != null)
            {
                Say(problem);
            }
        }

        private string ShowTab()
        {
            string key = CacheKey();
            string problem = null;
            // On the first visit to a key the model is read. A failed read (null) caches an empty
            // list and marks the key stale, so the next visit or model change tries again. A key
            // that is already stale is merged through Reread, so its check marks survive.
            if (!_cache.ContainsKey(key))
            {
                List<SchemeTarget> targets = ReadTargets();
                // Each row gets CheckedChanged as its callback, so a user's check updates the
                // counters and the Create state.
                _cache[key] = (targets ?? new List<SchemeTarget>()).Select(t => new SchemeItemViewModel(t, CheckedChanged)).ToList();
                if (targets == null)
                {
                    _stale.Add(key);
                }
            }
            else if (_stale.Contains(key))
            {
                problem = Reread(key);
            }

            _items = _cache[key];
            ApplySearch();
            return problem;
        }

        private List<SchemeTarget> ReadTargets()
        {
            try
            {
                // Any exception becomes a status message and null, which callers use to tell a
                // failed read from a model with no systems.
                return Read();
            }
            catch (Exception exc)
            {
                Say("Не удалось прочитать модель: " + RevitErrors.Explain(exc));
                return null;
            }
        }

        /// <summary>
        /// Перечитывает устаревший список вкладки; прежние строки остаются вместе с их отметками.
        /// </summary>
        private string Reread(string key)
        {
            // When the read fails, the old rows stay and the key stays stale, because the
            // _stale.Remove below is not reached.
            List<SchemeTarget> targets = ReadTargets();
            if (targets == null)
            {
                return null;
            }
            // Each key keeps its own RowReserve across rereads. It is created on first use and
            // passed to RowSync.Merge, whose Restored rows are read below.
            RowReserve<string, SchemeItemViewModel> removed;
            if (!_removed.TryGetValue(key, out removed))
            {
                removed = new RowReserve<string, SchemeItemViewModel>(1000, System.StringComparer.Ordinal);
                _removed[key] = removed;
            }
            // Old rows and new targets are matched by Target.Key. A matched row receives the new
            // target through Update, so its check mark stays; a target with no row gets a new one.
            MergeResult<SchemeItemViewModel> sync = RowSync.Merge(
                _cache[key],
                targets,
                null,
                r => r.Target.Key,
                t => t.Key,
                t => new SchemeItemViewModel(t, CheckedChanged),
                (r, t) => r.Update(t),
                removed);
            // The merged rows are sorted into the order of the fresh targets, and a repeated key
            // keeps its first position. Example: targets A, B, A give A=0 and B=1.
            Dictionary<string, int> order = new Dictionary<string, int>(System.StringComparer.Ordinal);
            foreach (SchemeTarget t in targets)
            {
                if (t != null && t.Key != null && !order.ContainsKey(t.Key))
                {
                    order[t.Key] = order.Count;
                }
            }
            _cache[key] = sync.Rows.OrderBy(r => order[r.Target.Key]).ToList();
            // The key leaves _stale only after a successful read and merge.
            _stale.Remove(key);

            // Only checked rows produce notices, so a row that was not checked can disappear or
            // return without any message.
            List<SchemeItemViewModel> lost = sync.Removed.Where(r => r.IsChecked).ToList();
            List<SchemeItemViewModel> back = sync.Restored.Where(r => r.IsChecked).ToList();
            // The lost keys with their names and the returned keys are passed to this key's
            // GoneNotice, which Untold reads later when Create runs.
            GoneNotice<string> dialog = GoneOf(key);
            dialog.Gone(lost.Select(r => new KeyValuePair<string, string>(r.Target.Key, r.Name)));
            dialog.Back(back.Select(r => r.Target.Key));
            // Both notes are null when no checked row changed, and then the caller has nothing to
            // say.
            return Glue.Sentences(
                ReturnNotes.Lost(lost.Select(r => r.Name).ToList()),
                ReturnNotes.Back(back.Select(r => r.Name).ToList()));
        }

        #endregion

        #region Изменения в модели

        public WatchMode WatchMode
        {
            get { return WatchMode.OnReturn; }
        }

        public bool WatchOwnEdits
        {
            get { return false; }
        }

        /// <summary>
        /// A whole-model change or a change to ParameterElement always matters, because the
        /// parameter list must be rebuilt. A stale current list also matters, so the next change
        /// retries the read. Otherwise a change matters only if it touches a cached list that is
        /// not already stale.
        /// </summary>
        public bool Matters(ModelChange change)
        {
            if (change is null)
            {
                return false;
            }
            if (change.Whole || change.Touches(typeof(ParameterElement)))
            {
                return true;
            }
            if (_stale.Contains(CacheKey()))
            {
                return true;
            }
            HashSet<long> deleted = DeletedNumbers(change);
            return _cache.Any(pair => !_stale.Contains(pair.Key) && Touched(change, pair.Key, pair.Value, deleted));
        }

        /// <summary>
        /// Returns null when nothing was deleted or the whole model changed, and Touched then skips
        /// the deletion test. Ids are turned into numbers so they can be compared as long values.
        /// </summary>
        private static HashSet<long> DeletedNumbers(ModelChange change)
        {
            if (!change.HasDeleted || change.Whole)
            {
                return null;
            }
            return new HashSet<long>(change.Deleted.Select(ElementIds.Number));
        }

        public void ModelChanged(ModelChange change)
        {
            if (_doc is null || !Matters(change))
            {
                return;
            }
            string note = null;
            // The parameters are refreshed before CacheKey is taken below, because the
            // parameter-mode key depends on the selection this may change.
            if (change.Whole || change.Touches(typeof(ParameterElement)))
            {
                note = RefreshParameters();
            }
            HashSet<long> deleted = DeletedNumbers(change);
            string current = CacheKey();
            // The cache is copied with ToList before the loop. Every touched key is marked stale,
            // including lists on other tabs, so each of them is reread when it is next shown.
            foreach (KeyValuePair<string, List<SchemeItemViewModel>> pair in _cache.ToList())
            {
                if (Touched(change, pair.Key, pair.Value, deleted))
                {
                    _stale.Add(pair.Key);
                }
            }
            string closed = null;
            // If the current key has no cached list (for example, the parameter changed during the
            // refresh), ShowTab reads it. If it is stale, Reread replaces the cached list object,
            // so _items is pointed at the new one. If _items points at some other list, ShowTab
            // switches to the cached one.
            if (!_cache.ContainsKey(current))
            {
                closed = ShowTab();
            }
            else if (_stale.Contains(current))
            {
                closed = Reread(current);
                _items = _cache[current];
                ApplySearch();
            }
            else if (!ReferenceEquals(_items, _cache[current]))
            {
                closed = ShowTab();
            }
            string message = Glue.Sentences(note, closed);
            if (message != null)
            {
                Say(message);
            }
        }

        /// <summary>
        /// True for a whole-model change or for a change in one of the key's categories. Otherwise
        /// it is true only when a deleted id belongs to one of the rows' targets.
        /// </summary>
        private static bool Touched(ModelChange change, string key, List<SchemeItemViewModel> rows, HashSet<long> deleted)
        {
            if (change.Whole)
            {
                return true;
            }
            if (change.Touches(CategoriesOf(key)))
            {
                return true;
            }
            return deleted != null && rows.Any(r => r.Target.Ids.Any(id => deleted.Contains(ElementIds.Number(id))));
        }

        /// <summary>
        /// Any key other than "v" or "p" maps to electrical. The system or circuit category is
        /// appended to the categories that SchemeCategories returns for that kind.
        /// </summary>
        private static BuiltInCategory[] CategoriesOf(string key)
        {
            SchemeKind kind;
            BuiltInCategory direct;
            if (key == "v")
            {
                kind = SchemeKind.Ventilation;
                direct = BuiltInCategory.OST_DuctSystem;
            }
            else if (key == "p")
            {
                kind = SchemeKind.Piping;
                direct = BuiltInCategory.OST_PipingSystem;
            }
            else
            {
                kind = SchemeKind.Electrical;
                direct = BuiltInCategory.OST_ElectricalCircuit;
            }
            return SchemeCategories.Of(kind).Concat(new[] { direct }).ToArray();
        }

        /// <summary>
        /// Параметры пересобираются по живой модели: пользователь, пока окно
        /// открыто, добавил или удалил параметр. Прежний выбор держится по id.
        /// </summary>
        private string RefreshParameters()
        {
            // LoadParameters picks a parameter again from settings. _parameterChoice.Next then
            // gets whether a previous choice existed, its id number (0 when there was none) and
            // the new ids, and returns Kept, Returned or Replaced with an id number in previous.
            long previous;
            ParameterChoice prev = _parameter;
            LoadParameters();
            string note = null;
            switch (_parameterChoice.Next(prev != null, prev != null ? ElementIds.Number(prev.Id) : 0L, _parameters.Select(p => ElementIds.Number(p.Id)), out previous))
            {
                case ChoiceStep.Kept:
                    // On Kept or Returned the id is known to be in the new list, so First
                    // does not throw here.
                    _parameter = _parameters.First(p => ElementIds.Number(p.Id) == previous);
                    break;
                case ChoiceStep.Returned:
                    _parameter = _parameters.First(p => ElementIds.Number(p.Id) == previous);
                    note = "Параметр «" + _parameter.Name + "» снова в проекте и выбран.";
                    break;
                case ChoiceStep.Replaced:
                    // On Replaced, _parameter already holds the fallback chosen by LoadParameters,
                    // which may be null when the project has no parameters.
                    note = "Параметр «" + prev.Name + "» удалён из проекта" + (_parameter != null ? ", выбран «" + _parameter.Name + "»." : ".");
                    break;
            }
            // Parameters is raised while _syncingParameters is set, so a binding that writes
            // SelectedParameter during the list swap cannot change _parameter or the settings.
            // SelectedParameter is raised afterwards so the view shows the chosen entry.
            _syncingParameters = true;
            try
            {
                OnChanged("Parameters");
            }
            finally
            {
                _syncingParameters = false;
            }
            OnChanged("SelectedParameter");
            return note;
        }

        #endregion

        #region Разбор модели

        /// <summary>
        /// Panels and circuits both use SchemeCatalog.Circuits, told apart by the boolean argument.
        /// Parameter mode passes SelectedParameter, which can be null when the project has no
        /// parameters.
        /// </summary>
        private List<SchemeTarget> Read()
        {
            if (Kind == SchemeKind.Ventilation || Kind == SchemeKind.Piping)
            {
                return SchemeCatalog.Systems(_doc, Kind);
            }
            switch (_mode)
            {
                case ElectricalMode.Panels:
                    return SchemeCatalog.Circuits(_doc, true);
                case ElectricalMode.Circuits:
                    return SchemeCatalog.Circuits(_doc, false);
                default:
                    return SchemeCatalog.ByParameter(_doc, SelectedParameter);
            }
        }

        #endregion

        #region Поиск и применение отметок

        private void ApplySearch()
        {
            _loading = true;
            try
            {
                // RowSync.Apply brings Shown in line with the filtered rows. _loading stops row
                // callbacks from recounting meanwhile, and Counters runs once afterwards.
                RowSync.Apply(Shown, _items.Where(item => item.Matches(_search)).ToList());
            }
            finally
            {
                _loading = false;
            }
            Counters();
        }

        /// <summary>
        /// Only the rows in Shown change, so rows hidden by the search keep their marks. SetQuietly
        /// skips the per-row callback, and one Counters call follows.
        /// </summary>
        private void CheckShown(bool value)
        {
            foreach (SchemeItemViewModel item in Shown)
            {
                item.SetQuietly(value);
            }
            Counters();
        }

        private void CheckedChanged()
        {
            if (_loading)
            {
                return;
            }
            Counters();
        }

        private void Counters()
        {
            OnChanged("ShownText");
            OnChanged("CheckedText");
            OnChanged("CheckedCount");
            OnChanged("IsEmpty");
            OnChanged("EmptyText");
            // Makes WPF ask the commands' CanExecute again, so Create and the check buttons enable
            // or disable to match the new counts.
            CommandManager.InvalidateRequerySuggested();
        }

        #endregion

        #region Создание схем

        private void Create()
        {
            // Takes the checked rows from the whole list, so rows hidden by the search are built
            // too.
            List<SchemeTarget> targets = _items.Where(i => i.IsChecked).Select(i => i.Target).ToList();
            if (targets.Count == 0)
            {
                // Untold puts a sentence about checked systems that left the model before the
                // request to check something.
                Say(Glue.Sentences(Untold(), "Отметьте системы в списке."));
                return;
            }
            double margin;
            // Invalid margin text stops the build before anything is changed in the model.
            if (!TryMargin(out margin))
            {
                Say("Запас рамки: число миллиметров, 0 или больше.");
                return;
            }
            SchemeReport report;
            // The telemetry action name ends with the kind in lower case and carries the number of
            // targets.
            using (Telemetry.ActionScope act = Telemetry.Act("SystemSchemes", "schemes.create." + Kind.ToString().ToLowerInvariant(), targets.Count))
            {
                try
                {
                    // If the build throws, the failure is logged, a dialog explains it and the
                    // method returns without a status line.
                    report = SchemeViewBuilder.Build(_doc, Kind, targets, margin);
                }
                catch (Exception exc)
                {
                    act.Fail(exc);
                    TelretiaDialog.Message(OwnerWindow, "Схемы не построены: " + RevitErrors.Explain(exc), DialogTitle);
                    return;
                }
                // Created and updated views count together. Any failure marks the action partial,
                // even when some views were made.
                int made = report.Created.Count + report.Updated.Count;
                if (report.Failures.Count == 0)
                {
                    act.Ok(made);
                }
                else
                {
                    act.Partial(made);
                }
            }
            string untold = Untold();
            TelretiaDialog.Message(OwnerWindow,
                (untold != null ? untold + "\n\n" : string.Empty) + Describe(report),
                DialogTitle);
            Say("Создано: " + report.Created.Count + ", обновлено: " + report.Updated.Count
                + (report.Failures.Count > 0 ? ", не вышло: " + report.Failures.Count : string.Empty));
        }

        private static string Describe(SchemeReport report)
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            text.AppendLine("Создано видов: " + report.Created.Count);
            text.AppendLine("Обновлено видов: " + report.Updated.Count);
            if (report.Created.Count + report.Updated.Count > 0)
            {
                text.AppendLine();
                text.AppendLine("Виды лежат в диспетчере проекта в разделе 3D-видов, под именами систем.");
            }
            if (report.Failures.Count > 0)
            {
                text.AppendLine();
                text.AppendLine("Не вышло: " + report.Failures.Count);
                // At most 20 failures are listed; with 23 there are 20 lines, then "и ещё 3".
                foreach (string failure in report.Failures.Take(20))
                {
                    text.AppendLine("• " + failure);
                }
                if (report.Failures.Count > 20)
                {
                    text.AppendLine("и ещё " + (report.Failures.Count - 20));
                }
            }
            // TrimEnd removes the line break that the last AppendLine left.
            return text.ToString().TrimEnd();
        }

        #endregion

        #region Сообщения

        private string _statusText = string.Empty;
        public string StatusText
        {
            get { return _statusText; }
            private set { Set(ref _statusText, value); }
        }

        public bool StatusVisible
        {
            get { return _statusVisible; }
            private set { Set(ref _statusVisible, value); }
        }

        private void Say(string message)
        {
            // Null or empty text hides the status line at once, and the timer is not touched.
            StatusText = message ?? string.Empty;
            StatusVisible = !string.IsNullOrEmpty(message);
            if (!StatusVisible)
            {
                return;
            }
            if (_statusTimer == null)
            {
                // The timer is created once; its Tick handler stops it and hides the line, so each
                // message is hidden only once.
                _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                _statusTimer.Tick += (s, e) =>
                {
                    DispatcherTimer t = s as DispatcherTimer;
                    if (t != null)
                    {
                        t.Stop();
                    }
                    StatusVisible = false;
                };
            }
            _statusTimer.Stop();
            _statusTimer.Start();
        }

        #endregion

        #region Склейка

        /// <summary>
        /// One RowReserve per cache key, kept across rereads for Reread to pass to RowSync.Merge.
        /// </summary>
        private readonly Dictionary<string, RowReserve<string, SchemeItemViewModel>> _removed = new Dictionary<string, RowReserve<string, SchemeItemViewModel>>(System.StringComparer.Ordinal);

        /// <summary>
        /// One GoneNotice per cache key, created by GoneOf on first use.
        /// </summary>
        private readonly Dictionary<string, GoneNotice<string>> _gone = new Dictionary<string, GoneNotice<string>>(System.StringComparer.Ordinal);

        private GoneNotice<string> GoneOf(string key)
        {
            GoneNotice<string> notice;
            if (!_gone.TryGetValue(key, out notice))
            {
                notice = new GoneNotice<string>(null, null, System.StringComparer.Ordinal);
                _gone[key] = notice;
            }
            return notice;
        }

        /// <summary>
        /// Reads only the notice for the current key and formats what TakeUntold returns; it
        /// returns null when this key has no notice yet.
        /// </summary>
        private string Untold()
        {
            GoneNotice<string> notice;
            string current = CacheKey();
            if (current is null || !_gone.TryGetValue(current, out notice))
            {
                return null;
            }
            return ReturnNotes.Lost(notice.TakeUntold());
        }

        private readonly ChoiceKeeper<long> _parameterChoice = new ChoiceKeeper<long>();
        #endregion

        #region Уведомления

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Compares with object.Equals, so equal strings and booleans count as unchanged. The
        /// property name comes from the calling setter, and the result tells the caller whether to
        /// run its follow-up steps.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (Equals(field, value))
            {
                return false;
            }
            field = value;
            OnChanged(name);
            return true;
        }

        #endregion
    }
}
