// Stand-in for the Revit API (Autodesk.Revit.DB views, view types and view-specific elements), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewFamily { Invalid = 0, ThreeDimensional, Drafting }

    public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095 }

    public partial class ViewFamilyType
    {
        public ViewFamily ViewFamily { get; set; }
    }

    public partial class View
    {
        private readonly HashSet<ElementId> _hiddenCategories = new HashSet<ElementId>();

        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
        public ViewDiscipline Discipline { get; set; } = ViewDiscipline.Architectural;
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Coarse;
        public bool CropBoxActive { get; set; }

        public bool GetCategoryHidden(ElementId categoryId) => _hiddenCategories.Contains(categoryId);

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            Document?.RequireTransaction();
            if (hide) _hiddenCategories.Add(categoryId); else _hiddenCategories.Remove(categoryId);
        }

        /// <summary>"&lt;prefix&gt; N" with the first N no view of the document is named.</summary>
        internal static string FreeName(Document document, string prefix)
        {
            var taken = new HashSet<string>(document.Elements.OfType<View>().Select(v => v.Name));
            int n = 1;
            while (taken.Contains(prefix + " " + n)) n++;
            return prefix + " " + n;
        }

        internal static T CreateOfFamily<T>(Document document, ElementId viewFamilyTypeId, ViewFamily family, string prefix) where T : View, new()
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType type) || type.ViewFamily != family)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view family type is not of the " + family + " family.");
            return document.Add(new T { TypeId = viewFamilyTypeId, Name = FreeName(document, prefix) });
        }
    }

    public partial class View3D
    {
        public bool IsSectionBoxActive { get; set; }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            View3D view = CreateOfFamily<View3D>(document, viewFamilyTypeId, ViewFamily.ThreeDimensional, "3D View");
            view.ViewType = ViewType.ThreeD;
            return view;
        }
    }

    public partial class ViewDrafting
    {
        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId) =>
            CreateOfFamily<ViewDrafting>(document, viewFamilyTypeId, ViewFamily.Drafting, "Drafting View");
    }

    public partial class ViewPlan
    {
        /// <summary>The level the plan is associated with.</summary>
        public Level GenLevel { get; set; }
    }

    public partial class TextNote
    {
        public string Text { get; set; } = string.Empty;
        public XYZ Coord { get; set; } = XYZ.Zero;

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId)
        {
            if (!(document.GetElement(viewId) is View))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a view.");
            return document.Add(new TextNote { OwnerViewId = viewId, TypeId = typeId, Coord = position, Text = text ?? string.Empty });
        }
    }

    public partial class FilledRegionType
    {
        public Color ForegroundPatternColor { get; set; } = new Color(0, 0, 0);
        public ElementId ForegroundPatternId { get; set; } = ElementId.InvalidElementId;
    }

    public partial class FilledRegion
    {
        private List<CurveLoop> _boundaries = new List<CurveLoop>();

        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            if (!(document.GetElement(typeId) is FilledRegionType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a filled region type.");
            if (!(document.GetElement(viewId) is View))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a view.");
            if (boundaries == null || boundaries.Count == 0 || boundaries.Any(b => b.IsOpen()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The boundaries must be closed loops.");
            return document.Add(new FilledRegion { OwnerViewId = viewId, TypeId = typeId, _boundaries = boundaries.ToList() });
        }
    }

    public enum ElementTypeGroup { TextNoteType = 0 }

    public partial class Document
    {
        private readonly Dictionary<ElementTypeGroup, ElementId> _defaultTypes = new Dictionary<ElementTypeGroup, ElementId>();

        public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId) =>
            _defaultTypes.TryGetValue(defaultTypeId, out ElementId id) && GetElement(id) != null ? id : ElementId.InvalidElementId;

        public void SetDefaultElementTypeId(ElementTypeGroup defaultTypeId, ElementId typeId)
        {
            RequireTransaction();
            _defaultTypes[defaultTypeId] = typeId;
        }

        /// <summary>The stand-in's values are always up to date, so there is nothing to regenerate.</summary>
        public void Regenerate() => RequireTransaction();

        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);
    }

    public partial class FilteredElementCollector
    {
        /// <summary>
        /// The elements a view shows: the view's own view-specific elements and the model
        /// elements whose category is not hidden in it.
        /// </summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            View view = document.GetElement(viewId) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a view.");
            _elements = document.Elements.Where(e => e.OwnerViewId == viewId
                || (e.OwnerViewId == ElementId.InvalidElementId && !(e is ElementType) && !(e is View)
                    && e.Category != null && !view.GetCategoryHidden(e.Category.Id))).ToList();
        }
    }
}
