/*
 * View model for the revision-cloud table: it collects every RevisionCloud in the document into
 * row wrappers, shows them through a filtered collection view, and runs sync, select and delete on
 * the checked rows. Document reads and writes are passed to RaiseRevit, and results reach the
 * bound collection and status text through the WPF dispatcher. Search text, the chosen column and
 * the two show-in toggles each refresh the filter when set. Sync writes Mark and Comments back in
 * one transaction and accepts them as the rows' new originals, while Clear Changes restores the
 * originals of modified fields only.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeVel.WPF;
using WinApp = System.Windows.Application;

namespace FenbeVel
{
    public class RevisionCloudModel : RevitViewModelBase, IDisposable
    {
        public Document Doc { get; }
        public UIDocument UiDoc { get; }

        public ObservableCollection<RevisionCloudExtension> RevisionCloudExtensions { get; set; } = new ObservableCollection<RevisionCloudExtension>();
        /// <summary>
        /// Default view of RevisionCloudExtensions with FilterClouds attached; it stays null until
        /// the first load has filled the collection.
        /// </summary>
        public ICollectionView FilteredClouds { get; private set; }

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                // Each change re-runs FilterClouds over every row.
                FilteredClouds?.Refresh();
            }
        }

        /// <summary>
        /// Entries must match the strings FilterClouds switches on; while a search is active, an
        /// unmatched column matches no rows.
        /// </summary>
        public ObservableCollection<string> FilterCriteria { get; } = new ObservableCollection<string>();

        private string _selectedFilterColumn;
        public string SelectedFilterColumn
        {
            get => _selectedFilterColumn;
            set
            {
                _selectedFilterColumn = value;
                OnPropertyChanged(nameof(SelectedFilterColumn));
                // Null-conditional because InitializeFilterCriteria sets the column before the
                // first load has created the view.
                FilteredClouds?.Refresh();
            }
        }

        private void InitializeFilterCriteria()
        {
            FilterCriteria.Add("All Fields");
            FilterCriteria.Add("Sequence");
            FilterCriteria.Add("Revision No.");
            FilterCriteria.Add("Description");
            FilterCriteria.Add("View");
            FilterCriteria.Add("Sheet");
            FilterCriteria.Add("Mark");
            FilterCriteria.Add("Comments");
            SelectedFilterColumn = "All Fields";
        }

        private bool _isAllSelected;
        public bool IsAllSelected 
        { 
            get => _isAllSelected; 
            set 
            { 
                _isAllSelected = value; 
                OnPropertyChanged(nameof(IsAllSelected));
                // Checks or unchecks every loaded row, including rows the filter currently hides,
                // so sync and delete act on them too.
                foreach (var item in RevisionCloudExtensions)
                {
                    item.IsSelected = value;
                }
            }
        }
        
        private bool _showInViews = true;
        public bool ShowInViews
        {
            get => _showInViews;
            set
            {
                _showInViews = value;
                OnPropertyChanged(nameof(ShowInViews));
                FilteredClouds?.Refresh();
            }
        }

        private bool _showInSheets = true;
        public bool ShowInSheets
        {
            get => _showInSheets;
            set
            {
                _showInSheets = value;
                OnPropertyChanged(nameof(ShowInSheets));
                FilteredClouds?.Refresh();
            }
        }

        public ICommand SyncCommand { get; }
        public ICommand SelectInRevitCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand ClearChangesCommand { get; }

        public RevisionCloudModel(UIDocument uiDoc)
        {
            Doc = uiDoc.Document;
            UiDoc = uiDoc;
            // Criteria come first, so the column is already "All Fields" when the filter is
            // attached during the load.
            InitializeFilterCriteria();
            LoadClouds();

            // RefreshCommand reruns LoadClouds and replaces all rows with fresh ones, which drops
            // unsaved edits and checks.
            SyncCommand = new RelayCommand(SyncClouds);
            SelectInRevitCommand = new RelayCommand(SelectClouds);
            DeleteCommand = new RelayCommand(DeleteClouds);
            RefreshCommand = new RelayCommand(LoadClouds);
            ClearChangesCommand = new RelayCommand(ClearChangesAction);
        }

        public void LoadClouds()
        {
            RaiseRevit((app) =>
            {
                // Rows are built into a temporary list and handed to the bound collection only
                // once all of them are read.
                var collector = new FilteredElementCollector(Doc).OfClass(typeof(RevisionCloud));
                var allClouds = collector.Cast<RevisionCloud>().ToList();
                
                var tempExtensions = new List<RevisionCloudExtension>();
                foreach (var rc in allClouds)
                {
                    tempExtensions.Add(new RevisionCloudExtension(rc, Doc));
                }

                // Dispatcher.Invoke runs the collection swap on the WPF UI thread, which owns the
                // collection and its view.
                WinApp.Current.Dispatcher.Invoke(() =>
                {
                    RevisionCloudExtensions.Clear();
                    foreach(var ext in tempExtensions)
                    {
                        RevisionCloudExtensions.Add(ext);
                    }
                    
                    // The view is created once; later reloads clear and refill the same
                    // collection, so the filter and its settings stay attached.
                    if (FilteredClouds == null)
                    {
                        FilteredClouds = System.Windows.Data.CollectionViewSource.GetDefaultView(RevisionCloudExtensions);
                        FilteredClouds.Filter = FilterClouds;
                        OnPropertyChanged(nameof(FilteredClouds));
                    }
                    
                    // The UI-thread step ends the load by clearing the status text and IsLoading.
                    StatusText = "";
                    IsLoading = false;
                });
            });
        }

        private bool FilterClouds(object item)
        {
            if (item is not RevisionCloudExtension rc) return false;

            // Placement comes from the "<None>" markers set by RevisionCloudExtension; a cloud
            // with both markers is neither kind and passes both toggles.
            bool isOnSheet = rc.ViewName == "<None>" && rc.SheetName != "<None>";
            bool isInView = rc.ViewName != "<None>";

            if (!ShowInSheets && isOnSheet) return false;
            if (!ShowInViews && isInView) return false;

            // A blank or whitespace search shows every row that passed the toggles.
            if (string.IsNullOrWhiteSpace(SearchText)) return true;

            // Both sides are lower-cased invariantly, so "rev" matches "Rev A" in the chosen
            // field; a null field never matches.
            string search = SearchText.ToLowerInvariant();
            bool contains = false;

            // All Fields ORs every column, so one hit in any field keeps the row; a null or empty
            // column behaves the same.
            if (SelectedFilterColumn == "All Fields" || string.IsNullOrEmpty(SelectedFilterColumn))
            {
                contains |= rc.Sequence?.ToLowerInvariant().Contains(search) == true;
                contains |= rc.Name?.ToLowerInvariant().Contains(search) == true;
                contains |= rc.Description?.ToLowerInvariant().Contains(search) == true;
                contains |= rc.ViewName?.ToLowerInvariant().Contains(search) == true;
                contains |= rc.SheetName?.ToLowerInvariant().Contains(search) == true;
                contains |= rc.Mark?.ToLowerInvariant().Contains(search) == true;
                contains |= rc.Comments?.ToLowerInvariant().Contains(search) == true;
            }
            else
            {
                switch (SelectedFilterColumn)
                {
                    case "Sequence": contains = rc.Sequence?.ToLowerInvariant().Contains(search) == true; break;
                    case "Revision No.": contains = rc.Name?.ToLowerInvariant().Contains(search) == true; break;
                    case "Description": contains = rc.Description?.ToLowerInvariant().Contains(search) == true; break;
                    case "View": contains = rc.ViewName?.ToLowerInvariant().Contains(search) == true; break;
                    case "Sheet": contains = rc.SheetName?.ToLowerInvariant().Contains(search) == true; break;
                    case "Mark": contains = rc.Mark?.ToLowerInvariant().Contains(search) == true; break;
                    case "Comments": contains = rc.Comments?.ToLowerInvariant().Contains(search) == true; break;
                }
            }

            return contains;
        }

        private void SyncClouds()
        {
            // Rows are captured before RaiseRevit is called, and every checked row is written,
            // whether or not it was edited.
            var selectedItems = RevisionCloudExtensions.Where(x => x.IsSelected).ToList();
            // With no checked rows nothing changes and no status is shown.
            if (selectedItems.Count == 0) return;

            IsLoading = true;
            StatusText = "Syncing Revision Clouds...";

            RaiseRevit((app) =>
            {
                WriteClouds(Doc, selectedItems);

                WinApp.Current.Dispatcher.Invoke(() =>
                {
                    StatusText = $"Done: Synced {selectedItems.Count} Revision Cloud(s)!";
                    IsLoading = false;
                });
            });
        }

        /// <summary>
        /// Writes each row's Mark and Comments to its cloud in one transaction, so a sync is one
        /// undo step; a null value is written as an empty string, and a missing or read-only
        /// parameter is skipped.
        /// </summary>
        internal static void WriteClouds(Document doc, List<RevisionCloudExtension> selectedItems)
        {
            using (Transaction t = new Transaction(doc, "Sync Revision Clouds"))
            {
                t.Start();
                foreach (var item in selectedItems)
                {
                    var markParam = item.RevisionCloud.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                    if (markParam != null && !markParam.IsReadOnly)
                    {
                        markParam.Set(item.Mark ?? "");
                    }
                    
                    var commentsParam = item.RevisionCloud.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    if (commentsParam != null && !commentsParam.IsReadOnly)
                    {
                        commentsParam.Set(item.Comments ?? "");
                    }
                }
                // If any Set throws, Commit and AcceptChanges are not reached, so the rows keep
                // their modified flags.
                t.Commit();
            }
            // The written values become the rows' originals, so the rows no longer show as
            // modified and Clear Changes does not bring back the replaced values.
            foreach (var item in selectedItems) item.AcceptChanges();
        }

        private void SelectClouds()
        {
            var selectedItems = RevisionCloudExtensions.Where(x => x.IsSelected).ToList();

            RaiseRevit((app) =>
            {
                if (selectedItems.Count > 0)
                {
                    List<ElementId> ids = selectedItems.Select(x => x.RevisionCloud.Id).ToList();
                    
                    // Only the first checked row's owner view is considered for switching the
                    // active view; clouds in other views are still selected.
                    var ownerViewId = selectedItems.First().RevisionCloud.OwnerViewId;
                    if (ownerViewId != ElementId.InvalidElementId)
                    {
                        View view = Doc.GetElement(ownerViewId) as View;
                        // The view is activated only when CanBePrinted is true and it is not
                        // already the active view.
                        if (view != null && view.CanBePrinted && UiDoc.ActiveView.Id != view.Id)
                        {
                            UiDoc.ActiveView = view;
                        }
                    }

                    UiDoc.Selection.SetElementIds(ids);
                    UiDoc.ShowElements(ids);
                }
                else
                {
                    // With nothing checked, the Revit selection is cleared instead.
                    UiDoc.Selection.SetElementIds(new List<ElementId>());
                }
            });
        }

        private void DeleteClouds()
        {
            var selectedItems = RevisionCloudExtensions.Where(x => x.IsSelected).ToList();
            if (selectedItems.Count == 0) return;

            // Confirmation question showing the count; a declined prompt returns before any state
            // changes.
            var confirm = AQMessageBox.ShowQuestion(
                $"Xóa {selectedItems.Count} Revision Cloud đã chọn?\n\nThao tác có thể được hoàn tác bằng Revit Undo.",
                "Xác nhận xóa");

            if (!confirm) return;

            IsLoading = true;
            StatusText = "Deleting Revision Clouds...";

            // Deletion, the status update and the follow-up reload all run inside this one
            // callback, in that order.
            RaiseRevit((app) =>
            {
                using (Transaction t = new Transaction(Doc, "Delete Revision Clouds"))
                {
                    t.Start();
                    // All checked clouds are deleted in one call within one transaction.
                    var idsToDelete = selectedItems.Select(x => x.RevisionCloud.Id).ToList();
                    Doc.Delete(idsToDelete);
                    t.Commit();
                }

                WinApp.Current.Dispatcher.Invoke(() =>
                {
                    StatusText = $"Done: Deleted {selectedItems.Count} Revision Cloud(s)!";
                    IsLoading = false;
                });

                // Reload the table automatically
                LoadClouds();
            });
        }

        private void ClearChangesAction()
        {
            foreach (var item in RevisionCloudExtensions)
            {
                // Only modified fields are restored; the setter then sees the original value and
                // clears the flag.
                if (item.IsMarkModified)
                {
                    item.Mark = item.OriginalMark;
                }
                if (item.IsCommentsModified)
                {
                    item.Comments = item.OriginalComments;
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
