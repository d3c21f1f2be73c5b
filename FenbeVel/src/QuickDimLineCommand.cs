/*
 * Places linear dimensions one at a time. In a supported view, the user picks a point on a line or
 * edge and then a placement point, and QuickDimLineEngine turns that pick into two end references
 * and a dimension line. Each dimension is created in its own transaction, and the loop repeats
 * until the user presses Escape. The result is Failed for an unsupported view, Succeeded if at
 * least one dimension was created, and Cancelled otherwise.
 */
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// <c>QuickDim Line</c> — đặt Dimension cho từng đường/cạnh được chọn.
    /// Luồng: Pick line/edge → Pick điểm đặt dimension → lặp lại cho tới khi ESC.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class QuickDimLineCommand : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            UIDocument uiDoc = uiapp.ActiveUIDocument;
            Document doc = uiDoc.Document;
            View view = doc.ActiveView;

            // View không hỗ trợ ⇒ báo rồi dừng, không tạo gì.
            if (!QuickDimLineEngine.IsViewSupported(view))
            {
                AQMessageBox.ShowWarning(
                    "Lệnh này chỉ chạy trong Plan, Section, Elevation hoặc Drafting View. "
                    + "View 3D không có mặt phẳng làm việc nên không tạo Dimension được.");
                return Result.Failed;
            }

            int created = 0;
            // Only a cancelled pick leaves this loop. Warnings and failed dimensions go on to the
            // next pick.
            while (true)
            {
                Reference picked;
                XYZ placePoint;
                try
                {
                    picked = uiDoc.Selection.PickObject(
                        ObjectType.PointOnElement,
                        "Pick a line or edge to dimension (ESC to finish)");

                    placePoint = uiDoc.Selection.PickPoint(
                        "Pick a point to place the dimension (ESC to finish)");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Escape at either prompt ends the command, so an element picked without a
                    // placement point creates nothing.
                    break;
                }

                // A resolve error is shown and the user picks again, without ending the command.
                QuickDimEndPoints endpoints = QuickDimLineEngine.Resolve(doc, picked);
                if (endpoints.Error != null)
                {
                    AQMessageBox.ShowWarning(endpoints.Error);
                    continue;
                }

                Line dimLine = QuickDimLineEngine.BuildDimensionLine(
                    endpoints.StartPoint, endpoints.EndPoint, placePoint);
                // A null line is reported as the two ends coinciding along the dimension
                // direction.
                if (dimLine == null)
                {
                    AQMessageBox.ShowWarning(
                        "Hai đầu mút của đường này trùng nhau theo hướng dim nên không đo được.");
                    continue;
                }

                // The start reference goes in first and the end reference second, matching the
                // order of the points used for the dimension line.
                ReferenceArray refs = new ReferenceArray();
                refs.Append(endpoints.StartRef);
                refs.Append(endpoints.EndRef);

                // One transaction per dimension means a failure rolls back only that dimension,
                // and those already committed stay.
                using (Transaction tx = new Transaction(doc, "AQ Quick Dim Line"))
                {
                    tx.Start();
                    try
                    {
                        doc.Create.NewDimension(view, dimLine, refs);
                        tx.Commit();
                        created++;
                    }
                    catch (Exception ex)
                    {
                        tx.RollBack();
                        AQLogger.Error("QuickDimLine: NewDimension failed", ex);
                        AQMessageBox.ShowWarning("Không tạo được Dimension: " + ex.Message);
                    }
                }
            }

            // Không tạo được dimension nào ⇒ Cancelled.
            return created > 0 ? Result.Succeeded : Result.Cancelled;
        }
    }
}
