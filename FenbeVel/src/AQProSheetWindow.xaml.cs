/*
 * Code-behind that builds this BaseAQWindow's XAML-defined layout on construction.
 */
using System.Windows;
using FenbeVel.WPF;

namespace FenbeVel;

public partial class AQProSheetWindow : BaseAQWindow
{
    public AQProSheetWindow()
    {
        InitializeComponent();
    }
}
