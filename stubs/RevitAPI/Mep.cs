// Stand-in for the Revit API (Autodesk.Revit.DB MEP: connectors, pipes, routing preferences), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2, Physical = 3, Logical = 4 }

    public enum RoutingPreferenceRuleGroupType { Undefined = -1, Segments = 0, Elbows = 1, Junctions = 2, Crosses = 3, Transitions = 4, Unions = 5, MechanicalJoints = 6, Caps = 7 }

    /// <summary>A connection point of an MEP element; BasisZ of its coordinate system points outward.</summary>
    public partial class Connector
    {
        internal Connector(MEPCurve owner, int id, XYZ origin, XYZ outward)
        {
            Owner = owner; Id = id; Origin = origin;
            XYZ seed = Math.Abs(outward.DotProduct(XYZ.BasisZ)) > 0.99 ? XYZ.BasisX : XYZ.BasisZ;
            XYZ x = seed.CrossProduct(outward).Normalize();
            var cs = Transform.Identity;
            cs.Origin = origin; cs.BasisX = x; cs.BasisY = outward.CrossProduct(x); cs.BasisZ = outward;
            CoordinateSystem = cs;
        }

        public int Id { get; }
        public Element Owner { get; }
        public XYZ Origin { get; }
        public Transform CoordinateSystem { get; }
        public ConnectorType ConnectorType => ConnectorType.End;

        public double Radius
        {
            get => ((MEPCurve)Owner).Diameter / 2;
            set => ((MEPCurve)Owner).Diameter = value * 2;
        }

        public bool IsConnected => ((MEPCurve)Owner).Links(Id).Count > 0;

        public bool IsConnectedTo(Connector other) =>
            other != null && ((MEPCurve)Owner).Links(Id).Contains((other.Owner.Id.Value, other.Id));

        public void ConnectTo(Connector other)
        {
            Owner.Document?.RequireTransaction();
            // Only another MEP curve can be the other end here, and a family connector such as a
            // fitting's throws, whereas Revit connects those too.
            if (!(other?.Owner is MEPCurve otherCurve))
                throw new NotSupportedException("Connector.ConnectTo a family connector");
            if (!Origin.IsAlmostEqualTo(other.Origin, 1e-6))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors are not at the same point.");
            ((MEPCurve)Owner).Links(Id).Add((other.Owner.Id.Value, other.Id));
            otherCurve.Links(other.Id).Add((Owner.Id.Value, Id));
        }
    }

    public partial class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> _items;
        internal ConnectorSet(IEnumerable<Connector> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class ConnectorManager
    {
        private readonly List<Connector> _connectors;
        internal ConnectorManager(IEnumerable<Connector> connectors) { _connectors = connectors.ToList(); }
        public ConnectorSet Connectors => new ConnectorSet(_connectors);
        public Connector Lookup(int index) => _connectors.FirstOrDefault(c => c.Id == index);
    }

    /// <summary>A duct, pipe or conduit: two end connectors at the ends of its location line (ids 0 and 1).</summary>
    public partial class MEPCurve
    {
        private Dictionary<int, HashSet<(long, int)>> _links = new Dictionary<int, HashSet<(long, int)>>();

        internal HashSet<(long, int)> Links(int connectorId) =>
            _links.TryGetValue(connectorId, out var set) ? set : _links[connectorId] = new HashSet<(long, int)>();

        public ConnectorManager ConnectorManager
        {
            get
            {
                if (!(Location is LocationCurve lc) || lc.Curve == null) return new ConnectorManager(Array.Empty<Connector>());
                Curve c = lc.Curve;
                XYZ d0 = c.ComputeDerivatives(0, true).BasisX.Normalize(), d1 = c.ComputeDerivatives(1, true).BasisX.Normalize();
                return new ConnectorManager(new[] { new Connector(this, 0, c.GetEndPoint(0), -d0), new Connector(this, 1, c.GetEndPoint(1), d1) });
            }
        }

        public double Diameter
        {
            get => get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)?.AsDouble() ?? 0;
            set => get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)?.Set(value);
        }

        public Level ReferenceLevel => Document?.GetElement(LevelId) as Level;

        internal override Element CloneElement()
        {
            var copy = (MEPCurve)base.CloneElement();
            copy._links = new Dictionary<int, HashSet<(long, int)>>();
            return copy;
        }
    }

    public partial class MEPCurveType : ElementType
    {
        public RoutingPreferenceManager RoutingPreferenceManager { get; } = new RoutingPreferenceManager();
    }

    public abstract partial class RoutingCriterionBase { }

    public partial class PrimarySizeCriterion : RoutingCriterionBase
    {
        public PrimarySizeCriterion(double minimumSize, double maximumSize) { MinimumSize = minimumSize; MaximumSize = maximumSize; }
        public double MinimumSize { get; set; }
        public double MaximumSize { get; set; }
    }

    public partial class RoutingPreferenceRule
    {
        private readonly List<RoutingCriterionBase> _criteria = new List<RoutingCriterionBase>();
        public RoutingPreferenceRule(ElementId mepPartId, string description) { MEPPartId = mepPartId; Description = description; }
        public ElementId MEPPartId { get; }
        public string Description { get; }
        public int NumberOfCriteria => _criteria.Count;
        public RoutingCriterionBase GetCriterion(int index) => _criteria[index];
        public void AddCriterion(RoutingCriterionBase criterion) => _criteria.Add(criterion);
    }

    /// <summary>The ordered rules of a pipe or duct type, per group.</summary>
    public partial class RoutingPreferenceManager
    {
        private readonly Dictionary<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>> _rules = new Dictionary<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>>();
        private List<RoutingPreferenceRule> Group(RoutingPreferenceRuleGroupType g) => _rules.TryGetValue(g, out var l) ? l : _rules[g] = new List<RoutingPreferenceRule>();
        public int GetNumberOfRules(RoutingPreferenceRuleGroupType groupType) => Group(groupType).Count;
        public RoutingPreferenceRule GetRule(RoutingPreferenceRuleGroupType groupType, int index) => Group(groupType)[index];
        public void AddRule(RoutingPreferenceRuleGroupType groupType, RoutingPreferenceRule rule) => Group(groupType).Add(rule);
    }

    /// <summary>A pipe size in feet.</summary>
    public partial class MEPSize
    {
        /// <summary>
        /// The two usage flags are dropped and not kept, whereas Revit's MEPSize exposes them as
        /// UsedInSizeLists and UsedInSizing.
        /// </summary>
        public MEPSize(double nominalDiameter, double innerDiameter, double outerDiameter, bool usedInSizeLists, bool usedInSizing)
        {
            NominalDiameter = nominalDiameter; InnerDiameter = innerDiameter; OuterDiameter = outerDiameter;
        }
        public double NominalDiameter { get; }
        public double InnerDiameter { get; }
        public double OuterDiameter { get; }
    }

    /// <summary>A pipe segment (material and schedule) with its sizes.</summary>
    public partial class Segment : Element
    {
        private readonly List<MEPSize> _sizes = new List<MEPSize>();
        public ICollection<MEPSize> GetSizes() => new List<MEPSize>(_sizes);
        public void AddSize(MEPSize size) => _sizes.Add(size);
    }

    public partial class MEPModel
    {
        /// <summary>
        /// Throws in this stub, whereas Revit returns the connectors defined in the instance's
        /// family.
        /// </summary>
        public ConnectorManager ConnectorManager => throw new NotSupportedException("MEPModel.ConnectorManager (family connectors)");
    }

    public partial class FamilyInstance
    {
        /// <summary>The connectors of a fitting or equipment come from its family; there are none here.</summary>
        public MEPModel MEPModel => throw new NotSupportedException("FamilyInstance.MEPModel (family connectors)");
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class Pipe
    {
        /// <summary>A pipe of the type between two points, sized as its type's first size.</summary>
        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            // No open transaction is required here, unlike Revit, which throws when a pipe is
            // created outside one.
            var pipe = new Pipe
            {
                TypeId = pipeTypeId,
                LevelId = levelId,
                Category = Category.GetCategory(document, BuiltInCategory.OST_PipeCurves),
                Location = new LocationCurve(Line.CreateBound(startPoint, endPoint))
            };
            pipe.AddParameter(new InternalDefinition { Name = "Diameter", BuiltInParameter = BuiltInParameter.RBS_PIPE_DIAMETER_PARAM }, StorageType.Double);
            pipe.AddParameter(new InternalDefinition { Name = "System Type", BuiltInParameter = BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM }, StorageType.ElementId).Set(systemTypeId);
            return document.Add(pipe);
        }
    }

    public static partial class PlumbingUtils
    {
        /// <summary>Splits the pipe at the point: the pipe keeps the start part, a new pipe the rest.</summary>
        public static ElementId BreakCurve(Document document, ElementId pipeId, XYZ ptBreak)
        {
            document.RequireTransaction();
            if (!(document.GetElement(pipeId) is Pipe pipe) || !(pipe.Location is LocationCurve lc) || !(lc.Curve is Line line))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Not a straight pipe.");
            XYZ p0 = line.GetEndPoint(0), p1 = line.GetEndPoint(1);
            if (line.Project(ptBreak).Distance > 1e-6 || ptBreak.DistanceTo(p0) < 1e-6 || ptBreak.DistanceTo(p1) < 1e-6)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The point is not inside the pipe.");
            var other = (Pipe)pipe.CloneElement();
            other.Location = new LocationCurve(Line.CreateBound(ptBreak, p1));
            document.Add(other);
            lc.Curve = Line.CreateBound(p0, ptBreak);
            return other.Id;
        }
    }
}
