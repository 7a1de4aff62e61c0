using System;
using System.Collections.Generic;
using PageOrientation = Export.Core.PageOrientation;

namespace AlraDex.SheetExport.Models
{
    /// <summary>Формат листа по ГОСТ 2.301 / ANSI / ARCH. Ориентация — параметр печати, не часть формата: лист отдаёт один формат, а выводить приходится и в книжке, и в альбоме.</summary>
    public sealed class PaperFormat
    {
        /// <summary>
        /// ANSI and ARCH sizes below are given in inches times this factor to get millimetres.
        /// </summary>
        private const double Inch = 25.4;

        // Размеры в мм; ANSI и ARCH пересчитаны из дюймов.
        public static readonly IReadOnlyList<PaperFormat> Standard = new List<PaperFormat>
        {
            new PaperFormat("A0", 841, 1189), new PaperFormat("A1", 594, 841),
            new PaperFormat("A2", 420, 594), new PaperFormat("A3", 297, 420), new PaperFormat("A4", 210, 297),
            new PaperFormat("ANSI A", 8.5 * Inch, 11 * Inch), new PaperFormat("ANSI B", 11 * Inch, 17 * Inch),
            new PaperFormat("ANSI C", 17 * Inch, 22 * Inch), new PaperFormat("ANSI D", 22 * Inch, 34 * Inch),
            new PaperFormat("ANSI E", 34 * Inch, 44 * Inch),
            new PaperFormat("ARCH A", 9 * Inch, 12 * Inch), new PaperFormat("ARCH B", 12 * Inch, 18 * Inch),
            new PaperFormat("ARCH C", 18 * Inch, 24 * Inch), new PaperFormat("ARCH D", 24 * Inch, 36 * Inch),
            new PaperFormat("ARCH E", 36 * Inch, 48 * Inch), new PaperFormat("ARCH E1", 30 * Inch, 42 * Inch),
        };

        public string Name { get; }
        public double WidthMm { get; }
        public double HeightMm { get; }

        public PaperFormat(string name, double widthMm, double heightMm)
        {
            Name = name; WidthMm = widthMm; HeightMm = heightMm;
        }

        /// <summary>Поиск формата по габаритам в любой ориентации. null — нестандартный лист, ориентацию пользователь выберет вручную.</summary>
        public static PaperFormat Match(double widthMm, double heightMm, out PageOrientation orientation, double tolMm = 3.0)
        {
            // Square sizes count as landscape.
            orientation = widthMm >= heightMm ? PageOrientation.Landscape : PageOrientation.Portrait;
            // Comparing the short side with the format width and the long side with its height
            // matches either orientation, e.g. 420x297 gives A3 landscape.
            double lo = Math.Min(widthMm, heightMm), hi = Math.Max(widthMm, heightMm);
            foreach (PaperFormat f in Standard)
            {
                // First match within the tolerance wins, so list order decides between formats
                // whose sizes fall within 3 mm of each other.
                if (Math.Abs(lo - f.WidthMm) <= tolMm && Math.Abs(hi - f.HeightMm) <= tolMm) return f;
            }
            return null;
        }

        public override string ToString() { return Name; }
    }
}
