// Stand-in for the Revit API (Autodesk.Revit.DB views, view filters, graphic overrides), written for FenbeVel from its call sites; not Autodesk's code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class View
    {
        private List<ElementId> _filters = new List<ElementId>();
        private Dictionary<ElementId, OverrideGraphicSettings> _filterOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();

        /// <summary>The view scale's denominator: 50 for 1:50.</summary>
        public int Scale { get; set; } = 100;
        /// <summary>Points from the model towards the viewer.</summary>
        public XYZ ViewDirection { get; set; } = XYZ.BasisZ;
        /// <summary>
        /// Settable in this stub, along with UpDirection; in Revit, ViewDirection, RightDirection
        /// and UpDirection are read-only and fixed by how the view was created.
        /// </summary>
        public XYZ RightDirection { get; set; } = XYZ.BasisX;
        public XYZ UpDirection { get; set; } = XYZ.BasisY;

        /// <summary>The filters applied to the view, in the order they were added.</summary>
        public ICollection<ElementId> GetFilters() => _filters.ToList();

        public void AddFilter(ElementId filterElementId)
        {
            Document?.RequireTransaction();
            if (!AreGraphicsOverridesAllowed())
                throw new System.InvalidOperationException("The view does not allow graphic overrides.");
            if (!(Document?.GetElement(filterElementId) is FilterElement))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a filter element.");
            if (_filters.Contains(filterElementId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is already applied to the view.");
            _filters.Add(filterElementId);
            _filterOverrides[filterElementId] = new OverrideGraphicSettings();
            _filterVisible[filterElementId] = true;
            _filterEnabled[filterElementId] = true;
        }

        public void RemoveFilter(ElementId filterElementId)
        {
            Document?.RequireTransaction();
            if (!_filters.Remove(filterElementId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is not applied to the view.");
            _filterOverrides.Remove(filterElementId);
        }

        public OverrideGraphicSettings GetFilterOverrides(ElementId filterElementId) =>
            _filterOverrides.TryGetValue(filterElementId, out OverrideGraphicSettings ogs)
                ? new OverrideGraphicSettings(ogs)
                : throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is not applied to the view.");

        public void SetFilterOverrides(ElementId filterElementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            Document?.RequireTransaction();
            if (!_filters.Contains(filterElementId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is not applied to the view.");
            _filterOverrides[filterElementId] = new OverrideGraphicSettings(overrideGraphicSettings);
        }
    }

    /// <summary>Graphic overrides: patterns, colours and line weights; unset slots keep the view's own.</summary>
    public partial class OverrideGraphicSettings
    {
        public OverrideGraphicSettings() { }
        public OverrideGraphicSettings(OverrideGraphicSettings other) { if (other != null) CopyFrom(other); }

        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public ElementId SurfaceBackgroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public Color SurfaceBackgroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public ElementId CutBackgroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color CutForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public Color CutBackgroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        public Color CutLineColor { get; private set; } = Color.InvalidColorValue;
        /// <summary>-1 when not overridden.</summary>
        public int ProjectionLineWeight { get; private set; } = -1;
        public int CutLineWeight { get; private set; } = -1;

        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetSurfaceBackgroundPatternId(ElementId id) { SurfaceBackgroundPatternId = id; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceBackgroundPatternColor(Color color) { SurfaceBackgroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { CutForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetCutBackgroundPatternId(ElementId id) { CutBackgroundPatternId = id; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { CutForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetCutBackgroundPatternColor(Color color) { CutBackgroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color; return this; }
        public OverrideGraphicSettings SetProjectionLineWeight(int lineWeight) { ProjectionLineWeight = CheckWeight(lineWeight); return this; }
        public OverrideGraphicSettings SetCutLineWeight(int lineWeight) { CutLineWeight = CheckWeight(lineWeight); return this; }

        /// <summary>Pen weights run from 1 to 16; -1 clears the override.</summary>
        private static int CheckWeight(int lineWeight) =>
            lineWeight == -1 || (lineWeight >= 1 && lineWeight <= 16)
                ? lineWeight
                : throw new Autodesk.Revit.Exceptions.ArgumentException("The line weight must be between 1 and 16.");

        private void CopyFrom(OverrideGraphicSettings o)
        {
            SurfaceForegroundPatternId = o.SurfaceForegroundPatternId;
            SurfaceBackgroundPatternId = o.SurfaceBackgroundPatternId;
            SurfaceForegroundPatternColor = o.SurfaceForegroundPatternColor;
            SurfaceBackgroundPatternColor = o.SurfaceBackgroundPatternColor;
            CutForegroundPatternId = o.CutForegroundPatternId;
            CutBackgroundPatternId = o.CutBackgroundPatternId;
            CutForegroundPatternColor = o.CutForegroundPatternColor;
            CutBackgroundPatternColor = o.CutBackgroundPatternColor;
            ProjectionLineColor = o.ProjectionLineColor;
            CutLineColor = o.CutLineColor;
            ProjectionLineWeight = o.ProjectionLineWeight;
            CutLineWeight = o.CutLineWeight;
            ProjectionLinePatternId = o.ProjectionLinePatternId;
            CutLinePatternId = o.CutLinePatternId;
            IsSurfaceForegroundPatternVisible = o.IsSurfaceForegroundPatternVisible;
            IsCutForegroundPatternVisible = o.IsCutForegroundPatternVisible;
            Halftone = o.Halftone;
            Transparency = o.Transparency;
            DetailLevel = o.DetailLevel;
        }
    }
}
