// Stand-in for the Revit API (Autodesk.Revit.DB parameters of new elements), written for FenbeVel from its call sites; not Autodesk's code.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Parameter
    {
        /// <summary>Gives the parameter the id of the parameter element it is bound through.</summary>
        internal void BindTo(ElementId parameterElementId) => Id = parameterElementId;
    }

    public partial class BindingMap
    {
        /// <summary>Gives a newly created element the parameters bound to its category.</summary>
        internal void ApplyTo(Element element)
        {
            foreach (var item in _items)
            {
                bool types = item.Binding is TypeBinding;
                if (element.Category == null || (element is ElementType) != types || !item.Binding.Categories.Any(c => c.Id == element.Category.Id)) continue;
                if (element.Parameters.Any(p => p.Definition?.Name == item.Key.Name)) continue;
                ElementId id = (item.Key as InternalDefinition)?.Id ?? ElementId.InvalidElementId;
                Definition definition = item.Key;
                if (_doc.GetElement(id) is SharedParameterElement spe)
                {
                    var shared = new ExternalDefinition { Name = item.Key.Name, GUID = spe.GuidValue };
                    shared.SetDataType(item.Key.GetDataType());
                    definition = shared;
                }
                Parameter p = element.AddParameter(definition, SpecTypeId.StorageOf(item.Key.GetDataType()), SpecTypeId.UnitOf(item.Key.GetDataType()));
                if (id != ElementId.InvalidElementId) p.BindTo(id);
            }
        }
    }
}
