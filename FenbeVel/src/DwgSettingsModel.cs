/*
 * Holds the DWG export choices as bindable properties (the chosen setup name, whether views on
 * sheets export as links, and the target version), each raising change notifications through
 * SetProperty.
 */
using System.Collections.ObjectModel;
using FenbeVel.WPF;

namespace FenbeVel
{
    public class DwgSettingsModel : ViewModelBase
    {
        private string _selectedSetup = "In-Session Setup";
        private bool _exportViewsOnSheetsAsLinks = false;
        private string _dwgVersion = "AutoCAD 2018";

        /// <summary>
        /// The list starts with one entry equal to the default of _selectedSetup, so the initial
        /// selection is present in the list.
        /// </summary>
        public ObservableCollection<string> AvailableSetups { get; } = new ObservableCollection<string>
        {
            "In-Session Setup"
        };

        public string SelectedSetup
        {
            get => _selectedSetup;
            set => SetProperty(ref _selectedSetup, value);
        }

        public bool ExportViewsOnSheetsAsLinks
        {
            get => _exportViewsOnSheetsAsLinks;
            set => SetProperty(ref _exportViewsOnSheetsAsLinks, value);
        }

        public string DwgVersion
        {
            get => _dwgVersion;
            set => SetProperty(ref _dwgVersion, value);
        }
    }
}
