// Stand-in for the Revit API (Autodesk.Revit.DB shared parameters by GUID, project location transform), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        public Parameter get_Parameter(Guid guid) =>
            guid == Guid.Empty ? null : Parameters.FirstOrDefault(p => p.IsShared && p.GUID == guid);
    }

    public partial class ProjectLocation
    {
        /// <summary>Shared (survey) coordinates → internal coordinates, from the shared position of the internal origin.</summary>
        public Transform GetTotalTransform()
        {
            ProjectPosition o = GetProjectPosition(XYZ.Zero);
            return (Transform.CreateTranslation(new XYZ(o.EastWest, o.NorthSouth, o.Elevation)) * Transform.CreateRotation(XYZ.BasisZ, -o.Angle)).Inverse;
        }
    }
}
