using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FenbeVel
{
    /// <summary>
    /// VN-2000 grid helpers: Transverse Mercator projection, datum shift, central-meridian lookup,
    /// model placement and map-tile maths.
    /// </summary>
    public static class AQGeoVN2000
    {
        public const double FalseEasting = 500000;
        public const double K0Zone3 = 0.9999;   // 3° zones
        public const double K0Zone6 = 0.9996;   // 6° zones
        private const double Deg = Math.PI / 180.0;
        public const double DegToRad = Math.PI / 180.0;
        public const double RadToDeg = 180.0 / Math.PI;

        // VN-2000 Bursa-Wolf 7-parameter transform.
        private const double Dx = -191.90441429, Dy = -39.30318279, Dz = -111.45032835;
        private const double ArcSecToRad = Math.PI / (180.0 * 3600.0);
        private const double Rx = -0.00928836 * ArcSecToRad;
        private const double Ry =  0.01975479 * ArcSecToRad;
        private const double Rz = -0.00427372 * ArcSecToRad;
        private const double Scale = 1 + 0.252906278e-6;

        /// <summary>Reference ellipsoids.</summary>
        public readonly struct Ellipsoid
        {
            public readonly double A, F;
            public Ellipsoid(double a, double f) { A = a; F = f; }
            public double E2 => F * (2 - F);
            public double B  => A * (1 - F); // semi-minor axis
        }

        public static readonly Ellipsoid Wgs84 = new Ellipsoid(6378137.0, 1.0 / 298.257223563);
        public static readonly Ellipsoid Clarke1866 = new Ellipsoid(6378206.4, 1.0 / 294.9786982138);

        /// <summary>Geographic coordinates in decimal degrees.</summary>
        public readonly struct LatLon
        {
            public readonly double LatDeg, LonDeg;
            public LatLon(double latDeg, double lonDeg) { LatDeg = latDeg; LonDeg = lonDeg; }
            public override string ToString() => FormattableString.Invariant($"{LatDeg:F6}, {LonDeg:F6}");
        }

        /// <summary>Grid easting/northing in metres.</summary>
        public readonly struct Grid
        {
            public readonly double Easting, Northing;
            public Grid(double easting, double northing) { Easting = easting; Northing = northing; }
            public override string ToString() => FormattableString.Invariant($"E {Easting:F2}, N {Northing:F2}");
        }

        /// <summary>
        /// Forward Transverse Mercator on the given ellipsoid.
        /// </summary>
        public static Grid Project(LatLon p, double lon0Deg, double k0, Ellipsoid ell)
        {
            // Here a holds the squared eccentricity, not the semi-major axis, and bSq the second
            // eccentricity squared, e²/(1−e²).
            double a = ell.E2, bSq = a / (1 - a);
            // The longitude difference is wrapped into [-180, 180] so a site and meridian on
            // either side of the antimeridian stay close.
            double phi = p.LatDeg * Deg, dLon = NormaliseLonDeg(p.LonDeg - lon0Deg) * Deg;
            double sinPhi = Math.Sin(phi), cosPhi = Math.Cos(phi), tanPhi = Math.Tan(phi);
            double radNormal = ell.A / Math.Sqrt(1 - a * sinPhi * sinPhi);
            double tanSq = tanPhi * tanPhi;
            double cSq = bSq * cosPhi * cosPhi;
            double dLambda = dLon * cosPhi;
            double meridional = MeridionalArc(phi, ell);

            double lamSq = dLambda * dLambda;
            double dl3 = lamSq * dLambda;
            double dl4 = dl3 * dLambda;
            double dl5 = dl4 * dLambda;
            double dl6 = dl5 * dLambda;

            double easting = k0 * radNormal * (dLambda
                            + (1 - tanSq + cSq) * dl3 / 6.0
                            + (5 - 18 * tanSq + tanSq * tanSq + 72 * cSq - 58 * bSq) * dl5 / 120.0);

            double northing = k0 * (meridional + radNormal * tanPhi * (lamSq / 2.0
                            + (5 - tanSq + 9 * cSq + 4 * cSq * cSq) * dl4 / 24.0
                            + (61 - 58 * tanSq + tanSq * tanSq + 600 * cSq - 330 * bSq) * dl6 / 720.0));

            // Only the easting gets the false easting; northing is measured from the equator with
            // no offset.
            return new Grid(easting + FalseEasting, northing);
        }

        public static LatLon Unproject(Grid g, double lon0Deg, double k0, Ellipsoid ell)
        {
            double a = ell.E2, bSq = a / (1 - a);
            double n = (1 - Math.Sqrt(1 - a)) / (1 + Math.Sqrt(1 - a));
            double x = g.Easting - FalseEasting;
            // Footprint latitude: the northing is divided by k0 and by the first term of the
            // meridional arc to give the rectifying latitude.
            double m = g.Northing / k0 / (ell.A * (1 - a / 4 - 3 * a * a / 64 - 5 * a * a * a / 256));

            double n2 = n * n, n3 = n2 * n, n4 = n3 * n;
            double phi1 = m
                        + (3 * n / 2   - 27 * n3 / 32)          * Math.Sin(2 * m)
                        + (21 * n2 / 16 - 55 * n4 / 32)         * Math.Sin(4 * m)
                        + (151 * n3 / 96)                       * Math.Sin(6 * m)
                        + (1097 * n4 / 512)                     * Math.Sin(8 * m);

            double sinPhi = Math.Sin(phi1), cosPhi = Math.Cos(phi1), tanPhi = Math.Tan(phi1);
            double cSq = bSq * cosPhi * cosPhi, tanSq = tanPhi * tanPhi;
            double N = ell.A / Math.Sqrt(1 - a * sinPhi * sinPhi);
            double R = ell.A * (1 - a) / Math.Pow(1 - a * sinPhi * sinPhi, 1.5);
            // The Unproject series lose accuracy as d grows, so results degrade far from the
            // central meridian.
            double d = x / (N * k0);
            double d2 = d * d, d3 = d2 * d, d4 = d3 * d, d5 = d4 * d, d6 = d5 * d;

            double phi = phi1 - N * tanPhi / R * (
                         d2 / 2.0
                       - (5 + 3 * tanSq + 10 * cSq - 4 * cSq * cSq - 9 * bSq) * d4 / 24.0
                       + (61 + 90 * tanSq + 298 * cSq + 45 * tanSq * tanSq - 252 * bSq - 3 * cSq * cSq) * d6 / 720.0);

            double lon = (d
                        - (1 + 2 * tanSq + cSq) * d3 / 6.0
                        + (5 - 2 * cSq + 28 * tanSq - 3 * cSq * cSq + 8 * bSq + 24 * tanSq * tanSq) * d5 / 120.0) / cosPhi;

            // Longitude is added back to the given meridian and is not wrapped, so it can fall
            // outside ±180.
            return new LatLon(phi / Deg, lon0Deg + lon / Deg);
        }

        /// <summary>Standard meridian → provinces that use it.</summary>
        private static readonly Dictionary<double, string> MeridianProvinces = new Dictionary<double, string>
        {
            { 103.00,   "Điện Biên" },
            { 104.00,   "Sơn La" },
            { 104.50,   "Cà Mau" },
            { 104.75,   "An Giang, Lai Châu, Lào Cai, Nghệ An, Phú Thọ" },
            { 105.00,   "Đồng Tháp, Ninh Bình, Thanh Hoá, TP. Cần Thơ, TP. Hà Nội" },
            { 105.50,   "Hà Tĩnh, Hưng Yên, Vĩnh Long" },
            { 105.75,   "Cao Bằng, Tây Ninh, TP. Hải Phòng, TP. Hồ Chí Minh" },
            { 106.00,   "Quảng Trị, Tuyên Quang" },
            { 106.25,   "không còn tỉnh nào dùng (trước 7/2025: Bình Phước)" },
            { 106.50,   "Thái Nguyên" },
            { 107.00,   "Bắc Ninh, TP. Huế" },
            { 107.25,   "Lạng Sơn" },
            { 107.50,   "không còn tỉnh nào dùng (trước 7/2025: Kon Tum)" },
            { 107.75,   "Đồng Nai, Lâm Đồng, Quảng Ninh, TP. Đà Nẵng" },
            { 108.00,   "Quảng Ngãi" },
            { 108.25,   "Gia Lai, Khánh Hoà" },
            { 108.50,   "Đắk Lắk" }
        };

        /// <summary>All standard central meridians, ascending.</summary>
        public static IReadOnlyList<double> StandardCentralMeridians { get; } =
            MeridianProvinces.Keys.OrderBy(v => v).ToList();

        public static string? ProvincesFor(double lon0Deg)
        {
            foreach (var kv in MeridianProvinces)
                if (Math.Abs(kv.Key - lon0Deg) < 1e-6) return kv.Value;
            return null;
        }

        /// <summary>"107°45'" for a given central meridian.</summary>
        public static string FormatMeridian(double lon0Deg)
        {
            int d = (int)Math.Floor(lon0Deg);
            int m = (int)Math.Round((lon0Deg - d) * 60);
            // Rounding minutes can reach 60, as with 104.9999 → 104°60'; that carries into the
            // next degree as 105°00'.
            if (m == 60) { d += 1; m = 0; }
            return FormattableString.Invariant($"{d}°{m:D2}'");
        }

        /// <summary>
        /// Parse free-form text into a Vietnam-sane lat/lon. Understands any mix of
        ///  - decimal degrees      10.725806, 106.711730
        ///  - DMS                  10°43'32.9"N, 106°42'42.2"E
        ///  - hemisphere letters   N/S mark a latitude, E/W a longitude; S and W negate
        /// Order-independent: if the hemisphere letters say the pair came as lon/lat, it is
        /// swapped back. Returns false rather than guessing when the result is not Vietnam.
        /// </summary>
        public static bool TryParseLatLon(string text, out LatLon p)
        {
            p = default;
            // An empty or whitespace-only text fails at once and leaves p at its default.
            if (string.IsNullOrWhiteSpace(text)) return false;

            // Walk the string, pulling out numbers and any hemisphere letters in order.
            // Each number keeps the hemisphere letter that came immediately AFTER it (standard reading:
            // "10°43'32.9" N" — N belongs to that latitude).
            var values = new List<double>();
            var axisIsLat = new List<bool?>();
            var parts = new List<double>();
            bool? pendingAxis = null;

            void CommitPart()
            {
                if (parts.Count == 0) return;
                double v = 0; double div = 1;
                // Parts add as degrees, minutes, seconds: 10, 43, 32.9 gives 10 + 43/60 +
                // 32.9/3600 ≈ 10.725806.
                foreach (var part in parts) { v += part / div; div *= 60; }
                values.Add(v); axisIsLat.Add(pendingAxis);
                parts.Clear(); pendingAxis = null;
            }

            int i = 0;
            while (i < text.Length)
            {
                char ch = text[i];
                if (char.IsDigit(ch) || ch == '.' || ch == '-' || ch == '+')
                {
                    int start = i;
                    while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.' || text[i] == '-' || text[i] == '+')) i++;
                    if (!double.TryParse(text.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return false;

                    // A value of 60 or more, or a fourth part, cannot continue a DMS triple: start a new value.
                    if (parts.Count > 0 && (Math.Abs(v) >= 60 || parts.Count >= 3)) CommitPart();
                    parts.Add(v);
                }
                else
                {
                    char up = char.ToUpperInvariant(ch);
                    switch (up)
                    {
                        case 'N': pendingAxis = true;  CommitPart(); break;
                        // S negates the value just committed, the one written before the letter,
                        // so "10 S" gives -10; a leading S with nothing committed yet is ignored.
                        case 'S': pendingAxis = true;  CommitPart(); if (values.Count > 0) values[values.Count - 1] = -values[values.Count - 1]; break;
                        case 'E': pendingAxis = false; CommitPart(); break;
                        case 'W': pendingAxis = false; CommitPart(); if (values.Count > 0) values[values.Count - 1] = -values[values.Count - 1]; break;
                        case ',': case ';': CommitPart(); break;
                        default:
                            // Any character other than degree, minute, second marks, quote marks
                            // or whitespace rejects the whole text instead of being skipped.
                            if (ch != '°' && ch != '\'' && ch != '"' && ch != '′' && ch != '″' && ch != '’' && ch != '‘' && ch != '”' && ch != '“' && !char.IsWhiteSpace(ch)) return false;
                            break;
                    }
                    i++;
                }
            }
            CommitPart();

            // Exactly one latitude and one longitude are required; one value or three values fail.
            if (values.Count != 2) return false;

            double lat = values[0], lon = values[1];
            // Swaps only on a letter that contradicts the position; pairs with no letters are read
            // as lat, lon and left to the range check below.
            if (axisIsLat[0] == false || axisIsLat[1] == true) { lat = values[1]; lon = values[0]; }

            // Vietnam sanity check — rejects both swapped order and obvious garbage.
            if (lat < 7 || lat > 24.5) return false;
            if (lon < 101 || lon > 110.5) return false;

            p = new LatLon(lat, lon);
            return true;
        }

        /// <summary>
        /// WGS-84 -> VN-2000 via Bursa-Wolf 7-param (forward), or with the parameters applied the other way (inverted).
        /// </summary>
        public enum DatumDirection { Forward, Inverted }

        public static LatLon Wgs84ToVn2000(LatLon p, DatumDirection direction)
        {
            var ecef = GeodeticToEcef(p, Wgs84);
            var moved = direction == DatumDirection.Forward ? BursaWolf(ecef, +1) : BursaWolf(ecef, -1);
            return EcefToGeodetic(moved, Wgs84);
        }

        public static LatLon Vn2000ToWgs84(LatLon p, DatumDirection direction)
        {
            var ecef = GeodeticToEcef(p, Wgs84);
            var moved = direction == DatumDirection.Forward ? BursaWolf(ecef, -1) : BursaWolf(ecef, +1);
            return EcefToGeodetic(moved, Wgs84);
        }

        private readonly struct Ecef { public readonly double X, Y, Z; public Ecef(double x, double y, double z) { X = x; Y = y; Z = z; } }

        private static Ecef BursaWolf(Ecef p, int sign)
        {
            // The inverse direction divides by the scale and negates rotations and shifts, which
            // undoes the forward transform only to first order in the small rotations.
            double s  = sign > 0 ? Scale : 1.0 / Scale;
            double rx = sign * Rx, ry = sign * Ry, rz = sign * Rz;
            double tx = sign * Dx, ty = sign * Dy, tz = sign * Dz;
            // Small-angle rotation matrix: products of rotations are dropped, which holds because
            // each angle is a fraction of an arc-second.
            double x = tx + s * (       p.X - rz * p.Y + ry * p.Z);
            double y = ty + s * ( rz * p.X +        p.Y - rx * p.Z);
            double z = tz + s * (-ry * p.X + rx * p.Y +        p.Z);
            return new Ecef(x, y, z);
        }

        private static Ecef GeodeticToEcef(LatLon p, Ellipsoid ell)
        {
            double lat = p.LatDeg * Deg, lon = p.LonDeg * Deg;
            double sinLat = Math.Sin(lat);
            double n = ell.A / Math.Sqrt(1 - ell.E2 * sinLat * sinLat);
            return new Ecef(n * Math.Cos(lat) * Math.Cos(lon),
                            n * Math.Cos(lat) * Math.Sin(lon),
                            n * (1 - ell.E2) * sinLat);
        }

        private static LatLon EcefToGeodetic(Ecef p, Ellipsoid ell)
        {
            double e2 = ell.E2;
            double lon = Math.Atan2(p.Y, p.X);
            double r = Math.Sqrt(p.X * p.X + p.Y * p.Y);
            // The starting latitude assumes height zero; five fixed-point steps then refine it
            // without testing for convergence.
            double lat = Math.Atan2(p.Z, r * (1 - e2));
            for (int iter = 0; iter < 5; iter++)
            {
                double sinLat = Math.Sin(lat);
                double n = ell.A / Math.Sqrt(1 - e2 * sinLat * sinLat);
                lat = Math.Atan2(p.Z + e2 * n * sinLat, r);
            }
            return new LatLon(lat / Deg, lon / Deg);
        }

        private static double MeridionalArc(double phi, Ellipsoid ell)
        {
            double a = ell.E2, a2 = a * a, a3 = a2 * a;
            return ell.A * ((1 - a / 4 - 3 * a2 / 64 - 5 * a3 / 256) * phi
                          - (3 * a / 8 + 3 * a2 / 32 + 45 * a3 / 1024) * Math.Sin(2 * phi)
                          + (           15 * a2 / 256 + 45 * a3 / 1024) * Math.Sin(4 * phi)
                          - (                           35 * a3 / 3072) * Math.Sin(6 * phi));
        }

        private static double NormaliseLonDeg(double lonDeg)
        {
            while (lonDeg > 180) lonDeg -= 360;
            while (lonDeg < -180) lonDeg += 360;
            return lonDeg;
        }

        public sealed class GridSolution
        {
            /// <summary>Central meridian actually solved for.</summary>
            public double Lon0Deg;
            /// <summary>Scale factor the solve pinned down.</summary>
            public double K0;
            /// <summary>Which way the WGS-84 → VN-2000 datum rotation was applied.</summary>
            public DatumDirection Direction;
            /// <summary>Distance (m) between the projection of the found central meridian and the given grid point.</summary>
            public double ResidualM;
            /// <summary>True when the solved meridian lands within one arc-second of one of the standard meridians.</summary>
            public bool IsStandardMeridian;
            /// <summary>Names the provinces that use a standard meridian; null for custom ones.</summary>
            public string? Provinces;
            /// <summary>The meridian the solve actually produced, BEFORE snapping.</summary>
            public double SolvedLon0Deg;
            /// <summary>Closest standard meridian overall.</summary>
            public double NearestStandardLon0Deg;
            public double NearestStandardGapDeg;
            /// <summary>Gap to the NEXT closest standard meridian — a narrow lead is a warning.</summary>
            public double RunnerUpGapDeg;
            /// <summary>True when the residual is under 5 m.</summary>
            public bool LooksTrustworthy => ResidualM < 5.0;
            /// <summary>
            /// Unambiguous when the runner-up is more than twice as far as the nearest, as with
            /// gaps of 0.01° and 0.24°.
            /// </summary>
            public bool NearestStandardIsUnambiguous => NearestStandardGapDeg * 2.0 < RunnerUpGapDeg;
        }

        /// <param name="vn2000">Grid coordinates taken from the model, in metres.</param>
        /// <param name="wgs84">Geographic coordinates the user supplied for the same survey point.</param>
        /// <returns>The solution with the smallest residual across all four (k0 × datum direction) combinations, or null.</returns>
        public static GridSolution? SolveGrid(Grid vn2000, LatLon wgs84)
        {
            GridSolution? best = null;

            foreach (double k0 in new[] { K0Zone3, K0Zone6 })
            {
                foreach (DatumDirection dir in new[] { DatumDirection.Forward, DatumDirection.Inverted })
                {
                    // Put the WGS-84 point in VN-2000 terms before solving for lon0.
                    LatLon vn = Wgs84ToVn2000(wgs84, dir);
                    // A NaN here means no meridian within the bracket matches the easting for this
                    // k0 and direction, so the pair is skipped.
                    double lon0 = SolveLon0(vn, vn2000.Easting, k0);
                    if (double.IsNaN(lon0)) continue;

                    Grid proj = Project(vn, lon0, k0, Wgs84);
                    double dx = proj.Easting - vn2000.Easting, dy = proj.Northing - vn2000.Northing;
                    double residual = Math.Sqrt(dx * dx + dy * dy);

                    // Written as !(residual >= best) so a NaN residual still replaces the current
                    // best; a tie also replaces it, so the later combination wins on equal
                    // residuals.
                    if (best == null || !(residual >= best.ResidualM))
                    {
                        var snapped = SnapToStandard(lon0);
                        NearestStandard(lon0, out double nearest, out double gap, out double lead);
                        best = new GridSolution
                        {
                            Lon0Deg = double.IsNaN(snapped) ? lon0 : snapped,
                            K0 = k0,
                            Direction = dir,
                            ResidualM = residual,
                            IsStandardMeridian = !double.IsNaN(snapped),
                            Provinces = double.IsNaN(snapped) ? null : ProvincesFor(snapped),
                            SolvedLon0Deg = lon0,
                            NearestStandardLon0Deg = nearest,
                            NearestStandardGapDeg = gap,
                            RunnerUpGapDeg = lead
                        };
                    }
                }
            }
            return best;
        }

        /// <summary>Eastings are monotonic in lon0 for fixed lat/k0, so bisection converges reliably.</summary>
        private static double SolveLon0(LatLon local, double targetEasting, double k0)
        {
            // The bracket is ±4° around the site's longitude, so a meridian further than 4° from
            // the site is never found and the solve returns NaN for that combination.
            double lo = local.LonDeg - 4, hi = local.LonDeg + 4; // bracket: ±4° around the site's longitude
            double fLo = Project(local, lo, k0, Wgs84).Easting - targetEasting;
            double fHi = Project(local, hi, k0, Wgs84).Easting - targetEasting;
            // Both ends on the same side of the target means no sign change, so no root can be
            // bracketed; the caller skips this k0/direction pair.
            if (fLo * fHi > 0) return double.NaN; // no root inside the bracket

            // 80 halvings of an 8° bracket leave about 8 / 2^80 degrees, well below double
            // precision, so the loop always runs its full count.
            for (int i = 0; i < 80; i++)
            {
                double mid = 0.5 * (lo + hi);
                double fMid = Project(local, mid, k0, Wgs84).Easting - targetEasting;
                // Keeps the half whose ends still differ in sign; a zero at mid counts as the
                // lower half through the <= test.
                if (fLo * fMid <= 0) { hi = mid; fHi = fMid; } else { lo = mid; fLo = fMid; }
            }
            return 0.5 * (lo + hi);
        }

        // ---------------------------------------------------------------------
        // Placement (true-north orientation)
        // ---------------------------------------------------------------------

        /// <summary>
        /// Row-major 2x2: [dE, dN] = dot(xFeet, yFeet) × matrix. Built by <see cref="BuildPlacementMatrix"/>
        /// as a pure rotation with a feet-to-metres scale.
        /// </summary>
        public struct PlacementMatrix
        {
            public double EastPerX, NorthPerX, EastPerY, NorthPerY;
            /// <summary>
            /// Reads the angle back from the Y column: for a matrix from BuildPlacementMatrix(30)
            /// it returns 30, since the 0.3048 scale cancels inside Atan2.
            /// </summary>
            public double TrueNorthDeg => Math.Atan2(EastPerY, NorthPerY) * 180.0 / Math.PI;
        }

        public static PlacementMatrix BuildPlacementMatrix(double trueNorthDeg)
        {
            // A NaN true-north angle is treated as 0°, giving an unrotated matrix.
            double rad   = (double.IsNaN(trueNorthDeg) ? 0.0 : trueNorthDeg) * Math.PI / 180.0;
            double cosT  = Math.Cos(rad), sinT = Math.Sin(rad);
            const double feetToMetres = 0.3048;
            return new PlacementMatrix
            {
                EastPerX  = feetToMetres *  cosT,
                NorthPerX = feetToMetres * -sinT,
                EastPerY  = feetToMetres *  sinT,
                NorthPerY = feetToMetres *  cosT
            };
        }

        /// <summary>
        /// Solve the model→survey origin from ONE known anchor: a surveyed spot (lat/lon) and its model coordinate,
        /// plus the site's True Project North. Gives the grid easting/northing of model (0,0); returns false
        /// (outputs NaN) when the inputs are unusable.
        /// </summary>
        public static bool SolveOriginFromAnchor(LatLon at, double xFeet, double yFeet, double trueNorthDeg,
            DatumDirection dir, out double lon0Deg, out double originEastingM, out double originNorthingM)
        {
            lon0Deg = double.NaN;
            originEastingM = double.NaN;
            originNorthingM = double.NaN;

            if (double.IsNaN(at.LatDeg) || double.IsNaN(at.LonDeg)) return false;
            if (double.IsNaN(xFeet) || double.IsNaN(yFeet)) return false;

            lon0Deg = at.LonDeg;
            var vnAtAnchor = Wgs84ToVn2000(at, dir);
            // Projected with scale 1.0 and with the anchor's own longitude as the meridian, so the
            // anchor's easting comes out as exactly the 500000 false easting.
            Grid omProjected = Project(vnAtAnchor, lon0Deg, 1.0, Wgs84);

            var m = BuildPlacementMatrix(trueNorthDeg);
            // The origin is the anchor's grid point minus the rotated, feet-to-metres model
            // offset, so ModelToSurvey at the anchor gives back the anchor's grid point.
            originEastingM  = omProjected.Easting  - (xFeet * m.EastPerX  + yFeet * m.EastPerY);
            originNorthingM = omProjected.Northing - (xFeet * m.NorthPerX + yFeet * m.NorthPerY);
            return true;
        }

        /// <summary>Apply the affine: surveyEN = origin + dot(model, matrix). No rotation assumptions.</summary>
        public static Grid ModelToSurvey(double xFeet, double yFeet, double originEastingM, double originNorthingM,
            PlacementMatrix m) => new Grid(
            originEastingM  + xFeet * m.EastPerX  + yFeet * m.EastPerY,
            originNorthingM + xFeet * m.NorthPerX + yFeet * m.NorthPerY);

        /// <summary>
        /// Snap to the nearest standard central meridian if the bisection-derived lon0 is within
        /// 1 arc-second of it. Returns NaN when the solved meridian does not land on a standard one.
        /// </summary>
        private static double SnapToStandard(double lon0Deg)
        {
            foreach (double s in StandardCentralMeridians)
                if (Math.Abs(s - lon0Deg) <= (1.0 / 3600.0)) return s;
            return double.NaN;
        }

        /// <summary>Closest standard meridian, its gap and the gap to the runner-up.</summary>
        private static void NearestStandard(double lon0Deg, out double nearest, out double nearestGap, out double runnerUpGap)
        {
            nearest = double.NaN; nearestGap = double.MaxValue; runnerUpGap = double.MaxValue;
            foreach (double s in StandardCentralMeridians)
            {
                double g = Math.Abs(s - lon0Deg);
                // The former nearest is pushed down to runner-up before being replaced, so both
                // gaps stay correct whatever the table order.
                if (g < nearestGap) { runnerUpGap = nearestGap; nearestGap = g; nearest = s; }
                else if (g < runnerUpGap) runnerUpGap = g;
            }
        }

        /// <summary>OSM/Slippy-map ground resolution in metres/pixel at a given zoom and latitude.</summary>
        public static double TileResolution(int zoom, double latDeg)
            => 156543.03392804097 * Math.Cos(latDeg * Deg) / Math.Pow(2, zoom);

        /// <summary>Continuous Slippy-map tile coordinates (fractional) for a WGS-84 position.</summary>
        public static void LatLonToTile(LatLon p, int zoom, out double tileX, out double tileY)
        {
            double n = Math.Pow(2, zoom);
            double latRad = p.LatDeg * Deg;
            tileX = (p.LonDeg + 180.0) / 360.0 * n;
            // Latitudes at or beyond about ±85.05° fall outside tile rows 0..n; at ±90 the tangent
            // overflows.
            tileY = (1.0 - Math.Log(Math.Tan(latRad) + 1.0 / Math.Cos(latRad)) / Math.PI) / 2.0 * n;
        }

        /// <summary>Inverse of <see cref="LatLonToTile"/>.</summary>
        public static LatLon TileToLatLon(double tileX, double tileY, int zoom)
        {
            double n = Math.Pow(2, zoom);
            double lon = tileX / n * 360.0 - 180.0;
            // Exact inverse of the Mercator row formula above; tileY = n/2 gives latitude 0.
            double lat = Math.Atan(Math.Sinh(Math.PI * (1.0 - 2.0 * tileY / n))) / Deg;
            return new LatLon(lat, lon);
        }
    }
}
