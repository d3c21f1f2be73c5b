/*
 * Backs a WPF window that places roof truss members on downward-sloping planar faces, and valley
 * or hip beams between pairs of such faces, in a Revit document. Bindable properties hold three
 * groups of settings: layer 1, layer 2 (used when Is2Way is on) and valley beams. The constructor
 * restores these settings and Dispose writes them back once. Pick and generate commands hide the
 * window, do their Revit work through RaiseRevit, call RoofTrussEngine once per face or edge, and
 * post progress back through the window's dispatcher, throttled by one shared timestamp. The
 * selection fields decide which generate path OnGenerate takes, and existing members are found
 * again by keys built from each face's stable reference.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FenbeVel.WPF;

namespace FenbeVel;

/// <summary>
/// ViewModel for Roof Truss tool. Manages Roof/Face selection, family modes, generation, and sync.
/// </summary>
public class RoofTrussViewModel : RevitViewModelBase, IDisposable
{
    /// <summary>
    /// _uidoc and _doc are fixed at construction. Selection and geometry reads made before a run
    /// use them, while most RaiseRevit delegates take the document again from the application
    /// object passed in.
    /// </summary>
    private readonly UIDocument _uidoc;
    private readonly Document _doc;
    /// <summary>
    /// The window is hidden during picks and shown again afterwards. Its Dispatcher is the route
    /// every status or progress update takes back to the bound properties when work runs inside a
    /// RaiseRevit delegate.
    /// </summary>
    private readonly RoofTrussWindow _window;
    /// <summary>
    /// Guards Dispose so that the settings record is written at most once per view model.
    /// </summary>
    private bool _isDisposed;

    /// <summary>
    /// null! only silences nullable warnings. A null target is the real "nothing picked" state, and
    /// both the command predicates and OnGenerate test these two fields for null.
    /// </summary>
    private Element _targetRoof = null!;
    private Face _targetFace = null!;
    /// <summary>
    /// Transform of the picked instance, or Identity when the picked element is not an Instance.
    /// BuildOptions passes it to the engine together with _targetFace.
    /// </summary>
    private Transform _faceTransform = Transform.Identity;
    /// <summary>
    /// Key of the current target. In face mode it is Revit's stable representation of the picked
    /// face reference, and in roof mode it is a synthetic AQB_ROOF_ string. FindExistingTrusses and
    /// OnSelectExisting look up members by this key.
    /// </summary>
    private string _faceStableRef = string.Empty;
    private bool _isFaceSelected;
    /// <summary>
    /// OnGenerate reads this value to choose a path: Roof goes to ExecuteEntireRoofEngine,
    /// AllProject goes to ExecuteAllProjectEngine, and Face or None go to ExecuteEngine.
    /// </summary>
    private string _selectionMode = "None"; // None, Face, Roof, AllProject

    /// <summary>
    /// Drives the PickOriginCommand predicate. It is set by face and roof picks, and also by
    /// OnSelectAllTrusses, where no single face exists.
    /// </summary>
    public bool IsFaceSelected
    {
        get => _isFaceSelected;
        set => SetProperty(ref _isFaceSelected, value);
    }

    // Valley mode
    private Element _valleyRoof = null!;
    private bool _isValleySelected;
    /// <summary>
    /// Only the value Roof matters elsewhere: IsExecutionButtonVisible tests for it to show the
    /// main button on the valleys tab.
    /// </summary>
    private string _selectionModeV = "None"; // None, Roof

    public bool IsValleySelected
    {
        get => _isValleySelected;
        set => SetProperty(ref _isValleySelected, value);
    }

    /// <summary>
    /// Status strings like this one are bound text. The pick methods overwrite them with the chosen
    /// element's name in upper case.
    /// </summary>
    private string _valleySelectionStatus = "PLEASE SELECT A ROOF FOR VALLEYS";
    public string ValleySelectionStatus
    {
        get => _valleySelectionStatus;
        set => SetProperty(ref _valleySelectionStatus, value);
    }

    /// <summary>
    /// Number of valley beams that GetExistingValleyIdsOnRoof found for _valleyRoof. It is
    /// refreshed after a roof pick and after each valley roof run.
    /// </summary>
    private int _existingValleyCount;
    public int ExistingValleyCount
    {
        get => _existingValleyCount;
        set => SetProperty(ref _existingValleyCount, value);
    }

    private string _valleySyncStatusText = "SELECT A ROOF TO CHECK FOR EXISTING VALLEY BEAMS";
    public string ValleySyncStatusText
    {
        get => _valleySyncStatusText;
        set => SetProperty(ref _valleySyncStatusText, value);
    }

    private string _faceSelectionStatus = "PLEASE SELECT A ROOF FACE";
    public string FaceSelectionStatus
    {
        get => _faceSelectionStatus;
        set => SetProperty(ref _faceSelectionStatus, value);
    }

    /// <summary>
    /// HasCustomOrigin and CustomOriginPoint are passed to the engine by the single-face,
    /// whole-roof and multi-pick paths. Picking a new face or roof resets the flag to false, but
    /// the stored point keeps its value.
    /// </summary>
    private bool _hasCustomOrigin;
    public bool HasCustomOrigin
    {
        get => _hasCustomOrigin;
        set => SetProperty(ref _hasCustomOrigin, value);
    }

    private XYZ? _customOriginPoint;
    public XYZ? CustomOriginPoint
    {
        get => _customOriginPoint;
        set => SetProperty(ref _customOriginPoint, value);
    }

    private string _originStatusText = "AUTO (DEFAULT)";
    public string OriginStatusText
    {
        get => _originStatusText;
        set => SetProperty(ref _originStatusText, value);
    }

    /// <summary>
    /// Count of members already tied to the current target. SelectExistingCommand and
    /// SelectExistingOnRoofCommand stay disabled while it is 0.
    /// </summary>
    private int _existingCount;
    public int ExistingCount
    {
        get => _existingCount;
        set => SetProperty(ref _existingCount, value);
    }

    private string _syncStatusText = "SELECT A FACE TO CHECK FOR EXISTING TRUSSES";
    public string SyncStatusText
    {
        get => _syncStatusText;
        set => SetProperty(ref _syncStatusText, value);
    }

    /// <summary>
    /// Passed to the engine as IsSmartSync for the rooftop run, covering both layers. The valley
    /// tab has its own IsSmartSyncV.
    /// </summary>
    private bool _isSmartSync = true;
    public bool IsSmartSync
    {
        get => _isSmartSync;
        set => SetProperty(ref _isSmartSync, value);
    }

    /// <summary>
    /// The flag properties below test for exactly these three strings. DirectShape is the starting
    /// mode in all three groups until saved settings are applied.
    /// </summary>
    public ObservableCollection<string> CreationModeOptions { get; } = new(["DirectShape", "FamilyFraming", "FamilyFaceBase"]);
    
    private string _selectedCreationMode = "DirectShape";
    public string SelectedCreationMode
    {
        get => _selectedCreationMode;
        set
        {
            // The mode flags are computed from this string, so they must be raised whenever it
            // changes.
            if (SetProperty(ref _selectedCreationMode, value))
            {
                OnPropertyChanged(nameof(IsFamilyMode));
                OnPropertyChanged(nameof(IsDirectShapeMode));
            }
        }
    }

    /// <summary>
    /// Layer 2 copy of the creation mode, sent as CreationMode2 when options are built. Its setter
    /// raises its own pair of mode flags.
    /// </summary>
    private string _selectedCreationMode2 = "DirectShape";
    public string SelectedCreationMode2
    {
        get => _selectedCreationMode2;
        set
        {
            if (SetProperty(ref _selectedCreationMode2, value))
            {
                OnPropertyChanged(nameof(IsFamilyMode2));
                OnPropertyChanged(nameof(IsDirectShapeMode2));
            }
        }
    }

    /// <summary>
    /// Valley beam creation mode, passed as CreationMode in every RoofValleyExecuteOptions.
    /// </summary>
    private string _selectedCreationModeV = "DirectShape";
    public string SelectedCreationModeV
    {
        get => _selectedCreationModeV;
        set
        {
            if (SetProperty(ref _selectedCreationModeV, value))
            {
                OnPropertyChanged(nameof(IsFamilyModeV));
                OnPropertyChanged(nameof(IsDirectShapeModeV));
            }
        }
    }

    /// <summary>
    /// Both family modes share the family picker. Any value other than the three known strings
    /// makes both flags false.
    /// </summary>
    public bool IsFamilyMode => SelectedCreationMode == "FamilyFraming" || SelectedCreationMode == "FamilyFaceBase";
    public bool IsDirectShapeMode => SelectedCreationMode == "DirectShape";

    public bool IsFamilyMode2 => SelectedCreationMode2 == "FamilyFraming" || SelectedCreationMode2 == "FamilyFaceBase";
    public bool IsDirectShapeMode2 => SelectedCreationMode2 == "DirectShape";

    public bool IsFamilyModeV => SelectedCreationModeV == "FamilyFraming" || SelectedCreationModeV == "FamilyFaceBase";
    public bool IsDirectShapeModeV => SelectedCreationModeV == "DirectShape";

    /// <summary>
    /// LoadMaterials fills this list in name order. The three selected-material properties pick
    /// from it, and a material left null becomes InvalidElementId in the options.
    /// </summary>
    public ObservableCollection<Material> Materials { get; } = [];
    
    private Material _selectedMaterial = null!;
    public Material SelectedMaterial
    {
        get => _selectedMaterial;
        set => SetProperty(ref _selectedMaterial, value);
    }

    /// <summary>
    /// Layer 2 material. It is sent as MaterialId2 in the same options object as layer 1's
    /// settings.
    /// </summary>
    private Material _selectedMaterial2 = null!;
    public Material SelectedMaterial2
    {
        get => _selectedMaterial2;
        set => SetProperty(ref _selectedMaterial2, value);
    }

    /// <summary>
    /// Valley beam material. If it is null, the valley options get InvalidElementId.
    /// </summary>
    private Material _selectedMaterialV = null!;
    public Material SelectedMaterialV
    {
        get => _selectedMaterialV;
        set => SetProperty(ref _selectedMaterialV, value);
    }


    /// <summary>
    /// LoadFamilies fills this list with structural framing types first and generic model types
    /// after. The constructor then matches saved ids against it.
    /// </summary>
    public ObservableCollection<FamilyItem> LoadedFamilies { get; } = [];
    
    /// <summary>
    /// Layer 1 family. When a family creation mode is active, OnMultiPick and each generate path
    /// refuse to start while it is null.
    /// </summary>
    private FamilyItem _selectedFamily = null!;
    public FamilyItem SelectedFamily
    {
        get => _selectedFamily;
        set => SetProperty(ref _selectedFamily, value);
    }

    private FamilyItem _selectedFamily2 = null!;
    public FamilyItem SelectedFamily2
    {
        get => _selectedFamily2;
        set => SetProperty(ref _selectedFamily2, value);
    }

    /// <summary>
    /// Valley family. OnPickValleyEdge and ExecuteValleyRoofEngine check it when IsFamilyModeV is
    /// true.
    /// </summary>
    private FamilyItem _selectedFamilyV = null!;
    public FamilyItem SelectedFamilyV
    {
        get => _selectedFamilyV;
        set => SetProperty(ref _selectedFamilyV, value);
    }



    /// <summary>
    /// These four labels are passed to the engine unchanged as ReferenceDirection. Layer 1 defaults
    /// to Face V and layer 2 to Face U.
    /// </summary>
    public ObservableCollection<string> ReferenceDirectionOptions { get; } = ["Face V", "Face U", "World Horizontal", "World Vertical"];

    private string _selectedReferenceDirection = "Face V";
    public string SelectedReferenceDirection
    {
        get => _selectedReferenceDirection;
        set => SetProperty(ref _selectedReferenceDirection, value);
    }

    /// <summary>
    /// The option builders strip the "From " prefix from these labels, so "From Center" reaches the
    /// engine as Center.
    /// </summary>
    public ObservableCollection<string> GridAlignmentOptions { get; } = ["From Left", "From Center", "From Right"];

    private string _selectedGridAlignment = "From Left";
    public string SelectedGridAlignment
    {
        get => _selectedGridAlignment;
        set => SetProperty(ref _selectedGridAlignment, value);
    }

    /// <summary>
    /// These are display labels only. The option builders turn them into the engine names
    /// SpacingCount, EndPinned and Spacing.
    /// </summary>
    public ObservableCollection<string> DistributionModeOptions { get; } = ["By Spacing", "By Count", "Spacing & Count"];

    private string _selectedDistributionMode = "By Spacing";
    public string SelectedDistributionMode
    {
        get => _selectedDistributionMode;
        set
        {
            if (SetProperty(ref _selectedDistributionMode, value))
            {
                OnPropertyChanged(nameof(IsSpacingMode));
                OnPropertyChanged(nameof(IsCountMode));
            }
        }
    }

    /// <summary>
    /// Spacing &amp; Count makes both flags true, so both the spacing and count inputs apply. By
    /// Spacing shows only spacing, and By Count shows only count.
    /// </summary>
    public bool IsSpacingMode => SelectedDistributionMode == "By Spacing" || SelectedDistributionMode == "Spacing & Count";
    public bool IsCountMode => SelectedDistributionMode == "By Count" || SelectedDistributionMode == "Spacing & Count";

    private int _memberCount = 5;

    /// <summary>
    /// Sent as MemberCount. With By Count selected, the engine receives EndPinned mode together
    /// with this count.
    /// </summary>
    public int MemberCount
    {
        get => _memberCount;
        set => SetProperty(ref _memberCount, value);
    }

    private string _selectedDistributionMode2 = "By Spacing";
    public string SelectedDistributionMode2
    {
        get => _selectedDistributionMode2;
        set
        {
            if (SetProperty(ref _selectedDistributionMode2, value))
            {
                OnPropertyChanged(nameof(IsSpacingMode2));
                OnPropertyChanged(nameof(IsCountMode2));
            }
        }
    }

    public bool IsSpacingMode2 => SelectedDistributionMode2 == "By Spacing" || SelectedDistributionMode2 == "Spacing & Count";
    public bool IsCountMode2 => SelectedDistributionMode2 == "By Count" || SelectedDistributionMode2 == "Spacing & Count";

    private int _memberCount2 = 5;

    public int MemberCount2
    {
        get => _memberCount2;
        set => SetProperty(ref _memberCount2, value);
    }

    /// <summary>
    /// Entered in degrees and converted to radians when options are built. For example, 90 becomes
    /// about 1.5708.
    /// </summary>
    private double _rotationAngle;
    public double RotationAngle
    {
        get => _rotationAngle;
        set => SetProperty(ref _rotationAngle, value);
    }

    /// <summary>
    /// Passed to the engine unchanged for layer 1. Layer 2 uses FlipNormal2.
    /// </summary>
    private bool _flipNormal;
    public bool FlipNormal
    {
        get => _flipNormal;
        set => SetProperty(ref _flipNormal, value);
    }

    /// <summary>
    /// Passed through for layer 1. Valley beams always get IsCutEnds = true, whatever this is set
    /// to.
    /// </summary>
    private bool _isCutEnds = true;
    public bool IsCutEnds
    {
        get => _isCutEnds;
        set => SetProperty(ref _isCutEnds, value);
    }


    /// <summary>
    /// All Mm-suffixed values stay in millimetres here and reach the engine under option names with
    /// the same suffix.
    /// </summary>
    private double _startOffsetMm;
    public double StartOffsetMm
    {
        get => _startOffsetMm;
        set => SetProperty(ref _startOffsetMm, value);
    }

    private double _endOffsetMm;
    public double EndOffsetMm
    {
        get => _endOffsetMm;
        set => SetProperty(ref _endOffsetMm, value);
    }

    /// <summary>
    /// Default minimum length is 50 mm. Unlike several profile dimensions, a stored 0 is restored
    /// as 0 and not as this default.
    /// </summary>
    private double _minMemberLengthMm = 50;
    public double MinMemberLengthMm
    {
        get => _minMemberLengthMm;
        set => SetProperty(ref _minMemberLengthMm, value);
    }

    /// <summary>
    /// Boundary offset in millimetres, passed on unchanged. A stored 0 stays 0.
    /// </summary>
    private double _boundaryOffsetMm;
    public double BoundaryOffsetMm
    {
        get => _boundaryOffsetMm;
        set => SetProperty(ref _boundaryOffsetMm, value);
    }

    /// <summary>
    /// Layer 2 starts on Face U while layer 1 starts on Face V, so the two layers use different
    /// reference directions by default.
    /// </summary>
    private string _selectedReferenceDirection2 = "Face U";
    public string SelectedReferenceDirection2
    {
        get => _selectedReferenceDirection2;
        set => SetProperty(ref _selectedReferenceDirection2, value);
    }

    private string _selectedGridAlignment2 = "From Left";
    public string SelectedGridAlignment2
    {
        get => _selectedGridAlignment2;
        set => SetProperty(ref _selectedGridAlignment2, value);
    }

    private double _rotationAngle2;
    public double RotationAngle2
    {
        get => _rotationAngle2;
        set => SetProperty(ref _rotationAngle2, value);
    }

    private bool _flipNormal2;
    public bool FlipNormal2
    {
        get => _flipNormal2;
        set => SetProperty(ref _flipNormal2, value);
    }

    private bool _isCutEnds2 = true;
    public bool IsCutEnds2
    {
        get => _isCutEnds2;
        set => SetProperty(ref _isCutEnds2, value);
    }

    private double _startOffsetMm2;
    public double StartOffsetMm2
    {
        get => _startOffsetMm2;
        set => SetProperty(ref _startOffsetMm2, value);
    }

    private double _endOffsetMm2;
    public double EndOffsetMm2
    {
        get => _endOffsetMm2;
        set => SetProperty(ref _endOffsetMm2, value);
    }

    private double _minMemberLengthMm2 = 50;
    public double MinMemberLengthMm2
    {
        get => _minMemberLengthMm2;
        set => SetProperty(ref _minMemberLengthMm2, value);
    }

    private double _boundaryOffsetMm2;
    public double BoundaryOffsetMm2
    {
        get => _boundaryOffsetMm2;
        set => SetProperty(ref _boundaryOffsetMm2, value);
    }


    /// <summary>
    /// Layer 1 spacing defaults to 1000 mm, while layer 2 defaults to 300 mm.
    /// </summary>
    private double _spacingMm = 1000;
    public double SpacingMm
    {
        get => _spacingMm;
        set => SetProperty(ref _spacingMm, value);
    }

    /// <summary>
    /// The Is*Profile flags below compare these names as exact strings. Any other value shows no
    /// extra dimension inputs.
    /// </summary>
    public ObservableCollection<string> ProfileTypeOptions { get; } = ["Solid Rect", "Hollow Rect", "H-Shape", "C-Channel", "L-Angle", "Z-Shape", "Tube"];

    private string _selectedProfileType = "Solid Rect";
    public string SelectedProfileType
    {
        get => _selectedProfileType;
        set
        {
            if (SetProperty(ref _selectedProfileType, value))
            {
                OnPropertyChanged(nameof(IsHollowProfile));
                OnPropertyChanged(nameof(IsWallThicknessProfile));
                OnPropertyChanged(nameof(IsFlangeProfile));
                OnPropertyChanged(nameof(IsWebProfile));
                OnPropertyChanged(nameof(IsFilletProfile));
            }
        }
    }

    /// <summary>
    /// Worked cases: Tube and Hollow Rect need a wall thickness. H-Shape, C-Channel and Z-Shape
    /// need flange, web and fillet values. L-Angle needs flange and fillet but no web. Solid Rect
    /// needs none of them.
    /// </summary>
    public bool IsWallThicknessProfile => SelectedProfileType is "Hollow Rect" or "Tube";
    public bool IsFlangeProfile => SelectedProfileType is "H-Shape" or "C-Channel" or "L-Angle" or "Z-Shape";
    public bool IsWebProfile => SelectedProfileType is "H-Shape" or "C-Channel" or "Z-Shape";
    public bool IsFilletProfile => SelectedProfileType is "H-Shape" or "C-Channel" or "L-Angle" or "Z-Shape";
    /// <summary>
    /// Flange profiles count as hollow too, so their extra dimension inputs are shown.
    /// </summary>
    public bool IsHollowProfile => IsWallThicknessProfile || IsFlangeProfile;

    /// <summary>
    /// Layer 1 section is 50 by 100 mm by default. HeightMm also feeds the automatic layer 2 Z
    /// offset.
    /// </summary>
    private double _widthMm = 50;
    public double WidthMm
    {
        get => _widthMm;
        set => SetProperty(ref _widthMm, value);
    }

    private double _heightMm = 100;
    public double HeightMm
    {
        get => _heightMm;
        set => SetProperty(ref _heightMm, value);
    }

    /// <summary>
    /// Every thickness and radius value is sent to the engine on each run, even for profiles whose
    /// flags hide the input.
    /// </summary>
    private double _thicknessMm = 5;
    public double ThicknessMm
    {
        get => _thicknessMm;
        set => SetProperty(ref _thicknessMm, value);
    }

    private double _flangeThicknessMm = 8;
    public double FlangeThicknessMm
    {
        get => _flangeThicknessMm;
        set => SetProperty(ref _flangeThicknessMm, value);
    }

    private double _webThicknessMm = 5;
    public double WebThicknessMm
    {
        get => _webThicknessMm;
        set => SetProperty(ref _webThicknessMm, value);
    }

    private double _filletRadiusMm = 8;
    public double FilletRadiusMm
    {
        get => _filletRadiusMm;
        set => SetProperty(ref _filletRadiusMm, value);
    }

    /// <summary>
    /// Layer 1 Z offset. In auto mode, layer 2's offset is this value plus HeightMm.
    /// </summary>
    private double _zOffsetMm;
    public double ZOffsetMm
    {
        get => _zOffsetMm;
        set => SetProperty(ref _zOffsetMm, value);
    }

    /// <summary>
    /// The valley tab has its own profile, its own flag group and larger defaults, 150 by 250 mm.
    /// </summary>
    private string _selectedProfileTypeV = "Solid Rect";
    public string SelectedProfileTypeV
    {
        get => _selectedProfileTypeV;
        set
        {
            if (SetProperty(ref _selectedProfileTypeV, value))
            {
                OnPropertyChanged(nameof(IsHollowProfileV));
                OnPropertyChanged(nameof(IsWallThicknessProfileV));
                OnPropertyChanged(nameof(IsFlangeProfileV));
                OnPropertyChanged(nameof(IsWebProfileV));
                OnPropertyChanged(nameof(IsFilletProfileV));
            }
        }
    }

    public bool IsWallThicknessProfileV => SelectedProfileTypeV is "Hollow Rect" or "Tube";
    public bool IsFlangeProfileV => SelectedProfileTypeV is "H-Shape" or "C-Channel" or "L-Angle" or "Z-Shape";
    public bool IsWebProfileV => SelectedProfileTypeV is "H-Shape" or "C-Channel" or "Z-Shape";
    public bool IsFilletProfileV => SelectedProfileTypeV is "H-Shape" or "C-Channel" or "L-Angle" or "Z-Shape";
    public bool IsHollowProfileV => IsWallThicknessProfileV || IsFlangeProfileV;

    private double _widthMmV = 150;
    public double WidthMmV
    {
        get => _widthMmV;
        set => SetProperty(ref _widthMmV, value);
    }

    private double _heightMmV = 250;
    public double HeightMmV
    {
        get => _heightMmV;
        set => SetProperty(ref _heightMmV, value);
    }

    private double _thicknessMmV = 10;
    public double ThicknessMmV
    {
        get => _thicknessMmV;
        set => SetProperty(ref _thicknessMmV, value);
    }

    private double _flangeThicknessMmV = 8;
    public double FlangeThicknessMmV
    {
        get => _flangeThicknessMmV;
        set => SetProperty(ref _flangeThicknessMmV, value);
    }

    private double _webThicknessMmV = 5;
    public double WebThicknessMmV
    {
        get => _webThicknessMmV;
        set => SetProperty(ref _webThicknessMmV, value);
    }

    private double _filletRadiusMmV = 8;
    public double FilletRadiusMmV
    {
        get => _filletRadiusMmV;
        set => SetProperty(ref _filletRadiusMmV, value);
    }

    private double _zOffsetMmV;
    public double ZOffsetMmV
    {
        get => _zOffsetMmV;
        set => SetProperty(ref _zOffsetMmV, value);
    }

    /// <summary>
    /// Valley beams have only an end offset. There is no valley start offset, boundary offset or
    /// spacing.
    /// </summary>
    private double _endOffsetMmV;
    public double EndOffsetMmV
    {
        get => _endOffsetMmV;
        set => SetProperty(ref _endOffsetMmV, value);
    }

    /// <summary>
    /// Sent as IsSmartSync in every valley beam call, both from edge picks and from whole-roof
    /// runs.
    /// </summary>
    private bool _isSmartSyncV = true;
    public bool IsSmartSyncV
    {
        get => _isSmartSyncV;
        set => SetProperty(ref _isSmartSyncV, value);
    }

    private string _selectedProfileType2 = "Solid Rect";
    public string SelectedProfileType2
    {
        get => _selectedProfileType2;
        set
        {
            if (SetProperty(ref _selectedProfileType2, value))
            {
                OnPropertyChanged(nameof(IsHollowProfile2));
                OnPropertyChanged(nameof(IsWallThicknessProfile2));
                OnPropertyChanged(nameof(IsFlangeProfile2));
                OnPropertyChanged(nameof(IsWebProfile2));
                OnPropertyChanged(nameof(IsFilletProfile2));
            }
        }
    }

    public bool IsWallThicknessProfile2 => SelectedProfileType2 is "Hollow Rect" or "Tube";
    public bool IsFlangeProfile2 => SelectedProfileType2 is "H-Shape" or "C-Channel" or "L-Angle" or "Z-Shape";
    public bool IsWebProfile2 => SelectedProfileType2 is "H-Shape" or "C-Channel" or "Z-Shape";
    public bool IsFilletProfile2 => SelectedProfileType2 is "H-Shape" or "C-Channel" or "L-Angle" or "Z-Shape";
    public bool IsHollowProfile2 => IsWallThicknessProfile2 || IsFlangeProfile2;

    /// <summary>
    /// Layer 2 defaults to a 40 by 40 mm section, with thinner walls and flanges than layer 1.
    /// </summary>
    private double _widthMm2 = 40;
    public double WidthMm2
    {
        get => _widthMm2;
        set => SetProperty(ref _widthMm2, value);
    }

    private double _heightMm2 = 40;
    public double HeightMm2
    {
        get => _heightMm2;
        set => SetProperty(ref _heightMm2, value);
    }

    private double _thicknessMm2 = 4;
    public double ThicknessMm2
    {
        get => _thicknessMm2;
        set => SetProperty(ref _thicknessMm2, value);
    }

    private double _flangeThicknessMm2 = 6;
    public double FlangeThicknessMm2
    {
        get => _flangeThicknessMm2;
        set => SetProperty(ref _flangeThicknessMm2, value);
    }

    private double _webThicknessMm2 = 4;
    public double WebThicknessMm2
    {
        get => _webThicknessMm2;
        set => SetProperty(ref _webThicknessMm2, value);
    }

    private double _filletRadiusMm2 = 6;
    public double FilletRadiusMm2
    {
        get => _filletRadiusMm2;
        set => SetProperty(ref _filletRadiusMm2, value);
    }

    private double _spacingMm2 = 300;
    public double SpacingMm2
    {
        get => _spacingMm2;
        set => SetProperty(ref _spacingMm2, value);
    }

    /// <summary>
    /// True by default, which stacks layer 2 on layer 1. CustomZOffsetMm2 is used only when this is
    /// false.
    /// </summary>
    private bool _isAutoZOffset2 = true;
    public bool IsAutoZOffset2
    {
        get => _isAutoZOffset2;
        set
        {
            if (SetProperty(ref _isAutoZOffset2, value))
            {
                OnPropertyChanged(nameof(IsCustomZOffset2));
            }
        }
    }

    public bool IsCustomZOffset2
    {
        // The inverse view of IsAutoZOffset2, so that a pair of radio buttons can bind to it.
        // Setting it also raises the auto flag's notifications.
        get => !_isAutoZOffset2;
        set => IsAutoZOffset2 = !value;
    }

    /// <summary>
    /// Ignored while IsAutoZOffset2 is true. When it is used, it is taken as is, without adding
    /// ZOffsetMm.
    /// </summary>
    private double _customZOffsetMm2 = 100;
    public double CustomZOffsetMm2
    {
        get => _customZOffsetMm2;
        set => SetProperty(ref _customZOffsetMm2, value);
    }

    /// <summary>
    /// The predicates for these commands are set in the constructor. Each one includes !IsLoading,
    /// so none can be started while a run is in progress.
    /// </summary>
    public ICommand PickFaceCommand { get; }
    public ICommand PickOriginCommand { get; }
    public ICommand SelectExistingCommand { get; }
    public ICommand SelectExistingOnRoofCommand { get; }
    public ICommand SelectAllTrussesCommand { get; }
    public ICommand GenerateCommand { get; }
    public ICommand MultiPickCommand { get; }
    public ICommand PickEntireRoofCommand { get; }


    /// <summary>
    /// The valley commands work from _valleyRoof or from picked edges. They do not depend on the
    /// rooftop selection fields.
    /// </summary>
    public ICommand PickValleyEdgeCommand { get; }
    public ICommand PickValleyRoofCommand { get; }
    public ICommand GenerateValleyRoofCommand { get; }
    public ICommand SelectExistingValleyOnRoofCommand { get; }
    public ICommand CreateOffFilterCommand { get; }

    /// <summary>
    /// Index 0 is the rooftop tab and 1 is the valleys tab. Any other index still maps to the truss
    /// button text and GenerateCommand, but hides the main button.
    /// </summary>
    private int _selectedTabIndex;
    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set
        {
            if (SetProperty(ref _selectedTabIndex, value))
            {
                OnPropertyChanged(nameof(IsExecutionButtonVisible));
                OnPropertyChanged(nameof(MainButtonText));
                OnPropertyChanged(nameof(MainButtonCommand));
            }
        }
    }

    /// <summary>True on Rooftop tab, or Roof Valleys tab when a whole roof is selected.</summary>
    public bool IsExecutionButtonVisible => SelectedTabIndex == 0 || (SelectedTabIndex == 1 && _selectionModeV == "Roof");

    /// <summary>Relabels the main button by active workflow.</summary>
    public string MainButtonText => SelectedTabIndex switch
    {
        1 => "GENERATE & SYNC VALLEY BEAMS",
        _ => "GENERATE & SYNC TRUSS MEMBERS"
    };

    /// <summary>Command backing the main button — valleys on tab 1, rooftop members on tab 0.</summary>
    public ICommand MainButtonCommand => SelectedTabIndex switch
    {
        1 => GenerateValleyRoofCommand,
        _ => GenerateCommand
    };

    /// <summary>
    /// Shared throttle timestamp for every progress callback. Because it starts at
    /// DateTime.MinValue, the first callback of the session always passes, since the gap is far
    /// above 120 ms.
    /// </summary>
    private DateTime _lastProgressUiUpdateUtc = DateTime.MinValue;
    /// <summary>
    /// Layer 2 toggle. The run methods receive it as an is2Way argument, but their family checks
    /// read this property directly.
    /// </summary>
    private bool _is2Way;
    public bool Is2Way
    {
        get => _is2Way;
        set => SetProperty(ref _is2Way, value);
    }

    public RoofTrussViewModel(UIDocument uidoc, RoofTrussWindow window)
    {
        _uidoc = uidoc;
        _doc = uidoc.Document;
        _window = window;

        // The predicates read IsLoading and the selection fields at the time they are evaluated.
        // They do not capture values from construction time.
        PickFaceCommand = new RelayCommand(OnPickFace, () => !IsLoading);
        PickOriginCommand = new RelayCommand(OnPickOrigin, () => !IsLoading && IsFaceSelected);
        SelectExistingCommand = new RelayCommand(OnSelectExisting, () => !IsLoading && ExistingCount > 0 && !string.IsNullOrEmpty(_faceStableRef));
        // Roof-level selection needs a roof and a non-zero count. The count comes from
        // OnPickEntireRoof or from the recount after a whole-roof run.
        SelectExistingOnRoofCommand = new RelayCommand(OnSelectExistingOnRoof, () => !IsLoading && _targetRoof != null && ExistingCount > 0);
        SelectAllTrussesCommand = new RelayCommand(OnSelectAllTrusses, () => !IsLoading);
        CreateOffFilterCommand = new RelayCommand(OnCreateOffFilter, () => !IsLoading);
        // Generate is allowed with a face, with a roof, or in AllProject mode. These are the three
        // states OnGenerate can dispatch on.
        GenerateCommand = new RelayCommand(OnGenerate, () => !IsLoading && (_targetFace != null || _targetRoof != null || _selectionMode == "AllProject"));
        MultiPickCommand = new RelayCommand(OnMultiPick, () => !IsLoading);
        PickEntireRoofCommand = new RelayCommand(OnPickEntireRoof, () => !IsLoading);

        PickValleyEdgeCommand = new RelayCommand(OnPickValleyEdge, () => !IsLoading);
        PickValleyRoofCommand = new RelayCommand(OnPickValleyRoof, () => !IsLoading);
        // Re-checks the roof inside the action, because the command's CanExecute may be stale.
        GenerateValleyRoofCommand = new RelayCommand(() => { if (_valleyRoof != null) ExecuteValleyRoofEngine(_valleyRoof); }, () => !IsLoading && _valleyRoof != null);
        SelectExistingValleyOnRoofCommand = new RelayCommand(OnSelectExistingValleyOnRoof, () => !IsLoading && _valleyRoof != null);

        // Load saved settings
        var s = AQSettingsManager.Load<RoofTrussSettings>("RoofTruss") ?? new RoofTrussSettings();
        SelectedCreationMode = s.SelectedCreationMode;
        SelectedReferenceDirection = s.SelectedReferenceDirection;
        // Grid alignment for layers 1 and 2 falls back to From Left when no value is stored.
        SelectedGridAlignment = s.SelectedGridAlignment ?? "From Left";
        RotationAngle = s.RotationAngle;
        FlipNormal = s.FlipNormal;
        IsCutEnds = s.IsCutEnds;
        StartOffsetMm = s.StartOffsetMm;
        EndOffsetMm = s.EndOffsetMm;
        MinMemberLengthMm = s.MinMemberLengthMm;
        BoundaryOffsetMm = s.BoundaryOffsetMm;
        // A stored "End-Pinned" value is read as "By Count". BuildOptions maps "By Count" back to
        // the engine's "EndPinned" mode.
        SelectedDistributionMode = s.SelectedDistributionMode == "End-Pinned" ? "By Count" : s.SelectedDistributionMode ?? "By Spacing";
        SpacingMm = s.SpacingMm;
        // A stored 0 is treated as unset and replaced by the default of 5, so a count of zero can
        // never be restored.
        MemberCount = s.MemberCount != 0 ? s.MemberCount : 5;
        // An unrecognised profile string makes every Is*Profile flag false. Each assignment goes
        // through its setter, so the flag notifications are raised.
        SelectedProfileType = s.SelectedProfileType;
        WidthMm = s.WidthMm;
        HeightMm = s.HeightMm;
        ThicknessMm = s.ThicknessMm;
        // Zero is treated as "not stored" for these profile dimensions, so a saved value of 0
        // comes back as the default.
        FlangeThicknessMm = s.FlangeThicknessMm != 0 ? s.FlangeThicknessMm : 8;
        WebThicknessMm = s.WebThicknessMm != 0 ? s.WebThicknessMm : 5;
        FilletRadiusMm = s.FilletRadiusMm != 0 ? s.FilletRadiusMm : 8;
        ZOffsetMm = s.ZOffsetMm;
        // Goes through the setter, which also raises IsCustomZOffset2 so the paired radio buttons
        // update.
        IsAutoZOffset2 = s.IsAutoZOffset2;
        CustomZOffsetMm2 = s.CustomZOffsetMm2;

        SelectedCreationMode2 = s.SelectedCreationMode2 ?? "DirectShape";
        SelectedReferenceDirection2 = s.SelectedReferenceDirection2 ?? "Face U";
        RotationAngle2 = s.RotationAngle2;
        FlipNormal2 = s.FlipNormal2;
        SelectedGridAlignment2 = s.SelectedGridAlignment2 ?? "From Left";
        IsCutEnds2 = s.IsCutEnds2;
        StartOffsetMm2 = s.StartOffsetMm2;
        EndOffsetMm2 = s.EndOffsetMm2;
        MinMemberLengthMm2 = s.MinMemberLengthMm2;
        BoundaryOffsetMm2 = s.BoundaryOffsetMm2;
        // ?? binds tighter than ?:, so a stored End-Pinned gives By Count, a stored null gives By
        // Spacing, and any other value is kept.
        SelectedDistributionMode2 = s.SelectedDistributionMode2 == "End-Pinned" ? "By Count" : s.SelectedDistributionMode2 ?? "By Spacing";
        SpacingMm2 = s.SpacingMm2;
        MemberCount2 = s.MemberCount2 != 0 ? s.MemberCount2 : 5;
        SelectedProfileType2 = s.SelectedProfileType2;
        WidthMm2 = s.WidthMm2;
        HeightMm2 = s.HeightMm2;
        ThicknessMm2 = s.ThicknessMm2;
        FlangeThicknessMm2 = s.FlangeThicknessMm2 != 0 ? s.FlangeThicknessMm2 : 6;
        WebThicknessMm2 = s.WebThicknessMm2 != 0 ? s.WebThicknessMm2 : 4;
        FilletRadiusMm2 = s.FilletRadiusMm2 != 0 ? s.FilletRadiusMm2 : 6;
        IsSmartSync = s.IsSmartSync;
        Is2Way = s.Is2Way;

        // Valley creation mode and profile fall back to DirectShape and Solid Rect when no value
        // is stored.
        SelectedCreationModeV = s.SelectedCreationModeV ?? "DirectShape";
        SelectedProfileTypeV = s.SelectedProfileTypeV ?? "Solid Rect";
        // Valley dimensions use the same rule: a stored 0 becomes the field default.
        WidthMmV = s.WidthMmV != 0 ? s.WidthMmV : 150;
        HeightMmV = s.HeightMmV != 0 ? s.HeightMmV : 250;
        ThicknessMmV = s.ThicknessMmV != 0 ? s.ThicknessMmV : 10;
        FlangeThicknessMmV = s.FlangeThicknessMmV != 0 ? s.FlangeThicknessMmV : 8;
        WebThicknessMmV = s.WebThicknessMmV != 0 ? s.WebThicknessMmV : 5;
        FilletRadiusMmV = s.FilletRadiusMmV != 0 ? s.FilletRadiusMmV : 8;
        ZOffsetMmV = s.ZOffsetMmV;
        EndOffsetMmV = s.EndOffsetMmV;
        IsSmartSyncV = s.IsSmartSyncV;

        // Families and materials must be loaded before the saved family ids are matched below.
        LoadFamilies();
        LoadMaterials();

        // The family is restored by comparing ElementId text. If the id is no longer in the
        // project, the first family chosen in LoadFamilies stays selected.
        if (!string.IsNullOrEmpty(s.SelectedFamilyIdStr) && LoadedFamilies.Any())
        {
            // Ids are matched as text because Dispose stores ElementId.ToString(). For example, a
            // saved "12345" matches the item whose Id prints as 12345.
            var funcFam = LoadedFamilies.FirstOrDefault(x => x.Id.ToString() == s.SelectedFamilyIdStr);
            if (funcFam != null) SelectedFamily = funcFam;
        }

        if (!string.IsNullOrEmpty(s.SelectedFamilyIdStr2) && LoadedFamilies.Any())
        {
            var funcFam2 = LoadedFamilies.FirstOrDefault(x => x.Id.ToString() == s.SelectedFamilyIdStr2);
            if (funcFam2 != null) SelectedFamily2 = funcFam2;
        }

        // With no saved valley family, the valley layer falls back to the first loaded family.
        // This mirrors what LoadFamilies does for layers 1 and 2.
        if (!string.IsNullOrEmpty(s.SelectedFamilyIdStrV) && LoadedFamilies.Any())
        {
            var funcFamV = LoadedFamilies.FirstOrDefault(x => x.Id.ToString() == s.SelectedFamilyIdStrV);
            if (funcFamV != null) SelectedFamilyV = funcFamV;
        }
        else if (LoadedFamilies.Any())
        {
            SelectedFamilyV = LoadedFamilies.First();
        }
    }

    /// <summary>
    /// Rebuilds Materials from every Material in the document, sorted by name. Clearing first keeps
    /// repeated calls from adding duplicates.
    /// </summary>
    private void LoadMaterials()
    {
        Materials.Clear();
        var mats = new FilteredElementCollector(_doc).OfClass(typeof(Material)).Cast<Material>().OrderBy(m => m.Name);
        foreach (var m in mats)
        {
            Materials.Add(m);
        }
    }

    private void LoadFamilies()
    {
        // Auto-load from source if project does not have them
        try
        {
            // Default families are loaded before the project is scanned, so they appear in the
            // list. A failure is logged and the project's own families are still listed.
            RoofTrussFamilyAssetManager.LoadDefaultFamilies(_doc);
        }
        catch (Exception autoLoadEx)
        {
            AQLogger.ErrorSilent("RoofTrussViewModel.LoadFamilies: Auto-load failed", autoLoadEx);
        }

        // The list is cleared only after the default-family load, so it also lists families that
        // load added to the document.
        LoadedFamilies.Clear();

        // 1. Load Structural Framing Symbols
        var framingSymbols = new FilteredElementCollector(_doc)
            .OfClass(typeof(FamilySymbol))
            .OfCategory(BuiltInCategory.OST_StructuralFraming)
            .Cast<FamilySymbol>()
            .Select(x => new FamilyItem { Id = x.Id, Name = x.Family.Name + " - " + x.Name })
            .ToList();

        // Framing types come first, sorted by name, followed by generic model types. The first
        // entry overall becomes the default for both layers.
        foreach (var item in framingSymbols.OrderBy(x => x.Name))
        {
            // Each entry shows "Family - Type" and carries the type's ElementId, which the option
            // builders pass on as FamilySymbolId.
            LoadedFamilies.Add(item);
        }

        // 2. Load Generic Symbols
        var genericSymbols = new FilteredElementCollector(_doc)
            .OfClass(typeof(FamilySymbol))
            .OfCategory(BuiltInCategory.OST_GenericModel)
            .Cast<FamilySymbol>()
            .Select(x => new FamilyItem { Id = x.Id, Name = x.Family.Name + " - " + x.Name })
            .ToList();

        foreach (var item in genericSymbols.OrderBy(x => x.Name))
        {
            LoadedFamilies.Add(item);
        }

        // Both layer selections start on the first entry. The constructor may then replace them
        // with saved choices, and it sets the valley selection separately.
        if (LoadedFamilies.Any())
        {
            SelectedFamily = LoadedFamilies.First();
            SelectedFamily2 = LoadedFamilies.First();
        }
    }

    /// <summary>
    /// Runs a pick-and-generate loop: each picked face is generated at once with the current
    /// settings, until ESC. Family checks run first, on the UI side, so no pick starts without a
    /// family.
    /// </summary>
    private void OnMultiPick()
    {
        if (IsFamilyMode)
        {
            if (SelectedFamily == null)
            {
                MessageBox.Show("Please select a Family Symbol for Layer 1 before generating.", "No Family Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (Is2Way && SelectedFamily2 == null)
            {
                MessageBox.Show("Please select a Family Symbol for Layer 2 before generating.", "No Family Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        // Clears any prior target so the main Generate command stays disabled once multi-pick
        // returns, until a new selection is made.
        _targetFace = null!;
        _targetRoof = null!;
        _selectionMode = "None";
        // The window is hidden for picking. Every exit path, including the error delegate, shows
        // it again.
        _window.Hide();
        IsLoading = true;
        StatusText = "MULTI-PICK MODE...";
        ProgressValue = 0;

        // The whole loop runs inside one RaiseRevit call, so picks and engine runs alternate
        // within the same API context. UI changes made inside it go through BeginInvoke.
        RaiseRevit(app =>
        {
            var uiDoc = app.ActiveUIDocument;
            var doc = uiDoc.Document;
            int totalGenerated = 0;
            int faceIndex = 0;

            try
            {
                while (true)
                {
                    // Prompt example: after 3 members on 1 face, it reads "[3 truss(es) on 1
                    // surface(s)] Pick next face — ESC to finish".
                    string prompt = totalGenerated == 0
                        ? "Pick a face to generate truss — ESC to cancel"
                        : $"[{totalGenerated} truss(es) on {faceIndex} surface(s)] Pick next face — ESC to finish";

                    Reference pickedRef;
                    try
                    {
                        pickedRef = uiDoc.Selection.PickObject(ObjectType.Face, prompt);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        // ESC ends the pick loop normally; it does not count as an error.
                        break;
                    }

                    var pickedElem = doc.GetElement(pickedRef);
                    // A face picked on an instance carries that instance's transform. Other
                    // elements use Identity.
                    var transform = pickedElem is Instance inst ? inst.GetTransform() : Transform.Identity;
                    var face = pickedElem.GetGeometryObjectFromReference(pickedRef) as Face;
                    var stableRef = pickedRef.ConvertToStableRepresentation(doc);

                    // A reference that yields no Face is skipped without a message, and the loop
                    // asks for another pick.
                    if (face != null)
                    {

                        _window.Dispatcher.BeginInvoke(() =>
                        {
                            StatusText = $"Generating surface {faceIndex + 1}...";
                            ProgressValue = 0;
                        }, DispatcherPriority.Background);

                        // Each face gets Is2Way and the current custom origin, so one picked
                        // origin applies to every face in this loop.
                        var faceOpts = BuildOptionsForFace(face, transform, stableRef, Is2Way, HasCustomOrigin, CustomOriginPoint);

                        var result = RoofTrussEngine.Execute(doc, faceOpts, (pct, msg, count) =>
                        {
                            var nowUtc = DateTime.UtcNow;
                            // Shared throttle so the dispatcher gets at most one progress update
                            // every 120 ms, roughly 8 per second. Because the timestamp field is
                            // shared, it also throttles across faces within one run.
                            if ((nowUtc - _lastProgressUiUpdateUtc).TotalMilliseconds < 120) return;
                            _lastProgressUiUpdateUtc = nowUtc;

                            _window.Dispatcher.BeginInvoke(() =>
                            {
                                ProgressValue = pct;
                                StatusText = $"[Surface {faceIndex + 1}] {msg}";
                            }, DispatcherPriority.Background);
                        });

                        // faceIndex counts only picks that produced a Face, so rejected picks do
                        // not advance the surface number.
                        faceIndex++;
                        totalGenerated += result.SuccessCount;

                        // After each face, the status shows that face's Summary and the running
                        // total.
                        _window.Dispatcher.BeginInvoke(() =>
                        {
                            ItemCount = totalGenerated;
                            StatusText = $"Surface {faceIndex}: {result.Summary} | Total: {totalGenerated} trusses — Pick next or ESC.";
                        }, DispatcherPriority.Background);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other error ends the loop. It is logged, and the finally block still resets
                // the UI and shows the window.
                AQLogger.ErrorSilent("RoofTruss.OnMultiPick", ex);
            }
            finally
            {
                // Snapshots the final totals for the deferred UI update.
                int capturedTotal = totalGenerated;
                int capturedFaces = faceIndex;
                _window.Dispatcher.BeginInvoke(() =>
                {
                    IsLoading = false;
                    // Progress reads 100 only if at least one member was created; otherwise it
                    // reads 0 with a cancelled message.
                    ProgressValue = capturedTotal > 0 ? 100 : 0;
                    StatusText = capturedTotal > 0
                        ? $"MULTI-PICK DONE: {capturedTotal} trusses on {capturedFaces} surface(s)."
                        : "MULTI-PICK CANCELLED.";
                    ItemCount = capturedTotal;
                    _window.Show();
                }, DispatcherPriority.Background);
            }
        },
        ex =>
        {
            // Runs when RaiseRevit reports an exception. IsLoading is set directly, while the
            // error text and the window go through the dispatcher.
            IsLoading = false;
            _window.Dispatcher.BeginInvoke(() =>
            {
                StatusText = "ERROR: " + ex.Message;
                _window.Show();
            });
        });
    }

    /// <summary>
    /// Selects a whole roof for Generate. It stores the roof as the target, switches _selectionMode
    /// to Roof, and counts existing members over all its bottom faces.
    /// </summary>
    private void OnPickEntireRoof()
    {
        _window.Hide();
        // Picks and selection changes need Revit's API context.
        RaiseRevit(_ =>
        {
        try
        {
            // RoofSelectionFilter limits what can be picked. A cancelled pick lands in the
            // OperationCanceledException catch and leaves the previous selection intact.
            var reference = _uidoc.Selection.PickObject(ObjectType.Element, new RoofSelectionFilter(), "Select a roof to generate truss members on all bottom faces...");
            if (reference != null)
            {
                var elem = _doc.GetElement(reference);
                if (elem != null)
                {

                    _targetRoof = elem;
                    // _targetFace is cleared so that no stale face remains alongside the roof
                    // selection.
                    _targetFace = null!;
                    _selectionMode = "Roof";
                    // A synthetic reference marks roof mode. The actual per-face references come
                    // from GetBottomPlanarFaces.
                    _faceStableRef = "AQB_ROOF_" + elem.Id.Value;

                    // For example, a roof named Main Roof appears as SELECTED ROOF: MAIN ROOF.
                    FaceSelectionStatus = "SELECTED ROOF: " + elem.Name.ToUpper();
                    IsFaceSelected = true;
                    // A custom origin from an earlier pick is switched off, although
                    // CustomOriginPoint keeps its value.
                    HasCustomOrigin = false;
                    OriginStatusText = "AUTO (DEFAULT)";

                    // The existing count is summed over every bottom face of the roof.
                    var faces = GetBottomPlanarFaces(_doc, elem);
                    // Example: a roof whose bottom faces hold 4 and 6 members reports 10.
                    int count = 0;
                    foreach (var f in faces)
                    {
                        count += RoofTrussEngine.CountExistingTrusses(_doc, f.stableRef);
                    }
                    ExistingCount = count;
                    SyncStatusText = ExistingCount > 0 ? $"FOUND: {ExistingCount} TRUSSES ON ROOF - Click Generate to update" : "NO EXISTING TRUSSES ON THIS ROOF";
                }
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
        catch (Exception ex)
        {
            AQLogger.ErrorSilent("RoofTruss.OnPickEntireRoof", ex);
        }
        finally
        {
            _window.Show();
        }
        });
    }

    /// <summary>
    /// Selects in Revit every member found on any bottom face of _targetRoof.
    /// </summary>
    private void OnSelectExistingOnRoof()
    {
        // Picks and selection changes need Revit's API context.
        RaiseRevit(_ =>
        {
        if (_targetRoof == null)
        {
            StatusText = "NO ROOF SELECTED.";
            return;
        }

        // Ids are gathered face by face from the bottom faces the roof has at the time this
        // delegate runs.
        var faces = GetBottomPlanarFaces(_doc, _targetRoof);
        var ids = new List<ElementId>();
        foreach (var f in faces)
        {
            ids.AddRange(RoofTrussEngine.GetExistingIds(_doc, f.stableRef));
        }

        if (!ids.Any())
        {
            StatusText = "NO EXISTING TRUSSES ON THIS ROOF.";
            return;
        }

        // SetElementIds replaces Revit's current selection with these ids.
        _uidoc.Selection.SetElementIds(ids);
        StatusText = $"SELECTED {ids.Count} TRUSS(ES) ON ROOF.";
        });
    }

    /// <summary>
    /// Whole-roof generation. It finds the qualifying faces first, then runs the engine once per
    /// face inside one RaiseRevit call, sums SuccessCount, and recounts existing members at the
    /// end.
    /// </summary>
    private void ExecuteEntireRoofEngine(bool is2Way)
    {
        if (IsFamilyMode)
        {
            if (SelectedFamily == null)
            {
                MessageBox.Show("Please select a Family Symbol for Layer 1 before generating.", "No Family Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (Is2Way && SelectedFamily2 == null)
            {
                MessageBox.Show("Please select a Family Symbol for Layer 2 before generating.", "No Family Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        // Faces are gathered from _doc before RaiseRevit and reused unchanged inside the delegate.
        var bottomFaces = GetBottomPlanarFaces(_doc, _targetRoof);
        // Stops before any work starts when no face qualifies, so IsLoading is never set.
        if (bottomFaces.Count == 0)
        {
            MessageBox.Show("No downward-facing planar sloped surfaces found on the selected roof.", "No Bottom Faces Found", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        IsLoading = true;
        StatusText = "INITIALIZING ROOF GENERATION...";
        ProgressValue = 0;

        RaiseRevit(app =>
        {
            var doc = app.ActiveUIDocument.Document;
            int totalGenerated = 0;
            int faceIndex = 0;

            // Faces are processed in list order. An exception from any face ends the whole loop
            // and reaches the error delegate.
            foreach (var item in bottomFaces)
            {
                var face = item.face;
                var transform = item.transform;
                var stableRef = item.stableRef;

                _window.Dispatcher.BeginInvoke(() => {
                    StatusText = $"Generating face {faceIndex + 1}/{bottomFaces.Count}...";
                    // Progress is the share of faces started, for example face 2 of 4 shows 25%.
                    ProgressValue = (faceIndex * 100.0) / bottomFaces.Count;
                }, DispatcherPriority.Background);

                var faceOpts = BuildOptionsForFace(face, transform, stableRef, is2Way, HasCustomOrigin, CustomOriginPoint);

                // Within a face, this callback changes only StatusText. ProgressValue moves once
                // per face.
                var result = RoofTrussEngine.Execute(doc, faceOpts, (pct, msg, count) =>
                {
                    var nowUtc = DateTime.UtcNow;
                    if ((nowUtc - _lastProgressUiUpdateUtc).TotalMilliseconds < 120) return;
                    _lastProgressUiUpdateUtc = nowUtc;
                    _window.Dispatcher.BeginInvoke(() =>
                    {
                        StatusText = $"[Face {faceIndex + 1}/{bottomFaces.Count}] {msg}";
                    }, DispatcherPriority.Background);
                });

                faceIndex++;
                totalGenerated += result.SuccessCount;
            }

            // Recounted after generation, in the API context, so the sync status reflects what
            // now exists on the roof.
            int count = 0;
            foreach (var f in bottomFaces)
            {
                count += RoofTrussEngine.CountExistingTrusses(doc, f.stableRef);
            }
            _window.Dispatcher.BeginInvoke(() => {
                IsLoading = false;
                ProgressValue = 100;
                StatusText = $"GENERATED {totalGenerated} trusses on {faceIndex} bottom face(s).";
                ItemCount = totalGenerated;
                ExistingCount = count;
                SyncStatusText = ExistingCount > 0 ? $"FOUND: {ExistingCount} TRUSSES ON ROOF - Click Generate to update" : "NO EXISTING TRUSSES ON THIS ROOF";
            }, DispatcherPriority.Background);
        },
        ex => { IsLoading = false; _window.Dispatcher.BeginInvoke(() => { StatusText = "ERROR: " + ex.Message; }); });
    }

    /// <summary>
    /// Re-syncs every roof bottom face that already carries tagged members, running the engine once
    /// per face with the current layer settings.
    /// </summary>
    private void ExecuteAllProjectEngine(bool is2Way)
    {
        if (IsFamilyMode)
        {
            if (SelectedFamily == null)
            {
                MessageBox.Show("Please select a Family Symbol for Layer 1 before generating.", "No Family Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (Is2Way && SelectedFamily2 == null)
            {
                MessageBox.Show("Please select a Family Symbol for Layer 2 before generating.", "No Family Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        // Only re-sync roof faces that already have FenbeVel trusses — skip other roofs/models entirely.
        var trussTags = RoofTrussEngine.GetAllTrussTags(_doc);
        // Nothing is scanned when the project has no trusses at all.
        if (trussTags.Count == 0)
        {
            MessageBox.Show("No existing trusses found in project.", "Nothing to Update", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Scan for roof elements (FlatRoof, RoofBase, SlabRoofBase etc.)
        var allElements = new FilteredElementCollector(_doc)
            .OfCategory(BuiltInCategory.OST_Roofs)
            .WhereElementIsNotElementType()
            .ToList();

        // Each entry keeps its own transform and stable reference, so faces from different roofs
        // can be processed in one list.
        var facesToProcess = new List<(Face face, Transform transform, string stableRef)>();

        // Only placed roofs are scanned, because the collector excludes element types.
        foreach (var elem in allElements)
        {
            var bottomFaces = GetBottomPlanarFaces(_doc, elem);
            foreach (var item in bottomFaces)
            {
                // Only faces whose tag already appears among existing trusses are re-synced. Roofs
                // without members are left untouched.
                if (trussTags.Contains(RoofTrussEngine.FaceTag(item.stableRef)))
                    facesToProcess.Add(item);
            }
        }

        // Tagged trusses that sit on non-roof elements end up here. They can only be re-synced by
        // picking their faces.
        if (facesToProcess.Count == 0)
        {
            MessageBox.Show(
                "Existing trusses were not found on any roof bottom face.\nThey may be on non-roof elements — use Multi Pick to re-sync those faces.",
                "No Matching Faces",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The loading state starts only once the face list is known to be non-empty, as in the
        // whole-roof path.
        IsLoading = true;
        StatusText = "SYNCING ALL PROJECT TRUSSES...";
        ProgressValue = 0;

        RaiseRevit(app =>
        {
            var doc = app.ActiveUIDocument.Document;
            int totalGenerated = 0;
            int faceIndex = 0;

            foreach (var item in facesToProcess)
            {
                var face = item.face;
                var transform = item.transform;
                var stableRef = item.stableRef;

                _window.Dispatcher.BeginInvoke(() => {
                    StatusText = $"Syncing face {faceIndex + 1}/{facesToProcess.Count}...";
                    // Progress example: with 5 faces, the bar reads 0, 20, 40, 60 and 80% as each
                    // face starts, then 100 at the end.
                    ProgressValue = (faceIndex * 100.0) / facesToProcess.Count;
                }, DispatcherPriority.Background);

                // No custom origin is passed, because a single picked point cannot apply to many
                // faces.
                var faceOpts = BuildOptionsForFace(face, transform, stableRef, is2Way, false, null);

                var result = RoofTrussEngine.Execute(doc, faceOpts, (pct, msg, count) =>
                {
                    var nowUtc = DateTime.UtcNow;
                    if ((nowUtc - _lastProgressUiUpdateUtc).TotalMilliseconds < 120) return;
                    _lastProgressUiUpdateUtc = nowUtc;
                    _window.Dispatcher.BeginInvoke(() =>
                    {
                        StatusText = $"[Face {faceIndex + 1}/{facesToProcess.Count}] {msg}";
                    }, DispatcherPriority.Background);
                });

                faceIndex++;
                totalGenerated += result.SuccessCount;
            }

            _window.Dispatcher.BeginInvoke(() => {
                IsLoading = false;
                ProgressValue = 100;
                StatusText = $"SYNCED {totalGenerated} trusses across {faceIndex} face(s).";
                ItemCount = totalGenerated;
                // The count shown is the number generated in this run, not a recount of the model.
                ExistingCount = totalGenerated;
                SyncStatusText = $"FOUND: {totalGenerated} TRUSSES IN PROJECT - Generate will re-sync all";
            }, DispatcherPriority.Background);
        },
        ex => { IsLoading = false; _window.Dispatcher.BeginInvoke(() => { StatusText = "ERROR: " + ex.Message; }); });
    }

    /// <summary>Scans an element (Roof, Floor, Wall) and extracts all planar downward-facing (bottom) faces.</summary>
    private static List<(Face face, Transform transform, string stableRef)> GetBottomPlanarFaces(Document doc, Element elem)
    {
        var faces = new List<(Face face, Transform transform, string stableRef)>();
        // A null element or missing geometry returns an empty list, which callers treat as "no
        // faces".
        if (elem == null) return faces;

        // ComputeReferences lets faces carry a Reference that can become a stable key. Faces
        // without one fall back to an AQB_FALLBACK_ key.
        var options = new Options
        {
            ComputeReferences = true,
            DetailLevel = ViewDetailLevel.Fine
        };

        var geom = elem.get_Geometry(options);
        if (geom == null) return faces;

        // Top-level solids use the element's own transform.
        var transform = elem is Instance inst ? inst.GetTransform() : Transform.Identity;

        foreach (GeometryObject go in geom)
        {
            // Skips empty or degenerate solids, which Revit geometry can include with zero volume.
            if (go is Solid solid && solid.Volume > 1e-6)
            {
                ExtractFacesFromSolid(doc, elem, solid, transform, faces);
            }
            else if (go is GeometryInstance geomInst)
            {
                // Faces inside a GeometryInstance are paired with the instance transform, so
                // normals and positions are evaluated in model space.
                var instTransform = geomInst.Transform;
                var symbolGeom = geomInst.GetSymbolGeometry();
                foreach (GeometryObject sGo in symbolGeom)
                {
                    if (sGo is Solid sSolid && sSolid.Volume > 1e-6)
                    {
                        ExtractFacesFromSolid(doc, elem, sSolid, instTransform, faces);
                    }
                }
            }
        }

        return faces;
    }

    /// <summary>
    /// Appends each planar face whose model-space normal points down at a slope, together with its
    /// transform and a key. Curved faces are never added.
    /// </summary>
    private static void ExtractFacesFromSolid(Document doc, Element elem, Solid solid, Transform transform, List<(Face face, Transform transform, string stableRef)> list)
    {
        foreach (Face f in solid.Faces)
        {
            if (f is PlanarFace pf)
            {
                // The normal is moved to model space before the Z test. Without this, a rotated
                // instance would be judged by its local orientation.
                var normal = transform.OfVector(pf.FaceNormal).Normalize();
                // Check faces with downward normal (< -0.01) but exclude flat horizontal bottoms (Z = -1)
                if (normal.Z < -0.01 && normal.Z > -0.9998)
                {
                    // Kept normals have Z strictly between -0.9998 and -0.01. A 30° slope
                    // underside has Z ≈ -0.866 and is kept, while a flat underside (Z = -1) and a
                    // vertical face (Z = 0) are not. -0.9998 is about 1.1° from horizontal.
                    string stableRef = string.Empty;
                    if (f.Reference != null)
                    {
                        // The preferred key is Revit's stable representation of the face
                        // reference, which the count and lookup helpers compare against.
                        stableRef = f.Reference.ConvertToStableRepresentation(doc);
                    }
                    else
                    {
                        // Fallback: element ID and local face origin
                        var origin = pf.Origin;
                        // A face with no Reference gets a key from the element id and its local
                        // origin, rounded to 3 decimals. This keeps the key the same across runs
                        // as long as the geometry does not move.
                        stableRef = $"AQB_FALLBACK_{elem.Id.Value}_{Math.Round(origin.X, 3)}_{Math.Round(origin.Y, 3)}_{Math.Round(origin.Z, 3)}";
                    }
                    // The stored Face is the untransformed PlanarFace. The transform travels with
                    // it so later steps can map the face to model space.
                    list.Add((pf, transform, stableRef));
                }
            }
        }
    }


    /// <summary>
    /// Picks one face for single-face generation. It records the face's transform and stable key,
    /// switches to Face mode, and counts existing members on it.
    /// </summary>
    private void OnPickFace()
    {
        _window.Hide();
        // Picks and selection changes need Revit's API context.
        RaiseRevit(_ =>
        {
        try
        {
            // Here no slope or planarity test is applied, unlike the whole-roof and project paths.
            var reference = _uidoc.Selection.PickObject(ObjectType.Face, "Select any planar face to generate truss members...");
            var element = _doc.GetElement(reference);
            var geom = element.GetGeometryObjectFromReference(reference);

            // The instance transform is kept so the face can be placed in model space later.
            _faceTransform = element is Instance inst ? inst.GetTransform() : Transform.Identity;
            _targetFace = geom as Face;
            // The stable key comes from the pick reference itself, not from the face geometry.
            _faceStableRef = reference.ConvertToStableRepresentation(_doc);
            // Clearing _targetRoof and setting Face sends the next Generate to ExecuteEngine.
            _targetRoof = null!;
            _selectionMode = "Face";

            if (_targetFace != null)
            {
                FaceSelectionStatus = "SELECTED: " + element.Name.ToUpper();
                IsFaceSelected = true;
                HasCustomOrigin = false;
                OriginStatusText = "AUTO (DEFAULT)";
                // Runs inside the RaiseRevit delegate, since counting reads the document.
                FindExistingTrusses();
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
        catch (Exception ex)
        {
            AQLogger.ErrorSilent("RoofTruss.OnPickFace", ex);
        }
        finally
        {
            _window.Show();
        }
        });
    }

    /// <summary>
    /// Lets the user pick a start point for the member grid. The point is stored and the custom
    /// origin flag is turned on.
    /// </summary>
    private void OnPickOrigin()
    {
        // Picks and selection changes need Revit's API context.
        RaiseRevit(_ =>
        {
        try
        {
            // A cancelled pick leaves the previous origin unchanged.
            XYZ? pt = _uidoc.Selection.PickPoint(ObjectSnapTypes.Endpoints | ObjectSnapTypes.Points | ObjectSnapTypes.Intersections, "Pick custom start grid point...");
            if (pt != null)
            {
                CustomOriginPoint = pt;
                HasCustomOrigin = true;
                OriginStatusText = "CUSTOM (PICKED)";
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
        catch (Exception ex)
        {
            AQLogger.ErrorSilent("RoofTruss.OnPickOrigin", ex);
        }
        });
    }

    /// <summary>
    /// Refreshes ExistingCount and the sync text for the key in _faceStableRef.
    /// </summary>
    private void FindExistingTrusses()
    {
        // No face reference means there is nothing to count, and the previous count is left in
        // place.
        if (string.IsNullOrEmpty(_faceStableRef)) return;
        ExistingCount = RoofTrussEngine.CountExistingTrusses(_doc, _faceStableRef);
        // The face text says members will be replaced on Generate, while the roof text says they
        // will be updated.
        SyncStatusText = ExistingCount > 0 ? $"FOUND: {ExistingCount} TRUSSES - Will be replaced on Generate" : "NO EXISTING TRUSSES ON THIS FACE";
    }

    /// <summary>
    /// Selects in Revit the members found under _faceStableRef as it stands when the delegate runs.
    /// An empty result only updates StatusText.
    /// </summary>
    private void OnSelectExisting()
    {
        // Picks and selection changes need Revit's API context.
        RaiseRevit(_ =>
        {
        var ids = RoofTrussEngine.GetExistingIds(_doc, _faceStableRef);
        if (!ids.Any()) { StatusText = "NO EXISTING TRUSSES."; return; }
        _uidoc.Selection.SetElementIds(ids);
        StatusText = $"SELECTED {ids.Count} EXISTING TRUSS(ES).";
        });
    }

    /// <summary>
    /// Selects every tagged member in the project and switches Generate to the project-wide
    /// re-sync.
    /// </summary>
    private void OnSelectAllTrusses()
    {
        // Picks and selection changes need Revit's API context.
        RaiseRevit(_ =>
        {
        // If the project has no members, the method returns here and leaves the selection mode
        // unchanged.
        var ids = RoofTrussEngine.GetAllTrussIds(_doc);
        if (!ids.Any()) { StatusText = "NO TRUSSES IN PROJECT."; return; }
        _uidoc.Selection.SetElementIds(ids);
        // AllProject mode makes Generate re-sync every face that already carries trusses, instead
        // of a single face or roof.
        _selectionMode = "AllProject";
        _targetFace = null!;
        _targetRoof = null!;
        ExistingCount = ids.Count;
        // IsFaceSelected becomes true with no face, which enables PickOriginCommand. A point
        // picked in this mode is not used, because the project run passes no origin.
        IsFaceSelected = true;
        FaceSelectionStatus = $"ALL PROJECT: {ids.Count} TRUSSES";
        SyncStatusText = $"FOUND: {ids.Count} TRUSSES IN PROJECT - Generate will re-sync all";
        StatusText = $"SELECTED {ids.Count} TOTAL TRUSS(ES).";
        });
    }

    /// <summary>
    /// Creates and applies a visibility filter in the active graphical view by passing RoofTruss to
    /// AQVisibilityFilterUtils. The returned text is shown as status.
    /// </summary>
    private void OnCreateOffFilter()
    {
        StatusText = "CREATING FILTER...";
        RaiseRevit(app =>
        {
            var uiDoc = app.ActiveUIDocument;
            var doc = uiDoc.Document;
            var view = uiDoc.ActiveGraphicalView;

            string result = AQVisibilityFilterUtils.CreateAndApplyOffFilter(doc, view, "RoofTruss");

            _window.Dispatcher.BeginInvoke(() => {
                StatusText = result;
            });
        },
        ex =>
        {
            // This error path sets StatusText directly rather than through the dispatcher.
            StatusText = "FILTER ERROR: " + ex.Message;
        });
    }

    /// <summary>
    /// Builds engine options from every layer 1 and layer 2 setting, with the face, transform, key
    /// and origin supplied by the caller. The multi-pick, whole-roof and project paths use it.
    /// </summary>
    private RoofTrussExecuteOptions BuildOptionsForFace(Face face, Transform transform, string stableRef, bool is2Way, bool hasCustomOrigin = false, XYZ? customOriginPoint = null)
    {
        // In auto mode, layer 2 sits directly on top of layer 1: its offset is the layer 1 Z
        // offset plus the layer 1 height. For example, a Z offset of 0 and a height of 100 give
        // 100. Otherwise the custom value is used as is.
        double zOffset2 = IsAutoZOffset2 ? ZOffsetMm + HeightMm : CustomZOffsetMm2;
        return new RoofTrussExecuteOptions
        {
            CreationMode = SelectedCreationMode,
            FamilySymbolId = SelectedFamily?.Id,
            ReferenceDirection = SelectedReferenceDirection,
            RotationRadians = RotationAngle * Math.PI / 180.0,
            FlipNormal = FlipNormal,
            IsSmartSync = IsSmartSync,
            MaterialId = SelectedMaterial?.Id ?? ElementId.InvalidElementId,
            MaterialId2 = SelectedMaterial2?.Id ?? ElementId.InvalidElementId,
            Face = face,
            FaceTransform = transform,
            StableReference = stableRef,
            HasCustomOrigin = hasCustomOrigin,
            CustomOriginPoint = customOriginPoint,
            GridAlignment = SelectedGridAlignment.Replace("From ", ""),
            IsCutEnds = IsCutEnds,
            StartOffsetMm = StartOffsetMm,
            EndOffsetMm = EndOffsetMm,
            MinMemberLengthMm = MinMemberLengthMm,
            BoundaryOffsetMm = BoundaryOffsetMm,
            DistributionMode = SelectedDistributionMode == "Spacing & Count" ? "SpacingCount" :
                               SelectedDistributionMode == "By Count" ? "EndPinned" : "Spacing",
            SpacingMm = SpacingMm,
            MemberCount = MemberCount,
            ProfileType = SelectedProfileType,
            WidthMm = WidthMm,
            HeightMm = HeightMm,
            ThicknessMm = ThicknessMm,
            FlangeThicknessMm = FlangeThicknessMm,
            WebThicknessMm = WebThicknessMm,
            FilletRadiusMm = FilletRadiusMm,
            ZOffsetMm = ZOffsetMm,
            Is2Way = is2Way,
            CreationMode2 = SelectedCreationMode2,
            FamilySymbolId2 = SelectedFamily2?.Id,
            ReferenceDirection2 = SelectedReferenceDirection2,
            RotationRadians2 = RotationAngle2 * Math.PI / 180.0,
            FlipNormal2 = FlipNormal2,
            GridAlignment2 = SelectedGridAlignment2.Replace("From ", ""),
            IsCutEnds2 = IsCutEnds2,
            StartOffsetMm2 = StartOffsetMm2,
            EndOffsetMm2 = EndOffsetMm2,
            MinMemberLengthMm2 = MinMemberLengthMm2,
            BoundaryOffsetMm2 = BoundaryOffsetMm2,
            DistributionMode2 = SelectedDistributionMode2 == "Spacing & Count" ? "SpacingCount" :
                                SelectedDistributionMode2 == "By Count" ? "EndPinned" : "Spacing",
            SpacingMm2 = SpacingMm2,
            MemberCount2 = MemberCount2,
            ProfileType2 = SelectedProfileType2,
            WidthMm2 = WidthMm2,
            HeightMm2 = HeightMm2,
            ThicknessMm2 = ThicknessMm2,
            FlangeThicknessMm2 = FlangeThicknessMm2,
            WebThicknessMm2 = WebThicknessMm2,
            FilletRadiusMm2 = FilletRadiusMm2,
            ZOffsetMm2 = zOffset2
        };
    }

    /// <summary>
    /// Same mapping as BuildOptionsForFace, but the face, transform, key and origin come from the
    /// current single-face selection. Example: in custom Z mode with CustomZOffsetMm2 of 100, layer
    /// 2 gets an offset of 100 whatever ZOffsetMm is.
    /// </summary>
    private RoofTrussExecuteOptions BuildOptions(bool is2Way)
    {
        double zOffset2 = IsAutoZOffset2 ? ZOffsetMm + HeightMm : CustomZOffsetMm2;
        return new RoofTrussExecuteOptions
        {
            CreationMode = SelectedCreationMode,
            FamilySymbolId = SelectedFamily?.Id,
            ReferenceDirection = SelectedReferenceDirection,
            RotationRadians = RotationAngle * Math.PI / 180.0,
            FlipNormal = FlipNormal,
            IsSmartSync = IsSmartSync,
            MaterialId = SelectedMaterial?.Id ?? ElementId.InvalidElementId,
            MaterialId2 = SelectedMaterial2?.Id ?? ElementId.InvalidElementId,
            Face = _targetFace,
            FaceTransform = _faceTransform,
            StableReference = _faceStableRef,
            HasCustomOrigin = HasCustomOrigin,
            CustomOriginPoint = CustomOriginPoint,
            GridAlignment = SelectedGridAlignment.Replace("From ", ""),
            IsCutEnds = IsCutEnds,
            StartOffsetMm = StartOffsetMm,
            EndOffsetMm = EndOffsetMm,
            MinMemberLengthMm = MinMemberLengthMm,
            BoundaryOffsetMm = BoundaryOffsetMm,
            DistributionMode = SelectedDistributionMode == "Spacing & Count" ? "SpacingCount" :
                               SelectedDistributionMode == "By Count" ? "EndPinned" : "Spacing",
            SpacingMm = SpacingMm,
            MemberCount = MemberCount,
            ProfileType = SelectedProfileType,
            WidthMm = WidthMm,
            HeightMm = HeightMm,
            ThicknessMm = ThicknessMm,
            FlangeThicknessMm = FlangeThicknessMm,
            WebThicknessMm = WebThicknessMm,
            FilletRadiusMm = FilletRadiusMm,
            ZOffsetMm = ZOffsetMm,
            Is2Way = is2Way,
            CreationMode2 = SelectedCreationMode2,
            FamilySymbolId2 = SelectedFamily2?.Id,
            ReferenceDirection2 = SelectedReferenceDirection2,
            RotationRadians2 = RotationAngle2 * Math.PI / 180.0,
            FlipNormal2 = FlipNormal2,
            GridAlignment2 = SelectedGridAlignment2.Replace("From ", ""),
            IsCutEnds2 = IsCutEnds2,
            StartOffsetMm2 = StartOffsetMm2,
            EndOffsetMm2 = EndOffsetMm2,
            MinMemberLengthMm2 = MinMemberLengthMm2,
            BoundaryOffsetMm2 = BoundaryOffsetMm2,
            DistributionMode2 = SelectedDistributionMode2 == "Spacing & Count" ? "SpacingCount" :
                                SelectedDistributionMode2 == "By Count" ? "EndPinned" : "Spacing",
            SpacingMm2 = SpacingMm2,
            MemberCount2 = MemberCount2,
            ProfileType2 = SelectedProfileType2,
            WidthMm2 = WidthMm2,
            HeightMm2 = HeightMm2,
            ThicknessMm2 = ThicknessMm2,
            FlangeThicknessMm2 = FlangeThicknessMm2,
            WebThicknessMm2 = WebThicknessMm2,
            FilletRadiusMm2 = FilletRadiusMm2,
            ZOffsetMm2 = zOffset2
        };
    }

    private void OnGenerate()
    {
        // Dispatch order matters: roof mode first, then all-project mode, then a single face. Roof
        // mode also requires a live roof element.
        if (_selectionMode == "Roof" && _targetRoof != null)
        {
            ExecuteEntireRoofEngine(Is2Way);
            return;
        }

        if (_selectionMode == "AllProject")
        {
            ExecuteAllProjectEngine(Is2Way);
            return;
        }

        // Face mode and None both end here. ExecuteEngine uses _targetFace through BuildOptions.
        ExecuteEngine(Is2Way);
    }

    /// <summary>
    /// Single-face run. It validates the family choices, builds options on the UI side, runs the
    /// engine once, then recounts existing members on that face.
    /// </summary>
    private void ExecuteEngine(bool is2Way)
    {
        if (IsFamilyMode)
        {
            if (SelectedFamily == null)
            {
                MessageBox.Show("Please select a Family Symbol for Layer 1 before generating.", "No Family Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (Is2Way && SelectedFamily2 == null)
            {
                MessageBox.Show("Please select a Family Symbol for Layer 2 before generating.", "No Family Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        // Options are built before RaiseRevit, so settings changed after the click do not affect
        // this run.
        var opts = BuildOptions(is2Way);

        // Assigned and read inside the delegate. null! only gives it a starting value.
        RoofTrussResult executeResult = null!;

        IsLoading = true;
        StatusText = "INITIALIZING...";
        ProgressValue = 0;

        RaiseRevit(app =>
        {
            executeResult = RoofTrussEngine.Execute(app.ActiveUIDocument.Document, opts, (pct, msg, count) =>
            {
                var nowUtc = DateTime.UtcNow;
                if ((nowUtc - _lastProgressUiUpdateUtc).TotalMilliseconds < 120) return;
                _lastProgressUiUpdateUtc = nowUtc;

                _window.Dispatcher.BeginInvoke(() =>
                {
                    ProgressValue = pct;
                    StatusText = msg;
                    // Unlike the multi-face paths, this callback also pushes the running count to
                    // ItemCount.
                    ItemCount = count;
                }, DispatcherPriority.Background);
            });
            // The recount reads the document, so it runs here, in the API context.
            if (executeResult != null) FindExistingTrusses();
            _window.Dispatcher.BeginInvoke(() => {
                IsLoading = false;
                ProgressValue = 100;
                if (executeResult != null)
                {
                    StatusText = executeResult.Summary;
                    ItemCount = executeResult.SuccessCount;
                }
            }, DispatcherPriority.Background);

        },
        ex => {
            IsLoading = false;
            ProgressValue = 0;
            
            // This depends on the engine throwing InvalidOperationException with the exact message
            // "FACE_LOST". If that text changes, the run falls through to the generic error text
            // and the stale face stays selected.
            if (ex is InvalidOperationException ioe && ioe.Message == "FACE_LOST")
            {
                MessageBox.Show("The selected surface has been modified or deleted. Please select roof face again.", "Surface Lost", MessageBoxButton.OK, MessageBoxImage.Warning);
                FaceSelectionStatus = "PLEASE SELECT A ROOF FACE";
                IsFaceSelected = false;
                // Clearing the face disables GenerateCommand until a new face is picked.
                _targetFace = null!;
                StatusText = "IDLE";
            }
            else
            {
                StatusText = "ERROR: " + ex.Message;
            }
        });
    }

    /// <summary>
    /// A loop that places one valley or hip beam per picked edge until ESC, using the two planar
    /// faces that the edge borders.
    /// </summary>
    private void OnPickValleyEdge()
    {
        // Only the valley family is checked, and the check runs before the window hides.
        if (IsFamilyModeV && SelectedFamilyV == null)
        {
            MessageBox.Show("Please select a Family Symbol for Valley Beam before generating.", "No Family Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Edge-pick mode drops any whole-roof valley selection, which hides the main button on the
        // valleys tab.
        _valleyRoof = null!;
        _selectionModeV = "None";
        IsValleySelected = false;
        ValleySelectionStatus = "PLEASE SELECT A ROOF FOR VALLEYS";
        // These notify the computed properties, which depend on _selectionModeV rather than a
        // bound property.
        OnPropertyChanged(nameof(IsExecutionButtonVisible));
        OnPropertyChanged(nameof(MainButtonText));
        OnPropertyChanged(nameof(MainButtonCommand));

        _window.Hide();
        IsLoading = true;
        StatusText = "PICK VALLEY EDGES MODE...";
        ProgressValue = 0;

        RaiseRevit(app =>
        {
            var uiDoc = app.ActiveUIDocument;
            var doc = uiDoc.Document;
            int totalGenerated = 0;

            try
            {
                while (true)
                {
                    // Prompt example: after 2 beams, it reads "[2 beam(s) placed] Pick next edge —
                    // ESC to finish".
                    string prompt = totalGenerated == 0
                        ? "Pick a valley/hip edge — ESC to stop"
                        : $"[{totalGenerated} beam(s) placed] Pick next edge — ESC to finish";

                    Reference pickedRef;
                    try
                    {
                        pickedRef = uiDoc.Selection.PickObject(ObjectType.Edge, prompt);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        break;
                    }

                    var pickedElem = doc.GetElement(pickedRef);
                    // A pick that yields no Edge is ignored, and the loop continues.
                    var pickedEdge = pickedElem.GetGeometryObjectFromReference(pickedRef) as Edge;

                    if (pickedEdge != null)
                    {
                        // Finds the planar faces next to the picked edge in the element's
                        // geometry. Only the first two are used.
                        var planarFaces = GetPlanarFacesFromEdge(doc, pickedElem, pickedEdge);
                        // The edge is rejected, and the loop continues so the user can pick
                        // another.
                        if (planarFaces.Count < 2)
                        {
                            // The warning is queued on the dispatcher, so the loop moves on to the
                            // next pick without waiting for the dialog.
                            _window.Dispatcher.BeginInvoke(() => {
                                MessageBox.Show("Selected edge must be shared by two planar roof faces.", "Invalid Edge", MessageBoxButton.OK, MessageBoxImage.Warning);
                            });
                            continue;
                        }

                        var (face1, transform1, stableRef1) = planarFaces[0];
                        var (face2, transform2, stableRef2) = planarFaces[1];

                        // Valley options take every V-suffixed setting, and IsCutEnds is fixed to
                        // true.
                        var opts = new RoofValleyExecuteOptions
                        {
                            CreationMode = SelectedCreationModeV,
                            FamilySymbolId = SelectedFamilyV?.Id,
                            Face1 = face1,
                            FaceTransform1 = transform1,
                            StableReference1 = stableRef1,
                            Face2 = face2,
                            FaceTransform2 = transform2,
                            StableReference2 = stableRef2,
                            ProfileType = SelectedProfileTypeV,
                            WidthMm = WidthMmV,
                            HeightMm = HeightMmV,
                            ThicknessMm = ThicknessMmV,
                            FlangeThicknessMm = FlangeThicknessMmV,
                            WebThicknessMm = WebThicknessMmV,
                            FilletRadiusMm = FilletRadiusMmV,
                            ZOffsetMm = ZOffsetMmV,
                            EndOffsetMm = EndOffsetMmV,
                            IsCutEnds = true,
                            MaterialId = SelectedMaterialV?.Id ?? ElementId.InvalidElementId,
                            IsSmartSync = IsSmartSyncV
                        };

                        // One engine call per edge, and its SuccessCount is added to the running
                        // total.
                        var result = RoofTrussEngine.ExecuteValleyBeam(doc, opts);
                        totalGenerated += result.SuccessCount;

                        _window.Dispatcher.BeginInvoke(() => {
                            ItemCount = totalGenerated;
                            StatusText = $"Placed {totalGenerated} valley beam(s). Pick next edge or ESC.";
                        }, DispatcherPriority.Background);
                    }
                }
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("RoofTruss.OnPickValleyEdge", ex);
            }
            finally
            {
                int capturedTotal = totalGenerated;
                _window.Dispatcher.BeginInvoke(() =>
                {
                    IsLoading = false;
                    // As in multi-pick, progress ends at 100 only if at least one beam was placed.
                    ProgressValue = capturedTotal > 0 ? 100 : 0;
                    StatusText = capturedTotal > 0
                        ? $"PLACED {capturedTotal} VALLEY BEAM(S)."
                        : "PICK EDGES CANCELLED.";
                    ItemCount = capturedTotal;
                    _window.Show();
                }, DispatcherPriority.Background);
            }
        },
        ex =>
        {
            IsLoading = false;
            _window.Dispatcher.BeginInvoke(() =>
            {
                StatusText = "ERROR: " + ex.Message;
                _window.Show();
            });
        });
    }

    /// <summary>
    /// Chooses the roof for automatic valley generation and counts the valley beams already on it.
    /// </summary>
    private void OnPickValleyRoof()
    {
        _window.Hide();
        // Picks and selection changes need Revit's API context.
        RaiseRevit(_ =>
        {
        try
        {
            var reference = _uidoc.Selection.PickObject(ObjectType.Element, new RoofSelectionFilter(), "Select a roof to automatically generate valley beams at all valley/hip edges...");
            if (reference != null)
            {
                var elem = _doc.GetElement(reference);
                if (elem != null)
                {
                    // Only this whole-roof pick sets _valleyRoof. Edge picking works without it.
                    _valleyRoof = elem;
                    _selectionModeV = "Roof";
                    IsValleySelected = true;
                    ValleySelectionStatus = "SELECTED ROOF: " + elem.Name.ToUpper();

                    // Count existing valley beams on this roof
                    var existingIds = GetExistingValleyIdsOnRoof(_doc, elem);
                    ExistingValleyCount = existingIds.Count;
                    ValleySyncStatusText = ExistingValleyCount > 0 ? $"FOUND: {ExistingValleyCount} VALLEY BEAMS - Click Generate to update" : "NO EXISTING VALLEY BEAMS ON THIS ROOF";

                    // The main button on the valleys tab only appears once a whole roof is chosen,
                    // so its dependent properties must be raised here.
                    OnPropertyChanged(nameof(IsExecutionButtonVisible));
                    OnPropertyChanged(nameof(MainButtonText));
                    OnPropertyChanged(nameof(MainButtonCommand));
                }
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
        catch (Exception ex)
        {
            AQLogger.ErrorSilent("RoofTruss.OnPickValleyRoof", ex);
        }
        finally
        {
            _window.Show();
        }
        });
    }

    /// <summary>
    /// Finds every valley or hip edge of the roof on the UI side, then places one beam per edge in
    /// a single RaiseRevit call and recounts afterwards.
    /// </summary>
    private void ExecuteValleyRoofEngine(Element roof)
    {
        if (IsFamilyModeV && SelectedFamilyV == null)
        {
            MessageBox.Show("Please select a Family Symbol for Valley Beam before generating.", "No Family Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Finds edges between two sloped bottom faces, covering both valleys and hips.
        var edges = GetValleyHipEdges(_doc, roof);
        if (edges.Count == 0)
        {
            MessageBox.Show("No intersecting valley or hip edges found on the bottom sloped faces of this roof.", "No Intersections Found", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        IsLoading = true;
        StatusText = "INITIALIZING ROOF VALLEY GENERATION...";
        ProgressValue = 0;

        RaiseRevit(app =>
        {
            var doc = app.ActiveUIDocument.Document;
            int totalGenerated = 0;
            int edgeIndex = 0;

            foreach (var item in edges)
            {
                var face1 = item.face1;
                var transform1 = item.transform1;
                var stableRef1 = item.stableRef1;
                var face2 = item.face2;
                var transform2 = item.transform2;
                var stableRef2 = item.stableRef2;

                _window.Dispatcher.BeginInvoke(() => {
                    StatusText = $"Generating beam {edgeIndex + 1}/{edges.Count}...";
                    // Progress example: with 3 edges, the updates read 0%, about 33.3% and about
                    // 66.7%, then 100 at the end.
                    ProgressValue = (edgeIndex * 100.0) / edges.Count;
                }, DispatcherPriority.Background);

                var opts = new RoofValleyExecuteOptions
                {
                    CreationMode = SelectedCreationModeV,
                    FamilySymbolId = SelectedFamilyV?.Id,
                    Face1 = face1,
                    FaceTransform1 = transform1,
                    StableReference1 = stableRef1,
                    Face2 = face2,
                    FaceTransform2 = transform2,
                    StableReference2 = stableRef2,
                    ProfileType = SelectedProfileTypeV,
                    WidthMm = WidthMmV,
                    HeightMm = HeightMmV,
                    ThicknessMm = ThicknessMmV,
                    FlangeThicknessMm = FlangeThicknessMmV,
                    WebThicknessMm = WebThicknessMmV,
                    FilletRadiusMm = FilletRadiusMmV,
                    ZOffsetMm = ZOffsetMmV,
                    EndOffsetMm = EndOffsetMmV,
                    IsCutEnds = true,
                    MaterialId = SelectedMaterialV?.Id ?? ElementId.InvalidElementId,
                    IsSmartSync = IsSmartSyncV
                };

                // No progress callback is passed here, so the UI updates once per edge.
                var result = RoofTrussEngine.ExecuteValleyBeam(doc, opts);
                totalGenerated += result.SuccessCount;
                edgeIndex++;
            }

            // Update synchronization count (in the API context)
            var existingIds = GetExistingValleyIdsOnRoof(doc, roof);
            _window.Dispatcher.BeginInvoke(() => {
                IsLoading = false;
                ProgressValue = 100;
                StatusText = $"GENERATED {totalGenerated} valley beam(s) on {edgeIndex} edge(s).";
                ItemCount = totalGenerated;
                ExistingValleyCount = existingIds.Count;
                ValleySyncStatusText = ExistingValleyCount > 0 ? $"FOUND: {ExistingValleyCount} VALLEY BEAMS - Click Generate to update" : "NO EXISTING VALLEY BEAMS ON THIS ROOF";
            }, DispatcherPriority.Background);
        },
        ex => { IsLoading = false; _window.Dispatcher.BeginInvoke(() => { StatusText = "ERROR: " + ex.Message; }); });
    }

    /// <summary>
    /// Collects the planar faces adjacent to a picked edge by finding the matching edge in the
    /// element's solids.
    /// </summary>
    private List<(Face face, Transform transform, string stableRef)> GetPlanarFacesFromEdge(Document doc, Element elem, Edge edge)
    {
        var faces = new List<(Face face, Transform transform, string stableRef)>();
        // Null inputs or no geometry give an empty list, which OnPickValleyEdge rejects as fewer
        // than two faces.
        if (elem == null || edge == null) return faces;

        // Uses the same geometry options as GetBottomPlanarFaces, so faces carry references when
        // Revit provides them.
        var options = new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine };
        var geom = elem.get_Geometry(options);
        if (geom == null) return faces;

        var transform = elem is Instance inst ? inst.GetTransform() : Transform.Identity;

        // Only the two end points are compared, so the shape of the edge between them plays no
        // part in the match.
        var edgeStart = edge.AsCurve().GetEndPoint(0);
        var edgeEnd = edge.AsCurve().GetEndPoint(1);

        foreach (GeometryObject go in geom)
        {
            if (go is Solid solid && solid.Volume > 1e-6)
            {
                // The loop goes on to later solids after a match, so a matching edge in a second
                // solid adds its faces too. OnPickValleyEdge then uses the first two entries in
                // the list.
                FindAdjacentPlanarFaces(doc, elem, solid, transform, edgeStart, edgeEnd, faces);
            }
            else if (go is GeometryInstance geomInst)
            {
                var instTransform = geomInst.Transform;
                var symbolGeom = geomInst.GetSymbolGeometry();
                foreach (GeometryObject sGo in symbolGeom)
                {
                    if (sGo is Solid sSolid && sSolid.Volume > 1e-6)
                    {
                        FindAdjacentPlanarFaces(doc, elem, sSolid, instTransform, edgeStart, edgeEnd, faces);
                    }
                }
            }
        }

        return faces;
    }

    /// <summary>
    /// Appends up to two planar faces bordering the first edge of this solid whose end points match
    /// the picked edge.
    /// </summary>
    private void FindAdjacentPlanarFaces(Document doc, Element elem, Solid solid, Transform transform, XYZ edgeStart, XYZ edgeEnd, List<(Face face, Transform transform, string stableRef)> result)
    {
        foreach (Edge e in solid.Edges)
        {
            // CreateTransformed puts the candidate in the same space as the picked edge's end
            // points before the distance test.
            var curve = e.AsCurve().CreateTransformed(transform);
            var p1 = curve.GetEndPoint(0);
            var p2 = curve.GetEndPoint(1);

            // Two edges are treated as the same when both endpoints lie within 0.01 internal units
            // (feet, about 3 mm), in either direction. The picked edge is compared in model
            // coordinates, so each candidate curve is transformed first.
            if ((p1.DistanceTo(edgeStart) < 0.01 && p2.DistanceTo(edgeEnd) < 0.01) ||
                (p1.DistanceTo(edgeEnd) < 0.01 && p2.DistanceTo(edgeStart) < 0.01))
            {
                // Found matching edge on this solid. Get its two adjacent planar faces.
                for (int i = 0; i < 2; i++)
                {
                    // GetFace(0) and GetFace(1) are the two faces meeting at the edge. A
                    // non-planar one is skipped and leaves no entry.
                    if (e.GetFace(i) is PlanarFace planarFace)
                    {
                        // The fallback key here uses only X and Y of the face origin.
                        string stableRef = planarFace.Reference != null ? planarFace.Reference.ConvertToStableRepresentation(doc) : $"AQB_FALLBACK_{elem.Id.Value}_{Math.Round(planarFace.Origin.X, 3)}_{Math.Round(planarFace.Origin.Y, 3)}";
                        result.Add((planarFace, transform, stableRef));
                    }
                }
                // Stops at the first matching edge, so faces come from one solid only. The caller
                // needs exactly two faces, and it gets fewer when an adjacent face is not planar.
                return;
            }
        }
    }

    /// <summary>
    /// Returns one entry per valley or hip edge of the roof: the two bordering sloped planar faces,
    /// with their transforms and keys.
    /// </summary>
    private List<(Face face1, Transform transform1, string stableRef1, Face face2, Transform transform2, string stableRef2)> GetValleyHipEdges(Document doc, Element elem)
    {
        var result = new List<(Face face1, Transform transform1, string stableRef1, Face face2, Transform transform2, string stableRef2)>();
        if (elem == null) return result;

        var options = new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine };
        var geom = elem.get_Geometry(options);
        if (geom == null) return result;

        // Edges inside a GeometryInstance use that instance's transform instead of this one.
        var transform = elem is Instance inst ? inst.GetTransform() : Transform.Identity;
        // Shared across all solids, so an edge seen in one solid is not taken again from another.
        var processedEdges = new List<(XYZ p1, XYZ p2)>();

        foreach (GeometryObject go in geom)
        {
            if (go is Solid solid && solid.Volume > 1e-6)
            {
                ExtractValleyEdgesFromSolid(doc, elem, solid, transform, processedEdges, result);
            }
            else if (go is GeometryInstance geomInst)
            {
                var instTransform = geomInst.Transform;
                var symbolGeom = geomInst.GetSymbolGeometry();
                foreach (GeometryObject sGo in symbolGeom)
                {
                    if (sGo is Solid sSolid && sSolid.Volume > 1e-6)
                    {
                        ExtractValleyEdgesFromSolid(doc, elem, sSolid, instTransform, processedEdges, result);
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Tests each edge of a solid once. It records the edge when both bordering faces are
    /// downward-sloping planar faces at different angles.
    /// </summary>
    private void ExtractValleyEdgesFromSolid(Document doc, Element elem, Solid solid, Transform transform, List<(XYZ p1, XYZ p2)> processedEdges, List<(Face face1, Transform transform1, string stableRef1, Face face2, Transform transform2, string stableRef2)> result)
    {
        foreach (Edge e in solid.Edges)
        {
            var curve = e.AsCurve().CreateTransformed(transform);
            var p1 = curve.GetEndPoint(0);
            var p2 = curve.GetEndPoint(1);

            // Check if already processed
            bool alreadyDone = false;
            foreach (var ed in processedEdges)
            {
                // An edge shared by two solids, or listed again in reverse, is skipped so each
                // valley or hip produces one beam. The comparison is linear over all processed
                // edges, so the cost grows quadratically with edge count.
                if ((ed.p1.DistanceTo(p1) < 0.01 && ed.p2.DistanceTo(p2) < 0.01) ||
                    (ed.p1.DistanceTo(p2) < 0.01 && ed.p2.DistanceTo(p1) < 0.01))
                {
                    alreadyDone = true;
                    break;
                }
            }
            if (alreadyDone) continue;

            // The edge is recorded before the face tests, so an edge that fails them is not tested
            // again from another solid either.
            processedEdges.Add((p1, p2));

            // Get adjacent faces
            var f1 = e.GetFace(0) as PlanarFace;
            var f2 = e.GetFace(1) as PlanarFace;

            // Edges that touch a curved face are skipped.
            if (f1 != null && f2 != null)
            {
                var n1 = transform.OfVector(f1.FaceNormal).Normalize();
                var n2 = transform.OfVector(f2.FaceNormal).Normalize();

                bool isDownward1 = n1.Z < -0.01 && n1.Z > -0.9998;
                bool isDownward2 = n2.Z < -0.01 && n2.Z > -0.9998;

                // Both faces must pass the same downward-slope test as GetBottomPlanarFaces. An
                // edge between a sloped face and a flat soffit or a vertical fascia is never
                // treated as a valley.
                if (isDownward1 && isDownward2)
                {
                    // AngleTo gives the angle between the normals in radians. For example, two 30°
                    // slopes facing opposite ways give normals 60° apart (about 1.047 rad).
                    double angle = n1.AngleTo(n2);
                    // Requires the two normals to differ by more than 0.01 rad (about 0.6°). This
                    // skips edges between coplanar faces, such as a split along a single slope.
                    if (angle > 0.01) // Ensure faces aren't identical
                    {
                        // Fallback keys here use only the X and Y of the face origin, the same
                        // form as in FindAdjacentPlanarFaces.
                        string ref1 = f1.Reference != null ? f1.Reference.ConvertToStableRepresentation(doc) : $"AQB_FALLBACK_{elem.Id.Value}_{Math.Round(f1.Origin.X, 3)}_{Math.Round(f1.Origin.Y, 3)}";
                        string ref2 = f2.Reference != null ? f2.Reference.ConvertToStableRepresentation(doc) : $"AQB_FALLBACK_{elem.Id.Value}_{Math.Round(f2.Origin.X, 3)}_{Math.Round(f2.Origin.Y, 3)}";
                        // Both faces get the same transform, since they come from one solid.
                        result.Add((f1, transform, ref1, f2, transform, ref2));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Saves every layer 1, layer 2 and valley setting under the RoofTruss key, so the next
    /// constructor can restore them.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed) return;
        try
        {
            // Family choices are stored as ElementId text, or as an empty string when none is
            // chosen, which the constructor skips. Material choices are not part of this record.
            var s = new RoofTrussSettings
            {
                SelectedCreationMode = SelectedCreationMode,
                SelectedFamilyIdStr = SelectedFamily?.Id?.ToString() ?? string.Empty,
                SelectedFamilyIdStr2 = SelectedFamily2?.Id?.ToString() ?? string.Empty,
                SelectedReferenceDirection = SelectedReferenceDirection,
                SelectedGridAlignment = SelectedGridAlignment,
                RotationAngle = RotationAngle,
                FlipNormal = FlipNormal,
                IsCutEnds = IsCutEnds,
                StartOffsetMm = StartOffsetMm,
                EndOffsetMm = EndOffsetMm,
                MinMemberLengthMm = MinMemberLengthMm,
                BoundaryOffsetMm = BoundaryOffsetMm,
                SelectedDistributionMode = SelectedDistributionMode,
                SpacingMm = SpacingMm,
                MemberCount = MemberCount,
                SelectedProfileType = SelectedProfileType,
                WidthMm = WidthMm,
                HeightMm = HeightMm,
                ThicknessMm = ThicknessMm,
                FlangeThicknessMm = FlangeThicknessMm,
                WebThicknessMm = WebThicknessMm,
                FilletRadiusMm = FilletRadiusMm,
                ZOffsetMm = ZOffsetMm,
                IsAutoZOffset2 = IsAutoZOffset2,
                CustomZOffsetMm2 = CustomZOffsetMm2,

                SelectedCreationMode2 = SelectedCreationMode2,
                SelectedReferenceDirection2 = SelectedReferenceDirection2,
                RotationAngle2 = RotationAngle2,
                FlipNormal2 = FlipNormal2,
                SelectedGridAlignment2 = SelectedGridAlignment2,
                IsCutEnds2 = IsCutEnds2,
                StartOffsetMm2 = StartOffsetMm2,
                EndOffsetMm2 = EndOffsetMm2,
                MinMemberLengthMm2 = MinMemberLengthMm2,
                BoundaryOffsetMm2 = BoundaryOffsetMm2,
                SelectedDistributionMode2 = SelectedDistributionMode2,
                SpacingMm2 = SpacingMm2,
                MemberCount2 = MemberCount2,
                SelectedProfileType2 = SelectedProfileType2,
                WidthMm2 = WidthMm2,
                HeightMm2 = HeightMm2,
                ThicknessMm2 = ThicknessMm2,
                FlangeThicknessMm2 = FlangeThicknessMm2,
                WebThicknessMm2 = WebThicknessMm2,
                FilletRadiusMm2 = FilletRadiusMm2,
                IsSmartSync = IsSmartSync,
                Is2Way = Is2Way,

                SelectedCreationModeV = SelectedCreationModeV,
                SelectedFamilyIdStrV = SelectedFamilyV?.Id?.ToString() ?? string.Empty,
                SelectedProfileTypeV = SelectedProfileTypeV,
                WidthMmV = WidthMmV,
                HeightMmV = HeightMmV,
                ThicknessMmV = ThicknessMmV,
                FlangeThicknessMmV = FlangeThicknessMmV,
                WebThicknessMmV = WebThicknessMmV,
                FilletRadiusMmV = FilletRadiusMmV,
                ZOffsetMmV = ZOffsetMmV,
                EndOffsetMmV = EndOffsetMmV,
                IsSmartSyncV = IsSmartSyncV
            };
            AQSettingsManager.Save("RoofTruss", s);
        }
        catch (Exception ex)
        {
            AQLogger.ErrorSilent("RoofTrussViewModel.SaveSettings", ex);
        }
        // Marked disposed even when saving failed, so settings are written at most once.
        _isDisposed = true;
    }

    /// <summary>
    /// Selects in Revit the valley beams that GetExistingValleyIdsOnRoof finds on _valleyRoof.
    /// </summary>
    private void OnSelectExistingValleyOnRoof()
    {
        // Picks and selection changes need Revit's API context.
        RaiseRevit(_ =>
        {
        // Checked again here because the delegate runs after the command's own check.
        if (_valleyRoof == null)
        {
            StatusText = "NO ROOF SELECTED FOR VALLEYS.";
            return;
        }

        var ids = GetExistingValleyIdsOnRoof(_doc, _valleyRoof);
        if (!ids.Any())
        {
            StatusText = "NO EXISTING VALLEY BEAMS ON THIS ROOF.";
            return;
        }

        _uidoc.Selection.SetElementIds(ids);
        StatusText = $"SELECTED {ids.Count} VALLEY BEAMS ON ROOF.";
        });
    }

    /// <summary>
    /// Finds the valley beams belonging to a roof by matching face keys in their tags against keys
    /// built from the roof's bottom faces.
    /// </summary>
    private List<ElementId> GetExistingValleyIdsOnRoof(Document doc, Element roof)
    {
        var ids = new List<ElementId>();
        // A null document or roof gives an empty list.
        if (doc == null || roof == null) return ids;

        // 1. Get roof faces hash substrings
        var roofFaces = GetBottomPlanarFaces(doc, roof);
        // A roof with no bottom faces cannot own valley beams, so the search stops here.
        if (!roofFaces.Any()) return ids;

        // Case-insensitive set, so keys that differ only in letter case count as equal.
        var roofFaceHashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in roofFaces)
        {
            if (!string.IsNullOrEmpty(f.stableRef))
            {
                // Builds a face key from the stable reference by keeping letters and digits only
                // and taking the last 20 characters. A string of 20 characters or fewer is used
                // whole. This has to match how the engine writes face keys into valley tags, or no
                // existing beam will be found.
                string clean = new string(f.stableRef.Where(char.IsLetterOrDigit).ToArray());
                // Example: "ab-12:CD" cleans to "ab12CD" and is kept whole, while a cleaned key of
                // 26 characters loses its first 6.
                string hash20 = clean.Length > 20 ? clean.Substring(clean.Length - 20) : clean;
                roofFaceHashes.Add(hash20);
            }
        }

        // 2. Query all project AQB_VALLEY_ tagged elements
        var allShapes = new FilteredElementCollector(doc)
            .OfClass(typeof(DirectShape))
            .Cast<DirectShape>()
            .Where(ds => ds.ApplicationId == "FenbeVel.RoofTruss" && ds.ApplicationDataId != null && ds.ApplicationDataId.StartsWith("AQB_VALLEY_"))
            .ToList();

        // Family-based beams are searched only among structural framing instances that carry the
        // AQB_RoofTruss parameter.
        var allFams = new FilteredElementCollector(doc)
            .OfClass(typeof(FamilyInstance))
            .OfCategory(BuiltInCategory.OST_StructuralFraming)
            .Cast<FamilyInstance>()
            .Where(fi =>
            {
                // The parameter is read once here to filter, and read again at 2174. Only
                // instances that passed this filter reach that loop.
                var p = fi.LookupParameter("AQB_RoofTruss");
                return p != null && p.AsString() != null && p.AsString().StartsWith("AQB_VALLEY_");
            })
            .ToList();

        // 3. Match tags by parsing hashes
        foreach (var ds in allShapes)
        {
            // DirectShape beams carry the tag in ApplicationDataId, already filtered to
            // ApplicationId FenbeVel.RoofTruss.
            if (IsValleyTagOnRoof(ds.ApplicationDataId, roofFaceHashes))
            {
                ids.Add(ds.Id);
            }
        }

        foreach (var fi in allFams)
        {
            // The tag is read again from the parameter. Each instance in this list passed the
            // filter, so the parameter exists.
            var tag = fi.LookupParameter("AQB_RoofTruss").AsString();
            if (IsValleyTagOnRoof(tag, roofFaceHashes))
            {
                ids.Add(fi.Id);
            }
        }

        // DirectShape ids come first, then family instance ids. An empty list means no beam
        // matched.
        return ids;
    }

    /// <summary>
    /// Decides whether one valley tag names two faces of this roof.
    /// </summary>
    private bool IsValleyTagOnRoof(string tag, HashSet<string> roofFaceHashes)
    {
        // Rejects tags from other tools or other member types before splitting.
        if (string.IsNullOrEmpty(tag) || !tag.StartsWith("AQB_VALLEY_")) return false;
        // The tag is read as AQB_VALLEY_<key1>_<key2>…, so parts[2] and parts[3] are the two face
        // keys. A key that itself contained an underscore would shift these positions. The
        // filtering at 2139 strips underscores, which keeps keys free of them.
        var parts = tag.Split('_');
        // A tag needs at least four parts to hold two face keys.
        if (parts.Length < 4) return false;

        // Example: AQB_VALLEY_abc_def splits into AQB, VALLEY, abc and def, giving abc and def.
        // Any parts after the fourth are ignored.
        string hash1 = parts[2];
        string hash2 = parts[3];

        // A beam counts as belonging to this roof only when both of its faces are bottom faces of
        // this roof. Matching ignores case, because the hash set was built with OrdinalIgnoreCase.
        return roofFaceHashes.Contains(hash1) && roofFaceHashes.Contains(hash2);
    }
}
