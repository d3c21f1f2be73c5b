/*
 * Finds the rectangle used as a sheet's frame. It takes the bounding box of the first title block
 * on the sheet that reports one, and otherwise the sheet's Outline with Z set to 0. The outputs
 * stay XYZ.Zero whenever false is returned.
 */
using Autodesk.Revit.DB;

namespace FenbeVel;
    /// <summary>
    /// Logical sheet size for fit-by-side: prefer title block bounding box; fall back to the
    /// sheet Outline. Does not throw on missing title block.
    /// </summary>
    public static class ViewportSyncSheetFrame
    {
        public static bool TryGet(Document doc, ViewSheet sheet, out XYZ min, out XYZ max)
        {
            min = XYZ.Zero;
            max = XYZ.Zero;
            if (doc == null || sheet == null) return false;

            BoundingBoxXYZ? tb = null;
            // The collector is scoped to the sheet, so only title block instances placed on it are
            // considered.
            var titleCollector = new FilteredElementCollector(doc, sheet.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType();
            foreach (Element el in titleCollector)
            {
                try
                {
                    // A title block whose box read throws is logged and the next one is tried; the
                    // first non-null box wins.
                    BoundingBoxXYZ? b = el.get_BoundingBox(sheet);
                    if (b != null)
                    {
                        tb = b;
                        break;
                    }
                }
                catch (System.Exception ex)
                {
                    AQLogger.ErrorSilent("ViewportSync.SheetFrame.TitleBlock", ex);
                }
            }

            if (tb != null)
            {
                min = tb.Min;
                max = tb.Max;
                return true;
            }

            try
            {
                // Outline is a UV box, so its U and V become X and Y; if reading it throws, the
                // failure is logged and false is returned.
                BoundingBoxUV outline = sheet.Outline;
                min = new XYZ(outline.Min.U, outline.Min.V, 0);
                max = new XYZ(outline.Max.U, outline.Max.V, 0);
                return true;
            }
            catch (System.Exception ex)
            {
                AQLogger.ErrorSilent("ViewportSync.SheetFrame.Outline", ex);
                return false;
            }
        }
    }
