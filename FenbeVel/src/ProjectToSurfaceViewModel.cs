/*
 * Snaps point-located family instances to a surface along a world axis, using either one picked
 * face or the faces of selected model elements. OnSelectionChanged splits the current Revit
 * selection into targets and surface elements, and rebuilds the list of writable length parameters
 * from the first target. PickFace stores the picked face as a stable reference string.
 * ExecuteProject either parses that string back or builds a ReferenceIntersector over the surface
 * elements. In one transaction it finds a hit for each target through IntersectFace or
 * IntersectRay, then either rewrites the location point or adds the signed distance to the chosen
 * parameter. The _isPicking flag keeps selection events from rebuilding the lists while either
 * operation runs; settings are loaded in the constructor and saved in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// View model for the projection window; it holds the selection-derived lists and option flags,
    /// and implements IDisposable so Dispose can detach the selection handler and save settings.
    /// </summary>
    public class ProjectToSurfaceViewModel : RevitViewModelBase, IDisposable
    {
        private readonly UIDocument _uidoc;
        private readonly ProjectToSurfaceWindow _window;
        /// <summary>
        /// True while a face pick or projection runs; OnSelectionChanged returns early while it is
        /// set, so selection events raised during that work do not rebuild the target and surface
        /// lists.
        /// </summary>
        private bool _isPicking;
        private bool _useFacePick;
        private bool _useParameter;
        private bool _isDisposed;

        private Document _doc => _uidoc.Document;

        private List<ElementId> _targets  = new List<ElementId>();  // Point Based instances
        /// <summary>
        /// Selected model-category elements that are neither targets nor curve elements; in ray
        /// mode they are the only elements the intersector tests.
        /// </summary>
        private List<ElementId> _surfaceIds = new List<ElementId>();
        /// <summary>
        /// The face picked by PickFace, kept as a stable representation string so ExecuteProject
        /// can resolve it again against the current document; empty means no face has been picked.
        /// </summary>
        private string _pickedFaceStableRef = "";
        private string _pickedFaceName = "";

        // Axis: Z (Up), X, Y
        private string _selectedAxis = "Z";
        // Surface side to snap to: Top, Bottom, Nearest
        private string _snapSide = "Top";

        public ObservableCollection<string> ParamOptions { get; } = new ObservableCollection<string>();

        private string _selectedParam = "";

        /// <summary>
        /// Setting the axis also raises the three IsAxis flags, because the radio-style bindings
        /// read those rather than the string.
        /// </summary>
        public string SelectedAxis
        {
            get => _selectedAxis;
            set
            {
                _selectedAxis = value;
                OnPropertyChanged(nameof(SelectedAxis));
                OnPropertyChanged(nameof(IsAxisZ));
                OnPropertyChanged(nameof(IsAxisX));
                OnPropertyChanged(nameof(IsAxisY));
            }
        }

        /// <summary>
        /// Setters ignore false, so only the option being checked changes the axis and unchecking
        /// the previous option does nothing.
        /// </summary>
        public bool IsAxisZ { get => _selectedAxis == "Z"; set { if (value) SelectedAxis = "Z"; } }
        public bool IsAxisX { get => _selectedAxis == "X"; set { if (value) SelectedAxis = "X"; } }
        public bool IsAxisY { get => _selectedAxis == "Y"; set { if (value) SelectedAxis = "Y"; } }

        public string SnapSide
        {
            get => _snapSide;
            set
            {
                _snapSide = value;
                OnPropertyChanged(nameof(SnapSide));
                OnPropertyChanged(nameof(IsSnapTop));
                OnPropertyChanged(nameof(IsSnapBottom));
                OnPropertyChanged(nameof(IsSnapNearest));
            }
        }

        /// <summary>
        /// As with the axis flags, a false assignment is ignored; any stored side other than Top or
        /// Bottom is treated by both intersect methods like Nearest.
        /// </summary>
        public bool IsSnapTop     { get => _snapSide == "Top";     set { if (value) SnapSide = "Top"; } }
        public bool IsSnapBottom  { get => _snapSide == "Bottom";  set { if (value) SnapSide = "Bottom"; } }
        public bool IsSnapNearest { get => _snapSide == "Nearest"; set { if (value) SnapSide = "Nearest"; } }

        /// <summary>
        /// Switching surface mode changes which state SurfaceText and IsSurfaceValid read, so they
        /// and CanExecute are raised again.
        /// </summary>
        public bool UseFacePick
        {
            get => _useFacePick;
            set
            {
                _useFacePick = value;
                OnPropertyChanged(nameof(UseFacePick));
                OnPropertyChanged(nameof(SurfaceText));
                OnPropertyChanged(nameof(IsSurfaceValid));
                OnPropertyChanged(nameof(CanExecute));
            }
        }

        public bool UseParameter
        {
            get => _useParameter;
            set
            {
                _useParameter = value;
                OnPropertyChanged(nameof(UseParameter));
                OnPropertyChanged(nameof(UseMovePoint));
                OnPropertyChanged(nameof(CanExecute));
            }
        }

        /// <summary>
        /// Inverse view of UseParameter for a second radio option; setting it writes UseParameter,
        /// which raises the related notifications.
        /// </summary>
        public bool UseMovePoint
        {
            get => !_useParameter;
            set
            {
                UseParameter = !value;
                OnPropertyChanged(nameof(UseMovePoint));
            }
        }

        public string SelectedParam
        {
            get => _selectedParam;
            set
            {
                _selectedParam = value;
                OnPropertyChanged(nameof(SelectedParam));
                OnPropertyChanged(nameof(CanExecute));
            }
        }

        public string TargetsText => _targets.Any()
            ? $"{_targets.Count} element(s) to drape"
            : "0 elements to drape";

        public string SurfaceText
        {
            get
            {
                if (UseFacePick)
                    return !string.IsNullOrEmpty(_pickedFaceStableRef) ? "Face: " + _pickedFaceName : "No face picked";
                return _surfaceIds.Any() ? $"{_surfaceIds.Count} surface element(s)" : "No surface selected";
            }
        }

        public bool IsTargetsValid => _targets.Any();

        public bool IsSurfaceValid => UseFacePick
            ? !string.IsNullOrEmpty(_pickedFaceStableRef)
            : _surfaceIds.Any();

        /// <summary>
        /// Projection is allowed only with at least one target, a surface for the current mode, no
        /// run in progress and, in parameter mode, a chosen parameter name.
        /// </summary>
        public bool CanExecute => IsTargetsValid && IsSurfaceValid && !IsLoading
                                  && (!UseParameter || !string.IsNullOrEmpty(SelectedParam));

        public ICommand ProjectCommand  { get; }
        public ICommand PickFaceCommand { get; }
        public ICommand RefreshCommand  { get; }

        /// <summary>
        /// Commands are created first; settings are then written straight to backing fields, so no
        /// change notifications fire for them. An empty axis or side falls back to Z or Top, and a
        /// null parameter name falls back to empty.
        /// </summary>
        public ProjectToSurfaceViewModel(UIDocument uidoc, ProjectToSurfaceWindow window)
        {
            _uidoc  = uidoc;
            _window = window;

            ProjectCommand  = new RelayCommand(ExecuteProject, () => CanExecute);
            PickFaceCommand = new RelayCommand(PickFace);
            RefreshCommand  = new RelayCommand(OnSelectionChanged);

            // Load settings
            var s = AQSettingsManager.Load<ProjectToSurfaceSettings>("ProjectToSurface");
            _selectedAxis    = string.IsNullOrEmpty(s.SelectedAxis)    ? "Z"   : s.SelectedAxis;
            _useFacePick     = s.UseFacePick;
            _useParameter    = s.UseParameter;
            _selectedParam   = s.SelectedParam ?? "";
            _snapSide        = string.IsNullOrEmpty(s.SnapSide)        ? "Top" : s.SnapSide;

            // Keeps the lists in step with Revit's selection from here on, and Dispose removes
            // this handler; the immediate call seeds the lists from whatever is already selected.
            _uidoc.Application.SelectionChanged += OnSelectionChangedHandler;
            OnSelectionChanged();
        }

        private void OnSelectionChangedHandler(object sender, Autodesk.Revit.UI.Events.SelectionChangedEventArgs e)
            => OnSelectionChanged();

        private void OnSelectionChanged()
        {
            // A pick or projection is running, and the selection change it causes must not replace
            // the targets mid-operation.
            if (_isPicking) return;

            _targets.Clear();
            _surfaceIds.Clear();

            foreach (var id in _uidoc.Selection.GetElementIds())
            {
                var elem = _doc.GetElement(id);
                if (elem == null) continue;

                // A point-located family instance becomes a target and is never also a surface;
                // any other model-category element except curve elements becomes a surface
                // candidate, and annotation or uncategorized elements are dropped.
                if (elem is FamilyInstance fi && fi.Location is LocationPoint)
                {
                    _targets.Add(id);
                }
                else if (!(elem is CurveElement) && elem.Category != null
                         && elem.Category.CategoryType == CategoryType.Model)
                {
                    _surfaceIds.Add(id);
                }
            }

            RefreshParamOptions();
            SelectedCount = _targets.Count;
            ItemCount     = _targets.Count;
            NotifyStatus();
        }

        private void RefreshParamOptions()
        {
            // Candidates come only from the first target that still resolves: writable doubles
            // whose data type is length, de-duplicated by name and sorted; with no targets the
            // list is empty.
            var first = _targets.Select(id => _doc.GetElement(id)).FirstOrDefault(e => e != null);
            var names = first == null ? null
                : first.Parameters.Cast<Parameter>()
                      .Where(p => p.StorageType == StorageType.Double && !p.IsReadOnly && IsLengthParam(p))
                      .Select(p => p.Definition.Name)
                      .Distinct()
                      .OrderBy(n => n)
                      .ToList();
            names = names ?? new List<string>();

            // Only refresh when the options actually changed (avoids UI flicker).
            if (names.SequenceEqual(ParamOptions)) return;

            ParamOptions.Clear();
            foreach (var n in names) ParamOptions.Add(n);
            // If the kept choice is no longer offered, it falls back to the first option, or to
            // empty when there are none; for example, options Elevation and Offset with a saved
            // Height select Elevation.
            if (!ParamOptions.Contains(_selectedParam))
            {
                _selectedParam = ParamOptions.FirstOrDefault() ?? "";
                OnPropertyChanged(nameof(SelectedParam));
            }
        }

        // Keep only parameters whose data type is a length.
        private static bool IsLengthParam(Parameter p)
        {
            try
            {
                // Any exception while reading the data type makes the parameter count as
                // non-length, so it is left out of the options.
                ForgeTypeId dt = p.Definition.GetDataType();
                return dt != null && dt == SpecTypeId.Length;
            }
            catch { return false; }
        }

        /// <summary>
        /// Text, validity and CanExecute are all computed from the lists, so they are raised
        /// together; InvalidateRequerySuggested prompts WPF command bindings to re-query whether
        /// commands can run.
        /// </summary>
        private void NotifyStatus()
        {
            OnPropertyChanged(nameof(TargetsText));
            OnPropertyChanged(nameof(SurfaceText));
            OnPropertyChanged(nameof(IsTargetsValid));
            OnPropertyChanged(nameof(IsSurfaceValid));
            OnPropertyChanged(nameof(CanExecute));
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Busy state feeds CanExecute, so projection is disabled while a run is active.
        /// </summary>
        private void SetBusy(bool v) { IsLoading = v; OnPropertyChanged(nameof(CanExecute)); CommandManager.InvalidateRequerySuggested(); }

        // ================================================================== pick face

        private void PickFace()
        {
            // Set before the pick so the selection change caused by picking is ignored; the
            // finally block clears it whether the pick succeeds, is cancelled or throws.
            _isPicking = true;
            RaiseRevit(app =>
            {
                try
                {
                    var reference = _uidoc.Selection.PickObject(ObjectType.Face, "Chọn một bề mặt để chiếu đối tượng lên...");
                    var elem = _doc.GetElement(reference);
                    _pickedFaceStableRef = reference.ConvertToStableRepresentation(_doc);
                    // The name is used only for display, and defaults to Face when the element
                    // cannot be resolved.
                    _pickedFaceName      = elem?.Name ?? "Face";

                    // Bound state is changed through the window's dispatcher, and a successful
                    // pick also switches to face mode.
                    _window.Dispatcher.Invoke(() =>
                    {
                        UseFacePick = true;
                        StatusText  = $"Picked face on '{_pickedFaceName}'.";
                        NotifyStatus();
                    });
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                catch (Exception ex) { AQLogger.ErrorSilent("ProjectToSurface.PickFace failed", ex); }
                finally { _isPicking = false; }
            });
        }

        // ================================================================== project

        // Unit direction for the currently selected axis.
        private XYZ AxisDir()
        {
            // Any value other than X or Y, including an unexpected saved setting, yields the Z
            // direction.
            switch (_selectedAxis)
            {
                case "X": return XYZ.BasisX;
                case "Y": return XYZ.BasisY;
                default:  return XYZ.BasisZ;
            }
        }

        // Replaces only the selected axis component of `origin` with the hit point,
        // keeping the other two components unchanged (cosmetic axis projection).
        private XYZ ReplaceAxis(XYZ origin, XYZ hit)
        {
            // For axis Z, origin (1, 2, 3) and hit (1.2, 2.5, 7.5) give (1, 2, 7.5).
            if (_selectedAxis == "X") return new XYZ(hit.X, origin.Y, origin.Z);
            if (_selectedAxis == "Y") return new XYZ(origin.X, hit.Y, origin.Z);
            return new XYZ(origin.X, origin.Y, hit.Z);
        }

        // ReferenceIntersector needs a 3D view: use the active one if it is a
        // non-template 3D view, otherwise the first non-template 3D view in the document.
        private View3D GetUsable3DView()
        {
            if (_doc.ActiveView is View3D v && !v.IsTemplate)
                return v;

            // Returns null when the document has no non-template 3D view, which ExecuteProject
            // reports as a status message.
            return new FilteredElementCollector(_doc).OfClass(typeof(View3D))
                .Cast<View3D>().FirstOrDefault(x => !x.IsTemplate);
        }

        // ================================================================== project

        private void ExecuteProject()
        {
            // These guards repeat the CanExecute checks, so a direct invocation still reports what
            // is missing instead of running.
            if (!IsTargetsValid)
            { StatusText = "Select point-based family instances to drape."; return; }
            if (!IsSurfaceValid)
            { StatusText = UseFacePick ? "Pick a face first." : "Select a surface element."; return; }

            SetBusy(true);
            // Selection events are ignored until the finally block or the error handler clears
            // this flag.
            _isPicking = true;
            RaiseRevit(app =>
            {
                try
                {
                    var axis = AxisDir();

                    ReferenceIntersector ri = null;
                    Autodesk.Revit.DB.Face face = null;
                    Transform faceXf = Transform.Identity;

                    if (UseFacePick)
                    {
                        if (string.IsNullOrEmpty(_pickedFaceStableRef))
                        { StatusText = "No face picked."; SetBusy(false); _isPicking = false; return; }

                        // Parsing the stored string on each run resolves the face in the current
                        // document; if the element or its geometry is gone, face is null and the
                        // run stops with a message.
                        var faceRef = Reference.ParseFromStableRepresentation(_doc, _pickedFaceStableRef);
                        var elem    = _doc.GetElement(faceRef);
                        face    = elem?.GetGeometryObjectFromReference(faceRef) as Autodesk.Revit.DB.Face;
                        // Instance geometry is in the instance's own coordinates, so its transform
                        // is kept for IntersectFace; other elements use the identity.
                        faceXf  = (elem as Instance)?.GetTransform() ?? Transform.Identity;
                        if (face == null)
                        { StatusText = "Picked face is no longer valid — pick again."; SetBusy(false); _isPicking = false; return; }
                    }
                    else
                    {
                        var view3D = GetUsable3DView();
                        if (view3D == null)
                        {
                            StatusText = "Cần mở (hoặc có) một 3D view để bắn tia.";
                            SetBusy(false); _isPicking = false; return;
                        }
                        // Only the selected surface elements are tested, only faces are reported,
                        // and elements in linked models are not searched.
                        ri = new ReferenceIntersector(_surfaceIds, FindReferenceTarget.Face, view3D);
                        ri.FindReferencesInRevitLinks = false;
                    }

                    int ok = 0, skip = 0;
                    // Iterating a copy means that clearing or refilling _targets cannot alter this
                    // loop.
                    var targetIds = _targets.ToList();

                    // The progress callback updates the bar and status on the window's dispatcher
                    // at background priority.
                    var reporter = new AQProgressReporter(targetIds.Count, 50, pct =>
                    {
                        _window.Dispatcher.Invoke(() =>
                        {
                            ProgressValue = pct;
                            StatusText    = $"Projecting ({pct:F0}%)...";
                        }, System.Windows.Threading.DispatcherPriority.Background);
                    });

                    using (var t = new Transaction(_doc, "AQ Project to Surface"))
                    {
                        t.Start();
                        // Failure handling is set before any change is made, and failures are
                        // cleared after a rollback.
                        var opts = t.GetFailureHandlingOptions();
                        opts.SetFailuresPreprocessor(new AQJoinFailurePreprocessor(false));
                        opts.SetClearAfterRollback(true);
                        t.SetFailureHandlingOptions(opts);

                        // Each target has its own try block: an exception or a missing location,
                        // hit or usable parameter counts as skipped and the loop continues, and
                        // the reporter steps in finally for every target.
                        foreach (var id in targetIds)
                        {
                            try
                            {
                                var elem = _doc.GetElement(id);
                                if (!(elem?.Location is LocationPoint lp)) { skip++; continue; }

                                XYZ origin = lp.Point;
                                // The hit is a model-space point on the surface, on the axis line
                                // through the element's location, or null when there is none.
                                XYZ hit    = UseFacePick
                                    ? IntersectFace(face, faceXf, origin, axis)
                                    : IntersectRay(ri, origin, axis);

                                if (hit == null) { skip++; continue; }

                                if (_useParameter)
                                {
                                    var param = elem.LookupParameter(_selectedParam);
                                    if (param == null || param.IsReadOnly || param.StorageType != StorageType.Double)
                                    { skip++; continue; }
                                    // Drape elevation = origin + signed distance along axis (Revit internal ft).
                                    double dist = (hit - origin).DotProduct(axis);
                                    // For axis Z, origin Z 3.0 and hit Z 7.5 give a dist of 4.5,
                                    // so a parameter holding 10.0 becomes 14.5; a hit below the
                                    // origin gives a negative dist.
                                    param.Set(param.AsDouble() + dist);
                                }
                                else
                                {
                                    // Move mode changes only the axis coordinate of the location
                                    // point.
                                    lp.Point = ReplaceAxis(origin, hit);
                                }
                                ok++;
                            }
                            catch { skip++; }
                            finally { reporter.Step(); }
                        }
                        // A rollback leaves the model unchanged; the status reports it, and the
                        // outer finally still clears the busy state and progress.
                        if (t.Commit() != TransactionStatus.Committed)
                        { StatusText = "⚠ Transaction was rolled back — no changes applied."; return; }
                    }

                    reporter.Complete();
                    // For 8 targets with 2 misses this reads "Projected 6, skipped 2."
                    StatusText = $"✓ Projected {ok}" + (skip > 0 ? $", skipped {skip}." : ".");
                }
                finally { SetBusy(false); _isPicking = false; ProgressValue = 0; }
            },
            ex =>
            {
                // Error callback given to RaiseRevit: it logs the exception, resets the same flags
                // as the finally block and shows the message.
                AQLogger.ErrorSilent("ProjectToSurface.ExecuteProject failed", ex);
                SetBusy(false); _isPicking = false; ProgressValue = 0;
                StatusText = "Error: " + ex.Message;
            });
        }

        // ray casting: dirs = [+axis, -axis]; Bottom and Top modes both cast in both
        // directions and pick the hit whose surface normal faces the required side.
        private XYZ IntersectRay(ReferenceIntersector ri, XYZ origin, XYZ axisDir)
        {
            var hits = new List<ReferenceWithContext>();
            // Hits from both directions are merged and then sorted by Proximity, so the first
            // matching entry is the closest one on either side.
            var hu = ri.Find(origin, axisDir);
            var hd = ri.Find(origin, -axisDir);
            if (hu != null) hits.AddRange(hu);
            if (hd != null) hits.AddRange(hd);

            var all = hits.Where(h => h?.GetReference()?.GlobalPoint != null)
                          .OrderBy(h => h.Proximity)
                          .ToList();
            // Null means no surface lies on the axis line through the origin, and the caller
            // counts the target as skipped.
            if (all.Count == 0) return null;

            // Side preference: sign = 1 (Top) | -1 (Bottom) | 0 (Nearest — no filter)
            int needSign = _snapSide == "Top" ? 1 : _snapSide == "Bottom" ? -1 : 0;
            // With axis Z and Top, a face normal of (0, 0, 1) gives 1 > 0.01 and is taken, while
            // (0, 0, -1) gives -1 and is passed over; the nearest qualifying hit wins because the
            // list is sorted.
            if (needSign != 0)
            {
                foreach (var h in all)
                {
                    var r = h.GetReference();
                    var n = FaceNormalAtHit(r);
                    if (n != null && n.DotProduct(axisDir) * needSign > 0.01)
                        return r.GlobalPoint;
                }
            }
            // When no hit has a suitable normal, or in Nearest mode, the closest hit in either
            // direction is used.
            return all.First().GetReference().GlobalPoint;
        }

        // Model-space normal of the referenced face at the reference's hit point.
        private XYZ FaceNormalAtHit(Reference r)
        {
            try
            {
                var elem = _doc.GetElement(r);
                if (elem == null) return null;

                var face = elem.GetGeometryObjectFromReference(r) as Autodesk.Revit.DB.Face;
                if (face == null) return null;

                // The global hit point is mapped into the instance's coordinates and projected
                // onto the face to get a UV; the normal there is mapped back to model space and
                // normalized.
                Transform tf = (elem as Instance)?.GetTransform() ?? Transform.Identity;
                var localPoint = tf.Inverse.OfPoint(r.GlobalPoint);
                var proj = face.Project(localPoint);
                // A null result, whether from a failed projection or any exception, makes
                // IntersectRay pass over this hit when filtering by side.
                if (proj == null) return null;

                return tf.OfVector(face.ComputeNormal(proj.UVPoint)).Normalize();
            }
            catch { return null; }
        }

        // Intersects a bounded line through the origin along the axis with the picked face
        // (in the face owner's local coordinates) and returns the hit in model coordinates.
        private Autodesk.Revit.DB.XYZ IntersectFace(Autodesk.Revit.DB.Face face, Transform tf, Autodesk.Revit.DB.XYZ origin, Autodesk.Revit.DB.XYZ axisDir)
        {
            // The point and direction are moved into the face owner's coordinates, where the face
            // geometry lives.
            var localOrigin  = tf.Inverse.OfPoint(origin);
            var localAxisDir = tf.Inverse.OfVector(axisDir).Normalize();

            // A bounded line along the picked axis, through the origin.
            const double reach = 10000.0; // feet
            // The line spans 10000 ft on each side of the origin, so surfaces farther than that
            // along the axis are not found.
            Autodesk.Revit.DB.Line line = Autodesk.Revit.DB.Line.CreateBound(
                localOrigin - localAxisDir * reach,
                localOrigin + localAxisDir * reach);
            if (face.Intersect(line, out Autodesk.Revit.DB.IntersectionResultArray intersections)
                == Autodesk.Revit.DB.SetComparisonResult.Overlap && intersections != null && intersections.Size > 0)
            {
                // Snap preference: candidate hits whose surface normal matches Top/Bottom
                // preference are preferred; otherwise use the nearest hit.
                int needSign = _snapSide == "Top" ? 1
                             : _snapSide == "Bottom" ? -1 : 0;
                Autodesk.Revit.DB.IntersectionResult nearest = null, preferred = null;
                double nearestDist = double.MaxValue, preferredDist = double.MaxValue;
                // One pass keeps the nearest hit overall and the nearest hit whose normal meets
                // the side test, using the same 0.01 threshold as IntersectRay; in Nearest mode no
                // normal is evaluated.
                for (int i = 0; i < intersections.Size; i++)
                {
                    var r = intersections[i];
                    if (r == null) continue;
                    double d = r.XYZPoint.DistanceTo(localOrigin);
                    if (d < nearestDist) { nearestDist = d; nearest = r; }
                    if (needSign != 0 && d < preferredDist)
                    {
                        var proj = face.Project(r.XYZPoint);
                        if (proj != null && face.ComputeNormal(proj.UVPoint).DotProduct(localAxisDir) * needSign > 0.01)
                        { preferredDist = d; preferred = r; }
                    }
                }
                // A side-matching hit wins, otherwise the nearest is used, and the point is
                // returned in model coordinates.
                var hit = preferred ?? nearest;
                if (hit != null)
                    return tf.OfPoint(hit.XYZPoint);
            }
            // Null when the line misses the face.
            return null;
        }

        public void Dispose()
        {
            // Calls after the first do nothing.
            if (_isDisposed) return;
            _isDisposed = true;
            // Unsubscribing and saving each have their own catch, so a failure to detach the
            // handler does not stop the settings from being saved, and neither lets an exception
            // leave Dispose.
            try { _uidoc.Application.SelectionChanged -= OnSelectionChangedHandler; } catch { }
            try
            {
                AQSettingsManager.Save("ProjectToSurface", new ProjectToSurfaceSettings
                {
                    SelectedAxis  = this.SelectedAxis,
                    UseFacePick   = this.UseFacePick,
                    UseParameter  = this.UseParameter,
                    SelectedParam = this.SelectedParam,
                    SnapSide      = this.SnapSide,
                });
            }
            catch { }
        }
    }
}
