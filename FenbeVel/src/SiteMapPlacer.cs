using System;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    // Đặt ảnh vệ tinh lên mặt bằng Revit bằng ImageType + ImageInstance +
    // ImageTypeOptions(ImageTypeSource.Import).
    //
    // Vị trí/chiều quay do tool tính:
    //   - Tâm ảnh  = trung điểm khung NorthWest–SouthEast, đổi sang toạ độ model.
    //   - Phủ rộng = khoảng cách model giữa mép Tây và mép Đông qua tâm;
    //     phủ cao = khoảng cách giữa mép Bắc và mép Nam qua tâm.
    //   - Xoay     = góc để trục Bắc của ảnh trùng hướng Bắc thật trong model.
    public static class SiteMapPlacer
    {
        private const double FeetPerMetre = 3.280839895013123;

        public sealed class PlacementResult
        {
            public ElementId ImageInstanceId;
            public double GroundWidthM;
            public double GroundHeightM;
            public double RotationDeg;
            public string Summary;
        }

        public static PlacementResult Place(
            Document doc, View planView, AQGeoContext ctx, SiteMapPlan plan, string pngPath,
            double elevationFeet, string provenance)
        {
            // The centre is the average of the corner coordinates, which is fine for tiles that do
            // not cross the ±180° meridian.
            double centreLat = 0.5 * (plan.NorthWest.LatDeg + plan.SouthEast.LatDeg);
            double centreLon = 0.5 * (plan.NorthWest.LonDeg + plan.SouthEast.LonDeg);
            XYZ centre = ToModel(ctx, centreLat, centreLon);

            // Mép Tây/Đông đo dọc vĩ tuyến qua tâm, mép Bắc/Nam dọc kinh tuyến qua tâm.
            XYZ west = ToModel(ctx, centreLat, plan.NorthWest.LonDeg);
            XYZ east = ToModel(ctx, centreLat, plan.SouthEast.LonDeg);
            XYZ north = ToModel(ctx, plan.NorthWest.LatDeg, centreLon);
            XYZ south = ToModel(ctx, plan.SouthEast.LatDeg, centreLon);

            // The ground width and height are measured in model feet after projection, so scale
            // differences in the survey grid are already included.
            double gwFeet = west.DistanceTo(east);
            double ghFeet = north.DistanceTo(south);

            // Độ phân giải (px/inch) quyết định kích thước ảnh trên model.
            double resolution = plan.PixelWidth / (gwFeet * 12.0);

            ElementId imgTypeId;
            using (var opts = new ImageTypeOptions(pngPath, false, ImageTypeSource.Import))
            {
                opts.Resolution = resolution;
                ImageType type = ImageType.Create(doc, opts);
                // The name is set before Id is read; BuildTypeName adds a suffix when the name
                // already exists.
                type.Name = BuildTypeName(doc, plan);
                imgTypeId = type.Id;
            }

            ImagePlacementOptions placeOpts = new ImagePlacementOptions(
                new XYZ(centre.X, centre.Y, elevationFeet),
                BoxPlacement.Center);
            ImageInstance inst = ImageInstance.Create(doc, planView, imgTypeId, placeOpts);

            // Xoay theo hướng Bắc — quay quanh tâm ảnh.
            double rotRad = NorthRotation(centre, north);
            if (Math.Abs(rotRad) > 1e-9)
            {
                // The vertical axis runs one foot upward so the rotation stays in plan.
                Line axis = Line.CreateBound(new XYZ(centre.X, centre.Y, elevationFeet),
                                             new XYZ(centre.X, centre.Y, elevationFeet + 1.0));
                ElementTransformUtils.RotateElement(doc, inst.Id, axis, rotRad);
            }

            // Ghi nguồn gốc ảnh vào Comments của ảnh.
            Parameter pvSite = inst.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            if (pvSite != null && !pvSite.IsReadOnly) pvSite.Set(provenance);

            var result = new PlacementResult
            {
                ImageInstanceId = inst.Id,
                GroundWidthM = gwFeet * 0.3048,
                GroundHeightM = ghFeet * 0.3048,
                RotationDeg = rotRad * 180.0 / Math.PI
            };

            result.Summary = string.Format(CultureInfo.InvariantCulture,
                "Đã đặt ảnh {0:N0}×{1:N0} px phủ {2:N0}×{3:N0} m, xoay {4:F3}°.",
                plan.PixelWidth, plan.PixelHeight,
                gwFeet * 0.3048, ghFeet * 0.3048,
                rotRad * 180.0 / Math.PI);

            return result;
        }

        // (lat, lon) → Survey VN-2000 → Revit model (feet).
        private static XYZ ToModel(AQGeoContext ctx, double latDeg, double lonDeg)
        {
            AQGeoVN2000.Grid grid = ctx.Wgs84ToSurvey(new AQGeoVN2000.LatLon(latDeg, lonDeg));
            ctx.SurveyToModel(grid.Easting, grid.Northing, out double x, out double y);
            return new XYZ(x, y, 0.0);
        }

        private static double NorthRotation(XYZ centre, XYZ northOfCentre)
        {
            XYZ toNorth = northOfCentre - centre;
            if (toNorth.GetLength() < 1e-9)
            {
                return 0.0;
            }
            // Angle from model +Y to true north, counter-clockwise positive. For example, north
            // pointing to (-1,1) gives +45°.
            return Math.Atan2(-toNorth.X, toNorth.Y);
        }

        // Tên ImageType ghi rõ zoom, m/px và ngày; trùng tên thì thêm số thứ tự.
        private static string BuildTypeName(Document doc, SiteMapPlan plan)
        {
            string baseName = string.Format(CultureInfo.InvariantCulture,
                "AQ SiteMap z{0} {1:F2}m {2:yyyyMMdd}",
                plan.Zoom, plan.MetresPerPixel, DateTime.Now);
            var existing = new System.Collections.Generic.HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(ImageType)).Select(e => e.Name),
                StringComparer.OrdinalIgnoreCase);
            if (!existing.Contains(baseName)) return baseName;
            // Names run " (2)" through " (999)"; after that a short random hex suffix is used.
            for (int i = 2; i < 1000; i++)
            {
                string cand = baseName + " (" + i.ToString(CultureInfo.InvariantCulture) + ")";
                if (!existing.Contains(cand)) return cand;
            }
            return baseName + " " + Guid.NewGuid().ToString("N")[..6];
        }

        // View mặt bằng đích: View đang mở nếu là ViewPlan không phải template; không thì FloorPlan đầu tiên.
        public static View FindPlanView(Document doc, View active)
        {
            if (active is ViewPlan vp && !vp.IsTemplate) return active;
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .FirstOrDefault(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan);
        }
    }
}
