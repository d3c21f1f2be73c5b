/*
 * Backs a two-tab WPF window: the first tab writes beam top and bottom elevations into parameters,
 * and the second builds colour filters and a colour legend from those values. Each command first
 * checks view-model state and copies the values it needs into locals. It then sets IsLoading and
 * hands RaiseRevit a work callback and an error callback. The work callback calls
 * BeamElevationEngine or the legend builder through app.ActiveUIDocument, then posts the results
 * back with _window.Dispatcher.Invoke, which is also where IsLoading is cleared. Radio-style
 * options are stored as separate bools and resolved by priority chains; LoadSettings and
 * SaveSettings round-trip them under one key.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Autodesk.Revit.UI;
using FenbeVel.WPF;

namespace FenbeVel
{
  /// <summary>
  /// Disposal only persists the current settings; it releases no Revit or window resources.
  /// </summary>
  public class BeamElevationViewModel : RevitViewModelBase, IDisposable
  {
    /// <summary>
    /// LoadSettings and SaveSettings both use this key, so the two must stay in agreement.
    /// </summary>
    private const string SettingsKey = "BeamElevationSettings";

    /// <summary>
    /// Within this class it is read only by LoadLevels; the Revit callbacks take their document
    /// from app.ActiveUIDocument instead.
    /// </summary>
    private readonly UIDocument _uidoc;
    /// <summary>
    /// Used only for its Dispatcher, so that properties set from RaiseRevit callbacks are updated
    /// through the window's dispatcher.
    /// </summary>
    private readonly Window _window;
    /// <summary>
    /// Makes Dispose idempotent: a second call returns before saving settings again.
    /// </summary>
    private bool _isDisposed;

    // ===== Scope =====
    private bool _scopeActiveView = true;
    /// <summary>
    /// The three scope flags behave as a radio group, but nothing here clears the others when one
    /// is set. RunCalculate resolves them by priority: Selection, then Model, otherwise ActiveView.
    /// </summary>
    public bool ScopeActiveView { get => _scopeActiveView; set { _scopeActiveView = value; OnPropertyChanged(nameof(ScopeActiveView)); } }

    private bool _scopeSelection;
    public bool ScopeSelection { get => _scopeSelection; set { _scopeSelection = value; OnPropertyChanged(nameof(ScopeSelection)); } }

    private bool _scopeModel;
    public bool ScopeModel { get => _scopeModel; set { _scopeModel = value; OnPropertyChanged(nameof(ScopeModel)); } }

    // ===== Reference Level Mode =====
    private bool _levelModeSpecific = true;
    /// <summary>
    /// RunCalculate checks Associated, NearestBelow and StoryBelow in that order and falls back to
    /// SpecificLevel, so SpecificLevel applies even if this flag is false.
    /// </summary>
    public bool LevelModeSpecific { get => _levelModeSpecific; set { _levelModeSpecific = value; OnPropertyChanged(nameof(LevelModeSpecific)); } }

    private bool _levelModeAssociated;
    public bool LevelModeAssociated { get => _levelModeAssociated; set { _levelModeAssociated = value; OnPropertyChanged(nameof(LevelModeAssociated)); } }

    private bool _levelModeNearestBelow;
    public bool LevelModeNearestBelow { get => _levelModeNearestBelow; set { _levelModeNearestBelow = value; OnPropertyChanged(nameof(LevelModeNearestBelow)); } }

    private bool _levelModeStoryBelow;
    public bool LevelModeStoryBelow { get => _levelModeStoryBelow; set { _levelModeStoryBelow = value; OnPropertyChanged(nameof(LevelModeStoryBelow)); } }

    /// <summary>
    /// Filled by LoadLevels in ascending elevation order; LoadSettings looks the saved level up
    /// here by name.
    /// </summary>
    public ObservableCollection<LevelComboItem> Levels { get; } = new ObservableCollection<LevelComboItem>();
    private LevelComboItem _selectedLevel;
    public LevelComboItem SelectedLevel { get => _selectedLevel; set { _selectedLevel = value; OnPropertyChanged(nameof(SelectedLevel)); } }

    /// <summary>
    /// RunCalculate clamps this to at least 1 (0 or -5 become 1), while LoadSettings replaces a
    /// saved non-positive value with 10.
    /// </summary>
    private int _roundStepMm = 10;
    public int RoundStepMm { get => _roundStepMm; set { _roundStepMm = value; OnPropertyChanged(nameof(RoundStepMm)); } }

    private string _resultText = "";
    public string ResultText { get => _resultText; set { _resultText = value; OnPropertyChanged(nameof(ResultText)); } }

    // ===== Step 2: Filter Settings =====
    private bool _filterTopParamSelected = true;
    /// <summary>
    /// Parameter names are chosen from this flag alone: when it is false the Bottom parameters are
    /// used, whatever FilterBottomParamSelected holds. SaveSettings, however, encodes
    /// FilterBottomParamSelected.
    /// </summary>
    public bool FilterTopParamSelected { get => _filterTopParamSelected; set { _filterTopParamSelected = value; OnPropertyChanged(nameof(FilterTopParamSelected)); } }

    private bool _filterBottomParamSelected;
    public bool FilterBottomParamSelected { get => _filterBottomParamSelected; set { _filterBottomParamSelected = value; OnPropertyChanged(nameof(FilterBottomParamSelected)); } }

    /// <summary>
    /// When true, Create Filters and Create Legend may proceed with no values or bands selected,
    /// because the engine is still asked for a no-value filter or legend entry.
    /// </summary>
    private bool _includeNoValueFilter = true;
    public bool IncludeNoValueFilter { get => _includeNoValueFilter; set { _includeNoValueFilter = value; OnPropertyChanged(nameof(IncludeNoValueFilter)); } }

    // ===== Filter Mode =====
    private bool _filterModeExact = true;
    /// <summary>
    /// Only FilterModeRange is tested, so Exact mode is the fallback whenever Range is false.
    /// </summary>
    public bool FilterModeExact { get => _filterModeExact; set { _filterModeExact = value; OnPropertyChanged(nameof(FilterModeExact)); } }

    private bool _filterModeRange;
    public bool FilterModeRange { get => _filterModeRange; set { _filterModeRange = value; OnPropertyChanged(nameof(FilterModeRange)); } }

    /// <summary>
    /// Replaced as a whole by each scan, with rows coloured in scan order from PremiumPalette.
    /// </summary>
    public ObservableCollection<ElevationFilterRuleRow> ScannedRules { get; } = new ObservableCollection<ElevationFilterRuleRow>();
    private ElevationFilterRuleRow _selectedRule;
    public ElevationFilterRuleRow SelectedRule { get => _selectedRule; set { _selectedRule = value; OnPropertyChanged(nameof(SelectedRule)); } }

    /// <summary>
    /// Bands are edited as text; settings persist the raw MinText and MaxText rather than parsed
    /// numbers.
    /// </summary>
    public ObservableCollection<ElevationRangeRuleRow> RangeRules { get; } = new ObservableCollection<ElevationRangeRuleRow>();
    private ElevationRangeRuleRow _selectedRangeRule;
    public ElevationRangeRuleRow SelectedRangeRule { get => _selectedRangeRule; set { _selectedRangeRule = value; OnPropertyChanged(nameof(SelectedRangeRule)); } }

    // Legend sync — dùng chung LegendViewName cho cả Exact lẫn Range mode.
    private string _legendViewName = "AQ_BeamLevel_Legend";
    public string LegendViewName { get => _legendViewName; set { _legendViewName = value; OnPropertyChanged(nameof(LegendViewName)); } }

    public BeamElevationViewModel(UIDocument uidoc, Window window)
    {
      _uidoc = uidoc;
      _window = window;

      // Every command's can-execute predicate is !IsLoading, so while an operation is pending they
      // all report that they cannot run.
      RunCalculateCommand = new RelayCommand(RunCalculate, () => !IsLoading);
      ScanValuesCommand = new RelayCommand(ScanValues, () => !IsLoading);
      AutoColorCommand = new RelayCommand(AutoColor, () => !IsLoading);
      CreateFiltersCommand = new RelayCommand(CreateFilters, () => !IsLoading);
      RemoveFiltersCommand = new RelayCommand(RemoveFilters, () => !IsLoading);
      AddRangeRuleCommand = new RelayCommand(AddRangeRule, () => !IsLoading);
      RemoveRangeRuleCommand = new RelayCommand(RemoveRangeRule, () => !IsLoading);
      CreateLegendCommand = new RelayCommand(CreateLegend, () => !IsLoading);
      SuggestLegendNameCommand = new RelayCommand(SuggestLegendName, () => !IsLoading);

      // Levels must be loaded before LoadSettings, because restoring SelectedLevel looks its saved
      // name up in Levels.
      LoadLevels();
      LoadSettings();
      // Defaults are added only when settings supplied no rules, that is, with no saved settings,
      // a null or empty list, or a failed load.
      if (RangeRules.Count == 0)
      {
        AddDefaultRangeRules();
      }

      StatusText = "Tab 1: gán cao độ đỉnh/đáy dầm vào shared parameter. Tab 2: tạo bộ lọc màu.";
    }

    public void Dispose()
    {
      if (_isDisposed) return;
      _isDisposed = true;
      SaveSettings();
    }

    private void LoadLevels()
    {
      try
      {
        // Because ToList materialises the query before Levels.Clear runs, a failure while reading
        // levels leaves the existing list untouched. On success the lowest level becomes the
        // selection, or null when the document has no levels.
        var levels = new Autodesk.Revit.DB.FilteredElementCollector(_uidoc.Document)
            .OfClass(typeof(Autodesk.Revit.DB.Level))
            .Cast<Autodesk.Revit.DB.Level>()
            .OrderBy(l => l.Elevation)
            .Select(l => new LevelComboItem
            {
              Name = l.Name,
              Id = l.Id,
              Elevation = l.Elevation
            })
            .ToList();
        
        Levels.Clear();
        foreach (var l in levels) Levels.Add(l);
        SelectedLevel = Levels.FirstOrDefault();
      }
      catch (Exception ex)
      {
        AQLogger.ErrorSilent("BeamElevationViewModel.LoadLevels", ex);
      }
    }

    private void RunCalculate()
    {
      // Settings are saved before validation, so current choices persist even when the run is
      // rejected below.
      SaveSettings();

      var opt = new CalculateElevationOptions
      {
        Scope = ScopeSelection ? BeamElevationScope.Selection
                              : ScopeModel ? BeamElevationScope.EntireModel
                              : BeamElevationScope.ActiveView,
        LevelMode = LevelModeAssociated ? BeamLevelMode.AssociatedLevel
                   : LevelModeNearestBelow ? BeamLevelMode.NearestLevelBelow
                   : LevelModeStoryBelow ? BeamLevelMode.StoryLevelBelow
                   : BeamLevelMode.SpecificLevel,
        SelectedLevelId = SelectedLevel?.Id ?? Autodesk.Revit.DB.ElementId.InvalidElementId,
        RoundStepMm = Math.Max(1, RoundStepMm)
      };

      // Only SpecificLevel needs a reference level. If the document has no levels, SelectedLevel
      // is null, the id becomes InvalidElementId, and the run stops here before IsLoading is set.
      if (opt.LevelMode == BeamLevelMode.SpecificLevel && opt.SelectedLevelId == Autodesk.Revit.DB.ElementId.InvalidElementId)
      {
        StatusText = "Vui lòng chọn Level cụ thể làm tham chiếu.";
        return;
      }

      IsLoading = true;
      StatusText = "Đang xử lý dầm...";

      // The first lambda is the work passed to RaiseRevit; the second handles a failure reported
      // by RaiseRevit itself.
      RaiseRevit(
        app =>
        {
          BeamElevationResult res;
          var uidoc = app.ActiveUIDocument;
          try
          {
            // The progress callback marshals each done/total pair to the window, showing for
            // example 12/40. Dispatcher.Invoke is synchronous, so the engine waits for each status
            // update to finish.
            res = BeamElevationEngine.CalculateAndWrite(uidoc, opt, (done, total) =>
            {
              _window.Dispatcher.Invoke(() => StatusText = $"Đang xử lý dầm {done}/{total}...");
            });
          }
          catch (Exception ex)
          {
            AQLogger.ErrorSilent("BeamElevation.RunCalculate", ex);
            // An engine exception is turned into a result carrying its message, so the dispatcher
            // block below still clears IsLoading and shows the error.
            res = new BeamElevationResult { Message = "Lỗi: " + ex.Message };
          }
          // ResultText always receives the engine's message; StatusText shows the fixed completion
          // text only when Success is true and otherwise repeats the message.
          _window.Dispatcher.Invoke(() =>
          {
            IsLoading = false;
            ResultText = res.Message;
            StatusText = res.Success ? "Hoàn tất. Hãy sang Tab 2 để tạo bộ lọc màu." : res.Message;
          });
        },
        ex =>
        {
          IsLoading = false;
          StatusText = "Lỗi: " + ex.Message;
        });
    }

    private void ScanValues()
    {
      // Scanning always covers the entire model, regardless of which scope option is selected on
      // the first tab.
      var scope = BeamElevationScope.EntireModel;
      // Top selected uses the TopLevel and TopOffset parameter names; anything else uses the
      // Bottom pair.
      string textParamName = FilterTopParamSelected ? "AQB_Beam_TopLevel" : "AQB_Beam_BottomLevel";
      string offsetParamName = FilterTopParamSelected ? "AQB_Beam_TopOffset" : "AQB_Beam_BottomOffset";

      IsLoading = true;
      StatusText = "Đang quét giá trị trong mô hình...";

      RaiseRevit(
        app =>
        {
          List<ElevationFilterRuleDef> uniqueVals;
          var uidoc = app.ActiveUIDocument;
          try
          {
            // A scan failure is logged and treated as zero values, which clears ScannedRules and
            // reports a count of 0.
            uniqueVals = BeamElevationEngine.ScanUniqueValues(uidoc, scope, textParamName, offsetParamName);
          }
          catch (Exception ex)
          {
            AQLogger.ErrorSilent("BeamElevation.ScanValues", ex);
            uniqueVals = new List<ElevationFilterRuleDef>();
          }

          _window.Dispatcher.Invoke(() =>
          {
            IsLoading = false;
            ScannedRules.Clear();
            int colorIdx = 0;
            foreach (var val in uniqueVals)
            {
              // Colours cycle through the 15-entry palette: index 15 wraps to the first colour,
              // and index 16 gets the second.
              var color = PremiumPalette[colorIdx % PremiumPalette.Length];
              ScannedRules.Add(new ElevationFilterRuleRow
              {
                IsSelected = true,
                Value = val.Value,
                LevelName = val.LevelName,
                OffsetMm = val.OffsetMm,
                Count = val.Count,
                ColorHex = color
              });
              colorIdx++;
            }
            StatusText = $"Đã quét được {uniqueVals.Count} giá trị khác nhau.";
          });
        },
        ex =>
        {
          IsLoading = false;
          StatusText = "Lỗi: " + ex.Message;
        });
    }

    private static readonly string[] PremiumPalette = new[]
    {
      "#58A6FF", "#FF9900", "#34D399", "#F472B6", "#A78BFA",
      "#FB7185", "#60A5FA", "#F59E0B", "#10B981", "#8B5CF6",
      "#EC4899", "#EF4444", "#3B82F6", "#14B8A6", "#FCD34D"
    };

    /// <summary>
    /// Reassigns colours by current row position, overwriting any colours the user edited, in the
    /// same order a fresh scan would use.
    /// </summary>
    private void AutoColor()
    {
      int colorIdx = 0;
      foreach (var r in ScannedRules)
      {
        r.ColorHex = PremiumPalette[colorIdx % PremiumPalette.Length];
        colorIdx++;
      }
    }

    private void CreateFilters()
    {
      // Range mode takes a separate path and never reads ScannedRules.
      if (FilterModeRange)
      {
        CreateRangeFiltersImpl();
        return;
      }

      // An empty scan is accepted only when a no-value filter will be created.
      if (ScannedRules.Count == 0 && !IncludeNoValueFilter)
      {
        StatusText = "Vui lòng quét giá trị trước khi tạo bộ lọc.";
        return;
      }

      var selectedDefs = new List<ElevationFilterRuleDef>();
      foreach (var r in ScannedRules)
      {
        if (r.IsSelected)
        {
          // A single unparsable colour on a selected row aborts the whole creation before anything
          // is sent to Revit, and the message names that row's value.
          var color = r.GetColor();
          if (color == null)
          {
            StatusText = $"Màu của giá trị '{r.Value}' không hợp lệ.";
            return;
          }
          selectedDefs.Add(new ElevationFilterRuleDef
          {
            IsSelected = true,
            Value = r.Value,
            LevelName = r.LevelName,
            OffsetMm = r.OffsetMm,
            R = color.Value.R,
            G = color.Value.G,
            B = color.Value.B
          });
        }
      }

      // Rows exist but none is selected; this is allowed only when the no-value filter is wanted.
      if (selectedDefs.Count == 0 && !IncludeNoValueFilter)
      {
        StatusText = "Không có giá trị nào được chọn để tạo filter.";
        return;
      }

      // The parameter names and the no-value flag are captured here, so the Revit callback uses
      // the values at click time even if the user changes options while it runs.
      string textParamName = FilterTopParamSelected ? "AQB_Beam_TopLevel" : "AQB_Beam_BottomLevel";
      string offsetParamName = FilterTopParamSelected ? "AQB_Beam_TopOffset" : "AQB_Beam_BottomOffset";
      bool noValue = IncludeNoValueFilter;

      IsLoading = true;
      StatusText = "Đang tạo bộ lọc màu...";

      RaiseRevit(
        app =>
        {
          string msg;
          var uidoc = app.ActiveUIDocument;
          try
          {
            // Filters are created for, and applied to, the active graphical view.
            msg = BeamElevationEngine.CreateFilters(uidoc.Document, uidoc.ActiveGraphicalView, textParamName, offsetParamName, selectedDefs, noValue);
          }
          catch (Autodesk.Revit.Exceptions.InvalidOperationException)
          {
            // A Revit InvalidOperationException is shown as a fixed message telling the user that
            // the view's template controls its filters; it is not logged, unlike other exceptions.
            msg = "Không áp được filter: view đang bị View Template kiểm soát mục Filters. Hãy gỡ template hoặc áp filter vào template.";
          }
          catch (Exception ex)
          {
            AQLogger.ErrorSilent("BeamElevation.CreateFilters", ex);
            msg = "Lỗi: " + ex.Message;
          }

          _window.Dispatcher.Invoke(() =>
          {
            IsLoading = false;
            StatusText = msg;
            ResultText = msg;
          });
        },
        ex =>
        {
          IsLoading = false;
          StatusText = "Lỗi: " + ex.Message;
        });
    }

    private void RemoveFilters()
    {
      IsLoading = true;
      StatusText = "Đang gỡ filter khỏi view...";

      RaiseRevit(
        app =>
        {
          string msg;
          var uidoc = app.ActiveUIDocument;
          try
          {
            // No validation is needed: removal acts on whatever view is active when the callback
            // runs.
            msg = BeamElevationEngine.RemoveFiltersFromView(uidoc.Document, uidoc.ActiveGraphicalView);
          }
          catch (Exception ex)
          {
            AQLogger.ErrorSilent("BeamElevation.RemoveFilters", ex);
            msg = "Lỗi: " + ex.Message;
          }

          _window.Dispatcher.Invoke(() =>
          {
            IsLoading = false;
            StatusText = msg;
          });
        },
        ex =>
        {
          IsLoading = false;
          StatusText = "Lỗi: " + ex.Message;
        });
    }

    private void AddDefaultRangeRules()
    {
      // Four starter bands: blank-to-0, 0 to 3000, 3000 to 6000, and 6000-to-blank.
      RangeRules.Add(new ElevationRangeRuleRow { MinText = "", MaxText = "0", ColorHex = "#EF4444" });
      RangeRules.Add(new ElevationRangeRuleRow { MinText = "0", MaxText = "3000", ColorHex = "#58A6FF" });
      RangeRules.Add(new ElevationRangeRuleRow { MinText = "3000", MaxText = "6000", ColorHex = "#34D399" });
      RangeRules.Add(new ElevationRangeRuleRow { MinText = "6000", MaxText = "", ColorHex = "#F59E0B" });
    }

    private void AddRangeRule()
    {
      // A new row starts with both bounds blank and a fixed colour for the user to edit.
      RangeRules.Add(new ElevationRangeRuleRow { MinText = "", MaxText = "", ColorHex = "#0080FF" });
    }

    private void RemoveRangeRule()
    {
      // Does nothing when no row is selected.
      if (SelectedRangeRule != null)
      {
        RangeRules.Remove(SelectedRangeRule);
      }
    }

    private void CreateRangeFiltersImpl()
    {
      var defs = new List<ElevationRangeRuleDef>();
      foreach (var r in RangeRules)
      {
        // One invalid row aborts the whole creation; CreateLegend instead skips invalid rows
        // silently.
        var def = r.ToDef();
        if (def == null)
        {
          StatusText = $"Dòng '{r.DisplayName}': Min/Max hoặc màu không hợp lệ.";
          return;
        }
        if (!def.MinMm.HasValue && !def.MaxMm.HasValue) continue; // dòng "others" trống bị bỏ qua
        defs.Add(def);
      }

      if (defs.Count == 0 && !IncludeNoValueFilter)
      {
        StatusText = "Chưa có quy tắc nào có Min/Max hợp lệ.";
        return;
      }

      // Range filters use only the offset parameter, so no text parameter name is built here.
      string offsetParamName = FilterTopParamSelected ? "AQB_Beam_TopOffset" : "AQB_Beam_BottomOffset";
      bool noValue = IncludeNoValueFilter;

      IsLoading = true;
      StatusText = "Đang tạo bộ lọc màu theo khoảng...";

      RaiseRevit(
        app =>
        {
          string msg;
          var uidoc = app.ActiveUIDocument;
          try
          {
            msg = BeamElevationEngine.CreateRangeFilters(uidoc.Document, uidoc.ActiveGraphicalView, offsetParamName, defs, noValue);
          }
          catch (Autodesk.Revit.Exceptions.InvalidOperationException)
          {
            msg = "Không áp được filter: view đang bị View Template kiểm soát mục Filters. Hãy gỡ template hoặc áp filter vào template.";
          }
          catch (Exception ex)
          {
            AQLogger.ErrorSilent("BeamElevation.CreateRangeFilters", ex);
            msg = "Lỗi: " + ex.Message;
          }

          _window.Dispatcher.Invoke(() =>
          {
            IsLoading = false;
            StatusText = msg;
            ResultText = msg;
          });
        },
        ex =>
        {
          IsLoading = false;
          StatusText = "Lỗi: " + ex.Message;
        });
    }

    private void CreateLegend()
    {
      // Options are captured up front so that the Revit callback does not read view-model
      // properties later.
      bool rangeMode = FilterModeRange;
      bool includeNoValue = IncludeNoValueFilter;
      string offsetParamName = FilterTopParamSelected ? "AQB_Beam_TopOffset" : "AQB_Beam_BottomOffset";
      string textParamName = FilterTopParamSelected ? "AQB_Beam_TopLevel" : "AQB_Beam_BottomLevel";

      // Thu thập dữ liệu legend — Exact: mỗi giá trị phát hiện được + màu user chọn;
      // Range: mỗi dải màu + màu của dải.
      List<ElevationRangeRuleDef> rangeDefs = new List<ElevationRangeRuleDef>();
      if (rangeMode)
      {
        foreach (var r in RangeRules)
        {
          // Invalid or fully blank rows are skipped rather than reported, so the legend can still
          // be built from the remaining bands.
          var def = r.ToDef();
          if (def == null) continue;
          if (!def.MinMm.HasValue && !def.MaxMm.HasValue) continue;
          rangeDefs.Add(def);
        }
        if (rangeDefs.Count == 0 && !includeNoValue)
        {
          StatusText = "Chưa có dải màu hợp lệ nào để tạo Legend.";
          return;
        }
      }
      // In Exact mode this maps each selected row's Value to its parsed colour, skipping rows
      // whose colour does not parse; in Range mode it stays null and is never read.
      var colorByValue = rangeMode ? null : ScannedRules
          .Where(r => r.IsSelected && r.GetColor() != null)
          .ToDictionary(r => r.Value, r => r.GetColor().Value);
      if (!rangeMode && (colorByValue == null || colorByValue.Count == 0) && !includeNoValue)
      {
        StatusText = "Chưa có giá trị nào (hãy Scan Values ở Tab 2 trước).";
        return;
      }

      string legendName = LegendViewName;
      // For example, with Top selected the title is BEAM ELEVATION - TOP.
      string title = "BEAM ELEVATION - " + (FilterTopParamSelected ? "TOP" : "BOTTOM");

      // Saving here persists the legend name the user just chose.
      SaveSettings();
      IsLoading = true;
      StatusText = "Đang quét view & tạo/sync Legend...";

      RaiseRevit(
        app =>
        {
          string msg;
          var uidoc = app.ActiveUIDocument;
          var doc = uidoc.Document;
          var view = uidoc.ActiveGraphicalView;
          try
          {
            // This throw is caught below and becomes the status message, like any other failure.
            if (view == null)
              throw new InvalidOperationException("Không có view đồ họa nào đang active.");

            var entries = new List<AQLegendEntry>();
            if (rangeMode)
            {
              // Quét ĐÚNG view user đang mở: chỉ những dải màu thực sự có dầm → legend khớp view đó.
              var (bandsInView, hasNoValue) = BeamElevationEngine.FilterRangeRulesPresentInView(
                  uidoc, offsetParamName, rangeDefs);
              // Only the bands that the engine reports present in the active view become entries,
              // labelled by FormatRangeLabel.
              entries.AddRange(bandsInView.Select(d => new AQLegendEntry
              {
                Label = FormatRangeLabel(d.MinMm, d.MaxMm),
                R = d.R, G = d.G, B = d.B
              }));
              // The grey No value entry appears only when the option is on and beams without a
              // value were actually found.
              if (includeNoValue && hasNoValue)
                entries.Add(new AQLegendEntry { Label = "No value", R = 128, G = 128, B = 128 });
            }
            else
            {
              // The active view is rescanned instead of reusing ScannedRules, which come from the
              // whole model. A value becomes an entry only if it is present in this view and also
              // has a selected row with a valid colour.
              var present = BeamElevationEngine.ScanUniqueValues(uidoc, BeamElevationScope.ActiveView,
                  textParamName, offsetParamName);
              bool hasNoValue = BeamElevationEngine.HasBeamsWithNoValue(uidoc,
                  BeamElevationScope.ActiveView, offsetParamName);
              foreach (var p in present)
              {
                if (colorByValue.TryGetValue(p.Value, out var c))
                  entries.Add(new AQLegendEntry { Label = p.Value, R = c.R, G = c.G, B = c.B });
              }
              if (includeNoValue && hasNoValue)
                entries.Add(new AQLegendEntry { Label = "No value", R = 128, G = 128, B = 128 });
            }

            // With no entries, a message is returned and no transaction is opened. Otherwise
            // CreateOrSync runs inside a named transaction and its return value becomes the
            // message.
            msg = entries.Count == 0
                ? $"View '{view.Name}' không có dầm nào khớp giá trị/dải nào — không có gì để vẽ."
                : AQTransactionUtils.Run(doc, "AQ Beam Elevation - Legend", () => AQColorLegendBuilder
                    .CreateOrSync(doc, legendName, title, entries));
          }
          catch (Exception ex)
          {
            AQLogger.ErrorSilent("BeamElevation.CreateLegend", ex);
            msg = "Lỗi: " + ex.Message;
          }

          _window.Dispatcher.Invoke(() =>
          {
            IsLoading = false;
            StatusText = msg;
            ResultText = msg;
          });
        },
        ex =>
        {
          IsLoading = false;
          StatusText = "Lỗi: " + ex.Message;
        });
    }

    private void SuggestLegendName()
    {
      // Not gated by IsLoading and does not set it; the active view is read inside the Revit
      // callback rather than on the UI side.
      RaiseRevit(
        app =>
        {
          var view = app.ActiveUIDocument.ActiveGraphicalView;
          // For example, a plan view on a level named Level 1 gives AQ_BeamLevel_Legend_Level_1;
          // other views contribute their own name.
          string suggested = view != null
              ? ("AQ_BeamLevel_Legend_" + SanitizeViewName(GetLevelOrViewName(view)))
              : null;
          _window.Dispatcher.Invoke(() =>
          {
            if (suggested != null)
            {
              LegendViewName = suggested;
            }
            else
            {
              StatusText = "Không có view đồ họa nào đang active.";
            }
          });
        },
        ex => { StatusText = "Lỗi: " + ex.Message; });
    }

    /// <summary>Tên Level (qua GenLevel nếu là ViewPlan) hoặc Name của View. Phải gọi từ Revit thread.</summary>
    private static string GetLevelOrViewName(Autodesk.Revit.DB.View view)
    {
      // Falls back to the view's Name when the view is not a ViewPlan or its GenLevel is null.
      return (view as Autodesk.Revit.DB.ViewPlan)?.GenLevel?.Name ?? view.Name;
    }

    /// <summary>Thay ký tự cấm trong tên View: \ : { } [ ] | ; &lt; &gt; ? ` ~ / + = và khoảng trắng.</summary>
    private static string SanitizeViewName(string raw)
    {
      // Null or blank input yields View. Trimming first keeps outer spaces from becoming
      // underscores; inner ones are replaced, so B1/Ground Floor becomes B1_Ground_Floor.
      if (string.IsNullOrWhiteSpace(raw)) return "View";
      const string invalidChars = "\\:{}[]|;<>?`~\n\r\t/+= ";
      string s = raw.Trim();
      foreach (char c in invalidChars) s = s.Replace(c, '_');
      return s;
    }

    private static string FormatRangeLabel(double? minMm, double? maxMm)
    {
      // The 0.## format shows at most two decimals, so 3000 and 6000 give 3000 - 6000 mm, and
      // 1500.5 prints as 1500.5.
      if (minMm.HasValue && maxMm.HasValue) return $"{minMm:0.##} - {maxMm:0.##} mm";
      if (minMm.HasValue) return $">= {minMm:0.##} mm";
      // Reached for a max-only band, so max 0 gives < 0 mm. Callers drop bands with neither bound
      // before they get here.
      return $"< {maxMm:0.##} mm";
    }

    private void LoadSettings()
    {
      try
      {
        // A null result leaves every field default, so the constructor then adds the default range
        // rules.
        var s = AQSettingsManager.Load<BeamElevationSettings>(SettingsKey);
        if (s != null)
        {
          // Each saved integer sets exactly one flag. A value out of range, such as Scope 5,
          // leaves all three false, and RunCalculate then falls back to ActiveView.
          ScopeActiveView = s.Scope == 0;
          ScopeSelection = s.Scope == 1;
          ScopeModel = s.Scope == 2;

          LevelModeSpecific = s.LevelMode == 0;
          LevelModeAssociated = s.LevelMode == 1;
          LevelModeNearestBelow = s.LevelMode == 2;
          LevelModeStoryBelow = s.LevelMode == 3;

          FilterTopParamSelected = s.FilterParamType == 0;
          FilterBottomParamSelected = s.FilterParamType == 1;

          // Guards against a saved step of zero or less by restoring the default of 10.
          RoundStepMm = s.RoundStepMm <= 0 ? 10 : s.RoundStepMm;
          IncludeNoValueFilter = s.NoValueFilter;
          FilterModeExact = s.FilterMode == 0;
          FilterModeRange = s.FilterMode == 1;

          // A blank saved name keeps the built-in default legend name.
          if (!string.IsNullOrWhiteSpace(s.LegendName)) LegendViewName = s.LegendName;

          if (!string.IsNullOrEmpty(s.SelectedLevelName))
          {
            // The name match is case-insensitive; if no level matches, the lowest level chosen by
            // LoadLevels stays selected.
            var lvl = Levels.FirstOrDefault(l => string.Equals(l.Name, s.SelectedLevelName, StringComparison.OrdinalIgnoreCase));
            if (lvl != null) SelectedLevel = lvl;
          }
          if (s.RangeRules != null)
          {
            // Saved rows are appended to the list, which is still empty at this point in the
            // constructor, so they take the place of the defaults.
            foreach (var st in s.RangeRules)
              RangeRules.Add(new ElevationRangeRuleRow { MinText = st.Min, MaxText = st.Max, ColorHex = st.ColorHex });
          }
        }
      }
      catch (Exception ex)
      {
        // A failure part way through is only logged, so properties already assigned keep their
        // restored values.
        AQLogger.ErrorSilent("BeamElevation.LoadSettings", ex);
      }
    }

    private void SaveSettings()
    {
      try
      {
        // The encoding mirrors RunCalculate's priority: with both Selection and Model true, Scope
        // is saved as 1.
        var s = new BeamElevationSettings
        {
          Scope = ScopeSelection ? 1 : (ScopeModel ? 2 : 0),
          LevelMode = LevelModeAssociated ? 1 : (LevelModeNearestBelow ? 2 : (LevelModeStoryBelow ? 3 : 0)),
          SelectedLevelName = SelectedLevel?.Name ?? "",
          FilterParamType = FilterBottomParamSelected ? 1 : 0,
          RoundStepMm = RoundStepMm,
          NoValueFilter = IncludeNoValueFilter,
          FilterMode = FilterModeRange ? 1 : 0,
          LegendName = LegendViewName,
          RangeRules = RangeRules.Select(r => new ElevationRangeRuleSetting { Min = r.MinText, Max = r.MaxText, ColorHex = r.ColorHex }).ToList()
        };
        AQSettingsManager.Save(SettingsKey, s);
      }
      catch (Exception ex)
      {
        AQLogger.ErrorSilent("BeamElevation.SaveSettings", ex);
      }
    }

    // Commands
    public System.Windows.Input.ICommand RunCalculateCommand { get; }
    public System.Windows.Input.ICommand ScanValuesCommand { get; }
    public System.Windows.Input.ICommand AutoColorCommand { get; }
    public System.Windows.Input.ICommand AddRangeRuleCommand { get; }
    public System.Windows.Input.ICommand RemoveRangeRuleCommand { get; }
    public System.Windows.Input.ICommand CreateLegendCommand { get; }
    public System.Windows.Input.ICommand SuggestLegendNameCommand { get; }
    public System.Windows.Input.ICommand CreateFiltersCommand { get; }
    public System.Windows.Input.ICommand RemoveFiltersCommand { get; }
  }
}
