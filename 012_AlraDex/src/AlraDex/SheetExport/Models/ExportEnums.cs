namespace AlraDex.SheetExport.Models
{
    /// <summary>
    ///     Output mode.
    /// </summary>
    public enum OutputMode
    {
        /// <summary>
        ///     Files by sheet.
        /// </summary>
        SeparateFiles,
        /// <summary>
        ///     Combined output document.
        /// </summary>
        CombinedPdf
    }

    /// <summary>
    ///     Output color mode.
    /// </summary>
    public enum ColorMode
    {
        /// <summary>
        ///     Full color output.
        /// </summary>
        Color,
        /// <summary>
        ///     Black and white output.
        /// </summary>
        BlackWhite,
        /// <summary>
        ///     Grayscale output.
        /// </summary>
        GrayScale
    }

    /// <summary>
    ///     Raster quality profile.
    /// </summary>
    public enum RasterQuality
    {
        /// <summary>
        ///     Lowest quality profile.
        /// </summary>
        Low,
        /// <summary>
        ///     Medium quality profile.
        /// </summary>
        Medium,
        /// <summary>
        ///     High quality profile.
        /// </summary>
        High,
        /// <summary>
        ///     Presentation quality profile.
        /// </summary>
        Presentation
    }

    /// <summary>
    ///     Export fit behavior.
    /// </summary>
    public enum FitMode
    {
        /// <summary>
        ///     Fit content to page.
        /// </summary>
        FitToPage,
        /// <summary>
        ///     Use zoom behavior.
        /// </summary>
        Zoom
    }

    /// <summary>
    ///     Placement mode used with FitMode.
    /// </summary>
    public enum Placement
    {
        /// <summary>
        ///     Center content on the sheet.
        /// </summary>
        Center,
        /// <summary>
        ///     Offset content from configured margins.
        /// </summary>
        OffsetMargin
    }

    /// <summary>
    ///     Whether export opens its output folder at the end of the run.
    /// </summary>
    public enum OpenFolderMode
    {
        /// <summary>
        ///     Ask the user after export.
        /// </summary>
        Ask,
        /// <summary>
        ///     Always open output folder.
        /// </summary>
        Always,
        /// <summary>
        ///     Never open output folder.
        /// </summary>
        Never
    }

    /// <summary>
    ///     Export method.
    /// </summary>
    public enum ExportMethod
    {
        /// <summary>
        ///     Native PDF export.
        /// </summary>
        Native,
        /// <summary>
        ///     PDF printer export.
        /// </summary>
        Printer
    }

    /// <summary>
    ///     PDF graphics processing mode.
    /// </summary>
    public enum GraphicsProcessing
    {
        /// <summary>
        ///     Vector graphics output.
        /// </summary>
        Vector,
        /// <summary>
        ///     Raster graphics output.
        /// </summary>
        Raster
    }
}
