// Stand-in for the Revit API (Autodesk.Revit.DB views, sheets, viewports, crop regions, graphic overrides), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewDuplicateOption { Duplicate = 0, AsDependent = 1, WithDetailing = 2 }

    public enum ViewportRotation { None = 0, Clockwise = 1, Counterclockwise = 2 }

    /// <summary>
    /// A view: its kind, crop, scale, template, hidden elements and categories, graphic overrides
    /// and filters. Settings change only inside a transaction, as in Revit.
    /// </summary>
    public partial class View
    {
        private HashSet<ElementId> _hiddenElements = new HashSet<ElementId>();
        private Dictionary<ElementId, bool> _hiddenCategories = new Dictionary<ElementId, bool>();
        private Dictionary<ElementId, OverrideGraphicSettings> _categoryOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private Dictionary<ElementId, OverrideGraphicSettings> _elementOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private Dictionary<ElementId, bool> _filterVisible = new Dictionary<ElementId, bool>();
        private Dictionary<ElementId, bool> _filterEnabled = new Dictionary<ElementId, bool>();
        private HashSet<ElementId> _nonControlledTemplateParameters = new HashSet<ElementId>();
        private BoundingBoxXYZ _cropBox = new BoundingBoxXYZ();
        private ElementId _viewTemplateId = ElementId.InvalidElementId;
        private bool _cropBoxActive, _cropBoxVisible, _importHidden, _annotationHidden;
        private ViewDetailLevel _detailLevel = ViewDetailLevel.Medium;
        private string _name = string.Empty;

        // Crop region state, read and written through ViewCropRegionShapeManager.
        internal CurveLoop CropShape;
        internal bool CropSplit;
        internal double[] AnnotationCropOffsets = new double[4];

        /// <summary>View names are unique among the views of one kind (sheets excepted), as in Revit.</summary>
        public override string Name
        {
            get => _name;
            set
            {
                if (Document != null && !(this is ViewSheet)
                    && Document.Elements.OfType<View>().Any(v => v != this && !(v is ViewSheet) && v.ViewType == ViewType && v.IsTemplate == IsTemplate && v.Name == value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + value + "\" is already in use.");
                _name = value ?? string.Empty;
            }
        }

        public ViewDetailLevel DetailLevel { get => _detailLevel; set { Document?.RequireTransaction(); _detailLevel = value; } }
        public bool CropBoxActive { get => _cropBoxActive; set { Document?.RequireTransaction(); _cropBoxActive = value; } }
        public bool CropBoxVisible { get => _cropBoxVisible; set { Document?.RequireTransaction(); _cropBoxVisible = value; } }
        public bool AreImportCategoriesHidden { get => _importHidden; set { Document?.RequireTransaction(); _importHidden = value; } }
        public bool AreAnnotationCategoriesHidden { get => _annotationHidden; set { Document?.RequireTransaction(); _annotationHidden = value; } }

        /// <summary>The crop box: Min and Max in the view's own coordinates, Transform to the model. A copy.</summary>
        public BoundingBoxXYZ CropBox
        {
            get => CopyBox(_cropBox);
            set
            {
                Document?.RequireTransaction();
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The crop box is null.");
                _cropBox = CopyBox(value);
            }
        }

        /// <summary>The template that controls the view; InvalidElementId for none.</summary>
        public ElementId ViewTemplateId
        {
            get => _viewTemplateId;
            set
            {
                Document?.RequireTransaction();
                ElementId id = value ?? ElementId.InvalidElementId;
                // This stub checks only that the id names a template. Revit also rejects a
                // template that does not suit this view's type (see View.IsValidViewTemplate).
                if (id != ElementId.InvalidElementId && !(Document?.GetElement(id) is View t && t.IsTemplate))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a view template.");
                _viewTemplateId = id;
            }
        }

        public bool CanBePrinted => !IsTemplate && ViewType != ViewType.ProjectBrowser && ViewType != ViewType.SystemBrowser
                                    && ViewType != ViewType.Internal && ViewType != ViewType.Undefined;

        public ViewCropRegionShapeManager GetCropRegionShapeManager() => new ViewCropRegionShapeManager(this);

        // ---- hidden elements ----

        internal bool HidesElement(ElementId id) => _hiddenElements.Contains(id);

        public void HideElements(ICollection<ElementId> elementIds)
        {
            Document.RequireTransaction();
            foreach (ElementId id in elementIds)
            {
                Element e = Document.GetElement(id);
                if (e == null || !e.CanBeHidden(this))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("An element cannot be hidden in this view.");
            }
            foreach (ElementId id in elementIds) _hiddenElements.Add(id);
        }

        public void UnhideElements(ICollection<ElementId> elementIds)
        {
            Document.RequireTransaction();
            foreach (ElementId id in elementIds) _hiddenElements.Remove(id);
        }

        // ---- categories ----

        public bool CanCategoryBeHidden(ElementId categoryId) => categoryId != null && categoryId != ElementId.InvalidElementId;

        public bool GetCategoryHidden(ElementId categoryId) => _hiddenCategories.TryGetValue(categoryId, out bool hidden) && hidden;

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            Document?.RequireTransaction();
            // Here CanCategoryBeHidden accepts any valid id. Revit also refuses categories whose
            // visibility this view cannot control.
            if (!CanCategoryBeHidden(categoryId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The category cannot be hidden in this view.");
            _hiddenCategories[categoryId] = hide;
        }

        public OverrideGraphicSettings GetCategoryOverrides(ElementId categoryId) =>
            new OverrideGraphicSettings(_categoryOverrides.TryGetValue(categoryId, out OverrideGraphicSettings o) ? o : null);

        public void SetCategoryOverrides(ElementId categoryId, OverrideGraphicSettings overrideGraphicSettings)
        {
            Document?.RequireTransaction();
            // This stub stores overrides under any id without checking it. Revit rejects a
            // category that cannot be overridden in this view.
            _categoryOverrides[categoryId] = new OverrideGraphicSettings(overrideGraphicSettings);
        }

        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            new OverrideGraphicSettings(_elementOverrides.TryGetValue(elementId, out OverrideGraphicSettings o) ? o : null);

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            Document.RequireTransaction();
            if (Document.GetElement(elementId) == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.");
            _elementOverrides[elementId] = new OverrideGraphicSettings(overrideGraphicSettings);
        }

        // ---- filters ----

        public bool GetFilterVisibility(ElementId filterElementId) => _filterVisible[RequireFilter(filterElementId)];

        public void SetFilterVisibility(ElementId filterElementId, bool visibility)
        {
            Document?.RequireTransaction();
            _filterVisible[RequireFilter(filterElementId)] = visibility;
        }

        public bool GetIsFilterEnabled(ElementId filterElementId) => _filterEnabled[RequireFilter(filterElementId)];

        public void SetIsFilterEnabled(ElementId filterElementId, bool enable)
        {
            Document?.RequireTransaction();
            _filterEnabled[RequireFilter(filterElementId)] = enable;
        }

        private ElementId RequireFilter(ElementId filterElementId) =>
            _filters.Contains(filterElementId)
                ? filterElementId
                : throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is not applied to the view.");

        // ---- templates and duplicates ----

        /// <summary>A new template holding this view's settings, under the same name.</summary>
        public View CreateViewTemplate()
        {
            Document.RequireTransaction();
            if (IsTemplate) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view is already a template.");
            var template = (View)CloneElement();
            template.IsTemplate = true;
            template._viewTemplateId = ElementId.InvalidElementId;
            return Document.Add(template);
        }

        /// <summary>
        /// The template's parameters as ids. The stand-in keeps a view's graphics (overrides, hidden
        /// categories, filters, detail level) apart from its parameter list.
        /// </summary>
        public ICollection<ElementId> GetTemplateParameterIds()
        {
            if (!IsTemplate) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view is not a template.");
            return Parameters.Select(p => p.Id).ToList();
        }

        public void SetNonControlledTemplateParameterIds(ICollection<ElementId> newSet)
        {
            Document?.RequireTransaction();
            if (!IsTemplate) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view is not a template.");
            _nonControlledTemplateParameters = new HashSet<ElementId>(newSet);
        }

        /// <summary>
        /// Copies the template's graphics (detail level, category visibility and overrides, the
        /// filter set with its overrides) and its controlled parameters into this view; the view
        /// does not keep the template.
        /// </summary>
        public void ApplyViewTemplateParameters(View viewTemplate)
        {
            Document.RequireTransaction();
            if (viewTemplate == null || !viewTemplate.IsTemplate)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view is not a template.");
            _detailLevel = viewTemplate._detailLevel;
            _hiddenCategories = new Dictionary<ElementId, bool>(viewTemplate._hiddenCategories);
            _categoryOverrides = viewTemplate._categoryOverrides.ToDictionary(kv => kv.Key, kv => new OverrideGraphicSettings(kv.Value));
            _filters = viewTemplate._filters.ToList();
            _filterOverrides = viewTemplate._filterOverrides.ToDictionary(kv => kv.Key, kv => new OverrideGraphicSettings(kv.Value));
            _filterVisible = new Dictionary<ElementId, bool>(viewTemplate._filterVisible);
            _filterEnabled = new Dictionary<ElementId, bool>(viewTemplate._filterEnabled);
            foreach (Parameter p in viewTemplate.Parameters)
            {
                if (viewTemplate._nonControlledTemplateParameters.Contains(p.Id)) continue;
                Parameter mine = Parameters.FirstOrDefault(x => x.Id == p.Id);
                if (mine == null || mine.IsReadOnly) continue;
                switch (p.StorageType)
                {
                    case StorageType.Integer: mine.Set(p.AsInteger()); break;
                    case StorageType.Double: mine.Set(p.AsDouble()); break;
                    case StorageType.String: mine.Set(p.AsString()); break;
                    case StorageType.ElementId: mine.Set(p.AsElementId()); break;
                }
            }
        }

        public bool CanViewBeDuplicated(ViewDuplicateOption duplicateOption)
        {
            if (IsTemplate || this is ViewSheet || !CanBePrinted) return false;
            if (duplicateOption == ViewDuplicateOption.AsDependent)
                return ViewType != ViewType.ThreeD && ViewType != ViewType.Schedule && ViewType != ViewType.Legend && ViewType != ViewType.DraftingView;
            return true;
        }

        /// <summary>A copy of the view and its settings, named "&lt;name&gt; Copy n"; its id.</summary>
        public ElementId Duplicate(ViewDuplicateOption duplicateOption)
        {
            Document.RequireTransaction();
            if (!CanViewBeDuplicated(duplicateOption))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view cannot be duplicated with this option.");
            // The option only decides, through CanViewBeDuplicated, whether a copy is allowed.
            // This stub makes the same independent copy for every option, whereas in Revit
            // AsDependent makes a view that depends on this one, and detailing is copied only with
            // WithDetailing.
            var copy = (View)CloneElement();
            int n = 1;
            while (Document.Elements.OfType<View>().Any(v => v.ViewType == ViewType && v.IsTemplate == IsTemplate && v.Name == _name + " Copy " + n)) n++;
            copy._name = _name + " Copy " + n;
            return Document.Add(copy).Id;
        }

        internal override Element CloneElement()
        {
            var copy = (View)base.CloneElement();
            copy._hiddenElements = new HashSet<ElementId>(_hiddenElements);
            copy._hiddenCategories = new Dictionary<ElementId, bool>(_hiddenCategories);
            copy._categoryOverrides = _categoryOverrides.ToDictionary(kv => kv.Key, kv => new OverrideGraphicSettings(kv.Value));
            copy._elementOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
            copy._filters = _filters.ToList();
            copy._filterOverrides = _filterOverrides.ToDictionary(kv => kv.Key, kv => new OverrideGraphicSettings(kv.Value));
            copy._filterVisible = new Dictionary<ElementId, bool>(_filterVisible);
            copy._filterEnabled = new Dictionary<ElementId, bool>(_filterEnabled);
            copy._nonControlledTemplateParameters = new HashSet<ElementId>(_nonControlledTemplateParameters);
            copy._cropBox = CopyBox(_cropBox);
            copy.AnnotationCropOffsets = (double[])AnnotationCropOffsets.Clone();
            copy.CropShape = CropShape == null ? null : CurveLoop.CreateViaCopy(CropShape);
            return copy;
        }

        internal static BoundingBoxXYZ CopyBox(BoundingBoxXYZ b) =>
            new BoundingBoxXYZ { Min = b.Min, Max = b.Max, Transform = new Transform(b.Transform), Enabled = b.Enabled };

        /// <summary>Plans, sections, elevations and details have a crop region that can take a shape.</summary>
        internal bool HasShapeableCrop =>
            !IsTemplate && (ViewType == ViewType.FloorPlan || ViewType == ViewType.CeilingPlan || ViewType == ViewType.EngineeringPlan
                            || ViewType == ViewType.AreaPlan || ViewType == ViewType.Elevation || ViewType == ViewType.Section
                            || ViewType == ViewType.Detail);
    }

    /// <summary>The crop region of one view: its shape, its split and its annotation crop.</summary>
    public partial class ViewCropRegionShapeManager
    {
        private readonly View _view;

        internal ViewCropRegionShapeManager(View view) { _view = view; }

        public bool CanHaveShape => _view.HasShapeableCrop;
        public bool CanHaveAnnotationCrop => _view.HasShapeableCrop;
        public bool ShapeSet => _view.CropShape != null;
        public bool Split => _view.CropSplit;

        /// <summary>The active crop boundary in model coordinates: the shape, or the crop box's rectangle; empty when the crop is off.</summary>
        public IList<CurveLoop> GetCropShape()
        {
            if (!_view.CropBoxActive) return new List<CurveLoop>();
            if (_view.CropShape != null) return new List<CurveLoop> { CurveLoop.CreateViaCopy(_view.CropShape) };
            BoundingBoxXYZ b = _view.CropBox;
            XYZ[] c =
            {
                b.Transform.OfPoint(new XYZ(b.Min.X, b.Min.Y, 0)), b.Transform.OfPoint(new XYZ(b.Max.X, b.Min.Y, 0)),
                b.Transform.OfPoint(new XYZ(b.Max.X, b.Max.Y, 0)), b.Transform.OfPoint(new XYZ(b.Min.X, b.Max.Y, 0)),
            };
            return new List<CurveLoop> { CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(c[i], c[(i + 1) % 4])).ToList()) };
        }

        /// <summary>A crop shape must be one closed loop of three or more curves, lying in a plane parallel to the view.</summary>
        public bool IsCropRegionShapeValid(CurveLoop boundary)
        {
            if (boundary == null || boundary.NumberOfCurves() < 3 || boundary.IsOpen() || !boundary.HasPlane()) return false;
            XYZ normal = boundary.GetPlane().Normal;
            return normal.CrossProduct(_view.CropBox.Transform.BasisZ.Normalize()).GetLength() < 1e-6;
        }

        /// <summary>Sets the shape; the crop box becomes the shape's extents in the view's coordinates.</summary>
        public void SetCropShape(CurveLoop boundary)
        {
            _view.Document?.RequireTransaction();
            if (!CanHaveShape) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view's crop region cannot have a shape.");
            if (!IsCropRegionShapeValid(boundary)) throw new Autodesk.Revit.Exceptions.ArgumentException("The boundary is not a valid crop shape.");
            BoundingBoxXYZ box = _view.CropBox;
            Transform inverse = box.Transform.Inverse;
            List<XYZ> local = boundary.SelectMany(c => c.Tessellate()).Select(inverse.OfPoint).ToList();
            box.Min = new XYZ(local.Min(p => p.X), local.Min(p => p.Y), box.Min.Z);
            box.Max = new XYZ(local.Max(p => p.X), local.Max(p => p.Y), box.Max.Z);
            _view.CropBox = box;
            // A rectangle that fills the crop box is the plain rectangular crop, not a shape.
            bool rectangle = boundary.NumberOfCurves() == 4 && local.All(p =>
                (Math.Abs(p.X - box.Min.X) < 1e-9 || Math.Abs(p.X - box.Max.X) < 1e-9) && (Math.Abs(p.Y - box.Min.Y) < 1e-9 || Math.Abs(p.Y - box.Max.Y) < 1e-9));
            _view.CropShape = rectangle ? null : CurveLoop.CreateViaCopy(boundary);
        }

        public void RemoveCropRegionShape()
        {
            _view.Document?.RequireTransaction();
            _view.CropShape = null;
        }

        public void RemoveSplit()
        {
            _view.Document?.RequireTransaction();
            if (!_view.CropSplit) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The crop region is not split.");
            _view.CropSplit = false;
        }

        /// <summary>Annotation crop offsets from the crop box, one per side.</summary>
        public double LeftAnnotationCropOffset { get => Offset(0); set => SetOffset(0, value); }
        public double RightAnnotationCropOffset { get => Offset(1); set => SetOffset(1, value); }
        public double TopAnnotationCropOffset { get => Offset(2); set => SetOffset(2, value); }
        public double BottomAnnotationCropOffset { get => Offset(3); set => SetOffset(3, value); }

        private double Offset(int side) =>
            CanHaveAnnotationCrop ? _view.AnnotationCropOffsets[side] : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view has no annotation crop.");

        private void SetOffset(int side, double value)
        {
            _view.Document?.RequireTransaction();
            if (!CanHaveAnnotationCrop) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view has no annotation crop.");
            if (double.IsNaN(value) || value < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The offset must not be negative.");
            _view.AnnotationCropOffsets[side] = value;
        }
    }

    public partial class View3D
    {
        /// <summary>
        /// Settable in this stub; in Revit, View3D.IsPerspective is read-only and set when the view
        /// is created.
        /// </summary>
        public bool IsPerspective { get; set; }
    }

    public partial class ViewSheet
    {
        /// <summary>The sheet's extents on paper, in feet.</summary>
        public BoundingBoxUV Outline { get; set; } = new BoundingBoxUV();

        public ISet<ElementId> GetAllViewports() =>
            new HashSet<ElementId>(Document?.Elements.OfType<Viewport>().Where(vp => vp.SheetId == Id).Select(vp => vp.Id) ?? Enumerable.Empty<ElementId>());
    }

    /// <summary>
    /// A view placed on a sheet. Its box is the view's crop region at the view's scale, centred on
    /// the box centre; rotation turns the box by a quarter.
    /// </summary>
    public partial class Viewport
    {
        private XYZ _boxCenter = XYZ.Zero;
        private ViewportRotation _rotation;
        private XYZ _labelOffset = XYZ.Zero;
        private double _labelLineLength;

        public ViewportRotation Rotation { get => _rotation; set { Document?.RequireTransaction(); _rotation = value; } }
        /// <summary>The title's offset from the box's lower left corner, in the viewport's own axes.</summary>
        public XYZ LabelOffset { get => _labelOffset; set { Document?.RequireTransaction(); _labelOffset = value; } }
        public double LabelLineLength { get => _labelLineLength; set { Document?.RequireTransaction(); _labelLineLength = value; } }

        public XYZ GetBoxCenter() => _boxCenter;

        /// <summary>Moves the viewport; a pinned viewport cannot move.</summary>
        public void SetBoxCenter(XYZ newCenterPoint)
        {
            Document?.RequireTransaction();
            if (Pinned) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The viewport is pinned.");
            _boxCenter = newCenterPoint;
        }

        /// <summary>
        /// The box on the sheet. Only a cropped view has a box the stand-in can measure; the box of
        /// an uncropped view follows its contents, which needs Revit's regeneration.
        /// </summary>
        public Outline GetBoxOutline()
        {
            if (!(Document?.GetElement(ViewId) is View view) || !view.CropBoxActive)
                throw new NotSupportedException("Viewport.GetBoxOutline of an uncropped view");
            BoundingBoxXYZ crop = view.CropBox;
            double w = (crop.Max.X - crop.Min.X) / view.Scale, h = (crop.Max.Y - crop.Min.Y) / view.Scale;
            if (_rotation != ViewportRotation.None) (w, h) = (h, w);
            var half = new XYZ(w / 2, h / 2, 0);
            return new Outline(_boxCenter - half, _boxCenter + half);
        }
    }

    /// <summary>Graphic overrides: line weights, colours and patterns, fills, halftone, transparency, detail level; unset slots keep the view's own.</summary>
    public partial class OverrideGraphicSettings
    {
        public ElementId ProjectionLinePatternId { get; private set; } = ElementId.InvalidElementId;
        public ElementId CutLinePatternId { get; private set; } = ElementId.InvalidElementId;
        public bool IsSurfaceForegroundPatternVisible { get; private set; } = true;
        public bool IsCutForegroundPatternVisible { get; private set; } = true;
        public bool Halftone { get; private set; }
        /// <summary>0 (opaque) to 100.</summary>
        public int Transparency { get; private set; }
        public ViewDetailLevel DetailLevel { get; private set; } = ViewDetailLevel.Undefined;

        public OverrideGraphicSettings SetProjectionLinePatternId(ElementId linePatternId) { ProjectionLinePatternId = linePatternId; return this; }
        public OverrideGraphicSettings SetCutLinePatternId(ElementId linePatternId) { CutLinePatternId = linePatternId; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool visible) { IsSurfaceForegroundPatternVisible = visible; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternVisible(bool visible) { IsCutForegroundPatternVisible = visible; return this; }
        public OverrideGraphicSettings SetHalftone(bool halftone) { Halftone = halftone; return this; }
        public OverrideGraphicSettings SetDetailLevel(ViewDetailLevel detailLevel) { DetailLevel = detailLevel; return this; }

        public OverrideGraphicSettings SetSurfaceTransparency(int transparency)
        {
            if (transparency < 0 || transparency > 100)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The transparency must be between 0 and 100.");
            Transparency = transparency;
            return this;
        }
    }
}
