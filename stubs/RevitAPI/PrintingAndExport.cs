// Stand-in for the Revit API (Autodesk.Revit.DB printing, view/sheet sets and export), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum PrintRange { Current = 0, Visible = 1, Select = 2 }

    /// <summary>A set of views.</summary>
    public partial class ViewSet : IEnumerable<View>
    {
        private readonly List<View> _items = new List<View>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(View view) { if (_items.Contains(view)) return false; _items.Add(view); return true; }
        public bool Contains(View view) => _items.Contains(view);
        public IEnumerator<View> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A named set of views and sheets with its print order; also the in-session set of a print manager.</summary>
    public partial class ViewSheetSet : Element
    {
        private ViewSet _views = new ViewSet();
        private List<View> _order = new List<View>();

        /// <summary>The member views; setting them keeps the explicit order of those still in it and appends the rest.</summary>
        public ViewSet Views
        {
            get => _views;
            set
            {
                _views = value ?? new ViewSet();
                _order = _order.Where(_views.Contains).Concat(_views.Where(v => !_order.Contains(v))).ToList();
            }
        }

        /// <summary>True while the print order follows the member views; an explicit order is kept only when false.</summary>
        public bool IsAutomatic { get; set; } = true;

        /// <summary>The print order: the member views while automatic, else the order last set; setting it also sets the members.</summary>
        public IReadOnlyList<View> OrderedViewList
        {
            get => IsAutomatic ? _views.ToList() : _order.ToList();
            set
            {
                var views = new ViewSet();
                foreach (View v in value) views.Insert(v);
                _views = views;
                _order = views.ToList();
            }
        }

        internal void CopyFrom(ViewSheetSet source)
        {
            _views = new ViewSet();
            foreach (View v in source._views) _views.Insert(v);
            _order = source._order.ToList();
            IsAutomatic = source.IsAutomatic;
        }
    }

    /// <summary>
    /// The view/sheet set the print manager works on: the in-session set, or a copy of a saved set
    /// that Save writes back.
    /// </summary>
    public partial class ViewSheetSetting
    {
        private readonly Document _doc;
        private readonly ViewSheetSet _inSession = new ViewSheetSet { Name = "<In-Session>" };
        private ViewSheetSet _saved;
        private ViewSheetSet _current;

        internal ViewSheetSetting(Document doc) { _doc = doc; _current = _inSession; }

        public ViewSheetSet InSession => _inSession;

        /// <summary>Choosing a saved set edits a working copy of it.</summary>
        public ViewSheetSet CurrentViewSheetSet
        {
            get => _current;
            set
            {
                if (value == null || value == _inSession) { _saved = null; _current = _inSession; return; }
                if (value.Document != _doc)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The set is not a saved set of this document.");
                _saved = value;
                _current = new ViewSheetSet { Name = value.Name };
                _current.CopyFrom(value);
            }
        }

        /// <summary>Writes the working copy back into the saved set.</summary>
        public bool Save()
        {
            _doc.RequireTransaction();
            if (_saved == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The in-session set cannot be saved; use SaveAs.");
            _saved.CopyFrom(_current);
            return true;
        }

        /// <summary>Saves the current set as a new named set, which becomes current.</summary>
        public bool SaveAs(string newName)
        {
            _doc.RequireTransaction();
            if (string.IsNullOrWhiteSpace(newName) || _doc.Elements.OfType<ViewSheetSet>().Any(s => s.Name == newName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + newName + "\" is empty or already in use.");
            var set = new ViewSheetSet { Name = newName };
            set.CopyFrom(_current);
            _doc.Add(set);
            CurrentViewSheetSet = set;
            return true;
        }

        /// <summary>Deletes the current saved set; the in-session set becomes current.</summary>
        public bool Delete()
        {
            _doc.RequireTransaction();
            if (_saved == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The in-session set cannot be deleted.");
            _doc.Delete(_saved.Id);
            CurrentViewSheetSet = null;
            return true;
        }
    }

    public enum PaperPlacementType { Center = 0, LowerLeft = 1, Margins = 2 }
    public enum ZoomType { FitToPage = 0, Zoom = 1 }
    public enum ColorDepthType { BlackLine = 0, GrayScale = 1, Color = 2 }
    public enum RasterQualityType { Low = 0, Medium = 1, High = 2, Presentation = 3 }
    public enum HiddenLineViewsType { VectorProcessing = 0, RasterProcessing = 1 }

    /// <summary>The print settings the print manager applies.</summary>
    public partial class PrintParameters
    {
        public PaperPlacementType PaperPlacement { get; set; }
        public ZoomType ZoomType { get; set; }
        public int Zoom { get; set; } = 100;
        public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;
        public RasterQualityType RasterQuality { get; set; } = RasterQualityType.High;
        public HiddenLineViewsType HiddenLineViews { get; set; }
        public bool ViewLinksinBlue { get; set; }
        public bool HideReforWorkPlanes { get; set; }
        public bool HideUnreferencedViewTags { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideCropBoundaries { get; set; }
        public bool ReplaceHalftoneWithThinLines { get; set; }
        public bool MaskCoincidentLines { get; set; }
    }

    public partial class PrintSetting
    {
        public PrintParameters PrintParameters { get; } = new PrintParameters();
    }

    public partial class PrintSetup
    {
        /// <summary>
        /// Read-only in this stub; in Revit, CurrentPrintSetting can also be set, for example to a
        /// saved print setting.
        /// </summary>
        public PrintSetting CurrentPrintSetting { get; } = new PrintSetting();
    }

    /// <summary>A document's print settings; submitting a print needs Revit.</summary>
    public partial class PrintManager
    {
        internal PrintManager(Document doc) { ViewSheetSetting = new ViewSheetSetting(doc); }

        public PrintRange PrintRange { get; set; } = PrintRange.Current;
        public ViewSheetSetting ViewSheetSetting { get; }
        public PrintSetup PrintSetup { get; } = new PrintSetup();
        public string PrinterName { get; private set; } = string.Empty;
        public bool PrintToFile { get; set; }
        public string PrintToFileName { get; set; } = string.Empty;
        public bool CombinedFile { get; set; }

        public void SelectNewPrintDriver(string printerName) { PrinterName = printerName ?? string.Empty; }
        /// <summary>
        /// Does nothing in this stub; in Revit, Apply commits the print manager's current settings
        /// to the document.
        /// </summary>
        public void Apply() { }

        /// <summary>
        /// Both overloads always throw here, while Revit sends the views to the printer or to a
        /// print file.
        /// </summary>
        public bool SubmitPrint() => throw new NotSupportedException("PrintManager.SubmitPrint needs Revit's print engine.");
        public bool SubmitPrint(View view) => throw new NotSupportedException("PrintManager.SubmitPrint needs Revit's print engine.");
    }

    public enum ACADVersion { Default = 0, R2007 = 1, R2010 = 2, R2013 = 3, R2018 = 4 }

    public partial class DWGExportOptions
    {
        public ACADVersion FileVersion { get; set; } = ACADVersion.Default;
        public bool MergedViews { get; set; }
    }

    /// <summary>A saved DWG export setup.</summary>
    public partial class ExportDWGSettings : Element
    {
        private readonly DWGExportOptions _options = new DWGExportOptions();
        public DWGExportOptions GetDWGExportOptions() => new DWGExportOptions { FileVersion = _options.FileVersion, MergedViews = _options.MergedViews };
    }

    public partial class PDFExportOptions
    {
        public string FileName { get; set; } = string.Empty;
        public bool Combine { get; set; }
        public PaperPlacementType PaperPlacement { get; set; }
        public ZoomType ZoomType { get; set; }
        public int ZoomPercentage { get; set; } = 100;
        public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;
        public RasterQualityType RasterQuality { get; set; } = RasterQualityType.High;
        public bool AlwaysUseRaster { get; set; }
        public bool ViewLinksInBlue { get; set; }
        public bool HideReferencePlane { get; set; }
        public bool HideUnreferencedViewTags { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideCropBoundaries { get; set; }
        public bool ReplaceHalftoneWithThinLines { get; set; }
        public bool MaskCoincidentLines { get; set; }
    }

    public enum ExportRange { VisibleRegionOfCurrentView = 0, CurrentView = 1, SetOfViews = 2 }
    public enum FitDirectionType { Horizontal = 0, Vertical = 1 }
    public enum ImageFileType { BMP = 0, JPEGLossless = 1, JPEGMedium = 2, JPEGSmallest = 3, PNG = 4, TARGA = 5, TIFF = 6 }
    public enum ImageResolution { DPI_72 = 0, DPI_150 = 1, DPI_300 = 2, DPI_600 = 3 }

    public partial class ImageExportOptions
    {
        private List<ElementId> _viewIds = new List<ElementId>();

        public string FilePath { get; set; } = string.Empty;
        public ExportRange ExportRange { get; set; }
        public ZoomType ZoomType { get; set; }
        public int Zoom { get; set; } = 50;
        public int PixelSize { get; set; } = 512;
        public FitDirectionType FitDirection { get; set; }
        public ImageFileType ShadedViewImageFormat { get; set; } = ImageFileType.PNG;
        public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageResolution ImageResolution { get; set; }

        public void SetViewsAndSheets(IList<ElementId> viewIds) { _viewIds = new List<ElementId>(viewIds); }
        public IList<ElementId> GetViewsAndSheets() => new List<ElementId>(_viewIds);
    }

    public partial class Document
    {
        private PrintManager _printManager;

        /// <summary>One print manager per document.</summary>
        public PrintManager PrintManager => _printManager ??= new PrintManager(this);

        /// <summary>
        /// All three exports always throw in this stub and write nothing; Revit writes the exported
        /// files to the given folder or path.
        /// </summary>
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options) =>
            throw new NotSupportedException("Document.Export (PDF) needs Revit's export engine.");

        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options) =>
            throw new NotSupportedException("Document.Export (DWG) needs Revit's export engine.");

        public void ExportImage(ImageExportOptions options) =>
            throw new NotSupportedException("Document.ExportImage needs Revit's renderer.");
    }
}
