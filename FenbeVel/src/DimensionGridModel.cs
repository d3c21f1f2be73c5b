/*
 * Dialog back end that dimensions Revit grids. The constructor collects the document's linear
 * dimension types by name and restores the last chosen type and selection flag from saved
 * settings, and Dispose writes them back. Running the command hands ExecuteAutoDim to RaiseRevit;
 * it takes the selected grids, asks for a placement point and calls CreateGridDimensions to add
 * both dimensions in one transaction. Cancelling the point pick ends the run quietly, while other
 * failures are shown as an error message.
 */
using Autodesk.Revit.DB;
using FenbeVel.WPF;
using FenbeVel.Lib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.UI;

namespace FenbeVel
{
    // =========================================================
    // MODEL SETTINGS
    // =========================================================
    /// <summary>
    /// Settings của màn hình DimensionGrid, đã được phân tách từ logic tải/lưu.
    /// </summary>
    public class DimensionGridSettings
    {
        /// <summary>
        /// Key shared by Load and Save, so the constructor restores what Dispose stored.
        /// </summary>
        public const string Key = "DimensionGrid";

        /// <summary>
        /// Name of the last chosen dimension type; the view model keeps it only if a type of that
        /// name still exists.
        /// </summary>
        public string DimSelection { get; set; }
        public bool CurrentSelection { get; set; } = true;
    }

    // =========================================================
    // VIEW MODEL
    // =========================================================
    public class DimensionGridModel : RevitViewModelBase, IDisposable
    {
        private readonly UIDocument _uiDoc;
        private readonly Document _doc;
        /// <summary>
        /// Linear dimension types sorted by name; AllDimTypeNames is built from it in the same
        /// order, and ExecuteAutoDim looks the chosen name up here.
        /// </summary>
        private readonly List<DimensionType> _dimensionTypes;

        private List<string> _allDimTypeNames;
        public List<string> AllDimTypeNames
        {
            get => _allDimTypeNames;
            set => SetProperty(ref _allDimTypeNames, value);
        }

        private string _dimSelection;
        public string DimSelection
        {
            get => _dimSelection;
            set => SetProperty(ref _dimSelection, value);
        }

        private bool _currentSelection;
        public bool CurrentSelection
        {
            get => _currentSelection;
            set => SetProperty(ref _currentSelection, value);
        }

        public DimensionGridModel(UIDocument uiDoc)
        {
            _uiDoc = uiDoc;
            _doc = uiDoc.Document;

            // Lấy danh sách Dim Types
            _dimensionTypes = new FilteredElementCollector(_doc)
                .OfClass(typeof(DimensionType))
                .Cast<DimensionType>()
                .Where(x => x.StyleType == DimensionStyleType.Linear)
                .OrderBy(x => x.Name)
                .ToList();

            // Bind vào UI
            AllDimTypeNames = _dimensionTypes.Select(x => x.Name).ToList();

            // Tải settings
            var cfg = AQSettingsManager.Load<DimensionGridSettings>(DimensionGridSettings.Key);
            // A stored name missing from the document, such as a type deleted since the last run,
            // falls back to the first name alphabetically, or to null when the document has no
            // linear types.
            DimSelection = AllDimTypeNames.Contains(cfg.DimSelection)
                ?
                cfg.DimSelection
                : AllDimTypeNames.FirstOrDefault();

            CurrentSelection = cfg.CurrentSelection;
        }

        // Lệnh MVVM
        public ICommand RunAutoDimCommand => new RelayCommand(OnRunAutoDim);
        /// <summary>
        /// Closes the window passed as the command parameter; a null parameter does nothing.
        /// </summary>
        public ICommand CloseCommand => new RelayCommand<Window>(win => win?.Close());

        private void OnRunAutoDim()
        {
            // The dimensioning work is passed to RaiseRevit rather than run here, and
            // ExecuteAutoDim receives its UIApplication from it.
            base.RaiseRevit(app => ExecuteAutoDim(app));
        }

        private void ExecuteAutoDim(UIApplication app)
        {
            try
            {
                // The document is read again from the application passed in, not from the fields
                // captured in the constructor.
                var uidoc = app.ActiveUIDocument;
                var doc = uidoc.Document;
                List<Grid> grids = new List<Grid>();

                // Lấy Grid từ lựa chọn hiện tại
                if (CurrentSelection)
                {
                    var ids = uidoc.Selection.GetElementIds();
                    grids = ids.Select(id => doc.GetElement(id))
                        .OfType<Grid>()
                        .ToList();
                }

                // Grids come only from the current selection, so with CurrentSelection off the
                // list stays empty and this warning always appears; non-grid elements in the
                // selection are dropped by OfType.
                if (grids.Count < 2)
                {
                    AQMessageBox.ShowWarning("Vui lòng chọn ít nhất 2 Grid.");
                    return;
                }

                // The first grid's line supplies the direction used to sort the grids and to lay
                // out both dimensions; a curved grid has no Line and stops the run here.
                var line = grids[0].Curve as Line;
                if (line == null)
                {
                    AQMessageBox.ShowError("Chỉ hỗ trợ Grid thẳng (Line).");
                    return;
                }

                // Pick điểm đặt Dim
                XYZ pt;
                try
                {
                    // Pressing Esc while picking throws OperationCanceledException, which is
                    // caught below, so nothing is created and no message is shown.
                    pt = uidoc.Selection.PickPoint("Click chọn vị trí đặt đường Dim...");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return; // Người dùng bấm Esc, kết thúc
                }

                // Falls back to the first type when the chosen name is not found; with no linear
                // types at all, First throws and the outer catch shows its message.
                var dimType = _dimensionTypes
                                  .FirstOrDefault(x => x.Name == DimSelection)
                              ?? _dimensionTypes.First();

                CreateGridDimensions(doc, line, grids, pt, dimType);

                // Thông báo trạng thái lên UI
                Application.Current.Dispatcher.Invoke(() =>
                {
                    StatusText = $"Done: Dimensioned {grids.Count} Grids.";
                });
            }
            catch (Exception ex)
            {
                AQMessageBox.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Sorts the grids across their spacing and dimensions them in the active view in one
        /// transaction: a chain through every grid on the line through pt, and an overall
        /// dimension between the outer two grids, 10 mm on paper further along the grids.
        /// </summary>
        internal static void CreateGridDimensions(Document doc, Line line, List<Grid> grids, XYZ pt, DimensionType dimType)
        {
            XYZ dir = line.Direction;
            // Rotates the grid direction 90 degrees in plan, e.g. direction (1,0,0) gives normal
            // (0,1,0); both dimension lines run along this normal, across the grids.
            XYZ normal = new XYZ(-dir.Y, dir.X, 0);

            // Sorting by each origin's projection on the normal orders parallel grids by position
            // across their spacing, so the first and last entries are the outermost pair.
            grids = grids
                .OrderBy(g => (g.Curve as Line).Origin.DotProduct(normal))
                .ToList();

            // Tạo ReferenceArray chứa TẤT CẢ Grids cho Dim dài
            ReferenceArray arrAll = new ReferenceArray();
            foreach (var g in grids)
            {
                arrAll.Append(new Reference(g));
            }

            double viewScale = doc.ActiveView.Scale; // 1:50 -> 50
            // Converts 10 mm to feet, Revit's internal unit, and multiplies by the view scale so
            // the gap is 10 mm on the printed sheet; at 1:100 that is 10 / 304.8 × 100 ≈ 3.28 ft.
            double offsetDistance = 10.0 / 304.8 * viewScale;

            using (Transaction t = new Transaction(doc, "Auto Dimension Grids"))
            {
                t.Start();

                // 1. Dim Outside (Dài chứa tất cả)
                Line lineOutside = Line.CreateBound(pt, pt + normal);
                // The chain dimension through every sorted grid is placed on a line through the
                // picked point.
                doc.Create.NewDimension(
                    doc.ActiveView,
                    lineOutside,
                    arrAll,
                    dimType
                );

                // 2. Dim Inside (Ngắn nối 2 đầu)
                ReferenceArray arrOuter = new ReferenceArray();
                arrOuter.Append(new Reference(grids.First()));
                arrOuter.Append(new Reference(grids.Last()));

                // Shifts the second line along the grids rather than across them, so the two
                // dimensions run parallel without overlapping.
                XYZ ptInside = pt + dir * offsetDistance;
                Line lineInside = Line.CreateBound(ptInside, ptInside + normal);

                doc.Create.NewDimension(
                    doc.ActiveView,
                    lineInside,
                    arrOuter,
                    dimType
                );

                t.Commit();
            }
        }

        /// <summary>
        /// Saves the current type name and selection flag under the key the constructor loads; any
        /// failure while saving is swallowed, so disposing never throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                var s = new DimensionGridSettings
                {
                    DimSelection = this.DimSelection,
                    CurrentSelection = this.CurrentSelection
                };

                AQSettingsManager.Save(DimensionGridSettings.Key, s);
            }
            catch { }
        }
    }
}
