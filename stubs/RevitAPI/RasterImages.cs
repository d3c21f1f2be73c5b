// Stand-in for the Revit API (Autodesk.Revit.DB raster images), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.IO;

namespace Autodesk.Revit.DB
{
    public enum ImageTypeSource { Import = 0, Link = 1 }

    public enum BoxPlacement { TopLeft = 0, TopRight = 1, BottomLeft = 2, BottomRight = 3, Center = 4 }

    public partial class ImageTypeOptions : IDisposable
    {
        public ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource sourceType)
        {
            Path = path; UseRelativePath = useRelativePath; SourceType = sourceType;
        }

        public string Path { get; set; }
        public bool UseRelativePath { get; set; }
        public ImageTypeSource SourceType { get; set; }
        /// <summary>Pixels per inch on the sheet or model.</summary>
        public double Resolution { get; set; } = 72;
        public void Dispose() { }
    }

    /// <summary>A raster image held by the project: the file it came from and its resolution.</summary>
    public partial class ImageType : ElementType
    {
        public string Path { get; private set; }
        public double Resolution { get; private set; }
        public ImageTypeSource Source { get; private set; }

        public static ImageType Create(Document document, ImageTypeOptions options)
        {
            if (!File.Exists(options.Path))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The image file does not exist: " + options.Path);
            return document.Add(new ImageType { Name = System.IO.Path.GetFileName(options.Path), Path = options.Path, Resolution = options.Resolution, Source = options.SourceType });
        }
    }

    public partial class ImagePlacementOptions
    {
        public ImagePlacementOptions(XYZ location, BoxPlacement placementPoint) { Location = location; PlacementPoint = placementPoint; }
        public XYZ Location { get; set; }
        public BoxPlacement PlacementPoint { get; set; }
    }

    /// <summary>An image placed in a view; its location point is the placement point given.</summary>
    public partial class ImageInstance : Element
    {
        public static ImageInstance Create(Document document, View view, ElementId imageTypeId, ImagePlacementOptions options)
        {
            if (!(document.GetElement(imageTypeId) is ImageType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("imageTypeId is not an image type.");
            var image = new ImageInstance { TypeId = imageTypeId, OwnerViewId = view.Id, Location = new LocationPoint(options.Location) };
            image.AddParameter(new InternalDefinition { Name = "Comments", BuiltInParameter = BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS }, StorageType.String);
            return document.Add(image);
        }
    }
}
