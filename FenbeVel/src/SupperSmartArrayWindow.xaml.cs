/*
 * WPF code-behind for a window derived from BaseAQWindow; its constructor only loads the
 * XAML-defined layout via InitializeComponent.
 */
using FenbeVel.WPF;
using FenbeVel.WPF.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.Windows;
using System.Windows.Controls;

namespace FenbeVel
{
    public partial class SupperSmartArrayWindow : BaseAQWindow
    {
        public SupperSmartArrayWindow()
        {
            InitializeComponent();
        }
    }
}
