/*
 * View model behind the Quick Selection pane. Revit selection events reach
 * HandleExternalSelectionChanged, which keeps only the floors through QuickSelectionEngine and
 * stores them on the UI thread. The Select Floor Voids command sends that stored list to Revit
 * through RaiseRevit, where the engine finds the openings hosted on those floors and selects them.
 * The licence state comes from AObveTix.Changed and from the pane host. Dispose sets a flag that
 * makes every queued update do nothing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using FenbeVel.WPF;

namespace FenbeVel
{
    // ViewModel của bảng Quick Selection. Số sàn đang chọn được cập nhật theo
    // sự kiện chọn của Revit, kể cả khi chọn ở ngoài bảng.
    public class QuickSelectionModel : RevitViewModelBase, IDisposable
    {
        /// <summary>
        /// Captured at construction, so the model must be built on the UI thread. Every property
        /// update from other threads is queued back to this dispatcher.
        /// </summary>
        private readonly Dispatcher _uiDispatcher = Dispatcher.CurrentDispatcher;
        /// <summary>
        /// Set once by Dispose. Callbacks queued with BeginInvoke check it, because they can run
        /// after disposal.
        /// </summary>
        private bool _isDisposed;
        private int _selectedFloorCount;
        /// <summary>
        /// Always replaced with a new list and never changed in place, so a list already captured
        /// by SelectFloorVoidsAction stays the same while a newer selection arrives.
        /// </summary>
        private List<ElementId> _selectedFloors = new List<ElementId>();

        private bool _isToolLicensed = true;

        public QuickSelectionModel()
        {
            // CanExecute is checked again only when InvalidateRequerySuggested runs. Both setters
            // below call it for this reason.
            SelectFloorVoidsCommand = new RelayCommand(SelectFloorVoidsAction,
                () => IsToolLicensed && SelectedFloorCount > 0);

            // Unsubscribed in Dispose. UpdateLicenseState then overwrites the default of true
            // right away.
            AObveTix.Changed += OnLicenseChanged;
            UpdateLicenseState();

            StatusText = "Chọn một hoặc nhiều sàn rồi bấm Select Floor Voids.";
        }

        public bool IsToolLicensed
        {
            get => _isToolLicensed;
            private set
            {
                if (SetProperty(ref _isToolLicensed, value))
                {
                    OnPropertyChanged(nameof(IsToolLocked));
                    // The licence changes outside WPF input, so the command is re-queried here.
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool IsToolLocked => !IsToolLicensed;

        // Có thể được gọi từ thread khác UI: chuyển việc cập nhật về Dispatcher.
        internal void HandleAccessRevoked()
        {
            if (_uiDispatcher.CheckAccess())
            {
                UpdateLicenseState();
                return;
            }
            // BeginInvoke only queues the update. UpdateLicenseState checks _isDisposed when it
            // runs.
            _uiDispatcher.BeginInvoke(new Action(UpdateLicenseState));
        }

        /// <summary>
        /// Same marshalling as HandleAccessRevoked, because the licence event may be raised on a
        /// thread other than the UI thread.
        /// </summary>
        private void OnLicenseChanged()
        {
            if (_uiDispatcher.CheckAccess())
            {
                UpdateLicenseState();
                return;
            }
            _uiDispatcher.BeginInvoke(new Action(UpdateLicenseState));
        }

        private void UpdateLicenseState()
        {
            if (_isDisposed) return;
            // IsToolLocked and the command requery follow only when SetProperty reports a change.
            IsToolLicensed = QuickSelectionPaneHost.IsAccessAllowed();
        }

        public int SelectedFloorCount
        {
            get => _selectedFloorCount;
            private set
            {
                // Revit's selection changes outside WPF input, so the command is re-queried here.
                if (SetProperty(ref _selectedFloorCount, value)) CommandManager.InvalidateRequerySuggested();
            }
        }

        public void HandleExternalSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores events after disposal and events that carry no arguments.
            if (_isDisposed || e == null) return;

            try
            {
                Document doc = e.GetDocument();
                ICollection<ElementId> selection = e.GetSelectedElements();

                // Filtering runs on the calling thread. Only the assignment below is sent to the
                // UI thread.
                List<ElementId> floors = QuickSelectionEngine.FilterFloors(doc, selection);

                // Checks _isDisposed again because the action may run later through BeginInvoke.
                // For example, three selected floors give a count of 3 and the message "Đang chọn
                // 3 sàn...".
                Action apply = () =>
                {
                    if (_isDisposed) return;
                    _selectedFloors = floors;
                    SelectedFloorCount = floors.Count;
                    StatusText = floors.Count == 0
                        ? "Chọn một hoặc nhiều sàn rồi bấm Select Floor Voids."
                        : $"Đang chọn {floors.Count} sàn. Bấm Select Floor Voids để chọn lỗ.";
                };

                if (_uiDispatcher.CheckAccess()) apply();
                else _uiDispatcher.BeginInvoke(apply);
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("QuickSelectionModel.SelectionChanged", ex);
            }
        }

        public RelayCommand SelectFloorVoidsCommand { get; }

        private void SelectFloorVoidsAction()
        {
            // CanExecute có thể chưa kịp cập nhật nên kiểm tra quyền lại ở đây.
            if (!QuickSelectionPaneHost.RequireAccess()) return;

            // Takes the current list reference. The Revit lambda captures this reference, not the
            // field.
            List<ElementId> floors = _selectedFloors;
            if (floors.Count == 0)
            {
                StatusText = "Chọn một hoặc nhiều sàn trước.";
                return;
            }

            RaiseRevit(uiapp =>
            {
                // Kiểm tra lại quyền khi Revit thực thi lệnh.
                if (!QuickSelectionPaneHost.IsAccessAllowed()) return;

                UIDocument uidoc = uiapp.ActiveUIDocument;
                if (uidoc?.Document == null) return;

                // Openings are found by their Host being one of these ids. A floor deleted since
                // it was picked just matches nothing.
                List<ElementId> voidIds = QuickSelectionEngine.FindFloorVoids(uidoc.Document, floors);

                string message;
                if (voidIds.Count == 0)
                {
                    message = $"Không có lỗ nào trên {floors.Count} sàn đang chọn.";
                }
                else
                {
                    // Replaces the whole current selection with the openings, so the floors are no
                    // longer selected.
                    uidoc.Selection.SetElementIds(voidIds);
                    message = $"Đã chọn {voidIds.Count} lỗ. View mặt bằng thường không vẽ lỗ sàn " +
                              "nên có thể không thấy tô sáng — vẫn chọn được, xoá và sửa tham số bình thường.";
                }

                // The message is built in the Revit callback, but StatusText is set only on the UI
                // thread.
                if (_uiDispatcher.CheckAccess()) StatusText = message;
                else _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    if (!_isDisposed) StatusText = message;
                }));
            });
        }

        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            // Only the flag and the licence subscription are handled here. The Revit selection
            // event is removed by QuickSelectionPaneHost.Shutdown.
            try { AObveTix.Changed -= OnLicenseChanged; } catch { }
        }
    }
}
