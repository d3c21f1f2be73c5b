/*
 * Hosts the roof fascia and door canopy tab view models, both built from the same document and
 * window. The selected tab is exposed as an index for binding and as a RoofToolTab value.
 * Disposing the shell disposes both tabs once.
 */
using System;
using System.Windows;
using Autodesk.Revit.UI;
using FenbeVel.WPF;

namespace FenbeVel;

public class RoofToolShellViewModel : RevitViewModelBase, IDisposable
{
    private bool _isDisposed = false;
    private int _selectedTabIndex;

    public RoofToolShellViewModel(UIDocument uidoc, Window window, RoofToolTab initialTab)
    {
        Title = "FenbeVel - 32.RoofFascia";

        RoofFasciaTab = new RoofFasciaViewModel(uidoc, window);
        DoorCanopyTab = new DoorCanopyViewModel(uidoc, window);

        SelectedTab = initialTab;
    }

    public string Title { get; }
    public RoofFasciaViewModel RoofFasciaTab { get; }
    public DoorCanopyViewModel DoorCanopyTab { get; }

    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set => SetProperty(ref _selectedTabIndex, value);
    }

    /// <summary>
    /// The enum and the index are cast to each other, so RoofToolTab's underlying values must
    /// follow tab order. Writes go through the SelectedTabIndex setter.
    /// </summary>
    public RoofToolTab SelectedTab
    {
        get => (RoofToolTab)SelectedTabIndex;
        set => SelectedTabIndex = (int)value;
    }

    public void Dispose()
    {
        // Repeat calls do nothing. Each tab's Dispose is wrapped on its own, so an exception from
        // the first tab still lets the second tab be disposed.
        if (_isDisposed) return;
        _isDisposed = true;

        try { RoofFasciaTab?.Dispose(); } catch { }
        try { DoorCanopyTab?.Dispose(); } catch { }
    }
}
