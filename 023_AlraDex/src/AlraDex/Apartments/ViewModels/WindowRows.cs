using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Apartments.Core;
using AlraDex.Apartments.Models;
using AlraDex.Apartments.Services;

namespace AlraDex.Apartments.ViewModels
{
    /// <summary>
    /// Строка редактора квартир: квартира (или часть квартиры с одинаковым ID на одном уровне),
    /// её отметка, состояние и колонки таблицы.
    /// </summary>
    public class ApartmentRowViewModel : EditorItem
    {
        private bool _checked;
        private bool _conflict;
        private int _digits = 2;

        public ApartmentRowViewModel(ApartmentEntry model) { Model = model; }

        /// <summary>Часть квартиры с повторённым ID: её помещения на уровне partLevel.</summary>
        public ApartmentRowViewModel(ApartmentEntry model, string partLevel) { Model = model; PartLevel = partLevel; }

        public ApartmentEntry Model { get; private set; }

        public string Key => Model.Key ?? string.Empty;

        public string PartLevel { get; }

        public bool IsConflictPart => PartLevel != null;

        /// <summary>Ключ строки: ID квартиры и, для части, её уровень.</summary>
        public string Identity => (Model.Key ?? string.Empty) + (IsConflictPart ? "@" + PartLevel : string.Empty);

        public void Update(ApartmentEntry model)
        {
            Model = model;
            Notify(string.Empty);
        }

        public bool IsChecked
        {
            get { return _checked; }
            set { if (_checked == value) return; _checked = value; Notify(nameof(IsChecked)); }
        }

        /// <summary>У квартиры тот же ID, что у другой.</summary>
        public bool IsConflict
        {
            get { return _conflict; }
            set { if (_conflict == value) return; _conflict = value; Notify(nameof(IsConflict)); Notify(nameof(State)); Notify(nameof(StateText)); }
        }

        public List<RoomEntry> Rooms => Model.Rooms;
        public bool Locked => Model.Locked;
        public string TypeName => Model.TypeName ?? string.Empty;
        public string ShortName => string.IsNullOrWhiteSpace(Model.Number) ? Model.Key ?? string.Empty : Model.Number;
        /// <summary>Имя для сортировки и заголовка: номер, иначе ID.</summary>
        public string SortName => ShortName;

        public string MainLevel
        {
            get
            {
                RoomEntry first = Model.Rooms.OrderBy(r => r.LevelElevation).FirstOrDefault();
                return first != null ? first.LevelName ?? string.Empty : string.Empty;
            }
        }

        public double MainElevation => Model.Rooms.Count == 0 ? 0 : Model.Rooms.Min(r => r.LevelElevation);

        /// <summary>Назначение помещений квартиры, если оно у всех одно; иначе пусто.</summary>
        public string Purpose
        {
            get
            {
                List<string> purposes = Model.Rooms.Select(r => (r.Purpose ?? string.Empty).Trim()).Distinct().ToList();
                return purposes.Count == 1 ? purposes[0] : string.Empty;
            }
        }

        public string LevelsText => string.Join(", ", Model.Levels);
        public string LivingText => Area(Model.Living);
        public string InnerText => Area(Model.Inner);
        public string TotalText => Area(Model.Total);

        /// <summary>Всё, по чему ищет поиск редактора, в нижнем регистре.</summary>
        public string SearchBlob => string.Join("\n", new[] { Model.Key, Model.Number, Model.TypeName, Model.Building, Model.Section, LevelsText }
            .Concat(Model.Rooms.Select(r => r.Name))).ToLowerInvariant();

        public bool IsStale { get; private set; }
        public bool IsManual { get; private set; }
        public string NumberNow { get; private set; } = string.Empty;
        public bool NumberStale { get; private set; }
        public string ClassWas { get; private set; } = string.Empty;
        public string ClassNow { get; private set; } = string.Empty;
        public bool ClassStale { get; private set; }

        public ApartmentState State
        {
            get
            {
                if (IsConflict) return ApartmentState.Conflict;
                if (Model.Locked) return ApartmentState.Locked;
                if (IsManual) return ApartmentState.Manual;
                if (IsStale) return ApartmentState.Stale;
                if (Model.Rooms.Any(r => !string.IsNullOrEmpty(r.MatrixError))) return ApartmentState.NoMatrix;
                return ApartmentState.Ok;
            }
        }

        public string StateText
        {
            get
            {
                switch (State)
                {
                    case ApartmentState.Conflict: return "ID повторяется";
                    case ApartmentState.Locked: return "заблокирована";
                    case ApartmentState.Manual: return "правка вручную";
                    case ApartmentState.Stale: return "не пересчитана";
                    case ApartmentState.NoMatrix: return "нет в матрице";
                    default: return "в порядке";
                }
            }
        }

        public string StateTip
        {
            get
            {
                switch (State)
                {
                    case ApartmentState.Conflict: return "Тот же ID у другой квартиры: разведите их в «Проверке» или «Расчёте».";
                    case ApartmentState.Locked: return "Квартира заблокирована: расчёт и нумерация её не меняют.";
                    case ApartmentState.Manual: return "Площади или коэффициент правились вручную.";
                    case ApartmentState.Stale: return "Помещения менялись после расчёта: пересчитайте квартиру.";
                    case ApartmentState.NoMatrix: return "Есть помещения, которых нет в матрице.";
                    default: return string.Empty;
                }
            }
        }

        /// <summary>Колонки таблицы: новые номер и класс из планов, признаки устаревания и правки.</summary>
        public void SetTable(int digits, string numberNow, bool numberStale, string classWas, string classNow, bool classStale, bool stale, bool manual)
        {
            _digits = digits;
            NumberNow = numberNow ?? string.Empty;
            NumberStale = numberStale;
            ClassWas = classWas ?? string.Empty;
            ClassNow = classNow ?? string.Empty;
            ClassStale = classStale;
            IsStale = stale;
            IsManual = manual;
            Notify(string.Empty);
        }

        private string Area(double value) => value.ToString("F" + Math.Max(0, _digits), CultureInfo.CurrentCulture);

        public override string ToString() => ShortName;
    }

    /// <summary>Строка площадей помещения в «Расчёте»: что записано в модели.</summary>
    public class AreaRowViewModel : RowBase
    {
        public AreaRowViewModel(RoomEntry entry, int digits, bool rolledBack) { Update(entry, digits, rolledBack); }
        public RoomEntry Entry { get; private set; }
        public ElementId Id => Entry.Id;
        public bool RolledBack { get; private set; }
        public string Display => Entry.Display;
        public string AreaText { get; private set; }
        public string FactoredText { get; private set; }

        public void Update(RoomEntry entry, int digits, bool rolledBack)
        {
            Entry = entry;
            RolledBack = rolledBack;
            AreaText = entry.Area.ToString("F" + Math.Max(0, digits), CultureInfo.CurrentCulture);
            FactoredText = entry.FactoredArea.ToString("F" + Math.Max(0, digits), CultureInfo.CurrentCulture);
            Notify(string.Empty);
        }
    }

    /// <summary>Строка «Расчёта»: квартира, итог её расчёта, причины и исправления.</summary>
    public class CalcRowViewModel : RowBase
    {
        private string _fixText = string.Empty;
        private FixActions _actions;

        public CalcRowViewModel(ApartmentEntry entry, string key, CalcRowState state, IEnumerable<string> reasons, IEnumerable<string> notes, int round)
        {
            Set(entry, key, state, reasons, notes, round);
        }

        public ApartmentEntry Entry { get; private set; }
        public string Key { get; private set; }
        public CalcRowState State { get; private set; }
        public List<string> Reasons { get; private set; }
        public List<string> Notes { get; private set; }
        public int Round { get; private set; }

        public FixActions Actions { get => _actions; set { _actions = value; Notify(nameof(Actions)); Notify(nameof(CanWritePurpose)); } }
        public ObservableCollection<string> PurposeChoices { get; set; }
        /// <summary>Помещения, коэффициент которых угадан: имя и назначение.</summary>
        public List<KeyValuePair<string, string>> MissingRooms { get; set; } = new List<KeyValuePair<string, string>>();
        public string MatrixName { get; set; }
        public string OpenMatrixTip => string.IsNullOrEmpty(MatrixName) ? "Открыть матрицу помещений" : "Открыть матрицу на строке «" + MatrixName + "»";

        public string Title => Entry == null ? Key : string.IsNullOrWhiteSpace(Entry.Number) ? Entry.Key : Entry.Number;
        public string NumberKey => Entry != null && !string.IsNullOrWhiteSpace(Entry.Number) ? Entry.Number : Key ?? string.Empty;
        public string LevelsText => Entry == null ? string.Empty : string.Join(", ", Entry.Levels);
        public double LevelElevation => Entry == null || Entry.Rooms.Count == 0 ? 0 : Entry.Rooms.Min(r => r.LevelElevation);
        public int RoomCount => Entry == null ? 0 : Entry.Rooms.Count;
        public string ReasonText => string.Join("; ", Reasons);
        public string NoteText => string.Join("; ", Notes);

        /// <summary>Назначение, которое запишется помещениям квартиры.</summary>
        public string FixText { get => _fixText; set { _fixText = value ?? string.Empty; Notify(nameof(FixText)); Notify(nameof(CanWritePurpose)); } }
        public bool CanWritePurpose => Entry != null && (Actions & FixActions.Purpose) != 0 && QuickFixRules.Clean(FixText).Length > 0;

        public void StartWith(string text) => FixText = text;

        /// <summary>Площадь квартиры для сортировки; у строки без квартиры её нет.</summary>
        public double? AreaFor(CalcSortKind kind)
        {
            if (Entry == null) return null;
            switch (kind)
            {
                case CalcSortKind.Living: return Entry.Living;
                case CalcSortKind.Inner: return Entry.Inner;
                case CalcSortKind.Total: return Entry.Total;
                case CalcSortKind.TotalNoFactor: return Entry.TotalNoFactor;
                default: return null;
            }
        }

        /// <summary>Строка берёт значения свежей строки того же ключа; введённый текст остаётся.</summary>
        public void Update(CalcRowViewModel fresh)
        {
            Set(fresh.Entry, fresh.Key, fresh.State, fresh.Reasons, fresh.Notes, fresh.Round);
            _actions = fresh.Actions;
            PurposeChoices = fresh.PurposeChoices;
            MissingRooms = fresh.MissingRooms;
            MatrixName = fresh.MatrixName;
            if (_fixText.Length == 0) _fixText = fresh.FixText;
            Notify(string.Empty);
        }

        private void Set(ApartmentEntry entry, string key, CalcRowState state, IEnumerable<string> reasons, IEnumerable<string> notes, int round)
        {
            Entry = entry;
            Key = key ?? string.Empty;
            State = state;
            Reasons = (reasons ?? Enumerable.Empty<string>()).ToList();
            Notes = (notes ?? Enumerable.Empty<string>()).ToList();
            Round = round;
        }

        public override string ToString() => Title;
    }

    /// <summary>Замечание «Проверки»: помещение, его проблема и исправление.</summary>
    public class CheckIssueRow : RowBase
    {
        private string _fixText;

        public CheckIssueRow(CheckIssue issue, FixActions actions, string startText, string forName, IEnumerable<string> choices)
        {
            Issue = issue;
            Actions = actions;
            _fixText = startText ?? string.Empty;
            MatrixPurpose = forName ?? string.Empty;
            Choices = choices;
        }

        public CheckIssue Issue { get; private set; }
        public FixActions Actions { get; private set; }
        public IEnumerable<string> Choices { get; private set; }
        /// <summary>Назначение по матрице для имени помещения, если оно есть.</summary>
        public string MatrixPurpose { get; private set; }
        public string Advice { get; set; }
        public string Display => Issue.Display;
        public string Detail => Issue.Detail;
        public IEnumerable<ElementId> RoomIds => Issue.RoomIds;
        public bool CanDelete => Issue.CanDelete;
        public string MatrixTip => MatrixPurpose.Length > 0 ? "Записать назначение «" + MatrixPurpose + "» по матрице помещений" : null;
        public string ShowTip => "Показать помещение на виде";

        public string FixText { get => _fixText; set { _fixText = value ?? string.Empty; Notify(nameof(FixText)); Notify(nameof(CanWrite)); } }
        public bool CanWrite => (Actions & (FixActions.Purpose | FixActions.Name)) != 0 && QuickFixRules.Clean(FixText).Length > 0;

        /// <summary>Строка берёт свежее замечание; введённый текст остаётся.</summary>
        public void Refresh(CheckIssueRow fresh)
        {
            Issue = fresh.Issue;
            Actions = fresh.Actions;
            Choices = fresh.Choices;
            MatrixPurpose = fresh.MatrixPurpose;
            Advice = fresh.Advice;
            if (_fixText.Length == 0) _fixText = fresh.FixText;
            Notify(string.Empty);
        }

        public override string ToString() => Display;
    }

    /// <summary>Счёт замечаний одной группы «Проверки».</summary>
    public class CheckKindCount
    {
        public CheckKindCount(string label, int count, bool splitById) { Label = label; Count = count; SplitById = splitById; }
        public string Label { get; }
        public int Count { get; }
        public bool SplitById { get; }
        public override string ToString() => Label + ": " + Count.ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>Замечание к таблицам классификации.</summary>
    public class ClassifyIssueRow : RowBase
    {
        public ClassifyIssueRow(ClassifyIssue issue, FixActions actions) { Issue = issue; Actions = actions; }
        public ClassifyIssue Issue { get; private set; }
        public FixActions Actions { get; private set; }
        public string Message => Issue.Text;
        public string RowKey => Issue.Kind + "|" + (Issue.Table != null ? Issue.Table.Name : string.Empty) + "|" + Issue.Row.ToString(CultureInfo.InvariantCulture) + "|" + Issue.Key;
        public string OpenTableText => Issue.Table != null ? "Открыть «" + Issue.Table.Name + "»" : "Открыть таблицу";
        public string OpenTableTip => Issue.Row > 0 ? "Открыть таблицу на строке " + Issue.Row.ToString(CultureInfo.CurrentCulture) : "Открыть таблицу условий";

        public void Update(ClassifyIssueRow next)
        {
            Issue = next.Issue;
            Actions = next.Actions;
            Notify(string.Empty);
        }

        public override string ToString() => Message;
    }

    /// <summary>Строка плана классификации: квартира, таблица, было и станет.</summary>
    public class ClassifyPlanRow : RowBase
    {
        public ClassifyPlanRow(ClassifyService.ClassifyPlan plan) { Plan = plan; }
        public ClassifyService.ClassifyPlan Plan { get; private set; }
        public string Key => Plan.Apartment != null ? QuickFixRules.Clean(Plan.Apartment.Key) : string.Empty;
        public string RowKey => Key + "|" + Plan.Table;
        public string Display => Plan.Display;
        public string AddRowTip => "Добавить в таблицу «" + Plan.Table + "» строку, которой подойдёт эта квартира";

        public void Update(ClassifyPlanRow next)
        {
            Plan = next.Plan;
            Notify(string.Empty);
        }

        public override string ToString() => Display;
    }

    /// <summary>Переключатель таблицы условий: участвует ли она в классификации.</summary>
    public class ClassifyTableChip : RowBase
    {
        private readonly Action _changed;
        public ClassifyTableChip(ClassificationTable table, Action changed) { Table = table; _changed = changed; }
        public ClassificationTable Table { get; }
        public string Name => Table.Name;
        public string Hint => !string.IsNullOrWhiteSpace(Table.TargetParameter) ? "Пишет в «" + Table.TargetParameter + "»" : "Целевой параметр не указан";

        public bool IsOn
        {
            get => Table.Enabled;
            set
            {
                if (Table.Enabled == value) return;
                Table.Enabled = value;
                Notify(nameof(IsOn));
                _changed?.Invoke();
            }
        }

        public void Refresh() => Notify(string.Empty);
    }

    /// <summary>Поле площади в карточке квартиры: значение из модели и введённое.</summary>
    public class EditorAreaField : RowBase
    {
        private string _input = string.Empty;
        private string _loaded = string.Empty;

        public EditorAreaField(string key, string title) { Key = key; Title = title; }
        public string Key { get; }
        public string Title { get; }
        public string ParameterName { get; private set; } = string.Empty;
        public bool Mixed { get; private set; }
        public bool Missing { get; private set; }

        public string Input { get => _input; set { _input = value ?? string.Empty; Notify(nameof(Input)); Notify(nameof(IsDirty)); } }
        public bool IsDirty => !string.Equals(_input.Trim(), _loaded, StringComparison.Ordinal);
        public bool IsBlank => _input.Trim().Length == 0;

        /// <summary>Значения отмеченных квартир: одно общее показывается, разные — пусто.</summary>
        public void Load(IList<AreaValue> values, int digits, string parameterName)
        {
            ParameterName = parameterName ?? string.Empty;
            Missing = values.Count > 0 && values.All(v => v.State == AreaValueState.Missing);
            var distinct = values.Where(v => v.State == AreaValueState.Value)
                .Select(v => v.Value.ToString("F" + Math.Max(0, digits), CultureInfo.CurrentCulture)).Distinct().ToList();
            Mixed = distinct.Count > 1 || values.Any(v => v.State == AreaValueState.Mixed);
            _loaded = !Mixed && distinct.Count == 1 ? distinct[0] : string.Empty;
            _input = _loaded;
            Notify(string.Empty);
        }

        public void ResetDirty()
        {
            _loaded = _input.Trim();
            Notify(nameof(IsDirty));
        }

        public bool TryGetValue(out double value)
        {
            string text = _input.Trim();
            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) && value >= 0
                || double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= 0;
        }
    }

    /// <summary>Группа редактора: ключ, заголовок и порядок.</summary>
    public class EditorGroup
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public double Order { get; set; }
    }

    /// <summary>Правило фильтра помещений: параметр, условие, значение.</summary>
    public class FilterRuleRow : RowBase
    {
        private readonly Action _changed;
        private readonly Action<FilterRuleRow> _remove;

        public FilterRuleRow(RoomFilterRule rule, ObservableCollection<string> parameters, ObservableCollection<Option<FilterOp>> ops, Action changed, Action<FilterRuleRow> remove)
        {
            Model = rule;
            Parameters = parameters;
            Ops = ops;
            _changed = changed;
            _remove = remove;
            RemoveCommand = new RelayCommand(_ => _remove?.Invoke(this));
        }

        public RoomFilterRule Model { get; }
        public ObservableCollection<string> Parameters { get; }
        public ObservableCollection<Option<FilterOp>> Ops { get; }
        public ICommand RemoveCommand { get; }

        public string ParameterName { get => Model.ParameterName; set { Model.ParameterName = value ?? string.Empty; Notify(nameof(ParameterName)); _changed?.Invoke(); } }
        public FilterOp Op { get => Model.Op; set { Model.Op = value; Notify(nameof(Op)); Notify(nameof(NeedsValue)); _changed?.Invoke(); } }
        public string Value { get => Model.Value; set { Model.Value = value ?? string.Empty; Notify(nameof(Value)); _changed?.Invoke(); } }
        public bool NeedsValue => Model.Op != FilterOp.Empty && Model.Op != FilterOp.NotEmpty;
    }

    /// <summary>Строка нумерации: план номера квартиры или квартира с повторённым ID.</summary>
    public class NumberingRow : RowBase
    {
        private string _fixText = string.Empty;

        public NumberingRow(NumberingService.NumberPlan plan, FixActions actions, bool lockedSkipped, List<string> prefixChoices, string prefixParameter)
        {
            Plan = plan;
            Key = plan.Key;
            Actions = actions;
            LockedSkipped = lockedSkipped;
            Choices = prefixChoices ?? new List<string>();
            Parameter = prefixParameter ?? string.Empty;
        }

        public NumberingRow(string key, string note, FixActions actions)
        {
            Key = key ?? string.Empty;
            Note = note;
            Actions = actions;
            Choices = new List<string>();
            Parameter = string.Empty;
        }

        public NumberingService.NumberPlan Plan { get; private set; }
        public string Key { get; private set; }
        public string Note { get; private set; }
        public FixActions Actions { get; private set; }
        public bool LockedSkipped { get; private set; }
        public List<string> Choices { get; private set; }
        /// <summary>Параметр префикса, в который пишет исправление.</summary>
        public string Parameter { get; private set; }

        public string Display => Plan != null && Plan.Apartment != null ? Plan.Apartment.Display : Key;
        public string Detail => Plan == null ? Note : Plan.Held ? QuickFixRules.NumberingLockedNote(LockedSkipped) : null;
        public string WasText => Plan != null ? Plan.Was : string.Empty;
        public string NowText => Plan != null ? Plan.Now : string.Empty;
        public string EditorTip => "Открыть квартиру в «Редакторе»: там её разблокируют или правят";

        public string FixText { get => _fixText; set { _fixText = value ?? string.Empty; Notify(nameof(FixText)); Notify(nameof(CanWriteValue)); } }
        public bool CanWriteValue => (Actions & FixActions.Value) != 0 && Parameter.Length > 0 && QuickFixRules.Clean(FixText).Length > 0;

        public void Update(NumberingRow next)
        {
            Plan = next.Plan;
            Key = next.Key;
            Note = next.Note;
            Actions = next.Actions;
            LockedSkipped = next.LockedSkipped;
            Choices = next.Choices;
            Parameter = next.Parameter;
            Notify(string.Empty);
        }

        public override string ToString() => Display;
    }

    /// <summary>Строка раздела «Параметры»: параметр набора, его имя в проекте и состояние.</summary>
    public class ParamRowViewModel : RowBase
    {
        private readonly Action<ParamRowViewModel, string, string> _renamed;
        private string _name;

        public ParamRowViewModel(ParamDef def, Action<ParamRowViewModel, string, string> renamed)
        {
            Def = def;
            _renamed = renamed;
            _name = def.Name;
        }

        public ParamDef Def { get; }
        public ParamState State { get; private set; }
        public List<string> Choices { get; private set; } = new List<string>();

        /// <summary>Имя параметра в проекте; правка сообщает окну прежнее и новое имя.</summary>
        public string Name
        {
            get => _name;
            set
            {
                string old = _name;
                _name = value ?? string.Empty;
                Notify(nameof(Name));
                if (!string.Equals(old, _name, StringComparison.Ordinal)) _renamed?.Invoke(this, old, _name);
            }
        }

        public bool CountsAsMissing => State != null && State.CountsAsMissing;

        /// <summary>«ok», «warn» или «missing» для значка строки.</summary>
        public string StateKind => State == null ? string.Empty : !State.Present ? (State.NotNeeded ? "ok" : "missing")
            : State.Fit != ParamFit.Ok || State.ReadOnly ? "warn" : "ok";

        public string StateText => State == null ? string.Empty : !State.Present ? (State.NotNeeded ? "не нужен" : "нет в проекте")
            : State.Fit != ParamFit.Ok ? State.FitNote : State.ReadOnly ? "только чтение" : "есть";

        public void Apply(ParamState state)
        {
            State = state;
            if (state != null) _name = state.Name;
            Notify(string.Empty);
        }

        public void SetChoices(IEnumerable<string> choices, bool delivery)
        {
            Choices = (choices ?? Enumerable.Empty<string>()).ToList();
            Notify(nameof(Choices));
        }
    }

    /// <summary>Кнопка фильтра замечаний по шагу (или всех шагов).</summary>
    public class RemarkChip : RowBase
    {
        private readonly ApartmentsViewModel _owner;
        public RemarkChip(RemarkStage? stage, ApartmentsViewModel owner) { Stage = stage; _owner = owner; }
        public RemarkStage? Stage { get; }
        public int Count => !Stage.HasValue ? _owner.RemarkCounts.Sum() : _owner.RemarkCounts[(int)Stage.Value];
        public string Text => RemarkRules.ChipText(Stage, Count);
        public bool IsSelected => _owner.RemarkFilter == Stage;
        public bool IsVisible => !Stage.HasValue || Count > 0 || IsSelected;
        public void Refresh() => Notify(string.Empty);
        public override string ToString() => Text;
    }

    /// <summary>Исправление в строке замечания: подпись, подсказка и команда окна.</summary>
    public class RemarkFix
    {
        private readonly Func<ICommand> _command;
        public RemarkFix(string text, string tip, Func<ICommand> command, object parameter) { Text = text; Tip = tip; _command = command; Parameter = parameter; }
        public string Text { get; }
        public string Tip { get; }
        public ICommand Command => _command?.Invoke();
        public object Parameter { get; }
        public override string ToString() => Text;
    }

    /// <summary>
    /// Строка общей таблицы замечаний: замечание одного шага (строка его отчёта) с её
    /// исправлениями.
    /// </summary>
    public class RemarkRow : RowBase
    {
        private readonly ApartmentsViewModel _owner;
        private readonly INotifyPropertyChanged _watched;

        public RemarkRow(ApartmentsViewModel owner, RemarkStage stage, object source)
        {
            _owner = owner;
            Stage = stage;
            Source = source;
            _watched = source as INotifyPropertyChanged;
            if (_watched != null) _watched.PropertyChanged += SourceChanged;
        }

        public RemarkStage Stage { get; }
        public object Source { get; }
        public string StageName => RemarkRules.StageName(Stage);
        public int StageNumber => RemarkRules.StageNumber(Stage);

        public string Where
        {
            get
            {
                switch (Source)
                {
                    case CheckIssueRow check: return check.Display ?? string.Empty;
                    case AssemblyProblemRow problem: return problem.Display ?? string.Empty;
                    case CalcRowViewModel calc: return calc.LevelsText.Length == 0 ? calc.Title : calc.Title + ": " + calc.LevelsText;
                    case NumberingRow numbering: return numbering.Display ?? string.Empty;
                    case ClassifyPlanRow plan: return plan.Display ?? string.Empty;
                    case ClassifyIssueRow issue: return issue.Issue.Key.Length == 0 ? StageName : issue.Issue.Key;
                    default: return string.Empty;
                }
            }
        }

        public string Text
        {
            get
            {
                switch (Source)
                {
                    case CheckIssueRow check: return RemarkRules.Sentence(check.Detail);
                    case AssemblyProblemRow problem: return RemarkRules.Sentence(problem.Detail);
                    case CalcRowViewModel calc: return RemarkRules.Sentence(calc.ReasonText);
                    case NumberingRow numbering: return RemarkRules.NumberingText(numbering.Plan == null, numbering.Detail,
                        numbering.Plan != null && numbering.Plan.DoorMissing, numbering.Plan?.PrefixRemark, numbering.LockedSkipped);
                    case ClassifyPlanRow plan: return QuickFixRules.NoMatchNote;
                    case ClassifyIssueRow issue: return issue.Message;
                    default: return string.Empty;
                }
            }
        }

        public FixActions Actions
        {
            get
            {
                switch (Source)
                {
                    case CheckIssueRow check: return check.Actions;
                    case AssemblyProblemRow problem: return problem.Actions;
                    case CalcRowViewModel calc: return calc.Actions;
                    case NumberingRow numbering: return numbering.Actions;
                    case ClassifyPlanRow plan: return QuickFixRules.ForClassifyPlan(plan.Plan.Matched);
                    case ClassifyIssueRow issue: return issue.Actions;
                    default: return FixActions.None;
                }
            }
        }

        /// <summary>Исправления строки, кроме «Показать»: первые — кнопками, остальные — в меню.</summary>
        public List<RemarkFix> Fixes => RemarkRules.Fixes(Actions).Where(a => a != FixActions.Show)
            .Select(a => _owner.FixFor(this, a)).Where(f => f != null).ToList();

        public List<RemarkFix> Buttons { get { RemarkRules.Split(Fixes, out List<RemarkFix> buttons, out _); return buttons; } }

        public List<RemarkFix> More { get { RemarkRules.Split(Fixes, out _, out List<RemarkFix> more); return more; } }

        public bool HasMore => More.Count > 0;

        public ICommand ShowCommand => _owner.ShowCommandFor(this);
        public ICommand WriteCommand => _owner.WriteCommandFor(this);
        public ICommand DeleteCommand => _owner.DeleteCommandFor(this);
        public bool CanDelete => Source is CheckIssueRow check && check.CanDelete;
        public bool HasEditor => RemarkRules.HasEditor(Actions);

        public string WriteTip
        {
            get
            {
                switch (Source)
                {
                    case CheckIssueRow check: return check.Issue.Kind == IssueKind.NoName ? "Записать имя помещения" : "Записать назначение помещения";
                    case CalcRowViewModel _: return "Записать назначение помещениям квартиры и пересчитать её";
                    case NumberingRow numbering: return "Записать значение «" + numbering.Parameter + "» помещениям квартиры";
                    default: return null;
                }
            }
        }

        public void Refresh() => Notify(string.Empty);

        /// <summary>Строка ушла из таблицы: подписка на её источник снимается.</summary>
        public void Detach()
        {
            if (_watched != null) _watched.PropertyChanged -= SourceChanged;
        }

        private void SourceChanged(object sender, PropertyChangedEventArgs e) => Notify(string.Empty);

        public override string ToString() => Where + ": " + Text;
    }

    /// <summary>Помещение в карточке квартиры: его коэффициент можно поменять.</summary>
    public class RoomFactorRowViewModel : RowBase
    {
        private readonly Action<RoomEntry, double> _setFactor;
        private bool _selected;

        public RoomFactorRowViewModel(RoomEntry entry, Action<RoomEntry, double> setFactor) { Model = entry; _setFactor = setFactor; }
        public RoomEntry Model { get; private set; }

        public void Update(RoomEntry entry)
        {
            Model = entry;
            Notify(string.Empty);
        }
        public string Display => Model.Display;
        public bool IsSelected { get => _selected; set { _selected = value; Notify(nameof(IsSelected)); } }

        public string FactorText
        {
            get => Text(Model.Factor);
            set
            {
                double factor = Parse(value, Model.Factor, 0, 10);
                if (Math.Abs(factor - Model.Factor) < 1e-9) return;
                _setFactor?.Invoke(Model, factor);
                Notify(nameof(FactorText));
            }
        }
    }

    /// <summary>Шаг в полосе шагов окна: сделан ли, его значок и число замечаний.</summary>
    public class StageItem : RowBase
    {
        private bool _selected;

        public StageItem(RemarkStage stage) { Stage = stage; }
        public RemarkStage Stage { get; }
        public int Number => RemarkRules.StageNumber(Stage);
        public string Name => RemarkRules.StageName(Stage);
        public bool Ran { get; private set; }
        public StageBadge Badge { get; private set; }
        public int Count { get; private set; }
        public bool IsSelected { get => _selected; set { if (_selected == value) return; _selected = value; Notify(nameof(IsSelected)); } }

        public void Set(bool ran, StageBadge badge, int count, bool selected)
        {
            Ran = ran;
            Badge = badge;
            Count = count;
            IsSelected = selected;
            Notify(string.Empty);
        }

        public override string ToString() => Name;
    }

    /// <summary>Compares rows by identity only, so two rows with equal values stay apart.</summary>
    public sealed class ByReference : IEqualityComparer<object>, IEqualityComparer<INotifyPropertyChanged>
    {
        public static readonly ByReference Instance = new ByReference();

        public new bool Equals(object x, object y) => ReferenceEquals(x, y);

        public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);

        public bool Equals(INotifyPropertyChanged x, INotifyPropertyChanged y) => ReferenceEquals(x, y);

        public int GetHashCode(INotifyPropertyChanged obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
    }
}
