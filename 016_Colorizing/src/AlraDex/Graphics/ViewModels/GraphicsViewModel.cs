/*
 * Backs a WPF window that either colors elements of one model category on the active Revit view by
 * a parameter's value, or selects elements whose parameter meets a condition. It also shows a
 * legend and a small scheme of the resulting groups. Choosing a category or the whole-model switch
 * posts a parameter read to the Revit queue behind the _parameters gate. That read fills the
 * parameter list, remembers which element ids and which view it came from, and recomputes a
 * forecast of the groups. Coloring records the legend's element ids, their type ids and the
 * colored view, which Matters, ModelChanged and RevitChanged later compare against model edits and
 * view switches to reread the list or flag the legend.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.Core.Queue;
using AlraDex.Core.Presets;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.Graphics.Services;
using AlraDex.Graphics.Views;
using Colorizing;

namespace AlraDex.Graphics.ViewModels
{
    /// <summary>
    ///     Модель окна «Графика»: выбор категории и параметра, раскраска или выборка, легенда.
    ///     Работа с моделью уходит на поток Revit через <see cref="RevitQueue" />, здесь только
    ///     данные и кнопки.
    /// </summary>
    public class GraphicsViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance, IFollowsRevit
    {
        /// <summary>
        /// Caption for every message box this window raises.
        /// </summary>
        private const string DialogTitle = "AlraDex: Графика";
        /// <summary>
        /// Key under which the lost-parameter notice is held in _untold; Settled and Replaced must
        /// use the same key to refer to one notice.
        /// </summary>
        private const string ParameterWhat = "параметр";

        private readonly UIDocument _uidoc;
        /// <summary>
        /// Null when the window is opened without a UIDocument; Load, Matters and ModelChanged
        /// check it before touching the model.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Hides the toast once its interval has passed after the most recent Toast call.
        /// </summary>
        private readonly DispatcherTimer _toastTimer;
        /// <summary>
        /// Ids of every element the current parameter list was read from, including elements
        /// skipped for reading names; deleting any of them makes ParametersTouched reread the list.
        /// </summary>
        private HashSet<long> _shownIds = new HashSet<long>();
        /// <summary>Элементы, что раскрашены на виде сейчас, по номеру элемента.</summary>
        private HashSet<long> _legendIds = new HashSet<long>();
        /// <summary>Типы раскрашенных элементов.</summary>
        private HashSet<long> _legendTypeIds = new HashSet<long>();
        /// <summary>Вид, с которого собран список параметров.</summary>
        private ElementId _paramsViewId;
        /// <summary>
        /// Colored view; compared by number in FollowView and checked for deletion or return in
        /// MarkLegend.
        /// </summary>
        private ElementId _legendViewId;
        /// <summary>
        /// Kept apart from the view id so messages can still name the view after it has been
        /// deleted.
        /// </summary>
        private string _legendViewName = string.Empty;
        /// <summary>Следит за отменой и возвратом раскраски.</summary>
        private readonly ColorizeUndo _colorize = new ColorizeUndo("AlraDex: раскраска по параметру");
        /// <summary>
        /// Remembers a parameter name that disappeared from the list so it can be selected again
        /// when it returns; names are compared ordinally, so case must match exactly.
        /// </summary>
        private readonly ChoiceKeeper<string> _parameterChoice = new ChoiceKeeper<string>(StringComparer.Ordinal);
        private readonly GoneNotice<long> _untold = GraphicsNotes.ParameterNotice();
        /// <summary>Чтение параметров в очереди Revit: пока оно идёт, кнопки ждут.</summary>
        private readonly WorkGate _parameters = new WorkGate();
        /// <summary>Легенда отстала от вида: модель изменилась после раскраски.</summary>
        private bool _legendStale;
        /// <summary>
        /// Set when the colored view is deleted; a later change that adds or modifies that view
        /// clears it and produces a "view is back" message.
        /// </summary>
        private bool _legendViewGone;
        /// <summary>
        /// Set when the coloring is undone in Revit; while it holds, the scheme shows no groups and
        /// LegendNote asks to color again.
        /// </summary>
        private bool _legendUndone;
        /// <summary>
        /// Up to four forecast groups, or null; OnScheme shows them only while the legend is empty.
        /// </summary>
        private IList<SchemeGroup> _forecast;

        public GraphicsViewModel(UIDocument uidoc, GraphicsTool tool)
        {
            _uidoc = uidoc;
            // A null uidoc leaves _doc null too, and the model-reading members return early
            // instead of failing.
            _doc = uidoc == null ? null : uidoc.Document;
            // Written straight to the field, so the constructor raises none of the notifications
            // the Tool setter sends.
            _tool = tool;

            Categories = new ObservableCollection<Option<ElementId>>();
            Parameters = new ObservableCollection<string>();
            Legend = new ObservableCollection<LegendRow>();

            // Display labels for each FilterOperator; presets store the enum name, not these
            // labels.
            OperatorOptions = new List<Option<FilterOperator>>
            {
                new Option<FilterOperator>(FilterOperator.Equals, "равно"),
                new Option<FilterOperator>(FilterOperator.Contains, "содержит"),
                new Option<FilterOperator>(FilterOperator.StartsWith, "начинается с"),
                new Option<FilterOperator>(FilterOperator.NotEmpty, "заполнено"),
                new Option<FilterOperator>(FilterOperator.Empty, "не заполнено"),
                new Option<FilterOperator>(FilterOperator.Greater, "больше"),
                new Option<FilterOperator>(FilterOperator.Less, "меньше")
            };
            ToolOptions = new List<Option<GraphicsTool>>
            {
                new Option<GraphicsTool>(GraphicsTool.Colorize, "Раскраска по параметру"),
                new Option<GraphicsTool>(GraphicsTool.Select, "Выбор по фильтру")
            };

            // Apply stays disabled while a parameter read is queued or running, so it never acts
            // on a list that is about to be replaced.
            ApplyCommand = new RelayCommand(_ => Apply(), _ => CanApply && !_parameters.Busy);
            // Reset needs a category because GraphicsService.Reset clears overrides for that
            // category only.
            ResetCommand = new RelayCommand(_ => Reset(), _ => _categoryId != null);
            ResetAllCommand = new RelayCommand(_ => ResetAll(), null);
            // A null argument still counts as executable; SelectGroup then returns without doing
            // anything.
            ShowGroupCommand = new RelayCommand(o => SelectGroup(o as LegendRow), o =>
            {
                LegendRow row = o as LegendRow;
                return row == null || row.CanSelect;
            });

            // Commands are asked again whenever the gate reports a change, so Apply enables itself
            // once the read is over.
            _parameters.Changed += () => CommandManager.InvalidateRequerySuggested();
            // Any change to the legend drops the hover index, since row positions no longer match,
            // and rebuilds the scheme.
            Legend.CollectionChanged += (s, e) => { _schemeHover = -1; OnScheme(); };

            // The preset bar calls Capture to save the current setup and ApplyPreset to restore
            // one.
            Presets = new PresetBarViewModel("graphics", Capture, ApplyPreset, true);

            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            _toastTimer.Tick += (s, e) =>
            {
                // The timer stops itself on its first tick, so each toast hides once; a later
                // Toast starts it again.
                DispatcherTimer timer = s as DispatcherTimer;
                if (timer != null)
                {
                    timer.Stop();
                }
                ToastVisible = false;
            };
        }

        public Window OwnerWindow { get; set; }

        public PresetBarViewModel Presets { get; }

        private string Capture()
        {
            // The category is saved by its display name rather than its id, and Apply(string)
            // looks it up by that name.
            Option<ElementId> category = Categories.FirstOrDefault(c => Equals(c.Value, _categoryId));
            // Newline-separated key=value lines, read back by Apply(string); the operator is
            // written with its enum name and the flag as "True" or "False", which Enum.TryParse
            // and bool.TryParse accept.
            return string.Join("\n",
                "category=" + (category == null ? string.Empty : category.Display),
                "param=" + (_parameterName ?? string.Empty),
                "operator=" + _operator,
                "value=" + (_value ?? string.Empty),
                "whole=" + _wholeModel);
        }

        private void ApplyPreset(string body)
        {
            // A throw from any setter ends the loop, so keys after the failing line are not
            // applied, while those before it stay applied.
            try
            {
                Apply(body);
            }
            catch
            {
                // Плохой пресет молчит: окно всё равно открылось, и его можно настроить заново.
            }
        }

        private void Apply(string body)
        {
            // A null body is treated as empty; an empty line has no '=' and applies nothing.
            string[] lines = (body ?? string.Empty).Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                // Only the first '=' splits, so a value may hold '=' itself: "value=a=b" gives key
                // "value" and value "a=b". A missing '=' or an empty key (sign at 0 or below)
                // skips the line.
                int sign = lines[i].IndexOf('=');
                if (sign <= 0)
                {
                    continue;
                }
                string key = lines[i].Substring(0, sign);
                string value = lines[i].Substring(sign + 1);
                // Unknown keys match no case and are ignored.
                switch (key)
                {
                    case "category":
                        // Exact display-name match against the list Load fills, so Load must have
                        // run for any category to be found.
                        Option<ElementId> category = Categories.FirstOrDefault(x => x.Display == value);
                        if (category == null)
                        {
                            // Категорию в другой модели не выдумывают: сброс лучше, чем чужая категория.
                            continue;
                        }
                        // Setting CategoryId queues a parameter read, so the "param" check below
                        // sees whatever Parameters holds at that moment.
                        CategoryId = category.Value;
                        break;
                    case "param":
                        // A name missing from the current list is skipped rather than set.
                        if (Parameters.Contains(value))
                        {
                            ParameterName = value;
                        }
                        break;
                    case "operator":
                        FilterOperator op;
                        if (Enum.TryParse(value, out op))
                        {
                            Operator = op;
                        }
                        break;
                    case "value":
                        // Taken as is; the Value setter turns null into an empty string.
                        Value = value;
                        break;
                    case "whole":
                        bool whole;
                        if (bool.TryParse(value, out whole))
                        {
                            WholeModel = whole;
                        }
                        break;
                }
            }
        }

        public ObservableCollection<Option<ElementId>> Categories { get; }
        public ObservableCollection<string> Parameters { get; }
        public ObservableCollection<LegendRow> Legend { get; }

        public List<Option<FilterOperator>> OperatorOptions { get; }
        public List<Option<GraphicsTool>> ToolOptions { get; }

        public ICommand ApplyCommand { get; }
        public ICommand ResetCommand { get; }
        public ICommand ResetAllCommand { get; }
        public ICommand ShowGroupCommand { get; }

        private GraphicsTool _tool;

        /// <summary>Какой из двух вызовов открылся: его и показываем.</summary>
        public GraphicsTool Tool
        {
            get { return _tool; }
            set
            {
                if (!Set(ref _tool, value))
                {
                    return;
                }
                OnChanged("IsColorize");
                OnChanged("IsSelect");
                OnChanged("Hint");
                OnChanged("ApplyText");
                ForgetLegend();
            }
        }

        public bool IsColorize
        {
            get { return _tool == GraphicsTool.Colorize; }
        }

        public bool IsSelect
        {
            get { return _tool == GraphicsTool.Select; }
        }

        /// <summary>Подпись кнопки зависит от режима: «Раскрасить» или «Выбрать».</summary>
        private const string ColorizeButton = "Раскрасить";

        public string ApplyText
        {
            get { return IsColorize ? ColorizeButton : "Выбрать"; }
        }

        public string Title
        {
            get { return IsColorize ? "Раскраска по параметру" : "Выбор по фильтру"; }
        }

        private bool _nothingFound;

        /// <summary>Фильтр ничего не нашёл.</summary>
        private bool NothingFound
        {
            get { return _nothingFound; }
            set
            {
                if (Set(ref _nothingFound, value))
                {
                    OnChanged("SelectEmptyText");
                }
            }
        }

        /// <summary>
        ///     Что писать, когда после «Выбрать» выделять нечего: ещё не начинали или ничего не подошло.
        /// </summary>
        public string SelectEmptyText
        {
            get
            {
                return _nothingFound
                    ? "Ничего не подошло, поменяйте условие"
                    : "Выберите категорию и параметр, затем нажмите «Выбрать»";
            }
        }

        /// <summary>Что делает ближайшая кнопка: текст меняется вместе с режимом.</summary>
        public string Hint
        {
            get
            {
                return IsColorize
                    ? "Красит элементы категории на активном виде по значению параметра: у каждого значения свой цвет, рядом легенда с числом элементов. Это переопределения графики вида, модель не меняется. «Сбросить» возвращает вид как был."
                    : "Выделяет в модели элементы категории, у которых параметр удовлетворяет условию. Дальше с ними можно работать любым инструментом Revit или нашим, например проставить значение через «Копировать значения».";
            }
        }

        public void Load()
        {
            if (_doc == null)
            {
                StatusText = "Нет открытой модели.";
                return;
            }
            // Categories are read once per view model; later calls only reset the status text.
            if (Categories.Count == 0)
            {
                // If reading categories throws part way, those added so far are kept and still
                // sorted.
                try
                {
                    foreach (Category category in _doc.Settings.Categories)
                    {
                        // Только категории модели: без аннотаций и служебных.
                        if (category != null && category.CategoryType == CategoryType.Model)
                        {
                            Categories.Add(new Option<ElementId>(category.Id, category.Name));
                        }
                    }
                }
                catch
                {
                }
                // Sorted into a copy, then re-added to the same collection instance so bindings to
                // Categories stay attached.
                List<Option<ElementId>> sorted = Categories.OrderBy(c => c.Display, StringComparer.CurrentCulture).ToList();
                Categories.Clear();
                foreach (Option<ElementId> item in sorted)
                {
                    Categories.Add(item);
                }
            }
            StatusText = "Выберите категорию и параметр.";
        }

        private ElementId _categoryId;

        public ElementId CategoryId
        {
            get { return _categoryId; }
            set
            {
                if (!Set(ref _categoryId, value))
                {
                    return;
                }
                // The scheme's shape depends on the category, so it is announced before the list
                // reload is queued.
                OnChanged("SchemeShape");
                QueueParameters();
            }
        }

        private void QueueParameters()
        {
            // Posted through the _parameters gate, so Apply and ParametersWatched treat the window
            // as busy until the read finishes.
            RevitQueue.Post(OwnerWindow, _parameters, app => LoadParameters(), "графика: параметры категории");
        }

        private void LoadParameters()
        {
            // A new category or scope invalidates the legend, and any remembered lost parameter
            // belongs to the old list, so both are dropped first.
            ForgetLegend();
            _parameterChoice.Forget();
            if (_doc == null || _categoryId == null)
            {
                // With no model or category the list is emptied silently (watch false), and the
                // view memory and the forecast are cleared.
                SyncParameters(new List<string>(), false);
                _shownIds = new HashSet<long>();
                _paramsViewId = null;
                Forecast(null);
                return;
            }
            // Silent read: a changed parameter is not reported because the list itself was just
            // replaced on purpose.
            StatusText = ReadParameters(false);
        }

        /// <summary>
        ///     Читает элементы категории и список их параметров, запоминает номера элементов
        ///     и вид, с которого список собран. Возвращает надпись для строки состояния.
        /// </summary>
        private string ReadParameters(bool tell)
        {
            View view = _doc.ActiveView;
            // The whole-model flag and the active view are handed to the collector, which decides
            // which elements come back.
            List<Element> all = GraphicsService.Collect(_doc, view, _categoryId, _wholeModel);

            // Параметры берём у одного элемента каждого типа.
            List<Element> elements = new List<Element>();
            HashSet<ElementId> types = new HashSet<ElementId>();
            HashSet<long> shown = new HashSet<long>();
            foreach (Element element in all)
            {
                // Every collected element is recorded, even those skipped below for reading names.
                shown.Add(element.Id.Number());
                ElementId type;
                try
                {
                    type = element.GetTypeId();
                }
                catch
                {
                    type = ElementId.InvalidElementId;
                }
                // Elements without a readable type are each read; for typed ones types.Add is true
                // only for the first element of a type, so 200 doors of 3 types give 3 elements to
                // read.
                if (type == null || type == ElementId.InvalidElementId || types.Add(type))
                {
                    elements.Add(element);
                }
            }
            // SortedSet drops duplicate names and keeps them in current-culture order for the
            // list.
            SortedSet<string> names = new SortedSet<string>(StringComparer.CurrentCulture);
            foreach (Element element in elements)
            {
                IList<Parameter> parameters;
                try
                {
                    parameters = element.GetOrderedParameters();
                }
                catch
                {
                    // An element whose parameters cannot be read adds no names.
                    continue;
                }
                foreach (Parameter p in parameters)
                {
                    if (p != null && p.Definition != null && !string.IsNullOrEmpty(p.Definition.Name))
                    {
                        names.Add(p.Definition.Name);
                    }
                }
            }
            // Shown ids and the source view are replaced together, after the names are gathered.
            _shownIds = shown;
            _paramsViewId = view == null ? null : view.Id;
            string missing = SyncParameters(names.ToList(), tell);
            // The forecast reuses the collected elements only when the list came from the view; in
            // whole-model mode it gets null.
            Forecast(_wholeModel ? null : (IList<Element>)all);
            string count = "Элементов категории: " + all.Count + " · параметров: " + Parameters.Count;
            // A message about the chosen parameter takes precedence over the count line; with 120
            // elements and 35 names the count line reads "Элементов категории: 120 · параметров:
            // 35".
            return missing ?? count;
        }

        /// <summary>
        ///     Перечитывает список параметров и держит выбор: если параметр пропал, берём первый
        ///     из списка, а когда он вернётся, выбираем его снова. Возвращает сообщение, что с
        ///     параметром стало, или null, когда заметных изменений нет.
        /// </summary>
        private string SyncParameters(IList<string> names, bool watch)
        {
            // Captured before syncing: this is the choice checked against the new list.
            string was = _parameterName;
            // While the flag is up the ParameterName setter ignores every write, so edits to the
            // bound collection cannot replace the choice or clear the keeper's memory mid-sync;
            // finally lowers it even if Sync throws.
            _syncing = true;
            try
            {
                NameList.Sync(Parameters, names);
            }
            finally
            {
                _syncing = false;
            }

            string came;
            // Compares the previous choice, if there was one, with the new list and tells which
            // case applies; came receives the name to select for Returned and Kept.
            ChoiceStep step = _parameterChoice.Next(!string.IsNullOrEmpty(was), was, Parameters, out came);
            string spoken = null;
            if (step == ChoiceStep.Returned)
            {
                _parameterName = came;
                if (watch)
                {
                    spoken = "Параметр «" + came + "» снова есть у элементов категории и снова выбран.";
                    // The returned parameter settles the pending notice under the same key used
                    // when it was lost.
                    _untold.Settled(ParameterWhat);
                }
            }
            else if (step == ChoiceStep.Kept)
            {
                _parameterName = came;
            }
            else if (step == ChoiceStep.Replaced)
            {
                // Replaced picks the first entry, or null when the list is empty, which also turns
                // CanApply false.
                _parameterName = Parameters.FirstOrDefault();
                if (watch)
                {
                    spoken = "Параметра «" + was + "» у элементов категории больше нет" +
                             (_parameterName == null ? "." : ", выбран «" + _parameterName + "».");
                    // The notice is handed to _untold under ParameterWhat so Settled can later
                    // close it.
                    _untold.Replaced(ParameterWhat, spoken);
                }
            }
            else
            {
                // Any other step also falls back to the first entry, with no message.
                _parameterName = Parameters.FirstOrDefault();
            }
            // A silent read starts fresh: no name is remembered for a later return and any pending
            // notice is settled.
            if (!watch)
            {
                _parameterChoice.Forget();
                _untold.Settled(ParameterWhat);
            }
            // The field was written directly, bypassing Set, so the change is announced here; the
            // requery updates Apply, whose CanApply depends on the name.
            OnChanged("ParameterName");
            CommandManager.InvalidateRequerySuggested();
            return spoken;
        }

        private string _parameterName;
        private bool _syncing;

        public string ParameterName
        {
            get { return _parameterName; }
            set
            {
                if (_syncing)
                {
                    return;
                }
                if (!Set(ref _parameterName, value))
                {
                    return;
                }
                // An explicit user choice ends any wait for a lost parameter to come back.
                _parameterChoice.Forget();
                _untold.Settled(ParameterWhat);
                // The forecast depends on the parameter, so it is recomputed in the Revit queue.
                QueueForecast();
            }
        }

        private bool _wholeModel;

        public bool WholeModel
        {
            get { return _wholeModel; }
            set
            {
                // A new scope changes which elements the list is read from, so the list is
                // reloaded.
                if (Set(ref _wholeModel, value))
                {
                    QueueParameters();
                }
            }
        }

        private FilterOperator _operator;

        public FilterOperator Operator
        {
            get { return _operator; }
            set
            {
                if (Set(ref _operator, value))
                {
                    // The view uses NeedsValue to show or hide the value field.
                    OnChanged("NeedsValue");
                }
            }
        }

        public bool NeedsValue
        {
            // "заполнено" and "не заполнено" test presence only, so they need no value.
            get { return _operator != FilterOperator.NotEmpty && _operator != FilterOperator.Empty; }
        }

        private string _value = string.Empty;

        public string Value
        {
            get { return _value; }
            // Null from the binding becomes an empty string, so _value is never null.
            set { Set(ref _value, value ?? string.Empty); }
        }

        public bool CanApply
        {
            // Apply additionally waits for the parameter gate; see ApplyCommand.
            get { return _categoryId != null && !string.IsNullOrEmpty(_parameterName); }
        }

        public WatchMode WatchMode
        {
            get { return WatchMode.Immediately; }
        }

        /// <summary>
        ///     Свои правки общим порядком не отслеживаются: раскраску узнаём отдельно, по имени
        ///     её операции.
        /// </summary>
        public bool WatchOwnEdits
        {
            get { return false; }
        }

        /// <summary>
        /// Runs the same tests as ModelChanged without acting on them, so the two must change
        /// together.
        /// </summary>
        public bool Matters(ModelChange change)
        {
            if (change == null || _doc == null)
            {
                return false;
            }
            if (ParametersWatched && ParametersTouched(change))
            {
                return true;
            }
            return Legend.Count > 0 && LegendTouched(change);
        }

        public void ModelChanged(ModelChange change)
        {
            if (change == null || _doc == null)
            {
                return;
            }
            string tell = null;
            if (ParametersWatched && ParametersTouched(change))
            {
                // Watched reread: a lost or returned parameter is reported in the status line.
                tell = ReadParameters(true);
            }
            string legend = null;
            if (Legend.Count > 0 && LegendTouched(change))
            {
                legend = MarkLegend(change);
            }
            // The legend note comes first, then the list message; the status text changes only
            // when there is something to say.
            string note = Glue.Spaced(legend, tell);
            if (note != null)
            {
                StatusText = note;
            }
        }

        /// <summary>За списком параметров следим, пока категория выбрана и чтение не идёт.</summary>
        private bool ParametersWatched
        {
            // While a parameter read is queued or running, model changes do not trigger another
            // read.
            get { return _categoryId != null && !_parameters.Busy; }
        }

        /// <summary>
        ///     Трогают ли изменения список: удалили показанные элементы, изменили вид, с которого
        ///     список собран, коснулись элементов категории или параметров модели.
        /// </summary>
        private bool ParametersTouched(ModelChange change)
        {
            // A change marked whole means anything may have changed.
            if (change.Whole)
            {
                return true;
            }
            if (change.Deleted.Any(id => _shownIds.Contains(id.Number())))
            {
                return true;
            }
            // Unless the whole model is read, the list comes from the active view, so edits to
            // that view can change which elements it shows.
            if (!_wholeModel && _paramsViewId != null && change.IsModified(_paramsViewId))
            {
                return true;
            }
            // Here category element types count too; LegendTouched passes true to consider
            // instances only.
            if (TouchesCategory(change, false))
            {
                return true;
            }
            // Any reported change to a ParameterElement can alter which names exist.
            return change.Touches(typeof(ParameterElement));
        }

        /// <summary>
        ///     Трогают ли изменения раскраску: упомянута операция раскраски, затронут раскрашенный
        ///     вид, раскрашенные элементы, их типы или элементы категории.
        /// </summary>
        private bool LegendTouched(ModelChange change)
        {
            // Seeing the coloring's own transaction name is enough, since it may be an undo or
            // redo of the coloring.
            if (change.Whole || ColorizeMentioned(change))
            {
                return true;
            }
            if (_legendViewId != null && change.Affects(_legendViewId))
            {
                return true;
            }
            // Added ids are checked too, so colored elements that come back under their old ids
            // are noticed.
            if (change.Deleted.Any(id => _legendIds.Contains(id.Number())) ||
                change.Modified.Any(id => _legendIds.Contains(id.Number())) ||
                change.Added.Any(id => _legendIds.Contains(id.Number())))
            {
                return true;
            }
            // Only modifications of types matter here; they can change the value an element was
            // colored by.
            if (change.Modified.Any(id => _legendTypeIds.Contains(id.Number())))
            {
                return true;
            }
            return TouchesCategory(change, true);
        }

        /// <summary>Название операции раскраски среди изменений, в том числе неперечисленных.</summary>
        private static bool ColorizeMentioned(ModelChange change)
        {
            // This literal must equal the name given to _colorize, or the coloring's own steps
            // would go unrecognized.
            return change.TransactionNames.Contains("AlraDex: раскраска по параметру") || UnlistedMayMention(change);
        }

        /// <summary>
        ///     Часть шагов не попала в список: раскраска могла быть среди них, если её имя уже
        ///     встречалось или список имён обрезан.
        /// </summary>
        private static bool UnlistedMayMention(ModelChange change)
        {
            // Unlisted steps exist when Events exceeds Steps.Count; 30 events, 25 listed steps and
            // 20 names give true, while 19 names without the coloring name give false.
            return change.Events > change.Steps.Count &&
                   (change.TransactionNames.Contains("AlraDex: раскраска по параметру") || change.TransactionNames.Count >= 20);
        }

        /// <summary>Коснулись элементы той категории, по которой раскрашено или выбрано.</summary>
        private bool TouchesCategory(ModelChange change, bool instancesOnly)
        {
            if (change.Whole)
            {
                return true;
            }
            if (_categoryId == null)
            {
                return false;
            }
            ElementFilter filter;
            try
            {
                filter = new ElementCategoryFilter(_categoryId);
                if (instancesOnly)
                {
                    // ElementIsElementTypeFilter with inverted true passes only non-type elements,
                    // so the combined filter keeps the category's instances.
                    filter = new LogicalAndFilter(filter, new ElementIsElementTypeFilter(true));
                }
            }
            catch
            {
                // If no filter can be built for the category id, the change is treated as not
                // touching it.
                return false;
            }
            return change.Touches(filter);
        }

        private string MarkLegend(ModelChange change)
        {
            // Passes each listed step's operation and transaction names, the total event count and
            // whether unlisted steps may include the coloring; _colorize answers whether the
            // coloring now stands, is undone or differs.
            ColorizeTurn turn = _colorize.Apply(
                change.Steps.Select(step => (step.Op, (IEnumerable<string>)step.Names)),
                change.Events,
                UnlistedMayMention(change));
            // Back returns early, so the view and element checks below are skipped for this
            // change.
            if (turn == ColorizeTurn.Back)
            {
                // Раскраску вернули целиком: легенда снова верна.
                bool revived = _legendUndone;
                _legendUndone = false;
                _legendStale = false;
                _legendViewGone = false;
                string recounted = RecountGone();
                OnLegendNote();
                // The "legend is right again" line appears only if the legend had been marked
                // undone.
                return Glue.Spaced(revived ? "Раскраска снова на виде, легенда снова верна." : null, recounted);
            }
            if (turn == ColorizeTurn.Undone)
            {
                // Undone leaves the stale flag as it was; LegendNote shows undone ahead of stale.
                _legendUndone = true;
            }
            else if (turn == ColorizeTurn.BackChanged || turn == ColorizeTurn.Doubt)
            {
                // Раскраска на виде уже не та, что в легенде.
                _legendUndone = false;
                _legendStale = true;
            }

            // Вид с раскраской удалили из модели или вернули.
            string gone = null;
            if (_legendViewId != null)
            {
                if (change.IsDeleted(_legendViewId))
                {
                    _legendViewGone = true;
                }
                else if (change.IsAdded(_legendViewId) || change.IsModified(_legendViewId))
                {
                    // The view's return is reported only if it had been marked gone; any addition
                    // or modification of it also makes the legend stale.
                    if (_legendViewGone)
                    {
                        gone = GraphicsNotes.ViewBack(_legendViewName);
                    }
                    _legendViewGone = false;
                    _legendStale = true;
                }
            }

            // Раскрашенные элементы удалили, изменили или вернули.
            string removed = null;
            // A whole change or any colored id deleted, modified or added triggers a recount of
            // missing elements.
            if (change.Whole || change.Deleted.Any(id => _legendIds.Contains(id.Number())) ||
                change.Modified.Any(id => _legendIds.Contains(id.Number())) ||
                change.Added.Any(id => _legendIds.Contains(id.Number())))
            {
                removed = RecountGone();
                _legendStale = true;
            }
            // Изменились типы раскрашенных элементов или элементы категории: счётчик не трогаем, только примечание.
            if (change.Modified.Any(id => _legendTypeIds.Contains(id.Number())) || TouchesCategory(change, true))
            {
                _legendStale = true;
            }
            // Flags changed above, so note and scheme are refreshed once at the end.
            OnLegendNote();
            return Glue.Spaced(gone, removed);
        }

        /// <summary>
        ///     Пересчитывает, сколько элементов каждой строки легенды ушло из модели.
        ///     Возвращает строчку для уведомления.
        /// </summary>
        private string RecountGone()
        {
            List<KeyValuePair<string, int>> removed = new List<KeyValuePair<string, int>>();
            foreach (LegendRow row in Legend)
            {
                int was = row.Gone;
                // Gone becomes the number of this row's ids that no longer resolve to a valid
                // element.
                row.Gone = row.Group.Ids.Count(id => !Exists(id));
                // Only rows whose Gone fell are listed, so each entry counts elements that came
                // back: Gone 3 before and 1 now adds the row with 2.
                if (was > row.Gone)
                {
                    removed.Add(new KeyValuePair<string, int>(row.Display, was - row.Gone));
                }
            }
            // Gone changed on rows, so command availability is asked again.
            CommandManager.InvalidateRequerySuggested();
            return GraphicsNotes.LegendBack(removed);
        }

        /// <summary>
        ///     Пояснение под легендой: пусто, пока всё верно.
        /// </summary>
        public string LegendNote
        {
            get
            {
                if (Legend.Count == 0)
                {
                    return string.Empty;
                }
                // Only one note shows: a deleted view outranks an undone coloring, which outranks
                // a stale legend.
                if (_legendViewGone)
                {
                    return "Вид «" + _legendViewName + "», на котором раскрашено, удалён в модели.";
                }
                if (_legendUndone)
                {
                    return "Раскраску отменили в Revit, на виде её больше нет. Нажмите «Раскрасить», чтобы раскрасить снова.";
                }
                if (_legendStale)
                {
                    return "Модель изменилась после раскраски: легенда могла устареть. Нажмите «Раскрасить», чтобы обновить её.";
                }
                return string.Empty;
            }
        }

        public bool HasLegendNote
        {
            // Follows LegendNote, so it is refreshed whenever OnLegendNote runs.
            get { return LegendNote.Length != 0; }
        }

        private void OnLegendNote()
        {
            OnChanged("LegendNote");
            OnChanged("HasLegendNote");
            // The same flags decide the scheme, since an undone coloring hides its groups, so the
            // scheme is rebuilt too.
            OnScheme();
        }

        // ---- Схема в окне --------------------------------------------------------------

        public CategoryShape SchemeShape
        {
            // With no category, null is passed to CategoryShapes.Of.
            get { return CategoryShapes.Of(_categoryId == null ? (long?)null : _categoryId.Number()); }
        }

        /// <summary>
        /// One shared empty list, so the view never receives null groups.
        /// </summary>
        private static readonly IList<SchemeGroup> NoGroups = new SchemeGroup[0];

        private IList<SchemeGroup> _schemeGroups = NoGroups;

        /// <summary>Как расходятся группами элементы категории: по факту раскраски или только прогнозом.</summary>
        public IList<SchemeGroup> SchemeGroups
        {
            get { return _schemeGroups; }
        }

        /// <summary>
        /// True only when the groups shown come from the forecast rather than a real coloring.
        /// </summary>
        public bool SchemeForecast { get; private set; }

        private int _schemeHover = -1;

        /// <summary>Строка легенды, до которой доведена мышь, или -1.</summary>
        public int SchemeHover
        {
            get { return _schemeHover; }
        }

        public void HoverLegend(LegendRow row)
        {
            // A row not in the legend also gives -1, because IndexOf returns -1 for it.
            int index = row == null ? -1 : Legend.IndexOf(row);
            // Announced only on a real change of index.
            if (index == _schemeHover)
            {
                return;
            }
            _schemeHover = index;
            OnChanged("SchemeHover");
        }

        private ResetPreview _schemeReset;

        public ResetPreview SchemeReset
        {
            get { return _schemeReset; }
            set { Set(ref _schemeReset, value); }
        }

        /// <summary>
        ///     Схему ведёт легенда, когда раскраска есть: если раскраску отменили, групп нет.
        ///     Без легенды схема показывает прогноз.
        /// </summary>
        private void OnScheme()
        {
            if (Legend.Count > 0)
            {
                // One scheme group per legend row, with the row's swatch and its group count.
                _schemeGroups = _legendUndone
                    ? NoGroups
                    : Legend.Select(row => new SchemeGroup(row.Swatch, row.Group.Count)).ToList();
                SchemeForecast = false;
            }
            else
            {
                _schemeGroups = _forecast ?? NoGroups;
                // An empty forecast shows no groups and does not count as a forecast.
                SchemeForecast = _schemeGroups.Count > 0;
            }
            OnChanged("SchemeGroups");
            OnChanged("SchemeForecast");
            // Hover is announced every time because a legend change resets it before this runs.
            OnChanged("SchemeHover");
        }

        private void QueueForecast()
        {
            // The forecast serves only coloring; select mode skips it.
            if (!IsColorize)
            {
                return;
            }
            // Posted without the _parameters gate, so a pending forecast does not disable Apply;
            // null means no element list is handed over.
            RevitQueue.Post(OwnerWindow, app => Forecast(null), "графика: прогноз раскраски");
        }

        /// <summary>
        ///     Считает, как элементы категории разойдутся группами по значению параметра,
        ///     и кладёт до четырёх групп в прогноз схемы, пока раскраски ещё нет.
        /// </summary>
        private void Forecast(IList<Element> onView)
        {
            List<ColorGroup> groups = null;
            // Without coloring mode, a model, a category or a parameter the forecast is cleared.
            if (IsColorize && _doc != null && _categoryId != null && !string.IsNullOrEmpty(_parameterName))
            {
                try
                {
                    groups = GraphicsService.Forecast(_doc, _doc.ActiveView, _categoryId, _parameterName, onView);
                }
                catch
                {
                    groups = null;
                }
            }
            // An empty or failed forecast is stored as null, and only the first four groups are
            // kept: seven values give four scheme groups.
            _forecast = groups == null || groups.Count == 0
                ? null
                : groups.Take(4).Select(g => new SchemeGroup(LegendRow.SwatchOf(g), g.Count)).ToList();
            OnScheme();
        }

        /// <summary>Очищает легенду и всё, что о раскраске запомнено.</summary>
        private void ForgetLegend()
        {
            // Clearing fires CollectionChanged, which resets hover and rebuilds the scheme.
            Legend.Clear();
            _legendIds = new HashSet<long>();
            _legendTypeIds = new HashSet<long>();
            _legendViewId = null;
            _legendViewName = string.Empty;
            _legendStale = false;
            _legendViewGone = false;
            _legendUndone = false;
            // Undo tracking starts over with the next coloring.
            _colorize.Reset();
            OnLegendNote();
        }

        private bool Exists(ElementId id)
        {
            try
            {
                Element element = _doc.GetElement(id);
                // A deleted element may still be returned as an object, so IsValidObject is
                // checked as well.
                return element != null && element.IsValidObject;
            }
            catch
            {
                return false;
            }
        }

        public void RevitChanged(RevitChange change)
        {
            // Only a view activation or a return to the window matters.
            if (change == null || (!change.ViewActivated && !change.Returned))
            {
                return;
            }
            if (!change.Returned && !change.InFront)
            {
                // Вид сменился, пока окно не на переднем плане: перечитаем, когда к нему вернутся.
                return;
            }
            FollowView(change.ActiveView);
        }

        /// <summary>
        ///     Вернулись в окно или переключили вид в Revit: перечитываем список по активному виду
        ///     и прогноз схемы. Раскраску и её легенду не трогаем. С галочкой «вся модель» смена
        ///     вида ничего не меняет.
        /// </summary>
        private void FollowView(View active)
        {
            // In whole-model mode the list does not depend on the view; during a queued read the
            // new view will be read anyway or later.
            if (_doc == null || _categoryId == null || _wholeModel || _parameters.Busy || active == null)
            {
                return;
            }
            ElementId id;
            try
            {
                id = active.Id;
            }
            catch
            {
                return;
            }
            // Same view as the list's source, compared by number: nothing to reread.
            if (id == null || (_paramsViewId != null && id.Number() == _paramsViewId.Number()))
            {
                return;
            }
            // Watched reread, so a parameter missing on the new view is reported.
            string tell = ReadParameters(true);
            // Раскрашен другой вид: легенда относится к нему.
            if (Legend.Count > 0 && _legendViewId != null && id.Number() != _legendViewId.Number())
            {
                // Example: coloring on view A and switching to B prefixes the status with a note
                // naming A.
                tell = "Легенда относится к виду «" + _legendViewName + "». " + tell;
            }
            StatusText = tell;
        }

        private void Apply()
        {
            if (IsColorize)
            {
                Colorize();
            }
            else
            {
                SelectByFilter();
            }
        }

        /// <summary>Раскрашивает и показывает легенду: по строке на значение, с числом элементов рядом.</summary>
        private void Colorize()
        {
            // Captured before coloring, so the legend records the view that was actually colored.
            View view = _doc.ActiveView;
            GraphicsResult result = GraphicsService.Colorize(_doc, view, _categoryId, _parameterName);
            // The old legend is dropped whether the coloring succeeded or failed.
            ForgetLegend();
            if (result.Error != null)
            {
                StatusText = result.Error;
                TelretiaDialog.Message(OwnerWindow, result.Error, DialogTitle);
                return;
            }
            // One row per group; each group's ids and their types are recorded so LegendTouched
            // can spot later edits.
            foreach (ColorGroup group in result.Groups)
            {
                Legend.Add(new LegendRow(group));
                foreach (ElementId id in group.Ids)
                {
                    _legendIds.Add(id.Number());
                    try
                    {
                        Element element = _doc.GetElement(id);
                        ElementId type = element == null ? null : element.GetTypeId();
                        if (type != null && type != ElementId.InvalidElementId)
                        {
                            _legendTypeIds.Add(type.Number());
                        }
                    }
                    catch
                    {
                        // Тип не прочитался: пропускаем.
                    }
                }
            }
            // Recorded after the rows, so LegendNote and FollowView refer to this view.
            _legendViewId = view.Id;
            _legendViewName = view.Name ?? string.Empty;
            OnLegendNote();
            try
            {
                // Repaints the view so the new overrides show at once.
                _uidoc.RefreshActiveView();
            }
            catch
            {
                // Не критично
            }
            // 42 elements in 5 groups give "Раскрашено элементов: 42 · значений: 5", passed
            // through _untold.Tell.
            StatusText = _untold.Tell("Раскрашено элементов: " + result.Elements + " · значений: " + result.Groups.Count);
            Toast("Раскрашено: " + result.Elements);
        }

        private void Reset()
        {
            // Clears overrides for the current category on the active view; the legend is cleared
            // whatever the result.
            GraphicsResult result = GraphicsService.Reset(_doc, _doc.ActiveView, _categoryId);
            ForgetLegend();
            if (result.Error != null)
            {
                StatusText = result.Error;
                TelretiaDialog.Message(OwnerWindow, result.Error, DialogTitle);
                return;
            }
            try
            {
                _uidoc.RefreshActiveView();
            }
            catch
            {
                // Не критично
            }
            StatusText = "Сброшено переопределений: " + result.Elements;
            Toast("Сброшено: " + result.Elements);
        }

        private void ResetAll()
        {
            // Nothing changes, the legend included, unless the user confirms.
            if (!TelretiaDialog.Confirm(OwnerWindow,
                    "Снять переопределения графики со всех элементов активного вида?\n\nRevit не хранит, кем поставлено переопределение, поэтому вместе с нашей раскраской снимутся и те, что заданы вручную на этом виде.\n\nДействие можно отменить в Revit (Ctrl+Z).",
                    DialogTitle))
            {
                return;
            }
            GraphicsResult result = GraphicsService.ResetAll(_doc, _doc.ActiveView);
            ForgetLegend();
            if (result.Error != null)
            {
                StatusText = result.Error;
                TelretiaDialog.Message(OwnerWindow, result.Error, DialogTitle);
                return;
            }
            try
            {
                _uidoc.RefreshActiveView();
            }
            catch
            {
                // Не критично
            }
            StatusText = "Сброшено переопределений на виде: " + result.Elements;
            Toast("Сброшено на виде: " + result.Elements);
        }

        /// <summary>Выделяет в модели элементы, что подошли под фильтр: дальше их ведут инструментами Revit.</summary>
        private void SelectByFilter()
        {
            View view = _doc.ActiveView;
            // The condition is checked before the model is read, using the digit separator read
            // from the model.
            string bad = FilterEvaluator.ValidationError(_operator, _value, GraphicsService.GetDigitSeparator(_doc));
            if (bad != null)
            {
                StatusText = bad;
                return;
            }
            List<ElementId> ids = GraphicsService.Select(_doc, view, _categoryId, _parameterName, _operator, _value, _wholeModel);
            // Set before either branch so SelectEmptyText can tell "nothing matched" from "not
            // started yet".
            NothingFound = ids.Count == 0;
            if (ids.Count == 0)
            {
                StatusText = _untold.Tell("Под условие не подошёл ни один элемент.");
                Toast("Ничего не найдено");
                return;
            }
            try
            {
                // Replaces the current Revit selection with the matched elements.
                _uidoc.Selection.SetElementIds(ids);
            }
            catch (Exception ex)
            {
                StatusText = "Не удалось выделить: " + RevitErrors.Explain(ex);
                return;
            }
            StatusText = _untold.Tell("Выделено элементов: " + ids.Count);
            Toast("Выделено: " + ids.Count);
        }

        /// <summary>Выделяет элементы строки легенды; удалённые в модели Revit не даёт выбрать, так и говорим.</summary>
        private void SelectGroup(LegendRow row)
        {
            if (row == null || _uidoc == null)
            {
                return;
            }
            // Only ids still resolving to valid elements are selected.
            List<ElementId> ids = row.Group.Ids.Where(Exists).ToList();
            int gone = row.Group.Ids.Count - ids.Count;
            // Gone is refreshed here too, so the legend shows deletions found by clicking a row.
            row.Gone = gone;
            CommandManager.InvalidateRequerySuggested();
            if (ids.Count == 0)
            {
                StatusText = "Элементы строки «" + row.Display + "» удалены в модели, выделять нечего.";
                return;
            }
            try
            {
                _uidoc.Selection.SetElementIds(ids);
                Toast("Выделено: " + ids.Count + (gone > 0 ? ", удалено в модели: " + gone : string.Empty));
            }
            catch (Exception ex)
            {
                StatusText = "Не удалось выделить: " + RevitErrors.Explain(ex);
            }
        }

        private string _statusText = string.Empty;

        public string StatusText
        {
            get { return _statusText; }
            // Only this class sets the status; the window just displays it.
            private set { Set(ref _statusText, value); }
        }

        private string _toastMessage;

        public string ToastMessage
        {
            get { return _toastMessage; }
            private set { Set(ref _toastMessage, value); }
        }

        private bool _toastVisible;

        public bool ToastVisible
        {
            get { return _toastVisible; }
            private set { Set(ref _toastVisible, value); }
        }

        private void Toast(string message)
        {
            ToastMessage = message;
            ToastVisible = true;
            // Stop then Start restarts the countdown, so the newest toast gets the full interval.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        public void OnWindowClosed()
        {
            // Stops the timer so no tick fires after the window is gone.
            _toastTimer.Stop();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Returns whether the value changed so setters can skip follow-up work; CallerMemberName
        /// supplies the calling property's name.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // EqualityComparer<T>.Default uses the type's own Equals, so equal values raise no
            // notification.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            OnChanged(name);
            return true;
        }
    }
}
