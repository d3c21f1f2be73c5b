/*
 * Backs a window that lists a document's standard views, view templates and parameter filters so
 * the user can tick and delete them. The constructor builds the commands and calls LoadData, which
 * fills three observable lists and wraps each in its default collection view with a filter
 * predicate. The search and view-type properties refresh those views, and the select-all flags
 * tick only the rows the filter currently shows. Each delete command asks for confirmation,
 * deletes the ticked element ids in one Revit transaction, then removes the ticked rows on the UI
 * dispatcher.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;

namespace FenbeVel
{
    public class PureViewModel : FenbeVel.WPF.RevitViewModelBase, IDisposable
    {
        private readonly UIDocument _uiDoc;
        private readonly Document _doc;

        public ObservableCollection<ViewExtension> ListViewBasic { get; set; } = new ObservableCollection<ViewExtension>();
        public ObservableCollection<ViewExtension> ListViewTemplate { get; set; } = new ObservableCollection<ViewExtension>();
        public ObservableCollection<ParaFilterElementExtension> ListParaFiltersElement { get; set; } = new ObservableCollection<ParaFilterElementExtension>();
        public ObservableCollection<string> ViewTypes { get; set; } = new ObservableCollection<string>();

        /// <summary>
        /// Each is set once in LoadData to its list's default collection view. WPF controls bound
        /// to the same list share that view, so its Filter and Refresh change what every such
        /// control shows.
        /// </summary>
        public System.ComponentModel.ICollectionView FilteredViewBasic { get; set; }
        public System.ComponentModel.ICollectionView FilteredViewTemplate { get; set; }
        public System.ComponentModel.ICollectionView FilteredParaFilters { get; set; }

        private string _selectedViewTypeBasic;
        private string _selectedViewTypeTemplate;
        private string _searchBasic = "";
        private string _searchTemplate = "";
        private string _searchFilter = "";
        private bool _selectAllBasic;
        private bool _selectAllTemplate;
        private bool _selectAllFilter;

        /// <summary>
        /// Each setter refreshes only when SetProperty reports a change, which re-runs the filter
        /// predicate over every row. The null check covers assignments made before LoadData has
        /// created the views.
        /// </summary>
        public string SelectedViewTypeBasic { get => _selectedViewTypeBasic; set { if (SetProperty(ref _selectedViewTypeBasic, value)) FilteredViewBasic?.Refresh(); } }
        public string SelectedViewTypeTemplate { get => _selectedViewTypeTemplate; set { if (SetProperty(ref _selectedViewTypeTemplate, value)) FilteredViewTemplate?.Refresh(); } }
        public string SearchBasic { get => _searchBasic; set { if (SetProperty(ref _searchBasic, value)) FilteredViewBasic?.Refresh(); } }
        public string SearchTemplate { get => _searchTemplate; set { if (SetProperty(ref _searchTemplate, value)) FilteredViewTemplate?.Refresh(); } }
        public string SearchFilter { get => _searchFilter; set { if (SetProperty(ref _searchFilter, value)) FilteredParaFilters?.Refresh(); } }

        /// <summary>
        /// Applies only to rows visible through the filter at that moment: with search "lev", only
        /// matching rows are ticked. Rows hidden by the filter keep their previous IsSelected
        /// value.
        /// </summary>
        public bool SelectAllBasic { get => _selectAllBasic; set { if (SetProperty(ref _selectAllBasic, value)) { foreach (var i in FilteredViewBasic.Cast<ViewExtension>()) i.IsSelected = value; } } }
        public bool SelectAllTemplate { get => _selectAllTemplate; set { if (SetProperty(ref _selectAllTemplate, value)) { foreach (var i in FilteredViewTemplate.Cast<ViewExtension>()) i.IsSelected = value; } } }
        public bool SelectAllFilter { get => _selectAllFilter; set { if (SetProperty(ref _selectAllFilter, value)) { foreach (var i in FilteredParaFilters.Cast<ParaFilterElementExtension>()) i.IsSelected = value; } } }

        public ICommand DeleteBasicCommand { get; }
        public ICommand DeleteTemplateCommand { get; }
        public ICommand DeleteFilterCommand { get; }

        /// <summary>
        /// Everything loads synchronously in the constructor, so the lists and filtered views exist
        /// as soon as construction returns.
        /// </summary>
        public PureViewModel(UIDocument uiDocument) {
            _uiDoc = uiDocument;
            _doc = uiDocument.Document;

            DeleteBasicCommand = new FenbeVel.WPF.RelayCommand(DeleteBasicAction, null);
            DeleteTemplateCommand = new FenbeVel.WPF.RelayCommand(DeleteTemplateAction, null);
            DeleteFilterCommand = new FenbeVel.WPF.RelayCommand(DeleteFilterAction, null);

            LoadData();
        }

        private void LoadData()
        {
            // IsLoading is reset in finally, so an exception while collecting elements cannot
            // leave the flag set.
            IsLoading = true;
            try
            {
                // Basic Views
                var views = BasicViews(_doc);
                foreach (var v in views) ListViewBasic.Add(new ViewExtension(v));
                FilteredViewBasic = System.Windows.Data.CollectionViewSource.GetDefaultView(ListViewBasic);
                FilteredViewBasic.Filter = obj => FilterItem(obj, SearchBasic);

                // Templates
                var templates = AQViewUtils.CollectTemplates(_doc)
                    .OrderBy(x => x.Name)
                    .ToList();
                foreach (var v in templates) ListViewTemplate.Add(new ViewExtension(v));
                FilteredViewTemplate = System.Windows.Data.CollectionViewSource.GetDefaultView(ListViewTemplate);
                FilteredViewTemplate.Filter = obj => FilterItem(obj, SearchTemplate);

                // Filters
                var filters = AQCollectorUtils.Collect<ParameterFilterElement>(_doc).OrderBy(x => x.Name).ToList();
                foreach (var f in filters) ListParaFiltersElement.Add(new ParaFilterElementExtension(f));
                FilteredParaFilters = System.Windows.Data.CollectionViewSource.GetDefaultView(ListParaFiltersElement);
                FilteredParaFilters.Filter = obj => FilterItem(obj, SearchFilter);

                // View Types
                var types = ListViewBasic.Select(x => x.viewType.ToString()).Union(ListViewTemplate.Select(x => x.viewType.ToString())).Distinct().OrderBy(x => x).ToList();
                ViewTypes.Clear();
                foreach (var t in types) ViewTypes.Add(t);

                // These replace the search-only FilterItem predicates assigned above, so both view
                // lists filter on search text and view type. The parameter filter list keeps
                // FilterItem.
                FilteredViewBasic.Filter = FilterBasic;
                FilteredViewTemplate.Filter = FilterTemplate;
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>Standard views offered for deletion: not drafting, not legend, not the active view.</summary>
        internal static List<View> BasicViews(Document doc) =>
            AQCollectorUtils.AllViews(doc)
                .Where(x => x.ViewType != ViewType.DraftingView && x.ViewType != ViewType.Legend && x.Id != doc.ActiveView.Id)
                .OrderBy(x => x.Name)
                .ToList();

        /// <summary>
        /// A row passes only if every non-blank criterion matches. With SearchBasic "lev" and
        /// SelectedViewTypeBasic "Section", a FloorPlan named "Level 1" passes the case-insensitive
        /// name check but fails the type check. A blank search or type adds no constraint, and
        /// FilterTemplate applies the same rules with the template properties.
        /// </summary>
        private bool FilterBasic(object obj) {
            if (!(obj is ViewExtension view)) return false;
            if (!string.IsNullOrWhiteSpace(SearchBasic) && view.Name.IndexOf(SearchBasic, StringComparison.OrdinalIgnoreCase) < 0) return false;
            if (!string.IsNullOrWhiteSpace(SelectedViewTypeBasic)) {
                if (view.viewType.ToString() != SelectedViewTypeBasic) return false;
            }
            return true;
        }

        private bool FilterTemplate(object obj) {
            if (!(obj is ViewExtension view)) return false;
            if (!string.IsNullOrWhiteSpace(SearchTemplate) && view.Name.IndexOf(SearchTemplate, StringComparison.OrdinalIgnoreCase) < 0) return false;
            if (!string.IsNullOrWhiteSpace(SelectedViewTypeTemplate)) {
                if (view.viewType.ToString() != SelectedViewTypeTemplate) return false;
            }
            return true;
        }

        /// <summary>
        /// A blank search accepts any row. Otherwise views match on Name and parameter filters on
        /// NameFilter, case-insensitively, and any other object type is rejected.
        /// </summary>
        private bool FilterItem(object obj, string searchText) {
            if (string.IsNullOrWhiteSpace(searchText)) return true;
            if (obj is ViewExtension view) return view.Name.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0;
            if (obj is ParaFilterElementExtension filter) return filter.NameFilter.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0;
            return false;
        }

        #region Delete Actions

        private void DeleteBasicAction()
        {
            // Collects ticked rows from the whole list, not just the filtered view, so rows ticked
            // earlier and now hidden by a search are deleted too.
            var itemsToDelete = ListViewBasic.Where(x => x.IsSelected).Select(x => x.View.Id).ToList();

            if (!itemsToDelete.Any())
            {
                FenbeVel.WPF.AQMessageBox.ShowWarning("Vui lòng chọn ít nhất 1 View để xóa.");
                return;
            }
            if (!FenbeVel.WPF.AQMessageBox.ShowQuestion($"Xóa {itemsToDelete.Count} Standard View đã chọn?\n\nThao tác có thể được hoàn tác bằng Revit Undo.", "Xác nhận xóa"))
                return;

            // The deletion and the list update run in the same callback handed to RaiseRevit. Rows
            // are removed only after DeleteElements returns, and if it throws, the Dispatcher
            // block is not reached.
            RaiseRevit((uiapp) => {
                    DeleteElements(_doc, itemsToDelete, "Delete Standard Views");
                    // Dispatcher.Invoke moves the update onto the WPF UI thread, which owns the
                    // bound ObservableCollection and status text.
                    System.Windows.Application.Current.Dispatcher.Invoke(() => 
                    {
                        // The rows removed are those still ticked when this runs, rebuilt from
                        // IsSelected rather than taken from itemsToDelete. The counts shown come
                        // from this list.
                        var deleted = ListViewBasic.Where(x => x.IsSelected).ToList();
                        foreach (var item in deleted) ListViewBasic.Remove(item);
                        StatusText = $"Done: Deleted {deleted.Count} Standard Views.";
                        FenbeVel.WPF.AQMessageBox.ShowSuccess($"Đã xóa {deleted.Count} Standard Views.");
                    });
                });
        }

        /// <summary>
        /// Follows the same flow as the standard view deletion; only the list, messages and
        /// transaction name differ.
        /// </summary>
        private void DeleteTemplateAction()
        {
            var itemsToDelete = ListViewTemplate.Where(x => x.IsSelected).Select(x => x.View.Id).ToList();

            if (!itemsToDelete.Any())
            {
                FenbeVel.WPF.AQMessageBox.ShowWarning("Vui lòng chọn ít nhất 1 View Template để xóa.");
                return;
            }
            if (!FenbeVel.WPF.AQMessageBox.ShowQuestion($"Xóa {itemsToDelete.Count} View Template đã chọn?\n\nCác view đang dùng template có thể bị ảnh hưởng.", "Xác nhận xóa"))
                return;

            RaiseRevit((uiapp) => {
                    DeleteElements(_doc, itemsToDelete, "Delete View Templates");
                    System.Windows.Application.Current.Dispatcher.Invoke(() => 
                    {
                        var deleted = ListViewTemplate.Where(x => x.IsSelected).ToList();
                        foreach (var item in deleted) ListViewTemplate.Remove(item);
                        StatusText = $"Done: Deleted {deleted.Count} View Templates.";
                        FenbeVel.WPF.AQMessageBox.ShowSuccess($"Đã xóa {deleted.Count} View Templates.");
                    });
                });
        }

        private void DeleteFilterAction()
        {
            // Parameter filters are identified by ParaFiltersElement.Id instead of View.Id;
            // otherwise the flow matches the view deletions.
            var itemsToDelete = ListParaFiltersElement.Where(x => x.IsSelected).Select(x => x.ParaFiltersElement.Id).ToList();

            if (!itemsToDelete.Any())
            {
                FenbeVel.WPF.AQMessageBox.ShowWarning("Vui lòng chọn ít nhất 1 Parameter Filter để xóa.");
                return;
            }
            if (!FenbeVel.WPF.AQMessageBox.ShowQuestion($"Xóa {itemsToDelete.Count} Parameter Filter đã chọn khỏi project?", "Xác nhận xóa"))
                return;

            RaiseRevit((uiapp) => {
                    DeleteElements(_doc, itemsToDelete, "Delete Parameter Filters");
                    System.Windows.Application.Current.Dispatcher.Invoke(() => 
                    {
                        var deleted = ListParaFiltersElement.Where(x => x.IsSelected).ToList();
                        foreach (var item in deleted) ListParaFiltersElement.Remove(item);
                        StatusText = $"Done: Deleted {deleted.Count} Parameter Filters.";
                        FenbeVel.WPF.AQMessageBox.ShowSuccess($"Đã xóa {deleted.Count} Parameter Filters.");
                    });
                });
        }

        /// <summary>
        /// All ids go to a single Document.Delete call inside one transaction named by
        /// transactionName and run through AQTransactionUtils.Run. Revit also removes elements that
        /// depend on the deleted ones.
        /// </summary>
        internal static void DeleteElements(Document doc, List<ElementId> idsToDelete, string transactionName) {
            AQTransactionUtils.Run(doc, transactionName, () => doc.Delete(idsToDelete));
        }

        /// <summary>
        /// Dispose has no work to do; the class holds only references to the document and its
        /// lists.
        /// </summary>
        public void Dispose() { }

        #endregion
    }

    /// <summary>
    /// Row wrapper for a Revit View that copies Name and ViewType once at construction, so the
    /// filters and display read these snapshots. It adds a selectable IsSelected flag.
    /// </summary>
    public class ViewExtension : FenbeVel.WPF.ViewModelBase
    {
        private bool isSelected;
        /// <summary>
        /// Raises PropertyChanged on every assignment, even with an unchanged value, so ticks set
        /// by SelectAll reach the bound checkboxes.
        /// </summary>
        public bool IsSelected { get => isSelected; set { isSelected = value; OnPropertyChanged("IsSelected"); } }

        public View View { get; set; }
        public string Name { get; set; }
        public ViewType viewType { get; set; }

        /// <summary>
        /// The field is set directly, so construction raises no change notification.
        /// </summary>
        public ViewExtension(View v) {
            View = v;
            Name = v.Name;
            isSelected = false;
            viewType = v.ViewType;
        }
    }
}
