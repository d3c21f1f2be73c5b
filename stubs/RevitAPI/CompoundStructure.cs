// Stand-in for the Revit API (Autodesk.Revit.DB compound structures), written for FenbeVel from its call sites; not Autodesk's code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class CompoundStructureLayer
    {
        public CompoundStructureLayer() { }
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        {
            Width = width; Function = function; MaterialId = materialId;
        }

        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
        public int LayerId { get; internal set; }
    }

    /// <summary>The layers of a wall, floor, roof or ceiling type (widths in feet).</summary>
    public partial class CompoundStructure
    {
        private List<CompoundStructureLayer> _layers = new List<CompoundStructureLayer>();

        public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers)
        {
            var cs = new CompoundStructure();
            cs.SetLayers(layers);
            return cs;
        }

        public int LayerCount => _layers.Count;
        public IList<CompoundStructureLayer> GetLayers() => _layers.Select(Copy).ToList();

        public void SetLayers(IList<CompoundStructureLayer> layers)
        {
            _layers = layers.Select(Copy).ToList();
            for (int i = 0; i < _layers.Count; i++) _layers[i].LayerId = i;
        }

        public double GetLayerWidth(int layerIdx) => _layers[layerIdx].Width;
        public void SetLayerWidth(int layerIdx, double width) => _layers[layerIdx].Width = width;
        public ElementId GetMaterialId(int layerIdx) => _layers[layerIdx].MaterialId;
        public void SetMaterialId(int layerIdx, ElementId materialId) => _layers[layerIdx].MaterialId = materialId;
        public double GetWidth() => _layers.Sum(l => l.Width);

        internal CompoundStructure Copy() => CreateSimpleCompoundStructure(_layers);

        private static CompoundStructureLayer Copy(CompoundStructureLayer l) =>
            new CompoundStructureLayer(l.Width, l.Function, l.MaterialId) { LayerId = l.LayerId };
    }
}
