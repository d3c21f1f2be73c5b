/*
 * Sets the shared easting and northing at the Survey Point while keeping its elevation and angle
 * to true north, and reports what changed. Execute checks the document, the numbers and that a
 * shared BasePoint exists, and records the old shared values. In one transaction it then unpins
 * the point if needed, moves the project position, regenerates and checks that the point itself
 * stayed put. After commit it reads the point's shared position back and compares it with the
 * request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    public sealed class EarthKmzSurveyPointRequest
    {
        public double EastingM { get; set; }
        public double NorthingM { get; set; }
    }

    public sealed class EarthKmzSurveyPointResult
    {
        public bool Success { get; set; }
        public bool Committed { get; set; }

        public double OldEastingM { get; set; }
        public double OldNorthingM { get; set; }
        public double NewEastingM { get; set; }
        public double NewNorthingM { get; set; }
        public double ElevationM { get; set; }
        public double AngleToTrueNorthDeg { get; set; }

        /// <summary>
        /// Whether the Survey Point was pinned before the write.
        /// </summary>
        public bool WasPinned { get; set; }

        /// <summary>
        /// Distance in metres the Survey Point moved during the write; set when
        /// the write was rolled back because of it.
        /// </summary>
        public double SurveyPointStrayedM { get; set; }

        public int LinkedModelCount { get; set; }

        public List<string> Messages { get; } = new List<string>();
    }

    /// <summary>
    /// Writes what Manage then Coordinates then Specify Coordinates at Point
    /// writes, nothing more.
    /// </summary>
    public sealed class EarthKmzSurveyPointWriter
    {
        private const double FeetToM = 0.3048;

        public EarthKmzSurveyPointResult Execute(Document doc, EarthKmzSurveyPointRequest request)
        {
            // Null arguments throw. Every other guard below instead returns a result with a
            // message, Success false and Committed false.
            if (doc == null) throw new ArgumentNullException("doc");
            if (request == null) throw new ArgumentNullException("request");

            EarthKmzSurveyPointResult result = new EarthKmzSurveyPointResult();

            // A family document has no shared position.
            if (doc.IsFamilyDocument)
            {
                result.Messages.Add("Family document không có Shared Coordinates.");
                return result;
            }

            // IsUsable rejects NaN and both infinities, before any transaction is opened.
            if (!IsUsable(request.EastingM) || !IsUsable(request.NorthingM))
            {
                result.Messages.Add("Toạ độ không phải số hữu hạn nên không ghi.");
                return result;
            }

            // The first BasePoint with IsShared true is taken as the Survey Point.
            BasePoint survey = new FilteredElementCollector(doc)
                .OfClass(typeof(BasePoint))
                .Cast<BasePoint>()
                .FirstOrDefault(bp => bp.IsShared);
            if (survey == null)
            {
                result.Messages.Add("Không tìm thấy Survey Point trong file.");
                return result;
            }

            ProjectLocation pl = doc.ActiveProjectLocation;
            XYZ sharedPosition = survey.Position;

            // ProjectPosition is in feet and radians. Elevation and angle are kept for the target
            // below, so only easting and northing change.
            ProjectPosition before = pl.GetProjectPosition(sharedPosition);
            result.OldEastingM = before.EastWest * FeetToM;
            result.OldNorthingM = before.NorthSouth * FeetToM;
            result.ElevationM = before.Elevation * FeetToM;
            result.AngleToTrueNorthDeg = before.Angle * 180.0 / Math.PI;

            // Reported only; the count does not affect what is written.
            result.LinkedModelCount = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance))
                .GetElementCount();

            result.WasPinned = survey.Pinned;

            // One transaction, unpinned-and-regenerated inside it, so a failure
            // halfway through is rolled back.
            using (Transaction t = new Transaction(doc, "FenbeVel - Set Survey Point coordinates"))
            {
                t.Start();
                try
                {
                    if (result.WasPinned)
                        survey.Pinned = false;

                    // Metres go back to feet, e.g. 500000 m / 0.3048 ≈ 1,640,419.95 ft.
                    ProjectPosition target = new ProjectPosition(
                        request.EastingM / FeetToM,
                        request.NorthingM / FeetToM,
                        before.Elevation,
                        before.Angle);

                    // The position is set at the Survey Point's internal position captured before
                    // the write. Regenerate makes the re-read below see the result.
                    pl.SetProjectPosition(sharedPosition, target);
                    doc.Regenerate();

                    // Re-read the element and require it to still be where it was
                    // before committing; otherwise the transaction is rolled back.
                    BasePoint refreshed = doc.GetElement(survey.Id) as BasePoint;
                    if (refreshed == null)
                    {
                        t.RollBack();
                        result.Messages.Add("Chưa ghi gì vào file. Sau khi ghi thử, " +
                            "tool không đọc lại được Survey Point nên không kiểm được " +
                            "nó có bị kéo đi hay không, và đã huỷ lệnh ghi.");
                        result.Messages.Add("Đóng rồi mở lại tool, nếu vẫn vậy thì nhập tay ở " +
                            "Manage → Coordinates → Specify Coordinates at Point.");
                        return result;
                    }

                    // Internal position before versus after, in metres. Anything over 1 mm means
                    // Revit moved the point instead of the coordinate system, so the transaction
                    // is rolled back and the distance is reported.
                    double moved = sharedPosition.DistanceTo(refreshed.Position) * FeetToM;
                    if (moved > 1.0e-3)
                    {
                        t.RollBack();
                        result.SurveyPointStrayedM = moved;
                        result.Messages.Add(string.Format(
                            CultureInfo.InvariantCulture,
                            "Chưa ghi gì vào file. Survey Point đang kẹp, nên Revit kéo nó " +
                            "đi {0:N0} m thay vì đổi hệ toạ độ, và tool đã huỷ lệnh ghi.",
                            moved));
                        result.Messages.Add("Mở kẹp trước: bấm vào Survey Point trong Revit, bấm " +
                            "biểu tượng cái kẹp giấy cạnh nó cho nó chuyển sang trạng thái mở, rồi " +
                            "bấm lại nút này.");
                        return result;
                    }

                    // Re-pinning happens inside the same transaction, so the committed file keeps
                    // the original pin state.
                    if (result.WasPinned)
                        survey.Pinned = true;
                }
                catch (Exception ex)
                {
                    // Any exception in the steps above undoes them all. Returns inside the try
                    // skip this handler because they roll back first.
                    t.RollBack();
                    result.Messages.Add("Revit từ chối ghi toạ độ: " + ex.Message);
                    return result;
                }
                t.Commit();
                result.Committed = true;
            }

            // Reads SharedPosition after commit; its X and Y are the shared easting and northing
            // in feet. If the element is gone, XYZ.Zero is used, and Success is false anyway.
            BasePoint refreshedNow = doc.GetElement(survey.Id) as BasePoint;
            XYZ shared = refreshedNow != null ? refreshedNow.SharedPosition : XYZ.Zero;
            result.NewEastingM = shared.X * FeetToM;
            result.NewNorthingM = shared.Y * FeetToM;

            // A tolerance of 1 cm. On failure Committed stays true, so the file has already
            // changed.
            result.Success = refreshedNow != null
                && Math.Abs(result.NewEastingM - request.EastingM) < 1.0e-2
                && Math.Abs(result.NewNorthingM - request.NorthingM) < 1.0e-2;

            if (!result.Success)
            {
                result.Messages.Add("Ghi xong nhưng Survey Point không hiện đúng số vừa nhập, " +
                    "tức là file ĐÃ bị đổi. Ctrl+Z ngay, rồi kiểm lại Manage → Coordinates trước " +
                    "khi dùng tiếp.");
            }

            return result;
        }

        private static bool IsUsable(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }
    }
}
