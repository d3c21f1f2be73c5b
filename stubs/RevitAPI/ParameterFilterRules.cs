// Stand-in for the Revit API (Autodesk.Revit.DB parameter filter rules), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A test on the value of one parameter, named by its id.</summary>
    internal sealed class ValueRule : FilterRule
    {
        private readonly Func<Parameter, bool> _test;

        public ValueRule(ElementId parameterId, Func<Parameter, bool> test) { ParameterId = parameterId; _test = test; }

        public override bool ElementPasses(Element element)
        {
            Parameter p = Find(element);
            return p != null && _test(p);
        }
    }

    /// <summary>Numbers compare in internal units; two numbers within epsilon count as equal.</summary>
    public static partial class ParameterFilterRuleFactory
    {
        public static FilterRule CreateEqualsRule(ElementId parameter, double value, double epsilon) =>
            new ValueRule(parameter, p => p.HasValue && p.StorageType == StorageType.Double && Math.Abs(p.AsDouble() - value) <= epsilon);

        public static FilterRule CreateGreaterOrEqualRule(ElementId parameter, double value, double epsilon) =>
            new ValueRule(parameter, p => p.HasValue && p.StorageType == StorageType.Double && p.AsDouble() >= value - epsilon);

        public static FilterRule CreateLessRule(ElementId parameter, double value, double epsilon) =>
            new ValueRule(parameter, p => p.HasValue && p.StorageType == StorageType.Double && p.AsDouble() < value - epsilon);

        public static FilterRule CreateEqualsRule(ElementId parameter, string value) =>
            new ValueRule(parameter, p => p.HasValue && p.StorageType == StorageType.String && p.AsString() == value);

        public static FilterRule CreateHasNoValueParameterRule(ElementId parameter) => new ValueRule(parameter, p => !p.HasValue);
    }

    public partial class ParameterFilterElement
    {
        /// <summary>True for an element of one of the filter's categories that passes its test.</summary>
        public bool Matches(Element element) =>
            element.Category != null && GetCategories().Contains(element.Category.Id) && (GetElementFilter()?.PassesFilter(element) ?? true);
    }
}
