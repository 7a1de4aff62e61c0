/*
 * Writes the export settings into Revit's in-session print setup and stores them as a named
 * temporary print setting, all inside one transaction, then applies the PrintManager. Apply
 * switches to the in-session setting, deletes any earlier setting with the temporary name, fills
 * PrintParameters, saves under that name, regenerates and makes the saved setting current. A
 * failed commit throws InvalidOperationException carrying Revit's reason, so callers receive it as
 * an exception.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core;
using AlraDex.SheetExport.Models;
using PageOrientation = Export.Core.PageOrientation;

namespace AlraDex.SheetExport.Services
{
    /// <summary>
    /// Сборка сеанса печати поверх системного принтера: формат бумаги, ориентация, цвет,
    /// качество растра, скрытые линии, зум с вписыванием, расположение, дополнительные параметры.
    /// Всё пишем в сеанс и сохраняем как временный набор настроек печати в одной транзакции.
    /// </summary>
    public static class PrintParametersApplier
    {
        /// <summary>
        /// Name of the temporary setting; every Apply call deletes it and saves it again.
        /// </summary>
        private const string TempName = "RSE_Temp";

        public static void Apply(Document doc, PrintManager pm, ExportSettings s, PaperSize paper, PageOrientation orientation)
        {
            using (Transaction t = ApiContext.Begin(doc, "Sheet Exporter: print setup"))
            {
                PrintSetup setup = pm.PrintSetup;
                // Переключаемся на сеанс, чтобы не править последний сохранённый набор настроек
                setup.CurrentPrintSetting = setup.InSession;

                // SaveAs падает, если сеанс уже называется так же — временный сеанс удаляем в транзакции до него.
                DeleteSettingByName(doc, TempName);
                PrintParameters p = setup.InSession.PrintParameters;
                // A null paper keeps whatever paper size the session already has.
                if (paper != null) p.PaperSize = paper;
                p.PageOrientation = orientation == PageOrientation.Landscape ? PageOrientationType.Landscape : PageOrientationType.Portrait;
                // Any color mode other than BlackWhite or GrayScale prints in color, and any
                // raster value other than Low, Medium or Presentation becomes High.
                p.ColorDepth = s.Color == ColorMode.BlackWhite ? ColorDepthType.BlackLine
                             : s.Color == ColorMode.GrayScale ? ColorDepthType.GrayScale
                             : ColorDepthType.Color;
                p.RasterQuality = s.Raster == RasterQuality.Low ? RasterQualityType.Low
                                : s.Raster == RasterQuality.Medium ? RasterQualityType.Medium
                                : s.Raster == RasterQuality.Presentation ? RasterQualityType.Presentation
                                : RasterQualityType.High;
                p.HiddenLineViews = s.Graphics == GraphicsProcessing.Raster ? HiddenLineViewsType.RasterProcessing : HiddenLineViewsType.VectorProcessing;
                p.HideScopeBoxes = s.HideScopeBoxes;
                p.HideCropBoundaries = s.HideCropBoundaries;
                p.HideReforWorkPlanes = s.HideRefWorkPlanes;
                p.HideUnreferencedViewTags = s.HideUnreferencedViewTags;
                p.ViewLinksinBlue = s.ViewLinksInBlue;
                p.MaskCoincidentLines = s.MaskCoincidentLines;
                p.ReplaceHalftoneWithThinLines = s.ReplaceHalftoneWithThinLines;
                if (s.Fit == FitMode.Zoom)
                {
                    p.ZoomType = ZoomType.Zoom;
                    // Clamped to 1..1000 percent: 0 becomes 1, 1500 becomes 1000, and 75 stays 75.
                    p.Zoom = Math.Min(1000, Math.Max(1, s.ZoomPercent));
                }
                else
                {
                    p.ZoomType = ZoomType.FitToPage;
                }
                if (s.Placement == Placement.Center)
                {
                    p.PaperPlacement = PaperPlacementType.Center;
                }
                else
                {
                    // Every placement other than Center uses margins with no margin.
                    p.PaperPlacement = PaperPlacementType.Margins;
                    p.MarginType = MarginType.NoMargin;
                }

                setup.SaveAs(TempName);
                // Regenerate runs before the lookup; if the saved setting is not found, the
                // in-session setting stays current.
                doc.Regenerate();
                PrintSetting saved = FindSettingByName(doc, TempName);
                if (saved != null) setup.CurrentPrintSetting = saved;
                string failure;
                if (!ApiContext.Commit(t, out failure))
                    throw new InvalidOperationException(ApiContext.RolledBack("Revit не принял настройки печати.", failure));
            }
            // Applied after the transaction has closed, so the PrintManager picks up the committed
            // setting.
            pm.Apply();
        }

        private static PrintSetting FindSettingByName(Document doc, string name)
        {
            // The name must match exactly, including case, and the first match wins.
            return new FilteredElementCollector(doc).OfClass(typeof(PrintSetting))
                .Cast<PrintSetting>().FirstOrDefault(ps => ps.Name == name);
        }

        private static void DeleteSettingByName(Document doc, string name)
        {
            // Ids are copied into a list before deleting, and each failed delete is ignored so the
            // remaining matches are still tried.
            foreach (ElementId id in new FilteredElementCollector(doc).OfClass(typeof(PrintSetting))
                .Cast<PrintSetting>().Where(ps => ps.Name == name).Select(ps => ps.Id).ToList())
            {
                try { doc.Delete(id); } catch { }
            }
        }
    }
}
