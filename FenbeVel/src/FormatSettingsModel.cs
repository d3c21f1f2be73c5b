/*
 * Holds the export choices shared across formats: which formats are enabled, the active format
 * tab, the output folder layout and the name-suffix option, plus one settings object per format
 * that is created once and never replaced.
 */
using FenbeVel.WPF;

namespace FenbeVel;

public class FormatSettingsModel : ViewModelBase
{
    bool _exportPdf = true;
    bool _exportDwg;
    bool _exportImg;
    string _activeFormat = "PDF";
    bool _sameFolder = true;
    bool _splitByFormat;
    bool _useSameNameSuffix;

    public PdfSettingsModel PdfSettings { get; } = new PdfSettingsModel();
    public DwgSettingsModel DwgSettings { get; } = new DwgSettingsModel();
    public ImgSettingsModel ImgSettings { get; } = new ImgSettingsModel();

    public bool ExportPdf
    {
        get => _exportPdf;
        set => SetProperty(ref _exportPdf, value);
    }

    public bool ExportDwg
    {
        get => _exportDwg;
        set => SetProperty(ref _exportDwg, value);
    }

    public bool ExportImg
    {
        get => _exportImg;
        set => SetProperty(ref _exportImg, value);
    }

    public string ActiveFormat
    {
        get => _activeFormat;
        set => SetProperty(ref _activeFormat, value);
    }

    public bool SameFolder
    {
        get => _sameFolder;
        set
        {
            // SameFolder and SplitByFormat exclude each other only when one is switched on:
            // turning one on clears the other by writing its field directly, so its change
            // notification is raised by hand. Turning one off leaves the other unchanged, so both
            // can be false.
            if (SetProperty(ref _sameFolder, value) && value && _splitByFormat)
            {
                _splitByFormat = false;
                OnPropertyChanged(nameof(SplitByFormat));
            }
        }
    }

    public bool SplitByFormat
    {
        get => _splitByFormat;
        set
        {
            if (SetProperty(ref _splitByFormat, value) && value && _sameFolder)
            {
                _sameFolder = false;
                OnPropertyChanged(nameof(SameFolder));
            }
        }
    }

    public bool UseSameNameSuffix
    {
        get => _useSameNameSuffix;
        set => SetProperty(ref _useSameNameSuffix, value);
    }
}
