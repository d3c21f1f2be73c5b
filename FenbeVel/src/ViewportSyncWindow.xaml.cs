/*
 * Code-behind for the viewport sync window: it binds the given view model, hands the window to it
 * and disposes the data context on close. Space toggles the check state of the grid rows that are
 * selected.
 */
using FenbeVel.WPF;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FenbeVel
{
    public partial class ViewportSyncWindow : BaseAQWindow
    {
        public ViewportSyncWindow(ViewportSyncViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            viewModel.AttachWindow(this);
            // The check runs against whatever DataContext holds at close time, so disposal happens
            // only if that object is IDisposable.
            Closed += (sender, args) => { if (DataContext is IDisposable disposable) disposable.Dispose(); };
        }

        private void DataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                var grid = sender as DataGrid;
                if (grid != null)
                {
                    var selected = grid.SelectedItems.Cast<ViewportItem>().ToList();
                    if (selected.Any())
                    {
                        // A mixed selection resolves to checking: if any matched row is unchecked,
                        // all matched rows become checked, and only when every one is checked are
                        // they cleared.
                        bool newValue = selected.Any(i => !i.IsSelected && i.HasMatch);
                        foreach (var item in selected)
                        {
                            if (item.HasMatch)
                                item.IsSelected = newValue;
                        }
                        // Marking the key handled stops Space from also reaching the grid's own
                        // key handling.
                        e.Handled = true;
                    }
                }
            }
        }
    }
}
