/*
 * Lists the parameters of the open family document, shows each one's formula and its value for the
 * current family type, and lets the user edit, filter, import and export them. On load, every
 * FamilyParameter becomes a FamilyParameterModel in Parameters, and FilteredParameters wraps that
 * collection with the category and name filter. The apply paths (Apply, ApplyImport, ApplySp) turn
 * edited or imported rows into change lists for FamilyFormulaEngine inside a RaiseRevit callback.
 * They then switch back to the WPF dispatcher to update row statuses, reload from the document and
 * report failures. JSON files carry formula rows (ImportItems) and shared parameter setups
 * (SharedParameterItems, from the base class). Filter flags and the active tab are saved on
 * Dispose under the same key the constructor loads them from.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// View model for the family formula window: it reads family parameters from the active family
    /// document, filters them, and queues formula, value and shared parameter writes to run in a
    /// Revit API context.
    /// </summary>
    public class FamilyFomulaModel : SpFileBrowserBase, System.IDisposable
    {
        /// <summary>
        /// Hands the family document to the shared parameter browser base as its target document.
        /// </summary>
        protected override Document SpDoc => Doc;

        /// <summary>
        /// A shared parameter file entry counts as already present if the name matches or if a
        /// shared parameter with the same GUID is found, so a renamed copy of a shared parameter is
        /// also reported.
        /// </summary>
        protected override string CheckExisting(string paramName, Guid guid)
        {
            // Parameters is null until LoadData has run; the null check then yields no match.
            var existing = Parameters?.FirstOrDefault(p => p.Name == paramName || (p.InternalParameter.IsShared && p.InternalParameter.GUID == guid));
            // A non-null string is the status text for an entry that matches; null means no match
            // was found.
            return existing != null ? "Already in Family" : null;
        }

        /// <summary>
        /// Override of the base class hook; here it only shows a success box.
        /// </summary>
        protected override void OnAfterApplyChangeSp()
        {
            AQMessageBox.ShowSuccess("Đã ghi thay đổi vào file Shared Parameter.");
        }

        /// <summary>
        /// Captured once in the constructor and used for every read. The write callbacks use the
        /// document that is active when they run instead.
        /// </summary>
        public Document Doc { get; }
        public UIDocument UiDoc { get; }
        
        public ICommand RefreshCommand { get; }
        public ICommand ApplyCommand { get; }
        public ICommand ClearChangesCommand { get; }
        public ICommand ExportFamilyJsonCommand { get; }
        public ICommand ExportLoadedJsonCommand { get; }
        public ICommand LoadJsonCommand { get; }
        public ICommand ApplyImportCommand { get; }
        public ICommand AddRowCommand { get; }
        public ICommand ExportSpJsonCommand { get; }
        public ICommand LoadSpJsonCommand { get; }
        public ICommand ApplySpCommand { get; }

        /// <summary>
        /// Replaced as a whole by LoadData on every reload, so row objects do not survive a
        /// refresh, apply or clear.
        /// </summary>
        private ObservableCollection<FamilyParameterModel> _parameters;
        public ObservableCollection<FamilyParameterModel> Parameters
        {
            get => _parameters;
            // The setter only notifies. It does not rebuild FilteredParameters, so LoadData sets
            // both.
            set { _parameters = value; OnPropertyChanged(nameof(Parameters)); }
        }

        private ObservableCollection<ImportItemModel> _importItems;
        /// <summary>
        /// Replaced as a whole by LoadJson, and appended to by AddRow.
        /// </summary>
        public ObservableCollection<ImportItemModel> ImportItems
        {
            get => _importItems;
            set { _importItems = value; OnPropertyChanged(nameof(ImportItems)); }
        }

        private int _activeTabIndex;
        public int ActiveTabIndex
        {
            get => _activeTabIndex;
            // The saved tab index is written straight to the field in the constructor, so no
            // change notification is raised on startup.
            set { if (_activeTabIndex != value) { _activeTabIndex = value; OnPropertyChanged(nameof(ActiveTabIndex)); } }
        }

        private ICollectionView _filteredParameters;
        public ICollectionView FilteredParameters
        {
            get => _filteredParameters;
            set { _filteredParameters = value; OnPropertyChanged(nameof(FilteredParameters)); }
        }

        private string _searchText;
        public string SearchText
        {
            get => _searchText;
            // Each of these filter setters refreshes the view, because FilterParameters reads the
            // current property values every time it runs.
            set { if (_searchText != value) { _searchText = value; OnPropertyChanged(nameof(SearchText)); FilteredParameters?.Refresh(); } }
        }

        private bool _showSystemParams = true;
        public bool ShowSystemParams
        {
            get => _showSystemParams;
            set { if (_showSystemParams != value) { _showSystemParams = value; OnPropertyChanged(nameof(ShowSystemParams)); FilteredParameters?.Refresh(); } }
        }

        private bool _showSharedParams = true;
        public bool ShowSharedParams
        {
            get => _showSharedParams;
            set { if (_showSharedParams != value) { _showSharedParams = value; OnPropertyChanged(nameof(ShowSharedParams)); FilteredParameters?.Refresh(); } }
        }

        private bool _showFamilyParams = true;
        public bool ShowFamilyParams
        {
            get => _showFamilyParams;
            set { if (_showFamilyParams != value) { _showFamilyParams = value; OnPropertyChanged(nameof(ShowFamilyParams)); FilteredParameters?.Refresh(); } }
        }

        private bool _selectAllToExport;
        public bool SelectAllToExport
        {
            get => _selectAllToExport;
            set
            {
                // Only rows that pass the current filter are ticked or unticked, so hidden rows
                // keep their export selection.
                if (_selectAllToExport != value)
                {
                    _selectAllToExport = value;
                    OnPropertyChanged(nameof(SelectAllToExport));
                    if (FilteredParameters != null)
                    {
                        foreach (FamilyParameterModel p in FilteredParameters)
                        {
                            p.IsSelectedToExport = value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// All reads come from uiDoc.Document, which is kept as Doc for the lifetime of the window.
        /// </summary>
        public FamilyFomulaModel(UIDocument uiDoc)
        {
            UiDoc = uiDoc;
            Doc = uiDoc.Document;

            // The filter flags and tab index are restored into the fields directly, before the
            // view exists, so no Refresh runs on a null view.
            var settings = AQSettingsManager.Load<FamilyFomulaSettings>("FamilyFomula");
            _showSystemParams = settings.ShowSystemParams;
            _showSharedParams = settings.ShowSharedParams;
            _showFamilyParams = settings.ShowFamilyParams;
            _activeTabIndex = settings.ActiveTabIndex;

            // Each command wraps one parameterless private method of this class.
            RefreshCommand = new RelayCommand(Refresh);
            ApplyCommand = new RelayCommand(Apply);
            ClearChangesCommand = new RelayCommand(ClearChanges);
            ExportFamilyJsonCommand = new RelayCommand(ExportFamilyJson);
            ExportLoadedJsonCommand = new RelayCommand(ExportLoadedJson);
            LoadJsonCommand = new RelayCommand(LoadJson);
            ApplyImportCommand = new RelayCommand(ApplyImport);
            AddRowCommand = new RelayCommand(AddRow);
            ExportSpJsonCommand = new RelayCommand(ExportSpJson);
            LoadSpJsonCommand = new RelayCommand(LoadSpJson);
            ApplySpCommand = new RelayCommand(ApplySp);

            // Starts empty rather than null, so AddRow and the import checks have a collection to
            // work with.
            ImportItems = new ObservableCollection<ImportItemModel>();

            // Runs last so the filter flags are already set when the view is built.
            LoadData();
        }

        /// <summary>
        /// Rebuilds every row from the family manager and sets StatusText to "Ready". For this
        /// reason, callers that report a result set their status after calling it.
        /// </summary>
        private void LoadData()
        {
            var list = new ObservableCollection<FamilyParameterModel>();
            var famMgr = Doc.FamilyManager;
            // If the document has no family manager, Parameters and FilteredParameters stay as
            // they were.
            if (famMgr == null) return;

            // The row order follows the order in which the family manager enumerates its
            // parameters.
            foreach (FamilyParameter param in famMgr.Parameters)
            {
                // A parameter without a formula gets an empty string, so the row never holds a
                // null formula.
                string formula = param.Formula ?? string.Empty;
                string valStr = string.Empty;
                // The current type can be null. In that case every row is shown with an empty
                // value but keeps its formula.
                var type = famMgr.CurrentType;
                // Values are read only for the current family type. ElementId parameters and
                // parameters with no value get an empty string.
                if (type != null && param.StorageType != StorageType.ElementId && type.HasValue(param))
                {
                    switch (param.StorageType)
                    {
                        // For a Double parameter the nullable read is turned into 0 when it has no
                        // value.
                        case StorageType.Double:
                            // The internal value is passed to UnitFormatUtils in Revit internal
                            // units. Specs that cannot be measured fall back to the raw number.
                            double val = type.AsDouble(param) ?? 0;
                            var dataType = param.Definition.GetDataType();
                            if (dataType != null && UnitUtils.IsMeasurableSpec(dataType))
                                valStr = UnitFormatUtils.Format(Doc.GetUnits(), dataType, val, false);
                            else
                                valStr = val.ToString();
                            break;
                        // The nullable integer is formatted directly. A null value gives an empty
                        // string.
                        case StorageType.Integer:
                            valStr = type.AsInteger(param).ToString();
                            break;
                        case StorageType.String:
                            valStr = type.AsString(param);
                            break;
                    }
                }

                // Each row keeps a reference to the Revit FamilyParameter. CheckExisting and
                // LoadSpJson read IsShared and GUID from it.
                var model = new FamilyParameterModel(param, valStr, formula);
                list.Add(model);
            }

            Parameters = list;
            // Rebuilding the list swaps in a new default view, so the filter has to be attached
            // again on every load.
            FilteredParameters = CollectionViewSource.GetDefaultView(Parameters);
            // FilterParameters is called by the view for each row whenever the view refreshes.
            FilteredParameters.Filter = FilterParameters;
            StatusText = "Ready";
        }

        /// <summary>
        /// The three category flags are tested first, then the name. For example, with SearchText
        /// "wid" and family parameters shown, a family parameter named "Width" passes, because the
        /// substring match ignores case. Whitespace-only search text turns off the name test.
        /// </summary>
        private bool FilterParameters(object obj)
        {
            // Anything that is not a parameter row is hidden.
            if (obj is not FamilyParameterModel p)
                return false;

            // Check system, shared, family filters first
            if (p.Category == ParameterCategory.System && !ShowSystemParams) return false;
            if (p.Category == ParameterCategory.Shared && !ShowSharedParams) return false;
            if (p.Category == ParameterCategory.Family && !ShowFamilyParams) return false;

            if (!string.IsNullOrWhiteSpace(SearchText))
                if (!p.Name.Contains(SearchText, System.StringComparison.OrdinalIgnoreCase)) return false;

            return true;
        }

        private void Refresh()
        {
            // Clearing the search triggers a refresh on the old view before LoadData replaces it.
            SearchText = string.Empty;
            LoadData();
        }

        /// <summary>
        /// Collects edited rows into FamilyFormulaChange records. A row's value is sent only when
        /// its formula is blank and its value text differs from the value it was loaded with. For
        /// example, a row with an empty formula and value "1200", loaded as "1000", gets ApplyValue
        /// true. A row whose formula is "Width * 2" gets ApplyValue false, and only the formula is
        /// written.
        /// </summary>
        private void Apply()
        {
            // Parameters is null when LoadData returned early, and then nothing is applied.
            if (Parameters == null) return;
            // Read-only rows are skipped even when they were edited.
            var modified = Parameters.Where(p => p.IsModified && !p.IsReadOnly).ToList();
            if (modified.Count == 0)
            {
                StatusText = "Không có dòng nào đã sửa.";
                return;
            }

            var changes = new List<FamilyFormulaChange>();
            foreach (var p in modified)
            {
                // NewValueString is always filled in, but the ApplyValue flag decides whether the
                // engine should use it.
                changes.Add(new FamilyFormulaChange
                {
                    ParameterName = p.Name,
                    NewFormula = p.Formula,
                    NewValueString = p.ValueString,
                    ApplyValue = string.IsNullOrWhiteSpace(p.Formula) && p.ValueString != p.OriginalValueString
                });
            }

            // IsLoading stays true until the dispatcher callback below clears it after the write.
            IsLoading = true;
            StatusText = "Đang ghi công thức...";
            // The document change runs through RaiseRevit, and the UI update is marshalled back to
            // the WPF dispatcher.
            RaiseRevit(app =>
            {
                // The write targets the active document when the callback runs, not the Doc field
                // captured in the constructor.
                var result = FamilyFormulaEngine.ApplyFormulas(app.ActiveUIDocument.Document, changes);
                // Dispatcher.Invoke is synchronous, so the callback waits for the UI update to
                // finish before it returns.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    IsLoading = false;
                    // Reloading after the write replaces every row, so unsaved edits on other rows
                    // are dropped.
                    LoadData();
                    // This is set after LoadData, because LoadData would otherwise overwrite the
                    // result with "Ready". For example, 4 applied out of 5 requested with one
                    // failure gives "Xong: đã ghi 4/5. Lỗi: 1."
                    StatusText = FormatFormulaStatus("ghi", result);
                    ShowFailures("Không ghi được một số tham số:", result.Failed);
                });
            });
        }

        /// <summary>
        /// The same LoadData call is also used to rebuild the rows after each apply.
        /// </summary>
        private void ClearChanges()
        {
            // Discarding edits is done by rereading everything from the document.
            LoadData();
        }

        /// <summary>
        /// Writes the formulas of ticked family rows to a JSON file. They are stored as
        /// ImportItemModel objects, so LoadJson can read the file back.
        /// </summary>
        private void ExportFamilyJson()
        {
            if (Parameters == null) return;
            // The selection is taken from all of Parameters, not from the filtered view, so ticked
            // rows that are hidden by the filter are exported too.
            var selectedItems = Parameters.Where(p => p.IsSelectedToExport).Select(p => new ImportItemModel
            {
                ParameterName = p.Name,
                TargetFormula = p.Formula
            }).ToList();

            if (selectedItems.Count == 0)
            {
                AQMessageBox.ShowWarning("Chưa tick công thức nào để xuất JSON.");
                return;
            }

            var dlg = new SaveFileDialog
            {
                Filter = "JSON files (*.json)|*.json",
                Title = "Export Selected Family Formulas to JSON"
            };

            // ShowDialog returns a nullable bool, and a cancelled dialog writes nothing.
            if (dlg.ShowDialog() == true)
            {
                // The finally block clears IsLoading even when serializing or writing the file
                // throws.
                IsLoading = true;
                try
                {
                    var options = new JsonSerializerOptions { WriteIndented = true };
                    string jsonStr = JsonSerializer.Serialize(selectedItems, options);
                    File.WriteAllText(dlg.FileName, jsonStr);
                    StatusText = $"Xong: đã xuất {selectedItems.Count} công thức ra JSON.";
                }
                catch (System.Exception ex)
                {
                    // On failure the status text is left as it was, and the error is only shown in
                    // a box.
                    AQMessageBox.ShowError($"Không ghi được JSON:\n{ex.Message}");
                }
                finally
                {
                    IsLoading = false;
                }
            }
        }

        /// <summary>
        /// Copies only the name and formula of each ticked import row, so Status, CanApply and
        /// selection are not carried over. They are worked out again when the file is loaded.
        /// </summary>
        private void ExportLoadedJson()
        {
            // With no import rows there is nothing to export, and no warning is shown.
            if (ImportItems == null || ImportItems.Count == 0) return;
            var selectedItems = ImportItems.Where(i => i.IsSelected).Select(i => new ImportItemModel
            {
                ParameterName = i.ParameterName,
                TargetFormula = i.TargetFormula
            }).ToList();

            if (selectedItems.Count == 0)
            {
                AQMessageBox.ShowWarning("Chưa tick công thức đã nạp nào để xuất JSON.");
                return;
            }

            var dlg = new SaveFileDialog
            {
                Filter = "JSON files (*.json)|*.json",
                Title = "Save Selected Loaded Formulas as JSON"
            };

            if (dlg.ShowDialog() == true)
            {
                IsLoading = true;
                try
                {
                    var options = new JsonSerializerOptions { WriteIndented = true };
                    string jsonStr = JsonSerializer.Serialize(selectedItems, options);
                    File.WriteAllText(dlg.FileName, jsonStr);
                    StatusText = $"Xong: đã lưu {selectedItems.Count} công thức đã nạp ra JSON.";
                }
                catch (System.Exception ex)
                {
                    AQMessageBox.ShowError($"Không ghi được JSON:\n{ex.Message}");
                }
                finally
                {
                    IsLoading = false;
                }
            }
        }

        /// <summary>
        /// Reads formula rows from a JSON file and marks each one against the current Parameters. A
        /// row is "Missing in Family" if no parameter has that name, "Read-Only in Family" if the
        /// parameter is read-only, and "Ready" otherwise. Only Ready rows are ticked and can be
        /// applied.
        /// </summary>
        private void LoadJson()
        {
            var dlg = new OpenFileDialog
            {
                Filter = "JSON files (*.json)|*.json",
                Title = "Import Formulas from JSON"
            };

            if (dlg.ShowDialog() == true)
            {
                IsLoading = true;
                StatusText = "Đang nạp JSON công thức...";
                try
                {
                    string jsonStr = File.ReadAllText(dlg.FileName);
                    // A file that deserializes to null leaves ImportItems unchanged and gives no
                    // message.
                    var items = JsonSerializer.Deserialize<ObservableCollection<ImportItemModel>>(jsonStr);
                    if (items != null)
                    {
                        foreach (var item in items)
                        {
                            // Import rows are matched to family parameters by exact,
                            // case-sensitive name only.
                            var param = Parameters.FirstOrDefault(p => p.Name == item.ParameterName);
                            if (param == null)
                            {
                                item.Status = "Missing in Family";
                                item.CanApply = false;
                                item.IsSelected = false;
                            }
                            else if (param.IsReadOnly)
                            {
                                item.Status = "Read-Only in Family";
                                item.CanApply = false;
                                item.IsSelected = false;
                            }
                            else
                            {
                                item.Status = "Ready";
                                item.CanApply = true;
                                item.IsSelected = true;
                            }
                        }
                        // ImportItems is swapped only after every row has been checked. A read or
                        // match that throws therefore leaves the previous rows, including draft
                        // rows, untouched.
                        ImportItems = items;
                        StatusText = "Xong: đã nạp công thức từ JSON.";
                    }
                }
                catch (System.Exception ex)
                {
                    // The status is reset before the error box, so "Đang nạp..." does not stay on
                    // screen.
                    StatusText = "Sẵn sàng";
                    AQMessageBox.ShowError($"Không đọc được JSON:\n{ex.Message}");
                }
                finally
                {
                    IsLoading = false;
                }
            }
        }

        /// <summary>
        /// Sends only rows that are both ticked and marked CanApply by LoadJson, as formula-only
        /// changes.
        /// </summary>
        private void ApplyImport()
        {
            if (ImportItems == null || ImportItems.Count == 0) return;
            var itemsToApply = ImportItems.Where(i => i.IsSelected && i.CanApply).ToList();
            if (itemsToApply.Count == 0)
            {
                StatusText = "Không có công thức hợp lệ để áp.";
                return;
            }

            var changes = new List<FamilyFormulaChange>();
            foreach (var item in itemsToApply)
            {
                // ApplyValue is always false here, so an import writes formulas and never values.
                changes.Add(new FamilyFormulaChange
                {
                    ParameterName = item.ParameterName,
                    NewFormula = item.TargetFormula,
                    ApplyValue = false
                });
            }

            IsLoading = true;
            StatusText = "Đang áp công thức đã nạp...";
            RaiseRevit(app =>
            {
                var result = FamilyFormulaEngine.ApplyFormulas(app.ActiveUIDocument.Document, changes);
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // Row statuses are set before LoadData. LoadData rebuilds only Parameters, so
                    // these statuses remain on the import rows.
                    foreach (var item in itemsToApply)
                    {
                        // Failures are matched back to rows by parameter name. If two rows share a
                        // name, both get the first failure.
                        var fail = result.Failed.FirstOrDefault(f => f.Name == item.ParameterName);
                        // A row with no matching failure becomes "Success" only when at least one
                        // change was applied. Otherwise it keeps its earlier status.
                        if (fail != null)
                        {
                            item.Status = $"Error: {fail.Reason}";
                        }
                        else if (result.Applied > 0)
                        {
                            item.Status = "Success";
                        }
                    }
                    IsLoading = false;
                    LoadData();
                    StatusText = FormatFormulaStatus("áp", result);
                    ShowFailures("Không áp được một số công thức:", result.Failed);
                });
            });
        }

        /// <summary>
        /// Appends a draft row with a placeholder name and formula "0". It starts with CanApply
        /// false and is ticked.
        /// </summary>
        private void AddRow()
        {
            if (ImportItems == null) ImportItems = new ObservableCollection<ImportItemModel>();
            ImportItems.Add(new ImportItemModel
            {
                ParameterName = "New_Parameter",
                TargetFormula = "0",
                Status = "Draft",
                CanApply = false,
                IsSelected = true
            });
        }

        /// <summary>
        /// Serializes the ticked shared parameter rows as they are, including their status fields,
        /// unlike the formula exports, which copy only name and formula.
        /// </summary>
        private void ExportSpJson()
        {
            if (SharedParameterItems == null || SharedParameterItems.Count == 0) return;
            var selectedItems = SharedParameterItems.Where(i => i.IsSelected).ToList();

            if (selectedItems.Count == 0)
            {
                AQMessageBox.ShowWarning("Chưa tick shared parameter nào để xuất JSON.");
                return;
            }

            var dlg = new SaveFileDialog
            {
                Filter = "JSON files (*.json)|*.json",
                Title = "Export Shared Parameter Configurations"
            };

            if (dlg.ShowDialog() == true)
            {
                try
                {
                    var options = new JsonSerializerOptions { WriteIndented = true };
                    string jsonStr = JsonSerializer.Serialize(selectedItems, options);
                    File.WriteAllText(dlg.FileName, jsonStr);
                    AQMessageBox.ShowSuccess($"Đã xuất {selectedItems.Count} cấu hình Shared Parameter.");
                }
                catch (System.Exception ex)
                {
                    AQMessageBox.ShowError($"Không ghi được JSON:\n{ex.Message}");
                }
            }
        }

        /// <summary>
        /// Loads shared parameter setups from JSON. Rows already in the family are unticked and
        /// cannot be applied. All other rows are ticked and marked as waiting to be matched against
        /// the shared parameter file.
        /// </summary>
        private void LoadSpJson()
        {
            var dlg = new OpenFileDialog
            {
                Filter = "JSON files (*.json)|*.json",
                Title = "Import Shared Parameter Configurations"
            };

            if (dlg.ShowDialog() == true)
            {
                try
                {
                    string jsonStr = File.ReadAllText(dlg.FileName);
                    // Imported setups are checked against the family by name or shared GUID, the
                    // same rule CheckExisting uses.
                    var items = JsonSerializer.Deserialize<ObservableCollection<SharedParameterItemModel>>(jsonStr);
                    if (items != null)
                    {
                        foreach (var item in items)
                        {
                            // Parameters is read here without a null check. An exception from this
                            // or from reading the file ends in the error box and leaves
                            // SharedParameterItems as it was.
                            var exists = Parameters.FirstOrDefault(p =>
                                p.Name == item.ParameterName ||
                                (p.InternalParameter.IsShared && p.InternalParameter.GUID == item.Guid));
                            if (exists != null)
                            {
                                item.Status = "Already in Family";
                                item.CanApply = false;
                                item.IsSelected = false;
                            }
                            else
                            {
                                item.Status = "Waiting for SP File matching";
                                item.CanApply = true;
                                item.IsSelected = true;
                            }
                        }
                        // Replaces all earlier shared parameter rows with the loaded ones.
                        SharedParameterItems = items;
                    }
                }
                catch (System.Exception ex)
                {
                    AQMessageBox.ShowError($"Không đọc được JSON:\n{ex.Message}");
                }
            }
        }

        /// <summary>
        /// Builds one FamilySharedAddItem per ticked, applicable row and passes them to the engine
        /// in a single RaiseRevit callback.
        /// </summary>
        private void ApplySp()
        {
            if (SharedParameterItems == null || SharedParameterItems.Count == 0) return;
            var itemsToApply = SharedParameterItems.Where(i => i.IsSelected && i.CanApply).ToList();
            if (itemsToApply.Count == 0)
            {
                StatusText = "Chưa tick shared parameter hợp lệ.";
                return;
            }

            var addItems = new List<FamilySharedAddItem>();
            foreach (var item in itemsToApply)
            {
                // The data type sent is DataTypeId when it is non-empty, otherwise the DataType
                // label. The row's GroupName becomes the family group, and SpFileGroup is passed
                // on separately.
                addItems.Add(new FamilySharedAddItem
                {
                    ParameterName = item.ParameterName,
                    Guid = item.Guid,
                    DataTypeLabelOrTypeId = string.IsNullOrEmpty(item.DataTypeId) ? item.DataType : item.DataTypeId,
                    SpFileGroup = item.SpFileGroup,
                    FamilyGroupName = item.GroupName,
                    IsInstance = item.IsInstance
                });
            }

            IsLoading = true;
            StatusText = "Đang thêm shared parameter vào family...";
            RaiseRevit(app =>
            {
                // This call needs the Application as well as the document, since the result can
                // report definitions added to the shared parameter file.
                var result = FamilyFormulaEngine.AddSharedParameters(app.Application, app.ActiveUIDocument.Document, addItems);
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    foreach (var item in itemsToApply)
                    {
                        // As in ApplyImport, failures are matched back to rows by parameter name.
                        var fail = result.Failed.FirstOrDefault(f => f.Name == item.ParameterName);
                        if (fail != null)
                        {
                            item.Status = $"Error: {fail.Reason}";
                        }
                        else
                        {
                            item.Status = "Success";
                            item.CanApply = false;
                            // Added rows are locked so that a second apply cannot try to add them
                            // again.
                            item.IsSelected = false;
                        }
                    }
                    // The same order as in Apply: clear loading, reload the parameters, then set
                    // the status so that "Ready" does not overwrite it.
                    IsLoading = false;
                    LoadData();
                    StatusText = FormatAddSpStatus(result);
                    ShowFailures("Không thêm được một số shared parameter:", result.Failed);
                });
            });
        }

        /// <summary>
        /// Without failures only the applied count is shown. With failures the text shows applied
        /// out of requested and the failure count.
        /// </summary>
        private static string FormatFormulaStatus(string verb, FamilyFormulaApplyResult result)
        {
            if (result.Failed.Count == 0)
                return $"Xong: đã {verb} {result.Applied} tham số.";
            return $"Xong: đã {verb} {result.Applied}/{result.Requested}. Lỗi: {result.Failed.Count}.";
        }

        /// <summary>
        /// The shared parameter file note is added only when AddedToSpFile is positive, and the
        /// failure count only when there is at least one failure.
        /// </summary>
        private static string FormatAddSpStatus(FamilyFormulaApplyResult result)
        {
            // Example: Applied 3, AddedToSpFile 1, one failure gives "Xong: thêm 3 shared
            // parameter vào family (bù 1 definition vào file SP). Lỗi: 1."
            var text = $"Xong: thêm {result.Applied} shared parameter vào family";
            if (result.AddedToSpFile > 0)
                text += $" (bù {result.AddedToSpFile} definition vào file SP)";
            if (result.Failed.Count > 0)
                text += $". Lỗi: {result.Failed.Count}";
            return text + ".";
        }

        /// <summary>
        /// Shows nothing for a null or empty list. Otherwise it shows one "Name: Reason" line per
        /// failure under the title.
        /// </summary>
        private static void ShowFailures(string title, List<FamilyFormulaRowFailure> failed)
        {
            if (failed == null || failed.Count == 0) return;
            var lines = failed.Select(f => $"{f.Name}: {f.Reason}");
            AQMessageBox.ShowWarning($"{title}\n\n" + string.Join("\n", lines));
        }

        /// <summary>
        /// Dispose saves the filter flags and active tab. Any exception while saving is swallowed,
        /// so closing never fails on settings.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // The key must match the one used by the Load call in the constructor, or the
                // saved flags would not be restored.
                AQSettingsManager.Save("FamilyFomula", new FamilyFomulaSettings
                {
                    ShowSystemParams = this.ShowSystemParams,
                    ShowSharedParams = this.ShowSharedParams,
                    ShowFamilyParams = this.ShowFamilyParams,
                    ActiveTabIndex = this.ActiveTabIndex
                });
            }
            catch { }
        }
    }
}
