/*
 * Backs a WPF window that scatters void cutter family instances over one planar face of a Revit
 * element and maintains the resulting batches. The user picks a host face, and can also pick a
 * model-line boundary and a focal point. Each pick hides the window, runs inside a RaiseRevit
 * callback with the Revit application, and marshals results back to the UI through the window
 * dispatcher. BuildRequest gathers the form values and the active family rows into a
 * VoidToolsRequest, which VoidToolsEngine validates or executes. A run either creates a new batch
 * or syncs the batch named by CurrentRunId. Settings are loaded in the constructor and saved
 * before each run and on Dispose.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;

using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

using System.Collections.Generic;
using System.ComponentModel;


using FenbeVel.WPF;

namespace FenbeVel
{
    public sealed class VoidToolsViewModel : RevitViewModelBase, System.IDisposable
    {
        private readonly UIDocument _uidoc;
        private readonly Window _window;
        /// <summary>
        /// Together with _faceStableReference this identifies the host face. HasHostFace needs both
        /// to be set, and Clear resets both.
        /// </summary>
        private ElementId _hostId = ElementId.InvalidElementId;
        /// <summary>
        /// String from Reference.ConvertToStableRepresentation. PickFocalPoint parses it back to
        /// re-resolve the face in the current document.
        /// </summary>
        private string _faceStableReference = string.Empty;
        /// <summary>
        /// Readonly list that is edited in place by PickBoundary and Clear. BuildRequest copies it,
        /// so a request never sees later picks.
        /// </summary>
        private readonly System.Collections.Generic.List<ElementId> _boundaryCurveIds = new System.Collections.Generic.List<ElementId>();
        private System.Collections.Generic.List<ElementId> _lastFoundBatchIds = new System.Collections.Generic.List<ElementId>();
        /// <summary>
        /// Backing store for FoundBatches. PickFace and FindBatchOnFace refill it in the engine's
        /// order, and DeleteBatch removes single entries.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<VoidToolsBatchInfo> _foundBatches = new System.Collections.ObjectModel.ObservableCollection<VoidToolsBatchInfo>();
        private bool _isDisposed;
        private string _hostStatus = "No face selected";
        private string _boundaryStatus = "No boundary selected";
        private string _validationStatus = "Pick a face and load void families.";
        /// <summary>
        /// These defaults stand only when no settings object is loaded. Otherwise ApplySettings
        /// overwrites each of them.
        /// </summary>
        private int _count = 20;
        private int _seed = 37;
        private double _minWidthMm = 150;
        private double _maxWidthMm = 600;
        private double _minHeightMm = 150;
        private double _maxHeightMm = 600;
        private double _minDiameterMm = 100;
        private double _maxDiameterMm = 400;
        private double _minDepthMm = 100;
        private double _maxDepthMm = 300;
        private double _minSpacingMm = 150;
        private double _edgeClearanceMm = 100;
        private double _zoneSizePercent = 50;
        private bool _randomRotationEnabled = true;
        private bool _flipDepthDirection;
        private VoidToolsZone _selectedZone;
        private VoidBatchMode _batchMode;
        private VoidPlacementMode _placementMode;
        private string _currentRunId = string.Empty;
        private string _assetStatus = string.Empty;
        private SizeDistributionMode _sizeDistribution;
        private double _falloffPower = 1.5;
        private double _falloffVariance = 0.15;
        /// <summary>
        /// Null until PickFocalPoint succeeds, and Clear sets it back to null. A null value is
        /// passed through to the request as it is.
        /// </summary>
        private UV _focalPointUV;
        private string _focalPointStatus = "Not set (uses face center)";

        #region UI Lists and Commands

        /// <summary>
        /// Yields every value of the enum in declaration order, evaluated anew on each read. The
        /// other option lists below follow the same pattern.
        /// </summary>
        public System.Collections.Generic.IEnumerable<VoidToolsZone> ZoneOptions =>
            System.Enum.GetValues(typeof(VoidToolsZone)).Cast<VoidToolsZone>();

        public System.Collections.Generic.IEnumerable<VoidBatchMode> BatchModeOptions =>
            System.Enum.GetValues(typeof(VoidBatchMode)).Cast<VoidBatchMode>();

        public System.Collections.Generic.IEnumerable<VoidPlacementMode> PlacementOptions =>
            System.Enum.GetValues(typeof(VoidPlacementMode)).Cast<VoidPlacementMode>();

        public System.Collections.Generic.IEnumerable<SizeDistributionMode> SizeDistributionOptions =>
            System.Enum.GetValues(typeof(SizeDistributionMode)).Cast<SizeDistributionMode>();

        public ICommand PickFaceCommand { get; }
        public ICommand FindBatchCommand { get; }
        public ICommand PickBoundaryCommand { get; }
        public ICommand PickFocalPointCommand { get; }
        public ICommand SelectBatchCommand { get; }
        public ICommand DeleteBatchCommand { get; }
        public ICommand RefreshFamiliesCommand { get; }
        public ICommand ValidateCommand { get; }
        public ICommand ExecuteCommand { get; }
        public ICommand ClearCommand { get; }

        #endregion

        /// <summary>
        /// Settings are applied to the backing fields before the commands are built.
        /// RefreshFamilies runs last, so the family rows can merge with the saved per-family
        /// weights.
        /// </summary>
        public VoidToolsViewModel(UIDocument uidoc, Window window)
        {
            _uidoc = uidoc ?? throw new System.ArgumentNullException(nameof(uidoc));
            _window = window ?? throw new System.ArgumentNullException(nameof(window));

            // When the load yields null, ApplySettings returns at once and the field defaults
            // above remain.
            VoidToolsSettings settings = AQSettingsManager.Load<VoidToolsSettings>("VoidTools");
            ApplySettings(settings);

            // Every command is disabled while IsLoading is set, so a second Revit request cannot
            // start while a pick or refresh is pending.
            PickFaceCommand = new RelayCommand(PickFace, () => !IsLoading);
            FindBatchCommand = new RelayCommand(FindBatchOnFace, () => !IsLoading && HasHostFace);
            PickBoundaryCommand = new RelayCommand(PickBoundary, () => !IsLoading && HasHostFace);
            PickFocalPointCommand = new RelayCommand(PickFocalPoint, () => !IsLoading && HasHostFace && IsFocalGradient);
            SelectBatchCommand = new RelayCommand<VoidToolsBatchInfo>(SelectBatch, b => !IsLoading);
            DeleteBatchCommand = new RelayCommand<VoidToolsBatchInfo>(DeleteBatch, b => !IsLoading);
            RefreshFamiliesCommand = new RelayCommand(RefreshFamilies, () => !IsLoading);
            ValidateCommand = new RelayCommand(Validate, () => !IsLoading);
            // CanExecute adds host, boundary, sync run id and active family checks on top of
            // IsLoading.
            ExecuteCommand = new RelayCommand(Execute, CanExecute);
            ClearCommand = new RelayCommand(Clear, () => !IsLoading);

            StatusText = "Pick host face, refresh families, then run VoidTools.";
            AssetStatus = "Assets: " + VoidToolsFamilyAssetManager.GetAssetFolder();
            RefreshFamilies();
        }

        public System.Collections.ObjectModel.ObservableCollection<VoidToolsFamilyRow> Families { get; } =
            new System.Collections.ObjectModel.ObservableCollection<VoidToolsFamilyRow>();

        public string HostStatus
        {
            get => _hostStatus;
            set => SetProperty(ref _hostStatus, value);
        }

        public string BoundaryStatus
        {
            get => _boundaryStatus;
            set => SetProperty(ref _boundaryStatus, value);
        }

        public string ValidationStatus
        {
            get => _validationStatus;
            set => SetProperty(ref _validationStatus, value);
        }

        public string AssetStatus
        {
            get => _assetStatus;
            set => SetProperty(ref _assetStatus, value);
        }

        /// <summary>
        /// A change here alters which gradient options apply and whether PickFocalPointCommand is
        /// enabled, so both flags are re-raised and commands are re-queried.
        /// </summary>
        public SizeDistributionMode SelectedSizeDistribution
        {
            get => _sizeDistribution;
            set
            {
                if (SetProperty(ref _sizeDistribution, value))
                {
                    OnPropertyChanged(nameof(IsFocalGradient));
                    OnPropertyChanged(nameof(IsGradientMode));
                    RaiseCommandStates();
                }
            }
        }

        public bool IsFocalGradient => _sizeDistribution == SizeDistributionMode.FocalGradient;
        public bool IsGradientMode => _sizeDistribution != SizeDistributionMode.Uniform;

        public double FalloffPower
        {
            get => _falloffPower;
            // Clamped to the range 0.1 to 5.0. For example, 7 is stored as 5.0 and 0 is stored as
            // 0.1.
            set => SetProperty(ref _falloffPower, System.Math.Max(0.1, System.Math.Min(5.0, value)));
        }

        public double FalloffVariance
        {
            get => _falloffVariance;
            // Clamped to the range 0.0 to 0.5. For example, 0.8 is stored as 0.5.
            set => SetProperty(ref _falloffVariance, System.Math.Max(0.0, System.Math.Min(0.5, value)));
        }

        public string FocalPointStatus
        {
            get => _focalPointStatus;
            private set => SetProperty(ref _focalPointStatus, value);
        }

        public bool HasFocalPoint => _focalPointUV != null;

        public VoidBatchMode SelectedBatchMode
        {
            get => _batchMode;
            set
            {
                if (SetProperty(ref _batchMode, value))
                {
                    OnPropertyChanged(nameof(IsSyncMode));
                    OnPropertyChanged(nameof(ExecuteButtonText));
                    RaiseCommandStates();
                }
            }
        }

        public bool IsSyncMode => SelectedBatchMode == VoidBatchMode.Sync;

        public VoidPlacementMode SelectedPlacementMode
        {
            get => _placementMode;
            set
            {
                if (SetProperty(ref _placementMode, value))
                {
                    OnPropertyChanged(nameof(IsCountVisible));
                }
            }
        }

        public bool IsCountVisible => SelectedPlacementMode == VoidPlacementMode.FixedCount;

        public int Count
        {
            get => _count;
            set
            {
                // Never below 1: a bound value of 0 or -3 is stored as 1. A real change also
                // refreshes ItemCount.
                if (SetProperty(ref _count, System.Math.Max(1, value)))
                {
                    UpdateItemCount();
                }
            }
        }

        public int Seed
        {
            get => _seed;
            set => SetProperty(ref _seed, value);
        }

        public double MinWidthMm
        {
            get => _minWidthMm;
            // Each size bound is floored at 1 mm by SetPositive. The setters do not compare a
            // minimum with its maximum; only ApplySettings does that.
            set => SetPositive(ref _minWidthMm, value, nameof(MinWidthMm));
        }

        public double MaxWidthMm
        {
            get => _maxWidthMm;
            set => SetPositive(ref _maxWidthMm, value, nameof(MaxWidthMm));
        }

        public double MinHeightMm
        {
            get => _minHeightMm;
            set => SetPositive(ref _minHeightMm, value, nameof(MinHeightMm));
        }

        public double MaxHeightMm
        {
            get => _maxHeightMm;
            set => SetPositive(ref _maxHeightMm, value, nameof(MaxHeightMm));
        }

        public double MinDiameterMm
        {
            get => _minDiameterMm;
            set => SetPositive(ref _minDiameterMm, value, nameof(MinDiameterMm));
        }

        public double MaxDiameterMm
        {
            get => _maxDiameterMm;
            set => SetPositive(ref _maxDiameterMm, value, nameof(MaxDiameterMm));
        }

        public double MinDepthMm
        {
            get => _minDepthMm;
            set => SetPositive(ref _minDepthMm, value, nameof(MinDepthMm));
        }

        public double MaxDepthMm
        {
            get => _maxDepthMm;
            set => SetPositive(ref _maxDepthMm, value, nameof(MaxDepthMm));
        }

        public double MinSpacingMm
        {
            get => _minSpacingMm;
            // Spacing and clearance may be zero but never negative.
            set => SetNonNegative(ref _minSpacingMm, value, nameof(MinSpacingMm));
        }

        public double EdgeClearanceMm
        {
            get => _edgeClearanceMm;
            set => SetNonNegative(ref _edgeClearanceMm, value, nameof(EdgeClearanceMm));
        }

        public double ZoneSizePercent
        {
            get => _zoneSizePercent;
            set
            {
                // Clamped to the range 5 to 100 percent. For example, 2 becomes 5 and 140 becomes
                // 100.
                double clamped = System.Math.Min(100, System.Math.Max(5, value));
                if (SetProperty(ref _zoneSizePercent, clamped))
                    RaiseCommandStates();
            }
        }

        public bool RandomRotationEnabled
        {
            get => _randomRotationEnabled;
            set => SetProperty(ref _randomRotationEnabled, value);
        }

        public bool FlipDepthDirection
        {
            get => _flipDepthDirection;
            set => SetProperty(ref _flipDepthDirection, value);
        }

        /// <summary>
        /// A zone change affects boundary validity, the visibility of the zone size field and
        /// CanExecute, so all three flags are raised.
        /// </summary>
        public VoidToolsZone SelectedZone
        {
            get => _selectedZone;
            set
            {
                if (SetProperty(ref _selectedZone, value))
                {
                    OnPropertyChanged(nameof(IsModelLinesZone));
                    OnPropertyChanged(nameof(IsBoundaryValid));
                    OnPropertyChanged(nameof(IsZoneSizeApplicable));
                    RaiseCommandStates();
                }
            }
        }

        /// <summary>
        /// The zone size percentage applies only to zones other than the full face and the
        /// model-line boundary.
        /// </summary>
        public bool IsZoneSizeApplicable =>
            _selectedZone != VoidToolsZone.FullFace && _selectedZone != VoidToolsZone.ModelLines;

        public bool HasHostFace =>
            _hostId != ElementId.InvalidElementId && !string.IsNullOrWhiteSpace(_faceStableReference);

        /// <summary>
        /// A boundary counts only with three or more distinct model curves, the same threshold
        /// PickBoundary reports.
        /// </summary>
        public bool HasBoundary => _boundaryCurveIds.Count >= 3;
        public bool IsHostFaceValid => HasHostFace;
        /// <summary>
        /// True whenever the zone is not ModelLines. In the ModelLines zone it is true only once
        /// three or more curves are picked.
        /// </summary>
        public bool IsBoundaryValid => HasBoundary || SelectedZone != VoidToolsZone.ModelLines;
        public bool IsModelLinesZone => SelectedZone == VoidToolsZone.ModelLines;

        public System.Collections.ObjectModel.ObservableCollection<VoidToolsBatchInfo> FoundBatches => _foundBatches;

        public string CurrentRunId
        {
            get => _currentRunId;
            set
            {
                // Null is stored as an empty string. Assigning the current value again changes
                // nothing and skips the batch lookup below.
                if (SetProperty(ref _currentRunId, value ?? string.Empty))
                {
                    // When the id matches a found batch, Count is derived from the batch's highest
                    // index. For example, MaxIndex 14 gives Count 15, and a batch with MaxIndex -1
                    // still gives 1. The field is written directly, so UpdateItemCount is not run;
                    // only the Count change is announced.
                    var batch = _foundBatches.FirstOrDefault(b => b.RunId == _currentRunId);
                    if (batch != null)
                    {
                        _count = System.Math.Max(1, batch.MaxIndex + 1);
                        _lastFoundBatchIds = batch.AllIds;
                        OnPropertyChanged(nameof(Count));
                    }
                    OnPropertyChanged(nameof(ExecuteButtonText));
                    RaiseCommandStates();
                }
            }
        }

        public string ExecuteButtonText => IsSyncMode ? "Sync Batch" : "Create New";

        /// <summary>
        /// Mirrors ValidateLocal and adds the IsLoading check. The family test uses the same filter
        /// as BuildRequest and ActiveFamilyCount, so an enabled button means the request has at
        /// least one family.
        /// </summary>
        private bool CanExecute()
        {
            if (IsLoading || !HasHostFace)
                return false;

            if (SelectedZone == VoidToolsZone.ModelLines && !HasBoundary)
                return false;

            if (IsSyncMode && string.IsNullOrWhiteSpace(CurrentRunId))
                return false;

            return Families.Any(f => f.IsActive && f.Weight > 0 && f.SymbolId != ElementId.InvalidElementId);
        }

        /// <summary>
        /// PickObject runs in the Revit context. Geometry lookup and the batch search also happen
        /// there, and only the resulting values are handed to the UI thread.
        /// </summary>
        private void PickFace()
        {
            IsLoading = true;
            StatusText = "Pick a planar host face...";
            RaiseRevit(app =>
            {
                try
                {
                    // The window is hidden so the user can click in the Revit view. The finally
                    // block shows it again even when the pick is cancelled or throws.
                    _window.Dispatcher.Invoke(() => _window.Hide());
                    Reference picked;
                    try
                    {
                        picked = app.ActiveUIDocument.Selection.PickObject(
                            ObjectType.Face,
                            new HostFaceSelectionFilter(app.ActiveUIDocument.Document),
                            "Pick planar face for VoidTools");
                    }
                    finally
                    {
                        _window.Dispatcher.Invoke(() => _window.Show());
                    }
                    Document doc = app.ActiveUIDocument.Document;
                    Element host = doc.GetElement(picked.ElementId);
                    PlanarFace face = host?.GetGeometryObjectFromReference(picked) as PlanarFace;
                    string stableRef = null;
                    System.Collections.Generic.List<VoidToolsBatchInfo> batches = null;
                    // Only when the reference resolves to a PlanarFace are the stable reference
                    // and the existing batches computed. Otherwise both stay null and the UI
                    // branch returns early.
                    if (host != null && face != null)
                    {
                        stableRef = picked.ConvertToStableRepresentation(doc);
                        batches = VoidToolsEngine.FindBatchesOnFace(doc, host.Id, stableRef);
                    }
                    _window.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        // On a failed pick the previous host, face and batch list are kept
                        // unchanged.
                        if (host == null || face == null)
                        {
                            StatusText = "Selected reference is not a planar face.";
                            return;
                        }

                        _hostId = host.Id;
                        _faceStableReference = stableRef;
                        HostStatus = VoidToolsEngine.DescribeElement(host);
                        // The batch list is replaced rather than merged, so batches from a
                        // previously picked face disappear.
                        _foundBatches.Clear();
                        foreach (var b in batches)
                            _foundBatches.Add(b);

                        if (batches.Count > 0)
                        {
                            // The first batch returned becomes current, which also resets Count
                            // through the CurrentRunId setter.
                            CurrentRunId = batches[0].RunId;
                            StatusText = $"Host ready. Found {batches.Count} existing batches.";
                        }
                        else
                        {
                            StatusText = "Host face ready. No existing batches found.";
                        }
                        ValidationStatus = StatusText;
                        NotifyStateChanged();
                        RaiseCommandStates();
                    });
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    _window.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = "Pick face cancelled.";
                    });
                }
            }, ex =>
            {
                SetError("Pick face failed: " + ex.Message, ex);
            });
        }

        /// <summary>
        /// The picked curves replace any earlier boundary entirely. Duplicate references to the
        /// same element are collapsed by Distinct before counting.
        /// </summary>
        private void PickBoundary()
        {
            IsLoading = true;
            StatusText = "Pick closed model lines...";
            RaiseRevit(app =>
            {
                try
                {
                    _window.Dispatcher.Invoke(() => _window.Hide());
                    System.Collections.Generic.IList<Reference> refs;
                    try
                    {
                        refs = app.ActiveUIDocument.Selection.PickObjects(
                            ObjectType.Element,
                            new ModelCurveSelectionFilter(),
                            "Pick closed model lines for VoidTools zone");
                    }
                    finally
                    {
                        _window.Dispatcher.Invoke(() => _window.Show());
                    }
                    System.Collections.Generic.List<ElementId> ids = refs.Select(r => r.ElementId).Distinct().ToList();
                    _window.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        _boundaryCurveIds.Clear();
                        _boundaryCurveIds.AddRange(ids);
                        BoundaryStatus = ids.Count >= 3 ? $"{ids.Count} model lines selected" : "Need at least 3 model lines";
                        // The zone is switched to ModelLines even when fewer than three curves
                        // were picked. In that case CanExecute stays false until a valid boundary
                        // exists.
                        SelectedZone = VoidToolsZone.ModelLines;
                        ValidationStatus = ids.Count >= 3 ? "Boundary ready." : "Boundary needs at least 3 model lines.";
                        StatusText = ValidationStatus;
                        NotifyStateChanged();
                    });
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    _window.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = "Pick boundary cancelled.";
                    });
                }
            }, ex =>
            {
                SetError("Pick boundary failed: " + ex.Message, ex);
            });
        }

        /// <summary>
        /// Stores the picked point as UV coordinates on the host face, for use as the gradient
        /// origin when building requests.
        /// </summary>
        private void PickFocalPoint()
        {
            if (!HasHostFace)
                return;
            IsLoading = true;
            StatusText = "Click a point on or near the selected face to set gradient origin...";
            RaiseRevit(app =>
            {
                try
                {
                    _window.Dispatcher.Invoke(() => _window.Hide());
                    XYZ pickedPoint;
                    try
                    {
                        pickedPoint = app.ActiveUIDocument.Selection.PickPoint("Pick focal point for size gradient");
                    }
                    finally
                    {
                        _window.Dispatcher.Invoke(() => _window.Show());
                    }

                    Document doc = app.ActiveUIDocument.Document;
                    // Only the element id and the stable string are stored, so the face is
                    // resolved again here. Any failure while parsing or resolving leaves face
                    // null, which is reported as an invalid face.
                    Element host = doc.GetElement(_hostId);
                    PlanarFace face = null;
                    try
                    {
                        Reference r = Reference.ParseFromStableRepresentation(doc, _faceStableReference);
                        face = host?.GetGeometryObjectFromReference(r) as PlanarFace;
                    }
                    catch { }

                    _window.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        if (face == null)
                        {
                            StatusText = "Selected face is no longer valid. Pick face again.";
                            return;
                        }

                        IntersectionResult projection = null;
                        // Project returns null, or a result without a UV point, when the point
                        // cannot be projected. Both cases keep the previous focal point.
                        try { projection = face.Project(pickedPoint); }
                        catch { }

                        if (projection?.UVPoint == null)
                        {
                            StatusText = "Could not project point onto face. Try clicking closer to the face surface.";
                            return;
                        }

                        _focalPointUV = projection.UVPoint;
                        // The UV values are shown with three decimals. For example, U 1.23456 is
                        // displayed as 1.235.
                        FocalPointStatus = $"Set at UV ({_focalPointUV.U:F3}, {_focalPointUV.V:F3})";
                        OnPropertyChanged(nameof(HasFocalPoint));
                        StatusText = $"Focal point set. Gradient origin: UV ({_focalPointUV.U:F3}, {_focalPointUV.V:F3}).";
                        RaiseCommandStates();
                    });
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    _window.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = "Pick focal point cancelled.";
                    });
                }
            }, ex =>
            {
                SetError("Pick focal point failed: " + ex.Message, ex);
            });
        }

        /// <summary>
        /// Re-runs the batch search for the current host face without a new pick, using the stored
        /// host id and stable reference.
        /// </summary>
        private void FindBatchOnFace()
        {
            if (!HasHostFace)
            {
                ValidationStatus = "Pick a host face first.";
                StatusText = ValidationStatus;
                return;
            }
            IsLoading = true;
            StatusText = "Finding existing VoidTools batch on selected face...";
            RaiseRevit(app =>
            {
                Document doc = app.ActiveUIDocument.Document;
                System.Collections.Generic.List<VoidToolsBatchInfo> batches = VoidToolsEngine.FindBatchesOnFace(doc, _hostId, _faceStableReference);
                _window.Dispatcher.Invoke(() =>
                {
                    IsLoading = false;
                    _foundBatches.Clear();
                    foreach (var b in batches)
                        _foundBatches.Add(b);

                    if (batches.Count == 0)
                    {
                        // With no batches found, CurrentRunId keeps its old value. A sync run can
                        // therefore still target that id.
                        _lastFoundBatchIds.Clear();
                        ValidationStatus = "No existing VoidTools batch found on selected face.";
                        StatusText = ValidationStatus;
                        RaiseCommandStates();
                        return;
                    }
                    // As in PickFace, the first batch becomes current and its cutter count is
                    // reported in the status text.
                    CurrentRunId = batches[0].RunId;
                    ValidationStatus = batches.Count == 1
                        ? $"Found batch {CurrentRunId}: {batches[0].Count} cutters."
                        : $"Found {batches.Count} batches. Current: {CurrentRunId} ({batches[0].Count} cutters).";
                    StatusText = ValidationStatus;
                    RaiseCommandStates();
                });
            }, ex =>
            {
                SetError("Find batch failed: " + ex.Message, ex);
            });
        }

        /// <summary>
        /// Asks for confirmation on the UI thread before any Revit work. Declining or passing null
        /// leaves the model untouched.
        /// </summary>
        private void DeleteBatch(VoidToolsBatchInfo batch)
        {
            if (batch == null)
                return;
            MessageBoxResult result = MessageBox.Show(
                $"Are you sure you want to delete batch '{batch.RunId}' ({batch.Count} elements)?",
                "Delete Batch",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
                return;

            RaiseRevit(app =>
            {
                Document doc = app.ActiveUIDocument.Document;
                try
                {
                    // All elements of the batch are deleted in one named transaction. A failure is
                    // only shown in the status text, without the error dialog.
                    AQTransactionUtils.RunSuppressWarnings(doc, "Delete Batch " + batch.RunId, () =>
                    {
                        doc.Delete(batch.AllIds);
                    });

                    _window.Dispatcher.Invoke(() =>
                    {
                        _foundBatches.Remove(batch);
                        if (CurrentRunId == batch.RunId)
                        {
                            // If the deleted batch was current, the first remaining batch takes
                            // over. With none left the run id becomes empty, which disables
                            // Execute in Sync mode.
                            CurrentRunId = _foundBatches.Count > 0 ? _foundBatches[0].RunId : string.Empty;
                        }
                        StatusText = $"Deleted batch '{batch.RunId}'.";
                        RaiseCommandStates();
                    });
                }
                catch (System.Exception ex)
                {
                    _window.Dispatcher.Invoke(() => StatusText = "Error deleting batch: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Highlights the batch's elements in Revit, makes the batch current and switches to Sync
        /// mode, so the next Execute updates that batch.
        /// </summary>
        private void SelectBatch(VoidToolsBatchInfo batch)
        {
            if (batch == null || batch.AllIds.Count == 0)
                return;
            _uidoc.Selection.SetElementIds(batch.AllIds);
            CurrentRunId = batch.RunId;
            SelectedBatchMode = VoidBatchMode.Sync;
            StatusText = $"Selected {batch.AllIds.Count} elements from batch {batch.RunId}.";
        }

        /// <summary>
        /// Loads the default families into the document, lists the void symbols now present, and
        /// collects default family files that are missing. The rows are then rebuilt on the UI
        /// thread.
        /// </summary>
        private void RefreshFamilies()
        {
            IsLoading = true;
            StatusText = "Refreshing AQ void families...";
            RaiseRevit(app =>
            {
                Document doc = app.ActiveUIDocument.Document;
                int loaded = VoidToolsFamilyAssetManager.LoadDefaultFamilies(doc);
                System.Collections.Generic.List<FamilySymbol> symbols = VoidToolsFamilyAssetManager.GetLoadedVoidSymbols(doc);
                System.Collections.Generic.IReadOnlyList<string> missing = VoidToolsFamilyAssetManager.GetMissingDefaultFamilies();
                _window.Dispatcher.Invoke(() =>
                {
                    IsLoading = false;
                    // MergeFamilyRows keeps each row's user edits across refreshes, so refreshing
                    // does not reset weights or active flags.
                    MergeFamilyRows(symbols);
                    SelectedCount = ActiveFamilyCount;
                    ItemCount = Count;
                    // Missing files are listed by file name only. For example, a full path to a
                    // family file is shown as just its name.
                    AssetStatus = missing.Count == 0
                        ? $"Assets ready. Loaded {loaded}; found {Families.Count} symbols."
                        : "Missing default RFA: " + string.Join(", ", missing.Select(System.IO.Path.GetFileName));
                    StatusText = Families.Count == 0
                        ? AssetStatus
                        : $"Found {Families.Count} AQ void family types.";
                    RaiseCommandStates();
                });
            }, ex =>
            {
                SetError("Refresh families failed: " + ex.Message, ex);
            });
        }

        /// <summary>
        /// Unlike the other Revit actions this does not set IsLoading. The engine's summary becomes
        /// both the validation and the status text.
        /// </summary>
        private void Validate()
        {
            VoidToolsRequest request = BuildRequest();
            RaiseRevit(app =>
            {
                VoidToolsResult result = VoidToolsEngine.ValidateRequest(app.ActiveUIDocument.Document, request);
                _window.Dispatcher.Invoke(() =>
                {
                    ValidationStatus = result.Summary;
                    StatusText = result.Summary;
                    RaiseCommandStates();
                });
            }, ex =>
            {
                SetError("Validate failed: " + ex.Message, ex);
            });
        }

        /// <summary>
        /// Checks locally first, then saves settings before the run, so the current form values
        /// persist even when the run fails.
        /// </summary>
        private void Execute()
        {
            VoidToolsRequest request = BuildRequest();
            string localError = ValidateLocal(request);
            if (!string.IsNullOrWhiteSpace(localError))
            {
                ValidationStatus = localError;
                StatusText = localError;
                return;
            }
            SaveSettings();
            IsLoading = true;
            ProgressValue = 0;
            StatusText = IsSyncMode ? "Syncing void batch..." : "Creating new void batch...";
            RaiseRevit(app =>
            {
                VoidToolsResult result = VoidToolsEngine.Execute(app.ActiveUIDocument.Document, request, (done, total) =>
                {
                    // Throttles UI updates to every tenth item plus the final one. For total 25,
                    // updates fire at 10, 20 and 25, showing 40, 80 and 100 percent.
                    if (done % 10 != 0 && done != total)
                        return;

                    double pct = total > 0 ? done * 100.0 / total : 100;
                    // BeginInvoke queues the update without waiting, so the engine loop is not
                    // blocked on the UI thread.
                    _window.Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        ProgressValue = pct;
                        StatusText = IsSyncMode
                            ? $"Syncing void cutters {done}/{total}..."
                            : $"Creating void cutters {done}/{total}...";
                    }));
                });
                _window.Dispatcher.Invoke(() =>
                {
                    IsLoading = false;
                    // Any error leaves the bar at 0. A clean run shows 100 and counts created plus
                    // updated cutters.
                    ProgressValue = result.Errors > 0 ? 0 : 100;
                    SelectedCount = result.Created + result.Updated;
                    ItemCount = Count;
                    // The run id is adopted only after an error-free run that returned one. A new
                    // batch then becomes current for later syncs.
                    if (result.Errors == 0 && !string.IsNullOrWhiteSpace(result.RunId))
                    {
                        CurrentRunId = result.RunId;
                    }
                    ValidationStatus = result.Summary;
                    StatusText = result.Summary;
                    RaiseCommandStates();
                    // Only surface dialog when there are errors; success goes to status bar only.
                    if (result.Errors > 0)
                        AQMessageBox.ShowWarning(result.Summary, "37.VoidTools");
                });
            }, ex =>
            {
                SetError("Execute failed: " + ex.Message, ex);
            });
        }

        /// <summary>
        /// Returns the first failing rule as a message, or an empty string when all checks pass.
        /// The family check works on the request's already-filtered family list.
        /// </summary>
        private string ValidateLocal(VoidToolsRequest request)
        {
            if (!HasHostFace)
                return "Pick a host face first.";
            if (SelectedZone == VoidToolsZone.ModelLines && !HasBoundary)
                return "Pick a closed model-line boundary.";
            if (request.BatchMode == VoidBatchMode.Sync && string.IsNullOrWhiteSpace(request.RunId))
                return "Select or enter a Run Id to sync.";
            if (request.Families.Count == 0)
                return "Select at least one loaded AQ void family.";
            return string.Empty;
        }

        /// <summary>
        /// Snapshots the current state into a new request. Only rows that are active, have a
        /// positive weight and have a valid symbol are included. DeleteExtra is always true.
        /// </summary>
        private VoidToolsRequest BuildRequest()
        {
            return new VoidToolsRequest
            {
                HostId = _hostId,
                FaceStableReference = _faceStableReference,
                BoundaryCurveIds = new System.Collections.Generic.List<ElementId>(_boundaryCurveIds),
                Families = Families
                    .Where(f => f.IsActive && f.Weight > 0 && f.SymbolId != ElementId.InvalidElementId)
                    .Select(f => new VoidToolsFamilyRule
                    {
                        SymbolId = f.SymbolId,
                        FamilyName = f.FamilyName,
                        Shape = f.Shape,
                        Weight = f.Weight
                    })
                    .ToList(),
                Zone = SelectedZone,
                BatchMode = SelectedBatchMode,
                Count = Count,
                Seed = Seed,
                MinWidthMm = MinWidthMm,
                MaxWidthMm = MaxWidthMm,
                MinHeightMm = MinHeightMm,
                MaxHeightMm = MaxHeightMm,
                MinDiameterMm = MinDiameterMm,
                MaxDiameterMm = MaxDiameterMm,
                MinDepthMm = MinDepthMm,
                MaxDepthMm = MaxDepthMm,
                MinSpacingMm = MinSpacingMm,
                EdgeClearanceMm = EdgeClearanceMm,
                ZoneSizePercent = ZoneSizePercent,
                RandomRotationEnabled = RandomRotationEnabled,
                FlipDepthDirection = FlipDepthDirection,
                PlacementMode = SelectedPlacementMode,
                SizeDistribution = SelectedSizeDistribution,
                FocalPointUV = _focalPointUV,
                FalloffPower = FalloffPower,
                FalloffVariance = FalloffVariance,
                RunId = CurrentRunId,
                DeleteExtra = true
            };
        }

        /// <summary>
        /// Rebuilds Families from the loaded symbols. Each row's active flag and weight come from
        /// the existing row with the same family and type, then from saved settings by family name,
        /// then from the defaults (active, weight 50).
        /// </summary>
        private void MergeFamilyRows(System.Collections.Generic.List<FamilySymbol> symbols)
        {
            VoidToolsSettings settings = AQSettingsManager.Load<VoidToolsSettings>("VoidTools");
            // Saved entries are keyed by family name, ignoring case. When a name appears more than
            // once, the first entry wins. Missing settings give an empty dictionary.
            Dictionary<string, VoidToolsFamilySetting> savedFamilies = settings.Families
                ?.GroupBy(f => f.FamilyName, System.StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), System.StringComparer.OrdinalIgnoreCase) ?? new Dictionary<string, VoidToolsFamilySetting>(System.StringComparer.OrdinalIgnoreCase);

            // Existing rows are keyed by family and type joined with a bar, ignoring case, and
            // matched against the same key built for each symbol.
            Dictionary<string, VoidToolsFamilyRow> previous = Families.ToDictionary(
                f => f.FamilyName + "|" + f.TypeName,
                System.StringComparer.OrdinalIgnoreCase);
            // Handlers are detached before clearing, so discarded rows no longer update the count
            // or re-query commands.
            foreach (VoidToolsFamilyRow row in Families)
                row.PropertyChanged -= OnFamilyRowChanged;

            Families.Clear();
            foreach (FamilySymbol symbol in symbols)
            {
                string key = symbol.FamilyName + "|" + symbol.Name;
                bool active;
                VoidToolsFamilyRow old;
                VoidToolsFamilySetting saved;
                // Example: a new symbol whose family is saved as inactive with weight 20 gets a
                // row that is inactive with weight 20. A family with no saved entry is active with
                // weight 50.
                if (previous.TryGetValue(key, out old))
                    active = old.IsActive;
                else
                    active = !savedFamilies.TryGetValue(symbol.FamilyName, out saved) || saved.IsActive;

                int weight = previous.TryGetValue(key, out old)
                    ? old.Weight
                    : savedFamilies.TryGetValue(symbol.FamilyName, out saved)
                        ? saved.Weight : 50;

                var row = new VoidToolsFamilyRow
                {
                    IsActive = active,
                    FamilyName = symbol.FamilyName,
                    TypeName = symbol.Name,
                    Shape = VoidToolsFamilyAssetManager.InferShape(symbol.FamilyName),
                    Weight = weight,
                    Status = "Loaded",
                    SymbolId = symbol.Id
                };
                row.PropertyChanged += OnFamilyRowChanged;
                Families.Add(row);
            }
        }

        /// <summary>
        /// Only active-flag and weight edits can change ActiveFamilyCount and CanExecute, so other
        /// property changes are ignored.
        /// </summary>
        private void OnFamilyRowChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(VoidToolsFamilyRow.IsActive) || e.PropertyName == nameof(VoidToolsFamilyRow.Weight))
            {
                SelectedCount = ActiveFamilyCount;
                RaiseCommandStates();
            }
        }

        /// <summary>
        /// Resets the host, boundary, focal point and their status texts. Found batches,
        /// CurrentRunId and the numeric settings are left as they are.
        /// </summary>
        private void Clear()
        {
            _hostId = ElementId.InvalidElementId;
            _faceStableReference = string.Empty;
            _boundaryCurveIds.Clear();
            _focalPointUV = null;
            HostStatus = "No face selected";
            BoundaryStatus = "No boundary selected";
            FocalPointStatus = "Not set (uses face center)";
            ValidationStatus = "Cleared.";
            SelectedCount = 0;
            ProgressValue = 0;
            StatusText = "Cleared.";
            OnPropertyChanged(nameof(HasFocalPoint));
            NotifyStateChanged();
        }

        /// <summary>
        /// Writes the backing fields directly, without per-property notifications. Each maximum is
        /// raised to at least its minimum. For example, MinWidth 0 becomes 1, and MaxWidth 0.5 then
        /// becomes 1.
        /// </summary>
        private void ApplySettings(VoidToolsSettings settings)
        {
            if (settings == null)
                return;
            _count = System.Math.Max(1, settings.Count);
            _seed = settings.Seed;
            _minWidthMm = System.Math.Max(1, settings.MinWidthMm);
            _maxWidthMm = System.Math.Max(_minWidthMm, settings.MaxWidthMm);
            _minHeightMm = System.Math.Max(1, settings.MinHeightMm);
            _maxHeightMm = System.Math.Max(_minHeightMm, settings.MaxHeightMm);
            _minDiameterMm = System.Math.Max(1, settings.MinDiameterMm);
            _maxDiameterMm = System.Math.Max(_minDiameterMm, settings.MaxDiameterMm);
            _minDepthMm = System.Math.Max(1, settings.MinDepthMm);
            _maxDepthMm = System.Math.Max(_minDepthMm, settings.MaxDepthMm);
            _minSpacingMm = System.Math.Max(0, settings.MinSpacingMm);
            _edgeClearanceMm = System.Math.Max(0, settings.EdgeClearanceMm);
            // A stored value of zero or less falls back to 50 before the 5 to 100 clamp, so a
            // missing value yields 50 rather than 5.
            _zoneSizePercent = System.Math.Min(100.0, System.Math.Max(5.0, settings.ZoneSizePercent > 0 ? settings.ZoneSizePercent : 50.0));
            _randomRotationEnabled = settings.RandomRotationEnabled;
            _flipDepthDirection = settings.FlipDepthDirection;
            _selectedZone = settings.Zone;
            _batchMode = settings.BatchMode;
            _placementMode = settings.PlacementMode;
            _sizeDistribution = settings.SizeDistribution;
            // A falloff power of zero or less falls back to 1.5, and the result is then clamped to
            // the range 0.1 to 5.0.
            _falloffPower = System.Math.Max(0.1, System.Math.Min(5.0, settings.FalloffPower > 0 ? settings.FalloffPower : 1.5));
            _falloffVariance = System.Math.Max(0.0, System.Math.Min(0.5, settings.FalloffVariance));
            _currentRunId = settings.LastRunId ?? string.Empty;
            UpdateItemCount();
        }

        /// <summary>
        /// Persists the form values, the current run id and every family row, including inactive
        /// ones. A save failure is only logged, so it never interrupts Execute or Dispose.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                AQSettingsManager.Save("VoidTools", new VoidToolsSettings
                {
                    Count = Count,
                    Seed = Seed,
                    MinWidthMm = MinWidthMm,
                    MaxWidthMm = MaxWidthMm,
                    MinHeightMm = MinHeightMm,
                    MaxHeightMm = MaxHeightMm,
                    MinDiameterMm = MinDiameterMm,
                    MaxDiameterMm = MaxDiameterMm,
                    MinDepthMm = MinDepthMm,
                    MaxDepthMm = MaxDepthMm,
                    MinSpacingMm = MinSpacingMm,
                    EdgeClearanceMm = EdgeClearanceMm,
                    ZoneSizePercent = ZoneSizePercent,
                    RandomRotationEnabled = RandomRotationEnabled,
                    FlipDepthDirection = FlipDepthDirection,
                    Zone = SelectedZone,
                    BatchMode = SelectedBatchMode,
                    PlacementMode = SelectedPlacementMode,
                    SizeDistribution = SelectedSizeDistribution,
                    FalloffPower = FalloffPower,
                    FalloffVariance = FalloffVariance,
                    LastRunId = CurrentRunId,
                    Families = Families.Select(f => new VoidToolsFamilySetting
                    {
                        FamilyName = f.FamilyName,
                        Weight = f.Weight,
                        IsActive = f.IsActive
                    }).ToList()
                });
            }
            catch (System.Exception ex)
            {
                AQLogger.ErrorSilent("VoidToolsViewModel.SaveSettings", ex);
            }
        }

        /// <summary>
        /// Floors the value at 1 before storing it. For example, 0.4 or -20 is stored as 1, and
        /// commands are re-queried only on a real change.
        /// </summary>
        private void SetPositive(ref double field, double value, string propertyName)
        {
            if (SetProperty(ref field, System.Math.Max(1, value), propertyName))
                RaiseCommandStates();
        }

        /// <summary>
        /// Floors the value at 0, so -5 is stored as 0.
        /// </summary>
        private void SetNonNegative(ref double field, double value, string propertyName)
        {
            if (SetProperty(ref field, System.Math.Max(0, value), propertyName))
                RaiseCommandStates();
        }

        /// <summary>
        /// Shared failure handler for the Revit callbacks. It clears the loading and progress
        /// state, mirrors the message into both status texts, logs it and shows an error dialog.
        /// </summary>
        private void SetError(string message, System.Exception ex)
        {
            IsLoading = false;
            ProgressValue = 0;
            StatusText = message;
            ValidationStatus = message;
            AQLogger.ErrorSilent(message, ex);
            AQMessageBox.ShowError(message, "37.VoidTools");
        }

        /// <summary>
        /// Raises every derived flag at once. It is used after changes to fields such as _hostId or
        /// _boundaryCurveIds, which have no setters of their own to notify.
        /// </summary>
        private void NotifyStateChanged()
        {
            OnPropertyChanged(nameof(HasHostFace));
            OnPropertyChanged(nameof(HasBoundary));
            OnPropertyChanged(nameof(IsHostFaceValid));
            OnPropertyChanged(nameof(IsBoundaryValid));
            OnPropertyChanged(nameof(IsModelLinesZone));
            OnPropertyChanged(nameof(IsSyncMode));
            OnPropertyChanged(nameof(IsFocalGradient));
            OnPropertyChanged(nameof(IsGradientMode));
            OnPropertyChanged(nameof(HasFocalPoint));
            RaiseCommandStates();
        }

        private void UpdateItemCount()
        {
            ItemCount = Count;
            RaiseCommandStates();
        }

        /// <summary>
        /// Counts rows with the same filter used by CanExecute and BuildRequest, so SelectedCount
        /// matches the families a run would receive.
        /// </summary>
        private int ActiveFamilyCount =>
            Families.Count(f => f.IsActive && f.Weight > 0 && f.SymbolId != ElementId.InvalidElementId);

        private static void RaiseCommandStates()
        {
            // Asks WPF to re-evaluate CanExecute for commands subscribed to
            // CommandManager.RequerySuggested. This is static because it touches no instance
            // state.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Runs only once. It detaches the row handlers and saves the settings, so values edited
        /// without running Execute are also kept.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;
            _isDisposed = true;
            foreach (VoidToolsFamilyRow row in Families)
                row.PropertyChanged -= OnFamilyRowChanged;
            SaveSettings();
        }

        /// <summary>
        /// Limits the face pick to candidate host elements and to references that resolve to a
        /// PlanarFace in the document passed at construction.
        /// </summary>
        private sealed class HostFaceSelectionFilter : ISelectionFilter
        {
            private readonly Document _doc;
            public HostFaceSelectionFilter(Document doc) { _doc = doc; }
            public bool AllowElement(Element elem) => VoidToolsEngine.IsCandidateHost(elem);
            public bool AllowReference(Reference reference, XYZ position)
            {
                // Accept only planar faces.
                Element e = _doc.GetElement(reference.ElementId);
                return e?.GetGeometryObjectFromReference(reference) is PlanarFace;
            }
        }

        /// <summary>
        /// Accepts whole ModelCurve elements only. Every sub-element reference is rejected.
        /// </summary>
        private sealed class ModelCurveSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem) => elem is ModelCurve;
            public bool AllowReference(Reference reference, XYZ position)
            {
                return false;
            }
        }
    }
}
