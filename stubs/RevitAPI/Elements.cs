// Stand-in for the Revit API (Autodesk.Revit.DB element classes), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum CategoryType { Invalid = 0, Model = 1, Annotation = 2, Internal = 4, AnalyticalModel = 5 }

    public partial class Category
    {
        private static readonly Dictionary<BuiltInCategory, Category> _builtIn = new Dictionary<BuiltInCategory, Category>();

        public Category(ElementId id, string name, CategoryType type = CategoryType.Model)
        {
            Id = id; Name = name; CategoryType = type;
        }

        public ElementId Id { get; }
        public string Name { get; }
        public CategoryType CategoryType { get; }
        public BuiltInCategory BuiltInCategory => Enum.IsDefined(typeof(BuiltInCategory), Id.Value) ? (BuiltInCategory)Id.Value : BuiltInCategory.INVALID;

        /// <summary>The category of a built-in id; its name is the id without "OST_".</summary>
        public static Category GetCategory(Document document, BuiltInCategory category)
        {
            lock (_builtIn)
            {
                if (!_builtIn.TryGetValue(category, out Category c))
                    _builtIn[category] = c = new Category(new ElementId((long)category), category.ToString().Replace("OST_", ""), TypeOf(category));
                return c;
            }
        }

        /// <summary>
        /// Any id is cast to a built-in category here. An id that names no category still gets one,
        /// named by its number. Revit looks the id up in the document instead.
        /// </summary>
        public static Category GetCategory(Document document, ElementId categoryId) =>
            GetCategory(document, (BuiltInCategory)categoryId.Value);
    }

    /// <summary>A type: instances point at it through their type id.</summary>
    public partial class ElementType : Element
    {
        public string FamilyName { get; set; } = string.Empty;
        public virtual bool CanBeDeleted => true;

        /// <summary>A copy of this type, with its parameters, under a new name.</summary>
        public ElementType Duplicate(string name)
        {
            if (Document.Elements.OfType<ElementType>().Any(t => t.GetType() == GetType() && t.Category?.Id == Category?.Id && t.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + name + "\" is already in use.");
            var copy = (ElementType)CloneElement();
            copy.Name = name;
            return Document.Add(copy);
        }
    }

    public partial class HostObjAttributes : ElementType
    {
        private CompoundStructure _structure;
        public CompoundStructure GetCompoundStructure() => _structure?.Copy();
        public void SetCompoundStructure(CompoundStructure structure)
        {
            Document?.RequireTransaction();
            _structure = structure?.Copy();
        }

        internal override Element CloneElement()
        {
            var copy = (HostObjAttributes)base.CloneElement();
            copy._structure = _structure?.Copy();
            return copy;
        }
    }

    public partial class WallType : HostObjAttributes
    {
        public double Width => GetCompoundStructure()?.GetWidth() ?? 0;
        public WallFunction Function
        {
            get => (WallFunction)(get_Parameter(BuiltInParameter.FUNCTION_PARAM)?.AsInteger() ?? 0);
            set => get_Parameter(BuiltInParameter.FUNCTION_PARAM)?.Set((int)value);
        }
    }

    public partial class FloorType : HostObjAttributes { }
    public partial class RoofType : HostObjAttributes { }
    public partial class CeilingType : HostObjAttributes { }

    public partial class Family : Element
    {
        public Category FamilyCategory { get; set; }
        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(Document.Elements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));
    }

    public partial class FamilySymbol : ElementType
    {
        public Family Family { get; set; }
        public bool IsActive { get; private set; }
        public void Activate() { Document?.RequireTransaction(); IsActive = true; }
    }

    public partial class Instance : Element { }

    public partial class FamilyInstance : Instance
    {
        public FamilySymbol Symbol => Document?.GetElement(GetTypeId()) as FamilySymbol;
        /// <summary>
        /// Settable here, while in Revit a family instance's Host is read-only.
        /// </summary>
        public Element Host { get; set; }
    }

    public partial class HostObject : Element { }

    public partial class Wall : HostObject
    {
        public WallType WallType => Document?.GetElement(GetTypeId()) as WallType;
        public double Width => WallType?.Width ?? 0;
    }

    public partial class Floor : HostObject
    {
        public FloorType FloorType => Document?.GetElement(GetTypeId()) as FloorType;
    }

    public partial class Opening : Element
    {
        /// <summary>
        /// Settable here, while in Revit an opening's Host is read-only.
        /// </summary>
        public Element Host { get; set; }
    }

    public partial class Material : Element
    {
        public string MaterialClass { get; set; } = string.Empty;
        public string MaterialCategory { get; set; } = string.Empty;
    }
}
