// Stand-in for the Revit API (Autodesk.Revit.DB curtain grids and panels, family instance filter), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class CurtainGrid
    {
        private readonly List<ElementId> _panelIds = new List<ElementId>();
        public ICollection<ElementId> GetPanelIds() => new List<ElementId>(_panelIds);
        /// <summary>Puts a panel in the grid (the stand-in's way of building one).</summary>
        public void AddPanel(ElementId panelId) => _panelIds.Add(panelId);
    }

    public partial class Wall
    {
        /// <summary>The grid of a curtain wall; null for basic and stacked walls.</summary>
        public CurtainGrid CurtainGrid { get; set; }
    }

    public partial class Panel : FamilyInstance { }

    /// <summary>Instances of one family type.</summary>
    public partial class FamilyInstanceFilter : ElementFilter
    {
        private readonly ElementId _symbolId;
        public FamilyInstanceFilter(Document document, ElementId familySymbolId) { _symbolId = familySymbolId; }
        public override bool PassesFilter(Element element) => element is FamilyInstance && element.GetTypeId() == _symbolId;
    }
}
