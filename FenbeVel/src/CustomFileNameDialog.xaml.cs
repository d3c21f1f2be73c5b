/*
 * Dialog window that loads its XAML layout and binds it to the naming view model passed in.
 */
using System.Windows;

namespace FenbeVel;

public partial class CustomFileNameDialog : Window
{
    public CustomFileNameViewModel VM { get; }

    public CustomFileNameDialog(CustomFileNameViewModel vm)
    {
        InitializeComponent();
        VM = vm;
        DataContext = vm;
    }
}
