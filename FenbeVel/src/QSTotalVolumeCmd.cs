/*
 * Reports the total volume of the selected elements in cubic metres. ExecuteCommand passes the
 * selected ids to SumVolume, which adds each element's computed Volume parameter in Revit's cubic
 * feet and counts the used and skipped elements. The sum is then converted and shown with both
 * counts. An empty selection, or one with no usable volume, ends with a warning and Cancelled, and
 * no transaction is started.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class QSTotalVolumeCmd : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;

            List<ElementId> selectedIds = uidoc.Selection.GetElementIds().ToList();

            if (selectedIds.Count == 0)
            {
                AQMessageBox.ShowWarning("Vui lòng chọn ít nhất một đối tượng để tính thể tích.");
                return Result.Cancelled;
            }

            // Revit's internal length unit is feet. Volume is in cubic feet.
            double totalVolumeFeet3 = SumVolume(doc, selectedIds, out int processed, out int skipped);

            // The selection can be non-empty and still have no element carrying a usable volume
            // value; this branch reports that case.
            if (processed == 0)
            {
                AQMessageBox.ShowWarning(
                    $"Không có đối tượng nào trong {selectedIds.Count} lựa chọn chứa giá trị thể tích hợp lệ.");
                return Result.Cancelled;
            }

            double totalVolumeM3 = DCQUnitUtils.CubicFeetToCubicMeter(totalVolumeFeet3);

            // The format "0.####" keeps at most four decimals and drops trailing zeros, so 2.5
            // shows as "2.5" and 2.83168 shows as "2.8317". Invariant culture always uses a dot as
            // the decimal separator.
            string message =
                $"TỔNG THỂ TÍCH: {totalVolumeM3.ToString("0.####", CultureInfo.InvariantCulture)} m³\n\n" +
                $"Đã tính: {processed} — Bỏ qua: {skipped}";

            AQMessageBox.ShowInfo(message);

            return Result.Succeeded;
        }

        /// <summary>
        /// Sums HOST_VOLUME_COMPUTED in cubic feet over the ids; ids without a stored double volume
        /// are counted as skipped.
        /// </summary>
        internal static double SumVolume(Document doc, IEnumerable<ElementId> ids, out int processed, out int skipped)
        {
            // Processed plus skipped always equals the number of ids enumerated.
            double totalVolumeFeet3 = 0;
            processed = 0;
            skipped = 0;

            foreach (ElementId id in ids)
            {
                Element elem = doc.GetElement(id);
                // An id that no longer resolves to an element is counted as skipped.
                if (elem == null)
                {
                    skipped++;
                    continue;
                }

                // Built-in parameter "Volume" (HOST_VOLUME_COMPUTED)
                Parameter volumeParam = elem.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED);

                // A missing parameter, an unset value, or a non-double storage type is skipped
                // rather than added as 0. This keeps such elements out of the processed count.
                if (volumeParam == null || !volumeParam.HasValue || volumeParam.StorageType != StorageType.Double)
                {
                    skipped++;
                    continue;
                }

                // The value stays in cubic feet; the caller does the conversion.
                totalVolumeFeet3 += volumeParam.AsDouble();
                processed++;
            }

            return totalVolumeFeet3;
        }
    }
}
