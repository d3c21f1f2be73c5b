/*
 * Backs the sweep-solid tool window. It holds the profile, offset, material and level choices that
 * WPF binds to, and drives three commands. Picking edges stores their stable-reference strings.
 * Execute packs those strings and the current values into a SweepSolidRequest, saves the values as
 * settings, and hands the request to SweepAlongPathEngine.CreateSweeps inside a Revit callback.
 * Change Material narrows the current Revit selection to the engine's own DirectShapes and
 * rebuilds them with the chosen material. Settings are loaded once in the constructor and saved
 * only when Execute gets past its level check.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FenbeVel.WPF;

namespace FenbeVel;

public class GeneralModelToolsViewModel : RevitViewModelBase, IDisposable
{
    private readonly UIDocument _uidoc;
    private readonly Document _doc;
    private readonly System.Windows.Window _window;
    private bool _isDisposed;

    /// <summary>
    /// Stable-reference strings of the last successful pick. Each pick replaces the whole list
    /// rather than appending to it, and Execute copies it into the request.
    /// </summary>
    private List<string> _edgeRefs = new();
    /// <summary>
    /// Backs EdgeCount, which ExecuteCommand's can-execute predicate reads, so Execute stays
    /// disabled until at least one edge has been picked.
    /// </summary>
    private int _edgeCount;

    // Sweep profile size (mm)
    private double _widthMm = 200;
    private double _heightMm = 300;
    private double _offsetXMm;
    private double _offsetYMm;
    public int EdgeCount { get => _edgeCount; set { _edgeCount = value; OnPropertyChanged(nameof(EdgeCount)); } }
    public double WidthMm { get => _widthMm; set { _widthMm = value; OnPropertyChanged(nameof(WidthMm)); } }
    public double HeightMm { get => _heightMm; set { _heightMm = value; OnPropertyChanged(nameof(HeightMm)); } }
    public double OffsetXMm { get => _offsetXMm; set { _offsetXMm = value; OnPropertyChanged(nameof(OffsetXMm)); } }
    public double OffsetYMm { get => _offsetYMm; set { _offsetYMm = value; OnPropertyChanged(nameof(OffsetYMm)); } }

    // Profile type dropdown
    public ObservableCollection<string> ProfileTypeOptions { get; } = new()
    {
        "Solid Rect", "Hollow Rect", "H-Shape", "C-Channel", "L-Angle", "Z-Shape", "Tube"
    };
    private string _selectedProfileType = "Solid Rect";
    public string SelectedProfileType
    {
        get => _selectedProfileType;
        set
        {
            // Returning on an unchanged value avoids raising the five notifications again for
            // nothing.
            if (value == _selectedProfileType) return;
            _selectedProfileType = value;
            OnPropertyChanged(nameof(SelectedProfileType));
            // The four Is* flags are computed from the selected type and have no setters, so the
            // only way their bound fields update is through these notifications.
            OnPropertyChanged(nameof(IsFlangeProfile));
            OnPropertyChanged(nameof(IsWebProfile));
            OnPropertyChanged(nameof(IsFilletProfile));
            OnPropertyChanged(nameof(IsWallThicknessProfile));
        }
    }

    // Profile dims (mm) - specific per profile
    private double _thicknessMm = 4;         // Hollow wall thickness
    private double _flangeThicknessMm = 8;   // H-Shape flange thickness
    private double _webThicknessMm = 5;      // H-Shape web thickness
    private double _filletRadiusMm = 8;      // H-Shape fillet radius

    public double ThicknessMm { get => _thicknessMm; set { _thicknessMm = value; OnPropertyChanged(nameof(ThicknessMm)); } }
    public double FlangeThicknessMm { get => _flangeThicknessMm; set { _flangeThicknessMm = value; OnPropertyChanged(nameof(FlangeThicknessMm)); } }
    public double WebThicknessMm { get => _webThicknessMm; set { _webThicknessMm = value; OnPropertyChanged(nameof(WebThicknessMm)); } }
    public double FilletRadiusMm { get => _filletRadiusMm; set { _filletRadiusMm = value; OnPropertyChanged(nameof(FilletRadiusMm)); } }

    // UI-binding flags: show only relevant fields per profile
    public bool IsFlangeProfile => SelectedProfileType is "H-Shape" or "C-Channel" or "L-Angle" or "Z-Shape";
    public bool IsWebProfile => SelectedProfileType is "H-Shape" or "C-Channel" or "Z-Shape";
    public bool IsFilletProfile => SelectedProfileType is "H-Shape" or "C-Channel" or "L-Angle" or "Z-Shape";
    public bool IsWallThicknessProfile => SelectedProfileType is "Hollow Rect" or "Tube";

    /// <summary>
    /// When true, Execute sends SketchOnLevel mode, and the engine pins every path curve to the
    /// selected level's elevation.
    /// </summary>
    private bool _isSketchMode;
    public bool IsSketchMode { get => _isSketchMode; set { _isSketchMode = value; OnPropertyChanged(nameof(IsSketchMode)); } }

    public ObservableCollection<Material> Materials { get; }
    private Material? _selectedMaterial;
    public Material? SelectedMaterial { get => _selectedMaterial; set { _selectedMaterial = value; OnPropertyChanged(nameof(SelectedMaterial)); } }

    public ObservableCollection<Level> Levels { get; }
    private Level? _selectedLevel;
    public Level? SelectedLevel { get => _selectedLevel; set { _selectedLevel = value; OnPropertyChanged(nameof(SelectedLevel)); } }

    public ICommand PickEdgesCommand { get; }
    public ICommand ExecuteCommand { get; }
    public ICommand ChangeMaterialCommand { get; }

    public GeneralModelToolsViewModel(UIDocument uidoc, System.Windows.Window window)
    {
        _uidoc = uidoc;
        _doc = uidoc.Document;
        _window = window;

        // Both lists are read once when the view model is built. Materials or levels added to the
        // model afterwards only appear in a new instance.
        Materials = new ObservableCollection<Material>(new FilteredElementCollector(_doc)
            .OfClass(typeof(Material)).Cast<Material>().OrderBy(m => m.Name));
        Levels = new ObservableCollection<Level>(new FilteredElementCollector(_doc)
            .OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation));

        PickEdgesCommand = new RelayCommand(PickEdges);
        // Execute needs at least one picked edge and no run in progress. Change Material needs a
        // selected material.
        ExecuteCommand = new RelayCommand(Execute, () => EdgeCount > 0 && !IsLoading);
        ChangeMaterialCommand = new RelayCommand(ChangeMaterial, () => SelectedMaterial != null && !IsLoading);

        // A missing settings entry falls back to a fresh settings object. Its defaults match the
        // field initialisers above: 200 × 300 mm, Solid Rect, and 4/8/5/8 mm.
        var s = AQSettingsManager.Load<GeneralModelToolsSettings>("FenbeVel.47.GeneralModelTools") ?? new GeneralModelToolsSettings();
        WidthMm = s.WidthMm;
        HeightMm = s.HeightMm;
        OffsetXMm = s.OffsetXMm;
        OffsetYMm = s.OffsetYMm;
        IsSketchMode = s.IsSketchMode;
        SelectedProfileType = s.SelectedProfileType ?? "Solid Rect";
        ThicknessMm = s.ThicknessMm;
        FlangeThicknessMm = s.FlangeThicknessMm;
        WebThicknessMm = s.WebThicknessMm;
        FilletRadiusMm = s.FilletRadiusMm;
        // Material and level are restored by name. A name no longer in the model leaves the
        // selection null, because FirstOrDefault finds no match.
        if (!string.IsNullOrEmpty(s.SelectedMaterialName)) SelectedMaterial = Materials.FirstOrDefault(m => m.Name == s.SelectedMaterialName);
        if (!string.IsNullOrEmpty(s.SelectedLevelName)) SelectedLevel = Levels.FirstOrDefault(l => l.Name == s.SelectedLevelName);

        StatusText = "Pick edges to define the sweep path.";
    }

    public void Dispose()
    {
        if (_isDisposed) return;
        _isDisposed = true;
    }

    private void PickEdges()
    {
        // The window is hidden through its Dispatcher for the pick. The finally block shows it
        // again after success, after a cancel, or after any other exception.
        RaiseRevit(app =>
        {
            try
            {
                _window.Dispatcher.Invoke(() => _window.Hide());
                var activeUIDoc = app.ActiveUIDocument;
                // Cancelling PickObjects throws OperationCanceledException. It is caught below,
                // and the previous _edgeRefs and counts stay as they were.
                var refs = activeUIDoc.Selection.PickObjects(ObjectType.Edge, "Pick edges for the sweep path");
                // References become stable-representation strings. These can be stored in the
                // request and in each shape's regen data, and ResolveEdges parses them back later.
                var stableRefs = refs.Select(r => r.ConvertToStableRepresentation(activeUIDoc.Document)).ToList();
                _edgeRefs = stableRefs;
                EdgeCount = stableRefs.Count;
                ItemCount = stableRefs.Count;
                SelectedCount = stableRefs.Count;
                StatusText = stableRefs.Count > 0
                    ? $"{stableRefs.Count} edges picked. Set profile + material, then Execute."
                    : "No edges picked.";
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            finally { _window.Dispatcher.Invoke(() => _window.Show()); }
        });
    }

    private void Execute()
    {
        // In sketch mode the flatten elevation comes from the level and would otherwise default to
        // 0. The run is refused here before anything is saved.
        if (IsSketchMode && SelectedLevel == null)
        {
            StatusText = "Sketch Path mode: please select a Level (work plane).";
            return;
        }

        // The request gets its own copy of _edgeRefs. With no material chosen it carries
        // InvalidElementId's value, which the engine passes into SolidOptions.
        var req = new SweepSolidRequest
        {
            EdgeStableRefs = new List<string>(_edgeRefs),
            WidthMm = WidthMm, HeightMm = HeightMm,
            OffsetXMm = OffsetXMm, OffsetYMm = OffsetYMm,
            MaterialIdValue = SelectedMaterial?.Id.Value ?? ElementId.InvalidElementId.Value,
            Mode = IsSketchMode ? SweepPathMode.SketchOnLevel : SweepPathMode.PickPath,
            FlattenElevationFeet = SelectedLevel?.Elevation ?? 0,
            ProfileType = SelectedProfileType,
            ThicknessMm = ThicknessMm,
            FlangeThicknessMm = FlangeThicknessMm,
            WebThicknessMm = WebThicknessMm,
            FilletRadiusMm = FilletRadiusMm
        };
        // Settings are saved before the run starts, so they persist even if no solid gets created.
        AQSettingsManager.Save("FenbeVel.47.GeneralModelTools", new GeneralModelToolsSettings
        {
            WidthMm = WidthMm, HeightMm = HeightMm, OffsetXMm = OffsetXMm, OffsetYMm = OffsetYMm,
            IsSketchMode = IsSketchMode, SelectedMaterialName = SelectedMaterial?.Name,
            SelectedLevelName = SelectedLevel?.Name,
            SelectedProfileType = SelectedProfileType,
            ThicknessMm = ThicknessMm,
            FlangeThicknessMm = FlangeThicknessMm,
            WebThicknessMm = WebThicknessMm,
            FilletRadiusMm = FilletRadiusMm
        });

        // IsLoading is cleared again both at the end of the callback and in the error handler
        // below.
        IsLoading = true;
        StatusText = "Creating sweep solids...";
        RaiseRevit(app =>
        {
            var doc = app.ActiveUIDocument.Document;
            SweepSolidResult? res = null;
            // res is assigned only inside the transaction callback. If that never runs, the ??
            // fallbacks report 0 created and 0 errors.
            AQTransactionUtils.RunWithFailures(doc, "GeneralModelTools - Sweep Solid", new DCQDeleteWarningSuppressor(),
                () => { res = SweepAlongPathEngine.CreateSweeps(doc, req); }, true);
            IsLoading = false;
            int created = res?.Created ?? 0, errors = res?.Errors ?? 0;
            StatusText = $"Done. Created: {created}, Errors: {errors}.";
            // The dialog lists at most the first eight engine messages. Errors counts every
            // failure, including failures that added no message.
            var details = res != null && res.Messages.Count > 0
                ? "\n\n" + string.Join("\n", res.Messages.Take(8))
                : "";
            TaskDialog.Show("FenbeVel - GeneralModelTools", $"Sweep Solid\nCreated: {created}\nErrors: {errors}{details}");
        },
        ex => { IsLoading = false; StatusText = "Error: " + ex.Message; });
    }

    private void ChangeMaterial()
    {
        var matValue = SelectedMaterial?.Id.Value ?? ElementId.InvalidElementId.Value;
        // The selection is read from the window's UIDocument before the callback.
        // FindToolDirectShapes later narrows it to the engine's own shapes.
        var selectedIds = _uidoc.Selection.GetElementIds().ToList();
        if (selectedIds.Count == 0)
        {
            StatusText = "Select AQ sweep solids in Revit first, then Change Material.";
            return;
        }
        IsLoading = true;
        StatusText = "Changing material...";
        RaiseRevit(app =>
        {
            var doc = app.ActiveUIDocument.Document;
            var toolIds = SweepAlongPathEngine.FindToolDirectShapes(doc, selectedIds);
            SweepSolidResult? res = null;
            // When nothing in the selection matches, IsLoading is reset here, because no
            // transaction runs and the later reset is skipped.
            if (toolIds.Count == 0) { IsLoading = false; StatusText = "No AQ sweep solids in selection."; return; }
            AQTransactionUtils.RunWithFailures(doc, "GeneralModelTools - Change Material", new DCQDeleteWarningSuppressor(),
                () => { res = SweepAlongPathEngine.RegenMaterial(doc, toolIds, matValue); }, true);
            IsLoading = false;
            int created = res?.Created ?? 0, errors = res?.Errors ?? 0;
            // Here Created counts the shapes rebuilt with the new material, not new elements.
            StatusText = $"Material changed on {created} solids. Errors: {errors}.";
        },
        ex => { IsLoading = false; StatusText = "Error: " + ex.Message; });
    }
}

/// <summary>
/// Persisted form of the window's inputs. Material and level are kept by name, not by id, and
/// matched by name again on load.
/// </summary>
public class GeneralModelToolsSettings
{
    public const string Key = "FenbeVel.47.GeneralModelTools";
    public double WidthMm { get; set; } = 200;
    public double HeightMm { get; set; } = 300;
    public double OffsetXMm { get; set; }
    public double OffsetYMm { get; set; }
    public string? SelectedMaterialName { get; set; }
    public bool IsSketchMode { get; set; }
    public string? SelectedLevelName { get; set; }
    public string SelectedProfileType { get; set; } = "Solid Rect";
    public double ThicknessMm { get; set; } = 4;
    public double FlangeThicknessMm { get; set; } = 8;
    public double WebThicknessMm { get; set; } = 5;
    public double FilletRadiusMm { get; set; } = 8;
}
