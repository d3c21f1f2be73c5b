/*
 * Holds the settings and picks for a WPF dialog that applies a wave or spiral rule to a writable
 * numeric parameter of curtain panels or other family instances in Revit, and can also swap panel
 * types. Each pick command runs inside RaiseRevit and stores element ids or points in private
 * lists. It then updates status text through the window's Dispatcher and rebuilds the parameter
 * list from the first resolved target. OnApply resolves targets from the active tab and selection
 * mode, and BuildOptions packs every setting into a WaveCurtainPanelExecuteOptions for
 * WaveCurtainPanelEngine.Execute. Settings are loaded in the constructor and saved on Dispose;
 * picked elements and points last only as long as the view model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Exceptions;
using FenbeVel.WPF;
namespace FenbeVel
{
    /// <summary>Curtain Wave theo panel: dời curtain panel theo sóng (tâm rãnh) trên bề mặt tường.</summary>
    public class WaveCurtainPanelViewModel : RevitViewModelBase, IDisposable
    {
        /// <summary>
        /// Captured at construction; pick and apply callbacks read the document from
        /// app.ActiveUIDocument instead, while BuildOptions resolves the host wall through _doc.
        /// </summary>
        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        /// <summary>
        /// Its Dispatcher is used to set bound properties from inside the RaiseRevit callbacks, so
        /// bound controls are updated on the window's own thread.
        /// </summary>
        private readonly Window _window;
        /// <summary>
        /// Guards Dispose so the settings are saved at most once.
        /// </summary>
        private bool _isDisposed;

        // Tab: 0 = Curtain Wall (panel), 1 = Instance Chung
        private int _activeTabIndex = 0;
        /// <summary>
        /// 0 sends ResolveTargets and BuildOptions down the curtain wall path, and any other value
        /// uses the instance path. The setter re-raises IsCurtainWallTab and IsWaveRuleRelevant
        /// because both are computed from this field and have no setters of their own.
        /// </summary>
        public int ActiveTabIndex { get => _activeTabIndex; set { if (SetProperty(ref _activeTabIndex, value)) { OnPropertyChanged(nameof(IsCurtainWallTab)); OnPropertyChanged(nameof(IsWaveRuleRelevant)); } } }
        public bool IsCurtainWallTab => _activeTabIndex == 0;

        // Tab Curtain Wall: chọn tường (multi-select) hoặc panel lẻ (linh hoạt phạm vi)
        private readonly List<ElementId> _curtainWallIds = new List<ElementId>();
        /// <summary>
        /// Display text only; both pick modes in OnPickWallOrPanel overwrite it.
        /// </summary>
        private string _wallStatus = "Chưa chọn đối tượng";
        public string WallStatus { get => _wallStatus; set => SetProperty(ref _wallStatus, value); }

        /// <summary>
        /// Chooses between _curtainWallIds and _pickedPanelIds in both OnPickWallOrPanel and
        /// ResolveTargets; the list that is not in use keeps its last picks.
        /// </summary>
        private bool _selectByWall = true;
        public bool IsSelectByWall { get => _selectByWall; set { if (SetProperty(ref _selectByWall, value)) { OnPropertyChanged(nameof(IsSelectByPanel)); OnPropertyChanged(nameof(WallPickButtonText)); } } }
        /// <summary>
        /// Only a true value acts, and it flips the shared flag. Setting false is ignored, so two
        /// radio buttons bound to this pair never leave both cleared.
        /// </summary>
        public bool IsSelectByPanel { get => !_selectByWall; set { if (value) IsSelectByWall = false; } }
        public string WallPickButtonText => _selectByWall ? "Pick các Tường (Curtain Wall)" : "Pick các Curtain Panel";

        // type thay panel khi sóng chạm đỉnh (Tab Curtain Wall)
        private readonly List<ElementId> _pickedPanelIds = new List<ElementId>();
        /// <summary>
        /// Type taken from one picked panel. While it is InvalidElementId, BuildOptions sends
        /// PanelSwap = false and ApplyCommand needs a selected parameter to be enabled.
        /// </summary>
        private ElementId _swapPanelTypeId = ElementId.InvalidElementId;
        private bool _enablePanelSwap;
        public bool EnablePanelSwap { get => _enablePanelSwap; set { if (SetProperty(ref _enablePanelSwap, value)) OnPropertyChanged(nameof(IsWaveRuleRelevant)); } }
        private string _swapPanelTypeStatus = "Chưa chọn panel để đổi";
        public string SwapPanelTypeStatus { get => _swapPanelTypeStatus; set => SetProperty(ref _swapPanelTypeStatus, value); }
        private double _swapThreshold = 0.7;
        /// <summary>
        /// Clamped to 0..1, for example 1.4 becomes 1.0 and -0.2 becomes 0.0.
        /// </summary>
        public double SwapThreshold { get => _swapThreshold; set => SetProperty(ref _swapThreshold, Math.Max(0.0, Math.Min(1.0, value))); }

        // Tab Instance Chung: chọn theo type hoặc pick instance (lưu ElementId)
        private readonly List<ElementId> _pickedInstanceIds = new List<ElementId>();
        /// <summary>
        /// Read only when SelectByType is true on the instance tab; set by OnPickByType.
        /// </summary>
        private ElementId _selectedTypeId = ElementId.InvalidElementId;

        private string _instanceStatus = "Chưa chọn instance";
        public string InstanceStatus { get => _instanceStatus; set => SetProperty(ref _instanceStatus, value); }

        // Phạm vi (DCQ style)
        public ObservableCollection<string> ScopeOptions { get; } = new ObservableCollection<string> { "Selection", "Active View", "Whole Project" };
        /// <summary>
        /// ResolveTargets matches this by exact text, so any value other than "Active View" or
        /// "Whole Project", including "Selection", falls back to the current Revit selection.
        /// </summary>
        private string _selectedScope = "Selection";
        public string SelectedScope { get => _selectedScope; set => SetProperty(ref _selectedScope, value); }

        /// <summary>
        /// The pick commands set this: OnPickByType sets it true and OnPickInstances sets it false,
        /// which switches the instance-tab path in ResolveTargets.
        /// </summary>
        private bool _selectByType;
        public bool SelectByType { get => _selectByType; set => SetProperty(ref _selectByType, value); }

        // Trục sóng (Cong ngang / dọc) + hướng sóng
        public ObservableCollection<string> UAxisOptions { get; } = new ObservableCollection<string> { "World X", "World Y" };
        /// <summary>
        /// Only the text "World X" is compared in BuildOptions and CaptureSettings; any other value
        /// is treated as World Y.
        /// </summary>
        private string _uAxis = "World X";
        public string UAxis { get => _uAxis; set => SetProperty(ref _uAxis, value); }

        // Parameter được áp quy luật (lấy từ instance có parameter đó khi pick)
        private ObservableCollection<string> _availableParameters = new ObservableCollection<string>();
        /// <summary>
        /// Replaced with a new collection by PopulateParametersFromSample rather than edited in
        /// place, so the setter's notification rebinds the list.
        /// </summary>
        public ObservableCollection<string> AvailableParameters { get => _availableParameters; set => SetProperty(ref _availableParameters, value); }
        private string _selectedParameter;
        public string SelectedParameter { get => _selectedParameter; set => SetProperty(ref _selectedParameter, value); }

        // Rotation Settings
        private bool _rotationEnable = true;
        /// <summary>
        /// IsWaveMode, IsSpiralMode and IsWaveRuleRelevant all depend on this flag, so the setter
        /// raises all three.
        /// </summary>
        public bool RotationEnable { get => _rotationEnable; set { if (SetProperty(ref _rotationEnable, value)) { OnPropertyChanged(nameof(IsWaveMode)); OnPropertyChanged(nameof(IsSpiralMode)); OnPropertyChanged(nameof(IsWaveRuleRelevant)); } } }

        // Kiểu xoắn: Wave / Spiral
        public ObservableCollection<string> RotationModeOptions { get; } = new ObservableCollection<string> { "Wave", "Spiral" };
        private string _rotationMode = "Wave";
        public string RotationMode { get => _rotationMode; set { if (SetProperty(ref _rotationMode, value)) { OnPropertyChanged(nameof(IsWaveMode)); OnPropertyChanged(nameof(IsSpiralMode)); OnPropertyChanged(nameof(IsWaveRuleRelevant)); } } }
        /// <summary>
        /// Both modes read false while rotation is disabled. IsWaveRuleRelevant is notified from
        /// the ActiveTabIndex, EnablePanelSwap, RotationEnable and RotationMode setters, which are
        /// every input it reads, so a new input must raise it too.
        /// </summary>
        public bool IsWaveMode => RotationEnable && RotationMode == "Wave";
        public bool IsSpiralMode => RotationEnable && RotationMode == "Spiral";

        // panel swap cần rule Wave
        public bool IsWaveRuleRelevant => IsWaveMode || (IsCurtainWallTab && EnablePanelSwap);

        private double _maxRotationDeg = 15.0;
        /// <summary>
        /// Clamped to 0..180 degrees; BuildOptions converts it to radians, so 15 becomes 15·π/180 ≈
        /// 0.2618.
        /// </summary>
        public double MaxRotationDeg { get => _maxRotationDeg; set => SetProperty(ref _maxRotationDeg, Math.Max(0.0, Math.Min(180.0, value))); }

        private bool _rotationFromCenter;
        public bool RotationFromCenter { get => _rotationFromCenter; set => SetProperty(ref _rotationFromCenter, value); }

        private bool _ampFromCenter;
        public bool AmpFromCenter { get => _ampFromCenter; set => SetProperty(ref _ampFromCenter, value); }

        // ===== Spiral mode =====
        public ObservableCollection<string> SpiralAxisOptions { get; } = new ObservableCollection<string> { "Row (horizontal — twist along U)", "Column (vertical — twist along V)" };
        private string _spiralAxis = "Row (horizontal — twist along U)";
        public string SpiralAxis { get => _spiralAxis; set => SetProperty(ref _spiralAxis, value); }

        private double _spiralPitchMm = 6000.0;
        /// <summary>
        /// The lower bound is 1.0 rather than 0, so a pitch of 0.5 or 0 becomes 1.0 mm.
        /// </summary>
        public double SpiralPitchMm { get => _spiralPitchMm; set => SetProperty(ref _spiralPitchMm, Math.Max(1.0, value)); }

        private double _spiralRadiusMm = 1000.0;
        /// <summary>
        /// Only negatives are clamped; 0 is kept.
        /// </summary>
        public double SpiralRadiusMm { get => _spiralRadiusMm; set => SetProperty(ref _spiralRadiusMm, Math.Max(0.0, value)); }

        /// <summary>
        /// Appended one point per OnPickSpiralPoint and emptied only by ClearSpiralPointCommand;
        /// BuildOptions passes a copy.
        /// </summary>
        private readonly List<XYZ> _spiralPoints = new List<XYZ>();
        private string _spiralPointStatus = "Chưa chọn điểm (trống = xoắn toàn bộ)";
        public string SpiralPointStatus { get => _spiralPointStatus; set => SetProperty(ref _spiralPointStatus, value); }

        // Wave Settings
        public ObservableCollection<string> WaveModeOptions { get; } = new ObservableCollection<string> {
            "Standard Sine", "Attractor (Sin)", "Attractor (Parabol)", "Spline Attractor (Sin)", "Spline Attractor (Parabol)", "Random (Noise)"
        };
        /// <summary>
        /// Passed as text to AQWaveOptions.Mode, so it must stay one of the WaveModeOptions
        /// strings.
        /// </summary>
        private string _selectedWaveMode = "Standard Sine";
        public string SelectedWaveMode { get => _selectedWaveMode; set => SetProperty(ref _selectedWaveMode, value); }

        private double _frequencyMm = 3000.0;
        /// <summary>
        /// Kept at 1 mm or more; BuildOptions converts it with DCQUnitUtils.MmToFeet.
        /// </summary>
        public double FrequencyMm { get => _frequencyMm; set => SetProperty(ref _frequencyMm, Math.Max(1.0, value)); }

        private double _waveAngleDeg;
        /// <summary>
        /// Clamped to 0..180 degrees and passed through unchanged as WaveAngleDeg.
        /// </summary>
        public double WaveAngleDeg { get => _waveAngleDeg; set => SetProperty(ref _waveAngleDeg, Math.Max(0.0, Math.Min(180.0, value))); }

        private double _phaseAlignment;
        /// <summary>
        /// Not clamped here; BuildOptions divides it by 100, so 50 becomes a Phase of 0.5.
        /// </summary>
        public double PhaseAlignment { get => _phaseAlignment; set => SetProperty(ref _phaseAlignment, value); }

        private double _waveNoise;
        /// <summary>
        /// Clamped to 0..100 and, unlike PhaseAlignment, passed as NoiseAmount without scaling.
        /// </summary>
        public double WaveNoise { get => _waveNoise; set => SetProperty(ref _waveNoise, Math.Max(0.0, Math.Min(100.0, value))); }

        private int _randomSeed = 42;
        public int RandomSeed { get => _randomSeed; set => SetProperty(ref _randomSeed, value); }

        private bool _useFalloff = true;
        public bool UseFalloff { get => _useFalloff; set => SetProperty(ref _useFalloff, value); }

        private double _falloffWaves = 3.0;
        /// <summary>
        /// Kept at 1 or more.
        /// </summary>
        public double FalloffWaves { get => _falloffWaves; set => SetProperty(ref _falloffWaves, Math.Max(1.0, value)); }

        /// <summary>
        /// Each OnPickAttractor call appends one point; only ClearAttractorCommand empties the
        /// list.
        /// </summary>
        private readonly List<XYZ> _attractors = new List<XYZ>();
        private string _attractorStatus = "Chưa chọn điểm Attractor";
        public string AttractorStatus { get => _attractorStatus; set => SetProperty(ref _attractorStatus, value); }

        // Commands
        public ICommand PickWallOrPanelCommand { get; }
        public ICommand PickSwapPanelTypeCommand { get; }
        public ICommand PickInstancesCommand { get; }
        public ICommand PickByTypeCommand { get; }
        public ICommand RefreshParametersCommand { get; }
        public ICommand PickAttractorCommand { get; }
        public ICommand ClearAttractorCommand { get; }
        public ICommand PickSpiralPointCommand { get; }
        public ICommand ClearSpiralPointCommand { get; }
        public ICommand ApplyCommand { get; }

        public WaveCurtainPanelViewModel(UIDocument uidoc, Window window)
        {
            _uidoc = uidoc;
            _doc = uidoc.Document;
            _window = window;

            // Khôi phục thiết lập lần trước (mỗi lần chạy lệnh sẽ nhớ tiếp)
            ApplySettings(AQSettingsManager.Load<WaveCurtainPanelSettings>("WaveCurtainPanel"));

            // ApplySettings ran just above by writing fields directly, so no notifications fire
            // before the window binds. Every pick command is disabled while IsLoading is true.
            PickWallOrPanelCommand = new RelayCommand(OnPickWallOrPanel, () => !IsLoading);
            PickSwapPanelTypeCommand = new RelayCommand(OnPickSwapPanelType, () => !IsLoading);
            PickInstancesCommand = new RelayCommand(OnPickInstances, () => !IsLoading);
            PickByTypeCommand = new RelayCommand(OnPickByType, () => !IsLoading);
            RefreshParametersCommand = new RelayCommand(OnRefreshParameters, () => !IsLoading);
            PickAttractorCommand = new RelayCommand(OnPickAttractor, () => !IsLoading);
            // The two clear commands have no IsLoading condition, so they stay available while an
            // apply is running.
            ClearAttractorCommand = new RelayCommand(() => { _attractors.Clear(); AttractorStatus = "Chưa chọn điểm Attractor"; });
            PickSpiralPointCommand = new RelayCommand(OnPickSpiralPoint, () => !IsLoading);
            ClearSpiralPointCommand = new RelayCommand(() => { _spiralPoints.Clear(); SpiralPointStatus = "Chưa chọn điểm (trống = xoắn toàn bộ)"; });
            // Apply needs a target parameter unless the curtain wall tab has panel swap enabled
            // with a swap type picked; it is always disabled while loading.
            ApplyCommand = new RelayCommand(OnApply, () => !IsLoading && (!string.IsNullOrEmpty(SelectedParameter) || (IsCurtainWallTab && EnablePanelSwap && _swapPanelTypeId != ElementId.InvalidElementId)));
        }

        // ==================== Pick curtain walls ====================
        private void OnPickWallOrPanel()
        {
            // Replaces the previous wall or panel picks, then refreshes the parameter list from
            // the new targets.
            RaiseRevit(app =>
            {
                try
                {
                    var uidoc = app.ActiveUIDocument;
                    if (_selectByWall)
                    {
                        // On Esc a cancel raises OperationCanceledException before the Clear
                        // below, so the earlier wall picks survive a cancelled pick.
                        IList<Reference> refs = uidoc.Selection.PickObjects(
                            ObjectType.Element, new CurtainWallFilter(uidoc.Document),
                            "Chọn các Curtain Wall (Esc để xong)...");
                        _curtainWallIds.Clear();
                        int totalPanels = 0;
                        foreach (var r in refs)
                        {
                            var wall = uidoc.Document.GetElement(r.ElementId) as Wall;
                            // Walls that have no CurtainGrid are skipped, so they neither count
                            // nor become targets.
                            if (wall?.CurtainGrid != null)
                            {
                                _curtainWallIds.Add(wall.Id);
                                // Counts panels for the status text only; a null id collection
                                // counts as 0.
                                totalPanels += wall.CurtainGrid.GetPanelIds()?.Count ?? 0;
                            }
                        }
                        _window.Dispatcher.Invoke(() => WallStatus = $"Đã chọn {_curtainWallIds.Count} tường ({totalPanels} panel)");
                    }
                    else
                    {
                        IList<Reference> refs = uidoc.Selection.PickObjects(
                            ObjectType.Element, new CurtainPanelFilter(uidoc.Document),
                            "Chọn các Curtain Panel (Esc để xong)...");
                        // Only references that resolve to a FamilyInstance are kept.
                        _pickedPanelIds.Clear();
                        foreach (var r in refs)
                            if (uidoc.Document.GetElement(r.ElementId) is FamilyInstance)
                                _pickedPanelIds.Add(r.ElementId);
                        _window.Dispatcher.Invoke(() => WallStatus = $"Đã chọn {_pickedPanelIds.Count} curtain panel");
                    }
                    // Runs after the lists are updated, because ResolveTargets reads them to find
                    // the sample instance.
                    PopulateParametersFromSample();
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { /* user canceled */ }
                catch (Exception ex) { AQLogger.ErrorSilent("WaveCurtainPanel.PickWallOrPanel", ex); }
            });
        }

        /// <summary>
        /// Stores only the picked panel's type id; the panel itself is not kept as a target.
        /// </summary>
        private void OnPickSwapPanelType()
        {
            RaiseRevit(app =>
            {
                try
                {
                    var uidoc = app.ActiveUIDocument;
                    Reference r = uidoc.Selection.PickObject(ObjectType.Element, new CurtainPanelFilter(uidoc.Document),
                        "Chọn 1 curtain panel để lấy Type (đặt ở vị trí sóng)...");
                    if (uidoc.Document.GetElement(r.ElementId) is FamilyInstance fi)
                    {
                        _swapPanelTypeId = fi.GetTypeId();
                        // Shows "Family : Type" when the id resolves to an ElementType, and
                        // otherwise the fallback text "Type".
                        string nm = uidoc.Document.GetElement(_swapPanelTypeId) is ElementType et ? et.FamilyName + " : " + et.Name : "Type";
                        _window.Dispatcher.Invoke(() => SwapPanelTypeStatus = "Panel đổi: " + nm);
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { /* user canceled */ }
                catch (Exception ex) { AQLogger.ErrorSilent("WaveCurtainPanel.PickSwapPanelType", ex); }
            });
        }

        // ==================== Pick instances (tab chung) ====================
        private void OnPickInstances()
        {
            RaiseRevit(app =>
            {
                try
                {
                    var uidoc = app.ActiveUIDocument;
                    // No selection filter is used here, so anything can be clicked;
                    // non-FamilyInstance picks are dropped in the loop below.
                    IList<Reference> refs = uidoc.Selection.PickObjects(ObjectType.Element, "Chọn các family instance (Esc để xong)...");
                    _pickedInstanceIds.Clear();
                    foreach (var r in refs)
                        if (uidoc.Document.GetElement(r.ElementId) is FamilyInstance)
                            _pickedInstanceIds.Add(r.ElementId);

                    _window.Dispatcher.Invoke(() =>
                    {
                        // Switches ResolveTargets to the picked-instance path even if a type was
                        // chosen earlier.
                        SelectByType = false;
                        InstanceStatus = $"Đã pick {_pickedInstanceIds.Count} instance";
                    });
                    PopulateParametersFromSample();
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { /* user canceled */ }
                catch (Exception ex) { AQLogger.ErrorSilent("WaveCurtainPanel.PickInstances", ex); }
            });
        }

        /// <summary>
        /// Picks one instance only to read its type; ResolveTargets later collects every instance
        /// of that type within SelectedScope.
        /// </summary>
        private void OnPickByType()
        {
            RaiseRevit(app =>
            {
                try
                {
                    var uidoc = app.ActiveUIDocument;
                    Reference r = uidoc.Selection.PickObject(ObjectType.Element, "Chọn 1 instance để lấy Family/Type...");
                    if (uidoc.Document.GetElement(r.ElementId) is FamilyInstance fi)
                    {
                        _selectedTypeId = fi.GetTypeId();
                        string nm = uidoc.Document.GetElement(_selectedTypeId) is ElementType et ? et.FamilyName + " : " + et.Name : "Type";
                        _window.Dispatcher.Invoke(() =>
                        {
                            SelectByType = true;
                            InstanceStatus = "Theo Type: " + nm;
                        });
                        PopulateParametersFromSample();
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { /* user canceled */ }
                catch (Exception ex) { AQLogger.ErrorSilent("WaveCurtainPanel.PickByType", ex); }
            });
        }

        // ==================== Pick attractor points ====================
        private void OnPickAttractor()
        {
            RaiseRevit(app =>
            {
                try
                {
                    var uidoc = app.ActiveUIDocument;
                    // PointOnElement makes GlobalPoint a world coordinate on the clicked face;
                    // each call adds a single point, and cancelling leaves the list unchanged.
                    Reference r = uidoc.Selection.PickObject(ObjectType.PointOnElement, "Click thêm điểm Attractor...");
                    _attractors.Add(r.GlobalPoint);
                    _window.Dispatcher.Invoke(() => AttractorStatus = $"Đã chọn {_attractors.Count} điểm");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { /* user canceled */ }
                catch (Exception ex) { AQLogger.ErrorSilent("WaveCurtainPanel.PickAttractor", ex); }
            });
        }

        private void OnPickSpiralPoint()
        {
            RaiseRevit(app =>
            {
                try
                {
                    var uidoc = app.ActiveUIDocument;
                    Reference r = uidoc.Selection.PickObject(ObjectType.PointOnElement, "Click thêm điểm tâm vùng xoắn...");
                    // Same pattern as OnPickAttractor, but the point goes to the spiral list.
                    _spiralPoints.Add(r.GlobalPoint);
                    _window.Dispatcher.Invoke(() => SpiralPointStatus = $"Đã chọn {_spiralPoints.Count} điểm");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { /* user canceled */ }
                catch (Exception ex) { AQLogger.ErrorSilent("WaveCurtainPanel.PickSpiralPoint", ex); }
            });
        }

        private void OnRefreshParameters() => PopulateParametersFromSample();

        /// <summary>Đọc các parameter có trên instance mục tiêu (Curtain Panel/instance) để chọn cái cần áp quy luật.</summary>
        private void PopulateParametersFromSample()
        {
            // Writable integer and double parameters of the first target become the choices for
            // SelectedParameter.
            RaiseRevit(app =>
            {
                var doc = app.ActiveUIDocument.Document;
                var targets = ResolveTargets(app);
                var names = new List<string>();
                // Only the first target is sampled, so other targets are not checked for the same
                // parameter. With no targets the list ends up empty.
                var sample = targets.FirstOrDefault();
                if (sample != null)
                {
                    // Keeps parameters that are not read-only, store a double or an integer, and
                    // have a non-empty name; duplicate names collapse and the result is sorted
                    // alphabetically.
                    names = sample.Parameters.Cast<Parameter>()
                        .Where(p => !p.IsReadOnly && (p.StorageType == StorageType.Double || p.StorageType == StorageType.Integer))
                        .Select(p => p.Definition?.Name)
                        .Where(n => !string.IsNullOrEmpty(n)).Distinct().OrderBy(n => n)
                        .ToList();
                }
                _window.Dispatcher.Invoke(() =>
                {
                    AvailableParameters = new ObservableCollection<string>(names);
                    // The previous choice is kept if it is still offered; otherwise the first name
                    // is used, or null when the list is empty, which disables Apply unless panel
                    // swap is set up.
                    if (!names.Contains(_selectedParameter)) SelectedParameter = names.FirstOrDefault();
                    StatusText = $"{targets.Count} instance mục tiêu, {names.Count} parameter ghi được.";
                });
            });
        }

        // ==================== Apply ====================
        private void OnApply()
        {
            // Set before RaiseRevit so the pick and apply commands are disabled at once; every
            // exit path below resets it through the Dispatcher.
            IsLoading = true;
            StatusText = "Đang áp quy luật...";
            RaiseRevit(app =>
            {
                try
                {
                    List<FamilyInstance> targets = ResolveTargets(app);
                    // Nothing is sent to the engine when no target resolves; the flag is reset
                    // here because this path returns early.
                    if (targets.Count == 0)
                    {
                        _window.Dispatcher.Invoke(() => { IsLoading = false; StatusText = "Không tìm thấy instance mục tiêu."; });
                        return;
                    }

                    var opts = BuildOptions(targets);
                    var result = WaveCurtainPanelEngine.Execute(app.ActiveUIDocument.Document, opts);

                    // The engine's Summary text becomes the status line.
                    _window.Dispatcher.Invoke(() => { IsLoading = false; StatusText = result.Summary; });
                }
                catch (Exception ex)
                {
                    // Any failure is logged and shown as status text with its message, and the
                    // flag is reset.
                    AQLogger.ErrorSilent("WaveCurtainPanel.Apply", ex);
                    _window.Dispatcher.Invoke(() => { IsLoading = false; StatusText = "Lỗi: " + ex.Message; });
                }
            });
        }

        /// <summary>Lấy danh sách instance mục tiêu theo tab + phạm vi/chế độ chọn.</summary>
        private List<FamilyInstance> ResolveTargets(UIApplication app)
        {
            var doc = app.ActiveUIDocument.Document;
            var result = new List<FamilyInstance>();

            // Targets are rebuilt from the stored ids on every call, so elements deleted since
            // picking are skipped by the type checks.
            if (ActiveTabIndex == 0)
            {
                if (_selectByWall)
                {
                    // Wall mode expands each stored wall into all of its curtain grid panels that
                    // are family instances.
                    foreach (var id in _curtainWallIds)
                        if (doc.GetElement(id) is Wall w && w.CurtainGrid != null)
                            foreach (var pid in w.CurtainGrid.GetPanelIds())
                                if (doc.GetElement(pid) is FamilyInstance fi) result.Add(fi);
                }
                else
                {
                    foreach (var pid in _pickedPanelIds)
                        if (doc.GetElement(pid) is FamilyInstance fi) result.Add(fi);
                }
            }
            else
            {
                // Type mode needs a valid type id; otherwise the picked-instance list is used even
                // when SelectByType is true.
                if (SelectByType && _selectedTypeId != ElementId.InvalidElementId)
                {
                    // Theo Type: lấy từ phạm vi Selection / Active View / toàn dự án
                    FilteredElementCollector? col = SelectedScope switch
                    {
                        "Active View" => new FilteredElementCollector(doc, doc.ActiveView.Id),
                        "Whole Project" => new FilteredElementCollector(doc),
                        _ => SelectionCollector(app, doc)
                    };
                    // FamilyInstanceFilter keeps instances of _selectedTypeId; a null collector,
                    // from an empty selection, yields an empty list.
                    result = col?.WherePasses(new FamilyInstanceFilter(doc, _selectedTypeId)).Cast<FamilyInstance>().ToList() ?? new List<FamilyInstance>();
                }
                else
                {
                    foreach (var id in _pickedInstanceIds)
                        if (doc.GetElement(id) is FamilyInstance fi) result.Add(fi);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null when nothing is selected in Revit, and the caller turns that into no
        /// targets.
        /// </summary>
        private static FilteredElementCollector? SelectionCollector(UIApplication app, Document doc)
        {
            var ids = app.ActiveUIDocument.Selection.GetElementIds();
            return ids.Count > 0 ? new FilteredElementCollector(doc, ids) : null;
        }

        /// <summary>
        /// Checks a Panel's Host first, then any FamilyInstance host. Any exception or non-wall
        /// host gives InvalidElementId, which BuildOptions filters out.
        /// </summary>
        private static ElementId GetHostWallId(FamilyInstance fi)
        {
            try
            {
                if (fi is Panel p && p.Host is Wall w) return w.Id;
                if (fi.Host is Wall w2) return w2.Id;
            }
            catch { }
            return ElementId.InvalidElementId;
        }

        private WaveCurtainPanelExecuteOptions BuildOptions(List<FamilyInstance> targets)
        {
            // WaveAxis is always "Along V" here; the attractor list is copied, so later picks or
            // clears do not change options already built.
            var wave = new AQWaveOptions
            {
                Mode = SelectedWaveMode,
                FrequencyFeet = DCQUnitUtils.MmToFeet(FrequencyMm),
                NoiseAmount = WaveNoise,
                Phase = PhaseAlignment / 100.0,
                RandomSeed = RandomSeed,
                UseFalloff = UseFalloff,
                FalloffWaves = FalloffWaves,
                WaveAxis = "Along V",
                WaveAngleDeg = WaveAngleDeg,
                Attractors = new List<XYZ>(_attractors)
            };

            // Frame: khung trục động theo wall curve (vật chủ của panel)
            Curve? wallCurve = null;
            // The frame defaults to world axes and switches to the wall curve only on the curtain
            // wall tab.
            var frameKind = WCPFrameKind.WorldAxis;
            if (ActiveTabIndex == 0)
            {
                // Targets with no wall host drop out before counting. Panels from walls A and B
                // give two ids and keep world axes; panels all on wall A, even mixed with unhosted
                // ones, give one id and use A's location curve.
                var hostIds = targets.Select(GetHostWallId).Where(id => id != ElementId.InvalidElementId).Distinct().ToList();
                if (hostIds.Count == 1 && _doc.GetElement(hostIds[0]) is Wall hw && hw.Location is LocationCurve lc)
                {
                    wallCurve = lc.Curve;
                    frameKind = WCPFrameKind.WallCurve;
                }
            }

            // Pinned elements are unpinned only on the curtain wall tab. PanelSwap repeats the
            // same three conditions that ApplyCommand checks.
            return new WaveCurtainPanelExecuteOptions
            {
                Targets = targets,
                ParameterName = SelectedParameter,
                UnpinPinned = ActiveTabIndex == 0,
                PanelSwap = ActiveTabIndex == 0 && EnablePanelSwap && _swapPanelTypeId != ElementId.InvalidElementId,
                SwapTypeId = _swapPanelTypeId,
                SwapThreshold = SwapThreshold,
                FrameKind = frameKind,
                WallCurve = wallCurve,
                UAxisIsX = UAxis == "World X",
                RotationEnable = RotationEnable,
                IsSpiral = IsSpiralMode,
                RotationMaxRadians = MaxRotationDeg * Math.PI / 180.0,
                RotationFromCenter = RotationFromCenter,
                AmpFromCenter = AmpFromCenter,
                SpiralAlongU = SpiralAxis.StartsWith("Row"),
                SpiralPitchFeet = DCQUnitUtils.MmToFeet(SpiralPitchMm),
                SpiralRadiusFeet = DCQUnitUtils.MmToFeet(SpiralRadiusMm),
                SpiralPoints = new List<XYZ>(_spiralPoints),
                Wave = wave
            };
        }

        // ==================== Persist (settings panel) ====================
        private void ApplySettings(WaveCurtainPanelSettings s)
        {
            // Writes backing fields without raising change notifications. SwapThreshold is
            // clamped, while RotationMode, SpiralAxis and UAxis are mapped onto values present in
            // their option lists.
            _activeTabIndex = s.ActiveTabIndex;
            _selectByWall = s.WallSelectByWall;
            _enablePanelSwap = s.EnablePanelSwap;
            _swapThreshold = Math.Max(0.0, Math.Min(1.0, s.SwapThreshold));
            _selectedParameter = s.TargetParameter;
            _selectedScope = s.SelectedScope;
            _selectByType = s.SelectByType;
            _uAxis = s.UAxisIsX ? "World X" : "World Y";
            _rotationEnable = s.RotationEnable;
            // Anything other than "Spiral" becomes "Wave".
            _rotationMode = s.RotationMode == "Spiral" ? "Spiral" : "Wave";
            _maxRotationDeg = s.MaxRotationDeg;
            _rotationFromCenter = s.RotationFromCenter;
            _ampFromCenter = s.AmpFromCenter;
            // A null axis or one not starting with "Column" becomes the Row option, and
            // SpiralAlongU in BuildOptions tests for the "Row" prefix.
            _spiralAxis = s.SpiralAxis != null && s.SpiralAxis.StartsWith("Column") ? "Column (vertical — twist along V)" : "Row (horizontal — twist along U)";
            _spiralPitchMm = s.SpiralPitchMm;
            _spiralRadiusMm = s.SpiralRadiusMm;
            _selectedWaveMode = s.SelectedWaveMode;
            _frequencyMm = s.FrequencyMm;
            _waveAngleDeg = s.WaveAngleDeg;
            _phaseAlignment = s.PhaseAlignment;
            _waveNoise = s.WaveNoise;
            _randomSeed = s.RandomSeed;
            _useFalloff = s.UseFalloff;
            _falloffWaves = s.FalloffWaves;
            // Attractors, điểm xoắn, tường/panel/instance/type được chọn không persist.
        }

        /// <summary>
        /// Mirrors ApplySettings field for field, so a new persisted setting must be added to both.
        /// </summary>
        private WaveCurtainPanelSettings CaptureSettings() => new WaveCurtainPanelSettings
        {
            ActiveTabIndex = ActiveTabIndex,
            WallSelectByWall = IsSelectByWall,
            EnablePanelSwap = EnablePanelSwap,
            SwapThreshold = SwapThreshold,
            TargetParameter = SelectedParameter,
            SelectedScope = SelectedScope,
            SelectByType = SelectByType,
            UAxisIsX = UAxis == "World X",
            RotationEnable = RotationEnable,
            RotationMode = RotationMode,
            MaxRotationDeg = MaxRotationDeg,
            RotationFromCenter = RotationFromCenter,
            AmpFromCenter = AmpFromCenter,
            SpiralAxis = SpiralAxis,
            SpiralPitchMm = SpiralPitchMm,
            SpiralRadiusMm = SpiralRadiusMm,
            SelectedWaveMode = SelectedWaveMode,
            FrequencyMm = FrequencyMm,
            WaveAngleDeg = WaveAngleDeg,
            PhaseAlignment = PhaseAlignment,
            WaveNoise = WaveNoise,
            RandomSeed = RandomSeed,
            UseFalloff = UseFalloff,
            FalloffWaves = FalloffWaves
        };

        /// <summary>
        /// Saves the current settings once, so the next dialog opens with them.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            // A failed save is swallowed so that disposing never throws.
            try { AQSettingsManager.Save("WaveCurtainPanel", CaptureSettings()); } catch { }
        }
    }
}
