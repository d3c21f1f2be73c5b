// Stand-in for the Revit API (Autodesk.Revit.DB toposolids and slab shape editing), written for FenbeVel from its call sites; not Autodesk's code.
// A shape editor keeps its vertices as points. AddPoint takes an absolute point; an offset given to
// ModifySubElement is measured from the host's unmodified top (level elevation plus
// FLOOR_HEIGHTABOVELEVEL_PARAM, where Revit puts a slab's top).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ToposolidType : HostObjAttributes { }

    public partial class Toposolid : HostObject
    {
        private List<CurveLoop> _profiles = new List<CurveLoop>();

        /// <summary>The boundary loops the toposolid was created with.</summary>
        public IList<CurveLoop> GetProfiles() => _profiles.Select(CurveLoop.CreateViaCopy).ToList();

        public static Toposolid Create(Document document, IList<CurveLoop> profiles, ElementId topoTypeId, ElementId levelId)
        {
            if (!(document.GetElement(topoTypeId) is ToposolidType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("topoTypeId is not a toposolid type.");
            if (!(document.GetElement(levelId) is Level))
                throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            if (profiles == null || profiles.Count == 0 || profiles.Any(l => l.IsOpen()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The profiles must be closed loops.");
            var topo = new Toposolid { TypeId = topoTypeId, LevelId = levelId };
            topo._profiles = profiles.Select(CurveLoop.CreateViaCopy).ToList();
            return document.Add(topo);
        }
    }

    public partial class SlabShapeVertex
    {
        internal SlabShapeVertex(XYZ position) { Position = position; }
    }

    public partial class SlabShapeVertexArray : IEnumerable<SlabShapeVertex>
    {
        private readonly List<SlabShapeVertex> _vertices;
        internal SlabShapeVertexArray(IEnumerable<SlabShapeVertex> vertices) { _vertices = vertices.ToList(); }
        public int Size => _vertices.Count;
        public IEnumerator<SlabShapeVertex> GetEnumerator() => _vertices.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class SlabShapeEditor
    {
        private double TopElevation()
        {
            double level = (_host.Document.GetElement(_host.LevelId) as Level)?.Elevation ?? 0;
            return level + (_host.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.AsDouble() ?? 0);
        }
    }
}
