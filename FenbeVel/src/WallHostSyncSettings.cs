/*
 * Defines the rule settings for syncing values from a wall parameter onto its hosted doors and
 * windows. WallHostSyncCondition pairs an expected wall value and an operator with the door and
 * window values to write. It raises change notifications so an editable list can bind to it.
 * WallHostSyncRuleFile and WallHostSyncSettings carry the same parameter names and type/instance
 * flags plus a condition list, and WallHostParameterOption labels a candidate parameter for
 * display.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// One rule row: walls whose value compares to WallExpectedValue by Operator get
    /// DoorTargetValue and WindowTargetValue.
    /// </summary>
    public sealed class WallHostSyncCondition : System.ComponentModel.INotifyPropertyChanged
    {
        private string _wallExpectedValue = string.Empty;
        private string _operator = "=";
        private string _doorTargetValue = string.Empty;
        private string _windowTargetValue = string.Empty;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void Notify([System.Runtime.CompilerServices.CallerMemberName] string n = "") =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));

        public string WallExpectedValue
        {
            get => _wallExpectedValue;
            // The inequality test uses the untrimmed input, so setting " A " while "A" is stored
            // still passes, stores "A" and raises PropertyChanged; null becomes an empty string.
            set { if (_wallExpectedValue != value) { _wallExpectedValue = value?.Trim() ?? string.Empty; Notify(); } }
        }

        public string Operator
        {
            get => _operator;
            // A null operator falls back to "="; other values are stored as given, without
            // trimming.
            set { if (_operator != value) { _operator = value ?? "="; Notify(); } }
        }

        public string DoorTargetValue
        {
            get => _doorTargetValue;
            set { if (_doorTargetValue != value) { _doorTargetValue = value?.Trim() ?? string.Empty; Notify(); } }
        }

        public string WindowTargetValue
        {
            get => _windowTargetValue;
            set { if (_windowTargetValue != value) { _windowTargetValue = value?.Trim() ?? string.Empty; Notify(); } }
        }
    }

    /// <summary>
    /// Holds a saved rule set: the three parameter names with their type flags and the condition
    /// list, but no Scope.
    /// </summary>
    public sealed class WallHostSyncRuleFile
    {
        public string WallParameterName { get; set; }
        public bool WallParameterIsType { get; set; }
        public string DoorParameterName { get; set; }
        public bool DoorParameterIsType { get; set; }
        public string WindowParameterName { get; set; }
        public bool WindowParameterIsType { get; set; }
        public List<WallHostSyncCondition> Conditions { get; set; } = new List<WallHostSyncCondition>();
    }

    /// <summary>
    /// A parameter offered for picking, with enough details to show its scope and storage kind.
    /// </summary>
    public sealed class WallHostParameterOption
    {
        public string Name { get; init; }
        public bool IsTypeParameter { get; init; }
        public StorageType StorageType { get; init; }
        public bool IsReadOnly { get; init; }

        public string ScopeLabel => IsTypeParameter ? "TYPE" : "INST";
        public string StorageLabel
        {
            get
            {
                // Storage kinds other than the four listed, such as None, show as "Other".
                return StorageType switch
                {
                    StorageType.String => "Text",
                    StorageType.Integer => "Int",
                    StorageType.Double => "Number",
                    StorageType.ElementId => "ElementId",
                    _ => "Other"
                };
            }
        }
        /// <summary>
        /// For example, a type parameter named "Fire Rating" stored as text shows as "Fire Rating
        /// [TYPE] [Text]".
        /// </summary>
        public string DisplayName => $"{Name} [{ScopeLabel}] [{StorageLabel}]";

        /// <summary>
        /// Returns DisplayName, so controls that show an item by its ToString show the labelled
        /// form.
        /// </summary>
        public override string ToString() => DisplayName;
    }

    public class WallHostSyncSettings : AQToolSettings
    {
        /// <summary>
        /// Identifies this tool's settings, under the shared AQToolSettings base.
        /// </summary>
        public const string Key = "WallHostSync";
        public string WallParameterName { get; set; }
        public bool WallParameterIsType { get; set; }
        public string DoorParameterName { get; set; }
        public bool DoorParameterIsType { get; set; }
        public string WindowParameterName { get; set; }
        public bool WindowParameterIsType { get; set; }
        /// <summary>
        /// The single expected and target value fields sit alongside the Conditions list, which
        /// holds the same fields per rule.
        /// </summary>
        public string WallExpectedValue { get; set; }
        /// <summary>
        /// Defaults to "Selection" when no scope has been stored.
        /// </summary>
        public string Scope { get; set; } = "Selection";
        public string DoorTargetValue { get; set; }
        public string WindowTargetValue { get; set; }
        public List<WallHostSyncCondition> Conditions { get; set; } = new List<WallHostSyncCondition>();
    }
}
