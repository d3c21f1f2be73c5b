/*
 * Backs the existing-roof tab. On construction it restores saved choices from RoofFasciaSettings,
 * fills the fascia, gutter, profile and level lists from the document, and starts listening to
 * Revit selection changes. Each selection change restarts a 250 ms timer, and the timer's tick
 * rebuilds the roof id list and re-queries command states. Execute saves the settings, copies the
 * current choices into a RoofFasciaRequest and passes a call to RoofFasciaEngine.ExecuteBatch to
 * RaiseRevit. The batch result is written back to the status properties through the WPF
 * dispatcher. CanExecute reads the mode, the part switches and the chosen types, so the setters of
 * those values call RaiseCommandStates.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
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
    /// <summary>
    /// The existing-roof tab of the roof fascia window: follows the roofs in the Revit selection,
    /// offers fascia, gutter and profile types and levels, and hands one batch request to
    /// RoofFasciaEngine. Dispose detaches SelectionChanged and saves the settings.
    /// </summary>
    public class RoofFasciaViewModel : RevitViewModelBase, IDisposable
    {
        /// <summary>
        /// Supplies the document, the current selection and the application whose SelectionChanged
        /// event is subscribed and later unsubscribed.
        /// </summary>
        private readonly UIDocument _uidoc;
        /// <summary>
        /// Debounce timer; OnSelectionChanged restarts it and its tick performs the refresh.
        /// </summary>
        private readonly DispatcherTimer _refreshTimer;
        /// <summary>
        /// Set once by Dispose; it makes a second Dispose a no-op, and OnSelectionChanged ignores
        /// events once it is set.
        /// </summary>
        private bool _isDisposed;

        /// <summary>
        /// Replaced wholesale by RefreshSelectionSnapshot, never mutated in place, which is what
        /// lets Execute hand the current list to a deferred callback.
        /// </summary>
        private List<ElementId> _roofIds = new List<ElementId>();
        private RoofFasciaTypeOption _selectedFasciaType;
        private RoofFasciaTypeOption _selectedGutterType;
        private RoofFasciaTypeOption _selectedLoadedProfile;
        private RoofFasciaTypeOption _selectedLevel;
        /// <summary>
        /// Kept as the enum; the view binds to it as a string through SelectedCreationMode.
        /// </summary>
        private RoofFasciaCreationMode _selectedMode;
        private SlabEdgeProfileAnchor _selectedProfileAnchor;
        private string _lastSummary = "Ready.";
        /// <summary>
        /// Never below 4: both the constructor and the ArcApproxSegmentCount setter clamp it.
        /// </summary>
        private int _arcApproxSegmentCount;
        private double _levelOffsetMm;
        private bool _createUpperFascia;
        private bool _createLowerGutter;
        private bool _flipGutterEdge;
        private bool _fasciaIncludesLowerEaves;
        private bool _restartFasciaPerEdge;
        private double _profileRotationAngle;
        private double _profileHorizontalOffsetMm;
        private double _profileVerticalOffsetMm;

        public ObservableCollection<RoofFasciaTypeOption> FasciaTypes { get; } = new ObservableCollection<RoofFasciaTypeOption>();
        public ObservableCollection<RoofFasciaTypeOption> GutterTypes { get; } = new ObservableCollection<RoofFasciaTypeOption>();
        public ObservableCollection<RoofFasciaTypeOption> LoadedProfiles { get; } = new ObservableCollection<RoofFasciaTypeOption>();
        public ObservableCollection<RoofFasciaTypeOption> LevelOptions { get; } = new ObservableCollection<RoofFasciaTypeOption>();
        /// <summary>
        /// Enum names as strings, so a value picked in the view parses back in the
        /// SelectedCreationMode setter.
        /// </summary>
        public IReadOnlyList<string> CreationModeOptions { get; } = Enum.GetNames(typeof(RoofFasciaCreationMode));
        public IReadOnlyList<string> ProfileAnchorOptions { get; } = Enum.GetNames(typeof(SlabEdgeProfileAnchor));

        public ICommand RefreshSelectionCommand { get; }
        public ICommand ExecuteCommand { get; }

        /// <summary>
        /// Order matters: fields are restored from settings before LoadTypeOptions, whose selection
        /// setters already call RaiseCommandStates. The first snapshot runs only after the lists
        /// exist.
        /// </summary>
        public RoofFasciaViewModel(UIDocument uidoc, Window window)
        {
            _uidoc = uidoc ?? throw new ArgumentNullException(nameof(uidoc));
            StatusText = "Select one or more roofs.";

            var settings = AQSettingsManager.Load<RoofFasciaSettings>(RoofFasciaSettings.Key) ?? new RoofFasciaSettings();
            // A missing or unparseable saved mode falls back to Basic, and a missing or
            // unparseable anchor falls back to BottomLeft.
            _selectedMode = Enum.TryParse(settings.SelectedMode, out RoofFasciaCreationMode mode) ? mode : RoofFasciaCreationMode.Basic;
            _selectedProfileAnchor = Enum.TryParse(settings.SelectedProfileAnchor, out SlabEdgeProfileAnchor anchor) ? anchor : SlabEdgeProfileAnchor.BottomLeft;
            // For example, a saved count of 0 becomes 4, while a saved 12 stays 12.
            _arcApproxSegmentCount = Math.Max(4, settings.ArcApproxSegmentCount);
            _levelOffsetMm = settings.LevelOffsetMm;
            _createUpperFascia = settings.CreateUpperFascia;
            _createLowerGutter = settings.CreateLowerGutter;
            _flipGutterEdge = settings.FlipGutterEdge;
            _fasciaIncludesLowerEaves = settings.FasciaIncludesLowerEaves;
            _restartFasciaPerEdge = settings.RestartFasciaPerEdge;
            _profileRotationAngle = settings.ProfileRotationAngle;
            _profileHorizontalOffsetMm = settings.ProfileHorizontalOffsetMm;
            _profileVerticalOffsetMm = settings.ProfileVerticalOffsetMm;

            // Refreshing is disabled while a batch is running (IsLoading), so the roof list cannot
            // change mid-run from the button.
            RefreshSelectionCommand = new RelayCommand(RefreshSelectionSnapshot, () => !IsLoading);
            ExecuteCommand = new RelayCommand(Execute, CanExecute);

            // Selection changes are debounced: one refresh 250 ms after the last change.
            _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _refreshTimer.Tick += OnRefreshTimerTick;

            LoadTypeOptions(settings);
            // Dispose must detach this handler, because the Revit application outlives the window.
            _uidoc.Application.SelectionChanged += OnSelectionChanged;
            // Picks up roofs that were already selected when the window opened, since no
            // SelectionChanged event has fired yet.
            RefreshSelectionSnapshot();
        }

        public string SelectedCreationMode
        {
            get => _selectedMode.ToString();
            set
            {
                // A string that does not parse is ignored and the previous mode is kept. Command
                // states are re-queried only on an actual change, because CanExecute branches on
                // the mode.
                if (Enum.TryParse(value, out RoofFasciaCreationMode mode) && SetProperty(ref _selectedMode, mode))
                    RaiseCommandStates();
            }
        }

        public string SelectedProfileAnchorName
        {
            get => _selectedProfileAnchor.ToString();
            set
            {
                if (Enum.TryParse(value, out SlabEdgeProfileAnchor anchor))
                    SetProperty(ref _selectedProfileAnchor, anchor);
            }
        }

        public RoofFasciaTypeOption SelectedFasciaType
        {
            get => _selectedFasciaType;
            // Every value that CanExecute reads re-queries command states on change. The same
            // pattern appears in the gutter, profile and part-switch setters.
            set { if (SetProperty(ref _selectedFasciaType, value)) RaiseCommandStates(); }
        }

        public RoofFasciaTypeOption SelectedGutterType
        {
            get => _selectedGutterType;
            set { if (SetProperty(ref _selectedGutterType, value)) RaiseCommandStates(); }
        }

        public RoofFasciaTypeOption SelectedLoadedProfile
        {
            get => _selectedLoadedProfile;
            set { if (SetProperty(ref _selectedLoadedProfile, value)) RaiseCommandStates(); }
        }

        /// <summary>
        /// CanExecute does not read the level, so there is no command refresh here. A null level
        /// reaches the request as InvalidElementId.
        /// </summary>
        public RoofFasciaTypeOption SelectedLevel
        {
            get => _selectedLevel;
            set => SetProperty(ref _selectedLevel, value);
        }

        public double LevelOffsetMm { get => _levelOffsetMm; set => SetProperty(ref _levelOffsetMm, value); }
        /// <summary>
        /// Values below 4 are clamped: setting 2 stores 4.
        /// </summary>
        public int ArcApproxSegmentCount { get => _arcApproxSegmentCount; set => SetProperty(ref _arcApproxSegmentCount, Math.Max(4, value)); }

        public bool CreateUpperFascia
        {
            get => _createUpperFascia;
            set { if (SetProperty(ref _createUpperFascia, value)) RaiseCommandStates(); }
        }

        public bool CreateLowerGutter
        {
            get => _createLowerGutter;
            set { if (SetProperty(ref _createLowerGutter, value)) RaiseCommandStates(); }
        }

        public bool FlipGutterEdge { get => _flipGutterEdge; set => SetProperty(ref _flipGutterEdge, value); }
        public bool FasciaIncludesLowerEaves { get => _fasciaIncludesLowerEaves; set => SetProperty(ref _fasciaIncludesLowerEaves, value); }
        public bool RestartFasciaPerEdge { get => _restartFasciaPerEdge; set => SetProperty(ref _restartFasciaPerEdge, value); }
        public double ProfileRotationAngle { get => _profileRotationAngle; set => SetProperty(ref _profileRotationAngle, value); }
        public double ProfileHorizontalOffsetMm { get => _profileHorizontalOffsetMm; set => SetProperty(ref _profileHorizontalOffsetMm, value); }
        public double ProfileVerticalOffsetMm { get => _profileVerticalOffsetMm; set => SetProperty(ref _profileVerticalOffsetMm, value); }

        /// <summary>
        /// These are computed from _roofIds; RefreshSelectionSnapshot raises their change
        /// notifications by hand.
        /// </summary>
        public bool HasSelectedRoofs => _roofIds.Count > 0;
        public string RoofStatus => _roofIds.Count == 0 ? "No roof selected" : $"{_roofIds.Count} roof(s) selected";

        public string LastSummary
        {
            get => _lastSummary;
            set => SetProperty(ref _lastSummary, value);
        }

        /// <summary>
        /// Basic needs a fascia or gutter type for each part switched on, and at least one part;
        /// Loaded Profile needs a profile.
        /// </summary>
        private bool CanExecute()
        {
            if (IsLoading || !HasSelectedRoofs)
                return false;

            // Example in Basic mode: with fascia on, gutter off and no fascia type, the result is
            // false; with both parts off it is also false. Any mode value other than the two
            // listed here is allowed.
            return _selectedMode switch
            {
                RoofFasciaCreationMode.Basic => (CreateUpperFascia || CreateLowerGutter)
                    && (!CreateUpperFascia || SelectedFasciaType != null)
                    && (!CreateLowerGutter || SelectedGutterType != null),
                RoofFasciaCreationMode.UseLoadedProfile => SelectedLoadedProfile != null,
                _ => true
            };
        }

        private void Execute()
        {
            // Re-checked here so that a call arriving without a CanExecute check does nothing.
            if (!CanExecute())
                return;

            // Settings are saved before the run, so the choices persist even if the engine throws.
            SaveSettings();
            IsLoading = true;
            ProgressValue = 0;
            StatusText = $"Processing {_roofIds.Count} roof(s)...";

            // Captured now because the callback runs later; a selection refresh in between assigns
            // a new list instead of altering this one.
            var roofIds = _roofIds;
            var request = new RoofFasciaRequest
            {
                FasciaTypeId = CreateUpperFascia ? SelectedFasciaType?.Id ?? ElementId.InvalidElementId : ElementId.InvalidElementId,
                GutterTypeId = CreateLowerGutter ? SelectedGutterType?.Id ?? ElementId.InvalidElementId : ElementId.InvalidElementId,
                LevelId = SelectedLevel?.Id ?? ElementId.InvalidElementId,
                LoadedProfileSymbolId = SelectedLoadedProfile?.Id ?? ElementId.InvalidElementId,
                LevelOffsetFeet = DCQUnitUtils.MmToFeet(LevelOffsetMm),
                ProfileAnchor = _selectedProfileAnchor,
                Mode = _selectedMode,
                CreateUpperFascia = CreateUpperFascia,
                CreateLowerGutter = CreateLowerGutter,
                FasciaIncludesLowerEaves = FasciaIncludesLowerEaves,
                FlipGutterEdge = FlipGutterEdge,
                RestartFasciaPerEdge = RestartFasciaPerEdge,
                ProfileRotationAngle = ProfileRotationAngle,
                ProfileHorizontalOffsetMm = ProfileHorizontalOffsetMm,
                ProfileVerticalOffsetMm = ProfileVerticalOffsetMm,
                ArcApproxSegmentCount = ArcApproxSegmentCount,
                ReplaceExistingGeneratedShape = true
            };

            RaiseRevit(app =>
            {
                // Uses the document from the application passed to the callback, not the one
                // captured in _uidoc.
                var result = RoofFasciaEngine.ExecuteBatch(app.ActiveUIDocument.Document, roofIds, request);
                // The property updates are marshalled to the WPF dispatcher, because the callback
                // is not assumed to run on the UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    IsLoading = false;
                    ProgressValue = 100;
                    // The engine messages are shown one per line, and its Summary becomes the
                    // status text.
                    LastSummary = string.Join(Environment.NewLine, result.Messages);
                    StatusText = result.Summary;
                    RaiseCommandStates();
                });
            }, ex =>
            {
                // Error path: loading is cleared and the message is shown both in the status text
                // and in a message box.
                IsLoading = false;
                StatusText = "Error: " + ex.Message;
                AQMessageBox.ShowError(ex.Message, "32.RoofFascia");
                RaiseCommandStates();
            });
        }

        /// <summary>
        /// Fascia and gutter types are collected by class, as the engine casts to them; saved
        /// choices come back by UniqueId, else the first entry. The level stays empty unless saved.
        /// </summary>
        private void LoadTypeOptions(RoofFasciaSettings settings)
        {
            var doc = _uidoc.Document;
            // Types are collected by class, so only FasciaType and GutterType elements appear in
            // these lists.
            Fill(FasciaTypes, new FilteredElementCollector(doc).OfClass(typeof(FasciaType)).Cast<ElementType>());
            Fill(GutterTypes, new FilteredElementCollector(doc).OfClass(typeof(GutterType)).Cast<ElementType>());
            // A symbol counts as a profile if either its own category or its family's category is
            // the profile-families category; a null category or family simply fails that test.
            Fill(LoadedProfiles, new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(s => s.Category?.Id.Value == (long)BuiltInCategory.OST_ProfileFamilies
                         || s.Family?.FamilyCategory?.Id.Value == (long)BuiltInCategory.OST_ProfileFamilies));

            // Levels are ordered by elevation and listed by level name alone, without the family
            // prefix used by Fill.
            LevelOptions.Clear();
            foreach (var level in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation))
                LevelOptions.Add(new RoofFasciaTypeOption { Name = level.Name, Id = level.Id, UniqueId = level.UniqueId });

            // A saved UniqueId that is no longer in the document falls back to the first entry. An
            // empty list leaves the choice null, which blocks Basic mode while that part is
            // switched on.
            SelectedFasciaType = FasciaTypes.FirstOrDefault(t => t.UniqueId == settings.SelectedFasciaTypeUniqueId) ?? FasciaTypes.FirstOrDefault();
            SelectedGutterType = GutterTypes.FirstOrDefault(t => t.UniqueId == settings.SelectedGutterTypeUniqueId) ?? GutterTypes.FirstOrDefault();
            SelectedLoadedProfile = LoadedProfiles.FirstOrDefault(t => t.UniqueId == settings.SelectedLoadedProfileUniqueId) ?? LoadedProfiles.FirstOrDefault();
            // There is no fallback for the level: it stays null unless the saved UniqueId still
            // matches.
            SelectedLevel = LevelOptions.FirstOrDefault(t => t.UniqueId == settings.SelectedLevelUniqueId);
        }

        /// <summary>
        /// Sorts by family name, then type name. The display is "Family : Type", or just the type
        /// name when the family name is empty. The FamilySymbol sequence is accepted here because
        /// IEnumerable is covariant.
        /// </summary>
        private static void Fill(ObservableCollection<RoofFasciaTypeOption> target, IEnumerable<ElementType> types)
        {
            target.Clear();
            foreach (var t in types.OrderBy(t => t.FamilyName).ThenBy(t => t.Name))
                target.Add(new RoofFasciaTypeOption { Name = string.IsNullOrEmpty(t.FamilyName) ? t.Name : $"{t.FamilyName} : {t.Name}", Id = t.Id, UniqueId = t.UniqueId });
        }

        /// <summary>
        /// Stopping and restarting pushes the tick 250 ms past the latest change, so a burst of
        /// changes produces a single refresh.
        /// </summary>
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isDisposed)
                return;
            _refreshTimer.Stop();
            _refreshTimer.Start();
        }

        private void OnRefreshTimerTick(object sender, EventArgs e)
        {
            // Stopped first so that one tick produces exactly one refresh until the next selection
            // change.
            _refreshTimer.Stop();
            RefreshSelectionSnapshot();
        }

        private void RefreshSelectionSnapshot()
        {
            var selectedIds = _uidoc.Selection.GetElementIds();
            // Only roofs are kept; a new list, so a queued run keeps the ids it was given.
            _roofIds = selectedIds
                .Select(id => _uidoc.Document.GetElement(id))
                .OfType<RoofBase>()
                .Select(r => r.Id)
                .Distinct()
                .ToList();

            // SelectedCount counts every selected element and ItemCount counts only roofs; for
            // example, 3 walls and 2 roofs give 5 and 2.
            SelectedCount = selectedIds.Count;
            ItemCount = _roofIds.Count;
            // Computed properties have no setter, so the view is told about their changes
            // explicitly.
            OnPropertyChanged(nameof(HasSelectedRoofs));
            OnPropertyChanged(nameof(RoofStatus));
            StatusText = _roofIds.Count == 0 ? "No roof in the current selection." : $"{_roofIds.Count} roof(s) ready.";
            RaiseCommandStates();
        }

        /// <summary>
        /// Asks WPF to re-query CanExecute on every command, including RefreshSelectionCommand's
        /// IsLoading check.
        /// </summary>
        private static void RaiseCommandStates() => CommandManager.InvalidateRequerySuggested();

        /// <summary>
        /// Stores the chosen items by UniqueId, which LoadTypeOptions matches against on the next
        /// load. Failures are only logged, so neither Execute nor Dispose is interrupted.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                AQSettingsManager.Save(RoofFasciaSettings.Key, new RoofFasciaSettings
                {
                    SelectedLoadedProfileUniqueId = SelectedLoadedProfile?.UniqueId,
                    SelectedFasciaTypeUniqueId = SelectedFasciaType?.UniqueId,
                    SelectedGutterTypeUniqueId = SelectedGutterType?.UniqueId,
                    SelectedLevelUniqueId = SelectedLevel?.UniqueId,
                    SelectedMode = _selectedMode.ToString(),
                    SelectedProfileAnchor = _selectedProfileAnchor.ToString(),
                    ArcApproxSegmentCount = ArcApproxSegmentCount,
                    LevelOffsetMm = LevelOffsetMm,
                    CreateUpperFascia = CreateUpperFascia,
                    CreateLowerGutter = CreateLowerGutter,
                    FlipGutterEdge = FlipGutterEdge,
                    FasciaIncludesLowerEaves = FasciaIncludesLowerEaves,
                    RestartFasciaPerEdge = RestartFasciaPerEdge,
                    ProfileRotationAngle = ProfileRotationAngle,
                    ProfileHorizontalOffsetMm = ProfileHorizontalOffsetMm,
                    ProfileVerticalOffsetMm = ProfileVerticalOffsetMm
                });
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("RoofFasciaViewModel.SaveSettings", ex);
            }
        }

        /// <summary>
        /// Safe to call more than once. It saves the settings, detaches from SelectionChanged and
        /// stops the timer, and each detach step swallows its own exception so the rest still run.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;
            _isDisposed = true;
            SaveSettings();
            try { _uidoc.Application.SelectionChanged -= OnSelectionChanged; } catch { }
            try { _refreshTimer.Stop(); } catch { }
        }
    }
}
