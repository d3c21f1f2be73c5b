// Stand-in for the Revit API (Autodesk.Revit.DB elements in views, categories, revisions, fill patterns), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        private bool _pinned;

        public bool Pinned { get => _pinned; set { Document?.RequireTransaction(); _pinned = value; } }

        /// <summary>Hidden in the view by "Hide in View > Elements".</summary>
        public bool IsHidden(View view) => view != null && view.HidesElement(Id);

        /// <summary>Elements drawn in the view can be hidden there; types, views and other views' elements cannot.</summary>
        public bool CanBeHidden(View view) =>
            view != null && !(this is ElementType) && !(this is View)
            && (OwnerViewId == ElementId.InvalidElementId || OwnerViewId == view.Id);
    }

    public partial class Document
    {
        /// <summary>The stand-in's elements are always up to date; regenerating only needs an open transaction.</summary>
        public void Regenerate() => RequireTransaction();
    }

    public partial class Category
    {
        /// <summary>Annotation categories among the built-in ones FenbeVel names; the others are model categories.</summary>
        internal static CategoryType TypeOf(BuiltInCategory category)
        {
            switch (category)
            {
                case BuiltInCategory.OST_CropBoundary:
                case BuiltInCategory.OST_Dimensions:
                case BuiltInCategory.OST_ElevationMarks:
                case BuiltInCategory.OST_Grids:
                case BuiltInCategory.OST_Levels:
                case BuiltInCategory.OST_RoomTags:
                case BuiltInCategory.OST_Sections:
                case BuiltInCategory.OST_SpotCoordinates:
                case BuiltInCategory.OST_SpotElevations:
                case BuiltInCategory.OST_SpotElevSymbols:
                case BuiltInCategory.OST_Tags:
                case BuiltInCategory.OST_TextNotes:
                case BuiltInCategory.OST_TitleBlocks:
                case BuiltInCategory.OST_WallTags:
                    return CategoryType.Annotation;
                default:
                    return CategoryType.Model;
            }
        }

        /// <summary>The subcategories; a stand-in document has none.</summary>
        public CategoryNameMap SubCategories => new CategoryNameMap(Enumerable.Empty<Category>());
    }

    public partial class CategoryNameMap : IEnumerable<Category>
    {
        private readonly List<Category> _items;
        internal CategoryNameMap(IEnumerable<Category> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The document's categories: every built-in category the stand-in knows.</summary>
    public partial class Categories : IEnumerable<Category>
    {
        public int Size => All().Count();

        private IEnumerable<Category> All() =>
            Enum.GetValues(typeof(BuiltInCategory)).Cast<BuiltInCategory>().Distinct()
                .Where(c => c != BuiltInCategory.INVALID)
                .Select(c => Category.GetCategory(_doc, c));
    }

    public partial class Revision
    {
        public string RevisionNumber { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string RevisionDate { get; set; } = string.Empty;
    }

    public partial class RevisionCloud
    {
        public ElementId RevisionId { get; set; } = ElementId.InvalidElementId;
    }

    public enum FillPatternTarget { Drafting = 0, Model = 1 }

    /// <summary>A fill pattern; a solid fill has no hatch lines.</summary>
    public partial class FillPattern
    {
        public string Name { get; set; } = string.Empty;
        public FillPatternTarget Target { get; set; }
    }

    public partial class FillPatternElement
    {
        public FillPatternElement() { }

        public void SetFillPattern(FillPattern fillPattern)
        {
            Document?.RequireTransaction();
            _pattern = new FillPattern { Name = fillPattern.Name, Target = fillPattern.Target };
            _pattern.SetFillGrids(fillPattern.GetFillGrids());
        }
    }
}
