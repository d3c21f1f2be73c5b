using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// Earth KMZ — đi qua 3D View (hoặc dựng khối bao) thành <see cref="AQMesh"/> theo toạ độ
    /// VN-2000, neo tâm khối vào lat/lon rồi ghi .kmz (doc.kml + models/model.dae).
    /// Runs in Revit's API context and opens no transaction.
    ///
    /// The KML heading is fixed at 0, so grid north is taken as true north; meridian
    /// convergence (about 0.5° at the edge of a 3° zone) is not corrected when the grid comes
    /// from Revit or is typed by hand.
    /// </summary>
    public sealed class EarthKmzEngine
    {
        private const double FeetToM = 0.3048;

        public EarthKmzResult Execute(Document doc, View3D view, EarthKmzRequest request)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (request == null) throw new ArgumentNullException(nameof(request));

            var sw = Stopwatch.StartNew();
            var result = new EarthKmzResult();
            if (view == null)
            {
                result.Messages.Add("View hiện hành không phải 3D View.");
                return Done(result, sw);
            }
            if (string.IsNullOrWhiteSpace(request.OutputPath))
            {
                result.Messages.Add("Chưa có đường dẫn xuất.");
                return Done(result, sw);
            }

            // Lưới chiếu: của file, rồi đè bằng những gì request khai (NaN = không khai).
            AQGeoContext ctx = AQGeoContext.Read(doc);
            bool overridden = !double.IsNaN(request.OverrideLon0Deg);
            if (overridden)
            {
                ctx.Lon0Deg = request.OverrideLon0Deg;
                ctx.K0 = request.OverrideK0;
            }
            if (!double.IsNaN(request.OverrideOriginEastingM) && !double.IsNaN(request.OverrideOriginNorthingM))
            {
                ctx.ApplyManualPlacement(request.OverrideOriginEastingM, request.OverrideOriginNorthingM,
                    double.IsNaN(request.OverrideTrueNorthDeg) ? 0d : request.OverrideTrueNorthDeg);
            }
            if (!ctx.GridIsDefined)
            {
                result.Messages.Add("Chưa xác định được kinh tuyến trục — chọn cách định vị khác.");
                return Done(result, sw);
            }
            if (!ctx.PlacementIsDefined)
            {
                result.Messages.Add("Chưa có toạ độ chia sẻ hay vị trí khai tay nên không biết model nằm ở đâu trên lưới.");
                return Done(result, sw);
            }

            var mesh = new AQMesh();
            int skippedDatums = 0;
            if (request.MassingOnly)
            {
                BuildMassing(doc, view, ctx, mesh);
            }
            else
            {
                var context = new EarthKmzExportContext(ctx, mesh, request.LevelOfDetail, doc);
                using (var exporter = new CustomExporter(doc, context) { IncludeGeometricObjects = false })
                    exporter.Export(view);
                skippedDatums = context.SkippedDatumCount;
            }
            if (mesh.IsEmpty)
            {
                result.Messages.Add("View không có khối nào để xuất — kiểm lại các category đang hiện trong 3D View.");
                return Done(result, sw);
            }

            // Neo = tâm hộp bao của khối trên lưới; model được dời về neo và đáy về 0.
            double anchorE = 0.5 * (mesh.MinX + mesh.MaxX);
            double anchorN = 0.5 * (mesh.MinY + mesh.MaxY);
            double baseZ = mesh.MinZ;
            AQGeoVN2000.LatLon anchor = ctx.SurveyToWgs84(new AQGeoVN2000.Grid(anchorE, anchorN));
            mesh.Translate(-anchorE, -anchorN, -baseZ);

            double originElevation = double.IsNaN(ctx.OriginElevationM) ? 0d : ctx.OriginElevationM;
            double altitude = request.RelativeToGround
                ? request.AltitudeOffsetM
                : originElevation + baseZ + request.AltitudeOffsetM;

            AQKmzWriter.Write(request.OutputPath,
                AQColladaWriter.ToXml(mesh, AQColladaWriter.UpAxis.ZUp),
                new AQKmzPlacement
                {
                    Name = string.IsNullOrWhiteSpace(doc.Title) ? "FenbeVel model" : doc.Title,
                    LatDeg = anchor.LatDeg,
                    LonDeg = anchor.LonDeg,
                    AltitudeM = altitude,
                    RelativeToGround = request.RelativeToGround,
                });

            result.Success = true;
            result.TriangleCount = mesh.TriangleCount;
            result.MaterialGroupCount = mesh.GroupCount;
            result.GridSource = overridden
                ? string.Format(CultureInfo.InvariantCulture, "{0}, k0 = {1} (khai trong tool)", AQGeoVN2000.FormatMeridian(ctx.Lon0Deg), ctx.K0)
                : string.Format(CultureInfo.InvariantCulture, "{0}, k0 = {1} (giải từ Revit)", AQGeoVN2000.FormatMeridian(ctx.Lon0Deg), ctx.K0);
            result.GridResidualM = overridden ? double.NaN : ctx.GridResidualM;
            result.AnchorLatDeg = anchor.LatDeg;
            result.AnchorLonDeg = anchor.LonDeg;
            result.MinZM = mesh.MinZ;
            result.MaxZM = mesh.MaxZ;
            result.AltitudeM = altitude;
            result.FileSizeBytes = new FileInfo(request.OutputPath).Length;
            if (skippedDatums > 0)
                result.Messages.Add(string.Format(CultureInfo.InvariantCulture, "Bỏ qua {0} Level/Grid.", skippedDatums));
            return Done(result, sw);
        }

        /// <summary>
        /// Khối bao (E/N, mét) của các cấu kiện trong view: bốn góc hộp bao mỗi cấu kiện đổi
        /// sang lưới, Z theo cao độ model.
        /// </summary>
        private static void BuildMassing(Document doc, View3D view, AQGeoContext ctx, AQMesh mesh)
        {
            double minE = double.MaxValue, maxE = double.MinValue, minN = double.MaxValue, maxN = double.MinValue;
            double minZ = double.MaxValue, maxZ = double.MinValue;
            foreach (Element e in new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType())
            {
                if (EarthKmzExportContext.IsSkippedDatum(e)) continue;
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb == null) continue;
                foreach (XYZ c in new[] { bb.Min, new XYZ(bb.Max.X, bb.Min.Y, 0), bb.Max, new XYZ(bb.Min.X, bb.Max.Y, 0) })
                {
                    XYZ p = bb.Transform.OfPoint(c);
                    AQGeoVN2000.Grid g = ctx.ModelToSurvey(p.X, p.Y);
                    minE = Math.Min(minE, g.Easting); maxE = Math.Max(maxE, g.Easting);
                    minN = Math.Min(minN, g.Northing); maxN = Math.Max(maxN, g.Northing);
                }
                minZ = Math.Min(minZ, bb.Min.Z * FeetToM);
                maxZ = Math.Max(maxZ, bb.Max.Z * FeetToM);
            }
            if (minE > maxE) return;
            EarthKmzMassing.Build(mesh, minE, maxE, minN, maxN, minZ, maxZ);
        }

        private static EarthKmzResult Done(EarthKmzResult result, Stopwatch sw)
        {
            result.Elapsed = sw.Elapsed;
            return result;
        }
    }
}
