/*
 * Code-behind for the roof fascia window; it only loads the window's markup.
 */
using FenbeVel.WPF;

namespace FenbeVel;

public partial class RoofFasciaWindow : BaseAQWindow
{
    public RoofFasciaWindow()
    {
        InitializeComponent();
    }
}
