/*
 * Drives a WPF window that edits Revit element parameters with one of several tools: summing
 * numeric values, copying checked values from the first element to the others, find-and-replace in
 * text parameters, and numbering. The element set comes from ParamService.Collect for the chosen
 * source and category and is kept in _held. Reload rebuilds it, and RefreshData then merges the
 * current tool's rows into the bound collections in place. Setting changes that need the model are
 * posted through RevitQueue, while edits to find text and numbering fields restart a 250 ms timer
 * before the preview is rebuilt. Model edits reach Matters and ModelChanged, which recollect the
 * set, drop deleted targets, restore returned ones or mark the list stale, and every write reports
 * its counts and failures through the status line, a toast or a dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.Core.Presets;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.Params.Models;
using AlraDex.Params.Services;
using ParamsCore;
using ApplyResult = ParamsCore.ChangeCounts;
using NumberOrder = ParamsCore.ArrangeOrder;
using ParamOption = ParamsCore.ParamRow;
using ParamSource = ParamsCore.SelectionSource;
using ParamTool = ParamsCore.FillMode;
using PreviewRow = ParamsCore.ChangeRow;

namespace AlraDex.Params.ViewModels
{
    /// <summary>
    /// Логика окна параметров: сложение, копирование, замена текста и нумерация.
    /// Инструмент выбирается на вкладке окна, источник элементов — выделение или категория,
    /// список обновляется отдельной кнопкой.
    /// </summary>
    public class ParamsViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance
    {
        /// <summary>
        /// Caption shared by the error dialog, the copy confirmation and the failure report.
        /// </summary>
        private const string DialogTitle = "AlraDex: Параметры";

        /// <summary>Приписка к уведомлению, когда список показан после правки модели.</summary>
        private const string StaleNote =
            "Список мог устареть: модель изменилась. Нажмите «Обновить».";

        /// <summary>
        /// When the UIDocument passed in is null, _doc is null too, and Reload and ModelChanged
        /// stop early.
        /// </summary>
        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        /// <summary>
        /// Hides the toast after 2.5 s; Toast restarts it, so each message gets the full interval.
        /// </summary>
        private readonly DispatcherTimer _toastTimer;
        /// <summary>
        /// Debounces preview rebuilds: SchedulePreview restarts it on every edit and its Tick stops
        /// it before building, so a burst of typing gives one preview 250 ms after the last change.
        /// </summary>
        private readonly DispatcherTimer _previewTimer;

        /// <summary>На активном виде появились новые элементы категории; показ не обновлён.</summary>
        private bool _stale;

        private ParamTool _tool;
        private ParamSource _source;
        /// <summary>
        /// Used only for category sources; it starts null, which Category() treats as no category.
        /// </summary>
        private ElementId _categoryId;
        private ParamOption _selectedParam;
        /// <summary>
        /// Cached label for the reference element, recomputed only by TargetsChanged.
        /// </summary>
        private string _sourceElementText = "Эталон не выбран";

        /// <summary>
        /// Targets[0] is the reference element: the copy source, and the element ShowReference
        /// selects.
        /// </summary>
        private IList<Element> Targets => _held.Items;

        /// <summary>выбранные элементы, за правками которых следим</summary>
        private readonly HeldElements<Element> _held = new HeldElements<Element>();

        /// <summary>что выбрано в списке параметров</summary>
        private readonly ChoiceKeeper<string> _paramChoice = new ChoiceKeeper<string>(StringComparer.Ordinal);

        /// <summary>параметры, которые были отмечены и пропали; вернулись в состав — отмечены</summary>
        private readonly RowReserve<string, ParamCheck> _removedChecks =
            new RowReserve<string, ParamCheck>(1000, StringComparer.Ordinal);

        /// <summary>что уже сказали о потерях</summary>
        private readonly GoneNotice<long> _gone = ReturnNotes.Notice();

        /// <summary>
        /// Nothing is read from the model here; the lists stay empty until Reload runs.
        /// </summary>
        public ParamsViewModel(UIDocument uidoc, ParamTool tool)
        {
            _uidoc = uidoc;
            // The null-conditional keeps a null UIDocument from throwing and leaves _doc null.
            _doc = uidoc?.Document;
            _tool = tool;

            SumRows = new ObservableCollection<ParamService.SumRow>();
            ParamChecks = new ObservableCollection<ParamCheck>();
            ValueParams = new ObservableCollection<ParamOption>();
            Preview = new ObservableCollection<PreviewRow>();
            Categories = new ObservableCollection<Option<ElementId>>();
            // Fixed option lists; the text is what the combo boxes show for each enum value.
            SourceOptions = new List<Option<ParamSource>>
            {
                new Option<ParamSource>(ParamSource.Selection, "выделенные в модели"),
                new Option<ParamSource>(ParamSource.CategoryOnView, "категория на активном виде"),
                new Option<ParamSource>(ParamSource.CategoryInModel, "категория во всей модели"),
            };
            OrderOptions = new List<Option<NumberOrder>>
            {
                new Option<NumberOrder>(NumberOrder.LeftToRight, "слева направо, снизу вверх"),
                new Option<NumberOrder>(NumberOrder.BottomToTop, "снизу вверх, слева направо"),
                new Option<NumberOrder>(NumberOrder.ByHeight, "по высоте"),
                new Option<NumberOrder>(NumberOrder.ByName, "по имени типоразмера"),
            };

            ReloadCommand = new RelayCommand(_ => Reload());
            ApplyCommand = new RelayCommand(_ => Apply(), _ => CanApply);
            CopyCommand = new RelayCommand(_ => CopyValues(), _ => CanCopy);
            ShowReferenceCommand = new RelayCommand(_ => ShowReference(), _ => HasReference);
            AddSelectionCommand = new RelayCommand(_ => AddSelection());
            // The command parameter sets the direction: the string "1" checks every parameter, and
            // anything else, null included, clears every check.
            CheckAllCommand = new UiCommand(o => SetAllChecks(o != null && o.ToString() == "1"));
            // The preset key includes the starting tool, so each tool keeps its own presets;
            // Capture writes the body and Apply(string) reads it back.
            Presets = new PresetBarViewModel("params-" + tool, Capture, Apply, true);

            _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            // Tick stops the timer first, so one restart leads to exactly one PreviewNow.
            _previewTimer.Tick += (s, e) =>
            {
                (s as DispatcherTimer)?.Stop();
                PreviewNow();
            };

            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            _toastTimer.Tick += (s, e) => { (s as DispatcherTimer)?.Stop(); ToastVisible = false; };
        }

        public Window OwnerWindow { get; set; }

        public ObservableCollection<ParamService.SumRow> SumRows { get; }

        public ObservableCollection<ParamCheck> ParamChecks { get; }

        public ObservableCollection<ParamOption> ValueParams { get; }

        public ObservableCollection<PreviewRow> Preview { get; }

        public ObservableCollection<Option<ElementId>> Categories { get; }

        public List<Option<ParamSource>> SourceOptions { get; }

        public List<Option<NumberOrder>> OrderOptions { get; }

        public ICommand ReloadCommand { get; }

        public ICommand ApplyCommand { get; }

        public ICommand CopyCommand { get; }

        public ICommand CheckAllCommand { get; }

        public ICommand ShowReferenceCommand { get; }

        public ICommand AddSelectionCommand { get; }

        public PresetBarViewModel Presets { get; }

        /// <summary>
        /// Снимок для пресета: источник и имя выбранного параметра.
        /// </summary>
        private string Capture()
        {
            // The body is newline-separated key=value lines, for example source=Selection and
            // param=Width; with no selected parameter the value after param= is empty.
            return string.Join("\n", new[]
            {
                "source=" + Source,
                "param=" + (SelectedParam != null ? SelectedParam.Name : string.Empty),
            });
        }

        /// <summary>
        /// Применение пресета: ошибки глотаются молча.
        /// </summary>
        private void Apply(string body)
        {
            // An exception from a malformed body or a property setter is dropped, and whatever was
            // applied before the failure stays applied.
            try
            {
                ApplyPresetNow(body);
            }
            catch
            {
            }
        }

        private void ApplyPresetNow(string body)
        {
            // A null body is read as empty, so no line matches and nothing changes.
            foreach (var line in (body ?? string.Empty).Split('\n'))
            {
                var eq = line.IndexOf('=');
                // eq <= 0 skips lines with no '=' and lines with an empty key; the value keeps
                // everything after the first '=', so it may contain '=' itself.
                if (eq <= 0)
                    continue;
                var key = line.Substring(0, eq);
                var value = line.Substring(eq + 1);
                // Unknown keys are ignored.
                if (key == "source")
                {
                    ParamSource source;
                    // An unparsable value keeps the current source; a new source only posts a
                    // reload and does not run it before the param line is read.
                    if (Enum.TryParse(value, out source))
                        Source = source;
                }
                else if (key == "param")
                {
                    // The parameter is matched by name against the list loaded now, whatever its
                    // element count. A parameter missing from that list leaves the selection as it is.
                    var match = ValueParams.FirstOrDefault(x => x.Name == value);
                    if (match != null)
                        SelectedParam = match;
                }
            }
        }

        #region вкладка

        /// <summary>
        /// Вкладка окна. Смена вкладки перечитывает список: у разных инструментов разные
        /// наборы параметров.
        /// </summary>
        public ParamTool Tool
        {
            get { return _tool; }
            set
            {
                // Set returns false for the same tab, so selecting it again neither notifies nor
                // reloads.
                if (!Set(ref _tool, value)) return;
                // Every property derived from _tool is raised by hand, because Set only notifies
                // Tool itself.
                foreach (var name in new[]
                {
                    nameof(Info), nameof(Title), nameof(Hint),
                    nameof(IsSum), nameof(IsCopy), nameof(IsReplace), nameof(IsNumbering), nameof(NeedsParam),
                })
                    OnChanged(name);
                // The new tab has a different parameter set, so the lists are rebuilt through the
                // Revit queue.
                ReloadLater();
            }
        }

        /// <summary>
        /// Перечитывание после смены настройки — через очередь Revit.
        /// </summary>
        private void ReloadLater() =>
            RevitQueue.Post(OwnerWindow, app => Reload(), "элементы и параметры");

        /// <summary>подсказки и названия вкладок — в Models/ToolInfo</summary>
        public ToolInfo Info => ToolInfo.FindByTool(_tool);

        public string Title => Info.Title;

        public string Hint => Info.LongDescription;

        public bool IsSum => _tool == ParamTool.Sum;

        public bool IsCopy => _tool == ParamTool.Copy;

        public bool IsReplace => _tool == ParamTool.Replace;

        public bool IsNumbering => _tool == ParamTool.Numbering;

        /// <summary>нужен выбранный параметр и предпросмотр — замена и нумерация</summary>
        public bool NeedsParam => IsReplace || IsNumbering;

        /// <summary>
        /// Builds a new list on every read, one option per ToolInfo entry.
        /// </summary>
        public List<Option<ParamTool>> ToolOptions =>
            ToolInfo.All.Select(i => new Option<ParamTool>(i.Tool, i.Title)).ToList();

        /// <summary>
        /// Источник. После смены — пересбор через очередь Revit.
        /// </summary>
        public ParamSource Source
        {
            get { return _source; }
            set
            {
                // The same source gives no notifications and no reload.
                if (!Set(ref _source, value)) return;
                // The empty-list texts depend on whether the source is the selection, so they are
                // raised together with the source flags.
                OnChanged(nameof(IsByCategory));
                OnChanged(nameof(IsBySelection));
                OnChanged(nameof(SumEmptyText));
                OnChanged(nameof(CopyEmptyText));
                ReloadLater();
            }
        }

        /// <summary>
        /// Both category sources, view and whole model, count as by-category.
        /// </summary>
        public bool IsByCategory => _source != ParamSource.Selection;

        public bool IsBySelection => _source == ParamSource.Selection;

        public ElementId CategoryId
        {
            get { return _categoryId; }
            // A reload is posted only when the id actually differs.
            set { if (Set(ref _categoryId, value)) ReloadLater(); }
        }

        /// <summary>
        /// Пересобирает список из модели: элементы и параметры. Вызывать при открытии
        /// и после смены источника.
        /// </summary>
        public void Reload()
        {
            // Without a document nothing is collected and the lists keep what they had.
            if (_doc == null)
            {
                StatusText = "Нет открытой модели.";
                return;
            }

            // Categories are filled once per instance; later reloads keep the list, so categories
            // added to the model afterwards do not appear.
            if (Categories.Count == 0)
                foreach (var c in ParamService.ModelCategories(_doc))
                    Categories.Add(new Option<ElementId>(c.Id, c.Name));

            // SetTargets replaces the held set and refreshes its labels before the parameter lists
            // are rebuilt.
            SetTargets(ParamService.Collect(_uidoc, _source, _categoryId));

            // A full reload clears the stale mark, the remembered parameter choice and the loss
            // notices, so nothing from the previous set carries over.
            _stale = false;
            _paramChoice.Forget();
            _gone.Clear();

            // Raised here because clearing _stale changes what StatusText returns, even if the
            // text set below equals the old _statusText and Set stays silent.
            OnChanged(nameof(StatusText));
            // Both branches refresh the lists; the branch only chooses the status text.
            if (Targets.Count == 0)
            {
                RefreshData(afterModelChange: false);   // очищает: списки от другого источника — ложь
                StatusText = _source == ParamSource.Selection
                    ? "Ничего не выделено. Нажмите «Выбрать в модели»: окно спрячется, и можно "
                      + "будет указать элементы в модели. Или переключитесь на категорию."
                    : "В выбранной категории элементов не нашлось.";
            }
            else
            {
                RefreshData(afterModelChange: false);
                StatusText = ToolStatus();
            }
            ModelWatch.Reloaded(OwnerWindow);
        }

        private string ToolStatus()
        {
            // Numbering and any other tool fall to the default branch.
            switch (_tool)
            {
                case ParamTool.Sum:
                    return "Числовых параметров: " + SumRows.Count;
                case ParamTool.Copy:
                    return "Эталон: первый выделенный элемент. Отметьте параметры для переноса.";
                case ParamTool.Replace:
                    return "Текстовых параметров: " + ValueParams.Count;
                default:
                    return "Параметров, куда можно записать номер: " + ValueParams.Count;
            }
        }

        /// <summary>
        /// Новый состав элементов.
        /// </summary>
        private void SetTargets(List<Element> targets)
        {
            // The held set takes over the list; TargetsChanged then updates every property that
            // depends on it.
            _held.Set(targets);
            TargetsChanged();
        }

        /// <summary>
        /// Состав изменился: обновить надписи и зависящие от состава свойства.
        /// </summary>
        private void TargetsChanged()
        {
            // The reference label is cached here, so it changes only when the set changes.
            _sourceElementText = SourceText();
            OnChanged(nameof(TargetsText));
            OnChanged(nameof(SourceElementText));
            OnChanged(nameof(HasReference));
            OnChanged(nameof(TargetCount));
            OnChanged(nameof(HasMissingParam));
            OnChanged(nameof(SumEmptyText));
            OnChanged(nameof(CopyEmptyText));
        }

        /// <summary>
        /// Списки параметров текущей вкладки, прочитанные у состава.
        /// </summary>
        private void RefreshData(bool afterModelChange = false)
        {
            // состав пуст — списки очищаются
            var gone = Targets.Count == 0;
            switch (_tool)
            {
                // Sum totals the numeric parameters over all targets.
                case ParamTool.Sum:
                    MergeSums(gone ? new List<ParamService.SumRow>() : ParamService.Sums(_doc, Targets));
                    break;
                // Copy offers only writable parameters; the reference label and check counts are
                // raised because rows may have been added or removed.
                case ParamTool.Copy:
                    MergeChecks(gone ? new List<ParamOption>()
                        : ParamService.Parameters(Targets).Where(o => !o.ReadOnly).ToList(), afterModelChange);
                    OnChanged(nameof(SourceElementText));
                    ChecksChanged();
                    break;
                // Replace lists writable text parameters; the default branch (numbering) also
                // accepts integer parameters, which later lose prefix, suffix and leading zeros.
                case ParamTool.Replace:
                    MergeParams(gone ? new List<ParamOption>()
                        : ParamService.Parameters(Targets, StorageType.String)
                            .Where(o => !o.ReadOnly).ToList(), afterModelChange);
                    break;
                default:
                    MergeParams(gone ? new List<ParamOption>()
                        : ParamService.Parameters(Targets, StorageType.String, StorageType.Integer)
                            .Where(o => !o.ReadOnly).ToList(), afterModelChange);
                    break;
            }
            // Current values are read only after the list and selection have settled, and the
            // preview is built from them; tools without a parameter only refresh the preview text
            // and commands.
            ReadCurrentValues();
            if (NeedsParam) BuildPreview(); else AfterPreview();
            // Makes WPF query CanExecute again, since CanApply and CanCopy depend on the rows just
            // changed.
            CommandManager.InvalidateRequerySuggested();
        }

        private void MergeSums(List<ParamService.SumRow> fresh)
        {
            // Rows are matched by name and updated in place with Update, so bound rows keep their
            // identity.
            var result = RowSync.Merge(SumRows, fresh, r => r.Name, r => r.Name, r => r,
                (row, r) => row.Update(r));
            RowSync.Apply(SumRows, result);
        }

        private void MergeChecks(List<ParamOption> fresh, bool afterModelChange)
        {
            // A plain reload empties the reserve, so checks of parameters that vanished earlier
            // are not revived; only refreshes after a model change pass the reserve to Merge.
            if (!afterModelChange)
                _removedChecks.Clear();
            var result = RowSync.Merge(ParamChecks, fresh, (ICollection<string>)null,
                c => c.Option == null ? null : c.Option.Name,
                o => o.Name,
                o =>
                {
                    // Each new check raises ChecksChanged when toggled, keeping the counts and the
                    // header checkbox in step.
                    var check = new ParamCheck { Option = o };
                    check.Toggled += ChecksChanged;
                    return check;
                },
                (check, o) => check.Update(o),
                afterModelChange ? _removedChecks : null);
            // порядок строк — как в пришедшем списке
            var order = new Dictionary<string, int>(StringComparer.Ordinal);
            // Positions come from the first occurrence of each name; duplicates and null names are
            // skipped. For incoming names B, A, B the positions are B=0 and A=1.
            foreach (var o in fresh)
                if (o != null && o.Name != null && !order.ContainsKey(o.Name)) order[o.Name] = order.Count;
            // The lookup order[c.Option.Name] expects every merged row to have a name that occurs
            // in fresh.
            RowSync.Apply(ParamChecks, result.Rows.OrderBy(c => order[c.Option.Name]).ToList());
        }

        private void MergeParams(List<ParamOption> fresh, bool afterModelChange)
        {
            string key;
            // The previous name is taken before the merge, which may replace the selected row
            // object.
            var prev = _selectedParam != null ? _selectedParam.Name : null;
            // Matched rows take the new data through CopyFrom and keep their identity.
            var result = RowSync.Merge(ValueParams, fresh, o => o.Name, o => o.Name, o => o,
                (row, o) => row.CopyFrom(o));
            // пока список пересобирается, сброс выделения списком не считается выбором
            _syncing = true;
            // finally clears _syncing even if Apply throws; otherwise every later null from the
            // list would be ignored.
            try { RowSync.Apply(ValueParams, result); }
            finally { _syncing = false; }
            // A reload forgets the remembered choice; after a model change it is kept, so a
            // parameter that disappears and comes back can be selected again.
            if (!afterModelChange)
                _paramChoice.Forget();
            // The keeper decides whether the previous parameter is still present (Kept), has come
            // back (Returned), or has disappeared (Replaced).
            switch (_paramChoice.Next(prev != null, prev, ValueParams.Select(o => o.Name), out key))
            {
                case ChoiceStep.Kept:
                    // This assumes the keeper returns Kept or Returned only with a key that is
                    // present in ValueParams, because First throws when nothing matches.
                    _selectedParam = ValueParams.First(o => o.Name == key);
                    break;
                case ChoiceStep.Returned:
                    _selectedParam = ValueParams.First(o => o.Name == key);
                    _paramNote = "Параметр «" + key + "» снова есть у элементов состава и выбран.";
                    break;
                case ChoiceStep.Replaced:
                    // After a model change the selection is cleared and a note is left for
                    // ModelChanged to show; on a reload the first parameter is selected instead.
                    if (afterModelChange)
                    {
                        _selectedParam = null;
                        _paramNote = "Параметра «" + prev + "» у элементов состава больше нет. "
                                     + "Выберите параметр.";
                    }
                    else
                    {
                        // The choice is forgotten again so the automatic pick is not remembered as
                        // the user's choice.
                        _paramChoice.Forget();
                        _selectedParam = ValueParams.FirstOrDefault();
                    }
                    break;
                // In any other case a reload selects the first parameter, or none if the list is
                // empty, and a model change keeps the current selection.
                default:
                    if (!afterModelChange)
                        _selectedParam = ValueParams.FirstOrDefault();
                    break;
            }
            // Raised by hand because _selectedParam was set directly, without the setter and its
            // queued value read.
            OnChanged(nameof(SelectedParam));
        }

        /// <summary>Краткое описание текущего состава.</summary>
        public string TargetsText => "Элементов: " + Targets.Count;

        /// <summary>
        /// Подпись эталона — первого элемента состава.
        /// </summary>
        public string SourceElementText => _sourceElementText;

        /// <summary>
        /// Returns the placeholder for an empty set, otherwise the first target with its id.
        /// </summary>
        private string SourceText()
        {
            if (Targets.Count == 0) return "Эталон не выбран";
            return "Эталон: " + ParamService.DescribeWithId(Targets[0]);
        }

        /// <summary>кнопка «Показать в модели» имеет смысл и без параметров</summary>
        public bool HasReference => Targets.Count > 0;

        /// <summary>
        /// Counted on every read; ChecksChanged raises it whenever a check toggles.
        /// </summary>
        public string CheckedText => "Отмечено параметров: " + ParamChecks.Count(c => c.IsChecked);

        public int CheckedCount => ParamChecks.Count(c => c.IsChecked);

        public int TargetCount => Targets.Count;

        /// <summary>
        /// Пустой список объясняется по-разному: нет элементов или нет параметров.
        /// </summary>
        public string SumEmptyText =>
            Targets.Count > 0 ? "У этих элементов нет числовых параметров"
            : (IsBySelection ? "Выделите элементы, сумма появится здесь"
                             : "Элементов этой категории в модели нет");

        /// <summary>
        /// With targets present an empty list means the reference has no writable parameters;
        /// without targets the text depends on whether the source is the selection or a category.
        /// </summary>
        public string CopyEmptyText =>
            Targets.Count > 0 ? "У эталона нет параметров, которые можно записать"
            : (IsBySelection ? "Выделите элемент, с которого брать значения"
                             : "Элементов этой категории в модели нет");

        /// <summary>Отмеченный параметр есть не у всех элементов состава.</summary>
        public bool HasMissingParam => ParamChecks.Any(c => c.IsChecked && c.Option != null
                                                            && c.Option.Count < Targets.Count);

        /// <summary>
        /// Чекбокс шапки: отмечен, если отмечен хоть один параметр.
        /// </summary>
        public bool AllChecked
        {
            // Reads true when any row is checked; writing goes through SetAllChecks and sets every
            // row to the value, so writing false clears all of them.
            get { return ParamChecks.Any(c => c.IsChecked); }
            set { SetAllChecks(value); }
        }

        private void ChecksChanged()
        {
            OnChanged(nameof(CheckedText));
            OnChanged(nameof(CheckedCount));
            OnChanged(nameof(HasMissingParam));
            OnChanged(nameof(AllChecked));
        }

        private void AddSelection()
        {
            // A non-empty Error means picking could not start; the dialog shows it and the set is
            // left as it was.
            var picked = ModelPicker.Pick(OwnerWindow, _uidoc, null, null);
            if (!string.IsNullOrEmpty(picked.Error))
            {
                TelretiaDialog.Message(OwnerWindow, "Не удалось начать выбор." + Environment.NewLine
                                                                         + Environment.NewLine
                                                                         + picked.Error,
                    DialogTitle);
                return;
            }
            // added becomes 1 when the picker reports a change and 0 otherwise; it is written
            // after Reload because Reload replaces the status text.
            var added = picked.Changed ? 1 : 0;
            Reload();
            if (added > 0)
                StatusText = "Добавлено элементов: " + added;
        }

        private void ShowReference()
        {
            // Deleted targets are dropped first so Targets[0] is an element still held.
            DropDeletedTargets();
            if (Targets.Count == 0) return;
            // выделить эталон и показать его в модели
            try
            {
                var id = Targets[0].Id;
                _uidoc.Selection.SetElementIds(new List<ElementId> { id });
                _uidoc.ShowElements(id);
            }
            catch { /* элемент мог исчезнуть из модели между чтением и кликом */ }
        }

        #endregion

        #region IWatchesModel

        /// <summary>
        /// Model changes are delivered as soon as they happen.
        /// </summary>
        public WatchMode WatchMode => WatchMode.Immediately;

        /// <summary>свои правки программы не перечитываются</summary>
        public bool WatchOwnEdits => false;

        /// <summary>За какие правки перечитывать: изменение всей модели, правка элементов состава,
        /// для категории во всей модели — правка этой категории или удаление из состава,
        /// для категории на виде — новые элементы категории.</summary>
        public bool Matters(ModelChange change)
        {
            if (change == null)
                return false;
            if (change.Whole)
                return true;
            // The held ids are copied once and reused by the checks below.
            var ids = _held.Ids.ToList();
            // A whole-model category set reacts to any edit of its category or to deletion of a
            // held element.
            if (_source == ParamSource.CategoryInModel)
                return CategoryTouched(change) || change.DeletedAny(ids);
            // Other sources react to changes that _held reports as touching its elements.
            if (_held.Touches(change, true))
                return true;
            // A view category also reacts to a new element of the category, but only while the
            // list is not already stale; after that, additions are ignored until Reload.
            return _source == ParamSource.CategoryOnView && !_stale && CategoryAdded(change);
        }

        /// <summary>
        /// Правка модели: для категории во всей модели состав собирается заново, иначе
        /// из состава убираются удалённые и возвращаются восстановленные элементы.
        /// </summary>
        public void ModelChanged(ModelChange change)
        {
            // Matters is checked again here, so the method can be called with any change.
            if (_doc == null || !Matters(change)) return;

            // Cleared so that only a note produced by this refresh reaches the status line.
            _paramNote = null;

            // The whole-model category set is recollected from scratch instead of being synced.
            if (Source == ParamSource.CategoryInModel)
            {
                SetTargets(ParamService.Collect(_uidoc, _source, _categoryId));
                RefreshData(afterModelChange: true);
                if (Targets.Count == 0) StatusText = "В выбранной категории элементов не нашлось.";
                else if (_paramNote != null) StatusText = _paramNote;
                return;
            }

            // _held.Sync brings the held set in line with the change; delta lists the ids that
            // were deleted and restored.
            var delta = _held.Sync(change);
            if (delta.Any)
            {
                // Loss and return notices are recorded so later Tell calls in Apply and CopyValues
                // can mention them.
                _gone.Gone(string.Empty, delta.Deleted);
                _gone.Back(delta.Restored);

                TargetsChanged();
                RefreshData(afterModelChange: true);
                // Joins the deleted, returned and parameter notes; a null result leaves the status
                // text as it was.
                var note = Glue.Sentences(
                    ReturnNotes.Deleted(delta.Deleted.Count, Targets.Count),
                    ReturnNotes.Returned(delta.Restored.Count, Targets.Count),
                    _paramNote);
                if (note != null) StatusText = note;
            }
            // Runs even when delta is empty: a new element of the view category only marks the
            // list stale, and the set is not extended until Reload.
            if (Source == ParamSource.CategoryOnView && !_stale && (change.Whole || CategoryAdded(change)))
            {
                _stale = true;
                // _statusText itself did not change, so the property is raised by hand for
                // StatusText to append StaleNote.
                OnChanged(nameof(StatusText));
            }
        }

        #endregion

        #region Нумерация

        /// <summary>категория состава категорийного источника</summary>
        private BuiltInCategory? Category() =>
            CategoryId == null || CategoryId == ElementId.InvalidElementId
                ? (BuiltInCategory?)null
                : (BuiltInCategory)(int)ElementIds.Number(CategoryId);

        /// <summary>правка затронула категорию состава</summary>
        private bool CategoryTouched(ModelChange change)
        {
            // No category, for example under the selection source, means the change never touches
            // it.
            var b = Category();
            return b.HasValue && change.Touches(b.Value);
        }

        /// <summary>в категории состава появился новый элемент, которого в составе нет</summary>
        private bool CategoryAdded(ModelChange change)
        {
            var category = Category();
            if (!category.HasValue) return false;
            // сравнение по числам Id
            var known = new HashSet<long>(_held.Ids.Select(ElementIds.Number));
            // Only ids reported as added count, and ids already held are skipped, so a held
            // element coming back does not mark the list stale.
            return change.ChangedOf(category.Value)
                .Any(id => change.IsAdded(id) && !known.Contains(ElementIds.Number(id)));
        }

        /// <summary>
        /// Список параметров пересобирается: сброс выделения не считается выбором.
        /// </summary>
        private bool _syncing = false;

        /// <summary>
        /// Выбранный параметр. Ручной выбор сбрасывает запомненный выбор, после чего
        /// значения перечитываются и предпросмотр строится заново.</summary>
        public ParamOption SelectedParam
        {
            get { return _selectedParam; }
            set
            {
                // A null pushed by the list while _syncing is set is ignored, so the selection
                // survives the merge.
                if (_syncing && value == null)
                    return;
                // A different non-null pick made outside a resync is a user choice, so the
                // remembered choice is dropped and MergeParams will not restore an older one.
                if (!_syncing && value != null && !ReferenceEquals(value, _selectedParam))
                    _paramChoice.Forget();
                if (!Set(ref _selectedParam, value)) return;
                // Sample numbers update at once; reading values and the preview wait for the Revit
                // queue.
                SampleChanged();
                RevitQueue.Post(OwnerWindow, app =>
                {
                    ReadCurrentValues();
                    SchedulePreview();
                }, "значения параметра");
            }
        }

        private string _findText = string.Empty;
        public string FindText
        {
            get { return _findText; }
            // Null becomes empty, and any real change restarts the preview timer; the fields below
            // follow the same pattern.
            set { if (Set(ref _findText, value ?? string.Empty)) SchedulePreview(); }
        }

        private string _replaceText = string.Empty;
        public string ReplaceText
        {
            get { return _replaceText; }
            set { if (Set(ref _replaceText, value ?? string.Empty)) SchedulePreview(); }
        }

        private bool _caseSensitive;
        public bool CaseSensitive
        {
            get { return _caseSensitive; }
            set { if (Set(ref _caseSensitive, value)) SchedulePreview(); }
        }

        private bool _useRegex;
        public bool UseRegex
        {
            get { return _useRegex; }
            set { if (Set(ref _useRegex, value)) SchedulePreview(); }
        }

        private string _prefix = string.Empty;
        public string Prefix
        {
            get { return _prefix; }
            set { if (Set(ref _prefix, value ?? string.Empty)) SchedulePreview(); }
        }

        private string _suffix = string.Empty;
        public string Suffix
        {
            get { return _suffix; }
            set { if (Set(ref _suffix, value ?? string.Empty)) SchedulePreview(); }
        }

        private string _start = "1";
        public string Start
        {
            get { return _start; }
            // Start, Step and Digits keep the raw text; it is parsed and clamped only where used,
            // so invalid input falls back to 1.
            set { if (Set(ref _start, value)) SchedulePreview(); }
        }

        private string _step = "1";
        public string Step
        {
            get { return _step; }
            set { if (Set(ref _step, value)) SchedulePreview(); }
        }

        private string _digits = "1";
        public string Digits
        {
            get { return _digits; }
            set { if (Set(ref _digits, value)) SchedulePreview(); }
        }

        private NumberOrder _order;
        public NumberOrder Order
        {
            get { return _order; }
            set
            {
                // OrderByColumns and IsPlanOrder derive from _order, so they are raised here.
                if (!Set(ref _order, value)) return;
                OnChanged(nameof(OrderByColumns));
                OnChanged(nameof(IsPlanOrder));
                SchedulePreview();
            }
        }

        /// <summary>Переключатель «Обход»: «этажами» — слева направо, «колоннами» — снизу вверх.</summary>
        public bool OrderByColumns
        {
            // Any order other than BottomToTop reads as false; setting false picks LeftToRight, so
            // ByHeight or ByName is replaced.
            get { return _order == NumberOrder.BottomToTop; }
            set { Order = value ? NumberOrder.BottomToTop : NumberOrder.LeftToRight; }
        }

        /// <summary>Порядки обхода плана.</summary>
        public bool IsPlanOrder => _order == NumberOrder.LeftToRight || _order == NumberOrder.BottomToTop;

        /// <summary>девять номеров, начиная с Start</summary>
        public IList<string> SampleNumbers
        {
            get
            {
                // Integer parameters use the format "0", so the digit padding is ignored for them.
                var numeric = _selectedParam != null && _selectedParam.Storage == StorageType.Integer;
                // The same clamps as BuildPreview: Start "5", Step "2", Digits "3" on a text
                // parameter give 005, 007 … 021; on an integer parameter 5, 7 … 21.
                var first = Number(_start, 1, -100000, 100000);
                var step = Number(_step, 1, -1000, 1000);
                var digits = numeric ? "0" : new string('0', Number(_digits, 1, 1, 9));
                var rows = new List<string>();
                // Nine values, first + i * step for i from 0 to 8.
                for (int i = 0; i < 9; i++)
                {
                    rows.Add((first + i * step).ToString(digits, CultureInfo.InvariantCulture));
                }
                return rows;
            }
        }

        /// <summary>
        /// Есть то, что в целый параметр не запишешь: префикс, суффикс или ведущие нули.
        /// </summary>
        public bool NumberDropsText => _selectedParam != null
                                       && _selectedParam.Storage == StorageType.Integer
                                       && (_prefix.Length > 0 || _suffix.Length > 0
                                           || Number(_digits, 1, 1, 9) > 1);

        /// <summary>
        /// Drives the visibility of the numbering controls through SampleChanged.
        /// </summary>
        public bool HasSelectedParam => _selectedParam != null;

        /// <summary>
        /// Message from MergeParams about the selected parameter; ModelChanged clears it before a
        /// refresh and shows it afterwards.
        /// </summary>
        private string _paramNote;

        private void SampleChanged()
        {
            OnChanged(nameof(HasSelectedParam));
            OnChanged(nameof(SampleNumbers));
            OnChanged(nameof(NumberDropsText));
        }

        /// <summary>
        /// Trims and parses invariant integers; failure returns the fallback, otherwise the value
        /// is clamped. With min 1 and max 9, "abc" gives 1, "20" gives 9 and " 0 " gives 1.
        /// </summary>
        private static int Number(string text, int fallback, int min, int max)
        {
            int value;
            if (!int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out value))
            {
                return fallback;
            }
            return Math.Min(max, Math.Max(min, value));
        }

        /// <summary>
        /// Текущие значения выбранного параметра для замены.
        /// </summary>
        private void ReadCurrentValues()
        {
            // Only the replace tool needs current values; deleted targets are dropped first so
            // ReadValues reads only elements still held.
            if (IsReplace && _selectedParam != null)
            {
                DropDeletedTargets();
            }
            // Other tools and a missing parameter get an empty list.
            _currentValues = IsReplace && _selectedParam != null
                ? ParamService.ReadValues(Targets, _selectedParam.Name)
                : new List<PreviewRow>();
        }

        /// <summary>
        /// Убирает из состава удалённые из модели элементы и сообщает о них.
        /// </summary>
        private void DropDeletedTargets()
        {
            // Id numbers are taken before DropDead so the removed ones can be found by difference.
            var before = _held.Ids.Select(ElementIds.Number).ToList();
            var dropped = _held.DropDead();
            if (dropped == 0)
                return;
            var left = new HashSet<long>(_held.Ids.Select(ElementIds.Number));
            // Before 10, 11, 12 and left 10, 12 gives 11 as the lost element.
            _gone.Gone(string.Empty, before.Where(number => !left.Contains(number)));
            TargetsChanged();
            // The status line reports the count of dropped elements against the ones left.
            StatusText = ReturnNotes.Deleted(dropped, Targets.Count);
        }

        private void SchedulePreview()
        {
            // Sample numbers are refreshed for every tool; the preview only for tools that need a
            // parameter.
            SampleChanged();
            if (!NeedsParam)
                return;
            // The timer is created after Presets in the constructor; until then the preview is
            // built at once.
            if (_previewTimer == null)
            {
                PreviewNow();
                return;
            }
            // Stop then Start restarts the full 250 ms interval.
            _previewTimer.Stop();
            _previewTimer.Start();
        }

        private void PreviewNow()
        {
            // Replace builds from the cached values and the empty case needs no document, so both
            // run at once; numbering reads the model and goes through RevitQueue.Poll.
            if (IsReplace || _selectedParam == null)
            {
                BuildPreview();
                return;
            }
            RevitQueue.Poll(OwnerWindow, app => BuildPreview(), "предпросмотр нумерации");
        }

        public string PreviewText
        {
            get
            {
                // The checks go from missing parameter to missing search text to an empty result;
                // for 3 changed rows of 8 targets the text reads "Изменится 3 из 8".
                if (_selectedParam == null) return "Выберите параметр";
                if (IsReplace && string.IsNullOrEmpty(_findText)) return "Введите, что искать";
                if (Preview.Count == 0) return "Под условие ничего не подошло, менять нечего";
                return "Изменится " + Preview.Count + " из " + Targets.Count;
            }
        }

        private List<PreviewRow> _currentValues = new List<PreviewRow>();
        /// <summary>
        /// Marks that the status line holds a preview error or warning, so the next build clears it
        /// without wiping other messages.
        /// </summary>
        private bool _statusIsPreviewError;

        private void BuildPreview()
        {
            if (_statusIsPreviewError)
            {
                StatusText = string.Empty;
                _statusIsPreviewError = false;
            }
            if (_selectedParam == null)
            {
                ShowPreview(new List<PreviewRow>());
                AfterPreview();
                return;
            }

            List<PreviewRow> rows;
            if (IsReplace)
            {
                string error;
                // Works on _currentValues read earlier, not on the model; a non-null error empties
                // the preview and goes to the status line.
                rows = ParamService.ReplaceIn(_currentValues, _findText, _replaceText, _caseSensitive,
                    _useRegex, out error);
                if (error != null)
                {
                    ShowPreview(new List<PreviewRow>());
                    StatusText = error;
                    _statusIsPreviewError = true;
                    AfterPreview();
                    return;
                }
            }
            else
            {
                // Numbering drops deleted targets and passes the same clamped values as
                // SampleNumbers, so the preview matches the sample.
                DropDeletedTargets();
                rows = ParamService.PreviewNumbering(_doc, Targets,
                    _selectedParam.Name, _prefix, _suffix, Number(_start, 1, -100000, 100000),
                    Number(_step, 1, -1000, 1000), Number(_digits, 1, 1, 9), _order);
            }
            ShowPreview(rows);
            // The warning appears only when some row targets an integer parameter and a prefix,
            // suffix or padding would be lost; it is flagged so the next build clears it.
            if (!IsReplace && rows.Any(r => r.IntegerTarget)
                && (_prefix.Length > 0 || _suffix.Length > 0 || Number(_digits, 1, 1, 9) > 1))
            {
                StatusText = "Параметр целочисленный: запишется только номер, без префикса, "
                             + "суффикса и ведущих нулей.";
                _statusIsPreviewError = true;
            }
            AfterPreview();
        }

        /// <summary>
        /// Сравнение строк предпросмотра по ключу (Id): совпавшие строки обновляются на месте.
        /// </summary>
        private void ShowPreview(List<PreviewRow> fresh)
        {
            // Rows are keyed by element id number, so the row for an element still present is
            // updated in place.
            var result = RowSync.Merge(Preview, fresh, r => ElementIds.Number(r.Id),
                r => ElementIds.Number(r.Id), r => r, (row, r) => row.CopyFrom(r));
            RowSync.Apply(Preview, result);
        }

        private void AfterPreview()
        {
            OnChanged(nameof(PreviewText));
            OnChanged(nameof(HasPreview));
            // CanApply depends on the preview just rebuilt, so commands are queried again.
            CommandManager.InvalidateRequerySuggested();
        }

        public bool HasPreview => Preview.Count > 0;

        /// <summary>
        /// Needs both a non-empty preview and a selected parameter.
        /// </summary>
        public bool CanApply => Preview.Count > 0 && _selectedParam != null;

        private void Apply()
        {
            // записываем только в элементы, которые есть сейчас
            DropDeletedTargets();
            // Only preview rows whose element is still held are written.
            var live = new HashSet<long>(_held.Ids.Select(ElementIds.Number));
            var rows = Preview.Where(r => live.Contains(ElementIds.Number(r.Id))).ToList();
            var result = ParamService.Apply(_doc, rows, _selectedParam.Name);
            Report(result, _gone.Tell("Записано значений: " + result.Changed.ToString()));
            // Values are reread and the preview rebuilt from what was just written.
            ReadCurrentValues();
            BuildPreview();
        }

        #endregion

        #region Копирование

        /// <summary>
        /// The first target is the reference, so at least one more element is needed.
        /// </summary>
        public bool CanCopy => Targets.Count > 1 && ParamChecks.Any(c => c.IsChecked);

        private void CopyValues()
        {
            // Rechecked after dropping deleted elements, since the set may have shrunk below two.
            DropDeletedTargets();
            if (Targets.Count < 2)
            {
                StatusText = _gone.Tell(
                    "Копировать некуда: элементов в составе меньше двух. Нажмите «Обновить».");
                return;
            }
            // A copy of the set keeps the confirmation and the copy on the same elements.
            var targets = Targets.ToList();
            var names = ParamChecks.Where(c => c.IsChecked).Select(c => c.Option.Name).ToList();
            // A non-null loss notice heads the confirmation text.
            var lost = _gone.Tell();
            if (!TelretiaDialog.Confirm(OwnerWindow,
                (lost != null ? lost + "\n" : string.Empty)
                + "Скопировать параметров: " + names.Count + "\n"
                + "в элементов: " + (targets.Count - 1) + "?\n\n"
                + "Эталон: " + ParamService.Describe(targets[0])
                + "\nДействие можно отменить в Revit (Ctrl+Z).",
                DialogTitle))
            {
                return;
            }
            // Values go from targets[0] into the set, for the checked names only.
            var result = ParamService.Copy(_doc, targets[0], targets, names);
            Report(result, "Скопировано значений: " + result.Changed);
        }

        private void SetAllChecks(bool value)
        {
            foreach (var check in ParamChecks)
                check.IsChecked = value;
            ChecksChanged();
        }

        #endregion

        #region Результат и уведомления

        private void Report(ApplyResult result, string success)
        {
            // Without failures the success text goes to the status line and a toast.
            if (result.Failures.Count == 0)
            {
                StatusText = success;
                Toast(success);
                return;
            }
            // короткое описание — до детальных причин
            var text = success + "\nНе удалось: " + result.Failures.Count + "\n\n"
                       + string.Join("\n", result.Failures.Take(10));
            // With 13 failures the dialog lists the first 10 and adds "… и ещё 3".
            if (result.Failures.Count > 10)
                text += "\n… и ещё " + (result.Failures.Count - 10);
            // The status line keeps only the failure count; the reasons are in the dialog.
            StatusText = success + " · с ошибками: " + result.Failures.Count;
            TelretiaDialog.Message(OwnerWindow, text, DialogTitle);
        }

        private string _statusText = string.Empty;

        /// <summary>
        /// Строка состояния; если показ устарел, к ней добавляется приписка.
        /// </summary>
        public string StatusText
        {
            get
            {
                // Without the stale mark the text is returned as set. With it, "Элементов: 4"
                // becomes "Элементов: 4. " plus StaleNote, a text ending in "." gets only a space,
                // and an empty text gives StaleNote alone.
                if (!_stale)
                    return _statusText;
                var own = (_statusText ?? string.Empty).Trim();
                if (own.Length == 0)
                    return StaleNote;
                return own + (own.EndsWith(".") ? " " : ". ") + StaleNote;
            }
            // Set skips the notification when the text is unchanged.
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
            // Stop then Start gives each new toast a full 2.5 s even if one is showing.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        /// <summary>
        /// Stops both timers so no Tick fires after the window has closed.
        /// </summary>
        public void OnWindowClosed()
        {
            _toastTimer.Stop();
            _previewTimer.Stop();
        }
        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Returns false and raises nothing when the value equals the current one; the property
        /// name comes from the calling member through CallerMemberName.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnChanged(name);
            return true;
        }

        #endregion
    }
}
