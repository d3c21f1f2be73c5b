/*
 * Sets the project's Site Location to a requested latitude and longitude in degrees and reports
 * the values before and after. Execute checks the input, records the old location, writes the new
 * one in a transaction, then reads doc.SiteLocation again to work out the distance moved and
 * decide Success. Every early exit leaves Success and Committed false, with a message in Messages.
 * A commit whose read-back differs from the request leaves Committed true and Success false.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    public sealed class EarthKmzLocationRequest
    {
        public double LatDeg { get; set; } = double.NaN;
        public double LonDeg { get; set; } = double.NaN;
    }

    public sealed class EarthKmzLocationResult
    {
        public bool Success { get; set; }
        public bool Committed { get; set; }
        public string OldPlaceName { get; set; }
        public double MovedM { get; set; }
        public double OldTimeZone { get; set; } = double.NaN;
        public double NewTimeZone { get; set; } = double.NaN;
        public double OldLatDeg { get; set; } = double.NaN;
        public double OldLonDeg { get; set; } = double.NaN;
        public double NewLatDeg { get; set; } = double.NaN;
        public double NewLonDeg { get; set; } = double.NaN;
        public List<string> Messages { get; } = new List<string>();
    }

    /// <summary>
    /// Writes the project's Site Location (latitude/longitude) and reads it
    /// back to confirm the write.
    /// </summary>
    public sealed class EarthKmzLocationWriter
    {
        private const double DegToRad = Math.PI / 180.0;
        private const double RadToDeg = 180.0 / Math.PI;

        public EarthKmzLocationResult Execute(Document doc, EarthKmzLocationRequest request)
        {
            EarthKmzLocationResult r = new EarthKmzLocationResult();
            if (doc == null || request == null)
            {
                r.Messages.Add("Thiếu tài liệu hoặc dữ liệu đầu vào.");
                return r;
            }
            // Rejects NaN and anything beyond ±90 latitude or ±180 longitude; infinities fail the
            // range test, while exactly 90 or 180 pass.
            if (double.IsNaN(request.LatDeg) || double.IsNaN(request.LonDeg)
                || Math.Abs(request.LatDeg) > 90.0 || Math.Abs(request.LonDeg) > 180.0)
            {
                r.Messages.Add("Cặp lat/lon không hợp lệ.");
                return r;
            }

            SiteLocation loc = doc.SiteLocation;
            if (loc == null)
            {
                r.Messages.Add("File không có Site Location để ghi.");
                return r;
            }

            // Revit keeps latitude and longitude in radians. They are converted to degrees and
            // captured before the write so MovedM can compare old with new.
            r.OldLatDeg = loc.Latitude * RadToDeg;
            r.OldLonDeg = loc.Longitude * RadToDeg;
            r.OldPlaceName = loc.PlaceName;
            r.OldTimeZone = loc.TimeZone;

            Autodesk.Revit.DB.SiteLocation newLoc;
            using (Transaction trans = new Transaction(doc, "FenbeVel - Ghi Location"))
            {
                // If a setter throws, the transaction is rolled back and the method returns before
                // Committed is set.
                trans.Start();
                try
                {
                    loc.Latitude = request.LatDeg * DegToRad;
                    loc.Longitude = request.LonDeg * DegToRad;
                    // Fixed at UTC+7.
                    loc.TimeZone = 7.0;
                }
                catch (Exception e)
                {
                    trans.RollBack();
                    r.Messages.Add("Revit từ chối ghi Location: " + e.Message);
                    return r;
                }
                trans.Commit();
                r.Committed = true;
            }

            // Reads the location back from the document after commit, so the check below sees what
            // Revit stored rather than what was assigned.
            newLoc = doc.SiteLocation;
            r.NewLatDeg = newLoc.Latitude * RadToDeg;
            r.NewLonDeg = newLoc.Longitude * RadToDeg;
            r.NewTimeZone = newLoc.TimeZone;
            r.MovedM = MetresBetween(r.OldLatDeg, r.OldLonDeg, r.NewLatDeg, r.NewLonDeg);
            // A tolerance of 1e-6 degrees is about 0.11 m of latitude (1e-6 × 111132).
            r.Success = Math.Abs(r.NewLatDeg - request.LatDeg) < 1e-6
                && Math.Abs(r.NewLonDeg - request.LonDeg) < 1e-6;
            if (!r.Success)
                r.Messages.Add("Ghi xong nhưng đọc lại không khớp. Ctrl+Z và kiểm tra bằng Manage - Location.");

            return r;
        }

        /// <summary>
        /// Flat approximation: 111132 m per degree of latitude, with longitude scaled by the cosine
        /// of the first latitude. Example: 0.001° of longitude at latitude 21° gives 111.132 × cos
        /// 21° ≈ 103.7 m. Returns NaN only when the first point is NaN.
        /// </summary>
        private static double MetresBetween(double lat1, double lon1, double lat2, double lon2)
        {
            if (double.IsNaN(lat1) || double.IsNaN(lon1))
                return double.NaN;
            double dLat = (lat2 - lat1) * 111132.0;
            double dLon = (lon2 - lon1) * 111132.0 * Math.Cos(lat1 * DegToRad);
            return Math.Sqrt(dLat * dLat + dLon * dLon);
        }
    }
}
