/*
 * Holds the settings stored under the key "ShareParameter": a saved SP file path (empty by
 * default), the last group name (default "Data"), the last instance-or-type choice (default
 * instance) and the active tab index (default 0).
 */
using FenbeVel.WPF;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeVel.Lib;

namespace FenbeVel
{
    #region Settings

    public class ShareParameterSettings : AQToolSettings
    {
        public const string Key = "ShareParameter";
        public string SavedSpFilePath { get; set; } = string.Empty;
        public string LastUsedGroupName { get; set; } = "Data";
        public bool LastUsedIsInstance { get; set; } = true;
        public int ActiveTabIndex { get; set; }
    }

    #endregion
}
