/*
 * Repositions selected point-based family instances along a chain of selected curves. The Edit tab
 * shapes them into a waveform in plan, and the Elevation tab writes a length parameter so they
 * trace a wave in height. The constructor, every Revit selection change and the refresh command
 * all run OnSelectionChanged. It sorts the selection into path curves and editable instances,
 * chains the curves into a CompositePath, records baseline rotations and refreshes the level and
 * parameter lists. Each execute command validates its inputs and then passes a transaction
 * callback to RaiseRevit. Settings are loaded in the constructor and saved on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// Implements IDisposable so that the SelectionChanged subscription made in the constructor is
    /// removed and the settings are saved once the view model is no longer used.
    /// </summary>
    public class SupperSmartArrayViewModel : RevitViewModelBase, IDisposable
    {
        /// <summary>
        /// Millimetres per foot. Revit lengths are in feet, so millimetre inputs are divided by
        /// this and feet are multiplied by it for display; 1000 mm becomes about 3.281 ft.
        /// </summary>
        private const double FtToMm = 304.8;
        private readonly UIDocument _uidoc;
        /// <summary>
        /// Read through the UIDocument on each use rather than stored separately.
        /// </summary>
        private Document _doc => _uidoc.Document;
        private readonly SupperSmartArrayWindow _window;
        /// <summary>
        /// The chained path built from the selected curves. It is null when no curves are selected
        /// or they do not join, which makes IsPathValid false and disables both commands.
        /// </summary>
        private CompositePath _path;
        /// <summary>
        /// The selected curve elements. They are kept even when chaining fails, so PathName can
        /// still report how many were picked.
        /// </summary>
        private readonly List<CurveElement> _pathElements = new();
        /// <summary>
        /// Ids of the selected family instances that have a point location; both tabs act on these.
        /// </summary>
        private List<ElementId> _editElements = new();
        private bool _pathDisconnected;
        /// <summary>
        /// Set while a transaction runs. OnSelectionChanged returns at once while it is true, so
        /// selection events raised by moves, copies and SetElementIds do not rebuild state in the
        /// middle of a run.
        /// </summary>
        private bool _isPicking;
        /// <summary>
        /// Number of selected family instances whose location is not a point; EditElementsText
        /// reports it.
        /// </summary>
        private int _unsupportedSelectionCount;

        // ═══ TAB STATE ═══
        private int _selectedTabIndex;
        /// <summary>
        /// Changing the tab recalculates ItemCount, because tab index 1 counts only the selected
        /// elements while the other tabs apply the Edit array settings.
        /// </summary>
        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set { _selectedTabIndex = value; OnPropertyChanged(nameof(SelectedTabIndex)); RecalcItemCount(); }
        }

        // ═══ EDIT TAB: ARRAY SETTINGS ═══
        private bool _editIsFixedMode = true;
        /// <summary>
        /// Spacing along the path in millimetres; used only when EditIsFixedMode is false.
        /// </summary>
        private double _editSpacingValue = 1000.0; // mm
        private int _editTargetCount = 10;
        private bool _editIsCopyFill = false;

        // ═══ ELEVATION TAB: LEVEL & PARAM ═══
        private LevelOption _selectedLevel;
        /// <summary>
        /// Preferred parameter name. RefreshLevelsAndParams replaces it when the first selected
        /// element offers no writable length parameter with this name.
        /// </summary>
        private string _selectedElevParam = "Elevation from Level";
        /// <summary>
        /// True spreads the elevation wave by each element's rank along the path; false uses its
        /// arc-length position along the path.
        /// </summary>
        private bool _elevByIndex = true;

        // ═══ BASELINE ROTATIONS ═══
        private readonly Dictionary<ElementId, double> _baselineRotations = new();

        /// <summary>
        /// Waveform, offset, flip and rotation settings for the plan reshape; Elev holds the same
        /// kind of settings for the height wave.
        /// </summary>
        public WaveformTabVM Edit { get; } = new WaveformTabVM();
        public WaveformTabVM Elev { get; } = new WaveformTabVM();

        public ObservableCollection<LevelOption> LevelOptions { get; } = new();
        public ObservableCollection<string> ElevParamOptions { get; } = new();
        public IReadOnlyList<string> WaveformOptions { get; } = AQWaveformCalculator.WaveformTypes;
        /// <summary>
        /// ApplyRotation picks its branch by substrings of these entries (Element Origin, Internal,
        /// Survey, Baseline, Waveform, Pháp tuyến), so editing the text of an entry changes which
        /// branch runs.
        /// </summary>
        public ObservableCollection<string> RotationModes { get; } = new() {
            "Element Origin (Xoay tương đối)",
            "Internal Origin (Theo Project North)",
            "Survey Point (Theo True North)",
            "Parallel to Baseline (Tiếp tuyến đường dẫn)",
            "Perpendicular to Baseline (Pháp tuyến đường dẫn)",
            "Parallel to Waveform (Tiếp tuyến đường sóng)",
            "Perpendicular to Waveform (Pháp tuyến đường sóng)"
        };

        // ═══ PROPERTIES ═══
        public bool EditIsFixedMode
        {
            get => _editIsFixedMode;
            // EditIsSpacingMode is the inverse view of the same field, so it is raised too; this
            // lets two radio buttons bind to one flag.
            set { _editIsFixedMode = value; OnPropertyChanged(nameof(EditIsFixedMode)); OnPropertyChanged(nameof(EditIsSpacingMode)); RecalcItemCount(); }
        }
        public bool EditIsSpacingMode
        {
            get => !_editIsFixedMode;
            // Routes through EditIsFixedMode so the recount and both notifications run.
            set { EditIsFixedMode = !value; OnPropertyChanged(nameof(EditIsSpacingMode)); }
        }
        public double EditSpacingValue
        {
            get => _editSpacingValue;
            set { _editSpacingValue = value; OnPropertyChanged(nameof(EditSpacingValue)); RecalcItemCount(); }
        }
        public int EditTargetCount
        {
            get => _editTargetCount;
            set { _editTargetCount = value; OnPropertyChanged(nameof(EditTargetCount)); RecalcItemCount(); }
        }
        public bool EditIsCopyFill
        {
            get => _editIsCopyFill;
            // EditIsMoveOnly mirrors this flag, and copy-fill changes how ItemCount is computed,
            // so both are refreshed.
            set { _editIsCopyFill = value; OnPropertyChanged(nameof(EditIsCopyFill)); OnPropertyChanged(nameof(EditIsMoveOnly)); RecalcItemCount(); }
        }
        public bool EditIsMoveOnly
        {
            get => !_editIsCopyFill;
            set { EditIsCopyFill = !value; OnPropertyChanged(nameof(EditIsMoveOnly)); }
        }

        public LevelOption SelectedLevel
        {
            get => _selectedLevel;
            // CanExecuteElev depends on a level being chosen, so it is raised with every change.
            set { _selectedLevel = value; OnPropertyChanged(nameof(SelectedLevel)); OnPropertyChanged(nameof(CanExecuteElev)); }
        }
        public string SelectedElevParam
        {
            get => _selectedElevParam;
            set { _selectedElevParam = value; OnPropertyChanged(nameof(SelectedElevParam)); OnPropertyChanged(nameof(CanExecuteElev)); }
        }
        public bool ElevByIndex
        {
            get => _elevByIndex;
            // Raises the inverse property as well, so paired radio buttons stay in step.
            set { _elevByIndex = value; OnPropertyChanged(nameof(ElevByIndex)); OnPropertyChanged(nameof(ElevByPosition)); }
        }
        public bool ElevByPosition
        {
            get => !_elevByIndex;
            set { ElevByIndex = !value; OnPropertyChanged(nameof(ElevByPosition)); }
        }

        /// <summary>
        /// Computes the count that both commands check. On tab 1 and in move-only mode it is the
        /// number of selected instances. In copy-fill fixed mode it is EditTargetCount. In
        /// copy-fill spacing mode it is floor(path mm / spacing) + 1, so a 10000 mm path at 1000 mm
        /// spacing gives 11. Spacing of 10 mm or less, or no path, gives 0, which disables Edit.
        /// </summary>
        private void RecalcItemCount()
        {
            int c;
            if (SelectedTabIndex == 1) c = _editElements.Count;
            else
            {
                if (EditIsMoveOnly) c = _editElements.Count;
                else
                {
                    c = EditIsFixedMode
                        ? EditTargetCount
                        : (_path != null && EditSpacingValue > 10
                            ? (int)((_path.Length * FtToMm) / EditSpacingValue) + 1
                            : 0);
                }
            }
            // Both CanExecute properties depend on ItemCount, so they are re-raised after it
            // changes.
            ItemCount = c;
            OnPropertyChanged(nameof(CanExecuteEdit));
            OnPropertyChanged(nameof(CanExecuteElev));
        }

        /// <summary>
        /// Shows None when no curves are selected, a NOT connected warning when chaining failed,
        /// the element's name for a single curve, and otherwise a count of connected lines.
        /// </summary>
        public string PathName => _pathElements.Count == 0
            ? "None" : _pathDisconnected ? $"{_pathElements.Count} lines (NOT connected)"
            : _pathElements.Count == 1 ? _pathElements[0].Name : $"{_pathElements.Count} connected lines";
        /// <summary>
        /// The length is rounded to whole millimetres. When chaining failed, the disconnection
        /// message takes its place.
        /// </summary>
        public string PathLengthText => _path != null
            ? $"Path Length: {Math.Round(_path.Length * FtToMm, 0)} mm"
            : _pathDisconnected ? "Selected lines are not connected end-to-end." : "";
        public string EditElementsText
        {
            get
            {
                if (!_editElements.Any())
                    return "0 elements selected";

                // Only the first element's name is looked up. GetElement may return null for it,
                // which the null-conditional accesses below allow for.
                var first = _doc.GetElement(_editElements.First());
                string skipped = _unsupportedSelectionCount > 0
                    ? $" | skipped {_unsupportedSelectionCount} unsupported"
                    : "";
                return _editElements.Count == 1
                    ? (first?.Name ?? "1 element selected") + skipped
                    : $"{first?.Name} (+{_editElements.Count - 1} more){skipped}";
            }
        }
        /// <summary>
        /// A path of 0.001 ft or less counts as invalid, which keeps later divisions by the total
        /// length away from zero.
        /// </summary>
        public bool IsPathValid => _path != null && _path.Length > 0.001;
        public bool IsEditValid => _editElements.Any();
        /// <summary>
        /// SetBusy sets IsLoading for the length of a run, so both commands stay disabled until it
        /// ends.
        /// </summary>
        public bool CanExecuteEdit => IsEditValid && IsPathValid && ItemCount > 0 && !IsLoading;
        /// <summary>
        /// Unlike Edit, this also needs a datum level and a parameter name.
        /// </summary>
        public bool CanExecuteElev => IsEditValid && IsPathValid && SelectedLevel != null && !string.IsNullOrEmpty(SelectedElevParam) && ItemCount > 0 && !IsLoading;

        public ICommand ExecuteEditCommand { get; }
        public ICommand ExecuteElevCommand { get; }
        public ICommand RefreshCommand { get; }

        public SupperSmartArrayViewModel(UIDocument uidoc, SupperSmartArrayWindow window)
        {
            _uidoc = uidoc;
            _window = window;
            // The CanExecute lambdas read the properties each time WPF queries them, so they
            // follow whatever state was current when InvalidateRequerySuggested was called.
            ExecuteEditCommand = new RelayCommand(ExecuteEdit, () => CanExecuteEdit);
            ExecuteElevCommand = new RelayCommand(ExecuteElevation, () => CanExecuteElev);

            RefreshCommand = new RelayCommand(ManualRefresh);

            // Settings go into the backing fields before the event subscription and the first
            // refresh. That way the saved level uid and parameter name are already present when
            // RefreshLevelsAndParams first runs.
            SupperSmartArraySettings s = AQSettingsManager.Load<SupperSmartArraySettings>("SupperSmartArray");

            ApplySettings(s);
            // This subscription is removed only in Dispose.
            _uidoc.Application.SelectionChanged += OnSelectionChangedHandler;

            // Seed path/level/counter state from any pre-existing Revit selection.

            ManualRefresh();
        }

        /// <summary>
        /// The Revit event and RefreshCommand both lead to the same rebuild.
        /// </summary>
        private void OnSelectionChangedHandler(object sender, SelectionChangedEventArgs e) => OnSelectionChanged();
        private void ManualRefresh() => OnSelectionChanged();

        /// <summary>
        /// Rebuilds the cached path, path elements, level options, and parameter
        /// options from the current Revit selection. Called on every
        /// SelectionChanged event, on refresh, and on construction.
        /// </summary>
        private void OnSelectionChanged()
        {
            // Ignored during a run. ExecuteEdit calls this method again from its finally block
            // after clearing _isPicking.
            if (_isPicking) return;
            var sel = _uidoc.Selection.GetElementIds();

            // All derived state is reset first, so nothing from the previous selection survives an
            // empty or changed selection.
            _editElements.Clear();
            _pathElements.Clear();
            _path = null;
            _pathDisconnected = false;
            _unsupportedSelectionCount = 0;

            var pathCurves = new List<Curve>();

            foreach (var id in sel)
            {
                var el = _doc.GetElement(id);
                // Only bound curves join the path. Unbound curves, and elements that are neither
                // curves nor family instances, are ignored without being counted.
                if (el is CurveElement ce)
                {
                    var c = ce.GeometryCurve;
                    if (c != null && c.IsBound)
                    {
                        _pathElements.Add(ce);
                        pathCurves.Add(c);
                    }
                }
                else if (el is FamilyInstance fi)
                {
                    // Only instances with a LocationPoint can be moved by setting Point, so any
                    // other instance is counted as unsupported.
                    if (fi.Location is LocationPoint) _editElements.Add(id);
                    else _unsupportedSelectionCount++;
                }
            }

            if (pathCurves.Count > 0)
            {
                // A null result from TryChain means the curves could not be joined end to end, and
                // that null is what marks the path as disconnected.
                _path = CompositePath.TryChain(pathCurves);
                _pathDisconnected = _path == null;
            }

            // Runs after _editElements is rebuilt, so baselines are dropped or captured for the
            // new set.
            SyncBaselineRotations();

            RefreshLevelsAndParams();
            SelectedCount = _editElements.Count;

            OnPropertyChanged(nameof(PathName));
            OnPropertyChanged(nameof(PathLengthText));
            OnPropertyChanged(nameof(EditElementsText));
            OnPropertyChanged(nameof(IsPathValid));
            OnPropertyChanged(nameof(IsEditValid));
            OnPropertyChanged(nameof(CanExecuteEdit));
            OnPropertyChanged(nameof(CanExecuteElev));
            RecalcItemCount();
            // Asks WPF to re-evaluate CanExecute on the RelayCommands now that the inputs have
            // changed.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Rebuilds LevelOptions and ElevParamOptions only when their contents differ, so combo
        /// boxes keep their item objects across selection changes that leave levels and parameters
        /// unchanged.
        /// </summary>
        private void RefreshLevelsAndParams()
        {
            // Levels are sorted by elevation, and each display name carries the elevation rounded
            // to whole millimetres.
            var levels = new FilteredElementCollector(_doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .Select(l => new LevelOption
                {
                    Name = $"{l.Name} ({Math.Round(l.Elevation * FtToMm, 0)} mm)",
                    Id = l.Id,
                    ElevationFt = l.Elevation,
                    UniqueId = l.UniqueId
                })
                .ToList();

            // Comparing uid plus display name catches levels that were added, removed, renamed or
            // reordered. Because the name includes the elevation, a level that moved up or down
            // also triggers a rebuild.
            if (!levels.Select(o => o.UniqueId + o.Name).SequenceEqual(LevelOptions.Select(o => o.UniqueId + o.Name)))
            {
                // The current choice, or the saved uid on the first load, is found again by uid in
                // the new list. It becomes null if that level no longer exists.
                string keepUid = _selectedLevel?.UniqueId ?? _restoreLevelUniqueId;
                LevelOptions.Clear();
                foreach (var l in levels) LevelOptions.Add(l);
                _selectedLevel = LevelOptions.FirstOrDefault(o => o.UniqueId == keepUid);
                OnPropertyChanged(nameof(SelectedLevel));
            }

            // Parameter candidates come from the first selected element that still exists. With
            // nothing selected, the list becomes empty.
            var first = _editElements.Select(id => _doc.GetElement(id)).FirstOrDefault(e => e != null);
            // Only writable double parameters whose data type is length are offered, since
            // ExecuteElevation writes a length in feet with Set(double). Distinct collapses
            // parameters that share a name.
            var paramNames = first?.Parameters.Cast<Parameter>()
                .Where(p => p.StorageType == StorageType.Double && !p.IsReadOnly && IsLengthParam(p))
                .Select(p => p.Definition.Name)
                .Distinct()
                .OrderBy(n => n)
                .ToList() ?? new List<string>();

            if (!paramNames.SequenceEqual(ElevParamOptions))
            {
                ElevParamOptions.Clear();
                foreach (var n in paramNames) ElevParamOptions.Add(n);
            }

            // If the chosen parameter is not offered, the selection falls back to Elevation from
            // Level when present, otherwise to the first name, otherwise to an empty string, which
            // disables the Elevation command.
            if (!ElevParamOptions.Contains(_selectedElevParam))
            {
                _selectedElevParam = ElevParamOptions.Contains("Elevation from Level")
                    ? "Elevation from Level"
                    : ElevParamOptions.FirstOrDefault() ?? "";
                OnPropertyChanged(nameof(SelectedElevParam));
            }

            // When no level is chosen, tries the saved uid first and then the level of the first
            // selected element.
            if (_selectedLevel == null)
            {
                if (!string.IsNullOrEmpty(_restoreLevelUniqueId))
                    _selectedLevel = LevelOptions.FirstOrDefault(o => o.UniqueId == _restoreLevelUniqueId);
                if (_selectedLevel == null && first != null && first.LevelId != ElementId.InvalidElementId)
                    _selectedLevel = LevelOptions.FirstOrDefault(o => o.Id == first.LevelId);
                if (_selectedLevel != null) OnPropertyChanged(nameof(SelectedLevel));
            }

            OnPropertyChanged(nameof(CanExecuteElev));
        }

        /// <summary>
        /// True when <paramref name="p"/> is a ForgeTypeId-based length/dimension
        /// parameter (e.g. "Dimension Length", "Offset from Host", "Elevation from
        /// Level").
        /// </summary>
        private static bool IsLengthParam(Parameter p)
        {
            // Any exception while reading the data type is treated as not being a length.
            try
            {
                ForgeTypeId t = p.Definition.GetDataType();
                return t != null && t == SpecTypeId.Length;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps <see cref="_baselineRotations"/> aligned with <see cref="_editElements"/>:
        /// drops baselines for elements no longer selected, and captures a baseline for
        /// any newly seen element.
        /// </summary>
        private void SyncBaselineRotations()
        {
            // The HashSet makes each membership test constant time. The keys to drop are copied
            // with ToList first, because a Dictionary cannot be changed while it is being
            // enumerated.
            var current = new HashSet<ElementId>(_editElements);

            foreach (var key in _baselineRotations.Keys.Where(k => !current.Contains(k)).ToList())
                _baselineRotations.Remove(key);

            foreach (var id in _editElements)
            {
                // An existing baseline is never overwritten, so the rotation captured when an
                // element was first seen stays its reference for as long as it remains selected.
                if (_baselineRotations.ContainsKey(id)) continue;
                if (_doc.GetElement(id)?.Location is LocationPoint lp)
                    _baselineRotations[id] = lp.Rotation;
            }
        }
        /// <summary>
        /// Toggles IsLoading, re-raises both CanExecute properties and asks WPF to requery, so the
        /// buttons grey out for the length of a run and come back afterwards.
        /// </summary>
        private void SetBusy(bool value)
        {
            IsLoading = value;
            OnPropertyChanged(nameof(CanExecuteEdit));
            OnPropertyChanged(nameof(CanExecuteElev));
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>True when <paramref name="value"/> is a real, finite number
        /// (i.e. not <see cref="double.NaN"/>, <see cref="double.PositiveInfinity"/>,
        /// or <see cref="double.NegativeInfinity"/>). Used by the Edit / Elev
        /// validators to reject poisoned offsets/factors before they hit a
        /// transaction.</summary>
        private static bool IsFinite(double value)
            => !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// Checks one tab's numbers before any transaction opens and returns the first problem as a
        /// message prefixed with the tab name. A factor must be positive only for waveforms that
        /// use a factor, and Random is exempt from that rule. For example, a factor of 0 on such a
        /// waveform gives "Edit: &lt;factor label&gt; must be greater than 0.".
        /// </summary>
        private bool ValidateWaveformTab(WaveformTabVM tab, string prefix, out string message)
        {
            if (!IsFinite(tab.MinOffset) || !IsFinite(tab.MaxOffset) || !IsFinite(tab.BaseOffset))
            {
                message = prefix + ": offset must be a valid number.";
                return false;
            }
            if (!IsFinite(tab.FactorValue))
            {
                message = prefix + ": factor must be a valid number.";
                return false;
            }
            if (AQWaveformCalculator.HasFactor(tab.SelectedWaveform)
                && tab.SelectedWaveform != "Random"
                && tab.FactorValue <= 0)
            {
                message = prefix + ": " + tab.FactorLabel.ToLower() + " must be greater than 0.";
                return false;
            }
            if (!IsFinite(tab.RotationOffset))
            {
                message = prefix + ": rotation offset must be a valid number.";
                return false;
            }
            message = "";
            return true;
        }

        /// <summary>
        /// Recalculates ItemCount first so the checks see the current settings. The checks run in
        /// order and stop at the first failure: selection, path, target count, spacing, computed
        /// count, then the waveform tab.
        /// </summary>
        private bool ValidateEditInputs(out string message)
        {
            RecalcItemCount();

            if (!IsEditValid)
            {
                message = "Select at least one point-based FamilyInstance to reshape.";
                return false;
            }
            if (!IsPathValid)
            {
                message = "Select a valid curve path.";
                return false;
            }
            // Applies only to copy-fill fixed mode, because move-only mode takes its count from
            // the selection.
            if (EditIsCopyFill && EditIsFixedMode && EditTargetCount < 1)
            {
                message = "Target count must be at least 1.";
                return false;
            }
            // Uses the same 10 mm threshold as RecalcItemCount. NaN needs the IsFinite test,
            // because NaN <= 10 is false.
            if (!EditIsFixedMode && (!IsFinite(EditSpacingValue) || EditSpacingValue <= 10))
            {
                message = "Spacing must be greater than 10 mm.";
                return false;
            }
            if (ItemCount <= 0)
            {
                message = "Computed reshape count is 0.";
                return false;
            }

            return ValidateWaveformTab(Edit, "Edit", out message);
        }

        /// <summary>
        /// Projects the element's insertion point onto the path and returns the path parameter,
        /// which is used to sort elements along the path. A missing point, no path, an exception or
        /// a non-finite result all give false, which drops the element from the run.
        /// </summary>
        private bool TryGetPathProjectionParameter(Element element, out double parameter)
        {
            parameter = 0;
            try
            {
                if (element?.Location is not LocationPoint lp || _path == null) return false;
                return _path.TryProject(lp.Point, out parameter) && IsFinite(parameter);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// The path is sampled at 500 segments, so the table holds 501 cumulative lengths for u =
        /// 0, 0.002, …, 1.
        /// </summary>
        private const int SamplingCount = 500;
        /// <summary>
        /// Shared by both execute methods and rebuilt inside each run before GetUFromArcLength or
        /// RatioFromU read it.
        /// </summary>
        private readonly List<double> _arcLengthTable = new();

        /// <summary>
        /// Approximates distance along the path by summing chord lengths between 501 evenly spaced
        /// parameter samples, so entry i is the distance from the start to u = i/500. Chords are
        /// never longer than the arcs they span, so curved stretches come out slightly short. The
        /// last entry is the total length the callers use.
        /// </summary>
        private void BuildArcLengthTable(CompositePath path, List<double> table)
        {
            table.Clear();
            if (path == null) return;
            table.Add(0);
            double acc = 0;
            XYZ prev = path.Evaluate(0);
            for (int i = 1; i <= SamplingCount; i++)
            {
                XYZ current = path.Evaluate(i / (double)SamplingCount);
                acc += current.DistanceTo(prev);
                table.Add(acc);
                prev = current;
            }
        }

        /// <summary>
        /// Inverts the table. A binary search finds the first sample whose length is at least the
        /// target, then interpolates linearly within the segment before it. On an evenly sampled 10
        /// ft path, a target of 2.5 ft stops at index 125, steps back to 124 (2.48 ft) and returns
        /// 0.25. Targets at or past either end clamp to 0 or 1.
        /// </summary>
        private double GetUFromArcLength(double target, double total)
        {
            if (target <= 0) return 0;
            if (target >= total) return 1.0;
            if (_arcLengthTable.Count < 2) return 0;

            int left = 0, right = _arcLengthTable.Count - 1;
            while (left < right)
            {
                int mid = left + (right - left) / 2;
                if (_arcLengthTable[mid] < target) left = mid + 1;
                else right = mid;
            }

            // Stepping back one sample gives the segment [idx, idx+1] that contains the target;
            // Max keeps idx from going below 0.
            int idx = Math.Max(0, left - 1);
            double u1 = idx / (double)SamplingCount;
            double u2 = (idx + 1) / (double)SamplingCount;
            double a1 = _arcLengthTable[idx];
            double a2 = _arcLengthTable[idx + 1];
            // Consecutive samples that coincide would cause a division by zero, so the lower
            // parameter is returned.
            if (Math.Abs(a2 - a1) < 1e-9) return u1;
            return u1 + (u2 - u1) * (target - a1) / (a2 - a1);
        }

        /// <summary>
        /// Returns the path parameter u and a distance ratio for one item. Fixed mode spreads items
        /// evenly from start to end, placing a single item at mid-length. Spacing mode puts item i
        /// at i times the spacing. For example, 5 fixed items on 8 ft land at 0, 2, 4, 6 and 8 ft.
        /// Distances past the end clamp to u = 1, but the ratio can exceed 1.
        /// </summary>
        private (double u, double dist) CalcUParam(int index, int total, bool isFixed, double spacingMm, double totalFt)
        {
            double targetDist = isFixed
                ? (total <= 1 ? totalFt * 0.5 : (index / (double)(total - 1)) * totalFt)
                : index * (spacingMm / FtToMm);
            double dist = totalFt > 0.001 ? targetDist / totalFt : 0;
            double u = GetUFromArcLength(targetDist, totalFt);
            return (u, dist);
        }

        /// <summary>
        /// Shifts the path point sideways in plan. The normal is Z × tangent, which is the tangent
        /// turned 90° counter-clockwise, and it is reversed when IsFlipped is set. Min and max are
        /// converted from millimetres to feet before the waveform is evaluated, and BaseOffset is
        /// added as a constant shift. A zero tangent falls back to X as the tangent, and a vertical
        /// tangent falls back to X as the normal.
        /// </summary>
        private XYZ GetWavePoint(double tParam, double distRatio, WaveformTabVM tab)
        {
            XYZ basePt = _path.Evaluate(tParam);
            XYZ tan = _path.TangentAt(tParam);
            XYZ tangent = tan.IsZeroLength() ? XYZ.BasisX : tan.Normalize();
            XYZ perp = XYZ.BasisZ.CrossProduct(tangent);
            XYZ normal = perp.IsZeroLength() ? XYZ.BasisX : perp.Normalize();

            if (tab.IsFlipped) normal = -normal;

            double minOffRaw = tab.MinOffset / FtToMm;
            double maxOffRaw = tab.MaxOffset / FtToMm;
            double waveOff = AQWaveformCalculator.Evaluate(tab.SelectedWaveform, distRatio, tab.FactorValue, minOffRaw, maxOffRaw);
            return basePt + normal * (waveOff + tab.BaseOffset / FtToMm);
        }

        /// <summary>
        /// Turns the element about a vertical axis through its insertion point so it faces a chosen
        /// direction plus RotationOffset degrees. Element Origin mode works relative to the stored
        /// baseline. The other modes build a plan direction and rotate by its angle minus the
        /// current rotation. An empty mode, or an element without a point location, is left as it
        /// is.
        /// </summary>
        private void ApplyRotation(ElementId id, double tParam, double distRatio, WaveformTabVM tab)
        {
            string mode = tab.SelectedRotationMode;
            if (string.IsNullOrEmpty(mode)) return;
            var el = _doc.GetElement(id);
            if (!(el?.Location is LocationPoint lp)) return;

            XYZ dir = XYZ.BasisX;
            if (mode.StartsWith("Element Origin"))
            {
                // RATIONALE: Revit's RotateElement takes a relative angle, not an absolute
                // target. The element's rotation cached at selection time is the baseline,
                // so repeated runs do not accumulate rotation.
                double baseline = _baselineRotations.TryGetValue(id, out var stored) ? stored : lp.Rotation;
                // With a baseline of 0.5 rad and an offset of 90°, the target is about 2.071 rad.
                // An element already at that angle gets a delta below 1e-6 and is not rotated
                // again.
                double target = NormalizeAngle(baseline + tab.RotationOffset * Math.PI / 180.0);
                double delta = NormalizeAngle(target - lp.Rotation);
                if (Math.Abs(delta) > 1e-6)
                    ElementTransformUtils.RotateElement(_doc, id, Autodesk.Revit.DB.Line.CreateBound(lp.Point, lp.Point + XYZ.BasisZ), delta);
                return;
            }
            else if (mode.Contains("Internal")) dir = XYZ.BasisX;
            else if (mode.Contains("Survey"))
            {
                // GetProjectPosition(XYZ.Zero).Angle is the rotation between Project North
                // and True North, measured at the world origin.
                double angle = _doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero).Angle;
                dir = new XYZ(Math.Cos(angle), Math.Sin(angle), 0);
            }
            else if (mode.Contains("Baseline"))
            {
                // Baseline modes take the path tangent at the element's own parameter.
                XYZ tan = _path.TangentAt(tParam);
                dir = tan.IsZeroLength() ? XYZ.BasisX : tan.Normalize();
                // Matches the Perpendicular to Baseline entry. The tangent is turned the same way
                // as the wave normal and flips with IsFlipped, so the element faces toward the
                // offset side.
                if (mode.Contains("Pháp tuyến"))
                {
                    XYZ crossed = XYZ.BasisZ.CrossProduct(dir);
                    dir = (crossed.IsZeroLength() ? XYZ.BasisX : crossed.Normalize());
                    if (tab.IsFlipped) dir = -dir;
                }
            }
            else if (mode.Contains("Waveform"))
            {
                // The wave direction is found by a finite difference: the wave point is evaluated
                // at u and at u + 0.001, with the ratio stepped alongside it. At the end of the
                // path, the step is taken backward so the two points still differ.
                double t1 = tParam, d1 = distRatio;
                double t2 = Math.Min(1.0, tParam + 0.001), d2 = Math.Min(1.0, distRatio + 0.001);
                if (t2 - t1 < 1e-9) { t1 = Math.Max(0, tParam - 0.001); d1 = Math.Max(0, distRatio - 0.001); t2 = tParam; d2 = distRatio; }
                XYZ diff = GetWavePoint(t2, d2, tab) - GetWavePoint(t1, d1, tab);
                dir = diff.IsZeroLength() ? XYZ.BasisX : diff.Normalize();
                if (mode.Contains("Pháp tuyến"))
                {
                    XYZ crossed = XYZ.BasisZ.CrossProduct(dir);
                    dir = (crossed.IsZeroLength() ? XYZ.BasisX : crossed.Normalize());
                    if (tab.IsFlipped) dir = -dir;
                }
            }

            // Converts the direction to a plan angle with Atan2, adds the offset, subtracts the
            // current rotation and normalises, so the turn is the shortest one. A direction along
            // +Y with offset 0 and rotation 0 gives a turn of π/2. Turns of 0.001 rad or less are
            // skipped.
            double angle2 = NormalizeAngle(Math.Atan2(dir.Y, dir.X) + tab.RotationOffset * Math.PI / 180.0 - lp.Rotation);
            if (Math.Abs(angle2) > 0.001)
                ElementTransformUtils.RotateElement(_doc, id, Autodesk.Revit.DB.Line.CreateBound(lp.Point, lp.Point + XYZ.BasisZ), angle2);
        }

        /// <summary>
        /// Wraps an angle into (−π, π] by adding or subtracting whole turns; for example, 4 rad
        /// becomes about −2.283 rad.
        /// </summary>
        private static double NormalizeAngle(double a)
        {
            while (a > Math.PI) a -= 2.0 * Math.PI;
            while (a <= -Math.PI) a += 2.0 * Math.PI;
            return a;
        }

        /// <summary>
        /// Validates on the UI side, then queues the work through RaiseRevit. Inside one
        /// transaction it samples the path and sorts the projectable elements by position along it.
        /// It moves them in that order onto successive wave points, copies the first one for any
        /// extra points in copy-fill mode, and deletes the surplus when fewer points are needed.
        /// Outcomes are reported through StatusText.
        /// </summary>
        private void ExecuteEdit()
        {
            if (!ValidateEditInputs(out string message))
            {
                StatusText = message;
                return;
            }

            // Both flags are set before the work is queued, so the buttons disable and selection
            // events are ignored until the finally block below clears them.
            SetBusy(true);
            _isPicking = true;

            RaiseRevit(app =>
            {
                try
                {
                    using (var tx = new Transaction(_doc, "AQ Smart Sync Waveform"))
                    {
                        tx.Start();
                        var opts = tx.GetFailureHandlingOptions();
                        opts.SetFailuresPreprocessor(new AQJoinFailurePreprocessor(false));
                        // Force clean rollback on failed commit, so a dropped array does not
                        // leave partially-moved elements behind from a corrupted transaction.
                        opts.SetClearAfterRollback(true);
                        tx.SetFailureHandlingOptions(opts);

                        // Rebuilt on every run because the selected path can change between runs;
                        // the last entry is the sampled length in feet.
                        BuildArcLengthTable(_path, _arcLengthTable);
                        double totalLen = _arcLengthTable.Last();
                        if (totalLen <= 0.001)
                        {
                            StatusText = "Path length is invalid.";
                            tx.RollBack();
                            return;
                        }

                        // Sorting by projection parameter makes reused elements keep their order
                        // along the path. Elements that no longer exist, have no point location or
                        // cannot be projected are dropped.
                        var elements = _editElements
                            .Select(id => _doc.GetElement(id))
                            .Where(e => e?.Location is LocationPoint)
                            .Select(e => new
                            {
                                Element = e,
                                IsProjected = TryGetPathProjectionParameter(e, out double param),
                                Parameter = param
                            })
                            .Where(x => x.IsProjected)
                            .OrderBy(x => x.Parameter)
                            .Select(x => x.Element)
                            .ToList();
                        int oldCount = elements.Count;

                        if (oldCount == 0)
                        {
                            StatusText = "No selected point-based elements can be projected onto the path.";
                            tx.RollBack();
                            return;
                        }

                        // Move-only mode reshapes exactly the elements found. Otherwise the count
                        // follows RecalcItemCount's rule but uses the sampled length, so 32.8 ft
                        // at 1000 mm spacing gives (int)(9997.4 / 1000) + 1 = 10.
                        int targetCount = EditIsMoveOnly
                            ? oldCount
                            : (EditIsFixedMode ? EditTargetCount : (int)(totalLen * FtToMm / EditSpacingValue) + 1);
                        if (targetCount <= 0)
                        {
                            StatusText = "Computed reshape count is 0.";
                            tx.RollBack();
                            return;
                        }

                        // True when the spaced positions run past the path end. Those items clamp
                        // to u = 1 and overlap there, and the final status warns about it. For
                        // example, 5 moved elements at 1000 mm need 4000 mm, which a 3000 mm path
                        // cannot hold.
                        bool looped = !EditIsFixedMode && EditSpacingValue > 10 && (targetCount - 1) * (EditSpacingValue / FtToMm) > totalLen + 1e-6;

                        var progress = new AQProgressReporter(targetCount, 10, p =>
                        {
                            ProgressValue = p;
                            StatusText = $"Reshaping elements ({p:F0}%)...";
                        });

                        var resultIds = new List<ElementId>();

                        for (int i = 0; i < targetCount; i++)
                        {
                            // The finally block advances progress even when an item throws; the
                            // exception still leaves the loop.
                            try
                            {
                                var paramsU = CalcUParam(i, targetCount, EditIsFixedMode, EditSpacingValue, totalLen);
                                double u = paramsU.u;
                                double ratio = paramsU.dist;

                                var pt = GetWavePoint(u, ratio, this.Edit);

                                Element elFound = null;
                                // Existing elements are reused first, in path order, so each one
                                // keeps its rank along the path.
                                if (i < oldCount)
                                {
                                    elFound = elements[i];
                                    if (elFound.Location is LocationPoint lpFound) lpFound.Point = pt;
                                }
                                else if (EditIsCopyFill)
                                {
                                    // Copies come from the first element in path order with a zero
                                    // offset and are then placed by setting Point.
                                    var copies = ElementTransformUtils.CopyElement(_doc, elements.First().Id, XYZ.Zero);
                                    elFound = _doc.GetElement(copies.First());
                                    if (elFound.Location is LocationPoint lpCopy)
                                    {
                                        lpCopy.Point = pt;
                                        // The source element was already moved and possibly
                                        // rotated at index 0, so the copy takes the source's
                                        // baseline rather than its own current rotation.
                                        if (!_baselineRotations.ContainsKey(elFound.Id))
                                            _baselineRotations[elFound.Id] = _baselineRotations.TryGetValue(elements.First().Id, out var srcBaseline)
                                                ? srcBaseline
                                                : lpCopy.Rotation;
                                    }
                                    else
                                    {
                                        // A copy without a point location is neither recorded in
                                        // the results nor rotated.
                                        elFound = null;
                                    }
                                }

                                if (elFound != null)
                                {
                                    resultIds.Add(elFound.Id);
                                    // Rotation comes after the move, so the axis passes through
                                    // the new point.
                                    if (Edit.IsRotationEnabled) ApplyRotation(elFound.Id, u, ratio, Edit);
                                }
                            }
                            finally
                            {
                                progress.Step();
                            }
                        }

                        // When fewer positions are needed than elements exist, the ones furthest
                        // along the path are deleted.
                        if (oldCount > targetCount)
                        {
                            for (int i = targetCount; i < oldCount; i++) _doc.Delete(elements[i].Id);
                        }

                        // A commit that ends in any status other than Committed leaves nothing
                        // applied, and the status says so.
                        if (tx.Commit() != TransactionStatus.Committed)
                        {
                            StatusText = "⚠ Transaction was rolled back — no changes applied.";
                            return;
                        }

                        progress.Complete();

                        // In copy-fill mode, the results and the path curves become the selection
                        // while _isPicking is still set. The finally block then rebuilds state
                        // from that new selection, so a follow-up run acts on the whole array.
                        if (EditIsCopyFill)
                        {
                            foreach (var c in _pathElements) resultIds.Add(c.Id);
                            try { _uidoc.Selection.SetElementIds(resultIds); } catch { }
                        }
                        StatusText = looped
                            ? $"✓ Reshaped {targetCount} elements. ⚠ Spacing exceeds path length — last elements stacked at the end."
                            : $"✓ Successfully reshaped {targetCount} elements.";
                    }
                }
                finally
                {
                    SetBusy(false);
                    _isPicking = false;
                    ProgressValue = 0;
                    // Rebuilds from the current selection after the run, since moves, copies and
                    // deletions change what the cached ids and the path refer to.
                    OnSelectionChanged();
                }
            }, ex =>
            {
                // Failure callback: clears the busy state, logs the exception and shows its
                // message in StatusText.
                AQLogger.ErrorSilent("SupperSmartArray.ExecuteEdit failed", ex);
                SetBusy(false);
                _isPicking = false;
                ProgressValue = 0;
                StatusText = "Error: " + ex.Message;
            });
        }

        /// <summary>
        /// Maps a path parameter to the fraction of total length reached there. It reads the table
        /// at u × 500 and interpolates between neighbours, so u = 0.301 reads halfway between
        /// entries 150 and 151. u is clamped to [0, 1], and idx is capped at 499 so that u = 1
        /// still has a next entry.
        /// </summary>
        private double RatioFromU(double u, double total)
        {
            if (total <= 0 || _arcLengthTable.Count < 2) return 0;
            double targetIdx = Math.Max(0, Math.Min(1.0, u)) * SamplingCount;
            int idx = Math.Min(_arcLengthTable.Count - 2, (int)targetIdx);
            double fraction = targetIdx - idx;
            return (_arcLengthTable[idx] + (_arcLengthTable[idx + 1] - _arcLengthTable[idx]) * fraction) / total;
        }

        /// <summary>
        /// Returns the elevation, in feet, of the level the element's height is measured from. It
        /// tries LevelId first, then the family, sketch plan and family base level parameters in
        /// that order.
        /// </summary>
        private double ResolveLevelElevation(Element el, double datumFt)
        {
            try
            {
                if (_doc.GetElement(el.LevelId) is Level lvl) return lvl.Elevation;

                var p = el.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM)
                         ?? el.get_Parameter(BuiltInParameter.SKETCH_PLAN_LEVEL_PARAM)
                         ?? el.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM);

                if (p != null && _doc.GetElement(p.AsElementId()) is Level l2) return l2.Elevation;
                // No resolved host level — fall back to the reference level so the
                // offset collapses to 0 and the element stays on its current plane
                // instead of being raised by the full datum elevation.
                return datumFt;
            }
            catch
            {
                // Safety fallback for detached / in-flux host lookups (e.g. a selected
                // element was deleted mid-transaction) — same no-op semantics apply.
                return datumFt;
            }
        }

        /// <summary>
        /// Writes a height parameter so that the projectable elements trace a waveform in elevation
        /// relative to the datum level. The ratio fed to the waveform is either the element's rank
        /// or its arc-length position. Each target elevation is turned into an offset from the
        /// element's own level before it is written. Elements whose parameter is missing, read-only
        /// or not a double are counted as skipped.
        /// </summary>
        private void ExecuteElevation()
        {
            // ValidateEditInputs is not used here, so the Edit tab's count and spacing rules do
            // not block this command.
            if (!IsEditValid) { StatusText = "Select at least one point-based FamilyInstance."; return; }
            if (!IsPathValid) { StatusText = "Select a valid curve path."; return; }
            if (SelectedLevel == null) { StatusText = "Select a datum Level."; return; }
            if (string.IsNullOrEmpty(SelectedElevParam)) { StatusText = "Select an elevation parameter."; return; }
            if (!ValidateWaveformTab(this.Elev, "Elevation", out string elevMessage))
            {
                StatusText = elevMessage;
                return;
            }

            SetBusy(true);
            _isPicking = true;
            RaiseRevit(app =>
            {
                try
                {
                    using (var tx = new Transaction(_doc, "AQ Elevation Wave"))
                    {
                        tx.Start();
                        var opts = tx.GetFailureHandlingOptions();
                        opts.SetFailuresPreprocessor(new AQJoinFailurePreprocessor(false));
                        opts.SetClearAfterRollback(true);
                        tx.SetFailureHandlingOptions(opts);

                        double datumFt = SelectedLevel.ElevationFt;
                        var elements = _editElements
                            .Select(id => _doc.GetElement(id))
                            .Where(e => e?.Location is LocationPoint)
                            .Select(e => new
                            {
                                Element = e,
                                IsProjected = TryGetPathProjectionParameter(e, out double param),
                                Parameter = param
                            })
                            .Where(x => x.IsProjected)
                            .OrderBy(x => x.Parameter)
                            .ToList();
                        int count = elements.Count;
                        if (count == 0)
                        {
                            StatusText = "No selected point-based elements can be projected onto the path.";
                            tx.RollBack();
                            return;
                        }
                        double totalLen = 0;

                        // Only position mode needs the arc-length table.
                        if (ElevByPosition)
                        {
                            BuildArcLengthTable(_path, _arcLengthTable);
                            totalLen = _arcLengthTable.Last();
                        }

                        int applied = 0;
                        // Starts from the number of elements the filter above dropped, so the
                        // final skipped figure covers both kinds of loss.
                        int skippedCount = _editElements.Count - count;

                        var progress = new AQProgressReporter(count, 10, pct =>
                        {
                            ProgressValue = pct;
                            StatusText = $"Adjusting elevations ({pct:F0}%)...";
                        });

                        for (int i = 0; i < count; i++)
                        {
                            try
                            {
                                var el = elements[i].Element;
                                double ratio;
                                // Position mode takes the element's arc-length fraction from its
                                // projection parameter. Index mode spreads ratios by rank, so 5
                                // elements get 0, 0.25, 0.5, 0.75 and 1, and a single element gets
                                // 0.5. A path of 0.001 ft or less also falls back to index mode.
                                if (ElevByPosition && totalLen > 0.001)
                                {
                                    ratio = RatioFromU(elements[i].Parameter, totalLen);
                                }
                                else
                                {
                                    ratio = count <= 1 ? 0.5 : (double)i / (count - 1);
                                }

                                // Offsets are passed in millimetres here, and the result is
                                // divided by FtToMm on the next line.
                                double offsetMm = AQWaveformCalculator.Evaluate(
                                    Elev.SelectedWaveform, ratio, Elev.FactorValue,
                                    Elev.MinOffset, Elev.MaxOffset);
                                double newElev = datumFt + offsetMm / FtToMm; // ft

                                // With a datum of 0 ft and a 600 mm offset, newElev is 1.969 ft.
                                // An element hosted on a level at 1 ft then receives 0.969 ft.
                                double baseElev = ResolveLevelElevation(el, datumFt);
                                double targetVal = newElev - baseElev;

                                // LookupParameter matches by name, so the name chosen from the
                                // first element is looked up again on every element.
                                Parameter p = el.LookupParameter(SelectedElevParam);
                                if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double)
                                {
                                    skippedCount++;
                                    continue; // skip missing, read-only or non-double parameters
                                }
                                // The value is in feet, Revit's internal length unit.
                                p.Set(targetVal);
                                applied++;
                            }
                            catch
                            {
                                // A failure on one element counts it as skipped and the loop
                                // carries on.
                                skippedCount++;
                            }
                            finally
                            {
                                progress.Step();
                            }
                        }

                        if (tx.Commit() != TransactionStatus.Committed)
                        {
                            StatusText = "⚠ Transaction was rolled back — no changes applied.";
                            return;
                        }

                        progress.Complete();

                        StatusText = skippedCount > 0
                            ? $"✓ Adjusted {applied} elevations, skipped {skippedCount}."
                            : $"✓ Successfully adjusted {applied} elevations.";
                    }
                }
                finally
                {
                    // No elements are created or deleted here, and the selection state is not
                    // rebuilt afterwards.
                    SetBusy(false);
                    _isPicking = false;
                    ProgressValue = 0;
                }
            }, ex =>
            {
                AQLogger.ErrorSilent("SupperSmartArray.ExecuteElevation failed", ex);
                SetBusy(false);
                _isPicking = false;
                ProgressValue = 0;
                StatusText = "Error: " + ex.Message;
            });
        }

        /// <summary>
        /// Writes the loaded settings straight into the backing fields, so no notifications or
        /// recounts run during construction. Missing tab data is replaced with defaults, and the
        /// saved level uid is kept for RefreshLevelsAndParams to resolve.
        /// </summary>
        private void ApplySettings(SupperSmartArraySettings s)
        {
            _editIsFixedMode = s.EditIsFixedMode;
            _editSpacingValue = s.EditSpacingValue;
            _editTargetCount = s.EditTargetCount;
            _editIsCopyFill = s.EditIsCopyFill;

            _selectedTabIndex = s.SelectedTabIndex;
            // An empty saved name falls back to Elevation from Level.
            _selectedElevParam = string.IsNullOrEmpty(s.SelectedElevParam) ? "Elevation from Level" : s.SelectedElevParam;
            _elevByIndex = s.ElevByIndex;

            Edit.Apply(s.Edit ?? new SupperSmartArraySettings.WaveformTabData());
            Elev.Apply(s.Elev ?? new SupperSmartArraySettings.WaveformTabData());
            _restoreLevelUniqueId = s.SelectedLevelUniqueId;
        }

        /// <summary>
        /// Takes a snapshot of the current choices for saving. The level is stored by UniqueId,
        /// which the next load matches, and a null level or parameter name is stored as an empty
        /// string.
        /// </summary>
        private SupperSmartArraySettings CaptureSettings()
        {
            return new SupperSmartArraySettings
            {
                EditIsFixedMode = this.EditIsFixedMode,
                EditSpacingValue = this.EditSpacingValue,
                EditTargetCount = this.EditTargetCount,
                EditIsCopyFill = this.EditIsCopyFill,
                Edit = Edit.Capture(),
                Elev = Elev.Capture(),
                SelectedTabIndex = this.SelectedTabIndex,
                SelectedLevelUniqueId = this.SelectedLevel?.UniqueId ?? "",
                SelectedElevParam = this.SelectedElevParam ?? "",
                ElevByIndex = this.ElevByIndex
            };
        }

        /// <summary>
        /// UniqueId of the level to pick on the first refresh; an empty value matches no level.
        /// </summary>
        private string _restoreLevelUniqueId = "";
        private bool _isDisposed = false;

        /// <summary>
        /// Runs only once. It unsubscribes from SelectionChanged and saves the settings, and each
        /// step swallows its own exceptions so that the other still runs.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            try { _uidoc.Application.SelectionChanged -= OnSelectionChangedHandler; } catch { }
            try { AQSettingsManager.Save<SupperSmartArraySettings>("SupperSmartArray", CaptureSettings()); } catch { }
        }
    }
}
