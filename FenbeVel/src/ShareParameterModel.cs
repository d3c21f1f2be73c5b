/*
 * View model for a Revit window with three tabs: shared parameter file definitions (held by the
 * base class), shared parameters already bound in the project, and a pending list of definitions
 * to bind to chosen categories. Work on the project goes through RaiseRevit callbacks, which read
 * the document or change it inside transactions, and their results are applied back through
 * Application.Current.Dispatcher. Handlers on each collection and its rows keep the select-all
 * checkbox and the status bar's item and selected counts in step with the active tab. A cached set
 * of bound GUIDs lets the base class mark definitions that are already in the project. Settings
 * are read in the constructor and written back in Dispose, which also detaches every handler.
 */
using Autodesk.Revit.UI;
using FenbeVel.WPF;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    public class ShareParameterModel : SpFileBrowserBase, IDisposable
    {
        /// <summary>
        /// GUIDs of parameters bound in the project, used by CheckExisting; null until first
        /// needed, and rebuilt by every LoadProjectParameters.
        /// </summary>
        private HashSet<Guid> _boundGuidCache;
        /// <summary>
        /// Reentrancy guard: while set, the SelectAllProject setter does not push its value to the
        /// rows, so syncing the checkbox from the rows cannot reselect or deselect them.
        /// </summary>
        private bool _updatingProjectSelection;
        /// <summary>
        /// Makes Dispose run its teardown and settings save only once.
        /// </summary>
        private bool _isDisposed;

        // ── Revit document ────────────────────────────────────────────────
        public Autodesk.Revit.DB.Document Doc { get; }
        public Autodesk.Revit.UI.UIDocument UiDoc { get; }
        /// <summary>
        /// Gives the base class the same document this model was built for.
        /// </summary>
        protected override Autodesk.Revit.DB.Document SpDoc => Doc;

        /// <summary>
        /// Returns "Already Bound" when the definition's GUID is bound in the project, or null when
        /// it is not. The name is not used in the check.
        /// </summary>
        protected override string CheckExisting(string paramName, Guid guid)
        {
            // Builds the cache from a collector on first use; after that it changes only when
            // LoadProjectParameters replaces it.
            if (!(_boundGuidCache ?? (_boundGuidCache = GetBoundGuids())).Contains(guid))
                return null;
            return "Already Bound";
        }

        /// <summary>
        /// Runs after the base class loads an SP file: it hooks the new items for count updates,
        /// re-marks which project rows appear in the file, and refreshes the status bar.
        /// </summary>
        protected override void OnAfterSpFileLoaded()
        {
            AttachSharedParameterHandlers();
            RefreshProjectParameterMembership();
            UpdateStatusBarCounts();
            StatusText = $"Loaded {SharedParameterItems?.Count ?? 0} definitions from SP file.";
        }

        protected override void OnAfterApplyChangeSp()
        {
            LoadProjectParameters();  // SP file changed → reload project state
            // The project list is reloaded whether or not the apply failed; the success message
            // appears only when the base class reports no failures.
            if (!LastApplyHadFailures)
                AQMessageBox.ShowSuccess("SP file updated successfully.");
        }

        // ── Active tab index (persisted via settings) ─────────────────────
        private int _activeTabIndex;
        /// <summary>
        /// Tab index 0, 1 or 2 selects which collection UpdateStatusBarCounts reads, so every
        /// change recounts.
        /// </summary>
        public int ActiveTabIndex
        {
            get => _activeTabIndex;
            set { _activeTabIndex = value; OnPropertyChanged(nameof(ActiveTabIndex)); UpdateStatusBarCounts(); }
        }

        // ── Commands (Tab 1) ──────────────────────────────────────────────
        public ICommand RefreshProjectCommand { get; }
        public ICommand RemoveSelectedCommand { get; }
        public ICommand ExportProjectCsvCommand { get; }

        // ── Project Parameters tab ────────────────────────────────────────
        private ObservableCollection<ProjectParameterRow> _projectParameters;
        /// <summary>
        /// Replacing the collection moves the CollectionChanged and row PropertyChanged handlers
        /// from the old instance to the new one.
        /// </summary>
        public ObservableCollection<ProjectParameterRow> ProjectParameters
        {
            get => _projectParameters;
            set
            {
                // Setting the same instance again would detach and reattach for nothing, so it
                // returns early.
                if (_projectParameters == value) return;
                DetachProjectParameterHandlers(_projectParameters);
                _projectParameters = value;
                AttachProjectParameterHandlers(_projectParameters);
                OnPropertyChanged(nameof(ProjectParameters));
                UpdateSelectAllProjectState();
                UpdateStatusBarCounts();
            }
        }

        private bool _selectAllProject;
        /// <summary>
        /// Checkbox that selects or clears every project row; UpdateSelectAllProjectState sets it
        /// back from the rows.
        /// </summary>
        public bool SelectAllProject
        {
            get => _selectAllProject;
            set
            {
                _selectAllProject = value;
                OnPropertyChanged(nameof(SelectAllProject));
                // The change is still raised, but rows are left alone when the guard is set or no
                // collection exists.
                if (_updatingProjectSelection || ProjectParameters == null) return;
                _updatingProjectSelection = true;
                try
                {
                    // Each row change fires OnProjectParameterRowPropertyChanged, which recomputes
                    // the checkbox state; after the last row it matches the value set here.
                    foreach (ProjectParameterRow r in ProjectParameters)
                        r.IsSelected = value;
                }
                finally
                {
                    _updatingProjectSelection = false;
                }
            }
        }

        // ── Bind Shared Parameters tab ────────────────────────────────────
        public ICommand AddFromSpFileCommand { get; }
        public ICommand RemoveBindingRowCommand { get; }
        public ICommand ApplyBindingsCommand { get; }
        public ICommand ClearBindingsCommand { get; }

        private ObservableCollection<SpBindingRow> _pendingBindings;
        /// <summary>
        /// Rows waiting to be bound; the setter moves handlers the same way ProjectParameters does.
        /// </summary>
        public ObservableCollection<SpBindingRow> PendingBindings
        {
            get => _pendingBindings;
            set
            {
                if (_pendingBindings == value) return;
                DetachPendingBindingHandlers(_pendingBindings);
                _pendingBindings = value;
                AttachPendingBindingHandlers(_pendingBindings);
                OnPropertyChanged(nameof(PendingBindings));
                UpdateStatusBarCounts();
            }
        }

        // Category List
        private ObservableCollection<CategoryItemModel> _availableCategories;
        public ObservableCollection<CategoryItemModel> AvailableCategories
        {
            get => _availableCategories;
            set { _availableCategories = value; OnPropertyChanged(nameof(AvailableCategories)); }
        }

        private string _categorySearchText;
        /// <summary>
        /// Refreshing the view re-runs the filter predicate set up in LoadAvailableCategories
        /// against the new text.
        /// </summary>
        public string CategorySearchText
        {
            get => _categorySearchText;
            set
            {
                _categorySearchText = value;
                OnPropertyChanged(nameof(CategorySearchText));
                FilteredCategories?.Refresh();
            }
        }

        private ICollectionView _filteredCategories;
        public ICollectionView FilteredCategories
        {
            get => _filteredCategories;
            set { _filteredCategories = value; OnPropertyChanged(nameof(FilteredCategories)); }
        }

        // Binding defaults
        private bool _bindIsInstance = true;
        /// <summary>
        /// Changing the default overwrites IsInstance on every pending row, selected or not, and
        /// AddFromSpFile uses it for new rows.
        /// </summary>
        public bool BindIsInstance
        {
            get => _bindIsInstance;
            set
            {
                _bindIsInstance = value;
                OnPropertyChanged(nameof(BindIsInstance));
                if (PendingBindings != null)
                    foreach (var r in PendingBindings) r.IsInstance = value;
            }
        }

        private string _bindGroupName = "Data";
        /// <summary>
        /// Like BindIsInstance: pushes the group name to every pending row and becomes the group
        /// name for rows added later.
        /// </summary>
        public string BindGroupName
        {
            get => _bindGroupName;
            set
            {
                _bindGroupName = value;
                OnPropertyChanged(nameof(BindGroupName));
                if (PendingBindings != null)
                    foreach (var r in PendingBindings) r.GroupName = value;
            }
        }

        private bool _selectAllCategories;
        /// <summary>
        /// Iterates AvailableCategories, not the filtered view, so categories hidden by the search
        /// text are selected or cleared too.
        /// </summary>
        public bool SelectAllCategories
        {
            get => _selectAllCategories;
            set
            {
                _selectAllCategories = value;
                OnPropertyChanged(nameof(SelectAllCategories));
                if (AvailableCategories != null)
                    foreach (var c in AvailableCategories) c.IsSelected = value;
            }
        }

        /// <summary>
        /// Fixed choice lists for the binding grid, taken from AQSharedParameterUtils.
        /// </summary>
        public IReadOnlyList<string> AvailableGroupNames { get; } = AQSharedParameterUtils.CommonGroupNames;
        public IReadOnlyList<string> AvailableDataTypes { get; } = AQSharedParameterUtils.CommonDataTypes;

        // ── Constructor ───────────────────────────────────────────────────
        public ShareParameterModel(Autodesk.Revit.UI.UIDocument uiDoc)
        {
            UiDoc = uiDoc;
            Doc = uiDoc.Document;

            // Restore persisted settings (if any)
            var settings = AQSettingsManager.Load<ShareParameterSettings>("ShareParameter");
            // Backing fields are written directly so the setters do not run before the collections
            // and commands exist.
            _activeTabIndex = settings.ActiveTabIndex;
            _bindGroupName = settings.LastUsedGroupName;
            _bindIsInstance = settings.LastUsedIsInstance;
            // Path kept by the base class; the auto-load below uses it.
            CurrentSpFilePath = settings.SavedSpFilePath;

            // Commands bind to methods that take no parameter and work on the current selection
            // state.
            RefreshProjectCommand = new RelayCommand(LoadProjectParameters);
            RemoveSelectedCommand = new RelayCommand(RemoveSelected);
            ExportProjectCsvCommand = new RelayCommand(ExportProjectCsv);

            AddFromSpFileCommand = new RelayCommand(AddFromSpFile);
            RemoveBindingRowCommand = new RelayCommand(RemoveBindingRow);
            ApplyBindingsCommand = new RelayCommand(ApplyBindings);
            ClearBindingsCommand = new RelayCommand(ClearBindings);

            // Assigning through the properties attaches the collection and row handlers.
            ProjectParameters = new ObservableCollection<ProjectParameterRow>();
            PendingBindings = new ObservableCollection<SpBindingRow>();

            // Project rows are loaded before any SP file, so their IsInCurrentSpFile flags start
            // false until RefreshProjectParameterMembership runs after the file loads.
            LoadAvailableCategories();
            LoadProjectParameters();
            UpdateStatusBarCounts();

            // Auto-load SP file on startup — if there is a previously selected one
            if (!string.IsNullOrEmpty(CurrentSpFilePath) && File.Exists(CurrentSpFilePath))
            {
                // A path that no longer exists is skipped, and the tab stays empty until a file is
                // chosen.
                LoadSpFileFromPath(CurrentSpFilePath);
            }
        }

        // ── Load project's bound shared parameters ────────────────────────
        private void LoadProjectParameters()
        {
            // Snapshot of SP file GUIDs taken before the Revit callback; each project row is
            // marked by whether its GUID appears in it.
            var knownGuids = SharedParameterItems?.Select(s => s.Guid).ToHashSet() ?? new HashSet<Guid>();

            RaiseRevit(app =>
            {
                // Uses the active document when there is one, and otherwise the document given to
                // the constructor.
                List<ProjectParameterInfo> infos = AQSharedParameterUtils.GetProjectParameters(app.ActiveUIDocument?.Document ?? Doc);

                // Sorted by name, then by scope label, both ignoring case; "Width" and "width"
                // sort together and their scope decides the order.
                var rows = infos
                    .Select(info => ProjectParameterRow.From(info, knownGuids.Contains(info.Guid)))
                    .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(r => r.ScopeLabel, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Collection and status changes are made through the dispatcher because the grid
                // is bound to them.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ReplaceProjectParameters(rows);
                    // Rows with an empty GUID are left out, so they never count as bound in
                    // CheckExisting.
                    _boundGuidCache = rows.Where(r => r.Guid != Guid.Empty).Select(r => r.Guid).ToHashSet();
                    StatusText = $"Project có {rows.Count} shared parameter bindings.";
                });
            });
        }

        private void RemoveSelected()
        {
            // Snapshot of the selection, so the callback works on a fixed list even if the grid
            // changes.
            List<ProjectParameterRow> selected = ProjectParameters?.Where(r => r.IsSelected).ToList();
            if (selected == null || selected.Count == 0) return;

            RaiseRevit(app =>
            {
                var doc = app.ActiveUIDocument.Document;
                int removed = 0;

                // All removals share one transaction, so they are kept or undone together.
                using (var tx = new Transaction(doc, "Remove Shared Parameters from Project"))
                {
                    tx.Start();
                    foreach (var row in selected)
                    {
                        if (AQSharedParameterUtils.RemoveFromProject(doc, row.Definition))
                            removed++;
                    }
                    // Commits only if at least one removal succeeded; for example, if 3 rows are
                    // selected and all 3 calls return false, the transaction is rolled back and no
                    // success box is shown.
                    if (removed > 0) tx.Commit(); else tx.RollBack();
                }

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The reload rebuilds the rows and the bound GUID cache from the document.
                    LoadProjectParameters();
                    StatusText = $"Removed {removed} shared parameter binding(s) from the project.";
                    if (removed > 0) AQMessageBox.ShowSuccess($"Removed {removed} parameter binding(s).");
                });
            });
        }

        private void ExportProjectCsv()
        {
            // With no rows, no dialog opens.
            if (ProjectParameters == null || ProjectParameters.Count == 0) return;

            // The suggested file name carries today's date as yyyyMMdd.
            var dlg = new SaveFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv",
                FileName = $"ProjectSharedParams_{DateTime.Now:yyyyMMdd}.csv",
                Title = "Export Project Shared Parameters"
            };
            if (dlg.ShowDialog() != true) return;

            // Header order matches the field order written for each row below.
            var lines = new List<string> { "Name,DataType,Scope,Group,Categories,Status" };
            // Every field is quoted, so commas and line breaks in names or category lists stay
            // inside their column.
            foreach (var row in ProjectParameters)
                lines.Add($"{CsvEscape(row.Name)},{CsvEscape(row.DataType)},{CsvEscape(row.ScopeLabel)},{CsvEscape(row.ParameterGroup)},{CsvEscape(row.CategoriesJoined)},{CsvEscape(row.StatusText)}");

            // An existing file at the chosen path is overwritten.
            File.WriteAllLines(dlg.FileName, lines);
            AQMessageBox.ShowSuccess($"Exported {ProjectParameters.Count} records to:\n{dlg.FileName}");
        }

        // ── Load categories from document ─────────────────────────────────
        private void LoadAvailableCategories()
        {
            RaiseRevit(app =>
            {
                try
                {
                    Autodesk.Revit.DB.Document doc = app.ActiveUIDocument?.Document ?? Doc;
                    var cats = new List<CategoryItemModel>();

                    // Only model categories that allow bound parameters are offered for binding.
                    foreach (Category cat in doc.Settings.Categories)
                    {
                        if (cat.AllowsBoundParameters && cat.CategoryType == CategoryType.Model)
                        {
                            // Built-in categories have ids whose value is the BuiltInCategory
                            // number, so the id value converts straight to the enum.
                            cats.Add(new CategoryItemModel
                            {
                                Name = cat.Name,
                                Bic = (BuiltInCategory)(int)cat.Id.Value
                            });
                        }
                    }
                    // Sorted by name ignoring case, so the list is alphabetical whatever the
                    // letter case.
                    cats.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // A new collection is made on each load, and the view below is taken from
                        // that instance.
                        AvailableCategories = new ObservableCollection<CategoryItemModel>(cats);

                        // Tạo View cho danh sách category hỗ trợ Filter
                        FilteredCategories = CollectionViewSource.GetDefaultView(AvailableCategories);
                        // Case-insensitive substring match; for example, "wa" keeps "Walls" and
                        // "Curtain Wall Mullions". Blank search text shows all, and objects of
                        // other types are hidden.
                        FilteredCategories.Filter = obj =>
                        {
                            if (obj is CategoryItemModel c)
                            {
                                if (string.IsNullOrWhiteSpace(CategorySearchText)) return true;
                                return c.Name.IndexOf(CategorySearchText, StringComparison.OrdinalIgnoreCase) >= 0;
                            }
                            return false;
                        };
                    });
                }
                catch (Exception) { }
            });
        }

        // ── Add parameters from current SP file into binding list ─────────
        private void AddFromSpFile()
        {
            // The definitions come from the SP file tab, so nothing can be added before a file is
            // loaded.
            if (SharedParameterItems == null || SharedParameterItems.Count == 0)
            {
                AQMessageBox.ShowWarning("Load the SP file in Tab 1 before adding parameters.");
                return;
            }

            // Only definitions that are selected and marked CanApply are taken.
            List<SharedParameterItemModel> toAdd = SharedParameterItems
                .Where(i => i.IsSelected
                            && i.CanApply)
                .ToList();

            if (toAdd.Count == 0)
            {
                AQMessageBox.ShowWarning("No parameters are selected in Tab 1. Select the definitions to bind, then run this action again.");
                return;
            }

            // GUIDs already pending are skipped, so running this twice does not add duplicate
            // rows.
            var existingGuids = PendingBindings.Select(r => r.Guid).ToHashSet();
            int added = 0;
            foreach (SharedParameterItemModel item in toAdd)
            {
                if (existingGuids.Contains(item.Guid)) continue;
                // New rows take the current group and instance defaults, which later default
                // changes overwrite.
                var row = SpBindingRow.From(item, BindGroupName);
                row.IsInstance = BindIsInstance;
                PendingBindings.Add(row);
                added++;
            }

            // For example, if 4 items are selected and 3 are already pending, added is 1 and the
            // first message is shown.
            StatusText = added > 0
                ? $"Added {added} parameter(s) to the pending binding list."
                : "All selected parameters are already in the pending binding list.";
        }

        private void RemoveBindingRow()
        {
            // Selected rows are copied to a list first, because removing items while enumerating
            // the live collection would throw.
            List<SpBindingRow> selected = PendingBindings?.Where(r => r.IsSelected).ToList();
            if (selected == null || selected.Count == 0) return;
            foreach (SpBindingRow r in selected) PendingBindings.Remove(r);
        }

        /// <summary>
        /// Clearing raises a collection change, so the status bar count is refreshed.
        /// </summary>
        private void ClearBindings() => PendingBindings?.Clear();

        // ── Apply bindings to Revit project ──────────────────────────────
        private void ApplyBindings()
        {
            // Rows already bound in an earlier run have CanApply false and are left out here.
            List<SpBindingRow> toApply = PendingBindings?.Where(r => r.IsSelected && r.CanApply).ToList();
            if (toApply == null || toApply.Count == 0)
            {
                AQMessageBox.ShowWarning("No selected rows are ready to bind.");
                return;
            }

            // Read from AvailableCategories, not the filtered view, so selected categories hidden
            // by the search still receive the binding.
            List<BuiltInCategory> selectedBics = AvailableCategories
                ?.Where(c => c.IsSelected)
                .Select(c => c.Bic)
                .ToList();

            if (selectedBics == null || selectedBics.Count == 0)
            {
                AQMessageBox.ShowWarning("Select at least one category before binding.");
                return;
            }

            // The path is needed because Revit opens a shared parameter file only through
            // SharedParametersFilename.
            if (string.IsNullOrEmpty(CurrentSpFilePath))
            {
                AQMessageBox.ShowError("Load an SP file in Tab 1 before binding parameters.");
                return;
            }

            RaiseRevit(app =>
            {
                var doc = app.ActiveUIDocument.Document;
                // The application-wide SP path is saved so it can be restored after this run
                // points Revit at the loaded file.
                string previousSpPath = app.Application.SharedParametersFilename;
                int success = 0, fail = 0;
                var rowUpdates = new List<(SpBindingRow Row, string Status, bool CanApply)>();

                // Set before the try block, and restored in its finally block even when opening or
                // binding fails.
                app.Application.SharedParametersFilename = CurrentSpFilePath;

                DefinitionFile defFile;
                try
                {
                    defFile = app.Application.OpenSharedParameterFile();
                    // When Revit cannot open the file, the user is told and the finally block
                    // still restores the previous path.
                    if (defFile == null)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                            AQMessageBox.ShowError("Could not open the SP file to resolve ExternalDefinition."));
                        return;
                    }

                    // Build guid → ExternalDefinition map from the SP file
                    var defLookup = new Dictionary<Guid, ExternalDefinition>();
                    // Later definitions with the same GUID replace earlier ones in the lookup.
                    foreach (DefinitionGroup group in defFile.Groups)
                        foreach (ExternalDefinition def in group.Definitions)
                            defLookup[def.GUID] = def;

                    // All bindings share one transaction.
                    using (var tx = new Transaction(doc, "Bind Shared Parameters to Project"))
                    {
                        tx.Start();
                        foreach (SpBindingRow row in toApply)
                        {
                            // A row whose GUID is missing from the file is counted as failed and
                            // keeps CanApply true, so it can be retried.
                            if (!defLookup.TryGetValue(row.Guid, out ExternalDefinition ext))
                            {
                                rowUpdates.Add((row, "Not found in SP file", true));
                                fail++;
                                continue;
                            }

                            // Every row is bound to the same category list; only the instance flag
                            // and group name differ per row.
                            bool ok = AQSharedParameterUtils.BindToProject(
                                doc, ext, selectedBics, row.IsInstance,
                                AQSharedParameterUtils.GroupNameToGroupTypeId(row.GroupName));

                            // A successful row gets CanApply false so it is not applied again; a
                            // failed row stays applicable.
                            rowUpdates.Add((row, ok ? "Success" : "Error (already bound or API error)", !ok));
                            if (ok) success++; else fail++;
                        }

                        // Commits when any row succeeded; for example, with 2 successes and 1
                        // failure, the 2 bindings are kept and the message reports both counts.
                        if (success > 0) tx.Commit(); else tx.RollBack();
                    }
                }
                finally
                {
                    // Errors while restoring the path are discarded so they cannot hide the
                    // binding result.
                    try { app.Application.SharedParametersFilename = previousSpPath; } catch { }
                }

                // Row status changes are made through the dispatcher, then the project list is
                // reloaded to show the new bindings.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    foreach ((SpBindingRow row, string status, bool applyState) in rowUpdates)
                    {
                        row.Status = status;
                        row.CanApply = applyState;
                    }
                    LoadProjectParameters();
                });

                // Reopens the SP file with the same swap and restore of the path, and passes it to
                // the base class to rebuild the definition list.
                DefinitionFile currentDefFile = GetDefFileTemporarily(app);
                if (currentDefFile != null)
                    PopulateSharedParametersFromDefFile(currentDefFile);

                Application.Current.Dispatcher.Invoke(() =>
                {
                    StatusText = $"Binding finished: {success} succeeded, {fail} failed.";
                    if (success > 0) AQMessageBox.ShowSuccess($"Bound {success} shared parameter(s) to the project.");
                });
            });
        }

        // ── Helpers ───────────────────────────────────────────────────────
        private HashSet<Guid> GetBoundGuids()
        {
            // Collects the GUID of every SharedParameterElement in Doc; any exception returns what
            // was gathered so far, possibly nothing.
            var guids = new HashSet<Guid>();
            try
            {
                foreach (SharedParameterElement spe in new FilteredElementCollector(Doc)
                             .OfClass(typeof(SharedParameterElement))
                             .Cast<SharedParameterElement>())
                    guids.Add(spe.GuidValue);
            }
            catch { }
            return guids;
        }

        /// <summary>
        /// Wraps the value in quotes and doubles inner quotes: a"b becomes "a""b", and null becomes
        /// "".
        /// </summary>
        private static string CsvEscape(string value) =>
            "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";

        /// <summary>
        /// Removing each handler before adding it stops repeated loads from subscribing twice.
        /// </summary>
        private void AttachSharedParameterHandlers()
        {
            if (SharedParameterItems == null)
                return;

            SharedParameterItems.CollectionChanged -= OnSharedParameterItemsCollectionChanged;
            SharedParameterItems.CollectionChanged += OnSharedParameterItemsCollectionChanged;

            foreach (SharedParameterItemModel item in SharedParameterItems)
            {
                item.PropertyChanged -= OnSharedParameterItemPropertyChanged;
                item.PropertyChanged += OnSharedParameterItemPropertyChanged;
            }
        }

        /// <summary>
        /// Keeps row handlers in step with items added or removed after loading, then recounts.
        /// </summary>
        private void OnSharedParameterItemsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (SharedParameterItemModel item in e.OldItems)
                    item.PropertyChanged -= OnSharedParameterItemPropertyChanged;
            }

            if (e.NewItems != null)
            {
                foreach (SharedParameterItemModel item in e.NewItems)
                {
                    item.PropertyChanged -= OnSharedParameterItemPropertyChanged;
                    item.PropertyChanged += OnSharedParameterItemPropertyChanged;
                }
            }

            UpdateStatusBarCounts();
        }

        /// <summary>
        /// An empty property name means all properties changed, so it recounts as it does for
        /// IsSelected.
        /// </summary>
        private void OnSharedParameterItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(SharedParameterItemModel.IsSelected))
                UpdateStatusBarCounts();
        }

        /// <summary>
        /// Re-marks each project row by whether its GUID is in the current SP file, without
        /// querying Revit again.
        /// </summary>
        private void RefreshProjectParameterMembership()
        {
            if (ProjectParameters == null || ProjectParameters.Count == 0)
                return;

            HashSet<Guid> knownGuids = SharedParameterItems?.Select(s => s.Guid).ToHashSet() ?? new HashSet<Guid>();
            foreach (ProjectParameterRow row in ProjectParameters)
                row.IsInCurrentSpFile = knownGuids.Contains(row.Guid);
        }

        /// <summary>
        /// Clears and refills the existing collection instead of replacing it, so bindings and
        /// handlers stay on the same instance; each Add fires the collection handler.
        /// </summary>
        private void ReplaceProjectParameters(IEnumerable<ProjectParameterRow> rows)
        {
            if (ProjectParameters == null)
                ProjectParameters = new ObservableCollection<ProjectParameterRow>();

            ProjectParameters.Clear();
            foreach (ProjectParameterRow row in rows)
                ProjectParameters.Add(row);

            UpdateSelectAllProjectState();
        }

        /// <summary>
        /// Same unsubscribe-then-subscribe pattern as AttachSharedParameterHandlers, for the
        /// project rows.
        /// </summary>
        private void AttachProjectParameterHandlers(ObservableCollection<ProjectParameterRow> rows)
        {
            if (rows == null)
                return;

            rows.CollectionChanged -= OnProjectParametersCollectionChanged;
            rows.CollectionChanged += OnProjectParametersCollectionChanged;

            foreach (ProjectParameterRow row in rows)
            {
                row.PropertyChanged -= OnProjectParameterRowPropertyChanged;
                row.PropertyChanged += OnProjectParameterRowPropertyChanged;
            }
        }

        /// <summary>
        /// Called with the old collection before it is replaced, and from Dispose.
        /// </summary>
        private void DetachProjectParameterHandlers(ObservableCollection<ProjectParameterRow> rows)
        {
            if (rows == null)
                return;

            rows.CollectionChanged -= OnProjectParametersCollectionChanged;
            foreach (ProjectParameterRow row in rows)
                row.PropertyChanged -= OnProjectParameterRowPropertyChanged;
        }

        /// <summary>
        /// Moves row handlers for added and removed rows, then recomputes the checkbox and counts.
        /// </summary>
        private void OnProjectParametersCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (ProjectParameterRow row in e.OldItems)
                    row.PropertyChanged -= OnProjectParameterRowPropertyChanged;
            }

            if (e.NewItems != null)
            {
                foreach (ProjectParameterRow row in e.NewItems)
                {
                    row.PropertyChanged -= OnProjectParameterRowPropertyChanged;
                    row.PropertyChanged += OnProjectParameterRowPropertyChanged;
                }
            }

            UpdateSelectAllProjectState();
            UpdateStatusBarCounts();
        }

        /// <summary>
        /// Only selection changes affect the checkbox and counts, so other row properties are
        /// ignored.
        /// </summary>
        private void OnProjectParameterRowPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(ProjectParameterRow.IsSelected))
            {
                UpdateSelectAllProjectState();
                UpdateStatusBarCounts();
            }
        }

        /// <summary>
        /// Checked only when rows exist and all are selected; an empty list shows unchecked.
        /// </summary>
        private void UpdateSelectAllProjectState()
        {
            bool allSelected = ProjectParameters != null
                && ProjectParameters.Count > 0
                && ProjectParameters.All(r => r.IsSelected);

            if (_selectAllProject == allSelected)
                return;

            _updatingProjectSelection = true;
            try
            {
                // The backing field is written and the change raised while the guard is set, so a
                // binding write-back through the setter does not touch the rows.
                _selectAllProject = allSelected;
                OnPropertyChanged(nameof(SelectAllProject));
            }
            finally
            {
                _updatingProjectSelection = false;
            }
        }

        /// <summary>
        /// Same pattern as AttachProjectParameterHandlers, for pending binding rows.
        /// </summary>
        private void AttachPendingBindingHandlers(ObservableCollection<SpBindingRow> rows)
        {
            if (rows == null)
                return;

            rows.CollectionChanged -= OnPendingBindingsCollectionChanged;
            rows.CollectionChanged += OnPendingBindingsCollectionChanged;

            foreach (SpBindingRow row in rows)
            {
                row.PropertyChanged -= OnPendingBindingRowPropertyChanged;
                row.PropertyChanged += OnPendingBindingRowPropertyChanged;
            }
        }

        private void DetachPendingBindingHandlers(ObservableCollection<SpBindingRow> rows)
        {
            if (rows == null)
                return;

            rows.CollectionChanged -= OnPendingBindingsCollectionChanged;
            foreach (SpBindingRow row in rows)
                row.PropertyChanged -= OnPendingBindingRowPropertyChanged;
        }

        /// <summary>
        /// Moves row handlers as pending rows are added or removed, then recounts.
        /// </summary>
        private void OnPendingBindingsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (SpBindingRow row in e.OldItems)
                    row.PropertyChanged -= OnPendingBindingRowPropertyChanged;
            }

            if (e.NewItems != null)
            {
                foreach (SpBindingRow row in e.NewItems)
                {
                    row.PropertyChanged -= OnPendingBindingRowPropertyChanged;
                    row.PropertyChanged += OnPendingBindingRowPropertyChanged;
                }
            }

            UpdateStatusBarCounts();
        }

        private void OnPendingBindingRowPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(SpBindingRow.IsSelected))
                UpdateStatusBarCounts();
        }

        /// <summary>
        /// Tab 0 counts SP file definitions, tab 1 project parameters, tab 2 pending bindings; any
        /// other index shows zeros.
        /// </summary>
        private void UpdateStatusBarCounts()
        {
            switch (ActiveTabIndex)
            {
                case 0:
                    ItemCount = SharedParameterItems?.Count ?? 0;
                    SelectedCount = SharedParameterItems?.Count(i => i.IsSelected) ?? 0;
                    break;
                case 1:
                    ItemCount = ProjectParameters?.Count ?? 0;
                    SelectedCount = ProjectParameters?.Count(i => i.IsSelected) ?? 0;
                    break;
                case 2:
                    ItemCount = PendingBindings?.Count ?? 0;
                    SelectedCount = PendingBindings?.Count(i => i.IsSelected) ?? 0;
                    break;
                default:
                    ItemCount = 0;
                    SelectedCount = 0;
                    break;
            }
        }

        /// <summary>
        /// Returns null without a loaded path; otherwise opens the file with the path swapped in
        /// and always restores the previous one.
        /// </summary>
        private DefinitionFile GetDefFileTemporarily(UIApplication app)
        {
            if (string.IsNullOrEmpty(CurrentSpFilePath))
                return null;

            string prev = app.Application.SharedParametersFilename;
            try
            {
                app.Application.SharedParametersFilename = CurrentSpFilePath;
                return app.Application.OpenSharedParameterFile();
            }
            finally
            {
                try { app.Application.SharedParametersFilename = prev; } catch { }
            }
        }

        /// <summary>
        /// Detaches handlers and saves settings; later calls return at once.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;

            try
            {
                DetachSharedParameterHandlers();
                DetachProjectParameterHandlers(_projectParameters);
                DetachPendingBindingHandlers(_pendingBindings);

                // Unsubscribes the base class's group filter handler from each filter.
                if (SpGroupFilters != null)
                {
                    foreach (SpGroupFilterModel filter in SpGroupFilters)
                        filter.OnCheckedChanged -= OnSpGroupFilterCheckedChanged;
                }

                // Saves the tab, SP path, group name and instance flag that the constructor reads
                // back; a null path is saved as an empty string.
                AQSettingsManager.Save("ShareParameter", new ShareParameterSettings
                {
                    ActiveTabIndex = ActiveTabIndex,
                    SavedSpFilePath = CurrentSpFilePath ?? string.Empty,
                    LastUsedGroupName = BindGroupName,
                    LastUsedIsInstance = BindIsInstance
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Mirrors AttachSharedParameterHandlers, removing the collection handler and each item's
        /// handler.
        /// </summary>
        private void DetachSharedParameterHandlers()
        {
            if (SharedParameterItems == null)
                return;

            SharedParameterItems.CollectionChanged -= OnSharedParameterItemsCollectionChanged;
            foreach (SharedParameterItemModel item in SharedParameterItems)
                item.PropertyChanged -= OnSharedParameterItemPropertyChanged;
        }
    }
}
