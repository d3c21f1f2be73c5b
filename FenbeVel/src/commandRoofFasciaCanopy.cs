/*
 * Backs a WPF dialog that creates canopy roofs over selected doors and windows, and defines the
 * command that opens the roof tool window and the request object for fascia and gutter creation.
 * The view model loads saved settings and the document's roof, fascia, gutter and level choices.
 * It then tracks the Revit selection through a debounced timer, keeping only door and window ids.
 * On execute it parses the slope in project units, saves the settings and builds a
 * DoorCanopyRequest in feet. It hands the request to DoorCanopyEngine through RaiseRevit and posts
 * the outcome back to the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using FenbeVel.Lib;
using FenbeVel.WPF;


namespace FenbeVel
{
    /// <summary>
    /// Must be disposed so it detaches from the application-wide SelectionChanged event. After
    /// disposal, selection events are ignored.
    /// </summary>
    public class DoorCanopyViewModel : RevitViewModelBase, IDisposable
    {
        private readonly UIDocument _uidoc;
        /// <summary>
        /// Debounces selection changes. Each SelectionChanged restarts it, so the snapshot refresh
        /// runs once, 300 ms after the last change in a burst.
        /// </summary>
        private readonly DispatcherTimer _refreshTimer;
        /// <summary>
        /// Holds the door and window ids from the latest selection snapshot. It is replaced as a
        /// whole by RefreshSelectionSnapshot, never changed in place.
        /// </summary>
        private List<ElementId> _openingIds = new List<ElementId>();

        private bool _isDisposed;
        private DoorCanopyTypeOption _selectedRoofType;
        private DoorCanopyTypeOption _selectedFasciaType;
        private DoorCanopyTypeOption _selectedGutterType;
        private DoorCanopyTypeOption _selectedLevel;
        private double _levelOffsetMm;
        private double _widthExtensionMm;
        private double _projectionMm;
        private double _slopeDegrees;
        /// <summary>
        /// Holds the slope text as typed, in project slope units. It is converted to degrees only
        /// by TryParseSlopeInput at execute time.
        /// </summary>
        private string _slopeInput;
        private double _heightAboveOpeningMm;
        private bool _flipOrientation;
        private bool _useLevelOffset;
        private bool _createFascia;
        private bool _createGutter;
        private bool _fasciaIncludesLowerEaves;
        private bool _flipGutterEdge;
        private bool _restartFasciaPerEdge;
        private double _profileRotationAngle;
        private double _profileHorizontalOffsetMm;
        private double _profileVerticalOffsetMm;
        private DoorCanopySlopeDirection _slopeDirection;

        public ObservableCollection<DoorCanopyTypeOption> RoofTypes { get; } = new ObservableCollection<DoorCanopyTypeOption>();
        public ObservableCollection<DoorCanopyTypeOption> FasciaTypes { get; } = new ObservableCollection<DoorCanopyTypeOption>();
        public ObservableCollection<DoorCanopyTypeOption> GutterTypes { get; } = new ObservableCollection<DoorCanopyTypeOption>();
        public ObservableCollection<DoorCanopyTypeOption> LevelOptions { get; } = new ObservableCollection<DoorCanopyTypeOption>();
        public ObservableCollection<string> SlopeDirectionOptions { get; } = new ObservableCollection<string>
        {
            "Slope away from wall",
            "Slope toward wall"
        };

        /// <summary>
        /// The window argument is not stored. The order matters: fields are seeded from settings
        /// before LoadTypeOptions sets the selections. The current selection is read last, so the
        /// command state reflects it right away.
        /// </summary>
        public DoorCanopyViewModel(UIDocument uidoc, Window window)
        {
            _uidoc = uidoc ?? throw new ArgumentNullException(nameof(uidoc));
            Title = "FenbeVel - 32.RoofFascia / Canopy";
            StatusText = "Select doors or windows to create canopy roofs.";

            // Settings are read from the "RoofFascia.Canopy" key first. If nothing is stored
            // there, or no roof type was saved, the "DoorCanopy" key is read instead.
            var settings = AQSettingsManager.Load<DoorCanopySettings>("RoofFascia.Canopy");
            if (settings == null || string.IsNullOrWhiteSpace(settings.SelectedRoofTypeUniqueId))
            {
                settings = AQSettingsManager.Load<DoorCanopySettings>("DoorCanopy");
            }

            // If neither key yields settings, the defaults of a new DoorCanopySettings are used.
            settings ??= new DoorCanopySettings();

            _levelOffsetMm = settings.LevelOffsetMm;
            _widthExtensionMm = settings.WidthExtensionMm;
            _projectionMm = settings.ProjectionMm;
            _slopeDegrees = settings.SlopeDegrees;
            _heightAboveOpeningMm = settings.HeightAboveOpeningMm;
            _flipOrientation = settings.FlipOrientation;
            _useLevelOffset = settings.UseLevelOffset;
            _createFascia = settings.CreateFascia;
            _createGutter = settings.CreateGutter;
            _fasciaIncludesLowerEaves = settings.FasciaIncludesLowerEaves;
            _flipGutterEdge = settings.FlipGutterEdge;
            _restartFasciaPerEdge = settings.RestartFasciaPerEdge;
            _profileRotationAngle = settings.ProfileRotationAngle;
            _profileHorizontalOffsetMm = settings.ProfileHorizontalOffsetMm;
            _profileVerticalOffsetMm = settings.ProfileVerticalOffsetMm;
            _slopeDirection = ParseSlopeDirection(settings.SlopeDirection);
            // The slope text is built from stored degrees, for example 15 degrees goes through tan
            // to about 0.2679 and is shown in the project's slope format.
            _slopeInput = FormatSlopeForProject(_slopeDegrees);
            ExecuteCommand = new RelayCommand(Execute, CanExecute);
            _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _refreshTimer.Tick += OnRefreshTimerTick;

            LoadTypeOptions(settings);
            _uidoc.Application.SelectionChanged += OnSelectionChanged;
            // This picks up whatever is already selected when the dialog opens, without waiting
            // for a SelectionChanged event.
            RefreshSelectionSnapshot();
        }

        public ICommand ExecuteCommand { get; }
        public string Title { get; }

        /// <summary>
        /// The setters for the four type and level choices, CreateFascia and CreateGutter re-query
        /// command state, since CanExecute depends on all of them.
        /// </summary>
        public DoorCanopyTypeOption SelectedRoofType
        {
            get => _selectedRoofType;
            set
            {
                if (SetProperty(ref _selectedRoofType, value))
                {
                    RaiseCommandStates();
                }
            }
        }

        public DoorCanopyTypeOption SelectedFasciaType
        {
            get => _selectedFasciaType;
            set
            {
                if (SetProperty(ref _selectedFasciaType, value))
                {
                    RaiseCommandStates();
                }
            }
        }

        public DoorCanopyTypeOption SelectedGutterType
        {
            get => _selectedGutterType;
            set
            {
                if (SetProperty(ref _selectedGutterType, value))
                {
                    RaiseCommandStates();
                }
            }
        }

        public DoorCanopyTypeOption SelectedLevel
        {
            get => _selectedLevel;
            set
            {
                if (SetProperty(ref _selectedLevel, value))
                {
                    RaiseCommandStates();
                }
            }
        }

        public double LevelOffsetMm
        {
            get => _levelOffsetMm;
            set => SetProperty(ref _levelOffsetMm, value);
        }

        public double WidthExtensionMm
        {
            get => _widthExtensionMm;
            set => SetProperty(ref _widthExtensionMm, value);
        }

        public double ProjectionMm
        {
            get => _projectionMm;
            set => SetProperty(ref _projectionMm, value);
        }

        public double SlopeDegrees
        {
            get => _slopeDegrees;
            set
            {
                // Setting degrees rewrites SlopeInput. TryParseSlopeInput writes _slopeDegrees
                // directly instead, so a parsed value never reformats the user's text.
                if (SetProperty(ref _slopeDegrees, value))
                {
                    SlopeInput = FormatSlopeForProject(value);
                }
            }
        }

        public string SlopeInput
        {
            get => _slopeInput;
            set => SetProperty(ref _slopeInput, value);
        }

        /// <summary>
        /// SlopeLabel and SlopeHint are computed on each read. LoadTypeOptions raises change
        /// notifications for both once the document is known.
        /// </summary>
        public string SlopeLabel => "SLOPE (" + GetProjectSlopeUnitLabel() + "):";
        public string SlopeHint => "Enter slope using the project slope unit. Example: " + FormatSlopeForProject(15.0);

        public string SelectedSlopeDirection
        {
            get => _slopeDirection == DoorCanopySlopeDirection.TowardWall
                ? "Slope toward wall"
                : "Slope away from wall";
            set
            {
                // Any string other than the exact toward-wall text, null included, maps to
                // AwayFromWall.
                var nextValue = value == "Slope toward wall"
                    ? DoorCanopySlopeDirection.TowardWall
                    : DoorCanopySlopeDirection.AwayFromWall;
                SetProperty(ref _slopeDirection, nextValue);
            }
        }

        public double HeightAboveOpeningMm
        {
            get => _heightAboveOpeningMm;
            set => SetProperty(ref _heightAboveOpeningMm, value);
        }

        public bool FlipOrientation
        {
            get => _flipOrientation;
            set => SetProperty(ref _flipOrientation, value);
        }

        public bool UseLevelOffset
        {
            get => _useLevelOffset;
            set => SetProperty(ref _useLevelOffset, value);
        }

        public bool CreateFascia
        {
            get => _createFascia;
            set
            {
                if (SetProperty(ref _createFascia, value))
                {
                    RaiseCommandStates();
                }
            }
        }

        public bool CreateGutter
        {
            get => _createGutter;
            set
            {
                if (SetProperty(ref _createGutter, value))
                {
                    RaiseCommandStates();
                }
            }
        }

        public bool FasciaIncludesLowerEaves
        {
            get => _fasciaIncludesLowerEaves;
            set => SetProperty(ref _fasciaIncludesLowerEaves, value);
        }

        public bool FlipGutterEdge
        {
            get => _flipGutterEdge;
            set => SetProperty(ref _flipGutterEdge, value);
        }

        public bool RestartFasciaPerEdge
        {
            get => _restartFasciaPerEdge;
            set => SetProperty(ref _restartFasciaPerEdge, value);
        }

        public double ProfileRotationAngle
        {
            get => _profileRotationAngle;
            set => SetProperty(ref _profileRotationAngle, value);
        }

        public double ProfileHorizontalOffsetMm
        {
            get => _profileHorizontalOffsetMm;
            set => SetProperty(ref _profileHorizontalOffsetMm, value);
        }

        public double ProfileVerticalOffsetMm
        {
            get => _profileVerticalOffsetMm;
            set => SetProperty(ref _profileVerticalOffsetMm, value);
        }

        /// <summary>
        /// Both values are derived from _openingIds. RefreshSelectionSnapshot raises their change
        /// notifications by hand.
        /// </summary>
        public bool HasSelection => _openingIds.Count > 0;
        public string SelectionSummary => HasSelection ? $"{_openingIds.Count} opening(s) selected" : "No opening selected";

        /// <summary>
        /// Execution is blocked while a run is in progress, when no door or window is selected, or
        /// when no roof type is chosen. It is also blocked when an enabled fascia, gutter or level
        /// option has no type chosen. For example, with CreateGutter on and GutterTypes empty,
        /// SelectedGutterType is null and this returns false.
        /// </summary>
        private bool CanExecute()
        {
            if (IsLoading || !HasSelection)
            {
                return false;
            }

            if (SelectedRoofType == null)
            {
                return false;
            }

            if (CreateFascia && SelectedFasciaType == null)
            {
                return false;
            }

            if (CreateGutter && SelectedGutterType == null)
            {
                return false;
            }

            if (UseLevelOffset && SelectedLevel == null)
            {
                return false;
            }

            return true;
        }

        private void Execute()
        {
            if (!CanExecute())
            {
                return;
            }

            // Slope is parsed before saving, because parsing stores the degrees in _slopeDegrees,
            // which SaveSettings writes out. Bad input stops here with nothing saved.
            if (!TryParseSlopeInput(out double slopeDegrees, out string slopeError))
            {
                StatusText = slopeError;
                AQMessageBox.ShowWarning(slopeError);
                return;
            }

            SaveSettings();
            // Setting IsLoading makes CanExecute false, which blocks a second run until the
            // callback below clears it.
            IsLoading = true;
            StatusText = "Creating canopy roofs...";

            // Optional ids become InvalidElementId when their option is off. Lengths are converted
            // from mm to feet, while the profile offsets are passed on in mm.
            var request = new DoorCanopyRequest
            {
                RoofTypeId = SelectedRoofType.Id,
                FasciaTypeId = CreateFascia ? SelectedFasciaType?.Id : ElementId.InvalidElementId,
                GutterTypeId = CreateGutter ? SelectedGutterType?.Id : ElementId.InvalidElementId,
                LevelId = UseLevelOffset ? SelectedLevel?.Id : ElementId.InvalidElementId,
                LevelOffsetFeet = DCQUnitUtils.MmToFeet(LevelOffsetMm),
                WidthExtensionFeet = DCQUnitUtils.MmToFeet(WidthExtensionMm),
                ProjectionFeet = DCQUnitUtils.MmToFeet(ProjectionMm),
                SlopeDegrees = slopeDegrees,
                HeightAboveOpeningFeet = DCQUnitUtils.MmToFeet(HeightAboveOpeningMm),
                FlipOrientation = FlipOrientation,
                UseLevelOffset = UseLevelOffset,
                FasciaIncludesLowerEaves = FasciaIncludesLowerEaves,
                FlipGutterEdge = FlipGutterEdge,
                RestartFasciaPerEdge = RestartFasciaPerEdge,
                ProfileRotationAngle = ProfileRotationAngle,
                ProfileHorizontalOffsetMm = ProfileHorizontalOffsetMm,
                ProfileVerticalOffsetMm = ProfileVerticalOffsetMm,
                SlopeDirection = _slopeDirection
            };

            RaiseRevit(app =>
            {
                try
                {
                    // _openingIds is read when the lambda runs, not when Execute was called. A
                    // selection refresh in between therefore changes which openings are processed.
                    var result = DoorCanopyEngine.Execute(app.ActiveUIDocument.Document, _openingIds, request);
                    // Dispatcher.Invoke moves the state updates onto the WPF UI thread. IsLoading
                    // is reset on both the success and the error path, which re-enables the
                    // command.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = result.Summary;
                        RaiseCommandStates();
                    });
                }
                catch (Exception ex)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = "Error: " + ex.Message;
                        AQMessageBox.ShowError(ex.Message);
                    });
                }
            });
        }

        /// <summary>
        /// Fills the four lists and restores each choice by the UniqueId stored in settings. If
        /// that id is missing, the first item is used. An empty list leaves the choice null.
        /// </summary>
        private void LoadTypeOptions(DoorCanopySettings settings)
        {
            var doc = _uidoc.Document;

            var roofTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(RoofType))
                .Cast<RoofType>()
                .OrderBy(t => t.Name)
                .Select(t => new DoorCanopyTypeOption { Name = t.Name, Id = t.Id, UniqueId = t.UniqueId })
                .ToList();

            // Fascia and gutter candidates are all element types whose category id equals a fixed
            // constant. Types without a category are skipped.
            var fasciaTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(ElementType))
                .Where(t => t.Category != null && t.Category.Id.Value == -2001390L)
                .OrderBy(t => t.Name)
                .Select(t => new DoorCanopyTypeOption { Name = t.Name, Id = t.Id, UniqueId = t.UniqueId })
                .ToList();

            var gutterTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(ElementType))
                .Where(t => t.Category != null && t.Category.Id.Value == -2001391L)
                .OrderBy(t => t.Name)
                .Select(t => new DoorCanopyTypeOption { Name = t.Name, Id = t.Id, UniqueId = t.UniqueId })
                .ToList();

            // Levels are listed by elevation rather than by name, so the lowest level comes first.
            var levels = new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .Select(l => new DoorCanopyTypeOption { Name = l.Name, Id = l.Id, UniqueId = l.UniqueId })
                .ToList();

            RoofTypes.Clear();
            foreach (var item in roofTypes)
            {
                RoofTypes.Add(item);
            }

            FasciaTypes.Clear();
            foreach (var item in fasciaTypes)
            {
                FasciaTypes.Add(item);
            }

            GutterTypes.Clear();
            foreach (var item in gutterTypes)
            {
                GutterTypes.Add(item);
            }

            LevelOptions.Clear();
            foreach (var item in levels)
            {
                LevelOptions.Add(item);
            }

            // Assigning through the properties raises change notifications and re-queries command
            // state for each choice.
            SelectedRoofType = RoofTypes.FirstOrDefault(t => t.UniqueId == settings.SelectedRoofTypeUniqueId)
                ?? RoofTypes.FirstOrDefault();
            SelectedFasciaType = FasciaTypes.FirstOrDefault(t => t.UniqueId == settings.SelectedFasciaTypeUniqueId)
                ?? FasciaTypes.FirstOrDefault();
            SelectedGutterType = GutterTypes.FirstOrDefault(t => t.UniqueId == settings.SelectedGutterTypeUniqueId)
                ?? GutterTypes.FirstOrDefault();
            SelectedLevel = LevelOptions.FirstOrDefault(t => t.UniqueId == settings.SelectedLevelUniqueId)
                ?? LevelOptions.FirstOrDefault();
            OnPropertyChanged(nameof(SlopeLabel));
            OnPropertyChanged(nameof(SlopeHint));
        }

        /// <summary>
        /// This runs for every Revit selection change. It only restarts the timer, so quick
        /// successive changes cost a single refresh.
        /// </summary>
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isDisposed)
            {
                return;
            }

            // Calling Stop before Start resets the interval, so the tick fires 300 ms after the
            // latest event rather than the first.
            _refreshTimer.Stop();
            _refreshTimer.Start();
        }

        private void OnRefreshTimerTick(object sender, EventArgs e)
        {
            _refreshTimer.Stop();
            RefreshSelectionSnapshot();
        }

        /// <summary>
        /// Keeps only selected elements in the Doors or Windows category and drops ids that no
        /// longer resolve to an element. For example, a selection of two doors and a wall gives a
        /// count of 2.
        /// </summary>
        private void RefreshSelectionSnapshot()
        {
            var ids = _uidoc.Selection.GetElementIds();
            _openingIds = ids
                .Select(id => _uidoc.Document.GetElement(id))
                .Where(e => e != null &&
                            (e.Category?.Id.Value == (long)BuiltInCategory.OST_Doors ||
                             e.Category?.Id.Value == (long)BuiltInCategory.OST_Windows))
                .Select(e => e.Id)
                .ToList();

            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(SelectionSummary));
            RaiseCommandStates();
        }

        /// <summary>
        /// InvalidateRequerySuggested makes WPF raise RequerySuggested, so command sources re-check
        /// CanExecute.
        /// </summary>
        private void RaiseCommandStates()
        {
            CommandManager.InvalidateRequerySuggested();
        }

        private void SaveSettings()
        {
            // Selections are stored by UniqueId, which LoadTypeOptions matches on the next load.
            // The slope is saved from the field as parsed degrees, and the direction as its enum
            // name for ParseSlopeDirection.
            AQSettingsManager.Save("RoofFascia.Canopy", new DoorCanopySettings
            {
                SelectedRoofTypeUniqueId = SelectedRoofType?.UniqueId,
                SelectedFasciaTypeUniqueId = SelectedFasciaType?.UniqueId,
                SelectedGutterTypeUniqueId = SelectedGutterType?.UniqueId,
                SelectedLevelUniqueId = SelectedLevel?.UniqueId,
                LevelOffsetMm = LevelOffsetMm,
                WidthExtensionMm = WidthExtensionMm,
                ProjectionMm = ProjectionMm,
                SlopeDegrees = _slopeDegrees,
                HeightAboveOpeningMm = HeightAboveOpeningMm,
                FlipOrientation = FlipOrientation,
                UseLevelOffset = UseLevelOffset,
                CreateFascia = CreateFascia,
                CreateGutter = CreateGutter,
                FasciaIncludesLowerEaves = FasciaIncludesLowerEaves,
                FlipGutterEdge = FlipGutterEdge,
                RestartFasciaPerEdge = RestartFasciaPerEdge,
                ProfileRotationAngle = ProfileRotationAngle,
                ProfileHorizontalOffsetMm = ProfileHorizontalOffsetMm,
                ProfileVerticalOffsetMm = ProfileVerticalOffsetMm,
                SlopeDirection = _slopeDirection.ToString()
            });
        }

        /// <summary>
        /// A null, empty or unknown name falls back to AwayFromWall.
        /// </summary>
        private static DoorCanopySlopeDirection ParseSlopeDirection(string raw)
        {
            return Enum.TryParse(raw, out DoorCanopySlopeDirection direction)
                ? direction
                : DoorCanopySlopeDirection.AwayFromWall;
        }

        /// <summary>
        /// Returns false with a message for empty text, for text the project units cannot parse, or
        /// for any exception thrown during parsing.
        /// </summary>
        private bool TryParseSlopeInput(out double slopeDegrees, out string error)
        {
            slopeDegrees = 0;
            error = null;

            var raw = SlopeInput?.Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                error = "Slope value is empty.";
                return false;
            }

            try
            {
                // Revit's slope spec is a rise-over-run ratio. The parsed value is a ratio
                // whatever unit the text was written in.
                if (UnitFormatUtils.TryParse(_uidoc.Document.GetUnits(), SpecTypeId.Slope, raw, out double slope))
                {
                    // The ratio becomes degrees through arctangent, for example 0.2679 gives about
                    // 15 degrees, and 1.0 gives 45 degrees.
                    slopeDegrees = Math.Atan(slope) * 180.0 / Math.PI;
                    _slopeDegrees = slopeDegrees;
                    return true;
                }
            }
            catch
            {
            }

            error = "Cannot parse the slope using project units. Example: " + FormatSlopeForProject(15.0);
            return false;
        }

        /// <summary>
        /// This is the inverse of TryParseSlopeInput: degrees go to a tan ratio, which is formatted
        /// with the project's slope options.
        /// </summary>
        private string FormatSlopeForProject(double slopeDegrees)
        {
            try
            {
                var slope = Math.Tan(slopeDegrees * Math.PI / 180.0);
                return UnitFormatUtils.Format(_uidoc.Document.GetUnits(), SpecTypeId.Slope, slope, false);
            }
            catch
            {
                // If formatting throws, plain degrees are shown with up to two decimals in the
                // current culture, for example 15.0 gives "15".
                return slopeDegrees.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Picks the label from the unit type id text. Ids containing "degrees" or "percent" get a
        /// short label. Anything else, or an exception, gives "project".
        /// </summary>
        private string GetProjectSlopeUnitLabel()
        {
            try
            {
                var formatOptions = _uidoc.Document.GetUnits().GetFormatOptions(SpecTypeId.Slope);
                var unitTypeId = formatOptions?.GetUnitTypeId()?.TypeId ?? string.Empty;
                if (unitTypeId.IndexOf("degrees", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return "degrees";
                }

                if (unitTypeId.IndexOf("percent", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return "%";
                }
            }
            catch
            {
            }

            return "project";
        }

        /// <summary>
        /// Safe to call more than once. Unsubscribing lets the application stop referencing this
        /// view model, and stopping the timer prevents a pending refresh.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _uidoc.Application.SelectionChanged -= OnSelectionChanged;
            _refreshTimer.Stop();
        }
    }

    /// <summary>
    /// With TransactionMode.Manual, Revit opens no transaction around the command, so any changes
    /// must run their own transactions.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class RoofFasciaCommand : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            var uidoc = uiapp.ActiveUIDocument;
            // The factory builds the window with a shell view model opened on the ExistingRoof
            // tab.
            var window = RevitWindowBase.ShowSingle<RoofFasciaWindow>(() =>
            {
                var win = new RoofFasciaWindow();
                var vm = new RoofToolShellViewModel(uidoc, win, RoofToolTab.ExistingRoof);
                win.DataContext = vm;
                return win;
            });

            // The tab is set again after the call, so the returned window shows ExistingRoof
            // however it was obtained.
            if (window?.DataContext is RoofToolShellViewModel vm)
            {
                vm.SelectedTab = RoofToolTab.ExistingRoof;
            }

            return Result.Succeeded;
        }
    }

    /// <summary>
    /// Optional element ids default to InvalidElementId, meaning "not chosen". The level offset is
    /// in feet, while the profile offsets are in mm.
    /// </summary>
    public sealed class RoofFasciaRequest
    {
        public ElementId RoofId { get; set; }
        public ElementId FasciaTypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId GutterTypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId LoadedProfileSymbolId { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Defaults to an empty list rather than null, so readers can enumerate it without a check.
        /// </summary>
        public IReadOnlyList<ElementId> DetailProfileCurveIds { get; set; } = Array.Empty<ElementId>();
        public double LevelOffsetFeet { get; set; }
        public SlabEdgeProfileAnchor ProfileAnchor { get; set; } = SlabEdgeProfileAnchor.BottomLeft;
        public RoofFasciaCreationMode Mode { get; set; }
        public bool CreateLowerGutter { get; set; }
        public bool FasciaIncludesLowerEaves { get; set; } = false;
        public bool FlipGutterEdge { get; set; } = false;
        public bool RestartFasciaPerEdge { get; set; } = false;
        public double ProfileRotationAngle { get; set; } = 0.0;
        public double ProfileHorizontalOffsetMm { get; set; } = 0.0;
        public double ProfileVerticalOffsetMm { get; set; } = 0.0;
        /// <summary>
        /// Defaults to 16 segments used to approximate an arc.
        /// </summary>
        public int ArcApproxSegmentCount { get; set; } = 16;
        public bool CreateUpperFascia { get; set; } = true;
        public bool ReplaceExistingGeneratedShape { get; set; } = true;
    }
}
