// Stand-in for the Revit API (Autodesk.Revit.DB), written for FenbeVel from its call sites; not Autodesk's code.
// The element and geometry classes with their bases; members are in the area files.
namespace Autodesk.Revit.DB
{
    public partial class View : Element { }
    public partial class ViewPlan : View { }
    public partial class ViewSection : View { }
    public partial class View3D : View { }
    public partial class ViewDrafting : View { }
    public partial class ViewSheet : View { }
    public partial class TableView : View { }
    public partial class ViewSchedule : TableView { }
    public partial class Viewport : Element { }
    public partial class ViewFamilyType : ElementType { }

    public partial class DatumPlane : Element { }
    public partial class Level : DatumPlane { }
    public partial class Grid : DatumPlane { }
    public partial class ReferencePlane : Element { }

    public partial class Dimension : Element { }
    public partial class DimensionType : ElementType { }
    public partial class TextNote : Element { }
    public partial class FilledRegion : Element { }
    public partial class FilledRegionType : ElementType { }
    public partial class Revision : Element { }
    public partial class RevisionCloud : Element { }

    public partial class RevitLinkInstance : Instance { }
    public partial class RevitLinkType : ElementType { }
    public partial class ImportInstance : Instance { }
    public partial class CADLinkType : ElementType { }

    public partial class FilterElement : Element { }
    public partial class ParameterFilterElement : FilterElement { }
    public partial class LinePatternElement : Element { }
    public partial class FillPatternElement : Element { }
    public partial class GraphicsStyle : Element { }

    public partial class CurveElement : Element { }
    public partial class ModelCurve : CurveElement { }
    public partial class ModelLine : ModelCurve { }
    public partial class DetailCurve : CurveElement { }
    public partial class DetailLine : DetailCurve { }
    public partial class SketchPlane : Element { }
    public partial class Sketch : Element { }

    public partial class RoofBase : HostObject { }
    public partial class FootPrintRoof : RoofBase { }
    public partial class ExtrusionRoof : RoofBase { }
    public partial class Ceiling : HostObject { }
    public partial class Part : Element { }
    public partial class DirectShape : Element { }
    public partial class MEPCurve : HostObject { }
    public partial class ProjectInfo : Element { }
    public partial class BasePoint : Element { }
    public partial class ProjectLocation : Element { }
    public partial class SpatialElement : Element { }

    public partial class Solid : GeometryObject { }
    public abstract partial class Face : GeometryObject { }
    public partial class PlanarFace : Face { }
    public partial class CylindricalFace : Face { }
    public partial class Edge : GeometryObject { }
    public partial class Mesh : GeometryObject { }
    public partial class Point : GeometryObject { }
    public partial class PolyLine : GeometryObject { }
    public partial class GeometryElement : GeometryObject { }
    public partial class GeometryInstance : GeometryObject { }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room : Autodesk.Revit.DB.SpatialElement { }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class Pipe : Autodesk.Revit.DB.MEPCurve { }
    public partial class PipeType : Autodesk.Revit.DB.MEPCurveType { }
}

namespace Autodesk.Revit.DB
{
    /// <summary>A pointer to an element, or to a face, edge or point of one.</summary>
    public partial class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; }
        /// <summary>
        /// LinkedElementId, GlobalPoint and UVPoint can be set here and start as InvalidElementId,
        /// null and null. In Revit they are read-only and filled in when the reference is produced,
        /// for example by a pick or a geometry query.
        /// </summary>
        public ElementId LinkedElementId { get; set; } = ElementId.InvalidElementId;
        public XYZ GlobalPoint { get; set; }
        public UV UVPoint { get; set; }
    }
}
