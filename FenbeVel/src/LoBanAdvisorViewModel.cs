/*
 * Backs a WPF window with three tabs: a manual calculator that sends typed millimetre values to
 * LoBanAdvisorEngine.Analyze without a document, and a dimension tab and an opening tab that read
 * either the current Revit selection or the active view. Work that touches the model goes through
 * RaiseRevit, and its results come back to bound properties and the three row collections through
 * the window Dispatcher. A SelectionChanged handler re-runs the analysis when the shown tab reads
 * the selection. A key string built from tab, settings and sorted element ids keeps it from
 * repeating work. Opening fixes follow a Preview then Apply order: Preview stores a fingerprint of
 * the chosen rows, and Apply runs only while the current rows still produce that same fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using FenbeVel.WPF;
using View = Autodesk.Revit.DB.View;

namespace FenbeVel
{
    /// <summary>
    /// Subscribes to the application's SelectionChanged in its constructor, so Dispose must be
    /// called when the window closes to remove the handler and stop pending callbacks from touching
    /// the view model.
    /// </summary>
    public class LoBanAdvisorViewModel : RevitViewModelBase, IDisposable
    {
        /// <summary>
        /// Key passed to AObveTix.IsAllowed twice: before a Preview or Apply is queued and again
        /// inside the queued delegate.
        /// </summary>
        public const string ToolId = "LoBanAdvisor";

        private readonly Window _window;
        private readonly UIDocument _uidoc;
        /// <summary>
        /// Set first in Dispose; the selection handler and queued Dispatcher callbacks check it so
        /// they do nothing after teardown.
        /// </summary>
        private bool _isDisposed;
        /// <summary>
        /// Re-entrancy guard for LiveAnalyzeFromSelection: true only while the engine call runs, so
        /// a selection event raised during that call is dropped.
        /// </summary>
        private bool _liveBusy;
        /// <summary>
        /// True while ShowDimension or ShowOpening changes the Revit selection; it makes
        /// CanLiveAnalyzeFromSelection false, so that change does not start an analysis.
        /// </summary>
        private bool _suspendLiveAnalyze;
        /// <summary>
        /// _hasPreview and _previewFingerprint are set together after a successful Preview and
        /// cleared by InvalidatePreview; CanApply needs both.
        /// </summary>
        private bool _hasPreview;
        /// <summary>
        /// Key of the selection last analyzed (see BuildLiveSelectionKey); setting it to empty
        /// forces the next live request to run even for an unchanged selection.
        /// </summary>
        private string _liveSelectionKey = "";
        private string _previewFingerprint = "";

        /// <summary>
        /// Rows for the calculator, dimension and opening tabs; Replace clears and refills them,
        /// and only OpeningRows entries get a selection callback.
        /// </summary>
        public ObservableCollection<LoBanAdvisorRowVm> CalculatorRows { get; } = new ObservableCollection<LoBanAdvisorRowVm>();
        public ObservableCollection<LoBanAdvisorRowVm> DimensionRows { get; } = new ObservableCollection<LoBanAdvisorRowVm>();
        public ObservableCollection<LoBanAdvisorRowVm> OpeningRows { get; } = new ObservableCollection<LoBanAdvisorRowVm>();

        public LoBanAdvisorViewModel(UIDocument uidoc, Window window)
        {
            _uidoc = uidoc;
            _window = window;

            // Command availability: Preview needs a checked applicable opening row, Apply needs a
            // matching preview (CanApply), Export needs dimension rows, and the two Show commands
            // need a row with a positive element id.
            CalculateCommand = new RelayCommand(Calculate);
            AnalyzeCommand = new RelayCommand(Analyze);
            PreviewCommand = new RelayCommand(Preview, () => OpeningRows.Any(r => r.IsSelected && r.CanApply));
            ApplyCommand = new RelayCommand(Apply, CanApply);
            ExportCommand = new RelayCommand(Export, () => DimensionRows.Count > 0);
            RefreshCommand = new RelayCommand(RefreshSelection);
            ShowDimensionCommand = new RelayCommand<LoBanAdvisorRowVm>(ShowDimension,
                r => r != null && r.ElementIdValue > 0);
            ShowOpeningCommand = new RelayCommand<LoBanAdvisorRowVm>(ShowOpening,
                r => r != null && r.ElementIdValue > 0);
            // Checks every applicable row that is not rated good and unchecks all the others.
            SelectBadCommand = new RelayCommand(() => SetOpeningSelection(r => !r.IsGood && r.CanApply));
            SelectNoneCommand = new RelayCommand(() => SetOpeningSelection(_ => false));

            // Counts the selection at open time; the RequestLiveAnalyze call below returns at once
            // while the default tab index 0 (calculator) is shown, because live analysis runs only
            // on the dimension and opening tabs.
            CaptureSelection();
            if (_uidoc?.Application != null)
                _uidoc.Application.SelectionChanged += OnSelectionChanged;
            StatusText = "Chọn thước, nhập kích thước hoặc chọn đối tượng trong model, rồi phân tích.";
            RequestLiveAnalyze();
        }

        /// <summary>
        /// A second call returns at once; a failure while detaching the handler is logged through
        /// AQLogger.ErrorSilent rather than thrown.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            _isDisposed = true;
            try
            {
                if (_uidoc?.Application != null)
                    _uidoc.Application.SelectionChanged -= OnSelectionChanged;
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("LoBanAdvisor.Dispose", ex);
            }
        }

        public ICommand CalculateCommand { get; }
        public ICommand AnalyzeCommand { get; }
        public ICommand PreviewCommand { get; }
        public ICommand ApplyCommand { get; }
        public ICommand ExportCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand ShowDimensionCommand { get; }
        public ICommand ShowOpeningCommand { get; }
        public ICommand SelectBadCommand { get; }
        public ICommand SelectNoneCommand { get; }

        private int _selectedTabIndex;
        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set
            {
                // Only on a real change: raises the tab flags and HasTypeImpact, which all derive
                // from the index, re-queries command states and starts a live analysis for the
                // newly shown tab.
                if (SetProperty(ref _selectedTabIndex, value))
                {
                    OnPropertyChanged(nameof(IsCalculatorTab));
                    OnPropertyChanged(nameof(IsDimensionTab));
                    OnPropertyChanged(nameof(IsOpeningTab));
                    OnPropertyChanged(nameof(HasTypeImpact));
                    CommandManager.InvalidateRequerySuggested();
                    RequestLiveAnalyze();
                }
            }
        }

        public bool IsCalculatorTab => SelectedTabIndex == 0;
        public bool IsDimensionTab => SelectedTabIndex == 1;
        public bool IsOpeningTab => SelectedTabIndex == 2;

        /// <summary>
        /// Holds 0, 1 or 2, mirrored by the three radio properties below; it goes into every engine
        /// request and into both the live key and the apply fingerprint.
        /// </summary>
        private int _profileKind;
        public int ProfileKind
        {
            get => _profileKind;
            set
            {
                if (SetProperty(ref _profileKind, value))
                    RaiseProfile();
            }
        }
        public bool ProfileClearOpening
        {
            get => _profileKind == 0;
            // Setting false is ignored, so a radio button being unchecked does not change the
            // profile; only the newly checked one writes its value.
            set { if (value && SetProperty(ref _profileKind, 0)) RaiseProfile(); }
        }
        public bool ProfileBuilding
        {
            get => _profileKind == 1;
            set { if (value && SetProperty(ref _profileKind, 1)) RaiseProfile(); }
        }
        public bool ProfileMemorial
        {
            get => _profileKind == 2;
            set { if (value && SetProperty(ref _profileKind, 2)) RaiseProfile(); }
        }

        /// <summary>
        /// Calculator inputs as typed text in millimetres; they are parsed only when Calculate
        /// runs, through TryAddMm.
        /// </summary>
        private string _widthText = "800";
        public string WidthText { get => _widthText; set => SetProperty(ref _widthText, value); }
        private string _heightText = "2000";
        public string HeightText { get => _heightText; set => SetProperty(ref _heightText, value); }
        private string _lengthText = "";
        public string LengthText { get => _lengthText; set => SetProperty(ref _lengthText, value); }

        private string _calculatorResult = "";
        public string CalculatorResult { get => _calculatorResult; private set => SetProperty(ref _calculatorResult, value); }

        private bool _useDimensionSelection = true;
        public bool UseDimensionSelection
        {
            get => _useDimensionSelection;
            // Switching scope clears the live key so that going back to selection scope
            // re-analyzes; in active-view scope CanLiveAnalyzeFromSelection is false, and nothing
            // runs until Analyze is pressed.
            set { if (SetProperty(ref _useDimensionSelection, value)) { OnPropertyChanged(nameof(UseDimensionActiveView)); _liveSelectionKey = ""; RequestLiveAnalyze(); } }
        }
        /// <summary>
        /// Inverse view of UseDimensionSelection for the second radio button; it stores no state of
        /// its own.
        /// </summary>
        public bool UseDimensionActiveView
        {
            get => !_useDimensionSelection;
            set => UseDimensionSelection = !value;
        }

        private bool _useOpeningSelection = true;
        public bool UseOpeningSelection
        {
            get => _useOpeningSelection;
            set { if (SetProperty(ref _useOpeningSelection, value)) { OnPropertyChanged(nameof(UseOpeningActiveView)); _liveSelectionKey = ""; RequestLiveAnalyze(); } }
        }
        public bool UseOpeningActiveView
        {
            get => !_useOpeningSelection;
            set => UseOpeningSelection = !value;
        }

        private bool _analyzeWidth = true;
        /// <summary>
        /// Opening settings: a change re-runs the live opening analysis only while the opening tab
        /// is shown, and each value is also part of the opening live key.
        /// </summary>
        public bool AnalyzeWidth { get => _analyzeWidth; set { if (SetProperty(ref _analyzeWidth, value)) RequestOpeningLiveAnalyze(); } }

        private bool _analyzeHeight = true;
        public bool AnalyzeHeight { get => _analyzeHeight; set { if (SetProperty(ref _analyzeHeight, value)) RequestOpeningLiveAnalyze(); } }
        private string _widthParameterName = "";
        public string WidthParameterName { get => _widthParameterName; set { if (SetProperty(ref _widthParameterName, value)) RequestOpeningLiveAnalyze(); } }
        private string _heightParameterName = "";
        public string HeightParameterName { get => _heightParameterName; set { if (SetProperty(ref _heightParameterName, value)) RequestOpeningLiveAnalyze(); } }

        private bool _duplicateType = true;
        /// <summary>
        /// Part of the apply fingerprint, so toggling it drops any existing preview and disables
        /// Apply.
        /// </summary>
        public bool DuplicateType { get => _duplicateType; set { if (SetProperty(ref _duplicateType, value)) InvalidatePreview(); } }

        private string _typeImpactText = "";
        public string TypeImpactText
        {
            get => _typeImpactText;
            private set { if (SetProperty(ref _typeImpactText, value)) OnPropertyChanged(nameof(HasTypeImpact)); }
        }
        /// <summary>
        /// True only on the opening tab with impact text present, so the note hides on other tabs
        /// without being cleared.
        /// </summary>
        public bool HasTypeImpact => !string.IsNullOrEmpty(_typeImpactText) && IsOpeningTab;

        public int SelectedElementCount { get; private set; }

        /// <summary>
        /// Runs after _profileKind changes: refreshes the three radio flags, drops the preview,
        /// reruns the calculator only if it already shows rows, and re-runs the live analysis under
        /// the new profile.
        /// </summary>
        private void RaiseProfile()
        {
            OnPropertyChanged(nameof(ProfileClearOpening));
            OnPropertyChanged(nameof(ProfileBuilding));
            OnPropertyChanged(nameof(ProfileMemorial));
            InvalidatePreview();
            _liveSelectionKey = "";
            if (CalculatorRows.Count > 0)
                Calculate();
            RequestLiveAnalyze();
        }

        /// <summary>
        /// If reading the selection fails, the count is left at 0; ItemCount is set only when the
        /// read succeeds.
        /// </summary>
        private void CaptureSelection()
        {
            try
            {
                SelectedElementCount = _uidoc?.Selection?.GetElementIds()?.Count ?? 0;
                ItemCount = SelectedElementCount;
            }
            catch
            {
                SelectedElementCount = 0;
            }
        }

        /// <summary>
        /// When the current tab reads the selection live, refresh means re-analysis with the key
        /// cleared; otherwise it only counts the selected elements through RaiseRevit and reports
        /// the count.
        /// </summary>
        private void RefreshSelection()
        {
            if (CanLiveAnalyzeFromSelection)
            {
                _liveSelectionKey = "";
                RequestLiveAnalyze();
                return;
            }

            RaiseRevit(app =>
            {
                int count = app.ActiveUIDocument?.Selection?.GetElementIds()?.Count ?? 0;
                _window.Dispatcher.Invoke(() =>
                {
                    SelectedElementCount = count;
                    ItemCount = count;
                    StatusText = count > 0 ? "Đang chọn " + count + " phần tử." : "Không có phần tử nào đang được chọn.";
                });
            }, ex => StatusText = "Lỗi: " + ex.Message);
        }

        /// <summary>
        /// On the calculator tab this reads the dimension scope flag, but
        /// CanLiveAnalyzeFromSelection below also requires the dimension or opening tab.
        /// </summary>
        private bool CurrentTabUsesSelection => IsOpeningTab ? UseOpeningSelection : UseDimensionSelection;
        private bool CanLiveAnalyzeFromSelection => !_isDisposed && !_suspendLiveAnalyze && CurrentTabUsesSelection && (IsDimensionTab || IsOpeningTab);

        /// <summary>
        /// Takes the document from the sender's active UIDocument rather than the stored one, and
        /// logs exceptions instead of letting them escape into the Revit event.
        /// </summary>
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isDisposed)
                return;

            try
            {
                var uidoc = (sender as UIApplication)?.ActiveUIDocument;
                if (uidoc?.Document == null)
                    return;

                LiveAnalyzeFromSelection(uidoc);
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("LoBanAdvisor.OnSelectionChanged", ex);
            }
        }

        /// <summary>
        /// Used by the opening-only settings, which have no effect on dimension results.
        /// </summary>
        private void RequestOpeningLiveAnalyze()
        {
            if (!IsOpeningTab)
                return;

            _liveSelectionKey = "";
            RequestLiveAnalyze();
        }

        /// <summary>
        /// Queues a live analysis of the active UIDocument through RaiseRevit; it does nothing
        /// while disposed, suspended, outside selection scope or on the calculator tab.
        /// </summary>
        private void RequestLiveAnalyze()
        {
            if (!CanLiveAnalyzeFromSelection)
                return;

            RaiseRevit(app => LiveAnalyzeFromSelection(app.ActiveUIDocument),
                ex => StatusText = "Lỗi: " + ex.Message);
        }

        /// <summary>
        /// Runs the engine for the current selection, but skips it when a run is already busy, when
        /// the same selection was last analyzed, or when another document is active.
        /// </summary>
        private void LiveAnalyzeFromSelection(UIDocument uidoc)
        {
            if (_isDisposed || _liveBusy || uidoc?.Document == null)
                return;

            if (!CanLiveAnalyzeFromSelection)
                return;
            // Selection events from another open document, compared by CreationGUID with the
            // document the window was opened on, are ignored.
            if (_uidoc?.Document != null && uidoc.Document.CreationGUID != _uidoc.Document.CreationGUID)
                return;

            var ids = uidoc.Selection.GetElementIds().Select(id => id.Value).ToList();
            bool openings = IsOpeningTab;
            string key = BuildLiveSelectionKey(openings, ids);
            // Example: dimension tab, profile 1, selected ids 42 and 7 give key "d|1|7,42";
            // selecting the same elements again in another order yields the same key and returns
            // here.
            if (string.Equals(key, _liveSelectionKey, StringComparison.Ordinal))
                return;

            LoBanAdvisorResult result;
            _liveBusy = true;
            try
            {
                // ScopeKind is fixed at 0 here, so live analysis sends the selected ids;
                // SourceKind is 2 for openings and 1 for dimensions.
                var request = new LoBanAdvisorRequest
                {
                    ProfileKind = ProfileKind,
                    SourceKind = openings ? 2 : 1,
                    ScopeKind = 0,
                    ElementIdValues = ids,
                    ViewIdValue = uidoc.ActiveView?.Id.Value ?? -1,
                    AnalyzeWidth = AnalyzeWidth,
                    AnalyzeHeight = AnalyzeHeight,
                    WidthParameterName = WidthParameterName,
                    HeightParameterName = HeightParameterName
                };

                // On failure the key is not stored, so the same selection is attempted again on
                // its next request; the status is set through a blocking Dispatcher.Invoke.
                try
                {
                    result = LoBanAdvisorEngine.Analyze(uidoc.Document, request);
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent("LoBanAdvisor.LiveAnalyze", ex);
                    _window.Dispatcher.Invoke(() => StatusText = "Không phân tích tự động được: " + ex.Message);
                    return;
                }

                // Stored before the rows are shown, so a repeat event for this selection is
                // skipped even while the Background-priority update is still pending.
                _liveSelectionKey = key;
                // Rows are applied at Background priority and skipped if the view model was
                // disposed in the meantime; opening results also clear any preview.
                _window.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    if (_isDisposed)
                        return;
                    if (openings)
                        ApplyOpeningResult(result, true);
                    else
                        ApplyDimensionResult(result);
                    AppendWarnings(result);
                }));
            }
            finally
            {
                _liveBusy = false;
            }
        }

        /// <summary>
        /// Records the key for the one-element selection made by ShowDimension or ShowOpening, so
        /// after _suspendLiveAnalyze is cleared a later event for that same element does not
        /// replace the table with a one-row analysis.
        /// </summary>
        private void MarkSelectionAsShown(bool openings, long elementId)
        {
            _liveSelectionKey = BuildLiveSelectionKey(openings, new[] { elementId });
        }

        /// <summary>
        /// Ids are sorted so selection order does not matter, and opening keys also carry the width
        /// and height flags and parameter names: profile 0, both flags true, names "W" and "" and
        /// id 5 give "o|0|True|True|W||5".
        /// </summary>
        private string BuildLiveSelectionKey(bool openings, IEnumerable<long> ids)
        {
            string joined = string.Join(",", ids.OrderBy(v => v));
            if (openings) return "o|" + ProfileKind + "|" + AnalyzeWidth + "|" + AnalyzeHeight + "|" + WidthParameterName + "|" + HeightParameterName + "|" + joined;
            return "d|" + ProfileKind + "|" + joined;
        }

        /// <summary>
        /// Dimension rows have no selection callback, so the checked count is reset to 0.
        /// </summary>
        private void ApplyDimensionResult(LoBanAdvisorResult result)
        {
            Replace(DimensionRows, result.Rows);
            StatusText = result.Message;
            ItemCount = result.MeasurementsAnalyzed;
            SelectedCount = 0;
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// With resetPreview the preview flag and impact text are cleared, since new rows may
        /// differ from what was previewed.
        /// </summary>
        private void ApplyOpeningResult(LoBanAdvisorResult result, bool resetPreview)
        {
            Replace(OpeningRows, result.Rows, OnOpeningRowSelectedChanged);
            StatusText = result.Message;
            ItemCount = result.MeasurementsAnalyzed;
            RefreshSelectedCount();
            if (resetPreview)
            {
                _hasPreview = false;
                TypeImpactText = "";
            }
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Copies the row's ids before queuing and sets _suspendLiveAnalyze, so the selection
        /// change made by TryShowDimension is not analyzed; the flag is cleared in the finally
        /// block, or in the error callback if RaiseRevit reports a failure.
        /// </summary>
        private void ShowDimension(LoBanAdvisorRowVm row)
        {
            if (row == null || row.ElementIdValue <= 0)
                return;

            long elementId = row.ElementIdValue;
            long viewId = row.ViewIdValue;
            int segmentIndex = row.SegmentIndex;
            _suspendLiveAnalyze = true;
            RaiseRevit(app =>
            {
                try
                {
                    var uidoc = app.ActiveUIDocument;
                    string msg;
                    TryShowDimension(uidoc, elementId, viewId, segmentIndex, out msg);
                    SetStatus(msg);
                }
                finally
                {
                    _suspendLiveAnalyze = false;
                }
            }, ex => { _suspendLiveAnalyze = false; StatusText = "Lỗi: " + ex.Message; });
        }

        /// <summary>
        /// Finds the dimension, resolves its view, activates that view if needed, selects the
        /// dimension and zooms to the requested segment; each return path sets message to a status
        /// text for SetStatus.
        /// </summary>
        private bool TryShowDimension(UIDocument uidoc, long elementId, long viewId, int segmentIndex, out string message)
        {
            message = "";
            var doc = uidoc?.Document;
            if (doc == null)
            {
                message = "Không có document đang mở.";
                return false;
            }

            var element = doc.GetElement(new ElementId(elementId)) as Dimension;
            if (element == null)
            {
                message = "Dimension không còn trong model.";
                return false;
            }

            // Dimensions with a missing or invalid OwnerViewId fall back to the view id stored in
            // the row, when that id is positive.
            ElementId ownerViewId = element.OwnerViewId;
            if (ownerViewId == null || ownerViewId == ElementId.InvalidElementId)
            {
                if (viewId > 0)
                    ownerViewId = new ElementId(viewId);
            }

            var view = doc.GetElement(ownerViewId) as View;
            // The null-conditional makes this true both for a null view and for a view template,
            // neither of which can be shown.
            if (view?.IsTemplate != false)
            {
                message = "Không tìm thấy view chứa Dimension này.";
                return false;
            }

            try
            {
                // The view is activated only when it differs from the active one, and refreshed
                // before selecting and zooming in it.
                if (uidoc.ActiveView == null || uidoc.ActiveView.Id != view.Id)
                {
                    uidoc.ActiveView = view;
                    uidoc.RefreshActiveView();
                }

                uidoc.Selection.SetElementIds(new List<ElementId> { element.Id });
                MarkSelectionAsShown(false, elementId);
                // Zooming needs the open UIView of that view; if none is found or no focus point
                // can be read, the dimension stays selected but the method reports failure.
                var uiView = FindOpenUIView(uidoc, view.Id);
                if (uiView == null || !ZoomToDimensionLine(uiView, view, element, segmentIndex))
                {
                    message = "Đã chọn Dimension nhưng chưa zoom được tới đường kích thước.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("LoBanAdvisor.ShowDimension", ex);
                message = "Không mở được Dimension: " + ex.Message;
                return false;
            }

            // Reading Name can throw, in which case the numeric view id is shown instead.
            string viewName;
            try { viewName = view.Name; }
            catch { viewName = view.Id.Value.ToString(CultureInfo.InvariantCulture); }
            message = "Đã chọn Dimension và zoom tới đường kích thước trên view \"" + viewName + "\".";
            return true;
        }

        /// <summary>
        /// Same pattern as ShowDimension, with only the element id copied for the delegate.
        /// </summary>
        private void ShowOpening(LoBanAdvisorRowVm row)
        {
            if (row == null || row.ElementIdValue <= 0)
                return;

            long elementId = row.ElementIdValue;
            _suspendLiveAnalyze = true;
            RaiseRevit(app =>
            {
                try
                {
                    string msg;
                    TryShowOpening(app.ActiveUIDocument, elementId, out msg);
                    SetStatus(msg);
                }
                finally
                {
                    _suspendLiveAnalyze = false;
                }
            }, ex => { _suspendLiveAnalyze = false; StatusText = "Lỗi: " + ex.Message; });
        }

        /// <summary>
        /// Selects the opening first. If the opening is among the FamilyInstance elements visible
        /// in the active view and zooming succeeds, that view is kept. Otherwise ShowElements lets
        /// Revit choose a view that shows it, and the selection is set again afterwards.
        /// </summary>
        private bool TryShowOpening(UIDocument uidoc, long elementId, out string message)
        {
            message = "";
            var doc = uidoc?.Document;
            if (doc == null) { message = "Không có document đang mở."; return false; }

            var opening = doc.GetElement(new ElementId(elementId)) as FamilyInstance;
            if (opening == null) { message = "Cửa này không còn trong model."; return false; }

            try
            {
                uidoc.Selection.SetElementIds(new List<ElementId> { opening.Id });
                MarkSelectionAsShown(true, elementId);

                var view = uidoc.ActiveView;
                if (IsVisibleIn(doc, view, opening.Id))
                {
                    var uiView = FindOpenUIView(uidoc, view.Id);
                    if (uiView != null && ZoomToElement(uiView, view, opening)) { message = "Đã chọn và zoom tới cửa trên view hiện hành."; return true; }
                }
                uidoc.ShowElements(opening.Id);
                uidoc.Selection.SetElementIds(new List<ElementId> { opening.Id });
                message = "Cửa không nằm trên view hiện hành — đã mở view khác hiển thị nó.";
                return true;
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("LoBanAdvisor.ShowOpening", ex);
                message = "Không mở được cửa: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// A collector scoped to the view returns the elements visible in it, here limited to
        /// FamilyInstance; a null view, a null document or a template counts as not visible.
        /// </summary>
        private static bool IsVisibleIn(Document doc, View view, ElementId id)
        {
            if (doc == null || view == null || view.IsTemplate) return false;
            return new FilteredElementCollector(doc, view.Id).OfClass(typeof(FamilyInstance)).Any(e => e.Id == id);
        }

        /// <summary>
        /// Centres on the LocationPoint, or on the bounding-box midpoint when there is none,
        /// projected onto the view plane. The half-size is the box diagonal with a floor of 4
        /// internal units: a diagonal of 3 gives a square 8 units across, and a diagonal of 10
        /// gives one 20 across. Sheets and views whose right or up direction is zero are refused.
        /// </summary>
        private static bool ZoomToElement(UIView uiView, View view, Element element)
        {
            if (uiView == null || view == null || element == null || view is ViewSheet) return false;
            var box = element.get_BoundingBox(null);
            XYZ point = (element.Location as LocationPoint)?.Point ?? (box == null ? null : box.Min.Add(box.Max).Multiply(0.5));
            if (point == null) return false;
            point = ProjectToViewPlane(view, point);
            XYZ right = view.RightDirection.Normalize();
            XYZ up = view.UpDirection.Normalize();
            if (right.IsAlmostEqualTo(XYZ.Zero) || up.IsAlmostEqualTo(XYZ.Zero)) return false;
            double span = Math.Max(box == null ? 0 : box.Max.Subtract(box.Min).GetLength(), 4);
            var min = point.Subtract(right.Multiply(span)).Subtract(up.Multiply(span));
            var max = point.Add(right.Multiply(span)).Add(up.Multiply(span));
            uiView.ZoomAndCenterRectangle(min, max);
            uiView.ZoomAndCenterRectangle(min, max);
            return true;
        }

        /// <summary>
        /// Status writes from RaiseRevit delegates go through the window Dispatcher with a blocking
        /// Invoke.
        /// </summary>
        private void SetStatus(string text)
        {
            _window.Dispatcher.Invoke(() => StatusText = text);
        }

        /// <summary>
        /// Returns null when the view is not among GetOpenUIViews, which the callers treat as
        /// unable to zoom.
        /// </summary>
        private static UIView FindOpenUIView(UIDocument uidoc, ElementId viewId)
        {
            if (uidoc == null || viewId == null || viewId == ElementId.InvalidElementId)
                return null;
            foreach (var uiView in uidoc.GetOpenUIViews())
            {
                if (uiView.ViewId == viewId)
                    return uiView;
            }
            return null;
        }

        /// <summary>
        /// Frames a fixed square 12 internal units across (half-span 6 on each axis) around the
        /// focus point projected onto the view plane; sheets are refused.
        /// </summary>
        private static bool ZoomToDimensionLine(UIView uiView, View view, Dimension dim, int segmentIndex)
        {
            if (uiView == null || view == null || dim == null || view is ViewSheet)
                return false;

            var focus = GetDimensionFocus(dim, segmentIndex);
            if (focus == null)
                return false;

            focus = ProjectToViewPlane(view, focus);
            XYZ right = view.RightDirection.Normalize();
            XYZ up = view.UpDirection.Normalize();
            if (right.IsAlmostEqualTo(XYZ.Zero) || up.IsAlmostEqualTo(XYZ.Zero))
                return false;

            const double halfSpan = 6.0;
            var min = focus.Subtract(right.Multiply(halfSpan)).Subtract(up.Multiply(halfSpan));
            var max = focus.Add(right.Multiply(halfSpan)).Add(up.Multiply(halfSpan));
            uiView.ZoomAndCenterRectangle(min, max);
            uiView.ZoomAndCenterRectangle(min, max);
            return true;
        }

        /// <summary>
        /// Removes the component of (point - origin) along the view direction: origin (0,0,0),
        /// direction (0,0,1) and point (3,4,10) give distance 10 and result (3,4,0).
        /// </summary>
        private static XYZ ProjectToViewPlane(View view, XYZ point)
        {
            XYZ origin = view.Origin;
            XYZ viewDirection = view.ViewDirection.Normalize();
            double distance = point.Subtract(origin).DotProduct(viewDirection);
            return point.Subtract(viewDirection.Multiply(distance));
        }

        /// <summary>
        /// For a multi-segment dimension it walks Segments to segmentIndex and uses that segment's
        /// origin, or else its text position. Past the last segment, or with no segments, it uses
        /// the dimension's own origin or text position.
        /// </summary>
        private static XYZ GetDimensionFocus(Dimension dim, int segmentIndex)
        {
            if (dim.NumberOfSegments > 0)
            {
                int index = 0;
                foreach (DimensionSegment segment in dim.Segments)
                {
                    if (index == segmentIndex)
                        return FirstPoint(
                            TryReadXyz(() => segment.Origin),
                            TryReadXyz(() => segment.TextPosition));
                    index++;
                }
            }

            return FirstPoint(
                TryReadXyz(() => dim.Origin),
                TryReadXyz(() => dim.TextPosition));
        }

        /// <summary>
        /// Wraps point reads that may throw for some dimensions, turning any exception into null.
        /// </summary>
        private static XYZ TryReadXyz(Func<XYZ> read)
        {
            try { return read(); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Prefers a non-null point that is not at the origin, trying a and then b; if neither
        /// qualifies it returns a, or b when a is null, so the result may be null or the origin
        /// itself.
        /// </summary>
        private static XYZ FirstPoint(XYZ a, XYZ b)
        {
            if (IsUsableFocus(a)) return a;
            if (IsUsableFocus(b)) return b;
            return a ?? b;
        }

        private static bool IsUsableFocus(XYZ point)
        {
            return point != null && !point.IsAlmostEqualTo(XYZ.Zero);
        }

        /// <summary>
        /// Builds parallel value and label lists from the three text boxes and analyses them with
        /// no document (SourceKind 0): Width "800", Height "2000" and an empty Length give values
        /// [800, 2000] with labels [Width, Height].
        /// </summary>
        private void Calculate()
        {
            var values = new List<double>();
            var labels = new List<string>();
            TryAddMm(WidthText, values, labels, "Width");
            TryAddMm(HeightText, values, labels, "Height");
            TryAddMm(LengthText, values, labels, "Length");
            var request = new LoBanAdvisorRequest
            {
                ProfileKind = ProfileKind,
                SourceKind = 0,
                ManualMmValues = values,
                ManualLabels = labels
            };
            var result = LoBanAdvisorEngine.Analyze(null, request);
            Replace(CalculatorRows, result.Rows);
            CalculatorResult = BuildCalculatorText(result);
            StatusText = result.Message;
            ItemCount = result.MeasurementsAnalyzed;
            SelectedCount = 0;
        }

        /// <summary>
        /// Blank, unparsable and non-positive inputs are skipped and add no label. Commas become
        /// dots before invariant parsing, so "1200,5" reads as 1200.5 and "1,200" as 1.2.
        /// </summary>
        private static void TryAddMm(string text, List<double> mm, List<string> labels, string label)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            if (double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value > 0)
            {
                mm.Add(value);
                labels.Add(label);
            }
        }

        /// <summary>
        /// Writes one line per row: the name (or "Value"), current mm with at most one decimal,
        /// palace, optional small palace and rating. Rows not rated good with a positive NearestMm
        /// also get the nearest value and a signed delta: DeltaMm 10 prints "+10", -5 prints "-5"
        /// and 0 prints "0".
        /// </summary>
        private static string BuildCalculatorText(LoBanAdvisorResult result)
        {
            if (result.Rows.Count == 0)
                return "";
            var builder = new StringBuilder();
            for (int i = 0; i < result.Rows.Count; i++)
            {
                var row = result.Rows[i];
                string name = string.IsNullOrWhiteSpace(row.Measurement) ? "Value" : row.Measurement;
                builder.Append(name).Append(" ").Append(row.CurrentMm.ToString("0.#", CultureInfo.InvariantCulture)).Append(" mm → ").Append(row.Palace);
                if (!string.IsNullOrEmpty(row.SmallPalace)) builder.Append(" / ").Append(row.SmallPalace);
                builder.Append(" (").Append(row.Rating).Append(")");
                if (!row.IsGood && row.NearestMm > 0)
                    builder.Append(". Gần nhất ").Append(row.NearestMm.ToString("0", CultureInfo.InvariantCulture)).Append(" mm (").Append(row.DeltaMm.ToString("+0;-0;0", CultureInfo.InvariantCulture)).Append(").");
                builder.AppendLine();
            }
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Explicit analysis for the current tab. Bound settings are copied into locals before
        /// RaiseRevit, so the queued delegate does not read UI properties. From the calculator tab
        /// it runs a dimension analysis, since only tab index 2 means openings.
        /// </summary>
        private void Analyze()
        {
            bool openings = SelectedTabIndex == 2;
            IsLoading = true;
            StatusText = "Đang đọc kích thước...";
            _hasPreview = false;
            TypeImpactText = "";
            int profile = ProfileKind;
            bool useSelection = CurrentTabUsesSelection;
            bool width = AnalyzeWidth;
            bool height = AnalyzeHeight;
            string widthName = WidthParameterName;
            string heightName = HeightParameterName;
            RaiseRevit(app =>
            {
                var uidoc = app.ActiveUIDocument;
                var doc = uidoc.Document;
                var request = new LoBanAdvisorRequest
                {
                    ProfileKind = profile,
                    SourceKind = openings ? 2 : 1,
                    ScopeKind = useSelection ? 0 : 1,
                    ElementIdValues = uidoc.Selection.GetElementIds().Select(id => id.Value).ToList(),
                    ViewIdValue = uidoc.ActiveView?.Id.Value ?? -1,
                    AnalyzeWidth = width,
                    AnalyzeHeight = height,
                    WidthParameterName = widthName,
                    HeightParameterName = heightName
                };

                LoBanAdvisorResult result;
                try
                {
                    result = LoBanAdvisorEngine.Analyze(doc, request);
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent("LoBanAdvisor.Analyze", ex);
                    // An engine exception becomes a result whose Message carries the error, so the
                    // UI still updates and IsLoading is cleared.
                    result = new LoBanAdvisorResult { Message = "Lỗi: " + ex.Message };
                }

                _window.Dispatcher.Invoke(() =>
                {
                    IsLoading = false;
                    // Only a selection-scope run records the live key, so later live events for
                    // the same selection are skipped.
                    if (useSelection)
                        _liveSelectionKey = BuildLiveSelectionKey(openings, request.ElementIdValues);
                    if (openings)
                        ApplyOpeningResult(result, true);
                    else
                        ApplyDimensionResult(result);
                    AppendWarnings(result);
                    CommandManager.InvalidateRequerySuggested();
                });
            }, ex => { IsLoading = false; StatusText = "Lỗi: " + ex.Message; });
        }

        private void Preview()
        {
            RunApply(previewOnly: true);
        }

        private void Apply()
        {
            RunApply(previewOnly: false);
        }

        /// <summary>
        /// Re-evaluated on each command requery: Apply stays enabled only while the rows that would
        /// be applied now produce exactly the fingerprint stored by the last successful Preview.
        /// </summary>
        private bool CanApply()
        {
            if (!_hasPreview)
                return false;
            var rows = BuildApplyRows();
            return rows.Count > 0 && string.Equals(_previewFingerprint, BuildApplyFingerprint(rows, DuplicateType, ProfileKind), StringComparison.Ordinal);
        }

        /// <summary>
        /// Shared by Preview and Apply. The tool check and the apply rows are evaluated on the UI
        /// thread, then checks run again in the queued delegate: the tool is still allowed, the
        /// active document is the same object captured here, and each snapshot element still
        /// exists. Any failed check clears IsLoading, sets a status and writes nothing.
        /// </summary>
        private void RunApply(bool previewOnly)
        {
            if (!AObveTix.IsAllowed(ToolId))
            {
                StatusText = "Không có quyền dùng tool này.";
                return;
            }

            // Rows without a positive NearestMm are dropped, so Preview can find no rows even when
            // its button is enabled.
            var applyRows = BuildApplyRows();
            if (applyRows.Count == 0)
            {
                StatusText = "Chưa chọn dòng nào có thể sửa.";
                return;
            }

            int profile = ProfileKind;
            bool duplicate = DuplicateType;
            string requestFingerprint = BuildApplyFingerprint(applyRows, duplicate, profile);

            if (!previewOnly)
            {
                // Apply is refused, and the preview dropped, when the rows, profile or duplicate
                // flag differ from those previewed.
                if (!_hasPreview || !string.Equals(_previewFingerprint, requestFingerprint, StringComparison.Ordinal))
                {
                    InvalidatePreview();
                    StatusText = "Lựa chọn đã đổi sau Preview; hãy Preview lại trước khi Apply.";
                    return;
                }
            }
            if (!previewOnly)
            {
                // Counts instances affected by editing types in place, taking the largest
                // AffectedInstanceCount per type id with a minimum of 1. Two rows of one type with
                // counts 5 and 5, plus one row of another type with count 1, give 6. With 3 apply
                // rows and DuplicateType off, 6 > 3 asks for confirmation.
                int typeSize = OpeningRows.Where(r => r.IsSelected && r.IsTypeParameter && r.CanApply)
                    .GroupBy(r => r.TypeIdValue)
                    .Sum(g => Math.Max(1, g.Max(r => r.AffectedInstanceCount)));
                if (!duplicate && typeSize > applyRows.Count &&
                    !AQMessageBox.ShowQuestion("Sửa type hiện có sẽ đổi " + typeSize + " instance. Vẫn tiếp tục?", "Lỗ Ban Advisor"))
                    return;
            }

            IsLoading = true;
            StatusText = previewOnly ? "Đang lập kế hoạch..." : "Đang ghi kích thước...";
            var snapshotIds = applyRows.Select(r => r.ElementIdValue).ToList();
            // Captured now so the delegate can detect that another document became active before
            // it runs.
            var sourceDocument = _uidoc?.Document;
            RaiseRevit(app =>
            {
                if (!AObveTix.IsAllowed(ToolId))
                {
                    _window.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = "Quyền đã bị thu hồi trước khi ghi.";
                    });
                    return;
                }

                var doc = app.ActiveUIDocument?.Document;
                if (sourceDocument == null || !sourceDocument.IsValidObject || doc == null || !ReferenceEquals(doc, sourceDocument))
                {
                    _window.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = "Document đã thay đổi trước khi thực thi; hãy phân tích lại.";
                    });
                    return;
                }

                foreach (long id in snapshotIds)
                {
                    if (doc.GetElement(new ElementId(id)) == null)
                    {
                        _window.Dispatcher.Invoke(() =>
                        {
                            IsLoading = false;
                            StatusText = "Phần tử " + id + " không còn trong document.";
                        });
                        return;
                    }
                }
                var request = new LoBanAdvisorRequest
                {
                    ProfileKind = profile,
                    SourceKind = 2,
                    DuplicateType = duplicate,
                    ApplyRows = applyRows,
                    PreviewOnly = previewOnly
                };

                LoBanAdvisorResult result;
                try
                {
                    result = LoBanAdvisorEngine.Apply(doc, request);
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent("LoBanAdvisor.Apply", ex);
                    result = new LoBanAdvisorResult { Message = "Lỗi: " + ex.Message };
                }

                _window.Dispatcher.Invoke(() =>
                {
                    IsLoading = false;
                    StatusText = result.Message;
                    AppendWarnings(result);
                    // A preview counts only when it succeeded; the fingerprint stored is the one
                    // computed before queuing, so it matches the rows that were sent.
                    _hasPreview = previewOnly && result.Success;
                    _previewFingerprint = previewOnly && result.Success ? requestFingerprint : "";
                    if (previewOnly)
                    {
                        // The plan's TypesDuplicated and ChangedCount are shown as the type impact
                        // note.
                        TypeImpactText = result.TypesDuplicated > 0
                            ? "Sẽ nhân " + result.TypesDuplicated + " type mới, sửa " + result.ChangedCount + " phần tử."
                            : "Sẽ sửa " + result.ChangedCount + " phần tử, không nhân type.";
                    }
                    else if (result.Success)
                    {
                        // After a successful write the preview is used up, and Analyze re-reads
                        // the openings from the model with the live key cleared.
                        _hasPreview = false;
                        TypeImpactText = "";
                        _liveSelectionKey = "";
                        Analyze();
                    }
                    CommandManager.InvalidateRequerySuggested();
                });
            }, ex => { IsLoading = false; StatusText = "Lỗi: " + ex.Message; });
        }

        /// <summary>
        /// Writes only the dimension rows as CSV in UTF-8 with a byte order mark. Numbers use
        /// invariant culture: the current size has up to three decimals, and the bounds and delta
        /// are rounded to whole millimetres. Write errors are logged and shown in the status, not
        /// thrown.
        /// </summary>
        private void Export()
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CSV (*.csv)|*.csv",
                FileName = "loban-dimensions.csv"
            };
            if (dlg.ShowDialog() != true)
                return;

            var builder = new StringBuilder();
            builder.AppendLine("Element,Measurement,CurrentMm,Palace,SmallPalace,Rating,LowerMm,UpperMm,DeltaMm,Source");
            foreach (var row in DimensionRows)
            {
                builder.Append(Csv(row.ElementName)).Append(',')
                    .Append(Csv(row.Measurement)).Append(',')
                    .Append(row.CurrentMm.ToString("0.###", CultureInfo.InvariantCulture)).Append(',')
                    .Append(Csv(row.Palace)).Append(',')
                    .Append(Csv(row.SmallPalace)).Append(',')
                    .Append(Csv(row.Rating)).Append(',')
                    .Append(row.LowerMm.ToString("0", CultureInfo.InvariantCulture)).Append(',')
                    .Append(row.UpperMm.ToString("0", CultureInfo.InvariantCulture)).Append(',')
                    .Append(row.DeltaMm.ToString("0", CultureInfo.InvariantCulture)).Append(',')
                    .Append(Csv(row.Source))
                    .AppendLine();
            }

            try
            {
                File.WriteAllText(dlg.FileName, builder.ToString(), new UTF8Encoding(true));
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("LoBanAdvisor.Export", ex);
                StatusText = "Không ghi được CSV: " + ex.Message;
                return;
            }
            StatusText = "Đã ghi " + DimensionRows.Count + " dòng ra CSV.";
        }

        /// <summary>
        /// Text fields are neutralized against formula starts, then quoted when they contain a
        /// comma, quote or line feed, with inner quotes doubled: a,b becomes "a,b" and say "hi"
        /// becomes "say ""hi""".
        /// </summary>
        private static string Csv(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            value = NeutralizeSpreadsheetFormula(value);
            return value.IndexOfAny(new[] { ',', '"', '\n' }) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
        }

        /// <summary>
        /// Adds an apostrophe before the first non-whitespace character when it is =, +, - or @,
        /// keeping leading spaces: "  =SUM(A1)" becomes "  '=SUM(A1)".
        /// </summary>
        private static string NeutralizeSpreadsheetFormula(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            int start = 0;
            while (start < value.Length && char.IsWhiteSpace(value[start]))
                start++;

            return start < value.Length && "=+-@".IndexOf(value[start]) >= 0
                ? value.Insert(start, "'")
                : value;
        }

        private void RefreshSelectedCount()
        {
            SelectedCount = OpeningRows.Count(r => r.IsSelected);
        }

        /// <summary>
        /// Sets each opening row's check state from the predicate, then recounts and drops the
        /// preview, since the apply rows have changed.
        /// </summary>
        private void SetOpeningSelection(Func<LoBanAdvisorRowVm, bool> predicate)
        {
            foreach (var row in OpeningRows)
                row.IsSelected = predicate(row);
            RefreshSelectedCount();
            InvalidatePreview();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Turns checked, applicable opening rows with a positive NearestMm into apply requests
        /// targeting NearestMm; PreviewedCurrentMm carries the CurrentMm the row showed.
        /// </summary>
        private List<LoBanAdvisorApplyRow> BuildApplyRows()
        {
            return OpeningRows
                .Where(r => r.IsSelected && r.CanApply && r.NearestMm > 0)
                .Select(r => new LoBanAdvisorApplyRow
                {
                    ElementIdValue = r.ElementIdValue,
                    Measurement = r.Measurement,
                    TargetMm = r.NearestMm,
                    ParameterName = r.ParameterName,
                    IsTypeParameter = r.IsTypeParameter,
                    PreviewedCurrentMm = r.CurrentMm
                })
                .ToList();
        }

        /// <summary>
        /// Sorted by element id, measurement and parameter name, so grid order does not matter;
        /// TargetMm uses round-trip format, so any change in a target alters the string. Profile 0,
        /// duplicate on, and row 42/Width/W as an instance parameter with target 810 give
        /// "0|1|42:Width:W:0:810".
        /// </summary>
        private static string BuildApplyFingerprint(IEnumerable<LoBanAdvisorApplyRow> rows, bool duplicateType, int profileKind)
        {
            var fingerprint = new StringBuilder();
            fingerprint.Append(profileKind).Append('|').Append(duplicateType ? '1' : '0');
            foreach (var row in rows.OrderBy(r => r.ElementIdValue).ThenBy(r => r.Measurement, StringComparer.Ordinal).ThenBy(r => r.ParameterName, StringComparer.Ordinal))
            {
                fingerprint.Append('|').Append(row.ElementIdValue)
                    .Append(':').Append(row.Measurement ?? "")
                    .Append(':').Append(row.ParameterName ?? "")
                    .Append(':').Append(row.IsTypeParameter ? '1' : '0')
                    .Append(':').Append(row.TargetMm.ToString("R", CultureInfo.InvariantCulture));
            }
            return fingerprint.ToString();
        }

        /// <summary>
        /// Wired to each opening row by Replace, so toggling a row invalidates the preview.
        /// </summary>
        private void OnOpeningRowSelectedChanged()
        {
            RefreshSelectedCount();
            InvalidatePreview();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Clears both preview fields and the impact text, which disables Apply until a new Preview
        /// succeeds.
        /// </summary>
        private void InvalidatePreview()
        {
            _hasPreview = false;
            _previewFingerprint = "";
            TypeImpactText = "";
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Only the first warning is appended to the status; any further warnings are not shown.
        /// </summary>
        private void AppendWarnings(LoBanAdvisorResult result)
        {
            if (result?.Warnings == null || result.Warnings.Count == 0)
                return;
            StatusText = string.IsNullOrEmpty(StatusText) ? result.Warnings[0] : StatusText + " " + result.Warnings[0];
        }

        /// <summary>
        /// Clears first, so a null row list leaves the tab empty; each row is wrapped by
        /// LoBanAdvisorRowVm.From and given the optional selection callback.
        /// </summary>
        private static void Replace(ObservableCollection<LoBanAdvisorRowVm> target, List<LoBanAdvisorRow> rows, Action selectedChanged = null)
        {
            target.Clear();
            if (rows == null)
                return;
            foreach (var row in rows)
            {
                var vm = LoBanAdvisorRowVm.From(row);
                vm.SelectedChanged = selectedChanged;
                target.Add(vm);
            }
        }
    }
}
