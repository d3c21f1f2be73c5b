/*
 * Builds the data behind a dialog that copies view filters from one Revit view to other views. At
 * construction it records the active view as the source. It lists the other views that accept
 * graphic overrides, the parameter filters applied to the source view, and the view types for a
 * type picker. Refresh repeats this through RaiseRevit and rebuilds the lists on the UI thread.
 * Search text and the type choice narrow the WPF default views of the two lists without changing
 * the lists. Apply hands the ticked views and filters to CopyFilters, which copies each filter's
 * overrides from the source view.
 */
using FenbeVel.WPF;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using TextBox = System.Windows.Controls.TextBox;

namespace FenbeVel;

public class CopyViewFilterModel: RevitViewModelBase ,IDisposable
{
    public Document Doc;
    public UIDocument UiDoc;
    /// <summary>
    /// Id of the view whose filters fill listFilterAll. LoadData and OnRefresh set it and Apply
    /// reads it, so overrides come from that view even if another view has since become active.
    /// </summary>
    private ElementId _sourceViewId;

    public CopyViewFilterModel(UIDocument modelUiDocument)
    {
        Doc = modelUiDocument.Document;
        UiDoc = modelUiDocument;
        LoadData();
    }

    public ObservableCollection<ViewExtension> listViewBasic { get; set; }
        = new ObservableCollection<ViewExtension>();

    public ObservableCollection<ViewFilterExtension> listFilterAll { get; set; }
        = new ObservableCollection<ViewFilterExtension>();

    public ObservableCollection<string> AvailableViewTypes { get; set; }
        = new ObservableCollection<string>();

    private string _selectedViewTypeFilter;
    /// <summary>
    /// Picking a view type installs FilterViews on the shared default view the first time, and only
    /// refreshes it afterwards. An empty or null value lets every type through.
    /// </summary>
    public string SelectedViewTypeFilter
    {
        get => _selectedViewTypeFilter;
        set
        {
            if (SetProperty(ref _selectedViewTypeFilter, value))
            {
                ICollectionView view = CollectionViewSource.GetDefaultView(listViewBasic);
                if (view.Filter == null)
                    view.Filter = FilterViews;
                else
                    view.Refresh();
            }
        }
    }

    private bool _selectAllViews;
    /// <summary>
    /// Ticks or unticks every entry of listViewBasic, including entries hidden by the type or
    /// search filter, because it walks the list and not the filtered view.
    /// </summary>
    public bool SelectAllViews
    {
        get => _selectAllViews;
        set
        {
            if (SetProperty(ref _selectAllViews, value))
            {
                foreach (var item in listViewBasic)
                {
                    item.IsSelected = value;
                }
            }
        }
    }

    private bool _selectAllFilters;
    /// <summary>
    /// Works like SelectAllViews for the filter list, so hidden filters are ticked too.
    /// </summary>
    public bool SelectAllFilters
    {
        get => _selectAllFilters;
        set
        {
            if (SetProperty(ref _selectAllFilters, value))
            {
                foreach (var item in listFilterAll)
                {
                    item.IsSelected = value;
                }
            }
        }
    }

    // Search text properties
    private string _searchViewsText;
    public string SearchViewsText
    {
        get => _searchViewsText;
        set
        {
            if (SetProperty(ref _searchViewsText, value))
            {
                var view = CollectionViewSource.GetDefaultView(listViewBasic);
                // Assigning Filter makes WPF re-run it over the list. FilterViews also checks the
                // type choice, so the two conditions stay combined.
                view.Filter = FilterViews;
            }
        }
    }

    /// <summary>
    /// An entry passes only if it matches both the type and the name text. For example, type
    /// FloorPlan with text lvl keeps a floor plan named LVL 02, because the name check ignores
    /// case, but drops a section with the same name.
    /// </summary>
    private bool FilterViews(object obj)
    {
        var view = obj as ViewExtension;
        if (view == null) return false;

        // Tách thành 2 biến bool
        bool matchType = string.IsNullOrEmpty(SelectedViewTypeFilter) ||
                         view.viewType.ToString() == SelectedViewTypeFilter;

        bool matchName = string.IsNullOrWhiteSpace(SearchViewsText) ||
                         view.Name.IndexOf(SearchViewsText, StringComparison.OrdinalIgnoreCase) >= 0;

        return matchType && matchName;
    }

    private string _searchFiltersText;
    public string SearchFiltersText
    {
        get => _searchFiltersText;
        set
        {
            if (SetProperty(ref _searchFiltersText, value))
            {
                var view = CollectionViewSource.GetDefaultView(listFilterAll);
                view.Filter = FilterFilters;
            }
        }
    }

    private bool FilterFilters(object obj)
    {
        if (string.IsNullOrWhiteSpace(SearchFiltersText))
            return true;

        var item = obj as ViewFilterExtension;
        return item != null && item.Name.IndexOf(SearchFiltersText, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public ICommand RefreshCommand => new RelayCommand(OnRefresh);

    private void OnRefresh()
    {
        RaiseRevit(app =>
        {
            var doc = UiDoc.Document;
            var activeView = UiDoc.ActiveView;

            // Candidate targets exclude drafting views, legends, views that do not allow graphic
            // overrides and the source view itself, and are sorted by name. LoadData applies the
            // same rules.
            var viewList = doc.AllViews()
                .Where(x => x.ViewType != ViewType.DraftingView && x.ViewType != ViewType.Legend && x.AreGraphicsOverridesAllowed())
                .Where(x => x.Id != activeView.Id)
                .OrderBy(x => x.Name)
                .ToList();

            // Only the filters applied to the source view that are ParameterFilterElement
            // instances are offered.
            var elements = activeView.GetFilters()
                .Select(x => doc.GetElement(x))
                .OfType<ParameterFilterElement>()
                .ToList();

            // The Revit data is read first, then the bound collections are rebuilt through the WPF
            // dispatcher. The source id is updated together with the lists, so Apply reads
            // overrides from the view these filters came from.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                listViewBasic.Clear();
                listFilterAll.Clear();
                _sourceViewId = activeView.Id;

                foreach (var item in viewList)
                {
                    listViewBasic.Add(new ViewExtension(item));
                }

                foreach (var item in elements)
                {
                    listFilterAll.Add(new ViewFilterExtension(item));
                }

                AvailableViewTypes.Clear();
                foreach (var type in listViewBasic.Select(x => x.viewType.ToString()).Distinct().OrderBy(x => x).ToList())
                {
                    AvailableViewTypes.Add(type);
                }

                AQMessageBox.ShowSuccess("Làm mới dữ liệu thành công!", null);
            });
        });
    }

    /// <summary>
    /// Runs from the constructor without RaiseRevit and reads the document directly. It fills lists
    /// that start empty and clears only the type list.
    /// </summary>
    private void LoadData()
    {
        var activeView = this.Doc.ActiveView;
        _sourceViewId = activeView.Id;

        var viewList = Doc.AllViews()
            .Where(x => x.ViewType != ViewType.DraftingView && x.ViewType != ViewType.Legend && x.AreGraphicsOverridesAllowed())
            .Where(x => x.Id != activeView.Id)
            .OrderBy(x => x.Name)
            .ToList();

        foreach (var item in viewList)
        {
            listViewBasic.Add(new ViewExtension(item));
        }

        AvailableViewTypes.Clear();
        foreach (var type in this.listViewBasic.Select(x => x.viewType.ToString()).Distinct().OrderBy(x => x).ToList())
        {
            this.AvailableViewTypes.Add(type);
        }

        var elements = activeView.GetFilters()
            .Select(x => Doc.GetElement(x))
            .OfType<ParameterFilterElement>()
            .ToList();

        foreach (var item in elements)
        {
            listFilterAll.Add(new ViewFilterExtension(item));
        }
    }

    public void Apply()
    {
        // The ticked items are captured before the Revit work is queued, so later clicks in the
        // dialog do not change what is copied.
        var listFilterSelected = listFilterAll.Where(x => x.IsSelected).ToList();
        var listViewSelected = listViewBasic.Where(x => x.IsSelected).ToList();
        var sourceViewId = _sourceViewId;

        // At least one view and one filter are needed; otherwise a warning is shown and nothing is
        // queued.
        if (!listFilterSelected.Any() || !listViewSelected.Any())
        {
            AQMessageBox.ShowWarning("Vui lòng chọn ít nhất 1 View và 1 Filter để Copy.", null);
            return;
        }

        RaiseRevit(app =>
        {
            var doc = UiDoc.Document;
            // Overrides are read from the view the lists were loaded from.
            var activeView = doc.GetElement(sourceViewId) as View;

            CopyFilters(doc, activeView, listViewSelected, listFilterSelected);

            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                StatusText = $"Done: Copied {listFilterSelected.Count} filters to {listViewSelected.Count} views.";
                AQMessageBox.ShowSuccess($"Đã copy {listFilterSelected.Count} Filter cho {listViewSelected.Count} View", null);
            });
        });
    }

    /// <summary>
    /// Every selected view receives every selected filter, all inside the work passed to
    /// AQTransactionUtils.Run. For example, 3 filters and 4 views give 12 override copies.
    /// </summary>
    internal static void CopyFilters(Document doc, View activeView, List<ViewExtension> listViewSelected, List<ViewFilterExtension> listFilterSelected)
    {
        AQTransactionUtils.Run(doc, "CopyFilterToView", () =>
        {
            foreach (var view in listViewSelected)
            {
                foreach (var filter in listFilterSelected)
                {
                    var filterId = filter.filterElement.Id;
                    // Overrides are read from the source view for each pair, so every target gets
                    // the source's current settings for that filter.
                    var data = activeView.GetFilterOverrides(filterId);

                    // AddFilter runs only when the filter is not yet on the target. A filter that
                    // is already there just has its overrides replaced below.
                    if (!view.View.GetFilters().Contains(filterId))
                    {
                        view.View.AddFilter(filterId);
                    }

                    view.View.SetFilterOverrides(filterId, data);
                }
            }
        });
    }

    public void Dispose()
    {

    }
}

/// <summary>
/// Selectable list entry that wraps a filter element. Name is copied once at construction, so a
/// later rename shows only after the lists are rebuilt.
/// </summary>
public class ViewFilterExtension : ViewModelBase
{
    private bool _isSelected;

    public ViewFilterExtension(Element v)
    {
        this.filterElement = v;
        this.Name = v.Name;
        _isSelected = false; // Default state
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }
    public Element filterElement { get; set; }
    public string Name { get; set; }
}
