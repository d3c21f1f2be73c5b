/*
 * Reads and writes the four annotation-crop offsets of a view, converting between view feet and
 * paper millimetres through AQCropFrameMath. Reading rounds each side to 0.1 mm. Writing first
 * switches on the view's annotation-crop parameter and then raises each side to a minimum. Both
 * methods return false for a null view, for a view that cannot have annotation crop, or when an
 * exception is caught and logged.
 */
using System;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// Mini-Cal vùng crop annotation (mm trên paper) cho Sync — Revit 2027 API.
    /// </summary>
    public static class ViewportSyncAnnotationCrop
    {
        /// <summary>
        /// ClampViewFeet also replaces NaN, infinity and any value below this with this floor.
        /// </summary>
        private const double MinViewFeet = 1.0 / 96.0; // xấp xỉ 1/8 inch trên view

        public static bool TryRead(View view, out double leftMm, out double rightMm, out double topMm, out double bottomMm)
        {
            // The outputs are zeroed first, so every false return reports 0 mm on all four sides.
            leftMm = rightMm = topMm = bottomMm = 0;
            if (view == null) return false;

            try
            {
                var mgr = view.GetCropRegionShapeManager();
                if (!mgr.CanHaveAnnotationCrop)
                    return false;

                leftMm = Round1(AQCropFrameMath.ViewFeetToPaperMm(mgr.LeftAnnotationCropOffset));
                rightMm = Round1(AQCropFrameMath.ViewFeetToPaperMm(mgr.RightAnnotationCropOffset));
                topMm = Round1(AQCropFrameMath.ViewFeetToPaperMm(mgr.TopAnnotationCropOffset));
                bottomMm = Round1(AQCropFrameMath.ViewFeetToPaperMm(mgr.BottomAnnotationCropOffset));
                return true;
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("ViewportSync.AnnCrop.Read", ex);
                return false;
            }
        }

        /// <summary>
        /// Ghi 4 cạnh — bắt buộc phải TurnOnAnnotationCrop trước (API 2027).
        /// </summary>
        public static bool TryWrite(View view, double leftMm, double rightMm, double topMm, double bottomMm, Action<string> warn)
        {
            if (view == null)
            {
                // The warning is a fixed label rather than the exception text, so callers that
                // collect unique labels record it once.
                warn?.Invoke("annotation crop");
                return false;
            }

            try
            {
                var mgr = view.GetCropRegionShapeManager();
                if (!mgr.CanHaveAnnotationCrop)
                {
                    warn?.Invoke("annotation crop");
                    return false;
                }

                Parameter p = view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
                // The flag is set only when the parameter exists and is writable; otherwise the
                // offsets are still written.
                if (p != null && !p.IsReadOnly)
                    p.Set(1);

                mgr.LeftAnnotationCropOffset = ClampViewFeet(AQCropFrameMath.PaperMmToViewFeet(leftMm));
                mgr.RightAnnotationCropOffset = ClampViewFeet(AQCropFrameMath.PaperMmToViewFeet(rightMm));
                mgr.TopAnnotationCropOffset = ClampViewFeet(AQCropFrameMath.PaperMmToViewFeet(topMm));
                mgr.BottomAnnotationCropOffset = ClampViewFeet(AQCropFrameMath.PaperMmToViewFeet(bottomMm));
                return true;
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("ViewportSync.AnnCrop.Write", ex);
                warn?.Invoke("annotation crop");
                return false;
            }
        }

        private static double ClampViewFeet(double feet)
        {
            // Example: a request of 0 mm converts to 0 ft, which is below the floor, so 1/96 ft is
            // stored; the same happens for NaN input.
            if (double.IsNaN(feet) || double.IsInfinity(feet) || feet < MinViewFeet)
                return MinViewFeet;
            return feet;
        }

        /// <summary>
        /// Example: 12.345 becomes 12.3.
        /// </summary>
        private static double Round1(double mm) => Math.Round(mm, 1);
    }
}
