/*
 * Computes a scaled preview of a sheet with an imported table placed on it, and turns width edits
 * into a size factor on the view model. Layout reads sheet and table sizes from the view model and
 * sets every position, size and caption property, mapping sheet millimetres into a fixed preview
 * area. View model changes named in Inputs, and width edits through Apply, lead to Recompute,
 * which reruns Layout and then raises one change per name in Outputs. Layout sets _k, _ratio and
 * _div, and BookMmPerPoint reads them; SetHold can freeze _k while edits continue.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using App.Strings;
using AlraDex.TableImport.Models;

namespace ImportSourceTracking
{
    public sealed partial class SheetLayout : INotifyPropertyChanged
    {
        public const double MarginMm = 20.0;
        private const double FallbackWidthMm = 400.0;
        /// <summary>
        /// Preview area in drawing units, with its origin at (8, 6) and a size of 224 by 148;
        /// Layout fits the sheet into it through _k.
        /// </summary>
        private const double AreaX = 8.0;
        private const double AreaY = 6.0;
        private const double AreaW = 224.0;
        private const double AreaH = 148.0;
        /// <summary>
        /// Gap in sheet units, multiplied by su, kept between the margin or border and the table on
        /// each side.
        /// </summary>
        private const double GapUnits = 1.5;
        private readonly IImportViewModel _vm;
        /// <summary>
        /// While true, Layout keeps the last _k instead of refitting the sheet to the area.
        /// </summary>
        private bool _hold;
        /// <summary>
        /// Natural table width from the last Layout; Apply does nothing while it is zero or less.
        /// </summary>
        private double _naturalW;
        /// <summary>
        /// View model property names whose change triggers Recompute, compared ordinally.
        /// </summary>
        private static readonly HashSet<string> Inputs = new HashSet<string>(StringComparer.Ordinal)
        {
            StringTable.LoadString53(), StringTable.LoadString54(), StringTable.LoadString55(), StringTable.LoadString56(),
            StringTable.LoadString57(), StringTable.LoadString58(), StringTable.LoadString59(), StringTable.LoadString22(),
            StringTable.LoadString60(), StringTable.LoadString61(), StringTable.LoadString62(), StringTable.LoadString63(),
            StringTable.LoadString64(), StringTable.LoadString65()
        };
        /// <summary>
        /// Recompute raises one notification per name here, in this order.
        /// </summary>
        private static readonly string[] Outputs = new string[]
        {
            StringTable.LoadString66(), StringTable.LoadString37(), StringTable.LoadString67(), StringTable.LoadString68(), StringTable.LoadString69(),
            StringTable.LoadString70(), StringTable.LoadString71(), StringTable.LoadString72(), StringTable.LoadString73(),
            StringTable.LoadString74(), StringTable.LoadString75(), StringTable.LoadString76(), StringTable.LoadString77(),
            StringTable.LoadString78(), StringTable.LoadString79(), StringTable.LoadString80(), StringTable.LoadString81(),
            StringTable.LoadString82(), StringTable.LoadString83(), StringTable.LoadString84(), StringTable.LoadString85(), StringTable.LoadString86(),
            StringTable.LoadString87(), StringTable.LoadString88(), StringTable.LoadString89(), StringTable.LoadString90(),
            StringTable.LoadString91(), StringTable.LoadString92(), StringTable.LoadString93(), StringTable.LoadString94(), StringTable.LoadString95(),
            StringTable.LoadString96(), StringTable.LoadString97(), StringTable.LoadString98(), StringTable.LoadString99()
        };
        private bool _updating;
        /// <summary>
        /// _k is preview units per sheet mm, _ratio is sheet mm per table mm, and _div is the view
        /// scale divisor when the table is shrunk, else 1.
        /// </summary>
        private double _k = 1.0;
        private double _ratio = 1.0;
        private double _div = 1.0;
        public event PropertyChangedEventHandler PropertyChanged;
        public bool HasSize { get; private set; }
        public string TableWidthText
        {
            get
            {
                // Without a natural size the text is empty; otherwise it is the natural width
                // times the current factor.
                if (!HasSize) return string.Empty;
                return Format(_naturalW * Factor);
            }
            set
            {
                // Unparsable text, a value of zero or less, or no size leaves the factor unchanged
                // and raises one notification, for a name that Outputs also lists.
                if (HasSize && TryParse(value, out var d)) Apply(d);
                else Raise(StringTable.LoadString37());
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
        public string ManyNote { get; private set; }
        public bool KindEditable { get; private set; }
        public bool LegendEnabled { get; private set; }

        public double BookMmPerPoint
        {
            get
            {
                // Inverse of the mapping Layout uses for table width, which is snw * _ratio * _k
                // with snw = tw / _div. For example, _div 1, _k 0.5 and _ratio 0.9 give about 2.22
                // mm per unit; a non-positive or NaN _k or _ratio gives 0.
                if (!(_k > 0) || !(_ratio > 0)) return 0;
                return _div / (_k * _ratio);
            }
        }

        public double BookWidthMm
        {
            get
            {
                if (!HasSize) return 0;
                return _naturalW * Factor;
            }
        }

        internal SheetLayout(IImportViewModel viewModel)
        {
            // The initial Layout fills all properties but raises no events.
            _vm = viewModel;
            _vm.PropertyChanged += OnVmChanged;
            Layout();
        }

        public void SetHold(bool on)
        {
            // Repeating the current state is a no-op; releasing the hold refits _k and notifies.
            if (_hold == on) return;
            _hold = on;
            if (!on) Recompute();
        }

        public void SetTableWidthMm(double mm)
        {
            if (!HasSize) return;
            // Snaps to the nearest 5 mm: 213 gives 215. Math.Round rounds halves to even, so 212.5
            // gives 210.
            mm = Math.Round(mm / 5.0) * 5.0;
            Apply(mm);
        }

        private void Apply(double mm)
        {
            if (_naturalW <= 0) return;
            // Clamps to between 0.1 and 5 times the natural width, so a natural width of 300
            // allows 30 to 1500.
            mm = Math.Max(_naturalW * 0.1, Math.Min(_naturalW * 5.0, mm));
            var f = mm / _naturalW;
            // Changes smaller than 0.0005 in factor are ignored, unless fit-to-sheet is active,
            // which an explicit width always switches off.
            if (!_vm.FitToSheetNow && Math.Abs(f - Factor) < 0.0005) return;
            if (_vm.FitToSheetNow) _vm.FitToSheet = false;
            _vm.SizeFactor = f;
            Recompute();
        }

        private double Factor
        {
            get
            {
                var f = _vm.SizeFactor;
                // A non-positive SizeFactor counts as 1.
                return f > 0 ? f : 1;
            }
        }

        private void Recompute()
        {
            // Returns at once when a handler raised from this method changes the view model and
            // OnVmChanged calls back in.
            if (_updating) return;
            _updating = true;
            try
            {
                Layout();
                var h = PropertyChanged;
                if (h != null)
                {
                    foreach (var name in Outputs) h(this, new PropertyChangedEventArgs(name));
                }
            }
            finally
            {
                // Cleared in finally so a throwing handler cannot leave later recomputes blocked.
                _updating = false;
            }
        }

        private void Raise(string name)
        {
            var h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(name));
        }

        private void Layout()
        {
            var kind = _vm.PlacedKind;
            IsSchedule = kind == ImportViewKind.Schedule;
            KindEditable = _vm.KindEditable;
            LegendEnabled = KindEditable && _vm.HasLegendNow;
            ManyNote = _vm.ManySelected ? StringTable.LoadString38() : string.Empty;
            // A missing target width falls back to 400 mm, and the sheet adds the margin on both
            // sides.
            var targetW = _vm.TargetWidthMm > 0 ? _vm.TargetWidthMm : FallbackWidthMm;
            var w = targetW + 2 * MarginMm;
            var h = _vm.SheetHeightMm;
            // Without a sheet height, the 420:297 proportion is used: a 440 mm sheet gives
            // round(311.14) = 311.
            if (h <= 0) h = Math.Round(w * 297.0 / 420.0);
            NoTitleBlocks = !string.IsNullOrEmpty(_vm.WidthNote);
            FitText = StringTable.LoadString39() + Format(targetW) + StringTable.LoadString40();
            FitTip = StringTable.LoadString41() + Format(w) + StringTable.LoadString42()
                   + Format(MarginMm) + StringTable.LoadString43();
            HasSize = _vm.TryGetNaturalSize(out var nw, out var nh);
            _naturalW = nw;
            var tw = nw * Factor;
            var th = nh * Factor;
            var placing = !_vm.IntoExisting;
            // The table is drawn at its size divided by the view scale only for a new,
            // non-schedule placement that does not use the view scale, and only when that scale is
            // above 1.
            Shrunk = HasSize && placing && !IsSchedule && !_vm.UseViewScale && _vm.ViewScale > 1;
            _div = Shrunk ? _vm.ViewScale : 1;
            var snw = tw / _div;
            var snh = th / _div;
            // su scales border sizes to the sheet's longer side against 297 mm. For 440 by 311, su
            // is about 1.48, mu 29.6 and rightEdge 432.6, and cap is 398.5, so _ratio is about
            // 0.996 for a 400 mm target.
            var su = Math.Max(w, h) / 297.0;
            var mu = MarginMm * su;
            var bu = 5.0 * su;
            var rightEdge = w - 5.0 * su;
            var bottomEdge = h - 5.0 * su;
            var cap = Math.Max(1.0, rightEdge - mu - 3.0 * su);
            _ratio = cap / targetW;
            if (!_hold)
            {
                // The width to fit covers the margin, the gap, the table and 2 units, but stays
                // between w and 1.6 w, so width overflow up to 0.6 w remains visible. For 440 by
                // 311 with a 400 mm table, wrW is 440 and _k is min(0.509, 0.476) = 0.476.
                var wrW = Math.Min(Math.Max(w, mu + GapUnits * su + snw * _ratio + 2 * su), w * 1.6);
                _k = Math.Min(AreaW / wrW, AreaH / h);
            }
            var k = _k;
            SheetLeft = AreaX;
            SheetTop = AreaY;
            SheetWidth = w * k;
            SheetHeight = h * k;
            TableLeft = AreaX + (mu + GapUnits * su) * k;
            TableTop = AreaY + (bu + GapUnits * su) * k;
            // A table with a size is never drawn smaller than 2 units.
            var w0 = HasSize ? Math.Max(2.0, snw * _ratio * k) : 0;
            var h0 = HasSize ? Math.Max(2.0, snh * _ratio * k) : 0;
            var maxW = Math.Max(0.0, AreaX + (rightEdge - GapUnits * su) * k - TableLeft);
            var maxH = Math.Max(0.0, AreaY + (bottomEdge - GapUnits * su) * k - TableTop);
            // Overflow counts only beyond 0.5 units; the table is then clipped to the space before
            // the edge.
            var ovW = w0 - maxW > 0.5;
            var ovH = h0 - maxH > 0.5;
            TableWidth = ovW ? maxW : w0;
            TableHeight = ovH ? maxH : h0;
            OverRightLeft = TableLeft + TableWidth;
            // The right strip spans the unclipped table height, and the bottom strip spans only
            // the clipped width.
            OverRightWidth = ovW ? w0 - maxW : 0;
            OverRightHeight = ovW ? h0 : 0;
            OverBottomTop = TableTop + TableHeight;
            OverBottomWidth = ovH ? TableWidth : 0;
            OverBottomHeight = ovH ? h0 - maxH : 0;
            Overflow = ovW || ovH;
            // Ghost shows the unshrunk table size at the same mapping.
            GhostWidth = Shrunk ? tw * _ratio * k : 0;
            GhostHeight = Shrunk ? th * _ratio * k : 0;
            // The handle sits 6 units inside the table's right end and near its vertical middle,
            // clamped to stay inside the preview area.
            HandleLeft = Math.Min(TableLeft + w0 - 6, AreaX + AreaW - 6);
            HandleTop = Math.Min(TableTop + Math.Min(h0, AreaH) / 2 - 9, AreaY + AreaH - 12);
            ScaleText = StringTable.LoadString44() + _vm.ViewScale.ToString(CultureInfo.CurrentCulture);
            ScaleLeft = AreaX + mu * k + 1;
            // The scale label sits 16 units above the bottom edge but never above the area top,
            // and shows only when the table and any bottom overflow end above it.
            ScaleTop = Math.Max(AreaY, AreaY + bottomEdge * k - 16);
            ScaleShown = placing && !IsSchedule && TableTop + TableHeight + OverBottomHeight < ScaleTop;
            var sheetText = StringTable.LoadString41() + Format(w) + StringTable.LoadString45() + Format(h);
            if (!HasSize)
            {
                Caption = sheetText + StringTable.LoadString46();
            }
            else
            {
                // The suffix depends on the case: new non-schedule placements get the scale text,
                // while non-schedule placements into an existing view that do not use the view
                // scale get a separate note.
                Caption = sheetText + StringTable.LoadString47() + Format(snw) + StringTable.LoadString45() + Format(snh)
                        + (placing && !IsSchedule
                            ? StringTable.LoadString48() + ScaleText
                            : !placing && !IsSchedule && !_vm.UseViewScale
                                ? StringTable.LoadString49()
                                : string.Empty);
            }
            // Width overflow takes precedence and reports the shrunk width minus the target width
            // in mm.
            if (ovW) OverflowText = StringTable.LoadString50() + Format(snw - targetW) + StringTable.LoadString40();
            else if (ovH) OverflowText = StringTable.LoadString51();
            else OverflowText = string.Empty;
        }

        private static string Format(double v)
        {
            return v.ToString(StringTable.LoadString52(), CultureInfo.CurrentCulture);
        }

        private static bool TryParse(string s, out double mm)
        {
            // Commas become dots before an invariant parse, so "12,5" reads as 12.5; null reads as
            // empty and fails.
            s = (s ?? string.Empty).Trim().Replace(',', '.');
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out mm) && mm > 0;
        }

        private void OnVmChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null property name also triggers Recompute.
            if (e.PropertyName == null || Inputs.Contains(e.PropertyName)) Recompute();
        }
    }
}
