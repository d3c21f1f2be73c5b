/*
 * Drives a Revit paint tool. It scans the current selection into paintable elements with
 * bounding-box centroids, builds a weighted palette of materials, and assigns each element a
 * palette slot through the chosen pattern mode. Selection changes are debounced by a timer into
 * ScanSelection. Each setting change then re-runs UpdatePreview to count how many elements each
 * material would get. ExecutePaint repeats that assignment with snapshotted settings inside the
 * work given to RaiseRevit and paints faces in batched transactions. Auto-create mode makes
 * lightness variants of a base material and swaps them into the palette; settings are saved per
 * project on Dispose.
 */
using FenbeVel.WPF;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;

namespace FenbeVel;

// ============================================================================
// PaintALLViewModel
// ============================================================================
public class PaintALLViewModel : RevitViewModelBase, IDisposable
{
    /// <summary>
    /// Source of the selection and pick calls; _doc is its document and the target of every
    /// transaction here.
    /// </summary>
    private readonly UIDocument      _uidoc;
    private readonly Document        _doc;
    /// <summary>
    /// Supplies the Dispatcher that brings results from the RaiseRevit work back onto the UI
    /// thread.
    /// </summary>
    private readonly PaintALLWindow  _window;
    /// <summary>
    /// Debounces SelectionChanged: each request restarts the 250 ms interval, so a burst of
    /// selection changes produces a single scan 250 ms after the last one.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer;
    /// <summary>
    /// Set once by Dispose; the refresh paths check it so no scan is requested after the window has
    /// closed.
    /// </summary>
    private bool                     _isDisposed;

    // -------------------------------------------------------------------------
    // Rendering state
    // -------------------------------------------------------------------------

    private List<(ElementId id, Element el, XYZ centroid)> _scannedElements = new();

    // -------------------------------------------------------------------------
    // Active 3D view (cached on construction)
    // -------------------------------------------------------------------------
    private View3D? _view3d;

    // -------------------------------------------------------------------------
    // Settings persistence — project-specific so each Revit project keeps its
    // own palette/pattern configuration independently.
    // -------------------------------------------------------------------------
    private readonly string _settingsKey;

    /// <summary>
    /// Derives the settings key from the project information's UniqueId, keeping only letters,
    /// digits and hyphens, so an id such as a1-b.2 becomes PaintALL_a1-b2. When the id can't be
    /// read, is blank, or keeps no characters, the shared key PaintALL is used, and projects in
    /// that state share one configuration.
    /// </summary>
    private static string BuildSettingsKey(Document doc)
    {
        string? guid = null;
        try { guid = doc?.ProjectInformation?.UniqueId; }
        catch { /* ignore — fall back to legacy shared key */ }

        if (string.IsNullOrWhiteSpace(guid)) return "PaintALL";

        string safe = new string(guid.Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray());
        return string.IsNullOrEmpty(safe) ? "PaintALL" : "PaintALL_" + safe;
    }

    /// <summary>
    /// Applies saved settings through the public setters, so every value gets the same clamping as
    /// user input (a stored WavelengthMm of 10 becomes 50). Mode and axis are taken only when they
    /// match a known option. AllMaterials must already be loaded, because palette entries are
    /// stored by name and resolved against it here.
    /// </summary>
    private void RestoreSettings()
    {
        var s = AQSettingsManager.Load<PaintALLSettings>(_settingsKey);
        // No saved settings under this key: every field keeps its default.
        if (s == null) return;

        if (!string.IsNullOrWhiteSpace(s.SelectedModeName)
            && ModeOptions.Contains(s.SelectedModeName))
            SelectedModeName = s.SelectedModeName;
        if (s.SelectedAxisName == "X" || s.SelectedAxisName == "Y" || s.SelectedAxisName == "Z")
            SelectedAxisName = s.SelectedAxisName;

        // Use property setters (trigger UpdatePreview — safe at construction time).
        WavelengthMm       = s.WavelengthMm;
        Phase              = s.Phase;
        NoiseAmount        = s.NoiseAmount;
        RandomSeed         = s.RandomSeed;
        UseFalloff         = s.UseFalloff;
        FalloffWaves       = s.FalloffWaves;
        StripeWidth        = s.StripeWidth;
        SortAscending      = s.SortAscending;
        SkipAlreadyPainted = s.SkipAlreadyPainted;

        // A missing or empty saved palette leaves Palette as it is, after the scalar settings
        // above have already been applied.
        if (s.Palette == null || s.Palette.Count == 0) return;

        // Match persisted names to the loaded material library.
        // For duplicate display names, keep the first matching material.
        var materialByName = AllMaterials
            .GroupBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var item in s.Palette)
        {
            // Names that match no material in the project are dropped silently, so a renamed or
            // deleted material disappears from the restored palette.
            if (string.IsNullOrWhiteSpace(item?.MaterialName)) continue;
            if (!materialByName.TryGetValue(item.MaterialName, out var mat)) continue;

            // Skip if this exact material element is already in the palette.
            if (Palette.Any(e => e.Material?.Id == mat.Id)) continue;

            // Each Add raises Palette.CollectionChanged, which recomputes weight percentages,
            // thresholds and the preview.
            Palette.Add(new PaintMaterialEntry { Material = mat, Weight = item.Weight });
        }
    }

    /// <summary>
    /// Saves the current settings under the project key. Palette entries are stored by material
    /// name and weight, not by ElementId, which is why RestoreSettings matches them by name;
    /// entries without a Material are left out.
    /// </summary>
    private void SaveSettings()
    {
        var s = new PaintALLSettings
        {
            SelectedModeName   = SelectedModeName,
            SelectedAxisName   = SelectedAxisName,
            WavelengthMm       = WavelengthMm,
            Phase              = Phase,
            NoiseAmount        = NoiseAmount,
            RandomSeed         = RandomSeed,
            UseFalloff         = UseFalloff,
            FalloffWaves       = FalloffWaves,
            StripeWidth        = StripeWidth,
            SortAscending      = SortAscending,
            SkipAlreadyPainted = SkipAlreadyPainted,
            Palette = Palette
                .Where(e => e.Material != null)
                .Select(e => new PaintPaletteItemSetting
                {
                    MaterialName = e.Material.Name,
                    Weight       = e.Weight
                })
                .ToList()
        };
        AQSettingsManager.Save(_settingsKey, s);
    }

    /// <summary>
    /// Every Material in the document, ordered by name and replaced as a whole by LoadMaterials;
    /// the setter notifies bindings so pickers refresh after auto-create adds materials.
    /// </summary>
    private List<Material> _allMaterials = new();
    public  List<Material> AllMaterials
    {
        get => _allMaterials;
        private set
        {
            _allMaterials = value;
            OnPropertyChanged(nameof(AllMaterials));
        }
    }

    /// <summary>
    /// Order matters: ComputeThresholds accumulates weights in this order, so reordering entries
    /// (the window supports drag and drop) changes which elements get which material.
    /// </summary>
    public ObservableCollection<PaintMaterialEntry> Palette { get; } = new();

    private Material? _materialToAdd;
    public  Material? MaterialToAdd
    {
        get => _materialToAdd;
        set => SetProperty(ref _materialToAdd, value);
    }

    /// <summary>
    /// Kept equal to Palette.Count &gt; 0 by the CollectionChanged handler in the constructor.
    /// </summary>
    private bool _hasPalette;
    public  bool HasPalette
    {
        get => _hasPalette;
        private set => SetProperty(ref _hasPalette, value);
    }

    /// <summary>
    /// Switches between the manual palette editor and the auto-create panel; both Show properties
    /// derive from it, so both are notified only when the value actually changes.
    /// </summary>
    private bool _isAutoCreateMode;
    public  bool IsAutoCreateMode
    {
        get => _isAutoCreateMode;
        set
        {
            if (!SetProperty(ref _isAutoCreateMode, value)) return;
            OnPropertyChanged(nameof(ShowManualPalette));
            OnPropertyChanged(nameof(ShowAutoCreatePanel));
        }
    }

    public bool ShowManualPalette    => !_isAutoCreateMode;
    public bool ShowAutoCreatePanel  =>  _isAutoCreateMode;

    private Material? _autoBaseMaterial;
    public  Material? AutoBaseMaterial
    {
        get => _autoBaseMaterial;
        set { if (SetProperty(ref _autoBaseMaterial, value)) UpdateAutoCreatePreview(); }
    }

    /// <summary>
    /// Passed through SanitizeCode; null, or a value that sanitizes to empty, falls back to P, so
    /// _autoCode is never empty and CanGenerate turns only on the base material.
    /// </summary>
    private string _autoCode = "P";
    public  string AutoCode
    {
        get => _autoCode;
        set
        {
            var clean = AQMaterialCreatorEngine.SanitizeCode(value ?? "P");
            if (SetProperty(ref _autoCode,
                string.IsNullOrEmpty(clean) ? "P" : clean))
                UpdateAutoCreatePreview();
        }
    }

    /// <summary>
    /// Clamped to 2–12 variants, so setting 20 stores 12; a real change regenerates the preview
    /// swatches.
    /// </summary>
    private int _autoCount = 5;
    public  int AutoCount
    {
        get => _autoCount;
        set { if (SetProperty(ref _autoCount, Math.Max(2, Math.Min(12, value)))) UpdateAutoCreatePreview(); }
    }

    /// <summary>
    /// Lightness spread in percent, clamped to 5–90 and handed to the generator as a fraction (40
    /// becomes 0.4).
    /// </summary>
    private double _autoLightRange = 40.0;
    public  double AutoLightRange
    {
        get => _autoLightRange;
        set { if (SetProperty(ref _autoLightRange, Math.Max(5.0, Math.Min(90.0, value)))) UpdateAutoCreatePreview(); }
    }

    /// <summary>
    /// Display strings for the variation choice; SelectedVariationMode maps them back by exact
    /// text, so renaming one here also means changing that switch.
    /// </summary>
    public static IReadOnlyList<string> VariationModeOptions { get; } = new[]
    {
        "Darker → Lighter",
        "Centered on Base",
        "Lighter → Darker",
    };

    private string _autoVariationMode = "Darker → Lighter";
    public  string AutoVariationMode
    {
        get => _autoVariationMode;
        set { if (SetProperty(ref _autoVariationMode, value)) UpdateAutoCreatePreview(); }
    }

    /// <summary>
    /// Any text other than the two listed, including the default, maps to DarkerToLighter.
    /// </summary>
    private ColorVariationMode SelectedVariationMode => _autoVariationMode switch
    {
        "Centered on Base"   => ColorVariationMode.CenteredOnBase,
        "Lighter → Darker"   => ColorVariationMode.LighterToDarker,
        _                    => ColorVariationMode.DarkerToLighter,
    };

    /// <summary>
    /// Regenerated by UpdateAutoCreatePreview; ExecuteGenerateMaterials creates exactly these names
    /// and colors and writes each creation result back into its preview.
    /// </summary>
    public ObservableCollection<MaterialVariantPreview> AutoCreatePreviews { get; } = new();

    private bool _overwriteExisting = true;
    public  bool OverwriteExisting
    {
        get => _overwriteExisting;
        set => SetProperty(ref _overwriteExisting, value);
    }

    /// <summary>
    /// Has no backing field, so UpdateAutoCreatePreview raises its change and requeries commands to
    /// refresh the Generate button.
    /// </summary>
    public bool CanGenerate => _autoBaseMaterial != null && !string.IsNullOrEmpty(_autoCode);

    private string _selectionSummary = "Select elements in Revit";
    public  string SelectionSummary
    {
        get => _selectionSummary;
        private set => SetProperty(ref _selectionSummary, value);
    }

    /// <summary>
    /// True when the last scan found at least one paintable element; gates the Paint and Clear
    /// commands.
    /// </summary>
    private bool _hasSelection;
    public  bool HasSelection
    {
        get => _hasSelection;
        private set => SetProperty(ref _hasSelection, value);
    }

    // -------------------------------------------------------------------------
    // Pattern mode
    // -------------------------------------------------------------------------

    public static IReadOnlyList<string> ModeOptions { get; } = new[]
    {
        "Sine Wave",
        "Noise (Perlin)",
        "Attractor",
        "Spline Attractor",
        "Sequential",
        "Random",
        "Gradient Linear",
    };

    /// <summary>
    /// Stored as display text and translated by SelectedMode; a change notifies every Show
    /// property, since they all depend on the mode, and refreshes the preview.
    /// </summary>
    private string _selectedModeName = "Sine Wave";
    public  string SelectedModeName
    {
        get => _selectedModeName;
        set
        {
            if (SetProperty(ref _selectedModeName, value))
            {
                NotifyModeVisibility();
                UpdatePreview();
            }
        }
    }

    /// <summary>
    /// Any unlisted text, including Sine Wave, maps to Wavelength.
    /// </summary>
    private PaintPatternMode SelectedMode => _selectedModeName switch
    {
        "Noise (Perlin)"    => PaintPatternMode.Noise,
        "Attractor"         => PaintPatternMode.Attractor,
        "Spline Attractor"  => PaintPatternMode.SplineAttractor,
        "Sequential"        => PaintPatternMode.Sequential,
        "Random"            => PaintPatternMode.Random,
        "Gradient Linear"   => PaintPatternMode.Gradient,
        _                   => PaintPatternMode.Wavelength,
    };

    // -------------------------------------------------------------------------
    // Notify visibility bindings for the conditional settings panel
    // -------------------------------------------------------------------------

    public bool ShowAxisOptions =>
        SelectedMode == PaintPatternMode.Wavelength ||
        SelectedMode == PaintPatternMode.Sequential  ||
        SelectedMode == PaintPatternMode.Gradient;

    public bool ShowWavelengthOptions =>
        SelectedMode == PaintPatternMode.Wavelength      ||
        SelectedMode == PaintPatternMode.Attractor       ||
        SelectedMode == PaintPatternMode.SplineAttractor;

    public bool ShowPhaseOptions  => SelectedMode == PaintPatternMode.Wavelength;

    public bool ShowNoiseOptions  =>
        SelectedMode == PaintPatternMode.Wavelength ||
        SelectedMode == PaintPatternMode.Noise;

    public bool ShowSeedOptions   =>
        SelectedMode == PaintPatternMode.Noise ||
        SelectedMode == PaintPatternMode.Random;

    public bool ShowFalloffOptions =>
        SelectedMode == PaintPatternMode.Attractor ||
        SelectedMode == PaintPatternMode.SplineAttractor;

    public bool ShowAttractorPicker =>
        SelectedMode == PaintPatternMode.Attractor;

    public bool ShowSplinePicker =>
        SelectedMode == PaintPatternMode.SplineAttractor;

    public bool ShowStripeOptions =>
        SelectedMode == PaintPatternMode.Sequential;

    public bool ShowDirectionOptions =>
        SelectedMode == PaintPatternMode.Sequential ||
        SelectedMode == PaintPatternMode.Gradient;

    public bool ShowThresholdPreview =>
        SelectedMode != PaintPatternMode.Sequential &&
        SelectedMode != PaintPatternMode.Random;

    // -------------------------------------------------------------------------
    // Axis selection (bound to TagToggleButtons via X/Y/Z properties)
    // -------------------------------------------------------------------------

    public bool IsAxisX { get => _selectedAxisName == "X"; set { if (value) SelectedAxisName = "X"; } }
    /// <summary>
    /// Setting a toggle to false does nothing; only true selects an axis, so the three toggles act
    /// as one radio group through SelectedAxisName.
    /// </summary>
    public bool IsAxisY { get => _selectedAxisName == "Y"; set { if (value) SelectedAxisName = "Y"; } }
    public bool IsAxisZ { get => _selectedAxisName == "Z"; set { if (value) SelectedAxisName = "Z"; } }

    private string _selectedAxisName = "Z";
    /// <summary>
    /// RestoreSettings admits only X, Y or Z; any other text falls through SelectedAxis to Z.
    /// </summary>
    public  string SelectedAxisName
    {
        get => _selectedAxisName;
        set
        {
            if (SetProperty(ref _selectedAxisName, value))
            {
                OnPropertyChanged(nameof(IsAxisX));
                OnPropertyChanged(nameof(IsAxisY));
                OnPropertyChanged(nameof(IsAxisZ));
                UpdatePreview();
            }
        }
    }

    private PaintPatternAxis SelectedAxis => _selectedAxisName switch
    {
        "X" => PaintPatternAxis.X,
        "Y" => PaintPatternAxis.Y,
        _   => PaintPatternAxis.Z,
    };

    // -------------------------------------------------------------------------
    // Wavelength settings
    // -------------------------------------------------------------------------

    private double _wavelengthMm = 3000.0;
    /// <summary>
    /// Floor of 50 mm with no upper limit; BuildOptions converts it to feet for the engine.
    /// </summary>
    public  double WavelengthMm
    {
        get => _wavelengthMm;
        set { if (SetProperty(ref _wavelengthMm, Math.Max(50.0, value))) UpdatePreview(); }
    }

    /// <summary>
    /// Percent in 0–100, handed to the engine as a 0–1 fraction; NoiseAmount below follows the same
    /// rule.
    /// </summary>
    private double _phase = 0.0;
    public  double Phase
    {
        get => _phase;
        set { if (SetProperty(ref _phase, Clamp(value, 0, 100))) UpdatePreview(); }
    }

    private double _noiseAmount = 0.0;
    public  double NoiseAmount
    {
        get => _noiseAmount;
        set { if (SetProperty(ref _noiseAmount, Clamp(value, 0, 100))) UpdatePreview(); }
    }

    // -------------------------------------------------------------------------
    // Noise settings
    // -------------------------------------------------------------------------

    private int _randomSeed = 42;
    /// <summary>
    /// Not clamped; any int is accepted and every change re-runs the preview.
    /// </summary>
    public  int RandomSeed
    {
        get => _randomSeed;
        set { if (SetProperty(ref _randomSeed, value)) UpdatePreview(); }
    }

    /// <summary>
    /// Static and shared across windows; it only draws new seeds, while the pattern itself is
    /// driven by RandomSeed.
    /// </summary>
    private static readonly Random _rng = new();

    /// <summary>
    /// Draws a seed from 1 to 99998 (the upper bound of Next is exclusive); the RandomSeed setter
    /// then refreshes the preview.
    /// </summary>
    private void ExecuteNewSeed() => RandomSeed = _rng.Next(1, 99999);

    // -------------------------------------------------------------------------
    // Attractor settings
    // -------------------------------------------------------------------------

    private List<XYZ>   _attractors    = new();
    /// <summary>
    /// Geometry of picked curve elements, added and cleared together with _splineElementIds so the
    /// two lists stay the same length.
    /// </summary>
    private List<Curve> _splines       = new();
    private List<ElementId> _splineElementIds = new();   // Revit CurveElement Ids (to avoid duplicates)

    private bool   _useFalloff   = true;
    private double _falloffWaves = 3.0;

    public bool UseFalloff
    {
        get => _useFalloff;
        set { if (SetProperty(ref _useFalloff, value)) UpdatePreview(); }
    }

    public double FalloffWaves
    {
        get => _falloffWaves;
        // Floor of 1 falloff wave; no upper limit.
        set { if (SetProperty(ref _falloffWaves, Math.Max(1.0, value))) UpdatePreview(); }
    }

    private string _attractorSummary = "No points picked";
    private string _splineSummary    = "No curves picked";

    public string AttractorSummary { get => _attractorSummary; private set => SetProperty(ref _attractorSummary, value); }
    public string SplineSummary    { get => _splineSummary;    private set => SetProperty(ref _splineSummary, value); }

    // -------------------------------------------------------------------------
    // Preset color palette (shown in swatch panel)
    // -------------------------------------------------------------------------

    public static IReadOnlyList<Color> ColorPresets { get; } = new[]
    {
        Color.FromRgb(240, 240, 240),   // White
        Color.FromRgb(200, 200, 200),   // Light grey
        Color.FromRgb(150, 150, 150),   // Medium grey
        Color.FromRgb( 90,  90,  90),   // Dark grey
        Color.FromRgb( 30,  30,  30),   // Near black
        Color.FromRgb(210, 110,  80),   // Terracotta
        Color.FromRgb( 80, 140, 210),   // Cobalt
        Color.FromRgb( 90, 180, 120),   // Sage green
        Color.FromRgb(220, 185,  70),   // Warm yellow
        Color.FromRgb(175,  80, 175),   // Violet
        Color.FromRgb( 80, 190, 210),   // Teal
        Color.FromRgb(220, 140,  60),   // Burnt orange
    };

    // -------------------------------------------------------------------------
    // Sequential / Gradient direction settings
    // -------------------------------------------------------------------------

    private int _stripeWidth    = 1;
    private bool _sortAscending = true;

    public int StripeWidth
    {
        get => _stripeWidth;
        // At least one element per stripe; 0 or negatives become 1.
        set { if (SetProperty(ref _stripeWidth, Math.Max(1, value))) UpdatePreview(); }
    }

    public bool SortAscending
    {
        get => _sortAscending;
        set { if (SetProperty(ref _sortAscending, value)) UpdatePreview(); }
    }

    // -------------------------------------------------------------------------
    // Threshold band visualization (live proportional preview strip)
    // -------------------------------------------------------------------------

    public List<ThresholdBandData> ThresholdBands
    {
        // One band per palette entry, its width being its weight share in percent and its opacity
        // rising from 0.5 by 0.3/n per step. Weights 1, 1, 2 give widths 25, 25, 50 and opacities
        // 0.5, 0.6, 0.7. Weights are floored at 0.001 so a zero weight still shows a sliver; fewer
        // than two entries give no bands. Rebuilt on every read, so it is re-notified after
        // palette or weight changes.
        get
        {
            int n = Palette.Count;
            if (n < 2) return new List<ThresholdBandData>();
            double total = Palette.Sum(p => Math.Max(0.001, p.Weight));
            var bands = new List<ThresholdBandData>();
            for (int i = 0; i < n; i++)
            {
                double w = Math.Max(0.001, Palette[i].Weight);
                bands.Add(new ThresholdBandData { Width = w / total * 100.0, Opacity = 0.5 + i * 0.3 / n });
            }
            return bands;
        }
    }

    public List<string> ThresholdLabels
    {
        // Cumulative boundaries as text starting at 0: weights 1, 1, 2 give 0, 0.25, 0.5, 1.
        // Unlike ComputeThresholds it includes both ends, so it has one label more than there are
        // bands.
        get
        {
            int n = Palette.Count;
            if (n < 2) return new List<string>();
            double total = Palette.Sum(p => Math.Max(0.001, p.Weight));
            var labels = new List<string> { "0" };
            double cumul = 0.0;
            for (int i = 0; i < n; i++)
            {
                double w = Math.Max(0.001, Palette[i].Weight);
                cumul += w / total;
                labels.Add(cumul.ToString("0.##"));
            }
            return labels;
        }
    }

    // -------------------------------------------------------------------------
    // Skip already-painted faces (persisted setting)
    // -------------------------------------------------------------------------

    private bool _skipAlreadyPainted;
    /// <summary>
    /// Read once per paint run; when set, PaintAllFaces leaves faces that already carry paint
    /// untouched.
    /// </summary>
    public  bool SkipAlreadyPainted
    {
        get => _skipAlreadyPainted;
        set => SetProperty(ref _skipAlreadyPainted, value);
    }

    // -------------------------------------------------------------------------
    // Material parameter paint — dynamic parameter list from the selection
    // -------------------------------------------------------------------------

    private const string TypeSuffix = "  (Type)";

    /// <summary>
    /// Rebuilt on each scan: sorted instance parameter names first, then sorted type parameter
    /// names with TypeSuffix. A name found on both an instance and its type appears twice, once
    /// plain and once suffixed.
    /// </summary>
    public ObservableCollection<string> AvailableMaterialParams { get; } = new();

    // The combo labels type-flavoured params with TypeSuffix; this set tracks
    // which entries are type-level so the executor knows where to write.
    private readonly HashSet<string> _typeParamDisplays = new(StringComparer.Ordinal);

    /// <summary>
    /// When set, ExecutePaint also writes each element's assigned material into the parameter named
    /// by SelectedMaterialParam.
    /// </summary>
    private bool _applyToMaterialParams;
    public  bool ApplyToMaterialParams
    {
        get => _applyToMaterialParams;
        set => SetProperty(ref _applyToMaterialParams, value);
    }

    /// <summary>
    /// Display text, possibly ending in TypeSuffix, which ExecutePaint cuts off before looking the
    /// parameter up.
    /// </summary>
    private string? _selectedMaterialParam;
    public  string? SelectedMaterialParam
    {
        get => _selectedMaterialParam;
        set => SetProperty(ref _selectedMaterialParam, value);
    }

    // -------------------------------------------------------------------------
    // Commands
    // -------------------------------------------------------------------------

    public ICommand AddMaterialCommand         { get; }
    public ICommand RemoveMaterialCommand      { get; }
    public ICommand NewSeedCommand             { get; }
    public ICommand PickAttractorCommand       { get; }
    public ICommand ClearAttractorCommand      { get; }
    public ICommand PickSplineCommand          { get; }
    public ICommand ClearSplineCommand         { get; }
    public ICommand PaintCommand               { get; }
    public ICommand ClearPaintCommand          { get; }
    public ICommand ToggleAutoCreateCommand    { get; }
    public ICommand GenerateMaterialsCommand   { get; }

    // -------------------------------------------------------------------------
    // Constructor
    // -------------------------------------------------------------------------

    public PaintALLViewModel(UIDocument uidoc, PaintALLWindow window)
    {
        // Order matters here: LoadMaterials must run before RestoreSettings so saved palette names
        // resolve. The 3D view must be found before the first scan, which falls back to it for
        // bounding boxes.
        _uidoc  = uidoc;
        _doc    = uidoc.Document;
        _window = window;
        _settingsKey = BuildSettingsKey(_doc);
        _overwriteExisting = true;

        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _refreshTimer.Tick += OnRefreshTimerTick;

        // Adding needs a chosen material that isn't already in the palette, compared by ElementId.
        AddMaterialCommand       = new RelayCommand(ExecuteAddMaterial,
            () => MaterialToAdd != null && !Palette.Any(e => e.Material?.Id == MaterialToAdd.Id));
        RemoveMaterialCommand    = new RelayCommand<PaintMaterialEntry>(ExecuteRemoveMaterial);
        NewSeedCommand           = new RelayCommand(ExecuteNewSeed);
        // Picks are blocked while a scan or Revit job is running, as shown by IsLoading.
        PickAttractorCommand     = new RelayCommand(ExecutePickAttractor, () => !IsLoading);
        ClearAttractorCommand    = new RelayCommand(ExecuteClearAttractor);
        PickSplineCommand        = new RelayCommand(ExecutePickSpline,    () => !IsLoading);
        ClearSplineCommand       = new RelayCommand(ExecuteClearSpline);
        PaintCommand             = new RelayCommand(ExecutePaint,
            () => !IsLoading && HasSelection && Palette.Count > 0);
        ClearPaintCommand        = new RelayCommand(ExecuteClearPaint,
            () => !IsLoading && HasSelection);
        ToggleAutoCreateCommand  = new RelayCommand(() => IsAutoCreateMode = !IsAutoCreateMode);
        GenerateMaterialsCommand = new RelayCommand(ExecuteGenerateMaterials,
            () => !IsLoading && CanGenerate);

        // Keeps per-entry PropertyChanged subscriptions in step with the collection so weight
        // edits reach OnPaletteItemPropertyChanged, then recomputes everything derived from the
        // palette. It runs for adds, removes, moves and clears alike.
        Palette.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null)
                foreach (PaintMaterialEntry ent in e.NewItems)
                    ent.PropertyChanged += OnPaletteItemPropertyChanged;
            if (e.OldItems != null)
                foreach (PaintMaterialEntry ent in e.OldItems)
                    ent.PropertyChanged -= OnPaletteItemPropertyChanged;
            HasPalette = Palette.Count > 0;
            UpdateWeightPercentages();
            OnPropertyChanged(nameof(ThresholdBands));
            OnPropertyChanged(nameof(ThresholdLabels));
            UpdatePreview();
        };

        LoadMaterials();
        RestoreSettings();

        // First non-template 3D view, or null when the document has none; used for bounding boxes
        // that have no model extent and for family instance geometry.
        _view3d = new FilteredElementCollector(_doc).OfClass(typeof(View3D))
            .Cast<View3D>().FirstOrDefault(v => !v.IsTemplate);

        // Detached again in Dispose, which the window calls on close.
        _uidoc.Application.SelectionChanged += OnSelectionChanged;
        // immediate skips the timer so the window opens already showing the current selection.
        RequestScanRefresh(immediate: true);
    }

    // -------------------------------------------------------------------------
    // Disposal
    // -------------------------------------------------------------------------

    public void Dispose()
    {
        // A second call returns at once, so closing twice does no harm.
        if (_isDisposed) return;
        _isDisposed = true;
        // Settings are saved before teardown; a save failure is logged and does not stop the timer
        // and event cleanup that follow.
        try { SaveSettings(); } catch (Exception ex) { AQLogger.ErrorSilent("PaintALL.SaveSettings", ex); }
        _refreshTimer.Stop();
        _refreshTimer.Tick -= OnRefreshTimerTick;
        // Detaching is wrapped so an exception from the Revit application object can't escape
        // Dispose.
        try { _uidoc.Application.SelectionChanged -= OnSelectionChanged; } catch { }
    }

    // -------------------------------------------------------------------------
    // Data loading & selection
    // -------------------------------------------------------------------------

    private void LoadMaterials()
    {
        // Re-queries every material on each call; ExecuteGenerateMaterials calls it again so newly
        // created variants appear in pickers and can be resolved.
        AllMaterials = new FilteredElementCollector(_doc)
            .OfClass(typeof(Material))
            .Cast<Material>()
            .OrderBy(m => m.Name)
            .ToList();
    }

    /// <summary>
    /// Only requests a debounced scan rather than scanning on each event.
    /// </summary>
    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_isDisposed)
        {
            return;
        }

        RequestScanRefresh();
    }

    private void OnRefreshTimerTick(object? sender, EventArgs e)
    {
        // One-shot: the timer is stopped before scanning, so it fires once per debounce window.
        _refreshTimer.Stop();
        ScanSelection();
    }

    private void RequestScanRefresh(bool immediate = false)
    {
        if (_isDisposed)
        {
            return;
        }

        // Stopping first restarts the countdown, so each new request pushes the pending scan
        // another 250 ms back.
        _refreshTimer.Stop();
        if (immediate)
        {
            ScanSelection();
            return;
        }

        _refreshTimer.Start();
    }

    /// <summary>
    /// Inside the work passed to RaiseRevit, collects the paintable selected elements with their
    /// centroids, plus the writable material parameter names on them and their types. Both are
    /// published to the UI in one Dispatcher call. It is the only place that assigns
    /// _scannedElements, which UpdatePreview, ExecutePaint and ExecuteClearPaint all read.
    /// </summary>
    private void ScanSelection()
    {
        // IsLoading disables the pick, paint and generate commands until the UI callback or error
        // callback below clears it.
        IsLoading  = true;
        StatusText = "Scanning selection...";

        // Ids are read before RaiseRevit so the job works on the selection as it was when the scan
        // was requested.
        var selectedIds = _uidoc.Selection.GetElementIds().ToList();

        RaiseRevit(app =>
        {
            var result = new List<(ElementId, Element, XYZ)>();

            foreach (var id in selectedIds)
            {
                var el = _doc.GetElement(id);
                if (el == null) continue;

                // Only hosts, family instances, direct shapes, generic forms and parts are kept;
                // other selected elements are ignored and not counted.
                if (!(el is HostObject || el is FamilyInstance || el is DirectShape || el is GenericForm || el is Part))
                    continue;

                // The view-independent bounding box is tried first, then the cached 3D view's box;
                // elements with neither are skipped.
                var bb = el.get_BoundingBox(null) ?? (_view3d != null ? el.get_BoundingBox(_view3d) : null);
                if (bb == null) continue;

                // The centroid is the single point the pattern engine uses to place this element.
                result.Add((id, el, AQPaintPatternEngine.GetCentroid(bb)));
            }

            // Case-insensitive, so parameters whose names differ only in case collapse into one
            // entry.
            var instNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var typeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each element type is inspected once, however many selected elements share it.
            var seenTypes = new HashSet<ElementId>();

            foreach (var (_, el, _) in result)
            {
                foreach (Parameter p in el.Parameters)
                    if (IsWritableMaterialParam(p)) instNames.Add(p.Definition.Name);

                // Elements without a type (invalid type id) contribute only instance parameters.
                var typeId = el.GetTypeId();
                if (typeId != ElementId.InvalidElementId && seenTypes.Add(typeId)
                    && _doc.GetElement(typeId) is ElementType et)
                    foreach (Parameter p in et.Parameters)
                        if (IsWritableMaterialParam(p)) typeNames.Add(p.Definition.Name);
            }

            // The results touch bound properties and collections, so they are applied through the
            // window's Dispatcher.
            _window.Dispatcher.Invoke(() =>
            {
                _scannedElements  = result;
                HasSelection      = result.Count > 0;
                SelectionSummary  = result.Count > 0
                    ? $"{result.Count} elements ready"
                    : "No paintable elements selected";
                IsLoading  = false;
                StatusText = result.Count > 0
                    ? $"Ready · {result.Count} elements"
                    : "Select elements in Revit to begin";

                // Remembered so the parameter choice survives a rescan when the new selection
                // still offers it; otherwise the first entry is chosen, or null when the list is
                // empty.
                string prevSel = _selectedMaterialParam;

                AvailableMaterialParams.Clear();
                _typeParamDisplays.Clear();

                foreach (var n in instNames.OrderBy(n => n))
                    AvailableMaterialParams.Add(n);

                // Type parameters live on ElementType, not on the instance,
                // so they get a separate entry decorated with a suffix.
                foreach (var n in typeNames.OrderBy(n => n))
                {
                    var display = n + TypeSuffix;
                    _typeParamDisplays.Add(display);
                    AvailableMaterialParams.Add(display);
                }

                SelectedMaterialParam = AvailableMaterialParams.Contains(prevSel)
                    ? prevSel
                    : AvailableMaterialParams.FirstOrDefault();

                // Counts are refreshed against the new centroids.
                UpdatePreview();
            });
        },
        ex =>
        {
            // On failure only IsLoading and the status change; the previous scan results stay in
            // place.
            IsLoading  = false;
            StatusText = "Scan error: " + ex.Message;
        });
    }

    // -------------------------------------------------------------------------
    // Live material preview (runs on UI thread, no Revit write API)
    // -------------------------------------------------------------------------

    private void UpdatePreview()
    {
        // Runs the same AssignMaterials call as ExecutePaint on the current centroids and
        // thresholds and tallies each palette index; for a two-entry palette, indices 0, 1, 1 give
        // counts 1 and 2. With no palette or no scanned elements, or if the engine throws, every
        // AssignedCount is reset to 0.
        if (Palette.Count == 0 || _scannedElements.Count == 0)
        {
            foreach (var e in Palette) e.AssignedCount = 0;
            return;
        }

        try
        {
            var centroids = _scannedElements.Select(e => e.centroid).ToList();
            var opts      = BuildOptions();
            var indices   = AQPaintPatternEngine.AssignMaterials(
                                centroids, opts, Palette.Count,
                                ComputeThresholds());

            var counts = new int[Palette.Count];
            foreach (int idx in indices) counts[idx]++;
            for (int i = 0; i < Palette.Count; i++) Palette[i].AssignedCount = counts[i];
        }
        catch
        {
            foreach (var e in Palette) e.AssignedCount = 0;
        }
    }

    /// <summary>
    /// Snapshots the settings in engine units: millimetres become feet (3000 mm / 304.8 ≈ 9.84 ft)
    /// and percentages become 0–1 fractions. The attractor and curve lists are copied so later
    /// picks don't alter options already handed to a Revit job.
    /// </summary>
    private PaintPatternOptions BuildOptions() => new PaintPatternOptions
    {
        Mode         = SelectedMode,
        Axis         = SelectedAxis,
        WavelengthFeet = _wavelengthMm / 304.8,
        Phase        = _phase / 100.0,
        NoiseAmount  = _noiseAmount / 100.0,
        RandomSeed   = _randomSeed,
        UseFalloff   = _useFalloff,
        FalloffWaves = _falloffWaves,
        SortAscending = _sortAscending,
        StripeWidth   = _stripeWidth,
        Attractors   = new List<XYZ>(_attractors),
        Splines      = new List<Curve>(_splines),
    };

    // -------------------------------------------------------------------------
    // Visibility notification helper
    // -------------------------------------------------------------------------

    private void NotifyModeVisibility()
    {
        // Every Show property depends only on SelectedMode, so they are all notified together with
        // the threshold values after a mode change.
        OnPropertyChanged(nameof(ShowAxisOptions));
        OnPropertyChanged(nameof(ShowWavelengthOptions));
        OnPropertyChanged(nameof(ShowPhaseOptions));
        OnPropertyChanged(nameof(ShowNoiseOptions));
        OnPropertyChanged(nameof(ShowSeedOptions));
        OnPropertyChanged(nameof(ShowFalloffOptions));
        OnPropertyChanged(nameof(ShowAttractorPicker));
        OnPropertyChanged(nameof(ShowSplinePicker));
        OnPropertyChanged(nameof(ShowStripeOptions));
        OnPropertyChanged(nameof(ShowDirectionOptions));
        OnPropertyChanged(nameof(ShowThresholdPreview));
        OnPropertyChanged(nameof(ThresholdBands));
        OnPropertyChanged(nameof(ThresholdLabels));
    }

    // -------------------------------------------------------------------------
    // Command execution
    // -------------------------------------------------------------------------

    private void ExecuteAddMaterial()
    {
        // Repeats the CanExecute checks, so a duplicate material is never added.
        if (MaterialToAdd == null) return;
        if (Palette.Any(e => e.Material?.Id == MaterialToAdd.Id)) return;
        Palette.Add(new PaintMaterialEntry { Material = MaterialToAdd });
        // Clearing the picker disables the add command until another material is chosen.
        MaterialToAdd = null;
    }

    private void ExecuteRemoveMaterial(PaintMaterialEntry? entry)
    {
        // Removal raises CollectionChanged, which unhooks the entry and refreshes everything
        // derived from the palette.
        if (entry != null) Palette.Remove(entry);
    }

    private void ExecutePickAttractor()
    {
        try
        {
            // Waits for the user to click a point on an element. Pressing Esc raises
            // OperationCanceledException, which is swallowed, so cancelling leaves the point list
            // unchanged.
            var reference = _uidoc.Selection.PickObject(
                ObjectType.PointOnElement,
                "Click to add an attractor point...");
            // Every pick appends; points are not checked for duplicates.
            _attractors.Add(reference.GlobalPoint);
            AttractorSummary = $"{_attractors.Count} point(s) picked";
            UpdatePreview();
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
        catch (Exception ex) { AQLogger.ErrorSilent("PaintALL.ExecutePickAttractor failed", ex); }
    }

    private void ExecutePickSpline()
    {
        try
        {
            var reference = _uidoc.Selection.PickObject(
                ObjectType.Element,
                "Select a Spline or curve element (Model / Detail Curve)...");
            // Picks of non-curve elements are ignored, and an already-picked curve element is not
            // added twice; the summary and preview refresh either way.
            if (_doc.GetElement(reference.ElementId) is CurveElement ce)
            {
                var eid = ce.Id;
                if (!_splineElementIds.Contains(eid))
                {
                    _splines.Add(ce.GeometryCurve);
                    _splineElementIds.Add(eid);
                }
            }
            SplineSummary = _splines.Count > 0
                ? $"{_splines.Count} curve(s) picked" : "No curves picked";
            UpdatePreview();
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
        catch (Exception ex) { AQLogger.ErrorSilent("PaintALL.ExecutePickSpline failed", ex); }
    }

    private void ExecuteClearAttractor()
    {
        _attractors.Clear();
        AttractorSummary = "No points picked";
        UpdatePreview();
    }

    private void ExecuteClearSpline()
    {
        _splines.Clear();
        _splineElementIds.Clear();
        SplineSummary = "No curves picked";
        UpdatePreview();
    }

    /// <summary>
    /// Rebuilds the variant swatches from the base material's color. Each RGB triple from
    /// GenerateLightnessVariants gets a name built from the code, its 1-based index and the base
    /// name. The list is cleared and CanGenerate re-announced before any early return, so removing
    /// the base material both empties the previews and disables Generate.
    /// </summary>
    private void UpdateAutoCreatePreview()
    {
        AutoCreatePreviews.Clear();
        OnPropertyChanged(nameof(CanGenerate));
        CommandManager.InvalidateRequerySuggested();

        if (_autoBaseMaterial == null || string.IsNullOrEmpty(_autoCode)) return;
        var color = _autoBaseMaterial.Color;
        // A base material with a null Color yields no previews.
        if (color == null) return;

        var variants  = AQMaterialCreatorEngine.GenerateLightnessVariants(
            color.Red, color.Green, color.Blue,
            _autoCount, _autoLightRange / 100.0, SelectedVariationMode);

        var baseName = _autoBaseMaterial.Name;
        for (int i = 0; i < variants.Count; i++)
        {
            var (r, g, b) = variants[i];
            AutoCreatePreviews.Add(new MaterialVariantPreview
            {
                MaterialName = AQMaterialCreatorEngine.BuildVariantName(_autoCode, i + 1, baseName),
                ShadeColor   = Color.FromRgb(r, g, b),
            });
        }
    }

    /// <summary>
    /// Creates the previewed variants as Revit materials and writes each result's status and id
    /// back into its preview. It then reloads the material list and makes the successful variants
    /// the new palette.
    /// </summary>
    private void ExecuteGenerateMaterials()
    {
        // Nothing to create without a base material or at least one preview.
        if (_autoBaseMaterial == null || AutoCreatePreviews.Count == 0) return;
        IsLoading      = true;
        StatusText     = "Creating materials in Revit...";
        ProgressValue  = 0;

        // Previews and the overwrite flag are captured before RaiseRevit, so edits made during the
        // job don't affect it.
        var previews  = AutoCreatePreviews.ToList();
        var overwrite = _overwriteExisting;
        var reporter = new AQProgressReporter(
            total:                 previews.Count,
            throttle:              1,
            report:                value => ProgressValue = value);

        RaiseRevit(app =>
        {
            IReadOnlyList<MaterialCreationResult> results;

            // All variants are created in one transaction; if CreateBatch throws, the transaction
            // is disposed without a commit and the error callback reports the failure.
            using (var tx = new Transaction(_doc, "FenbeVel Auto-Create Paint Materials"))
            {
                tx.Start();
                results = AQMaterialCreatorEngine.CreateBatch(
                    _doc,
                    previews.Select(p => (p.MaterialName, p.ShadeColor.R, p.ShadeColor.G, p.ShadeColor.B)),
                    overwrite);
                tx.Commit();
            }

            _window.Dispatcher.Invoke(() =>
            {
                int success = 0;
                // Results are paired with previews by position, stopping at the shorter of the two
                // lists.
                for (int i = 0; i < previews.Count && i < results.Count; i++)
                {
                    previews[i].Status     = results[i].Status;
                    previews[i].MaterialId = results[i].MaterialId;
                    reporter.Step();
                    if (results[i].IsSuccess) success++;
                }

                // Refresh material library
                LoadMaterials();

                // Auto-add successful materials to palette
                ReplacePalette(previews.Where(p => p.IsSuccess).Select(p => p.MaterialId).ToList());

                reporter.Complete();
                IsLoading  = false;
                // For example, 5 previews with 4 successes shows Done · 4/5 variants created.
                StatusText = $"Done · {success}/{previews.Count} variants created";
                UpdatePreview();

                // Switch back to manual mode on success
                if (success > 0) IsAutoCreateMode = false;
            });
        },
        ex =>
        {
            IsLoading  = false;
            StatusText = "Error: " + ex.Message;
            AQLogger.Error("PaintALL.GenerateMaterials failed", ex);
        });
    }

    /// <summary>
    /// The palette becomes the given materials; with none (no variant created) it is kept as it
    /// was.
    /// </summary>
    private void ReplacePalette(List<ElementId> materialIds)
    {
        if (materialIds.Count == 0) return;
        Palette.Clear();
        foreach (var id in materialIds)
        {
            var mat = _doc.GetElement(id) as Material;
            // Ids that no longer resolve to a Material are skipped, so the palette can end up
            // shorter than the success count.
            if (mat != null) Palette.Add(new PaintMaterialEntry { Material = mat });
        }
    }

    /// <summary>
    /// Paints every face of each scanned element with the palette material its centroid is
    /// assigned, and can also write that material into a chosen material parameter. It reports
    /// successful elements, painted faces and parameters set.
    /// </summary>
    private void ExecutePaint()
    {
        if (!HasSelection || Palette.Count == 0) return;

        IsLoading     = true;
        StatusText    = "Applying paint pattern...";
        ProgressValue = 0;

        // Every input is snapshotted here on the UI thread, so the Revit job sees the selection,
        // palette and settings as they were when Paint was pressed.
        var elements    = _scannedElements.ToList();
        var centroids   = elements.Select(e => e.centroid).ToList();
        var options     = BuildOptions();
        // Palette order defines the index each material gets from the engine, matching
        // UpdatePreview.
        var paletteIds  = Palette.Select(p => p.Material.Id).ToList();
        bool skipPainted = _skipAlreadyPainted;
        bool applyParams = _applyToMaterialParams;
        string? rawParamDisplay = _selectedMaterialParam;
        // Type parameters are recognised by their decorated display text and the 8-character
        // suffix is cut off, so Finish  (Type) becomes Finish.
        bool paramIsType = rawParamDisplay != null && _typeParamDisplays.Contains(rawParamDisplay);
        string? paramName = paramIsType
            ? rawParamDisplay![..^TypeSuffix.Length]
            : rawParamDisplay;

        // Built from the same weights as the preview, so painting matches the counts shown; null
        // when the palette has a single entry.
        var thresholds = ComputeThresholds();

        RaiseRevit(app =>
        {
            // Compute assignments inside Revit context
            var indices = AQPaintPatternEngine.AssignMaterials(
                centroids, options, paletteIds.Count, thresholds);

            // indices[i] is the palette slot for elements[i], so each element is paired with the
            // material id it will be painted with.
            var assignment = elements
                .Select((e, i) => (e.el, paletteIds[indices[i]]))
                .ToList();

            // Accumulated by the per-item callback below and read only after the batch run has
            // finished.
            int totalFaces  = 0;
            int totalParams = 0;

            var reporter = new AQProgressReporter(
                total:                 assignment.Count,
                throttle:              25,
                report:                value => ProgressValue = value);

            // Items run in transactions of 100 inside one transaction group. An item that throws
            // is reported as failed instead of ending the run, and SuccessfulItems counts the
            // items that returned true.
            var batchResult = AQBatchTransactionUtils.RunInBatches(
                document:             _doc,
                items:                assignment,
                transactionGroupName: "FenbeVel PaintPattern",
                transactionName:      "Apply Paint Pattern",
                batchSize:            100,
                processItem: pair =>
                {
                    try
                    {
                        // Counts only faces actually painted; faces skipped or refused inside
                        // PaintAllFaces are not included.
                        totalFaces += PaintAllFaces(pair.Item1, pair.Item2, skipPainted);
                        if (applyParams)
                            totalParams += SetMaterialParams(pair.Item1, pair.Item2, paramName!, paramIsType);
                        reporter.Step();
                        return true;
                    }
                    catch
                    {
                        reporter.Step();
                        return false;
                    }
                },
                failuresPreprocessor: new DCQDeleteWarningSuppressor());

            reporter.Complete();
            _window.Dispatcher.Invoke(() =>
            {
                IsLoading  = false;
                string paramSummary = applyParams ? $" · {totalParams} params set" : "";
                // For example: Done · 120/125 elements · 900 faces painted · 118 params set.
                StatusText = $"Done · {batchResult.SuccessfulItems}/{elements.Count} elements · {totalFaces} faces painted{paramSummary}";
            });
        },
        ex =>
        {
            IsLoading  = false;
            StatusText = "Error: " + ex.Message;
            AQLogger.Error("PaintPattern.ExecutePaint failed", ex);
        });
    }

    /// <summary>
    /// Removes paint from every face of the scanned elements in batched transactions; the palette
    /// and pattern settings play no part.
    /// </summary>
    private void ExecuteClearPaint()
    {
        if (!HasSelection) return;

        IsLoading     = true;
        StatusText    = "Clearing paint...";
        ProgressValue = 0;

        // Only the elements are captured, since clearing needs no material assignment.
        var elements = _scannedElements.Select(e => e.el).ToList();
        int totalFaces = 0;

        var reporter = new AQProgressReporter(
            total:                 elements.Count,
            throttle:              25,
            report:                value => ProgressValue = value);

        RaiseRevit(app =>
        {
            AQBatchTransactionUtils.RunInBatches(
                document:             _doc,
                items:                elements,
                transactionGroupName: "FenbeVel PaintPattern",
                transactionName:      "Clear Paint Pattern",
                batchSize:            100,
                processItem: el =>
                {
                    // An element whose clearing throws is counted as failed and the batch
                    // continues.
                    try { totalFaces += ClearAllFaces(el); reporter.Step(); return true; }
                    catch { reporter.Step(); return false; }
                },
                failuresPreprocessor: new DCQDeleteWarningSuppressor());

            reporter.Complete();
            _window.Dispatcher.Invoke(() =>
            {
                IsLoading  = false;
                StatusText = $"Cleared · {totalFaces} faces reset";
            });
        },
        ex =>
        {
            IsLoading  = false;
            StatusText = "Error: " + ex.Message;
        });
    }

    // -------------------------------------------------------------------------
    // Geometry helpers (Revit API context)
    // -------------------------------------------------------------------------

    /// <summary>
    /// Returns geometry options configured for face-level reference extraction.
    /// Family instances get the cached 3D view (or the document's active view);
    /// all other elements get ComputeReferences without a view.
    /// </summary>
    private Options BuildGeometryOptions(Element el)
    {
        // Without ComputeReferences faces come back with no Reference, and both callers skip such
        // faces.
        var opts = new Options { ComputeReferences = true };
        if (el is FamilyInstance)
        {
            // Options.View is set only when some view exists; otherwise family instances get
            // view-less options like every other element.
            var view = _view3d ?? _doc.ActiveView;
            if (view != null) opts.View = view;
        }
        return opts;
    }

    /// <summary>
    /// Paints each referenced face of the element's solids, including those one level inside
    /// instance geometry, and returns how many were painted. Each face is tried on its own, so a
    /// face Revit refuses doesn't stop the rest and simply isn't counted.
    /// </summary>
    private int PaintAllFaces(Element el, ElementId matId, bool skipPainted)
    {
        int count = 0;
        var geomElem = el.get_Geometry(BuildGeometryOptions(el));
        if (geomElem == null) return 0;

        foreach (Face face in CollectFaces(geomElem))
        {
            if (face.Reference == null) continue;
            try
            {
                // With skipPainted, a face that already carries any paint keeps it and is not
                // counted.
                if (skipPainted && _doc.IsPainted(el.Id, face)) continue;
                _doc.Paint(el.Id, face, matId);
                count++;
            }
            catch { }
        }
        return count;
    }

    /// <summary>
    /// Removes paint only from faces reporting paint and returns how many were cleared, so an
    /// unpainted element returns 0.
    /// </summary>
    private int ClearAllFaces(Element el)
    {
        int count = 0;
        var geomElem = el.get_Geometry(BuildGeometryOptions(el));
        if (geomElem == null) return 0;

        foreach (Face face in CollectFaces(geomElem))
        {
            if (face.Reference == null) continue;
            try
            {
                if (_doc.IsPainted(el.Id, face))
                {
                    _doc.RemovePaint(el.Id, face);
                    count++;
                }
            }
            catch { }
        }
        return count;
    }

    /// <summary>
    /// Lazily yields the faces of each solid that has faces and expands a GeometryInstance into its
    /// instance geometry. insideInstance stops the recursion, so instances nested inside instance
    /// geometry are not expanded; empty solids and non-solid geometry are passed over.
    /// </summary>
    private static IEnumerable<Face> CollectFaces(GeometryElement geomElem, bool insideInstance = false)
    {
        foreach (GeometryObject geomObj in geomElem)
        {
            if (geomObj is Solid solid && solid.Faces.Size > 0)
            {
                foreach (Face face in solid.Faces)
                    yield return face;
                continue;
            }

            if (geomObj is GeometryInstance inst && !insideInstance)
            {
                var instGeom = inst.GetInstanceGeometry();
                if (instGeom != null)
                    foreach (Face face in CollectFaces(instGeom, insideInstance: true))
                        yield return face;
            }
        }
    }

    // -------------------------------------------------------------------------
    // Material parameter setter
    // -------------------------------------------------------------------------

    /// <summary>
    /// Looks up a writable Material parameter by name on either the instance
    /// or, when <paramref name="isType"/> is set, on its type, and writes the
    /// paint material ElementId. Returns 1 when a value was written.
    /// </summary>
    private static int SetMaterialParams(Element el, ElementId matId,
        string paramName, bool isType)
    {
        // A null or empty name writes nothing.
        if (string.IsNullOrEmpty(paramName)) return 0;
        // For type parameters the value is written on the element's type, which affects every
        // instance of that type.
        Element target = isType ? el.Document.GetElement(el.GetTypeId()) : el;
        if (target == null) return 0;
        foreach (Parameter p in target.Parameters)
        {
            if (!IsWritableMaterialParam(p)) continue;
            // The first writable material parameter with a case-insensitive name match is set.
            // Later ones with the same name are left alone, and a failed Set returns 0 without
            // trying them.
            if (!string.Equals(p.Definition.Name, paramName, StringComparison.OrdinalIgnoreCase)) continue;
            try { p.Set(matId); return 1; }
            catch { return 0; }
        }
        return 0;
    }

    /// <summary>
    /// A parameter qualifies only when it is writable, stores an ElementId and its data type is the
    /// material reference spec; an exception while reading the data type counts as not qualifying.
    /// Scanning and writing both use this test, so listed names and written parameters agree.
    /// </summary>
    private static bool IsWritableMaterialParam(Parameter? p)
    {
        if (p == null || p.IsReadOnly) return false;
        if (p.StorageType != StorageType.ElementId) return false;
        try
        {
            var dt = p.Definition.GetDataType();
            return dt != null && dt.Equals(SpecTypeId.Reference.Material);
        }
        catch { return false; }
    }

    // -------------------------------------------------------------------------

    /// <summary>
    /// Computes cumulative normalized [0,1] threshold boundaries from
    /// per-material weights. The first threshold (0) is implicit; thresholds
    /// only include potential boundaries between materials.
    /// </summary>
    private List<double>? ComputeThresholds()
    {
        int n = Palette.Count;
        // A single material needs no boundary, so the engine gets null.
        if (n < 2) return null;

        double total = Palette.Sum(p => Math.Max(0.001, p.Weight));
        var thresholds = new List<double>();
        double cumul = 0.0;
        // Stops at n-1 because the last boundary is always 1: weights 1, 1, 2 give [0.25, 0.5].
        // The 0.001 floor keeps the total above zero even when every weight is 0.
        for (int i = 0; i < n - 1; i++)
        {
            cumul += Math.Max(0.001, Palette[i].Weight) / total;
            thresholds.Add(cumul);
        }
        return thresholds;
    }

    /// <summary>
    /// Only Weight changes trigger recalculation; any other entry property change is ignored here.
    /// </summary>
    private void OnPaletteItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PaintMaterialEntry.Weight))
        {
            UpdateWeightPercentages();
            OnPropertyChanged(nameof(ThresholdBands));
            OnPropertyChanged(nameof(ThresholdLabels));
            UpdatePreview();
        }
    }

    /// <summary>
    /// Each entry's share of the floored total in percent: weights 0 and 1 give about 0.1 and 99.9.
    /// </summary>
    private void UpdateWeightPercentages()
    {
        if (Palette.Count == 0) return;
        double total = Palette.Sum(p => Math.Max(0.001, p.Weight));
        foreach (var e in Palette)
            e.WeightPercentage = Math.Max(0.001, e.Weight) / total * 100.0;
    }

    /// <summary>
    /// Limits v to [min, max]; used by the Phase and NoiseAmount setters.
    /// </summary>
    private static double Clamp(double v, double min, double max)
        => Math.Max(min, Math.Min(max, v));
}
