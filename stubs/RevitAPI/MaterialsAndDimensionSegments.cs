// Stand-in for the Revit API (Autodesk.Revit.DB element members used by the material and door tools), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        public ElementId GroupId { get; set; } = ElementId.InvalidElementId;

        /// <summary>The element's extents (set by a test); null when it has none.</summary>
        public BoundingBoxXYZ BoundingBox { get => get_BoundingBox(null); set => SetBoundingBox(value); }
    }

    public partial class View
    {
        public XYZ Origin { get; set; } = XYZ.Zero;
    }

    public partial class Category
    {
        /// <summary>The category's default material.</summary>
        public Material Material { get; set; }
        public bool CanAddSubcategory => CategoryType == CategoryType.Model;
    }

    public partial class Material
    {
        public Color Color { get; set; } = new Color(127, 127, 127);
        public int Transparency { get; set; }
        public int Shininess { get; set; }
        public int Smoothness { get; set; }
        public bool UseRenderAppearanceForShading { get; set; }
        public ElementId SurfaceForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color SurfaceForegroundPatternColor { get; set; } = new Color(0, 0, 0);
        public ElementId SurfaceBackgroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color SurfaceBackgroundPatternColor { get; set; } = new Color(0, 0, 0);

        /// <summary>Material names are unique in a document, whatever their case.</summary>
        public override string Name
        {
            get => base.Name;
            set
            {
                if (Document != null && Document.Elements.OfType<Material>().Any(m => m != this && string.Equals(m.Name, value, StringComparison.OrdinalIgnoreCase)))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + value + "\" is already in use.");
                base.Name = value;
            }
        }

        public static ElementId Create(Document document, string name)
        {
            if (document.Elements.OfType<Material>().Any(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + name + "\" is already in use.");
            return document.Add(new Material { Name = name, Category = Category.GetCategory(document, BuiltInCategory.OST_Materials) }).Id;
        }
    }

    public partial class GenericForm : Element { }

    public partial class Dimension
    {
        /// <summary>The length in feet of a one-segment dimension; null when it has segments or measures no length.</summary>
        public double? Value { get; set; }
        public DimensionSegmentArray Segments { get; } = new DimensionSegmentArray();
        /// <summary>0 for a one-segment dimension.</summary>
        public int NumberOfSegments => Segments.Size;
        public XYZ Origin { get; set; }
        public XYZ TextPosition { get; set; }
    }

    public partial class DimensionSegment
    {
        public double? Value { get; set; }
        public XYZ Origin { get; set; }
        public XYZ TextPosition { get; set; }
    }

    public partial class DimensionSegmentArray : IEnumerable<DimensionSegment>
    {
        private readonly List<DimensionSegment> _segments = new List<DimensionSegment>();
        public int Size => _segments.Count;
        public void Append(DimensionSegment segment) => _segments.Add(segment);
        public IEnumerator<DimensionSegment> GetEnumerator() => _segments.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Stairs : Autodesk.Revit.DB.Element
    {
        /// <summary>The stand-in models no stair runs or landings: a stair has none.</summary>
        public ICollection<Autodesk.Revit.DB.ElementId> GetStairsRuns() => new List<Autodesk.Revit.DB.ElementId>();
        public ICollection<Autodesk.Revit.DB.ElementId> GetStairsLandings() => new List<Autodesk.Revit.DB.ElementId>();
    }
}
