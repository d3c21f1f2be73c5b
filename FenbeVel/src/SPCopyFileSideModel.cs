/*
 * Backs one side of a shared-parameter file comparison. It loads a file through SPCopyFileEngine
 * into sorted rows and group models, lets the user stage additions and deletions as statuses, and
 * writes them back through the engine after a confirmation dialog. The Rows and Groups setters
 * hook change events, so edits to either collection refresh the summary, notify the owner through
 * the two callbacks and schedule a debounced refresh of the filtered view. FilterRow combines
 * group ticks, two text searches and a status filter, and CompareWith labels each settled row by
 * matching it against another side's rows.
 */
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using FenbeVel.WPF;
using FenbeVel.WPF.BeldaTra;

namespace FenbeVel
{
    /// <summary>
    /// Sub-ViewModel for one side (Input/Comparison) of the SP Copy File tool.
    /// Handles loading, editing, groups management, and searching/filtering.
    /// </summary>
    public sealed class SPCopyFileSideModel : StatusViewModelBase, IDisposable
    {
        // External callbacks
        private readonly Action _countsChanged;
        /// <summary>
        /// Invoked after a load or a staged add or delete, when this side's rows may no longer
        /// match what the last comparison saw.
        /// </summary>
        private readonly Action _compareChanged;

        // Debouncer for rapid filtering (e.g., typing)
        private readonly DispatcherTimer _filterDebounce;
        /// <summary>
        /// Set while SelectAllRows pushes its value into the rows, so a nested set of SelectAllRows
        /// during that loop returns early instead of looping over the rows again.
        /// </summary>
        private bool _updatingSelection;
        private bool _isDisposed;

        // -----------------------------------------------------------------
        // HEADER PROPERTIES
        // -----------------------------------------------------------------
        public string Title { get; }
        /// <summary>
        /// Choices offered for a row's DataType; AddParameter gives new rows "TEXT" from this list.
        /// </summary>
        public IReadOnlyList<string> AvailableDataTypes { get; } = new[]
        {
            "TEXT",
            "NUMBER",
            "INTEGER",
            "LENGTH",
            "AREA",
            "VOLUME",
            "YESNO",
            "URL",
            "MATERIAL",
            "ANGLE"
        };

        private string _filePath;
        public string FilePath
        {
            get => _filePath;
            set { if (_filePath != value) { _filePath = value; OnPropertyChanged(nameof(FilePath)); } }
        }

        // -----------------------------------------------------------------
        // ROWS & DATA
        // -----------------------------------------------------------------
        private ObservableCollection<SPCopyFileRow> _rows;
        public ObservableCollection<SPCopyFileRow> Rows
        {
            get => _rows;
            // The old collection is detached first so its CollectionChanged and row events stop
            // reaching this model, then RebuildView rebinds FilteredRows to the new collection.
            set
            {
                DetachRows(_rows);
                _rows = value;
                AttachRows(_rows);
                OnPropertyChanged(nameof(Rows));
                RebuildView();
            }
        }

        private ICollectionView _filteredRows;
        public ICollectionView FilteredRows
        {
            get => _filteredRows;
            set { _filteredRows = value; OnPropertyChanged(nameof(FilteredRows)); }
        }

        // Groups
        private ObservableCollection<SPCopyFileGroupModel> _groups;
        public ObservableCollection<SPCopyFileGroupModel> Groups
        {
            get => _groups;
            // TargetGroups is computed from Groups, so it is announced together with Groups.
            set
            {
                DetachGroups(_groups);
                _groups = value;
                AttachGroups(_groups);
                OnPropertyChanged(nameof(Groups));
                OnPropertyChanged(nameof(TargetGroups));
            }
        }
        /// <summary>
        /// Names of groups not marked for delete, sorted case-insensitively; e.g. groups "walls",
        /// "Doors" (Delete) and "Areas" give "Areas", "walls".
        /// </summary>
        public IEnumerable<string> TargetGroups =>
            Groups?.Where(g => !g.IsDelete).Select(g => g.GroupName).OrderBy(x => x, StringComparer.OrdinalIgnoreCase) ?? Enumerable.Empty<string>();

        private string _selectedTargetGroup;
        public string SelectedTargetGroup
        {
            get => _selectedTargetGroup;
            set { if (_selectedTargetGroup != value) { _selectedTargetGroup = value; OnPropertyChanged(nameof(SelectedTargetGroup)); } }
        }

        // -----------------------------------------------------------------
        // SEARCH & FILTER
        // -----------------------------------------------------------------
        private string _nameSearchText;
        public string NameSearchText
        {
            get => _nameSearchText;
            // Each change restarts the debounce timer, so typing several characters in quick
            // succession causes one refresh after the last one.
            set { if (_nameSearchText != value) { _nameSearchText = value; OnPropertyChanged(nameof(NameSearchText)); ScheduleRefresh(); } }
        }

        private string _groupSearchText;
        public string GroupSearchText
        {
            get => _groupSearchText;
            set { if (_groupSearchText != value) { _groupSearchText = value; OnPropertyChanged(nameof(GroupSearchText)); ScheduleRefresh(); } }
        }

        /// <summary>
        /// "All", or an empty value, turns the status test in FilterRow off.
        /// </summary>
        private string _statusFilter = "All";
        public string StatusFilter
        {
            get => _statusFilter;
            set { if (_statusFilter != value) { _statusFilter = value; OnPropertyChanged(nameof(StatusFilter)); ScheduleRefresh(); } }
        }

        // -----------------------------------------------------------------
        // SELECTION & ACTIONS
        // -----------------------------------------------------------------
        private bool _selectAllRows;
        public bool SelectAllRows
        {
            get => _selectAllRows;
            set
            {
                if (_selectAllRows == value) return;
                _selectAllRows = value;
                OnPropertyChanged(nameof(SelectAllRows));
                // Only rows currently passing the filter are changed; rows hidden by the search
                // keep their own selection.
                if (_updatingSelection || FilteredRows == null) return;
                _updatingSelection = true;
                try { foreach (SPCopyFileRow r in FilteredRows) r.IsSelected = value; }
                finally { _updatingSelection = false; }
                _countsChanged?.Invoke();
            }
        }

        private bool _deleteParametersInGroups;
        public bool DeleteParametersInGroups
        {
            get => _deleteParametersInGroups;
            set { if (_deleteParametersInGroups != value) { _deleteParametersInGroups = value; OnPropertyChanged(nameof(DeleteParametersInGroups)); } }
        }

        // -----------------------------------------------------------------
        // COMMANDS
        // -----------------------------------------------------------------
        public ICommand BrowseCommand { get; }
        public ICommand ReloadCommand { get; }
        public ICommand AddParameterCommand { get; }
        public ICommand DeleteParameterCommand { get; }
        public ICommand AddGroupCommand { get; }
        public ICommand DeleteGroupCommand { get; }
        public ICommand ApplyChangesCommand { get; }
        public ICommand CancelChangesCommand { get; }

        // Summary text
        public string SummaryText
        {
            get
            {
                // Pending means staged but not yet written, e.g. 10 rows with one "New" and one
                // "Delete" row give "10 SP, 3 groups, 2 pending" when there are 3 groups.
                int pending = Rows?.Count(r => r.IsNew || r.IsDelete || r.Status == "Copied Pending") ?? 0;
                return $"{Rows?.Count ?? 0} SP, {Groups?.Count ?? 0} groups, {pending} pending";
            }
        }

        // -----------------------------------------------------------------
        // CONSTRUCTOR
        // -----------------------------------------------------------------
        public SPCopyFileSideModel(string title, string savedPath, Action countsChanged, Action compareChanged)
        {
            Title = title;
            FilePath = savedPath;
            _countsChanged = countsChanged;
            _compareChanged = compareChanged;

            // The timer must exist before Rows is assigned below, because the Rows setter reaches
            // ScheduleRefresh through RebuildView; Background priority lets input handling run
            // ahead of the refresh.
            _filterDebounce = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(180)
            };
            // Stopping inside Tick makes the timer one-shot: the view refreshes once, 180 ms after
            // the last ScheduleRefresh call.
            _filterDebounce.Tick += (_, _) => { _filterDebounce.Stop(); FilteredRows?.Refresh(); };

            BrowseCommand = new RelayCommand(Browse);
            ReloadCommand = new RelayCommand(Reload);
            AddParameterCommand = new RelayCommand(AddParameter);
            DeleteParameterCommand = new RelayCommand(DeleteSelectedParameters);
            AddGroupCommand = new RelayCommand(AddGroup);
            DeleteGroupCommand = new RelayCommand(DeleteSelectedGroups);
            ApplyChangesCommand = new RelayCommand(ApplyChanges);
            // Cancel rereads the file from disk, which replaces Rows and Groups and so discards
            // every staged status.
            CancelChangesCommand = new RelayCommand(Reload);

            Rows = new ObservableCollection<SPCopyFileRow>();
            Groups = new ObservableCollection<SPCopyFileGroupModel>();

            RebuildView();
        }

        // -----------------------------------------------------------------
        // LOAD & FILE OPS
        // -----------------------------------------------------------------
        public void TryLoadSavedPath()
        {
            // Unlike Reload, a missing or blank path is ignored without a warning.
            if (!string.IsNullOrWhiteSpace(FilePath) && File.Exists(FilePath))
                Load(FilePath);
        }

        private void Browse()
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Shared Parameter files (*.txt)|*.txt|Text files (*.txt)|*.txt",
                Title = "Select " + Title
            };
            if (dlg.ShowDialog() == true)
                Load(dlg.FileName);
        }

        private void Reload()
        {
            if (string.IsNullOrWhiteSpace(FilePath) || !File.Exists(FilePath))
            {
                AQMessageBox.ShowWarning("Load a valid file for " + Title + " first.", "SP Copy File");
                return;
            }
            Load(FilePath);
            _compareChanged?.Invoke();
        }

        private void Load(string filePath)
        {
            try
            {
                // FilePath, Rows and Groups are replaced only after the engine returns, so a file
                // that fails to load leaves the previous data and path in place.
                SPCopyFileDocument doc = SPCopyFileEngine.Load(filePath);
                FilePath = filePath;
                // Rows are ordered by group and then by parameter name, both ignoring case.
                Rows = new ObservableCollection<SPCopyFileRow>(
                    doc.Parameters.Select(SPCopyFileRow.FromParameter)
                        .OrderBy(r => r.SpFileGroup, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(r => r.ParameterName, StringComparer.OrdinalIgnoreCase));

                // ParameterCount counts parameters whose GroupId equals the group's Id ignoring
                // case; every loaded group starts "Active".
                Groups = new ObservableCollection<SPCopyFileGroupModel>(
                    doc.Groups.Select(g => new SPCopyFileGroupModel
                    {
                        GroupName = g.Name,
                        ParameterCount = doc.Parameters.Count(p =>
                            string.Equals(p.GroupId, g.Id, StringComparison.OrdinalIgnoreCase)),
                        Status = "Active"
                    }).OrderBy(g => g.GroupName, StringComparer.OrdinalIgnoreCase));

                // Picks the alphabetically first group, or null when the file has no groups.
                SelectedTargetGroup = Groups.FirstOrDefault()?.GroupName;

                StatusText = $"Loaded {Rows.Count} parameters from {Path.GetFileName(filePath)}.";
                OnPropertyChanged(nameof(SummaryText));
                _compareChanged?.Invoke();
            }
            catch (Exception ex)
            {
                AQMessageBox.ShowError("Could not load " + Title + ":\n" + ex.Message, "SP Copy File");
            }
        }

        // -----------------------------------------------------------------
        // ACTIONS
        // -----------------------------------------------------------------
        private void AddParameter()
        {
            if (string.IsNullOrWhiteSpace(FilePath))
            {
                AQMessageBox.ShowWarning("Load " + Title + " before adding parameters.", "SP Copy File");
                return;
            }

            // Falls back from the chosen target group to the first group not marked for delete,
            // then to "Data"; with no selection and only "Doors" (Delete) and "Walls", the row
            // goes to "Walls".
            string group = SelectedTargetGroup
                ?? Groups.FirstOrDefault(g => !g.IsDelete)?.GroupName
                ?? "Data";
            // Makes sure the target group exists and is not marked for delete, adding it as "New"
            // when it is missing.
            EnsureGroup(group, true);

            // Inserted at index 0 and preselected so the new row appears at the top and is picked
            // up by a following delete.
            Rows.Insert(0, new SPCopyFileRow
            {
                IsSelected = true,
                ParameterName = "New Parameter",
                Guid = Guid.NewGuid(),
                DataType = "TEXT",
                SpFileGroup = group,
                Status = "New",
                CanApply = true
            });

            StatusText = "Added a new pending parameter. Apply changes to write file.";
            _compareChanged?.Invoke();
        }

        private void DeleteSelectedParameters()
        {
            // Materialised with ToList because the loop removes items from Rows, which would break
            // a live enumeration.
            var selected = Rows.Where(r => r.IsSelected).ToList();
            if (selected.Count == 0) return;

            foreach (SPCopyFileRow r in selected)
            {
                // Rows that exist only in memory are dropped outright; rows already in the file
                // get the "Delete" status and stay until ApplyChanges writes them.
                if (r.IsNew || r.Status == "Copied Pending")
                    Rows.Remove(r);
                else
                    r.Status = "Delete";
            }
            StatusText = $"Marked {selected.Count} parameter(s) for delete. Apply changes to write file.";
            _compareChanged?.Invoke();
        }

        private void AddGroup()
        {
            if (string.IsNullOrWhiteSpace(FilePath))
            {
                AQMessageBox.ShowWarning("Load " + Title + " before adding groups.", "SP Copy File");
                return;
            }

            // Offers the current target group, or "Data", as the default; a blank or cancelled
            // entry adds nothing.
            string groupName = AQInputDialog.Show("Group name:", "Add Group - " + Title, SelectedTargetGroup ?? "Data");
            if (string.IsNullOrWhiteSpace(groupName))
                return;

            EnsureGroup(groupName.Trim(), markNewIfMissing: true);
            SelectedTargetGroup = groupName.Trim();
            StatusText = "Added pending group '" + groupName.Trim() + "'.";
        }

        private void DeleteSelectedGroups()
        {
            // Groups are picked by their own delete tick, which is separate from the row
            // selection.
            var selected = Groups.Where(g => g.IsSelectedForDelete).ToList();
            if (selected.Count == 0) return;

            foreach (SPCopyFileGroupModel g in selected)
            {
                // A group still staged as new is simply removed; an existing one is kept with the
                // "Delete" status for ApplyChanges.
                if (g.IsNew) Groups.Remove(g);
                else g.Status = "Delete";
            }
            StatusText = $"Marked {selected.Count} group(s) for delete. Apply changes to write file.";
            _compareChanged?.Invoke();
        }

        public void EnsureGroup(string groupName, bool markNewIfMissing)
        {
            if (string.IsNullOrWhiteSpace(groupName))
                return;

            // Matching ignores case, so "data" finds an existing "Data" and no duplicate group is
            // added.
            SPCopyFileGroupModel existing = Groups.FirstOrDefault(g =>
                string.Equals(g.GroupName, groupName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                // Reusing a group that was marked for delete restores it to "Active" rather than
                // creating a second entry.
                if (existing.IsDelete) existing.Status = "Active";
                return;
            }

            // Callers that pass false get an "Active" group, which ApplyChanges does not list
            // among groups to add.
            var group = new SPCopyFileGroupModel
            {
                GroupName = groupName,
                ParameterCount = 0,
                Status = markNewIfMissing ? "New" : "Active"
            };
            // Hooked like the groups the Groups setter attaches, so unticking it refilters too.
            group.OnCheckedChanged += OnGroupCheckedChanged;
            Groups.Add(group);
            // Groups.Add does not raise a property change for TargetGroups, so the target list is
            // announced here.
            OnPropertyChanged(nameof(TargetGroups));
        }

        // -----------------------------------------------------------------
        // APPLY CHANGES
        // -----------------------------------------------------------------
        private void ApplyChanges()
        {
            if (string.IsNullOrWhiteSpace(FilePath) || !File.Exists(FilePath))
            {
                AQMessageBox.ShowError("Invalid file path for " + Title + ".", "SP Copy File");
                return;
            }

            var changes = new SPCopyFileChangeSet
            {
                DeleteParametersInGroups = DeleteParametersInGroups
            };
            // Rows copied in from the other side are written as additions just like rows created
            // here.
            changes.RowsToAdd.AddRange(Rows.Where(r => r.IsNew || r.Status == "Copied Pending"));
            changes.RowsToDelete.AddRange(Rows.Where(r => r.IsDelete));
            changes.GroupsToAdd.AddRange(Groups.Where(g => g.IsNew));
            changes.GroupsToDelete.AddRange(Groups.Where(g => g.IsDelete));

            // With nothing staged the method returns silently, without a confirmation dialog.
            if (!changes.HasChanges)
                return;

            if (!ConfirmApply(changes))
                return;

            try
            {
                // IsLoading is cleared on both the success and the failure path so the busy state
                // never sticks.
                IsLoading = true;
                SPCopyFileApplyResult result = SPCopyFileEngine.Apply(FilePath, changes);
                IsLoading = false;
                AQMessageBox.ShowSuccess(result.Summary + "\nBackup:\n" + result.BackupPath, "SP Copy File");
                // Reloading replaces every row and group with the file's new contents, which
                // clears the staged statuses.
                Load(FilePath);
            }
            catch (Exception ex)
            {
                IsLoading = false;
                AQMessageBox.ShowError("Failed to apply changes to " + Title + ":\n" + ex.Message, "SP Copy File");
            }
        }

        private bool ConfirmApply(SPCopyFileChangeSet changes)
        {
            // Warn if deleting groups but group has parameters
            System.Collections.Generic.List<SPCopyFileRow> groupParametersToDelete = Rows
                .Where(r => changes.GroupsToDelete.Any(g => string.Equals(r.SpFileGroup, g.GroupName, StringComparison.OrdinalIgnoreCase)) && !r.IsDelete)
                .ToList();

            // E.g. deleting "Walls" with three unmarked rows and "Old" with none gives a count of
            // 1, which blocks the apply unless DeleteParametersInGroups is on.
            int groupsWithParamsCount = changes.GroupsToDelete.Count(g =>
                groupParametersToDelete.Any(r => string.Equals(r.SpFileGroup, g.GroupName, StringComparison.OrdinalIgnoreCase)));

            if (groupsWithParamsCount > 0 && DeleteParametersInGroups == false)
            {
                AQMessageBox.ShowWarning($"{groupsWithParamsCount} selected group(s) still contain parameters. Enable 'Delete SP inside groups' before applying.", "SP Copy File");
                return false;
            }
            string message =
                $"Apply changes to {Title}?\n\n" +
                $"File: {FilePath}\n" +
                $"Add SP: {changes.RowsToAdd.Count}\n" +
                $"Delete SP: {changes.RowsToDelete.Count}\n" +
                $"Add groups: {changes.GroupsToAdd.Count}\n" +
                $"Delete groups: {changes.GroupsToDelete.Count}\n" +
                $"Delete SP inside groups: {(DeleteParametersInGroups ? groupParametersToDelete.Count : 0)}\n\n" +
                "A backup will be created before writing.";

            // Only OK continues; Cancel or closing the dialog returns false and nothing is
            // written.
            return MessageBox.Show(message, "SP Copy File", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;
        }

        // -----------------------------------------------------------------
        // COMPARISON LOGIC
        // -----------------------------------------------------------------
        public void CompareWith(SPCopyFileSideModel other)
        {
            foreach (SPCopyFileRow row in Rows)
            {
                // Staged rows keep their "New", "Delete" or "Copied Pending" status instead of
                // being relabelled by the comparison.
                if (row.IsNew || row.IsDelete || row.Status == "Copied Pending")
                    continue;

                // The "== true" turns a null other side or null Rows into false, so every settled
                // row becomes "Unique" in that case.
                bool sameGuid = other?.Rows?.Any(o => !o.IsDelete && o.Guid == row.Guid) == true;
                bool sameName = other?.Rows?.Any(o => !o.IsDelete &&
                    string.Equals(o.ParameterName, row.ParameterName, StringComparison.OrdinalIgnoreCase)) == true;

                // E.g. a row whose name exists on the other side under a different GUID becomes
                // "Same Name"; matches ignore rows the other side has marked for delete.
                row.Status = sameName && sameGuid
                    ? "Same Name + GUID"
                    : sameName ? "Same Name" : sameGuid ? "Same GUID" : "Unique";
            }
            // Statuses changed above, so the status filter has to be re-evaluated.
            ScheduleRefresh();
        }

        // -----------------------------------------------------------------
        // VIEW REBUILDING & FILTERING
        // -----------------------------------------------------------------
        private void RebuildView()
        {
            // The default view is the one WPF shares for this collection, so the filter applies
            // wherever Rows is bound through it.
            FilteredRows = CollectionViewSource.GetDefaultView(Rows);
            if (FilteredRows != null)
            {
                FilteredRows.Filter = FilterRow;
            }
            ScheduleRefresh();
            OnPropertyChanged(nameof(SummaryText));
            _countsChanged?.Invoke();
        }

        private bool FilterRow(object obj)
        {
            // Anything that is not a row is hidden.
            if (obj is not SPCopyFileRow row) return false;

            // A row whose group is missing from Groups is not hidden by this test; only an
            // unticked, found group hides it.
            SPCopyFileGroupModel group = Groups.FirstOrDefault(g =>
                string.Equals(g.GroupName, row.SpFileGroup, StringComparison.OrdinalIgnoreCase));
            if (group != null && !group.IsChecked)
                return false;

            if (!string.IsNullOrWhiteSpace(GroupSearchText) &&
                (row.SpFileGroup == null || row.SpFileGroup.IndexOf(GroupSearchText, StringComparison.OrdinalIgnoreCase) < 0))
                return false;

            // The name search matches either the parameter name or the GUID's text, both ignoring
            // case, so part of a GUID finds its row.
            if (!string.IsNullOrWhiteSpace(NameSearchText) &&
                (row.ParameterName == null || row.ParameterName.IndexOf(NameSearchText, StringComparison.OrdinalIgnoreCase) < 0) &&
                (row.Guid.ToString().IndexOf(NameSearchText, StringComparison.OrdinalIgnoreCase) < 0))
                return false;

            // Status is compared whole and ignoring case, e.g. "same name" matches "Same Name" but
            // not "Same Name + GUID".
            if (!string.IsNullOrWhiteSpace(StatusFilter) && StatusFilter != "All" &&
                !string.Equals(row.Status, StatusFilter, StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }

        private void ScheduleRefresh()
        {
            // Stopping before starting resets the interval, which is what debounces a burst of
            // calls into one refresh.
            _filterDebounce.Stop();
            _filterDebounce.Start();
        }

        // -----------------------------------------------------------------
        // COLLECTION EVENT HOOKS
        // -----------------------------------------------------------------
        private void AttachRows(ObservableCollection<SPCopyFileRow> rows)
        {
            if (rows == null) return;
            // Rows already in the collection are hooked here; rows added later are hooked in
            // OnRowsChanged.
            rows.CollectionChanged += OnRowsChanged;
            foreach (SPCopyFileRow row in rows)
                row.PropertyChanged += OnRowChanged;
        }

        private void DetachRows(ObservableCollection<SPCopyFileRow> rows)
        {
            if (rows == null) return;
            rows.CollectionChanged -= OnRowsChanged;
            foreach (SPCopyFileRow row in rows)
                row.PropertyChanged -= OnRowChanged;
        }

        private void OnRowsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Removed rows are unhooked and added rows hooked, so every row in Rows has exactly
            // this handler while it stays there.
            if (e.OldItems != null) foreach (SPCopyFileRow r in e.OldItems) r.PropertyChanged -= OnRowChanged;
            if (e.NewItems != null) foreach (SPCopyFileRow r in e.NewItems) r.PropertyChanged += OnRowChanged;
            OnPropertyChanged(nameof(SummaryText));
            ScheduleRefresh();
            _countsChanged?.Invoke();
        }

        private void OnRowChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SPCopyFileRow.IsSelected)) _countsChanged?.Invoke();
            // Moving a row to a group name that does not exist yet adds that group as pending
            // "New".
            if (e.PropertyName == nameof(SPCopyFileRow.SpFileGroup))
                EnsureGroup(((SPCopyFileRow)sender).SpFileGroup, markNewIfMissing: true);
            OnPropertyChanged(nameof(SummaryText));
        }

        /// <summary>
        /// Only OnCheckedChanged is hooked, because ticking or unticking a group changes which rows
        /// FilterRow lets through.
        /// </summary>
        private void AttachGroups(ObservableCollection<SPCopyFileGroupModel> groups)
        {
            if (groups == null) return;
            foreach (SPCopyFileGroupModel g in groups)
                g.OnCheckedChanged += OnGroupCheckedChanged;
        }

        private void DetachGroups(ObservableCollection<SPCopyFileGroupModel> groups)
        {
            if (groups == null) return;
            foreach (SPCopyFileGroupModel g in groups)
                g.OnCheckedChanged -= OnGroupCheckedChanged;
        }

        /// <summary>
        /// A group's tick changes row visibility, so a refresh is scheduled instead of done at
        /// once.
        /// </summary>
        private void OnGroupCheckedChanged(object sender, EventArgs e) => ScheduleRefresh();

        // -----------------------------------------------------------------
        // DISPOSE
        // -----------------------------------------------------------------
        public void Dispose()
        {
            // Repeated calls do nothing after the first; handlers are removed and the timer
            // stopped so no later tick refreshes the view.
            if (_isDisposed) return;
            _isDisposed = true;
            DetachRows(Rows);
            DetachGroups(Groups);
            _filterDebounce.Stop();
        }
    }
}
