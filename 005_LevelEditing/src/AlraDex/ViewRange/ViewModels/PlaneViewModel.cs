/*
 * Holds one plane of the view range: its level list, the selected level and an offset kept in
 * whole millimetres. The offset is shared by a number, an editable text that may hold a formula,
 * and a slider whose bounds widen to fit. User edits of level or offset raise Changed, while
 * SetFromModel and SyncLevels update the bindings without raising it. _syncing makes SelectedLevel
 * ignore writes while Levels is being changed, and _fromText stops the offset setter from
 * overwriting text the user is typing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using OffsetExpression = LevelEditing.ExpressionEvaluator;
using PlaneInfo = LevelEditing.PlanViewOption;
using PlaneKind = LevelEditing.SectionPart;

namespace AlraDex.ViewRange.ViewModels;

/// <summary>Одна плоскость диапазона: выбор уровня, смещение и ползунок.</summary>
public class PlaneViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// True only while OffsetText pushes its evaluated value into OffsetMm, so the typed formula is
    /// kept as entered.
    /// </summary>
    private bool _fromText;
    /// <summary>
    /// True while Levels is modified; SelectedLevel writes that arrive then are dropped.
    /// </summary>
    private bool _syncing;
    private LevelOption _selectedLevel;
    private double _offsetMm;
    private string _offsetText;
    private bool _textValid = true;
    /// <summary>
    /// The slider starts at ±3000 and FitRange only ever widens it.
    /// </summary>
    private double _sliderMin = -3000;
    private double _sliderMax = 3000;

    public PlaneViewModel(PlaneInfo info, List<LevelOption> levels, LevelOption selected, double offsetMm)
    {
        Info = info;
        Levels = new System.Collections.ObjectModel.ObservableCollection<LevelOption>(levels);
        _selectedLevel = selected;
        // Rounded to whole millimetres, like every later offset.
        _offsetMm = Math.Round(offsetMm);
        _offsetText = Format(_offsetMm);
        FitRange(_offsetMm);
    }

    /// <summary>Изменилось что-то из предпросмотра: уровень, сдвиг, перетаскивание.</summary>
    public event Action Changed;

    public PlaneInfo Info { get; }
    public PlaneKind Kind => Info.Kind;
    public string Title => Info.Title;
    public string Hint => Info.Hint;
    public bool LevelSelectable => Info.LevelSelectable;

    public System.Collections.ObjectModel.ObservableCollection<LevelOption> Levels { get; }

    public LevelOption SelectedLevel
    {
        get => _selectedLevel;
        set
        {
            if (_syncing) return;
            // Set returns false for an equal value, so reselecting the same entry raises no
            // Changed.
            if (!Set(ref _selectedLevel, value)) return;
            OnChanged(nameof(OffsetEnabled));
            Changed?.Invoke();
        }
    }

    /// <summary>Пo живому списку уровней построчно: уже стоящее не пересоздаётся.</summary>
    public void SyncLevels(System.Collections.Generic.IList<LevelOption> fresh)
    {
        _syncing = true;
        try
        {
            Core.Watch.RowSync.Apply(Levels, fresh);
        }
        finally
        {
            _syncing = false;
        }

        // Raised after the list update so bindings re-read the kept selection.
        OnChanged(nameof(SelectedLevel));
    }

    public void SetFromModel(LevelOption option, double offsetMm)
    {
        // The option is put into Levels first, so it exists in the list before it is selected.
        AddExtra(option);

        _selectedLevel = option;
        var value = Math.Round(offsetMm);
        // The bounds are widened before the value is stored, so the slider gets its new range
        // before it receives the value.
        FitRange(value);
        _offsetMm = value;
        _offsetText = Format(_offsetMm);
        TextValid = true;

        // Notifies bindings only and never invokes Changed, so a value taken from the model does
        // not trigger a preview.
        OnChanged(nameof(SelectedLevel));
        OnChanged(nameof(OffsetEnabled));
        OnChanged(nameof(OffsetMm));
        OnChanged(nameof(OffsetText));
    }

    public void AddExtra(LevelOption option)
    {
        // LevelOption does not override Equals, so this is a reference check; a new object with
        // the same Id is still inserted at the front.
        if (option == null || Levels.Contains(option)) return;
        _syncing = true;
        try
        {
            Levels.Insert(0, option);
        }
        finally
        {
            _syncing = false;
        }

        OnChanged(nameof(SelectedLevel));
    }

    public bool OffsetEnabled => _selectedLevel != null && !_selectedLevel.IsUnlimited;

    public double OffsetMm
    {
        get => _offsetMm;
        set
        {
            var v = Math.Round(value);
            // Both values are whole numbers, so any real change is at least 1. For example, with
            // 1200 stored, 1200.4 rounds to 1200 and is ignored.
            if (Math.Abs(v - _offsetMm) < 0.5) return;

            FitRange(v);

            _offsetMm = v;
            OnChanged(nameof(OffsetMm));

            // When the value came from the text, the text is left as typed (for example
            // "=2800-100") until NormalizeText.
            if (!_fromText)
            {
                _offsetText = Format(_offsetMm);
                OnChanged(nameof(OffsetText));
                TextValid = true;
            }

            Changed?.Invoke();
        }
    }

    public string OffsetText
    {
        get => _offsetText;
        set
        {
            if (!Set(ref _offsetText, value)) return;

            double v;
            // An invalid expression only clears TextValid; OffsetMm keeps its last good value.
            if (!OffsetExpression.TryEvaluate(_offsetText, out v))
            {
                TextValid = false;
                return;
            }

            TextValid = true;
            _fromText = true;
            // The finally clears the flag even if the offset setter throws.
            try { OffsetMm = v; } finally { _fromText = false; }
        }
    }

    public bool TextValid
    {
        get => _textValid;
        private set => Set(ref _textValid, value);
    }

    /// <summary>Формулу считаем один раз, уходя из поля, не на каждом символе.</summary>
    public void NormalizeText()
    {
        // On leaving the field, the text becomes the plain current offset: "=2800-100" becomes
        // "2700".
        var plain = Format(_offsetMm);
        if (_offsetText == plain) return;

        _offsetText = plain;
        OnChanged(nameof(OffsetText));
        TextValid = true;
    }

    // Диапазон ползунка подгоняется под значение, иначе его не взять мышью.
    public double SliderMin { get => _sliderMin; private set => Set(ref _sliderMin, value); }
    public double SliderMax { get => _sliderMax; private set => Set(ref _sliderMax, value); }

    private void FitRange(double value)
    {
        // Widens to a whole thousand with at least 500 to spare. For example, -3600 gives
        // floor(-4.1)·1000 = -5000, and 3200 gives ceil(3.7)·1000 = 4000.
        if (value < _sliderMin) SliderMin = Math.Floor((value - 500) / 1000.0) * 1000.0;
        if (value > _sliderMax) SliderMax = Math.Ceiling((value + 500) / 1000.0) * 1000.0;
    }

    // Линия плоскости на эскизе: отступ сверху и её подпись.
    private System.Windows.Thickness _lineMargin;
    private string _mark = string.Empty;

    public System.Windows.Thickness LineMargin { get => _lineMargin; private set => Set(ref _lineMargin, value); }
    public string Mark { get => _mark; private set => Set(ref _mark, value); }

    public void SetLine(double top, string mark)
    {
        LineMargin = new System.Windows.Thickness(0, top, 0, 0);
        Mark = mark;
    }

    private bool _isHot;

    public bool IsHot { get => _isHot; set => Set(ref _isHot, value); }

    public string DragHint => Title + ": тащите вверх или вниз";

    public void Nudge(double deltaMm)
    {
        // Ignored when there is no level, the level is unlimited, or the step is under half a
        // millimetre; otherwise the step goes through OffsetMm for rounding, range fitting and
        // Changed.
        if (!OffsetEnabled || Math.Abs(deltaMm) < 0.5) return;
        OffsetMm += deltaMm;
    }

    /// <summary>
    /// Formats the value with no decimals in the current culture, the same form NormalizeText
    /// compares against.
    /// </summary>
    private static string Format(double mm) => mm.ToString("0", System.Globalization.CultureInfo.CurrentCulture);

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnChanged(string name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Raises PropertyChanged for the calling property only when the value actually differs, and
    /// reports whether it did.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;

        field = value;
        OnChanged(name);
        return true;
    }
}
