// Stand-in for the Revit API (Autodesk.Revit.DB locations, base points, project location, moving), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        public Parameter get_Parameter(Guid guid) =>
            guid == Guid.Empty ? null : Parameters.FirstOrDefault(p => p.IsShared && p.GUID == guid);
    }

    /// <summary>The project base point (IsShared false) or the survey point (IsShared true).</summary>
    public partial class BasePoint
    {
        public bool IsShared { get; set; }
        /// <summary>In internal coordinates (feet).</summary>
        public XYZ Position { get; set; } = XYZ.Zero;
    }

    public partial class ProjectLocation
    {
        /// <summary>Shared (survey) coordinates → internal coordinates.</summary>
        public Transform TotalTransform { get; set; } = Transform.Identity;
        public Transform GetTotalTransform() => new Transform(TotalTransform);
    }

    public partial class Document
    {
        private ProjectLocation _activeProjectLocation;
        public ProjectLocation ActiveProjectLocation
        {
            get => _activeProjectLocation ??= new ProjectLocation();
            set => _activeProjectLocation = value;
        }
    }
}
