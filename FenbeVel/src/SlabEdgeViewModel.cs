/*
 * Drives a WPF panel that adds edge geometry to Revit floors using one of three modes: a railing
 * type, a loaded profile family symbol, or a profile picked from detail curves. The constructor
 * restores saved settings and fills the type and level lists, then subscribes to selection
 * changes. Those changes pass through a 250 ms timer before the snapshot of selected floor ids is
 * rebuilt. Execute packs the chosen options into a request and hands it with the floor ids to
 * SlabEdgeEngine.ExecuteBatch inside RaiseRevit. Settings are saved before each run and again on
 * Dispose.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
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
    /// View model bound to the slab edge window. It holds the current floor selection, the chosen
    /// mode and the profile placement options, and it must be disposed so that the selection
    /// handler is detached and the timer is stopped.
    /// </summary>
    public class SlabEdgeViewModel : RevitViewModelBase, IDisposable
    {
        #region Private Fields

        private readonly UIDocument _uidoc;
        /// <summary>
        /// Debounce timer for selection changes. Every change restarts it, so a burst of events
        /// leads to a single snapshot rebuild.
        /// </summary>
        private readonly DispatcherTimer _refreshTimer;
        /// <summary>
        /// Set once by Dispose. After that, OnSelectionChanged ignores events and a second Dispose
        /// returns at once.
        /// </summary>
        private bool _isDisposed;

        /// <summary>
        /// Distinct ids of the Floor elements in the last selection snapshot.
        /// RefreshSelectionSnapshot replaces the whole list each time, so an empty selection leaves
        /// it empty and Execute disabled.
        /// </summary>
        private List<ElementId> _floorIds = new List<ElementId>();
        private SlabEdgeTypeOption _selectedLoadedProfile;
        private SlabEdgeTypeOption _selectedRailingType;
        private SlabEdgeTypeOption _selectedLevel;
        private string _lastSummary = "Ready.";
        private SlabEdgeCreationMode _selectedMode = SlabEdgeCreationMode.UseLoadedProfile;
        private SlabEdgeProfileAnchor _selectedProfileAnchor = SlabEdgeProfileAnchor.BottomLeft;
        /// <summary>
        /// Kept at 4 or more both when loading settings and in the property setter.
        /// </summary>
        private int _arcApproxSegmentCount = 16;
        private double _levelOffsetMm = 0.0;
        private double _profileRotationAngle = 0.0;
        private double _profileHorizontalOffsetMm = 0.0;
        private double _profileVerticalOffsetMm = 0.0;
        /// <summary>
        /// Curves from the last pick. A new pick replaces the list and ClearDetailProfile empties
        /// it, so HasDetailProfile and the Clear command depend on its count.
        /// </summary>
        private List<ElementId> _detailProfileCurveIds = new List<ElementId>();
        private string _detailProfileStatus = "NO DETAIL PROFILE";

        #endregion

        #region Public Collections

        public ObservableCollection<SlabEdgeTypeOption> LoadedProfiles { get; } =
            new ObservableCollection<SlabEdgeTypeOption>();

        public ObservableCollection<SlabEdgeTypeOption> RailingTypes { get; } =
            new ObservableCollection<SlabEdgeTypeOption>();

        public ObservableCollection<SlabEdgeTypeOption> LevelOptions { get; } =
            new ObservableCollection<SlabEdgeTypeOption>();

        /// <summary>
        /// These strings must match exactly the literals in the SelectedCreationMode getter and
        /// setter, because any string that is not recognised falls back to Use Loaded Profile.
        /// </summary>
        public ObservableCollection<string> CreationModeOptions { get; } =
            new ObservableCollection<string>
            {
                "Use Railing",
                "Use Loaded Profile",
                "Use DetailLine Profile"
            };

        /// <summary>
        /// These strings must match AnchorToDisplay and DisplayToAnchor character for character;
        /// any mismatch silently maps to Bottom Left.
        /// </summary>
        public ObservableCollection<string> ProfileAnchorOptions { get; } =
            new ObservableCollection<string>
            {
                "Top Left",
                "Top Middle",
                "Top Right",
                "Middle Left",
                "Center",
                "Middle Right",
                "Bottom Left",
                "Bottom Middle",
                "Bottom Right"
            };

        #endregion

        #region Commands

        public ICommand RefreshSelectionCommand { get; }
        public ICommand PickDetailProfileCommand { get; }
        public ICommand ClearDetailProfileCommand { get; }
        public ICommand ExecuteCommand { get; }

        #endregion

        #region Constructor

        public SlabEdgeViewModel(UIDocument uidoc, Window window)
        {
            _uidoc = uidoc ?? throw new ArgumentNullException(nameof(uidoc));

            Title = "FenbeVel - 31.SlabEdge";
            StatusText = "Chon 1 hoac nhieu Floor. Sau do chon 1 trong 3 phuong an: Railing, Loaded Profile, hoac DetailLine Profile.";

            // A null result from Load, when nothing is stored, falls back to default settings, so
            // every field below always receives a value.
            var settings = AQSettingsManager.Load<SlabEdgeSettings>("SlabEdge") ?? new SlabEdgeSettings();
            _selectedMode = ParseMode(settings.SelectedMode);
            _selectedProfileAnchor = ParseAnchor(settings.SelectedProfileAnchor);
            // A stored value below 4 is raised to 4; for example, a stored 2 becomes 4.
            _arcApproxSegmentCount = Math.Max(4, settings.ArcApproxSegmentCount);
            _levelOffsetMm = settings.LevelOffsetMm;
            _profileRotationAngle = settings.ProfileRotationAngle;
            _profileHorizontalOffsetMm = settings.ProfileHorizontalOffsetMm;
            _profileVerticalOffsetMm = settings.ProfileVerticalOffsetMm;

            RefreshSelectionCommand = new RelayCommand(
                () => RequestRefresh(immediate: true),
                () => !IsLoading);

            PickDetailProfileCommand = new RelayCommand(
                OnPickDetailProfile,
                () => !IsLoading);

            // Clear is enabled only while picked curves exist, and only when nothing is loading.
            ClearDetailProfileCommand = new RelayCommand(
                ClearDetailProfile,
                () => !IsLoading && _detailProfileCurveIds.Count > 0);

            ExecuteCommand = new RelayCommand(
                Execute,
                CanExecute);

            _refreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            _refreshTimer.Tick += OnRefreshTimerTick;

            // Order matters here. The lists are filled before the first snapshot because
            // RefreshSelectionSnapshot sums their counts into ItemCount. The immediate refresh
            // then takes up a floor selection that already exists, without waiting for a selection
            // event.
            LoadTypeOptions(settings);
            _uidoc.Application.SelectionChanged += OnSelectionChanged;
            RequestRefresh(immediate: true);
        }

        #endregion

        #region Public Properties

        public string Title { get; }

        public string SelectedCreationMode
        {
            // Maps the mode enum to its display string; any value other than the two named cases
            // shows as Use Loaded Profile.
            get => _selectedMode switch
            {
                SlabEdgeCreationMode.UseRailing => "Use Railing",
                SlabEdgeCreationMode.UseDetailLineProfile => "Use DetailLine Profile",
                _ => "Use Loaded Profile",
            };
            set
            {
                // A null or unknown string selects UseLoadedProfile, so the mode can never end up
                // unset.
                var mode = value switch
                {
                    "Use Railing" => SlabEdgeCreationMode.UseRailing,
                    "Use DetailLine Profile" => SlabEdgeCreationMode.UseDetailLineProfile,
                    _ => SlabEdgeCreationMode.UseLoadedProfile,
                };

                // Only a real change notifies the derived visibility, title and description
                // properties and requeries the commands, because all of them read _selectedMode.
                if (SetProperty(ref _selectedMode, mode))
                {
                    OnPropertyChanged(nameof(IsRailingMode));
                    OnPropertyChanged(nameof(IsLoadedProfileMode));
                    OnPropertyChanged(nameof(IsDetailLineProfileMode));
                    OnPropertyChanged(nameof(ShowLevelSettings));
                    OnPropertyChanged(nameof(ShowProfileAnchorSettings));
                    OnPropertyChanged(nameof(ShowArcApproxSettings));
                    OnPropertyChanged(nameof(LevelSettingTitle));
                    OnPropertyChanged(nameof(ModeDescription));
                    RaiseCommandStates();
                }
            }
        }

        public string SelectedProfileAnchorName
        {
            get => AnchorToDisplay(_selectedProfileAnchor);
            set
            {
                var anchor = DisplayToAnchor(value);
                if (SetProperty(ref _selectedProfileAnchor, anchor))
                    RaiseCommandStates();
            }
        }

        public bool IsRailingMode => _selectedMode == SlabEdgeCreationMode.UseRailing;
        public bool IsLoadedProfileMode => _selectedMode == SlabEdgeCreationMode.UseLoadedProfile;
        public bool IsDetailLineProfileMode => _selectedMode == SlabEdgeCreationMode.UseDetailLineProfile;
        /// <summary>
        /// The level panel is shown in every mode; only its title changes, through
        /// LevelSettingTitle.
        /// </summary>
        public bool ShowLevelSettings => true;
        public bool ShowProfileAnchorSettings => IsLoadedProfileMode || IsDetailLineProfileMode;
        public bool ShowArcApproxSettings => IsLoadedProfileMode || IsDetailLineProfileMode;

        public string LevelSettingTitle => IsRailingMode
            ? "RAILING BASE LEVEL"
            : "PROFILE PATH LEVEL";

        public string ModeDescription => _selectedMode switch
        {
            SlabEdgeCreationMode.UseRailing =>
                "Tao native railing bam theo boundary loops cua tung floor da chon.",
            SlabEdgeCreationMode.UseDetailLineProfile =>
                "Pick closed detail profile, sau do tao doi tuong generated sweep bam theo boundary loops cua tung floor da chon.",
            _ =>
                "Chon profile family da load trong project, sau do tao doi tuong generated sweep bam theo boundary loops cua tung floor da chon."
        };

        /// <summary>
        /// Returns null when no floors are selected. One floor shows its id value; more show a
        /// count, for example 3 floors give "3 floor(s)".
        /// </summary>
        public string FloorStatus => _floorIds.Count switch
        {
            0 => null,
            1 => $"ID {_floorIds[0].Value}",
            _ => $"{_floorIds.Count} floor(s)"
        };

        public bool HasSelectedFloors => _floorIds.Count > 0;

        public string DetailProfileStatus
        {
            get => _detailProfileStatus;
            set => SetProperty(ref _detailProfileStatus, value);
        }

        public bool HasDetailProfile => _detailProfileCurveIds.Count > 0;
        public bool HasLoadedProfile => SelectedLoadedProfile != null;

        public SlabEdgeTypeOption SelectedLevel
        {
            get => _selectedLevel;
            set => SetProperty(ref _selectedLevel, value);
        }

        public double LevelOffsetMm
        {
            get => _levelOffsetMm;
            set => SetProperty(ref _levelOffsetMm, value);
        }

        public int ArcApproxSegmentCount
        {
            get => _arcApproxSegmentCount;
            // Values below 4 are raised before storing; for example, setting 2 stores 4 and
            // notifies with 4.
            set => SetProperty(ref _arcApproxSegmentCount, Math.Max(4, value));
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

        public SlabEdgeTypeOption SelectedLoadedProfile
        {
            get => _selectedLoadedProfile;
            set
            {
                if (SetProperty(ref _selectedLoadedProfile, value))
                {
                    OnPropertyChanged(nameof(HasLoadedProfile));
                    RaiseCommandStates();
                }
            }
        }

        public SlabEdgeTypeOption SelectedRailingType
        {
            get => _selectedRailingType;
            set
            {
                if (SetProperty(ref _selectedRailingType, value))
                    RaiseCommandStates();
            }
        }

        public string LastSummary
        {
            get => _lastSummary;
            set => SetProperty(ref _lastSummary, value);
        }

        #endregion

        #region Command Methods

        /// <summary>
        /// Requires floors and no run in progress. It then checks only the input the current mode
        /// needs: a railing type, picked curves, or a loaded profile.
        /// </summary>
        private bool CanExecute()
        {
            if (IsLoading || !HasSelectedFloors)
                return false;

            return _selectedMode switch
            {
                SlabEdgeCreationMode.UseRailing => SelectedRailingType != null,
                SlabEdgeCreationMode.UseDetailLineProfile => HasDetailProfile,
                _ => HasLoadedProfile
            };
        }

        private void Execute()
        {
            // Checked again because Execute can be reached while the state has changed since the
            // button last requeried.
            if (!CanExecute())
            {
                AQMessageBox.ShowWarning("Selection hoac tham so mode hien tai chua hop le.");
                return;
            }

            // Saved before the run, so the chosen options persist even if the batch then fails.
            SaveSettings();

            IsLoading = true;
            ProgressValue = 0;
            StatusText = $"Dang xu ly {_floorIds.Count} floor...";

            // All three type ids are filled whatever the mode, with InvalidElementId for each one
            // missing; Mode tells the engine which to use.
            var request = new SlabEdgeRequest
            {
                FloorId = ElementId.InvalidElementId, // batch mode uses explicit floor ids
                LoadedProfileSymbolId = SelectedLoadedProfile?.Id ?? ElementId.InvalidElementId,
                RailingTypeId = SelectedRailingType?.Id ?? ElementId.InvalidElementId,
                LevelId = SelectedLevel?.Id ?? ElementId.InvalidElementId,
                LevelOffsetFeet = DCQUnitUtils.MmToFeet(LevelOffsetMm),
                DetailProfileCurveIds = _detailProfileCurveIds.ToList(),
                Mode = _selectedMode,
                ProfileAnchor = _selectedProfileAnchor,
                ArcApproxSegmentCount = ArcApproxSegmentCount,
                ProfileRotationAngle = ProfileRotationAngle,
                ProfileHorizontalOffsetMm = ProfileHorizontalOffsetMm,
                ProfileVerticalOffsetMm = ProfileVerticalOffsetMm,
                ReplaceExistingGeneratedShape = true
            };

            RaiseRevit(
                app =>
                {
                    try
                    {
                        // The document is taken from _uidoc, the document whose floors, types and
                        // levels were collected, not from whichever document is active now.
                        var result = SlabEdgeEngine.ExecuteBatch(
                            _uidoc.Document,
                            _floorIds,
                            request);

                        // Bound properties are updated through the WPF dispatcher. IsLoading is
                        // cleared here, which re-enables the commands after the run.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            IsLoading = false;
                            ProgressValue = 100;
                            LastSummary = result.Summary;
                            // The status text depends on result.Success and reports how many
                            // floors succeeded out of the total; the full detail goes to
                            // LastSummary.
                            StatusText = result.Success
                                ? $"Hoan tat mode {result.ModeName} cho {result.SuccessFloorCount}/{result.FloorCount} floor."
                                : $"Hoan tat voi loi. Success {result.SuccessFloorCount}/{result.FloorCount} floor.";
                            RaiseCommandStates();
                        });
                    }
                    catch (Exception ex)
                    {
                        // An exception thrown by the engine is reported through the dispatcher in
                        // the same way, clearing IsLoading so the window does not stay locked.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            IsLoading = false;
                            StatusText = "Loi: " + ex.Message;
                            AQMessageBox.ShowError(ex.Message, "31.SlabEdge");
                            RaiseCommandStates();
                        });
                    }
                },
                ex =>
                {
                    IsLoading = false;
                    StatusText = "Loi: " + ex.Message;
                    AQMessageBox.ShowError(ex.Message, "31.SlabEdge");
                    RaiseCommandStates();
                });
        }

        #endregion

        #region Detail Profile Methods

        private void OnPickDetailProfile()
        {
            try
            {
                // The filter lets only detail curves be picked. When the user ends the pick with
                // cancel, Revit throws OperationCanceledException, which is caught below.
                var refs = _uidoc.Selection.PickObjects(
                    ObjectType.Element,
                    new DetailCurveOnlySelectionFilter(),
                    "Pick closed detail lines / arcs for profile...");

                // Picked references are reduced to distinct element ids, and they replace any
                // earlier pick rather than adding to it.
                _detailProfileCurveIds = refs
                    .Select(r => r.ElementId)
                    .Distinct()
                    .ToList();

                DetailProfileStatus = _detailProfileCurveIds.Count > 0
                    ? $"PICKED {_detailProfileCurveIds.Count} DETAIL CURVE(S)"
                    : "NO DETAIL PROFILE";

                // Raised separately because HasDetailProfile is computed from the list and the
                // DetailProfileStatus setter does not notify it.
                OnPropertyChanged(nameof(HasDetailProfile));
                RaiseCommandStates();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // User cancelled—not an error
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("SlabEdge.OnPickDetailProfile", ex);
                AQMessageBox.ShowError(ex.Message, "31.SlabEdge");
            }
        }

        /// <summary>
        /// Empties the curve list in place and resets the status. Command states are then
        /// requeried, so Execute becomes disabled in DetailLine mode.
        /// </summary>
        private void ClearDetailProfile()
        {
            _detailProfileCurveIds.Clear();
            DetailProfileStatus = "NO DETAIL PROFILE";
            OnPropertyChanged(nameof(HasDetailProfile));
            RaiseCommandStates();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Reads profile symbols, railing types and levels from the document, then restores the
        /// saved choices by UniqueId.
        /// </summary>
        private void LoadTypeOptions(SlabEdgeSettings settings)
        {
            var document = _uidoc.Document;

            // Profile symbols are sorted by family name and then by type name, and shown as
            // "Family : Type".
            var profiles = new FilteredElementCollector(document)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .Where(IsLoadedProfileSymbol)
                .OrderBy(t => t.FamilyName)
                .ThenBy(t => t.Name)
                .Select(t => new SlabEdgeTypeOption
                {
                    Name = $"{t.FamilyName} : {t.Name}",
                    Id = t.Id,
                    UniqueId = t.UniqueId,
                })
                .ToList();

            var railingTypes = new FilteredElementCollector(document)
                .OfClass(typeof(RailingType))
                .Cast<RailingType>()
                .OrderBy(t => t.Name)
                .Select(t => new SlabEdgeTypeOption
                {
                    Name = t.Name,
                    Id = t.Id,
                    UniqueId = t.UniqueId,
                })
                .ToList();

            // Levels are sorted by elevation, and the label includes the elevation converted to
            // whole millimetres; for example, an elevation of 10 ft shows as "(3048 mm)".
            var levels = new FilteredElementCollector(document)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .Select(l => new SlabEdgeTypeOption
                {
                    Name = $"{l.Name} ({DCQUnitUtils.FeetToMm(l.Elevation):F0} mm)",
                    Id = l.Id,
                    UniqueId = l.UniqueId,
                })
                .ToList();

            // Each collection is cleared and refilled rather than replaced, because the properties
            // are get-only and the same instances stay bound to the UI.
            LoadedProfiles.Clear();
            foreach (var item in profiles)
                LoadedProfiles.Add(item);

            RailingTypes.Clear();
            foreach (var item in railingTypes)
                RailingTypes.Add(item);

            LevelOptions.Clear();
            foreach (var item in levels)
                LevelOptions.Add(item);

            // Restores the saved profile by UniqueId. If it is not found, the first entry is used;
            // if the list is empty, the value is null, which disables Execute in Loaded Profile
            // mode.
            SelectedLoadedProfile = LoadedProfiles.FirstOrDefault(t => t.UniqueId == settings.SelectedLoadedProfileUniqueId)
                                    ?? LoadedProfiles.FirstOrDefault();

            SelectedRailingType = RailingTypes.FirstOrDefault(t => t.UniqueId == settings.SelectedRailingTypeUniqueId)
                                  ?? RailingTypes.FirstOrDefault();

            // No fallback level: with none chosen the engine keeps each floor's own height.
            SelectedLevel = LevelOptions.FirstOrDefault(t => t.UniqueId == settings.SelectedLevelUniqueId);

            // The anchor field was already set in the constructor. Routing it through the display
            // setter keeps the value the same, and so raises no change.
            SelectedProfileAnchorName = AnchorToDisplay(ParseAnchor(settings.SelectedProfileAnchor));

            // The constructor wrote _selectedMode directly, bypassing the SelectedCreationMode
            // setter, so every dependent property is notified here.
            OnPropertyChanged(nameof(SelectedCreationMode));
            OnPropertyChanged(nameof(IsRailingMode));
            OnPropertyChanged(nameof(IsLoadedProfileMode));
            OnPropertyChanged(nameof(IsDetailLineProfileMode));
            OnPropertyChanged(nameof(ShowLevelSettings));
            OnPropertyChanged(nameof(ShowProfileAnchorSettings));
            OnPropertyChanged(nameof(ShowArcApproxSettings));
            OnPropertyChanged(nameof(LevelSettingTitle));
            OnPropertyChanged(nameof(ModeDescription));
            OnPropertyChanged(nameof(HasLoadedProfile));
        }

        /// <summary>
        /// Selection events that arrive after Dispose are dropped. Any other event only schedules a
        /// debounced refresh.
        /// </summary>
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isDisposed)
                return;

            RequestRefresh();
        }

        /// <summary>
        /// The immediate path cancels any pending tick and rebuilds now. The other path restarts
        /// the interval; for example, three events 100 ms apart lead to one refresh 250 ms after
        /// the last of them.
        /// </summary>
        private void RequestRefresh(bool immediate = false)
        {
            if (immediate)
            {
                _refreshTimer.Stop();
                RefreshSelectionSnapshot();
                return;
            }

            _refreshTimer.Stop();
            _refreshTimer.Start();
        }

        /// <summary>
        /// Stopped first so that each tick acts once, making the timer a one-shot until the next
        /// request restarts it.
        /// </summary>
        private void OnRefreshTimerTick(object sender, EventArgs e)
        {
            _refreshTimer.Stop();
            RefreshSelectionSnapshot();
        }

        private void RefreshSelectionSnapshot()
        {
            // The ids are materialised once, because both the floor filter and SelectedCount use
            // them.
            var selectedIds = _uidoc.Selection.GetElementIds().ToList();

            // OfType<Floor> drops every element that is not a Floor, including nulls for ids the
            // document cannot resolve.
            _floorIds = selectedIds
                .Select(id => _uidoc.Document.GetElement(id))
                .OfType<Floor>()
                .Select(e => e.Id)
                .Distinct()
                .ToList();

            // Counts every selected element, not only floors; for example, 5 selected items of
            // which 2 are floors give 5 here and 2 floors.
            SelectedCount = selectedIds.Count;
            ItemCount = LoadedProfiles.Count + RailingTypes.Count + LevelOptions.Count;

            OnPropertyChanged(nameof(FloorStatus));
            OnPropertyChanged(nameof(HasSelectedFloors));

            StatusText = _floorIds.Count switch
            {
                0 => "Chua thay Floor trong selection hien tai.",
                1 => "Selection synced. 1 floor ready.",
                _ => $"Selection synced. {_floorIds.Count} floor ready for batch execute."
            };

            RaiseCommandStates();
        }

        /// <summary>
        /// Calls InvalidateRequerySuggested, which makes WPF's CommandManager raise
        /// RequerySuggested so that listening commands re-evaluate whether they can execute.
        /// </summary>
        private void RaiseCommandStates()
        {
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Enums are stored as their names, which ParseMode and ParseAnchor read back. Choices are
        /// stored by UniqueId, and an absent choice is stored as null. Errors are only logged, so a
        /// failed save blocks neither Execute nor Dispose.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                var settings = new SlabEdgeSettings
                {
                    SelectedMode = _selectedMode.ToString(),
                    SelectedLoadedProfileUniqueId = SelectedLoadedProfile?.UniqueId,
                    SelectedRailingTypeUniqueId = SelectedRailingType?.UniqueId,
                    SelectedLevelUniqueId = SelectedLevel?.UniqueId,
                    SelectedProfileAnchor = _selectedProfileAnchor.ToString(),
                    LevelOffsetMm = LevelOffsetMm,
                    ArcApproxSegmentCount = ArcApproxSegmentCount,
                    ProfileRotationAngle = ProfileRotationAngle,
                    ProfileHorizontalOffsetMm = ProfileHorizontalOffsetMm,
                    ProfileVerticalOffsetMm = ProfileVerticalOffsetMm
                };

                AQSettingsManager.Save("SlabEdge", settings);
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("SlabEdgeViewModel.SaveSettings", ex);
            }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// The flag is set first so that selection events arriving during teardown are ignored.
        /// Settings are then saved, and the handler and timer are released, each in its own try so
        /// one failure does not skip the other.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            _isDisposed = true;
            SaveSettings();

            try { _uidoc.Application.SelectionChanged -= OnSelectionChanged; }
            catch { }

            try { _refreshTimer.Stop(); }
            catch { }
        }

        #endregion

        #region Static Helpers

        /// <summary>
        /// Accepts a symbol when either its own category id or its family's category id equals the
        /// constant. Any missing link in the chain gives null, which counts as no match.
        /// </summary>
        private static bool IsLoadedProfileSymbol(FamilySymbol symbol)
        {
            if (symbol == null) return false;

            const int ProfileCategoryId = -2003000;

            bool catMatch = symbol.Category?.Id?.Value == ProfileCategoryId;
            bool famMatch = symbol.Family?.FamilyCategory?.Id?.Value == ProfileCategoryId;

            return catMatch || famMatch;
        }

        /// <summary>
        /// Null, empty or unknown names fall back to UseLoadedProfile. Enum.TryParse also accepts
        /// numeric strings.
        /// </summary>
        private static SlabEdgeCreationMode ParseMode(string raw)
        {
            return Enum.TryParse<SlabEdgeCreationMode>(raw, out var mode)
                ? mode
                : SlabEdgeCreationMode.UseLoadedProfile;
        }

        /// <summary>
        /// Null, empty or unknown names fall back to BottomLeft.
        /// </summary>
        private static SlabEdgeProfileAnchor ParseAnchor(string raw)
        {
            return Enum.TryParse<SlabEdgeProfileAnchor>(raw, out var anchor)
                ? anchor
                : SlabEdgeProfileAnchor.BottomLeft;
        }

        /// <summary>
        /// BottomLeft, and any value outside the named cases, shows as "Bottom Left".
        /// </summary>
        private static string AnchorToDisplay(SlabEdgeProfileAnchor anchor) => anchor switch
        {
            SlabEdgeProfileAnchor.TopLeft => "Top Left",
            SlabEdgeProfileAnchor.TopMiddle => "Top Middle",
            SlabEdgeProfileAnchor.TopRight => "Top Right",
            SlabEdgeProfileAnchor.MiddleLeft => "Middle Left",
            SlabEdgeProfileAnchor.Center => "Center",
            SlabEdgeProfileAnchor.MiddleRight => "Middle Right",
            SlabEdgeProfileAnchor.BottomMiddle => "Bottom Middle",
            SlabEdgeProfileAnchor.BottomRight => "Bottom Right",
            _ => "Bottom Left"
        };

        /// <summary>
        /// The match is exact and case-sensitive; any other string, null included, maps to
        /// BottomLeft.
        /// </summary>
        private static SlabEdgeProfileAnchor DisplayToAnchor(string display) => display switch
        {
            "Top Left" => SlabEdgeProfileAnchor.TopLeft,
            "Top Middle" => SlabEdgeProfileAnchor.TopMiddle,
            "Top Right" => SlabEdgeProfileAnchor.TopRight,
            "Middle Left" => SlabEdgeProfileAnchor.MiddleLeft,
            "Center" => SlabEdgeProfileAnchor.Center,
            "Middle Right" => SlabEdgeProfileAnchor.MiddleRight,
            "Bottom Middle" => SlabEdgeProfileAnchor.BottomMiddle,
            "Bottom Right" => SlabEdgeProfileAnchor.BottomRight,
            _ => SlabEdgeProfileAnchor.BottomLeft
        };

        #endregion

        #region Selection Filter

        /// <summary>
        /// Allows whole detail curve elements and rejects every sub-element reference, so picks
        /// resolve only to curve ids.
        /// </summary>
        private sealed class DetailCurveOnlySelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem) => elem is DetailCurve;
            public bool AllowReference(Reference reference, XYZ position) => false;
        }

        #endregion
    }
}
