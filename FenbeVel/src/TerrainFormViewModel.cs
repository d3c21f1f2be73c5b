/*
 * Drives a Revit window for shaping terrain on a Toposolid or Floor. The user declares features
 * (crest shape, foot shape, height, profile) and an optional boundary or target element. Those
 * rows are turned into a TerrainFormRequest that TerrainFormEngine runs, either as a preview or to
 * create or edit a surface. A separate brush mode hands repeated point picks to
 * TerrainFormEngine.SculptClick. Work inside Revit goes through RaiseRevit, and results come back
 * through the WPF dispatcher to update status, summary and command states. Brush and default
 * settings are loaded in the constructor and saved before each run and on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using FenbeVel.WPF;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace FenbeVel
{
    /// <summary>
    /// Extends RevitViewModelBase, which supplies IsLoading, StatusText, ProgressValue, ItemCount,
    /// SetProperty and RaiseRevit as used below. IDisposable is used only to persist settings once.
    /// </summary>
    public class TerrainFormViewModel : RevitViewModelBase, IDisposable {
        private readonly UIDocument _uidoc;
        private bool _isDisposed;
        /// <summary>
        /// Bounding-box area of the picked boundary curves in square feet, cached when they are
        /// picked so EstimateText needs no document access; 0 means no boundary.
        /// </summary>
        private double _boundaryAreaSqFeet;
        /// <summary>
        /// Plan bounding-box area of the picked target in square feet; EstimateText uses it in edit
        /// mode instead of the boundary area.
        /// </summary>
        private double _targetAreaSqFeet;
        private double _gridSpacingMm;
        private double _defaultHeightMm;
        private double _defaultTopRadiusMm;
        private double _defaultSlopeWidthMm;
        private PeakFalloffProfile _defaultProfile;
        private TerrainCrestKind _crestKind;
        private TerrainFootKind _footKind;
        private TerrainBlendMode _blendMode;
        private TerrainHeightReference _heightReference;
        private TerrainAdjustMode _adjustMode;
        private ComboItem _selectedLevel;
        private ComboItem _selectedType;
        private ComboItem _selectedDatumLevel;
        private TerrainPeakItem _selectedPeak;
        private TerrainOutputMode _outputMode;
        private string _targetName;
        private double _sculptInnerRadiusMm;
        private double _sculptOuterRadiusMm;
        private TerrainFormEngine.SculptMode _sculptMode;
        private PeakFalloffProfile _sculptProfile;
        private double _sculptStepMm;
        private double _sculptTopPlaneMm;
        private double _sculptLevelValueMm;
        private ComboItem _sculptLevel;
        /// <summary>
        /// Foot loop picked ahead of ADD FEATURE. While set, every feature added with foot kind
        /// Loop receives this same list. It holds one closed loop as returned by PickFootLoop, and
        /// null means none is pending.
        /// </summary>
        private List<List<UV>> _pendingFootLoops;
        private string _targetLevelName;
        private string _targetTypeName;
        private string _targetTopPlaneText;

        private Document _doc => _uidoc.Document;

        // ========== ENUM COMBOBOX SOURCES ==========
        public Array ProfileOptions => Enum.GetValues(typeof(PeakFalloffProfile));
        public Array HeightRefOptions => Enum.GetValues(typeof(TerrainHeightReference));

        // ========== COMMANDS ==========
        public ICommand AddFeatureCommand { get; }
        public ICommand PickBoundaryCommand { get; }
        public ICommand ClearBoundaryCommand { get; }
        public ICommand PickTargetCommand { get; }
        public ICommand RemovePeakCommand { get; }
        public ICommand ClearPeaksCommand { get; }
        public ICommand ExecuteCommand { get; }
        public ICommand PreviewCommand { get; }
        public ICommand SculptCommand { get; }
        public ICommand PickFootLoopCommand { get; }
        public ICommand ClearFootLoopCommand { get; }

        // ========== STATE ==========
        private readonly List<ElementId> _boundaryCurveIds = new List<ElementId>();
        /// <summary>
        /// Multi-row selection pushed in from the view through UpdateSelection; when not empty,
        /// RemoveSelectedPeak uses it in preference to SelectedPeak.
        /// </summary>
        private readonly List<TerrainPeakItem> _selectedPeaks = new List<TerrainPeakItem>();

        private double _cornerSoftMm = 1000;
        public ObservableCollection<TerrainPeakItem> Peaks { get; } = new ObservableCollection<TerrainPeakItem>();
        public ObservableCollection<ComboItem> Levels { get; } = new ObservableCollection<ComboItem>();
        public ObservableCollection<ComboItem> ToposolidTypes { get; } = new ObservableCollection<ComboItem>();
        private string _lastSummary = "Ready.";
        /// <summary>
        /// InvalidElementId means no target is picked; HasTarget, TargetStatus, CanSculpt and
        /// edit-mode CanExecute all test against it.
        /// </summary>
        private ElementId _targetId = ElementId.InvalidElementId;
        private bool _sculptRaise = true;

        // Boundary corner softening [mm] - độc lập, áp riêng cho hình dạng khu đất
        private double _boundaryCornerSoftMm = 1000;

        public TerrainFormViewModel(UIDocument uidoc, Window window)
        {
            _uidoc = uidoc ?? throw new System.ArgumentNullException(nameof(uidoc));
            Title = "FenbeVel - Terrain Form";
            StatusText = "Chọn hình dạng đỉnh/đáy rồi ADD FEATURE để khai báo địa hình.";

            // Falls back to a fresh TerrainFormSettings when nothing was stored. Enum fields are
            // stored as strings, so an unparseable name falls back to default(T), except crest
            // kind, which falls back to Point.
            var settings = AQSettingsManager.Load<TerrainFormSettings>("TerrainForm") ?? new TerrainFormSettings();
            _gridSpacingMm = settings.GridSpacingMm;
            _defaultHeightMm = settings.DefaultHeightMm;
            _defaultTopRadiusMm = settings.DefaultTopRadiusMm;
            _defaultSlopeWidthMm = settings.DefaultSlopeWidthMm;
            _defaultProfile = Enum.TryParse(settings.DefaultProfile, out PeakFalloffProfile profile) ? profile : default;
            _crestKind = Enum.TryParse(settings.DefaultCrestKind, out TerrainCrestKind crestKind) ? crestKind : TerrainCrestKind.Point;
            _footKind = Enum.TryParse(settings.DefaultFootKind, out TerrainFootKind footKind) ? footKind : default;
            // Only the exact text "Sum" selects Sum blending, and only "FromLevel" selects From
            // Level height; any other stored value, including null, gives Max and Top Plane.
            _blendMode = settings.BlendMode == "Sum" ? TerrainBlendMode.Sum : TerrainBlendMode.Max;
            _heightReference = settings.HeightReference == "FromLevel" ? TerrainHeightReference.FromLevel : TerrainHeightReference.TopPlane;
            _adjustMode = Enum.TryParse(settings.AdjustMode, out TerrainAdjustMode adjustMode) ? adjustMode : default;
            _cornerSoftMm = settings.CornerSoftMm;
            _boundaryCornerSoftMm = settings.BoundaryCornerSoftMm;
            _sculptInnerRadiusMm = settings.SculptInnerRadiusMm;
            _sculptOuterRadiusMm = settings.SculptOuterRadiusMm;
            _sculptMode = Enum.TryParse(settings.SculptMode, out TerrainFormEngine.SculptMode sculptMode) ? sculptMode : default;
            _sculptProfile = Enum.TryParse(settings.SculptProfile, out PeakFalloffProfile sculptProfile) ? sculptProfile : default;
            _sculptStepMm = settings.SculptStepMm;
            _sculptRaise = settings.SculptRaise;
            _sculptTopPlaneMm = settings.SculptTopPlaneMm;
            _sculptLevelValueMm = settings.SculptLevelValueMm;

            // Each command predicate is re-read only when RaiseCommandStates asks WPF to requery,
            // so every setter that changes an input to a predicate calls it.
            AddFeatureCommand = new RelayCommand(AddFeature, () => !IsLoading);
            PickBoundaryCommand = new RelayCommand(PickBoundary, () => !IsLoading);
            ClearBoundaryCommand = new RelayCommand(ClearBoundary, () => !IsLoading && _boundaryCurveIds.Count > 0);
            PickTargetCommand = new RelayCommand(PickTarget, () => !IsLoading);
            RemovePeakCommand = new RelayCommand(RemoveSelectedPeak, () => !IsLoading && (SelectedPeak != null || _selectedPeaks.Count > 0));
            ClearPeaksCommand = new RelayCommand(ClearPeaks, () => !IsLoading && Peaks.Count > 0);
            ExecuteCommand = new RelayCommand(() => RunTerrain(false), CanExecute);
            PreviewCommand = new RelayCommand(() => RunTerrain(true), CanExecute);
            SculptCommand = new RelayCommand(StartSculpt, CanSculpt);
            PickFootLoopCommand = new RelayCommand(PickFootLoopForFeature, () => !IsLoading && IsFootLoop);
            ClearFootLoopCommand = new RelayCommand(ClearPendingFootLoop, () => !IsLoading && HasFootLoop);

            // Hooks each added row's PropertyChanged so grid edits reach OnPeakItemChanged,
            // unhooks removed rows, then refreshes the counts, the estimate, the target texts and
            // the command states that depend on the row list.
            Peaks.CollectionChanged += (_, e) =>
            {
                if (e.NewItems != null)
                    foreach (TerrainPeakItem item in e.NewItems) item.PropertyChanged += OnPeakItemChanged;
                if (e.OldItems != null)
                    foreach (TerrainPeakItem item in e.OldItems) item.PropertyChanged -= OnPeakItemChanged;
                OnPropertyChanged(nameof(PeakStatus));
                OnPropertyChanged(nameof(HasPeaks));
                OnPropertyChanged(nameof(HasAutoFootRow));
                OnPropertyChanged(nameof(EstimateText));
                ItemCount = Peaks.Count;
                RefreshPeakTargets();
                RaiseCommandStates();
            };

            // Runs last so the SelectedLevel, SelectedDatumLevel and SculptLevel setters it
            // triggers find the commands already created.
            LoadLevelAndTypes();
        }

        public string Title { get; }

        /// <summary>
        /// Spacing feeds both the point estimate and the spacing &gt; 0 checks in CanExecute and
        /// CanSculpt, so a change refreshes both.
        /// </summary>
        public double GridSpacingMm { get => _gridSpacingMm; set { if (SetProperty(ref _gridSpacingMm, value)) { OnPropertyChanged(nameof(EstimateText)); RaiseCommandStates(); } } }
        public double DefaultHeightMm { get => _defaultHeightMm; set => SetProperty(ref _defaultHeightMm, value); }
        public double DefaultTopRadiusMm { get => _defaultTopRadiusMm; set => SetProperty(ref _defaultTopRadiusMm, value); }
        public double DefaultSlopeWidthMm { get => _defaultSlopeWidthMm; set { if (SetProperty(ref _defaultSlopeWidthMm, value)) OnPropertyChanged(nameof(EstimateText)); } }
        public PeakFalloffProfile DefaultProfile { get => _defaultProfile; set => SetProperty(ref _defaultProfile, value); }
        public double CornerSoftMm { get => _cornerSoftMm; set => SetProperty(ref _cornerSoftMm, value); }
        public double BoundaryCornerSoftMm { get => _boundaryCornerSoftMm; set => SetProperty(ref _boundaryCornerSoftMm, value); }

        /// <summary>
        /// The three flags act as one radio group over _crestKind. Assigning false is ignored; a
        /// kind is chosen only by setting its own flag to true, and SetCrestKind then notifies all
        /// three.
        /// </summary>
        public bool IsCrestPoint { get => _crestKind == TerrainCrestKind.Point; set { if (value) SetCrestKind(TerrainCrestKind.Point); } }
        public bool IsCrestLines { get => _crestKind == TerrainCrestKind.Lines; set { if (value) SetCrestKind(TerrainCrestKind.Lines); } }
        public bool IsCrestLoop { get => _crestKind == TerrainCrestKind.Loop; set { if (value) SetCrestKind(TerrainCrestKind.Loop); } }
        private void SetCrestKind(TerrainCrestKind kind) { if (_crestKind == kind) return; _crestKind = kind; OnPropertyChanged(nameof(IsCrestPoint)); OnPropertyChanged(nameof(IsCrestLines)); OnPropertyChanged(nameof(IsCrestLoop)); }

        public bool IsFootWidth { get => _footKind == TerrainFootKind.Width; set { if (value) SetFootKind(TerrainFootKind.Width); } }
        public bool IsFootAuto { get => _footKind == TerrainFootKind.AutoBoundary; set { if (value) SetFootKind(TerrainFootKind.AutoBoundary); } }
        public bool IsFootLoop { get => _footKind == TerrainFootKind.Loop; set { if (value) SetFootKind(TerrainFootKind.Loop); } }
        /// <summary>
        /// Same radio-group pattern for the foot kind, plus a change to EstimateText because the
        /// per-feature area depends on foot kind, and to the foot-loop commands that read
        /// IsFootLoop and HasFootLoop.
        /// </summary>
        private void SetFootKind(TerrainFootKind kind)
        {
            if (_footKind == kind) return;
            _footKind = kind;
            if (kind != TerrainFootKind.Loop) _pendingFootLoops = null; // đổi kiểu huỷ loop
            OnPropertyChanged(nameof(IsFootWidth)); OnPropertyChanged(nameof(IsFootAuto)); OnPropertyChanged(nameof(IsFootLoop));
            OnPropertyChanged(nameof(EstimateText)); OnPropertyChanged(nameof(FootLoopStatus)); OnPropertyChanged(nameof(HasFootLoop));
            RaiseCommandStates();
        }

        // ========== FOOT LOOP ==========
        public bool HasFootLoop => _pendingFootLoops != null;
        /// <summary>
        /// Reports the vertex count of the single pending loop; null hides the status when nothing
        /// is pending.
        /// </summary>
        public string FootLoopStatus => _pendingFootLoops == null ? null : $"Closed loop, {_pendingFootLoops[0].Count} pts";

        /// <summary>
        /// PickFootLoop returns null when chaining fails, having already written the reason to
        /// StatusText, so this method then leaves the existing pending loop unchanged.
        /// </summary>
        private void PickFootLoopForFeature()
        {
            try
            {
                var loops = PickFootLoop();
                if (loops == null) return;
                _pendingFootLoops = loops;
                StatusText = $"Đã ghi nhận vòng chân ({loops[0].Count} điểm). Giờ bấm ADD FEATURE để chọn đỉnh.";
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { StatusText = "Đã huỷ chọn vòng chân."; }
            catch (Exception ex) { AQLogger.ErrorSilent("TerrainForm.PickFootLoopForFeature", ex); StatusText = "Lỗi: " + ex.Message; }
            // Runs after success, cancel or error alike so the status text and the Pick/Clear
            // commands always match the current _pendingFootLoops.
            OnPropertyChanged(nameof(FootLoopStatus));
            OnPropertyChanged(nameof(HasFootLoop));
            RaiseCommandStates();
        }

        private void ClearPendingFootLoop()
        {
            _pendingFootLoops = null;
            OnPropertyChanged(nameof(FootLoopStatus));
            OnPropertyChanged(nameof(HasFootLoop));
            RaiseCommandStates();
        }

        /// <summary>
        /// Create and Edit are two views of _outputMode: writing false to either selects the other
        /// mode. Only when SetProperty reports a change are the sibling flag, the estimate (which
        /// switches between boundary and target area) and command states raised.
        /// </summary>
        public bool IsCreateMode { get => _outputMode == TerrainOutputMode.CreateNew; set { var m = value ? TerrainOutputMode.CreateNew : TerrainOutputMode.EditExisting; if (SetProperty(ref _outputMode, m)) { OnPropertyChanged(nameof(IsEditMode)); OnPropertyChanged(nameof(EstimateText)); RaiseCommandStates(); } } }
        public bool IsEditMode { get => _outputMode == TerrainOutputMode.EditExisting; set { var m = value ? TerrainOutputMode.EditExisting : TerrainOutputMode.CreateNew; if (SetProperty(ref _outputMode, m)) { OnPropertyChanged(nameof(IsCreateMode)); OnPropertyChanged(nameof(EstimateText)); RaiseCommandStates(); } } }
        /// <summary>
        /// Switching the global height reference also refreshes row target texts and command
        /// states, since CanExecute checks From Level rows.
        /// </summary>
        public bool IsTopPlaneHeight { get => _heightReference == TerrainHeightReference.TopPlane; set { var m = value ? TerrainHeightReference.TopPlane : TerrainHeightReference.FromLevel; if (SetProperty(ref _heightReference, m)) { OnPropertyChanged(nameof(IsFromLevelHeight)); RefreshPeakTargets(); RaiseCommandStates(); } } }
        public bool IsFromLevelHeight { get => _heightReference == TerrainHeightReference.FromLevel; set { var m = value ? TerrainHeightReference.FromLevel : TerrainHeightReference.TopPlane; if (SetProperty(ref _heightReference, m)) { OnPropertyChanged(nameof(IsTopPlaneHeight)); RefreshPeakTargets(); RaiseCommandStates(); } } }

        public bool IsSumBlend { get => _blendMode == TerrainBlendMode.Sum; set { var m = value ? TerrainBlendMode.Sum : TerrainBlendMode.Max; if (SetProperty(ref _blendMode, m)) OnPropertyChanged(nameof(IsMaxBlend)); } }
        public bool IsMaxBlend { get => _blendMode == TerrainBlendMode.Max; set { var m = value ? TerrainBlendMode.Max : TerrainBlendMode.Sum; if (SetProperty(ref _blendMode, m)) OnPropertyChanged(nameof(IsSumBlend)); } }

        public bool IsAdjustBoth { get => _adjustMode == TerrainAdjustMode.Both; set { if (value) SetAdjustMode(TerrainAdjustMode.Both); } }
        public bool IsAdjustFillOnly { get => _adjustMode == TerrainAdjustMode.FillOnly; set { if (value) SetAdjustMode(TerrainAdjustMode.FillOnly); } }
        public bool IsAdjustCutOnly { get => _adjustMode == TerrainAdjustMode.CutOnly; set { if (value) SetAdjustMode(TerrainAdjustMode.CutOnly); } }
        private void SetAdjustMode(TerrainAdjustMode mode) { if (_adjustMode == mode) return; _adjustMode = mode; OnPropertyChanged(nameof(IsAdjustBoth)); OnPropertyChanged(nameof(IsAdjustFillOnly)); OnPropertyChanged(nameof(IsAdjustCutOnly)); }
        // ========== MANUAL SCULPT ==========
        public double SculptInnerRadiusMm { get => _sculptInnerRadiusMm; set { if (SetProperty(ref _sculptInnerRadiusMm, value)) RaiseCommandStates(); } } // bán kính lõi đầy đủ (phẳng)
        public double SculptOuterRadiusMm { get => _sculptOuterRadiusMm; set { if (SetProperty(ref _sculptOuterRadiusMm, value)) RaiseCommandStates(); } } // bán kính ngoài, chỗ 0

        public PeakFalloffProfile SculptProfile { get => _sculptProfile; set => SetProperty(ref _sculptProfile, value); }
        // Bước cao độ mỗi click [mm] - dùng khi chế độ Add
        public double SculptStepMm { get => _sculptStepMm; set { if (SetProperty(ref _sculptStepMm, value)) RaiseCommandStates(); } }
        /// <summary>
        /// Raise and Lower share the single _sculptRaise flag, so setting either one notifies the
        /// other; the flag only matters in Add mode, where it sets the sign of the step.
        /// </summary>
        public bool IsSculptRaise { get => _sculptRaise; set { if (SetProperty(ref _sculptRaise, value)) OnPropertyChanged(nameof(IsSculptLower)); } }
        public bool IsSculptLower { get => !_sculptRaise; set { if (SetProperty(ref _sculptRaise, !value)) OnPropertyChanged(nameof(IsSculptRaise)); } }

        // Sculpt mode: Add (cộng dồn theo brush) / To Top Plane / To Level (tuyệt đối)
        public bool IsSculptModeAdd { get => _sculptMode == TerrainFormEngine.SculptMode.Add; set { if (value) SetSculptMode(TerrainFormEngine.SculptMode.Add); } }
        public bool IsSculptModeTopPlane { get => _sculptMode == TerrainFormEngine.SculptMode.ToTopPlane; set { if (value) SetSculptMode(TerrainFormEngine.SculptMode.ToTopPlane); } }
        public bool IsSculptModeLevel { get => _sculptMode == TerrainFormEngine.SculptMode.ToLevel; set { if (value) SetSculptMode(TerrainFormEngine.SculptMode.ToLevel); } }
        private void SetSculptMode(TerrainFormEngine.SculptMode mode)
        {
            if (_sculptMode == mode) return;
            _sculptMode = mode;
            OnPropertyChanged(nameof(IsSculptModeAdd));
            OnPropertyChanged(nameof(IsSculptModeTopPlane));
            OnPropertyChanged(nameof(IsSculptModeLevel));
            RaiseCommandStates();
        }

        // Cao độ plane gốc mục tiêu của Toposolid [mm]
        public double SculptTopPlaneMm { get => _sculptTopPlaneMm; set => SetProperty(ref _sculptTopPlaneMm, value); }
        // Chênh cao lõi so với Level [mm] (giống Relative của đỉnh)
        public double SculptLevelValueMm { get => _sculptLevelValueMm; set => SetProperty(ref _sculptLevelValueMm, value); }
        public ComboItem SculptLevel { get => _sculptLevel; set { if (SetProperty(ref _sculptLevel, value)) RaiseCommandStates(); } }

        /// <summary>
        /// Brush rules: a target, positive outer radius and positive grid spacing are always
        /// needed. Add mode also needs a positive step, and To Level mode needs a chosen level.
        /// Example: outer 3000, spacing 500, Add with step 0 gives false.
        /// </summary>
        private bool CanSculpt()
        {
            if (IsLoading || !HasTarget || SculptOuterRadiusMm <= 0 || GridSpacingMm <= 0) return false;
            if (IsSculptModeAdd && SculptStepMm <= 0) return false;
            if (IsSculptModeLevel && SculptLevel == null) return false;
            return true;
        }

        /// <summary>
        /// Converts the brush to feet on the UI side, captures the target id, then runs a click
        /// loop inside RaiseRevit until ESC. Each click sends one SculptOp to
        /// TerrainFormEngine.SculptClick, and the per-click point counts are summed for the final
        /// summary.
        /// </summary>
        private void StartSculpt()
        {
            if (!CanSculpt()) { AQMessageBox.ShowWarning("Chưa pick target hoặc thông số brush chưa hợp lệ."); return; }

            // Clamps the inner radius to the outer one: inner 3000 mm with outer 2000 mm gives an
            // inner radius of 2000 mm, about 6.56 ft.
            double innerFeet = DCQUnitUtils.MmToFeet(Math.Min(SculptInnerRadiusMm, SculptOuterRadiusMm));
            double outerFeet = DCQUnitUtils.MmToFeet(SculptOuterRadiusMm);
            double spacing = DCQUnitUtils.MmToFeet(GridSpacingMm);
            ElementId targetId = _targetId;
            // Only the fields for the chosen mode are filled in below; the others keep their
            // initial values.
            var op = new TerrainFormEngine.SculptOp
            {
                Mode = _sculptMode,
                Profile = _sculptProfile
            };
            string brushLabel;
            switch (_sculptMode)
            {
                case TerrainFormEngine.SculptMode.ToTopPlane:
                    op.TopPlaneValueFeet = DCQUnitUtils.MmToFeet(SculptTopPlaneMm);
                    // The format "+0;-0" writes an explicit sign, so 500 shows as "+500" and -300
                    // as "-300"; zero uses the first section and shows "+0".
                    brushLabel = $"→ Top Plane {SculptTopPlaneMm:+0;-0} mm";
                    break;
                case TerrainFormEngine.SculptMode.ToLevel:
                    // Level elevations are stored in feet (ProjectElevation) when the combo items
                    // are built, so datumZ goes through unchanged while the core offset is
                    // converted from mm.
                    double datumZ = SculptLevel?.Elevation ?? 0;
                    op.LevelDatumZFeet = datumZ;
                    op.LevelValueFeet = DCQUnitUtils.MmToFeet(SculptLevelValueMm);
                    brushLabel = $"→ {SculptLevel?.Name}(Internal {DCQUnitUtils.FeetToMm(datumZ):0}mm) lõi +{SculptLevelValueMm:0} = Internal {DCQUnitUtils.FeetToMm(datumZ) + SculptLevelValueMm:0}mm";
                    break;
                default: // Add
                    // Lower makes the step negative: a 200 mm step in Lower mode gives -200 mm,
                    // about -0.656 ft per click.
                    op.AddStepFeet = DCQUnitUtils.MmToFeet(SculptStepMm) * (IsSculptRaise ? 1.0 : -1.0);
                    brushLabel = $"{(IsSculptRaise ? "+" : "-")}{SculptStepMm:0} mm";
                    break;
            }

            // IsLoading disables every command predicate until the dispatcher callback below
            // clears it again.
            IsLoading = true;
            StatusText = $"Sculpt {brushLabel} — click lên topo, ESC để dừng.";
            SaveSettings();

            // Everything in this lambda uses the app passed in by RaiseRevit rather than the view
            // model's _uidoc. Its final UI update goes through the dispatcher; the second lambda
            // handles a failure reported by RaiseRevit itself.
            RaiseRevit(app =>
            {
                UIDocument uiDoc = app.ActiveUIDocument;
                Document doc = uiDoc.Document;
                int clicks = 0, adjusted = 0, added = 0;
                string endNote = null;
                try
                {
                    // The target is looked up again by id here, and the loop only starts if it is
                    // still a Floor or a Toposolid.
                    Element target = doc.GetElement(targetId);
                    if (!(target is Floor) && !(target is Toposolid)) { endNote = "Target không còn hợp lệ."; }
                    else
                    {
                        var offsetCal = new TerrainFormEngine.SlabOffsetCalibration(); // mỗi phiên sculpt hiệu chuẩn lại 1 lần
                        while (true)
                        {
                            XYZ pick;
                            try { pick = uiDoc.Selection.PickPoint($"Sculpt {brushLabel} — click #{clicks + 1}, ESC để dừng..."); }
                            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { break; }
                            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                            { endNote = "View hiện tại không pick được — hãy mở view mặt bằng/3D."; break; }

                            // The pick's X and Y in feet are the brush centre; pick.Z is not
                            // passed. The same offsetCal instance goes to every click of this
                            // session.
                            var (adj, add) = TerrainFormEngine.SculptClick(doc, target, pick.X, pick.Y, innerFeet, outerFeet, op, spacing, offsetCal);
                            adjusted += adj; added += add; clicks++;
                        }
                    }
                }
                catch (Exception ex) { AQLogger.ErrorSilent("TerrainForm.StartSculpt", ex); endNote = "Lỗi: " + ex.Message; }

                // Status and summary are written through the WPF dispatcher. endNote, set for an
                // invalid target, an unpickable view or an exception, replaces the normal
                // completion text.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    IsLoading = false;
                    LastSummary = $"Sculpt: {clicks} click, Adjusted:{adjusted} Added:{added}";
                    StatusText = endNote ?? $"Sculpt xong: {clicks} click — chỉnh {adjusted}, thêm {added} điểm.";
                    RaiseCommandStates();
                });
            }, ex => { IsLoading = false; StatusText = "Lỗi: " + ex.Message; RaiseCommandStates(); });
        }

        public ComboItem SelectedLevel { get => _selectedLevel; set { if (SetProperty(ref _selectedLevel, value)) RaiseCommandStates(); } }
        public ComboItem SelectedType { get => _selectedType; set { if (SetProperty(ref _selectedType, value)) RaiseCommandStates(); } }
        /// <summary>
        /// New rows take this level as their default RefLevel, and ToTerrainPeak uses it as the
        /// fallback datum, so a change also refreshes target texts and command states.
        /// </summary>
        public ComboItem SelectedDatumLevel { get => _selectedDatumLevel; set { if (SetProperty(ref _selectedDatumLevel, value)) { RefreshPeakTargets(); RaiseCommandStates(); } } }
        public TerrainPeakItem SelectedPeak { get => _selectedPeak; set { if (SetProperty(ref _selectedPeak, value)) RaiseCommandStates(); } }

        /// <summary>
        /// With no curves picked the status reads as automatic boundary, and the request is sent an
        /// empty BoundaryCurveIds list.
        /// </summary>
        public string BoundaryStatus => _boundaryCurveIds.Count == 0 ? "Auto (around features)" : $"{_boundaryCurveIds.Count} curve(s)";
        public bool HasBoundary => true;
        public bool HasAutoFootRow => Peaks.Any(p => p.FootKind == TerrainFootKind.AutoBoundary);
        public string PeakStatus => Peaks.Count == 0 ? null : $"{Peaks.Count} feature(s)";
        public bool HasPeaks => Peaks.Count > 0;
        /// <summary>
        /// Null hides the target line until a target is picked; the name is built in PickTarget
        /// from the element kind and its id value.
        /// </summary>
        public string TargetStatus => _targetId == ElementId.InvalidElementId ? null : _targetName;

        // Thông tin topo mục tiêu
        public string TargetLevelName => _targetLevelName;
        public string TargetTypeName => _targetTypeName;
        public string TargetTopPlaneText => _targetTopPlaneText;
        public bool HasTarget => _targetId != ElementId.InvalidElementId;

        /// <summary>
        /// Estimates grid points as area divided by spacing squared. The main area is the target
        /// box in edit mode and the boundary box in create mode. If any row uses an automatic foot
        /// and a main area exists, that whole area is used; otherwise each feature's own footprint
        /// is summed and capped by the main area.
        /// </summary>
        public string EstimateText
        {
            get
            {
                if (GridSpacingMm <= 0) return "Grid spacing chưa hợp lệ.";
                double spacingFeet = DCQUnitUtils.MmToFeet(GridSpacingMm);
                double mainArea = IsEditMode ? _targetAreaSqFeet : _boundaryAreaSqFeet;
                double areaSqFeet;
                bool hasAutoFoot = Peaks.Any(p => p.FootKind == TerrainFootKind.AutoBoundary);
                if (hasAutoFoot && mainArea > 0) areaSqFeet = mainArea; // pick boundary/target vốn bao đủ feature
                else
                {
                    // feature tự BAO bởi hình dạng đỉnh của chính nó
                    areaSqFeet = Peaks.Sum(p =>
                    {
                        // Footprint radius in feet: top radius plus slope width for Width-foot
                        // rows, top radius alone otherwise. Example: 5000 + 10000 mm gives 15000
                        // mm, about 49.21 ft.
                        double yt = DCQUnitUtils.MmToFeet(p.TopRadiusMm + (p.IsWidthFoot ? p.SlopeWidthMm : 0));
                        if (p.CrestKind == TerrainCrestKind.Point && p.IsWidthFoot) return Math.PI * yt * yt;
                        if (p.FootKind == TerrainFootKind.Loop && p.FootLoops != null && p.FootLoops.Count > 0)
                            return BBoxArea(p.FootLoops); // BBOX vòng chân
                        if (p.CrestPolylines != null && p.CrestPolylines.Count > 0)
                        {
                            // đỉnh Lines/Loop: bbox các đường đỉnh nới thêm bán kính mỗi phía
                            var pts = p.CrestPolylines.SelectMany(l => l).ToList();
                            // Crest bounding box widened by the radius on both sides: crest points
                            // spanning 30 ft in U with a 10 ft radius give a width of 50 ft.
                            double w = pts.Max(q => q.U) - pts.Min(q => q.U) + 2 * yt;
                            double h = pts.Max(q => q.V) - pts.Min(q => q.V) + 2 * yt;
                            return w * h;
                        }
                        return Math.PI * yt * yt;
                    });
                    // Caps the summed footprint by the boundary or target box, so overlapping or
                    // oversized features never estimate more than the area that exists.
                    if (mainArea > 0) areaSqFeet = Math.Min(areaSqFeet, mainArea);
                }
                // Truncates toward zero. Example: one point feature with a 49.21 ft radius covers
                // about 7608.6 sq ft; 1000 mm spacing gives 10.764 sq ft per cell, so about 706
                // points.
                int estimate = (int)(areaSqFeet / (spacingFeet * spacingFeet));
                string warn = estimate > 8000 ? "  ⚠ many points — consider larger spacing" : "";
                return $"Estimate ~{estimate} shape points.{warn}";
            }
        }

        /// <summary>
        /// Axis-aligned box over every vertex of every loop; no vertices gives 0. Example: points
        /// (0,0), (10,0), (10,5) give 10 × 5 = 50 square feet.
        /// </summary>
        private static double BBoxArea(List<List<UV>> loops)
        {
            var pts = loops.SelectMany(l => l).ToList();
            if (pts.Count == 0) return 0;
            double w = pts.Max(p => p.U) - pts.Min(p => p.U);
            double h = pts.Max(p => p.V) - pts.Min(p => p.V);
            return w * h;
        }
        public string LastSummary { get => _lastSummary; set => SetProperty(ref _lastSummary, value); }

        // ========== FEATURES ==========
        private void AddFeature()
        {
            try
            {
                // Point crests collect several picks at once; Lines and Loop crests each pick
                // curves, and Loop additionally requires them to chain into one closed ring.
                switch (_crestKind)
                {
                    case TerrainCrestKind.Point: AddPointFeatures(); break;
                    case TerrainCrestKind.Lines: AddCurveFeature(loopRequired: false); break;
                    default: AddCurveFeature(loopRequired: true); break;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { StatusText = "Đã huỷ."; }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                StatusText = "View hiện tại không pick được — hãy mở view mặt bằng (plan view).";
            }
            catch (Exception ex) { AQLogger.ErrorSilent("TerrainForm.AddFeature", ex); StatusText = "Lỗi: " + ex.Message; }
        }

        /// <summary>
        /// Collects plan points until ESC, then commits one feature per point using the current
        /// defaults. An exception other than cancel escapes to AddFeature before the commit loop
        /// runs, so no feature is added in that case.
        /// </summary>
        private void AddPointFeatures()
        {
            // Checked before any picking so the user is not sent through point picks that could
            // not be committed.
            if (_footKind == TerrainFootKind.Loop && _pendingFootLoops == null)
            { AQMessageBox.ShowWarning("Chưa có vòng chân. Bấm PICK FOOT LOOP để chọn vòng kín trước."); return; }
            var picked = new List<XYZ>();
            try
            {
                // Only cancellation ends this loop; its exception is caught just below and simply
                // ends the collection.
                while (true)
                {
                    var p = _uidoc.Selection.PickPoint($"Click vị trí đỉnh #{Peaks.Count + picked.Count + 1} (H={DefaultHeightMm:0}mm) — ESC để kết thúc...");
                    picked.Add(p);
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }

            // Point mode: mọi tâm vừa pick dùng chung vòng chân đang chờ
            var pendingFoot = _footKind == TerrainFootKind.Loop ? _pendingFootLoops : null;
            // Picked coordinates are Revit internal feet and are stored on the row in mm;
            // ToTerrainPeak converts them back when the request is built.
            foreach (var p in picked)
                CommitFeature(TerrainCrestKind.Point, null, DCQUnitUtils.FeetToMm(p.X), DCQUnitUtils.FeetToMm(p.Y), pendingFoot);
            StatusText = picked.Count > 0 ? $"Đã thêm {picked.Count} feature(s). Tổng: {Peaks.Count}." : "Không thêm feature nào.";
        }

        /// <summary>
        /// Builds one feature from picked curve elements. Loop mode chains them into a single
        /// closed ring through TryChainCurvesToLoopXY; Lines mode tessellates each curve into its
        /// own polyline. The feature centre is the mean of all vertices.
        /// </summary>
        private void AddCurveFeature(bool loopRequired)
        {
            var refs = _uidoc.Selection.PickObjects(ObjectType.Element, new CurveSelectionFilter(),
                loopRequired ? "Chọn các line/spline nối thành VÒNG KÍN làm hình dạng đỉnh rồi Finish..."
                             : "Chọn các line/spline làm sống đỉnh (nối hoặc rời) rồi Finish...");
            // Elements that are not CurveElements, or that have no GeometryCurve, are dropped
            // rather than failing the whole pick.
            var curves = refs.Select(r => _doc.GetElement(r) as CurveElement).Select(ce => ce?.GeometryCurve)
                .Where(c => c != null).ToList();
            if (curves.Count == 0) { StatusText = "Không có curve hợp lệ."; return; }

            List<List<UV>> poly;
            // Both branches produce a list of polylines in plan UV (feet), so CommitFeature and
            // the engine treat Lines and Loop crests alike.
            if (loopRequired)
            {
                if (!TerrainFormEngine.TryChainCurvesToLoopXY(curves, out var loop, out string loopError))
                { StatusText = "Loop đỉnh không hợp lệ: " + loopError; return; }
                poly = new List<List<UV>> { loop };
            }
            else
            {
                poly = TerrainFormEngine.TessellateCurvesXY(curves);
                if (poly.Count == 0) { StatusText = "Không tessellate được curve."; return; }
            }

            List<List<UV>> footLoops = null;
            // Unlike the point path, this check runs after the crest curves were picked, so a
            // missing foot loop discards that pick.
            if (_footKind == TerrainFootKind.Loop)
            {
                if (_pendingFootLoops == null)
                { AQMessageBox.ShowWarning("Chưa có vòng chân. Bấm PICK FOOT LOOP để chọn vòng kín trước."); return; }
                footLoops = _pendingFootLoops;
            }

            var all = poly.SelectMany(l => l).ToList();
            // A plain vertex average, not an area centroid: a square loop with corners (0,0),
            // (10,0), (10,10), (0,10) gives (5,5).
            double mx = all.Average(p => p.U), my = all.Average(p => p.V);
            CommitFeature(loopRequired ? TerrainCrestKind.Loop : TerrainCrestKind.Lines, poly,
                DCQUnitUtils.FeetToMm(mx), DCQUnitUtils.FeetToMm(my), footLoops);
            StatusText = $"Đã thêm feature {(loopRequired ? "Loop" : "Lines")} ({poly.Count} đường). Tổng: {Peaks.Count}.";
        }

        // Pick 1 đường kín (spline/line/polyline) làm vòng chân đồi
        private List<List<UV>> PickFootLoop()
        {
            // Returns one closed loop in plan UV, or null after writing the chaining error to
            // StatusText. Cancel propagates as an exception to the caller.
            var refs = _uidoc.Selection.PickObjects(ObjectType.Element, new CurveSelectionFilter(),
                "Chọn các line/spline nối thành VÒNG KÍN làm CHÂN đồi rồi Finish...");
            var curves = refs.Select(r => _doc.GetElement(r) as CurveElement).Select(ce => ce?.GeometryCurve)
                .Where(c => c != null).ToList();
            if (!TerrainFormEngine.TryChainCurvesToLoopXY(curves, out var loop, out string error))
            { StatusText = "Loop chân không hợp lệ: " + error; return null; }
            return new List<List<UV>> { loop };
        }

        /// <summary>
        /// Copies the current defaults, foot kind, datum level and height reference onto the new
        /// row, so later edits to the defaults leave existing rows unchanged. Index is taken from
        /// the count before the add, which numbers rows from 1.
        /// </summary>
        private void CommitFeature(TerrainCrestKind crestKind, List<List<UV>> crest, double xMm, double yMm, List<List<UV>> footLoops)
        {
            Peaks.Add(new TerrainPeakItem
            {
                Index = Peaks.Count + 1, CrestKind = crestKind, CrestPolylines = crest, XMm = xMm, YMm = yMm,
                FootKind = _footKind, FootLoops = footLoops, HeightMm = DefaultHeightMm, TopRadiusMm = DefaultTopRadiusMm,
                SlopeWidthMm = DefaultSlopeWidthMm, Profile = DefaultProfile, RefLevel = SelectedDatumLevel, HeightReference = _heightReference, CornerSoftMm = CornerSoftMm
            });
        }

        // ========== BOUNDARY / TARGET ==========
        private void PickBoundary()
        {
            // A successful pick replaces the previous boundary set rather than extending it, and
            // the estimate area is recomputed straight away.
            try
            {
                var refs = _uidoc.Selection.PickObjects(
                    ObjectType.Element,
                    new CurveSelectionFilter(),
                    "Chọn các model/detail line tạo thành vòng kín boundary rồi bấm Finish...");
                _boundaryCurveIds.Clear();
                _boundaryCurveIds.AddRange(refs.Select(r => r.ElementId));
                _boundaryAreaSqFeet = ComputeBoundaryBBoxArea(); // cache bbox — pick xong là số đúng
                StatusText = $"Đã chọn {_boundaryCurveIds.Count} boundary curve(s).";
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { StatusText = "Đã huỷ pick boundary."; }
            catch (Exception ex) { AQLogger.ErrorSilent("TerrainForm.PickBoundary", ex); StatusText = "Lỗi pick boundary: " + ex.Message; }
            OnPropertyChanged(nameof(BoundaryStatus));
            OnPropertyChanged(nameof(EstimateText));
            RaiseCommandStates();
        }

        /// <summary>
        /// Combines the plan bounding boxes of all boundary curves. Example: boxes [0..10]×[0..2]
        /// and [5..20]×[1..8] merge into [0..20]×[0..8], which is 160 square feet.
        /// </summary>
        private double ComputeBoundaryBBoxArea()
        {
            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;
            foreach (var id in _boundaryCurveIds)
            {
                var bb = _doc.GetElement(id)?.get_BoundingBox(null);
                if (bb == null) continue;
                minX = Math.Min(minX, bb.Min.X); maxX = Math.Max(maxX, bb.Max.X);
                minY = Math.Min(minY, bb.Min.Y); maxY = Math.Max(maxY, bb.Max.Y);
            }
            // Zero when no curve had a box, the extremes still being at their sentinels, or when
            // the union has no width or depth, for example a single straight horizontal line.
            if (maxX <= minX || maxY <= minY) return 0;
            return (maxX - minX) * (maxY - minY);
        }

        /// <summary>
        /// Leaves the boundary empty so the request carries no curves; resetting the cached area
        /// makes EstimateText fall back to per-feature footprints.
        /// </summary>
        private void ClearBoundary()
        {
            _boundaryCurveIds.Clear();
            _boundaryAreaSqFeet = 0;
            StatusText = "Đã bỏ boundary — tool sẽ tự sinh ranh bao quanh các feature.";
            OnPropertyChanged(nameof(BoundaryStatus));
            OnPropertyChanged(nameof(EstimateText));
            RaiseCommandStates();
        }

        /// <summary>
        /// Stores the picked Floor or Toposolid and caches the display data shown in the panel: its
        /// plan box area, level name, type name and base elevation.
        /// </summary>
        private void PickTarget()
        {
            try
            {
                var r = _uidoc.Selection.PickObject(ObjectType.Element, new SlabSelectionFilter(), "Chọn Toposolid hoặc Floor cần sculpt...");
                Element e = _doc.GetElement(r);
                _targetId = e.Id;
                _targetName = $"{(e is Floor ? "Floor" : "Toposolid")} {e.Id.Value}";
                var tb = e.get_BoundingBox(null);
                // Box area in square feet from the element's model bounding box; no box gives 0,
                // which EstimateText treats as no main area.
                _targetAreaSqFeet = tb != null ? Math.Max(0, (tb.Max.X - tb.Min.X) * (tb.Max.Y - tb.Min.Y)) : 0;
                OnPropertyChanged(nameof(EstimateText));
                _targetLevelName = (_doc.GetElement(e.LevelId) as Level)?.Name ?? "(không có)";
                _targetTypeName = _doc.GetElement(e.GetTypeId())?.Name ?? "(không rõ)";
                // Base elevation comes from TerrainFormEngine.GetBaseElevation in feet and is
                // shown rounded to whole mm.
                _targetTopPlaneText = $"{DCQUnitUtils.FeetToMm(TerrainFormEngine.GetBaseElevation(_doc, e)):0} mm";
                StatusText = "Target: " + _targetName + ". Add features rồi Create — cao độ sẽ đắp/khoét lên mặt hiện hữu.";
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { StatusText = "Đã huỷ pick target."; }
            catch (Exception ex) { AQLogger.ErrorSilent("TerrainForm.PickTarget", ex); StatusText = "Lỗi pick target: " + ex.Message; }
            OnPropertyChanged(nameof(TargetStatus));
            OnPropertyChanged(nameof(HasTarget));
            OnPropertyChanged(nameof(TargetLevelName));
            OnPropertyChanged(nameof(TargetTypeName));
            OnPropertyChanged(nameof(TargetTopPlaneText));
            RaiseCommandStates();
        }

        /// <summary>
        /// Called by the view with its current grid selection; null clears it. Only command states
        /// change here.
        /// </summary>
        public void UpdateSelection(IEnumerable<TerrainPeakItem> items)
        {
            _selectedPeaks.Clear();
            if (items != null) _selectedPeaks.AddRange(items);
            RaiseCommandStates();
        }

        private void RemoveSelectedPeak()
        {
            // Walks a copy, so clearing _selectedPeaks afterwards does not disturb the loop. With
            // no multi-selection the single SelectedPeak is used, and with neither nothing
            // happens.
            var targets = _selectedPeaks.Count > 0 ? _selectedPeaks.ToList() : (SelectedPeak != null ? new List<TerrainPeakItem> { SelectedPeak } : new List<TerrainPeakItem>());
            if (targets.Count == 0) return;
            foreach (var t in targets) Peaks.Remove(t);
            _selectedPeaks.Clear();
            ReindexPeaks();
        }

        private void ClearPeaks() { Peaks.Clear(); StatusText = "Đã xoá toàn bộ features."; }
        /// <summary>
        /// Renumbers rows 1..n after removal: removing #2 of three rows turns the old #3 into #2.
        /// </summary>
        private void ReindexPeaks() { for (int i = 0; i < Peaks.Count; i++) Peaks[i].Index = i + 1; }

        // ========== EXECUTE ==========
        private bool CanExecute() =>
            !IsLoading && HasPeaks && GridSpacingMm > 0
            && (IsCreateMode ? (SelectedLevel != null && SelectedType != null) : HasTarget)
            && Peaks.All(p => !p.IsFromLevelRow || p.RefLevel != null)
            && (_blendMode != TerrainBlendMode.Sum || Peaks.All(p => !p.IsFromLevelRow)); // Sum chỉ hợp lệ khi mọi đỉnh là Top Plane

        private void RunTerrain(bool previewOnly)
        {
            // The failure messages follow the rules of CanExecute. Sum blending is refused when
            // any row is From Level, then From Level rows need a Ref Level, and any other failure,
            // such as no rows, bad spacing, or a missing level, type or target, gets the generic
            // warning.
            if (!CanExecute()) {
                if (_blendMode == TerrainBlendMode.Sum && Peaks.Any(p => p.IsFromLevelRow))
                { AQMessageBox.ShowWarning("Blend Mode = Sum chỉ dùng được khi MỌI dòng đều Relative.\n\nSum là phép cộng dồn chiều cao giữa các feature, mà chiều cao của dòng From Level đo từ Ref Level chứ không từ Top Plane — cộng lẫn nhau thì không còn nghĩa gì.\n\nHoặc đổi các dòng From Level sang Top Plane, hoặc đổi Blend Mode sang Max."); return; }
                var missing = Peaks.Where(p => p.IsFromLevelRow && p.RefLevel == null).ToList();
                if (missing.Count > 0)
                { AQMessageBox.ShowWarning("Feature #" + string.Join(", #", missing.Select(p => p.Index)) + ": cột Height Ref là From Level nhưng chưa chọn Ref Level."); return; }
                AQMessageBox.ShowWarning("Features hoặc thông số chưa hợp lệ."); return;
            }
            // Safety net: chân Width mà Slope W = 0 sẽ tạo cliff → chặn, bắt nhập lại
            var zeroSlopeWidth = Peaks.Where(p => p.IsWidthFoot && p.SlopeWidthMm <= 0).ToList();
            // Only Width-foot rows are checked; Auto and Loop foot rows may keep a zero slope
            // width.
            if (zeroSlopeWidth.Count > 0)
            { AQMessageBox.ShowWarning("Feature #" + string.Join(", #", zeroSlopeWidth.Select(p => p.Index)) + ": Slope W (bề rộng sườn) phải > 0 khi chân kiểu Width."); return; }
            // The request is built here on the UI side, so the Revit-side run works from values
            // fixed at the moment of the click.
            var request = BuildRequest();
            request.PreviewOnly = previewOnly;
            IsLoading = true; ProgressValue = 0;
            StatusText = previewOnly ? "Đang tính preview..." : "Đang sinh địa hình...";
            SaveSettings();

            RaiseRevit(app =>
            {
                try
                {
                    Document doc = app.ActiveUIDocument.Document;
                    // Preview and create share this call; PreviewOnly on the request decides
                    // whether anything is written to the document.
                    TerrainFormResult result = TerrainFormEngine.Execute(doc, request);

                    // The status has three outcomes: failure, preview with grid count and fill and
                    // cut volumes converted to m³, or creation with the element id and the counts
                    // of added and adjusted points.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false; ProgressValue = 100; LastSummary = result.Summary;
                        StatusText = !result.Success ? "Hoàn tất với lỗi — xem chi tiết."
                            : previewOnly ? $"Preview: {result.GridPointCount} điểm, đắp {DCQUnitUtils.CubicFeetToCubicMeter(result.FillVolumeCubicFeet):0.0} m³ / gọt {DCQUnitUtils.CubicFeetToCubicMeter(result.CutVolumeCubicFeet):0.0} m³. Chưa tạo gì."
                            : $"Hoàn tất. Element {result.CreatedElementIdValue}: thêm {result.AddedPointCount} điểm, điều chỉnh {result.AdjustedPointCount} điểm.";
                        string msg = string.Join(System.Environment.NewLine, result.Messages);
                        AQMessageBox.ShowInfo(result.Summary + System.Environment.NewLine + System.Environment.NewLine + msg,
                            previewOnly ? "Terrain Form - Preview" : "Terrain Form");
                        RaiseCommandStates();
                    });
                }
                catch (Exception ex)
                {
                    Application.Current.Dispatcher.Invoke(() => { IsLoading = false; StatusText = "Lỗi: " + ex.Message; AQMessageBox.ShowError(ex.Message, "Terrain Form"); RaiseCommandStates(); });
                }
            }, ex => { IsLoading = false; StatusText = "Lỗi: " + ex.Message; AQMessageBox.ShowError(ex.Message, "Terrain Form"); RaiseCommandStates(); });
        }

        /// <summary>
        /// Translates the form state to engine units. BoundaryCurveIds is a new list, negative
        /// boundary corner softening is clamped to 0, and a missing level or type becomes
        /// InvalidElementId, which edit mode does not need.
        /// </summary>
        private TerrainFormRequest BuildRequest() => new TerrainFormRequest
        {
            BoundaryCurveIds = _boundaryCurveIds.ToList(),
            Peaks = Peaks.Select(ToTerrainPeak).ToList(),
            GridSpacingFeet = DCQUnitUtils.MmToFeet(GridSpacingMm),
            BlendMode = _blendMode,
            OutputMode = _outputMode,
            HeightReference = _heightReference,
            AdjustMode = _adjustMode,
            CornerSoftFeet = DCQUnitUtils.MmToFeet(Math.Max(0, BoundaryCornerSoftMm)),
            ToposolidTypeId = SelectedType?.Id ?? ElementId.InvalidElementId,
            LevelId = SelectedLevel?.Id ?? ElementId.InvalidElementId,
            TargetId = _targetId
        };

        /// <summary>
        /// Levels are listed by ProjectElevation with elevations kept in feet, and Toposolid types
        /// by name. All three level selections start from the same choice.
        /// </summary>
        private void LoadLevelAndTypes()
        {
            foreach (Level lv in new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.ProjectElevation))
                Levels.Add(new ComboItem { Name = lv.Name, Id = lv.Id, Elevation = lv.ProjectElevation });
            foreach (ToposolidType t in new FilteredElementCollector(_doc).OfClass(typeof(ToposolidType)).Cast<ToposolidType>().OrderBy(t => t.Name))
                ToposolidTypes.Add(new ComboItem { Name = t.Name, Id = t.Id });
            // A view without a generating level, such as a 3D view, yields null, so no level
            // matches and the lowest level is used instead.
            var activeLevelId = _uidoc.ActiveView?.GenLevel?.Id;
            SelectedLevel = Levels.FirstOrDefault(l => l.Id == activeLevelId) ?? Levels.FirstOrDefault();
            SelectedDatumLevel = SelectedLevel;
            SculptLevel = SelectedLevel;
            SelectedType = ToposolidTypes.FirstOrDefault();
            if (ToposolidTypes.Count == 0)
                StatusText = "Project chưa có Toposolid Type nào — hãy tạo/duplicate 1 type trước khi chạy tool.";
        }

        /// <summary>
        /// Asks the WPF CommandManager to requery, so bound commands re-run their CanExecute
        /// predicates.
        /// </summary>
        private void RaiseCommandStates() => System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        /// <summary>
        /// Receives edits to individual rows through the handler hooked in the Peaks
        /// CollectionChanged callback.
        /// </summary>
        private void OnPeakItemChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Chỉ target Z phụ thuộc vào Ref Level + Height → chỉ cập nhật số (nhẹ).
            if (e.PropertyName == "HeightMm" || e.PropertyName == "RefLevel") RefreshPeakTargets();
            // Slope W / TopRadius đổi khi nhập → cập nhật estimate text.
            if (e.PropertyName == "SlopeWidthMm" || e.PropertyName == "TopRadiusMm")
                OnPropertyChanged(nameof(EstimateText));
            // Đổi From Level ↔ Top Plane hoặc Ref Level → điều kiện chạy có thể đổi.
            if (e.PropertyName == "HeightReference" || e.PropertyName == "RefLevel") RaiseCommandStates();
        }

        /// <summary>
        /// Rebuilds each row's elevation text from its height in metres with an explicit sign for
        /// non-negative values: 2500 mm gives "+2.50 m", -750 mm gives "-0.75 m", and 0 gives
        /// "+0.00 m".
        /// </summary>
        private void RefreshPeakTargets()
        {
            foreach (var p in Peaks)
            {
                var item = p;
                item.TargetElevationText = $"{(p.HeightMm >= 0 ? "+" : string.Empty)}{p.HeightMm / 1000.0:0.00} m";
            }
        }
        /// <summary>
        /// Converts one row to feet for the engine. The datum uses the row's Ref Level, then the
        /// form's datum level, then 0, and negative corner softening is clamped to 0.
        /// </summary>
        private TerrainPeak ToTerrainPeak(TerrainPeakItem p) => new TerrainPeak
        {
            CrestKind = p.CrestKind,
            CrestPolylines = p.CrestPolylines,
            X = DCQUnitUtils.MmToFeet(p.XMm),
            Y = DCQUnitUtils.MmToFeet(p.YMm),
            TopRadiusFeet = DCQUnitUtils.MmToFeet(p.TopRadiusMm),
            FootKind = p.FootKind,
            SlopeWidthFeet = DCQUnitUtils.MmToFeet(p.SlopeWidthMm),
            FootLoops = p.FootLoops,
            HeightFeet = DCQUnitUtils.MmToFeet(p.HeightMm),
            DatumElevationFeet = (p.RefLevel ?? SelectedDatumLevel)?.Elevation ?? 0,
            Profile = p.Profile,
            HeightReference = p.HeightReference,
            CornerSoftFeet = DCQUnitUtils.MmToFeet(Math.Max(0, p.CornerSoftMm))
        };
        /// <summary>
        /// Writes enums by name so the constructor can read them back with Enum.TryParse; a save
        /// failure is logged and otherwise ignored so it never blocks a run.
        /// </summary>
        private void SaveSettings()
        {
            try { AQSettingsManager.Save("TerrainForm", new TerrainFormSettings
            {
                GridSpacingMm = GridSpacingMm,
                DefaultHeightMm = DefaultHeightMm, DefaultTopRadiusMm = DefaultTopRadiusMm, DefaultSlopeWidthMm = DefaultSlopeWidthMm,
                DefaultProfile = DefaultProfile.ToString(),
                DefaultCrestKind = _crestKind.ToString(),
                DefaultFootKind = _footKind.ToString(),
                BlendMode = _blendMode.ToString(), HeightReference = _heightReference.ToString(), AdjustMode = _adjustMode.ToString(),
                CornerSoftMm = CornerSoftMm, BoundaryCornerSoftMm = BoundaryCornerSoftMm,
                SculptInnerRadiusMm = SculptInnerRadiusMm, SculptOuterRadiusMm = SculptOuterRadiusMm,
                SculptMode = _sculptMode.ToString(), SculptProfile = _sculptProfile.ToString(), SculptStepMm = SculptStepMm, SculptRaise = IsSculptRaise,
                SculptTopPlaneMm = SculptTopPlaneMm, SculptLevelValueMm = SculptLevelValueMm
            }); }
            catch (Exception ex) { AQLogger.ErrorSilent("TerrainFormViewModel.SaveSettings", ex); }
        }
        /// <summary>
        /// The flag makes repeated Dispose calls save settings only once.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            SaveSettings();
        }

        /// <summary>
        /// Allows whole curve elements, such as model or detail lines, and rejects sub-element
        /// references, so picks return element references.
        /// </summary>
        private class CurveSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem) => elem is CurveElement;
            public bool AllowReference(Reference reference, XYZ position) => false;
        }

        /// <summary>
        /// Limits target picking to whole Floor or Toposolid elements, the two kinds that
        /// StartSculpt checks for again before it runs.
        /// </summary>
        private class SlabSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem) => elem is Floor || elem is Toposolid;
            public bool AllowReference(Reference reference, XYZ position) => false;
        }

    }
}
