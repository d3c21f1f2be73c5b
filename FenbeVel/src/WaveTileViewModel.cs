/*
 * A view model behind a window that tiles a picked face in a Revit model with wave-shaped pieces,
 * on either a Wave Tile tab or a Wave Brick tab. The user picks a face, and can add attractor
 * points, curve elements, an origin point and spiral points. These are kept in private fields
 * while hundreds of bound settings are clamped and cross-linked by their setters. When the view
 * model is built, saved settings are loaded straight into the backing fields, and Dispose saves
 * them again. Generate copies everything into option objects in feet and radians. It then runs the
 * engine through RaiseRevit and marshals progress and results back to the window's dispatcher.
 */
using System.Collections.ObjectModel;
using FenbeVel.WPF;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Input;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI.Selection;

namespace FenbeVel
{
    /// <summary>
    /// Property setters report changes through SetProperty from RevitViewModelBase; a setter body
    /// runs its follow-up work only when SetProperty returns true, so assigning the current value
    /// raises nothing further. Dispose is the only place settings are written back to storage.
    /// </summary>
    public class WaveTileViewModel : RevitViewModelBase, System.IDisposable
    {
        /// <summary>
        /// Used for interactive picking and for changing the Revit selection; OnGenerate and
        /// OnCreateOffFilter instead use the active document handed to their RaiseRevit callbacks.
        /// </summary>
        private readonly Autodesk.Revit.UI.UIDocument _uidoc;
        /// <summary>
        /// Taken from the UI document once in the constructor and used for element lookups, the
        /// material list and the existing-tile queries.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Its Dispatcher is the route by which work done inside RaiseRevit callbacks posts status
        /// and progress changes back onto the window's thread.
        /// </summary>
        private readonly WaveTileWindow _window;
        /// <summary>
        /// Set on the first Dispose call so that later calls return at once and settings are saved
        /// a single time.
        /// </summary>
        private bool _isDisposed = false;
        /// <summary>
        /// Time of the last progress update posted to the UI during a Generate run. It is reset to
        /// MinValue before each run so the first report always gets through the throttle.
        /// </summary>
        private System.DateTime _lastProgressUiUpdateUtc = System.DateTime.MinValue;
        
        /// <summary>
        /// Null until a face pick gives a Face; GenerateCommand and the attractor, spline, origin
        /// and spiral pick commands stay disabled while it is null.
        /// </summary>
        private Face _targetFace;
        /// <summary>
        /// Identity unless the picked element is an Instance, in which case it holds that
        /// instance's transform; it is passed on unchanged to the engine with the face.
        /// </summary>
        private Autodesk.Revit.DB.Transform _faceTransform = Autodesk.Revit.DB.Transform.Identity;
        /// <summary>
        /// Stable string form of the face reference. It is the key the engine uses to count, list
        /// and replace tiles already made on this face, and SelectExistingCommand needs it to be
        /// non-empty.
        /// </summary>
        private string _faceStableRef;
        private string _faceSelectionStatus = "PLEASE SELECT FACE";
        public string FaceSelectionStatus { get => _faceSelectionStatus; set => SetProperty(ref _faceSelectionStatus, value); }
        private bool _isFaceSelected = false;
        public bool IsFaceSelected { get => _isFaceSelected; set => SetProperty(ref _isFaceSelected, value); }

        // Sync status
        private int _existingCount = 0;
        /// <summary>
        /// Number of existing tiles found on the current face by FindExistingTiles;
        /// SelectExistingCommand is enabled only while it is above zero.
        /// </summary>
        public int ExistingCount { get => _existingCount; set => SetProperty(ref _existingCount, value); }
        private string _syncStatusText = "SELECT A FACE TO CHECK FOR EXISTING TILES";
        public string SyncStatusText { get => _syncStatusText; set => SetProperty(ref _syncStatusText, value); }

        /// <summary>
        /// Copied into the execute options as IsSmartSync and saved with the other settings.
        /// </summary>
        private bool _isSmartSync = true;
        public bool IsSmartSync { get => _isSmartSync; set => SetProperty(ref _isSmartSync, value); }

        /// <summary>
        /// Filled once from every Material in the document, sorted by name; nothing reloads it
        /// after the constructor.
        /// </summary>
        public ObservableCollection<Material> Materials { get; } = new ObservableCollection<Material>();
        private Material _selectedMaterial;
        /// <summary>
        /// May stay null; OnGenerate then passes ElementId.InvalidElementId as the material.
        /// </summary>
        public Material SelectedMaterial { get => _selectedMaterial; set => SetProperty(ref _selectedMaterial, value); }

        /// <summary>
        /// World points picked with PointOnElement; each pick appends one point, duplicates
        /// included, and only OnClearAttractor empties the list.
        /// </summary>
        private readonly System.Collections.Generic.List<XYZ> _attractors = new System.Collections.Generic.List<XYZ>();
        private string _attractorStatus = "PLEASE SELECT ATTRACTOR POINTS";
        public string AttractorStatus { get => _attractorStatus; set => SetProperty(ref _attractorStatus, value); }
        private bool _isAttractorSelected = false;
        public bool IsAttractorSelected { get => _isAttractorSelected; set => SetProperty(ref _isAttractorSelected, value); }
        /// <summary>
        /// Geometry curves of the picked curve elements, kept in step with _splineElementIds so
        /// both lists hold one entry per distinct element. Only whether it is empty is read here,
        /// to set IsSplineSelected.
        /// </summary>
        private readonly System.Collections.Generic.List<Autodesk.Revit.DB.Curve> _splines = new System.Collections.Generic.List<Autodesk.Revit.DB.Curve>();
        /// <summary>
        /// Element ids of the picked curves, used to skip repeat picks of the same element; a copy
        /// of this list, not the curves, is what reaches the engine.
        /// </summary>
        private readonly System.Collections.Generic.List<ElementId> _splineElementIds = new System.Collections.Generic.List<ElementId>();
        private string _splineStatus = "PLEASE SELECT SPLINE CURVE";
        public string SplineStatus { get => _splineStatus; set => SetProperty(ref _splineStatus, value); }
        private bool _isSplineSelected = false;
        public bool IsSplineSelected { get => _isSplineSelected; set => SetProperty(ref _isSplineSelected, value); }
        /// <summary>
        /// Picked world point in feet, or null when no custom origin is set; OnClearOrigin resets
        /// it together with HasCustomOrigin.
        /// </summary>
        private XYZ _customOriginPoint = null;
        private bool _hasCustomOrigin = false;
        /// <summary>
        /// Raising OriginSummary here covers toggling the flag; when a new point is picked while
        /// the flag is already true, the setter raises nothing, so OnPickOrigin raises
        /// OriginSummary itself.
        /// </summary>
        public bool HasCustomOrigin
        {
            get => _hasCustomOrigin;
            set { if (SetProperty(ref _hasCustomOrigin, value)) OnPropertyChanged(nameof(OriginSummary)); }
        }
        public string OriginSummary
        {
            // Coordinates are stored in feet and shown in millimetres by multiplying by 304.8. For
            // example, X = 10 ft is shown as 3048 mm. The custom text appears only when both the
            // flag is set and a point exists.
            get => _hasCustomOrigin && _customOriginPoint != null ? $"Custom: ({_customOriginPoint.X * 304.8:F0}, {_customOriginPoint.Y * 304.8:F0}, {_customOriginPoint.Z * 304.8:F0}) mm" : "Default (face bounding corner)";
        }
        
        // ─── WAVE MODES ───
        public ObservableCollection<string> WaveModeOptions { get; } = new ObservableCollection<string>
        {
            "Standard Sine", 
            "Attractor (Sin)", 
            "Attractor (Parabol)", 
            "Random (Noise)",
            "Spline Attractor (Sin)",
            "Spline Attractor (Parabol)"
        };

        /// <summary>
        /// Must hold one of the WaveModeOptions strings, because every mode test below compares
        /// exact text; ApplySettings enforces this on load by falling back to "Standard Sine".
        /// </summary>
        private string _selectedWaveMode = "Standard Sine";
        /// <summary>
        /// Maps four alternate stored mode names onto the current option strings and returns any
        /// other value, null included, unchanged. ApplySettings then checks the result against
        /// WaveModeOptions.
        /// </summary>
        private static string NormalizeLegacyWaveMode(string m)
        {
            switch (m)
            {
                case "Attractor (Multi-Point)": return "Attractor (Sin)";
                case "Attractor (Parabola)": return "Attractor (Parabol)";
                case "Spline Attractor (Line)": return "Spline Attractor (Sin)";
                case "Spline Attractor (Parabola)": return "Spline Attractor (Parabol)";
                default: return m;
            }
        }

        /// <summary>
        /// Every mode-derived flag is a computed property, so each one whose value can change has
        /// to be raised here for bound controls to update. A new derived flag that reads
        /// SelectedWaveMode needs a matching line in this list.
        /// </summary>
        public string SelectedWaveMode 
        { 
            get => _selectedWaveMode; 
            set
            {
                if (SetProperty(ref _selectedWaveMode, value))
                {
                    OnPropertyChanged(nameof(IsAttractorMode));
                    OnPropertyChanged(nameof(IsParabolaAttractorMode));
                    OnPropertyChanged(nameof(IsStandardSineMode));
                    OnPropertyChanged(nameof(ShowAttractorPicker1));
                    OnPropertyChanged(nameof(ShowAttractorPicker2));
                    OnPropertyChanged(nameof(IsSplineMode));
                    OnPropertyChanged(nameof(IsSplineAttractorMode));
                    OnPropertyChanged(nameof(ShowSplineFadeLength));
                    OnPropertyChanged(nameof(IsFalloffApplicable));
                    OnPropertyChanged(nameof(ShowFalloffControls));
                    OnPropertyChanged(nameof(IsPhaseApplicable));
                    OnPropertyChanged(nameof(IsSeedApplicable));
                    OnPropertyChanged(nameof(IsWaveAxisApplicable));
                }
            }
        }

        public bool IsAttractorMode => SelectedWaveMode == "Attractor (Sin)";
        public bool IsParabolaAttractorMode => SelectedWaveMode == "Attractor (Parabol)";
        /// <summary>
        /// Matches both spline modes by substring; the null check makes it false rather than
        /// throwing. GenerateCommand uses it to require at least one picked curve.
        /// </summary>
        public bool IsSplineMode => SelectedWaveMode?.Contains("Spline") == true;
        /// <summary>
        /// Unlike IsSplineMode this lists the two spline option strings exactly, so it stays false
        /// for any other text containing "Spline".
        /// </summary>
        public bool IsSplineAttractorMode => SelectedWaveMode == "Spline Attractor (Sin)" || SelectedWaveMode == "Spline Attractor (Parabol)";
        /// <summary>
        /// Depends on both the mode and UseSplineFade, so both the SelectedWaveMode setter and the
        /// UseSplineFade setter raise it.
        /// </summary>
        public bool ShowSplineFadeLength => IsSplineAttractorMode && UseSplineFade;
        
        // ─── ATTRACTOR FALLOFF ───
        public bool IsFalloffApplicable => IsAttractorMode || IsParabolaAttractorMode || IsSplineAttractorMode;
        /// <summary>
        /// True only for the three attractor-style modes when falloff is on; the UseFalloff setter
        /// and the mode setter both raise it.
        /// </summary>
        public bool ShowFalloffControls => IsFalloffApplicable && UseFalloff;

        // Applicability
        public bool IsPhaseApplicable => SelectedWaveMode == "Standard Sine" || SelectedWaveMode == "Random (Noise)";
        /// <summary>
        /// Also true outside noise mode when a random phase is on or WaveNoise exceeds 0.001, so a
        /// noise amount of 0.0005 still counts as off. The IsPhaseRandom and WaveNoise setters
        /// raise it.
        /// </summary>
        public bool IsSeedApplicable => SelectedWaveMode == "Random (Noise)" || IsPhaseRandom || WaveNoise > 0.001;
        /// <summary>
        /// WaveAxis itself is fixed to "Along V" in OnGenerate; this flag is only what the view
        /// binds to.
        /// </summary>
        public bool IsWaveAxisApplicable => SelectedWaveMode == "Standard Sine";

        // ─── WAVE ANGLE ───
        private double _waveAngleDeg = 0.0;
        public double WaveAngleDeg 
        { 
            get => _waveAngleDeg; 
            // Clamped to the range 0 to 180 degrees: 200 is stored as 180 and -15 as 0.
            set => SetProperty(ref _waveAngleDeg, System.Math.Max(0.0, System.Math.Min(180.0, value))); 
        }

        private bool _tileAmpFromCenter = false;
        /// <summary>
        /// Raises ShowAttractorPicker1, which reads this flag, so the picker can appear in Standard
        /// Sine mode when amplitude comes from the center.
        /// </summary>
        public bool TileAmpFromCenter { get => _tileAmpFromCenter; set { if (SetProperty(ref _tileAmpFromCenter, value)) OnPropertyChanged(nameof(ShowAttractorPicker1)); } }

        private bool _tileAmpModEnable = false;
        public bool TileAmpModEnable { get => _tileAmpModEnable; set => SetProperty(ref _tileAmpModEnable, value); }

        private double _tileAmpModWavelengthMm = 2000.0;
        /// <summary>
        /// Values below 50 mm are raised to 50; the value is converted to feet in OnGenerate.
        /// </summary>
        public double TileAmpModWavelengthMm { get => _tileAmpModWavelengthMm; set => SetProperty(ref _tileAmpModWavelengthMm, System.Math.Max(50.0, value)); }

        private double _tileAmpModDepthPercent = 60.0;
        /// <summary>
        /// Kept between 0 and 100 percent and divided by 100 in OnGenerate, so 60 becomes a depth
        /// of 0.6.
        /// </summary>
        public double TileAmpModDepthPercent { get => _tileAmpModDepthPercent; set => SetProperty(ref _tileAmpModDepthPercent, System.Math.Max(0.0, System.Math.Min(100.0, value))); }
        
        /// <summary>
        /// Tile-tab counterpart of ShowAttractorPicker2: shown in both point-attractor modes, or in
        /// Standard Sine when TileAmpFromCenter is on.
        /// </summary>
        public bool ShowAttractorPicker1 => IsAttractorMode || IsParabolaAttractorMode || (TileAmpFromCenter && IsStandardSineMode);

        // ─── REFERENCE DIRECTION ───
        public ObservableCollection<string> ReferenceDirectionOptions { get; } = new ObservableCollection<string> { "Face V", "Face U", "World Horizontal", "World Vertical" };
        private string _selectedReferenceDirection = "Face V";
        /// <summary>
        /// Used for the Wave Tile tab; on the Wave Brick tab OnGenerate sends
        /// WaveBrickReferenceDirection instead.
        /// </summary>
        public string SelectedReferenceDirection { get => _selectedReferenceDirection; set => SetProperty(ref _selectedReferenceDirection, value); }
        
        // ─── LAYOUT MODES ───
        public ObservableCollection<string> LayoutModeOptions { get; } = new ObservableCollection<string> { "Grid", "Brick (Sole)", "Chevron", "Herringbone (Interlocking)", "Random Masonry", "RandomStone", "RandomStone Full" };
        private string _selectedLayoutMode = "Grid";
        /// <summary>
        /// Several layouts work only with rectangles, so choosing one forces the shape first; the
        /// derived flags are raised next, and last a "Curved" surface is reset to "Flat" where the
        /// new layout cannot use it.
        /// </summary>
        public string SelectedLayoutMode 
        { 
            get => _selectedLayoutMode; 
            set 
            { 
                if (SetProperty(ref _selectedLayoutMode, value)) 
                {
                    // Brick, random masonry, both stone layouts, Chevron (which
                    // IsHerringboneLayout tests) and the interlocking herringbone are the
                    // rectangle-only layouts. Setting the shape to "Rectangle" skips the shape
                    // setter's own layout reset, so the two setters do not bounce.
                    if (IsBrickLayout || IsRandomMasonryLayout || IsAnyStoneLayout || IsHerringboneLayout || SelectedLayoutMode == "Herringbone (Interlocking)")
                    {
                        if (SelectedTileShape != "Rectangle") SelectedTileShape = "Rectangle";
                    }
                    OnPropertyChanged(nameof(IsBrickLayout));
                    OnPropertyChanged(nameof(ShowBrickControls));
                    OnPropertyChanged(nameof(IsHerringboneLayout));
                    OnPropertyChanged(nameof(ShowHerringboneControls));
                    OnPropertyChanged(nameof(IsRandomMasonryLayout));
                    OnPropertyChanged(nameof(ShowRandomMasonryControls));
                    OnPropertyChanged(nameof(IsRandomStoneLayout));
                    OnPropertyChanged(nameof(ShowRandomStoneControls));
                    OnPropertyChanged(nameof(IsRandomStoneFullLayout));
                    OnPropertyChanged(nameof(ShowRandomStoneFullControls));
                    OnPropertyChanged(nameof(IsAnyStoneLayout));
                    OnPropertyChanged(nameof(ShowAnyStoneControls));
                    OnPropertyChanged(nameof(AnyStoneLayoutTitle));
                    OnPropertyChanged(nameof(ShowTileHeightOption));
                    OnPropertyChanged(nameof(ShowBaseTileWidthControls));
                    OnPropertyChanged(nameof(ShowBaseTileHeightControls));
                    OnPropertyChanged(nameof(ShowBaseDepthControls));
                    OnPropertyChanged(nameof(IsCurvedModeApplicable));
                    OnPropertyChanged(nameof(IsTileWidthEditable));
                    OnPropertyChanged(nameof(IsTileHeightEditable));
                    OnPropertyChanged(nameof(IsBaseDepthEditable));
                    OnPropertyChanged(nameof(LayoutSummary));

                    // Runs after the shape has already been forced, so IsCurvedModeApplicable is
                    // evaluated with the final shape and layout.
                    if (!IsCurvedModeApplicable && SelectedTileSurfaceMode == "Curved")
                    {
                        SelectedTileSurfaceMode = "Flat";
                    }
                }
            }
        }

        public bool IsBrickLayout => SelectedLayoutMode == "Brick (Sole)";
        public bool ShowBrickControls => IsBrickLayout;
        /// <summary>
        /// True for the "Chevron" option, not for "Herringbone (Interlocking)"; code that needs the
        /// interlocking layout compares SelectedLayoutMode to that string directly.
        /// </summary>
        public bool IsHerringboneLayout => SelectedLayoutMode == "Chevron";
        public bool ShowHerringboneControls => IsHerringboneLayout;

        public bool IsRandomMasonryLayout => SelectedLayoutMode == "Random Masonry";
        public bool ShowRandomMasonryControls => IsRandomMasonryLayout;
        public bool IsRandomStoneLayout => SelectedLayoutMode == "RandomStone";
        public bool ShowRandomStoneControls => IsRandomStoneLayout;
        public bool IsRandomStoneFullLayout => SelectedLayoutMode == "RandomStone Full";
        public bool ShowRandomStoneFullControls => IsRandomStoneFullLayout;
        /// <summary>
        /// Groups the two stone layouts; most width, height and depth editing flags below switch
        /// off under either of them.
        /// </summary>
        public bool IsAnyStoneLayout => IsRandomStoneLayout || IsRandomStoneFullLayout;
        public bool ShowAnyStoneControls => IsAnyStoneLayout;
        /// <summary>
        /// Title text chosen between the two stone layouts; the layout setter raises it with the
        /// other layout flags.
        /// </summary>
        public string AnyStoneLayoutTitle => IsRandomStoneFullLayout ? "RANDOMSTONE FULL — FILL KÍN (SUBDIVISION)" : "RANDOMSTONE PARAMETERS";

        /// <summary>
        /// Nested conditionals pick one line of text by layout, and for brick also by which random
        /// flags are on. For example, brick with only random width at 50 percent offset and 180 to
        /// 420 mm gives "Running bond with 50% offset and random width 180-420 mm". Any layout not
        /// matched falls through to "Orthogonal grid". Every range, offset and fill setter whose
        /// value appears here raises LayoutSummary.
        /// </summary>
        public string LayoutSummary =>
            IsBrickLayout
                ? (EnableRandomBrickWidth && EnableRandomBrickHeight
                    ? $"Running bond with {BrickOffsetPercent:F0}% offset, width {RandomBrickWidthMinMm:F0}-{RandomBrickWidthMaxMm:F0} mm and course height {RandomBrickHeightMinMm:F0}-{RandomBrickHeightMaxMm:F0} mm"
                    : EnableRandomBrickWidth
                        ? $"Running bond with {BrickOffsetPercent:F0}% offset and random width {RandomBrickWidthMinMm:F0}-{RandomBrickWidthMaxMm:F0} mm"
                        : EnableRandomBrickHeight
                            ? $"Running bond with {BrickOffsetPercent:F0}% offset and random course height {RandomBrickHeightMinMm:F0}-{RandomBrickHeightMaxMm:F0} mm"
                            : $"Running bond with {BrickOffsetPercent:F0}% offset")
                : IsRandomMasonryLayout
                    ? $"Random masonry with width {RandomMasonryWidthMinMm:F0}-{RandomMasonryWidthMaxMm:F0} mm, height {RandomMasonryHeightMinMm:F0}-{RandomMasonryHeightMaxMm:F0} mm and depth {RandomMasonryDepthMinMm:F0}-{RandomMasonryDepthMaxMm:F0} mm"
                    : IsRandomStoneLayout
                        ? $"Random stone with width {RandomStoneWidthMinMm:F0}-{RandomStoneWidthMaxMm:F0} mm, height {RandomStoneHeightMinMm:F0}-{RandomStoneHeightMaxMm:F0} mm, depth {RandomStoneDepthMinMm:F0}-{RandomStoneDepthMaxMm:F0} mm and fill {RandomStoneFillPercent:F0}%"
                        : IsRandomStoneFullLayout
                            ? $"Full-coverage subdivision — width {RandomStoneWidthMinMm:F0}–{RandomStoneWidthMaxMm:F0} mm, height {RandomStoneHeightMinMm:F0}–{RandomStoneHeightMaxMm:F0} mm, depth {RandomStoneDepthMinMm:F0}–{RandomStoneDepthMaxMm:F0} mm"
                            : SelectedLayoutMode == "Chevron"
                                ? "Chevron: các viên đầu xiên ghép thành chữ V."
                        : SelectedLayoutMode == "Herringbone (Interlocking)"
                                    ? "Herringbone: viên chữ nhật đan vuông góc. Hai joint phải bằng nhau; (cạnh dài + joint)/(cạnh ngắn + joint) là số nguyên từ 2."
                            : "Orthogonal grid";

        // ─── TILE SHAPE ───
        public ObservableCollection<string> TileShapeOptions { get; } = new ObservableCollection<string> { "Rectangle", "Triangle", "Hexagon", "Circle" };
        private string _selectedTileShape = "Rectangle";
        /// <summary>
        /// Choosing any shape other than a rectangle drops a rectangle-only layout back to "Grid"
        /// before the shape field changes. "Grid" is not rectangle-only, so the layout setter does
        /// not force the shape back.
        /// </summary>
        public string SelectedTileShape 
        { 
            get => _selectedTileShape; 
            set 
            { 
                if (value != "Rectangle")
                {
                    if (IsBrickLayout || IsRandomMasonryLayout || IsAnyStoneLayout || IsHerringboneLayout || SelectedLayoutMode == "Herringbone (Interlocking)")
                    {
                        SelectedLayoutMode = "Grid";
                    }
                }
                // The dependent flags are raised only when the shape really changed; a layout
                // change alone may already have reset a "Curved" surface.
                if (SetProperty(ref _selectedTileShape, value)) 
                {
                    OnPropertyChanged(nameof(ShowTileHeightOption));
                    OnPropertyChanged(nameof(IsCurvedModeApplicable));
                    OnPropertyChanged(nameof(ShowLayoutModeControls));
                    OnPropertyChanged(nameof(ShowBaseTileWidthControls));
                    OnPropertyChanged(nameof(ShowBaseTileHeightControls));
                    OnPropertyChanged(nameof(ShowBaseDepthControls));
                    OnPropertyChanged(nameof(IsTileWidthEditable));
                    OnPropertyChanged(nameof(IsTileHeightEditable));
                    OnPropertyChanged(nameof(IsBaseDepthEditable));
                    // Curved surfaces need a rectangle outside both herringbone-style layouts, so
                    // switching to a triangle, hexagon or circle resets "Curved" to "Flat".
                    if (!IsCurvedModeApplicable && SelectedTileSurfaceMode == "Curved") SelectedTileSurfaceMode = "Flat";
                }
            } 
        }

        /// <summary>
        /// Only rectangles and circles have their own height input; for the other shapes OnGenerate
        /// reuses the width as the height.
        /// </summary>
        public bool ShowTileHeightOption => SelectedTileShape == "Rectangle" || SelectedTileShape == "Circle";
        /// <summary>
        /// Masonry and stone layouts take their sizes from their own min and max ranges, so the
        /// base width, height and depth controls are hidden for them.
        /// </summary>
        public bool ShowBaseTileWidthControls => !IsRandomMasonryLayout && !IsAnyStoneLayout;
        public bool ShowBaseTileHeightControls => ShowTileHeightOption && !IsRandomMasonryLayout && !IsAnyStoneLayout;
        public bool ShowBaseDepthControls => !IsRandomMasonryLayout && !IsAnyStoneLayout;
        /// <summary>
        /// Both the layout and the shape setters check this flag after a change to decide whether a
        /// "Curved" surface must revert to "Flat".
        /// </summary>
        public bool IsCurvedModeApplicable => SelectedTileShape == "Rectangle" && !IsHerringboneLayout && SelectedLayoutMode != "Herringbone (Interlocking)";
        public bool ShowLayoutModeControls => SelectedTileShape == "Rectangle";
        /// <summary>
        /// Width stays editable in brick layout only while random brick width is off;
        /// EnableRandomBrickWidth raises this flag. The height flag below follows the same rule
        /// with random brick height.
        /// </summary>
        public bool IsTileWidthEditable => !IsRandomMasonryLayout && !IsAnyStoneLayout && (!IsBrickLayout || !EnableRandomBrickWidth);
        public bool IsTileHeightEditable => !IsRandomMasonryLayout && !IsAnyStoneLayout && (!IsBrickLayout || !EnableRandomBrickHeight);
        public bool IsBaseDepthEditable => !IsRandomMasonryLayout && !IsAnyStoneLayout;

        public ObservableCollection<string> TileSurfaceModeOptions { get; } = new ObservableCollection<string> { "Flat", "Curved" };
        private string _selectedTileSurfaceMode = "Flat";
        /// <summary>
        /// Should be one of TileSurfaceModeOptions; the layout and shape setters may overwrite
        /// "Curved" with "Flat" without the user choosing it.
        /// </summary>
        public string SelectedTileSurfaceMode { get => _selectedTileSurfaceMode; set => SetProperty(ref _selectedTileSurfaceMode, value); }
        
        // ─── B) TILE GEOMETRY ───
        private double _tileWidthMm = 300.0;
        /// <summary>
        /// Sizes and joints are clamped at the setter: tile sizes to at least 1 mm, joints to at
        /// least 0 mm. Values loaded from settings skip these clamps.
        /// </summary>
        public double TileWidthMm { get => _tileWidthMm; set => SetProperty(ref _tileWidthMm, System.Math.Max(1.0, value)); }
        private double _tileHeightMm = 300.0;
        public double TileHeightMm { get => _tileHeightMm; set => SetProperty(ref _tileHeightMm, System.Math.Max(1.0, value)); }
        private double _jointHorizontalMm = 10.0;
        public double JointHorizontalMm { get => _jointHorizontalMm; set => SetProperty(ref _jointHorizontalMm, System.Math.Max(0.0, value)); }
        private double _jointVerticalMm = 10.0;
        public double JointVerticalMm { get => _jointVerticalMm; set => SetProperty(ref _jointVerticalMm, System.Math.Max(0.0, value)); }
        private double _brickOffsetPercent = 50.0;
        /// <summary>
        /// Clamped to 0 to 100 and raises LayoutSummary, which prints the offset for brick layouts.
        /// </summary>
        public double BrickOffsetPercent { get => _brickOffsetPercent; set { if (SetProperty(ref _brickOffsetPercent, System.Math.Max(0.0, System.Math.Min(100.0, value)))) OnPropertyChanged(nameof(LayoutSummary)); } }
        private bool _alternateBrickDirection = false;
        public bool AlternateBrickDirection { get => _alternateBrickDirection; set => SetProperty(ref _alternateBrickDirection, value); }
        
        public ObservableCollection<string> BrickStartRowModeOptions { get; } = new ObservableCollection<string> { "Full Tile", "Half Tile", "Auto Center" };
        private string _brickStartRowMode = "Full Tile";
        /// <summary>
        /// Holds one of BrickStartRowModeOptions and is passed through as text to the execute
        /// options.
        /// </summary>
        public string BrickStartRowMode { get => _brickStartRowMode; set => SetProperty(ref _brickStartRowMode, value); }
        private bool _enableRandomBrickWidth = false;
        /// <summary>
        /// Turning random width on makes the fixed tile width read-only in brick layout and changes
        /// the summary text, so both are raised.
        /// </summary>
        public bool EnableRandomBrickWidth { get => _enableRandomBrickWidth; set { if (SetProperty(ref _enableRandomBrickWidth, value)) { OnPropertyChanged(nameof(IsTileWidthEditable)); OnPropertyChanged(nameof(LayoutSummary)); } } }
        private double _randomBrickWidthMinMm = 180.0;
        /// <summary>
        /// The min setter raises the max when it would fall below the new min. For example, with
        /// 180 and 420, setting the min to 500 moves the max to 500. The max setter lifts any value
        /// under the min up to it, so the pair never crosses through the setters. The same pattern
        /// repeats for every min/max range below.
        /// </summary>
        public double RandomBrickWidthMinMm
        {
            get => _randomBrickWidthMinMm;
            set
            {
                var normalized = System.Math.Max(1.0, value);
                if (SetProperty(ref _randomBrickWidthMinMm, normalized))
                {
                    // Reads the max field, not the property, and assigns through the property so
                    // the max setter's own change notification fires.
                    if (_randomBrickWidthMaxMm < normalized) RandomBrickWidthMaxMm = normalized;
                    OnPropertyChanged(nameof(LayoutSummary));
                }
            }
        }
        private double _randomBrickWidthMaxMm = 420.0;
        public double RandomBrickWidthMaxMm
        {
            get => _randomBrickWidthMaxMm;
            set
            {
                // A max under the current min is stored as the min: with min 180, a request for
                // 100 stores 180.
                var normalized = System.Math.Max(RandomBrickWidthMinMm, value);
                if (SetProperty(ref _randomBrickWidthMaxMm, normalized)) OnPropertyChanged(nameof(LayoutSummary));
            }
        }
        /// <summary>
        /// Lower bound, at least 1 mm, passed to the engine as MinGeneratedBrickWidthFeet; the
        /// other MinGenerated values follow the same clamp.
        /// </summary>
        private double _minGeneratedBrickWidthMm = 5.0;
        public double MinGeneratedBrickWidthMm { get => _minGeneratedBrickWidthMm; set => SetProperty(ref _minGeneratedBrickWidthMm, System.Math.Max(1.0, value)); }
        private bool _enableRandomBrickHeight = false;
        public bool EnableRandomBrickHeight { get => _enableRandomBrickHeight; set { if (SetProperty(ref _enableRandomBrickHeight, value)) { OnPropertyChanged(nameof(IsTileHeightEditable)); OnPropertyChanged(nameof(LayoutSummary)); } } }
        private double _randomBrickHeightMinMm = 220.0;
        public double RandomBrickHeightMinMm
        {
            get => _randomBrickHeightMinMm;
            set
            {
                var normalized = System.Math.Max(1.0, value);
                if (SetProperty(ref _randomBrickHeightMinMm, normalized))
                {
                    if (_randomBrickHeightMaxMm < normalized) RandomBrickHeightMaxMm = normalized;
                    OnPropertyChanged(nameof(LayoutSummary));
                }
            }
        }
        private double _randomBrickHeightMaxMm = 380.0;
        public double RandomBrickHeightMaxMm
        {
            get => _randomBrickHeightMaxMm;
            set
            {
                var normalized = System.Math.Max(RandomBrickHeightMinMm, value);
                if (SetProperty(ref _randomBrickHeightMaxMm, normalized)) OnPropertyChanged(nameof(LayoutSummary));
            }
        }
        private double _minGeneratedBrickHeightMm = 5.0;
        public double MinGeneratedBrickHeightMm { get => _minGeneratedBrickHeightMm; set => SetProperty(ref _minGeneratedBrickHeightMm, System.Math.Max(1.0, value)); }
        /// <summary>
        /// The masonry ranges follow the same min/max pattern as the brick ranges, with width,
        /// height and depth each pushing their max up when the min passes it.
        /// </summary>
        private double _randomMasonryWidthMinMm = 180.0;
        public double RandomMasonryWidthMinMm
        {
            get => _randomMasonryWidthMinMm;
            set
            {
                var normalized = System.Math.Max(1.0, value);
                if (SetProperty(ref _randomMasonryWidthMinMm, normalized))
                {
                    if (_randomMasonryWidthMaxMm < normalized) RandomMasonryWidthMaxMm = normalized;
                    OnPropertyChanged(nameof(LayoutSummary));
                }
            }
        }
        private double _randomMasonryWidthMaxMm = 520.0;
        public double RandomMasonryWidthMaxMm
        {
            get => _randomMasonryWidthMaxMm;
            set
            {
                var normalized = System.Math.Max(RandomMasonryWidthMinMm, value);
                if (SetProperty(ref _randomMasonryWidthMaxMm, normalized)) OnPropertyChanged(nameof(LayoutSummary));
            }
        }
        private double _randomMasonryHeightMinMm = 120.0;
        public double RandomMasonryHeightMinMm
        {
            get => _randomMasonryHeightMinMm;
            set
            {
                var normalized = System.Math.Max(1.0, value);
                if (SetProperty(ref _randomMasonryHeightMinMm, normalized))
                {
                    if (_randomMasonryHeightMaxMm < normalized) RandomMasonryHeightMaxMm = normalized;
                    OnPropertyChanged(nameof(LayoutSummary));
                }
            }
        }
        private double _randomMasonryHeightMaxMm = 360.0;
        public double RandomMasonryHeightMaxMm
        {
            get => _randomMasonryHeightMaxMm;
            set
            {
                var normalized = System.Math.Max(RandomMasonryHeightMinMm, value);
                if (SetProperty(ref _randomMasonryHeightMaxMm, normalized)) OnPropertyChanged(nameof(LayoutSummary));
            }
        }
        private double _randomMasonryDepthMinMm = 30.0;
        public double RandomMasonryDepthMinMm
        {
            get => _randomMasonryDepthMinMm;
            set
            {
                var normalized = System.Math.Max(1.0, value);
                if (SetProperty(ref _randomMasonryDepthMinMm, normalized))
                {
                    if (_randomMasonryDepthMaxMm < normalized) RandomMasonryDepthMaxMm = normalized;
                    OnPropertyChanged(nameof(LayoutSummary));
                }
            }
        }
        private double _randomMasonryDepthMaxMm = 120.0;
        public double RandomMasonryDepthMaxMm
        {
            get => _randomMasonryDepthMaxMm;
            set
            {
                var normalized = System.Math.Max(RandomMasonryDepthMinMm, value);
                if (SetProperty(ref _randomMasonryDepthMaxMm, normalized)) OnPropertyChanged(nameof(LayoutSummary));
            }
        }
        private double _minGeneratedMasonryWidthMm = 5.0;
        public double MinGeneratedMasonryWidthMm { get => _minGeneratedMasonryWidthMm; set => SetProperty(ref _minGeneratedMasonryWidthMm, System.Math.Max(1.0, value)); }
        private double _minGeneratedMasonryHeightMm = 5.0;
        public double MinGeneratedMasonryHeightMm { get => _minGeneratedMasonryHeightMm; set => SetProperty(ref _minGeneratedMasonryHeightMm, System.Math.Max(1.0, value)); }
        private double _randomMasonryRowJitterPercent = 35.0;
        /// <summary>
        /// Kept between 0 and 100 percent.
        /// </summary>
        public double RandomMasonryRowJitterPercent { get => _randomMasonryRowJitterPercent; set => SetProperty(ref _randomMasonryRowJitterPercent, System.Math.Max(0.0, System.Math.Min(100.0, value))); }
        /// <summary>
        /// The stone ranges use the same min/max pattern and are shared by both stone layouts, as
        /// LayoutSummary shows for each.
        /// </summary>
        private double _randomStoneWidthMinMm = 180.0;
        public double RandomStoneWidthMinMm
        {
            get => _randomStoneWidthMinMm;
            set
            {
                var normalized = System.Math.Max(1.0, value);
                if (SetProperty(ref _randomStoneWidthMinMm, normalized))
                {
                    if (_randomStoneWidthMaxMm < normalized) RandomStoneWidthMaxMm = normalized;
                    OnPropertyChanged(nameof(LayoutSummary));
                }
            }
        }
        private double _randomStoneWidthMaxMm = 620.0;
        public double RandomStoneWidthMaxMm
        {
            get => _randomStoneWidthMaxMm;
            set
            {
                var normalized = System.Math.Max(RandomStoneWidthMinMm, value);
                if (SetProperty(ref _randomStoneWidthMaxMm, normalized)) OnPropertyChanged(nameof(LayoutSummary));
            }
        }
        private double _randomStoneHeightMinMm = 120.0;
        public double RandomStoneHeightMinMm
        {
            get => _randomStoneHeightMinMm;
            set
            {
                var normalized = System.Math.Max(1.0, value);
                if (SetProperty(ref _randomStoneHeightMinMm, normalized))
                {
                    if (_randomStoneHeightMaxMm < normalized) RandomStoneHeightMaxMm = normalized;
                    OnPropertyChanged(nameof(LayoutSummary));
                }
            }
        }
        private double _randomStoneHeightMaxMm = 420.0;
        public double RandomStoneHeightMaxMm
        {
            get => _randomStoneHeightMaxMm;
            set
            {
                var normalized = System.Math.Max(RandomStoneHeightMinMm, value);
                if (SetProperty(ref _randomStoneHeightMaxMm, normalized)) OnPropertyChanged(nameof(LayoutSummary));
            }
        }
        private double _randomStoneDepthMinMm = 30.0;
        public double RandomStoneDepthMinMm
        {
            get => _randomStoneDepthMinMm;
            set
            {
                var normalized = System.Math.Max(1.0, value);
                if (SetProperty(ref _randomStoneDepthMinMm, normalized))
                {
                    if (_randomStoneDepthMaxMm < normalized) RandomStoneDepthMaxMm = normalized;
                    OnPropertyChanged(nameof(LayoutSummary));
                }
            }
        }
        private double _randomStoneDepthMaxMm = 140.0;
        public double RandomStoneDepthMaxMm
        {
            get => _randomStoneDepthMaxMm;
            set
            {
                var normalized = System.Math.Max(RandomStoneDepthMinMm, value);
                if (SetProperty(ref _randomStoneDepthMaxMm, normalized)) OnPropertyChanged(nameof(LayoutSummary));
            }
        }
        private double _minGeneratedStoneWidthMm = 5.0;
        public double MinGeneratedStoneWidthMm { get => _minGeneratedStoneWidthMm; set => SetProperty(ref _minGeneratedStoneWidthMm, System.Math.Max(1.0, value)); }
        private double _minGeneratedStoneHeightMm = 5.0;
        public double MinGeneratedStoneHeightMm { get => _minGeneratedStoneHeightMm; set => SetProperty(ref _minGeneratedStoneHeightMm, System.Math.Max(1.0, value)); }
        private double _randomStoneFillPercent = 55.0;
        /// <summary>
        /// Kept between 5 and 95 percent, so the stone fill can never be zero or total; it raises
        /// LayoutSummary, which prints it for the plain stone layout.
        /// </summary>
        public double RandomStoneFillPercent { get => _randomStoneFillPercent; set { if (SetProperty(ref _randomStoneFillPercent, System.Math.Max(5.0, System.Math.Min(95.0, value)))) OnPropertyChanged(nameof(LayoutSummary)); } }
        private int _randomStoneMaxPlacementAttempts = 2500;
        /// <summary>
        /// At least 100 attempts; a request for 50 stores 100.
        /// </summary>
        public int RandomStoneMaxPlacementAttempts { get => _randomStoneMaxPlacementAttempts; set => SetProperty(ref _randomStoneMaxPlacementAttempts, System.Math.Max(100, value)); }
        private double _baseDepthMm = 50.0;
        /// <summary>
        /// Start depth, at least 0.1 mm, while the end depth is at least 1 mm, so a copied start
        /// depth under 1 mm becomes 1 mm at the end.
        /// </summary>
        public double BaseDepthMm { get => _baseDepthMm; set => SetProperty(ref _baseDepthMm, System.Math.Max(0.1, value)); }
        private double _endBaseDepthMm = 50.0;
        public double EndBaseDepthMm { get => _endBaseDepthMm; set => SetProperty(ref _endBaseDepthMm, System.Math.Max(1.0, value)); }
        private bool _useEndBaseDepth = false;
        /// <summary>
        /// When the end depth is switched on while it still holds its 50 mm default, within 0.001,
        /// it is first seeded from the start depth. With a base depth of 80 mm, the end depth
        /// becomes 80 mm. An end depth the user already changed is kept.
        /// </summary>
        public bool UseEndBaseDepth { 
            get => _useEndBaseDepth; 
            set {
                if (SetProperty(ref _useEndBaseDepth, value)) {
                    if (value && System.Math.Abs(EndBaseDepthMm - 50.0) < 0.001) {
                        EndBaseDepthMm = BaseDepthMm;
                    }
                }
            }
        }
        
        // ─── C) WAVE GEOMETRY ───
        private double _amplitudeMm = 100.0;
        /// <summary>
        /// Amplitude may be zero, while the wave length value is at least 50 mm.
        /// </summary>
        public double AmplitudeMm { get => _amplitudeMm; set => SetProperty(ref _amplitudeMm, System.Math.Max(0.0, value)); }
        private double _frequencyMm = 2000.0;
        public double FrequencyMm { get => _frequencyMm; set => SetProperty(ref _frequencyMm, System.Math.Max(50.0, value)); }
        private double _phaseAlignment = 0.0;
        /// <summary>
        /// Stored as entered and divided by 100 when placed in the wave options, so 25 becomes a
        /// phase of 0.25.
        /// </summary>
        public double PhaseAlignment { get => _phaseAlignment; set => SetProperty(ref _phaseAlignment, value); }
        private bool _isPhaseRandom = false;
        /// <summary>
        /// Both random-phase and noise setters raise IsSeedApplicable, because the seed field is
        /// shown when either is active.
        /// </summary>
        public bool IsPhaseRandom { get => _isPhaseRandom; set { if (SetProperty(ref _isPhaseRandom, value)) OnPropertyChanged(nameof(IsSeedApplicable)); } }
        private double _waveNoise = 0.0;
        public double WaveNoise { get => _waveNoise; set { if (SetProperty(ref _waveNoise, value)) OnPropertyChanged(nameof(IsSeedApplicable)); } }
        private int _randomSeed = 42;
        /// <summary>
        /// RandomizeSeedCommand replaces it with a value from 1 up to int.MaxValue - 1.
        /// </summary>
        public int RandomSeed { get => _randomSeed; set => SetProperty(ref _randomSeed, value); }

        private bool _useFalloff = true;
        public bool UseFalloff { get => _useFalloff; set { if (SetProperty(ref _useFalloff, value)) OnPropertyChanged(nameof(ShowFalloffControls)); } }
        private double _falloffWaves = 3.0;
        /// <summary>
        /// Clamped to 1 through 10.
        /// </summary>
        public double FalloffWaves { get => _falloffWaves; set => SetProperty(ref _falloffWaves, System.Math.Max(1.0, System.Math.Min(10.0, value))); }
        private bool _useSplineFade = true;
        public bool UseSplineFade { get => _useSplineFade; set { if (SetProperty(ref _useSplineFade, value)) OnPropertyChanged(nameof(ShowSplineFadeLength)); } }
        private double _splineFadeLengthMm = 1000.0;
        /// <summary>
        /// Zero is allowed; the value is sent to the wave options in feet.
        /// </summary>
        public double SplineFadeLengthMm { get => _splineFadeLengthMm; set => SetProperty(ref _splineFadeLengthMm, System.Math.Max(0.0, value)); }
        
        // ─── D) RIGGING ───
        private bool _flipNormal = false;
        public bool FlipNormal { get => _flipNormal; set => SetProperty(ref _flipNormal, value); }
        private double _rotationAngle = 0.0;
        /// <summary>
        /// Tile-tab rotation in degrees; OnGenerate converts it to radians, and on the Wave Brick
        /// tab it uses WaveBrickRotationAngleDeg instead.
        /// </summary>
        public double RotationAngle { get => _rotationAngle; set => SetProperty(ref _rotationAngle, value); }
        private double _herringboneAngle = 45.0;
        /// <summary>
        /// Kept between 5 and 85 degrees; ApplySettings separately replaces a stored value of 0.001
        /// or less with 45.
        /// </summary>
        public double HerringboneAngle { get => _herringboneAngle; set => SetProperty(ref _herringboneAngle, System.Math.Max(5.0, System.Math.Min(85.0, value))); }

        // ─── TABS (Wave Tile / Wave Brick) ───
        private int _activeTabIndex = 0;
        public int ActiveTabIndex { get => _activeTabIndex; set => SetProperty(ref _activeTabIndex, value); }
        /// <summary>
        /// Tab index 1 is the Wave Brick tab; any other index counts as Wave Tile. The setter of
        /// ActiveTabIndex raises nothing for this flag, so it is read fresh whenever OnGenerate or
        /// OnPickFace runs.
        /// </summary>
        public bool IsWaveBrickTab => ActiveTabIndex == 1;

        /// <summary>
        /// Brick sizes are at least 1 mm; joints and the spacing maximum may be zero; the offset
        /// stays between 0 and 100 percent.
        /// </summary>
        private double _waveBrickWidthMm = 240.0;
        public double WaveBrickWidthMm { get => _waveBrickWidthMm; set => SetProperty(ref _waveBrickWidthMm, System.Math.Max(1.0, value)); }
        private double _waveBrickHeightMm = 80.0;
        public double WaveBrickHeightMm { get => _waveBrickHeightMm; set => SetProperty(ref _waveBrickHeightMm, System.Math.Max(1.0, value)); }
        private double _waveBrickDepthMm = 50.0;
        public double WaveBrickDepthMm { get => _waveBrickDepthMm; set => SetProperty(ref _waveBrickDepthMm, System.Math.Max(1.0, value)); }
        private double _waveBrickJointMm = 12.0;
        public double WaveBrickJointMm { get => _waveBrickJointMm; set => SetProperty(ref _waveBrickJointMm, System.Math.Max(0.0, value)); }
        private double _waveBrickVerticalJointMm = 12.0;
        public double WaveBrickVerticalJointMm { get => _waveBrickVerticalJointMm; set => SetProperty(ref _waveBrickVerticalJointMm, System.Math.Max(0.0, value)); }
        private double _waveBrickOffsetPercent = 50.0;
        public double WaveBrickOffsetPercent { get => _waveBrickOffsetPercent; set => SetProperty(ref _waveBrickOffsetPercent, System.Math.Max(0.0, System.Math.Min(100.0, value))); }
        private bool _waveBrickEnableSpacingWave = true;
        public bool WaveBrickEnableSpacingWave { get => _waveBrickEnableSpacingWave; set => SetProperty(ref _waveBrickEnableSpacingWave, value); }
        private double _waveBrickSpacingMaxMm = 60.0;
        public double WaveBrickSpacingMaxMm { get => _waveBrickSpacingMaxMm; set => SetProperty(ref _waveBrickSpacingMaxMm, System.Math.Max(0.0, value)); }
        private bool _waveBrickRotationEnable = true;
        /// <summary>
        /// Enable flag and mode together decide the rotation kind, so both setters raise all three
        /// derived flags.
        /// </summary>
        public bool WaveBrickRotationEnable { get => _waveBrickRotationEnable; set { if (SetProperty(ref _waveBrickRotationEnable, value)) { OnPropertyChanged(nameof(WaveBrickEnableRotationWave)); OnPropertyChanged(nameof(IsRotationWaveMode)); OnPropertyChanged(nameof(IsRotationSpiralMode)); } } }

        private string _waveBrickRotationMode = "Wave";
        public ObservableCollection<string> WaveBrickRotationModeOptions { get; } = new ObservableCollection<string> { "Wave", "Spiral" };
        public string WaveBrickRotationMode
        {
            get => _waveBrickRotationMode;
            set { if (SetProperty(ref _waveBrickRotationMode, value)) { OnPropertyChanged(nameof(WaveBrickEnableRotationWave)); OnPropertyChanged(nameof(IsRotationWaveMode)); OnPropertyChanged(nameof(IsRotationSpiralMode)); } }
        }
        /// <summary>
        /// Wave and Spiral rotation exclude each other, and both are false while rotation is
        /// disabled.
        /// </summary>
        public bool IsRotationWaveMode => WaveBrickRotationEnable && WaveBrickRotationMode == "Wave";
        public bool IsRotationSpiralMode => WaveBrickRotationEnable && WaveBrickRotationMode == "Spiral";
        /// <summary>
        /// Alias of IsRotationWaveMode, kept as its own property because it is passed to the engine
        /// and stored in settings under this name.
        /// </summary>
        public bool WaveBrickEnableRotationWave => IsRotationWaveMode;
        public ObservableCollection<string> WaveBrickSpiralAxisOptions { get; } = new ObservableCollection<string> { "Row (horizontal — twist along U)", "Column (vertical — twist along V)" };
        private string _waveBrickSpiralAxis = "Row (horizontal — twist along U)";
        /// <summary>
        /// Only the prefix matters: OnGenerate treats text starting with "Row" as spiral along U,
        /// and anything else as the other axis.
        /// </summary>
        public string WaveBrickSpiralAxis { get => _waveBrickSpiralAxis; set => SetProperty(ref _waveBrickSpiralAxis, value); }
        private double _waveBrickSpiralPitchMm = 3000.0;
        public double WaveBrickSpiralPitchMm { get => _waveBrickSpiralPitchMm; set => SetProperty(ref _waveBrickSpiralPitchMm, System.Math.Max(1.0, value)); }
        private double _waveBrickSpiralRadiusMm = 1000.0;
        public double WaveBrickSpiralRadiusMm { get => _waveBrickSpiralRadiusMm; set => SetProperty(ref _waveBrickSpiralRadiusMm, System.Math.Max(0.0, value)); }
        /// <summary>
        /// Spiral centre points in world coordinates; each pick appends one, and a copy is passed
        /// to the engine.
        /// </summary>
        private readonly System.Collections.Generic.List<XYZ> _spiralPoints = new System.Collections.Generic.List<XYZ>();
        private string _spiralPointStatus = "CHƯA CHỌN ĐIỂM (trống = xoắn toàn mặt)";
        public string SpiralPointStatus { get => _spiralPointStatus; set => SetProperty(ref _spiralPointStatus, value); }
        private bool _waveBrickSpiralAutoSine = false;
        public bool WaveBrickSpiralAutoSine { get => _waveBrickSpiralAutoSine; set => SetProperty(ref _waveBrickSpiralAutoSine, value); }
        private int _waveBrickSpiralSineCount = 12;
        /// <summary>
        /// Clamped between 2 and 500.
        /// </summary>
        public int WaveBrickSpiralSineCount { get => _waveBrickSpiralSineCount; set => SetProperty(ref _waveBrickSpiralSineCount, System.Math.Max(2, System.Math.Min(500, value))); }
        private double _waveBrickSpiralSineAmpMm = 800.0;
        public double WaveBrickSpiralSineAmpMm { get => _waveBrickSpiralSineAmpMm; set => SetProperty(ref _waveBrickSpiralSineAmpMm, System.Math.Max(0.0, value)); }
        private double _waveBrickSpiralSineCycles = 2.0;
        public double WaveBrickSpiralSineCycles { get => _waveBrickSpiralSineCycles; set => SetProperty(ref _waveBrickSpiralSineCycles, System.Math.Max(0.0, value)); }
        /// <summary>
        /// Holds at most two points, start then end; OnPickSpiralSineEndpoint restarts the pair
        /// once it is full, and OnGenerate refuses to run auto-sine spiral with fewer than two.
        /// </summary>
        private readonly System.Collections.Generic.List<XYZ> _spiralSinePoints = new System.Collections.Generic.List<XYZ>();
        private string _spiralSinePointStatus = "CHƯA CHỌN (cần pick 2 điểm: đầu–cuối)";
        public string SpiralSinePointStatus { get => _spiralSinePointStatus; set => SetProperty(ref _spiralSinePointStatus, value); }
        private bool _tileKeepWhole = false;
        public bool TileKeepWhole { get => _tileKeepWhole; set => SetProperty(ref _tileKeepWhole, value); }
        private bool _waveBrickKeepWhole = false;
        public bool WaveBrickKeepWhole { get => _waveBrickKeepWhole; set => SetProperty(ref _waveBrickKeepWhole, value); }
        private double _waveBrickRotationAmpDeg = 12.0;
        /// <summary>
        /// Rotation amplitude stays between 0 and 180 degrees and is turned into radians in
        /// OnGenerate.
        /// </summary>
        public double WaveBrickRotationAmpDeg { get => _waveBrickRotationAmpDeg; set => SetProperty(ref _waveBrickRotationAmpDeg, System.Math.Max(0.0, System.Math.Min(180.0, value))); }

        private bool _waveBrickRotationFromCenter = false;
        public bool WaveBrickRotationFromCenter { get => _waveBrickRotationFromCenter; set => SetProperty(ref _waveBrickRotationFromCenter, value); }
        private double _waveBrickWaveAngleDeg = 0.0;
        public double WaveBrickWaveAngleDeg { get => _waveBrickWaveAngleDeg; set => SetProperty(ref _waveBrickWaveAngleDeg, System.Math.Max(0.0, System.Math.Min(180.0, value))); }
        /// <summary>
        /// "Auto (Vertical)" is never sent to the engine as text; OnGenerate swaps it for "World
        /// Vertical".
        /// </summary>
        public ObservableCollection<string> WaveBrickReferenceDirectionOptions { get; } = new ObservableCollection<string> { "Auto (Vertical)", "World Vertical", "World Horizontal", "Face U", "Face V" };
        private string _waveBrickReferenceDirection = "Auto (Vertical)";
        public string WaveBrickReferenceDirection { get => _waveBrickReferenceDirection; set => SetProperty(ref _waveBrickReferenceDirection, value); }
        private double _waveBrickRotationAngleDeg = 0.0;
        /// <summary>
        /// Kept between -180 and 180 degrees.
        /// </summary>
        public double WaveBrickRotationAngleDeg { get => _waveBrickRotationAngleDeg; set => SetProperty(ref _waveBrickRotationAngleDeg, System.Math.Max(-180.0, System.Math.Min(180.0, value))); }
        private bool _waveBrickAmpFromCenter = false;
        /// <summary>
        /// Raises ShowAttractorPicker2, which reads this flag.
        /// </summary>
        public bool WaveBrickAmpFromCenter { get => _waveBrickAmpFromCenter; set { if (SetProperty(ref _waveBrickAmpFromCenter, value)) OnPropertyChanged(nameof(ShowAttractorPicker2)); } }

        private bool _waveBrickAmpModEnable = false;
        public bool WaveBrickAmpModEnable { get => _waveBrickAmpModEnable; set => SetProperty(ref _waveBrickAmpModEnable, value); }
        private double _waveBrickAmpModWavelengthMm = 1500.0;
        public double WaveBrickAmpModWavelengthMm { get => _waveBrickAmpModWavelengthMm; set => SetProperty(ref _waveBrickAmpModWavelengthMm, System.Math.Max(50.0, value)); }
        private double _waveBrickAmpModDepthPercent = 60.0;
        public double WaveBrickAmpModDepthPercent { get => _waveBrickAmpModDepthPercent; set => SetProperty(ref _waveBrickAmpModDepthPercent, System.Math.Max(0.0, System.Math.Min(100.0, value))); }
        public bool IsStandardSineMode => SelectedWaveMode == "Standard Sine";
        /// <summary>
        /// Brick-tab counterpart of ShowAttractorPicker1, keyed on WaveBrickAmpFromCenter; the mode
        /// setter raises both.
        /// </summary>
        public bool ShowAttractorPicker2 => IsAttractorMode || IsParabolaAttractorMode || (WaveBrickAmpFromCenter && IsStandardSineMode);

        /// <summary>
        /// Created in the constructor. Most commands can run only while IsLoading is false, and the
        /// pick commands other than the face pick also need a face.
        /// </summary>
        public ICommand PickFaceCommand { get; }
        public ICommand SelectExistingCommand { get; }
        public ICommand SelectAllCommand { get; }
        public ICommand PickAttractorCommand { get; }
        public ICommand ClearAttractorCommand { get; }
        public ICommand PickSplineCommand { get; }
        public ICommand ClearSplineCommand { get; }
        public ICommand PickOriginCommand { get; }
        public ICommand ClearOriginCommand { get; }
        public ICommand PickSpiralPointCommand { get; }
        public ICommand ClearSpiralPointCommand { get; }
        public ICommand PickSpiralSineEndpointsCommand { get; }
        public ICommand ClearSpiralSineEndpointsCommand { get; }
        public ICommand RandomizeSeedCommand { get; }
        public ICommand GenerateCommand { get; }
        public ICommand CreateOffFilterCommand { get; }

        /// <summary>
        /// Order matters here: settings go into the backing fields before the commands exist, so no
        /// change notifications or command checks run against half-loaded state. Materials are
        /// loaded last.
        /// </summary>
        public WaveTileViewModel(Autodesk.Revit.UI.UIDocument uidoc, WaveTileWindow window)
        {
            _uidoc = uidoc; _doc = uidoc.Document; _window = window;
            // Loads the stored settings under the key "WaveTile", the same key Dispose saves
            // under.
            ApplySettings(AQSettingsManager.Load<WaveTileSettings>("WaveTile"));
            PickFaceCommand = new RelayCommand(OnPickFace, () => !IsLoading);
            // Also needs a face reference and at least one tile found on it, so it stays disabled
            // until FindExistingTiles reports a positive count.
            SelectExistingCommand = new RelayCommand(OnSelectExisting, () => !IsLoading && ExistingCount > 0 && !string.IsNullOrEmpty(_faceStableRef));
            SelectAllCommand = new RelayCommand(OnSelectAll, () => !IsLoading);
            PickAttractorCommand = new RelayCommand(OnPickAttractor, () => !IsLoading && _targetFace != null);
            ClearAttractorCommand = new RelayCommand(OnClearAttractor);
            PickSplineCommand = new RelayCommand(OnPickSpline, () => !IsLoading && _targetFace != null);
            ClearSplineCommand = new RelayCommand(OnClearSpline);
            PickOriginCommand = new RelayCommand(OnPickOrigin, () => !IsLoading && _targetFace != null);
            ClearOriginCommand = new RelayCommand(OnClearOrigin);
            PickSpiralPointCommand = new RelayCommand(OnPickSpiralPoint, () => !IsLoading && _targetFace != null);
            ClearSpiralPointCommand = new RelayCommand(OnClearSpiralPoint);
            PickSpiralSineEndpointsCommand = new RelayCommand(OnPickSpiralSineEndpoint, () => !IsLoading && _targetFace != null);
            ClearSpiralSineEndpointsCommand = new RelayCommand(OnClearSpiralSineEndpoint);
            // System.Random.Next excludes its upper bound, so the new seed runs from 1 to
            // int.MaxValue - 1 and is never zero or negative.
            RandomizeSeedCommand = new RelayCommand(() => RandomSeed = new System.Random().Next(1, int.MaxValue));
            CreateOffFilterCommand = new RelayCommand(OnCreateOffFilter, () => !IsLoading);
            // Generation needs a face; both point-attractor modes also need at least one attractor
            // point; both spline modes need at least one curve. For example, "Attractor (Sin)"
            // with no points stays disabled, while "Random (Noise)" with a face is enabled.
            GenerateCommand = new RelayCommand(OnGenerate, () => !IsLoading && _targetFace != null && ((!IsAttractorMode && !IsParabolaAttractorMode) || _attractors.Any()) && (!IsSplineMode || _isSplineSelected));
            
            LoadMaterials();
        }

        /// <summary>
        /// Clears first so the collection holds each material once.
        /// </summary>
        private void LoadMaterials()
        {
            Materials.Clear();
            // Collects every Material element in the document and sorts by name before adding, so
            // the list appears alphabetically.
            var mats = new FilteredElementCollector(_doc).OfClass(typeof(Material)).Cast<Material>().OrderBy(m => m.Name).ToList();
            foreach (var m in mats) Materials.Add(m);
        }

        /// <summary>
        /// Writes straight to backing fields, bypassing clamps, min/max coupling and change
        /// notifications, so stored values are taken as they are. Only a handful are corrected: the
        /// wave mode, the old layout name, the herringbone angle, the rotation mode and the spiral
        /// axis.
        /// </summary>
        private void ApplySettings(WaveTileSettings s)
        {
            // An unknown or null stored mode ends as "Standard Sine", because Contains rejects
            // anything not in WaveModeOptions.
            var modeSave = NormalizeLegacyWaveMode(s.SelectedWaveMode);
            _selectedWaveMode = WaveModeOptions.Contains(modeSave) ? modeSave : "Standard Sine"; _selectedReferenceDirection = s.SelectedReferenceDirection;
            // A stored "Herringbone" becomes "Chevron"; every other layout string, including
            // "Herringbone (Interlocking)", is kept unchanged.
            _selectedLayoutMode = s.SelectedLayoutMode == "Herringbone" ? "Chevron" : s.SelectedLayoutMode;
            _selectedTileShape = s.SelectedTileShape; _selectedTileSurfaceMode = s.SelectedTileSurfaceMode;
            _tileWidthMm = s.TileWidthMm; _tileHeightMm = s.TileHeightMm;
            _jointHorizontalMm = s.JointHorizontalMm; _jointVerticalMm = s.JointVerticalMm;
            _baseDepthMm = s.BaseDepthMm; _useEndBaseDepth = s.UseEndBaseDepth; _endBaseDepthMm = s.EndBaseDepthMm;
            _amplitudeMm = s.AmplitudeMm; _frequencyMm = s.FrequencyMm; _phaseAlignment = s.PhaseAlignment;
            _isPhaseRandom = s.IsPhaseRandom; _waveNoise = s.WaveNoise; _randomSeed = s.RandomSeed;
            _useFalloff = s.UseFalloff; _falloffWaves = s.FalloffWaves; _useSplineFade = s.UseSplineFade;
            _splineFadeLengthMm = s.SplineFadeLengthMm;
            _flipNormal = s.FlipNormal; _rotationAngle = s.RotationAngle;
            // Stored angles of 0.001 degrees or less become 45 degrees.
            _herringboneAngle = s.HerringboneAngle > 0.001 ? s.HerringboneAngle : 45.0;
            _isSmartSync = s.IsSmartSync;
            _brickOffsetPercent = s.BrickOffsetPercent; _alternateBrickDirection = s.AlternateBrickDirection; _brickStartRowMode = s.BrickStartRowMode;
            _enableRandomBrickWidth = s.EnableRandomBrickWidth; _randomBrickWidthMinMm = s.RandomBrickWidthMinMm; _randomBrickWidthMaxMm = s.RandomBrickWidthMaxMm; _minGeneratedBrickWidthMm = s.MinGeneratedBrickWidthMm;
            _enableRandomBrickHeight = s.EnableRandomBrickHeight; _randomBrickHeightMinMm = s.RandomBrickHeightMinMm; _randomBrickHeightMaxMm = s.RandomBrickHeightMaxMm; _minGeneratedBrickHeightMm = s.MinGeneratedBrickHeightMm;
            _randomMasonryWidthMinMm = s.RandomMasonryWidthMinMm; _randomMasonryWidthMaxMm = s.RandomMasonryWidthMaxMm;
            _randomMasonryHeightMinMm = s.RandomMasonryHeightMinMm; _randomMasonryHeightMaxMm = s.RandomMasonryHeightMaxMm;
            _randomMasonryDepthMinMm = s.RandomMasonryDepthMinMm; _randomMasonryDepthMaxMm = s.RandomMasonryDepthMaxMm;
            _minGeneratedMasonryWidthMm = s.MinGeneratedMasonryWidthMm; _minGeneratedMasonryHeightMm = s.MinGeneratedMasonryHeightMm;
            _randomMasonryRowJitterPercent = s.RandomMasonryRowJitterPercent;
            _randomStoneWidthMinMm = s.RandomStoneWidthMinMm; _randomStoneWidthMaxMm = s.RandomStoneWidthMaxMm;
            _randomStoneHeightMinMm = s.RandomStoneHeightMinMm; _randomStoneHeightMaxMm = s.RandomStoneHeightMaxMm;
            _randomStoneDepthMinMm = s.RandomStoneDepthMinMm; _randomStoneDepthMaxMm = s.RandomStoneDepthMaxMm;
            _minGeneratedStoneWidthMm = s.MinGeneratedStoneWidthMm; _minGeneratedStoneHeightMm = s.MinGeneratedStoneHeightMm;
            _randomStoneFillPercent = s.RandomStoneFillPercent; _randomStoneMaxPlacementAttempts = s.RandomStoneMaxPlacementAttempts;
            _waveAngleDeg = s.WaveAngleDeg;
            _tileAmpFromCenter = s.TileAmpFromCenter; _tileAmpModEnable = s.TileAmpModEnable; _tileAmpModWavelengthMm = s.TileAmpModWavelengthMm; _tileAmpModDepthPercent = s.TileAmpModDepthPercent;
            _activeTabIndex = s.ActiveTabIndex;
            _waveBrickWidthMm = s.WaveBrickWidthMm; _waveBrickHeightMm = s.WaveBrickHeightMm; _waveBrickDepthMm = s.WaveBrickDepthMm;
            _waveBrickJointMm = s.WaveBrickJointMm; _waveBrickVerticalJointMm = s.WaveBrickVerticalJointMm; _waveBrickOffsetPercent = s.WaveBrickOffsetPercent;
            _waveBrickEnableSpacingWave = s.WaveBrickEnableSpacingWave; _waveBrickSpacingMaxMm = s.WaveBrickSpacingMaxMm;
            // The stored rotation mode may use any of several spellings; each is mapped onto the
            // enable flag and one of the two current modes, "Wave" or "Spiral".
            switch (s.WaveBrickRotationMode)
            {
                // This stored value turns rotation off whatever the stored enable flag says, and
                // leaves the mode on "Wave".
                case "Tắt":
                    _waveBrickRotationEnable = false;
                    _waveBrickRotationMode = "Wave";
                    break;
                case "Theo sóng":
                case "Wave":
                    _waveBrickRotationEnable = s.WaveBrickRotationEnable; _waveBrickRotationMode = "Wave";
                    break;
                case "Xoắn ốc":
                case "Spiral":
                    _waveBrickRotationEnable = s.WaveBrickRotationEnable; _waveBrickRotationMode = "Spiral";
                    break;
                // Any other value, null included, takes the enable flag from
                // WaveBrickEnableRotationWave with the mode set to "Wave".
                default:
                    _waveBrickRotationEnable = s.WaveBrickEnableRotationWave; _waveBrickRotationMode = "Wave";
                    break;
            }
            // Only the two column prefixes select the column axis; null or any other text becomes
            // the row axis.
            _waveBrickSpiralAxis = s.WaveBrickSpiralAxis != null && (s.WaveBrickSpiralAxis.StartsWith("Cột") || s.WaveBrickSpiralAxis.StartsWith("Column")) ? "Column (vertical — twist along V)" : "Row (horizontal — twist along U)";
            _waveBrickSpiralPitchMm = s.WaveBrickSpiralPitchMm; _waveBrickSpiralRadiusMm = s.WaveBrickSpiralRadiusMm;
            _tileKeepWhole = s.TileKeepWhole; _waveBrickKeepWhole = s.WaveBrickKeepWhole;
            _waveBrickSpiralAutoSine = s.WaveBrickSpiralAutoSine; _waveBrickSpiralSineCount = s.WaveBrickSpiralSineCount;
            _waveBrickSpiralSineAmpMm = s.WaveBrickSpiralSineAmpMm; _waveBrickSpiralSineCycles = s.WaveBrickSpiralSineCycles;
            _waveBrickRotationAmpDeg = s.WaveBrickRotationAmpDeg;
            _waveBrickRotationFromCenter = s.WaveBrickRotationFromCenter; _waveBrickWaveAngleDeg = s.WaveBrickWaveAngleDeg;
            _waveBrickReferenceDirection = s.WaveBrickReferenceDirection; _waveBrickRotationAngleDeg = s.WaveBrickRotationAngleDeg;
            _waveBrickAmpFromCenter = s.WaveBrickAmpFromCenter; _waveBrickAmpModEnable = s.WaveBrickAmpModEnable;
            _waveBrickAmpModWavelengthMm = s.WaveBrickAmpModWavelengthMm; _waveBrickAmpModDepthPercent = s.WaveBrickAmpModDepthPercent;
        }

        /// <summary>
        /// Reads the public properties, so saved values are the clamped, current ones. Both
        /// WaveBrickEnableRotationWave and WaveBrickRotationEnable are stored, which gives
        /// ApplySettings the flag it reads in each rotation-mode branch.
        /// </summary>
        private WaveTileSettings CaptureSettings() => new WaveTileSettings
        {
            SelectedWaveMode = SelectedWaveMode, SelectedReferenceDirection = SelectedReferenceDirection,
            SelectedLayoutMode = SelectedLayoutMode, SelectedTileShape = SelectedTileShape, SelectedTileSurfaceMode = SelectedTileSurfaceMode,
            TileWidthMm = TileWidthMm, TileHeightMm = TileHeightMm, JointHorizontalMm = JointHorizontalMm, JointVerticalMm = JointVerticalMm,
            BaseDepthMm = BaseDepthMm, UseEndBaseDepth = UseEndBaseDepth, EndBaseDepthMm = EndBaseDepthMm,
            AmplitudeMm = AmplitudeMm, FrequencyMm = FrequencyMm, PhaseAlignment = PhaseAlignment, IsPhaseRandom = IsPhaseRandom,
            WaveNoise = WaveNoise, RandomSeed = RandomSeed, UseFalloff = UseFalloff, FalloffWaves = FalloffWaves,
            UseSplineFade = UseSplineFade, SplineFadeLengthMm = SplineFadeLengthMm,
            FlipNormal = FlipNormal, RotationAngle = RotationAngle, HerringboneAngle = HerringboneAngle, IsSmartSync = IsSmartSync,
            BrickOffsetPercent = BrickOffsetPercent, AlternateBrickDirection = AlternateBrickDirection, BrickStartRowMode = BrickStartRowMode,
            EnableRandomBrickWidth = EnableRandomBrickWidth, RandomBrickWidthMinMm = RandomBrickWidthMinMm, RandomBrickWidthMaxMm = RandomBrickWidthMaxMm, MinGeneratedBrickWidthMm = MinGeneratedBrickWidthMm,
            EnableRandomBrickHeight = EnableRandomBrickHeight, RandomBrickHeightMinMm = RandomBrickHeightMinMm, RandomBrickHeightMaxMm = RandomBrickHeightMaxMm, MinGeneratedBrickHeightMm = MinGeneratedBrickHeightMm,
            RandomMasonryWidthMinMm = RandomMasonryWidthMinMm, RandomMasonryWidthMaxMm = RandomMasonryWidthMaxMm,
            RandomMasonryHeightMinMm = RandomMasonryHeightMinMm, RandomMasonryHeightMaxMm = RandomMasonryHeightMaxMm,
            RandomMasonryDepthMinMm = RandomMasonryDepthMinMm, RandomMasonryDepthMaxMm = RandomMasonryDepthMaxMm,
            MinGeneratedMasonryWidthMm = MinGeneratedMasonryWidthMm, MinGeneratedMasonryHeightMm = MinGeneratedMasonryHeightMm,
            RandomMasonryRowJitterPercent = RandomMasonryRowJitterPercent,
            RandomStoneWidthMinMm = RandomStoneWidthMinMm, RandomStoneWidthMaxMm = RandomStoneWidthMaxMm,
            RandomStoneHeightMinMm = RandomStoneHeightMinMm, RandomStoneHeightMaxMm = RandomStoneHeightMaxMm,
            RandomStoneDepthMinMm = RandomStoneDepthMinMm, RandomStoneDepthMaxMm = RandomStoneDepthMaxMm,
            MinGeneratedStoneWidthMm = MinGeneratedStoneWidthMm, MinGeneratedStoneHeightMm = MinGeneratedStoneHeightMm,
            RandomStoneFillPercent = RandomStoneFillPercent, RandomStoneMaxPlacementAttempts = RandomStoneMaxPlacementAttempts,
            WaveAngleDeg = WaveAngleDeg,
            TileAmpFromCenter = TileAmpFromCenter, TileAmpModEnable = TileAmpModEnable, TileAmpModWavelengthMm = TileAmpModWavelengthMm, TileAmpModDepthPercent = TileAmpModDepthPercent,
            ActiveTabIndex = ActiveTabIndex,
            WaveBrickWidthMm = WaveBrickWidthMm, WaveBrickHeightMm = WaveBrickHeightMm, WaveBrickDepthMm = WaveBrickDepthMm,
            WaveBrickJointMm = WaveBrickJointMm, WaveBrickVerticalJointMm = WaveBrickVerticalJointMm, WaveBrickOffsetPercent = WaveBrickOffsetPercent,
            WaveBrickEnableSpacingWave = WaveBrickEnableSpacingWave, WaveBrickSpacingMaxMm = WaveBrickSpacingMaxMm,
            WaveBrickEnableRotationWave = WaveBrickEnableRotationWave, WaveBrickRotationEnable = WaveBrickRotationEnable,
            WaveBrickRotationMode = WaveBrickRotationMode, WaveBrickSpiralAxis = WaveBrickSpiralAxis,
            WaveBrickSpiralPitchMm = WaveBrickSpiralPitchMm, WaveBrickSpiralRadiusMm = WaveBrickSpiralRadiusMm,
            TileKeepWhole = TileKeepWhole, WaveBrickKeepWhole = WaveBrickKeepWhole,
            WaveBrickSpiralAutoSine = WaveBrickSpiralAutoSine, WaveBrickSpiralSineCount = WaveBrickSpiralSineCount,
            WaveBrickSpiralSineAmpMm = WaveBrickSpiralSineAmpMm, WaveBrickSpiralSineCycles = WaveBrickSpiralSineCycles,
            WaveBrickRotationAmpDeg = WaveBrickRotationAmpDeg,
            WaveBrickRotationFromCenter = WaveBrickRotationFromCenter, WaveBrickWaveAngleDeg = WaveBrickWaveAngleDeg,
            WaveBrickReferenceDirection = WaveBrickReferenceDirection, WaveBrickRotationAngleDeg = WaveBrickRotationAngleDeg,
            WaveBrickAmpFromCenter = WaveBrickAmpFromCenter, WaveBrickAmpModEnable = WaveBrickAmpModEnable,
            WaveBrickAmpModWavelengthMm = WaveBrickAmpModWavelengthMm, WaveBrickAmpModDepthPercent = WaveBrickAmpModDepthPercent
        };
        /// <summary>
        /// Runs its body once only. It saves the current settings and swallows any exception from
        /// saving, so disposal itself never throws.
        /// </summary>
        public void Dispose() { if (_isDisposed) return; _isDisposed = true; try { AQSettingsManager.Save("WaveTile", CaptureSettings()); } catch { } }

        /// <summary>
        /// On a successful pick the face, its transform and its stable reference are stored, the
        /// status is updated and existing tiles are counted. A cancelled pick changes nothing and
        /// other exceptions are logged without a message to the user.
        /// </summary>
        private void OnPickFace()
        {
            try
            {
                // The prompt follows the active tab, so it is chosen at pick time.
                string tab = IsWaveBrickTab ? "Chọn mặt để tạo Wave Brick (phẳng hoặc cong một chiều)..." : "Chọn mặt phẳng hoặc cong một chiều để tạo Wave Tile...";
                var refer = _uidoc.Selection.PickObject(ObjectType.Face, tab);
                var el = _doc.GetElement(refer);
                // Geometry from an Instance is in its own coordinates, so the instance transform
                // is kept to place the face in the model; for other elements the identity is used.
                _faceTransform = el is Autodesk.Revit.DB.Instance inst ? inst.GetTransform() : Autodesk.Revit.DB.Transform.Identity;
                _targetFace = el.GetGeometryObjectFromReference(refer) as Face;
                // The stable reference is stored even if the geometry below is not a Face; in that
                // case the status line and IsFaceSelected keep their old values.
                _faceStableRef = refer.ConvertToStableRepresentation(_doc);
                if (_targetFace != null)
                {
                    FaceSelectionStatus = "SELECTED: " + el.Name.ToUpper();
                    IsFaceSelected = true;
                    FindExistingTiles();
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (System.Exception ex) { AQLogger.ErrorSilent("WaveTile.OnPickFace", ex); }
        }

        /// <summary>
        /// Refreshes ExistingCount and the sync text for the current face. Without a stable
        /// reference it returns and leaves both as they were. OnGenerate calls it again after a run
        /// so the count matches the model.
        /// </summary>
        private void FindExistingTiles()
        {
            if (string.IsNullOrEmpty(_faceStableRef)) return;
            // The engine counts tiles keyed by the face's stable reference string.
            ExistingCount = WaveTileEngine.CountExistingTiles(_doc, _faceStableRef);
            SyncStatusText = ExistingCount > 0 ? $"FOUND: {ExistingCount} EXISTING TILES — Will be replaced on Generate" : "NO EXISTING TILES ON THIS FACE";
        }

        /// <summary>
        /// Selects in Revit all tiles the engine links to the current face; with none found, it
        /// only reports that in StatusText.
        /// </summary>
        private void OnSelectExisting()
        {
            var ids = WaveTileEngine.GetExistingIds(_doc, _faceStableRef);
            if (!ids.Any()) { StatusText = "NO EXISTING TILES TO SELECT."; return; }
            _uidoc.Selection.SetElementIds(ids);
            StatusText = $"SELECTED {ids.Count} EXISTING TILE(S).";
        }

        /// <summary>
        /// Same as OnSelectExisting, but over every wave tile in the project rather than one face.
        /// </summary>
        private void OnSelectAll()
        {
            var ids = WaveTileEngine.GetAllIds(_doc);
            if (!ids.Any()) { StatusText = "NO WAVE TILES FOUND IN PROJECT."; return; }
            _uidoc.Selection.SetElementIds(ids);
            StatusText = $"SELECTED {ids.Count} TOTAL WAVE TILE(S).";
        }

        /// <summary>
        /// The filter is built inside RaiseRevit against the active document and view. The result
        /// text is then posted back through the window's dispatcher, while errors go to the error
        /// callback.
        /// </summary>
        private void OnCreateOffFilter()
        {
            StatusText = "CREATING FILTER...";
            RaiseRevit(app => {
                var activeDoc = app.ActiveUIDocument;
                var msg = AQVisibilityFilterUtils.CreateAndApplyOffFilter(activeDoc.Document, activeDoc.ActiveGraphicalView, "WaveTile");
                // BeginInvoke posts the status change onto the window's thread rather than setting
                // it from inside the Revit callback.
                _window.Dispatcher.BeginInvoke(new System.Action(() => StatusText = msg), System.Windows.Threading.DispatcherPriority.Normal);
            }, ex => { StatusText = "FILTER ERROR: " + ex.Message; });
        }

        /// <summary>
        /// Each pick appends one world point and updates the count; cancelling leaves earlier
        /// points in place.
        /// </summary>
        private void OnPickAttractor()
        {
            try { var refer = _uidoc.Selection.PickObject(ObjectType.PointOnElement, "Click to add an attractor point..."); _attractors.Add(refer.GlobalPoint); AttractorStatus = $"SELECTED: {_attractors.Count} POINT(S)"; IsAttractorSelected = true; }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { } catch (System.Exception ex) { AQLogger.ErrorSilent("WaveTile.OnPickAttractor", ex); }
        }

        private void OnClearAttractor() { _attractors.Clear(); AttractorStatus = "PLEASE SELECT ATTRACTOR POINTS"; IsAttractorSelected = false; }

        /// <summary>
        /// Each pick appends one spiral centre; an empty list is passed through to the engine as an
        /// empty copy.
        /// </summary>
        private void OnPickSpiralPoint()
        {
            try { var refer = _uidoc.Selection.PickObject(ObjectType.PointOnElement, "Click để thêm điểm tâm vùng xoắn..."); _spiralPoints.Add(refer.GlobalPoint); SpiralPointStatus = $"ĐÃ CHỌN: {_spiralPoints.Count} ĐIỂM"; }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { } catch (System.Exception ex) { AQLogger.ErrorSilent("WaveTile.OnPickSpiralPoint", ex); }
        }

        private void OnClearSpiralPoint() { _spiralPoints.Clear(); SpiralPointStatus = "CHƯA CHỌN ĐIỂM (trống = xoắn toàn mặt)"; }

        /// <summary>
        /// Works as a two-step cycle. With 0 points the pick is the start, with 1 it is the end,
        /// and with 2 the list is cleared and the pick becomes a new start. Cancelling after that
        /// clear leaves the list empty.
        /// </summary>
        private void OnPickSpiralSineEndpoint()
        {
            try
            {
                if (_spiralSinePoints.Count >= 2) _spiralSinePoints.Clear();
                var label = _spiralSinePoints.Count == 0 ? "ĐẦU" : "CUỐI";
                var refer = _uidoc.Selection.PickObject(ObjectType.PointOnElement, "Click điểm " + label + " của đường sin...");
                _spiralSinePoints.Add(refer.GlobalPoint);
                SpiralSinePointStatus = _spiralSinePoints.Count >= 2 ? "ĐÃ CHỌN: 2/2 điểm (đầu–cuối)" : $"ĐÃ CHỌN: {_spiralSinePoints.Count}/2 điểm — pick tiếp điểm CUỐI";
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { } catch (System.Exception ex) { AQLogger.ErrorSilent("WaveTile.OnPickSpiralSineEndpoint", ex); }
        }

        private void OnClearSpiralSineEndpoint() { _spiralSinePoints.Clear(); SpiralSinePointStatus = "CHƯA CHỌN (cần pick 2 điểm: đầu–cuối)"; }

        private void OnPickSpline()
        {
            try
            {
                // Allows box or multiple selection of curve elements only. New picks are added to
                // the earlier ones, so picking again extends rather than replaces the set.
                var refers = _uidoc.Selection.PickObjects(ObjectType.Element, new CurveElementSelectionFilter(), "Quét hoặc chọn nhiều đường (line/spline) — nhấn Finish/Esc khi xong...");
                foreach (var refer in refers)
                {
                    if (_doc.GetElement(refer.ElementId) is CurveElement ce && ce.GeometryCurve != null)
                    {
                        var eid = ce.Id;
                        // Skips elements already picked, so the same curve picked twice is stored
                        // once and the two lists stay the same length.
                        if (!_splineElementIds.Contains(eid))
                        {
                            _splines.Add(ce.GeometryCurve);
                            _splineElementIds.Add(eid);
                        }
                    }
                }
                SplineStatus = $"SELECTED: {_splineElementIds.Count} SPLINE(S)";
                // The status counts element ids while the flag checks curves; both lists grow
                // together, so they agree.
                IsSplineSelected = _splines.Any();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (System.Exception ex) { AQLogger.ErrorSilent("WaveTile.OnPickSpline", ex); }
        }

        /// <summary>
        /// Limits PickObjects to curve elements. AllowReference returns false, so element picking
        /// is the only kind it admits.
        /// </summary>
        private sealed class CurveElementSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Autodesk.Revit.DB.Element e) => e is CurveElement;
            public bool AllowReference(Reference r, XYZ p) => false;
        }

        /// <summary>
        /// Clears the curves and ids together so the two lists stay parallel.
        /// </summary>
        private void OnClearSpline() { _splines.Clear(); _splineElementIds.Clear(); SplineStatus = "PLEASE SELECT SPLINE CURVE"; IsSplineSelected = false; }

        /// <summary>
        /// Stores one point and replaces any earlier one. OriginSummary is raised directly because
        /// the flag may already be true, in which case its setter raises nothing.
        /// </summary>
        private void OnPickOrigin() { try { var refer = _uidoc.Selection.PickObject(ObjectType.PointOnElement, "Click to set tile grid origin point..."); _customOriginPoint = refer.GlobalPoint; HasCustomOrigin = true; OnPropertyChanged(nameof(OriginSummary)); } catch (Autodesk.Revit.Exceptions.OperationCanceledException) { } catch (System.Exception ex) { AQLogger.ErrorSilent("WaveTile.OnPickOrigin", ex); } }
        /// <summary>
        /// Clearing the point before the flag means OriginSummary falls back to its default text
        /// either way.
        /// </summary>
        private void OnClearOrigin() { _customOriginPoint = null; HasCustomOrigin = false; OnPropertyChanged(nameof(OriginSummary)); }

        /// <summary>
        /// Builds every option in feet, radians and fractions from the current state, then runs the
        /// engine inside RaiseRevit. Progress and the final summary are posted to the window's
        /// dispatcher. The picked points, curve ids and attractors are copied into new lists, so
        /// picks made during a run do not change its input.
        /// </summary>
        private void OnGenerate()
        {
            // Wave Brick spiral with auto-sine needs both endpoints; with 0 or 1 picked it stops
            // here and reports why, before anything is built or run.
            if (IsWaveBrickTab && IsRotationSpiralMode && WaveBrickSpiralAutoSine && _spiralSinePoints.Count < 2)
            {
                StatusText = "⚠ Auto-sine: cần pick đủ 2 điểm (đầu–cuối) trước khi Generate.";
                return;
            }
            // Resetting the throttle time lets the first progress report of this run reach the UI
            // at once.
            _lastProgressUiUpdateUtc = System.DateTime.MinValue;
            // Wave length, amplitude, depth and fade length go from mm to feet, and the phase from
            // percent to fraction (50 becomes 0.5). The wave angle follows the active tab.
            var waveOpts = new AQWaveOptions { Mode = SelectedWaveMode, FrequencyFeet = DCQUnitUtils.MmToFeet(FrequencyMm), AmplitudeFeet = DCQUnitUtils.MmToFeet(AmplitudeMm), BaseDepthFeet = DCQUnitUtils.MmToFeet(BaseDepthMm), NoiseAmount = WaveNoise, Phase = PhaseAlignment / 100.0, IsPhaseRandom = IsPhaseRandom, RandomSeed = RandomSeed, UseFalloff = UseFalloff, FalloffWaves = FalloffWaves, UseSplineFade = UseSplineFade, SplineFadeLengthFeet = DCQUnitUtils.MmToFeet(SplineFadeLengthMm), WaveAxis = "Along V", WaveAngleDeg = IsWaveBrickTab ? WaveBrickWaveAngleDeg : WaveAngleDeg, Attractors = new System.Collections.Generic.List<XYZ>(_attractors) };
            // Only rectangles and circles use their own height; triangles and hexagons reuse the
            // width. For example, a 300 by 200 mm hexagon is sent as 300 by 300 mm.
            double activeTileHeight = (SelectedTileShape == "Rectangle" || SelectedTileShape == "Circle") ? DCQUnitUtils.MmToFeet(TileHeightMm) : DCQUnitUtils.MmToFeet(TileWidthMm);
            // Degree values become radians by multiplying by pi/180, so 90 degrees becomes about
            // 1.5708. Percent depths become fractions, so 60 becomes 0.6. The reference direction
            // follows the tab.
            var opts = new WaveTileExecuteOptions {
                LayoutMode = SelectedLayoutMode, TileShape = SelectedTileShape,
                TileWidthFeet = DCQUnitUtils.MmToFeet(TileWidthMm), TileHeightFeet = activeTileHeight,
                JointHorizontalFeet = DCQUnitUtils.MmToFeet(JointHorizontalMm), JointVerticalFeet = DCQUnitUtils.MmToFeet(JointVerticalMm),
                BrickOffsetPercent = BrickOffsetPercent, AlternateBrickDirection = AlternateBrickDirection, BrickStartRowMode = BrickStartRowMode,
                EnableRandomBrickWidth = EnableRandomBrickWidth, RandomBrickWidthMinFeet = DCQUnitUtils.MmToFeet(RandomBrickWidthMinMm), RandomBrickWidthMaxFeet = DCQUnitUtils.MmToFeet(RandomBrickWidthMaxMm), MinGeneratedBrickWidthFeet = DCQUnitUtils.MmToFeet(MinGeneratedBrickWidthMm),
                EnableRandomBrickHeight = EnableRandomBrickHeight, RandomBrickHeightMinFeet = DCQUnitUtils.MmToFeet(RandomBrickHeightMinMm), RandomBrickHeightMaxFeet = DCQUnitUtils.MmToFeet(RandomBrickHeightMaxMm), MinGeneratedBrickHeightFeet = DCQUnitUtils.MmToFeet(MinGeneratedBrickHeightMm),
                RandomMasonryWidthMinFeet = DCQUnitUtils.MmToFeet(RandomMasonryWidthMinMm), RandomMasonryWidthMaxFeet = DCQUnitUtils.MmToFeet(RandomMasonryWidthMaxMm),
                RandomMasonryHeightMinFeet = DCQUnitUtils.MmToFeet(RandomMasonryHeightMinMm), RandomMasonryHeightMaxFeet = DCQUnitUtils.MmToFeet(RandomMasonryHeightMaxMm),
                RandomMasonryDepthMinFeet = DCQUnitUtils.MmToFeet(RandomMasonryDepthMinMm), RandomMasonryDepthMaxFeet = DCQUnitUtils.MmToFeet(RandomMasonryDepthMaxMm),
                MinGeneratedMasonryWidthFeet = DCQUnitUtils.MmToFeet(MinGeneratedMasonryWidthMm), MinGeneratedMasonryHeightFeet = DCQUnitUtils.MmToFeet(MinGeneratedMasonryHeightMm),
                RandomMasonryRowJitterPercent = RandomMasonryRowJitterPercent,
                RandomStoneWidthMinFeet = DCQUnitUtils.MmToFeet(RandomStoneWidthMinMm), RandomStoneWidthMaxFeet = DCQUnitUtils.MmToFeet(RandomStoneWidthMaxMm),
                RandomStoneHeightMinFeet = DCQUnitUtils.MmToFeet(RandomStoneHeightMinMm), RandomStoneHeightMaxFeet = DCQUnitUtils.MmToFeet(RandomStoneHeightMaxMm),
                RandomStoneDepthMinFeet = DCQUnitUtils.MmToFeet(RandomStoneDepthMinMm), RandomStoneDepthMaxFeet = DCQUnitUtils.MmToFeet(RandomStoneDepthMaxMm),
                MinGeneratedStoneWidthFeet = DCQUnitUtils.MmToFeet(MinGeneratedStoneWidthMm), MinGeneratedStoneHeightFeet = DCQUnitUtils.MmToFeet(MinGeneratedStoneHeightMm),
                RandomStoneFillPercent = RandomStoneFillPercent, RandomStoneMaxPlacementAttempts = RandomStoneMaxPlacementAttempts, TileSurfaceMode = SelectedTileSurfaceMode,
                TileKeepWhole = TileKeepWhole, WaveBrickKeepWhole = WaveBrickKeepWhole,
                BaseDepthFeet = DCQUnitUtils.MmToFeet(BaseDepthMm), AmplitudeFeet = DCQUnitUtils.MmToFeet(AmplitudeMm), UseEndBaseDepth = UseEndBaseDepth, EndBaseDepthFeet = DCQUnitUtils.MmToFeet(EndBaseDepthMm),
                HasCustomOrigin = HasCustomOrigin, CustomOriginPoint = _customOriginPoint,
                Face = _targetFace, FaceTransform = _faceTransform, StableReference = _faceStableRef, ReferenceDirection = IsWaveBrickTab ? (WaveBrickReferenceDirection == "Auto (Vertical)" ? "World Vertical" : WaveBrickReferenceDirection) : SelectedReferenceDirection,
                RotationRadians = (IsWaveBrickTab ? WaveBrickRotationAngleDeg : RotationAngle) * System.Math.PI / 180.0,
                HerringboneAngle = HerringboneAngle,
                FlipNormal = FlipNormal, IsSmartSync = IsSmartSync, MaterialId = SelectedMaterial?.Id ?? ElementId.InvalidElementId,
                SplineElementIds = new System.Collections.Generic.List<ElementId>(_splineElementIds),
                WaveOptions = waveOpts,
                TileAmpFromCenter = TileAmpFromCenter, TileAmpModEnable = TileAmpModEnable, TileAmpModWavelengthFeet = DCQUnitUtils.MmToFeet(TileAmpModWavelengthMm), TileAmpModDepth = TileAmpModDepthPercent / 100.0,
                IsWaveBrickMode = IsWaveBrickTab, WaveBrickWidthFeet = DCQUnitUtils.MmToFeet(WaveBrickWidthMm), WaveBrickHeightFeet = DCQUnitUtils.MmToFeet(WaveBrickHeightMm),
                WaveBrickDepthFeet = DCQUnitUtils.MmToFeet(WaveBrickDepthMm), WaveBrickJointFeet = DCQUnitUtils.MmToFeet(WaveBrickJointMm), WaveBrickVerticalJointFeet = DCQUnitUtils.MmToFeet(WaveBrickVerticalJointMm),
                WaveBrickOffsetPercent = WaveBrickOffsetPercent, WaveBrickEnableSpacingWave = WaveBrickEnableSpacingWave, WaveBrickSpacingMaxFeet = DCQUnitUtils.MmToFeet(WaveBrickSpacingMaxMm),
                WaveBrickEnableRotationWave = WaveBrickEnableRotationWave, WaveBrickRotationAmpRadians = WaveBrickRotationAmpDeg * System.Math.PI / 180.0,
                WaveBrickRotationFromCenter = WaveBrickRotationFromCenter,
                WaveBrickSpiralEnable = IsWaveBrickTab && IsRotationSpiralMode, WaveBrickSpiralAlongU = WaveBrickSpiralAxis.StartsWith("Row"),
                WaveBrickSpiralPitchFeet = DCQUnitUtils.MmToFeet(WaveBrickSpiralPitchMm), WaveBrickSpiralRadiusFeet = DCQUnitUtils.MmToFeet(WaveBrickSpiralRadiusMm),
                WaveBrickSpiralPoints = new System.Collections.Generic.List<XYZ>(_spiralPoints),
                WaveBrickSpiralAutoSine = WaveBrickSpiralAutoSine, WaveBrickSpiralSineCount = WaveBrickSpiralSineCount,
                WaveBrickSpiralSineAmpFeet = DCQUnitUtils.MmToFeet(WaveBrickSpiralSineAmpMm), WaveBrickSpiralSineCycles = WaveBrickSpiralSineCycles,
                WaveBrickSpiralSineEndpoints = new System.Collections.Generic.List<XYZ>(_spiralSinePoints),
                WaveBrickAmpFromCenter = WaveBrickAmpFromCenter,
                WaveBrickAmpModEnable = WaveBrickAmpModEnable, WaveBrickAmpModWavelengthFeet = DCQUnitUtils.MmToFeet(WaveBrickAmpModWavelengthMm), WaveBrickAmpModDepth = WaveBrickAmpModDepthPercent / 100.0
            };
            // Written by the RaiseRevit callback and read later in the completion step it posts,
            // which only runs after Execute has returned.
            WaveTileResult executeResult = null;
            // IsLoading disables most commands through their can-execute checks until the
            // completion or error callback clears it.
            IsLoading = true;
            StatusText = "INITIALIZING...";
            ProgressValue = 0;
            RaiseRevit(app => {
                // The progress callback receives a percentage, a message and a count. Only the
                // percentage and message are shown.
                executeResult = WaveTileEngine.Execute(app.ActiveUIDocument.Document, opts, (pct, msg, count) => {
                    var now = System.DateTime.UtcNow;
                    // Reports below 100 percent closer than 120 ms to the last posted one are
                    // dropped, while 100 percent always passes. For example, reports at 0, 50 and
                    // 130 ms post at 0 and 130 ms only.
                    if (pct < 100 && (now - _lastProgressUiUpdateUtc).TotalMilliseconds < 120) return;
                    _lastProgressUiUpdateUtc = now;
                    // Background priority places these updates behind more urgent work on the
                    // window's dispatcher.
                    _window.Dispatcher.BeginInvoke(new System.Action(() => { ProgressValue = pct; StatusText = msg; }), System.Windows.Threading.DispatcherPriority.Background);
                });
                // Posted after Execute returns. It clears loading, sets progress to 100 and, when
                // a result exists, shows its summary and count and recounts tiles on the face. A
                // null result leaves the status text as the last progress message.
                _window.Dispatcher.BeginInvoke(new System.Action(() => {
                    IsLoading = false;
                    ProgressValue = 100;
                    if (executeResult != null) { StatusText = executeResult.Summary; ItemCount = executeResult.SuccessCount; FindExistingTiles(); }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }, ex => { IsLoading = false; ProgressValue = 0; StatusText = "ERROR: " + ex.Message; });
        }
    }
}
