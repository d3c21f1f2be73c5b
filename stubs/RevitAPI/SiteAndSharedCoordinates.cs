// Stand-in for the Revit API (Autodesk.Revit.DB site, shared coordinates), written for FenbeVel from its call sites; not Autodesk's code.
// Shared coordinates: a point's shared position is the internal origin's position plus the point
// turned by Angle, where Angle is the bearing of model +Y from north, clockwise positive
// (the reading FenbeVel's AQGeoContext makes of it).
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A shared position: east/west, north/south and elevation in feet, angle in radians.</summary>
    public partial class ProjectPosition
    {
        public ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
        {
            EastWest = eastWest; NorthSouth = northSouth; Elevation = elevation; Angle = angle;
        }

        public double EastWest { get; set; }
        public double NorthSouth { get; set; }
        public double Elevation { get; set; }
        public double Angle { get; set; }
    }

    public partial class ProjectLocation : Element
    {
        /// <summary>Shared position of the internal origin.</summary>
        private ProjectPosition _origin = new ProjectPosition(0, 0, 0, 0);

        /// <summary>The shared position of a model point.</summary>
        public ProjectPosition GetProjectPosition(XYZ point)
        {
            double cos = Math.Cos(_origin.Angle), sin = Math.Sin(_origin.Angle);
            return new ProjectPosition(
                _origin.EastWest + point.X * cos + point.Y * sin,
                _origin.NorthSouth - point.X * sin + point.Y * cos,
                _origin.Elevation + point.Z,
                _origin.Angle);
        }

        /// <summary>Moves the shared coordinate system so that the model point gets the position given.</summary>
        public void SetProjectPosition(XYZ point, ProjectPosition position)
        {
            Document?.RequireTransaction();
            double cos = Math.Cos(position.Angle), sin = Math.Sin(position.Angle);
            _origin = new ProjectPosition(
                position.EastWest - (point.X * cos + point.Y * sin),
                position.NorthSouth - (-point.X * sin + point.Y * cos),
                position.Elevation - point.Z,
                position.Angle);
        }
    }

    /// <summary>Where the project is on the globe; latitude and longitude in radians, time zone in hours.</summary>
    public partial class SiteLocation : ElementType
    {
        private double _latitude, _longitude, _timeZone;

        public double Latitude { get => _latitude; set { Document?.RequireTransaction(); _latitude = value; } }
        public double Longitude { get => _longitude; set { Document?.RequireTransaction(); _longitude = value; } }
        public double TimeZone { get => _timeZone; set { Document?.RequireTransaction(); _timeZone = value; } }
        public string PlaceName { get; set; } = string.Empty;
    }

    /// <summary>The Project Base Point, or the Survey Point when IsShared.</summary>
    public partial class BasePoint : Element
    {
        public bool IsShared { get; set; }
        public XYZ Position { get; set; } = XYZ.Zero;

        /// <summary>The point's shared coordinates (east, north, elevation).</summary>
        public XYZ SharedPosition
        {
            get
            {
                ProjectPosition p = Document.ActiveProjectLocation.GetProjectPosition(Position);
                return new XYZ(p.EastWest, p.NorthSouth, p.Elevation);
            }
        }
    }

    public partial class Document
    {
        private ProjectLocation _activeProjectLocation;
        private SiteLocation _siteLocation;

        /// <summary>Every project has one active location; the stand-in makes it on first use, at zero.</summary>
        public ProjectLocation ActiveProjectLocation
        {
            get => _activeProjectLocation ??= AddUnchecked(new ProjectLocation { Name = "Internal" });
            set => _activeProjectLocation = value;
        }

        public SiteLocation SiteLocation => _siteLocation ??= AddUnchecked(new SiteLocation { Name = "Site Location" });
    }
}
