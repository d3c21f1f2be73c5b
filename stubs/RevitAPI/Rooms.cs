// Stand-in for the Revit API (Autodesk.Revit.DB.Architecture rooms), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Linq;

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room
    {
        public Level Level { get; set; }
        /// <summary>The room's volume: the shape given to it; null for a room without one.</summary>
        public GeometryElement ClosedShell => Shape;
    }
}

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.DB.Architecture;

    public partial class Document
    {
        /// <summary>The room whose closed shell holds the point; null when none does.</summary>
        public Room GetRoomAtPoint(XYZ point) =>
            Elements.OfType<Room>().FirstOrDefault(r => r.Shape != null && r.Shape.OfType<Solid>().Any(s => Inside(s, point)));

        /// <summary>A ray from the point crosses a closed solid's faces an odd number of times when the point is inside.</summary>
        private static bool Inside(Solid solid, XYZ point)
        {
            XYZ dir = new XYZ(0.5773, 0.5774, 0.5775).Normalize();
            int crossings = 0;
            foreach (PlanarFace f in solid.Faces.OfType<PlanarFace>())
            {
                double along = dir.DotProduct(f.FaceNormal);
                if (Math.Abs(along) < 1e-12) continue;
                double d = (f.Origin - point).DotProduct(f.FaceNormal) / along;
                if (d > 0 && f.IsInside(f.ToUV(point + dir * d))) crossings++;
            }
            return crossings % 2 == 1;
        }
    }
}
