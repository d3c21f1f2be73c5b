/*
 * Drives a Revit tool that writes a chosen waveform (sine, ramp, triangle, square, arch,
 * staircase, bell or random), ranging between a minimum and maximum, into one writable double
 * parameter of every instance of a single family type. The tracked type comes from the first
 * element of each new non-empty Revit selection. Reading instances and writing values run inside
 * RaiseRevit callbacks, and results return to the WPF thread through the window's Dispatcher. The
 * type, parameter and scope setters re-collect the table, while backing fields are assigned
 * directly wherever that refresh must not fire. Settings are loaded in the constructor and saved
 * in Dispose, which also detaches the selection handler.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeVel.WPF;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace FenbeVel
{
    /// <summary>Represents a Revit FamilyType for efficient UI binding.</summary>
    public class ParameterTypeItem
    {
        /// <summary>
        /// Name is always built as "Family : Type" when UpdateDataGridInternal creates the item,
        /// and ToString returns it for display.
        /// </summary>
        public string Name   { get; set; }
        public ElementId Id  { get; set; }
        public override string ToString() => Name;
    }

    /// <summary>Represents one element instance row in the data table.</summary>
    public class ElementRow
    {
        /// <summary>
        /// Id is the element id as text; CurrentValue is in the parameter's display unit, rounded
        /// to two decimals, or 0 when the element lacks the parameter.
        /// </summary>
        public string Id           { get; set; }
        public string Name         { get; set; }
        public string Category     { get; set; }
        public double CurrentValue { get; set; }
    }

    /// <summary>
    /// Holds the instance table, the waveform inputs and scope, and the Refresh and Apply commands
    /// that the waveform window binds to.
    /// </summary>
    public class ParameterWaveformViewModel : RevitViewModelBase, IDisposable
    {
        private UIDocument _uidoc;
        private Document _doc;
        private Window _window;
        private bool _isDisposed;

        #region Properties

        private int _activeTabIndex;
        public int ActiveTabIndex
        {
            get => _activeTabIndex;
            set => SetProperty(ref _activeTabIndex, value);
        }

        /// <summary>
        /// The constructor overwrites this default with the saved value. Changing the waveform
        /// updates the factor label and visibility, and it may also reset FactorValue.
        /// </summary>
        private string _selectedWaveform = "Sine Wave";
        public string SelectedWaveform
        {
            get => _selectedWaveform;
            set
            {
                if (SetProperty(ref _selectedWaveform, value))
                    UpdateWaveformVisibility();
            }
        }
        /// <summary>
        /// These strings are also the case labels in UpdateWaveformVisibility and WriteWaveform. An
        /// entry that matches no case falls to the default branch, which hides the factor and, when
        /// writing, produces random values.
        /// </summary>
        public List<string> Waveforms { get; } = new()
        {
            "Sine Wave",
            "Linear (Ramp)",
            "Triangle (Răng cưa)",
            "Square (Nhị phân)",
            "Parabolic (Curve)",
            "Staircase (Bậc Thang)",
            "Bell Curve (Gaussian)",
            "Random"
        };

        /// <summary>
        /// Expected to be "Selection", "Active View" or "Whole Project"; any other string leaves
        /// all three flags false and makes GetTargetElementsForApply search the whole project.
        /// </summary>
        private string _selectedScope = "Selection";
        public string SelectedScope
        {
            get => _selectedScope;
            set
            {
                if (SetProperty(ref _selectedScope, value))
                    UpdateScopeBooleans();
            }
        }

        private bool _isSelectionScope = true;
        public bool IsSelectionScope 
        { 
            get => _isSelectionScope; 
            // Radio-button style: only true acts, and false is ignored because checking another
            // option already changes SelectedScope, which recomputes all three flags.
            set { if (value) SelectedScope = "Selection"; } 
        }

        private bool _isActiveViewScope;
        public bool IsActiveViewScope 
        { 
            get => _isActiveViewScope; 
            set { if (value) SelectedScope = "Active View"; } 
        }

        private bool _isWholeProjectScope;
        public bool IsWholeProjectScope 
        { 
            get => _isWholeProjectScope; 
            set { if (value) SelectedScope = "Whole Project"; } 
        }

        /// <summary>
        /// The flag setters never store values, so this method recomputes the flags from
        /// SelectedScope and raises their changes itself. It then re-collects the table, which
        /// returns at once while no family type is tracked.
        /// </summary>
        private void UpdateScopeBooleans()
        {
            _isSelectionScope = SelectedScope == "Selection";
            _isActiveViewScope = SelectedScope == "Active View";
            _isWholeProjectScope = SelectedScope == "Whole Project";
            OnPropertyChanged(nameof(IsSelectionScope));
            OnPropertyChanged(nameof(IsActiveViewScope));
            OnPropertyChanged(nameof(IsWholeProjectScope));
            RefreshData();
        }

        private ParameterTypeItem _selectedFamilyType;
        public ParameterTypeItem SelectedFamilyType
        {
            get => _selectedFamilyType;
            // Setting a different type through this property re-collects rows;
            // UpdateDataGridInternal assigns the backing field instead, so its own update does not
            // start another collection.
            set { if (SetProperty(ref _selectedFamilyType, value)) RefreshData(); }
        }

        private ObservableCollection<string> _availableParameters = new();
        public ObservableCollection<string> AvailableParameters
        {
            get => _availableParameters;
            set => SetProperty(ref _availableParameters, value);
        }

        private string _selectedParameter;
        public string SelectedParameter
        {
            get => _selectedParameter;
            // A new parameter re-reads every row's CurrentValue for that parameter.
            set { if (SetProperty(ref _selectedParameter, value)) RefreshData(); }
        }

        private ObservableCollection<ElementRow> _elementData = new();
        public ObservableCollection<ElementRow> ElementData
        {
            get => _elementData;
            set => SetProperty(ref _elementData, value);
        }
        /// <summary>
        /// Min and Max are in the parameter's display unit, or in millimetres when WriteWaveform
        /// finds no unit for the parameter.
        /// </summary>
        private double _minValue = 100;
        public double MinValue
        {
            get => _minValue;
            set => SetProperty(ref _minValue, value);
        }

        private double _maxValue = 1000;
        public double MaxValue
        {
            get => _maxValue;
            set => SetProperty(ref _maxValue, value);
        }

        /// <summary>
        /// Meaning depends on the waveform: cycles for sine, triangle and square, the step count
        /// for staircase, and the spread for the bell curve; ramp and random ignore it.
        /// </summary>
        private double _factorValue = 1.0;
        public double FactorValue
        {
            get => _factorValue;
            set => SetProperty(ref _factorValue, value);
        }

        private string _factorLabel = "Cycles";
        public string FactorLabel
        {
            get => _factorLabel;
            set => SetProperty(ref _factorLabel, value);
        }

        private bool _isFactorVisible = true;
        public bool IsFactorVisible
        {
            get => _isFactorVisible;
            set => SetProperty(ref _isFactorVisible, value);
        }

        // Data Table & Commands
        public ICommand RefreshCommand { get; }
        public ICommand ApplyCommand   { get; }

        #endregion

        /// <summary>
        /// Initializes a new instance of the ParameterWaveformViewModel class.
        /// </summary>
        /// <param name="uidoc">The active Revit UI document.</param>
        /// <param name="window">The associated WPF window for dispatching UI updates.</param>
        public ParameterWaveformViewModel(UIDocument uidoc, Window window)
        {
            _uidoc = uidoc;
            _doc   = uidoc.Document;
            _window = window;

            RefreshCommand = new RelayCommand(() => RefreshData());
            // Apply is enabled only with rows in the table, a parameter chosen and no write in
            // progress. Rows always come from the whole project, not from the scope, so Apply can
            // be enabled while the scope holds no matching element.
            ApplyCommand   = new RelayCommand(ApplyWaveform, () => ElementData.Count > 0 && !string.IsNullOrEmpty(SelectedParameter) && !IsLoading);

            // Load settings
            var settings = AQSettingsManager.Load<ParameterWaveformSettings>(ParameterWaveformSettings.Key);
            // Saved values go straight into backing fields so no setter side effects run field by
            // field; the two calls below derive the scope flags and factor label once, and may
            // reset a saved factor (a staircase factor below 2 becomes 5).
            _activeTabIndex   = settings.ActiveTabIndex;
            _selectedWaveform = settings.SelectedWaveform;
            _selectedScope    = settings.SelectedScope;
            _minValue         = settings.MinValue;
            _maxValue         = settings.MaxValue;
            _factorValue      = settings.FactorValue;
            UpdateScopeBooleans();
            UpdateWaveformVisibility();

            // Subscribe to Revit events
            _uidoc.Application.SelectionChanged += OnSelectionChanged;
        }

        /// <summary>
        /// Handles selection change events and refreshes data if the Selection scope is active.
        /// </summary>
        /// <param name="sender">Event source.</param>
        /// <param name="e">Selection event arguments.</param>
        private void OnSelectionChanged(object sender, Autodesk.Revit.UI.Events.SelectionChangedEventArgs e)
        {
            if (_isDisposed) return;
            
            // Only a non-empty selection is handled, so clearing the selection keeps the last
            // type's table on screen.
            ICollection<ElementId> selectedIds = e.GetSelectedElements();
            if (selectedIds.Count == 0) return; // Do nothing if deselected entirely

            // The lookup and collection run in the Revit context; any exception is swallowed, so
            // an element whose type cannot be read leaves the previous table in place.
            RaiseRevit(app =>
            {
                try
                {
                    Document doc = app.ActiveUIDocument.Document;
                    // Only the first selected element decides the type; other selected elements,
                    // even of other types, do not affect it.
                    ElementId firstId = selectedIds.First();
                    Element element = doc.GetElement(firstId);
                    if (element == null) return;

                    ElementId typeId = element.GetTypeId();
                    // Elements without a type, and type ids that do not resolve to an ElementType,
                    // are skipped.
                    if (typeId == ElementId.InvalidElementId) return;
                    
                    // Prevent infinite loop if already tracking this type
                    if (SelectedFamilyType != null && SelectedFamilyType.Id == typeId) return;

                    ElementType type = doc.GetElement(typeId) as ElementType;
                    if (type == null) return;

                    // Display name in the "Family : Type" form, which UpdateDataGridInternal
                    // stores and RefreshData passes back on later refreshes.
                    string typeName = type.FamilyName + " : " + type.Name;
                    UpdateDataGridInternal(doc, typeId, typeName);
                }
                catch
                {
                    // Ignore errors during selection updates to prevent crashes
                }
            });
        }

        #region Data Preparation (Executing directly in Revit Context)

        /// <summary>
        /// Triggers a refresh of the element data based on the currently selected family type.
        /// </summary>
        private void RefreshData()
        {
            // Until a selection has set a type there is nothing to collect, so calls from the
            // constructor and early scope or parameter changes do nothing.
            if (SelectedFamilyType == null) return;

            RaiseRevit(app =>
            {
                // SelectedFamilyType is read when the callback runs, not when RefreshData is
                // called, so a type set in between is the one collected.
                UpdateDataGridInternal(app.ActiveUIDocument.Document, SelectedFamilyType.Id, SelectedFamilyType.Name);
            });
        }

        /// <summary>
        /// Lists every instance of the type with the target parameter's value in its own unit, and
        /// the writable double parameters of the first instance.
        /// </summary>
        internal static (List<string> ParamNames, List<ElementRow> Rows) CollectRows(Document doc, ElementId typeId, string target)
        {
            // Whole-document search, not limited by scope: every non-type element whose type id
            // matches; this order is the order the rows appear in.
            List<Element> targets = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .Where(x => x.GetTypeId() == typeId)
                .ToList();

            List<string> paramNames = new();
            if (targets.Count > 0)
            {
                // Names come from the first instance only, so a parameter present on other
                // instances but not on this one is not offered; only writable doubles are listed,
                // sorted by name.
                paramNames = targets.First().Parameters.Cast<Parameter>()
                    .Where(p => p.StorageType == StorageType.Double && !p.IsReadOnly)
                    .Select(p => p.Definition.Name)
                    .OrderBy(n => n)
                    .ToList();
            }

            List<ElementRow> rows = new();
            foreach (var e in targets)
            {
                double currentVal = 0;
                // An empty or missing target leaves the value at 0. Otherwise the internal value
                // is converted to the parameter's own unit, so an internal length of 3.28084 feet
                // shows as 1000 on a millimetre parameter.
                if (!string.IsNullOrEmpty(target))
                {
                    Parameter p = e.LookupParameter(target);
                    if (p != null)
                        currentVal = UnitUtils.ConvertFromInternalUnits(p.AsDouble(), p.GetUnitTypeId());
                }
                // Rounding applies to the displayed value only; WriteWaveform never reads these
                // rows.
                rows.Add(new ElementRow
                {
                    Id           = e.Id.ToString(),
                    Name         = e.Name,
                    Category     = e.Category?.Name ?? "None",
                    CurrentValue = Math.Round(currentVal, 2)
                });
            }

            return (paramNames, rows);
        }

        /// <summary>
        /// Executes in Revit context. Collects elements matching typeId and maps to ElementRow.
        /// </summary>
        private void UpdateDataGridInternal(Document doc, ElementId typeId, string typeName)
        {
            // Capture UI state on UI thread before Revit thread processing if needed, 
            // but SelectedParameter is a string so we can read it anytime.
            var (paramNames, rows) = CollectRows(doc, typeId, this.SelectedParameter);

            // Marshal back to UI thread
            _window.Dispatcher.Invoke(() =>
            {
                // Update view fields without triggering infinite RefreshData loops
                _selectedFamilyType = new ParameterTypeItem { Name = typeName, Id = typeId };
                // Raised by hand because the setter was bypassed above.
                OnPropertyChanged(nameof(SelectedFamilyType));

                // The list is replaced only when the names or their order differ from the current
                // ones.
                if (!paramNames.SequenceEqual(AvailableParameters))
                    AvailableParameters = new ObservableCollection<string>(paramNames);

                // When the current parameter is absent for this type, "Length" is preferred,
                // otherwise the alphabetically first name. With an empty list the old name stays,
                // and rows read as 0 wherever it is missing.
                if (!paramNames.Contains(_selectedParameter) && paramNames.Count > 0)
                {
                    _selectedParameter = paramNames.Contains("Length")
                        ? "Length"
                        : paramNames.First();
                    OnPropertyChanged(nameof(SelectedParameter));
                    // Rows were read with the previous parameter, so they are collected again.
                    RefreshData();
                }

                // These rows were read with the parameter that was current when collection began;
                // if it was just replaced above, the refresh started there supplies the corrected
                // rows.
                ElementData = new ObservableCollection<ElementRow>(rows);
                ItemCount = rows.Count;
                StatusText = $"Showing {rows.Count} instances of '{typeName}'.";
            });
        }

        /// <summary>
        /// Resolves the elements to write from the current scope. Selection uses the current Revit
        /// selection, and an empty selection yields nothing; Active View uses the elements the view
        /// collects; anything else covers the whole project. Only instances of the tracked type are
        /// kept, and the returned order sets each element's position along the wave.
        /// </summary>
        private List<Element> GetTargetElementsForApply(UIApplication uiapp)
        {
            if (SelectedFamilyType == null) return new List<Element>();
            Document doc = uiapp.ActiveUIDocument.Document;

            FilteredElementCollector collector;

            if (SelectedScope == "Selection")
            {
                var ids = uiapp.ActiveUIDocument.Selection.GetElementIds();
                if (ids.Count == 0) return new List<Element>();
                collector = new FilteredElementCollector(doc, ids);
            }
            else if (SelectedScope == "Active View")
            {
                collector = new FilteredElementCollector(doc, doc.ActiveView.Id);
            }
            else
            {
                collector = new FilteredElementCollector(doc);
            }

            return collector.WhereElementIsNotElementType()
                            .Where(x => x.GetTypeId() == SelectedFamilyType.Id)
                            .ToList();
        }

        #endregion

        private void UpdateWaveformVisibility()
        {
            switch (SelectedWaveform)
            {
                case "Sine Wave":
                case "Triangle (Răng cưa)":
                case "Square (Nhị phân)":
                    IsFactorVisible = true;
                    FactorLabel = "Cycles";
                    break;
                // Staircase needs at least two steps to climb, so a factor below 2 is reset to 5.
                case "Staircase (Bậc Thang)":
                    IsFactorVisible = true;
                    FactorLabel = "Steps";
                    if (FactorValue < 2) FactorValue = 5;
                    break;
                // A spread above 10 is pulled back to 2 when switching to the bell curve.
                case "Bell Curve (Gaussian)":
                    IsFactorVisible = true;
                    FactorLabel = "Spread";
                    if (FactorValue > 10) FactorValue = 2.0;
                    break;
                // Ramp, random and unrecognised names hide the factor, and WriteWaveform does not
                // use it for them.
                case "Linear (Ramp)":
                case "Random":
                default:
                    IsFactorVisible = false;
                    FactorLabel = "N/A";
                    break;
            }
        }

        #region Write Operation

        /// <summary>
        /// Triggers a batch waveform transaction in the Revit context.
        /// </summary>
        private void ApplyWaveform()
        {
            // Checked on the UI thread before anything is queued; equal Min and Max are allowed
            // and write one constant value.
            if (MinValue > MaxValue)
            {
                System.Windows.MessageBox.Show("Min value cannot be greater than Max value.", "Validation Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // IsLoading disables ApplyCommand until one of the three completion paths below clears
            // it.
            IsLoading = true;
            ProgressValue = 0;
            StatusText = "⏳ Applying waveform...";

            RaiseRevit(app =>
            {
                try
                {
                    Document doc = app.ActiveUIDocument.Document;
                    List<Element> targetElements = GetTargetElementsForApply(app);

                    // The scope is resolved here, in the Revit context. An empty result, such as
                    // Selection scope with nothing selected, ends the run with a warning and opens
                    // no transaction.
                    if (targetElements.Count == 0 || string.IsNullOrEmpty(SelectedParameter))
                    {
                        _window.Dispatcher.Invoke(() => { 
                            IsLoading = false; 
                            StatusText = "⚠ No matching elements found in scope."; 
                        });
                        return;
                    }

                    // Inputs are copied once so the whole write uses one consistent set; a NaN or
                    // infinite factor is replaced by 1.
                    var targetParam = SelectedParameter;
                    var waveform    = SelectedWaveform;
                    var min         = MinValue;
                    var max         = MaxValue;
                    var factor      = FactorValue;
                    if (double.IsNaN(factor) || double.IsInfinity(factor)) factor = 1.0;
                    
                    var (successfulCount, skippedCount) = WriteWaveform(doc, targetElements, targetParam, waveform, min, max, factor, pct =>
                    {
                        // BeginInvoke posts each progress update without making the write loop
                        // wait for the UI thread.
                        _window.Dispatcher.BeginInvoke(DispatcherPriority.Render,
                            new Action(() => ProgressValue = pct));
                    });

                    // Invoke waits for the UI update. RefreshData re-reads the written values into
                    // the table, and the status shows the written count, the skipped count and the
                    // waveform name.
                    _window.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        RefreshData();
                        ProgressValue = 0;
                        StatusText = $"✓ {successfulCount} | ⊘ {skippedCount} — {waveform}";
                    });
                }
                catch (Exception ex)
                {
                    // Any exception from the scope lookup or the transaction ends up as status
                    // text; ProgressValue is not reset on this path.
                    _window.Dispatcher.Invoke(() => 
                    { 
                        IsLoading = false; 
                        StatusText = $"❌ Error: {ex.Message}";
                    });
                }
            });
        }

        /// <summary>
        /// Writes the waveform into one double parameter of the targets, spread over their order,
        /// in one transaction; returns how many were written and skipped. report gets the progress
        /// in percent.
        /// </summary>
        internal static (int Written, int Skipped) WriteWaveform(Document doc, List<Element> targetElements, string targetParam,
            string waveform, double min, double max, double factor, Action<double> report)
        {
            int count     = targetElements.Count;
            // Used only by the default branch, so random values are drawn fresh on every run.
            Random random = new Random();
            
            // One unit converts every computed value: the unit of the first target that has the
            // parameter, or millimetres when no target has it or its unit id is empty.
            ForgeTypeId unitTypeId = UnitTypeId.Millimeters;
            
            var firstMatched = targetElements.FirstOrDefault(e => e.LookupParameter(targetParam) != null);
            if (firstMatched != null)
            {
                var checkP = firstMatched.LookupParameter(targetParam);
                if (checkP != null)
                {
                    ForgeTypeId pUnit = checkP.GetUnitTypeId();
                    if (pUnit != null && !pUnit.Empty()) unitTypeId = pUnit;
                }
            }
            
            int successfulCount = 0;
            int skippedCount    = 0;

            // Step is called exactly once per element, whether it is written or skipped, so the
            // reporter always reaches count.
            var reporter = new AQProgressReporter(count, 50, report);

            using (Transaction t = new Transaction(doc, "FenbeVel — Apply Waveform"))
            {
                // Failure handling is set before Start, so warnings raised by the writes go to the
                // join failure preprocessor.
                var options = t.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(new AQJoinFailurePreprocessor(rollbackWarnings: false));
                options.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(options);

                t.Start();

                for (int i = 0; i < count; i++)
                {
                    Element e = targetElements[i];
                    Parameter p = e.LookupParameter(targetParam);

                    // Skipped elements still keep their index i, so a gap does not shift the wave
                    // for the elements after it.
                    if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double)
                    {
                        skippedCount++;
                        reporter.Step();
                        continue;
                    }

                    // Calculate position in [0, 1]
                    double t_norm = count == 1 ? 0 : (double)i / (count - 1);
                    double val = 0;

                    switch (waveform)
                    {
                        case "Sine Wave":
                            // Sine is scaled from [-1, 1] to [min, max], with factor as full
                            // cycles. For min 100, max 1000 and factor 1: t 0 gives 550, t 0.25
                            // gives 1000 and t 0.75 gives 100.
                            val = min + ((Math.Sin(t_norm * 2 * Math.PI * factor) + 1) / 2.0) * (max - min);
                            break;

                        case "Linear (Ramp)":
                            val = min + t_norm * (max - min);
                            break;

                        case "Triangle (Răng cưa)":
                            // Rises over one half cycle and falls over the next. With factor 1, t
                            // 0.5 gives tri 1 and so max; t 0.75 gives 1.5, folded to 0.5, so 550.
                            double tri = (factor * 2 * t_norm) % 2;
                            val = min + (tri > 1 ? 2 - tri : tri) * (max - min);
                            break;

                        case "Square (Nhị phân)":
                            // The first half of each cycle writes max and the second half writes
                            // min. With factor 1, t 1 gives 1 % 1 = 0, so the last element gets
                            // max.
                            val = min + ((factor * t_norm) % 1 < 0.5 ? 1.0 : 0.0) * (max - min);
                            break;

                        case "Staircase (Bậc Thang)":
                            // Factor rounds to the step count (2.4 gives 2, with a floor of 1).
                            // With 5 steps over 11 elements, t 0.5 gives floor(2.5) = 2, and 2/4 =
                            // 0.5, so 550; t 0.9 and t 1 both reach level 1 (the latter clamped
                            // from 1.25).
                            int steps = Math.Max(1, (int)Math.Round(factor));
                            double stepPos = Math.Min(1.0, Math.Floor(t_norm * steps) / (steps > 1 ? (steps - 1) : 1));
                            val = min + stepPos * (max - min);
                            break;

                        case "Bell Curve (Gaussian)":
                            // Mean at 0.5, factor controls the spread (larger = narrower peak)
                            double center = t_norm * 2 - 1; // [-1, 1]
                            // Factor has a floor of 0.1. With factor 2 the ends (center ±1) get
                            // exp(-2) ≈ 0.135, about 222 for a range of 100 to 1000, and the
                            // middle gets max.
                            double curve = Math.Exp(-(center * center) * Math.Max(0.1, factor));
                            val = min + curve * (max - min);
                            break;

                        case "Parabolic (Curve)":
                            // Arch, as the preview draws it: min at both ends, max at the middle.
                            double parabola = Math.Max(0, 1 - 4 * Math.Pow(t_norm - 0.5, 2));
                            // t 0.25 gives 1 - 4 × 0.0625 = 0.75, so 775 for a range of 100 to
                            // 1000; values are clamped at 0.
                            val = min + parabola * (max - min);
                            break;

                        default: // Random
                            // Uniform in [min, max), independent of both position and factor.
                            val = min + (random.NextDouble() * (max - min));
                            break;
                    }

                    try
                    {
                        // val is in unitTypeId and is converted to Revit internal units. A failed
                        // Set is logged and counted as skipped, while the loop and the transaction
                        // continue.
                        p.Set(UnitUtils.ConvertToInternalUnits(val, unitTypeId));
                        successfulCount++;
                    }
                    catch (Exception ex)
                    {
                        AQLogger.ErrorSilent("ParameterWaveform.Set failed", ex);
                        skippedCount++;
                    }
                    reporter.Step();
                }

                // A single commit covers every element, so the whole batch is one undo step.
                t.Commit();
            }

            reporter.Complete();

            return (successfulCount, skippedCount);
        }
        #endregion
        #region IDisposable

        /// <summary>
        /// Releases resources and saves settings.
        /// </summary>
        public void Dispose()
        {
            // A second call does nothing, and both steps swallow exceptions. The saved values are
            // the current ones, including any factor reset by UpdateWaveformVisibility.
            if (_isDisposed) return;
            _isDisposed = true;
            try { _uidoc.Application.SelectionChanged -= OnSelectionChanged; } catch { }

            try
            {
                var settings = new ParameterWaveformSettings
                {
                    ActiveTabIndex  = ActiveTabIndex,
                    SelectedWaveform = SelectedWaveform,
                    SelectedScope = SelectedScope,
                    MinValue        = MinValue,
                    MaxValue        = MaxValue,
                    FactorValue     = FactorValue
                };
                AQSettingsManager.Save(ParameterWaveformSettings.Key, settings);
            }
            catch { }
        }

        #endregion
    }
}
