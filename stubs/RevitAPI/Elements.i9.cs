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
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        /// <summary>The view that owns a view-specific element; InvalidElementId for model elements.</summary>
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public Location Location { get; set; }

        /// <summary>The element's extents (set by a test); null when it has none.</summary>
        public BoundingBoxXYZ BoundingBox { get; set; }
        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;
    }

    public partial class Location { }

    public partial class LocationPoint : Location
    {
        public XYZ Point { get; set; }
    }

    public partial class Level
    {
        /// <summary>Elevation in feet.</summary>
        public double Elevation { get; set; }
    }

    public partial class View
    {
        public bool IsTemplate { get; set; }
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ RightDirection { get; set; } = XYZ.BasisX;
        public XYZ UpDirection { get; set; } = XYZ.BasisY;
        public XYZ ViewDirection { get; set; } = XYZ.BasisZ;
    }

    public partial class Category
    {
        /// <summary>The category's default material.</summary>
        public Material Material { get; set; }
        public bool CanAddSubcategory => CategoryType == CategoryType.Model;
    }

    /// <summary>The categories of a document: every built-in category.</summary>
    public partial class Categories : IEnumerable<Category>
    {
        private readonly Document _document;
        internal Categories(Document document) { _document = document; }

        public IEnumerator<Category> GetEnumerator() =>
            Enum.GetValues(typeof(BuiltInCategory)).Cast<BuiltInCategory>()
                .Where(c => c != BuiltInCategory.INVALID)
                .Select(c => Category.GetCategory(_document, c))
                .GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Settings
    {
        internal Settings(Document document) { Categories = new Categories(document); }
        public Categories Categories { get; }
    }

    public partial class Document
    {
        public Settings Settings => new Settings(this);

        /// <summary>A project has one project-information element; it is made on first use.</summary>
        public ProjectInfo ProjectInformation => Elements.OfType<ProjectInfo>().FirstOrDefault() ?? AddUnchecked(new ProjectInfo());

        public bool IsValidObject => true;

        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        /// <summary>The in-memory model holds nothing derived, so there is nothing to bring up to date.</summary>
        public void Regenerate() => RequireTransaction();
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

    public partial class CurveElement
    {
        public Curve GeometryCurve { get; set; }
    }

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
