/*
 * Declares a WPF window based on BaseAQWindow whose constructor only loads its XAML layout through
 * InitializeComponent.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FenbeVel.WPF;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Color = Autodesk.Revit.DB.Color;
using Point = System.Windows.Point;


namespace FenbeVel;

public partial class SlabEdgeWindow : BaseAQWindow
{
    public SlabEdgeWindow()
    {
        InitializeComponent();
    }
}
