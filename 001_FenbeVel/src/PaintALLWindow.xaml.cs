using System.Windows;
using System.Windows.Controls;
using FenbeVel.WPF;
using Autodesk.Revit.UI;

namespace FenbeVel;

public partial class PaintALLWindow : RevitMetroWindow
{
    public PaintALLWindow(UIDocument uidoc)
    {
        InitializeComponent();
        // The view model receives the window so it can marshal work back through this window's
        // Dispatcher.
        DataContext = new PaintALLViewModel(uidoc, this);
        // Dispose runs with the window's lifetime, which saves settings and detaches from Revit
        // selection events.
        ViewModelDisposer.BindToWindowLifetime(this, DataContext);
    }
}
