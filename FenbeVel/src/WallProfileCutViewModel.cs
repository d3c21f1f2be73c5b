/*
 * Drives the Wall Profile Cut window. The user picks a scope, a link and structural categories;
 * Detect fills ClashRows from WallProfileCutEngine.DetectClashes, the user ticks ready rows, and
 * Apply sends those items with the gap to ApplyCuts, while Synchronize calls UpdateCuts for the
 * whole scope instead. Each Revit call runs in a RaiseRevit delegate that first calls
 * RequireContext and posts results back through the window's Dispatcher, where the disposed flag
 * drops late updates. IsLoading gates every command while work is pending. Options persist under
 * one settings key: loaded in the constructor, saved on Detect, Apply and Dispose.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// ViewModel cho Wall Profile Cut.
    /// Luồng: Detect → danh sách va chạm ↔ Revit Link → tick → Apply.
    /// </summary>
    public class WallProfileCutViewModel : RevitViewModelBase, IDisposable
    {
        /// <summary>
        /// Captured at construction; RequireContext compares its document with the active one, so
        /// actions only run against the document that opened the window.
        /// </summary>
        private readonly UIDocument _uidoc;
        private readonly Window _window;
        /// <summary>
        /// Set once by Dispose and read by the command predicates and by every Dispatcher block, so
        /// results arriving after the window closes don't touch cleared state.
        /// </summary>
        private bool _isDisposed;
        private const string SettingsKey = "WallProfileCutSettings";

        public WallProfileCutViewModel(UIDocument uidoc, Window window)
        {
            _uidoc = uidoc;
            _window = window;

            // Dispose calls InvalidateRequerySuggested so that buttons bound to these predicates
            // re-query once _isDisposed flips.
            DetectCommand = new RelayCommand(Detect, () => !_isDisposed && !IsLoading);
            // ApplyCommand cuts only the ticked rows; SynchronizeCommand recomputes the cuts of every
            // wall in scope from the current options.
            ApplyCommand = new RelayCommand(Apply, () => !_isDisposed && !IsLoading);
            SynchronizeCommand = new RelayCommand(Synchronize, () => !_isDisposed && !IsLoading);
            ShowSelectedCommand = new RelayCommand(ShowSelected, () => !_isDisposed && !IsLoading);
            // Row commands also need a non-null row; FocusLinkRowCommand reaches the same FocusRow
            // with linkOnly set to true.
            FocusRowCommand = new RelayCommand<WallClashRow>(FocusRow, row => row != null && !_isDisposed && !IsLoading);
            FocusLinkRowCommand = new RelayCommand<WallClashRow>(row => FocusRow(row, true), row => row != null && !_isDisposed && !IsLoading);
            CheckAllCommand = new RelayCommand(() => SetAllChecked(true), () => !IsLoading);
            UncheckAllCommand = new RelayCommand(() => SetAllChecked(false), () => !IsLoading);

            // LoadLinks runs first, and the saved settings hold no link, so SelectedLink always
            // starts on the first entry, "<All Links>".
            LoadLinks();
            LoadSettings();
            StatusText = "Detect: tìm tường va chạm kết cấu trong link. Apply: cắt profile tường theo biên dạng.";
        }

        public void Dispose()
        {
            // Repeated calls return here, so settings are saved and rows cleared only once.
            if (_isDisposed) return;
            _isDisposed = true;
            // Saves while the option properties still hold the user's values, before rows and
            // selection are cleared.
            SaveSettings();
            ClashRows.Clear();
            SelectedRow = null;
            CommandManager.InvalidateRequerySuggested();
        }

        // ====================================================================
        //  DATA CONTEXT HELPERS
        // ====================================================================
        private Document RequireContext(UIApplication app)
        {
            // Throws when the view model is disposed, the document is closed, or another document
            // (or none) is active; a null ActiveUIDocument makes Equals(null) false and so also
            // throws.
            if (_isDisposed || !_uidoc.Document.IsValidObject || !_uidoc.Document.Equals(app.ActiveUIDocument?.Document))
                throw new InvalidOperationException("Quay lại document đã mở Wall Profile Cut.");
            // Permission is checked on every Revit action, not only when the window opens.
            if (!AObveTix.IsAllowed("WallProfileCut")) throw new InvalidOperationException("Không có quyền Wall Profile Cut.");
            return _uidoc.Document;
        }

        // ====================================================================
        //  PROPERTIES
        // ====================================================================

        private bool _scopeActiveView = true;
        /// <summary>
        /// The three scope flags are independent bools; BuildOptions and SaveSettings resolve them
        /// in the order Selection, then Model, then ActiveView, so Selection and Model both true
        /// gives Selection (saved as 1).
        /// </summary>
        public bool ScopeActiveView { get => _scopeActiveView; set { _scopeActiveView = value; OnPropertyChanged(nameof(ScopeActiveView)); } }
        private bool _scopeSelection;
        public bool ScopeSelection { get => _scopeSelection; set { _scopeSelection = value; OnPropertyChanged(nameof(ScopeSelection)); } }
        private bool _scopeModel;
        public bool ScopeModel { get => _scopeModel; set { _scopeModel = value; OnPropertyChanged(nameof(ScopeModel)); } }

        public ObservableCollection<LinkComboItem> Links { get; } = new ObservableCollection<LinkComboItem>();
        private LinkComboItem _selectedLink;
        public LinkComboItem SelectedLink { get => _selectedLink; set { _selectedLink = value; OnPropertyChanged(nameof(SelectedLink)); } }

        private bool _catBeams = true;
        public bool CatBeams { get => _catBeams; set { _catBeams = value; OnPropertyChanged(nameof(CatBeams)); } }
        private bool _catColumns = true;
        public bool CatColumns { get => _catColumns; set { _catColumns = value; OnPropertyChanged(nameof(CatColumns)); } }
        private bool _catFoundations = true;
        public bool CatFoundations { get => _catFoundations; set { _catFoundations = value; OnPropertyChanged(nameof(CatFoundations)); } }
        private bool _catFloors = true;
        public bool CatFloors { get => _catFloors; set { _catFloors = value; OnPropertyChanged(nameof(CatFloors)); } }
        private bool _catWalls = true;
        public bool CatWalls { get => _catWalls; set { _catWalls = value; OnPropertyChanged(nameof(CatWalls)); } }

        /// <summary>
        /// Whole millimetres; Apply clamps negatives to 0 and LoadSettings replaces a negative
        /// stored value with 25.
        /// </summary>
        private int _gapMm = 25;
        public int GapMm { get => _gapMm; set { _gapMm = value; OnPropertyChanged(nameof(GapMm)); } }

        /// <summary>Ẩn các va chạm đã được cắt rồi khỏi danh sách detect.</summary>
        private bool _hideAlreadyCut = true;
        public bool HideAlreadyCut { get => _hideAlreadyCut; set { _hideAlreadyCut = value; OnPropertyChanged(nameof(HideAlreadyCut)); } }

        /// <summary>
        /// Rebuilt by Detect and cleared by Synchronize and Dispose.
        /// </summary>
        public ObservableCollection<WallClashRow> ClashRows { get; } = new ObservableCollection<WallClashRow>();

        private WallClashRow _selectedRow;
        public WallClashRow SelectedRow { get => _selectedRow; set { _selectedRow = value; OnPropertyChanged(nameof(SelectedRow)); } }

        private string _resultText = "";
        public string ResultText { get => _resultText; set { _resultText = value; OnPropertyChanged(nameof(ResultText)); } }

        public ICommand DetectCommand { get; }
        public ICommand ApplyCommand { get; }
        public ICommand SynchronizeCommand { get; }
        public ICommand ShowSelectedCommand { get; }
        public ICommand FocusRowCommand { get; }
        public ICommand FocusLinkRowCommand { get; }

        private bool _createSectionBox;

        /// <summary>Tùy chọn: tạo 3D View Section Box bao vùng va chạm rồi chuyển sang view đó.</summary>
        public bool CreateSectionBox { get => _createSectionBox; set { _createSectionBox = value; OnPropertyChanged(nameof(CreateSectionBox)); } }

        public ICommand CheckAllCommand { get; }
        public ICommand UncheckAllCommand { get; }

        // ====================================================================
        //  ACTIONS
        // ====================================================================
        private void LoadLinks()
        {
            try
            {
                Links.Clear();
                // Sentinel entry with InvalidElementId meaning all links; Detect treats a count of
                // 1 as "only the sentinel", i.e. no loaded links.
                Links.Add(new LinkComboItem { Name = "<All Links>", Id = ElementId.InvalidElementId });
                // Keeps only instances whose linked document is loaded (GetLinkDocument non-null),
                // sorted by name ignoring case.
                foreach (RevitLinkInstance li in new FilteredElementCollector(_uidoc.Document)
                             .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
                             .Where(li => li.GetLinkDocument() != null)
                             .OrderBy(li => li.Name, StringComparer.OrdinalIgnoreCase))
                    Links.Add(new LinkComboItem { Name = li.Name, Id = li.Id });
                SelectedLink = Links.FirstOrDefault();
            }
            catch (Exception ex) { AQLogger.ErrorSilent("WallProfileCutViewModel.LoadLinks", ex); }
        }

        private WallCutOptions BuildOptions()
        {
            // GapMm and HideAlreadyCut are not part of the options; callers pass them separately.
            return new WallCutOptions
            {
                Scope = ScopeSelection ? WallCutScope.Selection
                      : ScopeModel ? WallCutScope.EntireModel
                      : WallCutScope.ActiveView,
                LinkInstanceId = SelectedLink?.Id ?? ElementId.InvalidElementId,
                IncludeBeams = CatBeams,
                IncludeColumns = CatColumns,
                IncludeFoundations = CatFoundations,
                IncludeStructFloors = CatFloors,
                IncludeStructWalls = CatWalls
            };
        }

        private void Detect()
        {
            if (Links.Count <= 1)
            {
                StatusText = "Dự án không có Revit Link nào được load.";
                return;
            }
            SaveSettings();
            // Options and HideAlreadyCut are read now, so toggles changed while detection is
            // pending don't alter this run.
            var opt = BuildOptions();
            bool hideAlreadyCut = HideAlreadyCut;
            IsLoading = true;
            StatusText = "Đang dò va chạm tường ↔ kết cấu link (có thể mất một lúc)...";
            RaiseRevit(app =>
            {
                var uidoc = app.ActiveUIDocument;
                System.Collections.Generic.List<WallClashItem> found;
                string error = null;
                try
                {
                    // Only the throw matters here; the return value is dropped and the engine gets
                    // app.ActiveUIDocument, which this call has just matched to the window's
                    // document.
                    RequireContext(app);
                    found = WallProfileCutEngine.DetectClashes(uidoc, opt);
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent("WallProfileCut.Detect", ex);
                    // On failure an empty list still flows into the UI block, so the old rows are
                    // cleared and the error replaces the status.
                    found = new System.Collections.Generic.List<WallClashItem>();
                    error = "Lỗi: " + ex.Message;
                }

                _window.Dispatcher.Invoke(() =>
                {
                    // Window closed while detecting: skip all UI updates.
                    if (_isDisposed) return;
                    IsLoading = false;
                    ClashRows.Clear();
                    foreach (var it in found)
                    {
                        if (hideAlreadyCut && it.Status == WallCutStatus.AlreadyCut) continue;
                        ClashRows.Add(new WallClashRow(it));
                    }
                    // ItemCount counts shown rows while the status uses found.Count; with 10
                    // clashes, 3 already cut and hiding on, ItemCount is 7 and the message says
                    // 10.
                    ItemCount = ClashRows.Count;
                    if (error != null) { StatusText = error; return; }
                    // Ready and manual counts cover only the rows shown.
                    int ready = ClashRows.Count(r => r.IsReady);
                    int manual = ClashRows.Count(r => r.Item.Status == WallCutStatus.NeedManualEdit);
                    StatusText = $"Tìm thấy {found.Count} va chạm — {ready} xử lý được"
                        + (manual > 0 ? $", {manual} cần Edit Profile thủ công trước." : ".");
                });
            }, ex => { IsLoading = false; StatusText = "Lỗi: " + ex.Message; });
        }

        private void Apply()
        {
            // Permission is checked here before any work and again by RequireContext inside the
            // delegate.
            if (_isDisposed || !AObveTix.Require("WallProfileCut")) return;
            // Snapshots the items into a list, so rows cleared or re-ticked later don't change
            // this batch; IsReady repeats the guard the IsSelected setter already keeps.
            var picked = ClashRows.Where(r => r.IsSelected && r.IsReady).Select(r => r.Item).ToList();
            if (picked.Count == 0) { StatusText = "Chưa tick va chạm nào ở trạng thái xử lý được."; return; }
            SaveSettings();
            // Negative gaps become 0; for example, -5 gives 0.0 and 25 gives 25.0.
            double gap = Math.Max(0, GapMm);

            IsLoading = true;
            StatusText = "Đang cắt profile tường...";
            RaiseRevit(app =>
            {
                var uidoc = app.ActiveUIDocument;
                WallCutResult result;
                try
                {
                    RequireContext(app);
                    // The engine reports (done, total) progress; each report is posted to the
                    // dispatcher so the status shows, say, "3/12".
                    result = WallProfileCutEngine.ApplyCuts(uidoc, picked, gap,
                        (done, total) => _window.Dispatcher.Invoke(() => StatusText = $"Đang cắt tường {done}/{total}..."));
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent("WallProfileCut.Apply", ex);
                    // A failure becomes a result that carries only the message, so the UI block
                    // below still runs and shows it.
                    result = new WallCutResult { Message = "Lỗi: " + ex.Message };
                }

                _window.Dispatcher.Invoke(() =>
                {
                    if (_isDisposed) return;
                    IsLoading = false;
                    ResultText = result.Message;
                    StatusText = result.Success
                        ? "Hoàn tất. Bấm Detect để kiểm tra lại (va chạm đã cắt sẽ ẩn)."
                        : result.Message;
                });
            }, ex => { IsLoading = false; StatusText = "Lỗi: " + ex.Message; });
        }

        private void Synchronize()
        {
            // Works from the scope and category options only; ticked rows are ignored and settings
            // are not saved here.
            var options = BuildOptions();
            double gap = GapMm;
            IsLoading = true;
            RaiseRevit(app =>
            {
                try
                {
                    RequireContext(app);
                    var result = WallProfileCutEngine.UpdateCuts(app.ActiveUIDocument, options, gap);
                    _window.Dispatcher.Invoke(() =>
                    {
                        if (_isDisposed) return;
                        ResultText = result.Message;
                        StatusText = result.Message;
                        // Rows from the last Detect are dropped after an update; Detect must be
                        // run again to list clashes.
                        ClashRows.Clear();
                    });
                }
                catch (Exception ex)
                {
                    _window.Dispatcher.Invoke(() => { if (!_isDisposed) StatusText = "Lỗi: " + ex.Message; });
                }
                finally { _window.Dispatcher.Invoke(() => IsLoading = false); }
            }, ex => { IsLoading = false; StatusText = "Lỗi: " + ex.Message; });
        }

        /// <summary>
        /// A null SelectedRow reaches FocusRow, which reports the missing selection.
        /// </summary>
        private void ShowSelected() => FocusRow(SelectedRow);
        private void FocusRow(WallClashRow row) => FocusRow(row, false);

        private void FocusRow(WallClashRow row, bool linkOnly)
        {
            if (row == null) { StatusText = "Chọn 1 dòng trong bảng trước."; return; }
            // Read before the delegate, so toggling the option while the call is pending has no
            // effect on it.
            bool section = CreateSectionBox;
            RaiseRevit(app =>
            {
                var uidoc = app.ActiveUIDocument;
                try
                {
                    RequireContext(app);
                    WallClashFocusEngine.FocusClash(uidoc, row.Item, section, linkOnly);
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent("WallProfileCut.ShowSelected", ex);
                    _window.Dispatcher.Invoke(() => { if (!_isDisposed) StatusText = "Lỗi: " + ex.Message; });
                }
            }, ex => StatusText = "Lỗi: " + ex.Message);
        }

        private void SetAllChecked(bool value)
        {
            // Only ready rows are toggled; the setter would ignore the rest anyway.
            foreach (var r in ClashRows) if (r.IsReady) r.IsSelected = value;
        }

        private void LoadSettings()
        {
            try
            {
                // No saved settings: the field defaults stay in place.
                var s = AQSettingsManager.Load<WallProfileCutSettings>(SettingsKey);
                if (s == null) return;
                // Maps 0/1/2 to the three flags; any other stored value, such as 5, clears all
                // three, and BuildOptions then falls back to ActiveView.
                ScopeActiveView = s.Scope == 0;
                ScopeSelection = s.Scope == 1;
                ScopeModel = s.Scope == 2;
                CatBeams = s.Beams;
                CatColumns = s.Columns;
                CatFoundations = s.Foundations;
                CatFloors = s.Floors;
                CatWalls = s.Walls;
                // A negative stored gap is replaced by the default 25.
                GapMm = s.GapMm < 0 ? 25 : s.GapMm;
                HideAlreadyCut = s.HideAlreadyCut;
            }
            catch (Exception ex) { AQLogger.ErrorSilent("WallProfileCut.LoadSettings", ex); }
        }

        private void SaveSettings()
        {
            try
            {
                // Scope is encoded with the same precedence as BuildOptions: Selection 1, Model 2,
                // otherwise 0.
                AQSettingsManager.Save(SettingsKey, new WallProfileCutSettings
                {
                    Scope = ScopeSelection ? 1 : ScopeModel ? 2 : 0,
                    Beams = CatBeams,
                    Columns = CatColumns,
                    Foundations = CatFoundations,
                    Floors = CatFloors,
                    Walls = CatWalls,
                    GapMm = GapMm,
                    HideAlreadyCut = HideAlreadyCut
                });
            }
            catch (Exception ex) { AQLogger.ErrorSilent("WallProfileCut.SaveSettings", ex); }
        }
    }

    /// <summary>
    /// A combo entry for one link; an InvalidElementId Id stands for all links.
    /// </summary>
    public class LinkComboItem
    {
        public string Name { get; set; }
        public ElementId Id { get; set; }
    }

    /// <summary>Một dòng trên bảng danh sách va chạm.</summary>
    public class WallClashRow : ViewModelBase
    {
        private bool _isSelected;

        public WallClashRow(WallClashItem item)
        {
            Item = item;
            // New rows start ticked exactly when they can be processed automatically.
            _isSelected = IsReady;
        }

        public WallClashItem Item { get; }

        /// <summary>Có thể xử lý tự động (tick được).</summary>
        public bool IsReady => Item.Status == WallCutStatus.ReadySketch || Item.Status == WallCutStatus.ReadyRecreate;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Writes to rows that are not ready are ignored without raising a change, so their
                // checkbox stays unticked.
                if (!IsReady) return;
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public string WallLabel => Item.WallLabel;
        public string LinkLabel => Item.LinkLabel;
        /// <summary>
        /// The "0" format rounds to whole millimetres; 199.6 and 300.2 show as "200 × 300".
        /// </summary>
        public string SizeText => $"{Item.WidthMm:0} × {Item.HeightMm:0}";

        public string StatusText
        {
            get
            {
                switch (Item.Status)
                {
                    case WallCutStatus.ReadySketch: return "Sketch ✓";
                    case WallCutStatus.ReadyRecreate: return "Recreate";
                    case WallCutStatus.NeedManualEdit: return "Manual edit";
                    case WallCutStatus.AlreadyCut: return "Done";
                    // Any status other than the four listed shows as "N/A".
                    default: return "N/A";
                }
            }
        }

        public string StatusNote => Item.StatusNote;
    }

    /// <summary>
    /// Persisted options; the initial values match the view model's defaults: active-view scope,
    /// all categories, 25 mm gap, hide already cut.
    /// </summary>
    public class WallProfileCutSettings
    {
        public int Scope { get; set; } = 0;
        public bool Beams { get; set; } = true;
        public bool Columns { get; set; } = true;
        public bool Foundations { get; set; } = true;
        public bool Floors { get; set; } = true;
        public bool Walls { get; set; } = true;
        public int GapMm { get; set; } = 25;
        public bool HideAlreadyCut { get; set; } = true;
    }
}
