/*
 * Holds PDF export options. Several two-way choices are stored as one bool with a pair of derived
 * properties for radio-button binding: each pair reads the bool and its negation, and setting
 * either one to true writes the bool. The bool's setter raises change notifications for both
 * derived names, so both buttons refresh together. It also owns a printer list and the naming
 * tokens for a combined output file.
 */
using System.Collections.ObjectModel;
using Autodesk.Revit.DB;
using FenbeVel.WPF;

namespace FenbeVel;

public class PdfSettingsModel : ViewModelBase
{
    bool _isCenter = true;
    bool _isFitToPage = true;
    /// <summary>
    /// Stored as given; no range is enforced on the zoom value here.
    /// </summary>
    int _zoomPercent = 100;
    bool _isVectorProcessing = true;
    /// <summary>
    /// Quality and color mode are free strings; this class does not restrict them to a fixed set.
    /// </summary>
    string _rasterQuality = "High";
    string _colorMode = "Color";
    bool _viewLinksInBlue = true;
    bool _hideRefPlanes = true;
    bool _hideUnreferencedTags = true;
    bool _hideScopeBoxes = true;
    bool _hideCropBoundaries = true;
    bool _replaceHalftone;
    bool _regionEdgesMask;
    bool _useSystemPrinter = true;
    string _selectedPrinter = string.Empty;
    bool _combineFiles;
    string _combinedFileName = "Combined_Export";
    bool _combinedUseSameNameSuffix = true;

    /// <summary>
    /// Starts empty; this class never fills it.
    /// </summary>
    public ObservableCollection<string> AvailablePrinters { get; }
        = new ObservableCollection<string>();

    /// <summary>
    /// The collection reference is fixed, but its tokens can be added, removed and reordered.
    /// </summary>
    public ObservableCollection<NamingTokenModel> CombinedNamingTokens { get; }
        = new ObservableCollection<NamingTokenModel>();

    public bool IsCenter
    {
        get => _isCenter;
        set
        {
            // Notifications for the two derived names are raised only when the stored value
            // actually changes.
            if (SetProperty(ref _isCenter, value))
            {
                OnPropertyChanged(nameof(PlaceCenter));
                OnPropertyChanged(nameof(PlaceLowerLeft));
            }
        }
    }

    public bool PlaceCenter
    {
        get => IsCenter;
        // Assigning false is ignored, so unchecking one radio button never flips the choice; only
        // checking its partner does.
        set { if (value) IsCenter = true; }
    }

    public bool PlaceLowerLeft
    {
        get => !IsCenter;
        set { if (value) IsCenter = false; }
    }

    public bool IsFitToPage
    {
        get => _isFitToPage;
        set
        {
            // Switching between fit-to-page and custom zoom refreshes both derived properties
            // together.
            if (SetProperty(ref _isFitToPage, value))
            {
                OnPropertyChanged(nameof(ZoomFitToPage));
                OnPropertyChanged(nameof(ZoomCustom));
            }
        }
    }

    public bool ZoomFitToPage
    {
        get => IsFitToPage;
        // As with the placement pair, only a true assignment has an effect.
        set { if (value) IsFitToPage = true; }
    }

    public bool ZoomCustom
    {
        get => !IsFitToPage;
        set { if (value) IsFitToPage = false; }
    }

    public int ZoomPercent
    {
        get => _zoomPercent;
        set => SetProperty(ref _zoomPercent, value);
    }

    public bool IsVectorProcessing
    {
        get => _isVectorProcessing;
        set
        {
            // Keeps the vector and raster radio properties in step with the single stored flag.
            if (SetProperty(ref _isVectorProcessing, value))
            {
                OnPropertyChanged(nameof(ProcessVector));
                OnPropertyChanged(nameof(ProcessRaster));
            }
        }
    }

    public bool ProcessVector
    {
        get => IsVectorProcessing;
        // ProcessVector and ProcessRaster are always opposite because both read
        // IsVectorProcessing.
        set { if (value) IsVectorProcessing = true; }
    }

    public bool ProcessRaster
    {
        get => !IsVectorProcessing;
        set { if (value) IsVectorProcessing = false; }
    }

    public string RasterQuality
    {
        get => _rasterQuality;
        set => SetProperty(ref _rasterQuality, value);
    }

    public string ColorMode
    {
        get => _colorMode;
        set => SetProperty(ref _colorMode, value);
    }

    public bool ViewLinksInBlue
    {
        get => _viewLinksInBlue;
        set => SetProperty(ref _viewLinksInBlue, value);
    }

    public bool HideRefPlanes
    {
        get => _hideRefPlanes;
        set => SetProperty(ref _hideRefPlanes, value);
    }

    public bool HideUnreferencedTags
    {
        get => _hideUnreferencedTags;
        set => SetProperty(ref _hideUnreferencedTags, value);
    }

    public bool HideScopeBoxes
    {
        get => _hideScopeBoxes;
        set => SetProperty(ref _hideScopeBoxes, value);
    }

    public bool HideCropBoundaries
    {
        get => _hideCropBoundaries;
        set => SetProperty(ref _hideCropBoundaries, value);
    }

    public bool ReplaceHalftone
    {
        get => _replaceHalftone;
        set => SetProperty(ref _replaceHalftone, value);
    }

    public bool RegionEdgesMask
    {
        get => _regionEdgesMask;
        set => SetProperty(ref _regionEdgesMask, value);
    }

    public bool UseSystemPrinter
    {
        get => _useSystemPrinter;
        set
        {
            // One flag chooses between printer output and native export; both derived names are
            // notified when it changes.
            if (SetProperty(ref _useSystemPrinter, value))
            {
                OnPropertyChanged(nameof(UsePrinterExport));
                OnPropertyChanged(nameof(UseNativeExport));
            }
        }
    }

    public bool UsePrinterExport
    {
        get => UseSystemPrinter;
        // Only a true assignment switches modes; false is ignored so the partner button decides.
        set { if (value) UseSystemPrinter = true; }
    }

    public bool UseNativeExport
    {
        get => !UseSystemPrinter;
        set { if (value) UseSystemPrinter = false; }
    }

    public string SelectedPrinter
    {
        get => _selectedPrinter;
        set => SetProperty(ref _selectedPrinter, value);
    }

    public bool CombineFiles
    {
        get => _combineFiles;
        set
        {
            // Switching between combined and separate output refreshes both derived properties
            // together.
            if (SetProperty(ref _combineFiles, value))
            {
                OnPropertyChanged(nameof(FileCombined));
                OnPropertyChanged(nameof(FileSeparate));
            }
        }
    }

    public bool FileCombined
    {
        get => CombineFiles;
        // FileCombined and FileSeparate are always opposite because both read CombineFiles; a
        // false assignment is ignored.
        set { if (value) CombineFiles = true; }
    }

    public bool FileSeparate
    {
        get => !CombineFiles;
        set { if (value) CombineFiles = false; }
    }

    public string CombinedFileName
    {
        get => _combinedFileName;
        set => SetProperty(ref _combinedFileName, value);
    }

    public bool CombinedUseSameNameSuffix
    {
        get => _combinedUseSameNameSuffix;
        set => SetProperty(ref _combinedUseSameNameSuffix, value);
    }
}
