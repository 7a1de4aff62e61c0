// Stand-in for Revit's API: a plain in-memory model, not Revit.
// The printers are the host's: set-up names them with their paper in `doc.PrintManager.Printers`. Submitting a
// print to file writes, in place of the driver's PDF, a small stand-in file: a "%PDF" header, the paper and
// orientation of the current print setting, then the printed sheets' numbers and names. Nothing is drawn.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum PrintRange
    {
        Current,
        Select,
    }

    public enum PageOrientationType
    {
        Portrait,
        Landscape,
    }

    public enum HiddenLineViewsType
    {
        VectorProcessing,
        RasterProcessing,
    }

    public enum MarginType
    {
        NoMargin,
    }

    public class PaperSize
    {
        public PaperSize(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class PrintParameters
    {
        public PaperSize PaperSize { get; set; }
        public PageOrientationType PageOrientation { get; set; }
        public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;
        public RasterQualityType RasterQuality { get; set; } = RasterQualityType.High;
        public HiddenLineViewsType HiddenLineViews { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideCropBoundaries { get; set; }
        public bool HideReforWorkPlanes { get; set; }
        public bool HideUnreferencedViewTags { get; set; }
        public bool ViewLinksinBlue { get; set; }
        public bool MaskCoincidentLines { get; set; }
        public bool ReplaceHalftoneWithThinLines { get; set; }
        public ZoomType ZoomType { get; set; }
        public int Zoom { get; set; } = 100;
        public PaperPlacementType PaperPlacement { get; set; }
        public MarginType MarginType { get; set; }

        internal PrintParameters Copy() => (PrintParameters)MemberwiseClone();
    }

    public interface IPrintSetting
    {
        PrintParameters PrintParameters { get; }
    }

    /// <summary>A print setting saved in the document under a name.</summary>
    public class PrintSetting : Element, IPrintSetting
    {
        public PrintParameters PrintParameters { get; internal set; } = new PrintParameters();
    }

    /// <summary>The unsaved print setting of the session.</summary>
    public class InSessionPrintSetting : IPrintSetting
    {
        public PrintParameters PrintParameters { get; } = new PrintParameters();
    }

    public class PrintSetup
    {
        private readonly Document _document;

        internal PrintSetup(Document document)
        {
            _document = document;
            CurrentPrintSetting = InSession;
        }

        public InSessionPrintSetting InSession { get; } = new InSessionPrintSetting();

        public IPrintSetting CurrentPrintSetting { get; set; }

        /// <summary>Saves the current setting as a new named one; refused outside a transaction or for a name in use.</summary>
        public bool SaveAs(string newName)
        {
            _document.CheckModifiable();

            if (_document.Elements.OfType<PrintSetting>().Any(s => s.Name == newName))
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The name " + newName + " is already in use.");
            }

            _document.Add(new PrintSetting { Name = newName, PrintParameters = CurrentPrintSetting.PrintParameters.Copy() });
            return true;
        }
    }

    public class ViewSet : IEnumerable<View>
    {
        private readonly List<View> _views = new List<View>();

        public int Size => _views.Count;

        public bool Insert(View item)
        {
            if (_views.Contains(item))
            {
                return false;
            }

            _views.Add(item);
            return true;
        }

        public IEnumerator<View> GetEnumerator() => _views.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IViewSheetSet
    {
        ViewSet Views { get; set; }
    }

    /// <summary>A view/sheet set saved in the document.</summary>
    public class ViewSheetSet : Element, IViewSheetSet
    {
        public ViewSet Views { get; set; } = new ViewSet();
    }

    public class InSessionViewSheetSet : IViewSheetSet
    {
        public ViewSet Views { get; set; } = new ViewSet();
    }

    public class ViewSheetSetting
    {
        public InSessionViewSheetSet InSession { get; } = new InSessionViewSheetSet();

        public IViewSheetSet CurrentViewSheetSet { get; set; }

        internal ViewSheetSetting()
        {
            CurrentViewSheetSet = InSession;
        }
    }

    public class PrintManager
    {
        private readonly Document _document;

        internal PrintManager(Document document)
        {
            _document = document;
            PrintSetup = new PrintSetup(document);
        }

        /// <summary>Host-side set-up: the printers of the machine and the paper each offers.</summary>
        public Dictionary<string, string[]> Printers { get; } = new Dictionary<string, string[]>();

        public string PrinterName { get; private set; } = string.Empty;

        public IEnumerable<PaperSize> PaperSizes { get; private set; } = new List<PaperSize>();

        public PrintSetup PrintSetup { get; }

        public ViewSheetSetting ViewSheetSetting { get; } = new ViewSheetSetting();

        public PrintRange PrintRange { get; set; }

        public bool PrintToFile { get; set; }

        public string PrintToFileName { get; set; } = string.Empty;

        public bool CombinedFile { get; set; }

        public void SelectNewPrintDriver(string strPrinterName)
        {
            if (strPrinterName == null || !Printers.TryGetValue(strPrinterName, out string[] paper))
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The printer " + strPrinterName + " is not installed.");
            }

            PrinterName = strPrinterName;
            PaperSizes = paper.Select(p => new PaperSize(p)).ToList();
        }

        /// <summary>Nothing is kept apart from the manager itself, so there is nothing to apply.</summary>
        public void Apply()
        {
        }

        public bool SubmitPrint(View view) => Print(new List<View> { view });

        /// <summary>Prints the views of the range: the active view, or the current view/sheet set.</summary>
        public bool SubmitPrint() =>
            Print(PrintRange == PrintRange.Select ? ViewSheetSetting.CurrentViewSheetSet.Views.ToList() : new List<View> { _document.ActiveView });

        private bool Print(List<View> views)
        {
            if (!PrintToFile)
            {
                return true;
            }

            PrintParameters p = PrintSetup.CurrentPrintSetting.PrintParameters;
            File.WriteAllLines(PrintToFileName, new[] { "%PDF-1.4", p.PaperSize?.Name + " " + p.PageOrientation }
                .Concat(views.Select(v => (v as ViewSheet)?.SheetNumber + " " + v.Name)));
            return true;
        }
    }

    public partial class Document
    {
        private PrintManager _printManager;

        public PrintManager PrintManager => _printManager ?? (_printManager = new PrintManager(this));
    }
}
