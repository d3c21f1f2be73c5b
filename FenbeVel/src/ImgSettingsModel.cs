/*
 * Holds raster image export options for binding. The fit-versus-zoom choice and the fit direction
 * are each stored as one bool, with a pair of mirror properties on each bool so two radio buttons
 * can bind to it. The backing setter notifies both mirrors only when SetProperty reports an actual
 * change.
 */
using FenbeVel.WPF;

namespace FenbeVel
{
    public class ImgSettingsModel : ViewModelBase
    {
        private bool _isFitTo = true;
        private int _fitPixels = 2048;
        private bool _fitDirectionHorizontal = true;
        private int _zoomPercent = 50;
        private string _shadedViewsFormat = "PNG";
        private string _nonShadedViewsFormat = "PNG";
        private string _rasterImageQuality = "DPI_72";

        public bool IsFitTo
        {
            get => _isFitTo;
            set 
            { 
                // Checking the return value means the mirror notifications are not raised when the
                // value is set to what it already holds.
                if (SetProperty(ref _isFitTo, value)) 
                { 
                    OnPropertyChanged(nameof(ImgFitToPage)); 
                    OnPropertyChanged(nameof(ImgZoomCustom)); 
                } 
            }
        }

        public bool ImgFitToPage
        {
            get => IsFitTo;
            // Setting false is ignored, so only the button being checked writes state. For
            // example, ImgZoomCustom = true sets IsFitTo to false, which then notifies
            // ImgFitToPage so its button unchecks.
            set { if (value) IsFitTo = true; }
        }

        public bool ImgZoomCustom
        {
            get => !IsFitTo;
            set { if (value) IsFitTo = false; }
        }

        public int FitPixels
        {
            get => _fitPixels;
            set => SetProperty(ref _fitPixels, value);
        }

        public bool FitDirectionHorizontal
        {
            get => _fitDirectionHorizontal;
            set 
            { 
                if (SetProperty(ref _fitDirectionHorizontal, value)) 
                { 
                    OnPropertyChanged(nameof(FitHorizontal)); 
                    OnPropertyChanged(nameof(FitVertical)); 
                } 
            }
        }

        public bool FitHorizontal
        {
            get => FitDirectionHorizontal;
            // This works like the fit pair: FitVertical = true clears FitDirectionHorizontal, and
            // the setter of FitDirectionHorizontal refreshes both mirrors.
            set { if (value) FitDirectionHorizontal = true; }
        }

        public bool FitVertical
        {
            get => !FitDirectionHorizontal;
            set { if (value) FitDirectionHorizontal = false; }
        }

        public int ZoomPercent
        {
            get => _zoomPercent;
            set => SetProperty(ref _zoomPercent, value);
        }

        public string ShadedViewsFormat
        {
            get => _shadedViewsFormat;
            set => SetProperty(ref _shadedViewsFormat, value);
        }

        public string NonShadedViewsFormat
        {
            get => _nonShadedViewsFormat;
            set => SetProperty(ref _nonShadedViewsFormat, value);
        }

        public string RasterImageQuality
        {
            get => _rasterImageQuality;
            set => SetProperty(ref _rasterImageQuality, value);
        }
    }
}
