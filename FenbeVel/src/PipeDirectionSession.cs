/*
 * Runs an interactive tool that extends or branches pipes from a point picked in a 3D view. One
 * shared instance acts as the ExternalEvent handler. Window and gizmo callbacks only set flags and
 * raise the event, and Execute then does the Revit work in API context. Start records the picked
 * pipe and mode in a request and draws a direction gizmo. Each click sends the request to
 * PipeDirectionEngine and, on success, continues from the new pipe's open end. An Idling hook
 * stops the tool when the document or view changes, and redraws the gizmo when the view is panned,
 * zoomed, orbited or resized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace FenbeVel;

public sealed class PipeDirectionSession : IExternalEventHandler
{
    /// <summary>
    /// Create and Start both build this instance with its ExternalEvent on first use, so every
    /// window drives the same handler.
    /// </summary>
    private static PipeDirectionSession? _instance;
    private ExternalEvent? _event;
    private Document? _document;
    private PipeDirectionRequest? _request;
    private XYZ? _selected;
    private ElementId? _viewId;
    /// <summary>
    /// Execute reads these flags. _busy blocks new clicks and redraws until Execute finishes.
    /// </summary>
    private bool _stop;
    private bool _busy;
    private bool _redrawPending;
    private PipeDirectionGizmo? _gizmo;
    private UIApplication? _app;
    private string? _viewSignature;
    private readonly Dictionary<int, XYZ> _directions = new();
    private readonly List<int> _controls = new();
    /// <summary>
    /// Copied into the request on each click, so edits take effect at the next click.
    /// </summary>
    public double LengthMm { get; set; } = 1000;
    public BranchOption[] BranchTypes { get; private set; } = Array.Empty<BranchOption>();

    public sealed class BranchOption
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public double[] Diameters { get; set; }
    }
    /// <summary>
    /// Seeded from the picked pipe in Start. The window sets the diameter to -1 when no size is
    /// chosen.
    /// </summary>
    public long BranchPipeTypeId { get; set; }
    public double BranchDiameterMm { get; set; }
    public string Status { get; private set; }
    public event Action? Changed;
    public event Action<bool>? Picking;
    /// <summary>
    /// Relies on the event made in Create. Execute handles a pending pick before anything else.
    /// </summary>
    public void PickAgain() { _pickPending = true; _stop = false; _event!.Raise(); }
    private bool _pickPending;

    /// <summary>
    /// Does not start picking. It lists pipe types, each with the diameters the engine reports for
    /// it, drops types with none and sorts the rest by name. With no active document the list is
    /// empty.
    /// </summary>
    public static PipeDirectionSession Create(UIApplication app)
    {
        if (_instance == null)
        {
            _instance = new PipeDirectionSession();
            _instance._event = ExternalEvent.Create(_instance);
        }
        _instance._app = app;
        var doc = app.ActiveUIDocument?.Document;
        _instance.BranchTypes = doc == null ? Array.Empty<BranchOption>()
            : new FilteredElementCollector(doc).OfClass(typeof(PipeType)).Cast<PipeType>()
                .Select(t => new BranchOption { Id = t.Id.Value, Name = t.Name,
                    Diameters = PipeDirectionEngine.AvailableDiameters(doc, t.Id.Value) })
                .Where(t => t.Diameters.Length > 0).OrderBy(t => t.Name).ToArray();
        return _instance;
    }

    /// <summary>
    /// Must run in API context, as Execute calls it. Throws when the active view is perspective or
    /// not 3D. PickObject throws OperationCanceledException when the user cancels.
    /// </summary>
    public static PipeDirectionSession Start(UIApplication app)
    {
        if (_instance == null)
        {
            _instance = new PipeDirectionSession();
            _instance._event = ExternalEvent.Create(_instance);
        }
        var s = _instance;
        s.RemoveGuide();
        var doc = app.ActiveUIDocument!.Document;
        if (doc.ActiveView is not View3D v || v.IsPerspective) throw new InvalidOperationException("Mở view 3D trực giao trước khi chọn đầu ống.");
        var r = app.ActiveUIDocument.Selection.PickObject(ObjectType.PointOnElement, new PipeFilter(), "Chọn gần đầu hở của ống để nối tiếp.");
        var pipe = doc.GetElement(r) as Pipe;
        // Takes the unconnected end connector closest to the picked point, or null when the pipe
        // has none.
        var start = pipe!.ConnectorManager.Connectors.Cast<Connector>().Where(c => c.ConnectorType == ConnectorType.End && !c.IsConnected).OrderBy(c => c.Origin.DistanceTo(r.GlobalPoint)).FirstOrDefault();
        if (pipe.Location is not LocationCurve { Curve: Line line }) throw new InvalidOperationException("Chỉ chọn ống thẳng.");
        var projected = line.Project(r.GlobalPoint).XYZPoint;
        // Branches from the pipe body when no open end exists, or when that end lies farther from
        // the projected pick than the larger of the pipe diameter and 0.05 feet. For example, a
        // 0.1 ft pipe picked 0.5 ft from its open end branches.
        var useBranch = start == null || start.Origin.DistanceTo(projected) > Math.Max(pipe.Diameter, 0.05);
        s._document = doc;
        s.BranchPipeTypeId = pipe.GetTypeId().Value;
        // Internal lengths are feet, and 304.8 converts them to millimetres.
        s.BranchDiameterMm = pipe.Diameter * 304.8;
        s._viewId = v.Id;
        // ConnectorId is 0 in branch mode, where the pick point is used instead.
        s._request = new() { DocumentPath = doc.PathName, PipeId = pipe.Id.Value, ConnectorId = start?.Id ?? 0, UseBranchPoint = useBranch, PickX = projected.X, PickY = projected.Y, PickZ = projected.Z };
        s._stop = false;
        s._app = app;
        // Unsubscribing first keeps repeated starts from adding the handler twice.
        app.Idling -= s.OnIdle;
        app.Idling += s.OnIdle;
        s.DrawGuide(app);
        return s;
    }

    /// <summary>
    /// Rebuilds the gizmo from the request. In branch mode it is a full sphere at the pick point
    /// projected on the pipe, aligned with the pipe. Otherwise it sits at the open connector, along
    /// that connector's Z axis. Throws if that connector is gone or now connected. The view
    /// signature saved here is what OnIdle compares against.
    /// </summary>
    private void DrawGuide(UIApplication app)
    {
        RemoveGuide();
        var doc = _document!;
        var pipe = doc.GetElement(new ElementId(_request!.PipeId)) as Pipe;
        var connector = pipe?.ConnectorManager.Lookup(_request.ConnectorId);
        if (!_request.UseBranchPoint && (connector == null || connector.IsConnected)) throw new InvalidOperationException("Đầu ống đã thay đổi.");
        _gizmo = new(doc, _viewId!, Choose, Stop, RequestRedraw);
        _gizmo.FullSphere = _request.UseBranchPoint;
        var line = (Line)((LocationCurve)pipe!.Location).Curve;
        _gizmo.Update(app, _request.UseBranchPoint ? line.Project(new XYZ(_request.PickX, _request.PickY, _request.PickZ)).XYZPoint : connector!.Origin,
            _request.UseBranchPoint ? line.Direction : connector!.CoordinateSystem.BasisZ.Normalize());
        _viewSignature = ViewSignature(app);
        _selected = null;
        Status = "Di chuột chọn hướng; click để nối ống; Esc để dừng.";
        app.ActiveUIDocument.RefreshActiveView();
        Changed?.Invoke();
    }

    /// <summary>
    /// Ignored while a placement is running. The current length, type and diameter are copied in at
    /// click time. _busy is set before raising, so further clicks wait for Execute.
    /// </summary>
    private void Choose(int index)
    {
        if (_busy || _request == null || _gizmo == null) return;
        var dir = _gizmo.Direction(index);
        _request.LengthMm = LengthMm;
        _request.BranchPipeTypeId = BranchPipeTypeId;
        _request.BranchDiameterMm = BranchDiameterMm;
        _request.DirectionX = dir.X; _request.DirectionY = dir.Y; _request.DirectionZ = dir.Z;
        _request.PreviewOnly = false;
        _selected = dir; _busy = true; _event!.Raise();
    }

    public void Stop() { _stop = true; _event!.Raise(); }
    /// <summary>
    /// While busy no event is raised; the Execute already queued clears the flag and goes on to
    /// placement.
    /// </summary>
    private void RequestRedraw() { _redrawPending = true; if (!_busy) _event!.Raise(); }

    /// <summary>
    /// Checks run in a fixed order: pending pick, stop, same document and view, redraw, then
    /// placement. Any exception becomes the status text and removes the gizmo. The finally block
    /// always clears _busy and raises Changed, from Revit's context rather than the window's
    /// thread.
    /// </summary>
    public void Execute(UIApplication app)
    {
        try
        {
            if (_pickPending)
            {
                _pickPending = false;
                Picking?.Invoke(true);
                try { Start(app); }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { Status = "Đã hủy chọn."; }
                finally { Picking?.Invoke(false); }
                return;
            }
            // Dropping the request makes OnIdle return early, and Idling is unhooked.
            if (_stop) { RemoveGuide(); _request = null; if (_app != null) _app.Idling -= OnIdle; Status = "Đã dừng."; app.ActiveUIDocument?.RefreshActiveView(); return; }
            if (_request == null || app.ActiveUIDocument == null || !_document!.Equals(app.ActiveUIDocument.Document) || app.ActiveUIDocument.ActiveView.Id != _viewId) throw new InvalidOperationException("Document/view đã thay đổi. Dừng và chọn lại đầu ống.");
            // A plain redraw only refreshes the view. If a click is pending, the code falls
            // through to placement.
            if (_redrawPending) { _redrawPending = false; if (!_busy) { app.ActiveUIDocument.RefreshActiveView(); return; } }
            var res = PipeDirectionEngine.Execute(_document!, _request);
            Status = res.Message;
            // After a real placement, the tool moves to the new pipe's open connector in extend
            // mode and redraws the gizmo there.
            if (res.Success && !_request.PreviewOnly)
            {
                _request.PipeId = res.PipeId;
                _request.ConnectorId = res.OpenConnectorId;
                _request.UseBranchPoint = false;
                DrawGuide(app);
            }
        }
        catch (Exception ex) { Status = ex.Message; RemoveGuide(); }
        finally { _busy = false; Changed?.Invoke(); }
    }
    /// <summary>
    /// Joins the window rectangle, zoom corners and view right and up directions into one string,
    /// so any pan, zoom, resize or orbit changes it. First throws if the view has no open UI view.
    /// </summary>
    private string ViewSignature(UIApplication app)
    {
        var view = app.ActiveUIDocument!.ActiveView;
        var uiView = app.ActiveUIDocument.GetOpenUIViews().First(v => v.ViewId == view.Id);
        var rect = uiView.GetWindowRectangle();
        var corners = uiView.GetZoomCorners();
        return $"{rect.Left}:{rect.Top}:{rect.Right}:{rect.Bottom}:{corners[0]}:{corners[1]}:{view.RightDirection}:{view.UpDirection}";
    }
    /// <summary>
    /// A change of document or view, or any failure here, calls Stop, which raises the event for
    /// teardown. Redraws are skipped while a placement is running.
    /// </summary>
    private void OnIdle(object? sender, IdlingEventArgs args)
    {
        if (_request == null) return;
        try
        {
            if (_app!.ActiveUIDocument == null || !_document!.Equals(_app.ActiveUIDocument.Document) || _app.ActiveUIDocument.ActiveView.Id != _viewId)
            { Stop(); return; }
            if (ViewSignature(_app) != _viewSignature && !_busy)
            {
                DrawGuide(_app);
            }
        }
        catch { Stop(); }
    }
    /// <summary>
    /// Disposes the gizmo and clears the cached controls and directions.
    /// </summary>
    private void RemoveGuide()
    {
        _gizmo?.Dispose(); _gizmo = null;
        _controls.Clear(); _directions.Clear();
    }
    /// <summary>
    /// These members identify this server to Revit's temporary graphics handler service. GetName
    /// also names the external event.
    /// </summary>
    public Guid GetServerId() => ServerId;
    public ExternalServiceId GetServiceId() => ExternalServices.BuiltInExternalServices.TemporaryGraphicsHandlerService;
    public string GetName() => "FenbeVel Pipe Direction";
    public string GetVendorId() => "MELLALOR";
    public string GetDescription() => "Pipe endpoint direction selection";

    private static readonly Guid ServerId = new("46c81761-698c-4fc8-aa52-f34d2e0be891");
    /// <summary>
    /// Lets the pick accept only pipes.
    /// </summary>
    private sealed class PipeFilter : ISelectionFilter
    {
        public bool AllowElement(Element element) => element is Pipe;
        public bool AllowReference(Reference reference, XYZ point) => true;
    }
}
