using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel;

/// <summary>
/// Writes AQProSheet's export rows to disk: PDF (native export or a Windows printer, one file per
/// row or one combined file), DWG and images, as the format settings say. Runs in Revit's API
/// context and reports "Exporting..." and then "Success" or the error for each row.
/// </summary>
public class AQProSheetEngine
{
    public const string StatusExporting = "Exporting...";
    public const string StatusSuccess = "Success";
    public const string InSessionSetup = "In-Session Setup";
    const string DefaultCombinedName = "Combined_Export";

    // Windows' own list, so a name is cleaned the same way wherever it is built.
    static readonly char[] InvalidChars = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").Distinct().ToArray();

    readonly Document _doc;

    public AQProSheetEngine(Document doc)
    {
        _doc = doc;
    }

    /// <summary>
    /// Replaces the characters a Windows file name cannot hold with '_' and trims trailing dots and
    /// spaces; a blank result gives the fallback.
    /// </summary>
    public static string SanitizeFileName(string name, string fallback)
    {
        if (string.IsNullOrWhiteSpace(name)) return fallback;
        var clean = new string(name.Select(c => char.IsControl(c) || InvalidChars.Contains(c) ? '_' : c).ToArray())
            .Trim().TrimEnd('.', ' ');
        return string.IsNullOrWhiteSpace(clean) ? fallback : clean;
    }

    /// <summary>
    /// Exports every row in order. With CombineFiles, the PDF rows go last into one file and share
    /// its status. One failing row does not stop the others.
    /// </summary>
    public void ExportItems(List<ExportProgressModel> items, FormatSettingsModel formatSettings, string folder,
        Action<ExportProgressModel, string> onStatus)
    {
        // Paths given out in this run, so two rows never get the same file when suffixes are on.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var combined = new List<ExportProgressModel>();

        foreach (var row in items)
        {
            if (row.Format == "PDF" && formatSettings.PdfSettings.CombineFiles)
            {
                combined.Add(row);
                continue;
            }
            onStatus(row, StatusExporting);
            onStatus(row, Run(() => ExportRow(row, formatSettings, folder, used)));
        }

        if (combined.Count == 0) return;
        foreach (var row in combined) onStatus(row, StatusExporting);
        var status = Run(() => ExportCombinedPdf(combined, formatSettings, folder, used));
        foreach (var row in combined) onStatus(row, status);
    }

    static string Run(Action export)
    {
        try
        {
            export();
            return StatusSuccess;
        }
        catch (Exception ex)
        {
            return "Error: " + ex.Message;
        }
    }

    /// <summary>Sheets are named "Number - Name" and views by name, unless the row has a custom name.</summary>
    internal static string FileNameFor(ExportProgressModel row)
    {
        var defaultName = row.ItemType == ExportItemType.Sheet && !string.IsNullOrWhiteSpace(row.Number)
            ? $"{row.Number} - {row.Name}"
            : row.Name;
        return SanitizeFileName(row.CustomFileName, SanitizeFileName(defaultName, "Export"));
    }

    /// <summary>
    /// With addSuffix, a name already on disk or given out in this run gets the first free "-01",
    /// "-02"… suffix; without it the name is kept and an existing file is overwritten.
    /// </summary>
    internal static string ClaimName(string dir, string name, string extension, bool addSuffix, ISet<string> used)
    {
        var candidate = name;
        for (int n = 1; addSuffix && IsTaken(dir, candidate, extension, used); n++)
            candidate = $"{name}-{n:00}";
        used.Add(Path.Combine(dir, candidate + extension));
        return candidate;
    }

    static bool IsTaken(string dir, string name, string extension, ISet<string> used) =>
        used.Contains(Path.Combine(dir, name + extension))
        || (Directory.Exists(dir) && Directory.EnumerateFiles(dir, name + extension,
            new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive }).Any());

    static string FolderFor(FormatSettingsModel fmt, string folder, string format)
    {
        var dir = fmt.SplitByFormat ? Path.Combine(folder, format) : folder;
        Directory.CreateDirectory(dir);
        return dir;
    }

    void ExportRow(ExportProgressModel row, FormatSettingsModel fmt, string folder, ISet<string> used)
    {
        var dir = FolderFor(fmt, folder, row.Format);
        var name = FileNameFor(row);
        switch (row.Format)
        {
            case "PDF":
                ExportPdf(new List<ElementId> { row.ElementId }, dir,
                    ClaimName(dir, name, ".pdf", fmt.UseSameNameSuffix, used), fmt.PdfSettings, false);
                break;
            case "DWG":
                ExportDwg(row.ElementId, dir, ClaimName(dir, name, ".dwg", fmt.UseSameNameSuffix, used), fmt.DwgSettings);
                break;
            case "IMG":
                // The image type depends on the view's style, so any extension counts as taken.
                ExportImage(row.ElementId, dir, ClaimName(dir, name, ".*", fmt.UseSameNameSuffix, used), fmt.ImgSettings);
                break;
            default:
                throw new InvalidOperationException($"Unknown format '{row.Format}'.");
        }
    }

    void ExportCombinedPdf(List<ExportProgressModel> rows, FormatSettingsModel fmt, string folder, ISet<string> used)
    {
        var pdf = fmt.PdfSettings;
        var dir = FolderFor(fmt, folder, "PDF");
        var name = ClaimName(dir, SanitizeFileName(pdf.CombinedFileName, DefaultCombinedName), ".pdf",
            pdf.CombinedUseSameNameSuffix, used);
        ExportPdf(rows.Select(r => r.ElementId).ToList(), dir, name, pdf, true);
    }

    void ExportPdf(IList<ElementId> ids, string dir, string name, PdfSettingsModel p, bool combine)
    {
        if (p.UseSystemPrinter)
        {
            PrintPdf(ids, Path.Combine(dir, name + ".pdf"), p, combine);
            return;
        }

        var options = new PDFExportOptions
        {
            FileName = name,
            Combine = combine,
            PaperPlacement = p.IsCenter ? PaperPlacementType.Center : PaperPlacementType.LowerLeft,
            ZoomType = p.IsFitToPage ? ZoomType.FitToPage : ZoomType.Zoom,
            ZoomPercentage = p.ZoomPercent,
            ColorDepth = ParseEnum(p.ColorMode, ColorDepthType.Color),
            RasterQuality = ParseEnum(p.RasterQuality, RasterQualityType.High),
            AlwaysUseRaster = !p.IsVectorProcessing,
            ViewLinksInBlue = p.ViewLinksInBlue,
            HideReferencePlane = p.HideRefPlanes,
            HideUnreferencedViewTags = p.HideUnreferencedTags,
            HideScopeBoxes = p.HideScopeBoxes,
            HideCropBoundaries = p.HideCropBoundaries,
            ReplaceHalftoneWithThinLines = p.ReplaceHalftone,
            MaskCoincidentLines = p.RegionEdgesMask,
        };
        if (!_doc.Export(dir, ids, options))
            throw new InvalidOperationException("Revit did not export the PDF.");
    }

    // Prints to the chosen Windows printer into the given file: one view, or the in-session set
    // as one combined file.
    void PrintPdf(IList<ElementId> ids, string path, PdfSettingsModel p, bool combine)
    {
        if (string.IsNullOrWhiteSpace(p.SelectedPrinter))
            throw new InvalidOperationException("No printer is selected.");

        var pm = _doc.PrintManager;
        pm.SelectNewPrintDriver(p.SelectedPrinter);
        pm.PrintToFile = true;
        pm.PrintToFileName = path;

        var pp = pm.PrintSetup.CurrentPrintSetting.PrintParameters;
        pp.PaperPlacement = p.IsCenter ? PaperPlacementType.Center : PaperPlacementType.LowerLeft;
        pp.ZoomType = p.IsFitToPage ? ZoomType.FitToPage : ZoomType.Zoom;
        pp.Zoom = p.ZoomPercent;
        pp.ColorDepth = ParseEnum(p.ColorMode, ColorDepthType.Color);
        pp.RasterQuality = ParseEnum(p.RasterQuality, RasterQualityType.High);
        pp.HiddenLineViews = p.IsVectorProcessing ? HiddenLineViewsType.VectorProcessing : HiddenLineViewsType.RasterProcessing;
        pp.ViewLinksinBlue = p.ViewLinksInBlue;
        pp.HideReforWorkPlanes = p.HideRefPlanes;
        pp.HideUnreferencedViewTags = p.HideUnreferencedTags;
        pp.HideScopeBoxes = p.HideScopeBoxes;
        pp.HideCropBoundaries = p.HideCropBoundaries;
        pp.ReplaceHalftoneWithThinLines = p.ReplaceHalftone;
        pp.MaskCoincidentLines = p.RegionEdgesMask;

        var views = ids.Select(_doc.GetElement).OfType<View>().ToList();
        if (views.Count == 0)
            throw new InvalidOperationException("The view or sheet no longer exists.");

        if (!combine)
        {
            pm.CombinedFile = false;
            pm.Apply();
            pm.SubmitPrint(views[0]);
            return;
        }

        var set = new ViewSet();
        foreach (var v in views) set.Insert(v);
        pm.PrintRange = PrintRange.Select;
        pm.CombinedFile = true;
        pm.ViewSheetSetting.CurrentViewSheetSet = pm.ViewSheetSetting.InSession;
        pm.ViewSheetSetting.CurrentViewSheetSet.Views = set;
        pm.Apply();
        pm.SubmitPrint();
    }

    void ExportDwg(ElementId id, string dir, string name, DwgSettingsModel d)
    {
        // "In-Session Setup" means Revit's default options; any other name is a saved setup.
        var options = string.IsNullOrEmpty(d.SelectedSetup) || d.SelectedSetup == InSessionSetup
            ? new DWGExportOptions()
            : new FilteredElementCollector(_doc).OfClass(typeof(ExportDWGSettings)).Cast<ExportDWGSettings>()
                  .FirstOrDefault(s => s.Name == d.SelectedSetup)?.GetDWGExportOptions()
              ?? throw new InvalidOperationException($"DWG setup '{d.SelectedSetup}' not found.");

        // "AutoCAD 2018" → R2018; an unknown version keeps Revit's default.
        options.FileVersion = ParseEnum("R" + new string((d.DwgVersion ?? string.Empty).Where(char.IsDigit).ToArray()),
            ACADVersion.Default);
        options.MergedViews = !d.ExportViewsOnSheetsAsLinks;

        if (!_doc.Export(dir, name, new List<ElementId> { id }, options))
            throw new InvalidOperationException("Revit did not export the DWG.");
    }

    void ExportImage(ElementId id, string dir, string name, ImgSettingsModel im)
    {
        var options = new ImageExportOptions
        {
            ExportRange = ExportRange.SetOfViews,
            FilePath = Path.Combine(dir, name),
            ZoomType = im.IsFitTo ? ZoomType.FitToPage : ZoomType.Zoom,
            PixelSize = im.FitPixels,
            FitDirection = im.FitDirectionHorizontal ? FitDirectionType.Horizontal : FitDirectionType.Vertical,
            Zoom = im.ZoomPercent,
            ShadedViewImageFormat = ParseImageType(im.ShadedViewsFormat),
            HLRandWFViewsFileType = ParseImageType(im.NonShadedViewsFormat),
            ImageResolution = ParseEnum(im.RasterImageQuality, ImageResolution.DPI_72),
        };
        options.SetViewsAndSheets(new List<ElementId> { id });
        _doc.ExportImage(options);
    }

    static ImageFileType ParseImageType(string format) => (format ?? string.Empty).ToUpperInvariant() switch
    {
        "JPG" or "JPEG" => ImageFileType.JPEGLossless,
        "TIF" => ImageFileType.TIFF,
        "TGA" => ImageFileType.TARGA,
        _ => ParseEnum(format, ImageFileType.PNG)
    };

    // Names as shown in the window ("Gray Scale", "High"); spaces and case are ignored.
    static T ParseEnum<T>(string text, T fallback) where T : struct, Enum =>
        Enum.TryParse((text ?? string.Empty).Replace(" ", ""), true, out T value) && Enum.IsDefined(value)
            ? value
            : fallback;
}
