/*
 * Drives a WPF window that builds presentation view templates and applies them to Revit views. The
 * view model lists every view for which AQPresentationEngine.KindOf returns a kind and lets the
 * user filter and tick them. Five commands route into Run, each with its own mode. Run checks its
 * inputs and works out which view kinds need templates before anything is queued. It then hands
 * the document work to RaiseRevit, where one AQTransactionUtils.Run creates or updates templates
 * and applies them to views in place or to duplicated views. Status text and the IsLoading flag,
 * which disables every command, are set again through the WPF dispatcher.
 */
using FenbeVel.WPF;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows.Data;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    // ================================================================ VIEWMODEL

    public class PresentationStylerViewModel : RevitViewModelBase, IDisposable
    {
        /// <summary>
        /// Stored at construction; the active view is read from it again on each Run.
        /// </summary>
        private readonly UIDocument _uidoc;
        /// <summary>
        /// Only stops Dispose from running its body twice.
        /// </summary>
        private bool _isDisposed;

        /// <summary>
        /// CreateOnly loops over every style in this list, while the other modes use SelectedStyle
        /// alone.
        /// </summary>
        public List<AQPresStyle> Styles { get; } = AQPresStyleCatalog.BuiltIn();
        /// <summary>
        /// Filled once by LoadViews in the constructor and not reloaded afterwards.
        /// </summary>
        public ObservableCollection<ViewExtension> ListViews { get; } = new ObservableCollection<ViewExtension>();

        public ICommand CreateTemplatesCommand { get; }
        public ICommand ApplySelectedCommand { get; }
        public ICommand DuplicateSelectedCommand { get; }
        public ICommand ApplyActiveCommand { get; }
        public ICommand DuplicateActiveCommand { get; }

        private AQPresStyle _selectedStyle;
        public AQPresStyle SelectedStyle
        {
            get => _selectedStyle;
            set => SetProperty(ref _selectedStyle, value);
        }

        private bool _selectAllViews;
        public bool SelectAllViews
        {
            get => _selectAllViews;
            set
            {
                if (SetProperty(ref _selectAllViews, value))
                {
                    // Walks the default collection view, so only rows that pass the current search
                    // filter are ticked or unticked.
                    foreach (var v in CollectionViewSource.GetDefaultView(ListViews).Cast<ViewExtension>()) v.IsSelected = value;
                }
            }
        }

        private string _searchViewsText;
        public string SearchViewsText
        {
            get => _searchViewsText;
            set
            {
                if (SetProperty(ref _searchViewsText, value))
                {
                    // Assigning the predicate again makes the collection view re-evaluate every
                    // row against the new text.
                    CollectionViewSource.GetDefaultView(ListViews).Filter = FilterViews;
                }
            }
        }

        /// <summary>
        /// Matches a case-insensitive substring, so "lev" keeps "Level 1". Blank search text keeps
        /// every row, and objects that are not a ViewExtension are dropped.
        /// </summary>
        private bool FilterViews(object obj)
        {
            if (string.IsNullOrWhiteSpace(SearchViewsText)) return true;
            var ex = obj as ViewExtension;
            return ex != null && ex.Name.IndexOf(SearchViewsText, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public PresentationStylerViewModel(UIDocument uidoc)
        {
            _uidoc = uidoc;

            // Every command is disabled while IsLoading is true; SetLoading makes WPF query these
            // predicates again.
            CreateTemplatesCommand = new RelayCommand(CreateTemplates, () => !IsLoading);
            ApplySelectedCommand = new RelayCommand(ApplyDirect, () => !IsLoading);
            DuplicateSelectedCommand = new RelayCommand(DuplicateApply, () => !IsLoading);
            ApplyActiveCommand = new RelayCommand(ApplyActiveView, () => !IsLoading);
            DuplicateActiveCommand = new RelayCommand(DuplicateApplyActiveView, () => !IsLoading);

            // The first catalog style is preselected; if the catalog is empty this stays null and
            // Run reports that no style is chosen.
            SelectedStyle = Styles.FirstOrDefault();
            LoadViews(uidoc.Document);
        }

        private void LoadViews(Document doc)
        {
            // Sorts by the ViewType enum name, then by view name, so views of one type sit
            // together.
            var views = new FilteredElementCollector(doc).OfClass(typeof(View))
                .Cast<View>()
                .Where(v => AQPresentationEngine.KindOf(v).HasValue)
                .OrderBy(v => v.ViewType.ToString()).ThenBy(v => v.Name)
                .ToList();

            ListViews.Clear();
            foreach (var v in views)
            {
                ListViews.Add(new ViewExtension(v));
            }
        }

        public void CreateTemplates() => Run(StylerMode.CreateOnly);
        public void ApplyDirect() => Run(StylerMode.ApplyDirect);
        public void DuplicateApply() => Run(StylerMode.DuplicateApply);
        public void ApplyActiveView() => Run(StylerMode.ApplyActive);
        public void DuplicateApplyActiveView() => Run(StylerMode.DuplicateActive);

        // ---- core dispatcher ----

        private enum StylerMode
        {
            CreateOnly,
            ApplyDirect,
            DuplicateApply,
            ApplyActive,
            DuplicateActive
        }

        /// <summary>
        /// All checks here run before any work is queued, so a failed check only sets StatusText
        /// and leaves IsLoading untouched.
        /// </summary>
        private void Run(StylerMode mode)
        {
            var style = SelectedStyle;
            if (style == null)
            {
                StatusText = "Vui lòng chọn 1 Style.";
                return;
            }

            // Captured now and reused inside the queued closure, so later work targets the view
            // that was active when the command ran.
            View activeView = _uidoc.ActiveView;
            AQPresViewKind? activeKind = AQPresentationEngine.KindOf(activeView);

            if ((mode == StylerMode.ApplyActive || mode == StylerMode.DuplicateActive) && activeKind == null)
            {
                StatusText = "Active View không thuộc loại hỗ trợ (FloorPlan, Elevation, Section, 3D).";
                return;
            }

            // A snapshot of the ticks: rows ticked or unticked after this point do not change the
            // queued work.
            var selectedViews = ListViews.Where(x => x.IsSelected).ToList();
            if ((mode == StylerMode.ApplyDirect || mode == StylerMode.DuplicateApply) && selectedViews.Count == 0)
            {
                StatusText = "Vui lòng chọn ít nhất 1 View.";
                return;
            }

            // determine which view kinds to generate templates for
            List<AQPresViewKind> kinds;
            if (mode == StylerMode.CreateOnly)
            {
                kinds = new List<AQPresViewKind>
                {
                    AQPresViewKind.FloorPlan,
                    AQPresViewKind.Elevation,
                    AQPresViewKind.Section,
                    AQPresViewKind.ThreeD
                };
            }
            else if (mode == StylerMode.ApplyActive || mode == StylerMode.DuplicateActive)
            {
                kinds = new List<AQPresViewKind> { activeKind.Value };
            }
            else if (selectedViews.Count > 0)
            {
                // Templates are built only for the distinct kinds among the ticked views. For
                // example, three floor plans and one section give [FloorPlan, Section].
                kinds = selectedViews
                    .Select(x => AQPresentationEngine.KindOf(x.View))
                    .Where(k => k.HasValue)
                    .Select(k => k.Value)
                    .Distinct()
                    .ToList();
            }
            else
            {
                kinds = new List<AQPresViewKind>
                {
                    AQPresViewKind.FloorPlan,
                    AQPresViewKind.Elevation,
                    AQPresViewKind.Section,
                    AQPresViewKind.ThreeD
                };
            }

            // Set before queuing; every completion path below (success, inner catch, error
            // callback) clears it again.
            SetLoading(true);
            StatusText = "Đang xử lý...";

            // The first delegate does the document work. The second delegate, also given to
            // RaiseRevit, clears loading and shows the exception message in the same way as the
            // inner catch.
            RaiseRevit(app =>
            {
                try
                {
                    var doc = _uidoc.Document;
                    AQPresApplyResult result = null;

                    // Template creation and all view changes share this single call named "AQ
                    // Presentation Styler".
                    AQTransactionUtils.Run(doc, "AQ Presentation Styler", () =>
                    {
                        if (mode == StylerMode.CreateOnly)
                        {
                            // Counts are summed across all styles, so two styles each creating
                            // four templates report 8 created. The per-style template map is
                            // discarded.
                            result = new AQPresApplyResult();
                            foreach (var s in Styles)
                            {
                                var r = AQPresentationEngine.CreateTemplates(doc, s, kinds, out _);
                                result.TemplatesCreated += r.TemplatesCreated;
                                result.TemplatesUpdated += r.TemplatesUpdated;
                                result.Skipped.AddRange(r.Skipped);
                            }
                        }
                        else
                        {
                            // templates maps each view kind to the id of this style's template for
                            // that kind.
                            result = AQPresentationEngine.CreateTemplates(doc, style, kinds, out var templates);

                            if (mode == StylerMode.ApplyActive || mode == StylerMode.DuplicateActive)
                            {
                                // If no template exists for the active view's kind, nothing is
                                // applied and ViewsApplied stays 0 with no Skipped entry.
                                if (templates.TryGetValue(activeKind.Value, out var tplId))
                                {
                                    if (mode == StylerMode.ApplyActive)
                                    {
                                        try
                                        {
                                            if (doc.GetElement(tplId) is View tplView)
                                            {
                                                // The view's user filters are saved before the
                                                // template parameters are applied and restored
                                                // afterwards, so applying the template does not
                                                // leave them replaced.
                                                var saved = AQPresentationEngine.SaveUserFilters(activeView);
                                                activeView.ApplyViewTemplateParameters(tplView);
                                                AQPresentationEngine.RestoreUserFilters(activeView, saved);
                                                result.ViewsApplied++;
                                            }
                                        }
                                        catch (Exception ex1)
                                        {
                                            // A failure on one view is recorded in Skipped instead
                                            // of ending the whole transaction.
                                            result.Skipped.Add($"{activeView.Name}: apply — {ex1.Message}");
                                        }
                                    }
                                    else
                                    {
                                        // DuplicateWithTemplate writes its own problems into
                                        // result.Skipped; a null duplicate is not counted.
                                        var dup = AQPresentationEngine.DuplicateWithTemplate(doc, activeView, tplId, result.Skipped);
                                        if (dup != null)
                                        {
                                            result.ViewsApplied++;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                foreach (var item in selectedViews)
                                {
                                    var kind = AQPresentationEngine.KindOf(item.View);
                                    // Views whose kind now resolves to null, or that have no
                                    // template, are passed over silently, without a Skipped entry.
                                    if (kind == null || !templates.TryGetValue(kind.Value, out var tplId)) continue;

                                    if (mode == StylerMode.ApplyDirect)
                                    {
                                        try
                                        {
                                            if (doc.GetElement(tplId) is View tplView)
                                            {
                                                var saved = AQPresentationEngine.SaveUserFilters(item.View);
                                                item.View.ApplyViewTemplateParameters(tplView);
                                                AQPresentationEngine.RestoreUserFilters(item.View, saved);
                                                result.ViewsApplied++;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            result.Skipped.Add($"{item.Name}: apply — {ex.Message}");
                                        }
                                    }
                                    else
                                    {
                                        var dup = AQPresentationEngine.DuplicateWithTemplate(doc, item.View, tplId, result.Skipped);
                                        if (dup != null)
                                        {
                                            result.ViewsApplied++;
                                        }
                                    }
                                }
                            }
                        }
                    });

                    // Builds the summary on the dispatcher. For example, with 2 created, 1
                    // updated, 3 applied and 1 skipped in ApplyDirect, it reads "Templates: 2 tạo
                    // mới, 1 cập nhật — 3 view đã gán template (Bỏ qua 1 view)". CreateOnly shows
                    // only the template counts.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        SetLoading(false);
                        var msg = $"Templates: {result.TemplatesCreated} tạo mới, {result.TemplatesUpdated} cập nhật";
                        if (mode == StylerMode.ApplyDirect || mode == StylerMode.ApplyActive)
                            msg += $" — {result.ViewsApplied} view đã gán template";
                        if (mode == StylerMode.DuplicateApply || mode == StylerMode.DuplicateActive)
                            msg += $" — {result.ViewsApplied} view PRES_* đã tạo";
                        if (result.Skipped.Count > 0)
                            msg += $" (Bỏ qua {result.Skipped.Count} view)";
                        StatusText = msg;
                    });
                }
                catch (Exception ex)
                {
                    // The exception is logged under "PresentationStyler.Run" before the message
                    // reaches the status line.
                    AQLogger.Error("PresentationStyler.Run", ex);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        SetLoading(false);
                        StatusText = "Lỗi: " + ex.Message;
                    });
                }
            }, ex =>
            {
                SetLoading(false);
                StatusText = "Lỗi: " + ex.Message;
            });
        }

        private void SetLoading(bool value)
        {
            IsLoading = value;
            // Forces WPF to re-evaluate every command's CanExecute, so the buttons enable or
            // disable right away.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Only marks the instance as disposed; later calls return at once.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
        }
    }

    // ================================================================ WINDOW

    public partial class PresentationStylerWindow : BaseAQWindow
    {
        public PresentationStylerWindow(PresentationStylerViewModel viewModel)
        {
            InitializeComponent();
            // The supplied view model becomes the DataContext for all of the window's bindings.
            DataContext = viewModel;
        }
    }

    // ================================================================ REVIT COMMAND

    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class PresentationStylerCmd : FenbeVel.Lib.AQCommandBase
    {
        protected override Result ExecuteCommand(Autodesk.Revit.UI.UIApplication uiapp)
        {
            var uidoc = uiapp.ActiveUIDocument;
            // ShowSingle receives a factory, so the window and its view model are created only
            // when ShowSingle calls it. The command returns Succeeded right after this call.
            RevitWindowBase.ShowSingle(() => new PresentationStylerWindow(new PresentationStylerViewModel(uidoc)));
            return Result.Succeeded;
        }
    }
}
