/*
 * Gives a target view a rectangular crop box the same size as the source's crop box, keeping the
 * target's own centre. Steps run in order: flatten any split or custom shape, turn crop off, clear
 * the scope box, write the new box, turn crop on, and copy crop visibility. Each step has its own
 * try block, so a failure is logged and warned by label while the later steps still run.
 */
using System;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// Copy hành vi khung crop FloorTruss: Rectangular CropBox + ScopeBox (giữ tâm view đích).
    /// View đích đang có Shape/Union/Split sẽ bị ép thẳng hàng trước khi copy.
    /// </summary>
    public static class ViewportSyncCropCopy
    {
        public static void CopyRectangular(View source, View target, Action<string> warn)
        {
            if (source == null || target == null)
            {
                warn?.Invoke("khung crop");
                return;
            }

            // The centre is read before any change, so it reflects the target's original box and
            // not the one produced by flattening.
            BoundingBoxXYZ before = target.CropBox;
            double cx = (before.Min.X + before.Max.X) / 2.0;
            double cy = (before.Min.Y + before.Max.Y) / 2.0;

            try
            {
                FlattenCropToRectangle(target);
            }
            catch (Exception ex)
            {
                warn?.Invoke("hình dạng crop");
                AQLogger.ErrorSilent("ViewportSync.SameSheet.Flatten", ex);
            }

            try
            {
                target.CropBoxActive = false;
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("ViewportSync.SameSheet.CropOff", ex);
            }

            try
            {
                Parameter p = target.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP);
                // The parameter is cleared only when a scope box is assigned and the parameter is
                // writable.
                if (p != null && !p.IsReadOnly && p.AsElementId() != ElementId.InvalidElementId)
                    p.Set(ElementId.InvalidElementId);
            }
            catch (Exception ex)
            {
                warn?.Invoke("gỡ scope box");
                AQLogger.ErrorSilent("ViewportSync.SameSheet.ScopeBox", ex);
            }

            try
            {
                BoundingBoxXYZ src = source.CropBox;
                // Half-sizes come from the source, and the position comes from the target's
                // centre. Example: target X from -10 to 10 (centre 0) and source width 30 give hw
                // 15, so the new X runs from -15 to 15.
                double hw = (src.Max.X - src.Min.X) / 2.0;
                double hy = (src.Max.Y - src.Min.Y) / 2.0;
                // The transform and the Z range are kept from the target, so only the X and Y
                // extents change.
                BoundingBoxXYZ after = new BoundingBoxXYZ
                {
                    Transform = before.Transform,
                    Min = new XYZ(cx - hw, cy - hy, before.Min.Z),
                    Max = new XYZ(cx + hw, cy + hy, before.Max.Z)
                };
                target.CropBox = after;
            }
            catch (Exception ex)
            {
                warn?.Invoke("khung crop");
                AQLogger.ErrorSilent("ViewportSync.SameSheet.CropBox", ex);
            }

            try
            {
                target.CropBoxActive = true;
            }
            catch (Exception ex)
            {
                warn?.Invoke("bật crop");
                AQLogger.ErrorSilent("ViewportSync.SameSheet.CropOn", ex);
            }

            try
            {
                // Visibility follows the source, so the target's frame shows or hides like the
                // source's.
                target.CropBoxVisible = source.CropBoxVisible;
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("ViewportSync.SameSheet.CropVisible", ex);
            }
        }

        private static void FlattenCropToRectangle(View view)
        {
            if (view == null) return;

            ViewCropRegionShapeManager mgr = view.GetCropRegionShapeManager();
            // Views that cannot take a shape are left as they are.
            if (!mgr.CanHaveShape)
                return;

            // Any split is removed before the custom shape is cleared.
            if (mgr.Split)
                mgr.RemoveSplit();

            if (mgr.ShapeSet)
                mgr.RemoveCropRegionShape();
        }
    }
}
