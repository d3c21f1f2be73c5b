/*
 * Drives a window that copies material parameter values from one picked source element to picked
 * target elements. Each pick runs inside a callback handed to RaiseRevit while the window is
 * hidden. Results come back through the window's Dispatcher into two observable parameter lists,
 * each shown through a filtered collection view. LoadSourceSelection and LoadTargetSelection fill
 * those lists, and Apply sends the checked names to MatchMaterialEngine.ApplyMatch once CanApply
 * allows it. Quick Match chains one source pick with a loop of single target picks, applying to
 * each target as soon as it is picked, until the pick is cancelled.
 */
using FenbeVel.WPF;
using System;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using FenbeVel.Lib;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace FenbeVel
{
    /// <summary>
    /// IsLoading, StatusText and ItemCount are not declared here, so they come from the base class.
    /// Every command predicate reads IsLoading, so Quick Match and Apply must clear it on each way
    /// out.
    /// </summary>
    public class MatchMaterialViewModel : RevitViewModelBase, IDisposable
    {
        private readonly UIDocument _uidoc;
        /// <summary>
        /// Hidden before each Revit pick so the user can click in the model, then shown again
        /// afterwards. Its Dispatcher carries bound-state updates out of the pick callbacks.
        /// </summary>
        private readonly Window _window;
        private bool _isDisposed = false;

        /// <summary>
        /// Stays null until a source is loaded, and CanApply refuses Apply while it is null.
        /// </summary>
        private Element _sourceElement;
        /// <summary>
        /// This class never edits the list in place; LoadTargetSelection swaps in the list it is
        /// given.
        /// </summary>
        private List<Element> _targetElements = new List<Element>();

        private string _sourceInfo = "No source element selected";
        private string _targetInfo = "Selected 0 target elements";

        private string _searchSourceText;
        private string _searchTargetText;

        private bool _selectAllSource = true;
        private bool _selectAllTarget = true;

        /// <summary>
        /// Backing lists for the two parameter panels. The Load methods clear and refill them, and
        /// CanApply and ExecuteApply read their checked rows.
        /// </summary>
        private readonly ObservableCollection<MaterialParamItem> _sourceParams = new ObservableCollection<MaterialParamItem>();
        private readonly ObservableCollection<MaterialParamItem> _targetParams = new ObservableCollection<MaterialParamItem>();

        /// <summary>
        /// Default views over the two lists, each filtered by its own search text.
        /// </summary>
        public ICollectionView SourceParamsView { get; }
        public ICollectionView TargetParamsView { get; }

        public ICommand PickSourceCommand { get; }
        public ICommand PickTargetsCommand { get; }
        public ICommand QuickMatchCommand { get; }
        public ICommand ApplyCommand { get; }

        public string SourceInfo { get => _sourceInfo; set => SetProperty(ref _sourceInfo, value); }
        public string TargetInfo { get => _targetInfo; set => SetProperty(ref _targetInfo, value); }

        public string SearchSourceText
        {
            get => _searchSourceText;
            set
            {
                // Refresh re-runs the filter, which reads this property, so it is called only when
                // SetProperty reports a change.
                if (SetProperty(ref _searchSourceText, value))
                    SourceParamsView.Refresh();
            }
        }

        public string SearchTargetText
        {
            get => _searchTargetText;
            set
            {
                if (SetProperty(ref _searchTargetText, value))
                    TargetParamsView.Refresh();
            }
        }

        public bool SelectAllSource
        {
            get => _selectAllSource;
            set
            {
                // Pushes the new state onto every row now in the list. Rows loaded later do not
                // take this flag.
                if (SetProperty(ref _selectAllSource, value))
                {
                    foreach (var item in _sourceParams)
                        item.IsChecked = value;
                }
            }
        }

        public bool SelectAllTarget
        {
            get => _selectAllTarget;
            set
            {
                // Same as SelectAllSource, applied to the target rows.
                if (SetProperty(ref _selectAllTarget, value))
                {
                    foreach (var item in _targetParams)
                        item.IsChecked = value;
                }
            }
        }

        public MatchMaterialViewModel(UIDocument uidoc, Window window)
        {
            // A null document is rejected at once; the window is not checked.
            _uidoc = uidoc ?? throw new ArgumentNullException(nameof(uidoc));
            _window = window;

            // The filters read the search properties when they run rather than a copied string, so
            // a later Refresh sees the current text.
            SourceParamsView = CollectionViewSource.GetDefaultView(_sourceParams);
            SourceParamsView.Filter = (obj) => FilterParams(obj, SearchSourceText);

            TargetParamsView = CollectionViewSource.GetDefaultView(_targetParams);
            TargetParamsView.Filter = (obj) => FilterParams(obj, SearchTargetText);

            // Pick and Quick Match are blocked while IsLoading is set; Apply uses the fuller
            // CanApply check.
            PickSourceCommand = new RelayCommand(PickSource, () => !IsLoading);
            PickTargetsCommand = new RelayCommand(PickTargets, () => !IsLoading);
            QuickMatchCommand = new RelayCommand(ExecuteQuickMatch, () => !IsLoading);
            ApplyCommand = new RelayCommand(ExecuteApply, CanApply);
        }

        private bool FilterParams(object obj, string searchText)
        {
            // A blank search shows every row. Otherwise a row stays when its Name contains the
            // text, ignoring case, so "mat" keeps "Material" and drops "Finish". Objects that are
            // not MaterialParamItem always pass.
            if (string.IsNullOrWhiteSpace(searchText)) return true;
            var item = obj as MaterialParamItem;
            return item == null || item.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase);
        }

        private void PickSource()
        {
            // The window is hidden so the pick happens in the Revit view. The finally block below
            // shows it again on every path out of the callback, including the early returns.
            _window.Hide();
            RaiseRevit(app =>
            {
                var uidoc = app.ActiveUIDocument;
                try
                {
                    var reference = uidoc.Selection.PickObject(ObjectType.Element, "Pick source element (sample)");
                    if (reference == null) return;

                    var element = uidoc.Document.GetElement(reference);
                    var parameters = MatchMaterialEngine.GetMaterialParameters(element);

                    // A source with no material parameters is only reported and not loaded, so the
                    // previous source stays in place.
                    if (!parameters.Any())
                    {
                        _window.Dispatcher.Invoke(() => StatusText = "Selected source has no material parameters.");
                        return;
                    }

                    // Bound lists are changed through the window's Dispatcher, which runs the
                    // delegate on the window's thread and waits for it to finish.
                    _window.Dispatcher.Invoke(() =>
                    {
                        LoadSourceSelection(element, parameters);
                        StatusText = $"Loaded {ItemCount} parameters from source element.";
                    });
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Revit throws this when the user presses ESC during the pick; it is shown as
                    // a status, not as an error.
                    _window.Dispatcher.Invoke(() => StatusText = "Pick source cancelled.");
                }
                catch (Exception ex)
                {
                    AQLogger.Error("Error while picking source element", ex);
                    _window.Dispatcher.Invoke(() => AQMessageBox.ShowError(ex.Message));
                }
                finally
                {
                    _window.Dispatcher.Invoke(() => _window.Show());
                }
            }, ex =>
            {
                // Handles an exception that RaiseRevit reports for this action: logs it, shows the
                // message and shows the window again.
                AQLogger.Error("Error while executing source pick action", ex);
                AQMessageBox.ShowError(ex.Message);
                _window.Show();
            });
        }


        private void PickTargets()
        {
            _window.Hide();
            RaiseRevit(app =>
            {
                var uidoc = app.ActiveUIDocument;
                try
                {
                    var references = uidoc.Selection.PickObjects(ObjectType.Element, "Pick target elements");
                    if (references == null || !references.Any()) return;

                    // Elements that GetElement cannot resolve are dropped before counting, so they
                    // are not part of the skipped total.
                    var pickedElements = references.Select(r => uidoc.Document.GetElement(r)).Where(e => e != null).ToList();
                    // Only elements with at least one material parameter are kept. For example, 5
                    // picked with 3 accepted gives the suffix "(2 skipped)".
                    var acceptedTargets = pickedElements
                        .Where(e => MatchMaterialEngine.GetMaterialParameters(e).Any())
                        .ToList();

                    _window.Dispatcher.Invoke(() =>
                    {
                        // When nothing qualifies, the earlier target selection stays loaded.
                        if (!acceptedTargets.Any())
                        {
                            StatusText = "No picked target has writable material parameters.";
                            return;
                        }

                        LoadTargetSelection(acceptedTargets);

                        int skippedCount = pickedElements.Count - acceptedTargets.Count;

                        StatusText = skippedCount > 0
                            ? $"Loaded {_targetParams.Count} parameters from {acceptedTargets.Count} target elements ({skippedCount} skipped)."
                            : $"Loaded {_targetParams.Count} parameters from {acceptedTargets.Count} target elements.";
                    });
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    _window.Dispatcher.Invoke(() => StatusText = "Pick targets cancelled.");
                }
                catch (Exception ex)
                {
                    AQLogger.Error("Error while picking target elements", ex);
                    _window.Dispatcher.Invoke(() => AQMessageBox.ShowError(ex.Message));
                }
                finally
                {
                    _window.Dispatcher.Invoke(() => _window.Show());
                }
            }, ex =>
            {
                AQLogger.Error("Error while executing target pick action", ex);
                AQMessageBox.ShowError(ex.Message);
                _window.Show();
            });
        }

        /// <summary>
        /// Checks each target row whose name matches a checked source row and never unchecks
        /// anything, so rows already checked stay checked. With source "Material" checked and
        /// target rows "Material" and "Finish", only the target "Material" is checked here.
        /// </summary>
        private void SuggestTargetSelection()
        {
            var sourceNames = _sourceParams.Where(p => p.IsChecked).Select(p => p.Name).ToList();
            foreach (var tParam in _targetParams)
            {
                if (sourceNames.Contains(tParam.Name))
                {
                    tParam.IsChecked = true;
                }
            }
        }

        private void ExecuteQuickMatch()
        {
            // Unlike the single picks, Quick Match keeps IsLoading set for the whole run. With no
            // finally block, each branch below clears it and shows the window again itself.
            IsLoading = true;
            StatusText = "Quick Match: pick source element.";
            _window.Hide();

            RaiseRevit(app =>
            {
                var uidoc = app.ActiveUIDocument;
                try
                {
                    var sourceRef = uidoc.Selection.PickObject(ObjectType.Element, "Pick source element (sample)");
                    if (sourceRef == null)
                    {
                        _window.Dispatcher.Invoke(() =>
                        {
                            IsLoading = false;
                            StatusText = "Quick Match cancelled.";
                            _window.Show();
                        });
                        return;
                    }

                    var sourceElement = uidoc.Document.GetElement(sourceRef);
                    var sourceMaterialParams = MatchMaterialEngine.GetMaterialParameters(sourceElement);
                    if (!sourceMaterialParams.Any())
                    {
                        _window.Dispatcher.Invoke(() =>
                        {
                            IsLoading = false;
                            StatusText = "Selected source has no material parameters.";
                            _window.Show();
                        });
                        return;
                    }

                    // The source's own parameter names serve as both the source and the target
                    // name lists in every ApplyMatch call below.
                    var sourceNames = sourceMaterialParams.Select(p => p.Name).ToList();
                    var sourceId = sourceElement.Id;

                    // The picker accepts only elements other than the source that have material
                    // parameters, so the source cannot be picked as its own target.
                    var filter = new PredicateSelectionFilter(e =>
                        e != null &&
                        e.Id != sourceId &&
                        MatchMaterialEngine.GetMaterialParameters(e).Any());

                    // Leaves the source as the current Revit selection while targets are picked.
                    uidoc.Selection.SetElementIds(new List<ElementId> { sourceElement.Id });

                    int appliedCount = 0;
                    int skippedCount = 0;
                    var appliedTargets = new List<Element>();

                    // Each pass picks one target and applies to it at once. The loop ends only
                    // when the pick throws OperationCanceledException; any other exception leaves
                    // through the outer catch.
                    while (true)
                    {
                        try
                        {
                            var targetRef = uidoc.Selection.PickObject(
                                ObjectType.Element,
                                filter,
                                "Pick target element to apply material (ESC to finish)");

                            if (targetRef == null) continue;

                            var targetElement = uidoc.Document.GetElement(targetRef);
                            // An unresolved element counts as skipped, and so does a target for
                            // which ApplyMatch returns 0.
                            if (targetElement == null)
                            {
                                skippedCount++;
                                continue;
                            }

                            int applied = MatchMaterialEngine.ApplyMatch(
                                sourceElement,
                                sourceNames,
                                new List<Element> { targetElement },
                                sourceNames);

                            // appliedCount adds up ApplyMatch's return values. A target is kept
                            // for the panel only when that value is positive.
                            if (applied > 0)
                            {
                                appliedCount += applied;
                                appliedTargets.Add(targetElement);
                            }
                            else
                            {
                                skippedCount++;
                            }
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                        {
                            // Stop quick-match loop when user presses ESC.
                            break;
                        }
                    }

                    // After the loop the panels show the source and the targets that received
                    // values. An element picked twice appears once, because targets are grouped by
                    // Id.Value and the first of each group is kept.
                    _window.Dispatcher.Invoke(() =>
                    {
                        LoadSourceSelection(sourceElement, sourceMaterialParams);
                        // If nothing was applied, the previous target list stays loaded, and
                        // RefreshUIValues rereads those rows.
                        if (appliedTargets.Any())
                        {
                            var distinctAppliedTargets = appliedTargets
                                .GroupBy(e => e.Id.Value)
                                .Select(g => g.First())
                                .ToList();
                            LoadTargetSelection(distinctAppliedTargets);
                        }

                        RefreshUIValues();

                        StatusText = skippedCount > 0
                            ? $"Quick Match completed: updated {appliedCount} elements ({skippedCount} skipped)."
                            : $"Quick Match completed: updated {appliedCount} elements.";

                        IsLoading = false;
                        _window.Show();
                    });
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Reached when ESC is pressed at the source pick, since the target loop
                    // catches its own cancellations.
                    _window.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = "Quick Match cancelled.";
                        _window.Show();
                    });
                }
                catch (Exception ex)
                {
                    AQLogger.Error("Error while running Quick Match", ex);
                    _window.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        AQMessageBox.ShowError(ex.Message);
                        _window.Show();
                    });
                }
            }, ex =>
            {
                // Handles an exception that RaiseRevit reports for the Quick Match action,
                // clearing IsLoading and showing the window again.
                IsLoading = false;
                StatusText = "Error: " + ex.Message;
                AQMessageBox.ShowError(ex.Message);
                _window.Show();
            });
        }

        /// <summary>
        /// Needs a loaded source, at least one target, and equal nonzero checked counts. For
        /// example, 2 checked source rows with 2 checked target rows passes, while 2 with 1, or 0
        /// with 0, fails.
        /// </summary>
        private bool CanApply()
        {
            if (IsLoading || _sourceElement == null || !_targetElements.Any()) return false;
            int selectedSource = _sourceParams.Count(p => p.IsChecked);
            int selectedTarget = _targetParams.Count(p => p.IsChecked);
            return selectedSource > 0 && selectedSource == selectedTarget;
        }


        private void ExecuteApply()
        {
            IsLoading = true;
            StatusText = "Applying material match...";

            // Names are taken from the checked rows in list order and passed unchanged to
            // ApplyMatch.
            var selectedSourceNames = _sourceParams.Where(p => p.IsChecked).Select(p => p.Name).ToList();
            var selectedTargetNames = _targetParams.Where(p => p.IsChecked).Select(p => p.Name).ToList();

            // Repeats the count check from CanApply and clears IsLoading before returning.
            if (selectedSourceNames.Count != selectedTargetNames.Count)
            {
                IsLoading = false;
                StatusText = "Apply requires equal selected parameters on Source and Target.";
                AQMessageBox.ShowError("Select the same number of Source and Target parameters to apply one-to-one mapping.");
                return;
            }

            RaiseRevit(app =>
            {
                // count is whatever ApplyMatch returns, and it is shown as the number of updated
                // elements.
                int count = MatchMaterialEngine.ApplyMatch(_sourceElement, selectedSourceNames, _targetElements, selectedTargetNames);

                _window.Dispatcher.Invoke(() =>
                {
                    StatusText = $"Completed: updated {count} elements.";
                    IsLoading = false;
                    RefreshUIValues();
                });
            }, ex =>
            {
                IsLoading = false;
                StatusText = "Error: " + ex.Message;
                AQMessageBox.ShowError(ex.Message);
            });
        }

        /// <summary>
        /// Reads the displayed material text again after a write. Only target rows are refreshed,
        /// since the write changes only targets; an empty value shows "&lt;None&gt;".
        /// </summary>
        private void RefreshUIValues()
        {
            foreach (var param in _targetParams)
            {
                param.MaterialName = param.Parameter.AsValueString() ?? "<None>";
            }
        }
        /// <summary>
        /// Replaces the source element and its rows; a missing category shows as "Unknown
        /// Category". Only the first row is checked here, and the others keep whatever IsChecked
        /// they arrive with. ItemCount becomes the row count, which PickSource prints in its
        /// status.
        /// </summary>
        private void LoadSourceSelection(Element sourceElement, List<MaterialParamItem> sourceParams)
        {
            _sourceElement = sourceElement;
            string elemTypeName = _sourceElement.Category?.Name ?? "Unknown Category";
            SourceInfo = $"{elemTypeName}: {_sourceElement.Name}";

            _sourceParams.Clear();
            foreach (var p in sourceParams)
            {
                _sourceParams.Add(p);
            }

            if (_sourceParams.Any())
            {
                _sourceParams[0].IsChecked = true;
            }

            ItemCount = _sourceParams.Count;
        }

        /// <summary>
        /// Builds target rows across all targets, keeping the first parameter found for each name.
        /// If two targets both have "Material", the row holds the first target's parameter, and
        /// RefreshUIValues reads only that one. Suggested checks are applied after the rows are
        /// filled.
        /// </summary>
        private void LoadTargetSelection(List<Element> targets)
        {
            _targetElements = targets;
            TargetInfo = $"Selected {_targetElements.Count} target elements";

            var uniqueNames = new HashSet<string>();
            _targetParams.Clear();
            foreach (var el in _targetElements)
            {
                foreach (var p in MatchMaterialEngine.GetMaterialParameters(el))
                {
                    if (uniqueNames.Add(p.Name))
                    {
                        _targetParams.Add(p);
                    }
                }
            }

            SuggestTargetSelection();
        }

        /// <summary>
        /// Only sets the flag, so repeated calls do nothing more.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
        }

    }

    public partial class MatchMaterialWindow : BaseAQWindow
    {
        public MatchMaterialWindow()
        {
            // Loads the window's XAML-defined content.
            InitializeComponent();
        }
    }
}
