/*
 * Backs the roof tile window. It holds the tile, ridge and corner settings as bindable properties,
 * loads their last values from the "RoofTile" settings entry when constructed, and saves them back
 * once in Dispose. Picking a face stores the face, its instance transform and a stable key from
 * RoofTileEngine, and that key drives the existing-tile count, selection and replacement. Commands
 * turn the current values into option objects, clamping them and converting millimetres to feet,
 * and pass the engine call to RaiseRevit. Progress and results return to the window through its
 * Dispatcher, and the multi-pick, ridge and corner commands hide the window while Revit prompts
 * for input.
 */
using System;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// ViewModel cho cửa sổ Roof Tile. Quản lý trạng thái UI, tham số nhập và
    /// điều phối việc gọi RoofTileEngine
    /// trên luồng Revit (API context).
    /// </summary>
    public class RoofTileViewModel : RevitViewModelBase, System.IDisposable
    {
        /// <summary>
        /// Used directly for picks and selection from UI-thread handlers; lambdas passed to
        /// RaiseRevit use app.ActiveUIDocument instead.
        /// </summary>
        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        /// <summary>
        /// Needed for its Dispatcher, which marshals results back from RaiseRevit lambdas, and for
        /// Hide/Show around interactive picks.
        /// </summary>
        private readonly RoofTileWindow _window;
        /// <summary>
        /// Makes Dispose save settings at most once.
        /// </summary>
        private bool _isDisposed;

        // Trạng thái chọn mặt / gốc
        private Face _targetFace;
        /// <summary>
        /// Set to true only when a pick resolves to a Face, and reset to false when generation
        /// reports FACE_LOST. PickOriginCommand depends on it.
        /// </summary>
        private bool _isFaceSelected;
        /// <summary>
        /// Cleared on every successful face pick, because a custom origin belongs to the face it
        /// was picked on. CustomOriginPoint itself is kept but ignored while this flag is false.
        /// </summary>
        private bool _hasCustomOrigin;
        private XYZ _customOriginPoint;
        /// <summary>
        /// Number of tiles found for the current face key. A value above zero enables
        /// SelectExistingCommand and selects the sync message.
        /// </summary>
        private int _existingCount;
        /// <summary>
        /// Starts at MinValue so the first progress callback always passes the 120 ms throttle.
        /// OnGenerate and OnMultiPick share this one field.
        /// </summary>
        private DateTime _lastProgressUiUpdateUtc = DateTime.MinValue;
        /// <summary>
        /// Identity unless the picked element is an Instance, in which case its transform maps face
        /// geometry into model coordinates.
        /// </summary>
        private Transform _faceTransform = Transform.Identity;
        /// <summary>
        /// Empty until a face is picked. FindExistingTiles returns early on empty, and
        /// SelectExistingCommand stays disabled.
        /// </summary>
        private string _faceStableRef = string.Empty;

        private string _faceSelectionStatus = "PLEASE SELECT A FACE";
        public bool IsFaceSelected
        {
            get => _isFaceSelected;
            set => SetProperty(ref _isFaceSelected, value);
        }

        public string FaceSelectionStatus
        {
            get => _faceSelectionStatus;
            set => SetProperty(ref _faceSelectionStatus, value);
        }

        private string _faceDiagnostic = string.Empty;
        public string FaceDiagnostic
        {
            get => _faceDiagnostic;
            set => SetProperty(ref _faceDiagnostic, value);
        }

        public bool HasCustomOrigin
        {
            get => _hasCustomOrigin;
            set => SetProperty(ref _hasCustomOrigin, value);
        }

        public XYZ CustomOriginPoint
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

        public int ExistingCount
        {
            get => _existingCount;
            set => SetProperty(ref _existingCount, value);
        }

        private string _syncStatusText = "SELECT A FACE TO CHECK FOR EXISTING TILES";
        public string SyncStatusText
        {
            get => _syncStatusText;
            set => SetProperty(ref _syncStatusText, value);
        }

        private bool _isSmartSync = true;
        public bool IsSmartSync
        {
            get => _isSmartSync;
            set => SetProperty(ref _isSmartSync, value);
        }

        // Tham số tùy chỉnh ngói
        public ObservableCollection<string> ProfileTypeOptions { get; } = new ObservableCollection<string>
        {
            "Scale", "Rectangle", "Japanese", "Yin Yang (Âm Dương)"
        };

        /// <summary>
        /// Must match an entry in ProfileTypeOptions exactly, because the setter and the derived
        /// properties compare against these literal strings.
        /// </summary>
        private string _selectedProfileType = "Scale";
        public string SelectedProfileType
        {
            get => _selectedProfileType;
            set
            {
                // Presets run only when SetProperty returns true, so re-assigning the current
                // profile leaves the dimensions untouched.
                if (SetProperty(ref _selectedProfileType, value))
                {
                    // Yin Yang replaces every dimension with a fixed preset, so values the user
                    // typed are lost on switching to it. The constructor assigns the profile
                    // before the saved dimensions, so saved values override this preset.
                    if (value == "Yin Yang (Âm Dương)") {
                        TileWidthMm = 200;
                        CurveRiseMm = 20;
                        YangWidthMm = 100;
                        YangCurveRiseMm = 40;
                        TileLengthMm = 300;
                        ThicknessMm = 8;
                        HeadLapMm = 65;
                        SideLapMm = 0;
                        SideJointMm = 0;
                        RowOffsetPercent = 0;
                        MinKeptTilePercent = 20;
                        SelectedStartRowMode = "Full Tile";
                    } else if (value == "Japanese" && System.Math.Abs(RowOffsetPercent - 50.0) < 0.0001) {
                        // Japanese Tile has no side lap, so offset 50% causes large holes.
                        // Reset it to 0% if it was defaulted to 50%.
                        RowOffsetPercent = 0;
                    } else if (value == "Scale" || value == "Rectangle") {
                        // Default lowest row to 50% offset (half tile) for Scale/Rectangle profiles if it's currently 0%
                        if (System.Math.Abs(RowOffsetPercent) < 0.0001) {
                            // Example: switching from Japanese with offset 0 to Scale gives 50,
                            // while an offset of 30 is kept. Switching back to Japanese resets
                            // only an offset within 0.0001 of 50, so 30 would survive.
                            RowOffsetPercent = 50.0;
                        }
                    }

                    // The properties below have no backing fields and depend only on
                    // SelectedProfileType, so their change notifications are raised here. Any new
                    // profile-dependent property needs its own line in this list.
                    OnPropertyChanged(nameof(IsAmDuongProfile));
                    OnPropertyChanged(nameof(ShowCurveRise));
                    OnPropertyChanged(nameof(ShowJapaneseCurveRise));
                    OnPropertyChanged(nameof(ShowAmDuongProfileSettings));
                    OnPropertyChanged(nameof(ShowYangWidth));
                    OnPropertyChanged(nameof(ShowYangCurveRise));
                    OnPropertyChanged(nameof(CurveRiseLabel));
                    OnPropertyChanged(nameof(CurveRiseHint));
                    OnPropertyChanged(nameof(ProfileDescription));
                }
            }
        }

        /// <summary>
        /// True only for the exact Yin Yang option text; a different spelling or casing yields
        /// false.
        /// </summary>
        public bool IsAmDuongProfile => SelectedProfileType == "Yin Yang (Âm Dương)";

        /// <summary>Hiển thị mũi tên nâng cung ngói: chỉ dùng cho hồ sơ Japanese và Yin Yang.</summary>
        public bool ShowCurveRise => SelectedProfileType == "Japanese" || SelectedProfileType == "Yin Yang (Âm Dương)";

        /// <summary>Hiển thị nhãn/ghi chú riêng cho hồ sơ Japanese (bóng-cung chạy DỌC ngói).</summary>
        public bool ShowJapaneseCurveRise => SelectedProfileType == "Japanese";

        /// <summary>Hiển thị phần thông số riêng cho hồ sơ Âm Dương (khớp ngoạm, tỉ lệ dương, nâng cung dương).</summary>
        public bool ShowAmDuongProfileSettings => SelectedProfileType == "Yin Yang (Âm Dương)";

        public bool ShowYangWidth => SelectedProfileType == "Yin Yang (Âm Dương)";
        public bool ShowYangCurveRise => SelectedProfileType == "Yin Yang (Âm Dương)";

        /// <summary>
        /// Constant text. It is still notified in the profile setter along with the others.
        /// </summary>
        public string CurveRiseLabel => "CURVE RISE (mm):";

        /// <summary>
        /// Returns empty text for every profile except Japanese.
        /// </summary>
        public string CurveRiseHint => SelectedProfileType == "Japanese"
            ? "Điều khiển độ cao của gân cong chạy dọc viên ngói Nhật."
            : string.Empty;

        /// <summary>
        /// Any string not listed maps to empty, so adding a profile option without adding a case
        /// here shows no description.
        /// </summary>
        public string ProfileDescription => SelectedProfileType switch
        {
            "Scale" => "Ngói vảy cá với thân chữ nhật và đầu đuôi bán nguyệt.",
            "Rectangle" => "Ngói chữ nhật với cạnh đáy thẳng.",
            "Japanese" => "Ngói kiểu Nhật với gân cong chạy dọc theo chiều dài viên ngói.",
            "Yin Yang (Âm Dương)" => "Hệ ngói Âm Dương gồm viên âm lõm và viên dương lồi bố trí xen kẽ.",
            _ => string.Empty
        };

        /// <summary>
        /// All tile dimensions are kept in millimetres exactly as typed. Clamping and conversion to
        /// feet happen only in BuildOptions.
        /// </summary>
        private double _tileWidthMm = 200;
        public double TileWidthMm { get => _tileWidthMm; set => SetProperty(ref _tileWidthMm, value); }

        private double _tileLengthMm = 300;
        public double TileLengthMm { get => _tileLengthMm; set => SetProperty(ref _tileLengthMm, value); }

        private double _thicknessMm = 8;
        public double ThicknessMm { get => _thicknessMm; set => SetProperty(ref _thicknessMm, value); }

        private double _curveRiseMm = 20;
        public double CurveRiseMm { get => _curveRiseMm; set => SetProperty(ref _curveRiseMm, value); }

        private double _yangWidthMm = 120;
        public double YangWidthMm { get => _yangWidthMm; set => SetProperty(ref _yangWidthMm, value); }

        private double _yangCurveRiseMm = 30;
        public double YangCurveRiseMm { get => _yangCurveRiseMm; set => SetProperty(ref _yangCurveRiseMm, value); }

        private double _headLapMm = 65;
        public double HeadLapMm { get => _headLapMm; set => SetProperty(ref _headLapMm, value); }

        private double _sideLapMm = 0;
        public double SideLapMm { get => _sideLapMm; set => SetProperty(ref _sideLapMm, value); }

        private double _sideJointMm = 5;
        public double SideJointMm { get => _sideJointMm; set => SetProperty(ref _sideJointMm, value); }

        /// <summary>
        /// Percentage of row shift; BuildOptions clamps it to 0..100. The default of 50 matches
        /// what the Scale profile sets when the offset is 0.
        /// </summary>
        private double _rowOffsetPercent = 50;
        public double RowOffsetPercent { get => _rowOffsetPercent; set => SetProperty(ref _rowOffsetPercent, value); }

        /// <summary>
        /// BuildOptions clamps this to 0.1..100, so 0 becomes 0.1 and 150 becomes 100.
        /// </summary>
        private double _minKeptTilePercent = 10;
        public double MinKeptTilePercent
        {
            get => _minKeptTilePercent;
            set => SetProperty(ref _minKeptTilePercent, value);
        }

        /// <summary>
        /// Negative values are raised to 0 in BuildOptions.
        /// </summary>
        private double _eaveOverhangMm = 50;
        public double EaveOverhangMm
        {
            get => _eaveOverhangMm;
            set => SetProperty(ref _eaveOverhangMm, value);
        }

        /// <summary>
        /// The selected text is passed unchanged to the engine as StartRowMode, so option strings
        /// must stay in step with what the engine compares.
        /// </summary>
        public ObservableCollection<string> StartRowModeOptions { get; } = new ObservableCollection<string>
        {
            "Full Tile", "Half Tile"
        };

        private string _selectedStartRowMode = "Full Tile";
        public string SelectedStartRowMode
        {
            get => _selectedStartRowMode;
            set => SetProperty(ref _selectedStartRowMode, value);
        }

        /// <summary>
        /// Passed unchanged as ReferenceDirection to the engine, in the same way as the start row
        /// mode.
        /// </summary>
        public ObservableCollection<string> ReferenceDirectionOptions { get; } = new ObservableCollection<string>
        {
            "Face V", "Face U", "World Horizontal", "World Vertical"
        };

        private string _selectedReferenceDirection = "Face V";
        public string SelectedReferenceDirection
        {
            get => _selectedReferenceDirection;
            set => SetProperty(ref _selectedReferenceDirection, value);
        }

        /// <summary>
        /// Degrees in the UI, converted to radians in BuildOptions: 90 becomes about 1.5708.
        /// </summary>
        private double _rotationAngle = 0;
        public double RotationAngle
        {
            get => _rotationAngle;
            set => SetProperty(ref _rotationAngle, value);
        }

        private bool _flipNormal = false;
        public bool FlipNormal
        {
            get => _flipNormal;
            set => SetProperty(ref _flipNormal, value);
        }

        // Lệnh
        public ICommand PickFaceCommand { get; }
        public ICommand PickOriginCommand { get; }
        public ICommand SelectExistingCommand { get; }
        public ICommand SelectAllTilesCommand { get; }
        public ICommand GenerateCommand { get; }
        public ICommand MultiPickCommand { get; }
        public ICommand PickEdgesCommand { get; }

        public ICommand PickCornerEdgesCommand { get; }
        public ICommand UpdateCornerEdgesCommand { get; }
        public ICommand GetCornerInfoCommand { get; }

        public ICommand CreateOffFilterCommand { get; }

        /// <summary>
        /// Display wrapper pairing a FamilySymbol id with a "Family - Type" name for the family
        /// combo boxes.
        /// </summary>
        public class AdaptiveFamilyItem
        {
            public ElementId Id { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Filled by LoadAdaptiveFamilies with adaptive generic-model types that have exactly two
        /// adaptive points.
        /// </summary>
        public ObservableCollection<AdaptiveFamilyItem> RidgeFamilies { get; } = new ObservableCollection<AdaptiveFamilyItem>();
        
        /// <summary>
        /// Corner lengths below are millimetres and ratios are percentages. The corner commands
        /// clamp and convert them when building RoofCornerPlacementOptions.
        /// </summary>
        private double _cornerTipExtension = 1000;
        public double CornerTipExtension { get => _cornerTipExtension; set => SetProperty(ref _cornerTipExtension, value); }

        private double _cornerTipLift = 550;
        public double CornerTipLift { get => _cornerTipLift; set => SetProperty(ref _cornerTipLift, value); }

        /// <summary>
        /// A percentage clamped to 1..99 and divided by 100 before use, so 27.3 becomes 0.273.
        /// </summary>
        private double _cornerInnerEaveRatio = 27.3;
        public double CornerInnerEaveRatio { get => _cornerInnerEaveRatio; set => SetProperty(ref _cornerInnerEaveRatio, value); }

        private double _cornerMidRatio = 50;
        public double CornerMidRatio { get => _cornerMidRatio; set => SetProperty(ref _cornerMidRatio, value); }

        private double _cornerTipLift35 = 150;
        public double CornerTipLift35 { get => _cornerTipLift35; set => SetProperty(ref _cornerTipLift35, value); }

        private double _cornerTipLift7 = 275;
        public double CornerTipLift7 { get => _cornerTipLift7; set => SetProperty(ref _cornerTipLift7, value); }

        // Kích thước góc đao tham số (theo Thứ tự chỉnh Mái đao)
        private double _cornerEaveInset35 = 0;
        /// <summary>
        /// Unlike the lifts, this inset is not clamped, so a negative value passes through after
        /// conversion to feet.
        /// </summary>
        public double CornerEaveInset35 { get => _cornerEaveInset35; set => SetProperty(ref _cornerEaveInset35, value); }

        /// <summary>
        /// Converted to feet for placement and also subtracted from lifts read back in
        /// OnGetCornerInfo, so both paths use the same datum.
        /// </summary>
        private double _cornerOffsetFromLevel = 0;
        public double CornerOffsetFromLevel { get => _cornerOffsetFromLevel; set => SetProperty(ref _cornerOffsetFromLevel, value); }

        // Tự động lấy Level theo độ cao của Roof tại khu vực đặt ngói đao
        private bool _autoLevelFromRoof = true;
        /// <summary>
        /// IsManualLevel is computed from this flag, so its change is raised here too.
        /// </summary>
        public bool AutoLevelFromRoof
        {
            get => _autoLevelFromRoof;
            set
            {
                if (SetProperty(ref _autoLevelFromRoof, value))
                {
                    OnPropertyChanged(nameof(IsManualLevel));
                }
            }
        }

        /// <summary>
        /// Inverse view of AutoLevelFromRoof for a second binding. Setting it writes through
        /// AutoLevelFromRoof, so both notifications fire.
        /// </summary>
        public bool IsManualLevel
        {
            get => !_autoLevelFromRoof;
            set => AutoLevelFromRoof = !value;
        }

        /// <summary>
        /// Filled with adaptive generic-model types that have exactly seven adaptive points.
        /// </summary>
        public ObservableCollection<AdaptiveFamilyItem> CornerFamilies { get; } = new ObservableCollection<AdaptiveFamilyItem>();

        private AdaptiveFamilyItem _selectedRidgeFamily;
        public AdaptiveFamilyItem SelectedRidgeFamily { get => _selectedRidgeFamily; set => SetProperty(ref _selectedRidgeFamily, value); }

        private AdaptiveFamilyItem _selectedCornerFamily;
        public AdaptiveFamilyItem SelectedCornerFamily { get => _selectedCornerFamily; set => SetProperty(ref _selectedCornerFamily, value); }

        private bool _flipRidgePoints = false;
        public bool FlipRidgePoints { get => _flipRidgePoints; set => SetProperty(ref _flipRidgePoints, value); }

        private double _ridgeRotationOffset = 0;
        public double RidgeRotationOffset { get => _ridgeRotationOffset; set => SetProperty(ref _ridgeRotationOffset, value); }

        /// <summary>
        /// All document materials sorted by name. When nothing is selected, BuildOptions sends
        /// InvalidElementId.
        /// </summary>
        public ObservableCollection<Material> Materials { get; } = new ObservableCollection<Material>();
        private Material _selectedMaterial;
        public Material SelectedMaterial { get => _selectedMaterial; set => SetProperty(ref _selectedMaterial, value); }

        /// <summary>
        /// Snapshot of a Level for the combo box; Elevation is in Revit internal units (feet).
        /// </summary>
        public class LevelItem
        {
            public ElementId Id { get; set; }
            public string Name { get; set; }
            public double Elevation { get; set; }
        }
        public ObservableCollection<LevelItem> Levels { get; } = new ObservableCollection<LevelItem>();
        
        private LevelItem _selectedLevel;
        public LevelItem SelectedLevel { get => _selectedLevel; set => SetProperty(ref _selectedLevel, value); }

        /// <summary>
        /// Setup order matters. Profile and dimensions come from saved settings first, then the
        /// families, levels and materials are loaded from the document. Family, level and material
        /// choices are not persisted and are re-chosen on each open.
        /// </summary>
        public RoofTileViewModel(UIDocument uidoc, RoofTileWindow window)
        {
            _uidoc = uidoc;
            _doc = uidoc.Document;
            _window = window;

            // Every predicate blocks while IsLoading. Generate needs a face object, not just
            // IsFaceSelected.
            PickFaceCommand = new RelayCommand(OnPickFace, () => !IsLoading);
            PickOriginCommand = new RelayCommand(OnPickOrigin, () => !IsLoading && IsFaceSelected);
            SelectExistingCommand = new RelayCommand(OnSelectExisting, () => !IsLoading && ExistingCount > 0 && !string.IsNullOrEmpty(_faceStableRef));
            SelectAllTilesCommand = new RelayCommand(OnSelectAllTiles, () => !IsLoading);
            GenerateCommand = new RelayCommand(OnGenerate, () => !IsLoading && _targetFace != null);
            MultiPickCommand = new RelayCommand(OnMultiPick, () => !IsLoading);

            // Load settings from previous session
            var settings = AQSettingsManager.Load<FenbeVel.RoofTileSettings>("RoofTile") ?? new FenbeVel.RoofTileSettings();
            // Assigned first because its setter may overwrite dimensions and RowOffsetPercent. The
            // assignments that follow restore the saved values over any preset.
            SelectedProfileType = settings.SelectedProfileType;
            TileWidthMm = settings.TileWidthMm;
            TileLengthMm = settings.TileLengthMm;
            ThicknessMm = settings.ThicknessMm;
            CurveRiseMm = settings.CurveRiseMm;
            YangWidthMm = settings.YangWidthMm;
            YangCurveRiseMm = settings.YangCurveRiseMm;
            HeadLapMm = settings.HeadLapMm;
            SideLapMm = settings.SideLapMm;
            SideJointMm = settings.SideJointMm;
            RowOffsetPercent = settings.RowOffsetPercent;
            MinKeptTilePercent = settings.MinKeptTilePercent;
            EaveOverhangMm = settings.EaveOverhangMm;
            SelectedStartRowMode = settings.SelectedStartRowMode;
            SelectedReferenceDirection = settings.SelectedReferenceDirection;
            RotationAngle = settings.RotationAngle;
            FlipNormal = settings.FlipNormal;
            IsSmartSync = settings.IsSmartSync;
            FlipRidgePoints = settings.FlipRidgePoints;
            RidgeRotationOffset = settings.RidgeRotationOffset;
            CornerTipExtension = settings.CornerTipExtension;
            CornerTipLift = settings.CornerTipLift;
            CornerInnerEaveRatio = settings.CornerInnerEaveRatio;
            CornerMidRatio = settings.CornerMidRatio;
            CornerTipLift35 = settings.CornerTipLift35;
            CornerTipLift7 = settings.CornerTipLift7;
            CornerEaveInset35 = settings.CornerEaveInset35;
            // Goes through the property setter so that IsManualLevel is notified as well.
            AutoLevelFromRoof = settings.AutoLevelFromRoof;
            CornerOffsetFromLevel = settings.CornerOffsetFromLevel;

            // Enabled only when a ridge family is selected, which depends on LoadAdaptiveFamilies
            // below finding at least one two-point family.
            PickEdgesCommand = new RelayCommand(OnPickEdges, () => !IsLoading && SelectedRidgeFamily != null);
            PickCornerEdgesCommand = new RelayCommand(OnPickCornerEdges, () => !IsLoading && SelectedCornerFamily != null);
            UpdateCornerEdgesCommand = new RelayCommand(OnUpdateCornerEdges, () => !IsLoading);
            GetCornerInfoCommand = new RelayCommand(OnGetCornerInfo, () => !IsLoading);
            CreateOffFilterCommand = new RelayCommand(OnCreateOffFilter, () => !IsLoading);

            LoadAdaptiveFamilies();
            LoadLevels();
            LoadMaterials();
        }

        /// <summary>
        /// Rebuilds the material list from the document on each call.
        /// </summary>
        private void LoadMaterials() {
            Materials.Clear();
            var mats = new FilteredElementCollector(_doc)
                        .OfClass(typeof(Material))
                        .Cast<Material>()
                        .OrderBy(m => m.Name);
            foreach (var m in mats) {
                Materials.Add(m);
            }
        }

        /// <summary>
        /// Sorts adaptive generic-model types by "Family - Type", then uses the adaptive point
        /// count to route each one into the ridge or corner list. Types whose count query throws
        /// are skipped, and counts other than 2 or 7 are ignored. The first entry of each non-empty
        /// list is preselected; an empty list leaves the selection null and its placing command
        /// disabled.
        /// </summary>
        private void LoadAdaptiveFamilies() {
            RidgeFamilies.Clear();
            CornerFamilies.Clear();

            var collector = new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_GenericModel)
                .Cast<FamilySymbol>()
                .Where(x => x.Family != null && x.Family.FamilyPlacementType == FamilyPlacementType.Adaptive)
                .OrderBy(x => x.Family.Name + " - " + x.Name)
                .ToList();

            foreach (var sym in collector)
            {
                int pts;
                try
                {
                    pts = AdaptiveComponentFamilyUtils.GetNumberOfAdaptivePoints(sym.Family);
                }
                catch { continue; }

                var item = new AdaptiveFamilyItem
                {
                    Id = sym.Id,
                    Name = sym.Family.Name + " - " + sym.Name
                };

                // Example: a two-point type goes to RidgeFamilies, a seven-point type to
                // CornerFamilies, and a four-point type to neither.
                if (pts == 2)
                    RidgeFamilies.Add(item);
                else if (pts == 7)
                    CornerFamilies.Add(item);
            }

            if (RidgeFamilies.Any())
                SelectedRidgeFamily = RidgeFamilies.First();
            if (CornerFamilies.Any())
                SelectedCornerFamily = CornerFamilies.First();
        }

        /// <summary>
        /// Lists levels in ascending elevation, so Levels.Last() is the highest one.
        /// </summary>
        private void LoadLevels() {
            Levels.Clear();
            var list = new FilteredElementCollector(_doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .Select(l => new LevelItem { Id = l.Id, Name = l.Name, Elevation = l.Elevation })
                .ToList();

            foreach (var li in list) Levels.Add(li);

            // Default select current view level
            if (_doc.ActiveView.GenLevel != null)
            {
                // GenLevel is null for views without an associated level, such as 3D views. If the
                // level is not in the list, FirstOrDefault gives null and the fallback below
                // applies.
                SelectedLevel = Levels.FirstOrDefault(x => x.Id == _doc.ActiveView.GenLevel.Id);
            }

            // If no default found, try matching "Mái" or "Roof"
            if (SelectedLevel == null && Levels.Any())
            {
                // Uses a case-sensitive substring match on the names. If nothing matches, the
                // highest level is chosen.
                SelectedLevel = Levels.FirstOrDefault(x => x.Name.Contains("Mái") || x.Name.Contains("Roof")) ?? Levels.Last();
            }
        }

        /// <summary>
        /// Writes the current values back under "RoofTile". The flag is set after the try, so a
        /// failed save is logged and not retried.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            try
            {
                var settings = new FenbeVel.RoofTileSettings
                {
                    SelectedProfileType = SelectedProfileType,
                    TileWidthMm = TileWidthMm,
                    TileLengthMm = TileLengthMm,
                    ThicknessMm = ThicknessMm,
                    CurveRiseMm = CurveRiseMm,
                    YangWidthMm = YangWidthMm,
                    YangCurveRiseMm = YangCurveRiseMm,
                    HeadLapMm = HeadLapMm,
                    SideLapMm = SideLapMm,
                    SideJointMm = SideJointMm,
                    RowOffsetPercent = RowOffsetPercent,
                    MinKeptTilePercent = MinKeptTilePercent,
                    EaveOverhangMm = EaveOverhangMm,
                    SelectedStartRowMode = SelectedStartRowMode,
                    SelectedReferenceDirection = SelectedReferenceDirection,
                    RotationAngle = RotationAngle,
                    FlipNormal = FlipNormal,
                    IsSmartSync = IsSmartSync,
                    FlipRidgePoints = FlipRidgePoints,
                    RidgeRotationOffset = RidgeRotationOffset,
                    CornerTipExtension = CornerTipExtension,
                    CornerTipLift = CornerTipLift,
                    CornerInnerEaveRatio = CornerInnerEaveRatio,
                    CornerMidRatio = CornerMidRatio,
                    CornerTipLift35 = CornerTipLift35,
                    CornerTipLift7 = CornerTipLift7,
                    CornerEaveInset35 = CornerEaveInset35,
                    AutoLevelFromRoof = AutoLevelFromRoof,
                    CornerOffsetFromLevel = CornerOffsetFromLevel
                };
                AQSettingsManager.Save("RoofTile", settings);
            }
            catch (System.Exception ex)
            {
                // Logged silently, so closing the window never throws from a failed save.
                AQLogger.ErrorSilent("RoofTileViewModel.SaveSettings", ex);
            }
            _isDisposed = true;
        }

        /// <summary>
        /// Picks a face on the UI thread, records its transform and key, then refreshes the
        /// existing-tile count. ESC is swallowed and leaves the previous state.
        /// </summary>
        private void OnPickFace()
        {
            try
            {
                var reference = _uidoc.Selection.PickObject(Autodesk.Revit.UI.Selection.ObjectType.Face, "Select a face (planar or curved) to generate Roof Tiles...");
                var element = _doc.GetElement(reference);

                _faceTransform = element is Instance inst ? inst.GetTransform() : Transform.Identity;
                _targetFace = element.GetGeometryObjectFromReference(reference) as Face;
                // The key combines the element id with the face. CountExistingTiles and
                // GetExistingIds use it to find tiles from earlier runs on the same face.
                _faceStableRef = RoofTileEngine.ComputeFaceKey(element.Id, _targetFace);

                // When the reference yields no Face, the status is not updated, although the
                // transform and key above have already been replaced.
                if (_targetFace != null)
                {
                    FaceSelectionStatus = $"SELECTED: {element.Name.ToUpper()}";
                    FaceDiagnostic = RoofTileEngine.DescribeFace(_targetFace);
                    IsFaceSelected = true;
                    // A new face discards any custom origin picked for the previous one.
                    HasCustomOrigin = false;
                    OriginStatusText = "AUTO (DEFAULT)";
                    FindExistingTiles();
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
            }
            catch (System.Exception ex)
            {
                AQLogger.ErrorSilent("RoofTile.OnPickFace", ex);
            }
        }

        /// <summary>
        /// Lets the user snap to endpoints, intersections or points. ESC keeps whatever origin was
        /// set before.
        /// </summary>
        private void OnPickOrigin()
        {
            try
            {
                var origin = _uidoc.Selection.PickPoint(Autodesk.Revit.UI.Selection.ObjectSnapTypes.Endpoints | Autodesk.Revit.UI.Selection.ObjectSnapTypes.Intersections | Autodesk.Revit.UI.Selection.ObjectSnapTypes.Points, "Pick a Custom Origin point on the Face...");
                if (origin != null)
                {
                    CustomOriginPoint = origin;
                    HasCustomOrigin = true;
                    OriginStatusText = "CUSTOM (PICKED)";
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
            }
            catch (System.Exception ex)
            {
                AQLogger.ErrorSilent("RoofTile.OnPickOrigin", ex);
            }
        }

        /// <summary>
        /// Queries the engine for tiles tagged with the current face key and sets the sync message
        /// from the count.
        /// </summary>
        private void FindExistingTiles()
        {
            if (string.IsNullOrEmpty(_faceStableRef))
                return;

            ExistingCount = RoofTileEngine.CountExistingTiles(_doc, _faceStableRef);
            // The message states that generation replaces these tiles, which is why OnGenerate
            // calls this again afterwards.
            SyncStatusText = ExistingCount > 0
                ? $"FOUND: {ExistingCount} EXISTING TILES - Will be replaced on Generate"
                : "NO EXISTING TILES ON THIS FACE";
        }

        /// <summary>
        /// Runs only with a face key, as the command predicate ensures. An empty result changes
        /// only the status text and leaves the Revit selection as it is.
        /// </summary>
        private void OnSelectExisting()
        {
            var ids = RoofTileEngine.GetExistingIds(_doc, _faceStableRef);
            if (!ids.Any())
            {
                StatusText = "NO EXISTING TILES TO SELECT.";
                return;
            }
            // Replaces the current Revit selection rather than adding to it.
            _uidoc.Selection.SetElementIds(ids);
            StatusText = $"SELECTED {ids.Count} EXISTING TILE(S).";
        }

        /// <summary>
        /// Collects tiles from the whole project, regardless of which face they came from.
        /// </summary>
        private void OnSelectAllTiles()
        {
            var ids = RoofTileEngine.GetAllTileIds(_doc);
            if (!ids.Any())
            {
                StatusText = "NO TILES FOUND IN PROJECT.";
                return;
            }
            _uidoc.Selection.SetElementIds(ids);
            StatusText = $"SELECTED {ids.Count} TOTAL TILE(S).";
        }

        /// <summary>
        /// Builds and applies a "RoofTile" visibility filter on the active graphical view inside
        /// RaiseRevit. The returned message is posted back through the Dispatcher.
        /// </summary>
        private void OnCreateOffFilter()
        {
            StatusText = "CREATING FILTER...";
            RaiseRevit(
                app => {
                    UIDocument udoc = app.ActiveUIDocument;
                    string msg = FenbeVel.AQVisibilityFilterUtils.CreateAndApplyOffFilter(udoc.Document, udoc.ActiveGraphicalView, "RoofTile");
                    _window.Dispatcher.BeginInvoke(new System.Action(() => {
                        StatusText = msg;
                    }));
                },
                ex => {
                    StatusText = "FILTER ERROR: " + ex.Message;
                });
        }

        /// <summary>
        /// Face, transform, key and origin are parameters so multi-pick can pass per-face values.
        /// Every other value is read from the properties at call time, clamped and converted to
        /// feet.
        /// </summary>
        private RoofTileExecuteOptions BuildOptions(
            Face face,
            Transform faceTransform,
            string stableRef,
            bool hasCustomOrigin,
            XYZ customOriginPoint)
        {
            // Keeps tile length at least 10 mm, so 5 becomes 10.
            double tileLengthMm = System.Math.Max(10.0, TileLengthMm);
            // Head lap is limited to 0..80% of the clamped length. Example: length 300 and lap 260
            // give a lap of 240; length 5 becomes 10, capping the lap at 8.
            double headLapMm = System.Math.Max(0.0, System.Math.Min(HeadLapMm, tileLengthMm * 0.8));

            // Widths have a floor of 10 mm and thickness a floor of 1 mm. Laps, joint, curve rises
            // and overhang only have negatives raised to 0.
            return new RoofTileExecuteOptions
            {
                TileWidthFeet = DCQUnitUtils.MmToFeet(System.Math.Max(10.0, TileWidthMm)),
                TileLengthFeet = DCQUnitUtils.MmToFeet(tileLengthMm),
                HeadLapFeet = DCQUnitUtils.MmToFeet(headLapMm),
                SideLapFeet = DCQUnitUtils.MmToFeet(System.Math.Max(0.0, SideLapMm)),
                SideJointFeet = DCQUnitUtils.MmToFeet(System.Math.Max(0.0, SideJointMm)),
                RowOffsetPercent = System.Math.Max(0.0, System.Math.Min(100.0, RowOffsetPercent)),
                MinKeptTilePercent = System.Math.Max(0.1, System.Math.Min(100.0, MinKeptTilePercent)),
                StartRowMode = SelectedStartRowMode,
                ProfileType = SelectedProfileType,
                ThicknessFeet = DCQUnitUtils.MmToFeet(System.Math.Max(1.0, ThicknessMm)),
                CurveRiseFeet = DCQUnitUtils.MmToFeet(System.Math.Max(0.0, CurveRiseMm)),
                YangWidthFeet = DCQUnitUtils.MmToFeet(System.Math.Max(10.0, YangWidthMm)),
                YangCurveRiseFeet = DCQUnitUtils.MmToFeet(System.Math.Max(0.0, YangCurveRiseMm)),
                EaveOverhangFeet = DCQUnitUtils.MmToFeet(System.Math.Max(0.0, EaveOverhangMm)),
                Face = face,
                FaceTransform = faceTransform,
                StableReference = stableRef,
                HasCustomOrigin = hasCustomOrigin,
                CustomOriginPoint = customOriginPoint,
                ReferenceDirection = SelectedReferenceDirection,
                RotationRadians = RotationAngle * Math.PI / 180.0,
                FlipNormal = FlipNormal,
                IsSmartSync = IsSmartSync,
                MaterialId = SelectedMaterial != null ? SelectedMaterial.Id : Autodesk.Revit.DB.ElementId.InvalidElementId
            };
        }

        /// <summary>
        /// Options are built before RaiseRevit, so the engine uses the values present at click time
        /// even if the form changes meanwhile.
        /// </summary>
        private void OnGenerate()
        {
            RoofTileExecuteOptions opts = BuildOptions(
                _targetFace,
                _faceTransform,
                _faceStableRef,
                HasCustomOrigin,
                CustomOriginPoint);
            // Assigned inside the Revit lambda and read by the completion action posted to the
            // Dispatcher.
            RoofTileResult executeResult = null;

            // IsLoading makes every command predicate false until the completion or error path
            // clears it.
            IsLoading = true;
            StatusText = "INITIALIZING...";
            ProgressValue = 0;

            RaiseRevit(
                app => {
                    executeResult = RoofTileEngine.Execute(
                        app.ActiveUIDocument.Document,
                        opts,
                        (pct, msg, count) => {
                            // Throttles UI posts: a callback within 120 ms of the last accepted
                            // one is dropped. Example: callbacks at 0, 50 and 130 ms post only at
                            // 0 and 130.
                            var now = DateTime.UtcNow;
                            if ((now - _lastProgressUiUpdateUtc).TotalMilliseconds < 120)
                                return;
                            _lastProgressUiUpdateUtc = now;

                            _window.Dispatcher.BeginInvoke(
                                DispatcherPriority.Background,
                                new Action(() => {
                                    ProgressValue = pct;
                                    StatusText = msg;
                                    ItemCount = count;
                                }));
                        });

                    // Posted at the same Background priority as the progress updates, which a WPF
                    // Dispatcher runs in order, so the final summary lands after any queued
                    // progress.
                    _window.Dispatcher.BeginInvoke(
                        DispatcherPriority.Background,
                        new Action(() => {
                            IsLoading = false;
                            ProgressValue = 100;
                            if (executeResult != null)
                            {
                                StatusText = executeResult.Summary;
                                ItemCount = executeResult.SuccessCount;
                                // Refreshes the count because generation replaces the tiles tied
                                // to this face key.
                                FindExistingTiles();
                            }
                        }));
                },
                ex => {
                    IsLoading = false;
                    ProgressValue = 0;
                    // Only an InvalidOperationException whose message is exactly "FACE_LOST"
                    // triggers the reset. Every other error is shown as status text.
                    if (ex is InvalidOperationException ioEx && ioEx.Message == "FACE_LOST")
                    {
                        System.Windows.MessageBox.Show("The selected surface has been modified or deleted. Please Pick Face again.", "Surface Lost", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        FaceSelectionStatus = "PLEASE SELECT FACE";
                        IsFaceSelected = false;
                        // Clearing the face disables GenerateCommand until a face is picked again.
                        _targetFace = null;
                        StatusText = "IDLE";
                    }
                    else
                    {
                        StatusText = "ERROR: " + ex.Message;
                    }
                });
        }

        /// <summary>
        /// Hides the window and loops inside one RaiseRevit call: each picked face gets tiles at
        /// once, using the current settings and an automatic origin, until ESC.
        /// </summary>
        private void OnMultiPick()
        {
            _window.Hide();
            IsLoading = true;
            StatusText = "MULTI-PICK MODE...";
            ProgressValue = 0;

            RaiseRevit(
                app => {
                    UIDocument udoc = app.ActiveUIDocument;
                    Document doc = udoc.Document;
                    int totalGenerated = 0;
                    int faceIndex = 0;

                    try
                    {
                        while (true)
                        {
                            // Pick a face
                            string prompt = totalGenerated == 0
                                ? "Pick a face to generate tiles — ESC to cancel"
                                : $"[{totalGenerated} tiles on {faceIndex} surface(s)] Pick next face — ESC to finish";

                            Reference pickRef;
                            try
                            {
                                pickRef = udoc.Selection.PickObject(Autodesk.Revit.UI.Selection.ObjectType.Face, prompt);
                            }
                            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                            {
                                // ESC is the normal way out of the loop and leads to the finally
                                // block below.
                                break; // ESC pressed
                            }

                            Element element = doc.GetElement(pickRef);
                            Transform transform = element is Instance inst ? inst.GetTransform() : Transform.Identity;
                            Face face = element.GetGeometryObjectFromReference(pickRef) as Face;
                            string stableRef = RoofTileEngine.ComputeFaceKey(element.Id, face);

                            // A reference that is not a Face is skipped without being counted in
                            // faceIndex.
                            if (face == null)
                                continue;

                            // Update UI
                            _window.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(() => {
                                StatusText = $"Generating surface {faceIndex + 1}...";
                                ProgressValue = 0;
                            }));

                            // Generate tiles for this face
                            var opts = BuildOptions(face, transform, stableRef, false, null);
                            // Passes false and null for the origin because a custom point belongs
                            // to the face picked in the window, not to these faces.
                            var result = RoofTileEngine.Execute(
                                doc,
                                opts,
                                (pct, msg, count) =>
                                {
                                    var now = DateTime.UtcNow;
                                    if ((now - _lastProgressUiUpdateUtc).TotalMilliseconds < 120)
                                        return;
                                    _lastProgressUiUpdateUtc = now;

                                    _window.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                                    {
                                        ProgressValue = pct;
                                        StatusText = $"[Surface {faceIndex + 1}] {msg}";
                                    }));
                                });

                            // Counts processed faces for the prompt and the final summary.
                            faceIndex++;
                            totalGenerated += result.SuccessCount;

                            _window.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(() => {
                                ItemCount = totalGenerated;
                                StatusText = $"Surface {faceIndex}: {result.Summary} | Total: {totalGenerated} tiles — Pick next or ESC.";
                            }));
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Any other exception ends the loop and is only logged. The finally block
                        // still restores the window.
                        AQLogger.ErrorSilent("RoofTile.OnMultiPick", ex);
                    }
                    finally
                    {
                        // Copied into locals so the posted action reports the totals as they stood
                        // at this moment.
                        int captured = totalGenerated;
                        int faces = faceIndex;
                        _window.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(() => {
                            IsLoading = false;
                            // Zero tiles reports CANCELLED even if faces were processed without
                            // producing tiles.
                            ProgressValue = captured > 0 ? 100 : 0;
                            StatusText = captured > 0
                                ? $"MULTI-PICK DONE: {captured} tiles on {faces} surface(s)."
                                : "MULTI-PICK CANCELLED.";
                            ItemCount = captured;
                            _window.Show();
                        }));
                    }
                },
                ex => {
                    IsLoading = false;
                    _window.Dispatcher.BeginInvoke(new System.Action(() => {
                        StatusText = "ERROR: " + ex.Message;
                        _window.Show();
                    }));
                });
        }

        /// <summary>
        /// The symbol id is read before hiding the window. FlipRidgePoints and RidgeRotationOffset
        /// are read when the lambda runs.
        /// </summary>
        private void OnPickEdges()
        {
            if (SelectedRidgeFamily == null) return;

            ElementId symbolId = SelectedRidgeFamily.Id;

            _window.Hide();
            RaiseRevit(
                app => {
                    try
                    {
                        RoofTileEngine.PlaceRidgeTilesOnEdges(app.ActiveUIDocument, symbolId, FlipRidgePoints, RidgeRotationOffset);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                    catch (System.Exception ex)
                    {
                        AQLogger.ErrorSilent("RoofTile.OnPickEdges", ex);
                        // ESC returns quietly. Other errors are logged and shown in a message box
                        // posted to the UI thread.
                        _window.Dispatcher.BeginInvoke(new System.Action(() => {
                            System.Windows.MessageBox.Show("Lỗi rải ngói úp nóc:\n" + ex.Message, "Lỗi", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        }));
                    }
                    finally
                    {
                        // Runs in every outcome so the hidden window always comes back.
                        _window.Dispatcher.BeginInvoke(new System.Action(() => {
                            _window.Show();
                        }));
                    }
                });
        }

        /// <summary>Nút ĐƯỜNG DIỆM: đọc tham số các ngói đao đã có trong mô hình (viên đang được chọn)
        /// rồi nạp ngược lên form (giữ các chỉnh tay). Tránh phải co kéo mù rồi mới bấm chọn cạnh.</summary>
        private void OnGetCornerInfo()
        {
            try
            {
                var sel = _uidoc.Selection.GetElementIds();
                if (sel == null || sel.Count == 0)
                {
                    StatusText = "CHƯA CHỌN VIÊN ĐAO — hãy chọn 1 viên đao trong mô hình rồi bấm lại.";
                    return;
                }
                // Only the first selected element is read; any others in the selection are
                // ignored.
                Element elem = _doc.GetElement(sel.First());
                CornerInfoResult info = RoofTileEngine.ReadCornerParams(_doc, elem);
                // On failure the engine's message is shown and no form value changes.
                if (!info.Success)
                {
                    StatusText = info.Message;
                    return;
                }

                CornerTipExtension = DCQUnitUtils.FeetToMm(info.TipExtensionFeet);
                // Fractions become percentages, the inverse of the /100 in the corner commands:
                // 0.273 becomes 27.3.
                CornerInnerEaveRatio = info.InnerEaveRatio * 100.0;
                CornerMidRatio = info.MidRatio * 100.0;
                CornerEaveInset35 = DCQUnitUtils.FeetToMm(info.EaveInset35Feet);

                // The stored lifts include the offset from level, so the current offset is
                // subtracted. Example: a tip lift of 2 ft (609.6 mm) with an offset of 100 mm
                // gives 509.6, and placing again with the same offset restores 609.6.
                double offsetFeet = DCQUnitUtils.MmToFeet(CornerOffsetFromLevel);
                CornerTipLift = DCQUnitUtils.FeetToMm(info.TipLiftFeet - offsetFeet);
                CornerTipLift35 = DCQUnitUtils.FeetToMm(info.TipLift35Feet - offsetFeet);
                CornerTipLift7 = DCQUnitUtils.FeetToMm(info.TipLift7Feet - offsetFeet);

                // The family is switched only if its symbol is among the seven-point families
                // loaded into CornerFamilies.
                AdaptiveFamilyItem fam = CornerFamilies.FirstOrDefault(f => f.Id == info.FamilySymbolId);
                if (fam != null)
                    SelectedCornerFamily = fam;

                if (info.LevelId != null && info.LevelId != ElementId.InvalidElementId)
                {
                    LevelItem li = Levels.FirstOrDefault(x => x.Id == info.LevelId);
                    if (li != null)
                    {
                        SelectedLevel = li;
                        // Switches to manual level so the level read from the tile is used instead
                        // of being derived from the roof.
                        IsManualLevel = true;
                    }
                }

                StatusText = "ĐÃ LẤY THÔNG SỐ ĐAO TỪ VIÊN ĐANG CHỌN — chỉnh rồi bấm UPDATE SELECTED CORNER.";
            }
            catch (System.Exception ex)
            {
                AQLogger.ErrorSilent("RoofTile.OnGetCornerInfo", ex);
                StatusText = "LỖI KHI LẤY THÔNG SỐ ĐAO.";
            }
        }

        /// <summary>
        /// Builds corner options from the form, then hides the window while the engine places
        /// corner tiles inside RaiseRevit.
        /// </summary>
        private void OnPickCornerEdges()
        {
            if (SelectedCornerFamily == null) return;

            ElementId symbolId = SelectedCornerFamily.Id;

            _window.Hide();
            // Lifts and extension are floored at 0, and ratios are clamped to 1..99 percent then
            // divided by 100: 150 becomes 0.99 and 0 becomes 0.01. LevelId is null when no level
            // is selected.
            RoofCornerPlacementOptions opts = new RoofCornerPlacementOptions
            {
                TipExtensionFeet = DCQUnitUtils.MmToFeet(System.Math.Max(0.0, CornerTipExtension)),
                TipLiftFeet = DCQUnitUtils.MmToFeet(System.Math.Max(0.0, CornerTipLift)),
                InnerEaveRatio = System.Math.Max(1.0, System.Math.Min(99.0, CornerInnerEaveRatio)) / 100.0,
                MidRatio = System.Math.Max(1.0, System.Math.Min(99.0, CornerMidRatio)) / 100.0,
                TipLift35Feet = DCQUnitUtils.MmToFeet(System.Math.Max(0.0, CornerTipLift35)),
                TipLift7Feet = DCQUnitUtils.MmToFeet(System.Math.Max(0.0, CornerTipLift7)),
                EaveInset35Feet = DCQUnitUtils.MmToFeet(CornerEaveInset35),
                LevelId = SelectedLevel?.Id,
                AutoLevelFromRoof = AutoLevelFromRoof,
                OffsetFromLevelFeet = DCQUnitUtils.MmToFeet(CornerOffsetFromLevel)
            };

            RaiseRevit(
                app => {
                    try
                    {
                        RoofTileEngine.PlaceCornerTilesOnEdges(app.ActiveUIDocument, symbolId, opts);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                    catch (System.Exception ex)
                    {
                        // As with ridge tiles, ESC is silent and other errors are logged and shown
                        // in a message box.
                        AQLogger.ErrorSilent("RoofTile.OnPickCornerEdges", ex);
                        _window.Dispatcher.BeginInvoke(new System.Action(() => {
                            System.Windows.MessageBox.Show("Lỗi rải ngói góc mái đao:\n" + ex.Message, "Lỗi", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        }));
                    }
                    finally
                    {
                        _window.Dispatcher.BeginInvoke(new System.Action(() => {
                            _window.Show();
                        }));
                    }
                });
        }

        /// <summary>
        /// Needs no selected family. It sends the current corner values to UpdateCornerTile, which
        /// works on the active UIDocument.
        /// </summary>
        private void OnUpdateCornerEdges()
        {
            _window.Hide();
            // Built exactly as in OnPickCornerEdges, so any change to the clamping must be made in
            // both places.
            RoofCornerPlacementOptions opts = new RoofCornerPlacementOptions
            {
                TipExtensionFeet = DCQUnitUtils.MmToFeet(System.Math.Max(0.0, CornerTipExtension)),
                TipLiftFeet = DCQUnitUtils.MmToFeet(System.Math.Max(0.0, CornerTipLift)),
                InnerEaveRatio = System.Math.Max(1.0, System.Math.Min(99.0, CornerInnerEaveRatio)) / 100.0,
                MidRatio = System.Math.Max(1.0, System.Math.Min(99.0, CornerMidRatio)) / 100.0,
                TipLift35Feet = DCQUnitUtils.MmToFeet(System.Math.Max(0.0, CornerTipLift35)),
                TipLift7Feet = DCQUnitUtils.MmToFeet(System.Math.Max(0.0, CornerTipLift7)),
                EaveInset35Feet = DCQUnitUtils.MmToFeet(CornerEaveInset35),
                LevelId = SelectedLevel?.Id,
                AutoLevelFromRoof = AutoLevelFromRoof,
                OffsetFromLevelFeet = DCQUnitUtils.MmToFeet(CornerOffsetFromLevel)
            };

            RaiseRevit(
                app => {
                    try
                    {
                        RoofTileEngine.UpdateCornerTile(app.ActiveUIDocument, opts);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                    catch (System.Exception ex)
                    {
                        // Logged, then shown to the user on the UI thread through the Dispatcher.
                        AQLogger.ErrorSilent("RoofTile.OnUpdateCornerEdges", ex);
                        _window.Dispatcher.BeginInvoke(new System.Action(() => {
                            System.Windows.MessageBox.Show("Lỗi cập nhật mái đao:\n" + ex.Message, "Lỗi", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        }));
                    }
                    finally
                    {
                        // The window is shown again whether the update succeeded, was cancelled or
                        // failed.
                        _window.Dispatcher.BeginInvoke(new System.Action(() => {
                            _window.Show();
                        }));
                    }
                });
        }
    }
}
