/*
 * View model for one editable level-plus-offset row of a plan's view range, backing a level
 * selector, a slider, a text box and a draggable line. The offset is held as a whole-millimetre
 * value for display and, when loaded through SetLevelAndOffset or ApplyLevelOffset, also as an
 * exact value that WriteMm returns until the user edits it. Text typed into OffsetText is
 * evaluated as an expression and fed into OffsetMm, which widens the slider range when needed and
 * raises Changed. SetLevelAndOffset loads values without raising Changed. Set notifies only when a
 * value actually changes.
 */
namespace LevelEditing
{
    using System; using System.Collections.Generic; using System.Collections.ObjectModel; using System.ComponentModel; using System.Linq; using System.Runtime.CompilerServices; using System.Windows; using System.Windows.Input; using global::AlraDex.Core.Views;
    public class LevelEditor : INotifyPropertyChanged
    {
        /// <summary>
        /// _fromText marks an OffsetMm write that came from OffsetText, so the user's typed text is
        /// not overwritten with its formatted result. _syncing makes SelectedLevel ignore writes
        /// while Levels is being changed. _ceiling picks which hint is shown.
        /// </summary>
        private bool _fromText, _syncing; private readonly bool _ceiling;
        /// <summary>
        /// _exactMm keeps the unrounded offset a caller supplied. Any offset change through
        /// OffsetMm clears it, so WriteMm then falls back to the rounded _offsetMm.
        /// </summary>
        private ViewRangeOption _selectedLevel; private double _offsetMm; private double? _exactMm; private string _offsetText;
        private bool _textValid = true;
        private double _sliderMin = -3000, _sliderMax = 3000;
        private Thickness _lineMargin; private string _mark = string.Empty; private bool _isHot;
        /// <summary>
        /// Fields are set directly, so no notifications or Changed fire during construction. The
        /// offset is shown rounded while the exact value is kept. PlaceLine widens the slider if
        /// the start value lies outside -3000..3000.
        /// </summary>
        public LevelEditor(PlanViewOption info, List<ViewRangeOption> levels, ViewRangeOption selected, double offsetMm, bool ceiling = false)
        { Info = info; _ceiling = ceiling; Levels = new System.Collections.ObjectModel.ObservableCollection<ViewRangeOption>(levels);
            _selectedLevel = selected; _offsetMm = NumberFormat.RoundToWhole(offsetMm); _exactMm = offsetMm; _offsetText = FormatMm(_offsetMm); PlaceLine(_offsetMm); }
        public event Action Changed;
        public PlanViewOption Info { get; }
        public SectionPart Kind => Info.Kind;
        public string Title => Info.Title;
        public string Hint => _ceiling ? Info.CeilingHint : Info.Hint;
        public bool LevelSelectable => Info.LevelSelectable;
        public ObservableCollection<ViewRangeOption> Levels { get; }
        /// <summary>
        /// A set that arrives while SyncLevels or AddLevel is changing Levels is dropped, so the
        /// collection change cannot replace the chosen level. Those methods re-announce
        /// SelectedLevel afterwards.
        /// </summary>
        public ViewRangeOption SelectedLevel { get => _selectedLevel; set { if (_syncing) return; if (!Set(ref _selectedLevel, value)) return; OnPropertyChanged(nameof(OffsetEnabled)); Changed?.Invoke(); } }
        public void SyncLevels(IList<ViewRangeOption> levels) { _syncing = true; try { Sync.MirrorInto(Levels, levels); } finally { _syncing = false; } OnPropertyChanged(nameof(SelectedLevel)); }
        /// <summary>
        /// Loads a level and offset silently: it bypasses the setters so Changed is not raised, and
        /// it keeps the exact mm. The level is added to Levels first if it is missing, and any text
        /// error is cleared.
        /// </summary>
        public void SetLevelAndOffset(ViewRangeOption level, double mm)
        { AddLevel(level); _selectedLevel = level; double shown = NumberFormat.RoundToWhole(mm); PlaceLine(shown); _offsetMm = shown; _exactMm = mm;
            _offsetText = FormatMm(_offsetMm); TextProblem = null; TextValid = true; OnPropertyChanged(nameof(SelectedLevel)); OnPropertyChanged(nameof(OffsetEnabled)); OnPropertyChanged(nameof(OffsetMm)); OnPropertyChanged(nameof(OffsetText)); }
        /// <summary>
        /// New levels go to the top of the list. A null or already present level is ignored.
        /// </summary>
        public void AddLevel(ViewRangeOption level) { if (level == null || Levels.Contains(level)) return; _syncing = true; try { Levels.Insert(0, level); } finally { _syncing = false; } OnPropertyChanged(nameof(SelectedLevel)); }
        /// <summary>
        /// Unlike SetLevelAndOffset, this goes through the setters, so Changed fires when either
        /// value changes. _exactMm is set after OffsetMm because that setter clears it.
        /// </summary>
        public void ApplyLevelOffset(ViewRangeOption level, double mm) { SelectedLevel = level; OffsetMm = mm; _exactMm = mm; RefreshOffsetText(); }
        public bool OffsetEnabled => _selectedLevel != null && !_selectedLevel.IsUnlimited;
        public double WriteMm => _exactMm ?? _offsetMm;
        /// <summary>
        /// The value is rounded, and writes that round to the current whole millimetre are ignored.
        /// For example, 1200.4 with the offset already at 1200 gives no change.
        /// </summary>
        public double OffsetMm { get => _offsetMm; set { double k = NumberFormat.RoundToWhole(value); if (Math.Abs(k - _offsetMm) < 0.5) return; PlaceLine(k); _offsetMm = k; _exactMm = null; OnPropertyChanged();
                if (!_fromText) { _offsetText = FormatMm(_offsetMm); OnPropertyChanged(nameof(OffsetText)); TextValid = true; }
                Changed?.Invoke(); } }
        /// <summary>
        /// Unparsable text keeps the previous offset and only records TextProblem and marks the
        /// text invalid. Valid text is applied through OffsetMm with _fromText set, so the text box
        /// keeps what the user typed.
        /// </summary>
        public string OffsetText { get => _offsetText; set { if (!Set(ref _offsetText, value)) return;
                if (!ExpressionEvaluator.TryEvaluate(_offsetText, out double mm, out string problem)) { TextProblem = problem; TextValid = false; return; }
                TextProblem = null; TextValid = true; _fromText = true; try { OffsetMm = mm; } finally { _fromText = false; } } }
        public bool TextValid { get => _textValid; private set => Set(ref _textValid, value); }
        public string TextProblem { get; private set; }
        /// <summary>
        /// Rewrites the text only when it differs from the formatted offset, which also clears any
        /// pending text error.
        /// </summary>
        public void RefreshOffsetText() { string shown = FormatMm(_offsetMm); if (_offsetText == shown) return; _offsetText = shown; OnPropertyChanged(nameof(OffsetText)); TextProblem = null; TextValid = true; }
        public double SliderMin { get => _sliderMin; private set => Set(ref _sliderMin, value); }
        public double SliderMax { get => _sliderMax; private set => Set(ref _sliderMax, value); }
        /// <summary>
        /// Only ever grows the range, to the next whole thousand with at least 500 mm of margin.
        /// For example, shown -3200 gives SliderMin floor(-3.7)*1000 = -4000, and shown 3400 gives
        /// SliderMax ceil(3.9)*1000 = 4000.
        /// </summary>
        private void PlaceLine(double shown) { if (shown < _sliderMin) SliderMin = Math.Floor((shown - 500) / 1000) * 1000; if (shown > _sliderMax) SliderMax = Math.Ceiling((shown + 500) / 1000) * 1000; }
        public Thickness LineMargin { get => _lineMargin; private set => Set(ref _lineMargin, value); }
        public string Mark { get => _mark; private set => Set(ref _mark, value); }
        public void SetLineMark(double top, string mark) { LineMargin = new Thickness(0, top, 0, 0); Mark = mark; }
        public bool IsHot { get => _isHot; set => Set(ref _isHot, value); }
        public string DragHint => Title + " — drag to move";
        /// <summary>
        /// Nudges are ignored when the offset is disabled (no level or an unlimited one) and when
        /// they are under half a millimetre, which would round away anyway.
        /// </summary>
        public void NudgeOffset(double mm) { if (!OffsetEnabled || Math.Abs(mm) < 0.5) return; OffsetMm += mm; }
        private static string FormatMm(double mm) => NumberFormat.FormatCurrent(mm);
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        /// <summary>
        /// Returns true only when the value changed, so callers can skip follow-up notifications
        /// and Changed.
        /// </summary>
        private bool Set<T>(ref T target, T value, [CallerMemberName] string name = null)
        { if (EqualityComparer<T>.Default.Equals(target, value)) return false; target = value; OnPropertyChanged(name); return true; }
    }
}
