using AlraDex.RoomFinish.Models;

namespace AlraDex.RoomFinish.ViewModels
{
    /// <summary>
    /// Где что лежит на картинке схемы отделки.
    ///
    /// Высоты — в пикселях картинки схемы.
    /// </summary>
    public static class FinishSchemeLayout
    {
        public const double RoomTopY = 30;
        public const double LevelY = 126;
        public const double SlabTopY = 132;
        public const double SlabBottomY = 20;

        /// <summary>
        /// Миллиметров отступа на один пиксель. По ней считаются и смещение
        /// верхней грани пола выше уровня, и смещение плинтуса.
        /// </summary>
        public const double MmPerPx = 20;

        public const double MaxOffsetPx = 22;
        public const double PlinthWidth = 8;
        public const double PlinthHeight = 14;
        public const double PlinthLeftX = 42;
        public const double PlinthRightX = 190;
        public const double PlinthLabelLeft = 53;

        public static double OffsetPx(double mm)
        {
            // Converts millimetres to pixels and clamps the result to ±MaxOffsetPx. For example,
            // 300 mm gives 15 px, while 1000 mm gives 50 px, which is cut to 22.
            return System.Math.Max(-MaxOffsetPx, System.Math.Min(MaxOffsetPx, mm / MmPerPx));
        }

        /// <summary>Верхняя грань пола слоя на высоте floorMm над уровнем.</summary>
        public static double FloorTopY(double floorMm)
        {
            // Picture Y grows downward, so a floor above the level gets a smaller Y than LevelY.
            return LevelY - OffsetPx(floorMm);
        }

        /// <summary>Низ плинтуса: он встаёт на чистый пол.</summary>
        public static double PlinthBottomY(double floorMm, bool floorOn)
        {
            // The plinth base follows the same clamped offset as the floor, so it always sits on
            // the drawn floor.
            return LevelY - OffsetPx(Planning.OffsetMath.IfEnabled(floorOn, floorMm));
        }

        public static double PlinthTopY(double floorMm, bool floorOn)
        {
            // The plinth rises PlinthHeight pixels upward from its base, which means subtracting
            // from Y.
            return PlinthBottomY(floorMm, floorOn) - PlinthHeight;
        }

        public static double PlinthLabelTop(double floorMm, bool floorOn)
        {
            return PlinthTopY(floorMm, floorOn) + 1;
        }
    }
}
