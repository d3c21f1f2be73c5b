/*
 * Drives a WPF window that divides existing Revit Parts along a pattern of cut lines laid on one
 * picked Part face. Settings are loaded in the constructor and saved in Dispose. Picking,
 * previewing, dividing and selecting results all go through Run, which hands work to RaiseRevit,
 * checks the document and the permission, and sends results back to the window through Ui. A
 * preview records two snapshots: the model revision counter, which DocumentChanged increments, and
 * a RuleSignature string of every rule input. Execute is enabled only while both snapshots still
 * match. Revit view, selection and document events, plus AObveTix.Changed, keep the notices and
 * command states current until Dispose detaches them.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using FenbeVel.WPF;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using System.Collections.ObjectModel;

namespace FenbeVel;

/// <summary>
/// Owns the Revit event subscriptions it adds in the constructor, so it must be disposed for
/// Dispose to detach them and save the settings.
/// </summary>
public sealed class WallPartToolsViewModel : RevitViewModelBase, IDisposable
{
    private readonly UIApplication _application;
    private readonly Document _document;
    private readonly string _documentGuid;
    private readonly WallPartToolsWindow _window;
    /// <summary>
    /// Dispose queues the removal of its Revit event handlers on this shared queue.
    /// </summary>
    private readonly AQRevitActionQueue _cleanupQueue;
    private bool _disposed;
    private bool _allowed;
    /// <summary>
    /// True from the moment Execute is clicked until its Revit callback finishes, so
    /// OnDocumentChanged does not count the divide's own model changes as user edits.
    /// </summary>
    private bool _executing;
    /// <summary>
    /// Set false by OnViewActivated when the active view belongs to another document; this disables
    /// every command.
    /// </summary>
    private bool _contextActive = true;
    private bool _previewReady;
    /// <summary>
    /// Empty means there is no valid preview, so Execute stays disabled; it is cleared on a new
    /// face pick and on any failed result.
    /// </summary>
    private string _previewSignature = string.Empty;
    /// <summary>
    /// Incremented for each DocumentChanged on this document outside an execute. Example: a preview
    /// taken at revision 3 goes stale when a wall edit raises this to 4.
    /// </summary>
    private int _modelRevision;
    private int _previewRevision;
    /// <summary>
    /// Joins every input that shapes the cuts with "|", including the picked face, the origin point
    /// and the profile id; changing any one value yields a different string, which marks the
    /// preview as stale.
    /// </summary>
    private string RuleSignature() => string.Join("|",
        Pattern, EnableU, EnableV, DistributionU, DistributionV, ReferenceDirection,
        SpacingUmm, SpacingVmm, Columns, Rows, RotationDeg,
        OffsetUmm, OffsetVmm, TileLengthMm, TileHeightMm, BondOffsetMm, AngleDeg,
        _hasOrigin, _originX, _originY, _originZ, _faceReference,
        DivideAllHostParts, GapMm, SelectedProfile?.UniqueId);
    /// <summary>
    /// Besides its own change, raises change notices for every pattern-dependent visibility flag so
    /// the bound fields show or hide together.
    /// </summary>
    public string Pattern { get => _pattern; set { if (SetProperty(ref _pattern, value)) { OnPropertyChanged(nameof(IsGrid)); OnPropertyChanged(nameof(ShowsTileLength)); OnPropertyChanged(nameof(ShowsTileHeight)); OnPropertyChanged(nameof(ShowsBond)); OnPropertyChanged(nameof(ShowsAngle)); OnPropertyChanged(nameof(ShowsOffset)); } } }
    public bool IsGrid => Pattern == "Grid";
    public bool ShowsTileLength => Pattern != "Grid";
    public bool ShowsTileHeight => Pattern is "Running Bond" or "Herringbone" or "Chevron";
    public bool ShowsBond => Pattern == "Running Bond";
    public bool ShowsAngle => Pattern == "Chevron";
    /// <summary>
    /// Offset fields show for any non-Grid pattern, and for Grid only when U spacing is fixed
    /// rather than equal divisions.
    /// </summary>
    public bool ShowsOffset => IsFixedSpacing || Pattern != "Grid";
    /// <summary>
    /// Notify re-evaluates the command states and notices that depend on this value.
    /// </summary>
    public bool CreateMode { get => _createMode; set { if (SetProperty(ref _createMode, value)) Notify(); } }
    public bool EnableU { get; set; } = true;
    public bool EnableV { get; set; } = false;
    /// <summary>
    /// Also refreshes ShowsOffset, which depends on both Pattern and DistributionU.
    /// </summary>
    public string DistributionU { get => _distributionU; set { if (SetProperty(ref _distributionU, value)) { OnPropertyChanged(nameof(IsFixedSpacing)); OnPropertyChanged(nameof(IsEqualDivisions)); OnPropertyChanged(nameof(ShowsOffset)); } } }
    public string DistributionV { get; set; } = "Fixed Spacing";
    public bool IsFixedSpacing => DistributionU != "Equal Divisions";
    public bool IsEqualDivisions => DistributionU == "Equal Divisions";
    public string ReferenceDirection { get; set; } = "Face U";
    public double SpacingUmm { get; set; } = 600;
    public double SpacingVmm { get; set; } = 600;
    public int Columns { get; set; } = 4;
    public int Rows { get; set; } = 4;
    public double TileLengthMm { get; set; } = 600;
    public double TileHeightMm { get; set; } = 300;
    public double BondOffsetMm { get; set; } = 300;
    public double AngleDeg { get; set; } = 45;
    public double RotationDeg { get; set; }
    public double OffsetUmm { get; set; }
    public double OffsetVmm { get; set; }
    public double OriginU { get; private set; }
    public double OriginV { get; private set; }
    public double GapMm { get; set; }
    public bool DivideAllHostParts { get => _divideAllHostParts; set { if (SetProperty(ref _divideAllHostParts, value)) Notify(); } }
    public ObservableCollection<WallPartToolsPartInfo> Parts { get; } = new();
    public ObservableCollection<WallPartToolsProfileChoice> Profiles { get; } = new();
    public WallPartToolsProfileChoice? SelectedProfile { get; set; }
    public string[] Distributions { get; } = { "Fixed Spacing", "Equal Divisions" };
    public string[] Directions { get; } = { "Face U", "Face V", "World Horizontal", "World Vertical" };
    public string[] Patterns { get; } = { "Grid", "Running Bond", "Herringbone", "Chevron", "Hexagon" };
    public string SourceLabel { get => _sourceLabel; private set => SetProperty(ref _sourceLabel, value); }
    public string SourceNotice { get; private set; } = string.Empty;
    public bool HasSourceNotice => SourceNotice.Length > 0;
    public string ResultText { get => _resultText; private set => SetProperty(ref _resultText, value); }
    /// <summary>
    /// Picks one message, in priority order: the permission message when not allowed; the
    /// return-to-document message when the context is inactive; the model-changed message when a
    /// face is picked and the model revision moved after the preview; otherwise the engine warning
    /// kept in _blocker.
    /// </summary>
    public string Blocker { get => _allowed ? (!_contextActive ? "Quay lại document đã mở tool." : (_previewRevision != _modelRevision && _faceReference.Length > 0 ? "Model đã đổi. Bấm Preview lại trước khi Divide." : _blocker)) : "Không có quyền Wall Part Tools. Tool Paid cần manifest máy chủ cho phép trước khi chia."; }
    public bool CanInteract => !_disposed && !IsLoading && _allowed && _contextActive;
    public string ExecuteText => "Divide Parts";

    public string PreviewNotice
    {
        // Shows the pick prompt until a face exists. After a preview it shows the stale message
        // once the rule signature or the model revision differs from the preview's snapshot, and
        // otherwise shows the notice built by Apply.
        get => _faceReference.Length == 0 ? "Chọn mặt Part, sau đó bấm Preview."
            : _previewSignature.Length > 0 && (_previewSignature != RuleSignature() || _previewRevision != _modelRevision)
                ? "Preview đã cũ. Bấm Preview lại trước khi chia."
                : _previewNotice;
    }
    public void RefreshPreviewNotice() => OnPropertyChanged(nameof(PreviewNotice));
    /// <summary>
    /// Incremented on every Apply so views bound to the loop and cut arrays can tell that a new
    /// result has arrived.
    /// </summary>
    public int PreviewRevision { get; private set; }
    /// <summary>
    /// LoopU, LoopV, LoopEnds and Cuts come straight from the engine result, and Apply never leaves
    /// them null.
    /// </summary>
    public double[] LoopU { get; private set; } = Array.Empty<double>();
    public double[] LoopV { get; private set; } = Array.Empty<double>();
    public int[] LoopEnds { get; private set; } = Array.Empty<int>();
    public WallPartToolsCut[] Cuts { get; private set; } = Array.Empty<WallPartToolsCut>();
    public ICommand PickPartFaceCommand { get; }
    public ICommand PickOriginCommand { get; }
    public ICommand PreviewCommand { get; }
    public ICommand ExecuteCommand { get; }
    public ICommand SelectResultCommand { get; }
    private string _hostUniqueId = string.Empty, _partUniqueId = string.Empty, _faceReference = string.Empty;
    private string _sourceLabel = "Chưa chọn nguồn.";
    private string _resultText = "Chưa chia Part. Preview không đổi model.";
    private string _blocker = string.Empty;
    private string _pattern = "Grid";
    private string _distributionU = "Fixed Spacing";
    private string _previewNotice = "Chọn mặt Part, sau đó bấm Preview.";
    private bool _createMode, _hasOrigin, _divideAllHostParts;
    private double _originX, _originY, _originZ;

    public WallPartToolsViewModel(UIApplication application, WallPartToolsWindow window)
    {
        // Binds to the document active at construction; its CreationGUID is sent in every request
        // as the expected document.
        _application = application; _document = application.ActiveUIDocument.Document; _documentGuid = _document.CreationGUID.ToString(); _window = window;
        _cleanupQueue = AQRevitActionQueue.Shared;
        // Saved values are checked: a blank pattern falls back to Grid, non-positive tile sizes
        // and angle fall back to 600, 300 and 45, while BondOffsetMm is taken as stored, even
        // zero.
        var settings = AQSettingsManager.Load<WallPartToolsSettings>("WallPartTools");
        CreateMode=settings.CreateMode; EnableU=settings.EnableU; EnableV=settings.EnableV; DistributionU=settings.DistributionU; DistributionV=settings.DistributionV; ReferenceDirection=settings.ReferenceDirection; SpacingUmm=settings.SpacingUmm; SpacingVmm=settings.SpacingVmm;
        Columns=settings.Columns; Rows=settings.Rows; RotationDeg=settings.RotationDeg; OffsetUmm=settings.OffsetUmm; OffsetVmm=settings.OffsetVmm; GapMm=settings.GapMm;
        Pattern = string.IsNullOrWhiteSpace(settings.Pattern) ? "Grid" : settings.Pattern;
        TileLengthMm = settings.TileLengthMm > 0 ? settings.TileLengthMm : 600;
        TileHeightMm = settings.TileHeightMm > 0 ? settings.TileHeightMm : 300;
        BondOffsetMm = settings.BondOffsetMm;
        AngleDeg = settings.AngleDeg > 0 ? settings.AngleDeg : 45;
        DivideAllHostParts = settings.DivideAllHostParts;
        // "None" is always the first choice, with an empty UniqueId, so SelectedProfile starts at
        // no profile.
        Profiles.Add(new WallPartToolsProfileChoice { Name = "None", UniqueId = string.Empty });
        // Lists only families that PartMakerMethodToDivideVolumes accepts as division profiles in
        // this document.
        foreach (var family in new FilteredElementCollector(_document).OfClass(typeof(Family)).Cast<Family>())
            if (PartMakerMethodToDivideVolumes.CanBeDivisionProfile(family.Id, _document)) Profiles.Add(new WallPartToolsProfileChoice { Name = family.Name, UniqueId = family.UniqueId });
        SelectedProfile = Profiles[0];
        _allowed = AObveTix.IsAllowed("WallPartTools");
        PickPartFaceCommand = new RelayCommand(PickPartFace, () => CanInteract);
        PickOriginCommand = new RelayCommand(PickOrigin, () => CanInteract && _faceReference.Length > 0);
        PreviewCommand = new RelayCommand(Preview, () => CanInteract && _faceReference.Length > 0);
        // Execute requires a successful preview with cuts, an unchanged model revision and an
        // unchanged rule signature.
        ExecuteCommand = new RelayCommand(Execute, () => CanInteract && _previewReady && _previewRevision == _modelRevision && _previewSignature == RuleSignature());
        // Enabled only when the last result listed at least one Part with a positive element id.
        SelectResultCommand = new RelayCommand(SelectResult, () => CanInteract && Parts.Any(part => part.ElementId > 0));
        _application.Application.DocumentChanged += OnDocumentChanged;
        _application.ViewActivated += OnViewActivated; _application.SelectionChanged += OnSelectionChanged; AObveTix.Changed += OnLicenseChanged;
        // Checks the current view and selection at once so the notice shows before the first event
        // arrives.
        RefreshSourceNotice(_application.ActiveUIDocument?.ActiveView, _application.ActiveUIDocument?.Selection.GetElementIds());
        StatusText = "Chọn mặt Part đã tạo để chia. Create Parts làm trong Revit trước.";
    }

    /// <summary>
    /// Snapshots the current fields into an engine request. Display strings are turned into engine
    /// tokens: "Equal Divisions" becomes "EqualDivisions" and any other value becomes
    /// "FixedSpacing"; "Running Bond" becomes "RunningBond", and the other patterns, such as
    /// "Hexagon", pass through unchanged.
    /// </summary>
    private WallPartToolsRequest BuildRequest(bool preview) => new()
    {
        ExpectedDocumentCreationGuid = _documentGuid,
        Operation = "DivideParts",
        HostUniqueId = _hostUniqueId,
        PartUniqueId = _partUniqueId,
        FaceStableReference = _faceReference,
        PreviewOnly = preview,
        EnableU = EnableU,
        EnableV = EnableV,
        DistributionU = DistributionU == "Equal Divisions" ? "EqualDivisions" : "FixedSpacing",
        DistributionV = DistributionV == "Equal Divisions" ? "EqualDivisions" : "FixedSpacing",
        ReferenceDirection = ReferenceDirection,
        SpacingUmm = SpacingUmm,
        SpacingVmm = SpacingVmm,
        Columns = Columns,
        Rows = Rows,
        RotationDeg = RotationDeg,
        OffsetUmm = OffsetUmm,
        OffsetVmm = OffsetVmm,
        Pattern = Pattern == "Running Bond" ? "RunningBond" : Pattern,
        TileLengthMm = TileLengthMm,
        TileHeightMm = TileHeightMm,
        BondOffsetMm = BondOffsetMm,
        AngleDeg = AngleDeg,
        HasOriginPoint = _hasOrigin,
        OriginX = _originX,
        OriginY = _originY,
        OriginZ = _originZ,
        GapMm = GapMm,
        ProfileUniqueId = SelectedProfile?.UniqueId,
        DivideAllHostParts = DivideAllHostParts,
    };

    /// <summary>
    /// Called inside every Revit callback. It throws InvalidOperationException when the window is
    /// disposed, when the bound document is invalid or not active, or when the permission check
    /// fails. Run catches that exception and shows its message as the status.
    /// </summary>
    private Document RequireContext(UIApplication app)
    {
        if (_disposed) throw new InvalidOperationException("Cửa sổ đã đóng.");
        if (!_document.IsValidObject || !_document.Equals(app.ActiveUIDocument?.Document)) throw new InvalidOperationException("Document đã đóng hoặc không còn đang hoạt động.");
        if (!AObveTix.IsAllowed("WallPartTools")) throw new InvalidOperationException("Quyền Wall Part Tools không còn hợp lệ.");
        return _document;
    }

    private void Run(Action<UIApplication> action)
    {
        // Returns without doing anything when interaction is blocked. Otherwise it marks the
        // window busy until the callback's finally clears it.
        if (!CanInteract) return; SetBusy(true); RaiseRevit(app =>
        {
            if (_disposed) return;
            try { RequireContext(app); action(app); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { Ui(() => StatusText = "Đã huỷ chọn; model không đổi."); }
            catch (Exception ex) { Ui(() => StatusText = ex.Message); AQLogger.ErrorSilent("WallPartTools UI failed", ex); }
            finally { Ui(() => SetBusy(false)); }
        }, ex =>
        {
            // This second callback takes an exception reported by RaiseRevit and clears the busy
            // state itself, because the action's finally block never ran.
            if (_disposed) return;
            StatusText = ex.Message; SetBusy(false);
        });
    }

    /// <summary>
    /// Rebuilds SourceNotice from scratch, so fixing a condition clears its message. A non-empty
    /// notice makes PickPartFace stop before picking.
    /// </summary>
    private void RefreshSourceNotice(View? view, IEnumerable<ElementId>? selectedIds)
    {
        var notices = new List<string>();
        try
        {
            if (view is not Element valid || !valid.IsValidObject)
                notices.Add("Chưa đọc được view.");
            else if (view.PartsVisibility is not (PartsVisibility.ShowPartsOnly or PartsVisibility.ShowPartsAndOriginal))
                notices.Add(
                    "View chưa hiện Part." + Environment.NewLine +
                    "Đặt Parts Visibility thành Show Parts hoặc Show Both.");
        }
        catch
        {
            notices.Add(
                "View này không hiện Part." + Environment.NewLine +
                "Hãy chuyển sang view có Show Parts hoặc Show Both.");
        }

        if (HostNeedsCreateParts(selectedIds))
        {
            notices.Add(
                "Đối tượng chọn chưa được Create Parts trong Revit." + Environment.NewLine +
                "Hãy tạo Part bằng lệnh Revit trước khi pick mặt.");
        }

        SourceNotice = string.Join(Environment.NewLine, notices);
        OnPropertyChanged(nameof(SourceNotice));
        OnPropertyChanged(nameof(HasSourceNotice));
    }

    /// <summary>
    /// Returns true only for a selection holding a wall, floor or ceiling with no Parts, scanned in
    /// order. The first Part, or the first host that already has Parts, ends the scan with false.
    /// Examples: [wall without parts] gives true, [wall without parts, Part] gives false, and an
    /// empty selection gives false.
    /// </summary>
    private bool HostNeedsCreateParts(IEnumerable<ElementId>? selectedIds)
    {
        if (selectedIds == null || !_document.IsValidObject) return false;
        var hostCandidate = false;
        foreach (ElementId id in selectedIds)
        {
            Element? element = _document.GetElement(id);
            if (element is Part) return false;
            BuiltInCategory? category = element?.Category?.BuiltInCategory;
            if (category == BuiltInCategory.OST_Walls ||
                category == BuiltInCategory.OST_Floors ||
                category == BuiltInCategory.OST_Ceilings)
            {
                hostCandidate = true;
                if (PartUtils.HasAssociatedParts(_document, element!.Id))
                    return false;
            }
        }

        return hostCandidate;
    }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs args)
    {
        if (_disposed) return;
        try
        {
            var changedDocument = args.GetDocument();
            if (!_document.IsValidObject || !changedDocument.Equals(_document)) return;
            // Selection data is read on the event's thread; the notice refresh then hops to the
            // dispatcher and back into RaiseRevit, where the active document is checked again.
            var ids = args.GetSelectedElements().ToArray();
            View? view = _application.ActiveUIDocument?.ActiveView;
            _window.Dispatcher.BeginInvoke(() =>
            {
                if (_disposed) return;
                RaiseRevit(app =>
                {
                    if (_disposed || app.ActiveUIDocument == null ||
                        !app.ActiveUIDocument.Document.Equals(_document)) return;
                    RefreshSourceNotice(view, ids);
                });
            });
        }
        catch (Exception ex) { AQLogger.ErrorSilent("WallPartTools selection", ex); }
    }

    private void PickPartFace()
    {
        Run(app => {
            RefreshSourceNotice(
                app.ActiveUIDocument?.ActiveView,
                app.ActiveUIDocument?.Selection.GetElementIds());
            // Stops without an error when the view or selection needs attention; the notice
            // already explains why.
            if (HasSourceNotice) return;
            // The window is hidden during the face pick and shown again in finally, even when the
            // pick is cancelled.
            Ui(() => _window.Hide()); Reference reference; try { reference = app.ActiveUIDocument.Selection.PickObject(ObjectType.Face, new PartFaceFilter(), "Chọn mặt phẳng hoặc mặt trụ đứng của Part cần chia."); } finally { Ui(() => _window.Show()); }
            var doc = RequireContext(app); var element = doc.GetElement(reference.ElementId);
            if (element is not Part part) throw new InvalidOperationException("Hãy chọn mặt của Part, không phải mặt host gốc.");
            _partUniqueId = part.UniqueId; var stable = reference.ConvertToStableRepresentation(doc);
            // A different face invalidates any origin point captured on the old one.
            if (_faceReference != stable) _hasOrigin = false;
            _faceReference = stable; _previewSignature = string.Empty; _previewReady = false;
            // BuildRequest runs after the new face is stored, so the analysis uses it; the result
            // is applied as a preview, but _previewSignature stays empty, so Execute still needs
            // an explicit Preview.
            var analysis = WallPartToolsEngine.Analyze(doc, BuildRequest(true));
            Ui(() => { Apply(analysis, true); }); });
    }
    private void PickOrigin()
    {
        Run(app => {
            // The stored stable reference is turned back into a face so the pick can be
            // constrained to its plane.
            var doc = RequireContext(app); var stable = Reference.ParseFromStableRepresentation(doc, _faceReference);
            var face = doc.GetElement(stable.ElementId)?.GetGeometryObjectFromReference(stable) as Face;
            if (face == null) throw new InvalidOperationException("Không đọc được mặt đã chọn để bắt điểm.");
            Ui(() => _window.Hide()); XYZ? picked; try { picked = PickOnFace(doc, app.ActiveUIDocument, face); } finally { Ui(() => _window.Show()); }
            // A null pick leaves the earlier origin unchanged. A new origin changes RuleSignature,
            // so an earlier preview becomes stale.
            if (picked == null) return; _hasOrigin=true; _originX=picked.X; _originY=picked.Y; _originZ=picked.Z;
            Ui(() => { _previewReady = false; StatusText = "Đã bắt điểm gốc. Bấm Preview để chiếu điểm lên mặt."; Notify(); }); });
    }

    /// <summary>
    /// For a planar face, sets a sketch plane on that face inside a TransactionGroup that is never
    /// committed; finally rolls it back, so the view's sketch plane change is undone after
    /// PickPoint. A cancel propagates; any other failure falls through to an unconstrained pick.
    /// </summary>
    private static XYZ? PickOnFace(Document doc, UIDocument ui, Face face)
    {
        const ObjectSnapTypes snaps = ObjectSnapTypes.Endpoints | ObjectSnapTypes.Midpoints
            | ObjectSnapTypes.Nearest | ObjectSnapTypes.Intersections | ObjectSnapTypes.Centers;
        Plane? plane = face is PlanarFace planar
            ? Plane.CreateByNormalAndOrigin(planar.FaceNormal, planar.Origin)
            : null;
        if (plane != null)
        {
            using var group = new TransactionGroup(doc, "FenbeVel origin snap");
            group.Start();
            try
            {
                using (Transaction tx = new(doc, "FenbeVel snap plane"))
                {
                    tx.Start();
                    ui.ActiveView.SketchPlane = SketchPlane.Create(doc, plane);
                    if (tx.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Không đặt được mặt phẳng bắt điểm.");
                }
                return ui.Selection.PickPoint(snaps, "Chọn điểm gốc. Có thể bắt đầu mút, trung điểm hoặc giao điểm.");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { throw; }
            catch { }
            finally { if (group.HasStarted() && !group.HasEnded()) group.RollBack(); }
        }

        // Reached for non-planar faces or after a failed plane setup; a point from a failed planar
        // attempt is projected onto the plane below.
        var free = ui.Selection.PickPoint(snaps,
            "Chọn điểm gốc. Có thể bắt đầu mút, trung điểm hoặc giao điểm.");
        if (plane == null || free == null) return free;
        var normal = plane.Normal.Normalize();
        var delta = free - plane.Origin;
        // Removes the component along the normal. Example: origin (0,0,0), normal (0,0,1), picked
        // (2,3,5): delta·normal is 5, so the result is (2,3,0).
        return plane.Origin + (delta - normal * delta.DotProduct(normal));
    }
    private void Preview()
    {
        // The request is built on the UI thread at click time, while the revision and signature
        // are captured inside the Revit callback, just before Apply.
        var request = BuildRequest(true);
        Run(app => { var result = WallPartToolsEngine.Analyze(RequireContext(app), request); var revision = _modelRevision; var signature = RuleSignature(); Ui(() => { Apply(result,true); _previewRevision = revision;
            // Only a successful result with at least one cut makes the preview ready.
            _previewSignature = signature; _previewReady = result.Success && result.CutCount > 0; Notify(); }); });
    }
    private void Execute()
    {
        if (!AObveTix.Require("WallPartTools")) return;
        // Outside CreateMode this rechecks the signature at click time and refuses with a status
        // message, forcing a new Preview.
        if (!CreateMode && _previewSignature != RuleSignature())
        {
            StatusText = "Thông số đã đổi sau Preview. Hãy Preview lại trước khi Divide.";
            _previewReady = false; Notify(); return;
        }
        // The revision is captured before queuing, so an edit that arrives before the Revit
        // callback runs is caught by the comparison inside it.
        var request = BuildRequest(false); var revision = _modelRevision; _executing = true;
        // _executing is reset in finally whether the engine succeeds or throws.
        Run(app => { try { if (_modelRevision != revision) throw new InvalidOperationException("Model đã đổi sau khi bấm lệnh. Hãy Preview lại."); var result = WallPartToolsEngine.Execute(RequireContext(app), request); Ui(() => Apply(result,false)); } finally { _executing = false; } });
    }
    private void SelectResult()
    {
        // Ids are copied on the UI thread; inside Revit the ids that no longer resolve are
        // dropped, and an error is raised only when none are left.
        var ids = Parts.Where(part => part.ElementId > 0).Select(part => part.ElementId).ToArray();
        Run(app =>
        {
            var doc = RequireContext(app);
            var resolved = ids.Select(id => doc.GetElement(new ElementId(id)))
                .Where(element => element != null).Select(element => element!.Id).ToList();
            if (resolved.Count == 0) throw new InvalidOperationException("Part kết quả không còn tồn tại.");
            app.ActiveUIDocument.Selection.SetElementIds(resolved);
            Ui(() => StatusText = $"Đã chọn {resolved.Count} Part kết quả.");
        });
    }
    /// <summary>
    /// Shared by previews and executes. A failed result clears the preview signature, which
    /// disables Execute. A blank SourceLabel keeps the previous label, and null arrays become empty
    /// ones.
    /// </summary>
    private void Apply(WallPartToolsResult result, bool preview)
    {
        if (!result.Success) _previewSignature = string.Empty;
        SourceLabel = string.IsNullOrWhiteSpace(result.SourceLabel) ? SourceLabel : result.SourceLabel; ResultText = result.Message; StatusText = result.Message;
        // Success with preview and zero cuts asks for changed sizes; success with cuts reports the
        // count; success after an execute appends a re-preview request; failure prefixes a
        // cannot-divide message.
        _previewNotice = result.Success
            ? preview ? result.CutCount == 0
                ? "Không có đường chia bên trong mặt. Đổi kích thước, số hàng/cột hoặc offset."
                : $"Preview hợp lệ: {result.CutCount} đường chia. Có thể thực hiện chia; kết quả Part sẽ được kiểm tra sau khi chạy."
                : result.Message + " Bấm Preview lại trước khi chia tiếp."
            : "Không thể chia với cấu hình này. " + result.Message;
        _blocker = result.Warning ?? string.Empty;
        LoopU = result.LoopU ?? Array.Empty<double>(); LoopV = result.LoopV ?? Array.Empty<double>(); LoopEnds = result.LoopEnds ?? Array.Empty<int>(); Cuts = result.Cuts ?? Array.Empty<WallPartToolsCut>();
        OriginU = result.OriginU; OriginV = result.OriginV; Parts.Clear();
        // The Parts list is replaced wholesale, and ItemCount follows its new size.
        foreach (var part in result.Parts ?? Array.Empty<WallPartToolsPartInfo>()) Parts.Add(part); ItemCount = Parts.Count;
        // After an execute, _previewReady is cleared so another divide needs a new Preview.
        PreviewRevision++; OnPropertyChanged(nameof(LoopU)); OnPropertyChanged(nameof(LoopV)); OnPropertyChanged(nameof(LoopEnds)); OnPropertyChanged(nameof(Cuts)); OnPropertyChanged(nameof(PreviewRevision)); if (!preview) _previewReady = false; Notify();
    }
    private void OnDocumentChanged(object? sender, DocumentChangedEventArgs args)
    { if (_disposed || _executing || !_document.IsValidObject || !_document.Equals(args.GetDocument())) return; _modelRevision++; _window.Dispatcher.BeginInvoke(() => { if (!_disposed) Notify(); }); }
    private void OnViewActivated(object? sender, ViewActivatedEventArgs args)
    {
        if (_disposed) return;
        // Computed on the event's thread; the flag is applied on the dispatcher, and the notice
        // refresh runs only when this document is active again.
        var active = _document.IsValidObject && _document.Equals(args.CurrentActiveView?.Document);
        _window.Dispatcher.BeginInvoke(() =>
        {
            if (_disposed) return;
            _contextActive = active;
            if (active)
                RaiseRevit(app => RefreshSourceNotice(
                    args.CurrentActiveView,
                    app.ActiveUIDocument?.Selection.GetElementIds()));
            Notify();
        });
    }
    private void OnLicenseChanged()
    {
        if (_disposed || _window.Dispatcher.HasShutdownStarted) return;
        _window.Dispatcher.BeginInvoke(() => {
            if (_disposed) return;
            _allowed = AObveTix.IsAllowed("WallPartTools");
            // When permission is revoked, the picked face, the result list and preview readiness
            // are dropped, so a new pick and preview are needed afterwards.
            if (!_allowed) { Parts.Clear(); _faceReference = string.Empty; _previewReady = false; }
            Notify(); }); }
    private void SetBusy(bool value) { IsLoading = value; Notify(); }
    /// <summary>
    /// Raises every derived property and asks WPF to re-query command availability, since
    /// CanExecute depends on fields that raise no change events.
    /// </summary>
    private void Notify() { OnPropertyChanged(nameof(CanInteract)); OnPropertyChanged(nameof(Blocker)); OnPropertyChanged(nameof(ExecuteText)); RefreshPreviewNotice(); CommandManager.InvalidateRequerySuggested(); }
    /// <summary>
    /// Runs the action at once on the dispatcher thread; otherwise it blocks on Dispatcher.Invoke
    /// and checks _disposed again first. It does nothing once the dispatcher is shutting down.
    /// </summary>
    private void Ui(Action action) { if (!_disposed && !_window.Dispatcher.HasShutdownStarted) { if (_window.Dispatcher.CheckAccess()) action(); else _window.Dispatcher.Invoke(() => { if (!_disposed) action(); }); } }
    public void Dispose()
    {
        // _disposed is set first, so pending callbacks and event handlers return early from now
        // on.
        if (_disposed) return; _disposed = true; AObveTix.Changed -= OnLicenseChanged;
        // A failed settings save is ignored so the cleanup below still runs.
        try { AQSettingsManager.Save("WallPartTools", new WallPartToolsSettings { CreateMode = CreateMode, EnableU = EnableU, EnableV = EnableV, DistributionU = DistributionU, DistributionV = DistributionV, ReferenceDirection = ReferenceDirection, SpacingUmm = SpacingUmm, SpacingVmm = SpacingVmm, Columns = Columns, Rows = Rows, RotationDeg = RotationDeg, OffsetUmm = OffsetUmm, OffsetVmm = OffsetVmm, GapMm = GapMm, DivideAllHostParts = DivideAllHostParts, Pattern = Pattern, TileLengthMm = TileLengthMm, TileHeightMm = TileHeightMm, BondOffsetMm = BondOffsetMm, AngleDeg = AngleDeg }); }
        catch { }
        // The Revit event handlers are removed through the shared action queue, and failures are
        // only logged.
        _cleanupQueue.Enqueue(app => { app.Application.DocumentChanged -= OnDocumentChanged; app.ViewActivated -= OnViewActivated; app.SelectionChanged -= OnSelectionChanged; },
            ex => AQLogger.ErrorSilent("WallPartTools cleanup failed", ex));
    }
    /// <summary>
    /// Accepts any reference on a Part element and rejects every other element, so host faces
    /// cannot be picked.
    /// </summary>
    private sealed class PartFaceFilter : ISelectionFilter { public bool AllowElement(Element element) => element is Part; public bool AllowReference(Reference reference, XYZ point) => true; }
}
