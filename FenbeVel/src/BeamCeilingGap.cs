/*
 * Runs a two-tab WPF window for beam gaps in Revit. Tab 1 snapshots scope, reference mode, link
 * and search-limit choices into options for BeamCeilingGapEngine.MeasureAndWrite. Tab 2 turns a
 * table of Min/Max/color rows into range definitions (ElevationRangeRuleDef, aliased
 * GapFilterRuleDef) for view filters and a legend. The measure, filter and legend actions each set
 * IsLoading, hand their work to RaiseRevit, and clear IsLoading on the window's dispatcher when
 * done. Settings load once in the constructor and are saved before most Revit actions and on
 * Dispose, so options and the rule table persist under one key.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using FenbeVel.WPF;
using Color = System.Windows.Media.Color;
using GapFilterRuleDef = FenbeVel.ElevationRangeRuleDef;

namespace FenbeVel
{
    public class BeamCeilingGapViewModel : RevitViewModelBase, IDisposable
    {
        /// <summary>
        /// Key passed to AQSettingsManager for both Load and Save; changing it means previously
        /// saved options and rules are no longer read back.
        /// </summary>
        private const string SettingsKey = "BeamCeilingGap";

        private readonly UIDocument _uidoc;
        private readonly Window _window;
        private bool _isDisposed;

        /// <summary>
        /// The three scope flags act as a radio group. RunMeasure and SaveSettings resolve them in
        /// the same order: Selection wins, then EntireModel, and ActiveView is the fallback,
        /// including when no flag is true.
        /// </summary>
        private bool _scopeActiveView = true;
        private bool _scopeSelection;
        private bool _scopeModel;
        /// <summary>
        /// Room mode is chosen only when ModeRoom is true, so if both mode flags are false the
        /// engine still gets Ceiling.
        /// </summary>
        private bool _modeCeiling = true;
        private bool _modeRoom;
        private bool _includeLinks;
        /// <summary>
        /// Used only when NoSearchLimit is false; RunMeasure raises anything below 1 to 1, and
        /// LoadSettings replaces a stored value of 0 or less with 3000.
        /// </summary>
        private double _maxSearchMm = 3000;
        private bool _noSearchLimit = true;
        private string _resultText = "";
        private GapFilterRuleRow _selectedRule;

        public bool ScopeActiveView { get => _scopeActiveView; set { _scopeActiveView = value; OnPropertyChanged(nameof(ScopeActiveView)); } }
        public bool ScopeSelection { get => _scopeSelection; set { _scopeSelection = value; OnPropertyChanged(nameof(ScopeSelection)); } }
        public bool ScopeModel { get => _scopeModel; set { _scopeModel = value; OnPropertyChanged(nameof(ScopeModel)); } }
        public bool ModeCeiling { get => _modeCeiling; set { _modeCeiling = value; OnPropertyChanged(nameof(ModeCeiling)); } }
        public bool ModeRoom { get => _modeRoom; set { _modeRoom = value; OnPropertyChanged(nameof(ModeRoom)); } }
        public bool IncludeLinks { get => _includeLinks; set { _includeLinks = value; OnPropertyChanged(nameof(IncludeLinks)); } }
        public double MaxSearchMm { get => _maxSearchMm; set { _maxSearchMm = value; OnPropertyChanged(nameof(MaxSearchMm)); } }
        public bool NoSearchLimit { get => _noSearchLimit; set { _noSearchLimit = value; OnPropertyChanged(nameof(NoSearchLimit)); } }
        public string ResultText { get => _resultText; set { _resultText = value; OnPropertyChanged(nameof(ResultText)); } }
        public GapFilterRuleRow SelectedRule { get => _selectedRule; set { _selectedRule = value; OnPropertyChanged(nameof(SelectedRule)); } }

        /// <summary>
        /// Tab 2 only: also apply the filter to beams with no ceiling/room instead of
        /// leaving them untouched.
        /// </summary>
        private bool _includeNoValueFilter = true;
        /// <summary>
        /// Default AQ_BeamGap_Legend; overwritten with "AQ_BeamGap_Legend_&lt;ViewName&gt;"
        /// (e.g. "AQ_BeamGap_Legend_F19") when the user clicks the Suggest button.
        /// </summary>
        private string _legendViewName = "AQ_BeamGap_Legend";

        /// <summary>
        /// Rows are turned into range definitions in table order, and that order is what
        /// CreateFilters and CreateLegend hand to the engine.
        /// </summary>
        public ObservableCollection<GapFilterRuleRow> Rules { get; } = new();
        public bool IncludeNoValueFilter { get => _includeNoValueFilter; set { _includeNoValueFilter = value; OnPropertyChanged(nameof(IncludeNoValueFilter)); } }
        public string LegendViewName { get => _legendViewName; set { _legendViewName = value; OnPropertyChanged(nameof(LegendViewName)); } }

        public ICommand RunMeasureCommand { get; }
        public ICommand AddRuleCommand { get; }
        public ICommand RemoveRuleCommand { get; }
        public ICommand CreateFiltersCommand { get; }
        public ICommand RemoveFiltersCommand { get; }
        public ICommand CreateLegendCommand { get; }
        public ICommand SuggestLegendNameCommand { get; }

        public BeamCeilingGapViewModel(UIDocument uidoc, Window window)
        {
            _uidoc = uidoc;
            _window = window;

            // Every command's can-execute check returns false while IsLoading is true. The
            // measure, filter-creation, filter-removal and legend actions set IsLoading before
            // calling RaiseRevit.
            RunMeasureCommand = new RelayCommand(RunMeasure, () => !IsLoading);
            AddRuleCommand = new RelayCommand(AddRule, () => !IsLoading);
            RemoveRuleCommand = new RelayCommand(RemoveRule, () => !IsLoading);
            CreateFiltersCommand = new RelayCommand(CreateFilters, () => !IsLoading);
            RemoveFiltersCommand = new RelayCommand(RemoveFilters, () => !IsLoading);
            CreateLegendCommand = new RelayCommand(CreateLegend, () => !IsLoading);
            SuggestLegendNameCommand = new RelayCommand(SuggestLegendName, () => !IsLoading);

            // Loading comes first so saved rows fill the table. Defaults are added only when
            // nothing was restored, which includes a saved empty list and a failed load.
            LoadSettings();
            if (Rules.Count == 0) AddDefaultRules();

            StatusText = "Tab 1: đo & ghi param. Tab 2: tạo bộ lọc màu.";
        }

        public void Dispose()
        {
            // The guard makes repeated Dispose calls save settings just once.
            if (_isDisposed) return;
            _isDisposed = true;
            SaveSettings();
        }

        /// <summary>
        /// A blank side means open-ended, giving bands below 0, 0–50, 50–100 and 100 upward; the
        /// first row's DisplayName is "Under0".
        /// </summary>
        private void AddDefaultRules()
        {
            Rules.Add(new GapFilterRuleRow { MinText = "",   MaxText = "0",   ColorHex = "#FF0000" }); // clash < 0
            Rules.Add(new GapFilterRuleRow { MinText = "0",  MaxText = "50",  ColorHex = "#FF8000" });
            Rules.Add(new GapFilterRuleRow { MinText = "50", MaxText = "100", ColorHex = "#FFFF00" });
            Rules.Add(new GapFilterRuleRow { MinText = "100",MaxText = "",    ColorHex = "#00C000" });
        }

        // ------------------------------------------------------------------ Tab 1

        private void RunMeasure()
        {
            // Saving first keeps the chosen options even if the measurement below fails.
            SaveSettings();

            // Options are built on the UI thread before RaiseRevit, so the Revit callback works
            // from this snapshot rather than re-reading bound properties. Links are honoured only
            // in ceiling mode: with ModeRoom on, IncludeLinks is sent as false. A null MaxSearchMm
            // means no limit; a typed 0 becomes 1.
            var options = new BeamGapOptions
            {
                Scope = ScopeSelection ? GapScope.Selection : ScopeModel ? GapScope.EntireModel : GapScope.ActiveView,
                Mode = ModeRoom ? GapReferenceMode.Room : GapReferenceMode.Ceiling,
                IncludeLinks = IncludeLinks && ModeCeiling,
                MaxSearchMm = NoSearchLimit ? null : Math.Max(1, MaxSearchMm),
            };

            IsLoading = true;
            StatusText = "Đang đo khoảng hở dầm...";
            RaiseRevit(
                app =>
                {
                    BeamGapResult result;
                    // The document comes from the application passed to the callback, not from the
                    // UIDocument captured in the constructor.
                    var uidoc = app.ActiveUIDocument;
                    try
                    {
                        // The progress callback hands (done, total) to a synchronous
                        // Dispatcher.Invoke, so each step waits until the status text, e.g.
                        // "3/120", has been set on the UI thread.
                        result = BeamCeilingGapEngine.MeasureAndWrite(uidoc, options,
                            (done, total) => _window.Dispatcher.Invoke(() =>
                                StatusText = $"Đang xử lý dầm {done}/{total}..."));
                    }
                    catch (Exception ex)
                    {
                        // Engine exceptions are logged and turned into a message-only result, so
                        // the dispatcher block below still runs and clears IsLoading.
                        AQLogger.ErrorSilent("BeamCeilingGap.Run", ex);
                        result = new BeamGapResult { Message = "Lỗi: " + ex.Message };
                    }

                    _window.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        ResultText = result.Message;
                        StatusText = result.Success ? "Hoàn tất. Sang Tab 2 để tạo bộ lọc màu." : result.Message;
                    });
                },
                ex =>
                {
                    IsLoading = false;
                    StatusText = "Lỗi: " + ex.Message;
                });
        }

        // ------------------------------------------------------------------ Tab 2

        private void AddRule()
        {
            // A new row has both sides blank, so CreateFilters and CreateLegend skip it until a
            // Min or Max is typed.
            Rules.Add(new GapFilterRuleRow { MinText = "", MaxText = "", ColorHex = "#0080FF" });
        }

        private void RemoveRule()
        {
            // Does nothing when no row is selected.
            if (SelectedRule != null) Rules.Remove(SelectedRule);
        }

        private void CreateFilters()
        {
            var defs = new List<GapFilterRuleDef>();
            // One invalid row aborts the whole run before any Revit work, and the status names it
            // by DisplayName. Rows with both sides blank are skipped rather than rejected.
            foreach (var row in Rules)
            {
                var def = row.ToDef();
                if (def == null)
                {
                    StatusText = $"Dòng '{row.DisplayName}': Min/Max hoặc màu không hợp lệ.";
                    return;
                }
                if (def.MinMm == null && def.MaxMm == null) continue; // hoàn toàn trống — bỏ qua

                defs.Add(def);
            }

            // With no usable ranges but the no-value option on, the run still goes ahead, and the
            // no-value flag is the only request sent.
            if (defs.Count == 0 && !IncludeNoValueFilter)
            {
                StatusText = "Chưa có quy tắc nào có Min/Max hợp lệ.";
                return;
            }

            SaveSettings();
            // The option and the defs list are captured as locals, so the Revit callback uses what
            // was set at click time.
            var noValue = IncludeNoValueFilter;

            IsLoading = true;
            StatusText = "Đang tạo bộ lọc màu...";
            RaiseRevit(
                app =>
                {
                    string msg;
                    var uidoc = app.ActiveUIDocument;
                    try
                    {
                        // Filters target the active graphical view of whatever document is active
                        // when the callback runs.
                        msg = BeamCeilingGapEngine.CreateFilters(uidoc.Document, uidoc.ActiveGraphicalView, defs, noValue);
                    }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                    {
                        // A view template controls this view's Filters category — Revit's own
                        // throw, caught here specifically so the message is as actionable as
                        // possible instead of a raw API text.
                        msg = "Không áp được filter: view đang bị View Template kiểm soát mục Filters. Gỡ template hoặc áp filter vào template.";
                    }
                    catch (Exception ex)
                    {
                        AQLogger.ErrorSilent("BeamCeilingGap.CreateFilters", ex);
                        msg = "Lỗi: " + ex.Message;
                    }

                    _window.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        StatusText = msg;
                        // ResultText is also set so the outcome stays in the result panel;
                        // RemoveFilters updates only StatusText.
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
            // Removal needs no rule validation and does not save settings.
            IsLoading = true;
            StatusText = "Đang gỡ filter khỏi view...";
            RaiseRevit(
                app =>
                {
                    string msg;
                    var uidoc = app.ActiveUIDocument;
                    try
                    {
                        msg = BeamCeilingGapEngine.RemoveFiltersFromView(uidoc.Document, uidoc.ActiveGraphicalView);
                    }
                    catch (Exception ex)
                    {
                        AQLogger.ErrorSilent("BeamCeilingGap.RemoveFilters", ex);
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

        private void CreateLegend()
        {
            var allDefs = new List<GapFilterRuleDef>();
            // Unlike CreateFilters, rows that fail ToDef are skipped silently, so a legend can
            // still be drawn while some rows are invalid.
            foreach (var row in Rules)
            {
                var def = row.ToDef();
                if (def == null) continue;
                if (def.MinMm == null && def.MaxMm == null) continue;
                allDefs.Add(def);
            }

            if (allDefs.Count == 0 && !IncludeNoValueFilter)
            {
                StatusText = "Chưa có dải màu hợp lệ nào để tạo Legend.";
                return;
            }

            // The legend name and no-value flag are captured before the callback, as in
            // CreateFilters.
            var legendName = LegendViewName;
            var includeNoValue = IncludeNoValueFilter;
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
                        // A missing view is thrown here and turned into a status message by the
                        // catch below.
                        if (view == null) throw new InvalidOperationException("Không có view đồ họa nào đang active.");

                        // Only ranges this view actually uses; the no-value flag comes from the
                        // same survey so the two can never disagree.
                        var (surveyed, hasNoValue) = BeamCeilingGapEngine.FilterRulesPresentInView(doc, view, allDefs);

                        // Legend labels come from FormatRangeLabel rather than DisplayName, e.g.
                        // Min 50 and Max 100 give "50 - 100 mm".
                        var entries = surveyed.Select(d => new AQLegendEntry
                        {
                            Label = FormatRangeLabel(d.MinMm, d.MaxMm),
                            R = d.R, G = d.G, B = d.B,
                        }).ToList();

                        // The gray entry needs both the user option and a survey that found beams
                        // without a value.
                        if (includeNoValue && hasNoValue)
                        {
                            entries.Add(new AQLegendEntry { Label = "No ceiling/room found", R = 128, G = 128, B = 128 });
                        }

                        // When nothing matches, no transaction is opened. Otherwise the legend is
                        // created or synced inside a named transaction, and the builder's return
                        // value becomes the message.
                        msg = entries.Count == 0
                            ? $"View '{view.Name}' không có dầm nào khớp dải màu nào — không có gì để vẽ."
                            : AQTransactionUtils.Run(doc, "AQ Beam Ceiling Gap - Legend", () =>
                                AQColorLegendBuilder.CreateOrSync(doc, legendName, "BEAM - CEILING GAP", entries));
                    }
                    catch (Exception ex)
                    {
                        AQLogger.ErrorSilent("BeamCeilingGap.CreateLegend", ex);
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

        /// <summary>
        /// This action does not set IsLoading; it only reads the active view's name in a Revit
        /// callback and writes the suggestion on the UI thread. For example, a plan view on level
        /// "Level 2" yields "AQ_BeamGap_Legend_Level_2".
        /// </summary>
        private void SuggestLegendName()
        {
            RaiseRevit(
                app =>
                {
                    var view = app.ActiveUIDocument.ActiveGraphicalView;
                    var suggested = view != null ? "AQ_BeamGap_Legend_" + SanitizeViewName(GetLevelOrViewName(view)) : null;

                    _window.Dispatcher.Invoke(() =>
                    {
                        if (suggested != null) LegendViewName = suggested;
                        else StatusText = "Không có view đồ họa nào đang active.";
                    });
                },
                ex => StatusText = "Lỗi: " + ex.Message);
        }

        /// <summary>
        /// Floor-plan view's GenLevel name (e.g. "E15") when available, else the view's own name.
        /// </summary>
        private static string GetLevelOrViewName(View view)
            => (view as ViewPlan)?.GenLevel?.Name ?? view.Name;

        /// <summary>
        /// Replace characters unsuitable for view names, and spaces, with '_'
        /// (e.g. "F19 - Copy 1" -> "F19_-_Copy_1").
        /// </summary>
        private static string SanitizeViewName(string raw)
        {
            // A null, empty or whitespace-only name becomes "View", so the suggestion never ends
            // in a bare prefix.
            if (string.IsNullOrWhiteSpace(raw)) return "View";
            var chars = new[] { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~', '\n', '\r', '\t', '/', '+', '=', ' ' };
            // Trimming before replacement keeps edge spaces from becoming underscores: " A:B "
            // becomes "A_B". Characters not listed, such as '-', are kept.
            var result = raw.Trim();
            foreach (var ch in chars) result = result.Replace(ch, '_');
            return result;
        }

        /// <summary>
        /// Assumes at least one bound is set; CreateLegend drops fully blank rows before the
        /// survey. The labels read min as inclusive and max as exclusive: Min 100 gives "&gt;= 100
        /// mm", Max 0 gives "&lt; 0 mm", and 12.5 prints as "12.5".
        /// </summary>
        private static string FormatRangeLabel(double? minMm, double? maxMm)
        {
            if (minMm != null && maxMm != null) return $"{minMm:0.##} - {maxMm:0.##} mm";
            if (minMm != null) return $">= {minMm:0.##} mm";
            return $"< {maxMm:0.##} mm";
        }

        // ------------------------------------------------------------------ Settings

        private void LoadSettings()
        {
            // Any failure is logged and swallowed, leaving the field defaults in place; the
            // constructor then adds the default rules.
            try
            {
                var s = AQSettingsManager.Load<BeamCeilingGapSettings>(SettingsKey);

                // If the stored Scope matches none of the three values, all flags end up false and
                // RunMeasure falls back to ActiveView.
                ScopeActiveView = s.Scope == (int)GapScope.ActiveView;
                ScopeSelection = s.Scope == (int)GapScope.Selection;
                ScopeModel = s.Scope == (int)GapScope.EntireModel;
                // Only ModeCeiling is stored; ModeRoom is rebuilt as its opposite.
                ModeCeiling = s.ModeCeiling;
                ModeRoom = !s.ModeCeiling;
                IncludeLinks = s.IncludeLinks;
                IncludeNoValueFilter = s.NoValueFilter;
                MaxSearchMm = s.MaxSearchMm <= 0 ? 3000 : s.MaxSearchMm;
                NoSearchLimit = s.NoSearchLimit;

                // A blank saved name keeps the default legend name.
                if (!string.IsNullOrWhiteSpace(s.LegendName)) LegendViewName = s.LegendName;

                // Rows are restored as raw text without validation, so invalid entries come back
                // exactly as typed.
                if (s.Rules != null)
                    foreach (var r in s.Rules)
                        Rules.Add(new GapFilterRuleRow { MinText = r.Min, MaxText = r.Max, ColorHex = r.ColorHex });
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("BeamCeilingGap.LoadSettings", ex);
            }
        }

        private void SaveSettings()
        {
            try
            {
                // Scope uses the same precedence as RunMeasure. MaxSearchMm is stored unclamped,
                // and rules are saved as raw text, including invalid rows, so unfinished edits
                // survive. Errors are logged and swallowed so saving never stops a command.
                AQSettingsManager.Save(SettingsKey, new BeamCeilingGapSettings
                {
                    Scope = ScopeSelection ? (int)GapScope.Selection : ScopeModel ? (int)GapScope.EntireModel : (int)GapScope.ActiveView,
                    ModeCeiling = ModeCeiling,
                    IncludeLinks = IncludeLinks,
                    NoValueFilter = IncludeNoValueFilter,
                    MaxSearchMm = MaxSearchMm,
                    NoSearchLimit = NoSearchLimit,
                    LegendName = LegendViewName,
                    Rules = Rules.Select(r => new GapRuleSetting { Min = r.MinText, Max = r.MaxText, ColorHex = r.ColorHex }).ToList(),
                });
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("BeamCeilingGap.SaveSettings", ex);
            }
        }
    }

    /// <summary>
    /// One row in the Tab 2 Min/Max/Choose color table. Min/Max are kept as raw text so the
    /// user can leave one side blank for an open-ended range and so XAML TextBox binding can
    /// write a partial number to it without exception noise.
    /// </summary>
    public class GapFilterRuleRow : ViewModelBase
    {
        private string _minText = "";
        private string _maxText = "";
        private string _colorHex = "#FF0000";

        /// <summary>
        /// Min and Max setters also notify DisplayName, which derives from both; the ColorHex
        /// setter notifies PreviewBrush.
        /// </summary>
        public string MinText { get => _minText; set { _minText = value; OnPropertyChanged(nameof(MinText)); OnPropertyChanged(nameof(DisplayName)); } }
        public string MaxText { get => _maxText; set { _maxText = value; OnPropertyChanged(nameof(MaxText)); OnPropertyChanged(nameof(DisplayName)); } }
        public string ColorHex { get => _colorHex; set { _colorHex = value; OnPropertyChanged(nameof(ColorHex)); OnPropertyChanged(nameof(PreviewBrush)); } }

        public Brush PreviewBrush
        {
            get
            {
                // ColorConverter accepts hex such as "#FF8000" and named colors such as "Red".
                // Anything it rejects shows as transparent instead of throwing inside binding.
                try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(ColorHex)); }
                catch { return Brushes.Transparent; }
            }
        }

        // "over/under" is derived from which side of the range is filled — a two-sided range
        // (both Min and Max) collapses to a range body instead.
        public string DisplayName
        {
            get
            {
                // Parsing uses the invariant culture with NumberStyles.Float, so "12.5" parses but
                // "12,5" does not. An unparsable side is treated like a blank one: Min "0" and Max
                // "50" give "From0to50"; both blank give "All".
                var hasMin = double.TryParse(MinText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var minV);
                var hasMax = double.TryParse(MaxText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var maxV);

                if (hasMin && hasMax) return $"From{Fmt(minV)}to{Fmt(maxV)}";
                if (hasMin) return $"Over{Fmt(minV)}";
                if (hasMax) return $"Under{Fmt(maxV)}";
                return "All";
            }
        }

        /// <summary>
        /// Minus signs and periods are spelled out or replaced: -10 gives "Neg10" and 12.5 gives
        /// "12_5".
        /// </summary>
        private static string Fmt(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture).Replace("-", "Neg").Replace(".", "_");

        /// <summary>
        /// Returns null when a non-blank side fails to parse or the color is invalid. Blank sides
        /// become null bounds, so a row with both sides blank still returns a definition, which
        /// callers skip. Only R, G and B are copied, so "#80FF0000" and "#FF0000" produce the same
        /// rule.
        /// </summary>
        public GapFilterRuleDef ToDef()
        {
            double? min = null, max = null;
            if (!string.IsNullOrWhiteSpace(MinText))
            {
                if (!double.TryParse(MinText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)) return null;
                min = v;
            }
            if (!string.IsNullOrWhiteSpace(MaxText))
            {
                if (!double.TryParse(MaxText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)) return null;
                max = v;
            }

            try
            {
                var color = (Color)ColorConverter.ConvertFromString(ColorHex);
                return new GapFilterRuleDef
                {
                    Name = DisplayName,
                    MinMm = min,
                    MaxMm = max,
                    R = color.R, G = color.G, B = color.B,
                };
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Persisted form of one table row, with Min and Max kept as the raw text the user typed.
    /// </summary>
    public class GapRuleSetting
    {
        public string Min { get; set; }
        public string Max { get; set; }
        public string ColorHex { get; set; }
    }

    public class BeamCeilingGapSettings
    {
        public int Scope { get; set; }
        /// <summary>
        /// These initial values match the view model's own defaults: ceiling mode, no-value filter
        /// on, 3000 mm, and no search limit.
        /// </summary>
        public bool ModeCeiling { get; set; } = true;
        public bool IncludeLinks { get; set; }
        public bool NoValueFilter { get; set; } = true;
        public double MaxSearchMm { get; set; } = 3000;
        public bool NoSearchLimit { get; set; } = true;
        public string LegendName { get; set; }
        public List<GapRuleSetting> Rules { get; set; }
    }

    public partial class BeamCeilingGapWindow : BaseAQWindow
    {
        /// <summary>
        /// Code-behind only loads the XAML; the caller assigns the DataContext.
        /// </summary>
        public BeamCeilingGapWindow() => InitializeComponent();
    }
}
