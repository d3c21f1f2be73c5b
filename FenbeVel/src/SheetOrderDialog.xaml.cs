using System.Windows;

namespace FenbeVel;

/// <summary>
/// Self-contained print-order wizard dialog. You give it a
/// <see cref="SheetOrderViewModel"/> that carries the raw sheet list; it
/// handles move-up / move-down / sort with no external
/// dependency outside the wizard namespace.
/// </summary>
public partial class SheetOrderDialog : Window
{
    public SheetOrderViewModel VM { get; }

    /// <summary>
    /// Wires the view model's CloseAction to Close so OK and Cancel can shut the window without
    /// referencing it.
    /// </summary>
    public SheetOrderDialog(SheetOrderViewModel vm)
    {
        InitializeComponent();
        VM             = vm;
        DataContext    = vm;
        vm.CloseAction = Close;
    }
}
