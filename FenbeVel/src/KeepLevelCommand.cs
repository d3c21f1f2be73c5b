/*
 * The command opens a single KeepLevel window through RevitWindowBase.ShowSingle, whose factory
 * builds the window and binds a KeepLevelViewModel to it. The view model follows the Revit
 * selection through SelectionChanged and keeps only door and window ids. It also accepts an
 * interactive pick, and both paths end in UpdateSelection, which refreshes the counts and the
 * current-level text on the window's dispatcher. Execute runs one transaction through RaiseRevit
 * that re-hosts each element and recomputes its sill height. Dispose detaches the event handler.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FenbeVel.Lib;
using FenbeVel.WPF;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace FenbeVel;

/// <summary>
/// Moves the selected doors and windows to a chosen level and adjusts their
/// sill height so that their absolute elevation stays the same.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class KeepLevelCommand : AQCommandBase
{
    /// <summary>
    /// The returned result does not depend on anything done in the window; the view model's
    /// ExecuteCommand makes the change.
    /// </summary>
    protected override Result ExecuteCommand(UIApplication uiapp)
    {
        UIDocument uidoc = uiapp.ActiveUIDocument;
        RevitWindowBase.ShowSingle(() =>
        {
            var window = new KeepLevelWindow();
            var viewModel = new KeepLevelViewModel(uidoc, window);
            window.DataContext = viewModel;
            return window;
        });
        return Result.Succeeded;
    }
}



/// <summary>
/// Holds the chosen elements and the target level. _window serves as the dispatcher for UI updates
/// and is hidden while the user picks.
/// </summary>
public class KeepLevelViewModel : WPF.RevitViewModelBase, IDisposable
{
    private UIDocument _uidoc;
    private Document _doc;
    private Window _window;
    private bool _isDisposed = false;

    // --- [KEEP P1] Fields ---
    private ObservableCollection<Autodesk.Revit.DB.Level> _levels;
    private Level _selectedLevel;
    private string _currentLevelText = "None";

    // --- [KEEP P1] Properties ---
    public string CurrentLevelText { get => _currentLevelText; set { _currentLevelText = value; OnPropertyChanged(nameof(CurrentLevelText)); } }
    public ObservableCollection<Level> Levels { get => _levels; set { _levels = value; OnPropertyChanged(nameof(Levels)); } }
    public Level SelectedLevel { get => _selectedLevel; set { _selectedLevel = value; OnPropertyChanged(nameof(SelectedLevel)); } }

    // --- [P3] Selection follower ---
    public List<ElementId> SelectedElementIds { get; private set; } = new List<ElementId>();
    public string SelectionCountText => $"Selected: {SelectedElementIds.Count} elements";

    // --- [P1] Commands ---
    public ICommand PickElementsCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand ExecuteCommand { get; }

    public KeepLevelViewModel(UIDocument uidoc, Window window)
    {
        _uidoc = uidoc;
        _doc = uidoc.Document;
        _window = window;

        // --- [KEEP P1] Levels ---
        var collector = new FilteredElementCollector(_doc).OfClass(typeof(Level));
        var levels = collector.Cast<Level>().OrderBy(l => l.Elevation).ToList();
        Levels = new ObservableCollection<Level>(levels);

        // --- [KEEP P1] Commands ---
        PickElementsCommand = new RelayCommand(PickElements);
        RefreshCommand = new RelayCommand(RefreshSelection);
        ExecuteCommand = new RelayCommand(Execute, CanExecute);

        // --- [P3] listen selection ---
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
        // Any error while unsubscribing is swallowed, and the _isDisposed flag makes repeated
        // calls do nothing.
        try { _uidoc.Application.SelectionChanged -= OnSelectionChanged; } catch { }
    }

    /// <summary>
    /// Accepts only elements in the Doors or Windows category and rejects a null element or one
    /// without a category. SelectionFilter applies the same test during picking.
    /// </summary>
    private bool IsValidElement(Autodesk.Revit.DB.Element e)
    {
        if (e == null) return false;
        return e.Category?.Id.Value == (int)BuiltInCategory.OST_Doors ||
               e.Category?.Id.Value == (int)BuiltInCategory.OST_Windows;
    }

    /// <summary>
    /// Ids in the current Revit selection that are not doors or windows are dropped, so selecting
    /// two doors and a wall gives a count of 2.
    /// </summary>
    private void RefreshSelection()
    {
        var ids = _uidoc.Selection.GetElementIds()
            .Where(id => IsValidElement(_doc.GetElement(id)))
            .ToList();
        UpdateSelection(ids);
    }

    private void PickElements()
    {
        RaiseRevit(app =>
        {
            try
            {
                // The window is hidden so the user can pick in the model. The finally block shows
                // it again whether the pick completes, is cancelled (caught below) or fails.
                _window.Dispatcher.Invoke(() => _window.Hide());

                var refs = app.ActiveUIDocument.Selection.PickObjects(
                    ObjectType.Element,
                    new SelectionFilter(),
                    "Select Doors or Windows"
                );

                var ids = refs.Select(r => r.ElementId).ToList();
                // Picked ids replace the whole list, while a cancelled pick leaves the previous
                // list in place.
                UpdateSelection(ids);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            finally
            {
                _window.Dispatcher.Invoke(() => _window.Show());
            }
        });
    }

    /// <summary>
    /// Runs on the window's dispatcher, so it can be called from any thread.
    /// </summary>
    public void UpdateSelection(List<ElementId> ids)
    {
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
                // One distinct level name shows that name, several show <Var.>, and a level that
                // cannot be found counts as Unknown. For example, two doors on Level 1 and a
                // window on Level 2 show <Var.>.
                var levelNames = ids.Select(id => _doc.GetElement(id).LevelId)
                    .Select(lid => _doc.GetElement(lid)?.Name ?? "Unknown")
                    .Distinct().ToList();

                CurrentLevelText = levelNames.Count == 1 ? levelNames[0] : "<Var.>";
            }

            // SelectionCountText is computed, so its change is raised by hand after
            // SelectedElementIds is replaced.
            OnPropertyChanged(nameof(SelectionCountText));
            StatusText = ids.Count > 0 ? "Elements loaded. Select target level." : "No elements selected.";
        });
    }

    public void WindowInteraction(bool show)
    {
        _window.Dispatcher.Invoke(() => { if (show) _window.Show(); else _window.Hide(); });
    }

    private bool CanExecute()
    {
        return SelectedElementIds.Count > 0 && SelectedLevel != null;
    }

    private void Execute()
    {
        // The ids and the level are captured at click time, so selection changes made while the
        // Revit work waits do not alter it.
        var selectionSnapshot = new List<ElementId>(SelectedElementIds);
        var targetLevel = SelectedLevel;

        RaiseRevit(app =>
        {
            var doc = app.ActiveUIDocument.Document;

            IsLoading = true;
            StatusText = "Executing...";
            ProgressValue = 0;

            int success = 0;
            int errors = 0;
            int total = selectionSnapshot.Count;

            // All elements are changed in one transaction that is committed at the end. An element
            // that fails is counted as an error and skipped instead of stopping the loop. After a
            // rollback the failures are cleared.
            using (var t = new Transaction(doc, "Keep Level - Adjust Sill Height"))
            {
                var fho = t.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new DCQDeleteWarningSuppressor());
                fho.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(fho);

                t.Start();

                for (int i = 0; i < total; i++)
                {
                    var id = selectionSnapshot[i];
                    var e = doc.GetElement(id);
                    if (e == null) { errors++; continue; }

                    try
                    {
                        // current host level
                        var oldLevel = doc.GetElement(e.LevelId) as Level;
                        if (oldLevel == null) { errors++; continue; }

                        // params
                        var pLevel = e.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM);
                        if (pLevel == null || pLevel.IsReadOnly) { errors++; continue; }

                        var pSill = e.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
                        if (pSill == null || pSill.IsReadOnly) { errors++; continue; }

                        // An element already on the target level counts as a success and is left
                        // unchanged.
                        if (oldLevel.Id == targetLevel.Id) { success++; continue; }

                        double oldELe = oldLevel.Elevation;
                        double newELe = targetLevel.Elevation;
                        double SillHeight = pSill.AsDouble();
                        // Keeps the absolute sill elevation, with all values in Revit internal
                        // units. For example, an old level at 3.0 with a sill of 0.9, moved to a
                        // level at 6.0, gives 3.0 + 0.9 - 6.0 = -2.1, which is still 3.9 in
                        // absolute terms.
                        double newSillHeight = oldELe + SillHeight - newELe;

                        // Set
                        pLevel.Set(targetLevel.Id);
                        pSill.Set(newSillHeight);

                        success++;
                    }
                    catch
                    {
                        errors++;
                    }

                    // Progress is reported on the first element, on every 25th index and on the
                    // last one. With 60 elements the bar shows about 1.7, 43.3, 85 and 100
                    // percent.
                    if (i % 25 == 0 || i == total - 1)
                    {
                        ProgressValue = total == 0 ? 0 : ((i + 1) * 100.0) / total;
                        StatusText = $"Executing... ({i + 1}/{total})";
                    }
                }

                t.Commit();
            }

            IsLoading = false;
            StatusText = $"Completed: {success}/{total} updated. Errors: {errors}.";
            TaskDialog.Show("FenbeVel", $"KeepLevel done.\nUpdated: {success}/{total}\nErrors: {errors}\nTarget Level: {targetLevel.Name}");
        });
    }

    /// <summary>
    /// Uses the same door and window rule as IsValidElement, and AllowReference rejects every
    /// reference.
    /// </summary>
    private class SelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Autodesk.Revit.DB.Element elem)
        {
            return elem.Category?.Id.Value == (int)BuiltInCategory.OST_Doors ||
                   elem.Category?.Id.Value == (int)BuiltInCategory.OST_Windows;
        }
        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
