/*
 * Backs a Revit window that lists the document's materials, edits the selected material's
 * parameters, and runs a face tool that picks a material from a face, paints a face or removes
 * paint from it. Document work runs inside lambdas handed to RaiseRevit. Results reach the
 * observable collections through Dispatch, which invokes synchronously on the WPF application
 * dispatcher, and the UI lambdas that touch the collections first check _disposed. Choosing a
 * material reloads its parameter rows, and the apply command writes the edited rows back in one
 * transaction. Search texts and window size are read in the constructor and saved in Dispose, and
 * picked faces are resolved through split-face regions and through stair runs and landings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FenbeVel.WPF;
using FenbeVel.WPF.BeldaTra;
using WpfColor = System.Windows.Media.Color;

namespace FenbeVel
{
    /// <summary>
    /// View model for the material window. Dispose must be called when the window closes, both to
    /// save its settings and to stop queued callbacks from changing the collections.
    /// </summary>
    public class MaterialFaceModel : RevitViewModelBase, IDisposable
    {
        /// <summary>
        /// Supplies the Document used by every command and the Revit main window handle that
        /// receives the ESC key.
        /// </summary>
        private readonly UIDocument _uidoc;
        /// <summary>
        /// Set only by Dispose. Lambdas queued before that call still run, so each one that edits
        /// the collections returns early once this is true.
        /// </summary>
        private bool _disposed;

        // Used to end an in-progress PickObject by sending ESC to the Revit window.
        private const uint WM_KEYDOWN = 0x0100;
        /// <summary>
        /// Sent as the wParam of the posted WM_KEYDOWN.
        /// </summary>
        private const int VK_ESCAPE = 0x1B;

        /// <summary>
        /// Queues the message without waiting, so StopCurrentTool returns before Revit handles the
        /// key.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Brings the Revit main window forward so the posted ESC is delivered to it.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Backing list of MaterialView. RefreshMaterials rebuilds it completely, while the new,
        /// duplicate, rename and delete commands edit it in place. All changes happen inside
        /// Dispatch, that is, on the UI thread.
        /// </summary>
        public ObservableCollection<MaterialRow> Materials { get; } = new ObservableCollection<MaterialRow>();
        /// <summary>
        /// Rows for the selected material, sorted by name. The apply and clear commands read each
        /// row's IsModified and OriginalValue.
        /// </summary>
        public ObservableCollection<ParameterItem> MaterialParameters { get; } = new ObservableCollection<ParameterItem>();

        private string _materialName;
        /// <summary>
        /// Filled from the selected row's name and from a picked face's material name.
        /// </summary>
        public string MaterialName
        {
            get => _materialName;
            set => SetProperty(ref _materialName, value);
        }

        /// <summary>
        /// Default collection view over Materials. Its filter reads SearchText each time the view
        /// is refreshed.
        /// </summary>
        public ICollectionView MaterialView { get; }

        private MaterialRow? _selectedMaterial;
        /// <summary>
        /// Every assignment reloads the parameter rows, even an assignment of the same row.
        /// Assigning null empties the parameters but leaves MaterialName with its previous text.
        /// </summary>
        public MaterialRow? SelectedMaterial
        {
            get => _selectedMaterial;
            set
            {
                SetProperty(ref _selectedMaterial, value);
                if (value != null)
                {
                    MaterialName = value.Name;
                }
                LoadMaterialParameters();
            }
        }

        // Search texts and window size are persisted for the next session
        private string _searchText;
        /// <summary>
        /// Setting this refreshes MaterialView so the filter runs again. The null-conditional call
        /// covers the case where no view exists yet.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                SetProperty(ref _searchText, value);
                MaterialView?.Refresh();
            }
        }

        private string _parameterSearchText;
        /// <summary>
        /// Same pattern as SearchText, but it refreshes the parameter view.
        /// </summary>
        public string ParameterSearchText
        {
            get => _parameterSearchText;
            set
            {
                SetProperty(ref _parameterSearchText, value);
                MaterialParametersView?.Refresh();
            }
        }

        public ICollectionView MaterialParametersView { get; }

        /// <summary>
        /// These defaults match the fallbacks the constructor uses when the saved size is not
        /// positive.
        /// </summary>
        private double _windowWidth = 950;
        private double _windowHeight = 600;

        public double WindowWidth { get => _windowWidth; set => SetProperty(ref _windowWidth, value); }
        public double WindowHeight { get => _windowHeight; set => SetProperty(ref _windowHeight, value); }

        /// <summary>
        /// The pick, paint and remove commands all call StartTool and differ only in the
        /// FaceToolMode they pass.
        /// </summary>
        public ICommand PickFaceCommand { get; }
        public ICommand PaintCommand { get; }
        public ICommand RemovePaintCommand { get; }
        public ICommand RefreshMaterialsCommand { get; }
        public ICommand NewMaterialCommand { get; }
        public ICommand DuplicateMaterialCommand { get; }
        public ICommand RenameMaterialCommand { get; }
        public ICommand DeleteMaterialCommand { get; }
        public ICommand ApplyMaterialChangesCommand { get; }
        public ICommand ClearMaterialChangesCommand { get; }

        /// <summary>
        /// The order of steps matters. Saved values go into fields, the collection views and
        /// filters are created next, and RefreshMaterials runs last because its UI callback calls
        /// MaterialView.Refresh, which must already be assigned.
        /// </summary>
        public MaterialFaceModel(UIDocument uidoc)
        {
            _uidoc = uidoc;

            // Restore the last search text and the window frame. Width and
            // height use fallbacks because a DTO written by an older build
            // may leave them at the property type's default of 0.
            var settings = AQSettingsManager.Load<MaterialFaceSettings>("MaterialFace");
            // For example, a saved width of 0 becomes 950, while a saved width of 1200 is kept.
            _windowWidth  = settings.WindowWidth  > 0 ? settings.WindowWidth  : 950;
            _windowHeight = settings.WindowHeight > 0 ? settings.WindowHeight : 600;
            // Writing the fields directly skips the setters, so no view Refresh is attempted
            // before the views exist.
            _searchText = settings.SearchText ?? "";
            _parameterSearchText = settings.ParameterSearchText ?? "";

            PickFaceCommand = new RelayCommand(() => StartTool(FaceToolMode.Pick));
            PaintCommand = new RelayCommand(() => StartTool(FaceToolMode.Paint));
            RemovePaintCommand = new RelayCommand(() => StartTool(FaceToolMode.Remove));
            RefreshMaterialsCommand = new RelayCommand(RefreshMaterials);
            NewMaterialCommand = new RelayCommand(NewMaterial);
            DuplicateMaterialCommand = new RelayCommand(DuplicateMaterial);
            RenameMaterialCommand = new RelayCommand(RenameMaterial);
            DeleteMaterialCommand = new RelayCommand(DeleteMaterial);
            ApplyMaterialChangesCommand = new RelayCommand(ApplyMaterialChangesAction);
            ClearMaterialChangesCommand = new RelayCommand(ClearMaterialChangesAction);

            MaterialView = CollectionViewSource.GetDefaultView(Materials);
            // A blank search shows every row. Otherwise a row is kept when its name or its
            // ShadingRgb text contains the search text, ignoring case; for example, "brick"
            // matches "Brick, Common".
            MaterialView.Filter = o => o is MaterialRow r
                && (string.IsNullOrWhiteSpace(SearchText) ||
                    r.Name.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    r.ShadingRgb.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0);

            MaterialParametersView = CollectionViewSource.GetDefaultView(MaterialParameters);
            // Only the parameter name is matched, never its value.
            MaterialParametersView.Filter = o => o is ParameterItem p
                && (string.IsNullOrWhiteSpace(ParameterSearchText) ||
                    p.Name.IndexOf(ParameterSearchText, StringComparison.OrdinalIgnoreCase) >= 0);

            RefreshMaterials();
        }

        /// <summary>
        /// Snapshots all document materials on the Revit thread and republishes the rows on the UI
        /// thread, reselecting the previously selected material by name.
        /// </summary>
        private void RefreshMaterials()
        {
            // Rows are collected in the Revit lambda and handed to the UI thread in one step.
            // Dispatch uses Invoke, so the Revit lambda waits until the list has been rebuilt.
            RaiseRevit(app =>
            {
                IList<MaterialRow> rows = MaterialFaceEngine.CollectMaterials(_uidoc.Document);

                Dispatch(() =>
                {
                    if (_disposed) return;
                    // The name is read before Clear because the rebuilt list holds new row
                    // objects, so the earlier selection can only be found again by name.
                    string prevName = SelectedMaterial?.Name;
                    Materials.Clear();
                    foreach (MaterialRow row in rows)
                    {
                        Materials.Add(row);
                    }
                    ItemCount = Materials.Count;
                    MaterialView.Refresh();

                    // Reselect the material that was selected before the refresh.
                    if (prevName != null)
                    {
                        // The match is an exact, case-sensitive name comparison. When no row has
                        // that name, SelectedMaterial keeps its previous value.
                        var match = Materials.FirstOrDefault(r => r.Name == prevName);
                        if (match != null) SelectedMaterial = match;
                    }
                });
            });
        }

        /// <summary>
        /// Creates a new, empty material, inserts it at the top of the list and selects it.
        /// </summary>
        private void NewMaterial()
        {
            // The transaction is committed whether or not CreateMaterial returns a row. A null row
            // changes only the status text.
            RaiseRevit(app =>
            {
                if (_disposed) return;
                Document doc = _uidoc.Document;
                MaterialRow newRow;

                using (Transaction t = new Transaction(doc, "FenbeVel: New Material"))
                {
                    t.Start();
                    // The status message uses newRow.Name rather than the requested text, so it
                    // shows the name the engine actually produced.
                    newRow = MaterialFaceEngine.CreateMaterial(doc, "New Material");
                    t.Commit();
                }

                if (newRow == null)
                {
                    Dispatch(() => StatusText = "Failed to create material.");
                    return;
                }

                Dispatch(() =>
                {
                    if (_disposed) return;
                    // The new row goes to the top instead of its sorted position. The list keeps
                    // this order until the next full refresh.
                    Materials.Insert(0, newRow);
                    SelectedMaterial = newRow;
                    ItemCount = Materials.Count;
                    StatusText = $"Created: '{newRow.Name}'.";
                });
            });
        }

        /// <summary>
        /// Clones the selected material under a name of the user's choosing. The caller is prompted
        /// for the name; a failed copy is reported in the status bar.
        /// </summary>
        private void DuplicateMaterial()
        {
            // The name dialog runs on the calling thread before any Revit work starts. The name
            // and the source id are copied into locals so that a later change of selection does
            // not affect the lambda.
            if (SelectedMaterial == null) return;

            // The destination name is asked up front, so the copy is created under that name.
            // Cancelling the dialog simply creates nothing.
            string defaultName = "Copy of " + SelectedMaterial.Name;
            // A cancelled dialog yields null. A blank answer returns in the same way, and nothing
            // is created.
            string newName = AQInputDialog.Show("Enter name for the copy:", "Duplicate Material", defaultName)?.Trim();
            if (string.IsNullOrWhiteSpace(newName)) return;

            ElementId sourceId = SelectedMaterial.MaterialId;

            RaiseRevit(app =>
            {
                if (_disposed) return;
                Document doc = _uidoc.Document;
                // If the source material no longer exists, the lambda returns without a status
                // message.
                if (!(doc.GetElement(sourceId) is Autodesk.Revit.DB.Material src))
                {
                    return;
                }

                MaterialRow newRow;
                using (Transaction t = new Transaction(doc, "FenbeVel: Duplicate Material"))
                {
                    t.Start();
                    newRow = MaterialFaceEngine.DuplicateMaterialWithName(doc, src, newName);
                    t.Commit();
                }

                if (newRow == null)
                {
                    Dispatch(() => StatusText = "Failed to duplicate material.");
                    return;
                }

                // The name is copied once so that the status text and the deferred selection both
                // use the same value.
                string capturedName = newRow.Name;
                Dispatch(() =>
                {
                    if (_disposed) return;
                    Materials.Insert(0, newRow);
                    // Refreshing right after Insert lets the filter judge the new row before it is
                    // selected.
                    MaterialView.Refresh();
                    ItemCount = Materials.Count;
                    StatusText = $"Duplicated: '{capturedName}'.";

                    // Defer selection until the UI has rendered the new row.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Loaded,
                        new Action(() => {
                            if (_disposed) return;
                            SelectedMaterial = newRow;
                            MaterialName = capturedName;
                        }));
                });
            });
        }

        /// <summary>
        /// Renames the selected material in the active document. Revit enforces a unique name, so
        /// a name that already exists is reported with a concise message.
        /// </summary>
        private void RenameMaterial()
        {
            // The comparison below is ordinal, so a change of case only, such as "brick" to
            // "Brick", still goes ahead.
            if (SelectedMaterial == null) return;

            string oldName = SelectedMaterial.Name;
            string newName = AQInputDialog.Show("Enter new name:", "Rename Material", oldName)?.Trim();

            if (string.IsNullOrWhiteSpace(newName)) return;
            if (newName.Equals(oldName, StringComparison.Ordinal)) return;

            ElementId sourceId = SelectedMaterial.MaterialId;

            RaiseRevit(app =>
            {
                if (_disposed) return;
                Document doc = _uidoc.Document;
                if (!(doc.GetElement(sourceId) is Autodesk.Revit.DB.Material target))
                {
                    return;
                }

                using (Transaction t = new Transaction(doc, "FenbeVel: Rename Material"))
                {
                    t.Start();
                    try
                    {
                        // If Revit refuses the name, the transaction is rolled back and the
                        // exception message chooses the status. A message containing "already"
                        // produces the short duplicate-name text; any other message is shown in
                        // full.
                        target.Name = newName;
                        t.Commit();
                    }
                    catch (Exception ex)
                    {
                        t.RollBack();
                        Dispatch(() => StatusText = ex.Message.Contains("already", StringComparison.OrdinalIgnoreCase)
                            ? $"Name '{newName}' already exists."
                            : $"Rename failed: {ex.Message}");
                        return;
                    }
                }

                // Collected after the commit so the fresh row carries the new name and its sorted
                // index.
                IList<MaterialRow> rows = MaterialFaceEngine.CollectMaterials(doc);
                Dispatch(() =>
                {
                    if (_disposed) return;
                    // Replace only the renamed row instead of rebuilding the whole list.
                    ElementId renamedId = sourceId;
                    // The row is found by ElementId because its name has changed.
                    MaterialRow? oldRow = Materials.FirstOrDefault(r => r.MaterialId == renamedId);
                    if (oldRow != null) Materials.Remove(oldRow);

                    // Collect returns rows ordered by name — locate the fresh row for the same
                    // ElementId so it can be inserted at its sorted position.
                    MaterialRow? newRow = rows.FirstOrDefault(r => r.MaterialId == renamedId);
                    if (newRow != null)
                    {
                        // Worked example: the collected rows are [A, B, C] and the renamed row is
                        // B at index 1. After the old row is removed, Materials is [A, C], and
                        // inserting at 1 gives [A, B, C]. An index at or past the end appends
                        // instead.
                        int targetIdx = rows.IndexOf(newRow);
                        if (targetIdx < Materials.Count)
                            Materials.Insert(targetIdx, newRow);
                        else
                            Materials.Add(newRow);
                    }

                    ItemCount = Materials.Count;
                    MaterialView.Refresh();

                    // Selection is set after the refresh so the selected row is already in the
                    // filtered view. This assignment also reloads its parameters.
                    if (newRow != null) SelectedMaterial = newRow;

                    StatusText = $"Renamed '{oldName}' → '{newName}'.";
                });
            });
        }

        /// <summary>
        /// Deletes the selected material after a confirmation prompt. If Revit refuses the deletion,
        /// the user gets the reason in the status bar.
        /// </summary>
        private void DeleteMaterial()
        {
            // The name and id are read before the confirmation and the Revit call, so both
            // messages refer to the material that was selected when the command ran.
            if (SelectedMaterial == null) return;

            string name = SelectedMaterial.Name;
            if (!AQMessageBox.ShowQuestion($"Are you sure you want to delete '{name}'?\nThis action cannot be undone.", "Delete Material"))
            {
                return;
            }
            ElementId sourceId = SelectedMaterial.MaterialId;

            RaiseRevit(app =>
            {
                if (_disposed) return;
                Document doc = _uidoc.Document;
                using (Transaction t = new Transaction(doc, "FenbeVel: Delete Material"))
                {
                    t.Start();
                    try
                    {
                        // Revit may refuse the deletion. In that case the transaction is rolled
                        // back and the exception message becomes the status text.
                        doc.Delete(sourceId);
                        t.Commit();
                    }
                    catch (Exception ex)
                    {
                        t.RollBack();
                        Dispatch(() => StatusText = $"Cannot delete '{name}': {ex.Message}");
                        return;
                    }
                }

                Dispatch(() =>
                {
                    if (_disposed) return;
                    // The row is removed by id. If no row matches, the count and status are still
                    // updated.
                    var row = Materials.FirstOrDefault(r => r.MaterialId == sourceId);
                    if (row != null) Materials.Remove(row);
                    ItemCount = Materials.Count;
                    MaterialView.Refresh();
                    StatusText = $"Deleted: '{name}'.";
                });
            });
        }


        /// <summary>
        /// Ends a PickObject loop that is already running by posting ESC to Revit. That makes the
        /// pending pick throw OperationCanceledException, which breaks the loop in StartTool. The
        /// key is posted whether or not a pick is in progress.
        /// </summary>
        private void StopCurrentTool()
        {
            if (_uidoc == null) return;
            IntPtr hWnd = _uidoc.Application.MainWindowHandle;
            SetForegroundWindow(hWnd);
            PostMessage(hWnd, WM_KEYDOWN, (IntPtr)VK_ESCAPE, IntPtr.Zero);
        }

        /// <summary>
        /// Starts the face tool loop: pick a face, then paint, remove paint, or report its material.
        /// Each iteration runs inside the Revit API context and marshals UI updates onto the dispatcher.
        /// The loop exits on OperationCanceledException (ESC pressed in the viewport).
        /// </summary>
        private void StartTool(FaceToolMode mode)
        {
            // The earlier tool is told to stop before a new loop is queued. The material id is
            // read here, on the UI thread, before the Revit lambda runs.
            StopCurrentTool();
            // Without a selection this is InvalidElementId. That only matters in Paint mode.
            ElementId paintMatId = SelectedMaterial?.MaterialId ?? ElementId.InvalidElementId;

            RaiseRevit(app =>
            {
                if (_disposed) return;
                Document doc = _uidoc.Document;
                Autodesk.Revit.DB.Material matToPaint = null;
                // Pick and Remove need no material, so matToPaint stays null for them.
                if (mode == FaceToolMode.Paint)
                {
                    if (paintMatId == ElementId.InvalidElementId)
                    {
                        AQMessageBox.ShowWarning("Please select a material before painting!");
                        return;
                    }
                    matToPaint = doc.GetElement(paintMatId) as Autodesk.Revit.DB.Material;
                    if (matToPaint == null)
                    {
                        AQMessageBox.ShowWarning("Selected material not found in document.");
                        return;
                    }
                }

                // The loop repeats picks until ESC throws OperationCanceledException. Every other
                // exception is reported, and picking stops.
                while (true)
                {
                    try
                    {
                        // The default arm covers Remove.
                        string prompt = mode switch
                        {
                            FaceToolMode.Pick   => "PICK: Select a face to pick material (ESC to stop)...",
                            FaceToolMode.Paint  => $"PAINT: Applying '{matToPaint?.Name}' (ESC to stop)...",
                            _                   => "REMOVE: Select a face to remove paint (ESC to stop)..."
                        };

                        // Blocks until a face is chosen or ESC is pressed. ESC surfaces as
                        // OperationCanceledException in the outer catch.
                        Reference pickedRef = _uidoc.Selection.PickObject(ObjectType.Face, prompt);
                        Element elem = doc.GetElement(pickedRef);
                        if (elem == null)
                        {
                            Dispatch(() => StatusText = "Unable to get face. Please try again.");
                            continue;
                        }

                        // For stairs, the host can be the id of a run or landing rather than
                        // elem.Id. Paint, RemovePaint and the material lookup all use that host
                        // id.
                        var (host, face) = ResolveFace(doc, elem, pickedRef, _uidoc.ActiveView);
                        ElementId hostId = host;

                        if (face == null || hostId == ElementId.InvalidElementId)
                        {
                            Dispatch(() => StatusText = "Unable to get face. Please try again.");
                            continue;
                        }

                        // A face divided with Split Face carries regions; use the region under the picked point.
                        bool isSplitFace = false;
                        // The tolerance is in Revit internal length units. A point lying on a
                        // region projects with a distance near 0, and the first region that
                        // qualifies wins. If no region qualifies, the whole face is kept and the
                        // tag stays empty.
                        if (face.HasRegions && pickedRef.GlobalPoint != null)
                        {
                            foreach (var region in face.GetRegions())
                            {
                                IntersectionResult intersectionResult = region.Project(pickedRef.GlobalPoint);
                                if (intersectionResult != null && intersectionResult.Distance < 0.001)
                                {
                                    face = region;
                                    isSplitFace = true;
                                    break;
                                }
                            }
                        }
                        string tag = isSplitFace ? " [Split Region]" : "";

                        if (mode == FaceToolMode.Pick)
                        {
                            // When no material can be determined, Pick mode changes nothing, not
                            // even the status text.
                            ElementId id = FaceMaterialId(doc, hostId, face, elem);

                            if (id != ElementId.InvalidElementId)
                            {
                                var pickedMat = doc.GetElement(id) as Autodesk.Revit.DB.Material;
                                string pickedName = pickedMat?.Name ?? "";
                                Dispatch(() =>
                                {
                                    // Highlight the picked row and update the name textbox.
                                    if (_disposed) return;
                                    MaterialName = pickedName;
                                    // This match ignores case, unlike the exact-name reselection
                                    // in RefreshMaterials.
                                    var match = Materials.FirstOrDefault(r =>
                                        r.Name.Equals(pickedName, StringComparison.OrdinalIgnoreCase));
                                    if (match != null) SelectedMaterial = match;
                                    StatusText = $"Picked '{pickedName}'{tag}.";
                                });
                            }
                        }
                        else
                        {
                            string txName = mode == FaceToolMode.Remove ? "FenbeVel: Remove Paint" : "FenbeVel: Paint Material";
                            using (Transaction t = new Transaction(doc, txName))
                            {
                                t.Start();
                                try
                                {
                                    if (mode == FaceToolMode.Remove)
                                    {
                                        doc.RemovePaint(hostId, face);
                                    }
                                    else
                                    {
                                        // matToPaint cannot be null here, because Paint mode
                                        // returned earlier when the material was missing.
                                        doc.Paint(hostId, face, matToPaint.Id);
                                    }
                                    t.Commit();
                                    if (mode == FaceToolMode.Remove)
                                    {
                                        Dispatch(() => StatusText = $"Removed Paint{tag}.");
                                    }
                                    else
                                    {
                                        Dispatch(() => StatusText = $"Painted '{matToPaint.Name}'{tag}.");
                                    }
                                }
                                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                                {
                                    t.RollBack();
                                    bool inGroup = elem.GroupId != ElementId.InvalidElementId;
                                    Dispatch(() => StatusText = inGroup
                                        ? "Cannot paint: element is inside a group. Enter Edit Group mode first."
                                        : "Operation not permitted on this element.");
                                }
                                catch (Autodesk.Revit.Exceptions.ArgumentException)
                                {
                                    // Revit rejected this particular face. The category name
                                    // identifies the element in the message.
                                    t.RollBack();
                                    string catName = elem.Category?.Name ?? "element";
                                    Dispatch(() => StatusText = $"Cannot paint this face of {catName} — Revit rejected it.");
                                }
                            }
                        }
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        break; // user pressed ESC
                    }
                    catch (Exception ex)
                    {
                        Dispatch(() => StatusText = $"Error: {ex.Message}");
                        break;
                    }
                }
            });
        }

        /// <summary>The material a picked face shows: paint, else the face's own, else the category's.</summary>
        private static ElementId FaceMaterialId(Document doc, ElementId hostId, Face face, Element elem)
        {
            ElementId id = ElementId.InvalidElementId;

            // Check if face is painted.
            // If it IS painted, return the overridden material ID.
            if (face.Reference != null && doc.IsPainted(hostId, face))
            {
                id = doc.GetPaintedMaterial(hostId, face);
            }

            // if not painted, use the face's own material.
            if (id == ElementId.InvalidElementId)
            {
                id = face.MaterialElementId;
            }

            // if FaceMaterial is not found, use the category default.
            if (id == ElementId.InvalidElementId)
            {
                id = elem.Category?.Material?.Id ?? ElementId.InvalidElementId;
            }
            return id;
        }

        /// <summary>
        /// Resolves the painted element and face from a pick result. Stairs return enclosing solids;
        /// resolve by picked point across runs and landings instead of casting.
        /// </summary>
        private static (ElementId hostId, Face? face) ResolveFace(Document doc, Element elem, Reference pickedRef, View? view)
        {
            if (!(elem is Stairs))
            {
                // Direct (non-stairs) path - the reference already carries the picked face.
                if (elem.GetGeometryObjectFromReference(pickedRef) is Face directFace)
                {
                    return (elem.Id, directFace);
                }
            }

            XYZ? point = pickedRef.GlobalPoint;
            if (point == null) return (ElementId.InvalidElementId, null);

            foreach (ElementId candidateId in PaintTargets(elem))
            {
                // The picked element is reused instead of being fetched again from the document.
                Element target = candidateId == elem.Id ? elem : doc.GetElement(candidateId);
                if (target == null) continue;
                Face? face = FindFaceNearPoint(target, point, view);
                if (face != null) return (candidateId, face);
            }

            return (ElementId.InvalidElementId, null);
        }

        /// <summary>Stairs yield every run and landing; everything else is its own target.</summary>
        private static IEnumerable<ElementId> PaintTargets(Element elem)
        {
            if (elem is Stairs stairs)
            {
                foreach (ElementId id in stairs.GetStairsRuns()) yield return id;
                foreach (ElementId id in stairs.GetStairsLandings()) yield return id;
            }
            else
            {
                yield return elem.Id;
            }
        }

        /// <summary>Face the point projects onto; instance geometry is resolved through its transform.</summary>
        private static Face? FindFaceNearPoint(Element elem, XYZ point, View? view)
        {
            foreach (Options options in GeometryOptions(view))
            {
                GeometryElement geo;
                try
                {
                    geo = elem.get_Geometry(options);
                }
                catch
                {
                    continue;
                }
                if (geo == null) continue;

                foreach (GeometryObject obj in geo)
                {
                    foreach (Face face in GetFaces(obj))
                    {
                        IntersectionResult result = face.Project(point);
                        if (result != null && result.Distance < 0.001) return face;
                    }
                }
            }
            return null;
        }

        /// <summary>View-specific geometry first, then fine-detail geometry.</summary>
        private static IEnumerable<Options> GeometryOptions(View? view)
        {
            if (view != null)
            {
                yield return new Options {
                    ComputeReferences = true,
                    IncludeNonVisibleObjects = false,
                    View = view
                };
            }
            yield return new Options {
                ComputeReferences = true,
                IncludeNonVisibleObjects = false,
                DetailLevel = ViewDetailLevel.Fine
            };
        }

        /// <summary>All faces of a solid or instance geometry, resolved through the instance transform.</summary>
        private static IEnumerable<Face> GetFaces(GeometryObject obj)
        {
            if (obj is Solid solid)
            {
                foreach (Face face in solid.Faces) yield return face;
            }
            else if (obj is GeometryInstance instance)
            {
                foreach (GeometryObject sub in instance.GetInstanceGeometry())
                    foreach (Face face in GetFaces(sub)) yield return face;
            }
        }

        /// <summary>
        /// With no selection, the list is cleared immediately. Otherwise the parameters are read in
        /// a Revit lambda. Entries without a definition name are skipped, and the rows are sorted
        /// by name with the default string comparer before the UI list is replaced.
        /// </summary>
        private void LoadMaterialParameters()
        {
            if (SelectedMaterial == null)
            {
                MaterialParameters.Clear();
                return;
            }

            ElementId matId = SelectedMaterial.MaterialId;
            RaiseRevit(app =>
            {
                var mat = _uidoc.Document.GetElement(matId) as Autodesk.Revit.DB.Material;
                if (mat == null) return;

                List<ParameterItem> tempParams = new List<ParameterItem>();
                foreach (Parameter p in mat.Parameters)
                {
                    if (p.Definition != null && !string.IsNullOrEmpty(p.Definition.Name))
                    {
                        string pName = p.Definition.Name;
                        string pValue = GetParameterValueString(p);
                        bool isReadOnly = p.IsReadOnly;
                        tempParams.Add(new ParameterItem(pName, pValue, isReadOnly));
                    }
                }

                tempParams = tempParams.OrderBy(p => p.Name).ToList();

                Dispatch(() =>
                {
                    if (_disposed) return;
                    MaterialParameters.Clear();
                    foreach (var item in tempParams)
                    {
                        MaterialParameters.Add(item);
                    }
                    // Refresh the filter so the new parameters respect any active search text
                    MaterialParametersView?.Refresh();
                });
            });
        }

        /// <summary>
        /// Doubles are converted from internal units into the parameter's unit and formatted as
        /// "0.##" with the invariant culture. For example, 3.14159 becomes "3.14" and 2.0 becomes
        /// "2". If the conversion throws, the raw internal value is formatted instead. Integer and
        /// ElementId parameters prefer Revit's display string.
        /// </summary>
        private string GetParameterValueString(Parameter p)
        {
            if (p == null) return "";
            switch (p.StorageType)
            {
                case StorageType.Double:
                    try
                    {
                        double val = UnitUtils.ConvertFromInternalUnits(p.AsDouble(), p.GetUnitTypeId());
                        return val.ToString("0.##", CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        double val = p.AsDouble();
                        return val.ToString("0.##", CultureInfo.InvariantCulture);
                    }
                case StorageType.Integer:
                {
                    string valStr = p.AsValueString();
                    return valStr ?? p.AsInteger().ToString();
                }
                case StorageType.ElementId:
                {
                    string valStr = p.AsValueString();
                    return valStr ?? p.AsElementId().Value.ToString();
                }
                case StorageType.String:
                default:
                    return p.AsString() ?? "";
            }
        }

        /// <summary>
        /// Does the reverse of GetParameterValueString. Text that does not parse for the
        /// parameter's storage type is ignored silently. Doubles are parsed with the invariant
        /// culture, matching the invariant "0.##" text shown in the list, while integers and ids
        /// use the current culture.
        /// </summary>
        private void SetParameterValue(Parameter p, string val)
        {
            if (p == null || p.IsReadOnly) return;
            switch (p.StorageType)
            {
                case StorageType.String:
                    p.Set(val);
                    break;
                case StorageType.Integer:
                    if (int.TryParse(val, out int intVal))
                    {
                        p.Set(intVal);
                    }
                    break;
                case StorageType.Double:
                    if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out double doubleVal))
                    {
                        // Try to convert from display unit to internal unit
                        try
                        {
                            // "12.5" is read as a value in the parameter's display unit and
                            // converted to internal units. If the conversion throws, the number is
                            // stored unchanged.
                            p.Set(UnitUtils.ConvertToInternalUnits(doubleVal, p.GetUnitTypeId()));
                        }
                        catch
                        {
                            p.Set(doubleVal);
                        }
                    }
                    break;
                case StorageType.ElementId:
                    if (long.TryParse(val, out long longVal))
                    {
                        p.Set(new ElementId(longVal));
                    }
                    break;
            }
        }

        /// <summary>
        /// Only rows marked modified are written, and each is found by name on the material. Names
        /// with no matching parameter are skipped. All writes share one transaction, and the
        /// parameters are reloaded afterwards so each OriginalValue reflects the stored value.
        /// </summary>
        private void ApplyMaterialChangesAction()
        {
            if (SelectedMaterial == null) return;
            List<ParameterItem> modified = MaterialParameters.Where(i => i.IsModified).ToList();
            if (!modified.Any())
            {
                StatusText = "No changes to apply.";
                return;
            }

            ElementId matId = SelectedMaterial.MaterialId;
            RaiseRevit(app =>
            {
                if (_disposed) return;
                Document doc = _uidoc.Document;
                var mat = doc.GetElement(matId) as Autodesk.Revit.DB.Material;
                if (mat == null) return;

                using (Transaction tx = new Transaction(doc, "FenbeVel: Update Material Properties"))
                {
                    tx.Start();
                    foreach (var item in modified)
                    {
                        Parameter p = mat.LookupParameter(item.Name);
                        if (p != null)
                        {
                            SetParameterValue(p, item.Value);
                        }
                    }
                    tx.Commit();
                }

                Dispatch(() =>
                {
                    if (_disposed) return;
                    StatusText = "Material changes applied successfully.";
                    LoadMaterialParameters(); // Reload to update original values
                });
            });
        }

        /// <summary>
        /// Reverts only the rows in the list; nothing is sent to Revit.
        /// </summary>
        private void ClearMaterialChangesAction()
        {
            foreach (var p in MaterialParameters)
            {
                if (p.IsModified)
                {
                    p.Value = p.OriginalValue;
                }
            }
            StatusText = "Material changes cleared.";
        }

        /// <summary>
        /// Invoke blocks the caller until the action has run on the application dispatcher.
        /// </summary>
        private static void Dispatch(Action action)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(action);
        }

        /// <summary>
        /// The flag is set first so queued lambdas stop touching the collections. A failure while
        /// saving settings is logged and not thrown, so closing the window is never interrupted.
        /// </summary>
        public void Dispose()
        {
            _disposed = true; // guards queued Dispatch/RaiseRevit lambdas from touching the collections

            // Save window size and the last search texts for the next session.
            try
            {
                var settings = new MaterialFaceSettings
                {
                    WindowWidth   = WindowWidth,
                    WindowHeight  = WindowHeight,
                    SearchText    = SearchText ?? "",
                    ParameterSearchText = ParameterSearchText ?? ""
                };
                AQSettingsManager.Save("MaterialFace", settings);
            }
            catch (Exception ex) { AQLogger.ErrorSilent("MaterialFaceModel.Dispose settings save", ex); }
        }
    }
}
