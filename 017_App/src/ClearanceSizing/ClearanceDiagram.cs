/*
 * Computes the pixel geometry of a schematic showing a sample pipe and duct, each surrounded by a
 * clearance square. Clearance in millimetres maps to pixels by a square root capped at 27 px, and
 * ClearanceMmFromPixels inverts that mapping to turn a handle position back into millimetres.
 * ApplyDimensions recomputes every stored size, point list and caption from the clearance, the
 * minimum size and the shape, then raises one PropertyChanged with an empty name. Once
 * StoreFoundState has recorded a baseline, later ApplyDimensions calls mark the diagram Outdated
 * when the inputs differ and compute the "Was" shapes from that baseline.
 */
using System;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using AlraDex.Core;
using AlraDex.Core.Views;
using Resources;

namespace ClearanceSizing {
    public sealed class ClearanceDiagram : System.ComponentModel.INotifyPropertyChanged {
        /// <summary>
        /// Sizes are in millimetres and positions in pixels; at 0.14 px per mm the pipe is 21 px
        /// across and the duct 35 by 14 px.
        /// </summary>
        public const double PipeMm = 150.0, DuctWidthMm = 250.0, DuctHeightMm = 100.0,
            TracePxPerMm = 0.14, PipeX = 70.0, DuctX = 168.0, CenterY = 62.0,
            ClearPxMax = 27.0, SizeDimOffset = 8.0;
        /// <summary>
        /// Clearance is drawn on a square-root scale, 1.5 px per root millimetre, so large
        /// clearances stay inside the drawing.
        /// </summary>
        private const double ClearPxPerRootMm = 1.5;

        /// <summary>
        /// 150 / 2 * 0.14 = 10.5 px.
        /// </summary>
        public static double PipeRadius { get { return PipeMm / 2.0 * TracePxPerMm; } }
        public double PipeLeft { get { return PipeX - PipeRadius; } }
        public double PipeTop { get { return CenterY - PipeRadius; } }
        public double PipeSize { get { return 2 * PipeRadius; } }
        public double DuctW { get { return DuctWidthMm * TracePxPerMm; } }
        public double DuctH { get { return DuctHeightMm * TracePxPerMm; } }
        public double DuctLeft { get { return DuctX - DuctW / 2.0; } }
        public double DuctTop { get { return CenterY - DuctH / 2.0; } }
        public double CubeSize { get; private set; }
        public double CubeLeft { get { return PipeX - CubeSize / 2.0; } }
        public double CubeTop { get { return CenterY - CubeSize / 2.0; } }
        public double CubeRight { get { return PipeX + CubeSize / 2.0; } }
        public double CubeBottom { get { return CenterY + CubeSize / 2.0; } }
        public double DuctCubeW { get; private set; }
        public double DuctCubeH { get; private set; }
        public double DuctCubeLeft { get { return DuctX - DuctCubeW / 2.0; } }
        public double DuctCubeTop { get { return CenterY - DuctCubeH / 2.0; } }
        public double DuctCubeRight { get { return DuctX + DuctCubeW / 2.0; } }
        public double DuctCubeBottom { get { return CenterY + DuctCubeH / 2.0; } }
        public bool PipeMin { get; private set; }
        public bool DuctMinW { get; private set; }
        public bool DuctMinH { get; private set; }
        public double ClearEnd { get; private set; }
        public PointCollection ClearDimPoints { get; private set; }
        public PointCollection SizeDimPoints { get; private set; }
        public SchemeRole SizeDimRole { get { return PipeMin ? SchemeRole.Ok : SchemeRole.Change; } }
        public double ClearHandleLeft { get { return ClearEnd - 5.0; } }
        public double ClearHandleTop { get { return CenterY - 7; } }
        public double MinHandleLeft { get { return CubeRight - 5.0; } }
        public double MinHandleTop { get { return CubeBottom + SizeDimOffset - 7; } }
        public bool Round { get; private set; }
        public bool Square { get { return !Round; } }
        public bool Anywhere { get; private set; } = true;
        public SchemeMark WallMark { get { return Anywhere ? SchemeMark.Ok : SchemeMark.Rework; } }
        public string Caption { get; private set; } = string.Empty;
        public bool Outdated { get; private set; }
        bool _wasRound;
        /// <summary>
        /// Both flags are false unless the diagram is outdated, so the old outline is drawn only
        /// then.
        /// </summary>
        public bool WasRound { get { return Outdated && _wasRound; } }
        public bool WasSquare { get { return Outdated && !_wasRound; } }
        public double WasCubeSize { get; private set; }
        public double WasCubeLeft { get { return PipeX - WasCubeSize / 2.0; } }
        public double WasCubeTop { get { return CenterY - WasCubeSize / 2.0; } }
        public double WasDuctW { get; private set; }
        public double WasDuctH { get; private set; }
        public double WasDuctLeft { get { return DuctX - WasDuctW / 2.0; } }
        public double WasDuctTop { get { return CenterY - WasDuctH / 2.0; } }
        public string Note {
            get {
                // The note appears only for an outdated diagram that is not restricted by the
                // placement flag.
                if (!Outdated || !Anywhere)
                    return string.Empty;
                return StringTable.GetString66();
            }
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Negative input counts as zero; 100 mm gives 1.5 * 10 = 15 px, while 400 mm gives 30 px,
        /// which is capped at 27 px (reached at 324 mm).
        /// </summary>
        public static double ClearancePixels(double t) { return Math.Min(ClearPxMax, ClearPxPerRootMm * Math.Sqrt(Math.Max(0.0, t))); }
        /// <summary>
        /// Pixels are clamped to 0..27, divided by 1.5 and squared; 15 px gives 10 and then 100 mm,
        /// and the result never exceeds 324 mm.
        /// </summary>
        public static double ClearanceMmFromPixels(double t) { double w = Math.Max(0.0, Math.Min(ClearPxMax, t)) / ClearPxPerRootMm; return w * w; }
        /// <summary>
        /// The object's size in pixels plus twice the clearance pixels, where the clearance is the
        /// larger of s and half the gap between f and t; pipe 150, s 50, f 400 gives max(50, 125) =
        /// 125 mm, about 16.8 px, so the cube is about 21 + 33.5 = 54.5 px.
        /// </summary>
        static double CubePixels(double t, double s, double f) { return t * TracePxPerMm + 2.0 * ClearancePixels(Math.Max(s, (f - t) / 2.0)); }
        /// <summary>
        /// t is a handle's x in pixels measured from the pipe's right edge at 80.5; t 95.5 gives 15
        /// px, which is 100 mm, rounded to a multiple of 5.
        /// </summary>
        public static double RoundedClearanceMm(double t) { double c = ClearanceMmFromPixels(t - PipeX - PipeRadius); return Math.Min(1000.0, Math.Round(c / 5.0) * 5.0); }
        /// <summary>
        /// Same handle mapping, expressed as a total size: t 95.5 gives 150 + 2 * 100 = 350 mm,
        /// rounded to a multiple of 10.
        /// </summary>
        public static double RoundedPipeSizeMm(double t) { double c = PipeMm + 2.0 * ClearanceMmFromPixels(t - PipeX - PipeRadius); return Math.Min(2000.0, Math.Round(c / 10.0) * 10.0); }
        bool _found;
        double _foundClearance, _foundMin;
        bool _foundRound;
        /// <summary>
        /// Nothing here clears _found, so once set the baseline comparison stays active.
        /// </summary>
        public void StoreFoundState(double clearance, double minSize, bool round) { _found = true; _foundClearance = clearance; _foundMin = minSize; _foundRound = round; }
        /// <summary>
        /// f is the clearance in mm, V the minimum size in mm and R the round flag; the placement
        /// is treated as anywhere when either flag is set.
        /// </summary>
        public void ApplyDimensions(double f, double V, bool R, bool anywhere, bool anywhereOverride) {
            Round = R;
            Anywhere = anywhere || anywhereOverride;
            CubeSize = CubePixels(PipeMm, f, V);
            // True when the minimum size exceeds the pipe plus clearance on both sides; with f 50
            // that threshold is 250, so V 400 sets it.
            PipeMin = V > PipeMm + 2.0 * f;
            DuctCubeW = CubePixels(DuctWidthMm, f, V);
            DuctCubeH = CubePixels(DuctHeightMm, f, V);
            DuctMinW = V > DuctWidthMm + 2.0 * f;
            DuctMinH = V > DuctHeightMm + 2.0 * f;
            ClearEnd = PipeX + PipeRadius + ClearancePixels(f);
            ClearDimPoints = new PointCollection { new System.Windows.Point(PipeX + PipeRadius, CenterY), new System.Windows.Point(ClearEnd, CenterY) };
            SizeDimPoints = new PointCollection { new System.Windows.Point(CubeLeft, CubeBottom), new System.Windows.Point(CubeRight, CubeBottom) };
            // Inputs are compared with a 1e-6 tolerance, so tiny floating-point differences do not
            // mark the diagram outdated.
            Outdated = _found && (Math.Abs(_foundClearance - f) > 1e-6
                || Math.Abs(_foundMin - V) > 1e-6
                || _foundRound != R);
            _wasRound = _foundRound;
            // Without a baseline the old shapes have zero size.
            WasCubeSize = _found ? CubePixels(PipeMm, _foundClearance, _foundMin) : 0.0;
            WasDuctW = _found ? CubePixels(DuctWidthMm, _foundClearance, _foundMin) : 0.0;
            WasDuctH = _found ? CubePixels(DuctHeightMm, _foundClearance, _foundMin) : 0.0;
            // The restricted caption wins; otherwise the minimum size is added only when it
            // governs one of the three sizes.
            if (!Anywhere)
                Caption = StringTable.GetString67();
            else if (PipeMin || DuctMinW || DuctMinH)
                Caption = StringTable.GetString68() + C(f) + StringTable.GetString69() + C(V) + StringTable.GetString60();
            else
                Caption = StringTable.GetString68() + C(f) + StringTable.GetString60();
            // An empty property name tells WPF bindings that all properties changed, so every
            // derived getter is re-read.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(string.Empty));
        }
        /// <summary>
        /// Rounds to whole millimetres and formats with the current culture.
        /// </summary>
        static string C(double m) { return Math.Round(m).ToString(System.Globalization.CultureInfo.CurrentCulture); }
    }
}
