/*
 * Backs a WPF window that joins, unjoins or switches the join order of Revit elements, by
 * category, through SmartJoinEngine. Saved settings restore the mode, scope, discipline toggles
 * and category order; Revit selection and view events keep a snapshot of the selected ids and
 * active view. Category rows live in PriorityItems, whose order is the priority handed to the
 * engine, and CategoryView filters them by discipline. Execute snapshots the UI state, queues the
 * engine run with RaiseRevit and sends progress and results back through the window dispatcher.
 * Dispose unsubscribes the Revit events through the cleanup queue and saves the current settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using FenbeVel.WPF;

namespace FenbeVel
{
    public class SmartJoinViewModel : RevitViewModelBase, IDisposable
    {
        // ══════════════════ Revit Context ══════════════════
        private readonly UIDocument _uidoc;
        private readonly Document _document;
        private readonly UIApplication _application;
        private readonly AQRevitActionQueue _cleanupQueue;
        /// <summary>
        /// Refreshed by the selection and view events; for Current View scope it must still match
        /// the active view when the queued run starts.
        /// </summary>
        private ElementId _viewId;
        private readonly System.Windows.Window _window;
        /// <summary>
        /// Volatile so callbacks queued on the dispatcher or run from Revit see Dispose's write;
        /// each callback checks it before touching state.
        /// </summary>
        private volatile bool _isDisposed;

        // ══════════════════ Settings ══════════════════
        private JoinMode _joinMode;
        public JoinMode JoinMode
        {
            get => _joinMode;
            set
            {
                if (_joinMode == value) return;
                _joinMode = value;
                // Raises the three bool wrappers too, so every bound radio button updates when the
                // mode changes from any source.
                OnPropertyChanged(nameof(JoinMode));
                OnPropertyChanged(nameof(IsJoinMode));
                OnPropertyChanged(nameof(IsUnjoinMode));
                OnPropertyChanged(nameof(IsSwitchMode));
            }
        }

        public bool IsJoinMode
        {
            get => JoinMode == JoinMode.Join;
            // A false value is ignored: unchecking one radio button never changes the mode, only
            // checking another one does.
            set { if (value) JoinMode = JoinMode.Join; }
        }
        public bool IsUnjoinMode
        {
            get => JoinMode == JoinMode.UnJoin;
            set { if (value) JoinMode = JoinMode.UnJoin; }
        }
        public bool IsSwitchMode
        {
            get => JoinMode == JoinMode.SwitchJoinOrder;
            set { if (value) JoinMode = JoinMode.SwitchJoinOrder; }
        }

        private JoinScope _joinScope;
        public JoinScope JoinScope
        {
            get => _joinScope;
            set
            {
                if (_joinScope == value) return;
                _joinScope = value;
                OnPropertyChanged(nameof(JoinScope));
                OnPropertyChanged(nameof(IsSelectionScope));
                OnPropertyChanged(nameof(IsCurrentViewScope));
                OnPropertyChanged(nameof(IsAllDocumentScope));
                // The info text and the selection count depend on scope, because the count is
                // forced to 0 outside Selection scope.
                OnPropertyChanged(nameof(SelectionInfoText));
                RefreshSelectionCount();
            }
        }

        public bool IsSelectionScope
        {
            get => JoinScope == JoinScope.Selection;
            set { if (value) JoinScope = JoinScope.Selection; }
        }
        public bool IsCurrentViewScope
        {
            get => JoinScope == JoinScope.CurrentView;
            set { if (value) JoinScope = JoinScope.CurrentView; }
        }
        public bool IsAllDocumentScope
        {
            get => JoinScope == JoinScope.AllDocument;
            set { if (value) JoinScope = JoinScope.AllDocument; }
        }

        // ══════════════════ Selection Info ══════════════════
        private int _selectionCount;
        public int SelectionCount
        {
            get => _selectionCount;
            // No equality check, so SelectionInfoText is raised on every refresh even when the
            // count is the same.
            set
            {
                _selectionCount = value;
                OnPropertyChanged(nameof(SelectionCount));
                OnPropertyChanged(nameof(SelectionInfoText));
            }
        }
        public string SelectionInfoText
        {
            get
            {
                return JoinScope switch
                {
                    JoinScope.Selection => $"Selection: {SelectionCount} đối tượng chọn (Ưu tiên cắt đối tượng khác cùng loại)",
                    JoinScope.CurrentView => "Scope: Current View (visible elements only)",
                    _ => "⚠ Scope: All Document — may be slow on large projects"
                };
            }
        }

        // ══════════════════ Discipline Filters ══════════════════
        private bool _showArchitecture = true;
        public bool ShowArchitecture
        {
            get => _showArchitecture;
            set
            {
                _showArchitecture = value;
                OnPropertyChanged(nameof(ShowArchitecture));
                // Re-runs FilterByDiscipline over the rows; UpdateStatusText then recounts enabled
                // rows that are now hidden.
                CategoryView?.Refresh();
                UpdateStatusText();
            }
        }

        private bool _showStructure = true;
        public bool ShowStructure
        {
            get => _showStructure;
            set
            {
                _showStructure = value;
                OnPropertyChanged(nameof(ShowStructure));
                CategoryView?.Refresh();
                UpdateStatusText();
            }
        }

        private bool _showMEPG;
        public bool ShowMEPG
        {
            get => _showMEPG;
            set
            {
                _showMEPG = value;
                OnPropertyChanged(nameof(ShowMEPG));
                CategoryView?.Refresh();
                UpdateStatusText();
            }
        }

        // ══════════════════ Category Priority ══════════════════
        public ObservableCollection<CategoryPriorityItem> PriorityItems { get; } = new();
        /// <summary>
        /// Ids captured from the constructor and the Revit events; only copied into the run when
        /// the scope is Selection.
        /// </summary>
        private List<ElementId> _selectionIds = new();

        /// <summary>
        /// View đang lọc theo discipline. Dùng view, không clone hay refresh datasource.
        /// </summary>
        public ICollectionView CategoryView { get; private set; } = null!;

        /// <summary>Three-state "toggle all" — null when mix.</summary>
        public bool? IsAllEnabled
        {
            get
            {
                // An empty list reads as false, not null, so the three-state box never shows the
                // mixed state without rows.
                if (PriorityItems == null || PriorityItems.Count == 0)
                {
                    return false;
                }
                if (PriorityItems.All(x => x.IsEnabled))
                {
                    return true;
                }
                if (PriorityItems.All(x => !x.IsEnabled))
                {
                    return false;
                }
                return null;
            }
            set
            {
                // Null comes from the check box cycling into its third state; it is ignored, so
                // the rows keep their values.
                if (!value.HasValue) return;
                bool target = value.Value;
                foreach (var item in PriorityItems)
                {
                    // Each item's OnEnabledChanged callback (set in InitializePriorityItems) also
                    // raises IsAllEnabled and refreshes the status once per row.
                    item.IsEnabled = target;
                }
                OnPropertyChanged(nameof(IsAllEnabled));
            }
        }

        // ══════════════════ Commands ══════════════════
        public ICommand ExecuteCommand { get; }
        public ICommand MoveUpCommand { get; }
        public ICommand MoveDownCommand { get; }

        private CategoryPriorityItem _selectedPriorityItem = null;
        public CategoryPriorityItem SelectedPriorityItem
        {
            get => _selectedPriorityItem;
            set { _selectedPriorityItem = value; OnPropertyChanged(nameof(SelectedPriorityItem)); }
        }

        private string? _toolTip;

        // ══════════════════ Constructor ══════════════════
        public SmartJoinViewModel(UIDocument uidoc, System.Windows.Window window)
        {
            _uidoc = uidoc;
            _window = window;
            _document = uidoc.Document;
            _application = uidoc.Application;
            _cleanupQueue = AQRevitActionQueue.Shared;
            _selectionIds = uidoc.Selection.GetElementIds().ToList();
            _viewId = uidoc.ActiveView.Id;

            // Commands
            ExecuteCommand = new RelayCommand(OnExecute, CanExecute);
            MoveUpCommand = new RelayCommand(MoveUp, CanMoveUp);
            MoveDownCommand = new RelayCommand(MoveDown, CanMoveDown);

            // ApplySettings writes backing fields directly, so no change events or refreshes fire
            // before the rows and the view exist.
            var settings = AQSettingsManager.Load<SmartJoinSettings>("SmartJoin");
            ApplySettings(settings);
            InitializePriorityItems(settings);

            // The default view is taken after the rows are added, and the filter is attached after
            // that; the discipline flags it reads are already loaded.
            CategoryView = CollectionViewSource.GetDefaultView(PriorityItems);
            CategoryView.Filter = FilterByDiscipline;

            RefreshSelectionCount();
            // Events are hooked last, so a handler can only run once the selection snapshot and
            // the view exist.
            _uidoc.Application.SelectionChanged += OnRevitSelectionChanged;
            _application.ViewActivated += OnViewActivated;
        }

        private void ApplySettings(SmartJoinSettings s)
        {
            // A saved name that does not parse leaves the field at its enum default rather than
            // failing.
            if (Enum.TryParse<JoinMode>(s.JoinMode, out var mode))
                _joinMode = mode;
            if (Enum.TryParse<JoinScope>(s.JoinScope, out var scope))
                _joinScope = scope;

            _showArchitecture = s.ShowArchitecture;
            _showStructure = s.ShowStructure;
            _showMEPG = s.ShowMEPG;
        }

        private SmartJoinSettings CaptureSettings()
        {
            var s = new SmartJoinSettings
            {
                JoinMode = JoinMode.ToString(),
                JoinScope = JoinScope.ToString(),
                ShowArchitecture = ShowArchitecture,
                ShowStructure = ShowStructure,
                ShowMEPG = ShowMEPG
            };
            foreach (var item in PriorityItems)
                s.CategoryEnabled[item.Category.ToString()] = item.IsEnabled;
            // Records the current row order, so reordering with Move Up and Move Down survives to
            // the next session.
            s.CategoryOrder = PriorityItems.Select(i => i.Category.ToString()).ToList();
            return s;
        }

        private void InitializePriorityItems(SmartJoinSettings? settings = null)
        {
            foreach (var cat in SmartJoinEngine.DefaultJoinableCategories
                         .OrderBy(cat =>
                         {
                             // Categories missing from the saved order get int.MaxValue and sort
                             // after the saved ones. OrderBy is stable, so they keep the engine's
                             // default order; saved order [Floors, Walls] gives Floors, Walls,
                             // then the rest.
                             int idx = settings?.CategoryOrder?.IndexOf(cat.ToString()) ?? -1;
                             return idx < 0 ? int.MaxValue : idx;
                         }))
            {
                // Only categories described in CategoryMeta become rows; any other joinable
                // category is dropped here.
                if (!CategoryMeta.TryGetValue(cat, out var meta)) continue;
                bool enabled = meta.DefaultEnabled;
                // A saved per-category flag overrides the metadata default; unsaved categories
                // fall back to DefaultEnabled.
                if (settings?.CategoryEnabled != null
                    && settings.CategoryEnabled.TryGetValue(cat.ToString(), out bool saved))
                    enabled = saved;
                PriorityItems.Add(new CategoryPriorityItem
                {
                    Category = cat,
                    Name = meta.Name,
                    Discipline = meta.Discipline,
                    IsEnabled = enabled,
                    OnEnabledChanged = () =>
                    {
                        UpdateStatusText();
                        OnPropertyChanged(nameof(IsAllEnabled));
                    }
                });
            }
        }

        private bool FilterByDiscipline(object obj)
        {
            // Anything that is not a priority row is hidden; an unknown discipline stays visible.
            if (obj is not CategoryPriorityItem item) return false;
            return item.Discipline switch
            {
                DisciplineType.Architecture => ShowArchitecture,
                DisciplineType.Structure => ShowStructure,
                DisciplineType.MEPG => ShowMEPG,
                _ => true
            };
        }

        private void OnRevitSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_isDisposed) return;
            var uidoc = _application.ActiveUIDocument;
            // Ignores events while another document is active or after this document became
            // invalid, so the snapshot always refers to _document.
            if (uidoc == null || !_document.IsValidObject || !uidoc.Document.Equals(_document)) return;
            _selectionIds = e.GetSelectedElements().ToList();
            // The view id is refreshed here as well, because selecting in another view also
            // changes where a Current View run would apply.
            _viewId = uidoc.ActiveView.Id;
            RefreshSelectionCount();
        }

        private void OnViewActivated(object? sender, ViewActivatedEventArgs e)
        {
            if (_isDisposed || !_document.IsValidObject) return;
            var view = e.CurrentActiveView;
            if (view == null || !view.Document.Equals(_document)) return;
            _viewId = view.Id;
            // The selection is re-read on view switch, since no selection event carries it.
            _selectionIds = _application.ActiveUIDocument.Selection.GetElementIds().ToList();
            RefreshSelectionCount();
        }

        private void RefreshSelectionCount()
        {
            if (_isDisposed) return;
            // Revit events may arrive on another thread, so the count update is posted to the
            // window's dispatcher at Background priority.
            _window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
                {
                    // Checked again inside because the queued action may run after Dispose.
                    if (_isDisposed) return;
                    try
                    {
                        // Outside Selection scope the count is shown as 0 even when elements are
                        // selected.
                        SelectionCount = JoinScope == JoinScope.Selection ? _selectionIds.Count : 0;
                        UpdateStatusText();
                    }
                    catch { }
                }));
        }

        private void UpdateStatusText()
        {
            if (_isDisposed) return;
            int enabled = PriorityItems.Count(x => x.IsEnabled);
            // Counts rows that are enabled but filtered out by a discipline toggle. With 9 rows
            // enabled and Architecture off while 5 architecture rows are on, this gives 5.
            // OnExecute still sends these hidden rows to the engine.
            int hidden = PriorityItems.Count(x => x.IsEnabled && !FilterByDiscipline(x));

            StatusText = enabled == 0
                ? "⚠ Chưa bật category nào để xử lý."
                : $"Sẵn sàng — {enabled} category được bật, gồm {hidden} category đang ẩn. Mode: {JoinMode}, Scope: {JoinScope}.";
        }

        // ══════════════════ Reorder Commands ══════════════════
        private bool CanMoveUp() => SelectedPriorityItem != null
                                    && PriorityItems.IndexOf(SelectedPriorityItem) > 0;

        /// <summary>
        /// If the selected row is not in the list, IndexOf gives -1 and this returns true;
        /// MoveDown's idx &gt;= 0 check then does nothing.
        /// </summary>
        private bool CanMoveDown() => SelectedPriorityItem != null
                                    && PriorityItems.IndexOf(SelectedPriorityItem) < PriorityItems.Count - 1;

        private void MoveUp()
        {
            // Indexes are positions in the full collection, including rows hidden by the
            // discipline filter, so one step may pass over a hidden row.
            int idx = PriorityItems.IndexOf(SelectedPriorityItem!);
            if (idx > 0) PriorityItems.Move(idx, idx - 1);
        }

        private void MoveDown()
        {
            int idx = PriorityItems.IndexOf(SelectedPriorityItem!);
            if (idx >= 0 && idx < PriorityItems.Count - 1)
                PriorityItems.Move(idx, idx + 1);
        }


        // ══════════════════ Execute ══════════════════
        private bool CanExecute() => !_isDisposed && !IsLoading;

        private void OnExecute()
        {
            if (JoinScope == JoinScope.AllDocument)
            {
                var confirm = System.Windows.MessageBox.Show(
                    "Bạn đang chọn thực hiện trên TOÀN BỘ DỰ ÁN.\n" +
                    "Với dự án lớn, quá trình này có thể mất vài phút.\n\n" +
                    "Revit sẽ bị đơ trong quá trình xử lý — đây là bình thường.\n" +
                    "Tiếp tục?",
                    "AQ Smart Join — Xác nhận",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning);
                // Anything but an explicit Yes, including closing the box, cancels before any
                // state changes.
                if (confirm != System.Windows.MessageBoxResult.Yes) return;
            }

            // Order follows PriorityItems, so the top enabled row is first in the priority list
            // passed to the engine.
            var orderedCats = PriorityItems.Where(x => x.IsEnabled).Select(x => x.Category).ToList();
            if (orderedCats.Count == 0)
            {
                StatusText = "⚠ Không có category nào được bật!";
                return;
            }

            // Copies are taken now so the queued run uses the state confirmed at click time, not
            // whatever the UI shows when it starts.
            var selectionSnapshot = JoinScope == JoinScope.Selection
                ? _selectionIds.ToList()
                : new List<ElementId>();
            var viewSnapshot = _viewId;
            var scopeSnap = JoinScope;
            var modeSnap = JoinMode;
            var prioritySnap = orderedCats;

            // IsLoading makes CanExecute false, blocking a second run until the success or error
            // callback clears it.
            IsLoading = true;
            ProgressValue = 0;
            StatusText = $"⏳ Starting {modeSnap}...";

            RaiseRevit(
                app =>
                {
                    if (_isDisposed) return;
                    var uidoc = app.ActiveUIDocument;
                    var doc = uidoc?.Document;
                    // Each check throws instead of returning, so a stale document, a changed view
                    // or a changed selection stops the run before the engine is called.
                    if (!_document.IsValidObject || doc == null || !doc.Equals(_document))
                        throw new InvalidOperationException("Document đã thay đổi. Mở lại SmartJoin trên model cần xử lý.");
                    if (!AObveTix.IsAllowed("SmartJoin"))
                        throw new InvalidOperationException("Quyền SmartJoin không còn hợp lệ.");
                    if (scopeSnap == JoinScope.CurrentView && !uidoc.ActiveView.Id.Equals(viewSnapshot))
                        throw new InvalidOperationException("View đã thay đổi. Mở lại tool để xác nhận phạm vi.");
                    // Compared as sets, so the same elements selected in a different order still
                    // pass.
                    if (scopeSnap == JoinScope.Selection && !new HashSet<ElementId>(selectionSnapshot).SetEquals(uidoc.Selection.GetElementIds()))
                        throw new InvalidOperationException("Selection đã thay đổi. Chọn lại và Execute.");

                    var result = SmartJoinEngine.Execute(
                        doc,
                        scopeSnap,
                        modeSnap,
                        selectionSnapshot,
                        prioritySnap,
                        (pct, msg) =>
                        {
                            // Progress reports are posted to the dispatcher and dropped after
                            // Dispose.
                            _window.Dispatcher.BeginInvoke(
                                System.Windows.Threading.DispatcherPriority.Background,
                                new Action(() =>
                                {
                                    if (!_isDisposed)
                                    {
                                        ProgressValue = pct;
                                        StatusText = msg;
                                    }
                                }));
                        });

                    // Results are posted to the dispatcher. If the window was disposed meanwhile,
                    // the action returns early and IsLoading is left as it was.
                    _window.Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Background,
                        new Action(() =>
                        {
                            if (_isDisposed)
                                return;
                            IsLoading = false;
                            ProgressValue = 100;
                            StatusText = BuildStatusFromResult(result, modeSnap);
                            ToolTip = BuildToolTipFromResult(result);
                        }));
                },
                ex =>
                {
                    // This callback sets the UI state directly, with no dispatcher hop, and puts
                    // the full exception text in the tooltip.
                    if (_isDisposed) return;
                    IsLoading = false;
                    ProgressValue = 0;
                    StatusText = "⚠ SmartJoin failed: " + ex.Message;
                    ToolTip = ex.ToString();
                });
        }

        private static string BuildStatusFromResult(JoinResult r, JoinMode mode)
        {
            bool hasChanges = r.JoinedCount > 0 || r.UnjoinedCount > 0 || r.SwitchedCount > 0;
            bool hasErrors = r.Errors.Count > 0;

            // When nothing changed and something failed, only the first error is shown, since the
            // counters would all be zero.
            if (!hasChanges && hasErrors)
                return "⚠ " + r.Errors[0];

            string op = mode switch
            {
                JoinMode.Join => "Join",
                JoinMode.UnJoin => "Unjoin",
                JoinMode.SwitchJoinOrder => "Switch",
                _ => "Operation"
            };

            // Any error switches the icon to a warning, even when some elements were processed.
            string icon = hasErrors ? "⚠" : "✅";

            // Each mode shows only its own counters; the default branch covers SwitchJoinOrder and
            // any other value.
            return mode switch
            {
                JoinMode.Join =>
                    $"{icon} {op} hoàn tất | Joined: {r.JoinedCount} | Switched: {r.SwitchedCount} | " +
                    $"Skipped: {r.SkippedCount} | Err: {r.ErrorCount} | Time: {r.Elapsed.TotalSeconds:F1}s",

                JoinMode.UnJoin =>
                    $"{icon} {op} hoàn tất | Unjoined: {r.UnjoinedCount} | Skipped: {r.SkippedCount} | " +
                    $"Err: {r.ErrorCount} | Time: {r.Elapsed.TotalSeconds:F1}s",

                _ =>
                    $"{icon} {op} hoàn tất | Switched: {r.SwitchedCount} | Skipped: {r.SkippedCount} | " +
                    $"Err: {r.ErrorCount} | Time: {r.Elapsed.TotalSeconds:F1}s",
            };
        }

        private static string? BuildToolTipFromResult(JoinResult r)
        {
            // Null clears the tooltip after a clean run.
            if (r.Errors.Count == 0) return null;
            // At most eight messages are listed; with ErrorCount 12 the tooltip reads "12
            // error(s):" followed by eight lines.
            var sample = string.Join("\n", r.Errors.Take(8));
            // If ErrorCount is 0 while Errors has entries, only the messages are shown, with no
            // count header.
            return r.ErrorCount > 0 ? $"{r.ErrorCount} error(s):\n{sample}" : sample;
        }

        public string? ToolTip
        {
            get => _toolTip;
            set { _toolTip = value; OnPropertyChanged(nameof(ToolTip)); }
        }

        public void Dispose()
        {
            // Repeat calls return here, so events are unhooked and settings saved once.
            if (_isDisposed) return;
            // Set first so that every dispatched callback and the queued run see the flag and stop
            // touching UI state.
            _isDisposed = true;
            try
            {
                // Unsubscribing goes through the cleanup queue rather than running inline. Any
                // exception while queueing is swallowed so that settings are still saved.
                _cleanupQueue.Enqueue(app =>
                {
                    _application.SelectionChanged -= OnRevitSelectionChanged;
                    _application.ViewActivated -= OnViewActivated;
                }, null);
            }
            catch { }

            try
            {
                // A failed save is swallowed; the window still closes with the previous settings
                // kept on disk.
                AQSettingsManager.Save("SmartJoin", CaptureSettings());
            }
            catch { }
        }

        /// <summary>
        /// Name, discipline and default-on flag for each category shown as a row; it drives the
        /// discipline filter and the first-run enabled state.
        /// </summary>
        private static readonly IReadOnlyDictionary<BuiltInCategory, (string Name, DisciplineType Discipline, bool DefaultEnabled)> CategoryMeta =
            new Dictionary<BuiltInCategory, (string, DisciplineType, bool)>
            {
                // Structure — always ON by default
                { BuiltInCategory.OST_StructuralColumns,              ("Structural Column",    DisciplineType.Structure,    true)  },
                { BuiltInCategory.OST_StructuralFraming,              ("Structural Framing",   DisciplineType.Structure,    true)  },
                { BuiltInCategory.OST_StructuralFoundation,           ("Structural Foundation", DisciplineType.Structure,    true)  },
                // Architecture — ON by default
                { BuiltInCategory.OST_Walls,                          ("Wall",                 DisciplineType.Architecture, true)  },
                { BuiltInCategory.OST_Floors,                         ("Floor",                DisciplineType.Architecture, true)  },
                { BuiltInCategory.OST_Roofs,                          ("Roof",                 DisciplineType.Architecture, true)  },
                { BuiltInCategory.OST_Ceilings,                       ("Ceiling",              DisciplineType.Architecture, true)  },
                { BuiltInCategory.OST_GenericModel,                   ("Generic Model",        DisciplineType.Architecture, true)  },
                // Architecture — OFF by default
                { BuiltInCategory.OST_Ramps,                          ("Ramp",                 DisciplineType.Architecture, false) },
                { BuiltInCategory.OST_Stairs,                         ("Stairs",               DisciplineType.Architecture, false) },
                { BuiltInCategory.OST_Cornices,                       ("Wall Sweep",           DisciplineType.Architecture, false) },
                { BuiltInCategory.OST_Toposolid,                      ("Toposolid",            DisciplineType.Architecture, false) },
                // MEPG — OFF by default
                { BuiltInCategory.OST_DuctCurves,                     ("Duct",                 DisciplineType.MEPG,         false) },
                { BuiltInCategory.OST_PipeCurves,                     ("Pipe",                 DisciplineType.MEPG,         false) },
                { BuiltInCategory.OST_CableTray,                      ("Cable Tray",           DisciplineType.MEPG,         false) },
                { BuiltInCategory.OST_Conduit,                        ("Conduit",              DisciplineType.MEPG,         false) },
            };
    }
}
