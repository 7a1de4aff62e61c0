// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Document.Export draws nothing: it checks the views, writes a small stand-in file in their place (a "%PDF"
// header, or a DWG/DXF text line, then the sheets' numbers and names) and records what was exported in
// `Document.Exports`. DWG setups are elements: `doc.Add(new ExportDWGSettings { Name = ... })`; the active one is
// `doc.ActiveExportDWGSettings` (host-side set-up).
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ExportPaperFormat
    {
        Default,
    }

    public enum PaperPlacementType
    {
        Center,
        Margins,
    }

    public enum ColorDepthType
    {
        BlackLine,
        GrayScale,
        Color,
    }

    public enum RasterQualityType
    {
        Low,
        Medium,
        High,
        Presentation,
    }

    public enum ZoomType
    {
        FitToPage,
        Zoom,
    }

    public enum ACADVersion
    {
        Default,
        R2007,
        R2010,
        R2013,
        R2018,
    }

    public class PDFExportOptions
    {
        public ExportPaperFormat PaperFormat { get; set; }
        public PaperPlacementType PaperPlacement { get; set; }
        public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;
        public RasterQualityType RasterQuality { get; set; } = RasterQualityType.High;
        public bool AlwaysUseRaster { get; set; }
        public bool HideCropBoundaries { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideReferencePlane { get; set; }
        public bool HideUnreferencedViewTags { get; set; }
        public bool MaskCoincidentLines { get; set; }
        public bool ViewLinksInBlue { get; set; }
        public bool ReplaceHalftoneWithThinLines { get; set; }
        public ZoomType ZoomType { get; set; }
        public int ZoomPercentage { get; set; } = 100;

        /// <summary>True: all views in one file named FileName; false: a file per view, named after it.</summary>
        public bool Combine { get; set; }
        public string FileName { get; set; } = string.Empty;
    }

    public class DWGExportOptions
    {
        public bool MergedViews { get; set; }
        public ACADVersion FileVersion { get; set; } = ACADVersion.Default;
    }

    public class DXFExportOptions
    {
        public ACADVersion FileVersion { get; set; } = ACADVersion.Default;
    }

    /// <summary>A named DWG/DXF export setup of the document.</summary>
    public class ExportDWGSettings : Element
    {
        /// <summary>Host-side set-up: the options the setup holds.</summary>
        public DWGExportOptions Dwg { get; set; } = new DWGExportOptions();
        public DXFExportOptions Dxf { get; set; } = new DXFExportOptions();

        public static IList<string> ListNames(Document document) =>
            document.Elements.OfType<ExportDWGSettings>().Select(s => s.Name).ToList();

        public static ExportDWGSettings FindByName(Document document, string name) =>
            document.Elements.OfType<ExportDWGSettings>().FirstOrDefault(s => s.Name == name);

        public static ExportDWGSettings GetActivePredefinedSettings(Document document) => document.ActiveExportDWGSettings;

        // Copies, so that the caller's changes don't reach the setup.
        public DWGExportOptions GetDWGExportOptions() => new DWGExportOptions { MergedViews = Dwg.MergedViews, FileVersion = Dwg.FileVersion };

        public DXFExportOptions GetDXFExportOptions() => new DXFExportOptions { FileVersion = Dxf.FileVersion };
    }

    /// <summary>What one Document.Export call wrote.</summary>
    public class ExportRecord
    {
        public string Path { get; set; }
        public List<ElementId> ViewIds { get; set; }
        public object Options { get; set; }
    }

    public partial class Document
    {
        public ExportDWGSettings ActiveExportDWGSettings { get; set; }

        /// <summary>Host-side: every file written by Export, in order.</summary>
        public List<ExportRecord> Exports { get; } = new List<ExportRecord>();

        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            List<View> views = ViewsOf(folder, viewIds);
            if (options.Combine)
            {
                Write(folder, options.FileName + ".pdf", "%PDF-1.7", views, options);
            }
            else
            {
                views.ForEach(v => Write(folder, v.Name + ".pdf", "%PDF-1.7", new List<View> { v }, options));
            }

            return true;
        }

        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
        {
            Write(folder, name + ".dwg", "DWG " + options.FileVersion, ViewsOf(folder, views), options);
            return true;
        }

        public bool Export(string folder, string name, ICollection<ElementId> views, DXFExportOptions options)
        {
            Write(folder, name + ".dxf", "DXF " + options.FileVersion, ViewsOf(folder, views), options);
            return true;
        }

        // As in Revit, a missing folder or an id that is no view of this document is refused.
        private List<View> ViewsOf(string folder, ICollection<ElementId> ids)
        {
            if (!Directory.Exists(folder))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The folder " + folder + " does not exist.");
            }

            List<View> views = ids.Select(id => GetElement(id) as View).ToList();
            if (views.Count == 0 || views.Any(v => v == null))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The views to export are not views of this document.");
            }

            return views;
        }

        private void Write(string folder, string file, string header, List<View> views, object options)
        {
            string path = Path.Combine(folder, file);
            File.WriteAllLines(path, new[] { header }.Concat(views.Select(v => (v as ViewSheet)?.SheetNumber + " " + v.Name)));
            Exports.Add(new ExportRecord { Path = path, ViewIds = views.Select(v => v.Id).ToList(), Options = options });
        }
    }
}
