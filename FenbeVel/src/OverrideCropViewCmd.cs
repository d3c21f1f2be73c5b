/*
 * Gives the crop region element of the active view a gray projection line color and the line
 * pattern named "3HA03". The pattern is looked up before anything changes. Then, inside one
 * transaction group, the crop box is made visible if it is hidden, the crop region is found by
 * matching an element's name to the view's name, and the override is applied. The group becomes a
 * single undo step, or is rolled back when no crop region is found.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Linq;
using FenbeVel.Lib;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class OverrideCropViewCmd : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;

            // Tìm linePattern có tên "3HA03"
            var linePatterns = new FilteredElementCollector(doc)
                .OfClass(typeof(LinePatternElement))
                .ToElements()
                .ToList();

            // Exact, case-sensitive name match; when several patterns share the name, the first
            // one collected is used.
            var targetPattern = linePatterns.FirstOrDefault(x => x.Name == "3HA03");
            if (targetPattern == null)
            {
                TaskDialog.Show("FenbeVel", "Không tìm thấy line pattern \"3HA03\" trong project. Vui lòng tạo pattern này trước khi chạy tool.");
                // Returns before any transaction starts, so the model is not changed.
                return Result.Cancelled;
            }

            ElementId linePatternId = targetPattern.Id;

            View CurrentView = doc.ActiveView;
            using (TransactionGroup tg = new TransactionGroup(doc))
            {
                tg.Start("FenbeVel: Override Crop View");

                // Visibility gets its own transaction only when it is off.
                if (!CurrentView.CropBoxVisible)
                {
                    using (Transaction t = new Transaction(doc))
                    {
                        t.Start("FenbeVel: Set CropBox Visible");
                        CurrentView.CropBoxVisible = true;
                        t.Commit();
                    }
                }

                // Tìm Crop Region: phần tử trong view có cùng tên với view hiện tại.
                var viewElements = new FilteredElementCollector(doc, doc.ActiveView.Id)
                                        .WhereElementIsNotElementType()
                                        .ToElements()
                                        .ToList();
                // The first non-type element in the view whose name equals the view's name, in
                // collector order, is taken as the crop region.
                var cropRegion = viewElements.FirstOrDefault(x => x.Name == CurrentView.Name);
                if (cropRegion == null)
                {
                    // Rolling back the group also undoes the CropBoxVisible change committed
                    // above.
                    tg.RollBack();
                    TaskDialog.Show("FenbeVel", "Không tìm thấy phần tử Crop Region của view hiện tại.");
                    return Result.Cancelled;
                }

                ElementId cropRegionId = cropRegion.Id;

                // Tạo override: projection line color xám + line pattern
                OverrideGraphicSettings ogs = new OverrideGraphicSettings();
                // Each setter returns the settings object, so the result is assigned back to ogs.
                ogs = ogs.SetProjectionLineColor(new Color(80, 80, 80));
                ogs = ogs.SetProjectionLinePatternId(linePatternId);
                using (Transaction t = new Transaction(doc))
                {
                    t.Start("FenbeVel: Apply Override");
                    CurrentView.SetElementOverrides(cropRegionId, ogs);
                    t.Commit();
                }
                // Assimilate merges the committed transactions into one undo entry named after the
                // group.
                tg.Assimilate();
            }
            uidoc.RefreshActiveView();

            return Result.Succeeded;
        }
    }
}
