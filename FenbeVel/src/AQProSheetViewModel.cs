/*
 * Loads the sheets and views of a Revit document into a filtered, sortable list, lets the user
 * tick items and pick export formats, and on the last tab turns the ticked items into one progress
 * row per format that Execute hands to AQProSheetEngine. Document reads and writes run inside
 * RaiseRevit actions, and their results reach the bound collections through
 * Application.Current.Dispatcher. Filter and search changes go through a 180 ms debounce timer
 * before the CollectionView refreshes. A nesting counter, _selectionUpdateDepth, stops per-item
 * summary updates while bulk selection changes run, so the summary is computed once afterwards.
 * Settings, naming rules and the ticked ElementIds are loaded in the constructor before the first
 * LoadData, and are saved before each export and in Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// Implements IDisposable so the window's Closed handler can save settings and detach event
    /// handlers; the _isDisposed flag makes a second Dispose call do nothing.
    /// </summary>
    public class AQProSheetViewModel : RevitViewModelBase, IDisposable
    {
        private readonly UIDocument _uidoc;
        /// <summary>
        /// The document captured at construction; every collector, transaction and name lookup
        /// reads it, which is why Execute checks IsValidObject before exporting.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Set once by Dispose; the queued completion callback in Execute checks it so no dialog
        /// opens after the window is gone.
        /// </summary>
        private bool _isDisposed;

        /// <summary>
        /// Tab index kept between 0 and 2 by GoBack and GoNext; moving to 2 builds the export
        /// progress rows.
        /// </summary>
        private int _activeTabIndex = 0;
        private string _searchText = string.Empty;
        /// <summary>
        /// The three mode flags act as a radio group: setting one to true clears the other two.
        /// Setting one to false does not switch on another, so all three can be false, and
        /// FilterItemRow then passes sheets and views just as All mode does.
        /// </summary>
        private bool _isSheetsMode = true;
        private bool _isViewsMode;
        private bool _isAllMode;
        /// <summary>
        /// Tracks whether every visible row is ticked; UpdateSelectionSummary writes it back under
        /// the depth guard so its setter only stores the value.
        /// </summary>
        private bool _selectAllVisible;

        /// <summary>
        /// Created on the first ScheduleRefresh call and reused afterwards, so at most one debounce
        /// timer exists per view model.
        /// </summary>
        private DispatcherTimer? _filterRefreshTimer;

        // depth, không phải bool: SelectAllVisible::set đọc FilteredItems rồi gán
        // IsSelected cho từng dòng. Rebuild lại CollectionView (ScheduleRefresh bên
        // dưới) phát CollectionChanged Reset GIỮA chừng khi đang liệt kê — nếu đó là
        // notification đồng bộ, lần gọi SelectAllVisible tiếp theo đọc lại đúng dòng
        // vừa gán. ScheduleRefresh đi qua DispatcherTimer nên hiện tại là bất đồng bộ
        // và tình huống đó không có thật; giữ guard theo depth để không hở nếu đổi sau.
        private int _selectionUpdateDepth;
        /// <summary>
        /// True while any bulk selection change is running; OnItemPropertyChanged and
        /// SelectAllVisible skip their own work while it holds.
        /// </summary>
        private bool IsUpdatingSelection => _selectionUpdateDepth > 0;

        /// <summary>
        /// False until the first LoadData has filled AllItems. Before that point selection comes
        /// from saved settings; after it, a reload keeps the ticks that are live at the time of the
        /// reload.
        /// </summary>
        private bool _initialSelectionApplied;

        // ─── Bindables / Commands ───────────────────────────
        public ICommand ExecuteCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand GoBackCommand { get; }
        public ICommand GoNextCommand { get; }
        public ICommand BrowseFolderCommand { get; }
        public ICommand CustomFileNameCommand { get; }
        public ICommand CustomCombinedFileNameCommand { get; }
        public ICommand SelectFormatCommand { get; }
        public ICommand SaveSetCommand { get; }
        public ICommand SaveNewSetCommand { get; }
        public ICommand DeleteSetCommand { get; }
        public ICommand EditPrintOrderCommand { get; }

        /// <summary>
        /// Holds the sheets first and then the views, in the order LoadData adds them; each item
        /// added here is subscribed to OnItemPropertyChanged through OnItemsCollectionChanged.
        /// </summary>
        public ObservableCollection<ExportItemModel> AllItems { get; } = new();
        /// <summary>
        /// The default view of AllItems, so filtering and the set print-order sort apply to every
        /// binding that uses that default view.
        /// </summary>
        public ICollectionView FilteredItems { get; }

        public FormatSettingsModel FormatSettings { get; } = new();
        /// <summary>
        /// One row per ticked item per enabled format, built only by GenerateProgressItems; Execute
        /// and the confirmation checks read these rows, not AllItems.
        /// </summary>
        public ObservableCollection<ExportProgressModel> ExportProgressItems { get; } = new();

        public ObservableCollection<string> SheetCollections { get; } = new();
        /// <summary>
        /// The per-item Custom File Name rule; when it is empty, items get no custom name and the
        /// duplicate-name check is skipped.
        /// </summary>
        public List<NamingTokenModel> NamingTokens { get; } = new();

        private ViewSheetSetModel? _selectedFilterSet;
        /// <summary>
        /// Mirrors the named view/sheet sets in the document, ordered by name; it is rebuilt with
        /// new model objects after each load, save or delete.
        /// </summary>
        public ObservableCollection<ViewSheetSetModel> SavedSets { get; } = new();
        public ViewSheetSetModel? SelectedFilterSet
        {
            get => _selectedFilterSet;
            set
            {
                // When the value is unchanged, nothing below runs, so choosing the same set again
                // does not reset the ticks.
                if (!SetProperty(ref _selectedFilterSet, value)) return;
                if (value != null)
                {
                    // Choosing a set replaces the whole selection: each item is ticked exactly
                    // when the set contains its id, and every other item is unticked. The depth
                    // guard stops each tick from recomputing the summary, which then runs once.
                    // Choosing null leaves the ticks and the set filter flag as they are.
                    _selectionUpdateDepth++;
                    try
                    {
                        foreach (var item in AllItems)
                            item.IsSelected = value.Contains(item.ElementId);
                    }
                    finally
                    {
                        _selectionUpdateDepth--;
                    }
                    UpdateSelectionSummary();
                    IsFilterBySet = true;
                }
                // Installs the print-order sort for the new set, or removes the custom sort when
                // the value is null.
                UpdateSortForSet();
                ScheduleRefresh();
                // Save, Delete and Edit Print Order take their CanExecute from SelectedFilterSet,
                // so the buttons must be requeried after it changes.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Used when the document title gives no usable name, when no combined naming tokens exist,
        /// and when a resolved combined name is blank.
        /// </summary>
        private const string DefaultCombinedName = "Combined_Export";

        private bool _isFilterBySet;
        /// <summary>
        /// The set filter takes effect only when this flag is on and a set is selected; turning it
        /// off keeps the set selected but shows every row again.
        /// </summary>
        public bool IsFilterBySet
        {
            get => _isFilterBySet;
            set { if (SetProperty(ref _isFilterBySet, value)) ScheduleRefresh(); }
        }

        private string? _selectedCollection;
        public string? SelectedCollection
        {
            get => _selectedCollection;
            set
            {
                if (!SetProperty(ref _selectedCollection, value)) return;
                // Picking a collection switches the collection filter on; clearing the collection
                // to null leaves the flag alone, and FilterItemRow ignores the flag while no
                // collection is chosen.
                if (value != null) IsFilterByCollection = true;
                ScheduleRefresh();
            }
        }

        private bool _isFilterByCollection;
        public bool IsFilterByCollection
        {
            get => _isFilterByCollection;
            set
            {
                if (SetProperty(ref _isFilterByCollection, value)) ScheduleRefresh();
            }
        }

        /// <summary>
        /// Starts at the Desktop and is replaced by the saved folder when that folder is not blank;
        /// the setter does not check the path, and ValidateTargetFolder creates it at export time.
        /// </summary>
        private string _targetFolder = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        public string TargetFolder
        {
            get => _targetFolder;
            set => SetProperty(ref _targetFolder, value);
        }

        public int ActiveTabIndex
        {
            get => _activeTabIndex;
            set
            {
                // The progress rows are built only when the tab index actually changes to 2, so
                // setting 2 again while already there rebuilds nothing.
                if (SetProperty(ref _activeTabIndex, value) && value == 2)
                    GenerateProgressItems();
            }
        }

        // Signature của lần generate gần nhất. Khi formats, mục được chọn và tên
        // không đổi thì danh sách tiến độ hiện có được giữ nguyên.
        private string _progressSignature = string.Empty;

        /// <summary>
        /// Builds ExportProgressItems from the ticked items. When a set is selected, they are
        /// ordered by their position in the set; otherwise they keep AllItems order. A signature of
        /// the format flags, ids and names lets it keep the existing rows, with their statuses,
        /// when nothing relevant has changed.
        /// </summary>
        private void GenerateProgressItems()
        {
            var setItems = AllItems.Where(x => x.IsSelected).ToList();

            if (SelectedFilterSet != null)
            {
                var orderSet = SelectedFilterSet;
                // OrderBy is stable, so items that share a set index keep their AllItems order
                // relative to each other.
                setItems = setItems.OrderBy(x => orderSet.IndexOf(x.ElementId)).ToList();
            }

            var sb = new System.Text.StringBuilder();
            // The format flags are appended as "True"/"False" text. For example, with PDF on, DWG
            // off, IMG on and one item with id 123 named "A-101", the signature is
            // "TrueFalseTrue|123:A-101". Changing a flag, a tick or a custom name therefore
            // changes the signature.
            sb.Append(FormatSettings.ExportPdf)
              .Append(FormatSettings.ExportDwg)
              .Append(FormatSettings.ExportImg);
            foreach (var it in setItems)
                sb.Append('|').Append(it.ElementId.Value).Append(':').Append(it.CustomFileName);
            string signature = sb.ToString();

            // Existing rows are reused only when the list is not empty, so an empty list is always
            // rebuilt even if the signature matches.
            if (signature == _progressSignature && ExportProgressItems.Count > 0)
                return;
            _progressSignature = signature;

            ExportProgressItems.Clear();
            // The signature is still recorded when nothing is ticked; the next call then rebuilds
            // anyway because the row count is zero.
            if (setItems.Count == 0) return;

            // Rows come out item by item in DWG, IMG, PDF order. For example, two items with PDF
            // and DWG enabled give item1 DWG, item1 PDF, item2 DWG, item2 PDF.
            foreach (var item in setItems)
            {
                if (FormatSettings.ExportDwg)
                    ExportProgressItems.Add(new ExportProgressModel(item, "DWG"));
                if (FormatSettings.ExportImg)
                    ExportProgressItems.Add(new ExportProgressModel(item, "IMG"));
                if (FormatSettings.ExportPdf)
                    ExportProgressItems.Add(new ExportProgressModel(item, "PDF"));
            }
        }

        public string SearchText
        {
            get => _searchText;
            // Each keystroke only restarts the debounce timer; the filter itself runs once the
            // typing pauses.
            set { if (SetProperty(ref _searchText, value)) ScheduleRefresh(); }
        }

        public bool IsSheetsMode
        {
            get => _isSheetsMode;
            set
            {
                if (SetProperty(ref _isSheetsMode, value) && value)
                {
                    // The other two flags are cleared through their backing fields, not their
                    // setters, so one mode switch schedules a single refresh and raises
                    // notifications for all three.
                    _isViewsMode = false; _isAllMode = false;
                    OnPropertyChanged(nameof(IsViewsMode));
                    OnPropertyChanged(nameof(IsAllMode));
                    ScheduleRefresh();
                }
            }
        }

        public bool IsViewsMode
        {
            get => _isViewsMode;
            set
            {
                if (SetProperty(ref _isViewsMode, value) && value)
                {
                    _isSheetsMode = false; _isAllMode = false;
                    OnPropertyChanged(nameof(IsSheetsMode));
                    OnPropertyChanged(nameof(IsAllMode));
                    ScheduleRefresh();
                }
            }
        }

        public bool IsAllMode
        {
            get => _isAllMode;
            set
            {
                if (SetProperty(ref _isAllMode, value) && value)
                {
                    _isSheetsMode = false; _isViewsMode = false;
                    OnPropertyChanged(nameof(IsSheetsMode));
                    OnPropertyChanged(nameof(IsViewsMode));
                    ScheduleRefresh();
                }
            }
        }

        public bool SelectAllVisible
        {
            get => _selectAllVisible;
            set
            {
                // The value is stored first, so a nested call made while the bulk update runs sees
                // no change and returns here.
                if (!SetProperty(ref _selectAllVisible, value)) return;
                // Không lặp lại việc gán IsSelected cho chính lần set đang chạy.
                if (IsUpdatingSelection) return;
                _selectionUpdateDepth++;
                try
                {
                    // ToList snapshots the visible rows before any tick changes, so the view is
                    // enumerated only once. Rows hidden by the filter keep their ticks, so "select
                    // all" covers only what is on screen.
                    foreach (var item in FilteredItems.Cast<ExportItemModel>().ToList())
                        item.IsSelected = value;
                }
                finally
                {
                    _selectionUpdateDepth--;
                }
                // Runs once after the bulk change, because the depth guard made each item's own
                // change handler skip the summary.
                UpdateSelectionSummary();
            }
        }

        /// <summary>
        /// Ticked ids read from settings, filled only when the saved document key matches; only the
        /// first LoadData uses them.
        /// </summary>
        private HashSet<long> _savedSelectionIds = new();

        private int _filteredCount;
        /// <summary>
        /// Recomputed in ExecuteRefresh by enumerating the filtered view, so it follows search,
        /// mode, set and collection filters.
        /// </summary>
        public int FilteredCount
        {
            get => _filteredCount;
            private set => SetProperty(ref _filteredCount, value);
        }

        // ─── Constructor ───────────────────────────────────
        public AQProSheetViewModel(UIDocument uidoc, Window window)
        {
            // The order in this constructor matters. The view and filter exist before any command
            // can refresh them. The collection handler is attached before LoadData adds items, so
            // every item gets OnItemPropertyChanged. The PDF settings handler is attached before
            // LoadSettings, so restoring UseSystemPrinter can load the printer list. LoadSettings
            // also runs before LoadData, which reads _savedSelectionIds on its first call.
            _uidoc = uidoc;
            _doc = uidoc.Document;

            FilteredItems = CollectionViewSource.GetDefaultView(AllItems);
            // The filter predicate is set once here; later changes only schedule
            // FilteredItems.Refresh to run it again.
            FilteredItems.Filter = FilterItemRow;

            // Execute, Refresh, GoNext and Edit Print Order are disabled while IsLoading is true;
            // GoBack and the dialog commands stay available.
            ExecuteCommand = new RelayCommand(Execute, () => !IsLoading);
            RefreshCommand = new RelayCommand(LoadData, () => !IsLoading);
            GoBackCommand = new RelayCommand(() => { if (ActiveTabIndex > 0) ActiveTabIndex--; });
            GoNextCommand = new RelayCommand(() => { if (ActiveTabIndex < 2) ActiveTabIndex++; }, () => !IsLoading);
            BrowseFolderCommand = new RelayCommand(BrowseFolder);
            CustomFileNameCommand = new RelayCommand(OpenCustomFileNameDialog);
            CustomCombinedFileNameCommand = new RelayCommand(OpenCustomCombinedFileNameDialog);
            // The command parameter is a format name string written straight into ActiveFormat.
            SelectFormatCommand = new RelayCommand<string>((fmt) => FormatSettings.ActiveFormat = fmt);

            SaveSetCommand = new RelayCommand(SaveSet, () => SelectedFilterSet != null);
            SaveNewSetCommand = new RelayCommand(SaveNewSet);
            DeleteSetCommand = new RelayCommand(DeleteSet, () => SelectedFilterSet != null);
            EditPrintOrderCommand = new RelayCommand(
                OpenPrintOrderDialog, () => SelectedFilterSet != null && !IsLoading);

            AllItems.CollectionChanged += OnItemsCollectionChanged;
            FormatSettings.PdfSettings.PropertyChanged += OnPdfSettingsChanged;

            LoadSettings();

            // With a null window nothing here calls Dispose, so closing does not save settings
            // unless the caller disposes the view model.
            if (window != null)
                window.Closed += (s, e) => Dispose();

            // Starts the first document read; the lists stay empty and IsLoading stays true until
            // the queued Revit action reports back.
            LoadData();
        }

        // Persist export settings across sessions. Document-dependent
        // state (sheets, collections, saved sets) re-reads from the doc.
        private void LoadSettings()
        {
            // All restoring runs in one try block. If any assignment throws, the values already
            // set stay applied and the rest keep their defaults; the error is only logged.
            try
            {
                // A missing or unreadable settings entry gives a fresh default object, so every
                // later assignment has a value to copy.
                var s = AQSettingsManager.Load<AQProSheetSettings>("AQProSheet")
                        ?? new AQProSheetSettings();

                if (!string.IsNullOrWhiteSpace(s.TargetFolder))
                    TargetFolder = s.TargetFolder;

                FormatSettings.SameFolder  = s.SameFolder;
                FormatSettings.SplitByFormat = s.SplitByFormat;
                FormatSettings.ExportPdf   = s.ExportPdf;
                FormatSettings.ExportDwg   = s.ExportDwg;
                FormatSettings.ExportImg   = s.ExportImg;

                var p = FormatSettings.PdfSettings;
                p.SelectedPrinter  = s.PdfSelectedPrinter;
                p.UseSystemPrinter = s.PdfUseSystemPrinter;
                p.IsCenter         = s.PdfIsCenter;
                p.IsFitToPage      = s.PdfIsFitToPage;
                p.ZoomPercent      = s.PdfZoomPercent;
                p.IsVectorProcessing = s.PdfIsVectorProcessing;
                p.RasterQuality    = s.PdfRasterQuality;
                p.ColorMode        = s.PdfColorMode;
                p.ViewLinksInBlue      = s.PdfViewLinksInBlue;
                p.HideRefPlanes        = s.PdfHideRefPlanes;
                p.HideUnreferencedTags = s.PdfHideUnreferencedTags;
                p.HideScopeBoxes       = s.PdfHideScopeBoxes;
                p.HideCropBoundaries   = s.PdfHideCropBoundaries;
                p.ReplaceHalftone      = s.PdfReplaceHalftone;
                p.RegionEdgesMask      = s.PdfRegionEdgesMask;
                p.CombineFiles     = s.PdfCombineFiles;

                var d = FormatSettings.DwgSettings;
                d.SelectedSetup            = s.DwgSelectedSetup;
                d.ExportViewsOnSheetsAsLinks = s.DwgExportViewsOnSheetsAsLinks;
                d.DwgVersion               = s.DwgVersion;

                var im = FormatSettings.ImgSettings;
                im.IsFitTo                 = s.ImgIsFitTo;
                im.FitPixels               = s.ImgFitPixels;
                im.FitDirectionHorizontal  = s.ImgFitDirectionHorizontal;
                im.ZoomPercent             = s.ImgZoomPercent;
                im.ShadedViewsFormat       = s.ImgShadedViewsFormat;
                im.NonShadedViewsFormat    = s.ImgNonShadedViewsFormat;
                im.RasterImageQuality      = s.ImgRasterImageQuality;

                // Rebuild the shared Custom File Name rule.
                NamingTokens.Clear();
                // The property pattern also covers a null list, leaving the rule empty.
                if (s.NamingTokens is { Count: > 0 })
                {
                    foreach (var t in s.NamingTokens)
                        NamingTokens.Add(new NamingTokenModel(t.ParameterName, t.Prefix, t.Suffix, t.Separator));
                }

                FormatSettings.UseSameNameSuffix = s.NamingUseSameNameSuffix;

                // Thiết lập tên riêng của file gộp PDF.
                FormatSettings.PdfSettings.CombinedUseSameNameSuffix = s.PdfCombinedUseSameNameSuffix;
                // Combined tokens are rebuilt into the existing collection, not replaced, so
                // bindings that hold this collection see the restored tokens.
                p.CombinedNamingTokens.Clear();
                if (s.PdfCombinedNamingTokens is { Count: > 0 })
                {
                    foreach (var t in s.PdfCombinedNamingTokens)
                        p.CombinedNamingTokens.Add(new NamingTokenModel(
                            t.ParameterName, t.Prefix, t.Suffix, t.Separator));
                }

                // Selection only restores when the document key still matches, so
                // ElementIds are never ticked in an unrelated document.
                _savedSelectionIds = s.SelectedElementIds is { Count: > 0 }
                                     && string.Equals(s.SelectionDocumentKey, GetDocumentKey(),
                                         StringComparison.OrdinalIgnoreCase)
                    ? new HashSet<long>(s.SelectedElementIds)
                    : new HashSet<long>();
            }
            catch (System.Exception ex)
            {
                // Logged without a message box, so a failed restore only leaves defaults in place.
                AQLogger.ErrorSilent("AQProSheet.LoadSettings", ex);
            }
        }

        /// <summary>
        /// Writes a complete new settings object under the "AQProSheet" key, covering export
        /// options, both naming rules and the ticked ids, so fields not set here are written with
        /// their default values. Failures are logged and otherwise ignored.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                var p  = FormatSettings.PdfSettings;
                var d  = FormatSettings.DwgSettings;
                var im = FormatSettings.ImgSettings;

                var s = new AQProSheetSettings
                {
                    TargetFolder             = TargetFolder,
                    PdfUseSystemPrinter      = p.UseSystemPrinter,
                    PdfSelectedPrinter       = p.SelectedPrinter,
                    SameFolder               = FormatSettings.SameFolder,
                    SplitByFormat            = FormatSettings.SplitByFormat,
                    ExportPdf                = FormatSettings.ExportPdf,
                    ExportDwg                = FormatSettings.ExportDwg,
                    ExportImg                = FormatSettings.ExportImg,
                    PdfIsCenter              = p.IsCenter,
                    PdfIsFitToPage           = p.IsFitToPage,
                    PdfZoomPercent           = p.ZoomPercent,
                    PdfIsVectorProcessing    = p.IsVectorProcessing,
                    PdfRasterQuality         = p.RasterQuality,
                    PdfColorMode             = p.ColorMode,
                    PdfViewLinksInBlue       = p.ViewLinksInBlue,
                    PdfHideRefPlanes         = p.HideRefPlanes,
                    PdfHideUnreferencedTags  = p.HideUnreferencedTags,
                    PdfHideScopeBoxes        = p.HideScopeBoxes,
                    PdfHideCropBoundaries    = p.HideCropBoundaries,
                    PdfReplaceHalftone       = p.ReplaceHalftone,
                    PdfRegionEdgesMask       = p.RegionEdgesMask,
                    PdfCombineFiles          = p.CombineFiles,
                    DwgSelectedSetup         = d.SelectedSetup,
                    DwgExportViewsOnSheetsAsLinks = d.ExportViewsOnSheetsAsLinks,
                    DwgVersion               = d.DwgVersion,
                    ImgIsFitTo               = im.IsFitTo,
                    ImgFitPixels             = im.FitPixels,
                    ImgFitDirectionHorizontal = im.FitDirectionHorizontal,
                    ImgZoomPercent           = im.ZoomPercent,
                    ImgShadedViewsFormat     = im.ShadedViewsFormat,
                    ImgNonShadedViewsFormat  = im.NonShadedViewsFormat,
                    ImgRasterImageQuality    = im.RasterImageQuality,
                };

                // Persist Custom File Name rule.
                s.NamingUseSameNameSuffix = FormatSettings.UseSameNameSuffix;

                s.PdfCombinedUseSameNameSuffix = p.CombinedUseSameNameSuffix;

                // Tokens are copied into plain NamingTokenData records, and LoadSettings turns
                // them back into NamingTokenModel objects.
                foreach (var t in NamingTokens)
                {
                    s.NamingTokens.Add(new NamingTokenData
                    {
                        ParameterName = t.ParameterName,
                        Prefix        = t.Prefix,
                        Suffix        = t.Suffix,
                        Separator     = t.Separator
                    });
                }
                foreach (var t in p.CombinedNamingTokens)
                {
                    s.PdfCombinedNamingTokens.Add(new NamingTokenData
                    {
                        ParameterName = t.ParameterName,
                        Prefix        = t.Prefix,
                        Suffix        = t.Suffix,
                        Separator     = t.Separator
                    });
                }

                // Persist which document the IDs belong to.
                s.SelectionDocumentKey = GetDocumentKey();
                // Only ticked items currently in AllItems are saved, together with the document
                // key that LoadSettings compares before restoring them.
                foreach (var item in AllItems.Where(x => x.IsSelected))
                    s.SelectedElementIds.Add(item.ElementId.Value);

                AQSettingsManager.Save("AQProSheet", s);
            }
            catch (System.Exception ex)
            {
                AQLogger.ErrorSilent("AQProSheet.SaveSettings", ex);
            }
        }

        /// <summary>
        /// Saved files use their full path and unsaved ones fall back to the title, so two unsaved
        /// documents with the same title share a key. Any exception while reading gives an empty
        /// string.
        /// </summary>
        private string GetDocumentKey()
        {
            try { return !string.IsNullOrWhiteSpace(_doc.PathName) ? _doc.PathName : _doc.Title; }
            catch { return string.Empty; }
        }

        // ─── Data Loading ──────────────────────────────────
        private void LoadData()
        {
            // The busy state is set at once on the UI thread; the document is read later, inside
            // the RaiseRevit action.
            IsLoading = true;
            StatusText = "Loading...";
            ProgressValue = 10;

            // The ticks to restore are captured now, before AllItems is cleared. The first load
            // uses the saved ids; later loads use the ids ticked at the moment of the refresh.
            var selectionToRestore = _initialSelectionApplied
                ? new HashSet<long>(AllItems.Where(x => x.IsSelected).Select(x => x.ElementId.Value))
                : _savedSelectionIds;

            // All collector work happens inside this action and yields plain lists; they are
            // applied to the bound collections in one Dispatcher.Invoke, so the UI is updated in a
            // single pass.
            RaiseRevit(app =>
            {
                try
                {
                    // Natural ordering puts sheet "A-2" before "A-11", which a plain string sort
                    // would reverse.
                    var viewSheets = new FilteredElementCollector(_doc)
                        .OfClass(typeof(ViewSheet))
                        .Cast<ViewSheet>()
                        .Where(s => !s.IsTemplate)
                        .OrderBy(s => s.SheetNumber, NaturalStringComparer.Instance)
                        .ToList();

                    var sizeMap = new Dictionary<ElementId, string>();
                    var revMap  = new Dictionary<ElementId, string>();

                    // Maps each title block instance to the sheet it sits on (OwnerViewId). When
                    // one sheet holds several title blocks, the one enumerated last wins.
                    foreach (var b in new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().ToElements())
                    {
                        var tb = _doc.GetElement(b.GetTypeId()) as FamilySymbol;
                        if (tb != null)
                        {
                            // The first parameter that exists wins: instance "SHEET", then type
                            // "FORMAT", then type "SIZE". If that parameter exists but has no
                            // string value, pVal is null and the sheet gets no size.
                            string pVal = b.LookupParameter("SHEET") != null ? b.LookupParameter("SHEET").AsString() :
                                          tb.LookupParameter("FORMAT") != null ? tb.LookupParameter("FORMAT").AsString() : 
                                          tb.LookupParameter("SIZE") != null ? tb.LookupParameter("SIZE").AsString() :
                                          null;

                            var o = (b.Location as LocationPoint)?.Point;
                            if (o != null && pVal != null)
                            {
                                // Only values ending in "-" or "-F" get a "V" or "H" prefix worked
                                // out from where the insertion point sits inside the title block's
                                // bounding box.
                                if (pVal.EndsWith("-") || pVal.EndsWith("-F"))
                                {
                                    var tbbox = b.get_BoundingBox(null);
                                    if (tbbox != null)
                                    {
                                        // l and m are the distances in feet from the insertion
                                        // point to the left and right edges. "V" needs both to be
                                        // at least 0.1 and their difference to be at most 35% of
                                        // the larger one. For example, l = 1.0 and m = 0.8 give
                                        // 0.2 / 1.0 = 0.2, so "V"; l = 0.05 gives "H".
                                        var l = o.X - tbbox.Min.X;
                                        var m = tbbox.Max.X - o.X;
                                        var say = l >= 0.1 && m >= 0.1 && Math.Abs(l - m) / Math.Max(l, m) <= 0.35;
                                        pVal = say ? "V" + pVal : "H" + pVal;
                                    }
                                }
                                // A trailing "-F" is cut after prefixing, so "A1-F" becomes "VA1"
                                // or "HA1", while "A1-" keeps its dash. Without a bounding box
                                // there is no prefix, but "-F" is still cut.
                                sizeMap[b.OwnerViewId] = pVal.EndsWith("-F") ? pVal.Substring(0, pVal.Length - 2) : pVal;
                            }
                        }
                    }

                    foreach (var b in viewSheets)
                    {
                        // Read by parameter name; a missing parameter leaves no entry, and the
                        // size and revision fall back to empty strings below.
                        var cnb = b.LookupParameter("Current Revision");
                        if (cnb != null)
                            revMap[b.Id] = cnb.AsString();
                    }

                    var sheetItems = viewSheets.Select(s =>
                    {
                        sizeMap.TryGetValue(s.Id, out var sz);
                        revMap.TryGetValue(s.Id, out var rev);
                        return new ExportItemModel(s, sz ?? "", rev ?? "", GetSheetCollectionName(s), GetAppearsInSheetList(s));
                    }).ToList();

                    // ViewType.DrawingSheet is listed, but the filter below still drops ViewSheet
                    // objects, so sheets appear only once, as sheet rows.
                    var validViewTypes = new[] { ViewType.ThreeD, ViewType.Elevation, ViewType.FloorPlan, ViewType.CeilingPlan, ViewType.EngineeringPlan, ViewType.AreaPlan, ViewType.Detail, ViewType.Section, ViewType.Legend, ViewType.DrawingSheet };

                    // Views are sorted by name with the default string comparer, not the natural
                    // comparer used for sheet numbers.
                    var viewItems = new FilteredElementCollector(_doc)
                        .OfClass(typeof(View))
                        .Cast<View>()
                        .Where(v => !v.IsTemplate && v is not ViewSheet && validViewTypes.Contains(v.ViewType))
                        .OrderBy(v => v.Name)
                        .Select(v => new ExportItemModel(v))
                        .ToList();

                    // Blank collection names are dropped and duplicates removed, so the picker
                    // lists each collection once.
                    var collectionNames = sheetItems
                        .Select(i => i.SheetCollection)
                        .Where(c => !string.IsNullOrWhiteSpace(c))
                        .Distinct()
                        .OrderBy(c => c)
                        .ToList();

                    var dwgSetups = new FilteredElementCollector(_doc)
                        .OfClass(typeof(ExportDWGSettings))
                        .Cast<ExportDWGSettings>()
                        .Select(s => s.Name)
                        .OrderBy(n => n)
                        .ToList();

                    // Builds the same models as LoadRevitSets, including each set's print order,
                    // while still inside the Revit action.
                    var revitSets = new FilteredElementCollector(_doc)
                        .OfClass(typeof(ViewSheetSet))
                        .Cast<ViewSheetSet>()
                        .Select(vss => new ViewSheetSetModel(vss.Name, SheetOrderEngine.GetOrder(vss).Select(id => id.Value)))
                        .OrderBy(m => m.Name)
                        .ToList();

                    // The ".rvt" text is removed from the title, so "Tower.rvt" gives
                    // "Tower_Combined"; a blank title, "Autodesk Revit" or a title starting with
                    // "profile" gives the default name.
                    var combinedName = string.IsNullOrEmpty(_doc.Title) || _doc.Title == "Autodesk Revit" || _doc.Title.StartsWith("profile")
                        ? DefaultCombinedName
                        : _doc.Title.Replace(".rvt", "") + "_Combined";

                    // Invoke blocks the Revit action until the UI has applied everything, so the
                    // document objects read above are not touched after the action returns.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        AllItems.Clear();
                        foreach (var item in sheetItems) AllItems.Add(item);
                        foreach (var item in viewItems) AllItems.Add(item);

                        // Selection persists across reopens — written on every close so
                        // it never goes stale. A refresh keeps the live ticks.
                        if (selectionToRestore.Count > 0)
                        {
                            // Ids missing from the restore set are unticked. When the restore set
                            // is empty, this step is skipped and new items keep the IsSelected
                            // value they were created with.
                            _selectionUpdateDepth++;
                            try
                            {
                                foreach (var item in AllItems)
                                    item.IsSelected = selectionToRestore.Contains(item.ElementId.Value);
                            }
                            finally
                            {
                                _selectionUpdateDepth--;
                            }
                        }
                        _initialSelectionApplied = true;

                        // Replaced by the title-based name on every load; when combined tokens
                        // exist, Execute resolves the name again before exporting.
                        FormatSettings.PdfSettings.CombinedFileName = combinedName;

                        // LoadPrinters returns at once if printers are already listed, so
                        // reloading does not query the print server again.
                        if (FormatSettings.PdfSettings.UseSystemPrinter)
                            LoadPrinters();

                        var prevCollection = _selectedCollection;
                        SheetCollections.Clear();
                        foreach (var name in collectionNames) SheetCollections.Add(name);
                        // Written to the backing field so the setter does not switch the filter
                        // on; the notification is raised by hand, and the filter is turned off
                        // when the old collection no longer exists.
                        _selectedCollection = (prevCollection != null && SheetCollections.Contains(prevCollection)) ? prevCollection : null;
                        OnPropertyChanged(nameof(SelectedCollection));
                        if (_selectedCollection == null) IsFilterByCollection = false;

                        var prevSetup = FormatSettings.DwgSettings.SelectedSetup;
                        FormatSettings.DwgSettings.AvailableSetups.Clear();
                        foreach (var n in dwgSetups) FormatSettings.DwgSettings.AvailableSetups.Add(n);
                        // "In-Session Setup" is put first when the document has no setup with that
                        // name. The previous choice is kept if it is still offered, and the first
                        // entry is used otherwise.
                        if (!FormatSettings.DwgSettings.AvailableSetups
                                .Contains("In-Session Setup"))
                            FormatSettings.DwgSettings.AvailableSetups
                                .Insert(0, "In-Session Setup");
                        if (!string.IsNullOrEmpty(prevSetup) &&
                            FormatSettings.DwgSettings.AvailableSetups.Contains(prevSetup))
                            FormatSettings.DwgSettings.SelectedSetup = prevSetup;
                        else if (FormatSettings.DwgSettings.AvailableSetups.Count > 0)
                            FormatSettings.DwgSettings.SelectedSetup = FormatSettings.DwgSettings.AvailableSetups[0];

                        var prevSelectedName = _selectedFilterSet?.Name;
                        SavedSets.Clear();
                        foreach (var m in revitSets) SavedSets.Add(m);
                        if (prevSelectedName != null)
                        {
                            // The previous set is found again by exact name because SavedSets now
                            // holds new model objects. Writing the backing field skips the setter,
                            // which would otherwise re-tick every item from the set and overwrite
                            // the restored selection.
                            _selectedFilterSet = SavedSets.FirstOrDefault(s => s.Name == prevSelectedName);
                            OnPropertyChanged(nameof(SelectedFilterSet));
                            if (_selectedFilterSet == null) IsFilterBySet = false;
                        }

                        // Rebuilds the print-order comparer so it refers to the new set model, not
                        // the one that was just dropped from SavedSets.
                        UpdateSortForSet();

                        // IsLoading is cleared before ExecuteRefresh so the commands requeried
                        // there become enabled; the summary status set by the refresh is then
                        // replaced by the Ready line.
                        IsLoading = false;
                        ProgressValue = 100;
                        ExecuteRefresh();
                        StatusText = $"Ready — {sheetItems.Count} sheets, {viewItems.Count} views";
                    });
                }
                catch (Exception ex)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // On failure the busy state is cleared and the message is shown in the
                        // status line; nothing else is reset here.
                        IsLoading = false;
                        ProgressValue = 0;
                        StatusText = $"Load error: {ex.Message}";
                    });
                }
            });
        }

        /// <summary>
        /// Returns an empty string when the sheet has no collection, when the collection element
        /// cannot be found, or when reading it throws.
        /// </summary>
        private string GetSheetCollectionName(ViewSheet sheet)
        {
            try
            {
                ElementId sheetCollectionId = sheet.SheetCollectionId;
                if (sheetCollectionId == null || sheetCollectionId == ElementId.InvalidElementId)
                    return string.Empty;

                return _doc.GetElement(sheetCollectionId)?.Name ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static bool GetAppearsInSheetList(ViewSheet sheet)
        {
            try
            {
                // True only when the SHEET_SCHEDULED parameter exists and holds a non-zero
                // integer; a missing parameter or an exception gives false.
                var param = sheet.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.SHEET_SCHEDULED);
                return param != null && param.AsInteger() != 0;
            }
            catch { return false; }
        }

        // Khi đang lọc theo set, thứ tự in của set thắng; các mục cùng vị trí được
        // so theo số sheet (hoặc tên) bằng so sánh số tự nhiên.
        /// <summary>So các đoạn chữ số theo giá trị số, nên "2" đứng trước "11".</summary>
        private sealed class NaturalStringComparer : IComparer<string>
        {
            public static readonly NaturalStringComparer Instance = new();
            /// <summary>
            /// Digit runs are compared by value: leading zeros are trimmed, a shorter run is
            /// smaller, and runs of equal length are compared by ordinal. Other characters are
            /// compared case-insensitively. For example, "A-2" against "A-11" compares run "2" with
            /// "11", which is shorter, so the result is negative. "A007" equals "A7", and a null
            /// string sorts first.
            /// </summary>
            public int Compare(string? a, string? b)
            {
                if (ReferenceEquals(a, b)) return 0;
                if (a == null) return -1;
                if (b == null) return 1;
                int i = 0, j = 0;
                while (i < a.Length && j < b.Length)
                {
                    if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                    {
                        int is0 = i, js = j;
                        while (i < a.Length && char.IsDigit(a[i])) i++;
                        while (j < b.Length && char.IsDigit(b[j])) j++;
                        var na = a.AsSpan(is0, i - is0).TrimStart('0');
                        var nb = b.AsSpan(js, j - js).TrimStart('0');
                        // A run made only of zeros trims to empty, so "0" and "00" compare as
                        // equal.
                        if (na.Length != nb.Length) return na.Length - nb.Length;
                        int c = na.CompareTo(nb, StringComparison.Ordinal);
                        if (c != 0) return c;
                    }
                    else
                    {
                        int c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                        if (c != 0) return c;
                        i++; j++;
                    }
                }
                // When one string runs out first, the rest of the longer one decides, so "A1"
                // sorts before "A1b".
                return (a.Length - i) - (b.Length - j);
            }
        }

        private void UpdateSortForSet()
        {
            // Does nothing unless the view is a ListCollectionView, which is the only view type
            // that accepts a CustomSort.
            if (FilteredItems is not ListCollectionView lcv) return;
            lcv.CustomSort = _selectedFilterSet != null ? new PrintOrderComparer(_selectedFilterSet) : null;
        }

        private sealed class PrintOrderComparer : IComparer
        {
            private readonly ViewSheetSetModel _set;
            public PrintOrderComparer(ViewSheetSetModel set) { _set = set; }
            /// <summary>
            /// Orders rows by their position in the set; rows with the same index fall back to a
            /// natural comparison of sheet number, or of the name when there is no number. Objects
            /// that are not ExportItemModel compare as equal.
            /// </summary>
            public int Compare(object? x, object? y)
            {
                if (x is not ExportItemModel xi || y is not ExportItemModel yi) return 0;
                int cmp = _set.IndexOf(xi.ElementId).CompareTo(_set.IndexOf(yi.ElementId));
                if (cmp != 0) return cmp;
                return NaturalStringComparer.Instance.Compare(
                    string.IsNullOrEmpty(xi.Number) ? xi.Name : xi.Number,
                    string.IsNullOrEmpty(yi.Number) ? yi.Name : yi.Number);
            }
        }

        private bool FilterItemRow(object obj)
        {
            // Checks run in order and any failing check hides the row: item type, set membership,
            // sheet collection, then search text.
            if (obj is not ExportItemModel item) return false;

            if (_isSheetsMode && item.ItemType != ExportItemType.Sheet) return false;
            if (_isViewsMode && item.ItemType != ExportItemType.View) return false;

            if (_isFilterBySet && _selectedFilterSet != null && !_selectedFilterSet.Contains(item.ElementId))
                return false;

            // An active collection filter hides every view, because views have no collection; the
            // name is matched case-insensitively, and a null collection counts as empty.
            if (_isFilterByCollection && _selectedCollection != null)
            {
                if (item.ItemType != ExportItemType.Sheet) return false;
                if (!string.Equals(item.SheetCollection ?? string.Empty, _selectedCollection, StringComparison.OrdinalIgnoreCase)) return false;
            }

            // Search trims the text and matches a case-insensitive substring of Name or Number.
            // For example, " 10 " matches sheet "A-101"; a null Name or Number counts as no match.
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var search = SearchText.Trim();

                if (!(item.Name?.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) &&
                    !(item.Number?.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0))
                    return false;
            }

            return true;
        }

        // Save the active view/sheet set — rewrites the saved set in place with the
        // current selection.
        private void SaveSet()
        {
            if (_selectedFilterSet == null) return;
            // Reuses the set's own name, so CommitSetToRevit deletes the stored set and saves the
            // current ticks under that name again.
            CommitSetToRevit(_selectedFilterSet.Name);
        }

        // Create a brand-new named view/sheet set. Revit interleaves sheets and views
        // into one print order, so one set holds both.
        private void SaveNewSet()
        {
            var selected = AllItems.Where(x => x.IsSelected).ToList();
            // Checked before the name dialog opens, so the user is not asked for a name that could
            // not be used.
            if (selected.Count == 0) { StatusText = "Select at least one item before saving a set."; return; }

            string? name = FenbeVel.WPF.BeldaTra.AQInputDialog.Show(
                "Enter a name for the new View/Sheet Set:", "Save New V/S Set", string.Empty);
            // A cancelled or blank entry stops here. A name that matches an existing set, ignoring
            // case, replaces that set without a further prompt.
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();

            CommitSetToRevit(name);
        }

        // Commit to Revit: any set with the same name is deleted, then the selected
        // items are saved under that name.
        private void CommitSetToRevit(string name)
        {
            var selected = AllItems.Where(x => x.IsSelected).ToList();
            if (selected.Count == 0) { StatusText = "Select at least one item before saving a set."; return; }

            // Ids and the count are copied on the UI thread, so the Revit action does not read
            // AllItems.
            var selectedIds = selected.Select(i => i.ElementId).ToList();
            int count = selected.Count;

            RaiseRevit(app =>
            {
                try
                {
                    using (var tx = new Transaction(_doc, "Save V/S Set"))
                    {
                        tx.Start();

                        var pm = _doc.PrintManager;
                        // The ViewSheetSetting changes below are made with the print range set to
                        // Select, and this setting is committed with the transaction.
                        pm.PrintRange = PrintRange.Select;
                        var vss = pm.ViewSheetSetting;

                        var views = new ViewSet();
                        foreach (var id in selectedIds)
                        {
                            // Ids that no longer resolve to a View are skipped, so the saved set
                            // can hold fewer items than the count reported in the status.
                            if (_doc.GetElement(id) is View v) views.Insert(v);
                        }

                        var existing = new FilteredElementCollector(_doc)
                            .OfClass(typeof(ViewSheetSet))
                            .Cast<ViewSheetSet>()
                            .FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                        // A set with the same name, ignoring case, is deleted first so that SaveAs
                        // can reuse the name.
                        if (existing != null)
                        {
                            vss.CurrentViewSheetSet = existing;
                            vss.Delete();
                        }

                        vss.CurrentViewSheetSet.Views = views;
                        vss.SaveAs(name);

                        tx.Commit();

                        // Refresh from the document so the set print order shows what
                        // was actually saved.
                        var refreshed = LoadRevitSets();
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            SavedSets.Clear();
                            foreach (var m in refreshed) SavedSets.Add(m);
                            // Goes through the setter on purpose: it re-ticks items from the saved
                            // set, switches the set filter on and applies its print-order sort.
                            SelectedFilterSet = SavedSets.FirstOrDefault(
                                s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                            StatusText = $"Set '{name}' saved — {count} items.";
                            CommandManager.InvalidateRequerySuggested();
                        });
                    }
                }
                catch (Exception ex)
                {
                    // An exception thrown before Commit leaves the transaction to be disposed
                    // without committing, which rolls back its changes in Revit.
                    Application.Current.Dispatcher.Invoke(() => StatusText = $"Save set failed: {ex.Message}");
                    AQLogger.ErrorSilent("AQProSheet.SaveSet", ex);
                }
            });
        }

        // Delete the selected saved view/sheet set from the model: activate it under
        // PrintRange.Select and call vss.Delete() — the same path CommitSetToRevit
        // uses for its in-place replace, but without re-saving anything afterwards.
        private void DeleteSet()
        {
            if (_selectedFilterSet == null) return;
            // The name is captured before the action runs; the lookup below matches it with exact
            // case.
            string name = _selectedFilterSet.Name;

            RaiseRevit(app =>
            {
                try
                {
                    using (var tx = new Transaction(_doc, "Delete V/S Set"))
                    {
                        tx.Start();

                        var pm = _doc.PrintManager;
                        pm.PrintRange = PrintRange.Select;
                        var vss = pm.ViewSheetSetting;

                        var existing = new FilteredElementCollector(_doc)
                            .OfClass(typeof(ViewSheetSet))
                            .Cast<ViewSheetSet>()
                            .FirstOrDefault(s => s.Name == name);
                        if (existing != null)
                        {
                            vss.CurrentViewSheetSet = existing;
                            vss.Delete();
                        }

                        tx.Commit();

                        var refreshed = LoadRevitSets();
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            SavedSets.Clear();
                            foreach (var m in refreshed) SavedSets.Add(m);
                            // After a delete, the first remaining set by name becomes selected,
                            // and its setter re-ticks items to match that set; when no set is
                            // left, the set filter is switched off.
                            SelectedFilterSet = SavedSets.FirstOrDefault();
                            if (_selectedFilterSet == null) IsFilterBySet = false;
                            StatusText = $"Set '{name}' deleted.";
                            CommandManager.InvalidateRequerySuggested();
                        });
                    }
                }
                catch (Exception ex)
                {
                    Application.Current.Dispatcher.Invoke(() => StatusText = $"Delete set failed: {ex.Message}");
                    AQLogger.ErrorSilent("AQProSheet.DeleteSet", ex);
                }
            });
        }

        // Read saved named view/sheet sets from the model together with their print
        // order, read via SheetOrderEngine.GetOrder. Must run inside a RaiseRevit action.
        private List<ViewSheetSetModel> LoadRevitSets()
        {
            // Sorted by name, matching the order LoadData puts into SavedSets.
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewSheetSet))
                .Cast<ViewSheetSet>()
                .Select(vss => new ViewSheetSetModel(
                    vss.Name,
                    // Carry the view set's actual print order so switching to a set
                    // shows sheets ordered to match it, not just which ones are checked.
                    SheetOrderEngine.GetOrder(vss).Select(id => id.Value)))
                .OrderBy(m => m.Name)
                .ToList();
        }

        /// <summary>
        /// Debounces filter changes: each call restarts a 180 ms timer at Background priority. For
        /// example, five keystrokes 100 ms apart give one refresh, 180 ms after the last one.
        /// </summary>
        private void ScheduleRefresh()
        {
            if (_filterRefreshTimer == null)
            {
                _filterRefreshTimer = new DispatcherTimer(DispatcherPriority.Background)
                { Interval = TimeSpan.FromMilliseconds(180) };
                // The timer stops itself on its first tick, so each burst of changes gives one
                // refresh.
                _filterRefreshTimer.Tick += (_, _) => { _filterRefreshTimer.Stop(); ExecuteRefresh(); };
            }

            _filterRefreshTimer.Stop();
            _filterRefreshTimer.Start();
        }

        /// <summary>
        /// Reruns the filter and sort, then recomputes counts and the selection summary;
        /// FilteredCount enumerates the whole view.
        /// </summary>
        private void ExecuteRefresh()
        {
            FilteredItems.Refresh();
            ItemCount = AllItems.Count;
            FilteredCount = FilteredItems.Cast<object>().Count();
            UpdateSelectionSummary();
            CommandManager.InvalidateRequerySuggested();
        }

        // ─── Collection & Item Changes ─────────────────────
        private void OnItemsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Keeps item subscriptions matched to the collection's added and removed items; the
            // casts expect only ExportItemModel entries.
            if (e.OldItems != null)
                foreach (ExportItemModel item in e.OldItems) item.PropertyChanged -= OnItemPropertyChanged;
            if (e.NewItems != null)
                foreach (ExportItemModel item in e.NewItems) item.PropertyChanged += OnItemPropertyChanged;
        }

        private void OnPdfSettingsChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Loads printers only when UseSystemPrinter turns on; other PDF setting changes are
            // ignored here.
            if (e.PropertyName == nameof(PdfSettingsModel.UseSystemPrinter) && FormatSettings.PdfSettings.UseSystemPrinter)
                LoadPrinters();
        }

        private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ExportItemModel.IsSelected))
            {
                // Skipped during bulk changes; the code that runs the bulk change calls
                // UpdateSelectionSummary once when it finishes.
                if (IsUpdatingSelection) return;
                UpdateSelectionSummary();
            }
        }

        /// <summary>
        /// Counts ticks across all items, not only visible ones; every item that is not a sheet
        /// counts as a view. It then recomputes SelectAllVisible from the visible rows and writes
        /// the status line.
        /// </summary>
        private void UpdateSelectionSummary()
        {
            int selectedCount = 0;
            int selectedSheets = 0;
            int selectedViews = 0;

            foreach (var item in AllItems)
            {
                if (item.IsSelected)
                {
                    selectedCount++;
                    if (item.ItemType == ExportItemType.Sheet) selectedSheets++;
                    else selectedViews++;
                }
            }

            SelectedCount = selectedCount;

            // The depth guard makes the SelectAllVisible setter below only store its value,
            // instead of re-ticking the rows it is summarising.
            _selectionUpdateDepth++;
            try
            {
                bool allVisibleSelected = true;
                bool hasVisibleItems = false;

                foreach (ExportItemModel item in FilteredItems)
                {
                    hasVisibleItems = true;
                    if (!item.IsSelected)
                    {
                        allVisibleSelected = false;
                        break;
                    }
                }

                // False when the view is empty. For example, three visible rows with two ticked
                // give false, and the loop stops at the first unticked row.
                SelectAllVisible = hasVisibleItems && allVisibleSelected;
            }
            finally
            {
                _selectionUpdateDepth--;
            }

            StatusText = $"{selectedSheets} sheets and {selectedViews} views selected. Total: {selectedCount}";
        }

        private void LoadPrinters()
        {
            // The list is filled only once per view model; later calls return here and keep the
            // current selection.
            if (FormatSettings.PdfSettings.AvailablePrinters.Count > 0) return;

            var pdf = FormatSettings.PdfSettings;
            var previousSelection = pdf.SelectedPrinter;
            try
            {
                // Lists local queues and network connections from the local print server, sorted
                // by name. On an error the list stays empty and SelectedPrinter is not changed.
                using var server = new System.Printing.LocalPrintServer();
                var queues = server.GetPrintQueues(
                    new[] { System.Printing.EnumeratedPrintQueueTypes.Local,
                            System.Printing.EnumeratedPrintQueueTypes.Connections });
                foreach (var name in queues.Select(q => q.Name).OrderBy(n => n))
                    pdf.AvailablePrinters.Add(name);
            }
            catch (System.Exception ex)
            {
                StatusText = $"Không đọc được danh sách máy in: {ex.Message}";
                AQLogger.ErrorSilent("AQProSheet.LoadPrinters", ex);
                return;
            }

            // SelectedPrinter đã lưu phải thắng; máy in có "PDF" trong tên chỉ là
            // mặc định khi chưa chọn.
            if (!string.IsNullOrEmpty(previousSelection)
                && pdf.AvailablePrinters.Contains(previousSelection))
            {
                pdf.SelectedPrinter = previousSelection;
                return;
            }

            // Picks the first printer whose name contains "PDF", ignoring case, or else the first
            // printer; with no printers it becomes null.
            pdf.SelectedPrinter = pdf.AvailablePrinters
                .FirstOrDefault(n => n.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0)
                ?? pdf.AvailablePrinters.FirstOrDefault();
        }

        /// <summary>
        /// Static, so with several tool windows open, the first AQProSheetWindow found owns the
        /// message boxes and dialogs.
        /// </summary>
        private static Window? OwnerWindow =>
            Application.Current?.Windows.OfType<AQProSheetWindow>().FirstOrDefault();

        private static MessageBoxResult ShowMessage(string text, string caption,
            MessageBoxButton button, MessageBoxImage icon) =>
            OwnerWindow is { } owner
                ? MessageBox.Show(owner, text, caption, button, icon)
                : MessageBox.Show(text, caption, button, icon);

        /// <summary>
        /// CreateDirectory makes any missing folders and does nothing when the folder already
        /// exists. The method returns null on success and a message to show otherwise.
        /// </summary>
        private string? ValidateTargetFolder()
        {
            if (string.IsNullOrWhiteSpace(TargetFolder))
                return "Chưa chọn thư mục xuất file.";
            try { Directory.CreateDirectory(TargetFolder); return null; }
            catch (Exception ex) { return $"Thư mục xuất không hợp lệ: {ex.Message}"; }
        }

        private bool ConfirmCombinedOverwrite()
        {
            var pdf = FormatSettings.PdfSettings;
            if (!FormatSettings.ExportPdf || !pdf.CombineFiles) return true;
            // Có -01, -02, … thì không cách nào ghi đè: mỗi lần lại ra một tên khác.
            if (pdf.CombinedUseSameNameSuffix) return true;
            // Có token không phải ngày thì tên cuối cùng chưa biết trước ở đây, nên chỉ
            // cảnh báo rằng file có thể đã tồn tại.
            bool dateGrey = pdf.CombinedNamingTokens.Any(t =>
                !t.IsFixedText && ResolveDateToken(t.ParameterName, DateTime.Now) == null);

            // With SplitByFormat on, the combined PDF goes into a "PDF" subfolder of the target
            // folder.
            string folder = FormatSettings.SplitByFormat
                ? System.IO.Path.Combine(TargetFolder, "PDF") : TargetFolder;
            string? path = null;
            if (!dateGrey)
            {
                try
                {
                    var name = AQProSheetEngine.SanitizeFileName(
                        ResolveCombinedName(DateTime.Now), DefaultCombinedName);
                    path = System.IO.Path.Combine(folder, name + ".pdf");
                }
                catch { path = null; }
            }
            // The export goes ahead silently only when the full path is known and no file exists
            // there. A failed name resolve leaves path null, so the user is warned with a
            // placeholder path instead.
            if (path != null && !File.Exists(path)) return true;

            string target = path ?? System.IO.Path.Combine(folder, "<tên theo quy tắc đặt tên>.pdf");
            return ShowMessage(
                (path != null ? $"File này đã tồn tại:\n{target}\n\n" : $"File này có thể đã tồn tại:\n{target}\n\n") +
                "Xuất gộp ghi đè lên nó ngay từ đầu. Nếu lần xuất này hỏng giữa chừng (Revit treo hoặc bị tắt) " +
                "thì bản cũ mất luôn, không khôi phục được.\n\n" +
                "Bật ô \"tự động thêm hậu tố -01, -02…\" trong hộp thoại đặt tên để tránh việc này.\n\n" +
                "Vẫn ghi đè?",
                "AQProSheet", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        // Hai mục cùng ra một tên: bản sau GHI ĐÈ bản trước ngay lúc xuất trong khi mọi
        // dòng Status vẫn "Success", nên cảnh báo trước khi xuất.
        private bool ConfirmDuplicateItemNames()
        {
            if (FormatSettings.UseSameNameSuffix) return true;
            if (NamingTokens.Count == 0) return true;

            // Combined PDF rows are left out because they write one shared file; blank names are
            // left out too. Rows are grouped by format plus sanitized name, ignoring case, so two
            // DWG rows named "Plan" and "plan" form a group of 2.
            var dups = ExportProgressItems
                .Where(x => x.Format != "PDF" || !FormatSettings.PdfSettings.CombineFiles)
                .Where(x => !string.IsNullOrWhiteSpace(x.CustomFileName))
                .GroupBy(x => x.Format + "|" + AQProSheetEngine.SanitizeFileName(
                    x.CustomFileName, string.Empty), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .ToList();
            if (dups.Count == 0) return true;

            // The example shown is the largest group; total counts every row in all duplicate
            // groups.
            var worst = dups.OrderByDescending(g => g.Count()).First();
            int total = dups.Sum(g => g.Count());
            return ShowMessage(
                $"Quy tắc đặt tên đang cho ra tên trùng nhau: {total} mục dồn vào {dups.Count} tên file.\n\n" +
                $"Ví dụ: {worst.Count()} mục {worst.First().Format} cùng ghi vào \"{worst.First().CustomFileName}\".\n\n" +
                $"Xuất file lẻ ghi lần lượt, nên mục sau ĐÈ mục trước và cuối cùng chỉ còn lại một bản, " +
                $"trong khi mọi dòng vẫn báo \"Success\".\n\n" +
                "Thêm token \"Sheet Number\" vào quy tắc đặt tên, hoặc bật ô \"Same Name Suffix (-01, -02…)\" trong hộp thoại đặt tên.\n\n" +
                "Vẫn xuất?",
                "AQProSheet", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        // Xuất gộp nhiều sheet làm Revit đứng hình trong suốt thời gian xuất; hỏi
        // trước khi bắt đầu từ 10 mục PDF trở lên.
        private bool ConfirmLongCombinedRun()
        {
            var pdf = FormatSettings.PdfSettings;
            if (!FormatSettings.ExportPdf || !pdf.CombineFiles) return true;
            // With PDF on, n equals the number of ticked items, because each of them has exactly
            // one PDF row.
            int n = ExportProgressItems.Count(x => x.Format == "PDF");
            if (n < 10) return true;

            return ShowMessage(
                $"Sắp gộp {n} sheet thành một file PDF.\n\n" +
                "Trong lúc xuất, Revit sẽ ĐỨNG HÌNH hoàn toàn — cửa sổ trắng, tiêu đề đổi thành " +
                "\"Not Responding\", và không huỷ được. Đó là bình thường, KHÔNG phải treo máy. " +
                "Điều này đúng với cả engine native lẫn đường máy in.\n\n" +
                "Tham khảo (đo trên engine native): 32 sheet mất khoảng 4 phút. " +
                "Đừng tắt Revit giữa chừng.\n\n" +
                "Bắt đầu xuất?",
                "AQProSheet", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes;
        }

        private void BrowseFolder()
        {
            // Opens in the current target folder; cancelling keeps the folder unchanged.
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select Export Folder",
                SelectedPath = TargetFolder
            };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                TargetFolder = dialog.SelectedPath;
        }

        // ─── Per-set print order ───────────────────────────────────────────────
        /// <summary>Drag-to-reorder dialog for the selected set, saved as the set's
        /// page order via SheetOrderEngine.</summary>
        private void OpenPrintOrderDialog()
        {
            var set = _selectedFilterSet;
            if (set == null) return;

            // Đọc order và tra từng view trong RaiseRevit, rồi mở hộp thoại trên
            // dispatcher với một snapshot không giữ tham chiếu tới view.
            var setName = set.Name;
            RaiseRevit(app =>
            {
                var vss = new FilteredElementCollector(_doc)
                    .OfClass(typeof(ViewSheetSet))
                    .Cast<ViewSheetSet>()
                    .FirstOrDefault(s => s.Name.Equals(setName, StringComparison.OrdinalIgnoreCase));
                var rows = new List<SheetOrderItem>();
                // Ids in the set's order that no longer resolve to a View are skipped, so the
                // dialog lists only existing views and sheets.
                foreach (var id in SheetOrderEngine.GetOrder(vss))
                {
                    if (_doc.GetElement(id) is not View view) continue;
                    rows.Add(new SheetOrderItem
                    {
                        ElementId = id,
                        Kind      = view is ViewSheet ? "Sheet" : "View",
                        Number    = view is ViewSheet vs ? vs.SheetNumber : string.Empty,
                        Name      = view.Name,
                    });
                }
                // BeginInvoke queues the modal dialog instead of opening it inside the Revit
                // action, so the action returns first.
                Application.Current.Dispatcher.BeginInvoke(new Action(() => ShowPrintOrderDialog(setName, rows)));
            }, ex =>
            {
                StatusText = $"Không đọc được print order: {ex.Message}";
                AQLogger.ErrorSilent("AQProSheet.OpenPrintOrderDialog", ex);
            });
        }

        private void ShowPrintOrderDialog(string setName, List<SheetOrderItem> rows)
        {
            if (rows.Count == 0)
            {
                StatusText = $"Set '{setName}' không còn view/sheet nào hợp lệ.";
                return;
            }

            var vm = new SheetOrderViewModel(setName, rows);
            var dlg = new SheetOrderDialog(vm) { Owner = OwnerWindow };
            dlg.ShowDialog();
            // A cancelled dialog writes nothing to the document.
            if (!vm.Confirmed) return;

            var orderedIds = vm.Items.Select(x => x.ElementId).ToList();
            // The busy state set here is cleared by LoadData after a successful apply, or by the
            // error handler below.
            IsLoading = true;
            StatusText = "Đang lưu print order...";
            RaiseRevit(_ =>
            {
                var applied = SheetOrderEngine.ApplyOrder(_doc, setName, orderedIds);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    StatusText = $"Print order của set '{setName}' đã cập nhật ({applied} mục).";
                    // Reloads everything so SavedSets carries the new order and the print-order
                    // sort shows it.
                    LoadData();
                });
            }, ex =>
            {
                // IsLoading must also reset here or the busy overlay stays up.
                IsLoading = false;
                StatusText = $"Lưu print order thất bại: {ex.Message}";
                CommandManager.InvalidateRequerySuggested();
                AQLogger.ErrorSilent("AQProSheet.ApplyPrintOrder", ex);
                ShowMessage($"Không lưu được print order:\n\n{ex.Message}",
                    "AQProSheet", MessageBoxButton.OK, MessageBoxImage.Warning);
            });
        }

        private void OpenCustomCombinedFileNameDialog()
        {
            CustomFileNameViewModel? vm = null;

            // vm is declared before it is assigned so the close callback can find the dialog whose
            // VM is this instance and close only that one.
            vm = new CustomFileNameViewModel(_doc,
                                             FormatSettings.PdfSettings.CombinedNamingTokens,
                                             () => Application.Current.Dispatcher.Invoke(() =>
                                             {
                                                 foreach (Window w in Application.Current.Windows)
                                                 {
                                                     if (w is CustomFileNameDialog dlg && dlg.VM == vm)
                                                     {
                                                         w.Close();
                                                         break;
                                                     }
                                                 }
                                             }),
                                             true,
                                             FormatSettings.PdfSettings.CombinedUseSameNameSuffix);

            var dialog = new CustomFileNameDialog(vm) { Owner = OwnerWindow };
            dialog.ShowDialog();

            if (vm.Confirmed)
            {
                // Only a confirmed dialog replaces the rule; its token objects are added directly
                // to CombinedNamingTokens.
                FormatSettings.PdfSettings.CombinedUseSameNameSuffix = vm.UseSameNameSuffix;
                FormatSettings.PdfSettings.CombinedNamingTokens.Clear();
                foreach (var t in vm.Tokens) FormatSettings.PdfSettings.CombinedNamingTokens.Add(t);
                ApplyCombinedNamingRule();
            }
        }

        private void ApplyCombinedNamingRule()
        {
            // An empty rule goes back to the default name without calling Revit.
            if (FormatSettings.PdfSettings.CombinedNamingTokens.Count == 0)
            {
                FormatSettings.PdfSettings.CombinedFileName = DefaultCombinedName;
                StatusText = "Combined file name cleared.";
                return;
            }

            // Resolved in a Revit action because the tokens can read Project Information
            // parameters.
            RaiseRevit(_ =>
            {
                var name = ResolveCombinedName(DateTime.Now);

                Application.Current.Dispatcher.Invoke(() =>
                {
                    FormatSettings.PdfSettings.CombinedFileName = name;
                    StatusText = "Combined custom file name applied.";
                });
            });
        }

        // Tên của cả file gộp. Cùng một quy tắc như ResolveItemName của từng sheet, chỉ
        // khác nguồn giá trị: tham số lấy từ Project Information.
        private string ResolveCombinedName(DateTime now)
        {
            // Date tokens are resolved first; any other token is read from Project Information,
            // and gives an empty value when that element is missing.
            var tokens = FormatSettings.PdfSettings.CombinedNamingTokens;
            if (tokens.Count == 0) return DefaultCombinedName;

            var raw = CustomFileNameViewModel.BuildFileName(tokens, false,
                paramName =>
                {
                    var date = ResolveDateToken(paramName, now);
                    if (date != null) return date;
                    return _doc.ProjectInformation != null
                        ? GetParamValue(_doc.ProjectInformation, paramName)
                        : string.Empty;
                });

            // Each character not allowed in file names becomes '_', so "A/B" becomes "A_B"; a
            // blank result falls back to the default name.
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                raw = raw.Replace(c, '_');
            return string.IsNullOrWhiteSpace(raw) ? DefaultCombinedName : raw;
        }

        private string ResolveItemName(Element elem, DateTime now)
        {
            // Returns an empty string when there is no rule or no element; unlike the combined
            // name, a blank result is not replaced by a default.
            if (NamingTokens.Count == 0 || elem == null) return string.Empty;

            var raw = CustomFileNameViewModel.BuildFileName(NamingTokens, false, paramName =>
            {
                var date = ResolveDateToken(paramName, now);
                if (date != null) return date;

                // For sheets, "File Name" gives the sheet name and "Current Revision" gives the
                // revision sequence number. For views, both name tokens give the view name. Any
                // other token reads the parameter with that name.
                if (elem is ViewSheet sheet)
                    return paramName switch
                    {
                        "Sheet Number"      => sheet.SheetNumber,
                        "Sheet Name"        => sheet.Name,
                        "File Name"         => sheet.Name,
                        "Current Revision"  => GetCurrentRevisionNum(sheet),
                        _                   => GetParamValue(elem, paramName)
                    };
                return paramName switch
                {
                    "Sheet Name" => elem.Name,
                    "File Name"  => elem.Name,
                    _            => GetParamValue(elem, paramName)
                };
            });

            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                raw = raw.Replace(c, '_');
            return raw;
        }

        private void OpenCustomFileNameDialog()
        {
            CustomFileNameViewModel? vm = null;

            // The same pattern as the combined dialog, but editing the shared per-item rule and
            // the UseSameNameSuffix flag.
            vm = new CustomFileNameViewModel(_doc, NamingTokens, () =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    foreach (Window w in Application.Current.Windows)
                    {
                        if (w is CustomFileNameDialog dlg && dlg.VM == vm)
                        {
                            w.Close();
                            break;
                        }
                    }
                });
            },
            false,
            FormatSettings.UseSameNameSuffix);

            var dialog = new CustomFileNameDialog(vm) { Owner = OwnerWindow };

            dialog.ShowDialog();

            if (vm.Confirmed)
            {
                FormatSettings.UseSameNameSuffix = vm.UseSameNameSuffix;
                NamingTokens.Clear();
                foreach (var t in vm.Tokens)
                {
                    NamingTokens.Add(t);
                }
                ApplyNamingRule();
            }
        }

        private void ApplyNamingRule()
        {
            // An empty rule clears every item's custom name at once, without calling Revit.
            if (NamingTokens.Count == 0)
            {
                foreach (var item in AllItems) item.CustomFileName = string.Empty;
                StatusText = "Custom file names cleared.";
                return;
            }

            IsLoading = true;
            RaiseRevit(_ =>
            {
                // One timestamp is used for all items, so date tokens agree across the whole
                // batch.
                var now = DateTime.Now;
                var results = new List<(ExportItemModel Item, string Name)>(AllItems.Count);
                foreach (var item in AllItems)
                {
                    var elem = _doc.GetElement(item.ElementId);
                    // Items whose element no longer exists are skipped and keep their previous
                    // custom name.
                    if (elem == null) continue;
                    results.Add((item, ResolveItemName(elem, now)));
                }
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Names are written back on the UI thread in one pass, after all of them have
                    // been resolved.
                    foreach (var (item, name) in results) item.CustomFileName = name;
                    IsLoading = false;
                    StatusText = $"Custom file names applied to {results.Count} items.";
                    CommandManager.InvalidateRequerySuggested();
                });
            }, ex =>
            {
                IsLoading = false;
                StatusText = $"Apply naming rule failed: {ex.Message}";
                CommandManager.InvalidateRequerySuggested();
                AQLogger.ErrorSilent("AQProSheet.ApplyNamingRule", ex);
            });
        }

        // Delegate sang CustomFileNameViewModel để 2 chỗ (đây + Add dialog) cùng một
        // định nghĩa token ngày.
        private static string? ResolveDateToken(string paramName, DateTime now)
            => CustomFileNameViewModel.ResolveDateToken(paramName, now);

        private string GetCurrentRevisionNum(ViewSheet sheet)
        {
            ElementId revId = sheet.GetCurrentRevision();
            if (revId == ElementId.InvalidElementId) return string.Empty;
            // Returns the revision's sequence number, not its revision label, and an empty string
            // when the sheet has no current revision.
            return _doc.GetElement(revId) is Revision rev ? rev.SequenceNumber.ToString() ?? string.Empty : string.Empty;
        }

        private static string GetParamValue(Element elem, string paramName)
        {
            // A missing parameter gives an empty string. A Double without a value string is
            // formatted with two decimals, so 3.14159 gives "3.14"; other storage types use their
            // value string, or an empty string.
            Parameter? p = elem.LookupParameter(paramName);
            if (p == null) return string.Empty;
            // AsString() returns null for Integer/Double storage types — without
            // this fallback the rule builder silently emits nothing for numeric
            // parameters.
            return p.StorageType switch
            {
                StorageType.String  => p.AsString() ?? string.Empty,
                StorageType.Integer => p.AsInteger().ToString(),
                StorageType.Double  => p.AsValueString() ?? p.AsDouble().ToString("F2"),
                _                   => p.AsValueString() ?? string.Empty
            };
        }

        // ─── EXPORT EXECUTION ──────────────────────────────
        private void Execute()
        {
            // The checks run in order: document still open, progress rows built on tab 2, usable
            // folder, then three confirmations. A failure at any step returns before settings are
            // saved and before anything is exported.
            if (!_doc.IsValidObject)
            {
                StatusText = "Tài liệu Revit gắn với cửa sổ này đã đóng.";
                ShowMessage("Tài liệu Revit gắn với cửa sổ này đã đóng.\n\nĐóng AQProSheet và mở lại.",
                    "AQProSheet", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (ExportProgressItems.Count == 0)
            {
                StatusText = "No items to export.";
                return;
            }

            var folderError = ValidateTargetFolder();
            if (folderError != null)
            {
                StatusText = folderError;
                ShowMessage(folderError, "AQProSheet", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ConfirmCombinedOverwrite())
            {
                StatusText = "Đã huỷ — không ghi đè file cũ.";
                return;
            }

            if (!ConfirmDuplicateItemNames())
            {
                StatusText = "Đã huỷ — các mục trùng tên sẽ đè lẫn nhau.";
                return;
            }

            if (!ConfirmLongCombinedRun())
            {
                StatusText = "Đã huỷ.";
                return;
            }

            // Settings and the current ticks are written before the export starts.
            SaveSettings();

            IsLoading = true;
            ProgressValue = 0;
            StatusText = "Exporting...";

            RaiseRevit(app =>
            {
                try
                {
                    var engine = new AQProSheetEngine(_doc);
                    // A snapshot of the rows, so the engine and the completion counts work on a
                    // fixed list.
                    var itemsToProcess = ExportProgressItems.ToList();
                    int done = 0;

                    var now = DateTime.Now;
                    // Names are resolved again with one timestamp at export time, replacing the
                    // names built when the rows were generated.
                    if (NamingTokens.Count > 0)
                    {
                        foreach (var item in itemsToProcess)
                        {
                            var elem = _doc.GetElement(item.ElementId);
                            item.CustomFileName = ResolveItemName(elem, now);
                        }
                    }

                    if (FormatSettings.PdfSettings.CombinedNamingTokens.Count > 0)
                        FormatSettings.PdfSettings.CombinedFileName = ResolveCombinedName(now);

                    // The engine reports each status change. Any status other than "Exporting..."
                    // counts as finished; for example, with 4 rows, the third finished status sets
                    // ProgressValue to 75.
                    engine.ExportItems(itemsToProcess, FormatSettings, TargetFolder,
                        (item, status) =>
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                item.Progress = status;
                                if (status != "Exporting...")
                                {
                                    done++;
                                    ProgressValue = (int)(done * 100.0 / itemsToProcess.Count);
                                }
                            });
                        });

                    // Only rows whose status is exactly "Success" count as succeeded; every other
                    // status counts as failed.
                    var success = itemsToProcess.Count(x => x.Progress == "Success");
                    var failed = itemsToProcess.Count - success;
                    var folder = TargetFolder;

                    // BeginInvoke, không Invoke: hộp thoại kết thúc chạy sau khi lần xuất đã
                    // trả về; bỏ qua nếu cửa sổ đã đóng.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (_isDisposed) return;
                        try
                        {
                            IsLoading = false;
                            ProgressValue = 100;
                            StatusText = failed == 0
                                ? $"Export completed — {success} file(s) exported."
                                : $"Export completed — {success} succeeded, {failed} failed.";
                            var msg = $"{success} file(s) exported successfully.";
                            if (failed > 0) msg += $"\n{failed} file(s) failed.";
                            msg += $"\n\nFolder:\n{folder}\n\nOpen export folder?";

                            var r = ShowMessage(msg, "Export Complete",
                                MessageBoxButton.YesNo, MessageBoxImage.Information);
                            if (r == MessageBoxResult.Yes)
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
                        }
                        catch (Exception ex)
                        {
                            AQLogger.Error("AQProSheet Execute (completion dialog, queued)", ex);
                        }
                    }));
                }
                catch (Exception ex)
                {
                    // Errors thrown outside the per-item callback end up here: they are logged
                    // with a message, and the busy state is cleared.
                    AQLogger.Error("AQProSheet Execute", ex);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = $"Error: {ex.Message}";
                    });
                }
            });
        }

        public void Dispose()
        {
            // Only the first call saves settings and detaches the handlers, so closing the window
            // and an explicit Dispose do not save twice.
            if (_isDisposed) return;
            _isDisposed = true;

            SaveSettings();

            AllItems.CollectionChanged -= OnItemsCollectionChanged;
            FormatSettings.PdfSettings.PropertyChanged -= OnPdfSettingsChanged;
            _filterRefreshTimer?.Stop();
            foreach (var item in AllItems) item.PropertyChanged -= OnItemPropertyChanged;
        }
    }
}
