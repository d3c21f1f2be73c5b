/*
 * Holds one project parameter's binding data as a list row and derives its status from two inputs:
 * how many categories it is bound to, and whether its GUID is in the current SP file. A zero
 * category count takes precedence and gives the warning state; otherwise the SP-file flag chooses
 * between ready and error. From copies a ProjectParameterInfo into a new, unselected row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FenbeVel.Lib;
using Autodesk.Revit.DB;

namespace FenbeVel
{
#region Models

    public class ProjectParameterRow : FenbeVel.WPF.ViewModelBase ,IStatusBucket
    {
        /// <summary>
        /// Defaults to true, so a row counts as present in the SP file until it is told otherwise.
        /// </summary>
        private bool _isInCurrentSpFile = true;
        private bool _isSelected;

        public string Name { get; set; }
        public Guid Guid { get; set; }
        public string DataType { get; set; }
        public string ParameterGroup { get; set; }
        public bool IsInstance { get; set; }
        public List<string> Categories { get; set; } = new List<string>();
        public Definition Definition { get; set; }
        public ExternalDefinition ExternalDef { get; set; }
        public ElementBinding Binding { get; set; }

        public bool IsInCurrentSpFile
        {
            get => _isInCurrentSpFile;
            set
            {
                // An unchanged value raises nothing. A change also raises notices for the four
                // status properties, because they are computed from this flag and have no setters.
                if (_isInCurrentSpFile == value) return;
                _isInCurrentSpFile = value;
                OnPropertyChanged(nameof(IsInCurrentSpFile));
                OnPropertyChanged(nameof(StatusBucket));
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(StatusGlyph));
                OnPropertyChanged(nameof(StatusDetail));
            }
        }

        public string ScopeLabel => IsInstance ? "Instance" : "Type";
        public string CategoriesJoined => string.Join(", ", Categories);
        /// <summary>
        /// Reports 0 for a null Categories list, which puts the row in the warning state.
        /// </summary>
        public int CategoryCount => Categories?.Count ?? 0;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public string StatusBucket
        {
            get
            {
                // Zero categories wins over the SP-file flag, so an unbound parameter that is also
                // missing from the file shows Warning, not Error.
                if (CategoryCount == 0)
                    return "Warning";
                return IsInCurrentSpFile ? "Ready" : "Error";
            }
        }

        public string StatusText
        {
            get
            {
                if (CategoryCount == 0)
                    return "No Categories";
                return IsInCurrentSpFile ? "Active" : "Not in SP File";
            }
        }

        public string StatusGlyph
        {
            get => AQStatusHelper.GlyphFor(StatusBucket);
        }

        public string StatusDetail
        {
            get
            {
                if (CategoryCount == 0)
                    return "Parameter is bound to no categories.";
                if (!IsInCurrentSpFile)
                    return $"GUID {Guid} not found in current SP file.";
                // For example, 1 category gives "Bound to 1 category: Walls", and 3 give
                // "categories" with the names joined by commas.
                return $"Bound to {CategoryCount} categor{(CategoryCount == 1 ? "y" : "ies")}: {CategoriesJoined}";
            }
        }

        /// <summary>
        /// Categories ends up as the same list instance as info.Categories, not a copy.
        /// </summary>
        public static ProjectParameterRow From(ProjectParameterInfo info, bool isInCurrentSpFile = true)
        {
            return new ProjectParameterRow
            {
                Name = info.Name,
                Guid = info.Guid,
                DataType = info.DataType,
                ParameterGroup = info.ParameterGroup,
                IsInstance = info.IsInstance,
                Categories = info.Categories,
                Definition = info.Definition,
                ExternalDef = info.ExternalDef,
                Binding = info.Binding,
                IsInCurrentSpFile = isInCurrentSpFile,
                IsSelected = false
            };
        }
    }
    #endregion
}
