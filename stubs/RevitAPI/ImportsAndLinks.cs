// Stand-in for the Revit API (Autodesk.Revit.DB CAD imports, links and external file references), written for FenbeVel from its call sites; not Autodesk's code.
using System;

namespace Autodesk.Revit.DB
{
    public enum LinkedFileStatus { Invalid = 0, Loaded = 1, Unloaded = 2, NotFound = 3, InClosedWorkset = 4, LocallyUnloaded = 5 }

    public abstract partial class ModelPath
    {
        internal string Path { get; set; } = string.Empty;
    }

    public partial class FilePath : ModelPath
    {
        public FilePath(string path) { Path = path ?? string.Empty; }
    }

    public static partial class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path?.Path ?? string.Empty;
    }

    /// <summary>Where a linked file lives and whether it is loaded.</summary>
    public partial class ExternalFileReference
    {
        private readonly ModelPath _path;
        private readonly LinkedFileStatus _status;

        public ExternalFileReference(ModelPath path, LinkedFileStatus status) { _path = path; _status = status; }

        public ModelPath GetAbsolutePath() => _path;
        public LinkedFileStatus GetLinkedFileStatus() => _status;
    }

    public static partial class ExternalFileUtils
    {
        public static bool IsExternalFileReference(Document document, ElementId elementId) =>
            (document.GetElement(elementId) as CADLinkType)?.ExternalFileReference != null;

        public static ExternalFileReference GetExternalFileReference(Document document, ElementId elementId) =>
            (document.GetElement(elementId) as CADLinkType)?.ExternalFileReference
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not an external file reference.");
    }

    public partial class ImportInstance
    {
        /// <summary>True for a linked CAD file, false for an import embedded in the model.</summary>
        public bool IsLinked { get; set; }
    }

    public partial class CADLinkType
    {
        /// <summary>The linked file of a link type (set by a test); null for an import.</summary>
        public ExternalFileReference ExternalFileReference { get; set; }

        public void Reload() => throw new NotSupportedException("CADLinkType.Reload needs Revit to read the CAD file.");
    }
}
