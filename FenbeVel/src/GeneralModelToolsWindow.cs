/*
 * WPF window for the sweep tool; its constructor loads the markup.
 */
namespace FenbeVel;

public partial class GeneralModelToolsWindow : FenbeVel.WPF.BaseAQWindow
{
    public GeneralModelToolsWindow() { InitializeComponent(); }
}
