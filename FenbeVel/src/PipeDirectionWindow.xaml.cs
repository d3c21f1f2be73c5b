/*
 * WPF window that fronts the shared pipe direction session. It subscribes to the session's Changed
 * and Picking events and hides itself while Revit waits for a pick. On close it unsubscribes and
 * stops the session, so Escape or the stop button ends the tool. User edits of branch type,
 * diameter and length go straight into the session and are used at the next click.
 */
using System.Windows;
using System.Windows.Input;
using FenbeVel.WPF;
using System.Globalization;
namespace FenbeVel;

public partial class PipeDirectionWindow : BaseAQWindow
{
    private readonly PipeDirectionSession _session;
    private bool _refreshing;

    public PipeDirectionWindow(PipeDirectionSession session)
    {
        InitializeComponent();
        _session = session;
        _session.Changed += Refresh;
        _session.Picking += OnPicking;
        Closed += (s, e) => { _session.Changed -= Refresh; _session.Picking -= OnPicking; _session.Stop(); };
        PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) Close(); };
        Refresh();
    }

    /// <summary>
    /// Changed may fire from Revit's API context, so the update is posted to the window's
    /// dispatcher. _refreshing silences the selection handlers while controls are filled, so
    /// loading values does not write them back.
    /// </summary>
    private void Refresh()
    {
        Dispatcher.BeginInvoke(() =>
        {
            _refreshing = true;
            try
            {
                StatusLabel.Text = _session.Status;
                BranchTypeInput.ItemsSource = _session.BranchTypes;
                // The diameter list follows whichever type ends up selected. The diameter is
                // matched by its double value.
                BranchTypeInput.SelectedValue = _session.BranchPipeTypeId;
                var selected = BranchTypeInput.SelectedItem as PipeDirectionSession.BranchOption;
                BranchDiameterInput.ItemsSource = selected?.Diameters;
                BranchDiameterInput.SelectedItem = _session.BranchDiameterMm;
            }
            finally { _refreshing = false; }
        });
    }

    /// <summary>
    /// A new type resets the diameter to -1 and clears the size selection, so the user must pick a
    /// size valid for that type.
    /// </summary>
    private void OnBranchTypeChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs args)
    {
        if (_refreshing || _session == null) return;
        if (BranchTypeInput.SelectedItem is not PipeDirectionSession.BranchOption selected) return;
        _session.BranchPipeTypeId = selected.Id;
        _session.BranchDiameterMm = -1;
        BranchDiameterInput.ItemsSource = selected.Diameters;
        BranchDiameterInput.SelectedIndex = -1;
        StatusLabel.Text = "Chọn kích thước ống nhánh cho loại ống mới.";
    }

    private void OnBranchDiameterChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs args)
    {
        if (_refreshing || _session == null) return;
        // Anything other than a double selection, such as a cleared list, stores -1.
        _session.BranchDiameterMm = BranchDiameterInput.SelectedItem is double f ? f : -1;
    }

    private void OnLengthChanged(object sender, RoutedEventArgs args)
    {
        if (_session == null) return;
        // Parses with invariant culture, so "1.5" works. Zero, negative, infinite or unreadable
        // text only shows a message and keeps the previous length.
        if (double.TryParse(LengthInput.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > 0 && !double.IsInfinity(value))
            _session.LengthMm = value;
        else StatusLabel.Text = "Nhập chiều dài dương hợp lệ.";
    }

    private void OnStop(object sender, RoutedEventArgs args) => Close();

    private void OnPick(object sender, RoutedEventArgs args) => _session.PickAgain();

    /// <summary>
    /// Hides during the pick so Revit's view is free, and shows again when picking ends or is
    /// cancelled.
    /// </summary>
    private void OnPicking(bool picking)
    {
        if (picking) Hide(); else Show();
    }
}
