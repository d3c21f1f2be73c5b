/*
 * Code-behind for a window whose constructor only loads its XAML markup.
 */
using FenbeVel.WPF;
using System.Windows;

namespace FenbeVel
{
    public partial class FamilyFomulaWindow : BaseAQWindow
    {
        public FamilyFomulaWindow()
        {
            InitializeComponent();
        }
    }
}
