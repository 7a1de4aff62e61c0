using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using AlraDex.Core.Views;

namespace AlraDex.Openings.ViewModels
{
    /// <summary>
    /// Схема проёма: трасса, запас и итоговый кубик.
    ///
    /// Трасса (труба, Ø 150) и лоток (250 × 100) приведены к одному масштабу
    /// и стоят рядом как два варианта. Вокруг каждой рисуется кубик: трасса плюс
    /// запас с каждой стороны, не меньше минимального размера.
    ///
    /// Если настройки изменились после поиска, схема показывает и прежний размер,
    /// а подпись просит найти заново.
    /// </summary>
    public sealed class OpeningScheme : INotifyPropertyChanged
    {
        // Условные диаметр трубы и габариты лотка, мм.
        public const double PipeMm = 150;
        /// <summary>
        /// Only the drawing uses these sizes; they represent no real element.
        /// </summary>
        public const double DuctWidthMm = 250, DuctHeightMm = 100;
        public const double TracePxPerMm = 0.14;          // пикселей схемы на мм трассы

        /// <summary>
        /// 150 mm × 0.14 / 2 gives a 10.5 px radius.
        /// </summary>
        public static double PipeRadius { get { return PipeMm * TracePxPerMm / 2; } }

        // Центры трубы и лотка на схеме, px.
        public const double PipeX = 70, DuctX = 168, CenterY = 62;

        // Запас рисуется по квадратному корню: малые значения видны, большие упираются в предел.
        public static double ClearPx(double mm) { return Math.Min(ClearPxMax, ClearPxPerRootMm * Math.Sqrt(Math.Max(0, mm))); }

        /// <summary>
        /// Inverse of ClearPx: 15 px gives (15 / 1.5)² = 100 mm. Input is clamped to 0…ClearPxMax.
        /// </summary>
        public static double ClearMm(double px)
        {
            double r = Math.Max(0, Math.Min(ClearPxMax, px)) / ClearPxPerRootMm;
            return r * r;
        }
        /// <summary>
        /// 27 px is reached at (27 / 1.5)² = 324 mm; larger clearances draw the same.
        /// </summary>
        public const double ClearPxMax = 27;
        private const double ClearPxPerRootMm = 1.5;

        public const double SizeDimOffset = 8;

        /// <summary>Размер итогового кубика в пикселях схемы: трасса плюс запас с каждой стороны, не меньше минимума.</summary>
        private static double SidePx(double traceMm, double clearanceMm, double minMm)
        {
            // The minimum is spread over both sides: trace 150, clearance 50, minimum 400 uses
            // max(50, 125) = 125 mm per side.
            return traceMm * TracePxPerMm + 2 * ClearPx(Math.Max(clearanceMm, (minMm - traceMm) / 2));
        }

        public static double ClearanceAt(double canvasX)
        {
            // Handle distance from the pipe edge is converted to millimetres, snapped to 5 and
            // capped at 1000.
            return Math.Min(1000, Math.Round((ClearMm(canvasX - PipeX - PipeRadius)) / 5) * 5);
        }

        public static double MinSizeAt(double canvasX)
        {
            // Minimum is the pipe plus two clearances, snapped to 10 mm and capped at 2000.
            return Math.Min(2000, Math.Round((PipeMm + 2 * ClearMm(canvasX - PipeX - PipeRadius)) / 10) * 10);
        }

        // Позиции фигур и кубиков в пикселях схемы.
        public double PipeLeft { get { return PipeX - PipeRadius; } }
        public double PipeTop { get { return CenterY - PipeRadius; } }
        public double PipeSize { get { return 2 * PipeRadius; } }

        public double DuctW { get { return DuctWidthMm * TracePxPerMm; } }
        public double DuctH { get { return DuctHeightMm * TracePxPerMm; } }
        public double DuctLeft { get { return DuctX - DuctW / 2; } }
        public double DuctTop { get { return CenterY - DuctH / 2; } }

        private bool _round;
        /// <summary>Круглый или квадратный проём.</summary>
        public bool Round { get { return _round; } private set { _round = value; } }
        /// <summary>
        /// Exactly one of Round and Square is true at any time.
        /// </summary>
        public bool Square { get { return !Round; } }

        public double CubeSize { get; private set; }
        public double CubeLeft { get { return PipeX - CubeSize / 2; } }
        public double CubeTop { get { return CenterY - CubeSize / 2; } }
        public double CubeRight { get { return PipeX + CubeSize / 2; } }
        public double CubeBottom { get { return CenterY + CubeSize / 2; } }

        public double DuctCubeW { get; private set; }
        public double DuctCubeH { get; private set; }
        public double DuctCubeLeft { get { return DuctX - DuctCubeW / 2; } }
        public double DuctCubeTop { get { return CenterY - DuctCubeH / 2; } }
        public double DuctCubeRight { get { return DuctX + DuctCubeW / 2; } }
        public double DuctCubeBottom { get { return CenterY + DuctCubeH / 2; } }

        private bool _wasRound, _found;
        private double _foundClearance, _foundMin;
        private bool _foundRound;

        // Линии размеров запаса и кубика.
        public PointCollection ClearDimPoints { get; private set; }
        public PointCollection SizeDimPoints { get; private set; }
        // Минимум больше трассы с запасом с каждой стороны.
        public bool PipeMin { get; private set; }
        public bool DuctMinW { get; private set; }
        public bool DuctMinH { get; private set; }

        /// <summary>
        /// Конец размера запаса на схеме, px.
        /// </summary>
        public double ClearEnd { get; private set; }

        // Ручка запаса на конце размера
        public double ClearHandleLeft { get { return ClearEnd - 5; } }
        public double ClearHandleTop { get { return 55; } }

        // Ручка минимума у правого нижнего угла кубика
        public double MinHandleLeft { get { return CubeRight - 5; } }
        public double MinHandleTop { get { return CubeBottom + 8 - 7; } }
        /// <summary>
        /// When the minimum governs, the size line is drawn as a stroke rather than a dimension.
        /// </summary>
        public SchemeRole SizeDimRole { get { return PipeMin ? SchemeRole.Body : SchemeRole.Thin; } }

        public SchemeMark WallMark { get { return Anywhere ? SchemeMark.None : SchemeMark.Ghost; } }

        /// <summary>Настройки изменились после поиска: найденные размеры устарели.</summary>
        public bool Outdated { get; private set; }
        /// <summary>
        /// These are false unless the settings are outdated, so the old outline only appears after
        /// a change.
        /// </summary>
        public bool WasRound { get { return Outdated && _wasRound; } }
        public bool WasSquare { get { return Outdated && !_wasRound; } }
        /// <summary>Размер кубика при последнем поиске.</summary>
        public double WasCubeSize { get; private set; }
        public double WasCubeLeft { get { return PipeX - WasCubeSize / 2; } }
        public double WasCubeTop { get { return CenterY - WasCubeSize / 2; } }
        public double WasDuctW { get; private set; }
        public double WasDuctH { get; private set; }
        public double WasDuctLeft { get { return DuctX - WasDuctW / 2; } }
        public double WasDuctTop { get { return CenterY - WasDuctH / 2; } }
        public string Note { get { return Outdated && Anywhere ? "в списке старые размеры: найдите заново" : string.Empty; } }

        private bool _anywhere = true;
        /// <summary>Включен хоть один источник поиска.</summary>
        public bool Anywhere { get { return _anywhere; } private set { _anywhere = value; } }

        private string _caption = string.Empty;
        public string Caption { get { return _caption; } private set { _caption = value; } }
        // Запоминает настройки, с которыми прошёл поиск.
        public void Found(double clearanceMm, double minMm, bool round)
        {
            _found = true;
            _foundClearance = clearanceMm;
            _foundMin = minMm;
            _foundRound = round;
        }

        public void Update(double clearanceMm, double minMm, bool round, bool searchInLinks, bool searchInHost)
        {
            Round = round;
            Anywhere = searchInLinks || searchInHost;

            CubeSize = SidePx(PipeMm, clearanceMm, minMm);
            // Recorded separately so the caption can say the minimum governs: 400 > 150 + 2 × 50.
            PipeMin = minMm > PipeMm + 2 * clearanceMm;

            DuctCubeW = SidePx(DuctWidthMm, clearanceMm, minMm);
            DuctCubeH = SidePx(DuctHeightMm, clearanceMm, minMm);
            DuctMinW = minMm > DuctWidthMm + 2 * clearanceMm;
            DuctMinH = minMm > DuctHeightMm + 2 * clearanceMm;

            ClearEnd = PipeX + PipeRadius + ClearPx(clearanceMm);
            // Размер запаса: от края трубы до конца запаса.
            ClearDimPoints = new PointCollection(new[]
            {
                new Point(PipeX + PipeRadius, CenterY),
                new Point(ClearEnd, CenterY)
            });

            // Размер кубика по его нижней кромке.
            SizeDimPoints = new PointCollection(new[]
            {
                new Point(CubeLeft, CubeBottom),
                new Point(CubeRight, CubeBottom)
            });

            // A tolerance is used so round-tripping through text does not mark unchanged settings
            // as outdated.
            Outdated = _found
                && (Math.Abs(_foundClearance - clearanceMm) > 1e-6
                    || Math.Abs(_foundMin - minMm) > 1e-6
                    || _foundRound != round);
            _wasRound = _foundRound;
            // Old sizes use the same formula with the stored settings, so old and new outlines are
            // directly comparable.
            WasCubeSize = _found ? SidePx(PipeMm, _foundClearance, _foundMin) : 0;
            WasDuctW = _found ? SidePx(DuctWidthMm, _foundClearance, _foundMin) : 0;
            WasDuctH = _found ? SidePx(DuctHeightMm, _foundClearance, _foundMin) : 0;

            if (!Anywhere)
                Caption = "искать негде: включите связи или эту модель";
            else if (PipeMin || DuctMinW || DuctMinH)
                Caption = "запас " + Mm(clearanceMm) + " мм, держит минимум " + Mm(minMm) + " мм";
            else
                Caption = "запас " + Mm(clearanceMm) + " мм";

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }

        /// <summary>
        /// Uses the current culture because it is text for the user, not parsed back.
        /// </summary>
        private static string Mm(double mm) { return Math.Round(mm).ToString(CultureInfo.CurrentCulture); }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
