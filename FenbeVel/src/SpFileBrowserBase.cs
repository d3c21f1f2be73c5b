/*
 * Supplies a WPF view model for browsing a shared parameter file, filtering its definitions by
 * group and by name, and queuing additions and deletions that are written to the file on Apply. To
 * read a file, the code points Revit's SharedParametersFilename at that path inside a RaiseRevit
 * callback, opens it, and then puts the earlier path back. The parsed rows and group filters then
 * replace the bound collections on the UI dispatcher. Pending edits exist only as row Status
 * values: ApplyChangeSp adds "New" rows to the file, removes "Delete" rows by GUID, and then
 * reloads the file. Subclasses supply the document and the status check, and can hook in after
 * parsing, after loading and after applying.
 */
using FenbeVel.Lib;
using FenbeVel.WPF;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;


namespace FenbeVel
{
    // Abstract base class chứa phần duyệt / sửa file Shared Parameter dùng chung.
    // Subclass chỉ cần override SpDoc và CheckExisting().
    public abstract class SpFileBrowserBase : FenbeVel.WPF.RevitViewModelBase
    {
        /// <summary>
        /// The path last browsed, loaded or applied. When it is empty, Refresh, Cancel and Apply
        /// use Revit's active shared parameter file instead.
        /// </summary>
        private string _currentSpFilePath;
        /// <summary>
        /// Created on first use by ScheduleFilterRefresh and reused afterward.
        /// </summary>
        private DispatcherTimer _filterDebounce;
        private ObservableCollection<SharedParameterItemModel> _sharedParameterItems;
        private ICollectionView _filteredSharedParameters;
        private ObservableCollection<SpGroupFilterModel> _spGroupFilters;
        private string _spGroupSearchText;
        private string _spNameSearchText;
        /// <summary>
        /// OnSpGroupFilterCheckedChanged also writes this field directly, to resync the checkbox
        /// without pushing the selection to the rows.
        /// </summary>
        private bool _selectAllSp;
        /// <summary>
        /// Starts true, so the first change this setter acts on is to false, which unchecks every
        /// group filter.
        /// </summary>
        private bool _selectAllSpGroup = true;

        protected abstract Autodesk.Revit.DB.Document SpDoc { get; }

        // Trả về trạng thái của Shared Parameter trong Document theo tên và GUID.
        protected abstract string CheckExisting(string paramName, System.Guid guid);

        /// <summary>
        /// Receives the freshly parsed rows before they are passed to the dispatcher and bound.
        /// </summary>
        protected virtual void PostProcessParsedItems(ObservableCollection<SharedParameterItemModel> newItems) { }
        protected virtual void OnAfterSpFileLoaded() { }
        protected virtual void OnAfterApplyChangeSp() { }
        /// <summary>
        /// When true, select-all and the all-selected check skip rows whose CanApply is false; when
        /// false, every visible row counts.
        /// </summary>
        protected virtual bool SelectAllRequiresCanApply => true;

        // Kết quả apply Shared Parameter gần nhất.
        protected bool LastApplyHadFailures { get; private set; }

        protected string CurrentSpFilePath
        {
            get { return _currentSpFilePath; }
            set { _currentSpFilePath = value; }
        }

        /// <summary>
        /// Each call restarts a 180 ms timer, so typing a word produces one Refresh, 180 ms after
        /// the last keystroke. The tick stops the timer, so it fires once per burst of input.
        /// </summary>
        protected void ScheduleFilterRefresh()
        {
            if (_filterDebounce == null)
            {
                _filterDebounce = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromMilliseconds(180)
                };
                _filterDebounce.Tick += (s, e) =>
                {
                    _filterDebounce.Stop();
                    FilteredSharedParameters?.Refresh();
                };
            }
            _filterDebounce.Stop();
            _filterDebounce.Start();
        }

        // == Properties ==
        public ObservableCollection<SharedParameterItemModel> SharedParameterItems
        {
            get { return _sharedParameterItems; }
            set
            {
                _sharedParameterItems = value;
                OnPropertyChanged(nameof(SharedParameterItems));
                // Each collection has its own default view, so the filter predicate is attached
                // again whenever the collection is replaced.
                FilteredSharedParameters = CollectionViewSource.GetDefaultView(_sharedParameterItems);
                if (FilteredSharedParameters != null)
                {
                    FilteredSharedParameters.Filter = new System.Predicate<object>(FilterSharedParameters);
                }
            }
        }

        public ICollectionView FilteredSharedParameters
        {
            get { return _filteredSharedParameters; }
            set
            {
                _filteredSharedParameters = value;
                OnPropertyChanged(nameof(FilteredSharedParameters));
            }
        }

        public ObservableCollection<SpGroupFilterModel> SpGroupFilters
        {
            get { return _spGroupFilters; }
            set
            {
                _spGroupFilters = value;
                OnPropertyChanged(nameof(SpGroupFilters));
            }
        }

        public string SpGroupSearchText
        {
            get { return _spGroupSearchText; }
            set
            {
                // Only a real change schedules a refresh, so setting the same text again does
                // nothing.
                if (_spGroupSearchText != value)
                {
                    _spGroupSearchText = value;
                    OnPropertyChanged(nameof(SpGroupSearchText));
                    ScheduleFilterRefresh();
                }
            }
        }

        public string SpNameSearchText
        {
            get { return _spNameSearchText; }
            set
            {
                if (_spNameSearchText != value)
                {
                    _spNameSearchText = value;
                    OnPropertyChanged(nameof(SpNameSearchText));
                    ScheduleFilterRefresh();
                }
            }
        }

        public bool SelectAllSp
        {
            get { return _selectAllSp; }
            set
            {
                if (_selectAllSp != value)
                {
                    _selectAllSp = value;
                    OnPropertyChanged(nameof(SelectAllSp));
                    if (FilteredSharedParameters != null)
                    {
                        // Iterating the view reaches only rows that pass the current filter, so
                        // hidden rows keep their selection.
                        foreach (SharedParameterItemModel item in FilteredSharedParameters)
                        {
                            if (!SelectAllRequiresCanApply || item.CanApply)
                                item.IsSelected = value;
                        }
                    }
                }
            }
        }

        public bool SelectAllSpGroup
        {
            get { return _selectAllSpGroup; }
            set
            {
                if (_selectAllSpGroup != value)
                {
                    _selectAllSpGroup = value;
                    OnPropertyChanged(nameof(SelectAllSpGroup));
                    if (SpGroupFilters != null)
                    {
                        foreach (SpGroupFilterModel filter in SpGroupFilters)
                            filter.IsChecked = value;
                    }
                }
            }
        }

        public ICommand LoadActiveSpCommand { get; }
        public ICommand BrowseSpCommand { get; }
        public ICommand RefreshSpCommand { get; }
        public ICommand AddSharedParameterCommand { get; }
        public ICommand DeleteSharedParameterCommand { get; }
        public ICommand CancelChangeSpCommand { get; }
        public ICommand ApplyChangeSpCommand { get; }

        /// <summary>
        /// A fixed list of group names that does not depend on the groups in the loaded file.
        /// </summary>
        public List<string> AvailableGroups { get; } = new List<string>
        {
            "Text", "Data", "IdentityData", "Geometry", "Constraints", "Phasing", "Mechanical",
            "Electrical", "Plumbing", "StructuralAnalysis", "FireProtection", "Materials",
            "Graphics", "EnergyAnalysis", "GreenBuilding", "RebarSystemLayers", "General"
        };

        // == Constructor ==
        protected SpFileBrowserBase()
        {
            LoadActiveSpCommand = new RelayCommand(LoadActiveSp);
            BrowseSpCommand = new RelayCommand(BrowseSp);
            RefreshSpCommand = new RelayCommand(RefreshSp);
            AddSharedParameterCommand = new RelayCommand(AddSharedParameter);
            DeleteSharedParameterCommand = new RelayCommand(DeleteSharedParameter);
            CancelChangeSpCommand = new RelayCommand(CancelChangeSp);
            ApplyChangeSpCommand = new RelayCommand(ApplyChangeSp);

            // Setting the collection through the property creates the filtered view here, so it
            // exists before any file is loaded.
            SharedParameterItems = new ObservableCollection<SharedParameterItemModel>();
            SpGroupFilters = new ObservableCollection<SpGroupFilterModel>();
        }

        // == File Operation Methods ==
        protected virtual void LoadActiveSp()
        {
            // Reads the file Revit currently has set. A null DefinitionFile shows an error and
            // leaves the current rows and path untouched.
            RaiseRevit(app =>
            {
                DefinitionFile defFile = app.Application.OpenSharedParameterFile();
                if (defFile == null)
                {
                    AQMessageBox.ShowError(
                        "No active Shared Parameter file found. Please set one in Revit first, or browse for a .txt file.", null);
                    return;
                }

                // Storing the active path means later Refresh and Cancel calls reload this same
                // file directly.
                CurrentSpFilePath = app.Application.SharedParametersFilename;
                PopulateSharedParametersFromDefFile(defFile);
            });
        }

        protected virtual void BrowseSp()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "Text files (*.txt)|*.txt",
                Title = "Select Shared Parameter File"
            };

            // ShowDialog returns bool?, and both false and null mean the user cancelled, which
            // leaves everything unchanged.
            if (openFileDialog.ShowDialog() != true) return;

            // The path is stored before loading, so it stays set even when reading then fails.
            CurrentSpFilePath = openFileDialog.FileName;
            LoadSpFileFromPath(openFileDialog.FileName);
        }

        protected virtual void RefreshSp()
        {
            // Clearing both searches also schedules a filter refresh through their setters.
            SpGroupSearchText = string.Empty;
            SpNameSearchText = string.Empty;

            // Nếu đã có file thật đang dùng → reload trực tiếp, không đụng tới document.
            if (!string.IsNullOrEmpty(CurrentSpFilePath) && File.Exists(CurrentSpFilePath))
            {
                LoadSpFileFromPath(CurrentSpFilePath);
                return;
            }

            // Chưa có file (CurrentSpFilePath rỗng) → lấy thẳng từ Revit API.
            LoadActiveSp();
        }

        /// <summary>
        /// Lets a file be read without changing the user's Revit setting: the original path is
        /// captured before the switch and put back in finally on every outcome.
        /// </summary>
        protected void LoadSpFileFromPath(string path)
        {
            RaiseRevit(app =>
            {
                string originalPath = app.Application.SharedParametersFilename;

                try
                {
                    app.Application.SharedParametersFilename = path;
                    DefinitionFile defFile = app.Application.OpenSharedParameterFile();

                    if (defFile != null)
                        PopulateSharedParametersFromDefFile(defFile);
                    else
                        AQMessageBox.ShowError("Could not read the Shared Parameter file:\n" + path, null);
                }
                catch (Exception ex)
                {
                    AQMessageBox.ShowError("Could not read the Shared Parameter file:\n" + ex.Message, null);
                }
                finally
                {
                    // Errors while restoring the path are swallowed, so they cannot replace the
                    // read result or the error already shown.
                    try { app.Application.SharedParametersFilename = originalPath; } catch { }
                }
            });
        }

        // == Parse / Populate Methods ==
        protected void PopulateSharedParametersFromDefFile(DefinitionFile defFile)
        {
            // CheckExisting is passed through to set each row's status against the document,
            // together with the current SelectAllSp value.
            var (newItems, newFilters) = AQSharedParameterParser.ParseDefinitionFile(
                defFile, CheckExisting, SelectAllSp);

            PostProcessParsedItems(newItems);

            foreach (var filter in newFilters)
            {
                // Handlers are attached before the filters are bound, so group checkbox changes
                // refresh the view from the first click.
                filter.OnCheckedChanged += OnSpGroupFilterCheckedChanged;
            }

            // Invoke runs synchronously on the UI thread. Filters are assigned before items
            // because the items setter rebuilds the view, and the filter predicate reads
            // SpGroupFilters.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                SpGroupFilters = newFilters;
                SharedParameterItems = newItems;
                OnAfterSpFileLoaded();
            });
        }

        // == Tab-specific CRUD methods ==
        protected virtual void AddSharedParameter()
        {
            // New rows take the group of the first loaded filter, or "Data" when no file is
            // loaded.
            string defaultGroup = SpGroupFilters?.FirstOrDefault()?.GroupName ?? "Data";
            var newItem = new SharedParameterItemModel()
            {
                ParameterName = "New Parameter",
                DataType = "Text",
                SpFileGroup = defaultGroup,
                Status = "New",
                IsSelected = false,
                CanApply = true
            };
            // The row is placed at the head of the collection, and its "New" status marks it for
            // the next Apply.
            SharedParameterItems.Insert(0, newItem);

            // The hint appears only when there is neither a loaded path nor an active Revit file,
            // because Apply needs one of them.
            if (string.IsNullOrEmpty(CurrentSpFilePath))
            {
                string activeSpFile = SpDoc?.Application?.SharedParametersFilename;
                if (string.IsNullOrEmpty(activeSpFile))
                {
                    StatusText = "Row added. Note: Load a SP file before clicking 'Apply File Changes'.";
                }
            }
        }

        protected virtual void DeleteSharedParameter()
        {
            if (FilteredSharedParameters == null || FilteredSharedParameters.IsEmpty) return;
            // Only selected rows that are visible through the current filter are affected.
            var selectedItems = FilteredSharedParameters.Cast<SharedParameterItemModel>()
                .Where(i => i.IsSelected)
                .ToList();
            if (selectedItems.Count == 0) return;

            foreach (var item in selectedItems)
            {
                // Rows that have not been saved are simply removed. Rows from the file are marked
                // "Delete" and made non-applicable until Apply or Cancel.
                if (item.Status == "New")
                {
                    SharedParameterItems.Remove(item);
                }
                else
                {
                    item.Status = "Delete";
                    item.CanApply = false;
                }
            }
        }

        protected virtual void CancelChangeSp()
        {
            // Comparing with true turns a null collection into no pending changes.
            bool hasPendingChanges = SharedParameterItems?.Any(
                i => i.Status == "New" || i.Status == "Delete") == true;
            if (!hasPendingChanges) return;

            // When a file can be read, reloading it discards every pending mark at once; the
            // loaded path is tried before Revit's active file.
            if (!string.IsNullOrEmpty(CurrentSpFilePath) && File.Exists(CurrentSpFilePath))
            {
                LoadSpFileFromPath(CurrentSpFilePath);
                return;
            }

            string activeSpFile = SpDoc?.Application?.SharedParametersFilename;
            if (!string.IsNullOrEmpty(activeSpFile) && File.Exists(activeSpFile))
            {
                LoadActiveSp();
                return;
            }

            // With no file to reload, the marks are undone in memory: deleted rows return to
            // "Ready to Add" with CanApply restored, and new rows are removed. ToList takes a
            // snapshot so the collection can change inside the loop.
            foreach (var item in SharedParameterItems.Where(i => i.Status == "Delete").ToList())
            {
                item.Status = "Ready to Add";
                item.CanApply = true;
            }

            foreach (var item in SharedParameterItems.Where(i => i.Status == "New").ToList())
            {
                SharedParameterItems.Remove(item);
            }

            StatusText = "Cancelled pending Shared Parameter file changes.";
        }

        protected virtual void ApplyChangeSp()
        {
            if (SharedParameterItems == null) return;

            // Reset first, so any early return below reports no failures.
            LastApplyHadFailures = false;

            var toDelete = SharedParameterItems.Where(i => i.Status == "Delete").ToList();
            var toAdd = SharedParameterItems.Where(i => i.Status == "New").ToList();

            if (toDelete.Count == 0 && toAdd.Count == 0) return;

            // The loaded path takes precedence over Revit's active file.
            string spFile = !string.IsNullOrEmpty(CurrentSpFilePath)
                ? CurrentSpFilePath
                : SpDoc?.Application?.SharedParametersFilename;
            if (string.IsNullOrEmpty(spFile) || !File.Exists(spFile))
            {
                AQMessageBox.ShowError("Invalid Shared Parameter file path.", null);
                return;
            }

            // Blank or whitespace-only names stop the apply before anything is written.
            if (toAdd.Where(i => string.IsNullOrWhiteSpace(i.ParameterName)).ToList().Count > 0)
            {
                AQMessageBox.ShowError("Cannot apply changes. New shared parameters must have a name.", null);
                return;
            }

            // Names are compared after trimming and ignoring case, so "Width" and " width "
            // collide. Clashes with names already in the file are checked later, row by row.
            var duplicateNewNames = toAdd
                .GroupBy(i => i.ParameterName.Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();
            if (duplicateNewNames.Count > 0)
            {
                AQMessageBox.ShowError(
                    "Cannot apply changes. Duplicate new parameter name(s):\n" + string.Join("\n", duplicateNewNames),
                    null);
                return;
            }

            IsLoading = true;
            StatusText = "Applying changes to Shared Parameter file...";

            // All file edits run inside one RaiseRevit callback, in this order: deletions, then
            // additions, then a reload.
            RaiseRevit(app =>
            {
                int deletedCount = 0;
                int addedCount = 0;
                List<string> failedAdds = new List<string>();

                if (toDelete.Count > 0)
                {
                    try
                    {
                        // deletedCount takes the full count only if the call returns. An exception
                        // clears the busy flag and ends the callback, so no additions or reload
                        // happen.
                        AQSharedParameterUtils.DeleteDefinitions(spFile, toDelete.Select(x => x.Guid));
                        deletedCount = toDelete.Count;
                    }
                    catch (Exception ex)
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            IsLoading = false;
                            AQMessageBox.ShowError("Failed to delete parameters: " + ex.Message, null);
                        });
                        return;
                    }
                }

                if (toAdd.Count > 0)
                {
                    // The active file is switched to spFile for writing; the inner finally
                    // restores it before an exception can reach the outer catch.
                    string originalSpFile = app.Application.SharedParametersFilename;
                    try
                    {
                        app.Application.SharedParametersFilename = spFile;
                        try
                        {
                            DefinitionFile defFile = app.Application.OpenSharedParameterFile();
                            if (defFile == null)
                            {
                                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                {
                                    IsLoading = false;
                                    AQMessageBox.ShowError("Could not open the Shared Parameter file for writing.", null);
                                });
                                return;
                            }

                            // Names from every group are collected without regard to case, so a
                            // new name matching any existing definition in any group is reported
                            // instead of added.
                            HashSet<string> existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            foreach (DefinitionGroup group in defFile.Groups)
                            {
                                foreach (Definition definition in group.Definitions)
                                    existingNames.Add(definition.Name);
                            }

                            foreach (var item in toAdd)
                            {
                                // Trimmed the same way as in the duplicate check above.
                                string name = item.ParameterName.Trim();
                                if (existingNames.Contains(name))
                                {
                                    failedAdds.Add(name + ": already exists");
                                    continue;
                                }

                                ExternalDefinition newDef = AQSharedParameterUtils.AddDefinitionToGroup(
                                    defFile, item.SpFileGroup ?? "Data", name, item.DataType ?? "Text");
                                if (newDef != null)
                                {
                                    // Each added name joins the set, so later rows in the same
                                    // batch are checked against it.
                                    existingNames.Add(name);
                                    addedCount++;
                                }
                                else
                                {
                                    // A null result is recorded as a failure, and the loop
                                    // continues with the next row.
                                    failedAdds.Add(name + ": Revit API rejected the definition");
                                }
                            }
                        }
                        finally
                        {
                            try { app.Application.SharedParametersFilename = originalSpFile; } catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            IsLoading = false;
                            AQMessageBox.ShowError("Failed to add parameter: " + ex.Message, null);
                        });
                        return;
                    }
                }

                // The reload runs even when some additions failed. CurrentSpFilePath is set to
                // spFile, so later refreshes read the file just edited. A null reload leaves the
                // current rows bound.
                DefinitionFile refreshedDef = null;
                string originalPathForRefresh = app.Application.SharedParametersFilename;
                try
                {
                    CurrentSpFilePath = spFile;
                    app.Application.SharedParametersFilename = spFile;
                    refreshedDef = app.Application.OpenSharedParameterFile();
                }
                finally
                {
                    try { app.Application.SharedParametersFilename = originalPathForRefresh; } catch { }
                }

                if (refreshedDef != null)
                    PopulateSharedParametersFromDefFile(refreshedDef);

                // LastApplyHadFailures is set only here, after the reload, and
                // OnAfterApplyChangeSp runs last in both branches.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    IsLoading = false;
                    if (failedAdds.Count > 0)
                    {
                        LastApplyHadFailures = true;
                        StatusText = $"Applied with issues: deleted {deletedCount}, added {addedCount}, failed {failedAdds.Count}.";
                        AQMessageBox.ShowWarning(
                            "Some shared parameters could not be added:\n" + string.Join("\n", failedAdds),
                            null);
                    }
                    else
                    {
                        StatusText = $"Done: deleted {deletedCount}, added {addedCount} Shared Parameter definition(s).";
                    }
                    OnAfterApplyChangeSp();
                });
            });
        }
        // == Filter Logic ==
        protected virtual bool FilterSharedParameters(object obj)
        {
            SharedParameterItemModel item = obj as SharedParameterItemModel;
            // Objects that are not rows are always shown.
            if (item == null) return true;

            // A row is hidden when the group filter with its exact group name is unchecked; a row
            // whose group has no filter entry passes this test.
            if (SpGroupFilters != null
                && SpGroupFilters.FirstOrDefault(f => f.GroupName == item.SpFileGroup) is SpGroupFilterModel matchedGroupFilter
                && !matchedGroupFilter.IsChecked)
            {
                return false;
            }

            // Both searches are case-insensitive substring matches and both must pass, so group
            // text "dat" keeps rows in "Data". During an active search, a row with an empty group
            // or name is hidden.
            if (!string.IsNullOrWhiteSpace(SpGroupSearchText))
            {
                if (string.IsNullOrEmpty(item.SpFileGroup) ||
                    item.SpFileGroup.IndexOf(SpGroupSearchText, StringComparison.OrdinalIgnoreCase) < 0)
                    return false;
            }

            if (!string.IsNullOrWhiteSpace(SpNameSearchText))
            {
                if (string.IsNullOrEmpty(item.ParameterName) ||
                    item.ParameterName.IndexOf(SpNameSearchText, StringComparison.OrdinalIgnoreCase) < 0)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// After refreshing the view, checks whether every visible eligible row is selected and
        /// writes _selectAllSp directly, skipping the setter so the rows are not reselected. When
        /// there are no eligible visible rows, the checkbox keeps its current state.
        /// </summary>
        protected virtual void OnSpGroupFilterCheckedChanged(object sender, System.EventArgs e)
        {
            FilteredSharedParameters?.Refresh();

            if (FilteredSharedParameters == null)
                return;

            bool allSelected = true;
            bool hasVisibleItems = false;

            foreach (SharedParameterItemModel item in FilteredSharedParameters)
            {
                if (!SelectAllRequiresCanApply || item.CanApply)
                {
                    hasVisibleItems = true;
                    if (!item.IsSelected)
                    {
                        allSelected = false;
                        // One unselected eligible row is enough to decide the result, so the scan
                        // stops there.
                        break;
                    }
                }
            }

            if (hasVisibleItems && _selectAllSp != allSelected)
            {
                _selectAllSp = allSelected;
                OnPropertyChanged(nameof(SelectAllSp));
            }
        }

    }
}
