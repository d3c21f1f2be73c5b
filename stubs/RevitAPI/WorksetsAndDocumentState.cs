// Stand-in for the Revit API (Autodesk.Revit.DB worksets, document state, family values, intersection filters), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class WorksetId : IEquatable<WorksetId>
    {
        public WorksetId(int id) { IntegerValue = id; }
        public static WorksetId InvalidWorksetId { get; } = new WorksetId(-1);
        public int IntegerValue { get; }
        public bool Equals(WorksetId other) => other is not null && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as WorksetId);
        public override int GetHashCode() => IntegerValue;
    }

    public partial class WorksetPreview
    {
        public WorksetId Id { get; internal set; }
        public string Name { get; set; }
    }

    public partial class Workset : WorksetPreview { }

    /// <summary>The worksets of a workshared document.</summary>
    public partial class WorksetTable
    {
        internal readonly List<Workset> Worksets = new List<Workset>();

        /// <summary>The workset of that id; null when the document has none.</summary>
        public Workset GetWorkset(WorksetId worksetId) => Worksets.FirstOrDefault(w => w.Id.Equals(worksetId));
    }

    public partial class Element
    {
        public WorksetId WorksetId { get; set; } = WorksetId.InvalidWorksetId;
    }

    public partial class Document
    {
        private readonly WorksetTable _worksets = new WorksetTable();

        public bool IsWorkshared { get; set; }
        /// <summary>True once a transaction has committed a change.</summary>
        public bool IsModified { get; internal set; }
        public WorksetTable GetWorksetTable() => _worksets;
    }

    public partial class ProjectInfo
    {
        public string Number { get; set; } = string.Empty;
    }

    public partial class MaterialNode
    {
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
    }

    public partial class FamilyType
    {
        /// <summary>A number in the document's display unit; text and whole numbers as they are.</summary>
        public string AsValueString(FamilyParameter familyParameter)
        {
            if (!Values.TryGetValue(familyParameter, out object v)) return null;
            return v is double d
                ? UnitFormatUtils.Format(new Units(), familyParameter.Definition.GetDataType(), d, false)
                : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public ElementId AsElementId(FamilyParameter familyParameter) =>
            Values.TryGetValue(familyParameter, out object v) ? v as ElementId : null;
    }

    public partial class FamilyManager
    {
        /// <summary>The family's parameters in the order they were added.</summary>
        public IList<FamilyParameter> GetParameters() => _parameters.ToList();
    }

    public abstract partial class ElementFilter : IDisposable
    {
        public void Dispose() { }
    }

    /// <summary>Elements whose solids meet the source element's: a test on solids, which needs Revit's geometry kernel.</summary>
    public partial class ElementIntersectsElementFilter : ElementFilter
    {
        public ElementIntersectsElementFilter(Element element) { }

        public override bool PassesFilter(Element element) =>
            throw new NotSupportedException("ElementIntersectsElementFilter needs Revit's geometry kernel.");
    }
}
