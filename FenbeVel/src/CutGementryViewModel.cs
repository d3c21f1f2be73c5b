/*
 * Runs a WPF window that analyses one host element in the Revit document that was active when the
 * window opened, lists the elements attached to it as filterable rows, and cuts the host with the
 * rows the user selects. Every Revit-side action goes through Run, which marks the view busy and
 * re-checks document and permission in RequireContext, and Ui sends the results back to the
 * window. Two counters guard against acting on old data: DocumentChanged bumps _modelRevision, and
 * each applied analysis records the revision it was taken at. Cut is refused while the two differ.
 * Dispose stops all callbacks at once and detaches the Revit events later through the shared
 * action queue.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using FenbeVel.WPF;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace FenbeVel
{
    public sealed class CutGementryViewModel : RevitViewModelBase, IDisposable
    {
        private readonly UIApplication _application;
        private readonly Document _document;
        private readonly string _documentCreationGuid;
        private readonly CutGementryWindow _window;
        private readonly AQRevitActionQueue _cleanupQueue;
        private bool _contextActive = true;
        private bool _disposed;
        private bool _allowed;
        /// <summary>
        /// Starts at -1 so the view counts as stale until the first analysis is applied.
        /// ApplyAnalysis then overwrites it with the _modelRevision captured when that analysis
        /// ran.
        /// </summary>
        private int _analysisRevision = -1;
        /// <summary>
        /// Incremented once per DocumentChanged event of the bound document, and compared with
        /// _analysisRevision by IsStale.
        /// </summary>
        private int _modelRevision;
        private string _hostUniqueId = string.Empty;
        private string _hostLabel = "Chưa chọn host.";
        private string _resultText = "Chưa thực hiện Cut. Không tạo thêm family hoặc thay thế host.";
        /// <summary>
        /// True only when the last analysis succeeded and reported the host as cuttable, and
        /// CutCommand requires it.
        /// </summary>
        private bool _hostCanBeCut;

        public ObservableCollection<CutGementryRow> Rows { get; } = new ObservableCollection<CutGementryRow>();
        public ICollectionView RowsView { get; }
        private string _filterText = string.Empty;
        public string FilterText
        {
            get => _filterText;
            set
            {
                // A null value becomes empty, and the filter is reapplied only when SetProperty
                // reports a real change.
                if (SetProperty(ref _filterText, value ?? string.Empty))
                    ApplyFilter();
            }
        }
        /// <summary>
        /// Counts visible rows against all rows, for example "3 / 10" when three of ten rows pass
        /// the filter.
        /// </summary>
        public string FilterSummary => $"{RowsView.Cast<object>().Count()} / {Rows.Count}";
        public CutGementryRow FocusedRow { get; set; }
        public string HostLabel { get => _hostLabel; private set => SetProperty(ref _hostLabel, value); }
        public string ResultText { get => _resultText; private set => SetProperty(ref _resultText, value); }
        public string Blocker
        {
            get
            {
                // Checks run in priority order: permission first, then the active document. The
                // stale warning appears only when a host has been chosen, so an empty view never
                // asks for a Refresh.
                if (!_allowed) return "Không có quyền CutGementry. Tool Paid mới cần được cấp trong manifest máy chủ.";
                if (!_contextActive) return "Quay lại document đã mở tool; không thực hiện Cut trong document khác.";
                return IsStale && _hostUniqueId.Length > 0
                    ? "Model đã thay đổi. Bấm Refresh để phân tích lại trước khi Cut."
                    : string.Empty;
            }
        }
        public bool IsStale => _analysisRevision != _modelRevision;
        public bool CanInteract => !_disposed && !IsLoading && _allowed && _contextActive;
        public ICommand PickHostCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand SelectInModelCommand { get; }
        public ICommand CutCommand { get; }

        public CutGementryViewModel(UIApplication application, CutGementryWindow window)
        {
            _application = application;
            _document = application.ActiveUIDocument.Document;
            // Stored once so Cut sends the document identity captured at opening.
            _documentCreationGuid = _document.CreationGUID.ToString();
            _window = window;
            _cleanupQueue = AQRevitActionQueue.Shared;
            RowsView = new ListCollectionView(Rows);
            RowsView.Filter = MatchesFilter;
            _allowed = AObveTix.IsAllowed("CutGementry");
            PickHostCommand = new RelayCommand(PickHost, () => CanInteract);
            RefreshCommand = new RelayCommand(Refresh, () => CanInteract && _hostUniqueId.Length > 0);
            // The row must still belong to the current list and pass the filter, so a row from an
            // earlier analysis or a hidden row cannot be selected in the model.
            SelectInModelCommand = new RelayCommand<CutGementryRow>(
                SelectInModel,
                row => CanInteract && row != null && Rows.Contains(row) && MatchesFilter(row));
            CutCommand = new RelayCommand(Cut, () => CanInteract && !IsStale &&
                _hostCanBeCut && Rows.Any(x => x.IsSelected && x.CanSelect));

            _application.Application.DocumentChanged += OnDocumentChanged;
            _application.ViewActivated += OnViewActivated;
            AObveTix.Changed += OnLicenseChanged;

            // Preselection is used only when exactly one element is selected and permission is
            // granted. The analysis is tagged with the current revision, so it starts out fresh.
            var ids = application.ActiveUIDocument.Selection.GetElementIds();
            if (_allowed && ids.Count == 1)
            {
                _hostUniqueId = _document.GetElement(ids.First())?.UniqueId ?? string.Empty;
                ApplyAnalysis(
                    CutGementryEngine.Analyze(_document, new CutGementryAnalyzeRequest
                    {
                        HostUniqueId = _hostUniqueId,
                        ExpectedDocumentCreationGuid = _document.CreationGUID.ToString()
                    }),
                    _modelRevision);
            }
            else StatusText = "Chọn đúng một host hoặc bấm Pick Host.";
        }

        private Document RequireContext(UIApplication app)
        {
            if (_disposed) throw new InvalidOperationException("Cửa sổ đã đóng.");
            // Fails when the bound document was closed or is no longer the active one, for example
            // after the user switches to another project.
            if (!_document.IsValidObject || !_document.Equals(app.ActiveUIDocument?.Document))
                throw new InvalidOperationException("Document đã đóng hoặc không còn đang hoạt động. Quay lại document đã mở tool.");
            if (!AObveTix.IsAllowed("CutGementry")) throw new InvalidOperationException("Quyền CutGementry không còn hợp lệ.");
            return _document;
        }

        /// <summary>
        /// Does nothing unless CanInteract is true. The busy flag is cleared in finally on the UI
        /// thread whatever the outcome, and the second handler reports failures of RaiseRevit
        /// itself while the view is still open.
        /// </summary>
        private void Run(Action<UIApplication> action)
        {
            if (!CanInteract) return;
            SetBusy(true);
            RaiseRevit(app =>
            {
                if (_disposed) return;
                // The context is checked again inside the Revit callback because the document or
                // the permission may change between the click and the callback.
                try { RequireContext(app); action(app); }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // A cancelled pick only updates the status; any other exception is shown and
                    // also logged.
                    Ui(() => StatusText = "Đã huỷ chọn host; model không thay đổi.");
                }
                catch (Exception ex) { Ui(() => StatusText = ex.Message); AQLogger.ErrorSilent("CutGementry UI action failed", ex); }
                finally { Ui(() => SetBusy(false)); }
            }, ex => { if (!_disposed) { StatusText = ex.Message; SetBusy(false); } });
        }

        private void PickHost()
        {
            Run(app =>
            {
                // The window is hidden so the user can pick in the model, and the finally block
                // shows it again even when the pick is cancelled.
                Ui(() => _window.Hide());
                Reference picked;
                try
                {
                    picked = app.ActiveUIDocument.Selection.PickObject(
                        ObjectType.Element, new HostFilter(), "Chọn đối tượng chủ để kiểm tra các family gắn trên nó.");
                }
                finally { Ui(() => _window.Show()); }
                // Checked again after picking because the user may have switched documents while
                // the window was hidden.
                var document = RequireContext(app);
                var host = document.GetElement(picked.ElementId) ?? throw new InvalidOperationException("Host không còn tồn tại.");
                var analysis = CutGementryEngine.Analyze(document, new CutGementryAnalyzeRequest
                {
                    HostUniqueId = host.UniqueId,
                    ExpectedDocumentCreationGuid = document.CreationGUID.ToString()
                });
                // The revision is read after Analyze, so the applied analysis is tagged with the
                // model state it saw.
                var revision = _modelRevision;
                Ui(() => ApplyAnalysis(analysis, revision));
            });
        }

        private void Refresh()
        {
            // Captured before queuing so the refresh analyses the host that was shown at the
            // moment of the click.
            var hostId = _hostUniqueId;
            Run(app =>
            {
                var document = RequireContext(app);
                var analysis = CutGementryEngine.Analyze(document, new CutGementryAnalyzeRequest
                {
                    HostUniqueId = hostId,
                    ExpectedDocumentCreationGuid = document.CreationGUID.ToString()
                });
                var revision = _modelRevision;
                Ui(() => ApplyAnalysis(analysis, revision));
            });
        }

        private bool MatchesFilter(object value)
            => value is CutGementryRow row && CutGementryUiPolicy.Matches(row.Data.Category, row.Data.Type, FilterText);

        private void ApplyFilter()
        {
            // Rows hidden by the filter lose their selection. Cut takes selected rows from the
            // full list, so this keeps it from acting on rows the user cannot see.
            foreach (var row in Rows.Where(row => !MatchesFilter(row))) row.IsSelected = false;
            FocusedRow = null;
            OnPropertyChanged(nameof(FocusedRow));
            RowsView.Refresh();
            // ItemCount counts visible rows only.
            ItemCount = RowsView.Cast<object>().Count();
            OnPropertyChanged(nameof(FilterSummary));
            CommandManager.InvalidateRequerySuggested();
        }

        private void SelectInModel(CutGementryRow row)
        {
            if (row == null || !Rows.Contains(row) || !MatchesFilter(row)) return;
            // The element is resolved again by UniqueId, and a missing element raises an error
            // that asks for a Refresh.
            var id = row.Data.UniqueId;
            Run(app =>
            {
                var document = RequireContext(app);
                var element = document.GetElement(id) ?? throw new InvalidOperationException("Đối tượng không còn tồn tại; bấm Refresh.");
                // Only the model selection changes; the analysed host and the rows stay as they
                // are.
                app.ActiveUIDocument.Selection.SetElementIds(new[] { element.Id });
                Ui(() => StatusText = $"Đã chọn đối tượng {element.Id.Value} trong model; host đang xem được giữ nguyên.");
            });
        }

        private void Cut()
        {
            // Repeats the guards of CutCommand, then lets AObveTix.Require refuse before any
            // request is built.
            if (!CanInteract || IsStale || !_hostCanBeCut) return;
            if (!AObveTix.Require("CutGementry")) return;
            // Only rows that are both selected and selectable are sent, identified by UniqueId.
            var request = new CutGementryRequest
            {
                HostUniqueId = _hostUniqueId,
                ExpectedDocumentCreationGuid = _documentCreationGuid,
                CutterUniqueIds = Rows.Where(x => x.IsSelected && x.CanSelect).Select(x => x.Data.UniqueId).ToArray(),
                PreviewOnly = false
            };
            // Captures the revision of the analysis on screen. If any model change lands before
            // the queued callback runs, the cut is refused and the user is asked to Refresh.
            var expectedRevision = _analysisRevision;
            Run(app =>
            {
                var document = RequireContext(app);
                if (_modelRevision != expectedRevision)
                    throw new InvalidOperationException("Model đã thay đổi sau khi bấm Cut; hãy Refresh trước khi chạy lại.");
                var result = CutGementryEngine.Execute(document, request);
                // After executing, the host is analysed again so the rows show the new state of
                // the model.
                var analysis = CutGementryEngine.Analyze(document, new CutGementryAnalyzeRequest
                {
                    HostUniqueId = request.HostUniqueId,
                    ExpectedDocumentCreationGuid = document.CreationGUID.ToString()
                });
                var revision = _modelRevision;
                Ui(() =>
                {
                    // Each fresh item whose UniqueId appears among the attempted items takes its
                    // status, reason, cut flags and volumes from that attempt. The other items
                    // keep the values from the new analysis.
                    foreach (var item in analysis.Items)
                    {
                        var attempted = result.Items.FirstOrDefault(x => x.UniqueId == item.UniqueId);
                        if (attempted == null) continue;
                        item.Status = attempted.Status;
                        item.Reason = attempted.Reason;
                        item.CutExistsBefore = attempted.CutExistsBefore;
                        item.CutExistsAfter = attempted.CutExistsAfter;
                        item.VolumeBeforeMm3 = attempted.VolumeBeforeMm3;
                        item.VolumeAfterMm3 = attempted.VolumeAfterMm3;
                    }
                    ApplyAnalysis(analysis, revision);
                    ResultText = $"{result.Message} Transaction: {result.TransactionStatus}; {result.ElapsedMs} ms.";
                    StatusText = result.Message;
                });
            });
        }

        private void ApplyAnalysis(CutGementryAnalysis analysis, int revision)
        {
            // Compared before _hostUniqueId is overwritten. The previous result text survives a
            // refresh of the same host and is reset only when the host changes.
            if (_hostUniqueId != analysis.HostUniqueId) ResultText = "Chưa thực hiện Cut trên host này.";
            ClearRows();
            // A failed analysis clears the host, which disables Refresh and Cut.
            _hostUniqueId = analysis.Success ? analysis.HostUniqueId : string.Empty;
            _hostCanBeCut = analysis.Success && analysis.HostCanBeCut;
            _analysisRevision = revision;
            HostLabel = analysis.Success ? analysis.HostLabel : "Chưa có host hợp lệ.";
            foreach (var item in analysis.Items)
            {
                var row = new CutGementryRow(item);
                // Each row is observed so selection changes update SelectedCount and the command
                // states; ClearRows removes these handlers.
                row.PropertyChanged += OnRowChanged;
                Rows.Add(row);
            }
            ApplyFilter();
            StatusText = analysis.Message;
            NotifyState();
        }

        private void OnRowChanged(object sender, PropertyChangedEventArgs e)
        {
            SelectedCount = Rows.Count(x => x.IsSelected);
            CommandManager.InvalidateRequerySuggested();
        }

        private void ClearRows()
        {
            // Handlers come off before the rows are cleared, so old rows no longer reach
            // OnRowChanged.
            foreach (var row in Rows) row.PropertyChanged -= OnRowChanged;
            Rows.Clear();
            FocusedRow = null;
            OnPropertyChanged(nameof(FocusedRow));
            SelectedCount = 0;
            ItemCount = 0;
            OnPropertyChanged(nameof(FilterSummary));
        }

        private void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            // Only changes to the bound, still valid document count. The counter is bumped on the
            // calling thread, and the UI is notified afterwards through the dispatcher.
            if (_disposed || !_document.IsValidObject || !_document.Equals(e.GetDocument())) return;
            _modelRevision++;
            _window.Dispatcher.BeginInvoke(new Action(() => { if (!_disposed) NotifyState(); }));
        }

        private void OnViewActivated(object sender, ViewActivatedEventArgs e)
        {
            if (_disposed) return;
            // Worked out when the event fires and applied on the UI thread. A view of another
            // document makes _contextActive false, which blocks all interaction.
            var active = _document.IsValidObject && _document.Equals(e.CurrentActiveView?.Document);
            _window.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_disposed) { _contextActive = active; NotifyState(); }
            }));
        }

        private void OnLicenseChanged()
        {
            if (_disposed || _window.Dispatcher.HasShutdownStarted) return;
            _window.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_disposed) return;
                // Permission is read again. When it is lost, the host, rows and result are cleared
                // so nothing from the old analysis can be cut.
                _allowed = AObveTix.IsAllowed("CutGementry");
                if (!_allowed)
                {
                    ClearRows();
                    _hostUniqueId = string.Empty;
                    _hostCanBeCut = false;
                    HostLabel = "Quyền sử dụng không còn hợp lệ.";
                    ResultText = string.Empty;
                }
                NotifyState();
            }));
        }

        private void SetBusy(bool value) { IsLoading = value; NotifyState(); }
        /// <summary>
        /// Raises the derived properties that depend on the busy, stale, context and permission
        /// flags, then asks WPF to re-evaluate every command guard.
        /// </summary>
        private void NotifyState()
        {
            OnPropertyChanged(nameof(CanInteract));
            OnPropertyChanged(nameof(IsStale));
            OnPropertyChanged(nameof(Blocker));
            CommandManager.InvalidateRequerySuggested();
        }
        private void Ui(Action action)
        {
            // Runs inline on the dispatcher thread; otherwise it blocks on Dispatcher.Invoke.
            // Nothing runs after disposal or once the dispatcher has started shutting down.
            if (_disposed || _window.Dispatcher.HasShutdownStarted) return;
            if (_window.Dispatcher.CheckAccess()) action();
            else _window.Dispatcher.Invoke(() => { if (!_disposed) action(); });
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Set first so queued callbacks and dispatcher actions see it and do nothing.
            _disposed = true;
            AObveTix.Changed -= OnLicenseChanged;
            ClearRows();
            // The Revit events are removed through the shared queue, which supplies the
            // UIApplication that DetachRevitEvents unsubscribes from. Failures there are only
            // logged.
            _cleanupQueue.Enqueue(DetachRevitEvents, ex =>
                AQLogger.ErrorSilent("CutGementry event cleanup failed", ex));
        }

        private void DetachRevitEvents(UIApplication app)
        {
            app.Application.DocumentChanged -= OnDocumentChanged;
            app.ViewActivated -= OnViewActivated;
        }

        private sealed class HostFilter : ISelectionFilter
        {
            /// <summary>
            /// Only non-null elements with a category can be picked; element types and link
            /// instances are excluded.
            /// </summary>
            public bool AllowElement(Element element)
                => element != null && element.Category != null && !(element is ElementType) && !(element is RevitLinkInstance);
            public bool AllowReference(Reference reference, XYZ position) => false;
        }
    }
}
