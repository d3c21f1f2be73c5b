/*
 * Static helpers for Revit views: they query views, templates, sheets and viewports, duplicate
 * views, assign templates, set category graphics and visibility, and adjust crop boxes. Collectors
 * return deferred LINQ queries over FilteredElementCollector, so the template and type filtering
 * runs only when the caller enumerates. Mutating helpers open no transaction of their own, so
 * callers must already be inside one, as the Revit API requires. Most failures are logged through
 * AQLogger.ErrorSilent and reported as false, null or an empty string instead of being thrown.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>View duplicate / template / override / crop / place on sheet.</summary>
    public static class AQViewUtils
    {
        #region Collectors

        /// <summary>
        /// Returns only non-template views whose ViewType matches, so templates of the same type
        /// are left out.
        /// </summary>
        public static IEnumerable<View> CollectByType(Document doc, ViewType viewType)
        {
            if (doc is null) return Enumerable.Empty<View>();
            return new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => !v.IsTemplate && v.ViewType == viewType);
        }

        public static IEnumerable<View> CollectTemplates(Document doc)
        {
            if (doc is null) return Enumerable.Empty<View>();
            return new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => v.IsTemplate);
        }

        /// <summary>
        /// Same filter as CollectByType but keeps only templates, which lets a caller offer
        /// templates matching a given view kind.
        /// </summary>
        public static IEnumerable<View> CollectTemplatesByType(Document doc, ViewType viewType)
        {
            if (doc is null) return Enumerable.Empty<View>();
            return new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => v.IsTemplate && v.ViewType == viewType);
        }

        public static IEnumerable<ViewSheet> CollectAllSheets(Document doc)
        {
            if (doc is null) return Enumerable.Empty<ViewSheet>();
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>();
        }

        public static string GetSheetCollectionName(Document doc, ViewSheet sheet)
        {
            if (doc is null || sheet is null) return string.Empty;
            // Any exception while reading the collection id or resolving the element yields an
            // empty string instead of propagating.
            try
            {
                ElementId id = sheet.SheetCollectionId; // R22+
                // A null or invalid id means the sheet belongs to no collection, so the result is
                // an empty string.
                if (id is null || id == ElementId.InvalidElementId) return string.Empty;
                return doc.GetElement(id)?.Name ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>Trả các view thật (không template) đang được đặt trên sheet nào đó.</summary>
        public static IEnumerable<View> CollectViewsOnSheets(Document doc)
        {
            if (doc is null) return Enumerable.Empty<View>();

            // Viewport view ids are collected once into a set, so each view is tested by lookup
            // instead of rescanning all viewports, and a view is yielded once however many
            // viewports point at it.
            HashSet<ElementId> placedIds = new(
                new FilteredElementCollector(doc)
                    .OfClass(typeof(Viewport))
                    .Cast<Viewport>()
                    .Select(vp => vp.ViewId));

            return new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => !v.IsTemplate && placedIds.Contains(v.Id));
        }

        #endregion

        #region Duplicate / Template

        /// <summary>Duplicate với rename safe (luôn set lại name kể cả khi Revit tự đặt "Copy 1").</summary>
        public static View DuplicateView(Document doc, View source, ViewDuplicateOption option, string newName)
        {
            if (doc is null || source is null) return null;

            // Checking first turns an unsupported option into a logged null result instead of an
            // exception from Duplicate.
            if (!source.CanViewBeDuplicated(option))
            {
                AQLogger.ErrorSilent(
                    $"DuplicateView: View '{source.Name}' không hỗ trợ option {option}.");
                return null;
            }

            ElementId newId = source.Duplicate(option);
            View created = doc.GetElement(newId) as View;
            // A null or blank newName keeps the name Revit assigned to the copy.
            if (created != null && !string.IsNullOrWhiteSpace(newName))
            {
                // If renaming fails, for example because the name is already taken, the error is
                // logged and the view is still returned under Revit's own name.
                try { created.Name = newName; }
                catch (System.Exception ex)
                {
                    AQLogger.ErrorSilent(
                        $"DuplicateView: Không thể đặt tên '{newName}' cho view mới.", ex);
                }
            }
            return created;
        }

        public static View DuplicateView(Document doc, View source, ViewDuplicateOption option, string suffix, bool appendSuffix)
        {
            // Source "Level 1" with suffix "A" gives "Level 1 - A"; with appendSuffix false, the
            // suffix alone becomes the whole name.
            string newName = appendSuffix ? $"{source.Name} - {suffix}" : suffix;
            return DuplicateView(doc, source, option, newName);
        }

        public static bool ApplyTemplate(View view, ElementId templateId)
        {
            if (view is null) return false;
            // A null templateId is treated as InvalidElementId, which removes any template from
            // the view.
            try { view.ViewTemplateId = templateId ?? ElementId.InvalidElementId; return true; }
            catch (System.Exception ex)
            {
                AQLogger.ErrorSilent(
                    $"ApplyTemplate: thất bại trên view '{view.Name}'.", ex);
                return false;
            }
        }

        public static View GetAppliedTemplate(Document doc, View view)
        {
            if (view is null) return null;
            // An invalid template id means no template is applied, so null is returned without a
            // lookup.
            if (view.ViewTemplateId == ElementId.InvalidElementId) return null;
            return doc.GetElement(view.ViewTemplateId) as View;
        }

        /// <summary>
        /// Detaching reuses ApplyTemplate with InvalidElementId, so it logs and returns false on
        /// the same failures.
        /// </summary>
        public static bool DetachTemplate(View view) => ApplyTemplate(view, ElementId.InvalidElementId);

        /// <summary>Chép template từ source sang target.</summary>
        public static bool CopyTemplate(View source, View target)
        {
            if (source is null || target is null) return false;
            // If the source has no template, its InvalidElementId is copied, which removes the
            // target's template.
            return ApplyTemplate(target, source.ViewTemplateId);
        }

        #endregion

        #region Override / Filter Visibility

        /// <summary>
        /// Each optional argument left null leaves that setting as it already was in the category's
        /// overrides.
        /// </summary>
        public static void OverrideCategory(View view, BuiltInCategory cat,
            Color fillColor = null, Color lineColor = null, bool? halfTone = null)
        {
            if (view is null) return;
            ElementId catId = new(cat);

            OverrideGraphicSettings og;
            // Starting from the current overrides keeps settings this call does not touch; if
            // reading fails, it starts from blank settings instead.
            try { og = view.GetCategoryOverrides(catId); }
            catch { og = new OverrideGraphicSettings(); }

            if (fillColor != null)
            {
                // The fill colour goes to surface foreground, surface background and cut
                // foreground; the cut background colour is not changed.
                og.SetSurfaceForegroundPatternColor(fillColor);
                og.SetSurfaceBackgroundPatternColor(fillColor);
                og.SetCutForegroundPatternColor(fillColor);
            }
            // Only the projection line colour is set; cut line colour stays as it was.
            if (lineColor != null) og.SetProjectionLineColor(lineColor);
            if (halfTone.HasValue) og.SetHalftone(halfTone.Value);

            try { view.SetCategoryOverrides(catId, og); }
            catch (System.Exception ex)
            {
                AQLogger.ErrorSilent(
                    $"OverrideCategory: thất bại cho '{cat}'.", ex);
            }
        }

        public static void ResetCategoryOverrides(View view, BuiltInCategory cat)
        {
            if (view is null) return;
            // A new, empty OverrideGraphicSettings clears every override for the category in this
            // view.
            try { view.SetCategoryOverrides(new ElementId(cat), new OverrideGraphicSettings()); }
            catch (System.Exception ex)
            {
                AQLogger.ErrorSilent(
                    $"ResetCategoryOverrides: thất bại cho '{cat}'.", ex);
            }
        }

        public static void SetCategoryVisibility(View view, BuiltInCategory cat, bool visible)
        {
            if (view is null) return;
            // The API takes a hidden flag, so the visible argument is inverted.
            try { view.SetCategoryHidden(new ElementId(cat), !visible); }
            catch (System.Exception ex)
            {
                AQLogger.ErrorSilent(
                    $"SetCategoryVisibility: thất bại cho '{cat}'.", ex);
            }
        }

        #endregion

        #region Crop / CropBox / Place on Sheet

        /// <summary>
        /// Bật CropBox + CropBoxVisible. Skip nếu đã bật rồi (tránh reset zoom user đang chỉnh).
        /// </summary>
        public static bool SetCropBoxActive(View view, bool active)
        {
            if (view is null) return false;

            // Chỉ thao tác khi thực sự cần
            if (active && view.CropBoxActive && view.CropBoxVisible) return false;
            // Turning off a crop that is already off changes nothing and returns false, so true
            // always means the view was changed.
            if (!active && !view.CropBoxActive) return false;

            try
            {
                view.CropBoxActive = active;
                // Visibility is forced on only when activating; deactivating leaves CropBoxVisible
                // as it was.
                if (active) view.CropBoxVisible = true;
                return true;
            }
            catch (System.Exception ex)
            {
                AQLogger.ErrorSilent(
                    $"SetCropBoxActive: thất bại trên '{view.Name}'.", ex);
                return false;
            }
        }

        /// <summary>
        /// Set crop box bao toàn bộ element bằng bounding box (đã nới đầu/cuối bằng paddingFeet).
        /// </summary>
        public static bool SetCropByBoundingBox(View view, BoundingBoxXYZ bbox, double paddingFeet = 0.5)
        {
            if (view is null || bbox is null) return false;
            try
            {
                // The crop is turned on and shown before the new box is assigned, so the result is
                // visible at once.
                if (!view.CropBoxActive) view.CropBoxActive = true;
                if (!view.CropBoxVisible) view.CropBoxVisible = true;

                // The box corners are mapped into the view's crop coordinates first. Padding then
                // widens X and Y only, and Z is kept. Min (10, 20, 0) with 0.5 padding becomes
                // (9.5, 19.5, 0) in those coordinates.
                Transform viewTf = view.CropBox.Transform;
                // Composing the inverse of the crop transform with the box's own transform maps
                // the box's local points straight into the crop's local frame.
                Transform toView = viewTf.Inverse.Multiply(bbox.Transform);
                XYZ lo = null, hi = null;
                // All eight corners are mapped because, under a rotated transform, the extremes in
                // the view frame can come from any corner.
                foreach (double x in new[] { bbox.Min.X, bbox.Max.X })
                    foreach (double y in new[] { bbox.Min.Y, bbox.Max.Y })
                        foreach (double z in new[] { bbox.Min.Z, bbox.Max.Z })
                        {
                            XYZ p = toView.OfPoint(new XYZ(x, y, z));
                            lo = lo is null ? p : new XYZ(System.Math.Min(lo.X, p.X), System.Math.Min(lo.Y, p.Y), System.Math.Min(lo.Z, p.Z));
                            hi = hi is null ? p : new XYZ(System.Math.Max(hi.X, p.X), System.Math.Max(hi.Y, p.Y), System.Math.Max(hi.Z, p.Z));
                        }
                // The new box reuses the view's crop transform, so the computed Min and Max are
                // read in that same frame.
                BoundingBoxXYZ crop = new()
                {
                    Transform = viewTf,
                    Min = new XYZ(lo.X - paddingFeet, lo.Y - paddingFeet, lo.Z),
                    Max = new XYZ(hi.X + paddingFeet, hi.Y + paddingFeet, hi.Z)
                };
                view.CropBox = crop;
                return true;
            }
            catch (System.Exception ex)
            {
                AQLogger.ErrorSilent(
                    $"SetCropByBoundingBox: thất bại trên '{view.Name}'.", ex);
                return false;
            }
        }

        /// <summary>Tổng bounding box của danh sách element trên 1 view, rồi crop.</summary>
        public static bool SetCropByElements(View view, IList<Element> elements, double paddingFeet = 0.5)
        {
            // A null or empty list returns false without touching the view.
            if (view is null || elements is null || elements.Count == 0) return false;

            BoundingBoxXYZ merged = null;
            foreach (Element e in elements)
            {
                // Null entries and elements that have no bounding box in this view are skipped.
                BoundingBoxXYZ bb = e?.get_BoundingBox(view);
                if (bb is null) continue;
                // Only Min and Max are copied; the merged box grows axis by axis with each later
                // element's box.
                if (merged is null) { merged = new BoundingBoxXYZ { Min = bb.Min, Max = bb.Max }; }
                else
                {
                    merged.Min = new XYZ(
                        System.Math.Min(merged.Min.X, bb.Min.X),
                        System.Math.Min(merged.Min.Y, bb.Min.Y),
                        System.Math.Min(merged.Min.Z, bb.Min.Z));
                    merged.Max = new XYZ(
                        System.Math.Max(merged.Max.X, bb.Max.X),
                        System.Math.Max(merged.Max.Y, bb.Max.Y),
                        System.Math.Max(merged.Max.Z, bb.Max.Z));
                }
            }
            // If no element produced a box, nothing is cropped and false is returned.
            if (merged is null) return false;
            return SetCropByBoundingBox(view, merged, paddingFeet);
        }

        public static IEnumerable<Viewport> GetViewportsOnSheet(Document doc, ViewSheet sheet)
        {
            if (doc is null || sheet is null) return Enumerable.Empty<Viewport>();
            // Viewport ids from the sheet are resolved in the document; ids that do not resolve to
            // a Viewport are dropped.
            return sheet.GetAllViewports()
                .Select(id => doc.GetElement(id) as Viewport)
                .Where(vp => vp != null);
        }

        public static bool IsViewOnSheet(Document doc, View view)
        {
            if (doc is null || view is null) return false;
            // Scans every viewport in the document, not one sheet, so the cost grows with the
            // number of viewports in the project.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Viewport))
                .Cast<Viewport>()
                .Any(vp => vp.ViewId == view.Id);
        }

        public static ViewSheet FindSheetContaining(Document doc, View view)
        {
            if (doc is null || view is null) return null;
            // Only the first viewport showing the view is used to find its sheet.
            Viewport vp = new FilteredElementCollector(doc)
                .OfClass(typeof(Viewport))
                .Cast<Viewport>()
                .FirstOrDefault(v => v.ViewId == view.Id);
            // The viewport's SheetId is resolved; null is returned when no viewport shows the
            // view.
            return vp is null ? null : doc.GetElement(vp.SheetId) as ViewSheet;
        }

        #endregion
    }
}
