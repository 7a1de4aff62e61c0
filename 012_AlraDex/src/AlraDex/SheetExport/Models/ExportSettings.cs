using System.Collections.Generic;
using System.Linq;

namespace AlraDex.SheetExport.Models
{
    /// <summary>
    /// Everything the export window sets, stored as XML in profiles and settings files.
    /// </summary>
    public class ExportSettings
    {
        public string OutputFolder { get; set; }
        public string PrinterName { get; set; }
        public ExportMethod Method { get; set; }
        public OutputMode OutputMode { get; set; }

        public bool ExportPdf { get; set; } = true;
        public bool ExportCombinedPdf { get; set; }
        public bool ExportDwg { get; set; }
        public bool ExportDxf { get; set; }

        /// <summary>Empty: the document's active predefined DWG setup.</summary>
        public string DwgSetupName { get; set; } = string.Empty;
        public string DwgVersion { get; set; } = "Default";
        public bool DwgExportViewsAsExternalRefs { get; set; }
        public bool DeletePcpFiles { get; set; }

        public bool SubfolderByDocument { get; set; }
        public bool SubfolderByDate { get; set; }
        public bool SubfolderByFormat { get; set; }
        public string FileNameTemplate { get; set; } = "{number} - {name}";

        public ColorMode Color { get; set; }
        public RasterQuality Raster { get; set; } = RasterQuality.High;
        public GraphicsProcessing Graphics { get; set; }
        public FitMode Fit { get; set; }
        public int ZoomPercent { get; set; } = 100;
        public Placement Placement { get; set; }

        public bool HideScopeBoxes { get; set; } = true;
        public bool HideCropBoundaries { get; set; } = true;
        public bool HideRefWorkPlanes { get; set; } = true;
        public bool HideUnreferencedViewTags { get; set; } = true;
        public bool ViewLinksInBlue { get; set; }
        public bool MaskCoincidentLines { get; set; }
        public bool ReplaceHalftoneWithThinLines { get; set; }

        /// <summary>Minutes to wait for each sheet after the first one from the PDF printer.</summary>
        public int PdfTimeoutMinutes { get; set; } = 5;

        /// <summary>Comma- or semicolon-separated title block family/type substrings to ignore.</summary>
        public string TitleBlockExclusions { get; set; } = string.Empty;

        public bool BwColorExceptions { get; set; }
        public bool BwKeepRasterColor { get; set; }
        public string BwColorExceptionNames { get; set; } = string.Empty;

        public OpenFolderMode OpenFolder { get; set; }

        /// <summary>Whether SheetStates holds the sheets' marks, colour overrides and paper.</summary>
        public bool HasSessionSnapshot { get; set; }
        public List<SheetSession> SheetStates { get; set; } = new List<SheetSession>();

        /// <summary>Takes every value of other; the sheet states are copied into a list of their own.</summary>
        public void CopyFrom(ExportSettings other)
        {
            if (other == null) return;
            foreach (var property in typeof(ExportSettings).GetProperties().Where(p => p.CanWrite))
                property.SetValue(this, property.GetValue(other));
            SheetStates = new List<SheetSession>(other.SheetStates ?? new List<SheetSession>());
        }
    }
}
