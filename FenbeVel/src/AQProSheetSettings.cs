/*
 * Holds sheet export options as mutable auto-properties with defaults and no logic. By default PDF
 * export is on while DWG and image export are off, and the output folder is the current user's
 * Desktop. Every list starts empty rather than null.
 */
namespace FenbeVel;
public class AQProSheetSettings
{
    public const string Key = "AQProSheet";

    public bool SplitByFormat { get; set; } = false;
    public bool ExportDwg { get; set; } = false;
    public bool ExportImg { get; set; } = false;
    public bool PdfReplaceHalftone { get; set; } = false;
    public bool PdfRegionEdgesMask { get; set; } = false;
    public bool PdfCombineFiles { get; set; } = false;
    public bool NamingUseSameNameSuffix { get; set; } = false;
    public bool DwgExportViewsOnSheetsAsLinks { get; set; } = false;

    /// <summary>
    /// The initializer runs for each new instance. Environment.GetFolderPath returns an empty
    /// string when the Desktop folder does not exist.
    /// </summary>
    public string TargetFolder { get; set; } = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
    public bool SameFolder { get; set; } = true;

    public bool ExportPdf { get; set; } = true;
    public bool PdfUseSystemPrinter { get; set; } = true;
    public string PdfSelectedPrinter { get; set; } = string.Empty;
    public bool PdfIsCenter { get; set; } = true;
    public bool PdfIsFitToPage { get; set; } = true;
    /// <summary>
    /// There is no range check, so any int, including zero or negative values, is kept as given.
    /// </summary>
    public int PdfZoomPercent { get; set; } = 100;
    public bool PdfIsVectorProcessing { get; set; } = true;
    /// <summary>
    /// Quality and color mode are stored as free text. Nothing here checks them against a set of
    /// allowed values.
    /// </summary>
    public string PdfRasterQuality { get; set; } = "High";
    public string PdfColorMode { get; set; } = "Color";
    public bool PdfViewLinksInBlue { get; set; } = true;
    public bool PdfHideRefPlanes { get; set; } = true;
    public bool PdfHideUnreferencedTags { get; set; } = true;
    public bool PdfHideScopeBoxes { get; set; } = true;
    public bool PdfHideCropBoundaries { get; set; } = true;
    /// <summary>
    /// Each instance gets its own new list, so items can be added without a null check. The setter
    /// can still assign null.
    /// </summary>
    public System.Collections.Generic.List<NamingTokenData> PdfCombinedNamingTokens { get; set; } = new System.Collections.Generic.List<NamingTokenData>();
    public System.Collections.Generic.List<NamingTokenData> NamingTokens { get; set; } = new System.Collections.Generic.List<NamingTokenData>();
    public bool PdfCombinedUseSameNameSuffix { get; set; } = true;

    public string DwgSelectedSetup { get; set; } = "In-Session Setup";
    public string DwgVersion { get; set; } = "AutoCAD 2018";

    public bool ImgIsFitTo { get; set; } = true;
    public int ImgFitPixels { get; set; } = 2048;
    public bool ImgFitDirectionHorizontal { get; set; } = true;
    public int ImgZoomPercent { get; set; } = 50;
    public string ImgShadedViewsFormat { get; set; } = "PNG";
    public string ImgNonShadedViewsFormat { get; set; } = "PNG";
    public string ImgRasterImageQuality { get; set; } = "DPI_72";

    public string SelectionDocumentKey { get; set; } = string.Empty;
    /// <summary>
    /// This list starts empty, as does SelectionDocumentKey.
    /// </summary>
    public System.Collections.Generic.List<long> SelectedElementIds { get; set; } = new System.Collections.Generic.List<long>();
}
