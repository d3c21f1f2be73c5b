/*
 * Shows the type data of Revit's current selection in a WPF panel and writes the user's edits back
 * through separate engines. Analyze runs in Revit's API context and turns the selected ids into
 * TypeRow objects. Show then copies that result onto the bound properties on the UI thread through
 * Post. Each button builds a request from the shown rows at click time, and Run hands it to Revit
 * through RaiseRevit; afterwards the same ids are analysed again so the table shows what was
 * written. Rule rows are edited in RuleSettings, turned into snapshots for analysis and requests,
 * and saved as RuleSettingData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// Bindable row of the Rule Settings tab. ToSnapshots, ToSettings and LoadRuleSettings each
    /// copy its six fields by hand, so a new field has to be added to all three.
    /// </summary>
    public class RuleSetting : System.ComponentModel.INotifyPropertyChanged
    {
        private string _categoryName;
        public string CategoryName
        {
            get => _categoryName;
            set
            {
                _categoryName = value;
                OnPropertyChanged("CategoryName");
                // 👇 Mỗi khi đổi Loại cấu kiện -> Bắn tín hiệu kêu UI tải lại danh sách Mã
                OnPropertyChanged("CodeOptions");
            }
        }

        // 👇 Trả về danh sách Mã tương ứng với Loại đang chọn
        public List<MaterialCodeItem> CodeOptions => AQNamingCodes.GetSubtypes(CategoryName);

        private bool _autoMode = true;
        public bool AutoMode { get => _autoMode; set { _autoMode = value; OnPropertyChanged("AutoMode"); } }

        /// <summary>
        /// The "XYZ" and "-" defaults only show for rows built without values. LoadRuleSettings
        /// assigns every field from the resolved rules, and ToSnapshots maps a null Separator back
        /// to "-".
        /// </summary>
        private string _originator = "XYZ";
        public string Originator { get => _originator; set { _originator = value; OnPropertyChanged("Originator"); } }

        private string _categoryCode = "";
        public string CategoryCode { get => _categoryCode; set { _categoryCode = value; OnPropertyChanged("CategoryCode"); } }

        private string _tokens = "";
        public string Tokens { get => _tokens; set { _tokens = value; OnPropertyChanged("Tokens"); } }

        private string _separator = "-";
        public string Separator { get => _separator; set { _separator = value; OnPropertyChanged("Separator"); } }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The name string must match the property name exactly, or WPF bindings to that property
        /// do not refresh.
        /// </summary>
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Plain record handed to AQSettingsManager.Save under SettingsName; ToSettings fills it from
    /// RuleSetting rows and keeps nulls as null.
    /// </summary>
    public class RuleSettingData
    {
        public bool AutoMode { get; set; } = true;

        public string CategoryName { get; set; }
        public string Originator { get; set; }
        public string CategoryCode { get; set; }
        public string Tokens { get; set; }
        public string Separator { get; set; }
        public string Prefix { get; set; }
        public string SuffixParameters { get; set; }
    }

    /// <summary>
    /// Root object passed to AQSettingsManager.Save, with one entry per rule row in the order of
    /// RuleSettings.
    /// </summary>
    public class AQPropertiesSettings
    {
        public List<RuleSettingData> Rules { get; set; } = new List<RuleSettingData>();
    }

    // ViewModel của bảng AQ Properties: phân tích type của các đối tượng đang chọn,
    // sửa tham số / lớp / vật liệu / tên qua các engine, và lưu Rule Settings.
    public class AQPropertiesModel : RevitViewModelBase, IDisposable
    {
        /// <summary>
        /// Key under which SaveRulesAction stores the rule settings.
        /// </summary>
        internal const string SettingsName = "AQProperties";
        private const string IdlePrompt = "Chọn đối tượng trong Revit để xem thuộc tính type.";

        /// <summary>
        /// Captured when the model is constructed, so the model has to be created on the UI thread;
        /// Post compares the calling thread against this dispatcher.
        /// </summary>
        private readonly Dispatcher _uiDispatcher = Dispatcher.CurrentDispatcher;
        private bool _isDisposed;
        private bool _isToolLicensed = true;
        /// <summary>
        /// Document guid and element ids of the last Show. The command requests carry this guid so
        /// the engines can check they run on the same document, and Run re-analyses these ids after
        /// a write.
        /// </summary>
        private string _documentGuid = "";
        private List<long> _elementIds = new List<long>();
        private List<TypeRow> _types = new List<TypeRow>();
        private TypeRow _selectedType;
        private List<AQMaterialItem> _materials = new List<AQMaterialItem>();
        // Rule đã lưu; Analyze, Apply và Duplicate dùng cùng một bộ.
        private List<AQPropertiesRuleSnapshot> _rules;

        /// <summary>
        /// Loads the rule rows, takes the snapshot the analysis uses, wires the commands and reads
        /// the license state; no selection is analysed here.
        /// </summary>
        public AQPropertiesModel()
        {
            // The UI edits RuleSettings in place, but _rules is only rebuilt in SaveRulesAction,
            // so unsaved rule edits affect neither analysis nor requests.
            RuleSettings = LoadRuleSettings();
            _rules = ToSnapshots(RuleSettings);

            // Request được dựng lúc bấm nút, từ các dòng đang hiện.
            ApplyCommand = new RelayCommand(() => { var request = BuildApplyRequest(_documentGuid, _types, _rules); Run(doc => RunApply(doc, request)); }, CanRun);
            // Only Apply and Duplicate take the rules. Type Mark and Rename rely on the
            // RuleActive, CurrentTypeMark and ProspectiveName values that the last analysis stored
            // in each row.
            DuplicateCommand = new RelayCommand(() => { var request = BuildDuplicateRequest(_documentGuid, _types, _rules); Run(doc => RunDuplicate(doc, request)); }, CanRun);
            TypeMarkCommand = new RelayCommand(() => { var request = BuildTypeMarkRequest(_documentGuid, _types); Run(doc => RunTypeMark(doc, request)); }, CanRun);
            RenameCommand = new RelayCommand(() => { var request = BuildRenameRequest(_documentGuid, _types); Run(doc => RunRename(doc, request)); }, CanRun);
            LayersCommand = new RelayCommand(() => { var request = BuildLayersRequest(_documentGuid, _types); Run(doc => RunLayers(doc, request)); }, CanRun);
            MaterialsCommand = new RelayCommand(() => { var request = BuildMaterialsRequest(_documentGuid, _types); Run(doc => RunMaterials(doc, request)); }, CanRun);
            // Has no CanExecute, so saving stays available without a license or a selection.
            SaveRulesCommand = new RelayCommand(SaveRulesAction);

            // Removed again in Dispose; the handler posts a license refresh to the UI thread.
            AObveTix.Changed += OnLicenseChanged;
            UpdateLicenseState();

            StatusText = IdlePrompt;
        }

        /// <summary>
        /// Fallback window: it gets no SelectionChanged, so the selection is analysed once here,
        /// in the command's API context.
        /// </summary>
        public AQPropertiesModel(UIDocument uidoc) : this()
        {
            // A null UIDocument or document leaves the panel at the idle prompt; analysis errors
            // are only logged.
            Document doc = uidoc?.Document;
            if (doc == null) return;
            // No message is passed, so the status shows the analysis summary.
            try { Show(Analyze(doc, uidoc.Selection.GetElementIds().Select(id => id.Value).ToList(), _rules), null); }
            catch (Exception ex) { AQLogger.ErrorSilent("AQPropertiesModel(UIDocument)", ex); }
        }

        public RelayCommand ApplyCommand { get; }
        public RelayCommand DuplicateCommand { get; }
        public RelayCommand TypeMarkCommand { get; }
        public RelayCommand RenameCommand { get; }
        public RelayCommand LayersCommand { get; }
        public RelayCommand MaterialsCommand { get; }
        public RelayCommand SaveRulesCommand { get; }

        /// <summary>One row per analysed type; the edit rows below belong to SelectedType.</summary>
        public List<TypeRow> Types
        {
            get => _types;
            private set => SetProperty(ref _types, value);
        }

        public TypeRow SelectedType
        {
            get => _selectedType;
            set => SetProperty(ref _selectedType, value);
        }

        /// <summary>Materials of the document, the choices for a layer's material.</summary>
        public List<AQMaterialItem> Materials
        {
            get => _materials;
            private set => SetProperty(ref _materials, value);
        }

        /// <summary>
        /// Built once in the constructor and never replaced, so bindings keep the same list; rows
        /// are changed in place.
        /// </summary>
        public List<RuleSetting> RuleSettings { get; }

        public bool IsToolLicensed
        {
            get => _isToolLicensed;
            private set => SetProperty(ref _isToolLicensed, value);
        }

        // Tab Rule Settings luôn khoá: mã nguồn không kèm mật khẩu, nên không mục nhập nào mở được.
        public bool IsRuleTabLocked => true;

        public bool TryUnlockRuleTab(string password) => false;

        /// <summary>
        /// Both conditions are re-queried after Show and UpdateLicenseState call
        /// InvalidateRequerySuggested. Run checks them again because the button state can be stale.
        /// </summary>
        private bool CanRun() => IsToolLicensed && _types.Count > 0;

        // Có thể được gọi từ thread khác UI: chuyển việc cập nhật về Dispatcher.
        public void HandleAccessRevoked() => Post(UpdateLicenseState);

        private void OnLicenseChanged() => Post(UpdateLicenseState);

        /// <summary>
        /// Does nothing after disposal. Otherwise it reads access from the pane host and makes WPF
        /// re-query every command's CanExecute, so the buttons follow the license.
        /// </summary>
        private void UpdateLicenseState()
        {
            if (_isDisposed) return;
            IsToolLicensed = AQPropertiesPaneHost.IsAccessAllowed();
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        public void HandleExternalSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null argument or a disposed model ignores the event without touching the panel.
            if (_isDisposed || e == null) return;

            try
            {
                // Revit raises the event in its API context, so the read-only analysis runs here;
                // only the result is handed to the UI thread.
                List<long> ids = (e.GetSelectedElements() ?? new List<ElementId>()).Select(id => id.Value).ToList();
                // Uses the rule snapshot that is current at this moment; a later save re-analyses
                // through Run.
                Analysis analysis = Analyze(e.GetDocument(), ids, _rules);
                Post(() => Show(analysis, null));
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the panel keeps showing the previous selection.
                AQLogger.ErrorSilent("AQPropertiesModel.SelectionChanged", ex);
            }
        }

        /// <summary>
        /// Executes one write. Access and selection are checked on the UI thread, the state to
        /// re-analyse is captured, the work is queued to Revit through RaiseRevit, and the engine's
        /// message is posted back together with a fresh analysis. An exception passed to the second
        /// callback becomes a "Lỗi: " status.
        /// </summary>
        private void Run(Func<Document, string> work)
        {
            // CanExecute có thể chưa kịp cập nhật nên kiểm tra quyền lại ở đây.
            if (!AQPropertiesPaneHost.RequireAccess()) return;
            // With no analysed types the status returns to the idle prompt and nothing is queued.
            if (_types.Count == 0) { StatusText = IdlePrompt; return; }

            // Snapshot of what was analysed, so the re-analysis reads the same elements.
            string guid = _documentGuid;
            List<long> ids = _elementIds;
            // Capturing the rule list means a save made while the work is queued does not change
            // the rules the re-analysis uses.
            List<AQPropertiesRuleSnapshot> rules = _rules;
            // Set before queuing, so the status shows progress until the posted result replaces
            // it.
            StatusText = "Đang chạy…";

            RaiseRevit(uiapp =>
            {
                // Kiểm tra lại quyền khi Revit thực thi lệnh.
                if (!AQPropertiesPaneHost.IsAccessAllowed()) { Post(() => StatusText = "Không có quyền dùng AQ Properties."); return; }
                // The checks run again here because access or the active document can change
                // between the click and Revit executing the work.
                Document doc = uiapp.ActiveUIDocument?.Document;
                if (doc == null) { Post(() => StatusText = "Không có tài liệu đang mở."); return; }

                // The work runs on whichever document is active, with the guid captured at click
                // time in its request. The same ids are analysed again only when the active
                // document still has that creation guid; otherwise the analysis stays null.
                string message = work(doc);
                // Phân tích lại để bảng hiện giá trị sau khi ghi (chỉ khi vẫn là tài liệu cũ).
                Analysis analysis = string.Equals(doc.CreationGUID.ToString(), guid, StringComparison.OrdinalIgnoreCase)
                    ? Analyze(doc, ids, rules)
                    : null;
                // With a fresh analysis the table and the status are replaced together; otherwise
                // only the message is shown and the old rows stay.
                Post(() =>
                {
                    if (analysis != null) Show(analysis, message);
                    else StatusText = message;
                });
            }, ex => Post(() => StatusText = "Lỗi: " + ex.Message));
        }

        /// <summary>
        /// Saves first and then rebuilds _rules, so the snapshot in use is only replaced once Save
        /// returns. The trailing Run re-analyses the current ids so proposed names follow the new
        /// rules, and its message replaces the status set here.
        /// </summary>
        private void SaveRulesAction()
        {
            AQSettingsManager.Save(SettingsName, ToSettings(RuleSettings));
            _rules = ToSnapshots(RuleSettings);
            StatusText = "Đã lưu Rule Settings.";
            // Tên đề xuất theo rule mới: phân tích lại selection hiện tại.
            if (CanRun()) Run(doc => "Đã lưu Rule Settings.");
        }

        private void Show(Analysis analysis, string message)
        {
            // Keeps the previously selected type: a new row with the same type id is selected
            // again, otherwise the first row is selected, or null when there are no rows.
            long selectedTypeId = _selectedType?.Result.TypeIdValue ?? 0;
            _documentGuid = analysis.DocumentGuid;
            _elementIds = analysis.ElementIds;
            // Static list that WallLayerItem searches for a material name when a material is
            // picked; it is replaced before the new rows are bound.
            WallLayerItem.AppAvailableMaterials = analysis.Materials;
            Materials = analysis.Materials;
            Types = analysis.Types;
            SelectedType = analysis.Types.FirstOrDefault(t => t.Result.TypeIdValue == selectedTypeId) ?? analysis.Types.FirstOrDefault();
            // A command's message takes precedence over the analysis summary.
            StatusText = message ?? analysis.Message;
            // The selection changes in Revit, not through WPF input, so the buttons are told to
            // re-check whether they can run.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Runs the action inline when already on the UI thread; otherwise it queues it with
        /// BeginInvoke and returns at once.
        /// </summary>
        private void Post(Action action)
        {
            // Disposal may happen between queuing and running, so it is checked when it runs.
            Action guarded = () => { if (!_isDisposed) action(); };
            if (_uiDispatcher.CheckAccess()) guarded();
            else _uiDispatcher.BeginInvoke(guarded);
        }

        /// <summary>
        /// Repeated calls return early. Once the flag is set, queued Post actions and selection
        /// events no longer do anything.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            try { AObveTix.Changed -= OnLicenseChanged; } catch { }
        }

        // ===== Revit work: plain methods, no WPF types =====

        /// <summary>What one analysis produced, built in Revit's API context.</summary>
        internal sealed class Analysis
        {
            /// <summary>
            /// These defaults stand when Analyze returns early: no document or no ids gives an
            /// empty guid, no rows, no materials and the idle prompt.
            /// </summary>
            public string DocumentGuid = "";
            public List<long> ElementIds = new List<long>();
            public List<TypeRow> Types = new List<TypeRow>();
            public List<AQMaterialItem> Materials = new List<AQMaterialItem>();
            public string Message = "";
        }

        /// <summary>One analysed type with its editable parameter and layer rows.</summary>
        public sealed class TypeRow
        {
            /// <summary>
            /// Turns one engine result into edit rows. Every parameter becomes a ParameterItem, and
            /// every compound layer becomes a WallLayerItem whose original and edited values start
            /// equal.
            /// </summary>
            internal TypeRow(AQPropertiesTypeAnalyzeResult result, List<long> instanceIds)
            {
                Result = result;
                InstanceIds = instanceIds;
                foreach (AQPropertiesParameterSnapshot p in result.Parameters)
                {
                    // Type Name đổi qua Rename; tham số ElementId, hay số nguyên hiện bằng nhãn, không sửa bằng chữ được.
                    bool readOnly = p.IsReadOnly || p.Name == "Type Name" || p.StorageType == nameof(StorageType.ElementId)
                        || (p.StorageType == nameof(StorageType.Integer) && !int.TryParse(p.Value, out _));
                    // For example, an Integer parameter whose value reads "Yes" is read-only
                    // because int.TryParse fails, while one reading "12" stays editable.
                    var item = new ParameterItem(p.Name, p.Value, readOnly) { IsTypeParameter = p.IsTypeParameter };
                    // Only the Type Mark row gets code choices, taken from the type's category
                    // name.
                    if (p.Name == "Type Mark") item.CodeOptions = AQNamingCodes.GetSubtypes(result.CategoryName);
                    Parameters.Add(item);
                }
                foreach (AQPropertiesLayerSnapshot l in result.Layers)
                {
                    var materialId = new ElementId(l.MaterialIdValue);
                    // The Original* setters also fill the edited value, so each layer starts
                    // unmodified. Section is one-based, so index 0 shows as "Layer 1".
                    Layers.Add(new WallLayerItem
                    {
                        Section = "Layer " + (l.Index + 1),
                        MaterialId = materialId,
                        OriginalMaterialId = materialId,
                        OriginalThickness = l.ThicknessMm,
                        MaterialName = l.MaterialName,
                        OriginalMark = l.MaterialMark,
                    });
                }
            }

            public AQPropertiesTypeAnalyzeResult Result { get; }
            /// <summary>Selected instances of this type (types picked in the browser are not here).</summary>
            public List<long> InstanceIds { get; }
            public List<ParameterItem> Parameters { get; } = new List<ParameterItem>();
            /// <summary>Compound layers, in the order of their index.</summary>
            public List<WallLayerItem> Layers { get; } = new List<WallLayerItem>();
            /// <summary>
            /// Joins the engine's warnings with "; " for one cell; no warnings give an empty
            /// string.
            /// </summary>
            public string Warnings => string.Join("; ", Result.Warnings);

            /// <summary>
            /// Null when the type has no Type Mark parameter; callers then fall back to
            /// CurrentTypeMark or skip the mark.
            /// </summary>
            internal ParameterItem TypeMark => Parameters.FirstOrDefault(p => p.Name == "Type Mark");
        }

        /// <summary>
        /// Reads only and uses no WPF types, so it can run in Revit's API context; Show uses the
        /// result later on the UI thread.
        /// </summary>
        internal static Analysis Analyze(Document doc, List<long> ids, List<AQPropertiesRuleSnapshot> rules)
        {
            // A null id list becomes empty, and a null document or an empty list returns the idle
            // result before any engine call.
            var analysis = new Analysis { ElementIds = ids ?? new List<long>(), Message = IdlePrompt };
            if (doc == null || analysis.ElementIds.Count == 0) return analysis;

            analysis.DocumentGuid = doc.CreationGUID.ToString();
            // The engine receives the document's own guid and the current rule snapshot.
            AQPropertiesAnalyzeResult result = AQPropertiesAnalyzeEngine.Execute(doc, new AQPropertiesAnalyzeRequest
            {
                ExpectedDocumentCreationGuid = analysis.DocumentGuid,
                ElementIds = analysis.ElementIds,
                Rules = rules,
            });

            // Apply and Duplicate take instances only, grouped here by their type.
            var instances = new Dictionary<long, List<long>>();
            // For example, ids 10 and 11 of type 5, plus id 12 that is itself a type, give {5:
            // [10, 11]}; 12 is skipped here, so its row gets no instances.
            foreach (long id in analysis.ElementIds)
            {
                Element element = doc.GetElement(new ElementId(id));
                if (element == null || element is ElementType) continue;
                long typeId = element.GetTypeId().Value;
                if (!instances.TryGetValue(typeId, out List<long> list)) instances[typeId] = list = new List<long>();
                list.Add(id);
            }
            // Rows follow the engine's order, and a type with no selected instance gets an empty
            // list.
            foreach (AQPropertiesTypeAnalyzeResult type in result.Types)
                analysis.Types.Add(new TypeRow(type, instances.TryGetValue(type.TypeIdValue, out List<long> list) ? list : new List<long>()));

            // The document's materials are collected only when some row has layers, sorted by name
            // ignoring case; otherwise Materials stays empty.
            if (analysis.Types.Any(t => t.Layers.Count > 0))
            {
                analysis.Materials = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
                    .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(m => new AQMaterialItem { Id = m.Id, Name = m.Name })
                    .ToList();
            }
            // The engine summary comes first, followed by every error, all joined with single
            // spaces.
            analysis.Message = string.Join(" ", new[] { result.Summary }.Concat(result.Errors));
            return analysis;
        }

        /// <summary>
        /// Matches category names ignoring case and returns the first match; a null list or a blank
        /// name gives null.
        /// </summary>
        internal static AQPropertiesRuleSnapshot FindRule(List<AQPropertiesRuleSnapshot> rules, string categoryName)
        {
            if (rules == null || string.IsNullOrWhiteSpace(categoryName)) return null;
            return rules.FirstOrDefault(r => string.Equals(r.CategoryName, categoryName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// While the rule is on, the Type Mark cell is the allocation prefix, not a mark: "BR" or
        /// "D-03" give "BR-" or "D-"; empty gives "".
        /// </summary>
        internal static string TypeMarkPrefix(string mark)
        {
            // Traces: "A-1-2" loses the trailing "2" and then the "-", giving "A-1-". "12" loses
            // every digit and gives "". Surrounding spaces are trimmed first.
            string stem = (mark ?? "").Trim().TrimEnd("0123456789".ToCharArray()).TrimEnd('-');
            return stem.Length == 0 ? "" : stem + "-";
        }

        /// <summary>
        /// Edited, writable parameters. A type parameter targets its own type; an instance
        /// parameter goes to every selected instance, once per name (first edited row wins).
        /// </summary>
        internal static List<AQPropertiesParameterChange> ParameterChanges(IEnumerable<TypeRow> rows)
        {
            // Walks the rows in order, so for instance parameters the first row wins.
            var changes = new List<AQPropertiesParameterChange>();
            foreach (TypeRow row in rows)
            {
                foreach (ParameterItem p in row.Parameters)
                {
                    // Skips unchanged and read-only rows. It also skips the cell that
                    // AQPropertiesTypeMarkPolicy reports as the allocation prefix of a rule-active
                    // type, because BuildApplyRequest numbers the Type Mark from that cell
                    // instead.
                    if (!p.IsModified || p.IsReadOnly || AQPropertiesTypeMarkPolicy.IsAllocationPrefix(row.Result.RuleActive, p.Name)) continue;
                    // For example, two rows that both edit Comments produce one instance change,
                    // taken from the first row. Type parameters are kept per type because each
                    // targets its own type id.
                    if (!p.IsTypeParameter && changes.Any(c => !c.IsTypeParameter && c.ParameterName == p.Name)) continue;
                    changes.Add(new AQPropertiesParameterChange
                    {
                        ParameterName = p.Name,
                        IsTypeParameter = p.IsTypeParameter,
                        Value = p.Value ?? "",
                        ExpectedTypeIdValue = p.IsTypeParameter ? row.Result.TypeIdValue : 0,
                    });
                }
            }
            return changes;
        }

        /// <summary>
        /// Produces one change per layer whose material or thickness differs from the analysed
        /// value; the index is the layer's position in the row.
        /// </summary>
        internal static List<AQPropertiesLayerChange> LayerChanges(IEnumerable<TypeRow> rows)
        {
            var changes = new List<AQPropertiesLayerChange>();
            foreach (TypeRow row in rows)
            {
                for (int i = 0; i < row.Layers.Count; i++)
                {
                    WallLayerItem layer = row.Layers[i];
                    // A null pick, or a pick equal to the original material, is not a material
                    // change.
                    bool material = layer.SelectedMaterialId != null && layer.SelectedMaterialId != layer.OriginalMaterialId;
                    // Thickness differences up to 0.001 count as unchanged, for example 200
                    // against 200.0005.
                    bool thickness = Math.Abs(layer.Thickness - layer.OriginalThickness) > 0.001;
                    if (!material && !thickness) continue;
                    // The expected count, material and thickness are the analysed values, passed
                    // so the engine can compare them with the type. A layer without an original
                    // material sends InvalidElementId's value, and an unchanged part is sent as
                    // null.
                    changes.Add(new AQPropertiesLayerChange
                    {
                        ExpectedTypeIdValue = row.Result.TypeIdValue,
                        ExpectedLayerCount = row.Layers.Count,
                        LayerIndex = i,
                        ExpectedMaterialIdValue = layer.OriginalMaterialId?.Value ?? ElementId.InvalidElementId.Value,
                        ExpectedThicknessMm = layer.OriginalThickness,
                        MaterialIdValue = material ? layer.SelectedMaterialId.Value : null,
                        ThicknessMm = thickness ? layer.Thickness : null,
                    });
                }
            }
            return changes;
        }

        /// <summary>
        /// Marks belong to materials rather than layers, so several rows can touch the same
        /// material; the result holds at most one change per material id.
        /// </summary>
        internal static List<AQPropertiesMaterialMarkChange> MaterialMarkChanges(IEnumerable<TypeRow> rows)
        {
            var changes = new List<AQPropertiesMaterialMarkChange>();
            foreach (WallLayerItem layer in rows.SelectMany(r => r.Layers))
            {
                // Mark belongs to the layer's original material; a material shared by several
                // layers is written once, from the first edited row.
                long id = layer.OriginalMaterialId?.Value ?? 0;
                // A missing original material or an id ≤ 0 is skipped, null and "" count as the
                // same mark, and a material already in the list is not added again.
                if (id <= 0 || (layer.Mark ?? "") == (layer.OriginalMark ?? "") || changes.Any(c => c.MaterialIdValue == id)) continue;
                changes.Add(new AQPropertiesMaterialMarkChange { MaterialIdValue = id, ExpectedBeforeMark = layer.OriginalMark ?? "", Mark = layer.Mark ?? "" });
            }
            return changes;
        }

        /// <summary>
        /// All edits in one transaction, then for each type whose rule is on: a new Type Mark
        /// when its Type Mark cell was changed, and the rule name.
        /// </summary>
        internal static AQPropertiesApplyRequest BuildApplyRequest(string documentGuid, List<TypeRow> rows, List<AQPropertiesRuleSnapshot> rules)
        {
            // Parameter, layer and material mark edits go into one request; targets, Type Mark
            // changes and rename changes are added per row below.
            var request = new AQPropertiesApplyRequest
            {
                ExpectedDocumentCreationGuid = documentGuid,
                PreviewOnly = false,
                // A name held by a placed type is reported as Conflict; the other writes stay.
                PreserveWritesOnRenameConflict = true,
                Changes = ParameterChanges(rows),
                LayerChanges = LayerChanges(rows),
                MaterialMarkChanges = MaterialMarkChanges(rows),
            };
            foreach (TypeRow row in rows)
            {
                // Every selected instance becomes a target, bound to the type it had when it was
                // analysed.
                foreach (long id in row.InstanceIds)
                    request.Targets.Add(new AQPropertiesApplyTarget { ElementIdValue = id, ExpectedTypeIdValue = row.Result.TypeIdValue });
                AQPropertiesRuleSnapshot rule = row.Result.RuleActive ? FindRule(rules, row.Result.CategoryName) : null;
                // Rows without a matching rule, and types with no selected instances, get no mark
                // or rename, because both changes address the type through an instance id.
                if (rule == null || row.InstanceIds.Count == 0) continue;

                ParameterItem mark = row.TypeMark;
                string prefix = TypeMarkPrefix(mark?.Value);
                // A Type Mark is numbered only when its cell was edited and yields a prefix. For
                // example, an edited cell "BR" gives prefix "BR-", while an edited cell "12" gives
                // "" and no mark change.
                if (mark != null && mark.IsModified && prefix.Length > 0)
                {
                    request.TypeMarkChanges.Add(new AQPropertiesTypeMarkChange
                    {
                        ElementIdValue = row.InstanceIds[0],
                        CategoryName = row.Result.CategoryName,
                        AutoMode = true,
                        Prefix = prefix,
                        ExpectedBeforeTypeMark = row.Result.CurrentTypeMark,
                    });
                }
                // Added for every rule-active row with instances, whether or not the mark changed,
                // with the current name as the expected value.
                request.RuleRenameChanges.Add(new AQPropertiesRuleRenameChange { ElementIdValue = row.InstanceIds[0], ExpectedBeforeName = row.Result.CurrentName, Rule = rule });
            }
            return request;
        }

        /// <summary>
        /// A copy of each selected type takes the edits and the selected instances; with the rule
        /// on and a Type Mark prefix it gets a new number and the rule name.
        /// </summary>
        internal static AQPropertiesDuplicateRequest BuildDuplicateRequest(string documentGuid, List<TypeRow> rows, List<AQPropertiesRuleSnapshot> rules)
        {
            // Computed once. Type parameter edits go on the request, keyed by source type id, and
            // instance edits are copied onto every target below.
            List<AQPropertiesParameterChange> changes = ParameterChanges(rows);
            var request = new AQPropertiesDuplicateRequest
            {
                ExpectedDocumentCreationGuid = documentGuid,
                PreviewOnly = false,
                TypeChanges = changes.Where(c => c.IsTypeParameter)
                    .Select(c => new AQPropertiesDuplicateScalarChange { ExpectedSourceTypeIdValue = c.ExpectedTypeIdValue, ParameterName = c.ParameterName, Value = c.Value })
                    .ToList(),
                LayerChanges = LayerChanges(rows),
                MaterialMarkChanges = MaterialMarkChanges(rows),
            };
            foreach (TypeRow row in rows)
            {
                // Without a new mark the rule name would be the source's own name, so no rule then.
                string prefix = row.Result.RuleActive ? TypeMarkPrefix(row.TypeMark?.Value ?? row.Result.CurrentTypeMark) : "";
                // No prefix means no rule, so AutoTypeMark is false and Rule is null together. The
                // cell's value takes precedence over CurrentTypeMark only when the row has a Type
                // Mark item with a non-null value.
                AQPropertiesRuleSnapshot rule = prefix.Length > 0 ? FindRule(rules, row.Result.CategoryName) : null;
                // Creates one target per selected instance; a type with no selected instances gets
                // no target.
                foreach (long id in row.InstanceIds)
                {
                    // Each target's instance changes carry this row's type id in place of the 0
                    // that ParameterChanges stores for instance edits.
                    request.Targets.Add(new AQPropertiesDuplicateTarget
                    {
                        ElementIdValue = id,
                        ExpectedSourceTypeIdValue = row.Result.TypeIdValue,
                        ExpectedSourceName = row.Result.CurrentName,
                        AutoTypeMark = prefix.Length > 0,
                        TypeMarkPrefix = prefix,
                        Rule = rule,
                        InstanceChanges = changes.Where(c => !c.IsTypeParameter)
                            .Select(c => new AQPropertiesDuplicateScalarChange { ExpectedSourceTypeIdValue = row.Result.TypeIdValue, ParameterName = c.ParameterName, Value = c.Value })
                            .ToList(),
                    });
                }
            }
            return request;
        }

        /// <summary>Numbers every selected type from the prefix of its Type Mark cell.</summary>
        internal static AQPropertiesTypeMarkRequest BuildTypeMarkRequest(string documentGuid, List<TypeRow> rows)
        {
            // Creates one change per row, addressed through RepresentativeIdValue, so types
            // without selected instances are numbered too; AutoMode follows the row's RuleActive
            // flag.
            return new AQPropertiesTypeMarkRequest
            {
                ExpectedDocumentCreationGuid = documentGuid,
                PreviewOnly = false,
                Changes = rows.Select(row => new AQPropertiesTypeMarkChange
                {
                    ElementIdValue = row.Result.RepresentativeIdValue,
                    CategoryName = row.Result.CategoryName,
                    AutoMode = row.Result.RuleActive,
                    Prefix = TypeMarkPrefix(row.TypeMark?.Value ?? row.Result.CurrentTypeMark),
                    ExpectedBeforeTypeMark = row.Result.CurrentTypeMark,
                }).ToList(),
            };
        }

        /// <summary>Renames every selected type to its proposed (rule) name.</summary>
        internal static AQPropertiesRenameRequest BuildRenameRequest(string documentGuid, List<TypeRow> rows)
        {
            // Rows without a proposed name are left out; the current name is sent as the expected
            // value.
            return new AQPropertiesRenameRequest
            {
                ExpectedDocumentCreationGuid = documentGuid,
                PreviewOnly = false,
                Changes = rows.Where(row => !string.IsNullOrWhiteSpace(row.Result.ProspectiveName)).Select(row => new AQPropertiesRenameChange
                {
                    ElementIdValue = row.Result.RepresentativeIdValue,
                    DesiredName = row.Result.ProspectiveName,
                    ExpectedBeforeName = row.Result.CurrentName,
                }).ToList(),
            };
        }

        internal static AQPropertiesLayersRequest BuildLayersRequest(string documentGuid, List<TypeRow> rows)
        {
            // Sends only the layer edits; parameter and mark edits are not part of this request.
            return new AQPropertiesLayersRequest { ExpectedDocumentCreationGuid = documentGuid, PreviewOnly = false, Changes = LayerChanges(rows) };
        }

        internal static AQPropertiesMaterialsRequest BuildMaterialsRequest(string documentGuid, List<TypeRow> rows)
        {
            // Sends only the material mark edits.
            return new AQPropertiesMaterialsRequest { ExpectedDocumentCreationGuid = documentGuid, PreviewOnly = false, Changes = MaterialMarkChanges(rows) };
        }

        internal static string RunApply(Document doc, AQPropertiesApplyRequest request)
        {
            AQPropertiesApplyResult r = AQPropertiesApplyEngine.Execute(doc, request);
            // Types with status "Conflict" are counted into the message; for example, 5 writes and
            // 1 conflict give "5 thay đổi, 1 tên bị type đang dùng giữ".
            int conflicts = r.Types.Count(t => t.Status == "Conflict");
            return Describe("Apply", r.Success, r.TransactionOutcome, r.Error,
                $"{r.Written} thay đổi" + (conflicts > 0 ? $", {conflicts} tên bị type đang dùng giữ" : ""));
        }

        internal static string RunDuplicate(Document doc, AQPropertiesDuplicateRequest request)
        {
            AQPropertiesDuplicateResult r = AQPropertiesDuplicateEngine.Execute(doc, request);
            // Appends the first non-empty target reason, if there is one.
            return Describe("Duplicate", r.Success, r.TransactionOutcome, r.Error,
                $"{r.CreatedTypes} type mới, {r.AssignedInstances} instance" + Reason(r.Targets.Select(t => t.Reason)));
        }

        internal static string RunTypeMark(Document doc, AQPropertiesTypeMarkRequest request)
        {
            AQPropertiesTypeMarkResult r = AQPropertiesTypeMarkEngine.Execute(doc, request);
            // The Type Mark, Rename, Layers and Materials runners share one format through Counts:
            // succeeded, skipped and failed counts plus the first non-empty reason.
            return Describe("Type Mark", r.Success, r.TransactionOutcome, r.Error, Counts(r.Succeeded, r.Skipped, r.Failed, r.Types.Select(t => t.Reason)));
        }

        internal static string RunRename(Document doc, AQPropertiesRenameRequest request)
        {
            AQPropertiesRenameResult r = AQPropertiesRenameEngine.Execute(doc, request);
            return Describe("Rename", r.Success, r.TransactionOutcome, r.Error, Counts(r.Succeeded, r.Skipped, r.Failed, r.Types.Select(t => t.Reason)));
        }

        internal static string RunLayers(Document doc, AQPropertiesLayersRequest request)
        {
            AQPropertiesLayersResult r = AQPropertiesLayersEngine.Execute(doc, request);
            return Describe("Layers", r.Success, r.TransactionOutcome, r.Error, Counts(r.Succeeded, r.Skipped, r.Failed, r.Layers.Select(l => l.Reason)));
        }

        internal static string RunMaterials(Document doc, AQPropertiesMaterialsRequest request)
        {
            AQPropertiesMaterialsResult r = AQPropertiesMaterialsEngine.Execute(doc, request);
            return Describe("Materials", r.Success, r.TransactionOutcome, r.Error, Counts(r.Succeeded, r.Skipped, r.Failed, r.Materials.Select(m => m.Reason)));
        }

        /// <summary>
        /// Example: ("Rename", true, "Committed", "", "2 xong, 0 bỏ qua, 0 lỗi") gives "Rename:
        /// xong (Committed) — 2 xong, 0 bỏ qua, 0 lỗi."; a non-empty error is appended after a
        /// space.
        /// </summary>
        private static string Describe(string name, bool success, string outcome, string error, string detail)
        {
            return $"{name}: {(success ? "xong" : "không thành công")} ({outcome}) — {detail}." + (string.IsNullOrEmpty(error) ? "" : " " + error);
        }

        private static string Counts(int succeeded, int skipped, int failed, IEnumerable<string> reasons)
        {
            return $"{succeeded} xong, {skipped} bỏ qua, {failed} lỗi" + Reason(reasons);
        }

        /// <summary>
        /// Shows only the first non-empty reason, in parentheses with a leading space; no reason
        /// gives "".
        /// </summary>
        private static string Reason(IEnumerable<string> reasons)
        {
            string reason = reasons.FirstOrDefault(s => !string.IsNullOrEmpty(s));
            return reason == null ? "" : " (" + reason + ")";
        }

        // ===== Rule Settings =====

        /// <summary>The rules the analysis uses (defaults overlaid with the saved ones).</summary>
        internal static List<RuleSetting> LoadRuleSettings()
        {
            // Each rule returned by AQPropertiesAnalyzeEngine.ResolveRules for a null argument
            // becomes one bindable row, in the same order.
            List<AQPropertiesRuleSnapshot> rules = AQPropertiesAnalyzeEngine.ResolveRules(null);
            return rules.Select(r => new RuleSetting
            {
                CategoryName = r.CategoryName,
                AutoMode = r.AutoMode,
                Originator = r.Originator,
                CategoryCode = r.CategoryCode,
                Tokens = r.Tokens,
                Separator = r.Separator,
            }).ToList();
        }

        internal static List<AQPropertiesRuleSnapshot> ToSnapshots(IEnumerable<RuleSetting> rows)
        {
            // Nulls become "", except Separator, which falls back to "-", so the snapshots carry
            // no null text from a row.
            return rows.Select(r => new AQPropertiesRuleSnapshot
            {
                CategoryName = r.CategoryName ?? "",
                AutoMode = r.AutoMode,
                Originator = r.Originator ?? "",
                CategoryCode = r.CategoryCode ?? "",
                Tokens = r.Tokens ?? "",
                Separator = r.Separator ?? "-",
            }).ToList();
        }

        internal static AQPropertiesSettings ToSettings(IEnumerable<RuleSetting> rows)
        {
            // Copies the row values as they are, nulls included.
            return new AQPropertiesSettings
            {
                Rules = rows.Select(r => new RuleSettingData
                {
                    AutoMode = r.AutoMode,
                    CategoryName = r.CategoryName,
                    Originator = r.Originator,
                    CategoryCode = r.CategoryCode,
                    Tokens = r.Tokens,
                    Separator = r.Separator,
                }).ToList(),
            };
        }
    }
}
