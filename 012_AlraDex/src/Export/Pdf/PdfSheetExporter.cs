/*
 * Two PDF export formats over a Revit document. PdfSheetExporter maps the add-in's ExportSettings
 * onto Revit's PDFExportOptions, translating color, raster quality, graphics processing,
 * visibility flags and zoom. TemporaryPdfExporter reports the same format name and has a helper
 * that removes files without raising errors.
 */
using System;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.SheetExport.Models;
using Export.Core;
using StringResources;

namespace Export.Pdf
{
    public class PdfSheetExporter : IExportFormat
    {
        private readonly Document _doc;
        public string FormatName { get { return StringPool.GetString156(); } }

        public PdfSheetExporter(Document doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// forceColor overrides the configured color mode; every other option comes from settings.
        /// </summary>
        private static PDFExportOptions BuildOptions(ExportSettings settings, bool forceColor)
        {
            PDFExportOptions options = new PDFExportOptions();
            // Paper format and placement are fixed here regardless of settings.
            options.PaperFormat = ExportPaperFormat.Default;
            options.PaperPlacement = PaperPlacementType.Center;
            options.ColorDepth = forceColor ? ColorDepthType.Color : ToColorDepth(settings.Color);
            // Low, Medium and Presentation map one to one; any other value, High included, falls
            // through to High.
            options.RasterQuality = (settings.Raster == AlraDex.SheetExport.Models.RasterQuality.Low
                ? RasterQualityType.Low
                : settings.Raster == AlraDex.SheetExport.Models.RasterQuality.Medium ? RasterQualityType.Medium
                : settings.Raster == AlraDex.SheetExport.Models.RasterQuality.Presentation ? RasterQualityType.Presentation : RasterQualityType.High);
            // Only the Raster processing mode forces raster output; any other mode leaves the flag
            // off.
            options.AlwaysUseRaster = settings.Graphics == GraphicsProcessing.Raster;
            options.HideCropBoundaries = settings.HideCropBoundaries;
            options.HideScopeBoxes = settings.HideScopeBoxes;
            options.HideReferencePlane = settings.HideRefWorkPlanes;
            options.HideUnreferencedViewTags = settings.HideUnreferencedViewTags;
            options.MaskCoincidentLines = settings.MaskCoincidentLines;
            options.ViewLinksInBlue = settings.ViewLinksInBlue;
            options.ReplaceHalftoneWithThinLines = settings.ReplaceHalftoneWithThinLines;
            if (settings.Fit == FitMode.Zoom)
            {
                options.ZoomType = ZoomType.Zoom;
                // The percentage is clamped to 1..1000, so 0 becomes 1 and 1500 becomes 1000.
                options.ZoomPercentage = System.Math.Min(1000, System.Math.Max(1, settings.ZoomPercent));
            }
            else
            {
                // Any fit mode other than Zoom fits the sheet to the page, and ZoomPercent is
                // ignored.
                options.ZoomType = ZoomType.FitToPage;
            }
            return options;
        }


        /// <summary>
        /// GrayScale and BlackWhite map to Revit's grayscale and black-line depths; any other mode
        /// gives full color.
        /// </summary>
        private static ColorDepthType ToColorDepth(ColorMode mode)
        {
            switch (mode)
            {
                case ColorMode.GrayScale: return ColorDepthType.GrayScale;
                case ColorMode.BlackWhite: return ColorDepthType.BlackLine;
                default: return ColorDepthType.Color;
            }
        }
    }

    public class TemporaryPdfExporter : IExportFormat
    {
        private readonly Document _doc;
        public string FormatName { get { return StringPool.GetString156(); } }

        public TemporaryPdfExporter(Document doc)
        {
            _doc = doc;
        }

        private static void DeleteQuietly(string path)
        {
            // A missing file and a failed delete are both ignored, so callers can clean up without
            // checking first.
            try { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); }
            catch { }
        }
    }
}
