/*
 * View model for a WPF window that replaces parameters of the open family document with shared
 * parameters. LoadData builds one row per family parameter, showing its current-type value and
 * formula, and a filtered view hides rows by category and search text. The shared parameter file
 * browsing comes from SpFileBrowserBase: ApplySp turns the ticked items into
 * ConfirmedSharedParameters, and each row resolves its target from that list by name. Ticked pairs
 * go to ReplaceParameterEngine inside a RaiseRevit callback, or are exported to JSON and later
 * reloaded, validated and executed as profiles. Filter toggles and the active tab are read from
 * settings in the constructor and written back in Dispose.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace FenbeVel
{
    /// <summary>
    /// Dispose must be called to persist the window settings and detach the group-filter handlers
    /// hooked in the base class.
    /// </summary>
    public class ReplaceParameterModel : SpFileBrowserBase, IDisposable
    {
        private UIDocument _uidoc;
        private Document _doc;
        private ObservableCollection<ReplaceFamilyParameterModel> _parameters;
        private ICollectionView _filteredParameters;
        private string _searchText;
        private bool _showSystemParams;
        private bool _selectAllToExport;
        private ObservableCollection<SharedParameterItemModel> _confirmedSharedParameters;
        private bool _selectAllLoadedProfiles;
        private ObservableCollection<LoadedReplacementItemModel> _loadedReplacementProfiles;
        private int _activeTabIndex;

        /// <summary>
        /// Gives the base class the family document that is used for shared parameter checks.
        /// </summary>
        protected override Document SpDoc => _doc;

        protected override bool SelectAllRequiresCanApply => false;

        /// <summary>
        /// A shared parameter file entry is flagged when any family parameter has the same name
        /// (exact, case-sensitive) or is shared with the same GUID; null means no clash or no
        /// FamilyManager.
        /// </summary>
        protected override string CheckExisting(string paramName, Guid guid)
        {
            var fm = _doc?.FamilyManager;
            if (fm == null) return null;
            foreach (FamilyParameter p in fm.Parameters)
            {
                if (p.Definition.Name == paramName || (p.IsShared && p.GUID == guid))
                    return "Already in Family";
            }
            return null;
        }

        protected override void OnAfterApplyChangeSp()
        {
            AQMessageBox.ShowSuccess("Applied changes to Shared Parameter file.");
        }

        /// <summary>
        /// Pre-ticks the entries CheckExisting flagged, so the status text here must stay identical
        /// to the one returned there.
        /// </summary>
        protected override void PostProcessParsedItems(ObservableCollection<SharedParameterItemModel> newItems)
        {
            foreach (var item in newItems)
            {
                if (item.Status == "Already in Family")
                    item.IsSelected = true;
            }
        }

        /// <summary>
        /// Defaults only; the constructor overwrites both with the saved settings.
        /// </summary>
        private bool _showSharedParams = true;
        private bool _showFamilyParams = true;

        /// <summary>
        /// Settings are applied before LoadData so the first filter pass already uses the saved
        /// category toggles.
        /// </summary>
        public ReplaceParameterModel(UIDocument uidoc)
        {
            _uidoc = uidoc;
            _doc = uidoc.Document;

            // Uses the same "ReplaceParameter" key that Dispose saves under.
            var settings = AQSettingsManager.Load<ReplaceParameterSettings>("ReplaceParameter");
            _showSystemParams = settings.ShowSystemParams;
            _showSharedParams = settings.ShowSharedParams;
            _showFamilyParams = settings.ShowFamilyParams;
            _activeTabIndex = settings.ActiveTabIndex;

            RefreshCommand = new RelayCommand(Refresh);
            ApplyCommand = new RelayCommand(Apply);
            CancelFamilyParamChangeCommand = new RelayCommand(CancelFamilyParamChange);
            ExportFamilyJsonCommand = new RelayCommand(ExportFamilyJson);
            ApplySpCommand = new RelayCommand(ApplySp);
            LoadJsonProfileCommand = new RelayCommand(LoadJsonProfile);
            ExecuteReplacementsCommand = new RelayCommand(ExecuteReplacements);
            // Starts empty so the profile grid and SelectAllLoadedProfiles have a collection
            // before any JSON is loaded.
            LoadedReplacementProfiles = new ObservableCollection<LoadedReplacementItemModel>();

            LoadData();
        }

        public ICommand RefreshCommand { get; }
        public ICommand ApplyCommand { get; }
        public ICommand CancelFamilyParamChangeCommand { get; }
        public ICommand ExportFamilyJsonCommand { get; }

        public ObservableCollection<ReplaceFamilyParameterModel> Parameters
        {
            get => _parameters;
            set { _parameters = value; OnPropertyChanged(); }
        }

        public ICollectionView FilteredParameters
        {
            get => _filteredParameters;
            set { _filteredParameters = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Each change re-runs FilterParameters over the view; setting the same value does nothing.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (_searchText != value)
                {
                    _searchText = value;
                    OnPropertyChanged();
                    FilteredParameters?.Refresh();
                }
            }
        }

        /// <summary>
        /// The three category toggles follow the same pattern and are all saved in Dispose.
        /// </summary>
        public bool ShowSystemParams
        {
            get => _showSystemParams;
            set
            {
                if (_showSystemParams != value)
                {
                    _showSystemParams = value;
                    OnPropertyChanged();
                    FilteredParameters?.Refresh();
                }
            }
        }

        public bool ShowSharedParams
        {
            get => _showSharedParams;
            set
            {
                if (_showSharedParams != value)
                {
                    _showSharedParams = value;
                    OnPropertyChanged();
                    FilteredParameters?.Refresh();
                }
            }
        }

        public bool ShowFamilyParams
        {
            get => _showFamilyParams;
            set
            {
                if (_showFamilyParams != value)
                {
                    _showFamilyParams = value;
                    OnPropertyChanged();
                    FilteredParameters?.Refresh();
                }
            }
        }

        /// <summary>
        /// Only rows visible through the current filter are changed; hidden rows keep their tick.
        /// Setting the value it already holds does nothing, even if rows were edited one by one
        /// since.
        /// </summary>
        public bool SelectAllToExport
        {
            get => _selectAllToExport;
            set
            {
                if (_selectAllToExport != value)
                {
                    _selectAllToExport = value;
                    OnPropertyChanged();
                    if (FilteredParameters != null)
                    {
                        foreach (ReplaceFamilyParameterModel p in FilteredParameters)
                        {
                            p.IsSelectedToExport = value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds every row and a new view from the document, so ticks and chosen targets on
        /// earlier rows are dropped. With no FamilyManager it returns before touching Parameters,
        /// leaving the previous list in place.
        /// </summary>
        private void LoadData()
        {
            var list = new ObservableCollection<ReplaceFamilyParameterModel>();
            var fm = _doc.FamilyManager;
            if (fm == null) return;

            foreach (FamilyParameter fp in fm.Parameters)
            {
                var formula = fp.Formula ?? string.Empty;
                var currentValueStr = string.Empty;
                var type = fm.CurrentType;
                // A value is read only when a current type exists, the parameter has storage and
                // that type holds a value; otherwise the row shows an empty string.
                if (type != null && fp.StorageType != StorageType.None && type.HasValue(fp))
                {
                    switch (fp.StorageType)
                    {
                        case StorageType.Double:
                            // A null AsDouble result is shown as 0.
                            double val = type.AsDouble(fp) ?? 0.0;
                            var specTypeId = fp.Definition.GetDataType();
                            // Measurable specs are formatted with the document's unit settings, so
                            // a length shows in display units rather than Revit's internal value;
                            // other doubles use plain ToString.
                            if (specTypeId != null && UnitUtils.IsMeasurableSpec(specTypeId))
                            {
                                currentValueStr = UnitFormatUtils.Format(_doc.GetUnits(), specTypeId, val, false);
                            }
                            else currentValueStr = val.ToString();
                            break;
                        // Storage types other than Double, Integer and String, such as ElementId,
                        // leave the value empty.
                        case StorageType.Integer:
                            currentValueStr = type.AsInteger(fp).ToString();
                            break;
                        case StorageType.String:
                            currentValueStr = type.AsString(fp);
                            break;
                    }
                }
                // The row receives ResolveSharedParameter so it can look up its target among the
                // confirmed shared parameters by name.
                var vmModel = new ReplaceFamilyParameterModel(fp, currentValueStr, formula, false, ResolveSharedParameter);
                list.Add(vmModel);
            }
            Parameters = list;
            // The filter is attached to the collection's default view, which every toggle and
            // search change then refreshes.
            FilteredParameters = CollectionViewSource.GetDefaultView(Parameters);
            FilteredParameters.Filter = FilterParameters;
            // Cleared on every load, so any status meant to survive a reload has to be set after
            // LoadData.
            StatusText = "";
        }

        /// <summary>
        /// Asks every row, visible or not, to Revert.
        /// </summary>
        private void CancelFamilyParamChange()
        {
            if (Parameters == null) return;
            foreach (var p in Parameters)
                p.Revert();
        }

        /// <summary>
        /// Returns null until ApplySp has confirmed a list; names compare case-insensitively and
        /// the first match wins on duplicates.
        /// </summary>
        private SharedParameterItemModel ResolveSharedParameter(string name)
        {
            if (ConfirmedSharedParameters == null) return null;
            return ConfirmedSharedParameters.FirstOrDefault(sp =>
                string.Equals(sp.ParameterName, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A row is hidden when its category toggle is off, or when a non-blank search text is not
        /// a case-insensitive part of its name; for example "wid" keeps "Width". Blank or
        /// whitespace search shows all rows.
        /// </summary>
        private bool FilterParameters(object obj)
        {
            if (!(obj is ReplaceFamilyParameterModel p)) return false;
            if (p.Category == ParameterCategory.System && !ShowSystemParams) return false;
            if (p.Category == ParameterCategory.Shared && !ShowSharedParams) return false;
            if (p.Category == ParameterCategory.Family && !ShowFamilyParams) return false;
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                if (!p.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        private void Refresh()
        {
            // Clearing the search refreshes the old view before LoadData replaces it.
            SearchText = string.Empty;
            LoadData();
        }

        /// <summary>
        /// Only rows that are ticked and already have a target shared parameter are sent.
        /// </summary>
        private void Apply()
        {
            if (Parameters == null) return;
            var replacements = Parameters
                .Where(p => p.IsSelectedToExport && p.TargetSharedParameter != null)
                .ToList();
            if (replacements.Count == 0)
            {
                AQMessageBox.ShowWarning("Chưa tick tham số nào đã chọn Shared Parameter đích.");
                return;
            }

            // Mappings are built on the UI thread, so the Revit callback works from this list
            // rather than from the rows.
            var mappings = ToMappings(replacements);

            IsLoading = true;
            StatusText = "Đang thay tham số...";
            RaiseRevit(app =>
            {
                // Runs against the document that is active when Revit invokes the callback.
                var result = ReplaceParameterEngine.Replace(app.Application, app.ActiveUIDocument.Document, mappings);
                // Results return to the UI thread through the dispatcher; StatusText is set after
                // LoadData because LoadData clears it.
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    IsLoading = false;
                    LoadData();
                    StatusText = FormatReplaceStatus(result);
                    ShowReplaceFailures(result.Failed);
                }, DispatcherPriority.Background);
            });
        }

        /// <summary>
        /// Writes the same selection Apply would use, keeping both names, type labels and type ids
        /// for each pair, with the GUID stored as text.
        /// </summary>
        private void ExportFamilyJson()
        {
            if (Parameters == null) return;
            var replacements = Parameters
                .Where(p => p.IsSelectedToExport && p.TargetSharedParameter != null)
                .Select(p => new ReplaceParameterExportItem()
                {
                    OriginalParameterName = p.Name,
                    OriginalDataType = p.DataType,
                    TargetParameterName = p.TargetSharedParameter.ParameterName,
                    TargetGuid = p.TargetSharedParameter.Guid.ToString(),
                    TargetDataType = p.TargetSharedParameter.DataType,
                    OriginalDataTypeId = p.DataTypeId,
                    TargetDataTypeId = p.TargetSharedParameter.DataTypeId
                })
                .ToList();
            if (replacements.Count == 0)
            {
                AQMessageBox.ShowWarning("Chưa có cặp thay thế hợp lệ để xuất. Tick dòng và chọn Shared Parameter đích.");
                return;
            }

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "JSON files (*.json)|*.json",
                Title = "Export Selected Replacing Parameters to JSON"
            };

            // ShowDialog returns a nullable bool; cancelling or closing writes nothing.
            if (dlg.ShowDialog() == true)
            {
                IsLoading = true;
                try
                {
                    // Serializes a JSON array of ReplaceParameterExportItem with the property
                    // names as declared, which is the shape LoadJsonProfile reads back.
                    var options = new JsonSerializerOptions { WriteIndented = true };
                    var json = JsonSerializer.Serialize(replacements, options);
                    File.WriteAllText(dlg.FileName, json);
                    StatusText = $"Xong: đã xuất {replacements.Count} cặp thay thế ra JSON.";
                }
                catch (Exception ex)
                {
                    // On failure the status is reset and the error is shown; IsLoading is cleared
                    // in finally either way.
                    StatusText = "Ready";
                    AQMessageBox.ShowError("Không xuất được JSON: " + ex.Message);
                }
                finally
                {
                    IsLoading = false;
                }
            }
        }

        public ICommand ApplySpCommand { get; set; }

        public ObservableCollection<SharedParameterItemModel> ConfirmedSharedParameters
        {
            get => _confirmedSharedParameters;
            set { _confirmedSharedParameters = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Confirms the ticked shared parameters as replacement targets and switches to the second
        /// tab.
        /// </summary>
        private void ApplySp()
        {
            // Checks the base class's filtered view, so entries hidden by its filters count as
            // absent.
            if (FilteredSharedParameters == null || FilteredSharedParameters.IsEmpty)
            {
                AQMessageBox.ShowWarning("Chưa có shared parameter. Hãy nạp file Shared Parameter trước.");
                return;
            }

            // Enumerating the view yields only visible items, so ticked but hidden entries are not
            // confirmed.
            var ticked = FilteredSharedParameters.Cast<SharedParameterItemModel>().Where(i => i.IsSelected).ToList();
            if (ticked.Count == 0)
            {
                AQMessageBox.ShowWarning("Chưa tick shared parameter nào.");
                return;
            }

            // Replaces the confirmed list wholesale, so targets from an earlier confirmation are
            // no longer resolvable by name.
            ConfirmedSharedParameters = new ObservableCollection<SharedParameterItemModel>(ticked);
            StatusText = $"Xong: {ticked.Count} shared parameter sẵn làm đích thay thế.";
            ActiveTabIndex = 1;
        }

        public ICommand LoadJsonProfileCommand { get; set; }
        public ICommand ExecuteReplacementsCommand { get; set; }

        /// <summary>
        /// Ticks every loaded profile, invalid ones included; ExecuteReplacements skips those
        /// later.
        /// </summary>
        public bool SelectAllLoadedProfiles
        {
            get => _selectAllLoadedProfiles;
            set
            {
                if (_selectAllLoadedProfiles != value)
                {
                    _selectAllLoadedProfiles = value;
                    OnPropertyChanged();
                    if (_loadedReplacementProfiles != null)
                    {
                        foreach (var p in _loadedReplacementProfiles)
                            p.IsSelected = value;
                    }
                }
            }
        }

        public ObservableCollection<LoadedReplacementItemModel> LoadedReplacementProfiles
        {
            get => _loadedReplacementProfiles;
            set { _loadedReplacementProfiles = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Bound to the tab control and saved in Dispose.
        /// </summary>
        public int ActiveTabIndex
        {
            get => _activeTabIndex;
            set
            {
                if (_activeTabIndex != value)
                {
                    _activeTabIndex = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Each profile is checked in a fixed order and the first failing check sets its status.
        /// For example, a profile whose parameter exists but has no TargetDataTypeId is reported as
        /// an old profile even if its GUID is also missing. OriginalDataTypeId from the file is not
        /// used; the row's current type is compared instead.
        /// </summary>
        private void LoadJsonProfile()
        {
            var dlg = new OpenFileDialog
            {
                Filter = "JSON files (*.json)|*.json",
                Title = "Load Replacement JSON Profile"
            };

            if (dlg.ShowDialog() != true) return;

            IsLoading = true;
            StatusText = "Đang nạp hồ sơ JSON...";

            try
            {
                var json = File.ReadAllText(dlg.FileName);
                var items = JsonSerializer.Deserialize<List<ReplaceParameterExportItem>>(json);

                // The active shared parameter file only counts when its path is non-blank and the
                // file exists.
                string activeSpFile = _doc?.Application?.SharedParametersFilename;
                bool hasActiveSpFile = !string.IsNullOrWhiteSpace(activeSpFile) && File.Exists(activeSpFile);

                var list = new ObservableCollection<LoadedReplacementItemModel>();
                if (items != null)
                {
                    foreach (var item in items)
                    {
                        var profile = new LoadedReplacementItemModel
                        {
                            OriginalParameterName = item.OriginalParameterName,
                            OriginalDataType = item.OriginalDataType,
                            TargetParameterName = item.TargetParameterName,
                            TargetGuid = item.TargetGuid,
                            TargetDataType = item.TargetDataType,
                            TargetDataTypeId = item.TargetDataTypeId
                        };

                        // An empty GUID is treated the same as one that does not parse.
                        bool guidParsed = Guid.TryParse(profile.TargetGuid, out var guid) && guid != Guid.Empty;
                        // Matches the currently loaded rows by exact, case-sensitive name; with no
                        // rows every profile is reported as not found.
                        var match = Parameters?.FirstOrDefault(p => p.Name == profile.OriginalParameterName);
                        if (match == null)
                        {
                            profile.ValidationStatus = "❌ Not Found in Family";
                            profile.IsValid = false;
                        }
                        else if (!match.IsReplaceable)
                        {
                            profile.ValidationStatus = "❌ Built-in parameter";
                            profile.IsValid = false;
                        }
                        else if (string.IsNullOrEmpty(profile.TargetDataTypeId))
                        {
                            profile.ValidationStatus = "❌ Old profile - re-export needed";
                            profile.IsValid = false;
                        }
                        else if (AQSharedParameterUtils.SpecIdWithoutVersion(match.DataTypeId)
                                 != AQSharedParameterUtils.SpecIdWithoutVersion(profile.TargetDataTypeId))
                        {
                            profile.ValidationStatus = "❌ DataType Mismatch";
                            profile.IsValid = false;
                        }
                        else if (!hasActiveSpFile)
                        {
                            profile.ValidationStatus = "❌ No active SP file";
                            profile.IsValid = false;
                        }
                        else if (!guidParsed)
                        {
                            profile.ValidationStatus = "❌ Missing target GUID";
                            profile.IsValid = false;
                        }
                        else if (!AQSharedParameterUtils.TryFindGuidInSpFile(activeSpFile, guid))
                        {
                            // Still valid: the status states that the definition will be added to
                            // the shared parameter file on execute.
                            profile.ValidationStatus = "Missing in SP file (will add on execute)";
                            profile.IsValid = true;
                        }
                        else
                        {
                            profile.ValidationStatus = "✅ Ready";
                            profile.IsValid = true;
                        }
                        list.Add(profile);
                    }
                }

                // Replaces the whole profile list only after every item has been checked.
                LoadedReplacementProfiles = list;
                StatusText = "Xong: đã nạp hồ sơ JSON.";
            }
            catch (Exception ex)
            {
                // On any read or parse error the previous profiles stay loaded.
                StatusText = "Sẵn sàng";
                AQMessageBox.ShowError("Không đọc được JSON: " + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Validity is taken from load time and is not rechecked against the current rows here.
        /// </summary>
        private void ExecuteReplacements()
        {
            if (LoadedReplacementProfiles == null) return;

            var ticked = LoadedReplacementProfiles
                .Where(x => x.IsSelected && x.IsValid)
                .ToList();

            if (ticked.Count == 0)
            {
                StatusText = "Không có dòng hợp lệ đã tick.";
                return;
            }

            var mappings = new List<ReplaceMapping>();
            foreach (var x in ticked)
            {
                // Rows whose GUID does not parse or is empty are skipped without a message.
                if (!Guid.TryParse(x.TargetGuid, out var g) || g == Guid.Empty) continue;
                mappings.Add(new ReplaceMapping
                {
                    OriginalParameterName = x.OriginalParameterName,
                    TargetGuid = g,
                    TargetName = x.TargetParameterName,
                    TargetDataTypeLabel = string.IsNullOrEmpty(x.TargetDataTypeId) ? x.TargetDataType : x.TargetDataTypeId,
                    TargetGroupName = "Data"
                });
            }

            if (mappings.Count == 0)
            {
                StatusText = "Không có GUID đích hợp lệ.";
                return;
            }

            IsLoading = true;
            StatusText = "Đang chạy thay thế từ hồ sơ...";
            RaiseRevit(app =>
            {
                var result = ReplaceParameterEngine.Replace(app.Application, app.ActiveUIDocument.Document, mappings);
                // The dispatcher call here uses the default priority, unlike the Background
                // priority in Apply.
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    StatusText = FormatReplaceStatus(result);
                    IsLoading = false;
                    LoadData();
                    ShowReplaceFailures(result.Failed);
                });
            });
        }

        /// <summary>
        /// One mapping per row; every row must have a non-null TargetSharedParameter, which Apply
        /// ensures by filtering.
        /// </summary>
        private static List<ReplaceMapping> ToMappings(List<ReplaceFamilyParameterModel> replacements)
        {
            var mappings = new List<ReplaceMapping>();
            foreach (var p in replacements)
            {
                mappings.Add(new ReplaceMapping
                {
                    OriginalParameterName = p.Name,
                    TargetGuid = p.TargetSharedParameter.Guid,
                    TargetName = p.TargetSharedParameter.ParameterName,
                    TargetDataTypeLabel = string.IsNullOrEmpty(p.TargetSharedParameter.DataTypeId)
                        ? p.TargetSharedParameter.DataType
                        : p.TargetSharedParameter.DataTypeId,
                    TargetGroupName = p.TargetSharedParameter.SpFileGroup
                });
            }
            return mappings;
        }

        /// <summary>
        /// For Applied 3, Requested 4, AddedToSpFile 1 and 1 failure the text reads "Xong: đã thay
        /// 3/4, bù 1 definition vào file SP, lỗi 1."; Failed must not be null.
        /// </summary>
        private static string FormatReplaceStatus(ReplaceApplyResult result)
        {
            var message = $"Xong: đã thay {result.Applied}/{result.Requested}";
            if (result.AddedToSpFile > 0)
                message += $", bù {result.AddedToSpFile} definition vào file SP";
            if (result.Failed.Count > 0)
                message += $", lỗi {result.Failed.Count}";
            return message + ".";
        }

        /// <summary>
        /// Shows one "Name: Reason" line per failure in a single warning, and nothing when the list
        /// is null or empty.
        /// </summary>
        private static void ShowReplaceFailures(List<ReplaceRowFailure> failed)
        {
            if (failed == null || failed.Count == 0) return;
            var lines = failed.Select(f => f.Name + ": " + f.Reason);
            AQMessageBox.ShowWarning("Không thay được một số tham số:\n\n" + string.Join("\n", lines));
        }

        /// <summary>
        /// Saving errors are swallowed so the handlers are still detached.
        /// </summary>
        public void Dispose()
        {
            try
            {
                AQSettingsManager.Save("ReplaceParameter", new ReplaceParameterSettings
                {
                    ShowSystemParams = ShowSystemParams,
                    ShowSharedParams = ShowSharedParams,
                    ShowFamilyParams = ShowFamilyParams,
                    ActiveTabIndex = ActiveTabIndex
                });
            }
            catch { }

            if (SpGroupFilters != null)
            {
                foreach (var g in SpGroupFilters)
                {
                    // Unsubscribes the base class handler from each group filter; a failure on one
                    // does not stop the rest.
                    try { g.OnCheckedChanged -= OnSpGroupFilterCheckedChanged; } catch { }
                }
            }
        }

        /// <summary>
        /// Shape of one JSON profile entry; the GUID stays a string and is parsed on load and again
        /// on execute.
        /// </summary>
        public class ReplaceParameterExportItem
        {
            public string OriginalParameterName { get; set; }
            public string OriginalDataType { get; set; }
            public string TargetParameterName { get; set; }
            public string TargetGuid { get; set; }
            public string TargetDataType { get; set; }
            public string OriginalDataTypeId { get; set; }
            public string TargetDataTypeId { get; set; }
        }
    }
}
