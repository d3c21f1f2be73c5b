/*
 * Backs a WPF window that lets the user pick a reference viewport and send chosen sync options to
 * three engines: one for matched viewports on other sheets, one for other viewports on the same
 * sheet, and one that writes typed crop offsets to picked viewports. UI-thread code copies bound
 * state into locals, then passes a closure to RaiseRevit. That closure reads or edits the Revit
 * model and sends its results back through the attached window's Dispatcher. LoadData builds one
 * row per sheet, RunMatching fills each row's matched viewport for the current reference and match
 * method, and Execute sends the ticked matches to the cross-sheet engine. The same-sheet and
 * crop-offset tabs keep their own lists and requests, and Dispose saves the option settings and
 * detaches event handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Data;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// Gets IsLoading, StatusText, ProgressValue, ItemCount, SelectedCount, SetProperty,
    /// OnPropertyChanged and RaiseRevit from its base chain. Model edits and most model reads go
    /// through RaiseRevit callbacks, while the SelectionChanged handler reads the model directly
    /// inside the Revit event. IDisposable lets the owner save settings and unhook the Revit event
    /// when the window closes.
    /// </summary>
    public class ViewportSyncViewModel : RevitViewModelBase, IDisposable
    {
        /// <summary>
        /// The document the tool was opened on. Most RaiseRevit callbacks compare the active
        /// document against it and stop with a status message when they differ, and selection reads
        /// go through this UIDocument.
        /// </summary>
        private readonly UIDocument _uidoc;
        /// <summary>
        /// Null until a window is supplied. Callbacks that use _window?.Dispatcher skip their UI
        /// update when it is null, while LoadData and LoadReferenceViewport then apply their
        /// updates directly. The pick methods also hide and show this window around a Revit pick.
        /// </summary>
        private Window _window;
        private bool _isDisposed;
        /// <summary>
        /// Debounce timer for the sheet list view. It is created on the first ScheduleRefresh call
        /// and stopped and cleared in Dispose.
        /// </summary>
        private DispatcherTimer _filterTimer;
        public Document Doc => _uidoc.Document;
        /// <summary>
        /// InvalidElementId means no cross-sheet reference has been set. In that state SyncCommand
        /// is disabled, RunMatching returns at once, and both OnSelectionChanged and LoadData may
        /// adopt a single selected viewport as the reference.
        /// </summary>
        private ElementId _referenceViewportId = ElementId.InvalidElementId;
        /// <summary>
        /// Reference for the same-sheet tab, kept apart from the cross-sheet reference so that
        /// picking one leaves the other unchanged. ApplySameSheetCommand is enabled only once this
        /// holds a valid id.
        /// </summary>
        private ElementId _sameSheetReferenceViewportId = ElementId.InvalidElementId;
        /// <summary>
        /// Display placeholders shown until a reference is loaded. The detail number placeholder is
        /// a hyphen, the same fallback CaptureViewport uses when the parameter has no value.
        /// </summary>
        private string _sameSheetRefViewName = "—";
        private string _sameSheetRefSheetDisplay = "—";
        private string _refSheetNumber = "—";
        private string _refSheetName = "—";
        private string _refViewName = "—";
        private string _refViewTypeName = "—";
        private string _refDetailNumber = "-";
        /// <summary>
        /// Reference box center in millimetres, rounded to one decimal, plus its rotation. These
        /// values are for display only here: Execute sends the reference id, not these numbers.
        /// </summary>
        private double _refPositionX;
        private double _refPositionY;
        private ViewportRotation _refRotation;
        /// <summary>
        /// Cross-sheet sync options. SyncRotation starts true and the rest start false, but
        /// LoadSettings overwrites all ten from stored settings in the constructor unless loading
        /// throws first.
        /// </summary>
        private bool _syncRotation = true;
        private bool _syncCropBox;
        private bool _syncAnnotationCrop;
        private bool _syncScopeBox;
        private bool _syncGridExtents;
        private bool _syncLevelExtents;
        private bool _syncScale;
        private bool _syncViewportTitle;
        private bool _syncTemplate;
        private bool _syncSectionMarkers;
        /// <summary>
        /// Crop offsets in millimetres. The Grid values come from
        /// ViewportSyncGridExtents.CaptureFrame and the Ann values from
        /// ViewportSyncAnnotationCrop.TryRead, both rounded by ApplyCropOffsetRead. The user may
        /// edit them before ApplyCropOffsets sends all eight to the engine.
        /// </summary>
        private double _gridLeftMm;
        private double _gridRightMm;
        private double _gridTopMm;
        private double _gridBottomMm;
        private double _annLeftMm;
        private double _annRightMm;
        private double _annTopMm;
        private double _annBottomMm;
        /// <summary>
        /// Same-sheet tab options. AlignX starts true and the rest start false until LoadSettings
        /// replaces them, and ApplySameSheet maps each one onto the same-sheet request.
        /// </summary>
        private bool _sameSheetAlignX = true;
        private bool _sameSheetAlignY;
        private bool _sameSheetSyncCrop;
        private bool _sameSheetSyncAnnotation;
        private bool _sameSheetSyncGrid;
        private bool _sameSheetSyncLevel;
        private bool _sameSheetSyncScale;
        /// <summary>
        /// Labels for the match method picker. RunMatching compares MatchMethod against these exact
        /// strings, so a label renamed here without its matching branch would match nothing on any
        /// sheet.
        /// </summary>
        public ObservableCollection<string> MatchMethods { get; } = new ObservableCollection<string>
        {
            "Detail Number",
            "View Name",
            "View Type",
            "Align All"
        };

        /// <summary>
        /// Default method, replaced by the stored setting. The value must equal one of MatchMethods
        /// for RunMatching to enter a branch.
        /// </summary>
        private string _matchMethod = "Detail Number";
        /// <summary>
        /// One row per sheet in the model, rebuilt by LoadData. Each row in the list is subscribed
        /// to OnTargetSheetItemPropertyChanged, RunMatching fills its match fields, and the bound
        /// default view filters it through FilterSheets.
        /// </summary>
        public ObservableCollection<ViewportItem> TargetSheets { get; } = new ObservableCollection<ViewportItem>();

        /// <summary>
        /// Viewports on the same-sheet reference's sheet other than the reference itself. The
        /// contents are replaced as a whole each time siblings are captured.
        /// </summary>
        public ObservableCollection<ViewportItem> SameSheetViewports { get; } = new ObservableCollection<ViewportItem>();
        /// <summary>
        /// Viewports picked for the crop-offset tab. The Read and Apply commands stay disabled
        /// until at least one row here is ticked.
        /// </summary>
        public ObservableCollection<ViewportItem> CropOffsetViews { get; } = new ObservableCollection<ViewportItem>();

        /// <summary>
        /// FilterSheets tests the option by exact string. With Matches and Selected Only narrow the
        /// rows, and any other value, All Sheets included, shows every row that passes the text
        /// search.
        /// </summary>
        public ObservableCollection<string> FilterOptions { get; } = new ObservableCollection<string> { "All Sheets", "With Matches", "Selected Only" };
        private string _selectedFilterOption = "With Matches";

        public ElementId ReferenceViewportId { get => _referenceViewportId; set => SetProperty(ref _referenceViewportId, value); }
        public ElementId SameSheetReferenceViewportId { get => _sameSheetReferenceViewportId; set => SetProperty(ref _sameSheetReferenceViewportId, value); }
        public string SameSheetRefViewName { get => _sameSheetRefViewName; set => SetProperty(ref _sameSheetRefViewName, value); }
        public string SameSheetRefSheetDisplay { get => _sameSheetRefSheetDisplay; set => SetProperty(ref _sameSheetRefSheetDisplay, value); }
        /// <summary>
        /// Both sheet parts raise RefSheetDisplay when they change, because that property has no
        /// backing field and would not notify on its own. For example, number A101 and name Plan
        /// display as "A101 - Plan".
        /// </summary>
        public string RefSheetNumber { get => _refSheetNumber; set { if (SetProperty(ref _refSheetNumber, value)) OnPropertyChanged(nameof(RefSheetDisplay)); } }
        public string RefSheetName { get => _refSheetName; set { if (SetProperty(ref _refSheetName, value)) OnPropertyChanged(nameof(RefSheetDisplay)); } }
        public string RefSheetDisplay => $"{RefSheetNumber} - {RefSheetName}";
        public string RefViewName { get => _refViewName; set => SetProperty(ref _refViewName, value); }
        public string RefViewTypeName { get => _refViewTypeName; set => SetProperty(ref _refViewTypeName, value); }
        public string RefDetailNumber { get => _refDetailNumber; set => SetProperty(ref _refDetailNumber, value); }
        public double RefPositionX { get => _refPositionX; set => SetProperty(ref _refPositionX, value); }
        public double RefPositionY { get => _refPositionY; set => SetProperty(ref _refPositionY, value); }
        public ViewportRotation RefRotation { get => _refRotation; set => SetProperty(ref _refRotation, value); }
        
        public bool SyncRotation { get => _syncRotation; set => SetProperty(ref _syncRotation, value); }
        /// <summary>
        /// Crop box and scope box are mutually exclusive: turning one on clears the other through
        /// the field, with a change notice so the UI unchecks it. Turning one off leaves the other
        /// as it is.
        /// </summary>
        public bool SyncCropBox
        {
            get => _syncCropBox;
            set
            {
                if (SetProperty(ref _syncCropBox, value) && value)
                {
                    _syncScopeBox = false;
                    OnPropertyChanged(nameof(SyncScopeBox));
                }
            }
        }
        public bool SyncAnnotationCrop { get => _syncAnnotationCrop; set => SetProperty(ref _syncAnnotationCrop, value); }
        public bool SyncScopeBox
        {
            get => _syncScopeBox;
            set
            {
                if (SetProperty(ref _syncScopeBox, value) && value)
                {
                    _syncCropBox = false;
                    OnPropertyChanged(nameof(SyncCropBox));
                }
            }
        }
        public bool SyncGridExtents { get => _syncGridExtents; set => SetProperty(ref _syncGridExtents, value); }
        public bool SyncLevelExtents { get => _syncLevelExtents; set => SetProperty(ref _syncLevelExtents, value); }
        public bool SyncScale { get => _syncScale; set => SetProperty(ref _syncScale, value); }
        public bool SyncViewportTitle { get => _syncViewportTitle; set => SetProperty(ref _syncViewportTitle, value); }
        public bool SyncTemplate { get => _syncTemplate; set => SetProperty(ref _syncTemplate, value); }
        public bool SyncSectionMarkers { get => _syncSectionMarkers; set => SetProperty(ref _syncSectionMarkers, value); }

        public double GridLeftMm { get => _gridLeftMm; set => SetProperty(ref _gridLeftMm, value); }
        public double GridRightMm { get => _gridRightMm; set => SetProperty(ref _gridRightMm, value); }
        public double GridTopMm { get => _gridTopMm; set => SetProperty(ref _gridTopMm, value); }
        public double GridBottomMm { get => _gridBottomMm; set => SetProperty(ref _gridBottomMm, value); }
        public double AnnLeftMm { get => _annLeftMm; set => SetProperty(ref _annLeftMm, value); }
        public double AnnRightMm { get => _annRightMm; set => SetProperty(ref _annRightMm, value); }
        public double AnnTopMm { get => _annTopMm; set => SetProperty(ref _annTopMm, value); }
        public double AnnBottomMm { get => _annBottomMm; set => SetProperty(ref _annBottomMm, value); }

        public bool SameSheetAlignX { get => _sameSheetAlignX; set => SetProperty(ref _sameSheetAlignX, value); }
        public bool SameSheetAlignY { get => _sameSheetAlignY; set => SetProperty(ref _sameSheetAlignY, value); }
        public bool SameSheetSyncCrop { get => _sameSheetSyncCrop; set => SetProperty(ref _sameSheetSyncCrop, value); }
        public bool SameSheetSyncAnnotation { get => _sameSheetSyncAnnotation; set => SetProperty(ref _sameSheetSyncAnnotation, value); }
        public bool SameSheetSyncGrid { get => _sameSheetSyncGrid; set => SetProperty(ref _sameSheetSyncGrid, value); }
        public bool SameSheetSyncLevel { get => _sameSheetSyncLevel; set => SetProperty(ref _sameSheetSyncLevel, value); }
        public bool SameSheetSyncScale { get => _sameSheetSyncScale; set => SetProperty(ref _sameSheetSyncScale, value); }
        /// <summary>
        /// Changing the method rescans every sheet against the current reference straight away.
        /// Ticks the user set on rows that were already matched are kept by RunMatching's tick
        /// rule.
        /// </summary>
        public string MatchMethod 
        { 
            get => _matchMethod; 
            set 
            { 
                if (SetProperty(ref _matchMethod, value)) 
                    RunMatching(); 
            } 
        }

        private string _searchSheetText;
        /// <summary>
        /// Free text tested against sheet number or name by FilterSheets; null or whitespace shows
        /// every row. Each change only restarts the debounce timer.
        /// </summary>
        public string SearchSheetText 
        { 
            get => _searchSheetText; 
            set 
            { 
                if (SetProperty(ref _searchSheetText, value)) 
                    ScheduleRefresh(); 
            } 
        }

        /// <summary>
        /// Switching the filter only refreshes the view. It does not change which rows are ticked
        /// or matched.
        /// </summary>
        public string SelectedFilterOption 
        { 
            get => _selectedFilterOption; 
            set 
            { 
                if (SetProperty(ref _selectedFilterOption, value)) 
                    ScheduleRefresh(); 
            } 
        }

        private bool _selectAllTargetSheets;
        private bool _suppressMasterSync;

        public bool SelectAllTargetSheets
        {
            get => _selectAllTargetSheets;
            set
            {
                // While the master tick pushes its value into each row, _suppressMasterSync stops
                // every row's PropertyChanged from recomputing the master state mid-loop.
                if (SetProperty(ref _selectAllTargetSheets, value))
                {
                    _suppressMasterSync = true;
                    try
                    {
                        // Only rows that have a match and pass the current text and filter option
                        // are touched; hidden or unmatched rows keep their selection.
                        foreach (var item in TargetSheets)
                            if (item.HasMatch && FilterSheets(item))
                                item.IsSelected = value;
                    }
                    finally
                    {
                        _suppressMasterSync = false;
                    }
                    // Counts are updated once after the loop, because each row's notice was cut
                    // short by _suppressMasterSync before it could reach UpdateCounts.
                    UpdateCounts();
                    // The refresh is scheduled because the "Selected Only" filter depends on
                    // IsSelected, which just changed for many rows.
                    ScheduleRefresh();
                }
            }
        }

        /// <summary>
        /// Rows raise many property changes, but only IsSelected and HasMatch can change the master
        /// tick, so all other names are ignored.
        /// </summary>
        private void OnTargetSheetItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ViewportItem.IsSelected) || e.PropertyName == nameof(ViewportItem.HasMatch))
                RecomputeMasterCheckbox();
        }

        /// <summary>
        /// ItemCount counts every row, including rows hidden by the filter. SelectedCount counts
        /// every ticked row, including source or unmatched rows that Execute later skips.
        /// </summary>
        private void UpdateCounts()
        {
            ItemCount = TargetSheets.Count;
            SelectedCount = TargetSheets.Count(i => i.IsSelected);
        }

        /// <summary>
        /// The master tick is true only when at least one eligible row exists and all eligible rows
        /// are ticked; with no eligible rows it is false. The backing field is set directly to
        /// avoid re-entering the setter's select-all loop.
        /// </summary>
        private void RecomputeMasterCheckbox()
        {
            if (_suppressMasterSync)
                return;
            UpdateCounts();
            // Eligibility mirrors the select-all loop: matched rows that the current filter shows.
            // For example, three visible matched rows with two ticked give false, and ticking the
            // third makes it true.
            var eligible = TargetSheets.Where(i => i.HasMatch && FilterSheets(i)).ToList();
            bool anyEligible = eligible.Count > 0;
            bool allEligibleSelected = anyEligible && eligible.All(i => i.IsSelected);
            if (_selectAllTargetSheets != allEligibleSelected)
            {
                _selectAllTargetSheets = allEligibleSelected;
                OnPropertyChanged(nameof(SelectAllTargetSheets));
            }
        }

        /// <summary>
        /// Bound commands. Their CanExecute checks read IsLoading, reference ids and ticks, so code
        /// that sets a reference or replaces a list calls CommandManager.InvalidateRequerySuggested
        /// so these are checked again.
        /// </summary>
        public ICommand PickReferenceCommand { get; }
        public ICommand PickSameSheetReferenceCommand { get; }
        public ICommand SyncCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand NavigateToSheetCommand { get; }
        public ICommand ReadCropOffsetsCommand { get; }
        public ICommand ApplyCropOffsetsCommand { get; }
        public ICommand ApplySameSheetCommand { get; }
        public ICommand PickCropViewsCommand { get; }
        
        
        /// <summary>
        /// Lets the owner supply the window after construction. Until a window is attached,
        /// dispatcher-based updates from Revit callbacks are skipped and the pick methods have
        /// nothing to hide.
        /// </summary>
        public void AttachWindow(Window window) => _window = window;

        /// <summary>
        /// Commands are created first, LoadSettings then restores the options, LoadData then
        /// requests the sheet list, and only after that is the Revit SelectionChanged event
        /// subscribed. Dispose removes that subscription.
        /// </summary>
        public ViewportSyncViewModel(UIDocument uidoc, Window window = null)
        {
            _uidoc = uidoc;
            _window = window;

            // Most commands are disabled while IsLoading is true. NavigateToSheetCommand has no
            // CanExecute check and stays available during loads and scans.
            PickReferenceCommand = new RelayCommand(PickReference, () => !IsLoading);
            PickSameSheetReferenceCommand = new RelayCommand(PickSameSheetReference, () => !IsLoading);
            SyncCommand = new RelayCommand(Execute, () => !IsLoading && ReferenceViewportId != ElementId.InvalidElementId);
            RefreshCommand = new RelayCommand(LoadData, () => !IsLoading);
            NavigateToSheetCommand = new RelayCommand<ViewportItem>(NavigateToSheet);
            ApplySameSheetCommand = new RelayCommand(ApplySameSheet, () => !IsLoading && SameSheetReferenceViewportId != ElementId.InvalidElementId);
            PickCropViewsCommand = new RelayCommand(PickCropViews, () => !IsLoading);
            ReadCropOffsetsCommand = new RelayCommand(ReadCropOffsets, () => !IsLoading && CropOffsetViews.Any(i => i.IsSelected));
            ApplyCropOffsetsCommand = new RelayCommand(ApplyCropOffsets, () => !IsLoading && CropOffsetViews.Any(i => i.IsSelected));

            LoadSettings();
            LoadData();
            _uidoc.Application.SelectionChanged += OnSelectionChanged;
        }

        /// <summary>
        /// Stored options are applied through the public setters, so change notices reach the UI
        /// and the crop/scope exclusion runs. A failure is logged silently, and any values set
        /// before the failure stay as they are.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                // A null load result falls back to a new settings object, whose defaults are
                // defined in ViewportSyncSettings.
                var settings = AQSettingsManager.Load<ViewportSyncSettings>("ViewportSync") ?? new ViewportSyncSettings();
                // Assigning MatchMethod here runs RunMatching through its setter; with no
                // reference picked yet it returns at once.
                MatchMethod = settings.MatchMethod;
                SyncRotation = settings.SyncRotation;
                // SyncCropBox is applied before SyncScopeBox, so if stored settings have both
                // true, the scope box wins and the crop box ends up false.
                SyncCropBox = settings.SyncCropBox;
                SyncAnnotationCrop = settings.SyncAnnotationCrop;
                SyncScopeBox = settings.SyncScopeBox;
                SyncGridExtents = settings.SyncGridExtents;
                SyncLevelExtents = settings.SyncLevelExtents;
                SyncScale = settings.SyncScale;
                SyncViewportTitle = settings.SyncViewportTitle;
                SyncTemplate = settings.SyncTemplate;
                SyncSectionMarkers = settings.SyncSectionMarkers;
                SameSheetAlignX = settings.SameSheetAlignX;
                SameSheetAlignY = settings.SameSheetAlignY;
                SameSheetSyncCrop = settings.SameSheetSyncCrop;
                SameSheetSyncAnnotation = settings.SameSheetSyncAnnotation;
                SameSheetSyncGrid = settings.SameSheetSyncGrid;
                SameSheetSyncLevel = settings.SameSheetSyncLevel;
                SameSheetSyncScale = settings.SameSheetSyncScale;
            }
            catch (Exception ex) { AQLogger.ErrorSilent("ViewportSync.LoadSettings", ex); }
        }

        /// <summary>
        /// Writes the same eighteen options LoadSettings reads, under the same ViewportSync key, so
        /// a new option must be added to both methods. References, offsets and filter text are not
        /// saved.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                var settings = new ViewportSyncSettings
                {
                    MatchMethod = MatchMethod,
                    SyncRotation = SyncRotation,
                    SyncCropBox = SyncCropBox,
                    SyncAnnotationCrop = SyncAnnotationCrop,
                    SyncScopeBox = SyncScopeBox,
                    SyncGridExtents = SyncGridExtents,
                    SyncLevelExtents = SyncLevelExtents,
                    SyncScale = SyncScale,
                    SyncViewportTitle = SyncViewportTitle,
                    SyncTemplate = SyncTemplate,
                    SyncSectionMarkers = SyncSectionMarkers,
                    SameSheetAlignX = SameSheetAlignX,
                    SameSheetAlignY = SameSheetAlignY,
                    SameSheetSyncCrop = SameSheetSyncCrop,
                    SameSheetSyncAnnotation = SameSheetSyncAnnotation,
                    SameSheetSyncGrid = SameSheetSyncGrid,
                    SameSheetSyncLevel = SameSheetSyncLevel,
                    SameSheetSyncScale = SameSheetSyncScale
                };
                AQSettingsManager.Save("ViewportSync", settings);
            }
            catch (Exception ex) { AQLogger.ErrorSilent("ViewportSync.SaveSettings", ex); }
        }

        /// <summary>
        /// This event only fills in the reference while none is set; once a reference exists, later
        /// Revit selections are ignored until one is picked explicitly.
        /// </summary>
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Revit raises this event for every selection change. The early checks also skip it
            // after Dispose and while IsLoading is set, so it does nothing during a load, scan or
            // sync.
            if (_isDisposed || IsLoading || ReferenceViewportId != ElementId.InvalidElementId) return;
            try
            {
                // Reads the bound UIDocument's selection inside the event itself.
                // LoadReferenceViewport then captures the viewport's data and updates the UI, and
                // any error is logged through ErrorSilent.
                var ids = _uidoc.Selection.GetElementIds();
                // Exactly one selected element that is a viewport becomes the reference;
                // multi-selection or other element types are ignored.
                if (ids.Count == 1 && Doc.GetElement(ids.First()) is Viewport vp)
                    LoadReferenceViewport(Doc, vp);
            }
            catch (Exception ex) { AQLogger.ErrorSilent(nameof(OnSelectionChanged), ex); }
        }

        // ========== ViewportSnapshot ==========
        private struct ViewportSnapshot
        {
            /// <summary>
            /// Plain values copied out of Revit elements, so they can be carried from a Revit
            /// callback to the UI thread and applied by ApplyReferenceSnapshot without touching the
            /// model again. BoxCenter is in feet.
            /// </summary>
            public ElementId VpId;
            public string SheetNumber, SheetName, ViewName, ViewTypeName, DetailNumber;
            public XYZ BoxCenter;
            public ViewportRotation Rotation;
        }

        // ========== Shared helper: capture + populate from Viewport ==========
        private static ViewportSnapshot CaptureViewport(Document doc, Viewport vp)
        {
            // A missing view or sheet yields "N/A" text rather than an exception. The detail
            // number falls back to a hyphen when the parameter is absent or returns no string.
            View view = doc.GetElement(vp.ViewId) as View;
            ViewSheet sheet = doc.GetElement(vp.SheetId) as ViewSheet;

            return new ViewportSnapshot
            {
                VpId = vp.Id,
                SheetNumber = sheet?.SheetNumber ?? "N/A",
                SheetName = sheet?.Name ?? "N/A",
                ViewName = view?.Name ?? "N/A",
                ViewTypeName = view?.ViewType.ToString() ?? "N/A",
                DetailNumber = vp.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString() ?? "-",
                BoxCenter = vp.GetBoxCenter(),
                Rotation = vp.Rotation
            };
        }

        /// <summary>
        /// Snapshot, grid frame and annotation crop are read on the calling Revit thread, then
        /// pushed to bound properties through the window's dispatcher when a window is attached.
        /// </summary>
        private void LoadReferenceViewport(Document doc, Viewport vp)
        {
            if (vp == null)
                return;

            // The viewport's view is fetched again here because the grid frame and annotation crop
            // are read from the view itself, not from the snapshot.
            var snapshot = CaptureViewport(doc, vp);
            View viewportView = doc.GetElement(vp.ViewId) as View;
            var gridFrame = ViewportSyncGridExtents.CaptureFrame(viewportView);
            double annL = 0, annR = 0, annT = 0, annB = 0;
            // TryRead's result is ignored; the offsets start at zero, so a view without annotation
            // crop data shows zeros.
            ViewportSyncAnnotationCrop.TryRead(viewportView, out annL, out annR, out annT, out annB);

            if (_window != null)
            {
                _window.Dispatcher.Invoke(() =>
                {
                    ApplyReferenceSnapshot(snapshot);
                    ApplyCropOffsetRead(gridFrame, annL, annR, annT, annB);
                });
            }
            else
            {
                ApplyReferenceSnapshot(snapshot);
                ApplyCropOffsetRead(gridFrame, annL, annR, annT, annB);
            }
        }

        /// <summary>
        /// Must run on the UI thread: it sets bound properties and finishes by calling RunMatching,
        /// which copies TargetSheets before its own Revit request.
        /// </summary>
        private void ApplyReferenceSnapshot(ViewportSnapshot snapshot)
        {
            RefSheetNumber = snapshot.SheetNumber;
            RefSheetName = snapshot.SheetName;
            RefViewName = snapshot.ViewName;
            RefViewTypeName = snapshot.ViewTypeName;
            RefDetailNumber = snapshot.DetailNumber;
            // The box center is in feet and displayed in millimetres with one decimal, e.g. 1.0 ft
            // becomes 304.8.
            RefPositionX = Math.Round(DCQUnitUtils.FeetToMm(snapshot.BoxCenter.X), 1);
            RefPositionY = Math.Round(DCQUnitUtils.FeetToMm(snapshot.BoxCenter.Y), 1);
            RefRotation = snapshot.Rotation;
            ReferenceViewportId = snapshot.VpId;

            StatusText = $"Reference viewport set: {snapshot.ViewName}";
            // Matching runs again whenever the reference changes, so target rows always reflect
            // the current reference.
            RunMatching();
            // Makes WPF check CanExecute again, so SyncCommand becomes enabled as soon as the
            // reference id is valid.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Hides the window, confirms the active document, lets the user pick one viewport, and
        /// reads its view, sheet and sibling viewports inside the Revit callback. It then publishes
        /// everything on the dispatcher in one step. Nothing is published when the pick returns
        /// null or a non-viewport, and the window is shown again through finally.
        /// </summary>
        private void PickSameSheetReference()
        {
            RaiseRevit(app =>
            {
                try
                {
                    // The window is hidden during the pick so the user can click in the Revit
                    // view; finally shows it again even on cancel or error.
                    _window?.Dispatcher.Invoke(() => _window.Hide());

                    UIDocument uiDoc = app.ActiveUIDocument;
                    // The tool is bound to the document it opened with; if the user has switched
                    // to another document, the action stops instead of touching the wrong model.
                    if (uiDoc == null || !uiDoc.Document.Equals(_uidoc.Document))
                    {
                        _window?.Dispatcher.Invoke(() => StatusText = "Active document changed — please reopen the tool.");
                        return;
                    }

                    // The filter accepts only whole viewport elements, and AllowReference
                    // returning false rules out picking sub-references.
                    Reference pickedRef = uiDoc.Selection.PickObject(ObjectType.Element, new ViewportSelectionFilter(), "Chọn Viewport chuẩn trên sheet");
                    if (pickedRef == null)
                        return;

                    Element elem = uiDoc.Document.GetElement(pickedRef.ElementId);
                    if (elem is not Viewport vp)
                        return;

                    View view = uiDoc.Document.GetElement(vp.ViewId) as View;
                    ViewSheet sheet = uiDoc.Document.GetElement(vp.SheetId) as ViewSheet;
                    // Siblings are built here, inside the Revit callback, because building them
                    // reads elements and sheet frame data. Only the finished ViewportItem list
                    // crosses to the UI thread.
                    var siblings = CaptureSameSheetSiblings(uiDoc.Document, vp);

                    // With no window attached, the same-sheet reference and list are left unset,
                    // since every update in this method goes through _window?.Dispatcher.
                    _window?.Dispatcher.Invoke(() =>
                    {
                        SameSheetReferenceViewportId = vp.Id;
                        SameSheetRefViewName = view?.Name ?? "—";
                        SameSheetRefSheetDisplay = sheet == null ? "—" : $"{sheet.SheetNumber} - {sheet.Name}";
                        ReplaceSameSheetViewports(siblings);
                        StatusText = $"Same-sheet reference: {SameSheetRefViewName}";
                        CommandManager.InvalidateRequerySuggested();
                    });
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    _window?.Dispatcher.Invoke(() => StatusText = "Same-sheet selection cancelled.");
                }
                catch (Exception ex)
                {
                    // Other failures are logged through AQLogger.Error, and the existing
                    // same-sheet state is kept.
                    AQLogger.Error(nameof(PickSameSheetReference), ex);
                }
                finally
                {
                    _window?.Dispatcher.Invoke(() => _window.Show());
                }
            });
        }

        /// <summary>
        /// Follows the same hide, document check, pick and show sequence as PickSameSheetReference.
        /// The picked viewport goes through LoadReferenceViewport, which sets the display fields
        /// and runs matching across all sheets, so a new pick replaces any earlier reference.
        /// </summary>
        private void PickReference()
        {
            RaiseRevit(app =>
            {
                try
                {
                    if (_window != null)
                        _window.Dispatcher.Invoke(() => _window.Hide());
                    UIDocument uiDoc = app.ActiveUIDocument;
                    if (uiDoc == null || !uiDoc.Document.Equals(_uidoc.Document))
                    {
                        _window?.Dispatcher.Invoke(() => StatusText = "Active document changed — please reopen the tool.");
                        return;
                    }
                    Reference pickedRef = uiDoc.Selection.PickObject(ObjectType.Element, new ViewportSelectionFilter(), "Chọn một Viewport trên Sheet làm chuẩn");
                    if (pickedRef != null)
                    {
                        Element elem = uiDoc.Document.GetElement(pickedRef.ElementId);
                        if (elem is Viewport vp)
                            LoadReferenceViewport(uiDoc.Document, vp);
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    if (_window != null) _window.Dispatcher.Invoke(() => StatusText = "Reference selection cancelled.");
                }
                catch (Exception ex) { AQLogger.Error(nameof(PickReference), ex); }
                finally { if (_window != null) _window.Dispatcher.Invoke(() => _window.Show()); }
            });
        }

        // ========== LoadData & Matching ==========

        private void LoadData()
        {
            // IsLoading and the status are set on the UI thread before the Revit request, so the
            // gated commands turn off at once. Each path in the callback that reaches the UI
            // clears IsLoading again.
            IsLoading = true;
            StatusText = "Loading sheets...";
            RaiseRevit(app =>
            {
                try
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    if (doc == null || !doc.Equals(_uidoc.Document))
                    {
                        _window?.Dispatcher.Invoke(() => { IsLoading = false; StatusText = "Active document changed — please reopen the tool."; });
                        return;
                    }

                    // Sheets are ordered by sheet number as a string, so "A10" sorts before "A2".
                    var sheets = AQViewUtils.CollectAllSheets(doc).OrderBy(s => s.SheetNumber).ToList();
                    // Sheet data, including the collection name, is copied into plain tuples
                    // inside the Revit callback, so the refresh below builds rows without reading
                    // Revit elements.
                    var sheetData = sheets.Select(s => (Number: s.SheetNumber, Name: s.Name, Id: s.Id, Collection: AQViewUtils.GetSheetCollectionName(doc, s))).ToList();
                    // When no reference is set yet, a single viewport already selected in Revit
                    // becomes the reference once the list is built.
                    ViewportSnapshot? autoRefSnapshot = null;
                    if (ReferenceViewportId == ElementId.InvalidElementId)
                    {
                        try
                        {
                            // The current Revit selection is read through the bound UIDocument.
                            // Any failure is swallowed, so the sheet list still loads, just
                            // without an automatic reference.
                            var pickedIds = _uidoc.Selection.GetElementIds();
                            if (pickedIds.Count == 1 && doc.GetElement(pickedIds.First()) is Viewport pickedVp)
                                autoRefSnapshot = CaptureViewport(doc, pickedVp);
                        }
                        catch { }
                    }

                    // Runs on the UI thread. It rebuilds the rows, reattaches handlers and the
                    // filter, clears IsLoading, then re-matches or adopts the automatic reference.
                    // Rebuilding discards each row's earlier match and tick state.
                    Action refresh = () =>
                    {
                        // Handlers are detached from old rows before clearing so discarded items
                        // do not keep calling back into this view model.
                        foreach (var item in TargetSheets)
                            item.PropertyChanged -= OnTargetSheetItemPropertyChanged;
                        TargetSheets.Clear();
                        foreach (var d in sheetData)
                        {
                            var item = new ViewportItem(d.Number, d.Name, d.Id, d.Collection);
                            item.PropertyChanged += OnTargetSheetItemPropertyChanged;
                            TargetSheets.Add(item);
                        }

                        var view = CollectionViewSource.GetDefaultView(TargetSheets);
                        // Assigning Filter refreshes the default view, so the new rows are
                        // filtered straight away with the current text and option.
                        if (view != null) view.Filter = FilterSheets;

                        IsLoading = false;
                        StatusText = $"Loaded {TargetSheets.Count} sheets.";
                        UpdateCounts();
                        // An existing reference is re-matched against the fresh rows; otherwise
                        // the auto-picked viewport becomes the reference, which itself runs
                        // matching.
                        if (ReferenceViewportId != ElementId.InvalidElementId)
                            RunMatching();
                        else if (autoRefSnapshot.HasValue)
                            ApplyReferenceSnapshot(autoRefSnapshot.Value);
                    };

                    // With no window, the refresh runs on the callback's own thread and changes
                    // the observable collection there.
                    if (_window != null) _window.Dispatcher.Invoke(refresh); else refresh();
                }
                catch (Exception ex)
                {
                    AQLogger.Error(nameof(LoadData), ex);
                    _window?.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = "Load error: " + ex.Message;
                    });
                }
            });
        }

        /// <summary>
        /// Works in three stages: copy the rows and inputs on the UI thread, build one result per
        /// row inside the Revit callback, then write every result back on the dispatcher. A row
        /// whose sheet no longer exists gets no result and keeps its previous state.
        /// </summary>
        private void RunMatching()
        {
            // With no reference, nothing is copied and IsLoading is not set, so the MatchMethod
            // setter and LoadSettings can call this at any time.
            if (ReferenceViewportId == ElementId.InvalidElementId) return;
            IsLoading = true;
            StatusText = "Scanning for matching viewports...";

            // Selection and match state are copied here on the UI thread, because the Revit
            // callback below must not read the observable items; WasSelected and HadMatch feed the
            // tick rule applied per sheet.
            var sheetSnapshots = TargetSheets.Select(item => (
                    Item: item,
                    SheetId: item.SheetId,
                    WasSelected: item.IsSelected,
                    HadMatch: item.HasMatch)).ToList();

            // Reference id and match method are captured now so a change made while the Revit
            // request is queued does not alter this scan halfway through.
            ElementId refVpId = ReferenceViewportId;
            string matchMethod = MatchMethod;

            RaiseRevit(app =>
            {
                try
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    if (doc == null || !doc.Equals(_uidoc.Document))
                    {
                        _window?.Dispatcher.Invoke(() => { IsLoading = false; StatusText = "Active document changed — please reopen the tool."; });
                        return;
                    }

                    // The reference may have been deleted since it was picked. The scan then stops
                    // with an error status, and no rows are changed.
                    var refVp = doc.GetElement(refVpId) as Viewport;
                    if (refVp == null)
                    {
                        _window?.Dispatcher.Invoke(() => { IsLoading = false; StatusText = "Error: Reference viewport not found."; });
                        return;
                    }

                    View refView = doc.GetElement(refVp.ViewId) as View;
                    // Reference values are read once per scan rather than once per sheet. An
                    // absent detail number becomes an empty string, which the branch tests below
                    // treat as having no value.
                    string refDetailNumber = refVp.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString() ?? "";
                    string refViewName = refView?.Name ?? "";
                    var refViewType = refView?.ViewType;

                    // Each result carries the row, the matched id and the display texts, plus a
                    // nested status tuple whose Selected and IsSource flags are applied to the row
                    // later.
                    var results = new List<(ViewportItem Item, ElementId VpId, string ViewName, string ViewTypeName, string DetailNumber, string PosX, string PosY, (string Status, string MatchResult, string Details, bool Selected, bool IsSource) Status)>();

                    foreach (var snap in sheetSnapshots)
                    {
                        try
                        {
                            // A sheet deleted after LoadData is skipped entirely, so its row keeps
                            // its old match and tick values.
                            var targetSheet = doc.GetElement(snap.SheetId) as ViewSheet;
                            if (targetSheet == null) continue;

                            // The reference viewport's own sheet is listed as the source and never
                            // selected, so sync cannot target the reference against itself.
                            if (refVp.SheetId == snap.SheetId)
                            {
                                results.Add((snap.Item, ElementId.InvalidElementId, "—", "—", "-", "-", "-", ("", "Source Sheet", "This is the reference viewport's sheet", false, true)));
                                continue;
                            }

                            // The order GetViewportsOnSheet returns decides which viewport wins
                            // when detail numbers, names or areas are equal.
                            var viewportsOnSheet = AQViewUtils.GetViewportsOnSheet(doc, targetSheet);
                            Viewport matchedVp = null;

                            // An empty reference detail number, view name or missing view type
                            // falls through every branch, leaving matchedVp null, so every sheet
                            // reports No Match rather than matching blank values.
                            if (matchMethod == "Detail Number" && !string.IsNullOrEmpty(refDetailNumber))
                            {
                                // Detail numbers compare with exact, case-sensitive equality,
                                // unlike view names below; if several viewports share the number,
                                // the first one returned wins.
                                matchedVp = viewportsOnSheet.FirstOrDefault(vp =>
                                    vp.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString() == refDetailNumber);
                            }
                            else if (matchMethod == "View Name" && !string.IsNullOrEmpty(refViewName))
                            {
                                matchedVp = viewportsOnSheet.FirstOrDefault(vp =>
                                {
                                    View v = doc.GetElement(vp.ViewId) as View;
                                    return v != null && string.Equals(v.Name, refViewName, StringComparison.OrdinalIgnoreCase);
                                });
                            }
                            else if (matchMethod == "View Type" && refViewType.HasValue)
                            {
                                // Several views of the same type can sit on one sheet; the largest
                                // viewport by box area is taken as the match, and ties keep the
                                // collection order.
                                matchedVp = viewportsOnSheet
                                    .Where(vp =>
                                    {
                                        View v = doc.GetElement(vp.ViewId) as View;
                                        return v != null && v.ViewType == refViewType.Value;
                                    })
                                    .OrderByDescending(vp => GetViewportArea(vp))
                                    .FirstOrDefault();
                            }
                            else if (matchMethod == "Align All")
                            {
                                // Align All ignores names and types and always picks the largest
                                // viewport on each target sheet, so a sheet with any viewport
                                // matches.
                                matchedVp = viewportsOnSheet
                                    .OrderByDescending(vp => GetViewportArea(vp))
                                    .FirstOrDefault();
                            }

                            if (matchedVp != null)
                            {
                                View matchedView = doc.GetElement(matchedVp.ViewId) as View;
                                string vn = matchedView?.Name ?? "Unknown";
                                string vt = matchedView?.ViewType.ToString() ?? "Unknown";
                                string dn = matchedVp.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString() ?? "-";
                                var vpCenter = matchedVp.GetBoxCenter();
                                // Positions are the box center converted from feet to millimetres,
                                // rounded to one decimal and turned into text with the current
                                // culture. For example, an X of 0.5 ft becomes 152.4.
                                string posX = Math.Round(DCQUnitUtils.FeetToMm(vpCenter.X), 1).ToString();
                                string posY = Math.Round(DCQUnitUtils.FeetToMm(vpCenter.Y), 1).ToString();

                                // A sheet that had no match before gets ticked by default, while
                                // one that already matched keeps the user's tick, so re-running
                                // matching after a method change does not undo manual unticks.
                                bool wasSelected = snap.HadMatch ? snap.WasSelected : true;
                                results.Add((snap.Item, matchedVp.Id, vn, vt, dn, posX, posY, ("Matched", "Matched", "Ready to sync", wasSelected, false)));
                            }
                            else
                            {
                                // Unmatched rows are unticked and their id is set to
                                // InvalidElementId, so Execute skips them even if the user ticks
                                // them later.
                                results.Add((snap.Item, ElementId.InvalidElementId, "—", "—", "-", "-", "-", ("Error", "No Match", "No matching viewport found", false, false)));
                            }
                        }
                        catch (Exception innerEx)
                        {
                            // A failure on one sheet is logged and recorded as that sheet's row,
                            // so the scan continues for the rest of the sheets.
                            AQLogger.ErrorSilent($"RunMatching.Sheet[{snap.Item?.SheetNumber}]", innerEx);
                            results.Add((snap.Item, ElementId.InvalidElementId, "—", "—", "-", "-", "-", ("Error", "Scan error", innerEx.Message, false, false)));
                        }
                    }

                    // The write-back happens only when a window is attached. Rows are updated one
                    // at a time, and each IsSelected or HasMatch change calls
                    // RecomputeMasterCheckbox through the row handler.
                    _window?.Dispatcher.Invoke(() =>
                    {
                        foreach (var res in results)
                        {
                            res.Item.MatchedViewportId = res.VpId;
                            res.Item.HasMatch = res.VpId != ElementId.InvalidElementId;
                            res.Item.IsSourceSheet = res.Status.IsSource;
                            res.Item.MatchedViewName = res.ViewName;
                            res.Item.MatchedViewTypeName = res.ViewTypeName;
                            res.Item.DetailNumber = res.DetailNumber;
                            res.Item.PositionXText = res.PosX;
                            res.Item.PositionYText = res.PosY;
                            // IsSelected is set before UpdateStatus and each change raises
                            // PropertyChanged, which re-runs RecomputeMasterCheckbox, so the
                            // master tick follows the new selection.
                            res.Item.IsSelected = res.Status.Selected;
                            res.Item.UpdateStatus(res.Status.Status, res.Status.MatchResult, res.Status.Details);
                        }
                        IsLoading = false;
                        StatusText = "Matching complete.";
                        UpdateCounts();
                        // HasMatch changed for many rows, and the "With Matches" filter reads it,
                        // so the view is refreshed explicitly.
                        CollectionViewSource.GetDefaultView(TargetSheets)?.Refresh();
                    });
                }
                catch (Exception ex)
                {
                    AQLogger.Error(nameof(RunMatching), ex);
                    _window?.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = "Scan error: " + ex.Message;
                    });
                }
            });
        }

        /// <summary>
        /// Used for every pick in this class. It admits only Viewport elements, so other elements
        /// cannot be picked.
        /// </summary>
        private class ViewportSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem) => elem is Viewport;
            public bool AllowReference(Reference reference, XYZ position) => false;
        }

        /// <summary>
        /// Serves both as the collection view predicate and as the eligibility test used by
        /// SelectAllTargetSheets and RecomputeMasterCheckbox, so only visible matched rows count
        /// toward the master tick. Objects that are not ViewportItem are rejected.
        /// </summary>
        private bool FilterSheets(object obj)
        {
            if (obj is ViewportItem item)
            {
                // A case-insensitive substring test on number or name; for example, the text "10"
                // matches both A101 and A110.
                bool textMatch = string.IsNullOrWhiteSpace(SearchSheetText) ||
                                   item.SheetNumber.IndexOf(SearchSheetText, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   item.SheetName.IndexOf(SearchSheetText, StringComparison.OrdinalIgnoreCase) >= 0;

                if (!textMatch) return false;

                if (SelectedFilterOption == "With Matches") return item.HasMatch;
                if (SelectedFilterOption == "Selected Only") return item.IsSelected;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Typing and filter changes restart a 180 ms timer, so the collection view refreshes once
        /// after the user pauses instead of on every keystroke.
        /// </summary>
        private void ScheduleRefresh()
        {
            // The timer is created on first use, on the current thread's dispatcher. Each later
            // call only restarts it.
            if (_filterTimer == null)
            {
                _filterTimer = new DispatcherTimer();
                _filterTimer.Interval = TimeSpan.FromMilliseconds(180);
                _filterTimer.Tick += (s, e) =>
                {
                    // Tick stops the timer so the refresh fires once per pause. The refresh itself
                    // is skipped when no window is attached.
                    _filterTimer.Stop();
                    _window?.Dispatcher.Invoke(() =>
                    {
                        CollectionViewSource.GetDefaultView(TargetSheets)?.Refresh();
                    });
                };
            }
            _filterTimer.Stop();
            _filterTimer.Start();
        }

        /// <summary>
        /// Checks the inputs on the UI thread and builds the request from ticked matched rows and
        /// the current sync flags. It then sends the request to ViewportSyncCrossSheetEngine inside
        /// a Revit callback and writes each target's outcome back to its row.
        /// </summary>
        private void Execute()
        {
            if (ReferenceViewportId == ElementId.InvalidElementId)
            {
                AQMessageBox.ShowWarning("Please pick a reference viewport before syncing.", null);
                return;
            }
            // Only ticked rows with a matched viewport are sent; a ticked source or unmatched row
            // is skipped.
            var selectedItems = TargetSheets.Where(item => item.IsSelected && item.MatchedViewportId != ElementId.InvalidElementId).ToList();
            if (!selectedItems.Any())
            {
                AQMessageBox.ShowWarning("Please select at least one target sheet with a matched viewport.", null);
                return;
            }

            // ProgressValue is set to 0 here and to 100 on success. Nothing in this class moves it
            // in between.
            IsLoading = true;
            StatusText = "Starting sync...";
            ProgressValue = 0;
            // The request carries the numeric values of the ElementIds rather than ElementId
            // objects, together with a copy of every cross-sheet flag as it stands now.
            var request = new ViewportSyncCrossSheetRequest
            {
                ReferenceViewportIdValue = ReferenceViewportId.Value,
                TargetViewportIdValues = selectedItems.Select(i => i.MatchedViewportId!.Value).ToList(),
                SyncRotation = SyncRotation,
                SyncCropBox = SyncCropBox,
                SyncAnnotationCrop = SyncAnnotationCrop,
                SyncScopeBox = SyncScopeBox,
                SyncGridExtents = SyncGridExtents,
                SyncLevelExtents = SyncLevelExtents,
                SyncScale = SyncScale,
                SyncViewportTitle = SyncViewportTitle,
                SyncTemplate = SyncTemplate,
                SyncSectionMarkers = SyncSectionMarkers,
                PreviewOnly = false,
            };

            // Rows are keyed by matched viewport id so engine results map back to rows;
            // ToDictionary throws if two rows share the same matched viewport id.
            var itemsById = selectedItems.ToDictionary(i => i.MatchedViewportId!.Value, i => i);

            RaiseRevit(app =>
            {
                try
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    if (doc == null || !doc.Equals(_uidoc.Document))
                    {
                        _window?.Dispatcher.Invoke(() =>
                        {
                            IsLoading = false;
                            StatusText = "Active document changed — please reopen the tool.";
                        });
                        return;
                    }
                    var result = ViewportSyncCrossSheetEngine.Execute(doc, request);
                    _window?.Dispatcher.Invoke(() =>
                    {
                        // Engine results are mapped to rows by viewport id value. A target with no
                        // matching row is ignored, and a row with no result keeps its Matched
                        // status.
                        foreach (var t in result.Targets)
                        {
                            if (itemsById.TryGetValue(t.ViewportIdValue, out var item))
                            {
                                // A target that is not Failed but whose message contains "KHÔNG"
                                // is shown as partial success; the search is ordinal and
                                // case-sensitive.
                                if (t.Status == "Failed")
                                    item.UpdateStatus("Error", "Failed", t.Message);
                                else if (!string.IsNullOrWhiteSpace(t.Message) && t.Message.IndexOf("KHÔNG", StringComparison.Ordinal) >= 0)
                                    item.UpdateStatus("Warning", "Partial", t.Message);
                                else
                                    item.UpdateStatus("Ready", "Success", "Synced successfully.");
                            }
                        }
                        IsLoading = false;
                        ProgressValue = 100;
                        StatusText = string.IsNullOrWhiteSpace(result.Summary) ? "Sync: no result." : result.Summary;
                        CollectionViewSource.GetDefaultView(TargetSheets)?.Refresh();
                    });
                }
                catch (Exception ex)
                {
                    AQLogger.Error("ExecuteSync", ex);
                    _window?.Dispatcher.Invoke(() => { IsLoading = false; StatusText = "Sync error: " + ex.Message; });
                }
            });
        }

        /// <summary>
        /// Writes all eight offset fields at once, each rounded to one decimal; for example, a grid
        /// left of 12.349 mm shows 12.3. It runs on the UI thread because it sets bound properties
        /// and may replace StatusText.
        /// </summary>
        private void ApplyCropOffsetRead(ViewportSyncGridExtents.SideFrameMm grid, double annL, double annR, double annT, double annB)
        {
            GridLeftMm = Math.Round(grid.Left, 1);
            GridRightMm = Math.Round(grid.Right, 1);
            GridTopMm = Math.Round(grid.Top, 1);
            GridBottomMm = Math.Round(grid.Bottom, 1);
            AnnLeftMm = Math.Round(annL, 1);
            AnnRightMm = Math.Round(annR, 1);
            AnnTopMm = Math.Round(annT, 1);
            AnnBottomMm = Math.Round(annB, 1);
            // When grids on the same side disagree, the fields show the median value, and the
            // status text warns the user.
            if (grid.VerticalDisagree || grid.HorizontalDisagree)
                StatusText = "Các lưới cùng phía đang lệch nhau — ô hiển thị giá trị trung vị.";
        }

        /// <summary>
        /// Refills the offset fields from one picked viewport's view, overwriting any values the
        /// user typed. The viewport id is copied before the Revit request, so unticking rows in the
        /// meantime does not change which view is read.
        /// </summary>
        private void ReadCropOffsets()
        {
            // Reading uses only the first ticked row even if several are ticked; Apply writes to
            // every ticked row.
            var item = CropOffsetViews.FirstOrDefault(i => i.IsSelected);
            if (item == null)
            {
                AQMessageBox.ShowWarning("Pick one or more viewports on this tab first.", null);
                return;
            }

            ElementId vpId = item.MatchedViewportId;
            RaiseRevit(app =>
            {
                try
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    if (doc == null || !doc.Equals(_uidoc.Document))
                    {
                        _window?.Dispatcher.Invoke(() => StatusText = "Active document changed — please reopen the tool.");
                        return;
                    }
                    // The lookup gives null when the viewport was deleted or its view cannot be
                    // found, which ends the read with an error status.
                    View view = ViewFromViewportId(doc, vpId);
                    if (view == null)
                    {
                        _window?.Dispatcher.Invoke(() => StatusText = "Error: Picked viewport no longer exists.");
                        return;
                    }

                    var grid = ViewportSyncGridExtents.CaptureFrame(view);
                    // As in LoadReferenceViewport, TryRead's result is ignored, so a view without
                    // annotation crop data writes zeros into the Ann fields.
                    double annL = 0, annR = 0, annT = 0, annB = 0;
                    ViewportSyncAnnotationCrop.TryRead(view, out annL, out annR, out annT, out annB);
                    _window?.Dispatcher.Invoke(() =>
                    {
                        ApplyCropOffsetRead(grid, annL, annR, annT, annB);
                        StatusText = "Đã đọc crop offsets từ view đang chọn đầu tiên.";
                    });
                }
                catch (Exception ex) { AQLogger.Error(nameof(ReadCropOffsets), ex); }
            });
        }

        /// <summary>
        /// Sends the current field values, not values read from each view, to every ticked picked
        /// viewport, and shows the engine's summary as the status. No IsLoading flag is set for
        /// this request.
        /// </summary>
        private void ApplyCropOffsets()
        {
            var targetIds = CropOffsetViews.Where(i => i.IsSelected && i.MatchedViewportId != ElementId.InvalidElementId).Select(i => i.MatchedViewportId).ToList();
            if (targetIds.Count == 0)
            {
                AQMessageBox.ShowWarning("Select at least one picked viewport.", null);
                return;
            }

            var request = new ViewportSyncCropOffsetsRequest
            {
                TargetViewportIdValues = targetIds.Select(id => id.Value).ToList(),
                GridLeftMm = GridLeftMm,
                GridRightMm = GridRightMm,
                GridTopMm = GridTopMm,
                GridBottomMm = GridBottomMm,
                AnnLeftMm = AnnLeftMm,
                AnnRightMm = AnnRightMm,
                AnnTopMm = AnnTopMm,
                AnnBottomMm = AnnBottomMm,
                PreviewOnly = false,
            };

            RaiseRevit(app =>
            {
                try
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    if (doc == null || !doc.Equals(_uidoc.Document))
                    {
                        _window?.Dispatcher.Invoke(() => StatusText = "Active document changed — please reopen the tool.");
                        return;
                    }
                    // The engine runs inside the Revit callback. Only its summary is shown; no
                    // per-row status is written for this tab.
                    var result = ViewportSyncCropOffsetsEngine.Execute(doc, request);
                    _window?.Dispatcher.Invoke(() =>
                    {
                        StatusText = string.IsNullOrWhiteSpace(result.Summary) ? "Crop offset: no result." : result.Summary;
                    });
                }
                catch (Exception ex)
                {
                    AQLogger.Error(nameof(ApplyCropOffsets), ex);
                    _window?.Dispatcher.Invoke(() => StatusText = "Crop offset error: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Replaces the crop-offset list with a fresh multi-pick. It reads offsets from the first
        /// picked viewport inside the same callback, so the fields match the new list.
        /// </summary>
        private void PickCropViews()
        {
            RaiseRevit(app =>
            {
                try
                {
                    if (_window != null)
                        _window.Dispatcher.Invoke(() => _window.Hide());
                    UIDocument uiDoc = app.ActiveUIDocument;
                    if (uiDoc == null || !uiDoc.Document.Equals(_uidoc.Document))
                    {
                        _window?.Dispatcher.Invoke(() => StatusText = "Active document changed — please reopen the tool.");
                        return;
                    }
                    IList<Reference> refs;
                    try
                    {
                        // PickObjects ends with Finish; cancelling returns here before the list is
                        // touched, so the previous picked rows remain.
                        refs = uiDoc.Selection.PickObjects(ObjectType.Element, new ViewportSelectionFilter(), "Chọn các Viewport (Finish để xong)");
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        _window?.Dispatcher.Invoke(() => StatusText = "Crop-offset pick cancelled.");
                        return;
                    }

                    // Picked references that do not resolve to a viewport are dropped, and each
                    // remaining viewport becomes a ticked row.
                    var items = new List<ViewportItem>();
                    foreach (var r in refs)
                    {
                        if (uiDoc.Document.GetElement(r.ElementId) is Viewport vp)
                            items.Add(ItemFromViewport(uiDoc.Document, vp));
                    }

                    // grid keeps its default and the annotation values stay zero when the first
                    // view is missing, yet ApplyCropOffsetRead still runs below whenever any row
                    // exists, writing those defaults into the fields.
                    ViewportSyncGridExtents.SideFrameMm grid = default;
                    double annL = 0, annR = 0, annT = 0, annB = 0;
                    // Offsets are read from the first picked viewport only, and only when at least
                    // one was picked; with none, the fields keep their old values.
                    if (items.Count > 0)
                    {
                        View view = ViewFromViewportId(uiDoc.Document, items[0].MatchedViewportId);
                        if (view != null)
                        {
                            grid = ViewportSyncGridExtents.CaptureFrame(view);
                            ViewportSyncAnnotationCrop.TryRead(view, out annL, out annR, out annT, out annB);
                        }
                    }

                    _window?.Dispatcher.Invoke(() =>
                    {
                        // The list is cleared and refilled only after a pick that is not
                        // cancelled, so the ticks on earlier rows are discarded and every new row
                        // starts ticked.
                        CropOffsetViews.Clear();
                        foreach (var i in items) CropOffsetViews.Add(i);
                        if (items.Count > 0)
                            ApplyCropOffsetRead(grid, annL, annR, annT, annB);
                        StatusText = items.Count == 0
                            ? "Không có viewport nào được chọn."
                            : $"Đã chọn {items.Count} viewport. Read lấy số từ view đầu; Apply ghi tất cả dòng đang tick.";
                        CommandManager.InvalidateRequerySuggested();
                    });
                }
                catch (Exception ex) { AQLogger.Error(nameof(PickCropViews), ex); }
                finally { if (_window != null) _window.Dispatcher.Invoke(() => _window.Show()); }
            });
        }

        /// <summary>
        /// A two-step lookup from viewport to view; if either step finds nothing, the result is
        /// null.
        /// </summary>
        private static View ViewFromViewportId(Document doc, ElementId vpId)
        {
            if (doc.GetElement(vpId) is not Viewport vp)
                return null;
            return doc.GetElement(vp.ViewId) as View;
        }

        /// <summary>
        /// Builds a matched, ticked row for the crop-offset tab, with the row's own viewport as its
        /// matched id so Read and Apply use it directly. The status detail holds the sheet number,
        /// or an empty string when the sheet is missing.
        /// </summary>
        private static ViewportItem ItemFromViewport(Document doc, Viewport vp)
        {
            View view = doc.GetElement(vp.ViewId) as View;
            ViewSheet sheet = doc.GetElement(vp.SheetId) as ViewSheet;
            string detail = vp.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString() ?? "-";
            // For picked rows the detail number goes in the sheet-number slot and the view name in
            // the sheet-name slot, so the grid shows those values in the sheet columns.
            var item = new ViewportItem(detail, view?.Name ?? "?", sheet?.Id ?? ElementId.InvalidElementId, "")
            {
                HasMatch = true,
                MatchedViewportId = vp.Id,
                MatchedViewName = view?.Name ?? "?",
                MatchedViewTypeName = view?.ViewType.ToString() ?? "?",
                DetailNumber = detail,
                IsSelected = true,
            };
            item.UpdateStatus("Matched", "Picked", sheet != null ? sheet.SheetNumber : "");
            return item;
        }

        /// <summary>Collect every viewport on the reference sheet except the reference itself.</summary>
        private List<ViewportItem> CaptureSameSheetSiblings(Document doc, Viewport refVp)
        {
            // An empty list is returned when the reference's sheet or view is missing, which
            // empties the same-sheet table when the caller replaces its contents.
            var items = new List<ViewportItem>();
            if (doc.GetElement(refVp.SheetId) is not ViewSheet sheet || doc.GetElement(refVp.ViewId) is not View refView)
                return items;

            // Without a sheet frame, positions are measured from the sheet origin.
            if (!ViewportSyncSheetFrame.TryGet(doc, sheet, out XYZ frameOrigin, out _))
            {
                frameOrigin = XYZ.Zero;
            }

            double px = 0, py = 0;
            foreach (Viewport vp in AQViewUtils.GetViewportsOnSheet(doc, sheet))
            {
                // The reference itself is excluded, and viewports whose view cannot be resolved
                // get no row.
                if (vp.Id == refVp.Id)
                    continue;
                if (doc.GetElement(vp.ViewId) is not View v)
                    continue;

                var c = vp.GetBoxCenter();
                // px and py are overwritten for each viewport, giving the box center relative to
                // the frame origin, shown in millimetres.
                AQCropFrameMath.ToFrameOffset(c.X, c.Y, frameOrigin.X, frameOrigin.Y, out px, out py);
                string detail = vp.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString() ?? "-";
                items.Add(new ViewportItem(detail, v?.Name ?? "?", sheet.Id, "")
                {
                    HasMatch = true,
                    MatchedViewportId = vp.Id,
                    MatchedViewName = v?.Name ?? "?",
                    MatchedViewTypeName = v?.ViewType.ToString() ?? "?",
                    DetailNumber = detail,
                    PositionXText = Math.Round(DCQUnitUtils.FeetToMm(px), 1).ToString(),
                    PositionYText = Math.Round(DCQUnitUtils.FeetToMm(py), 1).ToString(),
                    IsSelected = true,
                });
                // items[^1] is the row just added. Its status is set after construction because
                // UpdateStatus is a method, not a property that an initializer can set.
                items[^1].UpdateStatus("Matched", "On sheet", "Same sheet as reference");
            }

            return items;
        }

        /// <summary>
        /// Replaces the contents rather than the collection instance, so bindings to
        /// SameSheetViewports stay attached.
        /// </summary>
        private void ReplaceSameSheetViewports(List<ViewportItem> siblings)
        {
            SameSheetViewports.Clear();
            foreach (var s in siblings)
                SameSheetViewports.Add(s);
        }

        /// <summary>
        /// Builds the request from the same-sheet reference, the ticked sibling rows and the
        /// same-sheet flags, applies it in a Revit callback, then rebuilds the sibling list from
        /// the model. As on the crop tab, IsLoading is not set for this request.
        /// </summary>
        private void ApplySameSheet()
        {
            if (SameSheetReferenceViewportId == ElementId.InvalidElementId)
            {
                AQMessageBox.ShowWarning("Please pick a reference viewport first.", null);
                return;
            }

            var targetIds = SameSheetViewports
                .Where(i => i.IsSelected && i.MatchedViewportId != ElementId.InvalidElementId)
                .Select(i => i.MatchedViewportId)
                .ToList();

            if (targetIds.Count == 0)
            {
                AQMessageBox.ShowWarning("Select at least one viewport on this sheet.", null);
                return;
            }

            // Same-sheet options map one to one onto this request. Cross-sheet flags such as
            // rotation or template are not part of it.
            var request = new ViewportSyncSameSheetRequest
            {
                ReferenceViewportIdValue = SameSheetReferenceViewportId.Value,
                TargetViewportIdValues = targetIds.Select(id => id.Value).ToList(),
                AlignX = SameSheetAlignX,
                AlignY = SameSheetAlignY,
                SyncCropBox = SameSheetSyncCrop,
                SyncAnnotationCrop = SameSheetSyncAnnotation,
                SyncGridExtents = SameSheetSyncGrid,
                SyncLevelExtents = SameSheetSyncLevel,
                SyncScale = SameSheetSyncScale,
                PreviewOnly = false,
            };

            RaiseRevit(app =>
            {
                try
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    if (doc == null || !doc.Equals(_uidoc.Document))
                    {
                        _window?.Dispatcher.Invoke(() => StatusText = "Active document changed — please reopen the tool.");
                        return;
                    }
                    var result = ViewportSyncSameSheetEngine.Execute(doc, request);
                    // After applying, siblings are re-read from the model so the listed positions
                    // show the values after the move.
                    var refVp = doc.GetElement(new ElementId(request.ReferenceViewportIdValue)) as Viewport;
                    // If the reference was deleted during the apply, the list is emptied rather
                    // than read again.
                    var siblings = refVp == null
                        ? new List<ViewportItem>()
                        : CaptureSameSheetSiblings(doc, refVp);

                    _window?.Dispatcher.Invoke(() =>
                    {
                        ReplaceSameSheetViewports(siblings);
                        StatusText = string.IsNullOrWhiteSpace(result.Summary) ? "Same sheet: no result." : result.Summary;
                    });
                }
                catch (Exception ex)
                {
                    AQLogger.Error(nameof(ApplySameSheet), ex);
                    _window?.Dispatcher.Invoke(() => StatusText = "Same sheet error: " + ex.Message);
                }
            });
        }
        /// <summary>
        /// Asks Revit to show the row's sheet, looking it up in whichever document is currently
        /// active.
        /// </summary>
        private void NavigateToSheet(ViewportItem item)
        {
            if (item == null) return;
            var sheetId = item.SheetId;
            RaiseRevit(app =>
            {
                try
                {
                    // A sheet deleted since loading is skipped without changing the view.
                    if (!(app.ActiveUIDocument.Document.GetElement(sheetId) is ViewSheet sheet)) return;
                    // RequestViewChange asks Revit to switch views after the current callback
                    // returns, rather than switching at once.
                    app.ActiveUIDocument.RequestViewChange(sheet);
                }
                catch (Exception ex) { AQLogger.Error(nameof(NavigateToSheet), ex); }
            });
        }

        /// <summary>
        /// Settings are saved once on the first Dispose, and the Revit selection handler is removed
        /// so the closed tool no longer reacts to picks.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            SaveSettings();
            try { _uidoc.Application.SelectionChanged -= OnSelectionChanged; }
            catch (Exception ex) { AQLogger.ErrorSilent("ViewportSync.Dispose.Unsubscribe", ex); }
            // Row handlers are detached so that rows still held by the UI no longer call back into
            // this view model after disposal.
            foreach (var item in TargetSheets)
                item.PropertyChanged -= OnTargetSheetItemPropertyChanged;
            // Stopping the timer keeps a pending Tick from refreshing the view after disposal.
            if (_filterTimer != null)
            {
                _filterTimer.Stop();
                _filterTimer = null;
            }
        }

        /// <summary>
        /// An outline that cannot be read counts as area zero, so that viewport sorts last when
        /// picking the largest.
        /// </summary>
        private static double GetViewportArea(Viewport vp)
        {
            try
            {
                var outline = vp.GetBoxOutline();
                // Area is in square feet on the sheet; for example, a box from (0,0) to (0.5,0.4)
                // gives 0.2. Only the relative size matters, since the value is used only for
                // ordering.
                return (outline.MaximumPoint.X - outline.MinimumPoint.X) * (outline.MaximumPoint.Y - outline.MinimumPoint.Y);
            }
            catch { return 0; }
        }
    }
}
