/*
 * Backs a Revit window with several tabs: a list of annotation families, a list of element types
 * narrowed by four category switches, a list of orphan legend components, and a panel of
 * parameters read from the elements behind the legend components selected in Revit. Every Revit
 * read or write is queued through the private RaiseRevit wrapper, which drops the request once
 * disposed, when another document is active, or when use of the tool is no longer allowed. Results
 * are then copied into the bound collections on the UI dispatcher. Settings are loaded in the
 * constructor and saved in Dispose, and InitializeData builds the views and timer before Revit
 * selection events are hooked.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Data;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using FenbeVel.WPF;

namespace FenbeVel
{
    // ============================================================
    // VIEWMODEL
    // ============================================================

    /// <summary>
    /// Legend Synchronization ViewModel.
    /// Manages family/type data, parameter extraction, sync execution,
    /// search count, and DataGrid interactions. Also provides orphan legend scanning.
    /// </summary>
    public class LegendSyncModel : RevitViewModelBase, IDisposable
    {
        /// <summary>
        /// Document captured at construction; RaiseRevit compares the active document against it,
        /// and delete requests carry its creation GUID.
        /// </summary>
        private readonly UIDocument _uiDoc;
        private readonly Document _doc;
        /// <summary>
        /// Set once by Dispose and checked by RaiseRevit and OnSelectionChanged, so work that was
        /// already queued and late selection events do nothing afterwards.
        /// </summary>
        private bool _isDisposed;
        /// <summary>
        /// Created on the UI thread inside InitializeData; the null-forgiving initializer only
        /// covers the time before that.
        /// </summary>
        private DispatcherTimer _selectionDebounce = null!;

        // ── Orphan search ─────────────────────────────────────────────────────
        private string? _searchOrphanText;
        private bool _selectAllOrphans;

        // ── Type search ───────────────────────────────────────────────────────
        private string? _searchFamilyNameText;
        private string? _searchTypeNameText;

        // ── Sync params ───────────────────────────────────────────────────────
        private bool _scopeSelection;
        private bool _selectAllRows;
        private bool _selectAllTypes;
        private bool _structureFoundation;
        private bool _structureFraming;
        private bool _structureColumn;

        // ── Tab-specific status (freezable independently) ─────────────────────
        private int _annoItemCount;
        private int _annoSelectedCount;
        private int _typeItemCount;
        private int _typeSelectedCount;
        private int _orphanItemCount;
        private int _orphanSelectedCount;
        private int _selectedTabIndex;

        /// <summary>
        /// Name of the annotation parameter that AutoLegendAction writes a placeholder's UniqueId
        /// into; only annotations carrying this parameter are candidates for linking.
        /// </summary>
        private const string NameParaTaget = "AQVNT_GuideId";

        public ICommand ScanOrphanLegendsCommand { get; }
        public ICommand FindOrphanLegendCommand { get; }
        public ICommand DeleteOrphanLegendsCommand { get; }

        /// <summary>
        /// Default collection views over the three lists; their Filter delegates are set in
        /// InitializeData and re-run by Refresh whenever a search text or filter flag changes.
        /// </summary>
        public ICollectionView? FilteredAnnotations { get; set; }
        public ICollectionView? FilteredTypes { get; set; }
        public ICollectionView? FilteredOrphanLegends { get; set; }

        public string? SearchOrphanText
        {
            get => _searchOrphanText;
            // Refresh runs only when SetProperty reports a real change, so setting the same text
            // again does not re-filter.
            set { if (SetProperty(ref _searchOrphanText, value)) FilteredOrphanLegends?.Refresh(); }
        }

        /// <summary>
        /// These five flags choose which LegendCatBucket values FilterOrphanLegends lets through;
        /// all start ticked.
        /// </summary>
        private bool _orphanWall = true;
        private bool _orphanDW = true;
        private bool _orphanColumn = true;
        private bool _orphanBeam = true;
        private bool _orphanFoundation = true;

        public bool OrphanWall
        {
            get => _orphanWall;
            set { if (SetProperty(ref _orphanWall, value)) FilteredOrphanLegends?.Refresh(); }
        }

        public bool OrphanDW
        {
            get => _orphanDW;
            set { if (SetProperty(ref _orphanDW, value)) FilteredOrphanLegends?.Refresh(); }
        }

        public bool OrphanColumn
        {
            get => _orphanColumn;
            set { if (SetProperty(ref _orphanColumn, value)) FilteredOrphanLegends?.Refresh(); }
        }

        public bool OrphanBeam
        {
            get => _orphanBeam;
            set { if (SetProperty(ref _orphanBeam, value)) FilteredOrphanLegends?.Refresh(); }
        }

        public bool OrphanFoundation
        {
            get => _orphanFoundation;
            set { if (SetProperty(ref _orphanFoundation, value)) FilteredOrphanLegends?.Refresh(); }
        }

        public bool SelectAllOrphans
        {
            get => _selectAllOrphans;
            set
            {
                SetProperty(ref _selectAllOrphans, value);
                // Ticking applies only to rows the filtered view currently shows, while unticking
                // clears every row in the full list. For example, with 3 of 10 rows hidden by the
                // search, ticking ticks 7 and unticking clears all 10.
                var items = value ? FilteredOrphanLegends?.Cast<OrphanLegendItem>() : listOrphanLegendsAll;
                foreach (var item in items!)
                    item.IsSelected = value;
            }
        }

        public string? SearchFamilyNameText
        {
            get => _searchFamilyNameText;
            set { if (SetProperty(ref _searchFamilyNameText, value)) FilteredTypes?.Refresh(); }
        }

        public string? SearchTypeNameText
        {
            get => _searchTypeNameText;
            set { if (SetProperty(ref _searchTypeNameText, value)) FilteredTypes?.Refresh(); }
        }

        public string? SearchText
        {
            get => _searchText;
            set { if (SetProperty(ref _searchText, value)) FilteredAnnotations?.Refresh(); }
        }

        /// <summary>
        /// Builds a new list on every read, so callers get a snapshot of the families ticked at
        /// that moment, whether or not the filter shows them.
        /// </summary>
        public List<FamilyExtension> listFamilyAnnotationSelected =>
            listFamilyAnnotationAll.Where(x => x.IsSelected).ToList();

        /// <summary>
        /// ScopeAll is saved in settings; ScopeSelection is not and is restored as its opposite in
        /// the constructor. Only ScopeSelection is passed on to the sync request.
        /// </summary>
        public bool ScopeAll
        {
            get => _scopeAll;
            set => SetProperty(ref _scopeAll, value);
        }

        public bool ScopeSelection
        {
            get => _scopeSelection;
            set => SetProperty(ref _scopeSelection, value);
        }

        public bool SelectAllRows
        {
            get => _selectAllRows;
            set
            {
                SetProperty(ref _selectAllRows, value);
                // Same rule as SelectAllOrphans: ticking touches only rows passing the annotation
                // filter, unticking clears the whole annotation list.
                var items = value ? FilteredAnnotations?.Cast<FamilyExtension>() : listFamilyAnnotationAll;
                foreach (var item in items!)
                    item.IsSelected = value;
            }
        }

        public bool SelectAllTypes
        {
            get => _selectAllTypes;
            set
            {
                SetProperty(ref _selectAllTypes, value);
                // Same rule for types: ticking affects only filtered rows, unticking clears every
                // row of listTypeMissingAll.
                var items = value ? FilteredTypes?.Cast<TypeExtension>() : listTypeMissingAll;
                foreach (var item in items!)
                    item.IsSelected = value;
            }
        }

        private bool _dw = true;
        /// <summary>
        /// Each of the four category flags rebuilds the type list on change, since
        /// CollectMissingTypesCore passes them to BuildSelectedCategories.
        /// </summary>
        public bool DW
        {
            get => _dw;
            set { if (SetProperty(ref _dw, value)) RefreshMissingTypes(); }
        }

        public bool StructureFoundation
        {
            get => _structureFoundation;
            set { if (SetProperty(ref _structureFoundation, value)) RefreshMissingTypes(); }
        }

        public bool StructureFraming
        {
            get => _structureFraming;
            set { if (SetProperty(ref _structureFraming, value)) RefreshMissingTypes(); }
        }

        public bool StructureColumn
        {
            get => _structureColumn;
            set { if (SetProperty(ref _structureColumn, value)) RefreshMissingTypes(); }
        }

        public ObservableCollection<FamilyExtension> listFamilyAnnotationAll { get; set; } = new ObservableCollection<FamilyExtension>();
        public ObservableCollection<TypeExtension> listTypeMissingAll { get; set; } = new ObservableCollection<TypeExtension>();
        public ObservableCollection<OrphanLegendItem> listOrphanLegendsAll { get; set; } = new ObservableCollection<OrphanLegendItem>();
        public ObservableCollection<ParameterItem> SelectedTypeParameters { get; set; } = new();

        /// <summary>
        /// Names always probed first by RefreshSelectionParametersAction; "Type Name" is read and
        /// written through the type's name parameter there and in ApplyParametersAction.
        /// </summary>
        public List<string> TargetParameterNames { get; set; } = new()
        {
            "Type Name", "Type Mark"
        };

        // ── Tab-specific status counts ────────────────────────────────────────
        // Each tab saves its own count so switching tabs never loses the other's state.

        public int AnnoItemCount
        {
            get => _annoItemCount;
            set { if (SetProperty(ref _annoItemCount, value)) SyncStatusCounts(); }
        }

        public int AnnoSelectedCount
        {
            get => _annoSelectedCount;
            set { if (SetProperty(ref _annoSelectedCount, value)) SyncStatusCounts(); }
        }

        public int TypeItemCount
        {
            get => _typeItemCount;
            set { if (SetProperty(ref _typeItemCount, value)) SyncStatusCounts(); }
        }

        public int TypeSelectedCount
        {
            get => _typeSelectedCount;
            set { if (SetProperty(ref _typeSelectedCount, value)) SyncStatusCounts(); }
        }

        public int OrphanItemCount
        {
            get => _orphanItemCount;
            set { if (SetProperty(ref _orphanItemCount, value)) SyncStatusCounts(); }
        }

        public int OrphanSelectedCount
        {
            get => _orphanSelectedCount;
            set { if (SetProperty(ref _orphanSelectedCount, value)) SyncStatusCounts(); }
        }

        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set { if (SetProperty(ref _selectedTabIndex, value)) SyncStatusCounts(); }
        }

        /// <summary>
        /// Copies the active tab's stored counts into the shared ItemCount and SelectedCount. Tab
        /// index 2 shows the type list counts and 3 the orphan counts; any other index shows zero.
        /// It runs whenever a tab count or the tab index changes, so the shared status follows the
        /// visible tab.
        /// </summary>
        private void SyncStatusCounts()
        {
            switch (_selectedTabIndex)
            {
                case 2:
                    ItemCount = _typeItemCount;
                    SelectedCount = _typeSelectedCount;
                    break;
                case 3:
                    ItemCount = _orphanItemCount;
                    SelectedCount = _orphanSelectedCount;
                    break;
                default:
                    ItemCount = 0;
                    SelectedCount = 0;
                    break;
            }
        }

        // ── Sync model lifecycle ──────────────────────────────────────────────

        private List<ElementId> _lastSelectedIds = new List<ElementId>();
        /// <summary>
        /// Initial defaults; the constructor overwrites both from saved settings.
        /// </summary>
        private string _searchText = "VNT";
        private bool _scopeAll = true;

        public LegendSyncModel(UIDocument uiDocument)
        {
            _uiDoc = uiDocument;
            _doc = _uiDoc.Document;

            // Saved values are written to the backing fields rather than through the properties,
            // so setters that call RefreshMissingTypes or refresh views do not fire before
            // InitializeData has built the lists and views.
            var searchSettings = AQToolSettings.Load<LegendSyncSettings>("LegendSync");
            _searchText = searchSettings.SearchText;
            _scopeAll = searchSettings.ScopeAll;
            _scopeSelection = !searchSettings.ScopeAll;
            _dw = searchSettings.DW;
            _structureFoundation = searchSettings.StructureFoundation;
            _structureFraming = searchSettings.StructureFraming;
            _structureColumn = searchSettings.StructureColumn;

            // Each command wraps one action method; most of them queue their Revit work through
            // RaiseRevit.
            RunSyncCommand = new RelayCommand(SyncLegendAction);
            PickElementCommand = new RelayCommand(PickElementAction);
            AutoLegendCommand = new RelayCommand(AutoLegendAction);
            RefreshMissingTypesCommand = new RelayCommand(RefreshMissingTypes);
            FindTypeCommand = new RelayCommand(FindTypeAction);
            RefreshSelectionParametersCommand = new RelayCommand(RefreshSelectionParametersAction);
            ApplyParametersCommand = new RelayCommand(ApplyParametersAction);
            ClearChangesCommand = new RelayCommand(ClearChangesAction);
            ScanOrphanLegendsCommand = new RelayCommand(ScanOrphanLegends);
            FindOrphanLegendCommand = new RelayCommand(FindOrphanLegendAction);
            DeleteOrphanLegendsCommand = new RelayCommand(DeleteOrphanLegendsAction);

            InitializeData();
        }

        /// <summary>
        /// Hides the base RaiseRevit and wraps every queued action in three checks made when Revit
        /// runs it, not when it is queued: the model was disposed, the active document differs from
        /// _doc, or the tool is no longer allowed. The first returns silently; the other two set a
        /// status message and clear IsLoading so a busy state started by the caller does not stay
        /// on. Only when all pass does the action run.
        /// </summary>
        private void RaiseRevit(Action<UIApplication> action)
        {
            base.RaiseRevit(app =>
            {
                if (_isDisposed)
                {
                    return;
                }

                if (!LegendDocumentGuard.IsExpectedDocument(_doc, app.ActiveUIDocument?.Document))
                {
                    StatusText = "Hãy quay lại model đã mở Legend Sync hoặc đóng và mở lại tool trong model mới.";
                    IsLoading = false;
                    return;
                }

                if (!AObveTix.IsAllowed(AQToolCatalog.ByCommandClass(typeof(LegendSyncCmd).FullName)?.Id))
                {
                    StatusText = "Không còn quyền sử dụng Legend Sync.";
                    IsLoading = false;
                    return;
                }

                action(app);
            });
        }

        private void InitializeData()
        {
            // Each tab keeps its own row and ticked-row counts.
            TrackCounts(listFamilyAnnotationAll);
            // Counting is hooked before the lists are filled, so the family rows added below
            // update the counts as they arrive.
            TrackCounts(listTypeMissingAll);
            TrackCounts(listOrphanLegendsAll);

            // Family/Type collection
            // Only Generic Annotation and Detail Component families are listed; a family with no
            // category is left out.
            foreach (Family fam in LegendFilterService.CollectAnnotationFamilies(_doc))
                listFamilyAnnotationAll.Add(new FamilyExtension(fam));

            // Names that repeat, ignoring case, get an id suffix in the display so families with
            // the same name can be told apart.
            ApplyFamilyDisplayDisambiguation(listFamilyAnnotationAll);

            // The filter is set before Refresh so the first view already applies the SearchText
            // loaded from settings.
            FilteredAnnotations = CollectionViewSource.GetDefaultView(listFamilyAnnotationAll);
            FilteredAnnotations.Filter = FilterAnnotation;
            FilteredAnnotations.Refresh();

            // The filter is attached before RefreshMissingTypes fills the list, so rows are
            // filtered as soon as they arrive.
            FilteredTypes = CollectionViewSource.GetDefaultView(listTypeMissingAll);
            FilteredTypes.Filter = FilterMissingTypes;

            // Build the missing-types list from the live doc.
            RefreshMissingTypes();

            // The orphan list starts empty; only ScanOrphanLegends fills it.
            FilteredOrphanLegends = CollectionViewSource.GetDefaultView(listOrphanLegendsAll);
            FilteredOrphanLegends.Filter = FilterOrphanLegends;
            // Init BEFORE hooking SelectionChanged — prevents null CollectionView crash on early events.

            RefreshSelectionParametersAction();
            
            // Setup debounce timer on UI thread
            System.Windows.Application.Current.Dispatcher.Invoke(() => 
            {
                // Created through Dispatcher.Invoke so the timer belongs to the UI dispatcher and
                // its Tick runs on the UI thread. OnSelectionChanged restarts it, and the Tick
                // stops it before refreshing, so one burst of selection changes leads to one
                // refresh.
                _selectionDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
                _selectionDebounce.Tick += (_, _) => 
                {
                    _selectionDebounce.Stop();
                    RefreshSelectionParametersAction();
                };
            });

            // Hooked last, after the views and timer exist, because a selection event can arrive
            // as soon as the handler is attached.
            _uiDoc.Application.SelectionChanged += OnSelectionChanged;
        }

        /// <summary>
        /// Each collection change recounts all three lists, and every row added from then on also
        /// recounts when its IsSelected changes. Clear raises a change with no NewItems, which is
        /// why the loop falls back to an empty array.
        /// </summary>
        private void TrackCounts(System.Collections.Specialized.INotifyCollectionChanged rows)
        {
            rows.CollectionChanged += (_, e) =>
            {
                foreach (INotifyPropertyChanged item in e.NewItems ?? Array.Empty<object>())
                    item.PropertyChanged += (_, p) => { if (p.PropertyName == "IsSelected") UpdateTabCounts(); };
                UpdateTabCounts();
            };
        }

        /// <summary>
        /// Recomputes all six tab counts from the full lists, not the filtered views, so ticked
        /// rows hidden by a search still count.
        /// </summary>
        private void UpdateTabCounts()
        {
            AnnoItemCount = listFamilyAnnotationAll.Count;
            AnnoSelectedCount = listFamilyAnnotationAll.Count(x => x.IsSelected);
            TypeItemCount = listTypeMissingAll.Count;
            TypeSelectedCount = listTypeMissingAll.Count(x => x.IsSelected);
            OrphanItemCount = listOrphanLegendsAll.Count;
            OrphanSelectedCount = listOrphanLegendsAll.Count(x => x.IsSelected);
        }

        /// <summary>
        /// Groups names case-insensitively; for example "Tag" and "TAG" both get ShowIdSuffix set,
        /// while a name that appears once has it cleared.
        /// </summary>
        private static void ApplyFamilyDisplayDisambiguation(IEnumerable<FamilyExtension> items)
        {
            var duplicatedNames = items
                .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var item in items)
                item.ShowIdSuffix = duplicatedNames.Contains(item.Name);
        }

        /// <summary>
        /// Collects in the Revit context, then replaces the type list on the UI thread with
        /// Dispatcher.Invoke, which blocks the Revit callback until the list is rebuilt. Clearing
        /// first means ticks on the old rows are lost.
        /// </summary>
        private void RefreshMissingTypes()
        {
            // Background Revit run, then marshal results to UI thread.
            RaiseRevit(app =>
                {
                    var doc = app.ActiveUIDocument.Document;
                    
                    var result = CollectMissingTypesCore(doc);

                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        listTypeMissingAll.Clear();
                        foreach (var item in result)
                            listTypeMissingAll.Add(item);
                    });
                });
        }

        /// <summary>
        /// The four category flags pick the categories; LegendCatalogService decides which types in
        /// them end up in the list.
        /// </summary>
        private List<TypeExtension> CollectMissingTypesCore(Document doc)
        {
            var selectedBics = LegendFilterService.BuildSelectedCategories(DW, StructureColumn, StructureFraming, StructureFoundation);
            return LegendCatalogService.CollectMissingTypes(doc, selectedBics);
        }

        /// <summary>
        /// Maps selected legend components to model elements: for each one it reads the type the
        /// component shows and returns the first placed instance of that type, or the type id
        /// itself when none is placed. Elements that are not legend components, or whose component
        /// type cannot be read, are dropped, so the result can be shorter than the input.
        /// </summary>
        private List<ElementId> ResolveLegendSelection(Document doc, List<ElementId> ids)
        {
            var result = new List<ElementId>();
            foreach (var id in ids)
            {
                var element = doc.GetElement(id);
                if (element?.Category?.Id.Value != (int)BuiltInCategory.OST_LegendComponents)
                    continue;

                var typeParam = element.get_Parameter(BuiltInParameter.LEGEND_COMPONENT);
                var targetTypeId = typeParam?.AsElementId();

                if (targetTypeId == null || targetTypeId == ElementId.InvalidElementId)
                    continue;

                var elementType = doc.GetElement(targetTypeId) as ElementType;
                if (elementType != null)
                {
                    // Restricting the collector to the type's category narrows the scan; without a
                    // category every non-type element in the document is scanned.
                    var typeCol = new FilteredElementCollector(doc).WhereElementIsNotElementType();
                    if (elementType.Category != null)
                        typeCol = typeCol.WherePasses(new ElementCategoryFilter(elementType.Category.Id));

                    var typIns = typeCol.FirstOrDefault(x => x.GetTypeId() == elementType.Id);
                    result.Add(typIns != null ? typIns.Id : elementType.Id);
                }
            }
            return result;
        }

        /// <summary>
        /// Raised by Revit for any selection change; it only restarts the debounce timer on the UI
        /// thread. For example, changes at 0, 100 and 150 ms lead to one refresh about 200 ms after
        /// the last, near 350 ms.
        /// </summary>
        private void OnSelectionChanged(object? sender, Autodesk.Revit.UI.Events.SelectionChangedEventArgs e)
        {
            if (_isDisposed)
                return;

            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                _selectionDebounce?.Stop();
                _selectionDebounce?.Start();
            });
        }

        /// <summary>
        /// Fills the parameter panel from the resolved selection and stores the resolved ids in
        /// _lastSelectedIds for ApplyParametersAction. Names are the two fixed TargetParameterNames
        /// plus any name containing "VNT_DW" found on the first element and then on its type; the
        /// HashSet drops repeats. Values are taken from the first element, and a name it does not
        /// have is left out of the panel.
        /// </summary>
        private void RefreshSelectionParametersAction()
        {
            RaiseRevit(app =>
            {
                var uiDoc = app.ActiveUIDocument;
                var doc = uiDoc.Document;
                var selectedIds = uiDoc.Selection.GetElementIds().ToList();

                var resolvedIds = ResolveLegendSelection(doc, selectedIds);
                _lastSelectedIds = resolvedIds;

                var results = new List<ParameterItem>();
                if (resolvedIds.Any())
                {
                    var elements = resolvedIds.Select(id => doc.GetElement(id))
                        .Where(e => e != null).ToList();
                    var first = elements.First();

                    var foundParams = new HashSet<string>(TargetParameterNames);
                    var currentTargetNames = new List<string>(TargetParameterNames);

                    foreach (Autodesk.Revit.DB.Parameter p in first.Parameters)
                    {
                        var name = p.Definition.Name;

                        if (name.Contains("VNT_DW") && foundParams.Add(name))
                        {
                            currentTargetNames.Add(name);
                        }
                    }

                    if (doc.GetElement(first.GetTypeId()) is ElementType pt)
                    {
                        foreach (Autodesk.Revit.DB.Parameter p in pt.Parameters)
                        {
                            var name = p.Definition.Name;

                            if (name.Contains("VNT_DW") && foundParams.Add(name))
                            {
                                currentTargetNames.Add(name);
                            }
                        }
                    }

                    foreach (var pName in currentTargetNames)
                    {
                        Autodesk.Revit.DB.Parameter? p = null;
                        var isTypeParam = false;
                        string? firstValue = null;
                        var firstValueFound = false;
                        var isReadOnly = false;

                        // Type Name comes from the type's SYMBOL_NAME_PARAM, or the type's Name
                        // when that parameter is missing; then isReadOnly stays false, so
                        // ApplyParametersAction can rename the type through Name.
                        if (pName == "Type Name")
                        {
                            if (doc.GetElement(first.GetTypeId()) is ElementType firstType)
                            {
                                isTypeParam = true;
                                p = firstType.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM);
                                firstValue = p != null ? GetParameterValue(p, useValueString: true) : firstType.Name;
                                isReadOnly = p?.IsReadOnly ?? false;
                                firstValueFound = true;
                            }
                        }

                        if (!firstValueFound)
                        {
                            // Instance parameters win over type parameters of the same name;
                            // isTypeParam records which one matched so the other elements are read
                            // at the same level.
                            p = first.LookupParameter(pName);
                            if (p == null && doc.GetElement(first.GetTypeId()) is ElementType pt2)
                            {
                                p = pt2.LookupParameter(pName);
                                isTypeParam = true;
                            }

                            if (p != null)
                            {
                                firstValue = GetParameterValue(p, useValueString: true);
                                isReadOnly = p.IsReadOnly;
                                firstValueFound = true;
                            }
                        }

                        if (firstValueFound)
                        {
                            bool isVar = false;
                            // Compares each further element's display string with the first; a
                            // missing parameter or any difference marks the row "<varies>", which
                            // ApplyParametersAction then skips. For example, Type Mark values
                            // "D1", "D1", "D2" give "<varies>".
                            for (var i = 1; i < elements.Count; i++)
                            {
                                var elem = elements[i];
                                string? val = null;
                                bool valFound = false;

                                if (pName == "Type Name")
                                {
                                    if (doc.GetElement(elem.GetTypeId()) is ElementType ept)
                                    {
                                        var pParam = ept.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM);
                                        val = pParam != null ? GetParameterValue(pParam, useValueString: true) : ept.Name;
                                        valFound = true;
                                    }
                                }

                                if (!valFound)
                                {
                                    var pParam = isTypeParam
                                        ? (doc.GetElement(elem.GetTypeId()) as ElementType)?.LookupParameter(pName)
                                        : elem.LookupParameter(pName);

                                    if (pParam != null)
                                    {
                                        val = GetParameterValue(pParam, useValueString: true);
                                        valFound = true;
                                    }
                                }

                                if (!valFound || val != firstValue)
                                {
                                    isVar = true;
                                    break;
                                }
                            }
                            results.Add(new ParameterItem(pName, isVar ? "<varies>" : firstValue!, isReadOnly)
                            {
                                IsTypeParameter = isTypeParam
                            });
                        }
                    }

                }

                // Replaces the panel on the UI thread even when nothing resolved, so an empty or
                // non-legend selection clears it.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    SelectedTypeParameters.Clear();
                    foreach (var item in results)
                        SelectedTypeParameters.Add(item);
                });
            });
        }

        /// <summary>
        /// A second call returns at once; the flag is set first so RaiseRevit and
        /// OnSelectionChanged stop immediately. Unhooking from Revit sits in an empty catch so a
        /// failure there does not prevent the timer stop and the settings save.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            _isDisposed = true;
            try
            {
                _uiDoc.Application.SelectionChanged -= OnSelectionChanged;
            }
            catch { }
            
            // The timer is stopped on the dispatcher that owns it.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                _selectionDebounce?.Stop();
            });

            // Persist user selections so the dialog reopens exactly how it was left
            var settings = new LegendSyncSettings
            {
                SearchText = SearchText,
                ScopeAll = ScopeAll,
                DW = DW,
                StructureFoundation = StructureFoundation,
                StructureFraming = StructureFraming,
                StructureColumn = StructureColumn
            };

            // ScopeSelection is not part of the saved settings; the constructor derives it from
            // ScopeAll on the next load.
            try
            {
                settings.Save("LegendSync");
            }
            catch { /* Swallow serialization errors on dispose to prevent crashing on exit */ }
        }


        public ICommand RunSyncCommand { get; }
        public ICommand PickElementCommand { get; }
        public ICommand AutoLegendCommand { get; }
        public ICommand RefreshMissingTypesCommand { get; }
        public ICommand FindTypeCommand { get; }
        public ICommand RefreshSelectionParametersCommand { get; }
        public ICommand ApplyParametersCommand { get; }
        public ICommand ClearChangesCommand { get; }

        /// <summary>
        /// Copies the panel rows on the UI thread before queuing, so edits made after the click do
        /// not affect the run. Inside Revit it first gathers only values that differ from the
        /// current ones, then, if anything differs, writes them all in one transaction. Read-only
        /// and "&lt;varies&gt;" rows are skipped, and nothing happens when no selection was
        /// resolved.
        /// </summary>
        private void ApplyParametersAction()
        {
            var paramSnapshot = SelectedTypeParameters.ToList();
            RaiseRevit(app =>
            {
                if (!_lastSelectedIds.Any())
                    return;

                var doc = app.ActiveUIDocument.Document;
                var parameterChanges = new List<(Autodesk.Revit.DB.Parameter Param, string Value)>();
                var nameChanges = new List<(Autodesk.Revit.DB.Element Elem, string Value)>();

                foreach (var itemModel in paramSnapshot)
                {
                    if (itemModel.IsReadOnly || itemModel.Value == "<varies>")
                        continue;

                    foreach (var id in _lastSelectedIds)
                    {
                        var elem = doc.GetElement(id);
                        if (elem == null)
                            continue;

                        // A type parameter is written on each element's type, so elements sharing
                        // a type all lead to the same parameter.
                        var targetElem = itemModel.IsTypeParameter ? doc.GetElement(elem.GetTypeId()) : elem;
                        if (targetElem == null)
                            continue;

                        Autodesk.Revit.DB.Parameter? targetParam = null;
                        
                        if (itemModel.Name == "Type Name")
                        {
                            // When the type-name parameter is absent or read-only, the rename goes
                            // through Element.Name instead, and only when the name differs.
                            targetParam = targetElem.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM);
                            if (targetParam == null || targetParam.IsReadOnly)
                            {
                                if (targetElem.Name != itemModel.Value)
                                    nameChanges.Add((targetElem, itemModel.Value));
                                continue; // Handled by nameChanges
                            }
                        }

                        if (targetParam == null)
                            targetParam = targetElem.LookupParameter(itemModel.Name);

                        if (targetParam != null && !targetParam.IsReadOnly)
                        {
                            var currentVal = GetParameterValue(targetParam, useValueString: true);
                            if (currentVal != itemModel.Value)
                                parameterChanges.Add((targetParam, itemModel.Value));
                        }
                    }
                }

                if (parameterChanges.Any() || nameChanges.Any())
                {
                    // Each write has its own empty catch, so one rejected value or rename does not
                    // stop the remaining writes.
                    AQTransactionUtils.Run(doc, "FenbeVel Update Parameters", () =>
                    {
                        foreach (var change in parameterChanges)
                        {
                            try { SetParameterValue(change.Param, change.Value); } catch { }
                        }

                        foreach (var nameChange in nameChanges)
                        {
                            try { nameChange.Elem.Name = nameChange.Value; } catch { }
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Restores edited rows to the value they were read with; the document is not touched, and
        /// unmodified rows stay as they are.
        /// </summary>
        private void ClearChangesAction()
        {
            foreach (var p in SelectedTypeParameters)
            {
                if (p.IsModified)
                    p.Value = p.OriginalValue;
            }
        }

        /// <summary>
        /// Strings are set as typed. Numbers go first to SetValueString, which parses text the way
        /// Revit displays it, units included. If that fails, a Double is parsed with the invariant
        /// then the current culture and converted from the parameter's unit to Revit internal
        /// units; for a millimetre parameter, 1200 becomes about 3.937 feet. If the conversion
        /// throws, the raw number is stored. An Integer falls back to int.TryParse. Other storage
        /// types, and text that parses in no way, leave the parameter unchanged.
        /// </summary>
        private void SetParameterValue(Autodesk.Revit.DB.Parameter p, string value)
        {
            if (p.StorageType == StorageType.String)
            {
                p.Set(value);
            }
            else if (p.StorageType == StorageType.Double || p.StorageType == StorageType.Integer)
            {
                if (!p.SetValueString(value))
                {
                    if (p.StorageType == StorageType.Double)
                    {
                        // Try to parse as numeric value and convert
                        if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var numVal) ||
                            double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out numVal))
                        {
                            try 
                            {
                                p.Set(UnitUtils.ConvertToInternalUnits(numVal, p.GetUnitTypeId()));
                            }
                            catch 
                            {
                                p.Set(numVal);
                            }
                        }
                    }
                    else if (p.StorageType == StorageType.Integer)
                    {
                        if (int.TryParse(value, out var intVal))
                            p.Set(intVal);
                    }
                }
            }
        }

        /// <summary>
        /// Both searches are case-insensitive substring tests and must both match. A null
        /// FamilyName or TypeName makes the comparison false rather than below zero, so such a row
        /// stays visible. Objects that are not TypeExtension are hidden.
        /// </summary>
        private bool FilterMissingTypes(object obj)
        {
            if (obj is not TypeExtension item)
                return false;

            if (!string.IsNullOrWhiteSpace(SearchFamilyNameText))
                if (item.FamilyName?.IndexOf(SearchFamilyNameText, StringComparison.OrdinalIgnoreCase) < 0)
                    return false;

            if (!string.IsNullOrWhiteSpace(SearchTypeNameText))
                if (item.TypeName?.IndexOf(SearchTypeNameText, StringComparison.OrdinalIgnoreCase) < 0)
                    return false;

            return true;
        }

        /// <summary>
        /// An empty or whitespace search shows every row; otherwise the family name must contain
        /// the text, ignoring case.
        /// </summary>
        private bool FilterAnnotation(object obj)
        {
            if (string.IsNullOrWhiteSpace(SearchText))
                return true;

            if (obj is not FamilyExtension item)
                return false;

            return item.Name.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A row is shown when its bucket's checkbox is ticked, or its bucket is none of the five,
        /// and the search text, if any, appears in the family, type, view name or status text. A
        /// null field compares as false and simply does not match.
        /// </summary>
        private bool FilterOrphanLegends(object obj)
        {
            if (obj is not OrphanLegendItem item)
                return false;

            bool catChecked = item.Bucket switch
            {
                LegendCatBucket.DoorWindow => OrphanDW,
                LegendCatBucket.Column => OrphanColumn,
                LegendCatBucket.Beam => OrphanBeam,
                LegendCatBucket.Wall => OrphanWall,
                LegendCatBucket.Foundation => OrphanFoundation,
                _ => true
            };
            if (!catChecked)
                return false;

            if (string.IsNullOrWhiteSpace(SearchOrphanText))
                return true;

            return (item.FamilyName?.IndexOf(SearchOrphanText, StringComparison.OrdinalIgnoreCase) >= 0)
                || (item.TypeName?.IndexOf(SearchOrphanText, StringComparison.OrdinalIgnoreCase) >= 0)
                || (item.ViewName?.IndexOf(SearchOrphanText, StringComparison.OrdinalIgnoreCase) >= 0)
                || (item.StatusText?.IndexOf(SearchOrphanText, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Runs the scan in Revit, then on the UI thread resets the select-all box through its
        /// backing field, so the setter does not tick or untick rows, raises the change by hand,
        /// and replaces the list.
        /// </summary>
        private void ScanOrphanLegends()
        {
            RaiseRevit(app =>
            {
                var doc = app.ActiveUIDocument.Document;
                var found = LegendCatalogService.CollectOrphanLegends(doc);

                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    _selectAllOrphans = false;
                    OnPropertyChanged(nameof(SelectAllOrphans));

                    listOrphanLegendsAll.Clear();
                    foreach (var item in found)
                        listOrphanLegendsAll.Add(item);
                });
            });
        }

        private void FindOrphanLegendAction()
        {
            // Uses the first ticked row among those the filter shows; hidden ticked rows are
            // ignored. The stored id is looked up again because the component may have been
            // removed since the last scan.
            var target = FilteredOrphanLegends?.Cast<OrphanLegendItem>().FirstOrDefault(x => x.IsSelected);
            if (target == null)
            {
                AQMessageBox.ShowWarning("Please select an orphan legend from the list first!");
                return;
            }

            RaiseRevit(app =>
            {
                var uiDoc = app.ActiveUIDocument;
                var doc = uiDoc.Document;
                var element = doc.GetElement(target.LegendComponentId);

                if (element == null)
                {
                    AQMessageBox.ShowInfo("This Legend Component no longer exists. Please Scan again.");
                    return;
                }

                try
                {
                    // Switches to the view that owns the component only when it is not already
                    // active, then selects and shows it; errors are logged without a message.
                    if (doc.GetElement(target.OwnerViewId) is View ownerView && uiDoc.ActiveView.Id != ownerView.Id)
                        uiDoc.ActiveView = ownerView;

                    uiDoc.Selection.SetElementIds(new List<ElementId> { target.LegendComponentId });
                    uiDoc.ShowElements(element);
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent("LegendSync.FindOrphanLegend", ex);
                }
            });
        }

        /// <summary>
        /// Only ticked rows visible through the filter are deleted, after the user confirms. The
        /// request carries the creation GUID of the document the tool was opened on, and only rows
        /// whose ids come back in DeletedIds leave the list, so rows not deleted stay for another
        /// try. For example, 5 selected and 3 deleted leaves 2 rows and reports 3/5 with the
        /// transaction outcome.
        /// </summary>
        private void DeleteOrphanLegendsAction()
        {
            var selected = FilteredOrphanLegends?.Cast<OrphanLegendItem>().Where(x => x.IsSelected).ToList();
            if (selected is null || selected.Count == 0)
            {
                AQMessageBox.ShowInfo("Select at least one orphan legend to delete.");
                return;
            }

            if (!AQMessageBox.ShowQuestion($"Delete {selected.Count} orphan Legend Component(s)?\nThis can only be reverted with Revit's Undo."))
                return;

            RaiseRevit(app =>
            {
                var doc = app.ActiveUIDocument.Document;
                var request = new LegendDeleteRequest
                {
                    ExpectedDocumentCreationGuid = _doc.CreationGUID.ToString(),
                    LegendIds = selected.Select(x => x.LegendComponentId.Value).ToList()
                };
                var result = LegendDeleteEngine.Execute(doc, request);

                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    foreach (var item in selected.Where(item => result.DeletedIds.Contains(item.LegendComponentId.Value)))
                        listOrphanLegendsAll.Remove(item);

                    StatusText = $"Đã xóa {result.DeletedIds.Count}/{selected.Count} Legend; transaction: {result.TransactionOutcome}. Các hàng chưa xóa được giữ lại.";
                });
            });
        }

        /// <summary>
        /// Takes the first ticked row from the full type list, filtered or not, and selects and
        /// shows the first placed instance of that type; the category filter narrows the scan when
        /// the type has a category.
        /// </summary>
        private void FindTypeAction()
        {
            var selectedType = listTypeMissingAll.FirstOrDefault(x => x.IsSelected);
            if (selectedType is null)
            {
                AQMessageBox.ShowWarning("Please select a type from the list first!");
                return;
            }

            RaiseRevit(app =>
            {
                var uiDoc = app.ActiveUIDocument;
                var doc = uiDoc.Document;
                ElementId typeId = selectedType.ElementType.Id;

                // Find a placed instance of this type
                ElementId? catId = selectedType.ElementType.Category?.Id;
                var filter = new FilteredElementCollector(doc).WhereElementIsNotElementType();
                if (catId != null)
                    filter = filter.WherePasses(new ElementCategoryFilter(catId));

                var firstInstance = filter
                    .FirstOrDefault(x => x.GetTypeId() == typeId);

                if (firstInstance != null)
                {
                    uiDoc.Selection.SetElementIds(new List<ElementId> { firstInstance.Id });
                    uiDoc.ShowElements(firstInstance);
                }
                else
                {
                    AQMessageBox.ShowInfo($"No instances of '{selectedType.DisplayName}' found in the project.");
                }
            });
        }

        /// <summary>
        /// Sets the busy state on the UI thread before queuing; the finally block clears it after
        /// the run, and a failure is logged and shown in the status text. If RaiseRevit rejects the
        /// request, its own checks clear IsLoading.
        /// </summary>
        private void SyncLegendAction()
        {
            IsLoading = true;
            StatusText = "Đang đồng bộ Legend...";

            RaiseRevit(app =>
            {
                try
                {
                    ExecuteSyncLogicWithService(app);
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent("LegendSync.SyncLegendAction", ex);
                    System.Windows.Application.Current.Dispatcher.Invoke(() => StatusText = "Error: " + ex.Message);
                }
                finally
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() => IsLoading = false);
                }
            });
        }

        /// <summary>
        /// Passes the four category flags, the scope choice, the ticked annotation families and the
        /// current Revit selection to LegendSyncService, which performs the sync and reports
        /// progress back.
        /// </summary>
        private void ExecuteSyncLogicWithService(UIApplication app)
        {
            // The annotation families ticked in the window limit which annotations are synced.
            var selectedAnnotations = listFamilyAnnotationSelected.Select(x => x.Family).ToList();

            var selectedLegendIds = app.ActiveUIDocument.Selection.GetElementIds().ToList();
            var result = LegendSyncService.Run(app, new LegendSyncRequest
            {
                DW = DW,
                StructureColumn = StructureColumn,
                StructureFraming = StructureFraming,
                StructureFoundation = StructureFoundation,
                ScopeSelection = ScopeSelection,
                SelectedLegendIds = selectedLegendIds,
                SelectedAnnotationFamilies = selectedAnnotations,
                ProgressCallback = (done, total) =>
                {
                    // Progress is pushed only on every 25th item and on the last one, so the UI is
                    // not updated for every item. For a total of 60 it reports at 25, 50 and 60,
                    // with pct 41.67, 83.33 and 100.
                    if (done % 25 != 0 && done != total)
                        return;

                    var pct = (double)done / total * 100;
                    // BeginInvoke does not wait, so the sync keeps running while the bar updates.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        ProgressValue = pct;
                        StatusText = $"Đang đồng bộ... {done}/{total}";
                    });
                }
            });

            // Any updated group counts as success; zero updates shows the same message as a
            // warning.
            if (result.UpdatedGroups >= 1)
                AQMessageBox.ShowSuccess(result.Message);
            else
                AQMessageBox.ShowWarning(result.Message);

            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                ProgressValue = 0;
                StatusText = result.Message;
            });
        }

        /// <summary>
        /// Finds a placed model element matching a legend component. A single pre-selected legend
        /// component is used as is; otherwise the user picks one, and pressing Escape throws
        /// OperationCanceledException, which is ignored. The direct path reads the component's type
        /// id and, when that type has a category, selects its first instance or reports none,
        /// returning either way. Only when no usable id or category is found does it fall back to
        /// parsing the parameter's display text.
        /// </summary>
        private void PickElementAction()
        {
            RaiseRevit(app =>
            {
                var uiDoc = app.ActiveUIDocument;
                var doc = uiDoc.Document;

                try
                {
                    Element? legendElem = null;
                    var preSelected = uiDoc.Selection.GetElementIds();

                    if (preSelected.Count == 1)
                    {
                        var preElem = doc.GetElement(preSelected.First());
                        if (preElem?.Category?.Id.Value == (int)BuiltInCategory.OST_LegendComponents)
                        {
                            legendElem = preElem;
                        }
                    }

                    if (legendElem == null)
                    {
                        var legendRef = uiDoc.Selection.PickObject(
                            Autodesk.Revit.UI.Selection.ObjectType.Element,
                            new ISelectionFilterLegendComponent(),
                            "Chọn Legend Component để tìm cấu kiện 3D tương ứng");

                        legendElem = doc.GetElement(legendRef);
                    }

                    if (legendElem == null) return;

                    var typeParam = legendElem.get_Parameter(BuiltInParameter.LEGEND_COMPONENT);
                    if (typeParam != null)
                    {
                        var targetTypeId = typeParam.AsElementId();
                        if (targetTypeId != null && targetTypeId != ElementId.InvalidElementId)
                        {
                            var directType = doc.GetElement(targetTypeId) as ElementType;
                            if (directType?.Category != null)
                            {
                                var catFilter = new ElementCategoryFilter(directType.Category.Id);
                                var directInstance = new FilteredElementCollector(doc)
                                    .WherePasses(catFilter)
                                    .WhereElementIsNotElementType()
                                    .FirstOrDefault(x => x.GetTypeId() == directType.Id);

                                if (directInstance != null)
                                {
                                    uiDoc.Selection.SetElementIds(new List<ElementId> { directInstance.Id });
                                    return;
                                }
                                else
                                {
                                    AQMessageBox.ShowInfo($"Type '{directType.FamilyName} - {directType.Name}' has no placed instances in the project.");
                                    return;
                                }
                            }
                        }
                    }

                    var val = GetParameterValue(legendElem.get_Parameter(BuiltInParameter.LEGEND_COMPONENT), useValueString: true);
                    // Splits on ':' into at most three trimmed parts and needs all three: the
                    // second is taken as the family name and the third as the type name. For
                    // example "A : B : C" gives family "B" and type "C", and any further colon
                    // stays inside the type name.
                    var parts = SplitStringValue(val);

                    if (parts.Length < 3)
                    {
                        AQMessageBox.ShowWarning("Không thể phân tích giá trị Family:TypeName.");
                        return;
                    }

                    var targetFamilyName = parts[1];
                    var targetTypeName = parts[2];

                    // Tìm kiếm chỉ trong tập hợp danh mục Cửa/Cột để đảm bảo không bị sai Category mapping
                    var validCategories = new ElementMulticategoryFilter(new System.Collections.Generic.List<BuiltInCategory>
                    {
                        BuiltInCategory.OST_Doors,
                        BuiltInCategory.OST_Windows,
                        BuiltInCategory.OST_Walls,
                        BuiltInCategory.OST_StructuralColumns,
                        BuiltInCategory.OST_StructuralFraming,
                        BuiltInCategory.OST_StructuralFoundation
                    });

                    // The type is matched by exact, case-sensitive family and type names within
                    // the six categories only, and the first match wins.
                    var targetType = new FilteredElementCollector(doc)
                        .WherePasses(validCategories)
                        .WhereElementIsElementType()
                        .Cast<ElementType>()
                        .FirstOrDefault(x => x.FamilyName == targetFamilyName && x.Name == targetTypeName);

                    if (targetType == null)
                    {
                        AQMessageBox.ShowWarning($"Không tìm thấy Family Type '{targetFamilyName} - {targetTypeName}'.");
                        return;
                    }

                    // Selects the first placed instance; unlike FindTypeAction, the view is not
                    // moved to show it.
                    var targetInstance = new FilteredElementCollector(doc)
                        .WherePasses(validCategories)
                        .WhereElementIsNotElementType()
                        .FirstOrDefault(x => x.GetTypeId() == targetType.Id);

                    if (targetInstance != null)
                    {
                        uiDoc.Selection.SetElementIds(new List<ElementId> { targetInstance.Id });
                    }
                    else
                    {
                        AQMessageBox.ShowInfo($"Loại '{targetFamilyName} - {targetTypeName}' chưa có đối tượng nào được vẽ.");
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent("LegendSync.PickElement", ex);
                    AQMessageBox.ShowError("Đã xảy ra lỗi: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Returns the middle of the element's bounding box in the given view; for example min
        /// (0,0,0) and max (2,4,0) give (1,2,0). Without a box it uses a point location, and
        /// otherwise the origin, so such elements sort and score as if placed at (0,0,0).
        /// </summary>
        private Autodesk.Revit.DB.XYZ GetCenter(Autodesk.Revit.DB.Element elem, View view)
        {
            var bbox = elem.get_BoundingBox(view);
            if (bbox != null)
                return (bbox.Min + bbox.Max) / 2.0;
            
            if (elem.Location is LocationPoint locPt)
                return locPt.Point;
            
            return XYZ.Zero;
        }

        private void CopyParameterValue(Autodesk.Revit.DB.Parameter source, Autodesk.Revit.DB.Parameter target)
        {
            if (target == null || target.IsReadOnly)
                return;

            switch (source.StorageType)
            {
                case StorageType.Double:
                    var dVal = source.AsDouble();
                    if (!target.HasValue || Math.Abs(target.AsDouble() - dVal) > 1e-9)
                        target.Set(dVal);
                    break;
                case StorageType.Integer:
                    var iVal = source.AsInteger();
                    if (!target.HasValue || target.AsInteger() != iVal)
                        target.Set(iVal);
                    break;
                case StorageType.String:
                    var sVal = source.AsString() ?? string.Empty;
                    if (target.AsString() != sVal)
                        target.Set(sVal);
                    break;
                case StorageType.ElementId:
                    var eVal = source.AsElementId();
                    if (target.AsElementId() != eVal)
                        target.Set(eVal);
                    break;
            }
        }

        /// <summary>
        /// All reads go through AQParameterUtils; with useValueString true the comparisons in this
        /// class work on displayed text.
        /// </summary>
        private string GetParameterValue(Autodesk.Revit.DB.Parameter p, bool useValueString)
        {
            return AQParameterUtils.GetValue(p, useValueString);
        }

        /// <summary>
        /// Null or empty input yields an empty array, which PickElementAction treats as
        /// unparseable.
        /// </summary>
        private string[] SplitStringValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return Array.Empty<string>();
            
            return value.Split(new[] { ':' }, 3).Select(s => s.Trim()).ToArray();
        }

        // ── Auto-fill Legend ──────────────────────────────────────────────────
        private void AutoLegendAction()
        {
            // Snapshot datagrid selections BEFORE RaiseRevit.
            var selectedTypesFromUI = FilteredTypes?.Cast<TypeExtension>()
                .Where(x => x.IsSelected)
                .Select(x => x.ElementType.Id)
                .ToList() ?? new List<ElementId>();

            // The ticked type ids were read from the filtered view on the UI thread before
            // queuing, so only visible ticked rows are used, in view order. Inside Revit the
            // active view must be a legend view; the user then picks placeholder legend
            // components, and the checks for ticked types and families come after the pick.
            RaiseRevit(app =>
            {
                var uiDoc = app.ActiveUIDocument;
                var doc = uiDoc.Document;
                
                if (doc.ActiveView.ViewType != ViewType.Legend)
                {
                    AQMessageBox.ShowWarning("VUI LÒNG MỞ LEGEND VIEW (KHUNG NHÌN CHÚ GIẢI) ĐỂ THỰC HIỆN!");
                    return;
                }

                try
                {
                    var pickedRefs = uiDoc.Selection.PickObjects(
                        Autodesk.Revit.UI.Selection.ObjectType.Element,
                        new ISelectionFilterLegendComponent(),
                        "QUÉT CHỌN các 'Hình vẽ' Cửa (Legend Component) đã xếp sẵn để làm Khung điền tự động...");

                    if (pickedRefs.Count == 0)
                        return;
                    

                    var placeholders = pickedRefs.Select(r => doc.GetElement(r)).ToList();

                    if (selectedTypesFromUI.Count == 0)
                    {
                        AQMessageBox.ShowInfo("Hãy chọn ít nhất một Type trong bảng Grid ở Tab 2 để rải!");
                        return;
                    }

                    var selectedFamilyIds = listFamilyAnnotationSelected.Select(x => x.Family.Id).ToHashSet();
                    if (selectedFamilyIds.Count == 0)
                    {
                        AQMessageBox.ShowWarning("Please select at least one Annotation Family before Auto Fill.");
                        return;
                    }

                    // Candidates are Generic Annotation and Detail Component instances in the
                    // active view that carry the NameParaTaget parameter and whose family is
                    // ticked in the annotation list.
                    var availableAnnotations = new FilteredElementCollector(doc, doc.ActiveView.Id)
                        .WherePasses(new ElementMulticategoryFilter(new System.Collections.Generic.List<BuiltInCategory> {
                            BuiltInCategory.OST_GenericAnnotation, BuiltInCategory.OST_DetailComponents
                        }))
                        .WhereElementIsNotElementType()
                        .ToElements()
                        .Where(a => a.LookupParameter(NameParaTaget) != null)
                        .Where(a => selectedFamilyIds.Count > 0
                            && a is FamilyInstance fi
                            && fi.Symbol?.Family?.Id is ElementId id
                            && id != null
                            && selectedFamilyIds.Contains(id))
                        .ToList();

                    AQTransactionUtils.Run(doc, "FenbeVel Fill Legend Types", () =>
                    {
                            var filled = 0;
                            var linked = 0;
                            var skippedNoType = 0;
                            // Placeholders are filled top first and left to right: descending Y,
                            // then ascending X of the centre in the active view.
                            var sortedPlaceholders = placeholders
                                .OrderByDescending(p => GetCenter(p, doc.ActiveView).Y)
                                .ThenBy(p => GetCenter(p, doc.ActiveView).X)
                                .ToList();

                            // Bucket the user's selected Type IDs by their CATEGORY id.
                            // A placeholder Cửa picks only Cửa types — Column types are irrelevant.
                            var typesByCatId = new Dictionary<ElementId, Queue<ElementId>>();
                            // Queues keep the order of the ticked types, so each category's types
                            // are used in that order. For example, ticked types A and C in one
                            // category and B in another fill three placeholders of the first
                            // category with A, then C, and the third is skipped.
                            foreach (var typeId in selectedTypesFromUI)
                            {
                                var et = doc.GetElement(typeId) as ElementType;
                                var cid = et?.Category?.Id;
                                if (cid == null) continue;
                                if (!typesByCatId.TryGetValue(cid, out var q))
                                {
                                    q = new Queue<ElementId>();
                                    typesByCatId[cid] = q;
                                }
                                q.Enqueue(typeId);
                            }

                            foreach (var placeholder in sortedPlaceholders)
                            {
                                var pParam = placeholder.get_Parameter(BuiltInParameter.LEGEND_COMPONENT);
                                if (pParam is null || pParam.IsReadOnly)
                                    continue;

                                // The placeholder's category is that of the type it currently
                                // shows; a placeholder with no queue for it, or whose queue is
                                // empty, counts as skipped.
                                var currentPlaceCategory = (doc.GetElement(pParam.AsElementId()) as ElementType)?.Category;
                                var placeholderCatId = currentPlaceCategory?.Id;
                                if (placeholderCatId is null
                                    || !typesByCatId.TryGetValue(placeholderCatId, out var queue)
                                    || queue.Count == 0)
                                {
                                    skippedNoType++;
                                    continue;
                                }
                                var innerTypeToPlace = queue.Dequeue();

                                // A failed Set also counts as skipped, and the dequeued type is
                                // not put back.
                                try
                                {
                                    pParam.Set(innerTypeToPlace);
                                }
                                catch { skippedNoType++; continue; }
                                filled++;

                                // Links the nearest remaining annotation, the one with the lowest
                                // LinkScore, writes the placeholder's UniqueId into it, and
                                // removes it from the pool so each annotation is linked at most
                                // once; when the pool runs out, later placeholders are filled but
                                // left unlinked.
                                var pCenter = GetCenter(placeholder, doc.ActiveView);
                                Autodesk.Revit.DB.Element? bestAnno = null;
                                double bestScore = double.MaxValue;

                                foreach (var ann in availableAnnotations)
                                {
                                    var score = GuideIdAutoAttachService.LinkScore(pCenter, GetCenter(ann, doc.ActiveView));
                                    if (score < bestScore) { bestScore = score; bestAnno = ann; }
                                }

                                if (bestAnno != null)
                                {
                                    bestAnno.LookupParameter(NameParaTaget)?.Set(placeholder.UniqueId);
                                    availableAnnotations.Remove(bestAnno);
                                    linked++;
                                }
                            }

                            // Inform user about placeholders that couldn't be filled.
                            var skipMsg = skippedNoType > 0
                                ? $"\n{skippedNoType} placeholder bị bỏ qua do không có Type cùng category để điền."
                                : string.Empty;

                            // Messages are chosen in order: some filled but not all linked, all
                            // filled ones linked, or none filled with skips. Placeholders dropped
                            // for a missing or read-only parameter are not counted, so a run can
                            // end with no message.
                            if (filled >= 1 && linked != filled)
                            {
                                AQMessageBox.ShowWarning(
                                    $"Filled {filled} Legend Component(s), but only linked {linked}/{filled} annotation(s) with the current filters.\n" +
                                    $"Unlinked legends will not receive full text/parameter sync.{skipMsg}");
                            }
                            else if (filled >= 1)
                            {
                                AQMessageBox.ShowSuccess(
                                    $"Đã điền xong {filled} Cửa mới!\nGiờ hãy nhấn nút Sync Legends để cập nhật text.{skipMsg}");
                            }
                            else if (skippedNoType > 0)
                            {
                                AQMessageBox.ShowWarning(
                                    "Không điền được placeholder nào: Type đã chọn không cùng category với các Legend Component bạn quét.\n" +
                                    "Hãy chọn Type đúng loại (cửa đi ↔ khung cửa đi, cửa sổ ↔ khung cửa sổ).");
                            }
                    });
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent("LegendSync.AutoLegend", ex);
                    AQMessageBox.ShowError("Lỗi: " + ex.Message);
                }
            });
        }
    }
}
