/*
 * Holds the family formula tool's active tab and three parameter-group visibility flags, all on by
 * default.
 */
namespace FenbeVel;

public class FamilyFomulaSettings : AQToolSettings
{
    public const string Key = "FamilyFomula";

    public int ActiveTabIndex { get; set; } = 0;

    public bool ShowSystemParams { get; set; } = true;

    public bool ShowSharedParams { get; set; } = true;

    public bool ShowFamilyParams { get; set; } = true;
}
