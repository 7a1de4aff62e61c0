/*
 * Holds the plain data carriers for the table import window: one table list entry, a set of model
 * changes, and the result of one update or insert. It also holds SheetPlan, which turns the view
 * model's sheet width, natural table size, size factor and scale settings into point coordinates
 * for a small sheet preview. SheetPlan listens to the view model's PropertyChanged, and any
 * watched input name (or a null name) triggers a full recompute followed by change events for
 * every output. Width edits coming back from the preview, typed or dragged, are clamped and turned
 * into a size factor. That factor is written into the view model, and the same recompute cycle
 * follows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using AlraDex.TableImport.Models;
using TableLink = ImportSourceTracking.ImportRecord;

namespace AlraDex.TableImport.ViewModels
{
    /// <summary>Одна строка списка таблиц.</summary>
    public sealed class TableEntry
    {
        public TableEntry(long key, string name, ImportViewKind kind, TableLink link)
        {
            Key = key;
            // A null name is stored as empty, so consumers never get null from Name.
            Name = name ?? string.Empty;
            Kind = kind;
            Link = link;
        }

        public long Key { get; }
        public string Name { get; }
        public ImportViewKind Kind { get; }
        public TableLink Link { get; }
    }

    /// <summary>Какие таблицы поменялись в модели.</summary>
    public sealed class TableModelChange
    {
        public bool Whole { get; set; }
        public HashSet<long> Scope { get; set; } = new HashSet<long>();
        public HashSet<long> Deleted { get; set; } = new HashSet<long>();
        public List<TableEntry> Fresh { get; set; } = new List<TableEntry>();

        public bool WidthChanged { get; set; }
        public double ProjectWidthMm { get; set; }
        public bool TitleBlocksFound { get; set; }
        public bool LegendsChanged { get; set; }
        public bool HasLegend { get; set; }
    }

    /// <summary>
    /// Итог одной операции: обновления или вставки.
    /// </summary>
    public sealed class ImportOutcome
    {
        /// <summary>
        /// Get-only and created up front, so callers append notes without checking for null.
        /// </summary>
        public List<string> Notes { get; } = new List<string>();
        public string Error { get; set; }

        public long Key { get; set; }
        public string ViewName { get; set; }
        public bool Schedule { get; set; }

        public int Rows { get; set; }
        public int Columns { get; set; }
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        public int MergesMade { get; set; }
        public int MergesTotal { get; set; }
    }

    /// <summary>
    /// Раскладка листа для превью: размеры в миллиметрах листа переводятся в точки картинки.
    /// Только вычисления, без Revit.
    /// </summary>
    public sealed class SheetPlan : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The sheet is the table width plus this margin on both sides, e.g. 400 + 2 × 20 = 440 mm.
        /// </summary>
        public const double MarginMm = 20;
        private const double FallbackWidthMm = 400;   // таблицы без рамки, превью не схлопывается в точку
        /// <summary>
        /// Window rectangle of the preview in points; every output coordinate is offset by
        /// AreaX/AreaY and must fit inside AreaW × AreaH.
        /// </summary>
        private const double AreaX = 8, AreaY = 6, AreaW = 224, AreaH = 148;   // место рисунка в окне
        /// <summary>
        /// Gap between frame margin and table, in units that are multiplied by ky.
        /// </summary>
        private const double GapUnits = 1.5;

        /// <summary>
        /// View model property names that cause a recompute; changes to any other name are ignored.
        /// </summary>
        private static readonly HashSet<string> Inputs = new HashSet<string>
        {
            "TargetWidthMm", "SizeFactor", "FitToSheet", "ViewKind", "UseViewScale", "ViewScale",
            "PreviewArea", "Mode", "Target", "TargetView", "Current", "HasLegend", "FormEnabled",
            "WidthNote"
        };

        /// <summary>
        /// Every name here is raised after each recompute; a new output property that is missing
        /// from this list will not refresh its binding.
        /// </summary>
        private static readonly string[] Outputs =
        {
            "HasSize", "TableWidthText", "FitText", "FitTip",
            "SheetLeft", "SheetTop", "SheetWidth", "SheetHeight", "TableLeft", "TableTop",
            "TableWidth", "TableHeight", "OverRightLeft", "OverRightWidth", "OverRightHeight",
            "OverBottomTop", "OverBottomWidth", "OverBottomHeight", "Overflow", "Shrunk",
            "GhostWidth", "GhostHeight", "HandleLeft", "HandleTop", "ScaleShown", "ScaleText",
            "ScaleLeft", "ScaleTop", "Caption", "OverflowText", "ManyNote", "LegendEnabled",
            "KindEditable", "IsSchedule", "NoTitleBlocks"
        };

        private readonly TableImportViewModel _vm;
        private bool _hold;
        /// <summary>
        /// Natural table width in mm before the size factor, cached by Compute for SetWidthMm.
        /// </summary>
        private double _naturalW;
        /// <summary>
        /// Reentrancy guard for Update.
        /// </summary>
        private bool _updating;

        /// <summary>
        /// _k is preview points per sheet unit, _ratio is sheet units per table mm, and _div is the
        /// view scale divisor (1 unless Shrunk).
        /// </summary>
        private double _k = 1, _ratio = 1, _div = 1;

        internal SheetPlan(TableImportViewModel vm)
        {
            _vm = vm;
            _vm.PropertyChanged += delegate(object s, PropertyChangedEventArgs e)
            {
                // By the usual PropertyChanged convention, a null name means everything changed,
                // so it also triggers an update.
                if (e.PropertyName == null || Inputs.Contains(e.PropertyName)) Update();
            };
            // Compute alone, without events, because nothing can be subscribed yet.
            Compute();
        }

        public bool HasSize { get; private set; }

        public string TableWidthText
        {
            // Natural width times factor, in whole mm; empty while no size is known.
            get { return HasSize ? Mm(_naturalW * Factor) : string.Empty; }
            set
            {
                double mm;
                // On bad text or no size, raising the property's own name makes the binding read
                // the old value back, which reverts the box.
                if (HasSize && TryMm(value, out mm)) SetWidthMm(mm);
                else Raise(nameof(TableWidthText));            // неверное значение, вернуть прежнее
            }
        }

        public string FitText { get; private set; }
        public string FitTip { get; private set; }
        public bool NoTitleBlocks { get; private set; }

        public double SheetLeft { get; private set; }
        public double SheetTop { get; private set; }
        public double SheetWidth { get; private set; }
        public double SheetHeight { get; private set; }
        public double TableLeft { get; private set; }
        public double TableTop { get; private set; }
        public double TableWidth { get; private set; }
        public double TableHeight { get; private set; }

        /// <summary>Выступающие за рамку части таблицы.</summary>
        public double OverRightLeft { get; private set; }
        public double OverRightWidth { get; private set; }
        public double OverRightHeight { get; private set; }
        public double OverBottomTop { get; private set; }
        public double OverBottomWidth { get; private set; }
        public double OverBottomHeight { get; private set; }
        public bool Overflow { get; private set; }
        public bool Shrunk { get; private set; }

        public double GhostWidth { get; private set; }
        public double GhostHeight { get; private set; }
        public double HandleLeft { get; private set; }
        public double HandleTop { get; private set; }

        public bool ScaleShown { get; private set; }
        public string ScaleText { get; private set; }
        public double ScaleLeft { get; private set; }
        public double ScaleTop { get; private set; }

        public bool IsSchedule { get; private set; }
        public string Caption { get; private set; }
        public string OverflowText { get; private set; }

        /// <summary>Несколько выбранных табличных видов дают свои размер и масштаб, а не один общий.</summary>
        public string ManyNote { get; private set; }

        /// <summary>Вид у существующей таблицы менять нельзя.</summary>
        public bool KindEditable { get; private set; }
        public bool LegendEnabled { get; private set; }

        /// <summary>Сколько миллиметров книги приходится на одну точку превью.</summary>
        public double BookMmPerPoint
        {
            // Returns 0 instead of dividing by zero. Example: _div 1, _k 0.5, _ratio 0.8 gives 1 /
            // 0.4 = 2.5 mm per point.
            get { return _k > 0 && _ratio > 0 ? _div / (_k * _ratio) : 0; }
        }

        /// <summary>Ширина таблицы после масштабирования, мм.</summary>
        public double BookWidthMm => HasSize ? _naturalW * Factor : 0;

        /// <summary>Пока тащим ручку, масштаб картинки не пересчитывается.</summary>
        public void Hold(bool on)
        {
            // Repeated calls with the same state do nothing; releasing runs Update so _k catches
            // up with the finished drag.
            if (_hold == on) return;
            _hold = on;
            if (!on) Update();
        }

        public void DragTo(double widthMm)
        {
            if (!HasSize) return;                 // без таблички ширину взять неоткуда, ручка закрыта
            // Snapped to the nearest 5 mm, e.g. 312 → 310 and 318 → 320.
            SetWidthMm(Math.Round(widthMm / 5.0) * 5.0);   // целыми пятёрками
        }

        private void SetWidthMm(double mm)
        {
            if (_naturalW <= 0) return;
            // Clamped to 0.1–5 times the natural width; for a natural width of 200 mm the range is
            // 20–1000 mm.
            mm = Math.Max(_naturalW * 0.1, Math.Min(_naturalW * 5.0, mm));
            double f = mm / _naturalW;
            // A near-equal factor is skipped only outside fit mode, because an explicit width must
            // still switch fit mode off.
            if (!_vm.FitToSheetNow && Math.Abs(f - Factor) < 0.0005) return;   // то же самое, масштаб не трогаем
            if (_vm.FitToSheetNow) _vm.FitToSheet = false;
            _vm.SizeFactor = f;
            // Recomputes directly, so the preview refreshes even when the view model raises
            // nothing for this value.
            Update();
        }

        /// <summary>
        /// A non-positive factor counts as 1.
        /// </summary>
        private double Factor => _vm.SizeFactor > 0 ? _vm.SizeFactor : 1;

        private void Update()
        {
            // Stops nested recomputes when a handler of the raised events writes back into the
            // view model.
            if (_updating) return;
            _updating = true;
            try
            {
                Compute();
                var h = PropertyChanged;
                if (h != null) foreach (string p in Outputs) h(this, new PropertyChangedEventArgs(p));
            }
            finally { _updating = false; }
        }

        private void Raise(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private void Compute()
        {
            ImportViewKind kind = _vm.PlacedKind;
            IsSchedule = kind == ImportViewKind.Schedule;
            KindEditable = _vm.KindEditable;
            LegendEnabled = KindEditable && _vm.HasLegendNow;
            ManyNote = _vm.ManySelected ? "Выбрано несколько таблиц. Настройки у каждой свои, обновление сохранит их." : string.Empty;

            // Example without a target width: table 400, w 440, h round(440 × 297 / 420) = 311.
            double table = _vm.TargetWidthMm > 0 ? _vm.TargetWidthMm : FallbackWidthMm;
            double w = table + 2 * MarginMm;
            double h = _vm.SheetHeightMm > 0 ? _vm.SheetHeightMm : Math.Round(w * 297.0 / 420.0);
            NoTitleBlocks = !string.IsNullOrEmpty(_vm.WidthNote);
            FitText = "Вписать в лист, " + Mm(table) + " мм";
            FitTip = "Лист " + Mm(w) + " мм без полей по " + Mm(MarginMm) + " мм. Множитель размера подбирается сам";

            double nw, nh;
            bool hasSize = _vm.NaturalSizeMm(out nw, out nh);
            HasSize = hasSize;
            _naturalW = nw;
            double tw = nw * Factor, th = nh * Factor;

            bool book = !_vm.IntoExisting;
            // The drawn size is divided by the view scale only for a new, non-schedule placement
            // that does not use the view scale and has a scale above 1; e.g. a 600 mm table at
            // 1:50 is 12 mm on the sheet.
            Shrunk = hasSize && book && !IsSchedule && !_vm.UseViewScale && _vm.ViewScale > 1;
            _div = Shrunk ? _vm.ViewScale : 1;
            double iw = tw / _div, ih = th / _div;           // на листе

            // Frame offsets are scaled against 297; for w 440, ky ≈ 1.48.
            double ky = Math.Max(w, h) / 297.0;
            double margin = MarginMm * ky, bottom = 5 * ky, right = w - 5 * ky, top = h - 5 * ky;
            // Usable width between the left margin and the right frame, at least 1. With w 440:
            // margin 29.6, right 432.6, area ≈ 398.5, ratio ≈ 0.996.
            double area = Math.Max(1, right - margin - 3 * ky);
            double ratio = area / table;
            _ratio = ratio;

            if (!_hold)
            {
                // Картинка расширяется под широкую таблицу, но не больше чем в 1,6 ширины листа.
                double resizeMm = Math.Min(Math.Max(w, margin + GapUnits * ky + iw * ratio + 2 * ky), w * 1.6);
                // The smaller fit wins, so the whole drawing stays inside the area: with resize
                // 440 and h 311, 224 / 440 = 0.509 and 148 / 311 = 0.476, so 0.476.
                _k = Math.Min(AreaW / resizeMm, AreaH / h);
            }
            double k = _k;

            SheetLeft = AreaX;
            SheetTop = AreaY;
            SheetWidth = w * k;
            SheetHeight = h * k;

            TableLeft = AreaX + (margin + GapUnits * ky) * k;
            TableTop = AreaY + (bottom + GapUnits * ky) * k;
            // At least 2 points, so a tiny table stays visible.
            double full = hasSize ? Math.Max(2, iw * ratio * k) : 0;
            double full2 = hasSize ? Math.Max(2, ih * ratio * k) : 0;
            double fitW = Math.Max(0, (AreaX + (right - GapUnits * ky) * k) - TableLeft);
            double fitH = Math.Max(0, (AreaY + (top - GapUnits * ky) * k) - TableTop);
            // Anything more than half a point past the frame counts as overflow; the table is
            // clipped to the frame and the excess is drawn as separate strips.
            bool outRight = full - fitW > 0.5, outDown = full2 - fitH > 0.5;
            TableWidth = outRight ? fitW : full;
            TableHeight = outDown ? fitH : full2;
            OverRightLeft = TableLeft + TableWidth; OverRightWidth = outRight ? full - fitW : 0; OverRightHeight = outRight ? full2 : 0;
            // The bottom strip spans only the clipped width, while the right strip uses the full
            // height, so the corner is drawn once.
            OverBottomTop = TableTop + TableHeight; OverBottomWidth = outDown ? TableWidth : 0; OverBottomHeight = outDown ? full2 - fitH : 0;
            Overflow = outRight || outDown;

            // The ghost shows the unshrunk size, and only when Shrunk.
            GhostWidth = Shrunk ? tw * ratio * k : 0;
            GhostHeight = Shrunk ? th * ratio * k : 0;
            // The handle sits 6 points inside the table's right edge and is kept within the
            // preview area.
            HandleLeft = Math.Min(TableLeft + full - 6, AreaX + AreaW - 4);
            HandleTop = Math.Min(TableTop + Math.Min(full2, AreaH) / 2 - 9, AreaY + AreaH - 12);

            ScaleText = "1:" + _vm.ViewScale.ToString();
            ScaleLeft = AreaX + margin * k + 1;
            ScaleTop = Math.Max(AreaY, AreaY + top * k - 16);
            // The scale label is hidden when the table, including its bottom overflow, would reach
            // it.
            ScaleShown = book && !IsSchedule && TableTop + TableHeight + OverBottomHeight < ScaleTop;

            string sheetText = "Лист " + Mm(w) + " × " + Mm(h);
            if (!HasSize) Caption = sheetText + ". Таблица появится, когда выбрана область книги";
            else
            {
                Caption = sheetText + ", таблица " + Mm(iw) + " × " + Mm(ih);
                if (book && !IsSchedule) Caption += ", масштаб " + ScaleText;
                else if (!book && !IsSchedule && !_vm.UseViewScale) Caption += ", на листе меньше в масштаб вида";
            }
            // Compares the on-sheet width with the available table width.
            if (outRight) OverflowText = "Таблица шире места на листе на " + Mm(iw - table) + " мм";
            else if (outDown) OverflowText = "Таблица выше рамки листа";
            else OverflowText = string.Empty;
        }

        private static string Mm(double mm) { return mm.ToString("0"); }

        private static bool TryMm(string text, out double mm)
        {
            // Accepts a comma as the decimal separator and parses invariantly; zero and negative
            // values fail.
            text = (text ?? string.Empty).Trim().Replace(',', '.');
            return double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out mm) && mm > 0;
        }
    }
}
