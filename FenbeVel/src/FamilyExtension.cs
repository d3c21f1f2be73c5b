using Autodesk.Revit.DB;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// List item for picking families, with a selection flag and a label that can show the family
    /// id.
    /// </summary>
    public class FamilyExtension : ViewModelBase
    {
        private bool isSelected;

        // OFF by default — Name stays clean. When ON, DisplayName shows
        // "{Name} [Id:{FamilyId}]" so families with equal names can be told apart.
        private bool _showIdSuffix;

        public bool IsSelected
        {
            get { return isSelected; }
            set { isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }

        /// <summary>
        /// When true, <see cref="DisplayName"/> renders "{Name} [Id:{FamilyId}]".
        /// Toggling also raises PropertyChanged for DisplayName.
        /// </summary>
        public bool ShowIdSuffix
        {
            get { return _showIdSuffix; }
            // DisplayName is computed, so it only refreshes when a notification is raised here for
            // it explicitly.
            set { if (SetProperty(ref _showIdSuffix, value)) OnPropertyChanged(nameof(DisplayName)); }
        }

        public Family Family { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Read-only label for UI binding. When <see cref="ShowIdSuffix"/> is true,
        /// returns "{Name} [Id:{FamilyId}]"; otherwise identical to <see cref="Name"/>.
        /// </summary>
        public string DisplayName => ShowIdSuffix
            ? $"{Name} [Id:{Family?.Id?.Value ?? 0}]"
            : Name;

        /// <summary>
        /// The family must not be null, because its Name is read right away.
        /// </summary>
        public FamilyExtension(Family family)
        {
            Family = family;
            Name = family.Name;
            isSelected = false;

            _showIdSuffix = false;
        }
    }
}
