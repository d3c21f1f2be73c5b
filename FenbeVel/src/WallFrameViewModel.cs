/*
 * Backs a WPF dialog that lays out two frame systems on a vertical wall face and creates, updates,
 * previews or selects them through WallFrameEngine. The chosen face is kept as three fields: the
 * wall's UniqueId, a stable reference string for the face and an optional existing system id,
 * whose presence switches execution from creating a system to updating one. Every Revit action
 * runs inside a RaiseRevit callback that starts with Check, and IsLoading disables the commands
 * until that callback or its error handler clears it. Settings are loaded under the "WallFrame"
 * key in the constructor and saved again in Dispose, with families and materials kept by name and
 * not by element id.
 */
using Autodesk.Revit.DB;
using FenbeVel.WPF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace FenbeVel
{
    public sealed class WallFrameViewModel : RevitViewModelBase, IDisposable
    {
        /// <summary>
        /// Persisted shape of the dialog state; family and material choices are stored as display
        /// names, which RestoreChoice maps back to element ids in the open document.
        /// </summary>
        public sealed class Settings
        {
            public string FamilyName1 { get; set; }
            public string FamilyName2 { get; set; }
            public string MaterialName1 { get; set; }
            public string MaterialName2 { get; set; }
            public double OriginXmm { get; set; }
            public double OriginYmm { get; set; }
            public double MinimumLengthMm { get; set; } = 50;
            public double EdgeClearanceMm { get; set; }
            public double OpeningClearanceMm { get; set; }
            public WallFrameSystemRequest System1 { get; set; } = new();
            /// <summary>
            /// By default the second system runs along World Horizontal with a 100 mm face offset.
            /// </summary>
            public WallFrameSystemRequest System2 { get; set; } = new WallFrameSystemRequest { ReferenceDirection = "World Horizontal", FaceOffsetMm = 100 };
        }

        private readonly Document _document;
        private readonly Window _owner;
        private bool _disposed;
        /// <summary>
        /// _reference is null until a face or an existing system is picked, and most commands stay
        /// disabled until then; _systemId is non-null only after a system is loaded or generated.
        /// </summary>
        private string _host, _reference, _systemId;
        public WallFrameSystemRequest System1 { get; private set; }
        public WallFrameSystemRequest System2 { get; private set; }

        public event Action PreviewChanged;
        public string[] Directions { get; } = { "World Vertical", "World Horizontal", "Face U", "Face V" };
        public string[] OutputModes { get; } = { "DirectShape", "Family" };
        public string[] Profiles { get; } = { "Solid Rect", "Hollow Rect", "C-Channel" };
        public FamilyChoice[] Families { get; }
        public FamilyChoice[] Materials { get; }
        public List<WallFrameMemberResult> PreviewMembers { get; } = new();
        public double OriginXmm { get; set; }
        public double OriginYmm { get; set; }
        public double MinimumLengthMm { get; set; } = 50;
        public double EdgeClearanceMm { get; set; }
        public double OpeningClearanceMm { get; set; }
        public ICommand PickExistingCommand { get; }
        public ICommand PickOriginCommand { get; }
        public ICommand PickCommand { get; }
        public ICommand PreviewCommand { get; }
        public ICommand GenerateCommand { get; }
        public ICommand UpdateCommand { get; }
        public ICommand SelectCommand { get; }
        public ICommand CreateFilterCommand { get; }
        public ICommand ExecuteCommand { get; }

        /// <summary>
        /// Reads "Update Selected System" while a system id is held, matching ExecuteCommand, which
        /// then runs an update.
        /// </summary>
        public string ExecutionLabel => _systemId == null ? "Generate Frame" : "Update Selected System";
        public string SourceSummary => _reference == null
            ? "Chưa chọn mặt tường hoặc hệ hiện có."
            : _systemId == null
                ? "Đã chọn mặt — chế độ tạo hệ mới."
                : "Đã nạp hệ — chế độ cập nhật, không tạo chồng.";

        /// <summary>
        /// These values come from plain fields with no change notification, so this raises it by
        /// hand. InvalidateRequerySuggested makes WPF re-run the CanExecute checks that read
        /// _reference and _systemId.
        /// </summary>
        private void NotifySource()
        {
            OnPropertyChanged(nameof(ExecutionLabel));
            OnPropertyChanged(nameof(SourceSummary));
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        public WallFrameViewModel(Autodesk.Revit.UI.UIDocument uidoc, Window owner)
        {
            _document = uidoc.Document; _owner = owner;
            // A null result from Load falls back to default Settings, and null systems inside it
            // fall back the same way below.
            var settings = AQSettingsManager.Load<Settings>("WallFrame") ?? new Settings();
            System1 = settings.System1 ?? new WallFrameSystemRequest();
            OriginXmm = settings.OriginXmm; OriginYmm = settings.OriginYmm; MinimumLengthMm = settings.MinimumLengthMm;
            EdgeClearanceMm = settings.EdgeClearanceMm; OpeningClearanceMm = settings.OpeningClearanceMm;
            System2 = settings.System2 ?? new WallFrameSystemRequest { ReferenceDirection = "World Horizontal", FaceOffsetMm = 100 };
            // Saved ids are reset to -1 because the stored names, not ids, choose the family type
            // and material; RestoreChoice sets them again.
            System1.FamilySymbolId = System2.FamilySymbolId = -1; System1.MaterialId = System2.MaterialId = -1;
            // Only family types in Structural Framing whose family is curve-driven structural are
            // offered as frame families.
            Families = new FilteredElementCollector(_document).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_StructuralFraming)
                .Cast<FamilySymbol>().Where(s => s.Family.FamilyPlacementType == FamilyPlacementType.CurveDrivenStructural)
                .Select(s => new FamilyChoice { Id = s.Id.Value, Name = s.Family.Name + " : " + s.Name }).ToArray();
            // A "Default" entry with Id -1 heads the material list, so the -1 used for no material
            // still matches a listed choice.
            Materials = new[] { new FamilyChoice { Id = -1, Name = "Default" } }.Concat(new FilteredElementCollector(_document).OfClass(typeof(Material))
                .Cast<Material>().Select(m => new FamilyChoice { Id = m.Id.Value, Name = m.Name })).ToArray();
            RestoreChoice(System1, settings.FamilyName1, settings.MaterialName1);
            RestoreChoice(System2, settings.FamilyName2, settings.MaterialName2);
            ExecuteCommand = new RelayCommand(() => Run(false, _systemId != null), () => !IsLoading && _reference != null);
            // Permission is checked on the UI thread before the call and again inside the Revit
            // callback. IsLoading is cleared on both the success and the error path.
            CreateFilterCommand = new RelayCommand(() =>
            {
                if (!AObveTix.Require("WallFrame")) return;
                IsLoading = true;
                RaiseRevit(app => { Check(app); if (!AObveTix.IsAllowed("WallFrame")) throw new InvalidOperationException("Không có quyền Wall Frame."); StatusText = WallFrameFilter.CreateAndApply(_document, app.ActiveUIDocument.ActiveGraphicalView); IsLoading = false; },
                    ex => { IsLoading = false; StatusText = ex.Message; });
            }, () => !IsLoading);
            // Selects in Revit the element ids WallFrameEngine reports for the loaded system; the
            // command is enabled only while a system id is held.
            SelectCommand = new RelayCommand(() => RaiseRevit(app =>
            {
                Check(app);
                app.ActiveUIDocument.Selection.SetElementIds(WallFrameEngine.GetExistingIds(_document, _systemId).Select(id => new ElementId(id)).ToList());
            }, ex => StatusText = ex.Message), () => !IsLoading && _systemId != null);
            PickOriginCommand = new RelayCommand(PickOrigin, () => !IsLoading && _reference != null);
            PickExistingCommand = new RelayCommand(PickExisting, () => !IsLoading);
            PickCommand = new RelayCommand(Pick, () => !IsLoading);
            PreviewCommand = new RelayCommand(() => Run(true, false), () => !IsLoading && _reference != null);
            GenerateCommand = new RelayCommand(() => Run(false, false), () => !IsLoading && _reference != null);
            UpdateCommand = new RelayCommand(() => Run(false, true), () => !IsLoading && _systemId != null);
            StatusText = "Chọn mặt tường phẳng đứng; hai hệ có góc xoay và offset riêng.";
        }

        /// <summary>
        /// A name sets an id only when exactly one entry has that name. No match, or two family
        /// types both shown as "Frame : 100x50", gives -1.
        /// </summary>
        private void RestoreChoice(WallFrameSystemRequest system, string familyName, string materialName)
        {
            var family = Families.Where(f => f.Name == familyName).ToArray();
            var material = Materials.Where(m => m.Name == materialName).ToArray();
            system.FamilySymbolId = family.Length == 1 ? family[0].Id : -1;
            system.MaterialId = material.Length == 1 ? material[0].Id : -1;
        }

        /// <summary>
        /// Throws when the dialog is disposed, no document is active, or the active document is not
        /// the one this view model was built for.
        /// </summary>
        private void Check(Autodesk.Revit.UI.UIApplication app)
        {
            if (_disposed || app.ActiveUIDocument == null || !app.ActiveUIDocument.Document.Equals(_document))
                throw new InvalidOperationException("Document đã đổi hoặc cửa sổ đã đóng.");
        }

        /// <summary>
        /// Hides the owner window while the user picks a face and shows it again in finally,
        /// whether the pick succeeds, is cancelled or throws.
        /// </summary>
        private void Pick()
        {
            IsLoading = true;
            RaiseRevit(app =>
            {
                Check(app); _owner.Hide();
                try
                {
                    var reference = app.ActiveUIDocument.Selection.PickObject(Autodesk.Revit.UI.Selection.ObjectType.Face,
                        new TypeSelectionFilter<Wall>(), "Chọn mặt tường phẳng đứng.");
                    var wall = _document.GetElement(reference.ElementId) as Wall ?? throw new InvalidOperationException("Mặt chọn phải thuộc Wall.");
                    var face = wall.GetGeometryObjectFromReference(reference) as PlanarFace;
                    // The normal's Z part must be within 1e-6 of zero, so only vertical planar
                    // faces pass; top faces and curved faces are rejected.
                    if (face == null || Math.Abs(face.FaceNormal.Z) > 1e-6) throw new InvalidOperationException("Chọn mặt bên phẳng đứng, không chọn mặt đỉnh hoặc mặt cong.");
                    InvalidatePreview();
                    // Picking a new face clears _systemId, so the next Execute creates a new
                    // system instead of updating the one loaded before.
                    _host = wall.UniqueId; _reference = reference.ConvertToStableRepresentation(_document); _systemId = null;
                    NotifySource();
                    StatusText = "Đã chọn mặt tường. Preview trước khi tạo.";
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { StatusText = "Đã hủy chọn; giữ nguồn trước đó."; }
                finally { _owner.Show(); IsLoading = false; }
            }, ex => { IsLoading = false; StatusText = ex.Message; });
        }

        private void PickOrigin()
        {
            IsLoading = true;
            RaiseRevit(app =>
            {
                Check(app); _owner.Hide();
                try
                {
                    // Re-parses the stored face reference so the origin is measured on the current
                    // geometry of that face.
                    var oldReference = Reference.ParseFromStableRepresentation(_document, _reference);
                    var source = _document.GetElement(oldReference.ElementId).GetGeometryObjectFromReference(oldReference) as PlanarFace
                        ?? throw new InvalidOperationException("Mặt nguồn đã mất; chọn lại mặt tường.");
                    var point = app.ActiveUIDocument.Selection.PickObject(Autodesk.Revit.UI.Selection.ObjectType.PointOnElement, "Chọn điểm gốc lưới trên mặt tường.").GlobalPoint;
                    var projected = source.Project(point)?.XYZPoint ?? throw new InvalidOperationException("Không chiếu được điểm lên mặt nguồn.");
                    var relative = projected - source.Origin;
                    // Z × face normal gives the horizontal direction along the face. For a face
                    // normal of (1,0,0) this is (0,1,0), so OriginXmm measures along world Y.
                    var normal = XYZ.BasisZ.CrossProduct(source.FaceNormal).Normalize();
                    // Distances come in feet and are multiplied by 304.8 to get millimetres, so a
                    // point 2 ft along the face from its Origin gives OriginXmm = 609.6.
                    OriginXmm = relative.DotProduct(normal) * 304.8;
                    OriginYmm = relative.DotProduct(XYZ.BasisZ) * 304.8;
                    OnPropertyChanged(nameof(OriginXmm)); OnPropertyChanged(nameof(OriginYmm));
                    InvalidatePreview(); StatusText = "Đã đặt gốc lưới; Preview để kiểm tra bố trí.";
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { StatusText = "Đã hủy; giữ gốc lưới trước đó."; }
                finally { _owner.Show(); IsLoading = false; }
            }, ex => { IsLoading = false; StatusText = ex.Message; });
        }

        private void PickExisting()
        {
            IsLoading = true;
            RaiseRevit(app =>
            {
                Check(app); _owner.Hide();
                try
                {
                    var selected = app.ActiveUIDocument.Selection.GetElementIds();
                    // A single preselected element is used directly; with zero or several
                    // selected, the user is asked to pick one element.
                    long framingId = selected.Count == 1
                        ? selected.First().Value
                        : app.ActiveUIDocument.Selection.PickObject(Autodesk.Revit.UI.Selection.ObjectType.Element,
                            "Chọn một thanh Wall Frame để nạp lại hệ và thông số.").ElementId.Value;
                    var request = WallFrameEngine.ReadSystemRequest(_document, framingId);
                    WallFrameEngine.Execute(_document, request);
                    // Loading an existing member sets _systemId, which puts the dialog in update
                    // mode so Execute does not create a second system.
                    _host = request.HostUniqueId; _reference = request.FaceStableReference; _systemId = request.ExistingSystemId;
                    NotifySource();
                    // System1 and System2 have private setters and no automatic notification, so
                    // each changed property is announced below.
                    System1 = request.System1; System2 = request.System2;
                    OriginXmm = request.OriginXmm; OriginYmm = request.OriginYmm; MinimumLengthMm = request.MinimumLengthMm;
                    EdgeClearanceMm = request.EdgeClearanceMm; OpeningClearanceMm = request.OpeningClearanceMm;
                    OnPropertyChanged(nameof(EdgeClearanceMm)); OnPropertyChanged(nameof(OpeningClearanceMm)); OnPropertyChanged(nameof(System1));
                    OnPropertyChanged(nameof(System2)); OnPropertyChanged(nameof(OriginXmm)); OnPropertyChanged(nameof(OriginYmm));
                    OnPropertyChanged(nameof(MinimumLengthMm)); InvalidatePreview();
                    StatusText = "Đã nạp lại hệ. Chỉnh thông số rồi Preview hoặc Update Selected System.";
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { StatusText = "Đã hủy; giữ hệ trước đó."; }
                finally { _owner.Show(); IsLoading = false; }
            }, ex => { IsLoading = false; StatusText = ex.Message; });
        }

        /// <summary>
        /// Copies every system field into a new object, so the request built in Run keeps its
        /// values if the user edits the dialog before the Revit callback runs.
        /// </summary>
        private static WallFrameSystemRequest Copy(WallFrameSystemRequest s) => new WallFrameSystemRequest
        {
            Enabled = s.Enabled, ReferenceDirection = s.ReferenceDirection, RotationAngleDeg = s.RotationAngleDeg,
            SpacingMm = s.SpacingMm, FaceOffsetMm = s.FaceOffsetMm, FlipNormal = s.FlipNormal,
            OutputMode = s.OutputMode, Profile = s.Profile, WidthMm = s.WidthMm, DepthMm = s.DepthMm,
            ThicknessMm = s.ThicknessMm, MaterialId = s.MaterialId, FamilySymbolId = s.FamilySymbolId
        };

        private void Run(bool preview, bool update)
        {
            // Preview needs no permission, while Generate and Update need it here and again inside
            // the callback.
            if (!preview && !AObveTix.Require("WallFrame"))
            { StatusText = "Không có quyền Wall Frame."; return; }
            var request = new WallFrameRequest
            {
                HostUniqueId = _host, FaceStableReference = _reference, PreviewOnly = preview,
                ExistingSystemId = update ? _systemId : null,
                System1 = Copy(System1), System2 = Copy(System2),
                OriginXmm = OriginXmm, OriginYmm = OriginYmm, MinimumLengthMm = MinimumLengthMm,
                EdgeClearanceMm = EdgeClearanceMm, OpeningClearanceMm = OpeningClearanceMm
            };
            IsLoading = true;
            RaiseRevit(app =>
            {
                Check(app); if (!preview && !AObveTix.IsAllowed("WallFrame")) throw new InvalidOperationException("Quyền đã thay đổi; không tạo frame.");
                var result = WallFrameEngine.Execute(_document, request);
                // The preview list is replaced in full and listeners are told, whether the run was
                // a preview or a real build.
                PreviewMembers.Clear(); PreviewMembers.AddRange(result.Members); PreviewChanged?.Invoke();
                // After a real run, the returned system id becomes the one that Update and Select
                // act on.
                if (!preview) { _systemId = result.SystemId; NotifySource(); }
                ItemCount = result.Members.Count;
                StatusText = $"{(preview ? "Dự kiến" : "Đã tạo")}: {result.Members.Count} thanh; tổng {result.TotalLengthMm:F1} mm; {result.Status}. {string.Join("; ", result.Warnings)}";
                IsLoading = false;
            }, ex => { IsLoading = false; StatusText = ex.Message; });
        }

        /// <summary>
        /// Clears the preview members and raises PreviewChanged; called whenever the source face,
        /// origin or loaded system changes.
        /// </summary>
        public void InvalidatePreview()
        {
            PreviewMembers.Clear();
            PreviewChanged?.Invoke();
        }

        /// <summary>
        /// Runs only once; the saved copies have ids reset to -1, while the names are looked up
        /// from the live ids. A name is null when its id matches no listed choice.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return; _disposed = true;
            var s1 = Copy(System1); var s2 = Copy(System2); s1.FamilySymbolId = s2.FamilySymbolId = -1; s1.MaterialId = s2.MaterialId = -1;
            AQSettingsManager.Save("WallFrame", new Settings
            {
                System1 = s1, System2 = s2, FamilyName1 = Families.FirstOrDefault(f => f.Id == System1.FamilySymbolId)?.Name,
                FamilyName2 = Families.FirstOrDefault(f => f.Id == System2.FamilySymbolId)?.Name, MaterialName1 = Materials.FirstOrDefault(m => m.Id == System1.MaterialId)?.Name,
                MaterialName2 = Materials.FirstOrDefault(m => m.Id == System2.MaterialId)?.Name, OriginXmm = OriginXmm, OriginYmm = OriginYmm, MinimumLengthMm = MinimumLengthMm,
                EdgeClearanceMm = EdgeClearanceMm, OpeningClearanceMm = OpeningClearanceMm
            });
        }

        /// <summary>
        /// Id holds the ElementId value of a family type or material, or -1 for the Default
        /// material entry.
        /// </summary>
        public sealed class FamilyChoice { public long Id { get; set; } public string Name { get; set; } }
    }
}
