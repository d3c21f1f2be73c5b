/*
 * Starts a Revit command that opens a material change window and defines the small data types its
 * screens use. The command passes a factory to RevitWindowBase.ShowSingle that builds the window,
 * creates a view model from the active document and that window, and sets it as the DataContext.
 * Element rows and category rows raise change notifications so that check boxes stay in sync with
 * the UI. MaterialChangeSettings holds the filter choices: discipline toggles, category names and
 * scan scope.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class MaterialChangeCommand : AQCommandBase
    {
        /// <summary>
        /// Returns Succeeded once the window request is made, whatever the window later does.
        /// </summary>
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            var uidoc = uiapp.ActiveUIDocument;
            RevitWindowBase.ShowSingle(() =>
            {
                var win = new MaterialChangeWindow();
                var vm = new MaterialChangeViewModel(uidoc, win);
                win.DataContext = vm;
                return win;
            });

            return Result.Succeeded;
        }
    }

    public class MaterialElementItem : INotifyPropertyChanged
    {
        private bool _isSelected = true;
        /// <summary>
        /// IsSelected is the only property here that raises change notifications, so later changes
        /// to the other properties do not reach bound controls.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }
        public ElementId ElementId { get; set; }
        /// <summary>
        /// Reads ElementId on every access, so ElementId must be set before binding or this throws.
        /// </summary>
        public string ElementIdValue => ElementId.Value.ToString();
        public string ElementName { get; set; }
        public string CategoryName { get; set; }
        public string MaterialLocation { get; set; }
        public Element Element { get; set; }

        /// <summary>
        /// Starts empty, so callers can add to it without a null check.
        /// </summary>
        public List<Parameter> MatchedParameters { get; set; } = new List<Parameter>();
        public bool MatchedInCompoundStructure { get; set; }
        public bool MatchedInPaint { get; set; }
        public bool MatchedHardcoded { get; set; }
        public string Status { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public class MaterialChangeSettings
    {
        /// <summary>
        /// By default only architecture is shown and all categories are selected.
        /// </summary>
        public bool ShowArchitecture { get; set; } = true;
        public bool ShowStructure { get; set; }
        public bool ShowMEPG { get; set; }
        public bool SelectAllCategories { get; set; } = true;
        public List<string> CheckedCategoryNames { get; set; } = new List<string>();
        public ScanScope CurrentScanScope { get; set; }
    }

    public class MaterialItem
    {
        public ElementId Id { get; set; }
        public string Name { get; set; }
    }

    public class CategoryItem : INotifyPropertyChanged
    {
        private bool _isChecked = true;
        public ElementId Id { get; set; }
        public string Name { get; set; }
        public DisciplineType Discipline { get; set; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Notifies bindings first and then runs the callback, and both fire on every set,
                // even when the value is unchanged.
                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
                OnCheckedChanged?.Invoke();
            }
        }

        /// <summary>
        /// Optional, because the setter invokes it with a null check.
        /// </summary>
        public Action OnCheckedChanged { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
