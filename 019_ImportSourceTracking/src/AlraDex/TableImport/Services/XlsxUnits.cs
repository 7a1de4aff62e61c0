using System;
using Autodesk.Revit.DB;
using AlraDex.Core.Xlsx;

namespace AlraDex.TableImport.Services
{
    /// <summary>
    /// Перевод единиц Excel в единицы модели.
    /// </summary>
    /// <remarks>
    /// 1 пункт Excel = 1/72 дюйма. Ширина колонки Excel задаётся в символах,
    /// 7 пикселей на символ при 96 dpi.
    /// </remarks>
    public static class XlsxUnits
    {
        // ширина символа в пикселях при 96 dpi
        private const double CharPx = 7.0;

        private const double MmPerPx = 25.4 / 96;      // мм на пиксель при 96 dpi
        private const double MmPerPt = 25.4 / 72;      // мм на пункт Excel

        /// <summary>Ширина колонки в миллиметрах по ширине в символах.</summary>
        public static double ColumnWidthMm(double chars)
        {
            return ColumnWidthPx(chars) * MmPerPx;
        }

        /// <summary>
        /// Ширина колонки Excel в пикселях по ширине в символах, с округлением до целого пикселя.
        /// </summary>
        public static double ColumnWidthPx(double chars)
        {
            if (chars <= 0) return 0;
            // Rounding follows Excel's pixel formula. Example: 8.43 characters gives
            // truncate((2158.08 + 18) / 256 × 7) = 59 px, about 15.6 mm.
            return Math.Truncate((256.0 * chars + Math.Truncate(128.0 / 7.0)) / 256.0 * 7.0);
        }

        /// <summary>Высота строки Excel в миллиметрах.</summary>
        public static double RowHeightMm(double points)
        {
            return points * MmPerPt;
        }

        /// <summary>
        /// Размер шрифта в пунктах, записываемый в стиль ячейки Revit: записывается без перевода.
        /// </summary>
        public static double FontSizeForRevit(double points)
        {
            return points;
        }

        /// <summary>Миллиметры в единицы модели (футы).</summary>
        public static double MmToFeet(double mm)
        {
            return UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);
        }

        public static double FeetToMm(double feet)
        {
            return UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);
        }

        /// <summary>
        /// Цвет Excel в цвет Revit; null, если цвет не задан.
        /// </summary>
        public static Color ToRevit(XlsxColor c)
        {
            // An unset colour returns null so callers can choose their own default.
            if (!c.HasValue) return null;
            return new Color(c.R, c.G, c.B);
        }
    }
}
