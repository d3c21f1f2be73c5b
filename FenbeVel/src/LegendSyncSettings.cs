/*
 * Settings for the legend sync screen: three structural flags start false, while the search text,
 * scope flag and DW flag start with set defaults.
 */
namespace FenbeVel
{
    /// <summary>
    /// Legend 동기화 화면 전용 설정.
    /// 키: "LegendSync"
    /// </summary>
    public class LegendSyncSettings : AQToolSettings
    {
        public const string Key = "LegendSync";

        public bool StructureFoundation { get; set; } = default!;
        public bool StructureFraming { get; set; } = default!;
        public bool StructureColumn { get; set; } = default!;
        public string SearchText { get; set; } = "VNT";
        public bool ScopeAll { get; set; } = true;
        public bool DW { get; set; } = true;
    }
}
