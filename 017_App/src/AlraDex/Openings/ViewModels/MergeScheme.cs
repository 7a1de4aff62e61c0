using System;
using System.ComponentModel;
using System.Globalization;
using AlraDex.Core.Views;

namespace AlraDex.Openings.ViewModels
{
    /// <summary>
    /// Схема объединения: три кубика, каждый обведён ореолом на половину
    /// расстояния соседства, и какие ореолы налезли друг на друга, те и свяжутся.
    /// Пользователь берёт ручку за край ореола первого кубика и тянет: цифра в окне
    /// меняется вместе с картинкой.
    ///
    /// Три состояния: слияния нет; сливаются первые два кубика; три слипаются цепочкой.
    /// </summary>
    public sealed class MergeScheme : INotifyPropertyChanged
    {
        // Схема условная: миллиметры, понятные пользователю, переводятся в пиксели схемы.
        public const double PxPerMm = 0.3;

        // Правый край первого кубика на схеме, px.
        public const double Cube1Right = 46;

        // Расстояния, при которых сливаются первые два и все три кубика, и предел ручки, мм.
        public const double Gap12 = 60, Gap23 = 180, GapMax = 240;

        // Наибольшее расстояние, которое принимается из окна, мм.
        public const double GapLimit = 10000;

        /// <summary>Разбор числа из окна. Минус, пустое и больше предела не принимаются.</summary>
        public static double? ParseGap(string text)
        {
            // A comma is turned into a dot so both decimal separators work: "12,5" parses as 12.5.
            double raw;
            if (!double.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out raw)) return null;
            // NaN and infinity pass TryParse with Float, so they are rejected explicitly along
            // with negatives and values above GapLimit.
            if (double.IsNaN(raw) || double.IsInfinity(raw) || raw < 0 || raw > GapLimit) return null;
            return raw;
        }

        /// <summary>Дрег ручки пишет на экран такую цифру, чтобы картинка встала как ведут.</summary>
        public static double GapAt(double canvasX)
        {
            // ручка стоит ровно на границе ореола кубика 1
            double gapPx = (canvasX - Cube1Right) * 2 / PxPerMm;
            // The handle range is clamped to 0…GapMax; 240 mm is the largest gap the scheme can
            // show.
            gapPx = Math.Max(0, Math.Min(GapMax, gapPx));
            // Snaps to 5 mm steps: canvasX 55 gives (55 − 46) × 2 / 0.3 = 60 mm. Math.Round rounds
            // halves to even.
            return Math.Round(gapPx / 5) * 5;
        }

        private int _merged;

        /// <summary>Сколько кубиков схемы сольётся: ни одного, два или все три.</summary>
        public int Merged { get { return _merged; } private set { _merged = value; } }

        private bool _fromSelection;

        /// <summary>Выделены кубики, на остальных слияние не смотрит, так и сказано в подписи.</summary>
        public bool FromSelection { get { return _fromSelection; } private set { _fromSelection = value; } }

        private bool _rejected;

        /// <summary>Число из окна не принято.</summary>
        public bool Rejected { get { return _rejected; } private set { _rejected = value; } }

        private double _halo;

        /// <summary>Половина дистанции соседства в пикселях схемы: каждый кубик обведён
        /// ореолом на эту величину. Ноль, если число не разобрали.</summary>
        public double Halo { get { return _halo; } private set { _halo = value; } }

        /// <summary>
        /// The halo grows by Halo on each side of the 22 px cube.
        /// </summary>
        public double HaloSize { get { return 22 + 2 * Halo; } }

        public double HaloTop { get { return 84 - Halo; } }

        /// <summary>
        /// Left edges shift left by Halo so each halo stays centred on its cube.
        /// </summary>
        public double Halo1Left { get { return 24 - Halo; } }

        public double Halo2Left { get { return 64 - Halo; } }

        public double Halo3Left { get { return 140 - Halo; } }

        // Ручка за правый край ореола кубика 1: схема запрашивает значение, а не просто показывает.
        public double HandleLeft { get { return Cube1Right + Halo - 6; } }

        /// <summary>
        /// Merged is only ever 0, 2 or 3, so any non-zero value includes the first two cubes.
        /// </summary>
        public SchemeMark Cube1Mark
        { get { return Merged > 0 ? SchemeMark.Kept : SchemeMark.None; } }

        public SchemeMark Cube2Mark
        { get { return Merged > 0 ? SchemeMark.Removed : SchemeMark.None; } }

        public SchemeMark Cube3Mark
        { get { return Merged > 2 ? SchemeMark.Removed : SchemeMark.None; } }

        /// <summary>Ореолы видны, пока число принято.</summary>
        public bool HalosVisible { get { return !Rejected; } }

        /// <summary>При работе по выделению ореол третьего кубика не показывается.</summary>
        public bool Halo3Visible { get { return !FromSelection && !Rejected; } }

        public bool MergeVisible { get { return Merged > 0; } }

        /// <summary>
        /// Width of the merge outline: 68 px spans two cubes, 144 px spans all three.
        /// </summary>
        public double MergeWidth { get { return Merged > 2 ? 144 : 68; } }

        /// <summary>Подпись зависит от выделения и от того, налез ли хоть один ореол.</summary>
        public string Caption
        {
            get
            {
                if (Rejected)
                    return "Число не принято: нужно от 0 до " + GapLimit.ToString(CultureInfo.InvariantCulture) + " мм";
                if (FromSelection)
                    return Merged > 0
                        ? "Выделенные сольются, остальные не тронуты"
                        : "Выделенные дальше расстояния соседства";
                if (Merged > 2) return "Цепочка: три кубика станут одним";
                if (Merged > 0) return "Первые два станут одним";
                return "Ореолы не касаются: слияния нет";
            }
        }

        public void Update(double? gapMm, bool fromSelection)
        {
            // A rejected number draws as zero so the shapes stay at their base positions.
            double gap = gapMm ?? 0;

            Rejected = !gapMm.HasValue;

            FromSelection = fromSelection;
            // Capped at GapMax so the drawing stays within the canvas: 240 mm gives a 36 px halo.
            Halo = Math.Min(gap, GapMax) / 2 * PxPerMm;
            // With a selection the third cube is treated as not selected, so at most two merge.
            Merged = gap < Gap12 ? 0 : (fromSelection || gap < Gap23 ? 2 : 3);

            // An empty property name tells WPF that every property may have changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
