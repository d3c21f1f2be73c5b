namespace FenbeVel
{
    /// <summary>
    /// Saved view state for the replace tool, stored under Key.
    /// </summary>
    public class ReplaceParameterSettings : AQToolSettings
    {
        public const string Key = "ReplaceParameter";

        // "Selection Family" page toggles — shared and family parameters default to on.
        public bool ShowSharedParams { get; set; } = true;
        public bool ShowFamilyParams { get; set; } = true;
        /// <summary>
        /// System parameters are hidden by default, since they cannot be replaced.
        /// </summary>
        public bool ShowSystemParams { get; set; }

        // Index of the tab that was open when the user last closed the window
        // (0 = "Selection Family" page, 1 = "Loaded Family" page). Default
        // selects the first page so the user lands on the parameter list.
        public int ActiveTabIndex { get; set; } = 0;
    }
}
