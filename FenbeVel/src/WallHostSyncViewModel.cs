/*
 * Drives a WPF dialog that checks a chosen wall parameter against a list of conditions and sets
 * parameters on doors and windows hosted in those walls in the active Revit document. The view
 * model fills parameter choices from WallHostSyncEngine, keeps the user's conditions, and packs
 * them into a request that RaiseRevit runs in Revit's API context. Results come back to the UI
 * thread through the dispatcher. Settings are loaded once in the constructor and saved after each
 * refresh, preview, sync and rule load, and on dispose. Rules can also be written to and read from
 * JSON files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Microsoft.Win32;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
    #region WallHostSync

    #region WallHostSync Dialog

    public partial class WallHostSyncWindow : BaseAQWindow
    {
        public WallHostSyncWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Puts an editable, not-yet-editing cell of ConditionsGrid into edit mode on the first
        /// click, and leaves the event unhandled so the grid still processes the same click.
        /// </summary>
        private void OnConditionCellClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridCell cell && !cell.IsEditing && !cell.IsReadOnly)
            {
                cell.Focus();
                ConditionsGrid.BeginEdit();
                e.Handled = false;
            }
        }
    }

    /// <summary>
    /// The flow is: pick a wall parameter and at least one door or window parameter, add
    /// conditions, then Preview or Sync. Both commands build a request on the UI thread and finish
    /// on the dispatcher.
    /// </summary>
    public class WallHostSyncViewModel : RevitViewModelBase, IDisposable
    {
        private readonly UIDocument _uidoc;
        /// <summary>
        /// Debounces Revit selection events so a burst of changes gives a single recount of
        /// selected walls.
        /// </summary>
        private readonly DispatcherTimer _selectionRefreshTimer;
        private ScanScope _scope = ScanScope.Selection;
        /// <summary>
        /// The three selected-parameter fields are also assigned by ref in
        /// ReloadParameterCollection, which bypasses their setters and change notifications.
        /// </summary>
        private WallHostParameterOption? _selectedWallParameter;
        private WallHostParameterOption? _selectedDoorParameter;
        private WallHostParameterOption? _selectedWindowParameter;
        private bool _isDisposed;
        private int _selectionWallCount;
        /// <summary>
        /// The saved names and type flags come from settings and are only a fallback, used when no
        /// parameter is selected yet for that category.
        /// </summary>
        private string? _savedWallParameterName;
        private bool _savedWallParameterIsType;
        private string? _savedDoorParameterName;
        private bool _savedDoorParameterIsType;
        private string? _savedWindowParameterName;
        private bool _savedWindowParameterIsType;

        public ObservableCollection<WallHostParameterOption> WallParameters { get; } = new();
        public ObservableCollection<WallHostParameterOption> DoorParameters { get; } = new();
        public ObservableCollection<WallHostParameterOption> WindowParameters { get; } = new();
        public ObservableCollection<WallHostSyncRow> PreviewRows { get; } = new();
        public ObservableCollection<WallHostSyncCondition> Conditions { get; } = new();

        public ICommand RefreshContextCommand { get; }
        public ICommand PreviewCommand { get; }
        public ICommand SyncCommand { get; }
        public ICommand AddConditionCommand { get; }
        public ICommand RemoveConditionCommand { get; }
        public ICommand SaveRuleCommand { get; }
        public ICommand LoadRuleCommand { get; }

        private string _scopeInfoText = "Selection: 0 wall(s)";
        public string ScopeInfoText
        {
            get => _scopeInfoText;
            set => SetProperty(ref _scopeInfoText, value);
        }

        private string _previewSummary = "No preview yet.";
        public string PreviewSummary
        {
            get => _previewSummary;
            set => SetProperty(ref _previewSummary, value);
        }

        /// <summary>
        /// Computed from PreviewRows, so it raises no change notification by itself; every place
        /// that refills PreviewRows raises it by hand.
        /// </summary>
        public int TotalPreviewRows => PreviewRows.Count;

        /// <summary>
        /// Order matters. ApplySettings runs before RefreshContext so the saved parameter names are
        /// in place when the option lists choose their selections. It sets _scope directly, so the
        /// Scope setter's side effects do not run before the lists exist.
        /// </summary>
        public WallHostSyncViewModel(UIDocument uidoc, Window window)
        {
            _uidoc = uidoc ?? throw new ArgumentNullException(nameof(uidoc));

            RefreshContextCommand = new RelayCommand(RefreshContext, () => !IsLoading);
            PreviewCommand = new RelayCommand(RefreshPreview, CanPreview);
            SyncCommand = new RelayCommand(ExecuteSync, CanPreview);
            AddConditionCommand = new RelayCommand(AddCondition);
            RemoveConditionCommand = new RelayCommand<WallHostSyncCondition>(RemoveCondition);
            SaveRuleCommand = new RelayCommand(SaveRule, () => Conditions.Count > 0);
            LoadRuleCommand = new RelayCommand(LoadRule);
            // Any add, remove or clear of conditions re-evaluates the command predicates, because
            // Save, Preview and Sync all depend on Conditions.Count.
            Conditions.CollectionChanged += (_, _) => CommandManager.InvalidateRequerySuggested();

            _selectionRefreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            _selectionRefreshTimer.Tick += OnSelectionRefreshTimerTick;

            // When no stored settings exist, an empty settings object keeps the default Selection
            // scope and starts with no conditions.
            ApplySettings(AQSettingsManager.Load<WallHostSyncSettings>("WallHostSync") ?? new WallHostSyncSettings());

            // The handler stays attached for the life of the view model and is removed in Dispose.
            _uidoc.Application.SelectionChanged += OnSelectionChanged;

            RefreshContext();
            RefreshScopeInfo();
        }

        #region Bindable Properties

        /// <summary>
        /// Returns early when the value is unchanged. Otherwise it notifies the three radio-button
        /// flags, recomputes the scope text and requeries commands.
        /// </summary>
        public ScanScope Scope
        {
            get => _scope;
            set
            {
                if (!SetProperty(ref _scope, value)) return;
                OnPropertyChanged(nameof(IsSelectionScope));
                OnPropertyChanged(nameof(IsCurrentViewScope));
                OnPropertyChanged(nameof(IsAllDocumentScope));
                RefreshScopeInfo();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Each radio-button property ignores false, so only the button being checked changes
        /// Scope. The one being unchecked does not reset it.
        /// </summary>
        public bool IsSelectionScope
        {
            get => Scope == ScanScope.Selection;
            set { if (value) Scope = ScanScope.Selection; }
        }

        public bool IsCurrentViewScope
        {
            get => Scope == ScanScope.CurrentView;
            set { if (value) Scope = ScanScope.CurrentView; }
        }

        public bool IsAllDocumentScope
        {
            get => Scope == ScanScope.AllDocument;
            set { if (value) Scope = ScanScope.AllDocument; }
        }

        /// <summary>
        /// Changing the selection updates both derived labels and requeries commands, because
        /// CanPreview depends on which parameters are set.
        /// </summary>
        public WallHostParameterOption? SelectedWallParameter
        {
            get => _selectedWallParameter;
            set
            {
                if (!SetProperty(ref _selectedWallParameter, value)) return;
                OnPropertyChanged(nameof(WallParameterScopeLabel));
                OnPropertyChanged(nameof(WallParamLabel));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public WallHostParameterOption? SelectedDoorParameter
        {
            get => _selectedDoorParameter;
            set
            {
                if (!SetProperty(ref _selectedDoorParameter, value)) return;
                OnPropertyChanged(nameof(DoorParameterScopeLabel));
                OnPropertyChanged(nameof(DoorParamLabel));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public WallHostParameterOption? SelectedWindowParameter
        {
            get => _selectedWindowParameter;
            set
            {
                if (!SetProperty(ref _selectedWindowParameter, value)) return;
                OnPropertyChanged(nameof(WindowParameterScopeLabel));
                OnPropertyChanged(nameof(WindowParamLabel));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public string WallParameterScopeLabel => SelectedWallParameter?.ScopeLabel ?? "-";
        public string DoorParameterScopeLabel => SelectedDoorParameter?.ScopeLabel ?? "-";
        public string WindowParameterScopeLabel => SelectedWindowParameter?.ScopeLabel ?? "-";

        public string WallParamLabel => SelectedWallParameter != null
            ? $"{SelectedWallParameter.Name}  [{SelectedWallParameter.ScopeLabel}]"
            : "—  (no parameter selected)";

        public string DoorParamLabel => SelectedDoorParameter != null
            ? $"{SelectedDoorParameter.Name}  [{SelectedDoorParameter.ScopeLabel}]"
            : "—  (no parameter selected)";

        public string WindowParamLabel => SelectedWindowParameter != null
            ? $"{SelectedWindowParameter.Name}  [{SelectedWindowParameter.ScopeLabel}]"
            : "—  (no parameter selected)";

        #endregion

        #region Commands

        /// <summary>
        /// Preview and Sync need a wall parameter, at least one door or window parameter, at least
        /// one condition, and no operation running. For example, wall and window set, door null and
        /// one condition gives true; removing that condition gives false.
        /// </summary>
        private bool CanPreview()
            => !IsLoading
               && SelectedWallParameter != null
               && (SelectedDoorParameter != null || SelectedWindowParameter != null)
               && Conditions.Count > 0;

        private void AddCondition()
        {
            Conditions.Add(new WallHostSyncCondition());
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// A null argument removes nothing but still requeries the commands.
        /// </summary>
        private void RemoveCondition(WallHostSyncCondition? condition)
        {
            if (condition != null)
                Conditions.Remove(condition);
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Saves the current parameter choices, each as a name plus a type-level flag, together
        /// with all conditions as indented JSON. Cancelling the dialog writes nothing. A write
        /// failure is reported in a message box, not thrown.
        /// </summary>
        private void SaveRule()
        {
            var sfd = new SaveFileDialog
            {
                Title = "Save Rule",
                Filter = "JSON Rule File|*.json|All Files|*.*",
                DefaultExt = ".json",
                FileName = "WallHostSyncRule"
            };

            if (sfd.ShowDialog() != true) return;

            try
            {
                // A missing parameter is stored as a null name with its type flag false.
                var file = new WallHostSyncRuleFile
                {
                    WallParameterName = SelectedWallParameter?.Name,
                    WallParameterIsType = SelectedWallParameter?.IsTypeParameter ?? false,
                    DoorParameterName = SelectedDoorParameter?.Name,
                    DoorParameterIsType = SelectedDoorParameter?.IsTypeParameter ?? false,
                    WindowParameterName = SelectedWindowParameter?.Name,
                    WindowParameterIsType = SelectedWindowParameter?.IsTypeParameter ?? false,
                    Conditions = Conditions.ToList()
                };

                File.WriteAllText(sfd.FileName, JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = true }));
                StatusText = $"Rule saved: {Path.GetFileName(sfd.FileName)} ({Conditions.Count} condition(s))";
            }
            catch (Exception ex)
            {
                AQMessageBox.ShowError("Failed to save rule: " + ex.Message, "Wall Host Sync");
            }
        }

        /// <summary>
        /// Restores parameter choices only where the current option lists contain an entry with the
        /// same name and the same type-level flag. An unmatched choice leaves the current selection
        /// unchanged. Conditions are always replaced, so a file with no conditions empties the
        /// list.
        /// </summary>
        private void LoadRule()
        {
            var ofd = new OpenFileDialog
            {
                Title = "Load Rule",
                Filter = "JSON Rule File|*.json|All Files|*.*",
                DefaultExt = ".json"
            };

            if (ofd.ShowDialog() != true) return;

            try
            {
                var json = File.ReadAllText(ofd.FileName);
                // Property names are matched case-insensitively, so hand-edited files with
                // different casing still load. A JSON literal null gives a null result and the
                // method returns with nothing changed.
                var file = JsonSerializer.Deserialize<WallHostSyncRuleFile>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (file is null) return;

                var wallParam = WallParameters.FirstOrDefault(p =>
                    p.Name == file.WallParameterName && p.IsTypeParameter == file.WallParameterIsType);
                if (wallParam != null) SelectedWallParameter = wallParam;

                var doorParam = DoorParameters.FirstOrDefault(p =>
                    p.Name == file.DoorParameterName && p.IsTypeParameter == file.DoorParameterIsType);
                if (doorParam != null) SelectedDoorParameter = doorParam;

                var windowParam = WindowParameters.FirstOrDefault(p =>
                    p.Name == file.WindowParameterName && p.IsTypeParameter == file.WindowParameterIsType);
                if (windowParam != null) SelectedWindowParameter = windowParam;

                Conditions.Clear();
                // Only the four condition fields shown are copied into new condition objects. A
                // missing Conditions array is treated as empty.
                foreach (var c in file.Conditions ?? Enumerable.Empty<WallHostSyncCondition>())
                    Conditions.Add(new WallHostSyncCondition { WallExpectedValue = c.WallExpectedValue, Operator = c.Operator, DoorTargetValue = c.DoorTargetValue, WindowTargetValue = c.WindowTargetValue });

                StatusText = $"Rule loaded: {Path.GetFileName(ofd.FileName)} ({Conditions.Count} condition(s))";
                SaveSettings();
            }
            catch (Exception ex)
            {
                AQMessageBox.ShowError("Failed to load rule: " + ex.Message, "Wall Host Sync");
            }
        }

        /// <summary>
        /// Rebuilds all three option lists from the current selection and document. Walls list
        /// every parameter, while doors and windows request writable ones only. Because the
        /// selections were assigned by ref, every dependent property is notified here by hand.
        /// </summary>
        private void RefreshContext()
        {
            var selectionIds = _uidoc.Selection.GetElementIds().ToList();

            ReloadParameterCollection(WallParameters, BuiltInCategory.OST_Walls, false,
                selectionIds, ref _selectedWallParameter);
            ReloadParameterCollection(DoorParameters, BuiltInCategory.OST_Doors, true,
                selectionIds, ref _selectedDoorParameter);
            ReloadParameterCollection(WindowParameters, BuiltInCategory.OST_Windows, true,
                selectionIds, ref _selectedWindowParameter);

            OnPropertyChanged(nameof(SelectedWallParameter));
            OnPropertyChanged(nameof(WallParameterScopeLabel));
            OnPropertyChanged(nameof(WallParamLabel));
            OnPropertyChanged(nameof(SelectedDoorParameter));
            OnPropertyChanged(nameof(DoorParameterScopeLabel));
            OnPropertyChanged(nameof(DoorParamLabel));
            OnPropertyChanged(nameof(SelectedWindowParameter));
            OnPropertyChanged(nameof(WindowParameterScopeLabel));
            OnPropertyChanged(nameof(WindowParamLabel));
            CommandManager.InvalidateRequerySuggested();

            RefreshScopeInfo();
            StatusText = "Context refreshed.";
            SaveSettings();
        }

        /// <summary>
        /// Shows a warning and stops if the rule is incomplete. Otherwise it sets the loading
        /// state, sends the preview work to Revit and refills the grid on the UI thread.
        /// </summary>
        private void RefreshPreview()
        {
            if (!CanPreview())
            {
                AQMessageBox.ShowWarning("Vui lòng chọn Wall parameter, ít nhất 1 target parameter, và thêm ít nhất 1 condition.");
                return;
            }

            // IsLoading makes CanPreview and the refresh predicate false, which disables the
            // commands until a callback clears it.
            IsLoading = true;
            StatusText = "Building preview...";
            ProgressValue = 0;

            // The request is built before RaiseRevit, so the scope, selected ids and a copy of the
            // condition list are captured on the UI thread at click time.
            var request = BuildRequest();
            RaiseRevit(app =>
            {
                var result = WallHostSyncEngine.BuildPreview(app.ActiveUIDocument.Document, request);
                // The engine call runs in the Revit callback, while collection and property
                // updates are marshalled back through the dispatcher because bound collections
                // belong to the UI thread.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    PreviewRows.Clear();
                    foreach (var row in result.Rows)
                        PreviewRows.Add(row);
                    // ItemCount shows the walls in scope and SelectedCount the walls that matched
                    // a condition.
                    ItemCount = result.TotalWalls;
                    SelectedCount = result.MatchedWalls;
                    PreviewSummary = result.Summary;
                    StatusText = result.TotalWalls == 0 ? "No walls found in current scope." : result.Summary;
                    ProgressValue = 100;
                    IsLoading = false;
                    OnPropertyChanged(nameof(TotalPreviewRows));
                    SaveSettings();
                });
            }, ex =>
            {
                IsLoading = false;
                StatusText = $"Preview failed: {ex.Message}";
                AQMessageBox.ShowError(ex.Message, "Wall Host Sync");
            });
        }

        /// <summary>
        /// Runs the sync and then rebuilds the preview on the same document, so the grid shows rows
        /// read after the changes. It asks for confirmation first when a type-level target is
        /// involved.
        /// </summary>
        private void ExecuteSync()
        {
            if (!CanPreview())
            {
                AQMessageBox.ShowWarning("Vui lòng chọn đầy đủ rule trước khi Sync.");
                return;
            }

            var request = BuildRequest();
            // True when the door rule or the window rule targets a type-level parameter. Then one
            // write reaches every instance of that type, which is what the question warns about.
            var targetingType = (request.Rule.HasDoorRule && request.Rule.DoorParameter!.IsTypeParameter)
                             || (request.Rule.HasWindowRule && request.Rule.WindowParameter!.IsTypeParameter);

            if (targetingType && !AQMessageBox.ShowQuestion(
                    "Door hoặc Window target đang là TYPE parameter.\n" +
                    "Sync sẽ ảnh hưởng tất cả instance cùng type.\n" +
                    "Bạn có muốn tiếp tục không?",
                    "Wall Host Sync"))
                return;

            IsLoading = true;
            StatusText = "Syncing hosted doors/windows...";
            ProgressValue = 0;

            RaiseRevit(app =>
            {
                var doc = app.ActiveUIDocument.Document;
                var result = WallHostSyncEngine.Execute(doc, request);
                // The preview is built after Execute in the same callback, so it reads the
                // document after the writes.
                var preview = WallHostSyncEngine.BuildPreview(doc, request);

                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    PreviewRows.Clear();
                    foreach (var row in preview.Rows)
                    {
                        // Matched rows that are not errors are relabelled as done. A "Warning" row
                        // becomes "Updated (partial)" with its old detail kept after a prefix.
                        // Either kind moves to the "Ready" bucket.
                        if (row.IsRuleMatched && row.StatusBucket != "Error")
                        {
                            var partial = row.StatusBucket == "Warning";
                            row.StatusGlyph = "✓";
                            row.StatusText = partial ? "Updated (partial)" : "Updated";
                            row.StatusBucket = "Ready";
                            row.StatusDetail = partial
                                ? $"Sync completed with partial skips. {row.StatusDetail}"
                                : "Sync completed for all supported hosted targets.";
                        }
                        PreviewRows.Add(row);
                    }

                    ItemCount = preview.TotalWalls;
                    SelectedCount = preview.MatchedWalls;
                    PreviewSummary = result.Summary;
                    StatusText = result.Summary;
                    ProgressValue = 100;
                    IsLoading = false;
                    OnPropertyChanged(nameof(TotalPreviewRows));
                    // At most the first ten errors are appended under the summary, so the message
                    // box stays readable.
                    var message = result.Errors.Count > 0
                        ? result.Summary + "\n\n" + string.Join(Environment.NewLine, result.Errors.Take(10))
                        : result.Summary;
                    AQMessageBox.ShowInfo(message, "Wall Host Sync");
                    SaveSettings();
                });
            }, ex =>
            {
                IsLoading = false;
                StatusText = $"Sync failed: {ex.Message}";
                AQMessageBox.ShowError(ex.Message, "Wall Host Sync");
            });
        }

        /// <summary>
        /// Conditions.ToList copies the list, so grid edits after this call do not add or remove
        /// conditions in the request. The condition objects themselves are shared.
        /// </summary>
        private WallHostSyncRequest BuildRequest() => new()
        {
            Scope = Scope,
            SelectedElementIds = _uidoc.Selection.GetElementIds().ToList(),
            Rule = new WallHostSyncRule
            {
                WallParameter = SelectedWallParameter,
                DoorParameter = SelectedDoorParameter,
                WindowParameter = SelectedWindowParameter,
                Conditions = Conditions.ToList()
            }
        };

        #endregion

        #region Helpers

        /// <summary>
        /// Replaces the contents of target with fresh options and picks the new selection by a
        /// "Name|IsType" key. It prefers the current selection, then the saved setting for that
        /// category, then the first option. The result is null when no options exist.
        /// </summary>
        private void ReloadParameterCollection(
            ObservableCollection<WallHostParameterOption> target,
            BuiltInCategory category, bool writableOnly,
            IList<ElementId> selectionIds,
            ref WallHostParameterOption? selectedItem)
        {
            var options = WallHostSyncEngine.CollectParameterOptions(_uidoc.Document, category, writableOnly, selectionIds);
            // For example, a selected "Fire Rating" type parameter gives the key "Fire
            // Rating|True". An instance parameter with the same name gives "Fire Rating|False", so
            // the two are never confused.
            var selectedKey = selectedItem == null ? null : $"{selectedItem.Name}|{selectedItem.IsTypeParameter}";

            if (string.IsNullOrWhiteSpace(selectedKey))
            {
                selectedKey = category switch
                {
                    BuiltInCategory.OST_Doors when !string.IsNullOrWhiteSpace(_savedDoorParameterName)
                        => $"{_savedDoorParameterName}|{_savedDoorParameterIsType}",
                    BuiltInCategory.OST_Windows when !string.IsNullOrWhiteSpace(_savedWindowParameterName)
                        => $"{_savedWindowParameterName}|{_savedWindowParameterIsType}",
                    BuiltInCategory.OST_Walls when !string.IsNullOrWhiteSpace(_savedWallParameterName)
                        => $"{_savedWallParameterName}|{_savedWallParameterIsType}",
                    _ => null
                };
            }

            // The field behind the property is set through ref and does not go through the setter,
            // so RefreshContext raises the change notifications for the new selection.
            target.Clear();
            foreach (var o in options) target.Add(o);

            // If the key finds no match, for example because the saved parameter is absent from
            // this document, the first option is chosen instead.
            selectedItem = target.FirstOrDefault(x => $"{x.Name}|{x.IsTypeParameter}" == selectedKey) ?? target.FirstOrDefault();
        }

        /// <summary>
        /// Each event restarts the 250 ms timer, so five rapid selection changes lead to one
        /// recount, 250 ms after the last change.
        /// </summary>
        private void OnSelectionChanged(object? sender, Autodesk.Revit.UI.Events.SelectionChangedEventArgs e)
        {
            // Selection changed — just refresh the count hint, do NOT rebuild
            // parameter lists.
            if (_isDisposed) return;
            _selectionRefreshTimer.Stop();
            _selectionRefreshTimer.Start();
        }

        private void OnSelectionRefreshTimerTick(object? sender, EventArgs e)
        {
            // Stopping on the first tick makes each burst refresh once, not every 250 ms.
            _selectionRefreshTimer.Stop();
            RefreshScopeInfo();
        }

        /// <summary>
        /// Only the Selection scope shows the count. The other scopes show fixed text.
        /// </summary>
        private void RefreshScopeInfo()
        {
            // Counts selected elements that are walls. OfType drops every other element type, and
            // also any null that GetElement returns.
            _selectionWallCount = _uidoc.Selection.GetElementIds()
                .Select(id => _uidoc.Document.GetElement(id))
                .OfType<Wall>()
                .Count();

            ScopeInfoText = Scope switch
            {
                ScanScope.Selection      => $"Selection: {_selectionWallCount} wall(s) selected.",
                ScanScope.CurrentView    => "Current View: preview all walls visible in active view.",
                _                      => "Project: preview all walls in the project."
            };
        }

        /// <summary>
        /// An unparsable or missing scope string leaves the default Selection scope. Parameter
        /// names are only stored here, because the option lists do not exist yet.
        /// </summary>
        private void ApplySettings(WallHostSyncSettings settings)
        {
            if (Enum.TryParse<ScanScope>(settings.Scope, out var scope))
                _scope = scope;

            _savedWallParameterName     = settings.WallParameterName;
            _savedWallParameterIsType   = settings.WallParameterIsType;
            _savedDoorParameterName     = settings.DoorParameterName;
            _savedDoorParameterIsType   = settings.DoorParameterIsType;
            _savedWindowParameterName   = settings.WindowParameterName;
            _savedWindowParameterIsType = settings.WindowParameterIsType;

            // The single-value fields are read only when the condition list is missing or empty.
            // They produce one condition whose operator is left at its default.
            if (settings.Conditions?.Count > 0)
            {
                foreach (var c in settings.Conditions)
                    Conditions.Add(new WallHostSyncCondition { WallExpectedValue = c.WallExpectedValue, Operator = c.Operator, DoorTargetValue = c.DoorTargetValue, WindowTargetValue = c.WindowTargetValue });
            }
            else if (!string.IsNullOrWhiteSpace(settings.WallExpectedValue))
            {
                Conditions.Add(new WallHostSyncCondition
                {
                    WallExpectedValue = settings.WallExpectedValue,
                    DoorTargetValue   = settings.DoorTargetValue ?? string.Empty,
                    WindowTargetValue = settings.WindowTargetValue ?? string.Empty
                });
            }
        }

        /// <summary>
        /// The single-value fields are written as null, so only the condition list carries
        /// conditions on the next load. A failure is logged silently, so saving never interrupts
        /// the user.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                AQSettingsManager.Save("WallHostSync", new WallHostSyncSettings
                {
                    Scope                  = Scope.ToString(),
                    WallParameterName      = SelectedWallParameter?.Name,
                    WallParameterIsType    = SelectedWallParameter?.IsTypeParameter ?? false,
                    DoorParameterName      = SelectedDoorParameter?.Name,
                    DoorParameterIsType    = SelectedDoorParameter?.IsTypeParameter ?? false,
                    WindowParameterName    = SelectedWindowParameter?.Name,
                    WindowParameterIsType  = SelectedWindowParameter?.IsTypeParameter ?? false,
                    Conditions             = Conditions.ToList(),
                    WallExpectedValue      = null,
                    DoorTargetValue        = null,
                    WindowTargetValue      = null
                });
            }
            catch (Exception ex) { AQLogger.ErrorSilent("WallHostSyncViewModel.SaveSettings", ex); }
        }

        /// <summary>
        /// A second call returns at once. Settings are saved first, while the selections still
        /// exist. Unsubscribing and stopping the timer each have their own try, so one failure does
        /// not skip the other.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            SaveSettings();
            try { _uidoc.Application.SelectionChanged -= OnSelectionChanged; } catch (Exception ex) { AQLogger.ErrorSilent("WallHostSyncViewModel.Dispose.SelectionChanged", ex); }
            try { _selectionRefreshTimer.Stop(); } catch (Exception ex) { AQLogger.ErrorSilent("WallHostSyncViewModel.Dispose.Timer", ex); }
        }

        #endregion
    }

    /// <summary>
    /// Manual transaction mode means Revit opens no transaction for this command; any writes must
    /// open their own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class SlabEdgeCommand : AQCommandBase
    {
        /// <summary>
        /// Hands RevitWindowBase.ShowSingle a factory that builds the slab edge window and its view
        /// model and binds them through DataContext. The command reports success whatever the
        /// window later does.
        /// </summary>
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            var uidoc = uiapp.ActiveUIDocument;
            RevitWindowBase.ShowSingle<SlabEdgeWindow>(() =>
            {
                var window = new SlabEdgeWindow();
                var vm = new SlabEdgeViewModel(uidoc, window);
                window.DataContext = vm;
                return window;
            });
            return Result.Succeeded;
        }
    }

    #endregion

    #endregion
}
