/*
 * Holds SmartJoin panel options with defaults: architecture and structure shown, MEPG hidden, mode
 * "Join", scope "Selection" and empty category maps. CategoryPriorityItem pairs a Revit built-in
 * category with a display name, discipline and enabled flag. Changing that flag notifies bindings
 * and then calls an optional callback.
 */
using Autodesk.Revit.DB;
using System.ComponentModel;

namespace FenbeVel
{
    // ════════════════════════════════════════════════
    // SmartJoinSettings
    // ════════════════════════════════════════════════

    public class SmartJoinSettings
    {
        public const string Key = "SmartJoin";

        public bool ShowArchitecture { get; set; } = true;
        public bool ShowStructure    { get; set; } = true;
        public bool ShowMEPG         { get; set; } = false;
        public string JoinMode       { get; set; } = "Join";
        public string JoinScope      { get; set; } = "Selection";
        /// <summary>
        /// Starts empty, so a category missing from the dictionary has no stored flag.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, bool> CategoryEnabled { get; set; } = [];
        public System.Collections.Generic.List<string> CategoryOrder { get; set; } = [];
    }

    // ════════════════════════════════════════════════
    // CategoryPriorityItem
    // ════════════════════════════════════════════════

    public class CategoryPriorityItem : INotifyPropertyChanged
    {
        public BuiltInCategory Category { get; set; }
        public string          Name     { get; set; }
        public DisciplineType  Discipline { get; set; }

        private bool _isEnabled = true;
        public  bool  IsEnabled
        {
            get => _isEnabled;
            set
            {
                // Assigning the current value returns early, so neither PropertyChanged nor
                // OnEnabledChanged fires.
                if (_isEnabled == value) return;
                _isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
                // Runs only after PropertyChanged has been raised, and is skipped when no callback
                // is set.
                OnEnabledChanged?.Invoke();
            }
        }

        public System.Action OnEnabledChanged { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this,
                new PropertyChangedEventArgs(name));
    }
}
