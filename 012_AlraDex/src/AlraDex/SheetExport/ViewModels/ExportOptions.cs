/*
 * Supplies the choice lists for the sheet export settings. Each method builds a new List of Option
 * entries, each made from an enum value (or, for DWG versions, a plain string) and its Russian
 * label. Because every call builds a fresh list, each caller gets its own copy and can change it
 * without affecting another caller's. The lists keep the order in which the entries are written
 * here.
 */
using System.Collections.Generic;
using AlraDex.SheetExport.Models;

namespace AlraDex.SheetExport.ViewModels
{
    public static class ExportOptions
    {
        /// <summary>
        /// A fixed label held as a constant, unlike the lists below, which are rebuilt on each
        /// call.
        /// </summary>
        public const string ActiveDwgSetup = "Активная настройка";

        public static List<Option<ExportMethod>> Methods() => new List<Option<ExportMethod>>
        {
            new Option<ExportMethod>(ExportMethod.Native,  "Нативный экспорт"),
            new Option<ExportMethod>(ExportMethod.Printer, "Через принтер (Adobe PDF)")
        };

        public static List<Option<ColorMode>> Colors() => new List<Option<ColorMode>>
        {
            new Option<ColorMode>(ColorMode.Color,     "Цветной"),
            new Option<ColorMode>(ColorMode.BlackWhite,"Чёрно-белый"),
            new Option<ColorMode>(ColorMode.GrayScale, "Оттенки серого")
        };

        /// <summary>
        /// Unlike Colors, the type is nullable. The null entry, labelled as taken from the
        /// settings, stands for no override, and the three colour modes follow it with shorter
        /// labels.
        /// </summary>
        public static List<Option<ColorMode?>> ColorOverrides() => new List<Option<ColorMode?>>
        {
            new Option<ColorMode?>(null,               "Из настроек"),
            new Option<ColorMode?>(ColorMode.Color,     "Цвет"),
            new Option<ColorMode?>(ColorMode.BlackWhite,"ЧБ"),
            new Option<ColorMode?>(ColorMode.GrayScale, "Серый")
        };

        public static List<Option<RasterQuality>> Raster() => new List<Option<RasterQuality>>
        {
            new Option<RasterQuality>(RasterQuality.Low,          "Низкое"),
            new Option<RasterQuality>(RasterQuality.Medium,       "Среднее"),
            new Option<RasterQuality>(RasterQuality.High,         "Высокое"),
            new Option<RasterQuality>(RasterQuality.Presentation, "Презентационное")
        };

        public static List<Option<GraphicsProcessing>> Graphics() => new List<Option<GraphicsProcessing>>
        {
            new Option<GraphicsProcessing>(GraphicsProcessing.Vector, "Векторная"),
            new Option<GraphicsProcessing>(GraphicsProcessing.Raster, "Растровая")
        };

        public static List<Option<FitMode>> Fit() => new List<Option<FitMode>>
        {
            new Option<FitMode>(FitMode.FitToPage, "Вписать в лист"),
            new Option<FitMode>(FitMode.Zoom,      "Масштаб, %")
        };

        public static List<Option<Placement>> Placements() => new List<Option<Placement>>
        {
            new Option<Placement>(Placement.Center,      "По центру"),
            new Option<Placement>(Placement.OffsetMargin,"От угла (поля)")
        };

        /// <summary>
        /// DWG version choices are plain strings rather than enum options, with Default first and
        /// the rest ordered from newest to oldest release.
        /// </summary>
        public static List<string> DwgVersions() => new List<string>
        { "Default", "R2018", "R2013", "R2010", "R2007" };
    }
}
