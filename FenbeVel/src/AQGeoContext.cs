using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// Ảnh chụp hình học xác định tham chiếu xuất bản đồ, đo <b>một lần</b> lúc bắt đầu lệnh.
    ///
    /// <para>Đơn vị: lấy chân Anh (đơn vị nội bộ Revit) ở đây rồi đổi sang mét một lần.</para>
    /// </summary>
    public sealed class AQGeoContext
    {
        /// <summary>
        /// This is the exact definition of the international foot. Every Revit length passes
        /// through this one factor.
        /// </summary>
        private const double FeetToM = 0.3048;

        // ---- Hai nguồn độc lập ------------------------------------------------------
        /// <summary>Shared Coordinates định vị điểm gốc Revit trong hệ VN-2000, đơn vị m.</summary>
        public double OriginEastingM      { get; private set; } = double.NaN;
        public double OriginNorthingM     { get; private set; } = double.NaN;
        public double OriginElevationM    { get; private set; } = double.NaN;
        /// <summary>false nếu gốc Revit nằm trong vùng 0–1 m, tức Shared Coordinates chưa được thiết lập.</summary>
        public bool HasSharedCoordinates  { get; private set; }

        /// <summary>Location and Site, đã được xác nhận nằm trong lãnh thổ Việt Nam.</summary>
        public double SiteLatDeg { get; private set; } = double.NaN;
        public double SiteLonDeg { get; private set; } = double.NaN;
        /// <summary>
        /// Latitude and longitude are only ever set together, so checking latitude alone is enough.
        /// </summary>
        public bool   SiteLocationUsable => !double.IsNaN(SiteLatDeg);

        // ---- Kết quả giải -----------------------------------------------------------
        public double Lon0Deg { get; set; } = double.NaN;
        public double K0      { get; set; } = AQGeoVN2000.K0Zone3;
        public AQGeoVN2000.DatumDirection DatumDirection { get; set; }
            = AQGeoVN2000.DatumDirection.Inverted;

        /// <summary>
        /// This stays Missing unless SolveGridIfPossible reaches a solution.
        /// </summary>
        public AQGeoSource GridSource { get; set; } = AQGeoSource.Missing;
        public double      GridResidualM { get; set; } = double.NaN;
        /// <summary>
        /// Kinh tuyến trục đã chốt có trùng giá trị công bố trong Thông tư 24/2025 hay chưa.
        /// </summary>
        public bool MeridianIsStandard { get; set; }
        public string MeridianProvinces { get; set; }

        /// <summary>
        /// Đã tự đẩy kinh tuyến trục về mốc chuẩn gần nhất hay chưa. Khi đó kinh tuyến trục
        /// cuối cùng không phải con số giải ra — phải nói thẳng trong Findings để không lầm lẫn.
        /// </summary>
        public bool MeridianWasSnapped { get; set; }

        // ---- Vị trí bản vẽ người dùng tự khai ---------------------------------------
        /// <summary>
        /// true khi gốc và hướng Bắc do người dùng tự khai cho bản vẽ này.
        /// </summary>
        public bool HasManualPlacement { get; private set; }

        /// <summary>
        /// Đã có tham chiếu vị trí: hoặc từ Shared Coordinates, hoặc do người dùng tự khai.
        /// </summary>
        public bool PlacementIsDefined => HasSharedCoordinates || HasManualPlacement;

        /// <summary>
        /// Khai tay toạ độ Nhà nước (m) của điểm gốc Revit và hướng Bắc (độ). Bỏ qua nếu
        /// toạ độ không phải số hữu hạn.
        /// </summary>
        public void ApplyManualPlacement(double eastingM, double northingM, double trueNorthDeg)
        {
            // Non-finite input returns before any field is written, so the earlier placement and
            // transform stay as they were.
            if (double.IsNaN(eastingM) || double.IsInfinity(eastingM)) return;
            if (double.IsNaN(northingM) || double.IsInfinity(northingM)) return;
            OriginEastingM  = eastingM;
            OriginNorthingM = northingM;

            AQGeoVN2000.PlacementMatrix m = AQGeoVN2000.BuildPlacementMatrix(trueNorthDeg);
            _eastPerX  = m.EastPerX;
            _northPerX = m.NorthPerX;
            _eastPerY  = m.EastPerY;
            _northPerY = m.NorthPerY;

            // The same closed-form 2×2 inverse as in ReadSharedCoordinates, which keeps
            // SurveyToModel consistent with ModelToSurvey.
            double det = _eastPerX * _northPerY - _eastPerY * _northPerX;
            _invEastPerE  =  _northPerY / det;
            _invEastPerN  = -_eastPerY  / det;
            _invNorthPerE = -_northPerX / det;
            _invNorthPerN =  _eastPerX  / det;
            _transformReady   = true;
            HasManualPlacement = true;
        }

        /// <summary>
        /// Lon0Deg starts as NaN and only becomes a number after a successful solve, or after code
        /// outside this class sets it.
        /// </summary>
        public bool   GridIsDefined => !double.IsNaN(Lon0Deg);

        // ---- Ma trận chiếu: 2 giá trị số mỗi chiều ----------------------------------
        //
        // Đọc lại toạ độ toàn cầu từ ProjectPosition tại gốc và tại hai điểm cách gốc 1 feet
        // theo X và Y, rồi đổi sang mét.
        private double _eastPerX, _northPerX;
        private double _eastPerY;       private double _northPerY;
        private double _invEastPerE;
        private double _invEastPerN;
        private double _invNorthPerE;
        private double _invNorthPerN;
        private bool   _transformReady;

        /// <summary>
        /// Độ lệch giữa Project North và Bắc lưới, tính bằng độ; NaN khi chưa có phép biến đổi.
        /// </summary>
        public double TrueNorthDeg
        {
            get
            {
                if (!_transformReady) return double.NaN;
                // This is the bearing of the model +Y axis measured from grid north, clockwise
                // positive. For example, if one model foot along Y moves 0.3048 m east and 0 m
                // north, then atan2(0.3048, 0) gives 90°.
                return Math.Atan2(_eastPerY, _northPerY) * AQGeoVN2000.RadToDeg;
            }
        }

        // ---- Đổi toạ độ ---------------------------------------------------------------

        /// <summary>Toạ độ Nhà nước của điểm (xFeet, yFeet) trong hệ bản vẽ Revit.</summary>
        public AQGeoVN2000.Grid ModelToSurvey(double xFeet, double yFeet)
        {
            var g = AQGeoVN2000.ModelToSurvey(xFeet, yFeet,
                OriginEastingM, OriginNorthingM,
                new AQGeoVN2000.PlacementMatrix
                {
                    EastPerX = _eastPerX, NorthPerX = _northPerX,
                    EastPerY = _eastPerY, NorthPerY = _northPerY,
                });
            return g;
        }

        /// <summary>Ngược lại: Nhà nước (m) → toạ độ Revit (feet).</summary>
        public void SurveyToModel(double eastingM, double northingM, out double xFeet, out double yFeet)
        {
            double dE = eastingM - OriginEastingM;
            double dN = northingM - OriginNorthingM;
            // Multiplying metre offsets by the inverse of a metres-per-foot matrix gives the
            // result in model feet.
            xFeet = dE * _invEastPerE + dN * _invEastPerN;
            yFeet = dE * _invNorthPerE + dN * _invNorthPerN;
        }

        /// <summary>Đổi toạ độ Nhà nước sang kinh vĩ WGS84.</summary>
        public AQGeoVN2000.LatLon SurveyToWgs84(AQGeoVN2000.Grid grid)
        {
            // The grid is unprojected in VN-2000 first, and only then shifted to WGS84.
            // Wgs84ToSurvey runs the same two steps in the opposite order.
            AQGeoVN2000.LatLon vn = AQGeoVN2000.Unproject(grid, Lon0Deg, K0, AQGeoVN2000.Wgs84);
            return AQGeoVN2000.Vn2000ToWgs84(vn, DatumDirection);
        }

        public AQGeoVN2000.Grid Wgs84ToSurvey(AQGeoVN2000.LatLon wgs)
        {
            AQGeoVN2000.LatLon vn = AQGeoVN2000.Wgs84ToVn2000(wgs, DatumDirection);
            return AQGeoVN2000.Project(vn, Lon0Deg, K0, AQGeoVN2000.Wgs84);
        }

        // ---- Chuẩn đoán hiển thị ----------------------------------------------------
        public List<string> Findings { get; } = new List<string>();

        // ---- Đọc -------------------------------------------------------------------

        public static AQGeoContext Read(Document doc)
        {
            // The order matters. SolveGridIfPossible reads HasSharedCoordinates and
            // SiteLatDeg/SiteLonDeg, which are only set by the two reads before it.
            var ctx = new AQGeoContext();
            ctx.ReadSharedCoordinates(doc);
            ctx.ReadSiteLocation(doc);
            ctx.SolveGridIfPossible();
            return ctx;
        }

        private void ReadSharedCoordinates(Document doc)
        {
            ProjectLocation pl = doc.ActiveProjectLocation;
            ProjectPosition p0 = pl.GetProjectPosition(XYZ.Zero);
            ProjectPosition px = pl.GetProjectPosition(new XYZ(1.0, 0, 0));
            ProjectPosition py = pl.GetProjectPosition(new XYZ(0, 1.0, 0));

            OriginEastingM   = p0.EastWest   * FeetToM;
            OriginNorthingM  = p0.NorthSouth * FeetToM;
            OriginElevationM = p0.Elevation  * FeetToM;

            // Each difference is the survey shift, in metres, caused by moving one foot along a
            // model axis. Because the step is exactly one foot, the four values are metres per
            // foot. The map is taken as linear, so the scale and rotation read here apply across
            // the whole drawing.
            _eastPerX  = (px.EastWest   - p0.EastWest)   * FeetToM;
            _eastPerY  = (py.EastWest   - p0.EastWest)   * FeetToM;
            _northPerX = (px.NorthSouth - p0.NorthSouth) * FeetToM;
            _northPerY = (py.NorthSouth - p0.NorthSouth) * FeetToM;

            // This inverts the 2×2 matrix so survey metres can be turned back into model feet. If
            // the determinant is near zero, the inverse fields stay zero and _transformReady stays
            // false. TrueNorthDeg then reports NaN.
            double det = _eastPerX * _northPerY - _eastPerY * _northPerX;
            if (Math.Abs(det) > 1e-12)
            {
                _invEastPerE  =  _northPerY / det;
                _invEastPerN  = -_eastPerY  / det;
                _invNorthPerE = -_northPerX / det;
                _invNorthPerN =  _eastPerX  / det;
                _transformReady = true;
            }

            // Gốc nằm trong vòng 1 m theo cả hai chiều thì coi như chưa thiết lập Shared Coordinates.
            HasSharedCoordinates = Math.Abs(OriginEastingM) > 1.0 || Math.Abs(OriginNorthingM) > 1.0;

            if (HasSharedCoordinates)
                Findings.Add(string.Format(CultureInfo.InvariantCulture,
                    "Shared Coordinates: gốc model ở E {0:N2} m, N {1:N2} m.",
                    OriginEastingM, OriginNorthingM));
            else
                Findings.Add("Shared Coordinates: chưa thiết lập — Survey Point vẫn trùng Internal Origin.");

            // This is read after the transform is built, so it is NaN when the determinant was too
            // small, and no rotation finding is added. Rotations of 0.01° or less are also not
            // reported.
            double rot = TrueNorthDeg;
            if (!double.IsNaN(rot) && Math.Abs(rot) > 0.01)
                Findings.Add(string.Format(CultureInfo.InvariantCulture,
                    "Project North lệch True North {0:F3}°, ảnh sẽ được xoay đúng bằng góc này.",
                    rot));
        }

        private void ReadSiteLocation(Document doc)
        {
            SiteLocation site = doc.SiteLocation;
            // Revit stores site latitude and longitude in radians, so both are turned into degrees
            // before the range test and before they reach the Findings text.
            double lat = site.Latitude  * 180.0 / Math.PI;
            double lon = site.Longitude * 180.0 / Math.PI;

            // Chỉ nhận vị trí nằm trong khung kinh vĩ của Việt Nam; ngoài khung đó gần như
            // chắc chắn là giá trị mặc định của template.
            if (lat > 8.0 && lat < 23.6 && lon > 102.0 && lon < 110.0)
            {
                SiteLatDeg = lat;
                SiteLonDeg = lon;
                Findings.Add(string.Format(CultureInfo.InvariantCulture,
                    "Location and Site: {0:F6}, {1:F6} — nằm trong lãnh thổ Việt Nam, dùng được để đối chiếu.",
                    lat, lon));
            }
            else
            {
                Findings.Add(string.Format(CultureInfo.InvariantCulture,
                    "Location and Site: {0:F4}, {1:F4} — ngoài Việt Nam, gần như chắc chắn là mặc định của template nên bỏ qua.",
                    lat, lon));
            }
        }

        private void SolveGridIfPossible()
        {
            // A meridian is only solved when both independent sources exist. Without either one,
            // Lon0Deg stays NaN and GridIsDefined stays false.
            if (!HasSharedCoordinates || !SiteLocationUsable)
            {
                Findings.Add("Chưa đủ hai nguồn độc lập để giải kinh tuyến trục — phải chọn hoặc nhập tay, và tự kiểm bằng ảnh xem trước.");
                return;
            }
            var origin = new AQGeoVN2000.Grid(OriginEastingM, OriginNorthingM);
            var site   = new AQGeoVN2000.LatLon(SiteLatDeg, SiteLonDeg);
            AQGeoVN2000.GridSolution sol = AQGeoVN2000.SolveGrid(origin, site);
            if (sol == null)
            {
                Findings.Add("Không giải được kinh tuyến trục từ hai nguồn — số liệu mâu thuẫn quá lớn.");
                return;
            }
            Lon0Deg        = sol.Lon0Deg;
            K0             = sol.K0;
            DatumDirection = sol.Direction;
            GridResidualM  = sol.ResidualM;
            MeridianIsStandard = sol.IsStandardMeridian;
            MeridianProvinces  = sol.Provinces;
            GridSource     = AQGeoSource.SiteLocation;

            // Số giải ra không trùng giá trị chuẩn nhưng gần một giá trị chuẩn đến mức không
            // thể lẫn thì chốt về giá trị chuẩn đó.
            if (!MeridianIsStandard && sol.NearestStandardIsUnambiguous)
            {
                // Only the meridian is replaced. K0, DatumDirection and GridResidualM keep the
                // solved values, and sol.SolvedLon0Deg still holds the raw number for the Findings
                // text.
                Lon0Deg            = sol.NearestStandardLon0Deg;
                MeridianIsStandard = true;
                // Lon0Deg has just changed, so the province list from the solver no longer matches
                // and must be looked up again for the snapped meridian.
                MeridianProvinces  = AQGeoVN2000.ProvincesFor(Lon0Deg);
                MeridianWasSnapped = true;
            }

            if (MeridianIsStandard)
            {
                Findings.Add(string.Format(CultureInfo.InvariantCulture,
                    "Giải ra kinh tuyến trục {0} — {1}. Đây là giá trị chuẩn của: {2}.",
                    AQGeoVN2000.FormatMeridian(Lon0Deg),
                    Math.Abs(K0 - AQGeoVN2000.K0Zone3) < 1e-9 ? "múi 3° (k0 = 0,9999)" : "múi 6° (k0 = 0,9996)",
                    MeridianProvinces));
            }
            else
            {
                Findings.Add(string.Format(CultureInfo.InvariantCulture,
                    "Giải ra kinh tuyến trục {0:F4}° — {1}. KHÔNG trùng giá trị nào trong Thông tư 24/2025, và cũng không đủ gần một giá trị chuẩn nào để chốt: gần nhất là {2} cách {3:N0} m, kề bên cách {4:N0} m. Phải khai tay.",
                    Lon0Deg,
                    Math.Abs(K0 - AQGeoVN2000.K0Zone3) < 1e-9 ? "múi 3° (k0 = 0,9999)" : "múi 6° (k0 = 0,9996)",
                    AQGeoVN2000.FormatMeridian(sol.NearestStandardLon0Deg),
                    sol.NearestStandardGapDeg * 111320.0 * Math.Cos(SiteLatDeg * AQGeoVN2000.DegToRad),
                    sol.RunnerUpGapDeg        * 111320.0 * Math.Cos(SiteLatDeg * AQGeoVN2000.DegToRad)));
            }
            if (MeridianWasSnapped)
            {
                Findings.Add(string.Format(CultureInfo.InvariantCulture,
                    "Số giải thô là {0:F4}°, cách giá trị chuẩn trên {1:N0} m; kinh tuyến trục chuẩn kề bên còn cách {2:N0} m, xa hơn {3:F1} lần nên không thể lẫn. Lệch này là do Location trỏ vào một thành phố chọn từ danh sách của Revit, không phải vị trí công trình.",
                    sol.SolvedLon0Deg,
                    sol.NearestStandardGapDeg * 111320.0 * Math.Cos(SiteLatDeg * AQGeoVN2000.DegToRad),
                    sol.RunnerUpGapDeg        * 111320.0 * Math.Cos(SiteLatDeg * AQGeoVN2000.DegToRad),
                    sol.RunnerUpGapDeg / sol.NearestStandardGapDeg));
            }

            Findings.Add(string.Format(CultureInfo.InvariantCulture,
                "Hai nguồn lệch nhau {0:N0} m. {1}",
                GridResidualM,
                MeridianWasSnapped
                    ? "Gần như toàn bộ là sai số của Location. Nó không đi vào file xuất ra: phép chiếu chỉ dùng kinh tuyến trục đã chốt ở trên cộng toạ độ chia sẻ."
                    : GridResidualM < 500.0
                        ? "Nhỏ hơn khoảng cách giữa hai kinh tuyến trục kề nhau (26 km) rất nhiều nên kết quả đáng tin."
                        : "Lớn bất thường — một trong hai nguồn của file này sai, hãy kiểm kỹ ảnh xem trước."));
        }
    }
}
