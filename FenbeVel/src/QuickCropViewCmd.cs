/*
 * Lets the user drag a box in the active view and turns it into a rectangular crop region. The
 * picked corners are moved into the crop box's own coordinates and normalized to a min/max
 * rectangle. Its four corners are then mapped back to model coordinates as a closed loop. The
 * view's crop region shape manager checks the loop before a transaction turns cropping on and
 * applies the shape.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FenbeVel.Lib;
using FenbeVel.WPF;
using System.Collections.Generic;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class QuickCropViewCmd : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;
            View v = doc.ActiveView;

            if (!IsViewCroppable(v))
            {
                AQMessageBox.ShowWarning("View này không hỗ trợ Crop Region.");
                return Result.Failed;
            }

            PickedBox pb = uidoc.Selection.PickBox(PickBoxStyle.Crossing, "Quét chuột chọn vùng cần Crop");
            if (pb == null)
            {
                return Result.Cancelled;
            }

            // Points are converted into the crop box's local frame, so the rectangle lines up with
            // the view's own axes rather than the model axes.
            Transform t = v.CropBox.Transform;
            Transform tInv = t.Inverse;

            XYZ p1_local = tInv.OfPoint(pb.Min);
            XYZ p2_local = tInv.OfPoint(pb.Max);

            // Min and max are taken per axis because the pick can run in any direction. Local
            // corners (10,2) and (4,8) give the rectangle from (4,2) to (10,8).
            double minX = Math.Min(p1_local.X, p2_local.X);
            double minY = Math.Min(p1_local.Y, p2_local.Y);
            double maxX = Math.Max(p1_local.X, p2_local.X);
            double maxY = Math.Max(p1_local.Y, p2_local.Y);

            // Z is set to 0 so all four corners lie on one local plane before they are mapped
            // back.
            XYZ pt1_L = new XYZ(minX, minY, 0);
            XYZ pt2_L = new XYZ(maxX, minY, 0);
            XYZ pt3_L = new XYZ(maxX, maxY, 0);
            XYZ pt4_L = new XYZ(minX, maxY, 0);

            List<XYZ> ptsModel = new List<XYZ>
            {
                t.OfPoint(pt1_L), t.OfPoint(pt2_L), t.OfPoint(pt3_L), t.OfPoint(pt4_L)
            };

            CurveLoop curveLoop = new CurveLoop();
            for (int i = 0; i < 4; i++)
            {
                XYZ start = ptsModel[i];
                // The modulo closes the loop by joining the fourth corner back to the first.
                XYZ end = ptsModel[(i + 1) % 4];
                curveLoop.Append(Line.CreateBound(start, end));
            }

            ViewCropRegionShapeManager cropManager = v.GetCropRegionShapeManager();
            // Shape validity is tested before any transaction, so an invalid box leaves the view
            // unchanged.
            if (!cropManager.IsCropRegionShapeValid(curveLoop))
            {
                AQMessageBox.ShowWarning("Vùng chọn không hợp lệ.");
                return Result.Failed;
            }

            AQTransactionUtils.Run(doc, "FenbeVel: Quick Crop View", () =>
            {
                AQViewUtils.SetCropBoxActive(v, true);
                v.GetCropRegionShapeManager().SetCropShape(curveLoop);
            });

            return Result.Succeeded;
        }

        private bool IsViewCroppable(View v)
        {
            // Only 3D views, schedules and legends are rejected; every other view type passes this
            // check.
            if (v.ViewType == ViewType.ThreeD) return false;
            if (v.ViewType == ViewType.Schedule) return false;
            if (v.ViewType == ViewType.Legend) return false;
            return true;
        }
    }
}
