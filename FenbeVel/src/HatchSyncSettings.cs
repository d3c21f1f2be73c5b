/*
 * Settings saved for the HatchSync tool, built on AQToolSettings, with the defaults applied
 * through property initialisers. These cover the link parameter name, sync options, the category
 * visibility toggles for the filter and filter-management lists, type-filter rule defaults, and
 * the size of a new Filled Region.
 */
namespace FenbeVel
{
    /// <summary>
    /// Saved settings bag for the HatchSync tool.
    /// </summary>
    public class HatchSyncSettings : AQToolSettings
    {
        public const string Key = "HatchSync";

        /// <summary>
        /// SyncLineColor has no initialiser, so it defaults to false, unlike SyncColor and
        /// SyncPattern, which default to true.
        /// </summary>
        public bool SyncLineColor { get; set; }
        public string SharedParamName { get; set; } = "AQ_HatchSync_Ref";
        public bool SyncColor { get; set; } = true;
        public bool SyncPattern { get; set; } = true;
        public bool ScopeActiveView { get; set; } = true;
        public string TypeFilterPrefix { get; set; } = "AQ_";
        public bool SelectAllTypeCategories { get; set; } = true;
        public bool ShowFilterFloors { get; set; } = true;
        public bool ShowFilterWalls { get; set; } = true;
        public bool ShowFilterCeilings { get; set; } = true;

        // Filter Management
        public bool ShowManageFloors { get; set; } = true;
        public bool ShowManageWalls { get; set; } = true;
        public bool ShowManageCeilings { get; set; } = true;

        /// <summary>
        /// The default rule pairs "Type Mark" with "equals". TypeFilterPrefix and RuleValuePrefix
        /// both default to "AQ_".
        /// </summary>
        public string TypeFilterRuleParameter { get; set; } = "Type Mark";
        public string TypeFilterOperator { get; set; } = "equals";
        public bool AddCreatedFiltersToActiveView { get; set; } = true;
        public bool AutoWriteMissingRuleValues { get; set; } = true;
        public string RuleValuePrefix { get; set; } = "AQ_";
        public double NewFilledRegionWidth { get; set; } = 500;
        public double NewFilledRegionHeight { get; set; } = 300;
        public string SelectedLineWeight { get; set; } = "Sync from Legend";
    }
}
