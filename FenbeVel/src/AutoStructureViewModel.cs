/*
 * Backs a WPF window that gathers options for placing structural columns, beams, slabs and
 * foundations on grid intersections across chosen levels, then passes them to AutoStructureEngine.
 * The constructor reads levels, family types and the current grid selection from the document
 * once. Property changes that affect whether a run is possible call Requery, which recounts
 * checked levels and asks WPF to re-evaluate CanRun. Preview and Create both go through Run. Run
 * snapshots the settings into an AutoStructureRequest, executes the engine inside a RaiseRevit
 * callback and posts the result text back through the window's dispatcher.
 */
using FenbeVel.Lib;
using FenbeVel.WPF;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace FenbeVel
{
    public class AutoStructureViewModel : RevitViewModelBase
    {
        private readonly Window _window;
        private bool _includeGridEndBeams = false;
        private bool _createSlabs;
        private AutoStructureTypeItem? _selectedColumnType;
        private AutoStructureTypeItem? _selectedBeamType;
        private AutoStructureTypeItem? _selectedSlabType;
        private AutoStructureTypeItem? _selectedFoundationType;
        private int _selectedGridCount;
        private bool _rotateToGridDirection;
        private bool _createColumns = true;
        private bool _createBeams = true;
        private bool _createFoundations = true;
        private bool _useAllGrids = true;
        /// <summary>
        /// Offsets are kept as raw text so the bound boxes accept any input. Mm converts them to
        /// millimetre numbers only when a request is built.
        /// </summary>
        private string _beamOffsetText = "0";
        private string _beamStartOffsetText = "0";
        private string _beamEndOffsetText = "0";
        private string _foundationOffsetText = "0";
        private string _columnBaseOffsetText = "0";
        /// <summary>
        /// One backing field for two inverse radio properties: true maps to
        /// AutoStructureColumnSpan.NextProjectLevel and false to NextCheckedLevel.
        /// </summary>
        private bool _columnSpanToNextProjectLevel = true;

        private string _resultText = "";
        /// <summary>
        /// Holds Id.Value numbers of Grid elements only. It is replaced as a whole by
        /// CaptureGridSelection or RefreshGridSelection and is never edited in place.
        /// </summary>
        private List<long> _selectedGridIdValues = new();

        public ObservableCollection<AutoStructureLevelRow> Levels { get; } = new();
        public ObservableCollection<AutoStructureTypeItem> ColumnTypes { get; } = new();
        public ObservableCollection<AutoStructureTypeItem> BeamTypes { get; } = new();
        public ObservableCollection<AutoStructureTypeItem> SlabTypes { get; } = new();
        public ObservableCollection<AutoStructureTypeItem> FoundationTypes { get; } = new();

        /// <summary>
        /// LoadLevels must run before LoadTypes, because the type setters call Requery, which
        /// counts Levels. The commands are still null at that point, but Requery only touches
        /// SelectedCount and CommandManager, so that is harmless.
        /// </summary>
        public AutoStructureViewModel(UIDocument uidoc, Window window)
        {
            _window = window;
            Document doc = uidoc.Document;

            LoadLevels(doc);
            LoadTypes(doc);
            CaptureGridSelection(uidoc);

            // Both commands share CanRun, so Preview is enabled exactly when Create is.
            PreviewCommand = new RelayCommand(() => Run(true), CanRun);
            CreateCommand = new RelayCommand(() => Run(false), CanRun);
            SelectAllLevelsCommand = new RelayCommand(() => SetAllLevels(true));
            ClearLevelsCommand = new RelayCommand(() => SetAllLevels(false));
            RefreshGridSelectionCommand = new RelayCommand(RefreshGridSelection);

            StatusText = "Chọn cấu kiện, family type và level, rồi bấm Preview để xem số lượng trước khi tạo.";
        }

        /// <summary>
        /// Turning a component on or off changes which type selections CanRun demands, hence the
        /// Requery on change.
        /// </summary>
        public bool CreateColumns
        {
            get => _createColumns;
            set { if (SetProperty(ref _createColumns, value)) Requery(); }
        }

        public bool CreateBeams
        {
            get => _createBeams;
            set { if (SetProperty(ref _createBeams, value)) Requery(); }
        }

        public bool CreateSlabs
        {
            get => _createSlabs;

            set
            {
                if (SetProperty(ref _createSlabs, value))
                {
                    Requery();
                }
            }
        }

        public bool IncludeGridEndBeams
        {
            get => _includeGridEndBeams;
            set => SetProperty(ref _includeGridEndBeams, value);
        }

        public bool CreateFoundations
        {
            get => _createFoundations;
            set { if (SetProperty(ref _createFoundations, value)) Requery(); }
        }

        public AutoStructureTypeItem? SelectedColumnType
        {
            get => _selectedColumnType;
            set { if (SetProperty(ref _selectedColumnType, value)) Requery(); }
        }

        public AutoStructureTypeItem? SelectedBeamType
        {
            get => _selectedBeamType;
            set { if (SetProperty(ref _selectedBeamType, value)) Requery(); }
        }

        public AutoStructureTypeItem? SelectedSlabType
        {
            get => _selectedSlabType;
            set { if (SetProperty(ref _selectedSlabType, value)) Requery(); }
        }

        public AutoStructureTypeItem? SelectedFoundationType
        {
            get => _selectedFoundationType;
            set { if (SetProperty(ref _selectedFoundationType, value)) Requery(); }
        }

        public bool UseAllGrids
        {
            get => _useAllGrids;
            set => SetProperty(ref _useAllGrids, value);
        }

        /// <summary>
        /// Inverse view of _useAllGrids for a second radio button. Setting it also raises
        /// UseAllGrids so both bindings refresh.
        /// </summary>
        public bool UseSelectedGrids
        {
            get => !_useAllGrids;
            set
            {
                if (SetProperty(ref _useAllGrids, !value))
                    OnPropertyChanged(nameof(UseAllGrids));
            }
        }

        public int SelectedGridCount
        {
            get => _selectedGridCount;
            private set => SetProperty(ref _selectedGridCount, value);
        }

        public bool RotateToGridDirection
        {
            get => _rotateToGridDirection;
            set => SetProperty(ref _rotateToGridDirection, value);
        }

        public string BeamOffsetText
        {
            get => _beamOffsetText;
            set => SetProperty(ref _beamOffsetText, value);
        }

        public string BeamStartOffsetText
        {
            get => _beamStartOffsetText;
            set => SetProperty(ref _beamStartOffsetText, value);
        }

        public string BeamEndOffsetText
        {
            get => _beamEndOffsetText;
            set => SetProperty(ref _beamEndOffsetText, value);
        }

        public string FoundationOffsetText
        {
            get => _foundationOffsetText;
            set => SetProperty(ref _foundationOffsetText, value);
        }

        public string ColumnBaseOffsetText
        {
            get => _columnBaseOffsetText;
            set => SetProperty(ref _columnBaseOffsetText, value);
        }

        public bool ColumnSpanToNextProjectLevel
        {
            get => _columnSpanToNextProjectLevel;
            set => SetProperty(ref _columnSpanToNextProjectLevel, value);
        }

        /// <summary>
        /// Inverse of ColumnSpanToNextProjectLevel over the same field. It raises the other name so
        /// the paired radio button updates.
        /// </summary>
        public bool ColumnSpanToNextCheckedLevel
        {
            get => !_columnSpanToNextProjectLevel;
            set
            {
                if (SetProperty(ref _columnSpanToNextProjectLevel, !value))
                    OnPropertyChanged(nameof(ColumnSpanToNextProjectLevel));
            }
        }

        public string ResultText
        {
            get => _resultText;
            private set => SetProperty(ref _resultText, value);
        }

        public ICommand PreviewCommand { get; }
        public ICommand CreateCommand { get; }
        public ICommand SelectAllLevelsCommand { get; }
        public ICommand ClearLevelsCommand { get; }
        public ICommand RefreshGridSelectionCommand { get; }

        private void LoadLevels(Document doc)
        {
            // Levels are ordered by ProjectElevation ascending, so rows list from lowest to
            // highest.
            foreach (Level level in new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.ProjectElevation))
            {
                // ProjectElevation is in Revit's internal feet, and 304.8 converts it to
                // millimetres with no decimals. For example, 10.5 ft gives 3200.4, which shows as
                // 3200.
                AutoStructureLevelRow row = new AutoStructureLevelRow
                {
                    IdValue = level.Id.Value,
                    Name = level.Name,
                    ElevationText = (level.ProjectElevation * 304.8).ToString("F0", System.Globalization.CultureInfo.InvariantCulture)
                };
                // Any property change on a row, including checking it, refreshes the checked count
                // and the command state. The handler does not look at which property changed.
                row.PropertyChanged += (_, _) => Requery();
                Levels.Add(row);
            }

            ItemCount = Levels.Count;
        }

        private void LoadTypes(Document doc)
        {
            // Columns, beams and foundations list FamilySymbols of their category, while slabs
            // list FloorTypes, which are not family symbols.
            Fill(ColumnTypes, Symbols(doc, BuiltInCategory.OST_StructuralColumns));
            Fill(BeamTypes, Symbols(doc, BuiltInCategory.OST_StructuralFraming));
            Fill(FoundationTypes, Symbols(doc, BuiltInCategory.OST_StructuralFoundation));
            Fill(SlabTypes, new FilteredElementCollector(doc)
                .OfClass(typeof(FloorType))
                .Cast<FloorType>()
                .OrderBy(t => t.Name)
                .Select(t => new AutoStructureTypeItem
                {
                    IdValue = t.Id.Value,
                    Display = t.Name
                }));

            // Preselects the first entry of each list. An empty list leaves null, and CanRun then
            // fails whenever that component is switched on.
            SelectedColumnType = ColumnTypes.FirstOrDefault();
            SelectedBeamType = BeamTypes.FirstOrDefault();
            SelectedSlabType = SlabTypes.FirstOrDefault();
            SelectedFoundationType = FoundationTypes.FirstOrDefault();
        }

        /// <summary>
        /// Sorted by family name, then type name. The display reads "Family : Type", and IdValue is
        /// what the engine later receives.
        /// </summary>
        private static IEnumerable<AutoStructureTypeItem> Symbols(Document doc, BuiltInCategory category)
        {
            return new FilteredElementCollector(doc)
                .OfCategory(category)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .OrderBy(s => s.FamilyName)
                .ThenBy(s => s.Name)
                .Select(s => new AutoStructureTypeItem
                {
                    IdValue = s.Id.Value,
                    Display = s.FamilyName + " : " + s.Name
                });
        }

        /// <summary>
        /// Clears and refills rather than replacing the collection, so the existing bindings keep
        /// the same instance.
        /// </summary>
        private static void Fill(ObservableCollection<AutoStructureTypeItem> target,
            IEnumerable<AutoStructureTypeItem> items)
        {
            target.Clear();
            foreach (AutoStructureTypeItem item in items)
                target.Add(item);
        }

        /// <summary>
        /// Only Grid elements in the current Revit selection are kept. With none selected the
        /// all-grids mode is chosen, otherwise the selected-grids mode. UseSelectedGrids is raised
        /// explicitly because the UseAllGrids setter only notifies its own name.
        /// </summary>
        private void CaptureGridSelection(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            _selectedGridIdValues = uidoc.Selection.GetElementIds()
                .Where(id => doc.GetElement(id) is Grid)
                .Select(id => id.Value)
                .ToList();
            SelectedGridCount = _selectedGridIdValues.Count;
            UseAllGrids = _selectedGridIdValues.Count == 0;
            OnPropertyChanged(nameof(UseSelectedGrids));
        }

        /// <summary>
        /// Re-reads the live selection inside a RaiseRevit callback that receives the
        /// UIApplication. Unlike CaptureGridSelection, it leaves UseAllGrids as the user set it and
        /// only updates the ids, count and status.
        /// </summary>
        private void RefreshGridSelection()
        {
            RaiseRevit(app =>
            {
                UIDocument uidoc = app.ActiveUIDocument;
                Document doc = uidoc.Document;

                List<long> ids = uidoc.Selection.GetElementIds()
                    .Where(id => doc.GetElement(id) is Grid)
                    .Select(id => id.Value)
                    .ToList();

                // The id list is built inside the callback, and the view-model state is then
                // assigned through the window's dispatcher, so bound properties change on the UI
                // thread.
                _window.Dispatcher.Invoke(() =>
                {
                    _selectedGridIdValues = ids;
                    SelectedGridCount = ids.Count;
                    StatusText = ids.Count > 0
                        ? $"Đang chọn {ids.Count} lưới."
                        : "Không có lưới nào đang được chọn trong model.";
                });
            }, ex => StatusText = $"Lỗi: {ex.Message}");
        }

        private void SetAllLevels(bool value)
        {
            foreach (AutoStructureLevelRow level in Levels)
                level.IsChecked = value;
        }

        /// <summary>
        /// Requires at least one checked level and at least one enabled component, and every
        /// enabled component needs a selected type. For example, columns on with a type and beams
        /// on without one returns false. All four toggles off also returns false through
        /// hasTypeRequirement.
        /// </summary>
        private bool CanRun()
        {
            if (Levels is null || !Levels.Any(l => l.IsChecked))
                return false;

            bool hasTypeRequirement = false;
            if (CreateColumns) { if (SelectedColumnType is null) return false; hasTypeRequirement = true; }
            if (CreateBeams) { if (SelectedBeamType is null) return false; hasTypeRequirement = true; }
            if (CreateSlabs) { if (SelectedSlabType is null) return false; hasTypeRequirement = true; }
            if (CreateFoundations) { if (SelectedFoundationType is null) return false; hasTypeRequirement = true; }

            return hasTypeRequirement;
        }

        private void Requery()
        {
            // SelectedCount falls back to 0 while Levels is not yet available.
            SelectedCount = Levels?.Count(l => l.IsChecked) ?? 0;
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Parses with the invariant culture and Float style, so a dot is the decimal mark. Null,
        /// blank or unparseable text yields 0, and "1,5" is rejected by this style, so it also
        /// gives 0.
        /// </summary>
        private static double Mm(string? text)
        {
            return double.TryParse(text,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double value)
                ? value
                : 0;
        }

        /// <summary>
        /// An empty GridIdValues list is how "all grids" is expressed. Selected ids are copied, so
        /// a later refresh cannot change a request already built. An unselected type becomes -1,
        /// and offsets are millimetres parsed by Mm.
        /// </summary>
        private AutoStructureRequest BuildRequest(bool previewOnly)
        {
            return new AutoStructureRequest
            {
                GridIdValues = UseAllGrids
                    ? new List<long>()
                    : new List<long>(_selectedGridIdValues),

                LevelIdValues = Levels
                    .Where(l => l.IsChecked)
                    .Select(l => l.IdValue)
                    .ToList(),

                CreateColumns = CreateColumns,
                CreateBeams = CreateBeams,
                IncludeGridEndBeams = IncludeGridEndBeams,
                CreateSlabs = CreateSlabs,
                CreateFoundations = CreateFoundations,
                ColumnTypeIdValue = SelectedColumnType?.IdValue ?? -1,
                BeamTypeIdValue = SelectedBeamType?.IdValue ?? -1,
                SlabTypeIdValue = SelectedSlabType?.IdValue ?? -1,
                FoundationTypeIdValue = SelectedFoundationType?.IdValue ?? -1,
                RotateToGridDirection = RotateToGridDirection,
                ColumnSpan = ColumnSpanToNextProjectLevel
                    ? AutoStructureColumnSpan.NextProjectLevel
                    : AutoStructureColumnSpan.NextCheckedLevel,
                BeamOffsetMm = Mm(BeamOffsetText),
                BeamStartOffsetMm = Mm(BeamStartOffsetText),
                BeamEndOffsetMm = Mm(BeamEndOffsetText),
                FoundationOffsetMm = Mm(FoundationOffsetText),
                ColumnBaseOffsetMm = Mm(ColumnBaseOffsetText),
                PreviewOnly = previewOnly
            };
        }

        /// <summary>
        /// The request is built before RaiseRevit so it captures the UI state at click time. Engine
        /// exceptions are logged and turned into a result carrying the message, so the dispatcher
        /// block still clears IsLoading and shows text. The second delegate receives exceptions
        /// reported by RaiseRevit itself and clears IsLoading as well.
        /// </summary>
        private void Run(bool previewOnly)
        {
            AutoStructureRequest request = BuildRequest(previewOnly);
            IsLoading = true;
            StatusText = previewOnly ? "Đang tính..." : "Đang tạo cấu kiện...";

            RaiseRevit(app =>
            {
                AutoStructureResult result;
                try
                {
                    result = AutoStructureEngine.Execute(app.ActiveUIDocument.Document, request);
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent("AutoStructure.Run", ex);
                    result = new AutoStructureResult { Message = $"Lỗi: {ex.Message}" };
                }

                _window.Dispatcher.Invoke(() =>
                {
                    IsLoading = false;
                    ResultText = Summarize(result, previewOnly);
                    StatusText = result.Message;
                });
            }, ex =>
            {
                IsLoading = false;
                StatusText = $"Lỗi: {ex.Message}";
            });
        }

        private static string Summarize(AutoStructureResult result, bool previewOnly)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(previewOnly ? "PREVIEW — chưa ghi gì vào model." : "ĐÃ TẠO");
            // The usable-grid figure is GridCount minus SkippedGrids over GridCount, so 12 grids
            // with 2 skipped prints 10/12. Beam segments show BeamEdgeCount over EdgeCount.
            sb.AppendLine($"Lưới đọc được: {result.GridCount - result.SkippedGrids}/{result.GridCount}   Giao điểm: {result.NodeCount}   Đoạn dầm: {result.BeamEdgeCount}/{result.EdgeCount}   Ô sàn: {result.FaceCount}");
            sb.AppendLine($"Level: {result.LevelCount}");
            sb.AppendLine($"Cột {result.ColumnsCreated}   Dầm {result.BeamsCreated}   " +
                              $"Sàn {result.SlabsCreated}   Móng {result.FoundationsCreated}");

            if (result.FailedCount > 0)
                sb.AppendLine($"Không tạo được: {result.FailedCount}");

            // At most eight warnings are listed, followed by a count of the rest. For example, 11
            // warnings show eight lines and then a note of 3 more.
            foreach (string warning in result.Warnings.Take(8))
                sb.AppendLine($"• {warning}");
            if (result.Warnings.Count > 8)
                sb.AppendLine($"• … còn {result.Warnings.Count - 8} cảnh báo nữa.");
            // TrimEnd drops the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }
    }
}
