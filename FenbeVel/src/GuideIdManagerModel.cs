/*
 * A WPF view model for a Revit add-in that audits and edits links between legend components and
 * annotation instances. An annotation counts as linked when the GuideID it carries equals a legend
 * component's UniqueId. Checkbox and scope setters call TriggerAuditRefresh, which reruns
 * RefreshAudit. RefreshAudit gathers elements inside a RaiseRevit callback, builds rows with
 * BuildPairRows, then swaps them into Pairs on the WPF dispatcher. Auto and manual attach write
 * GuideIDs in a transaction and then rerun the audit. The _isInitialized, _bulkUpdatingFamilies
 * and _bulkUpdatingPairs flags and IsLoading keep the constructor and bulk toggles from firing one
 * audit per item.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FenbeVel.WPF;
using Application = System.Windows.Application;

namespace FenbeVel
{
    /// <summary>
    /// Holds two bound lists: annotation families, which decide which annotations take part, and
    /// pair rows, which show the audit result. Disposal only detaches the item event handlers this
    /// class attached.
    /// </summary>
    public class GuideIdManagerModel : RevitViewModelBase, IDisposable
    {
        /// <summary>
        /// Used at construction and for the active view in CurrentViewScopeId; the Revit callbacks
        /// instead read the document from app.ActiveUIDocument at the moment they run.
        /// </summary>
        private readonly Document _doc;
        private bool _isDisposed;
        private bool _isInitialized;
        /// <summary>
        /// True while SelectAllRows sets every row, so OnFamilyItemPropertyChanged skips its
        /// per-item audit and the setter runs a single audit at the end.
        /// </summary>
        private bool _bulkUpdatingFamilies;
        /// <summary>
        /// True while SelectAllPairs sets every row, so OnPairItemPropertyChanged returns early
        /// instead of recounting and re-syncing the header checkbox for each item.
        /// </summary>
        private bool _bulkUpdatingPairs;
        /// <summary>
        /// Backs the three scope booleans; exactly one of them reads true at any time.
        /// </summary>
        private GuideIdScopeMode _scopeMode = GuideIdScopeMode.ActiveView;

        /// <summary>
        /// Initial search text, applied to the family list as soon as the filter is attached in
        /// InitializeAnnotationFamilies.
        /// </summary>
        private string _searchText = "VNT";
        /// <summary>
        /// DW starts on while the three structure flags start off; all four are passed to
        /// LegendFilterService.BuildSelectedCategories to form the category list.
        /// </summary>
        private bool _dw = true;
        private bool _structureFoundation;
        private bool _structureFraming;
        private bool _structureColumn;
        private bool _selectAllRows;
        private bool _overwriteExisting = true;
        private bool _selectAllPairs;

        /// <summary>
        /// Stays null until InitializeAnnotationFamilies creates it, which is why SearchText
        /// refreshes it with a null-conditional call.
        /// </summary>
        public ICollectionView FilteredAnnotations { get; private set; }

        /// <summary>
        /// The three scope properties act like radio buttons: a false write is ignored, and a true
        /// write switches _scopeMode through SetScopeMode.
        /// </summary>
        public bool IsAllProjectScope
        {
            get => _scopeMode == GuideIdScopeMode.AllProject;
            set => SetScopeMode(value, GuideIdScopeMode.AllProject, nameof(IsAllProjectScope));
        }

        public bool IsActiveViewScope
        {
            get => _scopeMode == GuideIdScopeMode.ActiveView;
            set => SetScopeMode(value, GuideIdScopeMode.ActiveView, nameof(IsActiveViewScope));
        }

        public bool IsSelectionScope
        {
            get => _scopeMode == GuideIdScopeMode.SelectedLegend;
            set => SetScopeMode(value, GuideIdScopeMode.SelectedLegend, nameof(IsSelectionScope));
        }

        /// <summary>
        /// Explanatory text for the current scope, re-raised by SetScopeMode whenever the mode
        /// changes.
        /// </summary>
        public string ScopeInfoText
        {
            get
            {
                return _scopeMode switch
                {
                    GuideIdScopeMode.AllProject => "Quet tat ca legend va annotation trong project.",
                    GuideIdScopeMode.ActiveView => "Quet legend va annotation trong active view.",
                    GuideIdScopeMode.SelectedLegend => "Dung legend dang chon va annotation trong active view.",
                    _ => string.Empty
                };
            }
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                // Only the visible family list is re-filtered; ticked families do not change, so
                // no audit is triggered.
                if (SetProperty(ref _searchText, value))
                {
                    FilteredAnnotations?.Refresh();
                }
            }
        }

        public bool DW
        {
            get => _dw;
            set
            {
                // The audit reruns only when the value actually changes, because SetProperty
                // returns false for an equal value.
                if (SetProperty(ref _dw, value))
                {
                    TriggerAuditRefresh();
                }
            }
        }

        public bool StructureFoundation
        {
            get => _structureFoundation;
            set
            {
                if (SetProperty(ref _structureFoundation, value))
                {
                    TriggerAuditRefresh();
                }
            }
        }

        public bool StructureFraming
        {
            get => _structureFraming;
            set
            {
                if (SetProperty(ref _structureFraming, value))
                {
                    TriggerAuditRefresh();
                }
            }
        }

        public bool StructureColumn
        {
            get => _structureColumn;
            set
            {
                if (SetProperty(ref _structureColumn, value))
                {
                    TriggerAuditRefresh();
                }
            }
        }

        /// <summary>
        /// Checking ticks only the families that pass the current search filter, while unchecking
        /// clears every family, hidden ones included. For example, with 3 of 10 families visible,
        /// checking ticks those 3 and leaves the other 7 as they were; unchecking clears all 10.
        /// </summary>
        public bool SelectAllRows
        {
            get => _selectAllRows;
            set
            {
                // The return value of SetProperty is not tested, so the loop and the audit run
                // even when the value is unchanged.
                SetProperty(ref _selectAllRows, value);
                _bulkUpdatingFamilies = true;
                foreach (FamilyExtension item in value ? Enumerable.Cast<FamilyExtension>(FilteredAnnotations) : listFamilyAnnotationAll)
                {
                    item.IsSelected = value;
                }
                _bulkUpdatingFamilies = false;
                TriggerAuditRefresh();
            }
        }

        public bool OverwriteExisting
        {
            get => _overwriteExisting;
            set => SetProperty(ref _overwriteExisting, value);
        }

        /// <summary>
        /// Ticking or unticking pair rows never triggers an audit; it only changes which rows are
        /// selected and the SelectedCount.
        /// </summary>
        public bool SelectAllPairs
        {
            get => _selectAllPairs;
            set
            {
                SetProperty(ref _selectAllPairs, value);
                _bulkUpdatingPairs = true;
                foreach (GuideIdPairItem item in Pairs)
                {
                    item.IsSelected = value;
                }
                _bulkUpdatingPairs = false;
                // With the bulk flag set, the per-item handler skipped counting, so the count is
                // taken once here.
                SelectedCount = Pairs.Count(x => x.IsSelected);
            }
        }

        /// <summary>
        /// Built once in the constructor and never rebuilt, so families added to the project later
        /// do not appear until a new model is created.
        /// </summary>
        public ObservableCollection<FamilyExtension> listFamilyAnnotationAll { get; } = new ObservableCollection<FamilyExtension>();
        /// <summary>
        /// Replaced in full on every audit; each row is subscribed to OnPairItemPropertyChanged
        /// while it is in the list.
        /// </summary>
        public ObservableCollection<GuideIdPairItem> Pairs { get; } = new ObservableCollection<GuideIdPairItem>();

        public ICommand RefreshAuditCommand { get; }
        public ICommand AutoAttachCommand { get; }
        public ICommand ManualAttachCommand { get; }
        public ICommand RevealLegendCommand { get; }
        public ICommand RevealAnnotationCommand { get; }

        /// <summary>
        /// The order matters. Families are loaded before _isInitialized becomes true, so nothing
        /// they raise can start an audit. After that, one explicit RefreshAudit fills Pairs.
        /// </summary>
        public GuideIdManagerModel(UIDocument uidoc)
        {
            _doc = uidoc.Document;

            RefreshAuditCommand = new RelayCommand(RefreshAudit);
            AutoAttachCommand = new RelayCommand(RunAutoAttach);
            ManualAttachCommand = new RelayCommand(RunManualAttach);
            // Both reveal commands route to the same method; RevealElement itself handles the
            // difference between legend components and annotations.
            RevealLegendCommand = new RelayCommand<ElementId>(RevealElement);
            RevealAnnotationCommand = new RelayCommand<ElementId>(RevealElement);

            InitializeAnnotationFamilies();
            StatusText = "GuideID Manager ready.";
            _isInitialized = true;
            RefreshAudit();
        }

        /// <summary>
        /// A null value means project-wide. It is also null when the document has no active view,
        /// which the filter services then receive as null.
        /// </summary>
        private ElementId? CurrentViewScopeId =>
            _scopeMode == GuideIdScopeMode.AllProject ? null : _doc.ActiveView?.Id;

        private bool UseSelectionScope => _scopeMode == GuideIdScopeMode.SelectedLegend;

        /// <summary>
        /// Unchecking a radio button arrives here as false and is ignored, and so is reselecting
        /// the current mode. A real change raises all three booleans so the other two buttons
        /// uncheck, and then reruns the audit.
        /// </summary>
        private void SetScopeMode(bool value, GuideIdScopeMode mode, string propertyName)
        {
            if (!value || _scopeMode == mode)
            {
                return;
            }

            _scopeMode = mode;
            OnPropertyChanged(propertyName);
            OnPropertyChanged(nameof(IsAllProjectScope));
            OnPropertyChanged(nameof(IsActiveViewScope));
            OnPropertyChanged(nameof(IsSelectionScope));
            OnPropertyChanged(nameof(ScopeInfoText));
            TriggerAuditRefresh();
        }

        /// <summary>
        /// Every annotation family starts ticked. The handler is attached after the initializer
        /// sets IsSelected, so the initial value raises no audit.
        /// </summary>
        private void InitializeAnnotationFamilies()
        {
            foreach (Family family in LegendFilterService.CollectAnnotationFamilies(_doc))
            {
                FamilyExtension item = new FamilyExtension(family)
                {
                    IsSelected = true
                };
                item.PropertyChanged += OnFamilyItemPropertyChanged;
                listFamilyAnnotationAll.Add(item);
            }

            // Suffix flags are computed once over the full list, so a name that collides with a
            // family hidden by the search still shows its Id.
            ApplyFamilyDisplayDisambiguation(listFamilyAnnotationAll);

            // The default view is shared by any binding to the same collection, so this filter
            // applies wherever listFamilyAnnotationAll is shown through it.
            FilteredAnnotations = CollectionViewSource.GetDefaultView(listFamilyAnnotationAll);
            FilteredAnnotations.Filter = FilterAnnotation;
            FilteredAnnotations.Refresh();
        }

        private static void ApplyFamilyDisplayDisambiguation(IEnumerable<FamilyExtension> items)
        {
            // Tens of annos in 1 project can share the same Family Name (different Id);
            // only show the Id suffix on rows whose Name collides globally.
            var duplicateNames = new HashSet<string>(
                items
                    .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                    .Where(g => g.Count() > 1)
                    .Select(g => g.Key),
                StringComparer.OrdinalIgnoreCase);

            foreach (FamilyExtension item in items)
            {
                // Grouping and lookup both ignore case. For example, "Tag" and "TAG" are treated
                // as one name and both rows get the suffix.
                item.ShowIdSuffix = duplicateNames.Contains(item.Name);
            }
        }

        /// <summary>
        /// SelectedCount is shared with the pair list; here it is set to the number of ticked
        /// families, and the audit reruns unless a bulk toggle is in progress.
        /// </summary>
        private void OnFamilyItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(FamilyExtension.IsSelected))
            {
                return;
            }

            SelectedCount = listFamilyAnnotationAll.Count(x => x.IsSelected);
            if (!_bulkUpdatingFamilies)
            {
                TriggerAuditRefresh();
            }
        }

        /// <summary>
        /// Keeps the header checkbox in step with the rows. If all 3 rows are ticked,
        /// SelectAllPairs becomes true; unticking one makes it false. An empty list always gives
        /// false.
        /// </summary>
        private void OnPairItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(GuideIdPairItem.IsSelected) || _bulkUpdatingPairs)
            {
                return;
            }

            SelectedCount = Pairs.Count(x => x.IsSelected);
            bool allSelected = Pairs.Count > 0 && Pairs.All(x => x.IsSelected);
            if (_selectAllPairs != allSelected)
            {
                // The field is set directly with the property name, so the SelectAllPairs setter,
                // which would rewrite every row, does not run.
                SetProperty(ref _selectAllPairs, allSelected, nameof(SelectAllPairs));
            }
        }

        /// <summary>
        /// Matching is a case-insensitive substring test on Name, and blank or whitespace search
        /// text shows every family. Objects that are not FamilyExtension are hidden.
        /// </summary>
        private bool FilterAnnotation(object obj)
        {
            if (obj is not FamilyExtension family)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(SearchText))
            {
                return true;
            }

            return family.Name.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private List<BuiltInCategory> GetSelectedCategories()
        {
            return LegendFilterService.BuildSelectedCategories(DW, StructureColumn, StructureFraming, StructureFoundation);
        }

        /// <summary>
        /// Ticked families hidden by the search filter still count, because this reads the full
        /// list rather than the filtered view.
        /// </summary>
        private HashSet<ElementId> GetSelectedFamilyIds()
        {
            return listFamilyAnnotationAll
                .Where(x => x.IsSelected)
                .Select(x => x.Family.Id)
                .ToHashSet();
        }

        /// <summary>
        /// Changes made during construction or while a Revit call is in flight are dropped rather
        /// than queued, so the next audit reflects whatever state exists when it runs.
        /// </summary>
        private void TriggerAuditRefresh()
        {
            if (!_isInitialized || IsLoading)
            {
                return;
            }

            RefreshAudit();
        }

        /// <summary>
        /// IsLoading is set on the calling thread before the work is handed to RaiseRevit. The
        /// categories, families and scope are read inside the callback, so they reflect the model
        /// at the time the callback runs.
        /// </summary>
        private void RefreshAudit()
        {
            IsLoading = true;
            RaiseRevit(app =>
            {
                Document doc = app.ActiveUIDocument.Document;
                List<BuiltInCategory> selectedCategories = GetSelectedCategories();
                HashSet<ElementId> selectedFamilyIds = GetSelectedFamilyIds();
                ElementId? scopeViewId = CurrentViewScopeId;
                // In SelectedLegend mode the service receives the UIDocument so it can use the
                // current selection; in the other modes scopeViewId limits the search to the
                // active view or to the whole project.
                List<Element> scopedLegends = LegendFilterService.GetScopedLegendComponents(
                    doc,
                    app.ActiveUIDocument,
                    UseSelectionScope,
                    selectedCategories,
                    scopeViewId);
                // Annotations in the same view scope as the legends, limited to the ticked
                // families; the orphan and mismatch checks in BuildPairRows use these.
                List<Element> scopedAnnos = LegendFilterService.GetAnnotationCandidates(
                    doc,
                    scopeViewId,
                    selectedFamilyIds);

                // Project-wide candidates of the selected annotation families: used by the audit
                // and to resolve GuideID links across the whole project, not just the active view.
                // Without any selected family nothing qualifies, so the list stays empty.
                List<Element> allProjectAnnos = selectedFamilyIds.Count > 0
                    ? LegendFilterService.GetAnnotationCandidates(doc, null, selectedFamilyIds)
                    : new List<Element>();

                // Project-wide legends: used to detect orphan GuideID annotations whose
                // GuideID points to a legend outside the current scope/category filter.
                List<Element> allProjectLegends = GuideIdRepository.GetLegendComponents(doc, null);

                // Missing, duplicate, orphan and unlinked counts come from scoped legends checked
                // against project-wide annotations.
                GuideIdAuditReport report = GuideIdAuditService.Audit(scopedLegends, allProjectAnnos);
                List<GuideIdPairItem> pairs = BuildPairRows(doc, scopedLegends, scopedAnnos, allProjectLegends, allProjectAnnos, selectedFamilyIds, selectedCategories);

                // The bound ObservableCollection and status properties are updated on the WPF
                // dispatcher thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Old rows are unsubscribed before being discarded, so they no longer call
                    // into this model.
                    foreach (GuideIdPairItem item in Pairs)
                    {
                        item.PropertyChanged -= OnPairItemPropertyChanged;
                    }

                    Pairs.Clear();
                    foreach (GuideIdPairItem item in pairs)
                    {
                        item.PropertyChanged += OnPairItemPropertyChanged;
                        Pairs.Add(item);
                    }

                    ItemCount = Pairs.Count;
                    // Each audit produces fresh rows, so the header checkbox is reset through the
                    // field, bypassing the setter's loop over rows.
                    SetProperty(ref _selectAllPairs, false, nameof(SelectAllPairs));
                    SelectedCount = Pairs.Count(x => x.IsSelected);
                    // The mismatch count is not part of the audit report, so it is counted from
                    // the built rows.
                    int mismatchCount = Pairs.Count(x => x.Status == "GuideIdMismatch");
                    StatusText = $"Audit done. Missing:{report.MissingCount}, Duplicate:{report.DuplicateCount}, Orphan:{report.OrphanCount}, Mismatch:{mismatchCount}, Unlinked:{report.UnlinkedCount}";
                    IsLoading = false;
                });
            }, ex =>
            {
                // On failure only the loading flag is cleared, so Pairs and StatusText keep the
                // previous audit's values.
                IsLoading = false;
                AQMessageBox.ShowError("GuideID audit failed: " + ex.Message);
            });
        }

        /// <summary>
        /// Builds rows in two passes. Each scoped legend yields Linked, DuplicateLink,
        /// GuideIdMismatch or Unlinked rows; then each scoped annotation whose GuideID matches no
        /// legend in the project yields an OrphanGuideId row. A legend whose linked annotations all
        /// belong to unticked families produces no row at all.
        /// </summary>
        private static List<GuideIdPairItem> BuildPairRows(
            Document doc,
            IReadOnlyList<Element> scopedLegends,
            IReadOnlyList<Element> scopedAnnos,
            IReadOnlyList<Element> allProjectLegends,
            IReadOnlyList<Element> allProjectAnnos,
            ISet<ElementId> selectedFamilyIds,
            IReadOnlyList<BuiltInCategory> selectedCategories)
        {
            List<GuideIdPairItem> rows = new List<GuideIdPairItem>();
            // Build GuideID links from ALL project annotations so a GuideID that lives on
            // an annotation outside the current filter/category/scope is still matched.
            var map = GuideIdRepository.BuildGuideIdMap(allProjectAnnos);
            // Project-wide legend lookup: GuideID → Element (any category).
            var allLegendById = allProjectLegends.ToDictionary(x => x.UniqueId, x => x);
            // GuideIDs that point to a legend INSIDE the current selected category scope.
            var scopedLegendGuidIds = scopedLegends.Select(x => x.UniqueId).ToHashSet();
            // Category set passed to LegendFilterService.IsLegendInCategoryScope in the orphan
            // pass.
            var selectedCategorySet = new HashSet<BuiltInCategory>(selectedCategories);

            foreach (Element legend in scopedLegends)
            {
                // The out names stay empty when the legend's type cannot be resolved, and the row
                // then shows blank family and type.
                ReadLegendTypeLabel(doc, legend, out string legendFamilyName, out string legendTypeName);
                // Legend→Anno lookup now spans the whole project, not just the active view.
                if (!map.TryGetValue(legend.UniqueId, out List<Element>? linkedAnnos) ||
                    linkedAnnos == null ||
                    linkedAnnos.Count == 0)
                {
                    // Try to find an anno with a DIFFERENT GuideID whose position still matches — report as mismatch rather than plain unlinked.
                    if (TryFindNearestGuideIdMismatch(doc, legend, scopedAnnos, allLegendById, selectedFamilyIds, out Element? mismatchAnno, out string currentGuideId))
                    {
                        // A true result always sets mismatchAnno, hence the null-forgiving
                        // operator.
                        ReadAnnotationLabel(mismatchAnno!, out string mf, out string mt);
                        rows.Add(new GuideIdPairItem
                        {
                            Status = "GuideIdMismatch",
                            StatusDetail = $"Co annotation gan nhat (Id {mismatchAnno!.Id.Value}) nhung GuideID hien tai = '{currentGuideId}', khong khop legend nay.",
                            GuideId = legend.UniqueId,
                            LegendId = legend.Id.Value.ToString(),
                            FamilyName = legendFamilyName,
                            TypeName = legendTypeName,
                            AnnotationId = mismatchAnno.Id.Value.ToString(),
                            AnnotationFamilyName = mf,
                            AnnotationTypeName = mt,
                            LegendElementId = legend.Id,
                            AnnotationElementId = mismatchAnno.Id
                        });
                    }
                    else
                    {
                        rows.Add(new GuideIdPairItem
                        {
                            Status = "Unlinked",
                            StatusDetail = "Legend component không có annotation nào gắn GuideID này trên toàn project.",
                            GuideId = legend.UniqueId,
                            LegendId = legend.Id.Value.ToString(),
                            FamilyName = legendFamilyName,
                            TypeName = legendTypeName,
                            LegendElementId = legend.Id
                        });
                    }
                    // Skips the linked-row branch, because this legend has no annotation carrying
                    // its UniqueId.
                    continue;
                }

                // Filter linked annos by the CURRENT annotation family selection, not by view or category.
                // This ensures users can reassign a legend GuideID to any selected annotation
                // regardless of which view the annotation currently lives in.
                var candidates = linkedAnnos.Where(a => IsAnnotationAllowed(a, selectedFamilyIds)).ToList();
                // When every linked annotation belongs to an unticked family, the legend is
                // skipped silently rather than reported as unlinked.
                if (candidates.Count == 0)
                {
                    continue;
                }

                // For example, two ticked annotations that carry the same GuideID yield two
                // DuplicateLink rows, each stating a count of 2.
                bool duplicateGuide = candidates.Count > 1;
                foreach (Element anno in candidates)
                {
                    ReadAnnotationLabel(anno, out string annotationFamilyName, out string annotationTypeName);
                    rows.Add(new GuideIdPairItem
                    {
                        Status = duplicateGuide ? "DuplicateLink" : "Linked",
                        StatusDetail = duplicateGuide
                            ? $"Có {candidates.Count} annotation (trong bộ lọc hiện tại) đang dùng chung GuideID này."
                            : "Legend và annotation đã khớp.",
                        GuideId = legend.UniqueId,
                        LegendId = legend.Id.Value.ToString(),
                        FamilyName = legendFamilyName,
                        TypeName = legendTypeName,
                        AnnotationId = anno.Id.Value.ToString(),
                        AnnotationFamilyName = annotationFamilyName,
                        AnnotationTypeName = annotationTypeName,
                        LegendElementId = legend.Id,
                        AnnotationElementId = anno.Id
                    });
                }
            }

            // Preserve old orphan behavior for annotation GuideID that has no legend counterpart —
            // but now check against ALL project legends, not just the current filtered scope. An
            // anno whose GuideID points to a legend that still exists somewhere (e.g., in a
            // category the user hasn't selected) is NOT an orphan.
            foreach (Element anno in scopedAnnos)
            {
                string guideId = GuideIdRepository.GetGuideId(anno);
                // Blank GuideIDs are not orphans. IDs that match a scoped legend are handled by
                // the first pass.
                if (string.IsNullOrWhiteSpace(guideId) || scopedLegendGuidIds.Contains(guideId))
                {
                    continue;
                }
                // Either outcome of the category check skips the annotation, so any GuideID found
                // among project legends never becomes an orphan row.
                if (allLegendById.TryGetValue(guideId, out Element? targetLegend))
                {
                    if (LegendFilterService.IsLegendInCategoryScope(doc, targetLegend, selectedCategorySet))
                    {
                        // Legend is within the selected categories but outside the current scope — not an orphan.
                        continue;
                    }

                    // Legend exists in a category that is not selected — not an orphan either.
                    continue;
                }

                // Orphan rows carry only annotation fields; the legend columns and LegendElementId
                // keep their defaults.
                ReadAnnotationLabel(anno, out string annotationFamilyName, out string annotationTypeName);
                rows.Add(new GuideIdPairItem
                {
                    Status = "OrphanGuideId",
                    StatusDetail = "Annotation này mang GuideID nhưng không tìm thấy Legend Component tương ứng trên toàn project.",
                    GuideId = guideId,
                    AnnotationId = anno.Id.Value.ToString(),
                    AnnotationFamilyName = annotationFamilyName,
                    AnnotationTypeName = annotationTypeName,
                    AnnotationElementId = anno.Id
                });
            }

            return rows;
        }

        /// <summary>
        /// Preconditions are checked in order: the active view must be a legend view, and at least
        /// one category, one family and one scoped legend are required. Each early exit clears
        /// IsLoading and shows a warning on the dispatcher. An empty annotation list is not
        /// rejected and is passed to the service.
        /// </summary>
        private void RunAutoAttach()
        {
            IsLoading = true;
            RaiseRevit(app =>
            {
                UIDocument uiDoc = app.ActiveUIDocument;
                Document doc = uiDoc.Document;
                View view = doc.ActiveView;
                if (view.ViewType != ViewType.Legend)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        AQMessageBox.ShowWarning("Vui long mo Legend View de chay Auto Attach.");
                    });
                    return;
                }

                List<BuiltInCategory> selectedCategories = GetSelectedCategories();
                if (!selectedCategories.Any())
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        AQMessageBox.ShowWarning("Vui long chon it nhat mot Category.");
                    });
                    return;
                }

                HashSet<ElementId> selectedFamilyIds = GetSelectedFamilyIds();
                if (!selectedFamilyIds.Any())
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        AQMessageBox.ShowWarning("Vui long chon it nhat mot Annotation Family.");
                    });
                    return;
                }

                // Centres are taken in this legend view, so legends and annotations of other views
                // are left out even in All Project scope.
                ElementId? scopeViewId = view.Id;
                List<Element> legends = LegendFilterService.GetScopedLegendComponents(
                    doc,
                    uiDoc,
                    UseSelectionScope,
                    selectedCategories,
                    scopeViewId);
                // Annotations are also limited to the legend view and to the ticked families, so
                // AttachByNearest only pairs elements that sit together in this view.
                List<Element> annos = LegendFilterService.GetAnnotationCandidates(
                    doc,
                    scopeViewId,
                    selectedFamilyIds);
                if (!legends.Any())
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        AQMessageBox.ShowWarning("Khong co Legend Component nao trong scope hien tai.");
                    });
                    return;
                }

                // Assigned inside the transaction lambda. If it stays null, the status falls back
                // to zero for every count.
                GuideIdAttachResult? result = null;
                // All writes happen in one named transaction, so the whole auto attach is a single
                // undo step.
                AQTransactionUtils.Run(doc, "FenbeVel GuideID Auto Attach", () =>
                {
                    result = GuideIdAutoAttachService.AttachByNearest(doc, view, legends, annos, OverwriteExisting);
                });

                Application.Current.Dispatcher.Invoke(() =>
                {
                    IsLoading = false;
                    StatusText = $"Auto Attach done. Updated:{result?.Updated ?? 0}, NoCandidate:{result?.SkippedNoCandidate ?? 0}, Locked:{result?.SkippedLockedOrInvalid ?? 0}";
                    AQMessageBox.ShowSuccess(StatusText);
                    // Called directly rather than through TriggerAuditRefresh, so the audit runs
                    // even though IsLoading was just cleared in the same callback.
                    RefreshAudit();
                });
            }, ex =>
            {
                IsLoading = false;
                AQMessageBox.ShowError("Auto Attach failed: " + ex.Message);
            });
        }

        /// <summary>
        /// Repeats an annotation pick followed by a legend pick until the user cancels. Each
        /// completed pair is written in its own transaction, so earlier pairs persist after a
        /// cancel. Cancelling after picking an annotation but before picking a legend discards that
        /// annotation.
        /// </summary>
        private void RunManualAttach()
        {
            IsLoading = true;
            RaiseRevit(app =>
            {
                UIDocument uiDoc = app.ActiveUIDocument;
                Document doc = uiDoc.Document;
                // Counts only pairs for which AttachManual returned true.
                int count = 0;
                while (true)
                {
                    try
                    {
                        Reference annoRef = uiDoc.Selection.PickObject(ObjectType.Element, new ISelectionFilterDetailItem(), "Pick Annotation (Generic Annotation / Detail Item)");
                        Element anno = doc.GetElement(annoRef);

                        Reference legendRef = uiDoc.Selection.PickObject(ObjectType.Element, new ISelectionFilterLegendComponent(), "Pick Legend Component");
                        Element legend = doc.GetElement(legendRef);

                        AQTransactionUtils.Run(doc, "FenbeVel GuideID Manual Attach", () =>
                        {
                            if (GuideIdAutoAttachService.AttachManual(anno, legend))
                            {
                                count++;
                            }
                        });
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        break;
                    }
                }

                Application.Current.Dispatcher.Invoke(() =>
                {
                    IsLoading = false;
                    StatusText = $"Manual attach done. Updated {count} pair(s).";
                    // A session where nothing was attached updates the status but shows no success
                    // dialog; the audit reruns either way.
                    if (count > 0)
                    {
                        AQMessageBox.ShowSuccess(StatusText);
                    }
                    RefreshAudit();
                });
            }, ex =>
            {
                IsLoading = false;
                AQMessageBox.ShowError("Manual attach failed: " + ex.Message);
            });
        }

        /// <summary>
        /// Null and invalid ids are ignored, and so is an id that no longer resolves to an element.
        /// </summary>
        private void RevealElement(ElementId? id)
        {
            if (id == null || id == ElementId.InvalidElementId)
            {
                return;
            }

            RaiseRevit(app =>
            {
                UIDocument uiDoc = app.ActiveUIDocument;
                Document doc = uiDoc.Document;
                Element? element = doc.GetElement(id);
                if (element == null)
                {
                    return;
                }

                // Switch to the element's owner view first so ShowElements actually brings it into focus.
                // Without this, an anno living in a different legend view would stay selected (select-only)
                // without ever appearing on-screen, which users read as "the jump didn't work".
                ElementId ownerViewId = element.OwnerViewId;
                // A view change is requested only when the element belongs to a specific view that
                // is not the active one. Model elements have an invalid owner view and stay in the
                // current view.
                if (ownerViewId != ElementId.InvalidElementId && doc.ActiveView.Id != ownerViewId)
                {
                    if (doc.GetElement(ownerViewId) is View ownerView)
                    {
                        uiDoc.RequestViewChange(ownerView);
                    }
                }

                // Selection is set before the legend-component early return, so both element kinds
                // end up selected.
                uiDoc.Selection.SetElementIds(new[] { id });

                // Legend components are not passed to ShowElements; the RequestViewChange +
                // SetElementIds above already leaves the element selected in the switched-to view.
                if (element.Category?.Id?.Value == (long)BuiltInCategory.OST_LegendComponents)
                {
                    return;
                }

                try
                {
                    // The bare catch ignores failures here, so the element is left selected but
                    // not zoomed to.
                    uiDoc.ShowElements(id);
                }
                catch
                {
                    // ShowElements is still guarded by the Revit API for some element types —
                    // selection + view change above is the fallback, so this is non-fatal.
                }
            });
        }

        /// <summary>
        /// Only family instances whose family is ticked qualify. For example, a detail item from a
        /// ticked family passes, an element that is not a FamilyInstance fails, and every
        /// annotation fails when no family is ticked.
        /// </summary>
        private static bool IsAnnotationAllowed(Element annotation, ISet<ElementId> selectedFamilyIds)
        {
            if (annotation is not FamilyInstance fi)
            {
                return false;
            }

            ElementId? famId = fi.Symbol?.Family?.Id;
            if (famId == null)
            {
                return false;
            }

            if (selectedFamilyIds == null || selectedFamilyIds.Count == 0)
            {
                // No family selection means no annotation is eligible.
                return false;
            }

            return selectedFamilyIds.Contains(famId);
        }

        // Searches for a nearby annotation whose GuideID points to no legend in the project
        // (so it cannot be matched to this legend); one linked to another legend is reported
        // under that legend. Uses the same score as auto-attach to decide if an anno is
        // plausibly intended for this legend.
        private static bool TryFindNearestGuideIdMismatch(
            Document doc,
            Element legend,
            IReadOnlyList<Element> scopedAnnos,
            IReadOnlyDictionary<string, Element> allLegendById,
            ISet<ElementId> selectedFamilyIds,
            out Element? mismatchAnno,
            out string currentGuideId)
        {
            // The out values are reset first, so every false return leaves a null annotation and
            // an empty GuideID.
            mismatchAnno = null;
            currentGuideId = string.Empty;
            if (legend == null || scopedAnnos == null || scopedAnnos.Count == 0)
            {
                return false;
            }

            // Both centres are taken in the active view, not in the element's owner view.
            // GetCenter falls back to the location point or the origin when there is no box in
            // that view.
            XYZ legendCenter = GetCenter(legend, doc.ActiveView);
            double best = double.MaxValue;
            foreach (Element anno in scopedAnnos)
            {
                // Only consider annos whose family still matches the anno candidate pool.
                if (!IsAnnotationAllowed(anno, selectedFamilyIds))
                {
                    continue;
                }

                string guideId = GuideIdRepository.GetGuideId(anno);
                // Annotations without a GuideID are skipped, and so are those whose GuideID names
                // any legend in the project, since those are reported under that legend.
                if (string.IsNullOrWhiteSpace(guideId) || allLegendById.ContainsKey(guideId))
                {
                    continue;
                }
                // The comparison ignores case; an annotation already pointing at this legend is
                // never reported as its mismatch.
                if (string.Equals(guideId, legend.UniqueId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Lower scores win, and the strict comparison keeps the first annotation on a tie.
                // For example, scores of 2.5 then 1.0 select the second. No distance cutoff is
                // applied here, so any qualifying annotation can be chosen.
                double score = GuideIdAutoAttachService.LinkScore(legendCenter, GetCenter(anno, doc.ActiveView));
                if (score < best)
                {
                    best = score;
                    mismatchAnno = anno;
                    currentGuideId = guideId;
                }
            }

            return mismatchAnno != null;
        }

        /// <summary>
        /// Returns the midpoint of the element's bounding box in the given view. For example, a Min
        /// of (0,0,0) and a Max of (4,2,0) give (2,1,0). Without a box it returns the location
        /// point, and otherwise the origin.
        /// </summary>
        private static XYZ GetCenter(Element elem, View view)
        {
            BoundingBoxXYZ? bb = elem.get_BoundingBox(view);
            if (bb != null)
            {
                return (bb.Min + bb.Max) / 2.0;
            }
            if (elem.Location is LocationPoint lp)
            {
                return lp.Point;
            }
            return XYZ.Zero;
        }

        /// <summary>
        /// Resolves the type shown by the legend component through its LEGEND_COMPONENT parameter
        /// and returns "Family - Type". When the type cannot be found both names stay empty and the
        /// result is " - ".
        /// </summary>
        private static string ReadLegendTypeLabel(Document doc, Element legend, out string familyName, out string typeName)
        {
            familyName = string.Empty;
            typeName = string.Empty;
            ElementId? typeId = legend?.get_Parameter(BuiltInParameter.LEGEND_COMPONENT)?.AsElementId();
            ElementType? type = typeId != null && typeId != ElementId.InvalidElementId
                ? doc.GetElement(typeId) as ElementType
                : null;
            if (type != null)
            {
                familyName = type.FamilyName ?? string.Empty;
                typeName = type.Name ?? string.Empty;
            }
            return familyName + " - " + typeName;
        }

        /// <summary>
        /// Only family instances get names; the family name comes from the symbol, falling back to
        /// its Family's name, and other elements leave both values empty.
        /// </summary>
        private static void ReadAnnotationLabel(Element annotation, out string familyName, out string typeName)
        {
            familyName = string.Empty;
            typeName = string.Empty;
            if (annotation is not FamilyInstance fi)
            {
                return;
            }

            familyName = fi.Symbol?.FamilyName ?? fi.Symbol?.Family?.Name ?? string.Empty;
            typeName = fi.Symbol?.Name ?? string.Empty;
        }

        /// <summary>
        /// Safe to call twice because of the _isDisposed guard. Only event handlers are detached;
        /// both collections keep their items.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            foreach (FamilyExtension item in listFamilyAnnotationAll)
            {
                item.PropertyChanged -= OnFamilyItemPropertyChanged;
            }

            foreach (GuideIdPairItem item in Pairs)
            {
                item.PropertyChanged -= OnPairItemPropertyChanged;
            }
        }
    }
}
