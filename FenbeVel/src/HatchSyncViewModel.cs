/*
 * Drives a multi-tab WPF window that links Revit view filters to source filled regions in legends,
 * builds type-based filters and synchronises graphic settings between linked pairs through
 * HatchSyncEngine. Each tab keeps an ObservableCollection of row objects and a default collection
 * view whose Filter predicate reads that tab's search text, status choice and category boxes.
 * Property setters restart a per-tab debounce timer, and when it fires the view refreshes and its
 * count is re-announced. LoadData collects everything from the document inside a RaiseRevit
 * callback, builds complete row lists with their statuses there, and swaps them into the
 * collections in one dispatcher call. Commands check the selection on the UI side, make their
 * model changes inside a named transaction through RaiseRevit, report on the status line and then
 * reload.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeVel.WPF;
using FenbeVel.WPF.BeldaTra;

namespace FenbeVel
{
    /// <summary>
    /// One instance serves the whole window. Saved options are read in the constructor and written
    /// back in Dispose. Every guarded setter relies on SetProperty returning false for an unchanged
    /// value, so no refresh or recompute runs when nothing changed.
    /// </summary>
    public class HatchSyncViewModel : RevitViewModelBase, IDisposable
    {
        /// <summary>
        /// Kept from the constructor. The command handlers reach the model through
        /// app.ActiveUIDocument inside RaiseRevit instead, so they act on whatever document and
        /// view are active when the callback runs.
        /// </summary>
        private readonly UIDocument _uidoc;
        /// <summary>
        /// Taken from the UIDocument passed in. Loading and every command use the document obtained
        /// inside their RaiseRevit callback, not this field.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// The owning window. OnCreateNewFilledRegion hides it while the user picks a point in the
        /// legend and shows it again on every exit path. Both calls use ?. so a null window is
        /// tolerated.
        /// </summary>
        private readonly Window _window;
        private bool _isDisposed;

        // ── Commands ──
        public ICommand RefreshCommand          { get; }
        public ICommand SetupLinkCommand        { get; }
        public ICommand ClearLinkCommand        { get; }
        public ICommand SyncAllCommand          { get; }
        public ICommand SyncSelectedCommand     { get; }
        public ICommand OpenSyncRowViewCommand  { get; }
        public ICommand OpenSyncRowSourceCommand { get; }
        public ICommand CreateTypeFiltersCommand { get; }
        public ICommand ApplyTypeValuesCommand  { get; }
        public ICommand CreateNewFilledRegionCommand { get; }

        // ══════════════════════════════════════════════════
        // TYPE FILTERS TAB
        // ══════════════════════════════════════════════════

        // ── Data ──
        public ObservableCollection<HatchTypeFilterCategoryRow> TypeCategoryRows { get; } = new();
        /// <summary>
        /// Holds one row per element type with a category, sorted by category, family and type
        /// name. Each row's RuleValue, FilterName and Status are first set by LoadData and
        /// recomputed by RefreshTypeFilterNames whenever a rule option or a mark changes.
        /// </summary>
        public ObservableCollection<HatchTypeFilterRow> TypeFilterRows { get; } = new();

        // ── Options ──
        private string _typeFilterPrefix = "AQ_";
        /// <summary>
        /// The prefix is the first argument to BuildTypeFilterName. Changing it therefore renames
        /// every row's suggested filter and re-checks each new name against the cached set of
        /// existing filter names.
        /// </summary>
        public string TypeFilterPrefix
        {
            get => _typeFilterPrefix;
            set
            {
                // The recompute runs only when SetProperty reports a real change, so rebinding the
                // same text does not rebuild every row.
                if (!SetProperty(ref _typeFilterPrefix, value)) return;
                RefreshTypeFilterNames();
            }
        }

        // ── Type Filters filter ──
        public ICollectionView FilteredTypeFilterRows { get; private set; }
        private string _typeSearchText;
        /// <summary>
        /// This setter only restarts the debounce timer. The predicate reads the current text when
        /// the timer fires, so typing "wall" quickly produces one refresh, not four.
        /// </summary>
        public string TypeSearchText
        {
            get => _typeSearchText;
            set
            {
                if (!SetProperty(ref _typeSearchText, value)) return;
                ScheduleTypeFilterRefresh();
            }
        }

        /// <summary>
        /// The default "All" makes MatchesStatus accept every row. Any other value is compared,
        /// ignoring case, with each row's StatusBucket.
        /// </summary>
        private string _selectedTypeStatus = "All";
        public string SelectedTypeStatus
        {
            get => _selectedTypeStatus;
            set
            {
                if (!SetProperty(ref _selectedTypeStatus, value)) return;
                ScheduleTypeFilterRefresh();
            }
        }

        private bool _selectAllTypeRows;
        /// <summary>
        /// This loop enumerates FilteredTypeFilterRows, so it needs the view created in the
        /// constructor. LoadData sets the flag to false after each reload.
        /// </summary>
        public bool SelectAllTypeRows
        {
            get => _selectAllTypeRows;
            set
            {
                if (!SetProperty(ref _selectAllTypeRows, value)) return;
                // Unlike the other select-all flags, clearing this one clears only the visible
                // rows, and the guard skips the loop when the value is unchanged.
                foreach (var row in FilteredTypeFilterRows.Cast<HatchTypeFilterRow>())
                    row.IsSelected = value;
            }
        }

        /// <summary>
        /// Besides driving the select-all box, this value seeds IsChecked on every category row
        /// LoadData builds. A reload therefore replaces individual ticks with this single value.
        /// </summary>
        private bool _selectAllTypeCategories = true;
        private bool _updatingTypeCategories;
        public bool SelectAllTypeCategories
        {
            get => _selectAllTypeCategories;
            set
            {
                // The loop runs only on a real change. Unticking one category by hand does not
                // clear this flag, so ticking select-all again may be a no-op.
                if (!SetProperty(ref _selectAllTypeCategories, value)) return;
                // The flag suppresses the per-row checked callback, so toggling every category
                // schedules a single refresh instead of one per row.
                _updatingTypeCategories = true;
                foreach (var row in TypeCategoryRows)
                    row.IsChecked = value;
                _updatingTypeCategories = false;
                // The refresh goes through the debounce timer, so FilterTypeRow re-reads the
                // checked categories once, after the loop has finished.
                ApplyTypeCategoryFilter();
            }
        }

        // ── Rule Parameter ──
        // Which parameter should the filter rule test.
        public System.Collections.Generic.IReadOnlyList<string> TypeFilterRuleParameters { get; } =
            new[] { "Type Mark", "Type Name" };

        private string _typeFilterRuleParameter = "Type Mark";
        /// <summary>
        /// Switching between "Type Mark" and "Type Name" changes each row's RuleValue through
        /// GetRowRuleValue. With it change the filter names, the duplicate groups, and whether
        /// empty values read "Will Write Value" or "Missing Value".
        /// </summary>
        public string TypeFilterRuleParameter
        {
            get => _typeFilterRuleParameter;
            set
            {
                if (!SetProperty(ref _typeFilterRuleParameter, value)) return;
                RefreshTypeFilterNames();
            }
        }

        // ── Rule Operator ──
        public System.Collections.Generic.IReadOnlyList<string> TypeFilterOperators { get; } =
            new[] { "equals", "contains", "begins with", "does not equal" };

        private string _typeFilterOperator = "equals";
        /// <summary>
        /// The operator is not an input to BuildTypeFilterName, so names do not change with it. It
        /// is passed to CreateTypeMarkFilters when filters are created, and the setter still reruns
        /// the name and status pass.
        /// </summary>
        public string TypeFilterOperator
        {
            get => _typeFilterOperator;
            set
            {
                if (!SetProperty(ref _typeFilterOperator, value)) return;
                RefreshTypeFilterNames();
            }
        }

        private bool _addCreatedFiltersToActiveView = true;
        /// <summary>
        /// When true, OnCreateTypeFilters passes the active view to CreateTypeMarkFilters. When
        /// false it passes null in that argument. No reload or recompute follows a change.
        /// </summary>
        public bool AddCreatedFiltersToActiveView
        {
            get => _addCreatedFiltersToActiveView;
            set => SetProperty(ref _addCreatedFiltersToActiveView, value);
        }

        // ── Auto-write missing rule values ──
        private bool _autoWriteMissingRuleValues = true;
        /// <summary>
        /// The flag decides two things. An empty rule value reads "Will Write Value" when it is on
        /// and the parameter is "Type Mark". It also controls whether Apply Values and Create
        /// Filters call WriteMissingRuleValues.
        /// </summary>
        public bool AutoWriteMissingRuleValues
        {
            get => _autoWriteMissingRuleValues;
            set
            {
                if (!SetProperty(ref _autoWriteMissingRuleValues, value)) return;
                RefreshTypeFilterNames();
            }
        }

        private string _ruleValuePrefix = "AQ_";
        /// <summary>
        /// Passed with the rule parameter to WriteMissingRuleValues, so it shapes the values
        /// written for rows that had none. The setter also reruns the name and status pass.
        /// </summary>
        public string RuleValuePrefix
        {
            get => _ruleValuePrefix;
            set
            {
                if (!SetProperty(ref _ruleValuePrefix, value)) return;
                RefreshTypeFilterNames();
            }
        }

        // ══════════════════════════════════════════════════
        // FILTERS TAB
        // ══════════════════════════════════════════════════

        public ObservableCollection<FilterRow> FilterRows { get; } = new();
        /// <summary>
        /// Default view over FilterRows. The predicate set in the constructor combines
        /// MatchesFilterCategory, the status bucket and a case-insensitive search on FilterName.
        /// </summary>
        public ICollectionView FilteredFilters { get; private set; }

        private string _filterSearchText;
        /// <summary>
        /// Matches only FilterName, as a case-insensitive substring. The text is not trimmed, so a
        /// trailing space can hide rows.
        /// </summary>
        public string FilterSearchText
        {
            get => _filterSearchText;
            set { if (SetProperty(ref _filterSearchText, value)) ScheduleFilterRefresh(); }
        }

        private string _selectedFilterStatus = "All";
        public string SelectedFilterStatus
        {
            get => _selectedFilterStatus;
            set
            {
                if (!SetProperty(ref _selectedFilterStatus, value)) return;
                ScheduleFilterRefresh();
            }
        }

        private bool _showFilterFloors = true;
        /// <summary>
        /// The three Filters-tab boxes are combined with OR in MatchesFilterCategory. Their values
        /// are loaded from and saved to the settings.
        /// </summary>
        public bool ShowFilterFloors
        {
            get => _showFilterFloors;
            set { if (SetProperty(ref _showFilterFloors, value)) ScheduleFilterRefresh(); }
        }

        private bool _showFilterWalls = true;
        public bool ShowFilterWalls
        {
            get => _showFilterWalls;
            set { if (SetProperty(ref _showFilterWalls, value)) ScheduleFilterRefresh(); }
        }

        private bool _showFilterCeilings = true;
        public bool ShowFilterCeilings
        {
            get => _showFilterCeilings;
            set { if (SetProperty(ref _showFilterCeilings, value)) ScheduleFilterRefresh(); }
        }

        /// <summary>
        /// A row stays visible when any checked category matches it. A filter with none of the
        /// three categories never matches.
        /// </summary>
        private bool MatchesFilterCategory(FilterRow r)
        {
            // Example: a filter covering walls only, with Walls cleared and Floors checked, fails
            // all three clauses and is hidden. Checking Walls again shows it.
            if ((ShowFilterFloors && r.HasFloors)
                || (ShowFilterWalls && r.HasWalls)
                || (ShowFilterCeilings && r.HasCeilings))
                return true;
            return false;
        }

        // ══════════════════════════════════════════════════
        // FILL REGIONS TAB
        // ══════════════════════════════════════════════════

        public ObservableCollection<FillRegionRow> FillRegionRows { get; } = new();
        /// <summary>
        /// Default view over FillRegionRows. Its search matches either the region's DisplayName or
        /// its LinkedFilterDisplay.
        /// </summary>
        public ICollectionView FilteredFillRegions { get; private set; }

        private string _fillRegionSearchText;
        /// <summary>
        /// A null LinkedFilterDisplay is treated as index -1 by the predicate, so an unlinked
        /// region can still match through its DisplayName alone.
        /// </summary>
        public string FillRegionSearchText
        {
            get => _fillRegionSearchText;
            set { if (SetProperty(ref _fillRegionSearchText, value)) ScheduleFillRegionRefresh(); }
        }

        private string _selectedFillRegionStatus = "All";
        /// <summary>
        /// Compared with each FillRegionRow's StatusBucket through MatchesStatus. The statuses
        /// LoadData assigns are "No Link", "Broken Link", "Duplicate Target" and "Linked".
        /// </summary>
        public string SelectedFillRegionStatus
        {
            get => _selectedFillRegionStatus;
            set
            {
                if (!SetProperty(ref _selectedFillRegionStatus, value)) return;
                ScheduleFillRegionRefresh();
            }
        }

        private bool _selectAllFilters;
        /// <summary>
        /// This setter has no changed-value guard, so the loop runs even when the value is already
        /// false. That is how LoadData's reset clears every row's selection.
        /// </summary>
        public bool SelectAllFilters
        {
            get => _selectAllFilters;
            set
            {
                // The return value of SetProperty is ignored here, so the loop below runs on every
                // assignment.
                SetProperty(ref _selectAllFilters, value);
                // When checking, only the visible rows are selected. When clearing, every row is
                // cleared, including hidden ones.
                var source = value ? FilteredFilters.Cast<FilterRow>() : FilterRows;
                foreach (var r in source) r.IsSelected = value;
            }
        }

        private bool _selectAllFillRegions;
        /// <summary>
        /// Uses the same checked-visible, cleared-all rule as SelectAllFilters, applied to the
        /// fill-region rows.
        /// </summary>
        public bool SelectAllFillRegions
        {
            get => _selectAllFillRegions;
            set
            {
                SetProperty(ref _selectAllFillRegions, value);
                // The visible rows come from FilteredFillRegions, so the region search and status
                // choice decide which rows a check selects.
                var source = value ? FilteredFillRegions.Cast<FillRegionRow>() : FillRegionRows;
                foreach (var r in source) r.IsSelected = value;
            }
        }

        // ══════════════════════════════════════════════════
        // SYNC ATTRIBUTES TAB
        // ══════════════════════════════════════════════════

        public ObservableCollection<HatchSyncRow> SyncRows { get; } = new();
        /// <summary>
        /// Default view over SyncRows. The search matches either the filter name or the fill region
        /// name of a row.
        /// </summary>
        public ICollectionView FilteredSyncRows { get; private set; }

        private string _syncSearchText;
        /// <summary>
        /// The search is case-insensitive and unfiltered by category. Both FilterName and
        /// FillRegionName are read without a null check.
        /// </summary>
        public string SyncSearchText
        {
            get => _syncSearchText;
            set { if (SetProperty(ref _syncSearchText, value)) ScheduleSyncRefresh(); }
        }

        private string _selectedSyncStatus = "All";
        /// <summary>
        /// The sync statuses come from BuildSyncRows. OnSyncSelected only acts on rows whose Status
        /// is "Linked + Applied", whatever this choice shows.
        /// </summary>
        public string SelectedSyncStatus
        {
            get => _selectedSyncStatus;
            set
            {
                if (!SetProperty(ref _selectedSyncStatus, value)) return;
                ScheduleSyncRefresh();
            }
        }

        private bool _selectAllSyncRows;
        public bool SelectAllSyncRows
        {
            get => _selectAllSyncRows;
            // This follows the same rule: checking selects only the visible rows, while clearing
            // clears every row.
            set { SetProperty(ref _selectAllSyncRows, value); foreach (var r in value ? FilteredSyncRows.Cast<HatchSyncRow>() : SyncRows) r.IsSelected = value; }
        }

        // ══════════════════════════════════════════════════
        // MANAGE FILTERS TAB
        // ══════════════════════════════════════════════════

        public ObservableCollection<FilterManageRow> ManageFilterRows { get; } = new();
        /// <summary>
        /// Default view over ManageFilterRows. The predicate combines MatchesManageCategory, the
        /// status and a search over the filter name or its target-category text.
        /// </summary>
        public ICollectionView FilteredManageFilters { get; private set; }

        private string _manageFilterSearchText;
        /// <summary>
        /// Matches FilterName or TargetCategoriesDisplay, ignoring case. Both are read without a
        /// null check.
        /// </summary>
        public string ManageFilterSearchText
        {
            get => _manageFilterSearchText;
            set { if (SetProperty(ref _manageFilterSearchText, value)) ScheduleManageFilterRefresh(); }
        }

        private string _selectedManageStatus = "All";
        /// <summary>
        /// Status values on this tab include "Applied", which the add and remove commands use to
        /// split the selection.
        /// </summary>
        public string SelectedManageStatus
        {
            get => _selectedManageStatus;
            set
            {
                if (!SetProperty(ref _selectedManageStatus, value)) return;
                ScheduleManageFilterRefresh();
            }
        }

        private bool _manageSupportedFiltersOnly = true;
        public bool ManageSupportedFiltersOnly
        {
            get => _manageSupportedFiltersOnly;
            // This option changes which filters GetManageFilters returns, so it triggers a full
            // reload instead of a view refresh.
            set { if (SetProperty(ref _manageSupportedFiltersOnly, value)) LoadData(); }
        }

        private bool _showManageFloors = true;
        /// <summary>
        /// These boxes work like the Filters-tab ones, except that MatchesManageCategory shows rows
        /// with none of the three categories regardless of the boxes.
        /// </summary>
        public bool ShowManageFloors
        {
            get => _showManageFloors;
            set { if (SetProperty(ref _showManageFloors, value)) ScheduleManageFilterRefresh(); }
        }

        private bool _showManageWalls = true;
        public bool ShowManageWalls
        {
            get => _showManageWalls;
            set { if (SetProperty(ref _showManageWalls, value)) ScheduleManageFilterRefresh(); }
        }

        private bool _showManageCeilings = true;
        public bool ShowManageCeilings
        {
            get => _showManageCeilings;
            set { if (SetProperty(ref _showManageCeilings, value)) ScheduleManageFilterRefresh(); }
        }

        /// <summary>
        /// A filter whose categories include no floor, wall or ceiling is always shown here, even
        /// with all three boxes cleared. The Filters tab hides such rows.
        /// </summary>
        private bool MatchesManageCategory(FilterManageRow r)
        {
            // Filters with no floor/wall/ceiling categories (e.g. title blocks) have no bucket — always show
            if (!r.HasFloors && !r.HasWalls && !r.HasCeilings) return true;
            // Example: a ceilings-only filter with Ceilings cleared is hidden, while a title-block
            // filter passes the earlier check and stays visible.
            if ((ShowManageFloors && r.HasFloors)
                || (ShowManageWalls && r.HasWalls)
                || (ShowManageCeilings && r.HasCeilings))
                return true;
            return false;
        }

        private bool _selectAllManageFilters;
        /// <summary>
        /// No changed-value guard here either. Checking selects the visible manage rows, and
        /// clearing deselects every manage row.
        /// </summary>
        public bool SelectAllManageFilters
        {
            get => _selectAllManageFilters;
            set
            {
                SetProperty(ref _selectAllManageFilters, value);
                var source = value ? FilteredManageFilters.Cast<FilterManageRow>() : ManageFilterRows;
                foreach (var r in source) r.IsSelected = value;
            }
        }

        /// <summary>
        /// Add and Remove act on the active view at the time their callback runs. Duplicate and
        /// Rename each need exactly one selected row, and Delete asks for confirmation first.
        /// </summary>
        public ICommand AddToActiveViewCommand { get; }
        public ICommand RemoveFromActiveViewCommand { get; }
        public ICommand CreateManualFilterCommand { get; }
        public ICommand DuplicateFilterCommand { get; }
        public ICommand RenameFilterCommand { get; }
        public ICommand DeleteFiltersCommand { get; }

        // ── Manual Create filter fields ──
        private string _manualFilterName = "AQ_New_Filter";
        /// <summary>
        /// Name for the filter made by CreateManualFilterCommand. A blank name stops the command
        /// before any model change.
        /// </summary>
        public string ManualFilterName
        {
            get => _manualFilterName;
            set => SetProperty(ref _manualFilterName, value);
        }

        public System.Collections.Generic.IReadOnlyList<string> ManualFilterCategories { get; } =
            new[] { "Floors", "Walls", "Ceilings" };
        private string _manualFilterCategory = "Floors";
        /// <summary>
        /// One of "Floors", "Walls" or "Ceilings". It is passed as text to CreateManualFilter,
        /// which turns it into a category.
        /// </summary>
        public string ManualFilterCategory
        {
            get => _manualFilterCategory;
            set => SetProperty(ref _manualFilterCategory, value);
        }

        public System.Collections.Generic.IReadOnlyList<string> ManualFilterParameters { get; } =
            new[] { "Type Mark", "Type Name" };
        private string _manualFilterParameter = "Type Mark";
        /// <summary>
        /// Passed as text to CreateManualFilter, with the same two choices the type-filter rule
        /// offers.
        /// </summary>
        public string ManualFilterParameter
        {
            get => _manualFilterParameter;
            set => SetProperty(ref _manualFilterParameter, value);
        }

        public System.Collections.Generic.IReadOnlyList<string> ManualFilterOperators { get; } =
            new[] { "equals", "contains", "begins with", "does not equal" };
        private string _manualFilterOperator = "equals";
        /// <summary>
        /// Passed as text to CreateManualFilter. The four choices match TypeFilterOperators.
        /// </summary>
        public string ManualFilterOperator
        {
            get => _manualFilterOperator;
            set => SetProperty(ref _manualFilterOperator, value);
        }

        private string _manualFilterValue;
        /// <summary>
        /// Starts null. OnCreateManualFilter refuses to run while this value is null, empty or
        /// whitespace.
        /// </summary>
        public string ManualFilterValue
        {
            get => _manualFilterValue;
            set => SetProperty(ref _manualFilterValue, value);
        }

        // ══════════════════════════════════════════════════

        // ── Link options ──
        private string _sharedParamName = "AQ_HatchSync_Ref";
        /// <summary>
        /// Name of the parameter on filled regions that stores the link value. GetLinkedFilterRef
        /// reads it, SetupLinks and new regions write it, and ClearLinks clears it. Setup and
        /// create call EnsureLinkParameter for it first.
        /// </summary>
        public string SharedParamName
        {
            get => _sharedParamName;
            set => SetProperty(ref _sharedParamName, value);
        }

        // ── Sync options ──
        private bool _syncColor = true;
        /// <summary>
        /// The sync flags are copied into locals when a sync command starts, so toggling them
        /// during a running sync does not change that run.
        /// </summary>
        public bool SyncColor
        {
            get => _syncColor;
            set => SetProperty(ref _syncColor, value);
        }

        private bool _syncPattern = true;
        public bool SyncPattern
        {
            get => _syncPattern;
            set => SetProperty(ref _syncPattern, value);
        }

        /// <summary>
        /// Off by default, unlike colour and pattern. It is passed to SyncAll and SyncSingle
        /// together with the other two flags.
        /// </summary>
        private bool _syncLineColor = false;
        public bool SyncLineColor
        {
            get => _syncLineColor;
            set => SetProperty(ref _syncLineColor, value);
        }

        /// <summary>
        /// The first entry means "take the weight from the legend". The numbers 1 to 16 are fixed
        /// weights that ParseOverrideLineWeight turns into integers.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<string> LineWeightOptions { get; } =
            new[] { "Sync from Legend", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "11", "12", "13", "14", "15", "16" };
        private string _selectedLineWeight = "Sync from Legend";
        /// <summary>
        /// Stored as the display string, not a number. The conversion happens once per sync
        /// command, through ParseOverrideLineWeight.
        /// </summary>
        public string SelectedLineWeight
        {
            get => _selectedLineWeight;
            set => SetProperty(ref _selectedLineWeight, value);
        }

        /// <summary>
        /// A null result means the weight is synced from the legend. Text that does not parse as a
        /// number also falls back to null.
        /// </summary>
        private int? ParseOverrideLineWeight(string value)
        {
            // Example: "7" gives 7, while "Sync from Legend", an empty string or null give null.
            // The sync call then receives null as the override.
            if (string.IsNullOrEmpty(value) || value == "Sync from Legend")
                return null;
            // Any integer text parses, so values outside 1–16 would reach the engine if they were
            // ever set.
            return int.TryParse(value, out var v) ? v : null;
        }

        private bool _scopeActiveView = true;
        /// <summary>
        /// When true, LoadData, SyncAll and Create New pass the active view as the scope argument.
        /// When false they pass null there, which the status text describes as "All Legends".
        /// </summary>
        public bool ScopeActiveView
        {
            get => _scopeActiveView;
            set => SetProperty(ref _scopeActiveView, value);
        }

        private double _newFilledRegionWidth = 500;
        /// <summary>
        /// Width and height are in millimetres, and Create New converts them to feet. A
        /// non-positive value falls back to 500 or 300 both here at load time and again when the
        /// command runs.
        /// </summary>
        public double NewFilledRegionWidth
        {
            get => _newFilledRegionWidth;
            set => SetProperty(ref _newFilledRegionWidth, value);
        }

        private double _newFilledRegionHeight = 300;
        public double NewFilledRegionHeight
        {
            get => _newFilledRegionHeight;
            set => SetProperty(ref _newFilledRegionHeight, value);
        }

        // Cached view of currently existing filter names (updated on each LoadData) so the
        // Types tab can show "Filter Exists" without rescanning Revit.
        private System.Collections.Generic.HashSet<string> _allFilterNames
            = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Runs in a fixed order: read settings, create commands, attach the view predicates,
        /// create the timers, then start the first load. The predicates must exist before LoadData
        /// fills the collections, or the first refresh would show unfiltered rows.
        /// </summary>
        public HatchSyncViewModel(UIDocument uidoc, Window w)
        {
            _uidoc = uidoc;
            _doc = uidoc.Document;
            _window = w;

            // Load saved settings
            var settings = AQToolSettings.Load<HatchSyncSettings>("HatchSync");
            // Settings are written straight into the backing fields, not through the properties.
            // Loading them therefore triggers no name recompute, refresh or reload before the
            // collections and views exist.
            _sharedParamName = settings.SharedParamName;
            _syncColor = settings.SyncColor;
            _syncPattern = settings.SyncPattern;
            _syncLineColor = settings.SyncLineColor;
            _scopeActiveView = settings.ScopeActiveView;
            _typeFilterPrefix = settings.TypeFilterPrefix;
            _selectAllTypeCategories = settings.SelectAllTypeCategories;
            _showFilterFloors = settings.ShowFilterFloors;
            _showFilterWalls = settings.ShowFilterWalls;
            _showFilterCeilings = settings.ShowFilterCeilings;
            _showManageFloors = settings.ShowManageFloors;
            _showManageWalls = settings.ShowManageWalls;
            _showManageCeilings = settings.ShowManageCeilings;
            _typeFilterRuleParameter = settings.TypeFilterRuleParameter;
            _typeFilterOperator = settings.TypeFilterOperator;
            _addCreatedFiltersToActiveView = settings.AddCreatedFiltersToActiveView;
            _autoWriteMissingRuleValues = settings.AutoWriteMissingRuleValues;
            _ruleValuePrefix = settings.RuleValuePrefix;
            // A non-positive saved size falls back to 500 × 300 mm.
            _newFilledRegionWidth = settings.NewFilledRegionWidth > 0 ? settings.NewFilledRegionWidth : 500;
            _newFilledRegionHeight = settings.NewFilledRegionHeight > 0 ? settings.NewFilledRegionHeight : 300;
            // A null saved weight falls back to syncing from the legend.
            _selectedLineWeight = settings.SelectedLineWeight ?? "Sync from Legend";

            // Every command's CanExecute checks !IsLoading, so the buttons are disabled while a
            // load or a model change is in progress.
            RefreshCommand = new RelayCommand(OnRefresh, () => !IsLoading);
            SetupLinkCommand = new RelayCommand(OnSetupLink, () => !IsLoading);
            ClearLinkCommand = new RelayCommand(OnClearLink, () => !IsLoading);
            SyncAllCommand = new RelayCommand(OnSyncAll, () => !IsLoading);
            SyncSelectedCommand = new RelayCommand(OnSyncSelected, () => !IsLoading);
            // A null row or a null AppliedViewIds makes the ?. chain yield null, and null > 0 is
            // false, so the command is disabled for such rows.
            OpenSyncRowViewCommand = new RelayCommand<HatchSyncRow>(OnOpenSyncRowView,
                row => row?.AppliedViewIds?.Count > 0 && !IsLoading);
            // Enabled only for rows with a real FillRegionId. InvalidElementId is excluded as well
            // as null.
            OpenSyncRowSourceCommand = new RelayCommand<HatchSyncRow>(OnOpenSyncRowSource,
                row => row?.FillRegionId != null && row.FillRegionId != ElementId.InvalidElementId && !IsLoading);
            CreateTypeFiltersCommand = new RelayCommand(OnCreateTypeFilters, () => !IsLoading);
            ApplyTypeValuesCommand = new RelayCommand(OnApplyTypeValues, () => !IsLoading);
            CreateNewFilledRegionCommand = new RelayCommand(OnCreateNewFilledRegion, () => !IsLoading);
            AddToActiveViewCommand = new RelayCommand(OnAddToActiveView, () => !IsLoading);
            RemoveFromActiveViewCommand = new RelayCommand(OnRemoveFromActiveView, () => !IsLoading);
            CreateManualFilterCommand = new RelayCommand(OnCreateManualFilter, () => !IsLoading);
            DuplicateFilterCommand = new RelayCommand(OnDuplicateFilter, () => !IsLoading);
            RenameFilterCommand = new RelayCommand(OnRenameFilter, () => !IsLoading);
            DeleteFiltersCommand = new RelayCommand(OnDeleteFilters, () => !IsLoading);

            // GetDefaultView returns the shared default view of the collection. Setting its Filter
            // here changes what every control bound to TypeFilterRows displays.
            FilteredTypeFilterRows = CollectionViewSource.GetDefaultView(TypeFilterRows);
            FilteredTypeFilterRows.Filter = obj => FilterTypeRow(obj);

            FilteredFilters = CollectionViewSource.GetDefaultView(FilterRows);
            // The checks go from cheapest to dearest: category flags, then status, then the
            // substring search. The search is applied only when the text is not blank.
            FilteredFilters.Filter = obj =>
            {
                if (obj is not FilterRow r) return false;
                if (!MatchesFilterCategory(r)) return false;
                if (!MatchesStatus(r.StatusBucket, SelectedFilterStatus)) return false;
                if (!string.IsNullOrWhiteSpace(FilterSearchText) &&
                    r.FilterName.IndexOf(FilterSearchText, StringComparison.OrdinalIgnoreCase) < 0)
                    return false;
                return true;
            };

            FilteredFillRegions = CollectionViewSource.GetDefaultView(FillRegionRows);
            // Example: searching "AQ_" keeps a region named "Brick" if its linked filter display
            // contains "aq_", because both tests ignore case.
            FilteredFillRegions.Filter = obj =>
            {
                if (obj is not FillRegionRow r) return false;
                if (!MatchesStatus(r.StatusBucket, SelectedFillRegionStatus)) return false;
                if (!string.IsNullOrWhiteSpace(FillRegionSearchText) &&
                    r.DisplayName.IndexOf(FillRegionSearchText, StringComparison.OrdinalIgnoreCase) < 0 &&
                    (r.LinkedFilterDisplay?.IndexOf(FillRegionSearchText, StringComparison.OrdinalIgnoreCase) ?? -1) < 0)
                    return false;
                return true;
            };

            FilteredSyncRows = CollectionViewSource.GetDefaultView(SyncRows);
            // A row is kept when either name contains the search text. The status check runs
            // first.
            FilteredSyncRows.Filter = obj =>
            {
                if (obj is not HatchSyncRow r) return false;
                if (!MatchesStatus(r.StatusBucket, SelectedSyncStatus)) return false;
                if (!string.IsNullOrWhiteSpace(SyncSearchText) &&
                    r.FilterName.IndexOf(SyncSearchText, StringComparison.OrdinalIgnoreCase) < 0 &&
                    r.FillRegionName.IndexOf(SyncSearchText, StringComparison.OrdinalIgnoreCase) < 0)
                    return false;
                return true;
            };

            FilteredManageFilters = CollectionViewSource.GetDefaultView(ManageFilterRows);
            // The category test uses MatchesManageCategory, so filters without floor, wall or
            // ceiling categories pass it.
            FilteredManageFilters.Filter = obj =>
            {
                if (obj is not FilterManageRow r) return false;
                if (!MatchesManageCategory(r)) return false;
                if (!MatchesStatus(r.StatusBucket, SelectedManageStatus)) return false;
                if (!string.IsNullOrWhiteSpace(ManageFilterSearchText) &&
                    r.FilterName.IndexOf(ManageFilterSearchText, StringComparison.OrdinalIgnoreCase) < 0 &&
                    r.TargetCategoriesDisplay.IndexOf(ManageFilterSearchText, StringComparison.OrdinalIgnoreCase) < 0)
                    return false;
                return true;
            };

            // Create debounce timers on UI thread BEFORE LoadData
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // A DispatcherTimer ticks on the dispatcher of the thread that creates it.
                // Creating them inside Invoke ties every tick to the UI thread.
                _typeFilterTimer = CreateDebounce(ExecuteTypeFilterRefresh);
                _filterTimer = CreateDebounce(ExecuteFilterRefresh);
                _fillRegionTimer = CreateDebounce(ExecuteFillRegionRefresh);
                _syncTimer = CreateDebounce(ExecuteSyncRefresh);
                _manageFilterTimer = CreateDebounce(ExecuteManageFilterRefresh);
            });

            // The first load runs at construction, so the window opens with data requested. The
            // commands stay disabled until the load clears IsLoading.
            LoadData();
        }

        // ── Debounce helper: single 180ms timer per tab ──

        private DispatcherTimer _filterTimer;
        private DispatcherTimer _fillRegionTimer;
        private DispatcherTimer _syncTimer;
        private DispatcherTimer _manageFilterTimer;
        private DispatcherTimer _typeFilterTimer;

        /// <summary>
        /// This is a debounce: each schedule call stops and restarts the timer, so a run of edits
        /// within 180 ms produces one refresh. The tick stops the timer before running, so each
        /// refresh fires once.
        /// </summary>
        private static DispatcherTimer CreateDebounce(Action tick)
        {
            // Example: keystrokes at 0, 100 and 250 ms each restart the timer, so the single tick
            // lands at 430 ms.
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
            t.Tick += (_, __) =>
            {
                // Stopping first keeps a periodic DispatcherTimer from ticking again every 180 ms
                // after the refresh.
                t.Stop();
                tick();
            };
            return t;
        }

        /// <summary>
        /// A blank or "All" selection matches every row. Otherwise the row's bucket must equal the
        /// selection, ignoring case.
        /// </summary>
        private static bool MatchesStatus(string bucket, string selectedStatus)
        {
            // Example: a selection of "linked" matches a bucket of "Linked". A selection of
            // "Broken Link" hides rows whose bucket is "Linked".
            return string.IsNullOrWhiteSpace(selectedStatus)
                   || string.Equals(selectedStatus, "All", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(bucket, selectedStatus, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each count walks the whole filtered view on every read. A null view, before the
        /// constructor has created it, reads as 0.
        /// </summary>
        public int FilteredTypeCount => FilteredTypeFilterRows?.Cast<object>().Count() ?? 0;
        public int FilteredFilterCount => FilteredFilters?.Cast<object>().Count() ?? 0;
        public int FilteredFillRegionCount => FilteredFillRegions?.Cast<object>().Count() ?? 0;
        public int FilteredSyncCount => FilteredSyncRows?.Cast<object>().Count() ?? 0;
        public int FilteredManageCount => FilteredManageFilters?.Cast<object>().Count() ?? 0;

        private void ExecuteTypeFilterRefresh()
        {
            FilteredTypeFilterRows?.Refresh();
            // Only the type-tab refresh updates ItemCount. If the view were null, the ?? keeps the
            // previous value.
            ItemCount = FilteredTypeFilterRows?.Cast<HatchTypeFilterRow>().Count() ?? ItemCount;
            OnPropertyChanged(nameof(FilteredTypeCount));
        }

        private void ExecuteFilterRefresh()
        {
            // Refresh re-runs the predicate over every row. The notification then makes bindings
            // read the new count.
            FilteredFilters?.Refresh();
            OnPropertyChanged(nameof(FilteredFilterCount));
        }

        private void ExecuteFillRegionRefresh()
        {
            FilteredFillRegions?.Refresh();
            OnPropertyChanged(nameof(FilteredFillRegionCount));
        }

        private void ExecuteSyncRefresh()
        {
            FilteredSyncRows?.Refresh();
            OnPropertyChanged(nameof(FilteredSyncCount));
        }

        private void ExecuteManageFilterRefresh()
        {
            FilteredManageFilters?.Refresh();
            OnPropertyChanged(nameof(FilteredManageCount));
        }

        /// <summary>
        /// The restart goes through BeginInvoke so the timer is touched only on the UI thread,
        /// whatever thread the setter runs on.
        /// </summary>
        private void ScheduleTypeFilterRefresh()
        {
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                _typeFilterTimer?.Stop();
                _typeFilterTimer?.Start();
            });
        }

        private void ScheduleFilterRefresh()
        {
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                _filterTimer?.Stop();
                _filterTimer?.Start();
            });
        }

        private void ScheduleFillRegionRefresh()
        {
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                _fillRegionTimer?.Stop();
                _fillRegionTimer?.Start();
            });
        }

        private void ScheduleSyncRefresh()
        {
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                _syncTimer?.Stop();
                _syncTimer?.Start();
            });
        }

        private void ScheduleManageFilterRefresh()
        {
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                _manageFilterTimer?.Stop();
                _manageFilterTimer?.Start();
            });
        }

        // ══════════════════════════════════════════════════
        // TYPE FILTERS — FILTER / REFRESH / VALIDATE
        // ══════════════════════════════════════════════════

        private bool FilterTypeRow(object obj)
        {
            // Tests run in order: status, checked categories, then search. The set of checked
            // category ids is built again for each row tested.
            if (obj is not HatchTypeFilterRow row) return false;

            // Apply status
            if (!MatchesStatus(row.StatusBucket, SelectedTypeStatus)) return false;

            // Apply category checkboxes
            var checkedIds = TypeCategoryRows.Where(c => c.IsChecked).Select(c => c.CategoryId).ToHashSet();
            // A row whose category is unchecked is hidden, so with no categories checked the list
            // is empty.
            if (!checkedIds.Contains(row.CategoryId)) return false;

            // Apply search
            if (string.IsNullOrWhiteSpace(TypeSearchText)) return true;
            // Only the type search is trimmed. The other tabs' searches use the raw text.
            var q = TypeSearchText.Trim();
            // Five fields are searched, and any null field is skipped through -1. Example: "wall"
            // matches the category name "Walls" even when the type name does not contain it.
            return (row.CategoryName?.IndexOf(q, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0
                || (row.FamilyName?.IndexOf(q, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0
                || (row.TypeName?.IndexOf(q, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0
                || (row.TypeMark?.IndexOf(q, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0
                || (row.FilterName?.IndexOf(q, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;
        }

        /// <summary>
        /// Assigned to each category row by LoadData, so ticking a single category schedules a
        /// refresh of the type list.
        /// </summary>
        private void OnTypeCategoryCheckedChanged()
        {
            // The callback is ignored while SelectAllTypeCategories is setting every row.
            if (_updatingTypeCategories) return;
            ApplyTypeCategoryFilter();
        }

        private void ApplyTypeCategoryFilter() => ScheduleTypeFilterRefresh();

        /// <summary>
        /// Hooked to each row when LoadData adds it. One row's new mark can create or remove a
        /// duplicate with another row, so every row is recomputed.
        /// </summary>
        private void OnTypeMarkEdited(HatchTypeFilterRow row)
        {
            RefreshTypeFilterNames();
        }

        // Recompute FilterName + Status for every row in TypeFilterRows.
        // Also flags duplicate rule values within the same category by marking them "Duplicate Value".
        private void RefreshTypeFilterNames()
        {
            // This uses the name cache from the last load, so a filter created since then shows as
            // "Filter Exists" only after a reload.
            var existingNames = _allFilterNames;
            // Names are rebuilt for all rows before the duplicate scan, because that scan needs
            // every row's current RuleValue.
            foreach (var x in TypeFilterRows)
            {
                // GetRowRuleValue reads the row's own TypeName or TypeMark, so edits made in the
                // grid count before anything is written to the model.
                x.RuleValue = GetRowRuleValue(x);
                x.FilterName = HatchSyncEngine.BuildTypeFilterName(TypeFilterPrefix, x.CategoryName, x.RuleValue, x.TypeName);
            }

            // Detect duplicate rule values within the same category.
            var dupValues = TypeFilterRows
                .Where(r => !string.IsNullOrWhiteSpace(r.RuleValue))
                .GroupBy(r => $"{r.CategoryId}|{r.RuleValue}", StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // The key joins category id and value, compared ignoring case. Two wall types marked
            // "W1" and "w1" share a key and both become "Duplicate Value", while the same mark on
            // a floor type does not clash.
            foreach (var x in TypeFilterRows)
            {
                var key = $"{x.CategoryId}|{x.RuleValue}";
                // Priority order: missing value, duplicate check, then filter exists.
                x.Status = string.IsNullOrWhiteSpace(x.RuleValue) ? (AutoWriteMissingRuleValues && TypeFilterRuleParameter == "Type Mark" ? "Will Write Value" : "Missing Value")
                    : dupValues.Contains(key) ? "Duplicate Value"
                    : existingNames.Contains(x.FilterName) ? "Filter Exists"
                    : "Ready";
                x.RefreshComputed();
            }
            // Statuses may have moved rows into or out of the chosen status, so the view is
            // refreshed through the debounce timer.
            ScheduleTypeFilterRefresh();
        }

        /// <summary>
        /// The rule value is TypeName when the parameter is "Type Name", ignoring case, and
        /// TypeMark otherwise.
        /// </summary>
        private string GetRowRuleValue(HatchTypeFilterRow row)
        {
            // The comparison with "Type Name" ignores case, but the status and create checks
            // compare "Type Mark" exactly.
            if (row == null) return null;
            return string.Equals(TypeFilterRuleParameter, "Type Name", StringComparison.OrdinalIgnoreCase)
                ? row.TypeName
                : row.TypeMark;
        }

        // ══════════════════════════════════════════════════
        // LOAD DATA (snapshot pattern)
        // ══════════════════════════════════════════════════

        private void LoadData()
        {
            // Setting IsLoading disables every command until the dispatcher block below, or the
            // catch block, clears it.
            StatusText = "Loading data...";
            IsLoading = true;

            // All document reads happen in this callback. Collections and bound properties are
            // changed only inside Dispatcher.Invoke calls, and failures are logged and shown on
            // the status line.
            RaiseRevit(app =>
            {
                try
                {
                    // The active document and view are read when the callback runs, not when
                    // LoadData was called.
                    var doc = app.ActiveUIDocument.Document;
                    var activeView = app.ActiveUIDocument.ActiveView;
                    // Under active-view scope, a non-legend view yields no fill regions; the
                    // status text below explains this to the user.
                    var activeIsLegend = activeView is View v && v.ViewType == ViewType.Legend;

                    // ── Data collection ──
                    var filters = HatchSyncEngine.CollectFilters(doc);
                    // The scope flag is read from the field inside the callback, so it uses
                    // whatever value is current when the callback runs.
                    var regions = HatchSyncEngine.CollectFillRegions(doc, _scopeActiveView ? activeView : null);

                    // Type Filters data
                    var categoryTypes = HatchSyncEngine.CollectFilterableTypes(doc);
                    // These names, compared ignoring case, decide the "Filter Exists" status. They
                    // also become the cache that RefreshTypeFilterNames uses later.
                    var existingFilterNames = HatchSyncEngine.CollectAllFilterNames(doc);

                    // One category row per distinct category id among the collected types, ordered
                    // by name. Types with a null category are dropped here and in the type rows.
                    var categoryRowList = categoryTypes
                        .Where(t => t.Category != null)
                        .GroupBy(t => t.Category.Id)
                        .Select(g =>
                        {
                            var cat = g.First().Category;
                            return new HatchTypeFilterCategoryRow
                            {
                                CategoryId = cat.Id,
                                Name = cat.Name,
                                IsChecked = _selectAllTypeCategories,
                                OnCheckedChanged = OnTypeCategoryCheckedChanged
                            };
                        })
                        .OrderBy(c => c.Name)
                        .ToList();

                    // Names are built with the prefix and rule parameter read from the fields at
                    // load time.
                    var typeFilterRowList = categoryTypes
                        .Where(t => t.Category != null)
                        .Select(t =>
                        {
                            // The mark is read separately from the rule value, so a row keeps its
                            // TypeMark even when the rule parameter is "Type Name".
                            var typeMark = HatchSyncEngine.GetTypeMark(t);
                            var ruleValue = HatchSyncEngine.GetRuleValue(t, _typeFilterRuleParameter);
                            var suggestedName = HatchSyncEngine.BuildTypeFilterName(
                                _typeFilterPrefix, t.Category.Name, ruleValue, t.Name);
                            return new HatchTypeFilterRow
                            {
                                TypeId = t.Id,
                                CategoryId = t.Category.Id,
                                CategoryName = t.Category.Name,
                                FamilyName = t.FamilyName,
                                TypeName = t.Name,
                                TypeMark = typeMark,
                                RuleValue = ruleValue,
                                FilterName = suggestedName,
                                Status = "Ready"
                            };
                        })
                        .OrderBy(r => r.CategoryName)
                        .ThenBy(r => r.FamilyName)
                        .ThenBy(r => r.TypeName)
                        .ToList();

                    // Detect duplicate rule values within each category
                    var dupValues = typeFilterRowList
                        .Where(r => !string.IsNullOrWhiteSpace(r.RuleValue))
                        .GroupBy(r => $"{r.CategoryId}|{r.RuleValue}", StringComparer.OrdinalIgnoreCase)
                        .Where(g => g.Count() > 1)
                        .Select(g => g.Key)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);

                    foreach (var row in typeFilterRowList)
                    {
                        var key = $"{row.CategoryId}|{row.RuleValue}";
                        // The same status rule appears in RefreshTypeFilterNames. An empty value
                        // counts as "Will Write Value" only when auto-write is on and the rule
                        // parameter is "Type Mark"; otherwise it is "Missing Value".
                        row.Status = string.IsNullOrWhiteSpace(row.RuleValue) ? (_autoWriteMissingRuleValues && _typeFilterRuleParameter == "Type Mark" ? "Will Write Value" : "Missing Value")
                            : dupValues.Contains(key) ? "Duplicate Value"
                            : existingFilterNames.Contains(row.FilterName) ? "Filter Exists"
                            : "Ready";
                        // Rows start unselected after every load.
                        row.IsSelected = false;
                    }

                    // Filters data
                    var filterByUniqueId = filters
                        .ToDictionary(f => f.Name, f => f, StringComparer.OrdinalIgnoreCase);

                    // Three lookups come out of the region scan: regions grouped by the UniqueId
                    // of the filter they resolve to, each region's resolved UniqueId, and the
                    // regions whose value resolves to nothing. The filter dictionary above is
                    // keyed by filter name, ignoring case.
                    var linkedRegionsByUid = new System.Collections.Generic.Dictionary<string,
                        System.Collections.Generic.List<FilledRegion>>(StringComparer.OrdinalIgnoreCase);
                    var regionLinkedFilterUid =
                        new System.Collections.Generic.Dictionary<ElementId, string>();
                    var brokenLinkRegionIds = new System.Collections.Generic.HashSet<ElementId>();

                    // Every region in scope is examined once here. Its link value is read again in
                    // the row pass below.
                    foreach (var fr in regions)
                    {
                        // Regions with an empty link value are skipped here. They get the "No
                        // Link" status in the region pass below.
                        var val = HatchSyncEngine.GetLinkedFilterRef(fr, _sharedParamName);
                        if (string.IsNullOrWhiteSpace(val)) continue;
                        // The stored value, the document and the name-keyed dictionary go to
                        // ResolveLinkedFilter. A null result is treated as a broken link.
                        var f = HatchSyncEngine.ResolveLinkedFilter(doc, val, filterByUniqueId);
                        // A link value that resolves to no filter marks the region as a broken
                        // link. It is left out of the per-filter grouping.
                        if (f == null) { brokenLinkRegionIds.Add(fr.Id); continue; }

                        // Remembering the resolved UniqueId lets the region pass test for
                        // duplicate targets without resolving again.
                        regionLinkedFilterUid[fr.Id] = f.UniqueId;
                        if (!linkedRegionsByUid.TryGetValue(f.UniqueId, out var list))
                        {
                            list = new System.Collections.Generic.List<FilledRegion>();
                            linkedRegionsByUid[f.UniqueId] = list;
                        }
                        list.Add(fr);
                    }

                    // Any filter that more than one region points at is a duplicate target. This
                    // marks all of those regions "Duplicate Target" instead of "Linked".
                    var duplicateTargetUids = linkedRegionsByUid
                        .Where(kvp => kvp.Value.Count > 1)
                        .Select(kvp => kvp.Key)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);

                    // Floor/Wall/Ceiling category detection
                    var floorCatId = new ElementId(BuiltInCategory.OST_Floors);
                    // Built-in category ids for floors, walls and ceilings. The FilterRow flags
                    // compare each filter's category set against them.
                    var wallCatId = new ElementId(BuiltInCategory.OST_Walls);
                    var ceilingCatId = new ElementId(BuiltInCategory.OST_Ceilings);

                    var filterRowList = new System.Collections.Generic.List<FilterRow>();
                    // Example: a filter that two regions resolve to gets "Duplicate Source", and
                    // each of those two regions gets "Duplicate Target".
                    foreach (var f in filters)
                    {
                        linkedRegionsByUid.TryGetValue(f.UniqueId, out var linkedRegs);
                        // When several regions point at the filter, only the first one in scan
                        // order is shown as its source.
                        var firstRegion = linkedRegs?.FirstOrDefault();

                        var fCats = f.GetCategories();
                        var r = new FilterRow
                        {
                            FilterId = f.Id,
                            FilterUniqueId = f.UniqueId,
                            FilterName = f.Name,
                            HasFloors = fCats.Contains(floorCatId),
                            HasWalls = fCats.Contains(wallCatId),
                            HasCeilings = fCats.Contains(ceilingCatId),
                            LinkedSourceDisplay = firstRegion != null
                                ? HatchSyncEngine.FormatFillRegionName(doc, firstRegion)
                                : "(none)",
                            Status = (linkedRegs == null || linkedRegs.Count == 0) ? "No Source"
                                : linkedRegs.Count == 1 ? "Linked" : "Duplicate Source"
                        };
                        filterRowList.Add(r);
                    }

                    // Fill Regions data
                    var regionRowList = new System.Collections.Generic.List<FillRegionRow>();
                    // This second pass over the same regions turns the lookups built above into
                    // one row per region.
                    foreach (var fr in regions)
                    {
                        var linkedVal = HatchSyncEngine.GetLinkedFilterRef(fr, _sharedParamName);
                        // linkedUid stays null for regions with an empty or broken link. Those
                        // cases are settled by the earlier checks before the duplicate test reads
                        // it.
                        regionLinkedFilterUid.TryGetValue(fr.Id, out var linkedUid);

                        // The checks run in priority order: an empty value, then a broken link,
                        // then a duplicate target, then linked.
                        var status = string.IsNullOrWhiteSpace(linkedVal) ? "No Link"
                            : brokenLinkRegionIds.Contains(fr.Id) ? "Broken Link"
                            : duplicateTargetUids.Contains(linkedUid) ? "Duplicate Target"
                            : "Linked";

                        // LinkedFilterRef keeps the raw stored value. OnSetupLink compares it with
                        // both the filter's UniqueId and its name.
                        var r = new FillRegionRow
                        {
                            FillRegionId = fr.Id,
                            DisplayName = HatchSyncEngine.FormatFillRegionName(doc, fr),
                            LinkedFilterRef = linkedVal,
                            LinkedFilterDisplay = HatchSyncEngine.FormatLinkedFilterDisplay(doc, linkedVal, null),
                            Status = status
                        };
                        regionRowList.Add(r);
                    }

                    // Sync data
                    var syncRowList = HatchSyncEngine.BuildSyncRows(
                        doc, _scopeActiveView ? activeView : null, activeView, _sharedParamName);

                    // Manage Filters data
                    var manageFilterRowList = HatchSyncEngine.GetManageFilters(
                        doc, activeView, ManageSupportedFiltersOnly);

                    // ── UI update — snapshot pattern ──
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // The filter-name cache is swapped before the rows are added, so a later
                        // RefreshTypeFilterNames sees the same names that set the statuses now.
                        _allFilterNames = existingFilterNames;
                        // Type Filters tab
                        TypeCategoryRows.Clear();
                        // Every collection is cleared and refilled inside one Invoke, so a tab
                        // never shows a mix of old and new rows.
                        foreach (var c in categoryRowList) TypeCategoryRows.Add(c);

                        TypeFilterRows.Clear();
                        // Rows are added one at a time, and each gets its edit callback before it
                        // is added.
                        foreach (var r in typeFilterRowList)
                        {
                            // The callback is attached on the UI thread so that edits made in the
                            // grid recompute names and statuses.
                            r.OnTypeMarkEdited = OnTypeMarkEdited;
                            TypeFilterRows.Add(r);
                        }

                        // Filters tab
                        FilterRows.Clear();
                        foreach (var r in filterRowList) FilterRows.Add(r);

                        FillRegionRows.Clear();
                        foreach (var r in regionRowList) FillRegionRows.Add(r);

                        // Sync Attributes tab
                        SyncRows.Clear();
                        foreach (var r in syncRowList) SyncRows.Add(r);

                        // Manage Filters tab
                        ManageFilterRows.Clear();
                        foreach (var r in manageFilterRowList) ManageFilterRows.Add(r);

                        // Reset select-all
                        SelectAllTypeRows = false;
                        // SelectAllTypeRows has a changed-value guard, so resetting it runs its
                        // loop only if it was true. The four resets here have no guard and clear
                        // every row.
                        SelectAllFilters = false;
                        SelectAllFillRegions = false;
                        SelectAllSyncRows = false;
                        SelectAllManageFilters = false;

                        // Refresh all filtered collections
                        FilteredTypeFilterRows.Refresh();
                        // The views are refreshed directly rather than through the timers, so the
                        // counts announced next are already current.
                        FilteredFilters.Refresh();
                        FilteredFillRegions.Refresh();
                        FilteredSyncRows.Refresh();
                        FilteredManageFilters.Refresh();

                        // The count properties are not stored values. These notifications make
                        // bindings walk the refreshed views again.
                        OnPropertyChanged(nameof(FilteredTypeCount));
                        OnPropertyChanged(nameof(FilteredFilterCount));
                        OnPropertyChanged(nameof(FilteredFillRegionCount));
                        OnPropertyChanged(nameof(FilteredSyncCount));
                        OnPropertyChanged(nameof(FilteredManageCount));

                        // ItemCount reflects the sync rows here, while ExecuteTypeFilterRefresh
                        // later sets it to the visible type-row count.
                        ItemCount = SyncRows.Count;
                        // Clearing IsLoading re-enables the commands, since each CanExecute checks
                        // it.
                        IsLoading = false;

                        // Counts only sync rows whose Status is exactly "Linked + Applied", the
                        // same test OnSyncSelected uses for eligibility.
                        var linkedAppliedCount = SyncRows.Count(r => r.Status == "Linked + Applied");
                        // Under active-view scope with a non-legend view, the hint replaces the
                        // counts on the status line.
                        StatusText = _scopeActiveView && !activeIsLegend
                            ? "Active view is not a Legend — Fill Region lists are empty. Open a Legend or switch scope to All Legends."
                            : $"Filters: {FilterRows.Count} | Fill Regions: {FillRegionRows.Count} | Linked: {linkedAppliedCount} | Manage: {ManageFilterRows.Count}";
                    });
                }
                catch (Exception ex)
                {
                    // Any failure from a collection or build step ends up here, so the collections
                    // keep their previous rows.
                    AQLogger.Error("HatchSync.LoadData", ex);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = "Load failed: " + ex.Message;
                    });
                }
            });
        }

        // ══════════════════════════════════════════════════
        // COMMANDS
        // ══════════════════════════════════════════════════

        private void OnRefresh()
        {
            // A full reload, not a view refresh, so changes made in Revit outside this window
            // appear.
            LoadData();
        }

        /// <summary>
        /// The view id comes from the row built at the last load. The view is looked up again
        /// inside the callback in case it has since been deleted.
        /// </summary>
        private void OnOpenSyncRowView(HatchSyncRow row)
        {
            // Only the first view the filter is applied to is opened.
            var viewId = row?.AppliedViewIds?.FirstOrDefault();
            // FirstOrDefault gives null for an empty list, so an empty or null AppliedViewIds both
            // reach this warning.
            if (viewId == null || viewId == ElementId.InvalidElementId)
            {
                AQMessageBox.ShowWarning("This filter is not applied to any view.");
                return;
            }

            RaiseRevit(app =>
            {
                try
                {
                    var uidoc = app.ActiveUIDocument;
                    // GetElement with the stored id returns null for a deleted view, which is
                    // reported instead of requesting a change.
                    var view = uidoc.Document.GetElement(viewId) as View;
                    if (view == null || view.IsTemplate)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                            AQMessageBox.ShowWarning("Cannot open the selected view."));
                        return;
                    }
                    // RequestViewChange asks Revit to switch the active view, and this callback
                    // does nothing more afterwards.
                    uidoc.RequestViewChange(view);
                }
                catch (Exception ex)
                {
                    AQLogger.Error("HatchSync.OpenView", ex);
                    Application.Current.Dispatcher.Invoke(() =>
                        AQMessageBox.ShowWarning("Cannot open view: " + ex.Message));
                }
            });
        }

        /// <summary>
        /// Opens the legend that owns the row's source region and selects that region in it.
        /// </summary>
        private void OnOpenSyncRowSource(HatchSyncRow row)
        {
            var regionId = row?.FillRegionId;
            // The ?. chain yields null when the row is null, so a missing row and a missing id
            // give the same warning.
            if (regionId == null || regionId == ElementId.InvalidElementId)
            {
                AQMessageBox.ShowWarning("Source Fill Region not found.");
                return;
            }

            RaiseRevit(app =>
            {
                try
                {
                    var uidoc = app.ActiveUIDocument;
                    var doc = uidoc.Document;
                    // The as cast returns null both for a deleted element and for one that is not
                    // a FilledRegion.
                    var region = doc.GetElement(regionId) as FilledRegion;
                    if (region == null)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                            AQMessageBox.ShowWarning("Source Fill Region no longer exists."));
                        return;
                    }

                    // A region is viewed by opening its owner view. A region owned by no view, or
                    // by a template, cannot be shown.
                    if (!(doc.GetElement(region.OwnerViewId) is View legend) || legend.IsTemplate)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                            AQMessageBox.ShowWarning("Cannot open the Legend containing the source Fill Region."));
                        return;
                    }

                    // The view change is requested before the selection is set. The selection is
                    // then made through the same UIDocument.
                    uidoc.RequestViewChange(legend);
                    uidoc.Selection.SetElementIds(new System.Collections.Generic.List<ElementId> { region.Id });
                }
                catch (Exception ex)
                {
                    AQLogger.Error("HatchSync.OpenSource", ex);
                    Application.Current.Dispatcher.Invoke(() =>
                        AQMessageBox.ShowWarning("Cannot open source Fill Region: " + ex.Message));
                }
            });
        }

        /// <summary>
        /// Writes the selected rows' rule values to the model without creating filters, then
        /// reloads.
        /// </summary>
        private void OnApplyTypeValues()
        {
            // Only rows visible under the current search, status and category filters are
            // considered. A selected row that is hidden is ignored.
            var selectedRows = FilteredTypeFilterRows.Cast<HatchTypeFilterRow>()
                .Where(r => r.IsSelected)
                .ToList();

            if (selectedRows.Count == 0)
            {
                AQMessageBox.ShowWarning("Select the rows whose Type Mark values you want to apply to the model.");
                return;
            }

            // IsLoading is set before RaiseRevit, so the commands are disabled until the callback
            // clears it.
            IsLoading = true;
            StatusText = $"Applying Type Mark values on {selectedRows.Count} rows...";

            RaiseRevit(app =>
            {
                try
                {
                    var doc = app.ActiveUIDocument.Document;
                    HatchSyncEngine.SetupResult edited = null;
                    HatchSyncEngine.SetupResult missing = null;
                    // Both writes share one named transaction, so they commit or roll back
                    // together.
                    AQTransactionUtils.Run(doc, "HatchSync — Apply Type Values", () =>
                    {
                        // Edited marks are written only when the rule parameter is "Type Mark".
                        // Missing values are written whenever auto-write is on.
                        if (TypeFilterRuleParameter == "Type Mark")
                            edited = HatchSyncEngine.WriteEditedTypeMarks(doc, selectedRows);
                        if (AutoWriteMissingRuleValues)
                            missing = HatchSyncEngine.WriteMissingRuleValues(doc, selectedRows, TypeFilterRuleParameter, RuleValuePrefix);
                    });
                    // Either result can be null when its step did not run; a null result counts as
                    // zero.
                    var written = (edited?.Success ?? 0) + (missing?.Success ?? 0);
                    // The count adds the Success values of the two results. Example: 2 edited
                    // marks and 3 written missing values report "Applied 5".
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = written > 0 ? $"Applied {written} Type Mark value(s) to the model." : "No value change to apply.";
                    });
                    // LoadData is called from inside this callback after the message is set. It
                    // sets "Loading data..." again and later replaces the message with its own
                    // summary.
                    LoadData();
                }
                catch (Exception ex)
                {
                    AQLogger.Error("HatchSync.ApplyTypeValues", ex);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = "Apply values failed: " + ex.Message;
                    });
                }
            });
        }

        /// <summary>
        /// Writes rule values where needed, rebuilds names, creates the filters and reloads, all in
        /// one transaction.
        /// </summary>
        private void OnCreateTypeFilters()
        {
            // Rows with no rule value are also eligible when auto-write will fill in a Type Mark
            // before the filters are created.
            var selectedRows = FilteredTypeFilterRows.Cast<HatchTypeFilterRow>()
                .Where(r => r.IsSelected && (r.CanCreate || (AutoWriteMissingRuleValues && TypeFilterRuleParameter == "Type Mark" && !r.HasRuleValue)))
                .ToList();

            // Hidden rows are not considered, because the selection is read from
            // FilteredTypeFilterRows.
            if (selectedRows.Count == 0)
            {
                AQMessageBox.ShowWarning("Select at least 1 eligible type to create filters.");
                return;
            }

            IsLoading = true;
            StatusText = $"Creating {selectedRows.Count} filters...";

            RaiseRevit(app =>
            {
                try
                {
                    var doc = app.ActiveUIDocument.Document;
                    HatchSyncEngine.TypeFilterCreateResult createResult = null;
                    // If any step throws, the transaction lambda fails and the catch below reports
                    // it.
                    AQTransactionUtils.Run(doc, "HatchSync — Create Type Filters", () =>
                    {
                        // The values are written before the names are rebuilt, so each new filter
                        // name and rule uses the value that was just written.
                        if (TypeFilterRuleParameter == "Type Mark")
                            HatchSyncEngine.WriteEditedTypeMarks(doc, selectedRows);
                        if (AutoWriteMissingRuleValues)
                            HatchSyncEngine.WriteMissingRuleValues(doc, selectedRows, TypeFilterRuleParameter, RuleValuePrefix);
                        // Names are rebuilt inside the transaction because WriteMissingRuleValues
                        // may have filled values that were empty when the user made the selection.
                        foreach (var row in selectedRows)
                        {
                            // The row is read again after the writes, so a row that was empty now
                            // gets a name built from its written value.
                            row.RuleValue = GetRowRuleValue(row);
                            row.FilterName = HatchSyncEngine.BuildTypeFilterName(TypeFilterPrefix, row.CategoryName, row.RuleValue, row.TypeName);
                            row.RefreshComputed();
                        }
                        // The rule parameter and operator are read from the properties at this
                        // point, inside the callback.
                        createResult = HatchSyncEngine.CreateTypeMarkFilters(doc, selectedRows,
                            TypeFilterRuleParameter, TypeFilterOperator,
                            AddCreatedFiltersToActiveView ? app.ActiveUIDocument.ActiveView : null);
                    });

                    // The status line shows the engine's Summary text for the create run.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = createResult.Summary;
                    });

                    // The reload picks up the new filters, so those rows read "Filter Exists"
                    // afterwards.
                    LoadData();
                }
                catch (Exception ex)
                {
                    AQLogger.Error("HatchSync.CreateTypeFilters", ex);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = "Create filters failed: " + ex.Message;
                    });
                }
            });
        }

        /// <summary>
        /// Links exactly one selected filter to exactly one selected region. The checks below
        /// enforce one-to-one links before any transaction starts.
        /// </summary>
        private void OnSetupLink()
        {
            // Selections are read from the full collections, not the filtered views, so a selected
            // row hidden by a search still counts toward these totals.
            var selectedFilters = FilterRows.Where(r => r.IsSelected).ToList();
            var selectedRegions = FillRegionRows.Where(r => r.IsSelected).ToList();

            if (selectedFilters.Count == 0)
            {
                AQMessageBox.ShowWarning("Select 1 target Filter in the right table.");
                return;
            }

            if (selectedRegions.Count == 0)
            {
                AQMessageBox.ShowWarning("Select 1 source Fill Region in the left table.");
                return;
            }

            if (selectedFilters.Count > 1)
            {
                AQMessageBox.ShowWarning("Select only 1 target Filter to link.");
                return;
            }

            if (selectedRegions.Count > 1)
            {
                AQMessageBox.ShowWarning("Select only 1 source Fill Region to keep the 1-1 relationship.");
                return;
            }

            var filter = selectedFilters[0];
            var region = selectedRegions[0];

            // The row statuses come from the last load, so a link made in Revit since then is not
            // seen until a refresh.
            if (filter.Status == "Duplicate Source")
            {
                AQMessageBox.ShowWarning("This filter has multiple source Fill Regions. Clear the extra links before linking again.");
                return;
            }

            // A region counts as already linked to this filter when its stored reference matches
            // either the filter's UniqueId or its name, ignoring case.
            var sameFilterLink = string.Equals(region.LinkedFilterRef, filter.FilterUniqueId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(region.LinkedFilterRef, filter.FilterName, StringComparison.OrdinalIgnoreCase);

            // A filter or region that is already linked can only be relinked to the same partner.
            // Otherwise the old link has to be cleared first, which keeps links one-to-one.
            if (filter.Status == "Linked" && !sameFilterLink)
            {
                AQMessageBox.ShowWarning("This filter already has a source Fill Region. Clear the old link before creating a new pair.");
                return;
            }

            if (region.Status == "Duplicate Target")
            {
                AQMessageBox.ShowWarning("This Fill Region is in a duplicate-target group. Clear the duplicate links before linking again.");
                return;
            }

            if (region.Status == "Linked" && !sameFilterLink)
            {
                AQMessageBox.ShowWarning("This Fill Region is already linked to another filter. Clear the link before relinking.");
                return;
            }

            var filterName = filter.FilterName;
            var filterUniqueId = filter.FilterUniqueId;
            // After the checks above, this list holds exactly one id, but SetupLinks takes a list.
            var fillRegionIds = selectedRegions.Select(r => r.FillRegionId).ToList();
            // The parameter name is copied before the callback, so a later edit of SharedParamName
            // does not affect this run.
            var paramName = _sharedParamName;

            IsLoading = true;
            StatusText = $"Linking '{filterName}' → {fillRegionIds.Count} Fill Regions...";

            RaiseRevit(app =>
            {
                try
                {
                    var doc = app.ActiveUIDocument.Document;
                    HatchSyncEngine.SetupResult result = null;
                    // EnsureLinkParameter and SetupLinks run in one transaction, so a provisioned
                    // parameter and the link commit together.
                    AQTransactionUtils.Run(doc, "HatchSync — Setup Link", () =>
                    {
                        // If the link parameter cannot be provisioned, the exception aborts the
                        // transaction, so no link is written.
                        var provisionResult = HatchSyncEngine.EnsureLinkParameter(doc, paramName);
                        if (!provisionResult.Success)
                            throw new InvalidOperationException(provisionResult.Message);

                        // The filter's UniqueId, not its name, is handed to SetupLinks.
                        result = HatchSyncEngine.SetupLinks(doc, filterUniqueId, fillRegionIds, paramName);
                    });

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = result.Summary;
                    });

                    // After reloading, the statuses show the new pair as "Linked".
                    LoadData();
                }
                catch (Exception ex)
                {
                    AQLogger.Error("HatchSync.SetupLink", ex);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = "Error: " + ex.Message;
                    });
                }
            });
        }

        /// <summary>
        /// Creates one rectangular filled region per selected filter that has no source yet,
        /// stacked downward from a picked point in the active legend, and writes the link on each
        /// one.
        /// </summary>
        private void OnCreateNewFilledRegion()
        {
            var selectedFilters = FilterRows.Where(r => r.IsSelected).ToList();
            if (selectedFilters.Count == 0)
            {
                AQMessageBox.ShowWarning("Select at least 1 target Filter to create source Filled Regions in the Legend.");
                return;
            }

            // Sizes are fixed in millimetres before the callback. Example: a width of 0 becomes
            // 500.
            var wMm = NewFilledRegionWidth <= 0 ? 500.0 : NewFilledRegionWidth;
            var hMm = NewFilledRegionHeight <= 0 ? 300.0 : NewFilledRegionHeight;
            // The gap between stacked rectangles is fixed at 50 mm, which is about 0.164 ft after
            // conversion.
            var spacingMm = 50.0;

            // Copied before the callback, as in the other link commands.
            var paramName = _sharedParamName;

            // Hide this window before entering the Revit lambda; it is shown again when the lambda finishes.
            Application.Current.Dispatcher.Invoke(() => _window?.Hide());

            RaiseRevit(app =>
            {
                try
                {
                    var uidoc = app.ActiveUIDocument;
                    var doc = uidoc.Document;
                    var view = uidoc.ActiveView;

                    // The ?. makes a null active view fail this check as well, so it gets the same
                    // warning.
                    if (view?.ViewType != ViewType.Legend)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            AQMessageBox.ShowWarning("Open a Legend view at scale 1:1 before creating source Filled Regions.");
                            StatusText = "Create New requires an active Legend view at scale 1:1.";
                        });
                        return;
                    }

                    // The sizes are meant as real millimetres on the legend, so the view scale
                    // must be 1:1.
                    if (view.Scale != 1)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            AQMessageBox.ShowWarning("Set the active Legend view scale to 1:1 before creating source Filled Regions.");
                            StatusText = "Create New requires Legend view scale 1:1.";
                        });
                        return;
                    }

                    // Scope follows the same field as LoadData. Regions outside the scope do not
                    // count as existing links.
                    var scopeView = _scopeActiveView ? view : null;

                    // ── Precheck: skip existing links BEFORE pick ──
                    var filterByUniqueIdPre = HatchSyncEngine.CollectFilters(doc)
                        .ToDictionary(f => f.Name, f => f, StringComparer.OrdinalIgnoreCase);

                    // Filters that already have a resolved source in scope are set aside before
                    // the pick, so the user is not asked for a point when nothing remains to
                    // create.
                    var precheckLinkedUids = new System.Collections.Generic.HashSet<string>(
                        StringComparer.OrdinalIgnoreCase);
                    foreach (var reg in HatchSyncEngine.CollectFillRegions(doc, scopeView))
                    {
                        var val = HatchSyncEngine.GetLinkedFilterRef(reg, paramName);
                        var f = HatchSyncEngine.ResolveLinkedFilter(doc, val, filterByUniqueIdPre);
                        if (f != null && !string.IsNullOrWhiteSpace(f.UniqueId))
                            precheckLinkedUids.Add(f.UniqueId);
                    }

                    // Example: with three filters selected and one already linked in scope,
                    // skippedExisting is 1 and two filters remain to create.
                    int skippedExisting = selectedFilters.Count(f => precheckLinkedUids.Contains(f.FilterUniqueId));
                    var filtersToCreate = selectedFilters.Where(f => !precheckLinkedUids.Contains(f.FilterUniqueId)).ToList();

                    // Nothing to create → skip pick entirely, no view modification
                    if (filtersToCreate.Count == 0)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            StatusText = $"No new Fill Region created: skipped {skippedExisting} existing links in scope.";
                        });
                        return;
                    }

                    // A cancelled pick throws OperationCanceledException, which is caught just
                    // below. Other exceptions reach the outer catch.
                    XYZ pickedPoint;
                    try
                    {
                        // The picked point becomes the centre of the first rectangle, and later
                        // ones go below it.
                        pickedPoint = uidoc.Selection.PickPoint("Pick the center point for the first HatchSync source Filled Region.");
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            StatusText = "Create New canceled.";
                        });
                        return;
                    }

                    // Counted only when FilledRegion.Create returns a region. The final message
                    // uses it to choose its wording.
                    var createdCount = 0;
                    AQTransactionUtils.Run(doc, "HatchSync — Create Multiple Filled Regions", () =>
                    {
                        var provisionResult = HatchSyncEngine.EnsureLinkParameter(doc, paramName);
                        if (!provisionResult.Success)
                            throw new InvalidOperationException(provisionResult.Message);

                        // The view's own axes are used so the stack goes down the screen whatever
                        // the legend's orientation.
                        var rightDir = view.RightDirection;
                        var upDir = view.UpDirection;

                        // Revit stores lengths in decimal feet, so the millimetre inputs are
                        // divided by 304.8. With the defaults, 500 mm becomes about 1.640 ft and
                        // 300 mm about 0.984 ft.
                        var wFt = wMm / 304.8;
                        var hFt = hMm / 304.8;
                        var spacingFt = spacingMm / 304.8;

                        // Separate from createdCount only in name. Both rise together, and this
                        // one sets the vertical offset.
                        var placedCount = 0;

                        // Re-scan linked filter Uids right before the create loop.
                        var filterByUniqueId = HatchSyncEngine.CollectFilters(doc)
                            .ToDictionary(f => f.Name, f => f, StringComparer.OrdinalIgnoreCase);
                        // The scan is repeated inside the transaction so the check reflects the
                        // model as it stands right before creation.
                        var linkedFilterUids = new System.Collections.Generic.HashSet<string>(
                            StringComparer.OrdinalIgnoreCase);
                        foreach (var reg in HatchSyncEngine.CollectFillRegions(doc, scopeView))
                        {
                            var val = HatchSyncEngine.GetLinkedFilterRef(reg, paramName);
                            var f = HatchSyncEngine.ResolveLinkedFilter(doc, val, filterByUniqueId);
                            if (f != null && !string.IsNullOrWhiteSpace(f.UniqueId))
                                linkedFilterUids.Add(f.UniqueId);
                        }

                        // placedCount advances only when a region is actually created. Skipped or
                        // failed filters therefore leave no gap in the stack.
                        for (var i = 0; i < filtersToCreate.Count; i++)
                        {
                            // Example with the defaults: each step down is 0.984 + 0.164 ≈ 1.148
                            // ft, so the second created region's centre lies about 1.148 ft below
                            // the picked point.
                            var filterRow = filtersToCreate[i];
                            var targetFilterName = filterRow.FilterName;
                            var targetFilterUid = filterRow.FilterUniqueId;

                            // Recheck this filter's Uid against the freshly-scanned linked set.
                            if (linkedFilterUids.Contains(targetFilterUid))
                            {
                                skippedExisting++;
                                continue;
                            }

                            // Vertical stack going downward from the picked point
                            var currentCenter = pickedPoint - upDir * (placedCount * (hFt + spacingFt));

                            // The region type is obtained from the target filter's name, so each
                            // new region gets a type tied to its filter.
                            var type = HatchSyncEngine.GetOrCreateSourceFilledRegionType(doc, targetFilterName);
                            // When no region type can be obtained, the filter is skipped silently
                            // and counts as neither created nor skipped.
                            if (type == null) continue;

                            // The corners go counter-clockwise from bottom-left in the view's own
                            // right/up axes, so the rectangle lies in the view plane whatever the
                            // view's orientation is.
                            var ptA = currentCenter - rightDir * (wFt / 2) - upDir * (hFt / 2);
                            // Example: centre (0,0), right (1,0,0), up (0,1,0), with the default
                            // 1.640 × 0.984 ft, gives corner A at (-0.820, -0.492) and corner C at
                            // (0.820, 0.492).
                            var ptB = currentCenter + rightDir * (wFt / 2) - upDir * (hFt / 2);
                            var ptC = currentCenter + rightDir * (wFt / 2) + upDir * (hFt / 2);
                            var ptD = currentCenter - rightDir * (wFt / 2) + upDir * (hFt / 2);

                            // The four lines join end to end and return to ptA, forming the closed
                            // loop FilledRegion.Create needs.
                            var loop = new CurveLoop();
                            loop.Append(Line.CreateBound(ptA, ptB));
                            loop.Append(Line.CreateBound(ptB, ptC));
                            loop.Append(Line.CreateBound(ptC, ptD));
                            loop.Append(Line.CreateBound(ptD, ptA));

                            var loops = new System.Collections.Generic.List<CurveLoop> { loop };
                            // The region is created as view-specific in the active legend, using
                            // the type found above.
                            var region = FilledRegion.Create(doc, type.Id, view.Id, loops);
                            if (region != null)
                            {
                                // Both counters advance only here, so a null result from Create
                                // leaves the next rectangle at the same position.
                                createdCount++;
                                placedCount++;

                                // Track as linked so later duplicates in the loop are skipped
                                linkedFilterUids.Add(targetFilterUid);

                                // The link is written as the filter's UniqueId, not its name. If
                                // the shared parameter is missing on the new region, it gets no
                                // link and is still counted as created.
                                var param = region.LookupParameter(paramName);
                                param?.Set(targetFilterUid);
                            }
                        }
                    });

                    // skippedExisting includes both the precheck skips and those found in the
                    // rescan inside the loop.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        StatusText = createdCount > 0
                            ? $"Created {createdCount} linked Fill Regions, skipped {skippedExisting} existing links in scope."
                            : $"No new Fill Region created: skipped {skippedExisting} existing links in scope.";
                    });
                }
                catch (Exception ex)
                {
                    AQLogger.Error("HatchSync.CreateNewFilledRegion", ex);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        StatusText = "Create New failed: " + ex.Message;
                    });
                }
                finally
                {
                    // Restore window, then refresh so newly created regions show up.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // LoadData is called here, on every exit path, because this command never
                        // sets IsLoading and has no other refresh call.
                        _window?.Show();
                        LoadData();
                    });
                }
            });
        }

        /// <summary>
        /// Clears the link value on every selected region, in any status. Any number of regions may
        /// be chosen.
        /// </summary>
        private void OnClearLink()
        {
            // Read from the full collection, so selected regions hidden by the search or status
            // filter are cleared too.
            var selectedRegions = FillRegionRows.Where(r => r.IsSelected).ToList();

            if (selectedRegions.Count == 0)
            {
                AQMessageBox.ShowWarning("Select at least 1 Fill Region to clear its link.");
                return;
            }

            var fillRegionIds = selectedRegions.Select(r => r.FillRegionId).ToList();
            var paramName = _sharedParamName;

            IsLoading = true;
            StatusText = $"Clearing links on {fillRegionIds.Count} Fill Regions...";

            RaiseRevit(app =>
            {
                try
                {
                    var doc = app.ActiveUIDocument.Document;
                    HatchSyncEngine.SetupResult result = null;
                    AQTransactionUtils.Run(doc, "HatchSync — Clear Link", () =>
                    {
                        // ClearLinks receives the copied parameter name and ids. Its result
                        // supplies the summary shown afterwards.
                        result = HatchSyncEngine.ClearLinks(doc, fillRegionIds, paramName);
                    });

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        // The message set here is followed by LoadData, which sets its own status
                        // text.
                        StatusText = "Links cleared: " + result.Summary;
                    });

                    LoadData();
                }
                catch (Exception ex)
                {
                    AQLogger.Error("HatchSync.ClearLink", ex);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = "Error: " + ex.Message;
                    });
                }
            });
        }

        /// <summary>
        /// Options are copied into locals first, so the callback works with the values present when
        /// the command was invoked.
        /// </summary>
        private void OnSyncAll()
        {
            var paramName = _sharedParamName;
            var syncColor = _syncColor;
            var syncPattern = _syncPattern;
            var syncLineColor = _syncLineColor;
            var scopeActive = _scopeActiveView;
            // Parsed once here. A null value tells the engine to take the line weight from the
            // legend.
            var overrideLineWeight = ParseOverrideLineWeight(SelectedLineWeight);

            // The progress bar starts at 0 and is reset to 0 on every exit path below.
            IsLoading = true;
            ProgressValue = 0;
            StatusText = "Syncing all...";

            RaiseRevit(app =>
            {
                try
                {
                    var doc = app.ActiveUIDocument.Document;
                    // The active view is used in two roles: as the scope when scopeActive is true,
                    // and as the third argument in every case.
                    var view = app.ActiveUIDocument.ActiveView;
                    // Under active-view scope, SyncAll scans only the active legend's regions. A
                    // non-legend view would find nothing, so the command stops before opening a
                    // transaction.
                    if (scopeActive && view.ViewType != ViewType.Legend)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            IsLoading = false;
                            ProgressValue = 0;
                            StatusText = "Sync All with Active View scope requires an active Legend view.";
                            AQMessageBox.ShowWarning(
                                "Active View scope only scans Filled Regions in the current Legend. Open a Legend view or turn off Active View scope before Sync All.",
                                "HatchSync");
                        });
                        return;
                    }

                    HatchSyncEngine.SyncResult result = null;
                    AQTransactionUtils.Run(doc, "HatchSync — Sync All", () =>
                    {
                        // Example: with scope off, null goes in as the scope and the active view
                        // is still passed after it. The callback reports progress as regions are
                        // processed.
                        result = HatchSyncEngine.SyncAll(
                            doc,
                            scopeActive ? view : null,
                            view, paramName, syncColor, syncPattern, syncLineColor,
                            overrideLineWeight,
                            (done, total) =>
                            {
                                // Progress is a percentage from 0 to 100; for example, 3 of 12
                                // done gives 25. When the total is zero the value stays 0,
                                // avoiding a division by zero.
                                var pct = total > 0 ? (double)done / total * 100 : 0;
                                // Invoke is synchronous, so each progress step waits until the UI
                                // thread has processed the update at Background priority.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    ProgressValue = pct;
                                    StatusText = $"Syncing... {done}/{total}";
                                }, System.Windows.Threading.DispatcherPriority.Background);
                            });
                    });

                    // A null result means SyncAll did not assign one. It is shown as "Sync did not
                    // run." together with a warning box.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        ProgressValue = 0;
                        var summary = result?.Summary ?? "Sync did not run.";
                        StatusText = summary;
                        // A success box appears only when at least one item synced. Zero successes
                        // give a warning box with the same summary.
                        if (result != null && result.Success > 0)
                            AQMessageBox.ShowSuccess(summary);
                        else
                            AQMessageBox.ShowWarning(summary);
                    });

                    LoadData();
                }
                catch (Exception ex)
                {
                    AQLogger.Error("HatchSync.SyncAll", ex);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        ProgressValue = 0;
                        StatusText = "Sync failed: " + ex.Message;
                    });
                }
            });
        }

        /// <summary>
        /// Syncs the selected sync rows one by one with SyncSingle inside one transaction, then
        /// reloads.
        /// </summary>
        private void OnSyncSelected()
        {
            // Read from the full SyncRows collection, so selected rows hidden by the search or
            // status filter are included.
            var selected = SyncRows.Where(r => r.IsSelected).ToList();
            // Only rows with the status "Linked + Applied" are synced. Other selected rows are
            // counted and reported as skipped.
            var eligible = selected.Where(r => r.Status == "Linked + Applied").ToList();
            var notEligible = selected.Count - eligible.Count;

            if (eligible.Count == 0)
            {
                AQMessageBox.ShowWarning(selected.Count == 0
                    ? "Select at least 1 row to sync."
                    : $"No eligible row selected — {notEligible} selected rows are not 'Linked + Applied'.");
                return;
            }

            // Copied here for the same reason as in OnSyncAll. Scope is not used, since rows are
            // named explicitly.
            var syncColor = _syncColor;
            var syncPattern = _syncPattern;
            var syncLineColor = _syncLineColor;
            var overrideLineWeight = ParseOverrideLineWeight(SelectedLineWeight);

            IsLoading = true;
            StatusText = $"Syncing {eligible.Count} selected rows...";

            RaiseRevit(app =>
            {
                try
                {
                    var doc = app.ActiveUIDocument.Document;
                    var view = app.ActiveUIDocument.ActiveView;
                    // ok and fail are counted inside the transaction lambda and read after it
                    // returns.
                    int ok = 0, fail = 0;

                    AQTransactionUtils.Run(doc, "HatchSync — Sync Selected", () =>
                    {
                        // The filter-to-views map is built once per run and shared across all the
                        // rows.
                        var filterViewsMap = HatchSyncEngine.BuildFilterViewsMap(doc);
                        // Each eligible row is passed with its own filter and region ids. The
                        // active view is the same for every row.
                        foreach (var r in eligible)
                        {
                            // A row without a valid filter id counts as a failure, not a skip.
                            if (r.FilterId == null || r.FilterId == ElementId.InvalidElementId)
                            {
                                fail++;
                                continue;
                            }
                            // A false return counts as a failure without aborting the loop. An
                            // exception leaves the loop and reaches the catch.
                            var success = HatchSyncEngine.SyncSingle(doc, view,
                                r.FilterId, r.FillRegionId, syncColor, syncPattern, syncLineColor,
                                overrideLineWeight, filterViewsMap);
                            if (success) ok++; else fail++;
                        }
                    });

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        // Example: 5 rows selected, 4 eligible, 3 succeeding gives "Synced 3,
                        // failed 1, skipped 1 not eligible."
                        StatusText = $"Synced {ok}, failed {fail}" + (notEligible > 0 ? $", skipped {notEligible} not eligible." : ".");
                    });

                    LoadData();
                }
                catch (Exception ex)
                {
                    AQLogger.Error("HatchSync.SyncSelected", ex);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = "Sync failed: " + ex.Message;
                    });
                }
            });
        }

        /// <summary>
        /// Adds the selected filters that are not yet "Applied" to the active view, then reloads.
        /// </summary>
        private void OnAddToActiveView()
        {
            // Rows already "Applied" are excluded here, while removal below keeps only "Applied"
            // rows.
            var selected = ManageFilterRows
                .Where(r => r.IsSelected && r.Status != "Applied")
                .ToList();

            if (selected.Count == 0)
            {
                AQMessageBox.ShowWarning("Select at least 1 filter that is not applied yet.");
                return;
            }

            IsLoading = true;
            StatusText = $"Adding {selected.Count} filters to the active view...";

            RaiseRevit(app =>
            {
                try
                {
                    var doc = app.ActiveUIDocument.Document;
                    var view = app.ActiveUIDocument.ActiveView;
                    // The ids come from the rows at the last load. The view is whichever one is
                    // active when the callback runs.
                    var filterIds = selected.Select(r => r.FilterId).ToList();

                    int added = 0;
                    AQTransactionUtils.Run(doc, "HatchSync — Add Filters to View", () =>
                    {
                        // The returned count is shown as the number added. It may be lower than
                        // the number of ids passed.
                        added = HatchSyncEngine.AddFiltersToView(doc, view, filterIds);
                    });

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = $"Added {added} filters to the active view.";
                    });

                    // The reload updates the Applied status of each filter on the Manage tab.
                    LoadData();
                }
                catch (Exception ex)
                {
                    AQLogger.Error("HatchSync.AddToActiveView", ex);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = "Error: " + ex.Message;
                    });
                }
            });
        }

        /// <summary>
        /// Builds a single filter from the manual fields, then reloads.
        /// </summary>
        private void OnCreateManualFilter()
        {
            if (string.IsNullOrWhiteSpace(ManualFilterName) ||
                string.IsNullOrWhiteSpace(ManualFilterValue))
            {
                AQMessageBox.ShowWarning("Enter Filter Name and Rule Value before creating a filter.");
                return;
            }

            IsLoading = true;
            StatusText = "Creating filter '" + ManualFilterName + "'...";

            RaiseRevit(app =>
            {
                try
                {
                    var doc = app.ActiveUIDocument.Document;
                    ParameterFilterElement created = null;
                    // The manual field properties are read inside this lambda, not copied first,
                    // so their values at that moment are the ones used.
                    AQTransactionUtils.Run(doc, "HatchSync - New Filter", () =>
                    {
                        created = HatchSyncEngine.CreateManualFilter(doc,
                            ManualFilterName, ManualFilterCategory,
                            ManualFilterParameter, ManualFilterOperator, ManualFilterValue);
                    });

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        // If CreateManualFilter returns null, a plain "Created filter." is shown
                        // instead of the name.
                        StatusText = created != null ? "Created filter: " + created.Name : "Created filter.";
                    });

                    LoadData();
                }
                catch (Exception ex)
                {
                    AQLogger.Error("HatchSync.CreateManualFilter", ex);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = "Create filter failed: " + ex.Message;
                        AQMessageBox.ShowWarning("Cannot create filter: " + ex.Message);
                    });
                }
            });
        }

        /// <summary>
        /// Duplicates a single selected filter under a name entered by the user.
        /// </summary>
        private void OnDuplicateFilter()
        {
            var selected = ManageFilterRows.Where(r => r.IsSelected).ToList();
            // Duplicate and rename both need exactly one selected row because each uses a single
            // new name.
            if (selected.Count != 1)
            {
                AQMessageBox.ShowWarning("Select exactly 1 filter to duplicate.");
                return;
            }

            // The suggested name is the original name followed by " Copy".
            var newName = AQInputDialog.Show("New filter name:", "Duplicate Filter", selected[0].FilterName + " Copy");
            // A blank answer from the dialog, such as a cancel, aborts the duplicate.
            if (string.IsNullOrWhiteSpace(newName)) return;

            IsLoading = true;
            StatusText = "Duplicating filter '" + selected[0].FilterName + "'...";

            RaiseRevit(app =>
            {
                try
                {
                    var doc = app.ActiveUIDocument.Document;
                    AQTransactionUtils.Run(doc, "HatchSync - Duplicate Filter", () =>
                    {
                        // The filter id and new name are captured from the UI side. The result of
                        // the call is not used.
                        HatchSyncEngine.DuplicateFilter(doc, selected[0].FilterId, newName);
                    });

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = "Duplicated filter: " + newName;
                    });
                    LoadData();
                }
                catch (Exception ex)
                {
                    AQLogger.Error("HatchSync.DuplicateFilter", ex);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = "Duplicate filter failed: " + ex.Message;
                        AQMessageBox.ShowWarning("Cannot duplicate filter: " + ex.Message);
                    });
                }
            });
        }

        /// <summary>
        /// Renames a single selected filter. Any errors raised by the engine call are caught and
        /// shown in a warning box.
        /// </summary>
        private void OnRenameFilter()
        {
            var selected = ManageFilterRows.Where(r => r.IsSelected).ToList();
            if (selected.Count != 1)
            {
                AQMessageBox.ShowWarning("Select exactly 1 filter to rename.");
                return;
            }

            var newName = AQInputDialog.Show("New filter name:", "Rename Filter", selected[0].FilterName);
            // An empty name or an unchanged name returns without touching the model. The unchanged
            // check is case-sensitive, so a change of case alone still renames.
            if (string.IsNullOrWhiteSpace(newName) || string.Equals(newName, selected[0].FilterName, StringComparison.Ordinal))
                return;

            IsLoading = true;
            StatusText = "Renaming filter '" + selected[0].FilterName + "'...";

            RaiseRevit(app =>
            {
                try
                {
                    var doc = app.ActiveUIDocument.Document;
                    AQTransactionUtils.Run(doc, "HatchSync - Rename Filter", () =>
                    {
                        // Uses the id from the selected row as loaded, with the new name from the
                        // dialog.
                        HatchSyncEngine.RenameFilter(doc, selected[0].FilterId, newName);
                    });

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = "Renamed filter: " + newName;
                    });
                    LoadData();
                }
                catch (Exception ex)
                {
                    AQLogger.Error("HatchSync.RenameFilter", ex);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = "Rename filter failed: " + ex.Message;
                        AQMessageBox.ShowWarning("Cannot rename filter: " + ex.Message);
                    });
                }
            });
        }

        /// <summary>
        /// Removes the selected "Applied" filters from the active view, then reloads.
        /// </summary>
        private void OnRemoveFromActiveView()
        {
            // Rows whose status is not "Applied" are ignored even when selected, so a mixed
            // selection shrinks silently.
            var selected = ManageFilterRows
                .Where(r => r.IsSelected && r.Status == "Applied")
                .ToList();

            if (selected.Count == 0)
            {
                AQMessageBox.ShowWarning("Select at least 1 applied filter to remove from the view.");
                return;
            }

            IsLoading = true;
            StatusText = $"Removing {selected.Count} filters from the active view...";

            RaiseRevit(app =>
            {
                try
                {
                    var doc = app.ActiveUIDocument.Document;
                    var view = app.ActiveUIDocument.ActiveView;
                    // The ids are taken inside the callback from the list captured on the UI side.
                    var filterIds = selected.Select(r => r.FilterId).ToList();

                    int removed = 0;
                    AQTransactionUtils.Run(doc, "HatchSync — Remove Filters from View", () =>
                    {
                        removed = HatchSyncEngine.RemoveFiltersFromView(doc, view, filterIds);
                    });

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = $"Removed {removed} filters from the active view.";
                    });

                    LoadData();
                }
                catch (Exception ex)
                {
                    AQLogger.Error("HatchSync.RemoveFromActiveView", ex);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = "Error: " + ex.Message;
                    });
                }
            });
        }

        /// <summary>
        /// Deletes every selected manage row's filter from the project after confirmation, then
        /// reloads.
        /// </summary>
        private void OnDeleteFilters()
        {
            var selected = ManageFilterRows.Where(r => r.IsSelected).ToList();
            if (selected.Count == 0)
            {
                AQMessageBox.ShowWarning("Select at least 1 filter to delete.");
                return;
            }

            // A filter counts as linked when its Filters-tab status is anything other than "No
            // Source". This snapshot is from the last load.
            var linkedUids = new System.Collections.Generic.HashSet<string>(
                FilterRows.Where(r => r.Status != "No Source" && !string.IsNullOrEmpty(r.FilterUniqueId)).Select(r => r.FilterUniqueId),
                StringComparer.OrdinalIgnoreCase);
            // Example: with four filters selected and one of them showing "Linked" on the Filters
            // tab, the confirmation adds a warning that one link will break.
            var linkedSelected = selected.Count(r => !string.IsNullOrEmpty(r.FilterUniqueId) && linkedUids.Contains(r.FilterUniqueId));

            var warning = $"Permanently delete {selected.Count} selected filters from the project?";
            if (linkedSelected > 0)
                warning += $"\n\nWarning: {linkedSelected} of them are linked from source Filled Regions — deleting will break those links.";

            // A false answer cancels before IsLoading is set, so nothing else changes.
            if (!AQMessageBox.ShowQuestion(warning))
                return;

            IsLoading = true;
            StatusText = $"Deleting {selected.Count} filters...";

            RaiseRevit(app =>
            {
                try
                {
                    var doc = app.ActiveUIDocument.Document;
                    // The ids come from the selection captured before the confirmation dialog.
                    var filterIds = selected.Select(r => r.FilterId).ToList();

                    int deleted = 0;
                    AQTransactionUtils.Run(doc, "HatchSync — Delete Filters", () =>
                    {
                        deleted = HatchSyncEngine.DeleteFiltersFromDocument(doc, filterIds);
                    });

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = $"Deleted {deleted} filters from the project.";
                    });

                    LoadData();
                }
                catch (Exception ex)
                {
                    AQLogger.Error("HatchSync.DeleteFilters", ex);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = "Error: " + ex.Message;
                    });
                }
            });
        }

        public void Dispose()
        {
            // The flag makes Dispose run only once, so the settings are saved a single time.
            if (_isDisposed) return;
            _isDisposed = true;
            // The timers are stopped on the UI thread, the thread they were created on.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Stopping the timers keeps any pending debounce tick from refreshing a view after
                // disposal.
                _filterTimer?.Stop();
                _fillRegionTimer?.Stop();
                _syncTimer?.Stop();
                _manageFilterTimer?.Stop();
                _typeFilterTimer?.Stop();
            });
            // Settings are saved on a best-effort basis; any failure is swallowed so that disposal
            // never throws.
            try
            {
                // The settings are built from the backing fields, mirroring the constructor's
                // load, so the next window opens with these values.
                var settings = new HatchSyncSettings
                {
                    SharedParamName = _sharedParamName,
                    SyncColor = _syncColor,
                    SyncPattern = _syncPattern,
                    SyncLineColor = _syncLineColor,
                    ScopeActiveView = _scopeActiveView,
                    TypeFilterPrefix = _typeFilterPrefix,
                    SelectAllTypeCategories = _selectAllTypeCategories,
                    ShowFilterFloors = _showFilterFloors,
                    ShowFilterWalls = _showFilterWalls,
                    ShowFilterCeilings = _showFilterCeilings,
                    ShowManageFloors = _showManageFloors,
                    ShowManageWalls = _showManageWalls,
                    ShowManageCeilings = _showManageCeilings,
                    TypeFilterRuleParameter = _typeFilterRuleParameter,
                    TypeFilterOperator = _typeFilterOperator,
                    AddCreatedFiltersToActiveView = _addCreatedFiltersToActiveView,
                    AutoWriteMissingRuleValues = _autoWriteMissingRuleValues,
                    RuleValuePrefix = _ruleValuePrefix,
                    NewFilledRegionWidth = _newFilledRegionWidth,
                    NewFilledRegionHeight = _newFilledRegionHeight,
                    SelectedLineWeight = _selectedLineWeight
                };
                // The "HatchSync" key matches the one used by AQToolSettings.Load in the
                // constructor.
                settings.Save("HatchSync");
            }
            catch { }
        }
    }
}
