/*
 * Code-behind for the slab-point window; it only loads the XAML.
 */
using System.Windows;

namespace FenbeVel;

public partial class ToposolidProWindow : FenbeVel.WPF.BaseAQWindow
{
    public ToposolidProWindow()
    {
        InitializeComponent();
    }
}
