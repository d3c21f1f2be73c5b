/*
 * Finds elements of a Revit document that use a chosen source material and swaps it for a target
 * material. Scans are requested through RequestRefresh, which either runs one at once or restarts
 * a 250 ms timer. Each scan runs inside a RaiseRevit callback that collects element ids for the
 * current scope, drops elements of unchecked categories and calls ScanElementForMaterial on each
 * one. The matches are copied into _allItems on the window's dispatcher. ExecuteReplace hands the
 * selected rows to batched transactions that call ReplaceInItem, then asks for an immediate
 * rescan. Discipline toggles, scope and checked categories are restored from saved settings in the
 * constructor and written back in Dispose.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI.Events;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows;
using System.ComponentModel;
using System.Collections.ObjectModel;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// Binds the material-change window to one Revit document. Dispose must be called so the
    /// SelectionChanged handler is removed and the user's choices are saved.
    /// </summary>
    public class MaterialChangeViewModel : RevitViewModelBase, IDisposable
    {
        private UIDocument _uidoc;
        private Document _doc;
        private MaterialChangeWindow _window;
        /// <summary>
        /// Holds every row from the last scan. FilteredElements is a view over this collection, so
        /// a search hides rows without removing them, and SelectAll still changes the hidden rows.
        /// </summary>
        private ObservableCollection<MaterialElementItem> _allItems = new ObservableCollection<MaterialElementItem>();
        private ObservableCollection<CategoryItem> _categories = new ObservableCollection<CategoryItem>();

        private bool _isDisposed;
        /// <summary>
        /// While this is true, RefreshDataGrid returns at once, so checking or unchecking many
        /// category boxes does not queue one scan per box.
        /// </summary>
        private bool _isBatchUpdating;
        /// <summary>
        /// Debounce timer: each non-immediate request restarts it, so only the last request in a
        /// burst leads to a scan.
        /// </summary>
        private readonly DispatcherTimer _refreshTimer;
        /// <summary>
        /// Status text for the scan the timer will run. It is cleared after the tick and
        /// overwritten by every new request, so a later request without a message drops an earlier
        /// message.
        /// </summary>
        private string _pendingStatusText;

        private ICollectionView _filteredElements;
        public ICollectionView FilteredElements
        {
            get => _filteredElements;
            set { _filteredElements = value; OnPropertyChanged(nameof(FilteredElements)); }
        }

        private ICollectionView _categoryView;
        public ICollectionView CategoryView
        {
            get => _categoryView;
            set { _categoryView = value; OnPropertyChanged(nameof(CategoryView)); }
        }

        private List<MaterialItem> _allMaterials;
        public List<MaterialItem> AllMaterials
        {
            get => _allMaterials;
            set { _allMaterials = value; OnPropertyChanged(nameof(AllMaterials)); }
        }

        public ObservableCollection<CategoryItem> Categories
        {
            get => _categories;
            set { _categories = value; OnPropertyChanged(nameof(Categories)); }
        }

        private MaterialItem _selectedSourceMaterial;
        public MaterialItem SelectedSourceMaterial
        {
            get => _selectedSourceMaterial;
            // Changing the source starts a rescan, because the grid lists only elements that use
            // this material.
            set { _selectedSourceMaterial = value; OnPropertyChanged(nameof(SelectedSourceMaterial)); RefreshDataGrid(); }
        }

        private MaterialItem _selectedTargetMaterial;
        public MaterialItem SelectedTargetMaterial
        {
            get => _selectedTargetMaterial;
            set { _selectedTargetMaterial = value; OnPropertyChanged(nameof(SelectedTargetMaterial)); }
        }

        /// <summary>
        /// Set through the three bool properties below. Each change notifies all three of them and
        /// requests a rescan.
        /// </summary>
        private ScanScope _currentScanScope;
        public ScanScope CurrentScanScope
        {
            get => _currentScanScope;
            set
            {
                _currentScanScope = value;
                OnPropertyChanged(nameof(CurrentScanScope));
                OnPropertyChanged(nameof(IsSelectionScope));
                OnPropertyChanged(nameof(IsCurrentViewScope));
                OnPropertyChanged(nameof(IsAllDocumentScope));
                RefreshDataGrid();
            }
        }

        /// <summary>
        /// Assigning false is ignored; only assigning true changes the scope, and the other two
        /// properties then read false.
        /// </summary>
        public bool IsSelectionScope { get => CurrentScanScope == ScanScope.Selection; set { if (value) CurrentScanScope = ScanScope.Selection; } }
        public bool IsCurrentViewScope { get => CurrentScanScope == ScanScope.CurrentView; set { if (value) CurrentScanScope = ScanScope.CurrentView; } }
        public bool IsAllDocumentScope { get => CurrentScanScope == ScanScope.AllDocument; set { if (value) CurrentScanScope = ScanScope.AllDocument; } }

        private string _pickedMaterialName;
        public string PickedMaterialName
        {
            get => _pickedMaterialName;
            set { _pickedMaterialName = value; OnPropertyChanged(nameof(PickedMaterialName)); }
        }

        private bool _selectAll = true;
        public bool SelectAll
        {
            get => _selectAll;
            set
            {
                if (_selectAll != value)
                {
                    _selectAll = value;
                    OnPropertyChanged(nameof(SelectAll));
                    // Only rows that are already loaded change here. The next scan builds new rows
                    // whose selection comes from their status, not from this flag.
                    foreach (var item in _allItems)
                    {
                        item.IsSelected = value;
                    }
                }
            }
        }

        private bool _showArchitecture = true;
        public bool ShowArchitecture
        {
            get => _showArchitecture;
            // Each discipline toggle re-filters the category list and also requests a rescan.
            set { if (_showArchitecture != value) { _showArchitecture = value; OnPropertyChanged(nameof(ShowArchitecture)); RefreshCategoryFilter(); } }
        }

        private bool _showStructure;
        public bool ShowStructure
        {
            get => _showStructure;
            set { if (_showStructure != value) { _showStructure = value; OnPropertyChanged(nameof(ShowStructure)); RefreshCategoryFilter(); } }
        }

        private bool _showMEPG;
        public bool ShowMEPG
        {
            get => _showMEPG;
            set { if (_showMEPG != value) { _showMEPG = value; OnPropertyChanged(nameof(ShowMEPG)); RefreshCategoryFilter(); } }
        }

        private bool _selectAllCategories = true;
        public bool SelectAllCategories
        {
            get => _selectAllCategories;
            set
            {
                if (_selectAllCategories != value)
                {
                    _selectAllCategories = value;
                    OnPropertyChanged(nameof(SelectAllCategories));
                    // The flag suppresses any RefreshDataGrid call made while the boxes change,
                    // and exactly one refresh request follows the loop.
                    _isBatchUpdating = true;
                    foreach (var cat in Categories)
                    {
                        cat.IsChecked = value;
                    }
                    _isBatchUpdating = false;
                    RefreshDataGrid();
                }
            }
        }

        private string _searchText;
        public string SearchText
        {
            get => _searchText;
            // A search only re-filters the rows already loaded; it never starts a Revit scan.
            set { _searchText = value; OnPropertyChanged(nameof(SearchText)); FilteredElements?.Refresh(); }
        }

        /// <summary>
        /// Loaded and saved under the "MaterialChange" key. It holds the discipline toggles, the
        /// scan scope and the names of the checked categories.
        /// </summary>
        private MaterialChangeSettings _settings;

        public ICommand ReplaceCommand { get; }
        public ICommand PickFaceCommand { get; }
        public ICommand CopyPickedNameCommand { get; }
        public ICommand RefreshCommand { get; }

        /// <summary>
        /// Order matters: the timer and settings come first, then the views and their filters, and
        /// only then the data load and the first scan, so that scan sees the restored scope and
        /// category checks.
        /// </summary>
        public MaterialChangeViewModel(UIDocument uidoc, MaterialChangeWindow window)
        {
            _uidoc = uidoc;
            _doc = uidoc.Document;
            _window = window;
            _refreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            _refreshTimer.Tick += OnRefreshTimerTick;

            // Backing fields are assigned directly, so no change notifications or refresh requests
            // fire before the views exist.
            _settings = AQSettingsManager.Load<MaterialChangeSettings>("MaterialChange");
            _showArchitecture = _settings.ShowArchitecture;
            _showStructure = _settings.ShowStructure;
            _showMEPG = _settings.ShowMEPG;
            _selectAllCategories = _settings.SelectAllCategories;
            _currentScanScope = _settings.CurrentScanScope;

            ReplaceCommand = new RelayCommand(ExecuteReplace, CanExecuteReplace);
            // Both handlers ignore their argument, so null is passed.
            PickFaceCommand = new RelayCommand(() => ExecutePickFace(null));
            CopyPickedNameCommand = new RelayCommand(() => ExecuteCopyPickedName(null));
            RefreshCommand = new RelayCommand(() => RequestRefresh(immediate: true));

            // This is WPF's default view of _allItems, so every control bound to that collection
            // shares this filter.
            FilteredElements = CollectionViewSource.GetDefaultView(_allItems);
            // Case-insensitive substring match on ElementName; an empty or whitespace search shows
            // every row. For example, "wall" matches "Basic Wall: Generic". Objects that are not
            // MaterialElementItem always pass.
            FilteredElements.Filter = obj =>
            {
                if (obj is MaterialElementItem item)
                {
                    if (string.IsNullOrWhiteSpace(SearchText)) return true;
                    string lowerSearch = SearchText.ToLower();
                    return item.ElementName.ToLower().Contains(lowerSearch);
                }
                return true;
            };

            // Categories whose discipline toggle is off are only hidden, not unchecked, so they
            // still count as checked when a scan builds its category set.
            _categoryView = CollectionViewSource.GetDefaultView(Categories);
            _categoryView.Filter = obj =>
            {
                if (obj is CategoryItem item)
                {
                    if (item.Discipline == DisciplineType.Architecture) return ShowArchitecture;
                    if (item.Discipline == DisciplineType.Structure) return ShowStructure;
                    if (item.Discipline == DisciplineType.MEPG) return ShowMEPG;
                }
                return true;
            };

            // No source material is set yet, so this first scan only clears the grid and prompts
            // the user to choose one.
            LoadProjectData();
            RequestRefresh(immediate: true);

            // Subscribed last, after everything the handler reads has been set up; Dispose removes
            // it.
            _uidoc.Application.SelectionChanged += OnSelectionChanged;
        }

        /// <summary>
        /// Reads materials and categories from the document. IsLoading stays true until the
        /// category list has been replaced on the window thread.
        /// </summary>
        private void LoadProjectData()
        {
            IsLoading = true;

            // Load materials
            var matList = new List<MaterialItem>();
            // The "<By Category>" entry carries InvalidElementId and is listed before the
            // name-sorted materials. As a source it matches material parameters that have no value
            // and skips the geometry check; as a target it removes paint.
            matList.Add(new MaterialItem { Name = "<By Category>", Id = ElementId.InvalidElementId });
            foreach (Material mat in new FilteredElementCollector(_doc).OfClass(typeof(Material)).Cast<Material>().OrderBy(m => m.Name))
            {
                matList.Add(new MaterialItem { Name = mat.Name, Id = mat.Id });
            }
            AllMaterials = matList;

            // Load categories
            var cats = _doc.Settings.Categories;
            var catList = new List<CategoryItem>();
            foreach (Category c in cats)
            {
                // Only model categories that allow subcategories are offered.
                if (c.CategoryType == CategoryType.Model && c.CanAddSubcategory)
                {
                    // When SelectAllCategories was saved as true, every category starts checked
                    // whatever names were saved.
                    bool isChecked = _settings.SelectAllCategories || _settings.CheckedCategoryNames.Contains(c.Name);
                    catList.Add(new CategoryItem
                    {
                        Id = c.Id,
                        Name = c.Name,
                        Discipline = GetDisciplineForCategory(c),
                        IsChecked = isChecked,
                        OnCheckedChanged = () => RefreshDataGrid()
                    });
                }
            }
            
            // Categories is bound to the window, so it is cleared and refilled on the window's
            // dispatcher, in name order.
            _window.Dispatcher.Invoke(() =>
            {
                Categories.Clear();
                foreach (var item in catList.OrderBy(c => c.Name).ToList())
                {
                    Categories.Add(item);
                }
                CategoryView?.Refresh();
                IsLoading = false;
            });
        }

        /// <summary>
        /// Matches keywords against the lower-cased category name. Structure keywords are tested
        /// before MEP ones, and any other name counts as Architecture.
        /// </summary>
        private DisciplineType GetDisciplineForCategory(Category c)
        {
            string name = c.Name.ToLower();
            
            // For example, "Structural Columns" contains "structural" and "Columns" contains
            // "column", so both give Structure.
            if (name.Contains("structural") || name.Contains("foundation") || name.Contains("framing") || name.Contains("column") || name.Contains("beam") || name.Contains("truss") || name.Contains("rebar") || name.Contains("reinforcement") || name.Contains("connection") || name.Contains("abutment") || name.Contains("pier") || name.Contains("deck"))
                return DisciplineType.Structure;
                
            // For example, "Lighting Fixtures" contains "lighting" and gives MEPG; "Walls" matches
            // no keyword and falls through to Architecture.
            if (name.Contains("pipe") || name.Contains("duct") || name.Contains("conduit") || name.Contains("cable tray") || name.Contains("mechanical") || name.Contains("electrical") || name.Contains("lighting") || name.Contains("plumbing") || name.Contains("fire") || name.Contains("sprinkler") || name.Contains("terminal") || name.Contains("fixture") || name.Contains("communication") || name.Contains("data") || name.Contains("alarm") || name.Contains("security") || name.Contains("telephone") || name.Contains("gas"))
                return DisciplineType.MEPG;
                
            return DisciplineType.Architecture;
        }

        /// <summary>
        /// Re-runs the category view filter, then requests a rescan.
        /// </summary>
        private void RefreshCategoryFilter()
        {
            CategoryView?.Refresh();
            RefreshDataGrid();
        }

        /// <summary>
        /// Only the Selection scope depends on what is selected in Revit. The request goes through
        /// the timer, so rapid selection changes end in a single scan.
        /// </summary>
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isDisposed)
            {
                return;
            }

            if (CurrentScanScope == ScanScope.Selection)
            {
                RequestRefresh();
            }
        }

        /// <summary>
        /// A second call returns at once. The timer is stopped first so that no pending tick scans
        /// after disposal, and then the current choices are saved.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            _refreshTimer.Stop();
            _refreshTimer.Tick -= OnRefreshTimerTick;

            // Any exception from unsubscribing is ignored, so the settings below are still saved.
            try
            {
                _uidoc.Application.SelectionChanged -= OnSelectionChanged;
            }
            catch
            {
            }

            _settings.ShowArchitecture = ShowArchitecture;
            _settings.ShowStructure = ShowStructure;
            _settings.ShowMEPG = ShowMEPG;
            _settings.SelectAllCategories = SelectAllCategories;
            _settings.CurrentScanScope = CurrentScanScope;
            // Category names, not ids, are saved, and LoadProjectData matches them back by name.
            _settings.CheckedCategoryNames = Categories.Where(c => c.IsChecked).Select(c => c.Name).ToList();
            AQSettingsManager.Save("MaterialChange", _settings);
        }

        /// <summary>
        /// Stopping the timer makes one request give one scan; the stored status text goes to that
        /// scan.
        /// </summary>
        private void OnRefreshTimerTick(object sender, EventArgs e)
        {
            _refreshTimer.Stop();
            RefreshDataGridCore(_pendingStatusText);
            _pendingStatusText = null;
        }

        /// <summary>
        /// overrideStatus is shown in place of the "Scanning ..." text while the scan runs.
        /// </summary>
        private void RequestRefresh(string overrideStatus = null, bool immediate = false)
        {
            if (_isDisposed)
            {
                return;
            }

            _pendingStatusText = overrideStatus;
            _refreshTimer.Stop();

            // Immediate requests skip the timer, for example from the Refresh command and after a
            // replace.
            if (immediate)
            {
                RefreshDataGridCore(_pendingStatusText);
                return;
            }

            // Stop followed by Start restarts the full 250 ms wait.
            _refreshTimer.Start();
        }

        /// <summary>
        /// Copies every input the scan needs (scope, checked category ids, source material,
        /// selected ids, active view id) into locals before RaiseRevit, so the callback works on
        /// the values from the time of the request.
        /// </summary>
        private void RefreshDataGridCore(string overrideStatus = null)
        {
            // With no source material, the grid is cleared and RaiseRevit is not called.
            if (_selectedSourceMaterial == null)
            {
                StatusText = "Please select a Source Material to scan for.";
                _window.Dispatcher.Invoke(() => _allItems.Clear());
                return;
            }

            IsLoading = true;
            StatusText = overrideStatus ?? $"Scanning {CurrentScanScope}...";

            var scopeSnapshot = CurrentScanScope;
            var checkedCatIds = new HashSet<ElementId>(Categories.Where(c => c.IsChecked).Select(c => c.Id));
            var targetMaterial = _selectedSourceMaterial;
            // Revit's selection is read only in Selection scope; the other scopes leave this null.
            var selectionIds = scopeSnapshot == ScanScope.Selection ? _uidoc.Selection.GetElementIds().ToList() : null;
            var activeViewId = _doc.ActiveView?.Id;

            RaiseRevit(app =>
            {
                var items = new List<MaterialElementItem>();
                // AllDocument collects every non-type element, and CurrentView does the same
                // within the active view, or yields nothing when there is none. Selection uses the
                // ids captured before the callback.
                var elementIds = scopeSnapshot == ScanScope.AllDocument
                    ? new FilteredElementCollector(_doc).WhereElementIsNotElementType().ToElementIds()
                    : scopeSnapshot == ScanScope.CurrentView
                        ? activeViewId != null
                            ? new FilteredElementCollector(_doc, activeViewId).WhereElementIsNotElementType().ToElementIds()
                            : Enumerable.Empty<ElementId>()
                    : selectionIds ?? Enumerable.Empty<ElementId>();

                // An empty scope ends the scan early, with a message that depends on the scope.
                if (!elementIds.Any())
                {
                    _window.Dispatcher.Invoke(() =>
                    {
                        _allItems.Clear();
                        ItemCount = 0;
                        SelectedCount = 0;
                        IsLoading = false;
                        StatusText = scopeSnapshot == ScanScope.Selection
                            ? "0 elements selected. Please select elements in Revit or change Scan Scope."
                            : "No elements found in current scope.";
                    });
                    return;
                }

                var matId = targetMaterial.Id;
                // Shared by all elements of one scan, so each type is fetched once. It also
                // supplies the type for the display name.
                var typeCache = new Dictionary<ElementId, Element>();

                foreach (ElementId elId in elementIds)
                {
                    Element el = _doc.GetElement(elId);
                    // Elements without a category, or whose category is unchecked, are skipped.
                    // With no category checked, every element is skipped and the grid ends up
                    // empty.
                    if (el == null || checkedCatIds.Count == 0 || el.Category == null || !checkedCatIds.Contains(el.Category.Id))
                        continue;

                    MaterialElementItem match = ScanElementForMaterial(el, matId, typeCache);
                    if (match != null)
                    {
                        items.Add(match);
                    }
                }

                _window.Dispatcher.Invoke(() =>
                {
                    _allItems.Clear();
                    foreach (var item in items)
                    {
                        _allItems.Add(item);
                    }
                    ItemCount = _allItems.Count;
                    SelectedCount = _allItems.Count;
                    IsLoading = false;
                    StatusText = items.Count == 0 ? $"0 elements found using '{targetMaterial.Name}' in current scope." : $"Found {items.Count} elements using '{targetMaterial.Name}'.";
                });
            }, ex =>
            {
                // If the callback throws, this second delegate receives the exception and shows
                // its message.
                IsLoading = false;
                StatusText = "Scan failed: " + ex.Message;
            });
        }

        private void RefreshDataGrid()
        {
            if (_isBatchUpdating)
            {
                return;
            }

            RequestRefresh();
        }

        /// <summary>
        /// Walks the geometry depth-first with an explicit stack, expanding each GeometryInstance
        /// into its instance geometry. The flags are only ever set to true, so values the caller
        /// passed in are kept. Any exception ends the walk silently, keeping whatever flags were
        /// already set.
        /// </summary>
        private void CheckGeometryForMaterial(Element el, ElementId targetMatId, ref bool isPainted, ref bool isHardcoded, bool checkProjectPaint)
        {
            try
            {
                Options opt = new Options();
                // References are computed only for the paint pass.
                opt.ComputeReferences = checkProjectPaint;
                GeometryElement geomElem = el.get_Geometry(opt);
                if (geomElem == null) return;

                Stack<GeometryObject> geomStack = new Stack<GeometryObject>();
                foreach (GeometryObject go in geomElem) geomStack.Push(go);

                while (geomStack.Count > 0)
                {
                    GeometryObject go = geomStack.Pop();
                    if (go is Solid solid && solid.Faces.Size > 0)
                    {
                        foreach (Face face in solid.Faces)
                        {
                            // A face painted with the target counts as painted. Any other face,
                            // including one painted with another material, is compared by its own
                            // material and counts as hardcoded when that material is the target.
                            if (checkProjectPaint && _doc.IsPainted(el.Id, face) && _doc.GetPaintedMaterial(el.Id, face) == targetMatId)
                                isPainted = true;
                            else if (face.MaterialElementId == targetMatId)
                                isHardcoded = true;
                        }
                    }
                    else if (go is GeometryInstance inst)
                    {
                        GeometryElement instGeom = inst.GetInstanceGeometry();
                        if (instGeom != null) foreach (GeometryObject igo in instGeom) geomStack.Push(igo);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Looks for three kinds of match: writable material parameters holding the target on the
        /// instance or its type, layers of a host type's compound structure, and faces found by the
        /// geometry walk. Returns a row describing the matches, or null when nothing matched.
        /// </summary>
        private MaterialElementItem ScanElementForMaterial(Element el, ElementId targetMatId, Dictionary<ElementId, Element> typeCache)
        {
            List<Parameter> instParams = new List<Parameter>();
            bool matchedInCompoundStructure = false;
            List<string> locations = new List<string>();

            foreach (Parameter p in el.Parameters)
            {
                if (p.StorageType == StorageType.ElementId)
                {
                    // The data-type check keeps only parameters that reference a material.
                    // Read-only parameters are skipped because the replace step sets these
                    // parameters.
                    if (p.AsElementId() == targetMatId && p.Definition.GetDataType() == SpecTypeId.Reference.Material)
                    {
                        if (!p.IsReadOnly)
                        {
                            instParams.Add(p);
                            locations.Add($"Param: {p.Definition.Name}");
                        }
                    }
                }
            }

            ElementId typeId = el.GetTypeId();
            if (typeId != ElementId.InvalidElementId)
            {
                Element type;
                // A null result is cached as well, so a type that cannot be found is looked up
                // only once.
                if (!typeCache.TryGetValue(typeId, out type))
                {
                    type = _doc.GetElement(typeId);
                    typeCache[typeId] = type;
                }

                if (type != null)
                {
                    foreach (Parameter p in type.Parameters)
                    {
                        if (p.StorageType == StorageType.ElementId)
                        {
                            if (p.AsElementId() == targetMatId && p.Definition.GetDataType() == SpecTypeId.Reference.Material)
                            {
                                if (!p.IsReadOnly)
                                {
                                    instParams.Add(p);
                                    locations.Add($"Type Param: {p.Definition.Name}");
                                }
                            }
                        }
                    }

                    // Layers exist only on host object types, such as wall or floor types. The
                    // label is 1-based: the layer at index 0 becomes "Layer: 1 (Modifies Type!)",
                    // because changing it affects every element of that type.
                    if (type is HostObjAttributes hostType)
                    {
                        CompoundStructure cs = hostType.GetCompoundStructure();
                        if (cs != null)
                        {
                            var layers = cs.GetLayers();
                            for (int i = 0; i < layers.Count; i++)
                            {
                                if (layers[i].MaterialId == targetMatId)
                                {
                                    matchedInCompoundStructure = true;
                                    locations.Add($"Layer: {i + 1} (Modifies Type!)");
                                }
                            }
                        }
                    }
                }
            }

            bool isPainted = false;
            bool isHardcoded = false;
            // For an invalid target (the "<By Category>" entry) the geometry walk is skipped.
            if (targetMatId != ElementId.InvalidElementId)
            {
                // GetMaterialIds(true) returns paint materials, so this branch runs only when the
                // target is painted somewhere on the element. The same pass also notes faces whose
                // own material is the target.
                if (el.GetMaterialIds(true).Contains(targetMatId))
                {
                    CheckGeometryForMaterial(el, targetMatId, ref isPainted, ref isHardcoded, true);
                }
                else if (el is FamilyInstance)
                {
                    // Family instances without target paint still get a pass over face materials,
                    // which finds the target set inside the family geometry.
                    CheckGeometryForMaterial(el, targetMatId, ref isPainted, ref isHardcoded, false);
                }
            }

            if (instParams.Count > 0 || matchedInCompoundStructure || isPainted || isHardcoded)
            {
                // The display name prefers the type: a FamilySymbol gives "Family: Type", other
                // types give their own name, and without a type the element's name is kept.
                string displayName = el.Name;
                if (typeId != ElementId.InvalidElementId && typeCache.TryGetValue(typeId, out var typeElem) && typeElem != null)
                {
                    if (typeElem is FamilySymbol fs)
                        displayName = fs.FamilyName + ": " + fs.Name;
                    else
                        displayName = typeElem.Name;
                }
                if (isPainted) locations.Add($"Painted Face");
                if (isHardcoded) locations.Add($"Hardcoded in Family");

                bool isInGroup = el.GroupId != ElementId.InvalidElementId;
                string status = "Ready";
                // Modifiable means a parameter or a layer can be changed. When paint was also
                // found, the paint flag is dropped, so the replace does not repaint these faces
                // and the status is not the painted one.
                bool isModifiable = (instParams.Count > 0 || matchedInCompoundStructure);
                if (isModifiable && isPainted) 
                {
                    isPainted = false; // Treat as non-painted face if we can properly change it
                    locations.Remove("Painted Face");
                }
                
                // Group membership decides the status first, then hardcoded-only, then painted;
                // anything else stays "Ready". For example, an element outside any group that
                // matched only by a family face material gets "Hardcoded in Family (Manual edit
                // required)".
                if (isInGroup)
                    status = "In Group (Edit Group to change)";
                else if (isHardcoded && !isModifiable && !isPainted)
                    status = "Hardcoded in Family (Manual edit required)";
                else if (isPainted)
                    status = "Painted Face (Ready)";

                // Only rows with a status of "Ready" or "Painted Face (Ready)" start selected.
                // Distinct drops duplicate labels, such as two parameters with the same name.
                return new MaterialElementItem
                {
                    ElementId = el.Id,
                    ElementName = displayName,
                    CategoryName = el.Category?.Name ?? "Unknown",
                    MaterialLocation = string.Join(", ", locations.Distinct()),
                    Element = el,
                    MatchedParameters = instParams,
                    MatchedInCompoundStructure = matchedInCompoundStructure,
                    MatchedInPaint = isPainted,
                    MatchedHardcoded = isHardcoded,
                    Status = status,
                    IsSelected = (status == "Ready" || status == "Painted Face (Ready)")
                };
            }

            return null;
        }

        /// <summary>
        /// Replace is enabled only when both materials are chosen, their ids differ, and at least
        /// one row is selected.
        /// </summary>
        private bool CanExecuteReplace()
        {
            return _selectedTargetMaterial != null && _selectedSourceMaterial != null && _selectedTargetMaterial.Id != _selectedSourceMaterial.Id && _allItems.Any(x => x.IsSelected);
        }

        /// <summary>
        /// The selected rows are copied before RaiseRevit, so selection changes made during the run
        /// do not affect it; nothing happens when no rows are selected.
        /// </summary>
        private void ExecuteReplace()
        {
            var itemsToUpdate = _allItems.Where(x => x.IsSelected).ToList();
            if (itemsToUpdate.Count == 0)
            {
                return;
            }

            IsLoading = true;
            StatusText = "Replacing materials...";

            RaiseRevit(app =>
            {
                var currentDoc = app.ActiveUIDocument.Document;
                // These sets are shared by all items in the run, so a type used by many elements
                // has its layers rewritten once, and each parameter is set once.
                var processedTypes = new HashSet<ElementId>();
                var processedParameters = new HashSet<string>();

                // ReplaceInItem runs for each item inside the batched transactions; the returned
                // SuccessfulItems and BatchCount feed the completion message.
                var batchResult = AQBatchTransactionUtils.RunInBatches(currentDoc, itemsToUpdate, "Universal Material Replace Group", "Material Replace Batch", 500,
                    item => ReplaceInItem(currentDoc, item, processedTypes, processedParameters), progressCallback: (done, total) =>
                {
                    // Percentage of items done: 250 of 1000 gives 25. The cast to double keeps
                    // integer division from giving 0. InvokeAsync posts the update without waiting
                    // for the window thread.
                    _window.Dispatcher.InvokeAsync(() => ProgressValue = (double)done / total * 100);
                });

                _window.Dispatcher.Invoke(() =>
                {
                    IsLoading = false;
                    ProgressValue = 0;
                    // Rescans at once with the completion message. Elements whose source material
                    // was replaced no longer match, so they drop out of the grid.
                    RequestRefresh(
                        $"Completed! Replaced {batchResult.SuccessfulItems} elements in {batchResult.BatchCount} batches.",
                        immediate: true);
                });
            });
        }

        /// <summary>
        /// Replaces the source material by the target in one scanned item: its parameters, its
        /// type's layers and its painted faces. Returns true when anything was replaced.
        /// </summary>
        private bool ReplaceInItem(Document currentDoc, MaterialElementItem item, HashSet<ElementId> processedTypes, HashSet<string> processedParameters)
        {
            // The source and target are read from the current selections when this runs, not from
            // the row. Any exception stops work on this item and returns whatever replacedAny has
            // reached.
            bool replacedAny = false;
            try
            {
                foreach (var p in item.MatchedParameters)
                {
                    // The key joins the owning element's id and the parameter id, for example
                    // "12_34". A type parameter shared by many instances is therefore set only
                    // once, and later items still count it as replaced.
                    string paramKey = $"{p.Element.Id.Value}_{p.Id.Value}";
                    if (!processedParameters.Contains(paramKey))
                    {
                        p.Set(_selectedTargetMaterial.Id);
                        processedParameters.Add(paramKey);
                    }
                    replacedAny = true;
                }

                // The layers are read from the element's type as it is now, and each type is
                // handled once per run.
                if (item.MatchedInCompoundStructure)
                {
                    ElementId typeId = item.Element.GetTypeId();
                    if (!processedTypes.Contains(typeId))
                    {
                        Element type = currentDoc.GetElement(typeId);
                        if (type is HostObjAttributes hostType)
                        {
                            CompoundStructure cs = hostType.GetCompoundStructure();
                            if (cs != null)
                            {
                                var layers = cs.GetLayers();
                                bool csModified = false;
                                for (int i = 0; i < layers.Count; i++)
                                {
                                    if (layers[i].MaterialId == _selectedSourceMaterial.Id)
                                    {
                                        cs.SetMaterialId(i, _selectedTargetMaterial.Id);
                                        csModified = true;
                                    }
                                }
                                if (csModified)
                                {
                                    // Writes the changed structure back and regenerates the
                                    // document before the next item is processed.
                                    hostType.SetCompoundStructure(cs);
                                    replacedAny = true;
                                    currentDoc.Regenerate();
                                }
                            }
                        }
                        // The type is marked as processed even when nothing changed or it is not a
                        // host type, so it is not tried again.
                        processedTypes.Add(typeId);
                    }
                    else
                    {
                        // An earlier item already rewrote this type, so this item counts as
                        // replaced.
                        replacedAny = true;
                    }
                }

                // Only faces still painted with the source are changed. With the invalid "<By
                // Category>" target, the paint is removed instead of replaced.
                if (item.MatchedInPaint)
                {
                    Options opt = new Options();
                    opt.ComputeReferences = true;
                    GeometryElement geomElem = item.Element.get_Geometry(opt);
                    if (geomElem != null)
                    {
                        Stack<GeometryObject> geomStack = new Stack<GeometryObject>();
                        foreach (GeometryObject go in geomElem) geomStack.Push(go);

                        while (geomStack.Count > 0)
                        {
                            GeometryObject go = geomStack.Pop();
                            if (go is Solid solid && solid.Faces.Size > 0)
                            {
                                foreach (Face face in solid.Faces)
                                {
                                    if (currentDoc.IsPainted(item.Element.Id, face) && currentDoc.GetPaintedMaterial(item.Element.Id, face) == _selectedSourceMaterial.Id)
                                    {
                                        if (_selectedTargetMaterial.Id == ElementId.InvalidElementId)
                                        {
                                            currentDoc.RemovePaint(item.Element.Id, face);
                                        }
                                        else
                                        {
                                            currentDoc.Paint(item.Element.Id, face, _selectedTargetMaterial.Id);
                                        }
                                        replacedAny = true;
                                    }
                                }
                            }
                            else if (go is GeometryInstance inst)
                            {
                                GeometryElement instGeom = inst.GetInstanceGeometry();
                                if (instGeom != null) foreach (GeometryObject igo in instGeom) geomStack.Push(igo);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return replacedAny;
        }

        private void ExecutePickFace(object obj)
        {
            // The window is hidden so the user can pick in the model; the finally block shows it
            // again however the pick ends.
            _window.Hide();

            RaiseRevit(app =>
            {
                UIDocument uidoc = app.ActiveUIDocument;
                try
                {
                    // Pressing Escape throws OperationCanceledException, which is ignored and
                    // leaves PickedMaterialName unchanged.
                    Reference r = uidoc.Selection.PickObject(Autodesk.Revit.UI.Selection.ObjectType.Face, "Select a face to get its material name");
                    if (r != null)
                    {
                        ReadPickedMaterial(r);
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    StatusText = "Error picking face: " + ex.Message;
                }
                finally
                {
                    _window.Dispatcher.Invoke(() => _window.Show());
                }
            });
        }

        /// <summary>Shows the material of the picked face (paint first), or "&lt;By Category&gt;".</summary>
        private void ReadPickedMaterial(Reference r)
        {
            // Paint on the face comes first, then the face's own material, then the element's
            // first non-paint material, and finally the "<By Category>" text.
            Element elem = _doc.GetElement(r.ElementId);
            Face face = elem.GetGeometryObjectFromReference(r) as Face;
            ElementId matId = ElementId.InvalidElementId;

            if (face != null)
            {
                if (_doc.IsPainted(elem.Id, face))
                {
                    matId = _doc.GetPaintedMaterial(elem.Id, face);
                }
                else
                {
                    matId = face.MaterialElementId;
                }
            }

            if (matId == ElementId.InvalidElementId)
            {
                // GetMaterialIds(false) excludes paint materials; on an empty list FirstOrDefault
                // gives null, which is replaced by InvalidElementId.
                matId = elem.GetMaterialIds(false).FirstOrDefault() ?? ElementId.InvalidElementId;
            }

            if (matId == ElementId.InvalidElementId)
            {
                PickedMaterialName = "<By Category>";
            }
            else
            {
                // If the id does not belong to a Material, the name becomes null.
                Material mat = _doc.GetElement(matId) as Material;
                PickedMaterialName = mat?.Name;
            }
        }

        /// <summary>
        /// Copies to the WPF clipboard only when a name has been picked, and reports the copied
        /// name in the status.
        /// </summary>
        private void ExecuteCopyPickedName(object obj)
        {
            if (!string.IsNullOrEmpty(PickedMaterialName))
            {
                Clipboard.SetText(PickedMaterialName);
                StatusText = "Material name copied to clipboard: " + PickedMaterialName;
            }
        }
    }
}
