/*
 * Backs a WPF window that sets up wave-shaped louvers on a face the user picks in Revit. It keeps
 * the parameters the user edits, in millimetres, degrees and percent. It also recomputes the flags
 * and help texts that show or hide controls for the chosen wave mode, and reads and writes these
 * settings through AQSettingsManager. The user first picks a face, which stores its stable
 * reference and counts louvers already tied to it through WaveLouverEngine, then adds attractor
 * points or curve elements as the mode requires. OnExecuteCreate copies everything into a
 * WaveLouverExecuteOptions snapshot with lengths in feet and hands it to WaveLouverEngine.Execute
 * inside RaiseRevit, passing throttled progress and the final result back through the window's
 * dispatcher. The error callback clears the face or spline selection when the engine reports it
 * lost, and Dispose saves the settings once.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FenbeVel.WPF;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace FenbeVel
{
    /// <summary>
    /// Dispose is the only place settings are written, so choices made in the window carry over to
    /// the next load only if Dispose is called.
    /// </summary>
    public class WaveLouverViewModel : RevitViewModelBase, IDisposable
    {
        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        private readonly Window _window;
        private bool _isDisposed;
        /// <summary>
        /// Geometry from the last face pick. It is null until a pick and again after a FACE_LOST
        /// error, and the attractor, spline and create commands stay disabled while it is null.
        /// </summary>
        private Face _targetFace;
        /// <summary>
        /// Stable string form of the picked face reference. Existing louvers are counted and
        /// selected by it, and it is passed to the engine as StableReference.
        /// </summary>
        private string _faceStableRef;

        public ObservableCollection<string> WaveModeOptions { get; }
        public ObservableCollection<string> ReferenceDirectionOptions { get; }
        public ObservableCollection<string> DepthModeOptions { get; }

        private string _selectedWaveMode;
        public string SelectedWaveMode
        {
            get => _selectedWaveMode;
            set
            {
                // The mode flags below are expression-bodied and have no backing field, so each
                // one needs a change notification here. A new property that reads SelectedWaveMode
                // must be added to this list too. UpdateModeDescription runs first so the texts
                // already match the new mode when the flags change.
                if (SetProperty(ref _selectedWaveMode, value))
                {
                    UpdateModeDescription();
                    OnPropertyChanged(nameof(IsAttractorMode));
                    OnPropertyChanged(nameof(IsParabolaAttractorMode));
                    OnPropertyChanged(nameof(ShowAttractorPicker));
                    OnPropertyChanged(nameof(IsSplineMode));
                    OnPropertyChanged(nameof(IsSplineAttractorMode));
                    OnPropertyChanged(nameof(IsFalloffApplicable));
                    OnPropertyChanged(nameof(ShowFalloffControls));
                    OnPropertyChanged(nameof(IsPhaseApplicable));
                    OnPropertyChanged(nameof(IsPhaseRandomApplicable));
                    OnPropertyChanged(nameof(IsSeedApplicable));
                    OnPropertyChanged(nameof(ShowCoverageWarning));
                    OnPropertyChanged(nameof(CoverageWarningText));
                    OnPropertyChanged(nameof(ShowNoiseWarning));
                }
            }
        }

        private string _selectedReferenceDirection;
        public string SelectedReferenceDirection
        {
            get => _selectedReferenceDirection;
            set => SetProperty(ref _selectedReferenceDirection, value);
        }

        private string _selectedDepthMode;
        public string SelectedDepthMode
        {
            get => _selectedDepthMode;
            set => SetProperty(ref _selectedDepthMode, value);
        }

        private string _modeDescription;
        public string ModeDescription
        {
            get => _modeDescription;
            set => SetProperty(ref _modeDescription, value);
        }

        private string _modeDescriptionVi;
        public string ModeDescriptionVi
        {
            get => _modeDescriptionVi;
            set => SetProperty(ref _modeDescriptionVi, value);
        }

        private string _amplitudeNote;
        public string AmplitudeNote
        {
            get => _amplitudeNote;
            set => SetProperty(ref _amplitudeNote, value);
        }

        private string _frequencyNote;
        public string FrequencyNote
        {
            get => _frequencyNote;
            set => SetProperty(ref _frequencyNote, value);
        }

        private string _noiseNote;
        public string NoiseNote
        {
            get => _noiseNote;
            set => SetProperty(ref _noiseNote, value);
        }

        private string _amplitudeNoteVi;
        public string AmplitudeNoteVi
        {
            get => _amplitudeNoteVi;
            set => SetProperty(ref _amplitudeNoteVi, value);
        }

        private string _frequencyNoteVi;
        public string FrequencyNoteVi
        {
            get => _frequencyNoteVi;
            set => SetProperty(ref _frequencyNoteVi, value);
        }

        private string _noiseNoteVi;
        public string NoiseNoteVi
        {
            get => _noiseNoteVi;
            set => SetProperty(ref _noiseNoteVi, value);
        }

        private string _phaseNote;
        public string PhaseNote
        {
            get => _phaseNote;
            set => SetProperty(ref _phaseNote, value);
        }

        private string _phaseNoteVi;
        public string PhaseNoteVi
        {
            get => _phaseNoteVi;
            set => SetProperty(ref _phaseNoteVi, value);
        }

        private string _modeIllustration;
        public string ModeIllustration
        {
            get => _modeIllustration;
            set => SetProperty(ref _modeIllustration, value);
        }

        /// <summary>
        /// These flags compare against the exact option strings built in the constructor, so
        /// changing an option's text without changing it here leaves the flag false.
        /// </summary>
        public bool IsAttractorMode => SelectedWaveMode == "Attractor (Sin)";
        public bool IsParabolaAttractorMode => SelectedWaveMode == "Attractor (Parabol)";
        public bool ShowAttractorPicker => IsAttractorMode || IsParabolaAttractorMode;

        /// <summary>
        /// Contains makes this true for three modes: "Custom Profile (Spline)", "Spline Attractor
        /// (Sin)" and "Spline Attractor (Parabol)". The null-conditional returns false while no
        /// mode is set.
        /// </summary>
        public bool IsSplineMode => SelectedWaveMode?.Contains("Spline") == true;
        public bool IsSplineAttractorMode => SelectedWaveMode == "Spline Attractor (Sin)" || SelectedWaveMode == "Spline Attractor (Parabol)";

        /// <summary>
        /// Falloff applies to the four attractor modes, two point-based and two spline-based, and
        /// its controls show only when UseFalloff is also on.
        /// </summary>
        public bool IsFalloffApplicable => IsAttractorMode || IsParabolaAttractorMode || IsSplineAttractorMode;
        public bool ShowFalloffControls => IsFalloffApplicable && UseFalloff;
        /// <summary>
        /// Phase applies to Standard Sine and Random (Noise), but the random-phase toggle applies
        /// to Standard Sine only.
        /// </summary>
        public bool IsPhaseApplicable => SelectedWaveMode == "Standard Sine" || SelectedWaveMode == "Random (Noise)";
        public bool IsPhaseRandomApplicable => SelectedWaveMode == "Standard Sine";

        /// <summary>
        /// The 0.001 threshold treats tiny noise values as zero, so the warning shows only for real
        /// noise in one of the three spline modes.
        /// </summary>
        public bool ShowNoiseWarning => IsSplineMode && WaveNoise > 0.001;

        /// <summary>
        /// With the defaults (Thickness 20, Spacing 150), this is true as soon as the stepped
        /// profile is turned on.
        /// </summary>
        public bool ShowCoverageWarning => IsSteppedProfile && Thickness < Spacing;

        /// <summary>
        /// The seed matters whenever some randomness is in play. For example, Spline Attractor
        /// (Sin) with WaveNoise 5 gives true, while Custom Profile (Spline) with WaveNoise 5 gives
        /// false unless stepped or random phase is on.
        /// </summary>
        public bool IsSeedApplicable => SelectedWaveMode == "Random (Noise)" || IsSteppedProfile || IsPhaseRandom || (WaveNoise > 0.001 && SelectedWaveMode != "Custom Profile (Spline)");

        /// <summary>
        /// Worked example: Thickness 20 and Spacing 150 give a gap of 130 mm. Math.Max keeps the
        /// gap from going negative if the text is read when Thickness exceeds Spacing.
        /// </summary>
        public string CoverageWarningText => $"Thickness {Thickness:F0} mm < Spacing {Spacing:F0} mm. Mỗi thanh sẽ chừa khoảng hở khoảng {Math.Max(0, Spacing - Thickness):F0} mm. Nếu muốn phủ kín hơn, hãy tăng Thickness hoặc giảm Spacing.";
        /// <summary>
        /// When this is true, the CreateCommand predicate disables generation, so a stepped profile
        /// can only be built on a planar face.
        /// </summary>
        public bool ShowSteppedNonPlanarWarning => IsSteppedProfile && IsFaceSelected && !IsPlanarFace;

        /// <summary>
        /// Notifies the coverage warning, the seed flag and the non-planar warning, since all of
        /// them read this value.
        /// </summary>
        private bool _isSteppedProfile;
        public bool IsSteppedProfile
        {
            get => _isSteppedProfile;
            set
            {
                if (SetProperty(ref _isSteppedProfile, value))
                {
                    OnPropertyChanged(nameof(ShowCoverageWarning));
                    OnPropertyChanged(nameof(CoverageWarningText));
                    OnPropertyChanged(nameof(IsSeedApplicable));
                    OnPropertyChanged(nameof(ShowSteppedNonPlanarWarning));
                }
            }
        }

        private double _spacing;
        public double Spacing
        {
            get => _spacing;
            set
            {
                // The value is clamped before it is stored, so setting 0 or -5 stores 1 mm.
                // Thickness, BaseDepth and EndBaseDepth below are clamped the same way, to 0.1,
                // 0.1 and 0 respectively.
                if (SetProperty(ref _spacing, Math.Max(1, value)))
                {
                    OnPropertyChanged(nameof(ShowCoverageWarning));
                    OnPropertyChanged(nameof(CoverageWarningText));
                }
            }
        }

        private double _thickness;
        public double Thickness
        {
            get => _thickness;
            set
            {
                if (SetProperty(ref _thickness, Math.Max(0.1, value)))
                {
                    OnPropertyChanged(nameof(ShowCoverageWarning));
                    OnPropertyChanged(nameof(CoverageWarningText));
                }
            }
        }

        private double _baseDepth;
        public double BaseDepth
        {
            get => _baseDepth;
            set => SetProperty(ref _baseDepth, Math.Max(0.1, value));
        }

        private double _endBaseDepth;
        public double EndBaseDepth
        {
            get => _endBaseDepth;
            set => SetProperty(ref _endBaseDepth, Math.Max(0, value));
        }

        /// <summary>
        /// The amplitude change also notifies ShowNoiseWarning, which the UI may re-read.
        /// </summary>
        private double _amplitude;
        public double Amplitude
        {
            get => _amplitude;
            set
            {
                if (SetProperty(ref _amplitude, value))
                {
                    OnPropertyChanged(nameof(ShowNoiseWarning));
                }
            }
        }

        private double _waveNoise;
        public double WaveNoise
        {
            get => _waveNoise;
            set
            {
                // WaveNoise feeds two derived flags, so both get notified when it changes.
                if (SetProperty(ref _waveNoise, value))
                {
                    OnPropertyChanged(nameof(ShowNoiseWarning));
                    OnPropertyChanged(nameof(IsSeedApplicable));
                }
            }
        }

        /// <summary>
        /// Entered as a percent; OnExecuteCreate divides it by 100, so 50 is passed to the engine
        /// as 0.5.
        /// </summary>
        private double _phaseAlignment;
        public double PhaseAlignment
        {
            get => _phaseAlignment;
            set => SetProperty(ref _phaseAlignment, value);
        }

        private bool _isPhaseRandom;
        public bool IsPhaseRandom
        {
            get => _isPhaseRandom;
            set
            {
                if (SetProperty(ref _isPhaseRandom, value))
                {
                    OnPropertyChanged(nameof(IsSeedApplicable));
                }
            }
        }

        /// <summary>
        /// Starts at 1 and is overwritten by the saved settings in the constructor. OnRandomizeSeed
        /// only produces values of 1 or more.
        /// </summary>
        private int _randomSeed = 1;
        public int RandomSeed
        {
            get => _randomSeed;
            set => SetProperty(ref _randomSeed, value);
        }

        private double _frequency;
        public double Frequency
        {
            get => _frequency;
            set => SetProperty(ref _frequency, value);
        }

        private double _rotationAngle;
        public double RotationAngle
        {
            get => _rotationAngle;
            set => SetProperty(ref _rotationAngle, value);
        }

        private bool _useFalloff = true;
        public bool UseFalloff
        {
            get => _useFalloff;
            set
            {
                if (SetProperty(ref _useFalloff, value))
                {
                    OnPropertyChanged(nameof(ShowFalloffControls));
                }
            }
        }

        /// <summary>
        /// Clamped to the range 1 to 10, so 0 stores 1 and 12 stores 10.
        /// </summary>
        private double _falloffWaves = 3;
        public double FalloffWaves
        {
            get => _falloffWaves;
            set => SetProperty(ref _falloffWaves, Math.Max(1, Math.Min(10, value)));
        }

        private bool _useSplineFade = true;
        public bool UseSplineFade
        {
            get => _useSplineFade;
            set => SetProperty(ref _useSplineFade, value);
        }

        private bool _flipNormal;
        public bool FlipNormal { get => _flipNormal; set => SetProperty(ref _flipNormal, value); }

        /// <summary>
        /// Filled once in the constructor with every Material in the document, sorted by name. A
        /// null SelectedMaterial is passed to the engine as InvalidElementId.
        /// </summary>
        public ObservableCollection<Material> Materials { get; } = new ObservableCollection<Material>();
        private Material _selectedMaterial;
        public Material SelectedMaterial
        {
            get => _selectedMaterial;
            set => SetProperty(ref _selectedMaterial, value);
        }

        private bool _isSmartSync = true;
        public bool IsSmartSync
        {
            get => _isSmartSync;
            set => SetProperty(ref _isSmartSync, value);
        }

        /// <summary>
        /// Set by FindExistingElements. It must be above zero for SelectExistingLouversCommand to
        /// run.
        /// </summary>
        private int _existingCount;
        public int ExistingCount
        {
            get => _existingCount;
            set => SetProperty(ref _existingCount, value);
        }

        /// <summary>
        /// A plain type test on the cached face, false when no face is picked. Because this
        /// property has no setter, the pick and reset code raise its change notification by hand.
        /// </summary>
        public bool IsPlanarFace => _targetFace is PlanarFace;

        public bool IsReferenceDirectionEditable => IsPlanarFace;

        /// <summary>
        /// The same default text is restored when the face is lost during generation.
        /// </summary>
        private string _syncStatusText = "SELECT A FACE TO CHECK FOR EXISTING LOUVERS";
        public string SyncStatusText
        {
            get => _syncStatusText;
            set => SetProperty(ref _syncStatusText, value);
        }

        private string _faceSelectionStatus = "PLEASE SELECT FACE";
        public string FaceSelectionStatus
        {
            get => _faceSelectionStatus;
            set => SetProperty(ref _faceSelectionStatus, value);
        }

        /// <summary>
        /// The stepped non-planar warning reads this flag, so it is notified here.
        /// </summary>
        private bool _isFaceSelected;
        public bool IsFaceSelected
        {
            get => _isFaceSelected;
            set
            {
                if (SetProperty(ref _isFaceSelected, value))
                {
                    OnPropertyChanged(nameof(ShowSteppedNonPlanarWarning));
                }
            }
        }

        private string _attractorPointStatus = "PLEASE SELECT ATTRACTOR POINTS";
        public string AttractorPointStatus
        {
            get => _attractorPointStatus;
            set => SetProperty(ref _attractorPointStatus, value);
        }

        private bool _isAttractorSelected;
        public bool IsAttractorSelected
        {
            get => _isAttractorSelected;
            set => SetProperty(ref _isAttractorSelected, value);
        }

        private string _splineStatus = "PLEASE SELECT SPLINE CURVE";
        public string SplineStatus
        {
            get => _splineStatus;
            set => SetProperty(ref _splineStatus, value);
        }

        private bool _isSplineSelected;
        public bool IsSplineSelected
        {
            get => _isSplineSelected;
            set => SetProperty(ref _isSplineSelected, value);
        }

        /// <summary>
        /// Every CanExecute predicate set in the constructor includes !IsLoading, so all commands
        /// are disabled while a generation run is in progress.
        /// </summary>
        public ICommand PickSplineCommand { get; }
        public ICommand PickFaceCommand { get; }
        public ICommand PickAttractorCommand { get; }
        public ICommand ClearPointsCommand { get; }
        public ICommand ClearSplinesCommand { get; }
        public ICommand SelectExistingLouversCommand { get; }
        public ICommand SelectAllCommand { get; }
        public ICommand RandomizeSeedCommand { get; }
        public ICommand CreateCommand { get; }
        public ICommand CreateOffFilterCommand { get; }

        /// <summary>
        /// Starts at MinValue so the first progress report always passes the 120 ms throttle in
        /// OnExecuteCreate.
        /// </summary>
        private DateTime _lastProgressUiUpdateUtc = DateTime.MinValue;
        /// <summary>
        /// World coordinates taken from the pick's GlobalPoint. Points build up across picks with
        /// no duplicate check until ClearPointsCommand runs.
        /// </summary>
        private List<XYZ> _attractorPoints = new List<XYZ>();
        /// <summary>
        /// Parallel to _targetSplineElementIds. Both are appended and cleared together, and after a
        /// spline-mode run the geometry list is rebuilt from the ids.
        /// </summary>
        private readonly List<Curve> _targetSplines = new List<Curve>();
        private readonly List<ElementId> _targetSplineElementIds = new List<ElementId>();
        /// <summary>
        /// Identity unless the picked face belongs to an Instance, in which case it holds that
        /// instance's transform. It is passed to the engine with the face.
        /// </summary>
        private Transform _faceTransform = Transform.Identity;

        /// <summary>
        /// Order matters here. Option lists and materials are built first, then initial selections,
        /// then commands, then hard-coded defaults, and finally the saved settings overwrite all of
        /// them through the setters, so every clamp also applies to loaded values.
        /// </summary>
        public WaveLouverViewModel(UIDocument uidoc, Window window)
        {
            _uidoc = uidoc;
            _doc = uidoc.Document;
            _window = window;

            WaveModeOptions = new ObservableCollection<string> { "Standard Sine", "Attractor (Sin)", "Attractor (Parabol)", "Random (Noise)", "Custom Profile (Spline)", "Spline Attractor (Sin)", "Spline Attractor (Parabol)" };
            ReferenceDirectionOptions = new ObservableCollection<string> { "Face V", "Face U", "World Horizontal", "World Vertical" };
            DepthModeOptions = new ObservableCollection<string> { "Local Segment", "Global Reference" };

            // Material list for the picker, read once from the document and sorted by name.
            foreach (var mat in new FilteredElementCollector(_doc).OfClass(typeof(Material)).Cast<Material>().OrderBy(m => m.Name))
            {
                Materials.Add(mat);
            }

            // Index 1 is "Attractor (Sin)", index 3 is "World Vertical" and index 1 of the depth
            // options is "Global Reference". Setting the mode here already runs
            // UpdateModeDescription.
            SelectedWaveMode = WaveModeOptions[1];
            SelectedReferenceDirection = ReferenceDirectionOptions[3];
            SelectedDepthMode = DepthModeOptions[1];

            PickFaceCommand = new RelayCommand(OnPickFace, () => !IsLoading);
            PickAttractorCommand = new RelayCommand(OnPickAttractor, () => !IsLoading && _targetFace != null);
            PickSplineCommand = new RelayCommand(OnPickSpline, () => !IsLoading && _targetFace != null);
            ClearPointsCommand = new RelayCommand(OnClearPoints, () => !IsLoading && _attractorPoints.Any());
            ClearSplinesCommand = new RelayCommand(OnClearSplines, () => !IsLoading && _targetSplineElementIds.Any());
            SelectExistingLouversCommand = new RelayCommand(OnSelectExistingLouvers, () => !IsLoading && !string.IsNullOrEmpty(_faceStableRef) && ExistingCount > 0);
            SelectAllCommand = new RelayCommand(OnSelectAll, () => !IsLoading);
            RandomizeSeedCommand = new RelayCommand(OnRandomizeSeed, () => !IsLoading);
            CreateOffFilterCommand = new RelayCommand(OnCreateOffFilter, () => !IsLoading);
            // Generation needs a picked face. It also needs at least one point in the two
            // point-attractor modes and at least one curve in any of the three spline modes, and
            // it is blocked by the stepped non-planar warning. The spline attractor modes do not
            // require attractor points.
            CreateCommand = new RelayCommand(OnExecuteCreate, () =>
                !IsLoading && _targetFace != null &&
                ((!IsAttractorMode && !IsParabolaAttractorMode) || _attractorPoints.Any()) &&
                (!IsSplineMode || IsSplineSelected) && !ShowSteppedNonPlanarWarning);

            // Defaults are in millimetres except RotationAngle (degrees) and FalloffWaves (a
            // count). They stay in effect only as far as the loaded settings leave them.
            Spacing = 150;
            Thickness = 20;
            BaseDepth = 50;
            EndBaseDepth = 5;
            Amplitude = 100;
            Frequency = 1000;
            RotationAngle = 0;
            WaveNoise = 0;
            FalloffWaves = 3;
            IsSmartSync = true;

            // When Load returns null, a fresh WaveLouverSettings supplies the values, and they
            // still pass through the same setters and clamps.
            var savedSettings = AQSettingsManager.Load<WaveLouverSettings>("WaveLouver") ?? new WaveLouverSettings();
            // The saved mode name is mapped first so older names still select a current option.
            SelectedWaveMode = NormalizeLegacyWaveMode(savedSettings.SelectedWaveMode);
            SelectedReferenceDirection = savedSettings.SelectedReferenceDirection;
            SelectedDepthMode = savedSettings.SelectedDepthMode;
            Spacing = savedSettings.Spacing;
            Thickness = savedSettings.Thickness;
            BaseDepth = savedSettings.BaseDepth;
            EndBaseDepth = savedSettings.EndBaseDepth;
            Amplitude = savedSettings.Amplitude;
            Frequency = savedSettings.Frequency;
            RotationAngle = savedSettings.RotationAngle;
            WaveNoise = savedSettings.WaveNoise;
            PhaseAlignment = savedSettings.PhaseAlignment;
            IsPhaseRandom = savedSettings.IsPhaseRandom;
            FalloffWaves = savedSettings.FalloffWaves;
            UseFalloff = savedSettings.UseFalloff;
            UseSplineFade = savedSettings.UseSplineFade;
            FlipNormal = savedSettings.FlipNormal;
            IsSteppedProfile = savedSettings.IsSteppedProfile;
            RandomSeed = savedSettings.RandomSeed;
            IsSmartSync = savedSettings.IsSmartSync;
        }

        /// <summary>
        /// Maps two mode names that are not in WaveModeOptions to their current equivalents. Any
        /// other string, including null, passes through unchanged, so an unrecognised saved name
        /// leaves every mode flag false.
        /// </summary>
        private static string NormalizeLegacyWaveMode(string m)
        {
            switch (m)
            {
                case "Attractor (Multi-Point)": return "Attractor (Sin)";
                case "Spline Attractor (Line)": return "Spline Attractor (Sin)";
                default: return m;
            }
        }

        /// <summary>
        /// Refreshes the illustration path, the English and Vietnamese descriptions, and the
        /// per-parameter notes for SelectedWaveMode. PhaseNote and PhaseNoteVi are assigned only in
        /// the Standard Sine case, so other modes keep whatever phase text was last set.
        /// </summary>
        private void UpdateModeDescription()
        {
            // Images are looked up in a "WaveLouver" subfolder of the shared image folder.
            string basePath = Path.Combine(FenbeVel.DCQConstraint.Instance.ImageFolder, "WaveLouver");
            // Returns an empty string when the file is missing, so the illustration property never
            // holds a path to a file that does not exist.
            string TryPath(string fileName)
            {
                string p = Path.Combine(basePath, fileName);
                return File.Exists(p) ? p : string.Empty;
            }

            // The Sin and Parabol attractor modes share one image, and so do the two spline
            // attractor modes. An unknown mode gets no image.
            ModeIllustration = SelectedWaveMode switch
            {
                "Standard Sine" => TryPath("mode_sine.png"),
                "Attractor (Sin)" => TryPath("mode_attractor.png"),
                "Attractor (Parabol)" => TryPath("mode_attractor.png"),
                "Random (Noise)" => TryPath("mode_random.png"),
                "Custom Profile (Spline)" => TryPath("mode_spline_profile.png"),
                "Spline Attractor (Sin)" => TryPath("mode_spline_attractor.png"),
                "Spline Attractor (Parabol)" => TryPath("mode_spline_attractor.png"),
                _ => string.Empty
            };

            // The discard arm supplies a prompt text for a null or unknown mode.
            var (descEn, descVi) = SelectedWaveMode switch
            {
                "Standard Sine" => ("Rhythmic Wave: Rhythmic undulating distribution along both axes. Suitable for large wall surfaces to create a smooth, subtle sense of motion.", "Phân bổ sóng lượn đều đặn theo cả hai phương. Phù hợp cho các diện tường lớn, tạo cảm giác chuyển động mượt mà và tinh tế."),
                "Attractor (Sin)" => ("Wave Center: Peak protrusion at designated attractor points, radiating outward like ripples. Ideal for creating focal artistic points.", "Sóng nhô cao nhất tại các tâm điểm và giao thoa lan tỏa ra xung quanh. Phù hợp tạo điểm nhấn tập trung."),
                "Attractor (Parabol)" => ("Parabola Center: Peak at the attractor, falling off as a parabola to the base. Falloff Range = number of parabola waves radiating out.", "Đỉnh tại tâm Attractor, giảm dần theo parabol về đáy. Falloff Range = số sóng parabol lan ra xa."),
                "Random (Noise)" => ("Random Noise: Natural, unpredictable terrain-like variation. Creates organic textures resembling hand-carved wood or natural stone sculpture.", "Sóng ngẫu nhiên: Tạo bề mặt gồ ghề, nhấp nhô tự nhiên không theo quy luật. Mang diện mạo thô mộc như gỗ hoặc đá điêu khắc."),
                "Custom Profile (Spline)" => ("Free Profile: 100% reflects the shape of your hand-drawn Spline curve. Amplitude acts as a scale factor (100 = 1:1 scale).", "Phản ánh chính xác hình dáng uốn lượn của đường Spline bạn vẽ. Amplitude đóng vai trò là hệ số nhân tỷ lệ."),
                "Spline Attractor (Sin)" => ("Wave Flow: The Spline acts as the backbone or 'spine' of the wave. Amplitudes radiate outward along the curve's trajectory.", "Spline đóng vai trò là xương sống của sóng. Độ cao sóng sẽ lan tỏa dọc theo quỹ đạo của đường cong này."),
                "Spline Attractor (Parabol)" => ("Parabola Flow: each point on the Spline is a parabola vertex; protrusion falls off as a parabola moving away. Falloff Range = number of parabola waves.", "Mỗi điểm trên Spline là đỉnh parabol; độ nhô giảm theo parabol khi ra xa. Falloff Range = số sóng parabol."),
                _ => ("Select a wave rule to see detailed bilingual descriptions.", "Chọn một quy luật sóng để xem mô tả chi tiết.")
            };

            ModeDescription = descEn;
            ModeDescriptionVi = descVi;

            // The two parabola modes share one set of notes, and modes without their own case fall
            // to default.
            switch (SelectedWaveMode)
            {
                case "Standard Sine":
                    AmplitudeNote = "Maximum protrusion of the wave peaks above Center Base Depth.";
                    FrequencyNote = "Wavelength (cycle distance) running along the louver length (mm).";
                    NoiseNote = "Surface roughness. Random variation is controlled only by the Seed value.";
                    PhaseNote = "Rhythmic diagonal shift. Toggle RANDOM PHASE for organic jitter.";
                    AmplitudeNoteVi = "(Độ nhô cực đại của đỉnh sóng so với Center Base Depth)";
                    FrequencyNoteVi = "(Bước sóng (Wavelength) chạy dọc theo thanh louver)";
                    NoiseNoteVi = "(Độ gồ ghề bề mặt. Mẫu ngẫu nhiên chỉ đổi khi đổi giá trị SEED bên dưới)";
                    PhaseNoteVi = "(Độ lệch pha/chéo sóng. Bật RANDOM PHASE để xáo trộn ngẫu nhiên)";
                    break;
                case "Attractor (Sin)":
                    AmplitudeNote = "Additional protrusion above Center Base Depth at the attractor center.";
                    FrequencyNote = "Radius of each wave ripple ring from the attractor point.";
                    NoiseNote = "Adds roughness to the ripple interference pattern.";
                    AmplitudeNoteVi = "(Khoảng cách nhô thêm so với Center Base Depth tại tâm điểm)";
                    FrequencyNoteVi = "(Bán kính của mỗi vòng gợn sóng từ tâm)";
                    NoiseNoteVi = "(Thêm độ gồ ghề vào hoa văn giao thoa sóng)";
                    break;
                case "Attractor (Parabol)":
                case "Spline Attractor (Parabol)":
                    AmplitudeNote = "Peak protrusion at the parabola vertex (center/spline), above Center Base Depth.";
                    FrequencyNote = "Width of each parabola arch. Falloff Range = number of parabola waves radiating out.";
                    NoiseNote = "Adds roughness to the parabola pattern.";
                    AmplitudeNoteVi = "(Độ nhô tại đỉnh parabol (tâm/spline), so với Center Base Depth)";
                    FrequencyNoteVi = "(Bề rộng mỗi cung parabol. Falloff Range = số sóng parabol lan ra xa)";
                    NoiseNoteVi = "(Thêm độ gồ ghề cho mẫu parabol)";
                    break;
                case "Random (Noise)":
                    AmplitudeNote = "Maximum protrusion of the random terrain.";
                    FrequencyNote = "Scale of the terrain (Large value = smooth hills).";
                    NoiseNote = "Jaggedness/Detail level of the terrain surface (0% smooth).";
                    AmplitudeNoteVi = "(Độ nhô tối đa của địa hình ngẫu nhiên)";
                    FrequencyNoteVi = "(Kích thước đồi núi: Lớn = mượt, Nhỏ = dày đặc)";
                    NoiseNoteVi = "(Mức độ chi tiết/gồ ghề của bề mặt địa hình)";
                    break;
                case "Custom Profile (Spline)":
                    AmplitudeNote = "Scale factor for the Spline's deflection added on top of Base Depth (100 = 1:1).";
                    FrequencyNote = "Stretch factor along the louver's sweep path.";
                    NoiseNote = "Distorts the custom Spline profile with noise.";
                    AmplitudeNoteVi = "(Hệ số tỷ lệ của độ lệch Spline cộng thêm vào Base Depth)";
                    FrequencyNoteVi = "(Hệ số co giãn dọc theo hướng quét của thanh louver)";
                    NoiseNoteVi = "(Biến dạng hình dáng Spline tùy chỉnh bằng nhiễu ngẫu nhiên)";
                    break;
                case "Spline Attractor (Sin)":
                    AmplitudeNote = "Additional protrusion above Center Base Depth along the Spline center-line.";
                    FrequencyNote = "Wave frequency echoing outward from the Spline.";
                    NoiseNote = "Adds roughness to the Spline-based wave flow.";
                    AmplitudeNoteVi = "(Khoảng cách nhô thêm so với Center Base Depth dọc theo đường tâm Spline)";
                    FrequencyNoteVi = "(Tần số sóng lan tỏa ra ngoài từ đường Spline)";
                    NoiseNoteVi = "(Thêm độ gồ ghề vào dòng chảy sóng theo Spline)";
                    break;
                default:
                    AmplitudeNote = "Additional protrusion above Center Base Depth.";
                    FrequencyNote = "Cycle spacing along the surface.";
                    NoiseNote = "Surface roughness level.";
                    AmplitudeNoteVi = "(Khoảng cách nhô thêm so với Center Base Depth)";
                    FrequencyNoteVi = "(Khoảng cách giữa các nhịp sóng)";
                    NoiseNoteVi = "(Mức độ gồ ghề bề mặt)";
                    break;
            }
        }

        /// <summary>
        /// Lets the user pick a face in Revit, caches its geometry, owning transform and stable
        /// reference, then refreshes the existing-louver count. Cancelling the pick is ignored, and
        /// other errors are logged without a message to the user.
        /// </summary>
        private void OnPickFace()
        {
            try
            {
                var ref1 = _uidoc.Selection.PickObject(ObjectType.Face, "Select a flat face (can be a Split Face region) to generate Louvers");
                var element = _doc.GetElement(ref1);
                // Reset first so a pick on an element that is not an Instance does not keep the
                // previous face's transform.
                _faceTransform = Transform.Identity;
                if (element is Instance inst) _faceTransform = inst.GetTransform();
                var geomObj = element.GetGeometryObjectFromReference(ref1);
                _targetFace = geomObj as Face;
                _faceStableRef = ref1.ConvertToStableRepresentation(_doc);
                string typeNote = "";
                if (_targetFace != null)
                {
                    // Marks the status when the face has split regions, checked through either
                    // HasRegions or a non-empty GetRegions result.
                    if (_targetFace.HasRegions || (_targetFace.GetRegions() != null && _targetFace.GetRegions().Count > 0))
                        typeNote = " (Split Face Region)";
                }
                FaceSelectionStatus = $"SELECTED: {element.Name.ToUpper()}{typeNote}";
                IsFaceSelected = true;
                // These computed properties read _targetFace, which has no notifying setter, so
                // they are raised by hand.
                OnPropertyChanged(nameof(IsPlanarFace));
                OnPropertyChanged(nameof(IsReferenceDirectionEditable));
                OnPropertyChanged(nameof(ShowSteppedNonPlanarWarning));
                FindExistingElements();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception ex) { AQLogger.ErrorSilent("WaveLouver.OnPickFace failed", ex); }
        }

        /// <summary>
        /// Does nothing when no face has been picked, so ExistingCount and SyncStatusText keep
        /// their previous values in that case.
        /// </summary>
        private void FindExistingElements()
        {
            if (!string.IsNullOrEmpty(_faceStableRef))
            {
                ExistingCount = WaveLouverEngine.CountExistingLouvers(_doc, _faceStableRef);
                SyncStatusText = ExistingCount > 0
                    ? $"FOUND: {ExistingCount} EXISTING LOUVERS - Will be replaced on Generate"
                    : "NO EXISTING LOUVERS ON THIS FACE";
            }
        }

        /// <summary>
        /// Replaces the current Revit selection with the louvers recorded against the picked face's
        /// stable reference.
        /// </summary>
        private void OnSelectExistingLouvers()
        {
            if (string.IsNullOrEmpty(_faceStableRef))
            {
                StatusText = "SELECT A FACE FIRST.";
                return;
            }
            var ids = WaveLouverEngine.GetExistingLouverIds(_doc, _faceStableRef);
            if (!ids.Any())
            {
                StatusText = "NO EXISTING LOUVERS TO SELECT.";
                return;
            }
            _uidoc.Selection.SetElementIds(ids);
            StatusText = $"SELECTED {ids.Count} EXISTING LOUVER(S).";
        }

        /// <summary>
        /// Selects every wave louver the engine finds in the whole project, not only those on the
        /// picked face.
        /// </summary>
        private void OnSelectAll()
        {
            var ids = WaveLouverEngine.GetAllLouverIds(_doc);
            if (!ids.Any())
            {
                StatusText = "NO WAVE LOUVERS FOUND IN PROJECT.";
                return;
            }
            _uidoc.Selection.SetElementIds(ids);
            StatusText = $"SELECTED {ids.Count} TOTAL WAVE LOUVER(S).";
        }

        /// <summary>
        /// The filter is built against the active document and active graphical view taken from the
        /// callback's app, not from _doc. The result message is posted back through the window
        /// dispatcher, while the error callback sets StatusText directly.
        /// </summary>
        private void OnCreateOffFilter()
        {
            StatusText = "CREATING FILTER...";
            RaiseRevit(app =>
            {
                var uidoc = app.ActiveUIDocument;
                string msg = AQVisibilityFilterUtils.CreateAndApplyOffFilter(uidoc.Document, uidoc.ActiveGraphicalView, "WaveLouver");
                _window.Dispatcher.BeginInvoke(new Action(() => { StatusText = msg; }));
            }, ex => { StatusText = "FILTER ERROR: " + ex.Message; });
        }

        /// <summary>
        /// Each call adds exactly one point, so the command is run once per attractor. The point
        /// can lie on any element, not only the picked face.
        /// </summary>
        private void OnPickAttractor()
        {
            try
            {
                var ref1 = _uidoc.Selection.PickObject(ObjectType.PointOnElement, "Click to add next attractor point...");
                var xyz = ref1.GlobalPoint;
                _attractorPoints.Add(xyz);
                AttractorPointStatus = $"SELECTED: {_attractorPoints.Count} POINT(S)";
                IsAttractorSelected = true;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception ex) { AQLogger.ErrorSilent("WaveLouver.OnPickAttractor failed", ex); }
        }

        /// <summary>
        /// Accepts any CurveElement and silently ignores picks of other element types. A curve
        /// already in the list is not added again; only the status text changes.
        /// </summary>
        private void OnPickSpline()
        {
            try
            {
                var ref1 = _uidoc.Selection.PickObject(ObjectType.Element, "Select a Spline curve (Model or Detail Curve)...");
                var element = _doc.GetElement(ref1);
                if (element is CurveElement curveElem)
                {
                    var splineId = curveElem.Id;

                    if (_targetSplineElementIds.Contains(splineId))
                    {
                        SplineStatus = $"ALREADY SELECTED: {_targetSplineElementIds.Count} SPLINE(S)";
                        IsSplineSelected = _targetSplineElementIds.Any();
                        return;
                    }

                    // Geometry and id are added together to keep the two lists index-aligned.
                    _targetSplines.Add(curveElem.GeometryCurve);
                    _targetSplineElementIds.Add(splineId);

                    SplineStatus = $"SELECTED: {_targetSplineElementIds.Count} SPLINE(S)";
                    IsSplineSelected = true;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception ex) { AQLogger.ErrorSilent("WaveLouver.OnPickSpline failed", ex); }
        }

        /// <summary>
        /// Clears only the points. The face and curve selections are left as they are.
        /// </summary>
        private void OnClearPoints()
        {
            _attractorPoints.Clear();
            AttractorPointStatus = "PLEASE SELECT ATTRACTOR POINTS";
            IsAttractorSelected = false;
        }

        /// <summary>
        /// Both parallel lists are cleared together.
        /// </summary>
        private void OnClearSplines()
        {
            _targetSplines.Clear();
            _targetSplineElementIds.Clear();
            SplineStatus = "PLEASE SELECT SPLINE CURVE";
            IsSplineSelected = false;
        }

        private void OnRandomizeSeed()
        {
            // Next's upper bound is exclusive, so the seed falls between 1 and int.MaxValue - 1.
            RandomSeed = new System.Random().Next(1, int.MaxValue);
        }

        /// <summary>
        /// Setting IsLoading first disables every command until the final dispatcher update or the
        /// error callback clears it.
        /// </summary>
        private void OnExecuteCreate()
        {
            IsLoading = true;
            StatusText = "INITIALIZING...";
            ProgressValue = 0;

            // A snapshot of the current settings. Lengths are converted from mm to feet and
            // rotation from degrees to radians, so 90 becomes about 1.5708. The point and curve
            // lists are copied so later picks or clears do not change what the engine receives,
            // while the Face object itself is passed as is.
            var options = new WaveLouverExecuteOptions
            {
                SpacingFeet = DCQUnitUtils.MmToFeet(Spacing),
                ThicknessFeet = DCQUnitUtils.MmToFeet(Thickness),
                BaseDepthFeet = DCQUnitUtils.MmToFeet(BaseDepth),
                EndBaseDepthFeet = DCQUnitUtils.MmToFeet(EndBaseDepth),
                AmplitudeFeet = DCQUnitUtils.MmToFeet(Amplitude),
                FrequencyFeet = DCQUnitUtils.MmToFeet(Frequency),
                RotationRadians = RotationAngle * Math.PI / 180.0,
                Mode = SelectedWaveMode,
                ReferenceDirection = SelectedReferenceDirection,
                DepthMode = SelectedDepthMode,
                UseFalloff = UseFalloff,
                FalloffWaves = FalloffWaves,
                NoiseAmount = WaveNoise,
                Attractors = new List<XYZ>(_attractorPoints),
                Phase = PhaseAlignment / 100.0,
                IsPhaseRandom = IsPhaseRandom,
                RandomSeed = RandomSeed,
                IsSmartSync = IsSmartSync,
                StableReference = _faceStableRef,
                FlipNormal = FlipNormal,
                MaterialId = SelectedMaterial?.Id ?? ElementId.InvalidElementId,
                UseSplineFade = UseSplineFade,
                Face = _targetFace,
                Splines = new List<Curve>(_targetSplines),
                SplineElementIds = new List<ElementId>(_targetSplineElementIds),
                FaceTransform = _faceTransform,
                IsSplineMode = IsSplineMode,
                IsSteppedProfile = IsSteppedProfile
            };

            // Assigned inside the RaiseRevit callback and read by the final dispatcher update
            // queued after it.
            WaveLouverResult executeResult = null;

            RaiseRevit(
                app =>
                {
                    // Progress reports are forwarded only when progress reaches 100 or at least
                    // 120 ms have passed since the last forwarded one. For reports at 0, 50 and
                    // 130 ms, the first and third reach the UI and the second is dropped.
                    executeResult = WaveLouverEngine.Execute(_doc, options, (progress, message) =>
                    {
                        var now = DateTime.UtcNow;
                        if (!(progress >= 100 || (now - _lastProgressUiUpdateUtc).TotalMilliseconds >= 120))
                            return;
                        _lastProgressUiUpdateUtc = now;
                        _window.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            ProgressValue = progress;
                            StatusText = message;
                        }), DispatcherPriority.Background);
                    });

                    // After a spline-mode run, curve geometry is re-read from the stored element
                    // ids and swapped in on the dispatcher, so _targetSplines follows the elements
                    // rather than the copies taken before the run.
                    if (options.IsSplineMode)
                    {
                        var resolvedSplines = WaveLouverEngine.ResolveSplines(_doc, options.SplineElementIds);
                        _window.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            _targetSplines.Clear();
                            _targetSplines.AddRange(resolvedSplines);
                        }), DispatcherPriority.Background);
                    }

                    // Queued after the spline swap at the same dispatcher priority, so it runs
                    // after it. It re-enables the commands, shows the engine's count and summary,
                    // and recounts louvers on the face.
                    _window.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        IsLoading = false;
                        ProgressValue = 100;
                        ItemCount = executeResult.SuccessCount;
                        StatusText = executeResult.Summary;
                        FindExistingElements();
                    }), DispatcherPriority.Background);
                },
                ex =>
                {
                    // The engine's lost-geometry cases are matched by the exact messages FACE_LOST
                    // and SPLINE_LOST on an InvalidOperationException, so both sides must use the
                    // same text.
                    AQLogger.Error("WaveLouver.Execute failed", ex);
                    // Clears all face-related state, including the stable reference and count, but
                    // keeps attractor points and curves, so the user only has to pick the face
                    // again.
                    if (ex is InvalidOperationException ioe && ioe.Message == "FACE_LOST")
                    {
                        System.Windows.MessageBox.Show("The selected surface has been modified or deleted. Please Pick Face again.", "Surface Lost", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        IsLoading = false;
                        StatusText = "IDLE";
                        FaceSelectionStatus = "PLEASE SELECT FACE";
                        IsFaceSelected = false;
                        _targetFace = null;
                        OnPropertyChanged(nameof(IsPlanarFace));
                        OnPropertyChanged(nameof(IsReferenceDirectionEditable));
                        OnPropertyChanged(nameof(ShowSteppedNonPlanarWarning));
                        _faceStableRef = null;
                        ExistingCount = 0;
                        SyncStatusText = "SELECT A FACE TO CHECK FOR EXISTING LOUVERS";
                        ProgressValue = 0;
                    }
                    else if (ex is InvalidOperationException ioe2 && ioe2.Message == "SPLINE_LOST")
                    {
                        // Clears both parallel curve lists so the spline-mode requirement in
                        // CreateCommand disables generation until a new curve is picked.
                        System.Windows.MessageBox.Show("The selected spline set has been modified or deleted. Please Pick Spline again.", "Spline Lost", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        IsLoading = false;
                        StatusText = "IDLE";
                        SplineStatus = "PLEASE SELECT SPLINE CURVE";
                        IsSplineSelected = false;
                        _targetSplines.Clear();
                        _targetSplineElementIds.Clear();
                        ProgressValue = 0;
                    }
                    else
                    {
                        // Any other failure leaves every selection intact and shows the message in
                        // the status line.
                        StatusText = "ERROR: " + ex.Message;
                        IsLoading = false;
                        ProgressValue = 0;
                    }
                });
        }

        /// <summary>
        /// The _isDisposed guard makes later calls do nothing, so settings are saved only once. A
        /// failed save is logged, and the caches are still cleared afterwards.
        /// </summary>
        public void Dispose()
        {
            if (!_isDisposed)
            {
                _isDisposed = true;
                try
                {
                    // Saved under the same "WaveLouver" key the constructor loads from, with
                    // values in the units the UI uses (mm, degrees, percent).
                    AQSettingsManager.Save<WaveLouverSettings>("WaveLouver", new WaveLouverSettings
                    {
                        SelectedWaveMode = this.SelectedWaveMode,
                        SelectedReferenceDirection = this.SelectedReferenceDirection,
                        SelectedDepthMode = this.SelectedDepthMode,
                        Spacing = this.Spacing,
                        Thickness = this.Thickness,
                        BaseDepth = this.BaseDepth,
                        EndBaseDepth = this.EndBaseDepth,
                        Amplitude = this.Amplitude,
                        Frequency = this.Frequency,
                        RotationAngle = this.RotationAngle,
                        WaveNoise = this.WaveNoise,
                        PhaseAlignment = this.PhaseAlignment,
                        IsPhaseRandom = this.IsPhaseRandom,
                        FalloffWaves = this.FalloffWaves,
                        UseFalloff = this.UseFalloff,
                        UseSplineFade = this.UseSplineFade,
                        FlipNormal = this.FlipNormal,
                        IsSteppedProfile = this.IsSteppedProfile,
                        RandomSeed = this.RandomSeed,
                        IsSmartSync = this.IsSmartSync
                    });
                }
                catch (Exception ex) { AQLogger.ErrorSilent("WaveLouverViewModel.SaveSettings", ex); }
                _attractorPoints?.Clear();
                _targetFace = null;
                _targetSplines.Clear();
                _targetSplineElementIds.Clear();
            }
        }
    }
}
