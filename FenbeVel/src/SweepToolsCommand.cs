/*
 * Moves selected Revit wall sweeps to a chosen level while keeping their height, with an optional
 * extra offset in millimetres. The command opens a window whose view model lists the levels and
 * tracks which wall sweeps are selected, whether from Revit's current selection, an explicit pick
 * or the SelectionChanged event. It also holds the manual offset. Execute copies these inputs and
 * hands a loop to RaiseRevit, which rewrites each sweep's level and offset parameters inside one
 * AQTransactionUtils.RunWithFailures call and reports progress and counts through the status
 * properties. Dispose detaches the SelectionChanged handler that the constructor attaches.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FenbeVel.Lib;
using FenbeVel.WPF;
using FenbeVel.WPF.BeldaTra;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class SweepToolsCommand : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;

            // The factory builds the window and its view model together; the view model keeps the
            // window so it can hide it during picks and push updates through its dispatcher.
            RevitWindowBase.ShowSingle(() =>
            {
                SweepToolsWindow win = new SweepToolsWindow();
                var vm = new SweepToolsViewModel(uidoc, win);
                win.DataContext = vm;
                return win;
            }
            );

            return Result.Succeeded;
        }
    }

    /// <summary>
    /// Implements IDisposable because the constructor subscribes to an application-wide Revit event
    /// that keeps calling into this instance until it is detached.
    /// </summary>
    public class SweepToolsViewModel : RevitViewModelBase, IDisposable
    {
        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        private readonly Window _window;
        /// <summary>
        /// Set once by Dispose; checked by the event handler so a SelectionChanged that arrives
        /// after disposal does nothing.
        /// </summary>
        private bool _isDisposed;

        private ObservableCollection<Level> _levels;
        private Level _selectedLevel;
        private bool _useManualOffset;
        private double _manualOffsetMm;

        /// <summary>
        /// Shows the shared level name of the selected sweeps, "None" for an empty selection, or
        /// "&lt;Var.&gt;" otherwise; UpdateSelection sets it.
        /// </summary>
        private string _currentLevelText = "None";
        public string CurrentLevelText
        {
            get => _currentLevelText;
            set { _currentLevelText = value; OnPropertyChanged(nameof(CurrentLevelText)); }
        }

        public ObservableCollection<Level> Levels
        {
            get => _levels;
            set { _levels = value; OnPropertyChanged(nameof(Levels)); }
        }

        public Level SelectedLevel
        {
            get => _selectedLevel;
            set { _selectedLevel = value; OnPropertyChanged(nameof(SelectedLevel)); }
        }

        /// <summary>
        /// Replaced as a whole by UpdateSelection and not modified in place; Execute copies it
        /// before running.
        /// </summary>
        public List<ElementId> SelectedElementIds { get; private set; } = new List<ElementId>();

        /// <summary>
        /// Has no setter, so UpdateSelection raises its change notification explicitly.
        /// </summary>
        public string SelectionCountText => $"Selected: {SelectedElementIds.Count} wall sweeps";

        public bool UseManualOffset
        {
            get => _useManualOffset;
            set
            {
                // Skipping equal writes avoids reopening the prompt when a binding writes back the
                // same value.
                if (_useManualOffset == value)
                    return;

                if (value)
                {
                    // Turning the option on requires a valid offset. On cancel or bad input the
                    // field stays false, but the notification is still raised so a bound check box
                    // reverts. Turning it off never prompts and keeps ManualOffsetMm.
                    bool hasOffset = PromptManualOffset();
                    if (!hasOffset)
                    {
                        _useManualOffset = false;
                        OnPropertyChanged(nameof(UseManualOffset));
                        return;
                    }
                }

                _useManualOffset = value;
                OnPropertyChanged(nameof(UseManualOffset));
                OnPropertyChanged(nameof(ManualOffsetText));
            }
        }

        public double ManualOffsetMm
        {
            get => _manualOffsetMm;
            set
            {
                _manualOffsetMm = value;
                OnPropertyChanged(nameof(ManualOffsetMm));
                OnPropertyChanged(nameof(ManualOffsetText));
            }
        }

        public string ManualOffsetText
        {
            get
            {
                // Example: when enabled, 12.5 is shown as 12.5 mm and 3 as 3 mm, because the
                // format drops trailing zeros and keeps at most two decimals.
                if (!_useManualOffset)
                    return "Vi chỉnh: tắt";

                return $"Vi chỉnh: {ManualOffsetMm:0.##} mm";
            }
        }

        public System.Windows.Input.ICommand PickElementsCommand { get; }
        public System.Windows.Input.ICommand RefreshCommand { get; }
        public System.Windows.Input.ICommand ExecuteCommand { get; }
        public System.Windows.Input.ICommand EditManualOffsetCommand { get; }

        public SweepToolsViewModel(UIDocument uidoc, Window window)
        {
            _uidoc = uidoc;
            _doc = uidoc.Document;
            _window = window;
            // Levels are sorted by ascending elevation, lowest first, for the level picker.
            var lvls = new FilteredElementCollector(_doc)
                       .OfClass(typeof(Level))
                       .Cast<Level>()
                       .OrderBy(l => l.Elevation)
                       .ToList();
            Levels = new ObservableCollection<Level>(lvls);

            PickElementsCommand = new RelayCommand(PickElements);
            RefreshCommand = new RelayCommand(RefreshSelection);
            ExecuteCommand = new RelayCommand(Execute, CanExecute);
            // Prompting here can change ManualOffsetMm without switching UseManualOffset on; the
            // returned flag is ignored.
            EditManualOffsetCommand = new RelayCommand(() => PromptManualOffset());

            // Loads the sweeps already selected in Revit, then subscribes so that later selection
            // changes in Revit keep the list current.
            RefreshSelection();
            _uidoc.Application.SelectionChanged += OnSelectionChanged;
        }

        private void OnSelectionChanged(object sender, Autodesk.Revit.UI.Events.SelectionChangedEventArgs e)
        {
            if (_isDisposed) return;
            RefreshSelection();
        }

        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            // Any exception while detaching is swallowed, so Dispose does not throw.
            try { _uidoc.Application.SelectionChanged -= OnSelectionChanged; } catch { }
        }

        private static bool IsWallSweep(Element e)
        {
            // GetElement returns null for an id that no longer resolves; the type test then yields
            // false and the id is dropped.
            return e is WallSweep;
        }

        private void RefreshSelection()
        {
            // Keeps only the wall sweeps from Revit's current selection, so other selected
            // elements are ignored rather than rejected.
            var ids = _uidoc.Selection.GetElementIds()
                .Where(id => IsWallSweep(_doc.GetElement(id)))
                .ToList();

            UpdateSelection(ids);
        }

        private void PickElements()
        {
            RaiseRevit(app =>
            {
                try
                {
                    // The window is hidden through its own dispatcher so the user can click in the
                    // Revit view. The finally block shows it again, even when the pick is
                    // cancelled with Esc.
                    _window.Dispatcher.Invoke(() => _window.Hide());
                    var refs = app.ActiveUIDocument.Selection.PickObjects(
                        ObjectType.Element,
                        new WallSweepSelectionFilter(),
                        "Select Wall Sweeps");
                    // A cancelled pick never reaches this line, so the previous selection list
                    // stays unchanged.
                    UpdateSelection(refs.Select(r => r.ElementId).ToList());
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                finally
                {
                    _window.Dispatcher.Invoke(() => _window.Show());
                }
            });
        }

        public void UpdateSelection(List<ElementId> ids)
        {
            // Runs on the window's dispatcher because its callers include the RaiseRevit callback
            // and Revit's SelectionChanged handler, not only UI code.
            _window.Dispatcher.Invoke(() =>
            {
                SelectedElementIds = ids;
                ItemCount = ids.Count;
                SelectedCount = ids.Count;

                if (ids.Count == 0)
                {
                    CurrentLevelText = "None";
                }
                else
                {
                    // Reads each sweep's SWEEP_LEVEL id, skips null or invalid ids, names
                    // unresolved levels "Unknown" and removes duplicates. Example: sweeps on L1,
                    // L1 and L2 give two names and "<Var.>", while sweeps all on L1 give "L1". If
                    // no sweep yields a level id, the list is empty and "<Var.>" is shown as well.
                    var levelNames = ids
                       .Select(id => _doc.GetElement(id)?.get_Parameter(BuiltInParameter.SWEEP_LEVEL)?.AsElementId())
                       .Where(lid => lid != null && lid != ElementId.InvalidElementId)
                       .Select(lid => _doc.GetElement(lid!)?.Name ?? "Unknown")
                       .Distinct()
                       .ToList();
                    CurrentLevelText = levelNames.Count == 1 ? levelNames[0] : "<Var.>";
                }

                OnPropertyChanged(nameof(SelectionCountText));
                StatusText = ids.Count > 0 ? "Wall sweeps loaded. Select target level." : "No wall sweeps selected.";
            });
        }

        private bool PromptManualOffset()
        {
            // The current offset is prefilled with invariant formatting so it parses back
            // unchanged.
            string input = AQInputDialog.Show("Nhập Offset From Level cần vi chỉnh (mm).\nGiá trị dương nâng sweep lên, âm hạ xuống.", 
                         "Vi chỉnh Offset From Level",
                         ManualOffsetMm.ToString(CultureInfo.InvariantCulture));
            // A null result counts as cancel, and ManualOffsetMm is left as it was.
            if (input == null)
                return false;

            // Invariant culture with NumberStyles.Float accepts "-15.5" or "1e2" but rejects
            // "15,5", which shows an error and returns false.
            if (!double.TryParse(input.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double offsetMm))
            {
                TaskDialog.Show("FenbeVel", "Giá trị không hợp lệ. Vui lòng nhập một số (mm).");
                return false;
            }

            ManualOffsetMm = offsetMm;
            return true;
        }

        private bool CanExecute()
        {
            // Requires at least one sweep, a target level and no run in progress.
            return SelectedElementIds.Count > 0 && SelectedLevel != null && !IsLoading;
        }

        private void Execute()
        {
            // Inputs are copied before the Revit callback, so the loop works on these values
            // rather than reading the properties again.
            var selectionSnapshot = new List<ElementId>(SelectedElementIds);
            var targetLevel = SelectedLevel;
            bool useManualOffset = UseManualOffset;
            // The offset is entered in millimetres but Revit stores lengths in feet, so the manual
            // value is converted; it is 0 when the option is off.
            double manualOffsetFeet = useManualOffset ? DCQUnitUtils.MmToFeet(ManualOffsetMm) : 0.0;

            IsLoading = true;
            StatusText = "Executing...";
            ProgressValue = 0;

            RaiseRevit(app =>
            {
                var currentDoc = app.ActiveUIDocument.Document;
                int successCount = 0;
                int errorCount = 0;
                int total = selectionSnapshot.Count;

                AQTransactionUtils.RunWithFailures(
                    currentDoc,
                    "SweepTools - Keep Elevation",
                    new DCQDeleteWarningSuppressor(),
                    () =>
                {
                    for (int i = 0; i < total; i++)
                    {
                        var w = currentDoc.GetElement(selectionSnapshot[i]);
                        // An id that no longer resolves counts as an error, and the loop moves on.
                        if (w == null) { errorCount++; continue; }

                        try
                        {
                            var paramLevel = w.get_Parameter(BuiltInParameter.SWEEP_LEVEL);
                            var paramOffset = w.get_Parameter(BuiltInParameter.SWEEP_OFFSET_VALUE);

                            // A sweep whose level or offset parameter is missing or read-only
                            // cannot be rewritten and counts as an error.
                            if (paramLevel == null || paramLevel.IsReadOnly || paramOffset == null || paramOffset.IsReadOnly)
                            {
                                errorCount++;
                                continue;
                            }

                            var currentLevelId = paramLevel.AsElementId();
                            if (!(currentDoc.GetElement(currentLevelId) is Level currentLevel))
                            {
                                errorCount++;
                                continue;
                            }

                            bool isSameLevel = currentLevel.Id == targetLevel.Id;
                            // A sweep already on the target level with no manual offset needs no
                            // change and is counted as a success.
                            if (isSameLevel && !useManualOffset)
                            {
                                successCount++;
                                continue;
                            }

                            double oldOffset = paramOffset.AsDouble();
                            // Rebases the offset so the sweep keeps its height. Example: current
                            // level at 10 ft, offset 2 ft and target level at 8 ft give 10 + 2 - 8
                            // = 4 ft, still 12 ft overall. On the same level the old offset is
                            // kept and only the manual offset is added.
                            double absoluteElevation = isSameLevel
                                ? oldOffset
                                : currentLevel.Elevation + oldOffset - targetLevel.Elevation;

                            absoluteElevation += manualOffsetFeet;

                            // The level changes only when it differs; the offset written next is
                            // relative to the target level.
                            if (!isSameLevel)
                                paramLevel.Set(targetLevel.Id);

                            paramOffset.Set(absoluteElevation);
                            successCount++;
                        }
                        catch
                        {
                            // An exception from reading or setting the parameters is counted for
                            // that element, and the rest of the batch still runs.
                            errorCount++;
                        }

                        // Progress is refreshed at index 0, at every 25th index and at the last
                        // one. Example with 60 sweeps: indices 0, 25, 50 and 59 report 1/60,
                        // 26/60, 51/60 and 60/60, about 2, 43, 85 and 100 percent. Elements that
                        // leave through continue do not reach this update.
                        if (i % 25 == 0 || i == total - 1)
                        {
                            ProgressValue = total == 0 ? 0 : ((double)(i + 1) / total * 100.0);
                            StatusText = $"Executing... ({i + 1}/{total})";
                        }
                    }
                },
                    true);

                // Reached after RunWithFailures returns. It clears the loading flag so CanExecute
                // allows another run, then reports the totals.
                IsLoading = false;
                ProgressValue = 100;
                StatusText = $"Completed: {successCount}/{total} updated. Errors: {errorCount}.";
                TaskDialog.Show("FenbeVel", $"SweepTools done.\nUpdated: {successCount}/{total}\nErrors: {errorCount}\nTarget Level: {targetLevel.Name}");
            },
            ex =>
            {
                // This handler is given to RaiseRevit as its second argument; it clears the
                // loading flag, zeroes progress and shows the exception message as the status.
                IsLoading = false;
                ProgressValue = 0;
                StatusText = "Error: " + ex.Message;
            });
        }

        /// <summary>
        /// Limits PickObjects to wall sweeps and rejects every reference.
        /// </summary>
        private class WallSweepSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem) => elem is WallSweep;
            public bool AllowReference(Reference reference, XYZ position) => false;
        }
    }
}
