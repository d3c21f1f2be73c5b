/*
 * Scans the materials used by elements in the document's categories, lists them with per-category
 * element counts and current colours, and writes a chosen RGB value, or per-material unique
 * colours, to each material's shading and/or surface pattern foreground and background. The
 * constructor restores the saved settings, builds the category list, and starts one scan. Scans
 * and applies go through RaiseRevit, and their results are handed back with
 * Application.Current.Dispatcher.Invoke. A scan result is held in _materialCache. Checking
 * categories or switching targets rebuilds the visible rows from that cache through
 * ApplyCachedFilters and does not rescan. Dispose writes the current choices back to the settings
 * store.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using FenbeVel.WPF;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FenbeVel
{
    public partial class RGBMaterialViewModel : RevitViewModelBase, IDisposable
    {
        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        private bool _isDisposed = false;
        /// <summary>
        /// True while SelectAllCategories sets every category at once, so each item's
        /// OnCheckedChanged callback skips its own rebuild and a single ApplyCachedFilters runs
        /// afterwards.
        /// </summary>
        private bool _isBatchUpdating;
        /// <summary>
        /// Loaded once in the constructor and read by AddCategoryItem; its fields are overwritten
        /// and saved only in Dispose.
        /// </summary>
        private readonly RGBMaterialSettings _settings;

        /// <summary>
        /// Rows bound to the grid; ApplyCachedFilters clears and refills them as a whole rather
        /// than patching them.
        /// </summary>
        private ObservableCollection<RGBMaterialRow> _materials = new ObservableCollection<RGBMaterialRow>();
        private ICollectionView _materialView;
        private ICollectionView _categoryView;
        private string _searchText;
        private int _r;
        private int _g;
        private int _b;
        private bool _applyToShading = true;
        private bool _applyToSurfaceForeground;
        private bool _applyToSurfaceBackground;
        private RGBMaterialUniqueColorMode _uniqueColorMode;
        /// <summary>
        /// ApplyCachedFilters sometimes assigns this directly, bypassing the setter, so the rebuilt
        /// rows are not looped over a second time.
        /// </summary>
        private bool _selectAll = true;
        private bool _selectAllCategories = true;

        // Discipline INDICES
        private bool _showArchitecture = true;
        private bool _showStructure = false;
        private bool _showMEPG = false;
        /// <summary>
        /// Every category listed here is scanned, checked or not; the checked state only filters
        /// the cached results afterwards.
        /// </summary>
        public ObservableCollection<RGBMaterialCategoryItem> Categories { get; } = new ObservableCollection<RGBMaterialCategoryItem>();

        /// <summary>
        /// Full result of the last scan, replaced as a whole by RefreshPreview; entries are edited
        /// in place after an apply so the rebuilt rows show the new colours.
        /// </summary>
        private List<RGBMaterialInfo> _materialCache = new List<RGBMaterialInfo>();

        /// <summary>
        /// The order matters: the views and filters must exist before LoadCategories and
        /// RefreshPreview run, because the scan ends in ApplyCachedFilters, which refreshes
        /// MaterialView.
        /// </summary>
        public RGBMaterialViewModel(UIDocument uidoc)
        {
            _uidoc = uidoc;
            _doc = uidoc.Document;
            _settings = AQSettingsManager.Load<RGBMaterialSettings>("RGBMaterial");
            
            _r = _settings.R;
            _g = _settings.G;
            _b = _settings.B;

            // Initialize discipline indices
            _showArchitecture = _settings.ShowArchitecture;
            _showStructure = _settings.ShowStructure;
            _showMEPG = _settings.ShowMEPG;
            _selectAllCategories = _settings.SelectAllCategories;
            _applyToShading = _settings.ApplyToShading;
            // When neither explicit surface flag was saved, both fall back to the combined pattern
            // flag; e.g. FG=false, BG=false, Pattern=true gives both targets on, while
            // Pattern=false leaves both off.
            var settingsHasExplicitSurfaceTargets = _settings.ApplyToSurfaceForeground || _settings.ApplyToSurfaceBackground;
            _applyToSurfaceForeground = settingsHasExplicitSurfaceTargets ? _settings.ApplyToSurfaceForeground : _settings.ApplyToSurfacePattern;
            _applyToSurfaceBackground = settingsHasExplicitSurfaceTargets ? _settings.ApplyToSurfaceBackground : _settings.ApplyToSurfacePattern;
            _uniqueColorMode = _settings.UniqueColorMode;

            // Scanning is refused while a scan or apply is already running.
            PreviewCommand = new RelayCommand(RefreshPreview, () => !IsLoading);
            ApplyCommand = new RelayCommand(ApplyColor, CanApplyColor);
            ApplyUniqueColorsCommand = new RelayCommand(ApplyUniqueColors, CanApplyColor);

            // The default view wraps _materials, so the search filter hides rows without removing
            // them from the collection.
            MaterialView = CollectionViewSource.GetDefaultView(_materials);
            MaterialView.Filter = FilterMaterial;

            CategoryView = CollectionViewSource.GetDefaultView(Categories);
            CategoryView.Filter = FilterCategory;

            LoadCategories();
            RefreshPreview();
        }

        /// <summary>
        /// Adds one entry per category id, because HashSet.Add returns false for an id already
        /// seen. The check state comes from the saved SelectAllCategories flag, or else from
        /// whether the name is among the saved checked names.
        /// </summary>
        private void AddCategoryItem(List<RGBMaterialCategoryItem> list, Category category, HashSet<ElementId> processedIds)
        {
            if (!processedIds.Add(category.Id)) return;

            var isChecked = _settings.SelectAllCategories || _settings.CheckedCategoryNames.Contains(category.Name);

            list.Add(new RGBMaterialCategoryItem
            {
                Id = category.Id,
                Name = category.Name,
                Discipline = GetDisciplineForCategory(category),
                IsChecked = isChecked,
                OnCheckedChanged = OnCategoryCheckedChanged
            });
        }

        /// <summary>
        /// Runs for each single checkbox change, rebuilding the rows from the cache; it is skipped
        /// during a batch toggle.
        /// </summary>
        private void OnCategoryCheckedChanged()
        {
            if (_isBatchUpdating) return;
            ApplyCachedFilters();
        }

        public ICollectionView MaterialView
        {
            get => _materialView;
            private set { _materialView = value; OnPropertyChanged(nameof(MaterialView)); }
        }

        public ICollectionView CategoryView
        {
            get => _categoryView;
            private set { _categoryView = value; OnPropertyChanged(nameof(CategoryView)); }
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                // SetProperty returns false when the value is unchanged, so the view is only
                // refreshed on a real change.
                if (!SetProperty(ref _searchText, value)) return;
                MaterialView?.Refresh();
            }
        }

        public int R
        {
            get => _r;
            set
            {
                // Out-of-range input is pinned to 0..255, e.g. 300 becomes 255 and -5 becomes 0,
                // so the later byte casts never wrap around.
                var clamped = ClampRgb(value);
                if (!SetProperty(ref _r, clamped)) return;
                // PreviewBrush and TargetRgbText have no backing field, so they must be announced
                // whenever a channel changes.
                OnPropertyChanged(nameof(PreviewBrush));
                OnPropertyChanged(nameof(TargetRgbText));
                RaiseCommandStates();
            }
        }

        public int G
        {
            get => _g;
            set
            {
                var clamped = ClampRgb(value);
                if (!SetProperty(ref _g, clamped)) return;
                OnPropertyChanged(nameof(PreviewBrush));
                OnPropertyChanged(nameof(TargetRgbText));
                RaiseCommandStates();
            }
        }

        public int B
        {
            get => _b;
            set
            {
                var clamped = ClampRgb(value);
                if (!SetProperty(ref _b, clamped)) return;
                OnPropertyChanged(nameof(PreviewBrush));
                OnPropertyChanged(nameof(TargetRgbText));
                RaiseCommandStates();
            }
        }

        /// <summary>
        /// A new brush is built on each read from the current channels.
        /// </summary>
        public Brush PreviewBrush => new SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)R, (byte)G, (byte)B));
        public string TargetRgbText => $"RGB({R}, {G}, {B})";

        public bool ApplyToShading
        {
            get => _applyToShading;
            set
            {
                if (!SetProperty(ref _applyToShading, value)) return;
                OnPropertyChanged(nameof(TargetModeText));
                // Row colour text depends on which targets are on, so the rows are rebuilt from
                // the cache; no new scan is made.
                ApplyCachedFilters();
                RaiseCommandStates();
            }
        }

        public bool ApplyToSurfaceForeground
        {
            get => _applyToSurfaceForeground;
            set
            {
                if (!SetProperty(ref _applyToSurfaceForeground, value)) return;
                OnPropertyChanged(nameof(TargetModeText));
                ApplyCachedFilters();
                RaiseCommandStates();
            }
        }

        public bool ApplyToSurfaceBackground
        {
            get => _applyToSurfaceBackground;
            set
            {
                if (!SetProperty(ref _applyToSurfaceBackground, value)) return;
                OnPropertyChanged(nameof(TargetModeText));
                ApplyCachedFilters();
                RaiseCommandStates();
            }
        }

        /// <summary>
        /// Joins the active targets in a fixed order, e.g. shading plus background gives "Shading
        /// &amp; Surface BG"; with none active it gives "None".
        /// </summary>
        public string TargetModeText
        {
            get
            {
                var modes = new List<string>();
                if (ApplyToShading) modes.Add("Shading");
                if (ApplyToSurfaceForeground) modes.Add("Surface FG");
                if (ApplyToSurfaceBackground) modes.Add("Surface BG");
                return modes.Count > 0 ? string.Join(" & ", modes) : "None";
            }
        }

        public RGBMaterialUniqueColorMode UniqueColorMode
        {
            get => _uniqueColorMode;
            set
            {
                if (!SetProperty(ref _uniqueColorMode, value)) return;
                OnPropertyChanged(nameof(IsRandomColorsMode));
                OnPropertyChanged(nameof(IsBaseToneMode));
                OnPropertyChanged(nameof(UniqueColorModeText));
            }
        }

        /// <summary>
        /// Radio-button style: setting false is ignored, so unchecking one button never changes the
        /// mode on its own.
        /// </summary>
        public bool IsRandomColorsMode
        {
            get => UniqueColorMode == RGBMaterialUniqueColorMode.RandomColors;
            set
            {
                if (value) UniqueColorMode = RGBMaterialUniqueColorMode.RandomColors;
            }
        }

        public bool IsBaseToneMode
        {
            get => UniqueColorMode == RGBMaterialUniqueColorMode.BaseTone;
            set
            {
                if (value) UniqueColorMode = RGBMaterialUniqueColorMode.BaseTone;
            }
        }

        public string UniqueColorModeText => UniqueColorMode == RGBMaterialUniqueColorMode.BaseTone ? "Base tone" : "Random";

        public bool SelectAll
        {
            get => _selectAll;
            set
            {
                if (!SetProperty(ref _selectAll, value)) return;
                // This loops over the full collection, so rows hidden by the search text are
                // selected or cleared too.
                foreach (var item in _materials) item.IsSelected = value;
                SelectedCount = value ? _materials.Count : 0;
                RaiseCommandStates();
            }
        }

        public bool SelectAllCategories
        {
            get => _selectAllCategories;
            set
            {
                if (!SetProperty(ref _selectAllCategories, value)) return;
                // The flag is raised around the loop so the per-item callbacks do nothing, and one
                // rebuild follows.
                _isBatchUpdating = true;
                foreach (var item in Categories) item.IsChecked = value;
                _isBatchUpdating = false;
                ApplyCachedFilters();
            }
        }

        // Discipline Indices Properties
        public bool ShowArchitecture
        {
            get => _showArchitecture;
            set
            {
                if (!SetProperty(ref _showArchitecture, value)) return;
                // The discipline flags only hide entries in the category list; they do not change
                // check state or material rows.
                CategoryView?.Refresh();
            }
        }

        public bool ShowStructure
        {
            get => _showStructure;
            set
            {
                if (!SetProperty(ref _showStructure, value)) return;
                CategoryView?.Refresh();
            }
        }

        public bool ShowMEPG
        {
            get => _showMEPG;
            set
            {
                if (!SetProperty(ref _showMEPG, value)) return;
                CategoryView?.Refresh();
            }
        }

        public ICommand PreviewCommand { get; }
        public ICommand ApplyCommand { get; }
        public ICommand ApplyUniqueColorsCommand { get; }

        /// <summary>
        /// Matches the trimmed search text as a case-insensitive substring of the name or the
        /// category names; e.g. "  wall " matches "Walls". A null field yields -1 and does not
        /// match, and blank text shows every row.
        /// </summary>
        private bool FilterMaterial(object obj)
        {
            if (!(obj is RGBMaterialRow row)) return false;
            if (string.IsNullOrWhiteSpace(SearchText)) return true;
            var k = SearchText.Trim();
            return (row.Name?.IndexOf(k, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0
                || (row.CategoryNames?.IndexOf(k, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;
        }

        private bool FilterCategory(object obj)
        {
            if (!(obj is RGBMaterialCategoryItem item)) return false;
            if (item.Discipline == DisciplineType.Architecture) return ShowArchitecture;
            if (item.Discipline == DisciplineType.Structure) return ShowStructure;
            if (item.Discipline == DisciplineType.MEPG) return ShowMEPG;
            // Categories of any other discipline are always listed.
            return true;
        }

        /// <summary>
        /// Scans the materials of every loaded category on the Revit side and reports progress to
        /// the UI; on success it stores the cache and rebuilds the rows from it.
        /// </summary>
        private void RefreshPreview()
        {
            if (_isDisposed || IsLoading) return;
            IsLoading = true;
            ProgressValue = 0;
            StatusText = "Scanning used materials...";

            // The id set compares ids by numeric Value through the nested comparer.
            var scanCategoryIds = new HashSet<ElementId>(Categories.Select(c => c.Id), new ElementIdValueComparer());
            // With no categories loaded, the state is cleared and the method returns before any
            // Revit call.
            if (scanCategoryIds.Count == 0)
            {
                _materialCache.Clear();
                _materials.Clear();
                ItemCount = 0;
                SelectedCount = 0;
                ProgressValue = 0;
                IsLoading = false;
                StatusText = "Select at least one category to scan materials.";
                RaiseCommandStates();
                return;
            }

            RaiseRevit(app =>
            {
                var infos = RGBMaterialEngine.CollectUsedMaterials(
                    _doc,
                    scanCategoryIds,
                    ApplyToShading,
                    ApplyToSurfaceForeground,
                    ApplyToSurfaceBackground,
                    (current, total) => {
                    // A non-positive total is skipped to avoid dividing by zero; e.g. 30 of 120
                    // posts 25.
                    if (total <= 0) return;
                    double progress = current * 100d / total;
                    // BeginInvoke queues the update without waiting, and a report arriving after
                    // loading has ended is dropped so it cannot overwrite the final 100.
                    Application.Current.Dispatcher.BeginInvoke(new System.Action(() => { if (IsLoading) ProgressValue = progress; }));
                });

                // Invoke waits, so the cache and rows are in place before the Revit callback
                // returns.
                Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    _materialCache = infos.ToList();
                    // Status updates are suppressed here so the scan summary set below is the
                    // message that remains.
                    ApplyCachedFilters(false);
                    ProgressValue = 100;
                    IsLoading = false;
                    StatusText = _materialCache.Count == 0 ? "No used materials found." : $"Scanned {_materialCache.Count} used materials.";
                    RaiseCommandStates();
                }));
            }, ex =>
            {
                AQLogger.ErrorSilent("RGBMaterial.RefreshPreview", ex);
                IsLoading = false;
                ProgressValue = 0;
                StatusText = "Scan failed: " + ex.Message;
                RaiseCommandStates();
            });
        }

        private bool CanApplyColor()
        {
            // Apply needs an idle state, at least one target and at least one selected row.
            return !IsLoading && HasSelectedTarget && _materials.Any(x => x.IsSelected);
        }

        private bool HasSelectedTarget => ApplyToShading || ApplyToSurfaceForeground || ApplyToSurfaceBackground;

        /// <summary>
        /// Rebuilds the visible rows from the cache for the currently checked categories. For
        /// example, a material with counts {Walls: 5, Floors: 3} and only Walls checked gives a row
        /// with ElementCount 5 and CategoryNames "Walls". Every rebuilt row starts selected.
        /// </summary>
        private void ApplyCachedFilters(bool updateStatus = true)
        {
            if (_isDisposed) return;
            // Category ids are compared as raw long values, matching the keys of the cached count
            // dictionaries.
            var checkedCategoryIds = new HashSet<long>(Categories.Where(c => c.IsChecked).Select(c => c.Id.Value));
            _materials.Clear();
            if (checkedCategoryIds.Count == 0)
            {
                ItemCount = 0;
                SelectedCount = 0;
                // Assigning the field and then raising the change avoids the setter's loop over
                // rows that were just cleared.
                _selectAll = true;
                OnPropertyChanged(nameof(SelectAll));
                if (updateStatus) StatusText = "Select at least one category to show cached materials.";
                RaiseCommandStates();
                return;
            }

            foreach (var info in _materialCache.OrderBy(x => x.Name))
            {
                var matchingCategoryIds = info.ElementCountByCategoryId.Keys.Where(checkedCategoryIds.Contains).ToList();
                // Materials used only in unchecked categories are left out.
                if (matchingCategoryIds.Count == 0) continue;
                var elementCount = matchingCategoryIds.Sum(id => info.ElementCountByCategoryId.TryGetValue(id, out var count) ? count : 0);
                // Names are trimmed of blanks, deduplicated case-insensitively and sorted, so
                // "Walls, Floors" always appears as "Floors, Walls".
                var categoryNames = string.Join(", ", matchingCategoryIds.Select(id => info.CategoryNameById.TryGetValue(id, out var name) ? name : null).Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name));
                _materials.Add(new RGBMaterialRow
                {
                    MaterialId = info.MaterialId,
                    Name = info.Name,
                    CategoryNames = categoryNames,
                    ElementCount = elementCount,
                    CurrentRgb = BuildCurrentRgbText(info),
                    IsSelected = true
                });
            }

            ItemCount = _materials.Count;
            SelectedCount = _materials.Count;
            _selectAll = true;
            OnPropertyChanged(nameof(SelectAll));
            MaterialView?.Refresh();
            if (updateStatus) StatusText = _materials.Count == 0 ? "No cached materials match selected categories." : $"Showing {_materials.Count} cached materials.";
            RaiseCommandStates();
        }

        /// <summary>
        /// Writes one RGB value to every selected material on each active target, then updates the
        /// cache and rows from the colours the engine reports.
        /// </summary>
        private void ApplyColor()
        {
            if (_isDisposed || IsLoading) return;
            var selectedMaterialIds = _materials.Where(x => x.IsSelected).Select(x => x.MaterialId).ToList();
            if (selectedMaterialIds.Count == 0)
            {
                StatusText = "Select at least one material to update.";
                return;
            }
            if (!HasSelectedTarget)
            {
                StatusText = "Select at least one target: Shading, Surface FG, or Surface BG.";
                RaiseCommandStates();
                return;
            }

            IsLoading = true;
            ProgressValue = 0;
            StatusText = $"Applying {TargetRgbText} to {selectedMaterialIds.Count} materials ({TargetModeText})...";
            // The channels are copied to bytes now, so slider moves during the Revit call do not
            // change the colour applied.
            var r = (byte)R;
            var g = (byte)G;
            var b = (byte)B;

            RaiseRevit(app =>
            {
                var result = RGBMaterialEngine.ApplyMaterialColors(_doc, selectedMaterialIds, ApplyToShading, ApplyToSurfaceForeground, ApplyToSurfaceBackground, r, g, b, ReportApplyProgress);
                Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    IsLoading = false;
                    ProgressValue = 100;
                    StatusText = result.Summary;
                    // Runs after the new status is set, so the rows reflect what the engine
                    // reports as applied.
                    UpdateSelectedRowsCurrentRgb(result);
                    RaiseCommandStates();
                }));
            }, ex =>
            {
                AQLogger.ErrorSilent("RGBMaterial.ApplyColor", ex);
                IsLoading = false;
                ProgressValue = 0;
                StatusText = "Apply failed: " + ex.Message;
                RaiseCommandStates();
            });
        }

        /// <summary>
        /// Same flow as ApplyColor, but the engine picks a colour per material; the current RGB and
        /// UniqueColorMode are passed along with the targets.
        /// </summary>
        private void ApplyUniqueColors()
        {
            if (_isDisposed || IsLoading) return;
            var selectedMaterialIds = _materials.Where(x => x.IsSelected).Select(x => x.MaterialId).ToList();
            if (selectedMaterialIds.Count == 0)
            {
                StatusText = "Select at least one material to update.";
                return;
            }
            if (!HasSelectedTarget)
            {
                StatusText = "Select at least one target: Shading, Surface FG, or Surface BG.";
                RaiseCommandStates();
                return;
            }

            IsLoading = true;
            ProgressValue = 0;
            StatusText = $"Applying unique RGB colors to {selectedMaterialIds.Count} materials ({TargetModeText}, {UniqueColorModeText})...";
            var baseR = (byte)R;
            var baseG = (byte)G;
            var baseB = (byte)B;

            RaiseRevit(app =>
            {
                var result = RGBMaterialEngine.ApplyUniqueMaterialColors(_doc, selectedMaterialIds, UniqueColorMode, ApplyToShading, ApplyToSurfaceForeground, ApplyToSurfaceBackground, baseR, baseG, baseB, ReportApplyProgress);
                Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    IsLoading = false;
                    ProgressValue = 100;
                    StatusText = result.Summary;
                    UpdateSelectedRowsCurrentRgb(result);
                    RaiseCommandStates();
                }));
            }, ex =>
            {
                AQLogger.ErrorSilent("RGBMaterial.ApplyUniqueColors", ex);
                IsLoading = false;
                ProgressValue = 0;
                StatusText = "Apply unique colors failed: " + ex.Message;
                RaiseCommandStates();
            });
        }

        /// <summary>
        /// Shared progress callback for both apply paths; e.g. 3 of 12 gives 25 and the status
        /// "Applying 3/12 materials (…)".
        /// </summary>
        private void ReportApplyProgress(int current, int total)
        {
            if (total <= 0) return;
            double progress = current * 100d / total;
            Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // Reports queued after the apply has finished are dropped.
                if (!IsLoading) return;
                ProgressValue = progress;
                StatusText = $"Applying {current}/{total} materials ({TargetModeText})...";
            }));
        }

        /// <summary>
        /// AppliedColors is keyed by the material id's numeric Value. Each applied colour is
        /// written into every active target field of the cached entry, so later cache rebuilds show
        /// it. A visible row with no cache entry gets text built from the colour alone.
        /// </summary>
        private void UpdateSelectedRowsCurrentRgb(RGBMaterialResult result)
        {
            if (result?.AppliedColors == null || result.AppliedColors.Count == 0) return;
            foreach (var applied in result.AppliedColors)
            {
                var rgbText = FormatDbColor(applied.Value);
                var info = _materialCache.FirstOrDefault(x => x.MaterialId?.Value == applied.Key);
                if (info != null)
                {
                    if (ApplyToShading) info.ShadingRgb = rgbText;
                    if (ApplyToSurfaceForeground) info.SurfaceForegroundRgb = rgbText;
                    if (ApplyToSurfaceBackground) info.SurfaceBackgroundRgb = rgbText;
                    info.CurrentRgb = BuildCurrentRgbText(info);
                }

                var row = _materials.FirstOrDefault(x => x.MaterialId?.Value == applied.Key);
                if (row != null) row.CurrentRgb = info != null ? BuildCurrentRgbText(info) : BuildCurrentRgbText(applied.Value);
            }
            // Refreshing re-applies the search filter and redraws the updated CurrentRgb text.
            MaterialView?.Refresh();
        }

        /// <summary>
        /// Lists only the active targets, e.g. shading plus foreground gives "Sh: RGB(…) | SP_FG:
        /// RGB(…)". It returns an empty string when no target is on or the info is null.
        /// </summary>
        private string BuildCurrentRgbText(RGBMaterialInfo info)
        {
            if (info == null) return string.Empty;
            var parts = new List<string>();
            if (ApplyToShading) parts.Add("Sh: " + info.ShadingRgb);
            if (ApplyToSurfaceForeground) parts.Add("SP_FG: " + info.SurfaceForegroundRgb);
            if (ApplyToSurfaceBackground) parts.Add("SP_BG: " + info.SurfaceBackgroundRgb);
            return string.Join(" | ", parts);
        }

        private string BuildCurrentRgbText(Autodesk.Revit.DB.Color color)
        {
            var rgb = FormatDbColor(color);
            var parts = new List<string>();
            if (ApplyToShading) parts.Add("Sh: " + rgb);
            if (ApplyToSurfaceForeground) parts.Add("SP_FG: " + rgb);
            if (ApplyToSurfaceBackground) parts.Add("SP_BG: " + rgb);
            return string.Join(" | ", parts);
        }

        /// <summary>
        /// A null colour is shown as RGB(0, 0, 0).
        /// </summary>
        private static string FormatDbColor(Autodesk.Revit.DB.Color color)
        {
            return color != null ? $"RGB({color.Red}, {color.Green}, {color.Blue})" : "RGB(0, 0, 0)";
        }

        /// <summary>
        /// Classifies by keywords in the lower-cased category name. Structural words are tested
        /// first, so "Structural Columns" is Structure. "Lighting Fixtures" is MEPG, and a name
        /// matching neither list is Architecture.
        /// </summary>
        private DisciplineType GetDisciplineForCategory(Category category)
        {
            var n = (category.Name ?? string.Empty).ToLowerInvariant();
            if (n.Contains("structural") || n.Contains("foundation") || n.Contains("framing") || n.Contains("column") || n.Contains("beam") || n.Contains("truss") || n.Contains("rebar") || n.Contains("reinforcement") || n.Contains("connection")) return DisciplineType.Structure;
            if (n.Contains("pipe") || n.Contains("duct") || n.Contains("conduit") || n.Contains("cable tray") || n.Contains("mechanical") || n.Contains("electrical") || n.Contains("lighting") || n.Contains("plumbing") || n.Contains("fire") || n.Contains("sprinkler") || n.Contains("fixture") || n.Contains("communication") || n.Contains("data") || n.Contains("alarm") || n.Contains("security")) return DisciplineType.MEPG;
            return DisciplineType.Architecture;
        }

        private static int ClampRgb(int value) => value < 0 ? 0 : (value > 255 ? 255 : value);

        /// <summary>
        /// Saves the current choices once. The _isDisposed flag stops a second save and also makes
        /// later scans and rebuilds return early.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            _settings.R = (byte)R;
            _settings.G = (byte)G;
            _settings.B = (byte)B;
            _settings.ShowArchitecture = ShowArchitecture;
            _settings.ShowStructure = ShowStructure;
            _settings.ShowMEPG = ShowMEPG;
            _settings.SelectAllCategories = SelectAllCategories;
            // Checked categories are stored by name, which is what AddCategoryItem looks up when
            // restoring them.
            _settings.CheckedCategoryNames = Categories.Where(c => c.IsChecked).Select(c => c.Name).ToList();
            _settings.ApplyToShading = ApplyToShading;
            // The combined flag is written as the OR of both surface targets, so the constructor's
            // fallback gives the same result when the file is read back.
            _settings.ApplyToSurfacePattern = ApplyToSurfaceForeground || ApplyToSurfaceBackground;
            _settings.ApplyToSurfaceForeground = ApplyToSurfaceForeground;
            _settings.ApplyToSurfaceBackground = ApplyToSurfaceBackground;
            _settings.UniqueColorMode = UniqueColorMode;
            AQSettingsManager.Save<RGBMaterialSettings>("RGBMaterial", _settings);
        }

        /// <summary>
        /// Asks WPF's CommandManager to re-run CanExecute for every command, so button enablement
        /// follows loading, target and selection changes.
        /// </summary>
        private static void RaiseCommandStates() => CommandManager.InvalidateRequerySuggested();

        /// <summary>
        /// Treats two ids as equal when both are null or their numeric Value matches; a null id
        /// hashes to 0.
        /// </summary>
        private sealed class ElementIdValueComparer : IEqualityComparer<ElementId>
        {
            public bool Equals(ElementId x, ElementId y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (x == null || y == null) return false;
                return x.Value == y.Value;
            }
            public int GetHashCode(ElementId obj) => obj == null ? 0 : obj.Value.GetHashCode();
        }
    }
}
