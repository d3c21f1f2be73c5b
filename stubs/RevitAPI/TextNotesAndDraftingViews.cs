// Stand-in for the Revit API (Autodesk.Revit.DB views, text notes, default types), written for FenbeVel from its call sites; not Autodesk's code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095 }

    public partial class View
    {
        public ViewDiscipline Discipline { get; set; } = ViewDiscipline.Architectural;
    }

    public partial class ViewDrafting
    {
        /// <summary>A new drafting view, named "Drafting View N" with the first free N.</summary>
        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType type) || type.ViewFamily != ViewFamily.Drafting)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Not a drafting view family type.");
            var taken = new HashSet<string>(document.Elements.OfType<View>().Select(v => v.Name));
            int n = 1;
            while (taken.Contains("Drafting View " + n)) n++;
            return document.Add(new ViewDrafting { Name = "Drafting View " + n, TypeId = viewFamilyTypeId, ViewType = ViewType.DraftingView });
        }
    }

    public partial class TextNote
    {
        public string Text { get; set; } = string.Empty;
        public XYZ Coord { get; set; } = XYZ.Zero;

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId)
        {
            if (!(document.GetElement(viewId) is View))
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            return document.Add(new TextNote { OwnerViewId = viewId, TypeId = typeId, Coord = position, Text = text ?? string.Empty });
        }
    }

    public enum ElementTypeGroup { TextNoteType = 0 }

    public partial class Document
    {
        private readonly Dictionary<ElementTypeGroup, ElementId> _defaultTypes = new Dictionary<ElementTypeGroup, ElementId>();

        /// <summary>
        /// Until SetDefaultElementTypeId is called this stub gives InvalidElementId, whereas a
        /// Revit project normally has a default text note type.
        /// </summary>
        public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId) =>
            _defaultTypes.TryGetValue(defaultTypeId, out ElementId id) && GetElement(id) != null ? id : ElementId.InvalidElementId;

        public void SetDefaultElementTypeId(ElementTypeGroup defaultTypeId, ElementId typeId)
        {
            RequireTransaction();
            _defaultTypes[defaultTypeId] = typeId;
        }
    }
}
