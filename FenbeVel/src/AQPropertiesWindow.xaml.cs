namespace FenbeVel;

using FenbeVel.WPF;

/// <summary>
/// Properties window; inherits BaseAQWindow.
/// </summary>
public partial class AQPropertiesWindow : BaseAQWindow
{
    public AQPropertiesWindow(AQPropertiesModel viewModel)
    {
        InitializeComponent();
        // Width is set in code after InitializeComponent, so it overrides any width given in XAML.
        Width = 550;
        DataContext = viewModel;
    }
}
