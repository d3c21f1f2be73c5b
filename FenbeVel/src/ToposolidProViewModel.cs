/*
 * Backs the slab-point window. It loads saved options, watches the Revit selection, and splits
 * that selection into one slab (a Floor, a Toposolid, or an element whose category name contains
 * Floor or Slab) and the remaining target elements. Selection changes are debounced through a 250
 * ms timer before the snapshot is recomputed, and the snapshot drives the status texts and whether
 * the commands are enabled. Both commands save settings, build a request from the current fields
 * and selection, and pass an engine function to RaiseRevit; results are applied through the WPF
 * dispatcher. Dispose unhooks the selection handler, stops the timer and saves settings once.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using FenbeVel.WPF;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace FenbeVel;

public class ToposolidProViewModel : RevitViewModelBase, IDisposable
{
    private readonly UIDocument _uidoc;
    /// <summary>
    /// Debounce timer. Each selection change restarts it, so a refresh happens only after 250 ms
    /// without further changes.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer;
    /// <summary>
    /// Guards against selection events that arrive after Dispose, and against running Dispose
    /// twice.
    /// </summary>
    private bool _isDisposed;
    private int _slabSelectionCount;
    /// <summary>
    /// Counts every selected id that is not in the slab list. It can therefore include ids whose
    /// element lookup returned null, which GetSelectedTargetIds drops.
    /// </summary>
    private int _targetCount;
    /// <summary>
    /// Holds a real id only when exactly one slab-like element is selected; otherwise it is
    /// InvalidElementId.
    /// </summary>
    private ElementId _slabId = ElementId.InvalidElementId;
    private bool _addCornerPoints = true;
    private bool _addIntermediatePoints = true;
    private double _intermediateSpacingMm = 1000;
    private PointElevationMode _elevationMode = PointElevationMode.Bottom;
    private BoundaryMode _boundaryMode = BoundaryMode.FullPerimeter;
    private double _elevationOffsetMm;
    private string _lastSummary = "Ready.";
    private Document _doc => _uidoc.Document;

    public ToposolidProViewModel(UIDocument uidoc, Window window)
    {
        _uidoc = uidoc ?? throw new ArgumentNullException(nameof(uidoc));
        Title = "FenbeVel - Slab Pro";
        StatusText = "Chọn đúng 1 Floor/Slab/Toposolid và các đối tượng cần bám điểm trong Revit.";

        // Falls back to default options when nothing is stored for Key.
        var settings = AQSettingsManager.Load<ToposolidProSettings>(ToposolidProSettings.Key) ?? new ToposolidProSettings();
        _addCornerPoints = settings.AddCornerPoints;
        _addIntermediatePoints = settings.AddIntermediatePoints;
        _intermediateSpacingMm = settings.IntermediateSpacingMm;
        // Only the exact, case-sensitive text "Top" selects top. Anything else, including null or
        // "top", gives Bottom.
        _elevationMode = settings.ElevationMode == "Top"
            ? PointElevationMode.Top
            : PointElevationMode.Bottom;
        // Likewise, only the exact text "TrenchEnds" selects that mode; any other value means full
        // perimeter.
        _boundaryMode = settings.BoundaryMode == "TrenchEnds"
            ? BoundaryMode.TrenchEnds
            : BoundaryMode.FullPerimeter;
        _elevationOffsetMm = settings.ElevationOffsetMm;

        RefreshSelectionCommand = new RelayCommand(() => RequestRefresh(true), () => !IsLoading);
        ExecuteCommand = new RelayCommand(Execute, CanExecute);
        AlignToObjectTopCommand = new RelayCommand(AlignToObjectTop, CanExecuteAlignToObjectTop);

        _refreshTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        _refreshTimer.Tick += OnRefreshTimerTick;

        // Removed again in Dispose. The immediate refresh that follows makes the status match
        // whatever is already selected when the window opens.
        _uidoc.Application.SelectionChanged += OnSelectionChanged;
        RequestRefresh(true);
    }

    public ICommand RefreshSelectionCommand { get; }

    public ICommand ExecuteCommand { get; }

    public ICommand AlignToObjectTopCommand { get; }

    public string Title { get; }

    public bool AddCornerPoints
    {
        get { return _addCornerPoints; }
        set
        {
            // CanExecute depends on this flag, so the command states are re-queried.
            if (SetProperty(ref _addCornerPoints, value)) RaiseCommandStates();
        }
    }

    public bool AddIntermediatePoints
    {
        get { return _addIntermediatePoints; }
        set
        {
            if (SetProperty(ref _addIntermediatePoints, value))
            {
                // The spacing input follows this flag, so its enabled state is notified together
                // with the command states.
                OnPropertyChanged(nameof(IsIntermediateSpacingEnabled));
                RaiseCommandStates();
            }
        }
    }

    public bool IsIntermediateSpacingEnabled
    {
        get { return AddIntermediatePoints; }
    }

    /// <summary>
    /// Top and Bottom act as a radio pair over one field. Setting either one to false switches to
    /// the other mode, and the sibling property is notified because it reads the same field.
    /// </summary>
    public bool IsTopElevation
    {
        get { return _elevationMode == PointElevationMode.Top; }
        set
        {
            var mode = value ? PointElevationMode.Top : PointElevationMode.Bottom;
            if (SetProperty(ref _elevationMode, mode)) OnPropertyChanged(nameof(IsBottomElevation));
        }
    }

    public bool IsBottomElevation
    {
        get { return _elevationMode == PointElevationMode.Bottom; }
        set
        {
            var mode = value ? PointElevationMode.Bottom : PointElevationMode.Top;
            if (SetProperty(ref _elevationMode, mode)) OnPropertyChanged(nameof(IsTopElevation));
        }
    }

    /// <summary>
    /// Same paired pattern as the elevation properties, applied to the boundary mode.
    /// </summary>
    public bool IsFullPerimeterMode
    {
        get { return _boundaryMode == BoundaryMode.FullPerimeter; }
        set
        {
            var mode = value ? BoundaryMode.FullPerimeter : BoundaryMode.TrenchEnds;
            if (SetProperty(ref _boundaryMode, mode)) OnPropertyChanged(nameof(IsTrenchEndsMode));
        }
    }

    public bool IsTrenchEndsMode
    {
        get { return _boundaryMode == BoundaryMode.TrenchEnds; }
        set
        {
            var mode = value ? BoundaryMode.TrenchEnds : BoundaryMode.FullPerimeter;
            if (SetProperty(ref _boundaryMode, mode)) OnPropertyChanged(nameof(IsFullPerimeterMode));
        }
    }

    /// <summary>
    /// No command refresh is needed here because neither CanExecute method reads the offset. Any
    /// value, including a negative one, is accepted.
    /// </summary>
    public double ElevationOffsetMm
    {
        get { return _elevationOffsetMm; }
        set { SetProperty(ref _elevationOffsetMm, value); }
    }

    public double IntermediateSpacingMm
    {
        get { return _intermediateSpacingMm; }
        set
        {
            // A spacing of zero or less disables Execute, but only while intermediate points are
            // enabled.
            if (SetProperty(ref _intermediateSpacingMm, value)) RaiseCommandStates();
        }
    }

    /// <summary>
    /// One slab with id 123 gives "ID 123", two slabs give "2 slab/floor(s)", and no slab gives
    /// null.
    /// </summary>
    public string SlabStatus
    {
        get
        {
            if (_slabSelectionCount == 1 && _slabId != ElementId.InvalidElementId)
                return $"ID {_slabId.Value}";
            if (_slabSelectionCount > 1)
                return $"{_slabSelectionCount} slab/floor(s)";
            return null;
        }
    }

    public bool HasValidSingleSlabSelection
    {
        get { return _slabSelectionCount == 1 && _slabId != ElementId.InvalidElementId; }
    }

    public string TargetStatus
    {
        get
        {
            if (_targetCount <= 0)
                return null;
            return $"{_targetCount} object(s)";
        }
    }

    public bool HasTargetSelection
    {
        get { return _targetCount > 0; }
    }

    public string LastSummary
    {
        get { return _lastSummary; }
        set { SetProperty(ref _lastSummary, value); }
    }

    /// <summary>
    /// At least one point kind must be on. Spacing is checked only when intermediate points are on,
    /// so corners-only with a spacing of 0 can still run.
    /// </summary>
    private bool CanExecute()
    {
        return !IsLoading
               && HasValidSingleSlabSelection
               && HasTargetSelection
               && (AddCornerPoints || AddIntermediatePoints)
               && (!AddIntermediatePoints || IntermediateSpacingMm > 0);
    }

    /// <summary>
    /// Alignment ignores the point options and needs only one slab, at least one target, and no run
    /// in progress.
    /// </summary>
    private bool CanExecuteAlignToObjectTop()
    {
        return !IsLoading && HasValidSingleSlabSelection && HasTargetSelection;
    }

    private void Execute()
    {
        // Re-checks the same condition that enables the command and shows a warning instead of
        // running when it fails.
        if (!CanExecute())
        {
            AQMessageBox.ShowWarning("Selection hoặc thông số chưa hợp lệ.", null);
            return;
        }

        RunEngineAction(ToposolidProEngine.Execute, BuildRequest(), "Đang chuẩn bị Slab Pro...", r => $"Hoàn tất. Added {r.AddedPointCount} điểm.");
    }

    private void AlignToObjectTop()
    {
        if (!CanExecuteAlignToObjectTop())
        {
            AQMessageBox.ShowWarning("Selection chưa hợp lệ để align points.", null);
            return;
        }

        RunEngineAction(ToposolidProEngine.AlignExistingPointsToObjectTop, BuildRequest(), "Đang align existing points lên top của solid object...", r => $"Hoàn tất. Adjusted {r.AdjustedPointCount} điểm.");
    }

    /// <summary>
    /// Sets IsLoading before handing off the work, so every command reports disabled until one of
    /// the completion paths clears it. Settings are saved before the run starts.
    /// </summary>
    private void RunEngineAction(Func<Document, ToposolidProRequest, ToposolidProResult> engineFunc, ToposolidProRequest request, string startingStatus, Func<ToposolidProResult, string> successStatus)
    {
        IsLoading = true;
        ProgressValue = 0;
        StatusText = startingStatus;
        SaveSettings();

        RaiseRevit(app =>
        {
            try
            {
                // The engine gets the document from app.ActiveUIDocument, not from the UIDocument
                // this view model holds.
                var result = engineFunc(app.ActiveUIDocument.Document, request);
                // Property changes and the message box are routed through the WPF dispatcher with
                // Invoke.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    IsLoading = false;
                    ProgressValue = 100;
                    LastSummary = result.Summary;
                    // When Success is false, a generic status replaces the caller's text, but the
                    // summary and all messages are still shown in the dialog.
                    StatusText = result.Success ? successStatus(result) : "Hoàn tất với một số lỗi/skip.";
                    var detail = string.Join(Environment.NewLine, result.Messages);
                    AQMessageBox.ShowInfo(result.Summary + Environment.NewLine + Environment.NewLine + detail, "Slab Pro");
                    RaiseCommandStates();
                });
            }
            catch (Exception ex)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    IsLoading = false;
                    StatusText = "Lỗi: " + ex.Message;
                    AQMessageBox.ShowError(ex.Message, "Slab Pro");
                    RaiseCommandStates();
                });
            }
        }, ex =>
        {
            IsLoading = false;
            StatusText = "Lỗi: " + ex.Message;
            AQMessageBox.ShowError(ex.Message, "Slab Pro");
            RaiseCommandStates();
        });
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isDisposed) return;
        RequestRefresh(false);
    }

    private void OnRefreshTimerTick(object sender, EventArgs e)
    {
        // The timer is stopped so it acts as a one-shot: one tick per burst of changes.
        _refreshTimer.Stop();
        RefreshSelectionSnapshot();
    }

    /// <summary>
    /// With immediate, the timer is bypassed. Otherwise Stop then Start restarts the 250 ms wait,
    /// so three changes 100 ms apart produce one refresh 250 ms after the last change.
    /// </summary>
    private void RequestRefresh(bool immediate = false)
    {
        if (immediate)
        {
            _refreshTimer.Stop();
            RefreshSelectionSnapshot();
            return;
        }

        _refreshTimer.Stop();
        _refreshTimer.Start();
    }

    private void RefreshSelectionSnapshot()
    {
        var selectedIds = _uidoc.Selection.GetElementIds().ToList();
        // GetElement may yield null here; IsSlabElement returns false for null, so such ids are
        // not counted as slabs.
        var slabIds = selectedIds
            .Select(id => _doc.GetElement(id))
            .Where(IsSlabElement)
            .Select(e => e.Id)
            .ToList();

        _slabSelectionCount = slabIds.Count;
        _slabId = _slabSelectionCount == 1 ? slabIds[0] : ElementId.InvalidElementId;
        _targetCount = selectedIds.Count(id => !slabIds.Contains(id));

        // The base class counters show the full selection and the target part of it.
        SelectedCount = selectedIds.Count;
        ItemCount = _targetCount;
        OnPropertyChanged(nameof(SlabStatus));
        OnPropertyChanged(nameof(HasValidSingleSlabSelection));
        OnPropertyChanged(nameof(TargetStatus));
        OnPropertyChanged(nameof(HasTargetSelection));

        // The status text tells the user to select a slab when there are none, to keep only one
        // when there are several, and otherwise reports the synced counts.
        StatusText = _slabSelectionCount == 0
            ? "Chưa thấy Floor/Slab/Toposolid trong selection hiện tại."
            : (_slabSelectionCount > 1
                ? "Selection đang có nhiều hơn 1 Floor/Slab/Toposolid. Hãy giữ đúng 1 để chạy tool."
                : $"Selection synced. 1 slab + {_targetCount} target(s).");
        RaiseCommandStates();
    }

    private ToposolidProRequest BuildRequest()
    {
        // Targets are read again from the live selection rather than from the snapshot. Both
        // millimetre inputs are converted with MmToFeet.
        return new ToposolidProRequest
        {
            SlabId = _slabId,
            TargetIds = GetSelectedTargetIds(),
            AddCornerPoints = AddCornerPoints,
            AddIntermediatePoints = AddIntermediatePoints,
            IntermediateSpacingFeet = DCQUnitUtils.MmToFeet(IntermediateSpacingMm),
            ElevationMode = _elevationMode,
            ElevationOffsetFeet = DCQUnitUtils.MmToFeet(ElevationOffsetMm),
            BoundaryMode = _boundaryMode
        };
    }

    /// <summary>
    /// Excludes null lookups and slab-like elements, so the slab itself is never sent as a target.
    /// </summary>
    private List<ElementId> GetSelectedTargetIds()
    {
        return _uidoc.Selection.GetElementIds()
            .Where(id =>
            {
                var element = _doc.GetElement(id);
                return element != null && !IsSlabElement(element);
            })
            .ToList();
    }

    private void RaiseCommandStates()
    {
        // Asks WPF to re-query CanExecute on all commands, which re-evaluates the selection and
        // option checks.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// A type check runs first. Otherwise any category name containing "floor" or "slab" in any
    /// case matches. A missing category becomes an empty name and does not match.
    /// </summary>
    private static bool IsSlabElement(Element element)
    {
        if (element == null)
            return false;

        if (element is Floor || element is Toposolid)
            return true;

        var categoryName = element.Category?.Name ?? string.Empty;
        return categoryName.IndexOf("Floor", StringComparison.OrdinalIgnoreCase) >= 0
               || categoryName.IndexOf("Slab", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void SaveSettings()
    {
        // A failed save is logged silently and does not stop the run or the dispose that called
        // it.
        try
        {
            AQSettingsManager.Save(ToposolidProSettings.Key, new ToposolidProSettings
            {
                AddCornerPoints = AddCornerPoints,
                AddIntermediatePoints = AddIntermediatePoints,
                IntermediateSpacingMm = IntermediateSpacingMm,
                ElevationMode = _elevationMode == PointElevationMode.Top ? "Top" : "Bottom",
                ElevationOffsetMm = ElevationOffsetMm,
                BoundaryMode = _boundaryMode == BoundaryMode.TrenchEnds ? "TrenchEnds" : "FullPerimeter"
            });
        }
        catch (Exception ex)
        {
            AQLogger.ErrorSilent("ToposolidProViewModel.SaveSettings", ex);
        }
    }

    /// <summary>
    /// Safe to call more than once. Each teardown step has its own try, so a failure in one still
    /// lets the other run.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed) return;
        _isDisposed = true;
        SaveSettings();
        try { _uidoc.Application.SelectionChanged -= OnSelectionChanged; } catch { }
        try { _refreshTimer.Stop(); } catch { }
    }
}
