/*
 * Backs the grid/level end window. It tracks the Revit selection, counts the selected grids and
 * levels, and sends a bubble or 2D/3D extent request to ChangeBubbleGridEngine. Selection events
 * pass through the WPF dispatcher and RaiseRevit before RefreshSelection stores a sorted snapshot
 * of the document, the active view and the selected ids. Apply copies that snapshot and the user's
 * choices, sets IsLoading, and, inside RaiseRevit, checks that document, view and selection still
 * match before it executes. Dispose sets the disposed flag first so queued callbacks stop, then
 * detaches the selection handler.
 */
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using FenbeVel.WPF;

namespace FenbeVel;

public class ChangeBubbleGridViewModel : RevitViewModelBase, IDisposable
{
    private readonly UIApplication _app;
    private bool _disposed;
    private Document? _document;
    private long _viewId;
    /// <summary>
    /// Sorted ids of everything selected, not only datums; Apply compares the live selection
    /// against this array.
    /// </summary>
    private long[] _selection = Array.Empty<long>();
    /// <summary>
    /// Ids of only the selected Grid and Level elements, which are what the engine receives.
    /// </summary>
    private long[] _targets = Array.Empty<long>();
    private int _gridCount, _levelCount, _selectedTabIndex;
    private DatumEndChoice _bubbleTarget;
    private DatumEndChoice _extentEnds = DatumEndChoice.Both;
    private bool _target2D = true;
    private bool _viewSupported;
    public int GridCount { get => _gridCount; private set => SetProperty(ref _gridCount, value); }
    public int LevelCount { get => _levelCount; private set => SetProperty(ref _levelCount, value); }
    public int SelectedTabIndex { get => _selectedTabIndex; set => SetProperty(ref _selectedTabIndex, value); }
    public DatumEndChoice BubbleTarget { get => _bubbleTarget; set => SetProperty(ref _bubbleTarget, value); }
    public DatumEndChoice ExtentEnds { get => _extentEnds; set => SetProperty(ref _extentEnds, value); }
    public bool Target2D
    {
        get => _target2D;
        set { if (SetProperty(ref _target2D, value)) OnPropertyChanged(nameof(Target3D)); }
    }
    /// <summary>
    /// Setting Target3D to false does nothing. Setting it to true clears Target2D, whose setter
    /// raises change notifications for both properties.
    /// </summary>
    public bool Target3D { get => !Target2D; set { if (value) Target2D = false; } }
    public ICommand ApplyCommand { get; }

    public ChangeBubbleGridViewModel(UIApplication app)
    {
        _app = app;
        // Apply is enabled only when the view model is not disposed, the view is supported, no run
        // is in progress, and at least one grid or level is selected.
        ApplyCommand = new RelayCommand(Apply, () => !_disposed && _viewSupported && !IsLoading && SelectedCount > 0);
        StatusText = "Chọn Grid hoặc Level trong Revit; danh sách tự cập nhật.";
        var ui = _app.ActiveUIDocument;
        // Without an active document both arguments are null, which leaves the counts at zero and
        // the view unsupported.
        RefreshSelection(ui?.Document, ui?.Selection.GetElementIds().Select(id => id.Value).ToArray());
        _app.SelectionChanged += OnSelectionChanged;
    }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_disposed || IsLoading) return;
        try
        {
            var doc = e.GetDocument();
            var ids = e.GetSelectedElements().Select(id => id.Value).ToArray();
            // Document and ids are read inside the handler. The flags are then checked again at
            // each deferred step, because disposal or an Apply can begin in between.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_disposed || IsLoading) return;
                RaiseRevit(app =>
                {
                    // Events from a document other than the active one are ignored.
                    if (_disposed || IsLoading || app.ActiveUIDocument is not { Document: { } active } || !active.Equals(doc)) return;
                    RefreshSelection(doc, ids);
                });
            }));
        }
        catch (Exception ex) { AQLogger.ErrorSilent("GridEnds.SelectionChanged", ex); }
    }

    private void RefreshSelection(Document? doc, long[]? selectedIds)
    {
        var viewId = doc?.ActiveView?.Id.Value ?? 0;
        // Sorting makes the snapshot independent of selection order, so ids 9,3,5 and 3,5,9
        // compare equal.
        var snapshot = (selectedIds ?? Array.Empty<long>()).OrderBy(id => id).ToArray();
        // The change flag only decides whether the status text is rewritten; counts and targets
        // are recomputed on every call.
        var changed = !ReferenceEquals(doc, _document) || viewId != _viewId || !snapshot.SequenceEqual(_selection);
        _document = doc; _viewId = viewId; _selection = snapshot;
        // A null active view, a template or a sheet makes the view unsupported.
        _viewSupported = doc != null && doc.ActiveView is { IsTemplate: false } and not ViewSheet;
        var elements = doc == null ? Array.Empty<Element>()
            : snapshot.Select(id => doc.GetElement(new ElementId(id))).Where(e => e is Grid or Level).ToArray();
        _targets = elements.Select(e => e.Id.Value).ToArray();
        GridCount = elements.Count(e => e is Grid);
        LevelCount = elements.Count(e => e is Level);
        SelectedCount = GridCount + LevelCount;
        if (changed) StatusText = _viewSupported
            ? $"Đang chọn {GridCount} Grid, {LevelCount} Level. Chỉ áp dụng trong view hiện tại."
            : "View không hỗ trợ: mở trực tiếp Plan/Section/Elevation thay vì Sheet.";
        // Forces WPF to check ApplyCommand's enable condition again after the counts and view
        // support change.
        CommandManager.InvalidateRequerySuggested();
    }

    private static bool SelectionMatches(UIDocument ui, long[] snapshot)
        => ui.Selection.GetElementIds().Select(id => id.Value).OrderBy(id => id).SequenceEqual(snapshot);

    private void Apply()
    {
        if (!_viewSupported || SelectedCount == 0) { StatusText = "View không hỗ trợ hoặc chưa chọn Grid/Level trong view hợp lệ."; return; }
        if (!AObveTix.Require("ChangeBubble")) return;
        // Copies are taken before queueing, so later selection events or UI edits cannot alter a
        // request already sent.
        var expectedDocument = _document; var expectedView = _viewId; var expectedSelection = (long[])_selection.Clone(); var targets = (long[])_targets.Clone();
        // Tab 0 sends SetBubbles and any other tab sends SetExtents; the swap and toggle
        // operations are never requested from here.
        var operation = SelectedTabIndex == 0 ? ChangeBubbleGridOperation.SetBubbles : ChangeBubbleGridOperation.SetExtents;
        var extentEnds = ExtentEnds;
        var bubbleTarget = BubbleTarget;
        var target2D = Target2D;
        // While IsLoading is set, the command is disabled and selection events are ignored, until
        // the finally block or the error delegate clears it.
        IsLoading = true;
        try
        {
            RaiseRevit(app =>
            {
                try
                {
                    if (_disposed) return;
                    var ui = app.ActiveUIDocument;
                    if (!AObveTix.IsAllowed("ChangeBubble")) throw new InvalidOperationException("Quyền sử dụng không còn hợp lệ.");
                    // Any change of document, active view or selection since the snapshot stops
                    // the run with a message asking the user to select again.
                    if (ui is null || expectedDocument is null || !ui.Document.Equals(expectedDocument) || !expectedDocument.IsValidObject || ui.Document.ActiveView.Id.Value != expectedView || ui.Document.ActiveView is ViewSheet || !SelectionMatches(ui, expectedSelection)) throw new InvalidOperationException("Document, view hoặc selection đã đổi. Hãy chọn lại và bấm Apply.");
                    var result = ChangeBubbleGridEngine.Execute(ui.Document, new ChangeBubbleGridRequest
                    {
                        ViewId = expectedView, ElementIds = targets,
                        Operation = operation,
                        BubbleTarget = bubbleTarget,
                        ExtentEnds = extentEnds,
                        Target2D = target2D
                    });
                    ui.RefreshActiveView();
                    StatusText = $"Đã đổi {result.ChangedElements} phần tử / {result.ChangedEnds} đầu; bỏ qua {result.SkippedElements}.";
                }
                catch (Exception ex) { StatusText = "Không thực hiện được: " + ex.Message; }
                finally { IsLoading = false; CommandManager.InvalidateRequerySuggested(); }
            }, ex => { IsLoading = false; StatusText = "Lỗi thực thi: " + ex.Message; });
        }
        catch (Exception ex) { IsLoading = false; StatusText = "Không gửi được lệnh: " + ex.Message; }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before detaching, so handler calls and queued callbacks that are already
        // pending return early.
        _disposed = true;
        RaiseRevit(
            app => app.SelectionChanged -= OnSelectionChanged,
            ex => AQLogger.ErrorSilent("GridEnds.SelectionChanged detach", ex));
    }
}
